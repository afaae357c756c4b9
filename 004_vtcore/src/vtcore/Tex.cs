/*
 * Converts textures between their stored pixel formats and a flat RGBA32 byte layout with four
 * bytes per pixel in R, G, B, A order. Size helpers compute how many bytes each mip level takes,
 * and every routine that walks a texture's data adds these sizes up level by level, halving width
 * and height each time. Decode reads one level of a texture and turns it into RGBA32. Fill and
 * Create go the other way: they build a mip chain by repeated alpha-weighted halving, encode each
 * level, and write the levels back to back into the texture. FromDds loads a DDS file and keeps
 * only the mip levels whose data is fully present.
 */
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using BCnEncoder.Decoder;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace VtCore;

internal static class Tex
{
    // ---------------------------------------------------------------------
    // Format-Grundlagen
    // ---------------------------------------------------------------------
    public static bool IsBlock(TextureFormat f) =>
        f == TextureFormat.D3DFMT_DXT1 || f == TextureFormat.D3DFMT_DXT3 || f == TextureFormat.D3DFMT_DXT5
        || f == TextureFormat.D3DFMT_ATI1 || f == TextureFormat.D3DFMT_ATI2
        || f == TextureFormat.D3DFMT_BC7;

    /// <summary>
    /// DXT1 and BC4 store each 4×4 block in 8 bytes; every other block format that IsBlock accepts
    /// uses 16.
    /// </summary>
    public static int BlockBytes(TextureFormat f) =>
        (f == TextureFormat.D3DFMT_DXT1 || f == TextureFormat.D3DFMT_ATI1) ? 8 : 16;

    /// <summary>
    /// A result of 0 marks a format these routines cannot read or write pixel by pixel; FromDds
    /// relies on this to reject unsupported formats.
    /// </summary>
    public static int PixelBytes(TextureFormat f) => f switch
    {
        TextureFormat.D3DFMT_A8R8G8B8 or TextureFormat.D3DFMT_X8R8G8B8 or TextureFormat.D3DFMT_A8B8G8R8 => 4,
        TextureFormat.D3DFMT_A1R5G5B5 => 2,
        TextureFormat.D3DFMT_A8 or TextureFormat.D3DFMT_L8 => 1,
        _ => 0,
    };

    public static string FormatName(TextureFormat f) => f switch
    {
        TextureFormat.D3DFMT_DXT1 => "DXT1",
        TextureFormat.D3DFMT_DXT3 => "DXT3",
        TextureFormat.D3DFMT_DXT5 => "DXT5",
        TextureFormat.D3DFMT_ATI1 => "BC4",
        TextureFormat.D3DFMT_ATI2 => "BC5",
        TextureFormat.D3DFMT_BC7 => "BC7",
        TextureFormat.D3DFMT_A8R8G8B8 => "A8R8G8B8",
        TextureFormat.D3DFMT_X8R8G8B8 => "X8R8G8B8",
        TextureFormat.D3DFMT_A8B8G8R8 => "A8B8G8R8",
        TextureFormat.D3DFMT_A1R5G5B5 => "A1R5G5B5",
        TextureFormat.D3DFMT_A8 => "A8",
        TextureFormat.D3DFMT_L8 => "L8",
        _ => f.ToString(),
    };

    /// <summary>
    /// Matching ignores case, and null is treated as an empty string, so both fall through to the
    /// exception.
    /// </summary>
    public static TextureFormat ParseFormat(string? s) => (s ?? "").ToUpperInvariant() switch
    {
        "DXT1" or "BC1" => TextureFormat.D3DFMT_DXT1,
        "DXT3" or "BC2" => TextureFormat.D3DFMT_DXT3,
        "DXT5" or "BC3" => TextureFormat.D3DFMT_DXT5,
        "ATI1" or "BC4" => TextureFormat.D3DFMT_ATI1,
        "ATI2" or "BC5" => TextureFormat.D3DFMT_ATI2,
        "BC7" => TextureFormat.D3DFMT_BC7,
        "A8R8G8B8" => TextureFormat.D3DFMT_A8R8G8B8,
        "A8B8G8R8" => TextureFormat.D3DFMT_A8B8G8R8,
        "L8" => TextureFormat.D3DFMT_L8,
        "A8" => TextureFormat.D3DFMT_A8,
        _ => throw new VtException("Unbekanntes Texturformat: " + s),
    };

