/*
 * Checks that the menu bar and the right-click menus carry each listed command in each language,
 * and can run that check in a child process and judge its output. RunVerb points the preferences
 * at a throwaway folder, then starts the Avalonia UI loop and posts AuditAsync to it. AuditAsync
 * switches the language, has CollectAsync open a hidden main window over a small sample document
 * and gather the cleaned captions of every menu, then looks each translated msgid up among them.
 * SelfCheck starts the executable with "--menuparity all" and accepts the run only if the exit
 * status and the printed summary lines agree.
 */
using System.Collections;
using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>Checks that the menu bar and the right-click menus carry every command listed in
/// <see cref="Commands"/>, in every language.
/// <br/><br/>
/// Each entry names the command, the menu it is looked for on ("menu" for the menu bar and its
/// submenus; "text", "table", "picture", "link" or "comment" for the right-click menu over that
/// kind of content) and its msgid. The msgid is translated through the same catalogue the shell is
/// built from, cleaned the way the captions are, and must be among that menu's item captions.
/// Entries without a msgid are deliberate absences and carry the reason instead.
/// <br/><br/>
/// <c>torsalio --menuparity [tag|all] [--list]</c> runs the check and prints a summary line per
/// language; <c>--list</c> also prints every entry and the deliberate absences.</summary>
public static class MenuParity
{
    /// <summary>The address the sample hyperlink carries.</summary>
    public const string LinkUrl = "https://example.org/";

    /// <summary>The language tags the check builds and audits.</summary>
    public static readonly string[] Languages = ["en", "en-US", "de", "fr", "es"];

