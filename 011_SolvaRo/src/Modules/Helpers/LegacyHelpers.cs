/*
 * Finds, retires and restores hand-installed helpers by three traces under HKCU and the file
 * system: the exe in its folder, a Run value and an Uninstall key. Detect turns whichever traces
 * exist into a LegacyFinding, or null when there are none. Retire kills the helper's processes,
 * snapshots its registry entries into registry.json in a time-stamped backup folder, moves the
 * files there, and only then deletes the Run value and Uninstall key. Files that cannot be moved
 * are copied instead and queued in Settings.PendingDeletes for DeletePending on a later start.
 * Restore takes the newest backup folder, moves the files back, replays registry.json and may
 * relaunch the exe.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using SolvaRo.Core;

namespace SolvaRo.Modules.Helpers;

// A Sybedor app installed by hand, the way BMC Helper used to be: its own folder, a Run entry that starts it with
// Windows, and maybe a row in the Apps list.
public static class LegacyHelpers
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    // The retired Browser proxy.
    public static readonly HelperSpec RetiredSpec = new()
    {
        Info = new ModuleInfo { Id = "browser-proxy", Name = "Browser Helper", Summary = "The old Browser widget proxy." },
        Exe = "BrowserHelper.exe",
        Legacy = new LegacyFootprint
        {
            DisplayName = "Browser Helper",
            Dir = Path.Combine(Paths.LocalAppData, "XeneonBrowser"),
            Exe = "BrowserHelper.exe", SetupExe = "Browser Helper Setup.exe",
            ProcessName = "BrowserHelper", RunValue = "XeneonBrowserHelper", UninstallKey = "XeneonBrowserHelper",
        },
    };

    /// <summary>
    /// OfType drops the nulls Detect returns, so a helper with no trace left is simply absent from
    /// the list.
    /// </summary>
    public static List<LegacyFinding> Scan(IEnumerable<ILegacyHelper> helpers)
        => helpers.Select(h => Detect(h.Spec)).OfType<LegacyFinding>().ToList();

    public static LegacyFinding? ScanRetired() => Detect(RetiredSpec);

    private static LegacyFinding? Detect(HelperSpec spec)
    {
        var fp = spec.Legacy;
        var exe = Path.Combine(fp.Dir, fp.Exe);
        var where = new List<string>();
        var hasFiles = File.Exists(exe);
        if (hasFiles) where.Add("installed files");
        var run = RunValue(fp.RunValue);
        // A Run value that points into Paths.ModulesDir starts the hub's own runtime copy, not the
        // hand-installed one, so it is not counted as a trace; the match ignores case.
        if (run != null && run.Contains(Paths.ModulesDir, StringComparison.OrdinalIgnoreCase)) run = null;
        if (run != null) where.Add("starts with Windows");
        var version = UninstallVersion(fp.UninstallKey, out var listed);
        if (listed) where.Add("Apps list entry");
        if (!hasFiles && run == null && !listed) return null;
        var running = Processes(fp).Count > 0;
        // The exe's file version wins over the Apps list DisplayVersion; with no exe the
        // DisplayVersion is used, and it may also be null.
        var ver = hasFiles ? FileVersion(exe) : null;
        return new LegacyFinding(spec.Info.Id, fp.DisplayName, ver ?? version, fp.Dir, hasFiles ? exe : null, running, where);
    }

    public static void Retire(HelperSpec spec, LegacyFinding finding)
    {
        var fp = spec.Legacy;
        var id = spec.Info.Id;
        // Each process running from the helper folder is killed and given up to 4 s to exit, so
        // its files are no longer held open when they are moved below; any failure is ignored.
        foreach (var p in Processes(fp))
            using (p)
                try { p.Kill(); p.WaitForExit(4000); } catch { }
        // The yyyyMMdd-HHmmss name sorts by text in time order, which Restore relies on to find
        // the newest backup.
        var backup = Path.Combine(Paths.BackupDir, id, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(backup);
        var json = new JsonObject
        {
            ["module"] = id,
            ["name"] = finding.Name,
            ["version"] = finding.Version,
            ["dir"] = fp.Dir,
            ["replacedAt"] = DateTime.Now.ToString("o"),
            ["replacedBy"] = "SolvaRo " + HubInfo.Version,
        };
        // The registry is read here, before the values are deleted further down, so registry.json
        // holds what Restore needs to put back.
        var run = RunValue(fp.RunValue);
        if (run != null) json["run"] = new JsonObject { ["name"] = fp.RunValue, ["value"] = run };
        if (fp.UninstallKey != null && KeySnapshot(UninstallRoot + "\\" + fp.UninstallKey) is { } un)
            json["uninstall"] = un;
        // Only the default value's data of the shell\open\command key is kept, e.g. a command
        // string that launches the exe with an argument.
        if (spec.Scheme != null && KeySnapshot($@"Software\Classes\{spec.Scheme}\shell\open\command") is { } sc)
            json["scheme"] = new JsonObject { ["name"] = spec.Scheme, ["command"] = sc["values"]?[""]?["data"]?.GetValue<string>() };
        File.WriteAllText(Path.Combine(backup, "registry.json"), json.ToJsonString(Indented));

        // OfType drops a null SetupExe or extra entry, and names with no file in the folder are
        // skipped.
        foreach (var name in new[] { fp.Exe, fp.SetupExe }.Concat(fp.ExtraFiles).OfType<string>())
        {
            var src = Path.Combine(fp.Dir, name);
            if (!File.Exists(src)) continue;
            var dest = Path.Combine(backup, name);
            // A move that fails, for example on a file still held open, falls back to a copy, and
            // the original is queued for DeletePending; if the copy fails as well, the file stays
            // and only a log line is written.
            try { File.Move(src, dest, true); }
            catch
            {
                try
                {
                    File.Copy(src, dest, true);
                    Settings.Update(s => { if (!s.PendingDeletes.Contains(src)) s.PendingDeletes.Add(src); });
                }
                catch (Exception ex) { Log.Write($"takeover: {name} could not be moved ({ex.Message})"); }
            }
        }
        try
        {
            // DeleteValue and DeleteSubKeyTree are called with false, so a value or key that is
            // already gone does not throw.
            if (fp.RunValue != null)
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k?.DeleteValue(fp.RunValue, false);
            if (fp.UninstallKey != null) Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + "\\" + fp.UninstallKey, false);
        }
        catch (Exception ex) { Log.Write("takeover: registry: " + ex.Message); }
        Log.Write($"takeover: {finding.Name} {finding.Version} retired, backup in {backup}");
    }

    // Deleting needs a process the files are not locked by, so these run on the next start.
    public static void DeletePending()
    {
        // Works on a copy of the list; a file that is already gone counts as done, and only those
        // whose delete throws are kept for the next start.
        var list = Settings.Current.PendingDeletes.ToList();
        if (list.Count == 0) return;
        var left = new List<string>();
        foreach (var f in list)
        {
            try { if (File.Exists(f)) File.Delete(f); }
            catch { left.Add(f); }
        }
        Settings.Update(s => s.PendingDeletes = left);
    }

    public static bool Restore(HelperSpec spec)
    {
        var fp = spec.Legacy;
        var root = Path.Combine(Paths.BackupDir, spec.Info.Id);
        // Backup folders sort by their time-stamp names, so the last name in order is the latest
        // Retire; with no folder under the id, Restore logs and returns false.
        var backup = Directory.Exists(root) ? Directory.GetDirectories(root).OrderByDescending(d => d).FirstOrDefault() : null;
        if (backup == null) { Log.Write("restore: no backup for " + spec.Info.Id); return false; }
        Directory.CreateDirectory(fp.Dir);
        var moved = true;
        foreach (var f in Directory.GetFiles(backup))
        {
            // registry.json stays in the backup folder because it is read below.
            if (Path.GetFileName(f) == "registry.json") continue;
            try { File.Move(f, Path.Combine(fp.Dir, Path.GetFileName(f)), true); }
            catch (Exception ex) { moved = false; Log.Write("restore: " + ex.Message); }
        }
        try
        {
            // A missing or unreadable registry.json ends all registry work here, including the
            // native messaging hosts below, and is only logged; the files stay restored.
            var node = JsonNode.Parse(File.ReadAllText(Path.Combine(backup, "registry.json")));
            if (node!["run"] is JsonObject run)
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    k.SetValue(run["name"]!.GetValue<string>(), run["value"]!.GetValue<string>());
            if (node["uninstall"] is JsonObject un && fp.UninstallKey != null)
                RestoreKey(UninstallRoot + "\\" + fp.UninstallKey, un);
            if (node["scheme"] is JsonObject sc)
            {
                var cmd = sc["command"]?.GetValue<string>();
                if (cmd != null)
                {
                    // A default value of "URL:" plus a name and an empty "URL Protocol" value is
                    // how Windows marks a key as a URL protocol handler.
                    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + sc["name"]!.GetValue<string>()))
                    {
                        k.SetValue("", "URL:" + fp.DisplayName);
                        k.SetValue("URL Protocol", "");
                        using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", cmd);
                    }
                }
            }
            // The native messaging host is registered for Chrome, Edge, Brave and Chromium with
            // the chromium manifest, and for Firefox with its own manifest, but only when the
            // chromium manifest is back in the folder.
            var chromiumFile = Path.Combine(fp.Dir, "com.sybedor.bmc_helper.chromium.json");
            if (File.Exists(chromiumFile))
            {
                foreach (var vendor in new[] { @"Software\Google\Chrome", @"Software\Microsoft\Edge", @"Software\BraveSoftware\Brave-Browser", @"Software\Chromium" })
                    using (var k = Registry.CurrentUser.CreateSubKey($@"{vendor}\NativeMessagingHosts\com.sybedor.bmc_helper"))
                        k.SetValue("", chromiumFile);
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Mozilla\NativeMessagingHosts\com.sybedor.bmc_helper"))
                    k.SetValue("", Path.Combine(fp.Dir, "com.sybedor.bmc_helper.firefox.json"));
            }
        }
        catch (Exception ex) { Log.Write("restore: registry: " + ex.Message); }
        var back = Path.Combine(fp.Dir, fp.Exe);
        // The exe is started again only if it is back on disk, it has a Run value, and the id is
        // not "bmc"; a failed start is ignored.
        if (File.Exists(back) && fp.RunValue != null && spec.Info.Id != "bmc")
        { try { Process.Start(new ProcessStartInfo(back) { UseShellExecute = false, CreateNoWindow = true }); } catch { } }
        // The folder is removed whole once every file is back, so a later Restore falls back to the next older backup.
        if (moved) Directory.Delete(backup, true);
        Log.Write("restore: " + fp.DisplayName + " put back from " + backup);
        return true;
    }

    private static List<Process> Processes(LegacyFootprint fp)
    {
        var list = new List<Process>();
        // The trailing backslash keeps a folder like ...\XeneonBrowser from matching
        // ...\XeneonBrowserOld\BrowserHelper.exe.
        var dir = fp.Dir.TrimEnd('\\') + "\\";
        foreach (var p in Process.GetProcessesByName(fp.ProcessName))
        {
            var image = ProcessTree.ImagePath(p.Id);
            // Processes with a null image path or one outside the folder are disposed here; the
            // caller owns and must dispose the ones returned.
            if (image != null && image.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) list.Add(p);
            else p.Dispose();
        }
        return list;
    }

    private static string? RunValue(string? name)
    {
        if (name == null) return null;
        // A missing key, a missing value, a value that is not a string, and any registry error all
        // give null.
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(name) as string; }
        catch { return null; }
    }

    private static string? UninstallVersion(string? key, out bool exists)
    {
        exists = false;
        if (key == null) return null;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(UninstallRoot + "\\" + key);
            if (k == null) return null;
            // exists is set once the key opens, so a key with no DisplayVersion still counts as an
            // Apps list entry.
            exists = true;
            return k.GetValue("DisplayVersion") as string;
        }
        catch { return null; }
    }

    private static string? FileVersion(string exe)
    {
        try
        {
            var v = FileVersionInfo.GetVersionInfo(exe);
            return v.FileMajorPart + v.FileMinorPart + v.FileBuildPart == 0 ? null
                : $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}";
        }
        catch { return null; }
    }

    private static JsonObject? KeySnapshot(string path)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(path);
            if (k == null) return null;
            var values = new JsonObject();
            foreach (var name in k.GetValueNames())
            {
                var kind = k.GetValueKind(name);
                // DWord and QWord values are stored as JSON numbers; every other kind is stored as
                // its ToString text, and its kind name goes next to it.
                JsonNode? data = kind switch
                {
                    RegistryValueKind.DWord => (int)k.GetValue(name)!,
                    RegistryValueKind.QWord => (long)k.GetValue(name)!,
                    _ => k.GetValue(name)?.ToString(),
                };
                values[name] = new JsonObject { ["kind"] = kind.ToString(), ["data"] = data };
            }
            return new JsonObject { ["values"] = values };
        }
        catch { return null; }
    }

    private static void RestoreKey(string path, JsonObject snapshot)
    {
        using var k = Registry.CurrentUser.CreateSubKey(path);
        if (snapshot["values"] is not JsonObject values) return;
        foreach (var (name, node) in values)
        {
            if (node is not JsonObject v) continue;
            // An unknown or missing kind falls back to String, and every kind other than DWord and
            // QWord is written back as String, with a missing data node written as "".
            var kind = Enum.TryParse<RegistryValueKind>(v["kind"]?.GetValue<string>(), out var kk) ? kk : RegistryValueKind.String;
            switch (kind)
            {
                case RegistryValueKind.DWord: k.SetValue(name, v["data"]!.GetValue<int>(), kind); break;
                case RegistryValueKind.QWord: k.SetValue(name, v["data"]!.GetValue<long>(), kind); break;
                default: k.SetValue(name, v["data"]?.GetValue<string>() ?? "", RegistryValueKind.String); break;
            }
        }
    }
}
