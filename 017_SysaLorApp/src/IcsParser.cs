/*
 * Turns an iCalendar text feed into the event instances that overlap a time window, expanding
 * recurring series. ReadEvents unfolds continuation lines, splits each property and gathers VEVENT
 * blocks into Raw records. It parses their dates into Dt values, whose zones come from
 * ResolveZone's shared, locked cache. Parse measures each event's length, then either emits it
 * once or feeds its parsed RRULE to the Dates generator, which yields ascending local dates that
 * Parse converts to UTC and filters by COUNT, UNTIL, EXDATE and moved instances. Emit builds each
 * IcsEvent, and FindJoin picks a meeting link from its text fields.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SysaLor.App;

/// <summary>
/// Terminal-side ICS expander (provider-agnostic: Google Calendar, Outlook,
/// Fastmail, …). Everything recomputed from the cached feed on each
/// poll — no event state. Bounded: max 2 000 events kept,
/// max 5 000 rule iterations per series.
/// </summary>
internal static class IcsParser
{
    /// <summary>
    /// Maps a TZID string to its resolved zone and is shared by every call, guarded by a lock in
    /// ResolveZone; a null entry records a name that could not be resolved, so it is not looked up
    /// again and the caller's local zone is used instead.
    /// </summary>
    private static readonly Dictionary<string, TimeZoneInfo?> Zones = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches an http or https URL up to whitespace, an angle bracket, a quote, a backslash or a
    /// closing parenthesis or bracket, so a link wrapped in such delimiters ends before them.
    /// </summary>
    private static readonly Regex UrlRx = new(@"https?://[^\s<>""'\\\)\]]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// IsJoinHost accepts each of these hosts either exactly or as the part after a dot, so their
    /// subdomains count too.
    /// </summary>
    private static readonly string[] JoinHosts =
    [
        "meet.google.com", "zoom.us", "zoomgov.com", "teams.microsoft.com",
        "teams.live.com", "webex.com", "whereby.com", "around.co",
    ];
    /// <summary>
    /// Caps both the per-series occurrence loop in Parse and the step loops of the weekly, monthly
    /// and yearly generators; the daily generator has its own cap of 10 000.
    /// </summary>
    private const int MaxIterations = 5000;
    /// <summary>
    /// Checked before each series and again after each added instance.
    /// </summary>
    private const int MaxRaw = 2000;
    /// <summary>
    /// Caps the VEVENT blocks ReadEvents keeps; blocks past it are still read through but not
    /// stored.
    /// </summary>
    private const int MaxRead = 3000;
    /// <summary>
    /// Total occurrence candidates Parse walks across all series in one call; once spent, every
    /// remaining entry is skipped, single events included.
    /// </summary>
    private const int Budget = 300_000;

    /// <summary>
    /// Window bounds are Unix milliseconds in UTC, local is the zone for floating and date-only
    /// values, and cal is copied into each result. Results follow feed order, with each series'
    /// instances ascending, and are not sorted overall.
    /// </summary>
    public static List<IcsEvent> Parse(string ics, long winStartMs, long winEndMs, TimeZoneInfo local, int cal)
    {
        List<Raw> raws = ReadEvents(ics, local);
        DateTime winStart = DateTimeOffset.FromUnixTimeMilliseconds(winStartMs).UtcDateTime;
        DateTime winEnd = DateTimeOffset.FromUnixTimeMilliseconds(winEndMs).UtcDateTime;

        // Built before the status check, so an override, even a cancelled one, removes its
        // original instance from the master series; keys pair the UID with the RECURRENCE-ID
        // instant in Unix ms, the same form the occurrence loop builds.
        HashSet<string> movedOut = new();
        foreach (Raw r in raws)
        {
            if (r.RecId is Dt d) movedOut.Add(r.Uid + "|" + Ms(ToUtc(d)));
        }

        List<IcsEvent> outEvents = new();
        int budget = Budget;

        foreach (Raw r in raws)
        {
            if (outEvents.Count >= MaxRaw) break;
            if (budget <= 0) break;

            if (r.Start is not Dt start) continue;
            // A cancelled entry produces nothing, a whole series included.
            if (r.Status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;

            bool allDay = start.DateOnly;
            TimeSpan dur = TimeSpan.Zero;
            int days = 1;
            // All-day length is counted in whole days: DTEND wins, then a day-only DURATION, then
            // any DURATION rounded up, with at least one day. DTSTART 20240101 with DTEND 20240103
            // gives 2; PT36H also gives 2.
            if (allDay)
            {
                if (r.End is Dt endDt)
                    days = Math.Max(1, (int)Math.Round((endDt.Wall.Date - start.Wall.Date).TotalDays));
                else if (r.DurationDays >= 0)
                    days = Math.Max(1, r.DurationDays);
                else if (r.Duration is TimeSpan dt2)
                    days = Math.Max(1, (int)Math.Ceiling(dt2.TotalDays));
            }
            else if (r.End is Dt endDt)
            {
                // Differing per-date zones are fine: real UTC delta, so an
                // event keeps its correct length across an offset change.
                dur = ToUtc(endDt) - ToUtc(start);
            }
            else if (r.Duration is TimeSpan durSpan)
            {
                dur = durSpan;
            }
            // A DTEND before DTSTART, or a negative DURATION, yields a zero-length event.
            if (dur < TimeSpan.Zero) dur = TimeSpan.Zero;

            // An override (RECURRENCE-ID set) is never expanded, and a rule whose FREQ is missing
            // or not one of the four handled ones falls back to a single event at DTSTART.
            Rule? rule = r.RecId is null && r.RRule.Length > 0 ? ParseRule(r.RRule, local) : null;
            if (rule is null || rule.Freq is not ("DAILY" or "WEEKLY" or "MONTHLY" or "YEARLY"))
            {
                IcsEvent eve = Emit(start.Wall, allDay, start.Zone, dur, days, r, cal);
                // Keeps only events that overlap the window, so one ending exactly at the window
                // start is dropped.
                if (eve.End > winStartMs && eve.Start < winEndMs) outEvents.Add(eve);
                continue;
            }

            // Recurring: walk occurrences within the window.
            HashSet<long> exUtc = new(r.ExDates.Select(d => Ms(ToUtc(
                d.DateOnly && !allDay ? new Dt(d.Wall.Date + start.Wall.TimeOfDay, false, start.Zone) : d))));
            // A date-only UNTIL includes that whole day: it becomes the last tick before the next
            // midnight in the series' zone, so UNTIL=20240310 keeps a 23:00 instance on 10 March.
            DateTime? until = rule.Until is Dt u
                ? (u.DateOnly ? ToUtc(new Dt(u.Wall.Date.AddDays(1), true, start.Zone)).AddTicks(-1) : ToUtc(u))
                : null;
            // A multi-day all-day series must still start days before the window
            // opens, or runs that began earlier vanish.
            DateTime safeStart = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(winStart - (allDay ? TimeSpan.FromDays(days + 1) : dur + TimeSpan.FromDays(1)), DateTimeKind.Utc), start.Zone).Date;
            // Local date, in the series' zone, of the day after the window end; the generator
            // stops once a step begins after it.
            DateTime skipFrom = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(winEnd, DateTimeKind.Utc), start.Zone).Date.AddDays(1);

            int produced = 0, iter = 0;
            // Arguments are positional: safeStart fills the generator's skipFrom and skipFrom
            // fills its stopAfter. safeStart reaches back a day plus the event length, or days
            // plus one for all-day, so earlier runs that still overlap are generated; a two-hour
            // event with a window opening 10 March 00:00 UTC reaches back to the local date of 8
            // March 22:00. Skipping is allowed only without COUNT, since COUNT must count from the
            // first occurrence.
            foreach (DateTime inst in Dates(rule, start.Wall, safeStart, skipFrom, rule.Count == 0))
            {
                // iter caps this series, while budget is shared with later series; both count
                // every generated date, excluded ones included.
                if (++iter > MaxIterations) break;
                if (--budget < 0) break;
                // The generator yields dates only; DTSTART's time of day is added back in the
                // series' zone, so a 09:00 series stays at 09:00 local across offset changes.
                DateTime wall = inst + start.Wall.TimeOfDay;
                DateTime instUtc = ToUtc(new Dt(wall, allDay, start.Zone));
                // Dates arrive in ascending order, so the first instance past UNTIL ends the
                // series.
                if (until is DateTime u2 && instUtc > u2) break;
                // Excluded and moved instances still count toward COUNT because produced rises
                // before that check; with COUNT=3 instances one to three are considered and the
                // fourth ends the loop.
                produced++;
                if (rule.Count > 0 && produced > rule.Count) break;
                // Occurrences before the window are still walked and counted; the first one
                // starting at or after the window end stops the series.
                if (instUtc >= winEnd) break;

                long instStart = Ms(instUtc);
                // EXDATE instants were collected in Unix ms; a date-only EXDATE on a timed series
                // takes DTSTART's time and zone, so EXDATE;VALUE=DATE:20240105 removes the 5
                // January instance at the series' usual hour.
                if (exUtc.Contains(instStart) || movedOut.Contains(r.Uid + "|" + instStart)) continue;

                IcsEvent eve = Emit(wall, allDay, start.Zone, dur, days, r, cal);
                if (eve.End > winStartMs && eve.Start < winEndMs) outEvents.Add(eve);
                if (outEvents.Count >= MaxRaw) break;
            }
        }
        return outEvents;
    }

    // ── Unfolding + property splitting ───────────────────────────────────

    private sealed class Raw
    {
        public string Uid = "";
        /// <summary>
        /// RecId marks an override of one instance of the series that shares its UID.
        /// </summary>
        public Dt? Start, End, RecId;
        /// <summary>
        /// Conf holds the X-GOOGLE-CONFERENCE value, which is scanned for a join link along with
        /// location, description and URL.
        /// </summary>
        public string Summary = "", Location = "", Description = "", Url = "", Conf = "", Status = "", RRule = "";
        public TimeSpan? Duration;
        /// <summary>
        /// Stays -1 when DURATION is absent, has a time part or fails to parse; otherwise it is the
        /// whole-day count used for all-day events.
        /// </summary>
        public int DurationDays = -1;
        public readonly List<Dt> ExDates = new();
    }

    /// <summary>
    /// Collects VEVENT blocks in feed order. Properties outside any VEVENT, such as those in
    /// VTIMEZONE, are never read, and nested blocks like VALARM are stepped over by a depth counter
    /// so their properties cannot overwrite the event's. A repeated property replaces the earlier
    /// one, except EXDATE, which accumulates.
    /// </summary>
    private static List<Raw> ReadEvents(string ics, TimeZoneInfo local)
    {
        var lines = Unfold(ics);
        List<Raw> found = new();
        Raw? cur = null;
        int nested = 0;
        foreach (string line in lines)
        {
            if (line.Length == 0) continue;
            if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase))
            {
                string inner = line[6..].Trim();
                // Outside an event a BEGIN other than VEVENT is ignored; inside one, any BEGIN,
                // even VEVENT, only deepens the nesting.
                if (cur is null && inner.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) cur = new Raw();
                else if (cur is not null) nested++;
                continue;
            }
            if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase))
            {
                if (cur is null) continue;
                // Each END inside a nested block closes one level, whatever its name.
                if (nested > 0) { nested--; continue; }
                if (line[4..].Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                {
                    if (found.Count < MaxRead) found.Add(cur);
                    cur = null;
                }
                continue;
            }
            if (cur is null || nested > 0) continue;

            // Names come back upper-cased, so property matching ignores case; parameters are used
            // only by the date properties.
            SplitProperty(line, out string name, out var prm, out string value);
            switch (name)
            {
                case "UID": cur.Uid = value.Trim(); break;
                case "SUMMARY": cur.Summary = Unescape(value).Trim(); break;
                case "LOCATION": cur.Location = Unescape(value).Trim(); break;
                // Description alone keeps its surrounding whitespace.
                case "DESCRIPTION": cur.Description = Unescape(value); break;
                case "URL": cur.Url = value.Trim(); break;
                case "X-GOOGLE-CONFERENCE": cur.Conf = value.Trim(); break;
                case "STATUS": cur.Status = value.Trim(); break;
                case "RRULE": cur.RRule = value.Trim(); break;
                case "DTSTART": cur.Start = ParseDt(value, prm, local); break;
                case "DTEND": cur.End = ParseDt(value, prm, local); break;
                case "RECURRENCE-ID": cur.RecId = ParseDt(value, prm, local); break;
                case "DURATION": ParseDuration(value, cur); break;
                case "EXDATE":
                    // EXDATE may list several comma-separated values sharing one parameter set;
                    // unparsable ones are dropped.
                    foreach (string part in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        if (ParseDt(part, prm, local) is Dt ex) cur.ExDates.Add(ex);
                    break;
            }
        }
        foreach (Raw r in found)
            if (r.Uid.Length == 0) r.Uid = "ev" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(r.Summary + r.Start?.Wall.Ticks)))[..16].ToLowerInvariant();
        return found;
    }

    /// <summary>
    /// A line starting with a space or tab continues the previous one, minus that one leading
    /// character. Splitting on LF and stripping a trailing CR handles both CRLF and LF feeds; a
    /// continuation before any line is dropped, and blank lines come out as empty entries.
    /// </summary>
    private static List<string> Unfold(string ics)
    {
        List<string> lines = new();
        StringBuilder cur = new();
        bool started = false;
        foreach (string raw in ics.Split('\n'))
        {
            string t = raw.TrimEnd('\r');
            if (t.Length > 0 && (t[0] == ' ' || t[0] == '\t'))
            {
                if (!started) continue;
                cur.Append(t, 1, t.Length - 1);
                continue;
            }
            if (started) lines.Add(cur.ToString());
            cur.Clear();
            cur.Append(t);
            started = true;
        }
        if (started) lines.Add(cur.ToString());
        return lines;
    }

    /// <summary>
    /// Splits at the first colon outside quotes, then splits the head on unquoted semicolons.
    /// DTSTART;TZID="America/Chicago":20240101T090000 gives name DTSTART, TZID America/Chicago and
    /// value 20240101T090000. Parameters without '=' or with an empty name are dropped, a repeated
    /// one keeps the last value, and a line with no colon becomes a name with an empty value.
    /// </summary>
    private static void SplitProperty(string line, out string name,
        out Dictionary<string, string> prm, out string value)
    {
        prm = new(StringComparer.OrdinalIgnoreCase);
        bool quoted = false;
        int colon = -1;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ':' && !quoted) { colon = i; break; }
        }
        if (colon < 0) { name = line.Trim().ToUpperInvariant(); value = ""; return; }
        value = line[(colon + 1)..];
        string head = line[..colon];
        var parts = new List<string>();
        var cur = new StringBuilder();
        quoted = false;
        foreach (char c in head)
        {
            if (c == '"') { quoted = !quoted; cur.Append(c); continue; }
            if (c == ';' && !quoted) { parts.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(c);
        }
        parts.Add(cur.ToString());
        name = parts[0].Trim().ToUpperInvariant();
        for (int i = 1; i < parts.Count; i++)
        {
            int eq = parts[i].IndexOf('=');
            if (eq > 0) prm[parts[i][..eq].Trim()] = parts[i][(eq + 1)..].Trim().Trim('"');
        }
    }

    /// <summary>
    /// Drops each backslash and keeps the next character, except N or n, which become a newline:
    /// a\,b\nc turns into "a,b", a newline, then "c". A lone final backslash stays.
    /// </summary>
    private static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0) return s;
        StringBuilder sb = new(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                sb.Append(n == 'N' || n == 'n' ? '\n' : n);
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    // ── Date parsing / zones ─────────────────────────────────────────────

    private readonly record struct Dt(DateTime Wall, bool DateOnly, TimeZoneInfo Zone);

    /// <summary>
    /// Values under eight characters, or not in yyyyMMdd, yyyyMMddTHHmmss or yyyyMMddTHHmm form,
    /// give null. VALUE=DATE or an eight-character value is date-only, read from its first eight
    /// characters in the caller's zone; a trailing Z means UTC, a TZID is resolved, and a value
    /// with neither floats in local.
    /// </summary>
    private static Dt? ParseDt(string value, Dictionary<string, string> prm, TimeZoneInfo local)
    {
        string v = value.Trim();
        if (v.Length < 8) return null;
        bool dateOnly = prm.TryGetValue("VALUE", out string? vt) && vt.Equals("DATE", StringComparison.OrdinalIgnoreCase)
            || v.Length == 8;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        if (dateOnly)
        {
            return DateTime.TryParseExact(v[..8], "yyyyMMdd", ci, System.Globalization.DateTimeStyles.None, out DateTime d)
                ? new Dt(d, true, local) : null;
        }
        bool z = v.EndsWith('Z') || v.EndsWith('z');
        v = v.TrimEnd('Z', 'z');
        if (!DateTime.TryParseExact(v, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, ci,
            System.Globalization.DateTimeStyles.None, out DateTime wall)) return null;
        TimeZoneInfo zone = z ? TimeZoneInfo.Utc
            : prm.TryGetValue("TZID", out string? tz) ? ResolveZone(tz, local) : local;
        return new Dt(wall, false, zone);
    }

    /// <summary>
    /// Tries the name as a system zone id, then its last two slash-separated segments when there
    /// are more than two, then a leading "(UTC+hh:mm)" as a fixed-offset zone; "(UTC-05:00)
    /// Eastern" becomes a custom zone five hours behind UTC with no daylight rule. Every outcome,
    /// failure included, is cached under the trimmed name, and an empty name or a failure falls
    /// back to local.
    /// </summary>
    private static TimeZoneInfo ResolveZone(string name, TimeZoneInfo local)
    {
        name = name.Trim().Trim('"');
        if (name.Length == 0) return local;
        lock (Zones)
        {
            if (Zones.TryGetValue(name, out TimeZoneInfo? hit)) return hit ?? local;
            TimeZoneInfo? tz = null;
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(name); } catch { /* try alternatives */ }
            if (tz is null)
            {
                // Strip a leading vendor token: "/mozilla.org/20050126_1/America/Chicago".
                string[] parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 2)
                {
                    try { tz = TimeZoneInfo.FindSystemTimeZoneById(parts[^2] + "/" + parts[^1]); }
                    catch { /* no alias */ }
                }
            }
            if (tz is null)
            {
                Match m = Regex.Match(name, @"^\(UTC([+-])(\d\d):(\d\d)\)");
                if (m.Success)
                {
                    TimeSpan off = new(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), 0);
                    if (m.Groups[1].Value == "-") off = -off;
                    try { tz = TimeZoneInfo.CreateCustomTimeZone("ics" + name.GetHashCode(), off, name, name); }
                    catch { /* keep null */ }
                }
            }
            Zones[name] = tz;
            return tz ?? local;
        }
    }

    /// <summary>
    /// Weeks fold into days, then hours, minutes and seconds are added, with an optional sign.
    /// P1W2D gives nine days and DurationDays 9; PT90M gives an hour and a half and DurationDays
    /// -1. A value that does not match leaves the Raw unchanged.
    /// </summary>
    private static void ParseDuration(string value, Raw r)
    {
        Match m = Regex.Match(value.Trim(),
            @"^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$",
            RegexOptions.IgnoreCase);
        static int G(Match m, int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
        if (!m.Success) return;
        int days = G(m, 2) * 7 + G(m, 3);
        TimeSpan dur = new(days, G(m, 4), G(m, 5), G(m, 6));
        if (m.Groups[1].Value == "-") dur = -dur;
        r.Duration = dur;
        r.DurationDays = (G(m, 4) | G(m, 5) | G(m, 6)) == 0 ? days : -1;
    }

    // ── RRULE → occurrences ──────────────────────────────────────────────

    private sealed class Rule
    {
        /// <summary>
        /// Upper-cased; Parse expands only DAILY, WEEKLY, MONTHLY and YEARLY.
        /// </summary>
        public string Freq = "";
        public int Interval = 1;
        /// <summary>
        /// 0 means no COUNT limit, which is also what a missing, zero or unparsable value gives.
        /// </summary>
        public int Count;
        public Dt? Until;
        /// <summary>
        /// Ordinal 0 means every such weekday; only MonthDates uses the ordinal, while the daily
        /// and weekly paths match on the day alone.
        /// </summary>
        public readonly List<(int Ord, DayOfWeek Day)> ByDay = new();
        public readonly List<int> ByMonthDay = new();
        public readonly List<int> ByMonth = new();
        /// <summary>
        /// Used only by the weekly path, to find the start of the week holding DTSTART.
        /// </summary>
        public DayOfWeek Wkst = DayOfWeek.Monday;
    }

    /// <summary>
    /// Reads only FREQ, INTERVAL, COUNT, UNTIL, WKST, BYMONTH, BYMONTHDAY and BYDAY; other keys
    /// fall through unread. A bad INTERVAL becomes 1, out-of-range list entries are dropped, and a
    /// rule with no FREQ returns null.
    /// </summary>
    private static Rule? ParseRule(string text, TimeZoneInfo local)
    {
        Rule r = new();
        foreach (string part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            string key = part[..eq].Trim().ToUpperInvariant(), val = part[(eq + 1)..].Trim();
            switch (key)
            {
                case "FREQ": r.Freq = val.ToUpperInvariant(); break;
                case "INTERVAL": r.Interval = int.TryParse(val, out int i) && i > 0 ? i : 1; break;
                case "COUNT": r.Count = int.TryParse(val, out int c) && c > 0 ? c : 0; break;
                // Parsed with no parameters, so a value ending in Z is UTC and any other is read
                // in local.
                case "UNTIL": r.Until = ParseDt(val, new(), local); break;
                case "WKST": if (DayCode(val) is DayOfWeek wd) r.Wkst = wd; break;
                case "BYMONTH":
                    foreach (string s in val.Split(','))
                        if (int.TryParse(s, out int mo) && mo >= 1 && mo <= 12) r.ByMonth.Add(mo);
                    break;
                case "BYMONTHDAY":
                    foreach (string s in val.Split(','))
                        if (int.TryParse(s, out int md) && md != 0 && Math.Abs(md) <= 31) r.ByMonthDay.Add(md);
                    break;
                case "BYDAY":
                    foreach (string tok in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // An optional signed ordinal of one or two digits, then a two-letter day:
                        // "2TU" is the second Tuesday, "-1FR" the last Friday, "MO" every Monday.
                        Match m = Regex.Match(tok.Trim(), @"^([+-]?\d{1,2})?([A-Za-z]{2})$");
                        if (m.Success && DayCode(m.Groups[2].Value) is DayOfWeek day)
                            r.ByDay.Add((m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0, day));
                    }
                    break;
            }
        }
        return r.Freq.Length > 0 ? r : null;
    }

    /// <summary>
    /// Two-letter day codes in any case; anything else gives null.
    /// </summary>
    private static DayOfWeek? DayCode(string s) => s.ToUpperInvariant() switch
    {
        "MO" => DayOfWeek.Monday, "TU" => DayOfWeek.Tuesday, "WE" => DayOfWeek.Wednesday,
        "TH" => DayOfWeek.Thursday, "FR" => DayOfWeek.Friday, "SA" => DayOfWeek.Saturday,
        "SU" => DayOfWeek.Sunday, _ => null,
    };

    /// <summary>
    /// Negative values count back from the month's end: in a 30-day month -1 is day 30 and -2 is
    /// day 29.
    /// </summary>
    private static bool MonthDayMatch(DateTime d, List<int> byMonthDay)
    {
        int len = DateTime.DaysInMonth(d.Year, d.Month);
        foreach (int day in byMonthDay)
            if ((day > 0 ? day : len + 1 + day) == d.Day) return true;
        return false;
    }

    /// <summary>
    /// Yields one month's matching dates in ascending order, since the SortedSet both dedupes and
    /// sorts them. BYDAY picks days first and BYMONTHDAY then narrows them; BYMONTHDAY alone
    /// resolves each entry; with neither, DTSTART's day of month is reused, and a month too short
    /// for it, such as February for a start on the 31st, contributes nothing.
    /// </summary>
    private static IEnumerable<DateTime> MonthDates(DateTime m, Rule r, DateTime s)
    {
        int len = DateTime.DaysInMonth(m.Year, m.Month);
        SortedSet<int> days = new();
        if (r.ByDay.Count > 0)
        {
            foreach (var (ord, dow) in r.ByDay)
            {
                List<int> inMonth = new();
                for (int d = 1; d <= len; d++)
                    if (new DateTime(m.Year, m.Month, d).DayOfWeek == dow) inMonth.Add(d);
                if (ord == 0)
                {
                    foreach (int d in inMonth) days.Add(d);
                    continue;
                }
                // Ordinal n picks the nth such weekday from the start (index n-1) or, when
                // negative, from the end; one outside the month, like a fifth Monday in a month
                // with four, adds nothing.
                int idx = ord > 0 ? ord - 1 : inMonth.Count + ord;
                if (idx >= 0 && idx < inMonth.Count) days.Add(inMonth[idx]);
            }
            if (r.ByMonthDay.Count > 0) days.RemoveWhere(d => !MonthDayMatch(new DateTime(m.Year, m.Month, d), r.ByMonthDay));
        }
        else if (r.ByMonthDay.Count > 0)
        {
            foreach (int md in r.ByMonthDay)
            {
                int d = md > 0 ? md : len + 1 + md;
                // Days past this month's length, such as 31 in April or -31 in a 30-day month, are
                // skipped.
                if (d >= 1 && d <= len) days.Add(d);
            }
        }
        else if (s.Day <= len) days.Add(s.Day);
        foreach (int d in days) yield return new DateTime(m.Year, m.Month, d);
    }

    // ── Conversion ───────────────────────────────────────────────────────

    private static DateTime ToUtc(Dt d)
    {
        // UTC values are only re-tagged.
        if (ReferenceEquals(d.Zone, TimeZoneInfo.Utc) || d.Zone.Id == "UTC")
            return DateTime.SpecifyKind(d.Wall, DateTimeKind.Utc);
        DateTime naive = DateTime.SpecifyKind(d.Wall, DateTimeKind.Unspecified);
        try
        {
            // A wall time inside a spring-forward gap is moved one hour later so conversion can
            // succeed; if conversion still throws, the wall time is treated as UTC.
            if (d.Zone.IsInvalidTime(naive)) naive = naive.AddHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(naive, d.Zone);
        }
        catch { return DateTime.SpecifyKind(d.Wall, DateTimeKind.Utc); }
    }

    /// <summary>
    /// The kind is forced to Utc so an Unspecified value is not shifted by the machine's own zone.
    /// </summary>
    private static long Ms(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// All-day events run from midnight to midnight days later in their zone, so their UTC length
    /// follows any offset change; timed events add the fixed duration to the UTC start. Id joins
    /// UID and start ms, keeping the instances of one series distinct.
    /// </summary>
    private static IcsEvent Emit(DateTime instWall, bool allDay, TimeZoneInfo zone,
        TimeSpan dur, int days, Raw r, int cal)
    {
        DateTime sUtc, eUtc;
        if (allDay)
        {
            sUtc = ToUtc(new Dt(instWall.Date, true, zone));
            eUtc = ToUtc(new Dt(instWall.Date.AddDays(days), true, zone));
        }
        else
        {
            sUtc = ToUtc(new Dt(instWall, false, zone));
            eUtc = sUtc + dur;
        }
        return new IcsEvent
        {
            Id = r.Uid + "@" + Ms(sUtc),
            Title = r.Summary.Length > 0 ? r.Summary : "(No title)",
            Start = Ms(sUtc), End = Ms(eUtc), AllDay = allDay,
            Location = r.Location,
            Join = FindJoin(r.Location, r.Description, r.Url, r.Conf),
            Cal = cal,
        };
    }

    // ── Iteration ────────────────────────────────────────────────────────

    private static bool MonthAllowed(DateTime d, Rule r) =>
        r.ByMonth.Count == 0 || r.ByMonth.Contains(d.Month);

    /// <summary>
    /// Lazily yields candidate local dates for one rule, in ascending order and never before
    /// DTSTART's date. With canSkip each frequency jumps to about one step before skipFrom instead
    /// of walking from DTSTART. Generation ends once a step begins after stopAfter, at the step cap
    /// or on date overflow; these exits bound the otherwise endless loops.
    /// </summary>
    private static IEnumerable<DateTime> Dates(Rule r, DateTime startWall, DateTime skipFrom, DateTime stopAfter,
        bool canSkip)
    {
        DateTime startDate = startWall.Date;
        int step = Math.Max(1, r.Interval);
        int iter = 0;
        switch (r.Freq)
        {
            case "DAILY":
            {
                // A series without COUNT skips whole steps that end before the window.
                long skip = canSkip && skipFrom > startDate
                    ? Math.Max(0, (long)(skipFrom - startDate).TotalDays / step - 1) : 0;
                // DTSTART 1 January, INTERVAL 2 and skipFrom 31 January give 30 / 2 - 1 = 14
                // skipped steps, so the first candidate is 29 January, still on the two-day grid.
                for (; ; skip++)
                {
                    if (++iter > 10000) yield break;
                    DateTime cand;
                    try { cand = startDate.AddDays(skip * step); }
                    catch (ArgumentOutOfRangeException) { yield break; }
                    if (cand > stopAfter) yield break;
                    // BYDAY matches the weekday only, ignoring any ordinal.
                    if (!MonthAllowed(cand, r)
                        || (r.ByDay.Count > 0 && !r.ByDay.Any(b => b.Day == cand.DayOfWeek))
                        || (r.ByMonthDay.Count > 0 && !MonthDayMatch(cand, r.ByMonthDay)))
                        continue;
                    yield return cand;
                }
            }
            case "WEEKLY":
            {
                // Moves back to the WKST day on or before DTSTART: a Wednesday start with WKST
                // Monday goes back (3 - 1 + 7) % 7 = 2 days.
                DateTime ws = startDate.AddDays(-(((int)startDate.DayOfWeek - (int)r.Wkst + 7) % 7));
                // With no BYDAY the series repeats on DTSTART's weekday.
                HashSet<DayOfWeek> dows = r.ByDay.Count > 0 ? r.ByDay.Select(b => b.Day).ToHashSet() : new() { startDate.DayOfWeek };
                // Skips whole blocks of INTERVAL weeks, measured from the week start, the same way
                // the daily path does.
                long skip = canSkip && skipFrom > ws
                    ? Math.Max(0, (long)(skipFrom - ws).TotalDays / (7L * step) - 1) : 0;
                for (; ; skip++)
                {
                    if (++iter > MaxIterations) yield break;
                    DateTime week;
                    try { week = ws.AddDays(7 * step * skip); }
                    catch (ArgumentOutOfRangeException) { yield break; }
                    if (week > stopAfter) yield break;
                    for (int dd = 0; dd < 7; dd++)
                    {
                        DateTime d = week.AddDays(dd);
                        // Days of the first week that fall before DTSTART are dropped.
                        if (d < startDate || !dows.Contains(d.DayOfWeek)
                            || !MonthAllowed(d, r)
                            || (r.ByMonthDay.Count > 0 && !MonthDayMatch(d, r.ByMonthDay)))
                            continue;
                        yield return d;
                    }
                }
            }
            case "MONTHLY":
            {
                // Steps from the first of DTSTART's month so AddMonths never clamps a day;
                // MonthDates then picks the days within each month.
                DateTime first = new(startDate.Year, startDate.Month, 1);
                // Counts whole months between the two month starts: a March 2023 start with
                // skipFrom in June 2024 and step 1 gives 15 - 1 = 14, so walking resumes at May
                // 2024.
                long skip = canSkip && skipFrom > first
                    ? Math.Max(0, ((skipFrom.Year - first.Year) * 12L + skipFrom.Month - first.Month) / step - 1) : 0;
                for (; ; skip++)
                {
                    if (++iter > MaxIterations) yield break;
                    DateTime m;
                    try { m = first.AddMonths((int)(skip * step)); }
                    catch (ArgumentOutOfRangeException) { yield break; }
                    // m is a month start, so a month beginning on or before stopAfter is walked
                    // whole; later days are cut by the window-end check in Parse.
                    if (m > stopAfter) yield break;
                    if (MonthAllowed(m, r))
                        foreach (DateTime d in MonthDates(m, r, startDate))
                            if (d >= startDate) yield return d;
                }
            }
            case "YEARLY":
            {
                long skip = canSkip && skipFrom > startDate
                    ? Math.Max(0, (skipFrom.Year - startDate.Year) / step - 1) : 0;
                // Sorted so the dates within each year stay ascending.
                List<int> months = r.ByMonth.Count > 0 ? r.ByMonth.Distinct().OrderBy(x => x).ToList() : new() { startDate.Month };
                for (; ; skip++)
                {
                    if (++iter > MaxIterations) yield break;
                    int y;
                    try
                    {
                        y = (int)(startDate.Year + skip * step);
                        // Stops before year 9999 so the DateTime constructions below stay in
                        // range.
                        if (y > 9998) yield break;
                    }
                    catch { yield break; }
                    if (new DateTime(y, 1, 1) > stopAfter) yield break;
                    foreach (int mo in months)
                        foreach (DateTime d in MonthDates(new DateTime(y, mo, 1), r, startDate))
                            if (d >= startDate) yield return d;
                }
            }
        }
    }

    // ── Meeting-link detection ───────────────────────────────────────────

    /// <summary>Scan location/description/url/conference text for a known join host.</summary>
    internal static string FindJoin(params string[] texts)
    {
        // Texts are scanned in the order given and URLs in the order found; the first accepted one
        // wins, and no match returns an empty string.
        foreach (string t in texts)
        {
            if (string.IsNullOrEmpty(t)) continue;
            foreach (Match m in UrlRx.Matches(t))
            {
                // Trailing sentence punctuation is not part of the link.
                string url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?');
                if (IsJoinHost(url)) return url;
                // A link that is not a meeting host itself may carry one in a url= query
                // parameter; that value is percent-decoded and checked instead.
                Match wrapped = Regex.Match(url, @"[?&]url=([^&]+)", RegexOptions.IgnoreCase);
                if (wrapped.Success)
                {
                    string inner;
                    // A value that cannot be decoded moves on to the next URL.
                    try { inner = Uri.UnescapeDataString(wrapped.Groups[1].Value); } catch { continue; }
                    if (IsJoinHost(inner)) return inner;
                }
            }
        }
        return "";
    }

    private static bool IsJoinHost(string url)
    {
        // Only absolute http or https URLs count, and the host is compared lower-cased.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || (u.Scheme != "https" && u.Scheme != "http")) return false;
        string host = u.Host.ToLowerInvariant();
        // GoToMeeting join hosts vary, so match the brand token.
        if (host.Contains("gotomeet")) return true;
        // The dot before the suffix keeps a host that merely ends in the same letters from
        // matching.
        foreach (string h in JoinHosts)
            if (host == h || host.EndsWith("." + h)) return true;
        return false;
    }
}