    /// <summary>
    /// Grouped by menu, but order does not affect the check. Several entries may share one msgid:
    /// Find and Replace both use "_Find and Replace…", and each is counted as its own command.
    /// Entries whose Msgid is null are never looked up; they only add to the absence count. The
    /// Dictate msgid is picked by platform once, when the type is initialised, so the same build
    /// expects a different caption on Windows.
    /// </summary>
    public static readonly Entry[] Commands =
    [
        // File
        new("New", "menu", "_New"),
        new("Open", "menu", "_Open…"),
        new("Open Recent", "menu", "Open _Recent"),
        new("Save", "menu", "_Save"),
        new("Save As", "menu", "Save _As…"),
        new("Print", "menu", "_Print…"),
        new("Print Preview", "menu", "Prin_t Preview (the pages as they print, as a book open flat)…"),
        new("Info / Properties", "menu", "Propert_ies…"),
        new("Export as PDF", "menu", "PDF for _Print Publication (1.4 — book interiors for KDP and IngramSpark)…"),
        new("Close / Exit", "menu", "E_xit"),
        new("New Window", "menu", "Open in New _Window…"),

        // Edit
        new("Undo", "menu", "_Undo"),
        new("Redo", "menu", "_Redo"),
        new("Cut", "menu", "Cu_t"),
        new("Copy", "menu", "_Copy"),
        new("Paste", "menu", "_Paste"),
        new("Paste Special / Keep Text Only", "menu",
            "Paste Text _Only (no formatting)"),
        new("Select All", "menu", "Select _All"),
        new("Find", "menu", "_Find and Replace…"),
        new("Replace", "menu", "_Find and Replace…"),
        new("Go To", "menu", "_Go To…"),

        // Format
        new("Bold", "menu", "_Bold"),
        new("Italic", "menu", "_Italic"),
        new("Underline", "menu", "_Underline"),
        new("Font", "menu", "_Font…"),
        new("Change Case", "menu", "Chang_e Case"),
        new("Clear All Formatting", "menu", "Clear All Formatting"),
        new("Bullets and Numbering", "menu", "_Numbering…"),
        new("Define New Bullet", "menu", "Define Ne_w Bullet…"),
        new("Restart Numbering", "menu", "Restart Numbering at _1"),
        new("Continue Numbering", "menu", "C_ontinue Previous List"),
        new("Set Numbering Value", "menu", "Set Numbering _Value…"),
        new("Multilevel List (heading numbering)", "menu", "_Heading Numbering…"),
        new("Align Left", "menu", "Align _Left"),
        new("Center", "menu", "_Centre"),
        new("Align Right", "menu", "Align _Right"),
        new("Justify", "menu", "_Justify"),
        new("Line and Paragraph Spacing", "menu", "Line _Spacing"),
        new("Paragraph", "menu", "_Paragraph…"),
        new("Styles", "menu", "St_yle"),
        new("Format Painter", "menu", "Copy Format (take the look of this text)"),
        new("Borders and Shading", "menu", "Borders _and Shading…"),
        new("Sort", "menu", "S_ort…"),
        new("Tabs", "menu", "Tabs…"),
        new("Drop Cap", "menu", "Drop Cap…"),
        new("Text Effects", "menu", null,
            Absent: "Tier 5 formatting cluster — decided not to build (SW-143)."),
        new("Text Highlight Color", "menu", null,
            Absent: "On the toolbar (the highlighter) and in the Font dialog; not a menu item."),
        new("Font Color", "menu", null,
            Absent: "On the toolbar and in the Font dialog (Ctrl+D); not a menu item."),
        new("Strikethrough", "menu", null,
            Absent: "In the Font dialog (Ctrl+D); not a menu item."),
        new("Subscript / Superscript", "menu", null,
            Absent: "In the Font dialog (Ctrl+D); not a menu item."),

        // Breaks
        new("Page Break", "menu", "_Page Break"),
        new("Blank Page", "menu", null, Absent: "Two page breaks (Insert ▸ Page Break); not built as a command of its own."),
        new("Section Break", "menu", "_Section Break"),
        new("Column Break", "menu", "Column Brea_k (in a columns section)"),

        // Insert
        new("Table", "menu", "_Table…"),
        new("Picture", "menu", "Pict_ure…"),
        new("Shapes / SmartArt / Chart / WordArt", "menu", null,
            Absent: "Excluded by decision (the Gap Report §8): no drawing, charts, SmartArt or WordArt."),
        new("Text Box", "menu", null, Absent: "Text boxes from Word files are laid out and kept; editing one in place is SW-081 (M7)."),
        new("Link", "menu", "Hyperl_ink…"),
        new("Bookmark", "menu", "Book_mark…"),
        new("Comment", "menu", "New _Comment…"),
        new("Header", "menu", "Edit _Header on This Page"),
        new("Footer", "menu", "Edit _Footer on This Page"),
        new("Page Number", "menu", "Header and Footer Te_xt…"),
        new("Date and Time", "menu", "_Date and Time"),
        new("Symbol", "menu", "S_ymbol…"),
        new("Equation", "menu", null, Absent: "Excluded by decision (the Gap Report §8); keeping OMML intact on the round trip is SW-150."),
        new("Cover Page", "menu", null, Absent: "A cover-page gallery follows templates (SW-069, SW-144)."),
        new("Table of Contents", "menu", "Table of _Contents"),
        new("Footnote", "menu", "Foot_note"),
        new("Endnote", "menu", "_Endnote"),
        new("Show Notes", "menu", "_Go to the Note at the Caret / Back to Its Mark"),
        new("Insert Caption", "menu", null, Absent: "Captions and a Table of Figures are SW-118 (M8)."),
        new("Cross-reference", "menu", "Cross-_reference…"),
        new("Quick Parts ▸ Field", "menu", "_Field…"),
        new("Update Field (right-click on a field; F9)", "menu", "_Update Field"),
        new("Toggle Field Codes (right-click on a field; Shift+F9)", "menu", "Toggle Field _Codes"),
        new("Lock Field (Ctrl+F11)", "menu", "_Lock Field"),
        new("Insert Citation / Bibliography", "menu", null,
            Absent: "Citations and a bibliography are SW-121 (M8)."),
        new("Mark Index Entry / Insert Index", "menu", null, Absent: "An index is SW-120 (M8)."),
        new("Mail Merge", "menu", null, Absent: "Excluded by decision (the Gap Report §8)."),

        // Page Setup
        new("Margins / Orientation / Size", "menu", "Page Setup…"),
        new("Columns", "menu", "Colu_mns…"),
        new("Hyphenation", "menu", "H_yphenation…"),
        new("Line Numbers", "menu", null, Absent: "Tier 5 formatting cluster (SW-143)."),

        // Tools
        new("Indent and Spacing", "menu",
            "_Paragraph…"),
        new("Position / Wrap Text (picture)", "menu", "Picture Position…"),
        new("Spelling & Grammar", "menu", "_Spelling…"),
        new("Thesaurus", "menu", "T_hesaurus…"),
        new("Word Count", "menu", "_Word Count"),
        new("Read Aloud", "menu", "Read Al_oud (the system's voices, from the cursor)"),
        new("Check Accessibility", "menu", "Check Accessi_bility…"),
        new("Set Proofing Language", "menu", "Set Proofing Lang_uage…"),
        new("Translate", "menu", null, Absent: "No AI and no cloud in the product (decided); the Thesaurus and the dictionaries are local."),

        // Review: comments …
        new("New Comment", "menu", "New _Comment…"),
        new("Delete Comment", "menu", "_Delete the Comment at the Caret"),
        new("Previous / Next Comment", "menu", "_Next Change or Comment"),
        new("Resolve Comment", "menu", "Mar_k Comment as Done / Reopen"),
        new("Reply to Comment", "menu", "Repl_y to the Comment at the Caret…"),

        // … tracked changes …
        new("Track Changes", "menu", "_Track Changes  (record what I change)"),
        new("Accept", "menu", "_Accept This Change"),
        new("Reject", "menu", "_Reject This Change"),
        new("Accept All", "menu", "Accept All Change_s…"),
        new("Reject All", "menu", "Reject A_ll Changes…"),
        new("Next Change", "menu", "_Next Change or Comment"),
        new("Previous Change", "menu", "Pre_vious Change or Comment"),
        new("Reviewing Pane", "menu", "Changes and Comments _Pane (beside the page)"),
        new("Display for Review", "menu", null,
            Absent: "Simple / All / No Markup / Original is SW-078 (M7)."),

        new("Compare", "menu", null, Absent: "Compare and Combine are SW-123 (M8)."),
        new("Restrict Editing", "menu", null, Absent: "SW-104 (M8)."),

        // View
        new("Print Layout", "menu", "_Continuous Pages"),
        new("One Page", "menu", "_Single Page"),
        new("Multiple Pages", "menu", "_Multiple Pages (overview)"),
        new("Side to Side (two pages)", "menu", "Two-Pa_ge Spread (the book open flat)"),
        new("Page Width", "menu", "Fit _Width"),
        new("Zoom", "menu", "Zoom _In"),
        new("100%", "menu", "Zoom _100%"),
        new("Ruler", "menu", "_Ruler (the margin's own units, above the page)"),
        new("Navigation Pane", "menu", "_Navigator (the headings, beside the page)"),
        new("Show/Hide ¶", "menu", "_Formatting Marks ¶  (Ctrl+Shift+8)"),
        new("Focus", "menu", "Focus Mo_de (full screen, nothing but the page)"),
        new("Dark Mode", "menu", "_Theme"),
        new("Read Mode", "menu", "Read Mode (the page only: nothing on it can be c_hanged)"),
        new("Web Layout / Draft / Outline", "menu", null,
            Absent: "One layout, the page as it prints; the other views are SW-145 and SW-132 (M8)."),
        new("Split / Arrange All / View Side by Side", "menu", null,
            Absent: "Tier 5 views cluster (SW-145)."),
        new("Macros", "menu", null, Absent: "Excluded by decision (the Gap Report §8)."),

        // Tables
        new("Insert Rows Above", "menu", "Insert Row _Above"),
        new("Insert Rows Below", "menu", "Insert _Row Below"),
        new("Insert Columns Left", "menu", "Insert Column to the _Left"),
        new("Insert Columns Right", "menu", "Insert _Column to the Right"),
        new("Delete Rows", "menu", "_Delete Row"),
        new("Delete Columns", "menu", "Delete Colu_mn"),
        new("Delete Table", "menu", "Delete _Table"),
        new("Merge Cells", "menu", "Mer_ge with Cell to the Right"),
        new("Split Cells", "menu", "_Split Merged Cell"),
        new("Split Table", "menu", "Split Ta_ble Here"),
        new("Distribute Columns", "menu", "Distribute Columns _Evenly"),
        new("Repeat Header Rows", "menu", "Repeat as _Header Row (this row and those above; again to stop)"),
        new("Convert Text to Table", "menu", "Con_vert Text to Table…"),
        new("Convert Table to Text", "menu", "Convert Table to Te_xt…"),
        new("Table Properties", "menu", null,
            Absent: "The Table Properties dialog, vertical merge and distribute rows are SW-076 (M7)."),
        new("AutoFit", "menu", null, Absent: "SW-086 (M7), measured on Word first."),
        new("Draw Table", "menu", null, Absent: "Tier 5 tables cluster (SW-144)."),

        // Settings / help
        new("Options / Preferences", "menu", "Pr_eferences…"),
        new("Customize Keyboard", "menu", "_Keyboard Shortcuts"),
        new("Dictate", "menu",
            OperatingSystem.IsWindows() ? "_Dictate (Windows voice typing)" : "Dictate…"),
        new("About", "menu", "_About TorsaLio"),
        new("Help (F1)", "menu", null, Absent: "In-app help opening the guide is SW-117 (M7); the guide ships as a document."),

        // The right-click menu over text, and over a table cell
        new("Cut", "text", "Cut"),
        new("Copy", "text", "Copy"),
        new("Paste", "text", "Paste"),
        new("Paste Options: Keep Text Only", "text", "Paste Text Only (no formatting)"),
        new("Select All (Jordan's expectation, 30 October)", "text", "Select _All"),
        new("Font", "text", "Font…"),
        new("Paragraph", "text", "Paragraph…"),
        new("Borders and Shading", "text", "Borders and Shading…"),
        new("Tabs", "text", "Tabs…"),
        new("Link", "text", "Hyperlink…"),
        new("New Comment", "text", "New Comment…"),
        new("Synonyms", "text", null, Absent: "Review ▸ Thesaurus… (Shift+F7) opens the thesaurus on the word at the cursor; a synonyms submenu on the right-click menu is not built."),
        new("Smart Lookup / Search / Translate", "text", null, Absent: "No cloud in the product (decided)."),
        new("Insert (rows, columns)", "table", "Insert"), new("Delete (rows, columns, table)", "table", "Delete"),
        new("Merge Cells", "table", "Merge with Cell to the Right"),
        new("Split Table", "table", "Split Table Here"),
        new("Distribute Columns Evenly", "table", "Distribute Columns Evenly"),
        new("Repeat Header Rows", "table", "Repeat as Header Row (this row and those above)"),
        new("Borders and Shading", "table", "Borders and Shading…"),
        new("Table Properties", "table", null, Absent: "SW-076 (M7)."),

        // The right-click menu over a picture
        new("Size and Position", "picture", "Picture — size, wrapping and description…"),
        new("Wrap Text", "picture", "Text Wrapping"), new("Edit Alt Text", "picture", "Picture — size, wrapping and description…"),
        new("Crop / Format Picture", "picture", null, Absent: "Crop, rotate and flip are SW-087 (M7); picture corrections and styles SW-144."),

        // The right-click menu over a hyperlink
        new("Open Hyperlink", "link", "Open Link  ({0})", "url"),
        new("Edit Hyperlink", "link", "Edit Link…"),
        new("Remove Hyperlink", "link", "Remove Link"),
        new("Copy Hyperlink", "link", null, Absent: "Edit Link… shows the address to copy; a Copy Hyperlink command is not built."),

        // The right-click menu over a comment
        new("Reply", "comment", "Repl_y to the Comment at the Caret…"),
        new("Resolve", "comment", "Mark this comment as _done"),
        new("Edit Comment", "comment", "_Edit this comment  ({0})…", "author"),
        new("Delete Comment", "comment", "_Delete this comment"),
    ];

