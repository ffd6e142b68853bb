/*
 * Helper classes for the self-test checks, each holding fields that a test assigns before use and
 * exposing small predicates, descriptions and builders that are passed into LINQ queries over
 * documents, layouts, comments, licensing and recovery files. The fixtures build test documents (a
 * shaded one-cell box table, body paragraphs or a 3×4 table with an optional floating picture),
 * and the checks then inspect line boxes, decorations, spans and placed frames from the resulting
 * layout. Most geometry comparisons allow a small tolerance (0.01, 0.5 or 0.6), and object
 * membership is tested with ReferenceEquals, so a copy with equal content never matches. A field
 * must be set before any member that reads it is called, or that member throws on null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorsaLio.Io;
using TorsaLio.Layout;
using TorsaLio.L10n;
using TorsaLio.Licensing;
using TorsaLio.Model;
using TorsaLio.Editing;

namespace TorsaLio;

public static partial class SelfTest
{
    private sealed partial class BoxSideRules
    {
        /// <summary>
        /// True when x's left edge matches down[0].X and its right edge (X + Width) matches
        /// down[1]'s right edge, each within 0.01; for example down[0].X = 72 and down[1] spanning
        /// 300 to 450 require x to run from 72 to 450.
        /// </summary>
        internal bool MatchesOuterEdges(Decoration x)
        {
            return Math.Abs(x.X - down[0].X) < 0.01
                     && Math.Abs((x.X + x.Width) - (down[1].X + down[1].Width)) < 0.01;
        }
    }

    /// <summary>
    /// green and pale must be set before BuildBox; HasBoxBorders compares against the same two
    /// values, so a table read back can be checked against what was built.
    /// </summary>
    private sealed class BoxTableFixture
    {
        public Rgb green;
        public Rgb pale;

        internal Table BuildBox(string head)
        {
            Table t = new Table { GridColumns = { 450 } };
            // One BorderRule instance is shared by Right, Top and Bottom, while Left gets a
            // separate 1.5-wide rule, so HasBoxBorders can tell the left side from the others by
            // width.
            BorderRule brd = new BorderRule(0.75, green);
            t.Right = brd;
            t.Top = t.Bottom = brd;
            t.Left = new BorderRule(1.5, green);
            TableRow row = new TableRow();
            TableCell cell = new TableCell { Shading = pale };
            Paragraph first = new Paragraph(head, "Normal");
            // Indexing Runs[0] assumes the constructor put the heading text into a first run.
            first.Runs[0].Format.Bold = true;
            first.Runs[0].Format.FontSize = 13;
            cell.Paragraphs.Add(first);
            cell.Paragraphs.Add(new Paragraph("The first paragraph in the box says what the box is for, and it runs on long enough to fill more than one line of the cell.", "Normal"));
            cell.Paragraphs.Add(new Paragraph("The second paragraph in the box.", "Normal"));
            row.Cells.Add(cell);
            t.Rows.Add(row);
            return t;
        }

        internal bool HasBoxBorders(Table g)
        {
            // Only the top and left colours are compared; bottom colour, right colour and bottom
            // width are not checked.
            return g.Rows[0].Cells[0].Shading == pale
                     && g.Top.Color == green
                     && g.Left.Color == green
                     && Math.Abs(g.Left.Width - 1.5) < 0.01
                     && Math.Abs(g.Top.Width - 0.75) < 0.01
                     && Math.Abs(g.Right.Width - 0.75) < 0.01;
        }
    }

    private sealed class GreyRuleCheck
    {
        public Rgb wGrey;
        public Rgb wGrey2;

        /// <summary>
        /// The paragraph must have only whitespace text and a 0.75 bottom border; an unset width
        /// counts as 0 and fails, and the type pattern also rejects a missing colour before either
        /// grey is compared.
        /// </summary>
        internal bool IsGreyRule(Paragraph q)
        {
            return q.Text.Trim().Length == 0
                     && Math.Abs((q.Format.BottomBorderWidth ?? 0) - 0.75) < 0.01
                     && q.Format.BottomBorderColor is Rgb c
                     && (c == wGrey || c == wGrey2);
        }
    }

    private sealed class HorizontalRuleChecks
    {
        public List<Paragraph> rulesRead;
        public PageLayout hrPage;
        public List<Paragraph> rules2;
        public Paragraph hwPara;
        public List<LineBox> hwLines;
        public Document h1;

        internal LineBox LineOfRule(int n)
        {
            // Returns null when fewer than n + 1 rules were read; otherwise it returns the first
            // laid-out line whose paragraph is the same object as the nth rule, or null if none
            // was laid out.
            if (rulesRead.Count <= n) return null;
            return hrPage.Lines.FirstOrDefault(b => ReferenceEquals(b.Paragraph, rulesRead[n]));
        }

        /// <summary>
        /// Keeps fill decorations whose whole vertical extent lies within the band from b.Top to
        /// b.Top + b.Advance, with 0.01 slack. For example, Top 100 and Advance 12 admit a fill at
        /// Y 104 with height 1.5, because 105.5 ≤ 112.01. A null line gives an empty list, so the
        /// result of LineOfRule can be passed in directly.
        /// </summary>
        internal List<Decoration> FillsInLine(LineBox b)
        {
            if (b != null)
                return hrPage.Decorations.Where(d => d.Fill && d.Y >= b.Top - 0.01
                    && d.Y + d.Height <= b.Top + b.Advance + 0.01).ToList();
            return new List<Decoration>();
        }

        internal bool RuleRoundTrips(int n)
        {
            // Every rule property must be equal, with only Height allowed a 0.001 difference; both
            // paragraphs at n must carry a Rule.
            return (rules2[n].Rule.IsPicture == rulesRead[n].Rule.IsPicture
                && rules2[n].Rule.Percent == rulesRead[n].Rule.Percent
                && rules2[n].Rule.Fill == rulesRead[n].Rule.Fill
                && rules2[n].Rule.Align == rulesRead[n].Rule.Align
                && rules2[n].Rule.NoShade == rulesRead[n].Rule.NoShade
                && Math.Abs(rules2[n].Rule.Height - rulesRead[n].Rule.Height) < 0.001);
        }

        internal bool InRuleParagraph(LineBox l)
        {
            return ReferenceEquals(l.Paragraph, hwPara);
        }

        internal bool IsRuleInsideParagraph(Decoration d)
        {
            // Looks for a fill 1.5 high and wider than 1 whose top lies strictly between the top
            // of the first line in hwLines and the bottom (Top + Advance) of the last one; hwLines
            // must not be empty.
            return d.Fill && Math.Abs(d.Height - 1.5) < 0.001 && d.Width > 1
                && d.Y > hwLines[0].Top
                && d.Y < hwLines[hwLines.Count - 1].Top + hwLines[hwLines.Count - 1].Advance;
        }

        internal bool HasHeadingSpaceAfter(Paragraph q)
        {
            // An unset SpaceAfter becomes -1, so it can only match if the resolved value of the
            // first paragraph in h1 is also -1.
            return (q.Format.SpaceAfter ?? -1) == h1.ResolvedParagraphFormat(h1.Paragraphs[0]).Resolve().SpaceAfter;
        }
    }

    private sealed class SectionComparison
    {
        public List<(SectionProperties, int, int)> got;
        public List<(SectionProperties, int, int)> want;

        internal bool SectionMatches(int k)
        {
            SectionProperties g = got[k].Item1;
            SectionProperties w = want[k].Item1;
            // A section matches when DescribeSection gives the same text for both and both integer
            // items are equal; both lists need at least k + 1 entries.
            return DescribeSection(g) == DescribeSection(w) && got[k].Item2 == want[k].Item2
                     && got[k].Item3 == want[k].Item3;
        }
    }

    private sealed class ParagraphLineCheck
    {
        public Paragraph pwPara;

        internal bool InParagraph(LineBox l)
        {
            return ReferenceEquals(l.Paragraph, pwPara);
        }
    }

    /// <summary>
    /// Every predicate here compares by reference, so only lines and frames laid out from the exact
    /// cell and paragraph objects held in the fields match.
    /// </summary>
    private sealed class RepeatedHeaderChecks
    {
        public TableCell cc;
        public Paragraph rpHeadPara;

        internal bool InCell(LineBox l)
        {
            return ReferenceEquals(l.Cell, cc);
        }

        internal bool InHeadParagraph(LineBox l)
        {
            return ReferenceEquals(l.Paragraph, rpHeadPara);
        }

        internal bool InCellLater(LineBox l)
        {
            return ReferenceEquals(l.Cell, cc);
        }

        internal bool InHeadParagraphLater(LineBox l)
        {
            return ReferenceEquals(l.Paragraph, rpHeadPara);
        }

        internal bool FrameInCell(PlacedFrame f)
        {
            return ReferenceEquals(f.Cell, cc);
        }
    }

    private sealed class ListItemChecks
    {
        public Paragraph liPara;

        internal bool InListItem(LineBox l)
        {
            return ReferenceEquals(l.Paragraph, liPara);
        }

        internal bool StartsWithListText(PositionedSpan sp)
        {
            // Ordinal comparison of the span's start against the first three characters of
            // liPara's text; that text must be at least three characters long or Substring throws.
            return sp.Text.StartsWith(liPara.Text.Substring(0, 3), StringComparison.Ordinal);
        }
    }

    private sealed class IndentedRuleChecks
    {
        public Document ind;
        public PageLayout inLay;

        internal string Describe()
        {
            // Joins the paragraph texts with "|" and marks rule paragraphs with a "[LINE]" prefix,
            // so an empty rule paragraph followed by "Hi" gives "[LINE]|Hi".
            return string.Join("|", ind.Paragraphs.Select(q => (q.Rule != null ? "[LINE]" : "") + q.Text));
        }

        internal bool IsFullWidthRule(Decoration d)
        {
            // A full-width rule is a fill 1.5 high whose width equals the layout's content width
            // within 0.01.
            return d.Fill && Math.Abs(d.Height - 1.5) < 0.001 && Math.Abs(d.Width - inLay.ContentWidth) < 0.01;
        }
    }

    private sealed class BulletListChecks
    {
        public Document bl2;

        internal string Describe()
        {
            // Each entry is "LINE" for a rule paragraph, otherwise its text or "empty", followed
            // by ":bullet" or ":plain" from the resolved list kind, for example
            // "LINE:plain|Item:bullet".
            return string.Join("|", bl2.Paragraphs.Select(q =>
                (q.Rule != null ? "LINE" : q.Text.Length > 0 ? q.Text : "empty") + ":"
                + (bl2.ResolvedParagraphFormat(q).Resolve().List == ListKind.Bullet ? "bullet" : "plain")));
        }
    }

    private sealed class MixedContentChecks
    {
        public byte[] mpng;
        public List<Paragraph> L;

        internal bool IsTinyPicture(Run r)
        {
            // The bytes must equal mpng element by element, the description must match exactly,
            // and WidthPt must be 72 within 0.01.
            return r.Kind == RunKind.Image
                     && r.Image.Bytes.SequenceEqual(mpng)
                     && r.Image.Description == "A tiny picture"
                     && Math.Abs(r.Image.WidthPt - 72) < 0.01;
        }

        internal string Describe()
        {
            // Each entry is "PB" for a page break or else the style id, then a list tag only when
            // List is set to a non-default kind (such as "[Bullet0]"), then "[table]" if a table
            // precedes the paragraph, then ":" and the text.
            return string.Join(" | ", L.Select(q =>
                (q.IsPageBreak ? "PB" : q.StyleId) + (q.Format.List is ListKind lk && lk != default(ListKind) ? $"[{lk}{q.Format.ListLevel}]" : "")
                + (q.TableBefore == null ? "" : "[table]") + ":" + q.Text));
        }
    }

    private sealed class TrialChecks
    {
        public DateOnly today;

        internal LicenseStatus Evaluate(int trUsed)
        {
            // The first two arguments are always null and the date is the fixed today, so for a
            // given today the status depends only on trUsed.
            return LicenseKey.EvaluateUse(null, null, today, trUsed, 30);
        }

        internal TrialReminder ReminderDue(LicenseStatus s, DateOnly? trLast, bool trEnd)
        {
            // Forwards to TrialReminders.Due using the same fixed today that Evaluate uses.
            return TrialReminders.Due(s, today, trLast, trEnd);
        }
    }

    private sealed class SectionWidthCheck
    {
        public double wBefore;

        internal bool HasOriginalWidth((SectionProperties, int, int) s)
        {
            // Compares only the page width of the section's properties with wBefore, within 0.01.
            return Math.Abs(s.Item1.PageWidth - wBefore) < 0.01;
        }
    }

    private sealed class NoteChecks
    {
        public Footnote nt1;
        public Footnote en1;
        public Footnote en2;
        public LineBox lastBody;

        internal bool IsNoteReference(Run r)
        {
            return r.Kind == RunKind.FootnoteRef && ReferenceEquals(r.Note, nt1);
        }

        internal bool InEndnote(LineBox l)
        {
            // A line belongs to an endnote when its Band is the very list object holding either
            // note's paragraphs.
            return ReferenceEquals(l.Band, en1.Paragraphs) || ReferenceEquals(l.Band, en2.Paragraphs);
        }

        internal bool BelowLastBody(LineBox l)
        {
            return l.Top > lastBody.Top;
        }

        internal bool IsSeparatorBelowBody(Decoration d)
        {
            // Matches any decoration 144 wide (within 0.01) whose Y lies below the top of
            // lastBody.
            return Math.Abs(d.Width - 144) < 0.01 && d.Y > lastBody.Top;
        }
    }

    private sealed class CommentChecks
    {
        public Comment cm;
        public Document cd;
        public Document rback;

        internal bool IsCommentedQuick(Run r)
        {
            // The null check on CommentIds keeps runs that carry no comments from throwing.
            return r.Text == "quick" && r.CommentIds != null && r.CommentIds.Contains(cm.Id);
        }

        internal bool IsCommentedQuickAgain(Run r)
        {
            return r.Text == "quick" && r.CommentIds != null && r.CommentIds.Contains(cm.Id);
        }

        internal Comment CommentById(int id)
        {
            // First throws InvalidOperationException when no comment in cd has the id.
            return cd.Comments.First(x => x.Id == id);
        }

        internal bool IsCommentedThe(Run r)
        {
            // Uses the id of the first comment in rback, so rback must contain at least one
            // comment.
            return r.Text == "The" && r.CommentIds != null && r.CommentIds.Contains(rback.Comments[0].Id);
        }
    }

    private sealed class RemovedCommentCheck
    {
        public Comment cGone;

        internal bool IsGone(Comment c)
        {
            return c.Id == cGone.Id;
        }
    }

    private sealed class TableBorderChecks
    {
        public PageLayout tcbPage;
        public PageLayout tcbCleanPage;

        internal bool IsLeftOfContent(Decoration d)
        {
            // Matches zero-width decorations whose X is left of the content's left edge on
            // tcbPage.
            return d.Width == 0 && d.X < tcbPage.ContentLeft;
        }

        internal bool IsNotLeftOfCleanContent(Decoration d)
        {
            // This is the exact negation of the same test applied to tcbCleanPage, so a caller can
            // use All here where it would otherwise use !Any.
            return d.Width != 0 || !(d.X < tcbCleanPage.ContentLeft);
        }
    }

    private sealed class FinalSectionCheck
    {
        public Document d3;

        internal bool InFinalSection(PageLayout p)
        {
            return ReferenceEquals(p.Section, d3.FinalSection);
        }
    }

    /// <summary>
    /// Ask and Save count their calls in asked and saved and return the canned answer and
    /// saveWorks; MayReplace passes the ask and save delegate fields, which must be assigned first,
    /// and assigning Ask and Save to them lets a test count the prompts and saves.
    /// </summary>
    private sealed class ReplaceConsentFixture
    {
        public int asked;
        public SaveAnswer answer;
        public int saved;
        public bool saveWorks;
        public Func<Task<SaveAnswer>> ask;
        public Func<Task<bool>> save;
        public string recDir;
        public string owLive;

        internal Task<SaveAnswer> Ask()
        {
            asked++;
            return Task.FromResult(answer);
        }

        internal Task<bool> Save()
        {
            saved++;
            return Task.FromResult(saveWorks);
        }

        internal ReplaceConsent MayReplace(Editor e)
        {
            // GetAwaiter().GetResult() blocks until the decision completes and rethrows any
            // exception unwrapped rather than as an AggregateException.
            return DocumentSwap.MayReplace(e, ask, save).GetAwaiter().GetResult();
        }

        internal string RecoveryPath(Document d)
        {
            return RecoveryNames.PathFor(recDir, d, null);
        }

        internal int RecoveryFileCount()
        {
            // Counts files matching "*.writing" in the top level of recDir only, since GetFiles
            // does not search subfolders with this overload.
            return Directory.GetFiles(recDir, "*.writing").Length;
        }

        internal bool IsLiveFile(FileInfo f)
        {
            // The full path is compared case-insensitively with owLive.
            return string.Equals(f.FullName, owLive, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class StyleIdCheck
    {
        public string id;

        internal bool HasId(DocumentFormat.OpenXml.Wordprocessing.Style s)
        {
            // A style without a StyleId yields null, which matches only when id is also null.
            return s.StyleId?.Value == id;
        }
    }

    private sealed class CatalogChecks
    {
        public Catalog deCat;
        public Catalog frCat;
        public Catalog esCat;

        internal bool TranslatedEverywhere(string k)
        {
            // A key counts as translated only when all three catalogs return a non-null value for
            // it.
            return deCat.Get(k) != null && frCat.Get(k) != null && esCat.Get(k) != null;
        }
    }

    private sealed class StoryChecks
    {

        public TableCell sCell;
        public Document sd;

        internal bool IsCellStory(Story s)
        {
            // A cell story matches when its paragraph list is the same object as sCell's, not just
            // equal in content.
            return s.Kind == StoryKind.Cell && ReferenceEquals(s.Paragraphs, sCell.Paragraphs);
        }

        internal string Describe()
        {
            // Stories are separated by " | " and paragraphs within a story by "/", so two stories
            // holding A, B and C give "A/B | C".
            return string.Join(" | ", sd.Stories().Select(s => string.Join("/", s.Paragraphs.Select(p => p.Text))));
        }
    }

    private sealed class HiddenRunCheck
    {
        public Document hd;

        internal bool IsHiddenStyled(Run r)
        {
            // Resolves the run format against the paragraph at index 1; comparing with == true
            // treats an unset Hidden the same as false.
            return r.Text == "Styled" && hd.ResolvedRunFormat(hd.Paragraphs[1], r.Format).Hidden == true;
        }
    }

    private sealed class LastParagraphCheck
    {
        public int lastPara;

        internal bool InLastParagraph(LineBox l)
        {
            return l.ParagraphIndex == lastPara;
        }
    }

    private sealed class IndentChecks
    {
        public List<LineBox> ipLines;
        public List<PositionedSpan> p0;
        public List<LineBox> l2;

        internal List<LineBox> LinesOf(int para)
        {
            // Keeps the lines of the given paragraph index in their original ipLines order.
            return ipLines.Where(l => l.ParagraphIndex == para).ToList();
        }

        internal bool IsTextBefore(PositionedSpan sp)
        {
            // Matches default-kind spans that start earlier in the text than the first span of p0.
            return sp.Kind == default && sp.Start < p0[0].Start;
        }

        internal bool EndsBeforeFirst(PositionedSpan sp)
        {
            return sp.X + sp.Width <= p0[0].X + 0.5;
        }

        internal bool IsTextAfterTab(PositionedSpan sp)
        {
            // A default-kind span must come after p0[0] in the text and sit at least 24 to its
            // right, less 0.5 slack; for p0[0].X = 90 it must start at X ≥ 113.5.
            return sp.Kind == default && sp.Start > p0[0].Start && sp.X >= p0[0].X + 24 - 0.5;
        }

        internal bool IsWideTextAfterSecondLine(PositionedSpan sp)
        {
            // Needs at least two lines in l2; it matches default-kind spans that start after the
            // first span of the second line and contain "wide".
            return sp.Kind == default && sp.Start > SpansOf(l2[1])[0].Start && sp.Text.Contains("wide");
        }
    }

    private sealed class FloatingFrameFixture
    {
        public string bodyFill;
        public string cellFill;
        public LineBox sqPic;
        public List<LineBox> sq22;
        public DocumentLayout clNone;
        public Table ctNone;
        public LineBox widePic;
        public Table ctFront;

        /// <summary>
        /// Builds three paragraphs, each holding bodyFill twice; a null wrap leaves them without a
        /// frame, and any other value gives the middle paragraph a 120×60 picture 100 from the
        /// column edge, at the paragraph top, with 9 clearance on each side.
        /// </summary>
        internal Document BuildBody(WrapKind? wrap)
        {
            Document d = Document.CreateEmpty();
            // Clearing what CreateEmpty provides makes indexes 0 to 2 refer to the three added
            // paragraphs.
            d.Paragraphs.Clear();
            for (int i = 0; i < 3; i++) d.Paragraphs.Add(new Paragraph(bodyFill + bodyFill, "Normal"));
            if (wrap != null)
                d.Paragraphs[1].Frames.Add(new FloatingFrame { Kind = FrameKind.Picture,
                    Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 120, HeightPt = 60 },
                    Width = 120, Height = 60, HRef = FrameRef.Column, HOffset = 100, VRef = FrameRef.Paragraph,
                    VOffset = 0, Wrap = wrap.Value, DistLeft = 9, DistRight = 9 });
            return d;
        }

        /// <summary>
        /// Builds a paragraph and a 3×4 table of 156-wide columns whose outer and inner borders all
        /// share one 0.5 black rule, and puts a picture of the given size and offsets in the centre
        /// cell (row 1, column 1) only when wrap is given. The table is attached as TableBefore of
        /// the closing paragraph, which places it between the two paragraphs, and it is returned so
        /// tests can find its cells.
        /// </summary>
        internal (Document, Table) BuildTable(WrapKind? wrap, double w, double h, double hoff, double voff)
        {
            Document d = Document.CreateEmpty();
            d.Paragraphs.Clear();
            d.Paragraphs.Add(new Paragraph("Before the table.", "Normal"));
            Table t = new Table();
            for (int c = 0; c < 3; c++) t.GridColumns.Add(156);
            BorderRule rule = new BorderRule(0.5, Rgb.Black);
            t.Top = t.Bottom = t.Left = t.Right = t.InsideH = t.InsideV = rule;
            for (int r = 0; r < 4; r++)
            {
                TableRow row = new TableRow();
                // Cell labels are 1-based, so row index 1 and column index 2 read "Cell 2,3. "
                // followed by cellFill.
                for (int c = 0; c < 3; c++) row.Cells.Add(CellOf($"Cell {r + 1},{c + 1}. " + cellFill));
                t.Rows.Add(row);
            }
            if (wrap != null)
                t.Rows[1].Cells[1].Paragraphs[0].Frames.Add(new FloatingFrame { Kind = FrameKind.Picture,
                    Image = new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = w, HeightPt = h },
                    Width = w, Height = h, HRef = FrameRef.Margin, HOffset = hoff,
                    VRef = FrameRef.Paragraph, VOffset = voff, Wrap = wrap.Value,
                    WrapText = "bothSides", DistLeft = 9, DistRight = 9, EffectBottom = 0.5 });
            d.Paragraphs.Add(new Paragraph("After the table.", "Normal") { TableBefore = t });
            return (d, t);
        }

        internal bool IsLeftOfPicture(LineBox l)
        {
            // A line counts as left of the picture when its right end is at or before the
            // picture's X minus 9, the DistLeft used by both builders, with 0.01 slack.
            return l.X + l.Line.Width <= sqPic.X - 9 + 0.01;
        }

        internal string OffsetFromSquare(LineBox l)
        {
            // Formats with "0.#" in the current culture, so an offset of 12 gives "12" and 13.44
            // gives "13.4".
            return (l.Top - sq22[0].Top).ToString("0.#");
        }

        internal string OffsetFromNone(LineBox l)
        {
            // The reference top is the first line of cell (1,1) of ctNone in the clNone layout,
            // looked up again on each call.
            return (l.Top - CellLinesOf(clNone, ctNone, 1, 1)[0].Top).ToString("0.#");
        }

        internal bool AboveWidePicture(LineBox l)
        {
            // When widePic is null both this and BelowWidePicture return false; otherwise they
            // split the lines at widePic.Y.
            return widePic != null && l.Top < widePic.Y;
        }

        internal bool BelowWidePicture(LineBox l)
        {
            return widePic != null && l.Top >= widePic.Y;
        }

        internal bool EndsAboveWidePicture(LineBox l)
        {
            // Unlike its neighbours this has no null check; a line passes when its bottom is at or
            // above widePic.Y plus 0.6 slack.
            return l.Top + l.Line.Height <= widePic.Y + 0.6;
        }

        internal bool IsInFrontCell(PlacedFrame f)
        {
            // Matches frames placed in the centre cell of ctFront, which BuildTable uses for its
            // frame.
            return ReferenceEquals(f.Cell, ctFront.Rows[1].Cells[1]);
        }
    }

    private sealed class ReplyThreadChecks
    {
        public Comment root;
        public Comment reply;
        public Comment later;

        internal bool IsNeitherRootNorReply(Comment c)
        {
            return c.Id != root.Id && c.Id != reply.Id;
        }

        internal bool IsLater(Comment c)
        {
            return c.Id == later.Id;
        }

        internal bool HasNoReply(Run r)
        {
            // True when the run carries no comment ids or lacks the reply's id.
            return r.CommentIds == null || !r.CommentIds.Contains(reply.Id);
        }

        internal bool IsRoot(Comment c)
        {
            return c.Id == root.Id;
        }

        internal bool IsReply(Comment c)
        {
            return c.Id == reply.Id;
        }
    }

    private sealed class TabLeaderFixture
    {
        public Paginator tpag;
        public Document tb;
        public Paginator upag;
        public Document ub;
        public Document ob;
        public FormatterSetup setup;

        internal DocumentLayout LayoutFirst()
        {
            // LayoutFirst and LayoutFirstAgain run the same paginator on the same document, so a
            // test can compare two successive layouts.
            return tpag.Layout(tb);
        }

        internal bool HasRightTabLeader(Paragraph g)
        {
            return tb.ResolvedParagraphFormat(g).RightTabLeader ?? false;
        }

        internal DocumentLayout LayoutFirstAgain()
        {
            return tpag.Layout(tb);
        }

        internal DocumentLayout LayoutSecond()
        {
            return upag.Layout(ub);
        }

        internal DocumentLayout LayoutOther()
        {
            // Creates a new Paginator from setup.fmt on each call instead of reusing one of the
            // stored paginators.
            return new Paginator(setup.fmt).Layout(ob);
        }
    }

    private sealed partial class PageLineQuery
    {
        public int n;
        public FormatterSetup setup;

        internal bool HasParagraphLine(PageLayout pg)
        {
            // True when the page holds at least one line whose paragraph index equals n.
            return pg.Lines.Any(IsParagraphLine);
        }

        internal bool IsParagraphLine(LineBox l)
        {
            return l.ParagraphIndex == n;
        }

        internal bool HasMatchingLine(PageLayout pg)
        {
            return pg.Lines.Any(lineTest);
        }
    }
}
