using TorsaLio.Model;

namespace TorsaLio.Editing;

public static class BorderChoice
{
    // A rule is visible only with a width; a new one sits one point from the
    // text, or it would show with no gap at all.
    public const double NewRuleSpace = 1;

    public static State Read(Editor ed)
    {
        var sel = ed.Selection;
        var a = Math.Clamp(sel.Start.Paragraph, 0, ed.Paragraphs.Count - 1);
        // Clamping from a upward keeps the range from ever running backwards.
        var b = Math.Clamp(sel.End.Paragraph, a, ed.Paragraphs.Count - 1);

        var table = ed.Cell is { } cell
            && ed.Document.LocateCell(cell) is var (t, _, _, _) ? t : null;
        var resolved = new List<ResolvedParagraphFormat>();
        for (var i = a; i <= b; i++)
            resolved.Add(ed.Document.ResolvedParagraphFormat(
                ed.Paragraphs[i], table).Resolve());

        // The space is taken from the first side with a positive width, in the order top, bottom,
        // left, right. A paragraph with no visible border gives none, so it cannot make the space
        // read as mixed.
        static double? SpaceOf(ResolvedParagraphFormat r) =>
            r.TopBorderWidth > 0    ? r.TopBorderSpace
          : r.BottomBorderWidth > 0 ? r.BottomBorderSpace
          : r.LeftBorderWidth > 0   ? r.LeftBorderSpace
          : r.RightBorderWidth > 0  ? r.RightBorderSpace
          : null;

        // With no bordered paragraph, the field offers NewRuleSpace for a rule yet to be drawn.
        var spaces = resolved.Select(SpaceOf).Where(s => s != null)
            .Select(s => (double?)Math.Round(s!.Value, 2)).ToList();

        // Widths round to hundredths so that float noise doesn't read as mixed. Shading compares
        // hex without regard to case, with "" for none.
        return new State(
            Same(resolved.Select(r => (double?)Math.Round(r.TopBorderWidth, 2))),
            Same(resolved.Select(r => (double?)Math.Round(r.BottomBorderWidth, 2))),
            Same(resolved.Select(r => (double?)Math.Round(r.LeftBorderWidth, 2))),
            Same(resolved.Select(r => (double?)Math.Round(r.RightBorderWidth, 2))),
            spaces.Count == 0 ? NewRuleSpace : Same(spaces),
            resolved.Select(r => r.Shading?.ToHex() ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? resolved[0].Shading?.ToHex() ?? "" : null);
    }

    static double? Same(IEnumerable<double?> values)
    {
        double? first = null;
        var any = false;
        foreach (var v in values)
        {
            if (!any) { first = v; any = true; continue; }
            // Two nulls count as equal, and an empty sequence gives null.
            if (!Equals(first, v)) return null;
        }
        return first;
    }

    /// <summary>
    /// What the inspector shows, as the field texts it shows them in.
    /// </summary>
    public static Texts TextsOf(State s)
    {
        string P(double? v) => v is { } p ? Length.Format(p, LengthUnit.Points) : "";
        return new Texts(P(s.Top), P(s.Bottom), P(s.Left), P(s.Right),
            P(s.Space), s.Shading ?? "");
    }

    /// <summary>
    /// What the fields say now, against what they held when this editing
    /// began. A field left as it was leaves its control as it is — so a
    /// control with several values behind it is not collapsed to one by a
    /// panel that never touched that value.
    /// </summary>
    public static State ReadTexts(State shown, Texts opened, Texts now,
        ICollection<string> unreadable)
    {
        double? Box(string was, string text, double? shownValue)
        {
            // An untouched field keeps the shown value, null included, so a mixed control stays
            // mixed.
            if (text == was) return shownValue;
            if (Length.Parse(text, LengthUnit.Points) is { } p) return p;
            // Unparseable text goes back to the caller, and the control keeps its shown value.
            unreadable.Add(text.Trim());
            return shownValue;
        }
        return new State(
            Box(opened.Top, now.Top, shown.Top),
            Box(opened.Bottom, now.Bottom, shown.Bottom),
            Box(opened.Left, now.Left, shown.Left),
            Box(opened.Right, now.Right, shown.Right),
            Box(opened.Space, now.Space, shown.Space),
            now.Shading == opened.Shading ? shown.Shading
                : now.Shading.Trim().TrimStart('#').ToUpperInvariant());
    }

    public static Result Overlay(State shown, State chosen)
    {
        var o = new ParagraphFormat();
        var spaceChanged = Changed(chosen.Space, shown.Space);
        var space = Math.Max(0,
            chosen.Space ?? shown.Space ?? NewRuleSpace);

        void Rule(double? c, double? s,
                  Action<double> setWidth, Action<double> setSpace)
        {
            var w = Changed(c, s);
            // Shown top 0 with space 1, and chosen top 0.5, sets width 0.5 and space 1, because
            // the rule is drawn where none was.
            if (w) setWidth(Math.Max(0, c!.Value));
            var now = w ? Math.Max(0, c!.Value) : c;
            // A mixed width (null) counts as visible, since some selected paragraphs may carry
            // that border and should take a changed space.
            var visible = now is not { } v || v > 0;
            // A visible border takes a changed space; one drawn where none
            // was takes the space even when the space was left alone.
            if (visible && spaceChanged || (w && now > 0 && (s is not { } sp || sp <= 0)))
                setSpace(space);
        }

        Rule(chosen.Top, shown.Top,
            v => o.TopBorderWidth = v, v => o.TopBorderSpace = v);
        Rule(chosen.Bottom, shown.Bottom,
            v => o.BottomBorderWidth = v, v => o.BottomBorderSpace = v);
        Rule(chosen.Left, shown.Left,
            v => o.LeftBorderWidth = v, v => o.LeftBorderSpace = v);
        Rule(chosen.Right, shown.Right,
            v => o.RightBorderWidth = v, v => o.RightBorderSpace = v);

        var clear = false;
        if (chosen.Shading is { } sc
            && !string.Equals(sc, shown.Shading, StringComparison.OrdinalIgnoreCase))
        {
            // An emptied shading field clears the fill, and a null choice leaves shading alone.
            if (sc.Length == 0) clear = true;
            else o.Shading = Rgb.FromHex(sc);
        }
        return new Result(o, clear);
    }

    // Equal within a hundredth of a point is equal.
    internal static bool Changed(double? c, double? s)
    {
        // A mixed shown value makes any chosen value a change, and a null choice is never one. 0.5
        // against 0.505 is no change.
        return c is { } a && s is { } b
            ? Math.Abs(a - b) > 0.01 : c is not null;
    }

    public static bool IsEmpty(Result r) =>
        !r.ClearShading && r.Overlay.Shading is null
        && r.Overlay.TopBorderWidth is null && r.Overlay.BottomBorderWidth is null
        && r.Overlay.LeftBorderWidth is null && r.Overlay.RightBorderWidth is null
        && r.Overlay.TopBorderSpace is null && r.Overlay.BottomBorderSpace is null
        && r.Overlay.LeftBorderSpace is null && r.Overlay.RightBorderSpace is null;

    /// <returns>whether one change was made</returns>
    public static bool Apply(Editor ed, State shown, State chosen)
    {
        var r = Overlay(shown, chosen);
        // A panel nobody changed makes no call on the editor.
        if (IsEmpty(r)) return false;
        ed.ApplyParagraphFormat(r.Overlay, r.ClearShading);
        return true;
    }

    public sealed record State(
        double? Top, double? Bottom, double? Left, double? Right, double? Space,
        string? Shading);

    /// <summary>
    /// How the inspector's fields read — widths and space in points, shading
    /// as hex digits, a field empty where the selection holds several values.
    /// </summary>
    public sealed record Texts(string Top, string Bottom, string Left,
        string Right, string Space, string Shading);

    public sealed record Result(ParagraphFormat Overlay, bool ClearShading);
}
