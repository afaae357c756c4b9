// Stand-in for CodeWalker's RPF7 archive classes: OPEN archives only, read, nested, created and rewritten.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CodeWalker.GameFiles
{
    public enum RpfEncryption : uint
    {
        NONE = 0,
        OPEN = 0x4E45504F,
        AES = 0x0FFFFFF9,
        NG = 0x0FEFFFFF,
    }

    public abstract class RpfEntry
    {
        public RpfFile File;
        public RpfDirectoryEntry Parent;
        public string Name = "";
        public string NameLower = "";
        public uint NameHash;
        public uint ShortNameHash;
        public string Path = "";

        public override string ToString() => Path;
    }

    public class RpfDirectoryEntry : RpfEntry
    {
        public List<RpfDirectoryEntry> Directories = new List<RpfDirectoryEntry>();
        public List<RpfFileEntry> Files = new List<RpfFileEntry>();
    }

    public abstract class RpfFileEntry : RpfEntry
    {
        public uint FileOffset;
        public uint FileSize;
        internal byte[] Pending;

        internal abstract int StoredLength { get; }
    }

    public class RpfBinaryFileEntry : RpfFileEntry
    {
        public uint FileUncompressedSize;
        public uint EncryptionType;

        internal override int StoredLength => (int)FileUncompressedSize;
    }

    public class RpfResourceFileEntry : RpfFileEntry
    {
        public int Version;
        public uint SystemFlags;
        public uint GraphicsFlags;

        internal override int StoredLength => (int)FileSize;
    }

    public class RpfFile
    {
        const uint Magic = 0x52504637;
        internal const uint ResourceMagic = 0x37435352;
        const uint DirectoryMarker = 0x7FFFFF00;
        const int Block = 512;

        public string Name;
        public string NameLower;
        public string Path;
        public string FilePath;
        public long StartPos;
        public long FileSize;
        public RpfEncryption Encryption = RpfEncryption.OPEN;
        public RpfFile Parent;
        public RpfBinaryFileEntry ParentFileEntry;
        public RpfDirectoryEntry Root;
        public List<RpfEntry> AllEntries;
        public List<RpfFile> Children;
        public Exception LastException;

        public RpfFile(string fpath, string relpath)
        {
            FilePath = fpath;
            Name = System.IO.Path.GetFileName(fpath);
            NameLower = Name.ToLowerInvariant();
            Path = relpath.ToLowerInvariant();
            if (System.IO.File.Exists(fpath)) FileSize = new FileInfo(fpath).Length;
        }

        RpfFile(RpfFile parent, RpfBinaryFileEntry entry)
        {
            Parent = parent;
            ParentFileEntry = entry;
            FilePath = parent.FilePath;
            Name = entry.Name;
            NameLower = entry.NameLower;
            Path = entry.Path;
            StartPos = parent.StartPos + (long)entry.FileOffset * Block;
            FileSize = entry.FileUncompressedSize;
        }

        string RootPath => Parent == null ? NameLower : ParentFileEntry.Path;

        public void ScanStructure(Action<string> updateStatus, Action<string> errorLog)
        {
            try
            {
                updateStatus?.Invoke("Scanning " + Path + "...");
                Scan();
            }
            catch (Exception ex)
            {
                LastException = ex;
                errorLog?.Invoke(Path + ": " + ex.Message);
            }
        }

        void Scan()
        {
            using (var fs = System.IO.File.OpenRead(FilePath))
            {
                fs.Position = StartPos;
                var br = new BinaryReader(fs);
                if (FileSize < 16 || br.ReadUInt32() != Magic) throw new InvalidDataException(Name + " is not an RPF7 archive");
                uint count = br.ReadUInt32();
                uint namesLength = br.ReadUInt32();
                Encryption = (RpfEncryption)br.ReadUInt32();
                if (Encryption != RpfEncryption.OPEN)
                    throw new NotSupportedException(Name + " is encrypted (" + Encryption + "); only OPEN archives can be read");
                if (count == 0 || 16 + count * 16L + namesLength > FileSize) throw new InvalidDataException(Name + " has a damaged header");
                byte[] entries = br.ReadBytes((int)count * 16);
                byte[] names = br.ReadBytes((int)namesLength);

                var list = new RpfEntry[count];
                var ranges = new Dictionary<RpfDirectoryEntry, (uint Index, uint Count)>();
                for (int i = 0; i < count; i++)
                {
                    int o = i * 16;
                    uint second = BitConverter.ToUInt32(entries, o + 4);
                    if (second == DirectoryMarker)
                    {
                        var d = new RpfDirectoryEntry { Name = ReadName(names, BitConverter.ToUInt32(entries, o)) };
                        ranges[d] = (BitConverter.ToUInt32(entries, o + 8), BitConverter.ToUInt32(entries, o + 12));
                        list[i] = d;
                        continue;
                    }
                    ulong packed = BitConverter.ToUInt64(entries, o);
                    uint offset = (uint)(packed >> 40) & 0x7FFFFF;
                    RpfFileEntry f;
                    if ((packed >> 63) != 0)
                        f = new RpfResourceFileEntry { SystemFlags = BitConverter.ToUInt32(entries, o + 8), GraphicsFlags = BitConverter.ToUInt32(entries, o + 12) };
                    else
                        f = new RpfBinaryFileEntry { FileUncompressedSize = BitConverter.ToUInt32(entries, o + 8), EncryptionType = BitConverter.ToUInt32(entries, o + 12) };
                    f.Name = ReadName(names, (uint)(packed & 0xFFFF));
                    f.FileSize = (uint)(packed >> 16) & 0xFFFFFF;
                    f.FileOffset = offset;
                    list[i] = f;
                }

                Root = list[0] as RpfDirectoryEntry ?? throw new InvalidDataException(Name + " has no root directory");
                AllEntries = new List<RpfEntry>();
                Children = new List<RpfFile>();
                Root.Name = "";
                Link(Root, null, RootPath);
                var queue = new Queue<RpfDirectoryEntry>();
                queue.Enqueue(Root);
                while (queue.Count > 0)
                {
                    var dir = queue.Dequeue();
                    var (index, n) = ranges[dir];
                    if (index + n > count) throw new InvalidDataException(Name + " has a damaged directory " + dir.Path);
                    for (uint i = index; i < index + n; i++)
                    {
                        var e = list[i];
                        Link(e, dir, dir.Path + "\\" + e.Name.ToLowerInvariant());
                        if (e is RpfDirectoryEntry sub) { dir.Directories.Add(sub); queue.Enqueue(sub); }
                        else dir.Files.Add((RpfFileEntry)e);
                    }
                }
                foreach (var e in AllEntries.OfType<RpfBinaryFileEntry>().Where(e => e.NameLower.EndsWith(".rpf")).ToList())
                    ScanChild(e);
            }
        }

        void Link(RpfEntry e, RpfDirectoryEntry parent, string path)
        {
            e.File = this;
            e.Parent = parent;
            e.NameLower = e.Name.ToLowerInvariant();
            e.NameHash = JenkHash.GenHash(e.NameLower);
            e.ShortNameHash = JenkHash.GenHash(System.IO.Path.GetFileNameWithoutExtension(e.NameLower));
            e.Path = path;
            AllEntries.Add(e);
        }

        void ScanChild(RpfBinaryFileEntry e)
        {
            Children.RemoveAll(c => c.ParentFileEntry == e);
            var child = new RpfFile(this, e);
            child.ScanStructure(null, null);
            if (child.LastException == null) Children.Add(child);
        }

        static string ReadName(byte[] names, uint offset)
        {
            int end = (int)offset;
            while (end < names.Length && names[end] != 0) end++;
            return System.Text.Encoding.UTF8.GetString(names, (int)offset, end - (int)offset);
        }

        public byte[] ExtractFile(RpfFileEntry entry)
        {
            if (entry.Pending != null) return (byte[])entry.Pending.Clone();
            var owner = entry.File ?? this;
            using (var fs = System.IO.File.OpenRead(owner.FilePath))
            {
                fs.Position = owner.StartPos + (long)entry.FileOffset * Block;
                var data = new byte[entry.StoredLength];
                int read = 0;
                while (read < data.Length)
                {
                    int n = fs.Read(data, read, data.Length - read);
                    if (n <= 0) throw new EndOfStreamException(entry.Path + " is cut short");
                    read += n;
                }
                return data;
            }
        }

        public static RpfFile CreateNew(string gtafolder, string relpath, RpfEncryption encryption = RpfEncryption.OPEN)
        {
            string fpath = System.IO.Path.Combine(gtafolder, relpath);
            var file = new RpfFile(fpath, relpath) { Encryption = encryption, AllEntries = new List<RpfEntry>(), Children = new List<RpfFile>() };
            file.Root = new RpfDirectoryEntry();
            file.Link(file.Root, null, file.RootPath);
            file.Write();
            return file;
        }

        public static RpfDirectoryEntry CreateDirectory(RpfDirectoryEntry dir, string name)
        {
            var file = dir.File;
            var existing = dir.Directories.FirstOrDefault(d => d.NameLower == name.ToLowerInvariant());
            if (existing != null) return existing;
            var sub = new RpfDirectoryEntry { Name = name };
            file.Link(sub, dir, dir.Path + "\\" + name.ToLowerInvariant());
            dir.Directories.Add(sub);
            file.Write();
            return sub;
        }

        public static RpfFileEntry CreateFile(RpfDirectoryEntry dir, string name, byte[] data, bool overwrite = true)
        {
            var file = dir.File;
            string lower = name.ToLowerInvariant();
            var old = dir.Files.FirstOrDefault(f => f.NameLower == lower);
            if (old != null)
            {
                if (!overwrite) throw new IOException("File " + old.Path + " already exists");
                dir.Files.Remove(old);
                file.AllEntries.Remove(old);
                file.Children.RemoveAll(c => c.ParentFileEntry == old);
            }
            RpfFileEntry entry;
            if (data.Length >= 16 && BitConverter.ToUInt32(data, 0) == ResourceMagic)
            {
                var copy = data;
                entry = CreateResourceFileEntry(ref copy, 0);
                entry.FileSize = (uint)data.Length;
            }
            else
            {
                entry = new RpfBinaryFileEntry { FileUncompressedSize = (uint)data.Length };
            }
            entry.Name = name;
            entry.Pending = (byte[])data.Clone();
            file.Link(entry, dir, dir.Path + "\\" + lower);
            dir.Files.Add(entry);
            file.Write();
            if (entry is RpfBinaryFileEntry bin && lower.EndsWith(".rpf")) file.ScanChild(bin);
            return entry;
        }

        /// <summary>Whether the archive and its parents (and with recursive, its children) are OPEN and so can be written.</summary>
        public static bool EnsureValidEncryption(RpfFile file, Func<RpfFile, bool> confirm, bool recursive)
        {
            // This stub ignores confirm and converts nothing, so any non-OPEN archive in the chain
            // gives false. CodeWalker asks confirm and, if it agrees, switches the archive to
            // OPEN.
            for (var f = file; f != null; f = f.Parent)
                if (f.Encryption != RpfEncryption.OPEN) return false;
            return !recursive || file.Children == null || file.Children.All(c => EnsureValidEncryption(c, confirm, true));
        }

        public static RpfResourceFileEntry CreateResourceFileEntry(ref byte[] data, uint ver)
        {
            var e = new RpfResourceFileEntry();
            if (data.Length >= 16 && BitConverter.ToUInt32(data, 0) == ResourceMagic)
            {
                e.Version = BitConverter.ToInt32(data, 4);
                e.SystemFlags = BitConverter.ToUInt32(data, 8);
                e.GraphicsFlags = BitConverter.ToUInt32(data, 12);
                e.FileSize = (uint)data.Length;
                byte[] body = new byte[data.Length - 16];
                Buffer.BlockCopy(data, 16, body, 0, body.Length);
                data = body;
            }
            else
            {
                e.Version = (int)ver;
                e.FileSize = (uint)data.Length;
            }
            return e;
        }

        public static void LoadResourceFile<T>(T file, byte[] data, uint ver) where T : GameFile
        {
            var entry = CreateResourceFileEntry(ref data, ver);
            file.Load(ResourceBuilder.Decompress(data), entry);
        }

        // Lays the archive out again and writes it through its parents down to the file on disk.
        void Write()
        {
            byte[] bytes = Build();
            if (Parent != null)
            {
                ParentFileEntry.Pending = bytes;
                ParentFileEntry.FileUncompressedSize = (uint)bytes.Length;
                FileSize = bytes.Length;
                Parent.Write();
                return;
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath)));
            System.IO.File.WriteAllBytes(FilePath, bytes);
            FileSize = bytes.Length;
            Settle(0);
        }

        void Settle(long start)
        {
            StartPos = start;
            foreach (var f in AllEntries.OfType<RpfFileEntry>()) f.Pending = null;
            foreach (var c in Children) c.Settle(start + (long)c.ParentFileEntry.FileOffset * Block);
        }

        byte[] Build()
        {
            var order = new List<RpfEntry> { Root };
            var ranges = new Dictionary<RpfDirectoryEntry, (int Index, int Count)>();
            for (int i = 0; i < order.Count; i++)
            {
                if (!(order[i] is RpfDirectoryEntry dir)) continue;
                var kids = dir.Directories.Cast<RpfEntry>().Concat(dir.Files).OrderBy(e => e.NameLower, StringComparer.Ordinal).ToList();
                ranges[dir] = (order.Count, kids.Count);
                order.AddRange(kids);
            }

            var names = new MemoryStream();
            var nameOffsets = new Dictionary<string, uint>();
            foreach (var e in order)
            {
                if (nameOffsets.ContainsKey(e.Name)) continue;
                nameOffsets[e.Name] = (uint)names.Length;
                var b = System.Text.Encoding.UTF8.GetBytes(e.Name);
                names.Write(b, 0, b.Length);
                names.WriteByte(0);
            }
            while (names.Length % 16 != 0) names.WriteByte(0);

            var datas = order.OfType<RpfFileEntry>().ToDictionary(f => f, f => ExtractFile(f));
            long headerLength = 16 + order.Count * 16L + names.Length;
            long position = (headerLength + Block - 1) / Block * Block;
            foreach (var f in order.OfType<RpfFileEntry>())
            {
                f.FileOffset = (uint)(position / Block);
                position += (datas[f].Length + Block - 1) / Block * Block;
            }

            var output = new MemoryStream();
            var bw = new BinaryWriter(output);
            bw.Write(Magic);
            bw.Write(order.Count);
            bw.Write((uint)names.Length);
            bw.Write((uint)Encryption);
            foreach (var e in order)
            {
                uint nameOffset = nameOffsets[e.Name];
                if (e is RpfDirectoryEntry d)
                {
                    bw.Write(nameOffset);
                    bw.Write(DirectoryMarker);
                    bw.Write((uint)ranges[d].Index);
                    bw.Write((uint)ranges[d].Count);
                }
                else if (e is RpfResourceFileEntry r)
                {
                    r.FileSize = (uint)datas[r].Length;
                    bw.Write(nameOffset | (ulong)r.FileSize << 16 | (ulong)(r.FileOffset | 0x800000) << 40);
                    bw.Write(r.SystemFlags);
                    bw.Write(r.GraphicsFlags);
                }
                else
                {
                    var f = (RpfBinaryFileEntry)e;
                    f.FileUncompressedSize = (uint)datas[f].Length;
                    bw.Write(nameOffset | (ulong)f.FileOffset << 40);
                    bw.Write(f.FileUncompressedSize);
                    bw.Write(f.EncryptionType);
                }
            }
            names.WriteTo(output);
            foreach (var f in order.OfType<RpfFileEntry>())
            {
                output.Position = (long)f.FileOffset * Block;
                output.Write(datas[f], 0, datas[f].Length);
            }
            output.SetLength((output.Length + Block - 1) / Block * Block);
            return output.ToArray();
        }
    }
}
