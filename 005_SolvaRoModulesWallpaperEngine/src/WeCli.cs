using System.Diagnostics;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>
/// Runs Wallpaper Engine's own command line: -openWallpaper, -nextWallpaper, and the playback
/// commands.
///
/// One rule keeps this from colliding with WE: at most one command runs at a time.
/// </summary>
internal sealed class WeCli
{
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _one = new(1, 1);

    public WeCli(Action<string> log)
    {
        _log = log;
        // Only the exact value "1" turns dry run on.
        DryRun = Environment.GetEnvironmentVariable("SOLVARO_WE_DRYRUN") == "1";
    }

    /// <summary>When set, commands are logged instead of run, so the mapping can be checked
    /// without WE being opened.</summary>
    public bool DryRun { get; }

    /// <summary>Shows <paramref name="projectFile"/> on <paramref name="monitor"/>.</summary>
    public Task<string> OpenAsync(string exe, string projectFile, int monitor)
        => RunAsync(exe, "-control", "openWallpaper", "-file", projectFile, "-monitor", monitor.ToString());

    public Task<string> NextAsync(string exe, int monitor)
        => RunAsync(exe, "-control", "nextWallpaper", "-monitor", monitor.ToString());

    /// <summary>Playback applies to every monitor (no -monitor argument).</summary>
    public Task<string> PlaybackAsync(string exe, string action)
        => Playback.Contains(action) ? RunAsync(exe, "-control", action) : Task.FromResult<string>("Unknown command.");

    private static readonly HashSet<string> Playback = new(StringComparer.Ordinal)
        { "play", "pause", "stop", "mute", "unmute" };

    /// <summary>Launches WE without waiting: it stays running, so waiting would just hang.</summary>
    public string Start(string exe)
    {
        if (DryRun)
        {
            _log("dry run: start " + exe);
            return null;
        }
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
            };
            // Disposing frees only this process handle; Wallpaper Engine keeps running.
            using var p = Process.Start(psi);
            return p is null ? "Wallpaper Engine didn't start." : null;
        }
        catch (Exception e)
        {
            _log($"start: {e.Message}");
            return "Wallpaper Engine didn't start.";
        }
    }

    /// <summary>Returns the error to show, or null when the command went through. Waits up to
    /// four seconds for the process to exit, so commands don't race each other.</summary>
    private async Task<string> RunAsync(string exe, params string[] args)
    {
        // Quoting here only shapes the log line; the real arguments go through ArgumentList.
        var line = System.IO.Path.GetFileName(exe) + " " + string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
        if (DryRun)
        {
            _log($"dry run: {line}");
            return null;
        }
        // Taken after the dry-run check, so logged commands never wait on each other.
        await _one.WaitAsync();
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
            };
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }
            using var p = Process.Start(psi);
            if (p is null)
            {
                return "Wallpaper Engine didn't start.";
            }
            // A -control command finishes within seconds. A command line that starts Wallpaper
            // Engine instead would run until it's closed.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            try
            {
                // Holding the semaphore until exit keeps the next command from starting alongside
                // this one.
                await p.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                // A timeout is still reported as success: the process was started and keeps
                // running.
                _log($"still running after 4 s (it became Wallpaper Engine): {line}");
            }
            return null;
        }
        catch (Exception e)
        {
            _log($"{line}: {e.Message}");
            return "Couldn't run Wallpaper Engine.";
        }
        finally
        {
            _one.Release();
        }
    }
}
