namespace LaunchifyHelper;

using System;
using System.IO;
using System.Text;

/// Resolves the target of a Windows .lnk without COM: parses the documented
/// LINKINFO section directly (Unicode target path on Vista+, ANSI as fallback).
internal static class ShellLink
{
    public static string ResolveTarget(string lnkPath)
    {
        byte[] data;
        try { data = File.ReadAllBytes(lnkPath); } catch { return ""; }
        if (data.Length < 76) return "";

        // Header: 'L\0\0\0' CLSID then LinkFlags at 0x14
        if (BitConverter.ToUInt32(data, 0) != 0x4C) return "";
        var flags = BitConverter.ToUInt32(data, 20);
        bool idList = (flags & 0x1) != 0;
        bool linkInfo = (flags & 0x2) != 0;
        if (!linkInfo) return "";

        int pos = 76;
        if (idList)
        {
            if (pos + 2 > data.Length) return "";
            int idListSize = BitConverter.ToUInt16(data, pos);
            pos += 2 + idListSize;
        }
        if (pos + 32 > data.Length) return "";

        int info = pos;
        uint infoSize = BitConverter.ToUInt32(data, info);
        if (infoSize < 0x20 || info + infoSize > data.Length) return "";
        uint infoFlags = BitConverter.ToUInt32(data, info + 8);
        if ((infoFlags & 0x1) == 0) return ""; // no local path present

        // Unicode path offset sits at LocalBasePathOffsetUnicode (0x1C) when the
        // structure is >= 0x24 bytes.
        if (BitConverter.ToUInt32(data, info + 4) >= 0x24)
        {
            uint uOff = BitConverter.ToUInt32(data, info + 0x1C);
            if (uOff != 0 && info + uOff < data.Length)
            {
                var u = ReadUnicodeZ(data, info + (int)uOff);
                if (u.Length > 0) return Expand(u);
            }
        }
        uint aOff = BitConverter.ToUInt32(data, info + 0x10);
        if (aOff == 0 || info + aOff >= data.Length) return "";
        return Expand(ReadAnsiZ(data, info + (int)aOff));
    }

    static string Expand(string p)
    {
        try { return Environment.ExpandEnvironmentVariables(p); } catch { return p; }
    }

    static string ReadAnsiZ(byte[] b, int at)
    {
        int end = at;
        while (end < b.Length && b[end] != 0) end++;
        // The system's ANSI code page, which .NET's default (UTF-8) is not on Windows.
        return (CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.Default).GetString(b, at, end - at);
    }

    static string ReadUnicodeZ(byte[] b, int at)
    {
        int end = at;
        while (end + 1 < b.Length && (b[end] != 0 || b[end + 1] != 0)) end += 2;
        return Encoding.Unicode.GetString(b, at, end - at);
    }
}
