using System.Globalization;
using TorsaLio.Io.Docx;
using TorsaLio.Model;
using TorsaLio.Platform;

namespace TorsaLio.Editing;

/// <summary>
/// A theme of a SERIES of books: every book of the series looks the same (trim size and margins, the styles, the scene-break
/// mark, the drop caps), so setting that up once (saved as a .dotx under the settings folder) and applying it to each book
/// afterwards replaces starting every book from a blank document and setting it up again.
/// </summary>
public static class SeriesTheme
{
    /// <summary>The book's scene-break mark in a theme's custom properties. A DOCUMENT property, so it travels with the
    /// theme (the .dotx).</summary>
    public const string SceneBreakProperty = "Series Theme Scene Break";

    /// <summary>The book's drop cap in a theme's custom properties: <c>kind;lines;gap</c>, with kind <c>drop</c> (in the
    /// text) or <c>margin</c> (out in the margin), lines 1 to 10 and the gap (HSpace, points) not below 0.</summary>
    public const string DropCapProperty = "Series Theme Drop Cap";

    /// <summary>The folder the series themes live in (under the settings directory; created on demand).</summary>
    public static string Folder
    {
        get
        {
            string d = Path.Combine(AppFolders.Settings, "Themes");
            // A failure to create the folder is ignored and the path returned anyway; List then
            // yields no themes if it cannot read it.
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }

    /// <summary>Every theme on file, named for the file (the catalogue's order): name, full path.</summary>
    public static IReadOnlyList<(string Name, string Path)> List()
    {
        try
        {
            // Names starting with "~$", the owner files Word keeps beside an open document, are
            // skipped.
            return Directory.EnumerateFiles(Folder, "*.dotx").Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal))
                .Select(f => (Name: Path.GetFileNameWithoutExtension(f), Path: f))
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch { return Array.Empty<(string, string)>(); }
    }

    /// <summary>The file a theme with this name keeps (the name without the characters a file name refuses).</summary>
    public static string FileNameFor(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // A null name counts as empty. Example: " My/Series. " becomes "MySeries.dotx"; a name of
        // only refused characters or dots gives "", meaning no file.
        string n = new((name ?? "").Trim().Where(c => !bad.Contains(c)).ToArray());
        n = n.Trim().TrimEnd('.');
        return n.Length == 0 ? "" : n + ".dotx";
    }

    /// <summary>The book's scene-break mark -- the text of the first scene-break paragraph that has any -- or <c>null</c>
    /// when the book has none.</summary>
    public static string? SceneBreakMarkOf(Document doc)
        => doc.AllParagraphs().FirstOrDefault(p => p.IsSceneBreak && p.Text.Trim().Length > 0)?.Text.Trim();

    /// <summary>The book's drop cap -- the first frame in the document that is one -- as its three parameters, or <c>null</c>
    /// when there is none.</summary>
    public static (string Mode, int Lines, double Gap)? DropCapOf(Document doc)
    {
        var cap = doc.AllParagraphs().Select(p => p.Frame).FirstOrDefault(f => f is { IsDropCap: true });
        // A stored line count below 1 is reported as 1.
        return cap == null ? null : (cap.DropCap, Math.Max(1, cap.Lines), cap.HSpace);
    }

    /// <summary>The stored form of a drop cap: <c>kind;lines;gap</c>, the gap in the invariant form the decimal setting uses.</summary>
    private static string DropCapText((string Mode, int Lines, double Gap) d)
        => FormattableString.Invariant($"{d.Mode};{d.Lines};{d.Gap:0.##}");

