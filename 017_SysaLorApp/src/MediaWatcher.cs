/*
 * Samples the Windows system media session into an immutable snapshot, a JSON object of
 * capabilities and shuffle/repeat state, and a cover-art data URI, and forwards transport commands
 * to that session. SampleAsync is the driver: it lazily requests and caches the session manager,
 * reads metadata, playback and timeline state, and fetches cover art only when a metadata hash
 * changes or an earlier fetch came back empty. Command uses the same cached manager, so it returns
 * false until a sample has succeeded and after any failed sample. Cover bytes are capped,
 * format-sniffed and, when needed, shrunk to a JPEG before being Base64-encoded.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace SysaLor.App;

/// <summary>Windows global media session (SMTC): current snapshot, cover art and transport commands.</summary>
internal sealed class MediaWatcher
{
    /// <summary>
    /// Requested on the first sample and reused; set back to null whenever a sample throws, which
    /// also disables Command until the next sample succeeds.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    /// <summary>
    /// Hash of the last title/artist/album seen; a change triggers a fresh cover read and resets
    /// the retry counter.
    /// </summary>
    private string _lastThumbKey = "";
    /// <summary>
    /// Counts extra cover reads for the current key, capped at 10 in SampleAsync.
    /// </summary>
    private int _thumbTries;
    private string _lastError = "";
    /// <summary>
    /// Raised from SampleAsync after a key change, even with an empty URI, and after a retry that
    /// finally yields a cover.
    /// </summary>
    public event Action<string, string>? ThumbChanged;   // (thumbKey, dataUri)

    /// <summary>
    /// Position and Duration are seconds; Status is "playing", "paused", "stopped", "idle" or
    /// "none"; App is the raw AUMID; ThumbKey is an uppercase hex MD5 or empty.
    /// </summary>
    public sealed record Snapshot(string Title, string Artist, string Album, string Status, string App, double Position, double Duration, string ThumbKey);

    /// <summary>Reads the session's cover art as a data URI. Unknown formats and covers over 400 KB are
    /// re-encoded as a ≤640 px JPEG; if that fails, an unknown or over-2 MB original is dropped.</summary>
    private static async Task<string> ReadThumb(IRandomAccessStreamReference thumb)
    {
        if (thumb is null) return "";
        try
        {
            using IRandomAccessStreamWithContentType stream = await thumb.OpenReadAsync();
            // Rejects a declared size above MaxCover before reading anything.
            if (stream.Size > (ulong)MaxCover) return "";      // absurd size — don't even try
            byte[] bytes;
            // A declared size of 0 does not mean empty, so that case copies the stream to its end
            // and checks the real length instead.
            if (stream.Size > 0)
            {
                using var reader = new DataReader(stream.GetInputStreamAt(0));
                await reader.LoadAsync((uint)stream.Size);
                bytes = new byte[stream.Size];
                reader.ReadBytes(bytes);
            }
            else
            {
                using var ms = new MemoryStream();
                await stream.GetInputStreamAt(0).AsStreamForRead().CopyToAsync(ms);
                if (ms.Length == 0 || ms.Length > MaxCover) return "";
                bytes = ms.ToArray();
            }
            var mime = Sniff(bytes);
            if (mime is null || bytes.Length > 400_000)        // unknown/huge → re-encode
            {
                var recoded = await Shrink(bytes);
                if (recoded is not null) { bytes = recoded; mime = "image/jpeg"; }
                else if (mime is null || bytes.Length > 2_000_000) return "";
            }
            return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }
        catch { return ""; }
    }

    /// <summary>
    /// 40 MB ceiling on raw cover bytes, applied to the declared size and to the copied length.
    /// </summary>
    private const int MaxCover = 40_000_000;

    private static string? Sniff(byte[] b)
    {
        // The WebP test reads up to index 11, so anything shorter than 12 bytes is reported as
        // unknown.
        if (b.Length < 12) return null;
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
        if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
        if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
        return null;
    }

    /// <summary>Decode + downscale (≤640 px, JPEG q.9) to a few-hundred-KB cover. Returns null when
    /// the codec can't handle the source so the caller can keep the original.</summary>
    private static async Task<byte[]?> Shrink(byte[] bytes)
    {
        try
        {
            using var src = new InMemoryRandomAccessStream();
            // DetachStream keeps src open when the writer is disposed; the Seek that follows
            // rewinds past the written bytes so the decoder starts at the beginning.
            using (DataWriter w = new(src)) { w.WriteBytes(bytes); await w.StoreAsync(); w.DetachStream(); }
            src.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(src);
            const double target = 640;
            // Scale factor for the longer side, never above 1: 1280×720 gives s = 640/1280 = 0.5,
            // so 640×360; a 300×300 cover gives min(1, 2.13) = 1 and is not enlarged.
            double s = Math.Min(1.0, target / Math.Max(1, Math.Max(decoder.PixelWidth, decoder.PixelHeight)));
            BitmapTransform tr = new()
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * s)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * s)),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            // Alpha is ignored because JPEG has none, and EXIF orientation is applied while
            // decoding so the re-encoded image comes out upright.
            using var sw = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, tr,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            using var dst = new InMemoryRandomAccessStream();
            BitmapPropertySet props = new() { ["ImageQuality"] = new BitmapTypedValue(0.9, PropertyType.Single) };
            var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, dst, props);
            enc.SetSoftwareBitmap(sw);
            await enc.FlushAsync();
            // The encoded JPEG is read back in full from the start of dst.
            byte[] outBytes = new byte[dst.Size];
            using var r = new DataReader(dst.GetInputStreamAt(0));
            await r.LoadAsync((uint)dst.Size);
            r.ReadBytes(outBytes);
            return outBytes;
        }
        catch { return null; }
    }

    // ── current snapshot ──
    private static readonly Dictionary<string, string> KnownApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["spotify"] = "Spotify", ["chrome"] = "Chrome", ["msedge"] = "Edge", ["firefox"] = "Firefox", ["opera"] = "Opera", ["brave"] = "Brave",
        ["vlc"] = "VLC", ["zunemusic"] = "Media Player", ["applemusic"] = "Apple Music", ["itunes"] = "iTunes", ["foobar2000"] = "foobar2000",
        ["musicbee"] = "MusicBee", ["aimp"] = "AIMP", ["tidal"] = "TIDAL", ["deezer"] = "Deezer", ["amazonmusic"] = "Amazon Music", ["discord"] = "Discord",
    };

    /// <summary>SMTC AUMID ⇒ display name, e.g. <c>SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify</c> ⇒ Spotify; package ids ⇒ exe name, Title-Cased.</summary>
    private static string AppName(string aumid)
    {
        // Known names win through a case-insensitive substring match anywhere in the id; otherwise
        // the id is trimmed in steps, e.g. "Vendor.Tunes_abc123!App" → "Vendor.Tunes_abc123" →
        // "Vendor.Tunes" → "Tunes".
        if (aumid.Length == 0) return "";
        foreach (var kv in KnownApps)
            if (aumid.Contains(kv.Key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        string exe = aumid.Split('!')[0];
        exe = Path.GetFileName(exe);
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = exe[..^4];
        exe = exe.Split('_')[0];                                    // drop package hash
        if (exe.Contains('.')) exe = exe[(exe.LastIndexOf('.') + 1)..];
        // A bare hex run such as "0123456789ab" yields no name rather than a meaningless one.
        if (exe.Length >= 12 && exe.All(Uri.IsHexDigit)) return "";  // an opaque hash, not a name
        return exe.Length > 0 ? char.ToUpperInvariant(exe[0]) + exe[1..] : "";
    }
    /// <summary>
    /// Starts in the same state SampleAsync sets when no session exists.
    /// </summary>
    public Snapshot Current { get; private set; } = new("", "", "", "none", "", 0, 0, "");
    public string ThumbDataUri { get; private set; } = "";
    /// <summary>Richer state: appName, shuffle, repeat, can{prev,next,play,shuffle,repeat,seek,stop}.</summary>
    public JsonObject Extra { get; private set; } = new();

    /// <summary>Refresh <see cref="Current"/>/<see cref="Extra"/>/<see cref="ThumbDataUri"/> from the system media session. Safe to call from an interval.</summary>
    public async Task SampleAsync()
    {
        try
        {
            // WinRT is Windows' own; elsewhere a failed start of its runtime ends the process later.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("media sessions need Windows.");
            // Requested only while no manager is cached.
            _mgr ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var s = _mgr.GetCurrentSession();
            // Without a session, Current and Extra are reset while ThumbDataUri and the last key
            // stay as they were.
            if (s is null) { Current = new("", "", "", "none", "", 0, 0, ""); Extra = new(); return; }
            var p = await s.TryGetMediaPropertiesAsync();
            var info = s.GetPlaybackInfo();
            var tl = s.GetTimelineProperties();
            // Any status other than playing, paused or stopped, such as opening or changing, is
            // reported as "idle".
            string status = info.PlaybackStatus switch
            {
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => "playing",
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => "paused",
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => "stopped",
                _ => "idle",
            };
            var hideKey = $"{p.Title}\u0001{p.Artist}\u0001{p.AlbumTitle}";
            // Both separators are always present, so the key is empty unless the three fields hold
            // at least two characters in total; a lone title "A" gives length 3 and no key.
            var key = hideKey.Length > 3 ? Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(hideKey))) : "";
            double pos = tl.Position.TotalSeconds, dur = tl.EndTime.TotalSeconds;
            // The timeline's position is only valid as of LastUpdatedTime, so while playing it is
            // advanced by the time since then; timestamps at or before year 2000, such as an unset
            // default, are skipped.
            if (status == "playing" && tl.LastUpdatedTime.Year > 2000)
            {
                // Elapsed wall time scaled by playback rate: 30 s reported 4 s ago at rate 1.5
                // gives 30 + 6 = 36 s, then capped at the duration when one is known.
                var elapsed = (DateTimeOffset.Now - tl.LastUpdatedTime).TotalSeconds * (info.PlaybackRate is > 0 ? info.PlaybackRate.Value : 1);
                if (elapsed > 0 && elapsed < 6 * 3600) pos += elapsed;
                if (dur > 0) pos = Math.Min(pos, dur);
            }
            Current = new(p.Title ?? "", p.Artist ?? "", p.AlbumTitle ?? "", status, s.SourceAppUserModelId ?? "", pos, dur, key);
            var c = info.Controls;
            // "seek" is offered only when the duration is positive, so the control matches a
            // usable timeline.
            Extra = new JsonObject
            {
                ["appName"] = AppName(s.SourceAppUserModelId ?? ""),
                ["shuffle"] = info.IsShuffleActive ?? false,
                ["repeat"] = info.AutoRepeatMode switch { MediaPlaybackAutoRepeatMode.Track => "track", MediaPlaybackAutoRepeatMode.List => "list", _ => "none" },
                ["can"] = new JsonObject
                {
                    ["prev"] = c.IsPreviousEnabled, ["next"] = c.IsNextEnabled,
                    ["play"] = c.IsPlayPauseToggleEnabled || c.IsPlayEnabled || c.IsPauseEnabled,
                    ["shuffle"] = c.IsShuffleEnabled, ["repeat"] = c.IsRepeatEnabled,
                    ["seek"] = c.IsPlaybackPositionEnabled && dur > 0, ["stop"] = c.IsStopEnabled,
                },
            };
            // The counter resets here, so each new track gets its own 10 retries.
            if (key != _lastThumbKey)
            {
                _lastThumbKey = key;
                _thumbTries = 0;
                ThumbDataUri = await ReadThumb(p.Thumbnail);
                ThumbChanged?.Invoke(key, ThumbDataUri);
            }
            else if (ThumbDataUri.Length == 0 && key.Length > 0 && ++_thumbTries <= 10)
            {
                // Thumbnail was slow last time — retry until we get one (or give up).
                var t = await ReadThumb(p.Thumbnail);
                // Only a non-empty result replaces the URI and raises the event, so a failed retry
                // leaves the UI untouched.
                if (t.Length > 0) { ThumbDataUri = t; ThumbChanged?.Invoke(key, t); }
            }
        }
        catch (Exception e)
        {
            // A failure is logged when it differs from the last one, so a missing media service is one
            // line, not one a second. Any failure drops the manager, so the next sample requests a
            // fresh one.
            if (e.Message != _lastError) Log.Write("media: " + e.Message);
            _lastError = e.Message;
            _mgr = null;
        }
    }

    /// <summary>Transport command: play / pause / toggle / stop / next / prev / seek (+ shuffle / repeat).</summary>
    public async Task<bool> Command(string cmd, double arg = 0)
    {
        try
        {
            // Null until SampleAsync has succeeded at least once and again after any failed
            // sample, in which case nothing is sent.
            var s = _mgr?.GetCurrentSession();
            if (s is null) return false;
            // Current shuffle and repeat state is read here so those commands can flip or advance
            // it.
            var info = s.GetPlaybackInfo();
            // Repeat cycles none → list → track → none; seek clamps negative seconds to 0 and
            // converts to 100 ns ticks, so 2.5 s becomes 25,000,000.
            return cmd switch
            {
                "toggle" => await s.TryTogglePlayPauseAsync(),
                "play" => await s.TryPlayAsync(),
                "pause" => await s.TryPauseAsync(),
                "stop" => await s.TryStopAsync(),
                "next" => await s.TrySkipNextAsync(),
                "prev" => await s.TrySkipPreviousAsync(),
                "shuffle" => await s.TryChangeShuffleActiveAsync(!(info.IsShuffleActive ?? false)),
                "repeat" => await s.TryChangeAutoRepeatModeAsync(info.AutoRepeatMode switch
                {
                    MediaPlaybackAutoRepeatMode.None => MediaPlaybackAutoRepeatMode.List,
                    MediaPlaybackAutoRepeatMode.List => MediaPlaybackAutoRepeatMode.Track,
                    _ => MediaPlaybackAutoRepeatMode.None,
                }),
                "seek" => await s.TryChangePlaybackPositionAsync((long)(TimeSpan.FromSeconds(Math.Max(0, arg)).Ticks)),
                _ => false,
            };
        }
        catch { return false; }
    }
}
