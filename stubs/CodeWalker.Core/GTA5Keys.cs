// Stand-in for CodeWalker's GTA5Keys, RpfManager and JenkHash: key file, gen9 switch and name hashing.
using System;
using System.IO;

namespace CodeWalker.GameFiles
{
    public static class GTA5Keys
    {
        public static byte[] PC_AES_KEY;

        public static void LoadFromPath(string path = ".", string key = null)
        {
            string file = Path.Combine(path ?? ".", "gtav_aes_key.dat");
            if (!File.Exists(file)) throw new FileNotFoundException("Key file gtav_aes_key.dat not found in " + path, file);
            byte[] data = File.ReadAllBytes(file);
            if (data.Length != 32) throw new InvalidDataException("gtav_aes_key.dat must hold a 32-byte key");
            PC_AES_KEY = data;
        }
    }

    public static class RpfManager
    {
        public static bool IsGen9;
    }

    public static class JenkHash
    {
        public static uint GenHash(string text)
        {
            uint h = 0;
            // This stub lowercases the text before hashing; CodeWalker's GenHash hashes it as
            // given.
            foreach (char c in (text ?? "").ToLowerInvariant())
            {
                h += (byte)c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return h;
        }
    }
}
