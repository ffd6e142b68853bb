namespace TorsaLio.Model;

/// <summary>
/// A table: a grid of column widths, rows of cells, and the table-wide borders and cell
/// margins a cell falls back to when it sets none of its own. A table sits before the
/// paragraph that carries it (<see cref="Paragraph.TableBefore"/>); cells hold paragraphs,
/// which may carry nested tables in turn. Lengths are in points.
/// </summary>
public sealed class Table
{
    /// <summary>Column widths of the grid, left to right.</summary>
    public List<double> GridColumns { get; } = new();

    public List<TableRow> Rows { get; } = new();

    // Outer edges, and the lines between rows (InsideH) and between columns (InsideV).
    public BorderRule Top { get; set; } = BorderRule.None;
    public BorderRule Bottom { get; set; } = BorderRule.None;
    public BorderRule Left { get; set; } = BorderRule.None;
    public BorderRule Right { get; set; } = BorderRule.None;
    public BorderRule InsideH { get; set; } = BorderRule.None;
    public BorderRule InsideV { get; set; } = BorderRule.None;

    /// <summary>Default cell margins; 5.4pt left and right is Word's default.</summary>
    public double CellMarginLeft { get; set; } = 5.4;
    public double CellMarginRight { get; set; } = 5.4;
    public double CellMarginTop { get; set; }
    public double CellMarginBottom { get; set; }

    /// <summary>Indent of the table's left edge from the margin.</summary>
    public double Indent { get; set; }

    public Alignment Alignment { get; set; } = Alignment.Left;

    public TableAutoFit AutoFit { get; set; }

    /// <summary>Paragraph formatting the table's style gives its cell paragraphs, if any.</summary>
    public ParagraphFormat? StyleParagraph { get; set; }

    /// <summary>Grid columns the rows span: the widest row by its cells' spans, or the grid's
    /// own count when there are no cells.</summary>
    public int ColumnCount
    {
        get
        {
            int n = 0;
            foreach (var r in Rows)
            {
                int s = 0;
                foreach (var c in r.Cells) s += Math.Max(1, c.GridSpan);
                n = Math.Max(n, s);
            }
            return n > 0 ? n : GridColumns.Count;
        }
    }

    /// <summary>A plain grid of empty cells, equal columns filling <paramref name="contentWidth"/>,
    /// with a thin black line on every edge.</summary>
    public static Table Simple(int rows, int cols, double contentWidth)
    {
        rows = Math.Max(1, rows); cols = Math.Max(1, cols);
        var rule = new BorderRule(0.5, Rgb.Black);
        var t = new Table { Top = rule, Bottom = rule, Left = rule, Right = rule, InsideH = rule, InsideV = rule };
        double w = contentWidth / cols;
        for (int c = 0; c < cols; c++) t.GridColumns.Add(w);
        for (int r = 0; r < rows; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < cols; c++)
                row.Cells.Add(new TableCell { WidthPt = w, Paragraphs = { new Paragraph("", "Normal") } });
            t.Rows.Add(row);
        }
        return t;
    }

    /// <summary>Every cell paragraph in reading order, nested tables' paragraphs before the
    /// paragraph that carries them.</summary>
    public IEnumerable<Paragraph> AllParagraphs()
    {
        foreach (var r in Rows)
            foreach (var c in r.Cells)
                foreach (var p in c.Paragraphs)
                {
                    if (p.TableBefore is { } inner)
                        foreach (var q in inner.AllParagraphs()) yield return q;
                    yield return p;
                }
    }

    /// <summary>Does any cell paragraph carry a table of its own?</summary>
    public bool HasNested() =>
        Rows.Any(r => r.Cells.Any(c => c.Paragraphs.Any(p => p.TableBefore != null)));

    /// <summary>
    /// The table as plain paragraphs, one per row: the cells' contents joined by tabs, a cell's
    /// paragraphs by line breaks. Used where a format cannot nest tables.
    /// </summary>
    public List<Paragraph> FlattenedParagraphs()
    {
        var result = new List<Paragraph>();
        foreach (var r in Rows)
        {
            var line = new Paragraph();
            bool firstCell = true;
            foreach (var c in r.Cells)
            {
                // A vertically merged continuation cell repeats nothing.
                if (c.VMerge == VerticalMerge.Continue) continue;
                if (!firstCell) line.Runs.Add(Run.TabRun());
                firstCell = false;
                bool firstPara = true;
                foreach (var p in c.Paragraphs)
                {
                    // A table nested deeper still flattens into lines of this cell.
                    var parts = p.TableBefore is { } inner ? inner.FlattenedParagraphs() : new List<Paragraph>();
                    parts.Add(p);
                    foreach (var part in parts)
                    {
                        if (!firstPara) line.Runs.Add(Run.LineBreakRun());
                        firstPara = false;
                        line.StyleId ??= part.StyleId;
                        foreach (var run in part.Runs) line.Runs.Add(run.Clone());
                    }
                }
            }
            line.Normalize();
            result.Add(line);
        }
        return result;
    }

    /// <summary>Deep copy: rows, cells and their paragraphs (with nested tables) are copied.</summary>
    public Table Clone()
    {
        var t = new Table
        {
            Top = Top, Bottom = Bottom, Left = Left, Right = Right, InsideH = InsideH, InsideV = InsideV,
            CellMarginLeft = CellMarginLeft, CellMarginRight = CellMarginRight,
            CellMarginTop = CellMarginTop, CellMarginBottom = CellMarginBottom,
            Indent = Indent, Alignment = Alignment, AutoFit = AutoFit,
            StyleParagraph = StyleParagraph?.Clone(),
        };
        t.GridColumns.AddRange(GridColumns);
        foreach (var r in Rows) t.Rows.Add(r.Clone());
        return t;
    }
}

