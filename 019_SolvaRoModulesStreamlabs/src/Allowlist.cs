/*
 * Validates JSON-RPC messages bound for Streamlabs against fixed tables of services, item types,
 * methods, argument shapes and events, and rebuilds each accepted message as a fresh request.
 * TryCheck is the entry point. It checks the id, method and resource, and sends the resource
 * through TryResource to get a type and a canonical form. It then matches either an event name
 * (subscribe or unsubscribe, with no arguments) or a method whose argument shape ArgsFor enforces.
 * The returned Checked record tells the caller whether the call changes state and whether its
 * response must pass through ScrubStreamingModel.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules.Streamlabs;

/// The calls this gateway passes along.
internal static class Allowlist
{
    // What one method position accepts.
    private enum Arg
    {
        None, // no arguments
        Id,   // one non-empty string
        Bool, // a true/false
        /// <summary>
        /// ArgsFor also rejects NaN and infinities, and both ends of the range are inclusive.
        /// </summary>
        Unit, // a 0..1 number
    }

    /// <summary>
    /// Maps a service or item type name to its allowed methods and the argument shape each takes. A
    /// method absent here is refused unless it is an event name for that type. Both levels compare
    /// case-sensitively, so getmodel does not match getModel.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Arg>> Calls = new(StringComparer.Ordinal)
    {
        ["ScenesService"] = new(StringComparer.Ordinal)
        {
            ["getScenes"] = Arg.None, ["getSceneNames"] = Arg.None,
            ["getScene"] = Arg.Id, ["activeSceneId"] = Arg.None, ["activeScene"] = Arg.None,
            ["makeSceneActive"] = Arg.Id,
        },
        ["Scene"] = new(StringComparer.Ordinal)
        {
            ["getModel"] = Arg.None, ["getNodes"] = Arg.None, ["getRootNodes"] = Arg.None,
            ["getItems"] = Arg.None, ["getFolders"] = Arg.None, ["getNestedItems"] = Arg.None,
            ["makeActive"] = Arg.None,
        },
        ["SceneNode"] = new(StringComparer.Ordinal) { ["getModel"] = Arg.None },
        ["SceneItem"] = new(StringComparer.Ordinal) { ["getModel"] = Arg.None, ["setVisibility"] = Arg.Bool },
        ["SceneItemFolder"] = new(StringComparer.Ordinal) { ["getModel"] = Arg.None },
        ["SourcesService"] = new(StringComparer.Ordinal)
        {
            ["getSources"] = Arg.None, ["getSource"] = Arg.Id,
        },
        ["Source"] = new(StringComparer.Ordinal) { ["getModel"] = Arg.None },
        ["AudioService"] = new(StringComparer.Ordinal)
        {
            ["getSources"] = Arg.None, ["getSource"] = Arg.Id,
            ["getSourcesForCurrentScene"] = Arg.None, ["getSourcesForScene"] = Arg.Id,
        },
        ["AudioSource"] = new(StringComparer.Ordinal)
        {
            ["getModel"] = Arg.None, ["setMuted"] = Arg.Bool, ["setDeflection"] = Arg.Unit,
        },
        ["StreamingService"] = new(StringComparer.Ordinal)
        {
            ["getModel"] = Arg.None,
            ["toggleStreaming"] = Arg.None, ["toggleRecording"] = Arg.None,
            ["startReplayBuffer"] = Arg.None, ["stopReplayBuffer"] = Arg.None, ["saveReplay"] = Arg.None,
        },
        ["TransitionsService"] = new(StringComparer.Ordinal)
        {
            ["getModel"] = Arg.None,
            ["enableStudioMode"] = Arg.None, ["disableStudioMode"] = Arg.None,
            ["executeStudioModeTransition"] = Arg.None,
        },
        ["SceneCollectionsService"] = new(StringComparer.Ordinal)
        {
            ["activeCollection"] = Arg.None, ["collections"] = Arg.None, ["load"] = Arg.Id,
        },
        ["PerformanceService"] = new(StringComparer.Ordinal) { ["getModel"] = Arg.None },
        ["VideoSettingsService"] = new(StringComparer.Ordinal) { ["baseResolutions"] = Arg.None },
    };

    /// <summary>
    /// Lists, per service, the events a client may subscribe to by sending the event name as the
    /// method on the bare service resource, or drop with method unsubscribe and resource
    /// Service.event. Only service names appear here, so item types have no events.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Events = new(StringComparer.Ordinal)
    {
        ["ScenesService"] = new(StringComparer.Ordinal)
        {
            "sceneSwitched", "sceneAdded", "sceneRemoved", "itemAdded", "itemRemoved", "itemUpdated",
        },
        ["SourcesService"] = new(StringComparer.Ordinal) { "sourceAdded", "sourceUpdated", "sourceRemoved" },
        ["StreamingService"] = new(StringComparer.Ordinal)
        {
            "streamingStatusChange", "recordingStatusChange", "replayBufferStatusChange", "streamErrorCreated",
        },
        ["TransitionsService"] = new(StringComparer.Ordinal) { "studioModeChanged" },
        ["SceneCollectionsService"] = new(StringComparer.Ordinal)
        {
            "collectionWillSwitch", "collectionSwitched", "collectionAdded", "collectionRemoved", "collectionUpdated",
        },
    };

    // Calls that change state in Streamlabs.
    private static readonly HashSet<string> Writes = new(StringComparer.Ordinal)
    {
        "ScenesService.makeSceneActive", "Scene.makeActive", "SceneItem.setVisibility",
        "AudioSource.setMuted", "AudioSource.setDeflection",
        "StreamingService.toggleStreaming", "StreamingService.toggleRecording",
        "StreamingService.startReplayBuffer", "StreamingService.stopReplayBuffer", "StreamingService.saveReplay",
        "TransitionsService.enableStudioMode", "TransitionsService.disableStudioMode",
        "TransitionsService.executeStudioModeTransition", "SceneCollectionsService.load",
    };

    // Per-item types and how many ids their resource carries.
    private static readonly Dictionary<string, int> HelperIds = new(StringComparer.Ordinal)
    {
        ["Scene"] = 1, ["SceneNode"] = 2, ["SceneItem"] = 3, ["SceneItemFolder"] = 2,
        ["Source"] = 1, ["AudioSource"] = 1,
    };

    /// <summary>
    /// Request is the rebuilt outbound message and Id is the request id as text, so 7 becomes "7".
    /// Scrub marks a StreamingService.getModel call whose response needs ScrubStreamingModel. Write
    /// comes from the Writes set, and Name is Type.method, or just unsubscribe.
    /// </summary>
    public readonly record struct Checked(JsonObject Request, string Id, bool Scrub, bool Write, string Name);

    /// <summary>
    /// Caps each resource id and each Id argument; the request id itself is capped separately at
    /// 64.
    /// </summary>
    private const int MaxId = 256;

    // Building the outbound request is part of the guarantee: only validated parts are copied into
    // a fresh object, so unknown names or stray fields can't ride along. No I/O in here.
    public static bool TryCheck(JsonNode msg, out Checked result, out string error)
    {
        result = default;
        error = "Not a JSON-RPC request.";
        // Anything but an object, such as an array batch, is rejected with the generic message.
        if (msg is not JsonObject obj) return false;

        JsonNode id; string key;
        // The id must be a positive integer or a string of 1 to 64 characters. Zero, negatives,
        // fractions, null or a missing id all fail. A new node is created because a JsonNode can
        // belong to only one parent.
        if (obj["id"] is JsonValue idValue && idValue.TryGetValue(out long n) && n > 0)
        {
            id = JsonValue.Create(n); key = n.ToString();
        }
        else if (obj["id"] is JsonValue idStr && idStr.TryGetValue(out string? s)
                 && s is not null && s.Length is > 0 and <= 64)
        {
            id = JsonValue.Create(s)!; key = s;
        }
        else { error = "The request needs an id."; return false; }

        var p = obj["params"] as JsonObject;
        var method = Str(obj["method"]) ?? "";
        var resource = Str(p?["resource"]) ?? "";
        var args = p?["args"];
        // Set before the length checks so every later plain return false reports it; only bad
        // arguments replace it.
        error = $"SolvaRo doesn't pass {resource}.{method} on to Streamlabs.";
        if (method is not { Length: > 0 and <= 64 } || resource is not { Length: > 0 and <= 1024 }) return false;

        string op, name = method;
        JsonArray wire;
        if (method == "unsubscribe")
        {
            // The resource splits at the first dot, e.g. StreamingService.streamingStatusChange.
            // The service must list that event, no arguments may be sent, and the text is
            // forwarded unchanged.
            int dot = resource.IndexOf('.');
            if (dot <= 0 || !IsEvent(resource[..dot], resource[(dot + 1)..]) || !NoArgs(args)) return false;
            op = resource; wire = new JsonArray();
        }
        else
        {
            if (!TryResource(resource, out var type, out var canonical)) return false;
            // An event name used as the method is a subscription. It is tested before Calls, so it
            // never takes the argument path.
            if (IsEvent(type, method))
            {
                if (!NoArgs(args)) return false;
                wire = new JsonArray();
            }
            else if (Calls.TryGetValue(type, out var methods) && methods.TryGetValue(method, out var shape))
            {
                var built = ArgsFor(shape, args);
                if (built is null) { error = $"Wrong arguments for {type}.{method}."; return false; }
                wire = built;
            }
            else return false;
            // The canonical form, not the client's text, goes out, and name feeds the Writes
            // lookup.
            op = canonical;
            name = type + "." + method;
        }

        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method,
            ["params"] = new JsonObject { ["resource"] = op, ["args"] = wire } };
        // Scrub needs the canonical resource to be exactly StreamingService. Unsubscribe never
        // gets Write because its name is just unsubscribe.
        result = new Checked(request, key, op == "StreamingService" && method == "getModel",
            Writes.Contains(name), name);
        error = "";
        return true;
    }

    private static bool IsEvent(string type, string method) =>
        Events.TryGetValue(type, out var e) && e.Contains(method);

    // Type[ids] for the item types, the bare type name for services.
    private static bool TryResource(string resource, out string type, out string canonical)
    {
        type = canonical = "";
        int i = resource.IndexOf('[');
        if (i < 0)
        {
            // A bare name must be a known service, not an item type.
            if (!Calls.ContainsKey(resource) && !Events.ContainsKey(resource)) return false;
            // Item types such as Source are also keys in Calls, so this check is what rejects them
            // when written without ids.
            if (HelperIds.ContainsKey(resource)) return false;
            type = canonical = resource; return true;
        }
        // For example, SceneItem[ "a", "b","c" ] gives type SceneItem, which expects 3 ids.
        // Scene["a","b"] fails the count.
        type = resource[..i];
        if (!HelperIds.TryGetValue(type, out int expected)) return false;
        string[]? ids;
        // Everything from the first bracket on must be a whole JSON string array. Trailing text,
        // number elements or malformed JSON make Deserialize throw, which counts as a rejection.
        try { ids = JsonSerializer.Deserialize<string[]>(resource[i..]); } catch { return false; }
        if (ids is null || ids.Length != expected || ids.Any(x => x is null or { Length: 0 or > MaxId })) return false;
        // Reserializing normalises spacing, so the example above goes out as
        // SceneItem["a","b","c"] however the client spaced it.
        canonical = type + JsonSerializer.Serialize(ids);
        return true;
    }

    /// <summary>
    /// A missing args field, a JSON null and [] all count as no arguments. Any other value, even an
    /// empty object, does not.
    /// </summary>
    private static bool NoArgs(JsonNode? args) => args is null || (args is JsonArray jsonArray && jsonArray.Count == 0);

    // Exactly the declared shape as a wire array; anything else fails the whole call.
    private static JsonArray? ArgsFor(Arg shape, JsonNode? args)
    {
        if (shape == Arg.None) return NoArgs(args) ? new JsonArray() : null;
        // Every non-None shape needs an array of exactly one scalar. For setMuted, [true] passes,
        // but true, [true,false] or ["true"] give null.
        if (args is not JsonArray { Count: 1 } one || one[0] is not JsonValue v) return null;
        // The value is recreated from the parsed scalar, so for setDeflection [0.5] yields [0.5]
        // while [1.5] or [-0.1] fail.
        return shape switch
        {
            Arg.Id when v.TryGetValue(out string? s) && s is { Length: > 0 and <= MaxId } => new JsonArray(JsonValue.Create(s)),
            Arg.Bool when v.TryGetValue(out bool b) => new JsonArray(JsonValue.Create(b)),
            Arg.Unit when v.TryGetValue(out double d) && double.IsFinite(d) && d is >= 0 and <= 1 => new JsonArray(JsonValue.Create(d)),
            _ => null,
        };
    }

    /// Only these fields of StreamingInfo go to the browser; the rest is machine details.
    public static string ScrubStreamingModel(JsonObject response)
    {
        // Edits response in place and returns its text. An object info is replaced by lifecycle
        // plus, when present, the error's type and message, so any other info fields are dropped.
        // DeepClone is needed because those nodes are still attached to info.
        if (response["result"] is JsonObject result && result["info"] is JsonObject info)
        {
            var scrubbed = new JsonObject { ["lifecycle"] = info["lifecycle"]?.DeepClone() };
            if (info["error"] is JsonObject e)
                scrubbed["error"] = new JsonObject { ["type"] = e["type"]?.DeepClone(), ["message"] = e["message"]?.DeepClone() };
            result["info"] = scrubbed;
        }
        else if (response["result"] is JsonObject r) r.Remove("info");
        return response.ToJsonString();
    }

    /// <summary>
    /// Gives the string only for a JSON string value. Numbers, booleans, objects and null give
    /// null, which TryCheck turns into an empty name.
    /// </summary>
    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