    /// <summary>
    /// Block formats round each side up to whole 4×4 blocks, with at least one block per side. For
    /// example, DXT1 at 5×3 gives 2 × 1 blocks × 8 = 16 bytes.
    /// </summary>
    public static int LevelSize(TextureFormat f, int w, int h)
    {
        w = Math.Max(1, w); h = Math.Max(1, h);
        return IsBlock(f)
            ? Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * BlockBytes(f)
            : w * h * PixelBytes(f);
    }

    /// <summary>
    /// Gives the bytes per row, or per row of 4-pixel-high blocks for block formats; the height
    /// argument does not affect the result.
    /// </summary>
    public static int Stride(TextureFormat f, int w, int h)
    {
        return IsBlock(f)
            ? Math.Max(1, (w + 3) / 4) * BlockBytes(f)
            : w * PixelBytes(f);
    }

    /// <summary>
    /// Halving continues only while both halved sides stay at least 4. For example, 256×64 goes
    /// 128×32, 64×16, 32×8, 16×4 and then stops because 8×2 would fail, giving 5 levels.
    /// </summary>
    public static int ChainLength(int w, int h)
    {
        int levels = 1;
        while (w / 2 >= 4 && h / 2 >= 4) { w /= 2; h /= 2; levels++; }
        return levels;
    }

    /// <summary>
    /// Maps the texture's format enum onto the BCnEncoder compression format; non-block formats
    /// throw.
    /// </summary>
    private static CompressionFormat Bcn(TextureFormat f) => f switch
    {
        TextureFormat.D3DFMT_DXT1 => CompressionFormat.Bc1,
        TextureFormat.D3DFMT_DXT3 => CompressionFormat.Bc2,
        TextureFormat.D3DFMT_DXT5 => CompressionFormat.Bc3,
        TextureFormat.D3DFMT_ATI1 => CompressionFormat.Bc4,
        TextureFormat.D3DFMT_ATI2 => CompressionFormat.Bc5,
        TextureFormat.D3DFMT_BC7 => CompressionFormat.Bc7,
        _ => throw new VtException("Kein Blockformat."),
    };

    /// <summary>Byte-Offset des Mip-Levels innerhalb der vollständigen Datei sowie dessen Breite/Höhe.</summary>
    public static int LevelOffset(Texture t, int mip, out int w, out int h)
    {
        // Sums the sizes of all levels before the requested one, since levels are stored largest
        // first with no gaps. For example, DXT5 at 256×256 with mip 2 gives 65536 + 16384 = 81920,
        // with w and h set to 64.
        int offset = 0;
        w = t.Width; h = t.Height;
        for (int m = 0; m < mip; m++)
        {
            offset += LevelSize(t.Format, w, h);
            w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
        }
        return offset;
    }

    public static int PreviewMip(Texture t, int maxSize)
    {
        // A texture that reports 0 levels is treated as having one.
        int levels = Math.Max(1, (int)t.Levels);
        int mip = 0, w = t.Width, h = t.Height;
        // Picks the first level whose larger side is at most maxSize, but never goes past the last
        // stored level or below 4 pixels on a side. For example, 1024×512 with maxSize 256 stops
        // at mip 2 (256×128).
        while (mip < levels - 1 && Math.Max(w, h) > maxSize && w / 2 >= 4 && h / 2 >= 4)
        {
            w /= 2; h /= 2; mip++;
        }
        return mip;
    }

