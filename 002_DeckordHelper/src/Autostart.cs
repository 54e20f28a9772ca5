/*
 * Reads and toggles the per-user Windows Run entry that launches this executable at sign-in. When
 * hosted by the hub, both calls defer to it: the check reports the hub's own Run entry and the
 * toggle changes nothing but still returns true.
 */
using Microsoft.Win32;

namespace DeckordHelper;

static class Autostart
{
    /// <summary>The Run value is the helper's own name: DeckordHelper, or LaunchifyHelper where this file is linked.</summary>
    static readonly string RunValue = typeof(Autostart).Assembly.GetName().Name!;

    public static bool IsEnabled()
    {
        if (HubHosting.Hosted)
        {
            return HubHosting.HubStartsWithWindows();
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", false);
            // Enabled means the value exists as a non-empty string; a missing key, a non-string
            // value or any exception reads as off.
            return (key?.GetValue(RunValue) as string) is { Length: > 0 };
        }
        catch
        {
            return false;
        }
    }

    public static bool Set(bool enabled)
    {
        // Under hub, starting with Windows is left to Hub.
        if (HubHosting.Hosted)
        {
            Log.Write("Start with Windows is Sybedor Hub's setting; unchanged");
            return true;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true)
                ?? Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled)
            {
                // The path is quoted so a path containing spaces is read as one command.
                key.SetValue(RunValue, "\"" + Environment.ProcessPath + "\"");
            }
            else
            {
                // Deleting an absent value is not an error, so disabling twice still returns true.
                key.DeleteValue(RunValue, throwOnMissingValue: false);
            }
            Log.Write("Start with Windows: " + (enabled ? "on" : "off"));
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Autostart change failed: " + ex.Message);
            return false;
        }
    }
}
