/*
 * Decodes a binary key/value tree into nested case-insensitive dictionaries. Map reads a type
 * byte, then a key through Key, then a value whose size depends on the type. It recurses for
 * nested maps while one position, shared by ref, advances through the data. Any exception from
 * malformed or truncated input makes Parse return an empty dictionary and drops anything already
 * read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalmeDor.Games;

internal static class BinaryVdf
{
    /// With a key table, keys are read as indices into it; without one, as NUL-terminated strings.
    public static Dictionary<string, object?> Parse(ReadOnlySpan<byte> data, string[]? keys = null)
    {
        int i = 0;
        try { return Map(data, ref i, keys, 0); }
        catch { return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase); }
    }

    private static Dictionary<string, object?> Map(ReadOnlySpan<byte> d, ref int i, string[]? keys, int depth)
    {
        var map = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (depth > 32) return map;
        while (i < d.Length)
        {
            byte type = d[i++];
            // 0x08 closes the current map. The byte has already been consumed, so the caller
            // resumes right after it.
            if (type == 0x08) break;
            string key = Key(d, ref i, keys);
            switch (type)
            {
                case 0x00: map[key] = Map(d, ref i, keys, depth + 1); break;
                case 0x01: map[key] = CString(d, ref i); break;
                case 0x02: map[key] = (long)BitConverter.ToInt32(d.Slice(i, 4)); i += 4; break;
                case 0x03: i += 4; break;
                case 0x07: map[key] = (long)BitConverter.ToUInt64(d.Slice(i, 8)); i += 8; break;
                case 0x0A: map[key] = BitConverter.ToInt64(d.Slice(i, 8)); i += 8; break;
                default: return map;
            }
        }
        return map;
    }

    private static string Key(ReadOnlySpan<byte> d, ref int i, string[]? keys)
    {
        if (keys is null) return CString(d, ref i);
        int k = BitConverter.ToInt32(d.Slice(i, 4));
        i += 4;
        return k >= 0 && k < keys.Length ? keys[k] : "";
    }

    public static string CString(ReadOnlySpan<byte> d, ref int i)
    {
        int end = d.Slice(i).IndexOf((byte)0);
        if (end < 0) end = d.Length - i;
        string s = Encoding.UTF8.GetString(d.Slice(i, end));
        // Skips the terminator too: for "ab" followed by NUL at offset 0, end is 2 and i becomes
        // 3. Without a NUL, i ends one past the data, which stops the Map loop.
        i += end + 1;
        return s;
    }
}
