using System.Diagnostics;
using Microsoft.Win32;

namespace SolvaRo.Modules.Streamlabs;

/// <summary>
/// Where Streamlabs Desktop is installed, and is running.
///
/// We ask Windows rather than guessing a path: the installer registers itself in the
/// uninstall list, and that entry names its install folder.
///
/// HKLM 64-bit, then 32-bit, then HKCU; the first matching entry wins.
/// </summary>
internal sealed record SlInstall(string? Exe, string? Version)
{
    public static readonly SlInstall None = new(null, null);

    private static readonly string[] ExeNames = { "Streamlabs OBS.exe", "Streamlabs Desktop.exe" };

    public bool Installed => Exe is not null && File.Exists(Exe);
    public string? Dir => Exe is null ? null : Path.GetDirectoryName(Exe);

    public static SlInstall Locate(Action<string>? log = null)
    {
        // There is no registry to ask off Windows.
        if (!OperatingSystem.IsWindows()) return None;
        // Each hive is tried in its own try, so a failure reading one is logged and the next is
        // still searched.
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var us = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (us is null) continue;
                foreach (var sub in us.GetSubKeyNames())
                {
                    using var app = us.OpenSubKey(sub);
                    var name = app?.GetValue("DisplayName") as string;
                    if (name is null) continue;
                    // "Streamlabs OBS" is the product's earlier name, "Streamlabs Desktop" its current one.
                    if (!name.StartsWith("Streamlabs Desktop", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("Streamlabs OBS", StringComparison.OrdinalIgnoreCase)) continue;

                    // app is not null here, since a non-null name could only have come from it.
                    var exe = ExeFrom(app!.GetValue("InstallLocation") as string,
                                      app.GetValue("DisplayIcon") as string);
                    if (exe is null) continue;
                    // DisplayVersion may be missing, leaving Version null while Exe is still set.
                    return new SlInstall(exe, app.GetValue("DisplayVersion") as string);
                }
            }
            catch (Exception e) { log?.Invoke($"locate: {e.Message}"); }
        }
        return None;
    }

    /// <summary>
    /// The exe under a folder, else the one the icon sits next to. DisplayIcon is used as
    /// a fallback because an entry can carry a stale InstallLocation while the icon still
    /// points at a real binary.
    /// </summary>
    private static string? ExeFrom(string? installLocation, string? displayIcon)
    {
        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            // Registry paths are often quoted, e.g. "C:\App" with its quotes, which Path.Combine
            // would keep.
            var dir = installLocation.Trim().Trim('"');
            foreach (var name in ExeNames)
                if (File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
        }

        if (!string.IsNullOrWhiteSpace(displayIcon))
        {
            var icon = displayIcon.Trim();
            // "path,-1" is an icon resource rather than a file.
            var comma = icon.LastIndexOf(',');
            // Only a numeric tail after the last comma is cut, so a comma inside a folder name
            // survives: "C:\A,B\x.exe",0 becomes "C:\A,B\x.exe" once the quotes are trimmed.
            if (comma > 0 && int.TryParse(icon[(comma + 1)..], out _)) icon = icon[..comma];
            icon = icon.Trim().Trim('"');
            // An icon may point at an .ico or .dll, which cannot be started, so only an existing
            // .exe is accepted.
            if (icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon)) return icon;
        }
        return null;
    }

    /// <summary>The ids of every running process under either of the two binary names.</summary>
    public static HashSet<int> ProcessIds()
    {
        var ids = new HashSet<int>();
        foreach (var name in ExeNames)
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
                using (p) ids.Add(p.Id);
        return ids;
    }

    /// <summary>
    /// Start it. Null on success, a reason otherwise.
    /// </summary>
    public string? Start(Action<string> log)
    {
        if (!Installed) return "Streamlabs Desktop isn't installed.";
        try
        {
            // Disposing the returned Process only frees the handle, not the started app;
            // Process.Start may return null, which using allows.
            using var _ = Process.Start(new ProcessStartInfo(Exe!) { UseShellExecute = true, WorkingDirectory = Dir });
            return null;
        }
        catch (Exception e) { log($"start: {e.Message}"); return "Windows couldn't start Streamlabs Desktop."; }
    }
}
