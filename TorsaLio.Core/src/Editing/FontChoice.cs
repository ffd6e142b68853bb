using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.L10n;

namespace TorsaLio.Editing;

/// <summary>
/// Reads the effective character formatting of the selection and turns the font dialog's choices
/// into a run formatting change.
///
/// The rule is <b>unchanged means unchanged</b>. Reading the selection produces a
/// <see cref="State"/>: the shared font name, size, and style flags of what is selected. The
/// dialog shows it. What the user then agrees to is compared with what was shown, and <b>only the
/// fields that were changed are written</b>.
/// </summary>
public static class FontChoice
{
    /// <summary>What a <see cref="FontChoice.State.Underline"/> of this means: no underline.</summary>
    public const string NoUnderline = "none";

    /// <summary>
    /// The agreed-on character formatting of the current selection, one field per row of the
    /// Font dialog.
    ///
    /// A field is <c>null</c> exactly where its selection runs disagree.
    /// </summary>
    /// <param name="Underline"><c>null</c> means leave the underline alone.</param>
    /// <param name="Vertical">Superscript, subscript, or neither.</param>
    /// <param name="Color">The run colour, 6 hex digits; <c>null</c> means leave the colour alone.</param>
    /// <param name="First">The effective run formatting at the selection.</param>
    public sealed record State(string FontFamily, double? FontSize, bool? Bold, bool? Italic, string Underline, string UnderlineColor, bool? Strike, bool? DoubleStrike, bool? AllCaps, bool? SmallCaps, VerticalPosition? Vertical, string Color, ResolvedRunFormat First);

    /// <summary>Reads the state the Font dialog needs, from the selection.</summary>
    public static State Read(Editor ed)
    {
        StyleSheet styles = ed.Document.Styles;
        var spans = new List<(RunFormat Final, RunFormat Own)>();
        Selection sel = ed.Selection;
        if (!sel.IsEmpty)
        {
            DocPosition a = sel.Start, b = sel.End;
            // The paragraph count bounds the loop even if the selection's end paragraph lies past
            // it.
            for (int p = a.Paragraph; p <= b.Paragraph && p < ed.Paragraphs.Count; p++)
            {
                Paragraph para = ed.Paragraphs[p];
                int from = p == a.Paragraph ? a.Offset : 0;
                int to = p == b.Paragraph ? b.Offset : para.Length;
                RunFormat style = styles.ResolveRun(para.StyleId);
                int pos = 0;
                foreach (Run run in para.Runs)
                {
                    int next = pos + run.Length;
                    // Runs overlap the selection on a half-open basis. A run ending exactly at the
                    // start, or starting exactly at the end, is left out.
                    if (run.Kind == RunKind.Text && run.Length > 0 && next > from && pos < to)
                        spans.Add((style.MergedWith(run.Format), run.Format));
                    pos = next;
                }
            }
        }
        if (spans.Count == 0)
        {
            // An empty selection, or one with no text runs: the dialog shows the format at the
            // caret with the pending typing format overlaid.
            DocPosition d = sel.IsEmpty ? sel.Active : sel.Start;
            Paragraph p = ed.Paragraphs[d.Paragraph];
            RunFormat pending = p.FormatAt(sel.IsEmpty ? d.Offset : d.Offset + 1)
                .MergedWith(ed.PendingFormat);
            spans.Add((styles.ResolveRun(p.StyleId).MergedWith(pending), pending));
        }
        // Colour is read from each run's own formatting, not merged with the paragraph style. A
        // run with no colour of its own maps to empty, which the dialog shows as Automatic.
        var resolved = spans.Select(x => x.Final.Resolve()).ToList();

        return new State(Same(resolved.Select(r => r.FontFamily), StringComparer.OrdinalIgnoreCase),
            Same(resolved.Select(r => (double?)Math.Round(r.FontSize, 2))),
            Same(resolved.Select(r => (bool?)r.Bold)),
            Same(resolved.Select(r => (bool?)r.Italic)),
            Same(resolved.Select(r => r.Underline ? r.UnderlineStyle : NoUnderline)),
            Same(resolved.Select(r => r.UnderlineColor?.ToHex() ?? "")),
            Same(resolved.Select(r => (bool?)r.Strike)),
            Same(resolved.Select(r => (bool?)r.DoubleStrike)),
            Same(resolved.Select(r => (bool?)r.AllCaps)),
            Same(resolved.Select(r => (bool?)r.SmallCaps)),
            Same(resolved.Select(r => (VerticalPosition?)r.Vertical)),
            Same(spans.Select(x => x.Own.Color?.ToHex() ?? "")),
            ed.EffectiveRunFormat());
    }

    /// <summary>
    /// The single value the spans share, or null where they disagree.
    /// </summary>
    private static T? Same<T>(IEnumerable<T> values, IEqualityComparer<T>? cmp = null) where T : class
    {
        cmp ??= EqualityComparer<T>.Default;
        T? first = null;
        bool seen = false;
        foreach (T v in values)
        {
            // An empty sequence yields null, and so does any null value after the first, so null
            // always reads as mixed.
            if (!seen) { first = v; seen = true; }
            else if (v is null || first is null || !cmp.Equals(first, v)) return null;
        }
        return first;
    }

