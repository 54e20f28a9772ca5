using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>A widget the user allowed from the page, and its requests answered by id.</summary>
static class Widgets
{
    public static async Task<Widget> ApprovedAsync(HubHarness hub, string module)
    {
        var ui = await hub.UiAsync();
        var w = await hub.WidgetAsync(module);
        await w.WaitAsync(m => m["type"]?.ToString() == "hub.auth" && m["state"]?.ToString() == "pending");
        var state = await ui.WaitAsync(m => m["type"]?.ToString() == "state"
            && (m["approvals"] as JsonArray)?.OfType<JsonObject>().Any(a => a["module"]?.ToString() == module) == true);
        var ask = (state["approvals"] as JsonArray)!.OfType<JsonObject>().First(a => a["module"]?.ToString() == module);
        await ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = ask["id"]!.ToString(), ["allow"] = true });
        await w.WaitAsync(m => m["type"]?.ToString() == "hub.auth" && m["state"]?.ToString() == "ok");
        return w;
    }

    static int _next;

    /// <summary>Sends {type, id, ...} and returns the result that echoes the id.</summary>
    public static async Task<JsonObject> AskAsync(this Widget w, string type, JsonObject? body = null, int timeoutSeconds = 20)
    {
        var id = "t" + Interlocked.Increment(ref _next);
        var msg = body ?? new JsonObject();
        msg["type"] = type; msg["id"] = id;
        await w.SendAsync(msg);
        return await w.WaitAsync(m => m["type"]?.ToString()?.EndsWith(".result") == true && m["id"]?.ToString() == id, timeoutSeconds);
    }
}
