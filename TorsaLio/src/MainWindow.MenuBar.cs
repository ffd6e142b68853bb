/*
 * Builds the window's whole menu bar from scratch: it empties the MainMenu control and the
 * _alsoKeys collection, then creates the toggle items whose checked state comes from _prefs or the
 * open document, keeps them in fields, and adds the File, Edit, View, Insert, Format, Review,
 * Tools, Publish and Help submenus through the Sub and Item helpers. Every label passes through
 * L.T before it is shown. Commands are lambdas that call methods on MainWindow or on View.Editor,
 * and several of them relayout the view and give focus back to it. Some checkbox items have no
 * Command and instead write their state to _prefs and save it on Click. ApplyAlsoKeys and
 * ReadModeAfterMenuBuilt run last, once every item exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorsaLio.Editing;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Text;


namespace TorsaLio.UI;

// Menu definitions. Part of MainWindow.
public partial class MainWindow
{
    /// <summary>
    /// Can be run more than once: the menu's items are cleared first and every toggle field is
    /// assigned a new item, so a second call replaces the menus rather than adding a second copy of
    /// them.
    /// </summary>
    private void BuildMenu()
    {
        // Emptied before anything is built; ApplyAlsoKeys, which runs at the very end, sees only
        // what exists after this build.
        _alsoKeys.Clear();
        // The menu must exist under the name "MainMenu" in the window's markup; the ! only
        // silences the nullable warning, so a missing control fails at the Clear call below.
        var menu = this.FindControl<Menu>("MainMenu")!;
        // Removes the previous build's top-level menus so that the Add calls further down don't
        // append to them.
        menu.Items.Clear();

        // The field is set before RefreshRecent runs, because RefreshRecent takes no argument and
        // can reach the submenu only through _recentMenu.
        _recentMenu = new SwMenuItem { Header = L.T("Open _Recent") };
        RefreshRecent();

        // Unlike most toggles here, its check mark comes from the open document's LayoutModel
        // rather than from _prefs, so it reflects the document that is open when the menu is
        // built.
        _writerItem = new SwMenuItem
        {
            Header = L.T("_Layout by LibreOffice Writer's rules"),
            Command = new Cmd(ToggleLayoutModel), ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = View.Editor.Document.LayoutModel == LayoutModel.Writer
        };

        // One radio item per name in Themes.All; the item whose name equals _prefs.EffectiveTheme
        // starts checked.
        _themeMenu = new SwMenuItem { Header = L.T("_Theme") };
        // Each theme is its own radio item.
        foreach (var theme in Themes.All)
        {
            // Each command lambda captures this item's own t, so clicking an item sets the theme
            // it was built for and not the last one in the loop.
            string t = theme;
            // "Classic" and "Lexington Road" get their own labels, and any other name falls
            // through to the "_Dark" label. Tag keeps the raw theme name on the item.
            var item = new SwMenuItem
            {
                Header = t == "Classic" ? L.T("_Classic (neutral)") : t == "Lexington Road" ? L.T("_Lexington Road (navy and gold)") : L.T("_Dark"),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = _prefs.EffectiveTheme == t,
                Command = new Cmd(() => SetTheme(t)), Tag = t
            };
            // Items are added in the order Themes.All yields them, which is the order the submenu
            // shows.
            _themeMenu.Items.Add(item);
        }
        // The View menu shows the whole Theme submenu in this place.
        _darkItem = _themeMenu;

        // Starts checked from _prefs.SpellCheck; the click goes to ToggleSpell.
        _spellItem = new SwMenuItem
        {
            Header = L.T("Check Spelling as You Ty_pe"),
            Command = new Cmd(ToggleSpell), ToggleType = MenuItemToggleType.CheckBox, IsChecked = _prefs.SpellCheck
        };

        // Works like the spelling item but reads _prefs.PunctuationCheck and runs
        // TogglePunctuation.
        _punctItem = new SwMenuItem
        {
            Header = L.T("Check Pu_nctuation as You Type"),
            Command = new Cmd(TogglePunctuation), ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.PunctuationCheck
        };

        // This item has no Command; its Click handler below is the only place where its state
        // reaches the preferences.
        _splashItem = new SwMenuItem
        {
            Header = L.T("Show the Sk_y at Start"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowSplash
        };
        // Copies the item's IsChecked into _prefs.ShowSplash and saves the preferences at once, so
        // the choice counts at the next start.
        _splashItem.Click += (_, _) => { _prefs.ShowSplash = _splashItem.IsChecked; _prefs.Save(); };

        // Built like the splash item, but backed by _prefs.ShowStartWindow.
        _startItem = new SwMenuItem
        {
            Header = L.T("As_k What I Am Doing at Start"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowStartWindow
        };
        // Saves immediately, in the same way as the splash item.
        _startItem.Click += (_, _) => { _prefs.ShowStartWindow = _startItem.IsChecked; _prefs.Save(); };

        // Another checkbox with no Command; its Click handler does the preference write and
        // refreshes the toolbar.
        _labelsItem = new SwMenuItem
        {
            Header = L.T("Tool_bar Names (a word under each button)"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ToolbarLabels
        };
        // Of the three Click-only toggles, only this one changes what is on screen right away.
        _labelsItem.Click += (_, _) =>
        {
            // The preference is set before ApplyToolbarLabels runs, and that method takes no
            // argument.
            _prefs.ToolbarLabels = _labelsItem.IsChecked;
            // Saved before the toolbar is redrawn, so the stored value matches the one applied.
            _prefs.Save();
            // Redraws the toolbar with or without the word under each button, without a restart.
            ApplyToolbarLabels();
        };

        // Its Click handler is attached further down, after the View items are built. It is placed
        // at the bottom of the Edit menu.
        _pastePreviewItem = new SwMenuItem
        {
            Header = L.T("Warn About _Hidden Characters When Pasting"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.PastePreview
        };

        // Unlike the Click-only toggles, this one has a Command, ToggleBookmarks, and starts from
        // _prefs.ShowBookmarks.
        _bookmarksItem = new SwMenuItem
        {
            Header = L.T("S_how Bookmarks"),
            Command = new Cmd(ToggleBookmarks),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowBookmarks
        };
        // Three radio items that pass the keys "never", "selected" and "always" to
        // SetFieldShading. None sets IsChecked here.
        _fieldShadingItems =
        [
            new SwMenuItem { Header = L.T("_Never"), Command = new Cmd(() => SetFieldShading("never")), ToggleType = MenuItemToggleType.Radio },
            new SwMenuItem { Header = L.T("_When Selected (the field the caret is in)"), Command = new Cmd(() => SetFieldShading("selected")), ToggleType = MenuItemToggleType.Radio },
            new SwMenuItem { Header = L.T("_Always"), Command = new Cmd(() => SetFieldShading("always")), ToggleType = MenuItemToggleType.Radio }
        ];
        // Marks the item that matches the current shading setting, since the three items above
        // were built unchecked.
        CheckFieldShadingItem();

        // The shortcut is named "Ctrl+Shift+D8" (Avalonia's Key.D8 is the 8 key). Traced wraps
        // ToggleMarks under that name, and HotKey binds it. No InputGesture is set, so the header
        // text itself spells out "Ctrl+Shift+8".
        _marksItem = new SwMenuItem
        {
            Header = L.T("_Formatting Marks ¶  (Ctrl+Shift+8)"),
            Command = new Cmd(Traced("Ctrl+Shift+D8", ToggleMarks)),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowFormattingMarks,
            HotKey = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+Shift+D8"))
        };

        // Sets both HotKey, which binds the key, and InputGesture, which shows the key beside the
        // label. Both are parsed from the same Shortcuts.Gesture("Ctrl+Shift+O") result, so the
        // shown key and the bound key stay the same.
        _navItem = new SwMenuItem
        {
            Header = L.T("_Navigator (the headings, beside the page)"),
            Command = new Cmd(Traced("Ctrl+Shift+O", ToggleNavigator)),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowNavigator,
            HotKey = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+Shift+O")),
            InputGesture = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+Shift+O"))
        };

        // A plain command toggle with no shortcut, checked from _prefs.ShowRuler.
        _rulerItem = new SwMenuItem
        {
            Header = L.T("_Ruler (the margin's own units, above the page)"),
            Command = new Cmd(ToggleRuler),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowRuler
        };

        // Like the splash and start items, this item has no Command; the handler stores its
        // checked state in _prefs.PastePreview and saves.
        _pastePreviewItem.Click += (_, _) =>
        { _prefs.PastePreview = _pastePreviewItem.IsChecked; _prefs.Save(); };

        // The File menu. The trial export item and its separator are created hidden and disabled
        // and kept in fields; nothing in this method shows them. The "standard" and "Online
        // publishing" entries both call ExportPdfAsync with PdfPreset.Online. The other formats
        // under Export go through SaveAsAsync with an extension key such as "odt" or "md". Recent
        // files come from the _recentMenu filled earlier.
        menu.Items.Add(Sub(L.T("_File"),
            Item(L.T("_New"), NewDocument, "Ctrl+N"),
            Item(L.T("New fro_m Theme…"), () => Go(NewFromThemeAsync, L.T("New from Theme"))),
            Item(L.T("_Open…"), () => OpenAsync(), "Ctrl+O"),
            Item(L.T("Open in New _Window…"), () => OpenInNewWindowAsync()),
            PdfSwitchMenuItem(),
            _recentMenu,
            Item(L.T("Reco_ver Unsaved Work…"), () => RecoverAsync()),
            new Separator(),
            Item(L.T("_Save"), () => SaveAsync(false), "Ctrl+S"),
            Item(L.T("Save _As…"), () => SaveAsync(true), "Ctrl+Shift+S"),
            AutoSaveMenuItem(),
            new Separator(),
            Item(L.T("Prin_t Preview (the pages as they print, as a book open flat)…"), OpenPrintPreview, "Ctrl+F2"),
            Item(L.T("_Print…"), () => PrintAsync(), "Ctrl+P"),
            Item(L.T("Propert_ies…"), () => Go(PropertiesAsync, L.T("Document properties"))),
            new Separator(),
            Sub(L.T("_Export"),
                _trialExportItem = new SwMenuItem { IsEnabled = false, IsVisible = false },
                _trialExportSep = new Separator { IsVisible = false },
            Item(L.T("PDF, _standard (1.7 — for sharing and reading on screen, tagged for screen readers)…"), () => ExportPdfAsync(PdfPreset.Online)),
            Item(L.T("PDF for _Print Publication (1.4 — book interiors for KDP and IngramSpark)…"), () => ExportPdfAsync(PdfPreset.Print)),
            Item(L.T("PDF for _Online publishing (1.7, smaller file)…"), () => ExportPdfAsync(PdfPreset.Online)),
            Item(L.T("PDF, highest _image quality (2.0)…"), () => ExportPdfAsync(PdfPreset.ImageQuality)),
            Item(L.T("PDF, _accessible (1.7, tagged for PDF/UA — screen readers, public sector)…"), () => ExportPdfAsync(PdfPreset.Accessible)),
            Item(L.T("PDF for archi_ves (1.7, PDF/A-2 — ISO 19005 for long-term keeping)…"), () => ExportPdfAsync(PdfPreset.Archive)),
            Item(L.T("PDF for archives and s_creen readers (PDF/A-2a with PDF/UA — the public sector's record copy)…"), () => ExportPdfAsync(PdfPreset.ArchiveAccessible)),
            Item(L.T("_XPS document…"), () => ExportXpsAsync()),
            new Separator(),
            Item(L.T("_EPUB 3 for ebook publication (Kindle, Kobo, Apple Books and other stores)…"), () => ExportEpubAsync()),
            Item(L.T("Open_Document Text (.odt — LibreOffice, public-sector ODF)…"), () => SaveAsAsync("odt")),
            Item(L.T("_Rich Text Format (.rtf — every word processor reads it)…"), () => SaveAsAsync("rtf")),
            Item(L.T("_Web page (.html — one self-contained file)…"), () => SaveAsAsync("html")),
            Item(L.T("_Markdown (.md)…"), () => SaveAsAsync("md")),
            Item(L.T("Plain _Text…"), () => SaveAsAsync("txt"))),
            new Separator(),
            Item(L.T("E_xit"), Close, "Alt+F4")));

        // The Edit menu. UndoRedo(true) undoes and UndoRedo(false) redoes. Paste Options is a
        // collection expression: the items from PasteOptionItems spread first, then a separator,
        // then the OtherProgramsMenu submenu. The paste-preview checkbox built earlier goes last.
        menu.Items.Add(Sub(L.T("_Edit"),
            Item(L.T("_Undo"), () => UndoRedo(true), "Ctrl+Z"),
            Item(L.T("_Redo"), () => UndoRedo(false), "Ctrl+Y"),
            new Separator(),
            Item(L.T("Cu_t"), () => CutAsync(), "Ctrl+X"),
            Item(L.T("_Copy"), () => CopyAsync(), "Ctrl+C"),
            Item(L.T("_Paste"), () => PasteAsync(), "Ctrl+V"),
            Item(L.T("Paste Text _Only (no formatting)"), () => Go(PasteTextOnlyAsync, L.T("Paste text only")), "Ctrl+Shift+V"),
            Sub(L.T("Paste Optio_ns"),
                [.. PasteOptionItems(), new Separator(), OtherProgramsMenu()]),
            Item(L.T("Paste _Special…"), () => Go(PasteSpecialAsync, L.T("Paste Special"))),
            Item(L.T("Select _All"), () => View.Editor.SelectAll(), "Ctrl+A"),
            new Separator(),
            Item(L.T("_Find and Replace…"), ShowFindReplace, "Ctrl+F"),
            Item(L.T("_Go To…"), () => GoToPageAsync(), "Ctrl+G"),
            new Separator(),
            _pastePreviewItem));

        // The View menu. Zoom In and Out first round the current zoom to a multiple of 10 percent
        // and then step 10 from there: a zoom of 1.23 gives 123 / 10 = 12.3, which rounds to 12,
        // so 120 + 10 = 130 percent, and Zoom Out gives 110. Math.Round rounds halves to even, so
        // 1.25 gives 12.5, which rounds to 12. Zoom 100% sets View.Zoom to 1 directly. _darkItem
        // here is the whole Theme submenu.
        menu.Items.Add(Sub(L.T("_View"),
            Item(L.T("_Single Page"), () => SetMode(ViewMode.Single), "Ctrl+1"),
            Item(L.T("_Continuous Pages"), () => SetMode(ViewMode.Continuous), "Ctrl+2"),
            Item(L.T("_Multiple Pages (overview)"), () => SetMode(ViewMode.Grid), "Ctrl+3"),
            Item(L.T("Two-Pa_ge Spread (the book open flat)"), () => SetMode(ViewMode.Book), "Ctrl+4"),
            new Separator(),
            Item(L.T("Zoom _In"), () => SetZoomPercent(Math.Round(View.Zoom * 100 / 10) * 10 + 10, false), "Ctrl+OemPlus"),
            Item(L.T("Zoom _Out"), () => SetZoomPercent(Math.Round(View.Zoom * 100 / 10) * 10 - 10, false), "Ctrl+OemMinus"),
            Item(L.T("Zoom _100%"), () => View.Zoom = 1, "Ctrl+0"),
            Item(L.T("Fit _Width"), FitWidth),
            Item(L.T("Fit _Page"), FitPage),
            new Separator(),
            _marksItem, _bookmarksItem,
            Sub(L.T("Fi_eld Shading (a grey behind a field's result, never printed)"), _fieldShadingItems),
            _navItem, _rulerItem, UnitsMenu(),
            Item(L.T("Focus Mo_de (full screen, nothing but the page)"), ToggleFocus, "F11"),
            ReadModeMenuItem(),
            new Separator(),
            _writerItem,
            new Separator(),
            _darkItem, _splashItem, _startItem, _labelsItem));

        // The Insert menu. Page, column and section breaks pass the editor's result and a refusal
        // text to Refused. Row commands in the Table submenu report NotInTable, and column
        // commands report NotInGrid. EnterBand(true) opens the header and EnterBand(false) opens
        // the footer. Close Header and Footer shows a message only when LeaveBand returns false,
        // and focus goes back to the view either way.
        menu.Items.Add(Sub(L.T("_Insert"),
            Item(L.T("_Page Break"), () => Refused(View.Editor.InsertPageBreak(), DocumentView.BreakRefusedText), "Ctrl+Enter"),
            Item(L.T("_Line Break"), () => View.Editor.InsertLineBreak(), "Shift+Enter"),
            Item(L.T("Text _Wrapping Break (the next line below any picture beside the text)"), () => View.Editor.InsertTextWrappingBreak()),
            Item(L.T("Column Brea_k (in a columns section)"), () => Refused(View.Editor.InsertColumnBreak(), DocumentView.BreakRefusedText), "Ctrl+Shift+Enter"),
            new Separator(),
            Item(L.T("Foot_note"), () => InsertNote(false), "Ctrl+Alt+F"),
            Item(L.T("_Endnote"), () => InsertNote(true), "Ctrl+Alt+D"),
            Item(L.T("_Go to the Note at the Caret / Back to Its Mark"), GoToNote),
            Item(L.T("Scene B_reak…"), () => Go(SceneBreakAsync, L.T("Scene break"))),
            Item(L.T("Hori_zontal Line"), () => View.Editor.InsertHorizontalLine()),
            Item(L.T("Front and Back Matter (the pages e_very book has)…"), () => BookPagesAsync()),
            Sub(L.T("_Date and Time"),
                Item(L.T("_Long date"), () => InsertDate("long")),
                Item(L.T("_Short date"), () => InsertDate("short")),
                Item(L.T("_ISO date (2026-09-11 form)"), () => InsertDate("iso")),
                Item(L.T("Date and _time"), () => InsertDate("full")),
                Item(L.T("Time _only"), () => InsertDate("time"))),
            Sub(L.T("_Section Break"),
                Item(L.T("_Next Page"), () => Refused(View.Editor.InsertSectionBreak(SectionStart.NewPage), DocumentView.SectionBreakRefusedText)),
                Item(L.T("_Odd Page (new chapter recto)"), () => Refused(View.Editor.InsertSectionBreak(SectionStart.OddPage), DocumentView.SectionBreakRefusedText)),
                Item(L.T("_Even Page"), () => Refused(View.Editor.InsertSectionBreak(SectionStart.EvenPage), DocumentView.SectionBreakRefusedText)),
                Item(L.T("_Continuous (a new column layout on the same page)"), () => Refused(View.Editor.InsertSectionBreak(SectionStart.Continuous), DocumentView.SectionBreakRefusedText))),
            new Separator(),
            Item(L.T("Pict_ure…"), () => InsertPictureAsync()),
            Item(L.T("S_ymbol…"), () => Go(SymbolAsync, L.T("Symbol"))),
            Sub(L.T("Special Ch_aracter"),
                Item(L.T("Non-breaking _Space"), () => InsertLiteral("\u00A0"), "Ctrl+Shift+Space"),
                Item(L.T("Non-breaking _Hyphen"), () => InsertLiteral("\u2011")),
                Item(L.T("Soft Hyphen (a break only if needed)"), () => InsertLiteral("\u00AD")),
                Item(L.T("Em Dash  —"), () => InsertLiteral("\u2014")),
                Item(L.T("En Dash  –"), () => InsertLiteral("\u2013")),
                Item(L.T("Ellipsis  …"), () => InsertLiteral("\u2026"))),
            Item(L.T("Hyperl_ink…"), () => Go(HyperlinkAsync, L.T("Hyperlink")), "Ctrl+K"),
            Item(L.T("_Table…"), () => InsertTableAsync()),
            Sub(L.T("Ta_ble"),
                Item(L.T("Insert Row _Above"), () => TableSays(View.Editor.InsertTableRow(true), NotInTable)),
                Item(L.T("Insert _Row Below"), () => TableSays(View.Editor.InsertTableRow(false), NotInTable)),
                Item(L.T("Insert Column to the _Left"), () => TableSays(View.Editor.InsertTableColumn(true), NotInGrid)),
                Item(L.T("Insert _Column to the Right"), () => TableSays(View.Editor.InsertTableColumn(false), NotInGrid)),
                new Separator(),
                Item(L.T("_Delete Row"), () => TableSays(View.Editor.DeleteTableRow(), NotInTable)),
                Item(L.T("Delete Colu_mn"), () => TableSays(View.Editor.DeleteTableColumn(), NotInGrid)),
                new Separator(),
                Item(L.T("Mer_ge with Cell to the Right"), () => TableSays(View.Editor.MergeCellRight(),
                    L.T("Put the cursor in a table cell that has a cell to its right."))),
                Item(L.T("_Split Merged Cell"), () => TableSays(View.Editor.SplitMergedCell(),
                    L.T("Put the cursor in a merged cell — one made by Merge with Cell to the Right."))),
                Item(L.T("Split Ta_ble Here"), () => TableSays(View.Editor.SplitTable(),
                    L.T("Put the cursor in a table first: the split falls above the cursor's row, and in the first row it puts an empty line above the table."))),
                Item(L.T("Distribute Columns _Evenly"), () => TableSays(View.Editor.DistributeColumnsEvenly(), NotInTable)),
                Item(L.T("Repeat as _Header Row (this row and those above; again to stop)"), () => TableSays(View.Editor.ToggleHeaderRow(), NotInTable)),
                new Separator(),
                Item(L.T("Delete _Table"), () => TableSays(View.Editor.DeleteTable(), NotInTable)),
                new Separator(),
                Item(L.T("Con_vert Text to Table…"), () => ConvertTextToTableAsync()),
                Item(L.T("Convert Table to Te_xt…"), () => ConvertTableToTextAsync()),
                Item(L.T("S_ort…"), () => SortAsync())),
            new Separator(),
            Item(L.T("Edit _Header on This Page"), () =>
            { View.EnterBand(true); View.Focus(); SetMessage(L.T("Editing the header. Press Escape, or click in the body, to close it.")); }),
            Item(L.T("Edit _Footer on This Page"), () =>
            { View.EnterBand(false); View.Focus(); SetMessage(L.T("Editing the footer. Press Escape, or click in the body, to close it.")); }),
            Item(L.T("_Close Header and Footer"), () =>
            { if (!View.LeaveBand()) SetMessage(L.T("No header or footer is open.")); View.Focus(); }),
            Item(L.T("Header and Footer Te_xt…"), () => new HeaderFooterDialog(View).ShowDialog(this)),
            Sub(L.T("C_ontents and References"),
                Item(L.T("Table of _Contents"), InsertContents),
                Item(L.T("Ca_ption…"), () => Go(CaptionAsync, L.T("Caption"))),
                Item(L.T("Table of _Figures…"), () => Go(TableOfFiguresAsync, L.T("Table of Figures"))),
                new Separator(),
                Item(L.T("Mark Index _Entry…"), MarkIndexEntry, "Alt+Shift+X"),
                Item(L.T("_Index…"), () => Go(IndexAsync, L.T("Index"))),
                new Separator(),
                Item(L.T("Insert Citatio_n…"), () => Go(() => CitationWindowAsync(new InsertCitationDialog(View.Editor)), L.T("Insert Citation"))),
                Item(L.T("_Manage Sources…"), () => Go(() => CitationWindowAsync(new SourcesDialog(View.Editor)), L.T("Manage Sources"))),
                Item(L.T("Insert _Bibliography"), () =>
                {
                    // InsertBibliography returning false means nothing was inserted, and the user
                    // is told where the cursor needs to be.
                    if (!View.Editor.InsertBibliography())
                        SetMessage(L.T("Put the cursor in the text first: a bibliography does not go in a table, a header, a footer or a note."));
                    // Relayout and Focus run whether or not the insert succeeded.
                    View.Relayout();
                    View.Focus();
                }),
                Item(L.T("Citation St_yle…"), () => Go(() => CitationWindowAsync(new CitationStyleDialog(View.Editor)), L.T("Citation Style")))),
            Item(L.T("Book_mark…"), () => Go(() => BookmarkDialog.Show(this, View, SetMessage), L.T("Bookmark"))),
            Sub(L.T("Fields"),
                Item(L.T("_Field…"), () => Go(FieldAsync, L.T("Field")), "Ctrl+F9"),
                Item(L.T("Cross-_reference…"), () => Go(() => CrossReferenceDialog.Show(this, View, SetMessage), L.T("Cross-reference"))),
                Item(L.T("_Date Field (updates itself)"), () => InsertQuickField("DATE"), "Alt+Shift+D"),
                Item(L.T("_Time Field"), () => InsertQuickField("TIME"), "Alt+Shift+T"),
                Item(L.T("_Page Number Field"), () => InsertQuickField("PAGE"), "Alt+Shift+P"),
                new Separator(),
                Item(L.T("_Update Field"), () => UpdateFields(false), "F9"),
                Item(L.T("Update _All Fields"), () => UpdateFields(true)),
                Item(L.T("Toggle Field _Codes"), () => ToggleFieldCodes(false), "Shift+F9"),
                Item(L.T("Toggle All Field C_odes"), () => ToggleFieldCodes(true), "Alt+F9"),
                Item(L.T("_Lock Field"), () => LockField(true), "Ctrl+F11"),
                Item(L.T("Unloc_k Field"), () => LockField(false), "Ctrl+Shift+F11"),
                Item(L.T("_Next Field"), () => GoToField(true), "F11"),
                Item(L.T("Pre_vious Field"), () => GoToField(false), "Shift+F11"))));

        // The Format menu. The Line Spacing entries pass multipliers from 1 to 3 to Spacing. The
        // paragraph-space entries pass one named argument, before or after, with 12 to add space
        // or 0 to remove it. Change Case passes one of the Editor.CaseChange values.
        menu.Items.Add(Sub(L.T("F_ormat"),
            Item(L.T("_Bold"), () => View.Editor.ToggleBold(), "Ctrl+B"),
            Item(L.T("_Italic"), () => View.Editor.ToggleItalic(), "Ctrl+I"),
            Item(L.T("_Underline"), () => View.Editor.ToggleUnderline(), "Ctrl+U"),
            Item(L.T("_Font…"), () => new FontDialog(View).ShowDialog(this), "Ctrl+D"),
            new Separator(),
            Item(L.T("Align _Left"), () => Align(Alignment.Left), "Ctrl+L"),
            Item(L.T("_Centre"), () => Align(Alignment.Center), "Ctrl+E"),
            Item(L.T("Align _Right"), () => Align(Alignment.Right), "Ctrl+R"),
            Item(L.T("_Justify"), () => Align(Alignment.Justify), "Ctrl+J"),
            Item(L.T("_Numbering…"), () => Go(NumberingAsync, L.T("Numbering"))),
            Item(L.T("Define Ne_w Bullet…"), () => DefineBulletAsync()),
            Item(L.T("Restart Numbering at _1"), () =>
            {
                // A false result means the caret is not on a numbered item. It is reported in a
                // modal dialog, not on the status line, and the view is relaid out only when the
                // restart succeeded.
                if (!View.Editor.RestartNumbering(1))
                    MessageDialog.Show(this, L.T("Numbering"),
                        L.T("Put the cursor on a numbered item first."), MessageDialog.Buttons.Ok);
                else { View.Relayout(); View.Focus(); }
            }),
            Item(L.T("C_ontinue Previous List"), () =>
            {
                // Fails, with its own explanation, when the caret's item has no numbered list
                // above it to join; as with Restart, relayout and focus happen only on success.
                if (!View.Editor.ContinueNumbering())
                    MessageDialog.Show(this, L.T("Numbering"),
                        L.T("Put the cursor on a numbered item that has a numbered list above it to join."),
                        MessageDialog.Buttons.Ok);
                else { View.Relayout(); View.Focus(); }
            }),
            Item(L.T("Set Numbering _Value…"), () => Go(SetNumberingValueAsync, L.T("Numbering"))),
            Item(L.T("_Heading Numbering…"), () => Go(HeadingNumberingAsync, L.T("Heading numbering"))),
            Item(L.T("Footnotes and En_dnotes…"), () => Go(FootnotesAsync, L.T("Footnotes"))),
            Sub(L.T("Line _Spacing"),
                Item(L.T("Single"), () => Spacing(1)),
                Item("1.15", () => Spacing(1.15)),
                Item("1.5", () => Spacing(1.5)),
                Item(L.T("Double"), () => Spacing(2)),
                Item("2.5", () => Spacing(2.5)),
                Item("3.0", () => Spacing(3)),
                new Separator(),
                Item(L.T("Add Space _Before Paragraph (12 pt)"), () => SpaceAround(before: 12)),
                Item(L.T("Remove Space Before Paragraph"), () => SpaceAround(before: 0)),
                Item(L.T("Add Space _After Paragraph (12 pt)"), () => SpaceAround(after: 12)),
                Item(L.T("Remove Space After Paragraph"), () => SpaceAround(after: 0))),
            Item(L.T("_Paragraph…"), () => new ParagraphDialog(View).ShowDialog(this)),
            Item(L.T("Pic_ture…"), () => Go(PictureSizeAsync, L.T("Picture"))),
            Item(L.T("Picture Position…"), () => Go(PicturePositionAsync, L.T("Picture Position"))),
            new Separator(),
            NewStyleMenu(),
            SeriesThemeMenu(),
            Item(L.T("Colu_mns…"), () => Go(ColumnsAsync, L.T("Columns"))),
            Item(L.T("Borders _and Shading…"), () => Go(BordersAsync, L.T("Borders and shading"))),
            Item(L.T("Tabs…"), () => Go(TabsAsync, L.T("Tabs"))),
            Item(L.T("Drop Cap…"), () => Go(DropCapAsync, L.T("Drop cap"))),
            Sub(L.T("Chang_e Case"),
                Item(L.T("UPPERCASE"), () => ChangeCase(Editor.CaseChange.Upper)),
                Item(L.T("lowercase"), () => ChangeCase(Editor.CaseChange.Lower)),
                Item(L.T("Sentence case"), () => ChangeCase(Editor.CaseChange.Sentence)),
                Item(L.T("Title Case"), () => ChangeCase(Editor.CaseChange.Title)),
                Item(L.T("tOGGLE cASE"), () => ChangeCase(Editor.CaseChange.Toggle))),
            Item(L.T("Clear Formattin_g"), () => { View.Editor.ClearCharacterFormatting(); View.Focus(); }, "Ctrl+Space"),
            Item(L.T("Clear All Formatting"), () => { View.Editor.ClearAllFormatting(); View.Focus(); }),
            new Separator(),
            Item(L.T("Copy Format (take the look of this text)"), CopyFormatting, "Ctrl+Alt+C"),
            Item(L.T("Paste Format (give that look to this text)"), PasteFormatting, "Ctrl+Alt+V"),
            new Separator(),
            Item(L.T("Page Setup…"), () => new PageSetupDialog(View).ShowDialog(this))));

        // Bound to Ctrl+Shift+E through Traced, HotKey and InputGesture in the same way as the
        // Navigator item. Unlike the other toggles, no IsChecked is set here, so it starts
        // unchecked.
        _trackItem = new SwMenuItem
        {
            Header = L.T("_Track Changes  (record what I change)"),
            Command = new Cmd(Traced("Ctrl+Shift+E", ToggleTrackChanges)),
            ToggleType = MenuItemToggleType.CheckBox,
            HotKey = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+Shift+E")),
            InputGesture = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+Shift+E"))
        };
        // Checked from _prefs.ShowComments; the click goes to ToggleComments.
        _commentsItem = new SwMenuItem
        {
            Header = L.T("Changes and Comments _Pane (beside the page)"),
            Command = new Cmd(ToggleComments),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _prefs.ShowComments
        };

        // The Review menu: moving through changes and accepting or rejecting them one at a time or
        // all at once, then the comment commands, proofing and language tools, and Read Aloud.
        menu.Items.Add(Sub(L.T("_Review"),
            _trackItem,
            new Separator(),
            Item(L.T("_Next Change or Comment"), NextChange, "Alt+N"),
            Item(L.T("Pre_vious Change or Comment"), PreviousChange, "Alt+P"),
            Item(L.T("_Accept This Change"), () => ReviewOne(true)),
            Item(L.T("_Reject This Change"), () => ReviewOne(false)),
            new Separator(),
            Item(L.T("Accept All Change_s…"), () => Go(() => ReviewEverythingAsync(true), L.T("Accept all"))),
            Item(L.T("Reject A_ll Changes…"), () => Go(() => ReviewEverythingAsync(false), L.T("Reject all"))),
            new Separator(),
            Item(L.T("New _Comment…"), () => Go(NewCommentAsync, L.T("Comment")), "Ctrl+Alt+M"),
            Item(L.T("Mar_k Comment as Done / Reopen"), () =>
            {
                // Gets the ids of the comments that cover the caret; overlapping comments can give
                // more than one.
                var ids = View.Editor.CommentsAtCaret();
                // With no comment at the caret, the status line says so and nothing is toggled.
                if (ids.Count == 0)
                {
                    SetMessage(L.T("The caret is not on a comment."));
                    return;
                }
                // When several comments cover the caret, only the first id in the list is marked
                // done or reopened.
                ToggleCommentDone(ids[0]);
            }),
            Item(L.T("_Edit the Comment at the Caret…"), () => Go(EditCommentAsync, L.T("Comment"))),
            Item(L.T("_Delete the Comment at the Caret"), DeleteCommentAtCaret),
            Item(L.T("Repl_y to the Comment at the Caret…"), () => Go(ReplyToCommentAsync, L.T("Reply"))),
            Item(L.T("Delete All Resolved Co_mments…"), () => Go(DeleteResolvedAsync, L.T("Delete resolved"))),
            _commentsItem,
            new Separator(),
            Item(L.T("Set Proofing Lang_uage…"), () => Go(SetLanguageAsync, L.T("Language"))),
            Item(L.T("Check Accessi_bility…"), () => Go(CheckAccessibilityAsync, L.T("Accessibility"))),
            Item(L.T("P_icture Descriptions…"), () => PictureListAsync()),
            new Separator(),
            Item(L.T("T_hesaurus…"), () => Go(ThesaurusAsync, L.T("Thesaurus")), "Shift+F7"),
            Item(L.T("Dictionaries and Lan_guages…"), () => Go(DictionariesAsync, L.T("Dictionaries"))),
            new Separator(),
            Item(L.T("Read Al_oud (the system's voices, from the cursor)"), ToggleReadAloud, "Ctrl+Alt+Space")));

        // The Tools menu. On Windows the Dictate item is labelled as Windows voice typing and
        // given the "Win+H" shortcut string. On other systems it has a plain label and no
        // shortcut, and both versions call Dictate.
        menu.Items.Add(Sub(L.T("_Tools"),
            Item(L.T("_Spelling…"), () => new SpellingDialog(View).ShowDialog(this), "F7"),
            Item(L.T("P_unctuation…"), () => new PunctuationDialog(View).ShowDialog(this)),
            Item(L.T("Word L_ist…"), () => new WordListDialog(View).ShowDialog(this)),
            _spellItem, _punctItem,
            // Voice typing is the operating system's to give; on Windows it is Win+H.
            OperatingSystem.IsWindows() ? Item(L.T("_Dictate (Windows voice typing)"), Dictate, "Win+H") : Item(L.T("Dictate…"), Dictate),
            Item(L.T("_Clean Hidden Characters"), () =>
            {
                // CleanDocument returns a report object, and its ToString text is what the user
                // sees.
                var report = View.Editor.CleanDocument();
                // The report goes to the status line, not to a dialog.
                SetMessage(report.ToString());
                // Focus goes back to the page so that typing can continue straight away.
                View.Focus();
            }),
            Item(L.T("Convert a _Folder…"), () => Go(ConvertFolderAsync, L.T("Convert a folder"))),
            Item(L.T("_Word Count"), () => MessageDialog.Show(this, L.T("Word Count"),
                WordCountText(), MessageDialog.Buttons.Ok)),
            Item(L.T("H_yphenation…"), () => Go(HyphenationAsync, L.T("Hyphenation"))),
            LanguageMenu(),
            KeyboardMenu(),
            new Separator(),
            Item(L.T("Pr_eferences…"), () => Go(PreferencesAsync, L.T("Preferences")))));

        // Publish: the commands for getting a finished book out of the document. The generic export
        // commands stay under File → Export.
        menu.Items.Add(Sub(L.T("Pu_blish"),
            Item(L.T("_Publishing Destination…"), () => PublishAsync(export: false)),
            Item(L.T("_Large Print Edition…"), () => LargePrintAsync()),
            Item(L.T("Cover _Wrap…"), () => CoverWrapAsync()),
            Item(L.T("_Export for Destination…"), () => PublishAsync(export: true))));

        // Shown on Windows only: whether the program is listed in "Open with".
        var openWith = new SwMenuItem
        {
            Name = "HelpOpenWith",
            Header = L.T("Show TorsaLio in Windows \"_Open with\""),
            Command = new Cmd(ToggleWindowsRegistration), ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = TorsaLio.Platform.WindowsRegistration.IsRegistered()
        };
        // The Open-with item and its separator are built on every system, and this separator sits
        // just above the item in the Help menu.
        var openWithSep = new Separator();
        // The chained assignment sets both IsVisible values to the same result, so on other
        // systems the item and its separator stay in the menu but are hidden.
        openWith.IsVisible = openWithSep.IsVisible = OperatingSystem.IsWindows();
        // The Help menu. Several entries, such as the user guide, what's new and privacy, come
        // from helper methods, and the Open-with pair is added last.
        menu.Items.Add(Sub(L.T("_Help"),
            Item(L.T("_Quick Start Guide"), () => Go(QuickStartAsync, L.T("Quick Start Guide"))),
            UserGuideItem(), WhatsNewItem(),
            Item(L.T("_Licence and Notices…"), () => Go(() => LegalDialog.Show(this), L.T("Licence and Notices"))),
            PrivacyItem(),
            Item(L.T("_About TorsaLio"), () => Go(LicenceWindowAsync, L.T("About TorsaLio"))),
            openWithSep, openWith));
        // Runs only after every menu and item above has been created.
        ApplyAlsoKeys();
        // The last step, run once the whole bar, including the item from ReadModeMenuItem in the
        // View menu, is in place.
        ReadModeAfterMenuBuilt();
    }
}
