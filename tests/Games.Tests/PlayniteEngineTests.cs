using System.Text.Json.Nodes;
using LiteDB;
using SolvaRo.Modules.Playnite.Engine;
using Stubs.Playnite;

namespace SolvaRo.Tests;

/// <summary>The Playnite engine's readers: the library files and the bridge's line protocol.</summary>
[Collection("playnite")]
public class PlayniteEngineTests
{
    [Fact]
    public void The_file_reader_maps_Playnites_documents_and_notices_a_change()
    {
        var dir = Directory.CreateTempSubdirectory("solvaro-pldb-").FullName;
        var install = new PlInstall(null, dir, false);
        SampleLibrary.Write(dir);
        var stamp = PlDbReader.Stamp(install);
        // The scratch path is a sibling of the library folder, named after it with "-scratch"
        // appended. The same path is passed again after the insert below.
        var lib = PlDbReader.Read(install, Path.Combine(dir, "..", Path.GetFileName(dir) + "-scratch"), _ => { })!;

        Assert.Equal(3, lib.Games.Count);                                    // the non-guid _id is skipped
        var lantern = lib.Games.Single(g => g.Id == SampleLibrary.Lantern);
        Assert.Equal(2019, lantern.Year);
        Assert.Null(lantern.Icon);                                           // an http image is dropped
        Assert.Equal(Path.Combine(dir, "files", SampleLibrary.Lantern.ToString(), "cover.png"), lantern.Cover);
        var orbit = lib.Games.Single(g => g.Id == SampleLibrary.Orbit);
        Assert.Equal((0UL, 1998), (orbit.Playtime, orbit.Year));
        Assert.Equal("Couch", Assert.Single(lib.Categories).Name);

        // The using block disposes the database before Stamp runs again, so the insert is on disk.
        // That document's fresh guid _id makes 4 games: the earlier 3 plus this one.
        using (var db = new LiteDatabase(Path.Combine(dir, "games.db")))
            db.GetCollection("games").Insert(new BsonDocument { ["_id"] = Guid.NewGuid(), ["Name"] = "New Arrival" });
        Assert.NotEqual(stamp, PlDbReader.Stamp(install));
        Assert.Equal(4, PlDbReader.Read(install, Path.Combine(dir, "..", Path.GetFileName(dir) + "-scratch"), _ => { })!.Games.Count);
    }

    [Fact]
    public async Task The_bridge_client_greets_asks_and_follows_the_line_protocol()
    {
        var dir = Directory.CreateTempSubdirectory("solvaro-plbridge-").FullName;
        var library = Path.Combine(dir, "library");
        SampleLibrary.Write(library);
        var ext = Path.Combine(dir, "Extensions", PlayniteStandIn.BridgeId);
        Directory.CreateDirectory(ext);
        // The version written here is the one the client later reports as BridgeVersion.
        File.WriteAllText(Path.Combine(ext, "extension.yaml"), "Id: x\nVersion: 2.0\n");
        using var server = new PlayniteStandIn(library, _ => { });
        server.Start();

        // The client raises its events away from the test thread, so they are queued here. The
        // test can then wait on them with TryTake and a timeout instead of racing.
        var libraries = new System.Collections.Concurrent.BlockingCollection<PlLibrary>();
        var events = new System.Collections.Concurrent.BlockingCollection<(Guid, string)>();
        using var client = new PlBridgeClient(_ => { }, () => true);
        client.Library += libraries.Add;
        client.GameEvent += (id, ev) => events.Add((id, ev));

        // Nothing is requested explicitly; the first library is expected within 15 seconds of the
        // client connecting.
        Assert.True(libraries.TryTake(out var lib, TimeSpan.FromSeconds(15)));
        Assert.True(client.Connected);
        Assert.Equal("2.0", client.BridgeVersion);
        Assert.Equal(3, lib!.Games.Count);
        Assert.Equal(0UL, lib.Games.Single(g => g.Id == SampleLibrary.Orbit).Playtime);    // -20 on the wire

        await server.GameEventAsync(SampleLibrary.Lantern.ToString(), "started");
        // This event's id is not a guid, so it is dropped. Only two events arrive, matching the
        // first and third sends in order.
        await server.GameEventAsync("not-a-guid", "started");
        await server.GameEventAsync(SampleLibrary.Orbit.ToString(), "stopped");
        Assert.True(events.TryTake(out var e1, TimeSpan.FromSeconds(10)));
        Assert.True(events.TryTake(out var e2, TimeSpan.FromSeconds(10)));
        Assert.Equal([(SampleLibrary.Lantern, "started"), (SampleLibrary.Orbit, "stopped")], [e1, e2]);

        // A library file changing makes the bridge say "changed"; the client asks again.
        // It is written aside and moved in whole, so the bridge never reads it half-written.
        SampleLibrary.Db(Path.Combine(dir, "next"), "tags.db", SampleLibrary.Named(Guid.NewGuid(), "Co-op"));
        // Overwrite is true because tags.db already exists in the sample library.
        File.Move(Path.Combine(dir, "next", "tags.db"), Path.Combine(library, "tags.db"), true);
        Assert.True(libraries.TryTake(out var again, TimeSpan.FromSeconds(15)));
        Assert.Contains(again!.Tags, t => t.Name == "Co-op");
    }

