using SolvaRo.Core;
using Velopack;

namespace SolvaRo;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // First of all: an install, update or uninstall run of the installer ends here.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => Autostart.Set(Settings.StoredAutostart()))
            .OnBeforeUninstallFastCallback(_ => { if (Edition.IsSingle) Edition.Uninstall(); })
            .Run();

        HubInfo.DeveloperMode = args.Contains("--developer");
        // Read before anything looks at Edition.Hosted.
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == Edition.SkipArg) Edition.Skipped.Add(args[i + 1]);

        // A module app hands over to SolvaRo when SolvaRo is on this PC.
        if (Edition.IsSingle && Edition.HubPresent)
        {
            Edition.StepAside(args);
            return 0;
        }
        Edition.ReplaceHostIfMissing();

        using var single = SingleInstance.Acquire(args);
        if (single is null) return 0;
        if (args.Contains("--quit")) return 0;

        Settings.Load();
        Log.Write($"hub: {Edition.AppName} {HubInfo.Version} starting{(HubInfo.DeveloperMode ? " in developer mode" : "")}");
        UrlScheme.Register(UrlScheme.Hub, Edition.AppName);
        Updater.RegisterUninstaller();
        Autostart.Set(Settings.Current.Autostart);
        if (Edition.IsSingle)
        {
            Edition.AddHostedModules();
            Edition.WriteHostFile();
        }
        else Edition.TakeOverModuleApps();

#if WINDOWS
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#endif
        new HubApp(single).Run(args);
        Log.Write("hub: stopped");
        return 0;
    }
}
