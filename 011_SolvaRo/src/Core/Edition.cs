using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Velopack;

namespace SolvaRo.Core;

/// <summary>
/// SolvaRo in the role of one of its module apps, told apart by an <c>edition.json</c> in the
/// install folder. With the file absent this returns <c>Current == null</c> and every member still
/// does SolvaRo's normal job.
///
/// When SolvaRo is on this PC a module app hands over to it (<see cref="StepAside"/>), and SolvaRo
/// takes separate module apps over (<see cref="TakeOverModuleApps"/>).
/// </summary>
public static class Edition
{
    /// <summary>Velopack's id prefix for a module app.</summary>
    public const string AppIdPrefix = "ZalmeDor.Module.";

    /// <summary>The product page of SolvaRo.</summary>
    public const string HubPage = "https://zalmedor.example/products/solvaro";

    /// <summary>The marker file in a module app's install folder.</summary>
    public const string File = "edition.json";

    /// <summary>Passed, followed by its stem, when one module app starts another.</summary>
    public const string SkipArg = "--skip-edition";

    /// <summary>
    /// The Local\ prefix scopes the mutex to this user's session.
    /// </summary>
    private const string HubMutex = "Local\\SolvaRo.App";

    /// <summary>Prefix of the folder a Store install of SolvaRo gets under <c>Packages</c>.</summary>
    private const string StoreFamilyPrefix = "Galvovel.SolvaRo_";

    private static readonly Lazy<Spec?> Own = new(() => Read(AppContext.BaseDirectory));

