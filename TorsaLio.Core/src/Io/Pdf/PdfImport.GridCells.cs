using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// Best-effort import of a text-based PDF (or a scanned page) into the FlowDoc model via PdfPig.
/// Blocks within each page are ordered with a Column Model borrowed from CascadesPDF: connected
/// text components are classified by gaps in a merged x-histogram and flow left column -> right
/// column as units; justified text is detected from multi-word lines whose internal space is
/// uniform; heading hierarchy comes from repeated glyph size and bold weight; superscript markers
/// are extracted (and identical markers on different pages are kept distinct); text outside the
/// crop box (PDF-syntax errata, source paginations in YYYYn#### form) is dropped. Images, ruling
/// lines and page numbers are not extracted. Table structure is inferred from cell borders,
/// stream text (aligned tab-stop columns), and repeated multi-column row signatures.
/// </summary>
internal sealed partial class PdfImport : IDisposable
{
    /// <summary>
    /// With a span from 100 to 200, a segment within 0.75 of x must reach from 121.5 or lower to
    /// 178.5 or higher.
    /// </summary>
    private static bool HasVertical(List<Seg> vs, double x, double from, double to)
        => vs.Any(v => Math.Abs(v.Pos - x) <= 0.75
                       && v.From <= from + 0.2 * (to - from) + 1.5
                       && v.To >= to - 0.2 * (to - from) - 1.5);

    /// <summary>
    /// Values chain while each gap to the next is at most 0.75, so a cluster can span more; 10,
    /// 10.5, 11.2, 14 gives about 10.57 and 14.
    /// </summary>
    private static List<double> Cluster(IEnumerable<double> values)
    {
        var all = values.OrderBy(v => v).ToList();
        var result = new List<double>();
        int i = 0;
        while (i < all.Count)
        {
            int j = i;
            while (j + 1 < all.Count && all[j + 1] - all[j] <= 0.75) j++;
            result.Add(all.GetRange(i, j - i + 1).Average());
            i = j + 1;
        }
        return result;
    }

    private static double Median(IEnumerable<double> values)
    {
        var all = values.OrderBy(v => v).ToList();
        // An even count takes the upper middle value; an empty input yields 0.5.
        return all.Count == 0 ? 0.5 : all[all.Count / 2];
    }

