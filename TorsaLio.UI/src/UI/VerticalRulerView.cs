/*
 * Draws a ruler beside a DocumentView. It shows the page as a band with a lighter text area, and
 * places tick marks and numbers in inches or centimetres measured from the top of the text area.
 * Setting Target subscribes to the view's layout and caret events and finds the ScrollViewer that
 * encloses it, so scrolling and resizing also redraw the ruler. Render takes the geometry from the
 * target's VerticalRulerState: page top and height, text top and bottom, and a scale from points
 * to pixels.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using TorsaLio.Model;

namespace TorsaLio.UI
{
    // The vertical strip along the left edge of the document: the page's length, measured
    // from the top of the text area.
    public sealed class VerticalRulerView : Control
    {
        public const double RulerWidth = 24;

        static readonly IBrush MarginBrush = new SolidColorBrush(Color.FromRgb(185, 188, 194));
        static readonly IBrush TextBrush   = new SolidColorBrush(Color.FromRgb(251, 251, 251));
        static readonly IBrush InkBrush    = new SolidColorBrush(Color.FromRgb(48, 48, 48));
        static readonly Pen    TickPen     = new(new SolidColorBrush(Color.FromRgb(80, 80, 80)));
        static readonly Pen    EdgePen     = new(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)));
        static readonly Typeface NumberFace = new("Segoe UI", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

        // Horizontal extent of the page band within the ruler.
        const double StripLeft  = 4;
        const double StripRight = RulerWidth - 5;

        /// <summary>
        /// Lengths are in points at 72 per inch, so a centimetre is 72/2.54, about 28.35 points.
        /// </summary>
        const double Inch = 72, Cm = 72.0 / 2.54;

        DocumentView _target;
        Avalonia.Controls.ScrollViewer _scroll;

        public VerticalRulerView() => ClipToBounds = true;

        public TorsaLio.Model.LengthUnit Unit { get; set; }

        bool Metric => Unit is TorsaLio.Model.LengthUnit.Centimetres or TorsaLio.Model.LengthUnit.Millimetres;
        double Major => Metric ? Cm : Inch;
        /// <summary>
        /// Each major unit splits into 8 minor steps for inches, giving 9-point ticks, and into 4
        /// steps of 2.5 mm for metric units.
        /// </summary>
        int    Parts => Metric ? 4 : 8;

        // Labels count major ticks from zero, scaled for the finer units.
        string NumberAt(int steps) => Unit switch
        {
            TorsaLio.Model.LengthUnit.Millimetres  => (steps * 10).ToString(CultureInfo.InvariantCulture),
            TorsaLio.Model.LengthUnit.Picas        => (steps * 6).ToString(CultureInfo.InvariantCulture),
            _                                         => steps.ToString(CultureInfo.InvariantCulture),
        };

        // True once we've hooked onto a scroll viewer.
        public bool FollowsScroll => _scroll != null;

        public DocumentView Target
        {
            get => _target;
            set
            {
                // Unsubscribing from the previous target first means that view stops invalidating
                // this ruler, and it avoids a second handler if the same view is assigned again.
                if (_target != null)
                {
                    _target.LayoutUpdated -= Refresh;
                    _target.CaretChanged  -= Refresh;
                }
                _target = value;
                if (_target != null)
                {
                    _target.LayoutUpdated += Refresh;
                    _target.CaretChanged  += Refresh;
                }
                // The new target may sit in a different scroll viewer or in none, so the scroll
                // hookup is redone every time.
                HookScroll();
                InvalidateVisual();
            }
        }

        void Refresh()
        {
            // The target may not have been in the visual tree when it was assigned, so each layout
            // or caret event retries the search until a viewer is found.
            if (_scroll is null) HookScroll();
            InvalidateVisual();
        }

        // Follows the scroll viewer around the target, so scrolling and resizing redraw the ruler.
        void HookScroll()
        {
            var sv = _target?.FindAncestorOfType<Avalonia.Controls.ScrollViewer>();
            // If the viewer is unchanged, including when both are null, nothing is rewired and
            // handlers are not doubled.
            if (ReferenceEquals(sv, _scroll)) return;
            if (_scroll != null)
            {
                _scroll.ScrollChanged -= OnScroll;
                _scroll.SizeChanged   -= OnSize;
            }
            _scroll = sv;
            if (_scroll != null)
            {
                _scroll.ScrollChanged     += OnScroll;
                _scroll.SizeChanged       += OnSize;
            }
        }

        void OnScroll(object sender, Avalonia.Controls.ScrollChangedEventArgs e) => InvalidateVisual();
        void OnSize(object sender, Avalonia.Controls.SizeChangedEventArgs e)      => InvalidateVisual();

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            HookScroll();
        }

        /// <summary>
        /// The width is fixed, and an unbounded height is measured as zero.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) =>
            new(RulerWidth, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);

        public override void Render(DrawingContext ctx)
        {
            base.Render(ctx);
            var back = this.FindResource("SwChromeBackground") as IBrush ?? new SolidColorBrush(Color.FromRgb(238, 238, 238));
            ctx.FillRectangle(back, new Rect(Bounds.Size));

            // The ruled edge against the document.
            ctx.DrawLine(EdgePen, new Point(RulerWidth - 0.5, 0), new Point(RulerWidth - 0.5, Bounds.Height));

            var state = _target?.VerticalRulerState();
            // With no state, only the background and the edge line are drawn.
            if (state is not { } s) return;

            var (pageTop, pageHeight, contentTop, contentBottom, sc) = s;
            // Y maps a point offset from the page top to pixels. Z measures from the text top, so
            // tick zero lands on the top of the text area.
            double Y(double pt)  => pageTop + pt * sc;
            double Z(double pt)  => Y(contentTop + pt);

            // Page in the margin colour, text area a touch lighter.
            var page = new Rect(StripLeft, Y(0), StripRight - StripLeft, pageHeight * sc);
            ctx.FillRectangle(MarginBrush, page);
            ctx.FillRectangle(TextBrush, new Rect(StripLeft, Z(0), StripRight - StripLeft, (contentBottom - contentTop) * sc));

            // The markings clip to the page's length, nothing drawn past the edge of it.
            using (ctx.PushClip(new Rect(0, Math.Max(0, page.Y), RulerWidth, Math.Min(Bounds.Height, page.Bottom) - Math.Max(0, page.Y))))
            {
                double mid = (StripLeft + StripRight) / 2, minor = Major / Parts;
                int parts = Parts;
                // Tick indexes run from the page top to the page bottom relative to the text top,
                // with one spare at each end. For example, a text top of 72 with 9-point inch
                // ticks gives k0 = -8 - 1 = -9. Negative k lie above the text.
                int k0 = (int)Math.Floor((0 - contentTop) / minor) - 1;
                int k1 = (int)Math.Ceiling((pageHeight - contentTop) / minor) + 1;
                for (int k = k0; k <= k1; k++)
                {
                    // Rounding and then adding 0.5 centres the one-pixel lines on a pixel, so they
                    // stay sharp.
                    double y = Math.Round(Z(k * minor)) + 0.5;
                    // Ticks more than 12 px outside the control are skipped.
                    if (y < -12 || y > Bounds.Height + 12) continue;
                    // Every Parts-th tick is major and shows a number instead of a line. The one
                    // at the text top stays blank. Ticks halfway between majors are 6 px long, and
                    // the rest are 3 px.
                    if (k % parts == 0)
                    {
                        if (k != 0)
                        {
                            // Abs makes ticks above the text read as positive numbers. For
                            // example, with millimetres, k = 8 gives steps 2, labelled "20".
                            var t = new FormattedText(NumberAt(Math.Abs(k / parts)), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, NumberFace, 9, InkBrush);
                            ctx.DrawText(t, new Point(mid - t.Width / 2, y - t.Height / 2));
                        }
                    }
                    else if (k % (parts / 2) == 0) ctx.DrawLine(TickPen, new Point(mid - 3, y), new Point(mid + 3, y));
                    else                            ctx.DrawLine(TickPen, new Point(mid - 1.5, y), new Point(mid + 1.5, y));
                }
            }
        }
    }
}
