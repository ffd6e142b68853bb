/*
 * A per-line width callback delegate and the kinds of ruler indent drag.
 */
namespace TorsaLio.Layout;

public delegate (double, double) LineWidthProvider(int lineIndex, FormattedLine previous);

public enum RulerDrag
{
    FirstLine,
    Hanging,
    Both,
    Right,
}
