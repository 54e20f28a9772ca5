/*
 * Init-only description of one connectable service: its connect flow, API bases and headers, OAuth
 * endpoints and client settings, and a ReadMe function turning account JSON into an AccountUser,
 * or null when the shape doesn't match.
 */
using System.Text.Json.Nodes;

namespace ZalmeDor.Connect;

public sealed class ProviderSpec
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required ConnectFlow Flow { get; init; }
    public required string[] ApiBases { get; init; }
    public required string MeUrl { get; init; }
    public required Func<JsonNode, AccountUser?> ReadMe { get; init; }

    public bool PerServer { get; init; }
    public int DefaultPort { get; init; }

    /// <summary>
    /// A per-server provider is available without a client ID; any other provider needs a non-empty
    /// ClientId.
    /// </summary>
    public bool Available => PerServer || ClientId.Length > 0;

    public string ClientId { get; init; } = "";
    public string[] Scopes { get; init; } = [];
    public string ScopeSeparator { get; init; } = " ";

    public string DeviceUrl { get; init; } = "";
    public string AuthorizeUrl { get; init; } = "";
    public string TokenUrl { get; init; } = "";
    public string RevokeUrl { get; init; } = "";

    public Dictionary<string, string> AuthorizeParams { get; init; } = new();
    /// <summary>
    /// True unless a provider turns it off.
    /// </summary>
    public bool Pkce { get; init; } = true;

    public Dictionary<string, string> ApiHeaders { get; init; } = new();
    public string AuthScheme { get; init; } = "Bearer";

    public string ManageUrl { get; init; } = "";
    public string Brand { get; init; } = "";

    public string MdnsService { get; init; } = "";
    public string[] ProbeUrls { get; init; } = [];
    public string ProbePath { get; init; } = "";
    public string ProbeMark { get; init; } = "";

    public bool PageRequests { get; init; } = true;
}
