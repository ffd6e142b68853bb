using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>
/// The continuous-flow layout result: pages, each carrying its body LineBoxes plus header, footer, and
/// footnote lines. The line indexes are rebuilt whenever the lines change.
/// </summary>
public sealed class DocumentLayout
{
    public List<PageLayout> Pages { get; } = new();
    public required Document Document { get; init; }
    public int PageCount => Pages.Count;
    public int ContentPageCount => Pages.Count(p => !p.IsBlank);

    private readonly Dictionary<int, List<LineBox>> _byParagraph = new();
    private readonly Dictionary<(TableCell Cell, int Para), List<LineBox>> _byCellParagraph = new();
    private readonly Dictionary<LineBox, int> _pageOfLine = new();
    private readonly List<LineBox> _ordered = new();

    internal void Index()
    {
        _byParagraph.Clear();
        _byCellParagraph.Clear();
        _byBandParagraph.Clear();
        _pageOfLine.Clear();
        _ordered.Clear();
        foreach (var page in Pages)
            foreach (var lb in page.Lines.Concat(page.HeaderLines).Concat(page.FooterLines).Concat(page.FootnoteLines))
            {
                if (lb.IsCell)
                {
                    var key = (lb.Cell!, lb.CellParagraphIndex);
                    if (!_byCellParagraph.TryGetValue(key, out var list)) _byCellParagraph[key] = list = new List<LineBox>();
                    // Cell lines join _ordered next to body lines in page order, so arrowing moves
                    // through table rows too.
                    list.Add(lb); _pageOfLine[lb] = page.Index; _ordered.Add(lb);
                }
                else if (lb.Band != null && lb.BandParagraphIndex >= 0)
                {
                    var key = (lb.Band, lb.BandParagraphIndex);
                    // Header and footer lines are indexed by band but kept out of _ordered, so
                    // vertical navigation never enters them.
                    if (!_byBandParagraph.TryGetValue(key, out var list)) _byBandParagraph[key] = list = new List<LineBox>();
                    list.Add(lb); _pageOfLine[lb] = page.Index;
                }
                else if (!lb.IsBand && lb.ParagraphIndex >= 0)
                {
                    if (!_byParagraph.TryGetValue(lb.ParagraphIndex, out var list)) _byParagraph[lb.ParagraphIndex] = list = new List<LineBox>();
                    list.Add(lb); _pageOfLine[lb] = page.Index; _ordered.Add(lb);
                }
            }
    }

    internal void ReplaceLines(int pageIndex, IReadOnlyList<LineBox> old, List<LineBox> fresh, double delta, double oldBottom)
    {
        var page = Pages[pageIndex];
        var list = page.Lines.Contains(old[0]) ? page.Lines
            : page.FootnoteLines.Contains(old[0]) ? page.FootnoteLines
            : page.HeaderLines.Contains(old[0]) ? page.HeaderLines
            : page.FooterLines.Contains(old[0]) ? page.FooterLines : null;
        // A line found in none of the page's lists changes nothing and skips reindexing. An empty
        // old list throws at old[0].
        if (list == null) return;
        var oldSet = new HashSet<LineBox>(old);
        int at = list.IndexOf(old[0]);
        // The fresh lines go in at the position old[0] held, so the rest of the list keeps its
        // order.
        list.RemoveAll(oldSet.Contains); list.InsertRange(at, fresh);
        if (Math.Abs(delta) > 0.001)
            foreach (var lb in list)
                if (!lb.IsFrame && lb.Top >= oldBottom - 0.01 && !fresh.Contains(lb)) { lb.Top += delta; lb.Y += delta; }
        Index();
    }

    public IReadOnlyList<LineBox> LinesOf(int paragraphIndex) =>
        _byParagraph.TryGetValue(paragraphIndex, out var l) ? l : Array.Empty<LineBox>();

    public IReadOnlyList<LineBox> LinesOf(EditContext ctx, int paragraphIndex)
    {
        var band = ctx.Band;
        if (band != null)
            return _byBandParagraph.TryGetValue((band, paragraphIndex), out var bl) ? bl : Array.Empty<LineBox>();
        if (ctx.Cell != null)
            return _byCellParagraph.TryGetValue((ctx.Cell, paragraphIndex), out var l) ? l : Array.Empty<LineBox>();
        return LinesOf(paragraphIndex);
    }

