/*
 * Keeps one sign-in token per id as a JSON object sealed with Windows DPAPI for the current user,
 * in a .dat file under the given folder. Save turns the token into JSON, seals it with entropy
 * built from the id, and writes it through a temporary file. Load does the reverse and returns
 * null when the file is missing, holds no access token, or cannot be opened. Errors in Save and
 * Load go to the log callback instead of being thrown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeDor.Connect;

/// Signs a module back in next time. One file per provider, under the module's
/// own data folder, scrambled with Windows DPAPI so it only opens for the account
/// that's signed in here, on this PC.
internal sealed class TokenStore
{
    private readonly string dir;
    private readonly Action<string> log;

    public TokenStore(string dir, Action<string> log) { this.dir = dir; this.log = log; }

    /// <summary>
    /// The id goes straight into the file name, so "github" becomes "&lt;dir&gt;/github.dat".
    /// </summary>
    private string PathOf(string id) => System.IO.Path.Combine(dir, id + ".dat");

    /// The string the sealing is tied to, so a file copied from another account
    /// or machine won't open.
    private static byte[] Entropy(string id) =>
        System.Text.Encoding.UTF8.GetBytes("ZalmeDor.Connect.v1." + id);

    public void Save(string id, Token t)
    {
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            var u = t.User;
            // An expiry of DateTimeOffset.MaxValue is stored as null, and an empty Server or
            // ClientId is also stored as null. Load turns a missing or unparseable expiry back
            // into MaxValue and null strings back into "", so these values survive a save and
            // load.
            var j = new JsonObject {
                ["access"]   = t.Access,
                ["refresh"]  = t.Refresh,
                ["expires"]  = t.Expires == DateTimeOffset.MaxValue ? null : (JsonNode) t.Expires.ToString("o"),
                ["scopes"]   = new JsonArray(t.Scopes.Select(s => (JsonNode) s).ToArray()),
                ["connected"]= t.Connected.ToString("o"),
                ["server"]   = t.Server.Length > 0 ? t.Server : null,
                ["clientId"] = t.ClientId.Length > 0 ? t.ClientId : null,
                ["user"] = u == null ? null : new JsonObject {
                    ["id"]     = u.Id,
                    ["login"]  = u.Login,
                    ["name"]   = u.Name,
                    ["avatar"] = u.Avatar,
                    ["url"]    = u.Url,
                },
            };
            var plain = System.Text.Encoding.UTF8.GetBytes(j.ToJsonString());
            // The sealed bytes only open under the same Windows account and with the same entropy,
            // so a file loaded under another id fails to unseal and ends in the catch.
            var seald = ProtectedData.Protect(plain, Entropy(id), DataProtectionScope.CurrentUser);
            var file = PathOf(id);
            // Writing to a .tmp file and then moving it over the real one means a failed write
            // leaves the previous file in place.
            var tmp = file + ".tmp";
            System.IO.File.WriteAllBytes(tmp, seald);
            System.IO.File.Move(tmp, file, true);
        }
        catch (Exception ex)
        {
            log($"{id}: could not save the sign-in ({ex.Message})");
        }
    }

    public Token? Load(string id)
    {
        try
        {
            var file = PathOf(id);
            if (!System.IO.File.Exists(file)) return null;
            var seald = System.IO.File.ReadAllBytes(file);
            var plain = ProtectedData.Unprotect(seald, Entropy(id), DataProtectionScope.CurrentUser);
            var j = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(plain));
            var access = j?["access"]?.GetValue<string>();
            // A missing or empty access token counts as no saved sign-in.
            if (access == null || access.Length == 0) return null;

            var u = j!["user"];
            // If the connected time cannot be parsed, it falls back to the current time.
            return new Token
            {
                Access = access,
                Refresh = j["refresh"]?.GetValue<string>() ?? "",
                Expires = DateTimeOffset.TryParse(j["expires"]?.GetValue<string>(), out var exp)
                          ? exp : DateTimeOffset.MaxValue,
                Scopes = (j["scopes"] as JsonArray)?.Select(s => s?.GetValue<string>() ?? "").ToArray()
                          ?? Array.Empty<string>(),
                Connected = DateTimeOffset.TryParse(j["connected"]?.GetValue<string>(), out var when)
                          ? when : DateTimeOffset.UtcNow,
                Server = j["server"]?.GetValue<string>() ?? "",
                ClientId = j["clientId"]?.GetValue<string>() ?? "",
                User = u == null ? null : new AccountUser(
                    Providers.Str(u, "id"), Providers.Str(u, "login"),
                    Providers.Str(u, "name"), Providers.Str(u, "avatar"),
                    Providers.Str(u, "url")),
            };
        }
        catch (Exception ex)
        {
            log($"{id}: could not read the saved sign-in ({ex.Message})");
            return null;
        }
    }

    public void Delete(string id)
    {
        // Any failure while deleting is ignored.
        try { System.IO.File.Delete(PathOf(id)); } catch { }
    }
}
