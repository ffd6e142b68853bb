/*
 * Turns the geometry collected from a PDF into document model objects. BuildTable converts a
 * detected Grid into a Table with column widths, borders, row heights, cell shading and cell
 * paragraphs. Assemble merges ungridded text blocks, top-level grids, flow images and drawn areas
 * into one list ordered by page and then from high y to low y, since a larger Top is higher on the
 * page. IndexBelow is the shared insertion helper for that order. Beside decides whether an image
 * is flow content for Assemble or a floating frame for PlaceFloating, which finds its anchor
 * paragraph through Block.Para.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.Model;
using UglyToad.PdfPig.Content;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    /// <summary>
    /// Column widths, indent and row heights are rounded to 1/20 pt, so a gap of 100.02 becomes
    /// 2000.4, then 2000, then 100. Each pair of adjacent Xs gives one column, so n boundaries give
    /// n-1 columns.
    /// </summary>
    Table BuildTable(Document doc, Grid g)
    {
        var t = new Table();
        for (int i = 0; i + 1 < g.Xs.Count; i++) t.GridColumns.Add(Math.Round((g.Xs[i + 1] - g.Xs[i]) * 20) / 20);
        t.Indent = Math.Round((g.Left - Lm(g.Page)) * 20) / 20;       // the box's left beyond the margin
        // An indent under half a point is treated as drift from the margin and dropped.
        if (Math.Abs(t.Indent) < 0.5) t.Indent = 0;
        var ruleColor = Rgb.Black;
        // These grid-wide widths stay in effect when the first or last row has no cells.
        double top = g.RuleWidth / 1, bottom = g.RuleWidth / 1, left = g.RuleWidth / 1, right = g.RuleWidth / 1;
        // The outer cells of the first and last rows are indexed below, so an empty row or grid
        // skips this measuring.
        if (g.Rows.Count > 0 && g.Rows[0].Cells.Count > 0 && g.Rows[^1].Cells.Count > 0)
        {
            var r0 = g.Rows[0]; var rn = g.Rows[^1];
            var py0 = _pages[r0.Page]; var py1 = _pages[rn.Page];
            double gl = r0.Cells[0].Left, gr = r0.Cells[^1].Right;
            // the colour of a rule along the box's top, else of a bar along its sides
            var seen = py0.RuleColors.Where(rc => Math.Abs(rc.Item1 - r0.Top) < 1.5 && rc.Item2 < gr && rc.Item3 > gl)
                .Select(rc => (Rgb?)rc.Item4).FirstOrDefault()
                ?? py0.BarColors.Where(bc => Math.Abs(bc.Item1 - gl) < 1.5 || Math.Abs(bc.Item1 - gr) < 1.5)
                .Select(bc => (Rgb?)bc.Item4).FirstOrDefault();
            // If neither a top rule nor a side bar matches within 1.5 pt, the colour stays black.
            if (seen is { } sc) ruleColor = sc;
            // The top edge is read on the first row's page and the bottom edge on the last row's
            // page, so a table split across pages measures each edge where it is drawn. Side
            // widths are measured only over the first row.
            top = RuleWidthAt(py0, true, r0.Top, gl, gr, g);
            bottom = RuleWidthAt(py1, true, rn.Bottom, gl, gr, g);
            left = RuleWidthAt(py0, false, gl, r0.Bottom, r0.Top, g);
            right = RuleWidthAt(py0, false, gr, r0.Bottom, r0.Top, g);
        }
        // Every edge takes the one colour seen above.
        var w = Border(g.RuleWidth, g, ruleColor);
        t.Top = Border(top, g, ruleColor); t.Bottom = Border(bottom, g, ruleColor);
        t.Left = Border(left, g, ruleColor); t.Right = Border(right, g, ruleColor);
        t.InsideH = g.InsideRules ? w : BorderRule.None; t.InsideV = g.InsideRules ? w : BorderRule.None;
        if (g.RowRuled)
        {
            // the per-row rules are carried by the cells instead of the table edges
            t.Top = t.Bottom = t.InsideH = t.InsideV = t.Left = t.Right = BorderRule.None;
        }
        foreach (var row in g.Rows)
        {
            // A height under 1 pt is left unset.
            var tr = new TableRow { Height = Math.Round((row.Top - row.Bottom) * 20) / 20 };
            if (tr.Height < 1) tr.Height = null;
            foreach (var cell in row.Cells)
            {
                var tc = new TableCell { WidthPt = Math.Round((cell.Right - cell.Left) * 20) / 20, GridSpan = cell.Span };
                if (g.RowRuled)
                {
                    // Vertical cell borders are cleared, and the top and bottom borders come from
                    // RowRule at the row's own edges.
                    tc.BorderLeft = tc.BorderRight = BorderRule.None;
                    tc.BorderTop = RowRule(row, row.Top); tc.BorderBottom = RowRule(row, row.Bottom);
                }
                // Among fills that overlap the row vertically and the cell horizontally by more
                // than 1.5 pt, the shortest one wins. A row band therefore beats a background
                // covering the whole table. Shading stays unset when the row's page is out of
                // range.
                if (row.Page >= 0 && row.Page < _pages.Count)   // the cell's fill, matched on where it is
                    tc.Shading = _pages[row.Page].Fills.Where(f => f.Bottom < row.Top && f.Top > row.Bottom
                        && f.Left < cell.Right - 1.5 && f.Right > cell.Left + 1.5)
                        .OrderBy(f => f.Top - f.Bottom).Select(f => (Rgb?)f.Color).FirstOrDefault();
                // The text span handed to MakeParagraph is the cell minus its margins.
                var inner = (cell.Left + t.CellMarginLeft, cell.Right - t.CellMarginRight);
                var pars = new List<(int, double, Paragraph)>();
                foreach (var b in cell.Blocks)
                {
                    var p = MakeParagraph(doc, b, inner);
                    // Storing the paragraph on the block lets later lookups such as PlaceFloating
                    // find it.
                    b.Para = p;
                    // The sort key is the page plus the first baseline, or the block's top when it
                    // has no lines.
                    pars.Add((b.Page, b.Lines.Count > 0 ? b.Lines[0].Baseline : b.Top, p));
                }
                // rules drawn inside a one-cell box: each becomes an empty paragraph carrying it as its
                // bottom border, its SpaceBefore closing the gap to what lies above
                if (row.Cells.Count == 1)
                {
                    var cellW = cell.Right - cell.Left;
                    // This is the smallest first-line size in the cell, or 11 when no block has
                    // lines. It sets the font size of each rule paragraph.
                    var mlead = cell.Blocks.Where(b => b.Lines.Count > 0).Select(b => b.Lines[0].Size).DefaultIfEmpty(11).Min();
                    // This walks every page the cell's lines touch, plus the row's page, in
                    // ascending order.
                    foreach (int q in cell.Blocks.SelectMany(b => b.Lines.Select(l => l.Page)).Append(row.Page).Distinct().OrderBy(p => p).ToList())
                    {
                        if (q < 0 || q >= _pages.Count) continue;
                        var qp = _pages[q];
                        foreach (var area in _tableAreas.Where(ta => ta.Page == q && ta.Left < cell.Left + 2 && ta.Right > cell.Right - 2 && row.Top > ta.Bottom && row.Bottom < ta.Top))
                        {
                            var texts = _blocks.Where(b => b.Kind == BlockKind.Text).SelectMany(b => b.Lines)
                                .Where(l => l.Page == q && l.Baseline < area.Top && l.Baseline > area.Bottom && l.Left < area.Right && l.Right > area.Left).ToList();
                            // The variable tracks the lowest point already handled. Rules are
                            // walked from the top down, so each gap is measured from the previous
                            // rule or text.
                            double above = area.Top;
                            // Only horizontal rules that fit within the cell width plus 2 pt and
                            // lie strictly inside the row are taken.
                            foreach (var wrule in qp.Rules.Where(s => s.Horizontal && s.To > cell.Left + 2 && s.From < cell.Right - 2
                                && s.To - s.From <= cellW + 2 && s.Pos > row.Bottom && s.Pos < row.Top).OrderByDescending(s => s.Pos))
                            {
                                if (texts.Any(l => l.Baseline - Descent * l.Size < wrule.Pos && l.Baseline + Ascent * l.Size > wrule.Pos))
                                    above = wrule.Pos;                     // a rule through text lines is not one of these
                                else
                                {
                                    // This is the lowest descender among text lines between the
                                    // last handled point and the rule, capped at that point. With
                                    // a limit of 700 and a size-10 line on baseline 650, the gap
                                    // top becomes 650 minus ten times Descent.
                                    double gapTop = Math.Min(above, texts.Where(l => l.Baseline < above && l.Baseline > wrule.Pos)
                                        .Select(l => l.Baseline - Descent * l.Size).DefaultIfEmpty(above).Min());
                                    var rulePara = new Paragraph { StyleId = "Normal" };
                                    rulePara.MarkFormat = new RunFormat { FontSize = mlead };
                                    // The width is rounded to eighths of a point, so 0.6 becomes
                                    // 0.625.
                                    rulePara.Format.BottomBorderWidth = Math.Round(wrule.Width * 8) / 8;
                                    rulePara.Format.BottomBorderSpace = 0;
                                    var seenColor = qp.RuleColors.Where(c => Math.Abs(c.Item1 - wrule.Pos) < 0.5 && c.Item2 < wrule.To && c.Item3 > wrule.From)
                                        .Select(c => (Rgb?)c.Item4).FirstOrDefault();
                                    // The colour is only written when it is found within 0.5 pt
                                    // and is not black.
                                    if (seenColor is { } color && color != Rgb.Black) rulePara.Format.BottomBorderColor = color;
                                    rulePara.Format.LineSpacing = 1;
                                    rulePara.Format.SpaceAfter = 0;
                                    // The spacing is the gap less 1.2 times the lead size and the
                                    // rule width, rounded to half points and never negative. With
                                    // a gap top of 648, a rule at 620, a lead of 10 and a width of
                                    // 1, this gives 648 - 620 - 12 - 1 = 15.
                                    rulePara.Format.SpaceBefore = Math.Max(0, Math.Round((gapTop - wrule.Pos - 1.2 * mlead - wrule.Width) * 2) / 2);
                                    // The extra 0.01 sorts the rule paragraph just ahead of any
                                    // item whose key equals the rule position.
                                    pars.Add((q, wrule.Pos + 0.01, rulePara));
                                    above = wrule.Pos;
                                }
                            }
                        }
                    }
                    // The sort is by page ascending, then y descending, with the original index
                    // keeping ties stable. Cells in rows of more than one cell keep their block
                    // order.
                    pars = pars.Select((par, index) => (Par: par, Index: index))
                        .OrderBy(o => o.Par.Item1).ThenByDescending(o => o.Par.Item2).ThenBy(o => o.Index)
                        .Select(o => o.Par).ToList();
                }
                foreach (var (_, _, p) in pars) tc.Paragraphs.Add(p);
                // An empty cell still gets one blank paragraph.
                if (tc.Paragraphs.Count == 0) tc.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
                tr.Cells.Add(tc);
            }
            t.Rows.Add(tr);
        }
        return t;
    }

    /// <summary>The flow in page order: the text blocks outside grids, the top-level grids, the images that no
    /// text line runs beside, and the drawn areas of pages that are neither drawn nor forms.</summary>
    List<object> Assemble()
    {
        // The list starts with the text blocks that belong to no grid, in their existing order.
        var items = new List<object>(_blocks.Where(b => b.Kind == BlockKind.Text && b.Grid == null));
        foreach (var g in _grids.Where(g => !g.Nested))                 // document order: indices ascend down the markup
        { int at = IndexBelow(items, g.Page, g.Top); items.Insert(at, g); }
        var placed = new HashSet<IPdfImage>(ReferenceEqualityComparer.Instance);        // two crossing pictures place once
        foreach (var pi in _pages)
        {
            // Images are taken top to bottom, then left to right.
            foreach (var img in pi.Images.OrderByDescending(i => i.Bounds.Top).ThenBy(i => i.Bounds.Left))
            {
                if (!placed.Add(img)) continue;
                var (beside, _, _, _) = Beside(pi, img);
                if (beside) continue;                                  // a floating anchor; not flow content
                // The page offsets shift the image bounds into the coordinates that blocks use.
                var top = img.Bounds.Top - pi.OY; var bottom = img.Bounds.Bottom - pi.OY;
                var left = img.Bounds.Left - pi.OX; var right = img.Bounds.Right - pi.OX;
                var b = new Block { Kind = BlockKind.Figure, Page = pi.Index, LastPage = pi.Index, Inline = img,
                    Top = top, Bottom = bottom, Left = left, Right = right, Alt = AltOf(pi, img) };
                b.Images.Add(img);
                // Because the key is the bottom plus 0.01, an item whose top equals the image's
                // bottom comes after the image.
                items.Insert(IndexBelow(items, pi.Index, bottom + 0.01), b);
            }
        }
        foreach (var pi in _pages)
        {
            // Pages marked as drawn, and pages with forms, contribute no areas here.
            if (pi.Drawn || _forms.ContainsKey(pi.Index)) continue;
            foreach (var area in pi.Areas.OrderByDescending(a => a.T))
            {
                var b = new Block { Kind = BlockKind.Figure, Page = pi.Index, LastPage = pi.Index,
                    AreaOf = area, Top = area.T, Bottom = area.B, Left = area.L, Right = area.R };
                items.Insert(IndexBelow(items, pi.Index, area.B + 0.01), b);
            }
        }
        return items;
    }

    /// <summary>
    /// This is a linear scan that skips entries which are neither a Block nor a Grid. For page 2
    /// and y 400, an item on page 2 with top 500 is passed and one with top 380 returns its index.
    /// When nothing qualifies, the result is the count, so the new item is appended.
    /// </summary>
    static int IndexBelow(List<object> items, int page, double y)      // first item at or below (page, y) in flow order
    {
        for (int i = 0; i < items.Count; i++)
        {
            int q; double qy;
            if (items[i] is Block bl) { q = bl.Page; qy = bl.Top; } else if (items[i] is Grid gr) { q = gr.Page; qy = gr.Top; } else continue;
            if (q > page || (q == page && qy < y)) return i;
        }
        return items.Count;
    }

    /// <summary>(wrap?, text left beside, text right beside, text behind) — text lines overlapping the image
    /// vertically by at least 40% of their height.</summary>
    (bool Wrap, bool Left, bool Right, bool Behind) Beside(PageInfo pi, IPdfImage img)
    {
        double top = img.Bounds.Top - pi.OY, bottom = img.Bounds.Bottom - pi.OY;
        double iLeft = img.Bounds.Left - pi.OX, iRight = img.Bounds.Right - pi.OX;
        bool left = false, right = false, behind = false;
        foreach (var bl in _blocks)
        {
            if (bl.Kind != BlockKind.Text || pi.Index < bl.Page || pi.Index > bl.LastPage) continue;
            foreach (var l in bl.Lines)
            {
                if (l.Page != pi.Index) continue;
                double a = l.Baseline + Ascent * l.Size, b = l.Baseline - Descent * l.Size;
                // Overlap must reach 40% of the line's height. For a line spanning 700 to 712 and
                // an image top at 705, the overlap is 5, which is at least 4.8, so the line
                // counts.
                if (Math.Min(a, top) - Math.Max(b, bottom) < 0.4 * (a - b)) continue;      // under 40% — no overlap
                // With 2 pt of slack, a line ending before the image is on the left and a line
                // starting after it is on the right. Anything else lies behind the image.
                if (l.Right <= iLeft + 2) left = true;
                else if (l.Left >= iRight - 2) right = true;
                else behind = true;
            }
        }
        return (left || right || behind, left, right, behind);
    }

    string AltOf(PageInfo pi, IPdfImage img)
    {
        // An exact image match wins. The fallback compares left, top and width within 0.5 pt, and
        // the result is an empty string when neither matches.
        if (_altByImage.TryGetValue(img, out var d)) return d;
        // the fallback: matched by the image's own rectangle and page
        foreach (var (p, bounds, desc) in _altByBounds)
            if (p == pi.Index && Math.Abs(bounds.Left - img.Bounds.Left) < 0.5 && Math.Abs(bounds.Top - img.Bounds.Top) < 0.5
                && Math.Abs(bounds.Width - img.Bounds.Width) < 0.5) return desc;
        return "";
    }

    /// <summary>A wrapped image: the paragraph its block landed in gets a floating frame at the image's own x/y;
    /// any page that contributed no content still gets its image.</summary>
    void PlaceFloating(Document doc, List<object> flow)
    {
        foreach (var pi in _pages)
            foreach (var img in pi.Images)
            {
                var (beside, wL, wR, wB) = Beside(pi, img);
                if (!beside) continue;
                // Images that fail to decode are counted in the undecoded total and skipped.
                var data = Decode(img, AltOf(pi, img)); if (data == null) { _undecoded++; continue; }
                // The anchor is the first flow block on the image's page that already has a
                // paragraph.
                var para = flow.OfType<Block>().FirstOrDefault(b => b.Page == pi.Index && b.Para != null)?.Para;
                if (para == null)
                {
                    para = new Paragraph { StyleId = "Normal" };
                    // A page with no anchor gets a new blank paragraph, which breaks to a new page
                    // unless it is the first page. It is inserted before the first paragraph owned
                    // by a block on a later page, or appended when there is none.
                    if (pi.Index > 0) para.Format.PageBreakBefore = true;
                    int at = doc.Paragraphs.FindIndex(p => flow.OfType<Block>().FirstOrDefault(b => b.Para == p) is { } bb && bb.Page > pi.Index);
                    if (at < 0) doc.Paragraphs.Add(para); else doc.Paragraphs.Insert(at, para);
                }
                // Offsets are measured from the margins. The vertical offset flips y to a distance
                // from the page top, so a page height of 792, an image top of 700 and a top margin
                // of 72 give 20. Text behind the image gives through-wrap behind the text, and
                // text on one side only gives wrapping on that side.
                var f = new FloatingFrame {
                    Kind = FrameKind.Picture, Image = data, Width = data.WidthPt, Height = data.HeightPt,
                    HRef = FrameRef.Margin, HOffset = Math.Round((img.Bounds.Left - pi.OX - Lm(pi.Index)) * 20) / 20,
                    VRef = FrameRef.Margin, VOffset = Math.Round((_pageH - (img.Bounds.Top - pi.OY) - _mT) * 20) / 20,
                    Wrap = wB ? WrapKind.Through : WrapKind.Square,
                    BehindText = wB, WrapText = wL && wR ? "bothSides" : wL ? "left" : wR ? "right" : "bothSides",
                    DistLeft = 9, DistRight = 9, DistTop = 0, DistBottom = 0, Name = data.Description };
                para.Frames.Add(f);
            }
    }
}
