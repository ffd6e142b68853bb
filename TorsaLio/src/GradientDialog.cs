/*
 * Shows a modal editor for a two-colour text gradient and returns the caller's choice. The state
 * lives in three local variables (from, to, angle) that the hex boxes, colour pickers, direction
 * list and preset buttons all write. Each of these then calls UpdateAll to redraw the preview and
 * rewrite the controls. OK returns (false, gradient), No gradient returns (true, null), and Cancel
 * or closing the window returns null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;
/// <summary>Sets a text gradient: from and to colours, with a direction. The designer asks for a gradient
/// as two colours and an angle, rather than offering editable stops.</summary>
public static class GradientDialog
{
    public static async Task<(bool Cancelled, TextGradient? Value)?> Show(Window owner, Rgb colour, TextGradient? current)
    {
        // With no current gradient, the start is the text colour and the end is
        // Palette.Tint(colour, 0.8), the same colour the Light presets use.
        Rgb from = current?.First ?? colour, to = current?.Last ?? Palette.Tint(colour, 0.8);
        double angle = current?.Angle ?? 0;
        (bool Cancelled, TextGradient? Value)? result = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A gradient runs across the selected words from one colour to another. Pick a preset made from the text's own colour, or choose the two colours and a direction. Word reads it back; PDF, XPS, HTML and EPUB carry it; ODT and RTF show the first colour."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8,
        });
        var preview = new Border { Width = 260, Height = 44, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        // Set while UpdateAll writes into the controls, so their change handlers return early
        // instead of reading half-written values back into from, to or angle.
        bool syncing = false;
        TextBox fromBox = Ui.Box("", 80), toBox = Ui.Box("", 80);
        ComboBox dirBox = new() { Width = 160 };
        foreach (var d in Directions) dirBox.Items.Add(L.T(d.Item1));
        TextBlock problem = Ui.Problem();

        void UpdateAll()
        {
            var g = TextGradient.TwoColour(from, to, angle);
            preview.Background = ToBrush(g);
            syncing = true;
            try
            {
                fromBox.Text = from.ToHex();
                toBox.Text = to.ToHex();
                // An angle matches a Directions entry only within half a degree. An angle such as
                // 30 matches none, so the list is cleared to -1.
                int di = Array.FindIndex(Directions, d => Math.Abs(d.Item2 - angle) < 0.5);
                dirBox.SelectedIndex = di >= 0 ? di : -1;
            }
            finally { syncing = false; }
            // Any accepted change clears an earlier hex-code complaint.
            problem.Text = "";
        }

        // A button beside each hex box that opens the colour picker.
        Button Pick(Func<Rgb> get, Action<Rgb> set) => Ui.Button("…", async () =>
        {
            // A null result from the picker leaves the colour as it was.
            var chosen = await ColorDialog.Show(owner, get());
            if (chosen is Rgb c) { set(c); UpdateAll(); }
        });
        void ApplyBox(TextBox box, Action<Rgb> set)
        {
            if (syncing) return;
            // Surrounding spaces and a leading # are dropped, so " #1f4e79" is accepted as 1f4e79.
            string s = (box.Text ?? "").Trim().TrimStart('#');
            // While a code is only partly typed, the complaint shows and the stored colour keeps
            // its last valid value. A valid code makes UpdateAll rewrite the box in ToHex form,
            // and syncing stops that rewrite from firing this handler again.
            if (s.Length == 6 && s.All(Uri.IsHexDigit)) { set(Rgb.FromHex(s)); UpdateAll(); }
            else problem.Text = L.T("A hex code is six characters, 0–9 and A–F, like 1F4E79.");
        }
        fromBox.TextChanged += (_, _) => ApplyBox(fromBox, c => from = c);
        toBox.TextChanged += (_, _) => ApplyBox(toBox, c => to = c);
        // The index check skips the -1 that UpdateAll sets when no direction matches.
        dirBox.SelectionChanged += (_, _) => { if (!syncing && dirBox.SelectedIndex >= 0) { angle = Directions[dirBox.SelectedIndex].Item2; UpdateAll(); } };

        panel.Children.Add(new TextBlock { Text = L.T("Presets from the text's colour"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        var light = Palette.Tint(colour, 0.8);
        var dark = Palette.Shade(colour, 0.5);
        // Two preset rows pair the text colour with a lighter or darker partner. Each row has four
        // buttons, one for each of the angles 0, 90, 45 and 315.
        foreach (var pair in new[] { (L.T("Light"), light), (L.T("Dark"), dark) })
        {
            var other = pair.Item2;
            var row = Ui.Row(6);
            row.Children.Add(new TextBlock { Text = pair.Item1, Width = 44, VerticalAlignment = VerticalAlignment.Center });
            foreach (var d in new[] { (L.T("to the right"), 0.0), (L.T("downward"), 90.0), (L.T("diagonal down"), 45.0), (L.T("diagonal up"), 315.0) })
            {
                var g = TextGradient.TwoColour(colour, other, d.Item2);
                // Copied per button, so each click handler keeps its own angle.
                double a = d.Item2;
                var b = new Button
                {
                    Width = 64, Height = 30, Padding = new Thickness(0), MinWidth = 0,
                    Background = ToBrush(g), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                };
                ToolTip.SetTip(b, L.T("{0} variation, {1}", pair.Item1, d.Item1));
                // A preset always starts at the text colour itself, whatever the boxes held.
                b.Click += (_, _) => { from = colour; to = other; angle = a; UpdateAll(); };
                row.Children.Add(b);
            }
            panel.Children.Add(row);
        }

        panel.Children.Add(new TextBlock { Text = L.T("Or choose"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        var fromRow = Ui.Row();
        fromRow.Children.Add(Ui.Label(L.T("From"))); fromRow.Children.Add(fromBox);
        fromRow.Children.Add(Pick(() => from, c => from = c));
        var toRow = Ui.Row();
        toRow.Children.Add(Ui.Label(L.T("To"))); toRow.Children.Add(toBox);
        toRow.Children.Add(Pick(() => to, c => to = c));
        var dirRow = Ui.Row();
        dirRow.Children.Add(Ui.Label(L.T("Direction"))); dirRow.Children.Add(dirBox);
        panel.Children.Add(fromRow); panel.Children.Add(toRow); panel.Children.Add(dirRow);

        var previewRow = Ui.Row();
        previewRow.Children.Add(Ui.Label(L.T("Preview"))); previewRow.Children.Add(preview);
        panel.Children.Add(previewRow);
        panel.Children.Add(problem);

        // The button handlers only run after Ui.Dialog has assigned w, so the null-forgiving use
        // inside them holds.
        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () => { result = (false, TextGradient.TwoColour(from, to, angle)); w!.Close(); }, true),
            Ui.Button(L.T("No gradient"), () => { result = (true, null); w!.Close(); }),
            Ui.Button(L.T("Cancel"), () => w!.Close())));

        // Runs before the window opens so the boxes, direction list and preview show the initial
        // values. The handlers are already attached, but syncing keeps them from acting.
        UpdateAll();
        w = Ui.Dialog(L.T("Gradient"), 600, panel);
        await w.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Angles are in degrees. Combo box items are added in this order, so a selected index maps
    /// straight back to its angle here.
    /// </summary>
    static readonly (string, double)[] Directions = { (L.N("Left to right"), 0), (L.N("Right to left"), 180), (L.N("Top to bottom"), 90), (L.N("Bottom to top"), 270), (L.N("Diagonal down"), 45), (L.N("Diagonal up"), 315) };

    internal static Avalonia.Media.Color ToAvalonia(Rgb c) => Avalonia.Media.Color.FromRgb(c.R, c.G, c.B);

    internal static LinearGradientBrush ToBrush(TextGradient g)
    {
        // The axis is taken over a unit square, so its ends come back as fractions that serve as
        // relative points across whatever size the brush fills.
        var (sx, sy, ex, ey) = g.Axis(0, 0, 1, 1);
        var b = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(sx, sy, RelativeUnit.Relative),
            EndPoint = new RelativePoint(ex, ey, RelativeUnit.Relative),
        };
        foreach (var s in g.Stops) b.GradientStops.Add(new GradientStop(ToAvalonia(s.Colour), s.Position));
        return b;
    }
}
