using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Licensing;
using TorsaLio.Model;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

public partial class MainWindow
{
    // ---------- Help ----------

    // What's New — a page on the site, so it is shown only where the site is offered.
    private MenuItem WhatsNewItem()
    {
        var item = Item(L.T("What's _New…"), () => Go(() => AboutDialog.OpenWebAsync(this,
            "https://app-home.example/whats-new/", L.T("What's New"),
            L.T("Your browser could not be opened. What is new in each version is listed at {0}",
                "https://app-home.example/whats-new/")), L.T("What's New")));
        item.IsVisible = LicenceShop.Offered; // no site, no page
        return item;
    }

    // The site's privacy policy, made reachable from inside the program.
    private MenuItem PrivacyItem()
    {
        var item = Item(L.T("_Privacy…"), () => Go(() => AboutDialog.OpenWebAsync(this,
            "https://app-home.example/privacy/", L.T("Privacy"),
            L.T("Your browser could not be opened. The privacy page is at {0}", "https://app-home.example/privacy/")), L.T("Privacy")));
        item.Name = "HelpPrivacy";
        return item;
    }

    private MenuItem UserGuideItem()
    {
        var item = Item(L.T("_User Guide…"), () => Go(() => AboutDialog.OpenWebAsync(this,
            "https://guides.app-home.example/", L.T("User Guide"),
            L.T("Your browser could not be opened. The User Guide is at {0}", "https://guides.app-home.example/")), L.T("User Guide")));
        item.Name = "HelpGuide";
        return item;
    }

    // The guide goes over a document only when that is safe — never one that has been
    // worked on. Anywhere else it opens in a window of its own beside the one being read.
    internal async Task QuickStartAsync()
    {
        var device = QuickStart.QuickStartGuide.Device();
        string? guide = null;
        // Any failure to extract counts as having no guide and gets the same message as a device
        // without one.
        if (device != null)
            try { guide = QuickStart.QuickStartGuide.Extract(device, L.Requested, Path.Combine(Path.GetTempPath(), "TorsaLio-QuickStart")); }
            catch { guide = null; }
        if (guide == null)
        {
            await MessageDialog.Show(this, L.T("Quick Start Guide"),
                L.T("This copy of TorsaLio carries no quick start guide for this device. The TorsaLio User Guide has everything."),
                MessageDialog.Buttons.Ok);
            return;
        }
        // When an unchanged guide is already on screen, it is simply replaced in place.
        var showingGuide = _pdfPath is { } shown && IsQuickStartFile(shown)
            && !View.Editor.IsDirty;
        // A new window is used only when the open document has been touched, it is not an
        // unchanged guide, and the platform allows another window. Otherwise the guide replaces
        // the document in place.
        if (!DocumentSwap.IsUntouched(View.Editor) && !showingGuide && CanStartAnotherWindow)
        {
            StartAnotherWindow(guide);
            return;
        }
        await OpenPathAsync(guide, null, true, quiet: true);
    }

    // One process per window is a desktop idea; phones and tablets take the in-place route.
    private static bool CanStartAnotherWindow =>
        !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS();

