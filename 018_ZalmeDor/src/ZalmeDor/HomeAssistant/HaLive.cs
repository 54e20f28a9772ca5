using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeDor.HomeAssistant;

// The live connection to Home Assistant. It opens a socket, authenticates with the token, reads every entity in one shot, asks for changes from then on, and keeps the page's snapshot of whatever it is watching up to date.
//
// The token rides the socket in the first message, not in the URL, so it doesn't land in any log along the way.
public class HaLive
{
	// What a widget may call, by domain. Anything else is refused.
	static readonly Dictionary<string, string[]> Allowed_ = new()
	{
		["light"]              = new[]{ "turn_on","turn_off","toggle" },
		["switch"]             = new[]{ "turn_on","turn_off","toggle" },
		["input_boolean"]      = new[]{ "turn_on","turn_off","toggle" },
		["fan"]                = new[]{ "turn_on","turn_off","toggle","set_percentage","oscillate","set_preset_mode","set_direction","increase_speed","decrease_speed" },
		["humidifier"]         = new[]{ "turn_on","turn_off","toggle","set_humidity","set_mode" },
		["climate"]            = new[]{ "set_temperature","set_hvac_mode","set_preset_mode","set_fan_mode","turn_on","turn_off","toggle" },
		["water_heater"]       = new[]{ "set_temperature","set_operation_mode","turn_on","turn_off" },
		["cover"]              = new[]{ "open_cover","close_cover","stop_cover","toggle","set_cover_position" },
		["media_player"]       = new[]{ "media_play_pause","media_play","media_pause","media_stop","media_next_track","media_previous_track","volume_set","volume_mute","volume_up","volume_down","turn_on","turn_off","toggle","select_source" },
		["scene"]              = new[]{ "turn_on" },
		["script"]             = new[]{ "turn_on","turn_off","toggle" },
		["automation"]         = new[]{ "turn_on","turn_off","toggle","trigger" },
		["lock"]               = new[]{ "lock","unlock","open" },
		["alarm_control_panel"] = new[]{ "alarm_arm_home","alarm_arm_away","alarm_arm_night","alarm_arm_vacation","alarm_disarm" },
		["vacuum"]             = new[]{ "start","pause","stop","return_to_base","locate" },
		["button"]             = new[]{ "press" },
		["input_button"]       = new[]{ "press" },
		["input_number"]       = new[]{ "set_value","increment","decrement" },
		["number"]             = new[]{ "set_value" },
		["input_select"]       = new[]{ "select_option","select_next","select_previous" },
		["select"]             = new[]{ "select_option","select_next","select_previous" },
		["siren"]              = new[]{ "turn_on","turn_off","toggle" },
		["valve"]              = new[]{ "open_valve","close_valve","stop_valve","toggle","set_valve_position" },
		["lawn_mower"]         = new[]{ "start_mowing","pause","dock" },
	};

	static readonly HashSet<string> Sensitive = new(){ "lock.unlock", "lock.open", "alarm_control_panel.alarm_disarm" };
	// Covers with this device class open a door or a gate the same way, so they answer to the garage's rule too.
	static readonly HashSet<string> SensitiveCovers = new(){ "garage", "gate", "door" };

	// The service data a widget may pass along.
	static readonly HashSet<string> DataKeys = new(){ "brightness_pct", "brightness", "rgb_color", "hs_color", "color_temp_kelvin", "temperature", "target_temp_low", "target_temp_high", "hvac_mode", "preset_mode", "fan_mode", "position", "percentage", "oscillating", "direction", "volume_level", "is_volume_muted", "source", "value", "option", "code", "humidity", "mode", "operation_mode", "transition" };

	// The attributes handed to the page.
	static readonly string[] Attrs = { "brightness", "color_mode", "supported_color_modes", "rgb_color", "hs_color", "color_temp_kelvin", "min_color_temp_kelvin", "max_color_temp_kelvin", "current_temperature", "temperature", "target_temp_low", "target_temp_high", "target_temp_step", "min_temp", "max_temp", "hvac_modes", "hvac_action", "preset_mode", "preset_modes", "fan_mode", "fan_modes", "current_humidity", "humidity", "current_position", "percentage", "percentage_step", "oscillating", "direction", "media_title", "media_artist", "media_album_name", "media_series_title", "app_name", "volume_level", "is_volume_muted", "source", "source_list", "media_duration", "media_position", "code_format", "code_arm_required", "changed_by", "supported_features", "battery_level", "options", "min", "max", "step", "mode", "operation_mode", "operation_list", "device_class", "state_class", "next_dawn", "next_rising", "next_setting", "elevation", "forecast", "temperature_unit", "humidity", "wind_speed", "wind_speed_unit", "pressure", "source_type", "in_zones", "last_triggered", "event_type", "event_types", "fan_speed", "battery_icon", "status", "activity" };

