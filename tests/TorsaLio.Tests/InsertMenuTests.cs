/*
 * Runs Insert-menu jobs, and Drop Cap from the Format menu, in the headless window. Each test then
 * checks what the job left in the document model, the page layout or the window's status line.
 * Carets and selections are set with DocPosition(paragraph, offset) before a job is chosen, so the
 * offsets count characters in the opening texts. When a job ends in a dialog, the test waits for
 * the job's effect or status text instead of asserting at once. Two layout-heavy tests draw the
 * page through Render before closing.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Xml.Linq;
using Avalonia.LogicalTree;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.UI;
using Xunit;
using static TorsaLio.Tests.WindowTests;

namespace TorsaLio.Tests;

/// <summary>The window's Insert menu, each job run from the menu as a reader runs it.</summary>
[Collection("headless")]
public sealed class InsertMenuTests
{
    /// <summary>
    /// Returns the i-th TextBox in logical-tree order; ElementAt throws if the dialog has fewer
    /// boxes.
    /// </summary>
    static TextBox Box(Window dialog, int i = 0) => dialog.GetLogicalDescendants().OfType<TextBox>().ElementAt(i);

    static void Render()
    {
        // Forces one headless render tick, then runs the jobs that tick queued, so the page is
        // actually drawn before the caller goes on.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public Task PageBreakPutsTheRestOnANewPage() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        // Offset 7 in harbour lights falls just after harbour, before the space.
        view.Editor.SetSelection(new DocPosition(0, 7), new DocPosition(0, 7));

        Choose(window, "Insert", "Page Break");

        Assert.Contains(view.Editor.Document.Paragraphs, p => p.Runs.Any(r => r.Kind == RunKind.PageBreak));
        // The break moves the rest of the one-line paragraph onto a new page, so the layout must
        // have exactly 2 pages.
        Assert.Equal(2, view.Layout.Pages.Count);
        window.Close();
    });

    [Fact]
    public Task SectionBreakOddPageStartsANewSection() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("chapter one", "chapter two");
        // Puts the caret at the start of the second paragraph, so the break falls between the two
        // chapters.
        view.Editor.SetSelection(new DocPosition(1, 0), new DocPosition(1, 0));

        Choose(window, "Insert", "Section Break", "Odd Page");

        var doc = view.Editor.Document;
        // The break is stored as the SectionEnd of paragraph 1, while the new start type shows on
        // the final section.
        Assert.NotNull(doc.Paragraphs[1].SectionEnd);
        Assert.Equal(SectionStart.OddPage, doc.FinalSection.Start);
        // Chapter two opens on a recto: page 3, with a blank page 2 before it.
        Assert.Equal(3, view.Layout.Pages.Count);
        window.Close();
    });

    [Fact]
    public Task ConvertTextToTableLeavesTheCaretInTheFirstCell() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("before", "Alpha", "Beta", "Gamma", "Delta", "after");
        // Selects from the start of Alpha to the end of Delta, offset 5, leaving before and after
        // out of the conversion.
        view.Editor.SetSelection(new DocPosition(1, 0), new DocPosition(4, 5));

        Choose(window, "Insert", "Table", "Convert Text to Table");
        var dialog = await DialogAsync<Window>(window);
        dialog.GetLogicalDescendants().OfType<RadioButton>().First().IsChecked = true;
        // The second text box gets 2; with four selected paragraphs, the assertion below expects 2
        // rows of 2 cells.
        Box(dialog, 1).Text = "2";
        Click(dialog, "OK");
        await Until(() => Status(window) == "Converted to a table.");

        // The table hangs before paragraph 1, the first paragraph after it, since before stays as
        // paragraph 0.
        var table = view.Editor.Document.Paragraphs[1].TableBefore!;
        Assert.Equal((2, 2), (table.Rows.Count, table.Rows[0].Cells.Count));
        // The caret's cell must be the same object as the table's first cell.
        Assert.Same(table.Rows[0].Cells[0], view.Editor.Cell);
        window.Close();
    });

    [Fact]
    public Task EndnoteFromTheMenuTakesTheTyping() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Insert", "Endnote");
        // Typing straight after the menu job must go into the new note, not into the body.
        window.KeyTextInput("tide");

        var mark = view.Editor.Document.Paragraphs[0].Runs.Single(r => r.Kind == RunKind.FootnoteRef);
        Assert.True(mark.Note!.IsEndnote);
        // Only the end of the note's first paragraph is checked, for the typed word.
        Assert.EndsWith("tide", mark.Note.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task SceneBreakPutsTheOrnamentBetweenTheScenes() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("first scene", "second scene");
        // Offset 11 is the end of first scene.
        view.Editor.SetSelection(new DocPosition(0, 11), new DocPosition(0, 11));

        Choose(window, "Insert", "Scene Break");
        var dialog = await DialogAsync<Window>(window);
        dialog.GetLogicalDescendants().OfType<RadioButton>().First().IsChecked = true;
        Click(dialog, "Insert");
        // The ornament becomes a paragraph of its own, so the count goes from 2 to 3.
        await Until(() => view.Editor.Document.Paragraphs.Count == 3);

        Assert.Equal(["first scene", "* * *", "second scene"], view.Editor.Document.Paragraphs.Select(p => p.Text));
        window.Close();
    });

    [Fact]
    public Task APicturePutInPushesTheTextBelowItDown() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("a gull on the pier", "after");
        // Offset 18 is the end of a gull on the pier.
        view.Editor.SetSelection(new DocPosition(0, 18), new DocPosition(0, 18));
        // A bitmap of 160 × 120 pixels at 96 DPI is 120 × 72 / 96 = 90 points tall, the height
        // that the layout checks below use.
        var png = new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(160, 120), new Avalonia.Vector(96, 96));
        using var bytes = new MemoryStream();
        png.Save(bytes);

        // What Insert ▸ Picture does with the file picked (the headless platform has no picker).
        view.Editor.InsertImage(new ImageData { Bytes = bytes.ToArray(), ContentType = "image/png" });

        var lines = view.Layout.Pages[0].Lines;
        // The picture's line is the one in paragraph 0 that is at least 90 high.
        var picture = lines.Single(l => l.ParagraphIndex == 0 && l.Height >= 90);
        // The next paragraph's line must start at or below the picture's bottom edge.
        Assert.True(lines.Single(l => l.ParagraphIndex == 1).Top >= picture.Top + 90, "the text after the picture is drawn over it");
        window.Close();
    });

    [Fact]
    public Task SymbolByItsCodeGoesInAtTheCaret() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Insert", "Symbol");
        var dialog = await DialogAsync<Window>(window);
        Box(dialog).Text = "U+2014";
        Click(dialog, "Insert");
        // No caret is set, so the symbol is expected before the existing text.
        await Until(() => view.Editor.Document.Paragraphs[0].Text.StartsWith('—'));

        Assert.Equal("—harbour lights", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task HyperlinkLinksTheSelectedWords() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");
        // Offsets 0 to 7 select the word harbour.
        view.Editor.SetSelection(new DocPosition(0, 0), new DocPosition(0, 7));

        Choose(window, "Insert", "Hyperlink");
        var dialog = await DialogAsync<Window>(window);
        // The second text box takes the address.
        Box(dialog, 1).Text = "https://example.org/harbour";
        Click(dialog, "OK");
        await Until(() => view.Editor.HyperlinkAtCaret() != null);

        var runs = view.Editor.Document.Paragraphs[0].Runs;
        // The linked runs, joined, must spell exactly harbour, so lights stays unlinked.
        Assert.Equal("harbour", string.Concat(runs.Where(r => r.Format.Hyperlink == "https://example.org/harbour").Select(r => r.Text)));
        window.Close();
    });

    [Fact]
    public Task BookmarkAddedIsListedAndABadNameIsRefused() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Insert", "Bookmark");
        var dialog = await DialogAsync<Window>(window);
        // A name that starts with a digit must be refused, leaving no bookmark.
        Box(dialog).Text = "2harbour";
        Click(dialog, "Add");
        Assert.Empty(view.Editor.Bookmarks());
        Box(dialog).Text = "harbour";
        Click(dialog, "Add");

        Assert.Equal("harbour", Assert.Single(view.Editor.Bookmarks()).Name);
        // The dialog's own list must show the one bookmark too.
        Assert.Single(dialog.GetLogicalDescendants().OfType<ListBox>().Single().ItemsSource!.Cast<string>());
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task CrossReferenceToAHeadingReadsItsText() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("Tides", "as told in ");
        // Styles the first paragraph as a heading directly so that it can be referenced.
        view.Editor.Document.Paragraphs[0].StyleId = "Heading1";
        view.Editor.SetSelection(new DocPosition(1, 11), new DocPosition(1, 11));

        Choose(window, "Insert", "Fields", "Cross-reference");
        var dialog = await DialogAsync<Window>(window);
        // The first combo box is set to index 1; the assertions below expect a reference to the
        // heading.
        dialog.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        Click(dialog, "Insert");
        // The heading gets a hidden _Ref bookmark for the field to point at.
        await Until(() => view.Editor.Document.Paragraphs[1].Runs.Any(r => r.InField != null));

        var field = view.Editor.Document.Paragraphs[1].Runs.First(r => r.InField != null).InField!;
        Assert.StartsWith("REF _Ref", field.Instruction);
        // Updating the fields replaces the field's shown text with the heading's, giving as told
        // in Tides.
        view.Editor.UpdateFields(true);
        Assert.Equal("as told in Tides", view.Editor.Document.Paragraphs[1].Text);
        window.Close();
    });

    [Fact]
    public Task PageNumberFieldShowsThePageNumber() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("page ");
        view.Editor.SetSelection(new DocPosition(0, 5), new DocPosition(0, 5));

        Choose(window, "Insert", "Fields", "Page Number Field");
        // UpdateFields(true) works out the field's result; on this one-page document PAGE shows 1.
        view.Editor.UpdateFields(true);

        Assert.Equal("PAGE", view.Editor.Document.Paragraphs[0].Runs.Last().InField?.Instruction);
        Assert.Equal("page 1", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task FieldDialogInsertsTheChosenField() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("harbour lights");

        Choose(window, "Insert", "Fields", "Field…");
        var dialog = await DialogAsync<Window>(window);
        var list = dialog.GetLogicalDescendants().OfType<ListBox>().First();
        // Picks the entry by its label; the field it inserts is expected to be NUMPAGES.
        list.SelectedIndex = list.ItemsSource!.Cast<string>().ToList().FindIndex(l => l == "Number of pages");
        Click(dialog, "Insert");
        await Until(() => view.Editor.Document.Paragraphs[0].Runs.Any(r => r.InField != null));

        Assert.Equal("NUMPAGES", view.Editor.Document.Paragraphs[0].Runs.First(r => r.InField != null).InField!.Instruction);
        window.Close();
    });

    [Fact]
    public Task DateAndTimeIsoTypesTodaysDate() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("");

        Choose(window, "Insert", "Date and Time", "ISO date");

        // Compared with today's date in the yyyy-MM-dd form.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task CaptionNumbersTheFigure() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("a gull on the pier");

        Choose(window, "Insert", "Contents and References", "Caption");
        var dialog = await DialogAsync<CaptionDialog>(window);
        // The typed text follows the label and number, giving Figure 1: gull.
        Box(dialog).Text = ": gull";
        Click(dialog, "OK");
        // The caption arrives as a new paragraph, so the count goes from 1 to 2.
        await Until(() => view.Editor.Document.Paragraphs.Count == 2);

        Assert.Contains(view.Editor.Document.Paragraphs, p => p.Text == "Figure 1: gull");
        window.Close();
    });

    [Fact]
    public Task TableOfFiguresListsTheCaptions() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("", "a gull on the pier");
        view.Editor.SetSelection(new DocPosition(1, 18), new DocPosition(1, 18));
        // Adds the caption through the editor, then moves the caret to the empty first paragraph,
        // where the table goes.
        view.Editor.InsertCaption("Figure", ": gull", false);
        view.Editor.SetSelection(new DocPosition(0, 0), new DocPosition(0, 0));

        Choose(window, "Insert", "Contents and References", "Table of Figures");
        var dialog = await DialogAsync<TableOfFiguresDialog>(window);
        Click(dialog, "OK");
        await Until(() => Status(window) == "Inserted the table of figures.");

        // Exactly one paragraph holds the generated list, and its entries must include the
        // caption.
        var list = view.Editor.Document.Paragraphs.Single(p => p.TocField != null).TocField!;
        Assert.Contains(list.Generated, e => e.Text.StartsWith("Figure 1: gull"));
        // The page is drawn before the test ends: a leader drawn when the session resets finds the
        // bundled fonts gone.
        Render();
        window.Close();
    });

    [Fact]
    public Task ContentsListsTheHeadingsWithTheirPages() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("", "Tides", "the sea");
        // Paragraph 1 becomes the heading, and the empty paragraph 0 takes the contents.
        view.Editor.Document.Paragraphs[1].StyleId = "Heading1";
        view.Editor.SetSelection(new DocPosition(0, 0), new DocPosition(0, 0));

        Choose(window, "Insert", "Contents and References", "Table of Contents");
        var dialog = await DialogAsync<Window>(window);
        Click(dialog, "Insert");
        await Until(() => view.Editor.Document.Paragraphs.Any(p => p.TocField != null));

        var contents = view.Editor.Document.Paragraphs.Single(p => p.TocField != null).TocField!;
        // The entry starts with the heading's text and ends with its page, 1.
        Assert.Contains(contents.Generated, e => e.Text.StartsWith("Tides") && e.Text.EndsWith("1"));
        Render();
        window.Close();
    });

    [Fact]
    public Task IndexGathersTheMarkedEntries() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("the gulls", "");
        // Offsets 4 to 9 select gulls in the gulls.
        view.Editor.SetSelection(new DocPosition(0, 4), new DocPosition(0, 9));
        Choose(window, "Insert", "Contents and References", "Mark Index Entry");
        var mark = await DialogAsync<Window>(window);
        Click(mark, "Mark");
        // The mark dialog is closed before the caret moves to the empty second paragraph, where
        // the index goes.
        mark.Close();
        view.Editor.SetSelection(new DocPosition(1, 0), new DocPosition(1, 0));

        Choose(window, "Insert", "Contents and References", "Index");
        var dialog = await DialogAsync<Window>(window);
        Click(dialog, "OK");
        await Until(() => Status(window) == "Inserted the index.");

        // Of the paragraphs holding a generated field, the index is the one with IsIndex set.
        var index = view.Editor.Document.Paragraphs.Single(p => p.TocField is { IsIndex: true }).TocField!;
        Assert.Contains(index.Generated, e => e.Text.StartsWith("gulls"));
        window.Close();
    });

    [Fact]
    public Task CitationCitesTheChosenSourceAtThePage() => Run(async () =>
    {
        var (window, view, _) = await OpenAsync("as shown ");
        // Builds a one-source bibliography in the Office bibliography namespace, tagged Carson51.
        XNamespace b = "http://schemas.openxmlformats.org/officeDocument/2006/bibliography";
        view.Editor.SetSources(new XElement(b + "Sources", new XElement(b + "Source",
            new XElement(b + "Tag", "Carson51"), new XElement(b + "SourceType", "Book"),
            new XElement(b + "Title", "The Sea Around Us"), new XElement(b + "Year", "1951"),
            new XElement(b + "Author", new XElement(b + "Author", new XElement(b + "NameList",
                new XElement(b + "Person", new XElement(b + "Last", "Carson"), new XElement(b + "First", "Rachel"))))))), null);
        view.Editor.SetSelection(new DocPosition(0, 9), new DocPosition(0, 9));

        Choose(window, "Insert", "Contents and References", "Insert Citation");
        var dialog = await DialogAsync<InsertCitationDialog>(window);
        // The first text box takes the page, 12, which appears as \p 12 in the field and as p. 12
        // in the text.
        Box(dialog).Text = "12";
        Click(dialog, "Insert");
        // The page shows the citation in the style's words once the dialog has gone.
        await Until(() => view.Editor.Document.Paragraphs[0].Text != "as shown (Carson51)");

        Assert.StartsWith("CITATION Carson51 \\p 12", view.Editor.Document.Paragraphs[0].Runs.First(r => r.InField != null).InField!.Instruction);
        // The source's author and year are expected to fill the citation as (Carson, 1951, p. 12).
        Assert.Equal("as shown (Carson, 1951, p. 12)", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task EnterInTheCitationDialogWithNoSourceLeavesItOpen() => Run(async () =>
    {
        var (window, _, _) = await OpenAsync("as shown ");
        Choose(window, "Insert", "Contents and References", "Insert Citation");
        var dialog = await DialogAsync<InsertCitationDialog>(window);
        // Focus goes to the text box so that Enter reaches the dialog as typed input.
        Box(dialog).Focus();
        dialog.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        // Gives the dialog time to close, in case Enter closes it.
        await Task.Delay(300);
        Assert.True(dialog.IsVisible, "Enter closed the dialog before it could say a source is needed");
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task DropCapSetsTheFirstLetterLarge() => Run(async () =>
    {
        // The long paragraph gives the letter at least three lines to sit beside.
        var (window, view, _) = await OpenAsync("Once upon a tide the gulls came back to the harbour and stayed there all winter long, "
            + "crying over the boats and the nets and the old stone pier, and nobody in the town could remember a year "
            + "when they had stayed so late or made so much noise about it.");

        Choose(window, "Format", "Drop Cap");
        var dialog = await DialogAsync<Window>(window);
        // The second radio button is expected to give the drop kind, asserted below as drop over 3
        // lines.
        dialog.GetLogicalDescendants().OfType<RadioButton>().ElementAt(1).IsChecked = true;
        Click(dialog, "OK");
        await Until(() => view.Editor.DropCapHere() != null);

        Assert.Equal(("drop", 3), (view.Editor.DropCapHere()!.Value.kind, view.Editor.DropCapHere()!.Value.lines));
        // The letter, lowered by its position, stands on the baseline of the third line beside it.
        var cap = view.Layout.Pages[0].FrameLines.Single(l => l.DropCapOf != null);
        var beside = view.Layout.Pages[0].Lines.Where(l => ReferenceEquals(l.Paragraph, cap.DropCapOf)).ToList();
        // Position is the cap run's vertical offset, negated here to give how far the letter is
        // lowered; a missing value counts as 0.
        var lowered = -(cap.Paragraph.Runs[0].Format.Position ?? 0);
        // beside[2] is the third line, and the cap's lowered baseline must be within 1.5 of that
        // line's baseline.
        Assert.InRange(cap.Baseline + lowered - beside[2].Baseline, -1.5, 1.5);
        window.Close();
    });
}
