namespace TorsaLio.Model;

/// <summary>
/// Direct character formatting. Every field is NULLABLE because OOXML run
/// properties are sparse: <c>null</c> means "inherit" — from a character style,
/// a paragraph's run defaults, or the document.
/// </summary>
public sealed class RunFormat
{
    // ---------------------------------------------------------------------
    // Values. null == inherit (see class summary).
    // ---------------------------------------------------------------------

    public string? FontFamily { get; set; }
    public string? EastAsianFont { get; set; }
    public double? FontSize { get; set; }          // points
    /// <summary>
    /// Null inherits, while false is an explicit off, so a false overlay switches off a true base.
    /// Resolve treats null and false alike as off.
    /// </summary>
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    /// <summary>
    /// Resolve falls back to "single" when null.
    /// </summary>
    public string? UnderlineStyle { get; set; }    // single, double, dotted, dash, wave ...
    public Rgb? UnderlineColor { get; set; }
    public bool? Strike { get; set; }              // single strikethrough
    public bool? DoubleStrike { get; set; }
    public bool? Hidden { get; set; }
    public bool? SmallCaps { get; set; }
    public bool? AllCaps { get; set; }
    /// <summary>
    /// Resolve falls back to Rgb.Black. In merges, an overlay's AutomaticColor removes an inherited
    /// value.
    /// </summary>
    public Rgb? Color { get; set; }
    public Rgb? Highlight { get; set; }
    public VerticalPosition? Vertical { get; set; }
    public string? Hyperlink { get; set; }
    /// <summary>
    /// Resolve turns kerning on only when this is above zero and the effective size reaches it. A
    /// threshold of 14 with size 12 gives off; with size 16 it gives on.
    /// </summary>
    public double? Kerning { get; set; }           // pair-kerning threshold, pt
    /// <summary>
    /// Resolves to 0 when null.
    /// </summary>
    public double? Position { get; set; }          // vertical raise/lower, pt
    /// <summary>
    /// Resolve falls back to "none" when null.
    /// </summary>
    public string? Ligatures { get; set; }         // none, standard, contextual...
    public string? Language { get; set; }
    public bool? NoProof { get; set; }
    public string? CharStyle { get; set; }         // character style reference

    /// <summary>
    /// Return this format with every property equal to <paramref name="look"/>'s
    /// set to null (inherit). Used when writing a character style: the style
    /// definition must only carry ITS OWN properties, otherwise both the style
    /// and its base (e.g. LineNumber → Emphasis → DefaultParagraphFont) carry
    /// the same values.
    /// </summary>
    public RunFormat WithoutValuesOf(RunFormat? look)
    {
        // Cloning first keeps this instance unchanged. A null look strips nothing and returns a
        // plain copy.
        var r = Clone();
        if (look is null) return r;
        // Only values the look actually sets are stripped, and only on a match, so a null in the
        // look never clears anything. Hyperlink, Language, NoProof, CharStyle and the clear
        // markers are never stripped.
        if (look.FontFamily is not null && r.FontFamily == look.FontFamily)
            r.FontFamily = null;
        if (look.EastAsianFont is not null && r.EastAsianFont == look.EastAsianFont)
            r.EastAsianFont = null;
        // Sizes match within 0.001 pt, so 11 and 11.0004 count as equal. Kerning and Position
        // below need exact equality.
        if (look.FontSize is { } fs && r.FontSize is { } fz && Math.Abs(fs - fz) < 0.001)
            r.FontSize = null;
        if (look.Bold is { } b && r.Bold == b)
            r.Bold = null;
        if (look.Italic is { } i && r.Italic == i)
            r.Italic = null;
        if (look.Underline is { } u && r.Underline == u)
            r.Underline = null;
        if (look.UnderlineStyle is not null && r.UnderlineStyle == look.UnderlineStyle)
            r.UnderlineStyle = null;
        if (look.UnderlineColor is { } uc && r.UnderlineColor == uc)
            r.UnderlineColor = null;
        if (look.Strike is { } st && r.Strike == st)
            r.Strike = null;
        if (look.DoubleStrike is { } ds && r.DoubleStrike == ds)
            r.DoubleStrike = null;
        if (look.Hidden is { } hd && r.Hidden == hd)
            r.Hidden = null;
        if (look.SmallCaps is { } sc && r.SmallCaps == sc)
            r.SmallCaps = null;
        if (look.AllCaps is { } ac && r.AllCaps == ac)
            r.AllCaps = null;
        if (look.Color is { } c && r.Color == c)
            r.Color = null;
        if (look.Highlight is { } hl && r.Highlight == hl)
            r.Highlight = null;
        if (look.Vertical is { } vp && r.Vertical == vp)
            r.Vertical = null;
        if (look.Kerning is { } kn && r.Kerning == kn)
            r.Kerning = null;
        if (look.Position is { } pos && r.Position == pos)
            r.Position = null;
        if (look.Ligatures is not null && r.Ligatures == look.Ligatures)
            r.Ligatures = null;
        // Gradients compare through TextGradient's own Equals, so stripping follows however that
        // type defines equality.
        if (look.Gradient is not null && Equals(r.Gradient, look.Gradient))
            r.Gradient = null;
        return r;
    }

