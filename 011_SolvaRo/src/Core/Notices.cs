using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolvaRo.Core;

/// <summary>Notices the hub's site posts for its installs, kept in the Bell's list in
/// settings.json. Nothing is signed, so only cleaned words, one https link and a known
/// kind are taken from each.</summary>
public sealed class Notices
{
    public const string Url = "https://hub.example/api/hub/notices";

    /// <summary>Cap on the Bell's list, so settings.json cannot grow without end.</summary>
    public const int Max = 50;
    /// <summary>Cap on the removed web notices remembered in NoticesGone, so a later check
    /// does not bring them back.</summary>
    private const int MaxGone = 300;
    /// <summary>
    /// Caps both the module names sent and the notices taken from one answer.
    /// </summary>
    private const int MaxRemote = 20;

    private readonly Func<IEnumerable<string>> _modules;
    private System.Threading.Timer? _timer;
    private int _busy;
    /// <summary>The last thing the check failed with, so the log keeps one line while it stays the same.</summary>
    private string _lastError = "";

    public Notices(Func<IEnumerable<string>> enabledModules) { _modules = enabledModules; }

    /// <summary>New ones from the site, raised only when something really arrived.</summary>
    public event Action<IReadOnlyList<Notice>>? Arrived;

    /// <summary>Only an installed copy asks for notices; any other copy only when
    /// SOLVARO_NOTICES_URL is set to a non-empty address.</summary>
    private static string? Endpoint
    {
        get
        {
            if (!Paths.IsInstalled) return Environment.GetEnvironmentVariable("SOLVARO_NOTICES_URL") is { Length: > 0 } dev ? dev : null;
            return Url;
        }
    }

    public void Start()
    {
        if (Endpoint is null) { Log.Write("notices: not an installed copy, off"); return; }
        _timer = new System.Threading.Timer(async _ => await CheckAsync(), null, FirstCheck, Every);
    }

    public void Stop() => _timer?.Dispose();

    /// <summary>Putting one in, newest first, replacing any with the same key or id.</summary>
    public static void Put(HubSettings s, Notice n)
    {
        // A keyed notice also replaces older ones with that key under other ids; inserting at 0
        // lets Trim drop the oldest.
        if (n.Key is { } key) s.Notices.RemoveAll(x => x.Key == key);
        s.Notices.RemoveAll(x => x.Id == n.Id);
        s.Notices.Insert(0, n);
        Trim(s);
    }

    public static void Trim(HubSettings s)
    {
        if (s.Notices.Count > Max) s.Notices.RemoveRange(Max, s.Notices.Count - Max);
    }

    public static void MarkRead(HubSettings s, ICollection<string>? ids)
    {
        foreach (var n in s.Notices) if (ids is null || ids.Contains(n.Id)) n.Read = true;
    }

    /// <summary>Delete one from the list. A deleted web notice is remembered (NoticesGone),
    /// or the next check would bring it back.</summary>
    public static void Remove(HubSettings s, string id)
    {
        // Forget runs before the removal, while the notice and its Source are still at hand.
        foreach (var n in s.Notices.Where(n => n.Id == id)) Forget(s, n);
        s.Notices.RemoveAll(n => n.Id == id);
    }

    public static void Clear(HubSettings s)
    {
        foreach (var n in s.Notices) Forget(s, n);
        s.Notices.Clear();
    }

    private static void Forget(HubSettings s, Notice n)
    {
        // Only web notices can come back from a check, so only they are remembered.
        if (n.Source != "web") return;
        s.NoticesGone.Remove(n.Id);
        // Removing first avoids duplicates; the newest removal goes to the front, so trimming
        // drops the oldest.
        s.NoticesGone.Insert(0, n.Id);
        if (s.NoticesGone.Count > MaxGone) s.NoticesGone.RemoveRange(MaxGone, s.NoticesGone.Count - MaxGone);
    }