    /// <summary>One command: its familiar name, the menu it is looked for on ("menu" for the menu
    /// bar, or the kind of right-click menu), its msgid, an optional argument the caption is
    /// formatted with ("url" for the link's address, "author" for the commenter's name), and, when
    /// it is deliberately absent, the reason.</summary>
    public sealed record Entry(string Word, string Where, string? Msgid, string? Arg = null, string? Absent = null);

    /// <summary>Runs the check for the language given (a tag, "all", or by default the one in force)
    /// and returns the process's exit status.</summary>
    public static int RunVerb(string[] args)
    {
        // "--list" is honoured anywhere in the arguments, including in first position.
        bool list = args.Contains("--list");
        // The first argument is taken to be the verb itself and is skipped; the language is the
        // first later argument that does not start with "--". For example, ["--menuparity", "de",
        // "--list"] gives "de" with the listing, and ["--menuparity"] alone gives no pick.
        string? pick = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
        // No pick audits the language in force, "all" audits every tag in Languages, and anything
        // else is passed on as a single tag; a bad tag fails later, in SetLanguage.
        string[] tags = pick is null ? [L10n.L.InForceTag] : pick == "all" ? Languages : [pick];
        // The preferences are pointed at a fresh folder for the run, which is removed afterwards.
        string prefsDir = AuditFolder.Fresh("torsalio-menuparity");
        // Saved so the caller's own override, or its absence, can be put back once the run ends.
        string? previousPrefs = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        // The override is set before any window is built, so every window the audit opens reads
        // and saves its preferences in the throwaway folder.
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", prefsDir);
        // The output carries em dashes; write it in UTF-8 whatever the console.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        // Starts as a failure, so the run reports failure unless AuditAsync completes and says
        // otherwise.
        int bad = 1;
        // Cancelling this token is the only thing that ends the main loop below, so it must be
        // cancelled on every path out of the posted work.
        var cts = new CancellationTokenSource();
        // The audit builds windows and controls, so it has to run on the UI thread; posting it
        // before starting the loop queues it as the loop's first piece of work.
        Dispatcher.UIThread.Post(async () =>
        {
            // Any exception escaping the audit is printed to the error stream and counted as
            // failure; the finally always releases the main loop.
            try { bad = await AuditAsync(tags, list, prefsDir); }
            catch (Exception ex) { Console.Error.WriteLine(ex); bad = 1; }
            finally { cts.Cancel(); }
        }, default);
        // Blocks this thread running the dispatcher until the token is cancelled; the awaits
        // inside AuditAsync resume on this same loop.
        try { Dispatcher.UIThread.MainLoop(cts.Token); }
        finally
        {
            // Setting the variable to null removes it, so a caller with no override is left with
            // none.
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", previousPrefs);
            // Deleting the folder is best effort: a failure to delete does not change the exit
            // status.
            try { Directory.Delete(prefsDir, true); } catch { }
        }
        // 0 when every audited language passed, otherwise 1.
        return bad;
    }

