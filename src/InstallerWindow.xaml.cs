using System;
using System.Windows;

namespace Quickdraw
{
    /// <summary>
    /// Shown when the exe is started from anywhere but the install folder with no arguments.
    /// </summary>
    public partial class InstallerWindow : Window
    {
        public InstallerWindow()
        {
            InitializeComponent();
        }

        private void OnInstall(object sender, RoutedEventArgs e)
        {
            try
            {
                // The same choices as --install with its --no-startup and --no-desktop.
                Installer.Install(enableStartup: StartupBox.IsChecked == true, desktopShortcut: DesktopBox.IsChecked == true);
                Installer.LaunchInstalled();
                Close();
            }
            catch (Exception ex)
            {
                // The window stays open, so the user can try again or cancel.
                Log.Error(ex);
                MessageBox.Show(this, "Could not install: " + ex.Message, "Quickdraw", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();
    }
}
