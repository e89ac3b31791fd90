using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace Quickdraw;

internal sealed class WindowItem
{
    public IntPtr Hwnd;
    public uint Pid;
    public string? ExePath;
    public string ExeName => ExePath == null ? "" : Path.GetFileName(ExePath);
    public string Title = "";
    public string AppName = "";
    public string? Aumid;
    public ImageSource? Icon;
    public bool Minimized;

    // demo mode
    public long? DemoMemory;
    public TimeSpan? DemoUptime;
}

internal static class WindowEnumerator
{
    // Windows with an MRU stamp come first, most recent first; windows that
    // never took foreground sort after them in Z-order.
    public static List<WindowItem> Enumerate(IntPtr exclude, IntPtr foreground, MruTracker? mru)
    {
        // Collect the switchable windows in Z-order.
        var ordered = new List<IntPtr>();
        var proc = new Native.EnumWindowsProc((h, _) =>
        {
            if (h != exclude && IsAltTabWindow(h)) ordered.Add(h);
            return true;
        });
        Native.EnumWindows(proc, IntPtr.Zero);
        // Keeps the delegate alive until EnumWindows returns, so the GC cannot collect it while
        // native code still calls it.
        GC.KeepAlive(proc);

        var zIndex = new Dictionary<IntPtr, int>();
        // Position in Z-order, 0 at the top, used as the last tiebreak.
        for (int i = 0; i < ordered.Count; i++) zIndex[ordered[i]] = i;

        if (mru != null)
        {
            // Descending on a bool puts stamped windows first, then higher stamps, then Z-order;
            // e.g. stamps A=5, B=0, C=9 give C, A, B.
            ordered = ordered
                .OrderByDescending(h => mru.Stamp(h) > 0)
                .ThenByDescending(h => mru.Stamp(h))
                .ThenBy(h => zIndex[h])
                .ToList();
        }

        // The current foreground window (or its root owner) goes first.
        var current = foreground;
        // A foreground window that is not listed, such as an owned dialog, is matched through its
        // root owner.
        if (!ordered.Contains(current) && current != IntPtr.Zero)
            current = Native.GetAncestor(current, Native.GA_ROOTOWNER);
        int ci = ordered.IndexOf(current);
        // Index 0 is already first; -1 leaves the order unchanged.
        if (ci > 0) { ordered.RemoveAt(ci); ordered.Insert(0, current); }

        // Describe() goes out to the EXE for version info and to the shell for
        // AppUserModelIDs; when half the stack is busy that is the part that
        // stalls, so it sits outside the callback.
        var list = new List<WindowItem>(ordered.Count);
        foreach (var h in ordered)
        {
            // A window that fails to describe is logged and left out rather than aborting the
            // whole list.
            try { list.Add(Describe(h)); }
            catch (Exception e) { Log.Error(e); }
        }
        return list;
    }

    // Classes that show up in the window list but are chrome, not content.
    private static readonly HashSet<string> IgnoredClasses = new(StringComparer.Ordinal)
    {
        "Progman",          // desktop
        "WorkerW",          // desktop wallpaper host
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd",
    };

    public static bool IsAltTabWindow(IntPtr hwnd)
    {
        if (!Native.IsWindowVisible(hwnd)) return false;

        // Widened to long so the style masks test the same way in 32- and 64-bit processes.
        long ex = (long)Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
        bool toolWindow = (ex & Native.WS_EX_TOOLWINDOW) != 0;
        bool appWindow = (ex & Native.WS_EX_APPWINDOW) != 0;
        if (toolWindow && !appWindow) return false;
        if ((ex & Native.WS_EX_NOACTIVATE) != 0 && !appWindow) return false;

        // Owned without APPWINDOW -> it's a palette/dialog; list the owner instead.
        if (!appWindow && LastVisibleActivePopup(Native.GetAncestor(hwnd, Native.GA_ROOTOWNER)) != hwnd) return false;

        if (Native.GetWindowTextLength(hwnd) == 0) return false;
        if (Native.IsCloaked(hwnd)) return false;
        if (IgnoredClasses.Contains(Native.GetClass(hwnd))) return false;

        return true;
    }

    private static IntPtr LastVisibleActivePopup(nint hwnd)
    {
        // Capped at 32 steps so a popup chain that never settles cannot loop forever.
        for (int i = 0; i < 32; i++)
        {
            var popup = Native.GetLastActivePopup(hwnd);
            if (Native.IsWindowVisible(popup)) return popup;
            // The window returned itself and is invisible, so there is nothing to list.
            if (popup == hwnd) return IntPtr.Zero;
            hwnd = popup;
        }
        return IntPtr.Zero;
    }

    private static WindowItem Describe(IntPtr hwnd)
    {
        var item = new WindowItem
        {
            Hwnd = hwnd,
            Title = Native.GetTitle(hwnd),
            Minimized = Native.IsIconic(hwnd),
        };
        Native.GetWindowThreadProcessId(hwnd, out uint pid);

        // UWP/WinUI windows live in a frame host whose pid belongs to ApplicationFrameHost;
        // the real process is the first child that doesn't share the frame's pid.
        if (Native.GetClass(hwnd) == "ApplicationFrameWindow")
        {
            // Copied so the callback compares against the frame's pid while it overwrites pid;
            // with no differing child, pid stays the frame's.
            uint framePid = pid;
            var p = new Native.EnumWindowsProc((child, _) =>
            {
                Native.GetWindowThreadProcessId(child, out uint cpid);
                // Returning false stops the enumeration at the first match.
                if (cpid != framePid) { pid = cpid; return false; }
                return true;
            });
            Native.EnumChildWindows(hwnd, p, IntPtr.Zero);
            GC.KeepAlive(p);
        }
        item.Pid = pid;

        string? procAumid = null;
        var ph = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (ph != IntPtr.Zero)
        {
            try
            {
                var sb = new StringBuilder(1024);
                // Passed in characters; on success it holds the length written.
                uint cap = (uint)sb.Capacity;
                if (Native.QueryFullProcessImageName(ph, 0, sb, ref cap)) item.ExePath = sb.ToString();

                uint len = 512;
                var ab = new StringBuilder((int)len);
                // Zero means success; otherwise procAumid stays null.
                if (Native.GetApplicationUserModelId(ph, ref len, ab) == 0) procAumid = ab.ToString();
            }
            finally { Native.CloseHandle(ph); }
        }

        // Per-window AUMID is what actually decides the taskbar button —
        // Chromium and Firefox multiplex many web apps through one process.
        item.Aumid = AppInfoCache.WindowAumid(hwnd) ?? procAumid;

        var info = AppInfoCache.Get(hwnd, item.Aumid, item.ExePath);
        item.AppName = info.Name;
        item.Icon = info.Icon;
        // Without an app name, the window title is shown instead.
        if (string.IsNullOrWhiteSpace(item.AppName)) item.AppName = item.Title;
        return item;
    }
}
