using Microsoft.Win32;

namespace DeckordHelper;

static class Autostart
{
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
            return (key?.GetValue("DeckordHelper") as string) is { Length: > 0 };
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
                key.SetValue("DeckordHelper", "\"" + Environment.ProcessPath + "\"");
            }
            else
            {
                key.DeleteValue("DeckordHelper", throwOnMissingValue: false);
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
