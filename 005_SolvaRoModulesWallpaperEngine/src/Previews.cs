using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bitmap = System.Drawing.Bitmap;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>
/// Makes a catalogue small enough to look at.
///
/// Thumbnails are cut once per width bucket rather than resized live: a 280-pixel card reuses
/// the 320 bucket. They live under thumbs in the data folder, keyed by preview path, stamp
/// and width.
/// </summary>
internal sealed class Previews
{
    // Buckets, not exact CSS widths: what the page asks for keeps drifting with the layout
    // (zoom, column count) and a cache keyed on the exact number rebuilt on every resize.
    private static readonly int[] Widths = [160, 240, 320, 480, 640];

    private readonly string _dir;
    private readonly string _colorFile;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _work = new(2); // thumbnail a projects folder in parallel, not all at once
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by "id|stamp", not width, so whichever bucket is made first supplies the colour.
    /// </summary>
    private readonly Dictionary<string, string> _colors = new(StringComparer.Ordinal);
    private bool _dirty;
    /// <summary>
    /// Thumbnails being made, by cache key. Each entry is removed when its task finishes.
    /// </summary>
    private readonly Dictionary<string, Task<string?>> _making = new(StringComparer.Ordinal);

    public Previews(string dataDir, Action<string> log)
    {
        _dir = Path.Combine(dataDir, "thumbs");
        Directory.CreateDirectory(_dir);
        _colorFile = Path.Combine(dataDir, "colors.json");
        _log = log;
        try { if (File.Exists(_colorFile)) foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_colorFile)) ?? []) _colors[kv.Key] = kv.Value; }
        catch (Exception ex) { log($"colours: {ex.Message}"); }
    }

    /// <summary>The smallest bucket that still looks sharp at this width.</summary>
    public static int Bucket(int width) { foreach (var w in Widths) if (w >= width) return w; return Widths[^1]; }

    /// <summary>The hex colour a thumbnail was averaged to, for the placeholder and the mood tint.
    /// Empty until the thumbnail has been made.</summary>
    public string Color(WeItem item) { lock (_gate) return _colors.TryGetValue(item.Id + "|" + item.Stamp, out var c) ? c : ""; }

    /// <summary>A cached copy of the item's preview at (up to) the given width, or null when it
    /// has none. Makes it on first use.</summary>
    public Task<string?> ThumbAsync(WeItem item, int width)
    {
        if (item.Preview is not { } src) return Task.FromResult<string?>(null);
        width = Bucket(width);
        // The key is the first 20 hex digits of a SHA-1 over path, stamp and bucket. A new stamp
        // or bucket gives a new file name.
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{src}|{item.Stamp}|{width}"))).Substring(0, 20).ToLowerInvariant();
        var file = Path.Combine(_dir, key + ".jpg");
        // Both the file and its colour are needed. A file without a colour is made again so the
        // colour gets recorded.
        if (File.Exists(file) && Color(item).Length > 0) return Task.FromResult<string?>(file);
        lock (_gate)
        {
            // Concurrent requests for one key share a single task instead of each decoding the
            // image.
            if (_making.TryGetValue(key, out var pending)) return pending;
            var fresh = MakeOnceAsync(item, width, file, key);
            // A task that finished synchronously has already run its Remove on this thread, since
            // the lock is re-entrant. Storing it would leave it in the map for good.
            if (!fresh.IsCompleted) _making[key] = fresh; // forgotten once it finishes
            return fresh;
        }
    }

    private async Task<string?> MakeOnceAsync(WeItem item, int width, string file, string key)
    {
        try
        {
            await _work.WaitAsync();
            try
            {
                // Checked again after the wait, because the file and colour may have appeared
                // while this call queued.
                if (File.Exists(file) && Color(item).Length > 0) return file;
                return await Task.Run(() => Make(item, width, file));
            }
            finally { _work.Release(); }
        }
        finally { lock (_gate) _making.Remove(key); }
    }

    private string? Make(WeItem item, int width, string file)
    {
        try
        {
            using var src = Image.FromFile(item.Preview!);
            // Never upscales, and the aspect ratio is kept. For example, a 1920×1080 source at 320
            // gives 320×180, with a height of at least 1.
            var w = Math.Min(width, src.Width);
            var h = Math.Max(1, (int)Math.Round(src.Height * (double)w / src.Width));
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // Mirrored wrapping keeps the resampler from blending empty pixels into the edges.
                using var attr = new System.Drawing.Imaging.ImageAttributes();
                attr.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Width == 0 ? 0 : src.Height, GraphicsUnit.Pixel, attr);
            }
            // The average colour, kept for the card's placeholder.
            lock (_gate) { _colors[item.Id + "|" + item.Stamp] = Average(bmp); _dirty = true; }
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var enc = new EncoderParameters(1);
            enc.Param[0] = new(System.Drawing.Imaging.Encoder.Quality, 82L);
            // Each attempt writes a uniquely named temp file, so no reader ever sees a
            // half-written thumbnail.
            var tmp = file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            bmp.Save(tmp, codec, enc);
            File.Move(tmp, file, overwrite: true);
            return file;
        }
        catch (Exception ex) { _log($"thumbnail of {item.Id}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Makes the smallest thumbnail for every item that has a preview but no colour yet, so
    /// cards can show a flat colour while the image decodes, then saves the colours. True when
    /// any thumbnail was made.
    /// </summary>
    public async Task<bool> FillColorsAsync(IReadOnlyList<WeItem> items, CancellationToken ct)
    {
        var any = false;
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (item.Preview == null || Color(item).Length > 0) continue;
            // Uses the smallest bucket, 160. Items are awaited one by one, so this loop takes one
            // work slot at a time.
            if (await ThumbAsync(item, Widths[0]) != null) any = true;
        }
        // Saved once after the loop. If cancellation throws first, the colours stay dirty in
        // memory until the next save.
        SaveColors();
        return any;
    }

    public void SaveColors()
    {
        lock (_gate)
        {
            // A failed write leaves _dirty set, so the next call tries again.
            if (!_dirty) return;
            try
            {
                var tmp = _colorFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_colors));
                File.Move(tmp, _colorFile, overwrite: true);
                _dirty = false;
            }
            catch (Exception ex) { _log($"colours: {ex.Message}"); }
        }
    }

    private static string Average(Bitmap bmp)
    {
        using var tiny = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // Drawing into 16×16 with bilinear filtering blends a whole region into each pixel.
        using (var g = Graphics.FromImage(tiny)) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(bmp, 0, 0, 16, 16); }
        // One DrawImage averages each output pixel: GetPixel on the 640px original made the
        // card's colour a sample of scattered pixels instead of the image.
        long r = 0, gr = 0, b = 0;
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) { var p = tiny.GetPixel(x, y); r += p.R; gr += p.G; b += p.B; }
        const long n = 256;
        // Each channel's sum over 256 pixels is divided down to 0–255, truncating. For example, a
        // red sum of 32,768 gives 128, written "80".
        return $"#{(r / n):x2}{(gr / n):x2}{(b / n):x2}";
    }
}