    // A guide file we extracted ourselves. Path match too, not only the name:
    // a document someone really named "TorsaLio Quick Start" must not be confused for it.
    internal static bool IsQuickStartFile(string path)
    {
        try
        {
            // Both sides are made full and have trailing separators trimmed, so
            // "…/TorsaLio-QuickStart/" and "…/TorsaLio-QuickStart" compare equal. Case is
            // ignored only on Windows.
            var dir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "TorsaLio-QuickStart")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parent = (Path.GetDirectoryName(Path.GetFullPath(path)) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // All three must hold: the file is directly in that folder, its name starts with the
            // guide's prefix, and it ends in .pdf in any case.
            return string.Equals(dir, parent, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                && Path.GetFileName(path).StartsWith("TorsaLio Quick Start", StringComparison.Ordinal)
                && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Adds the program to, or removes it from, Windows "Open with"; nothing is uninstalled.
    private void ToggleWindowsRegistration()
    {
        if (!OperatingSystem.IsWindows())
        {
            SetMessage(TorsaLio.L10n.L.T("File registration is a Windows feature; on Linux the desktop entry does this."));
            return;
        }
        try
        {
            if (Platform.WindowsRegistration.IsRegistered())
            {
                Platform.WindowsRegistration.Unregister();
                SetMessage(L.T("TorsaLio is no longer offered in Windows \"Open with\". Nothing was uninstalled."));
            }
            else
            {
                Platform.WindowsRegistration.Register();
                SetMessage(L.T("TorsaLio added to Windows \"Open with\" for {0}. Right-click a document ▸ Open with ▸ TorsaLio; choose Always to make it the default.",
                    string.Join(", ", Platform.WindowsRegistration.Extensions)));
            }
        }
        catch (Exception ex) { SetMessage(L.T("Registration failed: ") + ex.Message); }
        // The menu is rebuilt in every outcome, failure included.
        BuildMenu();
    }

    // ---------- Style ----------
    // The submenu is built once. Its list is this document's paragraph styles, and it is
    // filled again — in place and only when the list actually changed — each time the menu
    // opens, because adding, removing, renaming or importing styles can change that list
    // while the menu is shut.
    private MenuItem NewStyleMenu()
    {
        _styleMenu = new SwMenuItem { Header = L.T("St_yle") };
        _styleMenuShows = null;             // no list yet; the first FillStyleMenu makes one
        // SubmenuOpened is routed and also arrives from submenus further down; only the Style
        // menu's own opening refreshes the list.
        _styleMenu.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.Source, _styleMenu)) RefreshStyleChoices(); };
        FillStyleMenu(StyleChoices());
        return _styleMenu;
    }

    // The choices for this document. One list so the style box and the menu cannot disagree
    // about which styles exist.
    private List<StyleEntry> StyleChoices() =>
        View.Editor.Document.Styles.ParagraphChoices()
            .Select(s => new StyleEntry(s.Id, StyleNames.Display(s.Name))).ToList();

    private void FillStyleMenu(List<StyleEntry> choices)
    {
        // When the list is unchanged, nothing is rebuilt, so the open submenu keeps its entries.
        // Equality is StyleEntry's own, item by item and in order.
        if (_styleMenuShows is not null && _styleMenuShows.SequenceEqual(choices)) return;
        _styleMenu.Items.Clear();
        _styleMenu.Items.Add(Item(L.T("_New Style…"),    () => StyleWindowAsync(new StyleDialog(View.Editor, null))));
        // The current style is looked up when the entry is clicked, not when the menu was built.
        // GetOrNormal supplies a style when the id has none.
        _styleMenu.Items.Add(Item(L.T("_Modify Style…"), () => StyleWindowAsync(new StyleDialog(View.Editor, View.Editor.Document.Styles.GetOrNormal(View.Editor.CurrentStyleId)))));
        _styleMenu.Items.Add(Item(L.T("Manage St_yles…"), () => StyleWindowAsync(new ManageStylesDialog(View.Editor))));
        _styleMenu.Items.Add(Item(L.T("_Apply Styles…"), () => StyleWindowAsync(new ApplyStylesDialog(View.Editor))));
        _styleMenu.Items.Add(Item(L.T("_Reveal Formatting…"), () => StyleWindowAsync(new RevealFormattingDialog(View.Editor)), "Shift+F1"));
        _styleMenu.Items.Add(new Avalonia.Controls.Separator());
        foreach (var st in choices)
        {
            var id = st.Id;
            // A single underscore in a header marks the access key, as in "St_yle", so a style
            // name's own underscores are doubled to show literally and not to claim a key.
            _styleMenu.Items.Add(Item(st.Name.Replace("_", "__"), () => View.Editor.SetStyle(id)));
        }
        _styleMenuShows = choices;
    }

    // A styling window, shown over the main window; afterwards the style menu and box are
    // brought up to date and the document gets the focus back. One call, so the menu's
    // entries cannot drift apart in how they do it.
    private async Task StyleWindowAsync(Window w)
    {
        await w.ShowDialog(this);
        _styleMenuShows = null;         // the styles may have changed while the dialog was open
        // Empty the style box so RefreshStyleChoices rebuilds it from the style table.
        var wasSyncing = _syncing;
        _syncing = true;
        try { if (_styleBox is not null) _styleBox.ItemsSource = null; }
        finally { _syncing = wasSyncing; }
        RefreshStyleChoices();          // what the box and the submenu offer now
        View.Relayout();
        View.Focus();
    }

