using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// The audit's hands and eyes: keys and clicks sent through the window as the headless
/// platform delivers them, and the places on the screen of text and pictures, read from the
/// view's layout without moving the caret.
/// </summary>
internal static partial class FitAudit
{
    /// <summary>Presses and lets go of one key with the given modifiers, then lets the window act on it.</summary>
    private static async Task KeyAsync(MainWindow w, Key key, PhysicalKey physical, RawInputModifiers modifiers, string? symbol)
    {
        w.KeyPress(key, modifiers, physical, symbol);
        await Task.Delay(30);
        w.KeyRelease(key, modifiers, physical, symbol);
        await Task.Delay(60);
    }

    /// <summary>
    /// The Invoke a screen reader reaches on a control's peer. Avalonia hands out no Invoke
    /// provider for a menu item that holds a submenu, though the item's own peer carries one,
    /// so the peer itself is taken then.
    /// </summary>
    private static Avalonia.Automation.Provider.IInvokeProvider InvokerOf(Control c)
    {
        var peer = AutomationPeerOf(c);
        return peer.GetProvider<Avalonia.Automation.Provider.IInvokeProvider>()
            ?? peer as Avalonia.Automation.Provider.IInvokeProvider
            ?? throw new InvalidOperationException(c.GetType().Name + " cannot be invoked");
    }

    /// <summary>A left click at a point in window coordinates: press, a pause, release.</summary>
    private static async Task ClickAsync(MainWindow w, Point at)
    {
        w.MouseDown(at, MouseButton.Left);
        await Task.Delay(30);
        w.MouseUp(at, MouseButton.Left);
        await Task.Delay(80);
    }

    /// <summary>
    /// Where a place in the text stands in the view: the caret box the layout gives for it,
    /// in view coordinates. Null when the place has no page on the screen yet.
    /// </summary>
    private static Rect? SpotOn(DocumentView view, DocPosition p)
    {
        var box = view.Layout.CaretAt(view.Editor.Context, p);
        if (box is not { } b) return null;
        var page = view.PageRect(b.Page);
        if (page.Width <= 0) return null;
        // The view draws points at 96/72 pixels a point, times the zoom.
        double scale = view.Zoom * 96.0 / 72.0;
        return new Rect(page.X + b.X * scale, page.Y + b.Y * scale, 1, b.Height * scale);
    }

    /// <summary>A point on a place in the text, in the window's coordinates: just right of the place, half way down its line.</summary>
    internal static Point? PointOn(DocPosition p, DocumentView view)
    {
        if (SpotOn(view, p) is not { } r || TopLevel.GetTopLevel(view) is not { } top) return null;
        return view.TranslatePoint(new Point(r.X + 1, r.Y + r.Height / 2), top);
    }

    /// <summary>
    /// The place in the view of the picture at a place in the body text: a line of its own or a
    /// picture among words, as the view draws its outline. Null when no line holds it.
    /// </summary>
    private static Rect? PictureRectOn(DocumentView view, DocPosition at)
    {
        double scale = view.Zoom * 96.0 / 72.0;
        var pages = view.Layout.Pages;
        for (int pi = 0; pi < pages.Count; pi++)
            foreach (var lb in pages[pi].Lines)
            {
                if (lb.ParagraphIndex != at.Paragraph || lb.IsCell || lb.IsFrame) continue;
                var page = view.PageRect(pi);
                if (lb.Line is ImageLine img && img.Start == at.Offset)
                    return new Rect(page.X + lb.X * scale, page.Y + lb.Y * scale, img.Width * scale, img.Height * scale);
                var span = lb.Line.Spans.FirstOrDefault(s => s.Kind == RunKind.Image && s.Image is not null && s.Start == at.Offset);
                // A picture among words stands on the baseline, its top its height above it.
                if (span is not null)
                    return new Rect(page.X + (lb.X + span.X) * scale, page.Y + (lb.Baseline - span.Height) * scale,
                        span.Width * scale, span.Height * scale);
            }
        return null;
    }

    /// <summary>
    /// A left click at a point in the view, sent through the window as a press and a release.
    /// Reports what the editor holds after the press and after the release, and whether a menu
    /// (where the spelling suggestions are offered) came up.
    /// </summary>
    private static (string first, string second, bool promptVisible) SimulateClickPair(MainWindow w, DocumentView view, Point at)
    {
        var p = view.TranslatePoint(at, w) ?? at;
        int menus = w.ContextOpens;
        w.MouseMove(p);
        w.MouseDown(p, MouseButton.Left);
        var first = Held(view);
        w.MouseUp(p, MouseButton.Left);
        w.UpdateLayout();
        var second = Held(view);
        bool prompt = w.ContextOpens != menus || w.OpenContext?.IsOpen == true;
        return (first, second, prompt);

        static string Held(DocumentView v)
        {
            var ed = v.Editor;
            var what = ed.SelectedPicture != null ? "a picture" : ed.Selection.IsEmpty ? "the caret" : "a selection";
            return $"{what} at {ed.Selection.Start.Paragraph}:{ed.Selection.Start.Offset}";
        }
    }

    /// <summary>
    /// Opens the right-click menu at a point in the view and measures it and the mini toolbar
    /// beside it, both in screen pixels so a menu in its own popup compares with the bar in the
    /// window. The menu opened upward when its bottom is at or above the click. Both are shut again.
    /// </summary>
    private static async Task<(Rect? menu, Rect? bar, bool upward)> OpenMenuAt(DocumentView view, MainWindow w, Point inView)
    {
        var at = view.TranslatePoint(inView, w) ?? inView;
        w.MouseMove(at);
        w.MouseDown(at, MouseButton.Right);
        await Task.Delay(40);
        w.MouseUp(at, MouseButton.Right);
        await Task.Delay(250);
        w.UpdateLayout();
        var menu = w.OpenContext is { IsOpen: true } open ? OnScreen(open) : null;
        var bar = w.FindControl<Border>("MiniBar") is { IsVisible: true } mini ? OnScreen(mini) : null;
        var clickY = w.PointToScreen(at).Y;
        bool upward = menu is { } m && m.Bottom <= clickY + 1;
        w.OpenContext?.Close();
        await Task.Delay(80);
        return (menu, bar, upward);

        static Rect? OnScreen(Control c)
        {
            if (c.Bounds.Width <= 0 || c.Bounds.Height <= 0) return null;
            try
            {
                var a = c.PointToScreen(new Point(0, 0));
                var b = c.PointToScreen(new Point(c.Bounds.Width, c.Bounds.Height));
                return new Rect(a.X, a.Y, b.X - a.X, b.Y - a.Y);
            }
            catch (InvalidOperationException) { return null; }
        }
    }
}
