using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed class LineBox
{
    public required Paragraph Paragraph { get; init; }
    public required int       ParagraphIndex { get; init; }
    /// <summary>Paragraph inside a table cell; -1 when not a cell line.</summary>
    public int                CellParagraphIndex { get; init; } = -1;
    /// <summary>Paragraph inside a band issue; -1 when not a band line.</summary>
    public int                BandParagraphIndex { get; init; } = -1;
    public required FormattedLine Line { get; init; }

    // Positioned coordinates in page space (PDF units, origin top-left), set by the layout engine.
    /// <summary>Left edge of the line's text column in page space.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Top edge of the line's box. The typeset baseline is still <see cref="Y"/> + line.Baseline.</summary>
    public double Top { get; set; }
    /// <summary>This line's vertical space before advancing.</summary>
    public double Advance { get; set; }
    public double RuleUnder { get; set; }
    public bool IsRulePicture { get; init; }
    public double WriterHeight { get; set; }
    public double WriterAscent { get; set; }
    public double Height => Line.Height;
    /// <summary>Width available to this column's text (column width minus margins).</summary>
    public double ColumnWidth { get; set; }

    /// <summary>A band issue's text.</summary>
    public bool IsBand { get; init; }
    /// <summary>The band issue's paragraphs this line belongs to; null when not a band line.</summary>
    public System.Collections.Generic.List<Paragraph>? Band { get; init; }

    /// <summary>A frame issue's text — laid out to the frame width; in <see cref="PageLayout.FrameLines"/>.</summary>
    public bool IsFrame { get; init; }
    /// <summary>The frame issue behind this line is drawn beneath the body text.</summary>
    public bool Behind { get; init; }
    public bool ExactBox { get; init; }

    /// <summary>Footnote text laid out to the page's footnote block.</summary>
    public bool IsFootnote { get; init; }

    /// <summary>Table cell this line belongs to; null for non-cell lines.</summary>
    public TableCell? Cell { get; init; }
    public bool IsRepeatedHeader { get; init; }
    public bool IsCell => Cell != null;

    /// <summary>The paragraph this drop-cap line belongs to; null when not a drop cap.</summary>
    public Paragraph? DropCapOf { get; init; }

    public bool IsBandText => Band != null;

    /// <summary>Document-space baseline (the y in <see cref="DocPosition"/> of every run on this line).</summary>
    public double Baseline => Y + Line.Baseline;
}

/// <summary>One positioned frame's wrap geometry (page points, origin top-left).</summary>
public sealed record PlacedFrame(Paragraph Anchor, double Left, double Top, double Right, double Bottom,
    WrapKind Wrap, string WrapText)
{
    public FloatingFrame? Frame { get; init; }
    public TableCell? Cell { get; init; }
}

public sealed record Decoration(double X, double Y, double Width, double Height,
    double Thickness, Rgb Color, bool IsBorder, bool Fill = false);

public sealed class PageLayout
{
    public required int Index { get; init; }

    /// <summary>Footnote text on this page (issues already laid out in <see cref="FootnoteLines"/>).</summary>
    public List<Footnote> Footnotes { get; } = new();
    /// <summary>Section in effect for this page (size, margins, columns, mirror/footer flags).</summary>
    public required int SectionIndex { get; init; }
    public required SectionProperties Section { get; init; }
    /// <summary>One-based page number printed on the page.</summary>
    public int DisplayNumber { get; init; }
    /// <summary>Odd-numbered pages print on the right.</summary>
    public bool IsRecto => DisplayNumber % 2 == 1;
    public string DisplayLabel { get; init; } = "";
    public bool IsBlank { get; init; }

    /// <summary>Page size (after rotation) and the margin-derived geometry. Coordinates are
    /// page-relative; the renderer translates by the sheet origin.</summary>
    public double Width { get; init; }
    public double Height { get; init; }
    /// <summary>Trim origin on the physical sheet.</summary>
    public double TrimLeft { get; init; }
    public double TrimTop { get; init; }

    public double ContentLeft { get; init; }
    public double ContentTop { get; set; }    // adjusted when the header is laid out
    public double ContentWidth { get; init; }
    public double ContentHeight { get; set; } // adjusted when the footer is laid out
    /// <summary>Y offset of the body band for this column (multi-column sections), added to lines during layout.</summary>
    public double BodyOffset { get; set; }
    /// <summary>Bottom of the body band — where the footer goes.</summary>
    public double ContentBottom => ContentTop + ContentHeight;
    public double FootnoteBlock { get; set; }

