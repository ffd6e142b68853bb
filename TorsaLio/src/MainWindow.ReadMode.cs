namespace TorsaLio.UI;

using System;
using System.Threading.Tasks;
using TorsaLio.Editing;
using TorsaLio.L10n;
using static TorsaLio.L10n.L;
using TorsaLio.Model;
using TorsaLio.Text;
using TorsaLio.Io;
using TorsaLio.Platform;
using TorsaLio.Ai;
using TorsaLio.Publishing;
using TorsaLio.Providers;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

/// <summary>
/// The program's main window: menus, toolbar, ruler and the document view,
/// and every menu command. Controls are looked up by the names they are
/// given in MainWindow.axaml.
/// </summary>
public partial class MainWindow : Window
{
    // what Control alone does depends on what was pasted last
    private void WatchCtrlForPasteOptions()
    {
        // Handlers are added with handledEventsToo, so keys the page has already handled still
        // count. The flag is true only when Control itself goes down with no other modifier held;
        // any other key going down sets it false.
        AddHandler(KeyDownEvent, (_, e) => _ctrlAlone = e.Key is Key.LeftCtrl or Key.RightCtrl
            && (e.KeyModifiers & ~KeyModifiers.Control) == KeyModifiers.None, RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, (_, e) =>
        {
            // A key-up of any other key, or of Control after the flag was spoilt, only clears the
            // flag, so Ctrl+V and the like never open the menu.
            if (e.Key is not (Key.LeftCtrl or Key.RightCtrl) || !_ctrlAlone) { _ctrlAlone = false; return; }
            _ctrlAlone = false;
            // The flag is cleared before anything else, so one press of Control opens the menu at
            // most once. It opens only right after a paste and only while the page has the focus.
            if (JustPasted() && View.IsFocused) OpenPasteOptionsMenu();
        }, RoutingStrategies.Tunnel, true);
        // any click or keystroke other than a lone Control spoils it
        AddHandler(PointerPressedEvent, (_, _) => _ctrlAlone = false, RoutingStrategies.Tunnel, true);
    }

