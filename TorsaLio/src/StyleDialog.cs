/*
 * Edits a working copy of a style and commits it to the editor only when OK succeeds; Cancel or
 * closing simply drops the copy. The constructor builds that copy, either a clone of the style
 * being modified or a new style seeded from the current selection, then calls FillChoices and
 * Refresh. FillChoices loads the two combo boxes from the document's style sheet. Refresh redraws
 * the sample and summary from a cloned sheet that holds the working style. Font… and Paragraph…
 * run the ordinary formatting dialogs on a one-paragraph scratch document and merge what changed
 * back into the copy, while the _filling flag keeps the selection handlers quiet during list
 * rebuilds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Text;
using L = TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>
/// The dialog that creates a new style or modifies an existing one: name, type,
/// based on, the style for the following paragraph, and Font…/Paragraph… for the
/// look of it.
/// </summary>
public sealed class StyleDialog : Window
{
    readonly Editor _ed;
    /// <summary>
    /// All edits land on this copy, so the document's own style stays untouched until Ok passes it
    /// to ModifyStyle or CreateStyle.
    /// </summary>
    readonly Style _work;
    readonly bool _isNew;
    readonly TextBox _name;
    readonly ComboBox _basedOn, _next;
    readonly ComboBox? _kind;
    readonly Control _nextRow;
    readonly Button _paraButton;
    /// <summary>
    /// Parallel to the items of _basedOn: entry i holds the id behind display row i, and row 0 is
    /// always the empty id, meaning no base.
    /// </summary>
    List<(string Id, string Display)> _baseChoices = new();
    /// <summary>
    /// Parallel to the items of _next, indexed the same way as the combo box rows.
    /// </summary>
    List<(string Id, string Display)> _nextChoices = new();
    readonly TextBlock _summary, _preview, _problem;
    /// <summary>
    /// Set while FillChoices replaces ItemsSource and SelectedIndex, so the SelectionChanged
    /// handlers do not write those programmatic changes back into _work.
    /// </summary>
    bool _filling;

    /// <summary>True once a style was saved.</summary>
    public bool Done { get; private set; }

    public StyleDialog(Editor ed, Style? editing, StyleKind newKind = StyleKind.Paragraph)
    {
        Ui.NameOnShow(this);
        _ed = ed;
        _isNew = editing == null;
        // A new style gets the first free "StyleN" name and takes its look from whatever is
        // currently selected in the editor.
        _work = editing?.Clone() ?? ed.StyleFromSelection(FreshName(ed), newKind);
        Title = _isNew ? L.T("New Style") : L.T("Modify Style");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Enter confirms from any focused control; marking it handled stops the key from also
        // reaching the focused control.
        KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Ok(); } };

        // Only an existing built-in style gets a locked name; Ok then skips both the rename and
        // the duplicate-name check.
        bool builtIn = editing != null && StyleSheet.IsBuiltIn(_work);
        _name = Ui.Box(StyleNames.Display(_work.Name), 260);
        _name.IsReadOnly = builtIn;
        _basedOn = new ComboBox { Width = 260 };
        _next = new ComboBox { Width = 260 };
        _basedOn.SelectionChanged += (_, _) => { if (_filling) return; _work.BasedOn = BaseId(); Refresh(); };
        // SelectedIndex can be -1 while the list is being replaced, so the index is checked before
        // it is used in _nextChoices.
        _next.SelectionChanged += (_, _) => { if (!_filling && _next.SelectedIndex >= 0) _work.NextStyle = _nextChoices[_next.SelectedIndex].Id; };

        _preview = new TextBlock
        {
            Text = L.T("The quick brown fox jumps over the lazy dog. A paragraph in this style looks like this."),
            TextWrapping = TextWrapping.Wrap,
        };
        var previewBorder = new Border
        {
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Background = Brushes.White, Padding = new Thickness(10), MinHeight = 70,
            Child = _preview,
        };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 490,
            Foreground = Brushes.DimGray };
        _problem = Ui.Problem();

        var font = Ui.Button(L.T("Font…"), () => EditLookAsync(font: true));
        _paraButton = Ui.Button(L.T("Paragraph…"), () => EditLookAsync(font: false));

        var body = Ui.Column(8);
        body.Children.Add(Ui.Labeled(L.T("Name:"), _name));
        if (builtIn)
            body.Children.Add(new TextBlock { Text = L.T("A built-in style keeps its name."),
                Foreground = Brushes.DimGray });
        if (_isNew)
        {
            _kind = new ComboBox
            {
                Width = 260,
                ItemsSource = new[] { L.T("Paragraph"), L.T("Character") },
                SelectedIndex = _work.Kind == StyleKind.Character ? 1 : 0,
            };
            _kind.SelectionChanged += (_, _) =>
            {
                // Row 1 is Character and row 0 is Paragraph, matching the ItemsSource order above.
                var k = _kind.SelectedIndex == 1 ? StyleKind.Character : StyleKind.Paragraph;
                if (k == _work.Kind) return;
                // The look is taken afresh from the current selection.
                var seed = ed.StyleFromSelection(_work.Name, k);
                _work.Kind = k;
                _work.BasedOn = seed.BasedOn;
                _work.NextStyle = seed.NextStyle;
                _work.Run = seed.Run;
                _work.Paragraph = seed.Paragraph;
                // The lists must be rebuilt because base candidates and the visibility of the
                // next-style row both depend on the kind.
                FillChoices();
                Refresh();
            };
            body.Children.Add(Ui.Labeled(L.T("Style type:"), _kind));
        }
        body.Children.Add(Ui.Labeled(L.T("Style based on:"), _basedOn));
        _nextRow = Ui.Labeled(L.T("Style for following paragraph:"), _next);
        body.Children.Add(_nextRow);

        body.Children.Add(previewBorder);
        body.Children.Add(_summary);
        var format = Ui.Row(8);
        format.Children.Add(Ui.Label(L.T("Format:")));
        format.Children.Add(font);
        format.Children.Add(_paraButton);
        body.Children.Add(format);
        body.Children.Add(_problem);
        body.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), Ok, isDefault: true),
            Ui.Button(L.T("Cancel"), Close)));
        Content = Ui.Scrolling(body);

        FillChoices();
        Refresh();
    }

    bool IsCharacter => _work.Kind == StyleKind.Character;

    void FillChoices()
    {
        _filling = true;
        try
        {
            var sheet = _ed.Document.Styles;
            var pool = IsCharacter ? sheet.CharacterChoices() : sheet.ParagraphChoices();
            // The label of the empty-id entry depends on the kind, since a character style with no
            // base falls back to the paragraph's font.
            _baseChoices = new() { ("", IsCharacter ? L.T("Default Paragraph Font") : L.T("(no style)")) };
            // The style itself is left out, along with any candidate that Editor.CreatesCycle
            // rejects for this style's id, so the base chain cannot loop back.
            _baseChoices.AddRange(pool
                .Where(s => !string.Equals(s.Id, _work.Id, StringComparison.OrdinalIgnoreCase)
                         && !Editor.CreatesCycle(sheet, _work.Id, s.Id))
                .Select(s => (s.Id, StyleNames.Display(s.Name))));
            _basedOn.ItemsSource = _baseChoices.Select(c => c.Display).ToList();
            // If the current base is not in the list, FindIndex returns -1 and Math.Max picks row
            // 0; Ok then stores null as the base through BaseId.
            _basedOn.SelectedIndex = Math.Max(0, _baseChoices.FindIndex(c =>
                string.Equals(c.Id, _work.BasedOn ?? "", StringComparison.OrdinalIgnoreCase)));

            // The style a finished paragraph takes; a new style may name itself.
            _nextChoices = sheet.ParagraphChoices()
                .Select(s => (s.Id, StyleNames.Display(s.Name)))
                .ToList();
            // Only a new style can name itself here, because its id is not in the sheet yet and so
            // is absent from ParagraphChoices.
            if (_isNew) _nextChoices.Insert(0, (_work.Id, L.T("(this new style)")));
            _next.ItemsSource = _nextChoices.Select(c => c.Display).ToList();
            // A null NextStyle is matched against the style's own id, so it shows as following
            // itself; with no match the first row is used.
            _next.SelectedIndex = Math.Max(0, _nextChoices.FindIndex(c =>
                string.Equals(c.Id, _work.NextStyle ?? _work.Id, StringComparison.OrdinalIgnoreCase)));
            // Character styles have no following-paragraph style and no paragraph format, so both
            // controls are hidden.
            _nextRow.IsVisible = !IsCharacter;
            _paraButton.IsVisible = !IsCharacter;
        }
        finally { _filling = false; }
    }

    static string FreshName(Editor ed)
    {
        // Counts up from 1 until a name is free; for example, if Style1 and Style2 are taken,
        // Style3 is returned.
        for (int i = 1; ; i++)
        {
            string name = L.T("Style{0}", i);
            if (!ed.StyleNameTaken(name)) return name;
        }
    }

    string? BaseId()
        => _basedOn.SelectedIndex <= 0 ? null : _baseChoices[_basedOn.SelectedIndex].Id;

    /// <summary>The document's styles with this style in them, so its look resolves
    /// through them.</summary>
    StyleSheet SheetWithWork()
    {
        // The document's sheet is cloned and a copy of _work is added, so resolving the look
        // touches neither the document nor the working style.
        var sheet = _ed.Document.Styles.Clone();
        sheet.Add(_work.Clone());
        return sheet;
    }

    /// <summary>Font… or Paragraph…: the real dialog, run over a sample paragraph
    /// in this style, with only what changed kept for the style.</summary>
    async Task EditLookAsync(bool font)
    {
        var scratch = Document.CreateEmpty();
        var sheet = SheetWithWork();
        scratch.Styles = sheet;
        var p = scratch.Paragraphs[0];
        // The scratch paragraph starts with an empty format and no runs, so anything the dialog
        // sets can be told apart from what was already there.
        p.Format = new ParagraphFormat();
        p.Runs.Clear();
        if (IsCharacter)
        {
            // A character style is not a paragraph style, so the paragraph stays Normal and the
            // run gets the style's resolved character look directly.
            p.StyleId = "Normal";
            var look = sheet.CharLook(_work.Id);
            p.Runs.Add(new Run { Text = L.T("Sample text"), Format = look });
        }
        else
        {
            p.StyleId = _work.Id;
            p.Runs.Add(new Run { Text = L.T("Sample text") });
        }
        // Only what differs from the sample's format before the dialog becomes the change to the style.
        var before = p.Runs[0].Format.Clone();
        var ed = new Editor(scratch);
        // The whole sample paragraph is selected, so the dialog reads and applies formatting
        // across all of it.
        ed.SetSelection(new DocPosition(0, 0), new DocPosition(0, p.Length));
        Window dialog = font ? new FontDialog(ed) : new ParagraphDialog(ed);
        await dialog.ShowDialog(this);
        var edited = scratch.Paragraphs[0];
        if (font)
        {
            // If the dialog left no runs, there is nothing to compare and the run format stays as
            // it was.
            if (edited.Runs.Count > 0)
            {
                var diff = edited.Runs[0].Format.WithoutValuesOf(before);
                // CharStyle and Language are cleared so that the style never stores a
                // character-style reference or a language taken from the sample run.
                diff.CharStyle = null;
                diff.Language = null;
                _work.Run = _work.Run.MergedWith(diff);
            }
        }
        else _work.Paragraph = _work.Paragraph.MergedWith(edited.Format);
        Refresh();
    }

    void Refresh()
    {
        var sheet = SheetWithWork();
        var rf = IsCharacter
            ? sheet.ResolveRun("Normal").MergedWith(sheet.CharLook(_work.Id))
            : sheet.ResolveRun(_work.Id);
        var pf = sheet.ResolveParagraph(IsCharacter ? "Normal" : _work.Id);
        _preview.FontFamily = FontFamilies.Resolve(rf.FontFamily);
        // Points are converted to pixels at 96/72 and clamped to 8–36: the default 11 pt becomes
        // about 14.7 px, and 40 pt gives 53.3 px, which is shown as 36.
        _preview.FontSize = Math.Clamp((rf.FontSize ?? 11) * 96 / 72, 8, 36);
        _preview.FontWeight = rf.Bold == true ? FontWeight.Bold : FontWeight.Normal;
        _preview.FontStyle = rf.Italic == true ? FontStyle.Italic : FontStyle.Normal;
        _preview.TextDecorations = rf.Underline == true ? TextDecorations.Underline : null;
        // With no colour set, the sample is drawn in black.
        var c = rf.Color ?? Rgb.Black;
        _preview.Foreground = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
        _preview.TextAlignment = pf.Alignment switch
        {
            Alignment.Center => TextAlignment.Center,
            Alignment.Right => TextAlignment.Right,
            Alignment.Justify => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };
        _summary.Text = Describe(_work, sheet);
    }

    /// <summary>What a style adds over its base: its basis, then its own bold, italic,
    /// font, size and so on — the line of description shown below the sample.</summary>
    internal static string Describe(Style s, StyleSheet sheet)
    {
        var parts = new List<string>();
        var r = s.Run;
        var p = s.Paragraph;
        if (r.FontFamily != null) parts.Add(L.T("Font: {0}", r.FontFamily));
        if (r.FontSize is { } size) parts.Add(L.T("{0} pt", Ui.Pt(size)));
        if (r.Bold is { } bold) parts.Add(bold ? L.T("Bold") : L.T("Not Bold"));
        if (r.Italic is { } italic) parts.Add(italic ? L.T("Italic") : L.T("Not Italic"));
        if (r.Underline is { } underline) parts.Add(underline ? L.T("Underline") : L.T("No underline"));
        // The colour is written as six hex digits, RRGGBB.
        if (r.Color is { } colour) parts.Add(L.T("Font colour: {0}", $"{colour.R:X2}{colour.G:X2}{colour.B:X2}"));

        if (p.Alignment is { } alignment)
            parts.Add(alignment switch
            {
                Alignment.Center => L.T("Centred"),
                Alignment.Right => L.T("Right"),
                Alignment.Justify => L.T("Justified"),
                _ => L.T("Left"),
            });
        if (p.LeftIndent is { } left) parts.Add(L.T("Left indent: {0} pt", Ui.Pt(left)));
        if (p.RightIndent is { } right) parts.Add(L.T("Right indent: {0} pt", Ui.Pt(right)));
        // A negative first-line indent is shown as a hanging indent with its sign flipped, so -18
        // reads "Hanging: 18 pt".
        if (p.FirstLineIndent is { } first)
            parts.Add(first < 0 ? L.T("Hanging: {0} pt", Ui.Pt(-first))
                                : L.T("First line: {0} pt", Ui.Pt(first)));
        if (p.SpaceBefore is { } before) parts.Add(L.T("Space before: {0} pt", Ui.Pt(before)));
        if (p.SpaceAfter is { } after) parts.Add(L.T("Space after: {0} pt", Ui.Pt(after)));
        if (p.LineSpacing is { } spacing)
            parts.Add(p.LineSpacingRule is null or LineSpacingRule.Multiple
                ? L.T("Line spacing: {0} lines", Ui.Pt(spacing))
                : L.T("Line spacing: {0} pt", Ui.Pt(spacing)));
        if (p.KeepWithNext == true) parts.Add(L.T("Keep with next"));
        if (p.PageBreakBefore == true) parts.Add(L.T("Page break before"));

        // If BasedOn names no style in the sheet, or is null, the text falls back to the same
        // labels that FillChoices uses for row 0.
        var basedOn = sheet.Get(s.BasedOn) is { } b ? StyleNames.Display(b.Name)
            : s.Kind == StyleKind.Character ? L.T("Default Paragraph Font") : L.T("(no style)");
        string own = parts.Count > 0 ? string.Join(", ", parts) : L.T("nothing of its own");
        var text = L.T("Based on {0}; its own formatting: {1}.", basedOn, own);
        return s.Kind == StyleKind.Character ? L.T("Character style.") + " " + text : text;
    }

    void Ok()
    {
        string name = _name.Text?.Trim() ?? "";
        if (name.Length == 0) { _problem.Text = L.T("Give the style a name."); return; }
        // Duplicates are checked only when the name differs from the one first shown; exceptId
        // lets the style keep its own current name.
        if (!_name.IsReadOnly && !string.Equals(name, StyleNames.Display(_work.Name), StringComparison.Ordinal)
            && _ed.StyleNameTaken(name, exceptId: _work.Id))
        { _problem.Text = L.T("{0} is already the name of a style in this document.", name); return; }
        if (!_name.IsReadOnly) _work.Name = name;
        _work.BasedOn = BaseId();
        // Character styles store no following style, even if one was picked before the kind was
        // switched.
        if (IsCharacter) _work.NextStyle = null;
        // A new style is also applied to the selection when it is created.
        Done = _isNew ? _ed.CreateStyle(_work, apply: true) : _ed.ModifyStyle(_work);
        // On failure the dialog stays open with a message, and Done stays false.
        if (!Done) { _problem.Text = L.T("The style could not be saved."); return; }
        Close();
    }
}
