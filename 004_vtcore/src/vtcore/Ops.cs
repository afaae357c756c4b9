/*
 * Carries out tool commands that each take a JSON request, read or write game resource files
 * through Loaded, CodeWalker and the Tex helpers, and answer with a JSON summary. Str pulls
 * parameters out of the request, ValidName checks texture and model names, and WriteAtomic writes
 * output through a temporary file. Edit applies a list of texture changes to one loaded file in
 * order, then Relink fixes shader texture references, then it saves, re-reads the result and only
 * afterwards moves it over the target. The builders assemble new YTD, YDR or metadata files, write
 * them, and open them again so the summary describes what was stored.
 */
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using SharpDX;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VtCore;

/// <summary>The external tool's commands. Each one works on files, never on the screen.</summary>
internal static class Ops
{
    /// <summary>
    /// Returns the string stored under key, or null when the key or node is absent; with required
    /// set, a missing, empty or whitespace-only value throws a VtException instead.
    /// </summary>
    static string Str(JsonNode n, string key, bool required = true)
    {
        var s = n?[key]?.GetValue<string>();
        if (required && string.IsNullOrWhiteSpace(s))
            throw new VtException($"Parameter „{key}“ fehlt.");
        return s;
    }

    /// <summary>
    /// Accepts 1 to 64 characters, each an ASCII letter, a digit, '_', '-' or '+'; for example
    /// "wall_01" passes, while "wall 01" fails on the space.
    /// </summary>
    static bool ValidName(string s)
        => !string.IsNullOrWhiteSpace(s) && s.Length <= 64
           && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-' || c == '+');

