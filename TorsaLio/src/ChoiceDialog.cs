using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
namespace TorsaLio.UI;
/// <summary>Asks a question with one button per answer. Returns the index of the button pressed;
/// closing the window counts as the last button.</summary>
public static class ChoiceDialog
{
    public static async Task<int> Show(Window owner, string title, string text, params string[] labels)
    {
        // Closing the window leaves this default, the last index. With no labels it is -1.
        int result = labels.Length - 1;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        Window? w = null;
        var buttons = new Button[labels.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            // Each lambda needs its own copy, or all of them would see the final value of i.
            int index = i;
            buttons[i] = Ui.Button(labels[i], () => { result = index; w!.Close(); }, i == 0);
        }
        panel.Children.Add(Ui.Buttons(buttons));
        w = Ui.Dialog(title, 520, panel);
        await w.ShowDialog(owner);
        return result;
    }
}