    /// <summary>See the reference-type overload; this is the same for value types.</summary>
    private static T? Same<T>(IEnumerable<T?> values) where T : struct
    {
        T? first = null;
        bool seen = false;
        foreach (T? v in values)
        {
            if (!seen) { first = v; seen = true; }
            else if (!Nullable.Equals(first, v)) return null;
        }
        return first;
    }

    /// <summary>A colour in the six-hex-digit form <see cref="Rgb.FromHex"/> takes, fit to compare.</summary>
    // One reading of a hex entry for every comparison and storage below.
    public static string Hex(string text) => (text ?? "").Trim().TrimStart('#').ToUpperInvariant();

    /// <summary>
    /// The formatting to change the selection's runs to, derived from the state the dialog was
    /// <b>shown</b> and the state the user said was right.
    /// </summary>
    public static RunFormat Overlay(State shown, State chosen)
    {
        var diff = new RunFormat();

        string family = chosen.FontFamily;
        // A blank family leaves the font alone. Case-only differences are not a change.
        if (!string.IsNullOrEmpty(family)
            && !string.Equals(family, shown.FontFamily, StringComparison.OrdinalIgnoreCase))
            diff.FontFamily = family;

        // The 0.001 tolerance keeps rounding from counting as a change. When the shown size was
        // mixed, any chosen size is written.
        if (chosen.FontSize is double size
            && !(shown.FontSize is { } before && Math.Abs(size - before) <= 0.001))
            diff.FontSize = size;

        // Comparing with a null shown value is always unequal, so a choice made on a mixed field
        // is always written.
        if (chosen.Bold is { } bold && bold != shown.Bold) diff.Bold = bold;
        if (chosen.Italic is { } italic && italic != shown.Italic) diff.Italic = italic;

        // An empty underline entry is treated like null and changes nothing.
        if (chosen.Underline is { Length: > 0 } under && under != shown.Underline)
        {
            if (under == NoUnderline) diff.Underline = false;
            else
            {
                diff.Underline = true;
                diff.UnderlineStyle = under;
            }
        }

        // When the shown colour was mixed, any entry counts as a change, including empty, which
        // clears the colour.
        if (chosen.UnderlineColor is { } ucol && Hex(ucol) != (shown.UnderlineColor is null ? null : Hex(shown.UnderlineColor)))
        {
            // Empty is the dialog's Automatic.
            if (Hex(ucol).Length == 0) diff.NoUnderlineColor = true;
            else diff.UnderlineColor = Rgb.FromHex(Hex(ucol));
        }

        if (chosen.Strike is { } strike && strike != shown.Strike) diff.Strike = strike;
        if (chosen.DoubleStrike is { } dstrike && dstrike != shown.DoubleStrike) diff.DoubleStrike = dstrike;
        if (chosen.AllCaps is { } ac && ac != shown.AllCaps) diff.AllCaps = ac;
        if (chosen.SmallCaps is { } sc && sc != shown.SmallCaps) diff.SmallCaps = sc;

        if (chosen.Vertical is { } vp && vp != shown.Vertical) diff.Vertical = vp;

        if (chosen.Color is { } col && Hex(col) != (shown.Color is null ? null : Hex(shown.Color)))
        {
            // Any colour change also turns off a gradient.
            diff.NoGradient = true;
            // Empty is the dialog's Automatic.
            if (Hex(col).Length == 0) diff.AutomaticColor = true;
            else diff.Color = Rgb.FromHex(Hex(col));
        }

        return diff;
    }

    /// <summary>
    /// What the dialog's state leaves wrong, or null when it is usable: a changed colour entry
    /// that is not six hex digits.
    /// </summary>
    public static string? Problem(State shown, State chosen)
    {
        // Only changed, non-empty entries are checked, so an unchanged value is never reported.
        // The text colour is checked first, and only the first problem is returned.
        if (chosen.Color is { } col && Hex(col).Length > 0
            && Hex(col) != (shown.Color is null ? null : Hex(shown.Color))
            && !Rgb.IsHex(col))
            return L.T("“{0}” is not a colour. Type six hex digits, like 1F3A5C.", col.Trim());
        if (chosen.UnderlineColor is { } ucol && Hex(ucol).Length > 0
            && Hex(ucol) != (shown.UnderlineColor is null ? null : Hex(shown.UnderlineColor))
            && !Rgb.IsHex(ucol))
            return L.T("“{0}” is not a colour. Type six hex digits, like 1F3A5C.", ucol.Trim());
        return null;
    }

    /// <summary>
    /// Applies the agreed-on state to the selection. <b>An empty overlay changes nothing and is
    /// not applied.</b> Returns whether anything was changed.
    /// </summary>
    public static bool Apply(Editor ed, State shown, State chosen)
    {
        RunFormat diff = Overlay(shown, chosen);
        // A diff with no fields set means nothing was changed, so no formatting change is applied.
        if (diff.IsEmpty) return false;
        ed.ApplyRunFormat(diff);
        return true;
    }
}
