/*
 * Runs one command-line request and prints a single JSON object as the answer. Main takes a
 * command name and the path of a JSON request file, preloads hash names through InitStrings, hands
 * the parsed request to the handler for that command and marks the result with ok. Loaded opens a
 * GTA V resource by its extension and collects the drawables it contains. It then exposes the
 * texture dictionaries and textures reachable from them, and can write the whole resource back to
 * bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;

namespace VtCore;

internal static class Program
{
    // Preload the shader, parameter and texture-binding names so the reader
    // can resolve their hashes to names.
    private static void InitStrings()
    {
        // Each shader name from the embedded list is ensured as-is and with
        // its ".sps" suffix.
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        using var lst = asm.GetManifestResourceStream("shaders.txt");
        if (lst == null) return;
        using var rd = new StreamReader(lst);
        string line;
        while ((line = rd.ReadLine()) != null)
        {
            // Lines are trimmed and blank ones skipped, so an entry "foo" registers both "foo" and
            // "foo.sps".
            line = line.Trim();
            if (line.Length == 0) continue;
            JenkIndex.Ensure(line);
            JenkIndex.Ensure(line + ".sps");
        }

        // Parameter, texture-binding and material names not covered by the
        // shader list above. Ensured as-is and lower-cased, so names that
        // are case-sensitive in the game hash pools resolve either way.
        foreach (var s in new[] {
            "DiffuseSampler", "BumpSampler", "SpecSampler", "DetailSampler", "DirtSampler", "DamageSampler", "EnvironmentSampler", "TextureSamp", "PlateBgSampler", "PlateBgBumpSampler", "FontSampler", "FontNormalSampler", "DiffuseSampler2", "DiffuseSampler3", "BumpSampler2", "SpecSampler2", "TintPaletteSampler", "DiffuseExtraSampler", "WrinkleMaskSampler_0", "WrinkleSampler_A", "DistanceMapSampler", "matDiffuseColor", "matDiffuseColor2", "specularIntensityMult", "specularFalloffMult", "specularFresnel", "bumpiness", "emissiveMultiplier", "HardAlphaBlend", "useTessellation", "wetnessMultiplier", "specMapIntMask", "globalAnimUV0", "globalAnimUV1", "reflectivePower", "matMaterialColorScale", "DiffuseTexSampler", "LicensePlateFont", "dirtLevelMod", "dirtColor"
        })
        {
            JenkIndex.Ensure(s);
            JenkIndex.Ensure(s.ToLowerInvariant());
        }
    }

    /// <summary>
    /// Returns 0 on success, 2 when the argument count is wrong and 1 when the command fails; each
    /// of these paths prints one JSON object with an ok flag, and the failures add an error text.
    /// </summary>
    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // --version is checked before the argument count, so it is accepted as the only argument.
        if (args.Length == 1 && args[0] == "--version")
        {
            Console.WriteLine(JsonSerializer.Serialize(new { ok = true, version = "1.0.0" }));
            return 0;
        }
        if (args.Length != 2)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = "Aufruf: vtcore <befehl> <anfrage.json>" }));
            return 2;
        }
        try
        {
            // Runs inside the try so a failure while preloading names is still answered as JSON,
            // and before any handler so hashes read from files can resolve to names.
            InitStrings();
            var req = JsonNode.Parse(File.ReadAllText(args[1]))!;
            JsonObject res;
            switch (args[0])
            {
                case "inspect":
                    // maxPreview falls back to 1024 when the request omits it.
                    res = Scene.Inspect(req["file"]!.GetValue<string>(), req["out"]!.GetValue<string>(), req["maxPreview"]?.GetValue<int>() ?? 1024);
                    break;
                case "export-texture": res = Ops.ExportTexture(req); break;
                case "edit": res = Ops.Edit(req); break;
                case "export-ytd": res = Ops.ExportYtd(req); break;
                case "build-ytd": res = Ops.BuildYtd(req); break;
                case "build-ydr": res = Ops.BuildYdr(req); break;
                case "meta": res = Ops.Meta(req); break;
                case "meta-xml": res = Ops.MetaXmlCmd(req); break;
                case "patch-lods": res = Lod.Patch(req); break;
                default: throw new VtException("Unbekannter Befehl: " + args[0]);
            }
            // Handlers return their payload without the flag; it is set only after the handler
            // returned without throwing.
            res["ok"] = true;
            Console.WriteLine(res.ToJsonString());
            return 0;
        }
        catch (VtException e)
        {
            // VtException messages are meant for the user and are passed on unchanged.
            Console.WriteLine(new JsonObject { ["ok"] = false, ["error"] = e.Message }.ToJsonString());
            return 1;
        }
        catch (Exception e)
        {
            // Any other exception gets its type name prepended, which tells unexpected failures
            // apart from the expected ones.
            Console.WriteLine(new JsonObject { ["ok"] = false, ["error"] = "Interner Fehler: " + e.GetType().Name + ": " + e.Message }.ToJsonString());
            return 1;
        }
    }
}

// A loaded GTA V resource (ytd, ydr, ydd or yft) and all texture
// dictionaries that belong to it.
internal class Loaded
{
    /// <summary>
    /// Lower-case extension without the dot, e.g. "car.YFT" gives "yft".
    /// </summary>
    public string Kind;
    public string Path;
    public YtdFile Ytd;
    public YdrFile Ydr;
    public YddFile Ydd;
    public YftFile Yft;
    /// <summary>
    /// Named drawables of the resource; stays empty for a ytd.
    /// </summary>
    public System.Collections.Generic.List<(string Name, DrawableBase Drawable)> Drawables = new();

    /// <summary>
    /// Checks existence, size and header before parsing, then loads the file type chosen by the
    /// extension and fills one file field plus Drawables.
    /// </summary>
    public static Loaded Open(string path)
    {
        if (!File.Exists(path)) throw new VtException("Datei nicht gefunden.");
        var fi = new FileInfo(path);
        // The 512 MiB cap is checked from file metadata before the whole file is read into memory.
        if (fi.Length > 512L * 1024 * 1024) throw new VtException("Die Datei ist zu groß (maximal 512 MB).");
        var data = File.ReadAllBytes(path);
        // Every GTA V resource starts with the RSC7 magic.
        if (data.Length < 16 || BitConverter.ToUInt32(data, 0) != 0x37435352)
            throw new VtException("Keine gültige GTA-V-Ressource (RSC7-Kopf fehlt). Verschlüsselte oder beschädigte Dateien können nicht gelesen werden.");
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var l = new Loaded { Path = path, Kind = ext.TrimStart('.') };
        // Library exceptions raised while parsing are wrapped into a VtException carrying their
        // message, while the VtExceptions thrown here pass through unchanged.
        try
        {
            switch (ext)
            {
                case ".ytd":
                    l.Ytd = new YtdFile(); l.Ytd.Load(data);
                    if (l.Ytd.TextureDict == null) throw new VtException("Die YTD enthält kein Textur-Wörterbuch.");
                    break;
                case ".ydr":
                    l.Ydr = new YdrFile(); l.Ydr.Load(data);
                    if (l.Ydr.Drawable == null) throw new VtException("Die YDR enthält kein Modell.");
                    // ydr and yft drawables take the file name without extension, e.g. "car.yft"
                    // gives "car".
                    l.Drawables.Add((System.IO.Path.GetFileNameWithoutExtension(path), l.Ydr.Drawable));
                    break;
                case ".ydd":
                    l.Ydd = new YddFile(); l.Ydd.Load(data);
                    if (l.Ydd.Drawables == null || l.Ydd.Drawables.Length == 0) throw new VtException("Die YDD enthält keine Modelle.");
                    // Null entries are skipped; unnamed ones are named by their array position, so
                    // an unnamed third entry becomes "drawable_2" even when an earlier entry was
                    // null.
                    for (int i = 0; i < l.Ydd.Drawables.Length; i++)
                        if (l.Ydd.Drawables[i] != null) l.Drawables.Add((string.IsNullOrEmpty(l.Ydd.Drawables[i].Name) ? "drawable_" + i : l.Ydd.Drawables[i].Name, l.Ydd.Drawables[i]));
                    break;
                case ".yft":
                    l.Yft = new YftFile(); l.Yft.Load(data);
                    if (l.Yft.Fragment?.Drawable == null) throw new VtException("Die YFT enthält kein Modell.");
                    l.Drawables.Add((System.IO.Path.GetFileNameWithoutExtension(path), l.Yft.Fragment.Drawable));
                    break;
                default:
                    throw new VtException("Dateityp wird nicht unterstützt.");
            }
        }
        catch (VtException) { throw; }
        catch (Exception e) { throw new VtException("Die Datei konnte nicht gelesen werden (" + e.Message + ")."); }
        return l;
    }

    /// <summary>
    /// Lists the standalone ytd dictionary first, then each drawable's embedded dictionary.
    /// Drawables without a shader group or dictionary are skipped, as is any dictionary already in
    /// the list.
    /// </summary>
    public System.Collections.Generic.List<TextureDictionary> Dicts()
    {
        var dicts = new System.Collections.Generic.List<TextureDictionary>();
        if (Ytd != null) dicts.Add(Ytd.TextureDict);
        foreach (var (_, d) in Drawables)
        {
            var td = d.ShaderGroup?.TextureDictionary;
            if (td != null && !dicts.Contains(td)) dicts.Add(td);
        }
        return dicts;
    }

    /// <summary>
    /// Walks Dicts() in order and keeps the first texture per name, compared ignoring case; a
    /// texture without a name is keyed by its hash in decimal. Because the ytd dictionary comes
    /// first, its texture wins over an embedded one of the same name.
    /// </summary>
    public System.Collections.Generic.List<Texture> Textures()
    {
        var list = new System.Collections.Generic.List<Texture>();
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Dicts())
        {
            var items = d.Textures?.data_items;
            if (items == null) continue;
            foreach (var t in items)
                if (t != null && seen.Add(t.Name ?? t.NameHash.ToString())) list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// Returns the first texture from Textures() whose name matches ignoring case, or throws a
    /// VtException naming the missing texture.
    /// </summary>
    public Texture Find(string name)
    {
        foreach (var t in Textures())
            if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return t;
        throw new VtException("Textur „" + name + "“ nicht gefunden.");
    }

    /// <summary>
    /// Open fills only one file field, so this order matters only for objects filled elsewhere;
    /// with none set it throws.
    /// </summary>
    public byte[] Save()
    {
        if (Ytd != null) return Ytd.Save();
        if (Ydr != null) return Ydr.Save();
        if (Ydd != null) return Ydd.Save();
        if (Yft != null) return Yft.Save();
        throw new VtException("Nichts zu speichern.");
    }
}
