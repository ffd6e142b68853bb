using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Layout;

namespace TorsaLio.Publishing;

/// <summary>
/// Checks a laid-out, print-ready document against what KDP and IngramSpark will accept:
/// page count against the printer's floor and ceiling, margins, bleed and type size.
/// </summary>
public static class Preflight
{
    /// <summary>
    /// Returns one line per problem. Empty means no problem was found. Destinations that
    /// are not print return an empty list.
    /// </summary>
    public static List<string> Check(DocumentLayout layout, Destination dest)
    {
        var findings = new List<string>();
        int pages = layout.PageCount;
        // Non-print destinations stop here with an empty list.
        if (!PublishingRules.IsPrint(dest)) return findings;

        bool kdp = dest == Destination.KdpPrint;
        // The bounds are inclusive, so 24 and 828 pages both pass.
        if (kdp && (pages < 24 || pages > 828))
            findings.Add(L.T("KDP paperbacks must be 24–828 pages; this interior is {0}.", pages));
        // Any print destination other than KDP is held to IngramSpark's range.
        if (!kdp && (pages < 18 || pages > 1200))
            findings.Add(L.T("IngramSpark interiors must be 18–1200 pages; this interior is {0}.", pages));

        // One check per section; pages of the same section share the printable area.
        var checkedSections = new HashSet<SectionProperties>(ReferenceEqualityComparer.Instance);
        foreach (var pg in layout.Pages)
        {
            SectionProperties s = pg.Section;
            // The set compares by reference, so two sections with equal values are each checked
            // once, and a section spanning many pages is checked only once.
            if (!checkedSections.Add(s)) continue;
            bool bleed = s.Bleed > 0;
            // The inside margin is taken from MarginLeft plus the gutter.
            double inside = (s.MirrorMargins ? s.MarginLeft : s.MarginLeft) / 72 + s.Gutter / 72;
            double outside = (s.MirrorMargins ? s.MarginRight : s.MarginRight) / 72;
            double topIn = s.MarginTop / 72, bottomIn = s.MarginBottom / 72;
            if (kdp)
            {
                // The floor comes from the laid-out page count, not the estimate given to
                // ApplyPrintSetup. A count crossing a threshold (150 to 151) raises the floor from
                // 0.375 to 0.5 in.
                double minIn = PublishingRules.KdpInsideMargin(pages);
                double minOut = PublishingRules.KdpOutsideMargin(bleed);
                // The 1e-6 tolerance keeps a margin that equals the floor from being flagged after
                // the point-to-inch division.
                if (inside + 1e-6 < minIn)
                    findings.Add(L.T("Inside margin {0:0.###} in is below KDP's {1:0.###} in for {2} pages.",
                        inside, minIn, pages));
                if (outside + 1e-6 < minOut)
                    findings.Add(bleed
                        ? L.T("Outside margin {0:0.###} in is below KDP's {1:0.###} in with bleed.", outside, minOut)
                        : L.T("Outside margin {0:0.###} in is below KDP's {1:0.###} in.", outside, minOut));
                // Top and bottom are held to the same floor as the outside margin.
                if (topIn + 1e-6 < minOut || bottomIn + 1e-6 < minOut)
                    findings.Add(L.T("Top/bottom margins must be at least {0:0.###} in for KDP.", minOut));
                // Only KDP checks the trim range. The landscape 8.25 × 6 size and custom sizes
                // within 4 × 6 to 8.5 × 11.69 pass.
                if (s.PageWidth / 72 < 4 || s.PageHeight / 72 < 6
                    || s.PageWidth / 72 > 8.5 || s.PageHeight / 72 > 11.69)
                    findings.Add(L.T("Trim size is outside KDP's 4 × 6 to 8.5 × 11.69 in range."));
            }
            else
            {
                // These are measured from the page edge, so a 4.25 in trim at exactly 0.5 in
                // passes only because of the tolerance.
                if (inside + 1e-6 < 0.5 || outside + 1e-6 < 0.5 || topIn + 1e-6 < 0.5 || bottomIn + 1e-6 < 0.5)
                    findings.Add(L.T("IngramSpark needs 0.5 in of safety margin on every side."));
                if (!bleed)
                    findings.Add(L.T("IngramSpark expects 0.125 in bleed on every edge; enable bleed in Page Setup or the Publish dialog."));
            }
            // This applies to both printers.
            if (s.PageBorder && s.Bleed == 0)
                findings.Add(L.T("A page border without bleed may be trimmed unevenly by the printer."));
        }

        // Type size: 7 pt smallest, and a large print book needs at least 14 pt.
        double smallest = layout.Pages.SelectMany(p => p.Lines)
            .SelectMany(l => l.Line.Spans).Select(sp => sp.Format.DeclaredSize)
            .DefaultIfEmpty(12).Min();
        if (smallest < 7)
            findings.Add(L.T("Smallest body type is {0:0.#} pt; print services recommend 7 pt or larger.", smallest));
        if (layout.Document.LargePrintSize > 0)
        {
            // APH's large-print guidelines are 18-point everywhere; IngramSpark's floor is 14.
            if (smallest + 1e-6 < 14)
                findings.Add(L.T("Large print edition: the smallest type is {0:0.#} pt; IngramSpark requires at least 14 pt in a large print file.", smallest));
            // At 18 pt or more, both large-print lines appear when the smallest type is below 14.
            if (layout.Document.LargePrintSize >= 18 && smallest + 1e-6 < 18)
                findings.Add(L.T("Large print edition at 18 pt: the smallest type is {0:0.#} pt; APH's guidelines ask for 18 pt everywhere, captions and notes included.", smallest));
        }
        // Sections sharing the same fault produce identical lines, and each is reported once.
        return findings.Distinct().ToList();
    }
}
