using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>The papers the wrap is laid for: the paper carries its own metrics (the printers' inches a
/// page — KDP's measured sizes: white 0.002252, cream 0.0025, premium colour 0.002347, standard colour
/// 0.002252; IngramSpark's mostly unmeasured, the template decides), so the builder asks the paper for
/// the spine, and the file's name and panel carry its word.</summary>
public enum CoverPaper { KdpWhite, KdpCream, KdpPremiumColor, KdpStandardColor, IngramWhite50, IngramCreme50, IngramWhite70 }

/// <summary>The papers each destination offers, with their spine metrics, display names and file
/// words.</summary>
public static class CoverPapers
{
    /// <summary>Inches a page, by paper (the printers' measurements).</summary>
    public static double SpineIn(CoverPaper p, int pages) => p switch
    {
        CoverPaper.KdpWhite => pages * 0.002252,
        CoverPaper.KdpCream => pages * 0.0025,
        CoverPaper.KdpPremiumColor => pages * 0.002347,
        CoverPaper.KdpStandardColor => pages * 0.002252,
        CoverPaper.IngramWhite50 => pages / 444.0,
        CoverPaper.IngramCreme50 => pages * 0.00224, // measured on an IngramSpark template: 318 pages → 0.712 in
        _ => pages / 370.0
    };

    /// <summary>Whether the paper's metric is a printer's own measurement (KDP's, published in the
    /// cover guidelines, or — for the measured crème 50 — one IngramSpark template's own figure).
    /// False where only a sheet figure stands, which the cover's spine-text measurements cannot then
    /// be checked against.</summary>
    public static bool Measured(CoverPaper p) => p is <= CoverPaper.KdpStandardColor or CoverPaper.IngramCreme50;

    /// <summary>Whether the paper is IngramSpark's.</summary>
    public static bool IsIngram(CoverPaper p) => p is CoverPaper.IngramWhite50 or CoverPaper.IngramCreme50 or CoverPaper.IngramWhite70;

    /// <summary>
    /// Any destination other than IngramPrint gets KDP's papers. The first paper of each list is
    /// the one Default returns.
    /// </summary>
    public static IReadOnlyList<CoverPaper> For(Destination d) => d == Destination.IngramPrint
        ? [CoverPaper.IngramWhite50, CoverPaper.IngramCreme50, CoverPaper.IngramWhite70]
        : [CoverPaper.KdpWhite, CoverPaper.KdpCream, CoverPaper.KdpPremiumColor, CoverPaper.KdpStandardColor];

    /// <summary>The destination's usual paper, for a printing without a paper choice: white 50 on
    /// IngramSpark's, KDP's white.</summary>
    public static CoverPaper Default(Destination d) => d == Destination.IngramPrint ? CoverPaper.IngramWhite50 : CoverPaper.KdpWhite;

    /// <summary>
    /// The figures in these names must match SpineIn's. At 300 pages, KDP white gives 0.6756 in, 50
    /// lb white 300/444 = 0.676 in, and 70 lb white 300/370 = 0.811 in. Crème 50 gives 318 ×
    /// 0.00224 = 0.712 in.
    /// </summary>
    public static string DisplayName(CoverPaper p) => p switch
    {
        CoverPaper.KdpWhite => L.T("White (black ink) — 0.002252 in a page"),
        CoverPaper.KdpCream => L.T("Cream (black ink) — 0.0025 in a page"),
        CoverPaper.KdpPremiumColor => L.T("Premium colour — 0.002347 in a page"),
        CoverPaper.KdpStandardColor => L.T("Standard colour — 0.002252 in a page"),
        CoverPaper.IngramWhite50 => L.T("50 lb white — 444 pages an inch (unmeasured; the template decides)"),
        CoverPaper.IngramCreme50 => L.T("50 lb crème — 0.00224 in a page (measured on one IngramSpark template, 318 pages → 0.712 in; the template decides)"),
        _ => L.T("70 lb white, colour — 370 pages an inch (unmeasured; the template decides)")
    };

    /// <summary>The word a paper carries in a file's name (print/cover/<b>white</b>.pdf, its panel's
    /// name line).</summary>
    public static string Word(CoverPaper p) => p switch
    {
        CoverPaper.KdpWhite => "white",
        CoverPaper.KdpCream => "cream",
        CoverPaper.KdpPremiumColor => "premium",
        CoverPaper.KdpStandardColor => "standard",
        CoverPaper.IngramWhite50 => "white50",
        CoverPaper.IngramCreme50 => "creme50",
        _ => "white70"
    };

    /// <summary>The paper a word names (the plain words mean the destination's own paper); null where
    /// the word names nothing here.</summary>
    public static CoverPaper? Parse(string word, Destination d) => (word ?? "").Trim().ToLowerInvariant() switch
    {
        "white" => d == Destination.IngramPrint ? CoverPaper.IngramWhite50 : CoverPaper.KdpWhite,
        "cream" or "creme" => d == Destination.IngramPrint ? CoverPaper.IngramCreme50 : CoverPaper.KdpCream,
        "premium" or "premiumcolor" or "premiumcolour" => CoverPaper.KdpPremiumColor,
        "color" or "standardcolor" or "standard" or "standardcolour" or "colour" => d == Destination.IngramPrint ? CoverPaper.IngramWhite70 : CoverPaper.KdpStandardColor,
        "white50" => CoverPaper.IngramWhite50,
        "creme50" or "cream50" => CoverPaper.IngramCreme50,
        "white70" => CoverPaper.IngramWhite70,
        _ => null
    };
}

/// <summary>The options for laying the wrap's back and spine panels onto a lay-flat cover.</summary>
public sealed class CoverWrapOptions
{
    /// <summary>
    /// Paper starts as the enum's first value, KdpWhite, whatever the destination;
    /// CoverPapers.Default gives the destination's own paper.
    /// </summary>
    public Destination Destination { get; set; }

    /// <summary>The trim to lay the wrap for (the first of the rules' trims unless one is set).</summary>
    public TrimSize Trim { get; set; } = PublishingRules.Trims[0];

    /// <summary>The count of pages the spine is set over.</summary>
    public int Pages { get; set; }

    /// <summary>The paper the spine is set over (KDP's white unless a style names one).</summary>
    public CoverPaper Paper { get; set; }

    /// <summary>An optional template PDF (the printer's own lay-flat template) the wrap's geometry is
    /// read from.</summary>
    public string? TemplatePath { get; set; }

    /// <summary>The pages-an-inch the template's own spine convention was read at; null where there is
    /// no template, or the destination's is not so.</summary>
    public double? Ppi { get; set; }

    /// <summary>Text the back panel and the spine carry in place of the writer's own; empty: the
    /// writer's own.</summary>
    public string BackText { get; set; } = "";
    /// <summary>
    /// An empty SpineText means the spine carries the writer's own text.
    /// </summary>
    public string SpineText { get; set; } = "";

    /// <summary>An image for the wrap's front panel, cover-fitted to it; where no file stands, the wrap
    /// carries the flat colour.</summary>
    public string? FrontImage { get; set; }

    /// <summary>An image for the back panel, cover-fitted to it; where no file stands, the flat
    /// colour.</summary>
    public string? BackImage { get; set; }

    /// <summary>An image covering the panels as one — the wrap's front, back, and spine.</summary>
    public string? WholeImage { get; set; }

    /// <summary>The wrap's check lines (the panel borders and their labels), for a proof.</summary>
    public bool Guides { get; set; }

    /// <summary>Write the wrap as PDF/X-1a.</summary>
    public bool PdfX { get; set; }

    /// <summary>The panels' background colour and the type's ink (both 0–255 a channel).</summary>
    public Rgb Background { get; set; } = new(255, 255, 255);
    /// <summary>
    /// By default the type is black on a white ground.
    /// </summary>
    public Rgb Ink { get; set; } = new(0, 0, 0);

    /// <summary>The back panel's type: its face (empty: the design's), its point size, and the colour
    /// profile (an ICC file path) where the wrap is written as PDF/X-1a.</summary>
    public string Face { get; set; } = "";

    /// <summary>
    /// This is a point size for the back panel's text.
    /// </summary>
    public double BackTextSize { get; set; } = 10.0;
    /// <summary>
    /// The profile is used only where PdfX is set.
    /// </summary>
    public string? IccProfilePath { get; set; }

    /// <summary>The ISBN to carry on the back panel; empty for none.</summary>
    public string Isbn { get; set; } = "";

    /// <summary>Whether to include the machine-readable barcode above the ISBN text.</summary>
    public bool Barcode { get; set; } = true;
}
