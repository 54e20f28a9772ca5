using System.Diagnostics;

namespace SolvaRo.Tests;

/// <summary>
/// The launchers' files laid out once by stubs/launchers/lay_out.py. Epic, Battle.net and Riot keep theirs in the
/// machine-wide data folder (/usr/share here), so every test that reads them runs in this one collection.
/// </summary>
public sealed class Launchers : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("solvaro-launchers-").FullName;
    public string Out => Path.Combine(Dir, "l");
    public string AppData => Path.Combine(Dir, "appdata");
    public string SteamRoot => Path.Combine(Out, "steam");
    public static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public Launchers()
    {
        Directory.CreateDirectory(AppData);
        Run("--out", Out, "--programdata", ProgramData, "--appdata", AppData);
    }

    /// <summary>The hub's environment: Steam pointed at its folder, the launch dry run off unless asked.</summary>
    public Dictionary<string, string?> Env(bool dryRun = false) => new()
    {
        ["SOLVARO_GAMES_STEAM_ROOT"] = SteamRoot,
        ["XDG_CONFIG_HOME"] = AppData,
        ["SOLVARO_GAMES_DRYRUN"] = dryRun ? "1" : null,
    };

    public void Dispose()
    {
        Run("--remove", "--programdata", ProgramData);
        try { Directory.Delete(Dir, true); } catch { }
    }

    private static void Run(params string[] args)
    {
        var psi = new ProcessStartInfo("python3", [Path.Combine(HubHarness.Repo, "stubs", "launchers", "lay_out.py"), .. args])
            { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("lay_out.py failed: " + err);
    }
}

[CollectionDefinition("launchers")]
public sealed class LaunchersCollection : ICollectionFixture<Launchers>;
