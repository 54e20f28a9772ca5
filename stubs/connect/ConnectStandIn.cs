// Stand-in for the web services the connect modules sign in to and read from: one Kestrel server on
// 127.0.0.1, where each provider's route file serves the real host's paths under /<host>/... (the hub's
// SOLVARO_CONNECT_BASE turns https://<host>/<path> into <base>/<host>/<path>). Tokens are issued and checked
// here, every request is recorded for tests, and what a write changes stays for the next read.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs.Connect;

/// <summary>One provider's routes, under its own host names.</summary>
public interface IStandInRoutes
{
    void Map(IEndpointRouteBuilder app, ConnectStandIn server);
}

/// <summary>A request as it arrived: Path starts with the host, e.g. /api.github.com/user.</summary>
public sealed record Seen(string Method, string Path, string Query, IReadOnlyDictionary<string, string> Headers, string Body);

/// <summary>An access or refresh token this stand-in gave out (or was given, like a personal token).</summary>
public sealed record Grant(string Provider, string User, string[] Scopes, DateTimeOffset Expires, bool IsRefresh = false);

public sealed class ConnectStandIn : IAsyncDisposable
{
    readonly int _port;
    WebApplication? _app;

    public GitHubStandIn GitHub { get; } = new();
    public RelayStandIn Relay { get; } = new();
    public KickStandIn Kick { get; } = new();
    public NotionStandIn Notion { get; } = new();

    /// <summary>Every request, in order of arrival.</summary>
    public ConcurrentQueue<Seen> Requests { get; } = new();

    /// <summary>Tokens by value.</summary>
    public ConcurrentDictionary<string, Grant> Tokens { get; } = new();

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public ConnectStandIn(int port = 0) => _port = port;

    IEnumerable<IStandInRoutes> Routes => [GitHub, Relay, Kick, Notion];

    public async Task StartAsync()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, _port));
        _app = b.Build();
        _app.Use(async (ctx, next) =>
        {
            ctx.Request.EnableBuffering();
            var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8, leaveOpen: true).ReadToEndAsync();
            ctx.Request.Body.Position = 0;
            Requests.Enqueue(new Seen(ctx.Request.Method, ctx.Request.Path.Value ?? "", ctx.Request.QueryString.Value ?? "",
                ctx.Request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString()), body));
            await next();
        });
        foreach (var r in Routes) r.Map(_app, this);
        await _app.StartAsync();
        var addr = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(addr).Port;
    }

    /// <summary>A new random token value with the given prefix, recorded as a grant.</summary>
    public string Issue(string prefix, Grant g)
    {
        var t = prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Tokens[t] = g;
        return t;
    }

    /// <summary>The live access grant behind a request's Authorization header, for one provider.</summary>
    public Grant? Bearer(HttpContext ctx, string provider)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        var sp = h.IndexOf(' ');
        if (sp < 0 || !(h[..sp].Equals("Bearer", StringComparison.OrdinalIgnoreCase) || h[..sp].Equals("token", StringComparison.OrdinalIgnoreCase))) return null;
        return Tokens.TryGetValue(h[(sp + 1)..].Trim(), out var g) && g.Provider == provider && !g.IsRefresh && g.Expires > DateTimeOffset.UtcNow ? g : null;
    }

    public static Task Json(HttpContext ctx, JsonNode? body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(body?.ToJsonString() ?? "null");
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) { await _app.StopAsync(); await _app.DisposeAsync(); }
    }
}