    /// <summary>
    /// Counts languages that failed and folds the count into an exit status of 0 or 1. Each
    /// language is checked independently, so one bad tag does not stop the others.
    /// </summary>
    private static async Task<int> AuditAsync(string[] tags, bool list, string prefsDir)
    {
        int bad = 0;
        // Deliberate absences do not depend on the language, so they are listed once, before any
        // language is audited.
        if (list)
            foreach (var e in Commands.Where(e => e.Msgid is null))
                Console.WriteLine($"ABSENT [{e.Where}] {e.Word}: {e.Absent}");
        foreach (string tag in tags)
        {
            // The catalogue must be switched before CollectAsync, because both the window's
            // captions and the expected strings below are translated through it. A tag the
            // catalogue refuses counts as a failed language and is skipped.
            try { L10n.L.SetLanguage(tag); }
            catch (Exception ex) { Console.WriteLine($"PARITY {tag}: language not set ({ex.Message})"); bad++; continue; }
            // The commenter's name comes back from the collected document, because one comment
            // caption embeds it.
            var (menus, errors, author) = await CollectAsync(tag);
            // present plus missing is the number of entries that have a msgid, the same for each
            // language.
            int present = 0, missing = 0;
            foreach (var e in Commands)
            {
                // Deliberate absences are neither present nor missing.
                if (e.Msgid is null) continue;
                // Arguments are filled in exactly as the menus fill them: the sample link's
                // address for "url", the editor's author for "author". So "Open Link  ({0})" is
                // expected with the link's address inside the brackets.
                string wanted = (e.Arg switch { "url" => L10n.L.T(e.Msgid, LinkUrl), "author" => L10n.L.T(e.Msgid, author), _ => L10n.L.T(e.Msgid) });
                // Both sides pass through DialogNames.Clean, so the comparison is like for like;
                // when Clean gives null, the translation is used as it stands.
                string stripped = DialogNames.Clean(wanted) ?? wanted;
                // Exact, case-sensitive membership test. A menu that was never collected, for
                // example because CollectAsync threw before reaching it, makes each of its entries
                // count as missing.
                bool ok = menus.TryGetValue(e.Where, out var had) && had.Contains(stripped);
                if (ok) present++; else missing++;
                // Without --list only the failures are printed; with it, every checked entry gets
                // a line.
                if (list || !ok)
                    Console.WriteLine($"MENU {tag} [{e.Where}] {e.Word}: {(ok ? "ok" : "MISSING")} ({stripped})");
            }
            foreach (string e in errors)
                Console.WriteLine($"  ERROR {e}");
            int absentCount = Commands.Count(e => e.Msgid is null);
            // SelfCheck parses this exact format: it reads the number right after the colon and
            // looks for " 0 missing," and a trailing " 0 errors". Change it and SelfCheck must
            // change too.
            Console.WriteLine($"PARITY {tag}: {present + missing} commands checked, {present} present, {missing} missing, {absentCount} deliberate absences, {errors.Count} errors");
            // A language fails if any command is missing or if setting up the sample document
            // reported an error, even when all commands were found.
            if (missing > 0 || errors.Count > 0) bad++;
        }
        return bad == 0 ? 0 : 1;
    }

