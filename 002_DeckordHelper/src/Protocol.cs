/*
 * Writes the per-user class keys for the deckord scheme, pointing its open command at the running
 * executable with the link as the quoted first argument, and its icon at the executable's first
 * icon.
 */
using Microsoft.Win32;

namespace DeckordHelper;

/// <summary>
/// Registers the deckord:// URL protocol (HKCU, no admin needed), so invoking a
/// deckord:// link starts the helper with the URL as its argument.
/// </summary>
static class Protocol
{
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // Without a known process path nothing is written.
            if (exe == "") return;

            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\deckord");
            root.SetValue("", "URL:Deckord Helper");
            root.SetValue("URL Protocol", "");

            using var icon = root.CreateSubKey("DefaultIcon");
            icon.SetValue("", "\"" + exe + "\",0");

            using var command = root.CreateSubKey(@"shell\open\command");
            command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Write("Protocol registration failed: " + ex.Message);
        }
    }
}
