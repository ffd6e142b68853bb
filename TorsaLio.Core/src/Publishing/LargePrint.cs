using System.Text.Json.Serialization;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>
/// How a book is set in large print: the body size, the face (null keeps the author's own),
/// left alignment with no hyphenation, and plain text.
/// </summary>
public sealed record LargePrintOptions(double BodySize = 16, string? Face = "Arial",
    bool LeftAlignedNoHyphenation = true, bool PlainText = false)
{
    /// <summary>The sizes offered, smallest first: 14, 16 (the default) and 18.</summary>
    public static readonly double[] Sizes = { LargePrint.IngramMinimum, LargePrint.IngramRecommended, LargePrint.AphMinimum };

    /// <summary>
    /// The faces offered, all of them sans serif.
    /// </summary>
    public static readonly string[] Faces = { "Arial", "Verdana", "Tahoma", "Helvetica", "DejaVu Sans" };

    /// <summary>
    /// The first of <see cref="Faces"/> that is installed, or DejaVu Sans.
    /// </summary>
    public static string DefaultFace(Func<string, bool> installed) =>
        Faces.FirstOrDefault(f => f == "DejaVu Sans" || installed(f)) ?? "DejaVu Sans";
}

/// <summary>
/// Sets a whole manuscript in large print: every size is scaled to the chosen body size, the face
/// is changed (symbol faces are kept), justification and hyphenation are switched off, and the book
/// is marked with a keyword.
/// </summary>
public static class LargePrint
{
    public const double IngramMinimum = 14;            // the smallest large-print size accepted
    public const double IngramRecommended = 16;        // the default size
    public const double AphMinimum = 18;               // the largest size offered
    // The smallest multiple line spacing a large-print book keeps.
    public const double LineSpacing = 1.25;
    public const string PropertyName = "TorsaLio.LargePrint";

    /// <summary>The body (Normal) size the book was set at.</summary>
    public static double BodySize(Document doc) => doc.Styles.ResolveRun("Normal").FontSize ?? 12;

    public static string BodyFace(Document doc) => doc.Styles.ResolveRun("Normal").FontFamily ?? "Times New Roman";

    // Faces whose letters are symbols: a text face set in their place would draw the wrong
    // characters, so large print keeps them.
    public static bool IsSymbolFace(string family) =>
        family.Contains("Symbol", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Wingdings", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Webdings", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Dingbats", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Emoji", StringComparison.OrdinalIgnoreCase)
        || family.Equals("MT Extra", StringComparison.OrdinalIgnoreCase)
        || family.Equals("Marlett", StringComparison.OrdinalIgnoreCase);

