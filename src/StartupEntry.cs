/*
 * Plain data row for one startup entry, holding its name, command line, where it was found and its
 * icon; nothing in it is computed.
 */
using System.Windows.Media;

namespace ElroVan {
    public class StartupEntry {
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public bool IsMachine { get; set; } = false;     // HKLM mı yoksa HKCU mı
        public string Location { get; set; } = "";
        public ImageSource IconImage { get; set; }
    }
}
