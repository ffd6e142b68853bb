/*
 * Collects every setting for a print cover wrap in one window, seeding trim, page count, paper,
 * spine text and ISBN from the open document, and shows the cover size live as the inputs that set
 * it change. Opts reads the controls into a fresh CoverWrapOptions each time it is called.
 * Geometry hands that snapshot to CoverWrap.Geometry for the on-screen summary, and the Write
 * button hands it to CoverWrap.Write on a worker thread after a page-count check, a licence gate
 * and a save picker. Picker pairs each path box with a Browse button that fills it from an
 * open-file dialog.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TorsaLio.Io;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio.UI;

/// <summary>The back, the spine and the front cover as one PDF page with bleed,
/// sized from the book's own page count.</summary>
public sealed class CoverWrapDialog : Window
{
    /// <summary>
    /// Holds the size-and-spine summary, or the exception's message when the geometry cannot be
    /// worked out.
    /// </summary>
    private readonly TextBlock _geom = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 600, FontWeight = FontWeight.SemiBold };
    /// <summary>
    /// Shows the geometry notes; after a successful write it shows the notes CoverWrap.Write
    /// returned instead.
    /// </summary>
    private readonly TextBlock _notes = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 600, Opacity = 0.85 };
    /// <summary>
    /// Stays null unless a wrap was written from this dialog, since only the Write handler sets it.
    /// </summary>
    public string? Message { get; private set; }

    public CoverWrapDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = L.T("Cover Wrap");
        Width = 700; SizeToContent = SizeToContent.Height; CanResize = true;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var doc = view.Editor.Document;
        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("The back cover, the spine and the front cover as one PDF page with bleed, sized from this book's own page count, so the interior and the wrap can never disagree. KDP's rules are its own cover page's. IngramSpark's are its File Creation Guide's, and IngramSpark decides the spine with its Cover Template Generator: give its template below and the wrap takes the area it draws, never its page."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 630
        });
        var dests = new[] { Destination.KdpPrint, Destination.IngramPrint };
        var destBox = new ComboBox { ItemsSource = dests.Select(PublishingRules.DisplayName).ToList(), SelectedIndex = 0, Width = 380 };
        panel.Children.Add(Ui.Labeled(L.T("Destination:"), destBox));
        var trimList = PublishingRules.Trims.ToList();
        var trims = new ComboBox { ItemsSource = trimList.Select(t => t.ToString()).ToList(), Width = 300 };
        var cur = doc.FinalSection;
        // A trim matches when both sides are within 1 point of the final section's page; for
        // example, a page 432.4 × 647.8 pt matches a 432 × 648 pt trim.
        int hit = trimList.FindIndex(t => Math.Abs(t.WidthPt - cur.PageWidth) < 1 && Math.Abs(t.HeightPt - cur.PageHeight) < 1);
        // With no match it falls back to the "6 × 9" entry, and to the first entry if even that is
        // absent, because Math.Max turns FindIndex's -1 into 0.
        trims.SelectedIndex = hit >= 0 ? hit : Math.Max(0, trimList.FindIndex(t => t.Name == "6 × 9"));
        panel.Children.Add(Ui.Labeled(L.T("Trim size (from the book's page setup):"), trims));
        // With no layout the count is 0, which Write refuses, so the user must type a number.
        int pageCount = view.Layout?.Pages.Count ?? 0;
        // Written with the invariant culture so that Opts parses it back the same way in any
        // locale.
        var pages = Ui.Box(pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture), 90);
        panel.Children.Add(Ui.Labeled(L.T("Pages as laid out (the spine follows this number):"), pages));
        var paperBox = new ComboBox { Width = 460 };
        // Each destination has its own paper list, so this runs again whenever the destination
        // changes. It preselects the document's PrintPaper when that parses and is in the new
        // list, and the first paper otherwise.
        void RefillPapers()
        {
            var dest = dests[destBox.SelectedIndex];
            var list = CoverPapers.For(dest);
            paperBox.ItemsSource = list.Select(CoverPapers.DisplayName).ToList();
            var now = CoverPapers.Parse(doc.PrintPaper, dest);
            paperBox.SelectedIndex = now != null && list.Contains(now.Value) ? list.ToList().IndexOf(now.Value) : 0;
        }
        RefillPapers();
        panel.Children.Add(Ui.Labeled(L.T("Paper (from the formatting step):"), paperBox));
        var template = Ui.Box("", 280);
        var ppi = Ui.Box("", 70);
        panel.Children.Add(Ui.Labeled(L.T("Template PDF (IngramSpark's, or a wrap):"),
            Picker(template, L.T("PDF"), ["*.pdf"])));
        panel.Children.Add(Ui.Labeled(L.T("Pages an inch, if IngramSpark told you (optional):"), ppi));
        var front = Ui.Box("", 280);
        var back = Ui.Box("", 300);
        panel.Children.Add(Ui.Labeled(L.T("Front picture (fills its panel with the bleed):"),
            Picker(front, L.T("Pictures"), ["*.png", "*.jpg", "*.jpeg"])));
        panel.Children.Add(Ui.Labeled(L.T("Back cover picture (optional):"),
            Picker(back, L.T("Pictures"), ["*.png", "*.jpg", "*.jpeg"])));
        var whole = Ui.Box("", 280);
        panel.Children.Add(Ui.Labeled(L.T("Whole cover (a designer's finished wrap):"),
            Picker(whole, L.T("Pictures"), ["*.png", "*.jpg", "*.jpeg"])));
        var backText = new TextBox { Height = 80, Width = 440, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Watermark = L.T("The back cover's words: the description, the author; a blank line between paragraphs") };
        panel.Children.Add(Ui.Labeled(L.T("Back cover text:"), backText));
        // Joins title and author with a dash and skips blank ones, so a book with only a title
        // gets just the title.
        var spine = Ui.Box(string.Join(" — ", new[] { doc.Info.Title, doc.Info.Author }
            .Where(s => !string.IsNullOrWhiteSpace(s))), 460);
        panel.Children.Add(Ui.Labeled(L.T("Spine text (reads from the top down):"), spine));
        var isbn = Ui.Box(doc.Info.Identifier, 200);
        panel.Children.Add(Ui.Labeled(L.T("ISBN (File ▸ Properties ▸ Identifier):"), isbn));
        var barcode = Ui.Check(L.T("Draw the ISBN's barcode (EAN-13) in the white box; off leaves the box for the destination's own barcode"), true);
        panel.Children.Add(barcode);
        var background = Ui.Box("FFFFFF", 90);
        var inkBox = Ui.Box("000000", 90);
        panel.Children.Add(Ui.Labeled(L.T("Background colour (hex), under the pictures and the text:"), background));
        panel.Children.Add(Ui.Labeled(L.T("Text colour (hex) for the spine and the back:"), inkBox));
        // A whole cover and the single texts can't both be drawn: the designer's wrap
        // is the whole of it.
        whole.TextChanged += (_, _) =>
        {
            // Only a non-blank path clears the fields; emptying the box again does not restore the
            // texts or tick the barcode again.
            if (!string.IsNullOrWhiteSpace(whole.Text))
            {
                spine.Text = "";
                backText.Text = "";
                barcode.IsChecked = false;
            }
        };
        var guides = Ui.Check(L.T("Draw the trim, fold and safe-area lines — for a designer, never on the file sent to print"), false);
        panel.Children.Add(guides);
        var pdfx = Ui.Check(L.T("PDF/X-1a:2001 — IngramSpark asks for it (PDF 1.3, every colour CMYK); KDP takes either"), false);
        panel.Children.Add(pdfx);
        var icc = Ui.Box("", 280);
        panel.Children.Add(Ui.Labeled(L.T("CMYK profile to embed (optional):"),
            Picker(icc, L.T("ICC profiles"), ["*.icc", "*.icm"])));
        panel.Children.Add(_geom);
        panel.Children.Add(_notes);
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        // Builds a new snapshot on every call and never throws on bad input. An unreadable page
        // count becomes 0. A pages-per-inch value that is unreadable or not above zero becomes
        // null. A bad hex gives black ink or a white background. Blank paths become null. The
        // paper index is clamped into the current destination's list.
        CoverWrapOptions Opts() => new()
        {
            Destination = dests[destBox.SelectedIndex],
            Trim = trimList[Math.Max(0, trims.SelectedIndex)],
            Pages = int.TryParse(pages.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0,
            Paper = CoverPapers.For(dests[destBox.SelectedIndex])[Math.Max(0, Math.Min(paperBox.SelectedIndex,
                CoverPapers.For(dests[destBox.SelectedIndex]).Count - 1))],
            TemplatePath = string.IsNullOrWhiteSpace(template.Text) ? null : template.Text.Trim(),
            Ppi = double.TryParse(ppi.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double pi) && pi > 0 ? pi : null,
            FrontImage = string.IsNullOrWhiteSpace(front.Text) ? null : front.Text.Trim(),
            BackImage = string.IsNullOrWhiteSpace(back.Text) ? null : back.Text.Trim(),
            WholeImage = string.IsNullOrWhiteSpace(whole.Text) ? null : whole.Text.Trim(),
            Ink = Rgb.IsHex(inkBox.Text) ? Rgb.FromHex(inkBox.Text) : new Rgb(0, 0, 0),
            BackText = backText.Text ?? "", SpineText = spine.Text ?? "",
            Isbn = isbn.Text ?? "", Barcode = barcode.IsChecked == true,
            Background = Rgb.IsHex(background.Text) ? Rgb.FromHex(background.Text) : new Rgb(255, 255, 255),
            Guides = guides.IsChecked == true, PdfX = pdfx.IsChecked == true,
            IccProfilePath = string.IsNullOrWhiteSpace(icc.Text) ? null : icc.Text.Trim()
        };
        // Any exception from the calculation is shown in _geom, and in that case _notes keeps its
        // previous text.
        void Geometry()
        {
            try
            {
                var notes = new List<string>();
                var g = CoverWrap.Geometry(Opts(), notes);
                _geom.Text = L.T("Cover {0} × {1} in; spine {2} in for {3} pages — {4}.",
                    CoverWrap.Fmt(g.WidthIn, 4), CoverWrap.Fmt(g.HeightIn, 4), CoverWrap.Fmt(g.SpineIn, 4), g.Pages, g.SpineSource);
                _notes.Text = string.Join("\n", notes);
            }
            catch (Exception ex) { _geom.Text = ex.Message; }
        }
        // The papers are refilled before Geometry runs so that the paper index refers to the new
        // destination's list. PDF/X is ticked for IngramSpark and unticked for KDP, replacing
        // whatever the user had chosen.
        destBox.SelectionChanged += (_, _) =>
        {
            RefillPapers();
            pdfx.IsChecked = dests[destBox.SelectedIndex] == Destination.IngramPrint;
            Geometry();
        };
        paperBox.SelectionChanged += (_, _) => Geometry();
        trims.SelectionChanged += (_, _) => Geometry();
        // Only these three text boxes trigger a recalculation; the pictures, texts and colours do
        // not.
        foreach (var box in new[] { pages, template, ppi }) box.TextChanged += (_, _) => Geometry();
        // Runs once so the summary is filled before the window first appears.
        Geometry();
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Write…"), async () =>
            {
                problem.Text = "";
                var o = Opts();
                // Checked before the licence gate and the save picker, so a missing count costs no
                // dialogs.
                if (o.Pages <= 0) { problem.Text = L.T("Give the page count."); return; }
                if (!await LicenceGate.AllowedAsync(this, L.T("A cover wrap"))) return;
                // The suggested name comes from the document's file name, else its title, else
                // "Untitled".
                string baseName = doc.FilePath != null ? Path.GetFileNameWithoutExtension(doc.FilePath)
                    : (string.IsNullOrWhiteSpace(doc.Info.Title) ? L.T("Untitled") : doc.Info.Title);
                var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = L.T("Write the cover wrap"), DefaultExtension = "pdf", ShowOverwritePrompt = true,
                    SuggestedFileName = $"{baseName}_{PublishingRules.ChannelCode(o.Destination)}-COVER_{PressTime.Stamp()}",
                    FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
                });
                // A cancelled picker, or a chosen file with no local path, ends the handler
                // without a message.
                if (file?.TryGetLocalPath() is not { } path) return;
                try
                {
                    // The body face is read here and passed in, so the worker task uses only the
                    // snapshot, the path and this face.
                    string face = LargePrint.BodyFace(doc);
                    var result = await Task.Run(() => CoverWrap.Write(o, path, face));
                    // Replaces the geometry notes with the ones the writer returned.
                    _notes.Text = string.Join("\n", result.Notes);
                    Message = L.T("Cover wrap written: {0}", path);
                }
                catch (Exception ex) { problem.Text = ex.Message; }
            }, true),
            Ui.Button(L.T("Close"), Close, false)));
        // Wrapped in a scroller because the column is taller than many screens, while the window
        // sizes itself to the content's height.
        Content = Ui.Scrolling(panel);
    }

    /// <summary>A path box beside a Browse… button.</summary>
    private Control Picker(TextBox box, string kind, string[] patterns)
    {
        // The dialog offers the given patterns first and "All files" second. Only the first picked
        // file is used, and cancelling leaves the box as it was.
        var browse = Ui.Button(L.T("Browse…"), async () =>
        {
            var file = (await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = kind, AllowMultiple = false,
                FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(kind) { Patterns = patterns },
                                  new Avalonia.Platform.Storage.FilePickerFileType(L.T("All files")) { Patterns = ["*"] }]
            })).FirstOrDefault();
            // A file with no local path is ignored, so the box only ever receives a local file
            // path.
            if (file?.TryGetLocalPath() is { } path) box.Text = path;
        }, false);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(box);
        row.Children.Add(browse);
        return row;
    }
}
