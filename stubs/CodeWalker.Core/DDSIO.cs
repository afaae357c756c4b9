// Stand-in for CodeWalker's DDSIO: real DDS files for the texture formats the suite uses.
using System;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        const uint FourCC = 0x4, Rgb = 0x40, AlphaPixels = 0x1, Alpha = 0x2, Luminance = 0x20000;
        const uint DX10 = 0x30315844;
        const int Bc7Unorm = 98, Bc7Srgb = 99;

        // Pixel format of each plain format: flags, bit count, R, G, B, A masks.
        static readonly (TextureFormat Format, uint Flags, uint Bits, uint R, uint G, uint B, uint A)[] Plain =
        {
            (TextureFormat.D3DFMT_A8R8G8B8, Rgb | AlphaPixels, 32, 0xFF0000, 0xFF00, 0xFF, 0xFF000000),
            (TextureFormat.D3DFMT_X8R8G8B8, Rgb, 32, 0xFF0000, 0xFF00, 0xFF, 0),
            (TextureFormat.D3DFMT_A8B8G8R8, Rgb | AlphaPixels, 32, 0xFF, 0xFF00, 0xFF0000, 0xFF000000),
            (TextureFormat.D3DFMT_A1R5G5B5, Rgb | AlphaPixels, 16, 0x7C00, 0x3E0, 0x1F, 0x8000),
            (TextureFormat.D3DFMT_A8, Alpha, 8, 0, 0, 0, 0xFF),
            (TextureFormat.D3DFMT_L8, Luminance, 8, 0xFF, 0, 0, 0),
        };

        /// <summary>
        /// Any format missing from this table counts as a block format, so its pitch uses 4x4
        /// blocks. CodeWalker's DDSIO instead maps each texture format to its own DXGI format.
        /// </summary>
        static bool IsBlock(TextureFormat f) => !Plain.Any(p => p.Format == f);

        internal static int RowPitch(TextureFormat f, int w)
        {
            if (IsBlock(f)) return Math.Max(1, (w + 3) / 4) * (f == TextureFormat.D3DFMT_DXT1 || f == TextureFormat.D3DFMT_ATI1 ? 8 : 16);
            return w * (int)Plain.First(p => p.Format == f).Bits / 8;
        }

        public static byte[] GetDDSFile(Texture t)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bool block = IsBlock(t.Format);
            bw.Write(0x20534444u);                                            // "DDS "
            bw.Write(124u);
            bw.Write(0x1u | 0x2u | 0x4u | 0x1000u | 0x20000u | (block ? 0x80000u : 0x8u));
            bw.Write((uint)t.Height);
            bw.Write((uint)t.Width);
            bw.Write((uint)(block ? RowPitch(t.Format, t.Width) * Math.Max(1, (t.Height + 3) / 4) : RowPitch(t.Format, t.Width)));
            bw.Write(0u);
            bw.Write((uint)Math.Max((byte)1, t.Levels));
            for (int i = 0; i < 11; i++) bw.Write(0u);
            bw.Write(32u);
            if (block)
            {
                bw.Write(FourCC);
                bw.Write(t.Format == TextureFormat.D3DFMT_BC7 ? DX10 : (uint)t.Format);
                for (int i = 0; i < 5; i++) bw.Write(0u);
            }
            else
            {
                var p = Plain.First(x => x.Format == t.Format);
                bw.Write(p.Flags); bw.Write(0u); bw.Write(p.Bits); bw.Write(p.R); bw.Write(p.G); bw.Write(p.B); bw.Write(p.A);
            }
            bw.Write(0x1000u | (t.Levels > 1 ? 0x400008u : 0u));
            for (int i = 0; i < 4; i++) bw.Write(0u);
            if (t.Format == TextureFormat.D3DFMT_BC7)
            {
                bw.Write(Bc7Unorm); bw.Write(3u); bw.Write(0u); bw.Write(1u); bw.Write(0u);
            }
            var data = t.Data?.FullData ?? new byte[0];
            bw.Write(data);
            return ms.ToArray();
        }

        public static Texture GetTexture(byte[] ddsfile)
        {
            var br = new BinaryReader(new MemoryStream(ddsfile));
            if (ddsfile.Length < 128 || br.ReadUInt32() != 0x20534444u) throw new InvalidDataException("Not a DDS file");
            br.ReadUInt32();
            uint flags = br.ReadUInt32();
            uint height = br.ReadUInt32(), width = br.ReadUInt32();
            br.ReadUInt32();
            uint depth = br.ReadUInt32(), mips = br.ReadUInt32();
            br.BaseStream.Position = 76 + 4;
            uint pfFlags = br.ReadUInt32(), fourcc = br.ReadUInt32(), bits = br.ReadUInt32();
            uint r = br.ReadUInt32(), g = br.ReadUInt32(), b = br.ReadUInt32(), a = br.ReadUInt32();
            br.BaseStream.Position = 128;
            TextureFormat format;
            if ((pfFlags & FourCC) != 0)
            {
                if (fourcc == DX10)
                {
                    int dxgi = br.ReadInt32();
                    br.BaseStream.Position = 148;
                    // This stub accepts only BC7 behind a DX10 header. CodeWalker's DDSIO also
                    // reads other DXGI formats.
                    if (dxgi != Bc7Unorm && dxgi != Bc7Srgb) throw new NotSupportedException("Unsupported DXGI format " + dxgi);
                    format = TextureFormat.D3DFMT_BC7;
                }
                else if (fourcc == 0x55344342) format = TextureFormat.D3DFMT_ATI1;    // BC4U
                else if (fourcc == 0x55354342) format = TextureFormat.D3DFMT_ATI2;    // BC5U
                else if (Enum.IsDefined(typeof(TextureFormat), fourcc) && IsBlock((TextureFormat)fourcc)) format = (TextureFormat)fourcc;
                else throw new NotSupportedException("Unsupported DDS format " + fourcc.ToString("X8"));
            }
            else
            {
                var match = Plain.Where(p => p.Bits == bits && p.R == r && p.G == g && p.B == b && (p.A == a || (p.Flags & AlphaPixels) == 0 && a == 0)).ToArray();
                if (match.Length == 0) throw new NotSupportedException("Unsupported DDS pixel format");
                format = match[0].Format;
            }
            var data = br.ReadBytes((int)(ddsfile.Length - br.BaseStream.Position));
            return new Texture
            {
                Width = (ushort)width, Height = (ushort)height, Depth = (ushort)((flags & 0x800000) != 0 ? Math.Max(1u, depth) : 1u),
                Levels = (byte)Math.Max(1u, mips), Format = format, Stride = (ushort)RowPitch(format, (int)width),
                Data = new TextureData { FullData = data },
            };
        }
    }
}
