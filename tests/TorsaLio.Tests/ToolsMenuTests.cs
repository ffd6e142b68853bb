/*
 * Drives the main window's menus in the headless session. Each test opens a window on the
 * paragraphs given to WindowTests.OpenAsync, picks a menu entry, and finds the dialog that opens.
 * It then sets that dialog's controls and clicks its buttons. Finally it checks the document
 * model, the status text or the texts the dialog shows. Item, Select and Texts are the shared
 * helpers for reaching a menu entry, placing the selection and reading a window's text blocks.
 */
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using TorsaLio.Editing;
using TorsaLio.Io.Docx;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;
using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The Review, Tools and Publish menus and the File menu's other jobs, each run as a reader runs it.</summary>
[Collection("headless")]
public sealed class ToolsMenuTests
{
    /// <summary>
    /// Each name in the path is looked up among the current level's MenuItems. An exact header
    /// match wins, and only when there is none does the first header that begins with the name
    /// (ordinal) count. First throws when neither matches, so a wrong path fails at the lookup
    /// rather than at a later assertion.
    /// </summary>
    static MenuItem Item(Window window, params string[] path)
    {
        // Exact headers where a prefix would stand for two items ("Table…" and the "Table" submenu).
        ItemsControl at = window.FindControl<Menu>("MainMenu")!;
        // The walk starts at the Menu, which is an ItemsControl but not a MenuItem, so the path
        // needs at least one name for the cast below to succeed.
        foreach (var name in path)
            at = at.Items.OfType<MenuItem>().FirstOrDefault(m => WindowTests.HeaderText(m) == name)
                ?? at.Items.OfType<MenuItem>().First(m => WindowTests.HeaderText(m).StartsWith(name, StringComparison.Ordinal));
        return (MenuItem)at;
    }

    /// <summary>
    /// Positions are (paragraph index, character offset). Equal ends, as in Select(view, 0, 12, 0,
    /// 12), give an empty selection at offset 12 of the first paragraph.
    /// </summary>
    static void Select(DocumentView view, int p0, int o0, int p1, int o1) =>
        view.Editor.SetSelection(new DocPosition(p0, o0), new DocPosition(p1, o1));

    /// <summary>
    /// Logical descendants reach the text blocks inside the window's content. A null Text becomes
    /// "", so the Contains and StartsWith checks made on these strings never meet null.
    /// </summary>
    static IEnumerable<string> Texts(Window w) =>
        w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    [Fact]
    public Task SpellingChangesTheUnknownWordToTheSuggestion() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("the sea is quiet tonigth");

        WindowTests.Choose(window, "Tools", "Spelling");
        var dialog = await WindowTests.DialogAsync<SpellingDialog>(window);
        // Change is clicked only once the dialog shows the unknown word "tonigth", so the click
        // acts on that word.
        await WindowTests.Until(() => Texts(dialog).Contains("tonigth"));
        WindowTests.Click(dialog, "Change");

        // The whole sentence is compared, so this also proves that no other word was touched. The
        // completion message shows the check then found nothing more.
        Assert.Equal("the sea is quiet tonight", view.Editor.Document.Paragraphs[0].Text);
        Assert.Contains("Spelling check complete.", Texts(dialog));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task ThesaurusReplacesTheWordWithTheSynonymChosen() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("the sea is quiet tonight");
        // Offset 12 falls inside "quiet" (q is at offset 11, the word ends before offset 16). The
        // expected text below shows the whole word around the caret being replaced.
        Select(view, 0, 12, 0, 12);

        WindowTests.Choose(window, "Review", "Thesaurus");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
        // The expected synonym is read from the list's second entry, trimmed and passed through
        // StripMeaning, so the assertion follows whatever the thesaurus offers. Index 1 here
        // matches the SelectedIndex set next.
        var synonym = ThesaurusDialog.StripMeaning(((IEnumerable<string>)list.ItemsSource!).ElementAt(1).Trim());
        list.SelectedIndex = 1;
        WindowTests.Click(dialog, "Replace");

