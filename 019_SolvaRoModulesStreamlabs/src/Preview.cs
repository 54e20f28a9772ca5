using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SolvaRo.Modules.Streamlabs;

/// <summary>
/// The live picture: a Streamlabs projector window, grabbed to JPEG.
///
/// PrintWindow with PW_RENDERFULLCONTENT asks the window to draw itself, so one behind other
/// windows is still grabbed; a minimized one has nothing to draw. Windows only.
/// </summary>
internal sealed class Preview : IDisposable
{
    /// <summary>A projector window of Streamlabs'; the size is its client area.</summary>
    public sealed record Projector(nint Window, int Width, int Height, bool Minimized);

    /// <summary>PW_RENDERFULLCONTENT came with Windows 8.1.</summary>
    public static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(6, 3);

    private readonly Action<string> _log;
    /// <summary>One grab at a time; widgets pulling together wait for each other.</summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    private long _grabbedAt = long.MinValue / 2;
    private bool _disposed;

    public Preview(Action<string> log) => _log = log;

    /// <summary>A widget has pulled a frame in the last five seconds.</summary>
    public bool Capturing => Environment.TickCount64 - Interlocked.Read(ref _grabbedAt) < 5000;

    /// <summary>Un-minimizes the window and brings it forward.</summary>
    public static void Restore(nint window)
    {
        if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
        SetForegroundWindow(window);
    }

    /// <summary>The visible top-level windows of these processes.</summary>
    public static HashSet<nint> TopWindows(HashSet<int> pids)
    {
        var found = new HashSet<nint>();
        if (pids.Count == 0) return found;
        EnumWindows((hwnd, _) =>
        {
            // A minimized window is still visible; a hidden one is not a window anyone sees.
            if (IsWindowVisible(hwnd) && GetWindowThreadProcessId(hwnd, out var pid) != 0 && pids.Contains((int)pid)) found.Add(hwnd);
            return true;
        }, 0);
        return found;
    }

    /// <summary>The projector among the processes' windows, <paramref name="preferred"/> while it
    /// still is one. A projector is told apart from Streamlabs' other windows by its title.</summary>
    public static Projector? Find(HashSet<int> pids, nint preferred)
    {
        Projector? first = null;
        foreach (var hwnd in TopWindows(pids))
        {
            if (!IsProjector(hwnd)) continue;
            var p = Describe(hwnd);
            if (hwnd == preferred) return p;
            first ??= p;
        }
        return first;
    }

    private static bool IsProjector(nint hwnd)
    {
        var title = new char[256];
        var n = GetWindowTextW(hwnd, title, title.Length);
        return n > 0 && new string(title, 0, n).Contains("Projector", StringComparison.OrdinalIgnoreCase);
    }

    private static Projector Describe(nint hwnd)
    {
        GetClientRect(hwnd, out var r);
        return new Projector(hwnd, r.Right - r.Left, r.Bottom - r.Top, IsIconic(hwnd));
    }

    /// <summary>A JPEG of the projector fitted inside maxWidth × maxHeight, never enlarged, or null
    /// when there is nothing to grab. With a canvas aspect (width / height) the grab is cut to it,
    /// so a window of another shape loses its letterbox bars. Quality 0 low, 1 normal, 2 high.</summary>
    public async Task<byte[]?> JpegAsync(Projector p, int maxWidth, int maxHeight, int quality, double aspect)
    {
        if (_disposed || !Supported) return null;
        await _one.WaitAsync();
        try
        {
            var jpeg = await Task.Run(() => Grab(p.Window, maxWidth, maxHeight, quality, aspect));
            if (jpeg is not null) Interlocked.Exchange(ref _grabbedAt, Environment.TickCount64);
            return jpeg;
        }
        finally { _one.Release(); }
    }

    private byte[]? Grab(nint hwnd, int maxWidth, int maxHeight, int quality, double aspect)
    {
        try
        {
            // Read again: the window may have been resized or minimized since it was found.
            if (IsIconic(hwnd) || !GetClientRect(hwnd, out var r)) return null;
            int w = r.Right - r.Left, h = r.Bottom - r.Top;
            if (w < 2 || h < 2) return null;
            using var full = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(full))
            {
                var hdc = g.GetHdc();
                try { if (!PrintWindow(hwnd, hdc, PW_CLIENTONLY | PW_RENDERFULLCONTENT)) return null; }
                finally { g.ReleaseHdc(hdc); }
            }
            // The centred part of the canvas's shape: bars above and below, or left and right, are cut.
            var src = new Rectangle(0, 0, w, h);
            if (aspect > 0)
            {
                if (w > h * aspect) { var cw = (int)Math.Round(h * aspect); src = new Rectangle((w - cw) / 2, 0, cw, h); }
                else { var ch = (int)Math.Round(w / aspect); src = new Rectangle(0, (h - ch) / 2, w, ch); }
            }
            var k = Math.Min(1.0, Math.Min(maxWidth / (double)src.Width, maxHeight / (double)src.Height));
            int ow = Math.Max(1, (int)Math.Round(src.Width * k)), oh = Math.Max(1, (int)Math.Round(src.Height * k));
            using var fitted = new Bitmap(ow, oh, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(fitted))
            {
                // Low quality costs the least CPU; the others scale smoothly.
                g.InterpolationMode = quality == 0 ? System.Drawing.Drawing2D.InterpolationMode.Bilinear : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(full, new Rectangle(0, 0, ow, oh), src, GraphicsUnit.Pixel);
            }
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var enc = new EncoderParameters(1);
            enc.Param[0] = new EncoderParameter(Encoder.Quality, quality == 0 ? 60L : quality == 2 ? 92L : 80L);
            using var ms = new MemoryStream();
            fitted.Save(ms, codec, enc);
            return ms.ToArray();
        }
        catch (Exception e)
        {
            _log($"preview: {e.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        _disposed = true;
    }

    private const int SW_RESTORE = 9;
    private const uint PW_CLIENTONLY = 1, PW_RENDERFULLCONTENT = 2;

    private delegate bool EnumWindowsProc(nint hwnd, nint data);
    private struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, char[] text, int max);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
}
