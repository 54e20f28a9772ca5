// Stand-in for Kick's sign-in page (id.kick.com/oauth/authorize, exchanged through the relay) and the parts of
// its public API (api.kick.com/public/v1 and v2) the Kick module reads and writes: the user, the own channel,
// the livestream, categories, chat (send, delete), bans and timeouts, and the KICKs leaderboard. Each write
// needs its scope and changes what the next read shows. Live, viewers and a 429 are switched from outside.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Connect;

/// <summary>
/// Every route runs through Api, which answers a pending 429 once and clears it. Api then checks
/// the bearer grant and its scope through the shared ConnectStandIn, parses any JSON body and runs
/// the handler under one lock, so Title, CategoryId, Chat and Bans change in step with what the
/// next read returns.
/// </summary>
public sealed class KickStandIn : IStandInRoutes
{
    public const int UserId = 424242;
    public const string Name = "Stand_In";
    const string V1 = "/api.kick.com/public/v1";
    const string V2 = "/api.kick.com/public/v2";

    ConnectStandIn _s = null!;
    readonly object _gate = new();

    public bool Live { get; set; } = true;
    public int Viewers { get; set; } = 1234;
    /// <summary>When above 0, the next API answer is a 429 with this retry-after.</summary>
    public int RetryAfter { get; set; }

    public string Title { get; private set; } = "Stand-in stream";
    public int CategoryId { get; private set; } = 15;
    /// <summary>Chat messages sent through the API, by id.</summary>
    public ConcurrentDictionary<string, string> Chat { get; } = new();
    /// <summary>Banned user ids, with the minutes of a timeout (0 for a ban).</summary>
    public ConcurrentDictionary<int, int> Bans { get; } = new();

    /// <summary>
    /// Kick has many more categories. Here only these five exist, so any other category_id is
    /// refused and the category search can only ever find these.
    /// </summary>
    static readonly (int Id, string Name)[] Categories =
        [(15, "Just Chatting"), (28, "Slots & Casino"), (101, "Minecraft"), (102, "Fortnite"), (103, "Music")];

