using Avalonia.Controls;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>A dialog that asks for one line of text — OK returns it (possibly empty), Cancel or
/// closing the dialog returns null.</summary>
public static class InputDialog
{
   public static async Task<string?> Show(Window owner, string title, string label, string initial,
      double boxWidth = 300)
   {
      string? result = null;
      StackPanel panel = Ui.Column();
      var box = new TextBox { Text = initial, Width = boxWidth };
      panel.Children.Add(Ui.Labeled(label, box));
      Window? w = null;
      panel.Children.Add(Ui.Buttons([
         Ui.Button(L.T("OK"), () => { result = box.Text; w!.Close(); }),
         Ui.Button(L.T("Cancel"), () => w!.Close(), isDefault: false)
      ]));
      w = Ui.Dialog(title, 460, panel);
      // Focus waits for Opened so typing goes straight into the box.
      w.Opened += (_, _) => box.Focus();
      await w.ShowDialog(owner);
      return result;
   }
}
