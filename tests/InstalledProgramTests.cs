/*
 * Checks how IconHelper.FindMainExe picks an executable in an install folder, and how
 * InstalledProgram.SizeFormatted writes KB counts as MB or GB.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace ElroVan.Tests {
    public class InstalledProgramTests {
        [Fact]
        public void FindMainExePrefersNameMatchAndSkipsUninstallers() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            try {
                // The sizes are chosen so that the name match wins while being the smallest, and
                // the uninstaller and setup files are skipped while being the largest.
                File.WriteAllBytes(Path.Combine(dir, "bin", "MyApp.exe"), new byte[10]);
                File.WriteAllBytes(Path.Combine(dir, "Other.exe"), new byte[100]);
                File.WriteAllBytes(Path.Combine(dir, "unins000.exe"), new byte[1000]);
                File.WriteAllBytes(Path.Combine(dir, "Setup.exe"), new byte[1000]);
                Assert.Equal(Path.Combine(dir, "bin", "MyApp.exe"), IconHelper.FindMainExe(dir, "My App"));
                // Without a name match, the pick is Other.exe, the larger of the two files left.
                Assert.Equal(Path.Combine(dir, "Other.exe"), IconHelper.FindMainExe(dir, "Something Else"));
                Assert.Null(IconHelper.FindMainExe(dir, "Something Else", requireNameMatch: true));
                Assert.Null(IconHelper.FindMainExe(Path.Combine(dir, "missing"), "My App"));
            } finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void SizeFormattedGivesDashMbOrGb() {
            // Invariant culture fixes the decimal point as '.' for the expected strings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("-", new InstalledProgram { EstimatedSizeKB = 0 }.SizeFormatted);
            Assert.Equal("2.0 MB", new InstalledProgram { EstimatedSizeKB = 2048 }.SizeFormatted);
            // 1572864 KB is 1.5 GB, which is shown with two decimals, while 2048 KB is 2.0 MB with
            // one.
            Assert.Equal("1.50 GB", new InstalledProgram { EstimatedSizeKB = 1572864 }.SizeFormatted);
        }
    }
}
