using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Html;
using TorsaLio.Io.Pdf;
using TorsaLio.Io.Rtf;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Printing;
using TorsaLio.Spelling;
using TorsaLio.Text;

namespace TorsaLio.UI;

public partial class MainWindow
{
    /// <summary>
    /// The build's account of itself: which of the program's functions are present and working in this build,
    /// on this machine. Where a check ends in "FAILS" or "NOT AVAILABLE", that is the software's own statement
    /// of what went wrong on this machine.
    /// </summary>
    internal static async Task<Dictionary<string, object?>> FunctionRecordAsync(string workDir)
    {
        // A failure to switch languages is ignored, so the record is still taken, in whatever
        // language is then in force.
        try { L.SetLanguage("en"); } catch { }

        // The report is in a fixed language, whatever the machine's.
        var record = new Dictionary<string, object?>
        {
            ["version"] = AboutInfo.Version,
            ["surface"] = typeof(Window).Namespace == "Avalonia.Controls" ? "desktop" : "phone",
            ["os"] = RuntimeInformation.OSDescription.Trim(),
            ["runtime"] = RuntimeInformation.FrameworkDescription,
            ["measured"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " local",
        };

        // Every menu the program shows is recorded with what is in it.
        var menus = new Dictionary<string, SortedDictionary<string, string>>();
        // Ordinal sorting keeps each section's keys in the same order on every machine, whatever
        // its culture.
        var dialogs = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var services = new SortedDictionary<string, string>(StringComparer.Ordinal);
        record["menus"] = menus;
        record["dialogs"] = dialogs;
        record["files"] = files;
        record["services"] = services;

        // Preferences with nothing shown at start; the window is shown unactivated so it never
        // takes the keyboard.
        var p = new Preferences
        {
            Language = "en", ShowStartWindow = false, ShowSplash = false,
            AutosaveMinutes = 60,
            // Every marker switched off, so that what the windows contain is read as itself
            ShowComments = false, ShowNavigator = false, ShowRuler = false, ToolbarLabels = false,
        };
        p.Save();
        var w = new MainWindow(p) { ShowActivated = false, ShowInTaskbar = false };
        try
        {
            w.Show();
            // The pause gives the new window time to lay out before its controls are looked up.
            await Task.Delay(80);

            // A sample document with plain words, a link, a comment, a picture and a table.
            var view = w.FindControl<DocumentView>("Surface")!;
            Editor ed = view.Editor;

            // Positions are (paragraph, offset). Paragraph 3 is left empty by the double break
            // below, to hold the picture.
            ed.SetCaret(new DocPosition(0, 0));
            ed.InsertText("Plain words to click on.", true);
            ed.InsertParagraphBreak();
            ed.InsertText("A link to example in the middle.", true);
            ed.InsertParagraphBreak();
            ed.InsertText("A commented word here.", true);
            ed.InsertParagraphBreak();
            ed.InsertParagraphBreak();
            ed.InsertText("After the picture a table follows.", true);
            // Offsets 10 to 17 of "A link to example in the middle." cover the word "example".
            ed.SetSelection(new DocPosition(1, 10), new DocPosition(1, 17));
            ed.SetHyperlink("https://example.com/");
            // Offsets 2 to 11 of "A commented word here." cover the word "commented".
            ed.SetSelection(new DocPosition(2, 2), new DocPosition(2, 11));
            ed.AddComment("A note.");
            ed.SetCaret(new DocPosition(3, 0));
            ed.InsertImage(new ImageData { Bytes = DialogNames.Png(), ContentType = "image/png", WidthPt = 144, HeightPt = 108 });
            ed.SetCaret(ed.DocumentEnd);
            ed.InsertTable(2, 2);
            view.Relayout();

            await Task.Delay(60);
            // This menu is built first, at the selection the table insertion left, before the
            // caret is moved anywhere else.
            menus["table (right-click)"] = DescribeItems(w.BuildContextMenu(ed.Selection.Start).Items);
            // The caret goes back into body text before the main menu is read, so that menu is
            // described for plain text.
            ed.SetCaret(EditContext.Body, new DocPosition(0, 3));
            menus["main menu"] = DescribeItems(w.FindControl<Menu>("MainMenu")!.Items);

            menus["text (right-click)"] = DescribeItems(w.BuildContextMenu(new DocPosition(0, 3)).Items);
            ed.SetCaret(new DocPosition(1, 12));
            menus["link (right-click)"] = DescribeItems(w.BuildContextMenu(new DocPosition(1, 12)).Items);
            ed.SetCaret(new DocPosition(2, 5));
            menus["comment (right-click)"] = DescribeItems(w.BuildContextMenu(new DocPosition(2, 5)).Items);
            ed.SetCaret(new DocPosition(3, 0));
            // If the caret alone does not count as being on the picture, the picture is selected
            // as a one-character range.
            if (ed.PictureAtCaret() is null)
                ed.SetSelection(new DocPosition(3, 0), new DocPosition(3, 1));
            menus["picture (right-click)"] = DescribeItems(w.BuildContextMenu(new DocPosition(3, 0)).Items);
            ed.SetCaret(EditContext.Body, new DocPosition(0, 3));

            // Every dialogue is invoked and its resulting window inspected.
            foreach (var (name, build) in DialogNames.Cases(w, view, ed.Document))
            {
                // Windows owned before the call are counted, so the dialogue is whichever window
                // appears beyond them.
                int before = w.OwnedWindows.Count;
                Window? dlg = null;
                Task? pending = null;
                try
                {
                    object? r = build();
                    // A returned window that is not yet showing is shown as owned by the main
                    // window, so the cleanup at the end closes it too.
                    if (r is Window ww) { dlg = ww; if (!ww.IsVisible) ww.Show(w); }
                    else if (r is Task task)
                    {
                        pending = task;
                        // A dialogue shown by a task: its window is awaited for up to eight seconds.
                        var deadline = DateTime.UtcNow.AddSeconds(8);
                        // The wait ends at the first of three things: a new owned window, the task
                        // finishing, or the deadline.
                        while (w.OwnedWindows.Count <= before && !task.IsCompleted && DateTime.UtcNow < deadline)
                            await Task.Delay(20);
                        // The newest owned window past the earlier count, or null when none
                        // appeared.
                        dlg = w.OwnedWindows.Skip(before).LastOrDefault();
                    }
                    await Task.Delay(40);
                    dialogs[name] = dlg is not null ? "opens" : "DOES NOT OPEN";
                }
                catch (Exception e) { dialogs[name] = "FAILS: " + e.GetType().Name + ": " + e.Message; }
                finally
                {
                    // The dialogue is closed before its task is awaited. A task waiting on the
                    // dialogue would not finish while it stays open.
                    if (dlg is not null) { try { dlg.Close(); } catch { } }
                    await Task.Delay(20);
                    // The task gets at most five seconds, and any failure in it is ignored; the
                    // entry for the dialogue is already written.
                    if (pending is not null)
                        try { await pending.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
                }
            }

            // Every file format the program reads and writes is put through a round trip on disk.
            Document doc = ed.Document;
            var formatter = view.Formatter;
            // Each file is written through the same FileFormats.Save that File ▸ Save uses.
            void SaveAs(string path) => FileFormats.Save(doc, path, formatter);
            foreach (var ext in new[] { "docx", "odt", "rtf", "md", "txt", "html" })
            {
                string path = Path.Combine(workDir, "sample." + ext);
                try
                {
                    await Task.Run(() => SaveAs(path));
                    Document back = await Task.Run(() => FileFormats.Load(path));
                    // "works" needs both a non-empty file and at least one paragraph read back
                    // from it.
                    files["save and reopen ." + ext] = new FileInfo(path).Length > 0 && back.Paragraphs.Count > 0
                        ? "works" : "WRITES AN EMPTY FILE";
                }
                catch (Exception e) { files["save and reopen ." + ext] = "FAILS: " + e.GetType().Name + ": " + e.Message; }
            }
            // Exporting needs a licence once the trial is over.
            var license = Licensing.LicenseStore.Status(Preferences.Folder, DateOnly.FromDateTime(DateTime.Today), 30, true);
            bool mayPublish = license.CanPublish;
            foreach (var ext in new[] { "pdf", "xps", "epub" })
            {
                string path = Path.Combine(workDir, "sample." + ext);
                // Without a licence no export is attempted, and the entry records the request for
                // one instead.
                if (!mayPublish) { files["export ." + ext] = "asks for a licence (the trial is over)"; continue; }
                try { await Task.Run(() => SaveAs(path)); files["export ." + ext] = new FileInfo(path).Length > 0 ? "works" : "WRITES AN EMPTY FILE"; }
                catch (Exception e) { files["export ." + ext] = "FAILS: " + e.GetType().Name + ": " + e.Message; }
            }
            // The two PDF forms are exported from the laid-out document, under the same licence
            // rule as the exports above.
            var layout = w.LayoutForExport();
            void ExportPdf(string name, Action<string> write)
            {
                if (!mayPublish) { files[name] = "asks for a licence (the trial is over)"; return; }
                string path = Path.Combine(workDir, name.Replace(' ', '-') + ".pdf");
                try { write(path); files[name] = new FileInfo(path).Length > 0 ? "works" : "WRITES AN EMPTY FILE"; }
                catch (Exception e) { files[name] = "FAILS: " + e.GetType().Name + ": " + e.Message; }
            }
            ExportPdf("export PDF for print", dest => PdfWriter.Write(layout, dest, PdfExportOptions.For(PdfPreset.Print)));
            ExportPdf("export PDF for the screen", dest => PdfWriter.Write(layout, dest, PdfExportOptions.For(PdfPreset.Online)));

            // The converter is Word on Windows and LibreOffice elsewhere; one that is not installed converts nothing.
            files["open .doc"] = FileFormats.DocConverter is { IsAvailable: true } converter
                ? $"through {converter.Name} on this machine"
                : $"TorsaLio's own reader (text and paragraphs); no {FileFormats.DocConverter?.Name ?? "Microsoft Word"} to convert through";
            // Types with no patterns add nothing. Duplicates are dropped and the rest sorted
            // ordinally, so the line reads the same everywhere.
            files["file types offered by Open"] = string.Join(" ",
                OpenTypes.SelectMany(t => t.Patterns ?? Array.Empty<string>()).Distinct().OrderBy(s => s, StringComparer.Ordinal));

            // Spelling, thesaurus and hyphenation, language by language.
            foreach (var lang in new[] { "en-US", "en-GB", "de-DE", "fr-FR", "es-ES" })
            {
                Spelling.ISpellChecker? sc = null;
                try
                {
                    sc = Platform.SpellCheckers.Create(lang);
                    if (!sc.IsAvailable)
                        services["spelling " + lang] = "NOT AVAILABLE (no dictionary found)";
                    else
                    {
                        // Each sentence holds a misspelled word in its language; en-US and en-GB
                        // share the English one.
                        string word = lang.StartsWith("de") ? "Das ist ein Feler" : lang.StartsWith("fr") ? "Une fote ici" : lang.StartsWith("es") ? "Una palavra aqui" : "A mispeled word";
                        int issues = sc.Check(word, lang).Count;
                        // The checker's type name, with "SpellChecker" removed, names the engine
                        // in use.
                        services["spelling " + lang] = (issues > 0 ? "works" : "FINDS NOTHING in a misspelled sentence") + " (" + sc.GetType().Name.Replace("SpellChecker", "") + ")";
                    }
                }
                catch (Exception e) { services["spelling " + lang] = "FAILS: " + e.GetType().Name + ": " + e.Message; }
                finally { try { (sc as IDisposable)?.Dispose(); } catch { } }

                try
                {
                    Thesaurus? th = Thesaurus.For(lang);
                    // Each language is probed with its own word for "quick".
                    var meanings = th is null ? null : th.Lookup(lang.StartsWith("de") ? "schnell" : lang.StartsWith("fr") ? "rapide" : lang.StartsWith("es") ? "rápido" : "quick");
                    // Here meanings is only null when th is null, and that case is handled first.
                    services["thesaurus " + lang] = th is null ? "NOT AVAILABLE (no thesaurus file found)" : meanings!.Count > 0 ? "works" : "FINDS NOTHING";
                }
                catch (Exception e) { services["thesaurus " + lang] = "FAILS: " + e.GetType().Name + ": " + e.Message; }

                try { services["hyphenation " + lang] = Hyphenator.For(lang) is not null ? "works" : "NOT AVAILABLE"; }
                catch (Exception e) { services["hyphenation " + lang] = "FAILS: " + e.GetType().Name + ": " + e.Message; }
            }
            // How many languages hyphenation covers.
            try { services["hyphenation, languages in all"] = Hyphenator.Languages().Count.ToString(); }
            catch (Exception e) { services["hyphenation, languages in all"] = "FAILS: " + e.Message; }

            try
            {
                var sample = new Document();
                // Any paragraph the new document starts with is removed, so the check sees only
                // the faulty sentence.
                sample.Paragraphs.Clear();
                var paragraph = new Paragraph();
                paragraph.Runs.Add(new Run { Text = "A space ,before a comma and  two spaces." });
                sample.Paragraphs.Add(paragraph);
                // The sentence has a space before a comma and a double space, so a working check
                // reports at least one issue.
                services["punctuation check"] = PunctuationCheck.Issues(sample, paragraph, null, "en-US").Count > 0 ? "works" : "FINDS NOTHING in a faulty sentence";
            }
            catch (Exception e) { services["punctuation check"] = "FAILS: " + e.GetType().Name + ": " + e.Message; }

            // Read Aloud: a working voice of this machine, or the reason there is none.
            try
            {
                using Speech.ISpeaker speaker = Speech.Speakers.Create(true);
                // Only the first line of an error message is kept below, so the entry stays on one
                // line.
                services["Read Aloud"] = speaker.Voices.Count > 0
                    ? $"works ({speaker.GetType().Name.Replace("Speaker", "")}, {speaker.Voices.Count} voices)"
                    : "NO VOICE on this machine (" + speaker.GetType().Name.Replace("Speaker", "") + ")";
            }
            catch (Exception e) { services["Read Aloud"] = "NOT AVAILABLE: " + e.GetType().Name + ": " + e.Message.Split('\n')[0]; }

            // Dictation is the system's own: voice typing on Windows, whatever the system offers elsewhere.
            services["dictation"] = OperatingSystem.IsWindows()
                ? "Windows voice typing (Win+H)"
                : "the system's own keyboard or dictation, if it has one; no command of TorsaLio's";

            // What Print opens, and the fonts on this machine.
            services["printing"] = OperatingSystem.IsWindows()
                ? "TorsaLio's own print dialog, straight to the printer"
                : App.PrintPdf is not null
                    ? "the system's print sheet, given the print PDF"
                    : OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()
                        ? "TorsaLio's own print dialog, through the system's print service (CUPS: lpstat, lp); without that service, the print PDF opened in the viewer"
                        : "the print PDF opened in the viewer";
            try { services["fonts on this machine"] = FontFamilies.Names.Count.ToString(); }
            catch (Exception e) { services["fonts on this machine"] = "FAILS: " + e.Message; }
            foreach (var face in new[] { "DejaVu Serif", "Liberation Serif", "Liberation Sans", "Carlito", "Caladea" })
            {
                try { services["bundled font " + face] = FontFamilies.Bundled.Contains(face) ? "present" : "MISSING"; }
                catch (Exception e) { services["bundled font " + face] = "FAILS: " + e.Message; }
            }

            // The file-type registration: the install's file-type registry on Windows, .desktop
            // handlers on Linux, the bundle's own declaration on macOS.
            services["file-type registration"] = OperatingSystem.IsWindows()
                ? "offered (Tools ▸ Preferences)"
                : OperatingSystem.IsLinux()
                    ? "by the tarball's install-desktop.sh"
                    : "by the system from the app's own declaration";
        }
        finally
        {
            // The sample is marked unchanged before the window closes.
            try { w.FindControl<DocumentView>("Surface")!.Editor.IsDirty = false; } catch { }
            // The owned windows are copied to a list first, because closing one changes the
            // collection being walked.
            foreach (var owned in w.OwnedWindows.ToList()) { try { owned.Close(); } catch { } }
            try { w.Close(); } catch { }
            await Task.Delay(30);
        }
        return record;
    }

    // Copies the current selection, for the audit.
    internal Task CopyForAudit() => CopyAsync();

    // The words now on the clipboard ("" when there are none), for the audit.
    internal async Task<string> ClipboardTextForAudit()
    {
        try
        {
            // No clipboard, no text or a failed read all give "".
            return Clip is { } c ? await c.TryGetTextAsync() ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    // A paste with a chosen option, for the audit (the menu's "Keep Text Only" among them), and
    // what its status reports.
    internal Task PasteForAudit(PasteOption option) => PasteWithAsync(option);
    /// <summary>
    /// A missing status control and an empty status both give "".
    /// </summary>
    internal string StatusForAudit => this.FindControl<TextBlock>("MessageStatus")?.Text ?? "";

    // The clip this program itself put on the clipboard, or null.
    private async Task<ClipContent?> OwnClipAsync(IClipboard c)
    {
        // With this switch set, the in-process format is skipped and only the HTML route is tried.
        if (!AuditWithoutInProcessClip)
        {
            try { if (await c.TryGetValueAsync(OwnClipFormat) is { } owned) return owned; }
            catch { }
        }
        try
        {
            // Trailing NUL characters are trimmed off before the HTML is compared with what this
            // program last copied.
            if (await c.TryGetValueAsync(HtmlFormat) is { Length: > 0 } bytes)
            {
                string ownHtml = OperatingSystem.IsWindows()
                    ? ClipboardHtml.Unwrap(bytes)              // Windows: the CF_HTML framing
                    : Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                // The HTML is matched against what this program last copied.
                return ClipMemory.Match(ownHtml);
            }
        }
        catch { }
        // Neither route found a clip of this program's own, so the caller goes on to HTML and RTF.
        return null;
    }

    // The clip from the clipboard, in the most rewarding format present, and how the message
    // words the transferred formatting.
    private async Task<(ClipContent? clip, string how)> ReadClipAsync(IClipboard c, string? only = null)
    {
        // The clipboard's plain text, kept as the clip's words.
        string? words = null;
        try { words = await c.TryGetTextAsync(); } catch { }

        ClipContent? clip = null;
        string how = "";
        try
        {
            // Within the program, the copy's own paragraphs and styles ride on the clipboard.
            if ((only is null || only == "own") && await OwnClipAsync(c) is { } own)
            {
                // The paragraphs are cloned, so editing the pasted copy leaves the stored clip as
                // it was for the next paste. The styles are passed on as they are.
                clip = new ClipContent
                {
                    Paragraphs = [.. own.Paragraphs.Select(p => p.Clone())],
                    Styles = own.Styles,
                    Origin = own.Origin,
                    Text = own.Text,
                };
                how = L.T("from TorsaLio");
            }
            else if ((only is null || only == "html") && await c.TryGetValueAsync(HtmlFormat) is { Length: > 0 } hb)
            {
                // On Windows the HTML is wrapped in the CF_HTML descriptor, whose header is ASCII
                // and whose offsets count bytes; the text inside is UTF-8. Decoding the whole block
                // as ASCII would leave every accented letter mangled.
                string html = OperatingSystem.IsWindows()
                    ? ClipboardHtml.Unwrap(hb)
                    : Encoding.UTF8.GetString(hb).TrimEnd('\0');
                var doc = HtmlReader.Parse(html);
                // The clip's text is the clipboard's plain text without its final line break.
                clip = ClipContent.FromReader(doc, doc.Paragraphs, WithoutLastMark(words));
                how = L.T("as HTML");
            }
            else if ((only is null || only == "rtf") && await c.TryGetValueAsync(RtfFormat) is { Length: > 0 } rb)
            {
                // Latin-1 maps every byte to exactly one character, so the RTF reader sees the
                // bytes unchanged.
                var doc = RtfReader.Parse(Encoding.Latin1.GetString(rb).TrimEnd('\0'));
                clip = ClipContent.FromReader(doc, doc.Paragraphs, WithoutLastMark(words));
                how = L.T("as RTF");
            }
        }
        catch (Exception e)
        {
            // The clip is dropped, so the caller pastes the plain words instead.
            SetMessage(L.T("The formatting could not be read (") + e.Message + L.T("); pasting the words."));
            clip = null;
        }

        // A clip of no known origin loses its empty paragraphs at either end.
        if (clip is not null)
        {
            var ps = clip.Paragraphs;
            // Trimming applies only to a clip with no origin and always keeps at least one
            // paragraph. Example: [empty, "abc", empty, empty] becomes ["abc"].
            while (ps.Count > 1 && ps[^1].Runs.Count == 0 && ps[^1].TableBefore is null && clip.Origin is null)
                ps.RemoveAt(ps.Count - 1);
            while (ps.Count > 1 && ps[0].Runs.Count == 0 && ps[0].TableBefore is null && clip.Origin is null)
                ps.RemoveAt(0);
            // A clip left as a single empty paragraph with no table counts as no clip. This holds
            // whatever its origin.
            if (ps.Count == 0 || (ps.Count == 1 && ps[0].Runs.Count == 0 && ps[0].TableBefore is null))
                clip = null;
        }
        return (clip, how);
    }

    // Plain text's finishing line break goes away with the enclosing paragraph.
    private static string WithoutLastMark(string? words)
        => ((words ?? "").EndsWith("\r\n") ? (words ?? "")[..^2] : (words ?? "").EndsWith('\n') || (words ?? "").EndsWith('\r') ? (words ?? "")[..^1] : (words ?? ""));

    // A paste with a chosen option, or with the editor's own choice when none is given; `only`
    // limits the clipboard format that is read.
    private async Task PasteWithAsync(PasteOption? option, string? only = null)
    {
        // With no clipboard available, a paste does nothing.
        if (Clip is not { } c)
            return;
        // A chosen option right after a paste takes that paste back first.
        if (option.HasValue && JustPasted())
        {
            // The previous paste is undone only while it is still the newest step and the caret
            // has not moved.
            View.Editor.Undo();
            View.Relayout();
        }

        var (clip, how) = await ReadClipAsync(c, only);
        // Text is pasted when Keep Text Only is chosen, or when no formatted clip was found and
        // the read was not limited to another format.
        if (option == PasteOption.TextOnly || (clip is null && (only is null || only == "text")))
        {
            // A clip's own text comes first. For HTML and RTF that is the clipboard's plain text,
            // without its last line break.
            if (clip is not null)
                await PasteWordsAsync(clip.Text, L.T("Pasted as plain text."));
            else if (option == PasteOption.TextOnly || only == "text")
            {
                string? text = await c.TryGetTextAsync();
                if (string.IsNullOrEmpty(text))
                {
                    SetMessage(L.T("The clipboard holds no text."));
                    return;
                }
                await PasteWordsAsync(text, L.T("Pasted as plain text."));
            }
            else
                await PasteWordsOrPictureAsync(c);
            // The paste is recorded, so that an option chosen next can take it back first.
            Remember();
            return;
        }

        if (clip is null)
        {
            // A read limited to "picture" matches no text format, so it always ends up here.
            if (only == "picture")
                await TryPasteImageAsync(c);
            else
                SetMessage(L.T("The clipboard holds no formatted text."));
            return;
        }

        // The paste stops whenever the cleanup of the rich paragraphs declines.
        if (!await CleanRichAsync(clip.Paragraphs))
            return;

        PasteOption? used;
        if (option is { } chosen)
        {
            View.Editor.PasteClip(clip, chosen);
            used = chosen;
        }
        else
            used = View.Editor.PasteClip(clip);

        // For example " (Merge Formatting)".
        string named = used is { } u ? " " + L.T("({0})", new object[] { PasteOptionName(u) }) : "";
        // The singular or plural form follows the paragraph count, and {1} is the route, such as
        // "as HTML".
        SetMessage(L.Tn(clip.Paragraphs.Count, "Pasted {0} paragraph with formatting, {1}.", "Pasted {0} paragraphs with formatting, {1}.",
                new object[] { how }) + named + " " + L.T("Press Ctrl for the paste options."));
        View.Relayout();
        View.Focus();
        Remember();
    }

    /// <summary>
    /// The undo step count and caret position after the paste; JustPasted compares against both.
    /// </summary>
    private void Remember() => _lastPaste = (View.Editor.UndoCount, View.Editor.Selection.Active);

    // Is the last paste still the newest step, with the caret where the paste left it?
    private bool JustPasted() => _lastPaste is { } p && p.step == View.Editor.UndoCount && p.step > 0 && View.Editor.Selection.Active == p.pos;

    /// <summary>
    /// Keep Text Only, and any other value, falls to the last arm.
    /// </summary>
    private static string PasteOptionName(PasteOption o) => o switch
    {
        PasteOption.KeepSource => L.T("Keep Source Formatting"),
        PasteOption.MergeFormatting => L.T("Merge Formatting"),
        PasteOption.UseDestinationStyles => L.T("Use Destination Styles"),
        _ => L.T("Keep Text Only"),
    };

    /// <summary>
    /// Each item pastes again with its option. A paste made just before is undone first.
    /// </summary>
    private Control[] PasteOptionItems() =>
    [
        Item(L.T("_Keep Source Formatting"), () => PasteWithAsync(PasteOption.KeepSource), null),
        Item(L.T("_Merge Formatting"), () => PasteWithAsync(PasteOption.MergeFormatting), null),
        Item(L.T("Use Destination _Styles"), () => PasteWithAsync(PasteOption.UseDestinationStyles), null),
        Item(L.T("Keep _Text Only"), () => PasteWithAsync(PasteOption.TextOnly), null),
    ];
}
