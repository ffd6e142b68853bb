using TorsaLio.Model;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace TorsaLio.Io.Pdf;

/// <summary>The small measures the import's steps share: word edges, regions of a page, the rows
/// of words between rules, the pages a flow left out.</summary>
internal sealed partial class PdfImport : IDisposable
{
    // ---------------------------------------------------------------- words

    private static double Left(Word w) => w.BoundingBox.Left;
    private static double Right(Word w) => w.BoundingBox.Right;

    /// <summary>Left to right along a line.</summary>
    private static int CompareWords(Word a, Word b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left);

    /// <summary>Where the word's letters on its own baseline (not a raised mark) begin.</summary>
    private static double LetterBaseX(Word w)
    {
        if (w.Letters.Count == 0) return w.BoundingBox.Left;
        double low = w.Letters.Min(l => l.StartBaseLine.Y);
        return w.Letters.Where(l => l.StartBaseLine.Y - low <= 0.5).Min(l => l.StartBaseLine.X);
    }

    /// <summary>Whether a word's middle lies in one of the page's areas kept as pictures.</summary>
    private static bool InAnArea(PageInfo pi, PdfRectangle box)
    {
        double x = (box.Left + box.Right) / 2 - pi.OX, y = (box.Bottom + box.Top) / 2 - pi.OY;
        return pi.Areas.Any(a => x >= a.L && x <= a.R && y >= a.B && y <= a.T);
    }

    // ---------------------------------------------------------------- regions of a page

    /// <summary>A rectangle of a page, y up.</summary>
    private readonly record struct Rect(double L, double B, double R, double T)
    {
        /// <summary>Whether a fill lies within it, give or take a point.</summary>
        public bool Covers((double Left, double Bottom, double Right, double Top, Rgb Color) f)
            => f.Left >= L - 1 && f.Right <= R + 1 && f.Bottom >= B - 1 && f.Top <= T + 1;
    }

    /// <summary>The rectangle l..r, b..t, cut to the page.</summary>
    private static Rect Region(PageInfo pi, double l, double b, double r, double t)
        => new(Math.Max(0, l), Math.Max(0, b), Math.Min(pi.W, r), Math.Min(pi.H, t));

    /// <summary>Drawn ink (curves and slanted strokes) between the margins that no area holds yet
    /// and no word stands on, gathered into the boxes of the figures it makes.</summary>
    private List<(double l, double b, double r, double t)> LooseDrawn(PageInfo pi)
    {
        var ink = pi.Elems.Where(e => e.Item5
                && (e.Item2 + e.Item4) / 2 <= _pageH - _mT + 2 && (e.Item2 + e.Item4) / 2 >= _mB - 2
                && !pi.Areas.Any(a => e.Item1 >= a.L && e.Item3 <= a.R && e.Item2 >= a.B && e.Item4 <= a.T))
            .Select(e => (e.Item1, e.Item2, e.Item3, e.Item4)).ToList();
        var result = new List<(double, double, double, double)>();
        if (ink.Count == 0 || ink.Count > 4000) return result;
        var parent = Enumerable.Range(0, ink.Count).ToArray();
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        for (int i = 0; i < ink.Count; i++)
            for (int j = i + 1; j < ink.Count; j++)
                if (ink[i].Item3 + AreaGap >= ink[j].Item1 && ink[j].Item3 + AreaGap >= ink[i].Item1
                    && ink[i].Item4 + AreaGap >= ink[j].Item2 && ink[j].Item4 + AreaGap >= ink[i].Item2)
                    parent[Find(i)] = Find(j);
        foreach (var g in Enumerable.Range(0, ink.Count).GroupBy(Find))
        {
            double l = g.Min(i => ink[i].Item1), b = g.Min(i => ink[i].Item2),
                   r = g.Max(i => ink[i].Item3), t = g.Max(i => ink[i].Item4);
            // A lone stroke or a dot is no figure, and ink drawn over words is not loose: it
            // stands in the text, where the areas have judged it already.
            if (r - l < AreaLeastSide || t - b < AreaLeastSide) continue;
            int words = _blocks.Where(x => x.Kind == BlockKind.Text).SelectMany(x => x.Lines)
                .Where(x => x.Page == pi.Index && x.Baseline >= b && x.Baseline <= t)
                .Sum(x => x.Words.Count(w => (w.BoundingBox.Left + w.BoundingBox.Right) / 2 - pi.OX >= l
                    && (w.BoundingBox.Left + w.BoundingBox.Right) / 2 - pi.OX <= r));
            if (words == 0) result.Add((l, b, r, t));
        }
        return result;
    }

