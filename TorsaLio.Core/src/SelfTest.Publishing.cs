using System.IO;
using System.IO.Compression;
using TorsaLio.Editing;
using TorsaLio.Io.Markdown;
using TorsaLio.Io.Pdf;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;
using TorsaLio.Spelling;

namespace TorsaLio;

/// <summary>Built-in scenario checks: helpers that build fixture documents and
/// read back what the exporters wrote.</summary>
public static partial class SelfTest {
    /// <summary>An opener carrying a footnote, then either a sixty-row table or
    /// eight paragraphs (optionally bulleted) long enough to cross a page.</summary>
    internal static Document BigSplitDoc(bool listBullets, bool table) {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Split";
        Paragraph opener = new("Opener with a note.", "Normal");
        doc.Paragraphs.Add(opener);
        if (table) {
            // Only the first cell of each row gets text, and the second column stays empty.
            Paragraph ta = new("After the table.", "Normal") { TableBefore = Table.Simple(60, 2, 400) };
            for (int r = 0; r < 60; r++)
                ta.TableBefore.Rows[r].Cells[0].Paragraphs[0].Runs.Add(Run.OfText("Row " + r + " of a long table that turns the page."));
            doc.Paragraphs.Add(ta);
        } else {
            for (int i = 1; i <= 8; i++) {
                // The first paragraph has 20 words and the rest have 60. Each word is unique, for
                // example "Word3.7 ", so a line can be traced back to its paragraph and position.
                Paragraph p = new(string.Concat(Enumerable.Range(1, i == 1 ? 20 : 60).Select(k => "Word" + i + "." + k + " ")), "Normal");
                if (listBullets) p.Format.List = ListKind.Bullet;
                doc.Paragraphs.Add(p);
            }
        }
        var ed = new Editor(doc);
        // The caret sits in paragraph 0 at offset 6, just after "Opener". The footnote is added
        // through the editor only after the table or paragraphs exist.
        ed.SetCaret(new DocPosition(0, 6));
        ed.InsertFootnote(false);
        return doc;
    }

    /// <summary>Front matter plus two chapters, each with a body paragraph and one
    /// titled section with its own body paragraph.</summary>
    internal static Document ChapteredDoc() {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Front matter.", "Normal"));
        foreach (var (title, body) in new[] { ("Chapter One", "A section of one"), ("Chapter Two", "A section of two") }) {
            doc.Paragraphs.Add(new Paragraph(title, "Heading1"));
            doc.Paragraphs.Add(new Paragraph("Body text under the chapter.", "Normal"));
            doc.Paragraphs.Add(new Paragraph(body, "Heading2"));
            doc.Paragraphs.Add(new Paragraph("Body text under the section.", "Normal"));
        }
        return doc;
    }

    /// <summary>The given paragraphs in body text, with an editor authoring as
    /// someone with changes tracked.</summary>
    internal static Document TrueQuoteDoc(out Editor ed, params string[] texts) {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        foreach (string t in texts) doc.Paragraphs.Add(new Paragraph(t, "Normal"));
        ed = new Editor(doc) { Author = "Ann", TrackChanges = true };
        return doc;
    }

    static void check(string name, bool ok, string? detail, ref ScenarioContext a) => a.check.Invoke(name, ok, detail);

    /// <summary>Adds one ZIP entry whose content is the given text.</summary>
    internal static void textEntry(ZipArchive z, string name, string content) {
        // Disposing the writer closes the entry stream. A ZIP archive being created allows only
        // one open entry at a time, so this must happen before the next CreateEntry.
        using var w = new StreamWriter(z.CreateEntry(name).Open());
        w.Write(content);
    }

