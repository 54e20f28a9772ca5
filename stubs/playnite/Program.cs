// Stand-in for Playnite's desktop app (a process named Playnite.DesktopApp) and, while its Extensions folder holds the
// Library Bridge extension, for that extension's named pipe ZalmeDor.PlayniteBridge.v1 (hello, changed, library, game).
//   Playnite.DesktopApp [--library DIR]       runs as Playnite over the library in DIR (default: the user's application
//                                             data folder, Playnite/library). Stdin lines "start <id>" and "stop <id>"
//                                             play a game as far as the bridge tells it.
//   Playnite.DesktopApp --shutdown            asks a running Playnite to close, as Playnite's own --shutdown does.
//   Playnite.DesktopApp --lay DIR             writes a small Playnite library (LiteDB files and art) into DIR.
//   Playnite.DesktopApp --pext FILE           writes a Library Bridge package (a zip with extension.yaml) to FILE.
using System.Diagnostics;
using Stubs.Playnite;

if (args is ["--shutdown", ..])
{
    foreach (var p in Process.GetProcessesByName("Playnite.DesktopApp"))
        using (p) if (p.Id != Environment.ProcessId) try { p.Kill(); } catch { }
    return 0;
}
if (args is ["--lay", var layDir]) { SampleLibrary.Write(layDir); return 0; }
if (args is ["--pext", var pext]) { SampleLibrary.WritePext(pext, "1.4.0"); return 0; }

var library = args is ["--library", var dir] ? dir
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Playnite", "library");
using var playnite = new PlayniteStandIn(library, Console.Error.WriteLine);
playnite.Start();
while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
    if (parts is ["start", var id]) { await playnite.GameEventAsync(id, "starting"); await playnite.GameEventAsync(id, "started"); }
    else if (parts is ["stop", var id2]) await playnite.GameEventAsync(id2, "stopped");
}
// With stdin closed (started by another program), Playnite runs until it is told to close.
await Task.Delay(Timeout.Infinite);
return 0;
