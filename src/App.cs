/*
 * Starts the WPF application. It sets an explicit taskbar identity for the process and installs a
 * dispatcher handler that shows any unhandled UI-thread exception and marks it handled so the app
 * keeps running. It then opens the main window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace ElroVan {
    /// <summary>
    /// Uygulama giriş noktası.
    /// </summary>
    public partial class App : Application {
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appID);

        protected override void OnStartup(StartupEventArgs e) {
            try { SetCurrentProcessExplicitAppUserModelID("IxsaliaApps.ElroVan"); } catch { }
            DispatcherUnhandledException += (s, args) => {
                MessageBox.Show(args.Exception.ToString(), "ElroVan Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };
            base.OnStartup(e);
            // If creating or showing the main window throws, the error is reported and the
            // application shuts down.
            try {
                new MainWindow().Show();
            } catch (Exception ex) {
                MessageBox.Show(ex.ToString(), "Başlatma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
