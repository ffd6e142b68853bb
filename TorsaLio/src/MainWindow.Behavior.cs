using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SkiaSharp;
using TorsaLio.Layout;
using TorsaLio.Text;


namespace TorsaLio.UI;

public partial class MainWindow
{
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        var properties = point.Properties;
        InputTrace.Log($"window: press   left={properties.IsLeftButtonPressed} right={properties.IsRightButtonPressed} middle={properties.IsMiddleButtonPressed} kind={properties.PointerUpdateKind} over {e.Source?.GetType().Name}");
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        var keyboardOwner = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // Only the text's length is logged, never its characters.
        InputTrace.Log($"window: text input ({e.Text?.Length ?? 0} character(s)) goes to a {e.Source?.GetType().Name}; the keyboard is with {(keyboardOwner != null ? "a " + keyboardOwner.GetType().Name : "nothing")}");
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // A failure while reading screen details is logged by type name only and does not stop the
        // window from opening.
        try
        {
            foreach (var screen in Screens.All)
            {
                InputTrace.Log($"screen: {screen.Bounds.Width} x {screen.Bounds.Height}, working area {screen.WorkingArea.Width} x {screen.WorkingArea.Height} at {screen.WorkingArea.X},{screen.WorkingArea.Y}, scaling {screen.Scaling:0.##}{(screen.IsPrimary ? ", primary" : "")}");
            }
            // When FrameSize is null, both of its figures print empty.
            InputTrace.Log($"window: opened {ClientSize.Width:0} x {ClientSize.Height:0} at {Position.X},{Position.Y}, frame {FrameSize?.Width:0} x {FrameSize?.Height:0}");
        }
        catch (Exception problem)
        {
            InputTrace.Log($"screen: {problem.GetType().Name}");
        }
    }

    // The toolbar button is a shortcut for the menu entry.
    private Task ToolbarExportPdfAsync() => ExportPdfAsync(TorsaLio.Io.Pdf.PdfPreset.Online);

    // The window is reopened for each document.
    private void OnPreviewClosed(object? sender, EventArgs e)
    {
        _previewWindow = null;
        // Keyboard focus returns to the editor view once the preview closes.
        View.Focus();
    }

    internal static SortedDictionary<string, string> CommandMenuPaths(IEnumerable items)
    {
        // Ordinal comparison keeps the ordering of paths independent of culture.
        var paths = new SortedDictionary<string, string>(StringComparer.Ordinal);
        WalkMenu(items, "", paths);
        return paths;
    }

    // Measures the widest underline stroke of the line and the longest dark run it draws.
    internal static (int pixels, double width) QuotationFromLine(AvaloniaLine line)
    {
        var strokes = UnderlineGeometry.Strokes(line.Spans, 0, line.Spans.Count);
        // A line with no underline strokes reports a width of 0.
        double width = strokes.Count > 0 ? strokes.Max(st => st.X1 - st.X0) : 0;
        int rendered = (int)Math.Ceiling(line.Width) + 40;
        int height = (int)Math.Ceiling(line.Height) + 20;
        // The bitmap is 40 pixels wider and 20 taller than the line, and the line is drawn at (10,
        // 5), so strokes reaching past the line's measured box still land inside it.
        using var bmp = new RenderTargetBitmap(new PixelSize(rendered, height), new Vector(96, 96));
        using (var context = bmp.CreateDrawingContext(true))
        {
            context.FillRectangle(Brushes.White, new Rect(0, 0, rendered, height));
            line.Draw(context, new Point(10, 5));
        }
        using var data = new MemoryStream();
        bmp.Save(data);
        using var decoded = SKBitmap.Decode(data.ToArray());
        int longest = 0;
        // A failed decode leaves the run length at 0.
        if (decoded != null)
        {
            for (int y = 0; y < decoded.Height; y++)
            {
                int roughRun = 0;
                for (int x = 0; x < decoded.Width; x++)
                {
                    var c = decoded.GetPixel(x, y);
                    // A pixel is dark when its channel sum is under 300, an average below 100. The
                    // run count restarts on every row, so the result is the longest horizontal
                    // dark stretch.
                    if (c.Red + c.Green + c.Blue < 300) { roughRun++; if (roughRun > longest) longest = roughRun; }
                    else roughRun = 0;
                }
            }
        }
        return (longest, width);
    }

    // Paints the draw action into a small bitmap and measures its dark pixels: the longest run across,
    // the longest run down, and how many there are.
    internal static (int Longest, int Tallest, int Count) QuotationMarkPixels(Action<DrawingContext> draw)
    {
        const int width = 80, height = 30;
        using var rendered = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
        using (var context = rendered.CreateDrawingContext(true))
        {
            // The white fill makes every pixel the action leaves untouched read as light.
            context.FillRectangle(Brushes.White, new Rect(0, 0, width, height));
            draw(context);
        }
        using var data = new MemoryStream();
        rendered.Save(data);
        using var bmp = SKBitmap.Decode(data.ToArray());
        // A failed decode reports no dark pixels at all.
        if (bmp == null) return (0, 0, 0);
        bool Dark(int x, int y)
        {
            SKColor c = bmp.GetPixel(x, y);
            // Luma weights 0.299, 0.587 and 0.114 are scaled by 1000 to stay in integers. Mid grey
            // (128, 128, 128) gives 128 and counts as dark; (200, 200, 200) does not.
            return (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000 < 200;
        }
        int longest = 0;
        int count = 0;
        for (int y = 0; y < bmp.Height; y++)
        {
            int run = 0;
            for (int x = 0; x < bmp.Width; x++)
            {
                // Pixels are counted only in this row pass, so each dark pixel is counted once.
                if (Dark(x, y)) { run++; count++; longest = Math.Max(longest, run); }
                else run = 0;
            }
        }
        int tallest = 0;
        for (int x = 0; x < bmp.Width; x++)
        {
            int run = 0;
            for (int y = 0; y < bmp.Height; y++)
            {
                if (Dark(x, y)) { run++; tallest = Math.Max(tallest, run); }
                else run = 0;
            }
        }
        return (longest, tallest, count);
    }

    // The element that holds the keyboard in the given window.
    internal static IInputElement? FocusOf(Avalonia.Controls.Window window) =>
        TopLevel.GetTopLevel(window)?.FocusManager?.GetFocusedElement();

    // True when the item is drawn inside the window.
    internal static bool DrawnInside(Avalonia.Controls.Window window, object item) =>
        item is Visual visual && visual.GetVisualAncestors().Contains(window);

    // Runs a task that calls back into the dispatcher from a plain test's thread. The test thread already holds
    // the dispatcher, so an Invoke issued from here would wait on the lines the thread has stopped reading.
    internal static T OffTheTestThread<T>(Func<Task<T>> work)
    {
        var job = Task.Run(work);
        // On timeout the job is not cancelled and keeps running. A faulted job makes Wait throw an
        // AggregateException.
        if (!job.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("the copying did not end in 30 seconds");
        return job.Result;
    }

    // Runs a job off the test thread. Dispatcher.Invoke would wait on the lines the thread is already reading, which
    // would hold up every later test; the task is waited for instead, with a limit so a copying that never ends is
    // reported against this test rather than stopping the run.
    internal static T Copying<T>(Func<Task<T>> work)
    {
        var job = Task.Run(work);
        if (!job.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("the copying did not end in 30 seconds");
        return job.Result;
    }

    // Near-white counts as nothing.
    internal static bool Blank(SKColor c) => c.Red > 240 && c.Green > 240 && c.Blue > 240;
}
