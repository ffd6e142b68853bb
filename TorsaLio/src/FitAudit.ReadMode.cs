/*
 * Drives a window through Read Mode with synthetic mouse and key events. It first picks a long
 * plain paragraph and turns its first word into a link, then enters the mode and acts on the page.
 * After each step it compares the plain text, the caret, the count of opened context menus and the
 * menu bar's visibility against snapshots, and adds any mismatch to a list of failures. The later
 * steps build on earlier ones: the text selected by the drag is what the copy, save and mail
 * checks compare against. While it runs, it replaces MainWindow.LaunchForAudit and
 * SystemOpen.RunForAudit with delegates that record what they are asked instead of launching
 * anything, and puts them back to null afterwards; a finally block leaves the mode and undoes the
 * link however the audit ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using TorsaLio.Layout;

namespace TorsaLio.UI;

internal static partial class FitAudit
{
    /// <summary>
    /// Put a link in the editor and open Read Mode over it, then prove the mode does what it
    /// claims and nothing more: that a click and the keys that type, delete or open menus change
    /// nothing, that a drag selects words that the keys afterwards leave alone, that Ctrl+C copies
    /// them, that the selection saves to a file the same as it is and goes to the mail program as
    /// an address, that the right button and Shift+F10 open reading's own menu, that Ctrl+A selects
    /// the whole document, that the keys that scroll still work, that a link still asks, and that
    /// Escape leaves the mode and typing comes back.
    /// </summary>
    public static async Task<(bool Ok, string Reason)> ReadModeAudit(MainWindow w, DocumentView view)
    {
        var ed = view.Editor;
        var menuBar = w.FindControl<Avalonia.Controls.Menu>("MainMenu");
        var scroll = w.FindControl<Avalonia.Controls.ScrollViewer>("Scroll");
        var readBar = w.FindControl<Avalonia.Controls.Border>("ReadModeBar");
        // If a band is being edited, leave it first so that the caret, selection and link set
        // below land in the body.
        if (ed.Band != null) view.LeaveBand();
        var para = -1;
        // Takes the first paragraph with at least 24 characters, no TOC field and no table before
        // it; the loop stops once para is set. The length keeps the offsets used later inside the
        // text: with 24 characters the drag ends at offset 22 and starts no later than 18.
        for (var i = 0; i < ed.Document.Paragraphs.Count && para < 0; i++)
            if (ed.Document.Paragraphs[i].Text.Length >= 24 && ed.Document.Paragraphs[i].TocField is null
                && ed.Document.Paragraphs[i].TableBefore is null) para = i;
        // With no such paragraph the audit fails before it has changed anything.
        if (para < 0) return (false, "no paragraph of text to read");
        ed.SetCaret(EditContext.Body, new DocPosition(para, 0));
        // the first space after the third letter, so that the selection has a word in it
        var firstWord = ed.Document.Paragraphs[para].Text.IndexOf(' ', 3);
        // Both -1 and a space at index 3 fall back to 6. For example, "The quick…" finds 3 and so
        // uses 6, while "Hello world…" uses 5.
        if (firstWord < 4) firstWord = 6;
        ed.SetSelection(new DocPosition(para, 0), new DocPosition(para, firstWord));
        // The link covers offsets 0 up to firstWord, which is at least 4, so offset 2 used for
        // linkAt always lies on it. The address is a fragment, and linked decides whether the
        // finally block undoes it.
        var linked = ed.SetHyperlink("#read-mode-audit-nowhere", null);
        ed.SetCaret(new DocPosition(para, firstWord + 2));   // not on the selection itself
        // Layout has to settle before PointFor can map offsets to window points.
        w.UpdateLayout();
        view.Relayout();
        view.EnsureCaretVisible();
        await Task.Delay(80);
        // a is on the link and becomes linkAt; b and end become the start and end of the drag.
        var a = PointFor(view, 2);
        var b = PointFor(view, System.Math.Min(firstWord + 8, ed.Document.Paragraphs[para].Text.Length - 6));
        var end = PointFor(view, ed.Document.Paragraphs[para].Text.Length - 2);
        if (a is null || b is null || end is null) return (false, "no place on the page to click");
        var (linkAt, dragFrom, dragTo) = (a.Value, b.Value, end.Value);
        var fails = new List<string>();
        var linksAsked = 0;
        // The handler is attached before the mode goes on and is detached in the finally block.
        view.LinkRequested += OnLink;
        w.ToggleReadModeForAudit();
        try
        {
            await Task.Delay(120);
            w.UpdateLayout();
            // A screenshot is saved only when the variable names a folder, and any error while
            // saving is ignored so that it cannot fail the audit.
            var shots = System.Environment.GetEnvironmentVariable("TORSALIO_AUDIT_SHOTS");
            if (shots is { Length: > 0 })
            {
                try { w.CaptureRenderedFrame()?.Save(System.IO.Path.Combine(shots, "read_mode.png")); } catch { }
            }
            // These are the baselines that Check and CheckStill compare against; caret and
            // menusBefore are taken again before the no-selection key checks.
            var before = ed.Document.PlainText();
            var caret = ed.Selection.Active;
            var menusBefore = w.ContextOpens;
            if (!w.InReadMode || !view.ReadMode) fails.Add("the mode did not go on");
            if (menuBar.IsVisible || w.FindControl<Avalonia.Controls.Border>("ToolbarBorder").IsVisible
                || w.FindControl<Avalonia.Controls.Border>("StatusBorder").IsVisible)
                fails.Add("a menu or a bar is still shown");
            if (!readBar.IsVisible) fails.Add("Read Mode's own bar is not shown");
            // The points are measured again because hiding the menus and bars moves the page
            // within the window.
            a = PointFor(view, 2);
            b = PointFor(view, System.Math.Min(firstWord + 8, ed.Document.Paragraphs[para].Text.Length - 6));
            end = PointFor(view, ed.Document.Paragraphs[para].Text.Length - 2);
            // The caret read before measuring must equal the one after, proving that PointFor only
            // looks.
            if (ed.Selection.Active != caret) fails.Add("the audit's own look moved the caret");
            if (a is null || b is null || end is null) return (false, "no place on the page to click in Read Mode");
            (linkAt, dragFrom, dragTo) = (a.Value, b.Value, end.Value);

            // the captions of Read Mode's own menu, without their access keys
            var reading = new HashSet<string>(new[]
            {
                L10n.L.T("Select to _Here"), L10n.L.T("Copy"), L10n.L.T("Select This _Word"),
                L10n.L.T("Select This _Paragraph"), L10n.L.T("Select _All"), L10n.L.T("Save the Selection to a _File…"),
                L10n.L.T("_Email the Selection"),
            }.Select(s => s.Replace("_", "")));

            // an ordinary click changes nothing
            await ClickAsync(w, dragFrom);
            // Nothing is selected yet, so this is the full check against the caret taken on
            // entering the mode.
            CheckStill("a click");

            // a drag selects words, and the keys afterwards leave them alone
            w.MouseDown(dragFrom, MouseButton.Left);
            await Task.Delay(30);
            for (var i = 1; i <= 5; i++)
            {
                w.MouseMove(new Avalonia.Point(dragFrom.X + (dragTo.X - dragFrom.X) * i / 5d,
                    dragFrom.Y + (dragTo.Y - dragFrom.Y) * i / 5d), RawInputModifiers.LeftMouseButton);
                await Task.Delay(15);
            }
            w.MouseUp(dragTo, MouseButton.Left);
            await Task.Delay(80);
            // Only Check applies here, because the drag is expected to move the caret and the
            // selection.
            Check("a drag");
            var dragged = ed.SelectedText();
            if (ed.Selection.IsEmpty || dragged.Trim().Length < 3) fails.Add("a drag selected nothing");
            // A typed letter followed by the editing keys and the cut and paste chords, all over
            // the live selection.
            w.KeyTextInput("x");
            await Task.Delay(60);
            await KeyAsync(w, Key.Delete, PhysicalKey.Delete, RawInputModifiers.None, null);
            await KeyAsync(w, Key.Back, PhysicalKey.Backspace, RawInputModifiers.None, null);
            await KeyAsync(w, Key.Enter, PhysicalKey.Enter, RawInputModifiers.None, null);
            await KeyAsync(w, Key.X, PhysicalKey.X, RawInputModifiers.Control, null);
            await KeyAsync(w, Key.V, PhysicalKey.V, RawInputModifiers.Control, null);
            await Task.Delay(150);
            Check("typing, Delete, Backspace, Enter, Ctrl+X and Ctrl+V over a selection");
            // The selected text must be exactly what the drag selected, not only an unchanged
            // document.
            if (ed.SelectedText() != dragged) fails.Add("typing or a key over a selection changed what is selected");

            // Ctrl+C copies the selection and only copies it
            await KeyAsync(w, Key.C, PhysicalKey.C, RawInputModifiers.Control, null);
            await Task.Delay(250);
            // The waits before reading leave time for the clipboard to be written.
            var copied = await w.ClipboardTextForAudit();
            // The comparison ignores surrounding whitespace and only runs when the drag selected
            // something other than blanks. Both strings are cut to 30 characters in the message.
            if (dragged.Trim().Length > 0 && copied.Trim() != dragged.Trim())
                fails.Add($"Ctrl+C: the clipboard holds \"{(copied.Length > 30 ? copied[..30] : copied)}\", the selection was \"{(dragged.Length > 30 ? dragged[..30] : dragged)}\"");
            // The bar must show the localized "Copied." text.
            if (w.ReadBarTextForAudit != L10n.L.T("Copied.")) fails.Add("Ctrl+C: the bar says \"" + w.ReadBarTextForAudit + "\"");
            Check("Ctrl+C");

            // the selection, saved to a file and mailed: both read what is selected and leave it be
            var savedPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "torsalio-readmode-" + System.Environment.ProcessId + ".docx");
            try
            {
                var saved = await w.SaveSelectionToAsync(savedPath);
                // The file is loaded back through Io.FileFormats, its paragraphs joined with
                // newlines, and compared trimmed with the dragged text.
                var read = saved && System.IO.File.Exists(savedPath)
                    ? string.Join("\n", Io.FileFormats.Load(savedPath).Paragraphs.Select(x => x.Text)) : "";
                if (!saved || read.Trim() != dragged.Trim())
                    fails.Add("the selection saved to a file reads back \"" + (read.Length > 30 ? read[..30] : read) + "\"");
            }
            catch (System.Exception ex) { fails.Add("saving the selection: " + ex.Message); }
            finally { try { System.IO.File.Delete(savedPath); } catch { } }
            System.Uri? mailed = null;
            // The launcher records the URI and reports success, so no mail program opens; it goes
            // back to null in the finally block.
            MainWindow.LaunchForAudit = u => { mailed = u; return Task.FromResult(true); };
            try
            {
                var started = await w.EmailSelectionAsync();
                // The body is everything after the first "body=" up to the end of the address,
                // unescaped before comparing.
                var body = mailed is null ? "" : System.Uri.UnescapeDataString(mailed.OriginalString[(mailed.OriginalString.IndexOf("body=", System.StringComparison.Ordinal) + 5)..]);
                if (!started || mailed is null || mailed.Scheme != "mailto" || body.Trim() != dragged.Trim())
                    fails.Add($"the selection mailed: started {started}, address {mailed?.Scheme ?? "none"}, body \"{(body.Length > 30 ? body[..30] : body)}\"");
            }
            catch (System.Exception ex) { fails.Add("mailing the selection: " + ex.Message); }
            finally { MainWindow.LaunchForAudit = null; }

            // From here on launching always reports success, so only the SystemOpen delegate
            // decides what StartMailAsync sees.
            MainWindow.LaunchForAudit = _ => Task.FromResult(true);
            try
            {
                // asked records, in order, each program the opener tries.
                var asked = new List<string>();
                // A refusal is a non-zero exit status; null would say the opener could not be started.
                SystemOpen.RunForAudit = (program, address) => { asked.Add(program); return address == null ? 0 : 1; };
                // The audit expects this call to report that no mail started, after asking exactly
                // one program, gio.
                if (await w.StartMailAsync("mailto:?body=x"))
                    fails.Add("a desktop whose opener refuses a mail address was told the mail had started");
                if (asked.Count != 1 || asked[0] != "gio")
                    fails.Add("the opener asked for a mail address: " + string.Join(",", asked));

                // gio cannot be started (null) and xdg-open accepts (0), so StartMailAsync must
                // report that the mail started.
                SystemOpen.RunForAudit = (program, address) => program == "xdg-open" ? 0 : null;
                if (!await w.StartMailAsync("mailto:?body=x"))
                    fails.Add("a desktop whose second opener took the mail address was told nothing had started");

                // When no opener can be started at all, LinuxAsync must return null rather than a
                // status of its own.
                SystemOpen.RunForAudit = (program, address) => null;
                var answer = await SystemOpen.LinuxAsync("mailto:?body=x");
                if (answer is not null) fails.Add("a desktop with no opener gave an answer of its own");
            }
            catch (System.Exception ex) { fails.Add("asking the desktop's opener: " + ex.Message); }
            finally { SystemOpen.RunForAudit = null; MainWindow.LaunchForAudit = null; }
            Check("the selection saved and mailed");
            if (ed.SelectedText() != dragged) fails.Add("saving or mailing changed what is selected");

            // a click lets the selection go; the right button and Shift+F10 open reading's own menu
            await ClickAsync(w, dragFrom);
            if (!ed.Selection.IsEmpty) fails.Add("a click did not let the selection go");
            Check("a click after a selection");
            // The right-click must raise ContextOpens by exactly one, and the 500 ms wait gives
            // the menu time to open.
            var opensBefore = w.ContextOpens;
            w.MouseDown(dragFrom, MouseButton.Right);
            await Task.Delay(40);
            w.MouseUp(dragFrom, MouseButton.Right);
            await Task.Delay(500);
            if (w.ContextOpens != opensBefore + 1) fails.Add($"a right-click opened a menu {w.ContextOpens - opensBefore} time(s)");
            CheckOwnMenu("a right-click");
            // A right-click on text is expected to select the word under it, so only Check
            // follows, not CheckStill.
            if (ed.Selection.IsEmpty) fails.Add("a right-click selected no word");
            Check("a right-click");
            // The menu is closed before the next count is taken, so that Shift+F10 is measured
            // alone.
            w.OpenContext?.Close();
            await Task.Delay(80);
            opensBefore = w.ContextOpens;
            await KeyAsync(w, Key.F10, PhysicalKey.F10, RawInputModifiers.Shift, null);
            await Task.Delay(250);
            if (w.ContextOpens != opensBefore + 1) fails.Add($"Shift+F10 opened a menu {w.ContextOpens - opensBefore} time(s)");
            CheckOwnMenu("Shift+F10");
            Check("Shift+F10");
            w.OpenContext?.Close();
            await Task.Delay(80);

            // Ctrl+A
            await KeyAsync(w, Key.A, PhysicalKey.A, RawInputModifiers.Control, null);
            if (ed.Selection.Start != new DocPosition(0, 0) || ed.Selection.End != ed.DocumentEnd)
                fails.Add("Ctrl+A did not select everything");
            Check("Ctrl+A");
            // The click has to clear the selection so the following checks start with nothing
            // selected.
            await ClickAsync(w, dragFrom);
            if (!ed.Selection.IsEmpty) fails.Add("a click did not let Select All go");

            // with nothing selected, the keys that type, edit or open menus change nothing
            caret = ed.Selection.Active;
            menusBefore = w.ContextOpens;
            w.KeyTextInput("x");
            await Task.Delay(60);
            CheckStill("a typed letter");
            // A key press carrying the text "x" and then the text input itself, the way a real
            // keystroke arrives.
            await KeyAsync(w, Key.X, PhysicalKey.X, RawInputModifiers.None, "x");
            w.KeyTextInput("x");
            await Task.Delay(60);
            CheckStill("the X key");
            await KeyAsync(w, Key.Delete, PhysicalKey.Delete, RawInputModifiers.None, null);
            CheckStill("Delete");
            await KeyAsync(w, Key.Back, PhysicalKey.Backspace, RawInputModifiers.None, null);
            CheckStill("Backspace");
            await KeyAsync(w, Key.Enter, PhysicalKey.Enter, RawInputModifiers.None, null);
            CheckStill("Enter");
            await KeyAsync(w, Key.Tab, PhysicalKey.Tab, RawInputModifiers.None, null);
            CheckStill("Tab");
            await KeyAsync(w, Key.B, PhysicalKey.B, RawInputModifiers.Control, null);
            CheckStill("Ctrl+B");
            await KeyAsync(w, Key.Enter, PhysicalKey.Enter, RawInputModifiers.Control, null);
            CheckStill("Ctrl+Enter");
            await KeyAsync(w, Key.Z, PhysicalKey.Z, RawInputModifiers.Control, null);
            CheckStill("Ctrl+Z");
            await KeyAsync(w, Key.V, PhysicalKey.V, RawInputModifiers.Control, null);
            await Task.Delay(150);
            CheckStill("Ctrl+V");
            // With nothing selected, Shift+F10 must open no menu at all, unlike the run over a
            // selection.
            await KeyAsync(w, Key.F10, PhysicalKey.F10, RawInputModifiers.Shift, null);
            await Task.Delay(200);
            CheckStill("Shift+F10 with nothing selected");
            // Alt, Alt+F and F10 would normally reach the menu bar; CheckStill also fails if the
            // bar becomes visible.
            await KeyAsync(w, Key.LeftAlt, PhysicalKey.AltLeft, RawInputModifiers.Alt, null);
            CheckStill("Alt");
            await KeyAsync(w, Key.F, PhysicalKey.F, RawInputModifiers.Alt, null);
            await Task.Delay(150);
            CheckStill("Alt+F");
            await KeyAsync(w, Key.F10, PhysicalKey.F10, RawInputModifiers.None, null);
            await Task.Delay(150);
            CheckStill("F10");
            // Any window that Ctrl+H opens is counted as a failure and closed, so it cannot take
            // input from the later steps.
            var windowsBefore = w.OwnedWindows.Count;
            await KeyAsync(w, Key.H, PhysicalKey.H, RawInputModifiers.Control, null);
            await Task.Delay(250);
            if (w.OwnedWindows.Count != windowsBefore)
            {
                fails.Add("Ctrl+H opened a dialog");
                foreach (var extra in w.OwnedWindows.Skip(windowsBefore).ToList())
                {
                    try { extra.Close(); } catch { }
                }
            }
            CheckStill("Ctrl+H");

            // the keys that scroll still scroll
            view.Focus();
            await Task.Delay(40);
            // scrollable is how far the page can move. Below 40 pixels nothing is tested and the
            // message says so.
            var scrollable = scroll.Extent.Height - scroll.Viewport.Height;
            var scrolled = "nothing to scroll";
            if (scrollable > 40)
            {
                await KeyAsync(w, Key.Home, PhysicalKey.Home, RawInputModifiers.Control, null);
                var top = scroll.Offset.Y;
                await KeyAsync(w, Key.PageDown, PhysicalKey.PageDown, RawInputModifiers.None, null);
                var afterPage = scroll.Offset.Y;
                await KeyAsync(w, Key.Down, PhysicalKey.ArrowDown, RawInputModifiers.None, null);
                var afterDown = scroll.Offset.Y;
                // Page Down must move more than 20 pixels. Down must move further, unless the page
                // is already within one pixel of the bottom. For example, with scrollable 300 and
                // afterPage 300, Down cannot move, but 300 ≥ 299 passes.
                if (!(afterPage > top + 20)) fails.Add($"Page Down did not scroll ({top:0} -> {afterPage:0})");
                if (!(afterDown > afterPage) && !(afterDown >= scrollable - 1))
                    fails.Add($"the Down arrow did not scroll ({afterPage:0} -> {afterDown:0})");
                scrolled = $"Page Down {top:0} -> {afterPage:0}, Down -> {afterDown:0}";
                CheckStill("the keys that scroll");
                // Back at the top with the caret restored, linkAt is measured again because
                // scrolling moved the page.
                await KeyAsync(w, Key.Home, PhysicalKey.Home, RawInputModifiers.Control, null);
                ed.SetCaret(caret);
                view.EnsureCaretVisible();
                w.UpdateLayout();
                await Task.Delay(80);
                if (PointFor(view, 2) is { } again) linkAt = again;
            }

            // a link still asks before it goes anywhere
            var asksBefore = linksAsked;
            // A press and release on the link must raise LinkRequested exactly once, and it must
            // not move the caret.
            w.MouseDown(linkAt, MouseButton.Left);
            await Task.Delay(30);
            w.MouseUp(linkAt, MouseButton.Left);
            await Task.Delay(80);
            if (linked && linksAsked != asksBefore + 1)
                fails.Add($"a click on the link asked for it {linksAsked - asksBefore} time(s)");
            if (!linked) fails.Add("the audit's link could not be made");
            CheckStill("a click on a link");

            // Escape leaves, and typing comes back
            await KeyAsync(w, Key.Escape, PhysicalKey.Escape, RawInputModifiers.None, null);
            await Task.Delay(150);
            // After Escape the window and the view must both be out of the mode, the menu bar
            // visible and enabled, and the reading bar hidden.
            if (w.InReadMode || view.ReadMode) fails.Add("Escape did not leave Read Mode");
            if (!menuBar.IsVisible || !menuBar.IsEnabled || readBar.IsVisible) fails.Add("the menus did not come back");
            view.Focus();
            await Task.Delay(40);
            w.KeyTextInput("x");
            await Task.Delay(80);
            // The typed letter must change the text, and it is undone at once so that the finally
            // block's Undo removes the link.
            if (ed.Document.PlainText() == before) fails.Add("after Read Mode a typed letter did not arrive");
            else
            {
                try { ed.Undo(); } catch { }
            }
            // The reason lists at most six failures and counts the rest; nine failures give six
            // joined by semicolons, then "; and 3 more".
            var ok = fails.Count == 0;
            return (ok, fails.Count != 0
                ? string.Join("; ", fails.Take(6)) + (fails.Count > 6 ? $"; and {fails.Count - 6} more" : "")
                : "a click, typing, Delete, Backspace, Enter, Tab, Ctrl+B, Ctrl+Enter, Ctrl+Z, Ctrl+V, Alt, Alt+F, F10 and Ctrl+H changed nothing and opened nothing; a drag selected words, typing and Delete left them alone and Ctrl+C copied them; the selection saved to a file read back the same and went to the mail program as a mailto address; the right button and Shift+F10 opened reading's own menu and no other; Ctrl+A selected everything; " + scrolled + "; the link asked for once; Escape left and typing came back");

            // Check, the minimal check, requires the same plain text and both the window and the
            // view still in the mode.
            void Check(string what)
            {
                if (ed.Document.PlainText() != before) fails.Add(what + " changed the document");
                if (!w.InReadMode || !view.ReadMode) fails.Add(what + " left Read Mode");
            }

            // CheckStill also compares the caret, the count of opened menus and the menu bar
            // against caret and menusBefore, so reassigning those moves the baseline for every
            // later call.
            void CheckStill(string what)
            {
                Check(what);
                if (ed.Selection.Active != caret) fails.Add(what + " moved the caret");
                if (w.ContextOpens != menusBefore) fails.Add(what + " opened a menu");
                if (menuBar.IsVisible) fails.Add(what + " brought the menus back");
            }

            // Every header of the open context menu, with underscores stripped, must be one of the
            // reading captions. A missing or empty menu fails, and a header that is not a string
            // is read as an empty caption.
            void CheckOwnMenu(string what)
            {
                var shown = w.OpenContext?.Items.OfType<MenuItem>()
                    .Select(item => (item.Header as string ?? "").Replace("_", "")).ToList();
                if (shown is null || shown.Count == 0 || shown.Any(s => !reading.Contains(s)))
                    fails.Add(what + " did not open Read Mode's own menu");
            }
        }
        finally
        {
            // This also runs after the early return when no point is found in Read Mode, so the
            // handler is always detached and the mode left.
            view.LinkRequested -= OnLink;
            if (w.InReadMode) w.LeaveReadMode();
            // The Undo is expected to remove the link made at the start.
            try { if (linked) ed.Undo(); } catch { }
        }

        // Counts link requests; the checks compare the count before and after a click.
        void OnLink(string url) => linksAsked++;

        // A point on an offset in the paragraph under audit, in the window's coordinates; the
        // caret stays where it is.
        Avalonia.Point? PointFor(DocumentView v, int offset) => PointOn(new DocPosition(para, System.Math.Max(0, offset)), v);
    }
}
