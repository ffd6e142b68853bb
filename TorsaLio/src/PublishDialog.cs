/*
 * Lets the user pick a print service or ebook store, shows the page count, margin minimums and
 * warnings for that choice, and can either rewrite the book's page setup for a print service or
 * export an interior PDF or an EPUB. The constructor builds the controls, and a local Refresh
 * function recomputes them whenever the destination or bleed changes. FinishedLayout caches one
 * pagination per view.Layout instance, and Refresh, ExportAsync and ApplyFormattingAsync all read
 * page counts from it. ApplyFormattingAsync applies the print setup twice, because the margins
 * depend on the page count that the margins themselves change.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;
using TorsaLio.Text;

namespace TorsaLio.UI;

// Prepares a book for a print service or an ebook store and writes the export.
//
// The print branch: choosing a print service sets the trim size, the bleed flag,
// and mirrored margins that meet the service's minimum for the current page
// count, then writes an interior PDF.
//
// The non-print branch: a reflowable EPUB 3 for the ebook stores.
public sealed class PublishDialog : Window
{
    /// <summary>
    /// Backing store for Message; the setter also copies each value into the _note text block once
    /// that block exists.
    /// </summary>
    private string? _message;

    public string? Message
    {
        get => _message;
        private set
        {
            _message = value;
            // A null message clears the note instead of leaving old text in it.
            if (_note is not null) _note.Text = value ?? "";
        }
    }

    private TextBlock? _note;

    /// <summary>
    /// exportNow changes only the export button's label and whether that button is the default.
    /// </summary>
    public PublishDialog(DocumentView view, bool exportNow)
    {
        Ui.NameOnShow(this);
        Title = L.T("Publishing Destination");
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // destBox lists these values in the same order, so destBox.SelectedIndex indexes dests
        // directly.
        var dests = Enum.GetValues<Destination>();
        var destBox = new ComboBox
        {
            ItemsSource = dests.Select(PublishingRules.DisplayName).ToList(),
            SelectedIndex = 0,
            Width = 380,
        };
        // Holds the TrimSize objects currently listed in the trims box, in the same order, so the
        // box's SelectedIndex maps back to a TrimSize; Refresh replaces this list when the filter
        // changes.
        var shownTrims = PublishingRules.Trims.ToList();
        var trims = new ComboBox
        {
            ItemsSource = shownTrims.Select(t => t.ToString()).ToList(),
            SelectedIndex = 0,
            Width = 300,
        };
        var bleed = Ui.Check(L.T("Bleed (required by IngramSpark; KDP only if images run to the edge)"), false);
        var paper = new PaperChoice(view.Editor.Document);
        paper.Fill(dests[0]);
        // The positions matter: ExportAsync maps indexes 0 to 3 to PDF versions and treats index 3
        // as PDF/X.
        var pdfVer = new ComboBox
        {
            ItemsSource = new[]
            {
                L.T("PDF 1.4 (recommended for print services)"),
                L.T("PDF 1.7"),
                L.T("PDF 2.0"),
                L.T("PDF/X-1a:2001 — CMYK, IngramSpark's standard"),
            },
            SelectedIndex = 0, Width = 340,
        };
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        var warnings = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 60, 20)),
        };

        var cur = view.Editor.Document.FinalSection;
        // Preselects the trim whose size is within one point of the current final section's page
        // size; a page 431.5 pt wide matches a 432 pt trim. If no trim matches, the first one
        // stays selected.
        var startTrim = PublishingRules.Trims.ToList().FindIndex(t => Math.Abs(t.WidthPt - cur.PageWidth) < 1
                                                                      && Math.Abs(t.HeightPt - cur.PageHeight) < 1);
        if (startTrim >= 0) trims.SelectedIndex = startTrim;
        bleed.IsChecked = cur.Bleed > 0;

        // Subscribed before the Refresh handler, so the PDF version is adjusted before Refresh
        // reads the controls.
        destBox.SelectionChanged += (_, _) =>
        {
            // IngramSpark takes PDF/X-1a; other destinations fall back from it.
            var d0 = dests[destBox.SelectedIndex];
            // Choosing IngramSpark selects PDF/X. Leaving it resets to PDF 1.4 only if PDF/X was
            // selected, so other choices the user made are kept.
            if (d0 == Destination.IngramPrint) pdfVer.SelectedIndex = 3;
            else if (pdfVer.SelectedIndex == 3) pdfVer.SelectedIndex = 0;
        };
        destBox.SelectionChanged += (_, _) => Refresh();
        bleed.IsCheckedChanged += (_, _) => Refresh();
        // The first Refresh sets the enabled states and filters the trim list before any control
        // is shown.
        Refresh();

        var col = Ui.Column(8);
        col.Children.Add(Ui.Labeled(L.T("Destination:"), destBox));
        col.Children.Add(Ui.Labeled(L.T("Trim size:"), trims));
        col.Children.Add(bleed);
        col.Children.Add(Ui.Labeled(L.T("Paper (kept in the book):"), paper.Box));
        col.Children.Add(Ui.Labeled(L.T("PDF version:"), pdfVer));
        col.Children.Add(info);
        col.Children.Add(warnings);
        var trial = LicenceGate.TrialLine();
        if (trial is not null) col.Children.Add(trial);
        // Assigning _note here gives the Message setter a place to show later messages.
        col.Children.Add(_note = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560, FontWeight = FontWeight.SemiBold });
        col.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Apply Formatting"), async () =>
            {
                // Math.Max turns a SelectedIndex of -1 (nothing selected) into the first listed
                // trim.
                await ApplyFormattingAsync(view, dests[destBox.SelectedIndex],
                    shownTrims[Math.Max(0, trims.SelectedIndex)], bleed.IsChecked == true, paper.Word, Refresh);
            }, isDefault: false),
            Ui.Button(exportNow ? L.T("Export…") : L.T("Export Now…"), async () =>
            {
                await ExportAsync(view, dests[destBox.SelectedIndex], pdfVer.SelectedIndex);
            }, isDefault: exportNow),
            Ui.Button(L.T("Close"), Close)));
        Content = Ui.Scrolling(col);

        // Refreshes the controls, the page count, the calculated margins and
        // the warnings for the chosen destination.
        void Refresh()
        {
            // Repeated selection changes reuse the cached pagination unless the view's layout
            // object has changed.
            var layout = FinishedLayout(view);
            var d = dests[destBox.SelectedIndex];
            bool print = PublishingRules.IsPrint(d);
            trims.IsEnabled = print;
            bleed.IsEnabled = print;
            pdfVer.IsEnabled = print;
            paper.Fill(d);
            paper.Box.IsEnabled = print;

            // KDP lists only trims flagged Kdp and IngramSpark only those flagged Ingram; ebook
            // destinations list every trim.
            var fitting = PublishingRules.Trims
                .Where(t => d == Destination.KdpPrint ? t.Kdp : d == Destination.IngramPrint ? t.Ingram : true)
                .ToList();
            // The box is rebuilt only when the filtered sequence differs, so the user's selection
            // survives changes that leave the list alone.
            if (!fitting.SequenceEqual(shownTrims))
            {
                TrimSize? selected = trims.SelectedIndex >= 0 && trims.SelectedIndex < shownTrims.Count
                    ? shownTrims[trims.SelectedIndex]
                    : null;
                shownTrims = fitting;
                trims.ItemsSource = shownTrims.Select(t => t.ToString()).ToList();
                // If the previously selected trim is not in the new list, IndexOf returns -1 and
                // Math.Max selects the first entry.
                trims.SelectedIndex = Math.Max(0, selected is null ? 0 : shownTrims.IndexOf(selected));
            }
            // Setting this may raise IsCheckedChanged and run Refresh again; the nested pass finds
            // bleed already checked.
            if (d == Destination.IngramPrint) bleed.IsChecked = true;

            int pageCount = layout.PageCount;
            if (print)
            {
                // The inside minimum depends on the page count under each service's rules; the
                // outside minimum depends on bleed for KDP and is fixed at 0.5 in for IngramSpark.
                double inside = d == Destination.KdpPrint
                    ? PublishingRules.KdpInsideMargin(pageCount)
                    : PublishingRules.IngramInsideMargin(pageCount);
                double outside = d == Destination.KdpPrint
                    ? PublishingRules.KdpOutsideMargin(bleed.IsChecked == true)
                    : 0.5;
                info.Text = L.T("Current layout: {0} pages (blank leaves included). Service minimums at this length: inside {1:0.###} in, outside {2:0.###} in{3}. Applying the destination sets mirrored margins above these minimums on every section, then re-paginates. Output: interior PDF with embedded fonts, named with the channel code and a Central-time stamp.",
                    pageCount, inside, outside, bleed.IsChecked == true ? L.T(", 0.125 in bleed") : "");
                warnings.Text = string.Join("\n", Preflight.Check(layout, d));
                // Returning here keeps the ebook text below from overwriting the print
                // information.
                return;
            }

            info.Text = L.T("Reflowable EPUB 3: one file per Heading 1, nested contents (the book title is kept out of it), NCX for older readers, no fixed pagination. Kindle and IngramSpark ebook both accept this file.");
            // Warns only when no paragraph is level 1, either by its style's outline level or by a
            // level-1 TC entry.
            warnings.Text = view.Editor.Document.Paragraphs.Any(p =>
                    view.Editor.Document.Styles.OutlineLevel(p.StyleId) == 1 || p.TcEntries.Any(t => t.Level == 1))
                ? ""
                : L.T("No Heading 1 paragraphs found: the ebook will be a single section with no chapter navigation.");
        }
    }

    private DocumentLayout? _finished;
    /// <summary>
    /// The view.Layout instance the cache was built from. It is compared by reference, so any new
    /// layout object invalidates the cache.
    /// </summary>
    private DocumentLayout? _finishedFor;

    // Paginate the document the way it is rendered once, and reuse the result
    // until the view's layout changes.
    private DocumentLayout FinishedLayout(DocumentView view)
    {
        if (_finished is null || !ReferenceEquals(_finishedFor, view.Layout))
        {
            _finishedFor = view.Layout;
            _finished = TorsaLio.Layout.Paginator.LayoutForRender(view.Formatter, view.Editor.Document, view.Layout);
        }
        return _finished;
    }

    private async Task ExportAsync(DocumentView view, Destination d, int pdfVersionIndex)
    {
        // Every destination passes the licence gate before anything is written.
        if (!await LicenceGate.AllowedAsync(this, PublishingRules.IsPrint(d) ? L.T("A PDF export") : L.T("An EPUB export"))) return;
        var doc = view.Editor.Document;
        // Base name order: the saved file name without its extension, then the title, then a
        // localized "Untitled".
        var baseName = doc.FilePath is not null ? Path.GetFileNameWithoutExtension(doc.FilePath)
                     : string.IsNullOrWhiteSpace(doc.Info.Title) ? L.T("Untitled") : doc.Info.Title;
        string ext = PublishingRules.IsPrint(d) ? "pdf" : "epub";
        var store = EbookStoreRules.FromDestination(d);
        // Gives names of the form "Book_code_stamp"; stores that need plain file names get them
        // rewritten below.
        var fileName = $"{baseName}_{PublishingRules.ChannelCode(d)}_{PressTime.Stamp()}";
        if (!PublishingRules.IsPrint(d) && EbookStoreRules.For(store).PlainFileName)
            fileName = EbookStoreRules.PlainName(fileName);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Export for ") + PublishingRules.DisplayName(d),
            DefaultExtension = ext,
            ShowOverwritePrompt = true,
            SuggestedFileName = fileName,
            FileTypeChoices = new[] { new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } } },
        });
        var path = file?.TryGetLocalPath();
        // If the picker is cancelled or the file has no local path, nothing is written and the
        // dialog stays open.
        if (path is null) return;
        try
        {
            if (PublishingRules.IsPrint(d))
            {
                // "pages" holds the PDF version times ten; for example, index 1 gives 17 for PDF
                // 1.7, and an unexpected index falls back to 14.
                var pages = pdfVersionIndex switch
                {
                    0 => 14, // 1.4
                    1 => 17, // 1.7
                    2 => 20, // 2.0
                    3 => 13, // 1.3 — PDF/X-1a
                    _ => 14,
                };
                var layout = FinishedLayout(view);
                var options = PdfExportOptions.ForDestination(d, pages);
                options.PdfX = pdfVersionIndex == 3;
                // The write runs on the thread pool so the window stays responsive; it uses the
                // same cached layout that Refresh showed.
                var report = await Task.Run(() => TorsaLio.Io.Pdf.PdfWriter.Write(layout, path, options));
                Message = L.Tn(report.Pages, "Exported {1}: {0} page", "Exported {1}: {0} pages", Path.GetFileName(path))
                          + (report.Warnings.Count > 0
                              ? L.Tn(report.Warnings.Count, " — {0} preflight warning", " — {0} preflight warnings")
                              : L.T(" — preflight clean"));
                // The status line is set first, and the warnings then appear one per line in a
                // separate dialog.
                if (report.Warnings.Count > 0)
                    await MessageDialog.Show(this, L.T("Preflight"), string.Join("\n", report.Warnings));
            }
            else
            {
                var choice = await EpubExportDialog.Show(this,
                    TorsaLio.Io.PicturePolicy.FromPpi(Preferences.Load().ExportPicturesPpi),
                    store, storeFixed: store != EbookStore.Any);
                // Cancelling the EPUB options returns without writing anything and leaves this
                // dialog open.
                if (choice is null) return;
                var cover = await EpubCoverPicker.AskAsync(this);
                var formatter = view.Formatter;
                var hadIdentifier = !string.IsNullOrWhiteSpace(doc.Info.Identifier);
                var notes = await Task.Run(() => FileFormats.Save(doc, path, formatter, cover, choice.Pictures, choice.Store));
                // Saving may fill in an empty identifier. Marking the document dirty makes sure
                // that new identifier gets saved with the book.
                if (!hadIdentifier && !string.IsNullOrWhiteSpace(doc.Info.Identifier)) view.Editor.IsDirty = true;
                Message = L.T("Exported {0}", Path.GetFileName(path));
                if (notes.Count > 0)
                    await MessageDialog.Show(this, L.T("Export notes"), string.Join("\n", notes));
            }
            // The dialog closes only after a successful export; a failure shows its message and
            // keeps the dialog open.
            Close();
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, L.T("Export failed"), ex.Message);
        }
    }

    // Apply Formatting: lay the book out for the destination — trim size,
    // bleed and margins by the service's rules, with the chosen paper.
    private async Task ApplyFormattingAsync(DocumentView view, Destination d, TrimSize trim, bool bleed, string paper, Action refresh)
    {
        // Ebook destinations have no page setup, so nothing changes and no licence check runs.
        if (!PublishingRules.IsPrint(d))
        {
            Message = L.T("Ebook destinations do not change page setup.");
            return;
        }
        if (!await LicenceGate.AllowedAsync(this, L.T("Formatting for {0}", PublishingRules.DisplayName(d)))) return;
        var doc = view.Editor.Document;
        // Reflows with a no-op section change so the layout reflects the document before the first
        // count is taken.
        view.Editor.ApplySection(_ => { }, true); // reflow so the new pages exist
        PublishingRules.ApplyPrintSetup(doc, d, trim, bleed, FinishedLayout(view).PageCount, paper);
        // Margins depend on the page count, so the setup is applied again
        // against the count that stands after relayout.
        view.Relayout();
        // Second pass: if the first margins pushed the book into a different page-count bracket,
        // the inside margin is recomputed for the new count. Only two passes are made.
        PublishingRules.ApplyPrintSetup(doc, d, trim, bleed, FinishedLayout(view).PageCount, paper);
        view.Relayout();
        view.Editor.IsDirty = true; // page setup is a document change, like any other
        // Refresh shows the margin minimums and warnings for the layout as it now stands.
        refresh();
        // The reported count comes from the layout after the final relayout.
        Message = L.Tn(FinishedLayout(view).PageCount,
            "Formatted for {1}: {2}, {0} page.",
            "Formatted for {1}: {2}, {0} pages.",
            PublishingRules.DisplayName(d), trim.Name);
    }
}
