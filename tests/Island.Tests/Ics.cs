namespace Island.Tests;

static class Ics
{
    /// <summary>A feed with one meeting at the given time, its join link wrapped in a redirector and its
    /// description folded over two lines.</summary>
    public static string Feed(DateTime startUtc) => string.Join("\r\n",
        "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//test//EN",
        "BEGIN:VEVENT", "UID:plan-1@test", "SUMMARY:Planning",
        "DTSTART:" + startUtc.ToString("yyyyMMdd'T'HHmmss'Z'"), "DTEND:" + startUtc.AddMinutes(30).ToString("yyyyMMdd'T'HHmmss'Z'"),
        "DESCRIPTION:Join: https://links.example.com/wrap?url=https%3A%2F%2Fmeet.google.com%2Fabc",
        " -defg-hij&sa=D", "END:VEVENT", "END:VCALENDAR", "");
}
