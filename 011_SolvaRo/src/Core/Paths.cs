using System.IO;

namespace SolvaRo.Core;

public static class Paths
{
    public static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// A developer's variable of the process, such as SOLVARO_DATA. An empty one counts as
    /// not set, and a deployed copy ignores them.
    /// </summary>
    public static string? DevEnv(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrEmpty(v)) return null;
        // A copy running from its install folder under LocalAppData, or from WindowsApps, ignores the variable.
        var exe = Environment.ProcessPath ?? "";
        // The prefix ends in "ZalmeDor.", so InstallRoot and any sibling folder starting that
        // way count as deployed.
        var deploy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeDor.");
        if (exe.StartsWith(deploy, StringComparison.OrdinalIgnoreCase) || exe.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase)) return null;
        return v;
    }

    /// <summary>
    /// Where the suite's own data lives, unless SOLVARO_DATA points elsewhere (see DevEnv).
    /// </summary>
    public static readonly string DataDir
        = DevEnv("SOLVARO_DATA") ?? Path.Combine(LocalAppData, "SolvaRo");
    /// <summary>
    /// Where the installed copy of the hub lives.
    /// </summary>
    public static readonly string InstallRoot = Path.Combine(LocalAppData, "ZalmeDor.Hub");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string ModulesDir   => Path.Combine(DataDir, "modules");
    public static string ModuleDataDir => Path.Combine(DataDir, "data");
    /// <summary>Backups kept from the older data layout.</summary>
    public static string BackupDir    => Path.Combine(DataDir, "legacy-backup");
    public static string WebViewDir   => Path.Combine(DataDir, "webview");

    /// <summary>The running EXE.</summary>
    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SolvaRo.exe");

    /// <summary>True when running from the installed copy, not a repo or build folder.</summary>
    public static bool IsInstalled => Edition.IsInstalled || ExePath.StartsWith(InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each is cached on first read and never worked out again.
    /// </summary>
    private static string? _repo;
    private static string? _ui;
    private static string? _payloads;

    /// <summary>The source repository the process runs from, if any; looked up on first use.</summary>
    private static string? RepoRoot => _repo ??= FindRepo();

    public static string UiDir
    {
        // An installed copy always uses the ui folder beside the EXE.
        get => _ui ??= !IsInstalled && RepoRoot is { } r && File.Exists(Path.Combine(r, "ui", "index.html"))
            ? Path.Combine(r, "ui") : Path.Combine(AppContext.BaseDirectory, "ui");
    }

    public static string PayloadDir
    {
        // A modules folder beside the EXE wins even when running from the repo.
        get => _payloads ??=
            Directory.Exists(Path.Combine(AppContext.BaseDirectory, "modules")) || IsInstalled || RepoRoot is null
                ? Path.Combine(AppContext.BaseDirectory, "modules")
                : Path.Combine(RepoRoot, "build", "modules");
    }

    private static string? FindRepo()
    {
        // Walk up from where the process runs looking for src/SolvaRo/SolvaRo.csproj.
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // At most 8 levels up, stopping early at the drive root.
            for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "SolvaRo", "SolvaRo.csproj")))
                    return dir.FullName;
        }
        catch { }
        return null;
    }
}