    // ---------------------------------------------------------------------
    // Dekodieren ins Zielformat RGBA32
    // ---------------------------------------------------------------------
    public static byte[] Decode(Texture t, int mip, out int w, out int h)
    {
        // Everything below reads levels directly out of this single concatenated buffer.
        byte[]? full = t.Data?.FullData;
        if (full == null || full.Length == 0)
            throw new VtException("Textur " + t.Name + " enthält keine Bilddaten.");
        // Out-of-range mip requests are clamped to the valid range before offsets are computed.
        mip = Math.Clamp(mip, 0, Math.Max(0, t.Levels - 1));
        int offset = LevelOffset(t, mip, out w, out h);
        int size = LevelSize(t.Format, w, h);
        // If the buffer ends before the requested level does, decoding falls back to level 0; it
        // fails only when even the full-size level is not there.
        if (offset + size > full.Length)
        {
            // angeforderte Ebene fehlt – stattdessen die größte Ebene nehmen
            mip = 0; offset = 0; w = t.Width; h = t.Height;
            size = LevelSize(t.Format, w, h);
            if (size > full.Length)
                throw new VtException("Textur " + t.Name + " ist unvollständig.");
        }

        byte[] rgba = new byte[w * h * 4];

        if (IsBlock(t.Format))
        {
            byte[] comp = new byte[size];
            Buffer.BlockCopy(full, offset, comp, 0, size);
            // The decoder receives only the bytes of this one level, copied out first, and returns
            // one colour value per pixel in row order.
            var px = new BcDecoder().DecodeRaw(comp, w, h, Bcn(t.Format));
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                rgba[i * 4] = c.r; rgba[i * 4 + 1] = c.g; rgba[i * 4 + 2] = c.b; rgba[i * 4 + 3] = c.a;
            }
            if (t.Format == TextureFormat.D3DFMT_ATI2)
            {
                // 3Dc: Normalen liegen im XY-Kanal, der Z-Kanal ist nicht gespeichert
                // und wird rekonstruiert.
                for (int i = 0; i < w * h; i++)
                {
                    // Maps each byte from 0..255 to roughly -1..1. The clamp on 1 − x² − y² keeps
                    // the square root valid when rounding pushes the length past 1. For example, x
                    // = y = 128 gives z ≈ 1, which is stored as 255.
                    double x = rgba[i * 4] / 127.5 - 1.0, y = rgba[i * 4 + 1] / 127.5 - 1.0;
                    double z = Math.Sqrt(Math.Max(0, 1 - x * x - y * y));
                    rgba[i * 4 + 2] = (byte)Math.Clamp((int)Math.Round((z + 1) * 127.5), 0, 255);
                    rgba[i * 4 + 3] = 255;
                }
            }
            // BC4 keeps a single channel, so red is copied into green and blue to show it as
            // opaque grey.
            if (t.Format == TextureFormat.D3DFMT_ATI1)
            {
                for (int i = 0; i < w * h; i++) { rgba[i * 4 + 1] = rgba[i * 4]; rgba[i * 4 + 2] = rgba[i * 4]; rgba[i * 4 + 3] = 255; }
            }
            return rgba;
        }

