/*
 * Shows a modal dialog where the user picks a field kind, sets that kind's own controls, and gets
 * a Word-style field instruction built from them, with a preview of what it reads. Any change to a
 * control calls refresh, which builds the instruction and hands it to showResult. When an existing
 * field is edited, its instruction is parsed back into the controls, or kept as plain text under
 * "Other field" when the controls could not rebuild it exactly. A shared building flag keeps the
 * dialog's own writes to controls from starting refreshes of their own. Insert or Change hands the
 * trimmed instruction to the editor, and the view is laid out again only when the editor accepts
 * it.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Loc = TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>Insert or change a field. Every field is written as the instruction
/// Word writes for it.</summary>
public static class FieldDialog
{
    /// <param name="existing">The instruction of the field being changed, or
    /// null when a new one is being inserted.</param>
    /// <param name="view">The document view, laid out again once the field is
    /// in place.</param>
    public static async Task Show(Window owner, DocumentView view, Action<string> status,
        string? existing = null)
    {
        var ed = view.Editor;
        var doc = ed.Document;
        // The kinds are built on each call, so their labels follow the current language. The last
        // entry, with an empty name, is "Other field", and both Selected and the fallback to
        // kinds.Length - 1 depend on it staying last.
        var kinds = Kinds();

        var panel = Ui.Column();
        panel.Children.Add(new TextBlock {
            Text = existing == null
                ? Loc.L.T("Choose a field. Its text is worked out from the document itself and kept current as the pages change.")
                : Loc.L.T("The field's instruction, as Word writes it. Change it and the result is worked out again."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520
        });

        var list = new ListBox { Height = 190, Width = 200 };
        AutomationProperties.SetName(list, Loc.L.T("Field"));
        // The labels are listed in the same order as kinds, so the list's SelectedIndex indexes
        // kinds directly.
        list.ItemsSource = kinds.Select(k => k.Label).ToList();
        var help = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 300 };

        var picture = Ui.Box("", 220);
        AutomationProperties.SetName(picture, Loc.L.T("Date or time picture"));
        var pictureRow = Ui.Labeled(Loc.L.T("Picture:"), picture);

        var withPath = Ui.Check(Loc.L.T("With the folders (the full path)"), false);

        // The custom properties join the built-ins, and a property already on
        // the document but out of the list (some other program wrote it) is
        // added rather than lost.
        var propName = new ComboBox { Width = 220, IsEditable = false };
        var propNames = new List<string> {
            "Title", "Author", "Subject", "Keywords", "Comments",
            "Category", "Company", "Manager"
        };
        // Custom keys are checked against the built-ins ignoring case, so a custom key "company"
        // is left out because "Company" is already listed.
        propNames.AddRange(doc.Info.Custom.Keys.Where(k =>
            !propNames.Contains(k, StringComparer.OrdinalIgnoreCase)));
        propName.ItemsSource = propNames;
        // A new DOCPROPERTY starts on the first built-in, Title.
        propName.SelectedIndex = 0;
        var propRow = Ui.Labeled(Loc.L.T("Property:"), propName);

        // STYLEREF names a paragraph style and reads the text of the nearest
        // paragraph in it.
        var styleName = new ComboBox { Width = 220, IsEditable = false };
        AutomationProperties.SetName(styleName, Loc.L.T("Paragraph style"));
        // Only paragraph styles are offered, under their display names, with duplicates that
        // differ only in case removed.
        var styleNames = doc.Styles.Styles
            .Where(s => s.Kind == TorsaLio.Model.StyleKind.Paragraph)
            .Select(s => TorsaLio.Model.StyleNames.Display(s.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        styleName.ItemsSource = styleNames;
        // Preselects the style whose display name matches Heading1, or "Heading 1" when the
        // document has no such style. When nothing matches, FindIndex gives -1 and Math.Max turns
        // it into 0, the first style.
        styleName.SelectedIndex = Math.Max(0, styleNames.FindIndex(n =>
            string.Equals(n, TorsaLio.Model.StyleNames.Display(
                doc.Styles.Get("Heading1")?.Name ?? "Heading 1"),
                StringComparison.OrdinalIgnoreCase)));
        var styleRow = Ui.Labeled(Loc.L.T("Style:"), styleName);

        // The editable box is shown only for "Other field". For listed kinds the read-only text
        // shows the instruction instead, but the box still holds it, because the Insert button
        // reads only the box.
        var instruction = Ui.Box("", 300);
        var instructionShown = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 300,
            VerticalAlignment = VerticalAlignment.Center };
        var instructionBoxRow = Ui.Labeled(Loc.L.T("Instruction:"), instruction);
        var instructionShownRow = Ui.Labeled(Loc.L.T("Instruction:"), instructionShown);
        AutomationProperties.SetName(instruction, Loc.L.T("Field instruction"));

        var preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 300, FontStyle = FontStyle.Italic };
        var problem = Ui.Problem();
        string lang = doc.Info.Language;

        // The kind chosen in the list; with nothing chosen, the last one.
        Kind Selected() => list.SelectedIndex < 0 ? kinds[^1] : kinds[list.SelectedIndex];

        // Rebuild the instruction from the kind's own controls, and describe
        // what it reads.
        bool building = false;
        // Applies to the current kind: shows that kind's controls, builds its instruction, copies
        // it into both instruction displays, and previews the result.
        void refresh()
        {
            // Set while the dialog itself writes controls, so a write made during an update cannot
            // start a second update partway through it.
            if (building) return;
            var kind = Selected();
            help.Text = kind.Help;
            pictureRow.IsVisible = kind.Name is "DATE" or "TIME";
            withPath.IsVisible = kind.Name == "FILENAME";
            propRow.IsVisible = kind.Name == "DOCPROPERTY";
            styleRow.IsVisible = kind.Name == "STYLEREF";
            instructionBoxRow.IsVisible = kind.Name.Length == 0;
            instructionShownRow.IsVisible = kind.Name.Length > 0;

            // Examples: TIME with picture HH:mm gives TIME \@ "HH:mm", and with an empty picture
            // just TIME. A DOCPROPERTY name with a space, such as Last Author, is quoted; Company
            // is not. For "Other field" the typed text is taken unchanged.
            string built = kind.Name switch {
                "DATE" or "TIME" =>
                    picture.Text is { Length: > 0 } p ? kind.Name + " \\@ \"" + p + "\"" : kind.Name,
                "FILENAME" => withPath.IsChecked == true ? "FILENAME \\p" : "FILENAME",
                "DOCPROPERTY" => propName.SelectedItem is string pn
                    ? (pn.Contains(' ') ? "DOCPROPERTY \"" + pn + "\"" : "DOCPROPERTY " + pn)
                    : "DOCPROPERTY",
                "STYLEREF" => styleName.SelectedItem is string sn
                    ? "STYLEREF \"" + sn + "\"" : "STYLEREF \"Heading 1\"",
                "" => instruction.Text ?? "",
                _ => kind.Name
            };
            // Only listed kinds write the box. For "Other field" it already holds the user's own
            // text, which must not be overwritten.
            if (kind.Name.Length > 0) { building = true; instruction.Text = built; building = false; }
            instructionShown.Text = built;

            showResult(built);
        }

        // The reading always follows the instruction as it stands, so a change
        // that kept its instruction by hand still shows what it reads.
        void showResult(string instr)
        {
            // The instruction is parsed again here, without using the selected kind, so text typed
            // under "Other field" that names a known field previews that field's real result.
            var f = TorsaLio.Layout.FieldInstruction.Parse(instr);
            // A date with no picture uses the document language's default, and a time uses h:mm
            // am/pm. FILENAME shows only the file name unless \p is present, and shows Untitled
            // for an unsaved document. An unknown DOCPROPERTY name reads as the literal error
            // text.
            string result = f.Name switch {
                "DATE" or "TIME" => TorsaLio.Layout.CrossReferences.FormatDate(
                    TorsaLio.Layout.CrossReferences.Clock(),
                    f.Value('@') ?? (f.Name == "TIME" ? "h:mm am/pm" : TorsaLio.Layout.CrossReferences.DefaultDatePicture(lang)), lang),
                "PAGE" => Loc.L.T("(the page's number)"),
                "NUMPAGES" => Loc.L.T("(the number of pages)"),
                "SECTIONPAGES" => Loc.L.T("(the section's pages)"),
                "FILENAME" => doc.FilePath is { Length: > 0 } path
                    ? (f.Has('p') ? path : Path.GetFileName(path)) : Loc.L.T("Untitled"),
                "AUTHOR" => doc.Info.Author,
                "TITLE" => doc.Info.Title,
                "SUBJECT" => doc.Info.Subject,
                "KEYWORDS" => doc.Info.Keywords,
                "COMMENTS" => doc.Info.Comments,
                "DOCPROPERTY" => TorsaLio.Layout.CrossReferences.DocumentProperty(
                    doc, f.Arguments.FirstOrDefault() ?? "") ?? "Error! Unknown document property name.",
                "PAGEREF" or "NOTEREF" or "REF" => Loc.L.T("(worked out from the bookmark when the document is laid out)"),
                "STYLEREF" => Loc.L.T("(the text of the nearest paragraph in that style)"),
                _ => Loc.L.T("(TorsaLio does not compute this field; the text stays as Word left it)")
            };
            preview.Text = Loc.L.T("Reads: {0}", result);
        }

        // Choosing DATE or TIME resets the picture to that kind's default before refreshing. The
        // flag keeps the picture's own TextChanged handler from refreshing first, so a single
        // refresh follows.
        list.SelectionChanged += (_, _) => {
            var kind = Selected();
            if (kind.Name is "DATE" or "TIME") {
                building = true;
                picture.Text = kind.Name == "TIME"
                    ? "h:mm am/pm" : TorsaLio.Layout.CrossReferences.DefaultDatePicture(lang);
                building = false;
            }
            refresh();
        };
        picture.TextChanged += (_, _) => refresh();
        withPath.IsCheckedChanged += (_, _) => refresh();
        propName.SelectionChanged += (_, _) => refresh();
        styleName.SelectionChanged += (_, _) => refresh();
        // Typing previews only under "Other field". For listed kinds refresh writes this box, and
        // it has already shown the preview.
        instruction.TextChanged += (_, _) => {
            if (Selected().Name.Length == 0 && !building) showResult(instruction.Text ?? "");
        };

        if (existing != null) {
            // A field the list offers is taken apart into its controls; any
            // other is shown as it stands under "Other field".
            var f = TorsaLio.Layout.FieldInstruction.Parse(existing);
            // The non-empty name test keeps an instruction that parses to an empty name from
            // matching "Other field" here.
            int kindIndex = Array.FindIndex(kinds, k => k.Name == f.Name && k.Name.Length > 0);
            // STYLEREF is offered over the document's paragraph styles, so a
            // reference to one of them is shown there. The instruction is only
            // taken apart into the list when it names exactly one of those
            // styles; otherwise the instruction is shown as it stands.
            int styleRefIndex = f.Name == "STYLEREF" && f.Arguments.Count == 1
                ? styleNames.FindIndex(n => string.Equals(n, f.Arguments[0],
                    StringComparison.OrdinalIgnoreCase))
                : -1;
            // STYLEREF is taken apart only when the whole trimmed instruction is exactly the
            // quoted form of one offered style, ignoring case. For example, STYLEREF "heading 1"
            // is taken apart, but an unquoted or differently spaced form stays as text. The next
            // test sends any listed field that has an extra switch or argument to "Other field".
            if (f.Name == "STYLEREF" && (styleRefIndex < 0
                || !string.Equals(existing.Trim(), "STYLEREF \"" + styleNames[styleRefIndex] + "\"",
                    StringComparison.OrdinalIgnoreCase)))
                kindIndex = -1;
            // A listed field that carries a switch or an argument its controls do not rebuild (a
            // format switch, say) goes to "Other field" as it stands, so nothing in it is dropped.
            if (kindIndex >= 0 && (f.Switches.Any(s => !(s.Key == '@' && f.Name is "DATE" or "TIME")
                    && !(char.ToLowerInvariant(s.Key) == 'p' && f.Name == "FILENAME"))
                || f.Arguments.Count > (f.Name is "DOCPROPERTY" or "STYLEREF" ? 1 : 0)))
                kindIndex = -1;
            // Populating the controls runs under the flag, and one refresh at the end shows the
            // final state.
            building = true;
            if (kindIndex >= 0) {
                // Choosing the kind first lets its selection handler write the default picture.
                // The picture taken from the instruction is written afterwards, so it replaces
                // that default.
                list.SelectedIndex = kindIndex;
                if (f.Name is "DATE" or "TIME")
                    picture.Text = f.Value('@') ?? (f.Name == "TIME" ? "h:mm am/pm" : TorsaLio.Layout.CrossReferences.DefaultDatePicture(lang));
                if (f.Name == "FILENAME") withPath.IsChecked = f.Has('p');
                if (f.Name == "STYLEREF") styleName.SelectedIndex = styleRefIndex;
                if (f.Name == "DOCPROPERTY" && f.Arguments.Count > 0) {
                    // A property outside the offered list (the dialog adds the
                    // ones a document carries) is listed, not invented.
                    if (!propNames.Contains(f.Arguments[0], StringComparer.OrdinalIgnoreCase)) {
                        // A name the document's instruction uses but the offered list lacks is
                        // added. The source is replaced with a copy, because a plain List does not
                        // tell the ComboBox that it has grown.
                        propNames.Add(f.Arguments[0]);
                        propName.ItemsSource = propNames.ToList();
                    }
                    propName.SelectedItem = propNames.First(n =>
                        string.Equals(n, f.Arguments[0], StringComparison.OrdinalIgnoreCase));
                }
            } else { list.SelectedIndex = kinds.Length - 1; instruction.Text = existing.Trim(); }
            building = false;
            refresh();
        } else list.SelectedIndex = 0;

        var row = Ui.Row(12);
        var right = Ui.Column(6);
        right.Children.Add(help);
        right.Children.Add(pictureRow);
        right.Children.Add(withPath);
        right.Children.Add(propRow);
        right.Children.Add(styleRow);
        right.Children.Add(instructionBoxRow);
        right.Children.Add(instructionShownRow);
        right.Children.Add(preview);
        row.Children.Add(list);
        row.Children.Add(right);
        panel.Children.Add(row);
        panel.Children.Add(problem);

        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(existing == null ? Loc.L.T("Insert") : Loc.L.T("Change"), () => {
                // The instruction is trimmed, so an instruction of only spaces counts as empty and
                // is refused with the dialog left open.
                string instr = (instruction.Text ?? "").Trim();
                if (instr.Length == 0) { problem.Text = Loc.L.T("Give the field an instruction."); return; }
                // A new field gets "…" as its result until layout works out its text. A false
                // result from the editor means the cursor is somewhere a field cannot go.
                bool ok = existing == null ? ed.InsertField(instr, "…") : ed.SetFieldInstruction(instr);
                if (!ok) { problem.Text = Loc.L.T("A field cannot go there — put the cursor in the body text, outside tables, headers and notes."); return; }
                // w is assigned before the dialog is shown, so it is set by the time any button
                // can be clicked.
                w!.Close();
                // Layout runs after the field is in place, so its result is worked out and drawn
                // before the status message reports it.
                view.Relayout();
                view.InvalidateVisual();
                view.Focus();
                status(existing == null ? Loc.L.T("Field inserted: {0}", instr) : Loc.L.T("Field changed: {0}", instr));
            }),
            Ui.Button(Loc.L.T("Cancel"), () => w!.Close(), false)));
        w = Ui.Dialog(existing == null ? Loc.L.T("Insert Field") : Loc.L.T("Edit Field"), 700, panel);
        await w.ShowDialog(owner);
    }

    /// <summary>
    /// Name is the field keyword the instruction starts with, and an empty Name marks "Other
    /// field". Label is the text shown in the list, and Help is the description shown beside it.
    /// </summary>
    private sealed record Kind(string Name, string Label, string Help);

    /// <summary>
    /// The order here sets the list's order: the first entry is preselected for a new field, and
    /// "Other field" must stay last.
    /// </summary>
    private static Kind[] Kinds() => [
        new("DATE", Loc.L.T("Date"), Loc.L.T("Today's date, by the picture; it updates whenever the document is laid out.")),
        new("TIME", Loc.L.T("Time"), Loc.L.T("The time now, by the picture.")),
        new("PAGE", Loc.L.T("Page number"), Loc.L.T("The number of the page the field lands on.")),
        new("NUMPAGES", Loc.L.T("Number of pages"), Loc.L.T("How many pages the document has.")),
        new("SECTIONPAGES", Loc.L.T("Pages in this section"), Loc.L.T("How many pages the field's section has.")),
        new("STYLEREF", Loc.L.T("Heading or style text"), Loc.L.T("The text of the nearest paragraph in the style you choose. In a header or footer it is each page's own: the chapter heading that belongs to that page.")),
        new("FILENAME", Loc.L.T("File name"), Loc.L.T("The document's file name, with its folders when asked.")),
        new("AUTHOR", Loc.L.T("Author"), Loc.L.T("The author from File ▸ Properties.")),
        new("TITLE", Loc.L.T("Title"), Loc.L.T("The title from File ▸ Properties.")),
        new("SUBJECT", Loc.L.T("Subject"), Loc.L.T("The subject from File ▸ Properties.")),
        new("KEYWORDS", Loc.L.T("Keywords"), Loc.L.T("The keywords from File ▸ Properties.")),
        new("COMMENTS", Loc.L.T("Comments"), Loc.L.T("The comments from File ▸ Properties.")),
        new("DOCPROPERTY", Loc.L.T("Document property"), Loc.L.T("A built-in or custom property by name — Company, Category, Manager, or one the file carries.")),
        new("", Loc.L.T("Other field"), Loc.L.T("Any field instruction, as Word writes it between the braces. One TorsaLio does not compute keeps its placeholder until Word updates it."))
    ];
}
