/*
 * Wraps the Govee developer HTTP API. Every public method goes through Call, which adds the key
 * header, wraps any POST payload in a requestId envelope, parses the JSON reply and turns error
 * codes into GoveeException. A 429 sets LimitedUntil, and until that time passes every call on
 * this instance throws before sending. Devices, State and Scenes pull arrays out of the reply and
 * return an empty array when the path is missing.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ZalmeDor.Govee;

/// <summary>
/// The Govee developer API (openapi.api.govee.com), used with the user's own API key.
/// </summary>
internal sealed class GvCloud
{
    public sealed class GoveeException(int code, string message) : Exception(message)
    {
        /// <summary>
        /// Holds the HTTP status or a non-zero, non-200 code from the reply body, with key
        /// rejections reported as 401 and rate limits as 429.
        /// </summary>
        public int Code { get; } = code;
    }

    /// <summary>
    /// One client shared by every instance, with pooled connections recycled every five minutes.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        // A timeout surfaces as an exception from SendAsync, not as a GoveeException.
        Timeout = TimeSpan.FromSeconds(12),
    };

    /// <summary>
    /// Joined to each path by plain concatenation, so it must not end in a slash.
    /// </summary>
    public string Base { get; set; } = "https://openapi.api.govee.com";

    /// <summary>Set when Govee says to slow down; until then, further calls fail at once.</summary>
    public DateTimeOffset LimitedUntil { get; private set; } = DateTimeOffset.MinValue;

    public async Task<JsonArray> Devices(string key)
        => (await Call(key, HttpMethod.Get, "/router/api/v1/user/devices", null))?["data"] as JsonArray ?? [];

    /// <summary>The capabilities reported in the device's state.</summary>
    public async Task<JsonArray> State(string key, string sku, string device)
        => (await Call(key, HttpMethod.Post, "/router/api/v1/device/state", new JsonObject
        {
            ["sku"] = sku, ["device"] = device,
        }))?["payload"]?["capabilities"] as JsonArray ?? [];

    public Task Control(string key, string sku, string device, string type, string instance, JsonNode value)
        => Call(key, HttpMethod.Post, "/router/api/v1/device/control", new JsonObject
        {
            ["sku"] = sku, ["device"] = device,
            ["capability"] = new JsonObject { ["type"] = type, ["instance"] = instance, ["value"] = value },
        });

    public async Task<JsonArray> Scenes(string key, string sku, string device, bool diy)
    {
        var response = await Call(key, HttpMethod.Post,
            diy ? "/router/api/v1/device/diy-scenes" : "/router/api/v1/device/scenes",
            new JsonObject { ["sku"] = sku, ["device"] = device });

        var result = new JsonArray();
        // Flattens the options of every capability into one array; DeepClone is needed because a
        // node that already has a parent cannot be added to another array.
        foreach (var capability in (response?["payload"]?["capabilities"] as JsonArray ?? []).OfType<JsonObject>())
            foreach (var option in (capability["parameters"]?["options"] as JsonArray ?? []).OfType<JsonObject>())
                result.Add(option.DeepClone());
        return result;
    }

    private async Task<JsonNode?> Call(string key, HttpMethod method, string path, JsonObject? payload)
    {
        if (DateTimeOffset.UtcNow < LimitedUntil)
            throw new GoveeException(429, "Govee asked to slow down; try again in a minute.");

        using var request = new HttpRequestMessage(method, Base + path);
        request.Headers.TryAddWithoutValidation("Govee-API-Key", key);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // GET passes a null payload and sends no body; POST bodies look like {"requestId": new
        // GUID, "payload": payload}.
        if (payload != null)
            request.Content = new StringContent(
                new JsonObject { ["requestId"] = Guid.NewGuid().ToString(), ["payload"] = payload }.ToJsonString(),
                Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        JsonNode? parsed = null;
        // A non-JSON body leaves parsed null, so error messages fall back to ReasonPhrase.
        try { parsed = JsonNode.Parse(body); } catch { /* not JSON */ }
        int code = (int)response.StatusCode;
        // A body code overrides the HTTP status: HTTP 200 with body code 400 yields 400 and throws
        // below, while a body code of 200 or 0 keeps the status.
        if (parsed?["code"] is JsonValue codeValue && codeValue.TryGetValue(out int inner) && inner is not (200 or 0))
            code = inner;

        if (code == (int)HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Uses only the seconds form of Retry-After; without it, the wait is 60 seconds.
            LimitedUntil = DateTimeOffset.UtcNow.AddSeconds(
                response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 60);
            throw new GoveeException(429, "Govee asked to slow down; try again in a minute.");
        }

        if (code is 401 or 403)
            throw new GoveeException(401, "Govee didn't accept the API key.");
        if (code >= 400 || !response.IsSuccessStatusCode)
            throw new GoveeException(code,
                "Govee: " + (parsed?["msg"]?.ToString() ?? parsed?["message"]?.ToString() ?? response.ReasonPhrase ?? "error"));

        // On success the whole parsed body is returned, or null if it was not JSON.
        return parsed;
    }
}
