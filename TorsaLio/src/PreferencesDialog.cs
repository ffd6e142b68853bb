/*
 * Builds the Preferences dialog in code as one scrolling column of Avalonia controls, grouped into
 * appearance, writing, author name, measurements and paper, saving, start-up and storage sections.
 * Each control starts from the value in the shared Preferences object. Its handler writes the new
 * value back and calls Save straight away, and some also push it into the running program through
 * a callback or a static setting. Nothing waits for the dialog to close: Close only dismisses it,
 * and the task returned by Show finishes when the window shuts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorsaLio.L10n;
using TorsaLio.Model;
using static TorsaLio.L10n.L;

namespace TorsaLio.UI
{
    /// <summary>The program's settings: appearance, measurements, the little behaviours.</summary>
    public static class PreferencesDialog
    {
        /// <summary>
        /// The owner window makes the dialog modal. setTheme, setSpellCheck, setSmartTyping and
        /// setAuthor are called directly, so callers must supply them. setToolbarLabels,
        /// setAutosave and setUnit are invoked with ?. and may be null.
        /// </summary>
        public static async Task Show(Window owner, Preferences prefs,
            Action<string> setTheme, Action<bool> setSpellCheck, Action<bool> setSmartTyping,
            Action<string> setAuthor, Action<LengthUnit> setUnit,
            Action<bool> setToolbarLabels = null, Action<int> setAutosave = null)
        {
            var panel = Ui.Column(10);

            // — Appearance —
            panel.Children.Add(new TextBlock { Text = T("Appearance"), FontWeight = Avalonia.Media.FontWeight.SemiBold });
            var themes = Ui.Column(4);
            foreach (var th in Themes.All)
            {
                string name = th;
                // Every radio button shares one group name, so checking one unchecks the rest. Any
                // theme name other than "Classic" or "Lexington Road" gets the "Dark" label.
                var rb = new RadioButton { GroupName = "torsalio-theme",
                    Content = name == "Classic" ? T("Classic (neutral)")
                              : name == "Lexington Road" ? T("Lexington Road (navy and gold)")
                              : T("Dark"),
                    IsChecked = prefs.EffectiveTheme == name };
                rb.IsCheckedChanged += (_, _) =>
                {
                    // The event fires for the button being unchecked as well as the one being
                    // checked, so the test keeps setTheme to a single call with the new name.
                    if (rb.IsChecked == true) setTheme(name);
                };
                themes.Children.Add(rb);
            }
            panel.Children.Add(themes);

            // Language of the interface. Not a document's language, which is where spelling
            // and hyphenation come from: this is the menus, the dialogs and these messages.
            panel.Children.Add(new TextBlock { Text = T("Language"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            var langs = L.Available();
            // Entry 0 means follow the system language and is stored as an empty tag, so each
            // language sits one place after its position in langs.
            var choices = new List<string> { T("The system's language") };
            choices.AddRange(langs.Select(l => l.Name));
            var langBox = new ComboBox { ItemsSource = choices, Width = 260 };
            // An empty preference, or a tag not found among the available languages, gives -1, and
            // the +1 below turns that into entry 0. For example, a stored tag matching langs[2]
            // selects entry 3.
            int index = string.IsNullOrEmpty(prefs.Language) ? -1
                : langs.ToList().FindIndex(l => l.Tag.Equals(prefs.Language, StringComparison.OrdinalIgnoreCase));
            langBox.SelectedIndex = index + 1;
            langBox.SelectionChanged += (_, _) =>
            {
                int pick = langBox.SelectedIndex;
                // A pick of 0, or -1 when nothing is selected, maps back to the empty tag, which
                // is the inverse of the +1 offset above.
                var tag = pick <= 0 ? "" : langs[pick - 1].Tag;
                // Returning early skips the save and the language switch when the selection lands
                // on the value already stored. The initial SelectedIndex assignment happens before
                // this handler is attached.
                if (tag == prefs.Language) return;
                prefs.Language = tag;
                prefs.Save();
                L.SetLanguage(tag);
            };
            panel.Children.Add(Ui.Labeled(T("Interface:"), langBox));
            panel.Children.Add(new TextBlock
            {
                Text = T("Menus, dialogs and messages. A document keeps its own language (File ▸ Properties), which the spelling and hyphenation follow."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8
            });

            // The keys for the thing done by you rather than for you: formatting, saving, finding.
            // What chooses the set is the language Word gives its menus, since the menus are
            // where these keys are written.
            var sets = Shortcuts.Sets;
            var keyBox = new ComboBox { ItemsSource = sets.Select(s => T(s.Name)).ToList(), Width = 260 };
            // A stored set id that matches no set, or a missing one read as "", gives -1 from
            // FindIndex, and Math.Max turns that into the first set.
            keyBox.SelectedIndex = Math.Max(0, sets.ToList().FindIndex(
                s => s.Id.Equals(prefs.KeyboardSet ?? "", StringComparison.OrdinalIgnoreCase)));
            keyBox.SelectionChanged += (_, _) =>
            {
                // Math.Max guards against SelectedIndex being -1 when nothing is selected, falling
                // back to the first set rather than indexing out of range.
                string id = sets[Math.Max(0, keyBox.SelectedIndex)].Id;
                if (id == (prefs.KeyboardSet ?? "")) return;
                prefs.KeyboardSet = id;
                prefs.Save();
                Shortcuts.Use(id);
            };
            panel.Children.Add(Ui.Labeled(T("Keyboard shortcuts:"), keyBox));
            panel.Children.Add(new TextBlock
            {
                Text = T("Word gives some keys by the language of its menus: French Word makes text bold with {0}, German Word with {1}. Choose the keys your fingers know; the menus show every one.",
                         Shortcuts.Display("Ctrl+G"), Shortcuts.Display("Ctrl+Shift+F")),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8
            });
            var labels = Ui.Check(T("Names under the toolbar buttons (Bold, Italic, Accept …)"),
                                  prefs.ToolbarLabels);
            labels.IsCheckedChanged += (_, _) =>
            {
                prefs.ToolbarLabels = labels.IsChecked == true;
                prefs.Save();
                // The preference is saved before the optional callback runs, so whatever the
                // callback reads from prefs is already current.
                setToolbarLabels?.Invoke(prefs.ToolbarLabels);
            };
            panel.Children.Add(labels);

            // — While writing —
            panel.Children.Add(new TextBlock { Text = T("While you write"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            var spell = Ui.Check(T("Check spelling as you type"), prefs.SpellCheck);
            // Unlike the neighbouring boxes, this handler writes nothing to prefs itself and only
            // hands the new state to setSpellCheck.
            spell.IsCheckedChanged += (_, _) => setSpellCheck(spell.IsChecked == true);
            panel.Children.Add(spell);
            var paste = Ui.Check(T("Warn about hidden characters when pasting"), prefs.PastePreview);
            paste.IsCheckedChanged += (_, _) => { prefs.PastePreview = paste.IsChecked == true; prefs.Save(); };
            panel.Children.Add(paste);
            var smart = Ui.Check(T("Curly quotes, em dashes and ellipses as you type (“ ”  —  …)"), prefs.AutoCorrect);
            smart.IsCheckedChanged += (_, _) =>
            {
                prefs.AutoCorrect = smart.IsChecked == true;
                prefs.Save();
                setSmartTyping(prefs.AutoCorrect);
            };
            panel.Children.Add(smart);

            // — Who is making these changes? —
            // A tracked change and a comment carry this name into the file itself, next to
            // everyone else's.
            panel.Children.Add(new TextBlock { Text = T("Your name on a change"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            var nameBox = Ui.Box(prefs.AuthorName, 240);
            panel.Children.Add(Ui.Labeled(T("Name:"), nameBox));
            panel.Children.Add(new TextBlock
            {
                Text = T("This goes into the file, beside every change you track and every comment you write, and the person you send it to sees it. Left empty it is your Windows account name, “{0}”.",
                         Environment.UserName),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460, Opacity = 0.8
            });
            // The name is taken when the box loses focus, not on each keystroke. setAuthor
            // receives EffectiveAuthor rather than the raw text, so clearing the box still hands
            // on the effective name.
            nameBox.LostFocus += (_, _) =>
            {
                prefs.AuthorName = nameBox.Text ?? "";
                prefs.Save();
                setAuthor(prefs.EffectiveAuthor);
            };

            // — Measurements and paper —
            panel.Children.Add(new TextBlock { Text = T("Measurements and paper"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            // The current region supplies both fallback defaults, and its name appears in the
            // first entry of each box below.
            var region = System.Globalization.RegionInfo.CurrentRegion;
            var detectedLength = Length.DefaultFor(region);
            var detectedPaper = PaperSize.DefaultFor(region);
            var unitChoices = new[] { T("From your Windows region ({0}): {1}", RegionName(region), T(Length.Name(detectedLength))),
                                      T("Inches"), T("Centimetres"), T("Millimetres"), T("Points") };
            var unitBox = new ComboBox { Width = 360, ItemsSource = unitChoices };
            // Entries 1 to 4 follow the order of unitChoices. An empty or unrecognised
            // abbreviation selects entry 0, the region's default.
            unitBox.SelectedIndex = Length.FromAbbrev(prefs.Units) switch
            {
                LengthUnit.Inches => 1, LengthUnit.Centimetres => 2, LengthUnit.Millimetres => 3, LengthUnit.Points => 4, _ => 0
            };
            unitBox.SelectionChanged += (_, _) =>
            {
                // This is the inverse of the mapping above. Entry 0 stores "", so the unit keeps
                // following the region instead of freezing the unit detected today.
                prefs.Units = unitBox.SelectedIndex switch { 1 => "in", 2 => "cm", 3 => "mm", 4 => "pt", _ => "" };
                prefs.Save();
                // Ui.Unit is updated before the callback so that anything the callback redraws
                // already reads the new unit.
                Ui.Unit = prefs.EffectiveUnit;
                setUnit?.Invoke(Ui.Unit);
            };
            panel.Children.Add(Ui.Labeled(T(""), unitBox));
            var paperChoices = new[] { T("From your Windows region ({0}): {1}", RegionName(region), detectedPaper.DisplayName) }
                .Concat(PaperSize.All.Select(p => p.DisplayName)).ToList();
            var paperBox = new ComboBox { Width = 360, ItemsSource = paperChoices };
            var chosenPaper = PaperSize.Find(prefs.DefaultPaper);
            // An unknown or empty stored paper name gives null from Find and selects the region
            // entry. Otherwise the list position is offset by one, so PaperSize.All[0] appears as
            // entry 1.
            paperBox.SelectedIndex = chosenPaper == null ? 0
                : 1 + PaperSize.All.ToList().IndexOf(chosenPaper);
            paperBox.SelectionChanged += (_, _) =>
            {
                int pick = paperBox.SelectedIndex;
                // The inverse offset: entry 0, or -1 with nothing selected, stores "" so new
                // documents fall back to the region's paper.
                prefs.DefaultPaper = pick >= 1 ? PaperSize.All[pick - 1].Name : "";
                prefs.Save();
            };
            panel.Children.Add(Ui.Labeled(T("New documents on:"), paperBox));
            var localeLanguage = DocumentInfo.SystemLanguage();
            // The fixed tag list is paired with display names in the interface language and sorted
            // by those names. The comparer uses L.Culture and ignores case, so the order follows
            // the reader's alphabet.
            var langTags = new[] { "en-US", "en-GB", "de-DE", "de-AT", "de-CH", "fr-FR", "fr-BE", "fr-CA", "fr-CH",
                "es-ES", "es-MX", "it-IT", "nl-NL", "nl-BE", "pt-PT", "pt-BR", "pl-PL", "cs-CZ", "sk-SK", "da-DK",
                "sv-SE", "nb-NO", "fi-FI", "et-EE", "lv-LV", "lt-LT", "hu-HU", "ro-RO", "sl-SI", "hr-HR", "el-GR",
                "ga-IE", "ca-ES", "eu-ES", "gl-ES", "cy-GB", "af-ZA", "uk-UA", "ru-RU", "tr-TR" }
                .Select(tag => (Tag: tag, Name: L.LanguageName(tag)))
                .OrderBy(x => x.Name, StringComparer.Create(L.Culture, ignoreCase: true)).ToList();
            string chosenLang = prefs.NewDocumentLanguage;
            // A stored tag outside the fixed list is inserted at the top after sorting, so the box
            // can still show and keep it.
            if (!string.IsNullOrEmpty(chosenLang) &&
                !langTags.Any(x => x.Tag.Equals(chosenLang, StringComparison.OrdinalIgnoreCase)))
                langTags.Insert(0, (chosenLang, L.LanguageName(chosenLang)));
            var docLangBox = new ComboBox { Width = 360, ItemsSource = new[] { T("From Windows: {0}", L.LanguageName(localeLanguage)) }.Concat(langTags.Select(x => x.Name)).ToList() };
            // Because of the insertion above, any non-empty stored tag is present, and the result
            // is 1 plus its position. Entry 0 is the Windows language.
            docLangBox.SelectedIndex = string.IsNullOrWhiteSpace(prefs.NewDocumentLanguage) ? 0
                : 1 + Math.Max(0, langTags.FindIndex(x => x.Tag.Equals(prefs.NewDocumentLanguage, StringComparison.OrdinalIgnoreCase)));
            docLangBox.SelectionChanged += (_, _) =>
            {
                prefs.NewDocumentLanguage = docLangBox.SelectedIndex >= 1 ? langTags[docLangBox.SelectedIndex - 1].Tag : "";
                // The running DocumentInfo default is set from EffectiveNewDocumentLanguage, so
                // choosing entry 0 ("") applies the resolved Windows language rather than an empty
                // tag.
                prefs.Save(); DocumentInfo.NewDocumentLanguage = prefs.EffectiveNewDocumentLanguage;
            };
            panel.Children.Add(Ui.Labeled(T("New documents in:"), docLangBox));
            panel.Children.Add(new TextBlock { Text = T("The language a new document starts in, and a text file that names none: its quotation marks, hyphenation, spelling, decimal tabs and dates follow it. A document keeps its own (File ▸ Properties)."), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460, Opacity = 0.8 });
            panel.Children.Add(new TextBlock { Text = T("Dialogs, the ruler and the Paragraph indents use the unit; a length typed with its own unit (2.5 cm, 1 in, 12 pt) is read as written. The paper applies to File ▸ New."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460, Opacity = 0.8 });

            // — Saving —
            panel.Children.Add(new TextBlock { Text = T("Saving"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            // The box starts from RecoveryDelaySeconds and is checked only when it loses focus.
            var autoBox = Ui.Box(prefs.RecoveryDelaySeconds.ToString(), 60);
            panel.Children.Add(Ui.Labeled(T("Keep a recovery copy within (seconds after a change, 0 = never):"), autoBox));
            var autoNote = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 460, Opacity = 0.8 };
            autoBox.LostFocus += (_, _) =>
            {
                // Anything that is not a whole number in a sensible range is refused with a
                // word about it, and the box is put back to what it held, instead of silently
                // keeping whatever the last valid value was.
                if (int.TryParse((autoBox.Text ?? "").Trim(), out var seconds)
                    && (seconds == 0 || (seconds >= 5 && seconds <= 3600)))
                {
                    prefs.RecoverySeconds = seconds;
                    // Zero switches AutosaveMinutes off. Any accepted non-zero delay makes sure
                    // AutosaveMinutes is at least 1 while keeping a larger stored value.
                    prefs.AutosaveMinutes = seconds == 0 ? 0 : Math.Max(1, prefs.AutosaveMinutes);
                    prefs.Save();
                    setAutosave?.Invoke(seconds);
                    autoNote.Text = "";
                }
                else
                {
                    // The note quotes the rejected text and the value still in force, and the next
                    // line puts that value back in the box.
                    autoNote.Text = T("“{0}” was not taken: 0, or whole seconds from 5 to 3600. Still {1}.",
                        (autoBox.Text ?? "").Trim(), prefs.RecoveryDelaySeconds);
                    autoBox.Text = prefs.RecoveryDelaySeconds.ToString();
                }
            };
            panel.Children.Add(autoNote);
            var backup = Ui.Check(T("Keep the previous version as “Backup of <name>” beside the file on every save"), prefs.BackupOnSave);
            backup.IsCheckedChanged += (_, _) => { prefs.BackupOnSave = backup.IsChecked == true; prefs.Save(); };
            panel.Children.Add(backup);
            var picBox = new ComboBox { Width = 320 };
            picBox.Items.Add(T("Keep as stored"));
            picBox.Items.Add(T("Downsampled to 150 ppi (screens, ebooks)"));
            picBox.Items.Add(T("Downsampled to 300 ppi (print)"));
            // A stored value of 0 or less shows "Keep as stored" and exactly 300 shows print. Any
            // other positive value shows the 150 entry, for example 200 selects entry 1.
            picBox.SelectedIndex = prefs.ExportPicturesPpi <= 0 ? 0
                : prefs.ExportPicturesPpi == 300 ? 2 : 1;
            picBox.SelectionChanged += (_, _) =>
            {
                // Only 0, 150 or 300 are ever written here, and only when the selection changes.
                prefs.ExportPicturesPpi = picBox.SelectedIndex == 0 ? 0
                    : picBox.SelectedIndex == 2 ? 300 : 150;
                prefs.Save();
            };
            panel.Children.Add(Ui.Labeled(T("Pictures in ebooks and the Online PDF:"), picBox));

            // — Starting up —
            panel.Children.Add(new TextBlock { Text = T("Starting up"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            var splash = Ui.Check(T("Show the sky at start"), prefs.ShowSplash);
            splash.IsCheckedChanged += (_, _) => { prefs.ShowSplash = splash.IsChecked == true; prefs.Save(); };
            panel.Children.Add(splash);
            var start = Ui.Check(T("Ask what I am doing at start"), prefs.ShowStartWindow);
            start.IsCheckedChanged += (_, _) => { prefs.ShowStartWindow = start.IsChecked == true; prefs.Save(); };
            panel.Children.Add(start);
            panel.Children.Add(new TextBlock
            {
                Text = T("Your zoom, page view, window size and recent files are remembered on their own — ") +
                       T("whatever they were when you last closed the program is what you get back."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460, Opacity = 0.8,
                Margin = new Avalonia.Thickness(0, 8, 0, 0)
            });

            // — Where these are kept —
            panel.Children.Add(new TextBlock { Text = T("Where these are kept"), FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            panel.Children.Add(new TextBlock
            {
                Text = T("These settings and your licence belong to this user account and live in\n") + Preferences.Folder + "\n" +
                       T("Another person signing in to this computer has their own, and nothing you set here reaches them. ") +
                       T("The folder also holds the trial's day count, the recovery copies of unsaved work and your personal dictionary. Deleting it takes the installed licence with it (it can be installed again from your purchase e-mail) and any unsaved work waiting there: save your work and keep a copy of the licence file first."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460, Opacity = 0.8
            });

            // win is declared first because the Close button's lambda captures it. It is assigned
            // on the next lines before the dialog can be shown or clicked.
            Window win = null;
            panel.Children.Add(Ui.Buttons(Ui.Button(T("Close"), () => win.Close(), isDefault: true)));
            win = Ui.Dialog(T("Preferences"), 520, panel);
            // The await lasts until the window closes. Every setting has already been saved by its
            // own handler by then, so closing has nothing left to apply or undo.
            await win.ShowDialog(owner);
        }
    }
}
