using System.Text;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

public static partial class AccessibilityCheck
{
    /// <summary>WCAG AA: 4.5:1 for body text, 3:1 for large text (18pt, or 14pt bold).</summary>
    private const double MinContrast = 4.5, MinContrastLarge = 3.0;

    /// <summary>
    /// Runs every rule over the document. Findings in a table cell carry the index of the body
    /// paragraph the table stands before. Missing picture descriptions and tables without a
    /// header row block publication (a screen reader cannot make sense of them); the rest is
    /// advice.
    /// </summary>
    public static List<AccessibilityFinding> Run(Document doc)
    {
        var found = new List<AccessibilityFinding>();
        if (string.IsNullOrWhiteSpace(doc.Info.Title))
            found.Add(new AccessibilityFinding("title",
                L.T("The document has no title; give it one in its properties, so a screen reader can name it."), -1, false));
        if (string.IsNullOrWhiteSpace(doc.Info.Language))
            found.Add(new AccessibilityFinding("language",
                L.T("The document's language is not set; a screen reader needs it to pronounce the text."), -1, false));

        int lastLevel = 0;
        int emptyRun = 0;
        for (int i = 0; i < doc.Paragraphs.Count; i++)
        {
            var p = doc.Paragraphs[i];
            if (p.TableBefore is { } table)
            {
                if (!table.Rows.Any(r => r.IsHeader))
                    found.Add(new AccessibilityFinding("table",
                        L.T("A table has no header row; mark its first row as a header so a screen reader can announce the columns."), i, true));
                foreach (var cp in table.AllParagraphs()) CheckParagraph(doc, cp, i, found);
            }

            // Headings: a level may go down any number of steps, but up only one at a time.
            int level = doc.Styles.OutlineLevel(p.StyleId);
            if (level > 0)
            {
                if (p.Text.Trim().Length == 0)
                    found.Add(new AccessibilityFinding("heading",
                        L.T("An empty heading; a screen reader lists it with no name."), i, false));
                else if (level > lastLevel + 1)
                    found.Add(new AccessibilityFinding("heading",
                        L.T("A heading at level {0} follows level {1}; a level was skipped.", level, lastLevel), i, false));
                lastLevel = level;
            }

            // Blank paragraphs stacked up for space read out as a string of "blank"s.
            bool blank = p.Runs.Count == 0 && p.Rule == null && p.TableBefore == null && p.Frames.Count == 0
                         && p.SectionEnd == null;
            emptyRun = blank ? emptyRun + 1 : 0;
            if (emptyRun == 2)
                found.Add(new AccessibilityFinding("spacing",
                    L.T("Several empty paragraphs make space here; use space before or after instead."), i - 1, false));

            CheckParagraph(doc, p, i, found);
        }
        return found;
    }

    /// <summary>The rules of one paragraph's contents: pictures, links, contrast and spaces.</summary>
    private static void CheckParagraph(Document doc, Paragraph p, int at, List<AccessibilityFinding> found)
    {
        foreach (var r in p.Runs)
            if (r.Kind == RunKind.Image && r.Image is { } img) CheckPicture(img, at, found);
        foreach (var f in p.Frames)
        {
            if (f.Kind == FrameKind.Picture && f.Image is { } img) CheckPicture(img, at, found);
            foreach (var fp in f.Paragraphs) CheckParagraph(doc, fp, at, found);
        }

        string? url = null;
        var linkText = new StringBuilder();
        bool lowContrast = false;
        var pf = doc.ResolvedParagraphFormat(p);
        foreach (var r in p.Runs)
        {
            var f = doc.ResolvedRunFormat(p, r.Format).Resolve();
            if (f.Hyperlink != url) EndLink(found, ref url, linkText, at);
            if (f.Hyperlink is { Length: > 0 } link)
            {
                url = link;
                if (r.Kind == RunKind.Text) linkText.Append(r.Text);
            }
            if (!lowContrast && r.Kind == RunKind.Text && !f.Hidden && r.Text.Trim().Length > 0)
            {
                var back = f.Highlight ?? pf.Shading ?? Rgb.White;
                bool large = f.FontSize >= 18 || f.Bold && f.FontSize >= 14;
                if (Contrast(f.Color, back) < (large ? MinContrastLarge : MinContrast)) lowContrast = true;
            }
        }
        EndLink(found, ref url, linkText, at);
        if (lowContrast)
            found.Add(new AccessibilityFinding("contrast",
                L.T("Text whose colour stands too close to its background to read easily."), at, false));

        // Rows of spaces laid out as indents or columns read out as nothing useful.
        if (p.Text.Contains("   "))
            found.Add(new AccessibilityFinding("spacing",
                L.T("Repeated spaces make a layout; use indents or tab stops instead."), at, false));
    }

    private static void CheckPicture(ImageData img, int at, List<AccessibilityFinding> found)
    {
        if (!img.Decorative && string.IsNullOrWhiteSpace(img.Description))
            found.Add(new AccessibilityFinding("picture",
                L.T("A picture has no description; describe it, or mark it decorative."), at, true));
    }
}
