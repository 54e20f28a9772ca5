using System.Text.Json.Nodes;

namespace SysaLor.App;

/// <summary>
/// The PC panel of the island: the taskbar and tray (ShellTray), the input language, and the
/// hardware sensors. Each part is read only while the widget asked for it within the last minute.
/// </summary>
internal sealed class PcControls
{
    private readonly ShellTray _tray = new();
    private readonly Sensors _sensors = new();
    private readonly object _gate = new();
    private long _sensorsUntil, _sensorsAt, _trayUntil, _langAt;
    private string[] _sensorIds = Array.Empty<string>();
    private JsonObject _lang = new();

    public void Sample()
    {
        long now = Environment.TickCount64;
        if (now < Interlocked.Read(ref _sensorsUntil)) SampleSensors();
        // The language chip sits on the taskbar, so it is read while the tray is watched.
        if (now < Interlocked.Read(ref _trayUntil) && now - _langAt >= 2000)
        {
            _langAt = now;
            var lang = InputLanguage.Now();
            lock (_gate) _lang = lang;
        }
    }

    /// <summary>A fresh object on every call: the caller adds it to the state line.</summary>
    public JsonObject Snapshot()
    {
        long now = Environment.TickCount64;
        var o = new JsonObject { ["tray"] = _tray.Json() };
        lock (_gate)
        {
            o["lang"] = now < Interlocked.Read(ref _trayUntil) ? _lang.DeepClone() : new JsonObject();
            o["sensors"] = now < Interlocked.Read(ref _sensorsUntil)
                ? new JsonObject { ["suggested"] = _sensors.Suggested(), ["values"] = _sensors.Values(_sensorIds) }
                : new JsonObject();
        }
        return o;
    }

    public Task<(bool, string, JsonObject?)> Command(string cmd, JsonObject msg)
    {
        switch (cmd)
        {
            case "pc.tray.watch":
            {
                Interlocked.Exchange(ref _trayUntil, Environment.TickCount64 + 60_000);
                _tray.Watch();
                var reply = ShellTray.Icons(msg["keys"]);
                reply["tray"] = _tray.Json();
                return Task.FromResult<(bool, string, JsonObject?)>((true, "", reply));
            }
            case "pc.sensors.watch":
            {
                var ids = (msg["ids"] as JsonArray)?.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null)
                    .Where(s => s is { Length: > 0 }).Select(s => s!).Take(64).ToArray() ?? Array.Empty<string>();
                lock (_gate) _sensorIds = ids;
                Interlocked.Exchange(ref _sensorsUntil, Environment.TickCount64 + 60_000);
                SampleSensors();
                var reply = _sensors.Catalog();
                reply["suggested"] = _sensors.Suggested();
                reply["values"] = _sensors.Values(ids);
                return Task.FromResult<(bool, string, JsonObject?)>((true, "", reply));
            }
        }
        return Task.FromResult<(bool, string, JsonObject?)>((false, "Not available in the Dynamic Island widget.", null));
    }

    /// <summary>What the game's tiles show: the suggested readings, the GPU load a sensor measured
    /// (as gpuLoad), and which sources answered.</summary>
    public JsonObject GameSensors()
    {
        // The game asks every tick while its tiles are shown, which keeps the sensors sampled.
        Interlocked.Exchange(ref _sensorsUntil, Math.Max(Interlocked.Read(ref _sensorsUntil), Environment.TickCount64 + 5_000));
        SampleSensors();
        var o = _sensors.Suggested();
        var load = _sensors.Values(new[] { "nv:0:load" });
        if (load["nv:0:load"] is JsonNode l) o["gpuLoad"] = l.DeepClone();
        var sources = _sensors.Catalog()["sources"];
        o["hwinfo"] = sources?["hwinfo"]?.DeepClone();
        o["nvml"] = sources?["nvml"]?.DeepClone();
        return o;
    }

    /// <summary>At most one sample a second, however many callers ask.</summary>
    private void SampleSensors()
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _sensorsAt);
        if (now - last < 900 || Interlocked.CompareExchange(ref _sensorsAt, now, last) != last) return;
        _sensors.Sample();
    }

    public void Stop()
    {
        Interlocked.Exchange(ref _sensorsUntil, 0);
        Interlocked.Exchange(ref _trayUntil, 0);
        _tray.Dispose();
        _sensors.Stop();
    }
}
