/*
 * Asks which caption label to list and inserts a table of figures through the editor. The label
 * choices start with the figure, table and equation labels and add any label the document already
 * uses, skipping case-insensitive duplicates. On OK the editor's InsertTableOfFigures does the
 * work. When it returns false the dialog stays open and shows why; otherwise it closes with true.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TorsaLio.Editing;
using TorsaLio.L10n;
using System.Collections.Generic;
using System.Linq;

namespace TorsaLio.UI;

/// <summary>Insert ▸ Table of Figures…: which caption label to build the list from.</summary>
public sealed class TableOfFiguresDialog : Window
{
    public TableOfFiguresDialog(Editor ed)
    {
        Ui.NameOnShow(this);
        Title = L.T("Table of Figures");
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The usual labels plus any used in the document.
        var labels = new List<string> { CaptionDialog.Figure, CaptionDialog.TableLabel, CaptionDialog.Equation };
        // The comparison ignores case, so a document label that differs only in case from a
        // default is not listed twice.
        foreach (var l in ed.CaptionLabelsInUse()) if (!labels.Contains(l, System.StringComparer.OrdinalIgnoreCase)) labels.Add(l);
        var label = new ComboBox { ItemsSource = labels, SelectedIndex = 0, Width = 200 };
        Avalonia.Automation.AutomationProperties.SetName(label, L.T("Caption label:").TrimEnd(':'));
        var include = Ui.Check(L.T("Include label and number"), true);
        var problem = Ui.Problem();
        var ok = () =>
        {
            // A missing selection passes an empty label rather than null.
            if (!ed.InsertTableOfFigures(label.SelectedItem as string ?? "", include.IsChecked == true))
            {
                // Only a false return reaches this message, and the dialog stays open so the user
                // can move the cursor and retry or cancel.
                problem.Text = L.T("Put the cursor in the text first: a table of figures does not go in a table, a header, a footer or a note.");
                return;
            }
            Close(true);
        };
        var panel = Ui.Column(8);
        panel.Children.Add(Ui.Labeled(L.T("Caption label:"), label));
        panel.Children.Add(include);
        panel.Children.Add(new TextBlock { Text = L.T("The list is made from the captions and kept up to date with their pages; Insert ▸ Caption… makes captions."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.75, MaxWidth = 360 });
        panel.Children.Add(problem);
        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), ok, true), Ui.Button(L.T("Cancel"), () => Close(false))));
        Content = Ui.Scrolling(panel);
    }
}
