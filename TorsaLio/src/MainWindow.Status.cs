/*
 * Keeps the main window's status bar, title, trial notices and review toolbar in step with the
 * open document, and runs the dialog-driven commands for links, properties, columns, borders,
 * notes, hyphenation and spelling. Most commands follow one pattern: await a dialog, and only on a
 * non-null or true result write the choices into `View.Editor.Document`, call `TouchFormat`, set
 * `IsDirty`, and relayout. Focus is then handed back to `View`. Shared state includes `_prefs`,
 * which holds zoom and trial-reminder dates, `_reviewGroup`, which is built once on demand, and
 * the spell checker held by `View`, which is replaced as a whole rather than reconfigured.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using System.Threading.Tasks;
using TorsaLio.Editing;
using TorsaLio.Licensing;
using TorsaLio.Model;
using TorsaLio.Platform;
using TorsaLio.Spelling;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registers diagnostic handlers with handledEventsToo set to true, so the trace still sees
    /// events that a control has already handled. Pointer and key handlers tunnel, so the window
    /// logs them before the target control does.
    /// </summary>
    private void TraceInput()
    {
        AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var props = e.GetCurrentPoint(this).Properties;
            InputTrace.Log($"window: press   left={props.IsLeftButtonPressed} right={props.IsRightButtonPressed} middle={props.IsMiddleButtonPressed} kind={props.PointerUpdateKind} over {e.Source?.GetType().Name}");
        }, RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            InputTrace.Log($"window: release button={e.InitialPressMouseButton} over {e.Source?.GetType().Name}");
        }, RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only the Apps and F10 keys are logged; every other key passes without a trace line.
            if (e.Key is Key.Apps or Key.F10)
                InputTrace.Log($"window: key down {e.Key} modifiers={e.KeyModifiers} handled={e.Handled} over {e.Source?.GetType().Name}");
        }, RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyUpEvent, (_, e) =>
        {
            if (e.Key is Key.Apps or Key.F10)
                InputTrace.Log($"window: key up {e.Key} modifiers={e.KeyModifiers} handled={e.Handled} over {e.Source?.GetType().Name}");
        }, RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            // Logs only the character count of the typed text, never the text itself, next to the
            // type of the focused element.
            InputTrace.Log($"window: text input ({e.Text?.Length ?? 0} character(s)) goes to a {e.Source?.GetType().Name}; the keyboard is with {(focused != null ? "a " + focused.GetType().Name : "nothing")}");
        }, RoutingStrategies.Tunnel, true);
        // Focus events are traced on the bubble route, so they are logged after the element that
        // gains or loses focus.
        AddHandler(InputElement.GotFocusEvent, (_, e) =>
        {
            InputTrace.Log("window: the keyboard goes to a " + e.Source?.GetType().Name);
        }, RoutingStrategies.Bubble, true);
        AddHandler(InputElement.LostFocusEvent, (_, e) =>
        {
            InputTrace.Log("window: the keyboard leaves a " + e.Source?.GetType().Name);
        }, RoutingStrategies.Bubble, true);
        Activated += (_, _) => InputTrace.Log("window: ACTIVATED");
        Deactivated += (_, _) => InputTrace.Log("window: DEACTIVATED");
        Opened += TraceOpened;
    }

    // The trace marks when the window first shows, and whether it then has the keyboard.
    private void TraceOpened(object? sender, EventArgs e) => InputTrace.Log($"window: OPENED; active: {IsActive}");

    internal ContextMenu OpenContext => _openContext;

    internal int ContextOpens { get; private set; }

    private void OpenLink(string url)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            _ = MessageDialog.Show(this, L10n.L.T("Open Link"), L10n.L.T("Only web and mail addresses are opened from here. This link is: {0}", url), MessageDialog.Buttons.Ok);
            return;
        }
        // Started without awaiting; `OpenLinkAsync` reports its own failures.
        _ = OpenLinkAsync(url);
    }

    internal void ShowTrial(LicenseStatus lic)
    {
        // On Android and iOS both texts stay null, which hides the status button, the export item
        // and its separator.
        bool mobile = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
        string status = mobile ? null : TrialReminders.StatusText(lic);
        var statusButton = this.FindControl<Button>("TrialStatus");
        if (statusButton != null)
        {
            statusButton.Content = status ?? "";
            // A null status text hides the button; the tooltip is only set when there is text to
            // show.
            statusButton.IsVisible = status != null;
            if (status != null)
                ToolTip.SetTip(statusButton, L10n.L.T("Opens the window where a licence is bought or entered. Opening, editing and saving stay free after the trial."));
        }
        string outputLine = mobile ? null : TrialReminders.OutputLine(lic);
        if (_trialExportItem != null)
        {
            _trialExportItem.Header = outputLine ?? "";
            _trialExportItem.IsVisible = outputLine != null;
        }
        if (_trialExportSep != null)
            _trialExportSep.IsVisible = outputLine != null;
        // The bar is hidden only when there is no status text and the trial is not over. Otherwise
        // its visibility is left as `ShowTrialReminder` set it.
        if (status == null && !TrialReminders.Over(lic))
        {
            var bar = this.FindControl<Border>("TrialBar");
            if (bar != null) bar.IsVisible = false;
        }
    }

    /// <summary>
    /// Shows the reminder bar at most as often as `TrialReminders.Due` allows, and records each
    /// showing in `_prefs`. Any exception is swallowed, so a reminder can never break the window.
    /// </summary>
    internal void ShowTrialReminder(LicenseStatus lic)
    {
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()) return;
        try
        {
            var bar = this.FindControl<Border>("TrialBar");
            // The text block is only looked up when the bar exists; both must exist for anything
            // to happen.
            var barText = bar == null ? null : this.FindControl<TextBlock>("TrialBarText");
            if (bar == null || barText == null) return;
            var today = DateOnly.FromDateTime(DateTime.Today);
            // A stored date that does not parse exactly as yyyy-MM-dd, or is missing, counts as
            // never shown.
            DateOnly? lastShown = DateOnly.TryParseExact(_prefs.TrialReminderShownOn, "yyyy-MM-dd", out var shown) ? shown : null;
            var due = TrialReminders.Due(lic, today, lastShown, _prefs.TrialEndedShown);
            if (due == TrialReminder.None) return;
            barText.Text = TrialReminders.BandText(due, TrialReminders.DaysLeft(lic));
            var buy = this.FindControl<Button>("TrialBarBuy");
            if (buy != null) buy.IsVisible = LicenceShop.Offered;
            bar.IsVisible = true;
            // A last-days reminder stores today's date, so it can be suppressed for the rest of
            // the day. Every other due kind sets the one-off trial-ended flag. Either way the
            // preferences are saved at once.
            if (due == TrialReminder.LastDays) _prefs.TrialReminderShownOn = today.ToString("yyyy-MM-dd");
            else _prefs.TrialEndedShown = true;
            _prefs.Save();
        }
        catch { }
    }

    /// <summary>
    /// After the About window closes, the trial display is refreshed, since a licence may have been
    /// entered there.
    /// </summary>
    private async Task LicenceWindowAsync()
    {
        await AboutDialog.Show(this);
        ShowTrial(AboutInfo.Licence(null));
    }

    private async Task OpenLinkAsync(string url)
    {
        try
        {
            // A non-null result means the Linux opener handled the request: false reports that no
            // program is set up for the link, true ends here. A null result falls through to shell
            // execution.
            bool? opened = await SystemOpen.LinuxAsync(url);
            if (opened.HasValue)
            {
                if (!opened.Value)
                    await MessageDialog.Show(this, L10n.L.T("Open Link"), L10n.L.T("No program on this computer is set up to open this link: {0}", url), MessageDialog.Buttons.Ok);
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            // Any failure, from either path, becomes a dialog naming the link and the exception
            // message.
            _ = MessageDialog.Show(this, L10n.L.T("Open Link"), L10n.L.T("The link could not be opened ({0}): {1}", url, e.Message), MessageDialog.Buttons.Ok);
        }
    }

    private void UpdateTitle()
    {
        var doc = View.Editor.Document;
        // A saved file shows its file name plus `_sharedWith`. An unsaved copy shows the name from
        // `CopySaveAsName` with the source's extension. Anything else is "Untitled".
        string name = doc.FilePath != null
            ? Path.GetFileName(doc.FilePath) + _sharedWith
            : _copyOf != null
                ? L10n.L.T("{0}{1}  (a copy, not saved yet)", CopySaveAsName(_copyOf), Path.GetExtension(_copyOf))
                : L10n.L.T("Untitled");
        // A dirty document gets a bullet prefix; for example "report.docx" with unsaved edits
        // becomes "• report.docx — TorsaLio".
        Title = L10n.L.T("{0}{1} — TorsaLio", View.Editor.IsDirty ? "• " : "", name);
    }

    /// <summary>
    /// Builds the Changes group on first need and afterwards only toggles its visibility. It shows
    /// while the document has any revision or comment.
    /// </summary>
    private void SyncReviewButtons()
    {
        var toolbar = this.FindControl<Panel>("Toolbar");
        if (toolbar == null) return;
        bool anything = View.Editor.Document.RevisionCount() > 0 || View.Editor.Document.Comments.Count > 0;
        if (_reviewGroup == null && anything)
        {
            _reviewGroup = Group(L10n.L.T("Changes"), new Control[]
            {
                ToolButton("✓", L10n.L.T("Accept this change (the one the caret is on)"), () => ReviewOne(true), L10n.L.T("Accept change")),
                ToolButton("✗", L10n.L.T("Reject this change (the one the caret is on)"), () => ReviewOne(false), L10n.L.T("Reject change")),
                ToolButton("▸", L10n.L.T("Next change or comment (Alt+N)"), NextChange, L10n.L.T("Next change")),
                ToolButton("☰", L10n.L.T("Show or hide the Changes and comments pane beside the page"), ToggleComments, L10n.L.T("Pane")),
            });
            // The group goes just before the zoom group; if that group is not among the toolbar's
            // children, it is appended at the end.
            int at = toolbar.Children.IndexOf(_zoomGroup);
            if (at < 0) at = toolbar.Children.Count;
            toolbar.Children.Insert(at, _reviewGroup);
            // The new buttons are named for screen readers and labelled like the rest of the
            // toolbar, because they were created after the toolbar's first pass.
            NameForScreenReaders(_reviewGroup);
            ApplyToolbarLabels();
        }
        if (_reviewGroup != null) _reviewGroup.IsVisible = anything;
    }

    /// <summary>
    /// The tooltip also serves as the accessible name, since `NameForScreenReaders` copies string
    /// tooltips into unnamed controls.
    /// </summary>
    private Button ToolButton(string glyph, string tip, Action click, string label = null)
    {
        var glyphText = new TextBlock { Text = glyph, HorizontalAlignment = HorizontalAlignment.Center };
        var button = new Button
        {
            Content = Captioned(glyphText, label),
            MinWidth = 30,
            Padding = new Thickness(6, 2, 6, 2),
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Walks nested panels recursively. Controls that already have an automation name are left
    /// alone, and only non-empty string tooltips are copied.
    /// </summary>
    private static void NameForScreenReaders(Panel panel)
    {
        foreach (var child in panel.Children)
        {
            if (child is Panel inner)
                NameForScreenReaders(inner);
            else if (child != null && string.IsNullOrEmpty(AutomationProperties.GetName(child)))
            {
                if (ToolTip.GetTip(child) is string tip && tip.Length > 0)
                    AutomationProperties.SetName(child, tip);
            }
        }
    }

    private void UpdateStatus()
    {
        // Page mode reports the page in view; the other modes report the page holding the caret.
        int page = View.Mode == ViewMode.Page ? View.CurrentPage : View.CaretPage;
        string printed = page >= 0 && page < View.Layout.Pages.Count ? View.Layout.Pages[page].DisplayLabel : "";
        // The printed label is added only when it differs from the 1-based position. Index 2 with
        // label "iii" gives "Page 3 of 10 (printed iii)", label "3" gives "Page 3 of 10", and an
        // out-of-range index gives an empty label.
        string pageText = printed.Length > 0 && printed != (page + 1).ToString()
            ? L10n.L.T("Page {0} of {1} (printed {2})", page + 1, View.Layout.PageCount, printed)
            : L10n.L.T("Page {0} of {1}", page + 1, View.Layout.PageCount);
        this.FindControl<TextBlock>("PageStatus").Text = pageText;
        this.FindControl<TextBlock>("WordStatus").Text = L10n.L.Tn(View.Editor.Document.WordCount(), "{0:N0} word", "{0:N0} words");
        var doc = View.Editor.Document;
        int changes = doc.RevisionCount();
        int comments = doc.Comments.Count;
        SyncReviewButtons();
        // With no changes or comments, only "Tracking" is shown, or nothing. Otherwise the parts
        // are joined with " · ", for example "Tracking · 2 changes · 1 comment".
        this.FindControl<TextBlock>("ReviewStatus").Text = changes == 0 && comments == 0
            ? (View.Editor.TrackChanges ? L10n.L.T("Tracking") : "")
            : (View.Editor.TrackChanges ? L10n.L.T("Tracking") + " · " : "")
              + (changes > 0 ? L10n.L.Tn(changes, "{0} change", "{0} changes") : "")
              + (changes > 0 && comments > 0 ? " · " : "")
              + (comments > 0 ? L10n.L.Tn(comments, "{0} comment", "{0} comments") : "");
        // A zoom of 1.25 shows as "125%". The value is also written to `_prefs`, but not saved
        // here.
        this.FindControl<TextBlock>("ZoomStatus").Text = $"{View.Zoom * 100:0}%";
        _prefs.Zoom = View.Zoom;
        SyncZoomControls();
    }

    public void SetMessage(string text)
    {
        var status = this.FindControl<TextBlock>("MessageStatus");
        status.Text = text;
        // The tooltip mirrors the message and is cleared when the message is empty.
        ToolTip.SetTip(status, string.IsNullOrEmpty(text) ? null : text);
    }

    /// <summary>
    /// Shows the reason only when the operation reports it was not done.
    /// </summary>
    private void Refused(bool done, string why)
    {
        if (!done) SetMessage(why);
    }

    /// <summary>
    /// A null consent means the user chose not to let the document be replaced.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync() => await MayReplaceAsync() != null;

    private Task<ReplaceConsent> MayReplaceAsync() =>
        DocumentSwap.MayReplace(View.Editor, async () =>
        {
            // Yes saves and Cancel stops. Any other answer, including No, discards the changes.
            switch (await MessageDialog.Show(this, L10n.L.T("TorsaLio"), L10n.L.T("Save changes to this document?"), MessageDialog.Buttons.YesNoCancel))
            {
                case MessageDialog.Result.Yes: return SaveAnswer.Save;
                case MessageDialog.Result.Cancel: return SaveAnswer.Cancel;
                default: return SaveAnswer.Discard;
            }
        }, () => SaveAsync(false));

    /// <summary>
    /// Only a dirty document has a recovery copy worth dropping; the copy is taken from
    /// `_autosavedTo` for the current document and cleared.
    /// </summary>
    private void DropDiscardedCopy()
    {
        if (View.Editor.IsDirty)
            Recovery.Clear(_autosavedTo.TakeFor(View.Editor.Document));
    }

    private void NewDocument() => _ = NewDocumentAsync();

    private async Task NewDocumentAsync()
    {
        // The consent is passed on to `LoadDocument`, so the new document replaces the old one
        // only after it has been granted.
        var consent = await MayReplaceAsync();
        if (consent == null) return;
        var doc = Document.CreateNew();
        LoadDocument(doc, consent);
    }

    private void RefreshSpellChecker()
    {
        string language = View.Editor.Document.Info.Language;
        // An empty or blank language falls back to "en-US", and others are trimmed. The checker is
        // rebuilt only when this tag differs, ignoring case, from the one already requested.
        string tag = string.IsNullOrWhiteSpace(language) ? "en-US" : language.Trim();
        if (string.Equals(SpellCheckers.RequestedTag(View.SpellChecker), tag, StringComparison.OrdinalIgnoreCase)) return;
        ReplaceSpellChecker(tag);
    }

    private void ReplaceSpellChecker(string tag)
    {
        ISpellChecker old = View.SpellChecker;
        // The new checker is installed before the old one is disposed. The spelling cache is
        // cleared so results from the old checker are not reused.
        View.SpellChecker = SpellCheckers.Create(tag);
        (old as IDisposable)?.Dispose();
        View.ClearSpellingCache();
        var status = this.FindControl<TextBlock>("SpellStatus");
        if (status != null)
            status.Text = L10n.L.T("Spelling: ") + SpellCheckers.Describe(View.SpellChecker);
    }

    private Task ThesaurusAsync() => ThesaurusDialog.Show(this, View, SetMessage);

    private async Task DictionariesAsync()
    {
        if (await DictionariesDialog.Show(this, SetMessage))
            LanguageFilesChanged();
    }

    /// <summary>
    /// After dictionary files change, cached hyphenation files and the thesaurus are dropped. The
    /// spell checker is rebuilt even if its tag is unchanged, and the layout is redone because line
    /// breaks may move.
    /// </summary>
    private void LanguageFilesChanged()
    {
        TorsaLio.Text.Hyphenator.ForgetFiles();
        Thesaurus.Forget();
        string language = View.Editor.Document.Info.Language;
        ReplaceSpellChecker(string.IsNullOrWhiteSpace(language) ? "en-US" : language.Trim());
        View.Relayout();
        View.InvalidateVisual();
    }

    private void InsertLiteral(string s)
    {
        View.Editor.InsertText(s, false);
        View.Focus();
    }

    private void ChangeCase(Editor.CaseChange how)
    {
        // A false result means there was no selection and no word at the caret.
        if (!View.Editor.ChangeCase(how))
            SetMessage(L10n.L.T("Select some text, or put the caret in a word."));
        View.Focus();
    }

    private async Task SymbolAsync()
    {
        string symbol = await SymbolDialog.Show(this);
        if (symbol != null) View.Editor.InsertText(symbol, false);
        View.Focus();
    }

    private async Task HyperlinkAsync()
    {
        var ed = View.Editor;
        bool hasSelection = !ed.Selection.IsEmpty;
        string existing = ed.HyperlinkAtCaret();
        // With no selection but the caret on a link, the whole link is selected, so editing or
        // removing applies to all of it.
        if (!hasSelection && existing != null && ed.SelectHyperlinkAtCaret()) hasSelection = true;
        var result = await HyperlinkDialog.Show(this, hasSelection ? ed.SelectedText() : "", existing, hasSelection);
        // A null result is a cancelled dialog.
        if (result == null) { View.Focus(); return; }
        if (result.Remove)
        {
            // Removing needs either a selection or a link at the caret to select.
            if (!hasSelection && !ed.SelectHyperlinkAtCaret())
            {
                SetMessage(L10n.L.T("The caret is not on a link."));
                View.Focus();
                return;
            }
            // Passing nulls removes the link and keeps its text.
            ed.SetHyperlink(null, null);
            SetMessage(L10n.L.T("Link removed; the words stay."));
            View.Focus();
            return;
        }
        if (!ed.SetHyperlink(result.Url, result.Text))
            SetMessage(L10n.L.T("Nothing to link."));
        View.Focus();
    }

    private async Task PropertiesAsync()
    {
        var doc = View.Editor.Document;
        if (!await PropertiesDialog.Show(this, doc.Info, doc))
        {
            View.Focus();
            return;
        }
        // Properties may change the language, so the spell checker is refreshed along with the
        // title and layout.
        doc.TouchFormat();
        View.Editor.IsDirty = true;
        RefreshSpellChecker();
        UpdateTitle();
        View.Relayout();
        View.Focus();
    }

    private async Task ColumnsAsync()
    {
        var doc = View.Editor.Document;
        // The section comes from the caret's body paragraph. The dialog is told whether the
        // document has a single section.
        SectionProperties section = doc.SectionFor(View.Editor.BodyParagraphIndex);
        var result = await ColumnsDialog.Show(this, section, doc.Sections().Count() == 1);
        if (result != null)
        {
            View.Editor.ApplySection(sec =>
            {
                sec.ColumnCount = result.Count;
                sec.ColumnSpace = result.SpacePt;
                sec.ColumnSeparator = result.LineBetween;
                // Old widths are cleared first, so a null `Widths` leaves the list empty rather
                // than keeping stale values. `result.All` is passed on to decide which sections
                // change.
                sec.ColumnWidths.Clear();
                var widths = result.Widths;
                if (widths != null) sec.ColumnWidths.AddRange(widths);
            }, result.All);
            View.Relayout();
        }
        View.Focus();
    }

    private async Task BordersAsync()
    {
        if (await BordersDialog.Show(this, View.Editor))
            View.Relayout();
        View.Focus();
    }

    private async Task FootnotesAsync()
    {
        var doc = View.Editor.Document;
        var result = await FootnotesDialog.Show(this, doc.FootnoteNumberFormat, doc.FootnoteStart, doc.EndnoteNumberFormat, doc.EndnoteStart, doc.EndnotesByChapter);
        // Only a non-null result is applied; all five settings are written together before one
        // relayout and redraw.
        if (result is { } chosen)
        {
            var (footFormat, footStart, endFormat, endStart, byChapter) = chosen;
            doc.FootnoteNumberFormat = footFormat;
            doc.FootnoteStart = footStart;
            doc.EndnoteNumberFormat = endFormat;
            doc.EndnoteStart = endStart;
            doc.EndnotesByChapter = byChapter;
            doc.TouchFormat();
            View.Editor.IsDirty = true;
            View.Relayout();
            View.InvalidateVisual();
            SetMessage(L10n.L.T("Footnotes and endnotes renumbered."));
        }
        View.Focus();
    }

    private async Task HyphenationAsync()
    {
        var doc = View.Editor.Document;
        // `dictionary` is null when no hyphenation dictionary matches the language, which selects
        // the first of the three messages.
        string dictionary = TorsaLio.Text.Hyphenator.NameFor(doc.Info.Language);
        var result = await HyphenationDialog.Show(this, doc.AutoHyphenation, doc.HyphenationZone, doc.ConsecutiveHyphenLimit, doc.HyphenateCaps, dictionary, doc.Info.Language);
        if (result is { } chosen)
        {
            var (auto, zone, limit, caps) = chosen;
            doc.AutoHyphenation = auto;
            doc.HyphenationZone = zone;
            doc.ConsecutiveHyphenLimit = limit;
            doc.HyphenateCaps = caps;
            doc.TouchFormat();
            View.Editor.IsDirty = true;
            View.Relayout();
            View.InvalidateVisual();
            SetMessage(auto
                ? dictionary == null
                    ? L10n.L.T("Hyphenation is on, but no dictionary is shipped for this document's language — set it in File ▸ Properties.")
                    : L10n.L.T("Hyphenating with the {0} dictionary.", dictionary)
                : L10n.L.T("Hyphenation is off."));
        }
        View.Focus();
    }
}
