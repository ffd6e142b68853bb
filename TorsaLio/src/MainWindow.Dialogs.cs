/*
 * Opens the main window's dialogs for contents, pictures, preferences, recovery of unsaved work,
 * the start window, folder conversion, word counts, tables, sorting, language and accessibility,
 * and applies what each one returns to the editor. Most handlers share one pattern: await a
 * dialog, stop when it returns null, call the matching Editor method, and only when that succeeds
 * relayout, repaint and report in the status line. The recovery methods build on one another:
 * AskAboutWaitingWorkAsync and StartAsync lead into RecoverAsync, which hands a chosen file to
 * RecoverPathAsync, and NudgeIfRecoveryWaiting refreshes the recovery bar from Recovery.Waiting
 * afterwards. Nearly every path ends by returning keyboard focus to the page view.
 */
namespace TorsaLio.UI {
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Avalonia.Threading;
    using Avalonia.Markup.Xaml;
    using TorsaLio.Editing;
    using TorsaLio.Io;
    using TorsaLio.L10n;
    using TorsaLio.Layout;
    using TorsaLio.Model;
    using TorsaLio.Platform;
    using TorsaLio.Publishing;
    using TorsaLio.Text;
    using TorsaLio.Tools;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    public partial class MainWindow : Window {
        /// <summary>
        /// Inserts or refreshes the table of contents. A document that already holds a plain
        /// contents field is refreshed at once with three heading levels and no dialog; otherwise
        /// the dialog picks the number of levels. The layout callback relayouts before handing back
        /// the layout, so the contents can be built from current page positions.
        /// </summary>
        async Task InsertContentsAsync() {
            // A plain contents field is one with no caption label that is neither an index nor a
            // bibliography; only the first such paragraph is considered.
            TocFieldSpec ours = View.Editor.Document.Paragraphs
                .FirstOrDefault(p => p.TocField is { CaptionLabel: null, IsIndex: false, IsBibliography: false })?.TocField;
            // The dialog is skipped only when that field exists and Contents.IsOwnField reports
            // false for it.
            if (ours != null && !Contents.IsOwnField(ours)) {
                Contents.InsertOrUpdate(View.Editor, () => { View.Relayout(); return View.Layout; }, 3);
                View.Focus(NavigationMethod.Unspecified);
                return;
            }
            int? chosen = await ContentsDialog.Show(this);
            // A null from the dialog means it was cancelled, so the document is left alone.
            if (chosen == null) return;
            Contents.InsertOrUpdate(View.Editor, () => { View.Relayout(); return View.Layout; }, chosen.Value);
            View.Relayout();
            View.InvalidateVisual();
            // Tn chooses the singular or plural wording from the count, so 1 gives "1 heading
            // level" and 3 gives "3 heading levels".
            SetMessage(TorsaLio.L10n.L.Tn(chosen.Value, "Contents inserted, {0} heading level.", "Contents inserted, {0} heading levels."));
        }

        /// <summary>
        /// Sizes the picture the caret is touching, lets the author place a
        /// floating one, and sets or clears its accessibility description and
        /// decorative mark.
        /// </summary>
        async Task PictureSizeAsync() {
            // An inline picture beside the caret and a floating frame under it are both looked up,
            // and either one is enough to go on.
            Editor editor = View.Editor;
            (TorsaLio.Model.Run Run, int Start, int Length)? located = editor.PictureAtCaret();
            (FloatingFrame Frame, int Start)? framed = editor.FloatingPictureAtCaret();
            if (located == null && framed == null) {
                await MessageDialog.Show(this, TorsaLio.L10n.L.T("Picture"), TorsaLio.L10n.L.T("Put the caret next to a picture first — click just before or just after it, or click the picture — and then set its size and how the text wraps."), MessageDialog.Buttons.Ok);
                return;
            }
            // The inline picture's own size comes first; the floating frame's size is used only
            // when no inline picture was found.
            double naturalWidth = located?.Run.Image?.WidthPt ?? framed.Value.Frame.Width;
            double naturalHeight = located?.Run.Image?.HeightPt ?? framed.Value.Frame.Height;
            ImageData image = located?.Run.Image ?? framed.Value.Frame.Image;
            // Only a floating frame carries a wrap setting; an inline picture counts as
            // WrapKind.None.
            WrapKind wrapNow = framed?.Frame.Wrap ?? WrapKind.None;
            // The width of the room the picture can take is given to the dialog and again to
            // ApplyPictureSettings, so both work against the same limit.
            double column = editor.PictureRoom().Width;
            (int pixelWidth, int pixelHeight) = image.PixelSize();
            // Pixels are turned into points at 96 pixels per inch and 72 points per inch, so a 960
            // by 640 pixel image gives 720 by 480 pt. A zero or negative pixel count gives 0.
            double nativeWidth = pixelWidth > 0 ? pixelWidth * 72.0 / 96.0 : 0, nativeHeight = pixelHeight > 0 ? pixelHeight * 72.0 / 96.0 : 0;
            PictureDialog.Size chosen = await PictureDialog.Show(this, naturalWidth, naturalHeight, column, nativeWidth, nativeHeight, wrapNow, image.Description, image.Decorative);
            if (chosen == null) return;
            (bool wrapChanged, bool sized, bool describedChanged) = editor.ApplyPictureSettings(chosen.Wrap, chosen.WidthPt, chosen.HeightPt, chosen.Description, chosen.Decorative, column);
            // When the wrapping cannot be changed the method stops here, without relayout or
            // repaint.
            if (!wrapChanged) { SetMessage(TorsaLio.L10n.L.T("The picture's wrapping could not be changed.")); return; }
            if (!sized) SetMessage(TorsaLio.L10n.L.T("The picture's size could not be changed."));
            if (!describedChanged) SetMessage(TorsaLio.L10n.L.T("The picture's description could not be changed."));
            View.Relayout();
            View.InvalidateVisual();
            // A null Wrap in the result falls back to wrapNow, so the message reports the current
            // wrapping. The last clause says decorative first, then described when the description
            // is not empty, and otherwise that no description is set.
            SetMessage(TorsaLio.L10n.L.T("Picture {0} × {1} {2}, ", Ui.Len(chosen.WidthPt), Ui.Len(chosen.HeightPt), Ui.U) + (chosen.Wrap.GetValueOrDefault(wrapNow) == WrapKind.None ? TorsaLio.L10n.L.T("in line with the text") : TorsaLio.L10n.L.T("floating — drag it where you want it")) + (chosen.Decorative ? TorsaLio.L10n.L.T("; decorative, skipped by a screen reader.") : chosen.Description.Length > 0 ? TorsaLio.L10n.L.T("; described.") : TorsaLio.L10n.L.T("; no description yet.")));
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Shows the preferences dialog and gives it one callback per setting, so each change takes
        /// effect while the dialog is still open.
        /// </summary>
        async Task PreferencesAsync() {
            // The autosave callback always stops the timer first. Zero seconds leaves it stopped;
            // a positive value sets the new interval and restarts the timer only when the document
            // has unsaved changes.
            await PreferencesDialog.Show(this, _prefs, SetTheme, on => { if (_prefs.SpellCheck != on) ToggleSpell(); }, on => View.Editor.SmartTyping = on, name => { View.Editor.Author = name; SyncNameButton(); }, unit => ApplyUnit(unit), on => { ApplyToolbarLabels(); _labelsItem.IsChecked = on; }, secs => { _autosave.Stop(); if (secs > 0) { _autosave.Interval = TimeSpan.FromSeconds(secs); if (View.Editor.IsDirty) _autosave.Start(); } });
            SyncNameButton();
            // A new document takes the paper the printer laid out for; a paper
            // this computer cannot describe leaves last session's standing.
            try { PaperSize.NewDocument = _prefs.EffectivePaper; } catch { }
            // The menu check marks are read back from the preferences after the dialog closes, so
            // they match whatever was changed inside it.
            _labelsItem.IsChecked = _prefs.ToolbarLabels;
            _splashItem.IsChecked = _prefs.ShowSplash;
            _startItem.IsChecked = _prefs.ShowStartWindow;
            _pastePreviewItem.IsChecked = _prefs.PastePreview;
            _spellItem.IsChecked = _prefs.SpellCheck;
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Asks which of the unsaved pieces to open, and opens the chosen one
        /// as a fresh copy without a destination. Answers whether one opened;
        /// a refusal to replace the open document, a failure to read, or
        /// picking none at all leaves everything as it was.
        /// </summary>
        async Task<bool> RecoverAsync() {
            // With nothing waiting, the recovery bar is hidden as well, so it cannot keep pointing
            // at work that no longer exists.
            if (Recovery.Waiting().Count == 0) {
                SetMessage(TorsaLio.L10n.L.T("Nothing is waiting: every document was either saved or closed with nothing unsaved in it."));
                this.FindControl<Border>("RecoveryBar").IsVisible = false;
                return false;
            }
            var outcome = await RecoveryDialog.Show(this);
            string path = outcome.Recover;
            // A null path means nothing was picked for opening. The bar is refreshed from the
            // current waiting list, and any message the dialog returned is shown.
            if (path == null) {
                NudgeIfRecoveryWaiting();
                if (!string.IsNullOrEmpty(outcome.Said)) SetMessage(outcome.Said);
                View.Focus(NavigationMethod.Unspecified);
                return false;
            }
            return await RecoverPathAsync(path);
        }
        /// <summary>
        /// Opens a recovered file as an unsaved copy. It returns false, changing nothing, when
        /// replacing the open document is refused or when the file cannot be opened; FilePath and
        /// the recovery fields are set only after a successful open.
        /// </summary>
        async Task<bool> RecoverPathAsync(string path) {
            ReplaceConsent consent = await MayReplaceAsync();
            if (consent == null) return false;
            if (!await OpenPathAsync(path, consent)) return false;
            // The open document is a copy, not the file it was saved from: it
            // has no destination, so a plain Save opens Save As.
            View.Editor.Document.FilePath = null;
            _autosavedTo.Forget();
            // The copy's suggested name is the recovered file's display name plus .docx, in the
            // recovered file's folder.
            _copyOf = Path.Combine(Path.GetDirectoryName(path) ?? "", Recovery.DisplayName(new FileInfo(path)) + ".docx");
            // Only a file inside the recovery folder is remembered as the source and passed to
            // RecoveryNames.Claim; a file from elsewhere leaves _recoveredFrom null.
            _recoveredFrom = Recovery.IsInFolder(path) ? path : null;
            if (_recoveredFrom != null) TorsaLio.Io.RecoveryNames.Claim(_recoveredFrom);
            UpdateTitle();
            this.FindControl<Border>("RecoveryBar").IsVisible = false;
            SetMessage(TorsaLio.L10n.L.T("Recovered a copy — use Save As to put it somewhere you will find it again."));
            return true;
        }
        /// <summary>
        /// Shows the recovery bar above the page when files are waiting, naming
        /// the newest by its document title, and hides it when nothing is.
        /// </summary>
        void NudgeIfRecoveryWaiting() {
            // Waiting is read again on every call, so the bar always reflects the files that exist
            // at that moment.
            var waiting = Recovery.Waiting();
            var bar = this.FindControl<Border>("RecoveryBar");
            if (waiting.Count == 0) { bar.IsVisible = false; return; }
            // The first entry of the list is the one named as the newest.
            var newest = waiting[0];
            // The time is formatted with the interface language's culture, for example "3 Mar
            // 14:05".
            string when = newest.LastWriteTime.ToString("d MMM HH:mm", TorsaLio.L10n.L.Culture);
            string text = waiting.Count == 1
                ? TorsaLio.L10n.L.T("Unsaved work from an earlier session is waiting: “{0}”, {1}.", Recovery.DisplayName(newest), when)
                : TorsaLio.L10n.L.T("{0} pieces of unsaved work are waiting, the newest “{1}” from {2}.", waiting.Count, Recovery.DisplayName(newest), when);
            this.FindControl<TextBlock>("RecoveryText").Text = text;
            bar.IsVisible = true;
            // The announcement names the work and how to reach it, so a screen
            // reader does not have to find the bar by its place in the window.
            SetMessage(text + TorsaLio.L10n.L.T(" File ▸ Recover Unsaved Work, or the button above the page."));
        }

        /// <summary>
        /// Asks about work a previous session left behind. Recovering opens a
        /// single waiting piece as a copy; with more than one, the list is shown.
        /// </summary>
        async Task<bool> AskAboutWaitingWorkAsync() {
            // Nothing waiting returns false before any dialog appears.
            var waiting = Recovery.Waiting();
            if (waiting.Count == 0) return false;
            var newest = waiting[0];
            string when = newest.LastWriteTime.ToString("d MMM HH:mm", L.Culture);
            string message = waiting.Count == 1
                ? L.T("TorsaLio was closed with unsaved work: “{0}”, last kept {1}.", Recovery.DisplayName(newest), when)
                : L.T("TorsaLio was closed with {0} pieces of unsaved work, the newest “{1}”, last kept {2}.", waiting.Count, Recovery.DisplayName(newest), when);
            int choice = await ChoiceDialog.Show(this, L.T("Unsaved work is waiting"), message + L.T("\n\nRecover it now? It opens as a copy; Save As then puts it where you will find it."),
                L.T("Recover it"), waiting.Count == 1 ? L.T("Show It…") : L.T("Show Them…"), L.T("Not now"));
            // The buttons are indexed in order: 0 is Recover it, 1 is Show, 2 is Not now.
            if (choice == 2) return false;
            // Recover it with exactly one piece opens that file straight away. Recover it with
            // several pieces, or Show, opens the recovery list through RecoverAsync.
            bool opened = choice == 0 && waiting.Count == 1
                ? await RecoverPathAsync(waiting[0].FullName)
                : await RecoverAsync();
            // The bar is refreshed only after something opened; the other paths either leave it as
            // it was or refresh it inside RecoverAsync.
            if (opened) NudgeIfRecoveryWaiting();
            View.Focus(NavigationMethod.Unspecified);
            return opened;
        }

        /// <summary>
        /// The start window: a chance to choose the language first, the recent
        /// files, or a file to open or convert. Recent files that no longer
        /// exist are left out of the list.
        /// </summary>
        async Task StartAsync() {
            // Recent files are filtered with File.Exists when the window opens, so a file deleted
            // since the last session is left out of the list.
            var recent = _prefs.RecentFiles.Where(File.Exists).ToList();
            var waiting = Recovery.Waiting().Count;
            // A language picked here is saved and applied at once, so the rest of the start window
            // and later dialogs use it.
            var r = await StartWindow.Show(this, recent, _prefs.ShowStartWindow, waiting,
                tag => { _prefs.Language = tag; _prefs.Save(); L.SetLanguage(tag); });
            // Preferences are written only when the show-again box was changed.
            if (r.ShowAgain != _prefs.ShowStartWindow) { _prefs.ShowStartWindow = r.ShowAgain; _prefs.Save(); }
            switch (r.What) {
                case StartWindow.Choice.Convert: await ConvertFolderAsync(); break;
                case StartWindow.Choice.Open: await OpenAsync(); break;
                case StartWindow.Choice.Recent: if (r.Path != null) await OpenPathAsync(r.Path); break;
                case StartWindow.Choice.Recover: await RecoverAsync(); break;
            }
            NudgeIfRecoveryWaiting();
            View.Focus(NavigationMethod.Unspecified);
        }

        /// <summary>
        /// Converts a whole folder to another format, keeping the folders,
        /// producing the conversion report and offering to open it. Runs in the
        /// background, so the window stays responsive; the report opens here
        /// only when the current document is untouched, otherwise in a new window.
        /// </summary>
        async Task ConvertFolderAsync() {
            // The dialog starts in the folder used last; null means cancelled.
            var job = await ConvertFolderDialog.Show(this, _prefs.LastDirectory);
            if (job == null) return;
            // The target format and the report format each pass the publishing check on their own,
            // and refusing either one stops the conversion before any file is touched.
            if (FileFormats.IsPublicationOutput(job.Target) && !await PublishingAllowedAsync(L.T("Converting a folder to {0}", job.Target))) return;
            if (FileFormats.IsPublicationOutput(job.ReportExtension) && !await PublishingAllowedAsync((job.ReportExtension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? L.T("A PDF conversion report") : PublicationOutputName(job.ReportExtension)))) return;
            // The formatter is read on the UI thread and captured here, so the background task
            // never touches the view.
            AvaloniaLineFormatter formatter = View.Formatter;
            SetMessage(L.T("Converting {0}…", job.Source));
            BatchResult result;
            try {
                // The per-file progress callback runs on the worker thread, so each status update
                // is posted back to the UI thread.
                result = await Task.Run(() => BatchConvert.Run(job.Source, job.Output, job.Target, formatter, job.Recurse,
                    name => Dispatcher.UIThread.Post(() => SetMessage(L.T("Converting ") + name + "…"))));
            } catch (Exception ex) {
                SetMessage(TorsaLio.L10n.L.T("Conversion failed."));
                await MessageDialog.Show(this, TorsaLio.L10n.L.T("Conversion"), TorsaLio.L10n.L.T("The conversion could not run: ") + ex.Message, MessageDialog.Buttons.Ok);
                return;
            }
            // The time stamp in the report's file name gives each run a separate report file in
            // the output folder.
            string reportPath = Path.Combine(job.Output, "Conversion-report_" + PressTime.Stamp() + job.ReportExtension);
            try {
                // The report document is built here and only the save runs in the background. If
                // writing fails, the dialog still gives the converted count and the method ends
                // without offering the report.
                Document reportDoc = BatchConvert.Report(result);
                await Task.Run(() => FileFormats.Save(reportDoc, reportPath, formatter));
            } catch (Exception ex) {
                await MessageDialog.Show(this, TorsaLio.L10n.L.T("Conversion"), TorsaLio.L10n.L.T("{0} of {1} files converted, but the report could not be written: {2}", result.Converted, result.Items.Count, ex.Message), MessageDialog.Buttons.Ok);
                return;
            }
            // The counts of failed files and of files with notes are added only when they are
            // above zero.
            string summary = TorsaLio.L10n.L.T("{0} of {1} converted to {2}.", result.Converted, result.Items.Count, job.Target)
                + (result.Failed > 0 ? " " + TorsaLio.L10n.L.T("{0} could not be read.", result.Failed) : "")
                + (result.WithNotes > 0 ? " " + TorsaLio.L10n.L.T("{0} with something to report.", result.WithNotes) : "")
                + "\n\n" + TorsaLio.L10n.L.T("The report is {0} in the destination folder.", Path.GetFileName(reportPath));
            SetMessage(TorsaLio.L10n.L.T("Converted {0} of {1}; report written.", result.Converted, result.Items.Count));
            if (await MessageDialog.Show(this, TorsaLio.L10n.L.T("Conversion"), summary + TorsaLio.L10n.L.T("\n\nOpen the report now?"), MessageDialog.Buttons.YesNo) == MessageDialog.Result.Yes) {
                // The report replaces the open document only when that document is untouched;
                // otherwise it opens in a separate window so no work is put at risk.
                if (DocumentSwap.IsUntouched(View.Editor)) await OpenPathAsync(reportPath);
                else StartAnotherWindow(reportPath);
            }
        }
        /// <summary>
        /// The figures the word count shows: pages, words, characters,
        /// paragraphs and lines, with the notes and the selection when there
        /// are any.
        /// </summary>
        string WordCountText() {
            Document doc = View.Editor.Document;
            // Lines are counted across every laid-out page, leaving out band lines, so the figure
            // depends on the current layout.
            int lines = View.Layout.Pages.Sum(pg => pg.Lines.Count(l => !l.IsBand));
            var t = new System.Text.StringBuilder();
            // "N0" groups thousands in the current culture, so 12345 words shows as "12,345" under
            // en-US.
            t.Append(TorsaLio.L10n.L.T("Pages: {0}", View.Layout.PageCount.ToString("N0"))).Append('\n')
             .Append(TorsaLio.L10n.L.T("Words: {0}", doc.WordCount().ToString("N0"))).Append('\n')
             .Append(TorsaLio.L10n.L.T("Characters (no spaces): {0}", doc.CharacterCountNoSpaces().ToString("N0"))).Append('\n')
             .Append(TorsaLio.L10n.L.T("Characters (with spaces): {0}", doc.CharacterCount().ToString("N0"))).Append('\n')
             .Append(TorsaLio.L10n.L.T("Paragraphs: {0}", doc.ParagraphCount().ToString("N0"))).Append('\n')
             .Append(TorsaLio.L10n.L.T("Lines: {0}", lines.ToString("N0")));
            int notes = doc.NoteWordCount();
            // The notes line appears only when the notes hold words, and adds them to the body's
            // word count; 900 body words and 100 note words give "1,000".
            if (notes > 0) t.Append('\n').Append(TorsaLio.L10n.L.T("With the footnotes and endnotes: {0} words", (doc.WordCount() + notes).ToString("N0")));
            string selected = View.Editor.SelectedText();
            // Selection figures are added only when some text is selected. Non-whitespace
            // characters are counted with char.IsWhiteSpace, and the with-spaces figure is the
            // plain length of the selected string.
            if (selected.Length > 0) {
                t.Append("\n\n").Append(TorsaLio.L10n.L.T("Selected: {0} words, {1} characters (no spaces), {2} with spaces",
                    Document.WordsIn(selected).ToString("N0"), selected.Count(ch => !char.IsWhiteSpace(ch)).ToString("N0"), selected.Length.ToString("N0")));
            }
            return t.ToString();
        }
        /// <summary>
        /// Converts the selected paragraphs into a table, choosing the
        /// separator and the number of columns.
        /// </summary>
        async Task ConvertTextToTableAsync() {
            Editor editor = View.Editor;
            // Starting inside a table is refused before the dialog opens.
            if (editor.Cell != null) {
                await MessageDialog.Show(this, L.T("Convert Text to Table"), L.T("The cursor is already in a table. Select the paragraphs to convert first."), MessageDialog.Buttons.Ok);
                View.Focus(NavigationMethod.Unspecified);
                return;
            }
            // The paragraph count includes both ends, so a selection from paragraph 4 to paragraph
            // 6 gives 3.
            int paragraphs = editor.Selection.End.Paragraph - editor.Selection.Start.Paragraph + 1;
            // true asks the dialog for text-to-table with the paragraph count;
            // ConvertTableToTextAsync passes false and 0 for the reverse.
            var result = await ConvertTextDialog.Show(this, true, paragraphs);
            if (result is { } chosen) {
                // When ConvertTextToTable returns false, no relayout is done and the dialog
                // explains which paragraphs can be converted.
                if (editor.ConvertTextToTable(chosen.Separator, chosen.Columns)) {
                    View.Relayout();
                    View.InvalidateVisual();
                    SetMessage(L.T("Converted to a table."));
                } else {
                    await MessageDialog.Show(this, L.T("Convert Text to Table"), L.T("Select plain paragraphs — none that carries a table or a section break — and try again."), MessageDialog.Buttons.Ok);
                }
            }
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Turns the table the cursor is in back into paragraphs, with the
        /// separator chosen.
        /// </summary>
        async Task ConvertTableToTextAsync() {
            Editor editor = View.Editor;
            if (editor.Cell == null) {
                await MessageDialog.Show(this, L.T("Convert Table to Text"), NotInTable, MessageDialog.Buttons.Ok);
                View.Focus(NavigationMethod.Unspecified);
                return;
            }
            // Only the separator of the result is used in this direction.
            var text = await ConvertTextDialog.Show(this, false, 0);
            if (text is { } chosen) {
                if (editor.ConvertTableToText(chosen.Separator)) {
                    View.Relayout();
                    View.InvalidateVisual();
                    SetMessage(L.T("Converted to text."));
                }
            }
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Sorts the selection: the table's body rows when the caret is in one,
        /// otherwise the plain paragraphs selected.
        /// </summary>
        async Task SortAsync() {
            Editor editor = View.Editor;
            // The column count chooses the mode: a located cell gives the table's columns and a
            // table sort, while no cell, or one that cannot be located, gives 0 and a paragraph
            // sort.
            int columns = editor.Cell != null && editor.Document.LocateCell(editor.Cell) is { } located ? located.table.ColumnCount : 0;
            (int Column, SortKeyKind Kind, bool Descending, bool WithinRows)? result =
                await SortDialog.Show(this, columns);
            if (result is { } chosen) {
                bool done = columns > 0
                    ? editor.SortTable(chosen.Column - 1, chosen.Kind, chosen.Descending, chosen.WithinRows)   // the dialog counts columns from 1, SortTable from 0
                    : editor.SortParagraphs(chosen.Kind, chosen.Descending);
                if (done) {
                    View.Relayout();
                    View.InvalidateVisual();
                    SetMessage(TorsaLio.L10n.L.T("Sorted."));
                } else {
                    // The failure message follows the same mode, giving the table's row
                    // requirement or the paragraph requirement.
                    await MessageDialog.Show(this, L.T("Sort"), columns > 0 ? L.T("The table needs two rows below its header to sort.") : L.T("Select two or more plain paragraphs to sort — none that carries a table or a section break."), MessageDialog.Buttons.Ok);
                }
            }
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Places the floating picture the cursor is on, horizontally and
        /// vertically, by reference, alignment and offset.
        /// </summary>
        async Task PicturePositionAsync() {
            Editor editor = View.Editor;
            // Only a floating picture can be positioned; an inline one follows its paragraph's
            // alignment.
            var located = editor.FloatingPictureAtCaret();
            if (located == null) {
                await MessageDialog.Show(this, L.T("Picture Position"), L.T("Put the cursor on a floating picture first — one the text wraps around, or that sits over or behind it. A picture in line with the text moves with its paragraph's alignment."), MessageDialog.Buttons.Ok);
                View.Focus(NavigationMethod.Unspecified);
                return;
            }
            // Item1 is the floating frame, which the dialog reads for the current placement.
            PositionDialog.Result chosen = await PositionDialog.Show(this, located.Value.Item1);
            if (chosen != null) {
                // Both axes are applied in one call, each as a reference, an alignment and an
                // offset.
                if (editor.SetPicturePlacement(chosen.HRef, chosen.HAlign, chosen.HOffset, chosen.VRef, chosen.VAlign, chosen.VOffset)) {
                    View.Relayout();
                    View.InvalidateVisual();
                    SetMessage(L.T("Picture placed."));
                }
            }
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Sets the language of the selection — what the spell checker keys on —
        /// with an option for text that must not be checked at all.
        /// </summary>
        async Task SetLanguageAsync() {
            Editor editor = View.Editor;
            // The selection's effective format gives the dialog the current language and the
            // no-proofing state, next to the document's own language and the languages a spell
            // checker exists for.
            ResolvedRunFormat resolved = editor.EffectiveRunFormat();
            IReadOnlyList<string> available = SpellCheckers.SupportedLanguages();
            (string Language, bool NoProof)? result =
                await LanguageDialog.Show(this, editor.Document.Info.Language, resolved.Language, resolved.NoProof, available);
            if (result is { } chosen) {
                // Only Language and NoProof are set in the new run format; the selection's other
                // formatting is left as it was.
                editor.ApplyRunFormat(new RunFormat { Language = chosen.Language, NoProof = chosen.NoProof });
                // Cached spelling results are cleared before the relayout, so words are checked
                // again under the new language.
                View.ClearSpellingCache();
                View.Relayout();
                View.InvalidateVisual();
                // An empty language is reported as following the document's language.
                SetMessage(chosen.NoProof ? L.T("The selection is not checked for spelling.") : chosen.Language is { Length: > 0 } ? L.T("The selection is marked as {0}.", chosen.Language) : L.T("The selection follows the document's language."));
            }
            View.Focus(NavigationMethod.Unspecified);
        }

        /// <summary>
        /// Every picture and drawing in the document in one navigable list.
        /// </summary>
        async Task PictureListAsync() {
            // The dialog is given the view itself, so it can work on the view directly while it is
            // open.
            var dialog = new PictureListDialog(View);
            await dialog.ShowDialog(this);
            // A message the dialog leaves behind is shown in the status line once it closes.
            if (dialog.Message is { } message) SetMessage(message);
            View.Focus(NavigationMethod.Unspecified);
        }
        /// <summary>
        /// Runs the accessibility check on the current document and lists its findings. When a
        /// finding is chosen, the dialog returns its body paragraph number, and the caret moves
        /// there and is scrolled into view; a null result leaves the caret where it was.
        /// </summary>
        async Task CheckAccessibilityAsync() {
            var findings = AccessibilityCheck.Run(View.Editor.Document);
            int? paragraph = await AccessibilityDialog.Show(this, findings);
            if (paragraph != null) {
                View.Editor.GoToBodyParagraph(paragraph.Value);
                View.EnsureCaretVisible();
                View.InvalidateVisual();
            }
            View.Focus(NavigationMethod.Unspecified);
        }
    }
}
