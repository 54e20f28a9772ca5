using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolvaRo.Core;

/// <summary>Signed fixes, tips and changes from the hub's site: shown as bubbles and collected in the Bell.</summary>
public sealed class News
{
    public const string Url = "https://hub.example/api/hub/news";
    public const string GoUrl = "https://hub.example/api/hub/go/";

    private readonly Func<IEnumerable<string>> _modules;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 1 while a check runs; the atomic swap in CheckAsync keeps timer ticks and manual calls from
    /// overlapping.
    /// </summary>
    private int _busy;

    public News(Func<IEnumerable<string>> enabledModules) { _modules = enabledModules; }

    /// <summary>One that was actually announced (so, it passed everything below); the
    /// window decides whether it is a bubble to pop or only an entry for the Bell.</summary>
    public event Action<NewsItem>? Arrived;

    /// <summary>Only an installed copy asks for news; any other copy only when
    /// SOLVARO_NEWS_URL is set to a non-empty address.</summary>
    private static string? Endpoint
    {
        get
        {
            if (!Paths.IsInstalled) return Environment.GetEnvironmentVariable("SOLVARO_NEWS_URL") is { Length: > 0 } dev ? dev : null;
            return Url;
        }
    }

    public void Start()
    {
        if (Endpoint is null) { Log.Write("news: not an installed copy, off"); return; }
        // First check a minute after Start, then every three hours.
        _timer = new System.Threading.Timer(async _ => await CheckAsync(), null, FirstCheck, Every);
    }
    public void Stop() => _timer?.Dispose();

    /// <summary>This machine's random id, made once and kept (Settings.InstallId).</summary>
    public static string InstallId()
    {
        var id = Settings.Current.InstallId;
        // Only exactly 32 hex digits is kept; a Guid in "N" format is that, so a new id passes
        // next time.
        if (id is { Length: 32 } && id.All(Uri.IsHexDigit)) return id;
        id = Guid.NewGuid().ToString("N");
        Settings.Update(s => s.InstallId = id!);
        return id;
    }

