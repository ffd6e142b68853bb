/*
 * Builds fixture documents for the self-tests and returns what each one produces. Each builder
 * makes an empty Document, clears its paragraphs, fills it, and lays it out with a Paginator over
 * the given ILineFormatter. The PDF builders then write the layout, reopen the file with PdfSharp,
 * draw vector graphics onto page 0 and save it over the same path. RowRuledTable instead sends a
 * table through PdfWriter and PdfReader and reports what came back. The short expression-bodied
 * helpers at the end are predicates and string builders that test results the tests already hold,
 * several against Squash-ed text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;

namespace TorsaLio;

public static partial class SelfTest
{
    /// <summary>Lays out a short text, writes it as PDF, then draws a bar chart (as rectangles or polygons) and some lines over the first page.</summary>
    private static string BarChartPdf(ILineFormatter fmt, string tmp, string name, int sentences, int bars, int lines, bool asLines = false)
    {
        var doc = Document.CreateEmpty();
        // Clearing right after CreateEmpty makes the paragraphs added below the whole content of
        // the document.
        doc.Paragraphs.Clear();
        doc.Styles.DefaultRun.FontFamily = "DejaVu Serif";
        doc.Paragraphs.Add(new Paragraph("Rainfall by month", "Normal"));
        for (int s = 0; s < sentences; s++)
            doc.Paragraphs.Add(new Paragraph("The orchard was planted in rows running north to south.", "Normal"));
        var path = Path.Combine(tmp, name);
        // The layout is written first and then reopened in Modify mode, so the drawing below lands
        // on top of the text already on page 0.
        PdfWriter.Write(new Paginator(fmt).Layout(doc), path, new PdfExportOptions());
        using (var pdf = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            using (var gfx = XGraphics.FromPdfPage(pdf.Pages[0]))
            {
                var fill = new XSolidBrush(XColor.FromArgb(30, 90, 160));
                for (int bar = 0; bar < bars; bar++)
                {
                    // Every bar's bottom edge is y + h = 640, so the bars share a baseline and
                    // grow upward. Bar 0 spans y 600 to 640 at x 100, and bar 2 spans y 520 to 640
                    // at x 240. With a step of 70 and a width of 40, neighbouring bars are 30
                    // apart.
                    double x = 100 + bar * 70;
                    double y = 640 - 40 * (bar + 1);
                    double w = 40;
                    double h = 40 * (bar + 1);
                    // With asLines set, the same rectangle is drawn as a four-point polygon. The
                    // filled area stays the same but the PDF path differs.
                    if (!asLines)
                        gfx.DrawRectangle(fill, x, y, w, h);
                    else
                        gfx.DrawPolygon(fill, new[] { new XPoint(x, y), new XPoint(x + w, y), new XPoint(x + w, y + h), new XPoint(x, y + h) }, XFillMode.Winding);
                }
                var pen = new XPen(XColor.FromArgb(160, 40, 40), 1.5);
                for (int line = 0; line < lines; line++)
                    gfx.DrawLine(pen, (double)(100 + line * 60), (double)(600 - line % 2 * 90), (double)(160 + line * 60), (double)(510 + line % 2 * 90));
            }
            pdf.Save(path);
        }
        return path;
    }

    /// <summary>
    /// Lays out prose with a gap (and, for the labelled kinds, a centred label line), writes it as PDF and
    /// draws the named kind of drawing into the gap or over the page. Returns the file, the bottom of the
    /// prose above the gap, the top of the prose below it, and the top of the label line (0 when there is none).
    /// </summary>
    private static (string file, double top, double bottom, double labelTop) FloaterPdf(ILineFormatter fmt, string tmp, string name, string what)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Styles.DefaultRun.FontFamily = "DejaVu Serif";
        // Paragraphs 0 to 2 are this sentence doubled, so paragraph 2 is the last prose paragraph
        // above the gap.
        var sentence = "The orchard was planted in rows running north to south, so that every tree had the morning sun. ";
        for (int n = 0; n < 3; n++)
            doc.Paragraphs.Add(new Paragraph((sentence + sentence).Trim(), "Normal"));
        // Only these five kinds get the centred label paragraph. It becomes paragraph 3 and pushes
        // the after paragraph to index 4.
        bool labelled = what is "labelled" or "badge" or "note" or "joined" or "apart";
        var label = new Paragraph("Jan Feb Mar", "Normal");
        label.Format.SpaceBefore = 110;
        label.Format.Alignment = Alignment.Center;
        if (labelled)
            doc.Paragraphs.Add(label);
        var after = new Paragraph("After the drawing the text goes on. " + sentence.Trim(), "Normal");
        // Without a label, the gap is the single 230pt space before the after paragraph. With a
        // label, it is two 110pt spaces around the label line.
        after.Format.SpaceBefore = labelled ? 110 : 230;
        doc.Paragraphs.Add(after);
        for (int n = 0; n < 2; n++)
            doc.Paragraphs.Add(new Paragraph((sentence + sentence).Trim(), "Normal"));

        var layout = new Paginator(fmt).Layout(doc);
        int afterAt = doc.Paragraphs.IndexOf(after);
        var pageLines = layout.Pages[0].Lines;
        // These Max and Min calls need the matching lines to be on page 0; on an empty sequence
        // they throw InvalidOperationException. Top is the lowest line bottom of paragraph 2, and
        // bottom is the first line of the after paragraph.
        double top = pageLines.Where(lb => lb.ParagraphIndex == 2).Max(lb => lb.Y + lb.Height);
        double bottom = pageLines.Where(lb => lb.ParagraphIndex == afterAt).Min(lb => lb.Y);
        double proseTop = pageLines.Where(lb => lb.ParagraphIndex == 2).Min(lb => lb.Y);
        // When labelled, labelTop is the Y of the label paragraph's highest line. Otherwise it is
        // 0.
        double labelTop = labelled ? pageLines.Where(lb => lb.ParagraphIndex == 3).Min(lb => lb.Y) : 0d;

        var path = Path.Combine(tmp, name);
        PdfWriter.Write(layout, path, new PdfExportOptions());
        using (var pdf = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            using (var gfx = XGraphics.FromPdfPage(pdf.Pages[0]))
            {
                var fill = new XSolidBrush(XColor.FromArgb(30, 90, 160));
                var pen = new XPen(XColor.FromArgb(160, 40, 40), 1.5);
                // Layout Y values are used directly as XGraphics coordinates, whose origin is the
                // page's top-left. The drawing area is inset 30pt from the prose above and below.
                double gapTop = top + 30d;
                double gapBottom = bottom - 30d;
                if (what == "shapes")
                {
                    // The ellipse fills the gap's full height, the Bezier zigzags between the
                    // gap's top and bottom, and the triangle sits on the gap bottom.
                    gfx.DrawEllipse(fill, 200d, gapTop, 90d, gapBottom - gapTop);
                    gfx.DrawBezier(pen, 300d, gapBottom, 340d, gapTop, 380d, gapBottom, 420d, gapTop);
                    gfx.DrawPolygon(fill, new[] { new XPoint(430d, gapBottom), new XPoint(460d, gapTop), new XPoint(490d, gapBottom) }, XFillMode.Winding);
                }
                else if (what == "bars")
                {
                    for (int bar = 0; bar < 5; bar++)
                        gfx.DrawRectangle(fill, (double)(180 + bar * 55), gapBottom - 25 * (bar + 1), 35d, (double)(25 * (bar + 1)));
                }
                else if (what == "labelled")
                {
                    // The two 60pt circles are centred vertically on labelTop, at x 150–210 and
                    // 402–462. The curve joins their inner edges at labelTop+34 and sags toward
                    // labelTop+60, below the label line.
                    gfx.DrawEllipse(fill, 150d, labelTop - 30d, 60d, 60d);
                    gfx.DrawEllipse(fill, 402d, labelTop - 30d, 60d, 60d);
                    gfx.DrawBezier(pen, 210d, labelTop + 34d, 270d, labelTop + 60d, 340d, labelTop + 60d, 402d, labelTop + 34d);
                }
                else if (what == "badge")
                {
                    // The outlined ellipse spans x 196 to 416 and labelTop-40 to labelTop+60, so
                    // it rings the label line.
                    gfx.DrawEllipse(pen, 196d, labelTop - 40d, 220d, 100d);
                }
                else if (what == "note")
                {
                    // An alpha of 60 makes the shade translucent, so the text under it stays
                    // visible.
                    var shade = new XSolidBrush(XColor.FromArgb(60, 200, 170, 90));
                    // The height is worked out so the rectangle runs from 4pt above paragraph 2's
                    // first line down to labelTop+66.
                    gfx.DrawRectangle(shade, 66d, proseTop - 4d, 480d, labelTop + 66d - (proseTop - 4d));
                    gfx.DrawEllipse(pen, 196d, labelTop - 40d, 220d, 100d);
                }
                else if (what == "joined" || what == "apart")
                {
                    var black = new XPen(XColors.Black, 1d);
                    // There are three 110×34 boxes at x 96, 251 and 406, with 45pt between them.
                    // Each box spans labelTop-10 to labelTop+24.
                    gfx.DrawRectangle(black, 96d, labelTop - 10d, 110d, 34d);
                    gfx.DrawRectangle(black, 251d, labelTop - 10d, 110d, 34d);
                    gfx.DrawRectangle(black, 406d, labelTop - 10d, 110d, 34d);
                    if (what == "joined")
                    {
                        // For "joined", the connectors run at labelTop+7, the vertical middle of
                        // the boxes, from one box's right edge to the next box's left edge.
                        gfx.DrawLine(black, 206d, labelTop + 7d, 251d, labelTop + 7d);
                        gfx.DrawLine(black, 361d, labelTop + 7d, 406d, labelTop + 7d);
                    }
                }
                else if (what == "box")
                {
                    var green = new XSolidBrush(XColor.FromArgb(225, 240, 225));
                    var outline = new XPen(XColors.Black, 0.75);
                    // Passing both a pen and a brush gives a filled rectangle with an outline.
                    gfx.DrawRectangle(outline, green, 150d, gapTop, 300d, gapBottom - gapTop);
                }
                else if (what == "oval-round-the-page")
                {
                    // The ellipse's box spans x 40 to 572 and y 40 to 752.
                    gfx.DrawEllipse(pen, 40d, 40d, 532d, 712d);
                }
                else if (what == "crossed-out")
                {
                    // The two diagonals share the same box corners, so together they draw an X.
                    gfx.DrawLine(pen, 60d, 60d, 552d, 732d);
                    gfx.DrawLine(pen, 552d, 60d, 60d, 732d);
                }
            }
            pdf.Save(path);
        }
        return (path, top, bottom, labelTop);
    }

    /// <summary>
    /// Writes a table ruled only horizontally (every row, or just under the heading row) to a print PDF,
    /// reads it back and reports the recovered cells, whether any upright rule came back and whether the
    /// top and bottom rules came back.
    /// </summary>
    private static string RowRuledTable(ILineFormatter fmt, string tmp, IEnumerable<string[]> rrCells, bool everyRow, out int tables, out bool upright, out bool ruleOver)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Styles.DefaultRun.FontFamily = "DejaVu Serif";
        doc.Paragraphs.Add(new Paragraph("The orchard was planted in rows running north to south, so that every tree had the morning sun.", "Normal"));
        var table = new Table();
        for (int col = 0; col < 4; col++)
            table.GridColumns.Add(117d);
        var rule = new BorderRule(0.75, Rgb.Black);
        table.Top = rule;
        table.Bottom = rule;
        // When only the heading is ruled, InsideH is None and the single inner rule comes from the
        // first row's cell bottom borders set below.
        table.InsideH = everyRow ? rule : BorderRule.None;
        foreach (var cells in rrCells)
        {
            var row = new TableRow();
            foreach (var text in cells)
                row.Cells.Add(CellOf(text));
            table.Rows.Add(row);
        }
        if (!everyRow)
        {
            foreach (var cell in table.Rows[0].Cells)
                cell.BorderBottom = rule;
        }
        // The table is carried as the TableBefore of the following paragraph. The readback finds
        // tables the same way.
        doc.Paragraphs.Add(new Paragraph("After the table the text goes on, a line long enough to run to the margin and over it.", "Normal") { TableBefore = table });
        var path = Path.Combine(tmp, everyRow ? "row-ruled-every.pdf" : "row-ruled-heading.pdf");
        PdfWriter.Write(new Paginator(fmt).Layout(doc), path, PdfExportOptions.For(PdfPreset.Print));

        var back = PdfReader.Read(path);
        var found = back.Paragraphs.Where(q => q.TableBefore != null).Select(q => q.TableBefore).ToList();
        tables = found.Count;
        upright = false;
        ruleOver = false;
        // If the readback does not hold exactly one table, upright and ruleOver stay false. The
        // method then returns every paragraph's text joined by " | " so the mismatch can be seen.
        if (found.Count != 1)
            return string.Join(" | ", back.Paragraphs.Select(q => q.Text));

        var read = found[0];
        // The property pattern is false for null cell borders as well as for invisible ones. Any
        // single visible vertical border, at table or cell level, makes upright true.
        upright = read.Left.IsVisible || read.Right.IsVisible || read.InsideV.IsVisible
            || read.Rows.SelectMany(r => r.Cells).Any(c => c.BorderLeft is { IsVisible: true } || c.BorderRight is { IsVisible: true });
        // Every cell in the first row needs a visible top border, and every cell in the last row a
        // visible bottom. A row with no cells passes All.
        ruleOver = read.Rows.Count > 0
            && read.Rows[0].Cells.All(c => c.BorderTop is { IsVisible: true })
            && read.Rows[read.Rows.Count - 1].Cells.All(c => c.BorderBottom is { IsVisible: true });
        // Rows are joined with ";", cells with "," and the paragraphs in a cell with a space. Two
        // rows of two cells come out as "a,b;c,d".
        return string.Join(";", read.Rows.Select(r =>
            string.Join(",", r.Cells.Select(c =>
                string.Join(" ", c.Paragraphs.Select(q => q.Text.Trim()))))));
    }

    /// <summary>
    /// Lays out a paragraph with a footnote reference, an exact-height filler of the given height and a
    /// long target paragraph; returns how many of the target's lines land on the first page.
    /// </summary>
    private static int TargetLinesOnFirstPage(ILineFormatter fmt, double h, out DocumentLayout lay, out Paragraph target)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        var reference = new Paragraph("Reference paragraph.", "Normal");
        doc.Paragraphs.Add(reference);
        // The footnote is tied to the reference paragraph through a superscript reference run. Its
        // text takes room on page 1, which leaves less for the target.
        var note = Footnote.New(false);
        note.Paragraphs[0].Runs.Add(Run.OfText("Note.", null));
        reference.Runs.Add(Run.FootnoteRefRun(note, new RunFormat { Vertical = VerticalPosition.Superscript }));
        var filler = new Paragraph("filler", "Normal");
        // Exact spacing with no space before or after makes the filler exactly h points tall.
        // Varying h moves the target down the page.
        filler.Format.LineSpacingRule = LineSpacingRule.Exact;
        filler.Format.LineSpacing = h;
        filler.Format.SpaceAfter = 0d;
        filler.Format.SpaceBefore = 0d;
        doc.Paragraphs.Add(filler);
        target = new Paragraph(string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog and keeps running until the line is full of words that wrap. ", 3)), "Normal");
        doc.Paragraphs.Add(target);
        doc.Paragraphs.Add(new Paragraph("Follower paragraph.", "Normal"));
        lay = new Paginator(fmt).Layout(doc);
        // Out parameters cannot be captured in a lambda, so target is copied to a local first.
        var t = target;
        // Lines are counted by reference identity of their Paragraph, not by equal text.
        return lay.Pages[0].Lines.Count(lb => (object)lb.Paragraph == t);
    }

    /// <summary>Lays out long German compounds in a narrow column with automatic hyphenation and returns the text of each line.</summary>
    private static string[] HyphenatedLines(ILineFormatter fmt, string docLang, string runLang, bool noProof)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Language = docLang;
        doc.AutoHyphenation = true;
        // With a 250pt page and 36pt margins, the measure is 178pt, too narrow for the compounds
        // to fit unbroken.
        doc.FinalSection.PageWidth = 250d;
        doc.FinalSection.MarginLeft = 36d;
        doc.FinalSection.MarginRight = 36d;
        var para = new Paragraph("", "Normal");
        // Language and NoProof are set on the run, apart from the document language, so the caller
        // can vary each separately.
        para.Runs.Add(Run.OfText("Die Rechtsschutzversicherungsgesellschaften und die Geschwindigkeitsbegrenzung der Arbeitsunfähigkeitsbescheinigung und Nahrungsmittelunverträglichkeit sind lang und schwierig.", new RunFormat { Language = runLang, NoProof = noProof }));
        doc.Paragraphs.Add(para);
        // Lines from every page are included. Each line's spans are concatenated and trailing
        // whitespace is trimmed.
        return new Paginator(fmt).Layout(doc).Pages
            .SelectMany(pg => pg.Lines)
            .Select(lb => string.Concat(lb.Line.Spans.Select(sp => sp.Text)).TrimEnd())
            .ToArray();
    }

    /// <summary>Returns the first two lines of a paragraph set in 12pt Times New Roman, each as its text followed by "@" and its width.</summary>
    private static string[] FirstTwoLines(ILineFormatter fmt, string paragraph, bool justify, bool hanging = true)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Language = "en-US";
        doc.AutoHyphenation = false;
        doc.HangingPunctuation = hanging;
        // A 288pt page with 36pt margins leaves a 216pt measure.
        doc.FinalSection.PageWidth = 288d;
        doc.FinalSection.PageHeight = 720d;
        doc.FinalSection.MarginLeft = 36d;
        doc.FinalSection.MarginRight = 36d;
        var para = new Paragraph("", "Normal");
        para.Runs.Add(Run.OfText(paragraph, new RunFormat { FontFamily = "Times New Roman", FontSize = 12 }));
        para.Format.Alignment = justify ? Alignment.Justify : Alignment.Left;
        doc.Paragraphs.Add(para);
        return new Paginator(fmt).Layout(doc).Pages[0].Lines.Take(2).ToList()
            .Select(lb => string.Concat(lb.Line.Spans.Select(sp => sp.Text)).TrimEnd() + $"@{lb.Line.Width:F1}")
            .ToArray();
    }

    /// <summary>
    /// Only runs whose InField is this same FieldSpan object count, compared by reference, and
    /// their texts are concatenated in run order.
    /// </summary>
    private static string FieldResult(Paragraph backP, FieldSpan s)
        => string.Concat(backP.Runs.Where(r => (object)r.InField == s).Select(r => r.Text));

    /// <summary>
    /// An instruction " PAGE ", locked, with runs reading "3", gives "PAGE [locked] = 3".
    /// </summary>
    private static string FieldAspect(Paragraph backP, FieldSpan s)
        => s.Instruction.Trim() + (s.Locked ? " [locked]" : "") + " = " + FieldResult(backP, s);

    /// <summary>
    /// The expected body text is built the same way as the stored texts, through Squash, so spacing
    /// differences do not matter.
    /// </summary>
    private static bool BodyKept(List<string> fbTexts, string frFill, int q)
        => fbTexts.Contains(Squash($"Body {q}. " + frFill));

    /// <summary>
    /// A band counts as kept only if both its Front and Chapter paragraphs are present.
    /// </summary>
    private static bool BandKept(List<string> bodyTexts, string bandFill, int q)
        => bodyTexts.Contains(Squash($"Front {q}. " + bandFill))
           && bodyTexts.Contains(Squash($"Chapter {q}. " + bandFill));

    private static bool NamesAHead(string[] shHeads, string x)
        => shHeads.Any(h => x.Contains(h));

    /// <summary>
    /// Margins within 1pt of shTop count as equal.
    /// </summary>
    private static bool MarginTopIs(SectionProperties x, double shTop)
        => Math.Abs(x.MarginTop - shTop) <= 1d;

    /// <summary>
    /// A candidate's second item may be up to 2 characters longer than the longest note. Max throws
    /// if fnTexts is empty.
    /// </summary>
    private static bool NoLongerThanNotes(string[] fnTexts, (string, string) c)
        => c.Item2.Length <= fnTexts.Max(x => x.Length) + 2;

    private static bool HoldsANote(string[] fnTexts, string t)
        => fnTexts.Any(n => t.Contains(n));

    /// <summary>
    /// Compares entry k of both lists with a 1pt tolerance; k must be a valid index in each.
    /// </summary>
    private static bool RuleUnmoved(List<double> ruIs, List<double> ruWas, int k)
        => Math.Abs(ruIs[k] - ruWas[k]) <= 1d;

    private static ParagraphFormat ResolvedFormat(Document spBack, Paragraph q)
        => spBack.ResolvedParagraphFormat(q);

    /// <summary>
    /// The bounds check comes before indexing. Numbering starts at 1 while q is zero-based, so q =
    /// 0 expects "Objective 1. " plus the fill.
    /// </summary>
    private static bool ObjectiveInBox(List<string> inBox, string cellFill, int q)
        => q < inBox.Count && inBox[q] == Squash($"Objective {q + 1}. " + cellFill);

    private static bool IsHeadLine(Paragraph headPara, LineBox l)
        => (object)l.Paragraph == headPara;

    private static bool InFirstColumn(HashSet<Paragraph> firstCol, LineBox l)
        => firstCol.Contains(l.Paragraph);

    /// <summary>
    /// True when x is more than 0.01 from the smallest row value. Min throws on an empty list.
    /// </summary>
    private static bool AboveLowest(List<double> rows, double x)
        => Math.Abs(x - rows.Min()) > 0.01;

    /// <summary>
    /// Matches only the end mark of "_Ref_orchard" placed at the very end of r2's text.
    /// </summary>
    private static bool IsOrchardRefEnd(Paragraph r2, BookmarkMark b)
        => b.Name == "_Ref_orchard" && !b.IsStart && b.Offset == r2.Length;
}
