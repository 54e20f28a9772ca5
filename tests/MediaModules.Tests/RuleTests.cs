using System.Text.Json.Nodes;
using SolvaRo.Modules.Streamlabs;
using SolvaRo.Modules.WallpaperEngine;

namespace SolvaRo.Tests;

/// <summary>The rules the jobs rest on: what the Streamlabs relay lets through, and the texture decoding under the still renderer.</summary>
public sealed class RuleTests
{
    /// <summary>A request as it arrives: parsed from text.</summary>
    static JsonObject Rpc(JsonNode? id, string resource, string method, JsonNode? args = null) => JsonNode.Parse(new JsonObject
    {
        ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method,
        ["params"] = new JsonObject { ["resource"] = resource, ["args"] = args },
    }.ToJsonString())!.AsObject();

    static bool Passes(JsonObject msg) => Allowlist.TryCheck(msg, out _, out _);

    [Fact]
    public void Allowlist_resources_carry_exactly_their_ids()
    {
        Assert.True(Passes(Rpc(1, "Scene[\"s\"]", "getModel")));
        Assert.True(Passes(Rpc(1, "SceneNode[\"s\",\"n\"]", "getModel")));
        Assert.False(Passes(Rpc(1, "Scene", "getModel")));                       // an item type needs its ids
        Assert.False(Passes(Rpc(1, "Scene[\"s\",\"t\"]", "getModel")));          // one too many
        Assert.False(Passes(Rpc(1, "Scene[\"\"]", "getModel")));                 // empty id
        Assert.False(Passes(Rpc(1, "Scene[\"" + new string('x', 257) + "\"]", "getModel")));
        Assert.False(Passes(Rpc(1, "Scene[\"s\"].x", "getModel")));              // trailing text
        Assert.False(Passes(Rpc(1, "Scene[1]", "getModel")));                    // not a string
        Assert.False(Passes(Rpc(1, "ScenesService[\"s\"]", "getScenes")));       // services take no ids
        Assert.False(Passes(Rpc(1, "ScenesService", "removeScene", new JsonArray("s"))));
    }

    [Fact]
    public void Allowlist_arguments_must_have_the_declared_shape()
    {
        Assert.True(Allowlist.TryCheck(Rpc(1, "AudioSource[\"a\"]", "setDeflection", new JsonArray(0.5)), out var ok, out _));
        Assert.True(ok.Write);
        Assert.Equal("[0.5]", ok.Request["params"]!["args"]!.ToJsonString());
        Assert.False(Passes(Rpc(1, "AudioSource[\"a\"]", "setDeflection", new JsonArray(-0.1))));
        Assert.False(Passes(Rpc(1, "AudioSource[\"a\"]", "setMuted", new JsonArray("true"))));
        Assert.False(Passes(Rpc(1, "AudioSource[\"a\"]", "setMuted", new JsonArray(true, false))));
        Assert.False(Passes(Rpc(1, "ScenesService", "makeSceneActive", new JsonArray(""))));
        Assert.False(Passes(Rpc(1, "ScenesService", "getScenes", new JsonArray(1))));
        // No args and an empty array are both none; the wire always gets an empty array.
        Assert.True(Allowlist.TryCheck(Rpc(1, "ScenesService", "getScenes"), out var none, out _));
        Assert.Equal("[]", none.Request["params"]!["args"]!.ToJsonString());
        Assert.False(none.Write);
        // Stray fields never ride along.
        var extra = Rpc(1, "ScenesService", "getScenes");
        extra["params"]!["extra"] = 1;
        extra["more"] = 2;
        Assert.True(Allowlist.TryCheck(extra, out var clean, out _));
        Assert.Equal("""{"jsonrpc":"2.0","id":1,"method":"getScenes","params":{"resource":"ScenesService","args":[]}}""", clean.Request.ToJsonString());
    }

    [Fact]
    public void Allowlist_ids_events_and_scrubbing()
    {
        Assert.False(Passes(Rpc(0, "ScenesService", "getScenes")));
        Assert.False(Passes(Rpc(-3, "ScenesService", "getScenes")));
        Assert.False(Passes(Rpc(new string('i', 65), "ScenesService", "getScenes")));
        Assert.True(Allowlist.TryCheck(Rpc("abc", "StreamingService", "getModel"), out var model, out _));
        Assert.True(model.Scrub);
        Assert.Equal("abc", model.Id);
        // Subscriptions: a listed event, without arguments; unsubscribe names one.
        Assert.True(Allowlist.TryCheck(Rpc(2, "ScenesService", "sceneSwitched"), out var sub, out _));
        Assert.False(sub.Write);
        Assert.False(Passes(Rpc(2, "ScenesService", "sceneSwitched", new JsonArray("x"))));
        Assert.True(Passes(Rpc(2, "ScenesService.sceneSwitched", "unsubscribe")));
        Assert.False(Passes(Rpc(2, "ScenesService.sceneRenamed", "unsubscribe")));
        // Scrubbing keeps the lifecycle and the error's type and message only.
        var answer = JsonNode.Parse("""{"id":1,"result":{"streamingStatus":"live","info":{"lifecycle":"live","settings":{"key":"k"},"error":{"type":"t","message":"m","details":"d"}}}}""")!.AsObject();
        Assert.Equal("""{"id":1,"result":{"streamingStatus":"live","info":{"lifecycle":"live","error":{"type":"t","message":"m"}}}}""", Allowlist.ScrubStreamingModel(answer));
    }

