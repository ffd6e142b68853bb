using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Platform;
using TorsaLio.Services;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    // The mini bar: the toolbar's own handlers drive its controls too, exactly the
    // way BrarerexBrowser's mini bar pushes through the page's own functions.
    private void BuildMiniBar()
    {
        Border bar = this.FindControl<Border>("MiniBar")!;

        _mFont = MakeFontBox(150);
        _mSize = MakeSizeBox(64);
        Button grow = Btn("A+", () => { View.Editor.GrowFont(); View.Focus(); }, L.T("Grow the font"));
        Button shrink = Btn("A−", () => { View.Editor.ShrinkFont(); View.Focus(); }, L.T("Shrink the font"));
        Button painter = Btn("A→A", () =>
        {
            if (_painterArmed) { DisarmPainter(); SetMessage(L.T("Copy format cancelled.")); }
            else CopyFormatting();
        }, L.T("Copy format (Ctrl+Alt+C): take this text's look, then select the words to give it to"), tint: TintGold);
        Button clear = Btn("A✕", () => { View.Editor.ClearCharacterFormatting(); View.Focus(); }, L.T("Clear formatting (Ctrl+Space)"));

        _mBold = Toggle("B", () => { View.Editor.ToggleBold(); View.Focus(); }, L.T(""), bold: true);
        _mItalic = Toggle("I", () => { View.Editor.ToggleItalic(); View.Focus(); }, L.T("Italic (Ctrl+I)"), italic: true);
        _mUnderline = Toggle("U", () => { View.Editor.ToggleUnderline(); View.Focus(); }, L.T("Underline (Ctrl+U)"), underline: true);

        // The text colour and the highlight — chips showing the colour that would be
        // applied, with their own buttons to apply it to a selection
        // (BrarerexBrowser's mini-ribbon).
        _mHlChip = new TextBlock
        {
            Text = L.T("ab"),
            Background = new SolidColorBrush(HighlightColour(_lastHighlight)),
            Padding = new Thickness(4, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _mHighlightBtn = new Button
        {
            Content = _mHlChip,
            Flyout = BuildHighlightFlyout()
        };
        ToolTip.SetTip(_mHighlightBtn, L.T("Highlight the selected words, or take the highlight off"));
        _mColorGlyph = new TextBlock
        {
            Text = "A",
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _mColorBtn = new Button
        {
            Content = _mColorGlyph,
            Flyout = BuildColorFlyout()
        };
        ToolTip.SetTip(_mColorBtn, L.T("Text colour"));

        Button bullets = Btn("•", () => { ToggleList(ListKind.Bullet); }, L.T("Bulleted list"));
        Button numbers = Btn("1.", () => { ToggleList(ListKind.Number); }, L.T("Numbered list"));
        Button note = Btn("✎", () => Go(NewCommentAsync, L.T("Comment")), L.T("New comment on the selected words (Ctrl+Alt+M)"), tint: TintBlue);

        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(_mFont); row.Children.Add(_mSize);
        row.Children.Add(grow); row.Children.Add(shrink); row.Children.Add(painter); row.Children.Add(clear);
        StackPanel row2 = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        row2.Children.Add(_mBold); row2.Children.Add(_mItalic); row2.Children.Add(_mUnderline);
        row2.Children.Add(_mHighlightBtn); row2.Children.Add(_mColorBtn);
        row2.Children.Add(bullets); row2.Children.Add(numbers); row2.Children.Add(note);
        bar.Child = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4, Children = { row, row2 } };

        if (_miniBarHooked) return;
        _miniBarHooked = true;
        // Its job is done once you have done something with it — typing ends it, the
        // way BrarerexBrowser's goes once its words have been replaced.
        View.AddHandler(InputElement.PointerPressedEvent, (_, _) => HideMiniBar(), RoutingStrategies.Tunnel);
        View.AddHandler(InputElement.KeyDownEvent, (_, _) => HideMiniBar(), RoutingStrategies.Tunnel);
        this.FindControl<ScrollViewer>("Scroll")!.ScrollChanged += (_, _) => HideMiniBar();
    }

    /// <summary>Rebuild what is built in one language, from the language the settings
    /// now say: the modal panels live inside this window, so they carry whatever the
    /// window had when they were built, and tooltips never re-read the catalogue.</summary>
    private void ApplyLanguage() => RebuildChrome(language: true);

    /// <summary>Rebuild the menu and the tips for a keyboard set that has just taken
    /// hold — the menu prints the accelerators it was built with.</summary>
    private void ApplyKeyboard() => RebuildChrome(language: false);

    /// <summary>Rebuild the menu, the toolbar, the panes and the panel, drop anything
    /// drawn from the old strings, and say which it was on the status bar.</summary>
    private void RebuildChrome(bool language)
    {
        try
        {
            this.FindControl<Menu>("MainMenu")!.Items.Clear();
            BuildMenu();
            this.FindControl<Panel>("Toolbar")!.Children.Clear();
            BuildToolbar();
            BuildMiniBar();
            this.FindControl<Button>("RecoverButton")!.Content = L.T("Recover it…");
            this.FindControl<Button>("RecoveryDismiss")!.Content = L.T("Not now");
            this.FindControl<TextBlock>("NavHead")!.Text = L.T("Headings");
            this.FindControl<TextBlock>("CommentHead")!.Text = L.T("Changes and comments");
            this.FindControl<TextBlock>("NavEmpty")!.Text = L.T("Nothing is styled as a heading yet. Give a chapter title a Heading style (the style box on the toolbar) and it appears here.");
            this.FindControl<TextBlock>("CommentEmpty")!.Text = L.T("No changes or comments in this document. Review ▸ Track Changes records yours as you type; Ctrl+Alt+M adds a note on the selected words. Click an entry here to go to it.");
            ToolTip.SetTip(this.FindControl<Button>("NavClose"), L.T("Close the Navigator (View ▸ Navigator, or Ctrl+Shift+O, brings it back)"));
            ToolTip.SetTip(this.FindControl<Button>("CommentClose"), L.T("Close this pane (Review ▸ Changes and Comments Pane brings it back; it opens by itself for a document that carries changes or comments)"));
            if (this.FindControl<TextBlock>("SpellStatus") is { } sp) sp.Text = L.T("Spelling: ") + SpellCheckers.Describe(View.SpellChecker);
            UpdateStatus();
            SyncToolbar();
            UpdateAutoSaveUi();
            if (!language)
            {
                SetMessage(L.T("Keyboard shortcuts: {0}. The menus show every key.", L.T(L10n.Shortcuts.Current.Name)));
                return;
            }
            List<string> clashes = MnemonicClashes();
            SetMessage(clashes.Count == 0 ? L.T("The interface is now in {0}.", L.NativeName(L.InForceTag))
                        : L.T("The interface is now in {0}.", L.NativeName(L.InForceTag)) + "  " + string.Join("; ", clashes));
        }
        catch (Exception ex) { SetMessage(language ? L.T("The language applies when TorsaLio next starts ({0}).", ex.Message) : ex.Message); }
    }

    // --- the keyboard -------------------------------------------------------------

    /// <summary>The menu the keyboard goes in: the sets you have to choose from, the one
    /// in use ticked.</summary>
    private MenuItem KeyboardMenu()
    {
        SwMenuItem m = new() { Header = L.T("_Keyboard Shortcuts") };
        foreach (TorsaLio.L10n.Shortcuts.KeySet set in TorsaLio.L10n.Shortcuts.Sets)
        {
            string id = set.Id;
            m.Items.Add(new SwMenuItem
            {
                Header = L.T(set.Name),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = TorsaLio.L10n.Shortcuts.Current.Id == id,
                Command = new Cmd(() => ChooseKeyboard(id))
            });
        }
        return m;
    }

    /// <summary>Remember the choice and hold it now: the menu, the tips and the two
    /// keys that have a mark on the screen all show it at once.</summary>
    private void ChooseKeyboard(string id)
    {
        _prefs.KeyboardSet = id;
        _prefs.Save();
        TorsaLio.L10n.Shortcuts.Use(id);
    }

    /// <summary>The Language submenu: each tongue by the name it has in that tongue, the one
    /// now in use marked as one.</summary>
    private MenuItem LanguageMenu()
    {
        SwMenuItem m = new() { Header = L.T("_Language") };
        foreach ((string tag, string name, bool chosen) in L.MenuEntries())
        {
            string t = tag;
            m.Items.Add(new SwMenuItem
            {
                Header = name,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = chosen,
                Command = new Cmd(() => ChooseLanguage(t))
            });
        }
        return m;
    }

    /// <summary>Remember the choice and show it now in the interface.</summary>
    private void ChooseLanguage(string tag)
    {
        _prefs.Language = tag;
        _prefs.Save();
        L.SetLanguage(tag);
        ApplyLanguage();
    }

    /// <summary>Every top-level menu's underlined letter (the underscored character in
    /// its header — what Alt+letter chooses), for double meanings to be found in the one
    /// tongue this window is drawn in.</summary>
    public List<string> MnemonicClashes()
    {
        List<string> found = [];
        void CollectClashes(string heading, System.Collections.IEnumerable? items)
        {
            Dictionary<char, string> chosen = [];
            foreach (object? item in items ?? Array.Empty<object>())
            {
                if (item is not MenuItem m || m.Header is not string h || h.Length == 0) continue;
                int i = 0;
                char key = '\0';
                while (i < h.Length - 1)
                {
                    if (h[i] == '_' && h[i + 1] != '_') { key = char.ToLower(h[i + 1]); break; }
                    i += h[i] == '_' ? 2 : 1;
                }
                if (key == '\0') continue;
                if (chosen.TryGetValue(key, out string? prior)) found.Add($"{heading}: {key.ToString().ToUpper()} is both {prior} and {h}");
                else chosen[key] = h;
            }
        }
        CollectClashes("menu", this.FindControl<Menu>("MainMenu")!.Items.Cast<object>());
        return found;
    }

    // --- the mini bar itself -------------------------------------------------------

    /// <summary>Show the bar near a pointer, over the selection; if a menu is coming
    /// it stays until the menu closes.</summary>
    private void ShowMiniBar(Point atInView, ContextMenu? menu)
    {
        Canvas? layer = this.FindControl<Canvas>("Overlay");
        Border? bar = this.FindControl<Border>("MiniBar");
        if (layer == null || bar == null) return;

        Point landing = View.TranslatePoint(atInView, layer) ?? new Point(0, 0);
        bar.IsVisible = true;
        // The bar's real size is not known until it is laid out, and a height taken
        // from a guess puts the bar over the words it is below — so ask for it now,
        // place it, and ask again once the layout pass has run.
        bar.Measure(Size.Infinity);
        _miniMenu = menu;
        _miniAt = landing;
        PlaceMiniBar();
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_miniMenu, menu) && bar.IsVisible) PlaceMiniBar();
        }, DispatcherPriority.Loaded);
        SyncToolbar();

        _miniTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            (_, _) => MiniBarTick());
        _miniTimer.Start();
    }

    /// <summary>Put the bar where there is room: above the pointer or below it; with a
    /// context menu open, above, below or beside the menu — and not at all when there
    /// is no room for it anywhere.</summary>
    private void PlaceMiniBar()
    {
        Canvas? layer = this.FindControl<Canvas>("Overlay");
        Border? bar = this.FindControl<Border>("MiniBar");
        if (layer == null || bar == null || !bar.IsVisible) return;
        Point c = _miniAt;
        double w = bar.DesiredSize.Width, h = bar.DesiredSize.Height;

        Rect? Spot(Rect menu, Rect room)
        {
            double x = Math.Clamp(c.X - 24, room.Left + 4, Math.Max(room.Left + 4, room.Right - w - 4));
            if (menu.Top - 6 - h >= room.Top + 4) return new Rect(x, menu.Top - 6 - h, w, h);
            if (menu.Bottom + 6 + h <= room.Bottom - 4) return new Rect(x, menu.Bottom + 6, w, h);
            double y = Math.Clamp(c.Y - h / 2, room.Top + 4, Math.Max(room.Top + 4, room.Bottom - h - 4));
            if (menu.Right + 6 + w <= room.Right - 4) return new Rect(menu.Right + 6, y, w, h);
            if (menu.Left - 6 - w >= room.Left + 4) return new Rect(menu.Left - 6 - w, y, w, h);
            return null;
        }

        Rect at;
        if (ContextMenuRect() is { } m)
        {
            // First within the pane the writing is drawn in, then anywhere in the window.
            Rect document = new(0, 0, layer.Bounds.Width, layer.Bounds.Height);
            Point origin = this.TranslatePoint(new Point(0, 0), layer) ?? new Point(0, 0);
            Rect window = new(origin.X, origin.Y, ClientSize.Width, ClientSize.Height);
            if ((Spot(m, document) ?? Spot(m, window)) is not { } spot)
            {
                HideMiniBar();
                return;
            }
            at = spot;
        }
        else
        {
            double yy = c.Y - h - 12;
            if (yy < 4) yy = Math.Min(c.Y + 28, Math.Max(4, layer.Bounds.Height - h - 4));
            at = new Rect(Math.Clamp(c.X - 24, 4, Math.Max(4, layer.Bounds.Width - w - 4)), yy, w, h);
        }
        Canvas.SetLeft(bar, at.X);
        Canvas.SetTop(bar, at.Y);
    }

    /// <summary>Where the open context menu is, in the overlay's own coordinates — null when
    /// there is none or its position is not known.</summary>
    internal Rect? ContextMenuRect()
    {
        try
        {
            if (this.FindControl<Canvas>("Overlay") is not { } layer) return null;
            if (_openContext is not { } m || !m.IsOpen || m.Bounds.Width <= 0 || m.Bounds.Height <= 0) return null;
            double scale = RenderScaling > 0 ? RenderScaling : 1;
            // The overlay's own origin in screen pixels, then this menu's: the difference is
            // the offset between the two, under the window's scaling
            PixelPoint mo = m.PointToScreen(new Point(0, 0));
            PixelPoint lo = layer.PointToScreen(new Point(0, 0));
            double mx = (mo.X - lo.X) / scale, my = (mo.Y - lo.Y) / scale;
            return new Rect(mx, my, m.Bounds.Width, m.Bounds.Height);
        }
        catch { return null; }
    }

    /// <summary>Where the mini bar is drawn in the overlay; nothing when the bar is not
    /// shown at all.</summary>
    internal Rect? MiniBarRect()
    {
        if (this.FindControl<Border>("MiniBar") is not { } bar || !bar.IsVisible) return null;
        Size s = bar.Bounds.Width > 0 ? bar.Bounds.Size : bar.DesiredSize;
        return new Rect(Canvas.GetLeft(bar), Canvas.GetTop(bar), s.Width, s.Height);
    }

    /// <summary>Whether one of the bar's dropdowns or flyouts is open — then the bar
    /// must not be taken away.</summary>
    private bool MiniBarBusy =>
        _mFont.IsDropDownOpen || _mSize.IsDropDownOpen
        || (_mColorBtn.Flyout is { } cf && cf.IsOpen)
        || (_mHighlightBtn.Flyout is { } hf && hf.IsOpen);

    private void MiniBarTick()
    {
        Border? bar = this.FindControl<Border>("MiniBar");
        if (bar == null || !bar.IsVisible) { _miniTimer?.Stop(); return; }
        if ((_miniMenu is { IsOpen: true }) || MiniBarBusy || bar.IsPointerOver) return;
        HideMiniBar();
    }

    private void HideMiniBar()
    {
        Border? bar = this.FindControl<Border>("MiniBar");
        if (bar == null || !bar.IsVisible) return;
        bar.IsVisible = false;
        _miniTimer?.Stop();
        _miniMenu = null;
    }

    /// <summary>The canvas the text colour is picked on. Opens below the button.</summary>
    private Flyout BuildColorFlyout()
    {
        Flyout fly = new() { Placement = PlacementMode.Bottom };
        // The palette shows the text's own colour, which can have changed since this
        // flyout was built
        fly.Opening += (_, _) => fly.Content = BuildColorPanel(fly);
        return fly;
    }

}
