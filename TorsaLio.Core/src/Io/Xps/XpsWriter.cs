/*
 * Writes a laid-out document as an XPS zip package. Each layout page becomes a FixedPage part
 * holding its decorations, then its frame pictures, then its lines. Later elements paint over
 * earlier ones, so text lies over highlights and pictures. AddLine, FontPart and Picture share two
 * dictionaries across all pages, so each font file and each image instance is embedded once. Each
 * page also collects the parts it uses for its own relationships part. After the pages come the
 * document, the sequence, the root relationships and the content types, all written to a temporary
 * file that then replaces the target.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using TorsaLio.Io.Pdf;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Io.Xps;

/// <summary>What an XPS export wrote: its pages and the font files it embeds.</summary>
public sealed record XpsReport(int Pages, int Fonts);

/// <summary>
/// Writes a laid-out document as an XPS package (the OPC zip of a fixed document sequence): one
/// FixedPage a page, the text as Glyphs in the very fonts the PDF writer embeds (through its font
/// resolver), rules, borders, highlights and pictures as Paths. XPS counts in 1/96 inch, the layout
/// in points.
/// </summary>
public static class XpsWriter
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/xps/2005/06";
    private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string RequiredResource = "http://schemas.microsoft.com/xps/2005/06/required-resource";
    /// <summary>
    /// Points to 1/96 inch: 72 pt becomes 96 units, and 10 pt becomes 13.333.
    /// </summary>
    private const double K = 96.0 / 72.0;

    public static XpsReport Write(DocumentLayout layout, string path)
    {
        var fonts = PdfWriter.EnsureFonts();
        // Keyed by the resolver's file name; its count numbers the font parts and is the reported
        // font total.
        var fontParts = new Dictionary<string, string>(StringComparer.Ordinal);   // font file → part name
        // Keyed by instance, so two ImageData objects with equal bytes are embedded twice.
        var imageParts = new Dictionary<ImageData, string>(ReferenceEqualityComparer.Instance);
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Written beside the target first, so a failed export leaves an earlier file as it was.
        string temp = path + ".tmp";
        using (var zip = new ZipArchive(File.Create(temp), ZipArchiveMode.Create))
        {
            var pageRefs = new List<XElement>();
            for (int i = 0; i < layout.Pages.Count; i++)
            {
                var page = layout.Pages[i];
                var resources = new List<string>();
                // An empty or blank language is written as "und".
                var fixedPage = new XElement(X + "FixedPage",
                    new XAttribute("Width", N(page.Width)), new XAttribute("Height", N(page.Height)),
                    new XAttribute(XNamespace.Xml + "lang", string.IsNullOrWhiteSpace(layout.Document.Info.Language) ? "und" : layout.Document.Info.Language.Trim()));
                // A blank page is still written, carrying only its size.
                if (!page.IsBlank)
                {
                    foreach (var d in page.Decorations) fixedPage.Add(Decoration(d));
                    foreach (var frame in page.Frames.Concat(page.NoWrapFrames))
                        if (frame.Frame?.Image is { } picture)
                            fixedPage.Add(Picture(zip, imageParts, resources, picture, frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top));
                    foreach (var lb in page.AllLines)
                        AddLine(zip, fixedPage, lb, fonts, fontParts, imageParts, resources);
                }
                string pageName = $"/Documents/1/Pages/{i + 1}.fpage";
                Entry(zip, pageName, fixedPage);
                // Distinct keeps one relationship for each part even when a font or picture is
                // used many times on the page; Ids run R1, R2, … by position.
                Entry(zip, $"/Documents/1/Pages/_rels/{i + 1}.fpage.rels", Relationships(resources.Distinct().Select(r => (RequiredResource, r))));
                // The fixed document repeats each page's size beside its part name.
                pageRefs.Add(new XElement(X + "PageContent", new XAttribute("Source", pageName),
                    new XAttribute("Width", N(page.Width)), new XAttribute("Height", N(page.Height))));
            }
            Entry(zip, "/Documents/1/FixedDocument.fdoc", new XElement(X + "FixedDocument", pageRefs));
            Entry(zip, "/FixedDocumentSequence.fdseq", new XElement(X + "FixedDocumentSequence",
                new XElement(X + "DocumentReference", new XAttribute("Source", "/Documents/1/FixedDocument.fdoc"))));
            Entry(zip, "/_rels/.rels", Relationships(new[] { ("http://schemas.microsoft.com/xps/2005/06/fixedrepresentation", "/FixedDocumentSequence.fdseq") }));
            Entry(zip, "/[Content_Types].xml", new XElement(Ct + "Types",
                Default("rels", "application/vnd.openxmlformats-package.relationships+xml"),
                Default("fdseq", "application/vnd.ms-package.xps-fixeddocumentsequence+xml"),
                Default("fdoc", "application/vnd.ms-package.xps-fixeddocument+xml"),
                Default("fpage", "application/vnd.ms-package.xps-fixedpage+xml"),
                Default("ttf", "application/vnd.ms-opentype"),
                Default("otf", "application/vnd.ms-opentype"),
                Default("png", "image/png"),
                Default("jpg", "image/jpeg"),
                Default("tif", "image/tiff")));
        }
        // Nothing replaces the target until the whole package has been closed.
        File.Move(temp, path, overwrite: true);
        return new XpsReport(layout.Pages.Count, fontParts.Count);
    }

    private static void AddLine(ZipArchive zip, XElement fixedPage, LineBox lb, FontFileResolver fonts,
        Dictionary<string, string> fontParts, Dictionary<ImageData, string> imageParts, List<string> resources)
    {
        // A line that is a picture fills the whole line box from its top-left corner.
        if (lb.Line is ImageLine im)
        {
            fixedPage.Add(Picture(zip, imageParts, resources, im.Image, lb.X, lb.Y, im.Width, im.Height));
            return;
        }
        double baseline = lb.Baseline;
        foreach (var s in lb.Line.Spans)
        {
            var f = s.Format;
            if (f.Hidden) continue;
            // Span positions are relative to the line box.
            double left = lb.X + s.X;
            if (s.Kind == RunKind.Image)
            {
                // An inline picture stands on the baseline: with baseline 100 and height 30, its
                // top is at 70.
                if (s.Image is { } picture && s.Width > 0 && s.Height > 0)
                    fixedPage.Add(Picture(zip, imageParts, resources, picture, left, baseline - s.Height, s.Width, s.Height));
                continue;
            }
            if (f.Highlight is { } mark && s.Width > 0)
                fixedPage.Add(Rect(left, baseline - f.FontSize * 0.8, s.Width, f.FontSize, mark));
            string text = PdfWriter.Shown(s.Text, f);
            // Whitespace-only text draws no glyphs, but it can still get the underline and strikes
            // below.
            if (text.Trim().Length > 0 && f.FontSize > 0)
            {
                // A family not here is set in the fallback, as the PDF sets it.
                var info = fonts.ResolveTypeface(f.FontFamily, f.Bold, f.Italic) ?? fonts.ResolveTypeface(fonts.FallbackFamily, f.Bold, f.Italic);
                if (info is not null && FontPart(zip, fonts, fontParts, info.FaceName) is { } part)
                {
                    resources.Add(part);
                    // Position lifts raised text; y grows downward, so it is subtracted.
                    double y = baseline - f.Position;
                    var glyphs = new XElement(X + "Glyphs",
                        new XAttribute("Fill", Color(f.Color)),
                        new XAttribute("FontUri", part),
                        new XAttribute("FontRenderingEmSize", N(f.FontSize)),
                        new XAttribute("OriginX", N(left)),
                        new XAttribute("OriginY", N(y)),
                        // A string opening with "{" would read as escaped markup, hence "{}".
                        new XAttribute("UnicodeString", text.StartsWith('{') ? "{}" + text : text));
                    // The resolver asks for simulation when the chosen face lacks the requested
                    // bold or italic.
                    string simulation = (info.MustSimulateBold, info.MustSimulateItalic) switch
                    {
                        (true, true) => "BoldItalicSimulation",
                        (true, false) => "BoldSimulation",
                        (false, true) => "ItalicSimulation",
                        _ => "",
                    };
                    if (simulation.Length > 0) glyphs.Add(new XAttribute("StyleSimulations", simulation));
                    fixedPage.Add(glyphs);
                }
            }
            // A tab draws a rule only when underlined; then its strike settings are also checked.
            if (s.Width <= 0 || s.Kind == RunKind.Tab && !f.Underline) continue;
            // At 12 pt the rule is 0.667 thick; below 9 pt it stays at 0.5.
            double rule = Math.Max(0.5, f.FontSize / 18);
            // At 12 pt the underline starts 1.44 below the baseline.
            if (f.Underline) fixedPage.Add(Rect(left, baseline + f.FontSize * 0.12, s.Width, rule, f.UnderlineColor ?? f.Color));
            // Strikes sit 0.3 em above the baseline. A double strike adds a second rule two
            // thicknesses higher: at 12 pt, 3.6 and 4.933 above.
            if (f.Strike || f.DoubleStrike) fixedPage.Add(Rect(left, baseline - f.FontSize * 0.3, s.Width, rule, f.Color));
            if (f.DoubleStrike) fixedPage.Add(Rect(left, baseline - f.FontSize * 0.3 - rule * 2, s.Width, rule, f.Color));
        }
    }

    /// <summary>The part a font file is embedded as, added on first use; null for a file that
    /// cannot be read.</summary>
    private static string? FontPart(ZipArchive zip, FontFileResolver fonts, Dictionary<string, string> parts, string file)
    {
        if (parts.TryGetValue(file, out var known)) return known;
        var bytes = fonts.GetFont(file);
        // A null here leaves the span without glyphs, and no part is created or counted.
        if (bytes is null || bytes.Length == 0) return null;
        // Only .otf and .ttf are written, matching the content-type defaults registered in Write.
        string ext = Path.GetExtension(file).Equals(".otf", StringComparison.OrdinalIgnoreCase) ? ".otf" : ".ttf";
        // Parts are numbered from the count, which grows only on success, so names never repeat.
        string part = $"/Resources/Fonts/{parts.Count + 1}{ext}";
        var entry = zip.CreateEntry(part.TrimStart('/'), CompressionLevel.Optimal);
        // Each entry's stream is closed before the next entry is created; the page part is written
        // only after all its lines.
        using (var s = entry.Open()) s.Write(bytes);
        parts[file] = part;
        return part;
    }

    private static XElement Picture(ZipArchive zip, Dictionary<ImageData, string> parts, List<string> resources,
        ImageData image, double x, double y, double w, double h)
    {
        if (!parts.TryGetValue(image, out var part))
        {
            // Any content type not listed is named .png, whatever its bytes hold.
            string ext = image.ContentType.ToLowerInvariant() switch
            {
                "image/jpeg" or "image/jpg" => ".jpg",
                "image/tiff" => ".tif",
                _ => ".png",
            };
            part = $"/Resources/Images/{parts.Count + 1}{ext}";
            // Image parts are stored without compression.
            var entry = zip.CreateEntry(part.TrimStart('/'), CompressionLevel.NoCompression);
            using (var s = entry.Open()) s.Write(image.Bytes);
            parts[image] = part;
        }
        // Added on every use, not just the first, so each page that shows the picture lists it.
        resources.Add(part);
        var (pw, ph) = image.PixelSize();
        // The viewbox covers the whole image in pixels, at least 1×1 so it never has zero size.
        string viewbox = $"0,0,{Math.Max(1, pw)},{Math.Max(1, ph)}";
        // A rectangle filled by an ImageBrush stretches the full pixel box onto the target
        // rectangle.
        return new XElement(X + "Path",
            new XAttribute("Data", $"M {N(x)},{N(y)} L {N(x + w)},{N(y)} {N(x + w)},{N(y + h)} {N(x)},{N(y + h)} z"),
            new XElement(X + "Path.Fill",
                new XElement(X + "ImageBrush",
                    new XAttribute("ImageSource", part),
                    new XAttribute("Viewbox", viewbox), new XAttribute("ViewboxUnits", "Absolute"),
                    new XAttribute("Viewport", $"{N(x)},{N(y)},{N(w)},{N(h)}"), new XAttribute("ViewportUnits", "Absolute"))));
    }

    private static XElement Decoration(Decoration d)
    {
        // A filled decoration is a plain rectangle, a border is a stroked closed outline, and
        // anything else is a single stroked rule.
        if (d.Fill) return Rect(d.X, d.Y, d.Width, d.Height, d.Color);
        if (d.IsBorder)
            return new XElement(X + "Path",
                new XAttribute("Stroke", Color(d.Color)), new XAttribute("StrokeThickness", N(d.Thickness)),
                new XAttribute("Data", $"M {N(d.X)},{N(d.Y)} L {N(d.X + d.Width)},{N(d.Y)} {N(d.X + d.Width)},{N(d.Y + d.Height)} {N(d.X)},{N(d.Y + d.Height)} z"));
        // A rule runs along its longer side, as the page view draws it.
        string to = d.Height > d.Width ? $"{N(d.X)},{N(d.Y + d.Height)}" : $"{N(d.X + d.Width)},{N(d.Y)}";
        return new XElement(X + "Path",
            new XAttribute("Stroke", Color(d.Color)), new XAttribute("StrokeThickness", N(d.Thickness)),
            new XAttribute("Data", $"M {N(d.X)},{N(d.Y)} L {to}"));
    }

    private static XElement Rect(double x, double y, double w, double h, Rgb color) =>
        new(X + "Path", new XAttribute("Fill", Color(color)),
            new XAttribute("Data", $"M {N(x)},{N(y)} L {N(x + w)},{N(y)} {N(x + w)},{N(y + h)} {N(x)},{N(y + h)} z"));

    /// <summary>
    /// The colour is written as "#" followed by the Rgb's hex form.
    /// </summary>
    private static string Color(Rgb c) => "#" + c.ToHex();

    /// <summary>Points to XPS units, written the invariant way.</summary>
    private static string N(double points) => (points * K).ToString("0.###", CultureInfo.InvariantCulture);

    private static XElement Default(string ext, string type) =>
        new(Ct + "Default", new XAttribute("Extension", ext), new XAttribute("ContentType", type));

    private static XElement Relationships(IEnumerable<(string Type, string Target)> relations) =>
        new(Rels + "Relationships", relations.Select((r, i) => new XElement(Rels + "Relationship",
            new XAttribute("Id", "R" + (i + 1)), new XAttribute("Type", r.Type), new XAttribute("Target", r.Target))));

    /// <summary>
    /// Zip entry names drop the leading slash that part names keep inside the XML.
    /// </summary>
    private static void Entry(ZipArchive zip, string name, XElement root)
    {
        var entry = zip.CreateEntry(name.TrimStart('/'), CompressionLevel.Optimal);
        using var s = entry.Open();
        // UTF-8 without a byte order mark, as packages are usually written.
        using var w = System.Xml.XmlWriter.Create(s, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) });
        // Every XML part carries the same declaration, whatever its root.
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(w);
    }
}