    /// <summary>A 4x4 DXT colour block: two RGB565 endpoints and 2-bit selectors.</summary>
    static byte[] ColorBlock(ushort c0, ushort c1, uint selectors) =>
        [(byte)c0, (byte)(c0 >> 8), (byte)c1, (byte)(c1 >> 8), (byte)selectors, (byte)(selectors >> 8), (byte)(selectors >> 16), (byte)(selectors >> 24)];

    static byte[] Pixel(byte[] rgba, int i) => rgba[(i * 4)..(i * 4 + 4)];

    [Fact]
    public void Dxt1_decodes_four_colour_and_punch_through_blocks()
    {
        // Red over blue: selectors 0, 1, 2, 3 on the first row.
        var rgba = new byte[64];
        WeScene.Dxt(ColorBlock(0xF800, 0x001F, 0b11_10_01_00), 4, 4, 7, rgba);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 0));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(rgba, 1));
        Assert.Equal(new byte[] { 170, 0, 85, 255 }, Pixel(rgba, 2));
        Assert.Equal(new byte[] { 85, 0, 170, 255 }, Pixel(rgba, 3));
        // c0 <= c1: three colours and transparent black.
        WeScene.Dxt(ColorBlock(0x001F, 0xF800, 0b11_10), 4, 4, 7, rgba);
        Assert.Equal(new byte[] { 127, 0, 127, 255 }, Pixel(rgba, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(rgba, 1));
    }

    [Fact]
    public void Dxt3_and_Dxt5_carry_their_alpha()
    {
        // DXT3: 4-bit alpha per pixel, low nibble first; the colour block always has four colours.
        var dxt3 = new byte[16];
        dxt3[0] = 0xF0;                                                   // pixel 0 alpha 0, pixel 1 alpha 255
        ColorBlock(0x001F, 0xF800, 0).CopyTo(dxt3, 8);                    // c0 < c1 still interpolates
        var rgba = new byte[64];
        WeScene.Dxt(dxt3, 4, 4, 6, rgba);
        Assert.Equal(new byte[] { 0, 0, 255, 0 }, Pixel(rgba, 0));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(rgba, 1));

        // DXT5: alpha endpoints 255 and 0 with 3-bit selectors 0, 1, 2 on the first pixels.
        var dxt5 = new byte[16];
        dxt5[0] = 255; dxt5[1] = 0;
        ulong sel = 0b010_001_000;
        for (var i = 0; i < 6; i++) dxt5[2 + i] = (byte)(sel >> (8 * i));
        ColorBlock(0xFFFF, 0x0000, 0).CopyTo(dxt5, 8);
        WeScene.Dxt(dxt5, 4, 4, 4, rgba);
        Assert.Equal(255, rgba[3]);
        Assert.Equal(0, rgba[7]);
        Assert.Equal((6 * 255) / 7, rgba[11]);
        Assert.Equal(new byte[] { 255, 255, 255 }, rgba[0..3]);
    }

    [Fact]
    public void Lz4_block_with_an_overlapping_match()
    {
        // "ab" as literals, then a match of 6 at offset 2 ("ababab"), then the literal "c".
        byte[] src = [0x22, (byte)'a', (byte)'b', 0x02, 0x00, 0x10, (byte)'c'];
        Assert.Equal("ababababc", System.Text.Encoding.ASCII.GetString(WeScene.Lz4Decompress(src, 9)));
    }

    [Fact]
    public void Wave_Link_2_mixers_read_as_mute_then_level()
    {
        // API 2 sends a mixer as [muted, level 0-100].
        Assert.Equal(64, SolvaRo.Modules.WaveLink.Engine.WaveLink.Lvl2(JsonNode.Parse("[false, 64]")));
        Assert.False(SolvaRo.Modules.WaveLink.Engine.WaveLink.Mute(JsonNode.Parse("[false, 64]")));
        Assert.True(SolvaRo.Modules.WaveLink.Engine.WaveLink.Mute(JsonNode.Parse("[true, 10]")));
        Assert.Equal(100, SolvaRo.Modules.WaveLink.Engine.WaveLink.Lvl2(JsonNode.Parse("[false, 150]")));
        Assert.Equal(0, SolvaRo.Modules.WaveLink.Engine.WaveLink.Lvl2(JsonNode.Parse("[true]")));
    }
}
