using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Model;
using TorsaLio.Text;
using TorsaLio.UI;
using TorsaLio.L10n;
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using System.Text;
using System.ComponentModel;
using Avalonia.Controls.Templates;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

// The formatting toolbar. FitToolbar picks the widest step whose ribbon fits
// the bar's width: at each step the gaps, the font and size boxes and the
// spacing inside the groups are a little narrower.
public partial class MainWindow
{
    // The live toolbar step.
    internal int ToolbarStep { get; private set; }

    // The last scoring, kept for the program to read: what each step measured
    // and the room it was measured against, so a fit can be checked without
    // measuring the window.
    internal string ToolbarFitTrace { get; private set; } = "";

    private void FitToolbar(WrapPanel bar)
    {
        var available = Math.Floor(bar.Bounds.Width);
        if (available <= 0 || _fontBox == null || _sizeBox == null) return;

        // Only visible entries count.
        int count = 0;
        foreach (Control item in bar.Children)
            if (item.IsVisible) count++;

        if (available == _fitRoom && count == _fitCount &&
            _prefs.ToolbarLabels == _fitLabels && _toolbarBuilds == _fitBuild) return;
        _fitRoom = available;
        _fitCount = count;
        _fitLabels = _prefs.ToolbarLabels;
        _fitBuild = _toolbarBuilds;

        // The widest step that still fits: the steps are tried in order and the
        // first that fits is kept. If none fits, step zero is applied again.
        int last = System.Environment.GetEnvironmentVariable("TORSALIO_NOTOOLFIT") == "1" ? 0 : ToolbarSteps.Length - 1;

        int best = 0;
        var measured = new StringBuilder();
        for (int step = 0; step <= last; step++)
        {
            ApplyToolbarStep(bar, step);
            double total = ToolbarSteps[step].Item1 * Math.Max(0, count - 1);
            foreach (Control item in bar.Children)
            {
                if (!item.IsVisible) continue;
                item.Measure(Avalonia.Size.Infinity);
                total += item.DesiredSize.Width;
            }
            measured.Append(CultureInfo.InvariantCulture, $"{step}:{total:0} ");
            if (total <= available) { best = step; break; }
            if (step == last) { best = 0; ApplyToolbarStep(bar, 0); }
        }
        ToolbarStep = best;
        ToolbarFitTrace = measured.ToString().TrimEnd() + FormattableString.Invariant($" of {available:0}");
        bar.InvalidateMeasure();
    }

    private void ApplyToolbarStep(WrapPanel bar, int step)
    {
        (double gap, double font, double size, double pad) = ToolbarSteps[step];
        bar.ItemSpacing = gap;
        _fontBox.Width = font;
        _sizeBox.Width = size;
        foreach (Control item in bar.Children)
        {
            if (item is not StackPanel group) continue;
            foreach (Control child in group.Children)
                if (child is StackPanel surround && surround.Orientation == Orientation.Horizontal)
                {
                    surround.Spacing = pad;
                    surround.InvalidateMeasure();
                }
            group.InvalidateMeasure();
        }
    }

    private static Avalonia.Media.Color HighlightColour(Rgb c) => Avalonia.Media.Color.FromRgb(c.R, c.G, c.B);

