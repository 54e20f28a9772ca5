using Microsoft.Win32;

namespace SolvaRo.Core;

/// <summary>Start with Windows: the HKCU Run value <c>SolvaRo</c>, started with <c>--startup</c>.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "SolvaRo";

    public static void Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(ValueName, "\"" + Paths.ExePath + "\" --startup");
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Log.Write("autostart: change failed: " + ex.Message);
        }
    }
}
