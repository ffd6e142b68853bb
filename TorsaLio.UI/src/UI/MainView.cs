/*
 * Runs the app's one window as two pages: a home page for starting, reopening or recovering
 * documents, and an editing page with a toolbar above a DocumentView. Every way in (file picker,
 * recent bookmark, recovery copy, a file handed in from outside, or a new blank page) loads on a
 * background task, then loads the view, applies the typing preferences, resets the four origin
 * fields and switches to the editing page. Those fields (_file, _fileName, _autosavedTo,
 * _recoveredFrom) are shared by save, autosave and close; a successful save or a discard deletes
 * the recovery copies they name. A dispatcher timer writes recovery copies while the editor is
 * dirty. The clipboard carries plain text plus an in-process list of paragraphs.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorsaLio.Layout;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Spelling;
using TorsaLio.Publishing;
using TorsaLio.Text;

namespace TorsaLio.UI;

/// <summary>The one window: a toolbar, then a scrollable <see cref="DocumentView"/>.</summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// Looked up by name on every access, not cached; the XAML must hold a DocumentView named
    /// Surface.
    /// </summary>
    private DocumentView View => this.FindControl<DocumentView>("Surface")!;
    private TextBlock StatusText => this.FindControl<TextBlock>("Status")!;

    private readonly Preferences _prefs;
    /// <summary>
    /// The storage location that Save writes back to. It is null for new, recovered and handed-in
    /// documents, so their first Save opens the picker.
    /// </summary>
    private IStorageFile? _file;
    /// <summary>
    /// Shown in the status line and used as the base of the suggested save name. OpenLocalAsync
    /// sets it without setting _file.
    /// </summary>
    private string? _fileName;
    /// <summary>
    /// The recovery copy last written for the open document, so a later save or discard can delete
    /// it.
    /// </summary>
    private string? _autosavedTo;
    /// <summary>
    /// The recovery copy this document was opened from. It is kept until the document is saved or
    /// discarded.
    /// </summary>
    private string? _recoveredFrom;
    private readonly DispatcherTimer _autosave;
    /// <summary>
    /// Assigned in BuildToolbar, and assigned again each time the toolbar is rebuilt for a language
    /// change.
    /// </summary>
    private ToggleButton _bold = null!, _italic = null!, _underline = null!;
    /// <summary>
    /// Set once the first fit has been posted, so later resizes do not override the user's zoom.
    /// ShowEditing clears it.
    /// </summary>
    private bool _fitted;
    private static (string path, string name)? _pendingExternal;   // file handed in before the window existed

    /// <summary>
    /// Set by the constructor. It lets the static OpenExternal and ExternalOpenFailed reach the
    /// window.
    /// </summary>
    public static MainView? Current { get; private set; }

    public MainView() : this(Preferences.Load()) { }

    public MainView(Preferences prefs)
    {
        _prefs = prefs;
        // DisplayUnit is set through the type rather than an instance, before the controls are
        // created.
        DocumentView.DisplayUnit = prefs.EffectiveUnit;
        InitializeComponent();
        BuildToolbar();
        BuildHome();

        // If the spell checker cannot be created, the error is swallowed and editing goes on
        // without it.
        try
        {
            View.SpellChecker = new HunspellSpellChecker("en-US", null, "");
        }
        catch { }
        View.Zoom = prefs.Zoom;
        // An empty or unrecognised saved mode falls back to Continuous.
        View.Mode = Enum.TryParse(prefs.ViewMode, out ViewMode m) ? m : ViewMode.Continuous;
        View.CaretChanged += SyncToolbar;
        View.LayoutUpdated += UpdateStatus;
        View.Editor.DocumentChanged += UpdateStatus;
        // The view raises plain actions. The returned tasks are not awaited, so clipboard work
        // completes after the handler returns.
        View.CutRequested += () => CutAsync();
        View.CopyRequested += () => CopyAsync();
        View.PasteRequested += () => PasteAsync();

        // The first layout has to happen after the view has a width.
        var scroll = this.FindControl<ScrollViewer>("Scroll")!;
        scroll.SizeChanged += (_, _) =>
        {
            // Widths under 200 px count as not laid out yet. Fitting is posted so it runs after
            // the current layout pass.
            if (_fitted || scroll.Bounds.Width < 200)
                return;
            _fitted = true;
            Dispatcher.UIThread.Post(FitWidth);
        };

        // If the picker is cancelled or the save fails, IsDirty stays true and the window stays in
        // the editor.
        this.FindControl<Button>("UnsavedSave")!.Click += async (_, _) =>
        {
            HideUnsavedBar();
            await SaveAsync(false);
            if (!View.Editor.IsDirty)
                ShowHome();                       // only move on if the save got through
        };
        // Discarding also deletes both recovery copies: the one autosaved and the one the document
        // came from.
        this.FindControl<Button>("UnsavedDiscard")!.Click += (_, _) =>
        {
            HideUnsavedBar();
            View.Editor.IsDirty = false;          // they as much as said *discard*
            DropRecoveryCopies();
            ShowHome();
        };
        this.FindControl<Button>("UnsavedKeep")!.Click += (_, _) => { HideUnsavedBar(); View.Focus(); };
        this.FindControl<Button>("HomeOpen")!.Click += (_, _) => OpenAsync();

        // The constructor needs some interval even when autosave is off, so a setting of 0 or less
        // gives 2 minutes, but the timer is then never started. A setting of 5 gives 5 minutes,
        // and any positive value is at least 1.
        _autosave = new DispatcherTimer(
            TimeSpan.FromMinutes(Math.Max(1, _prefs.AutosaveMinutes <= 0 ? 2 : _prefs.AutosaveMinutes)),
            DispatcherPriority.Background,
            (_, _) => Autosave());
        if (_prefs.AutosaveMinutes > 0)
            _autosave.Start();

        // Current is set before the pending file is opened, so a file handed in from now on goes
        // through the Post path instead.
        Current = this;
        ShowHome();
        if (_pendingExternal is { } pending)
        {
            _pendingExternal = null;
            // The open task is not awaited; OpenLocalAsync reports its own failures.
            _ = OpenLocalAsync(pending.path, pending.name);
        }
    }

    // ===== the home page ====================================================

    private void BuildHome()
    {
        // Makes a large, touch-sized button that runs the given action on click.
        Button Big(string text, Action a)
        {
            var b = new Button { Content = text, MinHeight = 44, MinWidth = 120, Margin = new(0, 0, 8, 8) };
            b.Click += (_, _) => a();
            return b;
        }
        var choices = this.FindControl<WrapPanel>("NewChoices")!;
        // Sizes are in inches, and NewDocument converts them to points. The A4 values approximate
        // 210 × 297 mm.
        choices.Children.Add(Big(L.T("+  Blank (Letter)"), () => NewDocument(8.5, 11.0)));
        choices.Children.Add(Big(L.T("+  Blank (A4)"), () => NewDocument(8.27, 11.69)));
        // Only trims with exactly these three names get a button; if none match, only the two
        // blank sizes appear.
        foreach (var t in PublishingRules.Trims.Where(t => t.Name is "5 × 8" or "5.5 × 8.5" or "6 × 9"))
            choices.Children.Add(Big(L.T("+  Book {0}", t.Name), () => NewDocument(t.WidthIn, t.HeightIn)));
        this.FindControl<TextBlock>("BuildLine")!.Text =
            App.BuildLabel ?? L.T("TorsaLio {0} · Brarerex Evvetec Software", AboutInfo.Version);

        // Language: one visible button per translation — a picker that writes the word it shows.
        var langRow = this.FindControl<WrapPanel>("LanguageRow")!;
        // BuildHome runs again after each language change, so the row is cleared first to avoid
        // duplicates.
        langRow.Children.Clear();
        // The picker appears only when there is more than one translation to choose from.
        if (L.Available().Count > 1)
        {
            langRow.Children.Add(new TextBlock
            {
                Text = L.PickerCaption() + ":",
                Foreground = Brushes.Gray,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new(0, 0, 6, 8),
            });
            foreach (var (tag, label, _) in L.MenuEntries().Skip(1))   // "" is the system's own language, whatever that turns out to be
            {
                // Copied so each button's click handler captures its own tag.
                string t = tag;
                var b = new Button
                {
                    Content = label,
                    MinHeight = 36,
                    Margin = new(0, 0, 8, 8),
                    FontWeight = string.Equals(L.InForceTag, t, StringComparison.OrdinalIgnoreCase) ? FontWeight.Bold : FontWeight.Normal,
                };
                // The choice is saved first, then switched to, then the whole window is
                // relabelled.
                b.Click += (_, _) =>
                {
                    _prefs.Language = t;
                    _prefs.Save();
                    L.SetLanguage(t);
                    ApplyLanguage();
                };
                langRow.Children.Add(b);
            }
        }
    }

    /// <summary>Put every word on the window in the language now in force, and build the toolbar again so it shows too.</summary>
    private void ApplyLanguage()
    {
        // Any failure while relabelling is swallowed, so some captions may stay in the previous
        // language.
        try
        {
            this.FindControl<TextBlock>("NewHead")!.Text = L.T("New document");
            this.FindControl<TextBlock>("OpenHead")!.Text = L.T("Open");
            this.FindControl<TextBlock>("RecentHead")!.Text = L.T("Recent");
            this.FindControl<TextBlock>("RecoveryHead")!.Text = L.T("Unsaved work");
            this.FindControl<Button>("HomeOpen")!.Content = L.T("Open a document…");
            this.FindControl<Button>("UnsavedSave")!.Content = L.T("Save");
            this.FindControl<Button>("UnsavedDiscard")!.Content = L.T("Discard");
            this.FindControl<Button>("UnsavedKeep")!.Content = L.T("Keep editing");
            // BuildHome clears only the language row, so the new-document buttons must be cleared
            // here or they would be added twice.
            this.FindControl<WrapPanel>("NewChoices")!.Children.Clear();
            BuildHome();                                    // and the language buttons' own captions
            // Cleared for the same reason; BuildToolbar also creates new bold, italic and
            // underline toggles.
            this.FindControl<WrapPanel>("Toolbar")!.Children.Clear();
            BuildToolbar();
            RefreshRecent();
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the recent list from preferences on every call, then rebuilds the recovery list as
    /// well.
    /// </summary>
    private void RefreshRecent()
    {
        var list = this.FindControl<StackPanel>("RecentList")!;
        list.Children.Clear();
        // An empty list gets a gray hint instead of buttons; the loop below then adds nothing.
        if (_prefs.Recent.Count == 0)
            list.Children.Add(new TextBlock
            {
                Text = L.T("Nothing yet. Documents you open or save appear here."),
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
            });
        foreach (var entry in _prefs.Recent)
        {
            var e = entry;
            var b = new Button { Content = e.Name, MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                                 HorizontalContentAlignment = HorizontalAlignment.Left };
            b.Click += (_, _) => OpenRecentAsync(e);
            list.Children.Add(b);
        }
        RefreshRecovery();
    }

    /// <summary>
    /// Lists the recovery copies that are waiting; the heading and list are hidden when there are
    /// none.
    /// </summary>
    private void RefreshRecovery()
    {
        var head = this.FindControl<TextBlock>("RecoveryHead")!;
        var list = this.FindControl<StackPanel>("RecoveryList")!;
        list.Children.Clear();
        var copies = Recovery.Pending();
        head.IsVisible = list.IsVisible = copies.Count > 0;
        foreach (var file in copies)
        {
            var f = file;
            var b = new Button
            {
                Content = $"{Recovery.DisplayName(f)} — {f.LastWriteTime:d MMM HH:mm}",
                MinHeight = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // Each button captures its own copy's full path.
            b.Click += (_, _) => OpenRecoveryAsync(f.FullName);
            list.Children.Add(b);
        }
    }

    /// <summary>
    /// The lists are refreshed before the page is shown, so a copy just saved or discarded is no
    /// longer listed.
    /// </summary>
    private void ShowHome()
    {
        RefreshRecent();
        this.FindControl<DockPanel>("Editing")!.IsVisible = false;
        this.FindControl<DockPanel>("Home")!.IsVisible = true;
    }

    private void ShowEditing()
    {
        this.FindControl<DockPanel>("Home")!.IsVisible = false;
        this.FindControl<DockPanel>("Editing")!.IsVisible = true;
        _fitted = false;                    // fit again against the now-visible width
        // Posted so the fit measures the editing page after it has become visible.
        Dispatcher.UIThread.Post(() => { FitWidth(); View.Focus(); });
    }

    /// <summary>
    /// Converts inches to points at 72 per inch. Pages narrower than 7 in get 54 pt (0.75 in)
    /// margins, others 72 pt. For example, 6 × 9 becomes 432 × 648 pt with 54 pt margins, and
    /// Letter becomes 612 × 792 pt with 72 pt margins.
    /// </summary>
    private void NewDocument(double widthIn, double heightIn)
    {
        var doc = Document.CreateEmpty();
        doc.FinalSection.PageWidth = widthIn * 72;
        doc.FinalSection.PageHeight = heightIn * 72;
        double margin = widthIn < 7 ? 54 : 72;
        doc.FinalSection.MarginLeft = doc.FinalSection.MarginRight =
            doc.FinalSection.MarginTop = doc.FinalSection.MarginBottom = margin;
        View.LoadDocument(doc);
        ApplyEditorPreferences();
        // With every origin cleared, the first Save asks where to write and autosave names the
        // copy from the document alone.
        _file = null;
        _fileName = null;
        _autosavedTo = null;
        _recoveredFrom = null;
        ShowEditing();
        UpdateStatus();
    }

    private void HideUnsavedBar() => this.FindControl<Border>("UnsavedBar")!.IsVisible = false;

    /// <summary>Close straight away when nothing is unsaved; otherwise ask first.</summary>
    private void CloseDocument()
    {
        // A clean document closes at once; a dirty one shows the bar with Save, Discard and Keep
        // editing.
        if (!View.Editor.IsDirty)
            ShowHome();
        else
            this.FindControl<Border>("UnsavedBar")!.IsVisible = true;
    }

    /// <summary>Write the open document somewhere harmless, without asking and without touching the real file.</summary>
    private void Autosave()
    {
        // Does nothing on the home page or when there are no unsaved changes. Any error is
        // swallowed so a timer tick never throws.
        try
        {
            if (!this.FindControl<DockPanel>("Editing")!.IsVisible || !View.Editor.IsDirty)
                return;
            Directory.CreateDirectory(Recovery.Folder);
            var doc = View.Editor.Document;
            // The copy is named from the file name, else from the recovery copy's display name,
            // else from the document alone.
            string? name = _fileName ?? (_recoveredFrom is { } r ? Recovery.DisplayName(new FileInfo(r)) : null);
            string path = Recovery.PathFor(doc, name);
            // If the copy was not written, _autosavedTo keeps pointing at the previous copy.
            if (!RecoveryNames.WriteCopy(path, p => DocxWriter.Write(doc, p)))
                return;
            _autosavedTo = path;
        }
        catch { }
    }

    /// <summary>For the app moving to the background, so nothing is lost to that either.</summary>
    public void AutosaveNow() => Autosave();

    private void DropRecoveryCopies()
    {
        // Deletes both possible copies, then forgets them so they are not cleared twice.
        Recovery.Clear(_autosavedTo);
        Recovery.Clear(_recoveredFrom);
        _autosavedTo = null;
        _recoveredFrom = null;
    }

    /// <summary>Open a recovery copy as unsaved work; the copy is kept until the document is saved.</summary>
    private async Task OpenRecoveryAsync(string path)
    {
        try
        {
            // Loading runs on the thread pool; the code after the await continues on the UI thread
            // that started it.
            var doc = await Task.Run(() => FileFormats.Load(path));
            doc.FilePath = null;              // it will be saved somewhere of their choosing
            View.LoadDocument(doc);
            ApplyEditorPreferences();
            _file = null;
            _fileName = null;
            _autosavedTo = null;
            // The recovery path is kept, and the document is marked dirty, so closing asks first
            // and saving deletes the copy.
            _recoveredFrom = path;
            View.Editor.IsDirty = true;
            ShowEditing();
            UpdateStatus();
            // Written after UpdateStatus so this notice replaces the usual status line.
            StatusText.Text = L.T("Recovered unsaved work. Save it somewhere; the copy is kept until you do.");
        }
        catch (Exception ex) { Note(L.T("Could not open the recovery copy: ") + ex.Message); }
    }

    /// <summary>A file handed to the app from outside; if the window does not exist yet, it is opened once it does.</summary>
    public static void OpenExternal(string localPath, string displayName)
    {
        // Post is used because the caller may not be on the UI thread.
        var main = Current;
        if (main is not null)
            Dispatcher.UIThread.Post(() => main.OpenLocalAsync(localPath, displayName));
        else
            _pendingExternal = (localPath, displayName);   // a cold start racing its own window
    }

    public static void ExternalOpenFailed(string message)
    {
        // With no window yet, the message is dropped.
        var main = Current;
        if (main is not null)
            Dispatcher.UIThread.Post(() => main.Note(L.T("Could not open the file handed in: ") + message));
    }

    /// <summary>Open a local copy of a file handed in from outside, under the name it was given.</summary>
    private async Task OpenLocalAsync(string path, string name)
    {
        try
        {
            Autosave();                      // keep whatever was open before it disappears
            // On failure the home page is shown, since the earlier document may already have been
            // put away as a recovery copy.
            var doc = await Task.Run(() => FileFormats.Load(path));
            View.LoadDocument(doc);
            ApplyEditorPreferences();
            _file = null;
            // Keeps the name it was handed in with, but not a save target, so Save will ask where
            // to write.
            _fileName = name;
            _autosavedTo = null;
            _recoveredFrom = null;
            ShowEditing();
            UpdateStatus();
        }
        catch (Exception ex) { Note(L.T("Open failed: ") + ex.Message); ShowHome(); }
    }

    private void BuildToolbar()
    {
        // Makes a toolbar button with a tooltip that runs the given action on click.
        Button Btn(string text, Action a, string tip)
        {
            var b = new Button { Content = text };
            b.Click += (_, _) => a();
            ToolTip.SetTip(b, tip);
            return b;
        }
        // Every menu action hands focus back to the document view afterwards.
        MenuItem Item(string header, Action a)
        {
            var mi = new SwMenuItem { Header = header };
            mi.Click += (_, _) => { a(); View.Focus(); };
            return mi;
        }
        // Shows a hint when the editor reports that there was nothing to change.
        void ChangeCaseNow(Editor.CaseChange how)
        {
            if (!View.Editor.ChangeCase(how))
                SetMessage(L.T("Put the cursor in a word, or select the words to change."));
        }

        // Declared first so the click handler below can refer to the checkbox it is attached to.
        SwMenuItem? smart = null;

        Toolbar.Children.Add(Btn("✕", CloseDocument, L.T("Close this document")));
        Toolbar.Children.Add(Btn(L.T("Open"), () => OpenAsync(), L.T("Open a document")));
        Toolbar.Children.Add(Btn(L.T("Save"), () => SaveAsync(false), L.T("Save")));
        Toolbar.Children.Add(Btn(L.T("Save As"), () => SaveAsync(true), L.T("Save as…")));
        // Print appears only when the platform has supplied a print callback.
        if (App.PrintPdf != null)
        {
            Toolbar.Children.Add(Btn(L.T("Print"), () => PrintAsync(), L.T("Print through the phone's print sheet")));
        }
        Toolbar.Children.Add(Btn("↶", () => { View.Editor.Undo(); View.Focus(); }, L.T("Undo")));
        Toolbar.Children.Add(Btn("↷", () => { View.Editor.Redo(); View.Focus(); }, L.T("Redo")));
        // Clicking a toggle changes the formatting; SyncToolbar later sets IsChecked from the
        // caret's real format.
        _bold = Toggle("B", () => { View.Editor.ToggleBold(); View.Focus(); }, L.T("Bold"), bold: true);
        _italic = Toggle("I", () => { View.Editor.ToggleItalic(); View.Focus(); }, L.T("Italic"), italic: true);
        _underline = Toggle("U", () => { View.Editor.ToggleUnderline(); View.Focus(); }, L.T("Underline"), underline: true);
        Toolbar.Children.Add(_bold);
        Toolbar.Children.Add(_italic);
        Toolbar.Children.Add(_underline);
        Toolbar.Children.Add(Btn("1", () => SetMode(ViewMode.Single), L.T("Single page")));
        Toolbar.Children.Add(Btn("↕", () => SetMode(ViewMode.Continuous), L.T("Continuous pages")));
        Toolbar.Children.Add(Btn("▦", () => SetMode(ViewMode.Grid), L.T("All pages")));
        // Zoom steps by a factor of 1.1; zoom out divides, so in then out returns to the starting
        // zoom unless the view clamped it.
        Toolbar.Children.Add(Btn("−", () => SetZoom(View.Zoom / 1.1), L.T("Zoom out")));
        Toolbar.Children.Add(Btn("+", () => SetZoom(View.Zoom * 1.1), L.T("Zoom in")));
        Toolbar.Children.Add(Btn(L.C("button", "Fit"), FitWidth, L.T("Fit the page to the screen width")));

        // Everything else goes behind one button: symbols, change case, formatting, settings.
        var more = new Button { Content = "…" };
        ToolTip.SetTip(more, L.T("More: symbols, change case, clear formatting, settings"));
        var flyout = new MenuFlyout();

        var symbols = new SwMenuItem { Header = L.T("Insert symbol") };
        // The quote characters offered follow the language of the document open when the toolbar
        // is built.
        var cq = TorsaLio.Text.QuotePair.For(View.Editor.Document.Info.Language);   // the quote pairs of the document's own language
        foreach (var (name, text) in new[]
        {
            (L.T("—  em dash"), "—"), (L.T("–  en dash"), "–"), (L.T("…  ellipsis"), "…"),
            (L.T("“ ”  quotes"), cq.OpenDouble + cq.CloseDouble),
            (L.T("‘ ’  quotes"), cq.OpenSingle + cq.CloseSingle),
            (L.T("©  copyright"), "©"), (L.T("§  section"), "§"), (L.T("•  bullet"), "•"),
            (L.T("non-breaking space"), "\u00A0"),
        })
        {
            // Copied so each menu item inserts its own text.
            string t = text;
            symbols.Items.Add(Item(name, () =>
            {
                View.Editor.InsertText(t);
                // A pair is two characters; put the cursor between them so the quote to type next is the right one.
                if (t.Length == 2)
                {
                    // For a pair the caret is moved back one. Inserting “” at offset 10 leaves the
                    // caret at 12, and this puts it at 11, between the marks.
                    var c = View.Editor.Selection.Active;
                    View.Editor.SetCaret(new DocPosition(c.Paragraph, c.Offset - 1));
                }
            }));
        }
        flyout.Items.Add(symbols);

        var cases = new SwMenuItem { Header = L.T("Change case") };
        cases.Items.Add(Item(L.T("UPPERCASE"), () => ChangeCaseNow(Editor.CaseChange.Upper)));
        cases.Items.Add(Item(L.T("lowercase"), () => ChangeCaseNow(Editor.CaseChange.Lower)));
        cases.Items.Add(Item(L.T("Sentence case"), () => ChangeCaseNow(Editor.CaseChange.Sentence)));
        cases.Items.Add(Item(L.T("Title Case"), () => ChangeCaseNow(Editor.CaseChange.Title)));
        cases.Items.Add(Item(L.T("tOGGLE cASE"), () => ChangeCaseNow(Editor.CaseChange.Toggle)));
        flyout.Items.Add(cases);

        flyout.Items.Add(Item(L.T("Clear formatting"), () => View.Editor.ClearCharacterFormatting()));
        flyout.Items.Add(Item(L.T("Copy formatting"), () =>
        {
            // The sample is kept in _sample for Paste formatting; it stays until it is copied
            // again.
            _sample = View.Editor.SampleFormatting();
            SetMessage(L.T("Formatting copied — select text, then Paste formatting."));
        }));
        flyout.Items.Add(Item(L.T("Paste formatting"), () =>
        {
            if (_sample is null) { SetMessage(L.T("Copy formatting first.")); return; }
            // Relayout is called after painting so the new formatting is measured.
            View.Editor.PaintFormatting(_sample);
            View.Relayout();
        }));
        flyout.Items.Add(Item(L.T("Paste text only"), () => PasteTextOnlyAsync()));
        flyout.Items.Add(Item(L.T("Insert footnote"), () =>
        {
            // A null note means the caret is not in body text.
            var note = View.Editor.InsertFootnote();
            if (note is null) { SetMessage(L.T("A footnote goes in the body text.")); return; }
            View.EnterNote(note);
            SetMessage(L.T("Type the footnote; tap in the body when done."));
        }));

        var set = new SwMenuItem { Header = L.T("Settings") };
        set.Items.Add(smart = new SwMenuItem { Header = L.T("Curly quotes, em dashes and ellipses as you type (“ ”  —  …)"),
                                               ToggleType = MenuItemToggleType.CheckBox, IsChecked = _prefs.AutoCorrect });
        smart.Click += (_, _) =>
        {
            // The checkbox is set from the preference rather than left to toggle itself, so the
            // two cannot drift apart.
            _prefs.AutoCorrect = !_prefs.AutoCorrect;
            smart.IsChecked = _prefs.AutoCorrect;
            _prefs.Save();
            ApplyEditorPreferences();
            View.Focus();
        };

        var autosave = new SwMenuItem { Header = L.T("Recovery copy every") };
        // The options are in minutes; 0 means never. The radio group keeps a single option
        // checked.
        foreach (int mins in new[] { 1, 2, 5, 10, 0 })
        {
            int m = mins;
            var mi = new SwMenuItem
            {
                Header = m == 0 ? L.T("Never") : L.Tn(m, "{0} minute", "{0} minutes", m),
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "phone-autosave",
                IsChecked = _prefs.AutosaveMinutes == m,
            };
            mi.Click += (_, _) =>
            {
                // Stored, saved and applied to the running timer at once.
                _prefs.AutosaveMinutes = m;
                mi.IsChecked = true;
                _prefs.Save();
                SetAutosaveInterval(m);
                View.Focus();
            };
            autosave.Items.Add(mi);
        }
        set.Items.Add(autosave);

        flyout.Items.Add(set);
        more.Flyout = flyout;
        Toolbar.Children.Add(more);
    }

    /// <summary>
    /// The timer is always stopped first; 0 or less leaves it stopped. The 1-minute floor protects
    /// the interval from smaller values.
    /// </summary>
    private void SetAutosaveInterval(int mins)
    {
        _autosave.Stop();
        if (mins <= 0)
            return;
        _autosave.Interval = TimeSpan.FromMinutes(Math.Max(1, mins));
        _autosave.Start();
    }

    /// <summary>The typographic corrections against the setting: one place for opening, for switching it on, and for switching it off.</summary>
    private void ApplyEditorPreferences() => View.Editor.SmartTyping = _prefs.AutoCorrect;

    /// <summary>
    /// The chosen mode is saved by name, which is what the constructor parses back.
    /// </summary>
    private void SetMode(ViewMode m)
    {
        View.Mode = m;
        _prefs.ViewMode = m.ToString();
        _prefs.Save();
        View.Focus();
    }

    private void SetZoom(double z)
    {
        View.Zoom = z;
        _prefs.Zoom = View.Zoom;            // what it settled on, not what was asked: a zoom remembered as out of range would only be put right again
        _prefs.Save();
    }

    /// <summary>Fill the screen width with the page: but only against a page that is actually on screen, which it is not right after loading and not always in Grid.</summary>
    private void FitWidth()
    {
        var scroll = this.FindControl<ScrollViewer>("Scroll")!;
        var page = View.Layout.Pages.FirstOrDefault();
        if (page is null || scroll.Bounds.Width < 200)
            return;                               // not laid out yet
        SetZoom(Math.Clamp((scroll.Bounds.Width - 48) / (page.Width * 96.0 / 72.0), 0.25, 4.0));
    }

    /// <summary>
    /// Errors are swallowed, so a failed lookup leaves the toggles as they were.
    /// </summary>
    private void SyncToolbar()
    {
        try
        {
            var fmt = View.Editor.EffectiveRunFormat();
            _bold.IsChecked = fmt.Bold;
            _italic.IsChecked = fmt.Italic;
            _underline.IsChecked = fmt.Underline;
        }
        catch { }
    }

    /// <summary>
    /// CaretPage is zero-based, hence +1. A dirty document gets " •" after its name, and the zoom
    /// is shown as a whole percentage, for example 0.49 as 49%.
    /// </summary>
    private void UpdateStatus()
    {
        var layout = View.Layout;
        StatusText.Text = L.T("{0}{1}   page {2} of {3}   {4:N0} words   {5}%",
            _fileName ?? L.T("Untitled"),
            View.Editor.IsDirty ? " •" : "",
            View.CaretPage + 1,
            layout.PageCount,
            View.Editor.Document.WordCount(),
            Math.Round(View.Zoom * 100));
    }

    private async Task PrintAsync()
    {
        if (App.PrintPdf is not { } print)   // phone only; desktop would just not define this
            return;
        try
        {
            // The print driver's own pagination: exactly what Save as PDF writes, at 100%.
            var layout = View.Layout;
            // Pages are laid out again for rendering rather than using the on-screen layout as it
            // stands.
            layout = Paginator.LayoutForRender((ILineFormatter)View.Formatter, View.Editor.Document, layout);
            string dir = Path.Combine(Path.GetTempPath(), "TorsaLio", "print");
            Directory.CreateDirectory(dir);
            string name = Path.GetFileNameWithoutExtension(_fileName ?? L.T("Untitled"));
            // The file name carries the time to the minute; the print folder is created first if
            // missing.
            string path = Path.Combine(dir, $"{name}_PRINT_{DateTime.Now:yyyy-MM-dd_HHmm}.pdf");
            var report = await Task.Run(() => PdfWriter.Write(layout, path,
                PdfExportOptions.For(PdfPreset.Print)));
            // The platform callback is handed the PDF path and the bare document name.
            await print(path, name);
            StatusText.Text = L.T("Sent {0} pages to the print sheet", report.Pages);
        }
        catch (Exception ex)
        {
            StatusText.Text = L.T("Print failed: ") + ex.Message;
        }
    }


    /// <summary>What the system's file picker is to offer: the formats this app can open, then everything else.</summary>
    private static FilePickerFileType[] OpenTypes => new[]
    {
        new FilePickerFileType(L.T("Documents")) { Patterns = new[] { "*.docx", "*.doc", "*.odt", "*.rtf", "*.txt", "*.md", "*.markdown", "*.html", "*.htm", "*.pdf" },
                      MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/msword", "application/vnd.oasis.opendocument.text", "application/rtf", "text/rtf", "text/plain", "text/markdown", "text/html", "application/pdf" } },
        new FilePickerFileType(L.T("All files")) { Patterns = new[] { "*" }, MimeTypes = new[] { "*/*" } },
    };

    /// <summary>
    /// Cancelling the picker returns without changes; only the first chosen file is opened.
    /// </summary>
    private async Task OpenAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
            return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Open"),
            AllowMultiple = false,
            FileTypeFilter = OpenTypes,
        });
        if (files.Count == 0)
            return;
        await OpenFileAsync(files[0]);
    }

    private async Task OpenRecentAsync(Preferences.RecentEntry entry)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
            return;
        try
        {
            // A bookmark that no longer resolves returns null. The entry is then removed and
            // saved, so it is not offered again.
            var file = await top.StorageProvider.OpenFileBookmarkAsync(entry.Bookmark);
            if (file is null)
            {
                Note(L.T("{0} is no longer available; open it again from Open.", entry.Name));
                _prefs.Recent.Remove(entry);
                _prefs.Save();
                RefreshRecent();
                return;
            }
            await OpenFileAsync(file);
        }
        catch (Exception ex) { Note(L.T("Could not reopen: ") + ex.Message); }
    }

    /// <summary>
    /// The current document is autosaved first; any failure after that leaves the earlier document
    /// in place and reports on both pages.
    /// </summary>
    private async Task OpenFileAsync(IStorageFile file)
    {
        try
        {
            Autosave();                      // put away whatever was open before it disappears
            var localPath = file.TryGetLocalPath();
            // On the phone there is no local path; copy to a temp file the import engines can seek.
            if (localPath is null)
                localPath = await CopyToTempAsync(file);
            var path = localPath;
            // The local path is copied into its own variable for the background lambda.
            var doc = await Task.Run(() => FileFormats.Load(path));
            View.LoadDocument(doc);
            ApplyEditorPreferences();
            _file = file;
            _fileName = file.Name;
            _autosavedTo = null;
            _recoveredFrom = null;
            // The file is remembered before the page switches, so the recent list includes it when
            // the home page is next built.
            await RememberAsync(file);
            ShowEditing();
            UpdateStatus();
        }
        catch (Exception ex) { Note(L.T("Open failed: ") + ex.Message); }
    }

    /// <summary>
    /// Bookmark failures are swallowed, and an empty bookmark is not stored, so opening never fails
    /// for want of a recent entry.
    /// </summary>
    private async Task RememberAsync(IStorageFile file)
    {
        try
        {
            string? bookmark = await file.SaveBookmarkAsync();
            if (!string.IsNullOrEmpty(bookmark))
            {
                _prefs.AddRecentBookmark(file.Name, bookmark);
                _prefs.Save();
            }
        }
        catch { }
    }

    /// <summary>A message that belongs to the not-yet-open document: shown on the home page too, which is where Open still puts the window while its own error runs.</summary>
    private void Note(string text)
    {
        // Written to both status lines, because a failed open can leave the home page showing.
        StatusText.Text = text;
        this.FindControl<TextBlock>("HomeStatus")!.Text = text;
    }

    /// <summary>
    /// Prompts when asked to Save As or when there is no target yet, then writes the document and
    /// resets the dirty state.
    /// </summary>
    private async Task SaveAsync(bool saveAs)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
            return;
        IStorageFile? file = _file;
        if (saveAs || file is null)
        {
            string baseName = Path.GetFileNameWithoutExtension(_fileName ?? L.T("Untitled"));
            // Strips repeated extensions, for example "report.docx.docx": the line above gives
            // "report.docx", and this loop gives "report".
            while (baseName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ||
                   baseName.EndsWith(".odt", StringComparison.OrdinalIgnoreCase))
                baseName = Path.GetFileNameWithoutExtension(baseName);
            file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L.T("Save"),
                DefaultExtension = "docx",
                SuggestedFileName = baseName,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(L.T("Word document")) { Patterns = new[] { "*.docx" } },
                    new FilePickerFileType(L.T("OpenDocument Text")) { Patterns = new[] { "*.odt" } },
                },
            });
            // A cancelled picker ends the save, leaving the document dirty.
            if (file is null)
                return;
        }
        try
        {
            var doc = View.Editor.Document;
            var formatter = View.Formatter;
            var localPath = file.TryGetLocalPath();
            if (localPath is not null)
            {
                await Task.Run(() => TorsaLio.Io.FileFormats.Save(doc, localPath,
                    (ILineFormatter)formatter));
            }
            else
            {
                // No local path (Android SAF): save to a temp file, then stream it into the chosen document.
                var tmp = Path.Combine(Path.GetTempPath(), "torsalio_" + Guid.NewGuid().ToString("N") + Path.GetExtension(file.Name));
                await Task.Run(() => TorsaLio.Io.FileFormats.Save(doc, tmp, (ILineFormatter)formatter));
                await using (var dst = await file.OpenWriteAsync())
                await using (var src = File.OpenRead(tmp))
                {
                    await src.CopyToAsync(dst);
                }
                // If the temp file cannot be deleted, that is ignored; the save itself has already
                // succeeded.
                try { File.Delete(tmp); } catch { }
            }
            // Only after a successful write: the document becomes clean, its target is updated and
            // its recovery copies are dropped.
            View.Editor.IsDirty = false;
            _file = file;
            _fileName = file.Name;
            DropRecoveryCopies();
            await RememberAsync(file);
            UpdateStatus();
        }
        catch (Exception ex)
        {
            // A document opened on Android usually sits in a read-only provider (the shared
            // "Files"/Downloads tree); re-saving needs a second prompt for a place we can write.
            if (!saveAs && _file is not null &&
                (ex is UnauthorizedAccessException ||
                 ex.Message.Contains("Permission", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("denied", StringComparison.OrdinalIgnoreCase)))
            {
                // Runs only for a plain Save to an existing target. The retry passes saveAs: true,
                // so it cannot come back here and recurse again.
                StatusText.Text = L.T("This file is read-only here; choose where to save the copy.");
                _file = null;
                await SaveAsync(saveAs: true);
                return;
            }
            StatusText.Text = L.T("Save failed: ") + ex.Message;
        }
    }

    /// <summary>Copy a file that has no local path into private storage so the import engines can seek it.</summary>
    private static async Task<string> CopyToTempAsync(IStorageFile file)
    {
        // Keeps the source extension. The temp file is not deleted here.
        var tmp = Path.Combine(Path.GetTempPath(), "torsalio_" + Guid.NewGuid().ToString("N") + Path.GetExtension(file.Name));
        await using var src = await file.OpenReadAsync();
        await using var dst = File.Create(tmp);
        await src.CopyToAsync(dst);
        return tmp;
    }

    // ===== clipboard ========================================================

    /// <summary>Own-format paragraphs live alongside the text.</summary>
    private static readonly DataFormat<List<Paragraph>> OwnFormat = DataFormat.CreateInProcessFormat<List<Paragraph>>("TorsaLio.Paragraphs");

    /// <summary>
    /// The paragraphs are taken before the text; for a cut this order matters, as Cut removes the
    /// selection.
    /// </summary>
    private async Task CopyAsync() => await PutAsync(View.Editor.CopyParagraphs(), View.Editor.Copy());

    private async Task CutAsync()
    {
        var paras = View.Editor.CopyParagraphs();
        await PutAsync(paras, View.Editor.Cut());
    }

    private async Task PutAsync(List<Paragraph> paras, string text)
    {
        var cb = TopLevel.GetTopLevel(this)?.Clipboard;
        // Nothing is placed on the clipboard when there is no text, so an empty selection leaves
        // the clipboard as it was.
        if (cb is null || text.Length == 0)
            return;
        try
        {
            var item = DataTransferItem.CreateText(text);
            item.Set(OwnFormat, paras);
            var transfer = new DataTransfer();
            transfer.Add(item);
            await cb.SetDataAsync(transfer);
        }
        catch { await cb.SetTextAsync(text); }
    }

    private async Task PasteAsync()
    {
        var cb = TopLevel.GetTopLevel(this)?.Clipboard;
        if (cb is null)
            return;
        try
        {
            // The app's own paragraphs come first. Each is cloned so that pasting twice does not
            // insert the same instances.
            var paras = await cb.TryGetValueAsync(OwnFormat);
            if (paras is not null && paras.Count > 0)
            {
                View.Editor.PasteParagraphs(paras.Select(p => p.Clone()).ToList());
                return;
            }
        }
        catch { }
        // Falls back to plain text when there are no own-format paragraphs or reading them failed.
        string? text = await cb.TryGetTextAsync();
        if (!string.IsNullOrEmpty(text))
            View.Editor.Paste(text);
    }

    /// <summary>
    /// Shared by Copy formatting, which fills it, and Paste formatting, which needs it; null until
    /// the first copy.
    /// </summary>
    private Editor.FormatSample? _sample;

    /// <summary>
    /// Reads plain text only, ignoring any own-format paragraphs, and says so when the clipboard
    /// holds none.
    /// </summary>
    private async Task PasteTextOnlyAsync()
    {
        var cb = TopLevel.GetTopLevel(this)?.Clipboard;
        if (cb is null)
            return;
        string? text = await cb.TryGetTextAsync();
        if (!string.IsNullOrEmpty(text))
            View.Editor.Paste(text);
        else
            SetMessage(L.T("The clipboard holds no text."));
    }

    private void SetMessage(string text) => StatusText.Text = text;


    /// <summary>A toolbar button that stays depressed while its formatting is applied.</summary>
    internal static ToggleButton Toggle(string text, Action a, string tip,
        bool bold = false, bool italic = false, bool underline = false)
    {
        // The caption previews its own effect in bold, italic or underline; the click runs the
        // given action.
        var b = new ToggleButton
        {
            Content = new TextBlock
            {
                Text = text,
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
                TextDecorations = underline ? TextDecorations.Underline : null,
            },
        };
        b.Click += (_, _) => a();
        ToolTip.SetTip(b, tip);
        return b;
    }
}
