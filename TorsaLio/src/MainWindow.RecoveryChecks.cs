/*
 * Self-checks run on the UI thread against real MainWindow instances and against the Recovery and
 * licensing code, each returning a pass flag with a readable account of what it saw. Four of the
 * five checks point TORSALIO_PREFS at a fresh temp folder and restore the earlier value in
 * finally; the two that compare wording also switch to the English catalogue and back. The checks
 * are synchronous, so async work is driven by pumping Dispatcher.UIThread.RunJobs in
 * deadline-bound loops rather than awaited. RunToEnd and RunAnsweringWindows build on
 * RunUntilDone, and LeaveRecovery plants aged files for the two recovery checks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TorsaLio.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorsaLio.L10n;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passes when a Quick Start Guide entry exists anywhere in the main menu. When
    /// QuickStartGuide.Device() returns non-null, it also requires that opening the guide on an
    /// empty window shows a three-page PDF kept off recent files. It further requires that opening
    /// it over unsaved text leaves that text alone and hands the guide to another window.
    /// </summary>
    private static (bool, string) QuickStartOpensFromHelp()
    {
        // Eight hex characters of a new GUID give each run its own folder, so leftovers from an
        // earlier run cannot sway the result.
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "quickstart-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        // TORSALIO_PREFS is pointed at the test folder so the windows made here never touch real
        // preferences; the finally block restores the earlier value, including null.
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        // The requested language is kept for the finally block; English is loaded so menu headers
        // compare against English wording.
        string asks = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            Preferences prefs = new() { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 };
            MainWindow window = new(prefs);
            DocumentView surface = window.FindControl<DocumentView>("Surface")!;

            // Underscores are stripped on both sides, so the match does not depend on where the
            // access-key marker sits in the header.
            bool inMenu = AllMenuItems(window.FindControl<Menu>("MainMenu")!.Items)
                .Any(m => (m.Header as string ?? "").Replace("_", "") == L.T("_Quick Start Guide").Replace("_", ""));
            string? device = QuickStart.QuickStartGuide.Device();
            // The task's outcome is not read; the check judges by the window's _pdfPath, _pdfShown
            // and page count afterwards.
            RunUntilDone(window.QuickStartAsync());
            int pages = surface.Layout.Pages.Count;
            bool shown = window._pdfPath is { } opened && Path.GetFileName(opened).StartsWith("TorsaLio Quick Start", StringComparison.Ordinal) && window._pdfShown;
            // Ignoring case here means a recent entry differing only in letter case still counts
            // as the guide being listed.
            bool notInRecents = !prefs.RecentFiles.Any(r => Path.GetFileName(r).StartsWith("TorsaLio Quick Start", StringComparison.OrdinalIgnoreCase));

            // The first window is marked clean before a second window is built on the same prefs
            // object.
            surface.Editor.IsDirty = false;
            MainWindow other = new(prefs);
            DocumentView otherView = other.FindControl<DocumentView>("Surface")!;
            // One typed paragraph makes this window's document dirty, which is the state the check
            // expects QuickStartAsync to leave untouched.
            otherView.Editor.InsertText("A sentence somebody is working on.", true);
            string? sent = null;
            int asked = 0;
            // The hook records the path and the number of calls; the check requires exactly one
            // call.
            void SendToAnotherWindow(string path) { sent = path; asked++; }
            other.AnotherWindowForTest = SendToAnotherWindow;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            Task openTask = other.QuickStartAsync();
            // Unlike RunUntilDone, each pass also closes every window the second window owns, so a
            // prompt it raises cannot hold the task open; errors from closing are ignored.
            while (!openTask.IsCompleted && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                foreach (Window owned in other.OwnedWindows.ToList()) { try { owned.Close(); } catch { } }
                Thread.Sleep(10);
            }
            // Kept means the single paragraph is still there, no PDF path was set on this window
            // and the document is still dirty.
            bool kept = otherView.Editor.Document.Paragraphs.Count == 1
                && otherView.Editor.Document.Paragraphs[0].Text.StartsWith("A sentence", StringComparison.Ordinal)
                && other._pdfPath is null && otherView.Editor.IsDirty;
            // The check requires IsQuickStartFile to accept the path that was sent and to reject
            // both a same-named file in the check's folder and an other-named file in the
            // TorsaLio-QuickStart temp folder.
            bool sentAway = asked == 1 && sent is not null && IsQuickStartFile(sent)
                && !IsQuickStartFile(Path.Combine(folder, "TorsaLio Quick Start.pdf"))
                && !IsQuickStartFile(Path.Combine(Path.GetTempPath(), "TorsaLio-QuickStart", "My book.pdf"));
            // Cleared so the second window is not left holding unsaved work.
            otherView.Editor.IsDirty = false;

            // With no device, only the menu entry counts; otherwise all six conditions must hold
            // together.
            bool ok = device == null ? inMenu : inMenu && shown && pages == 3 && notInRecents && kept && sentAway;
            return (ok, $"in the Help menu {inMenu}; the device {device ?? "(none)"}; shown as printed {shown}; pages {pages} (made 3); kept off Open Recent {notInRecents}; with a document open: the document stays {kept}, a second window asked for with the guide {sentAway} ({asked})");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            L.UseCatalog(null, asks);
        }
    }

    /// Runs the UI thread's own queue until the task ends (30 seconds at most), so the
    /// continuations it posts there can run. What the task came to is left to the caller,
    /// which judges by what the window shows.
    private static void RunUntilDone(Task work)
    {
        // IsCompleted is tested before each pass, so an already finished task returns at once.
        // After 30 seconds it returns with the task still running, and the caller must check for
        // that.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!work.IsCompleted && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// The task's result once it has run to its end on the UI thread's queue.
    private static T RunToEnd<T>(Func<Task<T>> work)
    {
        var task = work();
        RunUntilDone(task);
        // Without this, task.Result would block on the UI thread that the task's continuations
        // need. A faulted task still throws from Result, wrapped in AggregateException.
        if (!task.IsCompleted) throw new TimeoutException("the work did not end in 30 seconds");
        return task.Result;
    }

    /// As RunToEnd, for work whose save window may be cancelled and give nothing back; the
    /// stand-in windows answer by themselves, so only the queue needs running.
    private static T? RunAnsweringWindows<T>(Func<Task<T>> work) where T : class => RunToEnd(work);

    /// A piece of unsaved work left in the recovery folder by a session that ended, holding
    /// the given text and last written the given number of minutes ago.
    private static void LeaveRecovery(string name, string text, int minutesAgo)
    {
        // Recovery.Folder is read on each call, so files land wherever the folder resolves at that
        // moment.
        string path = Path.Combine(Recovery.Folder, name);
        File.WriteAllText(path, text);
        // Backdating gives files made in a row distinct ages; for example 30, 20 and 10 minutes
        // ago make the first the oldest.
        File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
    }

    /// <summary>
    /// On a desktop, passes when a message dialog opens with its default button holding focus
    /// inside it, Enter on that button answers Ok, and a text box focused by its dialog's Opened
    /// handler still holds focus after two seconds. Phones and tablets pass without being asked.
    /// </summary>
    private static (bool, string) ADialogTakesTheKeyboard()
    {
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            return (true, "a computer's dialogs: not asked on a phone or tablet");
        // The owner is shown without being activated, so any focus the notice ends up with is what
        // the notice itself brought.
        Window owner = new() { Width = 400, Height = 300, ShowActivated = false };
        try
        {
            owner.Show();
            Dispatcher.UIThread.RunJobs();
            string[] texts = ["A notice", "A sentence the person reads.", "A dialog with a box"];
            Task<MessageDialog.Result> answer = MessageDialog.Show(owner, texts[0], texts[1], MessageDialog.Buttons.Ok);
            Window? notice = null;
            Button? button = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            // Polls for up to ten seconds and stops as soon as the first owned window's focused
            // element is a Button.
            while (DateTime.UtcNow < deadline && button is null)
            {
                Dispatcher.UIThread.RunJobs();
                notice = owner.OwnedWindows.FirstOrDefault();
                button = notice is null ? null : FocusOf(notice) as Button;
                if (button is null) Thread.Sleep(10);
            }
            bool opened = notice is not null;
            bool holds = button is not null && button.IsDefault && notice is not null && DrawnInside(notice, button);
            // Enter is raised straight on the focused button as a KeyDown event; the answer then
            // has five seconds to become Ok.
            button?.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            deadline = DateTime.UtcNow.AddSeconds(5);
            while (!answer.IsCompleted && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            bool answered = answer.IsCompleted && answer.Result == MessageDialog.Result.Ok;
            // Leftover notices are closed before the second dialog is shown, so they cannot take
            // its focus.
            foreach (Window owned in owner.OwnedWindows.ToList()) { try { owned.Close(); } catch { } }
            Dispatcher.UIThread.RunJobs();

            TextBox box = Ui.Box("words", 200);
            StackPanel column = Ui.Column(8);
            column.Children.Add(box);
            Window? dialog = null;
            // The OK action reads dialog only when pressed, which is after the next line has
            // assigned it.
            column.Children.Add(Ui.Buttons([Ui.Button("OK", () => dialog!.Close(), true)]));
            dialog = Ui.Dialog(texts[2], 320, column, double.PositiveInfinity);
            dialog.Opened += (_, _) => box.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            Task shownDialog = dialog.ShowDialog(owner);
            deadline = DateTime.UtcNow.AddSeconds(2);
            // The queue runs for the full two seconds rather than stopping early, so a later focus
            // change has time to happen before focus is judged.
            while (DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            bool keptFocus = ReferenceEquals(FocusOf(dialog), box);
            try { dialog.Close(); } catch { }
            deadline = DateTime.UtcNow.AddSeconds(5);
            while (!shownDialog.IsCompleted && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            bool ok = opened && holds && answered && keptFocus;
            return (ok, $"the notice opened {opened}; its default button holds the keyboard {holds}; Enter there answered it {answered}; a box given the keyboard by its dialog keeps it {keptFocus}");
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Runs on success and on exception alike: owned windows close first, then the owner,
            // and one queue pass lets the closes take effect.
            foreach (Window owned in owner.OwnedWindows.ToList()) { try { owned.Close(); } catch { } }
            try { owner.Close(); } catch { }
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Passes when the trial shows its days left on the status button and export menu line, shows a
    /// reminder band once near the end and an ended band once after, and hides all of these for a
    /// decoded licence.
    /// </summary>
    private static (bool, string) TrialIsCountedInTheWindow()
    {
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "trial-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        string asks = L.Requested;
        L.UseCatalog(null, "en");
        try
        {
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            Preferences prefs = new() { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 };
            // The trial counts distinct days of use; this folder is the check's own, so its
            // clock is set to have used the given number of days before today, which the
            // window's reading of the licence then counts as one more.
            void UseTrialDays(int days)
            {
                Directory.CreateDirectory(Preferences.Folder);
                // The file is rewritten on each call, so counts never add up between steps. Lines
                // run from yesterday backwards; for example 2 writes yesterday and the day before,
                // both as yyyy-MM-dd.
                File.WriteAllLines(Path.Combine(Preferences.Folder, LicenseStore.UseDaysFileName),
                    Enumerable.Range(1, days).Select(i => today.AddDays(-i).ToString("yyyy-MM-dd")));
            }
            // What one window shows for a licence state (the one on file when null): the status
            // button and its text, the export menu's trial line and its text, the band and its
            // text, and the band's Buy button. The band is put away first, so each call shows
            // only what that call brought up.
            MainWindow? window = null;
            (bool, string, bool, string, bool, string, bool) ShownFor(LicenseStatus? given)
            {
                // One window is made on first use and reused, so a second call for the same state
                // shows whether the band is kept from appearing twice.
                window ??= new MainWindow(prefs);
                // Null means the status is read from the use-days file in Preferences.Folder,
                // judged for today against LicenseStore.DefaultTrialDays.
                var lic = given ?? LicenseStore.Status(Preferences.Folder, today, LicenseStore.DefaultTrialDays);
                var band = window.FindControl<Border>("TrialBar")!;
                band.IsVisible = false;
                window.ShowTrial(lic);
                window.ShowTrialReminder(lic);
                var status = window.FindControl<Button>("TrialStatus");
                var line = window._trialExportItem;
                return (status?.IsVisible == true, status?.Content as string ?? "",
                    line?.IsVisible == true, line?.Header as string ?? "",
                    band.IsVisible, window.FindControl<TextBlock>("TrialBarText")?.Text ?? "",
                    window.FindControl<Button>("TrialBarBuy")?.IsVisible == true);
            }
            // The check expects 18 prior days to read as 12 left, 25 as 5 left and 30 as the trial
            // over.
            UseTrialDays(18);
            var twelve = ShownFor(null);
            UseTrialDays(25);
            var five = ShownFor(null);
            // A second call on the same day must leave the band hidden, with
            // prefs.TrialReminderShownOn set to today.
            var fiveAgain = ShownFor(null);
            UseTrialDays(30);
            var over = ShownFor(null);
            // Again the band must stay hidden, now because prefs.TrialEndedShown was set by the
            // first call.
            var overAgain = ShownFor(null);
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A fresh P-256 key both signs and reads the short key, so TryDecode succeeds only if
            // encoding and decoding agree. The payload then goes through Evaluate to give the
            // licensed status.
            LicenseKey.TryDecode(LicenseKey.EncodeShort(7, 1, 3, today, null, key), key, out var payload, out _);
            var licensed = ShownFor(LicenseKey.Evaluate(payload, null, today, null, 30));
            // Items run: status visible, its text, menu line visible, its header, band visible,
            // band text, Buy visible. Twelve left must show on both the button and the menu line,
            // with no band.
            bool early = twelve.Item1 && twelve.Item2.Contains("12") && twelve.Item3 && twelve.Item4.Contains("12") && !twelve.Item5;
            // Five left must bring the band with its Buy button and the "5 days of use left"
            // wording.
            bool nearEnd = five.Item1 && five.Item2.Contains("5") && five.Item5 && five.Item6.Contains("5 days of use left") && five.Item7
                && fiveAgain.Item1 && !fiveAgain.Item5 && prefs.TrialReminderShownOn == today.ToString("yyyy-MM-dd");
            // Once over, the status button and menu line are hidden and the band says the trial
            // has ended and that use stays free.
            bool ended = !over.Item1 && !over.Item3 && over.Item5 && over.Item6.Contains("has ended") && over.Item6.Contains("stay free")
                && !overAgain.Item5 && prefs.TrialEndedShown;
            bool paid = payload is not null && !licensed.Item1 && !licensed.Item3 && !licensed.Item5;
            return (early && nearEnd && ended && paid, $"12 left: bar [{twelve.Item2}] {twelve.Item1}, menu [{twelve.Item4}] {twelve.Item3}, band {twelve.Item5}; 5 left: band {five.Item5} [{five.Item6}], again {fiveAgain.Item5}; over: bar {over.Item1}, band {over.Item5} [{over.Item6}], again {overAgain.Item5}; licensed: bar {licensed.Item1}, menu {licensed.Item3}, band {licensed.Item5}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            L.UseCatalog(null, asks);
        }
    }

    /// <summary>
    /// Plants three recovery files and saves them all into a folder already holding Notes.docx. It
    /// requires three saves, the older Notes.docx untouched with a fourth file beside it, every
    /// name ending in .docx and nothing left waiting. A save onto a failing disk must then report a
    /// failed name and keep both new pieces waiting. Discard must delete outright when given null,
    /// move to the check's bin when given a callback, and refuse a file outside the recovery
    /// folder.
    /// </summary>
    private static (bool, string) UnsavedWorkSavedOutOrDeleted()
    {
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "unsaved-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        try
        {
            string rec = Recovery.Folder;
            Directory.CreateDirectory(rec);
            string outDir = Path.Combine(folder, "kept");
            Directory.CreateDirectory(outDir);
            LeaveRecovery("Chapter ~aaaaaaaa.recovery.docx", "first chapter", 30);
            LeaveRecovery("Chapter ~bbbbbbbb.recovery.docx", "second chapter", 20);
            LeaveRecovery("Notes ~cccccccc.recovery.docx", "notes", 10);
            File.WriteAllText(Path.Combine(outDir, "Notes.docx"), "an older document of that name");
            // Everything waiting, saved into the folder of kept files.
            Task<Recovery.SavedOut> SaveOut() => Recovery.SaveAllToFolderAsync(Recovery.Waiting(), outDir);
            // The same, onto a disk that refuses every file.
            Task<Recovery.SavedOut> SaveOutFailing() => Recovery.SaveAllAsync(Recovery.Waiting(), _ => false,
                _ => Task.FromException<Stream>(new IOException("there is no room on the disk")),
                _ => Task.FromException<Stream>(new IOException("there is no room on the disk")));
            var waiting = Recovery.Waiting();
            Recovery.SavedOut result = RunToEnd<Recovery.SavedOut>(SaveOut);
            List<string> names = Directory.GetFiles(outDir).Select(p => Path.GetFileName(p)).OrderBy(n => n, StringComparer.Ordinal).ToList();
            HashSet<string> contents = Directory.GetFiles(outDir).Select(p => File.ReadAllText(p)).ToHashSet();
            // Four names, plus a content set that includes the older text, show the new notes were
            // saved under another name rather than over Notes.docx.
            bool savedOut = waiting.Count == 3 && result.Saved == 3 && result.FailedName == null && names.Count == 4
                && contents.SetEquals(["first chapter", "second chapter", "notes", "an older document of that name"])
                && File.ReadAllText(Path.Combine(outDir, "Notes.docx")) == "an older document of that name"
                && names.All(n => n.EndsWith(".docx", StringComparison.Ordinal))
                && Recovery.Waiting().Count == 0;

            LeaveRecovery("Letter ~dddddddd.recovery.docx", "a letter", 5);
            LeaveRecovery("Poem ~eeeeeeee.recovery.docx", "a poem", 4);
            int opened = 0;
            var stillWaiting = Recovery.Waiting();
            Recovery.SavedOut failed = RunToEnd<Recovery.SavedOut>(SaveOutFailing);
            // Both pieces must still be waiting, because the failed save took nothing off the
            // list.
            bool keptOnList = failed.FailedName != null && Recovery.Waiting().Count == 2;
            string letter = Path.Combine(rec, "Letter ~dddddddd.recovery.docx");
            string poem = Path.Combine(rec, "Poem ~eeeeeeee.recovery.docx");
            // Discard's first item is read as done and its second as sent to a bin; null for the
            // bin must give done without a bin.
            var deleted = Recovery.Discard(letter, null);
            string binned = Path.Combine(folder, "bin.docx");
            // A bin of the check's own: the file is moved there, so it can be taken back.
            bool MoveToBin(string path) { File.Move(path, binned); return true; }
            var toBin = Recovery.Discard(poem, MoveToBin);
            string elsewhere = Path.Combine(outDir, "Chapter.docx");
            // The callback would delete the file, so the file still existing shows Discard refused
            // before calling it.
            var refused = Recovery.Discard(elsewhere, p => { File.Delete(p); return true; });
            bool discarded = deleted.Item1 && !deleted.Item2 && !File.Exists(letter) && toBin.Item1 && toBin.Item2 && File.Exists(binned)
                && !refused.Item1 && File.Exists(elsewhere) && Recovery.Waiting().Count == 0;
            bool ok = savedOut && keptOnList && discarded;
            // The waiting count is shown as 0 when savedOut holds, since savedOut already required
            // an empty list.
            return (ok, $"saved out: {result.Saved} of {waiting.Count} into [{string.Join(", ", names)}], waiting after {(savedOut ? 0 : Recovery.Waiting().Count)}, ok {savedOut}; a copy that failed (\"{failed.FailedName}\": {failed.Why}) took nothing off the list {keptOnList}; deleted for good {deleted.Item1 && !deleted.Item2}, to the bin {toBin.Item2}, a file elsewhere refused {!refused.Item1}");
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally { Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved); }
    }

    private static (bool, string) UnsavedWorkThroughASaveWindow()
    {
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "savewindow-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        try
        {
            string rec = Recovery.Folder;
            Directory.CreateDirectory(rec);
            string outDir = Path.Combine(folder, "kept");
            Directory.CreateDirectory(outDir);
            List<string> given = new();
            string? workFolder = null;
            // Stand-ins for the system's save window, each answering as a person or a disk
            // might: each is handed the copies in TorsaLio's work folder and gives back the
            // bytes it reads from where it saved them, or null for a cancel.
            Task<Recovery.SavedOut> Through(Func<IReadOnlyList<string>, IReadOnlyList<byte[]?>?> answer) =>
                Recovery.SaveAllThroughAsync(Recovery.Waiting(), files =>
                {
                    // The work folder is taken from the first copy handed over, so the check can
                    // later require that folder to be gone.
                    workFolder = Path.GetDirectoryName(files[0]);
                    return Task.FromResult(answer(files));
                });
            IReadOnlyList<byte[]?> SaveEach(IReadOnlyList<string> files)
            {
                var back = new List<byte[]?>();
                foreach (var f in files)
                {
                    string to = Path.Combine(outDir, Path.GetFileName(f));
                    given.Add(Path.GetFileName(f));
                    // Each copy is written into the kept folder and its bytes are then read back
                    // from there, as a real save window's result would be.
                    File.Copy(f, to, overwrite: true);
                    back.Add(File.ReadAllBytes(to));
                }
                return back;
            }
            Task<Recovery.SavedOut> SaveThroughWindow() => Through(SaveEach);
            Task<Recovery.SavedOut> CancelSaveWindow() => Through(_ => null);
            // One copy could not be read back.
            Task<Recovery.SavedOut> SaveUnreadCopy() => Through(files => [.. files.Select((f, i) => i == 0 ? null : File.ReadAllBytes(f))]);
            // One copy reads back with other bytes than were sent.
            Task<Recovery.SavedOut> SaveDifferingCopy() => Through(files => [.. files.Select((f, i) => i == 0 ? [.. File.ReadAllBytes(f), (byte)'!'] : File.ReadAllBytes(f))]);
            // The first copy is given back for every piece.
            Task<Recovery.SavedOut> SaveOneCopyForTwo() => Through(files => [.. files.Select(_ => File.ReadAllBytes(files[0]))]);
            LeaveRecovery("Chapter ~aaaaaaaa.recovery.docx", "first chapter", 30);
            LeaveRecovery("Chapter ~bbbbbbbb.recovery.docx", "second chapter", 20);
            LeaveRecovery("Notes ~cccccccc.recovery.docx", "notes", 10);
            var waiting = Recovery.Waiting();
            // A cancelled window gives null here, so the result is nullable.
            Recovery.SavedOut? result = RunAnsweringWindows<Recovery.SavedOut>(SaveThroughWindow);
            HashSet<string> contents = Directory.GetFiles(outDir).Select(p => File.ReadAllText(p)).ToHashSet();
            // Names must be distinct even ignoring case, so no two pieces could land on one file
            // on a case-insensitive disk.
            bool handedOver = waiting.Count == 3 && result is not null && result.Saved == 3 && result.FailedName == null
                && given.Count == 3 && given.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 3
                && given.All(n => n.EndsWith(".docx", StringComparison.Ordinal) && !n.Contains(".recovery.docx", StringComparison.OrdinalIgnoreCase))
                && contents.SetEquals(["first chapter", "second chapter", "notes"])
                && Recovery.Waiting().Count == 0 && workFolder != null && !Directory.Exists(workFolder);

            LeaveRecovery("Letter ~dddddddd.recovery.docx", "a letter", 5);
            LeaveRecovery("Poem ~eeeeeeee.recovery.docx", "a poem", 4);
            var two = Recovery.Waiting();
            // Each later attempt reads Recovery.Waiting() afresh, so it relies on this one leaving
            // both pieces on the list.
            bool cancelKeeps = RunAnsweringWindows<Recovery.SavedOut>(CancelSaveWindow) is null && Recovery.Waiting().Count == 2;
            Recovery.SavedOut? unread = RunAnsweringWindows<Recovery.SavedOut>(SaveUnreadCopy);
            bool unreadKept = unread is not null && unread.FailedName != null && Recovery.Waiting().Count == 2;
            Recovery.SavedOut? differing = RunAnsweringWindows<Recovery.SavedOut>(SaveDifferingCopy);
            bool differingKept = differing is not null && differing.FailedName != null && Recovery.Waiting().Count == 2;
            Recovery.SavedOut? shared = RunAnsweringWindows<Recovery.SavedOut>(SaveOneCopyForTwo);
            bool sharedKept = shared is not null && shared.FailedName != null && Recovery.Waiting().Count == 2;
            bool ok = handedOver && cancelKeeps && unreadKept && differingKept && sharedKept;
            // The question marks print blanks for any attempt that came back null.
            return (ok, $"handed over [{string.Join(", ", given)}], saved {result?.Saved} of {waiting.Count}, the list empty and the work folder gone {handedOver}; a cancel keeps the list {cancelKeeps}; an unread copy (\"{unread?.FailedName}\": {unread?.Why}) {unreadKept}; a differing copy (\"{differing?.FailedName}\": {differing?.Why}) {differingKept}; one copy for two pieces {sharedKept}");
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
        finally { Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved); }
    }
}
