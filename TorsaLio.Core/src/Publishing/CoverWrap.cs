using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>
/// The lay-flat cover of a printed book, back | spine | front with the bleed round it: its geometry
/// from the trim, the page count and the paper (or the printer's own template), and the PDF itself —
/// the pictures, the spine and back text, the ISBN barcode, the check lines of a proof, and PDF/X-1a
/// where the printer asks for it.
/// </summary>
public static class CoverWrap
{
    /// <summary>KDP prints spine text only on a book of more than 79 pages.</summary>
    private const int KdpSpineTextPages = 80;

    /// <summary>The narrowest spine any printer sets type on: a quarter inch.</summary>
    private const double MinSpineTextIn = 0.25;

    /// <summary>A number with at most <paramref name="decimals"/> decimals, the invariant way.</summary>
    public static string Fmt(double value, int decimals) =>
        value.ToString("0." + new string('#', Math.Max(1, decimals)), CultureInfo.InvariantCulture);

    /// <summary>The page count the spine is set over: the document laid out, rounded up to an even
    /// count, since every leaf has two sides.</summary>
    public static int PageCount(Document doc, ILineFormatter measurer)
    {
        int pages = new Paginator(measurer).Layout(doc).PageCount;
        return pages + pages % 2;
    }

    /// <summary>
    /// The wrap's geometry. The spine comes from the template where one is given and readable, else
    /// from the pages an inch given, else from the paper's own measure. What a printer would refuse or
    /// the author should know is added to <paramref name="notes"/>.
    /// </summary>
    public static CoverGeometry Geometry(CoverWrapOptions o, List<string>? notes = null)
    {
        if (o.Pages <= 0) throw new ArgumentException(L.T("The page count must be a whole number above 0."));
        var trim = o.Trim ?? PublishingRules.Trims[0];
        bool ingram = o.Destination == Destination.IngramPrint;
        double bleed = PublishingRules.BleedIn * 72;
        double trimW = trim.WidthPt, trimH = trim.HeightPt;
        double spine;
        string source;
        if (o.Ppi is { } ppi && ppi > 0)
        {
            spine = o.Pages / ppi * 72;
            source = L.T("{0} pages an inch", Fmt(ppi, 1));
        }
        else
        {
            spine = CoverPapers.SpineIn(o.Paper, o.Pages) * 72;
            source = CoverPapers.DisplayName(o.Paper);
        }
        if (o.TemplatePath is { Length: > 0 } template)
        {
            if (TemplateSize(template) is { } size && size.Width > 2 * trimW)
            {
                // The template's width holds both panels, the spine and the bleed on both sides.
                double fromTemplate = size.Width - 2 * trimW - 2 * bleed;
                if (fromTemplate > 0)
                {
                    if (Math.Abs(fromTemplate - spine) > 0.5)
                        notes?.Add(L.T("The template's spine is {0} in where the paper's measure gives {1} in; the template's is used.",
                            Fmt(fromTemplate / 72, 4), Fmt(spine / 72, 4)));
                    spine = fromTemplate;
                    source = L.T("the template {0}", Path.GetFileName(template));
                }
            }
            else notes?.Add(L.T("The template {0} could not be read as a cover template; the paper's measure is used.", Path.GetFileName(template)));
        }
        if (!trim.Kdp && !ingram || !trim.Ingram && ingram)
            notes?.Add(L.T("{0} does not print the trim {1}.", PublishingRules.DisplayName(o.Destination), trim.Name));
        int minimum = ingram ? 18 : 24;
        if (o.Pages < minimum)
            notes?.Add(L.T("{0} prints paperbacks of {1} pages or more; this one has {2}.", PublishingRules.DisplayName(o.Destination), minimum, o.Pages));
        if (!CoverPapers.Measured(o.Paper) && o.TemplatePath is null)
            notes?.Add(L.T("This paper's spine is an estimate; the printer's template for the book decides it."));
        bool spineText = spine >= MinSpineTextIn * 72 && (ingram || o.Pages >= KdpSpineTextPages);
        if (!spineText)
            notes?.Add(ingram
                ? L.T("The spine is under a quarter inch: it carries no text.")
                : L.T("KDP sets spine text only on books of more than 79 pages."));
        double spineSafe = 0.0625 * 72;
        double safe = (ingram ? 0.25 : 0.125) * 72;
        return new CoverGeometry(2 * trimW + spine + 2 * bleed, trimH + 2 * bleed, bleed, trimW, trimH,
            spine, spineSafe, safe, spineText, o.Pages, source);
    }