    // ---------------------------------------------------------------- rows of words and rules

    /// <summary>A row of words that stands in cells: two or more runs of words parted by gaps
    /// wider than any space, the first not a lone list label, and not in a table found already.</summary>
    private bool Strip(PageInfo pi, List<(double L, double R, double Base, double Size, Word W)> row)
    {
        if (row.Count < 2) return false;
        if (_grids.Any(g => g.Rows.Any(r => r.Page == pi.Index && r.Cells.Count > 0
                && row[0].Base <= r.Top + 1 && row[0].Base >= r.Bottom - 1
                && row[^1].R >= r.Cells[0].Left && row[0].L <= r.Cells[^1].Right)))
            return false;
        var parts = new List<List<(double L, double R, double Base, double Size, Word W)>> { new() { row[0] } };
        for (int k = 1; k < row.Count; k++)
        {
            // A gutter is at least 7 points, or 1.2 of the type size where that is more.
            if (row[k].L - row[k - 1].R >= Math.Max(7, 1.2 * Math.Max(row[k].Size, row[k - 1].Size))) parts.Add(new());
            parts[^1].Add(row[k]);
        }
        if (parts.Count < 2) return false;
        // A bullet or a number standing before its text makes a list item, not a cell.
        if (parts[0].Count == 1)
        {
            var t = parts[0][0].W.Text.Trim();
            if (IsBulletWord(parts[0][0].W, t) || IsNumberLabel(t)) return false;
        }
        return true;
    }

    /// <summary>A level rule no upright rule meets and no table already found holds: one of the
    /// rules of a table ruled between its rows only.</summary>
    private bool StandsFree(PageInfo pi, Seg r, List<Seg> upright)
    {
        if (upright.Any(v => v.Pos >= r.From - 1.5 && v.Pos <= r.To + 1.5 && r.Pos >= v.From - 1.5 && r.Pos <= v.To + 1.5))
            return false;
        return !_grids.Any(g => g.Page == pi.Index && g.Rows.Count > 0 && g.Xs.Count > 0
            && r.Pos <= g.Top + 1 && r.Pos >= g.Bottom - 1 && r.From < g.Right && r.To > g.Left);
    }

    /// <summary>Whether a rule belongs to the stack headed by <paramref name="first"/>: not yet
    /// used, no higher, and of like span (both ends within 6 points).</summary>
    private static bool InStack(Seg r, Seg first, HashSet<Seg> used)
        => !used.Contains(r) && r.Pos <= first.Pos
           && Math.Abs(r.From - first.From) <= 6 && Math.Abs(r.To - first.To) <= 6;

    /// <summary>The rows of words between two rules, top to bottom, each left to right.</summary>
    private static List<List<(double L, double R, double Base, double Size)>> BandRows(
        List<(double L, double R, double Base, double Size)> words, double left, double right, double top, double bottom)
    {
        var rows = new List<List<(double L, double R, double Base, double Size)>>();
        foreach (var w in words.Where(w => w.Base < top && w.Base > bottom
                     && (w.L + w.R) / 2 >= left - 2 && (w.L + w.R) / 2 <= right + 2)
                 .OrderByDescending(w => w.Base))
        {
            // The same tolerance as the unruled rows: a quarter of the size, never under half a point.
            if (rows.Count > 0 && Math.Abs(rows[^1][0].Base - w.Base) <= Math.Max(0.5, Descent * w.Size))
                rows[^1].Add(w);
            else rows.Add(new() { w });
        }
        foreach (var row in rows) row.Sort((x, y) => x.L.CompareTo(y.L));
        return rows;
    }

