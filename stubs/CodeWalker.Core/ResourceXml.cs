// Stand-in for CodeWalker's XML converters (MetaXml, XmlMeta, XmlYdr, XmlYft): one writer and one parser per resource type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CodeWalker.Utils;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public enum MetaFormat
    {
        XML, RSC, PSO, RBF, Ytd, Ydr, Ydd, Yft, Ymap, Ytyp, Ymt,
    }

    public static class XmlMeta
    {
        static readonly (string Ending, MetaFormat Format)[] Endings =
        {
            (".ytd.xml", MetaFormat.Ytd), (".ydr.xml", MetaFormat.Ydr), (".ydd.xml", MetaFormat.Ydd), (".yft.xml", MetaFormat.Yft),
            (".ymap.xml", MetaFormat.RSC), (".ytyp.xml", MetaFormat.RSC), (".ymt.xml", MetaFormat.RSC),
        };

        public static MetaFormat GetXMLFormat(string fnamel, out int trimlength)
        {
            // Every format gets a trim length of 4 here and any other name gives MetaFormat.XML;
            // CodeWalker also knows endings such as .pso.xml and .rbf.xml, which trim 8
            // characters.
            trimlength = 4;
            foreach (var (ending, format) in Endings)
                if (fnamel.EndsWith(ending, StringComparison.OrdinalIgnoreCase)) return format;
            return MetaFormat.XML;
        }

        /// <summary>The resource file for an XML document; textures not held in the XML are read from the folder fpathin.</summary>
        public static byte[] GetData(XmlDocument doc, MetaFormat mformat, string fpathin)
        {
            var root = XElement.Parse(doc.OuterXml);
            GameFile file;
            // Only texture dictionaries, drawables, drawable dictionaries, fragments and the three
            // meta types are built, and any other format returns null; CodeWalker also builds PSO,
            // RBF, bounds, navmesh and further resources from XML.
            switch (mformat)
            {
                case MetaFormat.Ytd: file = new YtdFile(); break;
                case MetaFormat.Ydr: file = new YdrFile(); break;
                case MetaFormat.Ydd: file = new YddFile(); break;
                case MetaFormat.Yft: file = new YftFile(); break;
                case MetaFormat.RSC:
                    file = root.Name.LocalName == "CMapData" ? new YmapFile() : root.Name.LocalName == "CMapTypes" ? (GameFile)new YtypFile() : new YmtFile();
                    break;
                default: return null;
            }
            file.Read(root, fpathin);
            return file.Save();
        }
    }

    public static class XmlYdr
    {
        public static YdrFile GetYdr(XmlDocument doc, string inputFolder)
        {
            var ydr = new YdrFile();
            ydr.Read(XElement.Parse(doc.OuterXml), inputFolder);
            return ydr;
        }
    }

    public static class XmlYft
    {
        public static YftFile GetYft(string xml, string inputFolder)
        {
            var yft = new YftFile();
            yft.Read(XElement.Parse(xml), inputFolder);
            return yft;
        }
    }

    public static class MetaXml
    {
        /// <summary>The XML of a resource file's inflated data; textures go as .dds files into a folder named after the file.</summary>
        public static string GetXml(RpfFileEntry e, byte[] data, out string filename, string outputfolder)
        {
            filename = null;
            GameFile file;
            // Extensions outside these seven give an empty string here, while CodeWalker also
            // converts files such as .ybn, .ycd, .ynv and .ynd.
            switch (Path.GetExtension(e.NameLower))
            {
                case ".ytd": file = new YtdFile(e); break;
                case ".ydr": file = new YdrFile(e); break;
                case ".ydd": file = new YddFile(e); break;
                case ".yft": file = new YftFile(e); break;
                case ".ymap": file = new YmapFile(); break;
                case ".ytyp": file = new YtypFile(); break;
                case ".ymt": file = new YmtFile(); break;
                default: return string.Empty;
            }
            file.Load(data, e);
            filename = e.Name + ".xml";
            string folder = Path.Combine(outputfolder ?? "", Path.GetFileNameWithoutExtension(e.Name));
            return Document(file.Write(folder));
        }

        public static string GetXml(YmapFile f, out string baseDir) => GetMeta(f, out baseDir);
        public static string GetXml(YtypFile f, out string baseDir) => GetMeta(f, out baseDir);
        public static string GetXml(YmtFile f, out string baseDir) => GetMeta(f, out baseDir);

        static string GetMeta(MetaFile f, out string baseDir)
        {
            baseDir = f.RpfFileEntry?.Parent?.Path;
            return f.Document == null ? string.Empty : Document(f.Document);
        }

        static string Document(XElement root) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root;
    }

    internal static class ResourceXml
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string F(float v) => v.ToString("R", Inv);
        static float P(string s) => float.Parse(s, Inv);

        static int Int(XElement e, string name, int def = 0)
        {
            var a = e.Element(name)?.Attribute("value")?.Value;
            return a == null ? def : (int)long.Parse(a, Inv);
        }

        static float Float(XElement e, string name) => P(e.Element(name)?.Attribute("value")?.Value ?? "0");
        static XElement Value(string name, object v) => new XElement(name, new XAttribute("value", v is float f ? F(f) : Convert.ToString(v, Inv)));

        static Vector3 Vec3(XElement e, string name)
        {
            var x = e.Element(name);
            return x == null ? Vector3.Zero : new Vector3(P((string)x.Attribute("x") ?? "0"), P((string)x.Attribute("y") ?? "0"), P((string)x.Attribute("z") ?? "0"));
        }

        static XElement Vec(string name, Vector3 v) => new XElement(name, new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)), new XAttribute("z", F(v.Z)));

        static float[] Floats(string text) => (text ?? "").Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(P).ToArray();

        internal static uint Hash(string s)
        {
            if (s.StartsWith("hash_", StringComparison.OrdinalIgnoreCase)) return uint.Parse(s.Substring(5), NumberStyles.HexNumber, Inv);
            return JenkIndex.Ensure(s);
        }

        static string Name(uint h) => new MetaHash(h).ToString();

        // ── textures ──

        internal static TextureDictionary ReadTextures(XElement e, string folder)
        {
            if (e == null) return null;
            var td = new TextureDictionary();
            td.BuildFromTextureList(e.Elements("Item").Select(x => ReadTexture(x, folder)).ToList());
            return td;
        }

        internal static XElement WriteTextures(string name, TextureDictionary td, string folder)
            => new XElement(name, (td?.Textures?.data_items ?? new Texture[0]).Select(t => WriteTexture(t, folder)));

        static Texture ReadTexture(XElement e, string folder)
        {
            string name = (string)e.Element("Name") ?? "";
            var data = (string)e.Element("Data");
            Texture t;
            if (data != null)
            {
                t = new Texture
                {
                    Width = (ushort)Int(e, "Width"), Height = (ushort)Int(e, "Height"), Levels = (byte)Int(e, "MipLevels", 1),
                    Format = (TextureFormat)Enum.Parse(typeof(TextureFormat), (string)e.Element("Format")),
                    Data = new TextureData { FullData = Convert.FromBase64String(data) },
                };
            }
            else
            {
                string file = Path.Combine(folder ?? "", (string)e.Element("FileName") ?? name + ".dds");
                if (!File.Exists(file)) throw new FileNotFoundException("Texture file not found: " + file);
                t = DDSIO.GetTexture(File.ReadAllBytes(file));
            }
            t.Name = name;
            t.NameHash = JenkHash.GenHash(name.ToLowerInvariant());
            t.Unknown_32h = (ushort)Int(e, "Unk32", 128);
            if (Enum.TryParse((string)e.Element("Usage"), out TextureUsage usage)) t.Usage = usage;
            if (Enum.TryParse((string)e.Element("UsageFlags"), out TextureUsageFlags flags)) t.UsageFlags = flags;
            t.Stride = (ushort)DDSIO.RowPitch(t.Format, t.Width);
            return t;
        }

        static XElement WriteTexture(Texture t, string folder)
        {
            var x = new XElement("Item",
                new XElement("Name", t.Name), Value("Unk32", t.Unknown_32h),
                new XElement("Usage", t.Usage), new XElement("UsageFlags", t.UsageFlags),
                Value("Width", t.Width), Value("Height", t.Height), Value("MipLevels", t.Levels),
                new XElement("Format", t.Format), new XElement("FileName", t.Name + ".dds"));
            // With no folder the texture bytes go into the XML as base64, which ReadTexture reads
            // back from Data; CodeWalker's texture XML holds no pixel data and only writes the
            // .dds files when a folder is given.
            if (folder == null) x.Add(new XElement("Data", Convert.ToBase64String(t.Data?.FullData ?? new byte[0])));
            else
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, t.Name + ".dds"), DDSIO.GetDDSFile(t));
            }
            return x;
        }

        // ── drawables ──

        // GTAV1 layout: the component type of each vertex semantic.
        static readonly string[] Semantics = { "Position", "BlendWeights", "BlendIndices", "Normal", "Colour0", "Colour1", "TexCoord0", "TexCoord1", "TexCoord2", "TexCoord3", "TexCoord4", "TexCoord5", "TexCoord6", "TexCoord7", "Tangent", "Binormal" };
        static readonly VertexComponentType[] Types =
        {
            VertexComponentType.Float3, VertexComponentType.Colour, VertexComponentType.Colour, VertexComponentType.Float3,
            VertexComponentType.Colour, VertexComponentType.Colour, VertexComponentType.Float2, VertexComponentType.Float2,
            VertexComponentType.Float2, VertexComponentType.Float2, VertexComponentType.Float2, VertexComponentType.Float2,
            VertexComponentType.Float2, VertexComponentType.Float2, VertexComponentType.Float4, VertexComponentType.Float4,
        };
        static readonly ulong GTAV1 = Enumerable.Range(0, 16).Aggregate(0UL, (a, i) => a | (ulong)Types[i] << (i * 4));

        internal static T ReadDrawable<T>(T d, XElement e, string folder) where T : DrawableBase
        {
            // Only the name, bounds, shader group, skeleton bones and the four model lists are
            // read; CodeWalker's drawable XML also carries LOD distances, render masks, joints,
            // lights and bounds, which are dropped here.
            d.Name = (string)e.Element("Name");
            d.BoundingCenter = Vec3(e, "BoundingSphereCenter");
            d.BoundingSphereRadius = Float(e, "BoundingSphereRadius");
            d.BoundingBoxMin = Vec3(e, "BoundingBoxMin");
            d.BoundingBoxMax = Vec3(e, "BoundingBoxMax");
            var sg = e.Element("ShaderGroup");
            if (sg != null)
            {
                d.ShaderGroup = new ShaderGroup { TextureDictionary = ReadTextures(sg.Element("TextureDictionary"), folder) };
                d.ShaderGroup.Shaders = new ResourcePointerList64<ShaderFX> { data_items = (sg.Element("Shaders")?.Elements("Item") ?? new XElement[0]).Select(x => ReadShader(x, d.ShaderGroup.TextureDictionary)).ToArray() };
            }
            var bones = e.Element("Skeleton")?.Element("Bones");
            if (bones != null)
            {
                var items = bones.Elements("Item").Select(b => new Bone
                {
                    Name = (string)b.Element("Name"), Tag = (ushort)Int(b, "Tag"), ParentIndex = (short)Int(b, "ParentIndex", -1),
                    Translation = Vec3(b, "Translation"), Scale = b.Element("Scale") == null ? Vector3.One : Vec3(b, "Scale"),
                    Rotation = b.Element("Rotation") is XElement r ? new Quaternion(P((string)r.Attribute("x")), P((string)r.Attribute("y")), P((string)r.Attribute("z")), P((string)r.Attribute("w"))) : Quaternion.Identity,
                }).ToArray();
                d.Skeleton = new Skeleton
                {
                    Bones = new ResourceSimpleArray<Bone> { Items = items },
                    ParentIndices = items.Select(b => b.ParentIndex).ToArray(),
                    Transformations = items.Select(b => Matrix.Scaling(b.Scale) * Matrix.RotationQuaternion(b.Rotation) * Matrix.Translation(b.Translation)).ToArray(),
                };
            }
            var shaders = d.ShaderGroup?.Shaders?.data_items;
            DrawableModel[] Models(string name) => e.Element(name)?.Elements("Item").Select(m => ReadModel(m, shaders)).ToArray();
            d.DrawableModels = new DrawableModelsBlock { High = Models("DrawableModelsHigh"), Med = Models("DrawableModelsMedium"), Low = Models("DrawableModelsLow"), VLow = Models("DrawableModelsVeryLow") };
            return d;
        }

        internal static XElement WriteDrawable(string name, DrawableBase d, string folder)
        {
            var x = new XElement(name,
                new XElement("Name", d.Name ?? ""),
                Vec("BoundingSphereCenter", d.BoundingCenter), Value("BoundingSphereRadius", d.BoundingSphereRadius),
                Vec("BoundingBoxMin", d.BoundingBoxMin), Vec("BoundingBoxMax", d.BoundingBoxMax));
            if (d.ShaderGroup != null)
            {
                var sg = new XElement("ShaderGroup");
                if (d.ShaderGroup.TextureDictionary != null) sg.Add(WriteTextures("TextureDictionary", d.ShaderGroup.TextureDictionary, folder));
                sg.Add(new XElement("Shaders", (d.ShaderGroup.Shaders?.data_items ?? new ShaderFX[0]).Select(WriteShader)));
                x.Add(sg);
            }
            if (d.Skeleton?.Bones?.Items != null)
                x.Add(new XElement("Skeleton", new XElement("Bones", d.Skeleton.Bones.Items.Select(b => new XElement("Item",
                    new XElement("Name", b.Name ?? ""), Value("Tag", b.Tag), Value("ParentIndex", b.ParentIndex), Vec("Translation", b.Translation),
                    new XElement("Rotation", new XAttribute("x", F(b.Rotation.X)), new XAttribute("y", F(b.Rotation.Y)), new XAttribute("z", F(b.Rotation.Z)), new XAttribute("w", F(b.Rotation.W))),
                    Vec("Scale", b.Scale))))));
            var m = d.DrawableModels;
            var shaders = d.ShaderGroup?.Shaders?.data_items;
            foreach (var (tag, models) in new[] { ("DrawableModelsHigh", m?.High), ("DrawableModelsMedium", m?.Med), ("DrawableModelsLow", m?.Low), ("DrawableModelsVeryLow", m?.VLow) })
                if (models != null) x.Add(new XElement(tag, models.Select(dm => WriteModel(dm, shaders))));
            return x;
        }

        static ShaderFX ReadShader(XElement e, TextureDictionary td)
        {
            var fx = new ShaderFX
            {
                Name = Hash((string)e.Element("Name") ?? ""),
                FileName = Hash((string)e.Element("FileName") ?? ""),
                RenderBucket = (byte)Int(e, "RenderBucket"),
            };
            var ps = new List<ShaderParameter>();
            var hs = new List<MetaName>();
            foreach (var p in e.Element("Parameters")?.Elements("Item") ?? new XElement[0])
            {
                hs.Add((MetaName)Hash((string)p.Attribute("name")));
                // Anything not typed Texture is read as one Vector from x, y, z and w; CodeWalker
                // also has an Array parameter type whose items this stub does not read.
                if ((string)p.Attribute("type") == "Texture")
                {
                    string tn = (string)p.Element("Name") ?? "";
                    uint th = JenkHash.GenHash(tn.ToLowerInvariant());
                    ps.Add(new ShaderParameter { DataType = 0, Data = (object)td?.Lookup(th) ?? new TextureBase { Name = tn, NameHash = th, Unknown_32h = 2 } });
                }
                else
                    ps.Add(new ShaderParameter { DataType = 1, Data = new Vector4(P((string)p.Attribute("x") ?? "0"), P((string)p.Attribute("y") ?? "0"), P((string)p.Attribute("z") ?? "0"), P((string)p.Attribute("w") ?? "0")) });
            }
            fx.ParametersList = new ShaderParametersBlock { Parameters = ps.ToArray(), Hashes = hs.ToArray() };
            return fx;
        }

        static XElement WriteShader(ShaderFX fx)
        {
            var ps = new XElement("Parameters");
            var list = fx.ParametersList;
            for (int i = 0; list?.Parameters != null && i < list.Parameters.Length; i++)
            {
                var p = list.Parameters[i];
                var item = new XElement("Item", new XAttribute("name", Name((uint)list.Hashes[i])));
                if (p.DataType == 0)
                {
                    item.Add(new XAttribute("type", "Texture"));
                    if (p.Data is TextureBase t) item.Add(new XElement("Name", t.Name));
                }
                else
                {
                    var v = p.Data is Vector4 vv ? vv : Vector4.Zero;
                    item.Add(new XAttribute("type", "Vector"), new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)), new XAttribute("z", F(v.Z)), new XAttribute("w", F(v.W)));
                }
                ps.Add(item);
            }
            return new XElement("Item", new XElement("Name", Name(fx.Name)), new XElement("FileName", Name(fx.FileName)), Value("RenderBucket", fx.RenderBucket), ps);
        }

        static DrawableModel ReadModel(XElement e, ShaderFX[] shaders) => new DrawableModel
        {
            RenderMask = (byte)Int(e, "RenderMask"), Flags = (byte)Int(e, "Flags"), HasSkin = (byte)Int(e, "HasSkin"), BoneIndex = (byte)Int(e, "BoneIndex"),
            Geometries = (e.Element("Geometries")?.Elements("Item") ?? new XElement[0]).Select(g => ReadGeometry(g, shaders)).ToArray(),
        };

        static XElement WriteModel(DrawableModel m, ShaderFX[] shaders) => new XElement("Item",
            Value("RenderMask", m.RenderMask), Value("Flags", m.Flags), Value("HasSkin", m.HasSkin), Value("BoneIndex", m.BoneIndex),
            new XElement("Geometries", (m.Geometries ?? new DrawableGeometry[0]).Select(WriteGeometry)));

        static DrawableGeometry ReadGeometry(XElement e, ShaderFX[] shaders)
        {
            var vb = e.Element("VertexBuffer");
            uint flags = 0;
            foreach (var s in vb.Element("Layout").Elements())
                flags |= 1u << Array.IndexOf(Semantics, s.Name.LocalName);
            // The Layout element's type attribute is ignored and every geometry gets the GTAV1
            // component types, unlike CodeWalker, which uses the layout type named in the XML,
            // such as GTAV2 or GTAV4.
            var info = new VertexDeclaration { Flags = flags, Types = GTAV1 };
            var values = Floats((string)vb.Element("Data2") ?? (string)vb.Element("Data"));
            var bytes = new MemoryStream();
            var bw = new BinaryWriter(bytes);
            int k = 0;
            while (k < values.Length)
                for (int i = 0; i < 16; i++)
                {
                    if ((flags & (1u << i)) == 0) continue;
                    var t = info.GetComponentType(i);
                    int n = t == VertexComponentType.Float2 ? 2 : t == VertexComponentType.Float3 ? 3 : 4;
                    for (int j = 0; j < n; j++, k++)
                        if (t == VertexComponentType.Colour) bw.Write((byte)values[k]); else bw.Write(values[k]);
                }
            var vd = new VertexData { Info = info, VertexBytes = bytes.ToArray() };
            vd.VertexCount = vd.VertexBytes.Length / info.Stride;
            var idx = Floats((string)e.Element("IndexBuffer")?.Element("Data")).Select(f => (ushort)f).ToArray();
            int shader = Int(e, "ShaderIndex");
            return new DrawableGeometry
            {
                VertexData = vd, VerticesCount = (ushort)vd.VertexCount, ShaderID = (ushort)shader,
                Shader = shaders != null && shader < shaders.Length ? shaders[shader] : null,
                IndexBuffer = new IndexBuffer { Indices = idx, IndicesCount = (uint)idx.Length },
                IndicesCount = (uint)idx.Length, TrianglesCount = (uint)(idx.Length / 3),
                AABB = new AABB_s { Min = new Vector4(Vec3(e, "BoundingBoxMin"), 0), Max = new Vector4(Vec3(e, "BoundingBoxMax"), 0) },
            };
        }

        static XElement WriteGeometry(DrawableGeometry g)
        {
            var vd = g.VertexData;
            var layout = new XElement("Layout", new XAttribute("type", "GTAV1"));
            var data = new StringBuilder();
            for (int i = 0; i < 16; i++)
                if ((vd.Info.Flags & (1u << i)) != 0) layout.Add(new XElement(Semantics[i]));
            for (int v = 0; v < vd.VertexCount; v++)
            {
                var parts = new List<string>();
                for (int i = 0; i < 16; i++)
                {
                    if ((vd.Info.Flags & (1u << i)) == 0) continue;
                    switch (vd.Info.GetComponentType(i))
                    {
                        case VertexComponentType.Float2: { var p = vd.GetVector2(v, i); parts.Add(F(p.X) + " " + F(p.Y)); break; }
                        case VertexComponentType.Float3: { var p = vd.GetVector3(v, i); parts.Add(F(p.X) + " " + F(p.Y) + " " + F(p.Z)); break; }
                        case VertexComponentType.Float4: { var p = vd.GetVector4(v, i); parts.Add(F(p.X) + " " + F(p.Y) + " " + F(p.Z) + " " + F(p.W)); break; }
                        default: { var c = vd.GetColour(v, i); parts.Add(c.R + " " + c.G + " " + c.B + " " + c.A); break; }
                    }
                }
                data.Append(string.Join("   ", parts)).Append('\n');
            }
            return new XElement("Item", Value("ShaderIndex", g.ShaderID),
                Vec("BoundingBoxMin", (Vector3)g.AABB.Min), Vec("BoundingBoxMax", (Vector3)g.AABB.Max),
                new XElement("VertexBuffer", Value("Flags", 0), layout, new XElement("Data2", data.ToString())),
                new XElement("IndexBuffer", new XElement("Data", string.Join(" ", g.IndexBuffer?.Indices ?? new ushort[0]))));
        }

        // ── fragments ──

        internal static FragType ReadFragment(XElement e, string folder)
        {
            // Only the name, both drawables, the bone transforms and LOD1's offset, group names,
            // children and transforms are read; CodeWalker's fragment XML also holds the physics
            // archetypes, bounds and further LODs, which this stub drops.
            var f = new FragType { Name = (string)e.Element("Name") };
            FragDrawable Drawable(XElement x) => x == null ? null : ReadDrawable(new FragDrawable { OwnerFragment = f }, x, folder);
            f.Drawable = Drawable(e.Element("Drawable"));
            f.DrawableCloth = Drawable(e.Element("DrawableCloth"));
            var bt = e.Element("BoneTransforms");
            if (bt != null)
                f.BoneTransforms = new FragBoneTransforms
                {
                    Items = bt.Elements("Item").Select(i => Floats(i.Value)).Select(v => new Matrix3_s { Row1 = new Vector4(v[0], v[1], v[2], v[3]), Row2 = new Vector4(v[4], v[5], v[6], v[7]), Row3 = new Vector4(v[8], v[9], v[10], v[11]) }).ToArray()
                };
            var lod = e.Element("PhysicsLODGroup")?.Element("LOD1");
            if (lod != null)
            {
                var groups = (lod.Element("Groups")?.Elements("Item") ?? new XElement[0]).Select(g => new FragPhysTypeGroup { Name = (string)g.Element("Name") }).ToArray();
                var l = new FragPhysicsLOD
                {
                    PositionOffset = Vec3(lod, "PositionOffset"),
                    Groups = new ResourcePointerList64<FragPhysTypeGroup> { data_items = groups },
                    FragTransforms = new FragPhysArrayOfMatrices { Matrices = (lod.Element("Transforms")?.Elements("Item") ?? new XElement[0]).Select(i => new Matrix(Floats(i.Value))).ToArray() },
                };
                l.Children = new ResourcePointerList64<FragPhysTypeChild>
                {
                    data_items = (lod.Element("Children")?.Elements("Item") ?? new XElement[0]).Select(c =>
                    {
                        int gi = Int(c, "GroupIndex");
                        return new FragPhysTypeChild { GroupIndex = (byte)gi, BoneTag = (ushort)Int(c, "BoneTag"), Group = gi < groups.Length ? groups[gi] : null, Drawable1 = Drawable(c.Element("Drawable")) };
                    }).ToArray()
                };
                f.PhysicsLODGroup = new FragPhysicsLODGroup { PhysicsLOD1 = l };
            }
            return f;
        }

        internal static XElement WriteFragment(FragType f, string folder)
        {
            var x = new XElement("Fragment", new XElement("Name", f.Name ?? ""));
            if (f.Drawable != null) x.Add(WriteDrawable("Drawable", f.Drawable, folder));
            if (f.DrawableCloth != null) x.Add(WriteDrawable("DrawableCloth", f.DrawableCloth, folder));
            if (f.BoneTransforms?.Items != null)
                x.Add(new XElement("BoneTransforms", f.BoneTransforms.Items.Select(m => new XElement("Item", string.Join(" ", new[] { m.Row1, m.Row2, m.Row3 }.SelectMany(r => r.ToArray()).Select(F))))));
            var lod = f.PhysicsLODGroup?.PhysicsLOD1;
            if (lod != null)
            {
                var groups = lod.Groups?.data_items ?? new FragPhysTypeGroup[0];
                x.Add(new XElement("PhysicsLODGroup", new XElement("LOD1",
                    Vec("PositionOffset", lod.PositionOffset),
                    new XElement("Groups", groups.Select(g => new XElement("Item", new XElement("Name", g.Name ?? "")))),
                    new XElement("Children", (lod.Children?.data_items ?? new FragPhysTypeChild[0]).Select(c =>
                    {
                        var item = new XElement("Item", Value("GroupIndex", c.Group != null ? Array.IndexOf(groups, c.Group) : c.GroupIndex), Value("BoneTag", c.BoneTag));
                        if (c.Drawable1 != null) item.Add(WriteDrawable("Drawable", c.Drawable1, folder));
                        return item;
                    })),
                    new XElement("Transforms", (lod.FragTransforms?.Matrices ?? new Matrix[0]).Select(m => new XElement("Item", string.Join(" ", m.ToArray().Select(F))))))));
            }
            return x;
        }
    }
}
