/*
 * Holds the paired app's credentials and the OAuth tokens in static properties and mirrors them to
 * a JSON file under the user's local application data folder. Load runs once at startup and
 * replaces the in-memory values from the file; every setter takes the lock, changes the values and
 * then calls Save, which rewrites the whole file. Tokens are kept both as one current
 * access/refresh pair and per account, keyed by user id, with the shared refresh token as the
 * fallback for an account that has none.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeckordHelper;

/// <summary>
/// Persists the paired app's client_id/secret and the OAuth token so the helper
/// keeps working across restarts without re-pairing.
/// </summary>
static class HelperConfig
{
    /// <summary>
    /// Guards the setters and lookups; Load and Save do not take it themselves, and Save is only
    /// called from inside a locked setter.
    /// </summary>
    static readonly object Lock = new();
    public static string ClientId { get; private set; } = "";
    public static string ClientSecret { get; private set; } = "";
    public static string AccessToken { get; private set; } = "";
    public static string RefreshToken { get; private set; } = "";

    /// <summary>
    /// Access tokens per account user id; RefreshTokens holds the matching refresh tokens under the
    /// same keys.
    /// </summary>
    public static Dictionary<string, string> Tokens { get; private set; } = new();
    public static Dictionary<string, string> RefreshTokens { get; private set; } = new();

    public static bool HasCreds =>
        !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Deckord", "helper-config.json");

    public static void Load()
    {
        try
        {
            // With no file, or one whose root is not a JSON object, every value keeps its empty
            // default.
            if (!File.Exists(ConfigPath)) return;
            var text = File.ReadAllText(ConfigPath);
            var node = JsonNode.Parse(text) as JsonObject;
            if (node == null) return;
            // A missing field reads as an empty string; a field of another JSON type throws, and
            // the catch below logs it, keeping the fields already assigned.
            ClientId = node["clientId"]?.GetValue<string>() ?? "";
            ClientSecret = node["clientSecret"]?.GetValue<string>() ?? "";
            AccessToken = node["accessToken"]?.GetValue<string>() ?? "";
            RefreshToken = node["refreshToken"]?.GetValue<string>() ?? "";
            Tokens = new Dictionary<string, string>();
            if (node["tokens"] is JsonObject toks)
            {
                foreach (var kv in toks)
                {
                    // Only non-empty string entries are kept, so an entry of another type or an
                    // empty token is skipped rather than failing the load.
                    if (kv.Value is JsonValue v && v.TryGetValue<string>(out var t) && t != "")
                    {
                        Tokens[kv.Key] = t;
                    }
                }
            }
            RefreshTokens = new Dictionary<string, string>();
            if (node["refreshTokens"] is JsonObject rts)
            {
                foreach (var kv in rts)
                {
                    if (kv.Value is JsonValue v && v.TryGetValue<string>(out var t) && t != "")
                    {
                        RefreshTokens[kv.Key] = t;
                    }
                }
            }
            Log.Write($"Config loaded (creds: {HasCreds}, token: {!string.IsNullOrEmpty(AccessToken)}, accounts: {Tokens.Count})");
        }
        catch (Exception ex)
        {
            Log.Write("Config load failed: " + ex.Message);
        }
    }

    public static void SetCreds(string clientId, string clientSecret)
    {
        lock (Lock)
        {
            // Switching apps invalidates whatever was tokened for the old one.
            var changed = clientId != ClientId || clientSecret != ClientSecret;
            ClientId = clientId?.Trim() ?? "";
            ClientSecret = clientSecret?.Trim() ?? "";
            // On a change the current access token and every per-account access token are dropped;
            // refresh tokens are kept.
            if (changed)
            {
                AccessToken = "";
                Tokens.Clear();
            }
            Save();
        }
    }

    /// <summary>
    /// Stores a token: the engagement transport's own (no userId) or one account's,
    /// with the refresh token to go with it when one arrived.
    /// </summary>
    public static void SetToken(string access, string userId = null, string refresh = null)
    {
        lock (Lock)
        {
            // A null or empty access token clears the current pair; a non-empty one keeps the old
            // refresh token unless a new one is passed.
            AccessToken = access ?? "";
            if (string.IsNullOrEmpty(access))
            {
                RefreshToken = "";
            }
            else if (refresh != null)
            {
                RefreshToken = refresh;
            }
            // With a user id the value also goes to that account: empty removes both its tokens,
            // otherwise the access token is stored and the refresh token only when given. Example:
            // SetToken("a", "42") after an earlier refresh "r" for 42 leaves Tokens["42"]="a" and
            // RefreshTokens["42"]="r".
            if (!string.IsNullOrEmpty(userId))
            {
                if (string.IsNullOrEmpty(access))
                {
                    Tokens.Remove(userId);
                    RefreshTokens.Remove(userId);
                }
                else
                {
                    Tokens[userId] = access;
                    if (refresh != null) RefreshTokens[userId] = refresh;
                }
            }
            Save();
        }
    }

    public static string TokenFor(string userId)
    {
        lock (Lock)
        {
            // Returns empty for a null or empty id or an unknown account; it never falls back to
            // the current AccessToken.
            return !string.IsNullOrEmpty(userId) && Tokens.TryGetValue(userId, out var t) ? t : "";
        }
    }

    /// <summary>The refresh token that goes with an account's access token.</summary>
    public static string RefreshFor(string userId)
    {
        lock (Lock)
        {
            // Unlike TokenFor, an account without its own refresh token, or a null or empty id,
            // gets the shared RefreshToken.
            return !string.IsNullOrEmpty(userId) && RefreshTokens.TryGetValue(userId, out var t)
                ? t : RefreshToken;
        }
    }

    /// <summary>
    /// Unpairs: forgets the app and every token.
    /// </summary>
    public static void Forget()
    {
        lock (Lock)
        {
            ClientId = "";
            ClientSecret = "";
            AccessToken = "";
            RefreshToken = "";
            Tokens.Clear();
            RefreshTokens.Clear();
            Save();
        }
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            var toks = new JsonObject();
            foreach (var kv in Tokens) toks[kv.Key] = kv.Value;
            var rts = new JsonObject();
            foreach (var kv in RefreshTokens) rts[kv.Key] = kv.Value;
            var node = new JsonObject
            {
                ["clientId"] = ClientId,
                ["clientSecret"] = ClientSecret,
                ["accessToken"] = AccessToken,
                ["refreshToken"] = RefreshToken,
                ["tokens"] = toks,
                ["refreshTokens"] = rts
            };
            // Write failures are only logged; the in-memory values stay changed, so the file can
            // lag behind them until the next successful save.
            File.WriteAllText(ConfigPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Write("Config save failed: " + ex.Message);
        }
    }
}
