/*
 * Drives Format-menu jobs, plus a few from the Insert and Review menus and the toolbar's colour
 * button, through the headless window as a user would. Each test opens a document from paragraph
 * texts, picks the menu item, fills the dialog's controls and presses its button. It then checks
 * the editor's model. Most tests also check the file that File > Save writes, loaded back through
 * SavedAsync, so the job must survive saving as well. Dialog fields are found by their type and
 * their order in the logical tree, so reordering a dialog's controls changes which field a test
 * fills.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using TorsaLio.Model;
using TorsaLio.UI;
using Xunit;
using static TorsaLio.Tests.WindowTests;

namespace TorsaLio.Tests;

/// <summary>The Format menu's jobs, each run from its menu item as a reader runs it.</summary>
[Collection("headless")]
public sealed class FormatMenuTests
{
    /// <summary>
    /// Collects every TextBox under the window in logical-tree order, so index 0 is the first box
    /// in that order; the tests pick fields by this index.
    /// </summary>
    static List<TextBox> Boxes(Window w) => w.GetLogicalDescendants().OfType<TextBox>().ToList();

    // What File > Save wrote, read back: the job's result must outlast the session.
    static async Task<Document> SavedAsync(MainWindow window, DocumentView view, string path)
    {
        // Saving clears the editor's dirty flag; waiting for that before loading makes the load
        // read what this save wrote.
        Choose(window, "File", "Save");
        await Until(() => !view.Editor.IsDirty);
        // Loads from the path the document was opened from, apart from the editor's in-memory
        // model.
        return TorsaLio.Io.FileFormats.Load(path);
    }

    /// <summary>
    /// Sends Ctrl+A as a key press, so the selection goes through the window's key handling rather
    /// than a direct editor call.
    /// </summary>
    static void SelectAll(Window window) => window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");

    [Fact]
    public Task FontSetsTheSizeAndBoldOfTheSelection() => Run(async () =>
    {
        // OpenAsync takes the paragraph texts and returns the window, its document view and the
        // file path that SavedAsync later loads.
        var (window, view, path) = await OpenAsync("harbour lights");
        SelectAll(window);

        Choose(window, "Format", "Font…");
        var dialog = await DialogAsync<FontDialog>(window);
        // The first text box is filled with 20, which is checked below as FontSize 20 on every
        // run.
        Boxes(dialog)[0].Text = "20";
        dialog.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "Bold").IsChecked = true;
        Click(dialog, "OK");

        // Every run of the first paragraph must carry both the size and bold; the saved copy is
        // checked for size only.
        Assert.All(view.Editor.Document.Paragraphs[0].Runs, r => { Assert.Equal(20, r.Format.FontSize); Assert.True(r.Format.Bold); });
        Assert.All((await SavedAsync(window, view, path)).Paragraphs[0].Runs, r => Assert.Equal(20, r.Format.FontSize));
        window.Close();
    });

    [Fact]
    public Task ParagraphCentresAndIndents() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Paragraph…");
        var dialog = await DialogAsync<ParagraphDialog>(window);
        // Index 1 of the first combo box is expected to give centre alignment, as asserted below.
        dialog.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        // A value with a unit: 1 in is expected as 72 points, compared to one decimal place.
        Boxes(dialog)[0].Text = "1 in";
        Click(dialog, "OK");

        var pf = view.Editor.EffectiveParagraphFormat();
        Assert.Equal(Alignment.Center, pf.Alignment);
        Assert.Equal(72, pf.LeftIndent, 1);
        Assert.Equal(Alignment.Center, (await SavedAsync(window, view, path)).Paragraphs[0].Format.Alignment);
        window.Close();
    });

    [Fact]
    public Task BordersAndShadingRulesAndShadesTheParagraph() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Borders and Shading…");
        var dialog = await DialogAsync<Window>(window);
        // The first text box gets a border width of 1; index 1 of the first combo box is expected
        // to give the shade D9D9D9.
        Boxes(dialog)[0].Text = "1";
        dialog.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        Click(dialog, "OK");

        var pf = view.Editor.EffectiveParagraphFormat();
        Assert.Equal(1, pf.TopBorderWidth, 2);
        // Shading is nullable, so a missing shade compares as null and fails the assertion instead
        // of throwing.
        Assert.Equal("D9D9D9", pf.Shading?.ToHex(), ignoreCase: true);
        Assert.Equal(1, (await SavedAsync(window, view, path)).Paragraphs[0].Format.TopBorderWidth);
        window.Close();
    });

    [Fact]
    public Task TabsSetsAStopOnTheParagraph() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour\tlights");

        Choose(window, "Format", "Tabs…");
        var dialog = await DialogAsync<Window>(window);
        // Both Set and OK are pressed; the stop at 2 in is then expected on the paragraph as 2 ×
        // 72 = 144 points.
        Boxes(dialog)[0].Text = "2 in";
        Click(dialog, "Set");
        Click(dialog, "OK");

        // Waits for the stop instead of asserting at once, and allows half a point either side of
        // 144.
        await Until(() => view.Editor.EffectiveParagraphFormat().Tabs is { } tabs && tabs.Any(t => Math.Abs(t.Position - 144) < 0.5));
        Assert.Contains((await SavedAsync(window, view, path)).Paragraphs[0].Format.Tabs!, t => Math.Abs(t.Position - 144) < 0.5);
        window.Close();
    });

    [Fact]
    public Task ColumnsSetsTwoColumnsOnTheSection() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Columns…");
        var dialog = await DialogAsync<Window>(window);
        // Index 1 of the first combo box is expected to mean two columns.
        dialog.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        Click(dialog, "OK");

        // Columns belong to the section, so the final section is checked, not a paragraph.
        await Until(() => view.Editor.Document.FinalSection.ColumnCount == 2);
        Assert.Equal(2, (await SavedAsync(window, view, path)).FinalSection.ColumnCount);
        window.Close();
    });

    [Fact]
    public Task PageSetupTurnsThePageToLandscape() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Page Setup…");
        var dialog = await DialogAsync<PageSetupDialog>(window);
        dialog.GetLogicalDescendants().OfType<RadioButton>().First(c => c.Content as string == "Landscape").IsChecked = true;
        Click(dialog, "OK");

        // Checks the model, the first laid-out page's section and the saved file, so landscape has
        // to reach the layout as well as the file.
        Assert.True(view.Editor.Document.FinalSection.Landscape);
        Assert.True(view.Layout.Pages[0].Section.Landscape);
        Assert.True((await SavedAsync(window, view, path)).FinalSection.Landscape);
        window.Close();
    });

    [Fact]
    public Task HeaderAndFooterTextPutsTheHeaderOnThePage() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Insert", "Header and Footer Te");
        var dialog = await DialogAsync<HeaderFooterDialog>(window);
        Boxes(dialog)[0].Text = "Tide Tables";
        Click(dialog, "OK");

        // Header.Default is nullable; the ?. lets a missing header fail the equality instead of
        // throwing.
        Assert.Equal("Tide Tables", view.Editor.Document.FinalSection.Header.Default?[0].Text);
        Assert.Equal("Tide Tables", (await SavedAsync(window, view, path)).FinalSection.Header.Default?[0].Text);
        window.Close();
    });
    [Fact]
    public Task NewStyleMakesAStyleFromTheParagraphAndGivesItToIt() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        // The three strings name the Format menu, its Style submenu and the item in it.
        Choose(window, "Format", "Style", "New Style…");
        var dialog = await DialogAsync<StyleDialog>(window);
        Boxes(dialog)[0].Text = "Ship Log";
        Click(dialog, "OK");
        // The new style must also be given to the paragraph: its StyleId has to resolve through
        // Styles to a style named Ship Log.
        await Until(() => view.Editor.Document.Styles.Get(view.Editor.Document.Paragraphs[0].StyleId!)?.Name == "Ship Log");

        // The Style menu lists it at once.
        await Until(() => window.FindControl<Menu>("MainMenu")!.GetLogicalDescendants().OfType<MenuItem>().Any(m => HeaderText(m) == "Ship Log"));
        var saved = await SavedAsync(window, view, path);
        // Resolves the saved paragraph's StyleId against the saved style table, so both the style
        // and its use must be written to the file.
        Assert.Equal("Ship Log", saved.Styles.Get(saved.Paragraphs[0].StyleId!)?.Name);
        window.Close();
    });

    [Fact]
    public Task ApplyStylesGivesTheNamedStyleToTheParagraph() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Style", "Apply Styles…");
        var dialog = await DialogAsync<ApplyStylesDialog>(window);
        // Types the name with a space; the assertion expects the id Heading1.
        dialog.GetLogicalDescendants().OfType<AutoCompleteBox>().Single().Text = "Heading 1";
        Click(dialog, "Apply");

        Assert.Equal("Heading1", view.Editor.Document.Paragraphs[0].StyleId);
        window.Close();
    });

    [Fact]
    public Task ManageStylesAppliesTheChosenStyle() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Style", "Manage Styles…");
        var dialog = await DialogAsync<ManageStylesDialog>(window);
        var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
        // Selects by the style's Id among the list's Style items rather than by position.
        list.SelectedItem = list.Items.OfType<Style>().First(s => s.Id == "Heading2");
        Click(dialog, "Apply");

        Assert.Equal("Heading2", view.Editor.Document.Paragraphs[0].StyleId);
        window.Close();
    });

    [Fact]
    public Task RevealFormattingSaysWhereTheBoldComesFrom() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");
        SelectAll(window);
        // Ctrl+B bolds the selected text itself, so the report should trace bold to the text
        // rather than to a style.
        window.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");

        Choose(window, "Format", "Style", "Reveal Formatting…");
        var dialog = await DialogAsync<RevealFormattingDialog>(window);

        // The report is in the dialog's only text box; the line is matched exactly, two spaces
        // before the bracket included.
        Assert.Contains("Bold: yes  (set on the text)", Boxes(dialog).Single().Text);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task NumberingCountsTheListInRomanNumerals() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("anchor", "rope");
        SelectAll(window);
        // Makes both paragraphs a numbered list through the editor first, because outside a list
        // the Numbering job only shows a message, as the last test shows.
        view.Editor.ApplyParagraphFormat(new ParagraphFormat { List = ListKind.Number, ListLevel = 0 });

        Choose(window, "Format", "Numbering…");
        var dialog = await DialogAsync<Window>(window);
        var formats = dialog.GetLogicalDescendants().OfType<ComboBox>().First();
        // Finds the entry whose label starts with I, II, so the test doesn't depend on where upper
        // Roman sits in the list.
        formats.SelectedIndex = formats.Items.Cast<string>().ToList().FindIndex(n => n.StartsWith("I, II"));
        Click(dialog, "Apply");

        await Until(() => view.Editor.EffectiveParagraphFormat().ListNumberFormat == NumberFormat.UpperRoman);
        var numbered = await SavedAsync(window, view, path);
        // Checks the second paragraph through its resolved format, so the numbering must reach
        // every selected item, not just the one at the caret.
        Assert.Equal(NumberFormat.UpperRoman, numbered.ResolvedParagraphFormat(numbered.Paragraphs[1]).Resolve().ListNumberFormat);
        window.Close();
    });

    [Fact]
    public Task DefineNewBulletGivesTheListTheChosenSymbol() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("anchor", "rope");
        SelectAll(window);
        // Makes both paragraphs a bulleted list first, because the job refuses to run outside one.
        view.Editor.ApplyParagraphFormat(new ParagraphFormat { List = ListKind.Bullet, ListLevel = 0 });

        Choose(window, "Format", "Define New Bullet…");
        var dialog = await DialogAsync<Window>(window);
        // The symbol buttons hold a TextBlock, not a string, so the star is found by that
        // TextBlock's text and clicked by raising the Click event directly.
        dialog.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "★" })
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Click(dialog, "OK");

        await Until(() => view.Editor.EffectiveParagraphFormat().ListBulletText == "★");
        var bulleted = await SavedAsync(window, view, path);
        Assert.Equal("★", bulleted.ResolvedParagraphFormat(bulleted.Paragraphs[1]).Resolve().ListBulletText);
        window.Close();
    });

    [Fact]
    public Task SetProofingLanguageMarksTheSelection() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");
        SelectAll(window);

        Choose(window, "Review", "Set Proofing Language…");
        var dialog = await DialogAsync<Window>(window);
        var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
        // The entries are labels containing a bracketed language tag, and fr-FR is found by that
        // tag.
        list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(n => n.Contains("[fr-FR]"));
        Click(dialog, "OK");

        await Until(() => view.Editor.Document.Paragraphs[0].Runs.All(r => r.Format.Language == "fr-FR"));
        Assert.All((await SavedAsync(window, view, path)).Paragraphs[0].Runs, r => Assert.Equal("fr-FR", r.Format.Language));
        window.Close();
    });
    // The toolbar's text-colour button opens its panel of colours, the gradient among them.
    static Control ColourPanel(Window window)
    {
        // The colour button is found by its exact tooltip text.
        var button = window.GetLogicalDescendants().OfType<Button>()
            .First(b => ToolTip.GetTip(b) as string == "Text colour (documents default to black)");
        // Showing the flyout makes its content available, so the colour buttons can then be
        // searched inside it.
        button.Flyout!.ShowAt(button);
        return (Control)((Flyout)button.Flyout).Content!;
    }

    [Fact]
    public Task ColourGivesTheSelectionAStandardColour() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");
        SelectAll(window);

        // Standard colours are buttons found by their tooltip; Red is expected as Rgb(255, 0, 0).
        ColourPanel(window).GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Red")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(new Rgb(255, 0, 0), view.Editor.Document.Paragraphs[0].Runs[0].Format.Color);
        Assert.Equal(new Rgb(255, 0, 0), (await SavedAsync(window, view, path)).Paragraphs[0].Runs[0].Format.Color);
        window.Close();
    });

    [Fact]
    public Task GradientPaintsTheSelectionAndIsSavedWithIt() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights");
        SelectAll(window);

        ColourPanel(window).GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Gradient…")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The gradient dialog opens from the colour panel, not from a menu, and is awaited as a
        // window of the main one.
        var dialog = await DialogAsync<Window>(window);
        // A text box tells of its change a moment later, as it does to one typing in it.
        Boxes(dialog)[0].Text = "1F4E79";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Boxes(dialog)[1].Text = "DAE6F2";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Click(dialog, "OK");
        // The save must not start before the first run has a gradient.
        await Until(() => view.Editor.Document.Paragraphs[0].Runs[0].Format.Gradient != null);

        var saved = (await SavedAsync(window, view, path)).Paragraphs[0].Runs[0].Format.Gradient;
        Assert.NotNull(saved);
        // The first text box gives the gradient's first colour and the second gives its last
        // colour.
        Assert.Equal(Rgb.FromHex("1F4E79"), saved!.First);
        Assert.Equal(Rgb.FromHex("DAE6F2"), saved.Last);
        window.Close();
    });
    [Fact]
    public Task ModifyStyleChangesTheLookOfEveryParagraphInIt() => Run(async () =>
    {
        var (window, view, path) = await OpenAsync("harbour lights", "tide tables");
        SelectAll(window);
        // Gives both paragraphs Heading2 first, so a change to the style must restyle each of
        // them.
        view.Editor.SetStyle("Heading2");

        Choose(window, "Format", "Style", "Modify Style…");
        var dialog = await DialogAsync<StyleDialog>(window);
        Click(dialog, "Font…");
        // The font dialog is awaited from the style dialog, not from the main window.
        var font = await DialogAsync<FontDialog>(dialog);
        Boxes(font)[0].Text = "30";
        Click(font, "OK");
        // The style's summary takes the new size once the font dialog has closed.
        await Until(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("30")));
        // OK is pressed only after the summary shows 30, so the style dialog commits the new size.
        Click(dialog, "OK");

        await Until(() => view.Editor.Document.Styles.Get("Heading2")!.Run.FontSize == 30);
        // Resolves each paragraph's first run through the document's styles, so the 30 must come
        // from Heading2 for both paragraphs.
        Assert.All(view.Editor.Document.Paragraphs, p => Assert.Equal(30, view.Editor.Document.ResolvedRunFormat(p, p.Runs[0].Format).FontSize));
        var saved = await SavedAsync(window, view, path);
        Assert.Equal(30, saved.Styles.Get("Heading2")!.Run.FontSize);
        window.Close();
    });
    [Fact]
    public Task NumberingAndBulletsOutsideAListSayWhereToPutTheCursor() => Run(async () =>
    {
        // The path is discarded because nothing is saved in this test.
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Format", "Numbering…");
        var message = await DialogAsync<Window>(window);
        Assert.Contains(message.GetLogicalDescendants().OfType<TextBlock>(), t => (t.Text ?? "").Contains("Put the caret in a numbered list first"));
        message.Close();
        // Waits until the first message has left the window's owned windows, so the next lookup
        // finds only the new message.
        await Until(() => !window.OwnedWindows.Any());

        Choose(window, "Format", "Define New Bullet…");
        message = await DialogAsync<Window>(window);
        // The two messages are worded differently: the numbering one is matched in part, the
        // bullet one in full.
        Assert.Contains(message.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Put the cursor on a bulleted item first.");
        message.Close();
        // Neither refused job may have turned the paragraph into a list.
        Assert.Equal(ListKind.None, view.Editor.EffectiveParagraphFormat().List);
        window.Close();
    });
}
