using System.Threading;

namespace LaunchifyHelper;

static class Program
{
    static WsServer? _server;

    [STAThread]
    static void Main(string[] args)
    {
        Log.Init();
        using var mutex = new Mutex(false, "LaunchifyHelper");
        bool owns;
        try { owns = mutex.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
        {
            return;
        }

        Log.Write("Launchify Helper started" + (args.Length > 0 ? " (via " + args[0] + ")" : ""));
        HubHosting.Init(args);
        if (HubHosting.Hosted)
        {
            Log.Write("Running as a Sybedor Hub module");
        }
        Relay.Init();
        Watcher.Start();

        // Keep trying to start the widget listener until it binds.
        while (true)
        {
            try
            {
                if (_server == null)
                {
                    _server = WsServer.TryStart(57131, (conn, _) => Relay.OnWidgetConnect(conn));
                    if (_server != null)
                    {
                        Log.Write($"Widget relay listening on ws://127.0.0.1:{57131}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Tick error: " + ex.Message);
            }
            Thread.Sleep(5000);
        }
    }
}
