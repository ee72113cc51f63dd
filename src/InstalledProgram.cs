/*
 * Describes one installed program as a list row. Text fields default to "-" so empty values still
 * display. InstallDateSort carries a nullable date for sorting alongside the formatted text.
 */
using System;
using Microsoft.Win32;
using System.Windows.Media;

namespace ElroVan {
    public class InstalledProgram {
        public string DisplayName { get; set; } = "";
        public string Publisher { get; set; } = "-";
        public string DisplayVersion { get; set; } = "-";
        public string InstallDateFormatted { get; set; } = "-";
        public DateTime? InstallDateSort { get; set; }
        public string InstallLocation { get; set; } = "";
        public string UninstallString { get; set; } = "";
        public string DisplayIcon { get; set; } = "";
        public RegistryKey RootHive { get; set; }
        public string RegistryPath { get; set; } = "";
        public string SubKeyRelativePath { get; set; } = ""; // alt anahtarın hive'a göreli yolu
        public long EstimatedSizeKB { get; set; } = 0;
        public bool IsSystem { get; set; } = false;
        public bool IsHidden { get; set; } = false;
        public ImageSource IconImage { get; set; }

        /// <summary>
        /// EstimatedSizeKB is in kilobytes: below 1048576 it is shown in MB with one decimal,
        /// otherwise in GB with two. For example, 524288 shows 512.0 MB and 3145728 shows 3.00 GB.
        /// </summary>
        public string SizeFormatted => EstimatedSizeKB <= 0 ? "-"
            : EstimatedSizeKB < 1024 * 1024 ? $"{EstimatedSizeKB / 1024.0:F1} MB"
            : $"{EstimatedSizeKB / 1024.0 / 1024.0:F2} GB";
    }
}
