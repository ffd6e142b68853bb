using System.Text;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>
/// A finding of the accessibility check: the rule, what was found,
/// the paragraph (or -1 for the whole document), and whether it blocks.
/// </summary>
public sealed record AccessibilityFinding(string Rule, string Message, int Paragraph, bool Blocking);

/// <summary>
/// Checks a document against WCAG, the Web Content Accessibility
/// Guidelines: among others, text contrast and link text that says
/// what it leads to.
///
/// Heuristic by construction: it catches the common failures. It is
/// not a certification, and a document that passes is not guaranteed
/// accessible, only free of these particular things.
/// </summary>
public static partial class AccessibilityCheck
{
    /// <summary>
    /// The contrast ratio between two colours, per WCAG's definition of
    /// relative luminance: from one (identical) to 21 (black on white).
    /// Colours are sRGB; luminance is computed in linear light, which is
    /// the whole point of the formula.
    /// </summary>
    public static double Contrast(Rgb a, Rgb b)
    {
        double la = Luminance(a), lb = Luminance(b);
        double lighter = Math.Max(la, lb), darker = Math.Min(la, lb);
        // The 0.05 on each side keeps black from dividing by zero. Black on white: (1 + 0.05) / (0
        // + 0.05) = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double Luminance(Rgb c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            // The sRGB curve back to linear light. For 128: s ≈ 0.502, ((0.502 + 0.055) /
            // 1.055)^2.4 ≈ 0.216.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        // The weights add up to 1, so white gives luminance 1 and black gives 0.
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// <summary>
    /// A readable report: each finding, where it is and whether it
    /// blocks, then the totals.
    /// </summary>
    public static string Report(Document doc)
    {
        var findings = Run(doc);
        var sb = new StringBuilder();
        // Paragraphs are counted from zero, and the report shows them from one.
        foreach (var f in findings)
            sb.Append(f.Paragraph >= 0 ? $"paragraph {f.Paragraph + 1}" : "document")
              .Append(f.Blocking ? "  [blocking]  " : "  [advice]  ")
              .Append(f.Message).Append('\n');
        sb.Append($"{findings.Count} finding(s), {findings.Count(x => x.Blocking)} blocking");
        return sb.ToString();
    }

    /// <summary>Link texts that don't say where a link leads.</summary>
    private static readonly string[] EmptyLinkWords =
        { "here", "click here", "link", "this", "more", "read more", "click", "this link", "see" };

    /// <summary>
    /// Close the link being collected: note it when its text is empty,
    /// one of <see cref="EmptyLinkWords"/> or a bare address, then
    /// start afresh.
    /// </summary>
    private static void EndLink(List<AccessibilityFinding> found, ref string? url, StringBuilder linkText, int at)
    {
        if (url != null)
        {
            string text = linkText.ToString().Trim();
            // The whole trimmed, lower-cased text has to equal a listed phrase. "click here to
            // download" is not flagged. "http" also catches "https".
            if (text.Length == 0 || EmptyLinkWords.Contains(text.ToLowerInvariant())
                || text.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                found.Add(new AccessibilityFinding("link",
                    L.T("A link whose text is \"{0}\"; say where it leads instead of the address or \"here\".", text),
                    at, false));
        }
        // The reset runs even when no link was open, so calling it at any paragraph end is
        // harmless.
        url = null;
        linkText.Clear();
    }
}
