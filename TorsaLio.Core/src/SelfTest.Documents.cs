/*
 * Builds small fixture documents for the self-test and reduces documents, sections and runs to
 * short strings or counts that a test can compare against an expected value. Most builders start
 * from an empty document, clear its paragraph list, and then add exactly the paragraphs, tables,
 * frames and list formats a scenario needs, so paragraph indexes are predictable. The describers
 * read the model back, several only from paragraph 0, and the label helpers defer to
 * Paginator.LabelOf for numbering. Apart from the editor fixture, which inserts a section break
 * through Editor, the code only builds or reads models and leaves layout and checking to its
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.Model;
using TorsaLio.Layout;
using TorsaLio.Editing;

namespace TorsaLio;

public static partial class SelfTest
{

    /// <summary>
    /// Counts fields, not runs. Distinct merges runs that point at the same FieldSpan, so a
    /// citation whose result is split over several runs counts once. Only paragraph 0 is examined.
    /// </summary>
    internal static int CitationCount(Document d) =>
        d.Paragraphs[0].Runs.Where(r => r.InField != null &&
            TorsaLio.Citations.CitationFields.IsCitation(r.InField!.Instruction))
           .Select(r => r.InField)
           .Distinct()
           .Count();

    /// <summary>
    /// The ! only silences the compiler, so a footnote reference run without a note adds a null
    /// entry instead of throwing.
    /// </summary>
    internal static List<Footnote> FootnotesOf(Document d) =>
        d.Paragraphs[0].Runs.Where(r => r.Kind == RunKind.FootnoteRef)
           .Select(r => r.Note!).ToList();

    /// <summary>
    /// Each run of paragraph 0 becomes a token: "#" for a footnote reference, its own text for a
    /// text run, and "?" for any other kind. For example, "Word", a footnote reference and " end"
    /// give "Word# end".
    /// </summary>
    internal static string RunShape(Document d) =>
        string.Concat(d.Paragraphs[0].Runs.Select(r =>
            r.Kind == RunKind.FootnoteRef ? "#" : r.Kind == RunKind.Text ? r.Text : "?"));

    // A run carrying a field instruction, as it appears inside a complex field.
    internal static Run FieldRun(string instr, string result, bool locked = false)
    {
        Run r = Run.OfText(result);
        // Each call creates its own FieldSpan, so separate FieldRun calls never share a field
        // object.
        r.InField = new FieldSpan { Instruction = instr, Locked = locked };
        return r;
    }

    // A single section of the given page and margin size.
    internal static SectionProperties SectionOf(double w, double h, double ml, double mr) => new()
    {
        PageWidth = w, PageHeight = h, MarginLeft = ml, MarginRight = mr,
        MarginTop = 54, MarginBottom = 60,
    };

    internal static List<Paragraph> ParagraphsOf(string t) => new() { new Paragraph(t) };

    // A readable description of a section's layout.
    internal static string DescribeSection(SectionProperties s)
    {
        // A missing header list becomes an empty list, so the bracket later prints as "[]" rather
        // than failing.
        string hdr = string.Join("|", (s.Header.Default ?? new()).Select(q => q.Text));
        string first = string.Join("|", (s.Header.First ?? new()).Select(q => q.Text));
        // Invariant formatting keeps the decimal point a dot on every machine. "0.#" drops a whole
        // number's fraction, so 612.0 prints as "612" and 595.3 stays "595.3".
        return FormattableString.Invariant($"{s.PageWidth:0.#}x{s.PageHeight:0.#} m{s.MarginLeft:0.#}/{s.MarginRight:0.#}/{s.MarginTop:0.#}/{s.MarginBottom:0.#} cols{s.ColumnCount}@{s.ColumnSpace:0.#} first{s.DifferentFirstPage} start{s.Start} num{s.PageNumberFormat}:{s.PageNumberStart} hd{s.HeaderDistance:0.#}/{s.FooterDistance:0.#} [{hdr}] [{first}]");
    }

    internal static string TextsOf(Document x) => string.Join("|", x.Paragraphs.Select(p => p.Text));

    /// <summary>
    /// Builds "Alpha beta." and "Gamma delta." and then puts a continuous section break at offset 6
    /// of the first paragraph, just before "beta". The text must be inserted before SetCaret, or
    /// position (0, 6) would not exist. The document is handed back through the out parameter so
    /// the caller can inspect it alongside the editor.
    /// </summary>
    internal static Editor EditorWithContinuousBreak(out Document d)
    {
        d = Document.CreateEmpty();
        var ed = new Editor(d);
        ed.InsertText("Alpha beta.");
        ed.InsertParagraphBreak();
        ed.InsertText("Gamma delta.");
        ed.SetCaret(new DocPosition(0, 6));   // inside the first paragraph
        ed.InsertSectionBreak(SectionStart.Continuous);
        return ed;
    }

    internal static Document KeepChainDocument(int n)
    {
        var d = Document.CreateEmpty();
        // Cleared so the first filler is index 0, whatever CreateEmpty put there.
        d.Paragraphs.Clear();
        for (int i = 0; i < n; i++) d.Paragraphs.Add(new Paragraph($"Filler line {i + 1}."));
        // The heading sits at index n and the standfirst at n + 1. Both keep with the next
        // paragraph, chaining through to the first follower at n + 2.
        var head = new Paragraph("Heading that keeps with what follows");
        head.Format.KeepWithNext = true;
        var stand = new Paragraph("Standfirst that also keeps with the next.");
        stand.Format.KeepWithNext = true;
        d.Paragraphs.Add(head);
        d.Paragraphs.Add(stand);
        for (int i = 0; i < 3; i++) d.Paragraphs.Add(new Paragraph($"Follower line {i + 1}."));
        return d;
    }

    // The first page on which a line of the given paragraph has been set.
    private static int PageOf(int idx, ref KeepTogetherLayout a) =>
        a.cl.Pages.FindIndex(pg => pg.Lines.Any(l => l.ParagraphIndex == idx));

    // A document of filler, then a two-by-two table, then a keep-with-next heading, then text.
    // rowLines is the height, in lines, of every cell.
    internal static Document TableThenKeepDocument(int n, int rowLines)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        for (int i = 0; i < n; i++) d.Paragraphs.Add(new Paragraph($"Filler line {i + 1}."));

        // Two 234-point grid columns and two rows. Each cell holds rowLines paragraphs, so
        // rowLines = 3 gives four cells of three paragraphs each.
        var t = new Table();
        t.GridColumns.Add(234); t.GridColumns.Add(234);
        for (int r = 0; r < 2; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < 2; c++)
            {
                var cell = new TableCell();
                for (int k = 0; k < rowLines; k++)
                    cell.Paragraphs.Add(new Paragraph($"Row {r + 1} cell {c + 1} line {k + 1}."));
                row.Cells.Add(cell);
            }
            t.Rows.Add(row);
        }
        var head = new Paragraph("Heading after the table that keeps with what follows");
        head.Format.KeepWithNext = true;
        // The table is attached to the heading rather than added as a paragraph, so it sits
        // between the last filler and the heading at index n.
        head.TableBefore = t;
        d.Paragraphs.Add(head);
        for (int i = 0; i < 3; i++) d.Paragraphs.Add(new Paragraph($"Follower line {i + 1}."));
        return d;
    }

    internal static bool EndsWithPunctuation(LineBox l)
    {
        // Trailing whitespace is trimmed first, so a line ending "word, " still counts as ending
        // in a comma.
        string s = string.Concat(l.Line.Spans.Select(sp => sp.Text)).TrimEnd();
        // An empty or all-space line returns false. Otherwise the last character is tested against
        // comma, full stop and the two closing curly quotes.
        return s.Length > 0 && ",.”’".IndexOf(s[^1]) >= 0;
    }

    // A justified paragraph with hanging punctuation, laid out in a column of the given width.
    internal static Document JustifiedDocument(double column)
    {
        // The page width is set to the column width plus 144 points, leaving room for the
        // section's left and right margins.
        var d = new Document { HangingPunctuation = true, FinalSection = { PageWidth = column + 144 } };
        var p = new Paragraph("The engine must decide for itself where a justified line ends, and it may not simply take every word that a compression could be made to hold, because Word weighs the two lines it could set against one another before it chooses one.");
        p.Format.Alignment = Alignment.Justify;
        d.Paragraphs.Add(p);
        return d;
    }

    // The number of spaces on a line.
    internal static int GapCount(string s) => s.Count(ch => ch == ' ');

    internal static Document ListDocument(NumberFormat f, string pattern, int level = 0)
    {
        var d = new Document();
        d.Paragraphs.Clear();
        for (int i = 0; i < 3; i++)
        {
            var p = new Paragraph($"Item {i + 1}");
            // All three items share list 7 and one level, so they number as one sequence. The
            // pattern is stored in ListBulletText as the level text.
            p.Format.List = ListKind.Number;
            p.Format.ListId = 7;
            p.Format.ListLevel = level;
            p.Format.ListNumberFormat = f;
            p.Format.ListBulletText = pattern;
            d.Paragraphs.Add(p);
        }
        return d;
    }

    /// <summary>
    /// One label per paragraph, in document order and separated by single spaces.
    /// </summary>
    internal static string Labels(Document d) =>
        string.Join(" ", Enumerable.Range(0, d.Paragraphs.Count).Select(i => Paginator.LabelOf(d, i)));

    internal static string TextsAndStyles(Document d) => string.Join("|", d.Paragraphs.Select(p => p.Text + "/" + p.StyleId));

    internal static Document TocSourceDocument()
    {
        var d = new Document();
        d.Paragraphs.Clear();
        d.Paragraphs.Add(new Paragraph("Alpha"));
        d.Paragraphs.Add(new Paragraph("Entry one"));
        // Only this paragraph gets an explicit style; the others keep whatever the one-argument
        // constructor gives.
        d.Paragraphs.Add(new Paragraph("Beta gamma", "Heading1"));
        d.Paragraphs.Add(new Paragraph("Delta"));
        return d;
    }

    /// <summary>
    /// Pairing each paragraph with its index before filtering keeps the original index, so LabelOf
    /// is asked about the right paragraph. Entries styled TOC1 and the paragraph holding the TOC
    /// field are skipped.
    /// </summary>
    internal static string BodyLabels(Document d) =>
        string.Join("|", d.Paragraphs.Select((p, i) => (p, i)).Where(t => t.p.StyleId != "TOC1" && t.p.TocField == null)
                            .Select(t => Paginator.LabelOf(d, t.i)));

    /// <summary>
    /// Only styles with an outline level above 0 are listed. TocSourceDocument would give "1:Beta
    /// gamma" if Heading1 maps to level 1.
    /// </summary>
    internal static string OutlineOf(Document d) =>
        string.Join("|", d.Paragraphs.Where(p => d.Styles.OutlineLevel(p.StyleId) > 0)
                                     .Select(p => d.Styles.OutlineLevel(p.StyleId) + ":" + p.Text.Trim()));

    internal static Document TableAfterAnchorDocument(bool withPicture)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        var anchor = new Paragraph("A short anchor line.");
        // The picture hangs 20 points below the anchor paragraph's top with square wrap, so a test
        // can compare where the table lands with and without it.
        if (withPicture)
            anchor.Frames.Add(new FloatingFrame
            {
                Kind = FrameKind.Picture,
                Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 200, HeightPt = 120 },
                Width = 200, Height = 120, HRef = FrameRef.Column, HOffset = 0, VRef = FrameRef.Paragraph,
                VOffset = 20, Wrap = WrapKind.Square, WrapText = "largest", DistLeft = 9, DistRight = 9,
            });
        d.Paragraphs.Add(anchor);
        var t = new Table();
        t.GridColumns.Add(200); t.GridColumns.Add(200);
        var r1 = new TableRow(); r1.Cells.Add(CellOf("One")); r1.Cells.Add(CellOf("Two"));
        var r2 = new TableRow(); r2.Cells.Add(CellOf("Three")); r2.Cells.Add(CellOf("Four"));
        t.Rows.Add(r1); t.Rows.Add(r2);
        // The table rides on the second paragraph's TableBefore, so it comes straight after the
        // anchor line.
        d.Paragraphs.Add(new Paragraph("After the table.") { TableBefore = t });
        return d;
    }

    /// <summary>
    /// Returns an empty list when no paragraph carries a TOC field or that field has no generated
    /// entries.
    /// </summary>
    internal static List<Paragraph> TocEntries(Document d) =>
        d.Paragraphs.FirstOrDefault(p => p.TocField != null)?.TocField?.Generated ?? new();

    /// <summary>
    /// A table is shown by its first cell's first paragraph, so every table passed here needs at
    /// least one row, cell and paragraph. TableAfterAnchorDocument gives "'A short anchor line.'
    /// [One] 'After the table.'".
    /// </summary>
    internal static string TablesAndTexts(Document d) =>
        string.Join(" ", d.Paragraphs.Select(p => (p.TableBefore != null ? "[" + p.TableBefore.Rows[0].Cells[0].Paragraphs[0].Text + "] " : "") + "'" + p.Text + "'"));

    internal static void Select(Editor ed, int p0, int o0, int p1, int o1)
    {
        // The caret is set first to anchor the selection in the body; ExtendTo then moves only the
        // other end.
        ed.SetCaret(EditContext.Body, new DocPosition(p0, o0));
        ed.ExtendTo(new DocPosition(p1, o1));
    }

    /// <summary>
    /// Each marker appears only when present. BravoDocument(false) gives "'Alpha' | 'Bravo'
    /// tc=Chapter Bravo bm=2 fr=1 | 'Charlie' fa=1 | 'Delta'".
    /// </summary>
    internal static string DescribeParagraphs(Document d) => string.Join(" | ", d.Paragraphs.Select(p =>
        "'" + p.Text + "'" + (p.TableBefore != null ? "[T]" : "") +
        (p.TcEntries.Count > 0 ? " tc=" + string.Join(",", p.TcEntries.Select(t => t.Text)) : "") +
        (p.FieldAnchors?.Count > 0 ? " fa=" + p.FieldAnchors.Count : "") +
        (p.TocField != null ? " TOC" : "") +
        (p.Bookmarks?.Count > 0 ? " bm=" + p.Bookmarks.Count : "") +
        (p.Frames.Count > 0 ? " fr=" + p.Frames.Count : "")));

    // A four-paragraph document; the second carries a TC entry, a bookmark and a text box,
    // the third an XE field.
    internal static Document BravoDocument(bool tableOnBravo)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        var bravo = new Paragraph("Bravo");
        bravo.TcEntries.Add(new TcEntry { Text = "Chapter Bravo" });
        // The start and end marks sit at offsets 0 and 5, so the bookmark spans the whole word
        // "Bravo".
        bravo.Bookmarks = new() { new BookmarkMark { Name = "inBravo", Offset = 0, IsStart = true },
                                  new BookmarkMark { Name = "inBravo", Offset = 5, IsStart = false } };
        bravo.Frames.Add(new FloatingFrame { Kind = FrameKind.TextBox, Width = 50, Height = 20 });
        if (tableOnBravo) bravo.TableBefore = Table.Simple(1, 1, 200);
        var charlie = new Paragraph("Charlie");
        charlie.FieldAnchors = new() { new FieldAnchor("XE \"Charlie\"", false) };
        // Paragraphs are added only after being fully built, giving the order Alpha, Bravo,
        // Charlie, Delta at indexes 0 to 3.
        d.Paragraphs.Add(new Paragraph("Alpha")); d.Paragraphs.Add(bravo);
        d.Paragraphs.Add(charlie); d.Paragraphs.Add(new Paragraph("Delta"));
        return d;
    }

    // A small PNG image with the given description.
    internal static ImageData PngImage(string d = "", bool deco = false) =>
        new() { Bytes = Png(), ContentType = "image/png", WidthPt = 100, HeightPt = 60,
                Description = d, Decorative = deco };

    // A paragraph with a line break of the given clear kind beside a right-aligned floating picture.
    internal static Document LineBreakBesideFrameDocument(string clear)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        var p = new Paragraph { StyleId = "Normal" };
        p.Runs.Add(Run.OfText("Short"));
        // The break's clear kind is the argument, so one fixture serves every clear value. It
        // splits "Short" from the long text that follows.
        p.Runs.Add(Run.LineBreakRun(null, clear));
        p.Runs.Add(Run.OfText(
            "After the break this line carries on for a while so that it is a real line of text."));
        // A 120 by 80 picture, right-aligned in the column and starting at the paragraph's top,
        // with text allowed to wrap on both sides.
        p.Frames.Add(new FloatingFrame
        {
            Kind = FrameKind.Picture, Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 120, HeightPt = 80 },
            Width = 120, Height = 80, HRef = FrameRef.Column, HAlign = FrameAlign.Right,
            VRef = FrameRef.Paragraph, VOffset = 0, Wrap = WrapKind.Square, WrapText = "bothSides",
        });
        d.Paragraphs.Add(p);
        // A plain following paragraph shows where content resumes after the frame.
        d.Paragraphs.Add(new Paragraph("The next paragraph."));
        return d;
    }

    /// <summary>
    /// Level 0 reads "Article %1" and level 1 reads "Section %1.%2". Only level 1 is marked legal,
    /// so its reference to the level 0 number is written as a decimal.
    /// </summary>
    internal static Paragraph LegalListParagraph(string text, int level) =>
        new(text) { Format = new ParagraphFormat { List = ListKind.Number, ListId = 7, ListLevel = level,
                      ListNumberFormat = NumberFormat.Decimal,
                      ListBulletText = level == 0 ? "Article %1" : "Section %1.%2",
                      ListLegal = level == 1 } };

    /// <summary>
    /// The same labels as Labels, but piped, which keeps labels that contain spaces apart.
    /// </summary>
    internal static string LabelsPiped(Document d) =>
        string.Join(" | ", Enumerable.Range(0, d.Paragraphs.Count).Select(i => Paginator.LabelOf(d, i)));

    internal static Document FrameOnSecondDocument(bool pageBreak = false)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        foreach (var t in new[] { "First paragraph.", "Second paragraph.", "Third paragraph." })
            d.Paragraphs.Add(new Paragraph(t));
        if (pageBreak)
        {
            var p = new Paragraph { StyleId = "Normal" };
            p.Runs.Add(Run.PageBreakRun());
            // The replacement holds only a page break run.
            d.Paragraphs[1] = p;
        }
        // The frame is added after any replacement, so it always lands on the paragraph now at
        // index 1.
        d.Paragraphs[1].Frames.Add(new FloatingFrame
        {
            Kind = FrameKind.Picture, Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 100, HeightPt = 80 },
            Width = 100, Height = 80, HRef = FrameRef.Column, VRef = FrameRef.Paragraph, VOffset = 6,
            Wrap = WrapKind.Square,
        });
        return d;
    }

    internal static int FrameCount(Document d) => d.Paragraphs.Sum(p => p.Frames.Count);

    /// <summary>
    /// BehindText is true only for the Behind wrap kind.
    /// </summary>
    internal static FloatingFrame FrameWithWrap(WrapKind wk) => new()
    {
        Kind = FrameKind.Picture, Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 50, HeightPt = 40 },
        Width = 50, Height = 40, HRef = FrameRef.Column, HOffset = 0, VRef = FrameRef.Paragraph, VOffset = 0,
        Wrap = wk, BehindText = wk == WrapKind.Behind,
    };

    /// <summary>
    /// Each run of paragraph 0 becomes "text:language", with "-" when no language is set and "!"
    /// appended only when NoProof is explicitly true. For example, "Hello" in en-US with NoProof
    /// set gives "Hello:en-US!".
    /// </summary>
    internal static string LanguagesOf(Document d) =>
        string.Join("|", d.Paragraphs[0].Runs.Select(r =>
            r.Text + ":" + (r.Format.Language ?? "-") + (r.Format.NoProof == true ? "!" : "")));

    // One check's findings, flattened to a comparable string.
    private static string FindingsOf(ref AccessibilityFindings a) =>
        string.Join(",", a.a11y.Select(x => x.Rule + "@" + x.Paragraph));
}
