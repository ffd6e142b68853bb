using System.Collections;
using Avalonia;
using Avalonia.Controls;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// The right-click menu over the page. What stands under the pointer comes first (a
/// punctuation fault, a misspelled word, a link, a comment, a picture, a table cell), then the
/// editing commands every place shares. Each entry runs the same command as its menu-bar
/// twin, so MenuParity can hold the two together.
/// </summary>
public partial class MainWindow
{
    internal ContextMenu BuildContextMenu(DocPosition pos, string? misspelled = null)
    {
        var ed = View.Editor;
        var menu = new ContextMenu();
        void Add(Control c) => menu.Items.Add(c);
        void Gap() { if (menu.Items.Count > 0 && menu.Items[^1] is not Separator) Add(new Separator()); }

        // A punctuation fault: its message, the change it suggests, and leave it be.
        if (View.PunctuationIssueAt(pos) is { } issue)
        {
            Add(new SwMenuItem { Header = issue.Message, IsEnabled = false });
            if (issue.Replacement is { } fix)
                Add(Item(L.T("Change to “{0}”", fix), () =>
                {
                    ed.SetSelection(new DocPosition(pos.Paragraph, issue.Start), new DocPosition(pos.Paragraph, issue.Start + issue.Length));
                    ed.InsertText(fix, false);
                    View.InvalidateVisual(); View.Focus();
                }));
            Add(Item(L.T("Ignore This Mark"), () => { View.IgnorePunctuation(issue); View.Focus(); }));
        }

        // A misspelled word: the checker's suggestions, then ignore it or add it to the dictionary.
        string? word = misspelled ?? View.MisspelledWordAt(pos);
        if (word != null && View.MisspelledRangeAt(pos) is (var from, var to))
        {
            Gap();
            var checker = View.SpellChecker;
            var suggestions = (View.MisspelledLanguageAt(pos) is { } lang ? checker.Suggest(word, lang) : checker.Suggest(word)).Take(6).ToList();
            foreach (var s in suggestions)
                Add(Item(s, () => { ed.SetSelection(from, to); ed.InsertText(s, false); View.InvalidateVisual(); View.Focus(); }));
            if (suggestions.Count == 0) Add(new SwMenuItem { Header = L.T("(no suggestions)"), IsEnabled = false });
            Add(Item(L.T("Ignore All"), () => { View.IgnoreWord(word); View.Focus(); }));
            Add(Item(L.T("Add to Dictionary"), () => { View.SpellChecker.Add(word); View.ClearSpellingCache(); View.Focus(); }));
        }

        if (ed.HyperlinkAtCaret() is { } url)
        {
            Gap();
            Add(Item(L.T("Open Link  ({0})", url), () => OpenLink(url)));
            Add(Item(L.T("Edit Link…"), () => Go(HyperlinkAsync, L.T("Hyperlink"))));
            Add(Item(L.T("Remove Link"), () =>
            {
                // The whole link is taken, so none of its words keeps the address.
                if (ed.SelectHyperlinkAtCaret()) ed.SetHyperlink(null);
                View.InvalidateVisual(); View.Focus();
            }));
        }

        if (ed.CommentsAtCaret() is { Count: > 0 } ids
            && ed.Document.Comments.FirstOrDefault(c => c.Id == ids[0]) is { } comment)
        {
            Gap();
            Add(Item(L.T("Repl_y to the Comment at the Caret…"), () => Go(ReplyToCommentAsync, L.T("Reply"))));
            Add(Item(L.T("Mark this comment as _done"), () => ToggleCommentDone(comment.Id)));
            Add(Item(L.T("_Edit this comment  ({0})…", comment.Author), () => Go(EditCommentAsync, L.T("Comment"))));
            Add(Item(L.T("_Delete this comment"), DeleteCommentAtCaret));
        }

        if (ed.PictureAtCaret() is not null || ed.FloatingPictureAtCaret() is not null)
        {
            Gap();
            Add(Item(L.T("Picture — size, wrapping and description…"), () => Go(PictureSizeAsync, L.T("Picture"))));
            Add(Sub(L.T("Text Wrapping"), WrapItems()));
        }

        if (ed.Cell != null)
        {
            Gap();
            Add(Sub(L.T("Insert"),
                Item(L.T("Insert Row _Above"), () => TableSays(ed.InsertTableRow(true), NotInTable)),
                Item(L.T("Insert _Row Below"), () => TableSays(ed.InsertTableRow(false), NotInTable)),
                Item(L.T("Insert Column to the _Left"), () => TableSays(ed.InsertTableColumn(true), NotInGrid)),
                Item(L.T("Insert _Column to the Right"), () => TableSays(ed.InsertTableColumn(false), NotInGrid))));
            Add(Sub(L.T("Delete"),
                Item(L.T("_Delete Row"), () => TableSays(ed.DeleteTableRow(), NotInTable)),
                Item(L.T("Delete Colu_mn"), () => TableSays(ed.DeleteTableColumn(), NotInGrid)),
                Item(L.T("Delete _Table"), () => TableSays(ed.DeleteTable(), NotInTable))));
            Add(Item(L.T("Merge with Cell to the Right"), () => TableSays(ed.MergeCellRight(),
                L.T("Put the cursor in a table cell that has a cell to its right."))));
            Add(Item(L.T("Split Table Here"), () => TableSays(ed.SplitTable(),
                L.T("Put the cursor in a table first: the split falls above the cursor's row, and in the first row it puts an empty line above the table."))));
            Add(Item(L.T("Distribute Columns Evenly"), () => TableSays(ed.DistributeColumnsEvenly(), NotInTable)));
            Add(Item(L.T("Repeat as Header Row (this row and those above)"), () => TableSays(ed.ToggleHeaderRow(), NotInTable)));
        }

        // What every place offers. Select All follows Paste Text Only, as Word users expect.
        Gap();
        Add(Item(L.T("Cut"), () => CutAsync()));
        Add(Item(L.T("Copy"), () => CopyAsync()));
        Add(Item(L.T("Paste"), () => PasteAsync()));
        Add(Item(L.T("Paste Text Only (no formatting)"), () => Go(PasteTextOnlyAsync, L.T("Paste text only"))));
        Add(Item(L.T("Select _All"), () => { ed.SelectAll(); View.InvalidateVisual(); }));
        Add(new Separator());
        Add(Item(L.T("Font…"), () => new FontDialog(View).ShowDialog(this)));
        Add(Item(L.T("Paragraph…"), () => new ParagraphDialog(View).ShowDialog(this)));
        Add(Item(L.T("Borders and Shading…"), () => Go(BordersAsync, L.T("Borders and shading"))));
        Add(Item(L.T("Tabs…"), () => Go(TabsAsync, L.T("Tabs"))));
        Add(new Separator());
        Add(Item(L.T("Hyperlink…"), () => Go(HyperlinkAsync, L.T("Hyperlink"))));
        Add(Item(L.T("New Comment…"), () => Go(NewCommentAsync, L.T("Comment"))));
        return menu;
    }