    // Rebuild the Style menu from the document's current styles, and the style box too
    // when the list it shows differs from the current one.
    private void RefreshStyleChoices()
    {
        var choices = StyleChoices();
        FillStyleMenu(choices);
        // After StyleWindowAsync sets ItemsSource to null, it is no List<StyleEntry>, so this test
        // always rebuilds the box then.
        if (_styleBox is not null && !(_styleBox.ItemsSource is List<StyleEntry> current && current.SequenceEqual(choices)))
        {
            var wasSyncing = _syncing;
            _syncing = true;
            try
            {
                _styleBox.ItemsSource = choices;
                // Matched by Id, ignoring case. When the current style is not among the choices,
                // nothing is selected.
                _styleBox.SelectedItem = choices.FirstOrDefault(s =>
                    string.Equals(s.Id, View.Editor.CurrentStyleId, StringComparison.OrdinalIgnoreCase));
            }
            finally { _syncing = wasSyncing; }
        }
    }

    // ---------- menu building ----------

    private void RefreshRecent()
    {
        _recentMenu.Items.Clear();
        foreach (var path in _prefs.RecentFiles)
        {
            // The header is the file name followed by its folder's name, for example
            // "/home/ann/docs/Letter.docx" gives "Letter.docx   (docs)". A file at the root gives
            // empty brackets.
            var item = Item(Path.GetFileName(path) + "   (" + Path.GetFileName(Path.GetDirectoryName(path) ?? "") + ")",
                () => OpenPathAsync(path));
            ToolTip.SetTip(item, path);
            _recentMenu.Items.Add(item);
        }
        // A disabled placeholder, so the submenu is never empty.
        if (_prefs.RecentFiles.Count == 0)
            _recentMenu.Items.Add(new SwMenuItem { Header = L.T("(none)"), IsEnabled = false });
    }

    private static ToggleButton Toggle(string text, Action click, string? tip = null, bool italic = false, bool bold = false, bool underline = false, string? label = null, IBrush? tint = null)
    {
        var face = new TextBlock { Text = text, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal, FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            TextDecorations = underline ? TextDecorations.Underline : null, HorizontalAlignment = HorizontalAlignment.Center };
        if (tint is not null) face.Foreground = tint;
        var btn = new ToggleButton { Content = Captioned(face, label) };
        ToolTip.SetTip(btn, tip ?? text);
        btn.Click += (_, _) => click();
        return btn;
    }
    private static Button Btn(string text, Action click, string? tip = null, string? label = null, IBrush? tint = null)
    {
        var face = new TextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        if (tint is not null) face.Foreground = tint;
        var btn = new Button { Content = Captioned(PictureBox(face), label) };
        ToolTip.SetTip(btn, tip ?? text);
        btn.Click += (_, _) => click();
        return btn;
    }

    // Off Windows, the glyph sits in a box of fixed height so every button is the same
    // height whether or not its face showed.
    private static Control PictureBox(TextBlock glyph)
    {
        // On Windows the glyph is returned bare, with no fixed-height box.
        if (OperatingSystem.IsWindows()) return glyph;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // PictureHeight fixes the height, so buttons line up even when the glyph is missing or
        // renders at a different size.
        var box = new Panel { Height = PictureHeight, HorizontalAlignment = HorizontalAlignment.Center };
        box.Children.Add(glyph);
        return box;
    }

    // The name under the glyph, where the button has one.
    private static Control Captioned(Control glyph, string? label)
    {
        if (string.IsNullOrEmpty(label)) return glyph;
        var caption = new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center }
            .Also(b => b.Classes.Add("cap"));           // hidden with the rest by ApplyToolbarLabels
        return new StackPanel { Orientation = Orientation.Vertical, Spacing = 1 }
            .Also(p => { p.Children.Add(glyph); p.Children.Add(caption); });
    }

    // Shows or hides the captions under the toolbar buttons to match the preference.
    // The row is found by its name.
    private void ApplyToolbarLabels()
    {
        // Without a control named "Toolbar", nothing changes.
        if (this.FindControl<Panel>("Toolbar") is not { } row) return;
        var on = _prefs.ToolbarLabels;
        void Walk(Control c)
        {
            // A caption has no children, so the walk stops there.
            if (c is TextBlock t && t.Classes.Contains("cap")) { t.IsVisible = on; return; }
            // Only panels and the content of ContentControls are searched, so captions inside
            // other kinds of container are not reached.
            if (c is Panel p) foreach (var child in p.Children) Walk(child);
            else if (c is ContentControl cc && cc.Content is Control inner) Walk(inner);
        }
        Walk(row);
    }
}
