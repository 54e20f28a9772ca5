/*
 * Fetches up to five https iCal feeds concurrently, parses each into events inside a time window,
 * and returns them as JSON with errors listed per calendar. Handle drives the flow: it reads urls
 * and hours, runs Fetch once per URL, passes each body to IcsParser, prunes the cache, then sorts
 * and caps the events. Fetch and Prune share a cache of good bodies and recent failures, keyed by
 * absolute URI and guarded by Gate. Private destinations are refused in three places: the URL
 * itself, a DNS check before each hop, and the socket connect callback on direct connections.
 * Handle returns ok true on every path and reports problems only inside the payload.
 */
using System.Text.Json.Nodes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SysaLor.App;

static class IslandCalendar
{
    /// <summary>Five min is fine: this answer is the same whoever asks.</summary>
    static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Within this time of FailedAt, a URL with no good body repeats its stored failure instead of
    /// being requested again.
    /// </summary>
    static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A single shared client lets connections be pooled and sends every request through
    /// ConnectChecked.
    /// </summary>
    static readonly HttpClient Http = MakeClient();

    static HttpClient MakeClient()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            // The addresses checked are the addresses connected to.
            ConnectCallback = ConnectChecked,
            // Redirects are followed by hand in Fetch, so every hop is checked; cookies stay out of
            // the shared host identity.
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        // This per-request timeout sits beside Fetch's 15-second token; either one ends a slow
        // fetch, which is then reported as Timed out.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SysaLor/1 (calendar)");
        client.DefaultRequestHeaders.Accept.ParseAdd("text/calendar, text/plain, */*");
        return client;
    }

    /// <summary>
    /// The host is resolved here and the socket connects to exactly those addresses, so the
    /// addresses that pass the check are the ones used.
    /// </summary>
    static async ValueTask<Stream> ConnectChecked(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var ep = ctx.DnsEndPoint;
        var addrs = await Dns.GetHostAddressesAsync(ep.Host, ct);
        // Through a proxy the endpoint is the proxy, which its CONNECT request names, not the calendar host.
        bool direct = ctx.InitialRequestMessage.Method != HttpMethod.Connect && string.Equals(ep.Host, ctx.InitialRequestMessage.RequestUri?.Host, StringComparison.OrdinalIgnoreCase);
        // On a direct connection, a single private address among the results rejects the host,
        // even if the others are public.
        if (direct && addrs.Any(IsPrivate)) throw new HttpRequestException("Private address.");
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addrs, ep.Port, ct);
            // The stream owns the socket and closes it when disposed; the catch disposes the
            // socket only when the connect fails or is cancelled.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>
    /// Guards Cache and the Entry objects in it, because Fetch runs concurrently for each URL under
    /// Task.WhenAll.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keys are Uri.AbsoluteUri, so the webcal and https spellings of one address share an entry.
    /// </summary>
    static readonly Dictionary<string, Entry> Cache = new();
    const int MaxUrls = 5;
    /// <summary>
    /// Applied after sorting, so the earliest 60 events in the window are kept.
    /// </summary>
    const int MaxEvents = 60;
    /// <summary>
    /// 5 MiB; it caps both the declared Content-Length and the bytes actually read.
    /// </summary>
    const int MaxBytes = 5 * 1024 * 1024;

    /// <summary>
    /// A non-null Body with At marks a good fetch, and a null Body with FailedAt and Failure marks
    /// a failure; a good entry that fails later keeps its Body.
    /// </summary>
    sealed class Entry
    {
        public DateTime At;
        public string? Body;
        public DateTime FailedAt;
        public string Failure = "";
    }

    public static async Task<(bool ok, string err, JsonObject payload)> Handle(JsonObject msg)
    {
        try
        {
            // A URL beyond the fifth is ignored, and a non-string item becomes "", so each URL
            // keeps its position as its cal index.
            var urls = (msg["urls"] as JsonArray)?.Take(MaxUrls)
                .Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s.Trim() : "")
                .ToList() ?? new List<string>();

            double hours = 36;
            if (msg["hours"] is JsonValue hv && hv.TryGetValue<double>(out var h)) hours = h;
            // The default is 36 hours, and any number is clamped to 1 to 336; for example, 500
            // becomes 336.
            hours = Math.Clamp(hours, 1, 336);

            var now = DateTime.UtcNow;
            long nowMs = new DateTimeOffset(now).ToUnixTimeMilliseconds();
            // Starting five minutes back keeps an event that has just begun in the list.
            long winStart = nowMs - 300_000;   // a few minutes back
            // For example, 36 hours gives winEnd = nowMs + 129,600,000.
            long winEnd = nowMs + (long)(hours * 3_600_000);

            // WhenAll keeps input order, so fetched[cal] belongs to urls[cal].
            var fetched = await Task.WhenAll(urls.Select((u, i) => Fetch(i, u)));

            var events = new List<IcsEvent>();
            var errors = new JsonArray();
            for (int cal = 0; cal < fetched.Length; cal++)
            {
                var (body, fail) = fetched[cal];
                // A calendar can report an error and still give a body when its cached body is
                // served after a failed refresh.
                if (fail.Length > 0) errors.Add(new JsonObject { ["cal"] = cal, ["message"] = fail });
                if (body is null) continue;
                // Parse errors are caught per calendar, so one bad feed leaves the others' events
                // in place.
                try { events.AddRange(IcsParser.Parse(body, winStart, winEnd, TimeZoneInfo.Local, cal)); }
                catch (Exception ex) { Log.Write("island calendar: parse failed (" + ex.GetType().Name + ")"); errors.Add(new JsonObject { ["cal"] = cal, ["message"] = "Could not read this calendar." }); }
            }

            // Pruning after the fetches keeps the entries just written for the current URLs.
            Prune(urls);

            var arr = new JsonArray();
            // The overlap test drops events that lie wholly outside the window; for example, an
            // event that ends exactly at winStart is excluded.
            foreach (var e in events
                .Where(e => e.End > winStart && e.Start < winEnd)
                .OrderBy(e => e.Start).ThenBy(e => e.Cal).Take(MaxEvents))
            {
                arr.Add(new JsonObject
                {
                    ["id"] = e.Id, ["title"] = e.Title, ["start"] = e.Start, ["end"] = e.End,
                    ["allDay"] = e.AllDay, ["location"] = e.Location, ["join"] = e.Join, ["cal"] = e.Cal,
                });
            }

            // checkedAt is the time taken before fetching, not after.
            return (true, "", new JsonObject { ["checkedAt"] = nowMs, ["events"] = arr, ["errors"] = errors });
        }
        catch (Exception ex)
        {
            Log.Write("island calendar: " + ex.GetType().Name);
            // Deliberately generic: ex can name the URL and the proxy, and this host's log
            // is the user's file.
            return (true, "", new JsonObject
            {
                ["checkedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["events"] = new JsonArray(),
                ["errors"] = new JsonArray(new JsonObject { ["cal"] = 0, ["message"] = "Calendar check failed." }),
            });
        }
    }

    /// <summary>
    /// One calendar. Cached even when it fails: a failure is held only for a minute before it is
    /// tried again, and a calendar that was read before keeps its last good body meanwhile.
    /// </summary>
    /// <remarks>
    /// HttpClient writes every failure's destination into its exception's Message, to Data, and
    /// as inner exceptions, down to a SocketException carrying the IP. Keep only what occurred and
    /// what it meant: that is what a user needs, and it is everything the file should hold.
    /// </remarks>
    static async Task<(string? body, string error)> Fetch(int cal, string raw)
    {
        // An empty entry, including a non-string item from Handle, gives no body and no error.
        if (raw.Length == 0) return (null, "");
        // An invalid URL fails without being cached.
        if (!TryUrl(raw, out Uri uri, out var badUrl)) return (null, badUrl);
        var host = uri.Host;
        var key = uri.AbsoluteUri;

        Entry? e;
        lock (Gate) Cache.TryGetValue(key, out e);
        var now = DateTime.UtcNow;
        // A good body younger than five minutes is returned without a request.
        if (e?.Body is not null && now - e.At < CacheFor) return (e.Body, "");
        // A stale good body falls through to a refetch, since this branch needs a null Body.
        if (e is not null && e.Body is null && now - e.FailedAt < RetryAfterFailure)
            return (null, host + ": " + e.Failure);

        string fl;
        try
        {
            // This checks only the first host; later hops are checked inside the loop.
            if (await IsPrivateHost(host)) return (null, host + ": private addresses are not allowed.");
            // One 15-second budget covers every hop and the body read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            HttpResponseMessage? resp = null;
            Uri hop = uri;
            // The loop allows six requests, the original and five redirects; if the sixth is still
            // 3xx, it is reported as too many redirects.
            for (int hopCount = 0; hopCount < 6; hopCount++)
            {
                // Disposes the previous redirect response; the final response is disposed by the
                // using below.
                resp?.Dispose();
                // A redirect target must also be https and not private; for example, a redirect to
                // http is refused with the private-address message.
                if (hopCount > 0 && (hop.Scheme != Uri.UriSchemeHttps || await IsPrivateHost(hop.Host)))
                    return (null, host + ": private addresses are not allowed.");

                // ResponseHeadersRead lets the status and length be checked before any body is
                // read.
                resp = await Http.GetAsync(hop, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                int status = (int)resp.StatusCode;
                if (status < 300 || status >= 400) break;

                var location = resp.Headers.Location;
                // A 3xx without a Location header leaves the status at 3xx and so is reported as
                // too many redirects.
                if (location is null) break;
                // A relative Location is resolved against the current hop.
                hop = location.IsAbsoluteUri ? location : new Uri(hop, location);
            }

            using (resp)
            {
                if ((int)resp!.StatusCode is >= 300 and < 400) // redirect storm
                    fl = "Too many redirects.";
                else if (!resp.IsSuccessStatusCode)
                    fl = "HTTP " + (int)resp.StatusCode;
                else if (resp.Content.Headers.ContentLength is > MaxBytes)
                    fl = "The calendar is too large.";
                else
                {
                    using var s = await resp.Content.ReadAsStreamAsync(cts.Token);
                    using var ms = new MemoryStream();
                    var buf = new byte[81920];
                    bool tooBig = false;
                    int r;
                    while ((r = await s.ReadAsync(buf, cts.Token)) > 0)
                    {
                        // Reading stops at the first chunk that would pass MaxBytes, so memory
                        // stays within that cap.
                        if (ms.Length + r > MaxBytes) { tooBig = true; break; }   // there is no cap on the server to trust
                        ms.Write(buf, 0, r);
                    }
                    if (tooBig)
                        fl = "The calendar is too large.";
                    else
                    {
                        // GetBuffer avoids a copy, but only the first Length bytes are valid; the
                        // BOM and leading whitespace are trimmed before the header test.
                        var text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                        if (!text.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                            fl = "Not an iCal feed.";
                        else
                        {
                            // Only a body that passes the header test replaces the entry, and
                            // doing so clears any stored failure.
                            lock (Gate) Cache[key] = new Entry { At = DateTime.UtcNow, Body = text };
                            return (text, "");
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { fl = "Timed out."; }
        catch (HttpRequestException ex) { fl = ex.StatusCode is { } c ? "HTTP " + (int)c : "Could not connect."; }
        catch (Exception) { fl = "Could not read the calendar."; }

        // Exception messages are reduced to short texts above, so no host or address reaches the
        // error. With an earlier good body, that body is returned along with the error; otherwise
        // a failure-only entry is stored for the 60-second hold.
        lock (Gate)
        {
            if (e?.Body is not null) { e.FailedAt = DateTime.UtcNow; e.Failure = fl; return (e.Body, host + ": " + fl); }
            Cache[key] = new Entry { Body = null, FailedAt = DateTime.UtcNow, Failure = fl };
        }
        return (null, host + ": " + fl);
    }

    /// <summary>
    /// Pruning happens only above 12 entries, and then every entry not among the current URLs is
    /// removed.
    /// </summary>
    static void Prune(List<string> current)
    {
        lock (Gate)
        {
            if (Cache.Count <= 12) return;
            var keep = new HashSet<string>();
            // Current URLs are normalized through TryUrl so they match Fetch's keys.
            foreach (var u in current) if (TryUrl(u, out var uri, out _)) keep.Add(uri.AbsoluteUri);
            foreach (var k in Cache.Keys.Where(k => !keep.Contains(k)).ToList()) Cache.Remove(k);
        }
    }

    internal static bool TryUrl(string raw, out Uri uri, out string error)
    {
        uri = null!; error = "";
        var s = raw.Trim();
        if (s.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) s = "https://" + s[9..];
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
        { error = "Use an https:// or webcal:// address."; return false; }

        // A private address here would make this proxy a port scanner into the LAN.
        if (IsPrivateLiteral(u.Host)) { error = u.Host + ": private addresses are not allowed."; return false; }

        uri = u; return true;
    }

    /// <summary>
    /// Brackets are trimmed so that [::1] parses, and special names match by suffix without any DNS
    /// lookup.
    /// </summary>
    internal static bool IsPrivateLiteral(string host)
    {
        host = host.Trim('[', ']').ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".localhost") || host.EndsWith(".local") || host.EndsWith(".internal")) return true;
        return IPAddress.TryParse(host, out var ip) && IsPrivate(ip);
    }

    static bool IsPrivate(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return true;
        var b = ip.GetAddressBytes();
        if (b.Length == 4)
        {
            if (b[0] == 10 || b[0] == 127 || b[0] == 0) return true;
            if (b[0] == 172 && b[1] is >= 16 and <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;            // link-local
            if (b[0] == 100 && b[1] is >= 64 and <= 127) return true; // CGNAT
            return false;
        }
        // Masking with 0xFE maps both 0xFC and 0xFD to 0xFC, which covers fc00::/7.
        return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;  // fc00::/7
    }

    // A public-looking name can still resolve to a private address, so the name is resolved here too.
    // A name that does not resolve here simply fails to fetch anyway.
    static async Task<bool> IsPrivateHost(string host)
    {
        if (IsPrivateLiteral(host)) return true;
        // A literal IP that IsPrivateLiteral passed is public, so no lookup is needed.
        if (IPAddress.TryParse(host, out _)) return false;
        try
        {
            // The lookup waits at most five seconds; a timeout or resolve error returns false,
            // which leaves ConnectChecked as the check for direct connections.
            var addrs = await Dns.GetHostAddressesAsync(host)
                .WaitAsync(TimeSpan.FromSeconds(5));
            // A single private address among the results marks the whole host private.
            return addrs.Length > 0 && addrs.Any(IsPrivate);
        }
        catch { return false; }
    }
}
