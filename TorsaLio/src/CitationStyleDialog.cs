/*
 * Builds the window for picking the document's citation style. It lists the titles from
 * `CslLibrary.Styles()` in a combo box and preselects the document's current style. OK passes the
 * chosen style's `Id` to `ed.SetCitationStyle` and closes with `true`; Cancel closes with `false`
 * and changes nothing. A note naming the Word edition appears only when the document has a source
 * list but no citation style of its own.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using TorsaLio.Citations;
using TorsaLio.Editing;
using TorsaLio.L10n;
using System;
using System.Linq;

namespace TorsaLio.UI;

/// <summary>The citation style choice: the combined list, with a note saying that
/// OK sets every citation and the bibliography again in this style.</summary>
public sealed class CitationStyleDialog : Window
{
    public CitationStyleDialog(Editor ed)
    {
        Ui.NameOnShow(this);
        Title = L.T("Citation Style");
        Width = 660;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The styles are read once, and this same list supplies both the combo's titles and the OK
        // handler's lookup, so a combo index is also an index into `styles`.
        var styles = CslLibrary.Styles();
        var current = CitationFields.StyleId(ed.Document);
        // `FindIndex` gives -1 when the document's style id is not among the styles, and
        // `Math.Max` turns that into 0, so the first style is preselected instead of leaving the
        // combo empty.
        var combo = new ComboBox
        {
            ItemsSource = styles.Select(s => s.Title).ToList(),
            SelectedIndex = Math.Max(0, styles.FindIndex(s => s.Id == current)),
            Width = 480
        };
        // The accessible name reuses the "Style:" label's translation with the trailing colon
        // stripped, so "Style:" becomes "Style".
        AutomationProperties.SetName(combo, L.T("Style:").TrimEnd(':'));

        var content = Ui.Column(8);
        content.Children.Add(Ui.Labeled(L.T("Style:"), combo));
        // A document with a source list but no citation style of its own shows
        // which Word edition its source list names.
        if (ed.Document.Sources != null && string.IsNullOrEmpty(ed.Document.CitationStyle))
        {
            var match = CitationFields.WordMatch(ed.Document);
            content.Children.Add(new TextBlock
            {
                Text = L.T("The document's source list names {0}.", match.WordEdition),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 480
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = L.T("OK sets every citation and the bibliography again in the style chosen; Undo puts them back."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 480
        });
        content.Children.Add(new TextBlock
        {
            Text = L.T("A footnote style moves every citation in the text into a footnote; an in-text style brings back the footnotes that hold only a citation."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 480
        });
        content.Children.Add(new TextBlock
        {
            Text = L.T("The styles are the Citation Style Language project's (citationstyles.org), used under CC BY-SA 3.0."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.75,
            MaxWidth = 480
        });
        content.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                // With no selection (`SelectedIndex` -1), OK skips `SetCitationStyle` but still
                // closes with `true`.
                if (combo.SelectedIndex >= 0)
                    ed.SetCitationStyle(styles[combo.SelectedIndex].Id);
                Close(true);
            }, isDefault: true),
            Ui.Button(L.T("Cancel"), () => Close(false), false)));
        Content = Ui.Scrolling(content);
    }
}
