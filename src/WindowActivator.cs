using System;
using System.Runtime.InteropServices;

namespace Quickdraw;

internal static class WindowActivator
{
    // Windows refuses SetForegroundWindow from a process that doesn't own the
    // current foreground window. Synthesizing input makes us the last-input
    // owner, which satisfies that gate.
    public static void SendDummyKey()
    {
        // A key-down followed by a key-up of the same dummy key, so no key is left held after the
        // call.
        var inputs = new Native.INPUT[2];
        inputs[0].type = Native.INPUT_KEYBOARD;
        inputs[0].U.ki.wVk = Native.VK_DUMMY;
        inputs[1].type = Native.INPUT_KEYBOARD;
        inputs[1].U.ki.wVk = Native.VK_DUMMY;
        inputs[1].U.ki.dwFlags = Native.KEYEVENTF_KEYUP;
        Native.SendInput(2, inputs, Marshal.SizeOf<Native.INPUT>());
    }

    // A full synthesized Alt tap, for when no Alt is physically held.
    private static void SendAltTap()
    {
        // The dummy press between Alt down and Alt up keeps this from reading as a bare Alt tap.
        var v = new[] { Native.VK_MENU, Native.VK_DUMMY, Native.VK_DUMMY, Native.VK_MENU };
        var f = new[] { 0u, 0u, Native.KEYEVENTF_KEYUP, Native.KEYEVENTF_KEYUP };
        var inputs = new Native.INPUT[4];
        for (int i = 0; i < 4; i++)
        {
            inputs[i].type = Native.INPUT_KEYBOARD;
            inputs[i].U.ki.wVk = v[i];
            inputs[i].U.ki.dwFlags = f[i];
        }
        Native.SendInput(4, inputs, Marshal.SizeOf<Native.INPUT>());
    }

    public static void Activate(IntPtr hwnd)
    {
        // Zero or stale handles are ignored without error.
        if (hwnd == IntPtr.Zero || !Native.IsWindow(hwnd)) return;
        // Restore first so a minimized window comes up visible once it gets focus.
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);

        if (Native.GetForegroundWindow() == hwnd) return;

        // Cheap first try.
        if (Native.SetForegroundWindow(hwnd)) return;

        // Still not foreground: synthesize input. If Alt is physically down,
        // a dummy key is enough (and never pops the Start menu); otherwise full tap.
        if (!Native.IsDown(Native.VK_MENU)) SendAltTap();
        else SendDummyKey();

        if (Native.SetForegroundWindow(hwnd)) return;

        // Last resort: borrow the foreground thread's input state.
        uint foreTid = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _);
        uint myTid = Native.GetCurrentThreadId();
        // Attach only to an existing thread other than our own; attaching a thread to itself
        // fails.
        bool attached = foreTid != 0 && foreTid != myTid && Native.AttachThreadInput(myTid, foreTid, true);
        try
        {
            Native.BringWindowToTop(hwnd);
            Native.SetForegroundWindow(hwnd);
        }
        finally
        {
            // Detach only what was attached, even if the calls above throw.
            if (attached) Native.AttachThreadInput(myTid, foreTid, false);
        }
    }
}
