/*
 * Trims triangles out of GTA V drawable files (.ydr, .ydd) when every vertex of the triangle lies
 * inside one of a set of rotated boxes, then writes the changed files to an output folder. Patch
 * parses the JSON request into boxes and targets. It picks a source that supplies file bytes,
 * either from a name-to-path map or by searching the game's RPF archives. For each target it loads
 * the file, runs Trim on the listed drawables, saves it, reloads the saved bytes as a check and
 * writes the file. Bad input surfaces as VtException, and the returned JSON reports per-file
 * counts and the names that could not be found or parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using SharpDX;

namespace VtCore
{
    /// <summary>
    /// Carries the German user-facing messages that the helpers below throw for bad request data or
    /// unreadable game files.
    /// </summary>
    internal class VtException : Exception
    {
        public VtException(string m) : base(m) { }
    }

    /// <summary>
    /// Entfernt Polygone aus LOD-Modellen, die vollständig in den Schildbereichen liegen.
    ///
    /// Bounding-Box und Radius der Drawable bleiben unangetastet.
    /// </summary>
    internal static class Lod
    {
        /// <summary>
        /// Oriented box that can only turn about the vertical axis; the z test is never rotated.
        /// </summary>
        private sealed class Box
        {
            /// <summary>
            /// Cx, Cy, Cz is the centre, Rx, Ry a unit direction in the horizontal plane, and Hw,
            /// Hd, Hh half-extents along that direction, across it and vertically.
            /// </summary>
            public double Cx, Cy, Cz, Rx, Ry, Hw, Hd, Hh;

            public bool Contains(double x, double y, double z)
            {
                // Rotates the offset into the box frame: lx is the component along (Rx, Ry) and ly
                // the perpendicular one. With centre 0,0,0, direction (0,1) and point (0,2,0), lx
                // = 2 and ly = 0, so Hw must be at least 2.
                double dx = x - Cx, dy = y - Cy;
                double lx = dx * Rx + dy * Ry;
                double ly = -dx * Ry + dy * Rx;
                return Math.Abs(lx) <= Hw && Math.Abs(ly) <= Hd && Math.Abs(z - Cz) <= Hh;
            }
        }

        /// <summary>
        /// Reads a required number; a missing key or null node throws a VtException that names the
        /// key.
        /// </summary>
        private static double D(JsonNode? n, string k)
        {
            return n?[k]?.GetValue<double>() ?? throw new VtException("Parameter „" + k + "“ fehlt.");
        }

        private static List<Box> ReadBoxes(JsonNode? req)
        {
            var arr = req?["boxes"] as JsonArray ?? throw new VtException("Keine Schildbereiche angegeben.");
            var list = new List<Box>();
            foreach (var n in arr)
            {
                // The direction is normalised so Contains can treat it as a rotation; for example
                // rx = 3, ry = 4 gives len 5 and (0.6, 0.8). A near-zero vector has no direction
                // and is rejected.
                double rx = D(n, "rx"), ry = D(n, "ry");
                double len = Math.Sqrt(rx * rx + ry * ry);
                if (len < 1e-6) throw new VtException("Ungültige Ausrichtung.");
                list.Add(new Box
                {
                    Cx = D(n, "cx"), Cy = D(n, "cy"), Cz = D(n, "cz"),
                    Rx = rx / len, Ry = ry / len, Hw = D(n, "hw"), Hd = D(n, "hd"), Hh = D(n, "hh"),
                });
            }
            // Accepts between 1 and 64 boxes.
            if (list.Count == 0 || list.Count > 64) throw new VtException("Ungültige Schildbereiche.");
            return list;
        }

        private sealed class Target
        {
            public string File = "";
            /// <summary>
            /// Keyed by the JenkHash of the lowercased drawable name, which is how a .ydd
            /// dictionary is looked up; the position offsets that drawable's vertices into the
            /// boxes' coordinate space.
            /// </summary>
            public Dictionary<uint, (string Name, Vector3 Pos)> Drawables = new();
        }

        private static List<Target> ReadTargets(JsonNode? req)
        {
            var arr = req?["targets"] as JsonArray ?? throw new VtException("Keine Zieldateien angegeben.");
            var list = new List<Target>();
            foreach (var n in arr)
            {
                string file = n?["file"]?.GetValue<string>() ?? "";
                // The name must be a bare file name with no directory separators, ending in .ydr
                // or .ydd. It is lowercased so that source lookups by name match.
                if (string.IsNullOrWhiteSpace(file) || file.IndexOfAny(new[] { '/', '\\' }) >= 0
                    || (!file.EndsWith(".ydr", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase)))
                    throw new VtException("Ungültiger Dateiname.");
                var t = new Target { File = file.ToLowerInvariant() };
                foreach (var d in n?["drawables"] as JsonArray ?? new JsonArray())
                {
                    var name = d?["name"]?.GetValue<string>()?.ToLowerInvariant();
                    var pos = d?["pos"] as JsonArray;
                    if (string.IsNullOrWhiteSpace(name) || pos == null || pos.Count != 3)
                        throw new VtException("Ungültiger Modelleintrag.");
                    // A repeated name hashes to the same key, so the last entry wins.
                    t.Drawables[JenkHash.GenHash(name)] =
                        (name, new Vector3(pos[0]!.GetValue<float>(), pos[1]!.GetValue<float>(), pos[2]!.GetValue<float>()));
                }
                // Every target needs at least one drawable, because Patch reads the first entry's
                // position for a .ydr.
                if (t.Drawables.Count == 0) throw new VtException("Ungültiger Modelleintrag.");
                list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Entfernt alle Flächen, deren Scheitel alle in den Schildbereichen liegen.
        /// Angebrochene Flächen bleiben unangetastet.
        /// </summary>
        private static int Trim(DrawableBase? d, Vector3 pos, List<Box> boxes, out int total)
        {
            int removed = 0;
            total = 0;

            foreach (var model in d?.AllModels ?? Array.Empty<DrawableModel>())
            {
                foreach (var g in model?.Geometries ?? Array.Empty<DrawableGeometry>())
                {
                    var vd = g?.VertexData;
                    var idx = g?.IndexBuffer?.Indices;
                    if (vd == null || idx == null || idx.Length < 3) continue;
                    int vc = vd.VertexCount;

                    // Marks each vertex once, so each triangle test below is three array lookups
                    // instead of box tests.
                    var dead = new bool[vc];
                    for (int i = 0; i < vc; i++)
                    {
                        Vector3 p = vd.GetVector3(i);
                        double x = p.X + pos.X, y = p.Y + pos.Y, z = p.Z + pos.Z;
                        foreach (var b in boxes)
                            if (b.Contains(x, y, z)) { dead[i] = true; break; }
                    }

                    var keep = new List<ushort>(idx.Length);
                    int tris = idx.Length / 3;
                    total += tris;
                    for (int i = 0; i < tris; i++)
                    {
                        ushort a = idx[i * 3], b = idx[i * 3 + 1], c = idx[i * 3 + 2];
                        // A triangle with an index outside the vertex data is always kept, so dead
                        // is never read out of range.
                        if (a < vc && b < vc && c < vc && dead[a] && dead[b] && dead[c]) { removed++; continue; }
                        keep.Add(a); keep.Add(b); keep.Add(c);
                    }

                    // Geometries with nothing removed are left untouched, so their buffers are not
                    // reallocated.
                    if (keep.Count != idx.Length)
                    {
                        // When every triangle is gone, one triangle made of the same vertex three
                        // times stays, so the index buffer is never empty. It has zero area and
                        // draws nothing.
                        if (keep.Count == 0) { keep.Add(idx[0]); keep.Add(idx[0]); keep.Add(idx[0]); }
                        g!.IndexBuffer!.Indices = keep.ToArray();
                        // The index buffer and the geometry each hold their own counts, and all of
                        // them must match the new array.
                        g.IndexBuffer.IndicesCount = (uint)keep.Count;
                        g.IndicesCount = (uint)keep.Count;
                        g.TrianglesCount = (uint)(keep.Count / 3);
                    }
                }
            }
            return removed;
        }

        private sealed class Source
        {
            public string Label = "";
            /// <summary>
            /// Returns the file bytes and, when they came from an archive, the entry the loaders
            /// need; (null, null) means not available.
            /// </summary>
            public Func<string, (byte[]? Data, RpfFileEntry? Entry)> Get = _ => (null, null);
        }

        private static Source FromFiles(JsonObject files)
        {
            var map = new Dictionary<string, string?>();
            // Keys are lowercased to match the lowercased target names; keys that differ only in
            // case collapse to the last one.
            foreach (var kv in files) map[kv.Key.ToLowerInvariant()] = kv.Value?.GetValue<string>();
            return new Source
            {
                Label = "Dateien",
                Get = name => map.TryGetValue(name, out var p) && File.Exists(p)
                    ? (File.ReadAllBytes(p!), null) : (null, null),
            };
        }

        /// <summary>
        /// Walks an archive and its nested archives depth first, keeping the first entry found for
        /// each wanted name.
        /// </summary>
        private static void Collect(RpfFile rf, HashSet<string> wanted, Dictionary<string, RpfFileEntry> found)
        {
            if (rf.AllEntries != null)
                foreach (var e in rf.AllEntries)
                    if (e is RpfFileEntry fe && wanted.Contains(e.NameLower) && !found.ContainsKey(e.NameLower))
                        found[e.NameLower] = fe;
            if (rf.Children != null)
                foreach (var c in rf.Children) Collect(c, wanted, found);
        }

        private static Source FromGame(string folder, HashSet<string> wanted)
        {
            // Fails early with specific messages for a missing folder or for the Enhanced build,
            // whose folder has no GTA5.exe.
            if (!Directory.Exists(folder)) throw new VtException("Der GTA-V-Ordner wurde nicht gefunden.");
            if (!File.Exists(Path.Combine(folder, "GTA5.exe")))
            {
                if (File.Exists(Path.Combine(folder, "GTA5_Enhanced.exe")))
                    throw new VtException("Das ist die Enhanced-Version von GTA V. FiveM nutzt die Legacy-Version – bitte deren Ordner wählen.");
                throw new VtException("Im gewählten Ordner fehlt GTA5.exe. Bitte den Hauptordner von GTA V (Legacy) wählen.");
            }
            // The archive keys must be loaded before any RpfFile is scanned.
            try { GTA5Keys.LoadFromPath(folder); }
            catch (Exception ex) { throw new VtException("Die Spieldateien konnten nicht geöffnet werden (" + ex.Message + ")."); }
            if (GTA5Keys.PC_AES_KEY == null) throw new VtException("Die Spieldateien konnten nicht entschlüsselt werden.");

            RpfManager.IsGen9 = false;
            var paths = new List<string>();
            // Update archives are searched first and then the x64 archives in descending name
            // order. Because Collect keeps the first hit, a file in an update archive takes
            // precedence over the base copy.
            foreach (var p in new[] { Path.Combine(folder, "update", "update2.rpf"), Path.Combine(folder, "update", "update.rpf") })
                if (File.Exists(p)) paths.Add(p);
            paths.AddRange(Directory.GetFiles(folder, "x64*.rpf", SearchOption.TopDirectoryOnly)
                .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase));

            var found = new Dictionary<string, RpfFileEntry>();
            foreach (var p in paths)
            {
                // Stops opening archives once every wanted name has been found.
                if (found.Count == wanted.Count) break;
                var rf = new RpfFile(p, Path.GetRelativePath(folder, p));
                rf.ScanStructure(null, null);
                // Archives that fail to scan are skipped instead of aborting the search.
                if (rf.LastException == null) Collect(rf, wanted, found);
            }
            return new Source
            {
                Label = "GTA V",
                Get = name => found.TryGetValue(name, out var fe) ? (fe.File!.ExtractFile(fe), fe) : (null, null),
            };
        }

        /// <summary>Entfernt in den angegebenen Modellen die Polygone in den Schildbereichen.</summary>
        /// <remarks>
        /// Die Modelle werden aus den Spieldateien oder aus angegebenen Dateien gelesen und die
        /// gekürzte Fassung als Einzeldatei geschrieben.
        /// </remarks>
        public static JsonObject Patch(JsonNode? req)
        {
            string outDir = req?["out"]?.GetValue<string>() ?? throw new VtException("Parameter „out“ fehlt.");
            // Boxes and targets are parsed before any source is opened, so malformed requests fail
            // without touching the game folder.
            var boxes = ReadBoxes(req);
            var targets = ReadTargets(req);
            var wanted = new HashSet<string>(targets.Select(t => t.File));

            Source src;
            var files = req?["files"] as JsonObject;
            // A files map takes precedence, and gta is only required when it is absent.
            if (files != null) src = FromFiles(files);
            else
            {
                string gta = req?["gta"]?.GetValue<string>() ?? throw new VtException("Kein GTA-V-Ordner angegeben.");
                if (string.IsNullOrWhiteSpace(gta)) throw new VtException("Kein GTA-V-Ordner angegeben.");
                src = FromGame(gta, wanted);
            }

            Directory.CreateDirectory(outDir);
            var result = new JsonArray();
            var missing = new JsonArray();

            foreach (var t in targets)
            {
                var (data, entry) = src.Get(t.File);
                // Files the source cannot supply, or files whose content does not parse, go to
                // missing instead of stopping the run.
                if (data == null) { missing.Add(t.File); continue; }

                int removed = 0, total = 0;
                byte[]? written;

                if (t.File.EndsWith(".ydd"))
                {
                    var ydd = new YddFile();
                    if (entry != null) ydd.Load(data, entry); else ydd.Load(data);
                    if (ydd.Dict == null) { missing.Add(t.File); continue; }
                    foreach (var kv in t.Drawables)
                    {
                        var (_, pos) = kv.Value;
                        // Names that are not in the dictionary are skipped without a report.
                        if (ydd.Dict.TryGetValue(kv.Key, out var dr))
                        {
                            removed += Trim(dr, pos, boxes, out int tt);
                            total += tt;
                        }
                    }
                    // Nothing is written when no triangle was removed, so an earlier output file
                    // for this name stays as it was.
                    if (removed == 0)
                    {
                        result.Add(new JsonObject { ["file"] = t.File, ["removed"] = 0, ["triangles"] = total, ["written"] = false });
                        continue;
                    }
                    written = ydd.Save();

                    // Probeweise wieder einlesen, damit ein Fehlschlag schon hier auffällt
                    // und nicht erst im Spiel.
                    var check = new YddFile();
                    check.Load(written);
                    // Requires the reloaded dictionary to hold as many drawables as the edited
                    // one.
                    if (check.Dict == null || check.Dict.Count != ydd.Dict.Count)
                        throw new VtException(t.File + " konnte nicht sauber neu geschrieben werden.");
                }
                else
                {
                    var ydr = new YdrFile();
                    if (entry != null) ydr.Load(data, entry); else ydr.Load(data);
                    if (ydr.Drawable == null) { missing.Add(t.File); continue; }

                    // A .ydr holds a single drawable, so only the first listed entry's position is
                    // used and its name is not checked.
                    var (_, pos) = t.Drawables.Values.First();
                    removed = Trim(ydr.Drawable, pos, boxes, out total);
                    if (removed == 0)
                    {
                        result.Add(new JsonObject { ["file"] = t.File, ["removed"] = 0, ["triangles"] = total, ["written"] = false });
                        continue;
                    }
                    written = ydr.Save();

                    var check = new YdrFile();
                    check.Load(written);
                    if (check.Drawable == null)
                        throw new VtException(t.File + " konnte nicht sauber neu geschrieben werden.");
                }

                string dest = Path.Combine(outDir, t.File);
                // Bytes go to a .vtpart file first and are then moved over the destination, so a
                // failed write leaves the temporary file rather than a truncated destination.
                string tmp = dest + ".vtpart";
                File.WriteAllBytes(tmp, written);
                File.Move(tmp, dest, true);

                result.Add(new JsonObject
                {
                    ["file"] = t.File, ["removed"] = removed, ["triangles"] = total,
                    ["written"] = true, ["bytes"] = written.Length,
                });
            }

            return new JsonObject
            {
                ["source"] = src.Label,
                ["files"] = result,
                ["missing"] = missing,
            };
        }
    }
}
