using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quickdraw
{
    /// <summary>
    /// A low-level keyboard hook that turns Alt+Tab and the keys of a running session into
    /// <see cref="HookCommand"/> values, and swallows those keys so Windows' own Alt+Tab never
    /// shows.
    /// </summary>
    internal sealed class KeyboardHook : IDisposable
    {
        readonly Action<HookCommand> _onCommand;
        // Held in a field for the hook's lifetime, so the GC cannot collect the delegate while
        // Windows still calls it.
        readonly Native.LowLevelKeyboardProc _proc;
        IntPtr _hook;
        uint _threadId;
        // Written by the UI thread and read by the hook thread.
        volatile bool _session, _enabled = true;

        public KeyboardHook(Action<HookCommand> onCommand)
        {
            _onCommand = onCommand;
            _proc = OnKey;
        }

        public bool IsInstalled => _hook != IntPtr.Zero;

        /// <summary>While false every key passes through untouched and no session starts.</summary>
        public bool Enabled { get => _enabled; set => _enabled = value; }

        /// <summary>
        /// Installs the hook on a thread of its own, whose only work is to wait for messages, so the
        /// hook answers at once even while the UI thread is busy. Returns once the hook is in place
        /// or has failed.
        /// </summary>
        public void Start()
        {
            using var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                _threadId = Native.GetCurrentThreadId();
                IntPtr hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
                if (hook == IntPtr.Zero) Log.Error("keyboard hook not installed, error " + Marshal.GetLastWin32Error());
                _hook = hook;
                ready.Set();
                if (hook == IntPtr.Zero) return;
                // Windows calls the hook while this thread waits in GetMessage; WM_QUIT ends it.
                while (Native.GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
                Native.UnhookWindowsHookEx(hook);
            }) { IsBackground = true, Name = "Quickdraw keyboard hook" }.Start();
            ready.Wait();
        }

        /// <summary>Ends the session, so the keys it took pass through again.</summary>
        public void EndSession() => _session = false;

        IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Windows drops a slow low-level hook, so this only decides, hands the command on and
            // returns.
            if (nCode == Native.HC_ACTION)
            {
                var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
                HookCommand? cmd = Decide((int)k.vkCode, (k.flags & Native.LLKHF_UP) != 0, (k.flags & Native.LLKHF_INJECTED) != 0,
                    (k.flags & Native.LLKHF_ALTDOWN) != 0, Native.IsDown(Native.VK_SHIFT), out bool swallow);
                if (cmd is { } c) _onCommand(c);
                // A nonzero result keeps the key from the rest of the hook chain and the system.
                if (swallow) return (IntPtr)1;
            }
            return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        /// <summary>
        /// The key rules: which command a key event gives, if any, and whether it is swallowed.
        /// Tab with Alt held starts a session; inside it Tab steps, Esc cancels, Delete closes the
        /// selection, Enter switches at once, and Alt going up switches.
        /// </summary>
        internal HookCommand? Decide(int vk, bool up, bool injected, bool alt, bool shift, out bool swallow)
        {
            swallow = false;
            // Keys the program injects itself (the dummy key, the Alt tap) make no command.
            if (!Enabled || injected) return null;

            if (!_session)
            {
                if (vk != Native.VK_TAB || up || !alt) return null;
                _session = true;
                swallow = true;
                return shift ? HookCommand.OpenReverse : HookCommand.Open;
            }

            // Alt's key-up is let through, so Alt is never left down.
            if (vk == Native.VK_MENU || vk == Native.VK_LMENU || vk == Native.VK_RMENU)
                return up ? HookCommand.Commit : null;

            HookCommand cmd;
            switch (vk)
            {
                case Native.VK_TAB: cmd = shift ? HookCommand.Prev : HookCommand.Next; break;
                case Native.VK_ESCAPE: cmd = HookCommand.Cancel; break;
                case Native.VK_DELETE: cmd = HookCommand.CloseSelected; break;
                case Native.VK_RETURN: cmd = HookCommand.CommitNow; break;
                default: return null;   // Shift and every other key pass through
            }
            // Both halves of the press are swallowed; the command comes with the key-down.
            swallow = true;
            return up ? null : cmd;
        }

        /// <summary>Ends the hook thread, which removes the hook.</summary>
        public void Dispose()
        {
            if (_hook != IntPtr.Zero) Native.PostThreadMessage(_threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _hook = IntPtr.Zero;
        }
    }
}
