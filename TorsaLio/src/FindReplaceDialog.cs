using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using L = TorsaLio.L10n.L;
using TorsaLio.Editing;
using TorsaLio.Layout;
using System.Text.RegularExpressions;

namespace TorsaLio.UI;

public sealed class FindReplaceDialog : Window
{
    private readonly TextBox _find;

    public FindReplaceDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = L.T("Find and Replace");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        string selected = view.Editor.SelectedText();
        // Only a short single-line selection is copied in as the search text; a longer or
        // multi-line one leaves Find empty.
        var find = new TextBox { Text = selected.Length <= 255 && selected.IndexOfAny(['\n', '\r']) < 0 ? selected : "", Width = 320 };
        var repl = new TextBox { Width = 320 };
        var matchCase = Ui.Check(L.T("Match case"));
        var whole = Ui.Check(L.T("Whole words"));
        var pattern = Ui.Check(L.T("Patterns"));
        pattern.SetValue(ToolTip.TipProperty, L.T("Read the search text as a regular expression: \\{[0-9]+\\} finds {12} and {345}, ^\\s+ finds leading spaces, and $1 in the replacement puts back a group in ( )."));
        var status = new TextBlock { Foreground = Brushes.Gray };
        // Find/Replace inside a selection (ISSUE_94): the editing context it was chosen in plus the range's
        // start and end positions (start fixed, end stored as counts from the end of the document),
        // so the mode is dropped when the editing context changes.
        var inSel = Ui.Check(L.T("Only in the selection"));
        inSel.SetValue(ToolTip.TipProperty, L.T("Select the text to search in, then tick this: Find Next, Find Previous and Replace All stay inside it."));
        EditContext rangeCtx = default;
        DocPosition rangeStart = default;
        DocPosition rangeAt = default;
        int rangeParasAfter = 0;
        int rangeTail = 0;                       // characters from the END of the end paragraph
        bool haveRange = false;

        DocPosition RangeEnd() {
            List<TorsaLio.Model.Paragraph> paras = view.Editor.Paragraphs;
            // The end is rebuilt from counts taken from the end of the document, so it follows
            // edits inside the range. For example, with 10 paragraphs and an end in paragraph 7
            // (length 8) at offset 3, the counts are 2 and 5. If a replacement grows paragraph 7
            // to 12, the end moves to offset 7. The clamp keeps the index valid when paragraphs
            // were removed.
            int a = Math.Clamp(paras.Count - 1 - rangeParasAfter, 0, paras.Count - 1);
            // Max keeps the offset from going negative when the end paragraph got shorter than the
            // stored tail.
            return new DocPosition(a, Math.Max(0, paras[a].Length - rangeTail));
        }

        inSel.IsCheckedChanged += delegate {
            // Cleared first so that unticking, or a refused tick, leaves no old range behind.
            haveRange = false;
            if (inSel.IsChecked != true) { status.Text = ""; return; }
            Editor e = view.Editor;
            if (e.Selection.IsEmpty) { status.Text = L.T("Select the text to search in first."); inSel.IsChecked = false; return; }
            rangeCtx = e.Context;
            rangeStart = e.Selection.Start;
            rangeAt = rangeStart;
            DocPosition end = e.Selection.End;
            rangeParasAfter = e.Paragraphs.Count - 1 - end.Paragraph;
            rangeTail = e.Paragraphs[end.Paragraph].Length - end.Offset;
            haveRange = true;
            status.Text = L.T("Searching the selected text only.");
        };
        // Whether the selection mode applies; it is dropped if the editing context changed since it was chosen.
        bool Active() {
            if (inSel.IsChecked != true || !haveRange) return false;
            if (view.Editor.Context != rangeCtx) { inSel.IsChecked = false; status.Text = L.T("The selection searched in is gone; searching the whole document."); return false; }
            return true;
        }

        // Next/Previous inside the range: Next resumes where the last match was (so it walks
        // through the selection even over repeats, ISSUE_95); Previous takes the last match
        // in the range that lies before the current selection.
        void DoRangedFind(bool backward) {
            Editor e = view.Editor;
            DocPosition eParaEnd = RangeEnd();
            if (!backward) {
                var hit = e.FindWithin(find.Text ?? "", rangeAt, eParaEnd, matchCase.IsChecked == true, whole.IsChecked == true, pattern.IsChecked == true);
                if (hit != null) {
                    var (ms, me) = hit.Value;
                    e.SetCaret(rangeCtx, ms);
                    e.ExtendTo(rangeCtx, me);
                    // Find Next continues from here, so repeated presses step through the range.
                    rangeAt = me > ms ? me : ms;          // next: after a match, past a zero-length one
                    status.Text = Skipped(e.LastSearchSkipped).Trim();
                } else { status.Text = L.T("No more in the selection."); rangeAt = rangeStart; }
                return;
            }
            // Previous: scan the range up to the selection and keep the last match found.
            DocPosition upto = e.Selection.IsEmpty || e.Selection.Start < rangeStart ? eParaEnd : e.Selection.Start;
            (DocPosition, DocPosition)? last = null;
            DocPosition from = rangeStart;
            while (true) {
                var hit = e.FindWithin(find.Text ?? "", from, upto, matchCase.IsChecked == true, whole.IsChecked == true, pattern.IsChecked == true);
                if (hit == null) break;
                last = hit;
                // A zero-length match would be found again at the same place, so the scan stops
                // there.
                if (hit.Value.Item2 <= hit.Value.Item1) break;
                from = hit.Value.Item2;
            }
            if (last != null) {
                var (ms, me) = last.Value;
                e.SetCaret(rangeCtx, ms);
                e.ExtendTo(rangeCtx, me);
                // Set as for Find Next, so Find Next after Find Previous continues past this
                // match.
                rangeAt = me > ms ? me : ms;
                status.Text = Skipped(e.LastSearchSkipped).Trim();
            } else { status.Text = L.T("No more in the selection."); rangeAt = rangeStart; }
        }

