using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.Layout;

/// <summary>The paragraph as the line formatter reads it.</summary>
public sealed record SourceSpan(int Start, string Text, ResolvedRunFormat Format, RunKind Kind)
{
    public bool Fallback { get; init; }

    /// <summary>Whether this span is a synthesized label.</summary>
    public bool IsLabel { get; init; }

    /// <summary>The text a synthesized label shows.</summary>
    public string Label { get; init; }

    /// <summary>The footnote a note-mark span carries.</summary>
    public Footnote? Note { get; init; }

    /// <summary>The image an image span carries.</summary>
    public ImageData? Image { get; init; }

    public IReadOnlyList<SourceSpan> Shown { get; init; }

    public string ShownText { get; init; }
}

/// <summary>
/// One paragraph, prepared for the line formatter: its text, the format of each of its runs,
/// and the settings of its paragraph properties.
/// </summary>
public sealed class ParagraphSource
{
    /// <summary>The text, markers and all; the runs' lengths sum to its length.</summary>
    public required string Text { get; init; }

    /// <summary>The runs of the text, in order.</summary>
    public required IReadOnlyList<SourceSpan> Spans { get; init; }

    /// <summary>The format of text not covered by any run (including the paragraph mark).</summary>
    public required ResolvedRunFormat DefaultFormat { get; init; }

    /// <summary>The paragraph's alignment.</summary>
    public required Alignment Alignment { get; init; }

    /// <summary>The first line's indent from the margin, in points; a negative value hangs the
    /// first line before the margin, wrapped lines stand at the margin</summary>
    public double FirstLineIndent { get; init; }

    /// <summary>The hyphenator for the text at a given position.</summary>
    public Func<int, Hyphenator?> HyphenatorAt { get; init; }

    /// <summary>The line height exact line spacing fixes, in points; <c>0</c> where it is not fixed.</summary>
    public double ExactLineHeight { get; init; }

    /// <summary>The paragraph's default tab stop, in points.</summary>
    public double DefaultTabStop { get; init; } = 36;

    /// <summary>The paragraph's custom tab stops, by position.</summary>
    public IReadOnlyList<TabStop> Tabs { get; init; }

    /// <summary>The paragraph's right tab stop, in points across the box; <c>0</c> where there is none.</summary>
    public double RightTab { get; init; }

    /// <summary>Whether the right tab stop's tab is preceded by its leader</summary>
    public bool RightTabLeader { get; init; }

    /// <summary>The origin of the paragraph's stops, in points from its inner margin.</summary>
    public double TabOrigin { get; init; }

    /// <summary>Where the paragraph's hanging indent holds its text.</summary>
    public double HangingStop { get; init; }

    /// <summary>The decimal separator of the language the text is set in.</summary>
    public char DecimalSeparator { get; init; } = '.';

    /// <summary>The width on the line end within which a hyphenation is suggested, in points.</summary>
    public double HyphenationZone { get; init; } = 18;

    /// <summary>Whether words in capitals are hyphenated.</summary>
    public bool HyphenateCaps { get; init; } = true;

    /// <summary>The paragraph's hyphenator.</summary>
    public Hyphenator? Hyphenator { get; init; }

    /// <summary>How many consecutive lines may end in a hyphen.</summary>
    public int ConsecutiveHyphenLimit { get; init; }

    public double LabelTab { get; set; }

    /// <summary>Whether the first line's text is set behind a number label.</summary>
    public bool HasLabel { get; set; }

    /// <summary>Whether text set to a right margin may be set tighter
    /// than its normal to come flush.</summary>
    public bool JustifyCompress { get; init; }

    /// <summary>Whether the quotation marks and punctuation at a line's end are set outside
    /// its margin.</summary>
    public bool HangPunctuation { get; init; }

    /// <summary>The key the paragraph is cached under.</summary>
    public string CacheKey { get; init; } = "";
}

/// <summary>
/// One span's text, its format, and its position in its line.
/// </summary>
public sealed record PositionedSpan(
    int Start,
    string Text,
    ResolvedRunFormat Format,
    double X,
    double Width,
    RunKind Kind,
    ImageData? Image = null,
    double Height = 0);

/// <summary>A line that holds one image and nothing else.</summary>
public sealed class ImageLine : FormattedLine
{
    /// <summary>The image the line holds.</summary>
    public ImageData Image { get; }