	static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };

	readonly object _gate = new();
	readonly Action<string> _log;
	// Whether the connection may run at all; the module puts in the lambda.
	public Func<bool> Allowed = () => true;
	// The server and the token, if there are any.
	public Func<Task<(string, string)?>> Creds = () => Task.FromResult<(string, string)?>(null);
	// Until when someone is watching. Every Watch extends it by 60 seconds; once it runs out the loop stops.
	DateTimeOffset _lease = DateTimeOffset.MinValue;

	public event Action<JsonObject> Send;

	public HaLive(Action<string> log)
	{
		_log = m => log("Home Assistant: " + m);
	}

	// ------------------------------ building ------------------------------

	CancellationTokenSource _loopCts;       // whichever connection is being kept alive
	ClientWebSocket _ws;                    // whichever it is now
	string _server = "";                    // for the page's links and for loading pictures
	readonly SemaphoreSlim _sendLock = new(1, 1);   // more than one send on a socket tears it apart
	readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
	int _nextId;

	string _status = "off";
	string _message = "";
	string _name = "";
	string _version = "";
	readonly Dictionary<string, JsonObject> _states = new();
	readonly Dictionary<string, string> _area = new();
	JsonArray _areas = new();
	readonly Dictionary<string, DateTimeOffset> _want = new();
	readonly Dictionary<string, DateTimeOffset> _wantHist = new();
	readonly Dictionary<string, DateTimeOffset> _wantCam = new();
	readonly Dictionary<string, List<double[]>> _hist = new();
	readonly Dictionary<string, DateTimeOffset> _histAt = new();
	int _hours = 24;
	readonly Dictionary<string, string> _pics = new();
	readonly Dictionary<string, string> _picSrc = new();
	readonly Dictionary<string, DateTimeOffset> _camAt = new();
	bool _dirty;
	string _sentText = "";
	string _lastError = "";

	public JsonObject Watch(JsonNode msg)
	{
		var until = DateTimeOffset.UtcNow.AddSeconds(60);
		lock (_gate) {
			_lease = until;
			foreach (var id in Ids(msg?["entities"])) _want[id] = until;
			foreach (var id in Ids(msg?["history"])) { _want[id] = until; _wantHist[id] = until; }
			foreach (var id in Ids(msg?["cameras"])) { _want[id] = until; _wantCam[id] = until; }
			if (msg?["hours"] is JsonValue h && h.TryGetValue<int>(out var n))
				_hours = Math.Clamp(n, 1, 168);
			_dirty = true;
			if (_status == "off" && Allowed())
				_status = "connecting";
			if (_loopCts == null) {
				_loopCts = new CancellationTokenSource();
				var ct = _loopCts.Token;
				_ = Task.Run(() => Loop(ct));
			}
		}
		// A picture already held goes straight to the page, so reopening a card doesn't wait for the next fetch.
		foreach (var p in PicsFor(Ids(msg?["entities"]).Concat(Ids(msg?["cameras"]))))
			Send?.Invoke(new JsonObject{ ["type"] = "HA_PIC", ["key"] = p.Key, ["dataUri"] = p.Value });
		return Snapshot();
	}

	// Stopping isn't clearing: the states stay for the next connection.
	public void Stop()
	{
		lock (_gate) { _loopCts?.Cancel(); _loopCts = null; }
		Close();
	}

	// The credentials may have changed, and the old server's states have no business sitting on the page now. The lease stays with whoever's watching.
	public void Reconnect()
	{
		Close();
		lock (_gate) { _states.Clear(); _hist.Clear(); _histAt.Clear(); _pics.Clear(); _picSrc.Clear(); _dirty = true; }
	}

	bool Leased { get { lock (_gate) return DateTimeOffset.UtcNow < _lease; } }

	async Task Loop(CancellationToken ct)
	{
		var wait = 2000;
		try {
			lock (_gate) _flush ??= new Timer(_ => Flush(), null, 250, 250);
			while (!ct.IsCancellationRequested && Leased && Allowed()) {
				if (_ws is not { State: WebSocketState.Open }) {
					if (!await TryConnect(ct)) { await Task.Delay(wait, ct); wait = Math.Min(30000, wait * 2); continue; }
					wait = 2000;
				}
				await Tick(ct);
				await Task.Delay(1000, ct);
			}
		} catch (OperationCanceledException) {
		} catch (Exception ex) { _log(ex.Message); }
		finally {
			// Only the task that's still the current one clears _loopCts, the socket and the timer; a newer task may already have taken its place.
			lock (_gate) {
				if (_loopCts == null || _loopCts.Token == ct) {
					_loopCts = null;
					Close();
					_flush?.Dispose(); _flush = null;
					SetStatus("off");
				}
			}
		}
	}

	async Task<bool> TryConnect(CancellationToken ct)
	{
		var cred = await Creds();
		if (cred is not (var server, var token)) {
			// Nothing to connect with, so there is no address worth linking to either.
			lock (_gate) { _server = ""; _name = ""; }
			SetStatus("signedOut");
			return false;
		}
		if (_status is "off" or "signedOut") SetStatus("connecting");
		var ws = new ClientWebSocket();
		// This is a plain request on the local network, so no system proxy.
		ws.Options.Proxy = null;
		// Reverse proxies close a websocket that's been idle for a while, and a quiet house has nothing to say for that long.
		ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
		try {
			using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
			to.CancelAfter(6000);
			// http becomes ws, https becomes wss.
			var scheme = server.StartsWith("https:") ? "wss" : "ws";
			await ws.ConnectAsync(new Uri(scheme + server[server.IndexOf(':')..] + "/api/websocket"), to.Token);
			var hello = await ReadOne(ws, to.Token);
			if (hello?["type"]?.GetValue<string>() != "auth_required") throw new Exception("not Home Assistant");
			await SendRaw(ws, new JsonObject{ ["type"] = "auth", ["access_token"] = token });
			var auth = await ReadOne(ws, to.Token);
			var t = auth?["type"]?.GetValue<string>() ?? "";
			if (t == "auth_invalid") {
				ws.Dispose();
				_log("the token was refused");
				SetStatus("auth", "Home Assistant refused the sign-in. Connect it again under Settings → Integrations.");
				return false;
			}
			if (t != "auth_ok") throw new Exception("no auth_ok");
			lock (_gate) { _version = auth?["ha_version"]?.GetValue<string>() ?? ""; _server = server; }
		} catch (Exception ex) {
			ws.Dispose();
			if (ct.IsCancellationRequested) return false;
			_log($"can't reach {server} ({ex.Message})");
			SetStatus("unreachable", "Can't reach Home Assistant at " + server + ".");
			return false;
		}

		_ws = ws;
		// Long-lived, and watched by Call's wait so the tick loop can't hang on it.
		_ = Task.Run(() => Receive(ws));
		var cfg = await Call(new JsonObject{ ["type"] = "get_config" });
		lock (_gate) _name = cfg?["location_name"]?.GetValue<string>() ?? "Home Assistant";

		var all = await Call(new JsonObject{ ["type"] = "get_states" }, 15000);
		if (all == null) { Close(); SetStatus("unreachable", "Home Assistant didn't send its entities."); return false; }
		lock (_gate) {
			_states.Clear();
			foreach (var s in all as JsonArray ?? new JsonArray())
				if (s is JsonObject o && o["entity_id"]?.GetValue<string>() is { } id) _states[id] = o;
		}
		await Call(new JsonObject{ ["type"] = "subscribe_events", ["event_type"] = "state_changed" });
		// Rooms are re-read on every connect, so a rename needs nothing here.
		await LoadAreas();
		_log($"{_version}: connected to {server}, {_states.Count} entities");
		SetStatus("on");
		return true;
	}

	// Where each entity is, for grouping on the page. An entity's own setting wins; otherwise it takes the room of the device it is on.
	async Task LoadAreas()
	{
		var areas = await Call(new JsonObject{ ["type"] = "config/area_registry/list" }) as JsonArray ?? new JsonArray();
		var devices = await Call(new JsonObject{ ["type"] = "config/device_registry/list" }) as JsonArray ?? new JsonArray();
		var ents = await Call(new JsonObject{ ["type"] = "config/entity_registry/list" }) as JsonArray ?? new JsonArray();
		var rooms = areas.OfType<JsonObject>().Where(a => a["area_id"] != null)
			.ToDictionary(a => a["area_id"].GetValue<string>(), a => a["name"]?.GetValue<string>() ?? "");
		var devArea = devices.OfType<JsonObject>().Where(d => d["id"] != null && d["area_id"] is JsonValue)
			.ToDictionary(d => d["id"].GetValue<string>(), d => d["area_id"].GetValue<string>());
		lock (_gate) {
			// Ordered by name: the order the registry sends in shuffles whenever something is edited.
			_areas = new JsonArray(rooms.OrderBy(kv => kv.Value).Select(kv => (JsonNode)new JsonObject{ ["id"] = kv.Key, ["name"] = kv.Value }).ToArray());
			_area.Clear();
			foreach (var e in ents.OfType<JsonObject>()) {
				if (e["entity_id"]?.GetValue<string>() is not { } id) continue;
				// These keys are nullable rather than missing: an entity with no setting of its own is stored as null.
				var a = e["area_id"] as JsonValue;
				var room = a != null ? a.GetValue<string>()
					: e["device_id"] is JsonValue d && devArea.TryGetValue(d.GetValue<string>(), out var dv) ? dv : null;
				if (room != null && rooms.TryGetValue(room, out var nm)) _area[id] = nm;
			}
		}
	}

	// Asks for what the page wants and hasn't got. Pictures are fetched without waiting on them.
	async Task Tick(CancellationToken ct)
	{
		var now = DateTimeOffset.UtcNow;
		List<string> history, cams, pics;
		lock (_gate) {
			// Whatever the lease ran out on is dropped.
			foreach (var d in new[] { _want, _wantHist, _wantCam })
				foreach (var id in d.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) { d.Remove(id); _dirty = true; }
			history = _wantHist.Keys.Where(k => !_histAt.TryGetValue(k, out var t) || now - t > TimeSpan.FromMinutes(5)).ToList();
			cams = _wantCam.Keys.Where(k => !_camAt.TryGetValue(k, out var t) || now - t > TimeSpan.FromSeconds(10)).ToList();
			pics = _want.Keys.Where(k => _states.TryGetValue(k, out var s) && s["attributes"]?["entity_picture"] is JsonValue jv &&
				(!_picSrc.TryGetValue("ha:pic:" + k, out var src) || src != jv.GetValue<string>()) && !k.StartsWith("camera.")).ToList();
		}
		if (history.Count > 0) await LoadHistory(history);
		foreach (var id in cams) {
			lock (_gate) _camAt[id] = now;
			_ = FetchPic(id, "ha:cam:" + id, "/api/camera_proxy/" + id);
		}
		foreach (var id in pics) {
			string path;
			lock (_gate) { path = _states[id]["attributes"]["entity_picture"].GetValue<string>(); _picSrc["ha:pic:" + id] = path; }
			_ = FetchPic(id, "ha:pic:" + id, path);
		}
	}

	async Task LoadHistory(List<string> ids)
	{
		var start = DateTimeOffset.UtcNow;
		int h;
		lock (_gate) { h = _hours; foreach (var id in ids) _histAt[id] = start; }
		if (await Call(new JsonObject{ ["type"] = "history/history_during_period",
			["start_time"] = start.AddHours(-h).ToString("o"),
			["entity_ids"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()),
			["minimal_response"] = true, ["no_attributes"] = true, ["significant_changes_only"] = false }, 15000) is not JsonObject r) return;
		lock (_gate) {
			foreach (var id in ids) {
				var pts = new List<double[]>();
				foreach (var s in r[id] as JsonArray ?? new JsonArray()) {
					if (s is not JsonObject ev) continue;
					var state = ev["s"]?.ToString() ?? ev["state"]?.ToString();
					var t = ev["lu"] is JsonValue lu && lu.TryGetValue<double>(out var u) ? u
						: ev["lc"] is JsonValue lc && lc.TryGetValue<double>(out var c) ? c
						: DateTimeOffset.TryParse(ev["last_changed"]?.GetValue<string>(), out var d) ? d.ToUnixTimeMilliseconds() / 1000.0 : 0;
					if (double.TryParse(state, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && t > 0) pts.Add(new[]{ t, v });
				}
				_hist[id] = pts; // over any live ones already added: this is the fuller record
			}
			_dirty = true;
		}
	}

	// Fetched by the module and handed over as a data URI rather than letting the browser load it from Home Assistant: the long-lived token goes in a header, and a URL can end up anywhere a header can't.
	async Task FetchPic(string id, string key, string path)
	{
		string server;
		lock (_gate) server = _server;
		var cred = await Creds();
		if (cred is not (_, var token) || server.Length == 0) return;
		try {
			// A path on the server wants the token; a full URL is fetched as it is, and only over https.
			var server_ = path.StartsWith('/');
			using var req = new HttpRequestMessage(HttpMethod.Get, server_ ? server + path : path);
			if (server_) req.Headers.Authorization = new("Bearer", token);
			else if (!path.StartsWith("https://")) return;
			using var rs = await Http.SendAsync(req);
			if (!rs.IsSuccessStatusCode) return;
			var bytes = await rs.Content.ReadAsByteArrayAsync();
			// A full frame, not a thumbnail: a doorbell or a driveway camera is the first reason to add one.
			if (bytes.Length == 0 || bytes.Length > 3_000_000) return;
			var mime = rs.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
			if (!mime.StartsWith("image/")) return;
			var uri = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
			lock (_gate) { if (_pics.TryGetValue(key, out var cur) && cur == uri) return; _pics[key] = uri; _dirty = true; }
			Send?.Invoke(new JsonObject{ ["type"] = "HA_PIC", ["key"] = key, ["dataUri"] = uri });
		} catch (Exception ex) { _log($"picture of {id} ({ex.Message})"); }
	}

	IEnumerable<KeyValuePair<string, string>> PicsFor(IEnumerable<string> ids)
	{
		lock (_gate) return ids.SelectMany(id => new[]{ "ha:cam:" + id, "ha:pic:" + id }).Where(_pics.ContainsKey)
			.Select(k => new KeyValuePair<string, string>(k, _pics[k])).ToList();
	}

	void Close()
	{
		var ws = _ws; _ws = null;
		if (ws != null) { try { ws.Abort(); } catch { } ws.Dispose(); }
		foreach (var p in _pending) p.Value.TrySetResult(null);
		_pending.Clear();
		if (_status == "on") SetStatus("connecting");
	}

	// ------------------------------ asking Home Assistant things ------------------------------

	// Every response follows the id the request was sent with. A response that never comes is given up on after the timeout.
	async Task<JsonNode> Call(JsonObject m, int timeoutMs = 6000)
	{
		var ws = _ws;
		if (ws is not { State: WebSocketState.Open }) return null;
		var id = Interlocked.Increment(ref _nextId);
		var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
		_pending[id] = tcs;
		m["id"] = id;
		JsonObject r;
		try { await SendRaw(ws, m); } catch { _pending.TryRemove(id, out _); return null; }
		var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
		_pending.TryRemove(id, out _);
		r = done == tcs.Task ? tcs.Task.Result : null;
		if (r == null) return null;
		if (r["success"]?.GetValue<bool>() != true) { _lastError = r["error"]?["message"]?.GetValue<string>() ?? "Home Assistant said no."; return null; }
		return r["result"] ?? new JsonObject();
	}

	async Task SendRaw(ClientWebSocket ws, JsonObject m)
	{
		await _sendLock.WaitAsync();
		try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(m.ToJsonString())), WebSocketMessageType.Text, true, CancellationToken.None); }
		finally { _sendLock.Release(); }
	}

	static async Task<JsonObject> ReadOne(ClientWebSocket ws, CancellationToken ct)
	{
		var buf = new byte[16384];
		using var ms = new MemoryStream();
		while (true) {
			var rs = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
			if (rs.MessageType == WebSocketMessageType.Close) return null;
			ms.Write(buf, 0, rs.Count);
			if (rs.EndOfMessage) break;
		}
		return JsonNode.Parse(ms.ToArray()) as JsonObject;
	}

	async Task Receive(ClientWebSocket ws)
	{
		var buf = new byte[65536];
		using var ms = new MemoryStream();
		try {
			while (ws.State == WebSocketState.Open) {
				var rs = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
				if (rs.MessageType == WebSocketMessageType.Close) break;
				ms.Write(buf, 0, rs.Count);
				if (!rs.EndOfMessage) continue;
				JsonNode n = null;
				try { n = JsonNode.Parse(ms.ToArray()); } catch { }
				ms.SetLength(0);
				// A batch is allowed, and it costs nothing to accept one.
				IEnumerable<JsonObject> msgs = n is JsonArray a ? a.OfType<JsonObject>() : n is JsonObject o ? new[]{ o } : System.Array.Empty<JsonObject>();
				foreach (var msg in msgs) Handle(msg);
			}
		} catch { }
		if (_ws == ws) Close();
	}

	void Handle(JsonObject m)
	{
		var t = m["type"]?.GetValue<string>() ?? "";
		if (t == "result") {
			if (m["id"] is JsonValue iv && iv.TryGetValue<int>(out var rid) && _pending.TryRemove(rid, out var tcs))
				tcs.TrySetResult(m);
			return;
		}
		if (t != "event") return;
		var data = m["event"]?["data"];
		if (m["event"]?["event_type"]?.GetValue<string>() != "state_changed" || data?["entity_id"]?.GetValue<string>() is not { } id) return;
		lock (_gate) {
			if (data["new_state"] is JsonObject ns) _states[id] = (JsonObject)ns.DeepClone();
			else _states.Remove(id);
			if (!_want.ContainsKey(id)) return;
			// A live change is appended to the sparkline, and points older than the window are dropped.
			if (_hist.TryGetValue(id, out var pts)) {
				if (data["new_state"]?["state"]?.ToString() is { } st && double.TryParse(st, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) {
					pts.Add(new[]{ DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, v });
					var cut = DateTimeOffset.UtcNow.AddHours(-_hours).ToUnixTimeSeconds();
					pts.RemoveAll(p => p[0] < cut && pts.Count > 2);
				}
			}
			_dirty = true;
		}
	}

	void SetStatus(string status, string message = "")
	{
		lock (_gate) { if (_status == status && _message == message) return; _status = status; _message = message; _dirty = true; }
		Flush();
	}
	Timer _flush;

	void Flush()
	{
		lock (_gate) { if (!_dirty) return; _dirty = false; }
		var snap = Snapshot();
		var text = snap.ToJsonString();
		lock (_gate) { if (text == _sentText) return; _sentText = text; }
		Send?.Invoke(new JsonObject{ ["type"] = "HA", ["ha"] = snap });
	}

	// The page's current copy of what this is holding: its status, and the state of everything it's watching.
	public JsonObject Snapshot()
	{
		lock (_gate) {
			var entities = new JsonObject();
			if (_status == "on")
				foreach (var id in _want.Keys)
					if (_states.TryGetValue(id, out var s)) entities[id] = Compact(id, s, true);
			return new JsonObject{ ["status"] = _status, ["message"] = _message, ["name"] = _name,
				["version"] = _version, ["server"] = _server, ["entities"] = entities };
		}
	}

	JsonObject Compact(string id, JsonObject s, bool full)
	{
		var a = s["attributes"] as JsonObject ?? new JsonObject();
		var c = new JsonObject{ ["s"] = s["state"]?.ToString() ?? "", ["n"] = a["friendly_name"]?.ToString() ?? id,
			["d"] = id[..id.IndexOf('.')], ["u"] = a["unit_of_measurement"]?.ToString() ?? "", ["ic"] = a["icon"]?.ToString() ?? "",
			["dc"] = a["device_class"]?.ToString() ?? "", ["area"] = _area.GetValueOrDefault(id, "") };
		if (!full) return c;
		c["lc"] = s["last_changed"]?.ToString() ?? "";
		// Everything a widget can act on, and none of the free-form strings HA lets a user hang off an entity.
		var at = new JsonObject();
		foreach (var k in Attrs) if (a[k] is { } v) at[k] = v.DeepClone();
		c["a"] = at;
		if (_hist.TryGetValue(id, out var pts) && _wantHist.ContainsKey(id)) c["h"] = Spark(pts);
		if (_pics.ContainsKey("ha:pic:" + id)) c["pic"] = "ha:pic:" + id;
		if (_pics.ContainsKey("ha:cam:" + id)) c["cam"] = "ha:cam:" + id;
		return c;
	}

	// 48 points over the window, each the last value known at its time.
	JsonArray Spark(List<double[]> pts)
	{
		var outv = new JsonArray();
		if (pts.Count == 0) return outv;
		var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
		var start = now - _hours * 3600.0;
		double? cur = null; int i = 0;
		var ordered = pts.OrderBy(p => p[0]).ToList();
		while (i < ordered.Count && ordered[i][0] < start) cur = ordered[i++][1];
		for (int k = 1; k <= 48; k++) {
			var t = start + (now - start) * k / 48.0;
			while (i < ordered.Count && ordered[i][0] <= t) cur = ordered[i++][1];
			if (cur is { } v) outv.Add(Math.Round(v, 3));
		}
		return outv;
	}

	// ------------------------------ asking for one ------------------------------

	public async Task<(bool ok, string error, JsonObject result)> Command(string op, JsonNode msg)
	{
		switch (op) {
		case "list": {
			if (_status != "on") return (false, StatusText(), null);
			lock (_gate) {
				var a = _areas.DeepClone();
				var all = _states.OrderBy(kv => kv.Key).Select(kv => {
					var e = Compact(kv.Key, kv.Value, false);
					e["id"] = kv.Key; e["state"] = e["s"].DeepClone();
					return (JsonNode)e;
				}).ToArray();
				return (true, "", new JsonObject{ ["areas"] = a, ["entities"] = new JsonArray(all), ["name"] = _name });
			}
		}
		case "camera": {
			// A still through Home Assistant's camera proxy.
			var camId = msg["entity"]?.GetValue<string>() ?? "";
			if (!camId.StartsWith("camera.")) return (false, "Not a camera.", null);
			lock (_gate) _camAt[camId] = System.DateTimeOffset.UtcNow;
			await FetchPic(camId, "ha:cam:" + camId, "/api/camera_proxy/" + camId);
			return (true, "", null);
		}
		case "call": {
			if (_status != "on") return (false, StatusText(), null);
			var entity = msg["entity"]?.GetValue<string>() ?? "";
			var service = msg["service"]?.GetValue<string>() ?? "";
			var dot = entity.IndexOf('.');
			if (dot <= 0 || entity.Length > 255 || entity.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '_')) return (false, "Unknown entity.", null);
			var domain = entity[..dot];
			if (!Allowed_.TryGetValue(domain, out var ok) || !ok.Contains(service)) return (false, "The widget can't do that.", null);
			if (Unconfirmed(msg, domain, service, [entity])) return (false, "Confirm it on the widget first.", null);
			// Only data the widget can name, with anything else dropped rather than forwarded under a field someone wrote by hand.
			var data = new JsonObject();
			if (msg["data"] is JsonObject dd)
				foreach (var (k, v) in dd)
					if (DataKeys.Contains(k) && (v is JsonValue || v is JsonArray ja && ja.Count <= 4)) data[k] = v?.DeepClone();
			_lastError = "";
			if (await Call(new JsonObject{ ["type"] = "call_service", ["domain"] = domain, ["service"] = service,
				["service_data"] = data, ["target"] = new JsonObject{ ["entity_id"] = entity } }, 10000) == null)
				return (false, _lastError.Length > 0 ? _lastError : "Home Assistant didn't answer.", null);
			_log($"{domain}.{service} on {entity}");
			return (true, "", null);
		}
		case "service": {
			var m = await Service(msg);
			return m.ok ? (true, "", null) : (false, m.err ?? "", null);
		}
		default: return (false, "Unknown request.", null);
		}
	}

	// Any service, by its domain and name joined by a dot, posted over the REST API with the data as given.
	async Task<(bool ok, string err, JsonObject result)> Service(JsonNode msg)
	{
		var svc = msg["service"] is JsonValue sv && sv.TryGetValue<string>(out var s) ? s.Trim() : "";
		var dot = svc.IndexOf('.');
		// One dot, domains and names in the lowercase they're written in.
		if (svc.Length > 120 || dot <= 0 || dot != svc.LastIndexOf('.') || dot == svc.Length - 1 || svc.Any(c => !(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_' || c == '.')))
			return (false, "Write the service as domain.service, e.g. cover.open_cover.", null);

		// Only keys rather than a whitelist: the data is whatever the service expects, which there's no table of here. A nested object goes through as it came.
		var data = new System.Text.Json.Nodes.JsonObject();
		if (msg["data"] is System.Text.Json.Nodes.JsonObject d)
			foreach (var (k, v) in d)
				if (k != "entity_id") data[k] = v?.DeepClone();

		var ids = Ids(msg["entities"]).Distinct().Take(50).ToList();
		if (ids.Count > 0) data["entity_id"] = new System.Text.Json.Nodes.JsonArray(ids.Select(x => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(x)!).ToArray());

		if (Unconfirmed(msg, svc[..dot], svc[(dot + 1)..], ids)) return (false, "Confirm it on the widget first.", null);

		var json = data.ToJsonString();
		if (json.Length > 16 * 1024) return (false, "The data is too long.", null);

		var cred = await Creds();
		if (cred is not (var server, var token)) return (false, "Connect Home Assistant under Settings → Integrations.", null);

		try {
			using var req = new HttpRequestMessage(HttpMethod.Post, server.TrimEnd('/') + "/api/services/" + svc[..dot] + "/" + svc[(dot + 1)..]);
			req.Headers.Authorization = new("Bearer", token);
			req.Content = new StringContent(json, Encoding.UTF8, "application/json");
			using var rs = await Http.SendAsync(req);
			var code = (int)rs.StatusCode;
			if (rs.IsSuccessStatusCode) { _log(svc + " on " + (ids.Count == 0 ? "no entity" : string.Join(", ", ids.Take(5)) + (ids.Count > 5 ? " …" : "")) + " (button)"); return (true, "", null); }

			// Home Assistant rejects a call whose data it doesn't accept, and the reason is its own, so the message is shown rather than a generic refusal.
			var detail = (await rs.Content.ReadAsStringAsync()).Trim();
			try { if (System.Text.Json.Nodes.JsonNode.Parse(detail)?["message"] is System.Text.Json.Nodes.JsonValue m && m.TryGetValue<string>(out var t)) detail = t.Trim(); } catch { }
			if (detail.Length > 160) detail = detail[..160] + "…";
			_log($"{svc}: HTTP {code}");
			return (false, code switch {
					401 or 403 => "Home Assistant refused the sign-in. Connect it again under Settings → Integrations.",
					400 when detail.Length > 0 => "Home Assistant: " + detail,
					400 or 404 => "Home Assistant has no service " + svc + ", or it doesn't take that data.",
					_          => $"Home Assistant answered HTTP {code}.",
				}, null);
		} catch (TaskCanceledException) { return (false, "Home Assistant didn't answer.", null); }
		catch (Exception ex) { _log(svc + ": " + ex.Message); return (false, "Can't reach Home Assistant at " + server + ".", null); }
	}

	// An unlock, a disarm or a door cover opened, on any of these entities, that the widget hasn't confirmed.
	// The cover's class is read from the state rather than taken from the page.
	bool Unconfirmed(JsonNode msg, string domain, string service, IEnumerable<string> entities)
	{
		if (msg["confirmed"] is JsonValue c && c.TryGetValue<bool>(out var yes) && yes) return false;
		if (Sensitive.Contains(domain + "." + service)) return true;
		if (domain != "cover" || service is not ("open_cover" or "toggle" or "set_cover_position")) return false;
		lock (_gate) return entities.Any(id => _states.TryGetValue(id, out var s) && SensitiveCovers.Contains(s["attributes"]?["device_class"]?.ToString() ?? ""));
	}

	// Why a request couldn't be served, in words the widget can put on its own surface.
	string StatusText() => _status switch {
		"signedOut" => "Connect Home Assistant under Settings → Integrations.",
		"connecting" => "Connecting to Home Assistant…",
		_ when _message.Length > 0 => _message,
		_ => "Home Assistant isn't connected.",
	};

	// Entity ids, capped.
	static IEnumerable<string> Ids(JsonNode n) => (n as JsonArray ?? new JsonArray()).Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
		.Where(s => s.Length > 2 && s.Length < 256 && s.Contains('.') && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_')).Take(200);
}
