/*
 * Builds a font window that reads the editor's current character formatting once, fills each
 * control from it, and writes the edited result back to the editor. The record read at the start
 * is the reference throughout. Its values fill the controls. Its First values stand in wherever
 * the selection is mixed, both for the preview and when reading the size. Any field the user
 * leaves untouched is copied back from it unchanged. UpdatePreview redraws the sample on each
 * relevant change. Apply checks the input, builds the new record, and either shows a message or
 * applies it and closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Text;

namespace TorsaLio.UI;

/// <summary>
/// The font dialog.
/// </summary>
public sealed class FontDialog : Window
{
    /// <summary>
    /// Opens the same window for the editor behind a document view.
    /// </summary>
    public FontDialog(DocumentView view) : this(view.Editor) {}

    public FontDialog(Editing.Editor editor)
    {
        Ui.NameOnShow(this);
        Title = L.T("Font");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Escape closes without applying anything.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // A null property in this record means the selection does not share one value; rf supplies
        // concrete values for the preview and size fallback.
        var shown = FontChoice.Read(editor);
        var rf = shown.First;

        var fam = shown.FontFamily;
        var fonts = new ListBox
        {
            ItemsSource = FontFamilies.Names, Height = 400, Width = 260,
            VerticalAlignment = VerticalAlignment.Top,
            SelectedItem = fam is null ? null : FontFamilies.Names.FirstOrDefault(n => n.Equals(fam, StringComparison.OrdinalIgnoreCase))
        };
        Avalonia.Automation.AutomationProperties.SetName(fonts, L.T("Font family"));
        fonts.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((n, _) =>
            new TextBlock { Text = n ?? "", FontFamily = FontFamilies.Resolve(n), FontSize = 14 });

        // A value the selection does not share shows as the third, mixed state.
        CheckBox Tri(string t, bool? w) => new CheckBox { Content = t, IsThreeState = !w.HasValue, IsChecked = w };

        // A mixed size shows as an empty box; sizeShown keeps the starting text so Apply can tell
        // whether it was edited.
        var size = Ui.Box(shown.FontSize is double pt ? Ui.Pt(pt) : "", 70);
        var sizeShown = size.Text ?? "";
        var bold = Tri(L.T("Bold"), shown.Bold);
        var italic = Tri(L.T("Italic"), shown.Italic);

        // A choice with no style is stored as "none" so the list holds only strings.
        var ulValues = Model.UnderlineStyles.Choices.Select(c => c.Style ?? "none").ToList();
        var ulNames  = Model.UnderlineStyles.Choices.Select(c => L.T(c.Label)).ToList();
        var ulOwn    = shown.Underline;
        // An underline style the document uses but the list lacks is added under its own label, so
        // it can stay selected and be written back as it was.
        if (ulOwn is not null && !ulValues.Contains(ulOwn))
        {
            ulValues.Add(ulOwn);
            ulNames.Add(L.T("As in the document ({0})", ulOwn));
        }
        var ulBox = new ComboBox { Width = 150, ItemsSource = ulNames,
            SelectedIndex = shown.Underline is null ? -1 : ulValues.IndexOf(shown.Underline) };

        var ulColor = Ui.Box(shown.UnderlineColor ?? "", 90);
        var ulColorShown = ulColor.Text ?? "";

        var strike = Tri(L.T("Strikethrough"), shown.Strike);
        var dstrike = Tri(L.T("Double strikethrough"), shown.DoubleStrike);
        var caps = Tri(L.T("All caps"), shown.AllCaps);
        var small = Tri(L.T("Small caps"), shown.SmallCaps);
        var vert = new ComboBox
        {
            ItemsSource = Model.Choices.Labels(Model.Choices.Positions),
            SelectedIndex = Model.Choices.IndexOf(Model.Choices.Positions, shown.Vertical), Width = 130
        };

        var color = Ui.Box(shown.Color ?? "", 90);
        var colorShown = color.Text ?? "";
        // Set by the Automatic button; it makes Apply clear the colour instead of reading the box.
        var automatic = false;
        var def = new Button { Content = L.T("Automatic") };

        var preview = new TextBlock
        {
            Text = L.T("The quick brown fox jumps over the lazy dog"), FontSize = 18, Margin = new(0, 8)
        };
        preview.TextWrapping = TextWrapping.Wrap;

        void UpdatePreview()
        {
            preview.FontFamily = FontFamilies.Resolve(fonts.SelectedItem as string ?? rf.FontFamily);
            preview.FontWeight = (bold.IsChecked ?? rf.Bold) ? FontWeight.Bold : FontWeight.Normal;
            preview.FontStyle  = (italic.IsChecked ?? rf.Italic) ? FontStyle.Italic : FontStyle.Normal;
            // Converts points to pixels at 96 per inch, so 12 pt becomes 16 px; the clamp keeps
            // the sample readable, turning 72 pt (96 px) into 60.
            preview.FontSize   = Math.Clamp(Ui.Num(size, rf.FontSize) * 96.0 / 72.0, 6, 60);
            var hex = FontChoice.Hex(color.Text);
            // Only exactly six hex digits are drawn; anything else falls back to the first run's
            // colour.
            var c = hex.Length == 6 && hex.All(Uri.IsHexDigit) ? Model.Rgb.FromHex(hex) : rf.Color;
            preview.Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(c.R, c.G, c.B));
        }
        fonts.SelectionChanged += (_, _) => UpdatePreview();
        bold.IsCheckedChanged += (_, _) => UpdatePreview();
        italic.IsCheckedChanged += (_, _) => UpdatePreview();
        size.TextChanged += (_, _) => UpdatePreview();
        color.TextChanged += (_, _) =>
        {
            // Typing a colour cancels Automatic, while clearing the box keeps it.
            if (!string.IsNullOrWhiteSpace(color.Text)) automatic = false;
            UpdatePreview();
        };
        // Empties the colour box and marks the choice, so Apply writes an empty colour.
        def.Click += (_, _) => { color.Text = ""; automatic = true; UpdatePreview(); };
        UpdatePreview();

        var problem = Ui.Problem();
        void Apply()
        {
            // Number reads sit between BeginNumbers and NumberProblem; a non-null message stops
            // Apply and keeps the window open.
            Ui.BeginNumbers();
            // Figures the user did not change are not read again, or a problem elsewhere in the
            // box would bring them up as an error they did not make.
            var size2 = (size.Text ?? "") == sizeShown ? shown.FontSize : Ui.Num(size, rf.FontSize);
            var f = Ui.NumberProblem();
            if (f is not null) { problem.Text = f; return; }
            // A null size (mixed and unchanged) does not match this pattern and passes.
            if (size2 is <= 0) { problem.Text = L.T("The size must be more than zero."); return; }

            // Copying shown keeps every field not listed here as it was read.
            var c = shown with
            {
                FontFamily = fonts.SelectedItem as string ?? shown.FontFamily,
                FontSize = size2,
                Bold = bold.IsChecked,
                Italic = italic.IsChecked,
                Underline = ulBox.SelectedIndex is >= 0 and var ul && ul < ulValues.Count
                    ? ulValues[ul] : shown.Underline,
                UnderlineColor = (ulColor.Text ?? "") == ulColorShown
                    ? shown.UnderlineColor : FontChoice.Hex(ulColor.Text),
                Strike = strike.IsChecked,
                DoubleStrike = dstrike.IsChecked,
                AllCaps = caps.IsChecked,
                SmallCaps = small.IsChecked,
                Vertical = Model.Choices.At(Model.Choices.Positions, vert.SelectedIndex) ?? shown.Vertical,
                Color = automatic ? "" : (color.Text ?? "") == colorShown ? shown.Color : FontChoice.Hex(color.Text)
            };
            // Compares the new record with the original; a message is shown and nothing is
            // applied.
            var p = FontChoice.Problem(shown, c);
            if (p is not null) { problem.Text = p; return; }
            FontChoice.Apply(editor, shown, c);
            Close();
        }

        var left = Ui.Column(8);
        left.Children.Add(Ui.Labeled(L.T("Size (pt):"), size));
        left.Children.Add(bold);
        left.Children.Add(italic);
        left.Children.Add(Ui.Labeled(L.T("Underline:"), ulBox));
        var ulc = Ui.Column(2);
        ulc.Children.Add(Ui.Label(L.T("Underline colour (hex; blank = the text's):")));
        ulc.Children.Add(ulColor);
        // The screen-reader name reuses the label text without its trailing colon.
        Avalonia.Automation.AutomationProperties.SetName(ulColor,
            L.T("Underline colour (hex; blank = the text's):").TrimEnd(':', ' '));
        left.Children.Add(ulc);
        left.Children.Add(strike);
        left.Children.Add(dstrike);
        left.Children.Add(caps);
        left.Children.Add(small);
        left.Children.Add(Ui.Labeled(L.T("Position:"), vert));
        var colRow = Ui.Row(8);
        colRow.Children.Add(color);
        colRow.Children.Add(def);
        Avalonia.Automation.AutomationProperties.SetName(color, L.T("Colour (hex):").TrimEnd(':', ' '));
        left.Children.Add(Ui.Labeled(L.T("Colour (hex):"), colRow));

        var right = Ui.Row(16);
        right.Children.Add(fonts);
        right.Children.Add(left);
        var body = Ui.Column(8);
        body.Children.Add(right);
        body.Children.Add(preview);
        body.Children.Add(problem);
        body.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), Apply, true),
                                     Ui.Button(L.T("Cancel"), Close)));
        // Wrapping the body lets it scroll when the window, sized to its content's height, is
        // taller than the screen.
        Content = Ui.Scrolling(body);
    }
}
