/*
 * Turns one loaded game asset into files for a viewer. Each texture becomes a PNG preview with
 * metadata, and each drawable's best detail level is flattened into world-space position, normal,
 * UV, colour and index arrays packed into one mesh.bin and described by scene.json. Inspect drives
 * the flow by calling AddDrawable for every drawable, for cloth and for wheel children.
 * AddDrawable picks a transform per model through ModelTransforms and BoneMatrix, then passes each
 * geometry to AddGeometry. One Writer collects the binary stream, meshes, materials, bounds and
 * triangle count, while the static FallbackShaders field is set around the fragment pass and
 * cleared afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using SharpDX;

namespace VtCore;

internal static class Scene {
  // ── materials ────────────────────────────────────────────────
  private static float Fin(float f) => float.IsFinite(f) ? f : 0f;

  /// <summary>
  /// Resolves a hash to its known string, otherwise "hash_" plus eight uppercase hex digits, e.g.
  /// 0x1A2B gives hash_00001A2B.
  /// </summary>
  private static string ShaderName(MetaHash h) {
    var n = JenkIndex.TryGetString(h.Hash);
    return string.IsNullOrEmpty(n) ? $"hash_{h.Hash:X8}" : n;
  }
  /// <summary>
  /// Same lookup for parameter names, but the fallback is the bare eight hex digits without a
  /// prefix.
  /// </summary>
  private static string ParamName(MetaName h) {
    var n = JenkIndex.TryGetString((uint)h);
    return string.IsNullOrEmpty(n) ? ((uint)h).ToString("X8") : n;
  }

  /// <summary>
  /// Returns the shader's index in w.Materials, building the JSON entry only on first sight. A null
  /// shader gives -1, and a shader already in MatIndex reuses its index so meshes share one entry.
  /// </summary>
  private static int Material(Writer w, ShaderFX fx) {
    if (fx == null) return -1;
    if (w.MatIndex.TryGetValue(fx, out var mi)) return mi;

    var obj = new JsonObject { ["shader"] = ShaderName(fx.Name), ["file"] = ShaderName(fx.FileName) };
    var tex = new JsonObject();
    var vec = new JsonObject();

    var ps = fx.ParametersList?.Parameters;
    var names = fx.ParametersList?.Hashes;
    if (ps != null && names != null) {
      // Parameters and their name hashes are paired by position, stopping at the shorter array.
      for (int i = 0; i < ps.Length && i < names.Length; i++) {
        var pn = ParamName(names[i]);
        var p = ps[i];
        // Type 0 is a texture slot and is recorded only when the texture has a name; any other
        // slot is kept only if its data is a Vector4, with non-finite components written as 0.
        if (p.DataType == 0) {                       // texture
          if (p.Data is TextureBase t && !string.IsNullOrEmpty(t.Name)) tex[pn] = t.Name;
        } else {
          if (p.Data is Vector4 v) vec[pn] = new JsonArray(Fin(v.X), Fin(v.Y), Fin(v.Z), Fin(v.W));
        }
      }
    }

    obj["textures"] = tex;
    obj["vectors"] = vec;
    // The index is the list length before adding, so it always matches the entry's position in the
    // JSON array.
    mi = w.Materials.Count;
    w.Materials.Add(obj);
    w.MatIndex[fx] = mi;
    return mi;
  }

  // ── transforms ───────────────────────────────────────────────
  private static Matrix PoseMatrix(Matrix3_s p) => new Matrix(
    p.Row1.X, p.Row2.X, p.Row3.X, 0,
    p.Row1.Y, p.Row2.Y, p.Row3.Y, 0,
    p.Row1.Z, p.Row2.Z, p.Row3.Z, 0,
    p.Row1.W, p.Row2.W, p.Row3.W, 1);

  // Bone transforms: a fragment's BoneTransforms pose (already world space) when present,
  // otherwise the skeleton's transforms, which are composed along the parent chain.
  private static Matrix[] ModelTransforms(DrawableBase d, out bool usepose) {
    // usepose tells BoneMatrix to skip parent composition. The array is as long as the longer of
    // skeleton and pose: with 30 skeleton bones and 25 pose items, slots 25–29 come from the
    // skeleton.
    usepose = false;
    var skel = d.Skeleton?.Transformations;
    if (d is FragDrawable fd) {
      var pb = fd.OwnerFragment?.BoneTransforms?.Items;
      if (pb != null && pb.Length > 0) {
        var m = new Matrix[System.Math.Max(skel?.Length ?? pb.Length, pb.Length)];
        // PoseMatrix transposes the three stored rows, so their W components become the
        // translation row and the last column becomes 0,0,0,1.
        for (int i = 0; i < m.Length; i++)
          m[i] = i < pb.Length ? PoseMatrix(pb[i]) : (skel != null && i < skel.Length ? skel[i] : Matrix.Identity);
        usepose = true;
        return m;
      }
    }
    // Without a pose this is the skeleton's local transforms, or null without a skeleton, which
    // BoneMatrix turns into identity.
    return skel;
  }

  /// <summary>
  /// A bone index past the array gives identity, and a pose entry is returned unchanged.
  /// </summary>
  private static Matrix BoneMatrix(DrawableBase d, Matrix[] mt, bool usepose, int bone) {
    if (mt == null) return Matrix.Identity;
    var m = bone < mt.Length ? mt[bone] : Matrix.Identity;
    if (usepose) return m;                                 // already a world pose
    var pi = d.Skeleton?.ParentIndices;
    // The last column is forced to 0,0,0,1 on the bone and on every parent so the product stays
    // affine.
    m.Column4 = Vector4.UnitW;
    short p = (pi != null && bone < pi.Length) ? pi[bone] : (short)-1;
    int guard = 0;
    // The walk ends at a negative parent or an out-of-range index, and after 512 steps, so a
    // cyclic parent table cannot loop forever.
    while (p >= 0 && pi != null && p < pi.Length && guard++ < 512) {
      var pm = p < mt.Length ? mt[p] : Matrix.Identity;
      pm.Column4 = Vector4.UnitW;
      // With SharpDX row vectors, the bone's own transform applies first, then each ancestor in
      // turn.
      m = Matrix.Multiply(m, pm);                          // bone transform · parent
      p = pi[p];
    }
    return m;
  }

  /// <summary>
  /// Gives the mesh part label, empty when there is no skeleton, the bone is out of range or the
  /// name is null.
  /// </summary>
  private static string BoneName(DrawableBase d, int bone) {
    var bones = d.Skeleton?.Bones?.Items;
    return (bones != null && bone >= 0 && bone < bones.Length) ? (bones[bone].Name ?? "") : "";
  }

  // ── geometry ─────────────────────────────────────────────────
  // Vertex attributes promoted to float for any of the engine's formats.
  private static float[] Attr(VertexData vd, int sem, int count, int v) {
    // Slots the format lacks, and unlisted component types, stay 0. Colour and UByte4 give raw
    // 0–255 channel values, not normalised ones.
    var a = new float[count];
    var t = vd.Info.GetComponentType(sem);
    switch (t) {
      case VertexComponentType.Float: a[0] = vd.GetFloat(v, sem); break;
      case VertexComponentType.Float2: { var p = vd.GetVector2(v, sem); a[0] = p.X; if (count > 1) a[1] = p.Y; break; }
      case VertexComponentType.Float3: { var p = vd.GetVector3(v, sem); a[0] = p.X; if (count > 1) a[1] = p.Y; if (count > 2) a[2] = p.Z; break; }
      case VertexComponentType.Float4: { var p = vd.GetVector4(v, sem); a[0] = p.X; if (count > 1) a[1] = p.Y; if (count > 2) a[2] = p.Z; if (count > 3) a[3] = p.W; break; }
      case VertexComponentType.Half2: { var p = vd.GetHalf2(v, sem); a[0] = (float)p.X; if (count > 1) a[1] = (float)p.Y; break; }
      case VertexComponentType.Half4: { var p = vd.GetHalf4(v, sem); a[0] = (float)p.X; if (count > 1) a[1] = (float)p.Y; if (count > 2) a[2] = (float)p.Z; if (count > 3) a[3] = (float)p.W; break; }
      case VertexComponentType.RGBA8SNorm: { var p = vd.GetRGBA8SNorm(v, sem); a[0] = p.X; if (count > 1) a[1] = p.Y; if (count > 2) a[2] = p.Z; if (count > 3) a[3] = p.W; break; }
      case VertexComponentType.UByte4:
      case VertexComponentType.Colour: {
        var p = t == VertexComponentType.Colour ? vd.GetColour(v, sem) : vd.GetUByte4(v, sem);
        a[0] = p.R; if (count > 1) a[1] = p.G; if (count > 2) a[2] = p.B; if (count > 3) a[3] = p.A; break;
      }
    }
    return a;
  }

  /// <summary>
  /// One instance serves a whole Inspect run; Min and Max start inverted so the first vertex sets
  /// both.
  /// </summary>
  private class Writer {
    public MemoryStream Bin = new MemoryStream();
    public JsonArray Meshes = new JsonArray();
    public JsonArray Materials = new JsonArray();
    public Dictionary<ShaderFX, int> MatIndex = new Dictionary<ShaderFX, int>();
    public Vector3 Min = new Vector3(float.MaxValue);
    public Vector3 Max = new Vector3(float.MinValue);
    public int Triangles;

    /// <summary>
    /// Pads with zero bytes to a multiple of 4 and returns the new length, e.g. length 10 gets two
    /// zeros and returns 12, so each array starts 4-aligned.
    /// </summary>
    public int Offset() {
      while (Bin.Length % 4 != 0) Bin.WriteByte(0);
      return (int)Bin.Length;
    }
  }

  // Fragment child bone tags of front wheels, rear wheels and right-hand wheels.
  private static readonly HashSet<ushort> WheelFront = new HashSet<ushort> { 0x6d12, 0x6732 };
  private static readonly HashSet<ushort> WheelRear = new HashSet<ushort> { 0x74e1, 0x74e2, 0x74e3, 0x6cfe, 0x16e1, 0x16e2, 0x16e3, 0x671e };
  /// <summary>
  /// This set overlaps both the front and rear sets, so a tag can be front or rear and right-hand
  /// at once.
  /// </summary>
  private static readonly HashSet<ushort> WheelRight = new HashSet<ushort> { 0x6732, 0x16e1, 0x16e2, 0x16e3, 0x671e };

  /// <summary>
  /// Shader list used when a geometry's drawable has no list or its ShaderID is past the end.
  /// </summary>
  private static ShaderFX[] FallbackShaders;

  private static void AddGeometry(Writer w, DrawableBase d, DrawableModel model, DrawableGeometry g,
                                  Matrix trans, string group, string part) {
    var vd = g.VertexData;
    var idx = g.IndexBuffer?.Indices;
    // Skips geometry lacking a vertex layout, vertex bytes or at least three indices.
    if (vd?.Info == null || vd.VertexBytes == null || idx == null || idx.Length < 3) return;
    int count = vd.VertexCount;
    var flags = vd.Info.Flags;
    // Each attribute is read only when its flag bit is set; otherwise normals and UVs stay 0 and
    // colours default to opaque white.
    bool hasN = (flags & 8u) != 0;
    bool hasUV = (flags & 64u) != 0;
    bool hasC = (flags & 16u) != 0;

    var pos = new float[count * 3];
    var nor = new float[count * 3];
    var uv = new float[count * 2];
    var col = new byte[count * 4];
    // A negative determinant mirrors the geometry and reverses winding, which the index loop
    // undoes by swapping b and c.
    bool mirrored = trans.Determinant() < 0;

    for (int v = 0; v < count; v++) {
      var p = Attr(vd, 0, 3, v);
      var q = Vector3.TransformCoordinate(new Vector3(p[0], p[1], p[2]), trans);   // world space
      // Non-finite positions become the origin and still extend the bounds.
      if (!float.IsFinite(q.X) || !float.IsFinite(q.Y) || !float.IsFinite(q.Z)) q = Vector3.Zero;
      pos[v * 3] = q.X; pos[v * 3 + 1] = q.Y; pos[v * 3 + 2] = q.Z;
      w.Min = Vector3.Min(w.Min, q); w.Max = Vector3.Max(w.Max, q);
      if (hasN) {
        var n = Attr(vd, 3, 3, v);
        // TransformNormal ignores translation; a normal that fails to normalise falls back to +Z.
        var nn = Vector3.Normalize(Vector3.TransformNormal(new Vector3(n[0], n[1], n[2]), trans));
        if (!float.IsFinite(nn.X) || !float.IsFinite(nn.Y) || !float.IsFinite(nn.Z)) nn = Vector3.UnitZ;
        nor[v * 3] = nn.X; nor[v * 3 + 1] = nn.Y; nor[v * 3 + 2] = nn.Z;
      }
      if (hasUV) {
        var t = Attr(vd, 6, 2, v);
        uv[v * 2] = Fin(t[0]); uv[v * 2 + 1] = Fin(t[1]);
      }
      if (hasC) {
        var con = Attr(vd, 4, 4, v);
        col[v * 4] = (byte)con[0]; col[v * 4 + 1] = (byte)con[1]; col[v * 4 + 2] = (byte)con[2]; col[v * 4 + 3] = (byte)con[3];
      } else { col[v * 4] = col[v * 4 + 1] = col[v * 4 + 2] = col[v * 4 + 3] = 255; }
    }

    // triangle list; out-of-range triangles collapse to 0, winding flips when mirrored
    var tri = new uint[idx.Length - idx.Length % 3];
    // Trailing indices beyond a multiple of 3 are dropped, e.g. 10 indices give 3 triangles.
    for (int i = 0; i < tri.Length; i += 3) {
      uint a = idx[i], b = idx[i + 1], c = idx[i + 2];
      // Any out-of-range index turns the whole triangle into 0,0,0, a degenerate triangle, so the
      // index count stays the same.
      if (a >= count || b >= count || c >= count) a = b = c = 0;
      tri[i] = a; tri[i + 1] = mirrored ? c : b; tri[i + 2] = mirrored ? b : c;
    }

    // The geometry's own Shader wins, then the drawable's list by ShaderID, switching to
    // FallbackShaders when that list is missing or too short.
    ShaderFX[] shaders = d.ShaderGroup?.Shaders?.data_items;
    if (shaders == null || g.ShaderID >= shaders.Length) {
      if (FallbackShaders != null) shaders = FallbackShaders;
    }
    ShaderFX fx = g.Shader ?? (shaders != null && g.ShaderID < shaders.Length ? shaders[g.ShaderID] : null);
    var mesh = new JsonObject {
      ["group"] = group,
      ["part"] = part,
      ["material"] = Material(w, fx),
      ["skinned"] = model.HasSkin == 1,
      ["vertices"] = count,
      ["indices"] = tri.Length,
      ["normals"] = hasN
    };
    // Lengths follow from the counts: 12 bytes per vertex for positions and normals, 8 for UVs, 4
    // for colours and 4 per index.
    mesh["pos"] = w.Offset(); w.Bin.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes((System.ReadOnlySpan<float>)pos));
    mesh["nor"] = w.Offset(); w.Bin.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes((System.ReadOnlySpan<float>)nor));
    mesh["uv"] = w.Offset(); w.Bin.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes((System.ReadOnlySpan<float>)uv));
    mesh["col"] = w.Offset(); w.Bin.Write(col);
    mesh["idx"] = w.Offset(); w.Bin.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes((System.ReadOnlySpan<uint>)tri));
    w.Meshes.Add(mesh);
    w.Triangles += tri.Length / 3;
  }

  /// <summary>
  /// Takes the first non-empty level of High, Med and Low, then VLow or an empty array, so only one
  /// detail level is exported.
  /// </summary>
  private static DrawableModel[] BestModels(DrawableBase d) {
    var lod = d.DrawableModels;
    if (lod == null) return System.Array.Empty<DrawableModel>();
    if (lod.High?.Length > 0) return lod.High;
    if (lod.Med?.Length > 0) return lod.Med;
    if (lod.Low?.Length > 0) return lod.Low;
    return lod.VLow ?? System.Array.Empty<DrawableModel>();
  }

  /// <summary>
  /// fixedTrans and fixedPart override placement and label. Otherwise skinned models keep identity
  /// and the rest take their bone's matrix.
  /// </summary>
  private static void AddDrawable(Writer w, DrawableBase d, string group, Matrix? fixedTrans, string fixedPart) {
    bool usepose;
    var mt = ModelTransforms(d, out usepose);
    foreach (var model in BestModels(d)) {
      if (model?.Geometries == null) continue;
      var trans = fixedTrans ?? (model.HasSkin == 1 ? Matrix.Identity : BoneMatrix(d, mt, usepose, model.BoneIndex));
      var part = fixedPart ?? BoneName(d, model.BoneIndex);
      foreach (var g in model.Geometries)
        AddGeometry(w, d, model, g, trans, group, part);
    }
  }

  // ── inspect ──────────────────────────────────────────────────
  // Decode everything for the viewer: texture images + metadata and the full geometry of
  // the asset into one mesh.bin / scene.json. A texture that fails to decode gets an error
  // entry instead of failing the whole asset.
  public static JsonObject Inspect(string file, string outDir, int maxPreview) {
    var a = Loaded.Open(file);
    Directory.CreateDirectory(outDir);
    string tdir = Path.Combine(outDir, "tex");
    Directory.CreateDirectory(tdir);

    var info = new JsonObject { ["kind"] = a.Kind, ["name"] = Path.GetFileName(file) };
    var arr = new JsonArray();
    var texs = a.Textures();
    var embedded = new HashSet<Texture>();
    // Textures count as embedded only when no Ytd is loaded.
    if (a.Ytd == null) foreach (var t in texs) embedded.Add(t);

    // ti names the PNG files, matching each texture's position in the array.
    int ti = 0;
    foreach (var t in texs) {
      var e = new JsonObject {
        ["name"] = t.Name,
        ["width"] = t.Width,
        ["height"] = t.Height,
        ["format"] = Tex.FormatName(t.Format),
        ["mips"] = t.Levels,
        ["bytes"] = t.Data?.FullData?.Length ?? 0,
        ["usage"] = t.Usage.ToString(),
        ["embedded"] = embedded.Contains(t)
      };
      try {
        int mip = Tex.PreviewMip(t, maxPreview);
        var rgba = Tex.Decode(t, mip, out var w, out var h);
        string png = $"{ti}.png";
        File.WriteAllBytes(Path.Combine(tdir, png), Png.Encode(rgba, w, h, true));
        e["preview"] = png;
        e["previewWidth"] = w;
        e["previewHeight"] = h;
        e["alpha"] = Tex.HasAlpha(rgba);
      } catch (System.Exception ex) {
        // Only VtException messages pass through; any other failure gets a fixed message.
        e["error"] = ex is VtException ? ex.Message : "Vorschau nicht möglich.";
      }
      arr.Add(e);
      ti++;
    }
    info["textures"] = arr;

    if (a.Drawables.Count > 0) {
      var w = new Writer();
      var names = new JsonArray();
      FallbackShaders = null;                               // a failed earlier call may have left it set
      foreach (var (attach, dr) in a.Drawables) {
        names.Add(attach);
        AddDrawable(w, dr, attach, null, null);
      }
      // Wheels are separate fragment children; place each at its child transform, borrowing
      // another front/rear wheel drawable where a child has none of its own.
      var frag = a.Yft?.Fragment;
      if (frag != null) {
        // Cloth and wheel children take the main fragment drawable's shaders when their own are
        // missing.
        FallbackShaders = frag.Drawable?.ShaderGroup?.Shaders?.data_items;
        if (frag.DrawableCloth != null) AddDrawable(w, frag.DrawableCloth, "cloth", null, null);
        var lod = frag.PhysicsLODGroup?.PhysicsLOD1;
        var kids = lod?.Children?.data_items;
        var tf = lod?.FragTransforms?.Matrices;
        if (kids != null) {
          FragDrawable anyFront = null, anyRear = null;
          foreach (var c in kids) {
            // The first pass records the first front and first rear wheel with geometry, as donors
            // for children without a model.
            if (c?.Drawable1 == null || BestModels(c.Drawable1).Length == 0) continue;
            if (WheelFront.Contains(c.BoneTag)) { if (anyFront == null) anyFront = c.Drawable1; }
            else if (WheelRear.Contains(c.BoneTag)) { if (anyRear == null) anyRear = c.Drawable1; }
          }
          for (int ci = 0; ci < kids.Length; ci++) {
            var c = kids[ci];
            if (c == null || !(WheelFront.Contains(c.BoneTag) || WheelRear.Contains(c.BoneTag))) continue;
            // A front child falls back to a front donor, then a rear one; a rear child does the
            // reverse.
            FragDrawable dr = (c.Drawable1 != null && BestModels(c.Drawable1).Length > 0) ? c.Drawable1
                              : (WheelFront.Contains(c.BoneTag) ? (anyFront ?? anyRear) : (anyRear ?? anyFront));
            // The child's position also indexes FragTransforms, so a child without a matching
            // matrix is skipped.
            if (dr == null || tf == null || ci >= tf.Length) continue;
            var m = tf[ci];
            m.M14 = m.M24 = m.M34 = 0; m.M44 = 1;            // clear the last column
            if (WheelRight.Contains(c.BoneTag)) {             // right-hand wheels face the other way
              // Replaces the rotation with a half turn about Y, keeping only the transform's
              // translation.
              m.M11 = -1; m.M12 = 0; m.M13 = 0;
              m.M21 = 0; m.M22 = 1; m.M23 = 0;
              m.M31 = 0; m.M32 = 0; m.M33 = -1;
            }
            m.Row4 += new Vector4(lod.PositionOffset, 0f);    // apply the LOD position offset
            // The child's group name labels the part, "wheel" when it has none.
            AddDrawable(w, dr, "wheels", m, c.Group?.ToString() ?? "wheel");
          }
        }
      }
      // Cleared so a later call does not start with this asset's shaders.
      FallbackShaders = null;

      File.WriteAllBytes(Path.Combine(outDir, "mesh.bin"), w.Bin.ToArray());
      info["drawables"] = names;
      info["meshes"] = w.Meshes;
      info["materials"] = w.Materials;
      info["triangles"] = w.Triangles;
      // Bounds are written only when a mesh exists, since Min and Max would still be inverted.
      if (w.Meshes.Count > 0) info["bounds"] = new JsonObject {
        ["min"] = new JsonArray(w.Min.X, w.Min.Y, w.Min.Z),
        ["max"] = new JsonArray(w.Max.X, w.Max.Y, w.Max.Z)
      };
    }

    File.WriteAllText(Path.Combine(outDir, "scene.json"), info.ToJsonString());
    // meshes and triangles read 0 when the asset had no drawables, because those keys are then
    // never set.
    return new JsonObject {
      ["kind"] = a.Kind,
      ["textures"] = arr.Count,
      ["meshes"] = info["meshes"] is JsonArray ma ? ma.Count : 0,
      ["triangles"] = info["triangles"]?.GetValue<int>() ?? 0
    };
  }
}
