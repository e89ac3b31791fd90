/*
 * Drives one Alt+Tab session as a small state machine. It moves from Closed to Pending once the
 * hook reports Alt+Tab, to Shown when the wheel appears, and back to Closed on commit, cancel or
 * error. Commands from the keyboard hook arrive through Handle, and the wheel's mouse events feed
 * the same Step, Commit, Cancel and CloseWindow paths, all sharing _items and the selected index
 * _sel. Two dispatcher timers run alongside: one shows the wheel after the configured delay, the
 * other polls the Alt key every 60 ms and commits when it is released. Commit, Cancel and Reset
 * all finish through End, which stops both timers and ends the hook session.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Quickdraw
{
    /// <summary>
    /// Runs an Alt+Tab session: picks the windows, shows the wheel after the delay, steps
    /// the selection, and switches to, closes or cancels back to a window.
    /// </summary>
    internal sealed class Switcher
    {
        readonly WheelWindow _wheel;
        readonly KeyboardHook _hook;
        readonly MruTracker _mru;
        readonly DispatcherTimer _showTimer;
        readonly DispatcherTimer _altPoll;
        /// <summary>
        /// Not readonly: the Settings setter swaps in reloaded settings, and later Open and Show
        /// calls read them.
        /// </summary>
        Settings _s;
        State _state = State.Closed;
        /// <summary>
        /// Index into _items of the highlighted window. Step, the wheel's select handler and the
        /// refresh after a close keep it in range.
        /// </summary>
        int _sel;
        IntPtr _origFg;
        List<WindowItem> _items = new List<WindowItem>();
        Native.RECT _monitor;

        enum State { Closed, Pending, Shown }

        public Switcher(WheelWindow wheel, KeyboardHook hook, MruTracker mru, Settings settings)
        {
            _wheel = wheel; _hook = hook; _mru = mru; _s = settings;

            // Shows the wheel once Alt+Tab has been held for ShowDelayMs.
            _showTimer = new DispatcherTimer(DispatcherPriority.Send);
            _showTimer.Tick += (_, _) => Show();

            // Alt going up ends the session and switches to the selection.
            _altPoll = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(60) };
            // This is what finishes a quick Alt+Tab: if Alt is released while the session is still
            // Pending, Commit switches to _sel without the wheel ever being shown.
            _altPoll.Tick += (_, _) => { if (_state != State.Closed && !Native.IsDown(Native.VK_MENU)) Commit(_sel); };

            _wheel.SelectRequested += i =>
            {
                if (_state != State.Shown || i < 0 || i >= _items.Count) return;
                _sel = i;
                _wheel.SetSelected(i, fromKeyboard: false);
            };
            _wheel.CommitRequested += Commit;
            _wheel.CancelRequested += Cancel;
            _wheel.CloseRequested += CloseWindow;
        }

        public Settings Settings { set => _s = value; }

        public void Handle(HookCommand cmd)
        {
            try
            {
                switch (cmd)
                {
                    case HookCommand.Open:         Open(reverse: false); break;
                    case HookCommand.OpenReverse:  Open(reverse: true); break;
                    case HookCommand.Next:         Step(+1); break;
                    case HookCommand.Prev:         Step(-1); break;
                    case HookCommand.Commit:
                    case HookCommand.CommitNow:    Commit(_sel); break;
                    case HookCommand.Cancel:       Cancel(); break;
                    case HookCommand.CloseSelected: CloseWindow(_sel); break;
                }
            }
            catch (Exception ex) { Log.Error(ex); Reset(); }
        }

        void Open(bool reverse)
        {
            if (_state != State.Closed) { Step(reverse ? -1 : +1); return; }   // hold Alt, tap Tab

            WindowActivator.SendDummyKey();
            _origFg = Native.GetForegroundWindow();
            _items = WindowEnumerator.Enumerate(_wheel.Handle, _origFg, _mru);

            // With nothing to switch to, the hook session ends at once and the state stays Closed,
            // so no timer starts. Otherwise a forward open selects index 1, or 0 when the list
            // holds a single window.
            if (_items.Count == 0) { _hook.EndSession(); return; }

            // Shift+Alt+Tab starts from the far end of the list.
            _sel = reverse ? _items.Count - 1 : Math.Min(1, _items.Count - 1);
            _monitor = PickMonitor();
            _state = State.Pending;
            // The Alt poll starts before the wheel shows, so releasing Alt during the delay still
            // commits.
            _altPoll.Start();

            // A quick Alt+Tab (hold Alt, tap Tab, let go inside ShowDelayMs) just switches,
            // with no screenshot, no wheel and no flash. Anything held longer shows the
            // wheel.
            if (_s.ShowDelayMs <= 0) Show();
            else { _showTimer.Interval = TimeSpan.FromMilliseconds(_s.ShowDelayMs); _showTimer.Start(); }
        }

        void Show()
        {
            _showTimer.Stop();
            // Returns early for a timer tick or Step that arrives after the session was committed,
            // cancelled or already shown.
            if (_state != State.Pending) return;

            ScreenShot shot = ScreenCapture.Capture(_monitor, 4);
            _state = State.Shown;
            _wheel.Present(shot, _monitor, _items, _sel, _s);
        }

        void Step(int delta)
        {
            int n = _items.Count;
            if (_state == State.Closed || n == 0) return;
            // With 5 items, _sel 0 and delta -1: C# gives -1 % 5 = -1, then (-1 + 5) % 5 = 4, the
            // last slot.
            _sel = ((_sel + delta) % n + n) % n;    // wraps around both ends
            // Tapping Tab again during the delay shows the wheel at once instead of waiting.
            if (_state == State.Pending) Show();
            else _wheel.SetSelected(_sel, fromKeyboard: true);
        }

        void Commit(int index)
        {
            if (_state == State.Closed) return;
            bool wasShown = _state == State.Shown;
            // End runs first, so the timers and the hook session are stopped before focus moves.
            // An index outside _items, such as -1, still ends the session but activates nothing.
            End();
            IntPtr target = index >= 0 && index < _items.Count ? _items[index].Hwnd : IntPtr.Zero;
            if (target != IntPtr.Zero) WindowActivator.Activate(target);
            if (wasShown) _wheel.Dismiss();
        }

        void Cancel()
        {
            if (_state == State.Closed) return;
            bool wasShown = _state == State.Shown;
            End();
            // Cancelling while only Pending leaves focus alone: the original window was never
            // left, so there is nothing to restore.
            if (wasShown) { WindowActivator.Activate(_origFg); _wheel.Dismiss(); }
        }

        void CloseWindow(int index)
        {
            if (_state == State.Closed || index < 0 || index >= _items.Count) return;

            // Politely, so the app gets its save prompts.
            Native.PostMessage(_items[index].Hwnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            // Closing a window during the delay shows the wheel, so the refreshed list can be
            // seen.
            if (_state == State.Pending) Show();

            // Each close gets its own one-shot timer that re-reads the window list after 350 ms,
            // but only while the wheel is still shown, so a tick after the session ended does
            // nothing. An empty list cancels, and _sel is pulled back to the last item if the list
            // got shorter.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                if (_state != State.Shown) return;
                List<WindowItem> fresh = WindowEnumerator.Enumerate(_wheel.Handle, _origFg, _mru);
                if (fresh.Count == 0) { Cancel(); return; }
                _items = fresh;
                _sel = Math.Min(_sel, fresh.Count - 1);
                _wheel.SetItems(_items, _sel);
            };
            t.Start();
        }

        void End()
        {
            _state = State.Closed;
            _showTimer.Stop();
            _altPoll.Stop();
            _hook.EndSession();
        }

        public void Reset()
        {
            End();
            // Dismiss is guarded on its own, so a failure there is logged instead of escaping from
            // the error path in Handle.
            try { _wheel.Dismiss(); } catch (Exception ex) { Log.Error(ex); }
        }

        /// <summary>The monitor that shows the wheel, as set in settings.</summary>
        Native.RECT PickMonitor()
        {
            IntPtr hmon;
            // Any value other than primary or foreground, including cursor, uses the monitor under
            // the mouse pointer.
            switch (_s.Monitor.ToLowerInvariant())
            {
                case "primary": hmon = Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY); break;
                case "foreground": hmon = Native.MonitorFromWindow(_origFg, Native.MONITOR_DEFAULTTONEAREST); break;
                default:
                    Native.GetCursorPos(out Native.POINT p);
                    hmon = Native.MonitorFromPoint(p, Native.MONITOR_DEFAULTTONEAREST);
                    break;
            }
            var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
            Native.GetMonitorInfo(hmon, ref mi);
            // rcMonitor is the full monitor rectangle, taskbar included, not the work area.
            return mi.rcMonitor;
        }
    }
}
