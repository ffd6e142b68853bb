using System;
using System.Collections.Generic;
using TorsaLio.Model;
using SKTextBlob = SkiaSharp.SKTextBlob;

namespace TorsaLio.Layout;

// The page-view ruler's model: everything the viewport needs to
// draw and hit-test a page's ruler pair — page extent, content zero, the line's paragraph
// format as ruler marks, the printable tab stops, and whether the line sits in a table
// cell (cell text shares the content column's width exactly; only its start shifts).
// Pure of the UI toolkit and of the GUI's custom tabs, which live only in the viewport.
public enum RulerMarkKind
{
    FirstLineIndent, HangingIndent, RightIndent,
    LeftTab, CenterTab, RightTab, DecimalTab, BarTab, DefaultTab,
}

/// <param name="Kind">Which marker.</param>
/// <param name="Position">Twips; for the indent markers relative to the ruler zero, for
/// tab stops and the default increment relative to the content zero (the left margin).</param>
public readonly record struct RulerMark(RulerMarkKind Kind, double Position);

public sealed class RulerModel
{
    public required double PageWidth { get; init; }

    public required double ContentLeft { get; init; }

    public required double ContentWidth { get; init; }

    /// <summary>The ruler's zero: the page's content-area left, or the table cell's left for a line inside a cell.</summary>
    public required double Zero { get; init; }

    /// <summary>The printable width from the zero: content width, or the cell's column width plus its paddings.</summary>
    public required double Width { get; init; }

    public required bool InCell { get; init; }

    public IReadOnlyList<RulerMark> Marks { get; init; } = Array.Empty<RulerMark>();

    /// <summary>The explicit tab stops (positions relative to the content zero), the vtabs' ticks and dots.</summary>
    public IReadOnlyList<TabStop> Stops { get; init; } = Array.Empty<TabStop>();

    /// <summary><paramref name="to"/> is relative to the ruler zero.</summary>
    public static (double? Left, double? First, double? Right) IndentChange(RulerDrag kind, double to, double left, double first, double width) => kind switch
    {
        RulerDrag.FirstLine => (null, to - left, null),                       // first-line excess = drag − left
        RulerDrag.Hanging => (to, left + first - to, null),                  // hanging constant: the first line's edge stays
        RulerDrag.Both => (to, null, null),                                 // firstLine excess kept (Word's rule)
        _ => (null, null, Math.Max(0, width - to)),                        // right indent = width − drag
    };

    /// <summary>
    /// With no line the ruler covers the page's content area and carries no indent or tab marks.
    /// </summary>
    public static RulerModel Build(PageLayout page, LineBox? line, Document doc)
    {
        double zero = page.ContentLeft, width = page.ContentWidth;
        bool inCell = false;
        var marks = new List<RulerMark>();
        IReadOnlyList<TabStop> stops = Array.Empty<TabStop>();
        if (line != null)
        {
            Paragraph para = line.Paragraph;
            ParagraphFormat def = doc.ResolvedParagraphFormat(para);
            ResolvedParagraphFormat fmt = def.Resolve();
            double left = fmt.LeftIndent, right = fmt.RightIndent, first = fmt.FirstLineIndent;
            if (line.IsCell)
            {
                inCell = true; // in a table cell the ruler follows the cell's text
                double start = fmt.Alignment switch
                {
                    Alignment.Center => left + (line.ColumnWidth - line.Line.Width) / 2,
                    Alignment.Right => left + line.ColumnWidth - line.Line.Width,
                    _ => left + line.Line.XOffset,
                };
                // The line's X is where its text starts, so subtracting the indent and alignment
                // offset recovers the cell's left edge. For example, centered text with left 0,
                // column 200 and line width 100 gives start 50, so X 150 puts the zero at 100.
                zero = line.X - start;
                // The cell's column width excludes the paragraph indents, so they are added back
                // to span the whole cell.
                width = line.ColumnWidth + left + right;
            }
            else
            {
                // A list paragraph without a list definition gets default indents unless its own
                // format sets them: level 1 gives left 36 and first -18, so the first-line mark
                // sits at 18.
                if (fmt.List != ListKind.None && !fmt.ListId.HasValue)
                {
                    if (def.LeftIndent == null) left = 18 * (fmt.ListLevel + 1);
                    if (def.FirstLineIndent == null) first = -18;
                }
                (double Left, double Width)[] boxes = Paginator.ColumnBoxes(page, page.Section);
                (double Left, double Width) column = boxes[0];
                // Picks the last box whose left edge is at or before the line, with 0.01
                // tolerance. This assumes the boxes run left to right and that there is at least
                // one.
                foreach ((double Left, double Width) box in boxes)
                    if (box.Left <= line.X + 0.01) column = box; // the text-source column (each column track has its own ruler)
                zero = column.Left;
                width = column.Width;
            }
            marks.Add(new RulerMark(RulerMarkKind.FirstLineIndent, left + first));
            marks.Add(new RulerMark(RulerMarkKind.HangingIndent, left));
            // Right-indent mark is measured from the zero, like the other indent marks.
            marks.Add(new RulerMark(RulerMarkKind.RightIndent, width - right));
            // the paragraph's tab set (explicit stops then repeating defaults), padded
            // past the rightmost stop: stops aren't sorted, so the last one need not be the
            // rightmost.
            IReadOnlyList<TabStop> tabs = fmt.Tabs ?? Array.Empty<TabStop>();
            foreach (TabStop t in tabs)
                marks.Add(new RulerMark(t.Kind switch
                {
                    TabKind.Center => RulerMarkKind.CenterTab,
                    TabKind.Right => RulerMarkKind.RightTab,
                    TabKind.Decimal => RulerMarkKind.DecimalTab,
                    TabKind.Bar => RulerMarkKind.BarTab,
                    _ => RulerMarkKind.LeftTab,
                }, t.Position));
            stops = tabs;
            // A non-positive document default falls back to 36 twips.
            double step = doc.DefaultTabStop > 0 ? doc.DefaultTabStop : 36;
            double last = 0;
            foreach (TabStop t in tabs) last = Math.Max(last, t.Position);
            // Defaults start at the next step multiple strictly past the rightmost stop and stop
            // short of the right indent. With step 36 and a stop at 72 the first default is 108;
            // with no stops it is 36.
            for (double d = (Math.Floor((last + 0.01) / step) + 1) * step; d < width - right - 0.01; d += step)
                marks.Add(new RulerMark(RulerMarkKind.DefaultTab, d));
        }
        return new RulerModel
        {
            PageWidth = page.Width,
            ContentLeft = page.ContentLeft,
            ContentWidth = page.ContentWidth,
            Zero = zero,
            Width = width,
            InCell = inCell,
            Marks = marks,
            Stops = stops,
        };
    }
}
