using System.Globalization;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Layout;

namespace TorsaLio.Publishing;

/// <summary>
/// A trim size available for a print interior file, with the printers that accept it.
/// </summary>
public sealed record TrimSize(string Name, double WidthIn, double HeightIn, bool Kdp, bool Ingram)
{
    /// <summary>
    /// 72 points per inch, e.g. 6 in gives 432 pt.
    /// </summary>
    public double WidthPt => WidthIn * 72.0;
    public double HeightPt => HeightIn * 72.0;
    public override string ToString() => $"{Name}  ({WidthIn:0.##} × {HeightIn:0.##} in)";
}

/// <summary>
/// The trim sizes, the margin tables and the page setup that the publishing features share.
///
/// The inside margin — the one at the spine — grows with page count, so the thicker the
/// book the wider the inside margin. <c>KdpInsideMargin</c> is KDP's table;
/// <c>IngramInsideMargin</c> is IngramSpark's, which is wider at every page count.
/// </summary>
public static class PublishingRules
{
    /// <summary>The bleed both KDP and IngramSpark standardise on, in inches.</summary>
    public const double BleedIn = 0.125;

    /// <summary>IngramSpark's safety margin beyond the trim, additional to the bleed.</summary>
    public const double IngramOutsideMargin = 0.5;