    private readonly Dictionary<(List<Paragraph> Cell, int Para), List<LineBox>> _byBandParagraph = new();

    /// <summary>
    /// A line that was never indexed also reports page 0.
    /// </summary>
    public int PageOf(LineBox lb) => _pageOfLine.TryGetValue(lb, out var p) ? p : 0;

    public int PageOfParagraph(int paragraphIndex)
    {
        var lines = LinesOf(paragraphIndex);
        return lines.Count > 0 ? PageOf(lines[0]) : 0;
    }

    /// <summary>
    /// The line a position lives on. At a line break the position is ambiguous between end-of-one-line and
    /// start-of-next; <paramref name="preferPage"/> (the page a vertical move came from) decides which.
    /// </summary>
    public LineBox? LineAt(DocPosition pos) => LineAt((TableCell?)null, pos);

    public LineBox? LineAt(EditContext ctx, DocPosition pos) => LineAt(ctx, pos, -1);

    public LineBox? LineAt(EditContext ctx, DocPosition pos, int preferPage)
    {
        var lines = LinesOf(ctx, pos.Paragraph);
        if (preferPage >= 0)
        {
            var onPage = lines.Where(l => PageOf(l) == preferPage).ToList();
            // The page filter applies only when some of the paragraph's lines lie on that page;
            // otherwise all of its lines are searched.
            if (onPage.Count > 0) lines = onPage;
        }
        if (lines.Count == 0) return null;
        for (int k = 0; k < lines.Count; k++)
        {
            var f = lines[k].Line;
            bool last = k == lines.Count - 1;
            // An offset exactly at a line's ParaEnd belongs to the next line, except on the last
            // line, which also takes every offset past its end.
            if (pos.Offset < f.ParaEnd || (last && pos.Offset >= f.ParaEnd)) return lines[k];
        }
        return lines[^1];
    }

    public CaretBox? CaretAt(DocPosition pos) => CaretAt((TableCell?)null, pos);
    public CaretBox? CaretAt(EditContext ctx, DocPosition pos) => CaretAt(ctx, pos, -1);

    public CaretBox? CaretAt(EditContext ctx, DocPosition pos, int preferPage)
    {
        var lb = LineAt(ctx, pos, preferPage);
        if (lb == null) return null;
        int off = Math.Clamp(pos.Offset, lb.Line.ParaStart, lb.Line.ParaEnd);
        double x = lb.X + lb.Line.DistanceFromPara(off);
        return new CaretBox(PageOf(lb), x, lb.Y, lb.Height);
    }


    /// <summary>
    /// This checks cell, then band, then body in the same order Index() uses to file a line.
    /// </summary>
    public static int IndexIn(LineBox lb) => lb.IsCell ? lb.CellParagraphIndex : lb.Band != null ? lb.BandParagraphIndex : lb.ParagraphIndex;

    /// <summary>The body position under a device point.</summary>
    public DocPosition HitTest(int pageIndex, double x, double y) => HitTestCore(pageIndex, x, y, false, false).Position;

    /// <summary>Like <see cref="HitTest"/>, but also reports the cell when the point is inside one.</summary>
    public HitResult HitTestCell(int pageIndex, double x, double y) => HitTestCore(pageIndex, x, y, true, false);

    /// <summary>Hit-test including running content (headers/footers).</summary>
    public HitResult HitTestAny(int pageIndex, double x, double y) => HitTestCore(pageIndex, x, y, true, true);

    /// <summary>The header/footer band under a point, if any.</summary>
    public List<Paragraph>? BandAt(int pageIndex, double x, double y, double slack = 6)
    {
        if (Pages.Count == 0) return null;
        var page = Pages[Math.Clamp(pageIndex, 0, Pages.Count - 1)];
        foreach (var lb in page.HeaderLines.Concat(page.FooterLines).Concat(page.FootnoteLines))
            if (lb.Band != null && y >= lb.Y - slack && y <= lb.Y + lb.Advance + slack) return lb.Band;
        return null;
    }

