/*
 * Builds version-2 weather cache files from made-up hourly steps and checks how the weather
 * service reads them. WeatherServiceTests writes such a file into the engines' data folder before
 * starting a WeatherService and asks it for places directly. SeededWeatherHub writes one due entry
 * into a hub's data folder before the hub starts, and WeatherHubTests then check how the module
 * handles forecast answers other than a fresh one: an unchanged forecast, refusals with codes 429,
 * 403 and 500, and a retry.
 */
using System.Text.Json.Nodes;
using SolvaRo.Tests;
using SysaLor.App;

namespace Island.Tests;

static class WeatherCache
{
    /// <summary>A cache file (v2) with hourly steps from <paramref name="first"/> on, all at the given temperature.</summary>
    public static JsonObject Entry(double lat, double lon, DateTimeOffset first, int hours, double temp, DateTimeOffset next, DateTimeOffset lastModified)
    {
        // Each step is a positional array (unix seconds, temperature, then further fields), so the
        // order has to match what the service reads: index 7 is the hour's symbol, index 8 the
        // six-hour one and index 9 the twelve-hour one.
        var steps = new JsonArray();
        for (int h = 0; h < hours; h++)
        {
            var t = first.AddHours(h);
            // Only the 06:00 step carries a twelve-hour symbol; the hour's own is missing at 12:00.
            steps.Add(new JsonArray(t.ToUnixTimeSeconds(), temp, 3.0, 180.0, 70.0, t.Hour == 12 ? null : 0.0, 0.0,
                t.Hour == 12 ? null : "partlycloudy_day", "cloudy", t.Hour == 6 ? "fair_day" : null, 10.0, 20.0, 30.0));
        }
        // "next" is when the copy is due for a refresh; SeededWeatherHub sets it in the past to
        // make its entry due at once.
        return new JsonObject
        {
            ["lat"] = lat, ["lon"] = lon, ["lm"] = lastModified.ToUnixTimeSeconds(), ["next"] = next.ToUnixTimeSeconds(),
            ["at"] = first.ToUnixTimeSeconds(), ["up"] = first.ToUnixTimeSeconds(), ["wanted"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["steps"] = steps,
        };
    }

    /// <summary>
    /// Cuts to the whole hour with a zero offset, for example 14:37:12 becomes 14:00, so that the
    /// steps fall on hour boundaries.
    /// </summary>
    public static DateTimeOffset Hour(DateTimeOffset t) => new(t.Year, t.Month, t.Day, t.Hour, 0, 0, TimeSpan.Zero);
}

public sealed class WeatherServiceTests
{
    [Fact]
    public void A_cached_forecast_is_shown_with_its_symbols_and_an_old_one_is_out_of_date()
    {
        // Steps begin on whole hours so each hour shown lines up with one cached step.
        var now = WeatherCache.Hour(DateTimeOffset.UtcNow);
        var later = now.AddMinutes(30);
        // The file is written before Start so that the service finds it when it loads.
        File.WriteAllText(Path.Combine(Log.DataDir, "weather-cache.json"), new JsonObject
        {
            ["v"] = 2,
            ["entries"] = new JsonObject
            {
                ["45.000,0.500"] = WeatherCache.Entry(45, 0.5, now.AddHours(-2), 60, 17.5, later, now),
                ["46.000,0.500"] = WeatherCache.Entry(46, 0.5, now.AddHours(-30), 20, 9, later, now),
                ["45.000,45.000"] = WeatherCache.Entry(45, 45, now.AddHours(-2), 60, 17.5, later, now),
            },
            // The device's own place, three hours of longitude east of its clock.
            ["auto"] = new JsonObject { ["lat"] = 45, ["lon"] = 45 },
            ["places"] = new JsonObject { ["45.00,0.50"] = new JsonArray("Testville", "fr") },
        }.ToJsonString());
        var weather = new WeatherService();
        weather.Start();
        try
        {
            // "0,5" reads as 0.5, so the key is 45.000,0.500, and the place name comes from the
            // entry under the two-decimal key.
            var v = weather.Get((JsonObject)JsonNode.Parse("""{"lat":45,"lon":"0,5","name":"Testville"}""")!)["weather"]!;
            Assert.Equal("ok", v["status"]?.ToString());
            Assert.Equal("Testville", v["place"]?.ToString());
            Assert.Equal(17.5, (double)v["now"]!["temp"]!);
            // The 45/0.5 entry runs from two hours ago for 60 hours, so it covers all 25 hours
            // shown.
            Assert.Equal(25, v["hours"]!.AsArray().Count);
            // The hour's symbol, or the six-hour one where the hour has none.
            Assert.All(v["hours"]!.AsArray(), h => Assert.Equal(
                DateTimeOffset.FromUnixTimeMilliseconds((long)h!["t"]!).Hour == 12 ? "cloudy" : "partlycloudy_day", h["sym"]?.ToString()));
            // A whole day takes the symbol of its morning's twelve-hour window.
            Assert.Equal("fair_day", v["days"]![1]!["sym"]?.ToString());

            // The 46/0.5 entry starts 30 hours ago with 20 steps, so its last step is 11 hours old
            // and nothing covers the present.
            var old = weather.Get((JsonObject)JsonNode.Parse("""{"lat":46,"lon":0.5,"name":"Elsewhere"}""")!)["weather"]!;
            Assert.Equal("error", old["status"]?.ToString());
            Assert.Equal("The forecast is out of date.", old["message"]?.ToString());

            // A latitude of 91 is out of range, so the request falls back to the device's own
            // place under "auto", which here is the 45/45 entry.
            var auto = weather.Get((JsonObject)JsonNode.Parse("""{"lat":91,"lon":0.5}""")!);
            Assert.Equal("auto", auto["key"]?.ToString());
            // The Auto view keeps the device's clock, whatever the place's longitude says.
            Assert.Equal((long)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalSeconds, (long)auto["weather"]!["offset"]!);
        }
        finally { weather.Stop(); }
    }
}

/// <summary>
/// Seed runs against the hub's data folder before the hub starts, so the entry is already cached
/// when the module loads.
/// </summary>
public sealed class SeededWeatherHub : IslandHub
{
    /// <summary>
    /// Fixed once for the class, so the seeded steps and later checks share one hour.
    /// </summary>
    public static readonly DateTimeOffset Now = WeatherCache.Hour(DateTimeOffset.UtcNow);

