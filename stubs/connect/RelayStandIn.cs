// Stand-in for the token relay (the OAuth proxy at Providers.RelayBase): it exchanges a code, or a refresh
// token, for a provider's tokens, checking the PKCE verifier against the challenge the authorize page took,
// and shows the "done" page the sign-in ends on. A provider's route file serves its authorize page through
// Authorize, which takes the user as approving at once.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Connect;

public sealed class RelayStandIn : IStandInRoutes
{
    sealed record Code(string Provider, string User, string RedirectUri, string Challenge, string[] Scopes, DateTimeOffset Expires);

    readonly ConcurrentDictionary<string, Code> _codes = new();
    ConnectStandIn _s = null!;

    /// <summary>Each exchange's provider and code_verifier, in order.</summary>
    public ConcurrentQueue<(string Provider, string Verifier)> Verifiers { get; } = new();

    /// <summary>How long an access token from the relay lasts.</summary>
    public int AccessSeconds { get; set; } = 7200;

    public void Map(IEndpointRouteBuilder app, ConnectStandIn s)
    {
        _s = s;
        app.MapPost("/zalmedor.com/connect/{id}/token", Token);
        app.MapGet("/zalmedor.com/connect/{id}/done", (string id, string? status) =>
            Results.Content($"<!doctype html><title>{id}</title><p>{(status == "connected" ? "Connected. You can close this tab." : "The sign-in didn't finish (" + status + ").")}</p>", "text/html"));
    }

    /// <summary>A provider's authorize page: redirects to the loopback redirect_uri with a code and the state.</summary>
    public Task Authorize(HttpContext ctx, string provider, string user)
    {
        var q = ctx.Request.Query;
        string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
        if (!redirect.StartsWith("http://127.0.0.1:") || q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]))
            return ConnectStandIn.Json(ctx, new JsonObject { ["error"] = "invalid_request" }, 400);
        var code = Approve(provider, user, redirect, q["code_challenge"].ToString(), q["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        ctx.Response.Redirect(redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(state));
        return Task.CompletedTask;
    }

    /// <summary>The user approved at the provider: a code for the relay to exchange, bound to the redirect and the PKCE challenge.</summary>
    public string Approve(string provider, string user, string redirectUri, string challenge, string[] scopes)
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        _codes[code] = new Code(provider, user, redirectUri, challenge, scopes, DateTimeOffset.UtcNow.AddMinutes(10));
        return code;
    }

    async Task Token(HttpContext ctx, string id)
    {
        var f = await ctx.Request.ReadFormAsync();
        Grant? who = null;
        switch (f["grant_type"].ToString())
        {
            case "authorization_code":
                if (_codes.TryRemove(f["code"].ToString(), out var c) && c.Provider == id && c.Expires > DateTimeOffset.UtcNow
                    && c.RedirectUri == f["redirect_uri"].ToString())
                {
                    var verifier = f["code_verifier"].ToString();
                    Verifiers.Enqueue((id, verifier));
                    var proof = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (c.Challenge.Length == 0 || proof == c.Challenge) who = new Grant(id, c.User, c.Scopes, default);
                }
                break;
            case "refresh_token":
                if (_s.Tokens.TryRemove(f["refresh_token"].ToString(), out var r) && r.IsRefresh && r.Provider == id) who = r;
                break;
            default:
                await ConnectStandIn.Json(ctx, new JsonObject { ["error"] = "unsupported_grant_type" }, 400);
                return;
        }
        if (who is null) { await ConnectStandIn.Json(ctx, new JsonObject { ["error"] = "invalid_grant" }, 400); return; }

        var access = _s.Issue(id + "_at_", who with { Expires = DateTimeOffset.UtcNow.AddSeconds(AccessSeconds), IsRefresh = false });
        var refresh = _s.Issue(id + "_rt_", who with { Expires = DateTimeOffset.MaxValue, IsRefresh = true });
        await ConnectStandIn.Json(ctx, new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "Bearer",
            ["expires_in"] = AccessSeconds,
            ["refresh_token"] = refresh,
            ["scope"] = string.Join(' ', who.Scopes),
        });
    }
}