        Assert.Equal($"the sea is {synonym} tonight", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task PunctuationTakesTheSpaceBeforeTheComma() => WindowTests.Run(async () =>
    {
        // "pier , said" holds a space before the comma, which is what the dialog's "space stands
        // before" finding refers to.
        var (window, view, _) = await WindowTests.OpenAsync("gulls over the pier , said he");

        WindowTests.Choose(window, "Tools", "Punctuation");
        var dialog = await WindowTests.DialogAsync<PunctuationDialog>(window);
        await WindowTests.Until(() => Texts(dialog).Any(t => t.Contains("space stands before")));
        WindowTests.Click(dialog, "Change");

        Assert.Equal("gulls over the pier, said he", view.Editor.Document.Paragraphs[0].Text);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task HyphenationTurnsAutomaticHyphenationOn() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "Tools", "Hyphenation");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        // The first check box in the dialog is the one turned on here; the document's
        // AutoHyphenation flag then shows it took effect.
        dialog.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
        WindowTests.Click(dialog, "OK");
        await WindowTests.Until(() => view.Editor.Document.AutoHyphenation);

        Assert.True(view.Editor.IsDirty);
        Assert.StartsWith("Hyphenating with the", WindowTests.Status(window));
        window.Close();
    });

    [Fact]
    public Task DictionariesListTheLanguagesInstalled() => WindowTests.Run(async () =>
    {
        var (window, _, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "Review", "Dictionaries");
        var dialog = await WindowTests.DialogAsync<Window>(window);

        // Only the start of the line is matched, so the test needs an en-US spelling dictionary to
        // be listed.
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => (t.Text ?? "").StartsWith("en-US — spelling"));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task AWordAddedToTheWordListIsNoLongerMisspelled() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("the quay at Brixwold");
        // The word must first come back as misspelled (a non-empty result), so the empty result
        // after Add and OK shows that the word list changed it.
        Assert.NotEmpty(view.SpellChecker.Check("Brixwold"));

        WindowTests.Choose(window, "Tools", "Word List");
        var dialog = await WindowTests.DialogAsync<WordListDialog>(window);
        dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = "Brixwold";
        WindowTests.Click(dialog, "Add");
        WindowTests.Click(dialog, "OK");

        Assert.Empty(view.SpellChecker.Check("Brixwold"));
        window.Close();
    });

    [Fact]
    public Task WordCountCountsTheWordsAndTheSelection() => WindowTests.Run(async () =>
    {
        // Two paragraphs of four words each give "Words: 8".
        var (window, view, _) = await WindowTests.OpenAsync("the sea is quiet", "gulls over the pier");
        // Offsets 0 to 5 of the second paragraph cover "gulls": one word, five characters.
        Select(view, 1, 0, 1, 5);

        WindowTests.Choose(window, "Tools", "Word Count");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        var text = string.Join("\n", Texts(dialog));

        Assert.Contains("Words: 8", text);
        Assert.Contains("Paragraphs: 2", text);
        Assert.Contains("Selected: 1 words, 5 characters", text);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task SortPutsTheSelectedParagraphsInOrder() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("pier", "harbour", "anchor");
        // The selection runs from the start of "pier" to offset 3 of "anchor", so it touches all
        // three paragraphs and all three are sorted.
        Select(view, 0, 0, 2, 3);

        // The Sort entry sits under the exact "Table" submenu, and its Command is run directly.
        Item(window, "Insert", "Table", "Sort").Command!.Execute(null);
        var dialog = await WindowTests.DialogAsync<Window>(window);
        WindowTests.Click(dialog, "OK");
        await WindowTests.Until(() => WindowTests.Status(window) == "Sorted.");

        Assert.Equal(["anchor", "harbour", "pier"], view.Editor.Document.Paragraphs.Select(p => p.Text));
        window.Close();
    });

    [Fact]
    public Task SortInATableGoesByTheColumnChosen() => WindowTests.Run(async () =>
    {
        // Each paragraph holds one tab, so conversion gives three rows of two cells. The second
        // column holds 3, 2 and 1.
        var (window, view, _) = await WindowTests.OpenAsync("Port\t3", "Dover\t2", "Calais\t1");
        Select(view, 0, 0, 2, 3);
        Item(window, "Insert", "Table", "Convert Text to Table").Command!.Execute(null);
        var convert = await WindowTests.DialogAsync<Window>(window);
        WindowTests.Click(convert, "OK");   // tabs part the cells
        // A converted table hangs on the paragraph that follows it, through TableBefore.
        await WindowTests.Until(() => view.Editor.Document.Paragraphs.Any(p => p.TableBefore != null));
        var table = view.Editor.Document.Paragraphs.First(p => p.TableBefore != null).TableBefore!;
        // "Dover" in row 1 shows the rows keep the paragraph order before the sort.
        Assert.Equal("Dover", table.Rows[1].Cells[0].Paragraphs[0].Text);
        // The caret goes into the first cell so that Sort works on the table rather than on body
        // paragraphs.
        view.Editor.SetCaret(new EditContext(table.Rows[0].Cells[0]), new DocPosition(0, 0));

        Item(window, "Insert", "Table", "Sort").Command!.Execute(null);
        var dialog = await WindowTests.DialogAsync<Window>(window);
        dialog.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;   // Column 2
        WindowTests.Click(dialog, "OK");
        await WindowTests.Until(() => WindowTests.Status(window) == "Sorted.");

        // The header row stays; the rest go by the second column's numbers.
        Assert.Equal(["Port", "Calais", "Dover"], table.Rows.Select(r => r.Cells[0].Paragraphs[0].Text));
        window.Close();
    });

    [Fact]
    public Task ANewCommentIsAddedOnTheSelectedWords() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("gulls over the pier");
        // Offsets 0 to 5 cover "gulls", the words the comment is attached to.
        Select(view, 0, 0, 0, 5);

        WindowTests.Choose(window, "Review", "New Comment");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "terns, surely";
        WindowTests.Click(dialog, "OK");
        await WindowTests.Until(() => view.Editor.Document.Comments.Count == 1);

        Assert.Equal("terns, surely", view.Editor.Document.Comments[0].Text);
        Assert.Equal("Comment added.", WindowTests.Status(window));
        window.Close();
    });

    [Fact]
    public Task ACommentRepliedToAndMarkedDoneIsDeletedWithItsReply() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("gulls over the pier");
        Select(view, 0, 0, 0, 5);
        WindowTests.Choose(window, "Review", "New Comment");
        var ask = await WindowTests.DialogAsync<Window>(window);
        ask.GetLogicalDescendants().OfType<TextBox>().Single().Text = "terns, surely";
        WindowTests.Click(ask, "OK");
        await WindowTests.Until(() => view.Editor.Document.Comments.Count == 1);
        // Offset 2 is inside the commented "gulls", so the reply and the later Done act on that
        // comment.
        Select(view, 0, 2, 0, 2);

        WindowTests.Choose(window, "Review", "Reply to the Comment");
        var reply = await WindowTests.DialogAsync<Window>(window);
        reply.GetLogicalDescendants().OfType<TextBox>().Single().Text = "gulls, I checked";
        WindowTests.Click(reply, "OK");
        await WindowTests.Until(() => view.Editor.Document.Comments.Count == 2);
        // The reply is the second comment, and its ParentId names the first comment's Id.
        Assert.Equal(view.Editor.Document.Comments[0].Id, view.Editor.Document.Comments[1].ParentId);

        WindowTests.Choose(window, "Review", "Mark Comment as Done");
        // Done is checked on the parent only. Deleting all resolved comments is expected to take
        // the reply with it, leaving none.
        Assert.True(view.Editor.Document.Comments[0].Done);
        WindowTests.Choose(window, "Review", "Delete All Resolved");
        var sure = await WindowTests.DialogAsync<Window>(window);
        WindowTests.Click(sure, "Yes");
        await WindowTests.Until(() => view.Editor.Document.Comments.Count == 0);

        // Removing the comments leaves the paragraph's text as it was.
        Assert.Equal("gulls over the pier", view.Editor.Document.Paragraphs[0].Text);
        window.Close();
    });

    [Fact]
    public Task AccessibilityCheckNamesWhatAScreenReaderMisses() => WindowTests.Run(async () =>
    {
        var (window, _, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "Review", "Check Accessibility");
        var dialog = await WindowTests.DialogAsync<Window>(window);

        // The document opened here has been given no title, which is what the expected "no title"
        // finding refers to.
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => (t.Text ?? "").Contains("no title"));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task PropertiesKeepTheTitleGiven() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "File", "Properties");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        // The first text box in the Properties dialog is the title field; the window turning dirty
        // marks the change as applied.
        dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = "Harbour Lights";
        WindowTests.Click(dialog, "OK");
        await WindowTests.Until(() => view.Editor.IsDirty);

        Assert.Equal("Harbour Lights", view.Editor.Document.Info.Title);
        window.Close();
    });

    [Fact]
    public Task PrintSaysWhenNoPrinterIsThere() => WindowTests.Run(async () =>
    {
        var (window, _, _) = await WindowTests.OpenAsync("harbour lights");

        // The header is matched with its ellipsis, as the menu shows it.
        WindowTests.Choose(window, "File", "Print…");
        var dialog = await WindowTests.DialogAsync<Window>(window);

        // The test expects the headless session to offer no printer, so the dialog reports that
        // instead of printing.
        Assert.Contains(Texts(dialog), t => t.Contains("No printer"));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task PublishingDestinationSetsThePagesToTheTrim() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "Publish", "Publishing Destination");
        var dialog = await WindowTests.DialogAsync<PublishDialog>(window);
        // The trim sizes are in the dialog's second combo box.
        var trims = dialog.GetLogicalDescendants().OfType<ComboBox>().ElementAt(1);
        // FindIndex gives -1 when no entry names 6 × 9 in, which leaves nothing chosen and fails
        // the page-width check.
        trims.SelectedIndex = ((IEnumerable<string>)trims.ItemsSource!).ToList().FindIndex(t => t.Contains("(6 × 9 in)"));
        WindowTests.Click(dialog, "Apply Formatting");
        await WindowTests.Until(() => view.Editor.IsDirty);

        // 6 inches at 72 points per inch is 432 points, compared to one decimal place.
        Assert.Equal(6 * 72, view.Editor.Document.FinalSection.PageWidth, 1);
        Assert.Contains(Texts(dialog), t => t.StartsWith("Formatted for"));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task LargePrintSetsTheBodyInSixteenPoint() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "Publish", "Large Print");
        var dialog = await WindowTests.DialogAsync<LargePrintDialog>(window);
        WindowTests.Click(dialog, "Apply");
        await WindowTests.Until(() => view.Editor.IsDirty);

        // Large Print is expected to record a 16-point body size on the document.
        Assert.Equal(16, view.Editor.Document.LargePrintSize);
        Assert.Contains(Texts(dialog), t => t.StartsWith("Large print edition:"));
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task BookPagesPutATitlePageBeforeTheText() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "Insert", "Front and Back Matter");
        var dialog = await WindowTests.DialogAsync<BookPagesDialog>(window);
        dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = "Tidewater";
        WindowTests.Click(dialog, "Insert");
        await WindowTests.Until(() => view.Editor.IsDirty);

        var texts = view.Editor.Document.Paragraphs.Select(p => p.Text).ToList();
        // "Tidewater" must be present (index 0 or more, captured as at) and come before "harbour
        // lights". If "harbour lights" is missing its index is -1 and the check fails.
        Assert.True(texts.IndexOf("Tidewater") is >= 0 and var at && at < texts.IndexOf("harbour lights"));
        window.Close();
    });

    [Fact]
    public Task PrintPreviewShowsThePagesAsLaidOut() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights", "gulls over the pier");
        // The caret at the start of the second paragraph makes the page break put "gulls over the
        // pier" on a second page. Because Assert.Contains is given a string and a collection, one
        // text block must read exactly "of 2".
        Select(view, 1, 0, 1, 0);
        WindowTests.Choose(window, "Insert", "Page Break");

        WindowTests.Choose(window, "File", "Print Preview");
        var preview = await WindowTests.DialogAsync<PrintPreviewWindow>(window);

        Assert.Contains("of 2", Texts(preview));
        preview.Close();
        window.Close();
    });

    [Fact]
    public Task ReadAloudReadsToTheEndThroughSpeechDispatcher() => WindowTests.Run(async () =>
    {
        // Speech Dispatcher's address variable points the window at a socket that answers its wire
        // protocol (SSIP), so reading needs no sound and no daemon.
        var socketPath = Path.Combine(Directory.CreateTempSubdirectory("torsalio-ssip-").FullName, "speechd.sock");
        // A Unix-domain stream socket bound at the temporary path, with a backlog of one, stands
        // in for the speech daemon. Only one client is accepted.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen(1);
        // The background thread adds what it is sent to this list while the test reads it, so both
        // sides lock it.
        var spoken = new List<string>();
        // The task is not awaited. Its loop ends when ReadLine returns null, that is, when the
        // client closes the connection.
        _ = Task.Run(() =>
        {
            using var client = listener.Accept();
            using var stream = new NetworkStream(client);
            using var reader = new StreamReader(stream);
            // Replies end in CRLF and are flushed on each write, so every answer reaches the
            // client at once.
            using var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
            int message = 0;
            while (reader.ReadLine() is { } line)
            {
                // After SPEAK the server gives the receiving-data reply and collects lines until a
                // lone ".". It then queues the message under a new number and, after a pause,
                // sends the END events for that number.
                if (line == "SPEAK")
                {
                    writer.WriteLine("230 OK RECEIVING DATA");
                    while (reader.ReadLine() is { } data && data != ".") lock (spoken) spoken.Add(data);
                    writer.Write($"225-{++message}\r\n225 OK MESSAGE QUEUED\r\n");
                    Thread.Sleep(100);   // the events of a message come after its reply
                    writer.Write($"702-{message}\r\n702-1\r\n702 END\r\n");
                }
                else writer.WriteLine(line.StartsWith("SET SELF CLIENT_NAME") ? "208 OK" : line.StartsWith("SET SELF NOTIFICATION") ? "220 OK"
                    : line.StartsWith("SET SELF OUTPUT_MODULE") ? "216 OK" : line.StartsWith("SET SELF") ? "203 OK" : "300 ERR UNKNOWN");
            }
        });
        // The variable is set before the window is opened and reading starts, and is cleared in
        // finally so later tests do not see it.
        Environment.SetEnvironmentVariable("SPEECHD_ADDRESS", "unix_socket:" + socketPath);
        try
        {
            var (window, _, _) = await WindowTests.OpenAsync("harbour lights", "gulls over the pier");

            WindowTests.Choose(window, "Review", "Read Aloud");
            await WindowTests.Until(() => WindowTests.Status(window) == "Read to the end of the document.");

            // The status only shows that reading finished; the spoken text is checked here under
            // the same lock the server thread uses.
            lock (spoken) Assert.Contains(spoken, l => l.Contains("gulls over the pier"));
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("SPEECHD_ADDRESS", null); }
    });

    [Fact]
    public Task PictureDescriptionsGiveThePictureItsAltText() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");
        // A 1×1 PNG.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        // The picture is given a 72 × 72 point size and inserted at the caret.
        var image = new ImageData { Bytes = png, ContentType = "image/png", WidthPt = 72, HeightPt = 72 };
        view.Editor.InsertImage(image);

        WindowTests.Choose(window, "Review", "Picture Descriptions");
        var dialog = await WindowTests.DialogAsync<PictureListDialog>(window);
        // There is one picture, so the dialog shows a single description box.
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "A lighthouse at dusk";
        WindowTests.Click(dialog, "Apply");
        await WindowTests.Until(() => WindowTests.Status(window) == "1 picture changed.");

        // PictureList.Collect reads the description back from the document model rather than from
        // the dialog.
        Assert.Equal("A lighthouse at dusk", PictureList.Collect(view.Editor.Document).Single().Description);
        window.Close();
    });

    [Fact]
    public Task NewFromThemeStartsADocumentWithTheThemesPages() => WindowTests.Run(async () =>
    {
        // A theme document with a 6 × 9 inch page is saved under the name Tideline in the theme
        // folder, where New from Theme lists it.
        var look = Document.CreateNew();
        look.FinalSection.PageWidth = 6 * 72;
        look.FinalSection.PageHeight = 9 * 72;
        var themeFile = Path.Combine(SeriesTheme.Folder, SeriesTheme.FileNameFor("Tideline"));
        SeriesTheme.Save(look, themeFile);
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "File", "New from Theme");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        var list = dialog.GetLogicalDescendants().OfType<ListBox>().Single();
        // The theme is chosen by its listed name; IndexOf gives -1 if it is not listed.
        list.SelectedIndex = ((IEnumerable<string>)list.ItemsSource!).ToList().IndexOf("Tideline");
        WindowTests.Click(dialog, "New Document");
        await WindowTests.Until(() => WindowTests.Status(window) == "A new document in the theme Tideline.");

        // The new document has no file path, so it is not tied to the theme file.
        Assert.Null(view.Editor.Document.FilePath);
        Assert.Equal(6 * 72, view.Editor.Document.FinalSection.PageWidth, 1);
        window.Close();
        // The theme file this test saved is removed.
        File.Delete(themeFile);
    });

    [Fact]
    public Task RecoverUnsavedWorkOpensTheKeptCopyWithoutADestination() => WindowTests.Run(async () =>
    {
        // CreateEmpty's paragraphs are cleared so that the kept copy holds just "the lost
        // chapter".
        var lost = Document.CreateEmpty();
        lost.Paragraphs.Clear();
        lost.Paragraphs.Add(new Paragraph("the lost chapter", "Normal"));
        // The folder is created first so that DocxWriter can write the copy at the path Recovery
        // gives for it.
        Directory.CreateDirectory(Recovery.Folder);
        var kept = Recovery.PathFor(lost, "Lost");
        DocxWriter.Write(lost, kept);
        var (window, view, _) = await WindowTests.OpenAsync("harbour lights");

        WindowTests.Choose(window, "File", "Recover Unsaved Work");
        var dialog = await WindowTests.DialogAsync<Window>(window);
        // The first listed copy is recovered. The wait that follows shows it is this test's copy
        // once its paragraph opens.
        dialog.GetLogicalDescendants().OfType<ListBox>().Single().SelectedIndex = 0;
        WindowTests.Click(dialog, "Recover it");
        await WindowTests.Until(() => view.Editor.Document.Paragraphs[0].Text == "the lost chapter");

        // A copy: a plain Save asks where it goes.
        Assert.Null(view.Editor.Document.FilePath);
        Assert.StartsWith("Recovered a copy", WindowTests.Status(window));
        window.Close();
        // The kept copy is cleared so the recovery folder no longer lists it.
        Recovery.Clear(kept);
    });

    [Fact]
    public Task SortAndConvertSayWhyWhenTheSelectionCannotTakeThem() => WindowTests.Run(async () =>
    {
        var (window, view, _) = await WindowTests.OpenAsync("pier", "harbour");
        // Offsets 0 to 4 cover "pier" alone, a single paragraph.
        Select(view, 0, 0, 0, 4);

        // One paragraph is nothing to sort.
        Item(window, "Insert", "Table", "Sort").Command!.Execute(null);
        var sort = await WindowTests.DialogAsync<Window>(window);
        WindowTests.Click(sort, "OK");
        // The refusal opens as a second owned window next to the sort dialog. Single requires
        // exactly one such window.
        await WindowTests.Until(() => window.OwnedWindows.Any(w => w != sort));
        var refusal = window.OwnedWindows.Single(w => w != sort);
        Assert.Contains(Texts(refusal), t => t.Contains("Select two or more plain paragraphs"));
        refusal.Close();
        // The paragraphs keep their order after the refusal.
        Assert.Equal(["pier", "harbour"], view.Editor.Document.Paragraphs.Select(p => p.Text));

        // Text already in a table cannot become another table.
        Select(view, 0, 0, 1, 3);
        // Both paragraphs are selected, so this conversion succeeds and makes the table that the
        // next attempt starts inside.
        Item(window, "Insert", "Table", "Convert Text to Table").Command!.Execute(null);
        WindowTests.Click(await WindowTests.DialogAsync<Window>(window), "OK");
        await WindowTests.Until(() => view.Editor.Document.Paragraphs.Any(p => p.TableBefore != null));
        var table = view.Editor.Document.Paragraphs.First(p => p.TableBefore != null).TableBefore!;
        // With the caret in the first cell, a second conversion is refused, and the dialog says
        // why.
        view.Editor.SetCaret(new EditContext(table.Rows[0].Cells[0]), new DocPosition(0, 0));
        Item(window, "Insert", "Table", "Convert Text to Table").Command!.Execute(null);
        var inTable = await WindowTests.DialogAsync<Window>(window);
        Assert.Contains(Texts(inTable), t => t.Contains("The cursor is already in a table."));
        inTable.Close();
        window.Close();
    });
}