    private HitResult HitTestCore(int pageIndex, double x, double y, bool includeCells, bool includeBands = false)
    {
        HitResult At(LineBox t, int offset) => new(t.Cell, new DocPosition(IndexIn(t), offset), t.Band);
        bool Eligible(LineBox l) => l.IsCell ? includeCells : l.Band != null ? includeBands : !l.IsBand && l.ParagraphIndex >= 0;
        System.Collections.Generic.IEnumerable<LineBox> Ordered(PageLayout p) => includeBands
            ? p.Lines.Concat(p.HeaderLines).Concat(p.FooterLines).Concat(p.FootnoteLines) : p.Lines;
        // An empty layout answers with paragraph 0, offset 0, and no cell.
        if (Pages.Count == 0) return new HitResult(null, new DocPosition(0, 0));
        pageIndex = Math.Clamp(pageIndex, 0, Pages.Count - 1);
        var page = Pages[pageIndex];
        // A page without any eligible line snaps to the nearest eligible line on an earlier, else a later, page.
        if (!Ordered(page).Any(Eligible))
        {
            for (int p = pageIndex - 1; p >= 0; p--)
            { if (Ordered(Pages[p]).Any(Eligible)) { var lb = Ordered(Pages[p]).Last(Eligible); return At(lb, lb.Line.ParaEnd - TrailingBreak(lb)); } }
            for (int p = pageIndex + 1; p < Pages.Count; p++)
            { if (Ordered(Pages[p]).Any(Eligible)) { var lb = Ordered(Pages[p]).First(Eligible); return At(lb, lb.Line.ParaStart); } }
            return new HitResult(null, new DocPosition(0, 0));
        }
        // Nearest region by 2-D distance (vertical gap + horizontal overshoot): a cell only claims clicks
        // horizontally within its own column, so a click in a column gap goes to the nearest body line.
        LineBox? best = null; double bestD = double.MaxValue;
        foreach (var lb in Ordered(page))
        {
            if (!Eligible(lb)) continue;
            double top = lb.Y, bottom = lb.Y + lb.Advance;
            double dy = y < top ? top - y : y > bottom ? y - bottom : 0;
            double dx = 0;
            if (lb.IsCell)
            {
                double left = lb.X, right = lb.X + lb.ColumnWidth;
                dx = x < left ? left - x : x > right ? x - right : 0;
            }
            double d = dy + dx;
            // When two lines are equally near, the one whose top is closer to the point wins. A
            // distance of 0 ends the scan, so the first line containing the point is taken.
            if (d < bestD || (d == bestD && best != null && Math.Abs(lb.Y - y) < Math.Abs(best.Y - y))) { best = lb; bestD = d; }
            if (d == 0) break;
        }
        best ??= page.Lines.First(Eligible);
        int off = best.Line.ParaFromDistance(x - best.X);
        int textEnd = best.Line.ParaEnd - TrailingBreak(best);
        // The Max keeps the range valid for a line that holds only its break. For example,
        // ParaStart 10 and ParaEnd 11 with '\n' at 10 give textEnd 10, so the hit lands on 10.
        return At(best, Math.Clamp(off, best.Line.ParaStart, Math.Max(best.Line.ParaStart, textEnd)));
    }

    // The ¶ break at a line end is invisible, so a hit there sits one before it.
    private static int TrailingBreak(LineBox lb)
    {
        var t = lb.Paragraph.Text;
        int e = lb.Line.ParaEnd;
        // The e <= t.Length check keeps the index inside the text. The e > ParaStart check means
        // an empty line never counts as ending in a break.
        return e > lb.Line.ParaStart && e <= t.Length && t[e - 1] == '\n' ? 1 : 0;
    }

    /// <summary>Device rects of a field's result, for drag-and-drop drop feedback.</summary>
    public List<PageRect> FieldRects(EditContext ctx, List<TorsaLio.Model.Paragraph> paras, TorsaLio.Model.FieldSpan field, int preferPage = -1)
    {
        for (int pi = 0; pi < paras.Count; pi++)
        {
            int lo = -1, hi = -1, off = 0;
            foreach (var r in paras[pi].Runs)
            {
                bool inF = false;
                // A run belongs to the field when the field appears anywhere in the run's chain of
                // parent fields.
                for (var f = r.InField; f != null; f = f.Parent) if (ReferenceEquals(f, field)) { inF = true; break; }
                if (inF) { if (lo < 0) lo = off; hi = off + r.Length; }
                else if (lo >= 0) break;
                off += r.Length;
            }
            // The first paragraph holding a non-empty stretch of the field decides the result.
            if (lo >= 0 && hi > lo) return SelectionRects(ctx, new DocPosition(pi, lo), new DocPosition(pi, hi), preferPage);
        }
        return new List<PageRect>();
    }

