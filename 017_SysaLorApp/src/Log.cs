namespace SysaLor.App;

/// <summary>Where the engines write their diagnostics: the module's log, and the folder their files live in.
/// Unset (tests), and the lines go nowhere.</summary>
internal static class Log
{
    /// <summary>
    /// Shared by all engine code; while it is null, Write does nothing.
    /// </summary>
    public static Action<string>? Sink;
    /// <summary>
    /// Read once by the engines that keep a file, so it is set before they are first used.
    /// </summary>
    public static string DataDir = "";
    public static void Write(string message) => Sink?.Invoke(message);
}
