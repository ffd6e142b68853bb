/*
 * Runs each command-line verb of the program end to end through ProgramRun.Run, which hands back
 * an exit code, the standard output and the standard error, and then checks both the printed
 * summary and the file written, mostly by loading it back with FileFormats.Load or by opening it
 * as a zip or a PDF. Inputs are either a model document saved as .docx by the Docx helper (a
 * Heading1 "Quiet Harbour" followed by Normal paragraphs) or Markdown and plain text written
 * straight to disk. Every file shares ProgramRun.Dir, so each test picks names no other test uses.
 * The second group pins the exit codes: 2 for a usage or switch error, 1 for a failed conversion
 * and 5 for a folder run with failures.
 */
using System.IO.Compression;
using System.Text;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Model;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The conversion and export verbs, each run as a reader runs it.</summary>
[Collection("headless")]
public sealed class ConversionVerbTests
{
    // A 1×1 PNG, enough for a cover.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    /// <summary>
    /// The "conv-" prefix keeps these files apart from other tests' files in the shared folder; it
    /// also carries into names the program derives from an output path, which is why the picture
    /// folder checked in the Markdown test begins with "conv-".
    /// </summary>
    private static string PathOf(string name) => Path.Combine(ProgramRun.Dir, "conv-" + name);

    /// <summary>A .docx of a heading and body paragraphs; a page break before each body paragraph
    /// when <paramref name="paged"/>.</summary>
    private static string Docx(string name, string[] body, bool paged = false, Action<Document>? shape = null)
    {
        var doc = Document.CreateEmpty();
        // Cleared so that the heading is always index 0 and the body paragraphs start at index 1,
        // which later tests index into directly.
        doc.Paragraphs.Clear();
        doc.Info.Title = "Tide Tables";
        doc.Paragraphs.Add(new Paragraph("Quiet Harbour", "Heading1"));
        foreach (var text in body)
        {
            var p = new Paragraph(text, "Normal");
            // With paged set, every body paragraph starts a page, so n body paragraphs give n + 1
            // pages: two give the three pages the preview and PDF page-range tests count on.
            p.Format.PageBreakBefore = paged;
            doc.Paragraphs.Add(p);
        }
        // The shape hook runs after the standard paragraphs exist, so it can insert before the
        // heading, insert between heading and body, or edit paragraph 1.
        shape?.Invoke(doc);
        string path = PathOf(name);
        // Always written as DOCX whatever the name says; callers add ".docx" to the name
        // themselves.
        DocxWriter.Write(doc, path);
        return path;
    }

    /// <summary>
    /// One body paragraph, so a converted copy holds exactly two non-empty paragraphs, which is
    /// what "paragraphs=2" in the convert test expects.
    /// </summary>
    private static string Story(string name) => Docx(name, ["Boats come and go with the tide."]);

    /// <summary>
    /// Empty paragraphs are dropped so blank paragraphs that a writer or reader adds do not break
    /// comparisons of text.
    /// </summary>
    private static string[] Texts(Document d) => d.Paragraphs.Select(p => p.Text).Where(t => t.Length > 0).ToArray();

