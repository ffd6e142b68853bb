/*
 * Edits a working copy of paragraph tab stops in a modal dialog and returns it on OK, with null on
 * Cancel or close. The list is kept sorted by position, and the on-screen list is rebuilt from it
 * after every change, so a selected row's index is also its index in the stops. A new stop
 * replaces any stop within half a point of it. When a document is given, the default stop spacing
 * is also offered and returned only if it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>The tab stops the selection's paragraphs set: position, alignment and leader, and, for a document,
/// how far apart the default stops fall past the last one.</summary>
public static class TabsDialog
{
    public static async Task<(List<TabStop> Stops, double? DefaultTabStop)?> Show(
        Window owner, IReadOnlyList<TabStop> current, Document? doc = null)
    {
        // Clear entries are dropped and the rest sorted into a new list, so the caller's list is
        // not changed until OK returns this one.
        var stops = current.Where(t => t.Kind != TabKind.Clear).OrderBy(t => t.Position).ToList();
        (List<TabStop> Stops, double? DefaultTabStop)? chosen = null;
        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Tab stops for the selected paragraphs, in {0} from the left margin. A tab goes to the next " +
                       "stop; past the last one, to every half inch. Right, centre and decimal stops set the text up " +
                       "to, about or on the stop; a leader fills the gap.", Length.Name(Ui.Unit)),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 480, Opacity = 0.8,
        });
        var list = new ListBox { Height = 130, Width = 480 };
        Avalonia.Automation.AutomationProperties.SetName(list, L.T("Tab stops"));
        void Refresh()
        {
            list.ItemsSource = stops.Select(t => $"{Ui.Len(t.Position)} {Ui.U}    " +
                Choices.Say(Choices.TabKinds, t.Kind) + (t.Leader == TabLeader.None ? ""
                    : "    " + L.T("leader: {0}", Choices.Say(Choices.TabLeaders, t.Leader)))).ToList();
        }
        Refresh();
        panel.Children.Add(list);
        var pos = Ui.Box("", 70);
        // Only the first four kinds and leaders are offered; SelectedIndex is mapped back to a
        // value through Choices.At.
        var kind = new ComboBox { Width = 110 }; foreach (var label in Choices.Labels(Choices.TabKinds).Take(4)) kind.Items.Add(label); kind.SelectedIndex = 0;
        var leader = new ComboBox { Width = 150 }; foreach (var label in Choices.Labels(Choices.TabLeaders).Take(4)) leader.Items.Add(label); leader.SelectedIndex = 0;
        Avalonia.Automation.AutomationProperties.SetName(kind, L.T("Alignment of the stop"));
        Avalonia.Automation.AutomationProperties.SetName(leader, L.T("Leader of the stop"));
        var problem = Ui.Problem();
        var make = Ui.Row();
        make.Children.Add(Ui.Label(L.T("Position ({0}):", Ui.U)));
        make.Children.Add(pos);
        make.Children.Add(kind);
        make.Children.Add(leader);
        make.Children.Add(Ui.Button(L.T("Set"), () =>
        {
            Ui.BeginNumbers();
            var at = Ui.PtOf(pos, -1);
            var nounIssue = Ui.NumberProblem();
            if (nounIssue != null) { problem.Text = nounIssue; return; }
            // Positions are in points, limited to 0 through 2160, which is 30 inches at 72 points
            // per inch; the example 108 points is 1.5 inches.
            if (at < 0 || at > 30 * 72) { problem.Text = L.T("Give the stop's position in {0} from the margin, like {1}", Length.Name(Ui.Unit), Ui.Len(108)); return; }
            problem.Text = "";
            // Rounded to a tenth of a point. Any stop closer than half a point is removed, so
            // setting 108.3 over an existing 108 replaces it instead of adding a near-duplicate.
            var position = Math.Round(at, 1);
            stops.RemoveAll(t => Math.Abs(t.Position - position) < .5);
            stops.Add(new TabStop(position, Choices.At(Choices.TabKinds, kind.SelectedIndex) ?? default,
                Choices.At(Choices.TabLeaders, leader.SelectedIndex) ?? TabLeader.None));
            // Re-sorting keeps the list order matching the stops order that Remove relies on.
            stops.Sort((a, b) => a.Position.CompareTo(b.Position));
            Refresh();
        }));
        panel.Children.Add(make);
        var remove = Ui.Row();
        remove.Children.Add(Ui.Button(L.T("Remove the selected stop"), () =>
        {
            // The bounds check covers no selection, which gives -1.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < stops.Count) { stops.RemoveAt(list.SelectedIndex); Refresh(); }
        }));
        panel.Children.Add(remove);
        panel.Children.Add(problem);
        Window? w = null;
        TextBox? defaultBox = null;
        if (doc != null)
        {
            // The spacing box exists only when a document is passed, and OK reads it only then.
            defaultBox = Ui.Box(Ui.Len(doc.DefaultTabStop), 70);
            panel.Children.Add(Ui.Labeled(L.T("Default tab stops every ({0}):", Ui.U), defaultBox));
        }
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Clear All"), () => { stops.Clear(); Refresh(); }),
            Ui.Button(L.T("OK"), () =>
            {
                double? defaultTab = null;
                if (doc != null && defaultBox != null)
                {
                    Ui.BeginNumbers();
                    var spacing = Ui.PtOf(defaultBox, doc.DefaultTabStop);
                    var nounIssue = Ui.NumberProblem();
                    if (nounIssue != null) { problem.Text = nounIssue; return; }
                    // The spacing is returned only if it is positive and differs from the
                    // document's by more than 0.01 point; otherwise null means leave it as is.
                    if (spacing > 0 && Math.Abs(spacing - doc.DefaultTabStop) > .01) defaultTab = spacing;
                }
                chosen = (stops, defaultTab);
                w!.Close();
            }, isDefault: true),
            Ui.Button(L.T("Cancel"), () => w!.Close())));
        w = Ui.Dialog(L.T("Tabs"), 540, panel);
        await w.ShowDialog(owner);
        return chosen;
    }
}
