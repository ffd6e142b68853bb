using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TorsaLio.UI;

/// <summary>
/// Keeps every window and menu on the screen it was asked onto. This is done
/// once, up here, instead of window by window. A size-to-content window taller
/// than the screen gets a scroll bar; a window whose contents are cut off at the
/// right is widened, and any window reaching past the working area is moved back.
/// </summary>
internal static class ScreenFit
{
    /// <summary>
    /// The smallest client height the app's windows are meant to fit into.
    /// </summary>
    public const double SmallestClientHeight = 690;

    public const double ChromeAllowance = 40;
    static bool _hooked;

    /// <summary>A working area used in place of the screen's; null in normal runs.</summary>
    public static Size? WorkingAreaOverride { get; set; }

    public static void Hook()
    {
        // The class handlers are static; registering them twice would fit every window twice.
        if (_hooked) return;
        _hooked = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) =>
        {
            Fit(w);
            KeyboardBackOnClose(w);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        MenuItem.SubmenuOpenedEvent.AddClassHandler<MenuItem>((_, e) =>
        {
            if (e.Source is MenuItem item) FitSubmenu(item);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    /// <summary>
    /// Gives the keyboard back to the main window's document when a dialog closes.
    /// The check runs twice - one UI queue turn after the close, and again a short
    /// beat later - so a dialog that is still opening has registered itself first.
    /// </summary>
    static void KeyboardBackOnClose(Window w)
    {
        if (Environment.GetEnvironmentVariable("TORSALIO_NODIALOGFOCUS") is "2" or "3") return;
        if (w is MainWindow) return;
        w.Closed += (_, _) =>
        {
            Dispatcher.UIThread.Post(RefocusDocument, DispatcherPriority.Background);
            DispatcherTimer.RunOnce(RefocusDocument, TimeSpan.FromMilliseconds(200));
        };
    }

    /// <summary>
    /// For each visible, active main window with no other owned dialog open and
    /// nothing holding the keyboard, focuses its document surface.
    /// </summary>
    internal static void RefocusDocument()
    {
        try
        {
            var wins = (Avalonia.Application.Current?.ApplicationLifetime as
                IClassicDesktopStyleApplicationLifetime)?.Windows;
            if (wins == null) return;
            // A snapshot, so the window list may change while looping.
            foreach (var w in wins.OfType<MainWindow>().ToList())
            {
                if (w.IsVisible && w.IsActive)
                {
                    bool others = w.OwnedWindows.Any(o => o.IsVisible);
                    var focused = w.FocusManager?.GetFocusedElement();
                    if (InputTrace.Enabled)
                        InputTrace.Log("a dialog has closed: other dialogs open "
                            + others + "; the keyboard is with "
                            + (focused == null ? "nothing" : "a " + focused.GetType().Name));
                    // Focus is taken only when no other dialog is showing and nothing holds the
                    // keyboard, so focus is not pulled away from either.
                    if (!others && focused == null)
                        w.FindControl<DocumentView>("Surface")?.Focus(NavigationMethod.Unspecified);
                }
            }
        }
        catch { }
    }

    /// <summary>The window an element (or menu popup) is part of.</summary>
    public static Window WindowOf(StyledElement e)
    {
        for (var n = e as Avalonia.LogicalTree.ILogical; n != null; n = n.LogicalParent)
            if (n is Window w) return w;
        return (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    /// <summary>The screen's usable area, in DIPs - taskbar excluded.</summary>
    public static Rect WorkingArea(Window? w)
    {
        if (WorkingAreaOverride is { } o) return new Rect(0, 0, o.Width, o.Height);
        try
        {
            var screen = (w == null ? null : w.Screens.ScreenFromWindow(w)) ?? w?.Screens.Primary;
            if (screen != null)
            {
                double s = screen.Scaling > 0 ? screen.Scaling : 1;
                var r = screen.WorkingArea;
                // The working area is in physical pixels, so 1920 by 1040 at scaling 1.25 becomes
                // 1536 by 832 DIPs.
                return new Rect(r.X / s, r.Y / s, r.Width / s, r.Height / s);
            }
        }
        catch { }
        // No screen is known - assume a small laptop screen rather than a huge one.
        return new Rect(0, 0, 1366, 730);
    }

    static double Scaling(Window? w)
    {
        try
        {
            var screen = (w == null ? null : w.Screens.ScreenFromWindow(w)) ?? w?.Screens.Primary;
            if (screen != null && screen.Scaling > 0) return screen.Scaling;
        }
        catch { }
        return 1;
    }

    /// <summary>
    /// How much of a window's frame lies outside its client area - title bar and
    /// border - measured from the running platform. The differences are clamped at zero.
    /// </summary>
    public static Size Chrome(Window w)
    {
        try
        {
            // With an override, the assumed chrome is used so results do not depend on the
            // platform's decorations.
            if (WorkingAreaOverride == null && w.FrameSize is { } f)
            {
                var c = w.ClientSize;
                // The frame is used only once it is really measured: a positive client height and
                // a frame at least that tall.
                if (c.Height > 0 && f.Height >= c.Height)
                    return new Size(Math.Max(0, f.Width - c.Width), Math.Max(0, f.Height - c.Height));
            }
        }
        catch { }
        // Before the window is opened its frame is not known yet - assume typical
        // decorations rather than claiming there are none.
        return new Size(16, ChromeAllowance);
    }

    /// <summary>The largest client area a window may take on this screen.</summary>
    public static Size MaxClient(Window w)
    {
        var wa = WorkingArea(w);
        var ch = Chrome(w);
        // For a 1366 by 730 working area and the assumed 16 by 40 chrome, this gives 1350 by 690;
        // the client area is never made smaller than 320 by 240.
        return new Size(Math.Max(320, wa.Width - ch.Width), Math.Max(240, wa.Height - ch.Height));
    }

    /// <summary>
    /// Sizes a window to a preferred size that is never larger than the screen can show.
    /// </summary>
    public static void Prefer(Window w, double width, double height)
    {
        var max = MaxClient(w);
        w.Width = Math.Min(width, max.Width);
        w.Height = Math.Min(height, max.Height);
    }

    /// <summary>
    /// Fits a window that has just opened: caps its size to the screen, gives a
    /// window sized to its content height a scroll bar when needed, widens a window
    /// whose contents are cut off, and keeps it on screen.
    /// </summary>
    public static void Fit(Window w)
    {
        try
        {
            if (w.WindowState is WindowState.Maximized or WindowState.FullScreen) return;

            var max = MaxClient(w);
            bool anchored = w.SizeToContent.HasFlag(SizeToContent.Height);

            // Fixed-size and height-to-content windows can grow on their own, so they are capped
            // with MaxHeight and MaxWidth; resizable windows only have Width and Height trimmed.
            if (!w.CanResize || anchored)
            {
                if (double.IsNaN(w.MaxHeight) || w.MaxHeight > max.Height) w.MaxHeight = max.Height;
                if (double.IsNaN(w.MaxWidth)  || w.MaxWidth  > max.Width)  w.MaxWidth  = max.Width;
            }
            if (!double.IsNaN(w.Height) && w.Height > max.Height) w.Height = max.Height;
            if (!double.IsNaN(w.Width) && w.Width > max.Width) w.Width = max.Width;
            if (anchored) EnsureScroll(w, max);

            if (!w.SizeToContent.HasFlag(SizeToContent.Width) && w is not MainWindow)
            {
                // Deferred until layout so the clipping is measured on laid-out contents; windows
                // sized to content width and the main window are not widened.
                Dispatcher.UIThread.Post(() => Widen(w, 3), DispatcherPriority.Loaded);
            }

            KeepOnScreen(w);
            // Checked again after layout, since the size may still change.
            Dispatcher.UIThread.Post(() => KeepOnScreen(w), DispatcherPriority.Loaded);
        }
        catch { }
    }

    /// <summary>
    /// Whether <see cref="Widen"/> is switched off for this launch.
    /// </summary>
    internal static bool WidenOff { get; set; }

    static void Widen(Window w, int tries)
    {
        try
        {
            if (WidenOff || Environment.GetEnvironmentVariable("TORSALIO_NOWIDEN") == "1") return;
            if (!w.IsVisible || w.WindowState != WindowState.Normal) return;
            w.UpdateLayout();
            double cut = Ui.CutOff(w, null).Item4;
            // A cut of one DIP or less is ignored.
            if (cut <= 1) return;
            double cw = !double.IsNaN(w.Width) ? w.Width : w.ClientSize.Width;
            // Client width plus the cut, rounded up and capped to the screen; a 500 DIP client cut
            // by 37.2 asks for 538.
            double want = Math.Min(Math.Ceiling(w.ClientSize.Width + cut), MaxClient(w).Width);
            if (want > cw + 0.5)
            {
                w.Width = want;
                // Shifts the window left by half the growth so it widens about its centre; the
                // growth is in DIPs and Position is in pixels, so 100 DIPs at scaling 1.5 moves it
                // 75 pixels.
                try { w.Position = new PixelPoint(w.Position.X - (int)Math.Round((want - cw) * Scaling(w) / 2), w.Position.Y); }
                catch { }
                KeepOnScreen(w);
            }
            // Widening can reveal further clipping after the next layout, so it retries; Fit
            // starts with three tries.
            if (tries > 1) Dispatcher.UIThread.Post(() => Widen(w, tries - 1), DispatcherPriority.Loaded);
        }
        catch { }
    }

    /// <summary>
    /// Wraps a window's contents in a vertical scroller when they are taller than
    /// the screen can show. Contents that already scroll, or are marked
    /// "sw-pinned-body", are left alone.
    /// </summary>
    static void EnsureScroll(Window w, Size max)
    {
        var c = w.Content as Control;
        if (c == null || c is ScrollViewer || c.Classes.Contains("sw-pinned-body")) return;
        // Measure first - wrapping it unconditionally left every small dialog
        // scrolling, with a visible bar that had nowhere to go.
        double cwid = !double.IsNaN(w.Width) ? w.Width : w.ClientSize.Width;
        // Measuring at the window's width with unbounded height yields the content's full height.
        c.Measure(new Size(cwid > 0 ? cwid : max.Width, double.PositiveInfinity));
        // Half a DIP of slack keeps rounding from adding a scroller.
        if (c.DesiredSize.Height <= max.Height + 0.5) return;
        // The content is detached from the window first, because an Avalonia control can have only
        // one parent and could not become the ScrollViewer's content while still the window's.
        w.Content = null;
        w.Content = new ScrollViewer { Content = c,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Moves a normal, visible window back inside its screen's working area.
    /// </summary>
    static void KeepOnScreen(Window w)
    {
        // An override area has no position on a real screen, so there is nothing to clamp against.
        if (WorkingAreaOverride != null) return;
        try
        {
            if (!w.IsVisible || w.WindowState != WindowState.Normal) return;
            var screen = w.Screens.ScreenFromWindow(w) ?? w.Screens.Primary;
            if (screen == null) return;
            double s = screen.Scaling > 0 ? screen.Scaling : 1;
            var frame = w.FrameSize ?? new Size(w.ClientSize.Width + 16, w.ClientSize.Height + ChromeAllowance);
            // The frame is converted to pixels and rounded up, so it is never taken as smaller
            // than it is.
            int fw = (int)Math.Ceiling(frame.Width * s), fh = (int)Math.Ceiling(frame.Height * s);
            var wa = screen.WorkingArea;
            int x = w.Position.X, y = w.Position.Y;
            // Right and bottom are clamped before left and top, so a window larger than the
            // working area ends up with its top-left corner, and its title bar, inside.
            if (x + fw > wa.Right) x = wa.Right - fw;
            if (y + fh > wa.Bottom) y = wa.Bottom - fh;
            if (x < wa.X) x = wa.X;
            if (y < wa.Y) y = wa.Y;
            if (x != w.Position.X || y != w.Position.Y) w.Position = new PixelPoint(x, y);
        }
        catch { }
    }

    /// <summary>
    /// How many DIPs a submenu attached to <paramref name="item"/> may grow to without
    /// reaching past the working area's bottom edge. For a top-level menu (a child of
    /// a Menu), the submenu opens below the header itself; for any other parent, the
    /// whole working area height less a margin is allowed.
    /// </summary>
    public static double MenuRoom(MenuItem item)
    {
        var w = WindowOf(item);
        var wa = WorkingArea(w);
        if (item.Parent is Menu)
        {
            double below, header;
            if (WorkingAreaOverride != null)
            {
                // Assumes the window's client area starts at the top of the override area, below
                // the chrome allowance.
                header = w == null ? 0 : item.TranslatePoint(new Point(0, item.Bounds.Height), w)?.Y ?? 0;
                below = wa.Height - ChromeAllowance - header;
            }
            else
            {
                double s = Scaling(w);
                // Screen pixels are divided by scaling to give DIPs.
                below = wa.Bottom - item.PointToScreen(new Point(0, item.Bounds.Height)).Y / s;
            }
            // Leaves an 8 DIP margin, and never allows less than 120.
            return Math.Max(120, below - 8);
        }
        return Math.Max(120, wa.Height - 16);
    }

    /// <summary>
    /// The body of the item's own submenu popup - the popup whose templated parent
    /// is the item.
    /// </summary>
    public static Control? SubmenuBody(MenuItem item)
        => item.GetVisualDescendants().OfType<Popup>()
            .FirstOrDefault(p => p.TemplatedParent == item)?.Child;

    /// <summary>
    /// Caps a submenu that has just opened: a tall menu is left to scroll rather than
    /// to run off the screen. Once the menu has laid out, its scrollers are returned
    /// to the top unless a selected item holds the keyboard.
    /// </summary>
    public static void FitSubmenu(MenuItem item)
    {
        try
        {
            if (SubmenuBody(item) is not Control body) return;
            double h = MenuRoom(item);
            // Set only on a change of more than half a DIP, so reopening does not force a new
            // layout.
            if (double.IsNaN(body.MaxHeight) || Math.Abs(body.MaxHeight - h) > 0.5) body.MaxHeight = h;
            double maxw = Math.Max(456, WorkingArea(WindowOf(item)).Width - 32);
            if (double.IsNaN(body.MaxWidth) || Math.Abs(body.MaxWidth - maxw) > 0.5) body.MaxWidth = maxw;
            Dispatcher.UIThread.Post(() => {
                try {
                    // Scroll offsets are reset after layout, but not while a selected child item
                    // has the keyboard, so keyboard navigation keeps its place.
                    foreach (var sv in body.GetVisualDescendants().OfType<ScrollViewer>())
                        if (sv.Offset.Y > 0.5 && !item.Items.OfType<MenuItem>().Any(mi => mi.IsSelected && mi.IsKeyboardFocusWithin))
                            sv.Offset = new Vector(sv.Offset.X, 0);
                }
                catch { }
            }, DispatcherPriority.Loaded);
        }
        catch { }
    }

    /// <summary>Caps a context menu's height to the owner's screen.</summary>
    public static void FitContextMenu(ContextMenu menu, Window owner)
    {
        try
        {
            menu.MaxHeight = Math.Max(120, WorkingArea(owner).Height - 16);
        }
        catch { }
    }
}
