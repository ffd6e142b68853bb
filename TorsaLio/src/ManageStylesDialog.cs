/*
 * Lists the document's styles so the user can preview, apply, create, modify, delete, and show or
 * hide them. Fill rebuilds the list from the style sheet and reselects a style by id. Selected
 * then updates the description, the visibility box and the Delete button for that style. Changes
 * go through the Editor or through StyleDialog, and each finished change calls Fill again, so the
 * list never keeps showing stale styles. The _filling flag marks code-driven updates of the list
 * and the check box, so the check box handler writes a change only when the user clicks it.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>Manage Styles: preview, apply, modify, create, delete and hide the document's named styles, over the one model
/// (<see cref="StyleDialog"/> edits; <see cref="Editor"/> applies and removes).</summary>
public sealed class ManageStylesDialog : Window
{
    readonly Editor _ed;
    readonly ListBox _list;
    /// <summary>
    /// Shows the opposite of the selected style's Hidden flag; ticking or clearing it changes the
    /// style itself.
    /// </summary>
    readonly CheckBox _shown = new() { Content = L.T("Show in the style list") };
    readonly TextBlock _about = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520, MinHeight = 58,
                                        Foreground = Avalonia.Media.Brushes.DimGray };
    readonly TextBlock _problem = Ui.Problem();
    readonly Button _delete;
    /// <summary>
    /// True while Fill or Selected set controls in code; the check box handler ignores changes made
    /// while it is set.
    /// </summary>
    bool _filling;
    List<Style> _styles = new();

    /// <param name="ed">The editor to act on.</param>
    public ManageStylesDialog(Editor ed)
    {
        TorsaLio.UI.Ui.NameOnShow(this);
        _ed = ed;
        Title = L.T("Manage Styles"); Width = 560; SizeToContent = SizeToContent.Height;
        CanResize = false; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        _list = new ListBox { Height = 260, Width = 520 };
        Avalonia.Automation.AutomationProperties.SetName(_list, L.T("Styles"));
        // Each entry is drawn as a preview line of the style, its size capped at 16 px.
        _list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Style>((s, _) => StylePreview.Line(s, _ed.Document.Styles, 16));
        _problem.MinHeight = 19;
        _list.SelectionChanged += (_, _) => Selected();
        _shown.IsCheckedChanged += (_, _) =>
        {   // show or hide the selected style in the style list
            // A change the code makes, or one with no style selected, must not become a
            // modification.
            if (_filling || _list.SelectedItem is not Style s) return;
            // Edits a clone and passes it to ModifyStyle, so the change goes through the editor
            // rather than altering the listed object in place.
            var m = s.Clone(); m.Hidden = !_shown.IsChecked.GetValueOrDefault();
            _ed.ModifyStyle(m);
            // Rebuilds the list, because the style now belongs in another group (shown or hidden),
            // and keeps it selected by id.
            Fill(s.Id);
        };
        // The returned task is discarded; the async method reports its own problems in _problem.
        _delete = Ui.Button(L.T("Delete"), () => _ = DeleteAsync());
        var col = Ui.Column(8);
        col.Children.Add(_list);
        col.Children.Add(_about);
        col.Children.Add(_shown);
        col.Children.Add(_problem);
        col.Children.Add(Ui.Buttons(Ui.Button(L.T("Apply"), Apply), Ui.Button(L.T("New Style…"), () => _ = NewAsync()),
                               Ui.Button(L.T("Modify…"), () => _ = ModifyAsync()), _delete));
        col.Children.Add(Ui.Buttons(Ui.Button(L.T("Close"), Close, isDefault: true)));
        Content = Ui.Scrolling(col);
        // The dialog opens with the style at the cursor selected.
        Fill(ed.CurrentStyleId);
    }

    /// <summary>Fill the list with the given style selected (or the first one).</summary>
    void Fill(string select)
    {
        _filling = true;
        try
        {
            var sheet = _ed.Document.Styles;
            // The paragraph choices first, then the hidden paragraph styles, then the character styles, each by name.
            _styles = sheet.ParagraphChoices()
                           .Concat(sheet.Styles.Where(s => s.Kind == StyleKind.Paragraph && s.Hidden).OrderBy(s => s.Name))
                           .Concat(sheet.Styles.Where(s => s.Kind == StyleKind.Character).OrderBy(s => s.Name)).ToList();
            // Hands the list its own copy of the ordered styles.
            _list.ItemsSource = _styles.ToList();
            // Ids match ignoring case; if none matches, the first style is selected, and with no
            // styles at all the selection is null and Selected clears the description.
            _list.SelectedItem = _styles.FirstOrDefault(s => string.Equals(s.Id, select, StringComparison.OrdinalIgnoreCase)) ?? _styles.FirstOrDefault();
        }
        finally
        {
            _filling = false;
        }
        // Runs once more after _filling is cleared, so the panel matches the final selection.
        Selected();
    }

    /// <summary>Describe the style and switch Delete to what the selection allows.</summary>
    void Selected()
    {
        _problem.Text = "";
        if (_list.SelectedItem is not Style s) { _about.Text = ""; return; }
        // Saves the caller's flag and restores it, so a call made during Fill does not clear
        // Fill's guard early.
        bool wasFilling = _filling; (_filling) = true;
        try { _shown.IsChecked = !s.Hidden; }
        finally { (_filling) = wasFilling; }
        _about.Text = StyleDialog.Describe(s, _ed.Document.Styles);
        // Built-in styles cannot be deleted; DeleteAsync checks this again before asking.
        _delete.IsEnabled = !StyleSheet.IsBuiltIn(s);
    }

    /// <summary>Apply the selected style to the selection and close.</summary>
    void Apply()
    {
        if (_list.SelectedItem is not Style s) return;
        // A character style needs selected words; if nothing is selected, the dialog stays open
        // and shows why.
        if (s.Kind == StyleKind.Character) { if (!_ed.ApplyCharacterStyle(s.Id)) { _problem.Text = L.T("Select the words to give the character style to."); return; } }
        else _ed.SetStyle(s.Id);
        Close();
    }

    async Task NewAsync()
    {
        // A new style is a character style only when a character style is selected; otherwise it
        // is a paragraph style.
        bool character = _list.SelectedItem is Style s && s.Kind == StyleKind.Character;
        var d = new StyleDialog(_ed, null, character ? StyleKind.Character : StyleKind.Paragraph);
        await d.ShowDialog(this);
        // The list is rebuilt only when the style dialog reports it finished.
        if (d.Done) Fill(_ed.CurrentStyleId);
    }

    async Task ModifyAsync()
    {
        object sel = _list.SelectedItem;
        if (sel is not Style s) return;
        var d = new StyleDialog(_ed, s, StyleKind.Paragraph);
        await d.ShowDialog(this);
        if (d.Done) Fill(s.Id);
    }

    /// <summary>Delete the selected style after asking.</summary>
    async Task DeleteAsync()
    {
        object sel = _list.SelectedItem;
        if (sel is not Style s) return;
        if (StyleSheet.IsBuiltIn(s)) { _problem.Text = L.T("A built-in style cannot be deleted."); return; }
        string msg = s.Kind == StyleKind.Character
            ? L.T("Delete the character style {0}? Its words lose its formatting and keep their own; styles based on it keep their look.", StyleNames.Display(s.Name))
            : L.T("Delete the style {0}? Its paragraphs become Normal and keep their own formatting; styles based on it keep their look.", StyleNames.Display(s.Name));
        // Any answer other than 0 leaves the style in place.
        if (await ChoiceDialog.Show(this, L.T("Delete"), msg, L.T("Delete"), L.T("Cancel")) != 0) return;
        if (!_ed.DeleteStyle(s.Id)) { _problem.Text = L.T("The style could not be deleted."); return; }
        // After a deletion, Normal is selected; Fill falls back to the first style if Normal is
        // absent.
        Fill("Normal");
    }
}
