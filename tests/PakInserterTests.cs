/*
 * Checks the archive merge against small archives built byte by byte. Each test gets its own
 * temporary folder holding a patch subfolder, and Dispose deletes it. WritePak and ReadPak write
 * and read the entry layout directly; LauncherFormTests uses them too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RaltaBex.Tests
{
    public class PakInserterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _pak;
        private readonly string _loose;

        public PakInserterTests()
        {
            _pak = Path.Combine(_dir, "data.pak");
            _loose = Path.Combine(_dir, "patch");
            Directory.CreateDirectory(_loose);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void KeepsOtherEntriesReplacesByFileNameAndAppendsNewOnes()
        {
            // The loose tex.dds matches Data/Tex.DDS by file name alone, ignoring folder and case.
            // New.txt matches nothing.
            WritePak(_pak,
                ("Data/Keep.bin", new uint[] { 1, 2, 3, 4 }, new byte[] { 1, 2, 3 }),
                ("Data/Tex.DDS", new uint[] { 5, 6, 7, 8 }, new byte[] { 9, 9 }));
            File.WriteAllBytes(Path.Combine(_loose, "tex.dds"), new byte[] { 4, 4, 4, 4 });
            File.WriteAllText(Path.Combine(_loose, "New.txt"), "new");

            // The count is 2: one replaced entry and one appended entry. The untouched Keep.bin is
            // not counted.
            Assert.Equal(2, PakInserter.InsertFolder(_pak, _loose));

            // Kept and replaced entries keep the archive's names, folder and case included.
            var entries = ReadPak(_pak).ToDictionary(e => e.Name);
            Assert.Equal(3, entries.Count);
            Assert.Equal(new uint[] { 1, 2, 3, 4 }, entries["Data/Keep.bin"].Flags);
            Assert.Equal(new byte[] { 1, 2, 3 }, entries["Data/Keep.bin"].Data);
            // A replaced entry's four flag words come back as zero, not the old 5 to 8.
            Assert.Equal(new uint[4], entries["Data/Tex.DDS"].Flags);
            Assert.Equal(new byte[] { 4, 4, 4, 4 }, entries["Data/Tex.DDS"].Data);
            // An appended entry is named by its lower-cased file name, with no folder.
            Assert.Equal("new", Encoding.ASCII.GetString(entries["new.txt"].Data));
        }

        [Fact]
        public void MissingArchiveIsAnError()
        {
            string message = null;
            Assert.Equal(-1, PakInserter.InsertFolder(_pak, _loose, m => message = m));
            Assert.Equal("PAK not found: " + _pak, message);
        }

        [Fact]
        public void TruncatedArchiveIsAnErrorAndStaysUntouched()
        {
            WritePak(_pak, ("a.bin", new uint[4], new byte[100]));
            // Cutting 90 of the entry's 100 data bytes leaves an entry whose stated size runs past
            // the end of the file.
            using (var fs = new FileStream(_pak, FileMode.Open))
                fs.SetLength(fs.Length - 90);
            byte[] before = File.ReadAllBytes(_pak);
            File.WriteAllText(Path.Combine(_loose, "b.bin"), "b");

            string message = null;
            Assert.Equal(-1, PakInserter.InsertFolder(_pak, _loose, m => message = m));
            Assert.NotNull(message);
            Assert.Equal(before, File.ReadAllBytes(_pak));
            // A failed merge leaves no temporary file beside the archive.
            Assert.False(File.Exists(_pak + ".tmp"));
        }

        // The layout of ../shared/NOTES.md: a 92-byte header (version, count, zeros), then each
        // entry as 8 uints, the name, a NUL and the data.
        internal static void WritePak(string path, params (string Name, uint[] Flags, byte[] Data)[] entries)
        {
            using var bw = new BinaryWriter(File.Create(path));
            bw.Write(1u);
            bw.Write((uint)entries.Length);
            bw.Write(new byte[84]);
            foreach (var (name, flags, data) in entries)
            {
                // 32 bytes is the eight 4-byte words written before the name: four here and the
                // four flags.
                bw.Write((uint)(32 + name.Length + data.Length));
                bw.Write((uint)data.Length);
                bw.Write((uint)name.Length);
                bw.Write(0u);
                // Writes as many words as the caller passes. Every caller passes four, which is
                // what ReadPak expects.
                foreach (var flag in flags)
                    bw.Write(flag);
                bw.Write(Encoding.ASCII.GetBytes(name));
                bw.Write((byte)0);
                bw.Write(data);
            }
        }

        internal static List<(string Name, uint[] Flags, byte[] Data)> ReadPak(string path)
        {
            using var br = new BinaryReader(File.OpenRead(path));
            // The first header word is skipped, and the count is trusted to say how many entries
            // follow.
            br.ReadUInt32();
            uint count = br.ReadUInt32();
            br.ReadBytes(84);
            var entries = new List<(string, uint[], byte[])>();
            for (uint i = 0; i < count; i++)
            {
                br.ReadUInt32();
                // The data length is taken from the entry's second word; the first word is
                // skipped.
                int size = (int)br.ReadUInt32();
                int nameLength = (int)br.ReadUInt32();
                br.ReadUInt32();
                var flags = new[] { br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32() };
                string name = Encoding.ASCII.GetString(br.ReadBytes(nameLength));
                // Skips the NUL after the name, so the data starts at the next byte.
                br.ReadByte();
                entries.Add((name, flags, br.ReadBytes(size)));
            }
            return entries;
        }
    }
}
