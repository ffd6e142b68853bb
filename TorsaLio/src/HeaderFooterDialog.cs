/*
 * Builds the Header and Footer window for the section that holds the editor's body paragraph. It
 * reads that section's header and footer text once with HeaderFooterText.Read and fills two
 * multi-line boxes, a page-number position list and three check boxes. OK packs the edits into a
 * Choices record, turns the list index into a PageNumber value and hands both to
 * HeaderFooterText.Apply, along with the text as first read and the apply-to-all flag. Escape and
 * Cancel close the window without applying anything.
 */
using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.Editing;
using static TorsaLio.UI.Ui;
using L = TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>Word's Header/Footer dialogue for the current section: the text of each band, the page-number field's
/// position, and the two section flags — with "apply to all sections" for the cases where every section should match.</summary>
public sealed class HeaderFooterDialog : Window
{
    public HeaderFooterDialog(DocumentView view)
    {
        NameOnShow(this);
        Title = L.T("Header and Footer");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // The section comes from the body paragraph index. The opened value keeps the text as
        // read, so Apply receives both the earlier state and the new choices.
        var section = view.Editor.Document.SectionFor(view.Editor.BodyParagraphIndex);
        var opened = HeaderFooterText.Read(view.Editor.Document, section);

        var header = new TextBox { Text = opened.Header, Width = 380, AcceptsReturn = true, Height = 60 };
        var footer = new TextBox { Text = opened.Footer, Width = 380, AcceptsReturn = true, Height = 60 };
        // The item order must match the switch in the OK handler. Index 0, "Keep as it is", is the
        // default, so the page number is left alone unless another item is picked.
        var numberPos = new ComboBox
        {
            ItemsSource = new[] { L.T("Keep as it is"), L.T("No page number"), L.T("Footer centred"), L.T("Footer outside"), L.T("Header outside") },
            SelectedIndex = 0,
            Width = 180,
        };
        var firstDiff = Check(L.T("Different first page"), section.DifferentFirstPage);
        var oddEven = Check(L.T("Different odd and even pages"), section.DifferentOddEven);
        // This box starts unchecked every time, whatever the document holds.
        var applyAll = Check(L.T("Apply to every section (front matter usually stays unnumbered)"), false);

        var hint = new TextBlock
        {
            Text = L.T("Use {PAGE} for the page number, {NUMPAGES} for the total. Word's inherit-forward rule applies: a section without its own band uses the previous one."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            MaxWidth = 500,
        };

        var panel = Column();
        panel.Children.Add(Labeled(L.T("Header:"), header));
        panel.Children.Add(Labeled(L.T("Footer:"), footer));
        panel.Children.Add(Labeled(L.T("Page number:"), numberPos));
        panel.Children.Add(firstDiff);
        panel.Children.Add(oddEven);
        panel.Children.Add(applyAll);
        panel.Children.Add(hint);
        panel.Children.Add(Buttons(Button(L.T("OK"), () =>
        {
            // A null Text becomes an empty string. IsChecked is nullable, so a null state counts
            // as unchecked.
            var choices = new HeaderFooterText.Choices(header.Text ?? "", footer.Text ?? "",
                firstDiff.IsChecked == true, oddEven.IsChecked == true);
            // Index 3 gives FooterOutside. Any unmatched index, including 0 or -1 when nothing is
            // selected, gives Keep.
            var where = numberPos.SelectedIndex switch
            {
                1 => HeaderFooterText.PageNumber.None,
                2 => HeaderFooterText.PageNumber.FooterCentred,
                3 => HeaderFooterText.PageNumber.FooterOutside,
                4 => HeaderFooterText.PageNumber.HeaderOutside,
                _ => HeaderFooterText.PageNumber.Keep,
            };
            HeaderFooterText.Apply(view.Editor, opened, choices, where, applyAll.IsChecked == true);
            Close();
        }, isDefault: true), Button(L.T("Cancel"), Close)));
        Content = Scrolling(panel);
    }
}