/// <summary>One table row.</summary>
public sealed class TableRow
{
    public List<TableCell> Cells { get; } = new();

    /// <summary>A header row repeats at the top of each page the table runs onto.</summary>
    public bool IsHeader { get; set; }

    /// <summary>Row height; null = as tall as the content.</summary>
    public double? Height { get; set; }

    /// <summary>True when <see cref="Height"/> is exact, false when it is a minimum.</summary>
    public bool ExactHeight { get; set; }

    /// <summary>The row may not break across pages.</summary>
    public bool CantSplit { get; set; }

    public TableRow Clone()
    {
        var r = new TableRow { IsHeader = IsHeader, Height = Height, ExactHeight = ExactHeight, CantSplit = CantSplit };
        foreach (var c in Cells) r.Cells.Add(c.Clone());
        return r;
    }
}

/// <summary>One table cell. Null borders and margins fall back to the table's.</summary>
public sealed class TableCell
{
    public List<Paragraph> Paragraphs { get; set; } = new();

    /// <summary>Grid columns this cell spans.</summary>
    public int GridSpan { get; set; } = 1;

    public VerticalMerge VMerge { get; set; }

    /// <summary>Preferred width; null = from the grid.</summary>
    public double? WidthPt { get; set; }

    /// <summary>Background fill, if any.</summary>
    public Rgb? Shading { get; set; }

    public VerticalAlignment VAlign { get; set; }

    public BorderRule? BorderTop { get; set; }
    public BorderRule? BorderBottom { get; set; }
    public BorderRule? BorderLeft { get; set; }
    public BorderRule? BorderRight { get; set; }

    public double? MarginTop { get; set; }
    public double? MarginBottom { get; set; }
    public double? MarginLeft { get; set; }
    public double? MarginRight { get; set; }

    public TableCell Clone() => new()
    {
        Paragraphs = Paragraphs.Select(p => p.Clone()).ToList(),
        GridSpan = GridSpan, VMerge = VMerge, WidthPt = WidthPt, Shading = Shading, VAlign = VAlign,
        BorderTop = BorderTop, BorderBottom = BorderBottom, BorderLeft = BorderLeft, BorderRight = BorderRight,
        MarginTop = MarginTop, MarginBottom = MarginBottom, MarginLeft = MarginLeft, MarginRight = MarginRight,
    };
}
