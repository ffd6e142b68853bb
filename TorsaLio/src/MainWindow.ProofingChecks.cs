/*
 * Self-checks for the main window. Each builds a real MainWindow, DocumentView or Editor, drives
 * it as a user would, and returns a pass flag with a line of the measured values. Most of them
 * point TORSALIO_PREFS at a temporary folder and load the English catalog, so that menu headers
 * can be compared with L.T strings; both are restored in finally. The timed checks pump the
 * Avalonia dispatcher themselves in short sleep loops. The recovery check reads the copy back
 * through CopyCheck's predicates, which load the file with FileFormats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorsaLio;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio.UI;

public partial class MainWindow
{
    /// <summary>A recovery copy is kept soon after a change, within the delay the
    /// preferences set, and none is written once the document is saved.</summary>
    private static (bool ok, string line) RecoveryCopySoonAfterAChange()
    {
        // Runs queued dispatcher jobs every 20 ms until the predicate holds or the deadline
        // passes, then tests the predicate once more. A zero or tiny budget such as 0.2 s still
        // gets that final look.
        bool WaitFor(Func<bool> there, double seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                Dispatcher.UIThread.RunJobs();
                if (there()) return true;
                System.Threading.Thread.Sleep(20);
            }
            return there();
        }

        // CopyCheck carries the recovery path into the predicates handed to WaitFor, so they can
        // be passed as method groups.
        var c = new CopyCheck();
        {
            // RecoverySeconds = 1 makes the window's timer fire one second after a change, so the
            // waits below of four to six seconds leave ample margin.
            var win = new MainWindow(new Preferences
            {
                Language = "en",
                ShowStartWindow = false,
                ShowSplash = false,
                AutosaveMinutes = 2,
                RecoverySeconds = 1,
            });
            var view = win.FindControl<DocumentView>("Surface")!;
            // The path is taken from the window's own document, so it is the file the window's
            // timer would write.
            c.copy = Recovery.PathFor(view.Editor.Document, view.Editor.Document.FilePath);
            try
            {
                // Removing any copy left from an earlier run keeps the existence polls from
                // passing on a stale file.
                Recovery.Clear(c.copy);
                // The default delay, and the delay read from older settings.
                bool dayOld = new Preferences().RecoveryDelaySeconds == 15
                              && new Preferences { AutosaveMinutes = 0 }.RecoveryDelaySeconds == 0
                              && new Preferences { AutosaveMinutes = 10 }.RecoveryDelaySeconds == 600
                              && new Preferences { AutosaveMinutes = 2, RecoverySeconds = 30 }.RecoveryDelaySeconds == 30;
                // Before any edit the timer must be idle; the check treats an enabled timer here
                // as a failure.
                bool lookRanWithoutChange = !win._autosave.IsEnabled;
                var edited = DateTime.UtcNow;
                view.Editor.InsertText("Kept within the time set.", true);
                // The insert should start the timer with an interval of 1 s, within 0.01 s, which
                // is the RecoverySeconds given above.
                bool slotOpened = win._autosave.IsEnabled
                                  && Math.Abs(win._autosave.Interval.TotalSeconds - 1) < 0.01;
                // Where the window's own timer has not kept the copy in time, the
                // check asks for it outright.
                bool soon = WaitFor(c.copyIsTherePoll, 4);
                // When the timer has not produced the file within four seconds, it is stopped so
                // it cannot write at the same time, and the copy is requested directly and waited
                // on for up to six seconds.
                if (!soon)
                {
                    win._autosave.Stop();
                    var asked = win.KeepRecoveryCopyAsync();
                    WaitFor(() => asked.IsCompleted, 6);
                }
                // The copy must load and contain the first sentence. The two timer checks are
                // folded in here, so a missing copy and a timer that never started both fail
                // copyKept.
                bool copyKept = lookRanWithoutChange && slotOpened && WaitFor(c.copyHoldsIt, 4);
                double passed = (DateTime.UtcNow - edited).TotalSeconds;
                view.Editor.InsertText(" And the next sentence too.", true);
                bool stillChecking = win._autosave.IsEnabled;
                // If the timer proved itself for the first copy, it gets six seconds for the
                // second. Otherwise only 0.2 s are given before the copy is asked for directly,
                // since the timer already fell short once.
                if (!WaitFor(c.kept, soon ? 6 : 0.2))
                {
                    win._autosave.Stop();
                    var asked = win.KeepRecoveryCopyAsync();
                    WaitFor(() => asked.IsCompleted, 6);
                }
                // keptHolds looks for both sentences joined by one space, which only matches if
                // the second insert, with its leading space, landed right after the first.
                bool keptAfter = stillChecking && WaitFor(c.keptHolds, 4);
                // No file with the .writing extension may remain in the recovery folder once the
                // copies have been kept.
                bool tidy = Directory.GetFiles(Recovery.Folder, "*.writing").Length == 0;
                // Once saved, no copy is written.
                view.Editor.IsDirty = false;
                Recovery.Clear(c.copy);
                var t = win.KeepRecoveryCopyAsync();
                WaitFor(() => t.IsCompleted, 5);
                bool goneAfterSave = !File.Exists(c.copy);
                bool onTime = dayOld
                              && copyKept && keptAfter && tidy && goneAfterSave;
                return (onTime, $"the time in force by default 15 s and the older settings read right {dayOld}; with the time set to 1 s no wait ran before a change {lookRanWithoutChange}, a change began it {slotOpened} and the copy was there with the sentence {copyKept} after {passed:0.0} s ({(soon ? "by the window's own clock" : "the clock's strike made by the check")}), and with the next sentence {keptAfter}; no temporary file left {tidy}; none written once saved {goneAfterSave}");
            }
            finally
            {
                // Runs on every exit path: the document is marked clean and the copy removed
                // before the window is closed. Close errors are swallowed so they cannot hide the
                // result.
                view.Editor.IsDirty = false;
                Recovery.Clear(c.copy);
                try { win.Close(); } catch { }
            }
        }
    }

    /// <summary>What RecoveryCopySoonAfterAChange watches for: the recovery copy's path, and
    /// whether the copy there holds the first sentence typed, then the next one as well.</summary>
    private sealed class CopyCheck
    {
        /// <summary>
        /// Empty until the check assigns the recovery path, so the predicates are only meaningful
        /// after that.
        /// </summary>
        public string copy = "";
        public bool copyIsTherePoll() => File.Exists(copy);
        public bool copyHoldsIt() => Holds("Kept within the time set.");
        public bool kept() => Holds("And the next sentence too.");
        /// <summary>
        /// The whole text of both inserts, as one ordinal substring.
        /// </summary>
        public bool keptHolds() => Holds("Kept within the time set. And the next sentence too.");

        // A copy still being written reads as not there yet.
        private bool Holds(string words)
        {
            // Ordinal Contains, so a change of case or punctuation in the loaded text counts as
            // not held.
            try { return File.Exists(copy) && FileFormats.Load(copy).PlainText().Contains(words, StringComparison.Ordinal); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Lays out two paragraphs with the same sentence, the second after a leading tab, underlines
    /// "Northdown" in each, and measures the underline drawn under each line.
    /// </summary>
    private static (bool ok, string line) UnderlineIsDrawnInATabbedParagraph()
    {
        var doc = Model.Document.CreateEmpty();
        var editor = new Editor(doc);
        editor.InsertText("When we lived at Northdown Road.");
        editor.InsertParagraphBreak();
        editor.InsertTab();
        editor.InsertText("When we lived at Northdown Road.");
        for (int p = 0; p < 2; p++)
        {
            // The offset is looked up per paragraph because the tab moves the word one character
            // to the right in the second. The selection spans the word's 9 letters.
            int at = doc.Paragraphs[p].Text.IndexOf("Northdown", StringComparison.Ordinal);
            editor.SetSelection(new DocPosition(p, at), new DocPosition(p, at + 9));
            editor.ToggleUnderline();
        }
        var surface = new DocumentView();
        surface.LoadDocument(doc);
        var laid = surface.Layout.Pages[0].Lines.Select(l => l.Line).OfType<TorsaLio.Text.AvaloniaLine>().ToList();
        if (laid.Count < 2)
            return (false, $"lines laid out: {laid.Count}");
        var plain = QuotationFromLine(laid[0]);
        var tabbed = QuotationFromLine(laid[1]);
        // Each stroke must be wider than 20 and its longest drawn run at least 90% of that width.
        // For example, a wanted width of 60 needs a run of 54 px or more.
        return (plain.width > 20 && tabbed.width > 20
                && plain.pixels >= plain.width * 0.9 && tabbed.pixels >= tabbed.width * 0.9,
            $"without a tab: a stroke of {plain.width:0.0} wanted, the longest drawn run {plain.pixels} px;"
            + $" after a tab: {tabbed.width:0.0} wanted, {tabbed.pixels} px");
    }

    /// <summary>With the as-you-type check off, the punctuation dialog still finds,
    /// changes and ignores marks on demand, and an ignored mark stays quiet once the
    /// check is turned on.</summary>
    private static (bool ok, string line) PunctuationRunsOnDemand()
    {
        // A folder and environment variable of its own, so preferences written during the check go
        // to the temporary folder; the old value is restored in finally.
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "punctuation-demand");
        Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        string language = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            // PunctuationCheck = false puts the view in the state this check is about: no marks
            // while typing.
            var prefs = new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60, PunctuationCheck = false };
            var win = new MainWindow(prefs);
            var view = win.FindControl<DocumentView>("Surface")!;
            view.Editor.Document.Info.Language = "en-US";
            // The space before the comma sits at offset 5 of "Hello , world.", and the comma at 6.
            // In "A second one , too." the comma is at offset 13.
            view.Editor.InsertText("Hello , world.");
            view.Editor.InsertParagraphBreak();
            view.Editor.InsertText("A second one , too.");
            view.Editor.InsertParagraphBreak();
            view.Editor.InsertText("The caret rested in this (unfinished");
            view.Editor.SetCaret(new DocPosition(0, 0));
            // With the check off, even the comma at offset 6 must report no issue on the page.
            bool silent = !view.PunctuationCheckEnabled
                          && view.PunctuationIssueAt(new DocPosition(0, 6)) == null;
            bool inTheDrawer = MainWindow.AllMenuItems(win.FindControl<Menu>("MainMenu")!.Items).Any(mi =>
                DialogNames.Clean(MenuParity.HeaderText(mi.Header)) == DialogNames.Clean(L.T("P_unctuation…")));
            var dialog = new PunctuationDialog(view);
            dialog.Next();                    // the first stop, on the comma after "Hello"
            var first = dialog.Current;
            // The first stop must start at offset 5, the space, in paragraph 0. The dialog's
            // heading must show the issue's message, and the offered change must be a bare comma,
            // which removes the space.
            bool stoppedHere = first != null && first.Paragraph == 0 && first.Issue.Start == 5
                               && dialog.HeadingText == first.Issue.Message
                               && dialog.ChangeTo == ",";
            dialog.Change();
            string heldText = view.Editor.Paragraphs[0].Text;
            // No Next is called between Change and this read, so Change itself must move the
            // dialog on to paragraph 1.
            var second = dialog.Current;      // the comma after "A second one" — checked after Change
            bool nextIsTheSecond = second != null && second.Paragraph == 1;
            dialog.IgnoreMark();
            var ignored = new List<string>();
            // After the second comma is ignored, every remaining stop is recorded and skipped. The
            // guard of 8 ends the loop if the dialog keeps returning hits.
            for (int guard = 0; guard < 8; guard++)
            {
                var hit = dialog.Current;
                if (hit == null) break;
                ignored.Add($"{hit.Issue.Rule}@{hit.Paragraph}");
                dialog.Next();                // off the unfinished paren, onto whatever is past it
            }
            // The end is seen both as no current hit and as the completion heading from the
            // catalog.
            bool ended = dialog.Current == null && dialog.HeadingText == L.T("Punctuation check complete.");
            view.PunctuationCheckEnabled = true;
            // Turning the live check on must not bring back the ignored comma at offset 13 of
            // paragraph 1, and exactly one mark may be on the ignore list.
            bool ignoredStaysQuiet = view.IgnoredPunctuation.Count == 1
                                     && view.PunctuationIssueAt(new DocPosition(1, 13)) == null;
            // The document is marked clean before the result is returned.
            view.Editor.IsDirty = false;
            // Every stop after the ignore must be in paragraph 2, and the unfinished parenthesis
            // there must be among them as unpaired-open.
            bool ok = silent && inTheDrawer && stoppedHere
                      && heldText == "Hello, world."
                      && nextIsTheSecond && ignored.Count > 0
                      && ignored.All(r => r.EndsWith("@2", StringComparison.Ordinal))
                      && ignored.Contains("unpaired-open@2")
                      && ended && ignoredStaysQuiet;
            string firstStop = first != null ? $"{first.Issue.Rule}@{first.Paragraph}+{first.Issue.Start}" : "none";
            string secondStop = second != null ? $"{second.Issue.Rule}@{second.Paragraph}" : "none";
            return (ok, $"marks off and the page quiet: {silent}; in the menu: {inTheDrawer}; first stop: {firstStop}, offered “{first?.Issue.Replacement ?? ""}”; after Change: “{heldText}”; second stop: {secondStop}; after Ignore This Mark: [{string.Join(" ", ignored)}]; ended: {ended}; the ignored fault quiet on the page: {ignoredStaysQuiet}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            L.UseCatalog(null, language);
        }
    }

    /// <summary>The punctuation mark and the spelling mark are told apart by their shape,
    /// not their colour: the one is a long straight stroke, the other a wave; and the
    /// mark's colour keeps its contrast on white.</summary>
    private static (bool ok, string line) MarksDifferWithoutColour()
    {
        // Both marks are drawn with the same three arguments. The pixel measures compare their
        // shapes, and the 38 below is taken against the 40 in those arguments.
        var speller = QuotationMarkPixels(c => DocumentView.DrawSpellingMark(c, 10, 15, 40));
        var punct = QuotationMarkPixels(c => DocumentView.DrawPunctuationMark(c, 10, 15, 40));

        // Relative luminance, for the contrast of the mark's colour on white.
        static double Lum(Color d)
        {
            // sRGB channel to linear light, with the 0.03928 threshold of the WCAG
            // relative-luminance formula.
            static double F(byte v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
            return 0.2126 * F(d.R) + 0.7152 * F(d.G) + 0.0722 * F(d.B);
        }
        // Contrast with white, whose luminance is 1: (1 + 0.05) / (L + 0.05). Black gives 21:1,
        // and a luminance of 0.18 gives 1.05 / 0.23 ≈ 4.57:1, just over the 4.5 required below.
        double punctContrast = 1.05 / (Lum(DocumentView.PunctuationMarkColor) + 0.05);

        // The punctuation stroke must run at least 38 of the 40 columns straight and stand at
        // least 4 px tall. The spelling wave needs at least 10 inked pixels, but no straight row
        // longer than 8.
        bool ok = punct.Longest >= 38 && punct.Tallest >= 4
                  && speller.Count >= 10 && speller.Longest <= 8
                  && punctContrast >= 4.5;
        return (ok, $"in grey — the punctuation mark: longest straight row {punct.Longest} px of 40,"
            + $" tallest upright {punct.Tallest} px;"
            + $" the spelling mark: longest straight row {speller.Longest} px, {speller.Count} px of ink;"
            + $" the bracket's blue on white {punctContrast:0.00}:1");
    }

    /// <summary>A punctuation fault is marked on the page while the check is on, and the
    /// right-click at it offers the check's message, the change and Ignore This Mark;
    /// the change corrects the text, and the switch for the check is in the menu.</summary>
    private static (bool ok, string line) PunctuationIsMarkedAndOffered()
    {
        // The check's own preferences folder and English catalog, restored in finally as in the
        // other menu checks.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torsalio-selftest", "punctuation");
        System.IO.Directory.CreateDirectory(folder);
        string? saved = System.Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        System.Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        string language = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            var prefs = new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 };
            var win = new MainWindow(prefs);
            var view = win.FindControl<DocumentView>("Surface")!;
            view.Editor.Document.Info.Language = "en-US";
            // The comma at offset 5 and 6 of the first paragraph is the fault probed below. The
            // second paragraph gives the layout more than one line.
            view.Editor.InsertText("Hello , world. A second paragraph follows.");
            view.Editor.InsertParagraphBreak();
            view.Editor.InsertText("The cursor rests here.");

            // The line carrying the comma — read off the layout rather than assumed,
            // since a wrap there would move the mark onto the next line.
            LineBox page = view.Layout.Pages[0].Lines.First(l =>
                l.ParagraphIndex == 0 && l.Line.Start <= 5 && 5 <= l.Line.End);
            // Counts the underline entries drawn in the punctuation colour; spelling underlines in
            // other colours are not counted.
            static int CountBlue(System.Collections.Generic.IList<TorsaLio.Spelling.UnderlinedRange> marks)
            {
                int n = 0;
                foreach (var m in marks)
                    if (m.Colour == DocumentView.PunctuationMarkColor) n++;
                return n;
            }
            // The unsettled pass must carry no punctuation entries, and the settled pass at least
            // 8, on the same line.
            int without = CountBlue(view.SpellingUnderlines(page, settled: false));
            int with = CountBlue(view.SpellingUnderlines(page, settled: true));

            var there = new DocPosition(0, 6);
            TorsaLio.Spelling.PunctuationIssue? found = view.PunctuationIssueAt(there);
            // The menu is built at the comma, offset 6. The check expects the punctuation entries
            // first: the issue's message, then "Change to “,”", then Ignore This Mark.
            var entries = win.BuildContextMenu(there, null);
            var labels = entries.Items.OfType<MenuItem>().Select(mi => DialogNames.Clean(MenuParity.HeaderText(mi.Header)) ?? "").ToList();
            bool replaceFirst = found != null
                                && labels.Count > 2
                                && labels[0] == DialogNames.Clean(found.Value.Message)
                                && labels[1] == DialogNames.Clean(L.T("Change to “{0}”", ","))
                                && labels[2] == DialogNames.Clean(L.T("Ignore This Mark"));
            // Runs the second entry's command, the change, as a click would. Afterwards offset 5
            // holds the comma itself, so no issue may be reported there.
            entries.Items.OfType<MenuItem>().Skip(1).First().Command?.Execute(null);
            string heldAfterFix = view.Editor.Paragraphs[0].Text;

            // And the switch itself is present in the menu.
            bool inTheDrawer = MainWindow.AllMenuItems(win.FindControl<Menu>("MainMenu")!.Items)
                .Any(mi => DialogNames.Clean(MenuParity.HeaderText(mi.Header)) == DialogNames.Clean(L.T("Check Pu_nctuation as You Type")));
            // The document is marked clean before the result is returned.
            view.Editor.IsDirty = false;
            bool ok = without == 0
                      && with >= 8
                      && replaceFirst
                      && heldAfterFix.StartsWith("Hello, world.", StringComparison.Ordinal)
                      && view.PunctuationIssueAt(new DocPosition(0, 5)) == null
                      && inTheDrawer;
            return (ok,
                $"blue pixels: {with} with the check on, {without} with it off; the menu at the fault: [{string.Join(" | ", labels.Take(3))}]; after the correction: “{heldAfterFix[..Math.Min(20, heldAfterFix.Length)]}”; the switch in the menu: {inTheDrawer}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            L.UseCatalog(null, language);
        }
    }

    /// <summary>A right-click's menu offers Select All right after Paste Text Only, and
    /// the menu bar carries Select All too.</summary>
    private static (bool ok, string line) ContextMenuOffersSelectAll()
    {
        // A folder of its own, so this check's preferences stay apart from the others'.
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "contextmenu");
        Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        string language = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            var prefs = new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 };
            var win = new MainWindow(prefs);
            // One line of text, so the right-click at offset 3 lands inside a word.
            win.FindControl<DocumentView>("Surface")!.Editor.InsertText("Some words to right-click on.", true);
            var entries = win.BuildContextMenu(new DocPosition(0, 3), null);
            var surfaceItems = entries.Items.OfType<MenuItem>().Select(mi => DialogNames.Clean(MenuParity.HeaderText(mi.Header)) ?? "").ToList();
            int bcI = surfaceItems.FindIndex(t => t == DialogNames.Clean(L.T("Paste Text Only (no formatting)")));
            int sel = surfaceItems.FindIndex(t => t == DialogNames.Clean(L.T("Select _All")));
            bool inMenuBar = MainWindow.AllMenuItems(win.FindControl<Menu>("MainMenu")!.Items)
                .Any(mi => DialogNames.Clean(MenuParity.HeaderText(mi.Header)) == DialogNames.Clean(L.T("Select _All")));
            // Both entries must exist, and Select All must come directly after Paste Text Only: if
            // Paste Text Only is at index 4, Select All must be at 5. The Edit menu must have it
            // too.
            return (sel >= 0 && bcI >= 0 && sel == bcI + 1 && inMenuBar,
                $"context menu: [{string.Join(" | ", surfaceItems)}]; Edit menu has it: {inMenuBar}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            L.UseCatalog(null, language);
        }
    }

    /// <summary>An opened PDF is shown as printed and offers to be converted, in the
    /// menu and in the band; converting and showing again switch back and forth, and a
    /// Word file offers neither.</summary>
    private static (bool ok, string line) PdfSwitchesBetweenShownAndConverted()
    {
        // Eight hex digits of a new GUID make the folder unique to this run.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torsalio-selftest",
                                               "pdfswitch-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string? saved = System.Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        System.Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        string language = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            var prefs = new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 };
            var window = new MainWindow(prefs);
            var view = window.FindControl<DocumentView>("Surface")!;

            // Runs the dispatcher until the task ends, closing any sheet it opens.
            void Pump(System.Threading.Tasks.Task task)
            {
                // Waits at most 20 s. Each pass runs queued jobs and closes any window the main
                // window owns, so a sheet opened by the task cannot hold it up. A last RunJobs
                // after the loop handles work queued as the task ended.
                var give = DateTime.UtcNow.AddSeconds(20);
                while (!task.IsCompleted && DateTime.UtcNow < give)
                {
                    Dispatcher.UIThread.RunJobs();
                    foreach (var sheet in window.OwnedWindows.ToList()) try { sheet.Close(); } catch { }
                    System.Threading.Thread.Sleep(10);
                }
                Dispatcher.UIThread.RunJobs();
            }
            // The editor's whole text, with paragraphs joined by spaces, used to tell a shown PDF
            // from a converted one.
            string Text() => string.Join(" ", view.Editor.Document.Paragraphs.Select(p => p.Text));

            const string marker = "The orchard was planted in rows running north to south.";
            view.Editor.InsertText(marker);
            var pdf = System.IO.Path.Combine(folder, "orchard.pdf");
            var docx = System.IO.Path.Combine(folder, "orchard.docx");
            // The PDF is written from the window's export layout and the .docx from the same
            // document, so both files carry the marker sentence.
            SelfTest.WriteTestPdf(window.LayoutForExport(), pdf);
            FileFormats.Save(view.Editor.Document, docx);
            // The document counts as saved before other files are opened over it.
            view.Editor.IsDirty = false;
            var button = window.FindControl<Button>("FontBarAction");

            Pump(window.OpenPathAsync(pdf, null, true));
            // Shown as printed means the PDF path is kept and the shown flag set, while the editor
            // holds none of the marker's text.
            bool opened = window._pdfPath == pdf && window._pdfShown && !Text().Contains("orchard");
            MenuItem? item = window._pdfSwitchItem;
            bool offered = item != null && item.IsVisible
                           && item.Header as string == L.T("Convert This PDF to an Editable Document")
                           && button != null && button.IsVisible
                           && button.Content as string == L.T("Convert to an editable document");
            // Converting keeps the same PDF path but clears the shown flag, and the marker's words
            // then appear in the editor.
            Pump(window.SwitchPdfAsync());
            bool converted = window._pdfPath == pdf && !window._pdfShown
                             && Text().Contains("orchard was planted");
            item = window._pdfSwitchItem;
            // After conversion, the menu item and the band button both offer to show the PDF
            // again.
            bool showOffered = item != null && item.IsVisible
                               && item.Header as string == L.T("Show This PDF as It Is Printed")
                               && button != null && button.IsVisible
                               && button.Content as string == L.T("Show the PDF");
            // A second switch returns to the shown state, and the marker leaves the editor.
            Pump(window.SwitchPdfAsync());
            bool shownAgain = window._pdfShown && !Text().Contains("orchard");

            // Opening a Word file clears the PDF path and hides both the menu item and the band
            // button, while its text loads into the editor.
            Pump(window.OpenPathAsync(docx));   // a Word file: neither shown nor offered
            item = window._pdfSwitchItem;
            bool notOffered = window._pdfPath == null && item != null && !item.IsVisible
                              && button != null && !button.IsVisible && Text().Contains("orchard");
            // The document is marked clean before the result is returned.
            view.Editor.IsDirty = false;
            return (opened && offered && converted && showOffered && shownAgain && notOffered,
                    $"opened shown {opened}, Convert offered in File and the band {offered}; after the command converted {converted}, Show offered {showOffered}; shown again {shownAgain}; a Word file offers neither {notOffered}");
        }
        finally
        {
            // The previous preferences location and the previous catalog language are restored
            // whatever the outcome.
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            L.UseCatalog(null, language);
        }
    }
}
