/*
 * Turns an RGBA8 pixel buffer into a complete PNG byte array. Encode filters and zlib-compresses
 * the rows into an in-memory IDAT payload. It then writes the PNG signature and the IHDR, IDAT and
 * IEND chunks through Chunk. Chunk frames each chunk with a big-endian length and a CRC-32 looked
 * up in the table that BuildCrc fills once.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace VtCore;

// Minimal PNG writer: RGBA8, one IDAT chunk, "Up" filter on every row.
internal static class Png
{
    private static readonly uint[] Crc = BuildCrc();

    private static uint[] BuildCrc()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // Standard reflected CRC-32 table for polynomial 0xEDB88320, as PNG chunk checksums
            // require.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>
    /// The checksum covers the type bytes and the data but not the length field; it starts from all
    /// ones and is inverted at the end.
    /// </summary>
    private static uint CrcOf(byte[] type, byte[] data)
    {
        uint c = uint.MaxValue;
        foreach (var x in type) c = Crc[(c ^ x) & 0xFF] ^ (c >> 8);
        foreach (var x in data) c = Crc[(c ^ x) & 0xFF] ^ (c >> 8);
        return c ^ uint.MaxValue;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var t = System.Text.Encoding.ASCII.GetBytes(type);
        // The length counts only the data, e.g. 13 for IHDR and 0 for IEND.
        WriteBE(s, (uint)data.Length);
        s.Write(t);
        s.Write(data);
        WriteBE(s, CrcOf(t, data));
    }

    private static void WriteBE(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    public static byte[] Encode(byte[] rgba, int w, int h, bool fast = true)
    {
        var idat = new MemoryStream();
        // leaveOpen keeps idat readable after the using block disposes the zlib stream, which
        // flushes the last compressed block before idat.ToArray() below.
        using (var z = new ZLibStream(idat, fast ? CompressionLevel.Fastest : CompressionLevel.Optimal, true))
        {
            var row = new byte[w * 4 + 1];
            // prev starts as zeros, as PNG assumes for the row above the first, so the first row's
            // bytes pass through unchanged.
            var prev = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                row[0] = 2;
                int off = y * w * 4;
                for (int i = 0; i < w * 4; i++)
                {
                    byte v = rgba[off + i];
                    // The difference wraps modulo 256, e.g. 10 under a previous 250 stores 16.
                    row[i + 1] = (byte)(v - prev[i]);
                    prev[i] = v;
                }
                z.Write(row, 0, row.Length);
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        ihdr[0] = (byte)(w >> 24); ihdr[1] = (byte)(w >> 16); ihdr[2] = (byte)(w >> 8); ihdr[3] = (byte)w;
        ihdr[4] = (byte)(h >> 24); ihdr[5] = (byte)(h >> 16); ihdr[6] = (byte)(h >> 8); ihdr[7] = (byte)h;
        // Bit depth 8, colour type 6 (RGBA), default compression and filter method, no interlace.
        ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }
}