    public static void Apply(Document doc, LargePrintOptions o)
    {
        double body = BodySize(doc);
        // A body size of zero or less leaves sizes unscaled, though they are still raised to the
        // chosen size. An unsized Normal counts as 12.
        double factor = body > 0 ? o.BodySize / body : 1;
        // Scaled sizes round to the nearest half point and never fall below the new body size.
        // With a 12 pt body and 16 pt chosen, a 10 pt footnote gives 13.5 and is raised to 16. A
        // 24 pt heading becomes 32.
        double Size(double s) => Math.Max(o.BodySize, Math.Round(s * factor * 2) / 2); // whole or half points only

        void Run(RunFormat r)
        {
            // Sizes scale with the body, never below the large-print body size.
            if (r.FontSize is { } sz) r.FontSize = Size(sz);
            // Only runs that name a family change. Runs that inherit keep inheriting, and the
            // default run is given the face below.
            if (o.Face is { } face && r.FontFamily is { } fam && !IsSymbolFace(fam)) r.FontFamily = face;
            if (o.PlainText)
            {
                // Plain text: no italic, bold, underline or all caps.
                if (r.Italic == true) r.Italic = false;
                if (r.Bold == true) r.Bold = false;
                if (r.Underline == true) r.Underline = false;
                if (r.AllCaps == true) r.AllCaps = false;
            }
        }
        void Para(ParagraphFormat p)
        {
            if (o.LeftAlignedNoHyphenation && p.Alignment == Alignment.Justify)
                p.Alignment = Alignment.Left;
            if (p.LineSpacing is { } ls)
            {
                // A line spacing that IS the whole line (exact, or a height floor) grows with the size;
                // anything multiplicative is raised only to the large-print minimum.
                if (p.LineSpacingRule is LineSpacingRule.Exact or LineSpacingRule.AtLeast)
                    p.LineSpacing = Math.Round(ls * factor * 2) / 2;
                else if (ls < LargePrint.LineSpacing)
                    p.LineSpacing = LargePrint.LineSpacing;
            }
            // A list bullet's own size does not follow the body size, so it is raised with everything else.
            if (p.ListBulletSize is { } bs2) p.ListBulletSize = Size(bs2);
        }

        var s = doc.Styles;
        Run(s.DefaultRun);
        // Run has already scaled any size the default had. Only an unsized default is given the
        // body size outright.
        s.DefaultRun.FontSize ??= o.BodySize;
        if (o.Face is { } face)
            if (s.DefaultRun.FontFamily is null || !IsSymbolFace(s.DefaultRun.FontFamily)) s.DefaultRun.FontFamily = face;
        Para(s.DefaultParagraph);
        // This comes after Para, so a spacing the defaults already had is scaled or raised first.
        // A default missing either part gets multiple 1.25.
        if (s.DefaultParagraph.LineSpacing is null || s.DefaultParagraph.LineSpacingRule is null)
        {
            s.DefaultParagraph.LineSpacingRule = LineSpacingRule.Multiple;
            s.DefaultParagraph.LineSpacing = LargePrint.LineSpacing;
        }
        foreach (var st in s.Styles) { Run(st.Run); Para(st.Paragraph); }
        foreach (var story in doc.Stories())
            foreach (var p in story.Paragraphs)
            {
                Para(p.Format);
                Run(p.MarkFormat);       // the paragraph mark carries the size too
                foreach (var r in p.Runs) Run(r.Format);
            }

        // When justification is kept, hyphenation stays as it was.
        if (o.LeftAlignedNoHyphenation) doc.AutoHyphenation = false;
        doc.LargePrintSize = o.BodySize;

        // A keyword, so the book says it is large print.
        string keywords = doc.Info.Keywords ?? "";
        // The test runs first, so applying twice adds the keyword only once. Trailing commas or
        // semicolons are dropped: "novel; " becomes "novel, large print".
        if (!keywords.Contains("large print", StringComparison.OrdinalIgnoreCase))
            doc.Info.Keywords = string.IsNullOrWhiteSpace(keywords) ? "large print" : keywords.TrimEnd().TrimEnd(',', ';') + ", large print";

        doc.TouchFormat();
        foreach (var p in doc.AllParagraphs()) p.Touch();
    }

    /// <summary>The large-print size and the body face in one line.</summary>
    public static string Summary(Document doc) => L10n.L.T("{0} pt {1}", doc.LargePrintSize > 0 ? doc.LargePrintSize : BodySize(doc), BodyFace(doc));

    /// <summary>
    /// The switches --largeprint takes off a command line: a size (14 to 36; 16 given nothing else),
    /// optionally --face (a family, or keep; the default is Arial), --plain (no italic, bold, underline
    /// or all caps) and --justified (keep justification and hyphenation). Null when the switch is
    /// absent or the switches are wrong, with the reason in <paramref name="error"/>.
    /// </summary>
    public static LargePrintOptions? ParseSwitches(IReadOnlyList<string> args, out string? error)
    {
        error = null;
        int at = -1;
        // Only whether --largeprint appears matters here. Every occurrence is checked below.
        for (int i = 0; i < args.Count; i++) if (args[i] == "--largeprint") at = i;
        if (at < 0) return null;

        double size = LargePrint.IngramRecommended;
        string? face = "Arial";
        bool justified = true, plain = false;
        for (int i = 0; i < args.Count; i++)
        {
            // The word after --largeprint, unless it starts with --, must be a size in invariant
            // form ("14.5", not "14,5") from 14 to 36, so a file name there is an error. With
            // nothing after it, the size stays 16.
            if (args[i] == "--largeprint" && i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                && !double.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out size) || size < LargePrint.IngramMinimum || size > 36)
            { error = "--largeprint takes 14, 16 or 18 (or any size from 14 to 36 points)."; return null; }
            if (args[i] == "--face")
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) face = args[i + 1] == "keep" ? null : args[i + 1];
                else { error = "--face takes a font family, or keep."; return null; }
            if (args[i] == "--plain") plain = true;
            // justified holds LeftAlignedNoHyphenation, so --justified clears it.
            if (args[i] == "--justified") justified = false;
        }
        return new LargePrintOptions(size, face, justified, plain);
    }
}
