/*
 * Shows a full-screen, topmost radial window switcher over a screenshot of one monitor. Present
 * loads the shot and item list and sizes the window to the monitor while it is cloaked. It then
 * waits two rendered frames, or a 120 ms timer, before uncloaking and running the fade, background
 * zoom and wheel pop animations. Build redraws the whole wheel canvas from _items, _sel and the
 * settings, and UpdateThumb then lays a DWM live thumbnail of the selected window into the centre
 * box. Input handlers only raise the Requested events, so the selection changes only through
 * SetSelected or SetItems, and a session counter stops stale deferred callbacks from acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace Quickdraw
{
    public partial class WheelWindow : Window
    {
        /// <summary>
        /// Canvas geometry in DIPs: a 640-square canvas centred at (C, C), with slices filling the
        /// ring between radius R0 and R1.
        /// </summary>
        private const double CanvasSize = 640, C = 320, R1 = 300, R0 = 166;
        /// <summary>
        /// ThumbTop works out to -62, so the preview box spans canvas y 258 to 398 around the
        /// centre.
        /// </summary>
        private const double ThumbW = 248, ThumbH = 140, ThumbTop = -ThumbH / 2 + 8;

        /// <summary>
        /// The shared brushes are frozen so every Build can reuse them without WPF tracking changes
        /// to them.
        /// </summary>
        private static readonly Brush NormFill  = Freeze(new SolidColorBrush(Color.FromArgb(168, 46, 46, 51)));
        private static readonly Brush EmptyFill = Freeze(new SolidColorBrush(Color.FromArgb(112, 30, 30, 34)));
        private static readonly Brush SelFill   = Freeze(new SolidColorBrush(Color.FromArgb(224, 74, 74, 82)));
        private static readonly Brush CenterFill= Freeze(new SolidColorBrush(Color.FromArgb(232, 18, 18, 22)));
        private static readonly Brush Hairline  = Freeze(new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)));
        private static readonly Brush TextDim   = Freeze(new SolidColorBrush(Color.FromArgb(184, 255, 255, 255)));
        private static readonly Brush TextFaint = Freeze(new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)));
        /// <summary>
        /// Matches bracketed key names such as "[Tab]"; group 1 holds the text inside the brackets,
        /// which AddHint draws as a key cap.
        /// </summary>
        private static readonly Regex KeyToken  = new Regex(@"\[([^\]]+)\]");

        private readonly IntPtr _hwnd;
        private Settings _s = new Settings();
        private List<WindowItem> _items = new();
        /// <summary>
        /// _sel is an absolute index into _items; _slots is the slice count of the current wheel,
        /// set by Build and read by SlotAt to map angles back to items.
        /// </summary>
        private int _sel, _slots = 8;
        /// <summary>
        /// Set once the pop animation completes; until then SetSelected and SetItems skip
        /// UpdateThumb.
        /// </summary>
        private bool _popped;
        /// <summary>
        /// Bumped by Present and Dismiss; deferred reveal and animation callbacks compare it with
        /// the value they captured.
        /// </summary>
        private int _session;
        /// <summary>
        /// Util.NowMs at reveal time, or 0 while not yet revealed; Reveal uses it to run only once
        /// and Deactivated uses it for a grace period.
        /// </summary>
        private long _revealedAt;
        /// <summary>
        /// Window-space point where the cursor was centred; while null, mouse movement selects
        /// nothing.
        /// </summary>
        private Point? _anchor;
        /// <summary>
        /// Wheel scale of at most 1 that keeps the 640 canvas plus a 20 DIP margin on each side
        /// inside the window.
        /// </summary>
        private double _fit = 1;
        /// <summary>
        /// Cursor position saved before the first mouse-select Present and put back by Dismiss.
        /// </summary>
        private Native.POINT? _restoreCursor;
        /// <summary>
        /// DWM thumbnail handle and the window it was registered for, so reselecting the same
        /// window keeps the existing registration.
        /// </summary>
        private IntPtr _thumb = IntPtr.Zero, _thumbSrc = IntPtr.Zero;
        /// <summary>
        /// The icon and "Minimized" stack in the centre box, hidden once a live thumbnail covers
        /// the box.
        /// </summary>
        private FrameworkElement? _thumbFallback;
        /// <summary>
        /// Set by RenderToFile; when non-null, Build shows this image in the centre box for any
        /// item that is not minimized.
        /// </summary>
        private ImageSource? _previewOverride;
        private EventHandler? _revealHook;
        private DispatcherTimer? _revealFallback;

        /// <summary>
        /// Each int argument is an absolute index into the current item list.
        /// </summary>
        internal event Action<int>? SelectRequested, CommitRequested, CloseRequested;
        internal event Action? CancelRequested;

        /// <summary>When false, closing the window is refused.</summary>
        public bool AllowClose { get; set; }

        public IntPtr Handle => _hwnd;
        public bool IsPresented => IsVisible;

        /// <summary>
        /// Creates the window handle at construction, so style and DWM calls can be made before the
        /// window is first shown.
        /// </summary>
        public WheelWindow()
        {
            InitializeComponent();
            _hwnd = new WindowInteropHelper(this).EnsureHandle();
            var ex = (long)Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
            // WS_EX_TOOLWINDOW keeps the overlay off the taskbar and out of the system Alt+Tab
            // list.
            Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, (IntPtr)(ex | Native.WS_EX_TOOLWINDOW));

            MouseMove += OnMouseMove;
            MouseDown += OnMouseDown;
            MouseWheel += OnMouseWheel;
            // Focus loss cancels only after the wheel has been revealed for more than 300 ms, so
            // activation churn during Present does not close it.
            Deactivated += (_, _) => {
                if (IsVisible && _revealedAt > 0 && Util.NowMs - _revealedAt > 300)
                    CancelRequested?.Invoke();
            };
            // Closing is refused unless AllowClose is set, so the instance survives for later
            // Present calls; Dismiss only hides it.
            Closing += (_, e) => { if (!AllowClose) e.Cancel = true; };
        }

        internal void Present(ScreenShot shot, Native.RECT mon, List<WindowItem> items, int selected, Settings s)
        {
            // Every Present and Dismiss bumps the session, so reveal and animation callbacks
            // captured with an older number return without acting. A reveal still waiting from an
            // earlier Present is stopped here, before its handlers are replaced, so its callback
            // can't later stop the new wait.
            _session++;
            // Per-showing state is reset; with _popped false, no live thumbnail is placed until
            // the pop animation finishes.
            _s = s; _items = items; _sel = selected; _popped = false; _revealedAt = 0; _anchor = null;
            StopRevealWait();
            // Drops any thumbnail from the previous showing, whose source window may no longer
            // apply.
            UnregisterThumb();

            // Removing the held animation is what lets the local value take effect; without it,
            // the last animated value would keep overriding Opacity = 0, and the same holds for
            // both scale transforms.
            Root.BeginAnimation(OpacityProperty, null);
            Root.Opacity = 0;
            BgScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BgScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            BgScale.ScaleX = BgScale.ScaleY = 1.0;

            // The full-resolution shot fills the window background, while the small copy feeds the
            // blurred layer.
            Background = Freeze(new ImageBrush(shot.Full) { Stretch = Stretch.Fill });
            BlurImage.Source = shot.Small;
            Blur.Radius = s.BlurRadius;
            Dim.Opacity = s.DimOpacity;
            HintPanel.Visibility = s.ShowHints ? Visibility.Visible : Visibility.Collapsed;
            InfoPanel.Visibility = s.ShowInfoPanel ? Visibility.Visible : Visibility.Collapsed;
            if (s.ShowHints) BuildHints();

            // A cloaked window still lays out and renders but is not shown by DWM, so it can be
            // moved, shown and drawn without flashing stale content.
            SetCloak(true);
            // The first call places the window on the monitor without activating it before Show.
            // The second re-applies topmost placement and the monitor bounds after Show.
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, mon.Left, mon.Top, mon.Width, mon.Height, Native.SWP_NOACTIVATE);
            Show();
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, mon.Left, mon.Top, mon.Width, mon.Height, Native.SWP_SHOWWINDOW);

            // Forces layout so ActualWidth and ActualHeight reflect the monitor size before _fit
            // is computed.
            UpdateLayout();
            // Example: a window 1080 DIP high gives (1080-40)/640 = 1.625, capped to 1; one 600
            // DIP high gives 560/640 = 0.875. The wheel starts at 90% of that so the reveal can
            // pop it up to _fit.
            _fit = Math.Min(1, Math.Min((ActualHeight - 40) / CanvasSize, (ActualWidth - 40) / CanvasSize));
            WheelScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            WheelScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            WheelScale.ScaleX = WheelScale.ScaleY = _fit * 0.9;
            Build();

            if (_s.MouseSelect)
            {
                // The cursor is saved only if none is saved yet, so a second Present before
                // Dismiss keeps the first position.
                if (!_restoreCursor.HasValue && Native.GetCursorPos(out var cp)) _restoreCursor = cp;
                CenterCursor();
            }

            WindowActivator.Activate(_hwnd);
            // Diagnostic logging, enabled only when the QUICKDRAW_DEBUG environment variable is
            // "1".
            if (Environment.GetEnvironmentVariable("QUICKDRAW_DEBUG") == "1")
            {
                Log.Info($"present win={ActualWidth}x{ActualHeight} root={Root.ActualWidth}x{Root.ActualHeight} blurImg={BlurImage.ActualWidth}x{BlurImage.ActualHeight} " +
                         $"small={shot.Small.PixelWidth}x{shot.Small.PixelHeight} {shot.Small.Format} full={shot.Full.Format} dim={Dim.Opacity} blur={Blur.Radius} vis={BlurImage.Visibility}");
            }

            // The reveal waits for the second Rendering callback, so at least one frame of new
            // content has been composed while cloaked. The 120 ms timer also reveals if frames
            // don't arrive, and whichever fires first stops the other through StopRevealWait.
            int frames = 0;
            int session = _session;
            _revealHook = (_, _) =>
            {
                if (++frames >= 2) Reveal(session);
            };
            CompositionTarget.Rendering += _revealHook;
            _revealFallback = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Normal, (_, _) => Reveal(session), Dispatcher);
            _revealFallback.Start();
        }

        /// <summary>Draws the overlay off-screen (no cloaking, no activation, no animation).</summary>
        internal void RenderToFile(ScreenShot shot, List<WindowItem> items, int selected, Settings s, string path, double scale = 1, ImageSource? preview = null)
        {
            // The screenshot's pixel size is used directly as the DIP layout size.
            var sz = new Size(shot.Full.PixelWidth, shot.Full.PixelHeight);
            _previewOverride = preview;
            _s = s; _items = items; _sel = selected;
            BlurImage.Source = shot.Small;
            Blur.Radius = s.BlurRadius;
            Dim.Opacity = s.DimOpacity;
            HintPanel.Visibility = s.ShowHints ? Visibility.Visible : Visibility.Collapsed;
            InfoPanel.Visibility = s.ShowInfoPanel ? Visibility.Visible : Visibility.Collapsed;
            if (s.ShowHints) BuildHints();
            Root.Opacity = 1;
            // The scales are set straight to the end values of the reveal animations, so the image
            // matches the settled on-screen look.
            BgScale.ScaleX = BgScale.ScaleY = 1.035;
            _fit = Math.Min(1, Math.Min((sz.Height - 40) / CanvasSize, (sz.Width - 40) / CanvasSize));
            WheelScale.ScaleX = WheelScale.ScaleY = _fit;
            Build();
            Root.Measure(sz);
            Root.Arrange(new Rect(sz));
            Root.UpdateLayout();

            // The scale multiplies both pixel size and DPI; for example, scale 2 renders the same
            // layout into a bitmap twice as large at 192 DPI.
            var rtb = new RenderTargetBitmap((int)(sz.Width * scale), (int)(sz.Height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            // The screenshot is drawn first because Root does not include the window Background;
            // Root is then rendered over it.
            using (var dc = dv.RenderOpen()) dc.DrawImage(shot.Full, new Rect(sz));
            rtb.Render(dv);
            rtb.Render(Root);

            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites any existing file at the path.
            using var fs = System.IO.File.Create(path);
            enc.Save(fs);
        }

        private void Reveal(int session)
        {
            // Both reveal triggers are detached, whichever one called.
            StopRevealWait();
            // Returns for a stale session, a hidden window, or a reveal that already ran.
            if (session != _session || !IsVisible || _revealedAt != 0) return;
            _revealedAt = Util.NowMs;

            SetCloak(false);   // snapshot is already under the blur, so this cannot blink

            // Root fades in over 130 ms, while the background slowly zooms to 103.5% over 500 ms.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            Root.BeginAnimation(OpacityProperty, fade);

            var zoomOut = new DoubleAnimation(1.0, 1.035, TimeSpan.FromMilliseconds(500))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            BgScale.BeginAnimation(ScaleTransform.ScaleXProperty, zoomOut);
            BgScale.BeginAnimation(ScaleTransform.ScaleYProperty, zoomOut);

            var dur = TimeSpan.FromMilliseconds(170);
            var back = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut };
            // The wheel grows from 90% of _fit to _fit, overshooting slightly through the
            // BackEase.
            var wsx = new DoubleAnimation(_fit * 0.9, _fit, dur) { EasingFunction = back };
            var wsy = new DoubleAnimation(_fit * 0.9, _fit, dur) { EasingFunction = back };
            // UpdateThumb maps the preview box through the wheel's current transform, so it must
            // wait until the scale has settled; otherwise the thumbnail would be placed for the
            // smaller wheel. Only the X animation's completion is hooked, since both run the same
            // duration.
            wsx.Completed += (_, _) => { if (session != _session || !IsVisible) return; _popped = true; UpdateThumb(); };
            WheelScale.BeginAnimation(ScaleTransform.ScaleXProperty, wsx);
            WheelScale.BeginAnimation(ScaleTransform.ScaleYProperty, wsy);
        }

        private void StopRevealWait()
        {
            // CompositionTarget.Rendering is static, so a handler left attached would keep firing
            // every frame.
            if (_revealHook != null) CompositionTarget.Rendering -= _revealHook;
            _revealHook = null;
            _revealFallback?.Stop();
            _revealFallback = null;
        }

        internal void Dismiss()
        {
            // The session bump makes any pending reveal or pop completion return without acting.
            _session++;
            StopRevealWait();
            UnregisterThumb();
            if (IsVisible) Hide();
            if (_restoreCursor is { } p) Native.SetCursorPos(p.X, p.Y);
            _restoreCursor = null; _anchor = null; _revealedAt = 0;
            // Dropping the brush and image source releases this window's references to the
            // screenshot bitmaps.
            Background = Brushes.Black;
            BlurImage.Source = null;
        }

        private void SetCloak(bool on)
        {
            // DWMWA_CLOAK takes 1 to cloak and 0 to uncloak.
            int v = on ? 1 : 0;
            Native.DwmSetWindowAttribute(_hwnd, Native.DWMWA_CLOAK, ref v, sizeof(int));
        }

        // ---------------------------------------------------------------- selection

        private void CenterCursor()
        {
            if (!_s.MouseSelect || !IsVisible) return;
            var center = new Point(C, C);
            // PointToScreen includes the wheel's scale and returns device pixels for SetCursorPos,
            // while _anchor stays in window DIPs to match e.GetPosition(this) in OnMouseMove.
            var sp = Wheel.PointToScreen(center);
            Native.SetCursorPos((int)Math.Round(sp.X), (int)Math.Round(sp.Y));
            _anchor = Wheel.TranslatePoint(center, this);   // client-space, for the drift test
        }

        /// <summary>
        /// Out-of-range indexes are ignored. A keyboard change recentres the cursor, so drift
        /// measured from the old anchor does not immediately select something else.
        /// </summary>
        internal void SetSelected(int index, bool fromKeyboard = false)
        {
            if (index < 0 || index >= _items.Count) return;
            if (fromKeyboard) CenterCursor();
            _sel = index;
            Build();
            if (_popped) UpdateThumb();
        }

        /// <summary>
        /// The selection is clamped into range; an empty list gives 0. The thumbnail is dropped
        /// because the selected item may now be a different window, and UpdateThumb registers it
        /// again.
        /// </summary>
        internal void SetItems(List<WindowItem> items, int selected)
        {
            _items = items;
            _sel = Util.Clamp(selected, 0, Math.Max(0, items.Count - 1));
            UnregisterThumb();
            Build();
            if (_popped) UpdateThumb();
        }

        // ---------------------------------------------------------------- layout

        private void Build()
        {
            // Every call rebuilds all canvas children from scratch; the fallback reference is
            // cleared because its stack is recreated below.
            Wheel.Children.Clear();
            _thumbFallback = null;
            int n = _items.Count;
            // With no items the wheel is left empty; the hub and centre box below index
            // _items[_sel] and need at least one item.
            if (n == 0) return;

            // Example with MinSlices 8 and MaxSlices 12: 5 items give 8 slots (3 empty), 10 items
            // give 10, and 30 items give 12 slots over 3 pages. With _sel 25 the page is 2 and it
            // starts at item 24.
            _slots = n <= _s.MinSlices ? _s.MinSlices : Math.Min(n, _s.MaxSlices);
            int page = _sel / _slots;
            int start = page * _slots;
            int pages = (n + _slots - 1) / _slots;
            double w = 360.0 / _slots;
            var accent = _s.Accent;
            var accentBrush = Freeze(new SolidColorBrush(accent));

            // App names that repeat on the current page only; those slices show window titles
            // instead so they can be told apart.
            var dupApps = new HashSet<string>(_items.Skip(start).Take(_slots)
                .GroupBy(i => i.AppName).Where(g => g.Count() > 1).Select(g => g.Key));

            // A faint ring of radius 304 around the canvas centre.
            Place(new Ellipse { Width = 608, Height = 608, Stroke = Hairline, StrokeThickness = 1, IsHitTestVisible = false }, 16, 16);

            for (int k = 0; k < _slots; k++)
            {
                int idx = start + k;
                bool has = idx < n;
                bool isSel = idx == _sel;
                // Slot k is centred at a0, starting at -90 degrees (straight up) and going
                // clockwise, and is inset 0.4 degrees each side to leave a gap. Example with 8
                // slots: w is 45, and k = 1 is centred at -45 with edges at -67.1 and -22.9.
                double a0 = -90 + k * w, a1 = a0 - w / 2 + 0.4, a2 = a0 + w / 2 - 0.4;

                Wheel.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Sector(R0, R1, a1, a2),
                    Fill = isSel ? SelFill : has ? NormFill : EmptyFill,
                });

                if (isSel)
                {
                    // Absolute mapping centres the gradient on the wheel. It is transparent up to
                    // the inner radius (R0/R1 ≈ 0.553) and grows to a translucent accent at the
                    // rim.
                    var rg = new RadialGradientBrush
                    {
                        MappingMode = BrushMappingMode.Absolute,
                        Center = new Point(C, C), GradientOrigin = new Point(C, C), RadiusX = R1, RadiusY = R1,
                    };
                    rg.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), R0 / R1));
                    rg.GradientStops.Add(new GradientStop(Color.FromArgb(112, accent.R, accent.G, accent.B), 1));
                    Wheel.Children.Add(new System.Windows.Shapes.Path { Data = Sector(R0, R1, a1, a2), Fill = rg, IsHitTestVisible = false });
                    // A thin accent band from radius 289 to the rim, with a glow, marks the
                    // selected slice.
                    Wheel.Children.Add(new System.Windows.Shapes.Path
                    {
                        Data = Sector(289, R1, a1, a2), Fill = accentBrush, IsHitTestVisible = false,
                        Effect = new DropShadowEffect { Color = accent, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.95 },
                    });
                }

                if (has)
                {
                    var it = _items[idx];
                    // Icons sit on the slice's centre line; the selected one is drawn larger and
                    // fully opaque.
                    var p = Polar(235, a0);
                    double sz = isSel ? 60 : 50;

                    if (it.Icon != null)
                    {
                        var img = new Image { Source = it.Icon, Width = sz, Height = sz, Opacity = isSel ? 1 : 0.85, IsHitTestVisible = false };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                        // The icon is lifted 10 DIP to leave room for the label below it.
                        Place(img, p.X - sz / 2, p.Y - sz / 2 - 10);
                    }

                    string name = dupApps.Contains(it.AppName) ? it.Title : it.AppName;
                    var lbl = new TextBlock
                    {
                        Text = name, Width = 112, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                        FontSize = 11.5, FontWeight = isSel ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = isSel ? Brushes.White : TextDim, IsHitTestVisible = false,
                    };
                    // The label sits 4 DIP below the icon's bottom edge at p.Y + sz/2 - 10.
                    Place(lbl, p.X - 56, p.Y + sz / 2 - 6);

                    // A short dash under the label marks a minimized window.
                    if (it.Minimized)
                        Place(new System.Windows.Shapes.Rectangle { Width = 14, Height = 2, Fill = TextFaint, RadiusX = 1, RadiusY = 1, IsHitTestVisible = false }, p.X - 7, p.Y + sz / 2 + 12);
                }
            }

            // The hub disc, of radius 158, covers the inner edge of the slices and holds the
            // title, pager and preview box.
            double hr = 158;
            Place(new Ellipse { Width = hr * 2, Height = hr * 2, Fill = CenterFill, Stroke = Hairline, StrokeThickness = 1 }, C - hr, C - hr);

            // Index access relies on _sel being in range, which SetItems clamps and SetSelected
            // checks.
            var cur = _items[_sel];
            Place(new TextBlock
            {
                Text = cur.Title, Width = 250, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
            }, 195, 196);

            var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The arrows jump to the first item of the previous or next page, wrapping around.
            // Example with 3 pages: from page 0, prev gives ((0-1+3)%3)·_slots = 2·_slots. The
            // page is captured at build time, and Build runs again on every selection change.
            var prev = Arrow("‹", accentBrush, () => SelectRequested?.Invoke(((page - 1 + pages) % pages) * _slots));
            var next = Arrow("›", accentBrush, () => SelectRequested?.Invoke(((page + 1) % pages) * _slots));
            pager.Children.Add(prev);
            pager.Children.Add(new TextBlock { Text = $"{_sel + 1} / {n}", FontSize = 13, Foreground = TextDim, Margin = new Thickness(8, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            pager.Children.Add(next);
            Place(new Grid { Width = 250, Children = { pager } }, 195, 222);

            // The preview box is centred horizontally at x 196 with its top at ThumbTop above the
            // centre; UpdateThumb uses the same rectangle, inset 4 DIP.
            var thumb = new Border
            {
                Width = ThumbW, Height = ThumbH, CornerRadius = new CornerRadius(4),
                Background = Freeze(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255))), BorderBrush = Hairline, BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
            };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            if (cur.Icon != null)
            {
                var ic = new Image { Source = cur.Icon, Width = 64, Height = 64 };
                RenderOptions.SetBitmapScalingMode(ic, BitmapScalingMode.HighQuality);
                stack.Children.Add(ic);
            }
            if (cur.Minimized)
                stack.Children.Add(new TextBlock { Text = "Minimized", Foreground = TextFaint, FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
            // A supplied preview image replaces the icon stack, but _thumbFallback still points at
            // the stack.
            if (_previewOverride != null && !cur.Minimized)
            {
                thumb.Padding = new Thickness(4);
                thumb.Child = new Image { Source = _previewOverride, Stretch = Stretch.Uniform };
            }
            else thumb.Child = stack;
            _thumbFallback = stack;
            Place(thumb, C - ThumbW / 2, C + ThumbTop);

            // The app name sits 17 DIP below the preview box.
            Place(new TextBlock { Text = cur.AppName, Width = 230, FontSize = 12, Foreground = TextFaint, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false }, C - 115, C + ThumbH / 2 + 17);

            if (_s.ShowInfoPanel) UpdateInfo(cur);
        }

        private TextBlock Arrow(string glyph, Brush brush, Action onClick)
        {
            var t = new TextBlock { Text = glyph, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = brush, Padding = new Thickness(6, 0, 6, 0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            // Marking the click handled keeps it from reaching OnMouseDown, which would otherwise
            // commit the current item, since the pager lies inside the hub.
            t.MouseLeftButtonDown += (_, e) => { e.Handled = true; onClick(); };
            return t;
        }

        private void Place(UIElement el, double x, double y)
        {
            Canvas.SetLeft(el, x); Canvas.SetTop(el, y);
            Wheel.Children.Add(el);
        }

        /// <summary>
        /// Degrees are measured from the positive x axis and grow clockwise, because screen y grows
        /// downward, so -90 points straight up.
        /// </summary>
        private static Point Polar(double r, double deg)
        {
            double rad = deg * Math.PI / 180;
            return new Point(C + r * Math.Cos(rad), C + r * Math.Sin(rad));
        }

        private static System.Windows.Media.Geometry Sector(double r0, double r1, double a0, double a1)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // ArcTo needs the large-arc flag to take the long way round for spans over 180
                // degrees.
                bool large = a1 - a0 > 180;
                // The figure traces the outer arc clockwise, steps inward, and traces the inner
                // arc back counterclockwise, forming a closed, filled ring segment.
                c.BeginFigure(Polar(r1, a0), true, true);
                c.ArcTo(Polar(r1, a1), new Size(r1, r1), 0, large, SweepDirection.Clockwise, true, true);
                c.LineTo(Polar(r0, a1), true, true);
                c.ArcTo(Polar(r0, a0), new Size(r0, r0), 0, large, SweepDirection.Counterclockwise, true, true);
            }
            g.Freeze();
            return g;
        }

        // ---------------------------------------------------------------- panels

        private static T Freeze<T>(T f) where T : System.Windows.Freezable { f.Freeze(); return f; }

        /// <summary>
        /// Hints are rebuilt on each Present, because the first line depends on MouseSelect.
        /// </summary>
        private void BuildHints()
        {
            HintStack.Children.Clear();
            AddHint(_s.MouseSelect ? "Press [Tab] or push the mouse toward a slice." : "Press [Tab] to pick a window.");
            AddHint("Release [Alt] to switch.");
            AddHint("Press [Del] to close it, [Esc] to cancel.");
        }

        private void AddHint(string text)
        {
            var tb = new TextBlock { Foreground = TextDim, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 2) };
            // Example: "Press [Tab] to pick a window." becomes the run "Press ", a key cap showing
            // Tab, and the run " to pick a window.". last tracks where the plain text after the
            // previous token begins.
            int last = 0;
            foreach (Match m in KeyToken.Matches(text))
            {
                if (m.Index > last) tb.Inlines.Add(new Run(text.Substring(last, m.Index - last)));
                var border = new Border
                {
                    BorderBrush = Brushes.White, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(1, 0, 1, 0),
                    Child = new TextBlock { Text = m.Groups[1].Value, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold },
                };
                tb.Inlines.Add(new InlineUIContainer(border) { BaselineAlignment = BaselineAlignment.Center });
                last = m.Index + m.Length;
            }
            if (last < text.Length) tb.Inlines.Add(new Run(text.Substring(last)));
            HintStack.Children.Add(tb);
        }

        private void UpdateInfo(WindowItem it)
        {
            InfoName.Text = it.AppName;
            InfoBars.Children.Clear();

            long mem = -1;
            DateTime? started = null;
            // Items with demo values use them in place of a live process lookup.
            if (it.DemoMemory is { } dm)
            {
                InfoSub.Text = it.ExeName.Length > 0 ? it.ExeName : "Microsoft Store app";
                mem = dm;
                started = DateTime.Now - (it.DemoUptime ?? TimeSpan.Zero);
            }
            else
            {
                InfoSub.Text = it.ExeName.Length > 0 ? $"{it.ExeName}  ·  PID {it.Pid}" : $"PID {it.Pid}";
                // The process may have exited or refuse access; any failure leaves mem at -1, so
                // the memory bar is omitted. StartTime is tried separately, so its failure still
                // keeps the memory figure.
                try
                {
                    using var p = System.Diagnostics.Process.GetProcessById((int)it.Pid);
                    mem = p.WorkingSet64;
                    try { started = p.StartTime; } catch { }
                }
                catch { }
            }

            // The memory bar is full at 2 GiB.
            if (mem >= 0) AddBar("Memory", mem / 2147483648.0, FormatBytes(mem));

            // Counts the windows in the whole list with the same process ID; that bar is full at
            // 6, and the uptime bar at 12 hours.
            int count = _items.Count(x => x.Pid == it.Pid);
            AddBar("Windows", count / 6.0, count.ToString());

            if (started is { } t)
            {
                var up = DateTime.Now - t;
                AddBar("Uptime", up.TotalHours / 12.0, FormatSpan(up));
            }
        }

        private void AddBar(string label, double frac, string value)
        {
            // The fraction is clamped to between 0.02 and 1, so a bar always shows a sliver.
            // Example: 512 MiB of memory gives 0.25, a 62 DIP fill.
            frac = Util.Clamp(frac, 0.02, 1);
            var row = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var top = new DockPanel();
            var v = new TextBlock { Text = value, Foreground = TextFaint, FontSize = 11.5 };
            DockPanel.SetDock(v, Dock.Right);
            top.Children.Add(v);
            top.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 12 });
            row.Children.Add(top);

            var bar = new Canvas { Height = 5, Width = ThumbW, Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            bar.Children.Add(new System.Windows.Shapes.Rectangle { Width = ThumbW, Height = 5, Fill = Hairline });
            var fillW = ThumbW * frac;
            bar.Children.Add(new System.Windows.Shapes.Rectangle { Width = fillW, Height = 5, Fill = Brushes.White });
            // The accent cap covers the last 10 DIP of the fill, or all of it when the fill is
            // shorter, and is placed so it ends where the fill ends.
            var end = new System.Windows.Shapes.Rectangle { Width = Math.Min(10, fillW), Height = 5, Fill = Freeze(new SolidColorBrush(_s.Accent)) };
            Canvas.SetLeft(end, fillW - end.Width);
            bar.Children.Add(end);
            Grid.SetRow(bar, 1);
            row.Children.Add(bar);

            InfoBars.Children.Add(row);
        }

        private static string FormatBytes(long b)
        {
            // Below 1 GiB the size is shown in whole MB; above that, in GB with one decimal. For
            // example, 300 MiB shows "300 MB" and 1.5 GiB shows "1.5 GB".
            if (b < 1L << 30) return $"{b / 1048576.0:0} MB";
            return $"{b / 1073741824.0:0.0} GB";
        }

        private static string FormatSpan(TimeSpan t)
        {
            // Example: 26 h 30 m shows "1d 2h", and 90 minutes shows "1h 30m". A negative span
            // under an hour shows "0m".
            if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
            return $"{Math.Max(0, t.Minutes)}m";
        }

        // ---------------------------------------------------------------- thumbnail

        private void UpdateThumb()
        {
            // Live previews need a visible window, at least one item and the LivePreview setting.
            if (!IsVisible || _items.Count == 0 || !_s.LivePreview) return;
            var it = _items[_sel];

            // A new registration is made only when the selected window changes. Minimized windows
            // get none, so their fallback stack stays visible.
            if (_thumbSrc != it.Hwnd)
            {
                UnregisterThumb();
                if (!Native.IsIconic(it.Hwnd) && Native.DwmRegisterThumbnail(_hwnd, it.Hwnd, out var th) == 0)
                { _thumb = th; _thumbSrc = it.Hwnd; }
            }
            if (_thumb == IntPtr.Zero) return;

            // A failed size query or an empty source leaves the fallback showing.
            if (Native.DwmQueryThumbnailSourceSize(_thumb, out var src) != 0 || src.cx <= 0 || src.cy <= 0) return;

            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget == null) return;
            // The thumbnail's destination rectangle is in the window's device pixels, so the DIP
            // coordinates are converted through this transform.
            var dpi = source.CompositionTarget.TransformToDevice;

            // The preview box corners, inset 4 DIP, are mapped through the wheel's scale into
            // window space and then into pixels.
            var tl = dpi.Transform(Wheel.TransformToAncestor(this).Transform(new Point(C - ThumbW / 2 + 4, C + ThumbTop + 4)));
            var br = dpi.Transform(Wheel.TransformToAncestor(this).Transform(new Point(C + ThumbW / 2 - 4, C + ThumbTop + ThumbH - 4)));
            double avail = br.X - tl.X, availY = br.Y - tl.Y;
            // The source is scaled uniformly to fit and centred. Example: a 480×264 px area with a
            // 1920×1080 source gives a scale of min(0.25, 0.244) = 0.244, so a 469×264 image is
            // offset about 5 px from the left.
            double sc = Math.Min(avail / src.cx, availY / src.cy);
            double w = src.cx * sc, h = src.cy * sc;
            double x = tl.X + (avail - w) / 2, y = tl.Y + (availY - h) / 2;

            var props = new Native.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_VISIBLE | Native.DWM_TNP_OPACITY | Native.DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new Native.RECT { Left = (int)Math.Round(x), Top = (int)Math.Round(y), Right = (int)Math.Round(x + w), Bottom = (int)Math.Round(y + h) },
                opacity = 255, fVisible = true, fSourceClientAreaOnly = false,
            };
            Native.DwmUpdateThumbnailProperties(_thumb, ref props);
            // The icon stack is hidden so it doesn't show in the margins around a letterboxed
            // thumbnail; each Build recreates it visible until the next UpdateThumb.
            if (_thumbFallback != null) _thumbFallback.Visibility = Visibility.Hidden;
        }

        private void UnregisterThumb()
        {
            if (_thumb != IntPtr.Zero) Native.DwmUnregisterThumbnail(_thumb);
            _thumb = IntPtr.Zero; _thumbSrc = IntPtr.Zero;
        }

        // ---------------------------------------------------------------- input

        private int SlotAt(Point p, double minDist, double maxDist)
        {
            // This reverses Build's angle layout; points outside the distance band, and empty
            // slots, give -1.
            var v = p - new Point(C, C);
            double d = v.Length;
            if (d < minDist || d > maxDist || _items.Count == 0) return -1;
            double w = 360.0 / _slots;
            // The angle is shifted so 0 means straight up, wrapped into 0–360, and offset by half
            // a slot. Example with 8 slots: a point to the right has atan2 0, giving (90 +
            // 22.5)/45 = 2.5, so k = 2, the slot centred at 0 degrees.
            double local = ((Math.Atan2(v.Y, v.X) * 180 / Math.PI + 90 + 360) % 360 + w / 2) / w;
            int k = (int)Math.Floor(local) % _slots;
            // k is relative to the current page, so the page start is added back.
            int idx = (_sel / _slots) * _slots + k;
            return idx < _items.Count ? idx : -1;
        }

        /// <summary>
        /// The minimum movement before the mouse selects: at least 40 DIP, and 66.4 at a _fit of 1.
        /// </summary>
        private double DeadZone => Math.Max(40, R0 * 0.4 * _fit);

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_s.MouseSelect || _anchor is not { } a) return;
            // Movement is measured from where the cursor was centred, and only its direction
            // counts, which is why SlotAt gets an unlimited distance band.
            var v = e.GetPosition(this) - a;
            if (v.Length < DeadZone) return;
            int idx = SlotAt(new Point(C + v.X, C + v.Y), 0, double.MaxValue);
            if (idx >= 0 && idx != _sel) SelectRequested?.Invoke(idx);
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Coordinates are taken in the wheel canvas, so the wheel's scale is already accounted
            // for.
            var p = e.GetPosition(Wheel);
            double d = (p - new Point(C, C)).Length;
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    // A left click in the hub commits the current item; a click on the ring, or up
                    // to 30 DIP beyond its rim, commits that slice.
                    if (d < R0) { CommitRequested?.Invoke(_sel); break; }
                    int idx = SlotAt(p, R0, R1 + 30);
                    if (idx >= 0) CommitRequested?.Invoke(idx);
                    break;
                case MouseButton.Middle:
                    int idx2 = SlotAt(p, R0, R1 + 30);
                    if (idx2 >= 0) CloseRequested?.Invoke(idx2);
                    break;
                case MouseButton.Right:
                    CancelRequested?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Scrolling up selects the previous item and scrolling down the next, wrapping around.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            int n = _items.Count;
            if (n == 0) return;
            // The cursor is recentred so the mouse position does not override the scrolled choice.
            CenterCursor();
            // C#'s % can return a negative value, so n is added before the second %. Example: with
            // n = 5 and _sel 0, scrolling up gives (-1 % 5 + 5) % 5 = 4.
            SelectRequested?.Invoke(((_sel + (e.Delta > 0 ? -1 : 1)) % n + n) % n);
        }
    }
}
