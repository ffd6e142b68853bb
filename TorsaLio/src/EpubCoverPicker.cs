/*
 * Shows a single-file picker filtered to JPEG and PNG names and turns the chosen file into an EPUB
 * cover through EpubWriter.CoverFromFile, returning null when the picker is cancelled.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Io.Epub;
namespace TorsaLio.UI;

/// <summary>Asks for the picture to use as an EPUB's cover; null when none is chosen.</summary>
public static class EpubCoverPicker
{
    public static async Task<ImageData> AskAsync(TopLevel owner)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Cover picture for the EPUB (optional; Cancel for none)"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(L.T("Pictures (JPEG, PNG)")) { Patterns = new[] { "*.jpg", "*.jpeg", "*.png" } } },
        });
        if (files.Count == 0) return null;
        // A picked item with no local file path also yields null instead of a cover.
        var path = files[0].TryGetLocalPath();
        return path is null ? null : EpubWriter.CoverFromFile(path);
    }
}
