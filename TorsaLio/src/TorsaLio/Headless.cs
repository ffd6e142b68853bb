/*
 * Provides helpers for headless runs: loading a document with an optional PDF reader flag and
 * layout override, draining the Win32 message queue, and describing what the clipboard holds.
 * LoadDoc sets a process-wide PdfReader flag for one load only. ClipboardProbe builds a one-line
 * text report and can write the clipboard picture to disk as PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using Avalonia.Threading;
using TorsaLio.Model;
using TorsaLio.UI;

namespace TorsaLio;

public static partial class Headless
{
    /// <summary>Layout override for headless loads: a value containing "riter"
    /// selects the Writer layout, any other value the Word layout.</summary>
    internal static string LayoutOverride;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PeekMessageW(out NativeMessage msg, nint hWnd, uint filterMin, uint filterMax, uint remove);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref NativeMessage msg);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref NativeMessage msg);

    private static Document LoadDoc(string path)
    {
        // TORSALIO_PDF=show turns on the PDF reader's ShowPages for this load.
        TorsaLio.Io.Pdf.PdfReader.ShowPages =
            string.Equals(System.Environment.GetEnvironmentVariable("TORSALIO_PDF"), "show", StringComparison.OrdinalIgnoreCase);
        // The finally block clears ShowPages even when Load throws, so the flag never carries over
        // into later loads.
        try
        {
            Document doc = TorsaLio.Io.FileFormats.Load(path);
            // The override replaces whatever layout the loaded file set; when it is null, the
            // file's own layout stays.
            if (LayoutOverride is { } lo)
                doc.LayoutModel = lo.Contains("riter", StringComparison.OrdinalIgnoreCase)
                    ? LayoutModel.Writer : LayoutModel.Word;
            return doc;
        }
        finally { TorsaLio.Io.Pdf.PdfReader.ShowPages = false; }
    }

    /// <summary>Pump pending Win32 messages.</summary>
    private static void PumpMessages()
    {
        if (!OperatingSystem.IsWindows()) return;
        // With no window handle and no filter range, this takes every queued message for the
        // calling thread; remove=1 (PM_REMOVE) dequeues each one, so the loop ends once the queue
        // is empty.
        while (PeekMessageW(out var msg, nint.Zero, 0, 0, 1))
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
    }

    /// <summary>
    /// Awaits the format list and then the image read, so the report lists formats even when no
    /// picture is found.
    /// </summary>
    private static async Task<string> ClipboardProbe(IClipboard clip, string outPath)
    {
        var sb = new System.Text.StringBuilder();
        IReadOnlyList<DataFormat> formats = await clip.GetDataFormatsAsync();
        sb.Append("formats: ").Append(string.Join(" | ", formats)).AppendLine();
        var img = await ClipboardImages.ReadAsync(clip);
        if (img == null)
        {
            sb.Append("picture: none");
            return sb.ToString();
        }
        byte[] png = img.Png;
        sb.Append($"picture: {img.Width}x{img.Height} px at {img.DpiX:0}x{img.DpiY:0} dpi, " +
                  $"PNG {png.Length} bytes, route: {img.Route}");
        if (OperatingSystem.IsWindows())
        {
            using var bmp = new System.Drawing.Bitmap(new MemoryStream(png));
            long opaque = 0, total = 0;
            // The step spaces samples so about 64 fall along the shorter side; for 640x480, 480/64
            // gives step 7. Images under 64 pixels on a side use step 1.
            int step = Math.Max(1, Math.Min(bmp.Width, bmp.Height) / 64);
            for (int y = 0; y < bmp.Height; y += step)
                for (int x = 0; x < bmp.Width; x += step)
                {
                    total++;
                    if (bmp.GetPixel(x, y).A >= 250) opaque++;
                }
            // The percentage uses integer division, so it is truncated.
            sb.Append($", opaque pixels {opaque * 100 / Math.Max(1, total)}% (sampled), " +
                      $"top-left {bmp.GetPixel(0, 0)}");
        }
        if (outPath != null)
        {
            File.WriteAllBytes(outPath, png);
            sb.Append(", saved ").Append(outPath);
        }
        return sb.ToString();
    }
}
