using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TorsaLio.Editing;
using TorsaLio.Io.Html;
using TorsaLio.Io.Rtf;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Platform;
using TorsaLio.Text;

namespace TorsaLio.UI;

public partial class MainWindow
{
    // Define New Bullet, in Word's words: for the list at the caret, choose a
    // symbol or paste a character and every item of that list gets it.
    private async Task DefineBulletAsync()
    {
        var para = View.Editor.EffectiveParagraphFormat();
        // Only the paragraph at the caret is checked here; SetBullet can still refuse, which gets
        // the same message below.
        if (para.List != ListKind.Bullet)
        {
            await MessageDialog.Show(this, L.T("Define New Bullet"),
                L.T("Put the cursor on a bulleted item first."), MessageDialog.Buttons.Ok);
            View.Focus();
            return;
        }
        // The current bullet is the dialog's starting choice; null means cancelled.
        var chosen = await BulletDialog.Show(this, para.ListBulletText);
        if (chosen != null)
        {
            if (View.Editor.SetBullet(chosen))
            {
                View.Relayout();
                View.InvalidateVisual();
                SetMessage(L.T("The list's bullet is now {0}.", chosen));
            }
            else
                await MessageDialog.Show(this, L.T("Define New Bullet"),
                    L.T("Put the cursor on a bulleted item first."), MessageDialog.Buttons.Ok);
        }
        // Focus goes back to the text on every path except the early return above, which refocuses
        // itself.
        View.Focus();
    }

    // Find and Replace: one dialog at a time; asking again focuses the open one.
    private void ShowFindReplace()
    {
        if (_findDialog is { } open)
        {
            open.FocusFind();
            return;
        }
        var dialog = new FindReplaceDialog(View);
        dialog.Closed += (_, _) =>
        {
            // Only clears the field when it still holds this dialog, so a late Closed from an
            // older dialog cannot drop the reference to a newer one.
            if (ReferenceEquals(_findDialog, dialog)) _findDialog = null;
        };
        _findDialog = dialog;
        dialog.Show(this);
    }

    // Format ▸ Bullet and Numbering's "Set Numbering Value": restart this item,
    // and every following item of its kind, at a number the writer picks.
    private async Task SetNumberingValueAsync()
    {
        if (!View.Editor.CanRestartNumbering())
        {
            await MessageDialog.Show(this, L.T("Numbering"),
                L.T("Put the cursor on a numbered item first."), MessageDialog.Buttons.Ok);
            return;
        }
        var answer = await InputDialog.Show(this, L.T("Set Numbering Value"),
            L.T("Start this item, and the list after it, at:"), "1");
        if (answer == null) return;   // Cancel or Escape
        // The answer is trimmed before parsing. Zero is accepted; negatives get the same "not a
        // whole number" message.
        if (!int.TryParse(answer.Trim(), out int value) || value < 0)
        {
            await MessageDialog.Show(this, L.T("Numbering"),
                L.T("“{0}” is not a whole number.", answer), MessageDialog.Buttons.Ok);
            return;
        }
        if (!View.Editor.RestartNumbering(value))
            await MessageDialog.Show(this, L.T("Numbering"),
                L.T("Put the cursor on a numbered item first."), MessageDialog.Buttons.Ok);
        // The relayout and refocus happen whether or not the restart succeeded.
        View.Relayout();
        View.Focus();
    }

    // --- Navigate ------------------------------------------------------------

    // Navigate ▸ Previous Change (Alt+P): the tracked marks and the comments both.
    private void PreviousChange()
    {
        if (View.Editor.GoToPreviousRevision(includeComments: true))
        {
            View.EnsureCaretVisible();
            View.InvalidateVisual();
            View.Focus();
            SyncPaneToCaret();
            SetMessage(L.T("Right-click the marked words to accept or reject this one, or Alt+P for the one before."));
            NoteMarkChange();
            return;
        }
        SetMessage(L.T("No tracked change or comment before the cursor."));
    }

