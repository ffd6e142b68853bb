using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>
/// One underline stroke, running from X0 to X1, with the style, colour, declared size and vertical
/// position of the run that made it, and whether it is drawn double.
/// </summary>
public sealed record UnderlineStroke(double X0, double X1, string Style, Rgb Colour, double DeclaredSize,
    VerticalPosition Vertical, bool Double);

/// <summary>
/// The strokes underlined runs make, with their weight and the shape of a wavy line.
/// </summary>
public static class UnderlineGeometry
{
    /// <summary>
    /// The underline strokes for spans from..to. Neighbouring underlined runs of the same look join into
    /// one stroke where the earlier run ends in a space (never for the "words" style); an underlined tab
    /// between two such runs keeps the stroke open without lengthening it.
    /// </summary>
    public static List<UnderlineStroke> Strokes(IReadOnlyList<PositionedSpan> spans, int from, int to)
    {
        var strokes = new List<UnderlineStroke>();
        UnderlineStroke? open = null;
        var keepsGoing = false;
        for (var i = from; i < to && i < spans.Count; i++)
        {
            var span = spans[i];
            var format = span.Format;
            // A run counts only if it has width and some non-space text. A run of spaces alone
            // closes any open stroke.
            var underlines = span.Kind == RunKind.Text && format.Underline && span.Width > 0
                && span.Text.Trim().Length > 0;
            // The tab leaves the stroke open and leaves keepsGoing as it was. So the run after the
            // tab can still join if the run before the tab ended in a space.
            var tabLead = span.Kind == RunKind.Tab && format.Underline && open != null && Same(open, format);
            if (!underlines)
            {
                if (!tabLead)
                {
                    if (open != null) strokes.Add(open);
                    open = null;
                }
                continue;
            }

            // Colour precedence: underline colour, then the first gradient stop, then the text
            // colour. Same uses this order too, so keep the two in step.
            var colour = format.UnderlineColor ?? format.Gradient?.First ?? format.Color;
            var x0 = span.X;
            var x1 = span.X + span.Width;
            // A run joins only if it starts at or after the stroke's end, with 0.01 of slack. A
            // run that starts further left, such as one on a new line, starts a new stroke.
            if (open != null && keepsGoing && Same(open, format) && format.UnderlineStyle != "words"
                && x0 >= open.X1 - 0.01)
            {
                open = open with { X1 = x1 };
            }
            else
            {
                if (open != null) strokes.Add(open);
                open = new UnderlineStroke(x0, x1, format.UnderlineStyle, colour,
                    format.DeclaredSize, format.Vertical, UnderlineStyles.IsDouble(format.UnderlineStyle));
            }
            // A run that ends in a space lets the next matching run carry the same stroke on.
            keepsGoing = span.Text.Length > 0 && char.IsWhiteSpace(span.Text[^1]);
        }
        // The last stroke is still open after the loop and is added here.
        if (open != null) strokes.Add(open);
        return strokes;
    }

    /// <summary>
    /// Declared sizes within 0.01 of each other count as the same look.
    /// </summary>
    private static bool Same(UnderlineStroke s, ResolvedRunFormat f) =>
        s.Style == f.UnderlineStyle && s.Colour.Equals(f.UnderlineColor ?? f.Gradient?.First ?? f.Color)
        && Math.Abs(s.DeclaredSize - f.DeclaredSize) < 0.01 && s.Vertical == f.Vertical;

    /// <summary>A stroke's weight, never thinner than the given floor.</summary>
    public static double Weight(UnderlineStroke s, double floor) =>
        Math.Max(floor, s.DeclaredSize * (s.Vertical == VerticalPosition.Normal ? 1.0 : 0.65) * 0.05)
        * (s.Style == "thick" ? 2 : 1);

    /// <summary>
    /// The points a wavy line runs through, left to right from x0, with its wave amplitude `t`: one point
    /// every two amplitudes, alternating between y - t and y + t, starting with y - t.
    /// </summary>
    public static List<(double X, double Y)> WavePoints(double x0, double x1, double y, double t)
    {
        var points = new List<(double X, double Y)>();
        // Points fall half a period apart, every 2t. For example, x0=0, x1=5, t=1 gives points at
        // 0, 2 and 4, then stops because 6 is past 5.01.
        var period = 4 * t;
        var n = 0;
        var i = x0;
        // A point landing up to 0.01 past x1 is kept, clamped to x1.
        while (i <= x1 + 0.01)
        {
            points.Add((Math.Min(i, x1), y + (n % 2 == 0 ? -t : t)));
            i += period / 2;
            n++;
        }
        return points;
    }
}
