/*
 * Declares two nested data types for the paginator: a private record holding one laid-out cell's
 * lines and decorations, and a public struct of page-count values for fields.
 */
using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>
/// Arranges document content into print pages.
/// </summary>
public sealed partial class Paginator
{
    /// <summary>
    /// Each entry in Lines carries a formatted line with its own position, offsets, width, resolved
    /// format and geometry. The Rules, Sides, Boxes and Pictures lists default to null when a cell
    /// has none of them.
    /// </summary>
    private sealed record CellLayout(
        List<(Paragraph Para, FormattedLine Line, double Y, double Shift, double XOffset,
              double Width, ResolvedParagraphFormat Fmt, (double Dy, double Leading) Geo)> Lines,
        double Height,
        List<(double Y, double Thickness, Rgb Color, double ExtraWidth)>? Rules = null,
        List<(double X, double TopY, double BottomY, double Width, Rgb Color)>? Sides = null,
        List<(double X, double Y, double W, double H, double Width, Rgb Color, bool Solid)>? Boxes = null,
        List<(FloatingFrame Frame, Paragraph Para, double X, double Y, double W, double H)>? Pictures = null);

    /// <summary>Values non-date field kinds substitute on a laid-out page.</summary>
    public readonly record struct FieldValues(
        string Page, int NumPages, int SectionPages,
        IReadOnlyDictionary<FieldSpan, string>? Shown = null);
}
