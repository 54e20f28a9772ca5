using System.Text.Json.Nodes;

// The helpers listen on fixed ports (57117, 57131): one hub at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaRo.Tests;

/// <summary>What the helper tests share: a folder per test for AppData, temp and home, and a look at the helper process.</summary>
internal static class Rig
{
    public static string NewRoot(string name) => Directory.CreateTempSubdirectory($"helpers-{name}-").FullName;

    /// <summary>The hub (and so its helpers) find AppData, the temp folder and the desktop under root.</summary>
    public static Dictionary<string, string?> Env(string root, Dictionary<string, string?>? extra = null)
    {
        var env = new Dictionary<string, string?>
        {
            ["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(root, "appdata")).FullName,
            ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName + "/",
            ["HOME"] = Directory.CreateDirectory(Path.Combine(root, "home")).FullName,
        };
        Directory.CreateDirectory(Path.Combine(root, "home", "Desktop"));
        foreach (var (k, v) in extra ?? []) env[k] = v;
        return env;
    }

    public static string RuntimeExe(HubHarness hub, string id, string exe) => Path.Combine(hub.DataDir, "modules", id, exe);

    /// <summary>The process running this exe, if any.</summary>
    public static int? Pid(string exe)
    {
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                var args = Cmdline(pid);
                if (args.Length > 0 && args[0] == exe && File.ReadAllText($"/proc/{pid}/stat").Split(' ')[2] != "Z") return pid;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    public static async Task<int> WaitPidAsync(string exe, int? other = null, int timeoutSeconds = 20)
    {
        for (var i = 0; i < timeoutSeconds * 10; i++)
        {
            if (Pid(exe) is { } pid && pid != other) return pid;
            await Task.Delay(100);
        }
        throw new TimeoutException($"{exe} did not start");
    }

    public static async Task WaitGoneAsync(int pid, int timeoutSeconds = 10)
    {
        for (var i = 0; i < timeoutSeconds * 10; i++)
        {
            if (!File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Split(' ')[2] == "Z") return;
            await Task.Delay(100);
        }
        throw new TimeoutException($"pid {pid} still runs");
    }

    public static string[] Cmdline(int pid) =>
        File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries);

    public static Dictionary<string, string> Environ(int pid) =>
        File.ReadAllText($"/proc/{pid}/environ").Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).Where(kv => kv.Length == 2).GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.First()[1]);

    public static int ParentOf(int pid) => int.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);

    /// <summary>
    /// Adds the module from the page and waits until it runs: on a busy machine a helper may take longer
    /// than the hub's six seconds of Starting to listen, and shows Idle until it does.
    /// </summary>
    public static async Task<JsonObject> AddRunningAsync(HubHarness hub, string id)
    {
        var state = await hub.AddModuleAsync(id);
        if (state["state"]?.ToString() == "idle")
            state = await WaitModuleAsync(await hub.UiAsync(), id, m => m["state"]?.ToString() != "idle", 60);
        return state;
    }

    /// <summary>The next state snapshot in which the module matches.</summary>
    public static async Task<JsonObject> WaitModuleAsync(UiSession ui, string id, Func<JsonObject, bool> match, int timeoutSeconds = 30)
    {
        var state = await ui.WaitAsync(m => m["type"]?.ToString() == "state" && HubHarness.ModuleIn(m, id) is { } mod && match(mod), timeoutSeconds);
        return HubHarness.ModuleIn(state, id)!;
    }

    public static async Task WaitForFileAsync(string path, Func<string, bool> match, int timeoutSeconds = 20)
    {
        var text = "";
        for (var i = 0; i < timeoutSeconds * 10; i++)
        {
            try { text = File.ReadAllText(path); } catch (IOException) { }
            if (match(text)) return;
            await Task.Delay(100);
        }
        throw new TimeoutException($"{path}: {text}");
    }

    /// <summary>A downloaded package of a helper: module.json and a shell script under the helper's file name.</summary>
    public static void Package(HubHarness hub, string id, string version, string exe, string script)
    {
        var dir = Directory.CreateDirectory(Path.Combine(hub.DataDir, "packages", id, version)).FullName;
        File.WriteAllText(Path.Combine(dir, "module.json"), new JsonObject { ["id"] = id, ["version"] = version }.ToJsonString());
        var file = Path.Combine(dir, exe);
        File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static bool Type(JsonObject m, string type) => m["type"]?.ToString() == type;
}
