using Avalonia;
using Avalonia.Media.Imaging;
using TorsaLio.Layout;
using TorsaLio.UI;

namespace TorsaLio.Platform;

/// <summary>
/// Printing on Windows through its installed printers (System.Drawing.Printing): each leaf drawn by
/// the page view's own print painter at 300 dots an inch and put on the sheet at its true size,
/// centred.
/// </summary>
public static class WindowsPrinter
{
    /// <summary>A print job: the printer, the copies, the first and last leaf (from 1) and whether
    /// copies are collated. The CUPS door takes the same job.</summary>
    public sealed record Job(string Printer, int Copies, int FromPage, int ToPage, bool Collate);

    private const double Dpi = 300;

    /// <summary>The installed printers; none off Windows.</summary>
    public static IReadOnlyList<string> Printers()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        try { return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Windows' default printer, or null.</summary>
    public static string? DefaultPrinter()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var settings = new System.Drawing.Printing.PrinterSettings();
            return settings.IsDefaultPrinter && settings.PrinterName.Length > 0 ? settings.PrinterName : null;
        }
        catch { return null; }
    }

    /// <summary>Prints the job's leaves of <paramref name="layout"/>; returns how many leaves were
    /// sent. Runs on the UI thread, where the page view can draw.</summary>
    public static int Print(DocumentView view, DocumentLayout layout, Job job)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(TorsaLio.L10n.L.T("Printing through Windows' printers needs Windows."));
        int from = Math.Clamp(job.FromPage, 1, Math.Max(1, layout.PageCount));
        int to = Math.Clamp(job.ToPage, from, Math.Max(1, layout.PageCount));
        if (layout.PageCount == 0) return 0;
        // Every leaf is drawn before the spooler asks for it, since it asks on a thread of its own.
        var pictures = new List<byte[]>();
        for (int i = from - 1; i < to; i++) pictures.Add(Render(view, layout.Pages[i]));

        using var document = new System.Drawing.Printing.PrintDocument();
        document.PrinterSettings.PrinterName = job.Printer;
        document.PrinterSettings.Copies = (short)Math.Clamp(job.Copies, 1, short.MaxValue);
        document.PrinterSettings.Collate = job.Collate;
        document.DocumentName = string.IsNullOrWhiteSpace(layout.Document.Info.Title) ? "TorsaLio" : layout.Document.Info.Title;
        document.OriginAtMargins = false;
        int next = 0;
        document.PrintPage += (_, e) =>
        {
            var page = layout.Pages[from - 1 + next];
            using var stream = new MemoryStream(pictures[next]);
            using var image = System.Drawing.Image.FromStream(stream);
            var g = e.Graphics!;
            g.PageUnit = System.Drawing.GraphicsUnit.Point;
            // PageBounds count in hundredths of an inch; the sheet's hard margins are taken off so
            // the page stands in the middle of the paper, not of its printable area.
            double sheetW = e.PageBounds.Width * 0.72, sheetH = e.PageBounds.Height * 0.72;
            float x = (float)((sheetW - page.Width) / 2 - e.PageSettings.HardMarginX * 0.72);
            float y = (float)((sheetH - page.Height) / 2 - e.PageSettings.HardMarginY * 0.72);
            g.DrawImage(image, new System.Drawing.RectangleF(x, y, (float)page.Width, (float)page.Height));
            next++;
            e.HasMorePages = next < pictures.Count;
        };
        document.Print();
        return pictures.Count;
    }

    /// <summary>One leaf as a PNG at 300 dots an inch, drawn by the view's print painter.</summary>
    private static byte[] Render(DocumentView view, PageLayout page)
    {
        var size = new PixelSize(Math.Max(1, (int)Math.Ceiling(page.Width * Dpi / 72)), Math.Max(1, (int)Math.Ceiling(page.Height * Dpi / 72)));
        using var bitmap = new RenderTargetBitmap(size, new Vector(Dpi, Dpi));
        using (var context = bitmap.CreateDrawingContext())
        // The painter counts in points; a device-independent pixel is 1/96 inch.
        using (context.PushTransform(Matrix.CreateScale(96.0 / 72, 96.0 / 72)))
            view.RenderPageForPrint(context, page);
        using var png = new MemoryStream();
        bitmap.Save(png);
        return png.ToArray();
    }
}