    /// <summary>Opens a main window in the given language, builds a small document with a link, a
    /// comment, a picture and a table, and reads the items of the menu bar and of the right-click
    /// menus over each of them. The document is thrown away.</summary>
    private static async Task<(Dictionary<string, HashSet<string>> Menus, List<string> Errors, string Author)> CollectAsync(string tag)
    {
        // The window gets its own preferences: the language under test, with the start window,
        // splash, side panes and ruler switched off.
        var prefs = new Preferences
        {
            Language = tag, ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60,
            ShowComments = false, ShowNavigator = false, ShowRuler = false, ToolbarLabels = false,
        };
        // RunVerb has pointed the preferences at its throwaway folder before this runs, so saving
        // here leaves the user's own settings untouched.
        prefs.Save();
        // Kept out of focus and off the taskbar so the audit does not take over the desktop while
        // it runs.
        var window = new MainWindow(prefs) { ShowActivated = false, ShowInTaskbar = false };
        var menus = new Dictionary<string, HashSet<string>>();
        var errors = new List<string>();
        // Stays empty if the window fails before the editor is reached; the author caption is then
        // formatted with an empty name.
        string author = "";
        try
        {
            // The window must be shown so its controls exist and the first layout can run before
            // the named controls are looked up.
            window.Show();
            await Task.Delay(50); // let the first layout pass run
            // The named controls are asserted non-null; if one is missing, the exception is caught
            // below and recorded as an error for this language.
            var view = window.FindControl<DocumentView>("Surface")!;
            var ed = view.Editor;
            author = ed.Author;
            // DocPosition takes a paragraph index and an offset in it. The text below makes
            // paragraphs 0 to 4: plain words, the link line, the comment line, an empty paragraph
            // and the closing line.
            ed.SetCaret(new DocPosition(0, 0));
            ed.InsertText("Plain words to click on.", true);     // no link, no note
            ed.InsertParagraphBreak();
            ed.InsertText("A link to example in the middle.", true);
            ed.InsertParagraphBreak();
            ed.InsertText("A commented word here.", true);
            ed.InsertParagraphBreak();
            // Two breaks in a row leave paragraph 3 empty, ready to take the picture alone.
            ed.InsertParagraphBreak();                           // the picture's own paragraph
            ed.InsertText("After the picture a table follows.", true);
            // the link over "example"
            ed.SetSelection(new DocPosition(1, 10), new DocPosition(1, 17));
            // Offsets 10 to 17 of "A link to example in the middle." span the seven letters of
            // "example".
            ed.SetHyperlink(LinkUrl, null);
            // and the note on "commented"
            ed.SetSelection(new DocPosition(2, 2), new DocPosition(2, 11));
            // Offsets 2 to 11 of "A commented word here." span the nine letters of "commented".
            ed.AddComment("A note.");
            // the picture, alone in its own paragraph, and the table under it
            ed.SetCaret(new DocPosition(3, 0));
            // 144 by 108 points is two inches by an inch and a half at 72 points to the inch.
            ed.InsertImage(new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 144, HeightPt = 108 });
            // The table goes after the closing line, at the end of the document, and the caret is
            // expected to be left inside it.
            ed.SetCaret(ed.DocumentEnd);
            if (!ed.InsertTable(2, 2)) errors.Add("the sample table was not inserted");
            // The layout is redone and given a moment so that the hit tests behind the right-click
            // menus see the inserted picture and table.
            view.Relayout();
            await Task.Delay(50);
            // The menu bar's captions include every submenu item, since AllItems walks the whole
            // tree.
            menus["menu"] = Texts(AllItems(window.FindControl<Menu>("MainMenu")!.Items));          // the menu bar
            // The table's menu is still built from the current selection; if the caret is not in a
            // cell, its entries will also show up as missing.
            if (ed.Cell is null) errors.Add("the caret is not in the sample table after Insert Table");
            // Built while the caret is still in the new table, so this must come before the caret
            // is moved to the other samples.
            menus["table"] = Texts(AllItems(window.BuildContextMenu(ed.Selection.Start, null)!.Items)); // the table's menu
            // Moves the caret back out of the table into the body text; offset 3 falls inside
            // "Plain", away from the link and the comment.
            ed.SetCaret(EditContext.Body, new DocPosition(0, 3));                                  // a word, off the link and the note
            menus["text"] = Texts(AllItems(window.BuildContextMenu(new DocPosition(0, 3), null)!.Items));
            // inside the link
            ed.SetCaret(new DocPosition(1, 12));
            // Offset 12 is inside "example"; the check records a setup problem separately from any
            // missing captions.
            if (ed.HyperlinkAtCaret() is null) errors.Add("the caret is not on the sample link");
            menus["link"] = Texts(AllItems(window.BuildContextMenu(new DocPosition(1, 12), null)!.Items));
            // Offset 5 falls inside "commented", which spans offsets 2 to 11.
            ed.SetCaret(new DocPosition(2, 5));
            if (ed.CommentsAtCaret().Count == 0) errors.Add("the caret is not on the sample comment");
            menus["comment"] = Texts(AllItems(window.BuildContextMenu(new DocPosition(2, 5), null)!.Items));
            // the picture: beside its run, or one character on
            ed.SetCaret(new DocPosition(3, 0));
            // The picture is looked for with the caret beside it first, then with the
            // one-character span at the start of paragraph 3 selected.
            if (ed.PictureAtCaret() is null) ed.SetSelection(new DocPosition(3, 0), new DocPosition(3, 1));
            if (ed.PictureAtCaret() is null) errors.Add("the caret is not on the sample picture");
            // The menu is built at paragraph 3, offset 0, whether or not either of the attempts
            // above found the picture.
            menus["picture"] = Texts(AllItems(window.BuildContextMenu(new DocPosition(3, 0), null)!.Items));
        }
        catch (Exception ex) { errors.Add(ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            // mark the document clean so closing asks nothing; owned windows first, then the main window
            try { window.FindControl<DocumentView>("Surface")!.Editor.IsDirty = false; } catch { }
            // Closes a snapshot of the owned windows before the main window; each close is
            // separate, so one failure does not stop the others.
            foreach (var owned in window.OwnedWindows.ToList()) try { owned.Close(); } catch { }
            try { window.Close(); } catch { }
            // Gives the close a short pause to complete before the next language opens another
            // window.
            await Task.Delay(30); // let the close settle
        }
        // Whatever was collected before a failure is returned along with the error, so the audit
        // still reports on those menus.
        return (menus, errors, author);
    }

