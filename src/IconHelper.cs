/*
 * Finds and builds icons for installed programs. For a packaged app, LoadStoreLogo reads the
 * package manifest, PickLogoFile chooses one variant of the logo image on disk, and BuildIcon
 * crops and centres it into a frozen 48x48 bitmap, sometimes on a rounded badge. For desktop
 * programs, FindMainExe guesses the main executable under an install folder, MsiProductIconPath
 * turns an MSI product code into a registry or on-disk icon path, and IconFromFile extracts a
 * file's associated icon. Each public method catches its own errors and returns null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ElroVan {
    /// <summary>
    /// Program ikonları için yardımcılar: mağaza uygulamalarının logosunu AppxManifest'ten
    /// okuyup 48x48 ikon üretir, ana exe'yi ve MSI ürün ikonunu bulur.
    /// </summary>
    public static class IconHelper {
        public static ImageSource LoadStoreLogo(string installLocation) {
            try {
                if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
                    return null;

                string manifest = Path.Combine(installLocation, "AppxManifest.xml");
                if (!File.Exists(manifest)) return null;
                var root = XDocument.Load(manifest).Root;
                if (root == null) return null;
                string logoRel = null, bg = null;
                // Elements are matched by local name, so the manifest's XML namespaces do not
                // matter. The first VisualElements element with any logo attribute wins,
                // preferring the 44x44 logo, then 150x150, then the plain Logo. The background
                // colour comes from the last element examined.
                foreach (var ve in root.Descendants().Where(e => e.Name.LocalName == "VisualElements")) {
                    logoRel = (string)ve.Attribute("Square44x44Logo") ?? (string)ve.Attribute("Square150x150Logo") ?? (string)ve.Attribute("Logo");
                    bg = (string)ve.Attribute("BackgroundColor");
                    if (!string.IsNullOrWhiteSpace(logoRel)) break;
                }
                // When no visual element names a logo, this falls back to the text of the first
                // Logo element anywhere in the manifest.
                if (string.IsNullOrWhiteSpace(logoRel))
                    logoRel = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(logoRel)) return null;
                string file = PickLogoFile(installLocation, logoRel);
                return file == null ? null : BuildIcon(file, bg);
            } catch { return null; }
        }

        private static string PickLogoFile(string installLocation, string logoRel) {
            // The manifest names a base file, and the pattern name*ext matches that exact file as
            // well as qualified variants such as Logo.scale-200.png in the same folder.
            string rel = logoRel.Replace('/', '\\');
            string full = Path.Combine(installLocation, rel);
            string dir = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            string name = Path.GetFileNameWithoutExtension(full);
            string ext = Path.GetExtension(full);

            // Sıraya göre tercih et, contrast varyantlarını atla, altform olanları sona at.
            string[] order = { "scale-200", "targetsize-64", "targetsize-48", "scale-100", "scale-150", "targetsize-44", "targetsize-32", "scale-400" };
            var cand = Directory.GetFiles(dir, $"{name}*{ext}")
                .Select(f => (f, file: Path.GetFileName(f).ToLowerInvariant()))
                .Where(x => !x.file.Contains("contrast"))
                .Select(x => {
                    // The rank is the index of the first qualifier in order that the lowercase
                    // name contains. For example, Logo.scale-200.png ranks 0,
                    // Logo.targetsize-48.png ranks 2, and a name with no qualifier ranks 8. Any
                    // altform name gets 20 added, so a targetsize-48 altform file ranks 22 and
                    // loses to every plain variant.
                    int r = Array.FindIndex(order, o => x.file.Contains(o));
                    if (r < 0) r = order.Length;
                    if (x.file.Contains("altform")) r += 20;
                    return (x.f, rank: r);
                })
                .OrderBy(x => x.rank)
                .ToList();
            return cand.Count > 0 ? cand[0].f : null;
        }

        // Logoyu Pbgra32'ye çevir, piksellerini oku:
        //  - opak (alfa>24) piksellerin kutusuna göre kırp
        //  - opak (alfa>128) piksellerin ortalama parlaklığına göre, manifestte arka plan yoksa
        //    çok açık logoya koyu, çok koyu logoya açık bir rozet ver.
        // Kırpılmış logoyu 48x48 bir ikonun ortasına ölçekleyerek çizer.
        private static ImageSource BuildIcon(string file, string bgName) {
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards. Freeze lets the bitmap be used from other threads.
            var original = new BitmapImage();
            original.BeginInit();
            original.UriSource = new Uri(file);
            original.CacheOption = BitmapCacheOption.OnLoad;
            original.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            original.EndInit();
            original.Freeze();
            // Pbgra32 gives a fixed 4-byte B, G, R, A layout with colour premultiplied by alpha,
            // and the pixel loop below depends on that layout.
            var src = new FormatConvertedBitmap(original, PixelFormats.Pbgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight;
            if (w <= 0 || h <= 0) return null;

            int stride = w * 4;
            var px = new byte[stride * h];
            src.CopyPixels(px, stride, 0);

            // The bounding box starts inverted, so the first pixel with alpha above 24 sets it.
            // maxX stays -1 only when no pixel passes that test.
            int minX = w, minY = h, maxX = -1, maxY = -1;
            double lumSum = 0; double lumCount = 0;
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    int i = y * stride + x * 4;
                    byte a = px[i + 3];
                    if (a > 24) {
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                    }
                    if (a > 128) {
                        // This divides out the premultiplication to recover straight colour before
                        // the luma weighting. The alpha threshold of 128 avoids dividing by small
                        // values and skips faint edge pixels. Example: stored B=G=R=100 with alpha
                        // 200 is really 127.5 grey, so its luma is 127.5.
                        double b = px[i] * 255.0 / a, g = px[i + 1] * 255.0 / a, r = px[i + 2] * 255.0 / a;
                        lumSum += 0.299 * r + 0.587 * g + 0.114 * b;
                        lumCount++;
                    }
                }
            }
            if (maxX < 0) return null; // tamamen saydam

            // If some pixels pass the 24 threshold but none pass 128, the luminance defaults to
            // 128, which selects no badge.
            double lum = lumCount > 0 ? lumSum / lumCount : 128;

            // Manifestte verilen arka plan öncelikli; yoksa parlaklığa göre rozet
            Brush bg = null;
            // A manifest colour that BrushConverter cannot parse is ignored and falls through to
            // the luminance rule, and "transparent" counts as no colour.
            if (!string.IsNullOrWhiteSpace(bgName) && !bgName.Equals("transparent", StringComparison.OrdinalIgnoreCase)) {
                try { bg = (Brush)new BrushConverter().ConvertFromString(bgName); }
                catch { }
            }
            if (bg == null) {
                // Logos with a luminance from 40 to 225 inclusive get no badge and fill the whole
                // 48x48 area.
                if (lum > 225) bg = new SolidColorBrush(Color.FromRgb(59, 75, 92)); // çok açık logo → koyu rozet
                else if (lum < 40) bg = new SolidColorBrush(Color.FromRgb(230, 234, 240)); // çok koyu logo → açık rozet
            }

            // Width and height are max minus min plus 1 because both bounds are inclusive pixel
            // indices.
            var cropped = new CroppedBitmap(src, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen()) {
                // With a badge, the logo fits a 36x36 area inside 6-unit margins. Example: a
                // 100x50 crop scales by min(0.36, 0.72) = 0.36 to 36x18 and is drawn at (6, 15).
                double inset = bg != null ? 6 : 0;
                if (bg != null) dc.DrawRoundedRectangle(bg, null, new Rect(0, 0, 48, 48), 8, 8);
                double inner = 48 - 2 * inset;
                double scale = Math.Min(inner / cropped.PixelWidth, inner / cropped.PixelHeight);
                double dw = cropped.PixelWidth * scale, dh = cropped.PixelHeight * scale;
                dc.DrawImage(cropped, new Rect((48 - dw) / 2, (48 - dh) / 2, dw, dh));
            }
            // Rendering at 96 DPI maps the 48 drawing units onto 48 pixels. The result is frozen
            // so it can be shared across threads.
            var rtb = new RenderTargetBitmap(48, 48, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        // Klasörde (iki seviyeye kadar) ana exe'yi bul: önce adı eşleşen, sonra en büyük; bulamazsan null.
        public static string FindMainExe(string folder, string displayName, bool requireNameMatch = false) {
            try {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
                string nameNorm = Normalize(displayName);
                var found = new List<(string path, long size, bool nameMatch)>();

                // Scan collects every exe whose name contains none of the BadExeWords, recording
                // its size and whether the two normalised names contain one another. It starts at
                // depth 1 and stops recursing at depth 2, so only the folder and the first 30 of
                // its direct subfolders are read.
                void Scan(string dir, int depth) {
                    IEnumerable<string> files;
                    try { files = Directory.EnumerateFiles(dir, "*.exe"); } catch { return; }
                    foreach (var f in files) {
                        var baseName = Path.GetFileNameWithoutExtension(f);
                        var low = baseName.ToLowerInvariant();
                        // This is a substring test on the lowercase name, so names like
                        // myappupdater or uninstall are both skipped.
                        if (BadExeWords.Any(w => low.Contains(w))) continue;
                        // A file whose size cannot be read stays in the list with size 0 and ranks
                        // below the readable files in its match group.
                        long len = 0; try { len = new FileInfo(f).Length; } catch { }
                        string fn = Normalize(baseName);
                        // Names shorter than 3 characters after normalising never count as
                        // matches, so short names like "ui" do not match everything; nor does an
                        // empty normalised display name.
                        bool m = fn.Length >= 3 && nameNorm.Length > 0 && (nameNorm.Contains(fn) || fn.Contains(nameNorm));
                        found.Add((f, len, m));
                    }
                    if (depth >= 2) return;
                    IEnumerable<string> subdirs;
                    try { subdirs = Directory.EnumerateDirectories(dir); } catch { return; }
                    // Folders that cannot be listed are skipped silently.
                    foreach (var s in subdirs.Take(30)) Scan(s, depth + 1);
                }

                Scan(folder, 1);
                // With requireNameMatch set, only name matches remain; otherwise any name match
                // beats a larger unmatched exe. Example: "Foo Bar" normalises to foobar, so
                // foobar.exe at 1 MB wins over engine.exe at 50 MB.
                if (requireNameMatch) found = found.Where(x => x.nameMatch).ToList();
                if (found.Count == 0) return null;
                return found.OrderByDescending(x => x.nameMatch).ThenByDescending(x => x.size).First().path;
            } catch { return null; }
        }
        static readonly string[] BadExeWords = new[] { "unins", "uninst", "setup", "install", "update", "updater", "crash", "helper", "redist", "vc_redist", "repair", "report", "elevate", "launcher_updater" };
        /// <summary>
        /// Lowercases the text and drops every character outside a-z and 0-9, so "Foo-Bar 2.0"
        /// becomes foobar20; a null input gives an empty string.
        /// </summary>
        static string Normalize(string s) => Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]", "");

        // MSI ürünleri: ProductCode'dan sıkıştırılmış GUID ile Installer\Products altındaki ProductIcon;
        // yoksa Windows\Installer\{ProductCode} klasöründeki ikon dosyası.
        public static string MsiProductIconPath(string subKeyName) {
            string Rev(string s) => new string(s.Reverse().ToArray());
            string Swap(string s) {
                var sb = new StringBuilder();
                for (int i = 0; i + 1 < s.Length; i += 2) { sb.Append(s[i + 1]); sb.Append(s[i]); }
                return sb.ToString();
            }
            try {
                // Only a braced hex GUID qualifies. Any other key name, including null, returns
                // null before the registry is touched.
                var m = Regex.Match(subKeyName ?? "", @"^\{([0-9A-Fa-f]{8})-([0-9A-Fa-f]{4})-([0-9A-Fa-f]{4})-([0-9A-Fa-f]{4})-([0-9A-Fa-f]{12})\}$");
                if (!m.Success) return null;
                // Packs the GUID for the Installer\Products lookup: the first three groups are
                // reversed, and the last two have each character pair swapped. Example:
                // {12345678-ABCD-EF01-2345-6789ABCDEF01} becomes 87654321DCBA10FE32547698BADCFE10.
                string guid = Rev(m.Groups[1].Value) + Rev(m.Groups[2].Value) + Rev(m.Groups[3].Value) + Swap(m.Groups[4].Value) + Swap(m.Groups[5].Value);
                // The 64-bit view is checked before the 32-bit one. The first non-blank
                // ProductIcon value is returned as it is, without checking that the file exists.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                    using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var sub = hk.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\" + guid);
                    string pi = sub?.GetValue("ProductIcon")?.ToString();
                    if (!string.IsNullOrWhiteSpace(pi)) return pi;
                }
                // Windows\Installer altındaki ürün klasörü
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer", subKeyName);
                if (Directory.Exists(dir)) {
                    string ico = Directory.EnumerateFiles(dir).FirstOrDefault(x => x.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(x).StartsWith("ARPPRODUCTICON", StringComparison.OrdinalIgnoreCase));
                    if (ico != null) return ico;
                }
            } catch { }
            return null;
        }

        // Dosyanın ilişkili ikonunu dondurulmuş bir ImageSource olarak verir; dosya yoksa ya da okunamazsa null.
        public static ImageSource IconFromFile(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon == null) return null;
                // The bitmap is built from the icon's handle before the using block disposes the
                // Icon and releases that handle. Freezing it allows use from other threads.
                var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                src.Freeze();
                return src;
            } catch { return null; }
        }
    }
}
