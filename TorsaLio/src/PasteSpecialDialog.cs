/*
 * Shows a modal list of paste formats and returns the internal name of the one picked. Ask builds
 * the dialog, awaits ShowDialog, then reads _chosen, which stays null after Escape, Cancel or
 * closing the window. OK, double-tap and Enter all go through Pick.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using TorsaLio.L10n;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TorsaLio.UI;

/// <summary>Paste Special's chooser.</summary>
public sealed class PasteSpecialDialog : Window
{
  /// <summary>
  /// Set only by Pick when a row is selected.
  /// </summary>
  string _chosen;

  // (name, display string) pairs
  public static async Task<string> Ask(Window owner,
    System.Collections.Generic.List<(string Name, string Disp)> forms)
  {
    var d = new PasteSpecialDialog(forms);
    await d.ShowDialog(owner);
    return d._chosen;
  }

  public PasteSpecialDialog(System.Collections.Generic.List<(string Name, string Disp)> forms)
  {
    Ui.NameOnShow(this);
    Title = L.T("Paste Special");
    Width = 360; SizeToContent = SizeToContent.Height; CanResize = false;
    ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
    KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    var forms2 = forms;
    // Height is 40 plus 30 per form, capped at 220: 3 forms give 130, while 7 would give 250 and
    // are capped.
    var list = new ListBox { ItemsSource = forms2.Select(f => f.Disp).ToList(), SelectedIndex = 0,
      Height = Math.Min(40 + 30 * forms2.Count, 220) };
    void Pick()
    {
      // SelectedIndex is -1 when nothing is selected, such as with an empty list, so _chosen stays
      // null.
      if (list.SelectedIndex >= 0) _chosen = forms2[list.SelectedIndex].Name;
      Close();
    }
    // The accessible name is the label text without its trailing colon.
    AutomationProperties.SetName(list, L.T("As:").TrimEnd(':'));
    list.DoubleTapped += (_, __) => Pick();
    list.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Pick(); e.Handled = true; } };
    var p = Ui.Column(8);
    p.Children.Add(Ui.Label(L.T("As:")));
    p.Children.Add(list);
    p.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), Pick, true),
                              Ui.Button(L.T("Cancel"), Close, false)));
    Content = Ui.Scrolling(p);
    // Focusing the list on open lets arrow keys and Enter work at once.
    Opened += (_, __) => list.Focus();
  }
}
