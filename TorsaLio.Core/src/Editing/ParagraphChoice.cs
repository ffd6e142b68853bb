using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// A paragraph-format form read into editable text, and applied back as an overlay. A
/// line-spacing FACTOR reads WITHOUT its unit (a number, multiple selections included where they
/// agree); a value that will not read keeps the value already shown and is reported.
/// A read form is an overlay: only what is chosen is applied, and picking nothing does nothing
/// at all. When the rule changes, the spacing value is written with the rule beside it in one
/// command.
/// </summary>
public static class ParagraphChoice
{
    /// <summary>
    /// The length offered against a rule that has no number of its own — twelve points, the
    /// figure a newly chosen length rule is filled with.
    /// </summary>
    public const double LengthRuleDefault = 12.0;

    /// <summary>
    /// Whether a line-spacing rule is a FACTOR — handled WITHOUT a unit. Only <c>w:line</c>'s
    /// value under <see cref="LineSpacingRule.Multiple"/> is a multiple; <c>Exact</c> and
    /// <c>AtLeast</c> are points whatever the unit control offers.
    /// </summary>
    public static bool IsFactor(LineSpacingRule r) => r == LineSpacingRule.Multiple;

    public static State Read(Editor ed)
    {
        var sel = ed.Selection;
        // The end is clamped no lower than the start, so a selection whose end lies before its
        // start reads only the start paragraph. Every read covers at least one paragraph.
        int from = Math.Clamp(sel.Start.Paragraph, 0, ed.Paragraphs.Count - 1);
        int to = Math.Clamp(sel.End.Paragraph, from, ed.Paragraphs.Count - 1);
        var rs = new List<ResolvedParagraphFormat>();
        for (int i = from; i <= to; i++) rs.Add(ed.Document.ResolvedParagraphFormat(ed.Paragraphs[i]).Resolve());
        // Lengths are rounded to two places and line spacing to three before comparing. Float
        // noise such as 12.0000001 against 12 then still agrees, and the box is not left blank.
        return new State(
            Same(rs.Select(r => (Alignment?)r.Alignment)),
            Same(rs.Select(r => (double?)Math.Round(r.LeftIndent, 2))),
            Same(rs.Select(r => (double?)Math.Round(r.RightIndent, 2))),
            Same(rs.Select(r => (double?)Math.Round(r.FirstLineIndent, 2))),
            Same(rs.Select(r => (double?)Math.Round(r.SpaceBefore, 2))),
            Same(rs.Select(r => (double?)Math.Round(r.SpaceAfter, 2))),
            Same(rs.Select(r => (LineSpacingRule?)r.LineSpacingRule)),
            Same(rs.Select(r => (double?)Math.Round(r.LineSpacing, 3))),
            Same(rs.Select(r => (bool?)r.PageBreakBefore)),
            Same(rs.Select(r => (bool?)r.KeepWithNext)),
            Same(rs.Select(r => (bool?)r.KeepLinesTogether)),
            Same(rs.Select(r => (bool?)r.WidowControl)),
            Same(rs.Select(r => (bool?)r.SuppressHyphenation)),
            Same(rs.Select(r => (bool?)r.ContextualSpacing)));
    }

    /// <summary>
    /// Gives the one value shared by all, or null when any two differ. An empty sequence also gives
    /// null.
    /// </summary>
    private static T? Same<T>(IEnumerable<T?> values) where T : struct
    {
        T? first = null;
        bool any = false;
        foreach (var v in values)
        {
            // The first value is kept even when it is null. Nullable.Equals counts two nulls as
            // equal, and null against a value as different.
            if (!any) { first = v; any = true; }
            else if (!Nullable.Equals(first, v)) return null;
        }
        return first;
    }

    /// <summary>
    /// What a spacing value reads as: a FACTOR BARE under <see cref="LineSpacingRule.Multiple"/>,
    /// in the interface's culture; the length behind any other rule is a length and keeps its
    /// unit, in points.
    /// </summary>
    public static string SpacingText(double value, LineSpacingRule rule) => IsFactor(rule)
        ? value.ToString("0.##", L.Culture)
        : Length.Format(value, LengthUnit.Points);

    /// <summary>
    /// What the six text boxes read as: indents IN THE UNIT ASKED FOR, space before and after in
    /// points. A value without an agreed reading reads EMPTY, and so does a spacing value whose
    /// rule has no agreed reading.
    /// </summary>
    public static Texts TextsOf(State s, LengthUnit unit)
    {
        string Len(double? v) => v is { } x ? Length.Format(x, unit) : "";
        string LenPt(double? v) => v is { } x ? Length.Format(x, LengthUnit.Points) : "";
        string spacing = "";
        // Spacing shows only when the value and the rule both agree, because a number alone cannot
        // say whether it is a factor or points.
        if (s.LineSpacing is { } v && s.LineSpacingRule is { } r) spacing = SpacingText(v, r);
        return new(Len(s.LeftIndent), Len(s.RightIndent), Len(s.FirstLineIndent),
            LenPt(s.SpaceBefore), LenPt(s.SpaceAfter), spacing);
    }