    /// <summary>
    /// Resolves a trim-size name back to its record, tolerating the spacing, the "×"/"x"/"*"
    /// spellings and the aliases a user types. Returns <c>null</c> when nothing
    /// matches so the caller can report it.
    /// </summary>
    public static TrimSize? FindTrim(string word)
    {
        // Null becomes empty, spaces are dropped and x, X and * all become ×, so "6 x 9" turns
        // into "6×9" to compare with names stripped of spaces.
        string key = (word ?? "").Replace(" ", "").Replace('x', '×').Replace('X', '×').Replace('*', '×');
        // Blank or all-space input ends here as null.
        if (key.Length == 0) return null;
        // "rtst" resolves to the 4.25×7 pocket size.
        if (string.Equals(key, "RTST", StringComparison.OrdinalIgnoreCase)) key = "pocket";
        // The first pass tries the full name, the whole parenthesised alias, then the alias's
        // first word, and returns the first entry that matches in list order.
        foreach (var t in Trims)
        {
            if (t.Name.Replace(" ", "").Equals(key, StringComparison.OrdinalIgnoreCase)) return t;
            int open = t.Name.IndexOf('('), close = t.Name.IndexOf(')');
            if (open >= 0 && close > open)
            {
                string inside = t.Name[(open + 1)..close];
                if (inside.Replace(" ", "").Equals(key, StringComparison.OrdinalIgnoreCase)) return t;
                // The first word of the alias also works.
                string first = inside.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                if (first.Length > 0 && first.Equals(key, StringComparison.OrdinalIgnoreCase)) return t;
            }
        }
        // Only text with exactly one × is read as dimensions. Invariant culture means "6.14"
        // parses with a dot whatever the user's locale.
        string[] parts = key.Split('×');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
            && w > 0 && h > 0)
        {
            // A 0.005 in tolerance snaps near-misses to a listed size, e.g. "6.144 x 9.21" returns
            // 6.14 × 9.21.
            foreach (var t in Trims)
                if (Math.Abs(t.WidthIn - w) < 0.005 && Math.Abs(t.HeightIn - h) < 0.005) return t;
            // Positive sizes that are not in the list come back as a custom record marked as
            // accepted by both printers. Zero, negative or non-numeric parts fall through to null.
            return new TrimSize($"{w.ToString(CultureInfo.InvariantCulture)} × {h.ToString(CultureInfo.InvariantCulture)} (custom)", w, h,
                                Kdp: true, Ingram: true);
        }
        return null;
    }

    /// <summary>Resolves a destination word to a print destination.</summary>
    public static Destination? ParseDestination(string word) => (word ?? "").Trim().ToLowerInvariant() switch
    {
        "kdp" => Destination.KdpPrint,
        "ingram" or "ingramspark" => Destination.IngramPrint,
        _ => null
    };

    /// <summary>The trim sizes, named the way both printers name them.</summary>
    public static string TrimNames => string.Join(", ", Trims.Select(t => t.Name));

    /// <summary>
    /// The trim sizes offered, with which printers accept each. The last entry is the
    /// landscape size, which IngramSpark does not take.
    /// </summary>
    public static readonly IReadOnlyList<TrimSize> Trims = new[]
    {
        new TrimSize("4.25 × 7 (pocket)",       4.25, 7,      Kdp: true,  Ingram: true),
        new TrimSize("5 × 8",                    5,    8,      true,       true),
        new TrimSize("5.06 × 7.81",              5.06, 7.81,   true,       true),
        new TrimSize("5.25 × 8",                 5.25, 8,      true,       true),
        new TrimSize("5.5 × 8.5",                5.5,  8.5,    true,       true),
        new TrimSize("6 × 9",                    6,    9,      true,       true),
        new TrimSize("6.14 × 9.21",              6.14, 9.21,   true,       true),
        new TrimSize("6.69 × 9.61",              6.69, 9.61,   true,       true),
        new TrimSize("7 × 10",                   7,    10,     true,       true),
        new TrimSize("7.44 × 9.69",              7.44, 9.69,   true,       true),
        new TrimSize("7.5 × 9.25",               7.5,  9.25,   true,       true),
        new TrimSize("8 × 10",                   8,    10,     true,       true),
        new TrimSize("8.5 × 8.5",                8.5,  8.5,    true,       true),
        new TrimSize("8.5 × 11",                 8.5,  11,     true,       true),
        new TrimSize("8.27 × 11.69 (A4)",        8.27, 11.69,  true,       true),
        new TrimSize("5.83 × 8.27 (A5)",         5.83, 8.27,   true,       true),
        new TrimSize("6.93 × 9.84 (B5)",         6.93, 9.84,   true,       true),
        new TrimSize("8.25 × 6 (landscape)",     8.25, 6,      true,       false),
    };

    // ------------------------------------------------------------------ margins

    /// <summary>KDP's inside-margin table, by page count.</summary>
    public static double KdpInsideMargin(int pages)
        => pages <= 150 ? 0.375 : pages <= 300 ? 0.5 : pages <= 500 ? 0.625 : pages <= 700 ? 0.75 : 0.875;

    /// <summary>KDP's outside margin. 0.25 in, or 0.375 in when the page bleeds.</summary>
    public static double KdpOutsideMargin(bool bleed) => bleed ? 0.375 : 0.25;

    /// <summary>IngramSpark's inside-margin table — wider than KDP's at every page count.</summary>
    public static double IngramInsideMargin(int pages)
        => pages <= 150 ? 0.625 : pages <= 400 ? 0.75 : 0.875;

    // ------------------------------------------------------------------ apply

    /// <summary>True when the book is going to a printer rather than an e-retailer.</summary>
    public static bool IsPrint(Destination d) => d is Destination.KdpPrint or Destination.IngramPrint;

    /// <summary>The short channel code for a destination.</summary>
    public static string ChannelCode(Destination d) => d switch
    {
        Destination.KdpPrint => "AMZ",
        Destination.KdpEbook => "AMZ-EBK",
        Destination.IngramPrint => "ING",
        Destination.IngramEbook => "ING-EBK",
        Destination.KoboEbook => "KOBO-EBK",
        Destination.GooglePlayEbook => "GPLAY-EBK",
        Destination.NookEbook => "NOOK-EBK",
        Destination.AppleBooksEbook => "APPLE-EBK",
        _ => "OUT"
    };

    /// <summary>The display name shown to the user.</summary>
    public static string DisplayName(Destination d) => d switch
    {
        Destination.KdpPrint => L.T("Amazon KDP — paperback / hardcover interior"),
        Destination.KdpEbook => L.T("Amazon KDP — Kindle ebook (EPUB 3)"),
        Destination.IngramPrint => L.T("IngramSpark — print interior"),
        Destination.IngramEbook => L.T("IngramSpark — ebook (EPUB 3)"),
        Destination.KoboEbook => L.T("Kobo — ebook (EPUB 3)"),
        Destination.GooglePlayEbook => L.T("Google Play Books — ebook (EPUB 3)"),
        Destination.NookEbook => L.T("Barnes & Noble (Nook) — ebook (EPUB 3)"),
        Destination.AppleBooksEbook => L.T("Apple Books — ebook (EPUB 3)"),
        _ => d.ToString()
    };

    /// <summary>
    /// Sets every section of the document to <paramref name="trim"/>, with bleed and margins
    /// for the chosen destination, and asks each paragraph to rebuild its line breaks.
    /// <paramref name="estimatedPages"/> is whatever page count the user can estimate for
    /// the finished book — the margin table is page-count-driven.
    /// </summary>
    public static void ApplyPrintSetup(Document doc, Destination dest, TrimSize trim, bool bleed, int estimatedPages,
        string? paper = null)
    {
        // Null keeps the document's current paper.
        if (paper != null) doc.PrintPaper = paper;
        double inside, outside, topBottom;
        // Every destination other than KdpPrint, including the ebook ones, takes the IngramSpark
        // numbers.
        if (dest == Destination.KdpPrint)
        {
            // Worked example for 320 pages without bleed: inside 0.625 + 0.25 = 0.875 in, outside
            // 0.25 + 0.25 = 0.5 in, top and bottom 0.5 in.
            inside = KdpInsideMargin(estimatedPages) + 0.25;
            outside = KdpOutsideMargin(bleed) + 0.25;
            topBottom = bleed ? 0.625 : 0.5;
        }
        else
        {
            // Worked example for 320 pages: inside 0.75 + 0.125 = 0.875 in, while outside, top and
            // bottom are 0.5 + 0.125 = 0.625 in.
            inside = IngramInsideMargin(estimatedPages) + BleedIn;
            outside = IngramOutsideMargin + BleedIn;
            topBottom = IngramOutsideMargin + BleedIn;
        }
        // Pocket sizes (narrower than 5 inches) get everything reduced by the bleed so the
        // printable area stays sensible.
        if (trim.WidthIn < 5)
        {
            // Example for a 4.25 in KDP trim, 100 pages, no bleed: inside 0.5, outside 0.375, top
            // and bottom 0.375. For IngramSpark the sides land exactly on the 0.5 in floor that
            // Preflight checks.
            inside -= BleedIn; outside -= BleedIn; topBottom -= BleedIn;
        }
        void Apply(SectionProperties s)
        {
            s.PageWidth = trim.WidthPt;
            s.PageHeight = trim.HeightPt;
            s.MirrorMargins = true;
            s.MarginLeft = inside * 72;       // inside = the left edge on a recto
            s.MarginRight = outside * 72;
            // The whole spine allowance sits in MarginLeft. Preflight adds Gutter to MarginLeft,
            // so a nonzero gutter here would count on top of it.
            s.Gutter = 0;
            s.MarginTop = topBottom * 72;
            s.MarginBottom = topBottom * 72;
            // 9 pt is BleedIn (0.125 in) times 72.
            s.Bleed = bleed ? 9 : 0;
            // Headers and folios live inside the top and bottom margins or bleed off the page.
            s.HeaderDistance = Math.Min(s.HeaderDistance, (topBottom - 0.2) * 72);
            // The distance is only ever lowered, never raised. With 0.5 in margins the cap is 0.3
            // in, which is 21.6 pt.
            s.FooterDistance = Math.Min(s.FooterDistance, (topBottom - 0.2) * 72);
        }
        // Paragraphs that end a section carry their own properties, and the final section is held
        // apart, so both have to be set.
        foreach (var p in doc.Paragraphs)
            if (p.SectionEnd is { } s) Apply(s);
        Apply(doc.FinalSection);
        doc.TouchFormat();
        foreach (var p in doc.Paragraphs) p.Touch();
    }
}
