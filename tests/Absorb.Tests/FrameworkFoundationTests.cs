/*
 * Tests the framework's file formats and its version check by round trips. ConfigFile must keep
 * sections, items and inline comments through change, save and reread. TileMapBuilder output, read
 * back by TileMapReader, must keep layers, tile properties, markers, animations and embedded
 * texture bytes, and truncated or foreign bytes must be rejected. NetworkVersionPolicy is checked
 * on a table of version strings. Each test instance works in its own temporary directory, which
 * Dispose deletes with its contents.
 */
using SFML.Game.Framework.Content.Tile;
using SFML.Game.Framework.Graphics.Assets.TileMap;
using SFML.Game.Framework.Networking;
using SFML.Game.Framework.Parsers;
using Xunit;

namespace Absorb.Tests;

public class FrameworkFoundationTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("absorb-found-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ConfigFile_ReadChangeSaveRead_KeepsSectionsItemsAndComments()
    {
        string path = Path.Combine(dir, "settings.cfg");
        File.WriteAllLines(path, new[]
        {
            "# header comment",
            "Name = Blob  # shown to others",
            "[Video]",
            "Width = 1280",
            "VSync = yes ; saves power",
            "[Audio]",
            "Volume = 0.5",
        });

        ConfigFile config = new(path);
        // Items before the first header land in a section named "General".
        Assert.Equal(new[] { "General", "Video", "Audio" }, config.Sections.Select(s => s.Header));
        Assert.Equal("Blob", config.GetString("Name"));
        // Text after "#" or ";" on an item line becomes that item's comment, without the marker or
        // surrounding spaces.
        Assert.Equal("shown to others", config.GetItem("General", "Name")!.Comment!.Text);
        Assert.True(config.GetBool("Video", "VSync"));

        config.Set("Video", "Width", "1920");
        // Setting an item in a section that does not exist creates the section and appends it
        // after the others.
        config.Set("Network", "Port", "27015", "host port");
        string copy = Path.Combine(dir, "sub", "copy.cfg");
        // The "sub" folder does not exist yet, so SaveAs has to create it.
        config.SaveAs(copy);

        ConfigFile reread = new(copy);
        Assert.Equal(new[] { "General", "Video", "Audio", "Network" }, reread.Sections.Select(s => s.Header));
        Assert.Equal(1920, reread.GetInt("Video", "Width"));
        Assert.Equal("saves power", reread.GetItem("Video", "VSync")!.Comment!.Text);
        Assert.Equal(0.5f, reread.GetFloat("Audio", "Volume"));
        Assert.Equal(27015, reread.GetInt("Network", "Port"));
        // GetItem with only a name searches all sections: Port is in Network and Name in General.
        Assert.Equal("host port", reread.GetItem("Port")!.Comment!.Text);
        Assert.Equal("shown to others", reread.GetItem("Name")!.Comment!.Text);

        // A section taken from the file, changed and handed back keeps its items.
        ConfigSection video = reread.GetSection("Video")!;
        // Adding a section whose header already exists must keep its items in order instead of
        // adding a second Video section.
        video.Items.Add(new ConfigSectionItem { Name = "Height", Value = "1080" });
        reread.Add(video);
        Assert.Equal(new[] { "Width", "VSync", "Height" }, reread.GetSection("Video")!.Items.Select(i => i.Name));
    }

    [Fact]
    public void TileMap_BuiltSavedAndRead_KeepsLayersMarkersAndCellData()
    {
        // A 3 by 2 map of 16-pixel tiles.
        TileMapBuilder builder = new(3, 2, 16, 16, "tiles.png");
        builder.Fill(1);
        // The returned index addresses the new layer; the name checks below show it is 1.
        int decor = builder.AddLayer("Decor");
        builder.SetTile(2, 1, 7, decor);
        builder.SetTileProperties(1, 0, true, "wall");
        builder.SetMarker(0, 1, TileMarkerType.PlayerSpawn, "team=red");
        builder.SetMarker(2, 0, TileMarkerType.Checkpoint, "");
        builder.SetAnimation(1, 1, "3,4,5", 0.25f, false);
        builder.SetEmbeddedTexture(new byte[] { 9, 8, 7 });
        string path = Path.Combine(dir, "maps", "level.tmap");
        builder.Build(path);

        TileMapReader reader = new(path);
        Assert.Equal((3, 2, 16, 16, "tiles.png"), (reader.Data.MapWidth, reader.Data.MapHeight, reader.Data.TileWidth, reader.Data.TileHeight, reader.Data.TextureName));
        Assert.Equal(2, reader.LayerCount);
        Assert.Equal(new[] { "Layer 1", "Decor" }, new[] { reader.GetLayerName(0), reader.GetLayerName(1) });
        // Without a layer argument the first layer is read, which Fill set to 1, while unset cells
        // of the added layer read -1.
        Assert.Equal(1, reader.GetTile(2, 1));
        Assert.Equal(7, reader.GetTile(2, 1, decor));
        Assert.Equal(-1, reader.GetTile(0, 0, decor));
        Assert.True(reader.GetCollision(1, 0));
        Assert.False(reader.GetCollision(0, 0));
        Assert.Equal("wall", reader.GetCategory(1, 0));
        Assert.Equal(("3,4,5", 0.25f, false), (reader.GetAnimationFrames(1, 1), reader.GetAnimationFrameDuration(1, 1), reader.GetAnimationLoop(1, 1)));
        Assert.Equal(new byte[] { 9, 8, 7 }, reader.GetEmbeddedTextureData());

        List<TileMarkerEntity> markers = reader.GetMarkerEntities();
        // The expected order puts the Checkpoint at (2,0) ahead of the spawn at (0,1), the reverse
        // of the order they were set in.
        Assert.Equal(
            new[] { (TileMarkerType.Checkpoint, 2, 0, ""), (TileMarkerType.PlayerSpawn, 0, 1, "team=red") },
            markers.Select(m => (m.MarkerType, m.CellX, m.CellY, m.Data)));
    }

    [Fact]
    public void TileMapFile_RejectsForeignAndTruncatedData()
    {
        byte[] bytes = new TileMapBuilder(2, 2, 8, 8, "t").BuildBytes();
        // Cutting the last five bytes of a valid map, or passing eight arbitrary bytes, must raise
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new TileMapReader(bytes[..^5]));
        Assert.Throws<InvalidDataException>(() => TileMapFile.Deserialize(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
    }

    [Theory]
    [InlineData("1.2.1.9", false)]
    [InlineData("1.1", false)]
    [InlineData("1.2.2.0", true)]
    [InlineData("1.2.2", true)]
    [InlineData("1.2.10.0", true)]
    [InlineData("2.0", true)]
    [InlineData("1.2.x.0", false)]
    [InlineData("1..2", false)]
    [InlineData("", false)]
    public void NetworkVersionPolicy_AcceptsOnlyWellFormedVersionsFromMinimumUp(string version, bool compatible)
    {
        Assert.Equal(compatible, NetworkVersionPolicy.IsCompatible(version));
    }
}