    /// <summary>"No Highlight" clear marker: when set on an overlay, a merge removes
    /// <see cref="Highlight"/> instead of inheriting it.</summary>
    public bool? NoHighlight { get; set; }

    // --- Color-absence clear markers ---------------------------------------

    /// <summary>"No explicit color → automatic" clear marker: when set on an overlay,
    /// a merge removes <see cref="Color"/> instead of inheriting it.</summary>
    public bool? AutomaticColor { get; set; }

    /// <summary>Text gradient effect. null == inherit.</summary>
    public TextGradient? Gradient { get; set; }

    // --- NoHighlight-mirroring clear markers ------------------------------

    /// <summary>"No gradient" clear — see <see cref="NoHighlight"/>. Mirrors
    /// <c>NoHighlight</c> exactly, for <see cref="Gradient"/>.</summary>
    public bool? NoGradient { get; set; }

    /// <summary>"No explicit underline color" — mirrors <c>NoHighlight</c>'s
    /// marker on the underline color value rather than the highlight value.</summary>
    public bool? NoUnderlineColor { get; set; }

    // ---------------------------------------------------------------------
    /// <summary>True when no formatting at all is set.</summary>
    public bool IsEmpty =>
        FontFamily is null && EastAsianFont is null && FontSize is null && Bold is null
        && Italic is null && Underline is null && UnderlineStyle is null
        && UnderlineColor is null && Strike is null && DoubleStrike is null
        && Hidden is null && SmallCaps is null && AllCaps is null && Color is null
        && Highlight is null && Vertical is null && Hyperlink is null && Kerning is null
        && Position is null && Ligatures is null && Language is null && NoProof is null
        && CharStyle is null
        && NoHighlight is null && AutomaticColor is null && Gradient is null && NoGradient is null && NoUnderlineColor is null;

    /// <summary>A member-wise copy.</summary>
    public RunFormat Clone() => (RunFormat)MemberwiseClone();

    /// <summary>
    /// Return a new format equal to <b>this</b> (the base) with every SET property of
    /// <paramref name="overlay"/> laid on top — overlay wins, null overlay members
    /// leave the base value untouched. Non-destructive: neither operand is mutated.
    /// An overlay's clear markers remove the matching value; the result carries no
    /// clear markers.
    /// </summary>
    public RunFormat MergedWith(RunFormat? overlay)
    {
        // A null overlay returns this copy with any clear markers of this format still on it.
        var r = Clone();
        if (overlay is null) return r;
        r.FontFamily = overlay.FontFamily ?? r.FontFamily;
        r.EastAsianFont = overlay.EastAsianFont ?? r.EastAsianFont;
        r.FontSize = overlay.FontSize ?? r.FontSize;
        r.Bold = overlay.Bold ?? r.Bold;
        r.Italic = overlay.Italic ?? r.Italic;
        r.Underline = overlay.Underline ?? r.Underline;
        r.UnderlineStyle = overlay.UnderlineStyle ?? r.UnderlineStyle;
        // This parses as marker ? null : (value ?? base), because ?: binds looser than ??, so the
        // marker wins even over the overlay's own value. The base's marker is then dropped without
        // removing anything. Color, highlight and gradient follow the same pattern.
        r.UnderlineColor = overlay.NoUnderlineColor is true ? null : overlay.UnderlineColor ?? r.UnderlineColor;
        r.NoUnderlineColor = null;
        r.Strike = overlay.Strike ?? r.Strike;
        r.DoubleStrike = overlay.DoubleStrike ?? r.DoubleStrike;
        r.Hidden = overlay.Hidden ?? r.Hidden;
        r.Language = overlay.Language ?? r.Language;
        r.NoProof = overlay.NoProof ?? r.NoProof;
        r.SmallCaps = overlay.SmallCaps ?? r.SmallCaps;
        r.AllCaps = overlay.AllCaps ?? r.AllCaps;
        // With base Color FF0000 and an overlay AutomaticColor of true, the result is Color null,
        // which Resolve turns into black.
        r.Color = overlay.AutomaticColor is true ? null : overlay.Color ?? r.Color;
        r.AutomaticColor = null;
        r.Highlight = overlay.NoHighlight is true ? null : overlay.Highlight ?? r.Highlight;
        r.NoHighlight = null;
        r.Gradient = overlay.NoGradient is true ? null : overlay.Gradient ?? r.Gradient;
        r.NoGradient = null;
        r.Vertical = overlay.Vertical ?? r.Vertical;
        r.Hyperlink = overlay.Hyperlink ?? r.Hyperlink;
        r.Kerning = overlay.Kerning ?? r.Kerning;
        r.Position = overlay.Position ?? r.Position;
        r.Ligatures = overlay.Ligatures ?? r.Ligatures;
        r.CharStyle = overlay.CharStyle ?? r.CharStyle;
        return r;
    }

