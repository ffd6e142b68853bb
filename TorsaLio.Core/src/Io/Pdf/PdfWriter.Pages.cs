using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.UniversalAccessibility;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Io.Pdf;

public static partial class PdfWriter
{
    /// <summary>
    /// Writes a laid-out document to <paramref name="path"/>: each page in the range the options
    /// ask for, its decorations, frames, pictures and lines drawn where the layout put them, in the
    /// fonts <see cref="EnsureFonts"/> resolves. Faults of a page or a picture go to the report.
    /// </summary>
    public static PdfReport Write(DocumentLayout layout, string path, PdfExportOptions options)
    {
        RequireFinished(layout);
        EnsureFonts();
        var report = new PdfReport();
        var doc = layout.Document;
        var pdf = new PdfDocument();
        pdf.Version = Math.Clamp(options.Version, 12, 20);
        pdf.Info.Title = doc.Info.Title ?? "";
        pdf.Info.Author = doc.Info.Author ?? "";
        pdf.Info.Subject = doc.Info.Subject ?? "";
        pdf.Info.Keywords = doc.Info.Keywords ?? "";
        pdf.Info.Creator = "TorsaLio";
        // The archive and tagged records are written into the metadata after saving, in place:
        // padded keywords make the room for them, and the patch trims them again.
        if (options.Tagged || options.PdfA is { } claim && claim != PdfAConformance.None)
            pdf.Info.Keywords = (doc.Info.Keywords ?? "") + new string(' ', PdfXmp.KeywordsPadding);
        if (!string.IsNullOrWhiteSpace(doc.Info.Language))
            pdf.Internals.Catalog.Elements.SetString("/Lang", doc.Info.Language.Trim());
        if (options.Tagged || options.Links)
        {
            // A reader opens the file under its title rather than its file name.
            pdf.ViewerPreferences.DisplayDocTitle = true;
        }

        int from = Math.Max(1, options.FromPage ?? 1), to = Math.Min(layout.Pages.Count, options.ToPage ?? layout.Pages.Count);
        var pictures = new PictureSet(options.EffectivePictures);
        var fonts = new Dictionary<string, XFont>(StringComparer.Ordinal);
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var images = new Dictionary<ImageData, XImage>(ReferenceEqualityComparer.Instance);
        var pageOf = new Dictionary<int, PdfPage>();
        PdfTagger? tagger = null;
        if (options.Tagged)
        {
            // The structure is built as the pages are drawn; the manager must see every page added.
            var ua = UAManager.ForDocument(pdf);
            if (!string.IsNullOrWhiteSpace(doc.Info.Language)) ua.SetDocumentLanguage(doc.Info.Language.Trim());
            tagger = new PdfTagger(ua.StructureBuilder, doc, report.Warnings);
        }

        for (int i = from - 1; i < to; i++)
        {
            var layoutPage = layout.Pages[i];
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(layoutPage.Width);
            page.Height = XUnit.FromPoint(layoutPage.Height);
            pageOf[i] = page;
            report.Pages++;
            if (layoutPage.IsBlank) { report.BlankPages++; continue; }
            try
            {
                using var gfx = XGraphics.FromPdfPage(page);
                // Rules, borders and shading are the page's furniture, not its reading.
                tagger?.BeginArtifact();
                foreach (var d in layoutPage.Decorations) DrawDecoration(gfx, d);
                tagger?.End();
                foreach (var frame in layoutPage.Frames.Concat(layoutPage.NoWrapFrames))
                    if (frame.Frame?.Image is { } picture)
                    {
                        var rect = new XRect(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top);
                        void Paint() => DrawPicture(gfx, images, pictures, report, picture, rect.X, rect.Y, rect.Width, rect.Height);
                        if (tagger is null) Paint();
                        else tagger.Figure(picture.Decorative ? null : picture.Description, rect, Paint);
                    }
                // Running heads and feet, and a table's header row repeated on a later page, are
                // artifacts of the page, not its reading.
                var furniture = new HashSet<LineBox>(layoutPage.HeaderLines.Concat(layoutPage.FooterLines), ReferenceEqualityComparer.Instance);
                foreach (var lb in layoutPage.AllLines)
                {
                    var spans = lb.Line.Spans;
                    void Draw(int a, int b) => DrawSpans(gfx, lb, a, b, fonts, missing, images, pictures, report);
                    (PdfLinkAnnotation Link, string Alt)? LinkAt(int k)
                    {
                        if (!options.Links || k >= spans.Count || spans[k].Format.Hyperlink is not { Length: > 0 } target || spans[k].Width <= 0)
                            return null;
                        var link = MakeLink(layout, page, lb, spans[k], target, from, to);
                        return link is null ? null : (link, spans[k].Text.Trim().Length > 0 ? spans[k].Text.Trim() : target);
                    }
                    if (tagger is null || furniture.Contains(lb) || lb.IsRepeatedHeader)
                    {
                        tagger?.BeginArtifact();
                        Draw(0, spans.Count);
                        tagger?.End();
                        for (int k = 0; k < spans.Count; k++)
                            if (LinkAt(k) is { } made) EnsureOnPage(page, made.Link);
                        continue;
                    }
                    tagger.Line(lb, Draw, k => ImageAt(lb, k), LinkAt, link => EnsureOnPage(page, link));
                }
                tagger?.EndPage();
            }
            catch (Exception ex)
            {
                report.Warnings.Add(L.T("Page {0} could not be drawn completely ({1}).", i + 1, ex.Message));
            }
        }
        tagger?.EndDocument();
        if (pdf.PageCount == 0)
        {
            // A file needs a page; a document with nothing in the range gets one blank page.
            pdf.AddPage();
            report.Pages++; report.BlankPages++;
        }

        if (options.Outline || options.Links)
            try { AddOutline(pdf, layout, pageOf); } catch { }
        foreach (var family in missing)
            report.Warnings.Add(L.T("The font \"{0}\" is not installed here; its text was set in another font.", family));
        report.Warnings.AddRange(pictures.Notes());

        if (options.PdfA is { } conformance && conformance != PdfAConformance.None)
        {
            ScrubForPdfA(pdf);
            if (!options.PdfX) AddOutputIntent(pdf);
        }
        if (options.PdfX)
        {
            foreach (var page in pdf.Pages) PdfX.SetBoxes(page, 0, 0, page.Width.Point, page.Height.Point, false);
            PdfX.ConvertImages(pdf, report.Warnings);
            PdfX.Mark(pdf, options.IccProfilePath, report.Warnings);
        }

        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Written beside the target first, so a failed export leaves an earlier file as it was.
        string temp = path + ".tmp";
        pdf.Save(temp);
        File.Move(temp, path, overwrite: true);

        if (options.PdfX) PdfX.ScrubGroups(path);
        if ((options.PdfA is { } pa && pa != PdfAConformance.None) || options.Tagged)
        {
            if (!PdfXmp.Patch(path, doc.Info.Title ?? "", doc.Info.Author ?? "", doc.Info.Subject ?? "",
                    doc.Info.Language ?? "", options.PdfA ?? PdfAConformance.None, options.Tagged, out var problem)
                && options.PdfA is { } claimed && claimed != PdfAConformance.None)
                report.Warnings.Add(L.T("The archive record could not be written into the file ({0}).", problem ?? ""));
        }
        if (!PdfStreams.Off) PdfStreams.Complete(path, out _);
        return report;
    }

