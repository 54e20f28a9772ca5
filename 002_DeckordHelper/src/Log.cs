namespace DeckordHelper;

/// <summary>
/// The helper's log, %LocalAppData%\Deckord\helper.log (Launchify's where this file is linked): the file the hub
/// names for this helper.
/// </summary>
static class Log
{
    static readonly object Lock = new();

    static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(Log).Assembly.GetName().Name!.Replace("Helper", ""));

    public static string FilePath => Path.Combine(Dir, "helper.log");

    /// <summary>Creates the folder; a log past 1 MB starts over, keeping the last one as helper.log.old.</summary>
    public static void Init()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var file = new FileInfo(FilePath);
            if (file.Exists && file.Length > 1024 * 1024)
            {
                File.Move(FilePath, FilePath + ".old", true);
            }
        }
        catch
        {
        }
    }

    public static void Write(string message)
    {
        try
        {
            lock (Lock)
            {
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
