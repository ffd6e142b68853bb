using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>Flag every line touching a tracked-change run — or one caught by a tracked paragraph mark — with a
    /// coloured margin bar by its author: Word's standard sign of edited text. The mark yields the last line's tail.
    /// <paramref name="only"/> limits it to a patched paragraph's new lines; a line keeps one bar.</summary>
    static void MarkChangedLines(DocumentLayout layout, IReadOnlyCollection<LineBox>? only = null)
    {
        if (!layout.Document.HasRevisionsOrComments())
            return;
        foreach (PageLayout pg in layout.Pages)
        {
            if (pg.IsBlank)
                continue;
            foreach (LineBox bx in only is null ? pg.AllLines : pg.AllLines.Where(only.Contains))
            {
                Paragraph p = bx.Paragraph;
                string? author = null;
                bool changed = false;
                int at = 0;
                foreach (Run run in p.Runs)
                {
                    int rl = run.Length;
                    // Half-open overlap test: a run that ends exactly at ParaStart, or starts at
                    // ParaEnd, does not mark this line.
                    if (run.Revision != RevisionKind.None && at < bx.Line.ParaEnd && at + rl > bx.Line.ParaStart)
                    {
                        changed = true;
                        if (author is not null)
                            break;
                        author = run.RevisionAuthor;
                        break;
                    }
                    at += rl;
                }
                // The mark counts only for the line that reaches the paragraph's end.
                if (!changed && p.MarkRevision != RevisionKind.None && bx.Line.ParaEnd >= p.Length)
                {
                    changed = true; // a tracked join/split: this is the paragraph's last line
                    author ??= p.MarkRevisionAuthor;
                }
                if (!changed)
                    continue;
                // The bar sits 18pt left of the content edge and never closer than 2pt to the page
                // edge.
                double x = System.Math.Max(2, pg.ContentLeft - 18); // hanging indents stay on the page
                // The bar is at least the line's own height, even when the advance is smaller.
                var bar = new Decoration(x, bx.Top, 0, System.Math.Max(bx.Advance, bx.Line.Height), 1.25, RevisionColor(author), false, false);
                if (!pg.Decorations.Contains(bar))
                    pg.Decorations.Add(bar);
            }
        }
    }

    /// <summary>Shrink the page's print area so the body clears its header and footer bands. A band's height is the
    /// laid-out height of its paragraphs (see <see cref="BandHeight"/>); the header pushes the content top down, the
    /// footer pulls the content bottom up. The print area never drops below 20pt.</summary>
    private void ReserveBands(Document doc, PageLayout pg, HeaderFooter? header, HeaderFooter? footer, bool firstOfSection)
    {
        FieldValues fields = new("999", 999, 999, null);
        var hdr = Pick(header, pg, firstOfSection);
        if (hdr is { Count: > 0 })
        {
            double h = BandHeight(doc, pg, hdr, fields);
            double needed = pg.TrimTop + pg.Section.HeaderDistance + h;
            if (needed > pg.ContentTop)
            {
                // Only the height shrinks when the top moves down, so the content bottom stays
                // where it was. Example: TrimTop 0, HeaderDistance 36 and band 50 give 86; with
                // ContentTop 72, the top becomes 86 and the height loses 14.
                pg.ContentHeight -= needed - pg.ContentTop;
                pg.ContentTop = needed;
            }
        }
        var ftr = Pick(footer, pg, firstOfSection);
        if (ftr is { Count: > 0 })
        {
            double h = BandHeight(doc, pg, ftr, fields);
            double needed = pg.TrimTop + pg.Section.PageHeight - pg.Section.FooterDistance - h;
            // Here needed is the footer band's top edge. Only the height shrinks, and the top
            // stays put.
            if (needed < pg.ContentBottom)
                pg.ContentHeight -= pg.ContentBottom - needed;
        }
        // The floor is applied after both bands, so a 20pt body may reach into a band.
        if (pg.ContentHeight < 20)
            pg.ContentHeight = 20;
    }

    /// <summary>Laid-out height of a header/footer band: its paragraphs (lines with paragraph spacing), reflowed
    /// against the current <paramref name="fields"/>. A list item's prefix counts against the band's width.</summary>
    private double BandHeight(Document doc, PageLayout pg, List<Paragraph> paras, FieldValues fields)
    {
        double needed = 0;
        for (int i = 0; i < paras.Count; i++)
        {
            Paragraph p = paras[i];
            ResolvedParagraphFormat fmt = doc.ResolvedParagraphFormat(p).Resolve();
            string listText = BandListPrefix(doc, paras, i, fmt);
            ParagraphSource src = BuildSource(doc, p, fmt, fmt.FirstLineIndent, fields, listText);
            // The width never drops below 10pt, even when indents exceed the content width.
            var lines = _fmt.Format(src, System.Math.Max(10, pg.ContentWidth - fmt.LeftIndent - fmt.RightIndent));
            foreach (FormattedLine l in lines)
                l.Lead = listText.Length; // the prefix occupies this many runes ahead of it
            // Spacing before and after is added for every paragraph, with no collapsing between
            // neighbours.
            needed += fmt.SpaceBefore;
            foreach (FormattedLine l in lines)
            {
                LineBoxMetrics m = BoxOf(l, src);
                needed += Advance(m.Height, fmt, m.Declared);
            }
            needed += fmt.SpaceAfter;
        }
        return needed;
    }

    /// <summary>Cell text's inset from its column: half the cell's left border width plus its left margin, but at
    /// least the full border width.</summary>
    private static double CellInset(TorsaLio.Model.TableCell cell, TorsaLio.Model.Table table, int col)
    {
        BorderRule border = cell.BorderLeft ?? (col == 0 ? table.Left : table.InsideV);
        double t = border.Width, half = t / 2;
        return System.Math.Max(t, half + (cell.MarginLeft ?? table.CellMarginLeft));
    }

    /// <summary>The cell's left border width less its text inset.</summary>
    private static double CellFrameClampLeft(TorsaLio.Model.TableCell cell, TorsaLio.Model.Table table, int col)
    {
        BorderRule border = cell.BorderLeft ?? (col == 0 ? table.Left : table.InsideV);
        // CellInset never returns less than the border width, so this is always zero or negative.
        // Example: border 1, margin 5.4 gives inset 5.9 and a result of -4.9.
        return border.Width - CellInset(cell, table, col);
    }

    /// <summary>Adjust a row break inside a cell: if it lands between two lines of one paragraph, that paragraph's
    /// keep-lines-together and widow/orphan control decide whether the break moves back to the paragraph's start
    /// or one line earlier.</summary>
    private static int SplitPoint(CellLayout lay, int keep, bool widowControlInCells)
    {
        var lines = lay.Lines;
        if (keep <= 0 || keep >= lines.Count || !widowControlInCells)
            return keep;
        var para = lines[keep - 1].Para;
        if (!ReferenceEquals(lines[keep].Para, para))
            return keep;
        var fmt = lines[keep - 1].Fmt;
        int s = keep - 1;
        while (s > 0 && ReferenceEquals(lines[s - 1].Para, para)) s--;
        int e = keep;
        while (e + 1 < lines.Count && ReferenceEquals(lines[e + 1].Para, para)) e++;
        int first = keep - s, last = e - keep + 1;
        // s can be 0, meaning nothing of this cell stays before the break.
        if (fmt.KeepLinesTogether) return s;
        if (fmt.WidowControl && first < 2) return s;
        if (fmt.WidowControl && last < 2)
        {
            keep--;
            if (--first < 2)
                return s;
        }
        return keep;
    }

    /// <summary>Find the horizontal-rule runs of a paragraph among its formatted lines. Returns null when the
    /// paragraph has no rule or no lines; otherwise two per-line arrays, null where none: the first holds rules
    /// that stand on a line of their own (a trailing rule followed by an empty line goes to that line), the second
    /// rules that share a line with words.</summary>
    private static (HorizontalRule?[] alone, HorizontalRule?[] among)? RulesAmongWords(Paragraph p, IReadOnlyList<FormattedLine> lines)
    {
        bool any = false;
        foreach (Run run in p.Runs)
        {
            if (run.Rule is not null)
            {
                any = true;
                break;
            }
        }
        if (!any || lines.Count == 0)
            return null;
        var alone = new HorizontalRule?[lines.Count];
        var among = new HorizontalRule?[lines.Count];
        int at = 0;
        int len = p.Length;
        foreach (Run run in p.Runs)
        {
            HorizontalRule? rule = run.Rule;
            if (rule is not null)
            {
                for (int j = 0; j < lines.Count; j++)
                {
                    // A rule belongs to the first line whose half-open span holds its start
                    // offset. A later rule on the same line overwrites an earlier one, and a rule
                    // outside every line is dropped.
                    if (at < lines[j].ParaStart || at >= lines[j].ParaEnd)
                        continue;
                    // A line of length 1 holds only the rule itself.
                    if (lines[j].Length == 1)
                        alone[j] = rule;
                    else if (at == len - 1 && j + 1 < lines.Count && lines[j + 1].Length == 0)
                        alone[j + 1] = rule;
                    else
                        among[j] = rule;
                    break;
                }
            }
            at += run.Length;
        }
        return (alone, among);
    }

    /// <summary>Where a rule's picture frame sits on its line: aligned within the line's width, its bottom 2.5pt
    /// above the larger of the line's natural height and <see cref="HorizontalRule.Need"/>, laid in front of the
    /// text.</summary>
    private static (FloatingFrame frame, Paragraph para, double left, double top, double width, double height)
        RulePictureFrame(HorizontalRule rule, Paragraph p, double left, double width, double lineTop, double natural)
    {
        ImageData im = rule.Image;
        double w = im.WidthPt, h = im.HeightPt;
        // A picture wider than the line gets a negative offset when centred or right-aligned, so
        // it starts left of the line.
        double x = rule.Align switch
        {
            Alignment.Center => left + (width - w) / 2,
            Alignment.Right => left + width - w,
            _ => left,
        };
        // Example: lineTop 100, natural 14, Need 10 and picture height 2 put the top at 109.5.
        double y = lineTop + System.Math.Max(natural, rule.Need) - 2.5 - h;
        return (new FloatingFrame { Kind = FrameKind.Picture, Image = im, Width = w, Height = h, Wrap = WrapKind.InFront },
            p, x, y, w, h);
    }
}
