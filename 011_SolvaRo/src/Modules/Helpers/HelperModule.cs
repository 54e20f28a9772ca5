using System.Diagnostics;
using SolvaRo.Core;

namespace SolvaRo.Modules.Helpers;

/// <summary>
/// Runs a tool that ships inside the hub's bundle. One class instead of one module per tool: every
/// difference between tools is a field on <see cref="HelperSpec"/>.
///
/// Every process started here is assigned to <see cref="JobObject"/>, a second copy is never
/// spawned, and one that already exists is reported instead of fought over.
/// </summary>
public sealed class HelperModule : IHubModule, ILegacyHelper
{
    /// <summary>
    /// Read without a lock from the poll timer, the Exited handler and the delayed restart, so
    /// every thread sees a switch-off at once.
    /// </summary>
    private volatile bool _wanted;
    private Process? _proc;
    private ModuleContext? _ctx;
    private System.Threading.Timer? _poll;

    /// <summary>
    /// Locked on itself rather than _gate. Holds only crash times from the last three minutes.
    /// </summary>
    private readonly List<DateTime> _crashes = new();
    private DateTime _startedAt;
    private int _restarts;
    private string? _outside; // where an instance the hub is not managing runs from
    private ModuleStatus _status = ModuleStatus.Off;
    private readonly object _gate = new();
    /// <summary>
    /// Seconds to wait before a restart, picked by the number of recent crashes: the first waits 1
    /// s, the third waits 5 s.
    /// </summary>
    private static readonly int[] Backoff = { 1, 2, 5, 10, 30 };
    private const string OutsideDetail = "Another copy of this helper is running on this PC. SolvaRo takes over when it closes.";

    public HelperModule(HelperSpec spec) => Spec = spec;

    public HelperSpec Spec { get; }
    public bool PayloadAvailable => Payload.Available(Spec);

    /// <inheritdoc />
    public ModuleInfo Info => Spec.Info with
    {
        Version = Payload.RuntimeVersion(Spec) ?? Payload.SourceVersion(Spec) ?? Spec.Info.Version,
    };
    /// <summary>The helper's own url scheme, or none.</summary>
    public IReadOnlyList<string> Schemes => Spec.Scheme is { } s ? new[] { s } : Array.Empty<string>();
    public ModuleStatus Status => _status;
    public event Action? StatusChanged;

