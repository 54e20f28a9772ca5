/*
 * Stores one sign-in per provider id as a file: the token becomes JSON, is encrypted with DPAPI
 * for the current user with entropy taken from the id, and is written through a temporary file.
 * Load reverses this and returns null when there is no file, no access token or any error. Errors
 * are logged. Delete ignores every failure.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace ZalmeDor.Connect;

/// <summary>The sign-in, kept in the module's own folder and encrypted to this account on this computer
/// with DPAPI. If it can't be written the failure is logged and the sign-in isn't kept.</summary>
sealed class TokenStore
{
    readonly string dir;
    readonly Action<string> log;

    public TokenStore(string dir, Action<string> log)
    {
        this.dir = dir;
        this.log = log;
    }

    string PathOf(string id) => Path.Combine(dir, id + ".dat");

    // The entropy keeps the bytes apart even from other apps on this same account.
    static byte[] Entropy(string id) => System.Text.Encoding.UTF8.GetBytes("ZalmeDor.Connect.v1." + id);

    public void Save(string id, Token t)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var u = t.User;
            var obj = new JsonObject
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
                    ["url"] = u.Url
                }
            };
            var bytes = System.Text.Encoding.UTF8.GetBytes(obj.ToJsonString());
            var enc = ProtectedData.Protect(bytes, Entropy(id), DataProtectionScope.CurrentUser);
            var path = PathOf(id);
            var tmp = path + ".tmp";
            // The new file replaces the old one only after it has been written in full, so a
            // failed write leaves the earlier sign-in readable.
            File.WriteAllBytes(tmp, enc);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { log(id + ": could not save the sign-in (" + ex.Message + ")"); }
    }

    public Token? Load(string id)
    {
        try
        {
            var path = PathOf(id);
            if (File.Exists(path))
            {
                // The entropy must be built from the same id as at Save. Any other id fails to
                // decrypt, and the catch then returns null.
                var node = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(id), DataProtectionScope.CurrentUser)));
                var access = node?["access"]?.GetValue<string>();
                // A file with no access token counts as no sign-in.
                if (access is null || access.Length == 0) return null;
                var userNode = node?["user"];
                return new Token
                {
                    Access = access,
                    Refresh = node?["refresh"]?.GetValue<string>() ?? "",
                    Expires = DateTimeOffset.TryParse(node?["expires"]?.GetValue<string>(), out var ex) ? ex : DateTimeOffset.MaxValue,
                    Scopes = (node?["scopes"] as JsonArray)?.Select(s => s?.GetValue<string>() ?? "").ToArray() ?? Array.Empty<string>(),
                    Connected = DateTimeOffset.TryParse(node?["connected"]?.GetValue<string>(), out var cc) ? cc : DateTimeOffset.UtcNow,
                    Server = node?["server"]?.GetValue<string>() ?? "",
                    ClientId = node?["clientId"]?.GetValue<string>() ?? "",
                    User = userNode is null ? null : new AccountUser(Providers.Str(userNode, "id"), Providers.Str(userNode, "login"),
                        Providers.Str(userNode, "name"), Providers.Str(userNode, "avatar"), Providers.Str(userNode, "url"))
                };
            }
            return null;
        }
        catch (Exception ex) { log(id + ": could not read the saved sign-in (" + ex.Message + ")"); return null; }
    }

    public void Delete(string id)
    {
        try { File.Delete(PathOf(id)); } catch { }
    }
}
