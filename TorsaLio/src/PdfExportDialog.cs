using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;

namespace TorsaLio.UI;

/// <summary>The export-PDF dialog: all pages or a page range, bookmarks from the headings and the
/// picture-embedding choice; the custom preset also offers PDF/X-1a and a CMYK profile. A range is read
/// the way the dialog's other number boxes are, and a wrong one is explained in plain language.</summary>
public static class PdfExportDialog
{
    /// <summary>
    /// From and To are both null for the whole book, otherwise 1-based inclusive pages. Icc is null
    /// when no profile is given, and PdfX is false unless the custom preset offers it.
    /// </summary>
    public sealed record Choice(int? From, int? To, bool Outline, PicturePolicy Pictures, bool PdfX = false, string? Icc = null);

    /// <summary>Shows the dialog over <paramref name="owner"/> and returns the choice, or null when it is
    /// cancelled. Only the custom <paramref name="preset"/> shows the PDF/X option and the CMYK profile.</summary>
    public static async Task<Choice?> Show(Window owner, PdfPreset preset, int pageCount, bool outlineDefault,
        PicturePolicy picturesDefault, bool pdfxDefault = false)
    {
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.Tn(pageCount, "Export {0} page as PDF: {1}.", "Export {0} pages as PDF: {1}.", PdfExportOptions.Name(preset)),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 440,
        });
        // Radio buttons group by GroupName, so the range pair and the picture choice need
        // different names to stay independent.
        var whole = new RadioButton { Content = L10n.L.T("All pages"), GroupName = "torsalio-pdfrange", IsChecked = true };
        var some = new RadioButton { Content = L10n.L.T("Pages"), GroupName = "torsalio-pdfrange" };
        var from = Ui.Box("1", 60);
        var to = Ui.Box(pageCount.ToString(), 60);
        Avalonia.Automation.AutomationProperties.SetName(from, L10n.L.T("First page of the range"));
        Avalonia.Automation.AutomationProperties.SetName(to, L10n.L.T("Last page of the range"));
        var rangeRow = Ui.Row(8);
        rangeRow.Children.Add(some); rangeRow.Children.Add(from);
        rangeRow.Children.Add(new TextBlock { Text = L10n.L.T("to"), VerticalAlignment = VerticalAlignment.Center });
        rangeRow.Children.Add(to);
        panel.Children.Add(whole);
        panel.Children.Add(rangeRow);
        var outline = Ui.Check(L10n.L.T("Bookmarks from the headings (the reader's navigation panel)"), outlineDefault);
        panel.Children.Add(outline);
        // The picture policy is offered for every export, whole book or range.
        var (picturesRow, picturesChosen) = PicturesChoiceUi.Build(picturesDefault, "torsalio-pdfpictures");
        panel.Children.Add(picturesRow);
        // The custom preset also offers the print standard and a CMYK profile to embed.
        CheckBox? pdfx = null;
        TextBox? icc = null;
        // For other presets pdfx and icc stay null, so the choice carries PdfX false and Icc null.
        if (preset == PdfPreset.Print)
        {
            pdfx = Ui.Check(L10n.L.T("PDF/X-1a:2001 — IngramSpark's print standard: PDF 1.3, every colour and picture CMYK (KDP takes either)"), pdfxDefault);
            panel.Children.Add(pdfx);
            icc = Ui.Box("", 330);
            var iccRow = Ui.Row(8);
            iccRow.Children.Add(icc);
            iccRow.Children.Add(Ui.Button(L10n.L.T("Browse…"), async () =>
            {
                var files = owner.StorageProvider;
                var picked = await files.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = L10n.L.T("CMYK profile"),
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new FilePickerFileType(L10n.L.T("ICC profiles")) { Patterns = ["*.icc", "*.icm"] },
                        new FilePickerFileType(L10n.L.T("All files")) { Patterns = ["*"] },
                    ],
                });
                // A cancelled picker, or a file with no local path, leaves the box unchanged.
                var path = picked.FirstOrDefault()?.TryGetLocalPath();
                if (path != null) icc.Text = path;
            }, false));
            panel.Children.Add(new TextBlock { Text = L10n.L.T("CMYK profile to embed (optional; none ships with TorsaLio):"), Margin = new Thickness(0, 6, 0, 0) });
            panel.Children.Add(iccRow);
        }
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.T("A page range is counted in the document's physical pages, blank leaves included; a range carries no links between pages."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            Opacity = 0.8,
        });
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        // Stays null on Cancel or when the window is closed, which Show reports as a cancel.
        Choice? chosen = null;
        Window? w = null;
        panel.Children.Add(Ui.Buttons(Ui.Button(L10n.L.T("Export…"), () =>
        {
            // With "All pages" checked, both stay null.
            int? f = null, t = null;
            if (some.IsChecked == true)
            {
                Ui.BeginNumbers();
                double a = Ui.Num(from, 1);
                double b = Ui.Num(to, pageCount);
                // A number that can't be read stops the export with its own message before the
                // range is checked.
                if (Ui.NumberProblem() is { } bad) { problem.Text = bad; return; }
                // Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4. The check below
                // sees the rounded pages, so 0.4 becomes 0 and is refused.
                f = (int)Math.Round(a);
                t = (int)Math.Round(b);
                // With a page count of 0, every range is refused.
                if (f < 1 || t > pageCount || f > t)
                {
                    problem.Text = L10n.L.T("Give a range within 1 to {0}, first page first.", pageCount);
                    return;
                }
            }
            chosen = new Choice(f, t, outline.IsChecked == true, picturesChosen(), pdfx?.IsChecked == true,
                string.IsNullOrWhiteSpace(icc?.Text) ? null : icc!.Text.Trim());
            w!.Close();
        }, true), Ui.Button(L10n.L.T("Cancel"), () => w!.Close(), false)));
        // w is set here, before the dialog is shown, so the button handlers always find it
        // assigned.
        w = Ui.Dialog(L10n.L.T("Export PDF"), 500, panel);
        await w.ShowDialog(owner);
        return chosen;
    }
}
