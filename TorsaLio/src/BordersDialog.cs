using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

/// <summary>Format ▸ Borders and Shading…: the rules round the selected paragraphs and the colour
/// behind them. The shading is one list — None, the greys and the pale colours, plus "Custom"
/// reading the hex box.</summary>
public static class BordersDialog
{
    /// <summary>What the list offers as a shading: its name, and the hex it lays ("" meaning none,
    /// "custom" the hex box).</summary>
    private static readonly (string, string)[] Shades =
    [
        (L.N("None"), ""), (L.N("Light grey"), "D9D9D9"),
        (L.N("Pale grey"), "F2F2F2"), (L.N("Pale yellow"), "FFF2CC"),
        (L.N("Pale blue"), "DAE6F2"), (L.N("Pale green"), "E2EFDA"),
        (L.N("Pale orange"), "FBE5D6"), (L.N("Custom (hex below)"), "custom"),
    ];

    /// <summary>
    /// Returns true only when OK passes its checks and BorderChoice.Apply reports a change; Cancel,
    /// or closing the window, leaves it false.
    /// </summary>
    public static async Task<bool> Show(Window owner, Editor ed)
    {
        bool applied = false;
        // The opening state is read once. Its text form, opened, fills the boxes and goes back to
        // ReadTexts beside what the boxes hold at OK.
        BorderChoice.State shown = BorderChoice.Read(ed);
        BorderChoice.Texts opened = BorderChoice.TextsOf(shown);
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Rules around the selected paragraphs, and a colour behind them. "
                + "A width of 0 means no rule on that side; neighbouring paragraphs with the same rules "
                + "share one box, and neighbouring shaded paragraphs share one fill."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
            Opacity = 0.8,
        });

        TextBox top = Ui.Box(opened.Top), bottom = Ui.Box(opened.Bottom),
                left = Ui.Box(opened.Left), right = Ui.Box(opened.Right);
        // The boxes stand unlabelled in their rows; each gets a name of its own for screen readers.
        AutomationProperties.SetName(top, L.T("Top rule (pt)"));
        AutomationProperties.SetName(bottom, L.T("Bottom rule (pt)"));
        AutomationProperties.SetName(left, L.T("Left rule (pt)"));
        AutomationProperties.SetName(right, L.T("Right rule (pt)"));
        TextBox space = Ui.Box(opened.Space);
        TextBlock problem = Ui.Problem();

        var topBottom = Ui.Row();
        topBottom.Children.Add(Ui.Label(L.T("Top / bottom (pt):")));
        topBottom.Children.Add(top);
        topBottom.Children.Add(bottom);
        panel.Children.Add(topBottom);
        var leftRight = Ui.Row();
        leftRight.Children.Add(Ui.Label(L.T("Left / right (pt):")));
        leftRight.Children.Add(left);
        leftRight.Children.Add(right);
        panel.Children.Add(leftRight);
        panel.Children.Add(Ui.Labeled(L.T("Space between rule and text (pt):"), space));

        var shade = new ComboBox { Width = 200 };
        foreach ((string item, _) in Shades)
            shade.Items.Add(L.T(item));
        TextBox hex = Ui.Box(opened.Shading, 90);
        AutomationProperties.SetName(hex, L.T("Shading colour (hex)"));
        string current = shown.Shading ?? "";
        int index = Array.FindIndex(Shades, s =>
            s.Item2.Equals(current, StringComparison.OrdinalIgnoreCase));
        // A null shading opens with nothing selected, a blank one on None, and a known hex on its
        // entry. Any other hex opens on Custom, the last entry. The match ignores case, so
        // "d9d9d9" opens on Light grey.
        shade.SelectedIndex = shown.Shading == null ? -1 : current.Length == 0 ? 0
            : index >= 0 ? index : Shades.Length - 1;
        var swatch = new Border
        {
            Width = 28, Height = 22,
            BorderBrush = Brushes.Gray, BorderThickness = new Avalonia.Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Refresh the swatch from the hex box; anything but six characters shows nothing.
        void RefreshSwatch()
        {
            string h = (hex.Text ?? "").Trim().TrimStart('#');
            swatch.Background = h.Length != 6 ? Brushes.Transparent
                : new SolidColorBrush(Color.FromRgb(Model.Rgb.FromHex(h).R,
                                                    Model.Rgb.FromHex(h).G, Model.Rgb.FromHex(h).B));
        }
        // Until the reader touches the list or the hex box, OK keeps the shading the paragraphs
        // already had.
        bool shadeTouched = false;
        // The opening selection and hex are set before these handlers are attached, so only the
        // reader's own changes mark the shading as touched.
        shade.SelectionChanged += (_, _) =>
        {
            shadeTouched = true;
            // A coloured choice brings its value into the hex box; Custom keeps the hex as it is.
            if (shade.SelectedIndex >= 0 && Shades[shade.SelectedIndex].Item2 != "custom")
            {
                hex.Text = Shades[shade.SelectedIndex].Item2;
                RefreshSwatch();
            }
        };
        hex.TextChanged += (_, _) => { shadeTouched = true; RefreshSwatch(); };
        // Paints the swatch once for the opening hex, since the handlers fire only on later
        // changes.
        RefreshSwatch();
        var shadingRow = Ui.Row();
        shadingRow.Children.Add(Ui.Label(L.T("Shading:")));
        shadingRow.Children.Add(shade);
        shadingRow.Children.Add(hex);
        shadingRow.Children.Add(swatch);
        panel.Children.Add(shadingRow);
        panel.Children.Add(problem);

        // The buttons capture w, which is assigned below before the window is shown, so no click
        // sees it null.
        Window w = null!;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                Ui.BeginNumbers();
                var failures = new List<string>();
                BorderChoice.State made = BorderChoice.ReadTexts(shown, opened,
                    new BorderChoice.Texts(top.Text ?? "", bottom.Text ?? "", left.Text ?? "",
                                           right.Text ?? "", space.Text ?? "", hex.Text ?? ""),
                    failures);
                // The failures ReadTexts collects are passed to Ui.Misread before Ui.NumberProblem
                // is asked, so either kind of problem stops OK on the problem line.
                Ui.Misread(failures);
                string bad = Ui.NumberProblem();
                if (bad != null)
                {
                    problem.Text = bad;
                    return;
                }
                // A hex the reader typed must be six hex digits; blank means no shading.
                string hexNow = (hex.Text ?? "").Trim().TrimStart('#');
                // This check runs only when the shading was touched, so an untouched box never
                // blocks OK. Spaces and a leading '#' are stripped, so "#fff2cc" passes. "FFF"
                // fails on its length.
                if (shadeTouched && hexNow.Length > 0
                    && (hexNow.Length != 6 || !hexNow.All(System.Uri.IsHexDigit)))
                {
                    problem.Text = L.T("Not a colour: \"{0}\" — six hex digits, like D9D9D9, "
                        + "or leave it blank for none.", hexNow);
                    return;
                }
                // Untouched, the shading stays as it was; otherwise the hex box is the choice.
                BorderChoice.State final;
                if (!shadeTouched)
                {
                    // The `with` makes a copy carrying back the shading the paragraphs already had,
                    // which may be null, and leaves made as it was.
                    final = made with { Shading = shown.Shading };
                }
                else
                    final = made with { Shading = hexNow.ToUpperInvariant() };
                applied = BorderChoice.Apply(ed, shown, final);
                w.Close();
            }),
            Ui.Button(L.T("Cancel"), () => w.Close(), isDefault: false)));
        w = Ui.Dialog(L.T("Borders and Shading"), 520, panel, double.PositiveInfinity);
        await w.ShowDialog(owner);
        return applied;
    }
}
