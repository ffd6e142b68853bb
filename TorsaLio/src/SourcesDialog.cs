/*
 * Edits the document's source list in one working list from `ed.SourcesForEditing()`. New adds to
 * it, Edit replaces an element in place, and Delete removes one, each followed by a refill of the
 * list box. Only OK passes the working list to `ed.SetSources` with the document's current style.
 * Cancel closes without calling `SetSources`.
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

/// <summary>The document's source list: every source the citations and the
/// bibliography use, new ones, removed ones, edited ones. Changing the list sets
/// every citation and the bibliography again in the chosen style, so the text and the
/// list cannot come apart.</summary>
public sealed class SourcesDialog : Window
{
    public SourcesDialog(Editor ed)
    {
        Ui.NameOnShow(this);
        Title = L.T("Manage Sources");
        Width = 560;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var sources = ed.SourcesForEditing();
        var list = new ListBox { Height = 260, Width = 520 };
        AutomationProperties.SetName(list, L.T("Sources in this document"));
        // `Refill` rebuilds every description from the working list, so the list box shows each
        // add, replacement or removal.
        void Refill() => list.ItemsSource = WordSources.Sources(sources)
            .Select(SourceDialog.Describe).ToList();
        Refill();
        // The tags are recomputed each time the function is called. A source dialog opened after
        // earlier changes therefore gets the tags of the list as it stands.
        var tags = new Func<System.Collections.Generic.IEnumerable<string>>(
            () => WordSources.Sources(sources).Select(WordSources.Tag));

        async Task New()
        {
            var dialog = new SourceDialog(null, tags());
            await dialog.ShowDialog(this);
            var result = dialog.Result;
            if (result is null) return;
            sources.Add(result);
            Refill();
            list.SelectedIndex = list.ItemCount - 1;
        }

        async Task Edit()
        {
            // `ReplaceWith` swaps the chosen element for the dialog's result inside the working
            // list; the list box entry at the same index then describes the new element.
            var all = WordSources.Sources(sources).ToList();
            if (list.SelectedIndex < 0 || list.SelectedIndex >= all.Count) return;
            var dialog = new SourceDialog(all[list.SelectedIndex], tags());
            await dialog.ShowDialog(this);
            var result = dialog.Result;
            if (result is null) return;
            all[list.SelectedIndex].ReplaceWith(result);
            // The index is kept across `Refill` so the edited entry is selected again.
            var at = list.SelectedIndex;
            Refill();
            list.SelectedIndex = at;
        }

        // A double-tap starts `Edit` and discards its task, as the Edit… button does.
        list.DoubleTapped += (_, _) => _ = Edit();

        var content = Ui.Column(8);
        content.Children.Add(Ui.Label(L.T("Sources in this document")));
        content.Children.Add(list);
        content.Children.Add(Ui.Buttons(
            Ui.Button(L.T("New…"), () => New(), false),
            Ui.Button(L.T("Edit…"), () => Edit(), false),
            Ui.Button(L.T("Delete"), () =>
            {
                // Delete removes the selected element from the working list at once, with no
                // confirmation; after `Refill`, no selection is restored.
                var all = WordSources.Sources(sources).ToList();
                if (list.SelectedIndex < 0 || list.SelectedIndex >= all.Count) return;
                all[list.SelectedIndex].Remove();
                Refill();
            }, false)));
        content.Children.Add(new TextBlock
        {
            Text = L.T("A source used by a citation in the text stays in the list until the citation is removed; the bibliography lists every source here."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.75,
            MaxWidth = 520
        });
        content.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                // The working list, with every add, edit and delete made here, goes to
                // `SetSources`, and the citation style stays the document's own.
                ed.SetSources(sources, ed.Document.CitationStyle);
                Close(true);
            }, isDefault: true),
            Ui.Button(L.T("Cancel"), () => Close(false), false)));
        Content = Ui.Scrolling(content);
    }
}
