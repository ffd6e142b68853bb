/*
 * Presses every keyboard shortcut of every chosen key set against one headless main window and
 * judges each press by what it did to the document, the view or the window list. RunVerb points
 * preferences at a throwaway folder, posts AuditAsync onto the UI dispatcher and runs the
 * dispatcher loop until the audit cancels it. AuditAsync writes the sample document and builds the
 * window, then loops over the sets through AuditSetAsync, which calls PressAsync for each key of
 * each command. PressAsync reopens the sample, prepares what the command needs, delivers a real
 * key press and release, and checks the result. The static CommandTrace and Suppressing are shared
 * with the window for the length of a run and cleared afterwards. SelfCheck runs the whole audit
 * in a child process and reads back its summary lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using TorsaLio.Editing;
using TorsaLio.Io.Docx;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// The keyboard gestures tested the way a person uses them: each one pressed, as the platform delivers an
/// actual press, against a window built headlessly, and then read for what the command does to the document:
/// a style when the command sets one, a new window when it opens one, a changed text when it changes the
/// document. Every press runs over the one sample document, opened afresh for each key.
/// </summary>
public static class KeyAudit
{
    /// <summary>Told of every command the window runs while a key is being pressed.</summary>
    internal static Action<string>? CommandTrace;

    /// <summary>Set while an audit runs, so the gestures in <see cref="Outward"/> are not acted on.</summary>
    internal static bool Suppressing;

    /// <summary>
    /// A gesture that is taken outward, because it is the system's one — printing, voice typing, switching
    /// input — so a press of it opens something outside this process.
    /// </summary>
    static readonly HashSet<string> Outward = new(StringComparer.Ordinal) { "Ctrl+P", "Ctrl+Alt+Space", "Win+H" };

    /// <summary>
    /// The gesture is canonicalised before the lookup, so any spelling of an outward gesture
    /// matches; outside an audit this is always false.
    /// </summary>
    internal static bool Suppressed(string standardGesture)
        => Suppressing && Outward.Contains(Shortcuts.Canon(standardGesture));

    /// <summary>
    /// One key all the way through: in which set, for which command, whether it did its work, and through
    /// what — its effect on the document, or only its route to the command.
    /// </summary>
    public sealed record Result(string Set, string Command, string Key, bool Ok, string How, string Detail);

    /// <summary>
    /// The first argument is skipped. The first later argument not starting with "--" names the
    /// set; none or "all" means every set, and "standard" also matches the set whose Id is empty.
    /// Returns 2 for an unknown set, 1 when any set fails or the audit throws, and 0 otherwise.
    /// </summary>
    public static int RunVerb(string[] args)
    {
        bool list = args.Contains("--list");
        // For example, with arguments "--keyaudit", "--list", "x", the set is "x" and every key
        // line is printed.
        string? which = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
        List<Shortcuts.KeySet> sets = which is null || which == "all"
            ? Shortcuts.Sets.ToList()
            : Shortcuts.Sets.Where(s => s.Id.Equals(which, StringComparison.OrdinalIgnoreCase) || (which == "standard" && s.Id.Length == 0)).ToList();
        if (sets.Count == 0)
        {
            Console.Error.WriteLine("no such keyboard set: " + which);
            return 2;
        }

        // Preferences go to a fresh folder named through TORSALIO_PREFS, so the audit's prefs.Save
        // does not write into the caller's. The previous value is put back in the finally.
        string prefsDir = AuditFolder.Fresh("torsalio-keyaudit");
        string? previousPrefs = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", prefsDir);
        // Setting the encoding can throw when there is no console; the run goes on in the default
        // encoding, which the em dash and ellipsis in the report lines may not survive.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }

        // Starts as failure, so the exit code stays 1 unless the audit itself returns one.
        int rc = 1;
        var cts = new CancellationTokenSource();
        // The audit needs the UI thread, so it is posted there; the cancel in its finally is what
        // lets MainLoop below return, even after an exception.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                rc = await AuditAsync(sets, list, prefsDir);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                rc = 1;
            }
            finally
            {
                cts.Cancel();
            }
        });
        try
        {
            Dispatcher.UIThread.MainLoop(cts.Token);
        }
        finally
        {
            // Runs even if the loop throws; the folder holds the saved preferences and the sample
            // document, and a failed delete is ignored.
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", previousPrefs);
            try { Directory.Delete(prefsDir, true); } catch { }
        }
        return rc;
    }

    /// <summary>
    /// The language is forced to English because several checks in PressAsync compare status
    /// messages with English text ("Copy format", "no field"). The current set and language are
    /// restored in the finally.
    /// </summary>
    static async Task<int> AuditAsync(List<Shortcuts.KeySet> sets, bool list, string prefsDir)
    {
        string keepSet = Shortcuts.Current.Id;
        string keepLang = L.Requested;
        L.UseCatalog(null, "en");

        string docPath = Path.Combine(prefsDir, "keys.docx");
        DocxWriter.Write(SampleDocument(), docPath);

        // The start window, splash, comments pane, navigator, ruler and toolbar labels are all
        // turned off, and autosave is set to 60 minutes. Save writes into the folder RunVerb
        // named.
        var prefs = new Preferences
        {
            Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60,
            ShowComments = false, ShowNavigator = false, ShowRuler = false, ToolbarLabels = false
        };
        prefs.Save();

        // Counts sets, not keys: one set with any failed key adds one, and any nonzero count makes
        // the return value 1.
        int bad = 0;
        Suppressing = true;
        // One window serves every set and every key; it is neither activated nor shown in the
        // taskbar.
        var w = new MainWindow(prefs) { ShowActivated = false, ShowInTaskbar = false };
        try
        {
            w.Show();
            await Pump(w, 30);
            foreach (Shortcuts.KeySet set in sets)
            {
                List<Result> results = await AuditSetAsync(w, set, docPath);
                int verified = results.Count(r => r.Ok);
                int byEffect = results.Count(r => r.Ok && r.How == "effect");
                int routed = results.Count(r => r.Ok && r.How == "routed");
                int failed = results.Count(r => !r.Ok);
                // Key lines appear for every key with --list, otherwise only for failures. The
                // summary line is always printed, and SelfCheck parses its "KEYS <set>:" prefix,
                // the number right after the colon, and ", 0 failed".
                foreach (Result r in results)
                    if (list || !r.Ok)
                        Console.WriteLine($"KEY {SetName(set)} {r.Command} {r.Key}: {(r.Ok ? "ok" : "FAIL")} ({r.How}){(string.IsNullOrEmpty(r.Detail) ? "" : " " + r.Detail)}");
                Console.WriteLine($"KEYS {SetName(set)}: {results.Count} keys pressed, {verified} verified ({byEffect} by effect, {routed} routed), {failed} failed — {set.Source}");
                if (failed > 0) bad++;
            }
        }
        finally
        {
            // Clearing the hooks here keeps later commands from being suppressed or recorded into
            // a finished audit's list. The dirty flag is cleared before any window closes, and
            // owned windows close before the main one.
            Suppressing = false;
            CommandTrace = null;
            DocumentView.CommandTrace = null;
            try { w.FindControl<DocumentView>("Surface")!.Editor.IsDirty = false; } catch { }
            foreach (Window owned in w.OwnedWindows.ToList())
            {
                try { owned.Close(); } catch { }
            }
            try { w.Close(); } catch { }
            Shortcuts.Use(keepSet);
            L.UseCatalog(null, keepLang);
            await Task.Delay(50);
        }
        return bad != 0 ? 1 : 0;
    }

    /// <summary>
    /// The set with an empty Id is reported as "standard", the same name RunVerb accepts and
    /// SelfCheck looks for.
    /// </summary>
    static string SetName(Shortcuts.KeySet set) => set.Id.Length != 0 ? set.Id : "standard";

    /// <summary>
    /// Paragraph 1 is the one most checks work on: its word 1 is "second" and its word 2 is
    /// "paragraph". No paragraph contains a "q", "pasted" or a no-break space, so the Undo, Redo,
    /// Paste and NonBreakingSpace checks can test for their presence.
    /// </summary>
    static Document SampleDocument()
    {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Every key does what its command does.", "Normal"));
        doc.Paragraphs.Add(new Paragraph("The second paragraph holds words for bold italic and underline.", "Normal"));
        doc.Paragraphs.Add(new Paragraph("The third paragraph closes the sample.", "Normal"));
        return doc;
    }

    /// <summary>
    /// Waits, then runs every queued dispatcher job and lays the window out, so state read
    /// afterwards reflects what has been handled so far.
    /// </summary>
    static async Task Pump(Window w, int ms = 30)
    {
        await Task.Delay(ms);
        Dispatcher.UIThread.RunJobs();
        w.UpdateLayout();
    }

    /// <summary>
    /// Every command in the standard list is tried, with its keys looked up in this set: the main
    /// key first, then each alternative. A single command can therefore give several results, so a
    /// set can press more keys than there are commands.
    /// </summary>
    static async Task<List<Result>> AuditSetAsync(MainWindow w, Shortcuts.KeySet set, string docPath)
    {
        var results = new List<Result>();
        Shortcuts.Use(set.Id);
        await Pump(w, 60);
        foreach ((string cmd, Shortcuts.Keys _) in Shortcuts.Standard)
        {
            Shortcuts.Keys keys = Shortcuts.KeysOf(cmd, set);
            // Skipped off Windows, which is why SelfCheck expects one key fewer there.
            if (cmd == "Dictate" && !OperatingSystem.IsWindows()) continue;
            foreach (string key in keys.Also.Prepend(keys.Main))
            {
                Result result;
                try
                {
                    result = await PressAsync(w, set, cmd, key, docPath);
                }
                catch (Exception ex)
                {
                    // A throwing press becomes a failed result with How "error" and a message cut
                    // to 160 characters, so one key cannot stop the set.
                    result = new Result(SetName(set), cmd, key, false, "error", ex.GetType().Name + ": " + Trunc(ex.Message, 160));
                }
                results.Add(result);
                // Windows opened by this press are closed, so the next press counts new windows
                // from a clean list.
                foreach (Window owned in w.OwnedWindows.ToList())
                {
                    try { owned.Close(); } catch { }
                }
                await Pump(w, 30);
            }
        }
        return results;
    }

    /// <summary>
    /// Maps a gesture back to the command whose standard main or alternative key matches its
    /// canonical form, or null. Only the standard assignments are searched, whatever set is active.
    /// </summary>
    static string? CommandOfStandardGesture(string gesture)
    {
        string canon = Shortcuts.Canon(gesture);
        foreach ((string cmd, Shortcuts.Keys keys) in Shortcuts.Standard)
            if (keys.Main == canon || keys.Also.Contains(canon))
                return cmd;
        return null;
    }

    /// <summary>
    /// Each press starts from the sample file read afresh from disk, so edits left by earlier
    /// presses do not carry over. The dirty flag is cleared before the open; a failed open is
    /// reported with How "setup".
    /// </summary>
    static async Task<Result> PressAsync(MainWindow w, Shortcuts.KeySet set, string cmd, string key, string docPath)
    {
        DocumentView view = w.FindControl<DocumentView>("Surface")!;
        view.Editor.IsDirty = false;
        if (!await w.OpenPathAsync(docPath, null, null, false))
            return new Result(SetName(set), cmd, key, false, "setup", "the sample document did not open");
        await Pump(w, 30);

        Editor ed = view.Editor;
        // Leaves any open band, then resets view mode, zoom, status message, caret and focus, so
        // every command starts from the start of paragraph 1 in continuous view at zoom 1.
        if (ed.Band != null) view.LeaveBand();
        if (view.Mode != ViewMode.Continuous) view.Mode = ViewMode.Continuous;
        view.Zoom = 1d;
        w.SetMessage("");
        ed.SetCaret(new DocPosition(1, 0));
        view.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        await Pump(w, 30);

        var traced = new List<string>();
        // The window reports gestures or names: a standard gesture is turned into its command's
        // name and anything else is kept as given. The view reports command names directly.
        // "routed" later means the command's own name reached either list.
        CommandTrace = s => traced.Add(CommandOfStandardGesture(s) ?? s);
        DocumentView.CommandTrace = c => traced.Add(c);

        // Snapshots taken before the setup below, for the checks that compare with the state
        // before the setup: owned windows, document object, marks, navigator, tracking and file
        // time.
        int ownedBefore = w.OwnedWindows.Count;
        Document docBefore = ed.Document;
        bool marksBefore = view.ShowFormattingMarks;
        bool navBefore = w.FindControl<Border>("NavPane")!.IsVisible;
        bool trackBefore = ed.TrackChanges;
        DateTime saveStamp = File.GetLastWriteTimeUtc(docPath);

        // What the command needs to have something to act on.
        switch (cmd)
        {
            // Undo needs something to undo: a "q" is typed, and the check wants it gone again.
            case "Undo":
                ed.InsertText("q", true);
                break;
            // Typing and undoing leaves a "q" to redo; the check wants it back.
            case "Redo":
                ed.InsertText("q", true);
                ed.Undo();
                break;
            // Selects "second" in paragraph 1.
            case "Copy":
            case "Bold":
            case "Font":
            case "Cut":
            case "Italic":
            case "Underline":
                SelectWord(ed, 1, 1);
                break;
            // If the clipboard cannot be set, the paste check fails with the clipboard detail.
            case "PasteText":
            case "Paste":
                await SetClipboardAsync(w, "pasted");
                ed.SetCaret(ed.DocumentEnd);
                break;
            // The word is made bold and selected again, so clearing has bold to remove.
            case "ClearFormatting":
                SelectWord(ed, 1, 1);
                ed.ToggleBold();
                SelectWord(ed, 1, 1);
                break;
            // "second" is made bold and its format copied through the menu item bearing the
            // copy-format key, then "paragraph" is selected; the check wants "paragraph" bold
            // afterwards.
            case "PasteFormat":
                SelectWord(ed, 1, 1);
                ed.ToggleBold();
                SelectWord(ed, 1, 1);
                CopyFormatByMenu(w);
                SelectWord(ed, 1, 2);
                break;
            // Each view command starts from a different mode so a change can be seen; the zoom
            // commands start at 1 and Zoom100 starts at 1.5.
            case "ViewSingle":
                view.Mode = ViewMode.Spread;
                break;
            case "ViewContinuous":
                view.Mode = ViewMode.Single;
                break;
            case "ZoomIn":
            case "ZoomOut":
                view.Zoom = 1d;
                break;
            case "Zoom100":
                view.Zoom = 1.5;
                break;
            // A tracked " zz" goes at the end of the last paragraph; NextChange starts from the
            // top and must land in that paragraph.
            case "NextChange":
                TrackedInsertionAtEnd(ed);
                ed.SetCaret(new DocPosition(0, 0));
                break;
            // From the document end the caret must move yet stay in the last paragraph.
            case "PreviousChange":
                TrackedInsertionAtEnd(ed);
                ed.SetCaret(ed.DocumentEnd);
                break;
            // A NUMPAGES field is put at the start of paragraph 1 and the caret returned there, so
            // the field commands act on it.
            case "LockField":
            case "UpdateField":
            case "ToggleFieldCodes":
            case "ToggleAllFieldCodes":
                ed.InsertField("NUMPAGES", "x");
                ed.SetCaret(new DocPosition(1, 0));
                break;
            // The field is locked first so unlocking has something to do.
            case "UnlockField":
                ed.InsertField("NUMPAGES", "x");
                ed.SetCaret(new DocPosition(1, 0));
                ed.LockField(true);
                break;
            // NextField starts before the field and PreviousField after it; both must end at the
            // field's position (1,0).
            case "NextField":
                ed.InsertField("NUMPAGES", "x");
                ed.SetCaret(new DocPosition(0, 0));
                break;
            case "PreviousField":
                ed.InsertField("NUMPAGES", "x");
                ed.SetCaret(ed.DocumentEnd);
                break;
        }
        view.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        await Pump(w, 30);

        // Taken after the setup, so only the key press's own changes show between these and the
        // values read after it.
        string textBefore = string.Join("\n", ed.Document.Paragraphs.Select(p => p.Text));
        int parasBefore = ed.Document.Paragraphs.Count;
        DocPosition caretBefore = ed.Selection.Start;

        // The key string is parsed as a gesture and sent as a press and a release through the
        // headless platform's input, with modifiers turned into raw flags.
        KeyGesture gesture = KeyGesture.Parse(key);
        RawInputModifiers raw = ToRaw(gesture.KeyModifiers);
        w.KeyPress(gesture.Key, raw, PhysicalKey.None, null);
        w.KeyRelease(gesture.Key, raw, PhysicalKey.None, null);
        await Pump(w, 80);
        // Dialog commands get up to ten more 40 ms pumps, 400 ms in all, for a new owned window to
        // appear; other commands get the first 80 ms only.
        for (int i = 0; i < 10 && w.OwnedWindows.Count <= ownedBefore && Expects(cmd) == "dialog"; i++)
            await Pump(w, 40);

        string textAfter = string.Join("\n", ed.Document.Paragraphs.Select(p => p.Text));
        int parasAfter = ed.Document.Paragraphs.Count;
        bool routed = traced.Contains(cmd);
        string message = w.FindControl<TextBlock>("MessageStatus")!.Text ?? "";
        // The newest window beyond those owned before the press, or null.
        Window? opened = w.OwnedWindows.Skip(ownedBefore).LastOrDefault();

        bool effect;
        string detail = "";
        switch (cmd)
        {
            case "New":
                // A new document is a different object with a single empty paragraph.
                effect = ed.Document != docBefore && ed.Document.Paragraphs.Count == 1 && ed.Document.Paragraphs[0].Length == 0;
                break;
            // These show the operating system's dialog, so only routing can make them pass.
            case "Open":
            case "SaveAs":
                effect = false;
                detail = "the operating system's file dialog";
                break;
            case "Save":
                // Passes only when the file's write time moved past the stamp taken before the
                // setup.
                effect = File.GetLastWriteTimeUtc(docPath) > saveStamp;
                detail = effect ? "the file was written" : "";
                break;
            case "Print":
                effect = false;
                detail = "not run under the audit: a job to the printer";
                break;
            case "PrintPreview":
                effect = opened is PrintPreviewWindow;
                detail = opened?.GetType().Name ?? "";
                break;
            case "Undo":
                effect = !textAfter.Contains("q") && textBefore.Contains("q");
                break;
            case "Redo":
                effect = textAfter.Contains("q") && !textBefore.Contains("q");
                break;
            case "Cut":
                // "second" occurs once in the sample, so its absence with shorter text shows the
                // selected word was removed.
                effect = textAfter.Length < textBefore.Length && !textAfter.Contains("second");
                break;
            case "Copy":
                // The clipboard must read back exactly the selected word "second".
                effect = string.Equals(await GetClipboardAsync(w), "second", StringComparison.Ordinal);
                detail = effect ? "" : "clipboard unread here";
                break;
            case "Paste":
            case "PasteText":
                effect = textAfter.Contains("pasted") && !textBefore.Contains("pasted");
                detail = effect ? "" : "clipboard unread here";
                break;
            case "SelectAll":
                effect = ed.Selection.Start == new DocPosition(0, 0) && ed.Selection.End == ed.DocumentEnd;
                break;
            case "Find":
                effect = opened is FindReplaceDialog;
                detail = opened?.GetType().Name ?? "";
                break;
            case "Font":
            case "GoTo":
            case "Hyperlink":
            case "Thesaurus":
            case "Comment":
            case "Spelling":
                effect = opened != null;
                detail = opened?.GetType().Name ?? "";
                break;
            case "RevealFormatting":
                effect = opened is RevealFormattingDialog;
                detail = opened?.GetType().Name ?? "";
                break;
            case "MarkIndexEntry":
                effect = opened is MarkEntryDialog;
                detail = opened?.GetType().Name ?? "";
                break;
            case "ViewSingle":
                effect = view.Mode == ViewMode.Single;
                break;
            case "ViewContinuous":
                effect = view.Mode == ViewMode.Continuous;
                break;
            case "ViewGrid":
                effect = view.Mode == ViewMode.Grid;
                break;
            case "ViewSpread":
                effect = view.Mode == ViewMode.Spread;
                break;
            case "ZoomIn":
                effect = view.Zoom > 1d;
                detail = $"zoom {view.Zoom:0.00}";
                break;
            case "ZoomOut":
                effect = view.Zoom < 1d;
                detail = $"zoom {view.Zoom:0.00}";
                break;
            case "Zoom100":
                effect = Math.Abs(view.Zoom - 1d) < 1e-9;
                detail = $"zoom {view.Zoom:0.00}";
                break;
            case "PageBreak":
                // Exactly one paragraph more, and some paragraph marked as a page break.
                effect = parasAfter == parasBefore + 1 && ed.Document.Paragraphs.Any(p => p.IsPageBreak);
                break;
            case "ColumnBreak":
                // Any change, or any status message, counts; a message is reported as a refusal.
                effect = parasAfter != parasBefore || textAfter != textBefore || message.Length > 0;
                detail = message.Length > 0 ? "refused with its message" : "";
                break;
            case "Footnote":
                // The sample has no notes, so exactly one note plus an open band means one was
                // inserted.
                effect = ed.Band != null && ed.Document.NotesInOrder(false).Count == 1;
                break;
            case "Endnote":
                effect = ed.Band != null && ed.Document.NotesInOrder(true).Count == 1;
                break;
            case "NonBreakingSpace":
                effect = textAfter.Contains('\u00A0') && !textBefore.Contains('\u00A0');
                break;
            case "Bold":
                // Word 1 of paragraph 1 is "second", starting at offset 4; FormatOfWord reads the
                // format at offset 5.
                effect = FormatOfWord(ed, 1, 1).Bold == true;
                break;
            case "Italic":
                effect = FormatOfWord(ed, 1, 1).Italic == true;
                break;
            case "Underline":
                effect = FormatOfWord(ed, 1, 1).Underline == true;
                break;
            case "AlignLeft":
                // Left can be the resolved default, so the paragraph's own format must also say
                // Left.
                effect = AlignmentOf(ed, 1) == Alignment.Left && AlignmentWasSet(ed, 1, Alignment.Left);
                break;
            case "Center":
                effect = AlignmentOf(ed, 1) == Alignment.Center;
                break;
            case "AlignRight":
                effect = AlignmentOf(ed, 1) == Alignment.Right;
                break;
            case "Justify":
                effect = AlignmentOf(ed, 1) == Alignment.Justify;
                break;
            case "ClearFormatting":
                effect = FormatOfWord(ed, 1, 1).Bold != true;
                break;
            case "CopyFormat":
                // Depends on the English catalog chosen in AuditAsync.
                effect = message.StartsWith("Copy format", StringComparison.Ordinal);
                break;
            case "PasteFormat":
                effect = FormatOfWord(ed, 1, 2).Bold == true;
                break;
            case "FormattingMarks":
                effect = view.ShowFormattingMarks != marksBefore;
                break;
            case "Navigator":
                effect = w.FindControl<Border>("NavPane")!.IsVisible != navBefore;
                break;
            case "TrackChanges":
                effect = ed.TrackChanges != trackBefore;
                break;
            case "NextChange":
                // NextChange must move the caret into the last paragraph, where the tracked " zz"
                // was put.
                effect = ed.Selection.Start.Paragraph == ed.Document.Paragraphs.Count - 1 && ed.Selection.Start != caretBefore;
                break;
            case "PreviousChange":
                effect = ed.Selection.Start != caretBefore && ed.Selection.Start.Paragraph == ed.Document.Paragraphs.Count - 1;
                break;
            case "ReadAloud":
                effect = false;
                detail = "not run under the audit: Windows' voices";
                break;
            case "UpdateField":
                // Any status message passes unless it says no field was found.
                effect = message.Length > 0 && !message.Contains("no field", StringComparison.OrdinalIgnoreCase);
                detail = message;
                break;
            case "ToggleFieldCodes":
                effect = ed.FieldCodeShownAtCaret();
                break;
            case "ToggleAllFieldCodes":
                effect = ed.Document.Paragraphs.Any(p => p.Runs.Any(r => r.IsFieldCode));
                break;
            case "LockField":
                effect = ed.FieldAtCaret()?.Locked ?? false;
                break;
            case "UnlockField":
                FieldSpan? field = ed.FieldAtCaret();
                effect = field != null && !field.Locked;
                break;
            case "NextField":
            case "PreviousField":
                effect = ed.Selection.Start == new DocPosition(1, 0) && ed.FieldAtCaret() != null;
                break;
            case "InsertField":
                effect = opened != null;
                detail = opened?.GetType().Name ?? "";
                break;
            case "InsertDateField":
                effect = ed.Document.Paragraphs.Any(p => p.Runs.Any(r => r.InField?.Instruction.Trim() == "DATE"));
                break;
            case "InsertTimeField":
                effect = ed.Document.Paragraphs.Any(p => p.Runs.Any(r => r.InField?.Instruction.Trim() == "TIME"));
                break;
            case "InsertPageField":
                effect = ed.Document.Paragraphs.Any(p => p.Runs.Any(r => r.InField?.Instruction.Trim() == "PAGE"));
                break;
            case "Dictate":
                effect = false;
                detail = "not run under the audit: the system's voice typing";
                break;
            default:
                // A command without a check here passes only if it was routed.
                effect = false;
                detail = "no effect check written for " + cmd;
                break;
        }

        // Hooks are unset and the band left before returning, so nothing from this press is
        // recorded into the next one's list.
        CommandTrace = null;
        DocumentView.CommandTrace = null;
        if (ed.Band != null) view.LeaveBand();
        ed.IsDirty = false;

        // An effect outranks routing in How; the diagnostic detail is only built for a failure
        // that has no detail of its own.
        bool ok = effect || routed;
        string how = effect ? "effect" : routed ? "routed" : "none";
        if (!ok && detail.Length == 0)
            detail = $"traced [{string.Join(",", traced)}]; text {(textAfter == textBefore ? "unchanged" : "changed")}; paragraphs {parasBefore}->{parasAfter}; owned {ownedBefore}->{w.OwnedWindows.Count}; message \"{Trunc(message, 60)}\"";
        return new Result(SetName(set), cmd, key, ok, how, detail);
    }

    /// <summary>Whether a command's work is a window it opens, which can take a while to show.</summary>
    static string Expects(string cmd)
    {
        // Only the wait after the key press uses this; "dialog" lengthens it.
        bool opensWindow = cmd switch
        {
            "Find" or "GoTo" or "Font" or "Hyperlink" or "Thesaurus" or "Comment" or "Spelling"
                or "PrintPreview" or "InsertField" or "RevealFormatting" or "MarkIndexEntry" => true,
            _ => false
        };
        return opensWindow ? "dialog" : "state";
    }

    /// <summary>
    /// Only Control, Alt, Shift and Meta are carried over; any other modifier is dropped.
    /// </summary>
    static RawInputModifiers ToRaw(KeyModifiers modifiers)
    {
        RawInputModifiers raw = RawInputModifiers.None;
        if (modifiers.HasFlag(KeyModifiers.Control)) raw |= RawInputModifiers.Control;
        if (modifiers.HasFlag(KeyModifiers.Alt)) raw |= RawInputModifiers.Alt;
        if (modifiers.HasFlag(KeyModifiers.Shift)) raw |= RawInputModifiers.Shift;
        if (modifiers.HasFlag(KeyModifiers.Meta)) raw |= RawInputModifiers.Meta;
        return raw;
    }

    /// <summary>
    /// Words are split on single spaces and counted from zero, so paragraph 1 word 1 selects
    /// offsets 4 to 10, "second". Two spaces in a row make an empty word; a word past the end
    /// selects the whole paragraph.
    /// </summary>
    static void SelectWord(Editor ed, int paragraph, int word)
    {
        string text = ed.Document.Paragraphs[paragraph].Text;
        int start = 0;
        int index = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == ' ')
            {
                if (index == word)
                {
                    ed.SetSelection(new DocPosition(paragraph, start), new DocPosition(paragraph, i));
                    return;
                }
                index++;
                start = i + 1;
            }
        }
        ed.SetSelection(new DocPosition(paragraph, 0), new DocPosition(paragraph, text.Length));
    }

    /// <summary>
    /// Same word scan as SelectWord, but it reads the format one character into the word; past the
    /// last word it reads offset 0.
    /// </summary>
    static RunFormat FormatOfWord(Editor ed, int paragraph, int word)
    {
        string text = ed.Document.Paragraphs[paragraph].Text;
        int start = 0;
        int index = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == ' ')
            {
                if (index == word)
                    return ed.Document.Paragraphs[paragraph].FormatAt(start + 1);
                index++;
                start = i + 1;
            }
        }
        return ed.Document.Paragraphs[paragraph].FormatAt(0);
    }

    /// <summary>
    /// The effective alignment after styles and defaults are applied.
    /// </summary>
    static Alignment AlignmentOf(Editor ed, int paragraph)
        => ed.Document.ResolvedParagraphFormat(ed.Document.Paragraphs[paragraph]).Resolve().Alignment;

    /// <summary>
    /// Only the alignment set on the paragraph itself, without styles.
    /// </summary>
    static bool AlignmentWasSet(Editor ed, int paragraph, Alignment alignment)
        => ed.Document.Paragraphs[paragraph].Format.Alignment == alignment;

    /// <summary>
    /// Tracking is on only for this insertion, so the setup leaves tracking off and the
    /// TrackChanges check unaffected.
    /// </summary>
    static void TrackedInsertionAtEnd(Editor ed)
    {
        ed.TrackChanges = true;
        ed.SetCaret(ed.DocumentEnd);
        ed.InsertText(" zz", true);
        ed.TrackChanges = false;
    }

    /// <summary>
    /// Finds the first menu item, searched depth first, whose hot key equals the gesture
    /// Shortcuts.Gesture gives for "Ctrl+Alt+C", and runs its command with no parameter; nothing
    /// happens if none matches.
    /// </summary>
    static void CopyFormatByMenu(MainWindow w)
    {
        foreach (MenuItem item in AllMenuItems(w.FindControl<Menu>("MainMenu")!.Items))
        {
            KeyGesture? hotKey = item.HotKey;
            if (hotKey != null && hotKey.Equals(KeyGesture.Parse(Shortcuts.Gesture("Ctrl+Alt+C"))))
            {
                item.Command?.Execute(null);
                return;
            }
        }
    }

    /// <summary>
    /// Depth first, each item before its children; entries that are not menu items are skipped
    /// along with anything under them.
    /// </summary>
    static IEnumerable<MenuItem> AllMenuItems(IEnumerable items)
    {
        foreach (object item in items)
        {
            if (item is MenuItem mi)
            {
                yield return mi;
                foreach (MenuItem child in AllMenuItems(mi.Items))
                    yield return child;
            }
        }
    }

    /// <summary>
    /// No clipboard or a failure is ignored, so the paste check then fails with its clipboard
    /// detail.
    /// </summary>
    static async Task SetClipboardAsync(Window w, string text)
    {
        try
        {
            IClipboard? clipboard = TopLevel.GetTopLevel(w)?.Clipboard;
            if (clipboard == null) return;
            var transfer = new DataTransfer();
            transfer.Add(DataTransferItem.CreateText(text));
            await clipboard.SetDataAsync(transfer);
        }
        catch { }
    }

    /// <summary>
    /// Null when there is no clipboard, no data or any failure.
    /// </summary>
    static async Task<string?> GetClipboardAsync(Window w)
    {
        try
        {
            IClipboard? clipboard = TopLevel.GetTopLevel(w)?.Clipboard;
            if (clipboard == null) return null;
            using (IAsyncDataTransfer? data = await clipboard.TryGetDataAsync())
            {
                return data == null ? null : await data.TryGetTextAsync();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null becomes empty and line breaks become spaces, keeping each report on one line; a
    /// 200-character message with n of 160 becomes 160 characters and "…".
    /// </summary>
    static string Trunc(string? s, int n)
    {
        s ??= "";
        s = s.Replace("\r", " ").Replace("\n", " ");
        return s.Length > n ? s.Substring(0, n) + "…" : s;
    }

    /// <summary>
    /// The whole audit run in a child process, headless and with its own preferences, and read back from
    /// its summary lines: every set reported, none with a failure, and no set pressing fewer keys than
    /// there are commands.
    /// </summary>
    public static (bool, string) SelfCheck()
    {
        // On Windows, TorsaLio-cli.exe beside the executable is preferred when present.
        string exe = Environment.ProcessPath ?? "";
        // The child runs the same executable, or on Windows the console build beside it when
        // present.
        string dir = Path.GetDirectoryName(exe) ?? "";
        if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(dir, "TorsaLio-cli.exe")))
            exe = Path.Combine(dir, "TorsaLio-cli.exe");
        if (!File.Exists(exe))
            return (false, "no executable to run the audit in: " + exe);

        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
        };
        info.ArgumentList.Add("--keyaudit");
        info.ArgumentList.Add("all");
        // The child is marked headless and does not inherit TORSALIO_PREFS; it names its own
        // folder in RunVerb.
        info.Environment["TORSALIO_HEADLESS"] = "1";
        info.Environment.Remove("TORSALIO_PREFS");
        try
        {
            using Process process = Process.Start(info)!;
            // Both streams are read concurrently before waiting, so a full pipe cannot stall the
            // child; after 600000 ms, ten minutes, the process tree is killed.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(600000))
            {
                try { process.Kill(true); } catch { }
                return (false, "the audit did not finish within ten minutes");
            }
            string output = stdout.Result;
            string errors = stderr.Result;
            List<string> lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // Summary lines start with "KEYS "; up to twelve failed key lines are kept for the
            // report.
            List<string> summary = lines.Where(l => l.StartsWith("KEYS ")).ToList();
            List<string> failures = lines.Where(l => l.StartsWith("KEY ") && l.Contains(": FAIL")).Take(12).ToList();
            bool everySet = Shortcuts.Sets.All(s => summary.Any(l => l.StartsWith("KEYS " + (s.Id.Length == 0 ? "standard" : s.Id) + ":")));
            // One summary per set, each reporting ", 0 failed".
            bool noneFailed = summary.Count == Shortcuts.Sets.Count && summary.All(l => l.Contains(", 0 failed"));
            // From "KEYS x: 57 keys pressed, …" the part after the colon starts with "57"; an
            // unparsable line counts 0, and no lines gives 0.
            int fewest = summary.Select(l => int.TryParse(l.Split(':')[1].Trim().Split(' ')[0], out int v) ? v : 0).DefaultIfEmpty(0).Min();
            // One key per command at least, less Dictate off Windows, matching the skip in
            // AuditSetAsync.
            int expected = Shortcuts.Standard.Count - (!OperatingSystem.IsWindows() ? 1 : 0);
            bool ok = process.ExitCode == 0 && everySet && noneFailed && fewest >= expected;
            // The report joins summaries, then failures, and on failure the exit code and up to
            // 300 characters of standard error.
            string report = string.Join(" | ", summary)
                + (failures.Count > 0 ? " | " + string.Join(" | ", failures) : "")
                + (ok ? "" : $" | exit {process.ExitCode}; {Trunc(errors, 300)}");
            return (ok, report);
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
    }
}
