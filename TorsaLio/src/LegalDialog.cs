/*
 * Shows a modal window with two read-only tabs, the licence text and the third-party notices. Each
 * tab falls back to a one-sentence note when its text is null or empty, and a single Close button
 * ends the dialog.
 */
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;

namespace TorsaLio.UI;

public static class LegalDialog
{
    public static async Task Show(Window owner)
    {
        // w is captured by the Close handler before it is assigned, which is why the handler uses
        // w!.
        Window? w = null;

        // Both tabs share this setup: a borderless, read-only, wrapping box of fixed height, so a
        // long text stays inside the box instead of growing the window.
        static TextBox MakeText(string text)
        {
            var box = new TextBox
            {
                Text = text,
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Height = 380, MinWidth = 280,
                BorderThickness = new Avalonia.Thickness(0),
            };
            return box;
        }

        string? terms = AboutInfo.Unwrapped(AboutInfo.LicenceTerms);
        var licence = MakeText(!string.IsNullOrEmpty(terms) ? terms : TorsaLio.L10n.L.T("This copy of TorsaLio carries no licence text."));
        AutomationProperties.SetName(licence, TorsaLio.L10n.L.T("Licence"));
        // The two labels are translated before being handed over, so the notices are assembled in
        // the user's language.
        string? thirdParty = AboutInfo.ThirdPartyNotices(TorsaLio.L10n.L.T("Licence:"), TorsaLio.L10n.L.T("Used for:"));
        var notices = MakeText(!string.IsNullOrEmpty(thirdParty) ? thirdParty : TorsaLio.L10n.L.T("This copy of TorsaLio carries no third-party notices."));
        AutomationProperties.SetName(notices, TorsaLio.L10n.L.T("Third-Party Notices"));

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = TorsaLio.L10n.L.T("Licence"), Content = licence });
        tabs.Items.Add(new TabItem { Header = TorsaLio.L10n.L.T("Third-Party Notices"), Content = notices });

        StackPanel panel = Ui.Column();
        panel.Children.Add(tabs);
        panel.Children.Add(Ui.Buttons(Ui.Button(TorsaLio.L10n.L.T("Close"), () => w!.Close(), isDefault: true)));
        w = Ui.Dialog(TorsaLio.L10n.L.T("Licence and Notices"), 640, panel);
        await w.ShowDialog(owner);
    }
}