    /// <summary>A line the image's own size.</summary>
    public ImageLine(ImageData image, int start, int length, bool isLast, ResolvedRunFormat format)
        : this(image, start, length, isLast, format, image.WidthPt, image.HeightPt)
    {
    }

    /// <summary>A line the given size, in points.</summary>
    public ImageLine(ImageData image, int start, int length, bool isLast, ResolvedRunFormat format,
        double width, double height)
    {
        Image = image;
        Start = start;
        Length = length;
        IsLast = isLast;
        Width = width;
        Height = height;
        // The baseline is the full height, so the image stands on it with nothing below.
        Baseline = height;
        // One span with U+FFFC covers the whole width, so a reader of the spans sees a single
        // object.
        Spans = [new PositionedSpan(start, "\uFFFC", format, 0, width, RunKind.Image, image, height)];
    }

    /// <summary>
    /// The image is one unit: offsets at or before the start sit at 0, and every later offset sits
    /// at the full width.
    /// </summary>
    public override double DistanceFromOffset(int offset) => offset <= Start ? 0 : Width;

    /// <summary>
    /// Distances snap to the nearer edge. With a width of 100, x = 60 gives Start + Length, and x =
    /// 50 gives Start.
    /// </summary>
    public override int OffsetFromDistance(double x) => x > Width / 2 ? Start + Length : Start;

    /// <summary>
    /// Any range, even an empty one, covers the whole image.
    /// </summary>
    public override IReadOnlyList<(double, double)> Bounds(int start, int length) => [(0, Width)];
}

/// <summary>One line the formatter set: its place in the text, its size, and its spans.</summary>
public abstract class FormattedLine
{
    /// <summary>The distance from the line's start to a text offset, in points.</summary>
    public abstract double DistanceFromOffset(int offset);

    /// <summary>The text offset nearest a distance from the line's start.</summary>
    public abstract int OffsetFromDistance(double x);

    /// <summary>The stretches across the line a range of the text covers.</summary>
    public abstract IReadOnlyList<(double, double)> Bounds(int start, int length);

    public int Start { get; protected set; }

    public int Length { get; protected set; }

    public double Width { get; protected set; }

    public double Height { get; protected set; }

    public double Baseline { get; protected set; }

    public bool IsLast { get; protected set; }

    public double AvailableWidth { get; set; }

    public double XOffset { get; protected set; }

    public int End => Start + Length;

    /// <summary>How many characters the formatted text holds before the paragraph's own.</summary>
    public int Lead { get; set; }

    /// <summary>The line's start in the paragraph's own text.</summary>
    public int ParaStart => Math.Max(0, Start - Lead);

    /// <summary>The line's end in the paragraph's own text.</summary>
    public int ParaEnd => Math.Max(0, End - Lead);

    /// <summary>The distance to an offset in the paragraph's own text.</summary>
    public double DistanceFromPara(int offset)
        => DistanceFromOffset(Math.Clamp(offset + Lead, Math.Min(Math.Max(Start, Lead), End), End));

    /// <summary>The offset in the paragraph's own text nearest a distance.</summary>
    public int ParaFromDistance(double x)
        => Math.Clamp(OffsetFromDistance(x) - Lead, ParaStart, ParaEnd);

    /// <summary>The stretches a range of the paragraph's own text covers.</summary>
    public IReadOnlyList<(double, double)> ParaBounds(int start, int length) => Bounds(start + Lead, length);

    /// <summary>
    /// Starts empty, so a line that sets no spans still enumerates safely.
    /// </summary>
    public IReadOnlyList<PositionedSpan> Spans { get; protected set; } = Array.Empty<PositionedSpan>();
}

/// <summary>Breaks a paragraph into lines and measures text.</summary>
public interface ILineFormatter
{
    IReadOnlyList<FormattedLine> Format(ParagraphSource source, double width);

    double LineHeight(ResolvedRunFormat format);

    double MeasureWidth(string text, ResolvedRunFormat format);

    /// <summary>The lines with a width given per line; a formatter that takes no such widths
    /// sets every line to <paramref name="width"/>.</summary>
    IReadOnlyList<FormattedLine> Format(ParagraphSource source, double width, LineWidthProvider perLine)
        => Format(source, width);

    /// <summary>
    /// By default this reads false and the setter discards the value. A formatter that does not
    /// override it ignores the setting.
    /// </summary>
    bool WriterModel
    {
        get => false;
        set { }
    }
}
