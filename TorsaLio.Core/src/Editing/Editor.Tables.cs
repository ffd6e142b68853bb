using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// Table structure: insert a table, add and remove rows and columns, split, even out and delete
/// it. A table stands before the body paragraph that carries it, so each change is one undo step
/// over that paragraph (cells of nested tables take no structure command).
/// </summary>
public sealed partial class Editor
{
    /// <summary>
    /// A plain grid at the caret, as wide as the column, with the caret in its first cell. Text
    /// after the caret moves below the table. Not in a cell, a header, a footer or a note.
    /// </summary>
    public bool InsertTable(int rows, int columns)
    {
        if (Cell != null || Band != null || rows < 1 || columns < 1) return false;
        var from = Selection.Start;
        var to = Selection.End;
        int count = Paragraphs.Count;
        var m = Begin(from.Paragraph, to.Paragraph + 1);
        if (!Selection.IsEmpty)
        {
            if (TrackChanges) from = MarkSelectionDeleted(from, to);
            else DeleteRangeCore(from, to);
        }
        var table = Table.Simple(rows, columns, PictureRoom().Width);
        int host;
        if (from.Offset > 0)
        {
            // Mid-paragraph the text after the caret carries the table.
            SplitParagraph(from, extendRevision: true);
            host = from.Paragraph + 1;
        }
        else
        {
            host = from.Paragraph;
            // A paragraph that already carries a table hands it to an empty paragraph of its own,
            // so the two tables stay apart.
            if (Paragraphs[host].TableBefore is { } earlier)
            {
                Paragraphs.Insert(host, new Paragraph { StyleId = "Normal", TableBefore = earlier });
                host++;
            }
        }
        Paragraphs[host].TableBefore = table;
        foreach (var p in Paragraphs.Skip(from.Paragraph).Take(host - from.Paragraph + 1)) p.Touch();
        int added = AutoCaptionTable(host);
        Selection.Collapse(new DocPosition(host + added, 0));
        Commit(m, to.Paragraph + 1 + (Paragraphs.Count - count));
        SetCaret(new EditContext(table.Rows[0].Cells[0], null), new DocPosition(0, 0));
        return true;
    }

