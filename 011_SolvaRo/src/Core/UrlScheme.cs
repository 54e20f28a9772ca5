using Microsoft.Win32;

namespace SolvaRo.Core;

/// <summary>
/// Registers solvaro:// so a page can ask the installed Hub to come up. Clicking such a link runs
/// SolvaRo.exe with the link as its only argument ("%1"), which is the same door a double-click
/// uses, so there is no second way in.
/// </summary>
public static class UrlScheme
{
    public const string Hub = "solvaro";

    /// <summary>
    /// Points the scheme at this copy.
    /// </summary>
    public static void Register(string scheme, string label)
    {
        try
        {
            // The same path goes into the icon and the command, and PointsHere later searches the
            // command for it.
            var exe = Core.Paths.ExePath;
            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
            root.SetValue("", $"URL:{label}");
            // The marker that makes Windows treat this as a URL scheme rather than a file type.
            root.SetValue("URL Protocol", "");
            using (var icon = root.CreateSubKey(@"DefaultIcon"))
            {
                icon.SetValue("", $"\"{exe}\",0");
            }
            using var open = root.CreateSubKey(@"shell\open\command");
            // "%1" is quoted so a link containing spaces arrives as a single argument.
            open.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Write($"scheme {scheme}: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the scheme unless something else already holds it. Two modules both asking for
    /// notes:// should leave one of them working, not flip between the two on every start.
    /// </summary>
    public static bool Claim(string scheme, string label)
    {
        var command = Command(scheme);
        if (command is not null)
        {
            var target = Target(command);
            // Only a holder whose program still exists keeps the scheme. An entry pointing at a
            // deleted exe, or one whose target cannot be parsed, is overwritten.
            if (target is not null && File.Exists(target))
            {
                return false;
            }
        }
        Register(scheme, label);
        return true;
    }

    /// <summary>
    /// The program a registered open-command points at, however it was written: quoted with its
    /// argument ("C:\...\light.exe" "%1"), unquoted with one, or bare. Null when a quoted command
    /// has no closing quote.
    /// </summary>
    private static string? Target(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var quote = command.IndexOf('"', 1);
            // "\"C:\a b\x.exe\" \"%1\"" gives C:\a b\x.exe. An empty quoted name ("") gives null,
            // like a missing closing quote.
            return quote > 1 ? command[1..quote] : null;
        }
        var space = command.IndexOf(' ');
        // "C:\x.exe %1" gives C:\x.exe; a command with no space is returned whole.
        return space > 0 ? command[..space] : command;
    }

    /// <summary>
    /// Removes the scheme when it still points at this copy and leaves it alone when something
    /// else has taken it, so one module going away does not unhook another.
    /// </summary>
    public static void UnregisterIfOurs(string scheme)
    {
        try
        {
            if (!PointsHere(scheme))
            {
                return;
            }
            // Removes the icon and shell subkeys along with the scheme.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{scheme}", throwOnMissingSubKey: false);
        }
        catch (Exception ex)
        {
            Log.Write($"scheme {scheme}: {ex.Message}");
        }
    }

    public static string? Command(string scheme)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{scheme}\shell\open\command");
            return key?.GetValue("") as string;
        }
        catch
        {
            // Any registry read failure counts as not registered.
            return null;
        }
    }

    /// <summary>
    /// True when the scheme still opens this Hub.
    /// </summary>
    public static bool PointsHere(string scheme)
    {
        var command = Command(scheme);
        // A case-insensitive substring match, so quoting and arguments around the path do not
        // matter.
        return command is not null && command.Contains(Core.Paths.ExePath, StringComparison.OrdinalIgnoreCase);
    }
}
