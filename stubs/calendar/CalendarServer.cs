// Stand-in for a calendar server that publishes ICS feeds over https (the address a user pastes into the
// island, e.g. a shared calendar's "secret address in iCal format"). Feeds are the .ics files of a folder
// or ones set in code, served by name; /redirect/<n>/<name> answers with a chain of n redirects before the
// feed, /insecure/<name> redirects to plain http, /large serves a body past the island's 5 MiB limit, and
// /page serves an HTML page. Reached through stubs/httpsproxy under its own public address.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Calendar;

public sealed class CalendarServer
{
    /// <summary>A documentation address (TEST-NET-3): public to the island's address rules, and never
    /// reached on the network, since the proxy answers for it.</summary>
    public const string Host = "203.0.113.7";

    readonly string? _folder;
    public Dictionary<string, string> Feeds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Requests { get; } = new();

    public CalendarServer(string? folder = null) => _folder = folder;

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/redirect/{n:int}/{name}", (HttpContext c, int n, string name) =>
        {
            Note(c);
            return Results.Redirect(n > 1 ? $"/redirect/{n - 1}/{name}" : "/" + name);
        }).RequireHost(Host);
        app.MapGet("/insecure/{name}", (HttpContext c, string name) => { Note(c); return Results.Redirect($"http://{Host}/{name}"); }).RequireHost(Host);
        app.MapGet("/large", async (HttpContext c) =>
        {
            Note(c);
            c.Response.ContentType = "text/calendar";
            // Sent without a length, so only counting the bytes finds it too large.
            await c.Response.WriteAsync("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n");
            var line = "X-FILLER:" + new string('x', 1000) + "\r\n";
            for (int i = 0; i < 6 * 1024; i++) await c.Response.WriteAsync(line);
            await c.Response.WriteAsync("END:VCALENDAR\r\n");
        }).RequireHost(Host);
        app.MapGet("/page", (HttpContext c) => { Note(c); return Results.Text("<!doctype html><title>Sign in</title>", "text/html"); }).RequireHost(Host);
        app.MapGet("/{name}", (HttpContext c, string name) =>
        {
            Note(c);
            var body = Feed(name);
            return body is null ? Results.NotFound() : Results.Text(body, "text/calendar; charset=utf-8");
        }).RequireHost(Host);
    }

    void Note(HttpContext c)
    {
        lock (Requests) Requests.Add(c.Request.Path + c.Request.QueryString);
    }

    string? Feed(string name)
    {
        lock (Feeds) if (Feeds.TryGetValue(name, out var set)) return set;
        if (_folder is null || name.Contains("..") || name.Contains('/')) return null;
        var path = Path.Combine(_folder, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
