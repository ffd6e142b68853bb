using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// PDF layout: PDFsharp draws the pages from the same <see cref="LineBox"/>es the screen
/// uses. It carries the headings as bookmarks, links as annotations, and the run formats'
/// underlines. Faults of a page or a figure are collected in a report, never thrown.
/// </summary>
public static partial class PdfWriter
{
    // The font resolver PDFsharp was given; null until EnsureFonts first runs.
    private static FontFileResolver? _resolver;

    /// <summary>The font resolver, if one was set up; null otherwise.</summary>
    public static FontFileResolver? FontsIfIndexed => _resolver;

    /// <summary>The fonts a writer needs, installed once as PDFsharp's font resolver — so a caller
    /// embedding a standard can ask for the same fonts before the document is written.</summary>
    public static FontFileResolver EnsureFonts()
    {
        // The first call creates the resolver and later calls return that same one. A failure to
        // install it in PDFsharp is swallowed, so the resolver is returned even when PDFsharp did
        // not take it.
        if (_resolver is not null) return _resolver;
        _resolver = new FontFileResolver();
        try { GlobalFontSettings.FontResolver = _resolver; } catch { /* already, or not */ }
        return _resolver;
    }

    /// <summary>
    /// Lays the document's render copy out on the supplied line formatter and writes
    /// <paramref name="path"/>. Faults of a page or a render are collected in the returned
    /// report, never thrown.
    /// </summary>
    public static PdfReport Write(Document doc, ILineFormatter formatter, string path, PdfExportOptions options)
        => Write(new Paginator(formatter).Layout(doc.ForRender()), path, options);

    /// <summary>A print medium never carries a tracked change or a comment — those are the document's.
    /// Laying out a document still showing markup is a fault, not a quiet approximation.</summary>
    internal static void RequireFinished(DocumentLayout layout)
    {
        if (layout.Document.NeedsRenderCopy())
            throw new InvalidOperationException(L10n.L.T("This layout still shows tracked changes or comments; a finished export is laid out from the accepted copy."));
    }

    /// <summary>
    /// The document's outline — one entry per heading — on the page each heading starts on.
    /// The nesting runs only where it can: a heading never nests under the one before it when
    /// that one is deeper, so a level a document skipped (a 2 after a 1) can't strand the
    /// chapter — the outline is a reading of the headings, and it keeps the ones it has.
    /// </summary>
    private static void AddOutline(PdfDocument pdf, DocumentLayout layout, Dictionary<int, PdfPage> pageOf)
    {
        var doc = layout.Document;
        var stack = new List<(int Level, PdfOutline Outline)>();
        for (int i = 0; i < doc.Paragraphs.Count; i++)
        {
            var p = doc.Paragraphs[i];
            int level = doc.Styles.OutlineLevel(p.StyleId);
            var title = p.Text.Trim();
            // a table-of-contents entry the author marked — no style, a field — is a heading too
            if (level is < 1 or > 9 && p.TcEntries.Count > 0)
            {
                var tc = p.TcEntries[0];
                level = tc.Level;
                if (tc.Text.Trim().Length > 0) title = tc.Text.Trim();
            }
            // Only levels 1 to 9 count as headings, and a blank title is never added.
            if (level is < 1 or > 9 || title.Length == 0) continue;
            int pageIndex = layout.PageOfParagraph(i);
            // A paragraph the layout puts on no page, or on a page missing from pageOf, gets no
            // bookmark.
            if (pageIndex < 0) continue;
            if (!pageOf.TryGetValue(pageIndex, out var page)) continue;
            while (stack.Count > 0 && stack[^1].Level >= level) stack.RemoveAt(stack.Count - 1);
            // A heading with no shallower one before it goes at the top of the outline. Each entry
            // is added opened.
            var node = (stack.Count > 0 ? stack[^1].Outline.Outlines : pdf.Outlines).Add(title, page, true);
            stack.Add((level, node));
        }
    }

    /// <summary>
    /// Only images that already carry /Interpolate are touched, and the key is set to false rather
    /// than removed.
    /// </summary>
    private static void ScrubForPdfA(PdfDocument pdf)
    {
        // a PDF/A file is one every reader draws the same, and an image asked to be interpolated
        // is redrawn by each reader as it sees fit — so the request is withdrawn.
        foreach (var item in pdf.Internals.GetAllObjects())
            if (item is PdfDictionary d && d.Elements.GetName("/Subtype") == "/Image"
                && d.Elements.ContainsKey("/Interpolate"))
                d.Elements.SetBoolean("/Interpolate", false);
    }

    private static void AddOutputIntent(PdfDocument pdf)
    {
        // the colour profile says which sRGB this is, and the output intent points at it.
        var profile = new PdfDictionary(pdf);
        // Three components: an RGB profile.
        profile.Elements.SetInteger("/N", 3);
        profile.CreateStream(SrgbProfile.Bytes);
        pdf.Internals.AddObject(profile);
        var intent = new PdfDictionary(pdf);
        intent.Elements.SetName("/Type", "/OutputIntent");
        intent.Elements.SetName("/S", "/GTS_PDFA1");
        intent.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
        intent.Elements.SetString("/RegistryName", "http://www.color.org");
        intent.Elements.SetString("/Info", "sRGB IEC61966-2.1 (TorsaLio)");
        intent.Elements.SetReference("/DestOutputProfile", profile);
        pdf.Internals.AddObject(intent);
        var intents = new PdfArray(pdf);
        // The intent must be added to the document before it has a reference to list.
        intents.Elements.Add(intent.Reference!);
        pdf.Internals.Catalog.Elements["/OutputIntents"] = intents;
    }

