namespace SolvaRo.Modules.WaveLink.Engine;

/// <summary>Where the engine writes its diagnostics: the module's log. Unset (tests), and they go nowhere.</summary>
internal static class Log
{
    /// <summary>
    /// Shared by all engine code; while it is null, Write does nothing.
    /// </summary>
    public static Action<string>? Sink;
    public static void Write(string message) => Sink?.Invoke(message);
}