        void Go(bool backward) {
            if (Active()) { DoRangedFind(backward); return; }
            Editor e = view.Editor;
            // Searching on from the selection end skips the current match, and searching back from
            // the start does the same.
            DocPosition from = backward ? e.Selection.Start : e.Selection.End;
            var hit = e.FindInDocument(find.Text ?? "", from, matchCase.IsChecked == true, whole.IsChecked == true, pattern.IsChecked == true, backward);
            if (hit != null) { e.SetCaret(hit.Value.Item1, hit.Value.Item2); e.ExtendTo(hit.Value.Item1, hit.Value.Item3); status.Text = Skipped(e.LastSearchSkipped).Trim(); }
            else status.Text = (pattern.IsChecked == true && e.LastSearchSkipped == 0 && !PatternCompiles(find.Text) ? L.T("Nothing replaced - check the pattern.") : L.T("Not found.")) + Skipped(e.LastSearchSkipped);
        }

        var content = Ui.Column(8);
        content.Children.Add(Ui.Labeled(L.T("Find:"), find));
        content.Children.Add(Ui.Labeled(L.T("Replace with:"), repl));
        var options = Ui.Row(16);
        options.Children.Add(matchCase);
        options.Children.Add(whole);
        options.Children.Add(pattern);
        content.Children.Add(options);
        content.Children.Add(inSel);
        content.Children.Add(status);
        content.Children.Add(Ui.Buttons(
                          Ui.Button(L.T("Find Next"), () => Go(false), true),
                          Ui.Button(L.T("Find Previous"), () => Go(true)),
                          Ui.Button(L.T("Replace"), () => {
                              Editor e = view.Editor;
                              // Only a non-empty selection is passed on to be replaced. Either way
                              // the search then moves to the next match.
                              if (!e.Selection.IsEmpty) e.ReplaceAt(e.Selection.Start, e.Selection.End, find.Text ?? "", repl.Text ?? "", matchCase.IsChecked == true, whole.IsChecked == true, pattern.IsChecked == true);
                              Go(false);
                          }),
                          Ui.Button(L.T("Replace All"), () => {
                              Editor e = view.Editor;
                              int n = Active()
                                  ? e.ReplaceAllWithin(find.Text ?? "", repl.Text ?? "", matchCase.IsChecked == true, whole.IsChecked == true, pattern.IsChecked == true, rangeStart, RangeEnd())
                                  : e.ReplaceAll(find.Text ?? "", repl.Text ?? "", matchCase.IsChecked == true, whole.IsChecked == true, pattern.IsChecked == true);
                              // The pattern hint replaces the count only when a pattern changed
                              // nothing and no paragraph was skipped.
                              status.Text = (n != 0 || pattern.IsChecked != true || e.LastSearchSkipped != 0 ? L.T("{0} replaced.", n) : L.T("Nothing replaced - check the pattern.")) + Skipped(e.LastSearchSkipped);
                          }),
                          Ui.Button(L.T("Close"), Close)));
        // A long find dialog on a small screen must not put the action buttons off-screen.
        Content = Ui.Scrolling(content);
        // The handler reads the field when the window opens, after the assignment below has run.
        Opened += (_, _) => _find.Focus();
        _find = find;
    }

    /// <summary>Bring the dialog forward, focus the Find text and select it, for a search started while
    /// this dialog was already open (ISSUE_89).</summary>
    public void FocusFind()
    {
        Activate();
        _find.Focus();
        _find.SelectAll();
    }

    // Note appended to a status message when the pattern took too long in some paragraphs.
    internal static string Skipped(int n) => n == 0 ? "" : " " + L.Tn(n, "{0} paragraph skipped: the pattern took too long there.", "{0} paragraphs skipped: the pattern took too long there.");

    /// <summary>True when the search text, with its codes decoded, compiles as a regular expression, so an
    /// empty result can be told apart from an invalid pattern (ISSUE_87).</summary>
    internal static bool PatternCompiles(string? pattern)
    {
        // Regex reports a malformed pattern with an ArgumentException, which is taken here to mean
        // the pattern does not compile.
        try { _ = new Regex(Editing.Editor.DecodeCodes(pattern ?? "")); return true; }
        catch (System.ArgumentException) { return false; }
    }
}
