/*
 * Shows a modal dialog for the document's hyphenation settings (on or off, zone, limit on
 * consecutive hyphens, capitals) and returns the four values, or null on Cancel. The explanatory
 * text depends on whether a dictionary name was passed: without one, it names the document's
 * language and lists the shipped languages from Hyphenator. OK reads the two number boxes between
 * Ui.BeginNumbers and Ui.NumberProblem. A reported problem is shown in the problem line and keeps
 * the dialog open; otherwise the values are clamped and the window closes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.UI;

public static class HyphenationDialog
{
    public static async Task<(bool On, double Zone, int Limit, bool Caps)?> Show(
        Window owner, bool on, double zone, int limit, bool caps,
        string? dictionary, string language)
    {
        (bool On, double Zone, int Limit, bool Caps)? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = dictionary == null
                ? L.T("No hyphenation dictionary is shipped for the document's language ({0} — File ▸ Properties). "
                    + "Words will not be broken. Shipped: {1}.",
                      string.IsNullOrWhiteSpace(language) ? L.T("not set") : language,
                      string.Join(", ", Hyphenator.Languages()))
                : L.T("Words that will not fit a line are broken at the points the {0} dictionary allows, "
                    + "with a hyphen that is drawn on the page and never stored in the text. "
                    + "Word's rule, measured: a word is broken when the line would otherwise leave more white "
                    + "space than the zone, and the longest piece that fits is taken.", dictionary),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Opacity = 0.8,
        });
        var auto = Ui.Check(L.T("Automatically hyphenate this document"), on);
        // The zone is shown through Ui.Len and read back through Ui.PtOf; the label names the unit
        // with Ui.U.
        var zoneBox = Ui.Box(Ui.Len(zone), 70);
        // The limit is shown as a plain whole number and read back with Ui.Num.
        var limitBox = Ui.Box(limit.ToString(), 70);
        var capsCheck = Ui.Check(L.T("Hyphenate words in CAPITALS"), caps);
        panel.Children.Add(auto);
        panel.Children.Add(Ui.Labeled(L.T("Hyphenation zone ({0}; Word's default {1}):", Ui.U, Ui.Len(18)), zoneBox));
        panel.Children.Add(Ui.Labeled(L.T("Limit consecutive hyphens to (0 = no limit):"), limitBox));
        panel.Children.Add(capsCheck);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A single paragraph can opt out in Format ▸ Paragraph… (Don't hyphenate). "
                + "Insert ▸ Special Character ▸ Soft Hyphen marks the one place a particular word may break."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Opacity = 0.7,
        });
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        Window w = null!;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                // BeginNumbers comes before the reads and NumberProblem after them, the same order
                // the other dialogs use.
                Ui.BeginNumbers();
                double? z = Ui.PtOf(zoneBox, zone), l = Ui.Num(limitBox, limit);
                string bad = Ui.NumberProblem();
                if (bad != null) { problem.Text = bad; return; }
                // A negative zone becomes 0, and the limit is rounded and floored at 0, e.g. 2.6
                // gives 3 and −1 gives 0. The ! operators assume both reads gave values whenever
                // NumberProblem returned null.
                chosen = (auto.IsChecked == true, Math.Max(0, z!.Value), Math.Max(0, (int)Math.Round(l!.Value)),
                          capsCheck.IsChecked == true);
                w.Close();
            }),
            Ui.Button(L.T("Cancel"), () => w.Close(), isDefault: false)));
        w = Ui.Dialog(L.T("Hyphenation"), 520, panel);
        await w.ShowDialog(owner);
        return chosen;
    }
}