    /// <summary>
    /// Anything but three fields with a known kind and invariant numbers yields null; out-of-range
    /// values are clamped, so "drop;12;-2" reads as (drop, 10, 0).
    /// </summary>
    private static (string Mode, int Lines, double Gap)? DropCapFrom(string? text)
    {
        string[] p = (text ?? "").Split(';');
        if (p.Length != 3 || p[0] is not ("drop" or "margin") ||
            !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lines) ||
            !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double gap))
            return null;
        return (p[0], Math.Clamp(lines, 1, 10), Math.Max(0, gap));
    }

    /// <summary>A theme of the book: its styles and page setup, its compatibility mode, author and language, the scene-break
    /// mark and its drop cap -- that and nothing else. The title and the content are the book's own.</summary>
    public static Document Of(Document doc)
    {
        var theme = Document.CreateEmpty();
        theme.Styles = doc.Styles.Clone();           // the body's default run and paragraph styles and every named one
        CopyPageSetup(doc.FinalSection, theme.FinalSection);
        theme.CompatibilityMode = doc.CompatibilityMode;
        theme.Info.Title = "";                       // what makes a book ITSELF, not its look
        theme.Info.Author = doc.Info.Author;
        theme.Info.Language = doc.Info.Language;     // a new paragraph's direction comes from the language
        string? mark = SceneBreakMarkOf(doc);
        if (mark != null) theme.Info.Custom[SceneBreakProperty] = mark;
        if (DropCapOf(doc) is { } d)
            theme.Info.Custom[DropCapProperty] = DropCapText(d);
        return theme;
    }

    /// <summary>Make <paramref name="to"/> take <paramref name="from"/>'s page setup: the section's trim size and margins, gutter,
    /// mirrored margins, header and footer placement and its bleed. The orientation of <paramref name="to"/> is kept.</summary>
    public static void CopyPageSetup(SectionProperties from, SectionProperties to)
    {
        bool landscape = to.Landscape;
        to.PageWidth  = from.PageWidth;
        to.PageHeight = from.PageHeight;
        // When the new size flips the section's Landscape, width and height swap back so it keeps
        // its orientation: a landscape section given a 6 by 9 size ends 9 wide and 6 high.
        if (landscape != to.Landscape) (to.PageWidth, to.PageHeight) = (to.PageHeight, to.PageWidth);
        to.MarginTop = from.MarginTop;
        to.MarginBottom = from.MarginBottom;
        to.MarginLeft = from.MarginLeft;
        to.MarginRight = from.MarginRight;
        to.Gutter = from.Gutter;
        to.MirrorMargins = from.MirrorMargins;
        to.HeaderDistance = from.HeaderDistance;
        to.FooterDistance = from.FooterDistance;
        to.Bleed = from.Bleed;
    }

    /// <summary>
    /// Saves the theme drawn from the book, never the book itself.
    /// </summary>
    public static void Save(Document doc, string path) => DocxWriter.Write(Of(doc), path);
    public static Document Load(string path) => DocxReader.Read(path);

    /// <summary>The theme made part of <paramref name="doc"/>: its page setup in every section, its styles (its default run
    /// and paragraph formats and its named styles over the book's own, the book's named styles it does not define left alone),
    /// its scene-break mark (the book follows a changed mark) and its drop cap, made over every one of the book's own drop caps
    /// (the body's, a note's or a header's).</summary>
    public static void ApplyTo(Document doc, Document theme)
    {
        // The book's sheet is cloned, and each theme style in turn, so book and theme never share
        // style objects.
        var styles = doc.Styles.Clone();              // the book's named-only styles survive; the theme's are applied over them
        styles.DefaultRun = theme.Styles.DefaultRun.Clone();
        styles.DefaultParagraph = theme.Styles.DefaultParagraph.Clone();
        foreach (var s in theme.Styles.Styles) styles.Add(s.Clone());
        doc.Styles = styles;

        // the page setup moves the TRIM per section
        foreach (var (s, _, _) in doc.Sections()) CopyPageSetup(theme.FinalSection, s);

        // the scene-break mark: the book follows the theme's mark (a theme with no mark leaves the book's alone)
        if (theme.Info.Custom.TryGetValue(SceneBreakProperty, out string? mark) && !string.IsNullOrWhiteSpace(mark))
        {
            doc.Info.Custom[SceneBreakProperty] = mark;          // ... and so does the NEXT theme made from this book
            foreach (var p in doc.AllParagraphs())
            {
                // Marks compare trimmed, so a break already showing the mark keeps its runs; a
                // scene break with no text gets the mark too.
                if (!p.IsSceneBreak || p.Text.Trim() == mark.Trim()) continue;
                // a scene break with another mark gets the theme's, in the format of its first text run
                var format = p.Runs.FirstOrDefault(r => r.Kind == RunKind.Text)?.Format.Clone() ?? new RunFormat();
                p.Runs.Clear();
                p.Runs.Add(Run.OfText(mark.Trim(), format));
                p.Touch();
            }
        }

        // the drop cap: the book's own caps follow the theme's settings (a theme with no drop cap leaves them alone).
        // Re-measure runs on the next Layout, as any restyling does.
        if (theme.Info.Custom.TryGetValue(DropCapProperty, out string? capText) && DropCapFrom(capText) is { } dc)
        {
            doc.Info.Custom[DropCapProperty] = capText;          // ... and so does the NEXT theme made from this book
            foreach (var p in doc.AllParagraphs().Where(p => p.Frame is { IsDropCap: true }))
            {
                var f = p.Frame!;
                double rate = f.Lines > 0 ? (double)dc.Lines / f.Lines : 1;
                f.DropCap = dc.Mode;
                f.Lines = dc.Lines;
                f.HSpace = dc.Gap;
                f.HAnchor = dc.Mode == "margin" ? "page" : "text";   // an in-the-MARGIN cap clears the text's own edge
                // a cap over a different number of lines scales with them: the paragraph's EXACT line spacing, and the
                // font sizes and raises of its runs and its mark
                if (Math.Abs(rate - 1) > 0.001)
                {
                    if (p.Format.LineSpacing is { } v && p.Format.LineSpacingRule == LineSpacingRule.Exact)
                        p.Format.LineSpacing = Math.Round(v * rate * 20) / 20;
                    foreach (var r in p.Runs)
                    {
                        // Sizes and raises round to half points, so a 30-point cap at rate 4/3
                        // becomes 40.
                        if (r.Format.FontSize is { } s) r.Format.FontSize = Math.Round(s * rate * 2) / 2;
                        if (r.Format.Position is { } q) r.Format.Position = Math.Round(q * rate * 2) / 2;
                    }
                    if (p.MarkFormat.FontSize is { } ms) p.MarkFormat.FontSize = Math.Round(ms * rate * 2) / 2;
                    if (p.MarkFormat.Position is { } mq) p.MarkFormat.Position = Math.Round(mq * rate * 2) / 2;
                }
                p.Touch();
            }
        }

        // The styles changed under every paragraph, so every one is touched, not only those
        // rewritten above.
        doc.TouchFormat();
        foreach (var p in doc.AllParagraphs()) p.Touch();
    }
}
