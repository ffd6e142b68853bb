using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;
using TorsaLio.Io.Xps;
using TorsaLio.Layout;
using TorsaLio.Platform;
using TorsaLio.Publishing;
using Loc = TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>
/// The exports — every channel is the same laid-out pages — and the printing that rides on PDF.
/// </summary>
public partial class MainWindow
{
    // ------------------------------------------------------------------
    // File ▸ Export ▸ …
    // ------------------------------------------------------------------

    async Task SaveAsAsync(string ext)
    {
        // This label is only what the publishing check shows. The picker's suggested file name
        // comes from SuggestedExportName below.
        string suggested = ext == "odt"
            ? Loc.T("OpenDocument (.odt) export")
            : PublicationOutputName("." + ext);
        // Only publication formats ask for permission. Any other extension goes straight to the
        // picker.
        if (FileFormats.IsPublicationOutput(ext) && !await PublishingAllowedAsync(suggested))
            return;

        var files = StorageProvider;
        var file = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Export"),
            DefaultExtension = ext,
            ShowOverwritePrompt = true,
            SuggestedFileName = SuggestedExportName(ext.ToUpperInvariant()),
            FileTypeChoices = [new FilePickerFileType(ext.ToUpperInvariant())
                { Patterns = ["*." + ext] }],
        });
        // A cancelled picker, or a storage item with no local path, both give null and end the
        // export quietly.
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        // The picker may hand back a name with a different extension than the one asked for. When
        // it does and that name is a publication format, permission is asked again under the new
        // name; a matching extension was already cleared above.
        if (!Path.GetExtension(path).Equals("." + ext, StringComparison.OrdinalIgnoreCase) && FileFormats.IsPublicationOutput(path) &&
            !await PublishingAllowedAsync(PublicationOutputName(path)))
            return;

        // The document and formatter are read here on the UI thread, so the background save works
        // on what was current when the command ran.
        var exportDoc = View.Editor.Document;
        var exportFormatter = View.Formatter;
        try
        {
            // Writing is a pure function of the file; the window can keep scrolling meanwhile.
            var notes = await Task.Run(() => FileFormats.Save(exportDoc, path,
                exportFormatter));
            SetMessage(Loc.T("Exported {0}", Path.GetFileName(path)));
            if (notes.Count > 0)
                await MessageDialog.Show(this, Loc.T("Export notes"),
                    string.Join("\n", notes), MessageDialog.Buttons.Ok);
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Export failed"), ex.Message, MessageDialog.Buttons.Ok);
        }
    }

    async Task PrintAsync()
    {
        if (!await PublishingAllowedAsync(Loc.T("Printing"))) return;

        if (OperatingSystem.IsWindows())
        {
            try
            {
                var layout = LayoutForExport();
                var job = await PrintDialog.Show(this, layout.PageCount);
                if (job is null) return;
                int sent = WindowsPrinter.Print(View, layout, job);
                SetMessage(PrintDialog.PrintedMessage(sent, job.Printer, job.Copies));
            }
            catch (Exception ex)
            {
                await MessageDialog.Show(this, Loc.T("Print failed"),
                    ex.Message + Loc.T("\n\nFile ▸ Export ▸ PDF for Print Publication always works as a fallback."),
                    MessageDialog.Buttons.Ok);
            }
            return;
        }

        // Only desktop Linux and macOS with no registered PDF hand-off take the print-service
        // route. Android, and any platform that sets App.PrintPdf, fall through to the PDF path
        // below.
        if ((OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            && !OperatingSystem.IsAndroid() && App.PrintPdf is null)
        {
            // Desktop Linux and macOS print through CUPS. PDF export remains the
            // canonical distribution path; this is a convenience over the standard print service.
            await PrintThroughPrintServiceAsync();
            return;
        }

        // The honest-PDF print path lays out once through the same export the file uses, then hands
        // that PDF to the OS: its own print machinery spools it, with whatever printers it sees.
        try
        {
            var layout = LayoutForExport();
            // CreateDirectory does nothing when the folder already exists, so every print reuses
            // the same temporary folder.
            var folder = Path.Combine(Path.GetTempPath(), "TorsaLio", "print");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, SuggestedExportName("PRINT") + ".pdf");
            var report = await Task.Run(() => PdfWriter.Write(layout, path, PdfExportOptions.For(PdfPreset.Print)));
            bool sent = false;
            // Once the hand-off returns, the job counts as sent. If it throws, the failure goes to
            // the dialog in the outer catch instead.
            var handOff = App.PrintPdf;
            if (handOff is not null)
            {
                // A platform that routes the PDF through its own print UI; no default print verb
                // exists off a desktop, so the capability is its own seam.
                await handOff(path, Path.GetFileNameWithoutExtension(path));
                sent = true;
            }
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
                    sent = true;
                }
                catch { sent = false; /* no printer / no handler — the Open handover below still lands */ }
            }
            // When nothing took the job, the PDF is opened with the system's default handler so
            // the user can print from the viewer; the status line says which of the two happened.
            if (!sent)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            SetMessage(sent
                ? Loc.T("Sent {0} pages to the printer", report.Pages)
                : Loc.T("Opened the {0}-page print PDF; print it from the viewer", report.Pages));
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Print failed"), ex.Message,
                MessageDialog.Buttons.Ok);
        }
    }

    /// <summary>
    /// Linux and macOS printing as CUPS does it: the honest PDF, named and paginated by the
    /// dialog, sent to the chosen queue.
    /// </summary>
    async Task PrintThroughPrintServiceAsync()
    {
        if (!await PublishingAllowedAsync(Loc.T("Printing"))) return;

        string fallback = Loc.T("\n\nFile ▸ Export ▸ PDF for Print Publication always works as a fallback.");
        try
        {
            var connections = await Task.Run(CupsPrinter.Printers);
            // The default queue is only asked for when at least one printer was found; with none,
            // the dialog gets no preferred printer.
            string? preferred = connections.Count > 0 ? await Task.Run(CupsPrinter.DefaultPrinter) : null;
            var layout = LayoutForExport();
            var job = await PrintDialog.Show(this, layout.PageCount, connections,
                preferred, trueSizeNote: false);
            if (job is null) return;

            var folder = Path.Combine(Path.GetTempPath(), "TorsaLio", "print");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, SuggestedExportName("PRINT") + ".pdf");
            var report = await Task.Run(() => PdfWriter.Write(layout, path,
                PdfExportOptions.For(PdfPreset.Print)));
            // A failed print returns its diagnostic text instead of throwing, so it gets the same
            // fallback hint as an exception.
            var (ok, diag) = await Task.Run(() => CupsPrinter.Print(path, job, report.Pages));
            if (ok)
            {
                // The page range is inclusive at both ends: FromPage 3 and ToPage 7 report 5
                // pages.
                SetMessage(PrintDialog.PrintedMessage(
                    job.ToPage - job.FromPage + 1, job.Printer, job.Copies));
            }
            else
            {
                await MessageDialog.Show(this, Loc.T("Print failed"), diag + fallback,
                    MessageDialog.Buttons.Ok);
            }
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Print failed"), ex.Message + fallback,
                MessageDialog.Buttons.Ok);
        }
    }

    async Task InsertPictureAsync()
    {
        var files = StorageProvider;
        var picked = await files.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Insert Picture"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Pictures"))
            {
                Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.tif", "*.tiff"],
            }],
        });
        // An empty pick is a cancel. A picked item with no local path is treated the same way.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(path);
            // The content type follows the extension alone. Anything not listed, including ".png",
            // is labelled PNG.
            string type = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".tif" or ".tiff" => "image/tiff",
                _ => "image/png",
            };
            View.Editor.InsertImage(new Model.ImageData { Bytes = bytes, ContentType = type });
            SetMessage(Loc.T("Inserted {0} — to describe it, select the picture, then Format ▸ Picture…",
                Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Insert Picture failed"), ex.Message,
                MessageDialog.Buttons.Ok);
        }
    }

    /// <summary>
    /// Insert ▸ Table: a plain rows × columns picture, placed short of its ends like any other
    /// block. The size is asked, not picked from a grid — a table is a deliberate few clicks.
    /// </summary>
    async Task InsertTableAsync()
    {
        // Cells and bands are refused before the size is asked, so the user never types a size
        // that cannot be used.
        if (View.Editor.Cell is not null)
        {
            SetMessage(Loc.T("Tables cannot be nested inside a table cell."));
            return;
        }
        if (View.Editor.Band is not null)
        {
            SetMessage(DocumentView.BandTableRefusedText);
            return;
        }
        var reply = await InputDialog.Show(this, Loc.T("Insert Table"), Loc.T("Rows × columns:"),
            "3 × 3", boxWidth: 300);
        if (string.IsNullOrWhiteSpace(reply)) return;
        // "3 × 4", "3x4", "3,4" and "3 4" all parse as two parts, because empty entries between
        // separators are dropped. "3 by 4" gives three parts and is rejected.
        var parts = reply.Split(['x', 'X', '×', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
        // A number too large for int fails TryParse and, like zero or a negative size, gets the
        // format message.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int rows)
            || !int.TryParse(parts[1], out int columns) || rows < 1 || columns < 1)
        {
            await MessageDialog.Show(this, Loc.T("Insert Table"),
                Loc.T("Enter the size as rows × columns, for example 3 × 4."), MessageDialog.Buttons.Ok);
            return;
        }
        View.Editor.InsertTable(rows, columns);
        // The message reports the size limited to 200 rows and 20 columns: a request for 500 × 5
        // is reported as 200 × 5, with the capped note added.
        int keptRows = Math.Min(rows, 200);
        int keptColumns = Math.Min(columns, 20);
        SetMessage(Loc.T("Inserted a {0} × {1} table; Tab moves between cells, Tab in the last cell adds a row", keptRows, keptColumns)
                   + (keptRows != rows || keptColumns != columns
                      ? Loc.T(" (the size was capped at 200 × 20)")
                      : ""));
    }

    // ------------------------------------------------------------------
    // The page-image exports
    // ------------------------------------------------------------------

    /// <summary>The open document's name with a channel tag, for a suggestion in an export dialog.</summary>
    string SuggestedExportName(string channel)
    {
        var doc = View.Editor.Document;
        // The name comes from the saved file, then the document title, then "Untitled". A file
        // "Novel.docx" with channel "PDFA" gives "Novel_PDFA_" followed by the stamp.
        string baseName = doc.FilePath is not null
            ? Path.GetFileNameWithoutExtension(doc.FilePath)
            : string.IsNullOrWhiteSpace(doc.Info.Title) ? "Untitled" : doc.Info.Title!;
        return baseName + "_" + channel + "_" + PressTime.Stamp();
    }

    /// <summary>Lay the document out for an export — unpaginated, however the window is wide right now.</summary>
    DocumentLayout LayoutForExport()
        => Paginator.LayoutForRender(View.Formatter, View.Editor.Document, View.Layout);

    /// <summary>
    /// View ▸ Print Preview: the laid-out pages as pressed sheets in their own window, drawn by the
    /// same page paint the view uses — the honest PDF's picture, one window showing it. One
    /// preview exists; a second request focuses it, re-laid for whatever the editor now holds.
    /// </summary>
    void OpenPrintPreview()
    {
        var layout = LayoutForExport();
        // The property pattern also fails on null, so a missing or hidden preview falls through to
        // creating a new one.
        if (_previewWindow is { IsVisible: true } open)
        {
            open.Refresh(layout);
            open.Activate();
            return;
        }
        _previewWindow = new PrintPreviewWindow(
            layout,
            View.RenderPageForPrint,
            print: PrintAsync,
            exportPdf: () => ExportPdfAsync(PdfPreset.Print),
            relayout: LayoutForExport,
            documentTitle: View.Editor.Document.Info.Title);
        _previewWindow.Closed += (_, _) =>
        {
            // Clearing the field on close means the next request builds a fresh window instead of
            // refreshing a closed one.
            _previewWindow = null;
            View.Focus(); // the preview is gone; the editor takes the keyboard back
        };
        _previewWindow.Show(this);
    }

    /// <summary>
    /// File ▸ Export ▸ PDF… — the honest PDF, one of the presets. The options step is shared with
    /// print; the result opens nothing, and says what it wrote.
    /// </summary>
    async Task ExportPdfAsync(PdfPreset preset)
    {
        if (!await PublishingAllowedAsync(Loc.T("A PDF export"))) return;

        var options = PdfExportOptions.For(preset);
        // This page count only sets the range the dialog offers. The pages actually written are
        // laid out again after the file is picked.
        int totalPages = Paginator.LayoutForRender(View.Formatter, View.Editor.Document, View.Layout).PageCount;
        // Only the e-book preset starts from the pictures-resolution preference; every other
        // preset keeps pictures as they are.
        var pictures = preset == PdfPreset.Online
            ? PicturePolicy.FromPpi(_prefs.ExportPicturesPpi)
            : PicturePolicy.Keep;
        // The reflowable projection carries the art at its flat ceiling like every e-channel.
        var choice = await PdfExportDialog.Show(this, preset, totalPages, options.Outline, pictures);
        if (choice is null) return;
        options.FromPage = choice.From;
        options.ToPage = choice.To;
        options.Outline = choice.Outline;
        options.Pictures = choice.Pictures;
        options.PdfX = choice.PdfX;
        options.IccProfilePath = choice.Icc;
        // PDF/X overrides the preset's version and links whatever the preset chose.
        if (choice.PdfX)
        {
            // Version is held as major × 10 + minor: 13 shows as "1.3" through the / 10 and % 10
            // below.
            options.Version = 13;
            options.Links = false; // nothing in PDF/X-4 may open one
        }

        // The channel tag only names the suggested file; the options above decide what is written.
        string channel = preset switch
        {
            PdfPreset.Online => "WEB",
            PdfPreset.ImageQuality => "HQ",
            PdfPreset.Accessible => "UA",
            PdfPreset.Archive => "PDFA",
            PdfPreset.ArchiveAccessible => "PDFA-UA",
            _ => "PRINT",
        };
        var files = StorageProvider;
        var file = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Export PDF {0}.{1} ({2})", options.Version / 10, options.Version % 10,
                PdfExportOptions.Name(preset)),
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true,
            SuggestedFileName = SuggestedExportName(channel),
            FileTypeChoices = [new FilePickerFileType(Loc.T("PDF")) { Patterns = ["*.pdf"] }],
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;

        // Pagination is off the bounded window: every channel is the whole document.
        try
        {
            var layout = LayoutForExport();
            // Only the writer runs off the UI thread; layout, the picker and every dialog stay on
            // it.
            var report = await Task.Run(() => PdfWriter.Write(layout, path, options));
            SetMessage(Loc.T("Exported {0}: {1} pages, PDF {2}.{3}", Path.GetFileName(path),
                report.Pages, options.Version / 10, options.Version % 10)
                + (report.Warnings.Count > 0
                    ? " — " + Loc.Tn(report.Warnings.Count, "{0} warning", "{0} warnings")
                    : ""));
            if (report.Warnings.Count > 0)
                await MessageDialog.Show(this, Loc.T("Export notes"),
                    string.Join("\n", report.Warnings), MessageDialog.Buttons.Ok);
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Export failed"), ex.Message,
                MessageDialog.Buttons.Ok);
        }
    }

    /// <summary>File ▸ Export ▸ XPS…: the same laid-out pages, page for page, with embedded fonts.</summary>
    async Task ExportXpsAsync()
    {
        if (!await PublishingAllowedAsync(Loc.T("An XPS export"))) return;

        var files = StorageProvider;
        var file = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Export XPS"),
            DefaultExtension = "xps",
            ShowOverwritePrompt = true,
            SuggestedFileName = SuggestedExportName("XPS"),
            FileTypeChoices = [new FilePickerFileType(Loc.T("XPS document")) { Patterns = ["*.xps", "*.oxps"] }],
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;

        try
        {
            var layout = LayoutForExport();
            var report = await Task.Run(() => XpsWriter.Write(layout, path));
            SetMessage(Loc.T("Exported {0}: {1} pages, {2} fonts embedded",
                Path.GetFileName(path), report.Pages, report.Fonts));
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Export failed"), ex.Message,
                MessageDialog.Buttons.Ok);
        }
    }

    /// <summary>
    /// Format ▸ Writer Layout: a document-wide flag, saved in the file, making the same words
    /// paginate like LibreOffice Writer's instead of Word's.
    /// </summary>
    void ToggleLayoutModel()
    {
        var doc = View.Editor.Document;
        // The flag flips between the two models, so a second toggle restores the first.
        doc.LayoutModel = doc.LayoutModel == Model.LayoutModel.Writer
            ? Model.LayoutModel.Word
            : Model.LayoutModel.Writer;
        _writerItem.IsChecked = doc.LayoutModel == Model.LayoutModel.Writer;
        // Not an edit: the flag rides in the next save, like the hyphenation language.
        View.Editor.IsDirty = true;
        UpdateTitle();
        // The view is laid out again right away so the open pages show the new model's pagination.
        View.Relayout();
        SetMessage(doc.LayoutModel == Model.LayoutModel.Writer
            ? Loc.T("Laid out by LibreOffice Writer's rules")
            : Loc.T("Laid out by Word's rules"));
    }

    /// <summary>
    /// File ▸ Export ▸ EPUB 3…: the reflowable e-channel of the same words — never a rendering,
    /// always re-flowable text at whatever size the reader's device renders. The formatter
    /// supplies the print widths, so the EPUB's line breaks share the proofs' live break langs.
    /// The picture step (KEEP / FLAT) is the e-channel's explicit consent to the honest size cut.
    /// </summary>
    async Task ExportEpubAsync()
    {
        if (!await PublishingAllowedAsync(Loc.T("An EPUB export"))) return;

        var epubChoice = await EpubExportDialog.Show(
            this,
            PicturePolicy.FromPpi(_prefs.ExportPicturesPpi),
            EbookStore.Any);
        if (epubChoice is null) return;

        var rules = EbookStoreRules.For(epubChoice.Store);
        // With no store the tag is "EPUB"; otherwise it is the store's enum name in upper case
        // followed by "-EPUB".
        string suggested = SuggestedExportName(epubChoice.Store == EbookStore.Any
            ? "EPUB" : epubChoice.Store.ToString().ToUpperInvariant() + "-EPUB");
        // Stores whose rules ask for a plain file name get the suggestion passed through PlainName
        // before the picker shows it.
        if (rules.PlainFileName) suggested = EbookStoreRules.PlainName(suggested);
        var files = StorageProvider;
        var file = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Export EPUB 3"),
            DefaultExtension = "epub",
            ShowOverwritePrompt = true,
            SuggestedFileName = suggested,
            FileTypeChoices = [new FilePickerFileType(Loc.T("EPUB")) { Patterns = ["*.epub"] }],
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;

        try
        {
            // Document and formatter are captured on the UI thread before the background save.
            var doc = View.Editor.Document;
            var formatter = View.Formatter;
            // This is read before the save so that an identifier the save mints can be noticed
            // afterwards.
            bool hadIdentifier = !string.IsNullOrWhiteSpace(doc.Info.Identifier);
            // The cover step comes after the file is picked: it manages its own gallery file.
            var cover = await EpubCoverPicker.AskAsync(this);
            // Writing is a pure function of the file; the window can keep scrolling meanwhile.
            var notes = await Task.Run(() => FileFormats.Save(doc, path, formatter, cover,
                epubChoice.Pictures, epubChoice.Store));
            if (!hadIdentifier && !string.IsNullOrWhiteSpace(doc.Info.Identifier))
            {
                // A minted identifier now lives in the document; it rides in the next save.
                View.Editor.IsDirty = true;
                UpdateTitle();
            }
            SetMessage(cover is null
                ? Loc.T("Exported {0}", Path.GetFileName(path))
                : Loc.T("Exported {0} with cover", Path.GetFileName(path)));
            if (notes.Count > 0)
                await MessageDialog.Show(this, Loc.T("Export notes"),
                    string.Join("\n", notes), MessageDialog.Buttons.Ok);
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, Loc.T("Export failed"), ex.Message, MessageDialog.Buttons.Ok);
        }
    }

    /// <summary>Format ▸ Book Pages…: the cover, the title page, preliminaries, and the final page.</summary>
    async Task BookPagesAsync()
    {
        var dialog = new BookPagesDialog(View);
        await dialog.ShowDialog(this);
        if (dialog.Message is { } message) SetMessage(message);
        // These dialogs can change document styles, so the style list and toolbar are refreshed
        // after them; the cover wrap dialog is followed by neither.
        RefreshStyleChoices();
        SyncToolbar();
        View.Focus();
    }

    /// <summary>Output ▸ Make Cover Wrap…: the trim, the flaps, and the back drawn from known parts.</summary>
    async Task CoverWrapAsync()
    {
        var dialog = new CoverWrapDialog(View);
        await dialog.ShowDialog(this);
        if (dialog.Message is { } message) SetMessage(message);
        View.Focus();
    }

    /// <summary>
    /// Large Print… (WCAG 1.4.12): the required spacing-only triplet, or the recorded Large Print
    /// profile multiplying everything that stands on the grid — one document-wide change, undone
    /// with the rest of Format. Print-only never changes a saved distance.
    /// </summary>
    async Task LargePrintAsync()
    {
        var dialog = new LargePrintDialog(View);
        await dialog.ShowDialog(this);
        if (dialog.Message is { } message) SetMessage(message);
        RefreshStyleChoices();
        SyncToolbar();
        View.Focus();
    }

    /// <summary>
    /// Output ▸ Publish… (ide0020): one desk for a recorded KDP trim and dressing and a finished
    /// print PDF; Export Print is the same with the output step first.
    /// </summary>
    async Task PublishAsync(bool export)
    {
        var dialog = new PublishDialog(View, export);
        await dialog.ShowDialog(this);
        if (dialog.Message is { } message) SetMessage(message);
        RefreshStyleChoices();
        SyncToolbar();
        View.Focus();
    }

    /// <summary>
    /// Platform-stable autosave identity: the lowercase full path, or the lowercase path itself
    /// when it cannot be resolved.
    /// </summary>
    static string AutoSaveKey(string path)
    {
        // GetFullPath throws on a malformed path, and then the raw path is used instead.
        // Lowercasing makes "C:\Books\A" and "c:\books\a" the same key.
        try { return Path.GetFullPath(path).ToLowerInvariant(); }
        catch { return path.ToLowerInvariant(); }
    }
}
