using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using TorsaLio.Editing;
using TorsaLio.Model;
using static TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>
/// Choose what a selected table or image will be captioned as.
/// </summary>
public sealed class CaptionDialog : Window
{
    public static string Figure =>
        C("caption", "Figure");
    public static string TableLabel =>
        C("caption", "Table");
    public static string Equation =>
        C("caption", "Equation");

    public CaptionDialog(Editor ed, Preferences? prefs = null)
    {
        Ui.NameOnShow(this);
        Title = T("Caption");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };

        // "Figure 1" is the usual, but a numbered table or equation is just as
        // common. Whatever labels are already in the document are offered too,
        // so re-captioning with the same one is one click, not a retyping.
        var labels = new List<string> { Figure, TableLabel, Equation };
        // The comparison ignores case, so a document's "figure" does not duplicate the built-in
        // entry.
        foreach (var existing in ed.CaptionLabelsInUse()
                     .Where(l => !labels.Contains(l, StringComparer.OrdinalIgnoreCase)))
            labels.Add(existing);

        // Index 1 is Table only while Figure, Table and Equation stay first in that order. It is
        // preselected when the editor has a table cell.
        var label = new ComboBox { ItemsSource = labels, SelectedIndex = ed.Cell != null ? 1 : 0, Width = 200 };
        AutomationProperties.SetName(label, T("Label:").TrimEnd(':'));

        var words = new TextBox { Width = 300, Watermark = T(": what it shows") };
        var preview = new TextBlock { Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Width = 400 };

        // Where the label and number go: above a table, below anything else.
        var position = new ComboBox
        {
            ItemsSource = new[] { T("Above the selected item"), T("Below the selected item") },
            Width = 220,
        };
        AutomationProperties.SetName(position, T("Position:").TrimEnd(':'));

        // These line up index for index with the format combo box entries and with the switch in
        // UpdatePreview, so reordering one means reordering the others.
        var formats = new[]
        {
            NumberFormat.Decimal, NumberFormat.UpperLetter, NumberFormat.LowerLetter,
            NumberFormat.UpperRoman, NumberFormat.LowerRoman,
        };
        var format = new ComboBox
        {
            ItemsSource = new[] { "1, 2, 3, …", "A, B, C, …", "a, b, c, …", "I, II, III, …", "i, ii, iii, …" },
            SelectedIndex = 0,
            Width = 160,
        };
        AutomationProperties.SetName(format, T("Format:").TrimEnd(':'));

        var chapter = Ui.Check(T("Include chapter number"), false);
        var level = new ComboBox
        {
            ItemsSource = Enumerable.Range(1, 9).Select(n => T("Heading {0}", n)).ToList(),
            SelectedIndex = 0,   // Heading 1: the usual chapter opener
            Width = 140,
        };
        AutomationProperties.SetName(level, T("Chapter starts with style:").TrimEnd(':'));

        // The default is a hyphen: 1‑1, rather than 1.1.
        var seps = new[] { "‑", ".", ":", "—", "–" };
        // The entries line up index for index with seps.
        var sep = new ComboBox
        {
            ItemsSource = new[] { T("- (hyphen)"), T(". (period)"), T(": (colon)"), T("— (em dash)"), T("– (en dash)") },
            SelectedIndex = 0,
            Width = 160,
        };
        AutomationProperties.SetName(sep, T("Use separator:").TrimEnd(':'));

        var problem = Ui.Problem();

        // The label as it will read, taken out of the combo box: labels added with
        // New Label come to be part of the pickable list.
        string Name() => (label.SelectedItem as string ?? "").Trim();

