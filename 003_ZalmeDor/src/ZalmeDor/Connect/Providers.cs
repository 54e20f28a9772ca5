using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeDor.Connect;

/// <summary>
/// Every service the client can connect to, and the details that are not the give
/// away. The client IDs are public, the same way a phone's is. Nothing here is secret.
/// </summary>
public static class Providers
{
    /// <summary>The host the OAuth proxy runs on. It only ever exchanges a code
    /// that came from an identical request, so PKCE comes out unchanged either way.</summary>
    public const string RelayBase = "https://zalmedor.com";

    /// <summary>
    /// ReadMe returns null without a login. Name falls back to the login when name is missing or
    /// empty.
    /// </summary>
    public static readonly ProviderSpec GitHub = new()
    {
        Id        = "github",
        Name      = "GitHub",
        Flow      = ConnectFlow.DeviceCode,

        ClientId  = "<github-client-id>",
        Scopes    = ["read:user", "notifications", "repo"],

        // Device flow, no client secret needed. No PKCE and no refresh token.
        DeviceUrl = "https://github.com/login/device/code",
        TokenUrl  = "https://github.com/login/oauth/access_token",

        ApiBases  = ["https://api.github.com"],
        ApiHeaders =
        {
            ["Accept"]               = "application/vnd.github+json",
            ["X-GitHub-Api-Version"] = "2022-11-28",
        },
        MeUrl     = "https://api.github.com/user",
        ReadMe    = j => j["login"] is null ? null : new AccountUser(
                        Str(j, "id"), Str(j, "login"),
                        Str(j, "name") is { Length: > 0 } n ? n : Str(j, "login"),
                        Str(j, "avatar_url"), Str(j, "html_url")),
        // Classic tokens cannot be revoked from the API, so this deep-links to
        // the page where the PAT itself lives. The device-flow token always can.
        ManageUrl = "https://github.com/settings/applications",
        Brand     = "#24292f",
    };

    /// <summary>
    /// PerServer, so the URLs below are paths on the user's instance and the spec is available
    /// without a ClientId. ReadMe is null only when both location_name and version are missing.
    /// With only version present, Id and Login are "" and Name is "Home Assistant".
    /// </summary>
    public static readonly ProviderSpec HomeAssistant = new()
    {
        Id        = "homeassistant",
        Name      = "Home Assistant",
        Flow      = ConnectFlow.IndieAuth,
        PerServer = true,

        // The browser has to reach the instance first.
        DefaultPort  = 8123,
        AuthorizeUrl = "/auth/authorize",
        TokenUrl     = "/auth/token",
        RevokeUrl    = "/auth/revoke",

        ApiBases    = ["/api"],
        PageRequests = false,  // /api lives on the instance, not the relay

        MeUrl     = "/api/config",
        ReadMe    = j => j["location_name"] is null && j["version"] is null ? null : new AccountUser(
                        Str(j, "location_name"), Str(j, "location_name"),
                        Str(j, "location_name") is { Length: > 0 } n ? n : "Home Assistant",
                        "", ""),
        ManageUrl = "/profile/security",

        MdnsService = "_home-assistant._tcp.local",
        ProbeUrls   = ["http://homeassistant.local:8123", "http://homeassistant:8123"],
        ProbePath   = "/manifest.json",
        ProbeMark   = "Home Assistant",
        Brand       = "#18bcf2",
    };

    public static readonly ProviderSpec Kick = new()
    {
        Id        = "kick",
        Name      = "Kick",
        Flow      = ConnectFlow.Relay,

        ClientId  = "<kick-client-id>",
        // Everything the app does, all under one authorization so the user
        // is only asked once and can take the lot away in one click.
        Scopes    = ["user:read", "channel:read", "channel:write", "chat:write",
                     "events:subscribe", "kicks:read", "moderation:ban", "moderation:chat_message:manage"],

        // No revocation endpoint, and the access token itself expires in
        // about two hours, so sign-out only forgets it locally and the page
        // under ManageUrl deep-links to the app registration the lot lives under.
        AuthorizeUrl = "https://id.kick.com/oauth/authorize",
        RevokeUrl    = "",

        ApiBases  = ["https://api.kick.com/public/v1", "https://api.kick.com/public/v2"],
        ApiHeaders = { ["Accept"] = "application/json" },
        MeUrl     = "https://api.kick.com/public/v1/users",
        ReadMe    = j => (j["data"] as JsonArray) is { Count: > 0 } d && d[0] is JsonObject u && u["user_id"] is not null ? new AccountUser(
                        Str(u, "user_id"), Str(u, "name"), Str(u, "name"),
                        Str(u, "profile_picture"), "https://kick.com/" + Str(u, "name").ToLowerInvariant().Replace('_', '-')) : null,
        ManageUrl = "https://kick.com/settings/connections",
        Brand     = "#53fc18",
    };

