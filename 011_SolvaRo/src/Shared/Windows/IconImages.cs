using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SolvaRo.Shared.Windows;

/// Icons come back as bitmaps with differing alpha models: IShellItemImageFactory
/// hands out premultiplied ARGB, classic icons are BGR plus a 1-bit mask. Both are
/// turned into PNG with their transparency intact.
internal static class IconImages
{
    /// The icon an exe shows: its largest group icon, falling back to the first
    /// icon the shell extracts from the file.
    internal static byte[]? FromExe(string path)
    {
        // Without an existing file there is nothing to extract, so no icon is returned.
        if (!File.Exists(path))
            return null;
        // the biggest group icon first, then down through the sizes apps ship
        foreach (var edge in (int[])[128, 96, 64, 48])
        {
            // The extract call fills caller-owned arrays; one slot each asks for a single icon at
            // this edge size.
            var icons = new nint[1];
            var ids = new int[1];
            if (WinApi.PrivateExtractIconsW(path, 0, edge, edge, icons, ids, 1, 0) <= 0 || icons[0] == 0)
                continue;
            try
            {
                if (FromIcon(icons[0]) is { } png)
                    return png;
            }
            catch
            {
                // oversized icon, odd format: try the next size, then the fallback
            }
            finally
            {
                // Runs whether FromIcon returns a PNG, returns null or throws, so each extracted
                // handle is destroyed exactly once.
                WinApi.DestroyIcon(icons[0]);
            }
        }
        // Reached only when no listed size produced a PNG; the shell's default large icon is the
        // last chance.
        var small = new nint[1];
        if (WinApi.ExtractIconExW(path, 0, small, null, 1) <= 0 || small[0] == 0)
            return null;
        try
        {
            return FromIcon(small[0]);
        }
        catch
        {
            return null;
        }
        finally
        {
            WinApi.DestroyIcon(small[0]);
        }
    }

    private static byte[]? FromIcon(nint hIcon)
    {
        if (!WinApi.GetIconInfo(hIcon, out var info))
            return null;
        try
        {
            if (info.hbmColor == 0 || !Read(info.hbmColor, out var w, out var h, out var bgra))
                return null;
            var hasAlpha = false;
            // Alpha is every fourth byte from offset 3; a channel that is all zero means the
            // bitmap carries no alpha at all.
            for (var i = 3; i < bgra.Length && !hasAlpha; i += 4)
                hasAlpha = bgra[i] != 0;
            if (!hasAlpha)
            {
                // classic icon: the AND mask holds the real transparency
                byte[]? mask = null;
                // The mask is read at 32bpp, so mask[i] is one byte of the pixel's mask value and
                // non-zero means transparent. Without a usable mask, every pixel ends up opaque.
                if (info.hbmMask != 0 && Read(info.hbmMask, out var mw, out var mh, out var mb) && mw == w && mh >= h)
                    mask = mb;
                // The bound covers only the colour bitmap's w×h pixels, even when the mask is
                // taller.
                for (var i = 0; i < w * h * 4; i += 4)
                    bgra[i + 3] = mask is not null && mask[i] != 0 ? (byte)0 : (byte)255;
            }
            return Encode(w, h, bgra, PixelFormat.Format32bppArgb);
        }
        finally
        {
            if (info.hbmColor != 0)
                WinApi.DeleteObject(info.hbmColor);
            if (info.hbmMask != 0)
                WinApi.DeleteObject(info.hbmMask);
        }
    }

    /// A 32bpp premultiplied bitmap, PNG-encoded with alpha kept intact.
    internal static byte[]? FromPremultipliedBitmap(nint hbm)
    {
        if (!Read(hbm, out var w, out var h, out var bgra))
            return null;
        var hasAlpha = false;
        for (var i = 3; i < bgra.Length && !hasAlpha; i += 4)
            hasAlpha = bgra[i] != 0;
        // An all-zero alpha channel would encode as fully invisible, so such bitmaps are made
        // opaque.
        if (!hasAlpha)
            for (var i = 3; i < bgra.Length; i += 4)
                bgra[i] = 255;
        // The buffer is declared premultiplied so that GDI+ converts it to straight alpha when
        // writing the PNG.
        return Encode(w, h, bgra, PixelFormat.Format32bppPArgb);
    }

    /// Top-down 32bpp pixels out of an HBITMAP, biHeight negative so row 0 is the
    /// top of the image.
    private static bool Read(nint hBitmap, out int width, out int height, out byte[] bgra)
    {
        width = height = 0;
        bgra = [];
        var bm = new WinApi.BITMAP();
        if (WinApi.GetObjectW(hBitmap, Marshal.SizeOf<WinApi.BITMAP>(), out bm) == 0)
            return false;
        width = bm.bmWidth;
        height = Math.Abs(bm.bmHeight);
        // The long cast keeps width*height from overflowing int before the cap is checked.
        if (width <= 0 || height <= 0 || (long)width * height > 1 << 20)
            return false; // 1MP caps the 4MB allocation below
        var info = new WinApi.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<WinApi.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32
        };
        bgra = new byte[width * height * 4];
        var dc = WinApi.GetDC(0);
        try
        {
            // GetDIBits returns the number of scan lines copied; 0 means nothing was read.
            return WinApi.GetDIBits(dc, hBitmap, 0, (uint)height, bgra, ref info, 0) > 0;
        }
        finally
        {
            WinApi.ReleaseDC(0, dc);
        }
    }

    private static byte[] Encode(int w, int h, byte[] bgra, PixelFormat format)
    {
        using var bmp = new Bitmap(w, h, format);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, format);
        try
        {
            // Rows are copied against the bitmap's own Stride, not an assumed w*4 pitch.
            for (var y = 0; y < h; y++)
                Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