    /// The ways text can meet the picture at the caret; None puts it back in line.
    private Control[] WrapItems()
    {
        MenuItem Wrap(string header, WrapKind kind) => Item(header, () =>
        {
            if (View.Editor.SetPictureWrap(kind, View.Editor.PictureRoom().Item1)) { View.Relayout(); View.InvalidateVisual(); }
            else SetMessage(L.T("Put the cursor on a picture first."));
            View.Focus();
        });
        return
        [
            Wrap(L.T("In Line with Text"), WrapKind.None),
            Wrap(L.T("Square"), WrapKind.Square),
            Wrap(L.T("Tight"), WrapKind.Tight),
            Wrap(L.T("Through"), WrapKind.Through),
            Wrap(L.T("Top and Bottom"), WrapKind.TopAndBottom),
            Wrap(L.T("Behind Text"), WrapKind.Behind),
            Wrap(L.T("In Front of Text"), WrapKind.InFront),
        ];
    }

    /// The picture's layout button: the wrapping choices, and the size and position dialogs,
    /// in a menu under the button.
    private void ShowLayoutOptions(Point at)
    {
        var menu = new ContextMenu();
        foreach (var c in WrapItems()) menu.Items.Add(c);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(L.T("Picture — size, wrapping and description…"), () => Go(PictureSizeAsync, L.T("Picture"))));
        menu.Items.Add(Item(L.T("Picture Position…"), () => Go(PicturePositionAsync, L.T("Picture Position"))));
        OpenContextMenu(menu, at);
    }

    /// Every entry of a menu, submenus included, under its path ("Insert ▸ Table ▸ Delete Row"),
    /// with its shortcut and whether it is greyed out: the record --functions keeps of each menu.
    internal static SortedDictionary<string, string> DescribeItems(IEnumerable items)
    {
        var found = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Walk(IEnumerable level, string path)
        {
            foreach (var o in level)
            {
                if (o is not MenuItem mi) continue;
                string name = DialogNames.Clean(MenuParity.HeaderText(mi.Header)) ?? "";
                if (name.Length == 0) continue;
                string here = path.Length == 0 ? name : path + " ▸ " + name;
                if (mi.ItemCount > 0) { Walk(mi.Items, here); continue; }
                string what = mi.InputGesture?.ToString() ?? mi.HotKey?.ToString() ?? "";
                if (!mi.IsEnabled) what = (what + " (greyed out)").Trim();
                // A name standing twice under one path keeps both, numbered.
                string key = here;
                for (int k = 2; found.ContainsKey(key); k++) key = here + " (" + k + ")";
                found[key] = what;
            }
        }
        Walk(items, "");
        return found;
    }
}
