/*
 * Builds the modal print dialog and hands back a print job, or null when the user cancels, closes
 * the window or has no printer to choose. With an empty printer list it only shows a message.
 * Otherwise it assembles the printer, copies, leaf range and collate controls. The Print handler
 * checks the entries, stores the job in a captured local and closes the window, and Show returns
 * that local once ShowDialog completes. The short overload reads the printers and default from
 * WindowsPrinter and always shows the true-size note.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using TorsaLio.L10n;
using TorsaLio.Platform;

namespace TorsaLio.UI;

/// <summary>The print dialog: the printer in a dropdown over the installed printers, the copies,
/// and which leaves.</summary>
public static class PrintDialog
{
    /// <summary>The note under a finished print.</summary>
    internal static string PrintedMessage(int leaves, string printer, int copies) =>
        (leaves == 1 ? L.T("Printed 1 leaf to {0}", printer) : L.T("Printed {0} leaves to {1}", leaves, printer))
        + (copies > 1 ? $" × {copies}" : "");

    /// <summary>Asks about a print and returns the job, or <c>null</c> if cancelled. <paramref name="pageCount"/>
    /// is the number of leaves the document lays out to, which the Leaves entry refers to.</summary>
    public static Task<WindowsPrinter.Job?> Show(Window owner, int pageCount) =>
        Show(owner, pageCount, WindowsPrinter.Printers(), WindowsPrinter.DefaultPrinter(), trueSizeNote: true);

    /// <summary>The dialog over a chosen printer set. The true-size note is shown only when
    /// <paramref name="trueSizeNote"/> is set.</summary>
    public static async Task<WindowsPrinter.Job?> Show(Window owner, int pageCount,
        System.Collections.Generic.IReadOnlyList<string> printers, string? defaultPrinter, bool trueSizeNote)
    {
      // With no printers there is nothing to choose, so the caller gets the same null as a cancel,
      // after the message.
      if (printers.Count == 0)
      {
        await MessageDialog.Show(owner, L.T("Print"), L.T("No printer is installed on this computer.")
            + L.T("\n\nFile ▸ Export ▸ PDF for Print Publication always works as a fallback."));
        return null;
      }

      // Set only by the Print handler, so closing the window any other way leaves it null.
      WindowsPrinter.Job? result = null;

      var page = Ui.Column(8);
      // The default printer is preselected only if it is in the list; a missing or unknown default
      // falls back to the first printer.
      var printer = new ComboBox { Width = 320, ItemsSource = printers,
          SelectedItem = defaultPrinter != null && printers.Contains(defaultPrinter) ? defaultPrinter : printers[0] };
      var copies = Ui.Box("1", 60);
      var all = new RadioButton { Content = pageCount == 1 ? L.T("The whole document, one leaf") : L.T("All {0} leaves", pageCount),
          IsChecked = true, GroupName = "range" };
      var some = new RadioButton { Content = L.T("Leaves"), GroupName = "range" };
      var from = Ui.Box("1", 60);
      // The range starts as 1 to pageCount, so picking Leaves without editing still covers the
      // whole document.
      var to = Ui.Box(pageCount.ToString(), 60);
      AutomationProperties.SetName(from, L.T("First leaf of the range"));
      AutomationProperties.SetName(to, L.T("Last leaf of the range"));
      var range = Ui.Row(8);
      range.Children.Add(some); range.Children.Add(from);
      range.Children.Add(Ui.Label(L.T("to"))); range.Children.Add(to);
      var collate = Ui.Check(L.T("Collate copies"), v: true);

      page.Children.Add(Ui.Labeled(L.T("Printer"), printer));
      page.Children.Add(Ui.Labeled(L.T("Copies"), copies));
      page.Children.Add(all);
      page.Children.Add(range);
      page.Children.Add(collate);
      if (LicenceGate.TrialLine() is { } trial) page.Children.Add(trial);
      if (trueSizeNote)
          page.Children.Add(new TextBlock { Text = L.T("Pages print at their true size, centred on the sheet;"
                  + " blank leaves print blank, as in the bound book."),
              TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460, Foreground = Avalonia.Media.Brushes.Gray });
      var problem = Ui.Problem();
      page.Children.Add(problem);

      // Assigned further down, after the button handlers that close it are built; the handlers can
      // only run once the dialog is shown, by which point it is set.
      Window window = null!;
      page.Children.Add(Ui.Buttons(
          Ui.Button(L.T("Print"), () =>
          {
            Ui.BeginNumbers();
            var n = (int)Ui.Num(copies, 1);
            // With the whole document chosen, the range is 1 to pageCount and the From and To
            // boxes are ignored.
            var a = all.IsChecked == true ? 1 : (int)Ui.Num(from, 1);
            var b = all.IsChecked == true ? pageCount : (int)Ui.Num(to, pageCount);
            var numberProblem = Ui.NumberProblem();
            if (numberProblem != null)
            {
                problem.Text = numberProblem;
                return;
            }
            // For a 12-leaf document, copies 0, a range of 5 to 3, or a range ending at 13 is
            // rejected here, and the dialog stays open with the message.
            if (n < 1 || a < 1 || b < a || b > pageCount)
            {
                problem.Text = L.T("Copies must be 1 or more, and the leaves from 1 to {0}, first no later than last.",
                    pageCount);
                return;
            }
            // Falls back to the first printer if the dropdown holds no string selection.
            result = new WindowsPrinter.Job(printer.SelectedItem as string ?? printers[0], n, a, b, collate.IsChecked == true);
            window.Close();
          }, isDefault: true),
          Ui.Button(L.T("Cancel"), () => window.Close())));

      window = Ui.Dialog(L.T("Print"), 520, page);
      await window.ShowDialog(owner);
      return result;
    }
}
