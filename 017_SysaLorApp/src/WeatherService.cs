// SysaLor weather widget
//
// One cached forecast per place. A place not watched for a while is not kept up to date; opening it again shows its
// last copy while it refreshes. Every unwatched place stops being refreshed afterwards, so the number
// of places costs nothing in the background.
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace SysaLor.App;

internal sealed class WeatherService
{
    // "<app-name>/<engine> (+<website>)". Change only the three values; endpoints and cache key on their own.
    public static readonly string UserAgent = "SysaLor/" + Engine.Version + " (+https://sysalor-vendor.example/products/sysalor)";
    static HttpClient MakeHttp()
    {
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All });
        h.Timeout = TimeSpan.FromSeconds(20);
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        return h;
    }
    static readonly HttpClient Http = MakeHttp();
    static readonly string CachePath = Path.Combine(Log.DataDir, "weather-cache.json");
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly TimeSpan Lease = TimeSpan.FromMinutes(15);
    public static bool Metric
    {
        get
        {
            // If the current region cannot be read, metric units are assumed.
            try { return System.Globalization.RegionInfo.CurrentRegion.IsMetric; }
            catch { return true; }
        }
    }

    readonly object _gate = new();
    readonly Dictionary<string, Entry> _entries = new();
    readonly Dictionary<string, (string Name, string Cc)> _places = new();  // regular place name cache
    readonly Dictionary<string, DateTimeOffset> _placeTried = new();       // when a name for this spot was last tried
    readonly Dictionary<string, JsonArray> _searches = new(StringComparer.OrdinalIgnoreCase); // same search, same answer
    string _autoStatus = "idle";
    string _autoKey = "";
    DateTimeOffset _locateTried = DateTimeOffset.MinValue;
    DateTimeOffset _autoWanted = DateTimeOffset.MinValue;  // when Auto was last watched. Not saved.
    readonly SemaphoreSlim _osm = new(1, 1);
    DateTimeOffset _osmLast = DateTimeOffset.MinValue;     // one thing at a time, at most one a second
    double _autoLat, _autoLon;
    DateTimeOffset _located;
    bool _locating;
    Timer? _loop;
    Timer? _saveTimer;

    public event Action<JsonObject>? Send;

    public void Start()
    {
        Load();
        _loop = new Timer(_ => Loop(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }

    public void Stop()
    {
        _loop?.Dispose();
        SaveNow();
    }

    // getWeather { lat, lon, name } -> { key, weather }. A missing coordinate means Auto, which the host resolves.
    // "A bad coordinate means Auto" decides the tab the user sees, so the rule is one the parser can enforce:
    // readable AND in range, or neither.
    public JsonObject Get(JsonObject msg)
    {
        // retry: a newly applied location must wake a place that already failed, or the change sits out the backoff.
        var retry = msg["retry"]?.GetValue<bool>() ?? false;
        var now = DateTimeOffset.UtcNow;
        // Both coordinates must pass, or the request is treated as Auto.
        if (TryCoord(msg["lat"], 90, out var lat) && TryCoord(msg["lon"], 180, out var lon))
        {
            var key = Key(lat, lon);
            var named = (msg["name"]?.ToString() ?? "").Trim().Length > 0;
            Entry e;
            lock (_gate) { e = Ensure(key, lat, lon); e.Wanted = now; if (!named) e.NeedsName = true; if (retry && e.Fails > 0) e.Next = now; }
            Kick(key, e);
            if (!named) _ = NameFor(key, e);
            return new JsonObject { ["key"] = key, ["weather"] = View(key) };
        }

        // Clearing _locateTried lets KickAuto locate at once instead of waiting out the 2- or
        // 30-minute spacing.
        lock (_gate) { _autoWanted = now; if (retry && _autoStatus != "ok") _locateTried = DateTimeOffset.MinValue; }
        KickAuto();
        return new JsonObject { ["key"] = "auto", ["weather"] = View("auto") };
    }

    public void OpenLocationSettings()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("weather: location settings: " + ex.Message); }
    }

    // searchPlace { query } -> { items: [{ name, detail, lat, lon, country }] }
    public async Task<(bool ok, string error, JsonObject? msg)> Search(string query)
    {
        query = (query ?? "").Trim();
        if (query.Length < 2) return (false, "Type the name of a city.", null);
        // Queries are cut to 120 characters, and the cut text is also the cache key.
        if (query.Length > 120) query = query[..120];

        // Search keys ignore case. Returned items are deep clones, so a caller changing them never
        // alters the cache.
        lock (_gate) if (_searches.TryGetValue(query, out var cached)) return (true, "", new JsonObject { ["items"] = cached.DeepClone() });

        if (await Nominatim("search?format=jsonv2&addressdetails=1&limit=8&q=" + Uri.EscapeDataString(query)) is not JsonArray arr)
            return (false, "Place search is not available right now. Try again in a moment.", null);

        var items = new JsonArray();
        var seen = new HashSet<string>();
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            if (!TryCoord(o["lat"], 90, out var lat) || !TryCoord(o["lon"], 180, out var lon)) continue;
            var addr = o["address"] as JsonObject;
            var name = Str(o["name"]);
            if (name.Length == 0) name = PlaceName(addr);
            if (name.Length == 0) continue;
            var region = Str(addr?["state"]);
            if (region.Length == 0) region = Str(addr?["county"]);
            // A region equal to the name is dropped, so the detail does not repeat it.
            var parts = new[] { region == name ? "" : region, Str(addr?["country"]) }.Where(s => s.Length > 0);
            var detail = string.Join(", ", parts);
            // Results with the same name and detail appear only once.
            if (!seen.Add(name + "|" + detail)) continue;
            items.Add(new JsonObject { ["name"] = name, ["detail"] = detail, ["lat"] = Math.Round(lat, 4), ["lon"] = Math.Round(lon, 4),
                                       ["country"] = Str(addr?["country_code"]).ToUpperInvariant() });
        }
        // When the cache grows past 50 queries it is emptied all at once rather than trimmed.
        lock (_gate) { if (_searches.Count > 50) _searches.Clear(); _searches[query] = (JsonArray)items.DeepClone(); }
        return (true, "", new JsonObject { ["items"] = items });
    }

    // ---------------------------------------------------------------- background work
    // The loop only touches places somebody looked at lately, so it stays small however long the app has run.

    void Loop()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            List<(string Key, Entry E)> due;
            bool autoWatched;
            lock (_gate)
            {
                // Only places watched within the last Lease (15 minutes) are refreshed, and only
                // if they are not already fetching and their Next time has come. The Auto place
                // stays in this set because KickAuto renews its Wanted.
                due = _entries.Where(kv => now - kv.Value.Wanted < Lease && !kv.Value.Busy && now >= kv.Value.Next).Select(kv => (kv.Key, kv.Value)).ToList();
                autoWatched = now - _autoWanted < Lease;
            }
            foreach (var (key, e) in due) Kick(key, e);
            if (autoWatched) KickAuto();
        }
        catch (Exception ex) { Log.Write("weather loop: " + ex.Message); }
    }

    // Caller holds _gate.
    Entry Ensure(string key, double lat, double lon)
    {
        if (!_entries.TryGetValue(key, out var e)) { e = new Entry { Lat = Math.Round(lat, 3), Lon = Math.Round(lon, 3) }; _entries[key] = e; }
        return e;
    }

    void Kick(string key, Entry e)
    {
        lock (_gate)
        {
            // Busy is checked and set under the same lock, so two callers can never start two
            // fetches for one entry. Fetch's finally is the only place that clears it.
            if (e.Busy || DateTimeOffset.UtcNow < e.Next) return;
            e.Busy = true;
        }
        _ = Fetch(key, e);
    }

    // MET Norway's rules: cache the answer, honour Expires, send If-Modified-Since, and identify the app.
    async Task Fetch(string key, Entry e)
    {
        var now = DateTimeOffset.UtcNow;
        try
        {
            var url = string.Format(Inv, "https://api.met.no/weatherapi/locationforecast/2.0/complete?lat={0:0.###}&lon={1:0.###}",
                                    e.Lat, e.Lon);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            DateTimeOffset? lm; bool haveSteps;
            lock (_gate) { lm = e.LastModified; haveSteps = e.Steps.Count > 0; }
            // Our own copy is dated with the local clock. Comparing that with MET Norway's Last-Modified header fails
            // whenever the two clocks are not exactly alike, so the server's own Last-Modified is sent back.
            if (haveSteps && lm is { } lmOld) req.Headers.IfModifiedSince = lmOld;

            using var res = await Http.SendAsync(req);
            now = DateTimeOffset.UtcNow;
            var ttl = TimeSpan.FromMinutes(30);
            // Expires and Date both come from the server's clock, so a skewed local clock does not
            // change the lifetime. Without a Date header the local time stands in.
            if (res.Content.Headers.Expires is { } exp) ttl = exp - (res.Headers.Date ?? now);
            if (ttl < TimeSpan.FromMinutes(1)) ttl = TimeSpan.FromMinutes(1);
            if (ttl > TimeSpan.FromHours(2)) ttl = TimeSpan.FromHours(2);
            ttl += TimeSpan.FromSeconds(Random.Shared.Next(5, 90));  // a fleet of installs does not refresh as one

            var code = (int)res.StatusCode;
            if (res.StatusCode == HttpStatusCode.NotModified)
            {
                // A 304 keeps the existing steps and LastModified. Only the schedule and the error
                // state are reset.
                lock (_gate) { e.FetchedAt = now; e.Next = now + ttl; e.Fails = 0; e.Error = ""; }
                return;
            }
            if (res.IsSuccessStatusCode)
            {
                if (code == 203) Log.Write("weather: MET Norway says this Locationforecast version is deprecated (203).");
                var (steps, updated) = Parse(await res.Content.ReadAsStringAsync());
                // Throwing sends an empty forecast through the catch and into Fail, so the
                // previous steps stay on screen.
                if (steps.Count == 0) throw new InvalidDataException("empty forecast");
                lock (_gate)
                {
                    e.Steps = steps; e.Updated = updated; e.LastModified = res.Content.Headers.LastModified;
                    e.FetchedAt = now; e.Next = now + ttl; e.Fails = 0; e.Error = "";
                }
                return;
            }
            if (code == 429)
            {
                Log.Write("weather: MET Norway asked us to slow down (429)");
                // 429 and 403 get fixed long waits instead of Fail's backoff. They still count in
                // Fails, so a later retry request can wake them.
                lock (_gate) { e.Fails++; e.Next = now + TimeSpan.FromHours(1); e.Error = "MET Norway is busy. SysaLor will try again later."; }
                return;
            }
            if (code == 403)
            {
                Log.Write("weather: MET Norway refused the request (403)");
                lock (_gate) { e.Fails++; e.Next = now + TimeSpan.FromHours(6); e.Error = "MET Norway refused the forecast request."; }
                return;
            }
            Fail(e, "MET Norway answered " + code + ".", now);
        }
        catch (Exception ex)
        {
            if (e.Fails == 0) Log.Write("weather: " + ex.Message);
            Fail(e, "SysaLor cannot reach MET Norway. Check the internet connection.", now);
        }
        finally
        {
            // This runs after every outcome, including a 304 and an exception. It clears Busy,
            // schedules a save and pushes the new view.
            lock (_gate) e.Busy = false;
            SaveSoon();
            Emit(key);
        }
    }

    void Fail(Entry e, string why, DateTimeOffset now)
    {
        lock (_gate)
        {
            e.Fails++;
            // Fails is already incremented here, so the waits run 4, 8, 16, then 30 minutes. For
            // example, 2 << 4 = 32 is capped to 30.
            e.Next = now + TimeSpan.FromMinutes(Math.Min(30, 2 << Math.Min(e.Fails, 4)));
            e.Error = why;
        }
    }

    sealed class Step
    {
        public long T;
        public double Temp, Wind, Dir, Hum;
        public double? Pr1, Pr6;
        public string? S1, S6, S12;
        public double? Pop1, Pop6, Pop12;   // probability of precipitation, %; not every model gives every window
    }

    sealed class Entry
    {
        public double Lat, Lon;
        public DateTimeOffset? LastModified;
        public DateTimeOffset Next, FetchedAt, Updated, Wanted;
        public int Fails;
        public bool Busy, NeedsName;
        public List<Step> Steps = new();
        public string Error = "";
    }

    static (List<Step> Steps, DateTimeOffset Updated) Parse(string json)
    {
        var steps = new List<Step>();
        // Parse errors are handled by the caller.
        var root = JsonNode.Parse(json)?["properties"];
        var updated = DateTimeOffset.TryParse(root?["meta"]?["updated_at"]?.ToString(), Inv, DateTimeStyles.AssumeUniversal, out var u) ? u : DateTimeOffset.UtcNow;
        if (root?["timeseries"] is not JsonArray ts) return (steps, updated);
        foreach (var item in ts)
        {
            if (!DateTimeOffset.TryParse(item?["time"]?.ToString(), Inv, DateTimeStyles.AssumeUniversal, out var t)) continue;
            var data = item?["data"];
            var det = data?["instant"]?["details"];
            if (det?["air_temperature"] is null) continue;
            steps.Add(new Step
            {
                T = t.ToUnixTimeSeconds(), Temp = Dbl(det["air_temperature"]) ?? 0, Wind = Dbl(det["wind_speed"]) ?? 0,
                Dir = Dbl(det["wind_from_direction"]) ?? 0, Hum = Dbl(det["relative_humidity"]) ?? 0,
                Pr1 = Dbl(data?["next_1_hours"]?["details"]?["precipitation_amount"]),
                Pr6 = Dbl(data?["next_6_hours"]?["details"]?["precipitation_amount"]),
                S1 = data?["next_1_hours"]?["summary"]?["symbol_code"]?.ToString(),
                S6 = data?["next_6_hours"]?["summary"]?["symbol_code"]?.ToString(),
                S12 = data?["next_12_hours"]?["summary"]?["symbol_code"]?.ToString(),
                Pop1 = Dbl(data?["next_1_hours"]?["details"]?["probability_of_precipitation"]),
                Pop6 = Dbl(data?["next_6_hours"]?["details"]?["probability_of_precipitation"]),
                Pop12 = Dbl(data?["next_12_hours"]?["details"]?["probability_of_precipitation"]),
            });
        }
        return (steps, updated);
    }

    void KickAuto()
    {
        string key; Entry? e = null;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            key = _autoKey;
            if (key.Length > 0 && _entries.TryGetValue(key, out var ae)) { e = ae; e.Wanted = now; }   // the coordinates are saved with the key
            var every = _autoStatus == "ok" ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(2);
            // _locating is set under the lock, so only one Locate runs at a time. A good fix is
            // retried every 30 minutes, anything else every 2 minutes.
            if (!_locating && now - _locateTried >= every) { _locating = true; _locateTried = now; _ = Locate(); }
        }
        if (e is not null) Kick(key, e);
    }

    async Task Locate()
    {
        string status; double olat = 0, olon = 0;
        try
        {
            // WinRT is Windows' own; elsewhere a failed start of its runtime ends the process later.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("location needs Windows.");
            var access = await Windows.Devices.Geolocation.Geolocator.RequestAccessAsync();
            status = access == Windows.Devices.Geolocation.GeolocationAccessStatus.Denied ? "denied"
                   : access != Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed ? "unavailable" : "";
            if (status.Length == 0)
            {
                var geo = new Windows.Devices.Geolocation.Geolocator { DesiredAccuracyInMeters = 3000 };
                if (geo.LocationStatus == Windows.Devices.Geolocation.PositionStatus.Disabled) status = "off";
                else
                {
                    // A cached position up to 20 minutes old is accepted, and the wait for a fresh
                    // one is 20 seconds.
                    var pos = await geo.GetGeopositionAsync(TimeSpan.FromMinutes(20), TimeSpan.FromSeconds(20));
                    olat = pos.Coordinate.Point.Position.Latitude;
                    olon = pos.Coordinate.Point.Position.Longitude;
                    status = double.IsFinite(olat) && double.IsFinite(olon) ? "ok" : "unavailable";
                }
            }
        }
        catch (UnauthorizedAccessException) { status = "denied"; }
        catch (Exception ex) { status = ex.HResult == unchecked((int)0x80004004) ? "off" : "unavailable"; if (status == "unavailable") Log.Write("weather: location: " + ex.Message); }

        string key = ""; Entry? e = null;
        lock (_gate)
        {
            _locating = false;
            var was = _autoStatus; _autoStatus = status;
            if (status == "ok")
            {
                // Rounding to 3 decimals here makes _autoKey match the key Ensure stores under.
                _autoLat = Math.Round(olat, 3); _autoLon = Math.Round(olon, 3); _located = DateTimeOffset.UtcNow;
                key = _autoKey = Key(_autoLat, _autoLon);
                e = Ensure(key, _autoLat, _autoLon); e.Wanted = DateTimeOffset.UtcNow;
            }
            if (was != status) Log.Write("weather: location " + status);
        }
        if (e is not null)
        {
            // The weather for the new place goes out the moment it is known, not after its name is looked up.
            SaveSoon(); Kick(key, e); await NameFor(key, e);
        }
        // The Auto view is sent on every outcome, so a denied or off status also reaches the UI.
        Emit("auto");
    }

    async Task NameFor(string key, Entry e)
    {
        // PlaceKey uses 2 decimals, so nearby coordinates share one name. For example,
        // 59.9139,10.7522 has Key "59.914,10.752" and PlaceKey "59.91,10.75".
        var pk = PlaceKey(e.Lat, e.Lon);
        lock (_gate)
        {
            if (_places.ContainsKey(pk)) return;
            // A place that did not answer is not asked about again for half an hour.
            if (_placeTried.TryGetValue(pk, out var tried) && DateTimeOffset.UtcNow - tried < TimeSpan.FromMinutes(30)) return;
            // The attempt is stamped before the request, so concurrent calls for the same spot
            // return early instead of asking twice.
            _placeTried[pk] = DateTimeOffset.UtcNow;
        }
        // The reverse query uses 2 decimals, matching the PlaceKey the answer is stored under.
        if (await Nominatim(string.Format(Inv, "reverse?format=jsonv2&zoom=10&lat={0:0.##}&lon={1:0.##}", e.Lat, e.Lon))
              is not JsonObject o || o["error"] is not null) return;
        var addr = o["address"] as JsonObject;
        var name = PlaceName(addr);
        if (name.Length == 0) name = Str(o["name"]);
        if (name.Length == 0) return;
        lock (_gate) _places[pk] = (name, Str(addr?["country_code"]).ToUpperInvariant());
        SaveSoon(); Emit(key);
    }

    // A reverse result is in whatever language the network names things, and its property order is not a name order:
    // on a road it is "road, ..., village", on a suburb "suburb, ..., county, ...". Pick the settlement.
    static string PlaceName(JsonObject? addr)
    {
        if (addr is null) return "";
        foreach (var k in new[] { "city", "town", "village", "municipality", "hamlet", "suburb", "city_district", "county", "state", "country" })
            if (Str(addr[k]) is { Length: > 0 } s) return s;
        return "";
    }

    // Nominatim asks for at most 1 request/second. The headers identify the app.
    async Task<JsonNode?> Nominatim(string pathAndQuery)
    {
        await _osm.WaitAsync();
        try
        {
            // Requests are serialised by _osm. _osmLast is stamped in finally after every request,
            // even a failed one, so each starts at least 1.1 s after the previous one ended.
            var wait = _osmLast + TimeSpan.FromMilliseconds(1100) - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://nominatim.openstreetmap.org/" + pathAndQuery);
            // An unparsable culture name is ignored, and the request then goes without
            // Accept-Language.
            try { req.Headers.AcceptLanguage.ParseAdd(System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } l ? l : "en"); } catch { }
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) { Log.Write("weather: Nominatim answered " + (int)res.StatusCode); return null; }
            return JsonNode.Parse(await res.Content.ReadAsStringAsync());
        }
        catch (Exception ex) { Log.Write("weather: Nominatim: " + ex.Message); return null; }
        finally { _osmLast = DateTimeOffset.UtcNow; _osm.Release(); }
    }

    void Emit(string key)
    {
        try
        {
            Send?.Invoke(new JsonObject { ["type"] = "WEATHER", ["key"] = key, ["weather"] = View(key) });
            // When a fixed place is also the Auto place, the Auto tab is updated with it.
            bool also; lock (_gate) also = key != "auto" && key == _autoKey;
            if (also) Send?.Invoke(new JsonObject { ["type"] = "WEATHER", ["key"] = "auto", ["weather"] = View("auto") });
        } catch (Exception ex) { Log.Write("weather send: " + ex.Message); }
    }

    JsonObject View(string key)
    {
        lock (_gate)
        {
            var v = new JsonObject { ["metric"] = Metric, ["auto"] = key == "auto" };
            if (key == "auto")
            {
                if (_autoStatus is "denied" or "off") { v["status"] = _autoStatus; return v; }
                if (_autoKey.Length == 0) { v["status"] = _autoStatus == "unavailable" ? "unavailable" : "locating"; return v; }
                // The Auto view shows the saved place while a fresh fix is pending.
                key = _autoKey;   // and the saved place is shown while a fresh fix is pending
            }
            if (!_entries.TryGetValue(key, out var e)) { v["status"] = "loading"; return v; }
            if (_places.TryGetValue(PlaceKey(e.Lat, e.Lon), out var place)) { v["place"] = place.Name; v["country"] = place.Cc; }
            v["message"] = e.Error;
            // With no steps, an error message decides between "error" and "loading".
            if (e.Steps.Count == 0) { v["status"] = e.Error.Length > 0 ? "error" : "loading"; return v; }
            v["fetchedAt"] = e.FetchedAt.ToUnixTimeMilliseconds();
            v["updatedAt"] = e.Updated.ToUnixTimeMilliseconds();
            Fill(v, e, v["auto"]!.GetValue<bool>());
            return v;
        }
    }

    static void Fill(JsonObject v, Entry e, bool auto)
    {
        var s = e.Steps;
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // If even the last step is more than an hour old, nothing current can be shown.
        if (s[^1].T < t - 3600) { v["status"] = "error"; if (e.Error.Length == 0) v["message"] = "The forecast is out of date."; return; }

        int i = 0;
        // i is the last step at or before now. If every step lies in the future, i stays 0.
        for (int y = 0; y < s.Count && s[y].T <= t; y++) i = y;
        var cur = s[i];
        v["status"] = "ok";

        v["now"] = new JsonObject { ["t"] = cur.T * 1000, ["temp"] = R1(cur.Temp), ["feels"] = R1(Feels(cur.Temp, cur.Wind, cur.Hum)),
                                    ["wind"] = R1(cur.Wind), ["dir"] = Math.Round(cur.Dir), ["hum"] = Math.Round(cur.Hum),
                                    ["sym"] = cur.S1 ?? cur.S6 ?? cur.S12 ?? "", ["precip"] = cur.Pr1 ?? (cur.Pr6 is { } p6 ? p6 / 6 : 0d) };
        if ((cur.Pop1 ?? cur.Pop6) is { } popNow) v["now"]!["pop"] = Math.Round(popNow);

        var hours = new JsonArray();
        for (int k = i; k < s.Count && hours.Count < 25; k++)
        {
            // A gap of more than an hour marks where hourly steps give way to coarser ones.
            if (k > i && s[k].T - s[k-1].T > 3600) break;   // the hourly steps end here
            var h = new JsonObject { ["t"] = s[k].T * 1000, ["temp"] = R1(s[k].Temp),
                                     ["sym"] = s[k].S1 ?? s[k].S6 ?? "", ["precip"] = s[k].Pr1 ?? 0d };
            if ((s[k].Pop1 ?? s[k].Pop6) is { } pop) h["pop"] = Math.Round(pop);
            hours.Add(h);
        }
        v["hours"] = hours;

        // The place's own clock: the local one for Auto or a place near it, else the offset its longitude gives.
        double browserOffset = System.TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours;
        // A place within 1.5 hours of the local offset uses the local clock, otherwise the offset
        // is longitude / 15. For example, lon 139.7 gives 9.31, which rounds to +9 h. Lon 10 with
        // a local offset of +1 uses +1, since 0.67 is under 1.5.
        double offH = auto || Math.Abs(e.Lon / 15 - browserOffset) < 1.5 ? browserOffset : Math.Round(e.Lon / 15);
        long offS = (long)(offH * 3600);
        v["offset"] = offS;

        // The days to the end of the steps, shifted to the place's local day so a day is not split at UTC midnight.
        var days = new JsonArray();
        // T is positive, so the integer division gives the local day number. With offS = 3600, T =
        // 86000 falls in day 1, not day 0.
        foreach (var g in s.Where(x => x.T >= s[i].T).GroupBy(x => (x.T + offS) / 86400))
        {
            var part = g.ToList();
            // The first day is kept even when short, because it starts at the current step.
            if (days.Count > 0 && part.Count < 3) continue;                       // a short day after the first is left out
            // A day's symbol is the daytime window's, not a worst-case roll-up: "next_12_hours" repeats at evening and night windows,
            // so picking the strongest of every window showed a sunny afternoon with tonight's thunderstorm all day.
            var sym = part.FirstOrDefault(x => { var h = (int)((x.T + offS) % 86400 / 3600); return h >= 5 && h <= 8 && x.S12 is not null; })?.S12
                   ?? part.OrderBy(x => Math.Abs((int)((x.T + offS) % 86400 / 3600) - 12)).Select(x => x.S6 ?? x.S1 ?? x.S12).FirstOrDefault(x => x is not null) ?? "";
            var date = DateTimeOffset.FromUnixTimeSeconds(g.Key * 86400); // the key is already local
            double rain = 0;
            for (int k = 0; k < part.Count; k++)
                rain += part[k].Pr1 ?? (part[k].Pr6 is { } pr6 ? pr6 * Math.Clamp((k + 1 < part.Count ? part[k+1].T - part[k].T : 3600) / 3600d, 1d, 6d) / 6d : 0);
            // The day's chance of rain is that of its wettest window.
            var dayPop = Pop(part);
            var d = new JsonObject { ["d"] = date.ToString("yyyy-MM-dd", Inv), ["wd"] = (int)date.DayOfWeek,
                                     ["hi"] = R1(part.Max(x => x.Temp)), ["lo"] = R1(part.Min(x => x.Temp)), ["sym"] = sym, ["precip"] = R1(rain) };
            if (dayPop is { } dp) d["pop"] = dp;
            days.Add(d);
            if (days.Count >= 8) break;
        }
        v["days"] = days;

        var span = s.Skip(i).Where(x => (x.T + offS) / 86400 == (s[i].T + offS) / 86400).ToList();   // this place's `today`, not the UTC one
        // Late in the local day fewer than 6 steps remain. In that case today becomes the next 24
        // hours from the current step.
        if (span.Count < 6) span = s.Skip(i).Where(x => x.T < s[i].T + 86400).ToList();
        var today = new JsonObject { ["hi"] = R1(span.Max(x => x.Temp)), ["lo"] = R1(span.Min(x => x.Temp)) };
        if (Pop(span) is { } todayPop) today["pop"] = todayPop;
        // Should a sunrise lookup fail (a place at the pole), `polar` says which, so the UI never guesses.
        var (rise, set, polar) = Sun(e.Lat, e.Lon, Math.Floor((t + offS) / 86400d));   // the sun is rated on the place's local day
        if (rise is { } rv) today["rise"] = rv * 1000;
        if (set is { } sv) today["set"] = sv * 1000;
        if (polar.Length > 0) today["polar"] = polar;
        v["today"] = today;
    }

    static double? Pop(List<Step> list)   // the highest chance across whichever windows were present
    {
        double? worst = null;
        foreach (var x in list) foreach (var p in new[] { x.Pop1, x.Pop6, x.Pop12 })
            if (p is { } v && (worst is null || v > worst)) worst = v;
        // The chance is rounded to a whole percent. It is null only when no step gives any window.
        return worst is { } w ? Math.Round(w) : null;
    }

    // {riseSeconds, setSeconds, polar} as UTC seconds plus a reason when there are none.
    static (long? Rise, long? Set, string Polar) Sun(double lat, double lon, double day)
    {
        static long Unix(double jd) => (long)Math.Round((jd - 2440587.5d) * 86400d);
        double cycle = day - 10957d - lon / 360d;
        // The double modulo keeps the angle in [0, 360) even when cycle is negative.
        double meanAnomaly = ((357.5291d + 0.98560028d * cycle) % 360d + 360d) % 360d;
        double center = 1.9148d * Math.Sin(meanAnomaly * 0.017453292519943295d) + 0.02d * Math.Sin(2d * meanAnomaly * 0.017453292519943295d) + 0.0003d * Math.Sin(3d * meanAnomaly * 0.017453292519943295d);
        double lambda = (meanAnomaly + center + 180 + 102.9372d) % 360d;
        double transit = 2451545d + cycle + 0.0053d * Math.Sin(meanAnomaly * 0.017453292519943295d) - 0.0069d * Math.Sin(2 * lambda * 0.017453292519943295d);
        double declination = Math.Asin(Math.Sin(lambda * 0.017453292519943295d) * Math.Sin(0.40909994067971484d));
        // Outside [-1, 1] there is no hour angle, so the sun never reaches the horizon that day.
        double hourAngle = (Math.Sin(-0.833d * 0.017453292519943295d) - Math.Sin(lat * 0.017453292519943295d) * Math.Sin(declination)) / (Math.Cos(lat * 0.017453292519943295d) * Math.Cos(declination));
        if (hourAngle < -1) return (null, null, "day");    // midnight sun
        if (hourAngle > 1) return (null, null, "night");   // polar night
        double halfDay = Math.Acos(hourAngle) / 0.017453292519943295d / 360d;
        return (Unix(transit - halfDay), Unix(transit + halfDay), "");
    }

    // Wind chill below +10 °C, heat index when hot and humid; in between the air temperature is the feels-like answer.
    static double Feels(double t, double windMs, double rh)
    {
        var w = windMs * 3.6;
        // Wind is converted from m/s to km/h. For example, 2 m/s becomes 7.2 km/h, which is over
        // the 4.8 km/h threshold.
        if (t <= 10 && w > 4.8) return 13.12 + 0.6215 * t - 11.37 * Math.Pow(w, 0.16) + 0.3965 * t * Math.Pow(w, 0.16);
        if (t >= 27 && rh >= 40)
        {
            var f = t * 9 / 5 + 32; var h = rh;
            // The heat index is computed in °F and converted back to °C.
            return (-42.379 + 2.04901523 * f + 10.14333127 * h - 0.22475541 * f * h - 0.00683783 * f * f - 0.05481717 * h * h + 0.00122874 * f * f * h + 0.00085282 * f * h * h - 0.00000199 * f * f * h * h - 32) * 5 / 9;
        }
        return t;
    }

    // ---------------------------------------------------------------- cache on disk

    void SaveSoon()
    {
        // Each call restarts the 2-second timer, so a burst of changes ends in one write.
        lock (_gate) { _saveTimer?.Dispose(); _saveTimer = new Timer(_ => SaveNow(), null, 2000, Timeout.Infinite); }
    }

    void SaveNow()
    {
        try
        {
            string txt;
            lock (_gate)
            {
                var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromDays(3);
                var list = new JsonObject();
                foreach (var (key, e) in _entries)
                {
                    // Entries without steps, or not watched for 3 days, are dropped from the file.
                    // The Auto entry is always kept.
                    if (e.Steps.Count == 0 || (e.Wanted < cutoff && key != _autoKey)) continue;
                    list[key] = new JsonObject { ["lat"] = e.Lat, ["lon"] = e.Lon, ["lm"] = e.LastModified?.ToUnixTimeSeconds(), ["next"] = e.Next.ToUnixTimeSeconds(),
                        ["at"] = e.FetchedAt.ToUnixTimeSeconds(), ["up"] = e.Updated.ToUnixTimeSeconds(), ["wanted"] = e.Wanted.ToUnixTimeSeconds(),
                        ["steps"] = new JsonArray(e.Steps.Select(x => (JsonNode)new JsonArray(x.T, x.Temp, x.Wind, x.Dir, x.Hum, x.Pr1, x.Pr6, x.S1, x.S6, x.S12, x.Pop1, x.Pop6, x.Pop12)).ToArray()) };
                }
                var places = new JsonObject();
                foreach (var (k, p) in _places) places[k] = new JsonArray(p.Name, p.Cc);
                txt = new JsonObject { ["v"] = 2, ["entries"] = list, ["places"] = places,
                    ["auto"] = _autoKey.Length == 0 ? null : new JsonObject { ["lat"] = _autoLat, ["lon"] = _autoLon } }.ToJsonString();
            }
            Directory.CreateDirectory(Log.DataDir);
            // The file is written to a temporary file and then moved over the old one, so a reader
            // never sees a half-written cache.
            File.WriteAllText(CachePath + ".tmp", txt, new UTF8Encoding(false));
            File.Move(CachePath + ".tmp", CachePath, true);
        }
        catch (Exception ex) { Log.Write("weather cache: " + ex.Message); }
    }

    void Load()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            if (JsonNode.Parse(File.ReadAllText(CachePath)) is not JsonObject root) return;
            // A file without "v" counts as version 1.
            var old = (Lng(root["v"]) ?? 1) < 2;
            lock (_gate)
            {
                if (root["entries"] is JsonObject entries)
                    foreach (var (key, node) in entries)
                    {
                        if (node is not JsonObject o || Dbl(o["lat"]) is not { } lat || Dbl(o["lon"]) is not { } lon) continue;
                        // Old files drop LastModified and get Next at MinValue, so their places
                        // fetch again at once.
                        var e = new Entry { Lat = lat, Lon = lon, LastModified = old ? null : Lng(o["lm"]) is { } lm ? DateTimeOffset.FromUnixTimeSeconds(lm) : null,
                            // A change of MET Norway's URL parameters starts everybody again, not in a quarter of an hour.
                            Next = old ? DateTimeOffset.MinValue : DateTimeOffset.FromUnixTimeSeconds(Lng(o["next"]) ?? 0),
                            FetchedAt = DateTimeOffset.FromUnixTimeSeconds(Lng(o["at"]) ?? 0), Updated = DateTimeOffset.FromUnixTimeSeconds(Lng(o["up"]) ?? 0),
                            Wanted = DateTimeOffset.FromUnixTimeSeconds(Lng(o["wanted"]) ?? 0) };
                        // Rows need at least 10 fields. Chances of precipitation are read only
                        // from 13-field rows, and shorter rows leave them null.
                        if (o["steps"] is JsonArray steps) foreach (var a in steps.OfType<JsonArray>()) if (a.Count >= 10) e.Steps.Add(new Step
                            { T = Lng(a[0]) ?? 0, Temp = Dbl(a[1]) ?? 0, Wind = Dbl(a[2]) ?? 0, Dir = Dbl(a[3]) ?? 0, Hum = Dbl(a[4]) ?? 0,
                              Pr1 = Dbl(a[5]), Pr6 = Dbl(a[6]), S1 = a[7]?.ToString(), S6 = a[8]?.ToString(), S12 = a[9]?.ToString(),
                              Pop1 = a.Count >= 13 ? Dbl(a[10]) : null, Pop6 = a.Count >= 13 ? Dbl(a[11]) : null, Pop12 = a.Count >= 13 ? Dbl(a[12]) : null });
                        _entries[key] = e;
                    }
                if (root["places"] is JsonObject places)
                    foreach (var (k, node) in places)
                        if (node is JsonArray p && p.Count >= 2) _places[k] = (p[0]?.ToString() ?? "", p[1]?.ToString() ?? "");
                if (root["auto"] is JsonObject ao && Dbl(ao["lat"]) is { } alat && Dbl(ao["lon"]) is { } alon)
                { _autoLat = alat; _autoLon = alon; _autoKey = Key(alat, alon); Ensure(_autoKey, alat, alon); }
            }
        }
        catch (Exception ex) { Log.Write("weather cache: " + ex.Message); }
    }

    static string Key(double lat, double lon) => string.Format(Inv, "{0:0.000},{1:0.000}", Math.Round(lat, 3), Math.Round(lon, 3));
    static string PlaceKey(double lat, double lon) => string.Format(Inv, "{0:0.00},{1:0.00}", Math.Round(lat, 2), Math.Round(lon, 2));
    static double R1(double x) => Math.Round(x, 1);
    static string Str(JsonNode? n) { try { return n?.ToString().Trim() ?? ""; } catch { return ""; } }
    static double? Dbl(JsonNode? n)
    {
        if (n is null) return null;
        // GetValue<double> throws for string nodes. Those are parsed as invariant text instead.
        try { return n.GetValue<double>(); } catch { }   // only on exact types, so never a lossy parse of "56.7"
        return double.TryParse(n.ToString(), System.Globalization.NumberStyles.Float, Inv, out var d) ? d : null;
    }
    /// <summary>
    /// Lng truncates toward zero.
    /// </summary>
    static long? Lng(JsonNode? n) => Dbl(n) is { } d ? (long)d : null;
    // Coordinates may arrive as a number or as a quoted decimal ("56.1234"). A comma is read as the decimal
    // point when there is no dot. Readable and in range, or not a coordinate at all.
    static bool TryCoord(JsonNode? n, double max, out double v)
    {
        v = 0;
        if (n is null) return false;
        double? d = null;
        try { d = n.GetValue<double>(); } catch { }   // exact types only
        if (d is null)
        {
            var text = n.ToString().Trim();
            // "56,1234" becomes 56.1234. Text that already has a dot keeps its commas.
            if (!text.Contains('.')) text = text.Replace(',', '.');
            if (double.TryParse(text, NumberStyles.Float, Inv, out var p)) d = p;
        }
        // NaN, infinities and out-of-range values are rejected. The limit is 90 for latitude and
        // 180 for longitude.
        if (d is not double x || !double.IsFinite(x) || Math.Abs(x) > max) return false;
        v = x; return true;
    }
}
