namespace TorsaLio.Layout;

public delegate (double, double) LineWidthProvider(int lineIndex, FormattedLine previous);

/// <summary>
/// FirstLine is zero, so it is the default RulerDrag.
/// </summary>
public enum RulerDrag
{
    FirstLine,
    Hanging,
    Both,
    Right,
}

public enum RulerMarkKind
{
    LeftTab,
    CenterTab,
    RightTab,
    DecimalTab,
    BarTab,
    DefaultTab,
    FirstLineIndent,
    HangingIndent,
    RightIndent,
}
