/*
 * Self-tests on the main window, each returning an (Ok, Detail) pair: Ok is true only when every
 * check holds, and Detail reports the measured values either way. Each test builds its own window,
 * view, document or temporary files, drives them as a user or screen reader would, then reads back
 * the outcome. Several tests change process-wide state (the TORSALIO_PREFS variable, the language
 * catalog, the shortcut set, font aliasing) and restore it in a finally block.
 * Dispatcher.UIThread.RunJobs is called after each action so queued UI work has run before results
 * are read. Shared helpers flatten the menu tree, build a five-page document and measure where
 * pages and text columns land.
 */
namespace TorsaLio.UI;

using System.Collections;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using Run = TorsaLio.Model.Run;
using TorsaLio.Text;

public partial class MainWindow : Window
{
    // ---- self-tests ---------------------------------------------------------

    static (bool Ok, string Detail) MenusAnswerAScreenReader()
    {
        // Each run gets its own folder, and TORSALIO_PREFS points at it until the finally block
        // restores the old value.
        var prefsDir = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "menus-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // The folder exists before TORSALIO_PREFS is pointed at it.
        Directory.CreateDirectory(prefsDir);
        var oldPrefs = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", prefsDir);
        // The name and key checks below expect the English catalog and the gestures that
        // Shortcuts.Gesture returns for the set chosen here, so both are saved and then switched.
        var oldLanguage = L.Requested;
        L.UseCatalog(null, "en");
        var oldShortcuts = Shortcuts.Current.Id;
        Shortcuts.Use("");
        try
        {
            // The start window and splash are switched off, so constructing the window opens
            // nothing else.
            var window = new MainWindow(new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 });
            var view = window.FindControl<DocumentView>("Surface")!;
            var menu = window.FindControl<Menu>("MainMenu")!;
            // Flattens the whole menu tree depth-first, so nested items are counted and searched
            // too.
            var items = AllMenuItems(menu.Items).ToList();
            // An item counts as not operable when it is not a SwMenuItem. At most five headers are
            // kept for the report: a non-string header is reported by its type name, a missing one
            // as "?".
            var notOperable = items
                .Where(m => m is not SwMenuItem)
                .Select(m => m.Header as string ?? m.Header?.GetType().Name ?? "?")
                .Take(5)
                .ToList();
            // The default gesture is mapped through the current shortcut set, and the matching
            // item is found by its HotKey.
            var zoomKey = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+OemPlus"));
            var zoomIn = items.FirstOrDefault(m => m.HotKey != null && m.HotKey.Equals(zoomKey));
            double zoomBefore = view.Zoom;
            bool invoked = false;
            if (zoomIn != null)
            {
                // The item is invoked through its automation peer, as assistive technology would.
                // RunJobs drains the dispatcher, so the zoom change has landed before Zoom is
                // read.
                var invoker = ControlAutomationPeer.CreatePeerForElement(zoomIn).GetProvider<IInvokeProvider>();
                if (invoker != null)
                {
                    invoked = true;
                    invoker.Invoke();
                    Dispatcher.UIThread.RunJobs();
                }
            }
            // The tiny margin keeps floating-point noise from counting as a zoom.
            bool zoomed = view.Zoom > zoomBefore + 1e-9;

            var firstMenu = menu.Items.OfType<MenuItem>().FirstOrDefault();
            var firstExpand = firstMenu == null ? null : ControlAutomationPeer.CreatePeerForElement(firstMenu).GetProvider<IExpandCollapseProvider>();
            // A top-level menu must report that it opens a menu and is currently collapsed.
            bool firstHoldsSubmenu = firstExpand != null && firstExpand.ShowsMenu && firstExpand.ExpandCollapseState == ExpandCollapseState.Collapsed;

            var zoomExpand = zoomIn == null ? null : ControlAutomationPeer.CreatePeerForElement(zoomIn).GetProvider<IExpandCollapseProvider>();
            // A plain command must report that it opens no menu.
            bool commandHoldsNone = zoomExpand != null && !zoomExpand.ShowsMenu;

            var ctrlH = KeyGesture.Parse("Ctrl+H");
            // Ctrl+H is parsed as it stands, not mapped through Shortcuts, so the window must bind
            // exactly that gesture.
            bool ctrlHBound = window.KeyBindings.Any(b => b.Gesture != null && b.Gesture.Equals(ctrlH));

            var newKey = KeyGesture.Parse(Shortcuts.Gesture("Ctrl+N"));
            var newItem = items.FirstOrDefault(m => m.HotKey != null && m.HotKey.Equals(newKey));
            // The toolkit's name is read before DialogNames.NameAll runs, and the window's name
            // after it. Both must be "New", and the peer's accelerator text must be "Ctrl+N".
            string peerName = newItem != null ? ControlAutomationPeer.CreatePeerForElement(newItem).GetName() ?? "" : "";
            DialogNames.NameAll(menu);
            string windowName = newItem != null ? AutomationProperties.GetName(newItem) ?? "" : "";
            string accelerator = newItem != null ? ControlAutomationPeer.CreatePeerForElement(newItem).GetAcceleratorKey() ?? "" : "";
            bool named = peerName == "New" && windowName == "New" && accelerator == "Ctrl+N";

            view.Editor.IsDirty = false;
            // Non-short-circuit & is used, though every part has already been computed; more than
            // 100 menu items are required.
            bool ok = (items.Count > 100 && notOperable.Count == 0) & invoked & zoomed & firstHoldsSubmenu & commandHoldsNone & ctrlHBound & named;
            return (ok, $"menu items {items.Count}, not operable {notOperable.Count}{(notOperable.Count > 0 ? " [" + string.Join(", ", notOperable) + "]" : "")}; Zoom In found {zoomIn != null}, can be invoked {invoked}, carried out {zoomed} (zoom {zoomBefore:0.00} -> {view.Zoom:0.00}); the first menu says it holds a submenu {firstHoldsSubmenu}; a command says it holds none {commandHoldsNone}; Ctrl+H is a key of the window {ctrlHBound}; the item with the key Ctrl+N is named [{peerName}] by the toolkit and [{windowName}] by the window's naming, its key [{accelerator}]");
        }
        catch (Exception ex)
        {
            // Any exception turns into a failed result carrying its type and message.
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Shortcut set, preferences folder and language are put back whether the test passed,
            // failed or threw.
            Shortcuts.Use(oldShortcuts);
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", oldPrefs);
            L.UseCatalog(null, oldLanguage);
        }
    }

    static (bool Ok, string Detail) AnAliasedTypefaceTakesItsTwin()
    {
        var fonts = PdfWriter.EnsureFonts();
        bool oldAliases = FontFamilies.DeviceNamesAreAliases;
        var oldAnswers = FontFamilies.DeviceAnswersTo;
        // Remembers whether Times New Roman was already hidden, so the finally block removes only
        // what this test added.
        bool wasMissing = fonts.PretendMissing.Contains("Times New Roman");
        try
        {
            fonts.PretendMissing.Add("Times New Roman");
            // The device is made to answer only to Times New Roman, compared without regard to
            // case.
            FontFamilies.DeviceAnswersTo = n => n.Equals("Times New Roman", StringComparison.OrdinalIgnoreCase);
            // With device names trusted, the hidden face must come back under its own name and
            // Item2 false. With names treated as aliases, it must come back as Liberation Serif
            // with Item2 true.
            FontFamilies.DeviceNamesAreAliases = false;
            var trusted = FontFamilies.DrawnAs("Times New Roman");
            FontFamilies.DeviceNamesAreAliases = true;
            var aliased = FontFamilies.DrawnAs("Times New Roman");
            string report = FontFamilies.TwinReport();
            // Either of two renderings of the same stamp is accepted: one in CT, six hours behind,
            // and one in UTC.
            string buildLine = AboutInfo.PhoneBuildLine("2026-11-27 16:10", "android");
            bool buildLineRight = buildLine == "2026-11-27_1010 CT, android" || buildLine == "2026-11-27_1610 UTC, android";
            // The stamp of this build must also yield a line.
            bool stamped = AboutInfo.PhoneBuildLine(AboutInfo.CompiledUtc, "android") != null;
            // The report must split on "; " into exactly five entries, in the order listed, each
            // starting with its family name and a space.
            var twins = report.Split("; ", StringSplitOptions.None);
            bool allTwins = twins.Length == 5
                && new[] { "Arial", "Calibri", "Cambria", "Courier New", "Times New Roman" }
                    .Zip(twins)
                    .All(p => p.Second.StartsWith(p.First + " ", StringComparison.Ordinal));
            bool ok = (trusted.Item1 == "Times New Roman" && !trusted.Item2
                    && aliased.Item1 == "Liberation Serif" && aliased.Item2
                    && report.Contains("Times New Roman as Liberation Serif", StringComparison.Ordinal))
                & allTwins & buildLineRight & stamped;
            return (ok, $"names trusted: {trusted.Item1} (own {trusted.Item2}); names as aliases: {aliased.Item1} (own {aliased.Item2}); the report [{report}]; a build line [{buildLine}]; this compile stamped {stamped} [{AboutInfo.CompiledUtc}]");
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Hidden fonts, aliasing flag and device predicate are restored even after an
            // exception.
            if (!wasMissing) fonts.PretendMissing.Remove("Times New Roman");
            FontFamilies.DeviceNamesAreAliases = oldAliases;
            FontFamilies.DeviceAnswersTo = oldAnswers;
        }
    }

    static (bool Ok, string Detail) SkyLeavesBeforeAQuestion()
    {
        // The splash is not activated and stays out of focus, like the main window created next.
        var splash = new SplashWindow("TorsaLio", "Brarerex Evvetec Software", default) { ShowActivated = false };
        var main = new Window { Width = 300, Height = 200, ShowActivated = false, ShowInTaskbar = false };
        Window? question = null;
        try
        {
            splash.Show();
            main.Show();
            // RunJobs lets both Show calls take effect before visibility is read.
            Dispatcher.UIThread.RunJobs();
            // With only the main window shown, the splash must stay visible.
            bool staysAlone = splash.IsVisible;
            question = new Window { Width = 200, Height = 100, ShowActivated = false, ShowInTaskbar = false };
            // A window owned by the main window must make the splash go away.
            question.Show(main);
            Dispatcher.UIThread.RunJobs();
            bool takenAway = !splash.IsVisible;
            return (staysAlone & takenAway, $"over the main window alone the sky stays {staysAlone}; a window opened on the main window takes it away {takenAway} (windows seen opening under a sky: {SplashWindow.Seen}; the second has an owner: {question.Owner != null})");
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Each close runs in its own try, so a failure in one does not skip the others.
            try { question?.Close(); } catch { }
            try { main.Close(); } catch { }
            try { splash.DismissNow(); } catch { }
        }
    }

    static (bool Ok, string Detail) PdfQuestionByContents()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "pdfask-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        var billPdf = Path.Combine(dir, "bill.pdf");
        var bill = Path.Combine(dir, "bill");
        var notes = Path.Combine(dir, "notes.txt");
        var letterDocx = Path.Combine(dir, "letter.docx");
        var letterPdf = Path.Combine(dir, "letter.pdf");
        // bill.pdf holds only a PDF header and end marker; bill holds the same bytes with no
        // extension.
        File.WriteAllText(billPdf, "%PDF-1.4\n%%EOF\n");
        File.Copy(billPdf, bill);
        File.WriteAllText(notes, "Amount due");
        // A Word document is saved and then copied under a .pdf name.
        var letter = new Document();
        letter.Paragraphs[0].Runs.Add(new Run { Text = "Dear reader" });
        FileFormats.Save(letter, letterDocx, null, null, null, default);
        File.Copy(letterDocx, letterPdf);
        // The expected answers are true for both PDF byte copies and false for the text file and
        // the misnamed Word file, so the question must follow the contents, not the extension.
        bool billPdfAsked = AsksShowOrConvert(billPdf);
        bool billAsked = AsksShowOrConvert(bill);
        bool notesAsked = AsksShowOrConvert(notes);
        bool letterAsked = AsksShowOrConvert(letterPdf);
        return (billPdfAsked & billAsked && !notesAsked && !letterAsked,
            $"bill.pdf asked: {billPdfAsked}; the same PDF named 'bill' asked: {billAsked}; notes.txt asked: {notesAsked}; a Word file named letter.pdf asked: {letterAsked}");
    }

    static (bool Ok, string Detail) AutoSaveWritesOnlyWhereItIsOn()
    {
        // Waits for a task, running dispatcher jobs every 10 ms so work queued on the UI thread
        // can proceed. It gives up silently after 30 seconds, and the checks that follow then
        // fail.
        static void Pump(Task work)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!work.IsCompleted && DateTime.UtcNow < until)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
        }

        // A file's text is its loaded paragraphs joined by single spaces.
        static string TextOf(string path)
            => string.Join(" ", FileFormats.Load(path).Paragraphs.Select(p => p.Text));

        var dir = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "autosave-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        var oldPrefs = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", dir);
        var oldLanguage = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            // Two identical files are written; only own.docx has autosave switched on, through its
            // AutoSaveKey entry in the preferences.
            var own = Path.Combine(dir, "own.docx");
            var other = Path.Combine(dir, "other.docx");
            foreach (var path in new[] { own, other })
            {
                var document = new Document();
                document.Paragraphs[0].Runs.Add(new Run { Text = "First words." });
                FileFormats.Save(document, path, null, null, null, default);
            }

            var window = new MainWindow(new Preferences
            {
                Language = "en",
                ShowStartWindow = false,
                ShowSplash = false,
                AutosaveMinutes = 60,
                AutoSaveFiles = { [AutoSaveKey(own)] = true },
            });
            var view = window.FindControl<DocumentView>("Surface")!;

            var openOwn = window.OpenPathAsync(own, null, null, false);
            Pump(openOwn);
            var paragraphs = view.Editor.Paragraphs;
            // The caret goes to the end of the last paragraph, so the inserted words are appended
            // to the existing text.
            view.Editor.SetCaret(new DocPosition(paragraphs.Count - 1, paragraphs[paragraphs.Count - 1].Text.Length));
            view.Editor.InsertText(" Typed later.", true);
            bool dirtyAfterTyping = view.Editor.IsDirty;
            Pump(window.AutoSaveFileAsync());
            string ownText = TextOf(own);
            // The backup name comes from the localized "Backup of {0}" template, which is why the
            // English catalog is in force.
            string backup = Path.Combine(dir, L.T("Backup of {0}", "own.docx"));
            bool written = ownText.Contains("Typed later.");
            // The backup must exist and still hold the text as opened, without the typed words.
            bool backupAsOpened = File.Exists(backup) && !TextOf(backup).Contains("Typed later.");
            // A successful autosave must leave the editor clean.
            bool cleanAfter = !view.Editor.IsDirty;

            var openOther = window.OpenPathAsync(other, null, null, false);
            Pump(openOther);
            paragraphs = view.Editor.Paragraphs;
            view.Editor.SetCaret(new DocPosition(paragraphs.Count - 1, paragraphs[paragraphs.Count - 1].Text.Length));
            view.Editor.InsertText(" Not for the file.", true);
            Pump(window.AutoSaveFileAsync());
            // For the file without autosave, the file must be unchanged and the editor must still
            // hold unsaved changes.
            bool untouched = !TextOf(other).Contains("Not for the file.") && view.Editor.IsDirty;
            // Unlike the tests above, this one has no catch, so an exception passes to the caller
            // after the finally block.
            view.Editor.IsDirty = false;

            return (dirtyAfterTyping & written & backupAsOpened & cleanAfter & untouched,
                $"opened {openOwn.IsCompleted}/{openOther.IsCompleted}; on: written {written}, backup as opened {backupAsOpened}, clean after {cleanAfter}; only opened: untouched and still unsaved {untouched}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", oldPrefs);
            L.UseCatalog(null, oldLanguage);
        }
    }

    /// <summary>
    /// Yields each MenuItem and then all of its descendants, depth-first. Anything that is not a
    /// MenuItem is skipped, and its contents are not searched.
    /// </summary>
    static IEnumerable<MenuItem> AllMenuItems(IEnumerable items)
    {
        foreach (var item in items)
        {
            if (item is MenuItem menuItem)
            {
                yield return menuItem;
                foreach (var child in AllMenuItems(menuItem.Items))
                    yield return child;
            }
        }
    }

    internal void OpenPanesForAudit()
    {
        // ToggleNavigator flips the pane, so it is called only when the preferences say the
        // navigator is hidden.
        ShowCommentsPane(true, false);
        if (!_prefs.ShowNavigator) ToggleNavigator();
    }

    /// <summary>
    /// Builds nine paragraphs: "Page 1" to "Page 5", with a page-break paragraph between each pair
    /// and none after the last.
    /// </summary>
    static Document FivePages()
    {
        var document = Document.CreateEmpty();
        document.Paragraphs.Clear();
        for (int page = 0; page < 5; page++)
        {
            var text = new Paragraph();
            text.Runs.Add(Run.OfText("Page " + (page + 1), null));
            document.Paragraphs.Add(text);
            if (page < 4)
            {
                var pageBreak = new Paragraph();
                pageBreak.Runs.Add(Run.PageBreakRun());
                document.Paragraphs.Add(pageBreak);
            }
        }
        return document;
    }

    static (bool Ok, string Detail) PagesLineUpByTheirText()
    {
        var document = FivePages();
        // On this paper the wide margin alternates sides between facing pages. The text column's
        // middle sits at 90 + 306/2 = 243 points on one kind of page and 36 + 153 = 189 on the
        // other, 54 points apart before scaling.
        document.FinalSection.PageWidth = 432;
        document.FinalSection.PageHeight = 648;
        document.FinalSection.MirrorMargins = true;
        document.FinalSection.MarginLeft = 90;
        document.FinalSection.MarginRight = 36;
        var view = new DocumentView();
        view.LoadDocument(document);
        if (view.Layout.PageCount != 5)
            return (false, $"page count {view.Layout.PageCount}");

        // Each pass below uses a height one unit different from the last, so Avalonia cannot skip
        // the measure as a repeat.
        view.Measure(new Size(400, 800));
        view.Arrange(new Rect(0, 0, 400, 800));
        double[] byPaper = TextMiddles(view);
        double[] paperLefts = PageLefts(view);
        // Mirroring shows as pages 0 and 1 differing by more than 40 units, while pages 0 and 2,
        // and 1 and 3, match within half a unit.
        bool mirrored = Math.Abs(byPaper[1] - byPaper[0]) > 40
            && Math.Abs(byPaper[2] - byPaper[0]) < 0.5
            && Math.Abs(byPaper[3] - byPaper[1]) < 0.5;

        view.AlignPagesByText = true;
        view.Measure(new Size(400, 801));
        view.Arrange(new Rect(0, 0, 400, 801));
        double[] lined = TextMiddles(view);
        double[] linedLefts = PageLefts(view);
        // With alignment on, every page's text middle must be within half a unit of page 0's.
        bool linedUp = lined.All(x => IsLinedUp(lined, x));
        // Aligning may shift pages, but no page's left edge may go past the view's left side.
        bool onScreen = linedLefts.All(x => x >= -0.5);

        view.AlignPagesByText = false;
        view.Measure(new Size(400, 802));
        view.Arrange(new Rect(0, 0, 400, 802));
        double[] back = PageLefts(view);
        // Switched off again, each page must return within half a unit of its first position.
        bool restored = Enumerable.Range(0, 5).All(i => IsBackInPlace(back, paperLefts, i));

        bool ok = mirrored & linedUp & onScreen & restored;
        return (ok, $"by the paper the text's middles stand at {string.Join(", ", byPaper.Select(m => m.ToString("0.#")))}; lined up at {string.Join(", ", lined.Select(m => m.ToString("0.#")))}, the pages' left edges {string.Join(", ", linedLefts.Select(x => x.ToString("0.#")))}; switched off again {string.Join(", ", back.Select(x => x.ToString("0.#")))} for {string.Join(", ", paperLefts.Select(x => x.ToString("0.#")))}");
    }

    /// Where each page's left edge stood at the view's last measure.
    static double[] PageLefts(DocumentView view) =>
        Enumerable.Range(0, view.Layout.PageCount).Select(i => view.PageRect(i).X).ToArray();

    /// Where the middle of each page's text column stands across the view: the page's placed
    /// left edge plus the column's middle on the paper, at the scale the page was placed at.
    static double[] TextMiddles(DocumentView view) =>
        Enumerable.Range(0, view.Layout.PageCount).Select(i =>
        {
            var page = view.Layout.Pages[i];
            var placed = view.PageRect(i);
            // A page of zero width gets scale 0, and its middle is then just its placed left edge.
            double scale = page.Width > 0 ? placed.Width / page.Width : 0;
            return placed.X + (page.ContentLeft + page.ContentWidth / 2) * scale;
        }).ToArray();

    // Within half a unit, as the placement rounds.
    static bool IsLinedUp(double[] middles, double x) => Math.Abs(x - middles[0]) < 0.5;

    /// <summary>
    /// Compares one page's left edge before and after, within the same half unit.
    /// </summary>
    static bool IsBackInPlace(double[] now, double[] before, int i) => Math.Abs(now[i] - before[i]) < 0.5;

    static (bool Ok, string Detail) SpreadModePlacesPagesAsABook()
    {
        var view = new DocumentView();
        view.LoadDocument(FivePages());
        if (view.Layout.PageCount != 5)
            return (false, $"page count {view.Layout.PageCount}");
        view.Mode = ViewMode.Spread;
        view.Measure(new Size(1200, 800));
        view.Arrange(new Rect(0, 0, 1200, 800));
        var r0 = view.PageRect(0);
        var r1 = view.PageRect(1);
        var r2 = view.PageRect(2);
        var r3 = view.PageRect(3);
        var r4 = view.PageRect(4);
        // In a 1200-wide view the first page stands alone on the right, at or past the middle (X
        // at least 599).
        bool firstOnTheRight = r0.Width > 0 && r0.X > 600 - r0.Width && r0.X >= 599;
        // Pages 1 and 2 share a row and meet edge to edge.
        bool pairMeets = Math.Abs(r1.Y - r2.Y) < 0.5 && r1.Right <= r2.X + 0.5 && Math.Abs(r1.Right - r2.X) < 0.5;
        // Each row starts below the one before; pages 3 and 4 share the third row.
        bool rowsStack = r1.Y > r0.Y + r0.Height - 1 && r3.Y > r1.Y + r1.Height - 1 && Math.Abs(r3.Y - r4.Y) < 0.5;
        // The right-hand pages 0, 2 and 4 all start at the same X.
        bool rightsAlign = Math.Abs(r2.X - r0.X) < 0.5 && Math.Abs(r4.X - r0.X) < 0.5;
        return (firstOnTheRight & pairMeets & rowsStack & rightsAlign, $"r0 {r0} r1 {r1} r2 {r2} r3 {r3} r4 {r4}");
    }

    static (bool Ok, string Detail) PrintPreviewShowsTheAcceptedCopyAndRenders()
    {
        static bool White(SKColor color) => color.Red > 240 && color.Green > 240 && color.Blue > 240;

        var document = Document.CreateEmpty();
        document.Paragraphs.Clear();
        var first = new Paragraph();
        first.Runs.Add(Run.OfText("Kept. ", null));
        // A 400-word deleted revision follows the kept text, so the on-screen layout, which still
        // shows deletions, runs to many lines on page 0.
        var gone = Run.OfText(string.Join(" ", Enumerable.Repeat("gone", 400)), null);
        gone.Revision = RevisionKind.Deleted;
        gone.RevisionAuthor = "T";
        gone.RevisionDate = new DateTime(2026, 10, 14);
        first.Runs.Add(gone);
        document.Paragraphs.Add(first);
        for (int page = 0; page < 2; page++)
        {
            var pageBreak = new Paragraph();
            pageBreak.Runs.Add(Run.PageBreakRun());
            document.Paragraphs.Add(pageBreak);
            var text = new Paragraph();
            text.Runs.Add(Run.OfText("Page " + (page + 2), null));
            document.Paragraphs.Add(text);
        }

        var view = new DocumentView();
        view.LoadDocument(document);
        int screenLines = view.Layout.Pages[0].Lines.Count;
        // LayoutForRender lays out the accepted copy, so dropping the deletion must leave page 0
        // with at most two lines and fewer than on screen.
        var accepted = Paginator.LayoutForRender(view.Formatter, view.Editor.Document, view.Layout);
        int acceptedLines = accepted.Pages[0].Lines.Count;
        bool deletionDropped = screenLines > 3 && acceptedLines < screenLines && acceptedLines <= 2;

        // The preview fits its width to 900 and is measured with near-unbounded height. Its
        // desired height, rounded up, sizes the arrange and the bitmap, which is capped at 4000
        // pixels high.
        var preview = new PrintPreviewView(accepted, view.RenderPageForPrint) { Spread = true };
        int width = 900;
        preview.Zoom = preview.ZoomToFitWidth(width);
        preview.Measure(new Size(width, 100000));
        int height = (int)Math.Ceiling(preview.DesiredSize.Height);
        preview.Arrange(new Rect(0, 0, width, height));
        var r0 = preview.PageRect(0);
        var r1 = preview.PageRect(1);
        var r2 = preview.PageRect(2);
        // There must be two rows: page 0 alone right of the middle (X above 449), then pages 1 and
        // 2 meeting side by side in a row below.
        bool spread = preview.RowCount == 2
            && r0.X > width / 2.0 - 1
            && Math.Abs(r1.Right - r2.X) < 0.5
            && Math.Abs(r1.Y - r2.Y) < 0.5
            && r1.Y > r0.Bottom;
        // The pair must fill the width less 48 within one unit, and more than 90% of it: 852 wide,
        // so the pair's width must lie between 766.8 and 853.
        bool fits = r1.Width + r2.Width <= width - 48 + 1 && r1.Width + r2.Width > (width - 48) * 0.9;

        // The preview is rendered to pixels, encoded to a stream and decoded with SkiaSharp so
        // single pixels can be read.
        using var bitmap = new RenderTargetBitmap(new PixelSize(width, Math.Min(height, 4000)), new Vector(96, 96));
        bitmap.Render(preview);
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        using var decoded = SKBitmap.Decode(stream.ToArray());
        if (decoded == null)
            return (false, "the preview bitmap did not decode");
        // Samples are taken 80% into page 0, at the centre of page 1, and 4 pixels left of page 0
        // at half its height. Both pages must be near-white (every channel above 240), and the gap
        // beside page 0 must not be.
        var pageColor = decoded.GetPixel((int)(r0.X + r0.Width * 0.8), (int)(r0.Y + r0.Height * 0.8));
        var pairColor = decoded.GetPixel((int)(r1.X + r1.Width / 2), (int)(r1.Y + r1.Height / 2));
        var gapColor = decoded.GetPixel((int)r0.X - 4, (int)(r0.Y + r0.Height / 2));
        bool painted = White(pageColor) && White(pairColor) && !White(gapColor);
        return (deletionDropped & spread & fits & painted,
            $"screen lines {screenLines} accepted {acceptedLines}; rows {preview.RowCount} r0 {r0} r1 {r1} r2 {r2}; bitmap {decoded.Width}×{decoded.Height} page {pageColor} pair {pairColor} gap {gapColor}");
    }
}