    /// <summary>
    /// Like <see cref="MergedWith"/>, but the result keeps the clear markers: an
    /// overlay's marker wins, an overlay's explicit value drops the marker, and
    /// otherwise this format's own marker survives.
    /// </summary>
    public RunFormat StackedWith(RunFormat? overlay)
    {
        // MergedWith drops every marker unless the overlay is null; the lines below rebuild them
        // from both operands.
        var r = MergedWith(overlay);
        // Only a true marker counts; false acts as unset. A base with AutomaticColor true and an
        // overlay setting only Bold keeps the marker. An overlay Color of 00FF00 drops it and
        // keeps that color.
        r.AutomaticColor = overlay?.AutomaticColor is true ? true
            : overlay?.Color is not null ? null : AutomaticColor;
        r.NoHighlight = overlay?.NoHighlight is true ? true
            : overlay?.Highlight is not null ? null : NoHighlight;
        r.NoGradient = overlay?.NoGradient is true ? true
            : overlay?.Gradient is not null ? null : NoGradient;
        r.NoUnderlineColor = overlay?.NoUnderlineColor is true ? true
            : overlay?.UnderlineColor is not null ? null : NoUnderlineColor;
        return r;
    }

    /// <summary>Lay <paramref name="overlay"/>'s set props over this format in place.</summary>
    public void Apply(RunFormat? overlay)
    {
        // Merging into a copy first means every value comes from the pre-merge state. This
        // format's own clear markers are left as they were.
        var merged = MergedWith(overlay);
        FontFamily = merged.FontFamily;
        EastAsianFont = merged.EastAsianFont;
        FontSize = merged.FontSize;
        Bold = merged.Bold;
        Italic = merged.Italic;
        Underline = merged.Underline;
        UnderlineStyle = merged.UnderlineStyle;
        UnderlineColor = merged.UnderlineColor;
        Strike = merged.Strike;
        DoubleStrike = merged.DoubleStrike;
        Hidden = merged.Hidden;
        SmallCaps = merged.SmallCaps;
        AllCaps = merged.AllCaps;
        Color = merged.Color;
        Highlight = merged.Highlight;
        Vertical = merged.Vertical;
        Hyperlink = merged.Hyperlink;
        Kerning = merged.Kerning;
        Position = merged.Position;
        Ligatures = merged.Ligatures;
        Gradient = merged.Gradient;
        Language = merged.Language;
        NoProof = merged.NoProof;
        CharStyle = merged.CharStyle;
    }

    /// <summary>Field-by-field value equality (unlike the inherited reference equality).</summary>
    public bool ValueEquals(RunFormat? o) =>
        o is not null
        && FontFamily == o.FontFamily && EastAsianFont == o.EastAsianFont
        && FontSize == o.FontSize && Bold == o.Bold && Italic == o.Italic
        && Underline == o.Underline && UnderlineStyle == o.UnderlineStyle
        && UnderlineColor == o.UnderlineColor && Strike == o.Strike
        && DoubleStrike == o.DoubleStrike && Hidden == o.Hidden && SmallCaps == o.SmallCaps
        && AllCaps == o.AllCaps && Color == o.Color && Highlight == o.Highlight
        && Vertical == o.Vertical && Hyperlink == o.Hyperlink && Kerning == o.Kerning
        && Position == o.Position
        && Ligatures == o.Ligatures && Equals(Gradient, o.Gradient) && Language == o.Language && NoProof == o.NoProof
        && CharStyle == o.CharStyle;

    /// <summary>Resolve defaults: <see cref="Defaults.FontFamily"/> /
    /// <see cref="Defaults.FontSize"/>, black, and required boolean axes explicitly.</summary>
    public ResolvedRunFormat Resolve() => new(
        FontFamily ?? Defaults.FontFamily,
        FontSize ?? Defaults.FontSize,
        Bold == true,
        Italic == true,
        Underline == true,
        Strike == true,
        SmallCaps == true,
        AllCaps == true,
        Color ?? Rgb.Black,
        Highlight,
        Vertical.GetValueOrDefault(),
        Hyperlink,
        Kerning is > 0 and var kMin && (FontSize ?? Defaults.FontSize) >= kMin,
        Ligatures ?? "none",
        EastAsianFont,
        Gradient,
        DoubleStrike == true,
        UnderlineStyle ?? "single",
        UnderlineColor,
        Language is { Length: > 0 } l ? l : null,
        NoProof == true,
        null,
        Hidden == true,
        Position ?? 0);

    // ---------------------------------------------------------------------
    // Typing defaults: a single source of truth for fallbacks. Keep consumers
    // referencing these rather than re-spelling the literals.
    // ---------------------------------------------------------------------
    public static class Defaults
    {
        /// <summary>The fallback font family when a run leaves it null.</summary>
        public const string FontFamily = "Times New Roman";

        /// <summary>The fallback font size (points) when a run leaves it null.</summary>
        public const double FontSize = 12.0;
    }
}