    /// <summary>
    /// Records the area of every table row. Untagged: a row that continues the one above is folded
    /// into it cell by cell. Tagged: a grid on the next page carrying the same table key joins the
    /// grid before it, and within a grid a row opening a new page is dropped when empty or fused
    /// with the row before it when both carry the same row key.
    /// </summary>
    private void JoinTaggedTables()
    {
        // Record each row's area.
        foreach (var g in _grids)
            foreach (var r in g.Rows)
                if (r.Cells.Count > 0)
                    _tableAreas.Add((r.Page, r.Top, r.Bottom, r.Cells[0].Left, r.Cells[^1].Right));

        if (!_tagged)
        {
            // A row marked as continuing the one above is folded into it cell by cell; where the last
            // text of the upper cell and the first text of the lower one share their size and the lower
            // is no list item, the two blocks may be joined into one.
            foreach (var g in _grids)
                for (int i = g.Rows.Count - 1; i >= 1; i--)
                {
                    if (!g.Rows[i].ContinuesAbove || g.Rows[i].Cells.Count != g.Rows[i - 1].Cells.Count) continue;
                    for (int c = 0; c < g.Rows[i].Cells.Count; c++)
                    {
                        var upper = g.Rows[i - 1].Cells[c].Blocks;
                        // Lower blocks run page by page and, within a page, from the highest
                        // baseline down, since larger y is higher on the page.
                        var lower = g.Rows[i].Cells[c].Blocks.OrderBy(b => b.Page).ThenByDescending(b => b.Lines.Count > 0 ? b.Lines[0].Baseline : 0).ToList();
                        var a = upper.Where(b => b.Kind == BlockKind.Text && b.Lines.Count > 0).OrderBy(b => b.LastPage).ThenByDescending(b => b.Lines[^1].Baseline).LastOrDefault();
                        var z = lower.FirstOrDefault();
                        if (a is not null && z is not null && z.Kind == BlockKind.Text && z.Lines.Count > 0 && z.Lines[0].Words.Count > 0
                            && Math.Abs(a.Size - z.Size) <= .5 && !z.ListItem)
                        {
                            var al = a.Lines[^1]; var zl = z.Lines[0];
                            // Room left after the upper block's last line, up to the widest right
                            // edge of either block; with a widest edge of 400 and a line ending at
                            // 350 that is 50, so the blocks join only if a space, the first lower
                            // word and 1 exceed 50.
                            double extent = Math.Max(a.Lines.Max(l => l.Right), z.Lines.Max(l => l.Right)) - al.Right;
                            double space = WordSpace(al, al.Size);
                            // The upper line ended short enough for the lower's first word to fit: one paragraph.
                            if (extent < space + zl.Words[0].BoundingBox.Width + 1)
                            {
                                a.Letters.AddRange(z.Letters);
                                a.LetterPages.AddRange(z.LetterPages);
                                a.Lines.AddRange(z.Lines);
                                Measure(a);
                                // z is removed from lower so it is not appended again below;
                                // _blocks is purged of dropped blocks after the loop.
                                z.Dropped = true; lower.Remove(z);
                            }
                        }
                        foreach (var b in lower) { upper.Add(b); b.Cell = c; }
                    }
                    g.Rows.RemoveAt(i);
                    // Removing row i shifts every later row up by one, so row indices are
                    // rewritten from i - 1 on.
                    for (int r = i - 1; r < g.Rows.Count; r++) foreach (var b in g.Rows[r].Cells.SelectMany(c => c.Blocks)) b.Row = r;
                }
            _blocks.RemoveAll(b => b.Dropped);
            return;
        }

        // The most frequent table key among the grid's blocks.
        static long KeyOf(Grid g) => g.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Blocks)
            .Select(b => b.TableKey).Where(k => k != long.MinValue).GroupBy(k => k)
            .OrderByDescending(x => x.Count()).Select(x => x.Key).DefaultIfEmpty(long.MinValue).First();
        static bool Empty(GridRow r) => r.Cells.All(c => c.Blocks.Count == 0);
        // The same at row grain.
        static long RowOf(GridRow r) => r.Cells.SelectMany(c => c.Blocks)
            .Select(b => b.RowKey).Where(k => k != long.MinValue).GroupBy(k => k)
            .OrderByDescending(x => x.Count()).Select(x => x.Key).DefaultIfEmpty(long.MinValue).First();

        // A grid starting on the page after another grid ends joins it when both carry the same table
        // key, or when it holds only empty rows and has as many column edges.
        var lastSlice = new Dictionary<Grid, int>(ReferenceEqualityComparer.Instance);
        // After a join the merged grid stays at index i and is compared with the next grid again,
        // so a table running over several pages gathers every slice in turn.
        for (int i = 0; i + 1 < _grids.Count; i++)
        {
            var g = _grids[i]; var h = _grids[i + 1];
            if (g.Nested || h.Nested || g.Rows.Count == 0 || h.Rows.Count == 0) continue;
            int last = lastSlice.TryGetValue(g, out var ls) ? ls : g.Rows[^1].Page;
            if (h.Rows[0].Page != last + 1) continue;
            long a = KeyOf(g), b = KeyOf(h);
            // g must carry a key; h joins only with the same key, or with no key when every row is
            // empty and the column edge counts match.
            if (a == long.MinValue || (b != a && !(b == long.MinValue && h.Rows.All(Empty) && h.Xs.Count == g.Xs.Count))) continue;
            int cols = g.Rows[^1].Cells.Count;
            // Leading empty rows of h are discarded; if h is all empty, tail is empty and h is
            // only absorbed.
            var tail = h.Rows.SkipWhile(Empty).ToList();
            // One row with a different column count than g's last row cancels the whole join.
            if (tail.Any(r => r.Cells.Count != cols)) continue;
            foreach (var r in tail)
            {
                var o = g.Rows[^1];
                long ra = RowOf(r);
                if (ra != long.MinValue && ra == RowOf(o) && o.Cells.Count == r.Cells.Count)
                {
                    // The same row element on both sides of the break stays one row.
                    for (int c = 0; c < r.Cells.Count; c++) foreach (var x in r.Cells[c].Blocks) { o.Cells[c].Blocks.Add(x); x.Grid = g; x.Row = g.Rows.Count - 1; x.Cell = c; }
                }
                else
                {
                    g.Rows.Add(r);
                    foreach (var c in r.Cells) foreach (var x in c.Blocks) { x.Grid = g; x.Row = g.Rows.Count - 1; }
                }
            }
            // Rows fused into the last row or skipped as empty leave g's last row on an earlier
            // page, so the furthest page reached is kept here for the next adjacency test.
            lastSlice[g] = h.Rows.Max(r => r.Page);
            h.Rows.Clear(); h.Merged = true;
            _grids.RemoveAt(i + 1); i--;
        }

