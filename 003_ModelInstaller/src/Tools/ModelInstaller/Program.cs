/*
 * Reads RPF archives through the CodeWalker library and runs one action chosen by args[0].
 * export-minimap loads keys from a game directory, walks x64b.rpf and its nested archives
 * recursively, and writes matching textures as DDS files. The other actions open the archive named
 * by args[1], optionally loading keys from args[2]. They then list entries and print two named
 * text files, dump fragment model geometry, or add a pack path to dlclist.xml. Patching backs up
 * the original list, rewrites the entry, and reopens the archive to confirm the new text is
 * present.
 */
using CodeWalker.GameFiles;
using System.Text.RegularExpressions;
using System.Xml;

if (args.Length == 3 && args[0] == "export-minimap")
{
    string gamePath = Path.GetFullPath(args[1]);
    string outputDirectory = Path.GetFullPath(args[2]);
    // Keys are loaded before any archive is opened, so scanning and extraction have them
    // available.
    GTA5Keys.LoadFromPath(gamePath);
    Directory.CreateDirectory(outputDirectory);
    int exported = 0;
    // Local function that recurses into child archives and increments the captured exported
    // counter, so the total covers every nesting level.
    void ExportMap(RpfFile archive)
    {
        foreach (RpfFileEntry entry in archive.AllEntries.OfType<RpfFileEntry>())
        {
            if (entry.NameLower.StartsWith("minimap_sea_") && entry.NameLower.EndsWith(".ytd"))
            {
                var archiveYtd = new YtdFile(entry);
                archiveYtd.Load(archive.ExtractFile(entry), entry);
                foreach (Texture? texture in archiveYtd.TextureDict.Textures.data_items)
                {
                    // The pattern allows a first index of 0 to 2 and a second of 0 to 1, giving
                    // six names such as minimap_sea_2_1. Other textures in the same dictionary are
                    // skipped.
                    if (texture is not null && Regex.IsMatch(texture.Name, "^minimap_sea_[0-2]_[0-1]$"))
                    {
                        File.WriteAllBytes(Path.Combine(outputDirectory, texture.Name + ".dds"), CodeWalker.Utils.DDSIO.GetDDSFile(texture));
                        Console.WriteLine($"Exported {texture.Name} ({texture.Width}x{texture.Height}) from {entry.Path}");
                        exported++;
                    }
                }
            }
        }

        foreach (RpfFile child in archive.Children)
        {
            ExportMap(child);
        }
    }

    var opened = new RpfFile(Path.Combine(gamePath, "x64b.rpf"), "x64b.rpf");
    // The error callback throws, so a scan error stops the run instead of being ignored.
    opened.ScanStructure(_ => { }, error => throw new IOException(error));
    if (opened.LastException is not null)
    {
        throw opened.LastException;
    }

    ExportMap(opened);
    // Exactly six writes are required. A matching texture found in more than one archive raises
    // the count above six and also fails, even though its file was simply overwritten.
    if (exported != 6)
    {
        throw new IOException($"Expected six stock minimap tiles, found {exported}");
    }

    return;
}

if (args.Length < 2)
{
    throw new ArgumentException("Usage: ModelInstaller inspect|inspect-model|patch <rpf> [game directory]");
}

if (args.Length > 2)
{
    GTA5Keys.LoadFromPath(args[2]);
}

string path = Path.GetFullPath(args[1]);
var file = new RpfFile(path, Path.GetFileName(path));
file.ScanStructure(_ => { }, error => throw new IOException(error));