    /// <summary>
    /// Highlight rectangles for a selection, clipped per line. Paragraph runs that break across pages are
    /// highlighted on every page they touch.
    /// </summary>
    public List<PageRect> SelectionRects(DocPosition a, DocPosition b) => SelectionRects((TableCell?)null, a, b);

    public List<PageRect> SelectionRects(EditContext ctx, DocPosition a, DocPosition b) => SelectionRects(ctx, a, b, -1);

    public List<PageRect> SelectionRects(EditContext ctx, DocPosition a, DocPosition b, int preferPage)
    {
        var rects = new List<PageRect>();
        // An empty selection yields no rectangles.
        if (a == b) return rects;
        var lo = DocPosition.Min(a, b);
        var hi = DocPosition.Max(a, b);

        for (int p = lo.Paragraph; p <= hi.Paragraph; p++)
        {
            int startOffset = p == lo.Paragraph ? lo.Offset : 0;
            // Every paragraph except the last selected one is covered to its end.
            int endOffset = p == hi.Paragraph ? hi.Offset : int.MaxValue;
            var lines = LinesOf(ctx, p);
            if (preferPage >= 0 && lines.Any(l => PageOf(l) == preferPage))
                lines = lines.Where(l => PageOf(l) == preferPage).ToList();
            foreach (var lb in lines)
            {
                int s = Math.Max(startOffset, lb.Line.ParaStart);
                int e = Math.Min(endOffset, lb.Line.ParaEnd);
                // On every paragraph except the last, the last line gets a 6-wide mark after its
                // text to show the paragraph break is selected.
                bool coversTail = p < hi.Paragraph && ReferenceEquals(lb, lines[^1]);
                if (e >= s || coversTail)
                {
                    if (e > s)
                        foreach (var (left, width) in lb.Line.ParaBounds(s, e - s))
                            rects.Add(new PageRect(PageOf(lb), lb.X + left, lb.Y, Math.Max(width, 1), lb.Advance));
                    if (coversTail)
                    {
                        double endX = lb.X + lb.Line.DistanceFromOffset(lb.Line.End);
                        rects.Add(new PageRect(PageOf(lb), endX, lb.Y, 6, lb.Advance));
                    }
                }
            }
        }
        return rects;
    }

    /// <summary>
    /// The line one step above or below. Crosses page boundaries too, because pages are just slices of one
    /// ordered line sequence. Headers/footers and footnotes aren't in the sequence, so arrowing past the
    /// body's last line stops there.
    /// </summary>
    public LineBox? AdjacentLine(LineBox lb, int delta)
    {
        int i = _ordered.IndexOf(lb);
        // Lines outside _ordered, such as header, footer, and footnote lines, have no neighbour. A
        // step past either end also returns null.
        if (i < 0) return null;
        int j = i + delta;
        return j < 0 || j >= _ordered.Count ? null : _ordered[j];
    }

    /// <summary>
    /// Every body and cell line in document order across all pages. Up/Down arrow navigation and the
    /// per-paragraph indexes both come from this, so the two can never disagree about document order.
    /// </summary>
    public IReadOnlyList<LineBox> OrderedLines => _ordered;
}

public static class Units
{
    public const double PointsPerInch = 72.0;
    /// <summary>
    /// Worked value: about 2.8346 points per millimetre, since one inch is 25.4 mm.
    /// </summary>
    public const double PointsPerMm = 72.0 / 25.4;
    public static double Inches(double inches) => inches * PointsPerInch;
    public static double Mm(double mm) => mm * PointsPerMm;
    public static double ToInches(double pt) => pt / PointsPerInch;
    public static double FromTwips(int twips) => twips / 20.0;
    /// <summary>
    /// A twip is 1/20 point, so 1440 twips equal one inch. For example, 10.03 pt gives 200.6, which
    /// rounds to 201.
    /// </summary>
    public static int ToTwips(double pt) => (int)Math.Round(pt * 20.0);
    public static double FromHalfPoints(int hp) => hp / 2.0;
    /// <summary>
    /// For example, 12 pt gives 24 half-points.
    /// </summary>
    public static int ToHalfPoints(double pt) => (int)Math.Round(pt * 2.0);
}
