/*
 * Runs the launchify helper under a hub and checks its widget protocol. It covers the greeting
 * state, the catalog built from desktop shortcuts, cached icons, launching a program, and replies
 * to window commands for programs that are not running. Lnk writes shortcuts as raw shell link
 * bytes, so the helper's reading of LinkInfo paths decides what the catalog holds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>Launchify Helper as the hub runs it, with a widget on ws://127.0.0.1:57131.</summary>
public class LaunchifyTests
{
    /// <summary>
    /// Returns the hub for the caller to dispose, plus HOME and XDG_DATA_HOME from the same
    /// environment, so tests place shortcuts and cache files where the helper looks.
    /// </summary>
    static async Task<(HubHarness Hub, Widget Widget, string Home, string AppData)> StartAsync(string name)
    {
        var root = Rig.NewRoot(name);
        var env = Rig.Env(root);
        var hub = await HubHarness.StartAsync(env);
        Assert.Equal("running", (await Rig.AddRunningAsync(hub, "launchify"))["state"]?.ToString());
        var widget = await hub.WidgetAsync("ws://127.0.0.1:57131");
        return (hub, widget, env["HOME"]!, env["XDG_DATA_HOME"]!);
    }

    /// <summary>A shell link holding only a LinkInfo with a local base path (the "ANSI" one, and a Unicode one when given).</summary>
    static byte[] Lnk(string path, string? unicodePath = null)
    {
        // A fixed 76-byte header whose first field is that same length, followed by a fixed Guid;
        // the flags at offset 20 announce a LinkInfo and Unicode strings.
        var header = new byte[76];
        BitConverter.GetBytes(0x4C).CopyTo(header, 0);
        new Guid("00021401-0000-0000-C000-000000000046").ToByteArray().CopyTo(header, 4);
        BitConverter.GetBytes(0x2u | 0x80u).CopyTo(header, 20); // HasLinkInfo, IsUnicode

        // The LinkInfo header is 0x1C bytes, or 0x24 when it also holds the two Unicode offsets
        // written at 0x1C and 0x20 below.
        var infoHeader = unicodePath == null ? 0x1C : 0x24;
        var volume = new byte[0x11];
        BitConverter.GetBytes(0x11).CopyTo(volume, 0);
        BitConverter.GetBytes(3).CopyTo(volume, 4);
        BitConverter.GetBytes(0x10).CopyTo(volume, 12);
        // The ANSI path is written as UTF-8, which matches a code-page string as long as the path
        // is ASCII.
        var ansi = Encoding.UTF8.GetBytes(path + "\0");
        var body = new List<byte>(volume);
        // Offsets count from the start of LinkInfo. With no Unicode path, the 0x11-byte volume
        // block ends at 0x1C + 0x11 = 0x2D, where the path begins. The empty suffix follows the
        // path's terminator.
        var ansiAt = infoHeader + body.Count; body.AddRange(ansi);
        var suffixAt = infoHeader + body.Count; body.Add(0);
        int uAt = 0, uSuffixAt = 0;
        if (unicodePath != null)
        {
            // Unicode strings are UTF-16 with a two-byte terminator, and their empty suffix is two
            // zero bytes.
            uAt = infoHeader + body.Count; body.AddRange(Encoding.Unicode.GetBytes(unicodePath + "\0"));
            uSuffixAt = infoHeader + body.Count; body.AddRange([0, 0]);
        }
        var info = new byte[infoHeader];
        // LinkInfo's total size, header plus body.
        BitConverter.GetBytes(infoHeader + body.Count).CopyTo(info, 0);
        BitConverter.GetBytes(infoHeader).CopyTo(info, 4);
        BitConverter.GetBytes(1).CopyTo(info, 8); // VolumeIDAndLocalBasePath
        BitConverter.GetBytes(infoHeader).CopyTo(info, 0x0C);
        BitConverter.GetBytes(ansiAt).CopyTo(info, 0x10);
        BitConverter.GetBytes(suffixAt).CopyTo(info, 0x18);
        if (unicodePath != null)
        {
            BitConverter.GetBytes(uAt).CopyTo(info, 0x1C);
            BitConverter.GetBytes(uSuffixAt).CopyTo(info, 0x20);
        }
        return [.. header, .. info, .. body, 0, 0, 0, 0];
    }

    [Fact]
    public async Task Greets_with_state_and_catalogs_the_desktop_shortcuts()
    {
        var (hub, widget, home, _) = await StartAsync("launchify-catalog");
        await using var _hub = hub;
        // The first message is STATE in phase ready, with no apps or displays; REQUEST_STATE must
        // bring another STATE.
        var hello = await widget.WaitTypeAsync("STATE");
        Assert.Equal("ready", hello["phase"]!.ToString());
        Assert.Empty(hello["apps"]!.AsArray());
        Assert.Empty(hello["displays"]!.AsArray());
        await widget.SendAsync(new JsonObject { ["type"] = "REQUEST_STATE" });
        await widget.WaitTypeAsync("STATE");

        var apps = Directory.CreateDirectory(Path.Combine(home, "apps")).FullName;
        // Of these files, only Foo.exe, Müsik.exe and Bar.exe end up in the catalog.
        foreach (var f in new[] { "Foo.exe", "unins000.exe", "Müsik.exe", "Bar.exe", "notes.txt" }) File.WriteAllText(Path.Combine(apps, f), "");
        var desktop = Path.Combine(home, "Desktop");
        File.WriteAllBytes(Path.Combine(desktop, "Foo app.lnk"), Lnk(Path.Combine(apps, "Foo.exe")));
        // Two shortcuts to Foo.exe yield a single catalog entry.
        File.WriteAllBytes(Path.Combine(desktop, "Foo.lnk"), Lnk(Path.Combine(apps, "Foo.exe")));
        // Shortcuts to an uninstaller, to a missing file and to a file that is not an .exe are all
        // left out.
        File.WriteAllBytes(Path.Combine(desktop, "Uninstall Foo.lnk"), Lnk(Path.Combine(apps, "unins000.exe")));
        File.WriteAllBytes(Path.Combine(desktop, "Gone.lnk"), Lnk(Path.Combine(apps, "Gone.exe")));
        File.WriteAllBytes(Path.Combine(desktop, "Notes.lnk"), Lnk(Path.Combine(apps, "notes.txt")));
        // The Unicode path is the real one; the code-page path lost its ü.
        File.WriteAllBytes(Path.Combine(desktop, "Music.lnk"), Lnk(Path.Combine(apps, "M?sik.exe"), Path.Combine(apps, "Müsik.exe")));
        Directory.CreateDirectory(Path.Combine(desktop, "Games"));
        // A shortcut in a subfolder is found too, and %HOME% in its path is expanded to the home
        // directory.
        File.WriteAllBytes(Path.Combine(desktop, "Games", "Bar.lnk"), Lnk("%HOME%/apps/Bar.exe"));

        await widget.SendAsync(new JsonObject { ["type"] = "CATALOG", ["refresh"] = true });
        var catalog = (await widget.WaitTypeAsync("CATALOG"))["apps"]!.AsArray();
        // Entries come sorted by name. Music takes the shortcut's name, while its path comes from
        // the Unicode string.
        Assert.Equal(["Bar", "Foo", "Music"], catalog.Select(a => a!["name"]!.ToString()));
        Assert.Equal([Path.Combine(apps, "Bar.exe"), Path.Combine(apps, "Foo.exe"), Path.Combine(apps, "Müsik.exe")],
            catalog.Select(a => a!["path"]!.ToString()));
        // exe is the target's file name without its directory.
        Assert.Equal("Foo.exe", catalog[1]!["exe"]!.ToString());
    }

    [Fact]
    public async Task Serves_cached_icons_launches_programs_and_answers_for_apps_not_running()
    {
        var (hub, widget, home, appData) = await StartAsync("launchify-commands");
        await using var _hub = hub;
        await widget.WaitTypeAsync("STATE");
        var apps = Directory.CreateDirectory(Path.Combine(home, "apps")).FullName;

        var tool = Path.Combine(apps, "tool.sh");
        // The script writes its arguments and working directory to launched.txt in that directory.
        File.WriteAllText(tool, "#!/bin/sh\necho \"$* in $PWD\" > launched.txt\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var png = new byte[] { 137, 80, 78, 71, 1, 2, 3 };
        // The cache name is the first 16 hex digits of the SHA-1 of the lowercased path, in
        // lowercase, plus .png.
        var cached = Path.Combine(Directory.CreateDirectory(Path.Combine(appData, "Launchify", "icons")).FullName,
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(tool.ToLowerInvariant())))[..16].ToLowerInvariant() + ".png");
        File.WriteAllBytes(cached, png);

        await widget.SendAsync(new JsonObject { ["type"] = "ICON", ["path"] = tool });
        var icon = await widget.WaitTypeAsync("ICON");
        // The cached bytes come back unchanged as a base64 PNG data URL.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), icon["png"]!.ToString());
        await widget.SendAsync(new JsonObject { ["type"] = "ICON", ["path"] = Path.Combine(apps, "none.exe") });
        // A path with neither a cached icon nor a file answers with an empty png string.
        Assert.Equal("", (await widget.WaitTypeAsync("ICON"))["png"]!.ToString());

        async Task<JsonObject> Command(string cmd, string path, string args = "")
        {
            await widget.SendAsync(new JsonObject { ["type"] = "COMMAND", ["cmd"] = cmd, ["path"] = path, ["args"] = args });
            return await widget.WaitAsync(m => Rig.Type(m, "CMD_RESULT") && m["cmd"]!.ToString() == cmd);
        }

        var launched = await Command("LAUNCH", tool, "one two");
        Assert.True((bool)launched["ok"]!);
        // The file appears in apps, so the program ran with its own directory as working directory
        // and received both arguments.
        await Rig.WaitForFileAsync(Path.Combine(apps, "launched.txt"), t => t.Trim() == $"one two in {apps}");
        // An empty path is refused before anything is started.
        Assert.Equal("No app set", (await Command("LAUNCH", ""))["message"]!.ToString());

        // Window commands for a program with no running process all fail with Not running; Foo.exe
        // does not even exist in this test.
        foreach (var cmd in new[] { "FOCUS", "MINIMIZE", "CLOSE", "KILL", "MOVE" })
        {
            var r = await Command(cmd, Path.Combine(apps, "Foo.exe"));
            Assert.False((bool)r["ok"]!);
            Assert.Equal("Not running", r["message"]!.ToString());
        }
        // An unknown command name gets an answer rather than being ignored.
        Assert.Equal("Unknown command", (await Command("FLY", tool))["message"]!.ToString());
    }
}
