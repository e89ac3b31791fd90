using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace Quickdraw
{
    /// <summary>
    /// Per-user install, with no administrator rights: the exe in a fixed folder under the user's
    /// local application data, a Run value to start with Windows, a desktop shortcut and an Apps
    /// &amp; features entry. The settings and log in Settings.Folder are the user's and stay.
    /// </summary>
    internal static class Installer
    {
        const string AppName = "Quickdraw";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Quickdraw";

        static string InstallDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
        static string InstalledExe => Path.Combine(InstallDir, AppName + ".exe");
        static string ShortcutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

        /// <summary>Whether this process is the installed exe.</summary>
        public static bool IsRunningInstalled => IsInstalledExe(Util.ExePath);

        /// <summary>Windows paths compare case-insensitively.</summary>
        static bool IsInstalledExe(string path) =>
            string.Equals(Path.GetFullPath(path), InstalledExe, StringComparison.OrdinalIgnoreCase);

        public static bool IsStartupEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppName) != null;
        }

        public static void SetStartup(bool on, string exePath)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(AppName, "\"" + exePath + "\"");
            else key.DeleteValue(AppName, false);
        }

        /// <summary>Copies this exe into the install folder and registers it. Throws on failure.</summary>
        public static void Install(bool enableStartup, bool desktopShortcut)
        {
            QuitRunningCopy(signalAlways: false);
            Directory.CreateDirectory(InstallDir);
            // The installed copy run with --install is already in place, and can't copy over itself.
            if (!IsRunningInstalled) File.Copy(Util.ExePath, InstalledExe, true);
            SetStartup(enableStartup, InstalledExe);
            if (desktopShortcut) CreateShortcut(ShortcutPath, InstalledExe);

            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Util.Version);
            key.SetValue("Publisher", Util.Publisher);
            key.SetValue("URLInfoAbout", Util.Homepage);
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + InstalledExe + "\" --uninstall --quiet");
        }

        /// <summary>--hello makes the new copy greet the user even when a settings file is there.</summary>
        public static void LaunchInstalled()
        {
            Process.Start(new ProcessStartInfo(InstalledExe, "--hello") { UseShellExecute = false });
        }

        /// <summary>Stops the running copy and removes all that Install made. Logs a failure rather than throwing.</summary>
        public static void Uninstall(bool quiet)
        {
            if (!quiet && MessageBox.Show("Uninstall Quickdraw? Your settings and log in " + Settings.Folder + " are kept.",
                    AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                QuitRunningCopy(signalAlways: true);
                SetStartup(false, null);
                File.Delete(ShortcutPath);
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                DeleteInstallFolderLater();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (!quiet) MessageBox.Show("Could not uninstall: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!quiet) MessageBox.Show("Quickdraw has been uninstalled.", AppName);
        }

        /// <summary>
        /// Sets the Quit event that App.ListenForSignals waits on, and waits for every other
        /// process of the installed exe to end, so its file can be replaced or deleted.
        /// </summary>
        static void QuitRunningCopy(bool signalAlways)
        {
            int self = Process.GetCurrentProcess().Id;
            var running = Process.GetProcessesByName(AppName).Where(p => p.Id != self && IsInstalledProcess(p)).ToList();
            if (signalAlways || running.Count > 0)
            {
                try
                {
                    using var quit = EventWaitHandle.OpenExisting(@"Local\Quickdraw.Quit");
                    quit.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { }   // no copy is listening
            }
            foreach (var p in running)
                using (p) p.WaitForExit(5000);
        }

        static bool IsInstalledProcess(Process p)
        {
            // A process that has exited, or can't be opened, has no path to read.
            try { return IsInstalledExe(p.MainModule.FileName); }
            catch { return false; }
        }

        static void CreateShortcut(string lnkPath, string target)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try
            {
                dynamic lnk = shell.CreateShortcut(lnkPath);
                lnk.TargetPath = target;
                lnk.WorkingDirectory = Path.GetDirectoryName(target);
                lnk.Save();
            }
            finally { Marshal.ReleaseComObject(shell); }
        }

        /// <summary>
        /// The uninstaller may be the installed exe itself, which can't delete its own folder while
        /// it runs, so a short-lived PowerShell waits for this process to exit and deletes it.
        /// </summary>
        static void DeleteInstallFolderLater()
        {
            if (!Directory.Exists(InstallDir)) return;
            // Single quotes keep PowerShell from expanding anything in the path; a quote inside is doubled.
            string dir = InstallDir.Replace("'", "''");
            string script = $"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; " +
                            $"Remove-Item -LiteralPath '{dir}' -Recurse -Force";
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
        }
    }
}
