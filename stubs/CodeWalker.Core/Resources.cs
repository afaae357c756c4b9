// Stand-in for CodeWalker's resource classes (.ytd .ydr .ydd .yft .ymap .ytyp .ymt): RSC7 header plus deflated XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public enum MetaName : uint { }

    public struct MetaHash
    {
        public uint Hash;
        public MetaHash(uint h) { Hash = h; }
        public override string ToString() => Hash == 0 ? string.Empty : JenkIndex.TryGetString(Hash) is string s && s.Length > 0 ? s : "hash_" + Hash.ToString("X8");
        public static implicit operator uint(MetaHash h) => h.Hash;
        public static implicit operator MetaHash(uint v) => new MetaHash(v);
    }

    public static class JenkIndex
    {
        static readonly Dictionary<uint, string> Index = new Dictionary<uint, string>();

        public static uint Ensure(string str)
        {
            uint h = JenkHash.GenHash(str);
            lock (Index) if (!Index.ContainsKey(h)) Index[h] = str;
            return h;
        }

        public static string TryGetString(uint hash)
        {
            lock (Index) return Index.TryGetValue(hash, out var s) ? s : string.Empty;
        }
    }

    public static class ResourceBuilder
    {
        internal static byte[] Compress(byte[] data)
        {
            var ms = new MemoryStream();
            using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            var ms = new MemoryStream();
            using (var ds = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)) ds.CopyTo(ms);
            return ms.ToArray();
        }

        // An RSC7 file: magic, version, system flags (here the inflated length), graphics flags, then the deflated XML.
        internal static byte[] Build(XElement root, int version)
        {
            // This stub deflates the resource's XML text, whereas CodeWalker's builder deflates
            // binary resource pages and puts page-size data in both flag words.
            byte[] xml = System.Text.Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
            byte[] body = Compress(xml);
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(RpfFile.ResourceMagic);
            bw.Write(version);
            bw.Write((uint)xml.Length);
            bw.Write(0u);
            bw.Write(body);
            return ms.ToArray();
        }

        // Data from a file or from ExtractFile (RSC7 header present), or already inflated.
        internal static XElement Open(byte[] data, ref RpfFileEntry entry)
        {
            if (data.Length >= 16 && BitConverter.ToUInt32(data, 0) == RpfFile.ResourceMagic)
            {
                var e = RpfFile.CreateResourceFileEntry(ref data, 0);
                if (entry == null) entry = e;
                data = Decompress(data);
            }
            return XDocument.Parse(System.Text.Encoding.UTF8.GetString(data)).Root;
        }
    }

    public enum TextureFormat : uint
    {
        D3DFMT_A8R8G8B8 = 21,
        D3DFMT_X8R8G8B8 = 22,
        D3DFMT_A1R5G5B5 = 25,
        D3DFMT_A8 = 28,
        D3DFMT_A8B8G8R8 = 32,
        D3DFMT_L8 = 50,
        D3DFMT_DXT1 = 0x31545844,
        D3DFMT_DXT3 = 0x33545844,
        D3DFMT_DXT5 = 0x35545844,
        D3DFMT_ATI1 = 0x31495441,
        D3DFMT_ATI2 = 0x32495441,
        D3DFMT_BC7 = 0x20374342,
    }

    public enum TextureUsage : byte
    {
        UNKNOWN = 0, DEFAULT = 1, TERRAIN = 2, CLOUDDENSITY = 3, CLOUDNORMAL = 4, CABLE = 5, FENCE = 6, SCRIPT = 8,
        WATERFLOW = 9, WATERFOAM = 10, WATERFOG = 11, WATEROCEAN = 12, FOAMOPACITY = 14, DIFFUSEMIPSHARPEN = 16,
        DIFFUSEDARK = 18, DIFFUSEALPHAOPAQUE = 19, DIFFUSE = 20, DETAIL = 21, NORMAL = 22, SPECULAR = 23,
        EMISSIVE = 24, TINTPALETTE = 25, SKIPPROCESSING = 26,
    }

    [Flags]
    public enum TextureUsageFlags : uint
    {
        NOT_HALF = 1, HD_SPLIT = 2, X2 = 4, X4 = 8, Y4 = 16, X8 = 32, X16 = 64, X32 = 128, X64 = 256, Y64 = 512,
        X128 = 1024, X256 = 2048, X512 = 4096, Y512 = 8192, X1024 = 16384, Y1024 = 32768, X2048 = 65536,
        Y2048 = 131072, EMBEDDEDSCRIPTRT = 262144, UNK19 = 524288, UNK20 = 1048576, UNK21 = 2097152,
        FLAG_FULL = 4194304, MAPS_HALF = 8388608, UNK24 = 16777216,
    }

    public class TextureBase
    {
        public string Name;
        public uint NameHash;
        public ushort Unknown_32h;
        public override string ToString() => Name;
    }

    public class TextureData
    {
        public byte[] FullData;
    }

    public class Texture : TextureBase
    {
        public ushort Width;
        public ushort Height;
        public ushort Depth = 1;
        public ushort Stride;
        public byte Levels;
        public TextureFormat Format;
        public TextureUsage Usage;
        public TextureUsageFlags UsageFlags;
        public TextureData Data;
    }

    public class ResourcePointerList64<T>
    {
        public T[] data_items;
    }

    public class TextureDictionary
    {
        public ResourcePointerList64<Texture> Textures;

        public void BuildFromTextureList(List<Texture> textures)
        {
            var sorted = textures.OrderBy(t => t.NameHash).ToArray();
            Textures = new ResourcePointerList64<Texture> { data_items = sorted };
        }

        public Texture Lookup(uint hash) => Textures?.data_items?.FirstOrDefault(t => t.NameHash == hash);
    }

    public class ShaderParameter
    {
        public byte DataType;
        public object Data;
    }

    public class ShaderParametersBlock
    {
        public ShaderParameter[] Parameters;
        public MetaName[] Hashes;
    }

    public class ShaderFX
    {
        public MetaHash Name;
        public MetaHash FileName;
        public byte RenderBucket;
        public ShaderParametersBlock ParametersList;
    }

    public class ShaderGroup
    {
        public TextureDictionary TextureDictionary;
        public ResourcePointerList64<ShaderFX> Shaders;
    }

    public class Bone
    {
        public string Name;
        public ushort Tag;
        public short ParentIndex;
        public Vector3 Translation;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;
    }

    public class ResourceSimpleArray<T>
    {
        public T[] Items;
    }

    public class Skeleton
    {
        public ResourceSimpleArray<Bone> Bones;
        public Matrix[] Transformations;
        public short[] ParentIndices;
    }

    public enum VertexComponentType : byte
    {
        Nothing = 0, Half2 = 1, Float = 2, Half4 = 3, Float2 = 5, Float3 = 7, Float4 = 8, UByte4 = 9, Colour = 10, RGBA8SNorm = 11,
    }

    public class VertexDeclaration
    {
        public uint Flags;
        public ulong Types;

        public VertexComponentType GetComponentType(int index) => (VertexComponentType)((Types >> (index * 4)) & 0xF);

        internal static int Size(VertexComponentType t)
        {
            switch (t)
            {
                case VertexComponentType.Half2: case VertexComponentType.Float: case VertexComponentType.UByte4:
                case VertexComponentType.Colour: case VertexComponentType.RGBA8SNorm: return 4;
                case VertexComponentType.Half4: case VertexComponentType.Float2: return 8;
                case VertexComponentType.Float3: return 12;
                case VertexComponentType.Float4: return 16;
                default: return 0;
            }
        }

        public int Stride => Enumerable.Range(0, 16).Where(i => (Flags & (1u << i)) != 0).Sum(i => Size(GetComponentType(i)));

        public int GetComponentOffset(int index) => Enumerable.Range(0, index).Where(i => (Flags & (1u << i)) != 0).Sum(i => Size(GetComponentType(i)));
    }

    public class VertexData
    {
        public VertexDeclaration Info;
        public byte[] VertexBytes;
        public int VertexCount;
        public int VertexStride => Info.Stride;

        int At(int v, int e) => v * VertexStride + Info.GetComponentOffset(e);
        public float GetFloat(int v, int e) => BitConverter.ToSingle(VertexBytes, At(v, e));
        public Vector2 GetVector2(int v, int e) { int o = At(v, e); return new Vector2(BitConverter.ToSingle(VertexBytes, o), BitConverter.ToSingle(VertexBytes, o + 4)); }
        public Vector3 GetVector3(int v, int e = 0) { int o = At(v, e); return new Vector3(BitConverter.ToSingle(VertexBytes, o), BitConverter.ToSingle(VertexBytes, o + 4), BitConverter.ToSingle(VertexBytes, o + 8)); }
        public Vector4 GetVector4(int v, int e) { int o = At(v, e); return new Vector4(GetVector3(v, e), BitConverter.ToSingle(VertexBytes, o + 12)); }
        Half H(int o) => new Half(BitConverter.ToUInt16(VertexBytes, o));
        public Half2 GetHalf2(int v, int e) { int o = At(v, e); return new Half2(H(o), H(o + 2)); }
        public Half4 GetHalf4(int v, int e) { int o = At(v, e); return new Half4(H(o), H(o + 2), H(o + 4), H(o + 6)); }
        public Color GetColour(int v, int e) { int o = At(v, e); return new Color(VertexBytes[o], VertexBytes[o + 1], VertexBytes[o + 2], VertexBytes[o + 3]); }
        public Color GetUByte4(int v, int e) => GetColour(v, e);
        public Vector4 GetRGBA8SNorm(int v, int e) { int o = At(v, e); return new Vector4((sbyte)VertexBytes[o] / 127f, (sbyte)VertexBytes[o + 1] / 127f, (sbyte)VertexBytes[o + 2] / 127f, (sbyte)VertexBytes[o + 3] / 127f); }
    }

    public class IndexBuffer
    {
        public uint IndicesCount;
        public ushort[] Indices;
    }

    public struct AABB_s
    {
        public Vector4 Min;
        public Vector4 Max;
    }

    public class DrawableGeometry
    {
        public VertexData VertexData;
        public IndexBuffer IndexBuffer;
        public uint IndicesCount;
        public uint TrianglesCount;
        public ushort VerticesCount;
        public ushort ShaderID;
        public ShaderFX Shader;
        public AABB_s AABB;
    }

    public class DrawableModel
    {
        public byte RenderMask;
        public byte Flags;
        public byte HasSkin;
        public byte BoneIndex;
        public DrawableGeometry[] Geometries;
    }

    public class DrawableModelsBlock
    {
        public DrawableModel[] High;
        public DrawableModel[] Med;
        public DrawableModel[] Low;
        public DrawableModel[] VLow;
    }

    public class DrawableBase
    {
        public string Name;
        public ShaderGroup ShaderGroup;
        public Skeleton Skeleton;
        public DrawableModelsBlock DrawableModels;
        public Vector3 BoundingCenter;
        public float BoundingSphereRadius;
        public Vector3 BoundingBoxMin;
        public Vector3 BoundingBoxMax;

        public DrawableModel[] AllModels
        {
            get
            {
                var m = DrawableModels;
                if (m == null) return Array.Empty<DrawableModel>();
                return new[] { m.High, m.Med, m.Low, m.VLow }.Where(a => a != null).SelectMany(a => a).ToArray();
            }
        }
    }

    public class Drawable : DrawableBase { }

    public class FragDrawable : DrawableBase
    {
        public FragType OwnerFragment;
    }

    public struct Matrix3_s
    {
        public Vector4 Row1;
        public Vector4 Row2;
        public Vector4 Row3;
    }

    public class FragBoneTransforms
    {
        public Matrix3_s[] Items;
    }

    public class FragPhysTypeGroup
    {
        public string Name;
        public override string ToString() => Name;
    }

    public class FragPhysTypeChild
    {
        public byte GroupIndex;
        public ushort BoneTag;
        public FragPhysTypeGroup Group;
        public FragDrawable Drawable1;
    }

    public class FragPhysArrayOfMatrices
    {
        public Matrix[] Matrices;
    }

    public class FragPhysicsLOD
    {
        public Vector3 PositionOffset;
        public ResourcePointerList64<FragPhysTypeGroup> Groups;
        public ResourcePointerList64<FragPhysTypeChild> Children;
        public FragPhysArrayOfMatrices FragTransforms;
    }

    public class FragPhysicsLODGroup
    {
        public FragPhysicsLOD PhysicsLOD1;
    }

    public class FragType
    {
        public string Name;
        public FragDrawable Drawable;
        public FragDrawable DrawableCloth;
        public FragBoneTransforms BoneTransforms;
        public FragPhysicsLODGroup PhysicsLODGroup;
    }

    public abstract class GameFile
    {
        public RpfFileEntry RpfFileEntry;
        public string Name;

        protected GameFile(RpfFileEntry entry)
        {
            RpfFileEntry = entry;
            Name = entry?.Name;
        }

        internal abstract int Version { get; }
        internal abstract void Read(XElement root, string textureFolder);
        internal abstract XElement Write(string textureFolder);

        public void Load(byte[] data) => Load(data, null);

        public void Load(byte[] data, RpfFileEntry entry)
        {
            // This stub parses the inflated bytes as XML, whereas CodeWalker's game files read
            // binary resource structures from them.
            var root = ResourceBuilder.Open(data, ref entry);
            RpfFileEntry = entry;
            if (Name == null) Name = entry?.Name;
            Read(root, null);
        }

        public byte[] Save() => ResourceBuilder.Build(Write(null), Version);
    }

    public class YtdFile : GameFile
    {
        public TextureDictionary TextureDict;
        public YtdFile() : base(null) { }
        public YtdFile(RpfFileEntry entry) : base(entry) { }
        internal override int Version => 13;
        internal override void Read(XElement root, string folder) => TextureDict = ResourceXml.ReadTextures(root, folder);
        internal override XElement Write(string folder) => ResourceXml.WriteTextures("TextureDictionary", TextureDict, folder);
    }

    public class YdrFile : GameFile
    {
        public Drawable Drawable;
        public YdrFile() : base(null) { }
        public YdrFile(RpfFileEntry entry) : base(entry) { }
        internal override int Version => 165;
        internal override void Read(XElement root, string folder) => Drawable = ResourceXml.ReadDrawable(new Drawable(), root, folder);
        internal override XElement Write(string folder) => ResourceXml.WriteDrawable("Drawable", Drawable, folder);
    }

    public class YddFile : GameFile
    {
        public Drawable[] Drawables;
        public Dictionary<uint, Drawable> Dict;
        public YddFile() : base(null) { }
        public YddFile(RpfFileEntry entry) : base(entry) { }
        internal override int Version => 165;

        internal override void Read(XElement root, string folder)
        {
            Drawables = root.Elements("Item").Select(e => ResourceXml.ReadDrawable(new Drawable(), e, folder)).ToArray();
            Dict = new Dictionary<uint, Drawable>();
            foreach (var d in Drawables) Dict[JenkHash.GenHash(d.Name ?? "")] = d;
        }

        internal override XElement Write(string folder)
            => new XElement("DrawableDictionary", (Dict?.Values.ToArray() ?? Drawables).Select(d => ResourceXml.WriteDrawable("Item", d, folder)));
    }

    public class YftFile : GameFile
    {
        public FragType Fragment;
        public YftFile() : base(null) { }
        public YftFile(RpfFileEntry entry) : base(entry) { }
        internal override int Version => 162;
        internal override void Read(XElement root, string folder) => Fragment = ResourceXml.ReadFragment(root, folder);
        internal override XElement Write(string folder) => ResourceXml.WriteFragment(Fragment, folder);
    }

    // Map, archetype and metadata files keep their CodeWalker XML as it is.
    public abstract class MetaFile : GameFile
    {
        internal XElement Document;
        protected MetaFile() : base(null) { }
        internal override int Version => 2;
        internal override void Read(XElement root, string folder) => Document = root;
        internal override XElement Write(string folder) => Document;
    }

    public class YmapFile : MetaFile { }

    public class YtypFile : MetaFile
    {
        public MetaHash NameHash;
        public Archetype[] AllArchetypes;

        // Archetypes set in code are written as CodeWalker's CMapTypes XML.
        internal override XElement Write(string folder)
            => AllArchetypes == null ? Document : new XElement("CMapTypes",
                new XElement("extensions"),
                new XElement("archetypes", AllArchetypes.Select(a => a.ToXml())),
                new XElement("name", NameHash.ToString()),
                new XElement("dependencies"),
                new XElement("compositeEntityTypes"));
    }

    public enum rage__fwArchetypeDef__eAssetType : uint
    {
        ASSET_TYPE_UNINITIALIZED = 0,
        ASSET_TYPE_FRAGMENT = 1,
        ASSET_TYPE_DRAWABLE = 2,
        ASSET_TYPE_DRAWABLEDICTIONARY = 3,
        ASSET_TYPE_ASSETLESS = 4,
    }

    public struct CBaseArchetypeDef
    {
        public float lodDist;
        public uint flags;
        public Vector3 bbMin;
        public Vector3 bbMax;
        public Vector3 bsCentre;
        public float bsRadius;
        public float hdTextureDist;
        public MetaHash name;
        public MetaHash textureDictionary;
        public rage__fwArchetypeDef__eAssetType assetType;
        public MetaHash assetName;

        internal IEnumerable<XElement> ToXml()
        {
            string F(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            XElement V(string n, Vector3 v) => new XElement(n, new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)), new XAttribute("z", F(v.Z)));
            return new[]
            {
                new XElement("lodDist", new XAttribute("value", F(lodDist))), new XElement("flags", new XAttribute("value", flags)),
                new XElement("specialAttribute", new XAttribute("value", 0)), V("bbMin", bbMin), V("bbMax", bbMax), V("bsCentre", bsCentre),
                new XElement("bsRadius", new XAttribute("value", F(bsRadius))), new XElement("hdTextureDist", new XAttribute("value", F(hdTextureDist))),
                new XElement("name", name.ToString()), new XElement("textureDictionary", textureDictionary.ToString()),
                new XElement("clipDictionary"), new XElement("drawableDictionary"), new XElement("physicsDictionary"),
                new XElement("assetType", assetType), new XElement("assetName", assetName.ToString()), new XElement("extensions"),
            };
        }
    }

    public struct CTimeArchetypeDefData
    {
        public uint timeFlags;
    }

    public struct CTimeArchetypeDef
    {
        public CBaseArchetypeDef _BaseArchetypeDef;
        public CTimeArchetypeDefData _TimeArchetypeDef;
    }

    public class Archetype
    {
        public CBaseArchetypeDef _BaseArchetypeDef;

        internal virtual XElement ToXml() => new XElement("Item", new XAttribute("type", "CBaseArchetypeDef"), _BaseArchetypeDef.ToXml());
    }

    public class TimeArchetype : Archetype
    {
        public CTimeArchetypeDef _TimeArchetypeDef;

        internal override XElement ToXml() => new XElement("Item", new XAttribute("type", "CTimeArchetypeDef"), _TimeArchetypeDef._BaseArchetypeDef.ToXml(),
            new XElement("timeFlags", new XAttribute("value", _TimeArchetypeDef._TimeArchetypeDef.timeFlags)));
    }

    public class YmtFile : MetaFile { }
}