    /// <summary>Writes the wrap to <paramref name="path"/> as a one-page PDF. <paramref name="face"/> is
    /// the book's body face, used where the options name none.</summary>
    public static CoverReport Write(CoverWrapOptions o, string path, string face)
    {
        var notes = new List<string>();
        var g = Geometry(o, notes);
        var fonts = PdfWriter.EnsureFonts();
        string family = !string.IsNullOrWhiteSpace(o.Face) ? o.Face : face;
        if (string.IsNullOrWhiteSpace(family) || fonts.ResolveTypeface(family, false, false) is null)
        {
            string fallback = fonts.FallbackFamily;
            if (!string.IsNullOrWhiteSpace(family)) notes.Add(L.T("The face {0} is not installed; {1} is used.", family, fallback));
            family = fallback;
        }

        using var pdf = new PdfDocument();
        pdf.Info.Title = o.SpineText.Length > 0 ? o.SpineText : L.T("Cover");
        pdf.Info.Creator = "TorsaLio";
        var page = pdf.AddPage();
        page.Width = XUnit.FromPoint(g.WidthPt);
        page.Height = XUnit.FromPoint(g.HeightPt);
        bool drewTemplate = false, spineDrawn = false, barcodeDrawn = false;
        double spineSize = 0;
        double[]? barcodeBox = null;
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            XColor Ink(Rgb c) => o.PdfX ? Cmyk(c) : XColor.FromArgb(c.R, c.G, c.B);
            gfx.DrawRectangle(new XSolidBrush(Ink(o.Background)), 0, 0, g.WidthPt, g.HeightPt);

            if (o.WholeImage is { } whole)
                Picture(gfx, whole, 0, 0, g.WidthPt, g.HeightPt, notes);
            else
            {
                if (o.BackImage is { } back) Picture(gfx, back, 0, 0, g.SpineLeft, g.HeightPt, notes);
                if (o.FrontImage is { } front) Picture(gfx, front, g.FrontLeft, 0, g.WidthPt - g.FrontLeft, g.HeightPt, notes);
            }
            var ink = new XSolidBrush(Ink(o.Ink));

            // The spine's text runs top to bottom, as English-language books read on the shelf.
            string spineText = o.SpineText.Trim();
            if (spineText.Length > 0)
            {
                if (!g.SpineTextAllowed) notes.Add(L.T("The spine text was left off: {0}", spineText));
                else
                {
                    double across = g.SpinePt - 2 * g.SpineSafePt;
                    double along = g.TrimHPt - 2 * g.SafePt;
                    double size = Math.Min(24, across * 0.7);
                    var probe = new XFont(family, Math.Max(1, size), XFontStyleEx.Regular);
                    double width = gfx.MeasureString(spineText, probe).Width;
                    if (width > along) size *= along / width;
                    if (size < 5)
                        notes.Add(L.T("The spine text does not fit the spine at a readable size and was left off."));
                    else
                    {
                        var font = new XFont(family, size, XFontStyleEx.Regular);
                        double cx = g.SpineLeft + g.SpinePt / 2, cy = g.HeightPt / 2;
                        var state = gfx.Save();
                        gfx.RotateAtTransform(90, new XPoint(cx, cy));
                        gfx.DrawString(spineText, font, ink, new XRect(cx - along / 2, cy - across / 2, along, across), XStringFormats.Center);
                        gfx.Restore(state);
                        spineDrawn = true;
                        spineSize = size;
                    }
                }
            }

            // The barcode sits at the back panel's lower outside corner, inside the safe area.
            const double boxW = 2 * 72, boxH = 1.2 * 72;
            double boxX = g.SpineLeft - g.SafePt - boxW, boxY = g.Top + g.TrimHPt - g.SafePt - boxH;
            string? ean = Ean13(o.Isbn);
            if (o.Barcode && o.Isbn.Trim().Length > 0)
            {
                if (ean is null) notes.Add(L.T("\"{0}\" is not an ISBN: no barcode was drawn.", o.Isbn));
                else
                {
                    Barcode(gfx, ean, FormatIsbn(o.Isbn), family, boxX, boxY, boxW, boxH, o.PdfX);
                    barcodeDrawn = true;
                    barcodeBox = new[] { boxX / 72, boxY / 72, boxW / 72, boxH / 72 };
                }
            }

            if (o.BackText.Trim().Length > 0)
            {
                double left = g.BackLeft + g.SafePt, top = g.Top + g.SafePt;
                double bottom = barcodeDrawn ? boxY - 12 : g.Top + g.TrimHPt - g.SafePt;
                var font = new XFont(family, o.BackTextSize > 0 ? o.BackTextSize : 10, XFontStyleEx.Regular);
                var box = new XRect(left, top, g.SpineLeft - g.SafePt - left, Math.Max(0, bottom - top));
                var lines = Wrap(gfx, o.BackText, font, box.Width);
                double lineHeight = font.GetHeight() * 1.2;
                int fits = (int)Math.Floor(box.Height / lineHeight);
                if (lines.Count > fits) notes.Add(L.T("The back text runs past the back panel: {0} of {1} lines fit.", fits, lines.Count));
                for (int i = 0; i < Math.Min(fits, lines.Count); i++)
                    gfx.DrawString(lines[i], font, ink, new XPoint(left, top + (i + 0.8) * lineHeight));
            }

            if (o.Guides)
            {
                if (o.TemplatePath is { Length: > 0 } template && File.Exists(template))
                {
                    try
                    {
                        using var form = XPdfForm.FromFile(template);
                        gfx.DrawImage(form, 0, 0, g.WidthPt, g.HeightPt);
                        drewTemplate = true;
                    }
                    catch (Exception e) { notes.Add(L.T("The template could not be drawn: {0}", e.Message)); }
                }
                // A PDF/X-1a file holds no RGB, so its proof lines are inked in CMYK too.
                var magenta = o.PdfX ? XColor.FromCmyk(0, 1, 0, 0) : XColors.Magenta;
                var pen = new XPen(magenta, 0.5);
                var safePen = new XPen(o.PdfX ? XColor.FromCmyk(1, 0, 0, 0) : XColors.Cyan, 0.5) { DashStyle = XDashStyle.Dash };
                gfx.DrawRectangle(pen, g.BleedPt, g.Top, g.WidthPt - 2 * g.BleedPt, g.TrimHPt);
                gfx.DrawLine(pen, g.SpineLeft, 0, g.SpineLeft, g.HeightPt);
                gfx.DrawLine(pen, g.FrontLeft, 0, g.FrontLeft, g.HeightPt);
                gfx.DrawRectangle(safePen, g.BackLeft + g.SafePt, g.Top + g.SafePt, g.TrimWPt - 2 * g.SafePt, g.TrimHPt - 2 * g.SafePt);
                gfx.DrawRectangle(safePen, g.FrontLeft + g.SafePt, g.Top + g.SafePt, g.TrimWPt - 2 * g.SafePt, g.TrimHPt - 2 * g.SafePt);
                var label = new XFont(family, 7, XFontStyleEx.Regular);
                var labelInk = new XSolidBrush(magenta);
                gfx.DrawString(L.T("BACK"), label, labelInk, new XPoint(g.BackLeft + g.SafePt, g.Top + g.SafePt - 2));
                gfx.DrawString(L.T("FRONT"), label, labelInk, new XPoint(g.FrontLeft + g.SafePt, g.Top + g.SafePt - 2));
                gfx.DrawString(L.T("SPINE {0} in", Fmt(g.SpineIn, 4)), label, labelInk, new XPoint(g.SpineLeft + 1, g.Top - 2));
            }
        }

