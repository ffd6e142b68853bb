using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>One table being laid: the document, the table, the page its rows go on and the
    /// cursor the rows advance.</summary>
    private sealed class TableCursor
    {
        public required Document doc;
        public required Table table;
        public required PageLayout page;
        public double y;
    }

    /// <summary>One band of a table row being placed: the row's index in its table, the row's
    /// shared top and bottom border widths, whether it is a header repeated on a later page, and
    /// the table it belongs to.</summary>
    private sealed partial class RowBandPlacer
    {
        private readonly TableCursor state;
        private readonly int rowIndex;
        private readonly double rowTopBorder;
        private readonly double rowBottomBorder;
        private readonly bool isRepeat;

        internal RowBandPlacer(TableCursor table, int rowIndex, double rowTopBorder, double rowBottomBorder, bool isRepeat)
        {
            state = table;
            this.rowIndex = rowIndex;
            this.rowTopBorder = rowTopBorder;
            this.rowBottomBorder = rowBottomBorder;
            this.isRepeat = isRepeat;
        }
    }

    /// <summary>The part of a cell's layout from <paramref name="from"/> to <paramref name="to"/>,
    /// moved up so it starts at 0: the lines that start in it, and the rules, side bars, boxes and
    /// pictures that start in it, cut off at its end.</summary>
    private static CellLayout SliceCell(CellLayout lay, double from, double to)
    {
        var lines = lay.Lines.Where(l => l.Y >= from - 0.01 && l.Y < to - 0.01)
            .Select(l => (l.Para, l.Line, l.Y - from, l.Shift, l.XOffset, l.Width, l.Fmt, l.Geo)).ToList();
        var rules = lay.Rules?.Where(r => r.Y >= from - 0.01 && r.Y < to - 0.01)
            .Select(r => (r.Y - from, r.Thickness, r.Color, r.ExtraWidth)).ToList();
        var sides = lay.Sides?.Where(s => s.BottomY > from && s.TopY < to)
            .Select(s => (s.X, Math.Max(s.TopY, from) - from, Math.Min(s.BottomY, to) - from, s.Width, s.Color)).ToList();
        var boxes = lay.Boxes?.Where(b => b.Y >= from - 0.01 && b.Y < to - 0.01)
            .Select(b => (b.X, b.Y - from, b.W, Math.Min(b.H, to - b.Y), b.Width, b.Color, b.Solid)).ToList();
        var pictures = lay.Pictures?.Where(p => p.Y >= from - 0.01 && p.Y < to - 0.01)
            .Select(p => (p.Frame, p.Para, p.X, p.Y - from, p.W, p.H)).ToList();
        return new CellLayout(lines, Math.Max(0, to - from), rules, sides, boxes, pictures);
    }
}