    private static int ColumnOf(List<(double L, double R)> cols, double x)
    {
        for (int c = 0; c < cols.Count; c++)
            if (x <= cols[c].R + 0.01) return c;
        return cols.Count - 1;
    }

    /// <summary>Whether a row has words in two columns or more.</summary>
    private static bool SpansColumns(List<(double L, double R, double Base, double Size)> row, List<(double L, double R)> cols)
        => row.Select(w => ColumnOf(cols, (w.L + w.R) / 2)).Distinct().Count() >= 2;

    /// <summary>Whether a column speaks against a table: it is filled in fewer than two rows, or
    /// its cells run as prose (six words or more on average).</summary>
    private static bool ColumnRejects(List<List<(double L, double R, double Base, double Size)>> rows,
        List<(double L, double R)> cols, int c)
    {
        var filled = rows.Select(r => r.Count(w => ColumnOf(cols, (w.L + w.R) / 2) == c)).Where(n => n > 0).ToList();
        return filled.Count < 2 || filled.Average() >= 6;
    }

    /// <summary>One row of a grid from top to bottom, a cell per column; a column a word of the
    /// row reaches across into joins the cell before it.</summary>
    private static void AddGridRow(PageInfo pi, Grid g, List<List<(double L, double R, double Base, double Size)>> rows,
        List<(double L, double R)> cols, double top, double bottom)
    {
        var row = new GridRow { Page = pi.Index, Top = top, Bottom = bottom };
        var joins = new bool[cols.Count];
        foreach (var w in rows.SelectMany(r => r).Where(w => w.Base < top && w.Base > bottom))
            for (int c = ColumnOf(cols, w.L) + 1; c <= ColumnOf(cols, w.R - 0.01) && c < cols.Count; c++)
                joins[c] = true;
        GridCell? cur = null;
        for (int c = 0; c + 1 < g.Xs.Count; c++)
        {
            if (cur is not null && c < joins.Length && joins[c]) { cur.Span++; cur.Right = g.Xs[c + 1]; continue; }
            cur = new GridCell { Left = g.Xs[c], Right = g.Xs[c + 1] };
            row.Cells.Add(cur);
        }
        g.Rows.Add(row);
    }

    /// <summary>Rules on one line that overlap or meet (within a point) become one; a rule drawn
    /// twice is kept once.</summary>
    private static List<Seg> MergeRules(List<Seg> rules)
    {
        var result = new List<Seg>();
        foreach (var side in rules.GroupBy(r => r.Horizontal))
        {
            var list = side.OrderBy(r => r.Pos).ToList();
            for (int i = 0; i < list.Count;)
            {
                // Rules within half a point of each other across lie on one line.
                int j = i;
                while (j + 1 < list.Count && list[j + 1].Pos - list[j].Pos <= 0.5) j++;
                var line = list.GetRange(i, j - i + 1).OrderBy(r => r.From).ToList();
                var cur = line[0];
                foreach (var next in line.Skip(1))
                {
                    if (next.From <= cur.To + 1)
                        cur = cur with { To = Math.Max(cur.To, next.To), Width = Math.Max(cur.Width, next.Width) };
                    else { result.Add(cur); cur = next; }
                }
                result.Add(cur);
                i = j + 1;
            }
        }
        return result;
    }

    // ---------------------------------------------------------------- pages

    /// <summary>A page that is a drawing with a few words on it: a chart, a diagram, a poster. Its
    /// words are few, and it draws slanted lines, curves or wordless filled shapes enough to
    /// be a picture.</summary>
    private static bool IsSimpleChart(Page page, PageInfo pi)
    {
        var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        if (words.Count > ChartMostWords) return false;
        if (pi.Slanted >= ChartSlantedLines || pi.CurvePieces >= ChartCurvePieces) return true;
        var centres = words.Select(w => ((w.BoundingBox.Left + w.BoundingBox.Right) / 2 - pi.OX,
            (w.BoundingBox.Bottom + w.BoundingBox.Top) / 2 - pi.OY)).ToList();
        return pi.Blocks.Count(b => !centres.Any(c => c.Item1 >= b.Item1 && c.Item1 <= b.Item3
            && c.Item2 >= b.Item2 && c.Item2 <= b.Item4)) >= ChartWordlessBlocks;
    }