    public void Map(IEndpointRouteBuilder app, ConnectStandIn s)
    {
        _s = s;
        app.MapGet("/id.kick.com/oauth/authorize", ctx => s.Relay.Authorize(ctx, "kick", Name));

        app.MapGet(V1 + "/users", ctx => Api(ctx, "user:read", _ => Ok(new JsonArray(new JsonObject
        {
            ["user_id"] = UserId, ["name"] = Name, ["email"] = "stand-in@kick.test",
            ["profile_picture"] = "https://files.kick.test/images/user/424242/profile.webp",
        }))));
        app.MapGet(V1 + "/channels", ctx => Api(ctx, "channel:read", _ => Ok(new JsonArray(Channel()))));
        app.MapMethods(V1 + "/channels", ["PATCH"], ctx => Api(ctx, "channel:write", b =>
        {
            if (b?["category_id"] is JsonValue cv)
            {
                if (!cv.TryGetValue<int>(out var id) || Categories.All(c => c.Id != id)) return Error(400, "Invalid category_id");
                CategoryId = id;
            }
            if (b?["stream_title"] is JsonValue tv)
            {
                var t = tv.ToString();
                if (t.Length is 0 or > 140) return Error(400, "Invalid stream_title");
                Title = t;
            }
            return (204, null);
        }));
        app.MapGet(V1 + "/livestreams", ctx => Api(ctx, "channel:read", _ =>
        {
            var who = ctx.Request.Query["broadcaster_user_id"].ToString();
            if (!Live || who.Length > 0 && who != UserId.ToString()) return Ok(new JsonArray());
            return Ok(new JsonArray(new JsonObject
            {
                ["broadcaster_user_id"] = UserId, ["channel_id"] = 9001, ["slug"] = "stand-in", ["stream_title"] = Title,
                ["viewer_count"] = Viewers, ["started_at"] = _started.ToString("o"), ["category"] = Category(CategoryId),
                ["thumbnail"] = "https://files.kick.test/thumbnails/9001.webp", ["language"] = "en", ["has_mature_content"] = false,
            }));
        }));
        app.MapGet(V2 + "/categories", ctx => Api(ctx, null, _ =>
        {
            var name = ctx.Request.Query["name"].ToString();
            var limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 25;
            return Ok(new JsonArray(Categories.Where(c => name.Length == 0 || c.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                .Take(limit).Select(c => (JsonNode?)Category(c.Id)).ToArray()));
        }));
        app.MapPost(V1 + "/chat", ctx => Api(ctx, "chat:write", b =>
        {
            var text = b?["content"]?.ToString() ?? "";
            if (text.Length is 0 or > 500 || b?["broadcaster_user_id"]?.ToString() != UserId.ToString()) return Error(400, "Invalid request");
            var id = Guid.NewGuid().ToString();
            Chat[id] = text;
            return Ok(new JsonObject { ["is_sent"] = true, ["message_id"] = id });
        }));
        app.MapDelete(V1 + "/chat/{id}", (HttpContext ctx, string id) => Api(ctx, "moderation:chat_message:manage", __ =>
            Chat.TryRemove(id, out var gone) ? (204, null) : Error(404, "Message not found")));
        app.MapPost(V1 + "/moderation/bans", ctx => Api(ctx, "moderation:ban", b =>
        {
            if (b?["user_id"] is not JsonValue uv || !uv.TryGetValue<int>(out var user) || b["broadcaster_user_id"]?.ToString() != UserId.ToString())
                return Error(400, "Invalid request");
            var minutes = b["duration"] is JsonValue dv && dv.TryGetValue<int>(out var d) ? d : 0;
            if (minutes is < 0 or > 10080) return Error(400, "Invalid duration");
            Bans[user] = minutes;
            return Ok(new JsonObject());
        }));
        app.MapDelete(V1 + "/moderation/bans", ctx => Api(ctx, "moderation:ban", b =>
            b?["user_id"] is JsonValue uv && uv.TryGetValue<int>(out var user) && Bans.TryRemove(user, out _)
                ? Ok(new JsonObject()) : Error(404, "User is not banned")));
        // These boards are fixed and come back the same whatever KICKs were sent, while Kick's
        // boards follow real gifts.
        app.MapGet(V1 + "/kicks/leaderboard", ctx => Api(ctx, "kicks:read", _ =>
        {
            JsonArray Board(params (string User, int Amount)[] rows) => new(rows.Select((r, i) => (JsonNode?)new JsonObject
                { ["rank"] = i + 1, ["user_id"] = 700 + i, ["username"] = r.User, ["gifted_amount"] = r.Amount }).ToArray());
            return Ok(new JsonObject
            {
                ["lifetime"] = Board(("big_fan", 5000), ("regular", 1200)),
                ["month"] = Board(("regular", 300)),
                ["week"] = Board(),
            });
        }));
    }

    readonly DateTimeOffset _started = DateTimeOffset.UtcNow.AddMinutes(-42);

    JsonObject Channel() => new()
    {
        ["broadcaster_user_id"] = UserId, ["slug"] = "stand-in", ["stream_title"] = Title,
        ["channel_description"] = "A channel that only lives here.", ["banner_picture"] = "https://files.kick.test/banner/9001.webp",
        ["category"] = Category(CategoryId),
        ["stream"] = new JsonObject
        {
            ["is_live"] = Live, ["viewer_count"] = Live ? Viewers : 0, ["start_time"] = Live ? _started.ToString("o") : "0001-01-01T00:00:00Z",
            ["thumbnail"] = Live ? "https://files.kick.test/thumbnails/9001.webp" : "", ["url"] = "", ["language"] = "en", ["is_mature"] = false,
        },
    };

    static JsonObject Category(int id) => new()
    {
        ["id"] = id, ["name"] = Categories.First(c => c.Id == id).Name, ["thumbnail"] = $"https://files.kick.test/category/{id}.webp",
    };

    static (int, JsonNode?) Ok(JsonNode data) => (200, new JsonObject { ["data"] = data, ["message"] = "OK" });
    static (int, JsonNode?) Error(int status, string message) => (status, new JsonObject { ["data"] = new JsonObject(), ["message"] = message });

    /// <summary>Checks the token and its scope, reads a JSON body, then runs the handler under the lock.</summary>
    async Task Api(HttpContext ctx, string? scope, Func<JsonNode?, (int Status, JsonNode? Body)> handle)
    {
        if (RetryAfter > 0)
        {
            ctx.Response.Headers["Retry-After"] = RetryAfter.ToString();
            RetryAfter = 0;
            await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "Too Many Requests" }, 429);
            return;
        }
        if (_s.Bearer(ctx, "kick") is not { } g) { await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "Unauthorized" }, 401); return; }
        if (scope is not null && !g.Scopes.Contains(scope)) { await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "Forbidden: missing scope " + scope }, 403); return; }
        JsonNode? body = null;
        if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.ContentType.ToString().Contains("json"))
        {
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch { await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "Invalid JSON" }, 400); return; }
        }
        (int status, JsonNode? answer) r;
        lock (_gate) r = handle(body);
        if (r.answer is null) ctx.Response.StatusCode = r.status;
        else await ConnectStandIn.Json(ctx, r.answer, r.status);
    }
}
