using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>Column widths from the table's own cell preferences, when it
    /// carries them — else its grid. When the content can be measured, no
    /// column is narrower than its widest word inside its cell's padding.</summary>
    private List<double> AutoFitPreferred(Document doc, Table table, double contentWidth)
    {
        // At least one column, so the arrays below are never empty.
        int count = Math.Max(1, table.ColumnCount);
        // The saved grid is used only when it has exactly one width per column; otherwise the
        // content width is split evenly.
        var cols = table.GridColumns.Count == count
            ? table.GridColumns.ToList()
            : Enumerable.Repeat(contentWidth / count, count).ToList();

        var min = new double[count];
        var max = new double[count];
        // When the content cannot be measured, the grid (or equal shares) is returned unchanged
        // and cell preferences are ignored too.
        if (!ContentExtents(doc, table, count, min, max)) return cols;

        var pref = new double[count];
        var has = new bool[count];
        foreach (var row in table.Rows)
        {
            int i = 0;
            foreach (var cell in row.Cells)
            {
                if (i >= count) break;
                // Only unspanned cells with a positive width count as preferences. A spanned
                // cell's width covers several columns.
                if (cell.GridSpan <= 1 && cell.WidthPt is { } w && w > 0)
                {
                    pref[i] = Math.Max(pref[i], w);
                    has[i] = true;
                }
                // Advancing by the span keeps later cells in their grid columns; a span of zero or
                // less counts as one.
                i += Math.Max(1, cell.GridSpan);
            }
        }
        // Example: preference 60 pt, widest word plus padding 72 pt gives 72 pt.
        return cols.Select((g, i) => Math.Max(has[i] ? pref[i] : g, min[i])).ToList();
    }

    private bool ContentExtents(
        Document doc,
        Table table,
        int count,
        double[] min,
        double[] max)
    {
        // Each column's minimum (widest word) and ideal (widest line) measure.
        // Nested tables, merges, lists, indents and non-text runs are not
        // measured here: such a table keeps its existing widths rather than
        // pretending to have measured them.
        bool plainRows = table.Rows.All(r => r.Cells.All(c => c.GridSpan <= 1 &&
            c.VMerge == VerticalMerge.None &&
            c.Paragraphs.All(p => p.TableBefore == null && p.Format.List.GetValueOrDefault() == default &&
                (p.Format.LeftIndent ?? 0) == 0 && (p.Format.FirstLineIndent ?? 0) == 0 &&
                (p.Format.RightIndent ?? 0) == 0 && p.Runs.All(run => run.Kind == RunKind.Text))));
        if (!plainRows) return false;

        foreach (var row in table.Rows)
        {
            int i = 0;
            foreach (var cell in row.Cells)
            {
                if (i >= count) break;
                if (cell.GridSpan <= 1 && cell.VMerge != VerticalMerge.Continue)
                {
                    double widestWord = 0, widestLine = 0;
                    foreach (var para in cell.Paragraphs)
                    {
                        double line = 0;
                        foreach (var run in para.Runs)
                        {
                            if (run.Kind != RunKind.Text || string.IsNullOrEmpty(run.Text)) continue;
                            var rf = doc.ResolvedRunFormat(para, run.Format).Resolve();
                            foreach (string piece in run.Text.Split(new[] { '\u0001', '\n', '\r', '\u000B', '\u2028' }))
                            {
                                if (piece.Length > 0)
                                {
                                    line += _fmt.MeasureWidth(piece, rf);
                                    foreach (string word in piece.Split(' ',
                                        StringSplitOptions.RemoveEmptyEntries))
                                        widestWord = Math.Max(widestWord, _fmt.MeasureWidth(word, rf));
                                }
                                // When the run contained a break character, each piece closes its
                                // line. A run without breaks carries its width into the next run
                                // of the same paragraph.
                                if (piece != run.Text)
                                {
                                    widestLine = Math.Max(widestLine, line);
                                    line = 0;
                                }
                            }
                        }
                        // The end of the paragraph closes its last line.
                        widestLine = Math.Max(widestLine, line);
                    }
                    // The same left padding MeasureRow sets the text in, half the left border
                    // included, or the widest line would not fit its column and wrap.
                    var leftRule = cell.BorderLeft ?? (i == 0 ? table.Left : table.InsideV);
                    double left = Math.Max(leftRule.Width, leftRule.Width / 2 + (cell.MarginLeft ?? table.CellMarginLeft));
                    double margins = left + (cell.MarginRight ?? table.CellMarginRight);
                    // Example: a widest word of 40 pt with 5.4 pt padding on each side gives 50.8
                    // pt.
                    min[i] = Math.Max(min[i], widestWord + margins);
                    max[i] = Math.Max(max[i], widestLine + margins);
                }
                i += Math.Max(1, cell.GridSpan);
            }
        }
        return true;
    }

    private double[] MinimumColumnWidths(Document doc, Table table, int count)
    {
        var need = new double[count];
        foreach (var row in table.Rows)
        {
            int i = 0;
            foreach (var cell in row.Cells)
            {
                if (i >= count) break;
                if (cell.GridSpan <= 1 && cell.VMerge != VerticalMerge.Continue)
                {
                    // The widest unbreakable piece — measured with the run's own
                    // font, so a long name sizes its column the way it sizes its
                    // line.
                    double widest = 0;
                    foreach (var para in cell.Paragraphs)
                        foreach (var run in para.Runs)
                            if (run.Kind == RunKind.Text && !string.IsNullOrEmpty(run.Text))
                            {
                                var rf = doc.ResolvedRunFormat(para, run.Format).Resolve();
                                foreach (string word in run.Text.Split(' ',
                                    StringSplitOptions.RemoveEmptyEntries))
                                    widest = Math.Max(widest, _fmt.MeasureWidth(word, rf));
                            }
                    // Cells without text add nothing. Example: 40 pt + 5.4 + 5.4 + 0.5 pt slack =
                    // 51.3 pt.
                    if (widest > 0)
                        need[i] = Math.Max(need[i], widest + (cell.MarginLeft ?? table.CellMarginLeft)
                                                          + (cell.MarginRight ?? table.CellMarginRight) + 0.5);
                }
                i += Math.Max(1, cell.GridSpan);
            }
        }
        return need;
    }

    /// <summary>A table's inset at an edge: the first row's first or last
    /// cell's border width, or half of it plus that cell's padding, whichever
    /// is greater.</summary>
    private static double TableEdgeInset(Table table, bool left)
    {
        // With no rows, the table's own padding and border are used.
        var row = table.Rows.FirstOrDefault();
        var cell = left ? row?.Cells.FirstOrDefault() : row?.Cells.LastOrDefault();
        double margin = left
            ? cell?.MarginLeft ?? table.CellMarginLeft
            : cell?.MarginRight ?? table.CellMarginRight;
        var edge = left ? cell?.BorderLeft ?? table.Left : cell?.BorderRight ?? table.Right;
        // Example: a 1 pt border with 5.4 pt padding gives max(1, 0.5 + 5.4) = 5.9 pt.
        return Math.Max(edge.Width, edge.Width / 2 + margin);
    }

    private void LayTable(
        Document doc,
        Table table,
        int anchorIndex,
        Func<PageLayout> getPage,
        Func<double> getY,
        Action<double> setY,
        Action nextPage,
        ref double prevSpaceAfter)
    {
        // Column geometry comes from the saved grid — equal shares of the
        // content width when a table carries none.
        var page = getPage();
        double contentWidth = page.ContentWidth;
        // Any saved grid is taken here, even one whose count differs from the column count.
        var cols = table.GridColumns.Count > 0
            ? table.GridColumns.ToList()
            : Enumerable.Repeat(contentWidth / Math.Max(1, table.ColumnCount), Math.Max(1, table.ColumnCount)).ToList();
        if (table.AutoFit == TableAutoFit.Contents)
        {
            cols = AutoFitContents(doc, table, contentWidth);
            // The fitted widths are written back into the table's grid, so anything reading the
            // grid afterwards sees them.
            table.GridColumns.Clear();
            table.GridColumns.AddRange(cols);
        }
        else if (table.AutoFit == TableAutoFit.Preferred)
        {
            cols = AutoFitPreferred(doc, table, contentWidth);
            table.GridColumns.Clear();
            table.GridColumns.AddRange(cols);
        }
        double gridWidth = cols.Sum();
        // A 0.5 pt overrun is tolerated before the columns are shrunk to the content width.
        if (gridWidth > contentWidth + 0.5 && gridWidth > 0)
        {
            cols = FitColumns(doc, table, cols, contentWidth);
            gridWidth = contentWidth;
        }
        // How far the first and last cells' borders and padding reach at each side.
        double leftInset = TableEdgeInset(table, true);
        double rightInset = TableEdgeInset(table, false);
        // compatibilityMode below 15 marks a document from Word 2010 or earlier.
        bool textReference = doc.CompatibilityMode < 15;
        double tableLeft = CellLeft(page);

        var headerRows = table.Rows.TakeWhile(r => r.IsHeader).ToList();
        double y = getY();
        bool firstRowOnPage = true;

        // The table's top and bottom edges: the thicker of its own border and
        // its first or last row's cell insets — half of each is added above
        // and below the rows.
        double top = table.Rows.Count > 0
            ? Math.Max(table.Top.Width, table.Rows[0].Cells.Max(CellTopInset))
            : table.Top.Width; // no rows -> no inset from one
        double bottom = table.Rows.Count > 0
            ? Math.Max(table.Bottom.Width, table.Rows[^1].Cells.Max(CellBottomInset))
            : table.Bottom.Width;

        // When the page carries frames that text wraps around, start the table
        // below any such frame that overlaps the height the table will take.
        var pg = getPage();
        // Frames placed behind text never push the table down.
        bool wrapsText = pg.Frames.Any(pf => pf.Wrap != WrapKind.Behind);
        if (wrapsText)
        {
            // Estimated table height: half of each edge plus every row's height.
            double measured = top / 2 + bottom / 2;
            for (int i = 0; i < table.Rows.Count; i++)
                measured += RowHeight(table.Rows[i], i);
            // The table's reach is clamped at the top of the footnote block.
            double limit = pg.ContentBottom - pg.FootnoteBlock;
            // Moving the table below one frame can bring it into another;
            // repeat until it settles.
            for (int pass = 0; pass < 8; pass++)
            {
                double before = y;
                double bodyBottom = Math.Min(y + measured, limit);
                // The 0.01 pt tolerances keep a frame that only touches the table's top or bottom
                // from moving it.
                foreach (var f in pg.Frames)
                    if (f.Wrap != WrapKind.Behind && f.Bottom > y + 0.01 && f.Top < bodyBottom - 0.01)
                        y = Math.Max(y, f.Bottom);
                if (Math.Abs(y - before) < 0.01) break;
            }
        }

        // Whether the table's rows on this page stand at its top, with nothing above them to leave
        // behind: a row there that does not fit cannot gain from another page.
        bool tableAtTop = getPage().Lines.Count == 0;

        // The table's left edge on a page: aligned within the content width, else at its indent,
        // which a Word 2010 document measures to the first cell's text rather than its border.
        double CellLeft(PageLayout at) => table.Alignment switch
        {
            Alignment.Center => at.ContentLeft + (at.ContentWidth - gridWidth) / 2,
            Alignment.Right => at.ContentLeft + at.ContentWidth - gridWidth + (textReference ? rightInset : 0),
            _ => at.ContentLeft + table.Indent - (textReference ? leftInset : 0),
        };

        // How far a first or last row's cell border reaches above or below the rows.
        double CellTopInset(TableCell c) => (c.BorderTop ?? table.Top).Width;
        double CellBottomInset(TableCell c) => (c.BorderBottom ?? table.Bottom).Width;

        // Lays each cell of a row in its grid columns. Positions are relative to the table's left
        // edge; the row is as tall as its tallest cell with its paddings, or its set height.
        (List<(TableCell Cell, double X, double Width, CellLayout Layout)> Parts, double Height, double TopBorder, double BottomBorder)
            MeasureRow(TableRow row, int i)
        {
            bool isFirst = i == 0, isLast = i == table.Rows.Count - 1;
            double topB = 0, bottomB = 0;
            foreach (var c in row.Cells)
            {
                topB = Math.Max(topB, (c.BorderTop ?? (isFirst ? table.Top : table.InsideH)).Width);
                bottomB = Math.Max(bottomB, (c.BorderBottom ?? (isLast ? table.Bottom : table.InsideH)).Width);
            }
            var parts = new List<(TableCell Cell, double X, double Width, CellLayout Layout)>();
            double height = 0;
            int gi = 0;
            foreach (var c in row.Cells)
            {
                double x0 = 0;
                for (int k = 0; k < gi && k < cols.Count; k++) x0 += cols[k];
                double w = 0;
                for (int k = gi; k < Math.Min(cols.Count, gi + Math.Max(1, c.GridSpan)); k++) w += cols[k];
                // A span past the grid takes the last column's width.
                if (w <= 0) w = cols.Count > 0 ? cols[^1] : gridWidth;
                // The same paddings PlaceBand sets the text in.
                BorderRule leftRule = c.BorderLeft ?? (parts.Count == 0 ? table.Left : table.InsideV);
                double padLeft = Math.Max(leftRule.Width, leftRule.Width / 2 + (c.MarginLeft ?? table.CellMarginLeft));
                double padRight = c.MarginRight ?? table.CellMarginRight;
                double padTop = (c.MarginTop ?? table.CellMarginTop) + topB / 2;
                double padBottom = (c.MarginBottom ?? table.CellMarginBottom) + bottomB / 2;
                double textWidth = Math.Max(8, w - padLeft - padRight);
                // A vertically merged continuation shows nothing of its own.
                var lay = c.VMerge == VerticalMerge.Continue
                    ? new CellLayout(new List<(Paragraph, FormattedLine, double, double, double, double, ResolvedParagraphFormat, (double, double))>(), 0)
                    : LayCell(doc, c, textWidth, table, CellFrameClampLeft(c, table, gi), textWidth + padRight);
                height = Math.Max(height, lay.Height + padTop + padBottom);
                parts.Add((c, x0, w, lay));
                gi += Math.Max(1, c.GridSpan);
            }
            if (row.Height is { } set && set > 0)
                height = row.ExactHeight ? set : Math.Max(height, set);
            return (parts, height, topB, bottomB);
        }

        double RowHeight(TableRow row, int i) => MeasureRow(row, i).Height;

        // Where the rows may reach on the current page: above its notes.
        double Limit() => getPage().ContentBottom - getPage().FootnoteBlock;

        // Puts one band of a row on the page at the cursor and moves the cursor below it.
        void Band(List<(TableCell Cell, double X, double Width, CellLayout Layout)> parts, double height,
                  int rowIndex, double topB, double bottomB, bool isRepeat)
        {
            var state = new TableCursor { doc = doc, table = table, page = getPage(), y = y };
            var placed = parts.Select(p => (p.Cell, p.X + tableLeft, p.Width, p.Layout)).ToList();
            new RowBandPlacer(state, rowIndex, topB, bottomB, isRepeat).PlaceBand(placed, height);
            y = state.y;
        }

        // Carries the table on to the next page (or column), where the header rows repeat above
        // any row that is not one of them.
        void NextTablePage(int rowIndex)
        {
            setY(y);
            nextPage();
            y = getY();
            tableLeft = CellLeft(getPage());
            firstRowOnPage = true;
            tableAtTop = true;
            if (rowIndex >= headerRows.Count)
                for (int h = 0; h < headerRows.Count; h++)
                    PlaceRow(headerRows[h], h, true);
        }

        // A row that does not fit splits at the page's foot where it may (at line boundaries that
        // keep its paragraphs' widow and keep rules), else moves whole to the next page unless it
        // already stands at the top of one.
        void PlaceRow(TableRow row, int i, bool isRepeat)
        {
            var (parts, height, topB, bottomB) = MeasureRow(row, i);
            bool splittable = !row.CantSplit && !row.IsHeader && !(row.ExactHeight && row.Height is > 0);
            while (y + height > Limit() + 0.01)
            {
                if (splittable && SplitRow(parts, Limit() - y, topB, bottomB) is { } split)
                {
                    Band(split.Head, split.HeadHeight, i, topB, bottomB, isRepeat);
                    NextTablePage(i);
                    parts = split.Tail;
                    height = split.TailHeight;
                    continue;
                }
                if (firstRowOnPage && tableAtTop) break;
                NextTablePage(i);
            }
            Band(parts, height, i, topB, bottomB, isRepeat);
            if (!isRepeat) firstRowOnPage = false;
        }

        // Cuts a row's cells where the room ends; null when no line of any cell fits, or when all
        // of them do (the row is tall for another reason and cannot be split).
        (List<(TableCell Cell, double X, double Width, CellLayout Layout)> Head, double HeadHeight,
         List<(TableCell Cell, double X, double Width, CellLayout Layout)> Tail, double TailHeight)?
            SplitRow(List<(TableCell Cell, double X, double Width, CellLayout Layout)> parts, double room, double topB, double bottomB)
        {
            var head = new List<(TableCell Cell, double X, double Width, CellLayout Layout)>();
            var rest = new List<(TableCell Cell, double X, double Width, CellLayout Layout)>();
            double headHeight = 0, restHeight = 0;
            bool anyKept = false, anyLeft = false;
            foreach (var (cell, x, w, lay) in parts)
            {
                double pads = (cell.MarginTop ?? table.CellMarginTop) + topB / 2
                              + (cell.MarginBottom ?? table.CellMarginBottom) + bottomB / 2;
                int keep = 0;
                while (keep < lay.Lines.Count && lay.Lines[keep].Y + lay.Lines[keep].Shift <= room - pads + 0.01) keep++;
                keep = SplitPoint(lay, keep, true);
                double cut = keep < lay.Lines.Count ? lay.Lines[keep].Y : lay.Height;
                if (keep > 0) anyKept = true;
                if (keep < lay.Lines.Count) anyLeft = true;
                var upper = SliceCell(lay, 0, cut);
                var lower = SliceCell(lay, cut, Math.Max(cut, lay.Height));
                head.Add((cell, x, w, upper));
                rest.Add((cell, x, w, lower));
                headHeight = Math.Max(headHeight, upper.Height + pads);
                restHeight = Math.Max(restHeight, lower.Height + pads);
            }
            if (!anyKept || !anyLeft) return null;
            return (head, Math.Min(headHeight, room), rest, restHeight);
        }

        // Half the top edge goes above the first row, matching the half counted in the estimate.
        y += top / 2;
        for (int i = 0; i < table.Rows.Count; i++)
            PlaceRow(table.Rows[i], i, false);

        y += bottom / 2;
        setY(y);
        // No space-after is carried from before the table into the next block.
        prevSpaceAfter = 0;
    }

    private static List<Paragraph>? Pick(HeaderFooter? band, PageLayout pg, bool firstOfSection)
    {
        // Null means the section has no band at all, which differs from an empty list.
        if (band == null) return null;
        // On a section's first page with a distinct first-page band, a missing first band gives an
        // empty list, so nothing prints rather than the default band.
        if (firstOfSection && pg.Section.DifferentFirstPage) return band.First ?? new();
        // The even band is used only on verso pages and only when the section has one; otherwise
        // the default band applies.
        if (pg.Section.DifferentOddEven && !pg.IsRecto && band.Even != null) return band.Even;
        return band.Default;
    }



    /// <summary>For each STYLEREF field in the header and footer paragraphs
    /// (and the tables before them), the text to print on the pages from
    /// first to last. Locked fields and fields without a result are left
    /// out.</summary>
    private static Dictionary<FieldSpan, string>? BandStyleRefs(Document doc,
        List<Paragraph>? header, List<Paragraph>? footer, int first, int last)
    {
        Dictionary<FieldSpan, string>? found = null;
        foreach (var band in new[] { header, footer })
        {
            if (band == null) continue;
            foreach (var p in band.SelectMany(q => (q.TableBefore?.AllParagraphs()
                                                    ?? Enumerable.Empty<Paragraph>()).Append(q)))
                foreach (var r in p.Runs)
                {
                    var f = r.InField;
                    if (f == null || r.IsFieldCode) continue;
                    // Nested fields are keyed by their outermost field, and the STYLEREF test is
                    // made on that outer instruction.
                    f = OuterField(f);
                    // The first run seen for a field decides it; later runs of the same field are
                    // skipped.
                    if (f.Locked || found?.ContainsKey(f) == true) continue;
                    if (!f.Instruction.TrimStart().StartsWith("STYLEREF",
                        StringComparison.OrdinalIgnoreCase)) continue;
                    var text = CrossReferences.StyleRefOnPage(doc, f, first, last);
                    // The dictionary is created only when a value is found, so the result is null
                    // when no field resolved.
                    if (text != null) (found ??= new())[f] = text;
                }
        }
        return found;
    }

    private static FieldSpan OuterField(FieldSpan f)
    {
        while (f.Parent != null) f = f.Parent;
        return f;
    }



    private (double advance, double ruleY) NoteSeparator(Document doc, double width)
    {
        // Cache key is the width in tenths of a point, so 468.04 and 468.01 both map to 4680 and
        // share an entry.
        int key = (int)Math.Round(width * 10);
        if (_noteSep.TryGetValue(key, out var hit)) return hit;
        var f = doc.ResolvedParagraphFormat(_sepPara).Resolve();
        var c = FormatBody(doc, _sepPara, Math.Max(10, width), f, 0, -1, null, null);
        // Used when the separator paragraph formats to no lines: a 13.4 pt advance with the rule
        // measured from 10.5 pt down.
        var r = (advance: 13.4, ruleY: 10.5);
        if (c.Lines.Count > 0)
        {
            var (lineHeight, ascent, leading) = BoxOf(c.Lines[0], c.Source);
            r = (Advance(lineHeight, f, leading), ascent);
        }
        _noteSep[key] = r;
        return r;
    }

    /// <summary>Height the footnote separator takes: the advance of the
    /// separator paragraph's first line, measured with its resolved
    /// format.</summary>
    private double NoteSeparatorHeight(Document doc, double width) => NoteSeparator(doc, width).advance;


    /// <summary>Total height of a footnote at a column width: each paragraph's
    /// space before and after plus the advance of its lines, cached per note
    /// and width.</summary>
    private double NoteHeight(Document doc, Footnote note, double width)
    {
        var key = (note, (int)Math.Round(width * 10));
        if (_noteHeights.TryGetValue(key, out var hit)) return hit;
        double total = 0;
        foreach (var p in note.Paragraphs)
        {
            var f = doc.ResolvedParagraphFormat(p).Resolve();
            // Formatted with the same width, first-line indent and note mark as LayFootnotes, so
            // the height reserved for a note matches the space its lines take when placed.
            var c = FormatBody(doc, p, Math.Max(10, width - f.LeftIndent - f.RightIndent),
                               f, f.FirstLineIndent, -1, null, note.Mark);
            total += f.SpaceBefore;
            foreach (var line in c.Lines)
            {
                var (lineHeight, _, leading) = BoxOf(line, c.Source);
                total += Advance(lineHeight, f, leading);
            }
            total += f.SpaceAfter;
        }
        _noteHeights[key] = total;
        return total;
    }

    /// <summary>Places one footnote line, aligned within the note paragraph's
    /// indents.</summary>
    private LineBox NoteLine(PageLayout pg, Footnote note, int paragraphIndex, Paragraph np,
                             ResolvedParagraphFormat npf, FormattedLine l,
                             double y, double ascent, double advance, double width)
    {
        // Left and justified lines keep the line's own offset. Centered and right-aligned lines
        // replace X and drop it.
        var box = new LineBox
        {
            Paragraph = np,
            ParagraphIndex = -1,
            Line = l,
            X = pg.ContentLeft + npf.LeftIndent + l.XOffset,
            Y = y + (ascent - l.Baseline),
            Top = y,
            Advance = advance,
            ColumnWidth = width,
            IsBand = true, IsFootnote = true,
            Band = note.Paragraphs, BandParagraphIndex = paragraphIndex
        };
        double lineWidth = width - npf.LeftIndent - npf.RightIndent;
        if (npf.Alignment == Alignment.Center)
            box.X = pg.ContentLeft + npf.LeftIndent + (lineWidth - l.Width) / 2;
        else if (npf.Alignment == Alignment.Right)
            box.X = pg.ContentLeft + npf.LeftIndent + lineWidth - l.Width;
        return box;
    }

    private void LayFootnotes(Document doc, PageLayout pg)
    {
        double width = pg.ContentWidth;
        var (separator, ruleDown) = NoteSeparator(doc, width);
        // Notes are laid from the top of the reserved footnote block downward.
        double y = pg.ContentBottom - pg.FootnoteBlock;
        // The separator rule: a fixed length from the column's left edge,
        // three quarters of the way down to the separator line's baseline.
        pg.Decorations.Add(new Decoration(pg.ContentLeft, y + ruleDown * 0.75,
            NoteRuleLength, 0.75, 0.75, Rgb.Black, false, false));
        // The first note starts one separator advance below the block's top.
        y += separator;
        foreach (var note in pg.Footnotes)
            for (int paragraph = 0; paragraph < note.Paragraphs.Count; paragraph++)
            {
                var np = note.Paragraphs[paragraph];
                var npf = doc.ResolvedParagraphFormat(np).Resolve();
                var nc = FormatBody(doc, np, Math.Max(10, width - npf.LeftIndent - npf.RightIndent),
                                    npf, npf.FirstLineIndent, -1, null, note.Mark);
                y += npf.SpaceBefore;
                foreach (var l in nc.Lines)
                {
                    var (lineHeight, ascent, leading) = BoxOf(l, nc.Source);
                    double advance = Advance(lineHeight, npf, leading);
                    pg.FootnoteLines.Add(NoteLine(pg, note, paragraph, np, npf, l, y,
                                                  ascent, advance, width));
                    y += advance;
                }
                y += npf.SpaceAfter;
            }
    }



    private void LayBand(Document doc, PageLayout pg, List<Paragraph> paras, FieldValues fields, bool isHeader)
    {
        var lines = new List<LineBox>();
        var rules = new List<Decoration>();
        var framePictures = new List<(FloatingFrame Frame, Paragraph Paragraph, double X, double Y, double Width, double Height)>();
        // Positions are built relative to the band's top and shifted by the band margin at the
        // end.
        double h = 0;
        for (int pi = 0; pi < paras.Count; pi++)
        {
            var p = paras[pi];
            var f = doc.ResolvedParagraphFormat(p).Resolve();
            string bandPrefix = BandListPrefix(doc, paras, pi, f);
            var src = BuildSource(doc, p, f, f.FirstLineIndent, fields, bandPrefix);
            var clines = _fmt.Format(src, Math.Max(10, pg.ContentWidth - f.LeftIndent - f.RightIndent));
            foreach (var line in clines)
                line.Lead = bandPrefix.Length;
            h += f.SpaceBefore;
            bool firstLine = true;
            var rulePairs = RulesAmongWords(p, clines);
            int dot = -1;
            foreach (var l in clines)
            {
                var (lineHeight, ascent, leading) = BoxOf(l, src);
                double advance = Advance(lineHeight, f, leading);

                // A paragraph's own rule is drawn with its first line.
                var reserve = p.Rule;
                if (firstLine && reserve != null && !reserve.IsPicture)
                {
                    foreach (var (dx, dy, dw, dt, color) in reserve.Rects(pg.ContentLeft + f.LeftIndent,
                        Math.Max(10, pg.ContentWidth - f.LeftIndent - f.RightIndent), h, lineHeight))
                        rules.Add(new Decoration(dx, dy, dw, dt, 0, color, false, true));
                    // An empty paragraph's single line takes at least the rule's
                    // space; beside text, the rule's space is added above the line.
                    if (p.Runs.Count == 0 && clines.Count == 1)
                    {
                        if (advance < reserve.Need) advance = reserve.Need;
                    }
                    else h += Math.Max(lineHeight, reserve.Need);
                }
                firstLine = false;

                // Index of this line within the paragraph, into the above and below rule arrays.
                dot++;
                double extentBelow = 0;
                if (rulePairs is { } pair)
                {
                    double ruleLeft = pg.ContentLeft + f.LeftIndent;
                    double ruleWidth = Math.Max(10, pg.ContentWidth - f.LeftIndent - f.RightIndent);
                    // A line takes either a rule above or a rule below, never both.
                    if (pair.Item1[dot] is { } above)
                    {
                        if (!above.IsPicture)
                        {
                            foreach (var (dx, dy, dw, dt, color) in above.Rects(ruleLeft, ruleWidth, h, lineHeight))
                                rules.Add(new Decoration(dx, dy, dw, dt, 0, color, false, true));
                        }
                        else framePictures.Add(RulePictureFrame(above, p, ruleLeft, ruleWidth, h, lineHeight));
                        if (advance < above.Need) advance = above.Need;
                    }
                    else if (pair.Item2[dot] is { } below)
                    {
                        if (!below.IsPicture)
                        {
                            foreach (var (dx, dy, dw, dt, color) in below.Rects(ruleLeft, ruleWidth, h + advance, lineHeight))
                                rules.Add(new Decoration(dx, dy, dw, dt, 0, color, false, true));
                        }
                        else framePictures.Add(RulePictureFrame(below, p, ruleLeft, ruleWidth, h + advance, lineHeight));
                        extentBelow = Math.Max(advance, below.Need);
                    }
                }

                var box = new LineBox
                {
                    Paragraph = p, ParagraphIndex = -1, Line = l, X = pg.ContentLeft + f.LeftIndent,
                    Y = h + (ascent - l.Baseline), Advance = advance, WriterHeight = WriterLineHeight(l, src),
                    ColumnWidth = pg.ContentWidth, IsBand = true,
                    Top = h, Band = paras, BandParagraphIndex = pi, ExactBox = f.LineSpacingRule == LineSpacingRule.Exact
                };
                // A picture rule's own line follows the rule's alignment.
                var pictureRule = p.Rule;
                // The picture rule's alignment applies only to image lines; text lines keep the
                // paragraph's alignment.
                var alignment = pictureRule != null && pictureRule.IsPicture && l is ImageLine
                    ? pictureRule.Align
                    : f.Alignment;
                double lineWidth = pg.ContentWidth - f.LeftIndent - f.RightIndent;
                if (alignment == Alignment.Center)
                    box.X += (lineWidth - l.Width) / 2;
                else if (alignment == Alignment.Right)
                    box.X += lineWidth - l.Width;
                lines.Add(box);
                h += advance + extentBelow;
            }
            h += f.SpaceAfter;
        }

        // Vertical position: a header starts its distance below the trim top
        // and grows downward; a footer ends its distance above the trim bottom
        // and grows upward.
        double margin = isHeader
            ? pg.TrimTop + pg.Section.HeaderDistance
            : pg.TrimTop + pg.Section.PageHeight - pg.Section.FooterDistance - h;
        foreach (var box in lines)
        {
            box.Y += margin;
            box.Top += margin;
        }
        foreach (var rule in rules)
            pg.Decorations.Add(rule with { Y = rule.Y + margin });
        foreach (var (frame, paragraph, x, y, width, height) in framePictures)
            pg.FrameLines.Add(new LineBox
            {
                Paragraph = paragraph, ParagraphIndex = -1,
                Line = new ImageLine(frame.Image, 0, 0, true,
                    doc.ResolvedRunFormat(paragraph, paragraph.MarkFormat).Resolve(), width, height),
                X = x, Y = y + margin, Top = y + margin, Advance = height, ColumnWidth = width,
                IsBand = true, IsFrame = true, IsRulePicture = true
            });
        (isHeader ? pg.HeaderLines : pg.FooterLines).AddRange(lines);
    }


    /// <summary>Swaps one of the page's decorations, found by reference, for
    /// another.</summary>
    private static void ReplaceDecoration(PageLayout page, Decoration old, Decoration replacement)
    {
        // Decoration is a record, so value equality could match a different but identical
        // decoration; matching by reference swaps only the one instance passed in. Only the first
        // match is replaced, and nothing happens when it is absent.
        for (int index = 0; index < page.Decorations.Count; index++)
            if (ReferenceEquals(page.Decorations[index], old))
            {
                page.Decorations[index] = replacement;
                return;
            }
    }
}