    /// <summary>
    /// Creates the target folder first, then writes everything to path + ".vtpart" and moves that
    /// over path with overwrite, so the target only changes once the whole array has been written.
    /// </summary>
    static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".vtpart";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, true);
    }

    // ───────────────── textures ─────────────────

    static JsonArray Describe(Loaded l)
    {
        // One JSON object per texture that l.Textures() yields; the size and level fields are cast
        // to int so they become plain JSON numbers.
        var a = new JsonArray();
        foreach (var t in l.Textures())
            a.Add(new JsonObject
            {
                ["name"] = t.Name, ["width"] = (int)t.Width, ["height"] = (int)t.Height,
                ["format"] = Tex.FormatName(t.Format), ["mips"] = (int)t.Levels
            });
        return a;
    }

    /// <summary>
    /// The mip parameter defaults to 0, the top level; the chosen level is decoded even for DDS
    /// output because its width and height go into the reply.
    /// </summary>
    public static JsonObject ExportTexture(JsonNode req)
    {
        var l = Loaded.Open(Str(req, "file")!);
        var t = l.Find(Str(req, "name")!);
        int mip = req?["mip"]?.GetValue<int>() ?? 0;

        var rgba = Tex.Decode(t, mip, out int w, out int h);
        var outf = Str(req, "out")!;
        // The output kind follows the extension of "out": ".dds" writes the whole texture through
        // DDSIO, ".rgba" a raw dump, anything else a PNG of the decoded level.
        if (outf.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            WriteAtomic(outf, DDSIO.GetDDSFile(t));
        else if (outf.EndsWith(".rgba", StringComparison.OrdinalIgnoreCase))
        {
            // Raw layout: the 8-byte ASCII tag "VTRGBA1\0", then width and height as 4-byte
            // integers in the machine's byte order from BitConverter, then the decoded pixel
            // bytes.
            var ms = new MemoryStream();
            ms.Write(System.Text.Encoding.ASCII.GetBytes("VTRGBA1\0"));
            ms.Write(BitConverter.GetBytes(w));
            ms.Write(BitConverter.GetBytes(h));
            ms.Write(rgba);
            WriteAtomic(outf, ms.ToArray());
        }
        else
            WriteAtomic(outf, Png.Encode(rgba, w, h, false));
        // Width and height here are those of the decoded level, while format and mips describe the
        // texture as a whole.
        return new JsonObject { ["width"] = w, ["height"] = h, ["format"] = Tex.FormatName(t.Format), ["mips"] = (int)t.Levels };
    }

    /// <summary>Replaces the texture list of a dictionary and rebuilds its structures.</summary>
    private static void Rebuild(TextureDictionary td, List<Texture> list)
        => td.BuildFromTextureList(list);

    /// <summary>The dictionary that holds the texture.</summary>
    private static TextureDictionary? OwnerDict(Loaded l, Texture t)
    {
        // Searches every dictionary in the loaded file for this exact texture object through
        // Contains on its item list; null means no dictionary lists it.
        foreach (var td in l.Dicts())
            if (td.Textures?.data_items != null && td.Textures.data_items.Contains(t))
                return td;
        return null;
    }

    /// <summary>Writes an uploaded image into a texture: decoded pixels or a DDS the tool has made.</summary>
    private static void ApplyImage(Texture t, JsonNode op, bool isNew)
    {
        // "dds" wins over "image" when both are given; "mips" defaults to true, and "format" is
        // read only on the image path.
        string? dds = Str(op, "dds", false);
        string? img = Str(op, "image", false);
        bool mips = op?["mips"]?.GetValue<bool>() ?? true;
        string? fmt = Str(op, "format", false);

        // A ready-made DDS replaces the texture's size, format and data directly, unless the
        // branch below has to build a mip chain.
        if (!string.IsNullOrEmpty(dds))
        {
            var loaded = Tex.FromDds(File.ReadAllBytes(dds));
            // A DDS with a single level is decoded, and a mip chain is built from its pixels.
            if (loaded.Levels <= 1 && mips && Tex.ChainLength(loaded.Width, loaded.Height) > 1)
            {
                // The single level is decoded and refilled in the DDS's own format, with mips
                // forced on, so only the missing levels are added.
                var rgba = Tex.Decode(loaded, 0, out int dw, out int dh);
                Tex.Fill(t, rgba, dw, dh, loaded.Format, true);
                return;
            }
            // Reached for a DDS that already has several levels, when mips is off, or when the
            // size allows only one level; Depth is set to 1 and the DDS's data array is taken over
            // as it is.
            t.Width = loaded.Width; t.Height = loaded.Height; t.Depth = 1;
            t.Levels = loaded.Levels; t.Format = loaded.Format;
            t.Stride = loaded.Stride; t.Data = loaded.Data;
            return;
        }

        // Without a DDS an image path is required; when both are empty the operation fails.
        if (string.IsNullOrEmpty(img))
            throw new VtException("Kein Bild angegeben.");
        var (pixels, w, h) = RawImage.Read(img);

        TextureFormat f;
        // Empty or "keep": a new texture gets DXT5 if any pixel has alpha and DXT1 otherwise, and
        // an existing one keeps a writable form of its current format. "auto" always decides by
        // alpha, and any other value is parsed as a format name.
        if (string.IsNullOrEmpty(fmt) || fmt == "keep")
            f = isNew ? (Tex.HasAlpha(pixels) ? TextureFormat.D3DFMT_DXT5 : TextureFormat.D3DFMT_DXT1)
                      : Tex.WritableFormat(t.Format);
        else if (fmt == "auto")
            f = Tex.HasAlpha(pixels) ? TextureFormat.D3DFMT_DXT5 : TextureFormat.D3DFMT_DXT1;
        else
            f = Tex.ParseFormat(fmt);
        Tex.Fill(t, pixels, w, h, f, mips);
    }

    /// <summary>
    /// Applies every operation to the same loaded object in array order, so a later one sees
    /// earlier results, for example renaming "a" to "b" and then replacing "b". Any failing
    /// operation throws before anything is written.
    /// </summary>
    public static JsonObject Edit(JsonNode req)
    {
        var file = Str(req, "file")!;
        var outfile = Str(req, "out")!;
        var l = Loaded.Open(file);
        var ops = req?["ops"] as JsonArray ?? throw new VtException("Keine Änderungen angegeben.");

        var log = new JsonArray();
        foreach (var op in ops!)
        {
            var kind = Str(op, "op")!;
            switch (kind)
            {
                case "replace":
                {
                    var t = l.Find(Str(op, "name")!);
                    ApplyImage(t, op, false);
                    log.Add($"{t.Name} ersetzt ({t.Width}×{t.Height}, {Tex.FormatName(t.Format)}, {t.Levels} Mips)");
                    break;
                }
                // Removes the texture from the dictionary that actually holds it; a YTD must keep
                // at least one texture.
                case "delete":
                {
                    var t = l.Find(Str(op, "name")!);
                    var owner = OwnerDict(l, t) ?? throw new VtException("Textur gehört zu keinem Wörterbuch.");
                    var keep = owner.Textures!.data_items!.Where(x => x != t).ToList();
                    if (keep.Count == 0 && l.Ytd != null)
                        throw new VtException("Eine YTD braucht mindestens eine Textur.");
                    // When the last texture of a model's dictionary goes, each drawable pointing
                    // at that dictionary loses it entirely instead of keeping an empty one.
                    if (keep.Count == 0)
                    {
                        // Last texture of a model dictionary is removed.
                        foreach (var (_, d) in l.Drawables)
                            if (d.ShaderGroup?.TextureDictionary == owner)
                                d.ShaderGroup.TextureDictionary = null;
                    }
                    else
                    {
                        Rebuild(owner, keep);
                    }
                    log.Add($"{t.Name} gelöscht");
                    break;
                }
                // The duplicate check skips the texture itself and ignores case, so "Wall" may be
                // renamed to "wall" but not to the name of another texture.
                case "rename":
                {
                    var t = l.Find(Str(op, "name")!);
                    var to = Str(op, "to")!;
                    if (!ValidName(to)) throw new VtException("Ungültiger Texturname (nur a–z, 0–9, _ und -, max. 64 Zeichen).");
                    if (l.Textures().Any(x => x != t && string.Equals(x.Name, to, StringComparison.OrdinalIgnoreCase)))
                        throw new VtException($"Eine Textur „{to}“ existiert bereits.");
                    var owner = OwnerDict(l, t);
                    string old = t.Name!;
                    t.Name = to;
                    // The hash is built from the lower-cased name, matching how "add" hashes new
                    // names.
                    t.NameHash = JenkHash.GenHash(to.ToLowerInvariant());
                    // Rebuilding with the unchanged list refreshes the dictionary's structures so
                    // they pick up the new name and hash; a texture without an owner only has its
                    // own fields changed.
                    if (owner != null) Rebuild(owner, owner.Textures!.data_items!.ToList());
                    log.Add($"{old} → {to}");
                    break;
                }
                // A new texture goes into the YTD dictionary when the file has one; otherwise it
                // goes into the dictionary of the first drawable's shader group, which is created
                // if absent.
                case "add":
                {
                    var name = Str(op, "name")!;
                    if (!ValidName(name)) throw new VtException("Ungültiger Texturname (nur a–z, 0–9, _ und -, max. 64 Zeichen).");
                    if (l.Textures().Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new VtException($"Eine Textur „{name}“ existiert bereits.");
                    var t = new Texture { Name = name, NameHash = JenkHash.GenHash(name.ToLowerInvariant()), Unknown_32h = 128, Usage = TextureUsage.DEFAULT, UsageFlags = TextureUsageFlags.UNK24 };
                    ApplyImage(t, op, true);
                    var td = l.Ytd?.TextureDict;
                    if (td == null)
                    {
                        // On an empty Drawables sequence FirstOrDefault yields a default pair
                        // whose Drawable is null, which lands on the throw.
                        var drawable = l.Drawables.FirstOrDefault().Drawable ?? throw new VtException("Kein Modell gefunden.");
                        if (drawable.ShaderGroup == null) throw new VtException("Das Modell hat keine Shader-Gruppe.");
                        td = drawable.ShaderGroup.TextureDictionary;
                        if (td == null)
                        {
                            td = new TextureDictionary();
                            drawable.ShaderGroup.TextureDictionary = td;
                            // The fresh dictionary is built with just this texture, and the break
                            // skips the shared append-and-rebuild below.
                            Rebuild(td, new List<Texture> { t });
                            log.Add($"{t.Name} hinzugefügt");
                            break;
                        }
                    }
                    // Copies the current items, appends the new texture and rebuilds; a dictionary
                    // without a list starts from an empty one.
                    var list = td.Textures?.data_items?.ToList() ?? new List<Texture>();
                    list.Add(t);
                    Rebuild(td, list);
                    log.Add($"{t.Name} hinzugefügt");
                    break;
                }
                default:
                    throw new VtException($"Unbekannte Aktion: {kind}");
            }
        }

        byte[] data;
        // Relink runs after all operations and before saving, so shader parameters match the final
        // dictionary contents.
        Relink(l);
        try { data = l.Save(); }
        catch (Exception e) { throw new VtException($"Speichern fehlgeschlagen ({e.Message})."); }

        // Write, re-read the file, and only then put it in place.
        var tmp = outfile + ".check" + Path.GetExtension(outfile);
        File.WriteAllBytes(tmp, data);
        Loaded re;
        // If the saved bytes do not open again, the check file is deleted and the target, possibly
        // the source file itself, is left untouched.
        try { re = Loaded.Open(tmp); }
        catch (Exception e) { File.Delete(tmp); throw new VtException($"Die neue Datei ließ sich nicht wieder einlesen ({e.Message}). Es wurde nichts gespeichert."); }
        File.Move(tmp, outfile, true);

        // The texture list comes from the re-read file, so it reflects what was actually stored.
        return new JsonObject { ["log"] = log, ["textures"] = Describe(re), ["bytes"] = data.Length };
    }

    /// <summary>Points shader parameters and drawables at the texture objects that actually
    /// hold each texture, so the file's reference table is built consistently.</summary>
    private static void Relink(Loaded l)
    {
        // Works per drawable against the set of textures in that drawable's own dictionary; shader
        // parameters with DataType 0 carry texture data.
        foreach (var (_, d) in l.Drawables)
        {
            var dict = d.ShaderGroup?.TextureDictionary;
            var mine = new HashSet<Texture>(dict?.Textures?.data_items ?? Array.Empty<Texture>());
            foreach (var shader in d.ShaderGroup?.Shaders?.data_items ?? Array.Empty<ShaderFX>())
            {
                var ps = shader?.ParametersList?.Parameters;
                if (ps == null) continue;
                foreach (var p in ps)
                    if (p.DataType == 0)
                    {
                        // A full texture object that this drawable's dictionary does not hold,
                        // such as one just deleted, is swapped for a bare reference with the same
                        // name and hash.
                        if (p.Data is Texture external)
                        {
                            if (!mine.Contains(external))
                                // Used but defined in another file — keep only the reference.
                                p.Data = new TextureBase { Name = external.Name!, NameHash = external.NameHash, Unknown_32h = 2 };
                        }
                        else if (p.Data is TextureBase tb && dict != null && dict.Lookup(tb.NameHash) is { } found)
                            p.Data = found;
                    }
            }
        }
    }

    /// <summary>
    /// A missing or empty "names" array selects every texture, and names are matched without regard
    /// to case. Names that match nothing are skipped, and only an empty selection fails.
    /// </summary>
    public static JsonObject ExportYtd(JsonNode req)
    {
        var l = Loaded.Open(Str(req, "file")!);
        var names = (req?["names"] as JsonArray)?.Select(x => x!.GetValue<string>()).ToList();
        var sel = new List<Texture>();
        foreach (var t in l.Textures())
            if (names == null || names.Count == 0 || names.Any(n => string.Equals(n, t.Name, StringComparison.OrdinalIgnoreCase)))
                sel.Add(t);
        if (sel.Count == 0) throw new VtException("Keine Texturen ausgewählt.");

        // The selected texture objects from the source file go into a brand-new dictionary; the
        // output is written through WriteAtomic and opened again for the reply.
        var ytd = new YtdFile { TextureDict = new TextureDictionary() };
        ytd.TextureDict.BuildFromTextureList(sel);
        var data = ytd.Save();
        var outf = Str(req, "out")!;
        WriteAtomic(outf, data);
        var re = Loaded.Open(outf);
        return new JsonObject { ["textures"] = Describe(re), ["bytes"] = data.Length };
    }

    /// <summary>Turns a list of images into a YTD. Each image carries its own texture name.</summary>
    public static JsonObject BuildYtd(JsonNode req)
    {
        // Every entry needs a valid name and an image path. "format" defaults to "auto", which
        // picks DXT5 when the image has alpha and DXT1 otherwise, and every texture is created
        // with mips.
        var arr = req?["textures"] as JsonArray;
        if (arr == null) throw new VtException("Keine Texturen angegeben.");

        var list = new List<Texture>();
        foreach (var entry in arr)
        {
            var name = Str(entry, "name")!;
            if (!ValidName(name))
                throw new VtException("Ungültiger Texturname: " + name);
            var (rgba, w, h) = RawImage.Read(Str(entry, "image")!);
            string fmt = Str(entry, "format", false) ?? "auto";
            TextureFormat f = fmt == "auto"
                ? (Tex.HasAlpha(rgba) ? TextureFormat.D3DFMT_DXT5 : TextureFormat.D3DFMT_DXT1)
                : Tex.ParseFormat(fmt);
            // "normal" and "spec" map to their usages; any other value, or none, gives DIFFUSE.
            var usage = Str(entry, "usage", false) switch
            {
                "normal" => TextureUsage.NORMAL,
                "spec" => TextureUsage.SPECULAR,
                _ => TextureUsage.DIFFUSE
            };
            list.Add(Tex.Create(name, rgba, w, h, f, true, usage));
        }

        var ytd = new YtdFile { TextureDict = new TextureDictionary() };
        ytd.TextureDict.BuildFromTextureList(list);
        var data = ytd.Save();
        var outf = Str(req, "out")!;
        WriteAtomic(outf, data);
        var re = Loaded.Open(outf);
        return new JsonObject { ["textures"] = Describe(re), ["bytes"] = data.Length };
    }

    // ───────────────── meshes ─────────────────

    static string F(float v) => v.ToString("0.#######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a one-piece drawable (.ydr) from uncompressed geometry. The file is
    /// assembled as a text document in CodeWalker's own XML format and handed to its
    /// converter, so the result is the same kind of file the viewer produces. One shader
    /// is written per material, and one geometry per run of at most 65 000 vertices.
    /// </summary>
    public static JsonObject BuildYdr(JsonNode req)
    {
        // The name goes into the XML unescaped, and ValidName's character set keeps it free of
        // markup characters.
        string name = Str(req, "name")!;
        if (!ValidName(name)) throw new VtException("Ungültiger Modellname.");
        string outfile = Str(req, "out")!;
        var meshes = req?["meshes"] as JsonArray;
        if (meshes == null) throw new VtException("Keine Geometrie angegeben.");
        // One distance, 9998 by default, is written to all four LOD slots.
        float lod = req?["lodDist"]?.GetValue<float>() ?? 9998f;

        var shaders = new StringBuilder();
        var models = new StringBuilder();
        // The box starts inverted so the first real vertex sets both corners through Min and Max.
        Vector3 boxMin = new Vector3(float.MaxValue), boxMax = new Vector3(float.MinValue);
        int shaderIdx = 0, triCount = 0, vertCount = 0;

        foreach (var m in meshes!)
        {
            // Each mesh is flat arrays: three floats per position and normal, two per UV, and
            // three indices per triangle.
            var pos = (m["positions"] as JsonArray)!.Select(x => x!.GetValue<float>()).ToArray();
            var nrm = (m["normals"] as JsonArray)!.Select(x => x!.GetValue<float>()).ToArray();
            var uvv = (m["uvs"] as JsonArray)!.Select(x => x!.GetValue<float>()).ToArray();
            var idx = (m["indices"] as JsonArray)!.Select(x => x!.GetValue<int>()).ToArray();
            var cols = m["colors"] as JsonArray; // RGBA per vertex, optional
            // Trailing floats are ignored; 10 position floats give 3 vertices.
            int nv = pos.Length / 3;
            // Empty meshes are skipped before their shader is written, so shaderIdx stays equal to
            // the number of shaders appended.
            if (nv == 0 || idx.Length < 3) continue;
            if (nrm.Length != nv * 3 || uvv.Length != nv * 2)
                throw new VtException("Geometrie ist unvollständig.");
            // Every index is range-checked here because the loops below use them directly as array
            // offsets.
            if (idx.Any(i => i < 0 || i >= nv)) throw new VtException("Geometrie enthält ungültige Indizes.");

            string shader = Str(m, "shader", false) ?? "normal_spec";
            var samplers = (m["textures"] as JsonObject) ?? new JsonObject();
            var vectors = (m["vectors"] as JsonObject) ?? new JsonObject();

            // One shader item per mesh. Texture parameter values are XML-escaped, and each vector
            // parameter is written with x, y, z and w.
            shaders.Append($"<Item><Name>{shader}</Name><FileName>{shader}.sps</FileName><RenderBucket value=\"0\" /><Parameters>");
            foreach (var kv in samplers)
                shaders.Append($"<Item name=\"{kv.Key}\" type=\"Texture\"><Name>{SecurityElement.Escape(kv.Value!.GetValue<string>())}</Name></Item>");
            foreach (var kv in vectors)
            {
                var v = (kv.Value as JsonArray)!.Select(x => x!.GetValue<float>()).ToArray();
                // Missing components become 0; for example [0.5, 1] gives x=0.5 y=1 z=0 w=0.
                shaders.Append($"<Item name=\"{kv.Key}\" type=\"Vector\" x=\"{F(v[0])}\" y=\"{F(v.Length > 1 ? v[1] : 0)}\" z=\"{F(v.Length > 2 ? v[2] : 0)}\" w=\"{F(v.Length > 3 ? v[3] : 0)}\" />");
            }
            shaders.Append("</Parameters></Item>");

            // Tangents and binormals, summed per vertex over the triangles that use it.
            var triT = new float[nv * 3]; var triB = new float[nv * 3];
            // Only complete triangles are read, and one or two leftover indices are ignored.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int i0 = idx[t], i1 = idx[t + 1], i2 = idx[t + 2];
                float e1x = pos[i1 * 3] - pos[i0 * 3], e1y = pos[i1 * 3 + 1] - pos[i0 * 3 + 1], e1z = pos[i1 * 3 + 2] - pos[i0 * 3 + 2];
                float e2x = pos[i2 * 3] - pos[i0 * 3], e2y = pos[i2 * 3 + 1] - pos[i0 * 3 + 1], e2z = pos[i2 * 3 + 2] - pos[i0 * 3 + 2];
                float du1 = uvv[i1 * 2] - uvv[i0 * 2], dv1 = uvv[i1 * 2 + 1] - uvv[i0 * 2 + 1];
                float du2 = uvv[i2 * 2] - uvv[i0 * 2], dv2 = uvv[i2 * 2 + 1] - uvv[i0 * 2 + 1];
                // det is the UV-space area term; triangles with collapsed UVs (|det| < 1e-12) add
                // no tangent.
                float det = du1 * dv2 - du2 * dv1;
                if (Math.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                // Solves the edges against the UV deltas. With e1=(1,0,0), e2=(0,1,0), UV deltas
                // (1,0) and (0,1), det is 1, T=(1,0,0) and B=(0,1,0).
                float tx = (dv2 * e1x - dv1 * e2x) * r, ty = (dv2 * e1y - dv1 * e2y) * r, tz = (dv2 * e1z - dv1 * e2z) * r;
                float bx = (du1 * e2x - du2 * e1x) * r, by_ = (du1 * e2y - du2 * e1y) * r, bz = (du1 * e2z - du2 * e1z) * r;
                // Sums are left unnormalised here and are normalised per vertex later.
                foreach (int v in new[] { i0, i1, i2 })
                {
                    triT[v * 3] += tx; triT[v * 3 + 1] += ty; triT[v * 3 + 2] += tz;
                    triB[v * 3] += bx; triB[v * 3 + 1] += by_; triB[v * 3 + 2] += bz;
                }
            }

            // Splits the mesh into parts so no part's vertex buffer exceeds 65 000 vertices; each
            // part restarts local numbering, and vertices shared across a split are written again.
            int cursor = 0;
            while (cursor < idx.Length)
            {
                // One part: a run of triangles that use at most 65 000 distinct vertices.
                var remap = new Dictionary<int, int>();
                var order = new List<int>();
                var local = new List<int>();
                int i = cursor;
                while (i + 2 < idx.Length)
                {
                    int add = 0;
                    // Counts how many new vertices this triangle would bring in; if the total
                    // would pass 65 000 the part closes before it, so a triangle is never split.
                    for (int k = 0; k < 3; k++) if (!remap.ContainsKey(idx[i + k])) add++;
                    if (remap.Count + add > 65000) break;
                    for (int k = 0; k < 3; k++)
                    {
                        int v = idx[i + k];
                        // Global indices get local numbers in order of first use, and order keeps
                        // the global index for each local one.
                        if (!remap.TryGetValue(v, out var li)) { li = remap.Count; remap[v] = li; order.Add(v); }
                        local.Add(li);
                    }
                    i += 3;
                }
                // An empty part can only start with fewer than three indices left, because one
                // triangle adds at most 3 vertices, so this ends the loop.
                if (i == cursor) break;

                var pmin = new Vector3(float.MaxValue); var pmax = new Vector3(float.MinValue);
                var sb = new StringBuilder();
                foreach (int v in order)
                {
                    var p = new Vector3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
                    pmin = Vector3.Min(pmin, p); pmax = Vector3.Max(pmax, p);
                    var n = new Vector3(nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]);
                    // A zero normal is replaced with +Z so normalising cannot divide by zero.
                    if (n.LengthSquared() < 1e-12f) n = Vector3.UnitZ;
                    n.Normalize();
                    var t = new Vector3(triT[v * 3], triT[v * 3 + 1], triT[v * 3 + 2]);
                    // Removes the normal's share from the summed tangent so the tangent lies in
                    // the surface.
                    t -= n * Vector3.Dot(n, t);
                    if (t.LengthSquared() < 1e-12f)
                        t = Math.Abs(n.Z) < 0.9f ? Vector3.Cross(Vector3.UnitZ, n) : Vector3.Cross(Vector3.UnitX, n);
                    t.Normalize();
                    var binormal = new Vector3(triB[v * 3], triB[v * 3 + 1], triB[v * 3 + 2]);
                    // Handedness: -1 when the summed binormal points against n×t. It is written as
                    // the tangent's fourth value.
                    float sign = Vector3.Dot(Vector3.Cross(n, t), binormal) < 0f ? -1f : 1f;
                    int cr = 255, cg = 255, cb = 255, ca = 255;
                    // Colours are used only if the array reaches this vertex's four entries;
                    // otherwise the vertex is opaque white (255s).
                    if (cols != null && cols.Count >= (v + 1) * 4)
                    {
                        cr = cols[v * 4]!.GetValue<int>(); cg = cols[v * 4 + 1]!.GetValue<int>();
                        cb = cols[v * 4 + 2]!.GetValue<int>(); ca = cols[v * 4 + 3]!.GetValue<int>();
                    }

                    // Field order matches the Layout element: position, normal, Colour0,
                    // TexCoord0, tangent plus sign.
                    sb.Append($"{F(p.X)} {F(p.Y)} {F(p.Z)}   {F(n.X)} {F(n.Y)} {F(n.Z)}   {cr} {cg} {cb} {ca}   {F(uvv[v * 2])} {F(uvv[v * 2 + 1])}   {F(t.X)} {F(t.Y)} {F(t.Z)} {F(sign)}\n");
                }

                boxMin = Vector3.Min(boxMin, pmin); boxMax = Vector3.Max(boxMax, pmax);

                // All parts of one mesh share its shaderIdx, and each part carries its own
                // bounding box.
                string part = $"<Item><ShaderIndex value=\"{shaderIdx}\" /><BoundingBoxMin x=\"{F(pmin.X)}\" y=\"{F(pmin.Y)}\" z=\"{F(pmin.Z)}\" w=\"0\" />" +
                              $"<BoundingBoxMax x=\"{F(pmax.X)}\" y=\"{F(pmax.Y)}\" z=\"{F(pmax.Z)}\" w=\"0\" />" +
                              $"<VertexBuffer><Flags value=\"0\" /><Layout type=\"GTAV1\"><Position /><Normal /><Colour0 /><TexCoord0 /><Tangent /></Layout><Data2>" +
                              sb +
                              $"</Data2></VertexBuffer><IndexBuffer><Data>" +
                              string.Join(" ", local) +
                              $"</Data></IndexBuffer></Item>";
                models.Append(part);
                // vertCount includes vertices repeated across parts.
                triCount += local.Count / 3; vertCount += order.Count;
                cursor = i;
            }
            shaderIdx++;
        }

        // Fails when every mesh was skipped or held no complete triangle.
        if (triCount == 0) throw new VtException("Die Geometrie ist leer.");

        // The sphere sits at the box centre with half the diagonal as radius; for the box
        // (0,0,0)–(2,2,1), centre is (1,1,0.5) and radius is 1.5.
        var center = (boxMin + boxMax) * 0.5f;
        float radius = (boxMax - center).Length();
        var doc = new StringBuilder();
        doc.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Drawable>");
        doc.Append($"<Name>{name}</Name>");
        doc.Append($"<BoundingSphereCenter x=\"{F(center.X)}\" y=\"{F(center.Y)}\" z=\"{F(center.Z)}\" /><BoundingSphereRadius value=\"{F(radius)}\" />");
        doc.Append($"<BoundingBoxMin x=\"{F(boxMin.X)}\" y=\"{F(boxMin.Y)}\" z=\"{F(boxMin.Z)}\" /><BoundingBoxMax x=\"{F(boxMax.X)}\" y=\"{F(boxMax.Y)}\" z=\"{F(boxMax.Z)}\" />");
        doc.Append($"<LodDistHigh value=\"{F(lod)}\" /><LodDistMed value=\"{F(lod)}\" /><LodDistLow value=\"{F(lod)}\" /><LodDistVlow value=\"{F(lod)}\" />");
        // Only the high detail level has models, so only its flag is set.
        doc.Append("<FlagsHigh value=\"1\" /><FlagsMed value=\"0\" /><FlagsLow value=\"0\" /><FlagsVlow value=\"0\" />");
        doc.Append("<ShaderGroup><Shaders>").Append(shaders).Append("</Shaders></ShaderGroup>");
        doc.Append("<DrawableModelsHigh><Item><RenderMask value=\"255\" /><Flags value=\"0\" /><HasSkin value=\"0\" /><BoneIndex value=\"0\" /><Unknown1 value=\"0\" /><Geometries>");
        doc.Append(models);
        doc.Append("</Geometries></Item></DrawableModelsHigh></Drawable>");

        var xd = new XmlDocument();
        // LoadXml sits outside the try below, so its parse errors are not wrapped in a
        // VtException.
        xd.LoadXml(doc.ToString());
        YdrFile ydr;
        try { ydr = XmlYdr.GetYdr(xd, ""); }
        catch (Exception e) { throw new VtException("Modell konnte nicht erzeugt werden (" + e.Message + ")."); }

        byte[] data = ydr.Save();
        WriteAtomic(outfile, data);
        var re = Loaded.Open(outfile);

        // Verification: the triangles counted from index buffers in the re-read file's high models
        // must equal those written.
        int back = 0;
        foreach (var (_, d) in re.Drawables)
            foreach (var dm in d.DrawableModels?.High ?? Array.Empty<DrawableModel>())
                foreach (var geo in dm.Geometries ?? Array.Empty<DrawableGeometry>())
                    back += (geo.IndexBuffer?.Indices?.Length ?? 0) / 3;
        if (back != triCount) throw new VtException("Das erzeugte Modell ist unvollständig.");
        return new JsonObject
        {
            ["triangles"] = triCount,
            ["vertices"] = vertCount,
            ["bytes"] = data.Length,
            ["bbMin"] = new JsonArray(boxMin.X, boxMin.Y, boxMin.Z),
            ["bbMax"] = new JsonArray(boxMax.X, boxMax.Y, boxMax.Z),
            ["center"] = new JsonArray(center.X, center.Y, center.Z),
            ["radius"] = radius
        };
    }

    // ───────────────── metadata ─────────────────

    /// <summary>Writes a metadata resource file from an XML document and reads it back.</summary>
    public static JsonObject Meta(JsonNode req)
    {
        // "xml" is a path to an XML file that is loaded from disk, not XML text.
        string src = Str(req, "xml")!;
        string outfile = Str(req, "out")!;
        var xd = new XmlDocument();
        xd.Load(src);
        byte[] data;
        // The result is resource-format metadata; a null or empty result is treated as a failure.
        try { data = XmlMeta.GetData(xd, MetaFormat.RSC, ""); }
        catch (Exception e) { throw new VtException("Meta-Datei konnte nicht erzeugt werden (" + e.Message + ")."); }
        if (data == null || data.Length == 0) throw new VtException("Meta-Datei konnte nicht erzeugt werden.");
        WriteAtomic(outfile, data);
        // Make sure the result reads back.
        string doc = MetaToXml(outfile);
        return new JsonObject { ["bytes"] = data.Length, ["roundtrip"] = doc.Length };
    }

    /// <summary>Reads a map (.ymap), archetype (.ytyp) or metadata (.ymt) file
    /// and returns its metadata as an XML document in CodeWalker's format.</summary>
    private static string MetaToXml(string file)
    {
        // The resource entry is built from the file's header; Decompress then yields the data the
        // loaders expect.
        var bytes = File.ReadAllBytes(file);
        var entry = RpfFile.CreateResourceFileEntry(ref bytes, 0);
        entry.Name = Path.GetFileName(file);
        entry.NameLower = entry.Name.ToLowerInvariant();
        var data = ResourceBuilder.Decompress(bytes);
        string ext = Path.GetExtension(file).ToLowerInvariant();
        string doc, baseDir;
        // .ymap and .ytyp get their own loaders, and any other extension is read as a YMT.
        if (ext == ".ymap")
        {
            var m = new YmapFile(); m.Load(data, entry);
            doc = MetaXml.GetXml(m, out baseDir);
        }
        else if (ext == ".ytyp")
        {
            var t = new YtypFile(); t.Load(data, entry);
            doc = MetaXml.GetXml(t, out baseDir);
        }
        else
        {
            var y = new YmtFile(); y.Load(data, entry);
            doc = MetaXml.GetXml(y, out baseDir);
        }
        // An empty result counts as unreadable.
        if (string.IsNullOrEmpty(doc)) throw new VtException("Meta-Datei konnte nicht gelesen werden.");
        return doc;
    }

    /// <summary>
    /// With "out", the XML goes to that file through a direct File.WriteAllText and the reply's
    /// "xml" is null; without it, the XML is returned inline. "chars" is reported either way.
    /// </summary>
    public static JsonObject MetaXmlCmd(JsonNode req)
    {
        string xml = MetaToXml(Str(req, "file")!);
        string? outp = Str(req, "out", false);
        if (!string.IsNullOrEmpty(outp)) File.WriteAllText(outp!, xml);
        return new JsonObject { ["xml"] = string.IsNullOrEmpty(outp) ? xml : null, ["chars"] = xml.Length };
    }
}
