using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorsaLio.UI;

public static class ColumnsDialog
{
    /// <summary>Sets the page up in columns or back out, as Word's Format Columns does. <paramref name="singleSection"/>
    /// only says whether there is more than one section to choose between.</summary>
    public static async Task<Result?> Show(Window owner, SectionProperties s, bool singleSection)
    {
        // A section break in Word starts a different column layout on either side of it, so the choice is the current
        // section's and the dialog says so. The total is shown because the widths and the gaps have to add up to the
        // text width, Word's own check.
        var chosen = (Result?)null;
        double content = s.ContentWidth;

        var panel = Ui.Column();

        // A stored count outside 1 to 4 is shown as the nearest end, so opening the dialog and
        // pressing OK can change it.
        var count = new ComboBox { ItemsSource = new[] { "1", "2", "3", "4" }, SelectedIndex = Math.Clamp(s.ColumnCount, 1, 4) - 1, Width = 80 };
        var space = Ui.Box(Ui.Len(s.ColumnSpace), 80);
        var line = Ui.Check(L.T("Line between"), s.ColumnSeparator);
        // Stored widths count only when there is one per column and more than one column.
        // Otherwise the dialog starts with equal widths.
        bool hasWidths = s.ColumnWidths.Count == s.ColumnCount && s.ColumnCount > 1;
        var equal = Ui.Check(L.T("Equal column width"), !hasWidths);
        var all = Ui.Check(L.T("Apply to the whole document"), singleSection);
        var problem = Ui.Problem();

        // One width and one gap per possible column; the gap after the last one is not asked for.
        // The rows that belong to columns that are not there, and all of them while the widths are equal, are hidden.
        var widthBoxes = new TextBox[4];
        var spaceBoxes = new TextBox[4];
        var rows = new Control[4];
        var grid = Ui.Column(4);

        for (int i = 0; i < 4; i++)
        {
            double width, after;
            // Rows with no stored width start at 0 and take the section's spacing as their gap.
            if (!hasWidths || i >= s.ColumnWidths.Count) { width = 0; after = s.ColumnSpace; } else (width, after) = s.ColumnWidths[i];
            widthBoxes[i] = Ui.Box(Ui.Len(width), 80);
            spaceBoxes[i] = Ui.Box(Ui.Len(after), 80);

            var row = Ui.Row();
            row.Children.Add(Ui.Label(L.T("Column {0}: width ({1})", i + 1, Ui.U)));
            row.Children.Add(widthBoxes[i]);
            row.Children.Add(Ui.Label(L.T("spacing after ({0})", Ui.U)));
            row.Children.Add(spaceBoxes[i]);
            rows[i] = row;
            grid.Children.Add(row);
        }

        // The visibility of the per-column rows, recomputed whenever a choice may have changed it.
        void Layout()
        {
            int n = count.SelectedIndex + 1;
            bool identical = equal.IsChecked == true;
            for (int i = 0; i < 4; i++)
            {
                rows[i].IsVisible = !identical && i < n;
                // The last visible column has no gap after it, so its spacing box is hidden.
                spaceBoxes[i].IsVisible = i < n - 1;
            }

            // Switching equal widths on writes the columns' widths from the text width and the space between them —
            // what Word does when the box is ticked.
            if (identical && n > 1)
            {
                Ui.BeginNumbers();
                double gap = Ui.PtOf(space, s.ColumnSpace);
                // For example, a text width of 432 pt with 3 columns and a 36 pt gap gives (432 −
                // 2 × 36) / 3 = 120 pt per column.
                double wide = (content - (n - 1) * gap) / n;

                for (int i = 0; i < n; i++) { widthBoxes[i].Text = Ui.Len(wide); spaceBoxes[i].Text = Ui.Len(gap); }
            }
        }

        // The presets Word has: one narrow column at either side.
        void Preset(bool narrowLeft)
        {
            // Index 1 is two columns.
            count.SelectedIndex = 1;
            equal.IsChecked = false;
            Ui.BeginNumbers();

            double gap = Ui.PtOf(space, s.ColumnSpace);
            // The narrow column takes a third of the width left after the gap. With 468 pt and a
            // 36 pt gap, it is 144 pt and the wide one is 288 pt.
            double narrow = (content - gap) / 3;
            double wide = content - gap - narrow;

            widthBoxes[0].Text = Ui.Len(narrowLeft ? narrow : wide);
            widthBoxes[1].Text = Ui.Len(narrowLeft ? wide : narrow);
            spaceBoxes[0].Text = Ui.Len(gap);
            // Called directly because, when the count is already two and the box is already
            // unticked, no change event fires to show the rows.
            Layout();
        }

        count.SelectionChanged += (_, _) => Layout();
        equal.IsCheckedChanged += (_, _) => Layout();

        panel.Children.Add(Ui.Labeled(L.T("Columns:"), count));
        panel.Children.Add(Ui.Labeled(L.T("Space between ({0}):", Ui.U), space));
        var presets = Ui.Row();
        presets.Children.Add(Ui.Label(L.T("Presets:")));
        presets.Children.Add(Ui.Button(L.T("Left (narrow left column)"), () => Preset(true), false));
        presets.Children.Add(Ui.Button(L.T("Right (narrow right column)"), () => Preset(false), false));
        panel.Children.Add(presets);
        panel.Children.Add(line);
        panel.Children.Add(equal);
        panel.Children.Add(grid);
        panel.Children.Add(all);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Filled top to bottom and then across, as Word lays them; a section break starts a different column layout. Tables still take the whole width. The widths and the spaces between them add up to the text width, {0} {1}.",
                Ui.Len(content), Ui.U),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8
        });
        panel.Children.Add(problem);

        Window? w = null;

        // The columns, in Word's own values. The widths and gaps are written only when the user made them unequal, so an
        // ordinary count change is not turned into a fixed layout the section never had. The widths and gaps have to add
        // up to the text width, which is Word's own check.
        void Accept()
        {
            Ui.BeginNumbers();

            int n = count.SelectedIndex + 1;
            // When the box cannot be read, 36 pt is used here, not the section's own spacing.
            double spacing = Ui.PtOf(space, 36);
            List<(double Width, double Space)>? widths = null;

            if (equal.IsChecked != true && n > 1)
            {
                widths = new List<(double, double)>();

                for (int i = 0; i < n; i++)
                    widths.Add((Ui.PtOf(widthBoxes[i], 0), i < n - 1 ? Ui.PtOf(spaceBoxes[i], spacing) : 0));
            }

            string? problems = Ui.NumberProblem();

            if (problems != null) { problem.Text = problems; return; }

            if (widths != null)
            {
                double total = widths.Sum(x => x.Width + x.Space);

                // At 72 pt to the inch, 18 pt is a quarter of an inch.
                if (widths.Any(x => x.Width < 18))
                { problem.Text = L.T("Every column needs a width of at least a quarter of an inch."); return; }

                // A 1 pt tolerance absorbs the rounding of the lengths as they are shown in the
                // boxes.
                if (Math.Abs(total - content) > 1)
                { problem.Text = L.T("The widths and the spaces between them add up to {0} {1}; the text width is {2} {3}.", Ui.Len(total), Ui.U, Ui.Len(content), Ui.U); return; }
            }

            // A negative spacing is stored as 0.
            chosen = new Result(n, Math.Max(0, spacing), all.IsChecked == true, line.IsChecked == true, widths);
            w!.Close();
        }

        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), Accept, true), Ui.Button(L.T("Cancel"), () => w!.Close(), false)));
        // Run once before showing, so the rows match the starting choices and equal widths are
        // already filled in.
        Layout();
        w = Ui.Dialog(L.T("Columns"), 580, panel);
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>
    /// Widths is null for a single column or equal widths. Otherwise it holds one entry per column,
    /// with the last gap 0.
    /// </summary>
    public sealed record Result(int Count, double SpacePt, bool All, bool LineBetween, List<(double Width, double Space)>? Widths);
}
