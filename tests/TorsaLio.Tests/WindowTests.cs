/*
 * Tests the desktop MainWindow and the single-view MainView on the shared headless session, acting
 * as a reader does: choosing menu items by their headers, pressing keys and clicking dialog
 * buttons. Run dispatches async bodies onto the UI thread, and OpenAsync writes a .docx of the
 * given paragraphs and opens a window on it as a startup file. Much of the window's work finishes
 * later than the call that starts it, so tests poll with Until and wait for dialogs with
 * DialogAsync instead of asserting at once. Prefs turns off the start window and splash, so
 * nothing extra appears unless a test asks for it, and each test closes its windows at the end.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Model;
using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The desktop window's menus, each group's job run as a reader runs it, and the single-view editor.</summary>
[Collection("headless")]
public sealed class WindowTests
{
    // The window keeps its settings and unsaved work in a folder of the tests' own.
    static WindowTests()
    {
        // Fills the variable only when it is empty, leaving a folder already chosen in place.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORSALIO_PREFS")))
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", Directory.CreateTempSubdirectory("torsalio-prefs-").FullName);
    }

    // Awaits the whole body: an async lambda handed to Dispatch straight would be run as an Action.
    internal static Task Run(Func<Task> body) =>
        HeadlessApp.Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    /// <summary>
    /// An hour between autosaves is far longer than the roughly 30 seconds an Until call can wait.
    /// </summary>
    internal static Preferences Prefs() => new() { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60 };

    /// <summary>A main window on a .docx of these paragraphs, opened as a file named on the command line.</summary>
    internal static async Task<(MainWindow Window, DocumentView View, string Path)> OpenAsync(params string[] paragraphs)
    {
        // A new folder for each call lets every window's file be named tide.docx without clashes,
        // which the save status message relies on.
        var path = Path.Combine(Directory.CreateTempSubdirectory("torsalio-window-").FullName, "tide.docx");
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        foreach (var p in paragraphs) doc.Paragraphs.Add(new Paragraph(p, "Normal"));
        DocxWriter.Write(doc, path);
        // The file is handed over before Show and opens later, hence the wait on FilePath below.
        var window = new MainWindow(Prefs()) { OpenFileOnStartup = path };
        window.Show();
        var view = window.FindControl<DocumentView>("Surface")!;
        await Until(() => view.Editor.Document.FilePath == path);
        // Focus on the view sends the tests' key input to the document.
        view.Focus();
        return (window, view, path);
    }

    /// <summary>The message the window's status bar shows.</summary>
    internal static string Status(Window window) => window.FindControl<TextBlock>("MessageStatus")!.Text ?? "";

    /// <summary>
    /// Polls up to 3000 times, 10 ms apart, about 30 seconds in all; awaiting Task.Delay lets the
    /// dispatcher run the window's pending work between checks, and the final assert fails with a
    /// message if the condition never held.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 3000 && !done(); i++) await Task.Delay(10);
        Assert.True(done(), "the window did not get there");
    }

    /// <summary>
    /// A header is either a plain string or a panel whose last TextBlock is the label; underscores
    /// are removed so a header written with an access-key marker still matches its plain name.
    /// </summary>
    internal static string HeaderText(MenuItem m) => (m.Header switch
    {
        string s => s,
        Panel p => p.Children.OfType<TextBlock>().LastOrDefault()?.Text ?? "",
        _ => "",
    }).Replace("_", "");

    /// <summary>Runs the menu item reached through these headers (each the item's own or its start; the whole header first).</summary>
    internal static void Choose(Window window, params string[] path)
    {
        // At each level the items are ordered so an exact header comes first (false sorts before
        // true), so "Save" picks an item headed exactly "Save" ahead of a longer one that starts
        // with it; the last item's command is then run directly.
        ItemsControl at = window.FindControl<Menu>("MainMenu")!;
        foreach (var name in path)
            at = at.Items.OfType<MenuItem>().OrderBy(m => HeaderText(m) != name).First(m => HeaderText(m).StartsWith(name, StringComparison.Ordinal));
        ((MenuItem)at).Command!.Execute(null);
    }

    /// <summary>
    /// Waits for a window of type T owned by owner and returns the last one in OwnedWindows.
    /// </summary>
    internal static async Task<T> DialogAsync<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>
    /// Raises ClickEvent on the first button whose content is exactly this string, so buttons with
    /// other content are never matched.
    /// </summary>
    internal static void Click(Window dialog, string caption) =>
        dialog.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == caption)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public Task TheStartWindowOpensADocumentFromWhereYouLeftOff() => Run(async () =>
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("torsalio-window-").FullName, "shore.docx");
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("gulls over the pier", "Normal"));
        DocxWriter.Write(doc, path);
        var prefs = Prefs();
        prefs.ShowStartWindow = true;
        prefs.RecentFiles = [path];
        var window = new MainWindow(prefs);
        window.Show();

        // Any owned window counts here; with ShowStartWindow on, that is the start window.
        var start = await DialogAsync<Window>(window);
        // The recent file's button shows its name in a TextBlock rather than as a plain string, so
        // Click cannot find it.
        start.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "shore.docx" })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var view = window.FindControl<DocumentView>("Surface")!;
        await Until(() => view.Editor.Document.FilePath == path);

        Assert.Equal("gulls over the pier", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task FileSaveWritesTheTypedTextOverTheDocument() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");
        window.KeyTextInput("Quiet ");

        Choose(window, "File", "Save");
        // Saving finishes after the command returns, so the test waits for the editor to become
        // clean before reading the file back.
        await Until(() => !view.Editor.IsDirty);

        Assert.Equal("Quiet harbour lights", FileFormats.Load(path).Paragraphs[0].Text);
        // The save runs to its end: it says so and lists the file among the recent ones.
        await Until(() => Status(window) == "Saved tide.docx");
        // Reads the preferences back from the test folder, so the recent file must already have
        // been written there.
        Assert.Contains(path, Preferences.Load().RecentFiles);
        window.Close();
    });

    [Fact]
    public Task EditUndoTakesTheTypingBack() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        window.KeyTextInput("Quiet ");

        // The whole "Quiet " typed in one call is taken back by a single undo.
        Choose(window, "Edit", "Undo");

        Assert.Equal("harbour lights", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task EditFindAndReplaceReplacesEveryMatch() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("the boat and the boat", "one more boat");

        Choose(window, "Edit", "Find and Replace");
        var dialog = await DialogAsync<FindReplaceDialog>(window);
        var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "boat";
        boxes[1].Text = "ship";
        Click(dialog, "Replace All");

        // Two matches in the first paragraph and one in the second give the 3 the dialog reports.
        Assert.Equal(["the ship and the ship", "one more ship"], view.Editor.Document.Paragraphs.Select(p => p.Text));
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "3 replaced.");
        window.Close();
    });

    [Fact]
    public Task ViewMenuChangesThePlacingOfThePagesAndTheZoom() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "View", "Multiple Pages");
        Assert.Equal(ViewMode.Grid, view.Mode);
        Choose(window, "View", "Two-Page Spread");
        Assert.Equal(ViewMode.Spread, view.Mode);
        // Resetting to 100% first makes one Zoom In go from 1.0 to 1.1, shown as "110" in the
        // status bar.
        Choose(window, "View", "Zoom 100%");
        Choose(window, "View", "Zoom In");

        Assert.Equal(1.1, view.Zoom, 3);
        // The zoom box in the status bar follows the view's zoom.
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBox>(), b => b.Text == "110");
        window.Close();
    });

    [Fact]
    public Task InsertTableAsksTheSizeAndPutsTheTableInTheDocument() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Insert", "Table…");
        var dialog = await DialogAsync<Window>(window);
        // The dialog's single box takes the size as text; "2 × 3" gives 2 rows of 3 cells, as the
        // asserts below show.
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "2 × 3";
        Click(dialog, "OK");
        // The new table is held as the TableBefore of a paragraph, found by polling since it
        // arrives after OK.
        await Until(() => view.Editor.Document.Paragraphs.Any(p => p.TableBefore != null));

        var table = view.Editor.Document.Paragraphs.First(p => p.TableBefore != null).TableBefore!;
        Assert.Equal(2, table.Rows.Count);
        Assert.All(table.Rows, r => Assert.Equal(3, r.Cells.Count));
        // The page shows it: its cells are laid out at once.
        Assert.Equal(6, view.Layout.Pages[0].Lines.Where(l => l.Cell != null).Select(l => l.Cell).Distinct().Count());
        window.Close();
    });

    [Fact]
    public Task AFootnoteByItsKeysTakesTheTypingThatFollows() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        // Ctrl+Alt+F as a keyboard sends it: Alt goes down and up around the F.
        window.KeyPress(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        window.KeyPress(Key.LeftAlt, RawInputModifiers.Control, PhysicalKey.AltLeft, null);
        window.KeyPress(Key.F, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.F, "f");
        window.KeyRelease(Key.F, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.F, "f");
        window.KeyRelease(Key.LeftAlt, RawInputModifiers.Control, PhysicalKey.AltLeft, null);
        window.KeyRelease(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        // The typing is split over two calls so the check below covers a later keystroke as well
        // as the first.
        window.KeyTextInput("gul");
        window.KeyTextInput("ls");

        Assert.NotNull(view.Editor.Band);
        Assert.EndsWith("gulls", view.Editor.Band![0].Text);
        // The note on the page shows every keystroke, not only the first.
        Assert.Equal(view.Editor.Band[0].Length, view.Layout.Pages[0].FootnoteLines.Sum(l => l.Line.Length));
        window.Close();
    });

    [Fact]
    public Task CtrlBMakesTheSelectedWordsBold() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        // Ctrl+A selects the whole text before Ctrl+B, so every run must end up bold.
        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        window.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");

        Assert.All(view.Editor.Document.Paragraphs[0].Runs, r => Assert.True(r.Format.Bold));
        window.Close();
    });

    [Fact]
    public Task ReviewTrackChangesRecordsWhatIsTyped() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Review", "Track Changes");
        // Focus goes back to the view after the menu command so the typing reaches the document.
        view.Focus();
        window.KeyTextInput("Quiet ");

        Assert.True(view.Editor.TrackChanges);
        // The typed text counts as a single revision.
        Assert.Equal(1, view.Editor.Document.RevisionCount());
        window.Close();
    });

    [Fact]
    public Task HelpAboutShowsTheTrial() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("harbour lights");

        Choose(window, "Help", "About TorsaLio");
        var dialog = await DialogAsync<Window>(window);

        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => (t.Text ?? "").Contains("Trial"));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task PreferencesKeepTheUnitChosenAndTheRulerTakesIt() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("harbour lights");

        Choose(window, "Tools", "Preferences…");
        var dialog = await DialogAsync<Window>(window);
        var units = dialog.GetLogicalDescendants().OfType<ComboBox>()
            .First(c => c.ItemsSource is IEnumerable<string> items && items.Contains("Centimetres"));
        // Index 2 is the item that is stored as "cm"; the preference is saved and the ruler
        // updated on selection alone, before the dialog is closed.
        units.SelectedIndex = 2;

        Assert.Equal("cm", Preferences.Load().Units);
        Assert.Equal(LengthUnit.Centimetres, window.FindControl<RulerView>("Ruler")!.Unit);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task TheSingleViewEditorGoesFromHomeToANewDocumentThatTakesTyping() => HeadlessApp.Session.Dispatch(() =>
    {
        // MainView sits inside a plain Window here, with no MainWindow around it.
        var main = new MainView(Prefs());
        var window = new Window { Width = 900, Height = 700, Content = main };
        window.Show();
        Assert.True(main.FindControl<DockPanel>("Home")!.IsVisible);

        // The new-document choice whose caption mentions A4 is clicked.
        main.FindControl<WrapPanel>("NewChoices")!.Children.OfType<Button>()
            .First(b => (b.Content as string ?? "").Contains("A4"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var view = main.FindControl<DocumentView>("Surface")!;
        view.Focus();
        window.KeyTextInput("Harbour");

        Assert.True(main.FindControl<DockPanel>("Editing")!.IsVisible);
        // A4 is 8.27 inches × 72 = 595.44 points wide, compared to one decimal place.
        Assert.Equal(8.27 * 72, view.Editor.Document.FinalSection.PageWidth, 1);
        Assert.Equal("Harbour", view.Editor.Document.Paragraphs[0].Text);
        // The page shows the text alone: the single view has no button to take formatting marks off.
        Assert.False(view.ShowFormattingMarks);
        window.Close();
    }, CancellationToken.None);

    [Fact]
    public Task AppWithNoWindowFactoryOpensTheNamedFileInItsSingleView() => Run(async () =>
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("torsalio-single-").FullName, "letter.docx");
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Dear harbour master", "Normal"));
        DocxWriter.Write(doc, path);
        // With OnExplicitShutdown, closing this window does not shut the application down.
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = [path, "--nosplash"], ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Runs the app's startup path by hand on this lifetime; the test expects it to set a
        // MainWindow whose content is a MainView and to open the file named in Args.
        new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();

        var main = (MainView)desktop.MainWindow!.Content!;
        desktop.MainWindow.Show();
        await Until(() => main.FindControl<DockPanel>("Editing")!.IsVisible);
        Assert.Equal("Dear harbour master", main.FindControl<DocumentView>("Surface")!.Editor.Document.Paragraphs[0].Text);
        desktop.MainWindow.Close();
    });
}
