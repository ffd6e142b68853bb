/*
 * Lets the reader pick a kind of place, type a number, a bookmark name or a +n or −n step, and
 * moves there through the editor. Changing the list selection or the box text runs Refresh, which
 * updates the prompt, the bookmark suggestions and the label of the main button. Enter in the box,
 * the main button and Previous all run Go. Go hands the target, the text and the direction to
 * view.Editor.GoTo and turns the outcome it returns into a scroll or a status message. FocusBox
 * lets a caller bring an already open dialog back with the caret in the box.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>Ctrl+G. A list of what to go to, a box for which (or a +n or −n), and Previous, Go To and Close.
/// The view scrolls to the page a page number lands on — the caret may not be there, and a reader who has typed
/// a page number wants to see it.</summary>
public sealed class GoToDialog : Window
{
    /// <summary>
    /// Every GoToTarget in declaration order, so a row index in the list maps straight to a target.
    /// The list is built from this array with Name, which keeps rows and targets aligned.
    /// </summary>
    private static readonly GoToTarget[] Targets = System.Enum.GetValues<GoToTarget>();
    /// <summary>
    /// Any target without its own arm, caught by the discard arm, is shown as "Heading"; Ask below
    /// follows the same pattern.
    /// </summary>
    private static string Name(GoToTarget t) => t switch
    {
        GoToTarget.Page => L.T("Page"),
        GoToTarget.Section => L.T("Section"),
        GoToTarget.Line => L.T("Line"),
        GoToTarget.Bookmark => L.T("Bookmark"),
        GoToTarget.Comment => L.T("Comment"),
        GoToTarget.Footnote => L.T("Footnote"),
        GoToTarget.Endnote => L.T("Endnote"),
        GoToTarget.Field => L.T("Field"),
        GoToTarget.Table => L.T("Table"),
        GoToTarget.Graphic => L.T("Graphic"),
        _ => L.T("Heading"),
    };
    private static string Ask(GoToTarget t) => t switch
    {
        GoToTarget.Page => L.T("Enter page number:"),
        GoToTarget.Section => L.T("Enter section number:"),
        GoToTarget.Line => L.T("Enter line number:"),
        GoToTarget.Bookmark => L.T("Enter bookmark name:"),
        GoToTarget.Comment => L.T("Enter comment number:"),
        GoToTarget.Footnote => L.T("Enter footnote number:"),
        GoToTarget.Endnote => L.T("Enter endnote number:"),
        GoToTarget.Field => L.T("Enter field number:"),
        GoToTarget.Table => L.T("Enter table number:"),
        GoToTarget.Graphic => L.T("Enter graphic number:"),
        _ => L.T("Enter heading number:"),
    };

    /// <summary>
    /// Kept as a field only so that FocusBox can reach the box after the constructor returns.
    /// </summary>
    private readonly AutoCompleteBox _box;

    public GoToDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = L.T("Go To"); Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var what = new ListBox { ItemsSource = Targets.Select(Name).ToList(), SelectedIndex = 0, Width = 170, Height = 230 };
        AutomationProperties.SetName(what, L.T("Go to what:").TrimEnd(':'));
        var ask = new TextBlock();
        // MinimumPrefixLength 0 lets suggestions show even while the box is empty; StartsWith
        // keeps bookmark names that begin with what has been typed.
        var box = new AutoCompleteBox { Width = 290, MinimumPrefixLength = 0, FilterMode = AutoCompleteFilterMode.StartsWith };
        _box = box;
        var help = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 290, Opacity = 0.75,
            Text = L.T("Enter + and − to move from where you are. Example: +4 moves forward four. Leave the box empty for Previous and Next.") };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 290, Foreground = Brushes.Gray };
        // Stays null until the buttons are built, so Refresh checks it before setting the label.
        Button? goBtn = null;

        void Refresh()
        {
            // SelectedIndex is −1 when nothing is selected, and Math.Max turns that into the first
            // target rather than an out-of-range index.
            var t = Targets[Math.Max(0, what.SelectedIndex)];
            ask.Text = Ask(t);
            // Only bookmarks get suggestions; setting null clears any bookmark names left from an
            // earlier choice.
            box.ItemsSource = t == GoToTarget.Bookmark ? view.Editor.Bookmarks().Select(b => b.Name).ToList() : null;
            // An empty box steps to the next place, so the button reads Next; once text is typed
            // it reads Go To.
            if (goBtn is not null) goBtn.Content = string.IsNullOrWhiteSpace(box.Text) ? L.T("Next") : L.T("Go To");
            AutomationProperties.SetName(box, ask.Text.TrimEnd(':'));
        }
        void Go(bool backward)
        {
            var t = Targets[Math.Max(0, what.SelectedIndex)];
            // A null box text is passed as an empty string, which GoTo treats as a plain step in
            // the given direction.
            var (outcome, count, page) = view.Editor.GoTo(t, box.Text ?? "", backward, view.Layout);
            switch (outcome)
            {
                case GoToOutcome.Moved:
                    if (t == GoToTarget.Page && page >= 0) view.ScrollToPage(page);
                    else view.EnsureCaretVisible();
                    view.InvalidateVisual();
                    status.Text = "";
                    break;
                case GoToOutcome.NoneThere:
                    status.Text = L.T("The document has none of these.");
                    break;
                case GoToOutcome.OutOfRange:
                    // With an empty box, OutOfRange means the step ran past the first or last one. With
                    // text, the number was beyond the count.
                    status.Text = string.IsNullOrWhiteSpace(box.Text)
                        ? (backward ? L.T("There is none before this one.") : L.T("There is none after this one."))
                        : L.Tn(count, "There is no such place: the document has {0} of these.", "There is no such place: the document has {0} of these.");
                    break;
                // Any other outcome means the text was not understood. For bookmarks the name is
                // shown back in the message, trimmed of spaces.
                default:
                    status.Text = t == GoToTarget.Bookmark
                        ? L.T("There is no bookmark called “{0}”. Insert ▸ Bookmark… lists them.", (box.Text ?? "").Trim())
                        : L.T("Type a number, or + or − and a number.");
                    break;
            }
        }
        // Clears the old text and message so they are not carried over to the new target. Refresh
        // then sets the new prompt and suggestions.
        what.SelectionChanged += (_, _) => { status.Text = ""; box.Text = ""; Refresh(); };
        box.TextChanged += (_, _) => Refresh();
        // Handled marks Enter as used here, so it goes no further up the route after Go has run
        // once.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Go(false); e.Handled = true; } };

        var column = Ui.Column();
        column.Children.Add(ask);
        column.Children.Add(box);
        column.Children.Add(help);
        column.Children.Add(status);
        var body = Ui.Row(16);
        var left = Ui.Column();
        left.Children.Add(Ui.Label(L.T("Go to what:")));
        left.Children.Add(what);
        body.Children.Add(left);
        body.Children.Add(column);
        var stack = Ui.Column();
        stack.Children.Add(body);
        goBtn = Ui.Button(L.T("Next"), () => Go(false), isDefault: true);
        stack.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Previous"), () => Go(true)),
            goBtn,
            Ui.Button(L.T("Close"), Close)));
        Content = Ui.Scrolling(stack);
        // The first call fills the prompt and the button label for the initial selection.
        Refresh();
        Opened += (_, _) => box.Focus();
    }

    /// <summary>Brings the dialog to the front and puts the caret back in the box.</summary>
    public void FocusBox()
    {
        // Activate raises the window first, so the focus call lands in a window that is in front.
        Activate();
        _box.Focus();
    }
}
