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

        // The report is built once, as the dialog opens. A read-only text box still lets the
        // report be selected and copied.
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
}
