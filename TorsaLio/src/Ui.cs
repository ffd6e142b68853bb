using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// Small helpers that keep dialog construction readable and consistent: a labelled
/// row, a number box, a check box, a button row at the bottom, and the common
/// "enter runs the default" wiring.
internal static class Ui
{
    public const string ButtonRowClass = "sw-dialog-buttons";
    public const string PinnedBodyClass = "sw-pinned-body";

    public const char ParagraphIndent = '\u2003';

    static Control Wrap(Control content)
    {
        Control? pin = null;
        // A panel whose only child is the button row keeps it and simply scrolls.
        if (content is Panel p && p.Children.Count > 1)
        {
            var last = p.Children[^1];
            if (last is Control c && c.Classes.Contains(ButtonRowClass))
            {
                // Taken out of the panel before it joins the dock, because a control can have only
                // one parent.
                p.Children.RemoveAt(p.Children.Count - 1);
                pin = c;
            }
        }

        var scroller = new ScrollViewer
        {
            Content          = new Border
            {
                Padding = new Thickness(16, 16, 16, pin is null ? 16 : 4),
                Child   = content,
            },
            VerticalScrollBarVisibility   = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        if (pin is null) return scroller;

        pin.Margin = new Thickness(16, 8, 16, 14);
        var dock = new DockPanel { LastChildFill = true };
        dock.Classes.Add(PinnedBodyClass);
        // The row is added before the scroller, so with LastChildFill the scroller takes whatever
        // height is left above the pinned row.
        DockPanel.SetDock(pin, Dock.Bottom);
        dock.Children.Add(pin);
        dock.Children.Add(scroller);
        return dock;
    }

    /// <summary>
    /// Finds the scroller in either shape Wrap returns. Anything else gives null.
    /// </summary>
    public static ScrollViewer? ScrollerOf(object? body) => body switch
    {
        ScrollViewer s            => s,
        DockPanel { Classes: var c } d when c.Contains(PinnedBodyClass)
            => d.Children.OfType<ScrollViewer>().FirstOrDefault(),
        _ => null,
    };

    public static Control Scrolling(Control content) => Wrap(content);

    public static void Replace(Window w, Control content)
    {
        w.Content = Wrap(content);
        // Layout is forced so the new tree exists before naming. A failing layout does not stop
        // the naming.
        try { w.UpdateLayout(); } catch { }
        DialogNames.NameAll(w);
    }

    public static void NameOnShow(Window w)
    {
        DispatcherTimer? settle = null;
        w.Opened += (_, _) =>
        {
            try { w.UpdateLayout(); } catch { }
            DialogNames.NameAll(w);
            FlushLeft(w);
        };
        // Controls can arrive after Opened, so one sweep at show time misses
        // them; re-sweep once layout settles. Debounced.
        w.LayoutUpdated += (_, _) =>
        {
            // Made once and restarted on every layout pass, so naming runs 250 ms after the last
            // pass. It stops itself, so each burst gives one sweep.
            settle ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250),
                                        DispatcherPriority.Background,
                                        (_, _) => { settle!.Stop(); DialogNames.NameAll(w); });
            settle.Stop();
            settle.Start();
        };
    }

    /// A stretched child of a vertical stack that has a fixed or maximum width is
    /// pinned to the left instead of being centred. A wrapped paragraph of plain
    /// text that runs over more than two lines also gets a leading em-space indent.
    public static void FlushLeft(Control root)
    {
        try
        {
            foreach (var c in root.GetVisualDescendants().OfType<Control>().ToList())
            {
                if (c.TemplatedParent is not null) continue;                       // part of a template
                if (c.HorizontalAlignment != HorizontalAlignment.Stretch) continue;
                if (c.GetVisualParent() is not StackPanel { Orientation: Orientation.Vertical }) continue;
                // Runs only when Width is set or MaxWidth is finite.
                if (double.IsNaN(c.Width) && double.IsInfinity(c.MaxWidth)) continue; // free to stretch
                c.HorizontalAlignment = HorizontalAlignment.Left;
                // Skipped when the block has inlines, since setting Text would replace them. The
                // check for a leading indent keeps a second sweep from indenting twice.
                if (c is TextBlock { TextWrapping: TextWrapping.Wrap, Text: { Length: > 0 } text } tb
                    && (tb.Inlines is null || tb.Inlines.Count == 0)
                    && !text.Contains('\n') && text[0] != ParagraphIndent
                    && tb.Bounds.Height > tb.FontSize * 2)
                    tb.Text = ParagraphIndent + text;
            }
        }
        catch { }
    }

    /// The whole dialog: a Window that closes on Escape, focus on its default
    /// button, and the content wrapped so that it scrolls only if too tall.
    public static Window Dialog(string title, double width, Control content, double maxHeight = double.PositiveInfinity)
    {
        var body = Wrap(content);
        var w = new Window
        {
            Title                 = title,
            Width                 = width,
            SizeToContent         = SizeToContent.Height,
            CanResize             = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            // A dialog is not listed in the taskbar.
            ShowInTaskbar          = false,
            // Tall bodies scroll rather than run off a small screen.
            MaxHeight              = Math.Min(620, maxHeight),
            Content               = body,
        };
        // The 620 cap holds only until the window opens, then the screen's usable height decides.
        // TakeKeyboard still runs if that measuring throws.
        w.Opened += (_, _) => { try { w.MaxHeight = Math.Min(maxHeight, ScreenFit.MaxClient(w).Height); } catch { } TakeKeyboard(w); };
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        NameOnShow(w);
        return w;
    }

    /// Gives a freshly shown window the keyboard: it is activated when its owner
    /// is the active window, and once pending input has been handled the default
    /// button (or else the first usable button) is focused, unless focus is
    /// already inside the window. Set TORSALIO_NODIALOGFOCUS to 1 or 3 to skip.
    internal static void TakeKeyboard(Window w)
    {
        // The focus hand-off is skipped entirely on Android and iOS.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()) return;
        var n = Environment.GetEnvironmentVariable("TORSALIO_NODIALOGFOCUS");
        if (n is "1" or "3") return;
        try
        {
            if (w.Owner is Window ow && ow.IsActive) w.Activate();
        }
        catch { }
        void Walk()
        {
            try
            {
                // Focus moves only when nothing is focused, the window itself has focus, or focus
                // sits outside this window.
                if (w.IsVisible && (Window.GetTopLevel(w)?.FocusManager?.GetFocusedElement()
                    is not Visual e || e == w || !e.GetVisualAncestors().Contains(w)))
                {
                    var so = w.GetVisualDescendants()
                        .OfType<Button>().Where(b => b.TemplatedParent is null
                            && b.Focusable && b.IsEffectivelyVisible && b.IsEffectivelyEnabled).ToList();
                    // The Default button is the one that answers Enter — best
                    // free signal for "the one you want".
                    var b = so.FirstOrDefault(b => b.IsDefault)
                        ?? so.FirstOrDefault();
                    b?.Focus();
                }
            }
            catch { }
        }
        // Posted at Input priority, so pending input is handled before focus is placed.
        Dispatcher.UIThread.Post(Walk, DispatcherPriority.Input);
    }

    /// Counts the visible controls that stick out past a clipping ancestor (by more
    /// than one unit, ignoring directions an enclosing scroller can scroll). Returns
    /// that count, the worst control and how far it sticks out, and the largest
    /// overhang on the right. Each offender is described in detail when given.
    internal static (int count, string worst, double most, double right) CutOff(Control root, System.Collections.Generic.List<string>? detail = null)
    {
        static string Name(Control s)
        {
            // Text is cut to 28 characters plus an ellipsis so a detail line stays short.
            var text = s is TextBlock { Text: { Length: > 0 } t } ? $" \"{(t.Length > 28 ? t[..28] + "…" : t)}\""
                : s is ContentControl { Content: string c } ? $" \"{c}\""
                : s is HeaderedSelectingItemsControl { Header: string h } ? $" \"{h}\""
                : "";
            return s.GetType().Name + text;
        }

        int count = 0;
        string worst = "";
        double most = 0, right = 0;
        foreach (var f in root.GetVisualDescendants().OfType<Control>())
        {
            if (!f.IsEffectivelyVisible) continue;
            // Zero-sized controls and popups are skipped, since popups are drawn outside the
            // dialog's clip.
            if (f.Bounds.Width <= 0 || f.Bounds.Height <= 0 || f is Popup) continue;
            if (f.TranslatePoint(default, root) is not { } topLeft) continue;
            if (f.TranslatePoint(new Point(f.Bounds.Width, f.Bounds.Height), root) is not { } bottomRight) continue;
            var own = new Rect(topLeft, bottomRight).Normalize();
            bool scrollsX = false, scrollsY = false, inCanvas = false;
            double over = 0, rightOver = 0;
            string where = "";
            void Over(double ex, string side, Control box)
            {
                if (ex > over) { over = ex; where = side + " of its " + box.GetType().Name; }
            }
            for (var t = f.GetVisualParent() as Control; t is not null; t = t.GetVisualParent() as Control)
            {
                // The presenter inside a ScrollViewer's template stands for that ScrollViewer, so
                // the scroll settings are seen even when the viewer is not a direct ancestor.
                var sv = t as ScrollViewer ?? (t is ScrollContentPresenter ? t.TemplatedParent as ScrollViewer : null);
                if (sv is not null)
                {
                    // These flags stay set for the rest of the walk up, so once any enclosing
                    // scroller can scroll an axis, overhang on that axis is ignored against every
                    // further ancestor too.
                    if (sv.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled) scrollsX = true;
                    if (sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled) scrollsY = true;
                }
                bool isRoot = t == root;
                if (t is Canvas) inCanvas = true;
                // Below a Canvas, an ancestor counts as clipping only if it is the root, clips to
                // its bounds, or is a scroll presenter. A Canvas itself is never measured against.
                bool clips = !inCanvas || isRoot || t.ClipToBounds || t is ScrollContentPresenter;
                if (t is not Canvas && clips
                    && t.TranslatePoint(default, root) is { } x
                    && t.TranslatePoint(new Point(t.Bounds.Width, t.Bounds.Height), root) is { } y)
                {
                    var box = new Rect(x, y).Normalize();
                    if (!scrollsX)
                    {
                        Over(own.Right - box.Right, "right", t);
                        Over(box.X - own.X, "left", t);
                        rightOver = Math.Max(rightOver, own.Right - box.Right);
                    }
                    if (!scrollsY)
                    {
                        Over(own.Bottom - box.Bottom, "foot", t);
                        Over(box.Y - own.Y, "top", t);
                    }
                }
                // Ancestors above the root are never checked.
                if (isRoot) break;
            }
            // The right overhang feeds the total even when this control is not counted. It is
            // never negative.
            if (rightOver > right) right = rightOver;
            // Overhang of one unit or less is not counted. For example, a right edge at 305 inside
            // a box ending at 300 is 5 past the right.
            if (over <= 1) continue;
            count++;
            detail?.Add($"{Name(f)}{(f is TextBox && double.IsNaN(f.Width) ? " (as wide as its text)" : "")} {over:0} past the {where}");
            if (over > most) { most = over; worst = Name(f); }
        }
        return (count, worst, most, right);
    }

    public static StackPanel Column(double spacing = 8)
        => new() { Orientation = Orientation.Vertical, Spacing = spacing };

    public static StackPanel Row(double spacing = 8)
        => new() { Orientation = Orientation.Horizontal, Spacing = spacing };

    /// A label for a value, vertically centred beside it.
    public static TextBlock Label(string t)
        => new() { Text = t, VerticalAlignment = VerticalAlignment.Center, MinWidth = 120 };

    public static TextBox Box(string value, double width = 90)
        => new() { Text = value, Width = width };

    public static CheckBox Check(string t, bool v = false)
        => new() { Content = t, IsChecked = v };

    public static Button Button(string t, Action click, bool isDefault = false)
    {
        var b = new Button { Content = t, MinWidth = 90, IsDefault = isDefault };
        b.Click       += (_, _) => click();
        return b;
    }

    /// Label + control laid left-to-right.
    public static Control Labeled(string label, Control c)
    {
        var r = Row(8);
        r.Children.Add(Label(label));
        r.Children.Add(c);
        // Only fills in a missing name. "Width:" becomes "Width".
        if (string.IsNullOrEmpty(AutomationProperties.GetName(c)))
            AutomationProperties.SetName(c, label.TrimEnd(':', ' '));
        return r;
    }

    /// A right-aligned row of buttons. As the last child of a dialog's body it is
    /// pinned to the bottom of the window, below the scrolling part.
    public static Control Buttons(params Button[] buttons)
    {
        var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                 HorizontalAlignment = HorizontalAlignment.Right,
                                 Margin = new Thickness(0, 12, 0, 0) };
        // Wrap pins this row only if it is the last child of a panel with other children.
        r.Classes.Add(ButtonRowClass);
        foreach (var b in buttons) r.Children.Add(b);
        return r;
    }

    /// <summary>
    /// Shared by every dialog. BeginNumbers clears it and NumberProblem drains it.
    /// </summary>
    static readonly System.Collections.Generic.List<string> _unreadable = new();

    public static double Num(TextBox b, double fallback)
    {
        var raw = (b.Text ?? "").Trim();
        var t   = raw.Replace("\"", "").Replace("in", "").Replace("pt", "")
                     .Replace("cm", "").Replace("mm", "").Replace("po", "").Trim();
        // A single comma with no point is a decimal comma, so "6,5 cm" becomes "6.5" and reads as
        // 6.5.
        if (t.Count(ch => ch == ',') == 1 && !t.Contains('.')) t = t.Replace(',', '.'); // 6,5
        if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
        // The raw text is kept, not the stripped one, so the message quotes what the user typed.
        // An empty box records "".
        _unreadable.Add(raw);
        return fallback;
    }

    /// Call before wiring a modal's Ok: numbers that don't parse quietly keep
    /// the old value, and then Ok appears to do nothing — say so. Every box a
    /// modal reads (Num, PtOf, PtLen, Misread) registers here, not just Num.
    public static void BeginNumbers() => _unreadable.Clear();

    /// null when every number was readable. Call inside Ok, before ANYTHING offers
    /// to retry the same modal: a retry re-reads the string and registers it again,
    /// so checking later reports a number the user already fixed.
    public static string? NumberProblem()
    {
        if (_unreadable.Count == 0) return null;
        // Repeats are shown once. An empty entry is named in words, not as empty quotes.
        var shown = _unreadable.Distinct().Select(u => u.Length == 0 ? L.T("an empty box") : $"\u201c{u}\u201d").ToList();
        // Cleared here, so a second call returns null until something new fails to read.
        _unreadable.Clear();
        return L.T("Not a number: {0}. Use digits, with a point or a comma for decimals — 6.5 or 6,5.", string.Join(", ", shown));
    }

    /// The dialog's problem line: wraps (a long message must not widen the window).
    public static TextBlock Problem() => new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x3C, 0x14)),
        TextWrapping = TextWrapping.Wrap, MaxWidth = 500,
    };

    /// Points → inches as the user reads them. 72pt is our only unit internally;
    /// a US dialog that says 54 where Word says 0.75 is this product looking foreign.
    public static string In(double pt) => (pt / 72.0).ToString("0.###",
        System.Globalization.CultureInfo.InvariantCulture);

    // Dialog length fields follow the ruler's units. Display only — the model
    // stays points.
    public static Model.LengthUnit Unit { get => DocumentView.DisplayUnit; set => DocumentView.DisplayUnit = value; }
    public static string U => DocumentView.UnitLabel;
    public static string Len(double pt) => Model.Length.Format(pt, Unit);
    /// <summary>
    /// An unreadable entry is recorded for NumberProblem and the old length is returned.
    /// </summary>
    public static double PtOf(TextBox b, double fallbackPt) { var p = Model.Length.Parse(b.Text, Unit); if (p is { } v) return v; _unreadable.Add((b.Text ?? "").Trim()); return fallbackPt; }

    public static void Misread(System.Collections.Generic.IEnumerable<string> raw) => _unreadable.AddRange(raw);
    /// For a value that is always read in points, whatever the ruler's unit.
    public static double PtLen(TextBox b, double fallbackPt) { var p = Model.Length.Parse(b.Text, Model.LengthUnit.Points); if (p is { } v) return v; _unreadable.Add((b.Text ?? "").Trim()); return fallbackPt; }
    /// <summary>
    /// At most two decimals, so 10.5 gives "10.5" and 12 gives "12".
    /// </summary>
    public static string Pt(double pt) => pt.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