void Inspect(RpfFile file)
{
    foreach (RpfFileEntry entry in file.AllEntries.OfType<RpfFileEntry>().Where(e => e.NameLower.EndsWith(".yft")))
    {
        var yft = new YftFile(entry);
        yft.Load(file.ExtractFile(entry), entry);
        var drawable = yft.Fragment?.Drawable;
        Console.WriteLine(entry.Path);
        if (drawable is not null)
        {
            Console.WriteLine($"  Bounds: {drawable.BoundingBoxMin} to {drawable.BoundingBoxMax}");
            foreach (var model in drawable.AllModels ?? [])
            {
                Console.WriteLine($"  Model bone={model.BoneIndex}, renderMask={model.RenderMask}, flags={model.Flags}");
                foreach (var geometry in model.Geometries ?? [])
                {
                    Console.WriteLine($"    Geometry: vertices={geometry.VerticesCount}, triangles={geometry.TrianglesCount}, shader={geometry.Shader?.Name}/{geometry.Shader?.FileName}, bounds={geometry.AABB.Min} to {geometry.AABB.Max}");
                }
            }
        }
    }

    foreach (RpfFile child in file.Children)
    {
        Inspect(child);
    }
}

void Print(RpfFile file)
{
    foreach (RpfFileEntry entry in file.AllEntries.OfType<RpfFileEntry>())
    {
        Console.WriteLine(entry.Path);
        if (entry.NameLower is "vehicles.meta" or "setup2.xml")
        {
            Console.WriteLine(System.Text.Encoding.UTF8.GetString(file.ExtractFile(entry)));
        }
    }
    foreach (RpfFile child in file.Children)
    {
        Print(child);
    }
}

// Checked after the local functions are declared but before any action runs.
if (file.LastException is not null)
{
    throw file.LastException;
}

if (args[0] == "inspect-model")
{
    Inspect(file);
    return;
}

if (args[0] == "inspect")
{
    Print(file);
    return;
}

if (args[0] != "patch")
{
    throw new ArgumentException("Unknown action");
}

// Single throws when no entry, or more than one, ends with this path, so the patch touches exactly
// one list.
RpfFileEntry dlc = file.AllEntries.OfType<RpfFileEntry>().Single(e => e.Path.EndsWith(@"common\data\dlclist.xml"));
byte[] original = file.ExtractFile(dlc);
var doc = new XmlDocument();
doc.Load(new MemoryStream(original));
XmlNode list = doc.SelectSingleNode("/SMandatoryPacksData/Paths") ?? throw new InvalidDataException("DLC list missing Paths");
// The match trims whitespace, turns backslashes into slashes and ignores case, so a variant
// spelling of the same path counts as present and the run ends without writing.
bool present = list.ChildNodes.Cast<XmlNode>().Any(n => string.Equals(n.InnerText.Trim().Replace('\\', '/'), "dlcpacks:/mavic/", StringComparison.OrdinalIgnoreCase));
if (present)
{
    Console.WriteLine("Mavic already registered");
    return;
}

File.WriteAllBytes(path + ".dlclist-backup.xml", original);
XmlElement item = doc.CreateElement("Item");
item.InnerText = "dlcpacks:/mavic/";
list.AppendChild(item);
byte[] updated;
using (var output = new MemoryStream())
{
    // UTF8Encoding(false) omits the byte order mark. CloseOutput false keeps the MemoryStream open
    // so ToArray still works after the writer is disposed.
    var settings = new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true, CloseOutput = false };
    using (XmlWriter writer = XmlWriter.Create(output, settings))
    {
        doc.Save(writer);
    }
    updated = output.ToArray();
}

RpfFile.EnsureValidEncryption(file, _ => true, false);
RpfFile.CreateFile(dlc.Parent, dlc.Name, updated, true);
// A new RpfFile rereads the archive from disk, so the check sees the written bytes rather than the
// in-memory document. Contains is a case-sensitive substring test.
var verify = new RpfFile(path, Path.GetFileName(path));
verify.ScanStructure(_ => { }, error => throw new IOException(error));
RpfFileEntry verifyDlc = verify.AllEntries.OfType<RpfFileEntry>().Single(e => e.Path.EndsWith(@"common\data\dlclist.xml"));
if (!System.Text.Encoding.UTF8.GetString(verify.ExtractFile(verifyDlc)).Contains("dlcpacks:/mavic/"))
{
    throw new IOException("DLC registration verification failed");
}
Console.WriteLine("Mavic registered and DLC list verified");