    // A button in the status and quick bars, which lie outside the sw-toolbar border: it takes
    // the toolbar buttons' flat look (App.axaml), made low enough for the status bar's line.
    private static T ToolbarStyled<T>(T b) where T : Avalonia.Controls.Button
    {
        b.Background = Brushes.Transparent;
        b.Bind(ForegroundProperty, b.GetResourceObservable("SwChromeForeground"));
        b.BorderThickness = new Avalonia.Thickness(0);
        b.CornerRadius = new Avalonia.CornerRadius(3);
        b.Padding = new Avalonia.Thickness(6, 1);
        b.MinHeight = 0;
        b.MinWidth = 0;
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    // Colour first, then focus the editor.
    private void Highlight(Rgb colour)
    {
        _lastHighlight = colour;
        View.Editor.SetHighlight(colour);
        View.Focus();
    }

    private void SyncNameButton() { if (_nameCap != null) _nameCap.Text = View.Editor.Author; }

    private void BuildStatusTools(Avalonia.Controls.Button zoomOut)
    {
        var tools = this.FindControl<Avalonia.Controls.Panel>("StatusTools")!;
        tools.Children.Clear();
        this.FindControl<Avalonia.Controls.Panel>("QuickBar")!.Children.Clear();

        // View mode
        var viewButton = ToolbarStyled(new Avalonia.Controls.Button
        {
            Content = new Avalonia.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 3,
                Children = { (_viewText = new Avalonia.Controls.TextBlock { Text = L.T("Scroll") }),
                             new Avalonia.Controls.TextBlock { Text = "▾" } }
            }
        });
        ToolTip.SetTip(viewButton, L.T("How the pages are shown: one page, scrolling, many pages or a two-page spread (Ctrl+1 to Ctrl+4)"));
        _viewItems = new (ViewMode, string, MenuItem)[]
        {
            (ViewMode.Single, L.T("One page"), new SwMenuItem { Header = L.T("One page (Ctrl+1)") }),
            (ViewMode.Continuous, L.T("Scroll"), new SwMenuItem { Header = L.T("Scroll (Ctrl+2)") }),
            (ViewMode.Grid, L.T("Pages"), new SwMenuItem { Header = L.T("Many pages (Ctrl+3)") }),
            (ViewMode.Facing, L.T("Spread"), new SwMenuItem { Header = L.T("Two-page spread (Ctrl+4)") })
        };
        var viewMenu = new MenuFlyout();
        foreach ((ViewMode mode, _, MenuItem item) in _viewItems)
        {
            var set = mode; item.ToggleType = MenuItemToggleType.Radio; item.GroupName = "view";
            item.Command = new Cmd(() => SetMode(set));
            viewMenu.Items.Add(item);
        }
        viewButton.Flyout = viewMenu;

        var focusButton = ToolbarStyled(new Avalonia.Controls.Button
        {
            Content = new Avalonia.Controls.TextBlock { Text = L.T("Focus") }
        });
        focusButton.Click += (_, _) => ToggleFocus();
        ToolTip.SetTip(focusButton, L.T("Focus: the page alone, full screen (F11); F11 or Escape brings everything back"));

        // The zoom block's controls are taken out of their group and move into
        // the status tools.
        var zoomStack = _zoomGroup!.Children.OfType<Avalonia.Controls.StackPanel>().FirstOrDefault();
        var zoomKids = zoomStack?.Children.ToList() ?? new System.Collections.Generic.List<Avalonia.Controls.Control>();
        foreach (Control k in zoomKids) ((k.Parent as Avalonia.Controls.Panel)!).Children.Remove(k);

        // The status tools hold Scroll · Focus and then the zoom controls.
        tools.Children.Add(viewButton);
        tools.Children.Add(focusButton);
        tools.Children.Add(new Avalonia.Controls.Border { Width = 8 }); // small breath between Focus and the zoom block
        foreach (Control k in zoomKids)
        {
            if (k is Avalonia.Controls.Button zb) // StatusBarButton
            {
                if (zb.Content is Avalonia.Controls.StackPanel zsp && zsp.Children.Count == 2)
                {
                    // keep only the first part of the button's content
                    var zc = zsp.Children;
                    if (zc[0] is Control el) { zsp.Children.Clear(); zb.Content = el; }
                }
                // re-style zoom buttons to match the toolbar buttons
                ToolbarStyled(zb);
            }
            if (k is Avalonia.Controls.Slider zs) { zs.Width = 100; zs.Margin = new Avalonia.Thickness(2, -8); }
            if (k is Avalonia.Controls.TextBox zt) { zt.MinHeight = 0; zt.Padding = new Avalonia.Thickness(2, 0); zt.FontSize = 12; }
            if (k is Avalonia.Controls.TextBlock ztb) ztb.FontSize = 12;
            tools.Children.Add(k);
        }

        // Editing aids live in their own bar right above the status bar, so the
        // formatting toolbar keeps its room.
        var quickBar = this.FindControl<Avalonia.Controls.Panel>("QuickBar")!;

        // AutoSave: one toggle, kept first in the quick bar.
        _autoSaveToggle = new ToggleButton
        {
            Content = new Avalonia.Controls.TextBlock { Text = L.T("AutoSave: Off"), FontSize = 12 },
            Padding = new Avalonia.Thickness(8, 1), MinHeight = 0,
            Margin = new Avalonia.Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_autoSaveToggle, L.T("AutoSave: save into this file by itself a few seconds after you stop typing. The file as it was opened is kept as “Backup of …” beside it."));
        Avalonia.Automation.AutomationProperties.SetName(_autoSaveToggle, L.T("AutoSave"));
        _autoSaveToggle.Click += (_, _) => _ = SetAutoSaveAsync(_autoSaveToggle.IsChecked == true);
        quickBar.Children.Add(_autoSaveToggle);

        Avalonia.Controls.Button Quick(string glyph, Action click, string tip)
        {
            var b = ToolbarStyled(new Avalonia.Controls.Button { Content = new Avalonia.Controls.TextBlock { Text = glyph, FontSize = 14 } });
            b.Click += (_, _) => click();
            // The tip doubles as the button's accessible name.
            ToolTip.SetTip(b, tip);
            Avalonia.Automation.AutomationProperties.SetName(b, tip);
            return b;
        }

        quickBar.Children.Add(Quick("💾", () => _ = SaveAsync(false), L.T("")));
            quickBar.Children.Add(Quick("↶", () => UndoRedo(true), L.T("")));
            quickBar.Children.Add(Quick("↷", () => UndoRedo(false), L.T("")));
            quickBar.Children.Add(Quick("🔍", ShowFindReplace, L.T("Find and replace (Ctrl+F)")));
    }