    // Review ▸ Reply: the caret sits on a comment's words and one dialog takes
    // the answer. A reply to a reply threads onto the same top comment.
    private async Task ReplyToCommentAsync()
    {
        var cids = View.Editor.CommentsAtCaret();
        if (cids.Count == 0)
        {
            await MessageDialog.Show(this, L.T("Reply"),
                L.T("Put the cursor on a comment's words first, or click the comment in the pane."), MessageDialog.Buttons.Ok);
            return;
        }
        int parent = cids[0];
        // Walks ParentId up to the top of the thread, so a reply to a reply hangs off the top
        // comment. The walk stops when a parent id is not found among the comments.
        while (View.Editor.Document.Comments.FirstOrDefault(c => c.Id == parent)?.ParentId is int up)
            parent = up;

        string? answer = await InputDialog.Show(this, L.T("Reply"), L.T("Your reply:"), "");
        // An empty or whitespace-only answer counts as cancel.
        if (string.IsNullOrWhiteSpace(answer)) return;
        // Null means the top comment no longer covers any words.
        if (View.Editor.ReplyToComment(parent, answer.Trim()) == null)
        {
            await MessageDialog.Show(this, L.T("Reply"),
                L.T("That comment is no longer on any words."), MessageDialog.Buttons.Ok);
            return;
        }
        View.Relayout();
        View.InvalidateVisual();
        RefreshComments();
        View.Focus();
        SetMessage(L.T("Reply added."));
    }

    // Review ▸ Delete All Resolved: asks first, then removes every comment
    // marked done.
    private async Task DeleteResolvedAsync()
    {
        // Counted before asking, for the question. The closing message uses the number actually
        // deleted.
        int n = View.Editor.Document.Comments.Count(c => c.Done);
        if (n == 0)
        {
            await MessageDialog.Show(this, L.T("Delete resolved comments"),
                L.T("No comment is marked done."), MessageDialog.Buttons.Ok);
            return;
        }
        var answer = await MessageDialog.Show(this, L.T("Delete resolved comments"),
            L.Tn(n, "Delete the {0} comment marked done, with any replies? Ctrl+Z brings it back.",
                    "Delete the {0} comments marked done, with any replies? Ctrl+Z brings them back."),
            MessageDialog.Buttons.YesNo);
        if (answer != MessageDialog.Result.Yes) return;

        int deleted = View.Editor.DeleteResolvedComments();
        View.Relayout();
        View.InvalidateVisual();
        RefreshComments();
        View.Focus();
        SetMessage(L.Tn(deleted, "{0} comment deleted.", "{0} comments deleted."));
    }

