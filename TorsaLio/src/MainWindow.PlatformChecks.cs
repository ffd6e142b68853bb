using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Speech;
using TorsaLio.Io;
using Path = System.IO.Path;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    /// <summary>True when the stub this very program's copy goes under is the clicked
    /// entry's own command, no matter how the case is spelled, and when a window builds
    /// its menus and builds them again to as many.</summary>
    private static (bool ok, string saw) OpenWithItemKnowsItsOwnRegistration()
    {
        // A pretend folder under %TEMP% stands in for the real install, so this
        // leaves the real registry alone.
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "openwith");
        Directory.CreateDirectory(Path.Combine(folder, "TorsaLio", "current"));
        string home   = Path.Combine(folder, "TorsaLio", "TorsaLio.exe");
        string goes   = Path.Combine(folder, "TorsaLio", "current", "TorsaLio.exe");
        string other  = Path.Combine(folder, "TorsaLio", "current", "Other.exe");
        File.WriteAllText(home, "");
        File.WriteAllText(goes, "");
        File.WriteAllText(other, "");
        // The copy under current\ resolves to the stub in the folder above it. udir checks that
        // Target gives exactly that path, case aside.
        string? target = Platform.WindowsRegistration.Target(goes);
        bool udir      = string.Equals(target, home, StringComparison.OrdinalIgnoreCase);
        bool own       = Platform.WindowsRegistration.CommandNames($"\"{home}\" \"%1\"", target);
        bool caseBlind = Platform.WindowsRegistration.CommandNames($"\"{home.ToUpperInvariant()}\" \"%1\"", target);
        bool notTheirs = !Platform.WindowsRegistration.CommandNames($"\"{other}\" \"%1\"", target);
        // A command that names the copy under current\ is not this program's own, because only the
        // stub one folder up is the target. Only a command naming the stub counts.
        bool stranger  = !Platform.WindowsRegistration.CommandNames($"\"{goes}\" \"%1\"", target);
        bool blank     = !Platform.WindowsRegistration.CommandNames("", target)
                && !Platform.WindowsRegistration.CommandNames(null, target);
        // And a build that is never Setup's: the stub is this very file.
        string bare = Path.Combine(folder, "bare", "TorsaLio.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(bare)!);
        File.WriteAllText(bare, "");
        // With no current\ folder above it, the file is its own stub. Target must hand back the
        // path unchanged, and a command naming it must count as its own.
        bool self = Platform.WindowsRegistration.Target(bare) == bare
                && Platform.WindowsRegistration.CommandNames($"\"{bare}\" \"%1\"",
                        Platform.WindowsRegistration.Target(bare));
        // And the menus: a window builds them, and building them again gives as many.
        string? home0   = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        // DocConverter and Ui.Unit are static. They are put back in finally in case building a
        // window changes them.
        var convert   = FileFormats.DocConverter;
        var defaultUnit = Ui.Unit;
        // Preferences come from the pretend folder for the length of the test. The previous value,
        // even when there was none, goes back in finally.
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        try
        {
            var window = new MainWindow(new Preferences());
            var menu   = window.FindControl<Menu>("MainMenu")!;
            int built  = menu.Items.Count;
            typeof(MainWindow).GetMethod("BuildMenu", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance)!.Invoke(window, null);
            // Building the menus again must give the same number of top-level items, not twice as
            // many.
            int rebuilt = menu.Items.Count;
            return ((udir && own && caseBlind && notTheirs && stranger && blank && self && built > 0 && rebuilt == built,
                    $"stub is the target {udir}; own command {own}; case-blind {caseBlind}; not another's {notTheirs}; " +
                    $"not current\\ {stranger}; not empty {blank}; bare build {self}; menus {built}/{rebuilt}"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", home0);
            FileFormats.DocConverter = convert;
            Ui.Unit = defaultUnit;
        }
    }

    /// <summary>A phone's dictation words name the keyboard's microphone key, speak of
    /// no desktop, never say there is no voice typing, say that nothing is sent, and
    /// name no place on the keyboard. A computer's words are the desktop's. German,
    /// French and Spanish have their own.</summary>
    private static (bool ok, string saw) DictationWordsForAPhone()
    {
        string tongue = L.Requested;
        string saw;
        string theirs;
        int paragraphs;
        string notThere = "";
        try
        {
            // A null catalog with "en" gives the English words that each translation is compared
            // against.
            L.UseCatalog(null, "en");
            var words = DictationWords(phoneOrTablet: true);
            paragraphs = words.Length;
            saw        = string.Join(" ", words);
            theirs     = string.Join(" ", DictationWords(phoneOrTablet: false));
            // Each translation differs from the English paragraph by paragraph, and
            // does not name a desktop in its own word for it.
            foreach (var (code, desktop) in new[] { ("de", "Desktop"), ("fr", "bureau"),
                ("es", "escritorio") })
            {
                L.UseCatalog(L.Load(code), code);
                var wordsAre = DictationWords(phoneOrTablet: true);
                // Only paragraphs present in both the translation and the English are compared. A
                // translation with more or fewer paragraphs is not flagged for the difference.
                for (int paragraph = 0; paragraph < wordsAre.Length && paragraph < words.Length;
                        paragraph++)
                {
                    // A paragraph identical to the English one is taken as untranslated. It is
                    // recorded as language:paragraph, counting from 1.
                    if (wordsAre[paragraph] == words[paragraph])
                    {
                        notThere += $" {code}:{paragraph + 1}";
                    }
                }
                // Case is ignored here, so "Bureau" at the start of a sentence is also caught.
                if (string.Join(" ", wordsAre).Contains(desktop, StringComparison.OrdinalIgnoreCase))
                {
                    notThere += " " + code + ":names a desktop";
                }
            }
        }
        finally
        {
            // The language is put back even when loading a catalog throws.
            L.SetLanguage(tongue);
        }

        // The check is case-sensitive, so only "microphone key" in lower case counts.
        bool onTheKeyboard = saw.Contains("microphone key", StringComparison.Ordinal)
            && saw.Contains("keyboard", StringComparison.Ordinal);
        bool notTheirs    = !saw.Contains("desktop", StringComparison.OrdinalIgnoreCase);
        bool noKey        = !saw.Contains("no voice typing", StringComparison.OrdinalIgnoreCase);
        bool privacy      = saw.Contains("sends nothing anywhere", StringComparison.Ordinal);
        bool noPlace      = !saw.Contains("foot of the keyboard", StringComparison.OrdinalIgnoreCase)
            && !saw.Contains("top right", StringComparison.OrdinalIgnoreCase);
        // A computer's words must say "desktop" and never name the microphone key.
        bool forTheirs    = theirs.Contains("desktop", StringComparison.Ordinal)
            && !theirs.Contains("microphone key", StringComparison.Ordinal);
        bool translations = notThere.Length == 0;
        return ((onTheKeyboard && notTheirs && noKey && privacy && noPlace && forTheirs && translations,
                $"a phone's words name the keyboard's microphone key {onTheKeyboard} ({paragraphs} paragraphs); " +
                $"speak of no desktop {notTheirs}; do not say there is no voice typing {noKey}; " +
                $"say nothing is sent {privacy}; name no place on the keyboard {noPlace}; " +
                $"a computer's words are the desktop's {forTheirs}; in German, French and Spanish {translations}{notThere}"));
    }

    /// <summary>The privacy words differ for Google Play, for the App Store and for no
    /// store, end alike, and a phone's licence line names the folder alone.</summary>
    private static (bool ok, string saw) PhonePrivacyForms()
    {
        var computers = AboutInfo.PhonePrivacy(false, false);
        var plays     = AboutInfo.PhonePrivacy(false, true);
        var noStore   = AboutInfo.PhonePrivacy(true, true);
        // Three different texts, each naming only its own store.
        bool distinct = computers != plays && computers != noStore && plays != noStore;
        bool playForm = plays.Contains("Google Play", StringComparison.Ordinal)
            && !plays.Contains("App Store", StringComparison.Ordinal);
        bool storeForm = noStore.Contains("App Store", StringComparison.Ordinal)
            && !noStore.Contains("Google", StringComparison.Ordinal);
        bool computerForm = !computers.Contains("Google", StringComparison.Ordinal)
            && !computers.Contains("App Store", StringComparison.Ordinal);
        // Every form still ends in the same words.
        int common = 0;
        // This counts the characters the three texts share from their ends. It stops at the first
        // difference or at the end of the shortest text.
        while (common < computers.Length && common < plays.Length && common < noStore.Length
                && computers[^(common + 1)] == plays[^(common + 1)]
                && computers[^(common + 1)] == noStore[^(common + 1)])
        {
            common++;
        }

        // The shared ending must be longer than 200 characters. On a desktop, the phone form must
        // differ from AboutInfo.Privacy. On Android or iOS that part passes by itself.
        bool sameEnding = common > 200, legacyText = !AboutInfo.Privacy.Equals(computers,
            StringComparison.Ordinal) || OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
        // Under a phone's rules the licence line names the folder on one line, without
        // the licence file's name.
        bool savedAll = StorePurchase.PhoneRulesForTest;
        string line;
        try
        {
            StorePurchase.PhoneRulesForTest = true;
            line = AboutInfo.LicenceFileLine();
        }
        finally
        {
            StorePurchase.PhoneRulesForTest = savedAll;
        }
        // The phone's line names the folder, fits on one line and leaves out the licence file's
        // name.
        bool phoneLine = line.Contains(Preferences.Folder, StringComparison.Ordinal)
            && !line.Contains('\n') && !line.Contains("license.skyelicense", StringComparison.Ordinal);
        return ((distinct && playForm && storeForm && computerForm && sameEnding && legacyText && phoneLine,
                $"three different texts {distinct}; Google Play's names Google only {playForm}; " +
                $"the App Store's names Apple's store only {storeForm}; the one without a store " +
                $"names neither {computerForm}; the same closing words ({common} characters) {sameEnding}; " +
                $"not the computer's paragraph {legacyText}; a phone's folder line names the folder " +
                $"alone {phoneLine}"));
    }

    /// <summary>Help carries the User Guide second and a Privacy entry, and ends with
    /// the Open with setting under a rule: a ticked entry, shown on Windows only,
    /// ticked as the registry says, and the only entry naming Open with.</summary>
    private static (bool ok, string saw) HelpMenuOrder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "helpmenu");
        Directory.CreateDirectory(folder);
        string? home0 = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        var convert = FileFormats.DocConverter;
        var defaultUnit = Ui.Unit;
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        try
        {
            var menu = new MainWindow(new Preferences()).FindControl<Menu>("MainMenu")!;
            // Help is taken to be the last top-level item of the main menu.
            if (menu.Items.Count == 0 || menu.Items[^1] is not MenuItem help)
            {
                return (false, "no Help menu");
            }
            var entries = help.Items.OfType<Control>().ToList();
            var privacy = entries.OfType<MenuItem>().FirstOrDefault(m => m.Name == "HelpPrivacy");
            var openWith = entries.OfType<MenuItem>().FirstOrDefault(m => m.Name == "HelpOpenWith");
            var guide = entries.OfType<MenuItem>().FirstOrDefault(m => m.Name == "HelpGuide");
            // The User Guide must be the second visible entry. Hidden entries do not count for the
            // order.
            bool guideFirst  = guide != null && guide.IsVisible
                && entries.Where(c => c.IsVisible).Skip(1).FirstOrDefault() == guide;
            if (privacy == null || openWith == null)
            {
                return (false, $"Privacy entry {(privacy == null ? "missing" : "there")}; " +
                    $"Open with entry {(openWith == null ? "missing" : "there")}; {entries.Count} entries");
            }
            var first   = entries.FirstOrDefault(c => c.IsVisible) as MenuItem;
            bool order      = first != null && first != openWith;
            // The count test runs before entries[Count - 2] is read. The entry before the setting
            // must be a separator.
            bool lastUnder  = entries[entries.Count - 1] == openWith && entries.Count > 2
                && entries[entries.Count - 2] is Separator;
            bool ticked     = openWith.ToggleType == MenuItemToggleType.CheckBox;
            // The separator is shown or hidden together with the setting, so no separator is left
            // dangling at the end off Windows.
            bool onWindows  = openWith.IsVisible == OperatingSystem.IsWindows()
                && entries[entries.Count - 2].IsVisible == OperatingSystem.IsWindows();
            // Off Windows the tick is not compared with the registry.
            bool agrees     = !OperatingSystem.IsWindows()
                || openWith.IsChecked == Platform.WindowsRegistration.IsRegistered();
            // A header that is not a string counts as empty. Exactly one entry may name Open with.
            int stubs       = entries.OfType<MenuItem>().Count(m => ((m.Header as string) ?? "").Contains("Open with", StringComparison.Ordinal));
            return (privacy.IsVisible && guideFirst && order && lastUnder && ticked && onWindows && agrees && stubs == 1,
                $"Privacy shown {privacy.IsVisible}; User Guide second {guideFirst}; help first {order}; " +
                $"the setting last under a rule {lastUnder}; " +
                $"a ticked entry {ticked}; Windows only {onWindows}; the tick is the registry {agrees}; " +
                $"entries naming Open with {stubs}");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", home0);
            FileFormats.DocConverter = convert;
            Ui.Unit = defaultUnit;
        }
    }

    /// <summary>Read aloud begins in whatever language the document is written in: a
    /// voice of that language is chosen by itself and not saved, a voice picked by hand
    /// is saved and used again, the system's own voice is kept when it fits, and where
    /// no voice of the language is there, none is chosen.</summary>
    private static (bool ok, string saw) ReadAloudStartsInTheDocumentsLanguage()
    {
        string folder = Path.Combine(Path.GetTempPath(), "torsalio-selftest", "readvoice");
        Directory.CreateDirectory(folder);
        string? home = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        var convert = FileFormats.DocConverter;
        var defaultUnit = Ui.Unit;
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", folder);
        var failures = new List<string>();
        try
        {
            // Four espeak-ng voices, each with its language.
            var given = new (string? label, string tags)[]
            {
                ("Afrikaans — espeak-ng", "af"),
                ("English (Great Britain) — espeak-ng", "en-GB"),
                ("English (America) — espeak-ng", "en-US"),
                ("German — espeak-ng", "de"),
            };
            var saved = new Preferences();
            var window = new MainWindow(saved);
            window.View.Editor.InsertText("A sentence to read aloud.", typing: false);
            // The caret goes back to the start before every run, so each run reads the same
            // sentence.
            window.View.Editor.SetCaret(new DocPosition(0, 0));
            var listed = new VoiceChoice.ListedVoices(null, given);
            window._speaker = listed;

            // An English document, and no saved choice: the English (America) voice,
            // which is the document's own.
            window.View.Editor.Document.Info.Language = "en-US";
            window.StartReadAloud();
            if (window._readVoices == null)
            {
                return (false, "the Read Aloud bar did not come up");
            }
            // Spoken must be 1: starting Read Aloud speaks once. The automatic choice must leave
            // ReadAloudVoice empty.
            if (listed.Voice != "English (America) — espeak-ng"
                    || window._readVoices.SelectedItem as string != "English (America) — espeak-ng"
                    || !string.IsNullOrEmpty(saved.ReadAloudVoice) || listed.Spoken != 1)
            {
                failures.Add($"English document: voice '{listed.Voice}', box '{window._readVoices.SelectedItem}', " +
                    $"saved '{saved.ReadAloudVoice}', spoken {listed.Spoken}");
            }
            window.StopReadAloud("");

            // A German document reads German the very same way.
            window.View.Editor.Document.Info.Language = "de-DE";
            window.View.Editor.SetCaret(new DocPosition(0, 0));
            window.StartReadAloud();
            if (listed.Voice != "German — espeak-ng"
                    || window._readVoices.SelectedItem as string != "German — espeak-ng"
                    || !string.IsNullOrEmpty(saved.ReadAloudVoice))
            {
                failures.Add($"German document: voice '{listed.Voice}', box '{window._readVoices.SelectedItem}', " +
                    $"saved '{saved.ReadAloudVoice}'");
            }

            // A choice made by hand is saved and used again the next time Read Aloud
            // comes up.
            window._readVoices.SelectedItem = "English (Great Britain) — espeak-ng";
            if (listed.Voice != "English (Great Britain) — espeak-ng"
                    || saved.ReadAloudVoice != "English (Great Britain) — espeak-ng")
            {
                failures.Add($"a voice picked by hand: voice '{listed.Voice}', saved '{saved.ReadAloudVoice}'");
            }
            window.StopReadAloud("");
            // A fresh list starts with no voice set. If the English (Great Britain) voice comes
            // up, it can only have come from the saved preferences.
            var again = new VoiceChoice.ListedVoices(null, given);
            window._speaker = again;
            window.View.Editor.SetCaret(new DocPosition(0, 0));
            window.StartReadAloud();
            if (again.Voice != "English (Great Britain) — espeak-ng"
                    || window._readVoices.SelectedItem as string != "English (Great Britain) — espeak-ng")
            {
                failures.Add($"the saved voice the next time: voice '{again.Voice}', " +
                    $"box '{window._readVoices.SelectedItem}'");
            }
            window.StopReadAloud("");

            // With no saved choice and the system's own voice current, that voice is
            // kept when it speaks the document's language, and nothing is saved.
            saved.ReadAloudVoice = null;
            // David is the current system voice. The document is en-GB, and Hazel (en-GB) is
            // listed, but David must still be kept. So fitting means the same language, not the
            // same region.
            var systems = new VoiceChoice.ListedVoices("David (en-US)",
                new (string? label, string tags)[]
                {
                    ("Anna (de-DE)", "de-DE"), ("Hazel (en-GB)", "en-GB"), ("David (en-US)", "en-US"),
                });
            window._speaker = systems;
            window.View.Editor.Document.Info.Language = "en-GB";
            window.View.Editor.SetCaret(new DocPosition(0, 0));
            window.StartReadAloud();
            if (systems.Voice != "David (en-US)"
                    || window._readVoices.SelectedItem as string != "David (en-US)"
                    || !string.IsNullOrEmpty(saved.ReadAloudVoice))
            {
                failures.Add($"the system's own voice: voice '{systems.Voice}', " +
                    $"box '{window._readVoices.SelectedItem}', saved '{saved.ReadAloudVoice}'");
            }
            window.StopReadAloud("");

            // No voice of the language: none is chosen.
            var noMatchingVoice = new VoiceChoice.ListedVoices(null,
                new (string? label, string tags)[] { ("Afrikaans — espeak-ng", "af") });
            window._speaker = noMatchingVoice;
            window.View.Editor.Document.Info.Language = "ja-JP";
            window.View.Editor.SetCaret(new DocPosition(0, 0));
            window.StartReadAloud();
            // Where the system's language is Afrikaans, the fallback to the system's language fits
            // the one Afrikaans voice. A chosen voice there is expected.
            if (CultureInfo.CurrentUICulture.Name.StartsWith("af", StringComparison.OrdinalIgnoreCase))
            {
                // On an Afrikaans machine the system's language fits the Afrikaans
                // voice, so there is nothing to assert here.
            }
            else if (noMatchingVoice.Voice != null || window._readVoices.SelectedItem != null
                    || !string.IsNullOrEmpty(saved.ReadAloudVoice))
            {
                failures.Add($"no voice of the language: voice '{noMatchingVoice.Voice}', " +
                    $"box '{window._readVoices.SelectedItem}', saved '{saved.ReadAloudVoice}'");
            }
            window.StopReadAloud("");
            // No speaker is left on the window once the voice checks are done.
            window._speaker = null;

            // And the pieces again: voices ranked by the document's language and then
            // the system's, and the language tag read from a voice's label.
            var many = new VoiceChoice.ListedVoices(null, new (string? label, string tags)[]
            {
                ("Caribbean", "en-029"), ("Britain", "en_GB"), ("America", "en-US"),
                ("Deutsch", "de"), ("Schweiz", "de-CH"),
            });
            string en = VoiceChoice.Best(many, "en-GB", "en-US")
                ?? "";
            string en2 = VoiceChoice.Best(many, "en", "en-US")
                ?? "";
            string de = VoiceChoice.Best(many, "de-DE", "en-US")
                ?? "";
            string order = VoiceChoice.Best(many, "en", "fr-FR")
                ?? "";
            string none = VoiceChoice.Best(many, "fr-FR", "fr-FR") ?? "none";
            // A tag written with an underscore ranks the same as a hyphen: en-GB picks "Britain"
            // (en_GB). A bare "en" falls back to the system's en-US, which gives "America".
            // "de-DE" takes plain "de" over "de-CH". With "en" and a French system, the first
            // English voice in the list, "Caribbean", wins. Nothing matching French gives null.
            if (en != "Britain" || en2 != "America" || de != "Deutsch" || order != "Caribbean" || none != "none")
            {
                failures.Add($"ranks: {en}, {en2}, {de}, {order}, {none}");
            }
            string tagged  = VoiceChoice.TagInLabel("Microsoft Zira (en-US)") ?? "";
            string bracket = VoiceChoice.TagInLabel("English (America) — espeak-ng") ?? "none";
            string underlined = VoiceChoice.TagInLabel("Anna (Premium) (de_DE)") ?? "";
            // Only a final parenthesised tag counts. "(America)" is a word, not a tag, so it gives
            // null. Of "(Premium) (de_DE)" only "de_DE" is taken, underscore kept.
            if (tagged != "en-US" || bracket != "none" || underlined != "de_DE")
            {
                failures.Add($"tags: {tagged}, {bracket}, {underlined}");
            }

            // And a Mac's own listing parses by its name column, not by its width.
            var macs = MacSaySpeaker.ParseVoicesAndLanguages(
                "Albert              en_US    # Hello! My name is Albert.\n" +
                "Anna                de_DE    # Hallo! Ich heiße Anna.\n");
            if (macs.Count != 2 || macs[1].Voice != "Anna" || macs[1].Language != "de_DE")
            {
                failures.Add("a Mac's listing: " + string.Join("|", macs.Select(v => v.Voice + "=" + v.Language)));
            }

            return (failures.Count == 0,
                failures.Count == 0 ? "English by the English (America) voice, German by the German one, " +
                    "nothing saved; a voice picked by hand saved and used again; the system's own voice kept; " +
                    "none where none fits"
                    : string.Join("; ", failures));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", home);
            FileFormats.DocConverter = convert;
            Ui.Unit = defaultUnit;
        }
    }
}
