/*
 * Makes View ▸ Read Mode keep the window from editing, and lists the program's self checks. While
 * read mode is on, HoldMenuKeys takes hot keys off the menu items and gestures off the window's
 * key bindings and keeps them in _heldMenuKeys and _heldBindings; GiveMenuKeysBack puts them back.
 * ReadModeKey filters each key press against ReadModeKeys, a list of allowed gestures cached in
 * _readModeKeys. SelfChecks pairs each check's description with a function returning pass or fail
 * and a note. Several checks here switch the language, the preferences folder or the store, and
 * they put these back in finally blocks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Licensing;
using TorsaLio.Model;
using TorsaLio.Platform;
using TorsaLio.Speech;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaLio.UI;

public partial class MainWindow
{
    /// <summary>Takes the keys off the menu items and the window's bindings while read mode is on, all but the keys reading allows.</summary>
    private void HoldMenuKeys()
    {
        // Keys held by an earlier call are given back first, so the scan below sees every item and
        // binding as it stands and nothing is held twice.
        GiveMenuKeysBack();
        // The cached allowed list is dropped so that ReadModeKeys builds it again from the
        // keyboard set now in force.
        _readModeKeys = null;
        var allowed = ReadModeKeys();
        // Gestures are compared with Equals, so a gesture counts as allowed when its key and
        // modifiers match one in the list.
        bool Allowed(KeyGesture gesture) => allowed.Any(a => a.Equals(gesture));
        // Walks the menu tree depth first. Only MenuItem children are looked at, so separators and
        // other controls are skipped.
        void Walk(ItemsControl parent)
        {
            foreach (var item in parent.Items.OfType<MenuItem>())
            {
                var hotKey = item.HotKey;
                if (hotKey != null && !Allowed(hotKey))
                {
                    // The item is kept with its own gesture so that GiveMenuKeysBack can restore
                    // exactly what was taken.
                    _heldMenuKeys.Add((item, hotKey));
                    item.HotKey = null;
                }
                // Submenus are walked even when the parent's own key was allowed, because their
                // keys are checked one by one.
                Walk(item);
            }
        }
        var menu = this.FindControl<Menu>("MainMenu");
        // With no control named MainMenu, only the window's key bindings are held.
        if (menu != null) Walk(menu);
        // The bindings are copied with ToList first, because the loop removes items from
        // KeyBindings and must not change the collection it is enumerating.
        foreach (var binding in KeyBindings.ToList())
        {
            var gesture = binding.Gesture;
            if (gesture != null && !Allowed(gesture))
            {
                _heldBindings.Add(binding);
                KeyBindings.Remove(binding);
            }
        }
    }

    /// <summary>Gives the menu items and the window back the keys read mode held.</summary>
    private void GiveMenuKeysBack()
    {
        // Each item gets back the gesture it had when it was held.
        foreach (var (item, hotKey) in _heldMenuKeys)
            item.HotKey = hotKey;
        _heldMenuKeys.Clear();
        foreach (var binding in _heldBindings)
        {
            // A binding that is already back in KeyBindings is not added a second time.
            if (!KeyBindings.Contains(binding)) KeyBindings.Add(binding);
        }
        // Both lists end empty, so a second call restores nothing.
        _heldBindings.Clear();
    }

    /// <summary>A menu built again while read mode is on has new items: their keys are held too and the menu stays disabled.</summary>
    private void ReadModeAfterMenuBuilt()
    {
        // Outside read mode, a rebuilt menu keeps all its keys.
        if (!_readMode) return;
        // The old items are gone with the old menu, so what was held for them is not given back.
        _heldMenuKeys.Clear();
        // The held bindings are forgotten along with the menu keys. With both lists empty, the
        // GiveMenuKeysBack call inside HoldMenuKeys restores nothing, and the scan starts from the
        // new menu and the bindings as they stand now.
        _heldBindings.Clear();
        HoldMenuKeys();
        var menu = this.FindControl<Menu>("MainMenu");
        // The menu is also disabled, so the mouse cannot open it while the document is being read.
        if (menu != null) menu.IsEnabled = false;
    }

    /// <summary>The keys that keep working in read mode: the zoom keys and Ctrl+Alt+Space, in the active keyboard set's own form and their other keys.</summary>
    private List<KeyGesture> ReadModeKeys()
    {
        // The list is cached until HoldMenuKeys clears it. Key presses in read mode reuse it
        // without parsing the gestures again.
        if (_readModeKeys != null) return _readModeKeys;
        var keys = new List<KeyGesture>();
        // These are command names. Shortcuts.Gesture turns each one into the gesture string of the
        // active keyboard set, and AlsoKeys gives any other keys that set binds to the same
        // command.
        foreach (var name in new[] { "Ctrl+1", "Ctrl+2", "Ctrl+3", "Ctrl+4", "Ctrl+OemPlus", "Ctrl+OemMinus", "Ctrl+0", "Ctrl+Alt+Space" })
        {
            // A gesture that does not parse is left out.
            try { keys.Add(KeyGesture.Parse(Shortcuts.Gesture(name))); } catch { }
            foreach (var also in Shortcuts.AlsoKeys(name))
            {
                // Each other key that does not parse is skipped on its own, and the remaining keys
                // are still added.
                try { keys.Add(KeyGesture.Parse(also)); } catch { }
            }
        }
        // The assignment stores the list in the cache and returns it in one step.
        return _readModeKeys = keys;
    }

    /// <summary>A key in read mode: Escape leaves it, the view reads what it can, the allowed keys pass, and every other key is taken so reading never edits.</summary>
    private void ReadModeKey(KeyEventArgs e)
    {
        // A key that another handler has already taken is left alone.
        if (e.Handled) return;
        var key = e.Key;
        var mods = e.KeyModifiers;
        // Escape leaves read mode, unless the document is being read aloud.
        if (key == Key.Escape)
        {
            // While reading aloud is running, Escape is left unhandled so that another handler can
            // receive it, and read mode stays on.
            if (_reading) return;
            ToggleReadMode();
            e.Handled = true;
            return;
        }
        // A modifier key pressed alone passes by.
        if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl) return;
        // A chord with Control, Alt or Meta could reach a window command, so such a key is never
        // passed on to another control.
        var forced = mods.HasFlag(KeyModifiers.Control) || mods.HasFlag(KeyModifiers.Alt) || mods.HasFlag(KeyModifiers.Meta);
        // The context menu key and Shift+F10 open reading's own menu.
        if (key == Key.Apps || (key == Key.F10 && mods.HasFlag(KeyModifiers.Shift) && !mods.HasFlag(KeyModifiers.Control))) return;
        // A plain key for another control goes to that control, but F10 and Alt, which would walk into the menu, do not.
        var passesOn = !(ReferenceEquals(e.Source, View) || ReferenceEquals(e.Source, this)) && !forced
            && key is not (Key.F10 or Key.LeftAlt or Key.RightAlt);
        // Returning here leaves the event unhandled, so the control that received it deals with
        // it.
        if (passesOn) return;
        // The view gets the key first. A key it uses for reading (moving, scrolling, selecting) is
        // marked handled so that nothing else acts on it.
        if (View.ReadKey(key, mods))
        {
            e.Handled = true;
            return;
        }
        foreach (var gesture in ReadModeKeys())
        {
            // An allowed gesture is left unhandled, so its menu key or key binding can still run.
            // Zoom keys and Ctrl+Alt+Space work this way.
            if (gesture.Matches(e)) return;
        }
        // Any other key is swallowed. For example, Ctrl+B on the page is forced, the view declines
        // it and it is not in the list, so it ends here and never reaches the bold command.
        e.Handled = true;
    }

    /// <summary>
    /// Checks the status bar's print message in four languages. For each language it loads the
    /// catalog, asks PrintDialog.PrintedMessage for one leaf, two leaves, and one leaf in three
    /// copies, and compares each answer with the expected text. The first mismatch returns a
    /// failure naming the language and the text received.
    /// </summary>
    private static (bool Pass, string? Note) PrintedMessageCountsOneLeaf()
    {
        // The language the person asked for is kept so that the finally block can return to it,
        // whichever language the loop stops in.
        var requested = L.Requested;
        try
        {
            foreach (var (language, oneLeaf, twoLeaves) in new[]
            {
                ("en", "Printed 1 leaf to P", "Printed 2 leaves to P"),
                ("de", "1 Blatt auf P gedruckt", "2 Blätter auf P gedruckt"),
                ("fr", "1 feuillet imprimé sur P", "2 feuillets imprimés sur P"),
                ("es", "Se ha impreso 1 hoja en P", "Se han impreso 2 hojas en P"),
            })
            {
                // English passes no catalog, so the program's own strings are used. Each other
                // language loads its catalog by code.
                L.UseCatalog(language == "en" ? null : L.Load(language), language);
                var one = PrintDialog.PrintedMessage(1, "P", 1);
                var two = PrintDialog.PrintedMessage(2, "P", 1);
                var oneInThree = PrintDialog.PrintedMessage(1, "P", 3);
                if (one != oneLeaf) return (false, language + ": one leaf reads \"" + one + "\"");
                if (two != twoLeaves) return (false, language + ": two leaves read \"" + two + "\"");
                // Copies are shown after the leaf count. For example, one leaf in three copies is
                // expected to read as the one-leaf text followed by " × 3".
                if (oneInThree != oneLeaf + " × 3") return (false, language + ": one leaf in three copies reads \"" + oneInThree + "\"");
            }
            return (true, null);
        }
        finally
        {
            // This runs on every path out, including the early failure returns and any exception,
            // so the interface never stays in the last language tested.
            L.SetLanguage(requested);
        }
    }

    /// <summary>
    /// A new list is built on each call. Each entry pairs a description of what must hold with the
    /// function that tests it. Most entries point to a method, and two are written inline as
    /// lambdas.
    /// </summary>
    internal static System.Collections.Generic.List<(string Name, Func<(bool Pass, string Note)> Run)> SelfChecks() => new()
    {
        ("Dictionaries and Languages: a download's progress, reported from the download's own thread, reaches the window's line and nothing is thrown (issue 286: Download and Install failed for every language with \"The calling thread cannot access this object\")", DictionariesDialog.ProgressFromAnotherThreadSelfCheck),
        ("after a print the status bar says \"Printed 1 leaf\" for one leaf and \"leaves\" for more, in English, German, French and Spanish (it read \"Printed 1 leaves\" on Windows and on Linux, issue 255)", PrintedMessageCountsOneLeaf),
        ("spelling is checked by TorsaLio's own dictionary first and a wrong word is marked; with the own checker put aside, on Windows, Windows' checker takes over, marks the same word and offers words for it (#228: on his PC every word had passed as right)", SpellCheckers.SelfCheck),
        ("Format ▸ Style and the style box offer the open document's own paragraph styles after every open, the same list in both — never another document's, never a table or numbering style; a style added since is there when the menu opens", StyleMenuFollowsTheDocument),
        ("Help ▸ Open with: an installed copy running from current\\ recognises the stub registration the installer wrote, another executable's is not its own, and building the menu again leaves one menu bar", OpenWithItemKnowsItsOwnRegistration),
        ("Help begins with help and ends with its one setting: a Privacy entry on every device, and Show TorsaLio in Windows \"Open with\" as ONE ticked entry at the foot, shown on Windows only, its tick saying what the registry says", HelpMenuOrder),
        ("About's privacy paragraph on a phone or tablet has three forms that say who does what: no store, Google Play and the App Store each open differently and close alike; each store's form names its own store and not the other; none is the computer's paragraph; and on a phone About names TorsaLio's own folder in one line and does not list where a licence file was looked for (2026-11-30: his phone showed a Linux folder, \"not there\")", PhonePrivacyForms),
        ("the Dictation window on a phone or tablet says how dictation works there, the keyboard's own microphone key, and does not say that the system has no voice typing or speak of a desktop; on a computer without voice typing it still names the desktop's own tool (issue 258, 2026-12-03: his iPhone and his Android phone dictated from that key while the window said there was none)", DictationWordsForAPhone),
        ("a view asked to draw after its document became shorter and before it is measured again draws the pages there are and does not fail (his Android phone, 2026-11-30: the app closed by itself, Index was out of range in DocumentView.Render); the next measure brings the pages' places level with the pages", DrawingAfterTheDocumentShrinks),
        ("a notice the program opens takes the keyboard: its default button holds it as the notice opens, Enter there answers it at the first press, and a dialog whose own code gives a box the keyboard keeps it there (the NUC's X display, 2026-12-04: the first Enter or Escape did nothing, and after the notice was closed by a key the page did not have the keyboard back)", ADialogTakesTheKeyboard),
        ("a recovery copy is kept soon after a change: with the time set to one second a typed sentence is in the recovery folder within a few seconds, what is typed next follows it, no temporary file is left, and once the document counts as saved none is written; the time in force is 15 seconds by default, never where the copies were turned off, and a longer time a person set in minutes is kept (2026-11-30: it was a clock every two minutes, and a program ended inside them left nothing)", RecoveryCopySoonAfterAChange),
        ("View ▸ Two-Page Spread places the first page alone on the right, then each verso beside its recto meeting at the spine, a row a pair (B3)", SpreadModePlacesPagesAsABook),
        ("File ▸ Print Preview shows the ACCEPTED copy (a struck deletion gone), arranges the same spreads, fits a spread to a width, and renders by the printer's renderer to a picture with white pages (B3)", PrintPreviewShowsTheAcceptedCopyAndRenders),
        ("every control in every dialog carries an accessible name a screen reader can say, in each of the five interface languages — the audit run on the headless platform in a child process (B9)", DialogNames.SelfCheck),
        ("every key of every command in each keyboard set — Standard, As Word in French, in Spanish, in German — pressed on the headless platform in a child process does its command's work, or is traced to its command where the work leaves the program (B7)", KeyAudit.SelfCheck),
        ("an audit's work folder is empty when the audit begins: what a run of the same process number left there (a lock file, a hidden owner file) is gone, and a folder that cannot be emptied is left for another (2026-11-30: the pack of 0.1.218 stood in its keyboard audit on a lock of 19 November)", AuditFolder.SelfCheck),
        ("the right-click menu on body text offers Select All (after Paste Text Only), and the Edit menu still does (SW-010)", ContextMenuOffersSelectAll),
        ("AutoSave writes into a file it is on for, keeping the file as it was opened as \"Backup of …\" beside it, and leaves the document clean; a file only opened, never saved by TorsaLio, is NOT written into (2026-11-19)", AutoSaveWritesOnlyWhereItIsOn),
        ("opening a PDF asks Show or Convert when its NAME says PDF and when only its CONTENTS do (a phone's picker can drop the extension); a text file is not asked (2026-11-20, his water bill on Android)", PdfQuestionByContents),
        ("a PDF that is open can be changed from shown to converted and back without opening it again: the window knows the PDF and which way it is open, File has the command for the other way and the band has it as a button; a document that is no PDF has neither (#223)", PdfSwitchesBetweenShownAndConverted),
        ("Help ▸ Quick Start Guide is in the Help menu and shows this device's guide as its pages are printed, without joining Open Recent (#225); with a document in the window the guide goes to a second window and the document stays", QuickStartOpensFromHelp),
        ("printing on Linux and a Mac goes through the print window and the system's print service: its printers and its default are read, a job of some leaves or of the whole document is handed over as asked, a refusal is said in the service's own words, and a machine with no print service or no printer has none to offer", CupsPrinter.SelfCheck),
        ("an old .doc is converted by an installed LibreOffice where Word cannot be asked: headless, with a profile of its own, the result brought to where it was wanted; not installed or a failed conversion gives nothing, and the own reader opens the file as before", LibreOfficeInterop.SelfCheck),
        ("the sky at the start goes at once when a window opens on another (a question, the opening window), and stays its time over the main window alone (#211: it had covered the Open a PDF question in a new window)", SkyLeavesBeforeAQuestion),
        ("the menus answer a screen reader, and Ctrl+H is a key (#233, #232): every menu item can be operated through the accessibility service, a command invoked that way is carried out, an item with a submenu says so, an item with a key is named by its command and not by its key, and Ctrl+H is bound in the window", MenusAnswerAScreenReader),
        ("a device that answers to a family's name without having it (Android's aliases, #179) draws the family in TorsaLio's own metric twin, and About's line says so for the five Word families; a phone's build line is the compile's own stamp", AnAliasedTypefaceTakesItsTwin),
        ("unsaved work can leave the waiting list on the person's word (#234): saved out into a folder as ordinary documents, none written over another and the list emptied only when every copy is there; a copy that fails takes nothing off the list; a piece deleted is gone or in the bin, and a file outside TorsaLio's own folder is never deleted", UnsavedWorkSavedOutOrDeleted),
        ("unsaved work saved out through a device's own Save window (an iPhone or iPad, issue 271): the pieces are handed over under ordinary names, and they leave the waiting list only when every piece has a saved copy equal to it, whatever name or order the device gives back; a cancel, a copy that cannot be read back and a copy that differs take nothing off the list", UnsavedWorkThroughASaveWindow),
        ("pages lined up by their text where a device asks for it (a phone's fitted text, issue 273): in a book with mirrored margins the middle of every page's text area stands in one line and no page stands left of the view's edge; left alone, and when it is switched off again, the pages stand by their paper as before", PagesLineUpByTheirText),
        ("About offers the licence key again for one person's licence and never for a licence of several seats (2026-11-27: a lost key and a new computer; an institution's licence is not handed to each of its users)", () =>
        {
            // A one-seat key and a five-seat key signed here: the first may be copied out, the second may not, and no key has nothing to hand over.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // A P-256 key pair is made for this check alone. It signs both licence keys and
            // verifies them when they are decoded, and the using statement disposes of it when the
            // lambda ends.
            using var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            // The result of TryDecode is not checked here. If decoding fails, the licence comes
            // back null and the test below fails on that null.
            LicenseKey.TryDecode(LicenseKey.EncodeShort(7, 1, 3, today, null, ecdsa), ecdsa, out var one, out _);
            LicenseKey.TryDecode(LicenseKey.EncodeShort(8, 5, 3, today, null, ecdsa), ecdsa, out var five, out _);
            // Three cases must all hold: the one-seat licence may be copied out, the five-seat
            // licence may not, and no licence may not.
            var ok = one != null && five != null && AboutInfo.KeyMayBeCopied(one) && !AboutInfo.KeyMayBeCopied(five) && !AboutInfo.KeyMayBeCopied(null);
            // The note gives all three answers, so a failure shows which case went wrong.
            return (ok, $"one seat {AboutInfo.KeyMayBeCopied(one)}, five seats {AboutInfo.KeyMayBeCopied(five)}, none {AboutInfo.KeyMayBeCopied(null)}");
        }),
        ("a phone or tablet has no trial: printing and publishing are open with a licence installed or the store's one-time purchase owned and not otherwise; what the store answered is kept and a failure or a closed sheet changes nothing; a build with no store sells nothing; the licence line says locked or unlocked, never a trial (#44)", PhoneUnlockRules),
        ("the trial is counted where it is seen: its days of use left stay in the status bar and stand above the Export menu's outputs while it runs; in the last five days a band says so once that day and not again; at the end a band says so once; with a licence none of it shows", TrialIsCountedInTheWindow),
        ("Fit in the two-page spread fits the PAIR of pages to the window, not one page: at the zoom it gives, two pages side by side are no wider than the window; in the other views one page is", () =>
        {
            // The window is 1456 by 700 pixels and the page is 612 by 792 points, the size of a US
            // Letter page at 72 points to the inch.
            const double viewportWidth = 1456, viewportHeight = 700, width = 612, height = 792;
            var spread = MainWindow.FitZoom(ViewMode.TwoPageSpread, width, height, viewportWidth, viewportHeight, false);
            var single = MainWindow.FitZoom(ViewMode.Normal, width, height, viewportWidth, viewportHeight, false);
            // The last argument asks for the whole page, so its height must fit as well as its
            // width.
            var wholePage = MainWindow.FitZoom(ViewMode.TwoPageSpread, width, height, viewportWidth, viewportHeight, true);
            // What the zoom makes of the pair, in pixels, and what it makes of one page.
            var pair = 2 * width * (96.0 / 72.0) * spread;
            var oneSheet = width * (96.0 / 72.0) * single;
            // The pair must fit the window and fall short of it by less than 80 pixels. One page
            // in the normal view must do the same, and its zoom must be twice the spread's, so
            // both fill the same width.
            var fits = pair <= viewportWidth && pair > viewportWidth - 80 && oneSheet <= viewportWidth && oneSheet > viewportWidth - 80
                && Math.Abs(single - 2 * spread) < 0.001 && wholePage <= spread && height * (96.0 / 72.0) * wholePage <= viewportHeight;
            return (fits, $"spread: zoom {spread:0.00}, the pair {pair:0} of {viewportWidth}; one page: zoom {single:0.00}, {oneSheet:0} of {viewportWidth}; whole page in spread: zoom {wholePage:0.00}");
        }),
        ("an underlined word is DRAWN under its word on the screen in a paragraph that begins with a tab, as in one that does not — the line drawn to a picture and the stroke measured (#168)", UnderlineIsDrawnInATabbedParagraph),
        ("a punctuation fault is marked on the page in blue under its place, not at all with the check off, and the right-click on it says what is wrong and offers the correction and Ignore; Tools has the switch (#169)", PunctuationIsMarkedAndOffered),
        ("Tools ▸ Punctuation… checks the whole document on demand with Check Punctuation as You Type switched OFF: the command is in the menu, the window stops at each fault in turn, says what is wrong and offers the correction, Change corrects it, Ignore This Mark keeps it quiet on the page too, the unclosed bracket is reported, and the walk ends by saying so", PunctuationRunsOnDemand),
        ("the punctuation mark and the spelling mark are told apart WITHOUT colour: each drawn to a picture and read in grey, the punctuation bracket has a straight line as long as its place and two upright ends, the spelling zigzag has no straight run; and the bracket's blue stands at 4.5:1 or more against the page (#172, WCAG 1.4.1 and 1.4.11)", MarksDifferWithoutColour),
        ("Read Aloud's Linux door speaks SSIP to Speech Dispatcher: the handshake, the voice list, voice and rate set, the text sent as SSML with a mark before every word and each mark reported back as that word in order, the end reported, pause, resume and stop — against a fake service on a socket of its own; on Linux, Speakers.Create opens this door or names the missing service", SpeechDispatcherSpeaker.SelfCheck),
        ("Read Aloud's door for a phone's own voices: a voice the head hands over becomes the door, with its voices, and the text, the voice, the pace, pause, resume and stop pass to it and every word, the end and a failure come back (2026-11-16, iPhone and iPad); and the Mac's door, which reads by the paragraph through the system's say command: its voice listing read as it prints, its pace in words a minute, and on a Mac the door opens with a voice", PlatformSpeaker.SelfCheck),
        ("Read Aloud's first voice (#242): with no voice chosen and a list that begins with another language's voice, an English document is read by an English voice and a German one by a German voice, the voice box shows that voice, and NOTHING is saved as the preference; the system's own voice stays when it speaks the document's language; a voice the person picks in the box is set and saved, and is used the next time; with no voice of the language and none of the system's own, none is set and the box shows none", ReadAloudStartsInTheDocumentsLanguage),
        ("on a 1366 x 768 screen the main window and every dialog are no taller than the screen and a taller content scrolls, every menu and submenu is no taller than its room and a longer one scrolls instead of covering the menu bar, and a right-click on a word opens the menu once, on the button's release, where it stays with the mini toolbar; Shift+F10 opens it at the caret — everything OPENED and measured on the headless platform in a child process", FitAudit.SelfCheck),
        ("View ▸ Read Mode (#200): with it on, a click, typing, Delete, Backspace, Enter, Tab, Ctrl+B, Ctrl+Enter, Ctrl+Z, Ctrl+V, Alt, Alt+F, F10 and Ctrl+H leave the document, the caret and the selection as they were and open no menu, no mini toolbar and no dialog; a drag SELECTS words, typing, Delete, Ctrl+X and Ctrl+V over them change nothing, Ctrl+C puts them on the clipboard and the bar says Copied; the selection saved to a file of its own reads back the same words and Email the Selection hands the system a mailto address with them as the message; the right button and Shift+F10 open reading's own menu (Copy and the Select commands, nothing that edits) with the word selected; Ctrl+A selects everything; the menus and bars are away and its own bar is shown; Page Down scrolls; a click on a link asks for the link once; Escape leaves it and typing arrives again — through the window's own mouse and keys on the headless platform (the fit audit's READMODE line)", FitAudit.ReadModeSelfCheck),
        ("Word's commonplace commands are each on the main menu or the right-click menu in its place, in each of the five interface languages, or listed as a deliberate absence with its reason — the menu-parity audit run on the headless platform in a child process (SW-014)", MenuParity.SelfCheck),
    };

    /// <summary>
    /// Checks that a view survives being drawn after its document has shrunk but before it is
    /// measured again. It lays out a four-page document, loads an empty one, renders to a bitmap
    /// and then measures again, counting placed pages at each stage.
    /// </summary>
    private static (bool Pass, string? Note) DrawingAfterTheDocumentShrinks()
    {
        var document = Document.CreateEmpty();
        var editor = new Editor(document);
        // Four pages are made by inserting a page break after each of the first three lines of
        // text.
        for (var page = 0; page < 4; page++)
        {
            editor.InsertText("Page " + (page + 1), false);
            if (page < 3) editor.InsertPageBreak();
        }
        var view = new DocumentView();
        view.LoadDocument(document);
        view.Mode = ViewMode.PrintLayout;
        // At one tenth zoom all four pages fit in the 1200 by 900 area, so each one gets a place.
        view.Zoom = 0.1;
        view.Measure(new Avalonia.Size(1200, 900));
        view.Arrange(new Avalonia.Rect(0, 0, 1200, 900));
        // Counts the page indices 0 to 7 whose rectangle has a width. Indices beyond the layout's
        // pages are expected to give an empty rectangle.
        int PlacedPages() => Enumerable.Range(0, 8).Count(i => view.PageRect(i).Width > 0);
        var pagesBefore = view.Layout.PageCount;
        var placesBefore = PlacedPages();
        // The document becomes shorter, and the view is drawn before it is measured again.
        view.LoadDocument(Document.CreateEmpty());
        // After the new document loads, the layout already has one page, while the page rectangles
        // still come from the last measure.
        var pagesAfter = view.Layout.PageCount;
        var placesWhenDrawn = PlacedPages();
        string? failure = null;
        using (var bitmap = new RenderTargetBitmap(new Avalonia.PixelSize(1200, 900), new Avalonia.Vector(96, 96)))
        {
            try
            {
                using var context = bitmap.CreateDrawingContext(true);
                // Drawing at this point reads the four old page places against a one-page layout.
                // This is the state the check wants to survive.
                view.Render(context);
            }
            catch (Exception ex)
            {
                // Only the exception's type name is kept, and it goes into the note.
                failure = ex.GetType().Name;
            }
        }
        // The height is one pixel more than before, so this measure is given a size different from
        // the earlier one.
        view.Measure(new Avalonia.Size(1200, 901));
        view.Arrange(new Avalonia.Rect(0, 0, 1200, 901));
        var placesAfterMeasure = PlacedPages();
        // The expected numbers are 4 pages with 4 places, then 1 page with 4 places while drawing,
        // no failure, and 1 place after the new measure.
        var ok = pagesBefore == 4 && placesBefore == 4 && pagesAfter == 1 && placesWhenDrawn == 4 && failure == null && placesAfterMeasure == 1;
        return (ok, $"pages {pagesBefore} then {pagesAfter}; places {placesBefore}, still {placesWhenDrawn} when drawn, {placesAfterMeasure} after the next measure; drawing {(failure == null ? "did not fail" : "FAILED with " + failure)}");
    }

    /// <summary>
    /// Format ▸ Style and the style box list the open document's own paragraph styles: two
    /// documents with styles of their own are opened one after the other in one window, and then
    /// a style is added to the second while the menu is shut.
    /// </summary>
    private static (bool Pass, string? Note) StyleMenuFollowsTheDocument()
    {
        // A unique folder under the temp path holds the two documents and the window's
        // preferences. It takes eight characters of a fresh GUID so that runs side by side do not
        // meet.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torsalio-selftest",
                                               "stylemenu-" + Guid.NewGuid().ToString("N")[..8]);
        System.IO.Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        // TORSALIO_PREFS points the window's preferences at the temporary folder. The earlier
        // value is kept and set back in the finally block.
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        try
        {
            // Each document carries a paragraph style of its own, and the first also a table style
            // and a numbering style, which are never offered for a paragraph.
            Document Made(string own, bool otherKinds)
            {
                var d = Document.CreateEmpty();
                // The style's Id is its name with the spaces taken out, and the first paragraph is
                // set to that Id below, so the document uses its own style.
                d.Styles.Add(new Style { Id = own.Replace(" ", ""), Name = own, Kind = StyleKind.Paragraph, BasedOn = "Normal" });
                if (otherKinds)
                {
                    d.Styles.Add(new Style { Id = "OrchardGrid", Name = "Orchard Grid", Kind = StyleKind.Table });
                    d.Styles.Add(new Style { Id = "OrchardList", Name = "Orchard List", Kind = StyleKind.Numbering });
                }
                d.Paragraphs[0].Runs.Add(new Run { Text = own + " is this document's own style." });
                d.Paragraphs[0].StyleId = own.Replace(" ", "");
                return d;
            }
            var first = System.IO.Path.Combine(folder, "orchard.docx");
            var second = System.IO.Path.Combine(folder, "harbour.docx");
            Io.FileFormats.Save(Made("Orchard Verse", true), first);
            Io.FileFormats.Save(Made("Harbour Verse", false), second);

            // The start window and the splash are turned off, and autosave is set to 60 minutes so
            // that it does not start during the check.
            var window = new MainWindow(new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 });
            // Runs the dispatcher until the open ends, closing any sheet it puts up.
            void Pump(System.Threading.Tasks.Task task)
            {
                // The wait is capped at 20 seconds. After that the check carries on and compares
                // whatever state the window has reached.
                var give = DateTime.UtcNow.AddSeconds(20);
                while (!task.IsCompleted && DateTime.UtcNow < give)
                {
                    Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                    // Any window the main window owns is closed on each pass, so a question raised
                    // by the open cannot block it. An error from closing one is ignored.
                    foreach (var sheet in window.OwnedWindows.ToList()) try { sheet.Close(); } catch { }
                    System.Threading.Thread.Sleep(10);
                }
                // One more round of dispatcher jobs runs work that was posted as the task
                // finished.
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            // The style entries follow the menu's separator; their underscores are doubled there.
            List<string> InMenu() => window._styleMenu!.Items.OfType<Control>().SkipWhile(c => c is not Separator).Skip(1)
                .OfType<MenuItem>().Select(m => (m.Header as string ?? "").Replace("__", "_")).ToList();
            // If the box has no items, or its items are not a List of StyleEntry, the box counts
            // as empty, and the comparison fails unless the document has no paragraph styles.
            List<string> InBox() => (window._styleBox?.ItemsSource as List<StyleEntry>)?.Select(e => e.Name).ToList() ?? new List<string>();
            // The expected list is the open document's paragraph choices, shown under their
            // display names.
            List<string> Wanted() => window.View.Editor.Document.Styles.ParagraphChoices().Select(st => StyleNames.Display(st.Name)).ToList();
            var notes = new List<string>();
            bool Same(string when, string own, params string[] never)
            {
                var menu = InMenu(); var box = InBox(); var wanted = Wanted();
                // The menu and the box must match the document's list in the same order and
                // contain the document's own style. None of the names in the never list may appear
                // in either.
                bool ok = menu.SequenceEqual(wanted) && box.SequenceEqual(wanted) && menu.Contains(own)
                          && !never.Any(n => menu.Contains(n) || box.Contains(n));
                notes.Add($"{when}: menu {menu.Count}, box {box.Count}, the document's {wanted.Count}; {own} {(menu.Contains(own) ? "there" : "MISSING")}"
                          + (ok ? "" : " — DIFFER: menu [" + string.Join(", ", menu) + "], box [" + string.Join(", ", box) + "]"));
                return ok;
            }

            Pump(window.OpenPathAsync(first));
            bool one = Same("after the first open", "Orchard Verse", "Orchard Grid", "Orchard List", "Harbour Verse");
            // The first document is marked clean before the second open replaces it.
            window.View.Editor.IsDirty = false;
            Pump(window.OpenPathAsync(second));
            // After the second open, every style of the first document must be gone from both
            // lists, including its table and numbering styles.
            bool two = Same("after the second open", "Harbour Verse", "Orchard Verse", "Orchard Grid", "Orchard List");
            // A style added while the menu is shut is there once the menu opens.
            window.View.Editor.Document.Styles.Add(new Style { Id = "HarbourNote", Name = "Harbour Note", Kind = StyleKind.Paragraph, BasedOn = "Normal" });
            // Raising SubmenuOpenedEvent on the Style menu stands for the person opening it. A
            // style added while the menu was shut must then appear in it.
            window._styleMenu!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.SubmenuOpenedEvent, window._styleMenu));
            bool added = InMenu().Contains("Harbour Note");
            notes.Add("a style added since " + (added ? "is offered when the menu opens" : "is NOT offered when the menu opens"));
            // The document is marked clean again before the window closes.
            window.View.Editor.IsDirty = false;
            window.Close();
            return (one && two && added, string.Join("; ", notes));
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            // The temporary folder is deleted with its contents. A failure to delete is ignored,
            // so it cannot change the result.
            try { System.IO.Directory.Delete(folder, true); } catch { }
        }
    }

    /// <summary>
    /// The phone's rules, applied off a phone through the test switch with the stand-in store in
    /// a fresh folder: no trial, a licence or the owned purchase opens the outputs, a store's
    /// answer is kept until the store says otherwise, and a build with no store owns nothing.
    /// </summary>
    private static (bool Pass, string? Note) PhoneUnlockRules()
    {
        // Like the style check, this uses its own preferences folder, so the owned-purchase marker
        // and other preferences are written there.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torsalio-selftest",
                                               "phoneunlock-" + Guid.NewGuid().ToString("N")[..8]);
        System.IO.Directory.CreateDirectory(folder);
        string? saved = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        // The store and the test switch are static and shared by the whole program, so both are
        // kept here and put back in the finally block.
        var savedStore = StorePurchase.Store;
        var savedRules = StorePurchase.PhoneRulesForTest;
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        try
        {
            StorePurchase.PhoneRulesForTest = true;
            // The switch applies the phone's rules on this machine, and with no store the first
            // results show a build that sells nothing.
            StorePurchase.Store = null;
            // A status object only, read by the rule: no licence is made or installed.
            var trial = new LicenseStatus(LicenseState.Trial, null, 30, true, null);
            var licensed = new LicenseStatus(LicenseState.Licensed, null, 365, true, null);
            var notes = new List<string>();
            // Compares a result with the one wanted and records a note only when they differ. The
            // note says whether the outputs were wrongly open or wrongly shut.
            bool Rule(string what, bool got, bool wanted) { if (got != wanted) notes.Add(what + (wanted ? " is NOT open" : " IS open")); return got == wanted; }
            // The expected licence line is read through L.T, so the comparison holds in whatever
            // language is active.
            string locked = L.T("Opening, writing and saving are free. Printing and the publishing outputs are locked.");

            // A running trial must stay locked whatever StorePurchase.Owned says at this point.
            bool ok = Rule("a running trial", PhoneUnlock.CanPublish(trial, StorePurchase.Owned), false);
            // An installed licence opens the outputs even without the purchase.
            ok &= Rule("an installed licence", PhoneUnlock.CanPublish(licensed, false), true);
            var line = AboutInfo.LicenceLine(trial);
            if (line != locked) { ok = false; notes.Add("the line with no store says \"" + line + "\""); }

            // The StandInStore's Next decides what its next BuyAsync or RestoreAsync call answers.
            // Each answer is waited for with Result and handed to StorePurchase.Remember.
            var store = new StandInStore();
            StorePurchase.Store = store;
            foreach (var outcome in new[] { StoreOutcome.Failed, StoreOutcome.Cancelled })
            {
                store.Next = new StoreResult(outcome, null);
                StorePurchase.Remember(store.BuyAsync().Result);
                // Before any purchase, a failure or a cancelled sheet must leave the outputs
                // locked.
                ok &= Rule("after " + outcome + " before a purchase", PhoneUnlock.CanPublish(trial, StorePurchase.Owned), false);
            }
            store.Next = new StoreResult(StoreOutcome.Purchased, null);
            StorePurchase.Remember(store.BuyAsync().Result);
            // Once the store answers Purchased, the same trial status must open the outputs.
            ok &= Rule("after the purchase", PhoneUnlock.CanPublish(trial, StorePurchase.Owned), true);
            var unlockedLine = AboutInfo.LicenceLine(trial);
            // The unlocked line names the store, taken from the store's own StoreName.
            string unlocked = L.T("Unlocked by your purchase in {0}: printing and the publishing outputs are open.", store.StoreName);
            if (unlockedLine != unlocked) { ok = false; notes.Add("the line after the purchase says \"" + unlockedLine + "\""); }
            // A failure or a closed sheet afterwards keeps what the store said before.
            foreach (var outcome in new[] { StoreOutcome.Failed, StoreOutcome.Cancelled })
            {
                store.Next = new StoreResult(outcome, null);
                StorePurchase.Remember(store.RestoreAsync().Result);
                // After the purchase, a restore that fails or is cancelled must not take away what
                // the store said before.
                ok &= Rule("after " + outcome + " once owned", PhoneUnlock.CanPublish(trial, StorePurchase.Owned), true);
            }
            // A build with no store sells nothing, even with the owned marker on disk.
            StorePurchase.Store = null;
            // With no store, the outputs must be locked even though the purchase marker written
            // earlier is still in the folder.
            ok &= Rule("a build with no store", PhoneUnlock.CanPublish(trial, StorePurchase.Owned), false);
            StorePurchase.Store = store;
            store.Next = new StoreResult(StoreOutcome.NotOwned, null);
            StorePurchase.Remember(store.RestoreAsync().Result);
            // A restore that answers NotOwned locks the outputs again.
            ok &= Rule("after the store said not owned", PhoneUnlock.CanPublish(trial, StorePurchase.Owned), false);
            // When the check passes, the note gives both licence lines. When it fails, the note
            // lists each rule that was broken.
            return (ok, ok ? "a trial is locked, a licence or the owned purchase opens the outputs, a failure or a closed sheet changes nothing, no store owns nothing; the line says \"" + locked + "\" then \"" + unlocked + "\""
                : string.Join("; ", notes));
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            // The static store, the test switch and the preferences variable are put back on every
            // path, so the checks that run after this one see the program as it was.
            StorePurchase.Store = savedStore;
            StorePurchase.PhoneRulesForTest = savedRules;
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", saved);
            try { System.IO.Directory.Delete(folder, true); } catch { }
        }
    }
}
