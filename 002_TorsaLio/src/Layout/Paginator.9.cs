using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>
/// Arranges document content into print pages.
/// </summary>
public sealed partial class Paginator
{
    /// <summary>
    /// Laid-out content of one table cell: its lines with their placement and spacing, plus total
    /// height. The rule, side, box and picture lists default to null, so readers must null-check
    /// them.
    /// </summary>
    private sealed record CellLayout(
        List<(Paragraph Para, FormattedLine Line, double X, double PreSpace, double ContentEnd,
              double Advance, ResolvedParagraphFormat PF, (double Start, double End) Geo)> Lines,
        double Height,
        List<(double Y, double X2, Rgb Color, double Width)>? Rules = null,
        List<(double YTop, double YBot, double X, double W, Rgb Color)>? Sides = null,
        List<(double Y, double Y2, double X, double X2, double Border, Rgb Color, bool Corners)>? Boxes = null,
        List<(FloatingFrame Frame, Paragraph Anchor, double X, double Y, double W, double H)>? Pictures = null);

    /// <summary>Values non-date field kinds substitute on a laid-out page.</summary>
    public readonly record struct FieldValues(
        string Page, int NumPages, int SectionPages,
        IReadOnlyDictionary<FieldSpan, string>? Shown = null);
}
