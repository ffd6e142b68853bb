using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using TorsaLio.Layout;

namespace TorsaLio.UI;

/// <summary>
/// The print preview's sheets: the pages of a layout in rows, one page a row or two facing pages
/// (the first alone on the right, as <see cref="SpreadArrangement"/> pairs them), painted by the
/// caller's page painter at <see cref="Zoom"/> device-independent pixels a point. It sizes itself to
/// its rows, so a ScrollViewer around it scrolls them; <see cref="OnlyRow"/> narrows it to one row
/// (an off-screen render of a single spread).
/// </summary>
public sealed class PrintPreviewView : Control
{
    /// <summary>The grey round the sheets and between rows, in pixels.</summary>
    private const double Margin = 24;

    private readonly Action<DrawingContext, PageLayout> _paint;
    private DocumentLayout _layout;
    private bool _spread = true;
    private bool _trimLines = true;
    private double _zoom = 1;
    private int? _onlyRow;

    private static readonly IBrush Backdrop = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));
    private static readonly IPen Edge = new Pen(new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40)), 1);
    private static readonly IPen Trim = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xCC)), 0.75, DashStyle.Dash);

    public PrintPreviewView(DocumentLayout layout, Action<DrawingContext, PageLayout> paint)
    {
        _layout = layout;
        _paint = paint;
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>The layout shown; setting it lays the rows out again.</summary>
    public DocumentLayout Layout
    {
        get => _layout;
        set { _layout = value; Changed(); }
    }

    /// <summary>Facing pages side by side; off, each page is a row of its own.</summary>
    public bool Spread
    {
        get => _spread;
        set { _spread = value; Changed(); }
    }

    /// <summary>Whether the trimmed edge is drawn on pages with bleed.</summary>
    public bool TrimLines
    {
        get => _trimLines;
        set { _trimLines = value; InvalidateVisual(); }
    }

    /// <summary>Pixels a point; kept between 5% and 800%.</summary>
    public double Zoom
    {
        get => _zoom;
        set { _zoom = Math.Clamp(double.IsFinite(value) ? value : 1, 0.05, 8); Changed(); }
    }

    /// <summary>When set, only this row is measured and drawn.</summary>
    public int? OnlyRow
    {
        get => _onlyRow;
        set { _onlyRow = value; Changed(); }
    }

    public int PageCount => _layout.PageCount;

    public int RowCount => RowCountFor(_layout.PageCount);

    /// <summary>How many rows so many pages take in the current arrangement.</summary>
    public int RowCountFor(int pageCount) => _spread ? SpreadArrangement.Rows(pageCount).Length : Math.Max(0, pageCount);

    /// <summary>The pages of every row, -1 for an empty side; a single page stands on the right.</summary>
    private (int Left, int Right)[] Rows() => _spread
        ? SpreadArrangement.Rows(_layout.PageCount)
        : Enumerable.Range(0, _layout.PageCount).Select(i => (-1, i)).ToArray();

    /// <summary>The first page of a row, the left one where there is one.</summary>
    public int FirstPageOfRow(int row)
    {
        var rows = Rows();
        if (rows.Length == 0) return 0;
        var (left, right) = rows[Math.Clamp(row, 0, rows.Length - 1)];
        return left >= 0 ? left : Math.Max(0, right);
    }

    /// <summary>The zoom at which the widest row fills the width given.</summary>
    public double ZoomToFitWidth(double width)
    {
        double points = WidestRowPoints();
        return points <= 0 ? 1 : Math.Max(0.05, (width - 2 * Margin) / points);
    }

    /// <summary>The zoom at which a whole row fits the box given.</summary>
    public double ZoomToFitPage(double width, double height)
    {
        double tallest = _layout.Pages.Count == 0 ? 0 : _layout.Pages.Max(p => p.Height);
        double byHeight = tallest <= 0 ? 1 : (height - 2 * Margin) / tallest;
        return Math.Max(0.05, Math.Min(ZoomToFitWidth(width), byHeight));
    }

    private double WidestRowPoints()
    {
        double widest = 0;
        foreach (var (left, right) in Rows())
        {
            double l = left >= 0 ? _layout.Pages[left].Width : 0, r = right >= 0 ? _layout.Pages[right].Width : 0;
            // Facing pages meet at the middle, so a row is twice its wider side.
            widest = Math.Max(widest, _spread ? 2 * Math.Max(l, r) : Math.Max(l, r));
        }
        return widest;
    }

    private double RowHeight((int Left, int Right) row) =>
        Math.Max(row.Left >= 0 ? _layout.Pages[row.Left].Height : 0, row.Right >= 0 ? _layout.Pages[row.Right].Height : 0) * _zoom;

    /// <summary>The rows shown, with their tops in pixels.</summary>
    private IEnumerable<(int Index, (int Left, int Right) Row, double Top)> Placed()
    {
        var rows = Rows();
        double y = Margin;
        for (int i = 0; i < rows.Length; i++)
        {
            if (_onlyRow is { } only && only != i) continue;
            yield return (i, rows[i], y);
            y += RowHeight(rows[i]) + Margin;
        }
    }

    /// <summary>Where a page stands in the control, in pixels; empty when it is not shown.</summary>
    public Rect PageRect(int pageIndex)
    {
        double width = Bounds.Width > 0 ? Bounds.Width : DesiredSize.Width;
        double middle = width / 2;
        foreach (var (_, (left, right), top) in Placed())
        {
            if (pageIndex == left)
            {
                var p = _layout.Pages[left];
                return new Rect(middle - p.Width * _zoom, top, p.Width * _zoom, p.Height * _zoom);
            }
            if (pageIndex == right)
            {
                var p = _layout.Pages[right];
                // One page a row stands in the middle; a facing pair meets there.
                double x = _spread ? middle : middle - p.Width * _zoom / 2;
                return new Rect(x, top, p.Width * _zoom, p.Height * _zoom);
            }
        }
        return default;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double height = Margin;
        foreach (var (_, row, _) in Placed()) height += RowHeight(row) + Margin;
        return new Size(WidestRowPoints() * _zoom + 2 * Margin, height);
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Backdrop, new Rect(Bounds.Size));
        foreach (var (_, (left, right), _) in Placed())
            foreach (int index in new[] { left, right })
            {
                if (index < 0) continue;
                var page = _layout.Pages[index];
                var rect = PageRect(index);
                using (context.PushClip(rect))
                using (context.PushTransform(Matrix.CreateScale(_zoom, _zoom) * Matrix.CreateTranslation(rect.X, rect.Y)))
                {
                    _paint(context, page);
                    if (_trimLines && page.Section.Bleed > 0)
                        context.DrawRectangle(null, Trim, new Rect(page.TrimLeft, page.TrimTop,
                            Math.Max(0, page.Width - 2 * page.TrimLeft), Math.Max(0, page.Height - 2 * page.TrimTop)));
                }
                context.DrawRectangle(null, Edge, rect);
            }
    }

    /// <summary>The row at the top of the scroller the view sits in.</summary>
    public int RowAtTop()
    {
        double offset = this.FindAncestorOfType<ScrollViewer>()?.Offset.Y ?? 0;
        int found = 0;
        foreach (var (index, row, top) in Placed())
        {
            if (top + RowHeight(row) / 2 > offset) return index;
            found = index;
        }
        return found;
    }

    /// <summary>Scrolls the enclosing scroller so the row stands at its top.</summary>
    public void ScrollToRow(int row)
    {
        int rows = RowCount;
        if (rows == 0) return;
        row = Math.Clamp(row, 0, rows - 1);
        var scroller = this.FindAncestorOfType<ScrollViewer>();
        if (scroller is null) return;
        foreach (var (index, _, top) in Placed())
            if (index == row)
            {
                scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, top - Margin));
                return;
            }
    }

    public void ScrollToPage(int pageIndex) =>
        ScrollToRow(_spread ? SpreadArrangement.RowOf(pageIndex) : pageIndex);

    private void Changed()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }
}
