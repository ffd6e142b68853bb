/*
 * Lays out the contents of one table cell as lists of positioned lines, rules, side borders, boxes
 * and pictures, with coordinates relative to the cell's text area, and returns them with the total
 * height in a CellLayout. Paragraphs are stacked top to bottom. Floating pictures in each
 * paragraph are placed first, so that WrapAround can narrow the lines FormatBody then breaks. A
 * nested table is laid out row by row by calling LayCell again for each nested cell, and the
 * results are shifted into the outer lists. FitColumns shrinks over-wide column sets toward
 * per-column minimums, and AutoFitContents picks auto-fit widths between each column's minimum and
 * maximum content extents.
 */
using TorsaLio;
using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>
    /// Calls ResolvedParagraphFormat with the table argument. A NaN clampLeft or clampRight means
    /// no horizontal limit for floating pictures on that side. The returned y runs from 0 at the
    /// cell's top.
    /// </summary>
    private CellLayout LayCell(Document doc, TableCell cell, double textWidth, Table? table = null,
        double clampLeft = double.NaN, double clampRight = double.NaN)
    {
        // Per line: Y is the line's top, Shift is its vertical advance, XOffset is its left start,
        // and Width is the paragraph's text width. The last pair holds lineHeight minus the
        // baseline and the WriterLineHeight value.
        var lines = new List<(Paragraph Para, FormattedLine Line, double Y, double Shift, double XOffset, double Width, ResolvedParagraphFormat Fmt, (double Dy, double Leading))>();
        var rules = new List<(double Y, double Thickness, Rgb Color, double ExtraWidth)>();
        var sides = new List<(double X, double TopY, double BottomY, double Width, Rgb Color)>();
        // Solid entries are filled rectangles. Non-solid entries with W or H of 0 are strokes
        // whose thickness is Width.
        var boxes = new List<(double X, double Y, double W, double H, double Width, Rgb Color, bool Solid)>();
        var pictures = new List<(FloatingFrame Frame, Paragraph Para, double X, double Y, double W, double H)>();
        var floats = new List<PlacedFrame>();
        // The lowest bottom edge, margins included, of any wrapping float; at the end the cell
        // height is raised to at least this.
        double floatMax = 0;
        double y = 0, prevAfter = 0; bool first = true;
        // Page-break paragraphs are dropped here, so i-1 and i+1 below index this filtered list
        // rather than cell.Paragraphs.
        var paras = cell.Paragraphs.Where(q => !q.IsPageBreak).ToList();
        // Widths and spaces are compared within 0.01, and a null colour counts as black.
        // Consecutive matching paragraphs form one bordered group: only the first draws a top
        // border, only the last draws a bottom border, and side borders run on through SpaceAfter.
        bool SameBorders(ResolvedParagraphFormat a, ResolvedParagraphFormat b) =>
            Math.Abs(a.BottomBorderWidth - b.BottomBorderWidth) < 0.01 && Math.Abs(a.BottomBorderSpace - b.BottomBorderSpace) < 0.01 &&
            Math.Abs(a.TopBorderWidth - b.TopBorderWidth) < 0.01 && Math.Abs(a.TopBorderSpace - b.TopBorderSpace) < 0.01 &&
            (a.BottomBorderColor ?? Rgb.Black) == (b.BottomBorderColor ?? Rgb.Black) &&
            (a.TopBorderColor ?? Rgb.Black) == (b.TopBorderColor ?? Rgb.Black) &&
            Math.Abs(a.LeftIndent - b.LeftIndent) < 0.01 && Math.Abs(a.RightIndent - b.RightIndent) < 0.01;
        for (int i = 0; i < paras.Count; i++)
        {
            var p = paras[i];
            var nested = p.TableBefore;
            if (nested is not null && nested.Rows.Count > 0)
            {
                // A table nested in a cell is laid out row by row across the
                // cell's text width.
                double leftBound = 0;
                double right = textWidth;
                // A table with no grid columns is treated as one column spanning the whole cell.
                var nestedGrid = nested.GridColumns.Count > 0 ? nested.GridColumns.ToList() : [right];
                double nestedSum = nestedGrid.Sum();
                // A nested table's columns can't outgrow the cell it sits
                // in, same as any other table.
                if (nestedSum > right + 0.01 && nestedSum > 0) nestedGrid = FitColumns(doc, nested, nestedGrid, right);
                for (int ri = 0; ri < nested.Rows.Count; ri++)
                {
                    var row = nested.Rows[ri];
                    bool isFirst = ri == 0, isLast = ri == nested.Rows.Count - 1;
                    double rowH = 0, rowF = 0;
                    // Row-shared border height - the thickest cell border sets
                    // it, the same convention as a top-level table.
                    foreach (var c in row.Cells)
                    {
                        // rowH and rowF are the thickest top and bottom borders in the row. Half
                        // of rowH sits above the first row, and half of rowF sits below the last
                        // row.
                        rowH = Math.Max(rowH, (c.BorderTop ?? (isFirst ? nested.Top : nested.InsideH)).Width);
                        rowF = Math.Max(rowF, (c.BorderBottom ?? (isLast ? nested.Bottom : nested.InsideH)).Width);
                    }
                    double ry = y + (isFirst ? rowH / 2 : 0);
                    // First pass - the tallest cell content in the row.
                    var prepared = new List<(TableCell Cell, double X, double Width, double MarginL, double MarginR, double MarginT, double MarginB, CellLayout Inner)>();
                    int gi = 0;
                    double maxH = 0;
                    foreach (var c in row.Cells)
                    {
                        double x0 = leftBound;
                        // x0 sums the grid widths before gi, and gi advances by GridSpan. With
                        // grid [100, 50, 80], a span-2 cell after a span-1 cell gets x0 = 100 and
                        // colW = 130.
                        for (int k = 0; k < gi && k < nestedGrid.Count; k++) x0 += nestedGrid[k];
                        double colW = 0;
                        for (int k = gi; k < Math.Min(nestedGrid.Count, gi + c.GridSpan); k++) colW += nestedGrid[k];
                        // If the span lies past the end of the grid, the cell falls back to the
                        // last grid column's width.
                        if (colW <= 0) colW = nestedGrid.Count > 0 ? nestedGrid[^1] : right;
                        bool leadCol = gi == 0;
                        double execL = (c.BorderLeft ?? (leadCol ? nested.Left : nested.InsideV)).Width / 2.0;
                        // With a 2-point left border and a 5-point margin, outerL = max(2, 1 + 5)
                        // = 6.
                        double outerL = Math.Max((c.BorderLeft ?? (leadCol ? nested.Left : nested.InsideV)).Width, execL + (c.MarginLeft ?? nested.CellMarginLeft));
                        double outerR = c.MarginRight ?? nested.CellMarginRight;
                        double outerT = (c.MarginTop ?? nested.CellMarginTop) + rowH / 2;
                        double outerB = (c.MarginBottom ?? nested.CellMarginBottom) + rowF / 2;
                        // The inner width subtracts the raw left margin rather than outerL, and
                        // the recursive call never lays out narrower than 8.
                        double innerW = colW - (c.MarginLeft ?? nested.CellMarginLeft) - outerR;
                        // A vertical-merge continuation cell gets an empty layout of height 0, so
                        // it adds nothing to the row height. Its shading and borders are still
                        // drawn in the second pass.
                        var inner = c.VMerge == VerticalMerge.Continue
                            ? new CellLayout(new List<(Paragraph, FormattedLine, double, double, double, double, ResolvedParagraphFormat, (double, double))>(), 0, null, null, null, null)
                            : LayCell(doc, c, Math.Max(8, innerW), nested);
                        maxH = Math.Max(maxH, inner.Height + outerT + outerB);
                        prepared.Add((c, x0, colW, outerL, outerR, outerT, outerB, inner));
                        gi += c.GridSpan;
                    }
                    // Second pass - backgrounds, text, and borders common to
                    // every cell of the row.
                    foreach (var e in prepared)
                    {
                        if (e.Cell.Shading is { } shade)
                            boxes.Add((e.X, ry, e.Width, maxH, 0, shade, true));
                        // This is the row's leftover height for this cell. Center uses half of it
                        // and Bottom uses all of it; a negative value is clamped to 0.
                        double offY = maxH - e.MarginT - e.MarginB - e.Inner.Height;
                        double free = e.Cell.VAlign switch { VerticalAlignment.Center => Math.Max(0, offY / 2), VerticalAlignment.Bottom => Math.Max(0, offY), _ => 0 };
                        foreach (var ln in e.Inner.Lines)
                            lines.Add((ln.Para, ln.Line, ry + e.MarginT + free + ln.Y, ln.Shift, e.X + e.MarginL + ln.XOffset, ln.Width, ln.Fmt, ln.Geo));
                        foreach (var pic in e.Inner.Pictures ?? [])
                            pictures.Add((pic.Frame, pic.Para, e.X + e.MarginL + pic.X, ry + e.MarginT + free + pic.Y, pic.W, pic.H));
                        // A rule from the inner layout becomes a stroke spanning the cell's inner
                        // width, plus ExtraWidth on each side.
                        foreach (var r in e.Inner.Rules ?? [])
                            boxes.Add((e.X + e.MarginL - r.ExtraWidth, ry + e.MarginT + free + r.Y, Math.Max(0, e.Width - e.MarginL - e.MarginR + 2 * r.ExtraWidth), r.Thickness, r.Thickness, r.Color, false));
                        foreach (var sd in e.Inner.Sides ?? [])
                            boxes.Add((e.X + e.MarginL + sd.X, ry + e.MarginT + free + sd.TopY, sd.Width, sd.BottomY - sd.TopY, 0, sd.Color, true));
                        foreach (var bx in e.Inner.Boxes ?? [])
                            boxes.Add((e.X + e.MarginL + bx.X, ry + e.MarginT + free + bx.Y, bx.W, bx.H, bx.Width, bx.Color, bx.Solid));
                        // The cell's four border edges.
                        bool lead = e.Cell == row.Cells[0], trail = e.Cell == row.Cells[^1];
                        BorderRule eTop = e.Cell.BorderTop ?? (isFirst ? nested.Top : nested.InsideH);
                        BorderRule eBottom = e.Cell.BorderBottom ?? (isLast ? nested.Bottom : nested.InsideH);
                        BorderRule eLeft = e.Cell.BorderLeft ?? (lead ? nested.Left : nested.InsideV);
                        BorderRule eRight = e.Cell.BorderRight ?? (trail ? nested.Right : nested.InsideV);
                        if (eTop.IsVisible) boxes.Add((e.X, ry, e.Width, 0, eTop.Width, eTop.Color, false));
                        if (eBottom.IsVisible) boxes.Add((e.X, ry + maxH, e.Width, 0, eBottom.Width, eBottom.Color, false));
                        if (eLeft.IsVisible) boxes.Add((e.X, ry, 0, maxH, eLeft.Width, eLeft.Color, false));
                        if (eRight.IsVisible) boxes.Add((e.X + e.Width, ry, 0, maxH, eRight.Width, eRight.Color, false));
                    }
                    // After the last row, half of the bottom border is added below the row.
                    y = ry + maxH + (isLast ? rowF / 2 : 0);
                }
                // Clearing prevAfter means the paragraph after the table gets its full SpaceBefore
                // even when spacing collapses.
                prevAfter = 0; first = false;
                // Only the cell's final paragraph is skipped, and only when it has no runs.
                if (i == paras.Count - 1 && p.Runs.Count == 0) continue; // the empty paragraph after a table adds no height
            }
            var f = doc.ResolvedParagraphFormat(p, table).Resolve();
            double pl = f.LeftIndent, pr = f.RightIndent, pfl = f.FirstLineIndent;
            double w = Math.Max(8, textWidth - pl - pr);
            // With collapsing on, SpaceBefore 12 after SpaceAfter 8 adds 4; with it off, 12 is
            // added. The first paragraph always adds its full SpaceBefore.
            double sb = first ? f.SpaceBefore : (doc.CollapseParagraphSpacing ? Math.Max(0, f.SpaceBefore - prevAfter) : f.SpaceBefore);
            y += sb;
            bool sameAsPrev = i > 0 && SameBorders(doc.ResolvedParagraphFormat(paras[i - 1], table).Resolve(), f);
            bool sameAsNext = i + 1 < paras.Count && SameBorders(doc.ResolvedParagraphFormat(paras[i + 1], table).Resolve(), f);
            double paraTop = y;
            LineWidthProvider? widths = null;
            List<bool>? oddToggle = null, startsLine = null;
            List<double>? gaps = null;
            // Floating pictures first, so their wraps can be routed.
            foreach (var fr in p.Frames)
            {
                if (fr.Kind != FrameKind.Picture || fr.Image is null) continue;
                double fw = fr.Width, fh = fr.Height;
                // A paragraph-relative frame is aligned within the indented width, and any other
                // frame within the whole cell text width from 0.
                double refL = fr.HRef == FrameRef.Paragraph ? pl : 0;
                double refW = fr.HRef == FrameRef.Paragraph ? w : textWidth;
                double fx = fr.HAlign switch
                {
                    FrameAlign.Left or FrameAlign.Inside => refL,
                    FrameAlign.Center => refL + (refW - fw) / 2,
                    FrameAlign.Right or FrameAlign.Outside => refL + refW - fw,
                    _ => refL + fr.HOffset
                };
                // Only Top snaps to the paragraph top; every other vertical setting is read as an
                // offset from it.
                double fy = fr.VAlign == FrameAlign.Top ? paraTop : paraTop + fr.VOffset;
                // A frame anchored in a page margin, but whose paragraph sits inside a
                // table, would otherwise stay at the page's margin across the cell's
                // narrower text column - clog neighbouring columns and overlap whatever
                // else shares the same x positions. Keep it inside the column it wraps
                // around instead.
                if (!double.IsNaN(clampRight) && fx + fw > clampRight) fx = clampRight - fw;
                // The right clamp runs first, so when a frame is wider than the clamp span, the
                // left clamp wins and the width is cut to the span.
                if (!double.IsNaN(clampLeft) && fx < clampLeft) { fx = clampLeft; if (!double.IsNaN(clampRight)) fw = Math.Min(fw, clampRight - clampLeft); }
                pictures.Add((fr, p, fx, fy, fw, fh));
                if (fr.Wrap is WrapKind.Square or WrapKind.Tight or WrapKind.Through or WrapKind.TopAndBottom)
                {
                    // The wrap rectangle grows by the frame's effect extents and wrap distances on
                    // each side.
                    var pf = new PlacedFrame(p, fx - fr.EffectLeft - fr.DistLeft, fy - fr.EffectTop - fr.DistTop,
                        fx + fw + fr.EffectRight + fr.DistRight, fy + fh + fr.EffectBottom + fr.DistBottom, fr.Wrap, fr.WrapText) { Frame = fr, Cell = cell };
                    floats.Add(pf);
                    floatMax = Math.Max(floatMax, pf.Bottom);
                }
            }
            // The floats list builds up across paragraphs, so a float from an earlier paragraph
            // still routes the lines of later ones. WrapAround also returns the per-line restart
            // flags, gaps and start flags used below.
            if (floats.Count > 0) widths = WrapAround(doc, floats, (pl, w, pfl), f, p, paraTop, out oddToggle, out gaps, out startsLine);
            var body = FormatBody(doc, p, w, f, pfl, -1, widths, null);
            // The paragraph's own top border sits above its first line (a same-borders
            // run above draws one set across the group instead).
            if (f.TopBorderWidth > 0 && !sameAsPrev)
            {
                // ExtraWidth lets the rule reach past the text on both sides by the border space
                // plus BorderSideExtra.
                rules.Add((y, f.TopBorderWidth, f.TopBorderColor ?? Rgb.Black, f.TopBorderSpace + BorderSideExtra));
                y += f.TopBorderWidth + f.TopBorderSpace;
            }
            var amongRules = RulesAmongWords(p, body.Lines);
            // Holds the top of the previous line, so a line placed beside a float can restart
            // level with it.
            double yLineTop = y;
            for (int li = 0; li < body.Lines.Count; li++)
            {
                var line = body.Lines[li];
                // Beside a float a line may restart at the previous line's top, or
                // drop below a gap the float leaves.
                y = oddToggle is { Count: > 0 } && li > 0 && oddToggle.Count > li && oddToggle[li]
                    ? yLineTop
                    : gaps is not null && li < gaps.Count ? y + gaps[li] : y;
                var (lineTop, textHeight, rawHeight) = BoxOf(line, body.Source);
                double advance = Advance(lineTop, f, rawHeight);
                // A paragraph-level non-picture rule is drawn at the first line. In an empty
                // one-line paragraph it only raises the advance to the rule's Need; otherwise the
                // text is pushed down by max(lineTop, Need).
                if (li == 0 && p.Rule is { IsPicture: false } singleRule)
                {
                    foreach (var (rx, rTop, rw, rh, rc) in singleRule.Rects(pl, w, y, lineTop))
                        boxes.Add((rx, rTop, rw, rh, 0, rc, true));
                    if (p.Runs.Count == 0 && body.Lines.Count == 1) { if (advance < singleRule.Need) advance = singleRule.Need; }
                    else y += Math.Max(lineTop, singleRule.Need);
                }
                if (amongRules is { } ru)
                {
                    // Item1 holds the rule drawn before line li, and Item2 the rule drawn after
                    // it.
                    var rr = ru.Item1[li];
                    if (rr is not null)
                    {
                        if (!rr.IsPicture)
                            foreach (var (rx, rTop, rw, rh, rc) in rr.Rects(pl, w, y, lineTop))
                                boxes.Add((rx, rTop, rw, rh, 0, rc, true));
                        else pictures.Add(RulePictureFrame(rr, p, pl, w, y, lineTop));
                        if (advance < rr.Need) advance = rr.Need;
                    }
                }
                // "Exactly" spacing takes the request at face value - the real renderers
                // center the glyph run in the box rather than padding below the baseline
                // as they do for "at least".
                double lineHeight = f.LineSpacingRule == LineSpacingRule.Exact ? advance * 0.8 : textHeight;
                if (amongRules is { } ru2)
                {
                    var rr = ru2.Item2[li];
                    if (rr is not null)
                    {
                        if (!rr.IsPicture)
                            foreach (var (rx, rTop, rw, rh, rc) in rr.Rects(pl, w, y + advance, lineTop))
                                boxes.Add((rx, rTop, rw, rh, 0, rc, true));
                        else pictures.Add(RulePictureFrame(rr, p, pl, w, y + advance, lineTop));
                        // The advance grows by the larger of itself and Need: an advance of 14
                        // with Need 6 becomes 28.
                        advance += Math.Max(advance, rr.Need);
                    }
                }
                // A line that starts beside a float aligns within the room the float
                // leaves rather than across the full column.
                bool boxedPic = startsLine is { Count: > 0 } && li < startsLine.Count
                    && startsLine[li] && line.AvailableWidth > 0;
                // This is the left-aligned start; center and right alignment replace it below.
                double leftShift = pl + line.XOffset;
                // Image lines of a picture rule follow the rule's own alignment, not the
                // paragraph's.
                if (p.Rule is { IsPicture: true } pictureRule && line is ImageLine)
                {
                    if (pictureRule.Align == Alignment.Center) leftShift = pl + (w - line.Width) / 2.0;
                    else if (pictureRule.Align == Alignment.Right) leftShift = pl + w - line.Width;
                }
                else if (f.Alignment == Alignment.Center)
                    leftShift = boxedPic ? pl + line.XOffset + (line.AvailableWidth - line.Width) / 2.0 : pl + (w - line.Width) / 2.0;
                else if (f.Alignment == Alignment.Right)
                    leftShift = boxedPic ? pl + line.XOffset + line.AvailableWidth - line.Width : pl + w - line.Width;
                lines.Add((p, line, y, advance, leftShift, w, f, (lineHeight - line.Baseline, WriterLineHeight(line, body.Source))));
                // Recorded before y advances, so the next line can restart at this line's top.
                yLineTop = y;
                y += advance;
            }
            // Inside a same-borders group, the bottom border is drawn only after the group's last
            // paragraph.
            if (f.BottomBorderWidth > 0 && !sameAsNext)
            {
                y += f.BottomBorderSpace;
                rules.Add((y, f.BottomBorderWidth, f.BottomBorderColor ?? Rgb.Black, f.BottomBorderSpace + BorderSideExtra)); y += f.BottomBorderWidth;
            }
            // The side borders box the paragraph's full text extent (to the bottom of its last line).
            if (f.LeftBorderWidth > 0)
                sides.Add((pl - f.LeftBorderSpace - BorderSideExtra - f.LeftBorderWidth, paraTop, sameAsNext ? y + f.SpaceAfter : y, f.LeftBorderWidth, f.LeftBorderColor ?? Rgb.Black));
            if (f.RightBorderWidth > 0)
                sides.Add((pl + w + f.RightBorderSpace + BorderSideExtra, paraTop, sameAsNext ? y + f.SpaceAfter : y, f.RightBorderWidth, f.RightBorderColor ?? Rgb.Black));
            y += f.SpaceAfter;
            prevAfter = f.SpaceAfter;
            first = false;
        }
        // Floats that hang below the last line still count toward the cell's height.
        if (floatMax > y) y = floatMax;
        return new CellLayout(lines, y, rules, sides, boxes, pictures);
    }

    /// <summary>Fit auto-sized column widths within the available width, shrinking oversize ones to the
    /// minimum rendering each allows.</summary>
    private List<double> FitColumns(Document doc, Table table, List<double> cols, double avail)
    {
        double total = cols.Sum();
        // Columns that already fit, or that sum to zero, are returned unchanged.
        if (total <= avail + 0.01 || total <= 0) return cols;
        // Every column is first scaled by the same factor, so the total equals avail.
        double scale = avail / total;
        var result = cols.Select(c => c * scale).ToList();
        var min = MinimumColumnWidths(doc, table, result.Count);
        double deficit = 0, surplus = 0;
        for (int c = 0; c < result.Count; c++)
        {
            if (result[c] < min[c] - 0.01) deficit += min[c] - result[c];
            else surplus += result[c] - min[c];
        }
        // The proportional widths are kept when no column falls below its minimum, or when the
        // spare width above the minimums can't cover the shortfall.
        if (deficit <= 0.01 || surplus <= deficit) return result; // could not fit without squeezing all columns
        for (int c = 0; c < result.Count; c++)
        {
            // Short columns rise to their minimum, and the others give up the deficit in
            // proportion to their room above minimum. With [50, 150] and minimums [80, 60], the
            // deficit is 30 and the surplus 90, giving [80, 120] with the total kept at 200.
            if (result[c] < min[c] - 0.01) result[c] = min[c];
            else result[c] -= deficit * (result[c] - min[c]) / surplus;
        }
        return result;
    }

    /// <summary>Widths for an auto-sized table: each column at its content extent (longest unbreakable
    /// word to longest unwrapped line), scaled to the page width when they fit without squeezing columns
    /// below their longest word. Falls back to the grid, or an even split, without font context.</summary>
    private List<double> AutoFitContents(Document doc, Table table, double contentWidth)
    {
        int n = Math.Max(1, table.ColumnCount);
        // Half of the outer left and right border widths is taken off the width, with a floor of
        // 1.
        double avail = Math.Max(1, contentWidth - (table.Left.Width + table.Right.Width) / 2.0);
        var sMin = new double[n];
        var max = new double[n];
        // ContentExtents fills sMin and max. When it returns false, the fallback splits
        // contentWidth, not avail.
        if (!ContentExtents(doc, table, n, sMin, max))
            return table.GridColumns.Count > 0
                ? table.GridColumns.ToList()
                : Enumerable.Repeat(contentWidth / n, n).ToList();
        double tMin = sMin.Sum(), tMax = max.Sum();
        // Every column fits at its widest.
        if (tMax <= avail + 0.01) return max.ToList();
        // Not even the longest words fit: shrink them in proportion.
        if (tMin >= avail - 0.01) return sMin.Select(m => tMin > 0 ? m * avail / tMin : avail / n).ToList();
        // Each column gets the same fraction of its min-to-max range. With avail 300, tMin 200 and
        // tMax 400, k is 0.5, so a column with extents 50 and 150 gets 100.
        double k = (avail - tMin) / (tMax - tMin);
        return sMin.Select((m, i) => m + (max[i] - m) * k).ToList();
    }
}
