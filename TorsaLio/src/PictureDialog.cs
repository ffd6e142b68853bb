/*
 * Runs a modal dialog that sets a picture's size, text wrapping and description, and returns them
 * as a Size record, or null when nothing was applied. The width and height boxes are tied through
 * the ratio taken at opening, so while the Keep box is checked, editing one rewrites the other. A
 * syncing flag stops the two change handlers from setting off each other, and the size buttons
 * write both boxes under that flag. The wrap list and its notes come from PictureWraps, and the
 * final wrap goes through PictureWraps.Chosen together with the index the dialog opened at. Apply
 * checks the numbers before it builds the record and closes.
 */
using Avalonia.Controls;

using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Editing;

namespace TorsaLio.UI;

/// <summary>
/// How a picture is placed: its size on the page, how the text runs around it, and
/// the text a reader who cannot see it is told instead.
///
/// Width and height keep their proportions unless that is switched off. The size can
/// be fitted to the text column or set back to the picture's own size.
///
/// <para>The wrapping choices and the note shown for each come from the model's list
/// of wraps.</para>
///
/// <para>The description is what a reader who cannot see the picture is told instead.
/// A picture may instead be marked decorative, which switches the description off.</para>
/// </summary>
public static class PictureDialog
{
    /// <summary>
    /// Lengths are in points, and Wrap holds whatever PictureWraps.Chosen returns, so it can be
    /// null.
    /// </summary>
    public sealed record Size(double WidthPt, double HeightPt, WrapKind? Wrap,
        string Description = "", bool Decorative = false);

    private static IReadOnlyList<(string Label, WrapKind Wrap, string Note)> Wraps =>
        PictureWraps.Choices;

    public static async Task<Size?> Show(Window owner, double widthPt, double heightPt,
                                         double columnPt, double naturalWidthPt, double naturalHeightPt,
                                         WrapKind wrap = WrapKind.None, string description = "",
                                         bool decorative = false)
    {
        // The ratio is width over height, and a height of zero or less gives 1.0 so no division
        // below is by zero; for 300 by 200 it is 1.5, and typing a width of 150 sets the height to
        // 100.
        double ratio = heightPt > 0 ? widthPt / heightPt : 1.0;

        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("How big this picture is on the page, how the text runs around it, "
                       + "and what it says to a reader who cannot see it."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420
        });

        var wBox = Ui.Box(Ui.Len(widthPt), 90);
        var hBox = Ui.Box(Ui.Len(heightPt), 90);
        var keep = Ui.Check(L.T("Keep the proportions"), true);
        // Set while one box is being written by code, so its TextChanged handler does not rewrite
        // the other box in turn.
        bool syncing = false;
        void fromWidth()
        {
            // A null IsChecked counts as unchecked here.
            if (syncing || keep.IsChecked != true) return;
            syncing = true; hBox.Text = Ui.Len(Ui.PtOf(wBox, widthPt) / ratio); syncing = false;
        }
        void fromHeight()
        {
            if (syncing || keep.IsChecked != true) return;
            syncing = true; wBox.Text = Ui.Len(Ui.PtOf(hBox, heightPt) * ratio); syncing = false;
        }
        wBox.TextChanged += (_, _) => fromWidth();
        hBox.TextChanged += (_, _) => fromHeight();
        // Writes both boxes under the flag, so neither is recomputed from the other.
        void set(double w, double h) { syncing = true; wBox.Text = Ui.Len(w); hBox.Text = Ui.Len(h); syncing = false; }

        panel.Children.Add(Ui.Labeled(L.T("Width ({0}):", Ui.U), wBox));
        panel.Children.Add(Ui.Labeled(L.T("Height ({0}):", Ui.U), hBox));
        panel.Children.Add(keep);

        var buttons = Ui.Row();
        // The width becomes the column width and the height follows the ratio: with a 432 pt
        // column and ratio 1.5, the height is 288 pt.
        buttons.Children.Add(Ui.Button(L.T("Fit to column"), () => set(columnPt, columnPt / ratio)));
        // Offered only when the picture's own width is known to be above zero.
        if (naturalWidthPt > 0)
            buttons.Children.Add(Ui.Button(L.T("Original size"), () => set(naturalWidthPt, naturalHeightPt)));
        panel.Children.Add(buttons);

        panel.Children.Add(new TextBlock
        {
            Text = L.T("The text column is {0} {1} wide. A picture wider than that is fitted to it when the "
                       + "page is laid out.", Ui.Len(columnPt), Ui.U),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420, Opacity = 0.8
        });

        var wrapNote = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420, Opacity = 0.8 };
        var wrapBox = new ComboBox { Width = 220 };
        foreach (var choice in Wraps) wrapBox.Items.Add(L.T(choice.Label));
        // Kept so that Chosen can compare the final selection with the one shown at opening.
        int openedAt = PictureWraps.IndexOf(wrap);
        wrapBox.SelectedIndex = openedAt;
        panel.Children.Add(Ui.Labeled(L.T("Text wrapping:"), wrapBox));
        void showWrap()
        {
            // SelectedIndex is -1 when nothing is selected, and then the note is blank.
            wrapNote.Text = wrapBox.SelectedIndex >= 0 && wrapBox.SelectedIndex < Wraps.Count
                ? L.T(Wraps[wrapBox.SelectedIndex].Note) : "";
        }
        wrapBox.SelectionChanged += (_, _) => showWrap();
        showWrap();
        panel.Children.Add(wrapNote);

        panel.Children.Add(new TextBlock
        {
            Text = L.T("Description — what a reader who cannot see the picture is told instead:"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420
        });
        // Disabled from the start when the picture opens as decorative, and the handler on the
        // checkbox below keeps it in step from then on.
        var descBox = new TextBox
        {
            Text = description, Width = 420, Height = 64,
            AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsEnabled = !decorative
        };
        Avalonia.Automation.AutomationProperties.SetName(descBox, L.T("Description (alternative text)"));
        panel.Children.Add(descBox);
        var deco = Ui.Check(L.T("This picture is decorative: it says nothing, and a screen reader skips it"),
                            decorative);
        deco.IsCheckedChanged += (_, _) => descBox.IsEnabled = deco.IsChecked != true;
        panel.Children.Add(deco);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Every picture needs one or the other: the accessible PDF and the EPUB warn about a "
                       + "picture that has neither."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420, Opacity = 0.8
        });

        var problem = Ui.Problem();
        panel.Children.Add(problem);

        Size? chosen = null; Window? w = null;
        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("Apply"), () =>
        {
            // BeginNumbers comes before the two reads and NumberProblem after them, and any
            // problem it reports keeps the dialog open with that message.
            Ui.BeginNumbers();
            double wpt = Ui.PtOf(wBox, widthPt), hpt = Ui.PtOf(hBox, heightPt);
            string? bad = Ui.NumberProblem();
            if (bad != null) { problem.Text = bad; return; }
            // Sizes of zero or less are refused here.
            if (wpt <= 0 || hpt <= 0) { problem.Text = L.T("Width and height must both be more than zero."); return; }
            // The trimmed description is returned even when the picture is marked decorative.
            chosen = new Size(wpt, hpt, PictureWraps.Chosen(openedAt, wrapBox.SelectedIndex),
                              (descBox.Text ?? "").Trim(), deco.IsChecked == true);
            w?.Close();
        }, true), Ui.Button(L.T("Cancel"), () => { chosen = null; w?.Close(); })));

        w = Ui.Dialog(L.T("Picture"), 470, panel);
        await w.ShowDialog(owner);
        // Still null unless Apply got this far, so closing the window by any other means acts like
        // Cancel.
        return chosen;
    }
}