    /// <summary>Running since, and how often it has restarted. Shown in the tile's detail popup.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var d = new List<KeyValuePair<string, string>>();
            Process? p;
            lock (_gate) p = _proc;
            if (_status.State is ModuleState.Starting or ModuleState.Running && p != null)
                d.Add(new("Running since", _startedAt.ToString("HH:mm, d MMM")));
            if (_restarts > 0) d.Add(new("Restarts", _restarts.ToString()));
            return d;
        }
    }

    /// <summary>
    /// Copies files only when Payload.NeedsCopy says so, but registers the url scheme on every
    /// install.
    /// </summary>
    public Task InstallAsync(ModuleContext context)
    {
        _ctx = context;
        if (!PayloadAvailable && !File.Exists(Payload.RuntimeExe(Spec)))
            throw new InvalidOperationException($"This copy of SolvaRo doesn't include {Spec.Info.Name}.");

        if (Payload.NeedsCopy(Spec))
        {
            var wasManaged = false;
            // Read before StopProcess clears _proc, so a restart follows the copy only if the hub
            // was running the helper.
            lock (_gate) wasManaged = _proc != null;
            StopProcess();

            // Anything still running out of the runtime folder would keep its files locked.
            Payload.KillRunningCopies(Spec);
            Payload.Copy(Spec);
            context.Log($"installed {Spec.Exe} {Payload.RuntimeVersion(Spec)}");
            if (wasManaged && _wanted) StartProcess();
        }

        if (Spec.Scheme is { } s) UrlScheme.Register(s, Spec.SchemeLabel);
        return Task.CompletedTask;
    }

    public Task UninstallAsync(ModuleContext context)
    {
        StopProcess();
        Payload.KillRunningCopies(Spec);
        if (Spec.Scheme is { } s && !Paths.IsInstalled) UrlScheme.UnregisterIfOurs(s);
        // Only ever the runtime copy and files a helper created itself. The tool's settings in
        // AppData are the user's, and are named in KeptData so the uninstall dialog can say so.
        Payload.Delete(Spec);
        return Task.CompletedTask;
    }

    public Task StartAsync(ModuleContext context)
    {
        _ctx = context;
        _wanted = true;
        // A fresh switch-on, including Restart after giving up, gets five new tries.
        lock (_crashes) _crashes.Clear();
        StartProcess();
        // ??= keeps repeated starts from stacking timers. First poll after 1 s, then every 2 s.
        _poll ??= new System.Threading.Timer(_ => Poll(), null, 1000, 2000);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Cleared before the process is killed, so its Exited handler and any pending restart
        // stand down.
        _wanted = false;
        _poll?.Dispose();
        _poll = null;
        StopProcess();
        _outside = null;
        SetStatus(ModuleStatus.Off);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A url for this helper's scheme arrives. If the helper is not running and the module is on,
    /// it is started with the url as its last argument; a running helper is left alone.
    /// </summary>
    public Task OnUrlAsync(string url, ModuleContext context)
    {
        bool running;
        lock (_gate) running = _proc is { HasExited: false };
        if (!running && _wanted) StartProcess(url);
        return Task.CompletedTask;
    }

    // --- lifecycle ---------------------------------------------------------

    /// <summary>
    /// Launches the helper. Called with a URL when one was handed over, and on its own when the
    /// module is switched on or when the process dies of its own accord. Calling it while one is
    /// already running does nothing.
    /// </summary>
    private void StartProcess(string? url = null)
    {
        Process p;
        lock (_gate)
        {
            // Checked under the lock so a url hand-over and a restart cannot both launch a
            // process.
            if (_proc is { HasExited: false }) return;

            var exe = Payload.RuntimeExe(Spec);
            if (!File.Exists(exe))
            {
                SetStatus(new(ModuleState.Error, "Files are missing", "Remove the module and add it again."));
                return;
            }

            // A second copy is never started while another one is already running.
            var theirs = Payload.OutsideCopy(Spec);
            if (theirs != null)
            {
                _outside = theirs;
                _ctx?.Log($"another copy runs from {theirs}");
                SetStatus(new(ModuleState.Idle, "Running outside SolvaRo", OutsideDetail));
                return;
            }
            _outside = null;

            // A process the hub no longer owns has no owner to stop it.
            Payload.KillRunningCopies(Spec);

            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Payload.RuntimeDir(Spec.Info.Id),
            };
            foreach (var a in Spec.Args) psi.ArgumentList.Add(a);
            // After Spec.Args, so the url is always the last argument.
            if (url != null) psi.ArgumentList.Add(url);

            // How the helper knows it was started by the hub rather than run by hand.
            psi.Environment["SOLVARO"] = "1";
            psi.Environment["SOLVARO_DEV"] = HubInfo.DeveloperMode ? "1" : "0";
            psi.Environment["SOLVARO_PID"] = Environment.ProcessId.ToString();

            try
            {
                p = Process.Start(psi)!;
                JobObject.Add(p);
                p.EnableRaisingEvents = true;
                // The handler captures this exact process so OnExited can ignore one that was
                // stopped or replaced.
                p.Exited += (_, _) => OnExited(p);
                _proc = p;
                // Feeds the Details popup and Poll's 6-second grace before a missing listener
                // counts as idle.
                _startedAt = DateTime.Now;
                SetStatus(new(ModuleState.Starting, "Starting", null));
                _ctx?.Log($"started {Spec.Exe} (pid {p.Id})");
            }
            catch (Exception ex)
            {
                SetStatus(new(ModuleState.Error, "Could not start", ex.Message));
                _ctx?.Log($"start failed: {ex.Message}");
                return;
            }
        }
    }

    private void StopProcess()
    {
        Process? p;
        // _proc is cleared before the kill, so OnExited sees a mismatch and does not restart it.
        lock (_gate) { p = _proc; _proc = null; }
        if (p == null) return;
        // Waits at most 3 s. Errors are swallowed because the process may already have exited.
        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } }
        catch { /* already gone */ }
        finally { p.Dispose(); }
    }

    private void OnExited(Process p)
    {
        var code = 0;
        // Read before Dispose. It can throw, and then 0 is reported.
        try { code = p.ExitCode; } catch { }
        // Only the current process counts. A stopped or replaced one is dropped here.
        lock (_gate) { if (!ReferenceEquals(_proc, p)) return; _proc = null; }
        p.Dispose();
        if (!_wanted) return;

        // Another copy is running now: restarting would only fight it, so the module shows that
        // instead of reporting an error.
        var theirs = Payload.OutsideCopy(Spec);
        if (theirs != null)
        {
            _outside = theirs;
            _ctx?.Log($"another copy runs from {theirs}");
            SetStatus(new(ModuleState.Idle, "Running outside SolvaRo", OutsideDetail));
            return;
        }

        // Stopped on its own. Restart, but stop trying if it will not stay up.
        int count;
        lock (_crashes)
        {
            _crashes.Add(DateTime.Now);
            // Crashes at 0:00, 1:00, 2:00 and 3:30 leave three, because the first is over 3
            // minutes old.
            _crashes.RemoveAll(t => DateTime.Now - t > TimeSpan.FromMinutes(3));
            count = _crashes.Count;
        }
        if (count >= 5)
        {
            SetStatus(new(ModuleState.Error, "Stopped after crashing 5 times",
                "Open its log, then press Restart."));
            _ctx?.Log($"exited with {code}; gave up after 5 crashes in 3 minutes");
            return;
        }
        // count is 1 to 4 here, so the wait is 1, 2, 5 or 10 s.
        var wait = Backoff[Math.Min(count - 1, Backoff.Length - 1)];
        SetStatus(new(ModuleState.Starting, $"Restarting in {wait} s", $"It stopped with exit code {code}."));
        _ctx?.Log($"exited with {code}, restarting in {wait} s");
        Task.Delay(TimeSpan.FromSeconds(wait)).ContinueWith(_ =>
        {
            // Stopped or uninstalled while it waited: don't start it back up behind the user.
            if (!_wanted) return;
            // Never reset, so Details shows restarts across switch-offs.
            _restarts++;
            StartProcess();
        });
    }

    /// <summary>
    /// Keeps the tile true when the helper's own window is closed or another copy goes away. Cheap:
    /// one look at the TCP table every two seconds.
    /// </summary>
    private void Poll()
    {
        if (!_wanted) return;
        Process? p;
        lock (_gate) p = _proc;
        if (p == null)
        {
            // A copy the hub does not own was running; once it is gone, the hub takes over.
            if (_outside != null && Payload.OutsideCopy(Spec) == null)
            {
                _outside = null;
                StartProcess();
            }
            return;
        }
        // An error stays until the user acts. Polling must not overwrite it.
        if (_status.State == ModuleState.Error) return;

        // Despite its name this holds a pid. -1 means the helper has no status port, so liveness
        // alone decides.
        int port = Spec.StatusPort is { } sp ? TcpTable.ListenerPid(sp) : -1;
        // A listener owned by pid 4 also counts as running.
        if (port == -1 || port == SafeId(p) || port == 4)
            SetStatus(new(ModuleState.Running, "Running", null));
        else if (DateTime.Now - _startedAt < TimeSpan.FromSeconds(6))
            SetStatus(new(ModuleState.Starting, "Starting", null));
        else
            SetStatus(new(ModuleState.Idle, Spec.IdleMessage, null));
    }

    private void SetStatus(ModuleStatus status)
    {
        // Poll calls this every 2 s, so an unchanged status raises no event.
        if (status == _status) return;
        _status = status;
        // A failing subscriber must not break the timer or the Exited handler.
        try { StatusChanged?.Invoke(); } catch { }
    }

    private static int SafeId(Process p) { try { return p.Id; } catch { return 0; } }
}