    /// <summary>A new empty row above or below the caret's, its cells shaped like the caret row's.</summary>
    public bool InsertTableRow(bool above)
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, r, _, pIdx)) return false;
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        var row = table.Rows[r];
        int at = above ? r : r + 1;
        // The new row is a header only when it lands inside the leading block of header rows.
        var fresh = new TableRow
        {
            Height = row.Height, ExactHeight = row.ExactHeight, CantSplit = row.CantSplit,
            IsHeader = row.IsHeader && (above || (at < table.Rows.Count && table.Rows[at].IsHeader)),
        };
        foreach (var c in row.Cells) fresh.Cells.Add(EmptyCellLike(c));
        table.Rows.Insert(at, fresh);
        Document.Paragraphs[pIdx].Touch();
        Commit(m, pIdx + 1);
        return true;
    }

    /// <summary>A new empty column left or right of the caret's. The table keeps its width: the
    /// columns share it out again. Refused where the rows don't share one grid.</summary>
    public bool InsertTableColumn(bool left)
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, r, c, pIdx) || !IsGrid(table)) return false;
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        var widths = ColumnWidths(table);
        int at = left ? c : c + 1;
        double total = widths.Sum();
        widths.Insert(at, widths[c]);
        double scale = total > 0 ? total / widths.Sum() : 1;
        foreach (var row in table.Rows) row.Cells.Insert(at, EmptyCellLike(row.Cells[c]));
        SetColumnWidths(table, widths.Select(w => w * scale).ToList());
        Document.Paragraphs[pIdx].Touch();
        Commit(m, pIdx + 1);
        return true;
    }

    /// <summary>Removes the caret's row; the caret goes to the same column of the row that takes
    /// its place. The last row takes the table with it.</summary>
    public bool DeleteTableRow()
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, r, c, pIdx)) return false;
        if (table.Rows.Count == 1) return DeleteTable();
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        table.Rows.RemoveAt(r);
        var row = table.Rows[Math.Min(r, table.Rows.Count - 1)];
        PutCaretIn(row.Cells[Math.Min(c, row.Cells.Count - 1)]);
        Document.Paragraphs[pIdx].Touch();
        Commit(m, pIdx + 1);
        return true;
    }

    /// <summary>Removes the caret's column; the table grows narrower by its width. The last
    /// column takes the table with it. Refused where the rows don't share one grid.</summary>
    public bool DeleteTableColumn()
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, r, c, pIdx) || !IsGrid(table)) return false;
        if (table.Rows[r].Cells.Count == 1) return DeleteTable();
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        var widths = ColumnWidths(table);
        widths.RemoveAt(c);
        foreach (var row in table.Rows) row.Cells.RemoveAt(c);
        SetColumnWidths(table, widths);
        var cells = table.Rows[r].Cells;
        PutCaretIn(cells[Math.Min(c, cells.Count - 1)]);
        Document.Paragraphs[pIdx].Touch();
        Commit(m, pIdx + 1);
        return true;
    }

    /// <summary>Removes the caret's table and all it holds; the caret goes to the paragraph that
    /// carried it.</summary>
    public bool DeleteTable()
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (_, _, _, pIdx)) return false;
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        Document.Paragraphs[pIdx].TableBefore = null;
        Document.Paragraphs[pIdx].Touch();
        Cell = null;
        Selection.Collapse(new DocPosition(pIdx, 0));
        Commit(m, pIdx + 1);
        return true;
    }

    /// <summary>Splits the table above the caret's row, an empty paragraph between the parts; in
    /// the first row that puts an empty paragraph above the table. The caret goes there.</summary>
    public bool SplitTable() => InsertBreakInCell(pageBreak: false);

    /// <summary>
    /// The table split above the caret's row, as <see cref="SplitTable"/>. With
    /// <paramref name="pageBreak"/> the paragraph between holds a page break, so the lower part
    /// starts a new page and the caret stays in its cell.
    /// </summary>
    private bool InsertBreakInCell(bool pageBreak)
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, r, _, pIdx)) return false;
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        var gap = new Paragraph { StyleId = "Normal" };
        if (r > 0)
        {
            // The upper rows become a table of their own, carried by the new paragraph.
            var top = table.Clone();
            top.Rows.Clear();
            top.Rows.AddRange(table.Rows.Take(r));
            table.Rows.RemoveRange(0, r);
            gap.TableBefore = top;
        }
        if (pageBreak)
        {
            var run = Run.PageBreakRun();
            if (TrackChanges)
            {
                run.Revision = RevisionKind.Inserted; run.RevisionAuthor = Author; run.RevisionDate = Now;
                gap.MarkRevision = RevisionKind.Inserted; gap.MarkRevisionAuthor = Author; gap.MarkRevisionDate = Now;
            }
            gap.Runs.Add(run);
        }
        Document.Paragraphs.Insert(pIdx, gap);
        gap.Touch();
        Document.Paragraphs[pIdx + 1].Touch();
        if (!pageBreak)
        {
            Cell = null;
            Selection.Collapse(new DocPosition(pIdx, 0));
        }
        Commit(m, pIdx + 2);
        return true;
    }

    /// <summary>Every grid column as wide as the others, the table keeping its width.</summary>
    public bool DistributeColumnsEvenly()
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, _, _, pIdx)) return false;
        int n = table.ColumnCount;
        if (n < 1) return false;
        double total = table.GridColumns.Count > 0 ? table.GridColumns.Sum()
            : table.Rows[0].Cells.Sum(c => c.WidthPt ?? 0);
        if (total <= 0) total = Document.SectionFor(pIdx).ContentWidth;
        var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
        double w = total / n;
        table.GridColumns.Clear();
        for (int i = 0; i < n; i++) table.GridColumns.Add(w);
        foreach (var row in table.Rows)
            foreach (var cell in row.Cells) cell.WidthPt = w * Math.Max(1, cell.GridSpan);
        Document.Paragraphs[pIdx].Touch();
        Commit(m, pIdx + 1);
        return true;
    }

    /// <summary>An empty cell dressed as <paramref name="like"/>: its span, width, shading,
    /// borders and margins, with one empty paragraph in the style of its first.</summary>
    private static TableCell EmptyCellLike(TableCell like)
    {
        var first = like.Paragraphs.FirstOrDefault();
        var p = new Paragraph { StyleId = first?.StyleId ?? "Normal" };
        if (first != null)
        {
            p.Format = first.Format.Clone();
            p.MarkFormat = first.MarkFormat.Clone();
        }
        return new TableCell
        {
            Paragraphs = { p },
            GridSpan = like.GridSpan, WidthPt = like.WidthPt, Shading = like.Shading, VAlign = like.VAlign,
            BorderTop = like.BorderTop, BorderBottom = like.BorderBottom, BorderLeft = like.BorderLeft, BorderRight = like.BorderRight,
            MarginTop = like.MarginTop, MarginBottom = like.MarginBottom, MarginLeft = like.MarginLeft, MarginRight = like.MarginRight,
        };
    }

    /// <summary>Rows that share one grid: the same number of cells, none spanning columns.</summary>
    private static bool IsGrid(Table table) =>
        table.Rows.Count > 0 && table.Rows.All(r => r.Cells.Count == table.Rows[0].Cells.Count && r.Cells.All(c => c.GridSpan <= 1));

    /// <summary>A grid table's column widths: its grid's, or else its first row's cells'.</summary>
    private static List<double> ColumnWidths(Table table)
    {
        int n = table.Rows[0].Cells.Count;
        if (table.GridColumns.Count == n) return table.GridColumns.ToList();
        var widths = table.Rows[0].Cells.Select(c => c.WidthPt ?? 0).ToList();
        // Cells without a width share what the others leave of the grid's total.
        double known = widths.Sum(), total = table.GridColumns.Sum();
        int unknown = widths.Count(w => w <= 0);
        if (unknown > 0)
        {
            double each = total > known ? (total - known) / unknown : known > 0 ? known / (n - unknown) : 72;
            for (int i = 0; i < n; i++) if (widths[i] <= 0) widths[i] = each;
        }
        return widths;
    }

    private static void SetColumnWidths(Table table, List<double> widths)
    {
        table.GridColumns.Clear();
        table.GridColumns.AddRange(widths);
        foreach (var row in table.Rows)
            for (int i = 0; i < row.Cells.Count && i < widths.Count; i++) row.Cells[i].WidthPt = widths[i];
    }

    private void PutCaretIn(TableCell cell)
    {
        if (cell.Paragraphs.Count == 0) cell.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
        Cell = cell;
        Selection.Collapse(new DocPosition(0, 0));
    }
}
