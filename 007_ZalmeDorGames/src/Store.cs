namespace ZalmeDor.Games;

/// <summary>
/// Writes a file so that a reader can never catch it half-written, or worse, missing.
/// A crash or a power cut during File.WriteAllText leaves a truncated file.
/// </summary>
internal static class Store
{
    public static void WriteAtomic(string path, string text, Action<string> log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // The whole text lands in the temporary file first, so the target changes only once
            // the text is complete.
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
        }
        catch (Exception e) { log($"{Path.GetFileName(path)}: {e.Message}"); }
    }
}
