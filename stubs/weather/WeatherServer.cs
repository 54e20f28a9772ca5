// Stand-in for the weather service's two outside servers, as the island's WeatherService calls them:
// MET Norway's Locationforecast 2.0 "complete" (https://api.met.no/weatherapi/locationforecast/2.0/complete)
// and Nominatim's search and reverse look-ups (https://nominatim.openstreetmap.org/search, /reverse).
// The forecast is worked out from the coordinates and the clock, with Expires/Last-Modified and 304 on
// If-Modified-Since as MET Norway sends them; places come from a small gazetteer that search matches by
// name and reverse by distance. Reached through stubs/httpsproxy.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Weather;

public sealed class WeatherServer
{
    public const string MetHost = "api.met.no";
    public const string NominatimHost = "nominatim.openstreetmap.org";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>When set, the forecast answers with this status instead (203 still carries a body).</summary>
    public int? ForecastStatus { get; set; }
    /// <summary>Every request as "host path?query | User-Agent".</summary>
    public List<string> Requests { get; } = new();

    public sealed record Place(string Name, string State, string County, string Country, string Cc, double Lat, double Lon);

    /// <summary>The gazetteer search and reverse read. Nominatim lists a city and its municipality
    /// as two objects of the same name, so some names are here twice.</summary>
    public List<Place> Places { get; } = new()
    {
        new("Oslo", "", "", "Norway", "no", 59.9133, 10.7389),
        new("Oslo", "", "", "Norway", "no", 59.9139, 10.7522),
        new("Bergen", "Vestland", "", "Norway", "no", 60.3943, 5.3259),
        new("Stockholm", "", "Stockholms län", "Sweden", "se", 59.3251, 18.0711),
        new("Berlin", "Berlin", "", "Germany", "de", 52.5170, 13.3889),
        new("Paris", "Île-de-France", "", "France", "fr", 48.8535, 2.3484),
        new("Paris", "Texas", "Lamar County", "United States", "us", 33.6609, -95.5555),
        new("Tokyo", "Tokyo", "", "Japan", "jp", 35.6769, 139.7639),
        new("Longyearbyen", "Svalbard", "", "Norway", "no", 78.2232, 15.6469),
    };

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/weatherapi/locationforecast/2.0/complete", Forecast).RequireHost(MetHost);
        app.MapGet("/search", Search).RequireHost(NominatimHost);
        app.MapGet("/reverse", Reverse).RequireHost(NominatimHost);
    }

    void Note(HttpContext c)
    {
        lock (Requests) Requests.Add($"{c.Request.Host.Host}{c.Request.Path}{c.Request.QueryString} | {c.Request.Headers.UserAgent}");
    }

    /// <summary>
    /// Only lat and lon are read; the altitude query that Locationforecast accepts is ignored in
    /// this stub.
    /// </summary>
    IResult Forecast(HttpContext c)
    {
        Note(c);
        if (!double.TryParse(c.Request.Query["lat"], NumberStyles.Float, Inv, out var lat) ||
            !double.TryParse(c.Request.Query["lon"], NumberStyles.Float, Inv, out var lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            return Results.BadRequest("lat and lon are required");
        // MET Norway refuses a request that does not say who is asking.
        if (string.IsNullOrWhiteSpace(c.Request.Headers.UserAgent)) return Results.StatusCode(403);
        if (ForecastStatus is int s and not 203) return Results.StatusCode(s);

        var now = DateTimeOffset.UtcNow;
        // The model runs every hour; a copy made since the client's is a new one.
        var modified = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero);
        c.Response.Headers.LastModified = modified.ToString("R");
        c.Response.Headers.Expires = now.AddMinutes(30).ToString("R");
        c.Response.Headers.Date = now.ToString("R");
        if (DateTimeOffset.TryParse(c.Request.Headers.IfModifiedSince, Inv, DateTimeStyles.AssumeUniversal, out var since) && since >= modified)
            return Results.StatusCode(304);
        c.Response.StatusCode = ForecastStatus ?? 200;
        return Results.Text(Timeseries(lat, lon, modified).ToJsonString(), "application/json");
    }

    /// <summary>Hourly steps for 60 hours, then six-hourly to nine days, from a climate of the latitude
    /// and a day cycle of the longitude's solar time.</summary>
    static JsonObject Timeseries(double lat, double lon, DateTimeOffset from)
    {
        var ts = new JsonArray();
        double baseTemp = 27 - Math.Abs(lat) * 0.45;
        for (var t = from; t < from.AddDays(9); t = t.AddHours(t < from.AddHours(60) ? 1 : 6))
        {
            double solar = (t.UtcDateTime.Hour + lon / 15 + 24) % 24;
            double temp = Math.Round(baseTemp + 5 * Math.Sin((solar - 9) / 24 * 2 * Math.PI), 1);
            double cloud = 50 + 50 * Math.Sin((t.ToUnixTimeSeconds() / 3600.0 + lat) / 17);
            double rain = cloud > 80 ? Math.Round((cloud - 80) / 10, 1) : 0;
            bool day = solar is >= 6 and < 18;
            string Sym() => rain > 0 ? (rain > 1.5 ? "heavyrain" : "rain") : cloud > 60 ? "cloudy" : cloud > 30 ? (day ? "partlycloudy_day" : "partlycloudy_night") : (day ? "clearsky_day" : "clearsky_night");
            JsonObject Window(double hours) => new()
            {
                ["summary"] = new JsonObject { ["symbol_code"] = Sym() },
                ["details"] = new JsonObject { ["precipitation_amount"] = Math.Round(rain * hours, 1), ["probability_of_precipitation"] = Math.Round(Math.Clamp(cloud - 20, 0, 100)) },
            };
            var data = new JsonObject
            {
                ["instant"] = new JsonObject { ["details"] = new JsonObject
                {
                    ["air_temperature"] = temp, ["wind_speed"] = Math.Round(2 + cloud / 25, 1),
                    ["wind_from_direction"] = Math.Round((cloud * 3.6) % 360), ["relative_humidity"] = Math.Round(40 + cloud / 2),
                } },
                ["next_6_hours"] = Window(6),
                ["next_12_hours"] = Window(12),
            };
            if (t < from.AddHours(60)) data["next_1_hours"] = Window(1);
            ts.Add(new JsonObject { ["time"] = t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv), ["data"] = data });
        }
        // Locationforecast also gives altitude as a third coordinate and units under meta; this
        // stub gives only longitude and latitude, and no units.
        return new JsonObject
        {
            ["type"] = "Feature",
            ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(lon, lat) },
            ["properties"] = new JsonObject
            {
                ["meta"] = new JsonObject { ["updated_at"] = from.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv) },
                ["timeseries"] = ts,
            },
        };
    }

    IResult Search(HttpContext c)
    {
        Note(c);
        var q = ((string?)c.Request.Query["q"] ?? "").Trim();
        // Nominatim caps limit at 40; this stub lets it reach 50.
        int limit = int.TryParse(c.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 50) : 10;
        var hits = new JsonArray();
        // Matching is by the start of the name, or of name and country, so "Ber" finds Bergen and
        // Berlin; Nominatim's search is not a prefix match like this.
        if (q.Length > 0)
            foreach (var p in Places.Where(p => p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                         || (p.Name + ", " + p.Country).StartsWith(q, StringComparison.OrdinalIgnoreCase)).Take(limit))
                hits.Add(new JsonObject
                {
                    ["lat"] = p.Lat.ToString("0.0000000", Inv), ["lon"] = p.Lon.ToString("0.0000000", Inv), ["name"] = p.Name,
                    ["display_name"] = string.Join(", ", new[] { p.Name, p.County, p.State, p.Country }.Where(x => x.Length > 0)),
                    ["address"] = Address(p, "city"),
                });
        return Results.Text(hits.ToJsonString(), "application/json");
    }

    IResult Reverse(HttpContext c)
    {
        Note(c);
        if (!double.TryParse(c.Request.Query["lat"], NumberStyles.Float, Inv, out var lat) ||
            !double.TryParse(c.Request.Query["lon"], NumberStyles.Float, Inv, out var lon))
            return Results.Text(new JsonObject { ["error"] = "Parameter 'lat' and 'lon' are required" }.ToJsonString(), "application/json", statusCode: 400);
        var near = Places.Select(p => (p, km: Km(lat, lon, p.Lat, p.Lon))).OrderBy(x => x.km).FirstOrDefault();
        if (near.p is null || near.km > 50)
            return Results.Text(new JsonObject { ["error"] = "Unable to geocode" }.ToJsonString(), "application/json");
        var p = near.p;
        return Results.Text(new JsonObject
        {
            ["lat"] = p.Lat.ToString("0.0000000", Inv), ["lon"] = p.Lon.ToString("0.0000000", Inv), ["name"] = p.Name,
            ["address"] = Address(p, near.km < 10 ? "city" : "town"),
        }.ToJsonString(), "application/json");
    }

    static JsonObject Address(Place p, string kind)
    {
        var a = new JsonObject { [kind] = p.Name };
        if (p.County.Length > 0) a["county"] = p.County;
        if (p.State.Length > 0) a["state"] = p.State;
        a["country"] = p.Country;
        a["country_code"] = p.Cc;
        return a;
    }

    static double Km(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}