        // unkomprimierte Formate
        for (int i = 0; i < w * h; i++)
        {
            // Source pixels are packed with no row padding, starting at the level's offset in the
            // full buffer.
            int p = offset + i * PixelBytes(t.Format);
            switch (t.Format)
            {
                // These formats store blue first in memory, so bytes 2 and 0 are swapped to
                // produce RGBA.
                case TextureFormat.D3DFMT_A8R8G8B8:
                    rgba[i * 4] = full[p + 2]; rgba[i * 4 + 1] = full[p + 1]; rgba[i * 4 + 2] = full[p]; rgba[i * 4 + 3] = full[p + 3];
                    break;
                case TextureFormat.D3DFMT_X8R8G8B8:
                    rgba[i * 4] = full[p + 2]; rgba[i * 4 + 1] = full[p + 1]; rgba[i * 4 + 2] = full[p]; rgba[i * 4 + 3] = 255;
                    break;
                case TextureFormat.D3DFMT_A8B8G8R8:
                    rgba[i * 4] = full[p]; rgba[i * 4 + 1] = full[p + 1]; rgba[i * 4 + 2] = full[p + 2]; rgba[i * 4 + 3] = full[p + 3];
                    break;
                case TextureFormat.D3DFMT_A1R5G5B5:
                    // Reads a little-endian 16-bit value: five bits each for red, green and blue,
                    // plus a top alpha bit. Each 5-bit channel is scaled so 31 becomes 255. For
                    // example, 0x7C00 gives red 255, green and blue 0, and alpha 0.
                    int v = full[p] | (full[p + 1] << 8);
                    rgba[i * 4] = (byte)(((v >> 10) & 31) * 255 / 31);
                    rgba[i * 4 + 1] = (byte)(((v >> 5) & 31) * 255 / 31);
                    rgba[i * 4 + 2] = (byte)((v & 31) * 255 / 31);
                    rgba[i * 4 + 3] = (byte)((v & 0x8000) != 0 ? 255 : 0);
                    break;
                case TextureFormat.D3DFMT_A8:
                    rgba[i * 4] = 255; rgba[i * 4 + 1] = 255; rgba[i * 4 + 2] = 255; rgba[i * 4 + 3] = full[p];
                    break;
                case TextureFormat.D3DFMT_L8:
                    rgba[i * 4] = full[p]; rgba[i * 4 + 1] = full[p]; rgba[i * 4 + 2] = full[p]; rgba[i * 4 + 3] = 255;
                    break;
                default:
                    throw new VtException("Format " + FormatName(t.Format) + " wird nicht unterstützt.");
            }
        }
        return rgba;
    }

    /// <summary>
    /// Alpha values of 250 or more count as opaque, so near-opaque noise from block compression
    /// does not report transparency. An empty array returns false.
    /// </summary>
    public static bool HasAlpha(byte[] rgba)
    {
        for (int i = 3; i < rgba.Length; i += 4)
            if (rgba[i] < 250) return true;
        return false;
    }

    // ---------------------------------------------------------------------
    // Encoder – Mip-Kette + Blockkompression
    // ---------------------------------------------------------------------
    private static byte[] Half(byte[] src, int w, int h, out int nw, out int nh)
    {
        // Each side halves but never drops below 1. Clamping the source coordinates with Math.Min
        // makes an odd last row or column reuse its own pixel instead of reading past the edge.
        nw = Math.Max(1, w / 2); nh = Math.Max(1, h / 2);
        byte[] dst = new byte[nw * nh * 4];
        for (int y = 0; y < nh; y++)
        {
            int sy0 = Math.Min(h - 1, y * 2), sy1 = Math.Min(h - 1, y * 2 + 1);
            for (int x = 0; x < nw; x++)
            {
                int sx0 = Math.Min(w - 1, x * 2), sx1 = Math.Min(w - 1, x * 2 + 1);
                int o00 = (sy0 * w + sx0) * 4, o01 = (sy0 * w + sx1) * 4;
                int o10 = (sy1 * w + sx0) * 4, o11 = (sy1 * w + sx1) * 4;
                // alphagewichtete Mittelung, damit farbige Pixel unter transparenten nicht verloren gehen
                int wsum = src[o00 + 3] + src[o01 + 3] + src[o10 + 3] + src[o11 + 3];
                int o = (y * nw + x) * 4;
                for (int ch = 0; ch < 3; ch++)
                {
                    // Colours are weighted by their alpha so that fully transparent neighbours do
                    // not pull colour toward their often black RGB. For example, two opaque red
                    // pixels next to two transparent black ones average to red 255 with alpha (510
                    // + 2) / 4 = 128. The plain average applies only when all four pixels have
                    // alpha 0.
                    if (wsum > 0)
                    {
                        int v = src[o00 + ch] * src[o00 + 3] + src[o01 + ch] * src[o01 + 3]
                              + src[o10 + ch] * src[o10 + 3] + src[o11 + ch] * src[o11 + 3];
                        dst[o + ch] = (byte)((v + wsum / 2) / wsum);
                    }
                    else
                    {
                        dst[o + ch] = (byte)((src[o00 + ch] + src[o01 + ch] + src[o10 + ch] + src[o11 + ch] + 2) / 4);
                    }
                }
                dst[o + 3] = (byte)((wsum + 2) / 4);
            }
        }
        return dst;
    }

    /// <summary>Baut eine Mip-Kette aus einem RGBA32-Bild und liefert die Level als RGBA32.</summary>
    public static List<(byte[] rgba, int w, int h)> MipChain(byte[] rgba, int w, int h, int levels)
    {
        // Level 0 is the caller's array itself, not a copy. Each further level is halved from the
        // one before it, so errors from halving build up along the chain.
        var chain = new List<(byte[], int, int)> { (rgba, w, h) };
        byte[] cur = rgba; int cw = w, ch = h;
        for (int l = 1; l < levels; l++)
        {
            cur = Half(cur, cw, ch, out cw, out ch);
            chain.Add((cur, cw, ch));
        }
        return chain;
    }

    /// <summary>Kodiert eine einzelne Ebene in ihr natives Format.</summary>
    public static byte[] EncodeLevel(byte[] rgba, int w, int h, TextureFormat f)
    {
        // The constructor's format is replaced by the mapped one before encoding; mip generation
        // is disabled because MipChain already provides every level. Only the first array returned
        // is used.
        if (IsBlock(f))
        {
            var enc = new BcEncoder(CompressionFormat.Bc1);
            enc.OutputOptions.GenerateMipMaps = false;
            enc.OutputOptions.Quality = f == TextureFormat.D3DFMT_BC7
                ? CompressionQuality.Fast : CompressionQuality.Balanced;
            enc.OutputOptions.Format = Bcn(f);
            return enc.EncodeToRawBytes(rgba, w, h, PixelFormat.Rgba32)[0];
        }

        int pb = PixelBytes(f);
        byte[] outp = new byte[w * h * pb];
        for (int i = 0; i < w * h; i++)
        {
            byte r = rgba[i * 4], g = rgba[i * 4 + 1], b = rgba[i * 4 + 2], a = rgba[i * 4 + 3];
            int p = i * pb;
            switch (f)
            {
                case TextureFormat.D3DFMT_A8R8G8B8: outp[p] = b; outp[p + 1] = g; outp[p + 2] = r; outp[p + 3] = a; break;
                case TextureFormat.D3DFMT_X8R8G8B8: outp[p] = b; outp[p + 1] = g; outp[p + 2] = r; outp[p + 3] = 255; break;
                case TextureFormat.D3DFMT_A8B8G8R8: outp[p] = r; outp[p + 1] = g; outp[p + 2] = b; outp[p + 3] = a; break;
                // Integer luma weights add up to 256, so the shift by 8 keeps white at 255.
                case TextureFormat.D3DFMT_L8: outp[p] = (byte)((r * 77 + g * 151 + b * 28) >> 8); break;
                case TextureFormat.D3DFMT_A8: outp[p] = a; break;
                default: throw new VtException("In das Format " + FormatName(f) + " kann nicht geschrieben werden.");
            }
        }
        return outp;
    }

    /// <summary>In welches Format die übergebenen Pixel tatsächlich geschrieben werden.</summary>
    public static TextureFormat WritableFormat(TextureFormat f)
    {
        // A1R5G5B5 wird nicht geschrieben – in A8R8G8B8 umwandeln
        if (f == TextureFormat.D3DFMT_A1R5G5B5) return TextureFormat.D3DFMT_A8R8G8B8;
        return f;
    }

    /// <summary>Vollständige Textur aus einem RGBA32-Bild erzeugen (inkl. Mip-Kette).</summary>
    public static void Fill(Texture t, byte[] rgba, int w, int h, TextureFormat f, bool mips)
    {
        // A1R5G5B5 input is first redirected to A8R8G8B8, which EncodeLevel can write.
        f = WritableFormat(f);
        // Block formats need whole 4×4 blocks at the top level. The 16384 limit keeps the sizes
        // within the ushort fields they are stored in.
        if (IsBlock(f) && (w % 4 != 0 || h % 4 != 0))
            throw new VtException($"Breite und Höhe müssen für {FormatName(f)} durch 4 teilbar sein (Bild: {w}×{h}).");
        if (w > 16384 || h > 16384)
            throw new VtException("Die Textur ist zu groß (maximal 16384 Pixel).");

        int levels = mips ? ChainLength(w, h) : 1;
        var chain = MipChain(rgba, w, h, levels);

        using var ms = new System.IO.MemoryStream();
        foreach (var (l, lw, lh) in chain)
        {
            byte[] data = EncodeLevel(l, lw, lh, f);
            // Each encoded level must match LevelSize exactly, because readers such as LevelOffset
            // and Decode find levels only by adding up those sizes.
            int expected = LevelSize(f, lw, lh);
            if (data.Length != expected)
                throw new VtException("Kodierung lieferte eine unerwartete Datengröße.");
            ms.Write(data);
        }

        // Header fields are set only after every level encoded without error, so a failed Fill
        // leaves the texture unchanged.
        t.Width = (ushort)w; t.Height = (ushort)h; t.Depth = 1;
        t.Levels = (byte)levels; t.Format = f;
        t.Stride = (ushort)Stride(f, w, h);
        t.Data = new TextureData { FullData = ms.ToArray() };
    }

    public static Texture Create(string name, byte[] rgba, int w, int h,
                                 TextureFormat f, bool mips, TextureUsage usage)
    {
        // The name hash is computed from the lowercased name; the other fields get fixed initial
        // values before Fill sets the dimensions, format and data.
        var t = new Texture
        {
            Name = name,
            NameHash = JenkHash.GenHash(name.ToLowerInvariant()),
            Unknown_32h = 128,
            Usage = usage,
            UsageFlags = TextureUsageFlags.UNK24,
        };
        Fill(t, rgba, w, h, f, mips);
        return t;
    }

    // ---------------------------------------------------------------------
    // Import aus DDS
    // ---------------------------------------------------------------------

    /// <summary>
    /// Lädt eine DDS-Datei. Nur vollständig vorhandene Mip-Ebenen werden übernommen.
    /// </summary>
    public static Texture FromDds(byte[] dds)
    {
        Texture t;
        try { t = DDSIO.GetTexture(dds); }
        catch (Exception ex) { throw new VtException("DDS-Datei konnte nicht gelesen werden (" + ex.Message + ")."); }
        if (t == null) throw new VtException("DDS-Datei konnte nicht gelesen werden.");
        if (t.Depth > 1) throw new VtException("Volumen- und Cube-Texturen werden nicht unterstützt.");
        if (PixelBytes(t.Format) == 0 && !IsBlock(t.Format))
            throw new VtException($"DDS-Format {t.Format} wird nicht unterstützt.");

        int total = t.Data.FullData.Length;
        int need = 0, levels = 0;
        int w = t.Width, h = t.Height;
        // Counts leading levels while their running total still fits in the file's data. For
        // example, DXT1 8×8 claiming four levels with 40 bytes keeps 32 + 8 and drops the rest,
        // giving 2 levels.
        for (int m = 0; m < Math.Max(1, (int)t.Levels); m++)
        {
            int sz = LevelSize(t.Format, w, h);
            if (need + sz > total) break;
            need += sz; levels++;
            w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
        }
        if (levels == 0) throw new VtException("DDS-Datei ist unvollständig.");
        // Trailing bytes beyond the last complete level are cut off, so that the data length
        // equals the sum of the kept levels.
        if (need < total)
        {
            byte[] trimmed = new byte[need];
            Buffer.BlockCopy(t.Data.FullData, 0, trimmed, 0, need);
            t.Data.FullData = trimmed;
        }
        t.Levels = (byte)levels;
        t.Stride = (ushort)Stride(t.Format, t.Width, t.Height);
        return t;
    }
}
