/*
 * The menus, dialogs, keys and recovery bar are driven on a real window opened through
 * WindowTests' OpenAsync, which gives the window, its DocumentView and the opened file's path;
 * Choose, Click, DialogAsync, Until and Run come from the same class. Results are read back from
 * the document text, the view's switches and Preferences.Load(). Preferences persist between
 * tests, so switch tests note the starting value and assert its flip, and tests that change shared
 * state (the keyboard set, files in the recovery folder) put it back in finally.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Licensing;
using TorsaLio.UI;
using Xunit;
using static TorsaLio.Tests.WindowTests;

namespace TorsaLio.Tests;

/// <summary>The Edit, View and Help menus' jobs, the Preferences switches and the recovery bar, run from the window.</summary>
[Collection("headless")]
public sealed class EditViewMenuTests
{
    // A menu item that acts on its Click rather than through a command, clicked as the menu's
    // interaction handler clicks it: a check box item flips first, then Click is raised.
    static void ClickMenu(Window window, params string[] path)
    {
        // The walk starts at the main menu and descends by header prefix, so "Preferences" would
        // match "Preferences…"; First throws when no item matches.
        ItemsControl at = window.FindControl<Menu>("MainMenu")!;
        foreach (var name in path)
            at = at.Items.OfType<MenuItem>().First(m => HeaderText(m).StartsWith(name, StringComparison.Ordinal));
        var item = (MenuItem)at;
        // The check mark is flipped before Click is raised, so a handler that reads IsChecked sees
        // the new state.
        if (item.ToggleType == MenuItemToggleType.CheckBox) item.IsChecked = !item.IsChecked;
        item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>
    /// Paragraphs joined with "|": two paragraphs give "harbour lights|quiet night", and a single
    /// empty paragraph gives "".
    /// </summary>
    static string Text(DocumentView view) => string.Join("|", view.Editor.Document.Paragraphs.Select(p => p.Text));

    [Fact]
    public Task SelectAllThenCutEmptiesTheTextAndPasteBringsItBack() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights", "quiet night");

        Choose(window, "Edit", "Select All");
        Choose(window, "Edit", "Cut");
        await Until(() => Text(view) == "");
        Choose(window, "Edit", "Paste");
        // The paste brings back both paragraphs, the break between them included.
        await Until(() => Text(view) == "harbour lights|quiet night");
        window.Close();
    });

    [Fact]
    public Task CopyThenPasteTextOnlyPutsTheWordsAtTheCaret() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        // Eight characters select "harbour " with its space, so a paste at the end gives "harbour
        // lightsharbour ".
        view.Editor.SetSelection(new DocPosition(0, 0), new DocPosition(0, 8));

        Choose(window, "Edit", "Copy");
        // The short wait lets the copy finish before the caret moves away from the selection.
        await Task.Delay(50);
        view.Editor.SetCaret(view.Editor.DocumentEnd);
        Choose(window, "Edit", "Paste Text Only");
        await Until(() => Text(view) == "harbour lightsharbour ");
        window.Close();
    });

    [Fact]
    public Task PasteSpecialOffersTheFormsAndPastesTheChosenOne() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        view.Editor.SetSelection(new DocPosition(0, 0), new DocPosition(0, 8));
        Choose(window, "Edit", "Copy");
        await Task.Delay(50);
        view.Editor.SetCaret(view.Editor.DocumentEnd);

        Choose(window, "Edit", "Paste Special");
        var dialog = await DialogAsync<Window>(window);
        // The words come back through the RTF form, not the program's own.
        var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
        // The list's items are the offered forms by name; the RTF form is picked by its index
        // there.
        list.SelectedIndex = ((IList<string>)list.ItemsSource!).IndexOf("Formatted Text (RTF)");
        Click(dialog, "OK");
        await Until(() => Text(view) == "harbour lightsharbour ");
        window.Close();
    });

    [Fact]
    public Task GoToLineMovesTheCaretThere() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("one", "two", "three");

        Choose(window, "Edit", "Go To");
        var dialog = await DialogAsync<GoToDialog>(window);
        // Line is picked by its place among GoToTarget's values, so this relies on the list
        // holding them in enum order.
        dialog.GetLogicalDescendants().OfType<ListBox>().Single().SelectedIndex = Array.IndexOf(Enum.GetValues<GoToTarget>(), GoToTarget.Line);
        // "3" names the third line, which is paragraph index 2 in the assert below.
        dialog.GetLogicalDescendants().OfType<AutoCompleteBox>().Single().Text = "3";
        Click(dialog, "Go To");

        Assert.Equal(2, view.Editor.Selection.Active.Paragraph);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task ViewSwitchesReachTheViewAndAreKept() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        // The starting values are noted because kept preferences from earlier runs may have any of
        // these on.
        bool marks = view.ShowFormattingMarks, bookmarks = view.ShowBookmarks;
        bool nav = window.FindControl<Border>("NavPane")!.IsVisible;
        bool ruler = window.FindControl<RulerView>("Ruler")!.IsVisible;

        Choose(window, "View", "Formatting Marks");
        Choose(window, "View", "Show Bookmarks");
        Choose(window, "View", "Navigator");
        Choose(window, "View", "Ruler");
        Choose(window, "View", "Field Shading", "Always");

        Assert.Equal(!marks, view.ShowFormattingMarks);
        Assert.Equal(!bookmarks, view.ShowBookmarks);
        Assert.Equal(!nav, window.FindControl<Border>("NavPane")!.IsVisible);
        Assert.Equal(!ruler, window.FindControl<RulerView>("Ruler")!.IsVisible);
        Assert.Equal(FieldShadingMode.Always, view.FieldShading);
        var kept = Preferences.Load();
        // Field shading is kept as the lower-case word "always", not as the enum.
        Assert.Equal((!marks, !bookmarks, !nav, !ruler, "always"), (kept.ShowFormattingMarks, kept.ShowBookmarks, kept.ShowNavigator, kept.ShowRuler, kept.FieldShading));
        window.Close();
    });

    [Fact]
    public Task FocusModePutsTheMenusAwayAndBringsThemBack() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("harbour lights");
        var menu = window.FindControl<Menu>("MainMenu")!;

        Choose(window, "View", "Focus Mode");
        Assert.False(menu.IsVisible);
        // The same item toggles focus mode off again.
        Choose(window, "View", "Focus Mode");
        Assert.True(menu.IsVisible);
        window.Close();
    });

    [Fact]
    public Task ToolbarNamesGoAndComeBackFromTheViewMenu() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("harbour lights");
        // The captions are the toolbar's TextBlocks carrying the "cap" class, found once before
        // any click.
        var captions = window.FindControl<Control>("Toolbar")!.GetLogicalDescendants().OfType<TextBlock>()
            .Where(t => t.Classes.Contains("cap")).ToList();
        bool on = Preferences.Load().ToolbarLabels;
        Assert.NotEmpty(captions);

        // Toolbar Names acts on its Click, so it is clicked through ClickMenu rather than Choose.
        ClickMenu(window, "View", "Toolbar Names");

        Assert.Equal(!on, Preferences.Load().ToolbarLabels);
        // The captions found before the click are the ones checked, so they must change in place,
        // not be rebuilt.
        Assert.All(captions, c => Assert.Equal(!on, c.IsVisible));
        ClickMenu(window, "View", "Toolbar Names");
        Assert.All(captions, c => Assert.Equal(on, c.IsVisible));
        window.Close();
    });

    [Fact]
    public Task AKeyboardSetChosenIsKeptAndHeld() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        try
        {
            Choose(window, "Tools", "Keyboard Shortcuts", "As Word in French");
            Assert.Equal("word-fr", Preferences.Load().KeyboardSet);
            Assert.Equal("word-fr", TorsaLio.L10n.Shortcuts.Current.Id);
            // French Word makes text bold (gras) with Ctrl+G.
            view.Editor.SelectAll();
            view.Focus();
            // In word-fr Ctrl+G is bold, so every run of the selected paragraph must come out
            // bold.
            window.KeyPress(Key.G, RawInputModifiers.Control, PhysicalKey.G, "g");
            window.KeyRelease(Key.G, RawInputModifiers.Control, PhysicalKey.G, "g");
            Assert.All(view.Editor.Document.Paragraphs[0].Runs, r => Assert.True(r.Format.Bold));
        }
        finally
        {
            // Standard is chosen again even on failure, so later tests find the usual keys in the
            // kept preferences.
            Choose(window, "Tools", "Keyboard Shortcuts", "Standard");
            window.Close();
        }
    });

    [Fact]
    public Task PreferencesTakeTheRecoveryDelayAndTheSpellingSwitch() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        bool spell = view.SpellCheckEnabled;

        Choose(window, "Tools", "Preferences…");
        var dialog = await DialogAsync<Window>(window);
        // The last box holding a whole number is taken as the recovery delay; the first check box
        // is only somewhere to move focus, since the value is committed as the box loses focus.
        var box = dialog.GetLogicalDescendants().OfType<TextBox>().Last(b => int.TryParse(b.Text, out _));
        var other = dialog.GetLogicalDescendants().OfType<CheckBox>().First();
        box.Focus();
        box.Text = "2";
        other.Focus();
        // "2" is refused: the box shows the kept delay again and a message beginning “2” was not
        // taken appears.
        Assert.Equal(Preferences.Load().RecoveryDelaySeconds.ToString(), box.Text);
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => (t.Text ?? "").StartsWith("“2” was not taken"));
        box.Focus();
        box.Text = "30";
        other.Focus();
        dialog.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "Check spelling as you type").IsChecked = !spell;

        var kept = Preferences.Load();
        // Unlike 2, 30 is taken and kept.
        Assert.Equal(30, kept.RecoveryDelaySeconds);
        Assert.Equal(!spell, kept.SpellCheck);
        Assert.Equal(!spell, view.SpellCheckEnabled);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task AboutRefusesALicenceKeyTheBuildDoesNotKnow() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("harbour lights");

        Choose(window, "Help", "About TorsaLio");
        var about = await DialogAsync<Window>(window);
        Click(about, "Paste licence…");
        await Until(() => window.OwnedWindows.Count(w => w != about) > 0);
        var paste = window.OwnedWindows.Last(w => w != about);
        // A key this build does not know, so the dialog must refuse it.
        paste.GetLogicalDescendants().OfType<TextBox>().Single().Text = "TORSALIO-1234-ABCD-5678-EFGH";
        Click(paste, "OK");

        await Until(() => about.GetLogicalDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").StartsWith("Licence not accepted")));
        // The refusal leaves the licence state short of Licensed.
        Assert.NotEqual(LicenseState.Licensed, AboutInfo.Licence(null).State);
        about.Close();
        window.Close();
    });

    [Fact]
    public Task LicenceAndNoticesShowsBothTexts() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("harbour lights");

        Choose(window, "Help", "Licence and Notices");
        var dialog = await DialogAsync<Window>(window);

        // Each of the two tabs holds its text in a TextBox; the second holds the notices.
        var texts = dialog.GetLogicalDescendants().OfType<TabItem>().Select(t => ((TextBox)t.Content!).Text ?? "").ToList();
        Assert.Equal(2, texts.Count);
        Assert.All(texts, t => Assert.False(string.IsNullOrWhiteSpace(t)));
        // The notices come from the embedded THIRD-PARTY-NOTICES.md, a block a component.
        Assert.Contains("PdfPig, 0.1.15\n    Licence: Apache-2.0", texts[1]);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task TheRecoveryBarOffersWorkLeftByAnEarlierRunAndRestoresIt() => Run(async () =>
    {
        var doc = TorsaLio.Model.Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new TorsaLio.Model.Paragraph("the lost chapter", "Normal"));
        Directory.CreateDirectory(Recovery.Folder);
        // The piece is written into the recovery folder before the window opens, so the new window
        // finds it waiting.
        var piece = Recovery.PathFor(doc, "Lost");
        TorsaLio.Io.Docx.DocxWriter.Write(doc, piece);
        try
        {
            var (window, view, _) = await OpenAsync("harbour lights");
            await Until(() => window.FindControl<Border>("RecoveryBar")!.IsVisible);
            Assert.Contains("Lost", window.FindControl<TextBlock>("RecoveryText")!.Text);

            window.FindControl<Button>("RecoverButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            var dialog = await DialogAsync<Window>(window);
            Click(dialog, "Recover it");
            await Until(() => view.Editor.Document.Paragraphs[0].Text == "the lost chapter");

            // The recovered work is not tied to any file path.
            Assert.Null(view.Editor.Document.FilePath);
            Assert.False(window.FindControl<Border>("RecoveryBar")!.IsVisible);
            window.Close();
        }
        finally
        {
            // The piece goes, with its owner mark, so later windows find no work waiting.
            foreach (var f in Directory.GetFiles(Recovery.Folder, Path.GetFileName(piece) + "*")) File.Delete(f);
        }
    });

    [Fact]
    public Task TheEditAndViewKeysDoWhatTheirItemsDo() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        bool marks = view.ShowFormattingMarks;
        void Keys(Key key, RawInputModifiers mods, PhysicalKey physical, string? symbol)
        {
            window.KeyPress(key, mods, physical, symbol);
            window.KeyRelease(key, mods, physical, symbol);
        }

        Keys(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        Keys(Key.X, RawInputModifiers.Control, PhysicalKey.X, "x");
        await Until(() => Text(view) == "");
        Keys(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        // The second paste lands at the caret after the first, doubling the words in one
        // paragraph.
        Keys(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        await Until(() => Text(view) == "harbour lightsharbour lights");
        // Ctrl+Shift+8 toggles formatting marks, and F11 below toggles focus mode.
        Keys(Key.D8, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Digit8, "*");
        Assert.Equal(!marks, view.ShowFormattingMarks);
        Keys(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
        Assert.False(window.FindControl<Menu>("MainMenu")!.IsVisible);
        Keys(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
        Assert.True(window.FindControl<Menu>("MainMenu")!.IsVisible);
        window.Close();
    });

    [Fact]
    public Task AutoSaveOnWritesTheTypingToTheFileByItself() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        // AutoSave acts on its Click, so it goes through ClickMenu.
        ClickMenu(window, "File", "AutoSave");
        view.Focus();
        window.KeyTextInput("Quiet ");
        // The editor turns clean only once the typing has been written, so this waits for the
        // autosave.
        await Until(() => !view.Editor.IsDirty);

        Assert.Equal("Quiet harbour lights", TorsaLio.Io.FileFormats.Load(path).Paragraphs[0].Text);
        // The file OpenAsync opened is tide.docx, and the autosave leaves a backup copy beside it.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path)!, "Backup of tide.docx")));
        window.Close();
    });

    [Fact]
    public Task TheNavigatorListsTheHeadingsAndGoesToTheOneChosen() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("Title", "body words", "Second", "more");
        // Styles set on the model directly need the Relayout below before the view shows them.
        view.Editor.Document.Paragraphs[0].StyleId = "Heading1";
        view.Editor.Document.Paragraphs[2].StyleId = "Heading1";
        view.Relayout();
        // With the caret at the end, choosing the first heading must visibly move it.
        view.Editor.SetCaret(view.Editor.DocumentEnd);
        if (!window.FindControl<Border>("NavPane")!.IsVisible) Choose(window, "View", "Navigator");
        var nav = window.FindControl<ListBox>("NavList")!;

        // Two Heading1 paragraphs give exactly two entries.
        await Until(() => nav.Items.Count == 2);
        nav.SelectedIndex = 0;

        Assert.Equal(0, view.Editor.Selection.Active.Paragraph);
        window.Close();
    });
}
