/*
 * Tests for the XmlExport tool, which runs on a JSON batch file and either exports game files to
 * XML (with textures written out as DDS) or, in import mode, rebuilds binaries from XML. Each test
 * writes its inputs into a per-instance temp folder, using vtcore commands or XmlMeta. It then
 * serializes a batch object to a file with Batch, runs the tool through Run, and checks the exit
 * code, the JSON summary printed on output, and the files written. Round-trip results are checked
 * again with vtcore inspect and meta-xml.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using Xunit;
using static Tools.Tests.Tool;

namespace Tools.Tests;

public class XmlExportTests
{
    const string Project = "009_XmlExport/src/Tools/CodeWalker/XmlExport";
    /// <summary>
    /// xUnit builds a new class instance for each fact, so every test gets its own folder and no
    /// files are shared between tests.
    /// </summary>
    readonly string dir = TempDir();

    (int Code, string Output) Batch(object batch)
    {
        // A fresh GUID name lets one test run several batches in the same folder without one batch
        // file overwriting the last.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(batch));
        return Run(Project, dir, path);
    }

    string P(string name) => Path.Combine(dir, name);

    /// <summary>A .ytd, a .ydr with its own texture and a .ytyp, all made by vtcore.</summary>
    void Inputs()
    {
        // The same 16x16 image serves as both the dictionary texture and the texture embedded in
        // the drawable.
        var image = VtcoreTests.Image(dir, "i.rgba", 16, 16, true);
        VtcoreOk(dir, "build-ytd", new { @out = P("props.ytd"), textures = new[] { new { name = "prop_diff", image } } });
        VtcoreOk(dir, "build-ydr", new { name = "prop", @out = P("prop.ydr"), meshes = new[] { new { positions = new[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, normals = new[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }, uvs = new[] { 0, 0, 1, 0, 0, 1 }, indices = new[] { 0, 1, 2 } } } });
        // The edit reads and writes prop.ydr in place, adding an embedded texture prop_own to the
        // mesh-only drawable built above.
        VtcoreOk(dir, "edit", new { file = P("prop.ydr"), @out = P("prop.ydr"), ops = new[] { new { op = "add", name = "prop_own", image } } });
        File.WriteAllText(P("props.ytyp.xml"), "<CMapTypes><archetypes><Item type=\"CBaseArchetypeDef\"><name>prop</name></Item></archetypes><name>props</name></CMapTypes>");
        VtcoreOk(dir, "meta", new { xml = P("props.ytyp.xml"), @out = P("props.ytyp") });
    }

    [Fact]
    public void ExportWritesXmlAndDdsAndReportsWhatItCannot()
    {
        Inputs();
        File.WriteAllText(P("notes.txt"), "plain text");
        // Five inputs: three supported formats, one text file the tool cannot convert, and one
        // path that does not exist. The expected created count is 3, and the errors are expected
        // in the order the files were listed.
        var (code, output) = Batch(new { outDir = P("xml"), files = new[] { P("props.ytd"), P("prop.ydr"), P("props.ytyp"), P("notes.txt"), P("gone.ydr") } });

        Assert.Equal(0, code);
        var summary = JsonNode.Parse(output)!;
        Assert.Equal(3, summary["created"]!.GetValue<int>());
        Assert.Equal(new[] { P("notes.txt") + ": unsupported or failed XML conversion (notes.txt)", "Missing file: " + P("gone.ydr") }, summary["errors"]!.AsArray().Select(e => e!.GetValue<string>()));
        Assert.Contains("<Name>prop_diff</Name>", File.ReadAllText(P("xml/props.ytd.xml")));
        // Textures are expected in a subfolder named after the source file without its extension:
        // props.ytd gives props/, and prop.ydr gives prop/.
        Assert.True(File.Exists(P("xml/props/prop_diff.dds")));
        Assert.True(File.Exists(P("xml/prop/prop_own.dds")));
        Assert.Contains("<name>prop</name>", File.ReadAllText(P("xml/props.ytyp.xml")));
    }

    [Fact]
    public void ExportTakesAHiFragmentOnlyWithItsCompanion()
    {
        // The same fragment bytes are used for the _hi file and, later, for its LOD0 companion.
        var yft = XmlMeta.GetData(Doc("<Fragment><Name>car</Name>" + VtcoreTests.DrawableXml("Drawable", "car", 0, 0) + "</Fragment>"), MetaFormat.Yft, dir);
        File.WriteAllBytes(P("car_hi.yft"), yft);

        var (_, lone) = Batch(new { outDir = P("a"), files = new[] { P("car_hi.yft") } });
        // Only the message is checked here; the exit code of the lone run is not asserted.
        Assert.Contains($"Sollumz/Blender: car_hi.yft needs its LOD0 companion in the same folder on disk - missing: {P("car.yft")}", lone);

        File.WriteAllBytes(P("car.yft"), yft);
        // Only car_hi.yft is listed, yet two files are expected, because the companion car.yft
        // found beside it is exported as well.
        var (code, both) = Batch(new { outDir = P("b"), files = new[] { P("car_hi.yft") } });
        Assert.Equal(0, code);
        Assert.Equal("{\"created\":2,\"errors\":[]}", both.Trim());
        Assert.True(File.Exists(P("b/car.yft.xml")) && File.Exists(P("b/car_hi.yft.xml")));
    }

    static System.Xml.XmlDocument Doc(string xml)
    {
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }

    [Fact]
    public void ImportRebuildsWhatExportWrote()
    {
        Inputs();
        Batch(new { outDir = P("xml"), files = new[] { P("props.ytd"), P("prop.ydr"), P("props.ytyp") } });
        // This fragment XML is written by hand rather than by the export, so import is also tested
        // on input the export never produced.
        File.WriteAllText(P("xml/car.yft.xml"), "<Fragment><Name>car</Name>" + VtcoreTests.DrawableXml("Drawable", "car", 0, 0) + "</Fragment>");
        File.WriteAllText(P("xml/plain.xml"), "<data />");

        var (code, output) = Batch(new
        {
            mode = "import",
            imports = new[]
            {
                new { xmlPath = P("xml/props.ytd.xml"), outPath = P("back/props.ytd") },
                new { xmlPath = P("xml/prop.ydr.xml"), outPath = P("back/prop.ydr") },
                new { xmlPath = P("xml/props.ytyp.xml"), outPath = P("back/props.ytyp") },
                new { xmlPath = P("xml/car.yft.xml"), outPath = P("back/car.yft") },
                new { xmlPath = P("xml/plain.xml"), outPath = P("back/plain.xml") },
                new { xmlPath = P("xml/gone.ydr.xml"), outPath = P("back/gone.ydr") },
            }
        });

        Assert.Equal(0, code);
        // The written count of 5 includes plain.xml, which the next assertion expects to be copied
        // unchanged. The missing XML is the only error and does not change the exit code from 0.
        Assert.Equal($"{{\"written\":5,\"errors\":[\"Missing XML: {P("xml/gone.ydr.xml")}\"]}}", output.Trim());
        Assert.Equal("<data />", File.ReadAllText(P("back/plain.xml")));
        var ytd = VtcoreOk(dir, "inspect", new { file = P("back/props.ytd"), @out = P("i1") });
        Assert.Equal(1, ytd["textures"]!.GetValue<int>());
        var ydr = VtcoreOk(dir, "inspect", new { file = P("back/prop.ydr"), @out = P("i2") });
        Assert.Equal((1, 1), (ydr["textures"]!.GetValue<int>(), ydr["triangles"]!.GetValue<int>()));
        Assert.Equal(2, VtcoreOk(dir, "inspect", new { file = P("back/car.yft"), @out = P("i3") })["triangles"]!.GetValue<int>());
        Assert.Contains("<name>prop</name>", VtcoreOk(dir, "meta-xml", new { file = P("back/props.ytyp") })["xml"]!.GetValue<string>());
        // The rebuilt texture dictionary must match the original byte for byte, not just have the
        // same texture count.
        Assert.Equal(File.ReadAllBytes(P("props.ytd")), File.ReadAllBytes(P("back/props.ytd")));
    }

    [Fact]
    public void BatchFileErrorsHaveTheirExitCodes()
    {
        // Exit codes expected from the tool: 2 with no batch argument, 3 for a missing batch file,
        // 4 for invalid JSON, 5 when an export batch lacks files.
        Assert.Equal(2, Run(Project, dir).Code);
        Assert.Equal(3, Run(Project, dir, P("none.json")).Code);
        File.WriteAllText(P("bad.json"), "{ not json");
        Assert.Equal(4, Run(Project, dir, P("bad.json")).Code);
        var (code, output) = Batch(new { outDir = P("x") });
        Assert.Equal(5, code);
        Assert.Contains("Batch JSON requires outDir and non-empty files[] (export mode)", output);
    }
}
