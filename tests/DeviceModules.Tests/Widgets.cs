using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>A widget the user allowed from the page, and its requests answered by id.</summary>
static class Widgets
{
    public static async Task<Widget> ApprovedAsync(HubHarness hub, string module)
    {
        var ui = await hub.UiAsync();
        Widget w;
        // The hub's process gate can miss a process that has only just connected; a widget then tries again.
        for (var attempt = 1; ; attempt++)
        {
            w = await hub.WidgetAsync(module);
            var first = await w.WaitAsync(m => m["type"]?.ToString() is "icue.close" || m["type"]?.ToString() == "hub.auth" && m["state"]?.ToString() == "pending");
            if (first["type"]?.ToString() != "icue.close") break;
            if (attempt == 3) throw new InvalidOperationException("the widget was refused: " + first.ToJsonString());
            await w.DisposeAsync();
        }
        var state = await ui.WaitAsync(m => m["type"]?.ToString() == "state"
            && (m["approvals"] as JsonArray)?.OfType<JsonObject>().Any(a => a["module"]?.ToString() == module) == true);
        var ask = (state["approvals"] as JsonArray)!.OfType<JsonObject>().First(a => a["module"]?.ToString() == module);
        await ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = ask["id"]!.ToString(), ["allow"] = true });
        await w.WaitAsync(m => m["type"]?.ToString() == "hub.auth" && m["state"]?.ToString() == "ok");
        return w;
    }

    /// <summary>A widget of a module that asks no approval, once its first message of a type came.</summary>
    public static async Task<Widget> OpenAsync(HubHarness hub, string module, string first)
    {
        for (var attempt = 1; ; attempt++)
        {
            var w = await hub.WidgetAsync(module);
            var m = await w.WaitAsync(m => m["type"]?.ToString() is "icue.close" || m["type"]?.ToString() == first);
            if (m["type"]?.ToString() == first) return w;
            if (attempt == 3) throw new InvalidOperationException("the widget was refused: " + m.ToJsonString());
            await w.DisposeAsync();
        }
    }

    static int _next;

    public static JsonObject Ok(JsonObject reply)
    {
        Assert.True(reply["ok"]?.GetValue<bool>() == true, reply.ToJsonString());
        return reply;
    }

    /// <summary>Sends {type, id, ...} and returns the result that echoes the id.</summary>
    public static async Task<JsonObject> AskAsync(this Widget w, string type, JsonObject? body = null, int timeoutSeconds = 20)
    {
        // Where "id" names what the request is about, the reply echoes that id instead.
        var msg = body ?? new JsonObject();
        var id = msg["id"]?.ToString() ?? "t" + Interlocked.Increment(ref _next);
        msg["type"] = type; msg["id"] = id;
        await w.SendAsync(msg);
        return await w.WaitAsync(m => m["type"]?.ToString()?.EndsWith(".result") == true && m["id"]?.ToString() == id, timeoutSeconds);
    }
}
