/*
 * Mutable record of one connection: account, access and refresh tokens, expiry, granted scopes,
 * connect time, owning server and client ID.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeDor.Connect;

internal sealed class Token
{
    public AccountUser? User;
    public string Access = "", Refresh = "";
    /// <summary>
    /// Defaults to the maximum value when no expiry is set.
    /// </summary>
    public DateTimeOffset Expires = DateTimeOffset.MaxValue;
    public string[] Scopes = [];
    public DateTimeOffset Connected = DateTimeOffset.UtcNow;
    /// <summary>For IndieAuth, the instance that owns the tokens.</summary>
    public string Server = "";
    public string ClientId = "";
}
