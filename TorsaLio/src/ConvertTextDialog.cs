using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

namespace TorsaLio.UI;

/// <summary>
/// Where to cut the cells when turning the selected paragraphs into a table: each paragraph
/// becomes a cell; one separator character cuts the paragraphs into cells; several paragraphs
/// fill one row, read left to right, the given number of columns to a row. The default is Tabs.
/// </summary>
public static class ConvertTextDialog
{
    /// <summary>What to cut the cells at; null cancelled.</summary>
    public static async Task<(char? Separator, int Columns)?> Show(Window owner, bool toTable, int paragraphs)
    {
        (char? Separator, int Columns)? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = toTable
                ? L10n.L.Tn(paragraphs, "Separate the {0} selected paragraph into cells at:", "Separate the {0} selected paragraphs into cells at:")
                : L10n.L.T("Separate the cells with:"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
        });
        var byPara = new RadioButton { Content = toTable ? L10n.L.T("Paragraphs (each paragraph is one cell)") : L10n.L.T("Paragraph marks (each cell becomes a paragraph)"), GroupName = "sep" };
        var byTab = new RadioButton { Content = L10n.L.T("Tabs"), GroupName = "sep", IsChecked = true };
        var byComma = new RadioButton { Content = L10n.L.T("Commas"), GroupName = "sep" };
        var byOther = new RadioButton { Content = L10n.L.T("Other:"), GroupName = "sep" };
        var other = Ui.Box(";", 50);
        AutomationProperties.SetName(other, L10n.L.T("Other separator"));
        var otherRow = Ui.Row();
        otherRow.Children.Add(byOther);
        otherRow.Children.Add(other);
        panel.Children.Add(byPara);
        panel.Children.Add(byTab);
        panel.Children.Add(byComma);
        panel.Children.Add(otherRow);
        var columns = Ui.Box("1", 60);
        if (toTable)
        {
            panel.Children.Add(Ui.Labeled(L10n.L.T("Columns (when paragraphs separate the cells):"), columns));
        }
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        Window? window = null;
        panel.Children.Add(Ui.Buttons(Ui.Button(L10n.L.T("OK"), () =>
        {
            // A null separator means "cut at paragraphs". An empty Other box also gives null, so
            // it has to be told apart below and not be taken as the paragraph choice.
            char? sep = byPara.IsChecked == true ? null
                : byTab.IsChecked == true ? '\t'
                : byComma.IsChecked == true ? ','
                : (other.Text is { Length: > 0 } t ? t[0] : null);
            if (byOther.IsChecked == true && sep is null)
            {
                problem.Text = L10n.L.T("Type the separator character.");
                return;
            }
            // Text that is not a number, or a number below 1, gives 1 column; anything above 20 is
            // capped, so "35" gives 20. The box is parsed even when it is hidden for
            // table-to-text, and then its default "1" applies.
            var cols = int.TryParse(columns.Text, out var c) && c >= 1 ? Math.Min(c, 20) : 1;
            chosen = (sep, cols);
            window!.Close();
        }, true), Ui.Button(L10n.L.T("Cancel"), () => window!.Close())));
        // This assignment comes after the handlers that use the window. They can only run once the
        // dialog is shown below.
        window = Ui.Dialog(toTable ? L10n.L.T("Convert Text to Table") : L10n.L.T("Convert Table to Text"), 520, panel);
        await window.ShowDialog(owner);
        return chosen;
    }
}
