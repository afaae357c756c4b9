/*
 * Reads the raw RGBA interchange file into a pixel buffer plus its width and height, and rejects a
 * wrong magic or size with a VtException.
 */
using System;
using System.IO;

namespace VtCore;

// Tiny, dependency-free raw image interchange: magic "VTRGBA1\0", int32 LE
// width, int32 LE height, then width*height RGBA8 bytes.
internal static class RawImage
{
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("VTRGBA1\0");

    public static (byte[] rgba, int w, int h) Read(string path)
    {
        var b = File.ReadAllBytes(path);
        if (b.Length < 16) throw new VtException("Bilddaten sind beschädigt.");
        for (int i = 0; i < 8; i++) if (b[i] != Magic[i]) throw new VtException("Bilddaten haben ein unbekanntes Format.");
        int w = BitConverter.ToInt32(b, 8), h = BitConverter.ToInt32(b, 12);
        // Each side must be 1 to 16384 and the length must match exactly, computed in long, e.g. a
        // 2×3 image needs 16 + 24 = 40 bytes.
        if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || b.Length != 16 + (long)w * h * 4)
            throw new VtException("Bilddaten haben eine ungültige Größe.");
        var rgba = new byte[w * h * 4];
        Buffer.BlockCopy(b, 16, rgba, 0, rgba.Length);
        return (rgba, w, h);
    }
}