    // A link annotation goes on the page once: by itself while it has no reference yet,
    // by its reference once it has one.
    private static void EnsureOnPage(PdfPage page, PdfLinkAnnotation link)
    {
        for (int i = 0; i < page.Annotations.Count; i++)
            if (ReferenceEquals(page.Annotations[i], link)) return;
        // Only the annotations' own objects are compared. A link with no reference yet is added
        // through the collection; after that, only its reference is appended to the array.
        if (link.Reference is null)
        {
            page.Annotations.Add(link);
            return;
        }
        page.Annotations.Elements.Add(link.Reference);
    }

    private static void DrawUnderline(XGraphics gfx, ResolvedRunFormat f, double x, double baseline, double size, double width, string text, XFont font, XColor colour)
    {
        string style = f.UnderlineStyle;
        // The thickness is 5% of the size, never under half a point, and doubled for thick: 0.6 at
        // 12pt (thick 1.2), and 0.5 at 8pt from the floor. The line sits 11% of the size below the
        // baseline.
        double t = Math.Max(0.5, size * 0.05) * (style == "thick" ? 2 : 1);
        double y = baseline + size * 0.11;
        var pen = new XPen(colour, t);
        if (UnderlineStyles.IsDotted(style)) pen.DashStyle = XDashStyle.Dot;
        else if (style == "dotDash") pen.DashStyle = XDashStyle.DashDot;
        else if (style == "dotDotDash") pen.DashStyle = XDashStyle.DashDotDot;
        else if (UnderlineStyles.IsDashed(style)) pen.DashStyle = XDashStyle.Dash;

        void Segment(double x0, double x1)
        {
            // An empty or reversed span draws nothing, which is where a leading run of spaces
            // lands with its zero-width word.
            if (x1 <= x0) return;
            if (UnderlineStyles.IsWave(style))
            {
                var points = new List<XPoint>();
                double period = 4 * t, amplitude = t;
                // Points every half period alternate between t above and t below the line, so one
                // zigzag is 4t long. The last point is clamped to x1, and the 0.01 keeps the end
                // point despite accumulated rounding.
                for (double px = x0; px <= x1 + 0.01; px += period / 2)
                    points.Add(new XPoint(Math.Min(px, x1), y + (points.Count % 2 == 0 ? -amplitude : amplitude)));
                if (points.Count >= 2) gfx.DrawLines(pen, points.ToArray());
                if (UnderlineStyles.IsDouble(style))
                {
                    // The second wave runs 3t under the first; a straight double line uses 2.2t
                    // instead.
                    var second = points.Select(p => new XPoint(p.X, p.Y + 3 * t)).ToArray();
                    if (second.Length >= 2) gfx.DrawLines(pen, second);
                }
                return;
            }
            gfx.DrawLine(pen, x0, y, x1, y);
            if (UnderlineStyles.IsDouble(style))
                gfx.DrawLine(pen, x0, y + 2.2 * t, x1, y + 2.2 * t);
        }

        // "words" underlines the words and leaves the spaces between them bare
        if (style == "words" && text.Contains(' '))
        {
            double cx = x;
            for (int i = 0; i < text.Length;)
            {
                int end = i;
                while (end < text.Length && text[end] != ' ') end++;
                // Words and space runs are measured one by one and added up, so in this branch the
                // segments follow the measured text and width is not used.
                double wordWidth = end > i ? gfx.MeasureString(text.Substring(i, end - i), font).Width : 0;
                Segment(cx, cx + wordWidth);
                cx += wordWidth;
                int next = end;
                while (next < text.Length && text[next] == ' ') next++;
                if (next > end) cx += gfx.MeasureString(text.Substring(end, next - end), font).Width;
                i = next;
            }
            return;
        }
        Segment(x, x + width);
    }

    private static XFont GetFont(Dictionary<string, XFont> cache, ResolvedRunFormat f, HashSet<string> missing)
    {
        double size = f.FontSize;
        // a raised or lowered run is set smaller
        if (f.Vertical != default) size *= 0.65;
        var style = XFontStyleEx.Regular;
        if (f.Bold) style |= XFontStyleEx.Bold;
        if (f.Italic) style |= XFontStyleEx.Italic;
        string family = f.FontFamily;
        // the symbol fonts stand in as a serif
        if (family.Equals("Symbol", StringComparison.OrdinalIgnoreCase)
            || family.StartsWith("Wingdings", StringComparison.OrdinalIgnoreCase)
            || family.Equals("Webdings", StringComparison.OrdinalIgnoreCase))
            family = "Times New Roman";
        // The key holds the substituted family and the size to two places, so the symbol fonts
        // share one entry per size and style. A fallback is cached under the requested key, so a
        // missing family is tried once per key.
        string key = $"{family}|{size:F2}|{style}";
        if (cache.TryGetValue(key, out var font)) return font;
        try
        {
            font = new XFont(family, size, style);
        }
        catch
        {
            missing.Add(f.FontFamily);
            try { font = new XFont("Times New Roman", size, style); }
            catch { font = new XFont("Arial", size, style); }
        }
        cache[key] = font;
        return font;
    }
}
