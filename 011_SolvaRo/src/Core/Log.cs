namespace SolvaRo.Core;

/// <summary>The hub's log, <c>[data]/logs/hub.log</c>; in developer mode also the console. Never throws.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private const long MaxBytes = 2 * 1024 * 1024;

    public static string File => Path.Combine(Paths.DataDir, "logs", "hub.log");

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        try
        {
            lock (Gate)
            {
                if (HubInfo.DeveloperMode) Console.WriteLine(line);
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // One older file is kept beside the current one.
                var f = new FileInfo(File);
                if (f.Exists && f.Length > MaxBytes) System.IO.File.Move(File, File + ".1", overwrite: true);
                System.IO.File.AppendAllText(File, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
