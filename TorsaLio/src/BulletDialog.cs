using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorsaLio.UI;

/// <summary>
/// The bullet picker for Format ▸ List ▸ Define New Bullet: one list level shows one bullet for
/// every item of the list at that level. The common symbols are one click (a symbol that
/// <see cref="Layout.ListPatterns.BulletGlyph" /> cannot draw as itself is refused); any other
/// symbol opens Insert ▸ Symbol.
/// </summary>
public static class BulletDialog
{
    private static readonly string[] Common = ["•", "◦", "▪", "■", "□", "–", "—", "○", "●", "►", "➢", "➤", "✓", "✔", "✗", "★", "☆", "☐", "☑", "❖", "✦", "→", "»", "·"];

    /// <summary>The bullet to store on the level, or null when cancelled.</summary>
    public static async Task<string?> Show(Window owner, string current)
    {
        string? chosen = null;
        // An empty or null current bullet falls back to the round dot, so the preview and the OK
        // check always have a symbol to work on.
        var picked = string.IsNullOrEmpty(current) ? "•" : current;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.T("The bullet for this list — every item of the list at this level takes it:"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
        });
        var grid = new WrapPanel { MaxWidth = 470 };
        var preview = new TextBlock { Text = L10n.L.T("Bullet: ") + picked, FontSize = 16 };
        // The handlers below capture this variable and need it set. It is assigned just before the
        // dialog is shown, so no click can reach a handler while it is still null.
        Window? window = null;
        foreach (var symbol in Common)
        {
            var tile = new Button
            {
                Content = new TextBlock { Text = symbol, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center },
                Width = 46,
                Height = 40,
                Margin = new Thickness(2),
            };
            tile.Click += (_, _) =>
            {
                // Each tile's handler captures its own symbol, because a foreach variable is fresh
                // on every pass.
                picked = symbol;
                preview.Text = L10n.L.T("Bullet: ") + symbol;
            };
            grid.Children.Add(tile);
        }
        panel.Children.Add(grid);
        panel.Children.Add(Ui.Button(L10n.L.T("Other symbol…"), async () =>
        {
            var symbol = await SymbolDialog.Show(window!);
            // A null or empty result from the symbol picker leaves the current choice unchanged.
            if (!string.IsNullOrEmpty(symbol))
            {
                picked = symbol;
                preview.Text = L10n.L.T("Bullet: ") + symbol;
            }
        }));
        panel.Children.Add(preview);
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        panel.Children.Add(Ui.Buttons(Ui.Button(L10n.L.T("OK"), () =>
        {
            // A symbol-font or invisible character would draw as blank: keep the dialog open
            // until the writer picks something that prints.
            if (Layout.ListPatterns.BulletGlyph(picked, null) != picked)
            {
                problem.Text = L10n.L.T("That symbol is a symbol-font or control code TorsaLio draws as a plain dot; choose another.");
                return;
            }
            // Only this path sets the result. Cancel or closing the window returns null.
            chosen = picked;
            window!.Close();
        }, true), Ui.Button(L10n.L.T("Cancel"), () => window!.Close())));
        window = Ui.Dialog(L10n.L.T("Define New Bullet"), 520, panel);
        await window.ShowDialog(owner);
        return chosen;
    }
}