    [Fact]
    public void Bridge_values_are_coerced_strictly()
    {
        // Numbers that are negative or fractional both come out as 0, not as a rounded or wrapped
        // value.
        Assert.Equal(0UL, PlBridgeClient.ToUlong(JsonValue.Create(-5)));
        Assert.Equal(0UL, PlBridgeClient.ToUlong(JsonValue.Create(12.5)));
        Assert.False(PlBridgeClient.ToBool(JsonValue.Create("true")));
        // The all-zero guid counts as no guid.
        Assert.Null(PlBridgeClient.ToGuid2(JsonValue.Create(Guid.Empty.ToString())));
        // Invalid entries are skipped rather than failing the whole array.
        Assert.Equal([SampleLibrary.Pc], PlBridgeClient.ToGuids(new JsonArray("nope", SampleLibrary.Pc.ToString())));
        // Only the object whose id parses as a guid is kept.
        Assert.Single(PlBridgeClient.Named(new JsonArray(new JsonObject { ["id"] = "x" }, new JsonObject { ["id"] = SampleLibrary.Pc.ToString() })));
    }

    [Fact]
    public async Task Without_Playnite_nothing_opens_and_a_bad_package_is_not_installed()
    {
        var data = Directory.CreateTempSubdirectory("solvaro-plsvc-").FullName;
        var config = Path.Combine(data, "config");
        Directory.CreateDirectory(config);
        // Playnite's library folder is found under the user's application data folder.
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Pointing XDG_CONFIG_HOME at an empty config folder means no Playnite library folder
        // exists yet.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // Each service gets its own data folder ("a", then "b"), so the second starts fresh.
            using (var missing = new PlService(Path.Combine(data, "a"), _ => { }))
            {
                await Until(() => missing.Mode == PlMode.Missing);
                Assert.Equal("Playnite isn't installed.", (await PlJson.RestartPlaynite(missing, false, _ => { })).error);
                Assert.Equal("Playnite isn't installed.", PlJson.InstallBridge(missing, CreatePext(data, true), false, _ => { }).error);
            }

            // Writing the sample library where the service looks is what moves the next service to
            // Files mode.
            SampleLibrary.Write(Path.Combine(config, "Playnite", "library"));
            using var files = new PlService(Path.Combine(data, "b"), _ => { });
            await Until(() => files.Mode == PlMode.Files && files.Library is not null);
            var json = PlJson.Build(files, "/m/playnite/art");
            Assert.Equal("""[{"name":"Couch","count":1}]""", json["categories"]!.ToJsonString());   // the hidden game counts nowhere
            Assert.Equal("That game isn't in your Playnite library.", PlJson.Open(files, "x", false, false, _ => { }).error);

            // This package holds only an empty LibraryBridge.dll entry and no manifest, so
            // installation must fail.
            var bad = PlJson.InstallBridge(files, CreatePext(data, false), false, _ => { });
            Assert.Equal("Couldn't install the Playnite extension.", bad.error);
            var extensions = PlJson.ExtensionsDir(files)!;
            Assert.Empty(Directory.GetDirectories(extensions));                       // the staging folder is gone
            // A package with a manifest installs, and the reply asks for a "start" action.
            Assert.Equal((true, "start"), (PlJson.InstallBridge(files, CreatePext(data, true), false, _ => { }) is var r ? (r.ok, r.action) : default));
            Assert.True(PlJson.BridgeOnDisk(files));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
    }

    private static string CreatePext(string dir, bool manifest)
    {
        // A fresh guid in the file name keeps repeated calls from overwriting each other's
        // packages.
        var file = Path.Combine(dir, Guid.NewGuid() + ".pext");
        if (manifest) { SampleLibrary.WritePext(file, "1.0"); return file; }
        using var zip = System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create);
        zip.CreateEntry("LibraryBridge.dll");
        return file;
    }

    private static Task Until(Func<bool> condition) => GamesUnitTests.Until(condition, 20);
}
