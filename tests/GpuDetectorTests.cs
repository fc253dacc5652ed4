/*
 * Checks two GpuDetector operations against real files. The theory writes an adapter list to a
 * temporary file and points VIDEO_CONTROLLERS at it, then compares the advice and the primary
 * adapter name. The fact runs ApplyConfState on a missing dgVoodoo.conf, on one that has the key,
 * on one whose DirectX section lacks it, and on one with no DirectX section.
 */
using System;
using System.IO;
using Xunit;

namespace RaltaBex.Tests
{
    public class GpuDetectorTests
    {
        // The adapters come from the WMI stand-in on Mono, which lists the lines of the file that
        // VIDEO_CONTROLLERS names.
        [Theory]
        [InlineData("Intel(R) UHD Graphics 620\nNVIDIA GeForce RTX 3060", "UseDgVoodoo", "NVIDIA GeForce RTX 3060")]
        [InlineData("AMD Radeon(TM) Graphics", "DisableDgVoodoo", "AMD Radeon(TM) Graphics")]
        [InlineData("", "Unknown", "Unknown")]
        public void AdvisesFromTheAdapters(string adapters, string advice, string primary)
        {
            string list = Path.GetTempFileName();
            // An empty string writes an empty file, which yields no adapter lines, hence "Unknown"
            // for both the advice and the name.
            File.WriteAllText(list, adapters);
            Environment.SetEnvironmentVariable("VIDEO_CONTROLLERS", list);
            try
            {
                Assert.Equal(advice, GpuDetector.Detect().ToString());
                // In the first case the NVIDIA adapter is named, not the first line of the file,
                // so the primary adapter is not simply the first one listed.
                Assert.Equal(primary, GpuDetector.GetPrimaryGpuName());
            }
            finally
            {
                // Cleared so that later tests run with no adapter list. The assembly disables
                // parallel runs, so nothing reads the variable meanwhile.
                Environment.SetEnvironmentVariable("VIDEO_CONTROLLERS", null);
                File.Delete(list);
            }
        }

        [Fact]
        public void ApplyConfStateEditsDgVoodooConf()
        {
            // A fresh GUID-named folder keeps runs apart, and the finally block removes it with
            // its contents.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string conf = Path.Combine(dir, "dgVoodoo.conf");
            Directory.CreateDirectory(dir);
            try
            {
                // With no conf file, the call reports false and creates nothing.
                Assert.False(GpuDetector.ApplyConfState(dir, true));
                Assert.False(File.Exists(conf));

                File.WriteAllText(conf, "[DirectX]\r\nDisableAndPassThru = false ; note\r\n");
                Assert.True(GpuDetector.ApplyConfState(dir, true));
                // An existing key is rewritten in place, and its trailing "; note" comment is
                // kept.
                Assert.Matches(@"^\[DirectX\]\r\nDisableAndPassThru = true\s*; note\r\n$", File.ReadAllText(conf));

                File.WriteAllText(conf, "[DirectX]\r\nOther = 1\r\n[General]\r\n");
                Assert.True(GpuDetector.ApplyConfState(dir, false));
                // A DirectX section without the key gets the key inserted directly under its
                // header, ahead of the existing entries.
                Assert.Matches(@"\[DirectX\]\s*DisableAndPassThru = false\s*Other = 1\s*\[General\]", File.ReadAllText(conf));

                File.WriteAllText(conf, "[General]\r\nOther = 1\r\n");
                Assert.True(GpuDetector.ApplyConfState(dir, true));
                // Without a DirectX section, one is appended after two blank lines.
                Assert.Equal("[General]\r\nOther = 1\r\n\r\n\r\n[DirectX]\r\nDisableAndPassThru = true\r\n", File.ReadAllText(conf));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