    // File ▸ Open in a New Window: a picker, then a second process on that file.
    private async Task OpenInNewWindowAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Open in a new window"),
            SuggestedStartLocation = await StartFolderAsync(),
            AllowMultiple = false,
            FileTypeFilter = OpenTypes,
        });
        if (picked.Count == 0) return;
        // Items that are not on the local file system have no path, and the command then does
        // nothing.
        var path = picked[0].TryGetLocalPath();
        if (path == null) return;
        StartAnotherWindow(path);
    }

    // Starts this same program on the file; a test may record the path instead.
    private void StartAnotherWindow(string path)
    {
        // When the test hook is set, no process is started.
        if (AnotherWindowForTest is { } record)
        {
            record(path);
            return;
        }
        try
        {
            // A missing executable path throws here and ends up in the notice line. With
            // UseShellExecute false, ArgumentList passes the path as one argument, spaces and all.
            var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("no executable path"))
            {
                UseShellExecute = false,
            };
            // Run as `dotnet TorsaLio.dll`, the process is the dotnet host: it needs the program's own file first.
            if (Path.GetFileNameWithoutExtension(start.FileName) == "dotnet" && System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } dll)
                start.ArgumentList.Add(dll);
            if (path != null) start.ArgumentList.Add(path);
            Process.Start(start);
        }
        catch (Exception ex)
        {
            SetMessage(L.T("A second window could not be started: ") + ex.Message);
        }
    }

    // Go To: one dialog at a time; asking again focuses the open one, and
    // closing it gives the focus back to the text.
    private Task GoToPageAsync()
    {
        if (_goToDialog is { } open)
        {
            open.FocusBox();
            // The method is async in shape only; it shows the dialog without awaiting it.
            return Task.CompletedTask;
        }
        var dialog = new GoToDialog(View);
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_goToDialog, dialog)) _goToDialog = null;
            View.Focus();
        };
        _goToDialog = dialog;
        dialog.Show(this);
        return Task.CompletedTask;
    }

    // --- Edit ----------------------------------------------------------------

    // Edit ▸ Cut and Edit ▸ Copy: plain text for every editor, and real
    // formatting as RTF and HTML for word processors.
    private IClipboard? Clip => TopLevel.GetTopLevel(this)?.Clipboard;

    /// <summary>
    /// Windows and other platforms name the HTML and RTF clipboard forms differently.
    /// </summary>
    private static DataFormat<byte[]> HtmlFormat =>
        OperatingSystem.IsWindows() ? HtmlFormatWin : HtmlFormatMime;

    private static DataFormat<byte[]> RtfFormat =>
        OperatingSystem.IsWindows() ? RtfFormatWin : RtfFormatMime;

    // Cut to the clipboard: the selected picture when there is one, the
    // selected text otherwise.
    private async Task CutAsync()
    {
        if (await CopyPictureAsync(cut: true)) return;
        // The formatted clip must be taken before Cut, because Cut removes the selection it would
        // be read from.
        var clip = View.Editor.CopyClip();
        var text = View.Editor.Cut();
        if (text.Length > 0)
            await PutOnClipboardAsync(text, clip);
    }

    // The selected picture onto the clipboard, and out of the text when cut.
    // False when no picture is selected, so the caller copies text instead.
    internal async Task<bool> CopyPictureAsync(bool cut)
    {
        var editor = View.Editor;
        // Only with no text selected does a picture count as selected. With no clipboard this
        // returns false as well, and the caller falls back to text.
        if (!editor.Selection.IsEmpty || editor.SelectedPicture?.Image is not { } image || Clip is not { } clipboard)
            return false;

        DataTransferItem? item = null;
        try
        {
            item = ClipboardImages.ItemFor(image);
        }
        catch
        {
        }
        if (item == null)
        {
            SetMessage(L.T("This picture is of a kind that cannot be put on the clipboard."));
            // True even on failure, so the caller does not go on to copy text.
            return true;
        }
        var transfer = new DataTransfer();
        transfer.Add(item);
        await clipboard.SetDataAsync(transfer);
        if (cut)
        {
            var atCaret = editor.PictureAtCaret()?.Item1;
            // Deletes only when the picture just after the caret is the selected one, so
            // DeleteForward removes that picture and nothing else.
            if (atCaret != null && ReferenceEquals(atCaret, editor.SelectedPicture))
            {
                editor.DeleteForward();
                View.Relayout();
                UpdateStatus();
            }
        }
        SetMessage(cut ? L.T("The picture was cut to the clipboard.") : L.T("The picture was copied to the clipboard."));
        return true;
    }

    private async Task CopyAsync()
    {
        if (await CopyPictureAsync(cut: false)) return;
        var clip = View.Editor.CopyClip();
        var text = View.Editor.Copy();
        if (text.Length > 0)
            await PutOnClipboardAsync(text, clip);
    }

    // One clipboard entry with every form: plain text always; HTML, RTF and
    // the program's own form when the copied paragraphs could be written.
    private async Task PutOnClipboardAsync(string text, ClipContent clip)
    {
        var paragraphs = clip.Paragraphs;
        var clipboard = Clip;
        if (clipboard == null) return;
        // The plain-text item is built outside the try, so a failure in any writer below still
        // leaves the words on the clipboard.
        var item = DataTransferItem.CreateText(text);
        try
        {
            var source = View.Editor.Document;
            // A detached document for the writers: the empty one's default paragraphs are cleared,
            // and the copied paragraphs are clones, so writing HTML and RTF never touches the live
            // document. The styles and the language travel with them.
            var copy = Document.CreateEmpty();
            copy.Paragraphs.Clear();
            copy.Styles = source.Styles.Clone();
            copy.Info.Language = source.Info.Language;
            foreach (var paragraph in paragraphs)
                copy.Paragraphs.Add(paragraph.Clone());
            string html = HtmlWriter.Html(copy);
            // On Windows the clipboard HTML form needs its header; elsewhere it is plain UTF-8
            // bytes.
            byte[] htmlBytes = OperatingSystem.IsWindows() ? ClipboardHtml.Wrap(html) : Encoding.UTF8.GetBytes(html);
            item.Set(HtmlFormat, htmlBytes);
            // Remembers the HTML in the same form a later paste reads back: unwrapped on Windows,
            // as written elsewhere.
            ClipMemory.Remember(OperatingSystem.IsWindows() ? ClipboardHtml.Unwrap(htmlBytes) : html, clip);
            // Encoding.ASCII turns every non-ASCII character into '?', so this relies on the RTF
            // writer escaping anything beyond 7-bit.
            item.Set(RtfFormat, Encoding.ASCII.GetBytes(RtfWriter.Rtf(copy)));
            item.Set(OwnClipFormat, clip);
        }
        catch (Exception ex)
        {
            SetMessage(L.T("Copied as plain text only: ") + ex.Message);
        }
        var transfer = new DataTransfer();
        transfer.Add(item);
        await clipboard.SetDataAsync(transfer);
    }

    // A picture on the clipboard goes in at the caret, fitted to the page when
    // it is wider than the page.
    private async Task<bool> TryPasteImageAsync(IClipboard clipboard)
    {
        ClipboardImages.Picture? picture;
        try
        {
            picture = await ClipboardImages.ReadAsync(clipboard);
        }
        catch (Exception ex)
        {
            SetMessage(L.T("The picture on the clipboard could not be read: ") + ex.Message);
            return false;
        }
        if (picture == null) return false;

        var image = new ImageData { Bytes = picture.Png, ContentType = "image/png" };
        if (!View.Editor.InsertPastedImage(image, picture.DpiX, picture.DpiY))
        {
            SetMessage(L.T("The picture on the clipboard could not be read."));
            return false;
        }
        // Natural width in points is pixels × 72 / dpi, so 1920 px at 96 dpi is 1440 pt. A placed
        // width more than half a point below that means the picture was fitted to the page. The
        // half point absorbs rounding.
        bool fitted = image.WidthPt + 0.5 < picture.Width * 72d / picture.DpiX;
        SetMessage(L.T("Pasted a picture, {0} × {1} pixels{2}. Right-click it for its size and how the text wraps.",
            picture.Width, picture.Height, fitted ? L.T(", fitted to the page") : ""));
        View.Focus();
        return true;
    }

    // Pasted formatted text gets the same clean-up as plain text, run by run,
    // with the preview question first when that setting is on. False means
    // the writer cancelled the paste.
    private async Task<bool> CleanRichAsync(List<Paragraph> rich)
    {
        if (!View.Editor.CleanPastedText) return true;
        // One check on the whole paste, paragraphs joined by newlines, so the preview question
        // comes once rather than once per run. "As is" returns with the runs untouched.
        var report = TextSanitizer.Clean(string.Join("\n", rich.Select(p => p.Text)), null).Item2;
        if (!report.ChangedAnything) return true;

        if (_prefs.PastePreview)
        {
            var (choice, stopAsking) = await PastePreviewDialog.Show(this, report);
            if (stopAsking)
            {
                _prefs.PastePreview = false;
                _prefs.Save();
            }
            if (choice == PastePreviewDialog.Result.Cancel) return false;
            if (choice == PastePreviewDialog.Result.AsIs) return true;
        }
        foreach (var paragraph in rich)
        {
            bool changed = false;
            foreach (var run in paragraph.Runs)
            {
                if (run.Kind != RunKind.Text) continue;
                var (cleaned, runReport) = TextSanitizer.Clean(run.Text, null);
                if (runReport.ChangedAnything)
                {
                    // A newline the clean-up leaves inside a run becomes a space, since paragraph
                    // breaks are carried by the list of paragraphs, not by run text.
                    run.Text = cleaned.Replace("\n", " ");
                    changed = true;
                }
            }
            // Only paragraphs whose runs actually changed are normalized.
            if (changed) paragraph.Normalize();
        }
        return true;
    }

    private Task PasteAsync() => PasteWithAsync(null, null);

    private Task PasteTextOnlyAsync() => PasteWithAsync(PasteOption.TextOnly, null);

    // Words when the clipboard has any, the picture otherwise.
    private async Task PasteWordsOrPictureAsync(IClipboard clipboard)
    {
        var text = await clipboard.TryGetTextAsync();
        // Whitespace-only text counts as no words, so a picture on the clipboard wins.
        if (string.IsNullOrWhiteSpace(text))
        {
            await TryPasteImageAsync(clipboard);
            return;
        }
        await PasteWordsAsync(text, null);
    }

    // Plain words in at the caret. With the preview setting on, a paste the
    // clean-up would change asks first; "as is" pastes it untouched.
    private async Task PasteWordsAsync(string text, string? done)
    {
        if (_prefs.PastePreview && View.Editor.CleanPastedText)
        {
            var report = TextSanitizer.Clean(text, null).Item2;
            if (report.ChangedAnything)
            {
                var (choice, stopAsking) = await PastePreviewDialog.Show(this, report);
                if (stopAsking)
                {
                    _prefs.PastePreview = false;
                    _prefs.Save();
                }
                if (choice == PastePreviewDialog.Result.Cancel) return;
                if (choice == PastePreviewDialog.Result.AsIs)
                {
                    // The clean-up is switched off only for this paste. This branch runs only when
                    // it was on, so restoring true returns it to its prior state, even if Paste
                    // throws.
                    View.Editor.CleanPastedText = false;
                    try
                    {
                        View.Editor.Paste(text);
                    }
                    finally
                    {
                        View.Editor.CleanPastedText = true;
                    }
                    SetMessage(done == null
                        ? L.T("Pasted unchanged, hidden characters and all.")
                        : L.T("Pasted as plain text, unchanged."));
                    return;
                }
            }
        }
        View.Editor.Paste(text);
        var pasted = View.Editor.LastPasteReport;
        // A summary is shown only when the clean-up changed something. A plain paste with no
        // changes stays silent, while a caller's done message is always shown.
        string? summary = pasted is { ChangedAnything: true } ? pasted.ToString() : null;
        if (done == null)
        {
            if (summary != null)
                SetMessage(L.T("Pasted. ") + summary);
        }
        else
            SetMessage(done + (summary != null ? " " + summary : ""));
    }

    // Edit ▸ Copy Formatting: remember what the selection looks like, and the
    // paragraph format too when a whole paragraph is taken, and arm the painter.
    private void CopyFormatting()
    {
        _sample = View.Editor.SampleFormatting();
        _painterArmed = true;
        _painterBtn.IsChecked = true;
        SetMessage(_sample.HasParagraph
            ? L.T("Copy format: now select the words that should look like this, or click one word. The paragraph style comes too when you click or select a whole paragraph. Escape cancels.")
            : L.T("Copy format: now select the words that should look like this, or click one word. Escape cancels."));
        View.Focus();
    }

    // Edit ▸ Paste Formatting: the remembered formatting onto the selection.
    private void PasteFormatting()
    {
        if (_sample == null)
        {
            SetMessage(L.T("Nothing to paste yet — Copy Formatting first (Ctrl+Alt+C)."));
            return;
        }
        View.Editor.PaintFormatting(_sample);
        // Paste Formatting disarms the painter, sticky or not.
        DisarmPainter();
        View.Relayout();
        View.Focus();
        SetMessage(L.T("Formatting pasted."));
    }

    // The armed painter's stroke; a sticky painter stays armed afterwards.
    private void ApplyPainter()
    {
        if (_sample == null)
        {
            // An armed painter with nothing remembered just switches off.
            DisarmPainter();
            return;
        }
        View.Editor.PaintFormatting(_sample);
        if (_painterSticky)
        {
            View.Relayout();
            SetMessage(L.T("Formatting painted; Copy format stays on — Escape or the button turns it off."));
            return;
        }
        DisarmPainter();
        View.Relayout();
        SetMessage(L.T("Formatting painted. Ctrl+Z takes it back."));
    }

    private void DisarmPainter()
    {
        _painterArmed = false;
        _painterSticky = false;
        // Tolerates the button not being there.
        if (_painterBtn != null)
            _painterBtn.IsChecked = false;
    }

    // View ▸ Bookmarks: show or hide the bookmark marks, persisted.
    private void ToggleBookmarks()
    {
        _prefs.ShowBookmarks = !_prefs.ShowBookmarks;
        _prefs.Save();
        View.ShowBookmarks = _prefs.ShowBookmarks;
        _bookmarksItem.IsChecked = _prefs.ShowBookmarks;
        View.Focus();
    }

    // View ▸ Field Shading (Word's Options ▸ Field Shading): the setting.
    private static FieldShadingMode FieldShadingOf(string setting) => setting switch
    {
        "never" => FieldShadingMode.Never,
        "always" => FieldShadingMode.Always,
        _ => FieldShadingMode.WhenSelected,
    };

    private void SetFieldShading(string setting)
    {
        _prefs.FieldShading = setting;
        _prefs.Save();
        View.FieldShading = FieldShadingOf(setting);
        CheckFieldShadingItem();
        View.Focus();
    }

    private void CheckFieldShadingItem()
    {
        // Assumes the enum's integer values follow the order of the menu items, so item i is
        // checked exactly when it matches the mode.
        var mode = (int)FieldShadingOf(_prefs.FieldShading);
        for (int i = 0; i < _fieldShadingItems.Length; i++)
            _fieldShadingItems[i].IsChecked = i == mode;
    }

    // Show formatting marks, check mark and all: persist the toggle and
    // mirror it on the formatting-marks button.
    private void ToggleMarks()
    {
        _prefs.ShowFormattingMarks = !_prefs.ShowFormattingMarks;
        _prefs.Save();
        View.ShowFormattingMarks = _prefs.ShowFormattingMarks;
        _marksItem.IsChecked = _prefs.ShowFormattingMarks;
        _marksBtn.IsChecked = _prefs.ShowFormattingMarks;
        View.Focus();
    }

    // Tools ▸ Track Changes: turns tracking on or off; the document counts as
    // changed either way.
    private void ToggleTrackChanges()
    {
        var editor = View.Editor;
        editor.TrackChanges = !editor.TrackChanges;
        // Set whether tracking goes on or off.
        editor.IsDirty = true;   // a marked document must not close quietly
        _trackItem.IsChecked = editor.TrackChanges;
        SetMessage(editor.TrackChanges
            ? L.T("Tracking changes as “{0}”. Words added, removed or recased, formatting and style changes, pasted text and deleted breaks are marked. Review ▸ Accept or Reject decides later.", editor.Author)
            : L.T("Track changes is off. What you type from now on is plain text; existing marks are untouched."));
        UpdateStatus();
    }

    // Review ▸ Accept / Reject One Change: the change at the caret, or the
    // comment there when no change is; then on to the next change.
    private void ReviewOne(bool accept)
    {
        // False means no tracked change at the caret. A comment there is then resolved on accept
        // or deleted on reject, and only the first comment at the caret is used.
        if (!View.Editor.ReviewAt(accept))
        {
            var cids = View.Editor.CommentsAtCaret();
            if (cids is { Count: > 0 })
            {
                if (accept)
                {
                    // Resolve: mark it done, keep the words.
                    var c = View.Editor.Document.Comments.FirstOrDefault(x => x.Id == cids[0]);
                    if (c?.Done == true)
                        SetMessage(L.T("This comment is already marked done. Right-click it to reopen it, or press ✗ to delete it."));
                    else if (View.Editor.SetCommentDone(cids[0], true))
                    {
                        View.Relayout();
                        RefreshComments();
                        SetMessage(L.T("Comment marked done — its words lose their tint (right-click to reopen; Ctrl+Z takes it back)."));
                    }
                }
                else
                {
                    DeleteCommentAtCaret();
                    SetMessage(L.T("Comment deleted (Ctrl+Z brings it back)."));
                }
                UpdateStatus();
                return;
            }
            SetMessage(L.T("The caret is not on a tracked change. Review ▸ Next Change or Comment (Alt+N) finds one."));
            return;
        }
        View.Relayout();
        if (!View.Editor.GoToNextRevision(includeComments: false))
            SetMessage(accept ? L.T("Accepted. That was the last change.") : L.T("Rejected. That was the last change."));
        else
        {
            View.EnsureCaretVisible();
            SetMessage(accept ? L.T("Accepted.") : L.T("Rejected."));
        }
        RefreshComments();
        UpdateStatus();
    }

    // Review ▸ Accept All / Reject All: asks first, then settles every mark
    // in one edit that one Ctrl+Z takes back.
    private async Task ReviewEverythingAsync(bool accept)
    {
        var document = View.Editor.Document;
        // Counted before the edit, because afterwards the count is zero; the closing message
        // reuses it.
        int changes = document.RevisionCount();
        if (changes == 0)
        {
            SetMessage(L.T("There are no tracked changes in this document."));
            return;
        }
        var answer = await MessageDialog.Show(this,
            accept ? L.T("Accept every change?") : L.T("Reject every change?"),
            accept
                ? L.Tn(changes,
                      "The {0} tracked change becomes ordinary text: an insertion stays, deleted text goes. One Ctrl+Z undoes it.",
                      "All {0} tracked changes become ordinary text: insertions stay, deleted text goes. One Ctrl+Z undoes the lot.")
                : L.Tn(changes,
                      "The {0} tracked change is undone: an insertion goes, deleted text comes back. One Ctrl+Z undoes it.",
                      "All {0} tracked changes are undone: insertions go, deleted text comes back. One Ctrl+Z undoes the lot."),
            MessageDialog.Buttons.YesNo);
        if (answer != MessageDialog.Result.Yes) return;
        // A single edit, so one Ctrl+Z takes back the whole review, as the question promises.
        View.Editor.ReviewAll(accept);
        View.Relayout();
        RefreshComments();
        UpdateStatus();
        SetMessage(accept
            ? L.Tn(changes, "{0} change accepted.", "{0} changes accepted.")
            : L.Tn(changes, "{0} change rejected.", "{0} changes rejected."));
    }

    // --- Dictate ---------------------------------------------------------------

    // Edit ▸ Dictate, and the ribbon's Dictate button: presses Win+H, Windows'
    // own voice typing, and says so in the notice line. Where Windows cannot
    // type by voice, or its notice was already up, the help shows instead.
    private void Dictate()
    {
        View.Focus();
        var ribbon = this.FindControl<Border>("FontBar");
        bool showing = ribbon?.IsVisible == true && _dictationNoticeUp;
        // Online speech switched off goes to the help; on, or unknown, goes
        // to Windows.
        if (StorePurchase.PhoneRules || !WindowsVoiceTyping.IsAvailable
            || WindowsVoiceTyping.OnlineSpeechOn() == false || showing)
        {
            // Cleared so the click after the help tries Windows again.
            _dictationNoticeUp = false;
            ShowDictationHelp();
            return;
        }
        WindowsVoiceTyping.Open();
        SetMessage(L.T("Windows voice typing is open: speak, and the words land at the caret. Close its bar, or press Win+H again, to stop."));
        ShowNotice(L.T("TorsaLio pressed Win+H, Windows' own voice typing: speak, and the words land at the caret. If no bar with a microphone appeared, click Dictate once more to see what Windows needs."));
        _dictationNoticeUp = true;
    }

    // Review ▸ Dictate ▸ Dictation Help.
    private void ShowDictationHelp()
    {
        BuildDictationHelp().ShowDialog(this);
    }
}
