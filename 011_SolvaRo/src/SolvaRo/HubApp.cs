using System.Runtime.InteropServices;
using SolvaRo.Core;
using SolvaRo.Modules;
using SolvaRo.Server;
using SolvaRo.Ui;

namespace SolvaRo;

/// <summary>
/// The running hub: owns the modules, the local server, the UI bridge, updates and feeds, and
/// joins their changes to the page and the tray. Everything the UI touches runs on <see cref="Ui"/>.
/// </summary>
public sealed class HubApp
{
    public ModuleHost Host { get; }
    public HubServer Server { get; }
    public Updater Updater { get; }
    public ModuleUpdates ModuleUpdates { get; }
    public SysaLorOffer SysaLor { get; } = new();
    public Bridge Bridge { get; }
    public bool Dev => HubInfo.DeveloperMode;
    public SynchronizationContext Ui { get; }

    private readonly SingleInstance _single;
    private readonly News _news;
    private readonly Notices _notices;
    private int _quitting;
#if WINDOWS
    private readonly Tray _tray;
    private MainWindow? _window;
#else
    private readonly UiLoop _loop;
    private readonly List<PosixSignalRegistration> _signals = [];
#endif

    public HubApp(SingleInstance single)
    {
        _single = single;
#if WINDOWS
        var ui = new System.Windows.Forms.WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        Ui = ui;
#else
        Ui = _loop = new UiLoop();
#endif
        Host = new ModuleHost(ModuleCatalog.Create(), Notify);
        Bridge = new Bridge(this);
        Server = new HubServer(Host)
        {
            // The page is served over HTTP only in a developer copy or where no window can show it.
            ServeUi = Dev || !OperatingSystem.IsWindows(),
            UiSocket = Bridge.ServeSocketAsync,
        };
        Updater = new Updater();
        ModuleUpdates = new ModuleUpdates(Host);
        Func<IEnumerable<string>> enabled = () => Host.All.Select(m => m.Info.Id).Where(id => Settings.Module(id) is { Installed: true, Enabled: true }).ToList();
        _news = new News(enabled);
        _notices = new Notices(enabled);
#if WINDOWS
        _tray = new Tray(this);
#endif

        Host.Changed += Changed;
        Server.Changed += Changed;
        Updater.Changed += Changed;
        Approvals.Changed += () => Ui.Post(_ =>
        {
            Refresh();
#if WINDOWS
            if (Approvals.PendingRequests.Count > 0)
            {
                _window?.Flash();
                if (_window is not { Visible: true }) _tray.Notify("A widget asks to connect", "Open SolvaRo to allow or deny it.", () => ShowWindow());
            }
#endif
        }, null);
        _notices.Arrived += _ => Changed();
        _news.Arrived += item => Ui.Post(_ =>
        {
            Refresh();
            Notify(item.Title, item.Body);
        }, null);
        Updater.QuietInstall += () => Ui.Post(_ => { if (Updater.Apply(out string _, quiet: true)) Quit(); }, null);
        single.ArgumentsReceived += args => Ui.Post(_ => HandleArgs(args), null);
    }

    /// <summary>Starts everything and runs the UI thread until <see cref="Quit"/>.</summary>
    public void Run(string[] args)
    {
        _single.Listen();
        Server.Start();
        Ui.Post(async _ =>
        {
            try { await Host.StartupAsync(replaceOldHelpers: Paths.IsInstalled); }
            catch (Exception ex) { Log.Write($"startup: {ex}"); }
        }, null);
        Updater.Start();
        _news.Start();
        _notices.Start();

        // A start at logon or after an update stays in the tray when the user asked for that.
        var quiet = (args.Contains("--startup") || args.Contains(Updater.AfterUpdateArg)) && Settings.Current.StartMinimized;
        var own = args.Where(a => a is not ("--startup" or "--developer" or "--show") && a != Updater.AfterUpdateArg && !a.StartsWith("--skip-edition")).ToArray();
        Ui.Post(_ =>
        {
            if (!quiet) ShowWindow();
            if (own.Length > 0) HandleArgs(own);
        }, null);
#if WINDOWS
        System.Windows.Forms.Application.Run();
#else
        foreach (var s in (PosixSignal[])[PosixSignal.SIGTERM, PosixSignal.SIGINT])
            _signals.Add(PosixSignalRegistration.Create(s, c => { c.Cancel = true; Quit(); }));
        _loop.Run();
        foreach (var s in _signals) s.Dispose();
#endif
    }

    /// <summary>Arguments of this start or forwarded by a second one.</summary>
    private void HandleArgs(string[] args)
    {
        if (args.Contains("--quit")) { Quit(); return; }
        var url = args.FirstOrDefault(a => a.Contains("://"));
        if (url is null)
        {
            if (args.Length == 0 || args.Contains("--show")) ShowWindow();
            return;
        }
        const string open = UrlScheme.Hub + "://module/";
        if (url.StartsWith(open, StringComparison.OrdinalIgnoreCase))
            ShowWindow("module", url[open.Length..].Trim('/'));
        else
            _ = HandleUrlAsync(url);
    }

    private async Task HandleUrlAsync(string url)
    {
        try
        {
            if (!await Host.HandleUrlAsync(url)) Log.Write($"url: nothing takes {url.Split(':')[0]}:");
        }
        catch (Exception ex) { Log.Write($"url: {ex.Message}"); }
    }

    public void ShowWindow(string? view = null, string? module = null)
    {
#if WINDOWS
        if (_window is null || _window.IsDisposed)
        {
            _window = new MainWindow(Bridge, Dev);
            _window.FormClosed += (_, _) => { _window?.Dispose(); _window = null; };
        }
        _window.Reveal();
        if (view is not null) _window.Navigate(view, module);
#else
        var at = view is null ? "" : "#" + view + (module is null ? "" : "-" + module);
        Log.Write($"ui: open http://127.0.0.1:{HubInfo.ListenPort}/ui/{at}");
#endif
    }

    /// <summary>A module's desktop notification.</summary>
    private void Notify(string title, string text) => Ui.Post(_ =>
    {
#if WINDOWS
        _tray.Notify(title, text);
#else
        Log.Write($"notify: {title}: {text}");
        Bridge.Toast($"{title}: {text}");
#endif
    }, null);

    private void Changed() => Ui.Post(_ => Refresh(), null);

    private void Refresh()
    {
        Bridge.Push();
#if WINDOWS
        _tray.Refresh();
#endif
    }

    /// <summary>Stops modules, server and timers, then ends the UI thread. Only the first call counts.</summary>
    public void Quit()
    {
        if (Interlocked.Exchange(ref _quitting, 1) == 1) return;
        Ui.Post(async _ =>
        {
            Log.Write("hub: quitting");
#if WINDOWS
            _window?.CloseForGood();
#endif
            try { await Host.StopAllAsync(); }
            catch (Exception ex) { Log.Write($"quit: {ex.Message}"); }
            Server.Dispose();
            Updater.Stop();
            _news.Stop();
            _notices.Stop();
            if (Edition.IsSingle) Edition.ClearHostFile();
#if WINDOWS
            _tray.Dispose();
            System.Windows.Forms.Application.ExitThread();
#else
            _loop.Complete();
#endif
        }, null);
    }
}
