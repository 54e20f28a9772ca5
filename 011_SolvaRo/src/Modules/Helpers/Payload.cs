/*
 * Keeps the runtime copy of each helper in Paths.ModulesDir\id in step with its source, which is
 * the directory from Packages.Best when that returns one and otherwise Paths.PayloadDir\id.
 * NeedsCopy decides whether the copy is stale, Copy brings it up to date and writes a marker file,
 * and Delete removes it. RunningCopies and KillRunningCopies match processes by exe name and then
 * by exact image path, so they act only on the runtime copy. OutsideCopy looks for the opposite
 * case, a process with the same name running from any other path.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolvaRo.Core;

namespace SolvaRo.Modules.Helpers;

// A helper started from the copy the hub ships would lock every update of it: the hub can only replace files no
// process has open. So a helper is always copied out to AppData first and the copy is what runs.
public static class Payload
{
    public const string Marker = "solvaro.module";

    public static string SourceDir(string id) => Packages.Best(id)?.Dir ?? Path.Combine(Paths.PayloadDir, id);
    public static string RuntimeDir(string id) => Path.Combine(Paths.ModulesDir, id);
    public static string RuntimeExe(HelperSpec spec) => Path.Combine(RuntimeDir(spec.Info.Id), spec.Exe);

    public static bool Available(HelperSpec spec) => File.Exists(Path.Combine(SourceDir(spec.Info.Id), spec.Exe));

    public static string? SourceVersion(HelperSpec spec) => VersionIn(SourceDir(spec.Info.Id), spec.Exe);
    public static string? RuntimeVersion(HelperSpec spec) => VersionIn(RuntimeDir(spec.Info.Id), spec.Exe);

    /// <summary>
    /// module.json's "version" is used first, then the exe's ProductVersion cut at '+', e.g.
    /// "1.4.0+abc123" gives "1.4.0"; any error or an empty value gives null.
    /// </summary>
    private static string? VersionIn(string dir, string exe)
    {
        try
        {
            var mf = Path.Combine(dir, "module.json");
            if (File.Exists(mf))
            {
                var v = JsonNode.Parse(File.ReadAllText(mf))?["version"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(v)) return v;
            }
            var file = Path.Combine(dir, exe);
            if (File.Exists(file))
            {
                var v = FileVersionInfo.GetVersionInfo(file).ProductVersion;
                if (!string.IsNullOrEmpty(v)) return v.Split('+')[0];
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The checks run from cheapest to dearest. With no source exe nothing can be copied, so the
    /// answer is false. A missing runtime exe, a different version or a different length means
    /// true. Only when all of these match are both files hashed with SHA-256.
    /// </summary>
    public static bool NeedsCopy(HelperSpec spec)
    {
        var src = Path.Combine(SourceDir(spec.Info.Id), spec.Exe);
        var dst = RuntimeExe(spec);
        if (!File.Exists(src)) return false;
        if (!File.Exists(dst)) return true;
        if (SourceVersion(spec) != RuntimeVersion(spec)) return true;
        var a = new FileInfo(src); var b = new FileInfo(dst);
        if (a.Length != b.Length) return true;
        return !Hash(src).SequenceEqual(Hash(dst));
    }

    public static void Copy(HelperSpec spec)
    {
        var source = SourceDir(spec.Info.Id);
        var target = RuntimeDir(spec.Info.Id);
        Directory.CreateDirectory(target);
        // Every file in the source tree is copied, overwriting what is there, but files that exist
        // only in the target are left in place.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var dest = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, true);
        }
        // The marker is written last and records the id, the hub version and the copy time.
        File.WriteAllText(Path.Combine(target, Marker),
            JsonSerializer.Serialize(new { id = spec.Info.Id, hub = HubInfo.Version, copied = DateTime.Now }));
    }

    public static void Delete(HelperSpec spec)
    {
        // A failure, for example a file held by a running copy, is logged and not thrown.
        try { if (Directory.Exists(RuntimeDir(spec.Info.Id))) Directory.Delete(RuntimeDir(spec.Info.Id), true); }
        catch (Exception ex) { Log.Write($"[{spec.Info.Id}] could not delete its files: {ex.Message}"); }
    }

    public static List<Process> RunningCopies(HelperSpec spec)
    {
        var list = new List<Process>();
        var exe = RuntimeExe(spec);
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(spec.Exe)))
        {
            // Only an exact, case-insensitive match on the runtime exe path is kept; other
            // processes are disposed, and the caller disposes those returned.
            if (string.Equals(ProcessTree.ImagePath(p.Id), exe, StringComparison.OrdinalIgnoreCase)) list.Add(p);
            else p.Dispose();
        }
        return list;
    }

    // A helper running from anywhere but its own copy.
    public static string? OutsideCopy(HelperSpec spec)
    {
        var own = RuntimeExe(spec);
        // Every process is disposed by the using, even the one whose path is returned early; a
        // null image path is skipped.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(spec.Exe)))
            using (p)
            {
                var image = ProcessTree.ImagePath(p.Id);
                if (image != null && !image.Equals(own, StringComparison.OrdinalIgnoreCase)) return image;
            }
        return null;
    }

    public static void KillRunningCopies(HelperSpec spec)
    {
        foreach (var p in RunningCopies(spec))
            using (p) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
    }

    private static byte[] Hash(string path)
    {
        using var fs = File.OpenRead(path);
        return System.Security.Cryptography.SHA256.HashData(fs);
    }
}