    /// <summary>A deterministic pseudo-noise image as encoded bytes.</summary>
    internal static byte[] imageBytes(int w, int h, SkiaSharp.SKEncodedImageFormat format) {
        using var bmp = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque);
        uint st = 7;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                // This is a linear congruential step in unsigned arithmetic that wraps modulo
                // 2^32. The same seed always gives the same image, and the seed differs from the
                // one in noiseBytes, so the two images differ.
                st = st * 1664525 + 1013904223;
                // Only the top three bytes of the state become red, green and blue. The low byte
                // is dropped.
                bmp.SetPixel(x, y, new SkiaSharp.SKColor((byte)(st >> 24), (byte)(st >> 16), (byte)(st >> 8)));
            }
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(format, 85);
        return data.ToArray();
    }

    /// <summary>Total bytes under OEBPS/images in an EPUB.</summary>
    internal static long imageBytesIn(string epub) {
        using var z = ZipFile.OpenRead(epub);
        // Entry Length is the uncompressed size, so the total does not depend on how well the ZIP
        // compressed the images.
        return z.Entries.Where(e => e.FullName.StartsWith("OEBPS/images/")).Sum(e => e.Length);
    }

    /// <summary>Widest image on the first page of a PDF, in samples.</summary>
    internal static int widestImage(string pdf) {
        using var d = UglyToad.PdfPig.PdfDocument.Open(pdf);
        // Pages are numbered from 1. DefaultIfEmpty makes a page with no images return 0 instead
        // of throwing.
        return d.GetPage(1).GetImages().Select(i => i.WidthInSamples).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Grouping follows the current culture, for example "1,234,567" under en-US.
    /// </summary>
    internal static string bytes(long n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Pseudo-noise photograph-like bitmap so the encoder has something
    /// realistic to compress (a flat fill would flatter either codec equally).</summary>
    internal static byte[] noiseBytes(int w, int h, SkiaSharp.SKEncodedImageFormat format) {
        using var bmp = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque);
        uint s = 11;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                s = s * 1664525 + 1013904223;
                bmp.SetPixel(x, y, new SkiaSharp.SKColor((byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8)));
            }
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(format, 85);
        return data.ToArray();
    }
    internal static Document StoresDoc(int chapters, string? identifier, string? publisher) {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Stores";
        doc.Info.Identifier = identifier;
        doc.Info.Publisher = publisher;
        for (int i = 1; i <= chapters; i++) {
            doc.Paragraphs.Add(new Paragraph("Chapter " + i, "Heading1"));
            doc.Paragraphs.Add(new Paragraph("Words of chapter " + i + ".", "Normal"));
        }
        return doc;
    }

    /// <summary>An entry's text content — package, CSS, XHTML and navigation all
    /// read the same way; empty when the entry is missing.</summary>
    internal static string entryText(string epub, string name) {
        using var z = ZipFile.OpenRead(epub);
        ZipArchiveEntry? e = z.GetEntry(name);
        if (e == null) return "";
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    internal static bool hasEntry(string epub, string name) {
        using var z = ZipFile.OpenRead(epub);
        return z.GetEntry(name) != null;
    }

    /// <summary>Pixel dimensions of the first EPUB entry whose name starts with
    /// the given prefix, read from its image bytes.</summary>
    internal static (int W, int H) coverPixels(string epub, string prefix) {
        using var z = ZipFile.OpenRead(epub);
        // First throws when no entry matches the prefix. Any name not ending in ".png" is read as
        // JPEG.
        var e = z.Entries.First(x => x.FullName.StartsWith(prefix));
        using var ms = new MemoryStream();
        using (var s = e.Open()) s.CopyTo(ms);
        return new ImageData { Bytes = ms.ToArray(), ContentType = e.FullName.EndsWith(".png") ? "image/png" : "image/jpeg" }.PixelSize();
    }

    /// <summary>Size of the EPUB's cover image entry in bytes.</summary>
    internal static long coverSize(string epub) {
        using var z = ZipFile.OpenRead(epub);
        // This throws when the EPUB has no cover image entry, and it reports the uncompressed
        // length.
        return z.Entries.First(x => x.FullName.StartsWith("OEBPS/images/cover.")).Length;
    }

    /// <summary>A per-scenario EPUB path under the run's temp directory.</summary>
    static string storePath(string name, ref ScenarioContext a) => Path.Combine(a.tmp, "store-" + name + ".epub");

    /// <summary>A small document mixing formatting cases: justified body text, a
    /// styled heading and caption, a small underlined run, a symbol-font run and
    /// exact leading.</summary>
    internal static Document LargeDoc() {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Large";
        doc.Styles.DefaultRun.FontFamily = "Times New Roman";
        doc.Styles.DefaultRun.FontSize = 12;
        doc.Styles.DefaultParagraph.Alignment = Alignment.Justify;
        doc.Styles.DefaultParagraph.LineSpacingRule = LineSpacingRule.Multiple;
        doc.Styles.DefaultParagraph.LineSpacing = 1.0;
        doc.Styles.Add(new Style { Id = "Heading1", Name = "Heading 1", OutlineLevel = 1, Run = new RunFormat { FontSize = 16, Bold = true, FontFamily = "Georgia" }, Paragraph = new ParagraphFormat { Alignment = Alignment.Left } });
        doc.Styles.Add(new Style { Id = "Caption", Name = "Caption", Run = new RunFormat { FontSize = 9, Italic = true } });
        doc.AutoHyphenation = true;
        doc.Paragraphs.Add(new Paragraph("Chapter", "Heading1"));
        Paragraph body = new("Body text in a justified paragraph.", "Normal");
        body.Format.Alignment = Alignment.Justify;
        body.Runs[0].Format.Italic = true;
        doc.Paragraphs.Add(body);
        Paragraph edge = new("", "Normal");
        Run tiny = Run.OfText("tiny");
        tiny.Format.FontSize = 9;
        tiny.Format.Underline = true;
        edge.Runs.Add(tiny);
        Run symRun = Run.OfText("·");
        symRun.Format.FontFamily = "Symbol";
        edge.Runs.Add(symRun);
        doc.Paragraphs.Add(edge);
        Paragraph exact = new("Exact leading.", "Normal");
        exact.Format.LineSpacingRule = LineSpacingRule.Exact;
        exact.Format.LineSpacing = 14;
        doc.Paragraphs.Add(exact);
        doc.Paragraphs.Add(new Paragraph("Caption here.", "Caption"));
        return doc;
    }

    /// <summary>A whole book in one section at the given trim (in inches) and
    /// body size, with a small top margin, a body family and a heading family.</summary>
    internal static Document RealThingDoc(double widthIn, double heightIn, double body) {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Real Thing";
        doc.Info.Author = "J. Q. Writer";
        doc.Info.Publisher = "Harbor Lane Books";
        doc.Info.Identifier = "979-8-0000000-0-7";
        // Inches become points at 72 per inch, so a 6 by 9 trim gives 432 by 648. The top margin
        // of 43.2 points is 0.6 inch.
        doc.FinalSection.PageWidth = widthIn * 72;
        doc.FinalSection.PageHeight = heightIn * 72;
        doc.FinalSection.MarginTop = 43.2;
        doc.Styles.DefaultRun.FontFamily = "Book Antiqua";
        doc.Styles.DefaultRun.FontSize = body;
        doc.Styles.Get("Heading1").Run.FontFamily = "Arial";
        doc.Paragraphs.Add(new Paragraph("Chapter one", "Heading1"));
        doc.Paragraphs.Add(new Paragraph("The body.", "Normal"));
        return doc;
    }

    /// <summary>A paragraph's run texts concatenated.</summary>
    internal static string tableText(Paragraph p) => string.Concat(p.Runs.Select(r => r.Text));

    /// <summary>Two chapters whose paragraphs each carry several endnotes.</summary>
    internal static Document NoteDoc() {
        Document doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Notes";
        doc.Paragraphs.Add(new Paragraph("Chapter One", "Heading1"));
        doc.Paragraphs.Add(notedParagraph("First chapter text.", "Note A", "Note B", "Note C"));
        doc.Paragraphs.Add(new Paragraph("Chapter Two", "Heading1"));
        doc.Paragraphs.Add(notedParagraph("Second chapter text.", "Note D", "Note E"));
        return doc;
    }

    internal static Paragraph notedParagraph(string text, params string[] notes) {
        Paragraph p = new(text, "Normal");
        foreach (string n in notes) {
            Footnote fn = new() { IsEndnote = true };
            Paragraph np = new(n, "Normal");
            // Each note's own paragraph begins with a reference run that is not tied to a note.
            // The body paragraph gets one reference per note after its text, in the order given.
            np.Runs.Insert(0, Run.FootnoteRefRun(null));
            fn.Paragraphs.Add(np);
            p.Runs.Add(Run.FootnoteRefRun(fn));
        }
        return p;
    }

    /// <summary>Every placed span's text on one line, trimmed.</summary>
    internal static string lineText(LineBox l) => string.Concat(l.Line.Spans.Select(s => s.Text)).Trim();

    /// <summary>An entry's text from the scenario's "nd" EPUB; empty when missing.</summary>
    static string ndEntryText(string name, ref StoreEpubPaths a) {
        using var z = ZipFile.OpenRead(a.ndEpub);
        ZipArchiveEntry? e = z.GetEntry(name);
        if (e == null) return "";
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    static string gdEntryText(string name, ref StoreEpubPaths a) {
        using var z = ZipFile.OpenRead(a.gdEpub);
        ZipArchiveEntry? e = z.GetEntry(name);
        if (e == null) return "";
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    static string fdEntryText(string name, ref StoreEpubPaths a) {
        using var z = ZipFile.OpenRead(a.fdEpub);
        ZipArchiveEntry? e = z.GetEntry(name);
        if (e == null) return "";
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    /// <summary>The cover geometry for a destination, trim, page count and paper,
    /// optionally against a template, collecting notes when a list is given.</summary>
    internal static CoverGeometry coverGeometry(Destination d, TrimSize t, int pages, CoverPaper paper, string? template = null,
        List<string>? notes = null) =>
        CoverWrap.Geometry(new CoverWrapOptions { Destination = d, Trim = t, Pages = pages, Paper = paper, TemplatePath = template }, notes);

    internal static bool approx(double a, double b) => Math.Abs(a - b) < 0.5;

    /// <summary>"none" when two line sequences match (text, and baselines within
    /// half a point); otherwise the first difference.</summary>
    internal static string firstLineDiff((string Text, double Baseline)[] got, (string Text, double Baseline)[] want) {
        // Only the shared prefix is compared, so a count mismatch is reported only when every
        // shared line matches. Quoted texts are cut to 30 characters.
        for (int i = 0; i < Math.Min(got.Length, want.Length); i++)
            if (got[i].Text != want[i].Text || Math.Abs(got[i].Baseline - want[i].Baseline) >= 0.5)
                return $"line {i}: '{got[i].Text[..Math.Min(30, got[i].Text.Length)]}' {got[i].Baseline:0.##} vs "
                    + $"'{want[i].Text[..Math.Min(30, want[i].Text.Length)]}' {want[i].Baseline:0.##}";
        return got.Length != want.Length ? $"line counts {got.Length} vs {want.Length}" : "none";
    }

    /// <summary>
    /// The glyph box runs from 0.2 of the size below the baseline to 0.7 above it, and is half the
    /// size wide, with y increasing upward. For example, size 10 at x 50 and baseline 100 gives
    /// left 50, bottom 98, right 55 and top 107.
    /// </summary>
    internal static PdfImport.Glyph g(string font, double x, double baseline, double size) =>
        new(font, x, baseline - 0.2 * size, x + 0.5 * size, baseline + 0.7 * size, baseline, size);

    internal static byte[] photoBytes(int w, int h, SkiaSharp.SKColor color, SkiaSharp.SKEncodedImageFormat format) {
        // This is a flat fill of one colour, unlike the noise images, so the encoder output
        // reflects that single colour.
        using var bmp = new SkiaSharp.SKBitmap(w, h, isOpaque: false);
        bmp.Erase(color);
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(format, 90);
        return data.ToArray();
    }

    /// <summary>Column widths of the first table in a block format, parsed and laid out the
    /// way an open document is.</summary>
    internal static double[] gridColumns(ILineFormatter f, string md) {
        Document doc = MarkdownReader.Parse(md);
        doc.Styles.DefaultRun.Kerning = 1;     // a reference document authored in an
        doc.Styles.DefaultRun.Ligatures = "standardContextual";   // office package is kerned and ligatured
        new Paginator(f).Layout(doc);
        // First throws when the parsed text contains no table.
        return doc.Paragraphs.First(p => p.TableBefore != null).TableBefore!.GridColumns.ToArray();
    }

    /// <summary>
    /// Widths are shown to two decimals in the current culture.
    /// </summary>
    internal static string cols(double[] c) => string.Join(" | ", c.Select(w => w.ToString("F2")));

    internal static bool colsNear(double[] got, double[] want) =>
        got.Length == want.Length && got.Zip(want, (g, w) => Math.Abs(g - w)).All(d => d <= 0.6);

    internal static Document mdDoc(string md) {
        Document doc = MarkdownReader.Parse(md);
        // A reference document is authored in an office package, so kerning and
        // contextual ligatures are on.
        doc.Styles.DefaultRun.Kerning = 1;
        doc.Styles.DefaultRun.Ligatures = "standardContextual";
        return doc;
    }

    internal static Table searchTable(Document doc) =>
        doc.Paragraphs.First(p => p.TableBefore != null).TableBefore!;

    /// <summary>The punctuation rules raised for one paragraph of typed text, and
    /// that text with every suggested replacement applied.</summary>
    internal static (List<string> Rules, string Text) punct(string text, string lang = "en-US") {
        Document doc = Document.CreateEmpty();
        doc.Info.Language = lang;
        // The paragraphs are not cleared here. The text is typed through the editor and read back
        // from the first paragraph.
        new Editor(doc).InsertText(text);
        var issues = PunctuationCheck.Issues(doc, doc.Paragraphs[0]);
        string words = doc.Paragraphs[0].Text;
        // apply back to front so earlier offsets stay valid
        foreach (var i in issues.Where(i => i.Replacement != null).OrderByDescending(i => i.Start))
            words = words[..i.Start] + i.Replacement + words[(i.Start + i.Length)..];
        return (issues.Select(i => i.Rule).ToList(), words);
    }

    /// <summary>Walks the punctuation hits from the body's second paragraph on,
    /// up to twelve, recording each rule with its paragraph (or "(cell)") and a
    /// "*" once wrapped, and the first hit's ignore key.</summary>
    static List<string> punctuationWalk(IReadOnlySet<string> ignored, out string? firstKey, ref PunctuationWalkState a) {
        List<string> got = [];
        firstKey = null;
        EditContext ctx = EditContext.Body;
        // The scan starts at the body's second paragraph, and the wrap point passed below is that
        // same position, so a full cycle ends where it began.
        DocPosition p = new(1, 0);
        bool wrapped = false;
        // The twelve-step guard bounds the walk even if the scan keeps finding hits after
        // wrapping.
        for (int guard = 0; guard < 12; guard++) {
            PunctuationHit? hit = PunctuationScan.Next(a.wd, ignored, null,
                ctx, p, EditContext.Body, new DocPosition(1, 0), wrapped);
            if (hit == null) break;
            // Only the first hit's ignore key is kept.
            firstKey ??= hit.Issue.IgnoreKey;
            got.Add(hit.Issue.Rule + (hit.Kind == StoryKind.Cell ? "(cell)" : "@" + hit.Paragraph) + (hit.Wrapped ? "*" : ""));
            // Once the scan has wrapped, it stays marked as wrapped and is passed back in, so
            // later hits keep their "*".
            wrapped |= hit.Wrapped;
            // The context is carried forward, so a hit inside a table cell continues the scan from
            // that cell's story rather than from the body.
            ctx = hit.Context;
            // The next search resumes just past the hit's end, so the same issue is never returned
            // twice in a row.
            p = new DocPosition(hit.Paragraph, hit.Issue.Start + hit.Issue.Length);
        }
        return got;
    }

    /// <summary>A plain paragraph, then one formatted with `set`, the caret taken
    /// to its start and Backspace pressed as many times as asked; returns the
    /// paragraph count and the last paragraph's resolved indents and alignment.</summary>
    internal static (int Count, double Left, double FirstLine, Alignment Align, Editor Ed, Document Doc)
        indentedGap(Action<ParagraphFormat> set, int presses) {
        Document doc = Document.CreateEmpty();
        Editor e = new(doc);
        e.InsertText("Before.");
        e.InsertParagraphBreak();
        e.InsertText("Some words here.");
        ParagraphFormat f = new();
        set(f);
        e.SetCaret(new DocPosition(1, 0));
        e.ApplyParagraphFormat(f, false);
        // The caret is put back at the start of the formatted paragraph, so every press deletes
        // backward from there.
        e.SetCaret(new DocPosition(1, 0));
        for (int i = 0; i < presses; i++) e.DeleteBackward();
        // The last paragraph is the formatted one, unless the presses merged it into the one
        // before.
        ResolvedParagraphFormat r = doc.ResolvedParagraphFormat(doc.Paragraphs[^1]).Resolve();
        return (doc.Paragraphs.Count, r.LeftIndent, r.FirstLineIndent, r.Alignment, e, doc);
    }
}
