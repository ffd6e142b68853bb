#nullable enable
namespace TorsaLio.Model;

using TorsaLio.L10n;

/// <summary>A value and the text shown for it in a choice box, in the setting's own
/// vocabulary, so a screen reader can say what the box is set to.
/// <para/>The text is given in English and translated where it is used, by its context.</summary>
public sealed record Choice<T>(T Value, string Context, string English) where T : struct, Enum
{
    /// <summary>Shown in the box and read aloud.</summary>
    public string Label => Context.Length > 0 ? L.C(Context, English) : L.T(English);
}

/// <summary>The ready-made lists of choices, and the small amount of work they share.</summary>
public static class Choices
{
    /// <summary>The list of texts to put in a box.</summary>
    public static List<string> Labels<T>(IReadOnlyList<Choice<T>> list) where T : struct, Enum
        => list.Select(c => c.Label).ToList();

    /// <summary>The listed position chosen, or -1 when it is none of them.</summary>
    public static int IndexOf<T>(IReadOnlyList<Choice<T>> list, T? value) where T : struct, Enum
    {
        if (value is null) return -1;
        for (int i = 0; i < list.Count; i++)
            if (EqualityComparer<T>.Default.Equals(list[i].Value, value.Value)) return i;
        return -1;
    }

    /// <summary>The value at a position, or null when the position is beyond the list.</summary>
    public static T? At<T>(IReadOnlyList<Choice<T>> list, int index) where T : struct, Enum
        => index >= 0 && index < list.Count ? list[index].Value : null;

    /// <summary>How a value reads, for the few places outside a box that have to say it.</summary>
    public static string Say<T>(IReadOnlyList<Choice<T>> list, T value) where T : struct, Enum
    {
        foreach (var c in list)
            if (EqualityComparer<T>.Default.Equals(c.Value, value)) return c.Label;
        return value.ToString();
    }

    public static readonly IReadOnlyList<Choice<VerticalPosition>> Positions =
    [
        new(VerticalPosition.Normal, "position", L.NC("position", "Normal")),
        new(VerticalPosition.Superscript, "position", L.NC("position", "Superscript")),
        new(VerticalPosition.Subscript, "position", L.NC("position", "Subscript")),
    ];

    public static readonly IReadOnlyList<Choice<SectionStart>> SectionStarts =
    [
        new(SectionStart.NewPage, "section start", L.NC("section start", "New page")),
        new(SectionStart.OddPage, "section start", L.NC("section start", "Odd page")),
        new(SectionStart.EvenPage, "section start", L.NC("section start", "Even page")),
        new(SectionStart.Continuous, "section start", L.NC("section start", "Continuous")),
    ];

    public static readonly IReadOnlyList<Choice<NumberFormat>> NumberFormats =
    [
        new(NumberFormat.Decimal, "", "1, 2, 3"), new(NumberFormat.DecimalZero, "", "01, 02, 03"),
        new(NumberFormat.UpperLetter, "", "A, B, C"), new(NumberFormat.LowerLetter, "", "a, b, c"),
        new(NumberFormat.UpperRoman, "", "I, II, III"), new(NumberFormat.LowerRoman, "", "i, ii, iii"),
        new(NumberFormat.Ordinal, "", L.N("1st, 2nd, 3rd")), new(NumberFormat.CardinalText, "", L.N("One, Two, Three")),
        new(NumberFormat.OrdinalText, "", L.N("First, Second, Third")), new(NumberFormat.None, "", L.N("no number")),
    ];

    public static readonly IReadOnlyList<Choice<VerticalAlignment>> VerticalAlignments =
    [
        new(VerticalAlignment.Top, "vertical alignment", L.NC("vertical alignment", "Top")),
        new(VerticalAlignment.Center, "vertical alignment", L.NC("vertical alignment", "Centre")),
        new(VerticalAlignment.Bottom, "vertical alignment", L.NC("vertical alignment", "Bottom")),
    ];

    public static readonly IReadOnlyList<Choice<TabKind>> TabKinds =
    [
        new(TabKind.Left, "tab", L.NC("tab", "Left")),
        new(TabKind.Center, "tab", L.NC("tab", "Centre")),
        new(TabKind.Right, "tab", L.NC("tab", "Right")),
        new(TabKind.Decimal, "tab", L.NC("tab", "Decimal")),
        new(TabKind.Bar, "tab", L.NC("tab", "Bar")),
    ];

    public static readonly IReadOnlyList<Choice<TabLeader>> TabLeaders =
    [
        new(TabLeader.None, "leader", L.NC("leader", "No leader")), new(TabLeader.Dot, "leader", L.NC("leader", "Dots ......")),
        new(TabLeader.Hyphen, "leader", L.NC("leader", "Hyphens ------")), new(TabLeader.Underscore, "leader", L.NC("leader", "Underscore ____")),
        new(TabLeader.MiddleDot, "leader", L.NC("leader", "Middle dots")), new(TabLeader.Heavy, "leader", L.NC("leader", "Heavy line")),
    ];
}
