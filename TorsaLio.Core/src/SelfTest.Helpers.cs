/*
 * Supports the self-tests by building small documents, tables and paragraphs in the model, and by
 * turning results into short strings or counts that a test can compare. Results come from three
 * sources: PDF files read back through PdfReader, Word packages opened as zip archives and
 * searched with regular expressions, and computed layouts searched for where a paragraph landed.
 * The only shared state used is PdfReader.LastNote. Measure and MeasureFlags read it straight
 * after their own Read call, so the note belongs to that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorsaLio.Io.Pdf;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio;

public static partial class SelfTest
{
    /// <summary>
    /// Paragraphs with no runs are dropped unless a table sits before them. For example, paragraphs
    /// "A", an empty one, then "B" give "A|B".
    /// </summary>
    static string Visible(Document d) => string.Join("|",
        d.Paragraphs.Where(q => q.Runs.Count > 0 || q.TableBefore != null).Select(q => q.Text));

    /// <summary>
    /// Every row gets one cell per string. The grid is fixed at three columns of 156 whatever the
    /// row length. All six edges share one 0.5 black rule.
    /// </summary>
    static Table REmpty(string[][] cells)
    {
        var t = new Table();
        for (int i = 0; i < 3; i++) t.GridColumns.Add(156);
        var r10 = new BorderRule(0.5, Rgb.Black);
        t.Top = r10; t.Bottom = r10; t.Left = r10; t.Right = r10; t.InsideH = r10; t.InsideV = r10;
        foreach (var row in cells)
        {
            var tr = new TableRow();
            foreach (var text in row)
                tr.Cells.Add(CellOf(text));
            t.Rows.Add(tr);
        }
        return t;
    }

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace, so runs of spaces, tabs and
    /// newlines collapse. For example, " a \t b\n" gives "a b".
    /// </summary>
    static string Squash(string s) => string.Join(" ", s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Cells are taken row by row. Each cell's paragraph texts are joined and squashed, and the
    /// cells are then joined with "|".
    /// </summary>
    static string Cells(Table t) => string.Join("|",
        t.Rows.SelectMany(r => r.Cells).Select(c => Squash(string.Join(" ",
            c.Paragraphs.Select(q => q.Text)))));

    /// <summary>
    /// A part equal to "\t" becomes a tab run rather than literal text. Tab stops are only assigned
    /// when some are given, so an empty array leaves the format's tabs untouched.
    /// </summary>
    static Paragraph PRun(TabStop[] stops, string[] parts)
    {
        var p = new Paragraph { StyleId = "Normal" };
        if (stops.Length > 0) p.Format.Tabs = stops.ToList();
        foreach (var part in parts)
            p.Runs.Add(part == "\t" ? Run.TabRun() : Run.OfText(part));
        return p;
    }

    static TabStop ALeft(double at) => new(at, TabKind.Left, TabLeader.None);
    static TabStop ARight(double at) => new(at, TabKind.Right, TabLeader.None);

    static Paragraph Big(string text, double size, double after) =>
        new("", "Normal")
        {
            Runs = { Run.OfText(text, new RunFormat { FontSize = size, Bold = true }) },
            Format = { Alignment = Alignment.Center, SpaceAfter = after },
        };

    /// <summary>
    /// Only picture frames that actually hold image data are counted. Words are split on single
    /// spaces only, so tabs or newlines inside a word group are not separators.
    /// </summary>
    static (int withPictures, int words, string lastNote) Measure(string file)
    {
        var d = PdfReader.Read(file);
        var note = PdfReader.LastNote ?? "";
        int with = d.Paragraphs.SelectMany(p => p.Frames)
            .Count(f => f.Kind == FrameKind.Picture && f.Image != null);
        int words = d.Paragraphs.Sum(p => p.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        return (with, words, note);
    }

    // Returns (frames, index of the first framed paragraph, paragraphs,
    // visible text, note text, alt of the first framed picture, whether any
    // pixel of that picture is the blue line art).
    static (int frames, int firstHSpan, int paras, string text, string note, string alt, bool blueLine) MeasureFlags(string file)
    {
        var d = PdfReader.Read(file);
        var note = PdfReader.LastNote ?? "";
        var paras = d.Paragraphs.ToList();
        // Pairs each paragraph that has an image run carrying data with its index in the read-back
        // list.
        var framed = paras.Select((pp, i) => (pp, i)).Where(x => x.pp.Runs.Any(r => r.Kind == RunKind.Image && r.Image != null)).ToList();
        var visible = string.Join(" | ", paras.Select(pp => pp.Text));
        var alt = framed.Count > 0 ? framed[0].pp.Runs.First(r => r.Kind == RunKind.Image).Image!.Description ?? "" : "";
        bool blue = false;
        if (framed.Count > 0)
        {
            var img = framed[0].pp.Runs.First(r => r.Kind == RunKind.Image).Image!;
            using var bmp = SkiaSharp.SKBitmap.Decode(img.Bytes);
            // Decode can fail and return null, in which case blue stays false.
            if (bmp != null)
                for (int x = 0; x < bmp.Width && !blue; x += 3)
                    for (int y = 0; y < bmp.Height; y += 3)
                    {
                        var c = bmp.GetPixel(x, y);
                        if (c.Blue > 130 && c.Red < 70 && c.Green < 120) { blue = true; break; }
                    }
        }
        // The index is -1 when no paragraph holds an image.
        return (framed.Count, framed.Count > 0 ? framed[0].i : -1, paras.Count, visible, note, alt, blue);
    }

    /// <summary>
    /// Only a position strictly inside the sequence counts. For example, at 2 of 5 gives true,
    /// while 0 or 4 give false.
    /// </summary>
    static bool Interleaved(string text, int at, int count) =>
        at > 0 && at < count - 1;

    static string Words(string s) => string.Join(" ", s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    static Paragraph PPara(string text) =>
        new(text, "Normal") { Format = { Alignment = Alignment.Center } };

    static Paragraph PPageNo() =>
        new() { StyleId = "Normal", Runs = { Run.FieldRun(FieldKind.Page) },
                Format = { Alignment = Alignment.Center } };

    /// <summary>
    /// A missing default header or footer is treated as an empty list, which yields "".
    /// </summary>
    static string WriteParts(HeaderFooter h) =>
        string.Join(" / ", (h.Default ?? new()).Select(q => Words(q.Text)));

    static bool HasPageField(HeaderFooter h) =>
        (h.Default ?? new()).Any(q => q.Runs.Any(r => r.Kind == RunKind.Field && r.Field == FieldKind.Page));

    static Paragraph PRight(string text) =>
        new(text, "Normal") { Format = { Alignment = Alignment.Right } };

    static Paragraph PPage() =>
        new() { StyleId = "Normal", Runs = { Run.FieldRun(FieldKind.Page) },
                Format = { Alignment = Alignment.Center } };

    /// <summary>
    /// The note text goes into the first paragraph that Footnote.New supplies. The superscript
    /// reference run sits between the before and after text.
    /// </summary>
    static Paragraph FnPara(string before, string noteText, string after)
    {
        var p = new Paragraph(before, "Normal");
        var n = Footnote.New(false);
        n.Paragraphs[0].Runs.Add(Run.OfText(noteText));
        p.Runs.Add(Run.FootnoteRefRun(n, new RunFormat { Vertical = VerticalPosition.Superscript }));
        p.Runs.Add(Run.OfText(after));
        return p;
    }

    /// <summary>
    /// Footnote references show as "^" and text runs appear verbatim; other run kinds vanish. For
    /// example, "See" + ref + " below" gives "See^ below".
    /// </summary>
    static string Firsts(Paragraph q) => string.Concat(q.Runs.Select(r =>
        r.Kind == RunKind.FootnoteRef ? "^" :
        r.Kind == RunKind.Text ? r.Text : ""));

    // Whether the file carries a logical structure: a StructTreeRoot.
    static bool Tagged(string f) =>
        System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(f))
            .Contains("/StructTreeRoot");

    /// <summary>
    /// Looks in a.bxBack for the first paragraph starting with the prefix and returns its resolved
    /// format, or null when none matches.
    /// </summary>
    static ParagraphFormat? Resolved(string starts, ref BorderXCase a)
    {
        var fx = a.bxBack.Paragraphs.FirstOrDefault(x => x.Text.StartsWith(starts));
        return fx is null ? null : a.bxBack.ResolvedParagraphFormat(fx);
    }

    /// <summary>
    /// Gives one entry per paragraph: the Y of its first line on the first page, or -1 when it has
    /// none there.
    /// </summary>
    static List<double> Tops(DocumentLayout l, Document d) =>
        d.Paragraphs.Select(q => l.Pages[0].Lines.FirstOrDefault(x => x.Paragraph == q)?.Y ?? -1).ToList();

    /// <summary>
    /// The page is zero-based from PageOfParagraph and the position is the Top of the first line on
    /// it. A missing paragraph gives (-1, -1).
    /// </summary>
    static (int page, double y) Placed(DocumentLayout l, Document d, string starts)
    {
        int ix = d.Paragraphs.FindIndex(q => q.Text.StartsWith(starts));
        if (ix < 0) return (-1, -1);
        int page = l.PageOfParagraph(ix);
        var line = l.Pages[page].Lines.FirstOrDefault(x => x.Paragraph == d.Paragraphs[ix]);
        return (page, line?.Top ?? -1);
    }

    /// <summary>
    /// Collects _Toc names from hyperlink anchors, PAGEREF fields (which need a trailing space) and
    /// bookmark starts. The match is true only when every anchor and reference has a bookmark and
    /// the hyperlinks and PAGEREFs name the same targets in the same order.
    /// </summary>
    static (int parts, int refs, int anchors, bool match) Contents(string file)
    {
        using var z = System.IO.Compression.ZipFile.OpenRead(file);
        using var r = new StreamReader(z.GetEntry("word/document.xml")!.Open());
        string x = r.ReadToEnd();
        var hyper = System.Text.RegularExpressions.Regex.Matches(x, "<w:hyperlink [^>]*w:anchor=\"(_Toc[0-9]+)\"")
            .Select(m => m.Groups[1].Value).ToList();
        var pref = System.Text.RegularExpressions.Regex.Matches(x, "PAGEREF (_Toc[0-9]+) ")
            .Select(m => m.Groups[1].Value).ToList();
        var marks = System.Text.RegularExpressions.Regex.Matches(x, "<w:bookmarkStart [^>]*w:name=\"(_Toc[0-9]+)\"")
            .Select(m => m.Groups[1].Value).ToList();
        return (hyper.Count, pref.Count, marks.Count,
            hyper.Concat(pref).All(marks.Contains) && hyper.SequenceEqual(pref));
    }

    /// <summary>
    /// Builds ten two-column rows, each column 150 wide. Each first-column paragraph is appended to
    /// firsts so RowSpacing can find its lines later.
    /// </summary>
    static Table NestTable(List<Paragraph> firsts, ref NestCase a)
    {
        var t = new Table();
        t.GridColumns.Add(150);
        t.GridColumns.Add(150);
        var r = a.nestRule;
        t.Top = t.Bottom = t.Left = t.Right = t.InsideH = t.InsideV = r;
        for (int i = 0; i < 10; i++)
        {
            var row = new TableRow();
            var p = new Paragraph($"Row {i + 1}", "Normal");
            firsts.Add(p);
            var c1 = new TableCell();
            c1.Paragraphs.Add(p);
            row.Cells.Add(c1);
            var c2 = new TableCell();
            c2.Paragraphs.Add(new Paragraph($"Text {i + 1}.", "Normal"));
            row.Cells.Add(c2);
            t.Rows.Add(row);
        }
        return t;
    }

    /// <summary>
    /// The Tops of lines from those paragraphs are gathered across all pages and sorted. The result
    /// is the mean gap over nine intervals. For example, tops from 100 to 280 give 20.
    /// </summary>
    static double RowSpacing(List<Paragraph> firsts, ref NestCase a)
    {
        var spots = a.nestLay.Pages.SelectMany(pg10 => pg10.Lines)
            .Where(l => firsts.Contains(l.Paragraph)).Select(l => l.Top)
            .OrderBy(v => v).ToList();
        // Any count other than ten, such as a label wrapping onto two lines, returns -1.
        if (spots.Count != 10) return -1;
        return (spots[^1] - spots[0]) / (10 - 1);
    }

    static Paragraph PFrame(string label, double w, double sp, ref BorderCase a)
    {
        // The fill text is appended twice after the label. All four sides share one width and one
        // spacing.
        var p = new Paragraph(label + a.bxFill + a.bxFill, "Normal");
        p.Format.TopBorderWidth = p.Format.BottomBorderWidth =
            p.Format.LeftBorderWidth = p.Format.RightBorderWidth = w;
        p.Format.TopBorderSpace = p.Format.BottomBorderSpace =
            p.Format.LeftBorderSpace = p.Format.RightBorderSpace = sp;
        return p;
    }

    /// <summary>
    /// Unset widths and spaces print as 0, and invariant formatting keeps "." as the decimal point.
    /// For example, "top 1.5/4 bottom 0/0 left 0/0 right 0/0".
    /// </summary>
    internal static string FormatText(Paragraph? q) => q is null ? "missing" :
        FormattableString.Invariant($"top {q.Format.TopBorderWidth ?? 0}/{q.Format.TopBorderSpace ?? 0} bottom {q.Format.BottomBorderWidth ?? 0}/{q.Format.BottomBorderSpace ?? 0} left {q.Format.LeftBorderWidth ?? 0}/{q.Format.LeftBorderSpace ?? 0} right {q.Format.RightBorderWidth ?? 0}/{q.Format.RightBorderSpace ?? 0}");

    /// <summary>
    /// The prefix is compared ordinally. When nothing matches, the result is null despite the
    /// declared type.
    /// </summary>
    static Paragraph PStarts(string start, ref BorderCase a) =>
        a.bxBack.Paragraphs.FirstOrDefault(q => q.Text.StartsWith(start, StringComparison.Ordinal))!;


    /// <summary>
    /// A rule counts as full width when it is wider than 70% of the page. On a 612-wide page that
    /// means more than 428.4.
    /// </summary>
    internal static bool HasFullWidthRule(PageLayout g) =>
        g.Decorations.Any(x => x.IsBorder && x.Width > 0.7 * g.Section.PageWidth);

    /// <summary>
    /// Unlike Placed, this returns a one-based page number, or -1 when no line starts with the
    /// prefix.
    /// </summary>
    static int PageOf(DocumentLayout lay, string start)
    {
        for (int i = 0; i < lay.Pages.Count; i++)
            if (lay.Pages[i].Lines.Any(l => l.Paragraph?.Text.StartsWith(start, StringComparison.Ordinal) == true))
                return i + 1;
        return -1;
    }

    /// <summary>
    /// The default paragraphs are cleared first, then sixty justified paragraphs of five repeated
    /// sentences are added. Mirrored margins are 99 inside and 45 outside, against 72 on both sides
    /// otherwise.
    /// </summary>
    static Document BigMargins(bool mirrored)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        d.Styles.DefaultRun.FontFamily = "DejaVu Serif";
        d.FinalSection.MirrorMargins = mirrored;
        d.FinalSection.MarginLeft = mirrored ? 99 : 72;
        d.FinalSection.MarginRight = mirrored ? 45 : 72;
        for (int i = 0; i < 60; i++)
        {
            var p = new Paragraph($"Paragraph {i + 1}. " +
                string.Concat(Enumerable.Repeat("The committee considered the arrangement and recommended that the organisation continue its preparation for the conference. ", 5)), "Normal");
            p.Format.Alignment = Alignment.Justify;
            d.Paragraphs.Add(p);
        }
        return d;
    }

    /// <summary>
    /// Returns the stored SVG source of the first run that carries an image, which may be null.
    /// </summary>
    static byte[] ImageOf(Document d) =>
        d.Paragraphs.SelectMany(q => q.Runs).Where(r => r.Image != null)
            .Select(r => r.Image!.SvgOriginal).FirstOrDefault()!;

    /// <summary>
    /// Counts archive entries ending in ".svg" regardless of case.
    /// </summary>
    static int Svgs(string file)
    {
        using var z = System.IO.Compression.ZipFile.OpenRead(file);
        return z.Entries.Count(e => e.FullName.EndsWith(".svg",
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The tempered pattern keeps a match inside a single run by never crossing "&lt;/w:r&gt;", and
    /// Singleline lets "." span newlines. Any "$" in the picture markup is doubled so Replace
    /// treats it literally rather than as a group reference.
    /// </summary>
    static string Crafted(string xml, string mark, string pict) =>
        System.Text.RegularExpressions.Regex.Replace(xml,
            "<w:r>(?:(?!</w:r>).)*" + mark + "</w:t></w:r>",
            "<w:r><w:pict>" + pict.Replace("$", "$$") + "</w:pict></w:r>",
            System.Text.RegularExpressions.RegexOptions.Singleline);
}
