/*
 * Opens documents into the main window and resets the window's per-document state each time one is
 * loaded. The open paths are the file picker, a drop onto the window and a direct path. Each asks
 * for consent to replace the current document, checks the file's lock and asks whether a PDF is
 * shown or converted. It then loads the file on a worker thread and hands the result to
 * LoadDocument. The PDF fields `_pdfPath` and `_pdfShown` drive the menu switch and the info bar.
 * They are cleared in LoadDocument and set again by OpenPathAsync right after it returns. The
 * scene-break and tab-stop dialogs are also here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Layout.Pagination;
using TorsaLio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    async Task SceneBreakAsync()
    {
        // A scene break is refused while the editor reports a current cell or band, and focus
        // still goes back to the view before returning.
        if (View.Editor.Cell != null || View.Editor.Band != null)
        {
            await MessageDialog.Show(this, L.T("Scene Break"), L.T("A scene break goes in the body text — not in a table cell, a header, a footer or a note."));
            View.Focus();
            return;
        }
        // The dialog returns null on cancel, and then nothing is inserted; after an insert the
        // view is laid out again so the break appears.
        string text = await SceneBreakDialog.Show(this);
        if (text != null) { View.Editor.InsertSceneBreak(text); View.Relayout(); }
        View.Focus();
    }

    async Task TabsAsync()
    {
        // A paragraph with no tab list of its own gets an empty list, so the dialog always starts
        // from a non-null set.
        IReadOnlyList<TabStop> current = View.Editor.EffectiveParagraphFormat().Tabs ?? Array.Empty<TabStop>();
        var r = await TabsDialog.Show(this, current, View.Editor.Document);
        // A null result means the dialog was cancelled; otherwise both parts of the tuple go to
        // SetTabStops unchanged.
        if (r.HasValue)
        {
            View.Editor.SetTabStops(r.Value.Item1, r.Value.Item2);
            View.Relayout();
        }
        View.Focus();
    }

    void ShowMissingFonts()
    {
        // Builds the info bar from up to three lines (the PDF note, missing fonts, the citation
        // opening note), joined by newlines. Any exception is swallowed, so a failure here, which
        // runs posted from LoadDocument, never interrupts loading.
        try
        {
            Border bar = this.FindControl<Border>("FontBar");
            TextBlock text = this.FindControl<TextBlock>("FontBarText");
            // Without both controls in the window there is nothing to fill, so the method returns
            // early.
            if (bar == null || text == null) return;
            var missing = MissingFonts.In(View.Layout, null);
            string opening = Citations.CitationFields.OpeningNote(View.Editor.Document);
            var shown = new System.Collections.Generic.List<string>();
            // The note depends on the mode: a shown PDF is read-only, a converted one only names
            // its source file.
            if (_pdfPath != null)
                shown.Add(_pdfShown ? L.T("{0} is shown as it is printed: nothing on it can be edited.", Path.GetFileName(_pdfPath))
                                    : L.T("This document was converted from {0}.", Path.GetFileName(_pdfPath)));
            {
                var bt = this.FindControl<Button>("FontBarAction");
                // The action button appears only for a PDF and offers the other mode: a shown PDF
                // offers conversion, a converted one offers showing.
                if (bt != null) { bt.IsVisible = _pdfPath != null; bt.Content = _pdfShown ? L.T("Convert to an editable document") : L.T("Show the PDF"); }
            }
            if (missing.Count > 0) shown.Add(MissingFonts.Describe(missing));
            if (opening != null) shown.Add(opening);
            // With no line to show, the bar is hidden rather than left with stale text.
            if (shown.Count == 0) { bar.IsVisible = false; return; }
            text.Text = string.Join("\n", shown);
            bar.IsVisible = true;
        }
        catch { }
    }

    MenuItem PdfSwitchMenuItem()
    {
        // The item is created with an empty header and kept in a field; SyncPdfSwitch fills in its
        // header and visibility now and whenever the PDF state changes.
        _pdfSwitchItem = Item("", () => Go(SwitchPdfAsync, L.T("Open a PDF")));
        SyncPdfSwitch();
        return _pdfSwitchItem;
    }

    void SyncPdfSwitch()
    {
        // Before the menu is built there is no item to update.
        if (_pdfSwitchItem == null) return;
        _pdfSwitchItem.IsVisible = _pdfPath != null;
        _pdfSwitchItem.Header = _pdfShown ? L.T("Convert This PDF to an Editable Document")
                                          : L.T("Show This PDF as It Is Printed");
    }

    internal async Task SwitchPdfAsync()
    {
        // The path is read before reopening, because LoadDocument clears `_pdfPath` during the
        // reopen.
        string path = _pdfPath;
        if (path == null) return;
        // Reopens the same PDF in the opposite mode; with no consent passed, OpenPathAsync asks
        // for it again.
        await OpenPathAsync(path, null, !_pdfShown, false);
    }

    void LoadDocument(Document doc, ReplaceConsent consent)
    {
        // PDF state is cleared here for every load; OpenPathAsync sets it again after this call
        // when the file was a PDF.
        _pdfPath = null; SyncPdfSwitch();
        // Posted at background priority, so the bar is built later, after the caller has recorded
        // any PDF path.
        Dispatcher.UIThread.Post(ShowMissingFonts, DispatcherPriority.Background);
        // The lock is kept only when the new document's path matches the locked one, compared
        // without case.
        if (!string.Equals(doc.FilePath, _lockedPath, StringComparison.OrdinalIgnoreCase)) ReleaseLock();
        DropDiscardedCopy();
        RecoveryNames.Unclaim(_recoveredFrom);
        // Copy, shared and recovery markers belong to the previous document and are reset.
        _copyOf = null; _sharedWith = null; _recoveredFrom = null;
        // Tell the view about the new document before it can paint:
        // inside LoadDocument the editor fires change notifications while the
        // view still holds the old (possibly disposed) editor.
        View.LoadDocument(doc);
        View.Editor.SmartTyping = _prefs.AutoCorrect;
        View.Editor.Author = _prefs.EffectiveAuthor;
        SyncNameButton();
        if (_trackItem != null) _trackItem.IsChecked = View.Editor.TrackChanges;
        RefreshComments();
        // Revisions or comments open the comments pane automatically; it is closed again only when
        // `_paneAuto` is set.
        bool discussion = doc.RevisionCount() > 0 || doc.Comments.Count > 0;
        if (discussion && !CommentsPaneOn) ShowCommentsPane(on: true, byUser: false);
        else if (!discussion && _paneAuto) ShowCommentsPane(on: false, byUser: false);
        RefreshSpellChecker();
        // The handlers are attached to the editor that View.LoadDocument has just put in place.
        View.Editor.DocumentChanged += UpdateTitle;
        View.Editor.DocumentChanged += AutoSaveSoon;
        // Auto-save bookkeeping starts fresh for the new document.
        _autoBackupDone = null;
        _autoSaveFailedFor = null;
        DisarmPainter();
        if (_prefs.ShowNavigator) _navTimer?.Start();
        RefreshStyleChoices();
        UpdateTitle();
        UpdateStatus();
        SyncToolbar();
        UpdateAutoSaveUi();
        View.Focus();
    }

    /// <summary>
    /// Each read builds a new array; the first entry combines all openable patterns and the last
    /// accepts any file.
    /// </summary>
    static FilePickerFileType[] OpenTypes => new[]
    {
        new FilePickerFileType(L.T("All supported documents")) { Patterns = FileFormats.OpenPatterns },
        new FilePickerFileType(L.T("Word document (*.docx)")) { Patterns = new[] { "*.docx" } },
        new FilePickerFileType(L.T("Word 97-2003 document (*.doc)")) { Patterns = new[] { "*.doc" } },
        new FilePickerFileType(L.T("Word macro-enabled document or template (*.docm, *.dotx, *.dotm, *.dot)")) { Patterns = new[] { "*.docm", "*.dotx", "*.dotm", "*.dot" } },
        new FilePickerFileType(L.T("PDF (*.pdf)")) { Patterns = new[] { "*.pdf" } },
        new FilePickerFileType(L.T("Plain text (*.txt)")) { Patterns = new[] { "*.txt" } },
        new FilePickerFileType(L.T("Markdown (*.md)")) { Patterns = new[] { "*.md", "*.markdown" } },
        new FilePickerFileType(L.T("OpenDocument Text (*.odt)")) { Patterns = new[] { "*.odt" } },
        new FilePickerFileType(L.T("Rich Text Format (*.rtf)")) { Patterns = new[] { "*.rtf" } },
        new FilePickerFileType(L.T("Web page (*.html)")) { Patterns = new[] { "*.html", "*.htm", "*.xhtml" } },
        new FilePickerFileType(L.T("All files")) { Patterns = new[] { "*" } },
    };

    async Task OpenAsync()
    {
        // Consent is asked before the picker opens, so a refusal leaves the current document
        // untouched without showing the picker.
        ReplaceConsent consent = await MayReplaceAsync();
        if (consent == null) return;
        IStorageProvider sp = StorageProvider;
        var opts = new FilePickerOpenOptions
        {
            Title = L.T("Open"),
            AllowMultiple = false,
            FileTypeFilter = OpenTypes,
            SuggestedStartLocation = await StartFolderAsync(),
        };
        // Only a local file path is opened; a cancelled picker or an item without a local path
        // gives null, and nothing happens.
        string path = (await sp.OpenFilePickerAsync(opts)).FirstOrDefault()?.TryGetLocalPath();
        if (path != null) await OpenPathAsync(path, consent);
    }

    async Task<IStorageFolder> FolderAsync(string dir)
    {
        // A path that is not a valid URI, or a provider failure, gives null, and the picker then
        // opens at its default folder.
        try { return await StorageProvider.TryGetFolderFromPathAsync(new Uri(dir)); }
        catch { return null; }
    }

    async Task<IStorageFolder> StartFolderAsync()
    {
        string dir = StartFolderPath(null);
        return dir != null ? await FolderAsync(dir) : null;
    }

    /// <summary>Whether a file is a PDF, so that opening it asks whether to show or convert it.
    /// A file whose content is a known document format is read as that format, whatever its name says.</summary>
    internal static bool AsksShowOrConvert(string path)
    {
        string content;
        // A file that cannot be sniffed is judged by its extension alone.
        try { content = FileFormats.Sniff(path); } catch { content = null; }
        // Content wins over the name: a "report.pdf" whose content sniffs as ".docx" gives false,
        // while a "scan.bin" whose content sniffs as ".pdf" gives true.
        if (content is ".docx" or ".odt" or ".rtf" or ".doc") return false;
        return content == ".pdf" || path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Opens a file. <paramref name="quiet"/> keeps it off the Open Recent list —
    /// used for a recovery file, which is reopened at every start until saved or discarded and
    /// must not push a real document off the list.</summary>
    public async Task<bool> OpenPathAsync(string path, ReplaceConsent consent = null, bool? pdfShow = null, bool quiet = false)
    {
        // A licence file is installed instead of opened; the result text goes to the status line,
        // a dialog appears only on refusal, and the method returns false because no document was
        // loaded.
        if (string.Equals(Path.GetExtension(path), ".skyelicense", StringComparison.OrdinalIgnoreCase))
        {
            var (ok, text) = AboutInfo.Install(path);
            SetMessage(text);
            if (!ok) await MessageDialog.Show(this, L.T("Licence not accepted"), text);
            return false;
        }
        // A consent given by the caller is reused only while it still covers the current editor;
        // otherwise the user is asked again.
        if (consent == null || !consent.Covers(View.Editor))
        {
            consent = await MayReplaceAsync();
            if (consent == null) { SetMessage(L.T("Not opened.")); return false; }
        }
        bool asCopy = false;
        string sharedWith = null;
        // Stale locks are cleared first, so only a lock that is still current leads to the in-use
        // question.
        DocumentLock.RemoveStale(path);
        DocumentLock.Info lk = DocumentLock.Check(path);
        // A lock on the path of the document already open is not treated as another user's.
        if (lk != null && !string.Equals(path, View.Editor.Document.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            // A lock of our own without a positive process id gets a generic description instead
            // of the lock's own.
            string who = lk.IsOurs && lk.ProcessId <= 0
                ? L.T("open in another TorsaLio window, or left locked by a TorsaLio that did not close properly")
                : lk.Describe();
            int choice = await ChoiceDialog.Show(this, L.T("Document in use"),
                L.T("{0} is {1}.\n\nOpen a copy to read or edit safely (Save As gives it a name of its own); open the file itself (it can be saved back only once the other window or program has closed it — Save As always works); or leave it for now.",
                    Path.GetFileName(path), who), L.T("Open a copy"), L.T("Open anyway"), L.T("Cancel"));
            // Choice 0 opens a copy, 1 opens the file itself and 2 cancels.
            if (choice == 2) { SetMessage(L.T("Not opened.")); return false; }
            asCopy = choice == 0;
            // When the locked file is opened anyway, the lock's note is kept so the title can show
            // the file is shared.
            if (!asCopy) sharedWith = lk.AlsoNote();
        }

        bool showPdf = false;
        bool isPdf = AsksShowOrConvert(path);
        // A caller that already chose a mode, such as the PDF switch, skips the question.
        if (isPdf && pdfShow.HasValue) showPdf = pdfShow.Value;
        else if (isPdf)
        {
            int choice = await ChoiceDialog.Show(this, L.T("Open a PDF"),
                L.T("{0} is a PDF.\n\nShow the PDF: every page exactly as it is printed, to read and print; nothing on it can be edited.\n\nConvert to an editable document: the text, tables and pictures are rebuilt so that they can be edited; the pages may not look exactly like the PDF's.",
                    Path.GetFileName(path)),
                L.T("Show the PDF"), L.T("Convert to an editable document"), L.T("Cancel"));
            if (choice == 2 || choice < 0) { SetMessage(L.T("Not opened.")); return false; }
            showPdf = choice == 0;
        }

        try
        {
            SetMessage(L.T("Opening {0}…", Path.GetFileName(path)));
            // The load runs on a worker thread. The static PDF mode flag is set for this load and
            // reset in finally, so later loads convert by default.
            Document doc = await Task.Run(() =>
            {
                PdfReader.ShowPages = showPdf;
                try { return FileFormats.Load(path); }
                finally { PdfReader.ShowPages = false; }
            });
            // The editor can change while the file loads, so consent is checked again against the
            // current editor.
            if (!consent.Covers(View.Editor))
            {
                consent = await MayReplaceAsync();
                if (consent == null) { SetMessage(L.T("Not opened.")); return false; }
            }
            LoadDocument(doc, consent);
            if (isPdf)
            {
                // This is set after LoadDocument, which clears the PDF state.
                _pdfPath = path; _pdfShown = showPdf; SyncPdfSwitch();
            }
            var heldMore = FileFormats.LastImportLost;
            // Content the import could not keep forces a copy, so the original file cannot be
            // overwritten without it.
            if (heldMore.Count > 0) asCopy = true;
            if (asCopy)
            {
                // Clearing the path makes Save ask for a name; `_copyOf` remembers the source for
                // the title.
                doc.FilePath = null; _copyOf = path; UpdateTitle();
            }
            else
            {
                HoldLock(path);
                if (sharedWith != null) { _sharedWith = sharedWith; _copyOf = path; UpdateTitle(); }
            }
            // A quiet open, such as a recovery file, leaves the Open Recent list unchanged.
            if (!quiet) { _prefs.AddRecent(path); _prefs.Save(); RefreshRecent(); }
            SetMessage((asCopy ? L.T("Opened a COPY — Save As to keep it. ") : "") + FileFormats.LastImportNote);
            // The PDF note dialog is chosen by the name's extension, not by sniffed content.
            if (!quiet && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                string note = FileFormats.LastImportNote;
                if (note != null && note.Length > 0)
                    await MessageDialog.Show(this, showPdf ? L.T("The PDF as it is printed") : L.T("Opened from a PDF"), note);
            }
            if (heldMore.Count > 0) await MessageDialog.Show(this, L.T("This file holds more than TorsaLio can show"),
                L.T("{0} holds content that TorsaLio cannot show and cannot keep: {1}.\n\nIt has been opened as a COPY, so the original file is not changed. Save will ask for a new name, and the copy will not hold that content. To keep it, edit the original in the program that made it.",
                    Path.GetFileName(path), string.Join(", ", heldMore)));
            if (!quiet && FileFormats.LastImportEquations > 0) await MessageDialog.Show(this, L.T("Equations from Word"),
                L.T("{0} holds equations ({1}). TorsaLio cannot typeset an equation, so each one is shown in one-line form, as a picture that cannot be edited.\n\nThe equations themselves are kept. When you save as a Word document they go back into the file exactly as they were, and Word shows them as before. A PDF, a print or any other format made from TorsaLio shows the one-line form.",
                    Path.GetFileName(path), FileFormats.LastImportEquations));
            return true;
        }
        catch (Exception ex)
        {
            // A file Open Recent has on file can have been moved or deleted since: say so, and mend the list.
            if (!File.Exists(path) && _prefs.RecentFiles.RemoveAll(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                _prefs.Save(); BuildMenu();
                await MessageDialog.Show(this, L.T("Cannot open"), L.T("{0} is no longer there; it was taken off Open Recent.", path));
            }
            else await MessageDialog.Show(this, L.T("Cannot open"), ex.Message);
            // The "Opening…" message is cleared after the error has been shown.
            SetMessage("");
            return false;
        }
    }

    void HoldLock(string path)
    {
        // Locking the same path again re-acquires it. A null path equal to a null `_lockedPath`
        // just returns.
        if (string.Equals(path, _lockedPath, StringComparison.OrdinalIgnoreCase))
        {
            if (path != null) DocumentLock.Acquire(path, _prefs.AuthorName); // mend a refusal
            return;
        }
        // The old lock is released before taking the new one; `_lockedPath` is set only if the
        // acquire succeeds, and a null path leaves no lock held.
        DocumentLock.Release(_lockedPath);
        _lockedPath = null;
        if (path != null && DocumentLock.Acquire(path, _prefs.AuthorName)) _lockedPath = path;
    }

    void ReleaseLock()
    {
        DocumentLock.Release(_lockedPath);
        _lockedPath = null;
    }

    async Task DropAsync(DragEventArgs e)
    {
        // Only dropped items with a local path count; anything else is ignored.
        var items = e.DataTransfer.TryGetFiles()?.ToList();
        if (items == null || items.Count == 0) return;
        var paths = items.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList();
        if (paths.Count == 0) return;
        // Files are split by extension: pictures are inserted into the current document, and
        // everything else is a document to open.
        var pictures = paths.Where(p => PictureExtensions.Contains(Path.GetExtension(p))).ToList();
        var documents = paths.Where(p => !PictureExtensions.Contains(Path.GetExtension(p))).ToList();
        foreach (string pic in pictures)
        {
            try
            {
                byte[] bytes = await File.ReadAllBytesAsync(pic);
                // Matching is on the lower-cased extension; any extension not listed is labelled
                // PNG.
                string mime = Path.GetExtension(pic).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    ".tif" or ".tiff" => "image/tiff",
                    _ => "image/png",
                };
                View.Editor.InsertImage(new ImageData { Bytes = bytes, ContentType = mime });
                SetMessage(L.T("Inserted {0} — to describe it, select the picture, then Format ▸ Picture…", Path.GetFileName(pic)));
            }
            catch (Exception ex) { SetMessage(L.T("{0} could not be inserted: {1}", Path.GetFileName(pic), ex.Message)); }
        }
        if (documents.Count == 0) return;
        // Consent is asked only after the pictures are inserted, and only when there is a document
        // to open.
        ReplaceConsent consent = await MayReplaceAsync();
        if (consent == null) return;
        await OpenPathAsync(documents[0], consent);
        // Only the first document is opened; with three dropped, the message names the first and
        // says the other 2 were not opened.
        if (documents.Count > 1) SetMessage(L.T("Opened {0}; one document at a time — the other {1} were not opened.",
            Path.GetFileName(documents[0]), documents.Count - 1));
        View.Focus();
    }

    Task<bool> PublishingAllowedAsync(string what)
    {
        return LicenceGate.AllowedAsync(this, what);
    }

    static string PublicationOutputName(string path)
    {
        // The choice uses the lower-cased extension, so "book.EPUB" reads as an EPUB export, and
        // any extension not listed is described as an XPS export.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => L.T("A PDF export"),
            ".epub" => L.T("An EPUB export"),
            ".odt" => L.T("Saving as OpenDocument (.odt)"),
            _ => L.T("An XPS export"),
        };
    }
}