    /// <summary>The page a bookmark's paragraph is laid on; -1 where there is none.</summary>
    private static int BookmarkPage(DocumentLayout layout, string name)
    {
        var paras = layout.Document.Paragraphs;
        for (int i = 0; i < paras.Count; i++)
            if (paras[i].BookmarkMarks.Any(b => b.IsStart && string.Equals(b.Name, name, StringComparison.Ordinal)))
                return layout.PageOfParagraph(i);
        return -1;
    }

    // A rectangle of the layout (top-left origin) in the page's own coordinates (bottom-left).
    private static PdfRectangle ToPdf(PdfPage page, XRect r)
        => new(new XPoint(r.X, page.Height.Point - r.Y - r.Height), new XPoint(r.X + r.Width, page.Height.Point - r.Y));

    private static XColor ToX(Rgb c) => XColor.FromArgb(c.R, c.G, c.B);

    private static void DrawDecoration(XGraphics gfx, Decoration d)
    {
        if (d.Fill)
        {
            gfx.DrawRectangle(new XSolidBrush(ToX(d.Color)), d.X, d.Y, d.Width, d.Height);
            return;
        }
        var pen = new XPen(ToX(d.Color), Math.Max(0.1, d.Thickness));
        if (d.IsBorder) { gfx.DrawRectangle(pen, d.X, d.Y, d.Width, d.Height); return; }
        // A rule runs along its longer side, as the page view draws it.
        if (d.Height > d.Width) gfx.DrawLine(pen, d.X, d.Y, d.X, d.Y + d.Height);
        else gfx.DrawLine(pen, d.X, d.Y, d.X + d.Width, d.Y);
    }

    private static void DrawPicture(XGraphics gfx, Dictionary<ImageData, XImage> images, PictureSet pictures, PdfReport report,
        ImageData picture, double x, double y, double w, double h)
    {
        if (w <= 0 || h <= 0) return;
        if (!images.TryGetValue(picture, out var image))
        {
            try
            {
                var prepared = pictures.Prepare(picture, w, h);
                image = XImage.FromStream(new MemoryStream(prepared.Bytes));
            }
            catch
            {
                report.Warnings.Add(string.IsNullOrWhiteSpace(picture.Description)
                    ? L.T("A picture could not be put into the PDF.")
                    : L.T("The picture \"{0}\" could not be put into the PDF.", picture.Description));
                image = null!;
            }
            images[picture] = image;
        }
        if (image is not null) gfx.DrawImage(image, x, y, w, h);
    }

