/*
 * Keeps the personal word list in memory while the dialog is open. Current loads it from the spell
 * checker when that checker keeps personal words, and from the default dictionary file otherwise.
 * Add, Remove and the two imports change the one list, and Refresh redraws it and shows the count.
 * Only OK writes anything: Done saves through Save to the same store and clears the view's
 * spelling cache. Cancel closes and drops the edits.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TorsaLio.L10n;
using TorsaLio.Spelling;
using Strings = TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>
/// Tools, Word List: the words this computer keeps and never marks as misspelled, in any
/// document. The words come from Windows and Word, from a file the writer picks, or from a
/// word at a time here.
/// </summary>
public sealed class WordListDialog : Window
{
    public WordListDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = Strings.T("Word List");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var checker = view.SpellChecker;
        // The single list that every local function below changes; it is handed to Save only when
        // OK is pressed.
        var words = Current(checker);

        var list = new ListBox { Height = 220, Width = 300, ItemsSource = words.ToList() };
        var box = new TextBox { Width = 300 };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Opacity = 0.8 };

        void Refresh(string? say = null)
        {
            // A new copy is bound each time, so the list box shows the changes made to words.
            list.ItemsSource = words.ToList();
            status.Text = (say is null ? "" : say + " ") +
                          Strings.T("Words in the list: {0}.", words.Count);
        }

        void Add()
        {
            var added = PersonalDictionary.Merge(words, new[] { box.Text ?? "" });
            var word = (box.Text ?? "").Trim();
            box.Text = "";
            // The message comes from Merge's result and the trimmed text. Empty text gives no
            // message, and 1 reports the word as added. Otherwise, a word with a space is asked to
            // be split, and anything else is taken to be in the list already.
            Refresh(word.Length == 0 ? null
                : added == 1 ? Strings.T("Added “{0}”.", word)
                : word.Any(char.IsWhiteSpace) ? Strings.T("One word at a time, without a space.")
                : Strings.T("“{0}” is in the list already.", word));
            if (added == 1) list.SelectedItem = word;
        }

        void Remove()
        {
            if (list.SelectedItem is not string word)
            {
                Refresh(Strings.T("Select a word to remove it."));
                return;
            }
            // The index is read before removing so the selection stays in place. With three words
            // and the last one (index 2) removed, Math.Min(2, 1) selects index 1.
            var at = list.SelectedIndex;
            // Case is ignored here, so every entry differing only in case goes at once.
            words.RemoveAll(x => string.Equals(x, word, StringComparison.OrdinalIgnoreCase));
            Refresh(Strings.T("Removed “{0}”. It will be marked again.", word));
            if (words.Count > 0) list.SelectedIndex = Math.Min(at, words.Count - 1);
        }

        void ImportFromWindows()
        {
            Refresh(ImportWindows(words, null));
        }

        // This is async void because a button calls it and nothing awaits it, so any failure from
        // the picker or the read must be caught here and shown in the status line.
        async void ImportFile()
        {
            try
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Strings.T("Word list"),
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType(Strings.T("Word lists")) { Patterns = new[] { "*.dic", "*.txt" } },
                        new FilePickerFileType(Strings.T("All files")) { Patterns = new[] { "*" } },
                    },
                });
                var path = files.FirstOrDefault()?.TryGetLocalPath();
                // A cancelled picker or a file with no local path gives null, and the list is left
                // as it was.
                if (path is null) return;
                var found = PersonalDictionary.WordsOfFile(path);
                var added = PersonalDictionary.Merge(words, found);
                Refresh(Strings.T("Words read from the file: {0}; new to the list: {1}.", found.Count, added));
            }
            catch (Exception ex)
            {
                Refresh(Strings.T("The file could not be read: {0}", ex.Message));
            }
        }

        void Done()
        {
            // Saving comes before the cache is cleared, so words checked again use the saved list.
            Save(checker, words);
            view.ClearSpellingCache();
            Close();
        }

        // The list is already filled by the constructor; this adds the first count line.
        Opened += (_, _) => Refresh();

        var column = Ui.Column(8);
        column.Children.Add(new TextBlock
        {
            Text = Strings.T("The words you have added. TorsaLio never marks them as misspelled, in any document."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        });
        column.Children.Add(Ui.Labeled(Strings.T("Words:"), list));
        var entry = Ui.Row(8);
        entry.Children.Add(box);
        entry.Children.Add(Ui.Button(Strings.T("Add"), Add));
        AutomationProperties.SetName(box, Strings.T("New word"));
        column.Children.Add(Ui.Labeled(Strings.T("New word:"), entry));
        var actions = Ui.Row(8);
        actions.Children.Add(Ui.Button(Strings.T("Remove"), Remove));
        if (OperatingSystem.IsWindows())
            actions.Children.Add(Ui.Button(Strings.T("Import the Words from Windows and Word"), ImportFromWindows));
        actions.Children.Add(Ui.Button(Strings.T("Import a File…"), ImportFile));
        column.Children.Add(actions);
        column.Children.Add(status);
        column.Children.Add(Ui.Buttons(
            Ui.Button(Strings.T("OK"), Done, isDefault: true),
            Ui.Button(Strings.T("Cancel"), Close)));

        Content = Ui.Scrolling(column);
    }

    /// <summary>The words to start the list with.</summary>
    internal static List<string> Current(TorsaLio.Spelling.ISpellChecker checker) =>
        checker is IPersonalWords personal
            ? personal.PersonalWords.ToList()
            : PersonalDictionary.Read(PersonalDictionary.DefaultPath());

    /// <summary>Save the list back to whatever keeps it.</summary>
    internal static void Save(TorsaLio.Spelling.ISpellChecker checker, IEnumerable<string> words)
    {
        // The same test as in Current, so the list goes back to the store it was read from.
        if (checker is IPersonalWords personal)
            personal.ReplacePersonalWords(words);
        else
            PersonalDictionary.Write(PersonalDictionary.DefaultPath(), words);
    }

    /// Add the words Windows and Word have gathered, from this computer. The roaming app
    /// data folder is a parameter so the read can be tested on another one.
    internal static string ImportWindows(List<string> words, string? roamingAppData)
    {
        // The dialog passes null for the folder; tests pass another one.
        var files = PersonalDictionary.WindowsWordFiles(roamingAppData);
        var read = 0;
        var added = 0;
        foreach (var file in files)
        {
            var found = PersonalDictionary.WordsOfFile(file);
            read += found.Count;
            added += PersonalDictionary.Merge(words, found);
        }
        // The totals span all files: two files of 10 and 5 words with 3 new ones report 15 read
        // and 3 new.
        return files.Count == 0
            ? Strings.T("Windows and Word keep no added words on this computer.")
            : Strings.T("Words read from Windows and Word: {0}; new to the list: {1}.", read, added);
    }
}
