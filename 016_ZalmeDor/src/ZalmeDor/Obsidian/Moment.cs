using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalmeDor.Obsidian;

// Moment-style date formatting tokens, plus reverse parsing that recovers the date
// a formatted name was generated from.
public static class Moment
{
    /// <summary>
    /// Alternation order is load-bearing: a bracketed literal is tried first, and each longer token
    /// precedes its prefixes (YYYY before YY, DDDD before DD, Do before D), so "MMMM" is never read
    /// as two "MM". Any other single character falls through to "." and is kept as a literal.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Tok =
        new(@"\[[^\]]*\]|YYYY|YY|Q|MMMM|MMM|MM|M|Do|DDDD|DDD|DD|D|dddd|ddd|dd|d|E|e|WW|W|ww|w|GGGG|gggg|HH|H|hh|h|mm|m|ss|s|A|a|X|x|.",
             System.Text.RegularExpressions.RegexOptions.Compiled);

    static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// A user-supplied folder format can be arbitrarily long; clamp it before it reaches
    /// the formatter or the parser (a parse is a linear scan of the format, so a 10k-char
    /// format makes every probe expensive).
    public static string Clean(string fmt)
    {
        fmt = (fmt ?? "").Trim();
        // An empty or null format falls back to "YYYY-MM-DD". Longer formats keep only their first
        // 80 characters.
        return fmt == "" ? "YYYY-MM-DD" : fmt.Length > 80 ? fmt[..80] : fmt;
    }

