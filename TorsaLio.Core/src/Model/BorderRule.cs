// The edge of a border: its width and colour. `Width == 0` means "this edge is absent"; a hairline
// (any positive width) is still a line and is never treated as absence.
namespace TorsaLio.Model;

public readonly record struct BorderRule(double Width, Rgb Color)
{
    /// <summary>
    /// Zero width makes None invisible, so its colour never matters.
    /// </summary>
    public static readonly BorderRule None = new(0, Rgb.Black);

    /// <summary>Whether this edge actually draws anything. Gate every emitter on this rather than
    /// on a minimum width, so a hairline is not silently dropped.</summary>
    public bool IsVisible => Width > 0;
}