        if (o.PdfX)
        {
            pdf.Version = 13;
            PdfX.SetBoxes(page, g.BleedPt, g.BleedPt, g.WidthPt - 2 * g.BleedPt, g.TrimHPt, true);
            int converted = PdfX.ConvertImages(pdf, notes);
            PdfX.Mark(pdf, o.IccProfilePath, notes);
            notes.Add(PdfX.Summary(converted, o.IccProfilePath));
        }
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        pdf.Save(path);
        if (o.PdfX) PdfX.ScrubGroups(path);
        var report = new CoverReport
        {
            Geometry = g with { TemplateDrawn = drewTemplate },
            SpineTextDrawn = spineDrawn,
            BarcodeDrawn = barcodeDrawn,
            SpineTextSize = spineSize,
            BarcodeBoxIn = barcodeBox,
        };
        report.Notes.AddRange(notes);
        return report;
    }

    /// <summary>The first page's size of a template PDF, in points; null when it cannot be read.</summary>
    private static (double Width, double Height)? TemplateSize(string path)
    {
        try
        {
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfDocumentOpenMode.Import);
            if (doc.PageCount == 0) return null;
            var p = doc.Pages[0];
            return (p.Width.Point, p.Height.Point);
        }
        catch { return null; }
    }

    /// <summary>A picture cover-fitted to a box: scaled to fill it, its overflow cropped.</summary>
    private static bool Picture(XGraphics gfx, string file, double x, double y, double w, double h, List<string> notes)
    {
        if (!File.Exists(file))
        {
            notes.Add(L.T("The picture {0} was not found; the panel carries the flat colour.", file));
            return false;
        }
        try
        {
            using var image = XImage.FromFile(file);
            double scale = Math.Max(w / image.PointWidth, h / image.PointHeight);
            double iw = image.PointWidth * scale, ih = image.PointHeight * scale;
            var state = gfx.Save();
            gfx.IntersectClip(new XRect(x, y, w, h));
            gfx.DrawImage(image, x + (w - iw) / 2, y + (h - ih) / 2, iw, ih);
            gfx.Restore(state);
            return true;
        }
        catch (Exception e)
        {
            notes.Add(L.T("The picture {0} could not be read: {1}", Path.GetFileName(file), e.Message));
            return false;
        }
    }

    private static List<string> Wrap(XGraphics gfx, string text, XFont font, double width)
    {
        var lines = new List<string>();
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string tried = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && gfx.MeasureString(tried, font).Width > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = tried;
            }
            lines.Add(line);
        }
        return lines;
    }

    private static XColor Cmyk(Rgb c)
    {
        var (cy, m, y, k) = PdfX.ToCmyk(c.R, c.G, c.B);
        return XColor.FromCmyk(cy / 255.0, m / 255.0, y / 255.0, k / 255.0);
    }

    /// <summary>The thirteen digits of an ISBN's EAN, its check digit checked (an ISBN-10 is carried
    /// over under 978); null where the text is no ISBN.</summary>
    internal static string? Ean13(string? isbn)
    {
        if (string.IsNullOrWhiteSpace(isbn)) return null;
        string s = new(isbn.Where(c => char.IsDigit(c) || c is 'X' or 'x').ToArray());
        if (s.Length == 10)
        {
            if (!s[..9].All(char.IsDigit)) return null;
            int sum10 = 0;
            for (int i = 0; i < 10; i++) sum10 += (10 - i) * (s[i] is 'X' or 'x' ? 10 : s[i] - '0');
            if (sum10 % 11 != 0) return null;
            string body = "978" + s[..9];
            return body + EanCheck(body);
        }
        if (s.Length != 13 || !s.All(char.IsDigit)) return null;
        return EanCheck(s[..12]) == s[12] ? s : null;
    }

    private static char EanCheck(string twelve)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++) sum += (twelve[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (char)('0' + (10 - sum % 10) % 10);
    }

    private static string FormatIsbn(string isbn) => "ISBN " + isbn.Trim();

    // EAN-13's digit patterns (1 a dark module): the left half's odd (L) and even (G) sets, the right
    // half's R set, and which set each left digit takes by the first digit.
    private static readonly string[] LSet = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static readonly string[] GSet = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
    private static readonly string[] RSet = { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
    private static readonly string[] Parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    /// <summary>The 95 modules of an EAN-13.</summary>
    internal static string Modules(string ean)
    {
        var sb = new System.Text.StringBuilder("101");
        string parity = Parity[ean[0] - '0'];
        for (int i = 1; i <= 6; i++) sb.Append(parity[i - 1] == 'L' ? LSet[ean[i] - '0'] : GSet[ean[i] - '0']);
        sb.Append("01010");
        for (int i = 7; i <= 12; i++) sb.Append(RSet[ean[i] - '0']);
        sb.Append("101");
        return sb.ToString();
    }

    /// <summary>The barcode on a white box: the ISBN above it, the EAN's digits below.</summary>
    private static void Barcode(XGraphics gfx, string ean, string isbnLine, string family, double x, double y, double w, double h, bool cmyk)
    {
        var black = new XSolidBrush(cmyk ? XColor.FromCmyk(0, 0, 0, 1) : XColors.Black);
        gfx.DrawRectangle(new XSolidBrush(cmyk ? XColor.FromCmyk(0, 0, 0, 0) : XColors.White), x, y, w, h);
        string modules = Modules(ean);
        // Eleven modules of quiet zone to the left, seven to the right, as the standard asks.
        double module = (w - 12) / (95 + 18);
        double left = x + 6 + 11 * module;
        var small = new XFont(family, 9, XFontStyleEx.Regular);
        gfx.DrawString(isbnLine, small, black, new XRect(x, y + 3, w, 12), XStringFormats.TopCenter);
        double barTop = y + 17, barHeight = h - 17 - 14;
        for (int i = 0; i < modules.Length; i++)
            if (modules[i] == '1')
                gfx.DrawRectangle(black, left + i * module, barTop, module, barHeight);
        gfx.DrawString(ean, small, black, new XRect(x, barTop + barHeight + 1, w, 12), XStringFormats.TopCenter);
    }
}
