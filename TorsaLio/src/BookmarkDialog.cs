/*
 * Runs a modal dialog over the editor's bookmarks, in which the Add, Go To and Delete buttons all
 * act on the trimmed name in the one text box. Picking a list entry copies its name into that box.
 * Add and Delete change the document through the editor, then rebuild the list so it matches. Go
 * To closes the window and brings the caret into view. Refusals and unknown names are shown in the
 * problem line while the dialog stays open, and the status callback reports each add and delete.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// Bookmarks: named places, or the selected text, that a link, a cross-reference or
/// Go To can find.
///
/// The dialog adds one by the name typed, lists the document's bookmarks with the
/// text each one marks, goes to one by its name, and deletes one.
/// </summary>
public static class BookmarkDialog
{
    public static async Task Show(Window owner, DocumentView view, Action<string> status)
    {
        var ed = view.Editor;

        var panel = Ui.Column();
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A bookmark names a place, or the selected text, so a link, a cross-reference or "
                       + "Go To can find it. A name starts with a letter and has no spaces."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 440
        });

        var nameBox = Ui.Box("", 240);
        Avalonia.Automation.AutomationProperties.SetName(nameBox, L.T("Bookmark name"));

        var list = new ListBox { Height = 160, Width = 440 };
        Avalonia.Automation.AutomationProperties.SetName(list, L.T("Bookmarks in this document"));

        // Turns each bookmark into one string: its name, a separator, and up to 40 characters of
        // its paragraph from the bookmark's offset, trimmed.
        void refresh()
        {
            var lines = ed.Bookmarks().Select(b =>
            {
                string text = ed.Document.Paragraphs[b.Paragraph].Text;
                // Clamping keeps the slice in range, so an offset past the end gives an empty
                // preview; offset 50 in a 30-character paragraph gives start 30 and the slice
                // 30..30.
                int start = Math.Clamp(b.Offset, 0, text.Length);
                return b.Name + "    —  " + text[start..Math.Min(text.Length, start + 40)].Trim();
            }).ToList();
            list.ItemsSource = lines;
        }
        refresh();

        list.SelectionChanged += (_, _) =>
        {
            // The name is everything before the separator that refresh put after it.
            if (list.SelectedItem is string line) nameBox.Text = line.Split("    —")[0];
        };

        panel.Children.Add(Ui.Labeled(L.T("Bookmark name:"), nameBox));
        panel.Children.Add(list);
        var problem = Ui.Problem();
        panel.Children.Add(problem);

        // A null box text is read as empty, and spaces at either end are dropped before every
        // lookup.
        string typed() => (nameBox.Text ?? "").Trim();

        // Declared before the buttons so their handlers can close the window once Ui.Dialog
        // assigns it; the ?. covers a click before that.
        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Add"), () =>
            {
                // The editor answers with a refusal reason, where None means the bookmark was
                // inserted.
                var refused = ed.TryInsertBookmark(typed());
                if (refused == Editor.BookmarkRefusal.None)
                {
                    refresh(); problem.Text = "";
                    status(L.T("Bookmark “{0}” added.", typed()));
                    // The document has changed, so the view is laid out again before it is
                    // repainted.
                    view.Relayout(); view.InvalidateVisual();
                }
                else problem.Text = refused switch
                {
                    Editor.BookmarkRefusal.EmptyName => L.T("Give the bookmark a name."),
                    Editor.BookmarkRefusal.BadName =>
                        L.T("A name starts with a letter and has only letters, digits and underscores, up to 40."),
                    Editor.BookmarkRefusal.InCell =>
                        L.T("A bookmark cannot be put inside a table cell yet — put the cursor in the text "
                            + "outside the table."),
                    _ =>
                        L.T("A bookmark cannot be put in a header, a footer or a note — put the cursor in the body text.")
                };
            }, true),
            Ui.Button(L.T("Go To"), () =>
            {
                if (ed.GoToBookmark(typed()))
                {
                    // The dialog closes first, so the caret scroll and the focus land on the
                    // document view.
                    w?.Close();
                    view.EnsureCaretVisible();
                    view.InvalidateVisual();
                    view.Focus();
                }
                else problem.Text = L.T("There is no bookmark of that name.");
            }),
            Ui.Button(L.T("Delete"), () =>
            {
                if (ed.RemoveBookmark(typed()))
                {
                    // The list is rebuilt only when something was removed.
                    refresh();
                    status(L.T("Bookmark “{0}” deleted.", typed()));
                }
                else problem.Text = L.T("There is no bookmark of that name.");
            }),
            Ui.Button(L.T("Close"), () => w?.Close())));

        w = Ui.Dialog(L.T("Bookmark"), 500, panel);
        // Show finishes only when the window closes, by any of its buttons or otherwise.
        await w.ShowDialog(owner);
    }
}
