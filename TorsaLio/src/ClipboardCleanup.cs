using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Text;
using System;
using System.Threading.Tasks;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

/// <summary>
/// Tell the writer what the paste removed before it lands, unless they have asked not to be told.
/// A paste can carry characters that are not visible when pasted: zero-width characters, unusual
/// spaces, soft hyphens and the like. Left in, they break searching and spell-checking, throw off
/// justification, and most damaging travel with the document into anything it is published to.
/// Cleaning them is safe because they cannot be seen, so the writer is never changing what they saw,
/// but it is still their words and our decision, so it is theirs to make once and keep.
/// </summary>
public static class PastePreviewDialog
{
    public enum Result { Clean, AsIs, Cancel }

    /// <summary>The result, and whether they asked not to be asked again.</summary>
    public static async Task<(Result Result, bool DoNotAskAgain)> Show(Window owner, SanitizeReport rep)
    {
        // Starts as Cancel so that closing the window without pressing a button, by its close box
        // or the keyboard, reports Cancel.
        var chosen = Result.Cancel;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("What you are pasting contains characters that will not show on the page."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460, FontWeight = FontWeight.SemiBold,
        });

        // Say what went, as plain counts rather than a technical list.
        var bits = new System.Collections.Generic.List<string>();
        // Kinds with a count of zero are left out of the sentence, and L.Tn picks the singular or
        // plural form from the count.
        if (rep.InvisibleRemoved > 0) bits.Add(L.Tn(rep.InvisibleRemoved, "{0} invisible character", "{0} invisible characters"));
        if (rep.SpacesNormalized > 0) bits.Add(L.Tn(rep.SpacesNormalized, "{0} unusual space", "{0} unusual spaces"));
        if (rep.SoftHyphensRemoved > 0) bits.Add(L.Tn(rep.SoftHyphensRemoved, "{0} soft hyphen", "{0} soft hyphens"));
        if (rep.LineEndingsNormalized > 0) bits.Add(L.Tn(rep.LineEndingsNormalized, "{0} line ending of another kind", "{0} line endings of another kind"));
        panel.Children.Add(new TextBlock { Text = string.Join(", ", bits) + ".", TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Left in, they break searching and spell-checking, upset justification, and travel into ") +
                   L.T("whatever you publish. Keep them only if you are quoting text where they matter."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Opacity = .8,
        });

        var stop = new CheckBox { Content = L.T("Do not ask again; always clean"), Margin = new(0, 8, 0, 0) };
        panel.Children.Add(stop);

        // Declared before the buttons because their handlers close over it. It is assigned just
        // below, before the dialog is shown, so it is set by the time any button runs.
        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Clean and paste"), () => { chosen = Result.Clean; w!.Close(); }, isDefault: true),
            Ui.Button(L.T("Paste unchanged"), () => { chosen = Result.AsIs; w!.Close(); }),
            Ui.Button(L.T("Cancel"), () => { chosen = Result.Cancel; w!.Close(); })));

        w = Ui.Dialog(L.T("Hidden characters"), 540, panel);
        await w.ShowDialog(owner);
        // The box is returned whatever was chosen, Cancel included; the caller decides what it
        // means with each result.
        return (chosen, stop.IsChecked == true);
    }
}

/// <summary>
/// What the numbering counts in, before each level, and what it is called. Every place that asks
/// about numbering shows the same, because it is one decision shown twice rather than two.
/// </summary>
public static class NumberingDialog
{
    /// <summary>One row of the dialog, one level.</summary>
    public sealed record Level(NumberFormat Format, string Prefix, string Suffix, bool Full = false);

    public static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Level>?> Show(
        Window owner, System.Collections.Generic.IReadOnlyList<Level> current, string? heading = null,
        string? removeLabel = null)
    {
        // Null means cancelled, and it is also what a window closed without a button returns. An
        // empty list means remove, and Apply always gives nine levels, so callers can tell the
        // three apart.
        System.Collections.Generic.IReadOnlyList<Level>? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = heading ?? L.T("How each level of this list counts. Level 1 is the outermost."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
        });

        var formats = new System.Collections.Generic.List<ComboBox>();
        var prefixes = new System.Collections.Generic.List<TextBox>();
        var suffixes = new System.Collections.Generic.List<TextBox>();
        var fulls = new System.Collections.Generic.List<CheckBox>();

        var grid = Ui.Column(4);
        var header = Ui.Row();
        header.Children.Add(new TextBlock { Text = L.T("Level"), MinWidth = 40, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = L.T("Counts in"), MinWidth = 150, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = L.T("Before"), MinWidth = 64, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = L.T("After"), MinWidth = 64, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = "1.1.1", MinWidth = 52, FontWeight = FontWeight.SemiBold });
        header.Children.Add(new TextBlock { Text = L.T("Looks like"), FontWeight = FontWeight.SemiBold });
        grid.Children.Add(header);

