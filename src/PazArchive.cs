// scr.paz 的明文布局（小端）：
//   uint32 条目数
//   每个条目：文件名（Shift-JIS，以一个 0 字节结尾）、数据偏移（从文件头算起）、数据长度，各 uint32
//   之后按条目顺序存放各条目的数据
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace HanaEditor {
    /// <summary>
    /// Dictionary lookups in PazArchive use this object's identity, because it overrides neither
    /// Equals nor GetHashCode. ReadEntry therefore only finds data for the very instances held in
    /// Entries.
    /// </summary>
    internal sealed class PazEntry {
        public readonly string NameStr;
        internal PazEntry(string name) { NameStr = name; }
    }

    internal sealed class PazArchive {
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);

        public readonly List<PazEntry> Entries = new List<PazEntry>();
        private readonly Dictionary<PazEntry, byte[]> _data = new Dictionary<PazEntry, byte[]>();

        private PazArchive() { }

        /// <summary>
        /// Reads the whole file into memory, then walks the header and copies each entry's slice
        /// out of that buffer. Entries keep header order, and the returned data is independent of
        /// the file.
        /// </summary>
        public static PazArchive Load(string path) {
            byte[] raw = File.ReadAllBytes(path);
            var paz = new PazArchive();
            using (var r = new BinaryReader(new MemoryStream(raw))) {
                uint n = r.ReadUInt32();
                for (uint i = 0; i < n; i++) {
                    var name = new MemoryStream();
                    for (byte b = r.ReadByte(); b != 0; b = r.ReadByte()) name.WriteByte(b);
                    var e = new PazEntry(Sjis.GetString(name.ToArray()));
                    uint off = r.ReadUInt32();
                    byte[] data = new byte[r.ReadUInt32()];
                    // Offset and length come straight from the header; a slice reaching past the
                    // end of the buffer makes Array.Copy throw.
                    Array.Copy(raw, off, data, 0, data.Length);
                    paz.Entries.Add(e);
                    paz._data[e] = data;
                }
            }
            return paz;
        }

        public byte[] ReadEntry(PazEntry e) { return _data[e]; }

        // 条目顺序不变；repl 里有的（按包内文件名）换成新内容，其余原样保留，偏移和长度重算
        public byte[] Rebuild(Dictionary<string, byte[]> repl) {
            var names = new List<byte[]>();
            var datas = new List<byte[]>();
            uint off = 4;      // 先累计头部长度，写头部时再作为各条目数据的偏移
            foreach (PazEntry e in Entries) {
                byte[] d;
                // Replacements match by exact entry name; keys in repl that name no entry are
                // ignored.
                if (!repl.TryGetValue(e.NameStr, out d)) d = _data[e];
                byte[] name = Sjis.GetBytes(e.NameStr);
                names.Add(name);
                datas.Add(d);
                // Each header record is the name, its zero terminator and two uint32 fields, so
                // its size is the name length plus 9. For names a01.sc, a02.sc and sys.inc, the
                // data starts at 4 + 15 + 15 + 16 = 50.
                off += (uint)name.Length + 9;
            }
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms)) {
                w.Write((uint)Entries.Count);
                for (int i = 0; i < names.Count; i++) {
                    w.Write(names[i]);
                    w.Write((byte)0);
                    // off starts past the whole header and advances by each length, giving the
                    // contiguous layout that the data loop below writes in the same order.
                    w.Write(off);
                    w.Write((uint)datas[i].Length);
                    off += (uint)datas[i].Length;
                }
                foreach (byte[] d in datas) w.Write(d);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
