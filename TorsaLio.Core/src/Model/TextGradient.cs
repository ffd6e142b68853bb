using TorsaLio.Layout;

namespace TorsaLio.Model;

/// <summary>A gradient for painting text — a straight line through the text's box, the colours
/// along it, and the angle of the line.</summary>
public sealed class TextGradient : IEquatable<TextGradient>
{
    public IReadOnlyList<TextGradientStop> Stops { get; }
    /// <summary>degrees, clockwise from left-to-right</summary>
    public double Angle { get; }

    public TextGradient(IEnumerable<TextGradientStop> stops, double angle)
    {
        // Sorting here makes First and Last the lowest and highest positions, and equal positions
        // keep their given order.
        Stops = stops.OrderBy(s => s.Position).ToArray();
        if (Stops.Count < 2) throw new ArgumentException("A gradient needs two stops or more.", nameof(stops));
        // Angles are brought into [0, 360) because % keeps the sign: -90 becomes 270, and 450
        // becomes 90.
        Angle = ((angle % 360) + 360) % 360;
    }

    public static TextGradient TwoColour(Rgb from, Rgb to, double angle) =>
        new([new(0, from), new(1, to)], angle);

    /// <summary>The colour at the first stop.</summary>
    public Rgb First => Stops[0].Colour;
    /// <summary>The colour at the last stop.</summary>
    public Rgb Last => Stops[^1].Colour;

    /// <summary>The two ends of the gradient's line across a box whose centre is <c>(left + width/2,
    /// top + height/2)</c>, extended so the line always covers the box's corners — the endpoints a
    /// renderer hands its gradient paint.</summary>
    public (double X0, double Y0, double X1, double Y1) Axis(double left, double top, double width, double height)
    {
        var r = Angle * Math.PI / 180;
        double dx = Math.Cos(r), dy = Math.Sin(r);
        // This is the box's extent along the line, so lines at right angles through the ends touch
        // opposite corners. A 100 by 20 box gives 100 at 0 degrees, 20 at 90 and about 85 at 45.
        double length = Math.Abs(width * dx) + Math.Abs(height * dy);
        double cx = left + width / 2, cy = top + height / 2;
        return (cx - dx * length / 2, cy - dy * length / 2, cx + dx * length / 2, cy + dy * length / 2);
    }

    /// <summary>
    /// The run this one continues — the consecutive run in <paramref name="spans"/> carrying an
    /// equal gradient — as an index range <c>[from, to]</c> (<paramref name="at"/> itself when it
    /// stands alone). Painting runs as separate strokes gives each its own box, a gradient that
    /// restarts at every styled span, so the two are painted together instead.
    /// </summary>
    public static (int From, int To) Group(IReadOnlyList<PositionedSpan> spans, int at)
    {
        // The span at at must carry a gradient.
        var g = spans[at].Format.Gradient!;
        // The group grows both ways and stops at a span with a negative Start or an unequal
        // gradient.
        int from = at, to = at;
        while (from > 0 && spans[from - 1].Start >= 0 && Equals(spans[from - 1].Format.Gradient, g)) from--;
        while (to + 1 < spans.Count && spans[to + 1].Start >= 0 && Equals(spans[to + 1].Format.Gradient, g)) to++;
        return (from, to);
    }

    public bool Equals(TextGradient? o) => o != null &&
        Math.Abs(Angle - o.Angle) < 0.01 &&
        Stops.Count == o.Stops.Count && Stops.Zip(o.Stops).All(z => z.First == z.Second);
    public override bool Equals(object? obj) => Equals(obj as TextGradient);
    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(Math.Round(Angle, 1));
        foreach (var s in Stops) h.Add(s);
        return h.ToHashCode();
    }
    public override string ToString() => $"{Angle:0}deg " +
        string.Join(" ", Stops.Select(s => $"{s.Position:0.##}:{s.Colour.ToHex()}"));
}

public readonly record struct TextGradientStop(double Position, Rgb Colour);
