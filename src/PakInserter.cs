/*
 * Rebuilds a pack archive so that each top-level file in a folder either replaces the archive
 * entry with the same bare lowercase file name or is added as a new entry. InsertFolder first
 * scans the entry headers and records where each kept entry's data lies, without loading it. It
 * then writes a fresh archive to a side file ending in ".tmp", copying kept data by offset through
 * WriteEntry and loose files through WriteEntryFromFile, both via CopyBytes. Only after that file
 * is complete is the original deleted and the side file moved into its place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RaltaBex
{
    /// <summary>
    /// Inserts loose files from a folder into a Pack file.
    /// Streams data instead of loading entire PAKs into memory.
    /// </summary>
    internal static class PakInserter
    {
        /// <summary>
        /// Archive header: version, entry count, one more word, then 4 and 16 words, so 4+4+4+16+64
        /// = 92 bytes, which matches what the writer emits before the first entry.
        /// </summary>
        private const int PACK_FILE_HEADER_SIZE = 4+4+4+4*4+16*4; // 92
        private const uint CURRENT_VERSION = 1;
        /// <summary>
        /// The fixed part of each entry header is eight 32-bit words, 8 × 4 = 32 bytes, followed by
        /// the name bytes and one zero byte.
        /// </summary>
        private const int FSFILE_HEADER_FIXED = 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4; // 32

        /// <summary>
        /// Inserts all files from looseFolder into pakPath.
        /// Files in the folder replace existing entries by name.
        /// Returns number of files inserted/replaced, or -1 on error.
        /// </summary>
        public static int InsertFolder(string pakPath, string looseFolder, Action<string> onError = null)
        {
            if (!File.Exists(pakPath))
            {
                onError?.Invoke("PAK not found: " + pakPath);
                return -1;
            }

            if (!Directory.Exists(looseFolder))
                return 0;

            var looseFiles = Directory.GetFiles(looseFolder);
            if (looseFiles.Length == 0)
                return 0;

            // Build lookup: searchname (lowercase filename) -> full path
            var insertMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only top-level files are taken. Two loose files whose names differ only in case map
            // to one key, and the one enumerated later wins.
            foreach (var f in looseFiles)
                insertMap[SearchName(Path.GetFileName(f))] = f;
            // An entry that a loose file replaces keeps the archive's own name, folder and case.
            var replacedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string tmpPath = pakPath + ".tmp";
            try
            {
                // Step 1: Read existing entries (streaming, no data load)
                var existing = new List<ExistingEntry>();
                using (var src = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var br = new BinaryReader(src, System.Text.Encoding.ASCII))
                {
                    br.ReadUInt32(); // version
                    uint count = br.ReadUInt32();
                    // Entries start right after the 92-byte header, whatever the other header
                    // words hold.
                    src.Seek(PACK_FILE_HEADER_SIZE, SeekOrigin.Begin);

                    for (uint i = 0; i < count; i++)
                    {
                        long entryStart = src.Position;
                        uint fullSize    = br.ReadUInt32();
                        uint storedSize  = br.ReadUInt32();
                        uint nameLen     = br.ReadUInt32();
                        uint timestamp   = br.ReadUInt32();
                        uint f1 = br.ReadUInt32();
                        uint f2 = br.ReadUInt32();
                        uint f3 = br.ReadUInt32();
                        uint f4 = br.ReadUInt32();
                        // The name is nameLen ASCII bytes followed by a zero byte that is skipped.
                        // For example, nameLen 5 puts the data at entry start + 32 + 5 + 1 = 38.
                        byte[] nb = br.ReadBytes((int)nameLen);
                        br.ReadByte(); // null
                        string name = System.Text.Encoding.ASCII.GetString(nb);

                        // Record data offset without reading data
                        long dataOffset = src.Position;
                        // Only storedSize is used to step to the next header, so a wrong
                        // storedSize misaligns every later entry.
                        src.Seek(storedSize, SeekOrigin.Current); // skip data

                        // Matching uses only the bare file name, so an archive entry
                        // "data/Map.BIN" is replaced by a loose "map.bin". Every archive entry
                        // that matches is dropped, and the last one's name is kept for the new
                        // entry.
                        string searchname = SearchName(name);
                        if (!insertMap.ContainsKey(searchname))
                        {
                            // Keep this entry — read its data when writing
                            existing.Add(new ExistingEntry
                            {
                                Name = name,
                                DataOffset = dataOffset,
                                DataSize = storedSize,
                                Flag1 = f1, Flag2 = f2, Flag3 = f3, Flag4 = f4
                            });
                        }
                        else
                            replacedNames[searchname] = name;
                    }
                }

                int replaced = 0;
                // The header count equals the entries written below: the kept entries plus one per
                // loose file, whether it replaces an entry or adds one.
                int totalCount = existing.Count + insertMap.Count;

                // Step 2: Write new PAK with streaming copy
                using (var src = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var dst = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var bw = new BinaryWriter(dst, System.Text.Encoding.ASCII))
                {
                    // Pack header
                    bw.Write(CURRENT_VERSION);
                    bw.Write((uint)totalCount);
                    bw.Write((uint)0);
                    for (int j = 0; j < 4; j++) bw.Write((uint)0);
                    for (int j = 0; j < 16; j++) bw.Write((uint)0);

                    // Write existing entries (stream copy)
                    foreach (var e in existing)
                    {
                        WriteEntry(bw, dst, e.Name, e.Flag1, e.Flag2, e.Flag3, e.Flag4,
                                   src, e.DataOffset, (int)e.DataSize);
                    }

                    // Write new/replacement entries
                    foreach (var kv in insertMap)
                    {
                        // A replacing file takes the archive entry's stored name, and a new file
                        // gets its lowercase key. Replacements are written after all kept entries,
                        // so their position in the archive changes.
                        WriteEntryFromFile(bw, dst,
                            replacedNames.TryGetValue(kv.Key, out var archiveName) ? archiveName : kv.Key, kv.Value);
                        // Every loose file is counted, so the result covers both replacements and
                        // additions.
                        replaced++;
                    }
                }

                File.Delete(pakPath);
                File.Move(tmpPath, pakPath);
                return replaced;
            }
            catch (Exception ex)
            {
                // Any failure, including a truncated source that CopyBytes detects, reports the
                // message, removes the partial side file and returns -1.
                onError?.Invoke(ex.Message);
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return -1;
            }
        }

        private class ExistingEntry
        {
            public string Name;
            public long DataOffset;
            public uint DataSize;
            public uint Flag1, Flag2, Flag3, Flag4;
        }

        private static void WriteEntry(BinaryWriter bw, FileStream dst,
            string name, uint f1, uint f2, uint f3, uint f4,
            FileStream src, long dataOffset, int dataSize)
        {
            byte[] nb = System.Text.Encoding.ASCII.GetBytes(name);
            uint nameLen = (uint)nb.Length;
            // For example, name "a.bmp" (5 bytes) with 100 data bytes gives 32 + 5 + 100 = 137.
            uint fullSize = (uint)(FSFILE_HEADER_FIXED + nameLen + dataSize);
            uint timestamp = (uint)dst.Position;

            bw.Write(fullSize);
            bw.Write((uint)dataSize);
            bw.Write(nameLen);
            bw.Write(timestamp);
            bw.Write(f1);
            bw.Write(f2);
            bw.Write(f3);
            bw.Write(f4);
            bw.Write(nb);
            bw.Write((byte)0);

            // Stream copy data
            src.Seek(dataOffset, SeekOrigin.Begin);
            CopyBytes(src, dst, dataSize);
        }

        private static void WriteEntryFromFile(BinaryWriter bw, FileStream dst,
            string name, string filePath)
        {
            byte[] nb = System.Text.Encoding.ASCII.GetBytes(name);
            uint nameLen = (uint)nb.Length;
            uint dataSize = (uint)new FileInfo(filePath).Length;
            uint fullSize = FSFILE_HEADER_FIXED + nameLen + dataSize;
            uint timestamp = (uint)dst.Position;

            bw.Write(fullSize);
            bw.Write(dataSize);
            bw.Write(nameLen);
            bw.Write(timestamp);
            // Loose files get all four flag words as zero.
            bw.Write((uint)0); // f1
            bw.Write((uint)0); // f2
            bw.Write((uint)0); // f3
            bw.Write((uint)0); // f4
            bw.Write(nb);
            bw.Write((byte)0);

            // Stream copy file data (buffered, no full load)
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                CopyBytes(fs, dst, (int)dataSize);
        }

        private static void CopyBytes(Stream src, Stream dst, int count)
        {
            byte[] buf = new byte[65536];
            int remaining = count;
            while (remaining > 0)
            {
                int read = src.Read(buf, 0, Math.Min(buf.Length, remaining));
                // A source that ends before count bytes throws instead of writing an entry shorter
                // than its header says.
                if (read == 0) throw new EndOfStreamException("Unexpected end of PAK data");
                dst.Write(buf, 0, read);
                remaining -= read;
            }
        }

        private static string SearchName(string name)
        {
            // Drops any folder part and lowercases with the invariant culture, so "data/Map.BIN"
            // becomes "map.bin".
            return Path.GetFileName(name).ToLowerInvariant();
        }
    }
}
