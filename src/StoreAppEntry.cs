/*
 * Holds one packaged app's details and loads its icon lazily. The first read of IconImage calls
 * LoadStoreLogo once and caches the result, even when it is null, so a missing logo is not
 * searched for again.
 */
using System;
using System.Windows.Media;

namespace ElroVan {
    public class StoreAppEntry {
        public string Name { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Version { get; set; } = "";
        public string PackageFullName { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        ImageSource _icon; bool _iconLoaded;
        public ImageSource IconImage { get { if (!_iconLoaded) { _iconLoaded = true; _icon = IconHelper.LoadStoreLogo(InstallLocation); } return _icon; } }
    }
}