    // the paste options, at the caret
    internal ContextMenu OpenPasteOptionsMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(new SwMenuItem { Header = T("Paste Options:"), IsEnabled = false });
        foreach (var item in PasteOptionItems()) menu.Items.Add(item);
        // The menu opens under the bottom-left corner of the caret; with no caret rectangle it
        // gets no point.
        OpenContextMenu(menu, View.CaretRect() is { } r ? new Point(r.X, r.Bottom) : null);
        return menu;
    }

    private MenuItem OtherProgramsMenu()
    {
        _otherProgramItems =
        [
            new SwMenuItem { Header = T("_Keep Source Formatting"), Command = new Cmd(() => SetFromOtherPrograms("keep")), ToggleType = MenuItemToggleType.Radio, Tag = "keep" },
            new SwMenuItem { Header = T("_Merge Formatting"), Command = new Cmd(() => SetFromOtherPrograms("merge")), ToggleType = MenuItemToggleType.Radio, Tag = "merge" },
            new SwMenuItem { Header = T("Keep _Text Only"), Command = new Cmd(() => SetFromOtherPrograms("text")), ToggleType = MenuItemToggleType.Radio, Tag = "text" }
        ];
        CheckOtherProgramItem();
        var head = new SwMenuItem { Header = T("Pasting from _Other Programs") };
        foreach (var i in _otherProgramItems) head.Items.Add(i);
        return head;
    }
    /// <summary>
    /// Any other value, including null or an unknown saved string, means Merge Formatting.
    /// </summary>
    internal static PasteOption OtherProgramsOption(string setting) => setting switch
    {
        "keep" => PasteOption.KeepSource,
        "text" => PasteOption.TextOnly,
        _ => PasteOption.MergeFormatting
    };
    // choosing a submenu item saves it, checks it, and gives the focus back to the page
    private void SetFromOtherPrograms(string setting)
    {
        // The choice is saved straight away, before the editor uses it.
        _prefs.PasteFromOtherPrograms = setting;
        _prefs.Save();
        Editor.FromOtherPrograms = OtherProgramsOption(setting);
        CheckOtherProgramItem();
        View.Focus();
    }
    private void CheckOtherProgramItem()
    {
        // The saved string goes through OtherProgramsOption and back, so an unrecognised saved
        // value checks Merge, which is the option the editor was given.
        var setting = OtherProgramsOption(_prefs.PasteFromOtherPrograms) switch
        {
            PasteOption.KeepSource => "keep",
            PasteOption.TextOnly => "text",
            _ => "merge"
        };
        // Each item's Tag holds its setting string, so exactly one item is checked.
        foreach (var i in _otherProgramItems) i.IsChecked = (string)i.Tag! == setting;
    }

    /// <summary>
    /// Paste Special: asks how to paste it, or what to paste it as.
    /// </summary>
    private async Task PasteSpecialAsync()
    {
        if (Clip is not { } clip) return;
        // Forms are offered in the order they are added, with this program's own form first. Empty
        // HTML, RTF or text does not count as a form.
        var forms = new System.Collections.Generic.List<(string kind, string name)>();
        // A failure reading any one form cancels the whole dialog, not just that form.
        try
        {
            if (await OwnClipAsync(clip) != null) forms.Add(("own", T("TorsaLio formatted text")));
            var html = await clip.TryGetValueAsync(HtmlFormat);
            if (html is { Length: > 0 }) forms.Add(("html", T("HTML Format")));
            var rtf = await clip.TryGetValueAsync(RtfFormat);
            if (rtf is { Length: > 0 }) forms.Add(("rtf", T("Formatted Text (RTF)")));
            if (!string.IsNullOrEmpty(await clip.TryGetTextAsync())) forms.Add(("text", T("Unformatted Text")));
            if (await ClipboardImages.ReadAsync(clip) != null) forms.Add(("picture", T("Picture (PNG)")));
        }
        catch (Exception e)
        {
            SetMessage(T("The clipboard could not be read: ") + e.Message);
            return;
        }
        if (forms.Count == 0) { SetMessage(T("The clipboard is empty.")); return; }
        var choice = await PasteSpecialDialog.Ask(this, forms);
        if (choice == null) return;
        if (choice == "picture") { await TryPasteImageAsync(clip); Remember(); return; }
        // Unformatted Text is the only form that also fixes the paste option; the others pass none
        // and only name their form.
        await PasteWithAsync(choice == "text" ? PasteOption.TextOnly : null, choice);
    }

    /// <summary>Whether the menus, toolbar, status line, panes and ruler are
    /// put away: in focus mode or in Read Mode.</summary>
    private bool ChromeAway => _focus || _readMode;

    // ---- Read mode ------------------------------------------------------
    // The page only: nothing on it can be changed. Escape leaves it.
    public bool InReadMode => _readMode;
    /// <summary>Read Mode went on or off.</summary>
    public event Action? ReadModeChanged;
    /// <summary>Leave Read Mode, if that is where we are.</summary>
    public void LeaveReadMode() { if (_readMode) ToggleReadMode(); }

    internal void ToggleReadModeForAudit() => ToggleReadMode();

    private MenuItem ReadModeMenuItem()
    {
        var item = new SwMenuItem
        {
            Header = T("Read Mode (the page only: nothing on it can be c_hanged)"),
            Command = new Cmd(ToggleReadMode),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _readMode
        };
        _readModeItem = item;
        return item;
    }

    private void HookReadMode()
    {
        var leave = this.FindControl<Button>("ReadModeLeave")!;
        var aloud = this.FindControl<Button>("ReadModeAloud")!;
        leave.Click += (_, _) => LeaveReadMode();
        aloud.Click += (_, _) =>
        {
            // The button does nothing outside Read Mode.
            if (!_readMode) return;
            // While reading is already going, the caret is not moved, so pressing the button again
            // only stops the reading.
            if (!_reading) View.CaretToTopOfView();     // read on from what is on screen
            ToggleReadAloud();
            View.Focus();
        };
        var leaveTip = T("Leave Read Mode and edit again (Escape)");
        var aloudTip = T("Read aloud from the top of what is in view; press it again, or Escape, to stop");
        ToolTip.SetTip(leave, leaveTip);
        ToolTip.SetTip(aloud, aloudTip);
        // the buttons have no text of their own, so a screen reader takes the tip as their name
        AutomationProperties.SetName(leave, leaveTip);
        AutomationProperties.SetName(aloud, aloudTip);
        // on the tunnel, so this hears a key before the page does
        AddHandler(KeyDownEvent, (_, e) => { if (_readMode) ReadModeKey(e); }, RoutingStrategies.Tunnel, false);
        View.LinkRequested += url => { if (_readMode) FollowLinkWhileReading(url); };
        View.ReadMenuRequested += ShowReadMenu;
        // "Copied." shows only when something was selected to copy.
        View.CopyRequested += () => { if (_readMode && !View.Editor.Selection.IsEmpty) SayOnReadBar(T("Copied.")); };
        // the bar's two numbers, kept true while the page is read: the
        // scrolling is what changes what is in view
        this.FindControl<ScrollViewer>("Scroll")!.ScrollChanged += (_, _) => { if (_readMode) UpdateReadModeBar(); };
        // ...and so does a new layout
        View.LayoutUpdated += () => { if (_readMode) UpdateReadModeBar(); };
    }

    private void ToggleReadMode()
    {
        // Focus mode is turned off only on the way into Read Mode; leaving Read Mode does not turn
        // it back on.
        if (!_readMode && _focus) ToggleFocus();   // the two give each other back
        _readMode = !_readMode;
        if (_readMode)
        {
            HideMiniBar();
            // a pending painter would repaint the first thing clicked in the page
            if (_painterArmed) DisarmPainter();
            // Any menu that was open when reading began leaves with it:
            // its handlers would still be able to change the document.
            try { MenuBase? m = OpenContext; m?.Close(); } catch { }
        }
        View.ReadMode = _readMode;           // the page takes no edits
        if (_readMode) HoldMenuKeys(); else GiveMenuKeysBack();
        if (_readModeItem != null) _readModeItem.IsChecked = _readMode;
        var menu = this.FindControl<Menu>("MainMenu");
        if (menu != null)
        {
            if (_readMode) menu.Close();     // an open menu would still act on the document
            menu.IsEnabled = !_readMode;
        }
        // ChromeAway reads _readMode, so this must come after the flag is flipped.
        ApplyChrome();
        this.FindControl<Border>("ReadModeBar")!.IsVisible = _readMode;
        UpdateReadModeBar();
        // Raised after every part of the window has changed, so listeners see the final state.
        ReadModeChanged?.Invoke();
        View.Focus();
    }

    /// <summary>Shows the menu row, toolbar, status line, panes and ruler,
    /// unless focus mode or Read Mode puts them away.</summary>
    private void ApplyChrome()
    {
        // The navigator, comment pane and ruler also need their own setting to be on.
        var full = !ChromeAway;
        this.FindControl<Grid>("MenuRow")!.IsVisible = full;
        this.FindControl<Menu>("MainMenu")!.IsVisible = full;
        this.FindControl<Border>("Signature")!.IsVisible = full;
        this.FindControl<Border>("ToolbarBorder")!.IsVisible = full;
        this.FindControl<Border>("StatusBorder")!.IsVisible = full;
        this.FindControl<Border>("NavPane")!.IsVisible = _prefs.ShowNavigator && full;
        this.FindControl<Border>("CommentPane")!.IsVisible = CommentsPaneOn && full;
        ShowRulers(_prefs.ShowRuler && full);
    }

    /// <summary>The page's menu in Read Mode: copy, save or mail the
    /// selection, or select something.</summary>
    private void ShowReadMenu(Point? at, bool outsideTheSelection)
    {
        if (!_readMode) return;
        var ed = View.Editor;
        var menu = new ContextMenu();
        if (outsideTheSelection)
            menu.Items.Add(Item(T("Select to _Here"), () => View.ReadSelectToMenuPoint()));
        // The selection is checked again when the item is clicked, because it can change while the
        // menu is open.
        var copy = Item(T("Copy"), () => { if (View.Editor.Selection.IsEmpty) return; _ = CopyAsync(); SayOnReadBar(T("Copied.")); });
        copy.IsEnabled = !ed.Selection.IsEmpty;
        menu.Items.Add(copy);
        var saveSel = Item(T("Save the Selection to a _File…"), () => Go(SaveSelectionAsync, T("Save the selection")));
        var mail = Item(T("_Email the Selection"), () => Go(EmailSelectionAsync, T("Email the selection")));
        saveSel.IsEnabled = mail.IsEnabled = !ed.Selection.IsEmpty;
        menu.Items.Add(saveSel);
        menu.Items.Add(mail);
        // Word and paragraph items need the point the menu was asked for. Select This Word is
        // offered only outside the selection.
        if (at != null)
        {
            menu.Items.Add(new Separator());
            if (outsideTheSelection)
                menu.Items.Add(Item(T("Select This _Word"), () => View.ReadSelectWordAtMenuPoint()));
            menu.Items.Add(Item(T("Select This _Paragraph"), () => View.ReadSelectParagraphAtMenuPoint()));
        }
        menu.Items.Add(Item(T("Select _All"), () => { View.Editor.SelectAll(); View.InvalidateVisual(); }));
        // Only a menu asked for without a point is placed under the caret.
        OpenContextMenu(menu, at == null && View.CaretRect() is { } m ? new Point(m.X, m.Bottom) : null);
    }

    /// <summary>The selection as a document of its own, with its
    /// formatting kept. Null if there is nothing selected.</summary>
    private Document? SelectionAsDocument()
    {
        var ed = View.Editor;
        if (ed.Selection.IsEmpty) return null;
        // The selection is copied and then pasted into a new document with Keep Formatting, so it
        // keeps its own formatting.
        var src = ed.CopyClip();
        var doc = Document.CreateNew();
        new Editor(doc).PasteClip(src, PasteOption.KeepSource);
        // an empty paragraph left at the end goes, unless a table comes before it
        if (doc.Paragraphs.Count > 1 && doc.Paragraphs[^1].Length == 0
            && doc.Paragraphs[^1].TableBefore == null)
            doc.Paragraphs.RemoveAt(doc.Paragraphs.Count - 1);
        doc.Info.Title = "";   // a selection, not a titled document
        return doc;
    }

    /// <summary>Save the selection as a file of the chosen format, without
    /// changing what is open or what it is called.</summary>
    internal async Task<bool> SaveSelectionToAsync(string path)
    {
        var doc = SelectionAsDocument();
        if (doc == null) return false;
        // Read here on the UI thread, so the background task does not reach into the view.
        var formatter = View.Formatter;
        // in the background, so a big selection does not freeze the window
        await Task.Run(() => FileFormats.Save(doc, path, formatter));
        return true;
    }

    /// <summary>Save As, but of what is selected only: the same fonts,
    /// sizes, bold, italic, paragraphs, styles, tables and pictures as
    /// the selection has, in a file of its own.</summary>
    private async Task SaveSelectionAsync()
    {
        if (View.Editor.Selection.IsEmpty) return;
        var src = View.Editor.Document;
        // Name for the file: the document's file name, else its title, else "Untitled".
        var baseName = src.FilePath != null ? System.IO.Path.GetFileNameWithoutExtension(src.FilePath)
            : (string.IsNullOrWhiteSpace(src.Info.Title) ? T("Untitled") : src.Info.Title);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = T("Save the Selection"),
            SuggestedFileName = T("{0} (selection)", baseName),
            DefaultExtension = "docx",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(T("Word document (*.docx)")) { Patterns = new[] { "*.docx" } },
                new FilePickerFileType(T("Plain text (*.txt)")) { Patterns = new[] { "*.txt" } }
            }
        });
        // A location with no local path is not saved to.
        if (file?.TryGetLocalPath() is not { } path) return;
        // Full paths are compared, ignoring case, so a relative or differently-cased path to the
        // open file is still refused.
        if (src.FilePath != null && string.Equals(
            System.IO.Path.GetFullPath(src.FilePath), System.IO.Path.GetFullPath(path),
            System.StringComparison.OrdinalIgnoreCase))
        {
            await MessageDialog.Show(this, T("Save the Selection"),
                T("That is the document you are reading. Choose another name: the selection is saved as a file of its own."),
                MessageDialog.Buttons.Ok);
            return;
        }
        if (await SaveSelectionToAsync(path))
            SayOnReadBar(T("Saved: {0}", System.IO.Path.GetFileName(path)));
    }

    /// <summary>Opens the mail program with the selection as the body, the
    /// document's title as the subject (its file name for an untitled one),
    /// and nothing as the recipient.</summary>
    internal async Task<bool> EmailSelectionAsync()
    {
        var ed = View.Editor;
        if (ed.Selection.IsEmpty) return false;
        var doc = ed.Document;
        // Subject: the title, else the file name, else empty.
        var subject = string.IsNullOrWhiteSpace(doc.Info.Title)
            ? (doc.FilePath != null ? System.IO.Path.GetFileNameWithoutExtension(doc.FilePath) : "")
            : doc.Info.Title;
        // the selection's own text, nothing of its formatting, as a mailto:
        // address with the subject and the body
        var sel = ed.CopyClip();
        string Mailto(string body) =>
            "mailto:?subject=" + Uri.EscapeDataString(subject)
            + "&body=" + Uri.EscapeDataString(body);

        // Every line ending becomes CRLF, the line break mailto bodies use. Turning CRLF into LF
        // first keeps existing CRLFs from becoming CR CR LF: "a\r\nb\nc" becomes "a\r\nb\r\nc".
        var address = Mailto(sel.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        // This is measured after escaping, which can make it much longer. Each "é" becomes
        // "%C3%A9", so one character takes six.
        var onClipboard = address.Length > MailtoRoom;
        if (onClipboard)
        {
            // too long for an address: the selection goes on the clipboard
            // and the body says so
            await CopyAsync();
            address = Mailto(T("(The selected text is on the clipboard: paste it here.)"));
        }
        if (!await StartMailAsync(address))
        {
            // The text is copied even if it is already on the clipboard, so the clipboard always
            // holds it when this message shows.
            await CopyAsync();
            await MessageDialog.Show(this, T("Email the Selection"),
                T("No mail program answered. The selected text is on the clipboard: open your mail and paste it."),
                MessageDialog.Buttons.Ok);
            return false;
        }
        SayOnReadBar(onClipboard ? T("Copied: paste it into the message.") : T("Sent to your mail program."));
        return true;
    }

    /// <summary>Hands a mailto: address to the mail program; false if none answered.</summary>
    internal async Task<bool> StartMailAsync(string address)
    {
        try
        {
            // A malformed address throws here and ends as false.
            var uri = new Uri(address);
            if (SystemOpen.RunForAudit == null && LaunchForAudit is { } audit) return await audit(uri);
            // A null result means this route did not handle it; any other result is final.
            if (await SystemOpen.LinuxAsync(address) is { } opened) return opened;
            if (LaunchForAudit is { } launch) return await launch(uri);
            // False when there is no top level or no launcher.
            return TopLevel.GetTopLevel(this)?.Launcher is { } launcher && await launcher.LaunchUriAsync(uri);
        }
        catch { return false; }
    }

    /// <summary>Says something on the Read Mode bar for a few seconds, then
    /// gives the bar back to its page numbers. An older message's timer does
    /// not clear a newer one.</summary>
    private void SayOnReadBar(string says)
    {
        _readBarSays = says;
        // Each message gets a number. Its timer clears the bar only if no newer message has come
        // since.
        var mine = ++_readBarSaid;
        UpdateReadModeBar();
        DispatcherTimer.RunOnce(() => { if (mine == _readBarSaid) { _readBarSays = null; UpdateReadModeBar(); } },
            TimeSpan.FromSeconds(2.5));
    }

    internal string ReadBarTextForAudit =>
        this.FindControl<TextBlock>("ReadModeText")?.Text ?? "";

    /// <summary>The page in view and the page count, with the number
    /// printed on the page where that differs.</summary>
    private void UpdateReadModeBar()
    {
        var numbers = this.FindControl<TextBlock>("ReadModeText");
        if (numbers == null) return;
        // A message wins over the page numbers until its timer clears it.
        if (_readBarSays != null) { if (numbers.Text != _readBarSays) numbers.Text = _readBarSays; return; }
        var page = View.PageInView;
        var total = View.Layout.PageCount;
        // An out-of-range page, such as -1, has no printed label.
        var printed = page >= 0 && page < View.Layout.Pages.Count ? View.Layout.Pages[page].DisplayLabel : "";
        // On the third of 10 pages labelled "iii" this shows "Page 3 of 10 (printed iii)".
        // Labelled "3", it shows "Page 3 of 10".
        var text = printed.Length > 0 && printed != (page + 1).ToString()
            ? T("Page {0} of {1} (printed {2})", page + 1, total, printed)
            : T("Page {0} of {1}", page + 1, total);
        // This runs on every scroll and every layout pass, so text that has not changed is not set
        // again.
        if (numbers.Text != text) numbers.Text = text;
    }

    // In Read Mode a link to a bookmark goes to its place in the document;
    // any other link is opened.
    private void FollowLinkWhileReading(string url)
    {
        // A link starting with "#" names a bookmark; the rest of it is the name.
        if (url.StartsWith('#'))
        {
            // An unknown bookmark does nothing, and the link is not opened.
            if (View.Editor.GoToBookmark(url[1..])) { View.Relayout(); View.EnsureCaretVisible(); UpdateReadModeBar(); }
            return;
        }
        OpenLink(url);
    }
}
