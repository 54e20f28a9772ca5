namespace SysaLor.App;

internal static class Engine
{
    /// <summary>The version the engines name themselves by, e.g. in the weather User-Agent; set before first use.</summary>
    public static string Version = "";
}