    /// <summary>The cleaned caption texts of the given menu items (see DialogNames.Clean); items
    /// without a caption are skipped.</summary>
    private static HashSet<string> Texts(IEnumerable<MenuItem> items)
    {
        // Ordinal comparison, so the lookup in AuditAsync matches case and accents exactly;
        // duplicate captions collapse into one.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var i in items)
        {
            string? t = DialogNames.Clean(HeaderText(i.Header));
            // Items whose caption is empty or null after cleaning, such as ones with a
            // picture-only header, are left out.
            if (!string.IsNullOrEmpty(t)) set.Add(t);
        }
        return set;
    }

    /// <summary>
    /// Reads the visible caption from the header shapes a menu item may have: plain text, an
    /// AccessText or TextBlock, or a panel. For a panel, the first non-blank AccessText wins;
    /// otherwise DialogNames.TextOf is asked for the panel's text, as for any other object.
    /// </summary>
    public static string? HeaderText(object? header) => header switch
    {
        null => null,
        string s => s,
        AccessText at => at.Text,
        TextBlock tb => tb.Text,
        Panel panel => panel.Children.OfType<AccessText>().Select(a => a.Text).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                       ?? DialogNames.TextOf(panel),
        _ => DialogNames.TextOf(header),
    };

    /// <summary>
    /// Depth first, with each item before its subitems: the File menu yields File, then New, Open
    /// and so on. Entries that are not MenuItems are skipped together with anything beneath them.
    /// </summary>
    private static IEnumerable<MenuItem> AllItems(IEnumerable items)
    {
        foreach (var o in items)
        {
            if (o is not MenuItem mi) continue;
            yield return mi;
            foreach (var sub in AllItems(mi.Items)) yield return sub;
        }
    }

