/*
 * Runs the publishing and proofing verbs of the built program on small documents written into the
 * shared preferences folder. Each test checks the exit code, the printed report and the files the
 * verb produces. Docx builds each input from a fixed heading, the given body paragraphs, an
 * optional trailing picture paragraph and an optional callback that edits the document before it
 * is written; Story is the one-paragraph case. Outputs are reloaded with FileFormats.Load, or read
 * with PdfPig, to check page size, styles and text. Refusals are checked for exit code 2 or 4 and
 * for no output file left behind.
 */
using System.IO.Compression;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Model;
using TorsaLio.Publishing;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The publishing and proofing verbs, each run as a reader runs it.</summary>
[Collection("headless")]
public sealed class PublishingVerbTests
{
    // A 1×1 PNG, enough for a picture the document carries.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    /// <summary>
    /// Prefixes every name with pub-, so these files do not clash with the ones other test classes
    /// write into the same folder.
    /// </summary>
    private static string PathOf(string name) => Path.Combine(ProgramRun.Dir, "pub-" + name);

    /// <summary>A .docx of a heading and the given body paragraphs, and optionally one picture.</summary>
    private static string Docx(string name, string[] body, ImageData? picture = null, Action<Document>? shape = null)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Quiet Harbour", "Heading1"));
        foreach (var text in body) doc.Paragraphs.Add(new Paragraph(text, "Normal"));
        if (picture is not null)
        {
            // The picture gets a paragraph of its own, with no text, after the body.
            var p = new Paragraph("", "Normal");
            p.Runs.Add(Run.ImageRun(picture));
            doc.Paragraphs.Add(p);
        }
        // The callback runs last, so any paragraph it adds comes after the picture, and any page
        // or style setting it makes is what gets written.
        shape?.Invoke(doc);
        string path = PathOf(name);
        DocxWriter.Write(doc, path);
        return path;
    }

    private static string Story(string name) => Docx(name, ["Boats come and go with the tide, and the nets are mended on the quay."]);

    /// <summary>
    /// A 72 × 72 point image, one inch square. The description defaults to empty, which the
    /// alt-text and accessibility verbs report as missing.
    /// </summary>
    private static ImageData Picture(string description = "") =>
        new() { Bytes = Png, ContentType = "image/png", WidthPt = 72, HeightPt = 72, Description = description };

    // ---- publishing ----

    [Fact]
    public void SetupSetsTheTrimAndMirroredMarginsForThePrinter()
    {
        string output = PathOf("setup.docx");
        // kdp and 6x9 are the destination and the trim. At 72 points per inch, 6 × 9 inches gives
        // the 432 × 648 page asserted below.
        var (code, text, error) = ProgramRun.Run("--setup", Story("setup-in.docx"), output, "kdp", "6x9");

        Assert.True(code == 0, error);
        Assert.Contains("trim=6 × 9", text);
        // The preflight warning about the page range is printed without failing the verb, even
        // though the one-paragraph story is far short of it.
        Assert.Contains("preflight: KDP paperbacks must be 24–828 pages", text);
        var section = FileFormats.Load(output).FinalSection;
        Assert.Equal((432, 648), (section.PageWidth, section.PageHeight));
        Assert.True(section.MirrorMargins);
        Assert.True(section.MarginLeft > section.MarginRight, "the inside margin is the wider");
    }

    [Fact]
    public void SetupRefusesADestinationOrPaperItDoesNotKnow()
    {
        string input = Story("setup-bad.docx");
        // An unknown destination exits 2, and the error names the two accepted ones.
        var (code, _, error) = ProgramRun.Run("--setup", input, PathOf("x.docx"), "amazon", "6x9");
        Assert.Equal(2, code);
        Assert.Contains("kdp or ingram", error);
        // IngramSpark's paper word is not KDP's.
        (code, _, error) = ProgramRun.Run("--setup", input, PathOf("x.docx"), "kdp", "6x9", "--paper", "white50");
        Assert.Equal(2, code);
        Assert.Contains("--paper takes", error);
        // Neither refusal may leave the output file behind.
        Assert.False(File.Exists(PathOf("x.docx")));
    }

    [Fact]
    public void CoverwrapDrawsTheWholeCoverWithSpineAndBarcode()
    {
        string output = PathOf("cover.pdf");
        // A 200-page book on a 5 × 8 trim, with an ISBN for the barcode and a title for the spine.
        var (code, text, error) = ProgramRun.Run("--coverwrap", Story("cover-in.docx"), output,
            "--trim", "5x8", "--pages", "200", "--isbn", "9780306406157", "--spine", "Quiet Harbour");

        Assert.True(code == 0, error);
        // KDP white paper: 200 × 0.002252 in of spine, two 5 in boards and 0.125 in of bleed all round.
        Assert.Contains("width=10.7004 height=8.25 spine=0.4504 pages=200 spinetext=True barcode=True", text);
        // Inches become points at × 72, so the expected width is about 770.4, with half a point
        // allowed either way.
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        var page = pdf.GetPage(1);
        Assert.Equal(10.7004 * 72, page.Width, 0.5);
        Assert.Equal(8.25 * 72, page.Height, 0.5);
        // The ISBN must be extractable as text from the page.
        Assert.Contains("9780306406157", page.Text);
    }

    [Fact]
    public void CoverwrapIsRefusedOnceTheTrialIsOver()
    {
        // Thirty earlier days of use: today is the thirty-first, past the trial.
        var prefs = Directory.CreateTempSubdirectory("torsalio-trial-over-").FullName;
        // The test's own preferences folder lists the thirty days before today, one per line in
        // year-month-day form.
        File.WriteAllLines(Path.Combine(prefs, "use-days.txt"),
            Enumerable.Range(1, 30).Select(i => DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd")));
        string output = PathOf("cover-refused.pdf");
        // RunIn points the program at this folder instead of the shared one, so the expired trial
        // touches no other test.
        var (code, _, error) = ProgramRun.RunIn(prefs, "--coverwrap", Story("cover-late.docx"), output);
        // Exit 4 marks a refusal for want of a licence, distinct from the usage error 2.
        Assert.Equal(4, code);
        Assert.Contains("--coverwrap is a publishing output and needs a licence", error);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void CoverwrapRefusesAColourThatIsNoHex()
    {
        // A colour word given where six hex digits are expected is a usage error.
        var (code, _, error) = ProgramRun.Run("--coverwrap", Story("cover-bad.docx"), PathOf("bad.pdf"), "--ink", "blue");
        Assert.Equal(2, code);
        Assert.Contains("--ink takes six hex digits", error);
    }

    [Fact]
    public void BookpagesPutsTheTitleCopyrightAndDedicationBeforeTheText()
    {
        string json = PathOf("pages.json"), output = PathOf("booked.docx");
        File.WriteAllText(json, """{ "title": "The Quiet Harbour", "author": "Ann Lee", "year": 2025, "dedication": "For my mother." }""");
        var (code, text, error) = ProgramRun.Run("--bookpages", Story("book-in.docx"), output, json);

        Assert.True(code == 0, error);
        Assert.Contains("Front matter: 3 pages", text);
        var lines = FileFormats.Load(output).Paragraphs.Select(p => p.Text.Trim()).Where(t => t.Length > 0).ToList();
        Assert.Equal("The Quiet Harbour", lines[0]);
        Assert.True(lines.IndexOf("Copyright © 2025 by Ann Lee") < lines.IndexOf("For my mother."));
        Assert.True(lines.IndexOf("For my mother.") < lines.IndexOf("Quiet Harbour"), "the front matter stands before the manuscript");
    }

    [Fact]
    public void BookpagesLeaveOutADedicationOfBlankLines()
    {
        string json = PathOf("blank.json"), output = PathOf("blank.docx");
        // A dedication of only newlines and spaces counts as none, so the front matter drops from
        // three pages to two.
        File.WriteAllText(json, """{ "title": "The Quiet Harbour", "author": "Ann Lee", "year": 2025, "dedication": "\n  \n" }""");
        var (code, text, error) = ProgramRun.Run("--bookpages", Story("book-in.docx"), output, json);
        Assert.True(code == 0, error);
        Assert.Contains("Front matter: 2 pages", text);
    }

    [Fact]
    public void BookpagesNameTheHousePressOneWay()
    {
        string json = PathOf("press.json"), output = PathOf("press.docx");
        // With no options given, the publisher can only come from the front matter of the Markdown
        // input.
        File.WriteAllText(json, "{}");
        string input = PathOf("press-in.md");
        // The front matter names the house press as publisher, and the output must carry that
        // press's About text.
        File.WriteAllText(input, $"---\npublisher: {HouseForm.PressName}\n---\n\n# Tide\n\nBoats come and go.\n");
        var (code, _, error) = ProgramRun.Run("--bookpages", input, output, json);

        Assert.True(code == 0, error);
        var text = string.Join("\n", FileFormats.Load(output).Paragraphs.Select(p => p.Text));
        Assert.Contains(HouseForm.PressAbout, text);
        Assert.DoesNotContain("Harbor", text);
    }

    [Fact]
    public void BookpagesRefusesAnOptionItDoesNotKnow()
    {
        string json = PathOf("bad-pages.json");
        // A misspelt key is refused by name with exit 2, and no output is written.
        File.WriteAllText(json, """{ "titel": "Typo" }""");
        var (code, _, error) = ProgramRun.Run("--bookpages", Story("book-bad.docx"), PathOf("never.docx"), json);
        Assert.Equal(2, code);
        Assert.Contains("\"titel\" is not a book pages option", error);
        Assert.False(File.Exists(PathOf("never.docx")));
    }

    [Fact]
    public void AlttextListsThePicturesAndAppliesDescriptions()
    {
        string input = Docx("alt-in.docx", ["A boat:"], Picture()), json = PathOf("alt.json"), output = PathOf("alt.docx");
        // With the input alone, the verb reports the pictures and how many lack a description.
        var (code, text, error) = ProgramRun.Run("--alttext", input);
        Assert.True(code == 0, error);
        Assert.Contains("1 picture, 1 without a description.", text);

        // Descriptions are keyed by each picture's 1-based number in the document.
        File.WriteAllText(json, """[ { "number": 1, "description": "A red boat at the quay" } ]""");
        (code, text, error) = ProgramRun.Run("--alttext", input, output, json);
        Assert.True(code == 0, error);
        Assert.Contains("changed=1", text);
        // PictureList.Collect gathers the pictures of the reloaded output, and Assert.Single also
        // checks there is exactly one.
        Assert.Equal("A red boat at the quay", Assert.Single(PictureList.Collect(FileFormats.Load(output))).Image.Description);
    }

    [Fact]
    public void AlttextRefusesAPictureNumberTheDocumentLacks()
    {
        string json = PathOf("alt-bad.json");
        // Picture 4 in a document with one picture is a usage error, exit 2.
        File.WriteAllText(json, """[ { "number": 4, "description": "x" } ]""");
        var (code, _, error) = ProgramRun.Run("--alttext", Docx("alt-bad.docx", ["A boat:"], Picture()), PathOf("alt-never.docx"), json);
        Assert.Equal(2, code);
        Assert.Contains("no picture 4; it has 1", error);
    }

    [Fact]
    public void ThemeCarriesTheStylesAndPageSetupFromOneBookToAnother()
    {
        // The series book sets a default font and a 432 × 648 point page through the callback.
        // save captures them in a .dotx, and apply puts them on a plain story.
        string series = Docx("series.docx", ["First book."], shape: d =>
        {
            d.Styles.DefaultRun.FontFamily = "Liberation Serif";
            d.FinalSection.PageWidth = 432;
            d.FinalSection.PageHeight = 648;
        });
        string theme = PathOf("series.dotx"), output = PathOf("themed.docx");
        var (code, _, error) = ProgramRun.Run("--theme", "save", series, theme);
        Assert.True(code == 0, error);
        (code, _, error) = ProgramRun.Run("--theme", "apply", Story("second.docx"), theme, output);

        Assert.True(code == 0, error);
        var themed = FileFormats.Load(output);
        Assert.Equal("Liberation Serif", themed.Styles.DefaultRun.FontFamily);
        Assert.Equal((432, 648), (themed.FinalSection.PageWidth, themed.FinalSection.PageHeight));
        // The second book's own text must survive applying the theme.
        Assert.Contains(themed.Paragraphs, p => p.Text.StartsWith("Boats come and go"));
    }

    [Fact]
    public void A11yBlocksAPictureWithoutDescriptionAndOnlyAdvisesOnTheRest()
    {
        // A picture without a description is a blocking finding, and the verb exits 1.
        var (code, text, _) = ProgramRun.Run("--a11y", Docx("a11y-block.docx", ["A boat:"], Picture()));
        Assert.Equal(1, code);
        Assert.Contains("[blocking]  A picture has no description", text);

        // A skipped heading level is advice, and advice alone exits 0.
        (code, text, _) = ProgramRun.Run("--a11y", Docx("a11y-advice.docx", ["Body."], Picture("A boat"),
            d => d.Paragraphs.Add(new Paragraph("Deep", "Heading3"))));
        // Here the picture is described, so the remaining finding is the Heading3 the callback
        // appends after the picture, which follows the Heading1.
        Assert.Equal(0, code);
        Assert.Contains("[advice]  A heading at level 3 follows level 1", text);
        Assert.Contains("0 blocking", text);
    }

    [Fact]
    public void PdftagsReadsTheStructureOfATaggedPdf()
    {
        string pdf = PathOf("tagged.pdf");
        // --tagged makes the export write a tagged PDF, and --tree asks pdftags for the structure
        // tree as well as the counts.
        var (code, _, error) = ProgramRun.Run("--exportpdf", Story("tags-in.docx"), pdf, "--tagged");
        Assert.True(code == 0, error);
        (code, var text, error) = ProgramRun.Run("--pdftags", pdf, "--tree");

        Assert.True(code == 0, error);
        Assert.Contains("marked=True", text);
        // One H1 and one P match the Story input's heading and its single body paragraph.
        Assert.Contains("H1=1 P=1", text);
        Assert.Contains("  H1 [p1]", text);
    }

    // ---- proofing ----

    [Fact]
    public void SpellFindsTheMisspeltWordsWithSuggestions()
    {
        // p2 is the second paragraph, the first after the heading. @16 is the character offset of
        // "recieve" within it. Finding misspellings gives exit 1.
        var (code, text, _) = ProgramRun.Run("--spell", Docx("spell.docx", ["The keeper will recieve the boats every mornning."]), "en-US");
        Assert.Equal(1, code);
        Assert.Contains("body p2 @16: recieve [en-US] -> receive", text);
        Assert.Contains("mornning [en-US] -> morning", text);
        Assert.Contains("misspellings=3", text); // and the heading's British "Harbour"
    }

    [Fact]
    public void SpellWithoutADictionaryForTheLanguageFailsAndSaysWhichThereAre()
    {
        // A language without a dictionary exits 2, and the report lists the languages that do have
        // one, here only en-US.
        var (code, text, _) = ProgramRun.Run("--spell", Story("spell-fr.docx"), "fr-FR");
        Assert.Equal(2, code);
        Assert.Contains("languages with a dictionary: en-US", text);
    }

    [Fact]
    public void PunctuationNamesEachRuleBroken()
    {
        // The offsets trace the text: " ," at 5, ".." at 16 and the double space at 25, each two
        // characters long.
        var (code, text, _) = ProgramRun.Run("--punctuation", Docx("punct.docx", ["Hello , she said.. It was  cold."]));
        Assert.Equal(1, code);
        Assert.Contains("body p2 @5+2: space-before", text);
        Assert.Contains("@16+2: doubled", text);
        Assert.Contains("@25+2: two-spaces", text);
        Assert.Contains("faults=3", text);
    }

    [Fact]
    public void ThesaurusGivesTheMeaningsOfAWord()
    {
        // The output names the thesaurus file that was read and counts the meanings found for the
        // word.
        var (code, text, _) = ProgramRun.Run("--thesaurus", "happy");
        Assert.Equal(0, code);
        Assert.Contains("th_en_US_v2.dat", text);
        Assert.Contains("(adj) glad", text);
        Assert.Contains("meanings=4", text);
    }

    [Fact]
    public void ThesaurusTellsAnUnknownWordFromAMissingThesaurus()
    {
        // An unknown word exits 1, while a language with no thesaurus exits 2, so the two failures
        // can be told apart.
        Assert.Equal(1, ProgramRun.Run("--thesaurus", "qwzzx").Code);
        var (code, text, _) = ProgramRun.Run("--thesaurus", "happy", "fr");
        Assert.Equal(2, code);
        Assert.Contains("no thesaurus for fr", text);
    }

    [Fact]
    public void HyphenateShowsTheBreaksOfEachWord()
    {
        // Each word after the language code is printed with its break points marked by hyphens.
        var (code, text, _) = ProgramRun.Run("--hyphenate", "en-GB", "hyphenation", "publishing");
        Assert.Equal(0, code);
        Assert.Contains("hyphenation -> hy-phen-a-tion", text);
        Assert.Contains("publishing -> pub-lish-ing", text);
        (code, text, _) = ProgramRun.Run("--hyphenate", "xx", "word");
        Assert.Equal(2, code);
        Assert.Contains("no hyphenation for xx", text);
    }

    [Fact]
    public void DictionariesInstallsAPackageAndListsItsLanguage()
    {
        // Packs the system en_US dictionary files under en_GB names, so the package installs as a
        // British dictionary.
        string zip = PathOf("en_GB.zip"), into = PathOf("dicts");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile("/usr/share/hunspell/en_US.aff", "en_GB.aff");
            archive.CreateEntryFromFile("/usr/share/hunspell/en_US.dic", "en_GB.dic");
        }
        // --dir keeps the install inside the test folder. The listing then reports en-GB with the
        // path of its .dic file.
        var (code, text, error) = ProgramRun.Run("--dictionaries", "--install", zip, "--dir", into);

        Assert.True(code == 0, error);
        Assert.Contains($"en-GB: spelling={Path.Combine(into, "en_GB.dic")}", text);
        Assert.True(File.Exists(Path.Combine(into, "en_GB.aff")));
    }

    [Theory]
    [InlineData("--setup", "in.docx", "out.docx", "kdp")]
    [InlineData("--hyphenate", "en-US")]
    [InlineData("--bookpages", "in.docx", "out.docx")]
    public void AVerbShortOfOperandsPrintsItsUsageAndExitsTwo(params string[] args)
    {
        // Each row gives one operand too few for its verb, and the usage line on stderr names that
        // verb.
        var (code, _, error) = ProgramRun.Run(args);
        Assert.Equal(2, code);
        Assert.Contains("usage: " + args[0], error);
    }
}
