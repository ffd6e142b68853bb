using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    // A box in the file: a ruled rectangle around paragraphs, turned into borders, padding and
    // fill on each paragraph inside it
    private void ApplyBox(Box box)
    {
        box.Applied = true;
        // The text inside it, top to bottom
        var inBox = _blocks.Where(b => b.Kind == BlockKind.Text && b.InCell is null && ReferenceEquals(BoxOf(b), box))
            .OrderByDescending(b => b.Lines[0].Baseline).ToList();
        // Applied is set before this check, so a box with no text inside still counts as applied.
        if (inBox.Count == 0) return;
        var pi = _pages[box.Page];
        var first = inBox[0];
        var last = inBox[^1];
        // Each side's stroke width, or the box's own where the side has none
        var width = box.Width;
        var wTop = box.WTop > 0 ? box.WTop : width;
        var wBottom = box.WBottom > 0 ? box.WBottom : width;
        var wLeft = box.WLeft > 0 ? box.WLeft : width;
        var wRight = box.WRight > 0 ? box.WRight : width;
        // Padding: from the inner half of the left stroke to the text, less a point and a half,
        // to the half point
        var pad = Math.Max(0, Math.Round((inBox.Min(b => b.Lines.Min(l => l.Left))
            - box.Left - wLeft / 2 - 1.5) * 2) / 2);
        // The fill, when there is one: it covers the rectangle, the text sits on it
        var fill = pi.Fills.Where(f => f.Left <= box.Left + 2 && f.Right >= box.Right - 2
            && f.Top >= box.Top - 2 && f.Bottom <= box.Bottom + 2
            && f.Left >= box.Left - 6 && f.Right <= box.Right + 6 && f.Top <= box.Top + 6
            && f.Bottom >= box.Bottom - 6).Select(f => (Rgb?)f.Color).FirstOrDefault();
        // The room the first line takes above its baseline and the last below it, from the
        // font's metrics where they are known
        var above = 0.8 * first.Lines[0].Size;
        var below = Descent * last.Lines[^1].Size;
        if (TryLineMetrics(first.Lines[0], out var m))
            above = (m.Ascent + m.ExternalLeading) * first.Lines[0].Size;
        // With metrics, the room below is the line's full height at its spacing multiple less the
        // part above the baseline. A multiple of zero counts as single spacing.
        if (TryLineMetrics(last.Lines[^1], out var m2))
            below = ((last.Multiple > 0 ? last.Multiple : 1.0) * m2.Height - (m2.Ascent + m2.ExternalLeading))
                * last.Lines[^1].Size;
        // Both spaces are rounded to the half point and clamped to 0..31, the range a paragraph
        // border's space takes in points. For a box top of 700, a first baseline of 680, 12-point
        // text with no metrics (above 9.6) and a 1-point top rule: 700 - 680 - 9.6 - 0.5 = 9.9,
        // which becomes 10.
        var spaceAbove = Math.Clamp(Math.Round((box.Top - first.Lines[0].Baseline - above - wTop / 2) * 2) / 2, 0, 31);
        var spaceBelow = Math.Clamp(Math.Round((last.Lines[^1].Baseline - box.Bottom - below - wBottom / 2) * 2) / 2, 0, 31);
        var rulesTracePath = Environment.GetEnvironmentVariable("TORSALIO_RULES");
        if (!string.IsNullOrEmpty(rulesTracePath))
            File.AppendAllText(rulesTracePath, FormattableString.Invariant($"APPLYBOX p{box.Page} n {inBox.Count} w {width} top {box.Top:0.00} firstBase {first.Lines[0].Baseline:0.00} size {first.Lines[0].Size:0.0} over {above:0.00} lastBase {last.Lines[^1].Baseline:0.00} bottom {box.Bottom:0.00} under {below:0.00} mult {last.Multiple:0.00} textLeft {inBox.Min(b=>b.Lines.Min(l=>l.Left)):0.00} left {box.Left:0.00}\n"));
        // This takes the first colour sample lying within 0.6 of the top edge and overlapping the
        // box.
        var ruleColor = pi.RuleColors
            .Where(c => Math.Abs(c.Y - box.Top) <= 0.6 && c.X2 > box.Left && c.X1 < box.Right)
            .Select(c => (Rgb?)c.Color).FirstOrDefault();
        // Only a colour other than black reaches the borders. Black, or no sample, leaves them
        // null.
        var borderColor = ruleColor is { } rgb && rgb != Rgb.Black ? (Rgb?)rgb : null;
        foreach (var b in inBox)
        {
            b.Boxed = true;
            b.HasRuleAbove = true;
            b.RuleAboveWidth = wTop;
            b.RuleAboveSpace = spaceAbove;
            b.RuleAboveColor = borderColor;
            b.HasRuleBelow = true;
            b.RuleWidth = wBottom;
            b.RuleSpace = spaceBelow;
            b.RuleColor = borderColor;
            b.HasBar = true;
            b.BarWidth = wLeft;
            b.BarSpace = pad;
            b.BarColor = borderColor;
            b.HasRightBar = true;
            b.RightBarWidth = wRight;
            b.RightBarSpace = pad;
            b.RightBarColor = borderColor;
            b.BoxFill = fill;
            // Word wrap reserves what the outline takes, so the break falls where the source's did
            b.BoxTextRight = box.Right - wRight / 2 - 1.5 - pad;
        }
    }

    // Grids, found per page from what the page draws
    //
    // Whether a rule is an edge of a box already found or lies in a table area already taken
    private bool RuleIsTaken(int page, Seg r)
    {
        foreach (var o in _boxes)
        {
            if (o.Page != page) continue;
            // Box edges match within 1 point. Table areas below allow 1.5 across the width.
            if (r.Horizontal && (Math.Abs(r.Pos - o.Top) <= 1 || Math.Abs(r.Pos - o.Bottom) <= 1)
                && r.To > o.Left && r.From < o.Right) return true;
            if (!r.Horizontal && (Math.Abs(r.Pos - o.Left) <= 1 || Math.Abs(r.Pos - o.Right) <= 1)
                && r.To > o.Bottom && r.From < o.Top) return true;
        }
        foreach (var (p, top, bottom, left, right) in _tableAreas)
        {
            if (p != page) continue;
            if (r.Horizontal && r.Pos <= top + 1 && r.Pos >= bottom - 1 && r.To > left - 1.5 && r.From < right + 1.5) return true;
            if (!r.Horizontal && r.Pos >= left - 1.5 && r.Pos <= right + 1.5 && r.To > bottom - 1 && r.From < top + 1) return true;
        }
        return false;
    }

    // Ruled tables and boxes on each page from the rules it draws, then tables split by a page
    // break joined into one
    private void FindGrids()
    {
        foreach (var pi in _pages)
        {
            {
                var anchors = pi.Rules;
                // Fewer than four rules cannot enclose a cell.
                if (anchors.Count < 4) continue;
                var count = anchors.Count;
                // Union the segments where a horizontal one crosses a vertical one
                var parent = Enumerable.Range(0, count).ToArray();
                // This uses path compression. Union hangs a's root under b's.
                int Find(int i) => parent[i] == i ? i : (parent[i] = Find(parent[i]));
                void Union(int a, int b) => parent[Find(a)] = Find(b);
                for (var i = 0; i < count; i++)
                    if (anchors[i].Horizontal)
                        for (var j = 0; j < count; j++)
                            if (!anchors[j].Horizontal)
                            {
                                var h = anchors[i];
                                var v = anchors[j];
                                // The 1.5 tolerance lets a rule that stops just short of another
                                // still join its group.
                                if (v.Pos >= h.From - 1.5 && v.Pos <= h.To + 1.5 && h.Pos >= v.From - 1.5 && h.Pos <= v.To + 1.5)
                                    Union(i, j);
                            }
                foreach (var comp in Enumerable.Range(0, count).GroupBy(Find))
                {
                    var hs = comp.Select(i => anchors[i]).Where(r => r.Horizontal).ToList();
                    var vs = comp.Select(i => anchors[i]).Where(r => !r.Horizontal).ToList();
                    if (hs.Count < 2 || vs.Count < 2) continue;
                    // Page y grows upward, so rows[0] is the top and the rows run downward.
                    var rows = Cluster(hs.Select(r => r.Pos)).OrderByDescending(y => y).ToList();
                    var cols = Cluster(vs.Select(r => r.Pos)).OrderBy(x => x).ToList();
                    // Clustering can fold several rules into one position, so two distinct rows
                    // and columns are checked again.
                    if (rows.Count < 2 || cols.Count < 2) continue;
                    // A single cell: the page's frame, a box around paragraphs, or a one-cell
                    // table where it holds several paragraphs (in a tagged file, any text)
                    if ((rows.Count - 1) * (cols.Count - 1) < 2)
                    {
                        double bl = cols[0], br = cols[^1], bt = rows[0], bb = rows[^1];
                        bool InBox(Block b) => b.Kind == BlockKind.Text && b.InCell is null
                            && b.Lines[0].Page == pi.Index
                            && b.Lines[0].Baseline <= bt + 1 && b.Lines[0].Baseline >= bb - 1
                            && b.Lines[0].Left >= bl - 1 && b.Lines[0].Left <= br + 1;
                        var pageBorder = PageBorderAt(bl, br, bt, bb);
                        // && binds tighter than ||. An untagged file makes a cell only of a
                        // non-frame holding several paragraphs, while a tagged file makes one of
                        // any text inside.
                        var isCell = !_tagged && !pageBorder && SeveralParagraphsIn(pi.Index, bl, br, bt, bb)
                            || _tagged && _blocks.Any(InBox);
                        var rulesTracePath = Environment.GetEnvironmentVariable("TORSALIO_RULES");
                        if (!string.IsNullOrEmpty(rulesTracePath))
                        {
                            var inBox = _blocks.Where(InBox).ToList();
                            var outside = _blocks.Where(b => b.Kind == BlockKind.Text && b.InCell is null
                                && b.Lines[0].Page == pi.Index && !inBox.Contains(b)).ToList();
                            File.AppendAllText(rulesTracePath, FormattableString.Invariant($"BOX page {pi.Index} cell {isCell} tagged {_tagged} box {bl:0.0}..{br:0.0} top {bt:0.0} bottom {bb:0.0} blocks {inBox.Count} textL {(inBox.Count > 0 ? inBox.Min(b => b.Lines.Min(l => l.Left)) : -1d):0.0} textTop {(inBox.Count > 0 ? inBox.Max(b => b.Top) : -1d):0.0} textBottom {(inBox.Count > 0 ? inBox.Min(b => b.Bottom) : -1d):0.0} outL {(outside.Count > 0 ? outside.Min(b => b.Lines.Min(l => l.Left)) : -1d):0.0} mL {_mL:0.0} w {Median(comp.Select(i => anchors[i].Width)):0.00}\n"));
                        }
                        // A page frame is recorded only when it was not taken as a cell.
                        if (!isCell && pageBorder)
                        {
                            _pageBorders.Add(pi.Index);
                            continue;
                        }
                        if (!isCell)
                        {
                            _boxes.Add(new Box
                            {
                                Page = pi.Index, Left = bl, Right = br, Top = bt, Bottom = bb,
                                Width = Math.Round(Median(comp.Select(i => anchors[i].Width)) * 8) / 8,
                                WTop = SideWidth(hs, bt),
                                WBottom = SideWidth(hs, bb),
                                WLeft = SideWidth(vs, bl),
                                WRight = SideWidth(vs, br)
                            });
                            continue;
                        }
                    }
                    var band = cols[cols.Count - 1] - cols[0];
                    // The longest horizontal must cover 80% of the column band. With columns at 72
                    // and 540 the band is 468, so a rule shorter than 374.4 rejects the grid.
                    if (hs.Max(r => r.To - r.From) < 0.8 * band) continue;
                    var g = new Grid { Page = pi.Index, Xs = cols, RuleWidth = Math.Round(Median(comp.Select(i => anchors[i].Width)) * 4) / 4, InsideRules = cols.Count > 2 || rows.Count > 2 };
                    for (var rj = 0; rj + 1 < rows.Count; rj++)
                    {
                        var row = new GridRow { Page = pi.Index, Top = rows[rj], Bottom = rows[rj + 1] };
                        GridCell? cur = null;
                        for (var ci = 0; ci + 1 < cols.Count; ci++)
                        {
                            // Where no vertical rule separates this column from the last inside
                            // the row, the cell spans on. The first cell of a row is always new,
                            // since cur starts null.
                            if (cur is not null && !HasVertical(vs, cols[ci], row.Bottom, row.Top))
                            {
                                cur.Span++;
                                cur.Right = cols[ci + 1];
                                continue;
                            }
                            cur = new GridCell { Left = cols[ci], Right = cols[ci + 1] };
                            row.Cells.Add(cur);
                        }
                        g.Rows.Add(row);
                    }
                    _grids.Add(g);
                }
            }
        }
        // Tables ruled between rows only
        try { FindRowRuledGrids(); } catch { }
        // Tables with no rules at all
        try { FindUnruledGrids(); } catch { }

        // A box at the head or foot of a page, as wide as a one-column table that continues
        // across that page break, is a row of that table and not a box
        if (!_tagged)
        {
        // Passes repeat until none converts a box, since a box turned into a grid can let another
        // box next to it match.
        var running = true;
        while (running)
        {
            running = false;
            foreach (var o in _boxes.ToList())
            {
                var atHead = o.Top >= _pageH - _mT - 60;
                var atFoot = o.Bottom <= _mB + 60;
                // A table that ends at the foot of the page before a head box, or starts at the
                // head of the page after a foot box
                if (_grids.Any(g => !g.Nested && g.Xs.Count == 2 && g.Rows.Count > 0
                    && Math.Abs(g.Xs[1] - g.Xs[0] - (o.Right - o.Left)) <= 1
                    && ((atHead && g.Rows[^1].Page == o.Page - 1
                            && g.Rows[^1].Bottom <= _mB + 60
                            || atFoot && g.Rows[0].Page == o.Page + 1
                            && g.Rows[0].Top >= _pageH - _mT - 60))))
                {
                    // The box becomes a one-row, one-column grid with no inside rules, so the join
                    // below can take it as part of the table.
                    var root = new Grid { Page = o.Page, Xs = new List<double> { o.Left, o.Right }, RuleWidth = Math.Round(o.Width * 4) / 4, InsideRules = false };
                    var row = new GridRow { Page = o.Page, Top = o.Top, Bottom = o.Bottom };
                    row.Cells.Add(new GridCell { Left = o.Left, Right = o.Right });
                    root.Rows.Add(row);
                    _grids.Add(root);
                    _boxes.Remove(o);
                    running = true;
                }
            }
        }
        } // end of the non-tagged box removal section
        // Order each page's grids top to bottom, so a table printed over more than one page becomes one
        _grids.Sort((a, b) => a.Page == b.Page ? b.Top.CompareTo(a.Top) : a.Page.CompareTo(b.Page));
        // A table inside another is not a second table
        foreach (var inner in _grids)
            foreach (var outer in _grids)
                if (!ReferenceEquals(inner, outer) && outer.Page == inner.Page
                    && inner.Left >= outer.Left - 1 && inner.Right <= outer.Right + 1
                    && inner.Top <= outer.Top + 1 && inner.Bottom >= outer.Bottom - 1
                    && inner.Right - inner.Left < outer.Right - outer.Left - 1)
                {
                    // The strict width test (narrower by more than 1) keeps two grids of the same
                    // size from marking each other nested.
                    inner.Nested = true;
                    _notes.Add(L.T("A table inside a table cell was read as the cell's text."));
                }
        // A table cut at a page end, with the same columns at the head of the next page, is one table
        for (var i = 0; i + 1 < _grids.Count; i++)
        {
            var t1 = _grids[i];
            if (t1.Nested || t1.Merged) continue;
            var t2 = _grids[i + 1];
            if (t2.Nested || t2.Rows.Count == 0 || t1.Rows.Count == 0) continue;
            var t2r = t2.Rows[0];
            if (_tagged)
            {
                // Tagged: the same column boundaries on adjacent pages, the first table at the
                // foot of its page and the second at the head of the next
                if (t2.Page == t1.Rows[^1].Page + 1 && t1.Xs.Count == t2.Xs.Count
                    && !t1.Xs.Zip(t2.Xs).Any(p => Math.Abs(p.First - p.Second) > 1)
                    && t1.Bottom <= _mB + 40 && t2.Top >= _pageH - _mT - 40)
                {
                    t1.Rows.AddRange(t2.Rows);
                    t2.Merged = true;
                    t2.Rows.Clear();
                    _grids.RemoveAt(i + 1);
                    i--;
                }
            }
            else
            {
                var t1r = t1.Rows[^1];
                // The page is taken from the last row, not the table, because an earlier join may
                // already have given the table rows on later pages.
                if (t2r.Page != t1r.Page + 1 || t1.Xs.Count != t2.Xs.Count) continue;
                var same = true;
                // Only column widths are compared here, so the same table shifted sideways on the
                // next page still joins. The tagged branch compares positions instead.
                for (var q = 0; q + 1 < t1.Xs.Count; q++)
                    if (Math.Abs(t1.Xs[q + 1] - t1.Xs[q] - (t2.Xs[q + 1] - t2.Xs[q])) > 1) same = false;
                if (!same || t1r.Bottom > _mB + 60 || t2r.Top < _pageH - _mT - 60) continue;
                // A one-cell table split at the break: it is one table unless the part above
                // ends a sentence and the part below does not start lower case. Where it joins,
                // the first row below continues the last row above
                if (t1.Xs.Count == 2)
                {
                    var lastT1 = LastLineIn(t1r.Page, t1.Xs[0], t1.Xs[^1], t1r.Top, t1r.Bottom, last: true);
                    var firstT2 = LastLineIn(t2r.Page, t2.Xs[0], t2.Xs[^1], t2r.Top, t2r.Bottom, last: false);
                    // Either side having no text keeps the tables apart. "…the end." followed by
                    // "Next" stays two tables, while "…the end." followed by "next" joins.
                    if ((lastT1.Length == 0 || firstT2.Length == 0) || "!\").:?”…".IndexOf(lastT1.TrimEnd()[^1]) >= 0 && !char.IsLower(firstT2.TrimStart()[0]))
                        continue;
                    t2r.ContinuesAbove = true;
                }
                t1.Rows.AddRange(t2.Rows);
                t2.Merged = true;
                t2.Rows.Clear();
                // Removing the second table and stepping back tries the grown table against the
                // following one, so a table printed over three pages becomes one.
                _grids.RemoveAt(i + 1);
                i--;
            }
        }
        // Any table still marked as absorbed is dropped here.
        _grids.RemoveAll(g => g.Merged);
    }

    // The text of the last or first line of a page area, left to right
    private string LastLineIn(int page, double left, double right, double top, double bottom, bool last)
    {
        var lines = _blocks.Where(b => b.Kind == BlockKind.Text).SelectMany(b => b.Lines)
            .Where(l => l.Page == page && l.Baseline <= top && l.Baseline >= bottom
                && l.Left >= left - 1 && l.Right <= right + 1).ToList();
        if (lines.Count == 0) return "";
        // Page y grows upward, so the last line has the lowest baseline.
        var b = last ? lines.Min(l => l.Baseline) : lines.Max(l => l.Baseline);
        // Lines within 1 point of that baseline count as one line and are read left to right.
        return string.Join(" ", lines.Where(l => Math.Abs(l.Baseline - b) <= 1).OrderBy(l => l.Left)
            .SelectMany(l => l.Words).Select(w => w.Text));
    }
}
