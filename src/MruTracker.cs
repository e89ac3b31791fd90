using System;
using System.Collections.Generic;

namespace Quickdraw
{
    /// <summary>
    /// Orders windows by use: each window that comes to the foreground gets a higher stamp than
    /// any before it.
    /// </summary>
    internal sealed class MruTracker : IDisposable
    {
        readonly Dictionary<IntPtr, long> _stamps = new();
        // Held in a field for the hook's lifetime, so the GC cannot collect the delegate while
        // Windows still calls it.
        readonly Native.WinEventProc _proc;
        IntPtr _hook;
        long _last;

        public MruTracker()
        {
            _proc = OnForeground;
        }

        /// <summary>
        /// Listens out of context, so the callbacks arrive on this (the UI) thread as its
        /// dispatcher pumps messages.
        /// </summary>
        public void Start()
        {
            _hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
            if (_hook == IntPtr.Zero) Log.Error("foreground hook not installed; windows keep Z-order");
        }

        /// <summary>0 for a window that never came to the foreground.</summary>
        public long Stamp(IntPtr hwnd) => _stamps.TryGetValue(hwnd, out long s) ? s : 0;

        void OnForeground(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
        {
            if (hwnd == IntPtr.Zero) return;
            // An owned dialog stamps its root owner, the window that the list holds.
            IntPtr root = Native.GetAncestor(hwnd, Native.GA_ROOTOWNER);
            _stamps[root != IntPtr.Zero ? root : hwnd] = ++_last;
        }

        public void Dispose()
        {
            if (_hook != IntPtr.Zero) Native.UnhookWinEvent(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
