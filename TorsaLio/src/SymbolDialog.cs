using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;

namespace TorsaLio.UI;

/// <summary>
/// Insert Symbol: a grid of one-click typographic characters and a Unicode-code box. The author's own
/// keyboard remains the better entry for what they type constantly; this is for the rest. No subset
/// picker — the Common group carries what a manuscript actually needs (dashes, quotes, dots, arrows,
/// accents, currency, fractions and the symbols that cannot be typed); anything else goes through the
/// code box.
/// </summary>
public static class SymbolDialog
{
    /// <summary>
    /// The author's choice, or null. Joins <see cref="Ui.Dialog"/> / <see cref="HyperlinkDialog"/>'s
    /// convention.
    /// </summary>
    public static async Task<string?> Show(Window owner)
    {
        // Stays null unless a glyph is clicked or a valid code is inserted; Cancel or closing the
        // window returns null.
        string? chosen = null;

        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.T("Click a character to insert it, or type a Unicode code."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 540,
        });

        var grid = new WrapPanel { Orientation = Orientation.Horizontal, MaxWidth = 540 };
        Window? w = null;
        foreach (var glyph in Common)
        {
            var g = glyph;
            var b = new Button
            {
                Content = g,
                Width = 36,
                Height = 34,
                Margin = new Avalonia.Thickness(1),
                FontSize = 16,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            };
            // ConvertToUtf32 reads index 0, so every Common entry must start with a whole
            // character. X4 pads to four hex digits, so the em dash shows as "U+2014".
            ToolTip.SetTip(b, $"U+{char.ConvertToUtf32(g, 0):X4}");
            b.Click += (_, _) =>
            {
                chosen = g;
                w!.Close();
            };
            grid.Children.Add(b);
        }
        panel.Children.Add(grid);

        var code = Ui.Box("", 90);
        var problem = Ui.Problem();
        panel.Children.Add(Ui.Labeled(
            L10n.L.T("Unicode (hex, such as 2014 for an em dash or 00A0 for a non-breaking space):"), code));
        panel.Children.Add(problem);
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L10n.L.T("Insert"), () =>
            {
                // Removes a leading "U+" or "u+", so "U+2014", "u+2014" and "2014" all give
                // 0x2014.
                string s = (code.Text ?? "").Trim().TrimStart('U', 'u').TrimStart('+');
                // HexNumber takes no sign or "0x", and eight digits can come back negative:
                // "FFFFFFFF" parses as -1, which cp > 0 rejects. Surrogates D800–DFFF are excluded
                // because ConvertFromUtf32 throws on them.
                if (int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int cp)
                    && cp > 0 && cp <= 0x10FFFF && (cp < 0xD800 || cp > 0xDFFF))
                {
                    // Codes above FFFF come back as a two-char surrogate pair, such as "1F600".
                    chosen = char.ConvertFromUtf32(cp);
                    w!.Close();
                }
                else
                {
                    // The dialog stays open with the message so the code can be corrected.
                    problem.Text = L10n.L.T("Type a hexadecimal code such as 2014 (em dash) or 00A0 (non-breaking space).");
                }
            }, isDefault: true),
            Ui.Button(L10n.L.T("Cancel"), () => w!.Close())));

        w = Ui.Dialog(L10n.L.T("Symbol"), 580, panel, double.PositiveInfinity);
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>
    /// Grid order follows this array. Each entry is one character, which the tooltip relies on.
    /// </summary>
    private static readonly string[] Common =
    {
        // Dashes, quotes, dots, marks
        "—", "–", "…", "“", "”", "‘", "’", "«", "»", "‹", "›", "„", "‚", "©", "®", "™", "°", "§", "¶", "†", "‡", "•", "·", "‰", "№",
        // Currency, fractions, maths
        "€", "£", "¥", "¢", "₹", "½", "⅓", "¼", "¾", "⅛", "±", "×", "÷", "≤", "≥", "≠", "≈", "∞", "√", "∑",
        "π", "µ", "Ω",
        // Arrows, checks, stars, suits, boxes
        "←", "→", "↑", "↓", "↔", "⇒", "⇔", "✓", "✗", "★", "☆", "♠", "♣", "♥", "♦", "☐", "☑",
        // Common accented letters
        "á", "à", "â", "ä", "ã", "å", "æ", "ç", "é", "è", "ê", "ë", "í", "ì", "î", "ï", "ñ", "ó", "ò", "ô", "ö", "õ", "ø", "œ", "ú", "ù", "û", "ü", "ß", "ÿ",
        // Capitals
        "Á", "À", "Â", "Ä", "Ã", "Å", "Æ", "Ç", "É", "È", "Ê", "Ë", "Í", "Ì", "Î", "Ï", "Ñ", "Ó", "Ò", "Ô", "Ö", "Õ", "Ø", "Œ", "Ú", "Ù", "Û", "Ü",
    };
}
