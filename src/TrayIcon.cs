/*
 * Builds the notification-area icon and its context menu. It routes menu clicks to the keyboard
 * hook, the installer, and the two callbacks passed in for reloading settings and exiting. The
 * Enabled item switches the hook on or off and updates the tooltip, and double-clicking the icon
 * flips that same item. Dispose hides the icon and releases both it and its image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Quickdraw
{
    /// <summary>
    /// The tray icon and its menu: pause, autostart, settings, log folder, uninstall and exit.
    /// </summary>
    internal sealed class TrayIcon : IDisposable
    {
        readonly NotifyIcon _icon;
        readonly Icon _iconImage;
        readonly ToolStripMenuItem _enabled;
        readonly ToolStripMenuItem _startup;
        readonly KeyboardHook _hook;

        public TrayIcon(KeyboardHook hook, Action reloadSettings, Action exit)
        {
            _hook = hook;
            _iconImage = LoadIcon();
            _enabled = new ToolStripMenuItem("Enabled (Alt+Tab opens the wheel)") { Checked = true, CheckOnClick = true };
            // This handler uses _icon, which is assigned only at the end of the constructor; the
            // handler runs on a click, after construction has finished.
            _enabled.CheckedChanged += (_, _) =>
            {
                _hook.Enabled = _enabled.Checked;
                _icon.Text = _enabled.Checked ? "Quickdraw: on" : "Quickdraw: paused";
            };
            // The initial Checked value is set before the handler is attached, so building the
            // menu does not rewrite the autostart setting. Only a user click calls SetStartup.
            _startup = new ToolStripMenuItem("Start with Windows") { Checked = Installer.IsStartupEnabled(), CheckOnClick = true };
            _startup.CheckedChanged += (_, _) =>
            {
                Installer.SetStartup(_startup.Checked, Util.ExePath);
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Quickdraw " + Util.Version) { Enabled = false });   // greyed out like a heading
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_enabled);
            menu.Items.Add(_startup);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Edit settings", null, (_, _) => Open(Settings.FilePath));
            menu.Items.Add("Reload settings", null, (_, _) => reloadSettings());
            menu.Items.Add("Open log folder", null, (_, _) => Open(Settings.Folder));
            menu.Items.Add(new ToolStripSeparator());
            // The Uninstall item is added only when Installer.IsRunningInstalled is true. It
            // starts this same exe with --uninstall as a separate process.
            if (Installer.IsRunningInstalled)
                menu.Items.Add("Uninstall…", null, (_, _) => Process.Start(
                    new ProcessStartInfo(Util.ExePath, "--uninstall") { UseShellExecute = false }));
            menu.Items.Add("Exit", null, (_, _) => exit());

            _icon = new NotifyIcon { Icon = _iconImage, Text = "Quickdraw: on", ContextMenuStrip = menu, Visible = true };
            // Setting Checked here raises CheckedChanged, so a double-click pauses or resumes the
            // hook just as the menu item does.
            _icon.DoubleClick += (_, _) => _enabled.Checked = !_enabled.Checked;
        }

        public void ShowBalloon(string title, string text)
        {
            _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.None);
        }

        static void Open(string path)
        {
            // Shell execute opens a file in its associated program and a folder in Explorer.
            // Failures are logged, not thrown.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception e) { Log.Error(e); }
        }

        /// <summary>
        /// The bundled icon at small-icon size, or the stock application icon if it cannot be
        /// loaded.
        /// </summary>
        static Icon LoadIcon()
        {
            try
            {
                var info = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/quickdraw.ico"));
                // GetResourceStream returns null when the resource is missing, which falls through
                // to the stock icon.
                if (info is not null)
                    using (var stream = info.Stream)
                        return new Icon(stream, SystemInformation.SmallIconSize);
            }
            catch (Exception e) { Log.Error(e); }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            _icon.Visible = false;
            _icon.Dispose();
            _iconImage.Dispose();
        }
    }
}
