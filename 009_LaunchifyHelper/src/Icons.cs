/*
 * Turns an executable's icon into a PNG data URI. DataUri checks an in-memory map, then a PNG on
 * disk, and only then calls Render. Render extracts a native icon handle and passes it through
 * IconToPng and ReadBitmap to get straight RGBA pixels for Png.Encode. The map is shared by all
 * callers and guarded by Lock, while the disk folder is written without it. Every native icon and
 * bitmap created on the way is released in a finally block.
 */
namespace LaunchifyHelper;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// Extracts an executable's icon at high resolution and returns it as a PNG
/// data URI (full alpha), cached in a local folder keyed by path + mtime.
internal static class Icons
{
    static readonly object Lock = new();
    /// <summary>
    /// Case-insensitive to match Hash, which lowercases the path. An empty value records a failure,
    /// so that path isn't retried while the process runs.
    /// </summary>
    static readonly Dictionary<string, string> Memory = new(StringComparer.OrdinalIgnoreCase);

    static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launchify", "icons");

    public static string DataUri(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Lock covers only the lookup and the store, so two threads that both miss on one path may
        // both render it; the later store wins.
        lock (Lock) { if (Memory.TryGetValue(path, out var hit)) return hit; }

        var file = Path.Combine(CacheDir, Hash(path) + ".png");
        var uri = "";
        try
        {
            // The disk copy counts as fresh when it was written no earlier than the executable. If
            // the executable's time can't be read, LastWrite gives DateTime.MinValue and any
            // existing PNG is reused.
            if (File.Exists(file) && File.GetLastWriteTimeUtc(file) >= LastWrite(path))
            {
                uri = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
            }
            else
            {
                var png = Render(path);
                if (png != null)
                {
                    Directory.CreateDirectory(CacheDir);
                    File.WriteAllBytes(file, png);
                    uri = "data:image/png;base64," + Convert.ToBase64String(png);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Icon failed ({Path.GetFileName(path)}): {ex.Message}");
        }
        // Stored even when empty, including after an exception.
        lock (Lock) { Memory[path] = uri; }
        return uri;
    }

    static DateTime LastWrite(string p)
    {
        try { return File.GetLastWriteTimeUtc(p); } catch { return DateTime.MinValue; }
    }

    /// Renders the icon with true alpha. Prefer PrivateExtractIcons for the
    /// requested size; fall back to ExtractIconEx (which scales the first icon).
    static byte[]? Render(string path)
    {
        if (!File.Exists(path)) return null;

        // Sizes are tried largest first. A handle is destroyed even when its conversion fails,
        // before the next size is tried.
        foreach (var size in new[] { 128, 64, 48 })
        {
            var icons = new IntPtr[1];
            var ids = new int[1];
            uint got = Native.PrivateExtractIconsW(path, 0, size, size, icons, ids, 1, 0);
            if (got > 0 && icons[0] != IntPtr.Zero)
            {
                try { var png = IconToPng(icons[0]); if (png != null) return png; }
                catch { }
                finally { Native.DestroyIcon(icons[0]); }
            }
        }

        // Last resort: the first icon's large variant from ExtractIconExW, converted the same way.
        var large = new IntPtr[1];
        if (Native.ExtractIconExW(path, 0, large, null, 1) > 0 && large[0] != IntPtr.Zero)
        {
            try { return IconToPng(large[0]); }
            catch { return null; }
            finally { Native.DestroyIcon(large[0]); }
        }
        return null;
    }

    static byte[]? IconToPng(IntPtr icon)
    {
        // GetIconInfo creates new color and mask bitmaps that the caller owns, which is why
        // finally deletes both on every path.
        if (!Native.GetIconInfo(icon, out var ii)) return null;
        var color = ii.hbmColor;
        var mask = ii.hbmMask;
        try
        {
            if (color == IntPtr.Zero) return null;
            if (!ReadBitmap(color, out int w, out int h, out var px)) return null;

            // 32-bit icons carry real alpha; older ones need the AND mask.
            bool hasAlpha = false;
            // One non-zero fourth byte is enough to trust the alpha channel; an all-zero channel
            // means the bitmap carries none.
            for (int i = 3; i < px.Length; i += 4)
                if (px[i] != 0) { hasAlpha = true; break; }

            byte[]? maskPx = null;
            if (!hasAlpha && mask != IntPtr.Zero
                && ReadBitmap(mask, out int mw, out int mh, out var mRead)
                && mw == w && mh >= h)   // mask holds the AND plane (top half)
                maskPx = mRead;

            var bgra = new byte[w * h * 4];
            int n = 0;
            // Swaps the first and third byte of each pixel into R, G, B, A order. For example,
            // source bytes 10, 20, 30, 0 with mask byte 0 become 30, 20, 10, 255, while a non-zero
            // mask byte makes the pixel transparent.
            for (int i = 0; i < w * h; i++, n += 4)
            {
                bgra[n]     = px[n + 2];
                bgra[n + 1] = px[n + 1];
                bgra[n + 2] = px[n];
                bgra[n + 3] = hasAlpha ? px[n + 3]
                    : (maskPx == null || maskPx[n] == 0 ? (byte)255 : (byte)0);
            }
            return Png.Encode(w, h, bgra);
        }
        finally
        {
            if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
            if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
        }
    }

    static bool ReadBitmap(IntPtr bmp, out int w, out int h, out byte[] px)
    {
        w = h = 0;
        px = null!;
        if (Native.GetObjectW(bmp, Marshal.SizeOf<Native.BITMAP>(), out var info) == 0)
            return false;
        w = info.bmWidth;
        h = Math.Abs(info.bmHeight);
        // The 4096 by 4096 cap bounds px at 64 MiB, and the long cast keeps the product from
        // overflowing int.
        if (w <= 0 || h <= 0 || (long)w * h > 4096L * 4096) return false;

        // Asking for 32-bit BI_RGB with a negative height makes GetDIBits convert any source depth
        // to four bytes per pixel, row 0 first, which is the row order Png.Encode writes.
        var hdr = new Native.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = -h,        // top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = Native.BI_RGB,
        };
        px = new byte[w * h * 4];
        var dc = Native.GetDC(IntPtr.Zero);
        try
        {
            // Pinned so the garbage collector can't move px while GetDIBits writes through its raw
            // address.
            var handle = GCHandle.Alloc(px, GCHandleType.Pinned);
            try
            {
                int rows = Native.GetDIBits(dc, bmp, 0, (uint)h, handle.AddrOfPinnedObject(), ref hdr, 0);
                return rows > 0;
            }
            finally { handle.Free(); }
        }
        finally { Native.ReleaseDC(IntPtr.Zero, dc); }
    }

    static string Hash(string s)
    {
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(s.ToLowerInvariant()));
        // The first 16 hex characters, that is 8 of the 20 hash bytes, name the cache file.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }
}

/// Minimal PNG encoder (8-bit RGBA, filter 0) over zlib via ZLibStream.
internal static class Png
{
    /// <summary>
    /// bgra must hold w * h * 4 bytes, top row first. Rows are stored unfiltered, and all
    /// compressed data goes in one IDAT chunk.
    /// </summary>
    public static byte[] Encode(int w, int h, byte[] bgra)
    {
        // Raw scanlines: filter byte 0 + row bytes.
        var raw = new byte[h * (w * 4 + 1)];
        // Each row takes w * 4 + 1 bytes: for w = 2 and h = 2 that is 9 per row and 18 in all.
        int n = 0;
        for (int y = 0; y < h; y++)
        {
            raw[n++] = 0;
            Buffer.BlockCopy(bgra, y * w * 4, raw, n, w * 4);
            n += w * 4;
        }

        byte[] compressed;
        using (var ms = new MemoryStream())
        {
            // Disposing the ZLibStream flushes its final block before ToArray; leaveOpen keeps ms
            // readable after that.
            using (var z = new System.IO.Compression.ZLibStream(ms,
                System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                z.Write(raw, 0, raw.Length);
            compressed = ms.ToArray();
        }

        using var output = new MemoryStream();
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, w);
        WriteBE(ihdr, 4, h);
        ihdr[8] = 8; ihdr[9] = 6; // bit depth, RGBA
        Chunk(output, "IHDR", ihdr);
        Chunk(output, "IDAT", compressed);
        Chunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    static void WriteBE(byte[] b, int at, int v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    /// <summary>
    /// The length counts only the data, but the CRC covers the type plus the data, hence the
    /// combined buffer.
    /// </summary>
    static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteBE(len, 0, data.Length);
        s.Write(len);
        var typed = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
        Buffer.BlockCopy(data, 0, typed, 4, data.Length);
        s.Write(typed);
        var crcBytes = new byte[4];
        WriteBE(crcBytes, 0, (int)Crc32(typed));
        s.Write(crcBytes);
    }

    static readonly uint[] CrcTable = BuildCrcTable();

    static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}