    /// <summary>Stems of module apps whose modules this process does not load.</summary>
    public static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase);

    public static Spec? Current => Own.Value;
    public static bool IsSingle => Current != null;
    public static string AppName => Current?.Name ?? "SolvaRo";

    /// <summary>True when this assembly is running out of a module app's install folder.</summary>
    public static bool IsInstalled => Current is { } c
        && Paths.ExePath.StartsWith(c.InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private readonly struct Json(JsonObject o) { public readonly JsonObject o = o; }

    private static Spec? Read(string dir)
    {
        try
        {
            var path = Path.Combine(dir, File);
            // A missing file, or JSON whose root isn't an object, means this is SolvaRo itself.
            // Any parse error does the same via the catch.
            if (!System.IO.File.Exists(path) || JsonNode.Parse(System.IO.File.ReadAllText(path)) is not JsonObject o) return null;
            var x = new Json(o);
            // id and stem are required. An empty string counts as absent, and the other fields
            // fall back to defaults.
            if (Field("id", ref x) is not { } id || Field("stem", ref x) is not { } stem) return null;
            return new Spec(id, stem, Field("name", ref x) ?? id + " Module", Field("accent", ref x) ?? "#f8a91f", Field("exe", ref x) ?? "SolvaRo.exe");
        }
        catch { return null; }
    }

    /// <summary>
    /// Non-string values and empty strings both return null, so the caller's default applies.
    /// </summary>
    private static string? Field(string k, ref Json j) =>
        j.o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>Every module app installed for this user, whether or not it is running.</summary>
    public static IReadOnlyList<InstalledApp> InstalledApps()
    {
        var found = new List<InstalledApp>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(Paths.LocalAppData, AppIdPrefix + "*"))
            {
                var current = Path.Combine(dir, "current");
                if (Read(current) is not { } spec) continue;
                // A folder without Update.exe is a partly removed install and is not listed.
                if (!System.IO.File.Exists(Path.Combine(dir, "Update.exe"))) continue;
                // A folder only counts when the stem in its edition.json rebuilds the same install
                // root. For example, a folder named with the stem Foo whose file says stem Bar
                // gives an InstallRoot ending in Bar and is skipped.
                if (!string.Equals(spec.InstallRoot, dir, StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(new InstalledApp(spec, current));
            }
        }
        catch (Exception ex) { Log.Write("edition: listing module apps: " + ex.Message); }
        return found;
    }

    /// <summary>
    /// This is computed once, so Skipped must be filled before Hosted is first read. Stems added
    /// later are not seen.
    /// </summary>
    private static IReadOnlyList<(string Id, string Dir)>? _hosted;

    /// <summary>Module folders this process loads, as <c>(ModuleId, ModuleFolder)</c>. This edition's own comes first.</summary>
    public static IReadOnlyList<(string Id, string Dir)> Hosted => _hosted ??= FindHosted();

    private static IReadOnlyList<(string, string)> FindHosted()
    {
        var list = new List<(string, string)>();
        if (Current is not { } own) return list;
        list.Add((own.Id, Paths.PayloadDir));
        foreach (var app in InstalledApps())
        {
            if (Skipped.Contains(app.Spec.Stem) || app.Spec.Stem.Equals(own.Stem, StringComparison.OrdinalIgnoreCase)) continue;
            // The first folder listed for a module id wins, so this edition's own stays first.
            if (list.Any(x => x.Item1.Equals(app.Spec.Id, StringComparison.OrdinalIgnoreCase))) continue;
            list.Add((app.Spec.Id, Path.Combine(app.Current, "modules")));
        }
        return list;
    }

    public static bool Hosts(string id) => Hosted.Any(h => h.Item1.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The module folder hosted for a module id, or null when this process doesn't host it.</summary>
    public static string? PayloadDirFor(string id) =>
        Hosted.FirstOrDefault(h => h.Item1.Equals(id, StringComparison.OrdinalIgnoreCase)).Item2;

    /// <summary>SolvaRo's own installed executable.</summary>
    private static string HubExe => Path.Combine(Paths.InstallRoot, "current", "SolvaRo.exe");

    /// <summary>Whether a Store copy of SolvaRo is installed for this user.</summary>
    private static bool StoreHubInstalled()
    {
        try
        {
            var packages = Path.Combine(Paths.LocalAppData, "Packages");
            return Directory.Exists(packages) && Directory.EnumerateDirectories(packages, StoreFamilyPrefix + "*").Any();
        }
        catch { return false; }
    }

    /// <summary>Whether a SolvaRo process owns this user's single-instance mutex.</summary>
    private static bool HubRunning()
    {
        // Only whether the mutex exists matters here. The handle is released at once so this
        // process doesn't keep the named mutex alive after SolvaRo exits.
        if (!Mutex.TryOpenExisting(HubMutex, out var m)) return false;
        m.Dispose();
        return true;
    }

    /// <summary>
    /// True when SolvaRo is on this PC: a normal install, a Store install, or one running now.
    /// The development switch turns this off.
    /// </summary>
    public static bool HubPresent =>
        Paths.DevEnv("SOLVARO_EDITION_IGNORE_HUB") == null && (System.IO.File.Exists(HubExe) || StoreHubInstalled() || HubRunning());

    /// <summary>
    /// This copy no longer runs its own module: start SolvaRo on the URL that was passed, or on
    /// this module, so the user ends up in SolvaRo.
    /// </summary>
    public static void StepAside(string[] args)
    {
        var spec = Current!;
        Log.Write("edition: SolvaRo is on this PC, so it runs the " + spec.Id + " module; handing over");

        // background work must never open a window
        if (args.Contains("--startup") || args.Contains("--quit")) return;

        // Any argument containing :// counts as a URL, and only the first one reaches SolvaRo.
        var urls = args.Where(a => a.Contains("://")).ToList();
        if (urls.Count == 0) urls.Add("solvaro://module/" + spec.Id);

        try
        {
            if (System.IO.File.Exists(HubExe))
            {
                var psi = new ProcessStartInfo(HubExe) { UseShellExecute = false };
                psi.ArgumentList.Add(urls[0]);
                Process.Start(psi)?.Dispose();
                return;
            }

            // otherwise hand over through the registered scheme, unless it opens a module app
            var command = UrlScheme.Command("solvaro");
            // If the scheme answers with a module app, launching it would start a module app
            // instead of SolvaRo, so no hand-over happens.
            if (command == null || OpensModuleApp(command))
            {
                Log.Write("edition: solvaro:// doesn't open SolvaRo; nothing to hand over to");
                return;
            }
            var psi2 = new ProcessStartInfo("solvaro://module/" + spec.Id) { UseShellExecute = true };
            Process.Start(psi2)?.Dispose();
        }
        catch (Exception ex) { Log.Write("edition: handing over: " + ex.Message); }
    }

    /// <summary>True when the installed copy answering <c>solvaro</c> is one of the module apps.</summary>
    private static bool OpensModuleApp(string command)
    {
        if (command.Contains(AppIdPrefix, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var trimmed = command.Trim();
            // A quoted command yields the text between the first pair of quotes, for example
            // "C:\A\SolvaRo.exe" "%1" gives C:\A\SolvaRo.exe. An unquoted command yields its first
            // word. With no closing quote, Math.Max makes the path empty instead of throwing.
            var exe = trimmed.StartsWith('"')
                ? trimmed.Substring(1, Math.Max(1, trimmed.IndexOf('"', 1)) - 1)
                : trimmed.Split(' ')[0];
            return System.IO.File.Exists(Path.Combine(Path.GetDirectoryName(exe) ?? "", File));
        }
        catch { return true; }
    }

    private static string HostFile => Path.Combine(Paths.DataDir, "module-host.json");

    /// <summary>
    /// Record this process, its edition and the modules it hosts, so that other copies can tell
    /// what the running module host carries.
    /// </summary>
    public static void WriteHostFile()
    {
        try
        {
            var doc = new JsonObject
            {
                ["pid"] = Environment.ProcessId,
                ["edition"] = Current?.Stem,
                ["modules"] = new JsonArray(Hosted.Select(h => (JsonNode)h.Id).ToArray()),
            };
            Directory.CreateDirectory(Paths.DataDir);
            System.IO.File.WriteAllText(HostFile, doc.ToJsonString());
        }
        catch (Exception ex) { Log.Write("edition: " + ex.Message); }
    }

    public static void ClearHostFile()
    {
        try
        {
            // Only the process named in the file deletes it, so a host that has since rewritten it
            // keeps its record.
            if (JsonNode.Parse(System.IO.File.ReadAllText(HostFile))?["pid"]?.GetValue<int>() == Environment.ProcessId)
                System.IO.File.Delete(HostFile);
        }
        catch { }
    }

    /// <summary>
    /// Closes a running module host that doesn't carry every module this process hosts, so this
    /// one can replace it.
    /// </summary>
    public static void ReplaceHostIfMissing()
    {
        // Only a module edition replaces a host, and only when one is running.
        if (Current == null || !SingleInstance.ModuleHostRunning()) return;
        try
        {
            // A missing or unreadable host file, or a non-string entry, lands in the catch and
            // falls through to closing the host. Any doubt counts as a missing module.
            var ids = JsonNode.Parse(System.IO.File.ReadAllText(HostFile))?["modules"]?.AsArray()
                .Select(n => n?.GetValue<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            if (Hosted.All(h => ids.Contains(h.Id))) return;
        }
        catch { }

        Log.Write("edition: the running module host doesn't carry every module app; replacing it");
        SingleInstance.CloseModuleHost(TimeSpan.FromSeconds(20));
    }

    /// <summary>Marks every hosted module as installed and enabled in the settings.</summary>
    public static void AddHostedModules()
    {
        Settings.Update(_ =>
        {
            foreach (var (id, _) in Hosted)
            {
                var m = Settings.Module(id);
                // Modules already installed are left as they are, so a user's earlier Enabled =
                // false survives.
                if (m.Installed) continue;
                m.Installed = true;
                m.Enabled = true;
                m.Declined = false;
                m.AddedAt ??= DateTime.Now;
            }
        });
    }

    private static string TakeoverMarker => Path.Combine(Paths.DataDir, "module-takeover.json");

    /// <summary>
    /// SolvaRo takes over the module apps installed for this user: their modules are marked as
    /// installed in its settings, each app is uninstalled, and the user is told which ones moved.
    /// </summary>
    public static void TakeOverModuleApps()
    {
        if (IsSingle || Container.IsContained) return;
        if (!Paths.IsInstalled) { if (Paths.DevEnv("SOLVARO_TEST_TAKEOVER") == null) return; }
        var apps = InstalledApps();
        if (apps.Count == 0) return;
        Log.Write("edition: taking over " + string.Join(", ", apps.Select(a => a.Spec.Name)));

        // The module host is closed before any uninstaller runs, so it is no longer holding the
        // modules being removed.
        SingleInstance.CloseModuleHost(TimeSpan.FromSeconds(20));

        // the marker is written before anything is removed and deleted once all of them are done
        try
        {
            // The marker goes down before any uninstaller runs. Uninstall in the module app checks
            // it and then leaves the schemes, payload and settings it finds to SolvaRo. It is
            // deleted only after every app has been tried.
            System.IO.File.WriteAllText(TakeoverMarker, JsonSerializer.Serialize(apps.Select(a => a.Spec.AppId)));
        }
        catch { }

        Settings.Update(_ =>
        {
            foreach (var app in apps)
            {
                var m = Settings.Module(app.Spec.Id);
                // Unlike AddHostedModules, a decline is cleared even on modules that were already
                // installed.
                if (!m.Installed) { m.Installed = true; m.Enabled = true; m.AddedAt ??= DateTime.Now; }
                // a decline recorded against the app no longer applies once the hub serves the module
                m.Declined = false;
            }
        });

        var moved = new List<string>();
        foreach (var app in apps)
        {
            try
            {
                var psi = new ProcessStartInfo(app.Update, "uninstall --silent") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = app.Spec.InstallRoot };
                using var p = Process.Start(psi);
                // After up to 2 minutes of waiting on the uninstaller, Update.exe gets up to 60 ×
                // 500 ms more to disappear. An app counts as moved only once that file is gone.
                if (p != null && !p.WaitForExit(120_000)) Log.Write("edition: " + app.Spec.Name + "'s uninstall is still running");

                // give the uninstaller up to 30 seconds to remove Update.exe
                for (var i = 0; i < 60 && System.IO.File.Exists(app.Update); i++) Thread.Sleep(500);
                if (System.IO.File.Exists(app.Update))
                {
                    // An exit code of -1 here means the uninstaller never started or had not
                    // exited.
                    Log.Write($"edition: {app.Spec.Name} is still installed (exit {(p?.HasExited == true ? p.ExitCode : -1)})");
                    continue;
                }

                moved.Add(app.Spec.Name);
                Log.Write("edition: " + app.Spec.Name + " removed; SolvaRo runs its module now");
            }
            catch (Exception ex) { Log.Write("edition: removing " + app.Spec.Name + ": " + ex.Message); }
        }

        try { System.IO.File.Delete(TakeoverMarker); } catch { }

        // The notice appears only when at least one app was removed. A single app is named in the
        // title.
        if (moved.Count > 0)
        {
            Settings.Update(s => Notices.Put(s, new Notice
            {
                Kind = "replaced",
                Title = moved.Count == 1 ? moved[0] + " is now part of SolvaRo" : "Your module apps are now part of SolvaRo",
                Body = "SolvaRo runs these modules now, with their settings and sign-ins, and removed the separate apps.",
                Items = moved,
            }));
        }
    }

    /// <summary>
    /// Cleanup when a module app is uninstalled: unless SolvaRo has this module, stop the module,
    /// remove its schemes, extracted payload and settings, and restart another installed module app
    /// if there is one.
    /// </summary>
    public static void Uninstall()
    {
        // Current! requires this to run only inside a module edition.
        var hub = Current!;
        Log.Write("uninstall: " + hub.Name);

        // Autostart is turned off even when SolvaRo keeps the module.
        Autostart.Set(false);

        // leave SolvaRo's state to it when it has this module
        if (System.IO.File.Exists(TakeoverMarker) || System.IO.File.Exists(HubExe) || StoreHubInstalled())
        {
            Log.Write("uninstall: SolvaRo has this module; leaving its schemes and files to it");
            return;
        }

        SingleInstance.CloseModuleHost(TimeSpan.FromSeconds(20));

        foreach (var module in Modules.ModuleCatalog.Create().Where(m => m.Info.Id.Equals(hub.Id, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                if (module is Modules.Helpers.ILegacyHelper h) Modules.Helpers.Payload.KillRunningCopies(h.Spec);
                // Waits at most 5 seconds for the module to stop.
                if (module is Modules.Helpers.BrowserMediaModule m) m.StopAsync().Wait(5000);
                foreach (var s in module.Schemes) UrlScheme.UnregisterIfOurs(s);
            }
            catch (Exception ex) { Log.Write("uninstall: " + module.Info.Id + ": " + ex.Message); }
        }

        // remove the payload this module extracted into the shared modules folder
        try
        {
            var extracted = Path.Combine(Paths.ModulesDir, hub.Id);
            if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        }
        catch { }

        // the user removed one app, so its choice is removed with it
        Settings.Load();
        Settings.Update(_ => { var mine = Settings.Module(hub.Id); mine.Installed = false; mine.Enabled = false; });

        // another module app is still installed: restart it
        var other = InstalledApps().FirstOrDefault(a => !a.Spec.Stem.Equals(hub.Stem, StringComparison.OrdinalIgnoreCase));
        // With no other module app left, the solvaro scheme goes too, if it is ours.
        if (other == null) { UrlScheme.UnregisterIfOurs("solvaro"); return; }
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(other.Current, other.Spec.Exe)) { UseShellExecute = false };
            psi.ArgumentList.Add("--startup");
            // The restarted app is told to skip this stem, so it doesn't load the module whose
            // files are being removed.
            psi.ArgumentList.Add(SkipArg);
            psi.ArgumentList.Add(hub.Stem);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { Log.Write("uninstall: restarting " + other.Spec.Name + ": " + ex.Message); }
    }

    public sealed record Spec(string Id, string Stem, string Name, string Accent, string Exe)
    {
        /// <summary>
        /// For a stem Foo this is ZalmeDor.Module.Foo, and the install root is that folder under
        /// LocalAppData.
        /// </summary>
        public string AppId => AppIdPrefix + Stem;
        public string InstallRoot => Path.Combine(Paths.LocalAppData, AppId);
    }

    /// <param name="Current">Velopack's <c>current</c> folder of the module app.</param>
    public sealed record InstalledApp(Spec Spec, string Current)
    {
        public string Update => Path.Combine(Spec.InstallRoot, "Update.exe");
    }
}
