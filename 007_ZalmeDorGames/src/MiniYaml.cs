/*
 * Turns indentation-structured text into nested dictionaries and lists whose leaves are strings.
 * Parse first flattens the text into trimmed lines paired with their indent, dropping blank lines,
 * "---" lines and comments. MapAt and ListAt then consume those lines through a shared index, and
 * each stops at the first line whose indent or kind does not belong to it. Any exception yields an
 * empty dictionary.
 */
using System;
using System.Collections.Generic;

namespace ZalmeDor.Games;

/// <summary>Parser for a block subset of YAML: indented mappings and "- " lists, with quoting and # comments.</summary>
internal static class MiniYaml
{
    public static Dictionary<string, object?> Parse(string text)
    {
        var lines = new List<(int indent, string text)>();
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = StripComment(raw);
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("---")) continue;
            // Only leading spaces count as indent.
            int indent = line.Length - line.TrimStart(' ').Length;
            lines.Add((indent, line.Trim()));
        }
        int i = 0;
        try { return lines.Count == 0 ? new() : MapAt(lines, ref i, lines[0].indent); }
        catch { return new Dictionary<string, object?>(); }
    }

    private static Dictionary<string, object?> MapAt(List<(int indent, string text)> lines, ref int i, int indent)
    {
        var map = new Dictionary<string, object?>();
        while (i < lines.Count && lines[i].indent == indent && !lines[i].text.StartsWith("- ") && lines[i].text != "-")
        {
            var (key, rest) = SplitKey(lines[i].text);
            i++;
            if (key is null) continue;                      // not a mapping entry, skip rather than stall
            // Values stay strings: no numbers or booleans are converted. Keys are compared
            // case-sensitively.
            if (rest.Length > 0) map[key] = Scalar(rest);
            else if (i < lines.Count && lines[i].indent > indent)
                map[key] = lines[i].text.StartsWith("-") ? (object?)ListAt(lines, ref i, lines[i].indent)
                                                         : MapAt(lines, ref i, lines[i].indent);
            else if (i < lines.Count && lines[i].indent == indent && lines[i].text.StartsWith("-"))
                map[key] = ListAt(lines, ref i, indent);    // YAML allows lists at the same indent as their key
            else map[key] = "";
        }
        return map;
    }

    private static List<object?> ListAt(List<(int indent, string text)> lines, ref int i, int indent)
    {
        var list = new List<object?>();
        // Compare against the indent we were called with, not the first item.
        // A first item with nothing after the dash would otherwise absorb the whole block.
        while (i < lines.Count && lines[i].indent == indent && lines[i].text.StartsWith("-"))
        {
            string rest = lines[i].text.Length > 1 ? lines[i].text[1..].TrimStart() : "";
            if (rest.Length == 0)
            {
                i++;
                // A bare dash takes the following deeper block as its element. With no deeper
                // block, it adds nothing.
                if (i < lines.Count && lines[i].indent > indent)
                    list.Add(lines[i].text.StartsWith("-") ? (object?)ListAt(lines, ref i, lines[i].indent) : MapAt(lines, ref i, lines[i].indent));
                continue;
            }
            var (key, _) = SplitKey(rest);
            if (key is null) { list.Add(Scalar(rest)); i++; continue; }
            // Rewrites the item as a mapping line at the key's column, so that following keys
            // aligned with it join the same map. For example, at indent 2, "- name: x" (9 chars)
            // leaves "name: x" (7 chars), giving sub = 4, so a next line at indent 4 is read into
            // that map.
            int sub = indent + (lines[i].text.Length - rest.Length);
            lines[i] = (sub, rest);
            list.Add(MapAt(lines, ref i, sub));
        }
        return list;
    }

    private static (string? key, string rest) SplitKey(string s)
    {
        // For a quoted key, the search for ": " starts at the closing quote, so a colon inside the
        // quotes is skipped. With no closing quote, the search starts at 0.
        int colon = s.StartsWith('"') || s.StartsWith('\'') ? s.IndexOf(s[0], 1) : -1;
        int sep = s.IndexOf(": ", Math.Max(0, colon), StringComparison.Ordinal);
        if (sep < 0 && s.EndsWith(':')) sep = s.Length - 1;
        // A separator at position 0, or none at all, means the line is not a key, and the whole
        // text comes back as rest.
        if (sep <= 0) return (null, s);
        return (Scalar(s[..sep]), s[(sep + 1)..].Trim());
    }

    private static string? Scalar(string s)
    {
        s = s.Trim();
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
        {
            string inner = s[1..^1];
            // Double-quoted text unescapes \" and \\; single-quoted text turns '' into '.
            return s[0] == '"' ? inner.Replace("\\\"", "\"").Replace("\\\\", "\\") : inner.Replace("''", "'");
        }
        return s;
    }

    private static string StripComment(string line)
    {
        bool single = false, dbl = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\'' && !dbl) single = !single;
            else if (c == '"' && !single) dbl = !dbl;
            else if (c == '#' && !single && !dbl && (i == 0 || line[i - 1] == ' ')) return line[..i];
        }
        return line;
    }

    public static object? At(this Dictionary<string, object?> map, params string[] path)
    {
        object? cur = map;
        foreach (string p in path)
        {
            // Any missing key or non-map value along the path returns null; an empty path returns
            // the map itself.
            if (cur is Dictionary<string, object?> d && d.TryGetValue(p, out var v)) cur = v;
            else return null;
        }
        return cur;
    }

    public static string? Text(this Dictionary<string, object?> map, params string[] path) =>
        At(map, path) is string s && s.Length > 0 ? s : null;
}
