using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Licensing;
using TorsaLio.Model;
using TorsaLio.Speech;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    private readonly Preferences _prefs;
    private bool _syncing;
    private ComboBox _styleBox = null!, _fontBox = null!, _sizeBox = null!;
    private ToggleButton _bold = null!, _italic = null!, _underline = null!, _strike = null!, _super = null!, _sub = null!;
    private ToggleButton _alLeft = null!, _alCenter = null!, _alRight = null!, _alJustify = null!;
    private ToggleButton _vSingle = null!, _vCont = null!, _vGrid = null!, _vSpread = null!;
    private PrintPreviewWindow? _previewWindow;
    private MenuItem? _recentMenu;
    private MenuItem? _darkItem;
    private MenuItem? _spellItem;
    private MenuItem? _punctItem;
    private MenuItem? _splashItem;
    private MenuItem? _pastePreviewItem;
    private MenuItem? _startItem;
    private MenuItem? _labelsItem;
    private Button? _colorBtn;
    private readonly DispatcherTimer _autosave;
    private readonly AutosaveRecord? _autosavedTo = new();   // the recovery copy this session keeps writing to
    private string? _copyOf;
    private string? _recoveredFrom;  // the work this recovered copy came from
    private string? _sharedWith;    // which Brarerex program this file was last traded with
    private readonly List<KeyBinding> _alsoBindings = new();   // the same commands under any other spelling
    private MenuItem? _styleMenu;
    private List<StyleEntry>? _styleMenuShows;

    private const double PictureHeight = 17;

    private bool _toolbarFitHooked;
    private int _toolbarBuilds;   // counts every toolbar build, for the tests that watch a resize

    // What the last fit of the toolbar found.
    private int _fitBuild;
    private int _fitCount;
    private double _fitRoom;
    private bool _fitLabels;
    private Button? _nameBtn;
    private TextBlock? _colorGlyph;
    private TextBlock? _hlChip;
    private Rgb _lastHighlight;
    private TextBlock? _nameCap;
    private StackPanel? _zoomGroup;
    private TextBlock? _listGlyph, _alignGlyph, _viewText;

    private (Alignment, string, MenuItem)[] _alignItems = null!;
    private (ViewMode, string, MenuItem)[] _viewItems = null!;

    // _syncingZoom keeps the slider's own event from feeding back into a
    // zoom change it just applied.
    private Slider? _zoomSlider;
    private TextBox? _zoomBox;
    private bool _syncingZoom;

    // The mini bar shown by a selection.
    private ComboBox? _mFont, _mSize;
    private ToggleButton? _mBold, _mItalic, _mUnderline;
    private TextBlock? _mColorGlyph, _mHlChip;
    private Button? _mColorBtn, _mHighlightBtn;
    private DispatcherTimer? _miniTimer;
    private ContextMenu? _miniMenu;
    private bool _miniBarHooked;
    private Avalonia.Point _miniAt;

    // The colours set lately, held apart from any one document, so opening
    // another file does not spill its colours into this one's menu.
    private readonly List<Rgb> _recentColors = new();
    private MenuItem? _themeMenu;
    private MarkEntryDialog? _markEntryDialog;
    private FindReplaceDialog? _findDialog;
    internal Action<string>? AnotherWindowForTest;
    private GoToDialog? _goToDialog;
    private MenuItem? _marksItem;
    private MenuItem? _navItem;
    private MenuItem? _rulerItem;
    private MenuItem? _trackItem;
    private MenuItem? _commentsItem;
    private MenuItem? _bookmarksItem;
    private MenuItem[]? _fieldShadingItems;
    private StackPanel? _reviewGroup;        // collapses on a narrow screen
    private bool _syncingComments;
    private ToggleButton? _painterBtn;
    private ToggleButton? _marksBtn;
    private DispatcherTimer? _navTimer;
    private bool _painterArmed;
    private bool _painterSticky;
    private bool _syncingNav;
    private bool _focus;
    private Editor.FormatSample _sample;
    private WindowState _stateBefore;
    private bool _dictationNoticeUp;
    private bool _paneAuto;
    private MenuItem? _unitsMenu;
    private ContextMenu? _openContext;
    internal MenuItem? _trialExportItem;
    private Separator? _trialExportSep;
    private string? _pdfPath;
    private bool _pdfShown;
    private MenuItem? _pdfSwitchItem;
    private string? _lockedPath;   // the document this window holds a lock on
    private MenuItem? _writerItem;
    internal const int AutoSaveDelaySeconds = 5;
    private readonly DispatcherTimer _autoFileTimer;
    private bool _autoSaveBusy;
    private long _editCount;        // numbers every edit, so a save knows whether one came while it worked
    private string? _autoBackupDone;   // the file a rotation already copied, so it is not copied again
    private string? _autoSaveFailedFor;   // the last file auto-save failed on, named once not each time
    private ToggleButton? _autoSaveToggle;
    private MenuItem? _autoSaveItem;
    private bool _recoveryBusy;
    private long _recoveryGen;
    private TextBox? _navSearch; private DispatcherTimer? _navSearchTimer; // the navigator's search box and its typing delay
    private int _navResultAt; // the search hit the navigator is showing

    // What the last paste put, and in which document.
    private (int step, DocPosition pos)? _lastPaste;
    private bool _ctrlAlone = false;

    internal static bool AuditWithoutInProcessClip;

    private MenuItem[]? _otherProgramItems;

    // Read-only viewing, and the shortcuts it holds back while it is on.
    private bool _readMode;
    private MenuItem? _readModeItem;
    private List<KeyGesture>? _readModeKeys;
    private readonly List<(MenuItem Item, KeyGesture Keep)> _heldMenuKeys = new();
    private readonly List<KeyBinding> _heldBindings = new();

    internal static Func<Uri, Task<bool>>? LaunchForAudit;

    private const int MailtoRoom = 1800;

    // Read aloud.
    private string? _readBarSays;
    private int _readBarSaid;

    private ISpeaker? _speaker;
    private List<ReadingPlan.Item>? _readItems;
    private int _readIndex;
    private int _readGeneration;
    private bool _reading;
    private Border? _readBar;
    private Button? _readPlay;
    private TextBlock? _readSpeedLabel;
    private ComboBox? _readVoices;
    private bool _voiceFollowsWords;
    private bool _fillingVoices;

    private static string DocumentsFolder => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()
        ? ""
        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    // Where saving a Copy of a file begins.
    private string StartFolderPath(string copyOf)
        => Io.CopyNames.StartFolder(Recovery.Folder, copyOf, _prefs.LastDirectory, DocumentsFolder);

    private string CopySaveAsName(string copyOf)
        => Io.CopyNames.SaveAsName(Recovery.Folder, copyOf, StartFolderPath(copyOf));
    private DocumentView View => this.FindControl<DocumentView>("Surface")!;

    // A file to open when the window shows, so double-clicking a document in
    // Windows or choosing one from the Files app opens the editor on it.
    public string? OpenFileOnStartup { get; set; }

    public MainWindow() : this(Preferences.Load()) { }

    public MainWindow(Preferences prefs)
    {
        Ui.NameOnShow(this);
        _prefs = prefs;
        Ui.Unit = prefs.EffectiveUnit;
        // The XAML has to be loaded before the FindControl lookups below, which need its named
        // controls.
        AvaloniaXamlLoader.Load(this);
        ScreenFit.Hook();
        if (InputTrace.Enabled) TraceInput();
        ScreenFit.Prefer(this, prefs.WindowWidth, prefs.WindowHeight);
        BuildMenu();
        BuildToolbar();
        BuildMiniBar();

        var view = View;
        view.SpellChecker = Platform.SpellCheckers.Create("en-US");
        view.SpellCheckEnabled = prefs.SpellCheck;
        view.PunctuationCheckEnabled = prefs.PunctuationCheck;
        Editing.Editor.FromOtherPrograms = OtherProgramsOption(prefs.PasteFromOtherPrograms);
        AutoCaptionDialog.Apply(prefs);
        view.Zoom = prefs.Zoom;
        // An unknown or missing stored view name falls back to Page.
        view.Mode = Enum.TryParse<ViewMode>(prefs.ViewMode, out var vm) ? vm : ViewMode.Page;
        view.LayoutUpdated += UpdateStatus;
        view.CaretChanged += SyncToolbar;
        view.CutRequested += () => _ = CutAsync();
        view.CopyRequested += () => _ = CopyAsync();
        view.PasteRequested += () => _ = PasteAsync();
        WatchCtrlForPasteOptions();
        view.ContextRequested += ShowContextMenu;
        view.LayoutOptionsRequested += ShowLayoutOptions;

        view.PictureActionFailed += msg => SetMessage(msg);
        view.CommandRefused += SetMessage;

        view.Editor.DocumentChanged += UpdateTitle;
        view.ShowFormattingMarks = prefs.ShowFormattingMarks;
        view.ShowBookmarks = prefs.ShowBookmarks;
        view.FieldShading = FieldShadingOf(prefs.FieldShading);
        // The format painter applies only when a pointer selection ends while it is armed;
        // keyboard selection does not trigger it.
        view.PointerSelectionEnded += () => { if (_painterArmed) ApplyPainter(); };
        // This is gated on the preference, so a hidden navigator is never refreshed by layout.
        view.LayoutUpdated += () => { if (_prefs.ShowNavigator) _navTimer?.Start(); };
        view.CaretChanged += SyncNavigator;
        // The tick stops the timer first, so each start gives one navigator refresh after 400 ms
        // at background priority.
        _navTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(400),
            DispatcherPriority.Background,
            (_, _) => { _navTimer!.Stop(); RefreshNavigator(); });
        this.FindControl<ListBox>("NavList")!.SelectionChanged +=
            (_, _) => JumpToNavigatorItem();
        SetUpNavigatorSearch();
        this.FindControl<ListBox>("CommentList")!.SelectionChanged +=
            (_, _) => JumpToComment();
        this.FindControl<Button>("RecoverButton")!.Click += (_, _) => Go(RecoverAsync, L.T("Recover"));
        this.FindControl<Button>("RecoveryDismiss")!.Click +=
            (_, _) => this.FindControl<Border>("RecoveryBar")!.IsVisible = false;
        if (this.FindControl<Button>("FontBarClose") is { } fontBarClose)
            fontBarClose.Click += (_, _) =>
            {
                if (this.FindControl<Border>("FontBar") is { } fontBar) fontBar.IsVisible = false;
            };
        if (this.FindControl<Button>("TrialStatus") is { } trialStatus)
            trialStatus.Click += (_, _) => Go(LicenceWindowAsync, L.T("About TorsaLio"));
        if (this.FindControl<Button>("TrialBarClose") is { } trialBarClose)
            trialBarClose.Click += (_, _) =>
            {
                if (this.FindControl<Border>("TrialBar") is { } trialBar) trialBar.IsVisible = false;
            };
        if (this.FindControl<Button>("TrialBarEnter") is { } trialBarEnter)
            trialBarEnter.Click += (_, _) => Go(LicenceWindowAsync, L.T("About TorsaLio"));
        if (this.FindControl<Button>("TrialBarBuy") is { } trialBarBuy)
            trialBarBuy.Click += (_, _) => Go(() => AboutDialog.BuyAsync(this), L.T("Buy a Licence"));
        if (this.FindControl<Button>("FontBarAction") is { } fontBarAction)
            fontBarAction.Click += (_, _) => Go(SwitchPdfAsync, L.T("Open a PDF"));
        if (prefs.ShowComments)
            this.FindControl<Border>("CommentPane")!.IsVisible = true;
        if (prefs.ShowNavigator)
        {
            this.FindControl<Border>("NavPane")!.IsVisible = true;
            _navTimer.Start();
        }
        var ruler = this.FindControl<RulerView>("Ruler")!;
        ruler.Target = view;
        ruler.Unit = Ui.Unit;
        ruler.IsVisible = prefs.ShowRuler;
        ruler.TabsDialogRequested += () => Go(TabsAsync, L.T("Tabs"));
        var vRuler = this.FindControl<VerticalRulerView>("VRuler")!;
        vRuler.Target = view;
        vRuler.Unit = Ui.Unit;
        ShowRulers(prefs.ShowRuler);
        ruler.ContextMenu = UnitsContextMenu();
        vRuler.ContextMenu = UnitsContextMenu();
        this.FindControl<Button>("NavClose")!.Click += (_, _) => ToggleNavigator();
        this.FindControl<Button>("CommentClose")!.Click += (_, _) =>
        {
            ShowCommentsPane(false, byUser: true);
            View.Focus();
        };

        // Escape stops reading aloud, cancels the format painter and leaves focus view.
        this.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing means the window sees Escape before the focused control, so the
            // document view cannot consume it first.
            if (e.Key != global::Avalonia.Input.Key.Escape) return;
            // Stopping reading aloud consumes the key, so one press does not also cancel the
            // painter or leave focus view.
            if (_reading) { StopReadAloud(L.T("Read Aloud stopped.")); e.Handled = true; return; }
            // Cancelling the painter leaves the key unhandled, so the same press can still leave
            // focus view and carry on to the view.
            if (_painterArmed) { DisarmPainter(); SetMessage(L.T("Copy format cancelled.")); }
            if (_focus) { ToggleFocus(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        // Avalonia runs a menu key (Ctrl+Alt+F) before the key-down is routed, so its access-key
        // handler never sees that Alt was part of a chord and opens the menu bar when Alt is let
        // go, taking the footnote's typing. The bar is closed again then; Alt alone still opens it.
        bool altChord = false;
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key is Key.LeftAlt or Key.RightAlt) altChord = false;
            else if (e.Handled && (e.KeyModifiers & KeyModifiers.Alt) != 0) altChord = true;
        }, RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key is not (Key.LeftAlt or Key.RightAlt) || !altChord) return;
            altChord = false;
            if (this.FindControl<Menu>("MainMenu") is { IsOpen: true } bar) { bar.Close(); View.Focus(); }
        }, RoutingStrategies.Bubble, true);
        HookReadMode();

        Io.FileFormats.DocConverter = Platform.LibreOfficeInterop.ForThisSystem();

        // When the window is up, open any file named on the command line.
        Opened += async (_, _) =>
        {
            view.Focus();
            if (OpenFileOnStartup is { } path)
            {
                // A licence file is installed and shown as such, not treated
                // as a document whose read failed.
                if (string.Equals(Path.GetExtension(path), ".skyelicense",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // This runs before the existence test, so even a licence path that does not
                    // exist goes to Install, and the window then closes.
                    var (done, says) = AboutInfo.Install(path);
                    await MessageDialog.Show(this,
                        done ? L.T("Licence installed") : L.T("Licence not accepted"), says);
                    Close();   // the window behind was only the way of showing this
                    return;
                }

                // A file given at start-up that does not exist is named as such.
                if (!File.Exists(path))
                {
                    await MessageDialog.Show(this, L.T("Cannot open"),
                        L.T("There is no file at {0}.", path));
                    // The window stays open and start-up carries on. Because a file was still
                    // named, the plan below treats it as requested and does not show the start
                    // window.
                    SetMessage(L.T("There is no file at {0}.", path));
                }
                else if (IsQuickStartFile(path))
                {
                    // A quick-start file is opened as a template rather than as the document
                    // itself.
                    await OpenPathAsync(path, null, pdfShow: true, quiet: true);
                }
                else
                {
                    await OpenPathAsync(path);

                    // A layout model named on the command line applies to the
                    // file just opened.
                    if (App.StartupCommandLine?.Layout is { Length: > 0 } model)
                    {
                        var document = View.Editor.Document;
                        // Any layout name containing "riter", in any case, selects Writer. Every
                        // other non-empty name falls back to Word rather than being refused.
                        document.LayoutModel = model.Contains("riter",
                            StringComparison.OrdinalIgnoreCase)
                            ? LayoutModel.Writer : LayoutModel.Word;
                        // Keeps the menu's check mark in step with the model just chosen. Relayout
                        // makes the open document take that model.
                        _writerItem!.IsChecked = document.LayoutModel == LayoutModel.Writer;
                        View.Relayout();
                    }
                }
            }

            // This runs whether or not anything was opened, so the status, toolbar and title
            // reflect whatever document is now in the view.
            UpdateStatus();
            SyncToolbar();
            UpdateTitle();

            // Request product info from the App Store.
            var store = StorePurchase.PhoneRules;
            // Under phone store rules the licence comes from AboutInfo. Elsewhere it is read from
            // the preferences folder against today's local date.
            var licence = store
                ? AboutInfo.Licence()
                : LicenseStore.Status(Preferences.Folder, DateOnly.FromDateTime(DateTime.Today), LicenseStore.DefaultTrialDays);
            // Not awaited: the store refresh runs on while start-up continues, so the message
            // below comes from the licence already known.
            if (store) StorePurchase.RefreshAsync();

            // Under store rules only these two states produce a message. Otherwise any state but
            // Licensed may produce one, when LicenceNotice has a notice for it.
            if (store && licence.State is LicenseState.Trial or LicenseState.TrialExpired)
                SetMessage(AboutInfo.LicenceLine(licence));
            else if (!store && licence.State != LicenseState.Licensed)
            {
                var notice = LicenceNotice.AtStart(licence);
                if (notice != null) SetMessage(notice);
            }
            ShowTrial(licence);

            ShowTrialReminder(licence);

            // Whether to ask about waiting recovered work, show the start
            // window or only point to the recovery bar.
            var plan = StartupPlan.For(
                fileNamed: OpenFileOnStartup is not null,
                doorOn: _prefs.ShowStartWindow,
                waiting: Recovery.Waiting().Count);
            // Recovery is asked about before the start window. When the reader opens the recovered
            // copies, neither the start window nor the recovery bar follows.
            if (plan.AskRecovery && await AskAboutWaitingWorkAsync())
                return;   // the copies themselves opened, which is what was asked for

            // The start window is the editor's door when nothing else was asked
            // for, unless it has been put off; a file named on the command line
            // goes straight to the editor, as double-clicking a file does.
            if (plan.ShowDoor)
                await StartAsync();
            else if (plan.ShowRecoveryBar)
                NudgeIfRecoveryWaiting();
        };

        // Anything that slips past the command wrapper is still reported,
        // never silently lost.
        void OnCmdFailed(Exception ex) => Dispatcher.UIThread.Post(async () =>
        {
            // Posting puts the report on the UI thread whichever thread raised the failure, and
            // the dialogue is awaited there.
            SetMessage(L.T("That command failed: ") + ex.Message);
            await MessageDialog.Show(this, L.T("That did not work"),
                ex.Message + "\n\n" + ex.GetType().Name);
        });
        Cmd.Failed += OnCmdFailed;
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved stops the exception from being escalated. The report is posted because
            // this event is raised on the finalizer thread, not the UI thread. GetBaseException
            // unwraps the AggregateException to the underlying failure.
            e.SetObserved();
            var inner = e.Exception.GetBaseException();
            Dispatcher.UIThread.Post(() =>
                SetMessage(L.T("A background step failed: ") + inner.Message));
        };
        Closing += OnClosing;

        // Release whatever lock this window held, and stop following the
        // language and shortcut changes.
        Closed += (_, _) =>
        {
            // The handlers on L.Changed and Shortcuts.Changed would otherwise keep this closed
            // window reachable and keep calling into it on every change.
            ReleaseLock();
            L.Changed -= ApplyLanguage;
            Shortcuts.Changed -= ApplyKeyboard;
            Cmd.Failed -= OnCmdFailed;
        };

        // Language and shortcuts: the menus follow a change at once.
        L.Changed += ApplyLanguage;
        Shortcuts.Changed += ApplyKeyboard;
        // Menu access keys can only clash in a language other than English.
        if (L.Language != "en")
        {
            var clashes = MnemonicClashes();
            if (clashes.Count > 0)
                SetMessage(string.Join("; ", clashes));
        }

        // Files dropped onto the editor window are opened.
        DragDrop.SetAllowDrop(this, true);
        // Only dragged files are offered a copy effect; any other data shows as not droppable.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Routed through Go so that a failed open is reported instead of reaching the
            // dispatcher.
            if (e.DataTransfer.Contains(DataFormat.File))
                Go(() => DropAsync(e), L.T("Drop"));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Math.Max keeps a zero or negative preference from giving a timer with no interval. A
        // stored 0, for example, becomes a 1-second delay.
        _autosave = new DispatcherTimer(TimeSpan.FromSeconds(Math.Max(1, prefs.RecoveryDelaySeconds)),
            DispatcherPriority.Background,
            (_, _) => { _autosave.Stop(); _ = KeepRecoveryCopyAsync(); });
        // The DispatcherTimer constructor that takes a callback starts the timer at once. Stopping
        // it here means no recovery copy is written until an edit starts it.
        _autosave.Stop();   // only started by an edit

        // And the document itself, once the reader stops typing. See
        // AutoSaveFileAsync. Started by an edit, as the recovery copy is.
        _autoFileTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(AutoSaveDelaySeconds),
            DispatcherPriority.Background,
            (_, _) => { _autoFileTimer.Stop(); _ = AutoSaveFileAsync(); });
        view.Editor.DocumentChanged += AutoSaveSoon;

        this.FindControl<TextBlock>("SpellStatus")!.Text =
            L.T("Spelling: ") + Platform.SpellCheckers.Describe(view.SpellChecker);
    }

    /// <summary>
    /// Runs a command without letting an exception reach Avalonia's dispatcher,
    /// where it would end the process. Copy can be refused by the platform,
    /// and anything bound to a command must say so rather than crash.
    /// </summary>
    private void Go(Func<Task> work, string what)
    {
        // The task is not kept. GoAsync catches every exception from the work, so nothing from it
        // is left unobserved.
        _ = GoAsync(work, what);
    }

    private async Task GoAsync(Func<Task> work, string what)
    {
        try { await work(); }
        catch (Exception ex)
        {
            // The failure goes both to the status line and to a dialogue. The exception's type
            // name is added so that failures with the same message can be told apart.
            SetMessage(L.T("{0} failed: {1}", what, ex.Message));
            await MessageDialog.Show(this, what + L.T(" failed"),
                ex.Message + "\n\n" + ex.GetType().Name);
        }
    }

    // --- Commands ---

    private static string NotInTable => L.T("Put the cursor in a table first.");

    private static string NotInGrid => L.T(
        "Put the cursor in a table first. A table whose rows do not share one grid of columns cannot take a column command.");

    private void TableSays(bool ok, string why)
    {
        // A refusal is shown without being awaited, so the caller carries on at once.
        if (!ok) _ = MessageDialog.Show(this, L.T("Table"), why);
        else View.Focus();   // the dialogue had taken it; put it back down
    }

    // A menu item running an action, with its shortcut shown and bound.
    private static MenuItem Item(string header, Action action, string? gesture = null)
    {
        // This header is replaced below with one that carries the key whenever a shortcut is
        // given.
        var item = new SwMenuItem { Header = header };
        item.Command = new Cmd(Traced(gesture, action));
        if (gesture is not null)
        {
            // The gesture name is looked up through Shortcuts, so the key bound and the key shown
            // in the header are the same live one.
            var live = Shortcuts.Gesture(gesture);
            // KeyGesture.Parse throws on text it cannot read, so a bad shortcut entry fails while
            // the menu is being built.
            item.HotKey = KeyGesture.Parse(live);
            item.Header = KeyedHeader(header, Shortcuts.Display(live));
            foreach (var also in Shortcuts.AlsoKeys(gesture))
                // the same command under the other keys it answers to
                _alsoKeys.Add((also, item.Command));
        }
        return item;
    }
}
