using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// References ▸ Footnotes… — the shared counting for both kinds of note (Word's Footnote and
/// Endnote Options): how each kind is NUMBERED, where the counter starts, and whether endnotes
/// run in one sequence or are grouped by chapter. Returns the choices, or null on Cancel.
/// </summary>
public static class FootnotesDialog
{
    /// <summary>The numberings the boxes offer: the text shown, and the format it stands for.</summary>
    private static readonly (string Name, NumberFormat Value)[] Counts =
    [
        ("1, 2, 3", NumberFormat.Decimal), ("a, b, c", NumberFormat.LowerLetter),
        ("A, B, C", NumberFormat.UpperLetter), ("i, ii, iii", NumberFormat.LowerRoman),
        ("I, II, III", NumberFormat.UpperRoman),
    ];

    /// <summary>Asks for each kind's numbering and start, and where the endnotes go.</summary>
    public static async Task<(NumberFormat Fn, int FnStart, NumberFormat En, int EnStart,
            bool ByChapter)?> Show(Window owner, NumberFormat fnFmt, int fnStart,
        NumberFormat enFmt, int enStart, bool byChapter = false)
    {
        (NumberFormat, int, NumberFormat, int, bool)? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A footnote prints at the foot of the page its mark is on; an endnote goes to the back "
                + "of the book, in one sequence, or grouped by chapter with the count starting again at "
                + "each chapter, as the trade sets a notes section. ")
                + L.T("Insert one with Insert ▸ Footnote (Ctrl+Alt+F) or Insert ▸ Endnote (Ctrl+Alt+D); type its text, then Escape "
                + "or a click puts you back. ")
                + L.T("The numbers follow the order of the marks and renumber themselves when a note is added "
                + "or removed."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Opacity = 0.8,
        });
        var fnCombo = Counting(fnFmt);
        var enCombo = Counting(enFmt);
        var fnBox = Ui.Box(fnStart.ToString());
        var enBox = Ui.Box(enStart.ToString());
        panel.Children.Add(Ui.Labeled(L.T("Footnotes count in:"), fnCombo));
        panel.Children.Add(Ui.Labeled(L.T("Footnotes start at:"), fnBox));
        panel.Children.Add(Ui.Labeled(L.T("Endnotes count in:"), enCombo));
        panel.Children.Add(Ui.Labeled(L.T("Endnotes start at:"), enBox));
        // Index 1 means grouped by chapter, and OK reads it back the same way, so the two entries
        // must keep this order.
        var where = new ComboBox { Width = 330,
            ItemsSource = new[] { L.T("At the back, in one sequence"), L.T("At the back, grouped by chapter") },
            SelectedIndex = byChapter ? 1 : 0 };
        panel.Children.Add(Ui.Labeled(L.T("Endnotes go:"), where));
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Grouped by chapter, the count starts again at each chapter; each Heading 1's notes stand "
                + "under its title in the block after the last paragraph, and the EPUB puts one Notes "
                + "file at the back. A Heading 1 named Notes as the book's last paragraph gives the block "
                + "its title."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Opacity = 0.8,
        });
        var problem = Ui.Problem();
        panel.Children.Add(problem);
        Window w = null!;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                Ui.BeginNumbers();
                // The opening starts are passed as the second argument to each read.
                double? fs = Ui.Num(fnBox, fnStart), es = Ui.Num(enBox, enStart);
                string bad = Ui.NumberProblem();
                if (bad != null) { problem.Text = bad; return; }
                // Math.Max turns an unselected combo (-1) into the first entry, 1, 2, 3. Starts
                // are rounded to even and held at 1 or more: 0 gives 1, 3.4 gives 3, 2.5 gives 2.
                chosen = (Counts[Math.Max(0, fnCombo.SelectedIndex)].Value,
                          Math.Max(1, (int)Math.Round(fs!.Value)),
                          Counts[Math.Max(0, enCombo.SelectedIndex)].Value,
                          Math.Max(1, (int)Math.Round(es!.Value)),
                          where.SelectedIndex == 1);
                w.Close();
            }),
            Ui.Button(L.T("Cancel"), () => w.Close(), isDefault: false)));
        w = Ui.Dialog(L.T("Footnotes and Endnotes"), 520, panel);
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>A combo over the numberings, with <paramref name="f"/> selected (the first,
    /// when the format is not one the dialog offers).</summary>
    internal static ComboBox Counting(NumberFormat f)
    {
        var c = new ComboBox { Width = 150 };
        foreach (var (name, _) in Counts)
            c.Items.Add(L.T(name));
        // FindIndex gives -1 for a format not in Counts, and Math.Max turns that into 0, so such a
        // format opens as 1, 2, 3. Choosing OK without changing the combo then saves it as 1, 2,
        // 3.
        c.SelectedIndex = Math.Max(0, Array.FindIndex(Counts, x => x.Value == f));
        return c;
    }
}
