/*
 * Two modal dialogs that each build a column of controls, show it over an owner window and return
 * a nullable result that stays null unless a confirming action runs. The language dialog merges
 * the computer's supported tags with a fixed list and returns a tag plus a no-proofing flag. The
 * accessibility dialog lists findings and returns the zero-based paragraph to go to. In both, the
 * window variable is assigned only after the buttons are built, and the handlers read it when
 * clicked.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>The proofing-language dialog: marks the selected text as written in
/// a language, or as not to be spell-checked.</summary>
public static class LanguageDialog
{
    /// <summary>Common tags offered even when the computer has no spelling checker for them.</summary>
    static readonly string[] Common =
    {
        "en-US", "en-GB", "en-IE", "de-DE", "de-AT", "de-CH", "fr-FR", "fr-BE",
        "es-ES", "it-IT", "nl-NL", "nl-BE", "pt-PT", "pt-BR", "sv-SE", "da-DK",
        "nb-NO", "fi-FI", "pl-PL", "cs-CZ", "sk-SK", "hu-HU", "ro-RO", "bg-BG",
        "el-GR", "hr-HR", "sl-SI", "et-EE", "lv-LV", "lt-LT", "ga-IE", "mt-MT",
        "cy-GB", "is-IS", "tr-TR", "uk-UA", "ru-RU", "ja-JP", "zh-CN", "ko-KR",
        "ar-SA", "he-IL",
    };

    /// <summary>
    /// Returns null on Cancel or when the window is closed; on OK an empty tag means the document's
    /// own language.
    /// </summary>
    public static async Task<(string Lang, bool NoProofing)?> Show(
        Window owner, string documentLanguage, string current, bool currentNoProof,
        IReadOnlyList<string> supported)
    {
        (string Lang, bool NoProofing)? chosen = null;
        // Supported tags come first, so when a tag differs only in case, the supported spelling is
        // kept. Empty tags are dropped and the rest sorted by display name.
        var tags = supported.Concat(Common)
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(LanguageName).ToList();
        // Row 0 is the document's language, so list row n shows tags[n - 1]; for example, tags[0]
        // appears at row 1.
        var names = new List<string> { L.T("The document's language ({0})", documentLanguage) };
        names.AddRange(tags.Select(x =>
            $"{LanguageName(x)}  [{x}]{(supported.Contains(x, StringComparer.OrdinalIgnoreCase)
                ? "" : L.T("  — no spelling checker on this computer"))}"));
        var panel = Ui.Column();
        var box = new ListBox { ItemsSource = names, Height = 280, Width = 480, SelectedIndex = 0 };
        if (!string.IsNullOrEmpty(current))
        {
            // If current is not among the tags, row 0 stays selected.
            int i = tags.FindIndex(x => x.Equals(current, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) box.SelectedIndex = i + 1;
        }
        var none = Ui.Check(L.T("Do not check spelling in the selection"), currentNoProof);
        panel.Children.Add(new TextBlock
            { Text = L.T("Mark the selected text as written in:"), TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
        panel.Children.Add(box);
        panel.Children.Add(none);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("The spelling marks follow the language; the tagged PDF says it to a screen reader (/Lang); Word, Writer and the web page carry it."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Opacity = 0.8,
        });
        // Left null here and set once Ui.Dialog returns; the button lambdas only run after the
        // window is shown.
        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                // No selection (-1) and row 0 both give an empty tag; the checkbox is read as true
                // only when explicitly checked.
                chosen = (box.SelectedIndex <= 0 ? "" : tags[box.SelectedIndex - 1], none.IsChecked == true);
                w!.Close();
            }, true),
            Ui.Button(L.T("Cancel"), () => w!.Close())));
        w = Ui.Dialog(L.T("Set Proofing Language"), 540, panel);
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>
    /// Used both to sort the tags and to label each row.
    /// </summary>
    internal static string LanguageName(string tag) => L10n.L.LanguageName(tag);
}

/// <summary>The accessibility checker's report: every finding, each
/// double-clickable to go to its paragraph.</summary>
public static class AccessibilityDialog
{
    public static async Task<int?> Show(Window owner, IReadOnlyList<Publishing.AccessibilityFinding> findings)
    {
        // Stays null unless a finding with a paragraph is chosen, or when the window is closed.
        int? go = null;
        var panel = Ui.Column();
        if (findings.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = L.T("No problems found: every picture has a description or is marked decorative, "
                    + "the headings step in order, the tables have header rows, the links say where they lead, "
                    + "and the text has contrast against the page."),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 580,
            });
        }
        else
        {
            // Findings.Count chooses between the singular and plural text; the blocking count
            // fills {1}.
            int blocking = findings.Count(f => f.Blocking);
            panel.Children.Add(new TextBlock
            {
                Text = L.Tn(findings.Count,
                    "{0} finding, {1} that a screen reader cannot get past. Double-click it to go to it.",
                    "{0} findings, {1} that a screen reader cannot get past. Double-click one to go to it.", blocking),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 580,
            });
        }
        // Paragraphs are shown one-based, so Paragraph 4 reads "¶ 5: "; a negative paragraph gets
        // no prefix.
        var box = new ListBox
        {
            ItemsSource = findings.Select(f =>
                (f.Paragraph >= 0 ? $"¶ {f.Paragraph + 1}: " : "")
                + (f.Blocking ? "" : L.T("(advice) "))
                + f.Message).ToList(),
            Height = 300, Width = 600,
        };
        Window? w = null;
        // Findings without a paragraph, or no selection, do nothing and leave the dialog open.
        void GoToSelected() { if (box.SelectedIndex >= 0 && box.SelectedIndex < findings.Count
            && findings[box.SelectedIndex].Paragraph >= 0) { go = findings[box.SelectedIndex].Paragraph; w!.Close(); } }
        box.DoubleTapped += (_, _) => GoToSelected();
        panel.Children.Add(box);
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Go To"), GoToSelected, true),
            Ui.Button(L.T("Close"), () => w!.Close())));
        // Assigning w here lets GoToSelected and Close reach the window.
        w = Ui.Dialog(L.T("Check Accessibility"), 660, panel);
        await w.ShowDialog(owner);
        return go;
    }
}
