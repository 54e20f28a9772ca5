using System.Runtime.InteropServices;

namespace SolvaRo.Core;

/// <summary>
/// Whether this process runs with another app's MSIX package identity (a container), where
/// taking over installed copies must not happen.
/// </summary>
public static class Container
{
    private static readonly Lazy<string?> Package = new(Read);

    public static bool IsContained => Package.Value is not null;
    /// <summary>Null when not contained.</summary>
    public static string? Description => Package.Value is { } p ? $"package {p}" : null;

    private static string? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var length = 0u;
            // APPMODEL_ERROR_NO_PACKAGE (15700) means a plain desktop process.
            if (GetCurrentPackageFullName(ref length, null) == 15700 || length == 0) return null;
            var buf = new char[length];
            return GetCurrentPackageFullName(ref length, buf) == 0 ? new string(buf, 0, (int)length - 1) : null;
        }
        catch { return null; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, [Out] char[]? name);
}