    /// <summary>A place whose copy was due a minute ago, made from the forecast the server still has.</summary>
    protected override void Seed(string dataDir) =>
        File.WriteAllText(Path.Combine(dataDir, "weather-cache.json"), new JsonObject
        {
            ["v"] = 2,
            ["entries"] = new JsonObject { ["60.394,5.326"] = WeatherCache.Entry(60.394, 5.326, Now.AddHours(-1), 48, 42.5, DateTimeOffset.UtcNow.AddMinutes(-1), Now) },
        }.ToJsonString());
}

/// <summary>MET Norway's answers other than a new forecast, through the hub.</summary>
public sealed class WeatherHubTests(SeededWeatherHub island) : IClassFixture<SeededWeatherHub>
{
    HubHarness Hub => island.Hub;

    /// <summary>
    /// True only for a WEATHER push for this key whose weather body passes the match.
    /// </summary>
    static bool Weather(JsonObject m, string key, Func<JsonNode, bool> match) =>
        m["type"]?.ToString() == "WEATHER" && m["key"]?.ToString() == key && match(m["weather"]!);

    [Fact]
    public async Task An_unchanged_forecast_keeps_the_cached_steps()
    {
        await using var w = await Hub.WidgetAsync("island");
        // These coordinates are the seeded entry, which is overdue, so the module asks the server
        // again at once.
        await w.AskAsync("""{"type":"WEATHER_GET","lat":60.394,"lon":5.326,"name":"Bergen"}""");
        // The server has nothing newer, so the cached 42.5 stays the current temperature.
        var v = (await w.PushAsync(m => Weather(m, "60.394,5.326", x => x["status"]?.ToString() == "ok"), 30))["weather"]!;
        Assert.Equal(42.5, (double)v["now"]!["temp"]!);
        // The request uses three-decimal coordinates, the same as the cache key.
        Assert.Contains(island.Web.Weather.Requests, r => r.Contains("lat=60.394&lon=5.326"));
    }

    [Fact]
    public async Task Refusals_say_why_and_a_retry_wakes_a_failed_place()
    {
        await using var w = await Hub.WidgetAsync("island");
        // From here the fake forecast server answers every forecast request with this status.
        island.Web.Weather.ForecastStatus = 429;
        await w.AskAsync("""{"type":"WEATHER_GET","lat":52.52,"lon":13.389,"name":"Berlin"}""");
        // A 429 is reported as the server being busy, with a later retry.
        await w.PushAsync(m => Weather(m, "52.520,13.389", x => x["message"]?.ToString() == "MET Norway is busy. SysaLor will try again later."), 30);

        island.Web.Weather.ForecastStatus = 403;
        await w.AskAsync("""{"type":"WEATHER_GET","lat":48.854,"lon":2.348,"name":"Paris"}""");
        // A 403 is reported as a refusal.
        await w.PushAsync(m => Weather(m, "48.854,2.348", x => x["message"]?.ToString() == "MET Norway refused the forecast request."), 30);

        island.Web.Weather.ForecastStatus = 500;
        await w.AskAsync("""{"type":"WEATHER_GET","lat":35.677,"lon":139.764,"name":"Tokyo"}""");
        // Any other failing status is reported with its number.
        await w.PushAsync(m => Weather(m, "35.677,139.764", x => x["status"]?.ToString() == "error" && x["message"]?.ToString() == "MET Norway answered 500."), 30);

        // Null brings back normal forecast answers.
        island.Web.Weather.ForecastStatus = null;
        // Without retry the failed place waits out its backoff; with it, it is fetched again at once.
        await w.AskAsync("""{"type":"WEATHER_GET","lat":52.52,"lon":13.389,"name":"Berlin","retry":true}""");
        // Berlin failed earlier and would sit out its backoff; "retry" makes the module fetch it
        // again at once.
        await w.PushAsync(m => Weather(m, "52.520,13.389", x => x["status"]?.ToString() == "ok"), 30);
    }
}
