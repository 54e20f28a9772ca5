/*
 * Maps an executable path to the Steam app whose install folder contains it. Games builds the
 * folder list under a lock from Steam's registry path (Root), its library list (Libraries) and
 * every app manifest, all read by the small Vdf parser, and caches it; GameFor walks that list.
 */
using System.Text;
using Microsoft.Win32;

namespace SysaLor.App;

/// <summary>
/// Which installed Steam game an executable belongs to, read from Steam's own library list and
/// app manifests: a game lives under &lt;library&gt;/steamapps/common/&lt;installdir&gt;.
/// </summary>
internal static class Steam
{
    private static readonly object Gate = new();
    private static List<(string Dir, string AppId, string Name)> _games = new();
    private static long _readAt = long.MinValue;

    public static (string appId, string name)? GameFor(string exePath)
    {
        if (exePath.Length == 0) return null;
        string full;
        try { full = Path.GetFullPath(exePath); } catch { return null; }
        // The trailing separator stops "...\common\Foo" from matching
        // "...\common\FooBar\game.exe"; the first folder that matches wins.
        foreach (var g in Games())
            if (full.StartsWith(g.Dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return (g.AppId, g.Name);
        return null;
    }

    /// <summary>Install folders of every manifest, reread at most once a minute.</summary>
    private static List<(string Dir, string AppId, string Name)> Games()
    {
        // The lock is held through the disk reads, so concurrent callers wait for one rebuild
        // instead of each rereading.
        lock (Gate)
        {
            if (Environment.TickCount64 - _readAt < 60_000) return _games;
            _readAt = Environment.TickCount64;
            var list = new List<(string, string, string)>();
            var root = Root();
            if (root is not null)
                foreach (var lib in Libraries(root))
                {
                    IEnumerable<string> manifests;
                    try { manifests = Directory.EnumerateFiles(Path.Combine(lib, "steamapps"), "appmanifest_*.acf").ToList(); }
                    catch { continue; }
                    foreach (var mf in manifests)
                    {
                        // A manifest that is unreadable or lacks an AppState block falls through
                        // the null checks below and is skipped.
                        var state = Vdf.ParseFile(mf)?.TryGetValue("AppState", out var n) == true && n is Dictionary<string, object> d ? d : null;
                        var appid = state is null ? null : Vdf.Str(state, "appid");
                        var dir = state is null ? null : Vdf.Str(state, "installdir");
                        // Only an all-digit app id with a non-empty install folder is kept.
                        if (appid is null or "" || !appid.All(char.IsAsciiDigit) || dir is null or "") continue;
                        // GetFullPath throws on an installdir with invalid characters; that one
                        // game is dropped and the rest still load.
                        try { list.Add((Path.GetFullPath(Path.Combine(lib, "steamapps", "common", dir)), appid, Vdf.Str(state!, "name") ?? "")); }
                        catch { }
                    }
                }
            return _games = list;
        }
    }

    private static string? Root()
    {
        try
        {
            // Any failure here, a missing key, a bad path or no such folder, ends in null, and
            // Games then finds no games.
            var p = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(p)) { p = Path.GetFullPath(p.Replace('/', '\\')); if (Directory.Exists(p)) return p; }
        }
        catch { }
        return null;
    }

    private static List<string> Libraries(string root)
    {
        // The Steam folder itself is the first library; libraryfolders.vdf adds the others,
        // compared case-insensitively so a folder listed twice appears once.
        var libs = new List<string> { root };
        var lf = Vdf.ParseFile(Path.Combine(root, "steamapps", "libraryfolders.vdf"))?.TryGetValue("libraryfolders", out var n) == true && n is Dictionary<string, object> d ? d : null;
        if (lf is not null)
            foreach (var entry in lf.Values.OfType<Dictionary<string, object>>())
            {
                var p = Vdf.Str(entry, "path");
                if (p is { Length: > 0 })
                    try { var full = Path.GetFullPath(p); if (Directory.Exists(full) && !libs.Any(l => string.Equals(l, full, StringComparison.OrdinalIgnoreCase))) libs.Add(full); } catch { }
            }
        return libs;
    }

    /// <summary>
    /// Just enough of Valve's KeyValues format for appmanifest_*.acf and libraryfolders.vdf.
    /// </summary>
    private static class Vdf
    {
        public static Dictionary<string, object>? Parse(string text)
        {
            int pos = 0;
            // Any parse exception yields an empty dictionary, not null, so callers see null only
            // when ParseFile couldn't read the file.
            try { return Block(text, ref pos); }
            catch { return new(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Returns null when the file can't be read.
        /// </summary>
        public static Dictionary<string, object>? ParseFile(string path)
        {
            try { return Parse(File.ReadAllText(path)); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static Dictionary<string, object> Block(string s, ref int i)
        {
            Dictionary<string, object> result = new(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                string? key = Token(s, ref i, out var open, out var close);
                // A closing brace, or the end of the text, finishes this block and returns what
                // was read so far.
                if (close || key is null && !open) return result;
                if (key is null) continue;                       // bare { for the value side
                string? next = Token(s, ref i, out open, out close);
                // An opening brace after a key starts a nested block; a later duplicate key
                // overwrites the earlier value, and keys compare case-insensitively.
                if (open) result[key] = Block(s, ref i);
                else if (next is not null) result[key] = next;
                else break;
            }
            return result;
        }

        /// <returns>The token, or null at a bracket (reported through the out params).</returns>
        private static string? Token(string s, ref int i, out bool open, out bool close)
        {
            open = close = false;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // Comments starting with // run to the end of the line and are skipped like
                // whitespace.
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                if (c == '{') { i++; open = true; return null; }
                if (c == '}') { i++; close = true; return null; }
                if (c == '"')
                {
                    StringBuilder sb = new();
                    i++;
                    while (i < s.Length && s[i] != '"')
                    {
                        // Escapes: \n and \t become control characters and any other escaped
                        // character is kept as is, so "C:\\Games" reads as C:\Games.
                        if (s[i] == '\\' && i + 1 < s.Length)
                        {
                            i++;
                            sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', _ => s[i] });
                        }
                        else sb.Append(s[i]);
                        i++;
                    }
                    // Steps past the closing quote; an unterminated string runs to the end of the
                    // text and returns what it collected.
                    i++;
                    return sb.ToString();
                }
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('{' or '}' or '"')) i++;
                return s[start..i];
            }
            return null;
        }

        /// <summary>
        /// Null when the key is missing or holds a nested block instead of a string.
        /// </summary>
        public static string? Str(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out object? v) ? v as string : null;
    }
}
