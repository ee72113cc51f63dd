/*
 * Holds the user's preferences, registration fields and last window placement as a flat object
 * stored in an indented JSON file. Every property has an initializer, so a missing file or a
 * missing JSON key falls back to that default.
 */
using System.IO;
using System.Text.Json;

namespace ElroVan {
    public class AppSettings {
        public string Theme { get; set; } = "win11";
        public string Language { get; set; } = "tr";
        public string FirstRunDate { get; set; } = "";
        public string RegName { get; set; } = "";
        public string RegCode { get; set; } = "";
        public bool RegVerified { get; set; } = false;
        public bool RememberLast { get; set; } = false;
        public string LastTab { get; set; } = "apps";
        public string LastProgram { get; set; } = "";
        public double WinLeft { get; set; }
        public double WinTop { get; set; }
        public double WinWidth { get; set; }
        public double WinHeight { get; set; }
        public bool WinMaximized { get; set; } = false;

        /// <summary>
        /// A missing file gives the defaults.
        /// </summary>
        public static AppSettings Load(string path) => File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) : new AppSettings();

        public void Save(string path) {
            // The parent folder is created first so the first save also works when the folder does
            // not exist yet; the write replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
