/*
 * Helpers for the pagination and field self-tests, in two groups. Builders assemble small
 * documents shaped to stress one layout case: a frame amid wrapping text, a one-cell table after
 * filler, keep-lines, orphan control, lists, centred sections and header and footer bands. Readers
 * turn a document, paragraph or layout result into a compact string or count for comparison, such
 * as cached field text, bookmark marks, underline settings or field spans. The helpers share no
 * state and can be called in any order, but Cached reads only paragraph 0 and CachedText only
 * paragraph 1, so their documents must put the fields there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;
using MWrap = TorsaLio.Model.WrapKind;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace TorsaLio;

public static partial class SelfTest
{
    // Frames: wrap geometry around a frame ----

    internal static Document WrapGeom(MWrap wk)
    {
        // Clearing after CreateEmpty leaves only the paragraphs added here, so index 3 below is
        // the fourth of the six.
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        for (int pi = 0; pi < 6; pi++)
            d.Paragraphs.Add(new Paragraph($"Paragraph {pi + 1} of the frame-above text, long enough to wrap " +
                "onto a second and a third line at the full width of the page so that the band the picture " +
                "makes is met by several lines.", "Normal"));
        // The picture sits 200pt right of and 10pt below the margin. With the Dist values, the
        // area text keeps clear of is 118pt wide (9+100+9) and 92pt tall (6+80+6).
        d.Paragraphs[3].Frames.Add(new FloatingFrame
        {
            Kind = FrameKind.Picture,
            Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 100, HeightPt = 80 },
            Width = 100, Height = 80,
            HRef = FrameRef.Margin, HOffset = 200, VRef = FrameRef.Margin, VOffset = 10,
            Wrap = wk, WrapText = "bothSides",
            DistTop = 6, DistBottom = 6, DistLeft = 9, DistRight = 9,
        });
        return d;
    }

    internal static Run FieldRun(string instr, string cached)
    {
        // The run's text is the field's cached result, and InField ties it to the instruction.
        // FieldRun, DateRun and PgNumRun build runs the same way.
        var r = Run.OfText(cached);
        r.InField = new FieldSpan { Instruction = instr };
        return r;
    }

    internal static Paragraph WordPageBreak() =>
        new() { StyleId = "Normal", Runs = { Run.PageBreakRun() } };

    /// <summary>
    /// Joins the text of every run in the second paragraph whose instruction matches exactly. It
    /// yields "" when none match.
    /// </summary>
    internal static string CachedText(Document d, string instr) =>
        string.Concat(d.Paragraphs[1].Runs
            .Where(r => r.InField?.Instruction == instr).Select(r => r.Text));


    // Multi-level lists -----

    internal static Paragraph NumPara(string text, int level) =>
        new(text, "Normal")
        {
            Format = { List = ListKind.Number, ListId = 7, ListLevel = level },
        };

    /// <summary>
    /// Like CachedText, but reads the given paragraph rather than a fixed one.
    /// </summary>
    internal static string Marker(Paragraph p, string instr) =>
        string.Concat(p.Runs.Where(r => r.InField?.Instruction == instr).Select(r => r.Text));

    /// <summary>
    /// Its cached text is a one-letter placeholder, for tests that only care that it gets replaced.
    /// </summary>
    internal static Run FReg(string instr)
    {
        var r = Run.OfText("x");
        r.InField = new FieldSpan { Instruction = instr };
        return r;
    }

    internal static string Cached(Document d, string instr) =>
        string.Concat(d.Paragraphs[0].Runs
            .Where(r => r.InField?.Instruction == instr).Select(r => r.Text));

    /// <summary>
    /// Keeps the order of lInstr, so caches "3" and "" give "3|".
    /// </summary>
    private static string LayOut(Document d, IEnumerable<string> lInstr) =>
        string.Join("|", lInstr.Select(x => Cached(d, x)));

    /// <summary>
    /// Order is plain DATE, the long and short date pictures, then TIME. The backslashes put a
    /// literal \@ switch into the instruction.
    /// </summary>
    internal static string DateCaches(Document d) =>
        $"{Cached(d, "DATE")}|{Cached(d, "DATE \\@ \"dddd, d MMMM yyyy\"")}"
        + $"|{Cached(d, "DATE \\@ \"ddd d MMM yy\"")}|{Cached(d, "TIME")}";

    internal static Run DateRun(string instr, string cached)
    {
        var r = Run.OfText(cached);
        r.InField = new FieldSpan { Instruction = instr };
        return r;
    }


    internal static string BkOf(Paragraph p, string instr) =>
        string.Concat(p.Runs.Where(r => r.InField?.Instruction == instr).Select(r => r.Text));

    internal static Run PgNumRun(string instr, string cached)
    {
        var r = Run.OfText(cached);
        r.InField = new FieldSpan { Instruction = instr };
        return r;
    }


    // Marks and their positions, in document order, one paragraph per
    // "|"-separated group so a failure names the offending paragraph.
    internal static string Marks(Document d) =>
        string.Join("|", d.Paragraphs.Select(q => string.Join(",", q.BookmarkMarks
            .Select(b => b.Name + (b.IsStart ? "s" : "e") + b.Offset))));


    // Underline styles / colour ----------------------

    internal static string UlOf(Document d) => string.Join(",", d.Paragraphs[0].Runs
        .Select(r => r.Text.Trim() + ":"
            + (r.Format.Underline != true ? "none" : r.Format.UnderlineStyle ?? "single")
            + (r.Format.UnderlineColor is { } c ? "#" + c.ToHex() : "")));


    /// <summary>
    /// Preserve keeps leading and trailing spaces in the written w:t text.
    /// </summary>
    internal static Wordprocessing.Run R(string s) => new(new OpenXmlElement[]
    {
        new Wordprocessing.Text(s) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve },
    });

    /// <summary>
    /// A run holding only a fldChar of the given type. With Instr and R it spells out a complex
    /// field in raw WordprocessingML: begin, code, separate, result, end.
    /// </summary>
    internal static Wordprocessing.Run Fc(Wordprocessing.FieldCharValues t) => new(new OpenXmlElement[]
    { new Wordprocessing.FieldChar { FieldCharType = t } });

    internal static Wordprocessing.Run Instr(string s) => new(new OpenXmlElement[]
    {
        new Wordprocessing.FieldCode(s) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve },
    });

    /// <summary>
    /// Runs outside any field give "" rather than null.
    /// </summary>
    internal static string InstrOf(Run r) => r.InField?.Instruction ?? "";

    /// <summary>
    /// Emits "instruction=text" for each run of consecutive runs sharing one FieldSpan object. Runs
    /// outside fields emit nothing. Runs "a", "1"(PAGE), "2"(same PAGE span), "b" give "PAGE=12".
    /// </summary>
    internal static string Spans(Paragraph q)
    {
        var out_ = new List<string>(); FieldSpan? cur = null; var sb = new StringBuilder();
        foreach (var r in q.Runs)
        {
            // Compares by reference, so two adjacent fields with the same instruction text still
            // come out as two entries.
            if (!ReferenceEquals(r.InField, cur))
            {
                if (cur != null) out_.Add(cur.Instruction + "=" + sb);
                sb.Clear(); cur = r.InField;
            }
            if (cur != null) sb.Append(r.Text);
        }
        // Flushes the group still open when the paragraph ends inside a field.
        if (cur != null) out_.Add(cur.Instruction + "=" + sb);
        return string.Join("|", out_);
    }


    internal static bool IsFirst(LineBox l) =>
        l.Line.Spans.Any(s => s.Start == -2);


    /// <summary>
    /// First throws if the ruler has no mark of that kind. With several, the first one's position
    /// is used.
    /// </summary>
    internal static double P(RulerModel m, RulerMarkKind k) => m.Marks.First(x => x.Kind == k).Position;


    private static Run FindSided(string DescAlt, Paragraph para)
    {
        // The local P hides the P methods inside this body. First throws when no image run has
        // that description.
        var P = para.Runs.First(r => r.Kind == RunKind.Image && r.Image?.Description == DescAlt);
        return P;
    }


    internal static int Count(string hay, string needle)
    {
        int n = 0;
        // Each search resumes after the end of the last match, so matches never overlap: "aaaa"
        // holds "aa" twice.
        for (int i = hay.IndexOf(needle, StringComparison.Ordinal); i >= 0;
             i = hay.IndexOf(needle, i + needle.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    internal static Document Filler(int n)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        for (int p = 0; p < n; p++)
            d.Paragraphs.Add(new Paragraph($"Filler line {p + 1}.", "Normal"));
        return d;
    }

    internal static (Document d, Table t) RepeatableTable(int fill,
        Func<TableCell, TableCell> fillCell)
    {
        var d = Filler(fill);
        var t = Table.Simple(1, 1, contentWidth: 300.0);
        t.Rows[0].Cells[0].Shading = Rgb.FromHex("EEEEEE");
        // fillCell's return value is ignored, so it must change the cell in place.
        fillCell(t.Rows[0].Cells[0]);
        // The table hangs off the "After." paragraph through TableBefore, so it lays out between
        // the filler and that paragraph.
        d.Paragraphs.Add(new Paragraph("After.", "Normal") { TableBefore = t });
        return (d, t);
    }

    /// <summary>
    /// Returns the cell it was given so it can be passed straight as RepeatableTable's fillCell.
    /// </summary>
    internal static TableCell CodeLines(TableCell c)
    {
        c.Paragraphs.Clear();
        for (int i = 0; i < 6; i++) c.Paragraphs.Add(new Paragraph($"Code line {i + 1}", "Normal"));
        return c;
    }

    internal static Document Repeat(double fillerHeight)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        // A height of zero or less skips the filler, so the table starts at the top of the body.
        if (fillerHeight > 0)
        {
            var filler = new Paragraph("filler", "Normal");
            filler.Format.LineSpacingRule = LineSpacingRule.Exact;
            filler.Format.LineSpacing = fillerHeight;
            // Exact spacing with no space before or after makes fillerHeight the only space the
            // filler line takes.
            filler.Format.SpaceBefore = 0; filler.Format.SpaceAfter = 0;
            d.Paragraphs.Add(filler);
        }
        var t = Table.Simple(1, 1, contentWidth: 300.0);
        var cell = t.Rows[0].Cells[0];
        // Seven points above and below the five code lines add to the row height the pagination
        // has to place.
        cell.MarginTop = 7; cell.MarginBottom = 7;
        cell.Paragraphs.Clear();
        for (int i = 0; i < 5; i++)
        {
            // The text goes in a separate run so the Consolas 8.5pt format applies to it.
            var line = new Paragraph("", "Normal");
            line.Runs.Add(Run.OfText($"code line {i + 1}",
                new RunFormat { FontFamily = "Consolas", FontSize = 8.5 }));
            line.Format.SpaceBefore = 0; line.Format.SpaceAfter = 1.5;
            line.Format.LineSpacingRule = LineSpacingRule.Multiple; line.Format.LineSpacing = 1.0;
            cell.Paragraphs.Add(line);
        }
        var end = new Paragraph("After.", "Normal") { TableBefore = t };
        end.Format.SpaceBefore = 0;
        d.Paragraphs.Add(end);
        return d;
    }
    private static void Entry(string name, string xml, ZipArchive za)
    {
        // Disposing the writer closes the entry stream before another entry is created, as
        // ZipArchive in create mode allows one open entry at a time.
        using var w = new StreamWriter(za.CreateEntry(name).Open());
        w.Write(xml);
    }

    internal static Document CellMargins(int mode, double cellMargin, double rule)
    {
        var d = new Document { CompatibilityMode = mode };
        var t = Table.Simple(1, 1, contentWidth: 300.0);
        var bd = new BorderRule(rule, Rgb.Black);
        // All six edges share one BorderRule instance.
        t.Top = t.Left = t.Bottom = t.Right = t.InsideH = t.InsideV = bd;
        var cell = t.Rows[0].Cells[0];
        cell.MarginLeft = cell.MarginRight = cellMargin;
        // Uses the paragraph Table.Simple already put in the cell.
        cell.Paragraphs[0].Runs.Add(Run.OfText("CELL"));
        d.Paragraphs.Add(new Paragraph("After.", "Normal") { TableBefore = t });

        return d;
    }

    internal static Document VJust(bool trailingEmpty, bool pageBreak)
    {
        var d = new Document();
        // Centring is set on the final section, so it applies to the page holding the line.
        d.FinalSection.VerticalAlign = VerticalAlignment.Center;
        var p = new Paragraph("centred line", "Normal");
        p.Format.SpaceAfter = 6;
        d.Paragraphs.Add(p);

        // When both flags are set, the page-break paragraph comes before the trailing empty one.
        if (pageBreak)
        {
            var b = new Paragraph();
            b.Runs.Add(Run.PageBreakRun());
            d.Paragraphs.Add(b);
        }
        if (trailingEmpty) d.Paragraphs.Add(new Paragraph());
        return d;
    }

    internal static Document KeepLines(double fillerHeight, bool keepLines, int repeats)
    {
        var d = new Document();
        var filler = new Paragraph("filler", "Normal");
        filler.Format.LineSpacingRule = LineSpacingRule.Exact;
        filler.Format.LineSpacing = fillerHeight;
        filler.Format.SpaceBefore = filler.Format.SpaceAfter = 0; 
        d.Paragraphs.Add(filler);
        // repeats copies of the phrase, separated by single spaces. More repeats wrap onto more
        // lines.
        var w = new Paragraph(string.Join(" ", Enumerable.Repeat(
            "wrap these words onto several lines", repeats)), "Normal");
        w.Format.SpaceBefore = w.Format.SpaceAfter = 0 ;
        w.Format.KeepLinesTogether = keepLines;
        d.Paragraphs.Add(w);
        return d;
    }

    /// <summary>
    /// Counts only the wrapped paragraph's lines on the page, since band lines and the filler lack
    /// "wrap". page indexes Pages from zero.
    /// </summary>
    internal static int PageLines(DocumentLayout d, int page) =>
        d.Pages[page].Lines.Count(l => !l.IsBand && l.Paragraph.Text.Contains("wrap"));

    internal static Document Orphan(double fillerHeight, double after)
    {
        var d = new Document();
        var filler = new Paragraph("filler", "Normal");
        filler.Format.LineSpacingRule = LineSpacingRule.Exact;
        filler.Format.LineSpacing = fillerHeight;
        filler.Format.SpaceBefore = filler.Format.SpaceAfter = 0;
        d.Paragraphs.Add(filler);
        var b = new Paragraph("candidate", "Normal");
        // after is the candidate's space after, the value the orphan check is tried against before
        // "tail".
        b.Format.SpaceBefore = 0; b.Format.SpaceAfter = after;   
        d.Paragraphs.Add(b);
        d.Paragraphs.Add(new Paragraph("tail", "Normal"));
        return d;
    }

    /// <summary>
    /// Sets no ListLevel, unlike NumPara.
    /// </summary>
    internal static Paragraph P(string t, int id) =>
        new(t, "Normal") { Format = { List = ListKind.Number, ListId = id } };

    /// <summary>
    /// Gives the trimmed text of the first span on paragraph i's first line, which is the list
    /// marker when one is drawn. Gives "-" when there is no line or span.
    /// </summary>
    internal static string Marker(DocumentLayout lay, int i) => lay.LinesOf(i).Count > 0 && lay.LinesOf(i)[0].Line.Spans.Count > 0
        ? lay.LinesOf(i)[0].Line.Spans[0].Text.Trim() : "-";

    internal static Paragraph Li(string t, ListKind k, int id, int level)
    {
        var p = new Paragraph(t, "Normal");
        p.Format.List = k;
        p.Format.ListId = id;
        p.Format.ListLevel = level;
        // At level 1 this gives LeftIndent 36 and FirstLineIndent -18, so the first line starts
        // 18pt in, where the marker hangs.
        p.Format.LeftIndent = 18 + 18 * level;
        p.Format.FirstLineIndent = -18 ;
        // Bullets use "•" at level 0 and "o" below it. Numbered lists leave the bullet text unset.
        if (k == ListKind.Bullet) p.Format.ListBulletText = level == 0 ? "•" : "o";
        return p;
    }

    private static void AddP(string t, Document sd)
    {
        sd.Paragraphs.Add(new Paragraph(t, "Normal"));
    }

    private static void AddH(string t, Document sd)
    {
        // The object initializer replaces the whole Format, so the heading carries only these list
        // settings.
        sd.Paragraphs.Add(new Paragraph(t, "Heading1")
        {
            Format = new ParagraphFormat
            { List = ListKind.Number, ListLevel = 0, ListId = 1 },
        });
    }

    private static void Pbr(Document sd)
    {
        var pb = new Paragraph { StyleId = "Normal" }; 
        pb.Runs.Add(Run.PageBreakRun());
        sd.Paragraphs.Add(pb);
    }

    internal static Paragraph Capped(string lead, string code)
    {
        // The closing "|" after the field run shows where the field's cached result ends.
        var p = new Paragraph("", "Normal") { Runs = { Run.OfText(lead) } };
        var r = Run.OfText("cached"); r.InField = new FieldSpan { Instruction = code };
        p.Runs.Add(r); p.Runs.Add(Run.OfText("|"));
        return p;
    }

    /// <summary>
    /// Joins every span's text across the lines, then strips U+2060 word joiners and U+200B
    /// zero-width spaces.
    /// </summary>
    internal static string Extract(List<LineBox> lines) =>
        string.Concat(lines.SelectMany(l => l.Line.Spans).Select(s => s.Text))
              .Replace("\u2060", "").Replace("\u200B", "");

    internal static (Document doc, List<Paragraph> header, List<Paragraph> footer, SectionProperties sect, Editor e) HeaderFooter()
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Body one", "Normal"));
        doc.Paragraphs.Add(new Paragraph("Body two", "Normal"));
        var header = new List<Paragraph> { new Paragraph("Running head", "Normal") };
        var footer = new List<Paragraph> { new Paragraph("Footer line", "Normal") };
        // The same list objects are returned to the caller, so a test can check whether an edit
        // replaced or changed them.
        doc.FinalSection.Header.Default = header;
        doc.FinalSection.Footer.Default = footer;
        // Page numbering for the final section starts at 5.
        doc.FinalSection.PageNumberStart = 5;
        return (doc, header, footer, doc.FinalSection, new Editor(doc));
    }


    internal static bool FooterOk(List<Paragraph> band, string text)
    {
        // True only when the band has exactly one paragraph with that text and carries no page or
        // column break, section end or table.
        return band.Count == 1 && band[0].Text == text &&
               band.All(p => !p.IsPageBreak && !p.IsColumnBreak &&
                             p.SectionEnd == null && p.TableBefore == null);
    }

}
