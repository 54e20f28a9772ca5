// Stand-in for Playnite with the Library Bridge extension: the extension is loaded when its folder holds extension.yaml,
// and then serves the library it reads from Playnite's LiteDB files over the named pipe, one JSON object per line.
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using LiteDB;

namespace Stubs.Playnite;

public sealed class PlayniteStandIn(string libraryDir, Action<string> log) : IDisposable
{
    public const string PipeName = "ZalmeDor.PlayniteBridge.v1";
    public const string BridgeId = "ZalmeDor_PlayniteLibraryBridge";

    private readonly CancellationTokenSource _cts = new();
    private readonly List<StreamWriter> _clients = [];
    private FileSystemWatcher? _watch;

    public string ExtensionDir => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(libraryDir).TrimEnd('/', '\\'))!, "Extensions", BridgeId);

    /// <summary>The bridge's version from its manifest, or null when the extension isn't installed.</summary>
    public string? BridgeVersion
    {
        get
        {
            var yaml = Path.Combine(ExtensionDir, "extension.yaml");
            if (!File.Exists(yaml)) return null;
            return File.ReadLines(yaml).Select(l => l.Split(':', 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim() == "Version")?[1].Trim() ?? "";
        }
    }

    /// <summary>Playnite loads its extensions once, at start.</summary>
    public void Start()
    {
        var version = BridgeVersion;
        if (version is null) { log("playnite: Library Bridge isn't installed; no pipe"); return; }
        _watch = new FileSystemWatcher(libraryDir, "*.db") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
        _watch.Changed += (_, _) => _ = SendAllAsync("""{"type":"changed"}""");
        _watch.Created += (_, _) => _ = SendAllAsync("""{"type":"changed"}""");
        _watch.EnableRaisingEvents = Directory.Exists(libraryDir);
        _ = Task.Run(() => ServeAsync(version));
    }

    private async Task ServeAsync(string version)
    {
        while (!_cts.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(_cts.Token); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            _ = Task.Run(() => ClientAsync(pipe, version));
        }
    }

    private async Task ClientAsync(NamedPipeServerStream pipe, string version)
    {
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        lock (_clients) _clients.Add(writer);
        try
        {
            await Send(writer, new JsonObject { ["type"] = "hello", ["bridge"] = version }.ToJsonString());
            using var reader = new StreamReader(pipe, new UTF8Encoding(false));
            while (await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                if ((string?)JsonNode.Parse(line)?["type"] == "get")
                    await Send(writer, Library().ToJsonString());
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_clients) _clients.Remove(writer);
            await pipe.DisposeAsync();
        }
    }

    public Task GameEventAsync(string id, string ev) =>
        SendAllAsync(new JsonObject { ["type"] = "game", ["id"] = id, ["event"] = ev }.ToJsonString());

    private async Task SendAllAsync(string line)
    {
        StreamWriter[] all;
        lock (_clients) all = [.. _clients];
        foreach (var w in all) try { await Send(w, line); } catch (IOException) { }
    }

    private static async Task Send(StreamWriter w, string line)
    {
        // One writer per client; a line is written whole before the next.
        lock (w) w.Write(line + "\n");
        await Task.CompletedTask;
    }

    /// <summary>The library as the bridge sends it: games with absolute art paths, and the named lists.</summary>
    public JsonObject Library()
    {
        var files = Path.Combine(libraryDir, "files");
        string? Art(BsonValue v) => v.IsString && v.AsString.Length > 0 ? Path.Combine(files, v.AsString) : null;
        JsonArray Ids(BsonValue v) => new(v.IsArray ? v.AsArray.Select(x => (JsonNode?)x.AsGuid.ToString()).ToArray() : []);
        string? Date(BsonValue v) => v.IsDateTime ? v.AsDateTime.ToUniversalTime().ToString("o") : null;

        var games = new JsonArray();
        foreach (var d in Read("games.db").Where(d => d["_id"].IsGuid))
            games.Add(new JsonObject
            {
                ["id"] = d["_id"].AsGuid.ToString(), ["name"] = d["Name"].AsString, ["sort"] = d["SortingName"].IsString ? d["SortingName"].AsString : null,
                ["cover"] = Art(d["CoverImage"]), ["background"] = Art(d["BackgroundImage"]), ["icon"] = Art(d["Icon"]),
                ["playtime"] = d["Playtime"].IsNumber ? d["Playtime"].AsInt64 : 0, ["playCount"] = d["PlayCount"].IsNumber ? d["PlayCount"].AsInt64 : 0,
                ["lastPlayed"] = Date(d["LastActivity"]), ["added"] = Date(d["Added"]),
                ["favorite"] = d["Favorite"].IsBoolean && d["Favorite"].AsBoolean, ["hidden"] = d["Hidden"].IsBoolean && d["Hidden"].AsBoolean,
                ["installed"] = d["IsInstalled"].IsBoolean && d["IsInstalled"].AsBoolean, ["running"] = false, ["launching"] = false,
                ["installDir"] = d["InstallDirectory"].IsString ? d["InstallDirectory"].AsString : null,
                ["sourceId"] = d["SourceId"].IsGuid ? d["SourceId"].AsGuid.ToString() : null,
                ["pluginId"] = d["PluginId"].IsGuid ? d["PluginId"].AsGuid.ToString() : null,
                ["platformIds"] = Ids(d["PlatformIds"]), ["categoryIds"] = Ids(d["CategoryIds"]), ["tagIds"] = Ids(d["TagIds"]),
                ["genreIds"] = Ids(d["GenreIds"]),
                ["completionId"] = d["CompletionStatusId"].IsGuid ? d["CompletionStatusId"].AsGuid.ToString() : null,
                ["year"] = d["ReleaseDate"].IsString && d["ReleaseDate"].AsString.Length >= 4 && int.TryParse(d["ReleaseDate"].AsString[..4], out var y) ? y : null,
                ["score"] = d["CriticScore"].IsInt32 ? d["CriticScore"].AsInt32 : null,
            });
        JsonArray Named(string file) => new(Read(file).Select(d => (JsonNode?)new JsonObject { ["id"] = d["_id"].AsGuid.ToString(), ["name"] = d["Name"].AsString }).ToArray());
        return new JsonObject
        {
            ["type"] = "library", ["games"] = games,
            ["sources"] = Named("sources.db"), ["platforms"] = Named("platforms.db"), ["categories"] = Named("categories.db"),
            ["tags"] = Named("tags.db"), ["genres"] = Named("genres.db"), ["completions"] = Named("completionstatuses.db"),
        };
    }

    private List<BsonDocument> Read(string file)
    {
        var path = Path.Combine(libraryDir, file);
        if (!File.Exists(path)) return [];
        using var db = new LiteDatabase(new ConnectionString { Filename = path, ReadOnly = true });
        return db.GetCollectionNames().SelectMany(c => db.GetCollection(c).FindAll()).ToList();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _watch?.Dispose();
    }
}
