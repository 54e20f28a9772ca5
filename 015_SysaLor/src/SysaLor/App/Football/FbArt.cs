using System.Text.Json.Nodes;

namespace SysaLor.App.Football;

// ─────────────────────────────────────────────────────────────
//  Local overlay of team/league badges: the feed is the badge source.
//  A badge downloads once from the provider CDN and every later open is
//  a local file.
// ──────────────────────────────────────────────────────────────
public sealed class FbArt
{
    private readonly string _dir;
    private readonly FbCache _cache;
    /// <summary>
    /// At most three badge downloads run at once.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _gate = new(3);    // bounds the CDN fetches

    public FbArt(string dir, FbCache cache)
    {
        _dir = dir;
        _cache = cache;
    }

    /// <summary>Ensure the badge is on disk — a first fetch from the provider
    /// CDN, a refresh when the copy is 30+ days old — and return its path,
    /// or null when the feed has no source for it. A failed refresh keeps
    /// the old file: a stale badge beats a broken picture.</summary>
    public async Task<string?> File(string kind, string id)
    {
        var src = FeedProvider.PicSource(kind, id);
        if (src == null)
            return null;
        var file = System.IO.Path.Combine(_dir, kind + "-" + id + ".png");
        var fi = new FileInfo(file);
        // A zero-length file counts as missing.
        var have = fi.Exists && fi.Length > 0;
        try
        {
            if (have && DateTime.UtcNow - fi.LastWriteTimeUtc < TimeSpan.FromDays(30))
                return file;
            // A badge the feed did not hand us never dials the CDN; an
            // existing copy is kept as it is.
            if (!FeedProvider.IsKnown(kind, id))
                return have ? file : null;
            await _gate.WaitAsync();
            try
            {
                // Checks again after the wait, so queued callers for the same badge do not
                // download it again.
                fi.Refresh();
                if (fi.Exists && fi.Length > 0 && DateTime.UtcNow - fi.LastWriteTimeUtc < TimeSpan.FromDays(30))
                    return file;     // another task fetched it while we queued
                using var r = await _cache.Http.GetAsync(_cache.At(src));
                if (!r.IsSuccessStatusCode)
                    return have ? file : null;
                var b = await r.Content.ReadAsByteArrayAsync();
                // Accepts 8 bytes to 2,000,000 bytes whose first two bytes match the PNG
                // signature.
                if (b.Length < 8 || b.Length > 2_000_000 || b[0] != 0x89 || b[1] != (byte)'P')
                    return have ? file : null;    // not a PNG — keep the old one
                System.IO.Directory.CreateDirectory(_dir);
                // Writes to a temporary file and then moves it over, so readers never see a partly
                // written badge.
                var tmp = file + ".tmp";
                await System.IO.File.WriteAllBytesAsync(tmp, b);
                System.IO.File.Move(tmp, file, overwrite: true);
                return file;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception e)
        {
            _cache.Log?.Invoke($"Football: crest {kind}/{id}: {e.Message}");
            // On any error, an existing file is still returned, even a stale one.
            return System.IO.File.Exists(file) ? file : null;
        }
    }
}
