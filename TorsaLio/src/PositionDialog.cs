/*
 * Builds a modal dialog that edits a floating picture's horizontal and vertical placement and
 * returns the chosen settings. Each axis gets two radio-button rows: an alignment combo with a
 * reference combo, or an offset box with its own reference combo. The rows are prefilled from the
 * given FloatingFrame. On OK the offsets are parsed, the checked row on each axis decides
 * alignment and reference, and the result is stored in a captured local that the awaited Show call
 * returns once the window closes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TorsaLio.UI;

/// <summary>The dialog behind the Position command, which sets where a floating picture sits. The
/// horizontal and vertical axes each choose independently. One choice is an alignment (left / centred /
/// right / inside / outside, or top / centred / bottom) relative to a reference. The other is an absolute
/// offset measured from a reference. Relative to the paragraph, the picture moves with its text. Relative
/// to the page or the margin, it stays put on the page.</summary>
public static class PositionDialog
{
    /// <param name="HOffset">The absolute offset, in points, when <see cref="HAlign"/> is none;
    /// otherwise 0.</param>
    public sealed record Result(FrameRef HRef, FrameAlign HAlign, double HOffset, FrameRef VRef, FrameAlign VAlign, double VOffset);

    /// <summary>
    /// Array order is the reference combos' item order, so a combo's SelectedIndex indexes straight
    /// back into this array on OK. The names are passed through L.T only when they are shown.
    /// </summary>
    private static readonly (string, FrameRef)[] HRefs =
    {
        (L.N("Margin"), FrameRef.Margin), (L.N("Page"), FrameRef.Page), (L.N("Column"), FrameRef.Column), (L.N("Character"), FrameRef.Character),
    };
    /// <summary>
    /// Paragraph comes first, so it is what index 0 and the fallback clamps at 84 and 132 pick on
    /// the vertical axis.
    /// </summary>
    private static readonly (string, FrameRef)[] VRefs =
    {
        (L.N("Paragraph (moves with the text)"), FrameRef.Paragraph), (L.N("Margin"), FrameRef.Margin),
        (L.N("Page"), FrameRef.Page), (L.N("Line"), FrameRef.Line),
    };

    /// <summary>Asks for the picture's position and returns it, or null if the user cancelled.</summary>
    public static async Task<Result?> Show(Window owner, FloatingFrame f)
    {
        // Stays null unless OK succeeds, so closing by Cancel or the title bar returns null.
        Result? chosen = null;
        var root = Ui.Column();

        // Horizontal.
        root.Children.Add(new TextBlock { Text = L.T("Horizontal"), FontWeight = FontWeight.SemiBold });
        // Any other value, such as None or a vertical-only value like Top, starts the axis with
        // the absolute-position radio checked.
        bool hAlign = f.HAlign is FrameAlign.Left or FrameAlign.Center or FrameAlign.Right or FrameAlign.Inside or FrameAlign.Outside;
        var hAlignRadio = new RadioButton { Content = L.T("Alignment"), GroupName = "h", IsChecked = hAlign, MinWidth = 150 };
        var hAlignBox = new ComboBox
        {
            ItemsSource = new[] { L.T("Left"), L.T("Centred"), L.T("Right"), L.T("Inside"), L.T("Outside") },
            SelectedIndex = f.HAlign switch { FrameAlign.Center => 1, FrameAlign.Right => 2, FrameAlign.Inside => 3, FrameAlign.Outside => 4, _ => 0 },
            Width = 110,
        };
        // FindIndex gives -1 for a reference missing from HRefs, such as Paragraph, and the clamp
        // turns that into Margin. Both reference combos on this axis start from the same index.
        int hRefIndex = Math.Max(0, Array.FindIndex(HRefs, x => x.Item2 == f.HRef));
        var hAlignRef = new ComboBox { ItemsSource = HRefs.Select(x => L.T(x.Item1)).ToArray(), SelectedIndex = hRefIndex, Width = 120 };
        var hAbsRadio = new RadioButton { Content = L.T("Absolute position"), GroupName = "h", IsChecked = !hAlign, MinWidth = 150 };
        // The box is prefilled from the frame's offset even when alignment is active, so switching
        // radios shows the existing offset.
        var hAbsBox = Ui.Box(Ui.Len(f.HOffset), 80);
        var hAbsRef = new ComboBox { ItemsSource = HRefs.Select(x => L.T(x.Item1)).ToArray(), SelectedIndex = hRefIndex, Width = 120 };
        // These accessible names label the combos and the box for assistive tools, since the
        // visible text sits in separate controls.
        AutomationProperties.SetName(hAlignBox, L.T("Horizontal alignment"));
        AutomationProperties.SetName(hAlignRef, L.T("Horizontal alignment relative to"));
        AutomationProperties.SetName(hAbsBox, L.T("Horizontal position ({0})", Ui.U));
        AutomationProperties.SetName(hAbsRef, L.T("Horizontal position measured from"));
        var hAlignRow = Ui.Row();
        hAlignRow.Children.Add(hAlignRadio);
        hAlignRow.Children.Add(hAlignBox);
        hAlignRow.Children.Add(Ui.Label(L.T("relative to")));
        hAlignRow.Children.Add(hAlignRef);
        var hAbsRow = Ui.Row();
        hAbsRow.Children.Add(hAbsRadio);
        hAbsRow.Children.Add(hAbsBox);
        hAbsRow.Children.Add(Ui.Label(L.T("({0}) to the right of", Ui.U)));
        hAbsRow.Children.Add(hAbsRef);
        root.Children.Add(hAlignRow);
        root.Children.Add(hAbsRow);

        // Vertical.
        root.Children.Add(new TextBlock { Text = L.T("Vertical"), FontWeight = FontWeight.SemiBold });
        bool vAlign = f.VAlign is FrameAlign.Top or FrameAlign.Center or FrameAlign.Bottom;
        var vAlignRadio = new RadioButton { Content = L.T("Alignment"), GroupName = "v", IsChecked = vAlign, MinWidth = 150 };
        var vAlignBox = new ComboBox
        {
            ItemsSource = new[] { L.T("Top"), L.T("Centred"), L.T("Bottom") },
            SelectedIndex = f.VAlign switch { FrameAlign.Center => 1, FrameAlign.Bottom => 2, _ => 0 },
            Width = 110,
        };
        // Same clamp as horizontally: a reference not in VRefs, such as Column, starts as
        // Paragraph.
        int vRefIndex = Math.Max(0, Array.FindIndex(VRefs, x => x.Item2 == f.VRef));
        var vAlignRef = new ComboBox { ItemsSource = VRefs.Select(x => L.T(x.Item1)).ToArray(), SelectedIndex = vRefIndex, Width = 230 };
        var vAbsRadio = new RadioButton { Content = L.T("Absolute position"), GroupName = "v", IsChecked = !vAlign, MinWidth = 150 };
        var vAbsBox = Ui.Box(Ui.Len(f.VOffset), 80);
        var vAbsRef = new ComboBox { ItemsSource = VRefs.Select(x => L.T(x.Item1)).ToArray(), SelectedIndex = vRefIndex, Width = 230 };
        AutomationProperties.SetName(vAlignBox, L.T("Vertical alignment"));
        AutomationProperties.SetName(vAlignRef, L.T("Vertical alignment relative to"));
        AutomationProperties.SetName(vAbsBox, L.T("Vertical position ({0})", Ui.U));
        AutomationProperties.SetName(vAbsRef, L.T("Vertical position measured from"));
        var vAlignRow = Ui.Row();
        vAlignRow.Children.Add(vAlignRadio);
        vAlignRow.Children.Add(vAlignBox);
        vAlignRow.Children.Add(Ui.Label(L.T("relative to")));
        vAlignRow.Children.Add(vAlignRef);
        var vAbsRow = Ui.Row();
        vAbsRow.Children.Add(vAbsRadio);
        vAbsRow.Children.Add(vAbsBox);
        vAbsRow.Children.Add(Ui.Label(L.T("({0}) below", Ui.U)));
        vAbsRow.Children.Add(vAbsRef);
        root.Children.Add(vAlignRow);
        root.Children.Add(vAbsRow);
        root.Children.Add(new TextBlock
        {
            Text = L.T("Relative to the paragraph, the picture moves with its text; relative to the page or the margins it " +
                "stays put on the page — Word's \"move object with text\" and \"lock anchor\" are these two choices."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 600, Opacity = 0.8,
        });

        // Shown under the controls to report a number the OK handler could not accept.
        var problem = Ui.Problem();
        root.Children.Add(problem);

        // Declared before the buttons so their handlers can capture it. It is assigned at 138,
        // before any click can happen.
        Window? w = null;
        root.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () =>
            {
                // Both boxes are read between BeginNumbers and NumberProblem, even on an axis that
                // uses alignment. If a message comes back, it is shown and the handler returns
                // with the dialog still open and chosen unset.
                Ui.BeginNumbers();
                double hOffset = Ui.PtOf(hAbsBox, f.HOffset);
                double vOffset = Ui.PtOf(vAbsBox, f.VOffset);
                if (Ui.NumberProblem() is { } bad) { problem.Text = bad; return; }
                // The index-to-value mapping must match the item order at 48. Index 0 or no
                // selection (-1) gives Left.
                FrameAlign ha = hAlignRadio.IsChecked == true ? hAlignBox.SelectedIndex switch
                {
                    1 => FrameAlign.Center, 2 => FrameAlign.Right, 3 => FrameAlign.Inside, 4 => FrameAlign.Outside, _ => FrameAlign.Left,
                } : FrameAlign.None;
                FrameAlign va = vAlignRadio.IsChecked == true ? vAlignBox.SelectedIndex switch
                {
                    1 => FrameAlign.Center, 2 => FrameAlign.Bottom, _ => FrameAlign.Top,
                } : FrameAlign.None;
                // The reference comes from whichever row's radio is checked. For example, absolute
                // horizontal with hAbsRef at index 1 gives Page. Math.Max turns a -1 selection
                // into entry 0.
                FrameRef href = HRefs[Math.Max(0, hAlignRadio.IsChecked == true ? hAlignRef.SelectedIndex : hAbsRef.SelectedIndex)].Item2;
                FrameRef vref = VRefs[Math.Max(0, vAlignRadio.IsChecked == true ? vAlignRef.SelectedIndex : vAbsRef.SelectedIndex)].Item2;
                // Offsets are kept only on an axis with no alignment and are zeroed otherwise, as
                // the Result record documents.
                chosen = new Result(href, ha, ha == FrameAlign.None ? hOffset : 0, vref, va, va == FrameAlign.None ? vOffset : 0);
                // Closing the window completes the ShowDialog await at 139, which then returns
                // chosen.
                w!.Close();
            }, isDefault: true),
            Ui.Button(L.T("Cancel"), () => w!.Close(), isDefault: false)));

        w = Ui.Dialog(L.T("Picture Position"), 660, root);
        await w.ShowDialog(owner);
        return chosen;
    }
}
