using Avalonia.Controls;
using Avalonia.Layout;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>Apply Styles: type a style's name (or pick one) and apply it; Modify opens the style editor for it.</summary>
public sealed class ApplyStylesDialog : Window
{
    /// <param name="ed">The editor to act on.</param>
    public ApplyStylesDialog(Editor ed)
    {
        Ui.NameOnShow(this);
        Title = L.T("Apply Styles"); Width = 380; SizeToContent = SizeToContent.Height;
        CanResize = false; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // Paragraph choices first, then character choices, in the order the sheet gives them.
        var styles = ed.Document.Styles.ParagraphChoices().Concat(ed.Document.Styles.CharacterChoices()).ToList();
        // The default paragraph font is an entry of its own: it clears the character style.
        string dpf = L.T("Default Paragraph Font");
        var defs = styles.Select(s => StyleNames.Display(s.Name)).Append(dpf).ToList();
        var current = ed.Document.Styles.Get(ed.CurrentStyleId);
        // MinimumPrefixLength 0 lets the drop-down list all names while the box is empty;
        // ContainsOrdinal matches the typed text anywhere in a name.
        var box = new AutoCompleteBox
        {
            ItemsSource = defs,
            Width = 340,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal, MinimumPrefixLength = 0, MaxDropDownHeight = 126,
            Text = current != null ? StyleNames.Display(current.Name) : ""   // the style at the cursor
        };
        Avalonia.Automation.AutomationProperties.SetName(box, L.T("Style name:").TrimEnd(':', ' '));
        // Null text counts as empty; surrounding spaces are ignored.
        string Text() => (box.Text ?? "").Trim();
        // Matched by display name, ignoring case. If two styles show the same name, the first in
        // the list wins.
        Style Picked() => styles.FirstOrDefault(s => string.Equals(StyleNames.Display(s.Name), Text(), StringComparison.OrdinalIgnoreCase));
        var problem = Ui.Problem();
        void Apply()
        {
            // Checked before the style lookup, so this entry wins even over a style shown under
            // the same name.
            if (string.Equals(Text(), dpf, StringComparison.OrdinalIgnoreCase))
            {
                // Null clears the character style; like applying one, it needs selected words.
                if (!ed.ApplyCharacterStyle(null)) problem.Text = L.T("Select the words to give the character style to.");
                else Close();
                return;
            }
            var s = Picked();
            if (s == null) { problem.Text = L.T("This document has no style named {0}.", Text()); return; }
            if (s.Kind == StyleKind.Character)
            {
                if (!ed.ApplyCharacterStyle(s.Id)) { problem.Text = L.T("Select the words to give the character style to."); return; }
            }
            else ed.SetStyle(s.Id);
            Close();
        }
        // Enter in the box applies
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { Apply(); e.Handled = true; } };
        var col = Ui.Column(8);
        col.Children.Add(Ui.Label(L.T("Style name:")));
        col.Children.Add(box);
        // 132 pixels leave room for the drop-down's MaxDropDownHeight of 126.
        col.Children.Add(new Border { Height = 132 });   // room for the drop-down
        col.Children.Add(problem);
        col.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Apply"), Apply, isDefault: true),
            Ui.Button(L.T("Modify…"), async () =>
            {
                // Modify uses the typed name. Text that names no style, the default paragraph font
                // included, only reports the problem.
                var s = Picked();
                if (s == null) { problem.Text = L.T("This document has no style named {0}.", Text()); return; }
                var d = new StyleDialog(ed, s, StyleKind.Paragraph);
                await d.ShowDialog(this);
            }),
            Ui.Button(L.T("Cancel"), Close)));
        Content = Ui.Scrolling(col);
        Opened += (_, _) => box.Focus();   // the name box has the focus as the dialog opens
    }
}