    /// <summary>
    /// A factor as FIGURES, without a unit — "2", "2,00" and "2.00" all mean two; what will
    /// not read gives null.
    /// </summary>
    public static double? ParseFactor(string text)
    {
        // A null box reads as empty, which does not parse, and gives null.
        var t = (text ?? "").Trim();
        // One comma and no point: a German or French "2,5" is a number, not an unreadable one.
        if (t.Count(ch => ch == ',') == 1 && !t.Contains('.')) t = t.Replace(',', '.');
        // Invariant parsing without thousands separators makes "1,234.5" and "1,2,3" read as null
        // rather than as some other number.
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
        return v;
    }

    /// <summary>
    /// What the SPACING box becomes when the RULE chosen for it is changed: a rule change that
    /// stays among factors, or among lengths, keeps what is written. A change back to the rule
    /// that was shown brings back the words that were shown. Otherwise the box gets the offer the
    /// new rule is entitled to: 1 for a FACTOR, twelve points for a LENGTH.
    /// </summary>
    public static string SpacingTextOnRuleChange(LineSpacingRule? from, LineSpacingRule to,
        string current, State shown, Texts opened)
    {
        // A blank box, or a mixed rule (null), falls through rather than keeping nothing.
        if (from is { } f && IsFactor(f) == IsFactor(to) && current.Trim().Length > 0)
            return current;                    // same kind of value — keep what is written
        // The shown words come back only if the box opened with something in it.
        if (to == shown.LineSpacingRule && opened.LineSpacing.Length > 0) return opened.LineSpacing;
        // Multiple gets "1"; Exact or AtLeast gets twelve points.
        return IsFactor(to) ? SpacingText(1.0, to) : SpacingText(LengthRuleDefault, to);
    }

    /// <summary>
    /// The CHOICE as an OVERLAY: only the values chosen that read a DIFFERENT thing than shown
    /// are applied — every other property is left EXACTLY as the paragraphs have it. Picking
    /// nothing is NOT a choice of zeros, and an empty box applies nothing, so a mixed selection
    /// is never overstated. When the rule changes, spacing is applied WITH ITS RULE.
    /// </summary>
    public static ParagraphFormat Overlay(State shown, State chosen)
    {
        // Distinct VALUES, not distinct things spelled differently — a centimetre reads "2,54",
        // no double of which is exactly 2.54.
        static bool Differs(double? y, double? z, double tol) =>
            y is { } a && (z is not { } b || Math.Abs(a - b) > tol);
        var overlay = new ParagraphFormat();
        // A mixed alignment shows as null, so any chosen alignment differs from it and is applied.
        if (chosen.Alignment is { } align && align != shown.Alignment) overlay.Alignment = align;
        // The 0.01 tolerance matches the two-place rounding in Read. A null choice, which is an
        // empty box, never differs, and a mixed shown value (null) differs from any choice.
        if (Differs(chosen.LeftIndent, shown.LeftIndent, 0.01))
            overlay.LeftIndent = chosen.LeftIndent;
        if (Differs(chosen.RightIndent, shown.RightIndent, 0.01))
            overlay.RightIndent = chosen.RightIndent;
        if (Differs(chosen.FirstLineIndent, shown.FirstLineIndent, 0.01))
            overlay.FirstLineIndent = chosen.FirstLineIndent;
        if (Differs(chosen.SpaceBefore, shown.SpaceBefore, 0.01))
            overlay.SpaceBefore = chosen.SpaceBefore;
        if (Differs(chosen.SpaceAfter, shown.SpaceAfter, 0.01))
            overlay.SpaceAfter = chosen.SpaceAfter;
        // Only a rule that reads and differs from the shown one counts as changed. A blank rule
        // leaves the paragraphs' rules alone.
        bool ruleChanged = chosen.LineSpacingRule is { } cr && cr != shown.LineSpacingRule;
        if (ruleChanged) overlay.LineSpacingRule = chosen.LineSpacingRule;
        // A rule change writes the spacing even when the number is equal. For example, 12 under
        // Exact becomes 12 under AtLeast, so value and rule travel in one command. With a blank
        // spacing box the rule goes alone. The 0.001 tolerance matches the three-place rounding.
        if (chosen.LineSpacing is { } cls &&
            (ruleChanged || Differs(cls, shown.LineSpacing, 0.001)))
            overlay.LineSpacing = cls;
        if (chosen.PageBreakBefore is { } pb && pb != shown.PageBreakBefore)
            overlay.PageBreakBefore = pb;
        if (chosen.KeepWithNext is { } kn && kn != shown.KeepWithNext) overlay.KeepWithNext = kn;
        if (chosen.KeepLinesTogether is { } kl && kl != shown.KeepLinesTogether)
            overlay.KeepLinesTogether = kl;
        if (chosen.WidowControl is { } wc && wc != shown.WidowControl) overlay.WidowControl = wc;
        if (chosen.SuppressHyphenation is { } sh && sh != shown.SuppressHyphenation)
            overlay.SuppressHyphenation = sh;
        if (chosen.ContextualSpacing is { } cs && cs != shown.ContextualSpacing)
            overlay.ContextualSpacing = cs;
        return overlay;
    }

