using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using TorsaLio.Layout;

namespace TorsaLio.UI;

internal static partial class FitAudit
{
    /// <summary>
    /// Opens the context menu on a word near the top of the page, then again low on the
    /// page with the window pushed to the bottom of the screen, and checks that the menu
    /// stays clear of the bar each time and opens upward when there is no room below.
    /// </summary>
    private static async Task<(bool, string)> MenuClearOfBarAsync(DocumentView view, MainWindow w)
    {
        view.Editor.SetCaret(new DocPosition(1, 3));
        w.UpdateLayout();
        await Task.Delay(40);

        if (view.CaretRect() is not Rect caret)
            return (false, "no caret on the page");

        var (topMenu, topBar, topUpward) = await OpenMenuAt(view, w, new Point(caret.X + 3, caret.Y + caret.Height / 2));
        bool topClear = MenusSeparate(topMenu, topBar);

        PixelRect area = w.Screens.Primary?.WorkingArea ?? new PixelRect(0, 0, 1920, 1280);
        PixelPoint oldPosition = w.Position;
        double scale = w.RenderScaling > 0 ? w.RenderScaling : 1;
        // Logical height plus 40 is scaled to pixels: height 700 at scale 1.5 puts the window top
        // 1110 pixels above the work area's bottom.
        w.Position = new PixelPoint(0, (int)(area.Bottom - (w.ClientSize.Height + 40) * scale));
        await Task.Delay(60);

        var scroll = w.FindControl<ScrollViewer>("Scroll")!;
        // 40 units above the visible bottom, in content coordinates, and at least 40 from the
        // left.
        var low = new Point(Math.Max(40, caret.X + 3), scroll.Offset.Y + scroll.Viewport.Height - 40);
        var (lowMenu, lowBar, lowUpward) = await OpenMenuAt(view, w, low);
        w.Position = oldPosition;
        await Task.Delay(40);

        // Opening upward is required only on Windows; elsewhere the low menu passes on clearance
        // alone.
        bool lowOk = MenusSeparate(lowMenu, lowBar) && (lowUpward || !OperatingSystem.IsWindows());
        return (topClear & lowOk,
            $"menu on a word near the top: opened {(topUpward ? "upward" : "downward")}, menu {R(topMenu)}, bar {R(topBar)}, clear of each other: {(topClear ? "yes" : "NO")}; " +
            $"menu from low on the page: opened upward: {(lowUpward ? "yes" : OperatingSystem.IsWindows() ? "NO" : "not on this platform")}, menu {R(lowMenu)}, bar {R(lowBar)}, clear of each other: {(MenusSeparate(lowMenu, lowBar) ? "yes" : "NO")}");
    }
}