    public List<LineBox> Lines { get; } = new();
    /// <summary>Header issue's lines.</summary>
    public List<LineBox> HeaderLines { get; } = new();
    /// <summary>Footer issue's lines.</summary>
    public List<LineBox> FooterLines { get; } = new();
    public List<Decoration> Decorations { get; } = new();
    /// <summary>Positions of the frames (their rectangles/images draw here, under the lines).</summary>
    public List<PlacedFrame> Frames { get; } = new();

    /// <summary>Geometry of frames whose text does not wrap around them.</summary>
    public List<PlacedFrame> NoWrapFrames { get; } = new();

    /// <summary>Frame issues' lines (e.g. caption text positioned beside/inside its frame).</summary>
    public List<LineBox> FrameLines { get; } = new();

    /// <summary>Footnote lines of this page.</summary>
    public List<LineBox> FootnoteLines { get; } = new();

    /// <summary>All typeset lines of this page, in an order suitable for rendering (behind-wrap frame
    /// lines underneath the body, everything else on top).</summary>
    public IEnumerable<LineBox> AllLines =>
        FrameLines.Where(l => l.Behind).Concat(BodyWithDropCaps()).Concat(HeaderLines).Concat(FooterLines)
             .Concat(FrameLines.Where(l => !l.Behind && l.DropCapOf == null))
             .Concat(FootnoteLines);

    /// <summary>Body lines with each drop-cap line placed before the first line of its paragraph;
    /// unmatched drop caps come last.</summary>
    private IEnumerable<LineBox> BodyWithDropCaps()
    {
        var caps = FrameLines.Where(l => l.DropCapOf != null).ToList();
        // With no drop caps the body lines pass through unchanged and no set is allocated.
        if (caps.Count == 0) { foreach (var l in Lines) yield return l; yield break; }
        var seen = new HashSet<Paragraph>(ReferenceEqualityComparer.Instance);
        foreach (var l in Lines)
        {
            // Only the first line of each non-band paragraph may pull in a drop cap. Paragraphs
            // are compared by reference, so two equal-valued paragraphs still count separately.
            if (!l.IsBand && seen.Add(l.Paragraph))
                foreach (var c in caps.Where(c => ReferenceEquals(c.DropCapOf, l.Paragraph)).ToList())
                { yield return c; caps.Remove(c); break; }
            yield return l;
        }
        // Any drop cap whose paragraph never starts a body line here is still emitted, after all
        // body lines, so it is never dropped.
        foreach (var c in caps) yield return c;  // no matching line: still draw it
    }
}

/// <summary>A position in the flattened document: paragraph index + character offset.</summary>
public readonly record struct DocPosition(int Paragraph, int Offset) : System.IComparable<DocPosition>
{
    /// <summary>
    /// Positions order by paragraph first and only then by offset, so (2, 0) &gt; (1, 99).
    /// </summary>
    public int CompareTo(DocPosition o) => Paragraph != o.Paragraph ? Paragraph.CompareTo(o.Paragraph) : Offset.CompareTo(o.Offset);
    public static bool operator <(DocPosition a, DocPosition b) => a.CompareTo(b) < 0;
    public static bool operator >(DocPosition a, DocPosition b) => a.CompareTo(b) > 0;
    public static bool operator <=(DocPosition a, DocPosition b) => a.CompareTo(b) <= 0;
    public static bool operator >=(DocPosition a, DocPosition b) => a.CompareTo(b) >= 0;
    /// <summary>
    /// When a and b are equal, Min and Max both return a.
    /// </summary>
    public static DocPosition Min(DocPosition a, DocPosition b) => a <= b ? a : b;
    public static DocPosition Max(DocPosition a, DocPosition b) => a >= b ? a : b;
}

/// <summary>Editing target for text ops: main body, a table cell, or a band issue's own text.</summary>
public readonly record struct EditContext(TableCell? Cell = null, List<Paragraph>? Band = null)
{
    /// <summary>
    /// The default value has both Cell and Band null, so Body.IsBody is true.
    /// </summary>
    public static readonly EditContext Body = default;
    public bool IsBody => Cell == null && Band == null;
    /// <summary>
    /// Converting a null cell gives the body context.
    /// </summary>
    public static implicit operator EditContext(TableCell cell) => new(cell, null);
}

/// <summary>Hit-test result.</summary>
public readonly record struct HitResult(TableCell? Cell, DocPosition Position, List<Paragraph>? Band = null)
{
    /// <summary>Cell/band/body context for text edits under the pointer.</summary>
    public EditContext Context => new(Cell, Band);
}
