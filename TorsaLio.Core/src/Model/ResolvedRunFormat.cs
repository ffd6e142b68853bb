namespace TorsaLio.Model;

/// <summary>
/// Every formatting attribute of a single run of text, with all defaults applied.
/// </summary>
/// <param name="Language">
/// OOXML <c>w:lang</c>: a language tag saying what language the run is in.
/// </param>
/// <param name="NoProof">
/// The run is excluded from spell checking even where the language would merit it.
/// </param>
/// <param name="NominalSize">
/// The declared size where it differs from <see cref="FontSize"/>; see <see cref="DeclaredSize"/>.
/// </param>
/// <param name="Hidden">
/// OOXML <c>w:vanish</c>: hidden text.
/// </param>
/// <param name="Position">
/// OOXML <c>w:position</c>: raise or lower the text by this many points. Positive is raised.
/// </param>
public readonly record struct ResolvedRunFormat(
    string FontFamily,
    double FontSize,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    bool SmallCaps,
    bool AllCaps,
    Rgb Color,
    Rgb? Highlight,
    VerticalPosition Vertical,
    string? Hyperlink = null,
    bool Kern = false,
    string Ligatures = "none",
    string? EastAsianFont = null,
    TextGradient? Gradient = null,
    bool DoubleStrike = false,
    string UnderlineStyle = "single",
    Rgb? UnderlineColor = null,
    string? Language = null,
    bool NoProof = false,
    double? NominalSize = null,
    bool Hidden = false,
    double Position = 0)
{
    /// <summary>
    /// The declared size: <see cref="NominalSize"/> where there is one, otherwise <see cref="FontSize"/>.
    /// </summary>
    public double DeclaredSize => NominalSize ?? FontSize;

    /// <summary>The font family name.</summary>
    public string FontFamily { get; init; } = FontFamily;

    /// <summary>Em size in points.</summary>
    public double FontSize { get; init; } = FontSize;
    
    /// <summary>
    /// Record equality compares every member, Gradient included. Two gradients are equal when their
    /// angles differ by under 0.01 degrees and their stops match.
    /// </summary>
    public bool Bold { get; init; } = Bold;
    
    public bool Italic { get; init; } = Italic;
    
    /// <summary>
    /// This says whether the run is underlined at all. UnderlineStyle defaults to "single" on every
    /// run, so it only names the kind of line.
    /// </summary>
    public bool Underline { get; init; } = Underline;
    
    /// <summary>
    /// This is a separate flag from DoubleStrike. The record keeps no rule between the two, so both
    /// can be set at once.
    /// </summary>
    public bool Strike { get; init; } = Strike;
    
    /// <summary>Lower-case letters set reduced to the capitals' height.</summary>
    public bool SmallCaps { get; init; } = SmallCaps;
    
    /// <summary>
    /// Letters shown as capitals (<c>w:caps</c>).
    /// </summary>
    public bool AllCaps { get; init; } = AllCaps;
    
    /// <summary>The ink colour.</summary>
    public Rgb Color { get; init; } = Color;
    
    /// <summary>
    /// This is the background behind the text, and null means none is given. Color, by contrast, is
    /// carried by every run.
    /// </summary>
    public Rgb? Highlight { get; init; } = Highlight;

    /// <summary>
    /// Baseline shift for super/subscript.
    /// </summary>
    public VerticalPosition Vertical { get; init; } = Vertical;

    /// <summary>
    /// A hyperlink's target, where a click on this text goes.
    /// </summary>
    public string? Hyperlink { get; init; } = Hyperlink;

    /// <summary>
    /// OOXML <c>w:kern</c>: whether letter pairs are kerned. False means no kerning.
    /// </summary>
    public bool Kern { get; init; } = Kern;

    /// <summary>
    /// OOXML <c>w:ligatures</c>: which ligatures the font's own tables are allowed to make — "none",
    /// "standard", "contextual", "discretionary" or "all".
    /// </summary>
    public string Ligatures { get; init; } = Ligatures;

    /// <summary>
    /// The typeface for the East Asian part of this run; null where none is given.
    /// </summary>
    public string? EastAsianFont { get; init; } = EastAsianFont;

    /// <summary>
    /// A gradient for painting the glyphs instead of one flat ink (see <see cref="TextGradient"/>).
    /// Null for flat ink.
    /// </summary>
    public TextGradient? Gradient { get; init; } = Gradient;

    /// <summary>A strikethrough of two lines rather than one.</summary>
    public bool DoubleStrike { get; init; } = DoubleStrike;

    /// <summary>
    /// The underline's kind, in OOXML <c>u</c> val names: single, double, dotted, dash, dashLong,
    /// dotDash, dotDotDash, thick, wave, wavyDouble, words.
    /// </summary>
    public string UnderlineStyle { get; init; } = UnderlineStyle;

    /// <summary>
    /// An underline in a colour of its own. Null draws it in the ink too.
    /// </summary>
    public Rgb? UnderlineColor { get; init; } = UnderlineColor;
    
}
