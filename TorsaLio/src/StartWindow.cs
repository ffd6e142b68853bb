/*
 * Shows a modal start dialog over an owner window and reports which entry was picked, the file
 * path when that entry is a recent file, and the final state of the "show at start" checkbox. Show
 * builds its content through local functions that share its captured locals: chosen, path,
 * showAgainNow and the window w. Each card or button writes to those locals and then closes the
 * window. Once ShowDialog returns, Show packs them into a Result. Picking a language rebuilds the
 * whole content so every caption is translated again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorsaLio.UI;

/// <summary>
/// The window TorsaLio opens on. It is a door, not a wizard: start blank, convert a folder,
/// open a file, reopen a recent one, or take back what was left unsaved last time.
/// </summary>
public static class StartWindow
{
    /// <summary>
    /// Dismissed is also what comes back when the window is closed any other way, because chosen
    /// starts with that value and nothing else changes it.
    /// </summary>
    public enum Choice { Dismissed, Write, Convert, Open, Recent, Recover }

    /// <summary>
    /// Path is assigned only when a recent file is clicked; for every other choice it carries null.
    /// </summary>
    public sealed record Result(Choice What, string Path, bool ShowAgain);

    public static async Task<Result> Show(Window owner, IReadOnlyList<string> recent, bool showAgain,
                                          int pendingRecovery = 0, Action<string>? setLanguage = null)
    {
        var chosen = Choice.Dismissed;
        string? path = null;
        // Kept apart from the parameter so the checkbox can update it, and so a rebuilt checkbox
        // starts from the current tick rather than the one passed in.
        bool showAgainNow = showAgain;
        // Declared before the dialog exists so the click handlers can capture it; BuildContent
        // runs before w is assigned, but its handlers only run after the window is shown.
        Window w = null!;
        CheckBox? again = null;

        w = Ui.Dialog(L10n.L.T("TorsaLio"), 560, BuildContent(), maxHeight: 700);

        // Your language, offered at the top of the window.
        Control LanguagePicker(double fontSize)
        {
            // It wraps, so a long list goes down a line rather than sideways.
            var row = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new TextBlock { Text = L10n.L.PickerCaption() + ":", Opacity = 0.7, FontSize = fontSize,
                                             Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            // The first menu entry is skipped.
            foreach (var (tag, caption, _) in L10n.L.MenuEntries().Skip(1))
            {
                // The tag of the language in force is compared without regard to case, and its
                // button is drawn bold.
                var isCurrent = string.Equals(L10n.L.InForceTag, tag, StringComparison.OrdinalIgnoreCase);
                var b = new Button
                {
                    Content = caption, FontSize = fontSize,
                    FontWeight = isCurrent ? FontWeight.Bold : FontWeight.Normal,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(6, 2)
                };
                AutomationProperties.SetName(b, caption);
                b.Click += (_, _) =>
                {
                    // A caller-supplied setter takes the place of the default L10n.L.SetLanguage.
                    if (setLanguage != null) setLanguage(tag); else L10n.L.SetLanguage(tag);
                    // Rebuilt so every caption shows in the new language.
                    Ui.Replace(w, BuildContent());
                };
                row.Children.Add(b);
            }
            return row;
        }

        Control BuildContent()
        {
            var panel = Ui.Column(14);

            var title = new TextBlock { Text = L10n.L.T("TorsaLio"), FontSize = 26, FontWeight = FontWeight.SemiBold };
            // When the display language is not served, the picker goes above the headline at a larger size;
            // otherwise the headline and a smaller picker share one row.
            if (L10n.L.DisplayLanguageUnserved() && L10n.L.Available().Count > 1)
            {
                panel.Children.Add(LanguagePicker(16));
                panel.Children.Add(title);
            }
            else
            {
                var both = new DockPanel();
                var menu = LanguagePicker(13);
                // LanguagePicker always returns a WrapPanel, so this check always passes and
                // pushes the picker to the right edge.
                if (menu is WrapPanel w2) w2.HorizontalAlignment = HorizontalAlignment.Right;
                // The title docks left, and the menu, added last, fills the remaining width of the
                // DockPanel.
                DockPanel.SetDock(title, Dock.Left);
                title.Margin = new Thickness(0, 0, 16, 0);
                title.VerticalAlignment = VerticalAlignment.Top;
                both.Children.Add(title);
                both.Children.Add(menu);
                panel.Children.Add(both);
            }

            panel.Children.Add(new TextBlock
            {
                Text = L10n.L.T("What are you here to do? Whatever you choose, everything else stays available — this ") +
                       L10n.L.T("window is a door, not a setting."),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.85
            });

            // The way back in after a crash.
            if (pendingRecovery > 0)
                panel.Children.Add(Card(
                    pendingRecovery == 1
                        ? L10n.L.T("Recover unsaved work")
                        : L10n.L.T("Recover unsaved work  ({0} waiting)", pendingRecovery),
                    L10n.L.T("TorsaLio was closed with something unsaved last time. Open the copy it kept, then Save As to keep it."),
                    () => chosen = Choice.Recover));

            // These three cards always appear, below the recovery card when there is one. A
            // pendingRecovery of 1 gives the singular caption, while 3 fills the {0} slot as "(3
            // waiting)".
            panel.Children.Add(Card(L10n.L.T("Write"),
                L10n.L.T("A new empty document. Set the page up now or later — nothing here is fixed."),
                () => chosen = Choice.Write));
            panel.Children.Add(Card(L10n.L.T("Convert"),
                L10n.L.T("A folder of documents into another format, with a report of what came through."),
                () => chosen = Choice.Convert));
            panel.Children.Add(Card(L10n.L.T("Open a document"),
                L10n.L.T("Anything TorsaLio reads: Word, OpenDocument, RTF, PDF, web pages, Markdown, plain text."),
                () => chosen = Choice.Open));

            if (recent.Count > 0)
            {
                panel.Children.Add(new TextBlock { Text = L10n.L.T("Where you left off"), FontWeight = FontWeight.SemiBold,
                                                   Margin = new Thickness(0, 6, 0, 0) });
                var list = Ui.Column(6);
                // At most six recent files are listed, inside a scroller capped at 130 pixels
                // high.
                foreach (var file in recent.Take(6))
                {
                    var f = file;
                    // Only the file name is shown, trimmed with an ellipsis; the full path goes in
                    // the tooltip.
                    var b = new Button { Content = new TextBlock { Text = Path.GetFileName(f), TextTrimming = TextTrimming.CharacterEllipsis },
                                         HorizontalAlignment = HorizontalAlignment.Stretch,
                                         HorizontalContentAlignment = HorizontalAlignment.Left,
                                         Padding = new Thickness(14, 6) };
                    ToolTip.SetTip(b, f);
                    // Both chosen and path are set before Close, so the values are in place when
                    // ShowDialog returns.
                    b.Click += (_, _) => { chosen = Choice.Recent; path = f; w.Close(); };
                    list.Children.Add(b);
                }
                panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 130 });
            }

            // A new checkbox is made on every rebuild, and it is seeded from showAgainNow so a
            // language change keeps the tick.
            again = Ui.Check(L10n.L.T("Show this when TorsaLio starts"), showAgainNow);
            // An indeterminate (null) state counts as unticked.
            again.IsCheckedChanged += (_, _) => showAgainNow = again.IsChecked ?? false;
            panel.Children.Add(again);

            var c = Ui.Button(L10n.L.T("Just let me in"), () => { chosen = Choice.Dismissed; w.Close(); }, isDefault: false);
            // Marked as the cancel button, so Escape takes this same Dismissed path.
            c.IsCancel = true;
            panel.Children.Add(Ui.Buttons(c));
            return panel;
        }

        // Clicking a card records the choice and closes the window.
        Control Card(string title, string blurb, Action click)
        {
            var inner = Ui.Column(2);
            inner.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold });
            inner.Children.Add(new TextBlock { Text = blurb, TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Opacity = 0.8 });
            var b = new Button
            {
                Content = inner,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 10)
            };
            // The card's own action runs before Close, so its choice is recorded when the dialog
            // ends.
            b.Click += (_, _) => { click(); w.Close(); };
            return b;
        }

        await w.ShowDialog(owner);
        // path is non-null only for Choice.Recent.
        return new Result(chosen, path!, showAgainNow);
    }
}