    // A tiny PNG for the sample picture.
    private static byte[] Png() => Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>Runs <see cref="MenuParity.RunVerb"/> for all languages in a separate headless
    /// process (the console build next to this executable where there is one), with the
    /// preferences override cleared, and reports whether it passed, with the summary lines and the
    /// first problems it printed.</summary>
    public static (bool Ok, string Detail) SelfCheck()
    {
        // With no known process path, the empty string fails the existence check below and is
        // reported rather than started.
        string exe = Environment.ProcessPath ?? "";
        string dir = Path.GetDirectoryName(exe) ?? "";
        // On Windows a console build next to the executable is preferred when it exists, so the
        // child's output can be redirected.
        if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(dir, "TorsaLio-cli.exe")))
            exe = Path.Combine(dir, "TorsaLio-cli.exe");
        if (!File.Exists(exe)) return (false, "no executable to run the audit in: " + exe);

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        psi.ArgumentList.Add("--menuparity");
        psi.ArgumentList.Add("all");
        // Set only in the child's environment, together with the arguments above; this process's
        // environment is left as it is.
        psi.Environment["TORSALIO_HEADLESS"] = "1";
        // Keeps the child from inheriting this process's preferences override.
        psi.Environment.Remove("TORSALIO_PREFS");

        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are read asynchronously before waiting, so a child that fills one pipe
            // cannot block while this process waits for it to exit.
            var outT = p.StandardOutput.ReadToEndAsync();
            var errT = p.StandardError.ReadToEndAsync();
            // 600 000 milliseconds is ten minutes. On timeout the whole process tree is killed and
            // the run reported as failed.
            if (!p.WaitForExit(600_000))
            {
                try { p.Kill(true); } catch { }
                return (false, "the audit did not finish within ten minutes");
            }
            // The process has exited, so both reads have reached end of stream and Result returns
            // without further waiting.
            string stdout = outT.Result;
            string stderr = errT.Result;
            // Split on line feeds with any trailing carriage return trimmed, so Windows and Unix
            // line endings are parsed alike.
            var lines = stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            var summary = lines.Where(l => l.StartsWith("PARITY ")).ToList();
            // At most the first twelve problem lines go into the detail, to keep it short.
            var problems = lines.Where(l => l.Contains(": MISSING") || l.StartsWith("  ERROR ")).Take(12).ToList();
            // Every expected tag must have its own summary line; "en" and "en-US" are told apart
            // by the colon after the tag.
            bool allLanguages = Languages.All(t => summary.Any(s => s.StartsWith("PARITY " + t + ":")));
            // The leading spaces matter: " 10 missing," does not contain " 0 missing,", and " 10
            // errors" does not end with " 0 errors". Exactly one summary per language is required,
            // so a duplicated or extra line also fails.
            bool clean = summary.Count == Languages.Length
                && summary.All(s => s.Contains(" 0 missing,") && s.EndsWith(" 0 errors"));
            // Takes the checked count from each summary: "PARITY de: 150 commands checked, …"
            // splits at the colon, leaving "150". A line that does not parse counts as 0, and no
            // lines at all give 0, which fails the floor below.
            int worst = summary.Select(s =>
                { int v; return int.TryParse(s.Split(':')[1].Trim().Split(' ')[0], out v) ? v : 0; }).DefaultIfEmpty(0).Min();
            // Passing needs all four: exit status 0, every language summarised, nothing missing or
            // in error, and at least 100 commands checked in the worst language. The floor catches
            // a run that checked too few entries.
            bool sane = p.ExitCode == 0 && allLanguages && clean && worst >= 100;
            // The summaries always come first, then any problem lines; the exit code and the start
            // of the error stream are added only when the run failed.
            string detail = string.Join(" | ", summary)
                + (problems.Count > 0 ? " | " + string.Join(" | ", problems) : "")
                + (sane ? "" : $" | exit {p.ExitCode}; {Trunc(stderr, 300)}");
            return (sane, detail);
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Flattens text to a single line and cuts it down to a length, for use in the one-line detail.
    /// </summary>
    private static string Trunc(string? s, int n)
    {
        s ??= "";
        // Line breaks become spaces, so multi-line error output stays on one line.
        s = s.Replace("\r", " ").Replace("\n", " ");
        // Longer text is cut to n characters and an ellipsis added: with n of 300, a 500-character
        // text gives 300 characters plus "…".
        return s.Length > n ? s[..n] + "…" : s;
    }
}
