/*
 * Command-line batch converter that reads a UTF-8 JSON config and either turns game files into XML
 * under an output folder or rebuilds binary files from XML. Main parses the config into BatchCfg
 * and hands off to RunImport in import mode. Otherwise it expands the file list, builds an
 * RpfFileEntry for each file and passes it with the bytes to MetaXml.GetXml, then routes the
 * returned name through NormalizeRelPath and SafeCombine before writing. Both modes record
 * per-file errors and keep going, then print one JSON summary to stdout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;
using System.Text;
using System.Text.Json;

namespace RallaNix.Tools.CodeWalkerXml;

internal static class Program
{
    /// <summary>
    /// Batch: read JSON (UTF-8), convert each listed file (export to XML or import from XML),
    /// then write a JSON summary of results and errors to stdout.
    /// </summary>
    internal static int Main(string[] args)
    {
        // Each startup failure has its own exit code: 2 no argument, 3 config missing, 4
        // unreadable or unparsable JSON, 5 null or incomplete config.
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: CodeWalkerXmlExport <batch-json-path>");
            return 2;
        }
        var configPath = args[0];
        if (!File.Exists(configPath))
        {
            Console.Error.WriteLine($"Config not found: {configPath}");
            return 3;
        }
        BatchCfg? cfg;
        try
        {
            var jsonRaw = File.ReadAllText(configPath, new UTF8Encoding(false));
            // Case-insensitive binding lets keys such as "outDir" fill the PascalCase properties.
            cfg = JsonSerializer.Deserialize<BatchCfg>(jsonRaw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Invalid batch JSON: {ex.Message}");
            return 4;
        }

        // A JSON document that is just null deserializes to null without throwing, so it needs its
        // own check.
        if (cfg == null)
        {
            Console.Error.WriteLine("Invalid batch JSON");
            return 5;
        }

        // Import mode is chosen before the export checks, so outDir and files[] are not needed for
        // imports.
        if (string.Equals(cfg.Mode, "import", StringComparison.OrdinalIgnoreCase))
            return RunImport(cfg);

        if (string.IsNullOrWhiteSpace(cfg.OutDir) || cfg.Files == null || cfg.Files.Count == 0)
        {
            Console.Error.WriteLine("Batch JSON requires outDir and non-empty files[] (export mode)");
            return 5;
        }

        var outRoot = NormalizeDir(cfg.OutDir!);
        var created = 0;
        var errs = new List<string>();
        // Missing-companion errors are recorded here, before any file is read.
        var batch = ExpandYftHiCompanionInputs(cfg.Files!, errs);

        foreach (var raw in batch)
        {
            var path = Path.GetFullPath(raw.Trim());
            if (!File.Exists(path))
            {
                errs.Add($"Missing file: {path}");
                continue;
            }

            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                errs.Add($"{path}: read failed - {ex.Message}");
                continue;
            }

            var name = Path.GetFileName(path);
            try
            {
                // data is passed by ref because resource files come back replaced by their
                // decompressed bytes, which GetXml must read.
                var entry = CreateFileEntry(name, path, ref data);
                // GetXml gets the output root with a trailing separator (creating the folder
                // first) and reports through wroteName the file name it chose.
                var xml = MetaXml.GetXml(entry, data, out var wroteName, EnsureTrailingSlash(outRoot));
                if (string.IsNullOrEmpty(xml))
                {
                    errs.Add($"{path}: unsupported or failed XML conversion ({name})");
                    continue;
                }
                
                var rel = NormalizeRelPath(wroteName);
                var dest = SafeCombine(outRoot, rel);
                EnsureParents(dest);
                File.WriteAllText(dest, xml);
                created++;
            }
            catch (Exception ex)
            {
                errs.Add($"{path}: {ex.Message}");
            }
        }

        Console.Out.WriteLine(JsonSerializer.Serialize(new { created, errors = errs.ToArray() }));
        // Exit 1 only when nothing was written and some error occurred. For example, 3 inputs with
        // 1 missing give created 2 and exit 0, with the error still listed in the JSON.
        return errs.Count > 0 && created == 0 ? 1 : 0;
    }

    private static int RunImport(BatchCfg cfg)
    {
        var errs = new List<string>();
        var written = 0;
        if (cfg.Imports == null || cfg.Imports.Count == 0)
        {
            errs.Add("import mode requires non-empty imports[] with xmlPath and outPath");
            Console.Out.WriteLine(JsonSerializer.Serialize(new { written, errors = errs.ToArray() }));
            return 1;
        }

        // IsGen9 is static state, so its prior value is saved and restored in finally whatever
        // happens in the loop.
        var gen9Before = RpfManager.IsGen9;
        try
        {
            // A missing gen9 key counts as false.
            RpfManager.IsGen9 = cfg.Gen9 ?? false;

            foreach (var item in cfg.Imports)
            {
                var xmlPath0 = item.XmlPath?.Trim();
                var outPath0 = item.OutPath?.Trim();
                if (string.IsNullOrEmpty(xmlPath0) || string.IsNullOrEmpty(outPath0))
                {
                    errs.Add("Each import requires xmlPath and outPath");
                    continue;
                }

                var xmlPath = Path.GetFullPath(xmlPath0);
                var outPath = Path.GetFullPath(outPath0);

                if (!File.Exists(xmlPath))
                {
                    errs.Add($"Missing XML: {xmlPath}");
                    continue;
                }

                try
                {
                    var data = ImportXmlBytes(xmlPath, outPath);
                    if (data == null)
                    {
                        errs.Add($"{xmlPath}: schema not supported or produced no binary data");
                        continue;
                    }

                    EnsureParents(outPath);
                    File.WriteAllBytes(outPath, data);
                    written++;
                }
                catch (Exception ex)
                {
                    errs.Add($"{xmlPath}: {ex.Message}");
                }
            }
        }
        finally
        {
            RpfManager.IsGen9 = gen9Before;
        }

        Console.Out.WriteLine(JsonSerializer.Serialize(new { written, errors = errs.ToArray() }));
        return errs.Count > 0 && written == 0 ? 1 : 0;
    }

    private static byte[]? ImportXmlBytes(string xmlPath, string outPath)
    {
        var inf = Path.GetFileName(xmlPath).ToLowerInvariant();
        if (!inf.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Not an XML file.");

        // Fragment XML is loaded with its own folder as the base folder, and the result is named
        // after the output file, so an outPath of "car.yft" gives the name "car".
        if (inf.EndsWith(".yft.xml", StringComparison.OrdinalIgnoreCase))
        {
            var dir = Path.GetDirectoryName(xmlPath) ?? "";
            var xmltext = File.ReadAllText(xmlPath, Encoding.UTF8);
            var yft = XmlYft.GetYft(xmltext, EnsureTrailingSlashPath(dir));
            yft.Name = Path.GetFileNameWithoutExtension(Path.GetFileName(outPath));
            return yft.Save();
        }

        // A name with a single dot, such as "data.xml", has no inner format extension, so its
        // bytes are copied unchanged.
        if (inf.IndexOf('.') == inf.LastIndexOf('.'))
            return File.ReadAllBytes(xmlPath); // xml data only

        // len is the length of the format suffix that was matched. It is cut from the full path,
        // then one more extension is dropped, leaving folder plus base name for GetData.
        var fmt = XmlMeta.GetXMLFormat(inf, out var len);
        var ft = xmlPath[..^len];
        ft = Path.Combine(Path.GetDirectoryName(ft) ?? "", Path.GetFileNameWithoutExtension(ft));
        var xml = new System.Xml.XmlDocument();
        var text = File.ReadAllText(xmlPath, Encoding.UTF8);
        // Whitespace-only text leaves an empty document, which is still passed to GetData.
        if (!string.IsNullOrWhiteSpace(text))
            xml.LoadXml(text);

        return XmlMeta.GetData(xml, fmt, ft);
    }

    /// <summary>
    /// Each "_hi.yft" input gets its base ".yft" file placed just before it when that file exists.
    /// For example, "car_hi.yft" becomes "car.yft" and then "car_hi.yft". If the base is absent, an
    /// error is added but the _hi file is kept. Paths are deduplicated case-insensitively, with
    /// first-seen order preserved.
    /// </summary>
    private static List<string> ExpandYftHiCompanionInputs(List<string> inputs, List<string> errs)
    {
        var expanded = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddOne(string absolute)
        {
            absolute = Path.GetFullPath(absolute.Trim());
            if (seen.Add(absolute))
                expanded.Add(absolute);
        }

        foreach (var f in inputs.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            var abs = Path.GetFullPath(f.Trim());
            if (abs.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase))
            {
                var lod0 = abs[..^"_hi.yft".Length] + ".yft";
                if (!File.Exists(lod0))
                {
                    errs.Add($"Sollumz/Blender: {Path.GetFileName(abs)} needs its LOD0 companion in the same folder on disk - missing: {lod0}");
                }
                else
                {
                    AddOne(lod0);
                }
            }

            AddOne(abs);
        }

        return expanded;
    }

    /// <summary>
    /// Trailing separators are removed so later prefix checks and combines start from a bare folder
    /// path.
    /// </summary>
    private static string NormalizeDir(string p) => Path.GetFullPath(p.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Creates the output folder as a side effect.
    /// </summary>
    private static string EnsureTrailingSlash(string outRoot)
    {
        Directory.CreateDirectory(outRoot);
        return EnsureTrailingSlashPath(outRoot);
    }

    /// <summary>
    /// Either slash counts as an existing terminator. An empty string is returned as is.
    /// </summary>
    private static string EnsureTrailingSlashPath(string d)
    {
        if (string.IsNullOrEmpty(d))
            return d;
        var sep = Path.DirectorySeparatorChar;
        var last = d[^1];
        return last == '/' || last == '\\' ? d : $"{d}{sep}";
    }

    /// <summary>
    /// An empty name falls back to "export.xml". Backslashes become forward slashes, and leading
    /// slashes are stripped so the name stays relative.
    /// </summary>
    private static string NormalizeRelPath(string? newFn)
    {
        if (string.IsNullOrWhiteSpace(newFn))
            return "export.xml";

        var n = newFn.Trim().Replace('\\', '/');
        n = n.TrimStart('/');
        while (n.StartsWith("/", StringComparison.Ordinal))
            n = n[1..];
        return n;
    }

    private static string SafeCombine(string root, string relative)
    {
        // Any ".." substring is rejected, even inside a name such as "a..b.xml".
        if (relative.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException($"Relative output path forbidden: {relative}");

        relative = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // The root keeps a trailing separator so the prefix test rejects a sibling such as "out2"
        // when the root is "out".
        var rootNorm = Path.GetFullPath(EnsureTrailingSlashPath(root.TrimEnd('\\', '/')));
        var full = Path.GetFullPath(Path.Combine(rootNorm, relative));
        // Compared case-insensitively, so a result differing from the root only in letter case is
        // accepted.
        if (!full.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"XML output path escapes output folder - {full}");
        return full;
    }

    private static void EnsureParents(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    private static RpfFileEntry CreateFileEntry(string? name, string path, ref byte[] data)
    {
        // Reads the first four bytes as little-endian. Files shorter than four bytes get 0 and
        // take the plain binary path.
        var rsc7 = data.Length >= 4 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4)) : 0u;
        RpfFileEntry e;
        if (rsc7 == 0x37435352)
        {
            // A resource entry is built from the header, then data is swapped for its decompressed
            // form.
            e = RpfFile.CreateResourceFileEntry(ref data, 0);
            data = ResourceBuilder.Decompress(data);
        }
        else
        {
            // Non-resource files get a binary entry whose stored and uncompressed sizes are both
            // the raw length.
            e = new RpfBinaryFileEntry
            {
                FileSize = (uint)data.Length,
                FileUncompressedSize = (uint)data.Length
            };
        }

        e.Name = name!;
        e.NameLower = name!.ToLowerInvariant();
        // Both hashes come from the lowercase name, one with the extension and one without.
        e.NameHash = JenkHash.GenHash(e.NameLower);
        e.ShortNameHash = JenkHash.GenHash(Path.GetFileNameWithoutExtension(e.NameLower));
        e.Path = path;

        return e;
    }
}

/// <summary>
/// Shape of the batch JSON. Mode "import" (any case) uses Imports and Gen9; any other value uses
/// OutDir and Files for export.
/// </summary>
internal sealed class BatchCfg
{
    public string? Mode { get; set; }
    public string? OutDir { get; set; }
    public List<string>? Files { get; set; }
    public List<ImportItem>? Imports { get; set; }
    public bool? Gen9 { get; set; }
}

/// <summary>
/// One import job: the XML source and the binary file to write. Both are trimmed and made absolute
/// before use.
/// </summary>
internal sealed class ImportItem
{
    public string? XmlPath { get; set; }
    public string? OutPath { get; set; }
}