    public async Task CheckAsync()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var url = Endpoint;
            if (url is null) return;
            // Only the numeric part of the version goes into the address.
            var send = Regex.Match(HubInfo.Version, @"^\d+(\.\d+){0,3}").Value;
            using var request = new HttpRequestMessage(HttpMethod.Get, url + "?v=" + Uri.EscapeDataString(send));
            request.Headers.TryAddWithoutValidation("User-Agent", "SolvaRo/" + HubInfo.Version);
            // Same short list the news check sends.
            var on = string.Join(",", _modules().Where(m => SafeModule.IsMatch(m)).Distinct().Order().Take(MaxRemote));
            if (on.Length > 0) request.Headers.TryAddWithoutValidation("X-SolvaRo-Modules", on);
            // Which edition this copy is.
            var ed = Edition.Current;
            if (ed is not null) request.Headers.TryAddWithoutValidation("X-SolvaRo-Edition", ed.Stem);
            using var resp = await Http.SendAsync(request);
            // A failed answer leaves the Bell's list as it is.
            if (!resp.IsSuccessStatusCode) { Note($"hub.example answered {(int)resp.StatusCode}"); return; }
            // A top-level array or other non-object also ends in "no notices list".
            var doc = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
            if (doc?["notices"] is not JsonArray list) { Note("no notices list"); return; }
            Merge(list);
            // After a success, the next failure is logged even if it matches the last.
            _lastError = "";
        }
        catch (Exception e)
        {
            // Down or unreachable is the normal case here and says nothing the log needs more than once.
            Note(e is HttpRequestException or TaskCanceledException ? "hub.example could not be reached" : e.Message);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>One line in the log, then only when what went wrong changes.</summary>
    private void Note(string why)
    {
        if (why == _lastError) return;
        _lastError = why;
        Log.Write("notices: " + why);
    }

    private void Merge(JsonArray list)
    {
        var live = new List<(Notice n, bool important)>();
        foreach (var node in list.OfType<JsonObject>())
        {
            var n = Clean(node);
            if (n is null) continue;
            // The first of duplicate ids wins, and only unique accepted notices count towards
            // MaxRemote.
            if (live.All(l => l.n.Id != n.Value.n.Id)) live.Add(n.Value);
            if (live.Count >= MaxRemote) break;
        }
        // Only new notices are announced, and only when news is on or the notice is important.
        var added = new List<Notice>();
        Settings.Update(s =>
        {
            var ids = live.Select(l => l.n.Id).ToHashSet();
            // The web ones the site no longer offers are gone here too.
            s.Notices.RemoveAll(n => n.Source == "web" && !ids.Contains(n.Id));
            // Oldest first, since each Put inserts at the top, leaving the newest first.
            foreach (var (fresh, important) in live.OrderBy(l => l.n.At))
            {
                if (s.Notices.Find(x => x.Id == fresh.Id) is { } old)
                {
                    // Whether it was read stays as it is; the site's words and link are taken over.
                    old.Kind = fresh.Kind; old.Title = fresh.Title; old.Body = fresh.Body;
                    // At and the place in the list stay as they are.
                    old.LinkLabel = fresh.LinkLabel; old.LinkUrl = fresh.LinkUrl; old.Audience = fresh.Audience;
                    continue;
                }
                // Removed here before: not put back.
                if (s.NoticesGone.Contains(fresh.Id)) continue;
                // A skipped one is not remembered, so it can still arrive on a later check once
                // news is on.
                if (important || s.NewsEnabled) { Put(s, fresh); added.Add(fresh); }
            }
        });
        if (added.Count > 0)
        {
            Log.Write($"notices: {added.Count} new from hub.example");
            try { Arrived?.Invoke(added); } catch (Exception e) { Log.Write("notices: " + e.Message); }
        }
    }

    private static (Notice n, bool important)? Clean(JsonObject n)
    {
        var id = Str(n, "id");
        if (!SafeId.IsMatch(id)) return null;
        var title = Text(n, "title", 120);
        var body = Text(n, "text", 1000);
        if (title.Length == 0 && body.Length == 0) return null;
        var kind = Str(n, "kind");
        var link = Str(n, "link");
        // A link over 500 characters or not absolute https is dropped along with its label.
        var okLink = link.Length <= 500 && Uri.TryCreate(link, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;
        return (new Notice
        {
            // The prefix keeps it apart from this machine's own entries.
            Id = "web-" + id,
            Source = "web",
            // An unknown kind is shown as information.
            Kind = Kinds.Contains(kind) ? kind : "info",
            Title = title.Length > 0 ? title : "ZalmeDor",
            Body = body,
            // The site's own timestamp when it has one, otherwise the time it arrived.
            At = DateTimeOffset.TryParse(Str(n, "at"), out var at) ? at.LocalDateTime : DateTime.Now,
            LinkUrl = okLink ? new Uri(link).AbsoluteUri : null,
            LinkLabel = okLink ? Text(n, "linkLabel", 40) is { Length: > 0 } l ? l : "Open" : null,
            Audience = Text(n, "audience", 80) is { Length: > 0 } a ? a : null,
        }, n["important"] is JsonValue v && v.TryGetValue<bool>(out var b) && b);
    }

    private static string Text(JsonObject n, string key, int max)
    {
        // Strips control characters except line feed, so tabs go too: "a\tb" becomes "ab".
        var s = Regex.Replace(Str(n, key), @"[\u0000-\u0009\u000B-\u001F\u007F]", "").Trim();
        // Unlike News.Clip the ellipsis comes on top: 130 characters at 120 become 120 plus "…".
        return s.Length <= max ? s : s[..max].TrimEnd() + "…";
    }

    private static string Str(JsonNode? n, string key)
    {
        try { return n?[key]?.GetValue<string>()?.Trim() ?? ""; } catch { return ""; }
    }

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(30);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Regex SafeId = new("^[A-Za-z0-9_-]{1,64}$");
    private static readonly Regex SafeModule = new("^[a-z0-9][a-z0-9-]{0,31}$");

    // The kinds a notice may have; any other arrives as information.
    private static readonly string[] Kinds = ["info", "update", "warning", "success"];
}
