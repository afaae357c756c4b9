/*
 * Drives the built ModelInstaller program against archives made on the fly and checks its exit
 * codes, printed text and written files. Mavic builds the shared input: a fragment model and two
 * meta texts are packed into a DLC archive, and that archive is nested inside an update archive
 * whose DLC list names only another pack. Each test gets its own temporary folder through the dir
 * field, so files one test writes never reach another. Expected output paths use backslashes,
 * joining the outer archive to each nested entry.
 */
using System.Xml;
using CodeWalker.GameFiles;
using Xunit;
using static Tools.Tests.Tool;

namespace Tools.Tests;

public class ModelInstallerTests
{
    const string Project = "003_ModelInstaller/src/Tools/ModelInstaller";
    readonly string dir = TempDir();

    /// <summary>
    /// Returns the update archive path. The printed model values come straight from DrawableXml:
    /// bone 0, render mask 255, and one quad of 4 vertices and 2 triangles with the vehicle_tire
    /// shader.
    /// </summary>
    string Mavic()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<Fragment><Name>rcmavic</Name>" + VtcoreTests.DrawableXml("Drawable", "rcmavic", 2, 1) + "</Fragment>");
        var yft = XmlMeta.GetData(doc, MetaFormat.Yft, dir);
        var dlc = Path.Combine(dir, "dlc.rpf");
        Archive(dlc, ("x64/vehicles.rpf/rcmavic.yft", yft), ("setup2.xml", Text("<SSetupData><nameHash>mavic</nameHash></SSetupData>")), ("common/data/vehicles.meta", Text("<modelName>rcmavic</modelName>")));
        var update = Path.Combine(dir, "update.rpf");
        // The DLC list starts with only mpbeach, so a patch has to add the mavic pack itself.
        Archive(update, ("common/data/dlclist.xml", DlcList("mpbeach")), ("x64/dlcpacks/mavic/dlc.rpf", File.ReadAllBytes(dlc)));
        return update;
    }

    [Fact]
    public void InspectListsEveryEntryAndPrintsTheMetaTexts()
    {
        var (code, output) = Run(Project, dir, "inspect", Mavic());
        Assert.Equal(0, code);
        Assert.Contains(@"update.rpf\x64\dlcpacks\mavic\dlc.rpf\setup2.xml" + Environment.NewLine + "<SSetupData><nameHash>mavic</nameHash></SSetupData>", output);
        Assert.Contains(@"update.rpf\x64\dlcpacks\mavic\dlc.rpf\common\data\vehicles.meta" + Environment.NewLine + "<modelName>rcmavic</modelName>", output);
        Assert.Contains(@"update.rpf\common\data\dlclist.xml", output);
    }

    [Fact]
    public void InspectModelPrintsBoundsModelsAndGeometries()
    {
        var (code, output) = Run(Project, dir, "inspect-model", Mavic());
        Assert.Equal(0, code);
        Assert.Contains(@"update.rpf\x64\dlcpacks\mavic\dlc.rpf\x64\vehicles.rpf\rcmavic.yft", output);
        Assert.Contains("  Model bone=0, renderMask=255, flags=0", output);
        Assert.Contains("    Geometry: vertices=4, triangles=2, shader=vehicle_tire/vehicle_tire.sps", output);
    }

    [Fact]
    public void PatchRegistersMavicOnce()
    {
        var update = Mavic();
        var (code, output) = Run(Project, dir, "patch", update);
        Assert.Equal(0, code);
        Assert.Contains("Mavic registered and DLC list verified", output);
        // The backup holds the list as it was before patching, so it must not mention the pack
        // yet.
        Assert.DoesNotContain("mavic", File.ReadAllText(update + ".dlclist-backup.xml"));
        var patched = File.ReadAllBytes(update);

        // A second patch must report the pack as present and leave the archive byte-for-byte
        // unchanged.
        Assert.Contains("Mavic already registered", Run(Project, dir, "patch", update).Output);
        Assert.Equal(patched, File.ReadAllBytes(update));
        // The new entry comes after the existing one, so mpbeach stays first.
        var items = System.Xml.Linq.XDocument.Parse(Read(Open(update), @"common\data\dlclist.xml")).Descendants("Item").Select(i => i.Value);
        Assert.Equal(new[] { "dlcpacks:/mpbeach/", "dlcpacks:/mavic/" }, items);
    }

    [Fact]
    public void ExportMinimapWritesTheSixSeaTiles()
    {
        // Six tile names, minimap_sea_0_0 through minimap_sea_2_1.
        var tiles = new[] { "0_0", "0_1", "1_0", "1_1", "2_0", "2_1" }.Select(t => "minimap_sea_" + t).ToArray();
        // Builds an 8x8 texture dictionary through vtcore with one texture per given name and
        // returns its path.
        string Ytd(string name, params string[] textures)
        {
            var path = Path.Combine(dir, name);
            VtcoreOk(dir, "build-ytd", new { @out = path, textures = textures.Select(t => new { name = t, image = VtcoreTests.Image(dir, "tile.rgba", 8, 8, false) }) });
            return path;
        }
        var game = Path.Combine(dir, "game");
        Directory.CreateDirectory(game);
        File.WriteAllBytes(Path.Combine(game, "gtav_aes_key.dat"), new byte[32]);
        // The nested minimap archive holds tiles 1_0 to 2_1 plus an extra texture, which must not
        // be exported.
        Archive(Path.Combine(dir, "minimap.rpf"), ("minimap_sea_1.ytd", File.ReadAllBytes(Ytd("a.ytd", tiles[2..].Append("minimap_sea_extra").ToArray()))));
        // The first two tiles sit in a loose dictionary of the outer archive. The other four are
        // reached only by descending into the nested minimap archive.
        Archive(Path.Combine(game, "x64b.rpf"), ("data/cdimages/minimap_sea_0.ytd", File.ReadAllBytes(Ytd("b.ytd", tiles[..2]))), ("data/minimap.rpf", File.ReadAllBytes(Path.Combine(dir, "minimap.rpf"))));

        var (code, output) = Run(Project, dir, "export-minimap", game, Path.Combine(dir, "out"));

        Assert.Equal(0, code);
        Assert.Contains(@"Exported minimap_sea_2_1 (8x8) from x64b.rpf\data\minimap.rpf\minimap_sea_1.ytd", output);
        // Exactly the six tile names come out as DDS files, sorted before comparison, so the extra
        // texture is left behind.
        Assert.Equal(tiles.Select(t => t + ".dds"), Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName).Order());

        // Rebuilding the outer archive with one tile and no nested archive must make the export
        // fail and report the count it found.
        Archive(Path.Combine(game, "x64b.rpf"), ("data/cdimages/minimap_sea_0.ytd", File.ReadAllBytes(Ytd("b.ytd", tiles[..1]))));
        Assert.Contains("Expected six stock minimap tiles, found 1", Run(Project, dir, "export-minimap", game, Path.Combine(dir, "out2")).Output);
    }

    [Fact]
    public void RefusesTooFewArgumentsAndUnknownActions()
    {
        // With no archive path the program exits non-zero and prints its usage. An unknown action
        // is refused by name.
        var (code, output) = Run(Project, dir, "inspect");
        Assert.NotEqual(0, code);
        Assert.Contains("Usage: ModelInstaller inspect|inspect-model|patch <rpf> [game directory]", output);
        Assert.Contains("Unknown action", Run(Project, dir, "explode", Mavic()).Output);
    }
}