    /// <summary>
    /// Whether an overlay names NOTHING — no property at all. Applying one anyway would mark
    /// the document changed where nothing was changed.
    /// </summary>
    public static bool IsEmpty(ParagraphFormat o) =>
        o.Alignment is null && o.LeftIndent is null && o.RightIndent is null
        && o.FirstLineIndent is null && o.SpaceBefore is null && o.SpaceAfter is null
        && o.LineSpacingRule is null && o.LineSpacing is null
        && o.PageBreakBefore is null && o.KeepWithNext is null && o.KeepLinesTogether is null
        && o.WidowControl is null && o.SuppressHyphenation is null && o.ContextualSpacing is null;

    /// <summary>
    /// Overlays the chosen state onto the shown one and applies the result — unless it is NOTHING,
    /// in which case nothing is done at all. Returns whether the format was applied.
    /// </summary>
    public static bool Apply(Editor ed, State shown, State chosen)
    {
        var overlay = Overlay(shown, chosen);
        // An empty overlay is never applied, so the document is not marked changed.
        if (IsEmpty(overlay)) return false;
        ed.ApplyParagraphFormat(overlay, false);
        return true;
    }

    public static readonly LineSpacingRule[] Rules =
        { LineSpacingRule.Multiple, LineSpacingRule.Exact, LineSpacingRule.AtLeast };

    public static readonly Alignment[] Alignments =
        { Alignment.Left, Alignment.Center, Alignment.Right, Alignment.Justify };

    /// <summary>
    /// A null member means the selection disagrees there, or the box did not read. An overlay
    /// treats it as "leave alone".
    /// </summary>
    public sealed record State(Alignment? Alignment,
        double? LeftIndent, double? RightIndent, double? FirstLineIndent,
        double? SpaceBefore, double? SpaceAfter, LineSpacingRule? LineSpacingRule,
        double? LineSpacing, bool? PageBreakBefore, bool? KeepWithNext, bool? KeepLinesTogether,
        bool? WidowControl, bool? SuppressHyphenation, bool? ContextualSpacing);

    /// <summary>
    /// Space before and after parse in points whatever unit the indents use.
    /// </summary>
    internal static double? ParsePoints(string t) => Length.Parse(t, LengthUnit.Points);

    /// <summary>
    /// What the boxes say now, against what they held when the dialog opened: a box left as it
    /// was keeps the shown value (a mixed one stays mixed), an emptied box reads null (leave
    /// alone), and text that will not read goes to <paramref name="unreadable"/> and keeps the
    /// shown value. Indents read in <paramref name="unit"/>, space before and after in points,
    /// and the spacing as the <paramref name="rule"/> now chosen reads it.
    /// </summary>
    public static State ReadTexts(State shown, Texts opened, Texts now, LengthUnit unit,
        LineSpacingRule? rule, ICollection<string> unreadable)
    {
        double? Box(string? was, string text, double? shownValue, Func<string, double?> parse)
        {
            if (text == was) return shownValue;
            if (text.Trim().Length == 0) return null;
            if (parse(text) is { } v) return v;
            unreadable.Add(text.Trim());
            return shownValue;
        }
        double? Indent(string t) => Length.Parse(t, unit);
        // The spacing text is kept only under the rule it was shown with; under another rule
        // the same words may mean a factor or a length.
        double? spacing = null;
        if (rule is { } r)
        {
            bool sameRule = r == shown.LineSpacingRule;
            spacing = Box(sameRule ? opened.LineSpacing : null,
                now.LineSpacing, sameRule ? shown.LineSpacing : null,
                IsFactor(r) ? ParseFactor : ParsePoints);
        }
        return shown with
        {
            LeftIndent = Box(opened.LeftIndent, now.LeftIndent, shown.LeftIndent, Indent),
            RightIndent = Box(opened.RightIndent, now.RightIndent, shown.RightIndent, Indent),
            FirstLineIndent = Box(opened.FirstLineIndent, now.FirstLineIndent, shown.FirstLineIndent, Indent),
            SpaceBefore = Box(opened.SpaceBefore, now.SpaceBefore, shown.SpaceBefore, ParsePoints),
            SpaceAfter = Box(opened.SpaceAfter, now.SpaceAfter, shown.SpaceAfter, ParsePoints),
            LineSpacingRule = rule,
            LineSpacing = spacing,
        };
    }

    /// <summary>
    /// What the six text boxes read as: indents in the dialog's own unit, space before and after
    /// ALWAYS in points, and line spacing as <see cref="SpacingText"/> writes it.
    /// </summary>
    public sealed record Texts(string LeftIndent, string RightIndent, string FirstLineIndent,
        string SpaceBefore, string SpaceAfter, string LineSpacing);
}