    // A vertical strip of controls with a small uppercase heading beneath.
    private static StackPanel Group(string name, params Control[] items) => GroupRows(name, items, null);

    // As Group, but one row of buttons on top and an optional row beneath.
    private static StackPanel GroupRows(string name, Control[] top, Control[]? bottom)
    {
        var strip = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        foreach (var row in new[] { top, bottom })
        {
            if (row == null) continue;
            var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            foreach (var c in row) r.Children.Add(c);
            strip.Children.Add(r);
        }
        strip.Children.Add(new Avalonia.Controls.TextBlock { Classes = { "grp" }, Text = name.ToUpperInvariant(), HorizontalAlignment = HorizontalAlignment.Center });
        return strip;
    }

    // The zoom percentage, clamped to 10–500 and rounded to a whole number.
    private void SetZoomPercent(double percent, bool fromSlider = false)
    {
        percent = Math.Clamp(Math.Round(percent), 10, 500);
        if (Math.Abs(View.Zoom * 100 - percent) < 0.5) { if (!fromSlider) SyncZoomControls(); return; }
        View.Zoom = percent / 100;
    }

    private void SyncZoomControls()
    {
        if (_zoomSlider == null || _zoomBox == null) return;
        _syncingZoom = true;
        try
        {
            // Rounded, so float error in the zoom does not reach the slider or the box.
            double pct = Math.Round(View.Zoom * 100);
            _zoomSlider.Value = pct;
            if (!_zoomBox.IsFocused) _zoomBox.Text = pct.ToString("0");
        }
        finally { _syncingZoom = false; }
    }

    private static Control Sep()
    {
        return new Avalonia.Controls.Border { Width = 1, Margin = new Avalonia.Thickness(4, 2), Background = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)) };
    }

    private Avalonia.Controls.ComboBox MakeFontBox(double width)
    {
        var box = new Avalonia.Controls.ComboBox { Width = width, ItemsSource = FontFamilies.Names, MaxDropDownHeight = 420 };
        // Each entry is drawn in its own typeface.
        box.ItemTemplate = new FuncDataTemplate<string>((name, _) => new Avalonia.Controls.TextBlock
        {
            Text = name ?? "", FontFamily = FontFamilies.Resolve(name), FontSize = 14
        }, false);
        box.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            if (box.SelectedItem is string fam)
            {
                View.Editor.ApplyRunFormat(new RunFormat { FontFamily = fam });
                View.Focus();
            }
        };
        ToolTip.SetTip(box, L.T("Font (every installed font, shown in its own face)")); return box;
    }

    private Avalonia.Controls.ComboBox MakeSizeBox(double width)
    {
        var box = new Avalonia.Controls.ComboBox { Width = width, ItemsSource = new[] { "8", "9", "10", "10.5", "11", "12", "13", "14", "16", "18", "20", "24", "28", "36", "48", "72" } };
        box.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            if (box.SelectedItem is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var pt))
            {
                View.Editor.ApplyRunFormat(new RunFormat { FontSize = pt });
                View.Focus();
            }
        };
        ToolTip.SetTip(box, L.T("Font size (points)")); return box;
    }

    private MenuFlyout BuildHighlightFlyout()
    {
        var fly = new MenuFlyout();
        foreach ((string name, _, var Rgb) in Palette.Highlights)
        {
            var c = Rgb;
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Avalonia.Controls.Border { Width = 16, Height = 16, Background = new SolidColorBrush(HighlightColour(c)) , BorderThickness = new Avalonia.Thickness(1), BorderBrush = Brushes.Gray, Margin = new Avalonia.Thickness(0, 0, 8, 0) , VerticalAlignment = VerticalAlignment.Center},
                    new Avalonia.Controls.TextBlock { Text = L.T(name), VerticalAlignment = VerticalAlignment.Center }
                }
            };
            fly.Items.Add(new SwMenuItem { Header = panel, Command = new Cmd(() => Highlight(c)) });
        }
        fly.Items.Add(new Separator());
        fly.Items.Add(new SwMenuItem { Header = L.T("No Colour"), Command = new Cmd(() => { View.Editor.SetHighlight(null); View.Focus(); }) });
        return fly;
    }
}
