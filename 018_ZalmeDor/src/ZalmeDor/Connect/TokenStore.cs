/*
 * Saves and loads one sign-in Token per provider id, as a DPAPI-encrypted JSON file named after
 * the id with a .dat extension. Save serialises the token, encrypts it for the current Windows
 * user with id-specific entropy, and replaces the file through a temporary copy. Load reverses
 * this and rebuilds the Token. Neither method throws: failures are logged, Save drops the write
 * and Load returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalmeDor.Connect;

/// <summary>
/// The saved sign-in, encrypted to this Windows account. There's no passphrase to type: the key
/// lives in the OS alongside the rest of the account's secrets, and the file on disk means nothing
/// on another PC or to another user.
/// </summary>
internal sealed class TokenStore
{
    private readonly string _dir;
    private readonly Action<string> _log;

    public TokenStore(string dir, Action<string> log)
    {
        _dir = dir;
        _log = log;
    }

    private string PathOf(string id) => Path.Combine(_dir, id + ".dat");

    /// <summary>Mixed into the key, so the file doesn't open anywhere except this app's token store
    /// (plain DPAPI already restricts it to this Windows account).</summary>
    private static byte[] Entropy(string id) => Encoding.UTF8.GetBytes("ZalmeDor.Connect.v1." + id);

    public void Save(string id, Token t)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var u = t.User;
            // An expiry of MaxValue, meaning none, is stored as null, and an empty server or
            // client id is stored as null; Load maps both back.
            var json = new JsonObject
            {
                ["access"] = t.Access,
                ["refresh"] = t.Refresh,
                ["expires"] = t.Expires == DateTimeOffset.MaxValue ? null : t.Expires.ToString("o"),
                ["scopes"] = new JsonArray(t.Scopes.Select(s => (JsonNode?)s).ToArray()),
                ["connected"] = t.Connected.ToString("o"),
                ["server"] = t.Server.Length > 0 ? t.Server : null,
                ["clientId"] = t.ClientId.Length > 0 ? t.ClientId : null,
                ["user"] = u is null ? null : new JsonObject
                {
                    ["id"] = u.Id,
                    ["login"] = u.Login,
                    ["name"] = u.Name,
                    ["avatar"] = u.Avatar,
                    ["url"] = u.Url,
                },
            };
            // The same entropy must be supplied on Load, so a file saved under one id won't
            // decrypt under another.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.ToJsonString()), Entropy(id), DataProtectionScope.CurrentUser);
            string file = PathOf(id);
            // Writing to a .tmp file and moving it over the old one means a failed write leaves
            // the previous sign-in in place rather than a truncated file.
            File.WriteAllBytes(file + ".tmp", data);
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception ex)
        {
            _log(id + ": could not save the sign-in (" + ex.Message + ")");
        }
    }

    public Token? Load(string id)
    {
        try
        {
            string file = PathOf(id);
            if (!File.Exists(file)) return null;
            // Unprotect fails for another Windows user or an altered file, and the catch turns
            // that into null.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(id), DataProtectionScope.CurrentUser);
            JsonNode? json = JsonNode.Parse(Encoding.UTF8.GetString(plain));
            string access = json?["access"]?.GetValue<string>() ?? "";
            // A record without an access token counts as no sign-in.
            if (access.Length == 0) return null;
            JsonNode? user = json!["user"];
            return new Token
            {
                Access = access,
                Refresh = json["refresh"]?.GetValue<string>() ?? "",
                Expires = DateTimeOffset.TryParse(json["expires"]?.GetValue<string>(), out DateTimeOffset e) ? e : DateTimeOffset.MaxValue,
                Scopes = json["scopes"] is JsonArray sc ? sc.Select(s => s?.GetValue<string>() ?? "").ToArray() : Array.Empty<string>(),
                Connected = DateTimeOffset.TryParse(json["connected"]?.GetValue<string>(), out DateTimeOffset c) ? c : DateTimeOffset.UtcNow,
                Server = json["server"]?.GetValue<string>() ?? "",
                ClientId = json["clientId"]?.GetValue<string>() ?? "",
                User = user is null ? null : new AccountUser(
                    Providers.Str(user, "id"), Providers.Str(user, "login"), Providers.Str(user, "name"),
                    Providers.Str(user, "avatar"), Providers.Str(user, "url")),
            };
        }
        catch (Exception ex)
        {
            _log(id + ": could not read the saved sign-in (" + ex.Message + ")");
            return null;
        }
    }

    public void Delete(string id)
    {
        // Any failure while deleting is ignored, and File.Delete on a missing file doesn't throw
        // anyway.
        try { File.Delete(PathOf(id)); } catch { /* already gone */ }
    }
}
