/*
 * Round-trips AppSettings through a file in a new temp folder: a missing file must give defaults,
 * and saved values, including a fractional width, must load back unchanged.
 */
using System;
using System.IO;
using Xunit;

namespace ElroVan.Tests {
    public class AppSettingsTests {
        [Fact]
        public void SavedSettingsLoadBackAndMissingFileGivesDefaults() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string path = Path.Combine(dir, "settings.json");
            try {
                Assert.Equal("apps", AppSettings.Load(path).LastTab);
                // The folder does not exist yet, so this also checks that Save creates it.
                new AppSettings { LastTab = "store", RegVerified = true, WinWidth = 812.5 }.Save(path);
                var loaded = AppSettings.Load(path);
                Assert.Equal(("store", true, 812.5), (loaded.LastTab, loaded.RegVerified, loaded.WinWidth));
            } finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
