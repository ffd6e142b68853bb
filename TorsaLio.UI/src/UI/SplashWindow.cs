/*
 * Shows a borderless, topmost, centred splash window whose only content is a control that repaints
 * every 40 ms, drawing a dawn sky, sun, drifting clouds, a hawk silhouette, the title, the tagline
 * and a status line with cycling dots. A one-shot timer calls DismissAsync at MaxSeconds, and
 * DismissAsync waits until MinSeconds have passed since construction before closing. A class
 * handler for window-opened events is registered once per process and acts on whichever splash
 * `_up` holds at that moment. It dismisses that splash at once when an owned window opens or when
 * a second other window opens. Both dismiss paths clear `_up` only if it still points at their own
 * splash.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TorsaLio.UI
{
    /// <summary>
    /// Startup splash: an animated sky with a small hand-drawn paper-craft hawk.
    /// Auto-dismissed after 4 seconds; a normal dismissal waits out at least 3 seconds.
    /// </summary>
    public sealed class SplashWindow : Window
    {
        /// <summary>
        /// Taken at construction, not when the window appears; DismissAsync measures the minimum
        /// display time from here.
        /// </summary>
        private readonly DateTime _shown;

        /// <summary>
        /// Set by both dismiss paths; once it is set, DismissAsync returns at once, so the timer's
        /// call after an earlier dismissal does nothing.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// The most recently constructed splash; a newer splash replaces it, and the opened-window
        /// handler reads it at event time.
        /// </summary>
        private static SplashWindow _up;
        /// <summary>
        /// Guards the class handler, which stays registered once added, so a second splash does not
        /// add a second handler.
        /// </summary>
        private static bool _watching;
        /// <summary>
        /// Windows counted while this splash is current; it starts at zero for each splash.
        /// </summary>
        private int _others;
        /// <summary>
        /// Static count of other windows opened while any splash was current; it is never reset
        /// here.
        /// </summary>
        public static int Seen { get; private set; }

        public const double MaxSeconds = 4.0;
        /// <summary>
        /// Example: DismissAsync called 1.2 s after construction waits 1.8 s more; the timer's call
        /// at 4 s finds a negative remainder and closes at once.
        /// </summary>
        public const double MinSeconds = 3.0;

        public enum Hawk { TorsaLio }

        public SplashWindow(string product, string tagline, Hawk hawk)
        {
            _shown = DateTime.UtcNow;
            Width = 560;
            Height = 320;
            SystemDecorations = WindowDecorations.None;
            CanResize = false;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Transparent;
            Content = _canvas = new SkyCanvas(product, tagline, hawk);

            // The real deadline, independent of how the animation is rendered.
            DispatcherTimer.RunOnce(() => { DismissAsync(); }, TimeSpan.FromSeconds(MaxSeconds));

            // Set after the timer is armed; it becomes the splash the shared handler reacts to.
            _up = this;
            if (!_watching)
            {
                _watching = true;
                Window.WindowOpenedEvent.AddClassHandler<Window>((opened, _) =>
                {
                    var up = _up;
                    // The splash's own opening also raises this event, so it is skipped, as is
                    // every event while no splash is current.
                    if (up is null || ReferenceEquals(opened, up)) return;
                    // `_others++ >= 1` tests before incrementing: the first unowned window passes
                    // (0 >= 1 is false), and the second one dismisses (1 >= 1).
                    Seen++;

                    // A window with an owner, or a second window of the app, retires the splash.
                    if (opened.Owner is not null || up._others++ >= 1) up.DismissNow();
                });
            }
        }

        /// <summary>
        /// The Status setter invalidates the canvas, so the new text shows on the next render
        /// without waiting for the tick.
        /// </summary>
        public void SetStatus(string text) => _canvas.Status = text;

        /// <summary>
        /// Close without waiting out the 3 second minimum.
        /// </summary>
        public void DismissNow()
        {
            // Unlike DismissAsync this ignores `_closing` and closes even if a delayed close is
            // already pending.
            _closing = true;
            if (ReferenceEquals(_up, this)) _up = null;

            // Hiding first makes the window disappear even when Close throws and the retry has to
            // be posted.
            try { Hide(); } catch { }
            try { Close(); }
            catch
            {
                // If closing faults, post one retry; a second failure is not worth propagating.
                Dispatcher.UIThread.Post(() => { try { Close(); } catch { } });
            }
        }
        public async Task DismissAsync()
        {
            if (_closing) return;
            _closing = true;
            // Remaining = MinSeconds minus the time since `_shown`; if it is zero or negative
            // there is no delay.
            var remaining = TimeSpan.FromSeconds(MinSeconds) - (DateTime.UtcNow - _shown);
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
            // Cleared only after the wait, so a window opened during the wait can still cut it
            // short through DismissNow.
            if (ReferenceEquals(_up, this)) _up = null;
            try { Close(); } catch { }
        }

        /// <summary>
        /// Assigned in the constructor together with Content; SetStatus writes through it.
        /// </summary>
        private readonly SkyCanvas _canvas;

        private sealed class SkyCanvas : Control
        {
            private readonly string _product;
            private readonly string _tagline;
            private readonly Hawk _hawk;
            /// <summary>
            /// Only invalidates, at about 25 frames a second; every position comes from elapsed
            /// time, so late ticks change smoothness, not speed.
            /// </summary>
            private readonly DispatcherTimer _tick;

            public string Status { get => _status; set { _status = value; InvalidateVisual(); } }
            /// <summary>
            /// Shown until SetStatus replaces it.
            /// </summary>
            private string _status = L10n.L.T("Starting");
            /// <summary>
            /// The animation clock, separate from the window's `_shown`.
            /// </summary>
            private readonly DateTime _start = DateTime.UtcNow;

            public SkyCanvas(string product, string tagline, Hawk hawk)
            {
                _product = product; _tagline = tagline; _hawk = hawk;
                _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render,
                    (_, _) => InvalidateVisual());
                _tick.Start();
                // Stops repainting once the control leaves the tree, for example after the window
                // closes.
                DetachedFromVisualTree += (_, _) => _tick.Stop();
            }

            public override void Render(DrawingContext ctx)
            {
                double w = Bounds.Width, h = Bounds.Height;
                double t = (DateTime.UtcNow - _start).TotalSeconds;
                var rect = new Rect(0, 0, w, h);
                var card = new RoundedRect(rect, 14);
                // Everything drawn until Render returns is clipped to the 14-px rounded card, so
                // the transparent window shows rounded corners.
                using var _ = ctx.PushClip(card);

                // Dawn sky, top to bottom.
                var sky = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(30, 58, 110), 0.00),   // deep blue
                        new GradientStop(Color.FromRgb(79, 124, 193), 0.42),  // periwinkle
                        new GradientStop(Color.FromRgb(217, 154, 140), 0.74), // rose
                        new GradientStop(Color.FromRgb(246, 201, 107), 0.93), // amber
                        new GradientStop(Color.FromRgb(251, 227, 160), 1.00), // butter
                    },
                };
                ctx.DrawRectangle(sky, null, rect);

                // Sun, right of centre near the horizon.
                var sun = new Point(w * 0.78, h * 0.86);
                // A 150-px glow that fades to full transparency at its rim, under the solid 34-px
                // sun disc drawn next.
                ctx.DrawEllipse(new RadialGradientBrush
                {
                    Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                    RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromArgb(144, 255, 242, 192), 0),
                        new GradientStop(Color.FromArgb(0, 255, 224, 144), 1),
                    },
                }, null, sun, 150, 150);
                ctx.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 243, 200)), null, sun, 34, 34);

                // Clouds: slow drift at different speeds, soft white.
                DrawCloud(ctx, w * 0.18 + t * 3.0, h * 0.30, 1.00, 102);
                // Each cloud's x grows linearly at 2 to 4 px per second with no wrap, so in a 4 s
                // lifetime the fastest one moves 16 px; the last two arguments are size scale and
                // alpha.
                DrawCloud(ctx, w * 0.62 + t * 2.0, h * 0.22, 0.70, 85);
                DrawCloud(ctx, w * 0.40 + t * 4.0, h * 0.62, 1.30, 128);
                DrawCloud(ctx, w * 0.86 + t * 2.5, h * 0.50, 0.80, 96);

                // Hawk, gentle bob and breathing tilt.
                double hx = w * 0.36 + Math.Sin(t * 0.6) * 10;
                // The hawk climbs 6 px per second (24 px by t = 4 s) with a 3-px bob on top.
                double hy = h * 0.40 - t * 6.0 + Math.Sin(t * 1.1) * 3;
                // The rotation, at most 0.06 rad, is applied about the hawk's own origin before
                // the translation moves it into place.
                using (ctx.PushTransform(
                    Matrix.CreateRotation(Math.Sin(t * 0.6) * 0.06)
                    * Matrix.CreateTranslation(hx, hy)))
                {
                    // The silhouette is built around (0, 0), spanning about ±118 px across and −20
                    // to 42 px down.
                    DrawHawk(ctx, _hawk, 1.0);
                }

                // Title + tagline over the lower part of the sky.
                var cream = Brushes.White;
                // Text is laid out with the invariant culture, and the baseline rows sit at fixed
                // offsets from the bottom: 96, 56 and 30 px.
                var title = new FormattedText(_product, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), 34, cream);
                ctx.DrawText(title, new Point(28, h - 96));
                var tag = new FormattedText(_tagline, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Inter"), 13,
                    new SolidColorBrush(Color.FromArgb(224, 255, 255, 255)));
                ctx.DrawText(tag, new Point(30, h - 56));

                // A quiet loading line.
                var loading = new FormattedText(_status + Dots(t), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Inter"), 12,
                    new SolidColorBrush(Color.FromArgb(200, 43, 31, 16)));
                ctx.DrawText(loading, new Point(30, h - 30));

                // Drawn last so the translucent outline lies over the sky's edge.
                ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255))), card);
            }

            /// <summary>
            /// The count changes every half second and cycles 1, 2, 3; at t = 1.2, (int)2.4 = 2 and
            /// 2 % 3 = 2, which gives three dots.
            /// </summary>
            private static string Dots(double t) =>
                new('.', 1 + (int)(t * 2) % 3);

            /// <summary>
            /// Six overlapping ellipses share one brush; offsets and radii scale by `s`, and
            /// heights are 72% of widths.
            /// </summary>
            private static void DrawCloud(DrawingContext ctx, double x, double y, double s, byte alpha)
            {
                var c = new SolidColorBrush(Color.FromArgb(alpha, 255, 255, 255));
                // The first tuple's doubles make the array's element type all doubles, so the
                // integer literals after it convert.
                foreach (var (dx, dy, r) in new[] { (0.0, 0.0, 26.0), (28, -8, 32), (58, 0, 24), (80, 6, 18), (18, 10, 22), (48, 12, 24) })
                    ctx.DrawEllipse(c, null, new Point(x + dx * s, y + dy * s), r * s, r * s * 0.72);
            }

            /// <summary>
            /// Builds one filled polygon, mirror-symmetric about x = 0 apart from the head points,
            /// so the body, wings and tail have no internal seams.
            /// </summary>
            private static void DrawHawk(DrawingContext ctx, Hawk hawk, double s)
            {
                var ink = new SolidColorBrush(Color.FromRgb(59, 42, 30));

                // One silhouette, so it cuts as a single piece of paper:
                // body, head, hook, both wingtips and tail.
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    // The figure is filled; it starts at the chest and runs through the negative-x
                    // wing, the tail and the positive-x wing, then back up through the head.
                    c.BeginFigure(new Point(-6, -2), true);
                    c.LineTo(new Point(-40, -14));   // rump
                    c.LineTo(new Point(-78, -20));   // back edge of right wing
                    c.LineTo(new Point(-112, -16));  // right wingtip
                    c.LineTo(new Point(-118, -10));  // wingtip down
                    c.LineTo(new Point(-108, -6));   // inner primary
                    c.LineTo(new Point(-114, 0));    // outer primary
                    c.LineTo(new Point(-102, 0));    // wedge in
                    c.LineTo(new Point(-106, 7));    // third primary
                    c.LineTo(new Point(-94, 5));
                    c.LineTo(new Point(-96, 12));    // innermost primary
                    c.LineTo(new Point(-84, 8));     // wing root
                    c.LineTo(new Point(-60, 12));    // secondaries
                    c.LineTo(new Point(-34, 10));    // tail
                    c.LineTo(new Point(-10, 12));    // tail right
                    c.LineTo(new Point(-14, 30));    // tail corner
                    c.LineTo(new Point(-6, 40));     // tail tip
                    c.LineTo(new Point(0, 42));      // tail centre
                    c.LineTo(new Point(6, 40));      // tail tip
                    c.LineTo(new Point(14, 30));     // tail corner
                    c.LineTo(new Point(10, 12));
                    c.LineTo(new Point(34, 10));     // tail left
                    c.LineTo(new Point(60, 12));
                    c.LineTo(new Point(84, 8));      // wing root
                    c.LineTo(new Point(96, 12));     // primaries
                    c.LineTo(new Point(94, 5));
                    c.LineTo(new Point(106, 7));     // outer primary
                    c.LineTo(new Point(102, 0));     // wedge in
                    c.LineTo(new Point(114, 0));     // outer primary
                    c.LineTo(new Point(108, -6));    // third primary
                    c.LineTo(new Point(118, -10));   // wingtip down
                    c.LineTo(new Point(112, -16));   // left wingtip
                    c.LineTo(new Point(78, -20));    // back edge of left wing
                    c.LineTo(new Point(40, -14));    // secondaries into rump
                    c.LineTo(new Point(6, -2));      // chest
                    c.LineTo(new Point(5, -12));     // hooked beak
                    c.LineTo(new Point(2, -18));
                    c.LineTo(new Point(-2, -18));    // eye
                    c.LineTo(new Point(-5, -12));    // crown of the head
                    // Closing the figure joins the last head point back to the start.
                    c.EndFigure(true);
                }
                // The scale applies to the fill and to the highlight lines, so both stay aligned
                // at any `s`.
                using (ctx.PushTransform(Matrix.CreateScale(s, s)))
                {
                    ctx.DrawGeometry(ink, null, g);

                    // Amber lines are drawn after the fill so they sit on top of the ink.
                    if (hawk == Hawk.TorsaLio)
                    {
                        // Amber highlight lines along both wings.
                        var amber = new SolidColorBrush(Color.FromArgb(112, 246, 201, 107));
                        ctx.DrawLine(new Pen(amber, 2), new Point(-100, -8), new Point(-30, 2));
                        ctx.DrawLine(new Pen(amber, 2), new Point(30, 2), new Point(100, -8));
                    }
                }
            }
        }
    }
}
