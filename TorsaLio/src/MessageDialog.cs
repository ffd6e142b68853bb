/*
 * Shows a modal message with one of three button sets and returns the Result of the button
 * pressed. Each button stores its Result and closes the window.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
namespace TorsaLio.UI;
/// <summary>Shows a message with OK, Yes/No or Yes/No/Cancel buttons; closing the window counts as Cancel.</summary>
public static class MessageDialog
{
    public enum Result { Ok, Yes, No, Cancel }
    public enum Buttons { Ok, YesNo, YesNoCancel }
    public static async Task<Result> Show(Window owner, string title, string text, Buttons buttons = Buttons.Ok)
    {
        // Starting at Cancel means closing the window returns Cancel even for the Ok and YesNo
        // sets, which have no Cancel button.
        Result result = Result.Cancel;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        Window? w = null;
        // The default arm covers YesNoCancel and any other Buttons value. In every set, the first
        // button is passed true.
        Control row = buttons switch
        {
            Buttons.Ok => Ui.Buttons(Ui.Button(L.T("OK"), () => { result = Result.Ok; w!.Close(); }, true)),
            Buttons.YesNo => Ui.Buttons(
                Ui.Button(L.T("Yes"), () => { result = Result.Yes; w!.Close(); }, true),
                Ui.Button(L.T("No"), () => { result = Result.No; w!.Close(); })),
            _ => Ui.Buttons(
                Ui.Button(L.T("Yes"), () => { result = Result.Yes; w!.Close(); }, true),
                Ui.Button(L.T("No"), () => { result = Result.No; w!.Close(); }),
                Ui.Button(L.T("Cancel"), () => { result = Result.Cancel; w!.Close(); })),
        };
        panel.Children.Add(row);
        w = Ui.Dialog(title, 500, panel);
        await w.ShowDialog(owner);
        return result;
    }
}
