/*
 * A nested helper class of one-expression functions that select or describe objects from the
 * document model, the layout engine, the publishing checks, localisation tables, PDF outlines and
 * zip archives. Each member reads only its argument, plus a few static helpers such as
 * PageNumbers.Format, L.NativeName, Shortcuts.Problems and SelfTest.InstrOf, so calls can come in
 * any order. Predicates return bools for filtering. Describers build compact strings such as
 * "Ch1(A,B)" or "s4,e3" so that actual values can be compared or printed. Many predicates match
 * one exact literal (a style id, run text, field instruction or paragraph index) rather than a
 * general rule.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using TorsaLio.Io;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;
using TorsaLio.Spelling;

namespace TorsaLio;

public static partial class SelfTest
{
    private sealed partial class Predicates
    {
       /// <summary>
       /// Delegates entirely to PageNumbers.Format with the OrdinalText format, so the wording and
       /// the range of n come from that formatter.
       /// </summary>
       internal string FormatOrdinalText
(int n) { return TorsaLio.Layout.PageNumbers.Format(n, TorsaLio.Model.NumberFormat.OrdinalText); }
       internal bool IsSpacingFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "spacing"; }
       internal string DescribeFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule + " " + x.Message; }
       /// <summary>
       /// A page-break paragraph prints "[BREAK]" in place of its text, so a break and an empty
       /// paragraph with the same style stay distinguishable; for example, text "Hi" with style
       /// "Normal" gives "Hi/Normal".
       /// </summary>
       internal string DescribeParagraph
(TorsaLio.Model.Paragraph p) { return (p.IsPageBreak ? "[BREAK]" : p.Text) + "/" + p.StyleId; }
       internal bool IsTocHeading
(TorsaLio.Model.Paragraph p) { return p.StyleId == "TOCHeading"; }
       /// <summary>
       /// Lists only the direct children's titles, one level deep, in parentheses. A node titled
       /// "Ch1" with children "A" and "B" gives "Ch1(A,B)", and a leaf gives just "Ch1" with no
       /// empty brackets.
       /// </summary>
       internal string DescribeOutline
(PdfSharp.Pdf.PdfOutline o) { return o.Title + (o.Outlines.Count > 0 ? "(" + string.Join(",", o.Outlines.Select(c => c.Title)) + ")" : ""); }
       internal bool HasPlainNote
(TorsaLio.Model.Paragraph p) { return p.Text.Contains("plain note"); }
       internal bool IsFirstParagraphLine
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex == 0; }
       /// <summary>
       /// Together with IsSecondParagraphImageLine, this splits the lines of paragraph index 1 by
       /// whether Line is an ImageLine; between them the two cover every such line exactly once.
       /// </summary>
       internal bool IsSecondParagraphTextLine
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex == 1 && l.Line is not TorsaLio.Layout.ImageLine; }
       internal bool IsSecondParagraphImageLine
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex == 1 && l.Line is TorsaLio.Layout.ImageLine; }
       internal bool IsImageRun
(TorsaLio.Model.Run r) { return r.Kind == TorsaLio.Model.RunKind.Image; }
       /// <summary>
       /// An image span always passes. Any other span fails if its text holds U+FFFC (object
       /// replacement) or U+2060 (word joiner), so a stray one of these characters in visible text
       /// is caught.
       /// </summary>
       internal bool IsCleanSpan
(TorsaLio.Layout.PositionedSpan sp) { return sp.Kind == TorsaLio.Model.RunKind.Image || (!sp.Text.Contains('￼') && !sp.Text.Contains('\u2060')); }
       internal bool IsImageSpanWithData
(TorsaLio.Layout.PositionedSpan sp) { return sp.Kind == TorsaLio.Model.RunKind.Image && sp.Image != null; }
       /// <summary>
       /// Accepts only tuples whose Index is zero or more; any negative Index fails.
       /// </summary>
       internal bool HasIndex
((LineBox Line, int Index) t) { return t.Index >= 0; }
       internal bool IsImageLine
(TorsaLio.Layout.LineBox l) { return l.Line is TorsaLio.Layout.ImageLine; }
       internal bool IsAfterFirstParagraph
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex > 0; }
       internal double LineWidth
(TorsaLio.Layout.LineBox l) { return l.Line.Width; }
       internal double LineAvailableWidth
(TorsaLio.Layout.LineBox l) { return l.Line.AvailableWidth; }
       internal double LineY
(TorsaLio.Layout.LineBox l) { return l.Y; }
       /// <summary>
       /// "F0" rounds to a whole number with no decimal part, using the current culture; 123.6
       /// gives "124".
       /// </summary>
       internal string FormatAvailableWidth
(TorsaLio.Layout.LineBox l) { return l.Line.AvailableWidth.ToString("F0"); }
       internal string FormatXOffset
(TorsaLio.Layout.LineBox l) { return l.Line.XOffset.ToString("F0"); }
       internal bool IsCellLine
(TorsaLio.Layout.LineBox l) { return l.Cell is not null; }
       internal IEnumerable<TorsaLio.Layout.LineBox> PageLines
(TorsaLio.Layout.PageLayout pg) { return pg.Lines; }
       internal double LineTop
(TorsaLio.Layout.LineBox l) { return l.Top; }
       internal bool IsPictureFrame
(TorsaLio.Model.FloatingFrame f) { return f.Kind == TorsaLio.Model.FrameKind.Picture; }
       /// <summary>
       /// IndexOf is checked for a negative result before Choices is indexed, and &amp;&amp;
       /// short-circuits, so an unknown kind returns false instead of indexing out of range. The
       /// kind passes only if the entry at its own position holds that same kind as Item2.
       /// </summary>
       internal bool WrapRoundTrips
(TorsaLio.Model.WrapKind k) { int i = TorsaLio.Model.PictureWraps.IndexOf(k); return i >= 0 && TorsaLio.Model.PictureWraps.Choices[i].Item2 == k; }
       /// <summary>
       /// Joins the kind name and its PictureWraps position with an arrow; a kind at position 2
       /// prints like "Square→2".
       /// </summary>
       internal string DescribeWrap
(TorsaLio.Model.WrapKind k) { return $"{k}→{TorsaLio.Model.PictureWraps.IndexOf(k)}"; }
       internal int CountImageRuns
(TorsaLio.Model.Paragraph p) { return p.Runs.Count(r => r.Kind == TorsaLio.Model.RunKind.Image); }
       /// <summary>
       /// Uses only the file-name part of Source, so items from different folders with the same
       /// name look alike.
       /// </summary>
       internal string BatchFileName
(TorsaLio.Io.BatchItem i) { return Path.GetFileName(i.Source); }
       internal string Identity
(string n) { return n; }
       /// <summary>
       /// The comparison is on the file name alone and is ordinal and case-sensitive, so
       /// "Broken.docx" does not match.
       /// </summary>
       internal bool IsBrokenDocx
(TorsaLio.Io.BatchItem i) { return Path.GetFileName(i.Source) == "broken.docx"; }
       internal string ParagraphText
(TorsaLio.Model.Paragraph p) { return p.Text; }
       internal bool HasTableBefore
(TorsaLio.Model.Paragraph p) { return p.TableBefore is not null; }
       internal bool IsManuscriptTxt
(TorsaLio.Io.BatchItem i) { return Path.GetFileName(i.Source) == "manuscript.txt"; }
       internal Table? TableBefore
(TorsaLio.Model.Paragraph p) { return p.TableBefore; }
       /// <summary>
       /// Screens out null entries, such as those TableBefore yields for paragraphs that have no
       /// table before them.
       /// </summary>
       internal bool IsTable
(Table t) { return t is not null; }
       /// <summary>
       /// The comparison is strict, so a width of exactly 20 fails.
       /// </summary>
       internal bool IsWiderThan20
(double w) { return w > 20; }
       internal string FormatWidth
(double w) { return w.ToString("F0"); }
       /// <summary>
       /// Both words must appear, in any order and anywhere in the text, compared ordinally without
       /// regard to case.
       /// </summary>
       internal bool MentionsWordsAndDigits
(string n) { return n.Contains("words", StringComparison.OrdinalIgnoreCase) && n.Contains("digits", StringComparison.OrdinalIgnoreCase); }
       internal bool MentionsDigits
(string n) { return n.Contains("digits", StringComparison.OrdinalIgnoreCase); }
       internal bool IsToc1
(TorsaLio.Model.Paragraph p) { return p.StyleId == "TOC1"; }
       internal string TocTextWithArrows
(TorsaLio.Model.Paragraph t) { return t.Text.Replace('\t', '→'); }
       /// <summary>
       /// The list pattern needs exactly four characters: "TOC" and then one digit from 1 to 9.
       /// "TOC1" through "TOC9" pass. "TOC10", "TOC0", "TOCHeading", "toc1" and a null StyleId all
       /// fail.
       /// </summary>
       internal bool IsTocLevel
(TorsaLio.Model.Paragraph p) { string s = p.StyleId; return s is ['T', 'O', 'C', >= '1' and <= '9']; }
       internal string StyleIdOf
(TorsaLio.Model.Paragraph p) { return p.StyleId; }
       /// <summary>
       /// Builds the style id for a level; level 3 gives "TOC3", which IsTocLevel accepts for
       /// levels 1 to 9.
       /// </summary>
       internal string TocStyleForLevel
(int l) { return "TOC" + l; }
       /// <summary>
       /// The indent grows by 18 per level, so level 0 gives 0 and level 2 gives 36.
       /// </summary>
       internal double IndentForLevel
(int i) { return i * 18d; }
       /// <summary>
       /// Keeps .xhtml entries whose full path contains none of "cover", "nav" or "contents". These
       /// are plain substring tests on the whole path, so a folder named "navigation" also excludes
       /// its files. EndsWith is case-sensitive here, unlike IsFixedPage.
       /// </summary>
       internal bool IsBodyXhtml
(ZipArchiveEntry e) { return e.FullName.EndsWith(".xhtml") && !e.FullName.Contains("cover") && !e.FullName.Contains("nav") && !e.FullName.Contains("contents"); }
       internal bool MentionsHeadingLevel7
(string n) { return n.Contains("heading level 7", StringComparison.OrdinalIgnoreCase); }
       internal string TextWithArrows
(TorsaLio.Model.Paragraph g) { return g.Text.Replace('\t', '→'); }
       /// <summary>
       /// Passes band lines that have a negative ParagraphIndex; IsParagraphLine is the opposite
       /// test on the index alone.
       /// </summary>
       internal bool IsStandaloneBand
(TorsaLio.Layout.LineBox l) { return l.IsBand && l.ParagraphIndex < 0; }
       internal bool HasTocField
(TorsaLio.Model.Paragraph p) { return p.TocField is not null; }
       /// <summary>
       /// The flag must be exactly "D"; a paragraph with no TC entries gives false.
       /// </summary>
       internal bool HasTcEntryFlagD
(TorsaLio.Model.Paragraph p) { return p.TcEntries.Any(tc => tc.Flag == "D"); }
       internal bool IsBand
(TorsaLio.Layout.LineBox l) { return l.IsBand; }
       internal bool IsSecondParagraphLine
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex == 1; }
       internal bool IsFill
(TorsaLio.Layout.Decoration d) { return d.Fill; }
       /// <summary>
       /// A plain stroke is a decoration that is neither a fill nor a border, so the three kinds do
       /// not overlap.
       /// </summary>
       internal bool IsPlainStroke
(TorsaLio.Layout.Decoration d) { return !d.Fill && !d.IsBorder; }
       internal bool IsCell
(TorsaLio.Layout.LineBox l) { return l.IsCell; }
       internal bool IsNotFill
(TorsaLio.Layout.Decoration d) { return !d.Fill; }
       internal bool HasFourCells
(TorsaLio.Model.TableRow r) { return r.Cells.Count == 4; }
       internal bool HasThreeCells
(TorsaLio.Model.TableRow r) { return r.Cells.Count == 3; }
       /// <summary>
       /// Reads Paragraphs[0] directly, so the cell must hold at least one paragraph. The test is
       /// for an empty string, not for whitespace.
       /// </summary>
       internal bool FirstParagraphEmpty
(TorsaLio.Model.TableCell c) { return c.Paragraphs[0].Text == ""; }
       internal bool HasFiveCells
(TorsaLio.Model.TableRow r) { return r.Cells.Count == 5; }
       internal bool HasNoTableBefore
(TorsaLio.Model.Paragraph p) { return p.TableBefore is null; }
       internal IEnumerable<TorsaLio.Model.Run> RunsOf
(TorsaLio.Model.Paragraph q) { return q.Runs; }
       internal TorsaLio.Model.ImageData ImageOf
(TorsaLio.Model.Run r) { return r.Image; }
       internal IEnumerable<TorsaLio.Model.FloatingFrame> FramesOf
(TorsaLio.Model.Paragraph q) { return q.Frames; }
       internal bool MentionsNoDescription
(string w) { return w.Contains("no description"); }
       internal bool IsParagraphLine
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex >= 0; }
       /// <summary>
       /// Returns the first span's text trimmed, or "" when the line has no spans or that span's
       /// text is null.
       /// </summary>
       internal string FirstSpanText
(TorsaLio.Layout.LineBox l) { return l.Line.Spans.FirstOrDefault()?.Text?.Trim() ?? ""; }
       /// <summary>
       /// Null and empty CommentIds lists both count as having no comments.
       /// </summary>
       internal bool HasComments
(TorsaLio.Model.Run r) { List<int>? ids = r.CommentIds; return ids is not null && ids.Count > 0; }
       internal string FormatTop
(TorsaLio.Layout.LineBox l) { return $"{l.Top:F1}"; }
       internal bool IsClearAllBreak
(TorsaLio.Model.Run r) { return r.Kind == TorsaLio.Model.RunKind.LineBreak && r.BreakClear == "all"; }
       /// <summary>
       /// A rule counts as vertical only if it is taller than it is wide and more than 20 high; 0.5
       /// by 30 passes, while 0.5 by 15 fails.
       /// </summary>
       internal bool IsVerticalRule
(TorsaLio.Layout.Decoration d) { return d.Height > d.Width && d.Height > 20; }
       internal string DescribeRule
(TorsaLio.Layout.Decoration r) { return $"{r.X:F1}@{r.Y:F1}+{r.Height:F1}"; }
       internal string ThirdCellText
(TorsaLio.Model.TableRow r) { return r.Cells[2].Paragraphs[0].Text; }
       /// <summary>
       /// Frame lines are split on Behind by this method and IsFrameInFront. IsBodyLine takes the
       /// lines that are neither frames nor bands.
       /// </summary>
       internal bool IsFrameBehind
(TorsaLio.Layout.LineBox l) { return l.IsFrame && l.Behind; }
       internal bool IsFrameInFront
(TorsaLio.Layout.LineBox l) { return l.IsFrame && !l.Behind; }
       internal bool IsBodyLine
(TorsaLio.Layout.LineBox l) { return !l.IsFrame && !l.IsBand; }
       internal bool WrapsBehind
(TorsaLio.Model.FloatingFrame f) { return f.Wrap == TorsaLio.Model.WrapKind.Behind; }
       internal bool WrapsInFront
(TorsaLio.Model.FloatingFrame f) { return f.Wrap == TorsaLio.Model.WrapKind.InFront; }
       internal TorsaLio.Model.WrapKind WrapOf
(TorsaLio.Model.FloatingFrame f) { return f.Wrap; }
       internal bool IsGermanWord
(TorsaLio.Model.Run r) { return r.Format.Language == "de-DE" && r.Text == "Wörterbuch"; }
       internal bool IsNoProofCodeword
(TorsaLio.Model.Run r) { return r.Format.NoProof == true && r.Text == "codeword"; }
       internal bool MentionsSpan
(string l) { return l.Contains("Span"); }
       internal bool IsTitleFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "title"; }
       /// <summary>
       /// Each of the findings below ties its rule to one fixed paragraph index. The table finding
       /// must also be Blocking.
       /// </summary>
       internal bool IsHeadingFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "heading" && x.Paragraph == 1; }
       internal bool IsPictureFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "picture" && x.Paragraph == 2; }
       internal bool IsBlockingTableFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "table" && x.Paragraph == 3 && x.Blocking; }
       internal bool IsLinkFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "link" && x.Paragraph == 4; }
       internal bool IsContrastFinding
(TorsaLio.Publishing.AccessibilityFinding x) { return x.Rule == "contrast" && x.Paragraph == 5; }
       /// <summary>
       /// The inserted text must match exactly, including its trailing space. In IsDeletion, the
       /// deleted text is trimmed before the comparison.
       /// </summary>
       internal bool IsInsertion
(TorsaLio.Model.Run r) { return r.Revision == TorsaLio.Model.RevisionKind.Inserted && r.Text == "added " && r.RevisionAuthor == "Ann"; }
       internal bool IsDeletion
(TorsaLio.Model.Run r) { return r.Revision == TorsaLio.Model.RevisionKind.Deleted && r.Text.Trim() == "gone" && r.RevisionAuthor == "Bob"; }
       /// <summary>
       /// A missing author prints "-", so an unattributed run reads like "word:None:-".
       /// </summary>
       internal string DescribeRevision
(TorsaLio.Model.Run r) { return r.Text + ":" + r.Revision + ":" + (r.RevisionAuthor ?? "-"); }
       internal bool HasTwoComments
(TorsaLio.Model.Run r) { return r.Text == "word" && r.CommentIds is not null && r.CommentIds.Count == 2; }
       /// <summary>
       /// A run with no comment list prints "-"; otherwise the ids are joined with commas, as in
       /// "word:3,4".
       /// </summary>
       internal string DescribeComments
(TorsaLio.Model.Run r) { return r.Text + ":" + (r.CommentIds == null ? "-" : string.Join(",", r.CommentIds)); }
       internal string DescribeComment
(TorsaLio.Model.Comment c) { return c.Id + ":" + c.ParentId + ":" + c.Text; }
       internal bool IsFrame
(TorsaLio.Layout.LineBox l) { return l.IsFrame; }
       internal bool IsFourthParagraphLine
(TorsaLio.Layout.LineBox l) { return l.ParagraphIndex == 3; }
       internal string FormatAvailableWidth2
(TorsaLio.Layout.LineBox l) { return $"{l.Line.AvailableWidth:F0}"; }
       /// <summary>
       /// Compares the expected native name against L.NativeName for the code; the RtlOrCjk flag
       /// plays no part in this test.
       /// </summary>
       internal bool HasNativeName
((string Code, string Expected, bool RtlOrCjk) e) { return e.Expected == L.NativeName(e.Code); }
       internal bool IsGerman
((string Code, string Value) a) { return a.Code == "de"; }
       internal bool IsGermanDeutsch
((string Code, string Expected, bool RtlOrCjk) e) { return e.Code == "de" && e.Expected == "Deutsch"; }
       /// <summary>
       /// An asterisk is added after entries flagged RtlOrCjk, for example "ar=…*".
       /// </summary>
       internal string DescribeLanguage
((string Code, string Expected, bool RtlOrCjk) e) { return e.Code + "=" + e.Expected + (e.RtlOrCjk ? "*" : ""); }
       internal string MatchPath
((string Path, Match Match) x) { return x.Path; }
       internal bool IsFrench
((string Code, string Expected) a) { return a.Code == "fr"; }
       internal bool IsFrenchTitleFinding
(TorsaLio.Publishing.AccessibilityFinding f) { return f.Rule == "title" && f.Message.StartsWith("Le document n’a pas de titre"); }
       internal bool IsGerman3
((string Code, string Word) a) { return a.Code == "de"; }
       internal bool IsGermanTitleFinding
(TorsaLio.Publishing.AccessibilityFinding f) { return f.Rule == "title" && f.Message.StartsWith("Das Dokument hat keinen Titel"); }
       internal bool IsSpanish
((string Code, string Word) a) { return a.Code == "es"; }
       internal bool IsUsEnglish
((string Code, string Word) a) { return a.Code == "en-us"; }
       internal bool HasNoProblems
(TorsaLio.L10n.Shortcuts.KeySet s) { return Shortcuts.Problems(s).Count == 0; }
       internal IEnumerable<string> DescribeProblems
(TorsaLio.L10n.Shortcuts.KeySet s) { return Shortcuts.Problems(s).Select(p => s.Id + ": " + p); }
       internal bool IsSpanishWordSet
(TorsaLio.L10n.Shortcuts.KeySet s) { return s.Id == "word-es"; }
       internal string DescribeError
(SpellingError e) { return e.Word + "@" + e.Start; }
       /// <summary>
       /// Slices a fixed sample sentence; (0, 5) gives "Don't". Start plus Length must stay within
       /// the sentence, or Substring throws.
       /// </summary>
       internal string WordAt
((int Start, int Length) w) { return "Don't re-enter 'quoted' — l'homme, 3rd; a I".Substring(w.Start, w.Length); }
       internal string ErrorWord
(SpellingError e) { return e.Word; }
       internal bool IsTeh
(SpellingError e) { return e.Word == "teh"; }
       /// <summary>
       /// If InField is null, the null-conditional gives null and the comparison is false. This
       /// instruction is compared untrimmed, so surrounding spaces would make it miss; the trimmed
       /// checks below tolerate them.
       /// </summary>
       internal bool IsNoteRef
(TorsaLio.Model.Run r) { return r.InField?.Instruction == "NOTEREF _Ref_note \\f \\h"; }
       internal bool IsMissingRef
(TorsaLio.Model.Run r) { return r.InField?.Instruction == "REF _No_such_mark \\h"; }
       internal bool IsDashFix
((char kind, string fix) s) { return s.kind == 'd' && s.fix == "-"; }
       internal string CountedText
((string Text, int Count) c) { return c.Text; }
       /// <summary>
       /// Returns the same constant timestamp on every call, so values computed from it come out
       /// the same each time.
       /// </summary>
       internal DateTime FixedNow
() { return new DateTime(2026, 11, 1, 18, 52, 19); }
       internal bool IsMissingDocProperty
(TorsaLio.Model.Run r) { return r.InField?.Instruction == "DOCPROPERTY NoSuchProperty"; }
       /// <summary>
       /// Trims the instruction first, so " SECTIONPAGES " also matches.
       /// </summary>
       internal bool IsSectionPages
(TorsaLio.Model.Run r) { return r.InField?.Instruction.Trim() == "SECTIONPAGES"; }
       internal bool InField
(TorsaLio.Model.Run r) { return r.InField is not null; }
       /// <summary>
       /// Needs page index 0 and a strictly positive size; rectangles with zero width or height
       /// fail.
       /// </summary>
       internal bool IsFirstPageRect
(TorsaLio.Layout.PageRect r) { return r.Page == 0 && r.Width > 0 && r.Height > 0; }
       internal bool IsNumPages
(TorsaLio.Model.Run r) { return r.InField?.Instruction == "NUMPAGES"; }
       internal bool IsEmptyRef
(TorsaLio.Model.Run r) { return r.InField?.Instruction.Trim() == "REF _Ref_empty \\h"; }
       internal bool IsEmptyPageRef
(TorsaLio.Model.Run r) { return r.InField?.Instruction.Trim() == "PAGEREF _Ref_empty \\h"; }
       internal bool IsAuthor
(TorsaLio.Model.Run r) { return r.InField?.Instruction.Trim() == "AUTHOR"; }
       internal bool IsTermMark
(TorsaLio.Model.BookmarkMark b) { return b.Name == "term"; }
       internal bool IsStart
(TorsaLio.Model.BookmarkMark b) { return b.IsStart; }
       internal bool IsEnd
(TorsaLio.Model.BookmarkMark b) { return !b.IsStart; }
       internal int MarkOffset
(TorsaLio.Model.BookmarkMark b) { return b.Offset; }
       internal bool IsStartAt4
(TorsaLio.Model.BookmarkMark b) { return b.IsStart && b.Offset == 4; }
       internal bool IsEndAt3
(TorsaLio.Model.BookmarkMark b) { return !b.IsStart && b.Offset == 3; }
       /// <summary>
       /// Lists the bookmark marks in order as "s" or "e" plus the offset; a start at 4 and an end
       /// at 3 give "s4,e3".
       /// </summary>
       internal string DescribeMarks
(TorsaLio.Model.Paragraph q) { return string.Join(",", q.BookmarkMarks.Select(b => (b.IsStart ? "s" : "e") + b.Offset)); }
       /// <summary>
       /// Needs target 1 and a null Location; External is not read.
       /// </summary>
       internal bool IsInternalLinkToPage1
((int Page, int Target, bool External, string Location) l) { return l.Target == 1 && l.Location is null; }
       /// <summary>
       /// A null Location prints as nothing, so an internal link looks like "p2-&gt;1/".
       /// </summary>
       internal string DescribeLink
((int Page, int Target, bool External, string Location) l) { return $"p{l.Page}->{l.Target}/{l.Location}"; }
       internal string DescribeOutlineCount
(PdfSharp.Pdf.PdfOutline o) { return o.Title + "(" + o.Outlines.Count + ")"; }
       /// <summary>
       /// A null Highlight prints as empty, giving for example "x:/True/False".
       /// </summary>
       internal string DescribeHighlight
(TorsaLio.Model.Run r) { return $"{r.Text}:{r.Format.Highlight?.ToHex()}/{r.Format.DoubleStrike}/{r.Format.SmallCaps}"; }
       internal string DescribeSourceSpan
(TorsaLio.Layout.SourceSpan s) { return s.Text + "@" + s.Format.FontSize; }
       /// <summary>
       /// Uses a 0.01 tolerance instead of exact equality, so 18.995 passes.
       /// </summary>
       internal bool Is19Point
(TorsaLio.Layout.PositionedSpan s) { return Math.Abs(s.Format.FontSize - 19.0) < 0.01; }
       internal string DescribeSpan
(TorsaLio.Layout.PositionedSpan s) { return s.Text + "@" + s.Format.FontSize; }
       /// <summary>
       /// Matches the .fpage suffix ordinally and regardless of case, unlike the case-sensitive
       /// test in IsBodyXhtml.
       /// </summary>
       internal bool IsFixedPage
(ZipArchiveEntry e) { return e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase); }
       /// <summary>
       /// If group 1 did not take part in the match, its Value is an empty string.
       /// </summary>
       internal string FirstGroup
(Match m) { return m.Groups[1].Value; }
       internal string MatchValue
(Match m) { return m.Value; }
       /// <summary>
       /// Works as an Aggregate step that adds each value plus a space; starting from "", the
       /// values "a" and "b" give "a b " with a trailing space.
       /// </summary>
       internal string AppendWithSpace
(string acc, string v) { return acc + v + " "; }
       internal bool IsA5
(TorsaLio.Model.PaperSize p) { return p.Name == "A5"; }
       internal bool IsB5Iso
(TorsaLio.Model.PaperSize p) { return p.Name == "B5 (ISO)"; }
       internal bool IsLegal
(TorsaLio.Model.PaperSize p) { return p.Name == "Legal"; }
       internal bool IsEnvelopeDl
(TorsaLio.Model.PaperSize p) { return p.Name == "Envelope DL"; }
       /// <summary>
       /// Besides the "(A5)" in the name, both the Kdp and Ingram flags must be true; IsB5Trim does
       /// the same for "(B5)".
       /// </summary>
       internal bool IsA5Trim
(TorsaLio.Publishing.TrimSize t) { return t.Name.Contains("(A5)") && t.Kdp && t.Ingram; }
       internal bool IsB5Trim
(TorsaLio.Publishing.TrimSize t) { return t.Name.Contains("(B5)") && t.Kdp && t.Ingram; }
       internal bool IsBookTrim
(TorsaLio.Model.PagePreset p) { return p.IsBookTrim; }
       internal bool IsA4Preset
(TorsaLio.Model.PagePreset p) { return p.Paper == TorsaLio.Model.PaperSize.A4; }
       internal bool IsDateRun
(TorsaLio.Model.Run r) { return r.Text == "21 September 2026"; }
       internal string DescribeFieldRun
(TorsaLio.Model.Run r) { return $"'{r.Text}'=" + SelfTest.InstrOf(r); }
       internal bool IsFieldProbe
(TorsaLio.Model.Run r) { return r.Text == "Field Probe"; }
       internal bool IsNamePlaceholder
(TorsaLio.Model.Run r) { return r.Text == "«Name»"; }
       internal bool IsExclamation
(TorsaLio.Model.Run r) { return r.Text == "!"; }
       /// <summary>
       /// Adds the parent field's instruction after "/"; a run whose field has no parent ends with
       /// a bare "/".
       /// </summary>
       internal string DescribeNestedFieldRun
(TorsaLio.Model.Run r) { return $"'{r.Text}'=" + SelfTest.InstrOf(r) + "/" + r.InField?.Parent?.Instruction; }
       /// <summary>
       /// The instruction must match exactly, including its leading and trailing spaces, and the
       /// run's text must be empty.
       /// </summary>
       internal bool IsEmptyTitleProperty
(TorsaLio.Model.Run r) { return r.InField?.Instruction == " DOCPROPERTY Title " && r.Text.Length == 0; }
       /// <summary>
       /// The field must be marked NoSeparate and EmptyResult, carry the exact spaced XE
       /// instruction, and the run must have no text; a run outside any field fails the null check
       /// first.
       /// </summary>
       internal bool IsEmptyIndexEntry
(TorsaLio.Model.Run r) { var f = r.InField; return f is not null && f.NoSeparate && f.EmptyResult && f.Instruction == " XE \"entry\" " && r.Text.Length == 0; }
       internal int RunLength
(TorsaLio.Model.Run r) { return r.Length; }
    }
}
