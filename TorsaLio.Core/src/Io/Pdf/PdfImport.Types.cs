/*
 * Declares the data shapes the PDF import works with: ruled segments, text lines, paragraph and
 * figure blocks, table grids, header and footer bands, footnotes, boxes, form pages and positioned
 * glyphs. Most are mutable classes whose public fields start at defaults and can be set after
 * construction. Blocks hold a grid, grids hold rows and cells, and each cell holds blocks again,
 * while a block can also point to the cell it sits in. This makes the data a graph rather than a
 * tree. Ctx is an immutable record of nesting state, with a shared Root as its outermost value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using TorsaLio.Model;
using UglyToad.PdfPig.Content;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    private readonly partial record struct Seg
    {
        /// <summary>
        /// Assumes From is not past To: a rule running from 40 to 100 has length 60, and swapped
        /// ends would give a negative length.
        /// </summary>
        public double Length => To - From;
        /// <summary>The rule's middle point.</summary>
        public double X => Horizontal ? (From + To) / 2 : Pos;
        /// <summary>
        /// Mirrors X: a horizontal rule sits at height Pos, while a vertical one takes the midpoint
        /// of From and To as its y.
        /// </summary>
        public double Y => Horizontal ? Pos : (From + To) / 2;
    }

    /// <summary>What a box holds; every box found so far is a plain ruled rectangle.</summary>
    private enum Style
    {
        Plain,
        TextBox,
        Inline,
    }

    /// <summary>
    /// One text line, made of its page, baseline, horizontal extent, type size and the words on it.
    /// </summary>
    private sealed class Line
    {
        public int Page;
        public double Baseline;
        public double Left;
        public double Right;
        public double Size;
        public List<Word> Words = new();
    }

    /// <summary>
    /// The working unit of the import, a run of text or a figure, with its geometry, rules and bars
    /// beside it, list and table membership, notes and the model objects it maps to.
    /// </summary>
    private sealed class Block
    {
        public BlockKind Kind;
        public int Page;
        public int LastPage;
        public int HeadingLevel;
        public bool HeaderCell;
        public bool ListItem;
        public bool Bullet;
        public int ListLevel;
        public int ListId;
        public bool InList;
        public NumberFormat NumberFormat;
        public double Left;
        public double Right;
        public double Top;
        public double Bottom;
        public double Pitch;
        public double FirstBaseline;
        public double LastBaseline;
        public double Multiple;
        public bool HasRuleBelow;
        public double RuleWidth;
        public double RuleSpace;
        public Rgb? RuleColor;
        public bool HasRuleAbove;
        public double RuleAboveWidth;
        public double RuleAboveSpace;
        public Rgb? RuleAboveColor;
        public bool HasBar;
        public double BarWidth;
        public double BarSpace;
        public Rgb? BarColor;
        public bool HasRightBar;
        public double RightBarWidth;
        public double RightBarSpace;
        public Rgb? RightBarColor;
        public Rgb? BoxFill;
        public bool Boxed;
        public Grid Grid;
        public int SkipLetters;
        public Dictionary<Letter, (int, Footnote)> NoteRefs;
        public List<Footnote> NotesAtEnd;
        public GridCell InCell;
        public IPdfImage Inline;
        public Area AreaOf;
        public Paragraph Para;
        public bool Dropped;
        public bool Preset;
        public List<Letter> Letters = new();
        public List<int> LetterPages = new();
        public List<IPdfImage> Images = new();
        public string Alt = "";
        /// <summary>
        /// long.MinValue marks no table, row or cell, matching the keys in Ctx.Root.
        /// </summary>
        public long TableKey = long.MinValue;
        public long RowKey = long.MinValue;
        public long CellKey = long.MinValue;
        public string Label = "";
        public string Pattern = "%1.";
        /// <summary>
        /// These fields start at NaN or -1 rather than zero, so a real zero stays distinguishable
        /// from a field never set.
        /// </summary>
        public double LabelLeft = double.NaN;
        public List<Line> Lines = new();
        /// <summary>
        /// The type size defaults to 11 points, which also scales TopEdge and BottomEdge.
        /// </summary>
        public double Size = 11;
        public double SpaceAfter = -1;
        public double BoxTextRight = double.NaN;
        public int Row = -1;
        public int Cell = -1;

        /// <summary>
        /// A text block's top is its first baseline raised by the ascent scaled to the type size.
        /// Figures use their stored Top instead.
        /// </summary>
        public double TopEdge => Kind != BlockKind.Figure ? FirstBaseline + Ascent * Size : Top;

        /// <summary>
        /// Text drops below the last baseline by the larger of the descent and whatever pitch the
        /// ascent leaves over. For a 10-point block with a 14-point pitch whose ascent reaches 8
        /// points, the bottom sits at least 6 points under the baseline.
        /// </summary>
        public double BottomEdge =>
            Kind != BlockKind.Figure ? LastBaseline - Math.Max(Descent * Size, Pitch - Ascent * Size) : Bottom;

        /// <summary>
        /// Joins every word of every line with one space, and Trim drops the trailing one. A block
        /// with no lines yields an empty string.
        /// </summary>
        public string Text => string.Concat(Lines.SelectMany(l => l.Words).Select(w => w.Text + " ")).Trim();
    }

    private sealed class GridCell
    {
        public double Left;
        public double Right;
        /// <summary>
        /// The number of columns the cell covers, starting at one.
        /// </summary>
        public int Span = 1;
        public List<Block> Blocks = new();
    }

    private sealed class GridRow
    {
        public int Page;
        public double Top;
        public double Bottom;
        public bool ContinuesAbove;
        public List<GridCell> Cells = new();
    }

    private sealed class Grid
    {
        public int Page;
        public bool InsideRules;
        public bool RowRuled;
        public bool Merged;
        public bool Nested;
        public List<double> Xs = new();
        public List<GridRow> Rows = new();
        public double RuleWidth = 0.5;

        /// <summary>
        /// These edges index the first and last entries, so they throw on a grid with no column
        /// positions or no rows.
        /// </summary>
        public double Left => Xs[0];
        public double Right => Xs[^1];
        public double Top => Rows[0].Top;
        public double Bottom => Rows[^1].Bottom;

        /// <summary>The corners from the top left, clockwise.</summary>
        public (double X, double Y)[] Quad => new[] { (Left, Top), (Right, Top), (Right, Bottom), (Left, Bottom) };
    }

    /// <summary>
    /// Because Ctx is a positional record, a with-expression gives a changed copy and leaves the
    /// parent unchanged. Equality compares all eleven values.
    /// </summary>
    private sealed record Ctx(long TableKey, long RowKey, long CellKey, bool HeaderCell, int ListDepth, long ListKey,
        LiCtx Li, bool InLabel, int Heading, Block Current, bool SoftHyphen = false)
    {
        /// <summary>
        /// The outermost context has no table, row, cell or list key, list depth zero, no list
        /// item, no heading and no current block.
        /// </summary>
        public static readonly Ctx Root =
            new(long.MinValue, long.MinValue, long.MinValue, false, 0, long.MinValue, null, false, 0, null, false);
    }

    /// <summary>
    /// LiCtx is a class rather than a record, so every Ctx copied from one holding it shares the
    /// same instance and sees any change to Consumed or Label.
    /// </summary>
    private sealed class LiCtx
    {
        public bool Consumed;
        public string Label = "";
    }

    private sealed class BandLine
    {
        public int Page;
        public bool Header;
        public Line Line;
    }

    private sealed class BandSeg
    {
        public double Left;
        public double Right;
        public List<Word> Words = new();
        /// <summary>
        /// 'L' is the starting position of a band segment.
        /// </summary>
        public char Where = 'L';
    }

    private sealed class PageBands
    {
        public Word NumberWord;
        public Word TotalWord;
        public NumberFormat Format;
        public double Left;
        public double Right;
        public List<(Line Line, List<BandSeg> Segs)> Header = new();
        public List<(Line Line, List<BandSeg> Segs)> Footer = new();
        /// <summary>
        /// -1 is the page number before one is set.
        /// </summary>
        public int Number = -1;
        public string Sig = "";
        public string Shape = "";
        public List<double> Places = new();
    }

    private sealed class NoteFound
    {
        public int Page;
        public bool Called;
        public string Mark = "";
        /// <summary>
        /// Each found note starts with its own new Footnote, so notes never share one.
        /// </summary>
        public Footnote Note = new();
        public List<Block> Blocks = new();
    }

    private sealed class Box
    {
        public int Page;
        public double Left;
        public double Right;
        public double Top;
        public double Bottom;
        public double Width;
        public bool Applied;
        public double WTop;
        public double WBottom;
        public double WLeft;
        public double WRight;
        public Style Kind;
    }

    private sealed class FormSeg
    {
        public double Left;
        public double Right;
        public double Baseline;
        public double Size;
        public List<Word> Words = new();

        /// <summary>
        /// Joins the words with single spaces, and an empty segment gives an empty string.
        /// </summary>
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    private sealed class FormRow
    {
        public double Baseline;
        public double Size;
        public List<FormSeg> Segs = new();
    }

    private sealed class FormPage
    {
        public double Left;
        public double Right;
        public double Top;
        public double Bottom;
        public List<FormRow> Rows = new();
        public List<Seg> Rules = new();
        public List<(double, double, double, Rgb)> RuleColors = new();
        public List<IPdfImage> Images = new();
    }

    /// <summary>
    /// Unlike the other nested types this one is internal, so other code in the assembly can use
    /// it.
    /// </summary>
    internal readonly record struct Glyph
    {
        public Glyph(string Font, double L, double B, double R, double T, double Base, double Size) =>
            (this.Font, this.L, this.B, this.R, this.T, this.Base, this.Size) = (Font, L, B, R, T, Base, Size);
        /// <summary>The font the glyph is set in, as the PDF names it.</summary>
        public string Font { get; init; }
        public double L { get; init; }
        public double B { get; init; }
        public double R { get; init; }
        public double T { get; init; }
        public double Base { get; init; }
        /// <summary>The type size, in points.</summary>
        public double Size { get; init; }
        /// <summary>Whether the glyph is set in a face of mathematics.</summary>
        public bool Maths => MathsFont(Font);

        /// <summary>
        /// Returns the seven values in the same order the constructor takes them, so a glyph can be
        /// built and taken apart positionally.
        /// </summary>
        public void Deconstruct(out string Font, out double L, out double B, out double R, out double T, out double Base, out double Size) =>
            (Font, L, B, R, T, Base, Size) = (this.Font, this.L, this.B, this.R, this.T, this.Base, this.Size);
    }
}
