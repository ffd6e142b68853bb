/*
 * Builds a paragraph formatting window from the editor's current paragraph state and writes the
 * edited values back on OK. The state is read once and turned into texts in the UI unit. On
 * accept, the edited texts are parsed against that opening state. Alignment and the six switches
 * are then laid over the result, and ParagraphChoice.Apply receives both the opening and the final
 * state. Any unreadable number keeps the window open and shows a message.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

/// <summary>
/// Every formatting control a paragraph can carry: indents and spacing in
/// points, line spacing with its rule, alignment, and the pagination
/// switches (page break before, keep with next, keep lines together, widow
/// and orphan control, don't hyphenate). Numbers that can't be read are
/// reported in the dialog, which then stays open.
/// </summary>
public sealed class ParagraphDialog : Window {
    /// <summary>
    /// Forwards to the Editor constructor with the view's editor.
    /// </summary>
    public ParagraphDialog(DocumentView view) : this(view.Editor) { }

    public ParagraphDialog(Editor editor) {
        Ui.NameOnShow(this);
        Title = L.T("Paragraph");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Escape closes without running Accept, so nothing is applied.
        KeyDown += (_, e) => {
            if (e.Key == Key.Escape) Close();
        };

        // Read once at opening; `shown` and `opened` are reused by the rule-change handler and by
        // Accept, so all of them start from the same state.
        ParagraphChoice.State shown = ParagraphChoice.Read(editor);
        ParagraphChoice.Texts opened = ParagraphChoice.TextsOf(shown, Ui.Unit);

        // The item order must match ParagraphChoice.Alignments, since the selected index indexes
        // straight into it. A null alignment gives index -1, which leaves nothing selected, and
        // Accept then keeps shown.Alignment.
        var align = new ComboBox {
            ItemsSource = new[] { L.T("Left"), L.T("Centre"), L.T("Right"), L.T("Justify") },
            SelectedIndex = shown.Alignment is { } a
                ? System.Array.IndexOf(ParagraphChoice.Alignments, a)
                : -1,
            Width = 140
        };

        TextBox left = Ui.Box(opened.LeftIndent), right = Ui.Box(opened.RightIndent), first = Ui.Box(opened.FirstLineIndent);
        TextBox before = Ui.Box(opened.SpaceBefore), after = Ui.Box(opened.SpaceAfter);

        LineSpacingRule[] ruleValues = ParagraphChoice.Rules;
        // The item order must line up with ParagraphChoice.Rules for the same reason.
        var rule = new ComboBox {
            ItemsSource = new[] { L.T("Multiple"), L.T("Exact"), L.T("AtLeast") },
            SelectedIndex = shown.LineSpacingRule is { } r
                ? System.Array.IndexOf(ruleValues, r) : -1,
            Width = 120
        };
        AutomationProperties.SetName(rule, L.T("Line spacing rule"));
        TextBox spacing = Ui.Box(opened.LineSpacing);
        var spacingUnit = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Tracks the rule now chosen and starts as the shown rule, which may be null. While it is
        // null the spacing box is disabled and the unit text is empty; factor rules show "lines",
        // the others points.
        LineSpacingRule? ruleNow = shown.LineSpacingRule;
        void RefreshSpacingUnit() {
            spacing.IsEnabled = ruleNow != null;
            spacingUnit.Text = ruleNow is { } r2
                ? ParagraphChoice.IsFactor(r2) ? L.T("lines") : L.C("unit", "pt") : "";
        }
        rule.SelectionChanged += (_, _) => {
            // Skips a cleared selection (-1) or an index outside Rules.
            if (rule.SelectedIndex < 0 || rule.SelectedIndex >= ruleValues.Length) return;
            LineSpacingRule now = ruleValues[rule.SelectedIndex];
            // Runs before ruleNow is updated, so the helper gets both the previous and the new
            // rule to rewrite the spacing text.
            spacing.Text = ParagraphChoice.SpacingTextOnRuleChange(
                ruleNow, now, spacing.Text ?? "", shown, opened);
            ruleNow = now;
            RefreshSpacingUnit();
        };
        RefreshSpacingUnit();

        // A null value makes a three-state box that shows the indeterminate state. IsChecked is
        // bool?, so an untouched indeterminate box hands null back in Accept.
        CheckBox Tri(string text, bool? value) => new() {
            Content = text, IsThreeState = value == null, IsChecked = value
        };
        CheckBox pbb = Tri(L.T("Page break before"), shown.PageBreakBefore);
        CheckBox kwn = Tri(L.T("Keep with next"), shown.KeepWithNext);
        CheckBox klt = Tri(L.T("Keep lines together"), shown.KeepLinesTogether);
        CheckBox widow = Tri(L.T("Widow/orphan control"), shown.WidowControl);
        CheckBox noHy = Tri(L.T("Don't hyphenate this paragraph (Tools ▸ Hyphenation… " +
                                  "turns hyphenation on)"), shown.SuppressHyphenation);
        CheckBox ctx = Tri(L.T("Don't add space between paragraphs of the same style"),
            shown.ContextualSpacing);

        var problem = Ui.Problem();

        void Accept() {
            // Parsing sits between BeginNumbers and NumberProblem. Texts that can't be read are
            // gathered in `missed` and passed to Misread.
            Ui.BeginNumbers();
            var missed = new System.Collections.Generic.List<string>();
            var texts = new ParagraphChoice.Texts(
                left.Text ?? "", right.Text ?? "", first.Text ?? "",
                before.Text ?? "", after.Text ?? "", spacing.Text ?? "");
            ParagraphChoice.State chosen = ParagraphChoice.ReadTexts(shown, opened, texts,
                Ui.Unit, ruleNow, missed);
            Ui.Misread(missed);
            // On a problem the message is shown and the method returns before Apply and Close, so
            // the dialog stays open unchanged.
            if (Ui.NumberProblem() is { } wrong) {
                problem.Text = wrong;
                return;
            }
            // The with-expression keeps the parsed numeric fields and replaces only the alignment
            // and the six switches.
            ParagraphChoice.State done = chosen with {
                Alignment = align.SelectedIndex >= 0 && align.SelectedIndex < ParagraphChoice.Alignments.Length
                    ? ParagraphChoice.Alignments[align.SelectedIndex] : shown.Alignment,
                PageBreakBefore = pbb.IsChecked,
                KeepWithNext = kwn.IsChecked,
                KeepLinesTogether = klt.IsChecked,
                WidowControl = widow.IsChecked,
                SuppressHyphenation = noHy.IsChecked,
                ContextualSpacing = ctx.IsChecked
            };
            ParagraphChoice.Apply(editor, shown, done);
            Close();
        }

        var panel = Ui.Column();
        panel.Children.Add(Ui.Labeled(L.T("Alignment:"), align));
        panel.Children.Add(Ui.Labeled(L.T("Left indent ({0}):", Ui.U), left));
        panel.Children.Add(Ui.Labeled(L.T("Right indent ({0}):", Ui.U), right));
        panel.Children.Add(Ui.Labeled(L.T("First line ({0}, − = hanging):", Ui.U), first));
        panel.Children.Add(Ui.Labeled(L.T("Space before (pt):"), before));
        panel.Children.Add(Ui.Labeled(L.T("Space after (pt):"), after));
        var line = Ui.Row();
        line.Children.Add(Ui.Label(L.T("Line spacing:")));
        line.Children.Add(rule);
        line.Children.Add(spacing);
        line.Children.Add(spacingUnit);
        panel.Children.Add(line);
        // Reuses the label with its trailing colon and spaces trimmed, so "Line spacing:" gives
        // the spacing box the name "Line spacing".
        AutomationProperties.SetName(spacing, L.T("Line spacing:").TrimEnd(':', ' '));
        panel.Children.Add(pbb);
        panel.Children.Add(kwn);
        panel.Children.Add(klt);
        panel.Children.Add(widow);
        panel.Children.Add(noHy);
        panel.Children.Add(ctx);
        panel.Children.Add(problem);
        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), Accept, isDefault: true),
                                      Ui.Button(L.T("Cancel"), Close)));
        // The column is wrapped for scrolling; the height follows the content because
        // SizeToContent is Height.
        Content = Ui.Scrolling(panel);
    }
}
