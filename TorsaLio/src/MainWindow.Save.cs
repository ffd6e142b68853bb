using System.IO;
using Avalonia.Platform.Storage;
using TorsaLio.Io;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

public partial class MainWindow
{
    /// <summary>
    /// File ▸ Save and Save As. Save writes over the document's own file when it is one of the
    /// working formats; a new document, a copy, a shared or recovered file, an opened PDF, and
    /// Save As all ask where first. True once the file is written.
    /// </summary>
    private async Task<bool> SaveAsync(bool saveAs)
    {
        var doc = View.Editor.Document;
        string? path = doc.FilePath;
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        bool ownFile = path != null && _copyOf == null && _sharedWith == null && !_pdfShown
            && ext is ".docx" or ".odt" or ".rtf" or ".txt" or ".md" or ".markdown" or ".html" or ".htm";
        if (saveAs || !ownFile)
        {
            // The name offered: the file's own, the one a copy came from, the title, or Untitled.
            string baseName = Path.GetFileNameWithoutExtension(path ?? _copyOf ?? "");
            if (baseName.Length == 0)
                baseName = string.IsNullOrWhiteSpace(doc.Info.Title) ? L.T("Untitled") : doc.Info.Title;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L.T("Save As"),
                SuggestedFileName = baseName,
                DefaultExtension = "docx",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType(L.T("Word document (*.docx)")) { Patterns = ["*.docx"] },
                    new FilePickerFileType(L.T("OpenDocument Text (*.odt)")) { Patterns = ["*.odt"] },
                    new FilePickerFileType(L.T("Rich Text (*.rtf)")) { Patterns = ["*.rtf"] },
                    new FilePickerFileType(L.T("Plain text (*.txt)")) { Patterns = ["*.txt"] },
                ],
            });
            // A cancelled picker, or a place with no local path, saves nothing.
            path = file?.TryGetLocalPath();
            if (path is null) return false;
        }
        // Saving as .odt makes a publication, which the licence governs as Export does.
        if (FileFormats.IsPublicationOutput(path) && !await PublishingAllowedAsync(PublicationOutputName(path)))
            return false;

        // As AutoSave does: the write runs off the UI thread on a clone, and an edit that lands
        // meanwhile leaves the document marked unsaved.
        long edits = _editCount;
        Document snapshot = doc.Clone();
        snapshot.FilePath = path;
        var formatter = View.Formatter;
        bool ours = string.Equals(path, _lockedPath, StringComparison.OrdinalIgnoreCase);
        IReadOnlyList<string> notes;
        try
        {
            if (ours) DocumentLock.Suspend(_lockedPath);
            try { notes = await Task.Run(() => FileFormats.Save(snapshot, path, formatter)); }
            finally { if (ours) DocumentLock.Resume(_lockedPath); }
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, L.T("Save failed"), ex.Message, MessageDialog.Buttons.Ok);
            return false;
        }

        doc.FilePath = path;
        HoldLock(path);
        // The document is now its own file: no longer a copy of another, nor a recovered piece.
        _copyOf = null; _sharedWith = null;
        if (_recoveredFrom != null) { Recovery.Clear(_recoveredFrom); _recoveredFrom = null; }
        if (_editCount == edits)
        {
            View.Editor.IsDirty = false;
            // The crash copy of this text is now this file.
            Recovery.Clear(_autosavedTo.TakeFor(doc));
        }
        _prefs.AddRecent(path); _prefs.Save(); RefreshRecent();
        UpdateTitle();
        UpdateAutoSaveUi();
        SetMessage(L.T("Saved {0}", Path.GetFileName(path)));
        if (notes.Count > 0)
            await MessageDialog.Show(this, L.T("Save notes"), string.Join("\n", notes), MessageDialog.Buttons.Ok);
        return true;
    }
}
