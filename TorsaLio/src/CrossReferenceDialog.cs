using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// Insert → Cross-reference: a real Word cross-reference, which is a <i>field</i> —
/// <c>REF bm</c> / <c>PAGEREF bm</c> / <c>NOTEREF fn</c> — that points at something that already
/// exists, a piece of bookmarked text, a heading, a footnote or an endnote. The point is that the
/// page number, the text or the number is read out of the document and stays right as the pages
/// move, where a typed "see page 4" rots.
///
/// Putting a bookmark on a heading by hand was already possible; what was missing is the one place
/// that lists "here is what you can refer to", which turns a bookmark name from something the
/// author has to invent and remember into something chosen from the list of real headings.
/// A target needs a name to point at, so when the chosen thing has none yet (a plain heading, a
/// footnote) the dialog makes a fresh <c>_Ref</c> name and drops that bookmark on the target at once.
/// </summary>
public static class CrossReferenceDialog
{
    public static async Task Show(Window owner, DocumentView view, Action<string> status)
    {
        var ed = view.Editor;
        var doc = ed.Document;
        // InsertField refuses these places as well; checking first saves the user from filling in
        // the dialog for nothing.
        if (ed.Cell is not null || ed.Band is not null)
        {
            await MessageDialog.Show(owner, L.T("Cross-reference"),
                L.T("Put the cursor in the body text first — a cross-reference cannot go in a table cell, a header or a note yet."),
                MessageDialog.Buttons.Ok);
            return;
        }

        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A cross-reference is a field: it reads the page, the text or the number of what it points at, and follows it as the pages move."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520,
        });

        var type = new ComboBox { Width = 200 };
        var kinds = new[] { L.T("Bookmark"), L.T("Heading"), L.T("Footnote"), L.T("Endnote") };
        type.ItemsSource = kinds;
        type.SelectedIndex = 0;

        var refTo = new ComboBox { Width = 220 };

        var hyperlink = Ui.Check(L.T("Insert as a link to it"), true);

        // What can be pointed at, under the chosen kind. Each entry keeps where it is, in whatever
        // coordinates fit the kind: a bookmark is text, a footnote / endnote is a <see cref="Footnote"/>.
        var targets = new List<(string Label, string Name, int Para, int Offset, int Length, Footnote? Note)>();

        var list = new ListBox { Height = 200, Width = 500 };
        Avalonia.Automation.AutomationProperties.SetName(list, L.T("What to refer to"));

        void SetKind()
        {
            // Notes have no text to quote, so they offer the note number instead of a text option.
            refTo.ItemsSource = type.SelectedIndex >= kinds.Length - 2
                ? new[] { L.T("Note number"), L.T("Page number"), L.T("Above / below") }
                : new[]
                {
                    type.SelectedIndex == 1 ? L.T("Heading text") : L.T("Bookmark text"),
                    L.T("Page number"), L.T("Above / below"),
                };
            refTo.SelectedIndex = 0;
        }

        void ListTargets()
        {
            targets.Clear();
            switch (type.SelectedIndex)
            {
                case 0:
                    foreach (var (name, para, off) in ed.Bookmarks())
                    {
                        var text = doc.Paragraphs[para].Text;
                        // The offset is clamped so a bookmark past the end of its paragraph still
                        // gives a label instead of throwing; at most 60 characters are shown.
                        var at = Math.Clamp(off, 0, text.Length);
                        targets.Add((name + "    —  " + text[at..Math.Min(text.Length, at + 60)],
                            name, para, off, 0, null));
                    }
                    break;
                case 1:
                    // A pointed-at heading needs a bookmark for the reference to point at; headings
                    // with none are listed too and get one when chosen.
                    for (var i = 0; i < doc.Paragraphs.Count; i++)
                    {
                        var p = doc.Paragraphs[i];
                        var level = doc.Styles.OutlineLevel(p.StyleId);
                        // Only outline levels 1 to 9 count as headings, and an empty heading has
                        // nothing to bookmark.
                        if (level < 1 || level > 9 || p.Length == 0) continue;
                        // Only a bookmark spanning the whole paragraph counts; a partial one would
                        // make REF return only part of the heading.
                        var named = BookmarkAt(p, 0, p.Length);
                        // Each level below 1 adds three spaces, so a level-3 heading is indented
                        // by six.
                        targets.Add(((new string(' ', (level - 1) * 3)) + p.Text.Trim(),
                            named, i, 0, p.Length, null));
                    }
                    break;
                case 2:
                case 3:
                    var wantEnd = type.SelectedIndex == kinds.Length - 1;
                    for (var i = 0; i < doc.Paragraphs.Count; i++)
                    {
                        // pos is the sum of the lengths of the runs before this one, i.e. the
                        // reference mark's offset; the mark takes one character.
                        int pos = 0;
                        foreach (var run in doc.Paragraphs[i].Runs)
                        {
                            if (run.Kind == RunKind.FootnoteRef && run.Note is { } fn && fn.IsEndnote == wantEnd)
                            {
                                // The start of the note's text, so the list reads by what it says.
                                var body = string.Join(" ", fn.Paragraphs.Select(np => np.Text)).Trim();
                                // The label quotes at most 70 characters of the note's paragraphs
                                // joined by spaces.
                                targets.Add((fn.Mark + "    " + body[..Math.Min(body.Length, 70)],
                                    BookmarkAt(doc.Paragraphs[i], pos, 1), i, pos, 1, fn));
                            }
                            pos += run.Length;
                        }
                    }
                    break;
            }
            list.ItemsSource = targets.Select(t => t.Label).ToList();
            if (targets.Count > 0) list.SelectedIndex = 0;
        }

        SetKind();
        ListTargets();

        type.SelectionChanged += (_, _) => { SetKind(); ListTargets(); };

        panel.Children.Add(Ui.Row(12).Also(r =>
        {
            r.Children.Add(Ui.Labeled(L.T("Refer to:"), type));
            r.Children.Add(Ui.Labeled(L.T("Insert:"), refTo));
        }));
        panel.Children.Add(hyperlink);
        panel.Children.Add(list);

        var problem = Ui.Problem();
        panel.Children.Add(problem);

        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Insert"), () =>
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= targets.Count)
                {
                    problem.Text = L.T("Choose what to refer to.");
                    return;
                }
                var t = targets[list.SelectedIndex];
                // Name is null when the target has no bookmark exactly covering it; the empty
                // string then means "make one".
                var name = t.Name ?? "";
                // Making a bookmark moves the selection onto the target, so the cursor is kept
                // here and put back; the field must go where the user was, not on the target.
                var saved = ed.Selection.Clone();
                if (name.Length == 0)
                {
                    // The name is "_Ref" plus the last nine digits of the current UTC tick count,
                    // e.g. ticks 638400000123456789 give "_Ref123456789".
                    name = "_Ref" + (DateTime.UtcNow.Ticks % 1_000_000_000);
                    ed.SetSelection(new DocPosition(t.Para, t.Offset), new DocPosition(t.Para, t.Offset + t.Length));
                    // On failure the selection is restored before returning, so the document is
                    // left where the user had it.
                    if (!ed.InsertBookmark(name))
                    {
                        ed.SetSelection(saved.Start, saved.End);
                        problem.Text = L.T("The bookmark for it could not be made.");
                        return;
                    }
                    ed.SetSelection(saved.Start, saved.End);
                }
                // Indexes 2 and 3 of kinds are the note kinds, so the order of that array must
                // match the cases in ListTargets and SetKind.
                var asNote = type.SelectedIndex >= kinds.Length - 2;
                var hasFmt = hyperlink.IsChecked == true ? " \\h" : "";
                // In both switches index 0 is the number or the text, 1 the page and anything else
                // the relative position (\p); \f gives the note mark its note formatting and \h
                // makes the result a link.
                var code = asNote
                    ? refTo.SelectedIndex switch
                    {
                        0 => $"NOTEREF {name} \\f" + hasFmt,
                        1 => $"PAGEREF {name}" + hasFmt,
                        _ => $"NOTEREF {name} \\p" + hasFmt,
                    }
                    : refTo.SelectedIndex switch
                    {
                        0 => $"REF {name}" + hasFmt,
                        1 => $"PAGEREF {name}" + hasFmt,
                        _ => $"REF {name} \\p" + hasFmt,
                    };
                if (!ed.InsertField(code, "…"))
                {
                    problem.Text = L.T("A field cannot go there — put the cursor in the body text, outside tables, headers and notes.");
                    return;
                }
                // w is assigned before the dialog is shown, so it is set by the time a button can
                // be clicked.
                w!.Close();
                // The field was inserted with "…" as its result, so a relayout is needed for the
                // real text, page or number to appear.
                view.Relayout();
                view.InvalidateVisual();
                view.Focus();
                status(L.T("Cross-reference inserted: {0}", code));
            }, true),
            Ui.Button(L.T("Cancel"), () => w!.Close(), false)));

        w = Ui.Dialog(L.T("Cross-reference"), 560, panel);
        await w.ShowDialog(owner);
    }

    /// <summary>The first bookmark that starts at <c>offset</c> and ends at <c>offset+length</c>, or null if none.</summary>
    internal static string? BookmarkAt(Paragraph p, int offset, int length)
    {
        foreach (var m in p.BookmarkMarks)
        {
            if (!m.IsStart || m.Offset != offset) continue;
            // Start and end must share the name and enclose exactly the given span.
            var end = p.BookmarkMarks.Any(o => o.IsStart == false && o.Name == m.Name && o.Offset == offset + length);
            if (end) return m.Name;
        }
        return null;
    }

    /// <summary>
    /// Lets a control be filled in inside an expression, as the row above is.
    /// </summary>
    internal static T Also<T>(this T c, Action<T> f) { f(c); return c; }
}
