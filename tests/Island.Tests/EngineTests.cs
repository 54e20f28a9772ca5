/*
 * Exercises the engines directly, without a hub: IcsParser expands an iCal text into the instances
 * that fall inside a time window, Timers keeps one copy per id and decides which incoming copy
 * wins, and ProfileAutomation matches clock rules against a local time. A module initializer
 * points the shared data folder at a fresh temporary directory before any test runs, so every
 * engine used here reads and writes there and never sees files from an earlier run.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SysaLor.App;

namespace Island.Tests;

static class EngineSetup
{
    /// <summary>The engines read their folder once, so it is set before any test touches them.</summary>
    [ModuleInitializer]
    internal static void Init() => Log.DataDir = Directory.CreateTempSubdirectory("island-engines-").FullName;
}

public sealed class IcsParserTests
{
    /// <summary>
    /// Used as the display zone so that every expected value can be written as a plain UTC instant.
    /// </summary>
    static readonly TimeZoneInfo Utc = TimeZoneInfo.Utc;
    /// <summary>
    /// Unix milliseconds of a UTC wall time; hour and minute default to midnight, which is how the
    /// windows below are bounded.
    /// </summary>
    static long Ms(int y, int mo, int d, int h = 0, int mi = 0) => new DateTimeOffset(y, mo, d, h, mi, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>
    /// Lines are joined with CRLF, the iCal line ending, so a line that starts with a space is read
    /// as a fold of the line before it.
    /// </summary>
    static string Cal(params string[] lines) => string.Join("\r\n", ["BEGIN:VCALENDAR", .. lines, "END:VCALENDAR"]);

    [Fact]
    public void Weekly_series_in_its_own_zone_drops_exdates_and_takes_its_moved_instance_once()
    {
        // The series repeats on Mondays and Wednesdays from its first Monday, so the window holds
        // four instances: the first Monday, its Wednesday (dropped by EXDATE), the next Monday
        // (replaced by the RECURRENCE-ID copy) and the next Wednesday.
        var ics = Cal(
            "BEGIN:VEVENT", "UID:w1", "SUMMARY:Standup", "RRULE:FREQ=WEEKLY;BYDAY=MO,WE",
            "DTSTART;TZID=America/New_York:20260105T093000", "DTEND;TZID=America/New_York:20260105T094500",
            "EXDATE;TZID=America/New_York:20260107T093000", "END:VEVENT",
            "BEGIN:VEVENT", "UID:w1", "SUMMARY:Standup (moved)", "RECURRENCE-ID;TZID=America/New_York:20260112T093000",
            "DTSTART;TZID=America/New_York:20260112T140000", "DTEND;TZID=America/New_York:20260112T141500", "END:VEVENT");
        // The last argument is the calendar index stamped on every event; results are sorted
        // because only the order of starts is asserted.
        var evs = IcsParser.Parse(ics, Ms(2026, 1, 4), Ms(2026, 1, 15), Utc, 0).OrderBy(e => e.Start).ToList();
        // 09:30 in New York in January is 14:30 UTC.
        Assert.Equal(new[] { Ms(2026, 1, 5, 14, 30), Ms(2026, 1, 12, 19, 0), Ms(2026, 1, 14, 14, 30) }, evs.Select(e => e.Start));
        // The moved copy takes the place of the Monday it names rather than being added next to
        // it, which is why only three starts remain.
        Assert.Equal("Standup (moved)", evs[1].Title);
        // The series keeps its 15-minute length from DTSTART to DTEND on every instance.
        Assert.Equal(15 * 60_000, evs[0].End - evs[0].Start);
    }

    [Fact]
    public void All_day_end_is_exclusive_count_counts_excluded_days_and_a_date_until_is_inclusive()
    {
        // Three cases: an all-day event with an exclusive end, a COUNT rule with one day excluded,
        // and a rule bounded by a date-only UNTIL.
        var ics = Cal(
            "BEGIN:VEVENT", "UID:a", "SUMMARY:Trip", "DTSTART;VALUE=DATE:20260301", "DTEND;VALUE=DATE:20260303", "END:VEVENT",
            "BEGIN:VEVENT", "UID:c", "SUMMARY:Course", "DTSTART:20260302T080000Z", "DURATION:PT1H",
            "RRULE:FREQ=DAILY;COUNT=3", "EXDATE:20260303T080000Z", "END:VEVENT",
            "BEGIN:VEVENT", "UID:u", "SUMMARY:Until", "DTSTART:20260302T120000Z", "DURATION:PT1H",
            "RRULE:FREQ=DAILY;UNTIL=20260304", "END:VEVENT");
        // Calendar index 2 must come back on every event (checked at the end of the test).
        var evs = IcsParser.Parse(ics, Ms(2026, 3, 1), Ms(2026, 3, 10), Utc, 2);
        var trip = Assert.Single(evs, e => e.Title == "Trip");
        Assert.True(trip.AllDay);
        // DTEND names the day after the last one, so the span is two days, not three.
        Assert.Equal(Ms(2026, 3, 3) - Ms(2026, 3, 1), trip.End - trip.Start);
        // COUNT=3 makes instances on three consecutive days at 08:00; EXDATE removes the middle
        // one but still counts toward the three, so two remain and no fourth day is added.
        Assert.Equal(new[] { Ms(2026, 3, 2, 8), Ms(2026, 3, 4, 8) }, evs.Where(e => e.Title == "Course").Select(e => e.Start).Order());
        // UNTIL holds only a date, yet the 12:00 instance on that date is still included, giving
        // three occurrences.
        Assert.Equal(3, evs.Count(e => e.Title == "Until"));
        Assert.All(evs, e => Assert.Equal(2, e.Cal));
    }

    [Fact]
    public void Windows_zone_names_folded_lines_alarms_and_missing_uids_are_read()
    {
        // One event mixes a folded SUMMARY, a quoted Windows zone name, an alarm with its own
        // DESCRIPTION, a LOCATION holding a meeting link, and no UID.
        var ics = Cal(
            "BEGIN:VEVENT", "SUMMARY:Review with the São Paulo te", " am", "DTSTART;TZID=\"(UTC-03:00) Brasilia\":20260210T100000",
            "DTEND;TZID=\"(UTC-03:00) Brasilia\":20260210T110000", "DESCRIPTION:Agenda",
            "BEGIN:VALARM", "DESCRIPTION:Reminder", "TRIGGER:-PT10M", "END:VALARM",
            "LOCATION:https://us02web.zoom.us/j/123", "END:VEVENT");
        var first = Assert.Single(IcsParser.Parse(ics, Ms(2026, 2, 9), Ms(2026, 2, 12), Utc, 0));
        // The fold is undone by dropping the CRLF and the one leading space, so "te" and "am" join
        // with no gap.
        Assert.Equal("Review with the São Paulo team", first.Title);
        // 10:00 at UTC-03:00 is 13:00 UTC.
        Assert.Equal(Ms(2026, 2, 10, 13), first.Start);
        // The meeting link in LOCATION becomes the event's Join address.
        Assert.Equal("https://us02web.zoom.us/j/123", first.Join);
        // An event without a UID keeps the same id from one read (and one run) to the next.
        Assert.Equal("ev9efc13bbad752238@1770728400000", first.Id);
        // A second parse must give the same id, so the id can't be random; the part after "@" is
        // the instance's start in milliseconds, 13:00 UTC.
        Assert.Equal(first.Id, IcsParser.Parse(ics, Ms(2026, 2, 9), Ms(2026, 2, 12), Utc, 0)[0].Id);
    }
}

public sealed class TimersTests
{
    static JsonNode T(string json) => JsonNode.Parse(json)!;

    [Fact]
    public void Later_at_wins_an_equal_at_replaces_and_limits_are_kept()
    {
        // The store saves under the shared data folder, and the random id keeps this test apart
        // from any other timer kept there.
        var timers = new Timers();
        var id = "t" + Guid.NewGuid().ToString("N");
        // Set answers a tuple of ok, a reason, and a result object that carries the stored timer.
        Assert.True(timers.Set(id, T("""{"at":500,"v":"new"}""")).ok);
        // An older "at" (400 against 500) still answers ok, but the stored copy is left alone and
        // comes back in the result.
        var (ok, _, res) = timers.Set(id, T("""{"at":400,"v":"old"}"""));
        Assert.True(ok);
        Assert.Equal("new", res["timer"]!["v"]?.ToString());
        // A copy with an equal "at" replaces the stored one, so a tie goes to the newcomer.
        timers.Set(id, T("""{"at":500,"v":"same"}"""));
        Assert.Equal("same", timers.Get(id)["timer"]!["v"]?.ToString());
        // The "at" of 900 is later, so only the 17,000-character value makes the store refuse it.
        Assert.Equal("Timer state too large.", timers.Set(id, T($$"""{"at":900,"v":"{{new string('x', 17000)}}"}""")).reason);
        // An id of 101 characters gets the same reason as an empty id.
        Assert.Equal("No timer id.", timers.Set(new string('i', 101), T("""{"at":1}""")).reason);
    }

}

public sealed class ProfileAutomationTests
{
    static JsonArray Slots(string json) => (JsonArray)JsonNode.Parse(json)!;

    [Fact]
    public void Clock_rules_wrap_midnight_into_the_day_before_and_clamp_their_times()
    {
        // Day numbers follow DayOfWeek, so 5 is Friday; a slot whose "to" is earlier than its
        // "from" runs past midnight.
        var night = Slots("""[{"days":[5],"from":"20:00","to":"07:00"}]""");
        // 02:30 on Saturday 7 March 2026 belongs to Friday night.
        Assert.True(ProfileAutomation.MatchesTime(night, new DateTime(2026, 3, 7, 2, 30, 0)));
        // At 21:00 on Saturday the evening belongs to Saturday (day 6), which the slot doesn't
        // list.
        Assert.False(ProfileAutomation.MatchesTime(night, new DateTime(2026, 3, 7, 21, 0, 0)));
        // When "from" equals "to" the slot covers the whole day, so 23:59 on a Monday still
        // matches day 1.
        Assert.True(ProfileAutomation.MatchesTime(Slots("""[{"days":[1],"from":"09:00","to":"09:00"}]"""), new DateTime(2026, 3, 2, 23, 59, 0)));
        // "24:00" reads as 23:00, so the last hour is outside.
        var late = Slots("""[{"from":"22:00","to":"24:00"}]""");
        // A slot with no "days" list matches here on a Monday.
        Assert.True(ProfileAutomation.MatchesTime(late, new DateTime(2026, 3, 2, 22, 30, 0)));
        // With the end clamped to 23:00, the hour from 23:00 to midnight is outside the slot.
        Assert.False(ProfileAutomation.MatchesTime(late, new DateTime(2026, 3, 2, 23, 30, 0)));
    }
}