    private static string Entry(string zipPath, string entry)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A missing entry gives a null that the ! lets through, so Open throws and the test fails
        // there rather than passing silently.
        using var r = new StreamReader(zip.GetEntry(entry)!.Open());
        return r.ReadToEnd();
    }

    // ---- one job each ----

    [Theory]
    [InlineData(".rtf")]
    [InlineData(".odt")]
    [InlineData(".html")]
    [InlineData(".txt")]
    [InlineData(".pdf")]
    public void ConvertWritesEachFormatThatReadsBack(string ext)
    {
        string output = PathOf("convert" + ext);
        // The extension goes into the input's name too, so each theory case works on its own input
        // file, for example "conv-convert-in.rtf.docx".
        var (code, text, error) = ProgramRun.Run("--convert", Story("convert-in" + ext + ".docx"), output);

        // The standard error is passed as the assertion message so a failing run shows why it
        // failed.
        Assert.True(code == 0, error);
        Assert.Contains($"converted={output} paragraphs=2", text);
        // The same two texts must come back from every format listed, PDF included, so each of
        // these formats is both written and read.
        Assert.Equal(["Quiet Harbour", "Boats come and go with the tide."], Texts(FileFormats.Load(output)));
    }

    [Fact]
    public void ConvertToHtmlListsTheContentsEntries()
    {
        // The reader leaves a contents field's entries to layout; HTML is written without pages.
        string input = Docx("contents-in.docx", ["Boats."], shape: doc =>
        {
            // Inserted at index 0, so the contents field stands before the heading; the switches
            // ask for heading levels 1 to 3 as hyperlinked entries. The field paragraph carries no
            // text of its own, so the entries in the HTML must be made by the conversion.
            doc.Paragraphs.Insert(0, new Paragraph { StyleId = "Normal", TocField = TocFieldSpec.Parse("TOC \\o \"1-3\" \\h") });
            // Added after the body, so the contents must gather headings from the whole document,
            // not just the first one.
            doc.Paragraphs.Add(new Paragraph("Open Sea", "Heading1"));
        });
        string output = PathOf("contents.html");

        var (code, _, error) = ProgramRun.Run("--convert", input, output);

        Assert.True(code == 0, error);
        string html = File.ReadAllText(output);
        Assert.Contains("<p class=\"tocentry\">Quiet Harbour", html);
        Assert.Contains("<p class=\"tocentry\">Open Sea", html);
    }

    [Fact]
    public void ConvertToHtmlKeepsANumberedListOpenAcrossItsNestedBullets()
    {
        string md = PathOf("nested.md"), output = PathOf("nested.html");
        // The three-space indent nests the bullet under item 1, so item 2 comes after a nested
        // list.
        File.WriteAllText(md, "1. one\n   - inner\n2. two\n");

        var (code, _, error) = ProgramRun.Run("--convert", md, output);

        Assert.True(code == 0, error);
        // Carriage returns are stripped so the newline-anchored check below holds whichever line
        // endings the writer uses.
        string html = File.ReadAllText(output).Replace("\r", "");
        // One <ol>, so the browser numbers "two" as 2.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(html, "<ol"));
        // The bullet list closes before item two, and the only ordered list closes after it, so
        // the nested list does not end the numbering.
        Assert.Contains("</ul>\n<li>two</li>\n</ol>", html);
    }

    [Fact]
    public void ConvertToRtfShowsEachNumberedItemsOwnNumber()
    {
        string md = PathOf("numbered.md"), output = PathOf("numbered.rtf");
        File.WriteAllText(md, "1. one\n2. two\n3. three\n");

        var (code, _, error) = ProgramRun.Run("--convert", md, output);

        Assert.True(code == 0, error);
        // \pntext is the number a reader without list support shows.
        string rtf = File.ReadAllText(output);
        // A "2." and a "3." must both appear, so each item carries its own number rather than a
        // repeated first number.
        Assert.Contains(@"{\pntext 2.\tab}", rtf);
        Assert.Contains(@"{\pntext 3.\tab}", rtf);
    }

    [Fact]
    public void ConvertAllConvertsAFolderAndWritesItsReport()
    {
        // The target folder is not created here; the verb must make it itself.
        string source = Directory.CreateDirectory(PathOf("all-in")).FullName, target = PathOf("all-out"), report = PathOf("all-report.html");
        File.WriteAllText(Path.Combine(source, "one.md"), "# First\n\nThe first file.\n");
        File.WriteAllText(Path.Combine(source, "two.txt"), "The second file.\n");

        // The format is given in upper case here and in lower case in the failure test, so both
        // spellings must be accepted.
        var (code, text, error) = ProgramRun.Run("--convertall", source, target, "--to", "DOCX", "--report", report);

        Assert.True(code == 0, error);
        Assert.Contains("converted=2 failed=0", text);
        // Each output keeps its source's base name with the new extension; the Markdown heading
        // becomes the text "First".
        Assert.Equal(["First", "The first file."], Texts(FileFormats.Load(Path.Combine(target, "one.docx"))));
        Assert.Equal(["The second file."], Texts(FileFormats.Load(Path.Combine(target, "two.docx"))));
        string written = File.ReadAllText(report);
        Assert.Contains("one.md", written);
        Assert.Contains("two.txt", written);
    }

    [Fact]
    public void ResaveReplacesEveryMatchAndReadsTheFileBack()
    {
        string output = PathOf("resave.docx");
        // "tide" occurs once in each body paragraph and not in the heading, hence two edits;
        // textEqual=True reports that the saved file read back has the edited text.
        var (code, text, error) = ProgramRun.Run("--resave", Docx("resave-in.docx", ["The tide came in.", "The tide went out."]), output, "tide", "sea");

        Assert.True(code == 0, error);
        Assert.Contains("edits=2 textEqual=True", text);
        Assert.Equal(["Quiet Harbour", "The sea came in.", "The sea went out."], Texts(FileFormats.Load(output)));
    }

    [Fact]
    public void ResaveAsMarkdownKeepsTheSingleSpaceBetweenTwoMarkedWords()
    {
        string input = Docx("spaces-in.docx", [], shape: doc =>
        {
            // The paragraph is made empty and then given three runs: bold "Boats", a plain space
            // and italic "come". The Markdown must keep the space between the two marked words,
            // outside both markers.
            var p = new Paragraph("", "Normal");
            p.Runs.Add(Run.OfText("Boats", new RunFormat { Bold = true }));
            p.Runs.Add(Run.OfText(" "));
            p.Runs.Add(Run.OfText("come", new RunFormat { Italic = true }));
            doc.Paragraphs.Add(p);
        });
        string output = PathOf("spaces.md");

        var (code, text, error) = ProgramRun.Run("--resave", input, output);

        Assert.True(code == 0, error);
        Assert.Contains("textEqual=True", text);
        Assert.Contains("**Boats** *come*", File.ReadAllText(output));
    }

    [Fact]
    public void ResaveAsMarkdownClosesACodeBlockThatEndsBlankAndLinksAPictureUnderASpacedName()
    {
        string input = Docx("code-in.docx", [], shape: doc =>
        {
            doc.Paragraphs.Add(new Paragraph("let tide = high;", "Code"));
            // An empty Code paragraph ends the code block, so the fence must still close before
            // the Normal paragraph that follows.
            doc.Paragraphs.Add(new Paragraph("", "Code"));
            var p = new Paragraph("Boats come in.", "Normal");
            // An image run after the text forces the writer to save the picture beside the
            // Markdown file and link to it.
            p.Runs.Add(Run.ImageRun(new ImageData { Bytes = Png, ContentType = "image/png" }));
            doc.Paragraphs.Add(p);
        });
        // The space in the file name must come out percent-encoded in the link: the picture folder
        // is named after the output file plus "_files".
        string output = PathOf("my book.md");

        var (code, _, error) = ProgramRun.Run("--resave", input, output);

        Assert.True(code == 0, error);
        string md = File.ReadAllText(output);
        // The closing fence, then one or more newlines, then the paragraph's text: the paragraph
        // must not be left inside the code block.
        Assert.Matches(@"```\n+Boats come in\.", md);
        Assert.Contains("](conv-my%20book_files/picture-1.png)", md);
    }

    [Theory]
    [InlineData(".epub")]
    [InlineData(".xps")]
    public void ResaveToAFormatWrittenButNeverReadSaysItCannotReadBack(string ext)
    {
        string output = PathOf("resave" + ext);
        var (code, text, error) = ProgramRun.Run("--resave", Story("resave-once" + ext + ".docx"), output);

        Assert.True(code == 0, error);
        // The file is written but the summary reports that no reload took place, since these
        // formats have no reader.
        Assert.Contains("reloaded=n/a", text);
        Assert.True(new FileInfo(output).Length > 0);
    }

    [Fact]
    public void UpdateFieldsGivesThePageCountAndEndsTheFieldInItsOwnParagraph()
    {
        // A NUMPAGES field whose result is stale, then a second page.
        string input = Docx("fields-in.docx", ["Second page."], paged: true, shape: doc =>
        {
            // The instruction keeps the surrounding spaces field codes usually carry, and the
            // run's "99" is a stale result the verb must replace.
            var field = new FieldSpan { Instruction = " NUMPAGES " };
            var p = new Paragraph("Pages: ", "Normal");
            p.Runs.Add(new Run { Text = "99", InField = field });
            // Inserted at index 1, between the heading and the paged body paragraph, so the
            // document has two pages and the field sits on the first.
            doc.Paragraphs.Insert(1, p);
        });
        string output = PathOf("fields.docx");

        var (code, text, error) = ProgramRun.Run("--updatefields", input, output);

        Assert.True(code == 0, error);
        Assert.Contains("pages=2 fields=1 live=1", text);
        Assert.Contains("NUMPAGES", text);
        // Paragraph 1 is the field's paragraph: its static text plus the refreshed result.
        Assert.Equal("Pages: 2", FileFormats.Load(output).Paragraphs[1].Text);
        // Word reads a field whose end stands in the next paragraph as taking the paragraph mark
        // into its result.
        string xml = Entry(output, "word/document.xml");
        // Cuts out the paragraph holding the instruction: from the last "<w:p>" before "NUMPAGES"
        // up to the first "</w:p>" after it, so the end mark must lie inside that span.
        string fieldParagraph = xml[xml.LastIndexOf("<w:p>", xml.IndexOf("NUMPAGES"))..xml.IndexOf("</w:p>", xml.IndexOf("NUMPAGES"))];
        Assert.Contains("w:fldCharType=\"end\"", fieldParagraph);
    }

    [Fact]
    public void SetFontPutsTheFaceOnNormalAndOnDirectFormatting()
    {
        string input = Docx("setfont-in.docx", ["Plain text."], shape: doc =>
            doc.Paragraphs[1].Runs.Add(Run.OfText(" Mono text.", new RunFormat { FontFamily = "Courier New" })));
        string output = PathOf("setfont.docx");

        var (code, text, error) = ProgramRun.Run("--setfont", input, output, "DejaVu Sans");

        Assert.True(code == 0, error);
        Assert.Contains("family=DejaVu Sans", text);
        var back = FileFormats.Load(output);
        var body = back.Paragraphs[1];
        // Each run's face is resolved through style and direct formatting together, so replacing
        // only the Normal style would leave the Courier New run failing.
        Assert.All(body.Runs, r => Assert.Equal("DejaVu Sans", back.ResolvedRunFormat(body, r.Format).Resolve().FontFamily));
    }

    [Fact]
    public void ExportPdfWritesTheAskedPagesAsPdfA()
    {
        string output = PathOf("export.pdf");
        // Three pages (heading, then "Page two." and "Page three." each on its own page); the
        // inclusive range 2-2 selects one page, and "2b" asks for PDF/A-2b.
        var (code, text, error) = ProgramRun.Run("--exportpdf", Docx("export-in.docx", ["Page two.", "Page three."], paged: true), output,
            "--pdfa", "2b", "--pages", "2-2");

        Assert.True(code == 0, error);
        Assert.Contains("pages=1 blanks=0", text);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(output))
        {
            Assert.Equal(1, pdf.NumberOfPages);
            // PdfPig numbers pages from 1, so page 1 of the output is page 2 of the source.
            Assert.Contains("Page two.", pdf.GetPage(1).Text);
        }
        // Latin-1 maps each byte to one character, so the binary file can be searched for the
        // PDF/A identification property in its XMP metadata without decoding errors.
        Assert.Contains("pdfaid:part", Encoding.Latin1.GetString(File.ReadAllBytes(output)));
    }

    [Fact]
    public void ExportPdfSetsTheContentsEntrysDotLeader()
    {
        string md = PathOf("leader.md"), output = PathOf("leader.pdf");
        // The HTML comment marker asks for a table of contents; the one heading lands on page 1,
        // so its entry ends in "1".
        File.WriteAllText(md, "<!-- toc -->\n\n# Quiet Harbour\n\nBoats.\n");

        var (code, _, error) = ProgramRun.Run("--exportpdf", md, output);

        Assert.True(code == 0, error);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        // Title, an optional space, a run of at least twenty dots, then the page number.
        Assert.Matches(@"Quiet Harbour ?\.{20,}1", pdf.GetPage(1).Text);
    }

    [Fact]
    public void ExportPdfWarnsOfAFamilyNotHereAndStillSetsItsText()
    {
        // Paragraph 1's first run is the body text, set to a family that cannot be installed.
        string input = Docx("nofont-in.docx", ["Boats."], shape: doc => doc.Paragraphs[1].Runs[0].Format.FontFamily = "No Such Family");
        string output = PathOf("nofont.pdf");

        var (code, text, error) = ProgramRun.Run("--exportpdf", input, output);

        Assert.True(code == 0, error);
        // The warning goes to standard output and the export still exits 0 with the text on the
        // page.
        Assert.Contains("warning: The font \"No Such Family\" is not installed here", text);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        Assert.Contains("Boats.", pdf.GetPage(1).Text);
    }

    [Fact]
    public void ATableFittedToItsContentsKeepsItsWidestLineOnOneLine()
    {
        // A Markdown table is sized to its contents; the widest line sets its column's width.
        string md = PathOf("fit.md"), output = PathOf("fit.pdf");
        // "Harbour master" is the widest cell of its column, so the column must be sized to hold
        // it on one line.
        File.WriteAllText(md, "| Harbour master | Tide |\n|---|---|\n| Boats | in |\n");

        var (code, _, error) = ProgramRun.Run("--exportpdf", md, output);

        Assert.True(code == 0, error);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        var words = pdf.GetPage(1).GetWords().ToList();
        // Single throws if the word is missing or appears twice; the baselines must agree within
        // half a point, meaning both words sit on one line.
        double Baseline(string w) => words.Single(x => x.Text == w).Letters[0].StartBaseLine.Y;
        Assert.Equal(Baseline("Harbour"), Baseline("master"), 0.5);
    }

    [Fact]
    public void TaggedPdfKeepsEachListLabelOutOfItsItemsText()
    {
        string md = PathOf("list.md"), output = PathOf("list.pdf");
        File.WriteAllText(md, "- one item\n- two item\n");

        // --tagged writes a structure tree, which the reader uses to tell a list item's label from
        // its body.
        var (code, _, error) = ProgramRun.Run("--exportpdf", md, output, "--tagged");

        Assert.True(code == 0, error);
        // Read back through the tags: the bullet is the item's label, not its first word.
        var back = FileFormats.Load(output);
        Assert.Equal(["one item", "two item"], Texts(back));
        // Each item must read back as a bullet list item, the label kept out of its text.
        Assert.All(back.Paragraphs.Where(p => p.Text.Length > 0), p => Assert.Equal(ListKind.Bullet, back.ResolvedParagraphFormat(p).List));
    }

    [Fact]
    public void ExportEpubCarriesTheCoverAndTheText()
    {
        string cover = PathOf("cover.png"), output = PathOf("export.epub");
        File.WriteAllBytes(cover, Png);

        // "--store" gets one of the values it accepts; an unknown value is rejected in the switch
        // test.
        var (code, text, error) = ProgramRun.Run("--exportepub", Story("epub-in.docx"), output, "--cover", cover, "--store", "kobo");

        Assert.True(code == 0, error);
        Assert.Contains($"out={output}", text);
        // The package document must mark a manifest item with the EPUB cover-image property.
        Assert.Contains("properties=\"cover-image\"", Entry(output, "OEBPS/content.opf"));
        using var zip = ZipFile.OpenRead(output);
        // Chapters are found by their path prefix; any one of them may hold the body text.
        Assert.Contains(zip.Entries.Where(e => e.FullName.StartsWith("OEBPS/chapter")),
            e => new StreamReader(e.Open()).ReadToEnd().Contains("Boats come and go with the tide."));
    }

    [Fact]
    public void ExportOdtWritesTheTableAndTheListAndReadsBack()
    {
        string input = PathOf("odt-in.md"), output = PathOf("export.odt");
        // A header row plus one body row makes two table rows, then a two-item numbered list and a
        // paragraph after it.
        File.WriteAllText(input, "# Quiet Harbour\n\n| A | B |\n|---|---|\n| 1 | 2 |\n\n1. First\n2. Second\n\nAfter the list.\n");

        var (code, text, error) = ProgramRun.Run("--exportodt", input, output);

        Assert.True(code == 0, error);
        Assert.Contains("tables=1", text);
        var back = FileFormats.Load(output);
        // A table is stored on the paragraph that follows it; exactly one paragraph may carry one.
        Assert.Equal(2, back.Paragraphs.Single(p => p.TableBefore is not null).TableBefore!.Rows.Count);
        var items = back.Paragraphs.Where(p => p.Text is "First" or "Second").ToList();
        Assert.Equal(2, items.Count);
        Assert.All(items, p => Assert.Equal(ListKind.Number, back.ResolvedParagraphFormat(p).List));
        // The paragraph after the list must not be numbered; both null and None count as not in a
        // list.
        Assert.True(back.ResolvedParagraphFormat(back.Paragraphs.Single(p => p.Text == "After the list.")).List is null or ListKind.None);
    }

    [Fact]
    public void ExportXpsLaysTheTextOnFixedPages()
    {
        string output = PathOf("export.xps");
        var (code, text, error) = ProgramRun.Run("--exportxps", Story("xps-in.docx"), output);

        Assert.True(code == 0, error);
        Assert.Contains("pages=1", text);
        // The first fixed page of the first document in the XPS package.
        string page = Entry(output, "Documents/1/Pages/1.fpage");
        Assert.Contains("UnicodeString=\"Harbour\"", page);
        // Each word is its own glyph run, so the words are checked one at a time, punctuation
        // included.
        Assert.Contains("UnicodeString=\"tide.\"", page);
    }

    [Fact]
    public void PreviewRendersThePagesRowAtTheAskedWidth()
    {
        string output = PathOf("preview.png");
        // Three pages; the preview is asked for the row holding page 3, rendered 640 pixels wide.
        var (code, text, error) = ProgramRun.Run("--preview", Docx("preview-in.docx", ["Two.", "Three."], paged: true), output, "--page", "3", "--width", "640");

        Assert.True(code == 0, error);
        // Page 1 stands alone; pages 2 and 3 make the second row.
        Assert.Contains("page=3 row=1 rows=2 pages=3 spread=True width=640", text);
        byte[] png = File.ReadAllBytes(output);
        // A PNG starts with an 8-byte signature and the IHDR chunk's length and type, so the image
        // width is the big-endian 32-bit value in bytes 16 to 19.
        Assert.Equal(640, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
    }

    [Fact]
    public void CommonMarkRunsTheSpecificationsExamples()
    {
        string spec = PathOf("spec.json");
        // The third example expects "<p>y</p>" for the input "x", so exactly two of the three can
        // pass and one failure gets printed.
        File.WriteAllText(spec, """
            [{"markdown": "# foo\n", "html": "<h1>foo</h1>\n", "example": 1, "section": "ATX headings"},
             {"markdown": "*a* **b**\n", "html": "<p><em>a</em> <strong>b</strong></p>\n", "example": 2, "section": "Emphasis"},
             {"markdown": "x\n", "html": "<p>y</p>\n", "example": 3, "section": "Emphasis"}]
            """);

        // --failures caps how many failures are printed; the run still exits 0 with an example
        // failing.
        var (code, text, error) = ProgramRun.Run("--commonmark", spec, "--failures", "5");

        Assert.True(code == 0, error);
        Assert.Contains("CommonMark: 2 of 3 examples pass", text);
        Assert.Contains("--- example 3 (Emphasis)", text);
        Assert.Contains("got:      <p>x</p>", text);
    }

    // ---- rules and error paths ----

    [Theory]
    [InlineData("--convert", 1)]
    [InlineData("--exportpdf", 1)]
    [InlineData("--setfont", 2)]
    public void AVerbShortOfOperandsPrintsItsUsageAndExitsTwo(string verb, int operands)
    {
        // Each verb gets one operand fewer than it needs: --convert and --exportpdf need input and
        // output, --setfont also a family. None of the paths exist, and the verb must still answer
        // with its usage.
        var args = new[] { verb }.Concat(Enumerable.Range(0, operands).Select(i => PathOf($"short{i}.docx"))).ToArray();
        var (code, _, error) = ProgramRun.Run(args);
        Assert.Equal(2, code);
        Assert.Contains("usage: " + verb, error);
    }

    [Fact]
    public void ConvertAllRefusesWhatWouldWriteOverItsSourceAndCountsFailures()
    {
        string source = Directory.CreateDirectory(PathOf("fail-in")).FullName;
        File.WriteAllText(Path.Combine(source, "good.txt"), "Fine.\n");
        // A .docx that is not a zip cannot be read, so it must be counted as a failure while
        // good.txt converts.
        File.WriteAllText(Path.Combine(source, "broken.docx"), "not a zip");

        // Without --to there is no target format, which is a usage error, not a failed conversion.
        var noFormat = ProgramRun.Run("--convertall", source, PathOf("fail-out"));
        Assert.Equal(2, noFormat.Code);
        Assert.Contains("--to", noFormat.Err);

        // A target inside the source while recursing would pick up its own output; the run must be
        // refused before the folder is made.
        var inside = ProgramRun.Run("--convertall", source, Path.Combine(source, "sub"), "--to", "md", "--recurse");
        Assert.Equal(2, inside.Code);
        Assert.False(Directory.Exists(Path.Combine(source, "sub")));

        var (code, text, _) = ProgramRun.Run("--convertall", source, PathOf("fail-out"), "--to", "md");
        // Some files failed, so the run exits 5 rather than 0, while still reporting the one
        // success.
        Assert.Equal(5, code);
        Assert.Contains("converted=1 failed=1", text);
    }

    [Fact]
    public void ExportSwitchesOutsideTheirValuesExitTwoBeforeWriting()
    {
        string input = Story("switch-in.docx");

        // --pdfx together with --tagged is refused.
        var pdfx = ProgramRun.Run("--exportpdf", input, PathOf("switch.pdf"), "--pdfx", "--tagged");
        Assert.Equal(2, pdfx.Code);
        Assert.Contains("--pdfx cannot be combined", pdfx.Err);

        var store = ProgramRun.Run("--exportepub", input, PathOf("switch.epub"), "--store", "bookshop");
        Assert.Equal(2, store.Code);
        Assert.Contains("--store takes", store.Err);

        // Both refusals come before writing: neither output file exists afterwards.
        Assert.False(File.Exists(PathOf("switch.pdf")) || File.Exists(PathOf("switch.epub")));
    }

    [Fact]
    public void ConvertToAnUnknownFormatFailsAndSaysSo()
    {
        // The arguments are well formed, so this is exit 1 for a failed write rather than the
        // usage code 2.
        var (code, _, error) = ProgramRun.Run("--convert", Story("unknown-in.docx"), PathOf("out.xyz"));
        Assert.Equal(1, code);
        Assert.Contains("cannot write .xyz", error);
    }
}
