/*
 * Runs the browser media helper executable as a hub module. Installing copies the payload, writes
 * native messaging manifests and registers the bmcontrols scheme. Starting points per-user
 * registry keys at those manifests and begins a timer that polls for running copies. Status comes
 * from matching the helper's process IDs against the process listening on the status port.
 * Multi-PC settings sit in a JSON config in the legacy data folder: Details and Actions reread it
 * on each access, and RunActionAsync rewrites it and may ask for an elevated firewall rule.
 * Stopping ends polling, removes only registry entries that point at this copy, and kills running
 * copies.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SolvaRo.Core;

namespace SolvaRo.Modules.Helpers;

/// <summary>
/// The one-off tasks of WidgetsForBMC: native messaging hosts for the browsers, the
/// <c>bmcontrols://</c> handler, and Multi-PC over the network.
/// </summary>
public sealed class BrowserMediaModule : IHubModule, ILegacyHelper
{
    /// <summary>
    /// Serves as the manifest "name", as the prefix of both manifest file names, and as the
    /// registry subkey under each browser key.
    /// </summary>
    private const string HostName = "com.sybedor.bmc_helper";
    private const string StoreOrigin = "chrome-extension://your-extension-id/";
    private const string FirefoxExtensionId = "browser-media-controls@sybedor.local";
    private const string FirewallRule = "Browser Media Controls Helper";
    /// <summary>
    /// Registry paths under HKEY_CURRENT_USER, one per Chromium-family browser; all share the
    /// Chromium manifest.
    /// </summary>
    private static readonly (string Name, string Key)[] Browsers =
    [
        ("Chrome", @"Software\Google\Chrome\NativeMessagingHosts"),
        ("Edge", @"Software\Microsoft\Edge\NativeMessagingHosts"),
        ("Brave", @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts"),
        ("Chromium", @"Software\Chromium\NativeMessagingHosts"),
    ];
    private const string FirefoxKey = @"Software\Mozilla\NativeMessagingHosts";

    /// <summary>
    /// Null until StartAsync and again after StopAsync.
    /// </summary>
    private System.Threading.Timer? _poll;
    /// <summary>
    /// Volatile because Poll runs on timer threads, and a tick that arrives after StopAsync clears
    /// it must see false and return early.
    /// </summary>
    private volatile bool _wanted;
    private ModuleContext? _ctx;
    private readonly object _gate = new();
    /// <summary>
    /// Starts as Off and is changed only through SetStatus, so StatusChanged fires on each change.
    /// </summary>
    private ModuleStatus _status = ModuleStatus.Off;

    public BrowserMediaModule() => Spec = HelperSpecs.BrowserMedia;

    public HelperSpec Spec { get; }

    /// <summary>Read per call, since the payload can change while the hub runs.</summary>
    public bool PayloadAvailable => Payload.Available(Spec);
    /// <summary>
    /// The version falls back from the runtime copy, to the source payload, to the spec's built-in
    /// value.
    /// </summary>
    public ModuleInfo Info => Spec.Info with { Version = Payload.RuntimeVersion(Spec) ?? Payload.SourceVersion(Spec) ?? Spec.Info.Version };

    public ModuleStatus Status => _status;
    public event Action? StatusChanged;

    public IReadOnlyList<string> Schemes => ["bmcontrols"];

    // ---- layout ---------------------------------------------------------

    /// <summary>The old separate app's folder.</summary>
    private static string DataDir => HelperSpecs.BrowserMedia.Legacy.Dir;

    /// <summary>The settings file that carries the Multi-PC switch and PIN.</summary>
    private static string ConfigPath => Path.Combine(DataDir, "config.json");

    /// <summary>
    /// Both manifests live inside the runtime folder. This is what the prefix test in
    /// UnregisterBrowsers and RegisteredBrowsers matches on.
    /// </summary>
    private string ChromiumManifest => Path.Combine(Payload.RuntimeDir(Spec.Info.Id), HostName + ".chromium.json");
    private string FirefoxManifest => Path.Combine(Payload.RuntimeDir(Spec.Info.Id), HostName + ".firefox.json");

    // ---- IHubModule -----------------------------------------------------

    public Task InstallAsync(ModuleContext context)
    {
        _ctx = context;
        // Throws only when there is neither a payload to copy nor an already installed executable.
        if (!PayloadAvailable && !File.Exists(Payload.RuntimeExe(Spec)))
            throw new InvalidOperationException("This copy of SolvaRo doesn't include " + Spec.Info.Name + ".");

        if (Payload.NeedsCopy(Spec))
        {
            // Running copies are killed before the copy so the files being replaced are not in
            // use.
            Payload.KillRunningCopies(Spec);
            Payload.Copy(Spec);
            context.Log("installed " + Spec.Exe + " " + Payload.RuntimeVersion(Spec));
        }

        // WriteManifests returns without writing if the executable is still absent.
        WriteManifests();
        UrlScheme.Register("bmcontrols", Spec.SchemeLabel);
        return Task.CompletedTask;
    }

    public Task UninstallAsync(ModuleContext context)
    {
        UnregisterBrowsers();
        // The scheme is unregistered only when Paths.IsInstalled is false, and even then only if
        // the registration is ours.
        if (!Paths.IsInstalled) UrlScheme.UnregisterIfOurs("bmcontrols");

        Payload.KillRunningCopies(Spec);
        Payload.Delete(Spec);
        return Task.CompletedTask;
    }

    public Task StartAsync(ModuleContext context)
    {
        _ctx = context;
        _wanted = true;

        WriteManifests();
        RegisterBrowsers();

        // The first tick comes after 500 ms and later ticks every 2000 ms. The ??= keeps a single
        // timer if StartAsync is called again without a stop.
        _poll ??= new System.Threading.Timer(_ => Poll(), null, 500, 2000);
        // An immediate poll sets the status without waiting for the first tick.
        Poll();
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _wanted = false;
        // _wanted is cleared before the timer is disposed, so a tick already running leaves Poll
        // at its first check.
        _poll?.Dispose();
        _poll = null;

        UnregisterBrowsers();
        Payload.KillRunningCopies(Spec);

        SetStatus(ModuleStatus.Off);
        return Task.CompletedTask;
    }

    /// <summary>Handles a bmcontrols:// link.</summary>
    public Task OnUrlAsync(string url, ModuleContext context)
    {
        // If the helper is already running, that copy answers bmcontrols://, so only hand the link
        // over when nothing is running.
        var running = Payload.RunningCopies(Spec);
        // Running processes are only disposed here. The link itself is not passed to them.
        if (running is { Count: > 0 })
        {
            foreach (var p in running) p.Dispose();
            return Task.CompletedTask;
        }

        var exe = Payload.RuntimeExe(Spec);
        if (!File.Exists(exe)) return Task.CompletedTask;

        // The link goes in ArgumentList so the helper receives it unchanged.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Payload.RuntimeDir(Spec.Info.Id),
        };
        psi.ArgumentList.Add(url);

        try
        {
            // A null result from Process.Start skips JobObject.Add but still logs the start.
            if (Process.Start(psi) is { } p) JobObject.Add(p);
            context.Log("started without a browser (" + url + ")");
        }
        catch (Exception ex)
        {
            context.Log("could not start: " + ex.Message);
        }
        return Task.CompletedTask;
    }

    // ---- running the helper --------------------------------------------

    private void Poll()
    {
        if (!_wanted) return;

        var copies = Payload.RunningCopies(Spec);
        var count = copies.Count;
        // If reading Id throws for a process, 0 is used for it, and each Process is disposed right
        // after.
        var pids = copies.Select(p => { try { return p.Id; } catch { return 0; } }).ToHashSet();
        foreach (var p in copies) p.Dispose();

        // ListenerPid gives 0 when nothing is listening. With copies {100, 200} and listener 200
        // the state is Running. With copies but listener 0 it is Starting. With no copies but
        // listener 300 it is Idle, with that process's image path.
        var mine = TcpTable.ListenerPid(Spec.StatusPort!.Value);
        if (count > 0 && pids.Contains(mine))
            SetStatus(new ModuleStatus(ModuleState.Running, "Running"));
        else if (count > 0)
            SetStatus(new ModuleStatus(ModuleState.Starting, "Starting"));
        else if (mine != 0)
            // Something else is answering on that port, and it is not our copy.
            SetStatus(new ModuleStatus(ModuleState.Idle, "Running outside SolvaRo", ProcessTree.ImagePath(mine)));
        else
            SetStatus(new ModuleStatus(ModuleState.Idle, Spec.IdleMessage));
    }

    private void SetStatus(ModuleStatus status)
    {
        // Skips the update when == reports the new status equal to the current one, so subscribers
        // are not told about repeats.
        if (status == _status) return;
        _status = status;
        // A throwing subscriber is ignored so the timer thread keeps running.
        try { StatusChanged?.Invoke(); } catch { }
    }

    // ---- manifests and browsers ----------------------------------------

    private void WriteManifests()
    {
        var exe = Payload.RuntimeExe(Spec);
        if (!File.Exists(exe)) return;

        // Keep every known origin, so extensions installed elsewhere still connect.
        var origins = new List<string> { StoreOrigin };
        // Origins are gathered from three files: the current runtime manifest, the legacy folder's
        // manifest and the newest backup. The regex matches the 32-letter a–p extension ID form.
        // StoreOrigin always comes first, and duplicates are skipped.
        foreach (var file in new[] { ChromiumManifest, Path.Combine(DataDir, HostName + ".chromium.json"), BackupManifest() })
            if (file is not null && File.Exists(file))
                foreach (Match m in Regex.Matches(File.ReadAllText(file), @"chrome-extension://[a-p]{32}/"))
                    if (!origins.Contains(m.Value)) origins.Add(m.Value);

        var chromium = new JsonObject
        {
            ["name"] = HostName,
            ["description"] = "Browser Media Controls widget helper",
            ["path"] = exe,
            ["type"] = "stdio",
            ["allowed_origins"] = new JsonArray(origins.Select(o => (JsonNode?)o).ToArray()),
        };
        var firefox = new JsonObject
        {
            ["name"] = HostName,
            ["description"] = "Browser Media Controls widget helper",
            ["path"] = exe,
            ["type"] = "stdio",
            ["allowed_extensions"] = new JsonArray(FirefoxExtensionId),
        };

        // Both files are rewritten in full on every call, during install and on every start.
        File.WriteAllText(ChromiumManifest, chromium.ToJsonString());
        File.WriteAllText(FirefoxManifest, firefox.ToJsonString());
    }

    private static string? BackupManifest()
    {
        try
        {
            var dir = Path.Combine(Paths.BackupDir, "bmc");
            if (!Directory.Exists(dir)) return null;
            // Searches all subfolders and picks the newest by last-write time. It returns null if
            // the folder is missing or any I/O step throws.
            return Directory.GetFiles(dir, "com.sybedor.bmc_helper.chromium.json", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
        catch { return null; }
    }

    private void RegisterBrowsers()
    {
        try
        {
            // Sets each key's default value to a manifest path. One exception ends the loop, so
            // later keys, including FirefoxKey, are skipped, and a single message is logged.
            foreach (var (_, key) in Browsers)
                using (var k = Registry.CurrentUser.CreateSubKey(key + @"\" + HostName))
                    k.SetValue("", ChromiumManifest);

            using (var k = Registry.CurrentUser.CreateSubKey(FirefoxKey + @"\" + HostName))
                k.SetValue("", FirefoxManifest);
        }
        catch (Exception ex)
        {
            _ctx?.Log("browser registration: " + ex.Message);
        }
    }

    private void UnregisterBrowsers()
    {
        // Only remove entries that point at this copy, so a machine that somehow has both
        // the old install and this one does not lose the registration that still works.
        var mine = Payload.RuntimeDir(Spec.Info.Id);
        // Each key has its own try, so one failure does not stop the others. A key is deleted only
        // when its path starts with this copy's runtime folder, compared case-insensitively.
        foreach (var key in Browsers.Select(b => b.Key).Append(FirefoxKey))
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(key + @"\" + HostName);
                if (k?.GetValue("") is string existing && existing.StartsWith(mine, StringComparison.OrdinalIgnoreCase))
                    Registry.CurrentUser.DeleteSubKeyTree(key + @"\" + HostName, false);
            }
            catch { }
    }

    private List<string> RegisteredBrowsers()
    {
        var found = new List<string>();
        var mine = Payload.RuntimeDir(Spec.Info.Id);
        // Reports a browser by name only when its entry points into this copy's runtime folder,
        // the same test UnregisterBrowsers uses.
        foreach (var b in Browsers.Append((Name: "Firefox", Key: FirefoxKey)))
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(b.Key + @"\" + HostName);
                if (k?.GetValue("") is string p && p.StartsWith(mine, StringComparison.OrdinalIgnoreCase)) found.Add(b.Name);
            }
            catch { }
        return found;
    }

    // ---- remote config and firewall ------------------------------------

    private static (bool Remote, string Pin, int Port) ReadRemote()
    {
        try
        {
            // The defaults are Multi-PC off, an empty PIN and port 21226. They are used when the
            // file is missing, is JSON null, or anything throws, including a value of the wrong
            // type.
            if (!File.Exists(ConfigPath)) return (false, "", 21226);
            if (JsonNode.Parse(File.ReadAllText(ConfigPath)) is not { } root) return (false, "", 21226);
            // A missing or non-positive remotePort falls back to 21226, so {"remotePort":0} reads
            // as 21226.
            return (
                root["remoteAccess"]?.GetValue<bool>() ?? false,
                root["pin"]?.GetValue<string>() ?? "",
                root["remotePort"]?.GetValue<int>() is { } port and > 0 ? port : 21226);
        }
        catch { return (false, "", 21226); }
    }

    private static void WriteRemote(bool on, string pin)
    {
        Directory.CreateDirectory(DataDir);
        // The whole file is replaced, so only these four keys survive. The port is always written
        // as 21226.
        var config = new JsonObject
        {
            ["remoteAccess"] = on,
            ["pin"] = pin,
            ["remotePort"] = 21226,
            ["name"] = Environment.MachineName,
        };
        File.WriteAllText(ConfigPath, config.ToJsonString());
    }

    /// <summary>
    /// Points the firewall rule at this copy's path, replacing any rule of the same name.
    /// </summary>
    private void AllowThroughFirewall()
    {
        var exe = Payload.RuntimeExe(Spec);
        try
        {
            // One elevation, one window-less process.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c netsh advfirewall firewall delete rule name=\"{FirewallRule}\" & " +
                            $"netsh advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow " +
                            $"program=\"{exe}\" enable=yes profile=any",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Waits at most 20 seconds. If elevation is declined, Process.Start throws, the catch
            // runs, and the setting is not recorded.
            Process.Start(psi)?.WaitForExit(20_000);

            // Records the executable path, which FirewallDone later compares against.
            Settings.Update(_ => Settings.Module(Spec.Info.Id).Values["firewall"] = exe);
            _ctx?.Log("firewall rule now points at " + exe);
        }
        catch (Exception ex)
        {
            _ctx?.Log("firewall: not changed (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// True only while the recorded path equals the current runtime executable, ignoring case. A
    /// copy at a new path therefore reads as not done.
    /// </summary>
    private bool FirewallDone =>
        Settings.Module(Spec.Info.Id).Values.TryGetValue("firewall", out var done) &&
        done.Equals(Payload.RuntimeExe(Spec), StringComparison.OrdinalIgnoreCase);

    private static string PrimaryIPv4()
    {
        try
        {
            // The address the route to the world uses. No packet is sent by connecting a UDP
            // socket; it only makes Windows choose the interface.
            using var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                                                        System.Net.Sockets.SocketType.Dgram,
                                                        System.Net.Sockets.ProtocolType.Udp);
            // Returns an empty string on any failure. Details then shows only the PIN.
            s.Connect("8.8.8.8", 53);
            return (s.LocalEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "";
        }
        catch { return ""; }
    }

    // ---- details shown on its page and for the tray menu ----------------

    public IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var rows = new List<KeyValuePair<string, string>>();
            // Browsers whose registration points at this copy.
            var found = RegisteredBrowsers();
            rows.Add(new("Browsers", found.Count > 0 ? string.Join(", ", found) : "None (switched off)"));

            var (remote, pin, _) = ReadRemote();
            if (remote)
            {
                var ip = PrimaryIPv4();
                rows.Add(new("Multi-PC", "On"));
                rows.Add(new("Pair with", (ip.Length > 0 ? ip + " · " : "") + "PIN " + pin));
                // Shown only while Multi-PC is on.
                if (!FirewallDone) rows.Add(new("Firewall", "Needs an update for this copy"));
            }
            else rows.Add(new("Multi-PC", "Off"));
            return rows;
        }
    }

    public IReadOnlyList<ModuleAction> Actions
    {
        get
        {
            var actions = new List<ModuleAction>();
            var (remote, _, _) = ReadRemote();

            // The firewall action is offered, marked primary, only while Multi-PC is on and the
            // rule does not point at this copy. Exactly one of the on and off actions is always
            // added.
            if (remote && !FirewallDone)
                actions.Add(new ModuleAction("firewall", "Allow Multi-PC through the firewall", "shield-alert", Primary: true));

            actions.Add(remote
                ? new ModuleAction("multipc-off", "Turn off Multi-PC", "monitor")
                : new ModuleAction("multipc-on", "Turn on Multi-PC", "monitor"));
            return actions;
        }
    }

    public Task RunActionAsync(string actionId, ModuleContext context)
    {
        switch (actionId)
        {
            case "multipc-on":
                var (_, oldPin, _) = ReadRemote();
                // An existing PIN is kept. Otherwise a value from 0 to 999999 is padded to six
                // digits, so 4217 becomes "004217".
                var pin = string.IsNullOrEmpty(oldPin)
                    ? System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6")
                    : oldPin;
                WriteRemote(true, pin);
                context.Log("Multi-PC on");
                // Enabling Multi-PC asks for the firewall rule only when it is not already in
                // place for this copy.
                if (!FirewallDone) AllowThroughFirewall();
                break;

            case "multipc-off":
                var (_, keep, _) = ReadRemote();
                // Turning Multi-PC off keeps the stored PIN, so switching it back on reuses it.
                WriteRemote(false, keep);
                context.Log("Multi-PC off");
                break;

            case "firewall":
                AllowThroughFirewall();
                break;
        }
        // An unknown actionId matches no case and does nothing.
        return Task.CompletedTask;
    }
}
