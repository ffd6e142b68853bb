/*
 * Builds a modal dialog with one list of heading depths and returns the chosen depth, or null. The
 * Insert button stores the selected index plus one in a captured local and closes the window.
 * Cancel, or closing the window any other way, leaves that local null. The window variable is only
 * assigned after the buttons that close it are built.
 */
using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>
/// References ▸ Table of Contents… — one choice: how far down the heading styles the list
/// reaches. Returns the deepest level (1–9; 1 is Word's "1", 3 its "1–3"), or null on Cancel.
/// </summary>
public static class ContentsDialog
{
    public static async Task<int?> Show(Window owner)
    {
        int? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("How much of the document should the contents list?"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        });
        var levels = new ComboBox { Width = 340 };
        levels.Items.Add(L.T("Chapters only — Heading 1"));
        levels.Items.Add(L.T("Chapters and their sections — Heading 1 and 2"));
        levels.Items.Add(L.T("Three levels — Heading 1, 2 and 3"));
        // Items four to nine follow the three named ones, so the item at index i−1 always stands
        // for depth i; Insert relies on this, e.g. index 5 gives depth 6.
        for (int i = 4; i <= 9; i++)
            levels.Items.Add(L.T("{0} levels — Heading 1 to {0}", i));
        // No current depth is passed in, so each opening starts at Heading 1 only.
        levels.SelectedIndex = 0;
        panel.Children.Add(Ui.Labeled(L.T("Show levels:"), levels));
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Page numbers come from this document's own pagination and are settled again every time ")
                 + L.T("you insert or update the contents. A level with no headings in it simply lists nothing."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Opacity = 0.8,
        });
        // Stays null until Ui.Dialog builds the window below; the button lambdas run only while
        // that window is shown, so they never see it unset.
        Window w = null!;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Insert"), () => { chosen = levels.SelectedIndex + 1; w.Close(); }),
            Ui.Button(L.T("Cancel"), () => { chosen = null; w.Close(); }, isDefault: false)));
        w = Ui.Dialog(L.T("Table of Contents"), 480, panel);
        await w.ShowDialog(owner);
        return chosen;
    }
}
