using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorsaLio.UI;

/// <summary>
/// The hyperlink dialogue: the address and, when there is no selection to wrap, the visible text.
/// Editing an existing link shows it and offers to remove it. This returns the author's choice rather
/// than acting on it.
/// </summary>
public static class HyperlinkDialog
{
    /// <summary>
    /// What the author chose: link this <paramref name="Url"/> (with <paramref name="Text"/> as the
    /// visible words), or remove the link. Cancelling gives no result at all (null).
    /// </summary>
    public sealed record Result(string Text, string Url, bool Remove);

    /// <summary>
    /// Ask for an address (and the visible text, when the document has no selection to wrap). Returns
    /// null when cancelled. With <paramref name="hasSelection"/> the selection is the text, so no
    /// visible words are required.
    /// </summary>
    public static async Task<Result?> Show(Window owner, string text, string? url, bool hasSelection)
    {
        // Stays null on Cancel or when the window is closed; OK and Remove set it.
        Result? chosen = null;

        var panel = Ui.Column(8);
        var textBox = Ui.Box(text, 380);
        var urlBox = Ui.Box(url ?? "https://", 380);
        var problem = Ui.Problem();

        panel.Children.Add(Ui.Labeled(L10n.L.T("Text to show:"), textBox));
        panel.Children.Add(Ui.Labeled(L10n.L.T("Address:"), urlBox));
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.T("A web address (https://…), an email (mailto:name@example.com), or #name for a bookmark in this document."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 500,
            Opacity = 0.8,
        });
        panel.Children.Add(problem);

        Window? w = null;
        var buttons = new List<Button>
        {
            Ui.Button(L10n.L.T("OK"), () =>
            {
                string link = (urlBox.Text ?? "").Trim();
                string visible = (textBox.Text ?? "").Trim();
                if (link.Length == 0 || link == "https://")
                {
                    problem.Text = L10n.L.T("The address is empty.");
                    return;
                }
                // A link needs something to be seen — the selection, or visible words for a fresh link
                // with nothing selected.
                if (!hasSelection && url is null && visible.Length == 0)
                {
                    problem.Text = L10n.L.T("There is nothing to show for the link — type the text.");
                    return;
                }
                // Text can be empty here, when there is a selection or when an existing link is
                // being edited.
                chosen = new Result(visible, link, Remove: false);
                w!.Close();
            }, isDefault: true),
        };
        // Remove is offered only when editing; an existing url of "" still counts, since only null
        // marks a new link.
        if (url is not null)
        {
            buttons.Add(Ui.Button(L10n.L.T("Remove link"), () =>
            {
                // Text and Url are blank in a removal, so only Remove carries the answer.
                chosen = new Result("", "", Remove: true);
                w!.Close();
            }));
        }
        buttons.Add(Ui.Button(L10n.L.T("Cancel"), () => w!.Close()));
        panel.Children.Add(Ui.Buttons(buttons.ToArray()));

        w = Ui.Dialog(L10n.L.T("Hyperlink"), 540, panel, double.PositiveInfinity);
        await w.ShowDialog(owner);
        return chosen;
    }
}
