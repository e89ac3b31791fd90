/*
 * Startup reads the command line and picks one path: the two render modes draw the switcher to an
 * image and exit, install and uninstall hand off to Installer and exit, a copy not at the install
 * path shows the installer window unless given --run, and otherwise RunApp starts the switcher.
 * RunApp keeps one running instance per session through a named mutex. It builds the wheel window,
 * MRU tracker, keyboard hook and Switcher, and hook commands are posted to the UI thread. A
 * background thread waits on named Quit and Show events, and OnExit disposes the parts that RunApp
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quickdraw
{
    public partial class App : System.Windows.Application
    {
        System.Threading.Mutex _mutex;
        System.Threading.EventWaitHandle _quitEvent;
        System.Threading.EventWaitHandle _showEvent;
        KeyboardHook _hook;
        MruTracker _mru;
        TrayIcon _tray;
        Switcher _switcher;
        WheelWindow _wheel;

        static App()
        {
            // Set in the static constructor, so the switch is in place before this App creates any
            // window.
            System.AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
        }

        // ----------------------------------------------------------------- startup

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string[] args = e.Args;

            // Marking the exception handled keeps the process alive. The null-conditional covers
            // exceptions raised before RunApp has built the switcher.
            DispatcherUnhandledException += (_, a) => { Log.Error(a.Exception); a.Handled = true; _switcher?.Reset(); };
            // This handler only logs; it cannot keep the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Error(a.ExceptionObject);

            // Only the two render modes are inside this try, and a failure there exits with code
            // 1.
            try
            {
                if (args.Length >= 2 && args[0] == "--render")
                {
                    // For example, "--render out.png 3" selects item 3; a missing or non-numeric
                    // third argument selects 1.
                    RenderLive(args[1], args.Length >= 3 && int.TryParse(args[2], out int s) ? s : 1);
                    Shutdown();
                    return;
                }
                if (args.Length >= 2 && args[0] == "--render-demo")
                {
                    RenderDemo(args[1], args.Length >= 3 ? args[2] : null);
                    Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Shutdown(1);
                return;
            }

            // Contains matches the flag at any position, and this check comes before --install, so
            // uninstall wins when both flags are given.
            if (args.Contains("--uninstall"))
            {
                Installer.Uninstall(quiet: args.Contains("--quiet"));
                Shutdown();
                return;
            }

            if (args.Contains("--install"))
            {
                try
                {
                    Installer.Install(
                        enableStartup: !args.Contains("--no-startup"),
                        desktopShortcut: !args.Contains("--no-desktop"));
                    if (!args.Contains("--no-launch")) Installer.LaunchInstalled();
                    Shutdown();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    Shutdown(1);
                }
                return;
            }

            // Running from somewhere the user double-clicked is almost certainly really the installer with
            // no arguments; a copy already at the install path runs normally.
            if (!Installer.IsRunningInstalled && !args.Contains("--run"))
            {
                var w = new InstallerWindow();
                w.Closed += (_, _) => Shutdown();
                w.Show();
                return;
            }

            RunApp(args);
        }

        void RunApp(string[] args)
        {
            // created is false when another process in this session already holds the name. The
            // field keeps the mutex alive for the whole run.
            _mutex = new System.Threading.Mutex(true, @"Local\Quickdraw.Singleton", out bool created);
            if (!created)
            {
                try
                {
                    // OpenExisting throws if the first instance has not yet created its Show
                    // event; the catch ignores this, and this copy still exits.
                    using var ev = System.Threading.EventWaitHandle.OpenExisting(@"Local\Quickdraw.Show");
                    ev.Set();
                }
                catch { }
                Shutdown();
                return;
            }

            // Checked before Load, so it records whether the file existed at launch.
            bool firstRun = !File.Exists(Settings.FilePath);
            var settings = Settings.Load();

            _wheel = new WheelWindow();
            _mru = new MruTracker();
            _mru.Start();

            // The callback posts to the dispatcher at Send priority rather than calling the
            // switcher directly. _switcher is still null here, and the null-conditional covers
            // that.
            _hook = new KeyboardHook(cmd => Dispatcher.BeginInvoke(new Action(() => _switcher?.Handle(cmd)),
                System.Windows.Threading.DispatcherPriority.Send));
            // The switcher takes the hook, so the hook is constructed first but only started once
            // the switcher exists.
            _switcher = new Switcher(_wheel, _hook, _mru, settings);

            _hook.Start();
            if (!_hook.IsInstalled)
                System.Windows.MessageBox.Show("Could not install the keyboard hook, so Alt+Tab can't be taken over. See the log in %APPDATA%\\Quickdraw.",
                    "Quickdraw");

            _tray = new TrayIcon(_hook, ReloadSettings, () => Shutdown());

            if (firstRun || args.Contains("--hello")) SayHello();

            ListenForSignals();

            // Prewarm: enumerate now so the icon cache is hot and the first Alt+Tab isn't a cold start.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at ApplicationIdle, after startup work, with no foreground window and the
                // real MRU tracker, so the icon cache fills before the first Alt+Tab. Errors are
                // only logged.
                try { WindowEnumerator.Enumerate(_wheel.Handle, IntPtr.Zero, _mru); }
                catch (Exception ex) { Log.Error(ex); }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            Log.Info("started " + Util.Version + " from " + Util.ExePath);
        }

        void SayHello()
        {
            _tray?.ShowBalloon("Quickdraw is running",
                "Hold Alt and press Tab. Right-click this icon for options.");
        }

        void ListenForSignals()
        {
            // These names match the Show event that a second instance opens in RunApp. AutoReset
            // means one Set wakes one wait.
            _quitEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\Quickdraw.Quit");
            _showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\Quickdraw.Show");
            var t = new System.Threading.Thread(() =>
            {
                var handles = new System.Threading.WaitHandle[] { _quitEvent, _showEvent };
                while (true)
                {
                    // WaitAny returns the lowest signalled index, so Quit wins when both events
                    // are set. Quit shuts down and ends the loop; Show only shows the greeting
                    // again.
                    int i = System.Threading.WaitHandle.WaitAny(handles);
                    if (i == 0) { Dispatcher.BeginInvoke(new Action(() => Shutdown())); break; }
                    Dispatcher.BeginInvoke(new Action(SayHello));
                }
            }) { IsBackground = true, Name = "Quickdraw signals" };
            t.Start();
        }

        void ReloadSettings()
        {
            // Replaces the whole settings object; nothing is merged.
            if (_switcher != null) _switcher.Settings = Settings.Load();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The switcher is reset before the hook is disposed, then the other parts. AllowClose
            // is set before Close.
            _switcher?.Reset();
            _hook?.Dispose();
            _mru?.Dispose();
            _tray?.Dispose();
            if (_wheel != null) { _wheel.AllowClose = true; _wheel.Close(); }
            _mutex?.Dispose();
            base.OnExit(e);
        }

        // ------------------------------------------------------------ test harness

        static void RenderLive(string path, int selected)
        {
            var mi = new Native.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFO>() };
            // The point (0,0) with MONITOR_DEFAULTTOPRIMARY yields the primary monitor's bounds
            // for the capture.
            Native.GetMonitorInfo(Native.MonitorFromPoint(new Native.POINT { X = 0, Y = 0 }, Native.MONITOR_DEFAULTTOPRIMARY), ref mi);
            var wheel = new WheelWindow();
            var items = WindowEnumerator.Enumerate(wheel.Handle, Native.GetForegroundWindow(), null);
            var shot = ScreenCapture.Capture(mi.rcMonitor, 4);
            // Clamped to the item range: with 5 items, a request for 9 selects 4. With no items,
            // Math.Max gives 0.
            wheel.RenderToFile(shot, items, Util.Clamp(selected, 0, Math.Max(0, items.Count - 1)), Settings.Load(), path);
        }

        static void RenderDemo(string path, string previewPath)
        {
            // Sample open-window set with real icons and places so the composite is also a real-usage render.
            BitmapSource preview = null;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            (string title, string aumid, string exe, string app, double mb, double hours, bool minimized)[] raw =
            {
                ("portfolio — Visual Studio Code", null, System.IO.Path.Combine(local, @"Programs\Microsoft VS Code\Code.exe"), "Visual Studio Code", 640, 26, false),
                ("Jordan Reyes — Web Developer & SEO", null, System.IO.Path.Combine(pf, @"BraveSoftware\Brave-Browser\Application\brave.exe"), "Brave", 910, 31, false),
                ("Downloads", null, System.IO.Path.Combine(sys, @"explorer.exe"), "File Explorer", 270, 36, false),
                ("Windows PowerShell", "Microsoft.WindowsTerminal_8wekyb3d8bbwe!App", null, "Terminal", 120, 3, false),
                ("Media Player", "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", null, "Media Player", 180, 1.2, true),
                ("notes.txt - Notepad", "Microsoft.WindowsNotepad_8wekyb3d8bbwe!App", null, "Notepad", 60, 5, false),
                ("Calculator", "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App", null, "Calculator", 40, 0.5, false),
            };
            var items = new List<WindowItem>();
            foreach (var r in raw)
            {
                // An exe path is passed only if the file exists; otherwise the cache keys on the
                // AUMID. With neither, the key is "hwnd:0", which is not cached.
                var info = AppInfoCache.Get(IntPtr.Zero, r.aumid, r.exe != null && File.Exists(r.exe) ? r.exe : null);
                // Apps with no resolvable icon are dropped, so the demo set shrinks on machines
                // missing some of them. Pid 1000 + items.Count numbers the kept entries in order.
                if (info.Icon == null) continue;
                items.Add(new WindowItem
                {
                    Title = r.title, AppName = string.IsNullOrWhiteSpace(info.Name) ? r.app : info.Name,
                    Icon = info.Icon, ExePath = r.exe, Pid = (uint)(1000 + items.Count),
                    Minimized = r.minimized,
                    DemoMemory = (long)(r.mb * 1024 * 1024),
                    DemoUptime = TimeSpan.FromHours(r.hours),
                });
            }

            if (previewPath != null && File.Exists(previewPath))
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not kept open after
                // loading.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(System.IO.Path.GetFullPath(previewPath));
                bi.EndInit();
                bi.Freeze();
                preview = bi;
            }

            // The same source is drawn at two sizes, 1280×800 and 320×200.
            var shot = new ScreenShot(MakePreview(1280, 800, preview), MakePreview(320, 200, preview));
            // Index 1 picks the second item when there are at least two, and the first when there
            // is one.
            new WheelWindow().RenderToFile(shot, items, Math.Min(1, items.Count - 1), new Settings(), path,
                scale: 2, preview: preview);
        }

        // Desktop stand-in for the demo: the supplied preview image, or a plain gradient.
        static BitmapSource MakePreview(int w, int h, BitmapSource preview)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var rect = new Rect(0, 0, w, h);
                if (preview != null)
                    dc.DrawImage(preview, rect);
                else
                    dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(20, 58, 52), Color.FromRgb(59, 30, 79), 35), null, rect);
            }
            // At 96 DPI the bitmap is exactly w×h pixels, and Freeze makes it immutable once
            // rendered.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }
    }
}
