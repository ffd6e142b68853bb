/*
 * Inserts one citation at the cursor, for a source chosen from the document's source list and an
 * optional page. The list is read again from `ed.Document.Sources` on each use. This keeps it
 * current after New Source appends a source through `ed.SetSources`. Insert checks the selection
 * against a fresh read, then calls `ed.InsertCitationWhere`; a refused place keeps the dialog open
 * with an explanation. Any other result closes it with `true`.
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
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TorsaLio.UI;

/// <summary>Insert Citation: one source and a page, at the cursor. The source list
/// is the document's; a new source can be made here and stays with the
/// document.</summary>
public sealed class InsertCitationDialog : Window
{
    public InsertCitationDialog(Editor ed)
    {
        Ui.NameOnShow(this);
        Title = L.T("Insert Citation");
        Width = 560;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A local function rather than a stored list, so every caller sees the document's sources
        // as they are now, including ones added by `New`.
        static System.Collections.Generic.List<XElement> Sources(Editor e) =>
            WordSources.Sources(e.Document.Sources).ToList();
        var list = new ListBox { Height = 220, Width = 520 };
        AutomationProperties.SetName(list, L.T("Source"));
        void Refill()
        {
            list.ItemsSource = Sources(ed).Select(SourceDialog.Describe).ToList();
            // An empty source list leaves the selection at -1, which `Insert` reports as "Choose a
            // source".
            if (list.ItemCount > 0 && list.SelectedIndex < 0) list.SelectedIndex = 0;
        }
        Refill();
        var page = new TextBox { Width = 120 };
        var problem = Ui.Problem();

        async Task New()
        {
            // No source to edit (`null`) means a new one; the dialog also gets the tags of the
            // sources already in the document.
            var dialog = new SourceDialog(null, Sources(ed).Select(WordSources.Tag));
            await dialog.ShowDialog(this);
            var result = dialog.Result;
            // A null result leaves the document's source list untouched.
            if (result is null) return;
            // The source list from `SourcesForEditing` gets the new source and is written back
            // through `SetSources`. The document's current citation style is passed unchanged.
            var all = ed.SourcesForEditing();
            all.Add(result);
            ed.SetSources(all, ed.Document.CitationStyle);
            Refill();
            // The last entry is selected because `Add` appended the new source at the end.
            list.SelectedIndex = list.ItemCount - 1;
        }

        void Insert()
        {
            // The sources are read again so the selected index is checked against the current
            // count before it is used to pick a tag.
            var all = Sources(ed);
            if (list.SelectedIndex < 0 || list.SelectedIndex >= all.Count)
            {
                problem.Text = L.T("Choose a source, or make a new one.");
                return;
            }
            var tag = WordSources.Tag(all[list.SelectedIndex]);
            var place = ed.InsertCitationWhere(tag, page.Text);
            // Only `Refused` keeps the dialog open; any other placement counts as inserted and
            // closes it.
            if (place == Editor.CitationPlace.Refused)
            {
                // Under a footnote style the citation goes in a footnote, and a
                // footnote goes in the body text: not in a table, a header or a
                // footer.
                problem.Text = ed.CitationStyleIsNote()
                    ? L.T("Under a footnote style the citation goes in a footnote, and a footnote goes in the body text: not in a table, a header or a footer.")
                    : L.T("The citation could not be inserted here.");
                return;
            }
            Close(true);
        }

        list.DoubleTapped += (_, _) => Insert();
        var content = Ui.Column(8);
        // The footnote note appears only under a note style when the cursor is not already inside
        // a note.
        if (ed.CitationStyleIsNote() && !ed.InNote)
        {
            content.Children.Add(new TextBlock
            {
                Text = L.T("The citation style is a footnote style: Insert makes a footnote at the cursor and puts the citation in it."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 480
            });
        }
        content.Children.Add(Ui.Label(L.T("Source")));
        content.Children.Add(list);
        content.Children.Add(Ui.Labeled(L.T("Page:"), page));
        content.Children.Add(problem);
        content.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Insert"), () => Insert(), isDefault: true),
            Ui.Button(L.T("New Source…"), () => New(), false),
            Ui.Button(L.T("Cancel"), () => Close(false), false)));
        Content = Ui.Scrolling(content);
    }
}
