/*
 * Builds a plain-text report of the formatting at the active end of the selection: each font and
 * paragraph setting as it takes effect, and whether it is set directly or comes from the style.
 * The constructor computes the report once and shows it in a read-only text box, so it does not
 * follow later cursor moves. Each value comes from the editor's effective formats. Its source
 * comes from whether the run's or the paragraph's own format holds a non-null value for that
 * setting.
 */
using Avalonia.Controls;
using TorsaLio.Editing;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>Reveal Formatting: a read-only report of the formatting at the cursor.</summary>
public sealed partial class RevealFormattingDialog : Window
{
    /// <param name="ed">The editor to read.</param>
    public RevealFormattingDialog(Editor ed)
    {
        Ui.NameOnShow(this);
        Title = L.T("Reveal Formatting"); Width = 520; SizeToContent = SizeToContent.Height;
        CanResize = false; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // The report text is built here, when the dialog is constructed.
        var text = new TextBox { Text = Report(ed), IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, AcceptsReturn = true, Width = 490, MinHeight = 300 };
        Avalonia.Automation.AutomationProperties.SetName(text, L.T("Reveal Formatting"));
        var col = Ui.Column(8);
        col.Children.Add(text);
        col.Children.Add(Ui.Buttons(Ui.Button(L.T("Close"), Close, isDefault: true)));
        Content = Ui.Scrolling(col);
    }

    /// <summary>Where a font setting comes from: the style, or set on the text.</summary>
    internal static string FontFormatting(bool own) => own ? L.T("set on the text") : L.T("from the style");

    /// <summary>Where a paragraph setting comes from: the style, or set on the paragraph.</summary>
    internal static string ParagraphFormatting(bool own) => own ? L.T("set on the paragraph") : L.T("from the style");

    /// <summary>
    /// The report: the font and the paragraph at the cursor, each setting with its value as it
    /// shows and whether the text or paragraph carries it itself or takes it from the style.
    /// </summary>
    internal static string Report(Editor ed)
    {
        // Only the active end of the selection is reported, not the whole selected range.
        var at = ed.Selection.Active;
        var para = ed.Paragraphs[at.Paragraph];
        // Holds only the settings carried by the text at this offset; a null field means the value
        // comes from the style.
        var own = para.FormatAt(at.Offset);
        var pown = para.Format;
        var f = ed.EffectiveRunFormat();
        var pf = ed.EffectiveParagraphFormat();
        var b = new System.Text.StringBuilder();
        // Writes one indented line, for example "  Bold: yes  (from the style)".
        void Line(string name, string value, string from) => b.Append("  ").Append(name).Append(": ").Append(value).Append("  (").Append(from).AppendLine(")");
        string YesNo(bool v) => v ? L.T("yes") : L.T("no");

        b.AppendLine(L.T("Font"));
        Line(L.T("Font"), f.FontFamily, FontFormatting(own.FontFamily != null));
        // Reports the declared size, followed by "pt".
        Line(L.T("Size"), Ui.Pt(f.DeclaredSize) + " pt", FontFormatting(own.FontSize != null));
        Line(L.T("Bold"), YesNo(f.Bold), FontFormatting(own.Bold != null));
        Line(L.T("Italic"), YesNo(f.Italic), FontFormatting(own.Italic != null));
        Line(L.T("Underline"), YesNo(f.Underline), FontFormatting(own.Underline != null));
        Line(L.T("Colour"), own.Color is null ? L.T("Automatic") : "#" + f.Color.ToHex(), FontFormatting(own.Color != null));
        // With no highlight in the effective format, the line reads "none".
        Line(L.T("Highlight"), f.Highlight is { } h ? "#" + h.ToHex() : L.T("none"), FontFormatting(own.Highlight != null));

        b.AppendLine();
        b.AppendLine(L.T("Paragraph"));
        // A paragraph with no style id is reported as Normal; if the sheet has no style with the
        // id, the raw id is printed.
        string styleId = para.StyleId ?? "Normal";
        b.Append("  ").Append(L.T("Style")).Append(": ").AppendLine(ed.Document.Styles.Get(styleId)?.Name ?? styleId);
        // Left, and any alignment other than the three listed, reads as Left.
        string align = pf.Alignment switch
        {
            Model.Alignment.Center => L.T("Centred"),
            Model.Alignment.Right => L.T("Right"),
            Model.Alignment.Justify => L.T("Justified"),
            _ => L.T("Left"),
        };
        Line(L.T("Alignment"), align, ParagraphFormatting(pown.Alignment != null));
        Line(L.T("Left indent"), Ui.Len(pf.LeftIndent), ParagraphFormatting(pown.LeftIndent != null));
        Line(L.T("Right indent"), Ui.Len(pf.RightIndent), ParagraphFormatting(pown.RightIndent != null));
        Line(L.T("First line"), Ui.Len(pf.FirstLineIndent), ParagraphFormatting(pown.FirstLineIndent != null));
        Line(L.T("Space before"), Ui.Pt(pf.SpaceBefore) + " pt", ParagraphFormatting(pown.SpaceBefore != null));
        Line(L.T("Space after"), Ui.Pt(pf.SpaceAfter) + " pt", ParagraphFormatting(pown.SpaceAfter != null));
        // Rules other than Exact and AtLeast print the spacing value as a number of lines.
        string spacing = pf.LineSpacingRule switch
        {
            Model.LineSpacingRule.Exact => L.T("exactly {0} pt", Ui.Pt(pf.LineSpacing)),
            Model.LineSpacingRule.AtLeast => L.T("at least {0} pt", Ui.Pt(pf.LineSpacing)),
            _ => L.T("{0} lines", Ui.Pt(pf.LineSpacing)),
        };
        // Line spacing counts as set on the paragraph when either its value or its rule is set
        // there.
        Line(L.T("Line spacing"), spacing, ParagraphFormatting(pown.LineSpacing != null || pown.LineSpacingRule != null));
        return b.ToString();
    }
}
