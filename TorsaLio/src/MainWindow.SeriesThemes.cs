/*
 * Handles the Format ▸ Series Theme commands and Read Aloud for the main window. Saving asks for a
 * name, turns it into a file in SeriesTheme.Folder and writes it with SeriesTheme.Save. Applying a
 * theme and starting a new document from one both get a path from PickThemeAsync and read it with
 * SeriesTheme.Load. Applying copies the theme into the open book; a new document gets the theme
 * through SeriesTheme.ApplyTo. Read Aloud keeps its state in _reading, _speaker, _readItems and
 * _readIndex. StartReadAloud builds the reading plan and sets _readIndex to -1, so that its first
 * SpeakNext call reads item 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Speech;
using static TorsaLio.UI.MenuBuilder;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    /// <summary>Format ▸ Series Theme: save this book's look as a theme, apply one, or open the themes folder.</summary>
    private MenuItem SeriesThemeMenu()
    {
        return Sub(L.T("Series T_heme"), new Control[]
        {
            Item(L.T("_Save This Book's Look as a Theme…"), () => Go(SaveThemeAsync, L.T("Series Theme")), null),
            Item(L.T("_Apply a Theme…"), () => Go(ApplyThemeAsync, L.T("Series Theme")), null),
            new Separator(),
            Item(L.T("_Open the Themes Folder"), () => Go(OpenThemesFolderAsync, L.T("Series Theme")), null)
        });
    }

    /// <summary>
    /// Saves the styles and the page setup of this book as a named theme in the themes folder,
    /// asking before an existing theme of that name is replaced.
    /// </summary>
    private async Task SaveThemeAsync()
    {
        var doc = View.Editor.Document;
        string suggested;
        // The suggested name is the book's title when it is not blank; otherwise the file name
        // without its extension; otherwise "My Series". For example, an untitled book saved as
        // Winter.docx suggests "Winter".
        if (string.IsNullOrWhiteSpace(doc.Info.Title))
        {
            var filePath = doc.FilePath;
            suggested = filePath != null ? Path.GetFileNameWithoutExtension(filePath) : L.T("My Series");
        }
        else suggested = doc.Info.Title;
        var name = await InputDialog.Show(this, L.T("Save as a Theme"), L.T("Theme name:"), suggested, 300);
        // A null name ends the command without writing anything.
        if (name == null) return;
        var file = SeriesTheme.FileNameFor(name);
        // An empty file name from FileNameFor means the typed name gave nothing usable, so the
        // user is told to give one and nothing is saved.
        if (file.Length == 0)
        {
            await MessageDialog.Show(this, L.T("Save as a Theme"), L.T("Give the theme a name."), MessageDialog.Buttons.Ok);
            return;
        }
        var path = Path.Combine(SeriesTheme.Folder, file);
        // Only choice 0, Replace, goes on to overwrite; any other result from the dialog leaves
        // the existing theme untouched.
        if (File.Exists(path))
        {
            var choice = await ChoiceDialog.Show(this, L.T("Save as a Theme"),
                L.T("A theme named {0} is already there. Replace it?", Path.GetFileNameWithoutExtension(file)),
                new[] { L.T("Replace"), L.T("Cancel") });
            if (choice != 0) return;
        }
        // A failed save shows the exception's message and returns before the status message, so
        // "Theme saved" appears only after Save has finished.
        try
        {
            SeriesTheme.Save(doc, path);
        }
        catch (Exception e)
        {
            await MessageDialog.Show(this, L.T("Save as a Theme"), L.T("The theme could not be saved ({0}).", e.Message), MessageDialog.Buttons.Ok);
            return;
        }
        SetMessage(L.T("Theme saved: {0}. It holds the styles, the page size and margins, the scene-break mark and the drop-cap setting of this book.", Path.GetFileNameWithoutExtension(file)));
        View.Focus();
    }

    /// <summary>Copies a chosen theme's styles and page setup into this book.</summary>
    private async Task ApplyThemeAsync()
    {
        var path = await PickThemeAsync(L.T("Apply a Theme"), L.T("Apply"));
        if (path == null) return;
        TorsaLio.Model.Document theme;
        try
        {
            theme = SeriesTheme.Load(path);
        }
        catch (Exception e)
        {
            await MessageDialog.Show(this, L.T("Apply a Theme"), L.T("The theme could not be read ({0}).", e.Message), MessageDialog.Buttons.Ok);
            return;
        }
        // The book is relaid out before the repaint so that the theme's page size and margins are
        // used; UpdateTitle follows because the book has just been changed.
        View.Editor.ApplyTheme(theme);
        View.Relayout();
        View.InvalidateVisual();
        UpdateTitle();
        SetMessage(L.T("Theme applied: {0}. Its styles, page size and margins are copied into this book; Undo puts the book back as it was.", Path.GetFileNameWithoutExtension(path)));
        View.Focus();
    }

    /// <summary>Starts a new document in the look of a chosen theme, with the theme's author.</summary>
    private async Task NewFromThemeAsync()
    {
        var path = await PickThemeAsync(L.T("New from Theme"), L.T("New Document"));
        if (path == null) return;
        TorsaLio.Model.Document theme;
        try
        {
            theme = SeriesTheme.Load(path);
        }
        catch (Exception e)
        {
            await MessageDialog.Show(this, L.T("New from Theme"), L.T("The theme could not be read ({0}).", e.Message), MessageDialog.Buttons.Ok);
            return;
        }
        // The theme is read before MayReplaceAsync, so an unreadable file fails before the user is
        // asked about the open document. A null consent cancels, and the consent is handed on to
        // LoadDocument.
        var consent = await MayReplaceAsync();
        if (consent == null) return;
        var doc = TorsaLio.Model.Document.CreateNew();
        SeriesTheme.ApplyTo(doc, theme);
        // After ApplyTo, the theme's author is also copied, so the new document carries that
        // author.
        doc.Info.Author = theme.Info.Author;
        LoadDocument(doc, consent);
        SetMessage(L.T("A new document in the theme {0}.", Path.GetFileNameWithoutExtension(path)));
    }

    /// <summary>Opens the themes folder in the system's file manager; where that fails, names the folder.</summary>
    private async Task OpenThemesFolderAsync()
    {
        var dir = SeriesTheme.Folder;
        bool opened;
        try
        {
            // A value from LinuxAsync is taken as the outcome; null falls back to Avalonia's
            // launcher. If no launcher exists or any step throws, opened is false and the folder's
            // path is shown so the user can find it by hand.
            var handled = await SystemOpen.LinuxAsync(dir);
            if (handled.HasValue) opened = handled.Value;
            else
            {
                var launcher = TopLevel.GetTopLevel(this)?.Launcher;
                opened = launcher != null && await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(dir));
            }
        }
        catch
        {
            opened = false;
        }
        if (!opened)
            await MessageDialog.Show(this, L.T("Series Theme"), L.T("The themes are kept in this folder: {0}", dir), MessageDialog.Buttons.Ok);
    }

    /// <summary>
    /// Shows a modal list of the saved themes and returns the path of the chosen one, a file picked
    /// through Another File…, or null when the dialog is closed without a choice. result is set
    /// only just before dialog.Close.
    /// </summary>
    private async Task<string> PickThemeAsync(string title, string go)
    {
        var themes = TorsaLio.Editing.SeriesTheme.List();
        string? result = null;
        var column = Ui.Column(8);
        var list = new ListBox { Height = 180, Width = 420 };
        AutomationProperties.SetName(list, TorsaLio.L10n.L.T("Themes"));
        list.ItemsSource = themes.Select(t => t.Name).ToList();
        // The first theme is preselected so Apply works at once. With no themes, the list is left
        // out and Apply is disabled, leaving only Another File… and Cancel.
        if (themes.Count > 0) list.SelectedIndex = 0;
        column.Children.Add(new TextBlock { Text = themes.Count > 0 ? TorsaLio.L10n.L.T("The themes you have saved:") : TorsaLio.L10n.L.T("No theme is saved yet. Format ▸ Series Theme ▸ Save This Book's Look as a Theme… makes one; or choose a theme file kept somewhere else."), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        if (themes.Count > 0) column.Children.Add(list);
        // The button and double-tap handlers capture dialog before Ui.Dialog assigns it; they can
        // only run once the dialog is showing, by which time it is set.
        Window dialog = null!;
        // The bounds check stops an index of -1, meaning nothing is selected, from being used.
        var apply = Ui.Button(go, () => { if (list.SelectedIndex >= 0 && list.SelectedIndex < themes.Count) { result = themes[list.SelectedIndex].Path; dialog.Close(); } }, true);
        apply.IsEnabled = themes.Count > 0;
        list.DoubleTapped += (_, _) => { if (list.SelectedIndex >= 0 && list.SelectedIndex < themes.Count) { result = themes[list.SelectedIndex].Path; dialog.Close(); } };
        var anOther = Ui.Button(TorsaLio.L10n.L.T("Another File…"), async () =>
        {
            try
            {
                // A picker error is swallowed and leaves the dialog open. A chosen file without a
                // local path is ignored in the same way.
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = title,
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType(TorsaLio.L10n.L.T("Word template or document (*.dotx, *.docx)")) { Patterns = new[] { "*.dotx", "*.docx", "*.dotm", "*.docm" } } }
                });
                if (files.Count > 0)
                {
                    var path = files[0].TryGetLocalPath();
                    if (path != null) { result = path; dialog.Close(); }
                }
            }
            catch { }
        }, false);
        column.Children.Add(Ui.Buttons(apply, anOther, Ui.Button(TorsaLio.L10n.L.T("Cancel"), () => dialog.Close(), false)));
        dialog = Ui.Dialog(title, 480, column, double.PositiveInfinity);
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Reads aloud from the insertion point to the end of the document. Asked again while
    /// reading, it stops.
    /// </summary>
    private void ToggleReadAloud()
    {
        // A second call while _reading is true stops reading instead of starting again.
        if (_reading) { StopReadAloud(L.T("Read Aloud stopped.")); return; }
        StartReadAloud();
    }

    private void StartReadAloud()
    {
        // On any system other than Windows, Linux or macOS, reading is possible only through
        // App.PlatformSpeech; without it the user is told and nothing starts.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()
            && App.PlatformSpeech == null)
        {
            MessageDialog.Show(this, L.T("Read Aloud"),
                L.T("Read Aloud uses the operating system's own voices, and this build reaches them on Windows and on Linux (through Speech Dispatcher). On {0} it is not available yet.",
                    OperatingSystem.IsIOS() ? "iPhone and iPad" : OperatingSystem.IsAndroid() ? "Android"
                    : OperatingSystem.IsMacOS() ? "macOS" : L.T("this system")),
                MessageDialog.Buttons.Ok);
            return;
        }
        // The speaker is created once and reused. If creation fails, _speaker goes back to null so
        // that the next attempt tries again.
        if (_speaker == null)
        {
            try
            {
                _speaker = Speakers.Create(false);
                Attach(_speaker);
            }
            catch (Exception e)
            {
                _speaker = null;
                MessageDialog.Show(this, L.T("Read Aloud"), L.T("The system's speech voices could not be started: ") + e.Message,
                    MessageDialog.Buttons.Ok);
                return;
            }
        }
        // The saved rate is kept in the range -10 to 10; for example, a stored 15 is used as 10.
        _speaker.Rate = Math.Clamp(_prefs.ReadAloudRate, -10, 10);
        var editor = View.Editor;
        // A saved voice takes priority. Otherwise VoiceChoice.ForStart picks one from the
        // document's language and the UI culture, and a null result leaves the speaker's current
        // voice.
        if (!string.IsNullOrEmpty(_prefs.ReadAloudVoice))
            _speaker.Voice = _prefs.ReadAloudVoice;
        else
        {
            var chosen = VoiceChoice.ForStart(_speaker, editor.Document.Info.Language,
                System.Globalization.CultureInfo.CurrentUICulture.Name);
            if (chosen != null) _speaker.Voice = chosen;
        }
        // While editor.Band is set, reading starts at the top of the document at position 0,0
        // outside any cell; otherwise it starts at the selection's start in the current cell.
        _readItems = editor.Band != null
            ? ReadingPlan.From(editor.Document, (TableCell?)null, new DocPosition(0, 0))
            : ReadingPlan.From(editor.Document, editor.Cell, editor.Selection.Start);
        if (_readItems.Count == 0)
        {
            SetMessage(L.T("Nothing to read from here to the end of the document."));
            return;
        }
        ShowReadBar();
        // With _readIndex at -1, the increment in SpeakNext makes the first item read item 0.
        _reading = true;
        _readIndex = -1;
        SpeakNext();
    }

    /// <summary>
    /// Speaks the next paragraph; past the last one, reading stops.
    /// </summary>
    private void SpeakNext()
    {
        // A call that arrives after reading has stopped, or before a speaker or plan exists, does
        // nothing.
        if (!_reading || _speaker == null || _readItems == null) return;
        _readIndex++;
        // A negative index is raised to 0, so reading never starts before the first item.
        if (_readIndex < 0) _readIndex = 0;
        if (_readIndex >= _readItems.Count)
        {
            StopReadAloud(L.T("Read to the end of the document."));
            return;
        }
        _readGeneration = _speaker.Speak(_readItems[_readIndex].Text);
        // Unless the voice follows the words, the paragraph being read is brought up.
        if (!_voiceFollowsWords) ShowParagraphBeingRead();
        UpdatePlayGlyph();
    }
}