    /// <summary>
    /// ReadMe is null without a top-level id. Id and Avatar come from bot.owner.user when present,
    /// else from the top level. Login falls back to the top-level name, and Name is the workspace
    /// name or "Notion". Scopes stays empty.
    /// </summary>
    public static readonly ProviderSpec Notion = new()
    {
        Id        = "notion",
        Name      = "Notion",
        Flow      = ConnectFlow.Relay,

        ClientId     = "<notion-client-id>",
        AuthorizeUrl = "https://api.notion.com/v1/oauth/authorize",
        // The grant picker defaults to pairing on one specific page,
        // but the app reads across the whole workspace.
        AuthorizeParams = { ["owner"] = "user" },

        // The secret never reaches the installed app.
        ApiBases   = ["https://api.notion.com/v1"],
        ApiHeaders = { ["Notion-Version"] = "2025-09-03" },
        MeUrl      = "https://api.notion.com/v1/users/me",
        ReadMe     = j => j["id"] is null ? null : new AccountUser(
                        Str(j["bot"]?["owner"]?["user"] ?? j, "id"),
                        Str(j["bot"]?["owner"]?["user"] ?? j, "name") is { Length: > 0 } n ? n : Str(j, "name"),
                        j["bot"] is { } b && Str(b, "workspace_name") is { Length: > 0 } w ? w : "Notion",
                        Str(j["bot"]?["owner"]?["user"] ?? j, "avatar_url"), "https://www.notion.so"),
        ManageUrl  = "https://www.notion.so/profile/integrations",
        Brand      = "#191919",
    };

    /// <summary>
    /// Scopes stays empty, because the grant is requested only through user_scope. ReadMe needs ok
    /// to be the JSON boolean true, since GetValue&lt;bool&gt; throws on any other kind of value,
    /// and it also needs a user_id. Avatar is always "".
    /// </summary>
    public static readonly ProviderSpec Slack = new()
    {
        Id        = "slack",
        Name      = "Slack",
        Flow      = ConnectFlow.Relay,

        ClientId     = "<slack-client-id>",
        // Slack signs the whole request, not just the user id, and PKCE has
        // to be provable in it, so this rides the request itself.
        Pkce         = false,
        AuthorizeUrl = "https://slack.com/oauth/v2/authorize",
        // Slack's user scopes are one string, comma-separated, not a space list.
        // dnd:write lets the presence dot record itself with Slack, so people
        // who message you from the Slack app see the right state too.
        // Asking for one grant that covers reading and running, so a user is
        // not walked back through consent each time they want to act.
        AuthorizeParams =
        {
            ["user_scope"] = "channels:read,groups:read,im:read,mpim:read,"
                           + "channels:history,groups:history,im:history,mpim:history,"
                           + "users:read,users.profile:read,users.profile:write,users:write,"
                           + "dnd:read,dnd:write,"
                           + "search:read,"
                           + "chat:write",
        },

        ApiBases     = ["https://slack.com/api"],
        MeUrl        = "https://slack.com/api/auth.test",
        ReadMe       = j => j["ok"]?.GetValue<bool>() != true ? null : j["user_id"] is null ? null : new AccountUser(
                          Str(j, "user_id"), Str(j, "user"), Str(j, "user"),
                          "", Str(j, "url")),
        ManageUrl    = "https://slack.com/apps/manage",
        Brand        = "#4a154b",
    };

    /// <summary>
    /// All five specs, in this order, whether or not they are Available.
    /// </summary>
    public static IReadOnlyList<ProviderSpec> All { get; } =
        [GitHub, HomeAssistant, Kick, Notion, Slack];

    /// <summary>
    /// The value at a path as text. These providers put the same thing in a
    /// string, a number or a boolean depending on the endpoint, and the stored
    /// shape for it has to stay the same.
    /// </summary>
    internal static string Str(JsonNode j, string key)
    {
        // j must be an object, because the string indexer throws on arrays and values. A missing
        // key or JSON null gives "". Strings come back unquoted and other values as JSON text, so
        // 12345 gives "12345" and true gives "true".
        var n = j[key];
        return n is null ? "" :
               n is JsonValue v && v.TryGetValue<string>(out var s) ? s :
               n.ToJsonString().Trim('"');
    }
}
