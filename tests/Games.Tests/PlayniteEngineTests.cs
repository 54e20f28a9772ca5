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
        var lib = PlDbReader.Read(install, Path.Combine(dir, "..", Path.GetFileName(dir) + "-scratch"), _ => { })!;

        Assert.Equal(3, lib.Games.Count);                                    // the non-guid _id is skipped
        var lantern = lib.Games.Single(g => g.Id == SampleLibrary.Lantern);
        Assert.Equal(2019, lantern.Year);
        Assert.Null(lantern.Icon);                                           // an http image is dropped
        Assert.Equal(Path.Combine(dir, "files", SampleLibrary.Lantern.ToString(), "cover.png"), lantern.Cover);
        var orbit = lib.Games.Single(g => g.Id == SampleLibrary.Orbit);
        Assert.Equal((0UL, 1998), (orbit.Playtime, orbit.Year));
        Assert.Equal("Couch", Assert.Single(lib.Categories).Name);

        using (var db = new LiteDatabase(Path.Combine(dir, "games.db")))
            db.GetCollection("games").Insert(new BsonDocument { ["_id"] = Guid.NewGuid(), ["Name"] = "New Arrival" });
        Assert.NotEqual(stamp, PlDbReader.Stamp(install));
        Assert.Equal(4, PlDbReader.Read(install, Path.Combine(dir, "..", Path.GetFileName(dir) + "-scratch"), _ => { })!.Games.Count);
    }
}
