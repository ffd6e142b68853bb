/*
 * Edits the automatic table-caption preferences and passes them on to the editor. The static Apply
 * turns a Preferences object into an AutoCaptionSetting on Editor.AutoCaptionTables, or null when
 * table captioning is off. The dialog's OK handler writes the controls back to the preferences,
 * saves them and then calls Apply. Format and separator are stored as combo-box indexes, so Apply
 * and the constructor rely on the same index order and clamp out-of-range values. A label equal to
 * the default table label is saved as empty and read back as that default.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaLio.UI;

/// <summary>AutoCaption settings: which inserted items get a caption and how it is numbered.</summary>
public sealed class AutoCaptionDialog : Window
{
    /// <summary>
    /// The arrays here follow the order of the dialog's combo boxes, and clamping keeps stored
    /// values in range: a stored format of 7 picks index 4, lower Roman, and a level of 0 becomes
    /// 1. A blank or whitespace label falls back to the default table label.
    /// </summary>
    public static void Apply(Preferences p) => Editor.AutoCaptionTables = p.AutoCaptionTables
        ? new AutoCaptionSetting(
            p.AutoCaptionLabel.Trim().Length > 0 ? p.AutoCaptionLabel.Trim() : CaptionDialog.TableLabel,
            p.AutoCaptionAbove,
            new CaptionNumbering(new[] { NumberFormat.Decimal, NumberFormat.UpperLetter, NumberFormat.LowerLetter,
                    NumberFormat.UpperRoman, NumberFormat.LowerRoman }[Math.Clamp(p.AutoCaptionFormat, 0, 4)],
                p.AutoCaptionChapter, Math.Clamp(p.AutoCaptionLevel, 1, 9),
                new[] { "‑", ".", ":", "—", "–" }[Math.Clamp(p.AutoCaptionSeparator, 0, 4)]))
        : null;

    public AutoCaptionDialog(Preferences prefs, List<string> labels)
    {
        Ui.NameOnShow(this);
        Title = L.T("AutoCaption");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };

        var table = Ui.Check(L.T("A table"), prefs.AutoCaptionTables);
        var list = labels.ToList();
        // This uses the same fallback as Apply, so the dialog opens on the label the editor
        // actually uses.
        var current = prefs.AutoCaptionLabel.Trim().Length > 0 ? prefs.AutoCaptionLabel.Trim() : CaptionDialog.TableLabel;
        // Adding the current label when it is absent guarantees that the case-insensitive First
        // below finds a match instead of throwing.
        if (!list.Contains(current, StringComparer.OrdinalIgnoreCase)) list.Add(current);
        var label = new ComboBox { ItemsSource = list, SelectedItem = list.First(l => string.Equals(l, current, StringComparison.OrdinalIgnoreCase)), Width = 200 };
        Avalonia.Automation.AutomationProperties.SetName(label, L.T("Use label:").TrimEnd(':'));
        var position = new ComboBox { ItemsSource = new[] { L.T("Above item"), L.T("Below item") }, SelectedIndex = prefs.AutoCaptionAbove ? 0 : 1, Width = 220 };
        Avalonia.Automation.AutomationProperties.SetName(position, L.T("Position:").TrimEnd(':'));
        var format = new ComboBox { ItemsSource = new[] { "1, 2, 3, …", "A, B, C, …", "a, b, c, …", "I, II, III, …", "i, ii, iii, …" },
            SelectedIndex = Math.Clamp(prefs.AutoCaptionFormat, 0, 4), Width = 160 };
        Avalonia.Automation.AutomationProperties.SetName(format, L.T("Format:").TrimEnd(':'));
        var chapter = Ui.Check(L.T("Include chapter number"), prefs.AutoCaptionChapter);
        var level = new ComboBox { ItemsSource = Enumerable.Range(1, 9).Select(n => L.T("Heading {0}", n)).ToList(),
            SelectedIndex = Math.Clamp(prefs.AutoCaptionLevel, 1, 9) - 1, Width = 140 };
        Avalonia.Automation.AutomationProperties.SetName(level, L.T("Chapter starts with style:").TrimEnd(':'));
        var sep = new ComboBox { ItemsSource = new[] { L.T("- (hyphen)"), L.T(". (period)"), L.T(": (colon)"), L.T("— (em dash)"), L.T("– (en dash)") },
            SelectedIndex = Math.Clamp(prefs.AutoCaptionSeparator, 0, 4), Width = 160 };
        Avalonia.Automation.AutomationProperties.SetName(sep, L.T("Use separator:").TrimEnd(':'));

        void Enable()
        {
            // Every other control depends on table captioning being on, and the chapter level and
            // separator also need the chapter check box.
            label.IsEnabled = position.IsEnabled = format.IsEnabled = chapter.IsEnabled = table.IsChecked == true;
            level.IsEnabled = sep.IsEnabled = chapter.IsChecked == true && table.IsChecked == true;
        }
        Array.ForEach(new[] { table, chapter }, c => c.IsCheckedChanged += (_, _) => Enable());
        Enable();

        var newLabel = async () =>
        {
            // A null result from the input dialog is treated as empty and ignored.
            var name = (await InputDialog.Show(this, L.T("New Label"), L.T("Label:"), "", 300)
                ?? "").Trim();
            if (name.Length == 0) return;
            if (!list.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(name);
                // Setting ItemsSource to null first makes the combo box reread the list, because
                // List<string> raises no change notification.
                label.ItemsSource = null;
                label.ItemsSource = list;
            }
            // Selecting through First keeps the existing entry's casing when the typed name
            // differs only in case.
            label.SelectedItem = list.First(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase));
        };
        var ok = () =>
        {
            prefs.AutoCaptionTables = table.IsChecked == true;
            var lab = (label.SelectedItem as string ?? "").Trim();
            // Storing the default label as an empty string lets Apply keep following
            // CaptionDialog.TableLabel.
            prefs.AutoCaptionLabel = string.Equals(lab, CaptionDialog.TableLabel, StringComparison.OrdinalIgnoreCase) ? "" : lab;
            prefs.AutoCaptionAbove = position.SelectedIndex != 1;
            // Max turns a SelectedIndex of -1, when nothing is selected, into index 0.
            prefs.AutoCaptionFormat = Math.Max(0, format.SelectedIndex);
            prefs.AutoCaptionChapter = chapter.IsChecked == true;
            // Index 0 maps to Heading 1, so the level is stored as 1 to 9.
            prefs.AutoCaptionLevel = Math.Max(0, level.SelectedIndex) + 1;
            prefs.AutoCaptionSeparator = Math.Max(0, sep.SelectedIndex);
            prefs.Save();
            // Saving and then calling Apply puts the new setting into the editor straight away.
            Apply(prefs);
            Close(true);
        };

        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock { Text = L.T("Add caption when inserting:"), FontWeight = Avalonia.Media.FontWeight.SemiBold });
        panel.Children.Add(table);
        panel.Children.Add(Ui.Labeled(L.T("Use label:"), label));
        panel.Children.Add(Ui.Labeled(L.T("Position:"), position));
        panel.Children.Add(new TextBlock { Text = L.T("Numbering"), FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        panel.Children.Add(Ui.Labeled(L.T("Format:"), format));
        panel.Children.Add(chapter);
        panel.Children.Add(Ui.Labeled(L.T("Chapter starts with style:"), level));
        panel.Children.Add(Ui.Labeled(L.T("Use separator:"), sep));
        panel.Children.Add(new TextBlock { Text = L.T("A picture is captioned with Insert ▸ Caption…, as in Word, which captions none by itself."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.75, MaxWidth = 400 });
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("New Label…"), () => _ = newLabel()),
            Ui.Button(L.T("OK"), ok, true), Ui.Button(L.T("Cancel"), () => Close(false))));
        Content = Ui.Scrolling(panel);
    }
}