    /// <summary>A page whose letters mostly cannot be read (no Unicode for the glyphs) is shown as
    /// a picture of itself: its text could only come back as nonsense.</summary>
    private static void UnreadableLetters(Page page, PageInfo pi)
    {
        var letters = page.Letters.Where(l => l.Value != " ").ToList();
        int bad = letters.Count(l => string.IsNullOrEmpty(l.Value) || l.Value.Any(ch => ch == '\uFFFD' || ch < ' '));
        if (bad >= 20 && bad * 2 >= letters.Count) pi.Drawn = true;
    }

    private bool IsOnDrawnPage(Block b) => b.Page >= 0 && b.Page < _pages.Count && _pages[b.Page].Drawn;

    /// <summary>A grid in a line of the rules log.</summary>
    private static string DescribeGrid(Grid g)
        => g.Rows.Count == 0 || g.Xs.Count == 0
            ? $"p{g.Page + 1} empty"
            : FormattableString.Invariant($"p{g.Page + 1} {g.Xs.Count - 1}x{g.Rows.Count} at {g.Left:0},{g.Bottom:0} {g.Right - g.Left:0}x{g.Top - g.Bottom:0}{(g.RowRuled ? " rowruled" : "")}{(g.Nested ? " nested" : "")}");

    /// <summary>The pages before <paramref name="page"/> that gave the flow nothing each get
    /// paragraphs of their own, so the pages keep their count and order: a page painted whole
    /// carries its picture, a form page its rows, a blank page an empty paragraph.</summary>
    private void AddBlankPages(Document doc, int page, ref int lastPage)
    {
        for (int p = lastPage + 1; p < page && p < _pages.Count; p++)
        {
            List<Paragraph> paras;
            if (_forms.ContainsKey(p)) paras = BuildFormPage(doc, p);
            else
            {
                var para = new Paragraph { StyleId = "Normal" };
                if (_painted.TryGetValue(p, out var image)) para.Frames.Add(PageFrame(image));
                else _blankPageParas.Add(para);
                paras = new List<Paragraph> { para };
            }
            // Every page but the document's first starts on a page of its own.
            if (doc.Paragraphs.Count > 0 && paras.Count > 0) paras[0].Format.PageBreakBefore = true;
            foreach (var q in paras)
            {
                doc.Paragraphs.Add(q);
                _paraPages.Add((p, p));
            }
            lastPage = p;
        }
    }

    // ---------------------------------------------------------------- runs of pages

    /// <summary>A part of a run of pages, first to last: the bands it keeps are those its own
    /// pages show, and the run's first-page band stays only with the part that begins it.</summary>
    private static (int First, int Last, string? Odd, string? Even, string? Title, int OddAt, int EvenAt, int? Start, NumberFormat Format)
        SplitRun(List<PageBands> pages,
            (int First, int Last, string? Odd, string? Even, string? Title, int OddAt, int EvenAt, int? Start, NumberFormat Format) run,
            int first, int last, int? start)
    {
        string? title = first == run.First ? run.Title : null;
        // The run's first page shows the title band, never the odd or even one.
        int titlePage = run.Title != null ? run.First : -1;
        int At(string? sig)
        {
            if (sig == null) return -1;
            for (int i = first; i <= last; i++)
                if (i != titlePage && pages[i].Sig == sig) return i;
            return -1;
        }
        int oddAt = At(run.Odd), evenAt = At(run.Even);
        string? odd = oddAt >= 0 ? run.Odd : null, even = evenAt >= 0 ? run.Even : null;
        // A part showing neither band takes its first page's own.
        if (oddAt < 0 && evenAt < 0) { oddAt = first; odd = pages[first].Sig; }
        return (first, last, odd, even, title, oddAt, evenAt, start, run.Format);
    }

    /// <summary>Whether a page speaks for its section's page border: it has the border, or bands
    /// of its own. A page left blank says nothing either way.</summary>
    private static bool CountsForBorder(PageBands pb)
        => pb.Sig.Contains("\u0002page border") || pb.Header.Count > 0 || pb.Footer.Count > 0;
}
