/*
 * Starts, opens and closes games described by GameInfo, returning a Result instead of throwing.
 * Launching and opening go through Run, which dispatches on the plan's Kind. A "bnet" plan instead
 * goes through BattleNetAsync, which may start the client and wait for it first. Closing works on
 * a set of process ids: a forced close terminates them, while a normal close asks their windows to
 * close and then polls liveness. When DryRun is true, each action only logs what it would do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeDor.Games;

/// <summary>
/// Start and stop the games whose launchers appear in the list. Only what is known here is launched or asked to close.
///
/// Everything that can drive a visible window logs a dry run instead of doing it while that flag is set or
/// SOLVARO_GAMES_DRYRUN or SYSALOR_GAMES_DRYRUN is "1" in the environment.
/// </summary>
internal sealed class GameActions
{
    public readonly record struct Result(bool Ok, string Error = "", bool DryRun = false)
    { public static Result Fail(string error) => new(false, error); }

    /// <summary>Set from the harness; the shell leaves it null and uses the environment variables.</summary>
    public static bool? DryRunOverride { get; set; }
    /// <summary>
    /// A non-null override wins; otherwise either variable must equal exactly "1".
    /// </summary>
    public static bool DryRun => DryRunOverride ??
        (Environment.GetEnvironmentVariable("SOLVARO_GAMES_DRYRUN") == "1" || Environment.GetEnvironmentVariable("SYSALOR_GAMES_DRYRUN") == "1");

    private readonly Action<string> _log;
    public GameActions(Action<string> log) { _log = log; }

    public async Task<Result> LaunchAsync(GameInfo g, CancellationToken ct)
    {
        LaunchPlan? plan = g.Launch;
        if (plan is null) return Result.Fail(g.Name + " can't be started from here. Open it in its launcher.");
        if (DryRun) { _log($"dry run: would start {g.Key} with {plan}"); return new Result(true, "", DryRun: true); }

        try
        {
            if (plan.Kind == "bnet") return await BattleNetAsync(plan, ct);
            Run(plan);
            _log("started " + g.Key);
            return new Result(true);
        }
        catch (Exception e) { _log("start " + g.Key + ": " + e.Message); return Result.Fail("Couldn't start " + g.Name + ": " + e.Message); }
    }

    public Result Open(GameInfo g)
    {
        LaunchPlan? plan = g.Page;
        if (plan is null) return Result.Fail("This launcher has no page to open.");
        if (DryRun) { _log($"dry run: would open {plan}"); return new Result(true, "", DryRun: true); }
        // Failures here are returned to the caller but not logged.
        try { Run(plan); return new Result(true); }
        catch (Exception e) { return Result.Fail("Couldn't open it: " + e.Message); }
    }

    public async Task<Result> CloseAsync(GameInfo g, IReadOnlyCollection<int> pids, bool force, CancellationToken ct)
    {
        if (pids.Count == 0) return Result.Fail("That game isn't running.");
        // Duplicate pids collapse here, so each process is terminated or polled only once.
        var set = pids.ToHashSet();
        if (DryRun)
        {
            _log($"dry run: would {(force ? "force-close" : "close")} {g.Key} " +
                 $"(pids {string.Join(",", set)}, {Win32.WindowsOf(set).Count} windows)");
            return new Result(true, "", DryRun: true);
        }
        if (force)
        {
            if (g.PoliteCloseOnly) return Result.Fail(g.Name + " has to be closed from inside the game.");
            foreach (int pid in set) Win32.Terminate(pid);
            _log("force-closed " + g.Key);
            // One fixed half-second wait is followed by a single liveness check that decides the
            // result. A cancellation during the wait throws out of this method.
            await Task.Delay(500, ct);
            return set.Any(Win32.Alive) ? Result.Fail(g.Name + " didn't close.") : new Result(true);
        }

        var windows = Win32.WindowsOf(set);
        if (windows.Count == 0) return Result.Fail(g.Name + " has no window to close.");
        foreach (nint h in windows) Win32.Close(h);
        _log($"asked {g.Key} to close ({windows.Count} windows)");
        // Polls up to 20 times at 500 ms, about ten seconds in total. A cancellation seen at the
        // loop check falls through to the still-open failure, while one during the delay throws.
        for (int i = 0; i < 20 && !ct.IsCancellationRequested; i++)
        {
            await Task.Delay(500, ct);
            if (!set.Any(Win32.Alive)) return new Result(true);
        }
        return Result.Fail(g.PoliteCloseOnly
            ? g.Name + " is still open. Close it from inside the game."
            : g.Name + " is still open. It may be asking to save.");
    }

    private static void Run(LaunchPlan plan)
    {
        switch (plan.Kind)
        {
            case "uri":
                Process.Start(new ProcessStartInfo(plan.Target) { UseShellExecute = true })?.Dispose();
                break;
            case "exe":
                var startInfo = new ProcessStartInfo(plan.Target, plan.Args) { UseShellExecute = false };
                // A WorkDir that is null or missing falls back to the executable's own folder.
                startInfo.WorkingDirectory = Directory.Exists(plan.WorkDir) ? plan.WorkDir : Path.GetDirectoryName(plan.Target)!;
                Process.Start(startInfo)?.Dispose();
                break;
            case "aumid":
                // Packaged apps are started by handing explorer.exe the shell:AppsFolder path
                // built from the plan's Target.
                Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + plan.Target) { UseShellExecute = false })?.Dispose();
                break;
            default: throw new InvalidOperationException("unknown launch kind " + plan.Kind);
        }
    }

    /// <summary>
    /// Starts the Battle.net client if it isn't running, waits for it to come up, then asks it to launch the game.
    /// </summary>
    private async Task<Result> BattleNetAsync(LaunchPlan plan, CancellationToken ct)
    {
        // For this kind, the plan's WorkDir holds the client executable path, not a folder. A null
        // or missing path fails here.
        string? client = plan.WorkDir;
        if (!File.Exists(client)) return Result.Fail("Battle.net isn't installed.");

        if (BattleNetProcessCount() == 0)
        {
            _log("starting Battle.net first");
            Process.Start(new ProcessStartInfo(client)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(client)!,
            })?.Dispose();
            // Waits at most 45 seconds, checking once a second, until four client processes exist.
            // It then waits a further five seconds before handing over the launch.
            for (var deadline = DateTime.UtcNow.AddSeconds(45); DateTime.UtcNow < deadline && BattleNetProcessCount() < 4; )
                await Task.Delay(1000, ct);
            await Task.Delay(5000, ct);
        }

        // Quotes are stripped from Target so that it cannot end the quoted --exec value early.
        Process.Start(new ProcessStartInfo(client, "--exec=\"launch " + plan.Target.Replace("\"", "") + "\"")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(client)!,
        })?.Dispose();
        _log("asked Battle.net to launch " + plan.Target);
        return new Result(true);
    }

    /// <summary>
    /// Counts processes by exact file name, ignoring case.
    /// </summary>
    internal static int BattleNetProcessCount() => Win32.Processes().Count(p => p.Name.Equals("Battle.net.exe", StringComparison.OrdinalIgnoreCase));
}
