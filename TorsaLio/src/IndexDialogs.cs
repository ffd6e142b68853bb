/*
 * Two Avalonia dialogs handle a document index. MarkEntryDialog collects a main entry, an optional
 * subentry and page-number options, then passes them to the editor's MarkIndexEntry or
 * MarkAllIndexEntries, relaying out the view after each call. While it is open it listens to the
 * editor's SelectionChanged and stops listening when it closes. IndexDialog collects layout
 * options for InsertIndex and closes with true only when the insert succeeds. Its AutoMark button
 * loads a chosen file, reads concordance rows from it and marks them through AutoMarkIndexEntries;
 * both dialogs report failures in a text block and stay open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio;
using TorsaLio.Editing;
using TorsaLio.L10n;

namespace TorsaLio.UI
{
    /// <summary>
    /// Marking an index entry: type the main entry, an optional subentry and
    /// the switches that set how the page number is presented. The window
    /// stays open between entries, and whatever is selected now is suggested
    /// as the next entry, so one session can mark the whole document.
    /// </summary>
    public sealed class MarkEntryDialog : Window
    {
        /// <summary>
        /// The say callback is called only by Mark All, with the finished status text; single marks
        /// update the status block alone.
        /// </summary>
        public MarkEntryDialog(DocumentView view, Action<string> say)
        {
            Ui.NameOnShow(this);
            Title = L.T("Mark Index Entry");
            Width = 460;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

            // A short selection on one line is suggested as the entry.
            string selection()
            {
                string s = view.Editor.SelectedText();
                // A selection over 200 characters or containing a line break yields an empty
                // string, so nothing is suggested; "  river " becomes "river".
                return s.Length > 200 || s.IndexOfAny(new[] { '\n', '\r' }) >= 0 ? "" : s.Trim();
            }
            _main = new TextBox { Width = 300, Text = selection() };
            TextBox sub = new TextBox { Width = 300 };
            var current = new RadioButton { Content = L.T("Current page"), IsChecked = true, GroupName = "idx" };
            var cross = new RadioButton { Content = L.T("Cross-reference:"), GroupName = "idx" };
            var crossText = new TextBox { Width = 220, Text = L.T("See ") };
            var range = new RadioButton { Content = L.T("Page range, bookmark:"), GroupName = "idx" };
            var bookmarks = view.Editor.Bookmarks().Select(b => b.Item1).ToList();
            // With no bookmarks the combo box has SelectedIndex -1 and is disabled, and the range
            // option below is disabled too, so a range can't be chosen without a bookmark.
            var bookmark = new ComboBox { ItemsSource = bookmarks, Width = 200, SelectedIndex = bookmarks.Count > 0 ? 0 : -1, IsEnabled = bookmarks.Count > 0 };
            Avalonia.Automation.AutomationProperties.SetName(bookmark, L.T("Bookmark"));
            Avalonia.Automation.AutomationProperties.SetName(crossText, L.T("Cross-reference:").TrimEnd(':'));
            if (bookmarks.Count == 0) range.IsEnabled = false;
            CheckBox bold = Ui.Check(L.T("Bold"), false), italic = Ui.Check(L.T("Italic"), false);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 420, MinHeight = 38, Foreground = Brushes.Gray };

            void mark()
            {
                string e = (_main.Text ?? "").Trim();
                if (e.Length == 0) { status.Text = L.T("Type the main entry, or select the words before opening this."); return; }
                // Only the checked option sends its value: the cross-reference text when
                // Cross-reference is chosen, the bookmark name when Page range is chosen,
                // otherwise null. Current page sends null for both. The subentry is passed as
                // typed, without trimming.
                bool ok = view.Editor.MarkIndexEntry(e, sub.Text,
                    cross.IsChecked == true ? crossText.Text : null,
                    range.IsChecked == true ? bookmark.SelectedItem as string : null,
                    bold.IsChecked == true, italic.IsChecked == true);
                // A false result from MarkIndexEntry is reported as a placement problem, and the
                // window stays open.
                status.Text = ok ? L.T("Marked “{0}”. Select the next words; this window stays open.", e)
                    : L.T("An index entry goes in the text, not in a header, a footer or a note.");
                // The layout is rebuilt and the view redrawn so the new mark shows at once.
                view.Relayout(); view.InvalidateVisual();
            }

            // The selection names what to find, the main entry names the
            // entry, every paragraph holding the words gets it.
            void markAll()
            {
                // Both values are needed: the main entry names the entry, and the selection, under
                // the same one-line, 200-character rule, names the words to search for.
                string e = (_main.Text ?? "").Trim(), find = selection();
                if (e.Length == 0 || find.Length == 0)
                {
                    status.Text = L.T("Mark All marks the selected words wherever they appear: select them first.");
                    return;
                }
                // Mark All passes no cross-reference or bookmark, so every found paragraph gets a
                // current-page entry, and the count of marked paragraphs comes back.
                int n = view.Editor.MarkAllIndexEntries(find, e, sub.Text, bold.IsChecked == true, italic.IsChecked == true);
                // Tn chooses the singular or plural text by n; {0} is n and {1} is the searched
                // words.
                status.Text = L.Tn(n, "Marked {0} paragraph that holds “{1}”.", "Marked {0} paragraphs that hold “{1}”.", find);
                say(status.Text);
                view.Relayout(); view.InvalidateVisual();
            }

            var form = Ui.Column(8);
            form.Children.Add(Ui.Labeled(L.T("Main entry:"), _main));
            form.Children.Add(Ui.Labeled(L.T("Subentry:"), sub));
            form.Children.Add(new TextBlock { Text = L.T("Options"), FontWeight = FontWeight.SemiBold });
            form.Children.Add(current);
            var crossRow = Ui.Row(8); crossRow.Children.Add(cross); crossRow.Children.Add(crossText);
            form.Children.Add(crossRow);
            var rangeRow = Ui.Row(8); rangeRow.Children.Add(range); rangeRow.Children.Add(bookmark);
            form.Children.Add(rangeRow);
            form.Children.Add(new TextBlock { Text = L.T("Page number format"), FontWeight = FontWeight.SemiBold });
            var format = Ui.Row(16); format.Children.Add(bold); format.Children.Add(italic);
            form.Children.Add(format);
            form.Children.Add(status);
            form.Children.Add(Ui.Buttons(Ui.Button(L.T("Mark"), mark, true), Ui.Button(L.T("Mark All"), markAll, false), Ui.Button(L.T("Close"), Close, false)));
            Content = Ui.Scrolling(form);

            // Focus comes with the window, and the main entry follows the
            // selection while the window is open.
            Opened += (_, __) => _main.Focus();
            // onSel replaces the main entry only when the new selection is usable, so clicking
            // elsewhere or selecting several lines keeps what was typed.
            view.Editor.SelectionChanged += onSel;
            // Removing the handler on close stops the editor from updating a dialog that is gone.
            Closed += (_, __) => view.Editor.SelectionChanged -= onSel;
            void onSel() { string s = selection(); if (s.Length > 0) _main.Text = s; }
        }
        private readonly TextBox _main;

        /// <summary>
        /// Brings the window forward and puts the cursor back in the main entry box.
        /// </summary>
        public void FocusMain() { Activate(); _main.Focus(); }
    }

    /// <summary>
    /// Inserts the index built from the marked entries, or marks entries
    /// from a concordance file.
    /// </summary>
    public sealed class IndexDialog : Window
    {
        public IndexDialog(Editor ed)
        {
            Ui.NameOnShow(this);
            Title = L.T("Index");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

            // Index 1 is Run-in; InsertIndex receives it as a true flag, and Indented as false.
            type = new ComboBox { ItemsSource = new[] { L.T("Indented"), L.T("Run-in") }, SelectedIndex = 0, Width = 160 };
            Avalonia.Automation.AutomationProperties.SetName(type, L.T("Type:").TrimEnd(':'));
            // SelectedIndex 1 makes two columns the default; adding 1 to the index turns items 0
            // to 3 into counts 1 to 4.
            columns = new ComboBox { ItemsSource = new[] { "1", "2", "3", "4" }, SelectedIndex = 1, Width = 80 };
            Avalonia.Automation.AutomationProperties.SetName(columns, L.T("Columns:").TrimEnd(':'));
            right = Ui.Check(L.T("Right align page numbers"), false);
            headings = Ui.Check(L.T("A heading for each letter"), true);
            problem = Ui.Problem();

            var form = Ui.Column(8);
            form.Children.Add(Ui.Labeled(L.T("Type:"), type));
            form.Children.Add(Ui.Labeled(L.T("Columns:"), columns));
            form.Children.Add(right);
            form.Children.Add(headings);
            form.Children.Add(new TextBlock { Text = L.T("The index is made from the entries marked with Mark Index Entry (Alt+Shift+X) and kept up to date with their pages."), TextWrapping = TextWrapping.Wrap, Opacity = 0.75, MaxWidth = 360 });
            form.Children.Add(problem);
            // AutoMark reads a concordance - a table of words to find and
            // the entry to index each one under - and marks the document.
            form.Children.Add(Ui.Buttons(Ui.Button(L.T("AutoMark…"), () => automark(), false), Ui.Button(L.T("OK"), () =>
            {
                // InsertIndex returns false when the cursor is not in body text; the dialog then
                // shows why and stays open instead of closing.
                if (!ed.InsertIndex(columns.SelectedIndex + 1, type.SelectedIndex == 1, right.IsChecked == true, headings.IsChecked == true))
                {
                    problem.Text = L.T("Put the cursor in the text first: an index does not go in a table, a header, a footer or a note.");
                    return;
                }
                Close(true);
            }, true), Ui.Button(L.T("Cancel"), () => Close(false), false)));
            Content = Ui.Scrolling(form);

            async Task automark()
            {
                // Cancelling the picker leaves FirstOrDefault null, and a file with no local path
                // gives null from TryGetLocalPath; either way nothing is marked.
                string? path = (await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = L.T("Open Index AutoMark File"),
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType(L.T("Documents")) { Patterns = new[] { "*.docx", "*.odt", "*.rtf", "*.doc", "*.md", "*.html", "*.htm" } }, new Avalonia.Platform.Storage.FilePickerFileType(L.T("All files")) { Patterns = new[] { "*" } } },
                })).FirstOrDefault()?.TryGetLocalPath();
                if (path == null) return;
                List<(string, string)> rows;
                try
                {
                    // A load failure shows the exception message and stops before any entry is
                    // marked.
                    rows = Editor.ConcordanceRows(Io.FileFormats.Load(path));
                }
                catch (Exception ex) { problem.Text = L.T("The file could not be opened: {0}", ex.Message); return; }
                // No rows means the file held no usable table, so nothing is marked and the
                // expected layout is explained.
                if (rows.Count == 0)
                {
                    problem.Text = L.T("The file holds no table: a concordance is a table, the words to find in the first column and the index entry in the second.");
                    return;
                }
                int n = ed.AutoMarkIndexEntries(rows);
                // Tn picks singular or plural by n, the number of entries marked, while {1} is the
                // number of rows read; the two can differ.
                problem.Text = L.Tn(n, "{0} entry marked from {1} rows of the concordance.", "{0} entries marked from {1} rows of the concordance.", rows.Count);
            }
        }
        /// <summary>
        /// The controls are kept in fields so the OK handler can read the chosen options when it
        /// runs.
        /// </summary>
        private readonly ComboBox columns, type;
        private readonly CheckBox right, headings;
        private readonly TextBlock problem;
    }
}