    /// <summary>A picture span of a line, as the tags describe it.</summary>
    private static (string Alt, XRect Rect, bool Decorative)? ImageAt(LineBox lb, int k)
    {
        var spans = lb.Line.Spans;
        if (k >= spans.Count || spans[k].Kind != RunKind.Image || spans[k].Image is not { } picture) return null;
        var rect = lb.Line is ImageLine im
            ? new XRect(lb.X, lb.Y, im.Width, im.Height)
            : new XRect(lb.X + spans[k].X, lb.Baseline - spans[k].Height, spans[k].Width, spans[k].Height);
        return (picture.Description, rect, picture.Decorative);
    }

    /// <summary>The link annotation over a span: a web address, or a bookmark's page in the
    /// range written; null where the bookmark is not in it.</summary>
    private static PdfLinkAnnotation? MakeLink(DocumentLayout layout, PdfPage page, LineBox lb, PositionedSpan s, string target, int from, int to)
    {
        var f = s.Format;
        var rect = ToPdf(page, new XRect(lb.X + s.X, lb.Baseline - f.FontSize * 0.9, s.Width, f.FontSize * 1.2));
        if (!target.StartsWith('#')) return PdfLinkAnnotation.CreateWebLink(rect, target);
        int at = BookmarkPage(layout, target[1..]);
        return at >= from - 1 && at < to ? PdfLinkAnnotation.CreateDocumentLink(rect, at - (from - 1) + 1) : null;
    }

    /// <summary>Draws the spans from..to of a line where the layout put them.</summary>
    private static void DrawSpans(XGraphics gfx, LineBox lb, int from, int to, Dictionary<string, XFont> fonts, HashSet<string> missing,
        Dictionary<ImageData, XImage> images, PictureSet pictures, PdfReport report)
    {
        if (lb.Line is ImageLine im)
        {
            if (from == 0 && to > 0) DrawPicture(gfx, images, pictures, report, im.Image, lb.X, lb.Y, im.Width, im.Height);
            return;
        }
        double baseline = lb.Baseline;
        var spans = lb.Line.Spans;
        for (int k = from; k < to && k < spans.Count; k++)
        {
            var s = spans[k];
            var f = s.Format;
            double left = lb.X + s.X;
            if (s.Kind == RunKind.Image)
            {
                if (s.Image is { } picture && s.Width > 0 && s.Height > 0)
                    DrawPicture(gfx, images, pictures, report, picture, left, baseline - s.Height, s.Width, s.Height);
                continue;
            }
            if (f.Highlight is { } mark && s.Width > 0)
                gfx.DrawRectangle(new XSolidBrush(ToX(mark)), left, baseline - f.FontSize * 0.8, s.Width, f.FontSize);
            string text = Shown(s.Text, f);
            var font = GetFont(fonts, f, missing);
            // Raised text sits a third of the size up, lowered text a seventh down.
            double y = f.Vertical switch
            {
                VerticalPosition.Superscript => baseline - f.FontSize * 0.33,
                VerticalPosition.Subscript => baseline + f.FontSize * 0.14,
                _ => baseline,
            };
            if (text.Trim().Length > 0 && f.FontSize > 0)
                gfx.DrawString(text, font, new XSolidBrush(ToX(f.Color)), left, y, XStringFormats.BaseLineLeft);
            if (s.Width <= 0 || s.Kind == RunKind.Tab && !f.Underline) continue;
            if (f.Underline)
                DrawUnderline(gfx, f, left, y, f.FontSize, s.Width, text, font, ToX(f.UnderlineColor ?? f.Color));
            double rule = Math.Max(0.5, f.FontSize / 18);
            if (f.Strike || f.DoubleStrike)
                gfx.DrawLine(new XPen(ToX(f.Color), rule), left, y - f.FontSize * 0.3, left + s.Width, y - f.FontSize * 0.3);
            if (f.DoubleStrike)
                gfx.DrawLine(new XPen(ToX(f.Color), rule), left, y - f.FontSize * 0.3 - rule * 2, left + s.Width, y - f.FontSize * 0.3 - rule * 2);
        }
    }

    /// <summary>The span's text as printed: capitals where the format asks, control characters and
    /// object marks left out.</summary>
    internal static string Shown(string text, ResolvedRunFormat f)
    {
        var shown = new string(text.Where(c => c >= ' ' && c != '\uFFFC' && c != '\u00AD').ToArray());
        return f.AllCaps || f.SmallCaps ? shown.ToUpper(CultureInfo.InvariantCulture) : shown;
    }
}