        // Within a keyed grid, a row opening a new page is dropped when empty.
        foreach (var g in _grids)
        {
            if (g.Nested || KeyOf(g) == long.MinValue) continue;
            for (int i = g.Rows.Count - 1; i >= 1; i--)
            {
                if (g.Rows[i].Page == g.Rows[i - 1].Page) continue;
                long ka = RowOf(g.Rows[i]);
                // The same row element ending one page and opening the next becomes one row.
                bool fused = ka != long.MinValue && ka == RowOf(g.Rows[i - 1]) && g.Rows[i].Cells.Count == g.Rows[i - 1].Cells.Count;
                if (!Empty(g.Rows[i]) && !fused) continue;
                if (fused)
                    for (int c = 0; c < g.Rows[i].Cells.Count; c++) foreach (var b in g.Rows[i].Cells[c].Blocks) { g.Rows[i - 1].Cells[c].Blocks.Add(b); b.Cell = c; }
                g.Rows.RemoveAt(i);
                for (int r = i - 1; r < g.Rows.Count; r++) foreach (var b in g.Rows[r].Cells.SelectMany(c => c.Blocks)) b.Row = r;
            }
        }
    }

    private void AssignCells()
    {
        // Once any text block of a tagged document carries a table key, only keyed blocks are placed.
        bool keyed = _tagged && _blocks.Any(b => b.Kind == BlockKind.Text && b.TableKey != long.MinValue);

        foreach (var b in _blocks)
        {
            if (b.Kind != BlockKind.Text) continue;
            if (keyed && b.TableKey == long.MinValue) continue;
            double cx = (b.Left + b.Right) / 2, cy = (b.Top + b.Bottom) / 2;
            int bp = b.Page;
            // A keyed block spanning pages is located by its first line.
            if (keyed && b.LastPage != b.Page && b.Lines.Count > 0)
            {
                var ln = b.Lines[0];
                // The anchor sits 0.3 of the type size above the first baseline and 10 points in
                // from its left, or half the line width when narrower, but at least 1: a line from
                // 300 to 400 gives x 310.
                bp = ln.Page; cy = ln.Baseline + .3 * ln.Size; cx = ln.Left + Math.Min(10, Math.Max(1, (ln.Right - ln.Left) / 2));
            }
            bool placed = false;
            foreach (var gx in _grids)
            {
                if (gx.Nested) continue;
                for (int r = 0; r < gx.Rows.Count && !placed; r++)
                {
                    // Top is the larger y, so a centre counts when it lies between Bottom and Top
                    // inclusive on the same page.
                    var rw = gx.Rows[r]; if (rw.Page != bp || cy > rw.Top || cy < rw.Bottom) continue;
                    for (int ci = 0; ci < rw.Cells.Count; ci++)
                    {
                        var cc = rw.Cells[ci];
                        if (cx < cc.Left || cx > cc.Right) continue;
                        b.Grid = gx; b.Row = r; b.Cell = ci; cc.Blocks.Add(b); placed = true; break;
                    }
                }
                if (placed) break;
            }
        }
        if (!_tagged)
            foreach (var g in _grids)
                foreach (var r in g.Rows)
                    foreach (var c in r.Cells)
                        if (c.Blocks.Count > 1) c.Blocks.Sort((x, y) => x.Page != y.Page ? x.Page.CompareTo(y.Page) : y.Top.CompareTo(x.Top));

        if (!_tagged) return;

        // Keyed text blocks that fell in no grid build a grid of their own: rows by row key, cells by cell key.
        foreach (var rg in _blocks.Where(b => b.Kind == BlockKind.Text && b.Grid is null && b.TableKey != long.MinValue)
                                  .GroupBy(b => b.TableKey))
        {
            // A single cell is no table.
            var rowGroups = rg.GroupBy(b => b.RowKey).ToList();
            // Cells are indexed by the order their cell key first appears in a row, not by the
            // key's value.
            int fillable = rowGroups.Max(r => r.GroupBy(c => c.CellKey).Count());
            // At least two cells in all are needed: one row with one cell is skipped.
            if (fillable < 1 || rowGroups.Count < 1 || fillable * rowGroups.Count < 2) continue;

            var first = rg.First();
            double left = Math.Max(Lm(first.Page), rg.Min(b => b.Left) - 5.4), right = Math.Min(_pageW - Rm(first.Page), rg.Max(b => b.Right) + 5.4);
            // Under 36 points wide, the table takes the full text width of its first page.
            if (right - left < 36) { left = Lm(first.Page); right = _pageW - Rm(first.Page); }

            var grid = new Grid { Page = first.Page, RuleWidth = 0, InsideRules = false };

            // Column edges come from the leftmost line of each cell column when these increase;
            // otherwise the width is split evenly.
            var starts = new double[fillable]; bool distinct = true;
            for (int c = 0; c < fillable && distinct; c++)
            {
                var inCell = rowGroups.Select(r => r.GroupBy(x => x.CellKey).ToList()).Where(cells => c < cells.Count).SelectMany(cells => cells[c])
                               .Where(b => b.Kind == BlockKind.Text && b.LastPage == b.Page).ToList();
                // A column holding only page-spanning blocks has no usable start.
                if (inCell.Count == 0) { distinct = false; break; }
                starts[c] = inCell.Min(x => x.Lines.Min(l => l.Left));
                // Column starts must climb by more than 6 points each; otherwise the width is
                // split evenly.
                if (c > 0 && starts[c] <= starts[c - 1] + 6) distinct = false;
            }
            if (distinct)
            {
                grid.Xs.Add(left);
                for (int i = 1; i < fillable; i++) grid.Xs.Add(starts[i] - 5.4);
                grid.Xs.Add(right);
            }
            else
            {
                // With left 72, right 540 and three columns the edges are 72, 228, 384 and 540.
                for (int i = 0; i <= fillable; i++) grid.Xs.Add(left + (right - left) * i / fillable);
            }

            foreach (var rr in rowGroups)
            {
                var row = new GridRow { Page = rr.First().Page, Top = rr.Max(b => b.Top), Bottom = rr.Min(b => b.Bottom) };
                var cells = rr.GroupBy(c => c.CellKey).ToList();
                for (int c = 0; c < fillable; c++)
                {
                    var cell = new GridCell { Left = grid.Xs[c], Right = grid.Xs[c + 1] };
                    if (c < cells.Count)
                        foreach (var x in cells[c]) { x.Grid = grid; x.Row = grid.Rows.Count; x.Cell = c; cell.Blocks.Add(x); }
                    row.Cells.Add(cell);
                }
                grid.Rows.Add(row);
            }
            // Horizontal rules above, between and below the rows on the grid's page fix the row boundaries.
            try
            {
                var page = _pages[grid.Page];
                double tableW = grid.Xs[^1] - grid.Xs[0];

                // Gap k lies above row k; 0 is above the first row and Rows.Count below the last,
                // and gaps touching a row on another page are skipped.
                for (int k = 0; k <= grid.Rows.Count; k++)
                {
                    if (k > 0 && grid.Rows[k - 1].Page != grid.Page) continue;
                    if (k < grid.Rows.Count && grid.Rows[k].Page != grid.Page) continue;
                    // Outer gaps look up to 24 points beyond the rows; inner gaps span from just
                    // below the upper row to just above the lower.
                    double rTop = k == 0 ? grid.Rows[0].Top + 24 : grid.Rows[k - 1].Bottom + 1;
                    double rBot = k == grid.Rows.Count ? grid.Rows[^1].Bottom - 24 : grid.Rows[k].Top - 1;
                    var crossing = page.Rules.Where(s => s.Horizontal && s.Length >= 36 && rBot - 2 <= s.Pos && s.Pos <= rTop + 2
                        && s.From < right - 1 && s.To > left + 1).ToList();
                    if (crossing.Count != 0)
                    {
                        // Above the first row the lowest rule, elsewhere the highest, is the one
                        // nearest the text.
                        double edge = k == 0 ? crossing.Min(q => q.Pos) : crossing.Max(q => q.Pos);
                        if (k > 0) grid.Rows[k - 1].Bottom = edge;
                        if (k < grid.Rows.Count) grid.Rows[k].Top = edge;
                        grid.RowRuled = true;
                    }
                }
            }
            catch { }
            _grids.Add(grid);
        }

        // New grids were appended last; this restores page order and top-down order within a page.
        _grids.Sort((a, b) => a.Page != b.Page ? a.Page.CompareTo(b.Page) : b.Top.CompareTo(a.Top));
    }
}