    private static string Ord(int n)
    {
        int h = n % 100;
        // 11, 12 and 13 take "th" even though they end in 1, 2 and 3. For example, 12 gives "12th"
        // and 22 gives "22nd".
        string suf = (h >= 11 && h <= 13) ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n + suf;
    }
    // ISO week of year, and the locale week (first day of year, weeks starting on Sunday)
    private static int IsoWeek(DateTime d) => ISOWeek.GetWeekOfYear(d);
    /// <summary>
    /// With FirstDay, week 1 is the week that contains 1 January, however few days of it fall in
    /// the new year.
    /// </summary>
    private static int LocWeek(DateTime d) => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);

    public static string Format(DateTime d, string fmt)
    {
        var sb = new StringBuilder();
        foreach (System.Text.RegularExpressions.Match tk in Tok.Matches(Clean(fmt)))
        {
            string s = tk.Value;
            // For the 12-hour tokens, hour 0 maps to 12 and hour 13 maps to 1, since (13 + 11) %
            // 12 + 1 = 1. Bracket contents are emitted without their brackets.
            sb.Append(s switch
            {
                _ when s.StartsWith('[') && s.Length > 1 => s[1..^1],
                "YYYY" => d.Year.ToString("0000"),
                "YY"   => (d.Year % 100).ToString("00"),
                "Q"    => ((d.Month - 1) / 3 + 1).ToString(),
                "MMMM" => d.ToString("MMMM", En),
                "MMM"  => d.ToString("MMM", En),
                "MM"   => d.Month.ToString("00"),
                "M"    => d.Month.ToString(),
                "Do"   => Ord(d.Day),
                "DDDD" => d.DayOfYear.ToString("000"),
                "DDD"  => d.DayOfYear.ToString(),
                "DD"   => d.Day.ToString("00"),
                "D"    => d.Day.ToString(),
                "dddd" => d.ToString("dddd", En),
                "ddd"  => d.ToString("ddd", En),
                "dd"   => d.ToString("ddd", En)[..2],   // 2-letter weekday, e.g. "We"
                "d" or "e" => ((int)d.DayOfWeek).ToString(),
                "E"    => (d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek).ToString(),
                "WW"   => IsoWeek(d).ToString("00"),
                "W"    => IsoWeek(d).ToString(),
                "ww"   => LocWeek(d).ToString("00"),
                "w"    => LocWeek(d).ToString(),
                "GGGG" => ISOWeek.GetYear(d).ToString("0000"),
                "gggg" => d.Year.ToString("0000"),
                "HH"   => d.Hour.ToString("00"),
                "H"    => d.Hour.ToString(),
                "hh"   => ((d.Hour + 11) % 12 + 1).ToString("00"),
                "h"    => ((d.Hour + 11) % 12 + 1).ToString(),
                "mm"   => d.Minute.ToString("00"),
                "m"    => d.Minute.ToString(),
                "ss"   => d.Second.ToString("00"),
                "s"    => d.Second.ToString(),
                "A"    => d.Hour < 12 ? "AM" : "PM",
                "a"    => d.Hour < 12 ? "am" : "pm",
                "X"    => new DateTimeOffset(d).ToUnixTimeSeconds().ToString(),
                "x"    => new DateTimeOffset(d).ToUnixTimeMilliseconds().ToString(),
                _      => s
            });
        }
        return sb.ToString();
    }

    // ---- Parsing: find the date a folder-format name was generated from ----
    // Cache the compiled regex per format so it isn't rebuilt for every name.
    static readonly Dictionary<string, System.Text.RegularExpressions.Regex> Parsers = new();

    public static DateTime? Parse(string name, string fmt)
    {
        // Uses the same Clean as Format, so a name built by Format is parsed against the same
        // token sequence.
        var rx = ParserFor(Clean(fmt));
        if (rx == null) return null;
        System.Text.RegularExpressions.Match m;
        // The parser carries a 50 ms match timeout. A timeout counts as no date rather than an
        // error.
        try
        {
            // A truncated name still carries the date we match on, and nested quantifiers
            // on a hostile input mustn't stall the run; no real name is anywhere near 200.
            m = rx.Match(name.Length > 200 ? name[..200] : name);
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return null; }
        if (!m.Success) return null;

        // A two-digit year is placed in 2000-2099, so "99" becomes 2099.
        int y = m.Groups["y"].Success ? int.Parse(m.Groups["y"].Value)
              : m.Groups["yy"].Success ? 2000 + int.Parse(m.Groups["yy"].Value) : 0;
        int mo = 0;
        if (m.Groups["m"].Success) mo = int.Parse(m.Groups["m"].Value);
        else if (m.Groups["mn"].Success)
        {
            string mn = m.Groups["mn"].Value;
            for (int i = 1; i <= 12; i++)
                if (En.DateTimeFormat.GetMonthName(i).StartsWith(mn, StringComparison.OrdinalIgnoreCase) && mn.Length >= 3) { mo = i; break; }
        }
        int dd = int.Parse(m.Groups["d"].Value);
        // The order of these checks matters. DaysInMonth throws when the month is outside 1-12, so
        // mo is range-checked first. The day check makes dates like 2023-02-29 return null instead
        // of throwing in the constructor.
        if (y < 1900 || mo < 1 || mo > 12 || dd < 1 || dd > DateTime.DaysInMonth(y, mo)) return null;
        return new DateTime(y, mo, dd);
    }

    static System.Text.RegularExpressions.Regex ParserFor(string fmt)
    {
        // Parsers is a shared static Dictionary, so every read and write happens under this lock.
        lock (Parsers)
        {
            if (Parsers.TryGetValue(fmt, out var cached)) return cached;
            var sb = new StringBuilder("^");
            bool hasY = false, hasM = false, hasD = false;
            foreach (System.Text.RegularExpressions.Match tk in Tok.Matches(fmt))
            {
                string s = tk.Value;
                sb.Append(s switch
                {
                    _ when s.StartsWith('[') && s.Length > 1 => System.Text.RegularExpressions.Regex.Escape(s[1..^1]),
                    // A token may repeat; only its first occurrence gets the named group.
                    "YYYY" or "GGGG" or "gggg" => bg(ref hasY, "y", @"\d{4}"),
                    "YY" => bg(ref hasY, "yy", @"\d{2}"),
                    "MMMM" or "MMM" => bg(ref hasM, "mn", @"[A-Za-z]{3,9}"),
                    "MM" => bg(ref hasM, "m", @"\d{2}"), "M" => bg(ref hasM, "m", @"\d{1,2}"),
                    "Do" => bg(ref hasD, "d", @"\d{1,2}") + @"(?:st|nd|rd|th)",
                    "DD" => bg(ref hasD, "d", @"\d{2}"), "D" => bg(ref hasD, "d", @"\d{1,2}"),
                    "DDDD" or "DDD" => @"\d{1,3}",
                    "dddd" or "ddd" or "dd" => @"[A-Za-z]{2,9}", "d" or "E" or "e" or "Q" => @"\d",
                    "WW" or "W" or "ww" or "w" or "HH" or "H" or "hh" or "h" or "mm" or "m" or "ss" or "s" => @"\d{1,2}",
                    "A" or "a" => "[AaPp][Mm]", "X" or "x" => @"\d+",
                    _ => System.Text.RegularExpressions.Regex.Escape(s)
                });
            }
            // The pattern is anchored at both ends, so any extra text before or after the
            // formatted part means no match.
            sb.Append('$');
            // No year, month, or day parsed (e.g. plain "DDDD") means the name carries
            // no date this format can find - never a date match.
            var rx = hasY && hasM && hasD
                ? new System.Text.RegularExpressions.Regex(sb.ToString(),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(50))
                : null;
            // Formats that give no parser are cached as null too, so they are not rebuilt for
            // every name.
            Parsers[fmt] = rx;
            return rx;
        }
    }
    // Groups are unique per name: only the first occurrence defines a repeated token.
    internal static string bg(ref bool seen, string name, string pat)
    {
        if (seen) return "(?:" + pat + ")";
        seen = true;
        return $"(?<{name}>{pat})";
    }
}
