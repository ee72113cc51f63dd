/*
 * Lists the programs registered under the Windows Uninstall keys, the Run-key startup entries and
 * the non-framework Appx packages, and removes a selected one after a yes/no prompt. Window
 * bounds, last tab, last selected program and registration details live in one AppSettings object,
 * loaded from a JSON file under roaming application data, saved on close and after each licence
 * check. The constructor restores that state and reads startup entries at once. On Loaded, the
 * registry scan runs on a worker thread and is followed by the PowerShell store listing, while a
 * separate handler re-verifies a saved key. Only a Valid or Invalid answer changes RegVerified.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ElroVan {
    /// <summary>
    /// Ana pencere: kurulu programlar, başlangıç girdileri, mağaza uygulamaları ve kayıt.
    /// </summary>
    public partial class MainWindow : Window {
        // Satıcının gerçek ürün kimliği buraya yazılır (README).
        const string LicenseProductId = "URUN_KIMLIGI";
        /// <summary>
        /// Both paths begin with SOFTWARE\, which ThreeViews relies on to insert WOW6432Node for
        /// the 32-bit view.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElroVan", "settings.json");
        /// <summary>
        /// Field initializers run before the constructor body, so the loaded settings are ready
        /// when the constructor reads them.
        /// </summary>
        readonly AppSettings settings = AppSettings.Load(SettingsPath);
        /// <summary>
        /// Bound as grid ItemsSource, so Add and Remove update the grids; they are changed only on
        /// the UI thread.
        /// </summary>
        readonly ObservableCollection<InstalledProgram> programs = new();
        readonly ObservableCollection<StartupEntry> startupEntries = new();

        public MainWindow() {
            InitializeComponent();
            // The first-run date is stamped once, as an invariant yyyy-MM-dd string, and saved at
            // once rather than on close.
            if (settings.FirstRunDate == "") { settings.FirstRunDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); settings.Save(SettingsPath); }
            // A zero width or height is taken as no saved bounds, so the XAML size stays.
            if (settings.WinWidth != 0 && settings.WinHeight != 0) {
                (Left, Top, Width, Height) = (settings.WinLeft, settings.WinTop, settings.WinWidth, settings.WinHeight);
                // Maximizing after the bounds are set makes a later restore return to the saved
                // normal-state size.
                if (settings.WinMaximized) WindowState = WindowState.Maximized;
            }
            RememberLastBox.IsChecked = settings.RememberLast;
            // Tabs are matched by their string Tag; if none matches, the current selection stays.
            if (settings.RememberLast) Tabs.SelectedItem = Tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag == settings.LastTab) ?? Tabs.SelectedItem;
            RegNameBox.Text = settings.RegName; RegCodeBox.Text = settings.RegCode;
            ShowRegState();
            ProgramsGrid.ItemsSource = programs; StartupGrid.ItemsSource = startupEntries;
            LoadStartup();
            // Kayıtlı anahtar arka planda yeniden doğrulanır; listeler onu beklemeden yüklenir.
            Loaded += async (s, e) => { if (settings.RegCode != "") await VerifyAsync(); };
            // ReadPrograms runs on the thread pool; the await resumes on the UI thread, so the
            // adds to the bound collection happen there. With duplicate display names, the first
            // match is reselected.
            Loaded += async (s, e) => {
                foreach (var p in await Task.Run(ReadPrograms)) programs.Add(p);
                if (settings.RememberLast && programs.FirstOrDefault(p => p.DisplayName == settings.LastProgram) is InstalledProgram last) {
                    ProgramsGrid.SelectedItem = last; ProgramsGrid.ScrollIntoView(last);
                }
                await LoadStoreAppsAsync();
            };
        }

        void Window_Closing(object sender, CancelEventArgs e) {
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so
            // reopening never starts at full-screen size.
            var b = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            (settings.WinLeft, settings.WinTop, settings.WinWidth, settings.WinHeight) = (b.Left, b.Top, b.Width, b.Height);
            settings.WinMaximized = WindowState == WindowState.Maximized;
            settings.RememberLast = RememberLastBox.IsChecked == true;
            if (settings.RememberLast) {
                // LastTab and LastProgram are written only while remembering is on; otherwise
                // their earlier values stay in the file.
                settings.LastTab = (string)((TabItem)Tabs.SelectedItem).Tag;
                settings.LastProgram = (ProgramsGrid.SelectedItem as InstalledProgram)?.DisplayName ?? "";
            }
            settings.Save(SettingsPath);
        }

        static bool Confirm(string name) => MessageBox.Show($"\"{name}\" kaldırılsın mı?", "ElroVan", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        // HKCU, HKLM ve HKLM'nin 32 bit görünümü (64 bit görünümden WOW6432Node yoluyla; 32 bit Windows'ta yoktur).
        static (RegistryKey hive, string path)[] ThreeViews(string path) {
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The one HKLM handle is shared by two entries; only the path differs between the
            // 64-bit and WOW6432Node views.
            return new[] { (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), path), (hklm, path), (hklm, path.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\")) };
        }

        /// <summary>
        /// Runs off the UI thread and touches no controls. It returns a new list sorted by name,
        /// skipping keys without a display name and those marked as system or hidden.
        /// </summary>
        static List<InstalledProgram> ReadPrograms() {
            var list = new List<InstalledProgram>();
            foreach (var (hive, path) in ThreeViews(UninstallKey)) {
                using var key = hive.OpenSubKey(path);
                if (key == null) continue;
                foreach (var name in key.GetSubKeyNames()) {
                    using var sub = key.OpenSubKey(name);
                    // GetValue plus ToString turns a DWORD such as SystemComponent 1 into "1";
                    // null or blank values yield the default.
                    string Val(string n, string def = "") { var v = sub?.GetValue(n)?.ToString(); return string.IsNullOrWhiteSpace(v) ? def : v; }
                    if (Val("DisplayName") == "") continue;
                    var p = new InstalledProgram {
                        DisplayName = Val("DisplayName"), Publisher = Val("Publisher", "-"), DisplayVersion = Val("DisplayVersion", "-"),
                        InstallLocation = Val("InstallLocation"), UninstallString = Val("UninstallString"), DisplayIcon = Val("DisplayIcon"),
                        RootHive = hive, RegistryPath = sub.Name, SubKeyRelativePath = path + "\\" + name,
                        IsSystem = Val("SystemComponent") == "1", IsHidden = Val("UninstallString") == "" || Val("ParentKeyName") != "",
                    };
                    if (p.IsSystem || p.IsHidden) continue;
                    // InstallDate must be exactly eight digits as yyyyMMdd; anything else leaves
                    // both date fields unset.
                    if (DateTime.TryParseExact(Val("InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) {
                        p.InstallDateSort = d; p.InstallDateFormatted = d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    }
                    // EstimatedSize is in kilobytes; a missing or non-numeric value leaves the
                    // default.
                    if (long.TryParse(Val("EstimatedSize"), out var kb)) p.EstimatedSizeKB = kb;
                    // DisplayIcon: tırnaklar ve sondaki ",indeks" atılır.
                    string icon = Regex.Replace(p.DisplayIcon, @",\s*-?\d+\s*$", "").Trim().Trim('"');
                    // The regex removes the icon index before the quotes are trimmed, because the
                    // index sits outside them. For example, a quoted app.exe path followed by ",0"
                    // becomes the bare path. Each fallback is tried only when the previous one
                    // gives null: DisplayIcon, then the MSI icon found by subkey name, then the
                    // main executable guessed in InstallLocation.
                    p.IconImage = IconHelper.IconFromFile(icon) ?? IconHelper.IconFromFile(IconHelper.MsiProductIconPath(name)) ?? IconHelper.IconFromFile(IconHelper.FindMainExe(p.InstallLocation, p.DisplayName));
                    list.Add(p);
                }
            }
            // Entries seen in more than one view are all kept; the sort ignores case under the
            // current culture.
            return list.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// The window waits for the uninstaller to exit, then drops the row only if its registry
        /// key is gone, so a cancelled uninstall leaves it listed.
        /// </summary>
        async void UninstallProgram_Click(object sender, RoutedEventArgs e) {
            if (ProgramsGrid.SelectedItem is not InstalledProgram p || !Confirm(p.DisplayName)) return;
            // UninstallString kendi argümanlarını taşır; dış tırnakları cmd atar, içtekiler kalır.
            using (var proc = Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{p.UninstallString}\"") { UseShellExecute = false, CreateNoWindow = true }))
                await proc.WaitForExitAsync();
            // Reopened through the stored hive and hive-relative path, because the full
            // RegistryPath includes the hive name.
            using var key = p.RootHive.OpenSubKey(p.SubKeyRelativePath);
            if (key == null) programs.Remove(p);
        }

        void LoadStartup() {
            foreach (var (hive, path) in ThreeViews(RunKey)) {
                using var key = hive.OpenSubKey(path);
                if (key == null) continue;
                foreach (var name in key.GetValueNames()) {
                    string command = key.GetValue(name)?.ToString() ?? "";
                    // Location keeps the full key name, hive prefix included; RemoveStartup strips
                    // that prefix to reopen the key.
                    startupEntries.Add(new StartupEntry { Name = name, Command = command, IsMachine = hive.Name == "HKEY_LOCAL_MACHINE", Location = key.Name, IconImage = IconHelper.IconFromFile(CommandFile(command)) });
                }
            }
        }

        // Komutun program dosyası: tırnaklı yol, yoksa ".exe" dahil olmak üzere oraya kadarki metin.
        static string CommandFile(string command) {
            // Environment variables are expanded first, so %ProgramFiles% style commands give a
            // real path for the icon lookup.
            string c = Environment.ExpandEnvironmentVariables(command).Trim();
            // For a quoted command, the text between the first two quotes is taken, so
            // "C:\P\a.exe" /min gives C:\P\a.exe; with no closing quote, only the quotes are
            // trimmed.
            if (c.StartsWith("\"")) { int end = c.IndexOf('"', 1); return end > 0 ? c.Substring(1, end - 1) : c.Trim('"'); }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // For an unquoted command, the text up to and including the first .exe is taken, so
            // C:\T\b.exe -x gives C:\T\b.exe; without .exe the whole command is returned.
            return exe >= 0 ? c.Substring(0, exe + 4) : c;
        }

        void RemoveStartup_Click(object sender, RoutedEventArgs e) {
            if (StartupGrid.SelectedItem is not StartupEntry s || !Confirm(s.Name)) return;
            using var hive = RegistryKey.OpenBaseKey(s.IsMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
            // Skipping past the first backslash drops the hive name, so a WOW6432Node location is
            // reopened through the 64-bit view at its real path.
            using var key = hive.OpenSubKey(s.Location.Substring(s.Location.IndexOf('\\') + 1), true);
            // A missing key or value is ignored, and the row is removed either way.
            key?.DeleteValue(s.Name, false);
            startupEntries.Remove(s);
        }

        static string RunPowerShell(string command) {
            using var p = Process.Start(new ProcessStartInfo("powershell", $"-NoProfile -Command \"{command}\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit, so a full output pipe cannot block the
            // child while the parent waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        // ConvertTo-Json tek paketi nesne, birden çoğunu dizi olarak verir.
        async Task LoadStoreAppsAsync() {
            StoreGrid.ItemsSource = await Task.Run(() => {
                string json = RunPowerShell("Get-AppxPackage | Where-Object { -not $_.IsFramework } | Select-Object Name,Publisher,Version,PackageFullName,InstallLocation | ConvertTo-Json");
                // No output means no packages matched, which gives an empty list instead of a
                // parse error.
                if (json == "") return new List<StoreAppEntry>();
                return json.StartsWith("[") ? JsonSerializer.Deserialize<List<StoreAppEntry>>(json) : new List<StoreAppEntry> { JsonSerializer.Deserialize<StoreAppEntry>(json) };
            });
        }

        async void RemoveStoreApp_Click(object sender, RoutedEventArgs e) {
            if (StoreGrid.SelectedItem is not StoreAppEntry a || !Confirm(a.Name)) return;
            // The list is reloaded after removal whatever the outcome, so the grid shows what is
            // actually installed.
            await Task.Run(() => RunPowerShell($"Remove-AppxPackage -Package '{a.PackageFullName}'"));
            await LoadStoreAppsAsync();
        }

        async void Register_Click(object sender, RoutedEventArgs e) {
            // Name and key go into settings before verifying, so VerifyAsync saves them even when
            // the check fails.
            settings.RegName = RegNameBox.Text.Trim(); settings.RegCode = RegCodeBox.Text.Trim();
            string message = await VerifyAsync() switch {
                LicenseVerifier.Result.Valid => "Kayıt doğrulandı. Teşekkürler!",
                LicenseVerifier.Result.Invalid => "Lisans anahtarı geçersiz.",
                _ => "Lisans sunucusuna ulaşılamadı; kayıt durumu değişmedi.",
            };
            MessageBox.Show(message, "ElroVan", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Valid kaydı doğrular, Invalid kaldırır, NetworkError son sonucu olduğu gibi bırakır.
        async Task<LicenseVerifier.Result> VerifyAsync() {
            var result = await LicenseVerifier.VerifyAsync(LicenseProductId, settings.RegCode);
            // For example, a key verified earlier stays verified when the server cannot be
            // reached; the settings are saved and the status text refreshed in every case.
            if (result != LicenseVerifier.Result.NetworkError) settings.RegVerified = result == LicenseVerifier.Result.Valid;
            settings.Save(SettingsPath);
            ShowRegState();
            return result;
        }

        void ShowRegState() => RegStatusText.Text = settings.RegVerified ? $"Kayıtlı: {settings.RegName}" : "Kayıtlı değil";
    }
}