        void UpdatePosition() =>
            // "Table 12. …" above a table; "Figure 3 …" below a figure.
            position.SelectedIndex = string.Equals(Name(), TableLabel, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        UpdatePosition();

        void UpdatePreview()
        {
            // The chapter part is a sample "1" plus the chosen separator, and the number shows
            // only the first value of the chosen format. With a hyphen and "A, B, C", Table reads
            // "Table 1‑A". The caption words follow with no space, so they bring their own leading
            // punctuation.
            var lead = Name() + " "
                + (chapter.IsChecked == true ? "1" + seps[Math.Max(0, sep.SelectedIndex)] : "")
                + (format.SelectedIndex switch { 1 => "A", 2 => "a", 3 => "I", 4 => "i", _ => "1" });
            preview.Text = T("The caption will read: {0}", lead + words.Text);

            // Heading level and separator only matter with a chapter number, so they are disabled
            // without one.
            level.IsEnabled = sep.IsEnabled = chapter.IsChecked == true;
        }
        UpdatePreview();

        // Picking a label resets the position, replacing any choice made in the position box
        // before.
        label.SelectionChanged += (_, _) => { UpdatePosition(); UpdatePreview(); };
        words.TextChanged += (_, _) => UpdatePreview();
        format.SelectionChanged += (_, _) => UpdatePreview();
        sep.SelectionChanged += (_, _) => UpdatePreview();
        chapter.IsCheckedChanged += (_, _) => UpdatePreview();

        // When the editor refuses the caption, the dialog stays open and shows the reason.
        void Accept()
        {
            // Math.Max turns a -1 (nothing selected) into the first entry. The heading list is
            // zero-based, so index 0 becomes heading level 1.
            var numbering = new CaptionNumbering(
                formats[Math.Max(0, format.SelectedIndex)],
                chapter.IsChecked == true,
                Math.Max(0, level.SelectedIndex) + 1,
                seps[Math.Max(0, sep.SelectedIndex)]);

            // New Label adds its name to the list and selects it, so the label
            // the caption actually gets is the visible one.
            if (!ed.InsertCaption(Name(), words.Text ?? "", position.SelectedIndex == 0, numbering))
                problem.Text =
                    T("A caption goes in the text or under a table, not in a header, a footer or a note.");
            else Close(true);
        }

        var ok = Ui.Button(T("OK"), Accept, isDefault: true);

        // Enter in the caption words is OK.
        words.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Accept(); e.Handled = true; }
        };

        async System.Threading.Tasks.Task NewLabel()
        {
            var name = (await InputDialog.Show(
                this, T("New Label"), T("Label:"), "", 300))?.Trim();
            // Cancelling or entering a blank name leaves the list and the selection as they were.
            if (string.IsNullOrEmpty(name)) return;

            // Re-assigning the ItemsSource is what makes the combo box re-read
            // its items.
            if (!labels.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                labels.Add(name);
                label.ItemsSource = null;
                label.ItemsSource = labels;
            }

            // The case-insensitive match keeps the spelling already in the list, so typing
            // "figure" selects the built-in Figure. First cannot fail, because the name is in the
            // list by now.
            label.SelectedItem = labels.First(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase));
        }

        var panel = Ui.Column(8);
        panel.Children.Add(Ui.Labeled(T("Label:"), label));
        panel.Children.Add(Ui.Labeled(T("Caption text:"), words));
        panel.Children.Add(preview);
        panel.Children.Add(Ui.Labeled(T("Position:"), position));
        panel.Children.Add(new TextBlock
        {
            Text = T("Numbering"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
        });
        panel.Children.Add(Ui.Labeled(T("Format:"), format));
        panel.Children.Add(chapter);
        panel.Children.Add(Ui.Labeled(T("Chapter starts with style:"), level));
        panel.Children.Add(Ui.Labeled(T("Use separator:"), sep));
        panel.Children.Add(problem);
        var buttons = new List<Button>
        {
            // Adds the string to the pickable list so several captions share one
            // label.
            Ui.Button(T("New Label…"), () => _ = NewLabel()),
        };
        // AutoCaption needs the preferences, so it is offered only when the
        // caller passed them.
        if (prefs != null)
            buttons.Add(Ui.Button(T("AutoCaption…"),
                () => new AutoCaptionDialog(prefs, labels).ShowDialog(this)));

        buttons.Add(ok);
        buttons.Add(Ui.Button(T("Cancel"), () => Close(false)));
        panel.Children.Add(Ui.Buttons(buttons.ToArray()));

        Content = Ui.Scrolling(panel);
        Opened += (_, _) => words.Focus();
    }
}
