/*
 * Exercises the vtcore command-line program through JSON request files: building texture
 * dictionaries and models, inspecting them, exporting and editing textures, converting meta XML,
 * and trimming LOD geometry. The helpers here make the inputs. Image writes raw gradient images,
 * Quad describes a one-unit square mesh, DrawableXml and Resource produce model resources through
 * the archive library's XML importer, and Ydr builds a model through vtcore itself. Ok expects
 * success and returns the answer, while Error expects exit code 1 with ok false and returns the
 * message. Image and DrawableXml are internal so the model installer tests can reuse them, and
 * JsonMerge lets one request template take different sources.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using CodeWalker.GameFiles;
using Xunit;
using static Tools.Tests.Tool;

namespace Tools.Tests;

public class VtcoreTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a new temporary folder and no files
    /// are shared.
    /// </summary>
    readonly string dir = TempDir();

    (int Code, JsonNode Answer) Vt(string command, object request) => Vtcore(dir, command, request);

    JsonNode Ok(string command, object request) => VtcoreOk(dir, command, request);

    /// <summary>
    /// A refused request must exit with 1 and report ok false. The message is returned for
    /// matching.
    /// </summary>
    string Error(string command, object request)
    {
        var (code, answer) = Vt(command, request);
        Assert.Equal(1, code);
        Assert.False(answer["ok"]!.GetValue<bool>());
        return answer["error"]!.GetValue<string>();
    }

    string Image(string name, int w, int h, bool alpha) => Image(dir, name, w, h, alpha);

    /// <summary>A VTRGBA1 image: a gradient, with falling alpha when asked.</summary>
    internal static string Image(string dir, string name, int w, int h, bool alpha)
    {
        var path = Path.Combine(dir, name);
        // The header is sixteen bytes: eight of signature, then width and height as 32-bit
        // integers in the platform's byte order. Four bytes per pixel follow, so an 8x8 image is
        // 16 + 256 = 272 bytes.
        var data = new byte[16 + w * h * 4];
        "VTRGBA1\0"u8.CopyTo(data);
        BitConverter.GetBytes(w).CopyTo(data, 8);
        BitConverter.GetBytes(h).CopyTo(data, 12);
        for (int i = 0; i < w * h; i++)
        {
            // Red rises with x and green with y, while blue is fixed at 90; with w 64, pixel x 32
            // gets red 127. When alpha is asked for it follows red, otherwise it stays opaque at
            // 255.
            int x = i % w, y = i / w;
            data[16 + i * 4] = (byte)(x * 255 / w); data[17 + i * 4] = (byte)(y * 255 / h); data[18 + i * 4] = 90;
            data[19 + i * 4] = (byte)(alpha ? x * 255 / w : 255);
        }
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Builds the two-texture dictionary that several tests share: a 64x32 image with falling alpha
    /// and an opaque 32x32 one.
    /// </summary>
    string Ytd()
    {
        var ytd = Path.Combine(dir, "t.ytd");
        Ok("build-ytd", new { @out = ytd, textures = new object[] { new { name = "tex_alpha", image = Image("a.rgba", 64, 32, true), usage = "normal" }, new { name = "tex_opaque", image = Image("b.rgba", 32, 32, false), usage = "spec" } } });
        return ytd;
    }

    /// <summary>
    /// A one-unit square at height z starting at x and spanning y from 0 to 1, drawn as two
    /// triangles over four vertices. It carries one diffuse texture name, one colour vector and the
    /// same vertex colour on every corner.
    /// </summary>
    static object Quad(float x, float z, string shader, string texture) => new
    {
        positions = new[] { x, 0, z, x + 1, 0, z, x + 1, 1, z, x, 1, z },
        normals = new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 },
        uvs = new float[] { 0, 0, 1, 0, 1, 1, 0, 1 },
        indices = new[] { 0, 1, 2, 0, 2, 3 },
        shader,
        textures = new Dictionary<string, string> { ["DiffuseSampler"] = texture },
        vectors = new Dictionary<string, float[]> { ["matDiffuseColor"] = new[] { 1f, 0.5f, 0.25f, 1f } },
        colors = Enumerable.Repeat(new[] { 200, 100, 50, 255 }, 4).SelectMany(c => c).ToArray(),
    };

    /// <summary>
    /// Builds name.ydr in the test folder from the given meshes and returns vtcore's answer.
    /// </summary>
    JsonNode Ydr(string name, params object[] meshes) => Ok("build-ydr", new { name, @out = Path.Combine(dir, name + ".ydr"), meshes });

    /// <summary>A drawable in CodeWalker's XML: one quad at height z, offset along x.</summary>
    internal static string DrawableXml(string tag, string name, float x, float z) =>
        $"<{tag}><Name>{name}</Name><ShaderGroup><Shaders><Item><Name>vehicle_tire</Name><FileName>vehicle_tire.sps</FileName><Parameters /></Item></Shaders></ShaderGroup>" +
        "<DrawableModelsHigh><Item><RenderMask value=\"255\" /><BoneIndex value=\"0\" /><Geometries><Item><ShaderIndex value=\"0\" />" +
        "<VertexBuffer><Layout type=\"GTAV1\"><Position /><Normal /></Layout><Data2>" +
        $"{x} 0 {z}   0 0 1\n{x + 1} 0 {z}   0 0 1\n{x + 1} 1 {z}   0 0 1\n{x} 1 {z}   0 0 1\n</Data2></VertexBuffer>" +
        $"<IndexBuffer><Data>0 1 2 0 2 3</Data></IndexBuffer></Item></Geometries></Item></DrawableModelsHigh></{tag}>";

    /// <summary>
    /// Imports resource XML with the archive library, writes the binary result to a file in the
    /// test folder and returns its path.
    /// </summary>
    string Resource(string file, string xml, MetaFormat format)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var path = Path.Combine(dir, file);
        File.WriteAllBytes(path, XmlMeta.GetData(doc, format, dir));
        return path;
    }

    [Fact]
    public void VersionAndCallErrors()
    {
        // The version flag prints exactly one JSON line.
        Assert.Equal((0, "{\"ok\":true,\"version\":\"1.0.0\"}\n"), Run("004_vtcore/src/vtcore", dir, "--version"));
        // A bare command with no request file exits with 2, which is kept apart from the code 1
        // used for refused requests.
        var (code, output) = Run("004_vtcore/src/vtcore", dir, "inspect");
        Assert.Equal(2, code);
        Assert.Contains("\"ok\":false", output);
        // An unknown command that is given a request file is refused with code 1, and the message
        // names the command.
        Assert.Contains("Unbekannter Befehl: frobnicate", Error("frobnicate", new { }));
    }

    [Fact]
    public void BuildYtdPicksFormatByAlphaAndRefusesBadNames()
    {
        // The alpha gradient texture comes out as DXT5 and the opaque one as DXT1; both report
        // four mip levels.
        var ytd = Ok("build-ytd", new { @out = Path.Combine(dir, "t.ytd"), textures = new object[] { new { name = "tex_alpha", image = Image("a.rgba", 64, 32, true), usage = "normal" }, new { name = "tex_opaque", image = Image("b.rgba", 32, 32, false), usage = "spec" } } });

        Assert.Equal("[{\"name\":\"tex_alpha\",\"width\":64,\"height\":32,\"format\":\"DXT5\",\"mips\":4},{\"name\":\"tex_opaque\",\"width\":32,\"height\":32,\"format\":\"DXT1\",\"mips\":4}]", ytd["textures"]!.ToJsonString());
        // A texture name containing a space is refused.
        Assert.Contains("Ungültiger Texturname: bad name", Error("build-ytd", new { @out = Path.Combine(dir, "x.ytd"), textures = new[] { new { name = "bad name", image = Image("c.rgba", 8, 8, false) } } }));
    }

    [Fact]
    public void InspectWritesPreviewsMeshesAndMaterials()
    {
        var ytd = Ok("inspect", new { file = Ytd(), @out = Path.Combine(dir, "ytd") });
        Assert.Equal(2, ytd["textures"]!.GetValue<int>());
        Assert.True(File.Exists(Path.Combine(dir, "ytd", "tex", "1.png")));

        // Two quads, one at x 0 and height 0 and one at x 4 and height 2, give four triangles and
        // bounds from [0,0,0] to [5,1,2].
        Ydr("box", Quad(0, 0, "normal_spec", "tex_alpha"), Quad(4, 2, "emissive", "glow"));
        var ydr = Ok("inspect", new { file = Path.Combine(dir, "box.ydr"), @out = Path.Combine(dir, "ydr") });
        Assert.Equal(4, ydr["triangles"]!.GetValue<int>());
        var scene = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "ydr", "scene.json")))!;
        // The first material carries its shader name, a file name made of the shader name plus
        // .sps, and the quad's texture and vector as given.
        Assert.Equal("{\"shader\":\"normal_spec\",\"file\":\"normal_spec.sps\",\"textures\":{\"DiffuseSampler\":\"tex_alpha\"},\"vectors\":{\"matDiffuseColor\":[1,0.5,0.25,1]}}", scene["materials"]![0]!.ToJsonString());
        Assert.Equal("{\"min\":[0,0,0],\"max\":[5,1,2]}", scene["bounds"]!.ToJsonString());
        // For these two quads the mesh file's expected size is 2 * 4 * 36 + 2 * 24 = 336 bytes.
        Assert.Equal(2 * 4 * 36 + 2 * 24, new FileInfo(Path.Combine(dir, "ydr", "mesh.bin")).Length);

        // A dictionary of two drawables counts as two meshes.
        var ydd = Resource("d.ydd", "<DrawableDictionary>" + DrawableXml("Item", "one", 0, 0) + DrawableXml("Item", "two", 3, 0) + "</DrawableDictionary>", MetaFormat.Ydd);
        Assert.Equal(2, Ok("inspect", new { file = ydd, @out = Path.Combine(dir, "ydd") })["meshes"]!.GetValue<int>());

        // A fragment with a body and two physics children, where only the first child has its own
        // drawable. Each child names its group by index.
        var yft = Resource("car.yft", "<Fragment><Name>car</Name>" + DrawableXml("Drawable", "body", 0, 0) +
            "<PhysicsLODGroup><LOD1><PositionOffset x=\"0\" y=\"0\" z=\"1\" /><Groups><Item><Name>wheel_lf</Name></Item><Item><Name>wheel_rr</Name></Item></Groups><Children>" +
            "<Item><GroupIndex value=\"0\" /><BoneTag value=\"27922\" />" + DrawableXml("Drawable", "wheel", 0, 0) + "</Item>" +
            "<Item><GroupIndex value=\"1\" /><BoneTag value=\"5857\" /></Item></Children><Transforms>" +
            "<Item>1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1</Item><Item>1 0 0 0 0 1 0 0 0 0 1 0 20 0 0 1</Item></Transforms></LOD1></PhysicsLODGroup></Fragment>", MetaFormat.Yft);
        Ok("inspect", new { file = yft, @out = Path.Combine(dir, "yft") });
        var meshes = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "yft", "scene.json")))!["meshes"]!.AsArray();
        // Meshes are listed as group/part: the body under car with an empty part, then each wheel
        // group by name, in group order.
        Assert.Equal(new[] { "car/", "wheels/wheel_lf", "wheels/wheel_rr" }, meshes.Select(m => m!["group"] + "/" + m["part"]));
        Assert.Equal("{\"min\":[0,0,0],\"max\":[20,1,1]}", JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "yft", "scene.json")))!["bounds"]!.ToJsonString());
    }

    [Fact]
    public void ExportTextureWritesPngDdsAndRawAtAnyMip()
    {
        var ytd = Ytd();
        // Width follows the mip level: mip 0 keeps 64, while mip 2 halves it twice to 16.
        foreach (var (file, mip, w) in new[] { ("e.png", 0, 64), ("e.dds", 0, 64), ("e.rgba", 2, 16) })
            Assert.Equal(w, Ok("export-texture", new { file = ytd, name = "tex_alpha", mip, @out = Path.Combine(dir, file) })["width"]!.GetValue<int>());
        // The raw export is the 16-byte header plus 16 * 8 pixels of four bytes each, 528 bytes.
        Assert.Equal(16 + 16 * 8 * 4, new FileInfo(Path.Combine(dir, "e.rgba")).Length);
        // PNG output starts with the standard PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, "e.png"))[..4]);
        // A 128-byte header plus one byte per pixel for the DXT5 levels 64x32, 32x16, 16x8 and
        // 8x4: 128 + 2048 + 512 + 128 + 32 = 2848 bytes.
        Assert.Equal(128 + 64 * 32 + 32 * 16 + 16 * 8 + 8 * 4, new FileInfo(Path.Combine(dir, "e.dds")).Length);
    }

    [Fact]
    public void EditReplacesDeletesRenamesAddsAndRefuses()
    {
        var ytd = Ytd();
        // Exports tex_alpha as DDS so that a replace op can read it back.
        Ok("export-texture", new { file = ytd, name = "tex_alpha", @out = Path.Combine(dir, "a.dds") });
        // Ops apply in order. tex_opaque is replaced and then deleted, and tex_new is added and
        // then renamed, so the log has five lines and only tex_alpha and tex_renamed remain.
        var edited = Ok("edit", new
        {
            file = ytd, @out = Path.Combine(dir, "t2.ytd"),
            ops = new object[]
            {
                new { op = "replace", name = "tex_opaque", image = Image("c.rgba", 16, 16, false) },
                new { op = "replace", name = "tex_alpha", dds = Path.Combine(dir, "a.dds") },
                new { op = "add", name = "tex_new", image = Image("d.rgba", 8, 8, true) },
                new { op = "rename", name = "tex_new", to = "tex_renamed" },
                new { op = "delete", name = "tex_opaque" },
            }
        });
        Assert.Equal(5, edited["log"]!.AsArray().Count);
        // tex_alpha keeps its 64-wide DXT5 data from the DDS, and the new 8x8 texture with alpha
        // is stored as DXT5.
        Assert.Equal("tex_alpha:64:DXT5,tex_renamed:8:DXT5", string.Join(",", edited["textures"]!.AsArray().Select(t => t!["name"] + ":" + t["width"] + ":" + t["format"]).Order()));

        Ydr("box", Quad(0, 0, "normal_spec", "own"));
        // A model can take an embedded texture and lose it again; unlike a texture dictionary, it
        // may end up with none.
        var added = Ok("edit", new { file = Path.Combine(dir, "box.ydr"), @out = Path.Combine(dir, "box2.ydr"), ops = new[] { new { op = "add", name = "own", image = Image("e.rgba", 8, 8, false) } } });
        Assert.Single(added["textures"]!.AsArray());
        var emptied = Ok("edit", new { file = Path.Combine(dir, "box2.ydr"), @out = Path.Combine(dir, "box3.ydr"), ops = new[] { new { op = "delete", name = "own" } } });
        Assert.Empty(emptied["textures"]!.AsArray());

        var t2 = Path.Combine(dir, "t2.ytd");
        // Deleting every texture of a dictionary is refused.
        Assert.Equal("Eine YTD braucht mindestens eine Textur.", Error("edit", new { file = t2, @out = Path.Combine(dir, "x.ytd"), ops = new[] { new { op = "delete", name = "tex_alpha" }, new { op = "delete", name = "tex_renamed" } } }));
        Assert.StartsWith("Ungültiger Texturname", Error("edit", new { file = t2, @out = Path.Combine(dir, "x.ytd"), ops = new[] { new { op = "rename", name = "tex_alpha", to = "bad/name" } } }));
        // Renaming to TEX_ALPHA clashes with tex_alpha, so names are compared without regard to
        // case.
        Assert.Equal("Eine Textur „TEX_ALPHA“ existiert bereits.", Error("edit", new { file = t2, @out = Path.Combine(dir, "x.ytd"), ops = new[] { new { op = "rename", name = "tex_renamed", to = "TEX_ALPHA" } } }));
    }

    [Fact]
    public void ExportYtdTakesChosenTexturesOfAModel()
    {
        Ydr("box", Quad(0, 0, "normal_spec", "own"));
        // The edit writes over its own input, so the model then embeds two textures, own and
        // other.
        Ok("edit", new { file = Path.Combine(dir, "box.ydr"), @out = Path.Combine(dir, "box.ydr"), ops = new[] { new { op = "add", name = "own", image = Image("e.rgba", 8, 8, false) }, new { op = "add", name = "other", image = Image("f.rgba", 8, 8, false) } } });
        // Only the named texture goes into the new dictionary.
        var answer = Ok("export-ytd", new { file = Path.Combine(dir, "box.ydr"), @out = Path.Combine(dir, "own.ytd"), names = new[] { "own" } });
        Assert.Equal("own", Assert.Single(answer["textures"]!.AsArray())!["name"]!.GetValue<string>());
    }

    [Fact]
    public void BuildYdrReportsBoundsAndRefusesBadIndices()
    {
        // The quads span x 0 to 1 at height 0 and x 2 to 3 at height 3, both with y 0 to 1. That
        // gives min [0,0,0], max [3,1,3] and centre [1.5,0.5,1.5].
        var answer = Ydr("box", Quad(0, 0, "normal_spec", "a"), Quad(2, 3, "emissive", "b"));
        Assert.Equal(4, answer["triangles"]!.GetValue<int>());
        Assert.Equal("[0,0,0]|[3,1,3]|[1.5,0.5,1.5]", answer["bbMin"]!.ToJsonString() + "|" + answer["bbMax"]!.ToJsonString() + "|" + answer["center"]!.ToJsonString());
        // The radius is the distance from the centre to a corner: sqrt(1.5² + 0.5² + 1.5²) =
        // sqrt(4.75).
        Assert.Equal(Math.Sqrt(1.5 * 1.5 * 2 + 0.25), answer["radius"]!.GetValue<double>(), 5);

        // The quad is turned into JSON so its index list can be replaced; index 7 points past its
        // four vertices.
        var bad = JsonNode.Parse(JsonSerializer.Serialize(Quad(0, 0, "normal_spec", "a")))!;
        bad["indices"] = new JsonArray(0, 1, 7);
        Assert.Equal("Geometrie enthält ungültige Indizes.", Error("build-ydr", new { name = "bad", @out = Path.Combine(dir, "bad.ydr"), meshes = new[] { bad } }));
    }

    [Fact]
    public void MetaWritesResourcesAndMetaXmlReadsThemBack()
    {
        File.WriteAllText(Path.Combine(dir, "a.ytyp.xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CMapTypes><archetypes><Item type=\"CBaseArchetypeDef\"><lodDist value=\"100\" /><name>box</name><assetType>ASSET_TYPE_DRAWABLE</assetType></Item></archetypes><name>a</name></CMapTypes>");
        File.WriteAllText(Path.Combine(dir, "a.ymap.xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CMapData><name>a</name><entities><Item type=\"CEntityDef\"><archetypeName>box</archetypeName></Item></entities></CMapData>");
        // Each XML file is written as a binary resource, and meta-xml then reads both back.
        Ok("meta", new { xml = Path.Combine(dir, "a.ytyp.xml"), @out = Path.Combine(dir, "a.ytyp") });
        Ok("meta", new { xml = Path.Combine(dir, "a.ymap.xml"), @out = Path.Combine(dir, "a.ymap") });

        Assert.Contains("<name>box</name>", Ok("meta-xml", new { file = Path.Combine(dir, "a.ytyp") })["xml"]!.GetValue<string>());
        // With an out path the XML goes to that file and the answer has no xml field; without one,
        // the XML is returned inline.
        Assert.Null(Ok("meta-xml", new { file = Path.Combine(dir, "a.ymap"), @out = Path.Combine(dir, "back.xml") })["xml"]);
        Assert.Contains("<archetypeName>box</archetypeName>", File.ReadAllText(Path.Combine(dir, "back.xml")));
    }

    /// <summary>
    /// One rotated box and three targets, to which Merge adds either a files map or a game folder
    /// as the source. Drawable two of the dictionary sits 50 units away and far.ydr's quad is at x
    /// 40, so neither reaches the box.
    /// </summary>
    object LodRequest(object source) => new
    {
        @out = Path.Combine(dir, "lods"),
        boxes = new[] { new { cx = 0.5, cy = 0.5, cz = 0.0, rx = 1.0, ry = 1.0, hw = 0.8, hd = 0.8, hh = 1.0 } },
        targets = new object[]
        {
            new { file = "box.ydr", drawables = new[] { new { name = "box", pos = new[] { 0, 0, 0 } } } },
            new { file = "d.ydd", drawables = new[] { new { name = "one", pos = new[] { 0, 0, 0 } }, new { name = "two", pos = new[] { 50, 0, 0 } } } },
            new { file = "far.ydr", drawables = new[] { new { name = "far", pos = new[] { 0, 0, 0 } } } },
        },
    }.Merge(source);

    [Fact]
    public void PatchLodsTrimsTrianglesInsideRotatedBoxesFromFilesAndGame()
    {
        Ydr("box", Quad(0, 0, "normal_spec", "a"), Quad(0, 5, "normal_spec", "a"));
        Ydr("far", Quad(40, 0, "normal_spec", "a"));
        Resource("d.ydd", "<DrawableDictionary>" + DrawableXml("Item", "one", 0, 0) + DrawableXml("Item", "two", 0, 0) + "</DrawableDictionary>", MetaFormat.Ydd);
        var files = new Dictionary<string, string> { ["box.ydr"] = Path.Combine(dir, "box.ydr"), ["d.ydd"] = Path.Combine(dir, "d.ydd"), ["far.ydr"] = Path.Combine(dir, "far.ydr") };

        // The 45° box of half-width 0.8 holds the unit quad's corners (0.707 from its centre) but not an axis box would leave out.
        var fromFiles = Ok("patch-lods", LodRequest(new { files }));
        // Only the height-0 quad of box.ydr and drawable one of d.ydd fall inside the box,
        // removing 2 of 4 triangles in each file. far.ydr loses none and is not written.
        Assert.Equal("box.ydr:2:4:true,d.ydd:2:4:true,far.ydr:0:2:false", string.Join(",", fromFiles["files"]!.AsArray().Select(f => $"{f!["file"]}:{f["removed"]}:{f["triangles"]}:{f["written"]}")));
        var trimmed = new YdrFile();
        trimmed.Load(File.ReadAllBytes(Path.Combine(dir, "lods", "box.ydr")));
        // The emptied geometry keeps one collapsed triangle beside the untouched quad's two.
        Assert.Equal(3, trimmed.Drawable.AllModels.SelectMany(m => m.Geometries).Sum(g => g.IndexBuffer.Indices.Length / 3));

        // The game folder holds an executable marker, box.ydr inside update/update.rpf and d.ydd
        // inside x64e.rpf. far.ydr is found nowhere, so it is reported missing while the other two
        // files are written.
        var game = Path.Combine(dir, "game");
        Directory.CreateDirectory(Path.Combine(game, "update"));
        File.WriteAllText(Path.Combine(game, "GTA5.exe"), "");
        File.WriteAllBytes(Path.Combine(game, "gtav_aes_key.dat"), new byte[32]);
        Archive(Path.Combine(game, "update", "update.rpf"), ("x64/levels/box.ydr", File.ReadAllBytes(files["box.ydr"])));
        Archive(Path.Combine(game, "x64e.rpf"), ("levels/d.ydd", File.ReadAllBytes(files["d.ydd"])));
        var fromGame = Ok("patch-lods", LodRequest(new { gta = game }));
        Assert.Equal("GTA V", fromGame["source"]!.GetValue<string>());
        Assert.Equal("[\"far.ydr\"]", fromGame["missing"]!.ToJsonString());
        Assert.Equal(2, fromGame["files"]!.AsArray().Count(f => f!["written"]!.GetValue<bool>()));

        var enhanced = Path.Combine(dir, "enhanced");
        Directory.CreateDirectory(enhanced);
        File.WriteAllText(Path.Combine(enhanced, "GTA5_Enhanced.exe"), "");
        // A folder holding the other executable name is refused, and a folder that does not exist
        // gives its own error.
        Assert.StartsWith("Das ist die Enhanced-Version", Error("patch-lods", LodRequest(new { gta = enhanced })));
        Assert.Equal("Der GTA-V-Ordner wurde nicht gefunden.", Error("patch-lods", LodRequest(new { gta = Path.Combine(dir, "nowhere") })));
    }

    [Fact]
    public void TexturesRoundTripPerFormatFamilyAndShortDdsChainsAreTrimmed()
    {
        // One 32x32 image with alpha goes through each format. The pixel bytes skip the 16-byte
        // header.
        var src = Image("g.rgba", 32, 32, true);
        var pixels = File.ReadAllBytes(src)[16..];
        // A8R8G8B8 must round-trip exactly, A8 only in its alpha bytes (every fourth byte from
        // index 3), and BC7 within 24 of each byte.
        foreach (var (format, exact) in new[] { ("A8R8G8B8", true), ("A8", false), ("BC7", false) })
        {
            var ytd = Path.Combine(dir, format + ".ytd");
            Ok("build-ytd", new { @out = ytd, textures = new[] { new { name = "t", image = src, format } } });
            Ok("export-texture", new { file = ytd, name = "t", @out = Path.Combine(dir, format + ".rgba") });
            var back = File.ReadAllBytes(Path.Combine(dir, format + ".rgba"))[16..];
            if (exact) Assert.Equal(pixels, back);
            else if (format == "A8") Assert.Equal(pixels.Where((_, i) => i % 4 == 3), back.Where((_, i) => i % 4 == 3));
            else Assert.All(Enumerable.Range(0, pixels.Length), i => Assert.InRange(back[i] - pixels[i], -24, 24));
        }

        // A DDS that claims four levels but holds two keeps only the two.
        Ok("export-texture", new { file = Path.Combine(dir, "A8R8G8B8.ytd"), name = "t", @out = Path.Combine(dir, "full.dds") });
        var dds = File.ReadAllBytes(Path.Combine(dir, "full.dds"));
        // Keeps the 128-byte header, the full 32x32 and 16x16 levels at four bytes per pixel (4096
        // and 1024 bytes) and 10 bytes of the third level, so only two levels are complete.
        var shortDds = dds[..(128 + 32 * 32 * 4 + 16 * 16 * 4 + 10)];
        File.WriteAllBytes(Path.Combine(dir, "short.dds"), shortDds);
        var edited = Ok("edit", new { file = Path.Combine(dir, "A8R8G8B8.ytd"), @out = Path.Combine(dir, "short.ytd"), ops = new[] { new { op = "replace", name = "t", dds = Path.Combine(dir, "short.dds") } } });
        Assert.Equal(2, edited["textures"]![0]!["mips"]!.GetValue<int>());
    }
}

static class JsonMerge
{
    /// <summary>The request with the source's properties added.</summary>
    public static JsonNode Merge(this object request, object source)
    {
        // Top-level properties of source are added to the request, or replace any the request
        // already has.
        var node = JsonSerializer.SerializeToNode(request)!.AsObject();
        foreach (var kv in JsonSerializer.SerializeToNode(source)!.AsObject().ToList())
            node[kv.Key] = kv.Value!.DeepClone();
        return node;
    }
}
