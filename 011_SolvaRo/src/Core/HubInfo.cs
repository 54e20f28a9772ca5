using System.Reflection;

namespace SolvaRo.Core;

/// <summary>The Hub's own identity, independent of whether modules deliver it.</summary>
public static class HubInfo
{
    public const string Name = "SolvaRo";

    /// <summary>
    /// The port modules connect to to reach the Hub.
    /// </summary>
    public const int Port = 57100;

    /// <summary>
    /// The port the Hub itself listens on. Released builds always use <see cref="Port"/>; a
    /// developer run on the same machine can pick another with SOLVARO_PORT so both can run at
    /// once, since two listeners cannot share the one port.
    /// </summary>
    public static readonly int ListenPort = SolvaRo.Core.Paths.DevEnv("SOLVARO_PORT") is { } _p
        && int.TryParse(_p, out var p) && p is > 1024 and < 65536 ? p : Port;

    /// <summary>
    /// Read once when the app starts, from the assembly's version, so this is the one place the
    /// Hub's reported version comes from.
    /// </summary>
    public static readonly string Version = ReadVersion();

    public const string SupportUrl = "https://zalmedor.com";

    public static bool DeveloperMode { get; set; }

    private static string ReadVersion()
    {
        var asm = typeof(HubInfo).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            // Source Link appends a commit hash as "1.2.0+abc123"; the version is what comes first.
            return info.Split('+')[0];
        }
        return asm.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
    }
}
