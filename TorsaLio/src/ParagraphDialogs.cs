/*
 * Two modal dialogs, each built in code and awaited with ShowDialog. Each dialog's buttons write a
 * result into a local and close the window, and Show returns that local after the window closes,
 * so cancelling or closing the window gives null. Scene Break maps five preset radios onto the
 * editor's ornament list by position, or takes a typed ornament, and remembers the last choice for
 * the next time it opens. Drop Cap reads a mode, a line count and a distance, checks them and
 * clamps them.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>Scene Break: which ornament marks the break between two scenes of a chapter; the writer may give
/// one of their own.</summary>
public static class SceneBreakDialog
{
    /// <summary>
    /// Static, so the last inserted ornament lives for the whole process and preselects the next
    /// opening of the dialog.
    /// </summary>
    static string _last = Editing.Editor.SceneBreakOrnaments[0];

    public static async Task<string?> Show(Window owner)
    {
        string? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A scene break is the ornament a book sets between two scenes of a chapter, " +
                       "centred, with a line's space above and below. It is kept with the paragraph after it, " +
                       "so it never ends a page."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 440, Opacity = 0.8,
        });
        var ornaments = Editing.Editor.SceneBreakOrnaments;
        var radios = new System.Collections.Generic.List<RadioButton>();
        foreach (var label in new[] { L.T("Three asterisks  * * *"), L.T("Asterism  ⁂"),
            L.T("Fleuron  ❦"), L.T("Spade  ♠"), L.T("Dashes  — — —") })
        {
            // radios.Count is this radio's own index while the loop builds it, so the i-th label
            // maps to ornaments[i]; the ornament list must have at least as many entries as there
            // are labels.
            var radio = new RadioButton { Content = label, GroupName = "torsalio-scene", IsChecked = _last == ornaments[radios.Count] };
            radios.Add(radio);
            panel.Children.Add(radio);
        }
        // Other is selected exactly when _last matches none of the presets, which is the case
        // after a typed ornament was inserted.
        var other = new RadioButton { Content = L.T("Other:"), GroupName = "torsalio-scene",
                                      IsChecked = !radios.Any(r => r.IsChecked == true) };
        // The box shows _last only when it is a typed ornament; otherwise it starts empty.
        var otherBox = Ui.Box(radios.Any(r => r.IsChecked == true) ? "" : _last, 160);
        Avalonia.Automation.AutomationProperties.SetName(otherBox, L.T("Other ornament"));
        // Clicking into the box selects Other, so whatever the user types there is what Insert
        // reads.
        otherBox.GotFocus += (_, _) => other.IsChecked = true;
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(other);
        row.Children.Add(otherBox);
        panel.Children.Add(row);

        // Declared before the handlers that close it and assigned below. The buttons can only be
        // clicked once ShowDialog is running, so w is set by then.
        Window? w = null;
        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("Insert"), () =>
        {
            var index = radios.FindIndex(r => r.IsChecked == true);
            // A preset radio wins; with Other selected the typed text is trimmed, so " § " becomes
            // "§".
            chosen = index >= 0 ? ornaments[index] : (otherBox.Text ?? "").Trim();
            // An empty or blank entry falls back to the first ornament rather than inserting
            // nothing.
            if (chosen.Length == 0) chosen = ornaments[0];
            _last = chosen;
            w!.Close();
        }, isDefault: true), Ui.Button(L.T("Cancel"), () => w!.Close())));
        w = Ui.Dialog(L.T("Scene Break"), 500, panel);
        await w.ShowDialog(owner);
        return chosen;
    }
}

/// <summary>Drop Cap: whether the first letter of the current paragraph is set large across its first lines,
/// how many lines it drops and how far it stands from the text.</summary>
public static class DropCapDialog
{
    /// <summary>
    /// Null means cancelled, while a result with a null Mode means remove the drop cap, so callers
    /// can tell the two apart.
    /// </summary>
    public static async Task<(string Mode, int Lines, double Distance)?> Show(
        Window owner, (string Mode, int Lines, double Distance)? current, string letter)
    {
        (string Mode, int Lines, double Distance)? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = letter.Length > 0
                ? L.T("The first letter of the paragraph, “{0}”, is set large across the first lines of the text, " +
                      "as a book opens a chapter. The size follows the paragraph's own font and line spacing.", letter)
                : L.T("A drop cap sets the first letter of a paragraph large across its first lines, as a book opens a chapter."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 440, Opacity = 0.8,
        });
        var none = new RadioButton { Content = L.T("None"), GroupName = "torsalio-dropcap", IsChecked = current == null };
        var drop = new RadioButton { Content = L.T("Dropped — inside the text, the first lines set beside it"), GroupName = "torsalio-dropcap", IsChecked = current?.Mode == "drop" };
        var margin = new RadioButton { Content = L.T("In margin — in the left margin, the text not indented"), GroupName = "torsalio-dropcap", IsChecked = current?.Mode == "margin" };
        Avalonia.Automation.AutomationProperties.SetName(none, L.T("No drop cap"));
        Avalonia.Automation.AutomationProperties.SetName(drop, L.T("Dropped"));
        Avalonia.Automation.AutomationProperties.SetName(margin, L.T("In margin"));
        panel.Children.Add(none);
        panel.Children.Add(drop);
        panel.Children.Add(margin);
        // With no drop cap yet the boxes start at 3 lines and 0 distance.
        var (_, currentLines, currentDistance) = current ?? (null, 3, 0.0);
        var linesBox = Ui.Box(currentLines.ToString(), 60);
        var distBox = Ui.Box(Ui.Len(currentDistance), 90);
        Avalonia.Automation.AutomationProperties.SetName(linesBox, L.T("Lines to drop"));
        Avalonia.Automation.AutomationProperties.SetName(distBox, L.T("Distance from text"));
        panel.Children.Add(Ui.Labeled(L.T("Lines to drop:"), linesBox));
        panel.Children.Add(Ui.Labeled(L.T("Distance from text ({0}):", Ui.U), distBox));
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        Window? w = null;
        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), () =>
        {
            // BeginNumbers comes before the reads and NumberProblem after them. A non-null message
            // is shown and the dialog stays open.
            Ui.BeginNumbers();
            var lines = Ui.Num(linesBox, current?.Lines ?? 3);
            var distance = Ui.PtOf(distBox, current?.Distance ?? 0);
            var nounIssue = Ui.NumberProblem();
            if (nounIssue != null) { problem.Text = nounIssue; return; }
            // The line count is rounded, then clamped to 1–10: 2.6 becomes 3, 0 becomes 1, 15
            // becomes 10.
            var spans = System.Math.Clamp((int)System.Math.Round(lines), 1, 10);
            // Any state other than None or In margin gives "drop"; a negative distance is raised
            // to 0.
            chosen = none.IsChecked == true ? (null, 0, 0.0) : (margin.IsChecked == true ? "margin" : "drop", spans, System.Math.Max(0, distance));
            w!.Close();
        }, isDefault: true), Ui.Button(L.T("Cancel"), () => w!.Close())));
        w = Ui.Dialog(L.T("Drop Cap"), 500, panel);
        await w.ShowDialog(owner);
        return chosen;
    }
}