    public async Task CheckAsync()
    {
        // A returned 1 means another check runs; returning before the try leaves its flag for it
        // to clear.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var url = Endpoint;
            if (url is null) return;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", "SolvaRo/" + HubInfo.Version);
            request.Headers.TryAddWithoutValidation("X-SolvaRo-Install", InstallId());
            // Only short module names that pass SafeId are sent.
            var on = string.Join(",", _modules().Where(m => SafeId.IsMatch(m)).Distinct().Order().Take(20));
            if (on.Length > 0) request.Headers.TryAddWithoutValidation("X-SolvaRo-Modules", on);
            // Which edition this copy is.
            var edition = Edition.Current;
            if (edition is not null) request.Headers.TryAddWithoutValidation("X-SolvaRo-Edition", edition.Stem);
            using var resp = await Http.SendAsync(request);
            // 204 means nothing to show; other failures throw below and are only logged.
            if (resp.StatusCode == HttpStatusCode.NoContent) return;
            resp.EnsureSuccessStatusCode();
            var items = Verify(await resp.Content.ReadAsStringAsync());
            var on2 = _modules().ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items.Where(i => Due(i, on2)))
            {
                // Remembered as seen, so an item that stays online is not announced again on the next check.
                Settings.Update(s =>
                {
                    s.NewsSeen.Add(item.Id);
                    // New ids go on the end, so at 305 entries the oldest 5 are dropped.
                    if (s.NewsSeen.Count > 300) s.NewsSeen.RemoveRange(0, s.NewsSeen.Count - 300);
                    Notices.Put(s, new Notice
                    {
                        Id = item.NoticeId, Kind = item.Kind, Title = item.Title, Body = item.Body,
                        // The link's caption only goes along when there is a link.
                        LinkLabel = item.Link is null ? null : item.Label, LinkUrl = item.Link,
                    });
                });
                Log.Write("news: showing " + item.Id);
                // It is already saved as seen, so a failing handler neither brings it back nor
                // stops the next items.
                try { Arrived?.Invoke(item); } catch (Exception e) { Log.Write("news: " + e.Message); }
            }
        }
        catch (Exception e) { Log.Write("news: " + e.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Whether an item is shown on this machine now.</summary>
    /// <returns>false when it was seen already, is news while news is off, is outside its
    ///          dates or versions, or is about modules that are not on.</returns>
    private static bool Due(NewsItem item, HashSet<string> modulesOn)
    {
        var s = Settings.Current;
        if (s.NewsSeen.Contains(item.Id)) return false;
        // A notice is shown whether or not news is on.
        if (item.Kind == "news" && !s.NewsEnabled) return false;
        var now = DateTimeOffset.UtcNow;
        // Both bounds are inclusive.
        if (item.From is { } from && now < from) return false;
        if (item.Until is { } until && now > until) return false;
        var v = NumericVersion(HubInfo.Version);
        // System.Version counts a missing part as lower: 1.4 is below a MinVersion of 1.4.0.
        if (item.MinVersion is { } min && v < min) return false;
        if (item.MaxVersion is { } max && v > max) return false;
        // An item about certain modules is only shown where one of them is on.
        if (item.Modules.Count > 0 && !item.Modules.Any(modulesOn.Contains)) return false;
        return true;
    }

    private static Version NumericVersion(string v)
    {
        // 1.0 vs 1.0.0-rc.1: compare only the numbers. If it still is not valid, it is old.
        return Version.TryParse(Regex.Match(v, @"^\d+(\.\d+){1,3}").Value, out var r) ? r : new Version(0, 0);
    }

    /// <summary>
    /// Checks the signature on the feed's payload and reads its items, dropping any
    /// without a valid id or a title.
    /// </summary>
    public static List<NewsItem> Verify(string json)
    {
        var root = JsonNode.Parse(json) ?? throw new InvalidDataException("Empty news.");
        // A missing field decodes to an empty array and still meets the signature check;
        // non-base64 text throws FormatException, logged by CheckAsync.
        var payload = Convert.FromBase64String(root["payload"]?.GetValue<string>() ?? "");
        var sig = Convert.FromBase64String(root["sig"]?.GetValue<string>() ?? "");
        if (!Updater.SignedByZalmeDor(payload, sig))
            throw new InvalidDataException("The news is not signed by ZalmeDor; ignoring it.");

        var doc = JsonNode.Parse(payload) ?? throw new InvalidDataException("Empty news.");
        if (doc["type"]?.GetValue<string>() != "news" || doc["app"]?.GetValue<string>() != "ZalmeDor.Hub")
            throw new InvalidDataException("The news is for another app.");

        var outp = new List<NewsItem>();
        foreach (var n in doc["items"] as JsonArray ?? new JsonArray())
        {
            var id = Str(n, "id");
            var title = Clip(Str(n, "title"), 63);
            if (!SafeNewsId.IsMatch(id) || title.Length == 0) continue;
            var link = Str(n, "url");
            outp.Add(new NewsItem
            {
                Id = id,
                Kind = Str(n, "kind") == "notice" ? "notice" : "news",
                Title = title,
                Body = Clip(Str(n, "body"), 600),
                Label = Clip(Str(n, "label") is { Length: > 0 } lbl ? lbl : "Learn more", 32),
                // Through the feed's own address for the item. Only when the item names a
                // real https address; anything else gets no link at all.
                Link = link is { Length: > 0 } lnk && Uri.TryCreate(lnk, UriKind.Absolute, out var u) && u.Scheme == "https" ? GoUrl + Uri.EscapeDataString(id) : null,
                Modules = (n?["modules"] as JsonArray ?? new JsonArray()).Select(m => m?.GetValue<string>() ?? "").Where(m => SafeId.IsMatch(m)).ToList(),
                MinVersion = Version.TryParse(Str(n, "minVersion"), out var a) ? a : null,
                MaxVersion = Version.TryParse(Str(n, "maxVersion"), out var b) ? b : null,
                From = DateTimeOffset.TryParse(Str(n, "from"), out var f) ? f : null,
                Until = DateTimeOffset.TryParse(Str(n, "until"), out var c) ? c : null,
            });
        }
        return outp;
    }

    private static string Str(JsonNode? n, string key)
    {
        try { return n?[key]?.GetValue<string>()?.Trim() ?? ""; } catch { return ""; }
    }

    private static string Clip(string s, int max)
    {
        // At most max characters: a 70-character title at 63 becomes 62 characters plus "…".
        return s.Length > max ? s[..(max - 1)].TrimEnd() + "…" : s;
    }

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Every = TimeSpan.FromHours(3);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Regex SafeId = new("^[a-z0-9][a-z0-9-]{0,31}$");
    private static readonly Regex SafeNewsId = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");
}

public sealed class NewsItem
{
    /// <summary>Stable, per item: it is the key that keeps a line read.</summary>
    public required string Id { get; init; }
    /// <summary>
    /// The prefix keeps these apart from "web-" ones in the shared list; Put replaces an entry with
    /// the same id.
    /// </summary>
    public string NoticeId => "news-" + Id;
    /// <summary>news pops up as a bubble; a notice is shown even when news is off.</summary>
    public string Kind { get; init; } = "news";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>The button's text. Only shown when Link is set.</summary>
    public string Label { get; init; } = "Learn more";
    public string? Link { get; init; }
    public List<string> Modules { get; init; } = [];
    public Version? MinVersion { get; init; }
    public Version? MaxVersion { get; init; }
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? Until { get; init; }
}
