/*
 * Supplies the shared state and helpers for the self-tests. Check keeps a pass/fail tally with one
 * log line per outcome, and the other helpers build small documents, lay them out with a Paginator
 * over the shared fmt formatter and return one measured value to check. Most helpers make a fresh
 * Paginator per call, so their layouts share only fmt. Relayout reuses pag and ed2, RoundTrip and
 * WriteSquaresPdf write files under tmp, and OpensChapter reads styles from book, so those fields
 * must be assigned before those helpers run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TorsaLio.Editing;
using TorsaLio.Io.Docx;
using TorsaLio.Io.Pdf;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio;

public static partial class SelfTest
{
    #region building blocks

    /// <summary>
    /// The class sets none of its fields itself; at least log must be assigned before Check, and
    /// fmt before any layout or measuring helper.
    /// </summary>
    private sealed class Harness
    {
        public int pass;
        public int fail;
        public StringBuilder log;
        public ILineFormatter fmt;
        public Document book;
        public Paginator pag;
        public Editor ed2;
        public string tmp;

        /// <summary>
        /// Raises exactly one counter and appends a line such as "FAIL  name  — detail"; a null
        /// detail drops the dash part.
        /// </summary>
        internal void Check(string name, bool ok, string detail = null)
        {
            if (ok)
                pass++;
            else
                fail++;
            log.AppendLine($"{(ok ? "PASS" : "FAIL")}  {name}{(detail == null ? "" : "  — " + detail)}");
        }

        /// <summary>
        /// Builds a sentence and an empty paragraph, marks an index entry on characters 3 to 10 of
        /// the first, inserts a 3 by 3 table and then an index with the given column count. The
        /// tuple holds: the non-fill decorations counted up to the index top, the number of
        /// table-cell lines, the top of the first index line (NaN if none) and the lowest cell
        /// bottom (NaN if no cells).
        /// </summary>
        internal (int Rules, int CellLines, double IndexTop, double TableBottom) IndexAfterTable(int columns)
        {
            var doc = Document.CreateEmpty();
            doc.Paragraphs.Clear();
            doc.Paragraphs.Add(new Paragraph("An orchard in the morning.", "Normal"));
            doc.Paragraphs.Add(new Paragraph("", "Normal"));
            var ed = new Editor(doc);
            ed.SetSelection(new DocPosition(0, 3), new DocPosition(0, 10));
            ed.MarkIndexEntry("Orchard", null, null, null, false, false);
            ed.SetCaret(EditContext.Body, new DocPosition(1, 0));
            ed.InsertTable(3, 3);
            // The table is held by the paragraph whose TableBefore is set, so placing the caret at
            // character 0 of that paragraph puts the index at that paragraph.
            ed.SetCaret(EditContext.Body, new DocPosition(doc.Paragraphs.FindIndex(q => q.TableBefore is not null), 0));
            ed.InsertIndex(columns, false, false, true);
            var layout = new Paginator(fmt).Layout(doc);
            var lines = layout.Pages.SelectMany(pg => pg.Lines).ToList();
            var cellLines = lines.Where(l => l.Cell is not null).ToList();
            var made = doc.Paragraphs.First(q => q.TocField != null && q.TocField.IsIndex).TocField.Generated;
            // Generated index paragraphs are matched by reference, so only lines laid out from
            // those exact objects count.
            var firstIndexLine = lines.FirstOrDefault(l => made.Any(g => ReferenceEquals(g, l.Paragraph)));
            double indexTop = firstIndexLine?.Top ?? double.NaN;
            // The 4-point margin also counts rules drawn just below the index top; with no index
            // line, every non-fill decoration on page 0 is counted.
            int rules = layout.Pages[0].Decorations.Count(d => !d.Fill && d.Y <= (double.IsNaN(indexTop) ? double.MaxValue : indexTop + 4));
            return (rules, cellLines.Count, indexTop, cellLines.Count > 0 ? cellLines.Max(c => c.Top + c.Advance) : double.NaN);
        }

        /// <summary>
        /// Requires the first line to start at character 0, so a page that opens mid-paragraph
        /// never counts, and its style to have outline level 1 in book.
        /// </summary>
        internal bool OpensChapter(PageLayout p)
        {
            return !p.IsBlank && p.Lines.Count > 0 && p.Lines[0].Line.Start == 0
                && book.Styles.OutlineLevel(p.Lines[0].Paragraph.StyleId) == 1;
        }

        /// <summary>
        /// Lays out the document JustifiedDocument builds for the column and returns the first line
        /// of the paragraph with this exact text, minus trailing whitespace; First throws if no
        /// line matches.
        /// </summary>
        internal string FirstJustifiedLine(double column)
        {
            const string text = "The engine must decide for itself where a justified line ends, and it may not simply take every word that a compression could be made to hold, because Word weighs the two lines it could set against one another before it chooses one.";
            var first = new Paginator(fmt).Layout(JustifiedDocument(column)).Pages
                .SelectMany(pg => pg.Lines)
                .First(x => x.Paragraph.Text == text);
            return text.Substring(first.Line.Start, first.Line.Length).TrimEnd();
        }

        internal double Width(string s, ref MeasureScope scope)
        {
            return fmt.MeasureWidth(s, scope.Format);
        }

        /// <summary>
        /// Only a final comma, full stop or closing curly quote counts, and only in strings longer
        /// than one character. For "end," the result is Width("end,") - Width("end").
        /// </summary>
        internal double TrailingPunctuationWidth(string s, ref MeasureScope scope)
        {
            if (s.Length <= 1 || ",.”’".IndexOf(s[s.Length - 1]) < 0)
                return 0;
            return Width(s, ref scope) - Width(s.Substring(0, s.Length - 1), ref scope);
        }

        /// <summary>
        /// Relays out ed2's current document with the same pag, so it reflects edits made since the
        /// last layout.
        /// </summary>
        internal DocumentLayout Relayout()
        {
            return pag.Layout(ed2.Document);
        }

        /// <summary>
        /// Saves to tmp under the given name, overwriting any earlier file of that name, and reads
        /// it back as a new Document.
        /// </summary>
        internal Document RoundTrip(Document d, string name)
        {
            string path = Path.Combine(tmp, name);
            DocxWriter.Write(d, path);
            return DocxReader.Read(path);
        }

        /// <summary>
        /// Measures the content height on an empty document's first page, then sets one filler line
        /// at that height minus 40. With a content height of 648, the filler line is exactly 608
        /// high, leaving about 40 points for the table's first row.
        /// </summary>
        internal Document TableAfterTallFiller(int mode)
        {
            var doc = Document.CreateEmpty();
            doc.Paragraphs.Clear();
            doc.CompatibilityMode = mode;
            var page = new Paginator(fmt).Layout(Document.CreateEmpty()).Pages[0];
            double contentHeight = page.ContentBottom - page.ContentTop;

            var filler = new Paragraph("filler", "Normal");
            filler.Format.LineSpacingRule = LineSpacingRule.Exact;
            filler.Format.LineSpacing = contentHeight - 40;
            filler.Format.SpaceAfter = 0;
            doc.Paragraphs.Add(filler);

            // A 1 by 1 table of width 300 whose cell is emptied and refilled with a short label
            // and a long wrapping body, both with zero spacing, then attached before "After.".
            var table = Table.Simple(1, 1, 300);
            table.Rows[0].Cells[0].Paragraphs.Clear();
            var label = new Paragraph("Label line.", "Normal");
            label.Format.SpaceAfter = 0;
            label.Format.SpaceBefore = 0;
            var body = new Paragraph("Hi Claude. I am new to AI assistants and I would like to understand what you can help me with, and what you cannot, and more besides that.", "Normal");
            body.Format.SpaceAfter = 0;
            body.Format.SpaceBefore = 0;
            table.Rows[0].Cells[0].Paragraphs.Add(label);
            table.Rows[0].Cells[0].Paragraphs.Add(body);
            doc.Paragraphs.Add(new Paragraph("After.", "Normal") { TableBefore = table });
            return doc;
        }

        /// <summary>
        /// Lays out a plain paragraph and a bullet paragraph with the same font, size and multiple
        /// line spacing. It returns the bullet line's advance minus the plain line's, so a positive
        /// value means the bullet line takes more height.
        /// </summary>
        internal double BulletAdvanceGap(double mult)
        {
            var doc = Document.CreateEmpty();
            doc.Paragraphs.Clear();
            var plain = new Paragraph("Plain line in Book Antiqua eleven.", "Normal");
            plain.Format.LineSpacingRule = LineSpacingRule.Multiple;
            plain.Format.LineSpacing = mult;
            plain.Format.SpaceAfter = 0;
            var bullet = new Paragraph("Bullet item in Book Antiqua eleven.", "Normal");
            bullet.Format.LineSpacingRule = LineSpacingRule.Multiple;
            bullet.Format.LineSpacing = mult;
            bullet.Format.SpaceAfter = 0;
            bullet.Format.List = ListKind.Bullet;
            bullet.Format.ListBulletText = "\uF0B7";
            bullet.Format.ListBulletFont = "Symbol";
            // Fonts are set per run after construction, so every run of both paragraphs uses the
            // same face and size.
            foreach (var p in new[] { plain, bullet })
            {
                foreach (var r in p.Runs)
                {
                    r.Format.FontFamily = "Book Antiqua";
                    r.Format.FontSize = 11;
                }
            }
            doc.Paragraphs.Add(plain);
            doc.Paragraphs.Add(bullet);
            var page = new Paginator(fmt).Layout(doc).Pages[0];
            var plainLine = page.Lines.First(l => ReferenceEquals(l.Paragraph, plain));
            return page.Lines.First(l => ReferenceEquals(l.Paragraph, bullet)).Advance - plainLine.Advance;
        }

        internal double FirstCellX(Document d)
        {
            return new Paginator(fmt).Layout(d).Pages[0].Lines.First(l => l.IsCell).X;
        }

        internal double CentredLineY(Document d)
        {
            return new Paginator(fmt).Layout(d).Pages[0].Lines.First(l => l.Paragraph.Text == "centred line").Y;
        }

        internal bool HasCandidateLine(Document d)
        {
            return new Paginator(fmt).Layout(d).Pages[0].Lines.Any(l => l.Paragraph.Text == "candidate");
        }

        /// <summary>
        /// Adds one 612 by 792 point page per entry and draws that many 5-point red squares in rows
        /// of 30 on a 16-point pitch from (60, 80). For example, square 31 (i = 31) lands at x = 60
        /// + 1·16 = 76, y = 80 + 1·16 = 96.
        /// </summary>
        internal string WriteSquaresPdf(string name, int[] squares)
        {
            string path = Path.Combine(tmp, name);
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (int count in squares)
                {
                    var page = pdf.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(612);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(792);
                    using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                    {
                        var brush = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(200, 30, 30));
                        for (int i = 0; i < count; i++)
                            gfx.DrawRectangle(brush, 60 + i % 30 * 16, 80 + i / 30 * 16, 5, 5);
                    }
                }
                // Saving and returning inside the using block means the document is disposed only
                // after the file is written.
                pdf.Save(path);
                return path;
            }
        }

        /// <summary>
        /// Imports the PDF and inspects it only when exactly one picture frame with image data
        /// results. It then checks that the picture is full-page size within half a point, anchored
        /// to the page on both axes, and samples two pixels.
        /// </summary>
        internal (int Pictures, bool FullPage, bool SquareRed, bool GapWhite, int Pages, string Note) ImportSquares(string file)
        {
            var doc = PdfReader.Read(file);
            string note = PdfReader.LastNote ?? "";
            var pictures = doc.Paragraphs
                .SelectMany(p => p.Frames)
                .Where(f => f.Kind == FrameKind.Picture && f.Image != null)
                .ToList();
            bool fullPage = false;
            bool squareRed = false;
            bool gapWhite = false;
            if (pictures.Count == 1)
            {
                fullPage = Math.Abs(pictures[0].Width - 612) < 0.5 && Math.Abs(pictures[0].Height - 792) < 0.5
                    && pictures[0].HRef == FrameRef.Page && pictures[0].VRef == FrameRef.Page;
                using (var bmp = SkiaSharp.SKBitmap.Decode(pictures[0].Image.Bytes))
                {
                    if (bmp != null)
                    {
                        // Point positions are scaled to pixels. (62.5, 82.5) lies inside the first
                        // square, which spans 60–65 and 80–85. (70.5, 90.5) lies in the gap before
                        // the next square, which starts at 76 horizontally and 96 vertically.
                        var inSquare = bmp.GetPixel((int)(62.5 * bmp.Width / 612), (int)(82.5 * bmp.Height / 792));
                        var inGap = bmp.GetPixel((int)(70.5 * bmp.Width / 612), (int)(90.5 * bmp.Height / 792));
                        squareRed = inSquare.Red > 150 && inSquare.Green < 90 && inSquare.Blue < 90;
                        gapWhite = inGap.Red > 240 && inGap.Green > 240 && inGap.Blue > 240;
                    }
                }
            }
            // The page count comes from laying out the imported document, and a null reader note
            // is reported as an empty string.
            return (pictures.Count, fullPage, squareRed, gapWhite, new Paginator(fmt).Layout(doc).Pages.Count, note);
        }
    }

    #endregion
}
