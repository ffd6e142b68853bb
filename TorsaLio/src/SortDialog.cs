using Avalonia.Controls;
using TorsaLio.Editing;

namespace TorsaLio.UI;

/// <summary>
/// The key and order of a sort: on any column of the table around the selection, or else on
/// the selected paragraphs' own text; text, number, or date compare.
/// </summary>
public static class SortDialog
{
    /// <summary>The column to sort on (1-based, the first by default), the kind, descending, and
    /// whether the table has a header row; null when cancelled.</summary>
    public static async Task<(int Column, SortKeyKind Kind, bool Descending, bool HeaderRow)?> Show(Window owner, int tableColumns)
    {
        (int, SortKeyKind, bool, bool)? chosen = null;
        var panel = Ui.Column();
        // With no table, the one "Paragraphs" entry makes the returned Column 1.
        var by = new ComboBox
        {
            ItemsSource = tableColumns > 0
                ? Enumerable.Range(1, tableColumns).Select(i => L10n.L.T("Column {0}", i)).ToArray()
                : new[] { L10n.L.T("Paragraphs") },
            SelectedIndex = 0,
            Width = 160
        };
        var kind = new ComboBox { ItemsSource = new[] { L10n.L.T("Text"), L10n.L.T("Number"), L10n.L.T("Date") }, SelectedIndex = 0, Width = 120 };
        var asc = new RadioButton { Content = L10n.L.T("Ascending"), GroupName = "dir", IsChecked = true };
        var desc = new RadioButton { Content = L10n.L.T("Descending"), GroupName = "dir" };
        // The check starts ticked and is only added for tables, so a paragraph sort still returns
        // HeaderRow as true.
        var header = Ui.Check(L10n.L.T("My table has a header row (it stays at the top)"), true);
        panel.Children.Add(Ui.Labeled(L10n.L.T("Sort by:"), by));
        panel.Children.Add(Ui.Labeled(L10n.L.T("Type:"), kind));
        var dir = Ui.Row();
        dir.Children.Add(asc);
        dir.Children.Add(desc);
        panel.Children.Add(dir);
        if (tableColumns > 0)
        {
            panel.Children.Add(header);
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = L10n.L.T("The selected paragraphs are put in order; a paragraph that carries a table or a section break cannot be sorted."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 460,
                Opacity = .8
            });
        }
        Window? window = null;
        panel.Children.Add(Ui.Buttons(Ui.Button(L10n.L.T("OK"), () =>
        {
            // The combo index is zero-based, so adding 1 gives the 1-based column. The kind cast
            // depends on the Text, Number, Date order matching SortKeyKind. Math.Max turns "no
            // selection" (-1) into the first kind.
            chosen = (by.SelectedIndex + 1, (SortKeyKind)Math.Max(0, kind.SelectedIndex), desc.IsChecked == true, header.IsChecked == true);
            window!.Close();
        }, true), Ui.Button(L10n.L.T("Cancel"), () => window!.Close())));
        window = Ui.Dialog(L10n.L.T("Sort"), 500, panel);
        await window.ShowDialog(owner);
        return chosen;
    }
}
