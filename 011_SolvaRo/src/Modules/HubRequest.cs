using System.Text;
using SolvaRo.Server;

namespace SolvaRo.Modules;

/// <summary>One HTTP request under a module's path, <c>/m/&lt;id&gt;/...</c>; Path is the part after the id.</summary>
public sealed class HubRequest
{
    public string Method { get; }
    public string Path { get; }
    public IReadOnlyDictionary<string, string> Query { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public byte[] Body { get; }
    /// <summary>The calling process as the gate named it.</summary>
    public string? Host { get; }
    public bool Responded { get; private set; }

    private readonly Func<int, byte[], string, IReadOnlyDictionary<string, string>?, Task> _respond;

    public HubRequest(string method, string path, IReadOnlyDictionary<string, string> query,
        IReadOnlyDictionary<string, string> headers, byte[] body, string? host,
        Func<int, byte[], string, IReadOnlyDictionary<string, string>?, Task> respond)
    {
        Method = method; Path = path; Query = query; Headers = headers; Body = body; Host = host; _respond = respond;
    }

    public Task RespondAsync(int status, byte[] body, string contentType, IReadOnlyDictionary<string, string>? headers = null)
    {
        Responded = true;
        return _respond(status, body, contentType, headers);
    }

    public Task RespondTextAsync(string text, int status = 200)
        => RespondAsync(status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");

    /// <summary>A missing file answers 404.</summary>
    public async Task RespondFileAsync(string path, string? contentType = null, int cacheSeconds = 0)
    {
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await RespondTextAsync("Not found", 404); return; }
        await RespondAsync(200, bytes, contentType ?? MimeTypes.For(path),
            cacheSeconds > 0 ? new Dictionary<string, string> { ["Cache-Control"] = $"max-age={cacheSeconds}" } : null);
    }
}
