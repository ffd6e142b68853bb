/*
 * Tests the engine library directly, without the command-line program: readers and writers for
 * DOCX, RTF, ODT, Markdown, HTML, PDF and EPUB, the Editor and its undo, the Paginator, spelling,
 * citations, hyphenation and licence decoding. Each test works in a fresh temporary folder removed
 * by Dispose. Layout runs on the nested FixedPitch formatter, so line breaks and positions follow
 * from character counts alone. Sample builds the common input, a Heading1 at index 0 followed by
 * long Normal paragraphs, so positions such as DocPosition(1, 21) point into the first body
 * paragraph.
 */
using System.IO.Compression;
using System.Text;
using TorsaLio.Citations;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Io.Epub;
using TorsaLio.Io.Pdf;
using TorsaLio.Layout;
using TorsaLio.Licensing;
using TorsaLio.Model;
using TorsaLio.Spelling;
using TorsaLio.Text;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>One job of the engine per test, each through the engine's own classes.</summary>
// In the window tests' collection: the window's open sets PdfReader.ShowPages too, and it is static.
[Collection("headless")]
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for every test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("torsalio-tests-").FullName;

    /// <summary>
    /// Deleted recursively, with every file a test wrote inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>A heading and body paragraphs, the last ones long enough to wrap.</summary>
    private static Document Sample(int paragraphs = 3)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Sample";
        doc.Paragraphs.Add(new Paragraph("Quiet Harbour", "Heading1"));
        for (int i = 1; i <= paragraphs; i++)
            doc.Paragraphs.Add(new Paragraph($"Paragraph {i} tells of boats that come and go with the tide, of nets mended on the quay and of gulls.", "Normal"));
        return doc;
    }

    private static string[] Texts(Document d) => d.Paragraphs.Select(p => p.Text).Where(t => t.Length > 0).ToArray();

    [Fact]
    public void DocxWrittenAndReadBackKeepsTextAndStyles()
    {
        var doc = Sample();
        DocxWriter.Write(doc, PathOf("a.docx"));
        var back = DocxReader.Read(PathOf("a.docx"));
        Assert.Equal(Texts(doc), Texts(back));
        // The heading's style id must survive the round trip, not only its text.
        Assert.Equal("Heading1", back.Paragraphs[0].StyleId);
    }

    [Fact]
    public void DocxKeepsTheDocumentsLanguageAndAFileWithoutOneTakesTheNewDocumentLanguage()
    {
        var doc = Sample();
        doc.Info.Language = "de-DE";
        DocxWriter.Write(doc, PathOf("de.docx"));
        Assert.Equal("de-DE", DocxReader.Read(PathOf("de.docx")).Info.Language);

        doc.Info.Language = "";
        DocxWriter.Write(doc, PathOf("none.docx"));
        // An empty language is written as none, and a file without one reads back with the default
        // language for new documents.
        Assert.Equal(DocumentInfo.NewDocumentLanguage, DocxReader.Read(PathOf("none.docx")).Info.Language);
    }

    [Fact]
    public void CommentAndTrackingSurviveTheWindowsSave()
    {
        var doc = Sample();
        var ed = new Editor(doc);
        // Offsets 21 to 26 of paragraph 1 select "boats".
        ed.SetSelection(new DocPosition(1, 21), new DocPosition(1, 26));
        Assert.NotNull(ed.AddComment("Which boats?"));
        // Tracking is switched on only so the saved flag can be checked.
        ed.TrackChanges = true;
        // As MainWindow.Save does: the clone is what goes to disk.
        FileFormats.Save(doc.Clone(), PathOf("a.docx"));
        var back = DocxReader.Read(PathOf("a.docx"));
        Assert.Equal("Which boats?", back.Comments.Single().Text);
        // Joining every run that carries a comment id must give exactly the commented word.
        Assert.Equal("boats", string.Concat(back.Paragraphs[1].Runs.Where(r => r.CommentIds?.Count > 0).Select(r => r.Text)));
        Assert.True(back.TrackChanges);
    }

    [Fact]
    public void BookmarkInsideARunIsWrittenAroundItsWord()
    {
        var doc = Sample();
        var ed = new Editor(doc);
        ed.SetSelection(new DocPosition(1, 21), new DocPosition(1, 26));
        Assert.True(ed.InsertBookmark("boats_mark"));
        DocxWriter.Write(doc, PathOf("a.docx"));
        var marks = DocxReader.Read(PathOf("a.docx")).Paragraphs[1].BookmarkMarks;
        Assert.Equal(21, marks.Single(m => m.IsStart).Offset);
        // The start and end marks keep offsets 21 and 26 even though the word lies inside a single
        // run.
        Assert.Equal(26, marks.Single(m => !m.IsStart).Offset);
    }

    [Fact]
    public void UndoAfterMovingABookmarkUpConvertingTextBeforeATableOrJoiningADraftedListRestoresEveryParagraph()
    {
        var doc = Sample();
        var ed = new Editor(doc);
        ed.SetSelection(new DocPosition(2, 0), new DocPosition(2, 9));
        // First bookmark "tide" on "Paragraph" at the start of paragraph 2.
        Assert.True(ed.InsertBookmark("tide"));
        ed.SetSelection(new DocPosition(0, 0), new DocPosition(0, 5));
        // The same name on "Quiet" in the heading moves the bookmark up; undo must restore every
        // paragraph.
        Assert.True(ed.InsertBookmark("tide"));
        ed.Undo();
        Assert.Equal(Texts(Sample()), Texts(doc));

        // A table set before paragraph 2; the caret in paragraph 1 makes the conversion act on
        // text just before that table.
        doc.Paragraphs[2].TableBefore = Table.Simple(1, 2, 200);
        ed.SetSelection(new DocPosition(1, 0), new DocPosition(1, 0));
        Assert.True(ed.ConvertTextToTable(null));
        ed.Undo();
        Assert.Equal(Texts(Sample()), Texts(doc));
        // After undo exactly one table remains, the one set up here.
        Assert.Single(doc.Paragraphs, p => p.TableBefore != null);

        // Two drafted numbered paragraphs, then one of a list of its own that joins them.
        var numbered = Sample(4);
        // Paragraphs 1, 2 and 4 are numbered; only 4 is given list 7, so 1 and 2 are drafted
        // numbering with no list id.
        foreach (int i in new[] { 1, 2, 4 }) numbered.Paragraphs[i].Format.List = ListKind.Number;
        numbered.Paragraphs[4].Format.ListId = 7;
        var list = new Editor(numbered);
        list.SetSelection(new DocPosition(4, 0), new DocPosition(4, 0));
        Assert.True(list.ContinueNumbering());
        list.Undo();
        // Five entries: heading and four body paragraphs; undo must put back the null ids as well
        // as the 7.
        Assert.Equal(new int?[] { null, null, null, null, 7 }, numbered.Paragraphs.Select(p => p.Format.ListId));
    }

    [Fact]
    public void PendingSkipsTheLockBesideAnOpenedCopy()
    {
        // Named as a recovery copy so Pending will consider it.
        var copy = PathOf("Untitled ~0a1b2c3d.recovery.docx");
        DocxWriter.Write(Sample(), copy);
        // Taking the lock writes a "~$" lock file beside the copy, checked next; Pending must
        // still list the copy and nothing else.
        DocumentLock.Acquire(copy);   // as opening the copy where it lies does
        try
        {
            Assert.Contains(Directory.GetFiles(_dir), f => Path.GetFileName(f).StartsWith("~$"));
            Assert.Equal(copy, RecoveryNames.Pending(_dir).Single().FullName);
        }
        finally
        {
            // Released in finally so the lock goes even when an assertion fails.
            DocumentLock.Release(copy);
        }
    }

    [Fact]
    public void RtfIsRead()
    {
        // The group around "bold" limits bold to that word; each \par ends a paragraph.
        File.WriteAllText(PathOf("a.rtf"), @"{\rtf1\ansi{\fonttbl{\f0 Times New Roman;}}\f0\fs24 Plain {\b bold} end.\par Second line.\par}", Encoding.ASCII);
        var doc = FileFormats.Load(PathOf("a.rtf"));
        Assert.Equal(new[] { "Plain bold end.", "Second line." }, Texts(doc));
        Assert.True(doc.Paragraphs[0].Runs.Single(r => r.Text == "bold").Format.Bold);
    }

    [Fact]
    public void RtfKeepsAGroupedPageBreakAFontNamesLetterAndATableThatEndsTheFile()
    {
        // The font name has a hex-escaped letter, {\page} sits inside its own group, and the table
        // row ends the file with no paragraph after it.
        File.WriteAllText(PathOf("b.rtf"), @"{\rtf1\ansi{\fonttbl{\f0 Caf\'e9 Sans;}}\f0 A\par{\page}B\par\trowd\cellx2000\intbl X\cell\row}", Encoding.ASCII);
        var doc = FileFormats.Load(PathOf("b.rtf"));
        Assert.Equal(new[] { "A", "B" }, Texts(doc));
        Assert.True(doc.Paragraphs[1].Format.PageBreakBefore);
        // With nothing after it, the table must still be kept, attached to the last paragraph.
        Assert.Equal("X", doc.Paragraphs.Last().TableBefore!.Rows[0].Cells[0].Paragraphs[0].Text);
    }

    [Fact]
    public void OdtIsRead()
    {
        // The package is built by hand: mimetype first, then content.xml, every entry stored
        // uncompressed.
        using (var zip = ZipFile.Open(PathOf("a.odt"), ZipArchiveMode.Create))
        {
            void Entry(string name, string text)
            {
                using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open());
                w.Write(text);
            }
            Entry("mimetype", "application/vnd.oasis.opendocument.text");
            Entry("content.xml", """
                <?xml version="1.0" encoding="UTF-8"?>
                <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0"
                    xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" office:version="1.3">
                  <office:body><office:text>
                    <text:h text:outline-level="1">Quiet Harbour</text:h>
                    <text:p>Boats come and go.</text:p>
                  </office:text></office:body>
                </office:document-content>
                """);
        }
        var doc = FileFormats.Load(PathOf("a.odt"));
        Assert.Equal(new[] { "Quiet Harbour", "Boats come and go." }, Texts(doc));
        // The level comes from the text:h element's outline level.
        Assert.Equal(1, doc.Styles.OutlineLevel(doc.Paragraphs[0].StyleId));
    }

    [Fact]
    public void MarkdownIsRead()
    {
        File.WriteAllText(PathOf("a.md"), "# Quiet Harbour\n\nBoats *come* and go.\n\n- nets\n- gulls\n");
        var doc = FileFormats.Load(PathOf("a.md"));
        Assert.Equal(new[] { "Quiet Harbour", "Boats come and go.", "nets", "gulls" }, Texts(doc));
        Assert.Equal(1, doc.Styles.OutlineLevel(doc.Paragraphs[0].StyleId));
        Assert.True(doc.Paragraphs[1].Runs.Single(r => r.Text == "come").Format.Italic);
        // The bullet is read through the resolved format, so it may come from the paragraph's
        // style.
        Assert.Equal(ListKind.Bullet, doc.ResolvedParagraphFormat(doc.Paragraphs[2]).Resolve().List);
    }

    [Fact]
    public void HtmlIsRead()
    {
        File.WriteAllText(PathOf("a.html"), "<!DOCTYPE html><html><body><h1>Quiet Harbour</h1><p>Boats <b>come</b> and go.</p></body></html>");
        var doc = FileFormats.Load(PathOf("a.html"));
        Assert.Equal(new[] { "Quiet Harbour", "Boats come and go." }, Texts(doc));
        Assert.Equal(1, doc.Styles.OutlineLevel(doc.Paragraphs[0].StyleId));
        Assert.True(doc.Paragraphs[1].Runs.Single(r => r.Text == "come").Format.Bold);
    }

    [Fact]
    public void LongDocumentIsPaginatedInOrder()
    {
        var doc = Sample(120);
        // 120 long paragraphs span more than two pages.
        var layout = new Paginator(new FixedPitch()).Layout(doc);
        Assert.True(layout.Pages.Count > 2, $"{layout.Pages.Count} pages");
        var pages = Enumerable.Range(0, doc.Paragraphs.Count).Select(layout.PageOfParagraph).ToList();
        Assert.All(pages, p => Assert.InRange(p, 0, layout.Pages.Count - 1));
        // Every paragraph must map to a real page, and sorting the pages must not change the list,
        // so pages never go backwards.
        Assert.Equal(pages.OrderBy(p => p), pages);
    }

    [Fact]
    public void ColumnBreakInABalancedSectionOpensItsSecondColumn()
    {
        // Two columns, then a continuous section, so the columns are balanced.
        var doc = Sample(3);
        var editor = new Editor(doc);
        editor.SetCaret(new DocPosition(3, doc.Paragraphs[3].Length));
        // A continuous break after paragraph 3 ends the first section, so its columns are
        // balanced.
        editor.InsertSectionBreak(SectionStart.Continuous);
        editor.SetCaret(new DocPosition(0, 0));
        editor.ApplySection(s => s.ColumnCount = 2, false);
        editor.SetCaret(new DocPosition(3, 0));
        // Placed at the start of paragraph 3, whose lines must open the second column.
        editor.InsertColumnBreak();

        var layout = new Paginator(new FixedPitch()).Layout(doc);
        // Looked up by its text rather than assumed to be index 3.
        int moved = doc.Paragraphs.FindIndex(p => p.Text.StartsWith("Paragraph 3"));
        Assert.Equal(0, layout.PageOfParagraph(moved));
        var page = layout.Pages[0];
        // Its first line must start at the second column's left edge, within one point.
        Assert.Equal(Paginator.ColumnBoxes(page, page.Section)[1].Left, page.Lines.First(l => l.ParagraphIndex == moved).X, 1);
    }

    [Theory]
    [InlineData(170.0, null, null)]
    [InlineData(null, -42.5, null)]
    [InlineData(null, null, 40.0)]
    public void OneParagraphsIndentsAndSpacingShowAsAFullLayoutPlacesThem(double? right, double? firstLine, double? before)
    {
        var doc = Sample(2);
        var paginator = new Paginator(new FixedPitch());
        // A full layout first, to patch afterwards.
        var layout = paginator.Layout(doc);
        var editor = new Editor(doc);
        editor.SetCaret(new DocPosition(2, 0));
        // Each theory case sets one property on paragraph 2: a right indent, a negative first-line
        // indent or space before.
        editor.ApplyParagraphFormat(new ParagraphFormat { RightIndent = right, FirstLineIndent = firstLine, SpaceBefore = before });

        // As the document view does: the one-paragraph change is patched in place where it can be.
        var change = editor.LastChange!.Value;
        // If the patch cannot be applied, a full layout stands in, as the view does.
        if (!paginator.PatchParagraph(layout, doc, new EditContext(change.Cell, change.Band), change.Index))
            layout = paginator.Layout(doc);

        // X and Top to one decimal plus each line's start and length, so a difference below 0.05
        // points goes unseen.
        static string Lines(DocumentLayout l) => string.Join("\n", l.Pages[0].Lines.Select(b => $"{b.X:F1} {b.Top:F1} {b.Line.Start}+{b.Line.Length}"));
        // The patched layout must match a fresh full layout line for line on page 0.
        Assert.Equal(Lines(new Paginator(new FixedPitch()).Layout(doc)), Lines(layout));
    }

    [Fact]
    public void ColumnRuleEndsWithTheTwoColumnTextWhenAContinuousSectionFollows()
    {
        var doc = Sample(6);
        var editor = new Editor(doc);
        editor.SetCaret(new DocPosition(5, 0));
        // A continuous break at the start of paragraph 5 puts "Paragraph 5" in a one-column
        // section below.
        editor.InsertSectionBreak(SectionStart.Continuous);
        editor.SetCaret(new DocPosition(0, 0));
        editor.ApplySection(s => { s.ColumnCount = 2; s.ColumnSeparator = true; }, false);

        var page = new Paginator(new FixedPitch()).Layout(doc).Pages[0];
        // The column rule is the decoration of zero width, a vertical line.
        var rule = page.Decorations.Single(d => d.Width == 0);
        double oneColumnTop = page.Lines.Where(l => l.Paragraph.Text.StartsWith("Paragraph 5")).Min(l => l.Top);
        // It must end at or above the one-column text, with 0.01 allowed for rounding.
        Assert.True(rule.Y + rule.Height <= oneColumnTop + 0.01, $"rule ends at {rule.Y + rule.Height}, text at {oneColumnTop}");
    }

    [Fact]
    public void TrackedDeletionIsStruckAndInsertionUnderlinedInItsAuthorsColour()
    {
        // Only the heading, so the revision paragraph is the sole body text.
        var doc = Sample(0);
        var p = new Paragraph("Mended ", "Normal");
        foreach (var (text, kind) in new[] { ("nets ", RevisionKind.Deleted), ("sails", RevisionKind.Inserted) })
            p.Runs.Add(new Run { Text = text, Revision = kind, RevisionAuthor = "Ann" });
        doc.Paragraphs.Add(p);

        var spans = new Paginator(new FixedPitch()).Layout(doc).Pages[0].Lines.SelectMany(l => l.Line.Spans).ToList();

        var deleted = spans.Single(s => s.Text == "nets ").Format;
        Assert.True(deleted.Strike);
        // Both revisions share one author, so the colour must be that author's colour from
        // RevisionColor.
        Assert.Equal(Paginator.RevisionColor("Ann"), deleted.Color);
        Assert.True(spans.Single(s => s.Text == "sails").Format.Underline);
    }

    [Fact]
    public void BackspaceAfterASectionBreakRemovesTheBreakAndAReviewedMarkUndoesWhole()
    {
        var doc = Sample(2);
        // Paragraph 1 ends a section, so a backspace at the start of paragraph 2 crosses the
        // break.
        doc.Paragraphs[1].SectionEnd = new SectionProperties();
        var joined = doc.Paragraphs[1].Text + doc.Paragraphs[2].Text;
        var ed = new Editor(doc);
        ed.SetCaret(new DocPosition(2, 0));
        ed.DeleteBackward();
        Assert.Equal(joined, doc.Paragraphs[1].Text);
        // The joined paragraph no longer ends a section: the break went with the paragraph mark.
        Assert.Null(doc.Paragraphs[1].SectionEnd);

        // Accepting an inserted mark keeps both paragraphs; undo gives back just those two.
        doc = Sample(2);
        // Paragraph 1's mark is recorded as an inserted revision; the caret at its end lets
        // ReviewAt accept that mark.
        doc.Paragraphs[1].MarkRevision = RevisionKind.Inserted;
        ed = new Editor(doc);
        ed.SetCaret(new DocPosition(1, doc.Paragraphs[1].Length));
        Assert.True(ed.ReviewAt(true));
        ed.Undo();
        // Undo must restore the two paragraphs as they were, with nothing else changed.
        Assert.Equal(Texts(Sample(2)), Texts(doc));
    }

    [Fact]
    public void APastedTableKeepsTheTable()
    {
        var doc = Sample(1);
        var ed = new Editor(doc);
        ed.SetCaret(new DocPosition(1, 9));
        // The caret stands mid-paragraph at offset 9; the pasted paragraph carries a table before
        // it, which must survive the split.
        ed.PasteParagraphs([new Paragraph("after", "Normal") { TableBefore = Table.Simple(1, 2, 200) }]);
        Assert.Contains(doc.Paragraphs, p => p.TableBefore != null);
    }

    [Fact]
    public void ACommentAndATrackedChangeInAFootnoteAreKeptInTheDocumentAndAcceptedInTheRenderCopy()
    {
        var doc = Sample();
        var note = Footnote.New(false);
        note.Paragraphs[0].Runs.Add(new Run { Text = "gone", Format = new RunFormat(), Revision = RevisionKind.Deleted });
        // One deleted run and one run pointing at comment 7, both inside the footnote.
        note.Paragraphs[0].Runs.Add(new Run { Text = "noted", Format = new RunFormat(), CommentIds = [7] });
        doc.Paragraphs[1].Runs.Add(Run.FootnoteRefRun(note));
        doc.Comments.Add(new Comment { Id = 7, Text = "Check the tide tables." });

        var copy = doc.ForRender();
        // The render copy accepts changes inside notes too, so the deleted text is gone there
        // while the document itself keeps it.
        Assert.DoesNotContain("gone", copy.Paragraphs[1].Runs.Single(r => r.Note != null).Note.Paragraphs[0].Text);
        Assert.Contains("gone", note.Paragraphs[0].Text);
        doc.PruneComments();
        // Comment 7 is still referenced from the footnote, so pruning keeps it.
        Assert.Single(doc.Comments);
    }

    [Theory]
    [InlineData("i ii iii iv v")]
    [InlineData("a b c d e f g h i j")]
    public void APdfListNumberedInRomanOrInLettersReadsBackAsOneList(string labels)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        foreach (var label in labels.Split(' '))
            doc.Paragraphs.Add(new Paragraph($"{label}. The item under {label} of the list.", "Normal"));
        PdfWriter.Write(doc, new FixedPitch(), PathOf("list.pdf"), new PdfExportOptions());
        var items = PdfReader.Read(PathOf("list.pdf")).Paragraphs.Where(p => p.Text.Length > 0).ToList();
        Assert.Equal(labels.Split(' ').Length, items.Count);
        // The letter run passes through "i", which is also a roman label, yet all items must share
        // one list id.
        Assert.Single(items.Select(p => p.Format.ListId).Distinct());
    }

    [Fact]
    public void AMathsGlyphBesideAnotherIsOneFormulaWhateverStandsFarRightBetweenThemInHeight()
    {
        // Glyphs at x 100 and 106 sit side by side; the one at 400 lies far to the right with
        // values between theirs, and must not split the pair into two formulas.
        static PdfImport.Glyph Maths(double l, double b, double baseline) => new("CMMI10", l, b, l + 5, b + 10, baseline, 10);
        var boxes = PdfImport.FormulaBoxes([Maths(100, 100, 102), Maths(400, 99, 101), Maths(106, 98, 100)]);
        Assert.Single(boxes);
    }

    [Fact]
    public void PdfIsWrittenWithItsPagesAndText()
    {
        var doc = Sample(120);
        // The writer is given the same FixedPitch formatter, so its page count must equal this
        // layout's.
        var pages = new Paginator(new FixedPitch()).Layout(doc).Pages.Count;
        PdfWriter.Write(doc, new FixedPitch(), PathOf("a.pdf"), new PdfExportOptions());
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(PathOf("a.pdf"));
        Assert.Equal(pages, pdf.NumberOfPages);
        Assert.Contains("Harbour", pdf.GetPage(1).Text);
    }

    [Fact]
    public void APdfShownAsPrintedHasItsPagePainted()
    {
        PdfWriter.Write(Sample(), new FixedPitch(), PathOf("shown.pdf"), new PdfExportOptions());
        // ShowPages is static, so it is reset in finally to keep it from leaking into other tests.
        PdfReader.ShowPages = true;
        try
        {
            // Sample fits on one page, so the painted page is a single frame holding a PNG.
            var frame = Assert.Single(PdfReader.Read(PathOf("shown.pdf")).Paragraphs.SelectMany(p => p.Frames));
            Assert.Equal("image/png", frame.Image!.ContentType);
        }
        finally { PdfReader.ShowPages = false; }
    }

    [Fact]
    public void EpubIsWrittenAsAPackage()
    {
        EpubWriter.Write(Sample(), PathOf("a.epub"));
        using var zip = ZipFile.OpenRead(PathOf("a.epub"));
        // The mimetype entry must come first in an EPUB package, holding the media type.
        Assert.Equal("mimetype", zip.Entries[0].FullName);
        using (var r = new StreamReader(zip.Entries[0].Open())) Assert.Equal("application/epub+zip", r.ReadToEnd());
        Assert.NotNull(zip.GetEntry("META-INF/container.xml"));
        Assert.Contains(zip.Entries.Where(e => e.FullName.EndsWith(".xhtml")),
            e => new StreamReader(e.Open()).ReadToEnd().Contains("Quiet Harbour"));
    }

    [Fact]
    public void MisspeltWordIsFoundWithDebiansDictionary()
    {
        // Needs the system dictionary at this path; the message says what to install.
        Assert.True(File.Exists("/usr/share/hunspell/en_US.dic"), "install hunspell-en-us");
        var checker = new HunspellSpellChecker("en-US", ["/usr/share/hunspell"], PathOf("personal.dic"));
        Assert.True(checker.IsAvailable);
        // "harbor" is accepted under en-US, so only the misspelling is reported.
        var errors = checker.Check("The harbor boats sailed past the lighthuose.");
        Assert.Equal("lighthuose", Assert.Single(errors).Word);
    }

    [Fact]
    public void CslCitationIsFormatted()
    {
        // The APA style and the en-US locale ship embedded with the engine.
        var style = CslLibrary.Style("apa")!;
        var items = CslItem.ReadJsonArray("""[{"id":"s","type":"book","title":"Tides","author":[{"family":"Smith","given":"Jane"}],"issued":{"date-parts":[[2001]]}}]""");
        var processor = new CslProcessor(style, CslLibrary.Locale, items);
        var citation = new CslCitation();
        citation.Cites.Add(new CslCite { Item = items[0] });
        // Citations returns one rendering per citation given; Html turns the first into its text.
        Assert.Equal("(Smith, 2001)", processor.Html(processor.Citations([citation])[0]));
    }

    [Fact]
    public void CslBibliographyRendersANumberTooLongForAnInt()
    {
        var items = CslItem.ReadJsonArray("""[{"id":"r","type":"article-journal","title":"Tides","volume":"123456789012345","author":[{"family":"Smith","given":"Jane"}],"issued":{"date-parts":[[2001]]}}]""");
        var processor = new CslProcessor(CslLibrary.Style("ieee")!, CslLibrary.Locale, items);
        // The fifteen-digit volume is past the largest int, so it must come out as written.
        Assert.Contains("123456789012345", processor.BibliographyHtml());
    }

    [Fact]
    public void EnglishWordsAreHyphenatedFromTheShippedPatterns()
    {
        var hyphenator = Hyphenator.For("en-US")!;
        // Show puts a hyphen at each break point it finds.
        Assert.Equal("hy-phen-ation", hyphenator.Show("hyphenation"));
    }

    [Fact]
    public void GermanWordsAreHyphenatedFromTheShippedPatterns()
    {
        Assert.Equal("Sil-ben-tren-nung", Hyphenator.For("de-DE")!.Show("Silbentrennung"));
    }

    [Fact]
    public void LicenceBlockWithAForgedSignatureIsRefused()
    {
        // A well-formed block whose signature no key made: the build must not accept it.
        static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // $$ makes single braces literal and doubled braces interpolate, so the JSON stays
        // readable.
        var body = Encoding.UTF8.GetBytes($$"""{"Product":"{{LicenseKey.Product}}","Edition":"pro","Holder":"Someone"}""");
        // Prefix, payload and signature joined by dots, so the block is well formed and only the
        // signature can make it fail.
        var block = $"{LicenseKey.Prefix}.{Url(body)}.{Url(new byte[64])}";
        Assert.False(LicenseKey.TryDecode(block, out var payload, out var error));
        Assert.Null(payload);
        Assert.False(string.IsNullOrEmpty(error));
        // A string with neither prefix nor parts is refused as well.
        Assert.False(LicenseKey.TryDecode("not a key", out _, out _));
    }

    /// <summary>
    /// Core has no font-backed formatter (that one is Avalonia's), so layout runs on a fixed
    /// pitch: every character half an em wide, lines broken at the last space that fits.
    /// </summary>
    private sealed class FixedPitch : ILineFormatter
    {
        /// <summary>
        /// A line is 1.2 times the font size high.
        /// </summary>
        public double LineHeight(ResolvedRunFormat format) => Size(format) * 1.2;

        /// <summary>
        /// Half an em per character: ten characters at 11 points measure 55.
        /// </summary>
        public double MeasureWidth(string text, ResolvedRunFormat format) => text.Length * Size(format) / 2;

        public IReadOnlyList<FormattedLine> Format(ParagraphSource source, double width)
        {
            double size = Size(source.DefaultFormat), pitch = size / 2;
            // At least one character per line, so even a width narrower than one pitch makes
            // progress.
            int fits = Math.Max(1, (int)(width / pitch)), start = 0;
            var lines = new List<FormattedLine>();
            do
            {
                int end = Math.Min(source.Text.Length, start + fits);
                // Searches back from end - 1 over the current line only; a space found after the
                // start ends the line just past it. For example width 55 at pitch 5.5 fits 10, and
                // "come and go with" breaks after the space at 8, giving "come and " of length 9.
                if (end < source.Text.Length && source.Text.LastIndexOf(' ', end - 1, end - start) is var sp && sp > start) end = sp + 1;
                lines.Add(new Line(source, start, end - start, end >= source.Text.Length, pitch, size));
                start = end;
            } while (start < source.Text.Length);
            return lines;
        }

        /// <summary>
        /// A size of zero or less falls back to 11 points.
        /// </summary>
        private static double Size(ResolvedRunFormat f) => f.FontSize > 0 ? f.FontSize : 11;

        private sealed class Line : FormattedLine
        {
            private readonly double _pitch;

            public Line(ParagraphSource source, int start, int length, bool last, double pitch, double size)
            {
                (Start, Length, IsLast, _pitch) = (start, length, last, pitch);
                (Width, Height, Baseline) = (length * pitch, size * 1.2, size);
                // Spans are clipped to this line's range and those outside it dropped; each one's
                // x is measured from the line start.
                Spans = source.Spans
                    .Select(s => (s, a: Math.Max(s.Start, start), b: Math.Min(s.Start + s.Text.Length, Math.Min(start + length, source.Text.Length))))
                    .Where(x => x.a < x.b)
                    .Select(x => new PositionedSpan(x.a, source.Text[x.a..x.b], x.s.Format, (x.a - start) * pitch, (x.b - x.a) * pitch, x.s.Kind))
                    .ToList();
            }

            /// <summary>
            /// Offsets outside the line are clamped to its ends.
            /// </summary>
            public override double DistanceFromOffset(int offset) => Math.Clamp(offset - Start, 0, Length) * _pitch;

            /// <summary>
            /// Rounds to the nearest character boundary and keeps the result within the line.
            /// </summary>
            public override int OffsetFromDistance(double x) => Start + Math.Clamp((int)Math.Round(x / _pitch), 0, Length);

            /// <summary>
            /// A fixed pitch never wraps inside a line, so one start-to-end pair covers any range.
            /// </summary>
            public override IReadOnlyList<(double, double)> Bounds(int start, int length) =>
                [(DistanceFromOffset(start), DistanceFromOffset(start + length))];
        }
    }
}