        var samples = new System.Collections.Generic.List<TextBlock>();
        for (int i = 0; i < 9; i++)
        {
            // Levels missing from a shorter list start as plain numbers followed by "." so that
            // every one of the nine rows has values. Levels past the ninth are not shown, and
            // Apply does not return them.
            var lv = i < current.Count ? current[i] : new Level(NumberFormat.Decimal, "", ".");
            var row = Ui.Row();

            row.Children.Add(new TextBlock { Text = (i + 1).ToString(), MinWidth = 40, VerticalAlignment = VerticalAlignment.Center });

            var format = new ComboBox { Width = 150 };
            foreach (var (name, _) in Counts)
                format.Items.Add(L.T(name));
            // FindIndex gives -1 for a format that is not among the choices, and that falls back
            // to the first choice.
            format.SelectedIndex = System.Math.Max(0, System.Array.FindIndex(Counts, c => c.Item2 == lv.Format));

            var pre = new TextBox { Text = lv.Prefix, Width = 64 };
            var post = new TextBox { Text = lv.Suffix, Width = 64 };
            Avalonia.Automation.AutomationProperties.SetName(format, L.T("Level {0}: counts in", i + 1));
            Avalonia.Automation.AutomationProperties.SetName(pre, L.T("Level {0}: text before the number", i + 1));
            Avalonia.Automation.AutomationProperties.SetName(post, L.T("Level {0}: text after the number", i + 1));

            // Whether this level repeats the levels above it: "1.1" for a second-level item rather
            // than "2". Level 1 has nothing above to repeat, so the box is off and taken away there.
            var full = new CheckBox { IsChecked = lv.Full, MinWidth = 52, IsEnabled = i > 0, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(full, L.T("Repeat the levels above, so this level reads 1.1 or 1.1.1 rather than a number of its own."));
            Avalonia.Automation.AutomationProperties.SetName(full, L.T("Level {0}: repeat the levels above", i + 1));

            var sample = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = .85 };
            formats.Add(format);
            prefixes.Add(pre);
            suffixes.Add(post);
            fulls.Add(full);
            samples.Add(sample);

            row.Children.Add(format);
            row.Children.Add(pre);
            row.Children.Add(post);
            row.Children.Add(full);
            row.Children.Add(sample);
            grid.Children.Add(row);
        }

        // Show what a list at this level looks like, so nobody has to apply it to find out.
        void Preview()
        {
            // All nine rows are redrawn on any change, because a repeating row depends on the
            // formats chosen for the rows above it.
            for (int i = 0; i < 9; i++)
            {
                var parts = new System.Collections.Generic.List<string>();
                if (fulls[i].IsChecked == true)
                    for (int j = 0; j < i; j++)
                        parts.Add(TorsaLio.Layout.PageNumbers.Format(1, FormatOf(formats[j].SelectedIndex)));
                // Level 1 shows its first item, and deeper levels show their second item after the
                // first of each level above. With numbers, "Repeat" on, no text before and "."
                // after, level 3 reads "1.1.2."
                parts.Add(TorsaLio.Layout.PageNumbers.Format(i == 0 ? 1 : 2, FormatOf(formats[i].SelectedIndex)));
                samples[i].Text = prefixes[i].Text + string.Join(".", parts) + suffixes[i].Text;
            }
        }
        for (int i = 0; i < 9; i++)
        {
            // Wired only once all nine rows exist, because Preview reads every row. The starting
            // values were set before this, so they fire nothing.
            formats[i].SelectionChanged += (_, _) => Preview();
            prefixes[i].TextChanged += (_, _) => Preview();
            suffixes[i].TextChanged += (_, _) => Preview();
            fulls[i].IsCheckedChanged += (_, _) => Preview();
        }
        // Fills the samples for the starting values, which no handler saw.
        Preview();

        // The grid goes inside a scroll view so the nine rows do not push the buttons off screen.
        panel.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 320 });

        Window? w = null;
        var buttons = new System.Collections.Generic.List<Button>
        {
            Ui.Button(L.T("Apply"), () =>
            {
                var list = new System.Collections.Generic.List<Level>();
                for (int i = 0; i < 9; i++)
                    list.Add(new Level(FormatOf(formats[i].SelectedIndex),
                        prefixes[i].Text ?? "", suffixes[i].Text ?? "", fulls[i].IsChecked == true));
                chosen = list;
                w!.Close();
            }, isDefault: true),
        };
        // The remove button appears only when the caller names it.
        if (!string.IsNullOrEmpty(removeLabel))
            buttons.Add(Ui.Button(removeLabel, () => { chosen = System.Array.Empty<Level>(); w!.Close(); }));
        buttons.Add(Ui.Button(L.T("Cancel"), () => { chosen = null; w!.Close(); }));
        panel.Children.Add(Ui.Buttons(buttons.ToArray()));

        w = Ui.Dialog(L.T("Numbering"), 700, panel);
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>
    /// The order of this array is the order of the list entries, so a selected index maps straight
    /// back to its format.
    /// </summary>
    static readonly (string, NumberFormat)[] Counts = System.Linq.Enumerable.ToArray(
        System.Linq.Enumerable.Select(Choices.NumberFormats, c => (c.English, c.Value)));
    /// <summary>
    /// An index outside the choices, such as -1 when nothing is selected, counts as plain numbers.
    /// </summary>
    static NumberFormat FormatOf(int index)
        => index >= 0 && index < Counts.Length ? Counts[index].Item2 : NumberFormat.Decimal;
}
