using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>Lays a document's body out into pages and columns.</summary>
public sealed partial class Paginator
{
/// <summary>
/// Sections are laid out in order. Headers, footers, footnotes and page borders come after, once
/// the total page count is known.
/// </summary>
private DocumentLayout LayoutOnce(Document doc)
{
    var layout = new DocumentLayout { Document = doc };
    var pages = layout.Pages;

    // Notes are numbered and the cached note heights and separators cleared first, so this pass
    // measures them afresh.
    doc.NumberNotes();
    _noteHeights.Clear();
    _noteSep.Clear();
    // The same list is laid out as the single endnote group after the last section.
    bool hasNotes = doc.NotesInOrder(true).Count > 0;

    int sectionIndex = -1;
    int prevDisplay = 0;
    HeaderFooter? curHeader = null;
    HeaderFooter? curFooter = null;

    // The header and footer in force on each page, in page order; a blank page
    // inserted to reach an odd or even page has neither.
    var bandsPerPage = new List<(HeaderFooter? header, HeaderFooter? footer)>();

    // For each section: the first page that belongs to it.
    var firstPageOf = new List<int>();

    double realignedY = 0;     // where the previous section's text ended
    double realignedGrew = 0;  // the space after the previous section's last paragraph
    bool realigned = false;    // a section has been laid out already
    bool breakPending = false; // the previous section ended on a page break
    var sections = doc.Sections().ToList();

    for (int s = 0; s < sections.Count; s++)
    {
        var (section, first, last) = sections[s];

        // When the next section continues on the same page, this one's columns
        // are balanced.
        bool continuous = s + 1 < sections.Count
                          && sections[s + 1].Item1.Start == SectionStart.Continuous;

        sectionIndex++;

        // A section that continues on from the previous page is laid out on it,
        // rather than starting a new one.
        bool continuesHere = section.Start == SectionStart.Continuous && realigned
                             && pages.Count > 0 && !pages[^1].IsBlank && !breakPending;

        // A section without its own header or footer keeps the one in force.
        if (section.Header.IsDefined) curHeader = section.Header;
        if (section.Footer.IsDefined) curFooter = section.Footer;

        // Recorded before any blank page is inserted; it is corrected below if one is.
        firstPageOf.Add(pages.Count);

        // Numbering carries on from the previous page unless the section restarts it.
        int startNumber = section.PageNumberStart ?? (prevDisplay + 1);
        bool section_realigns = section.Start == SectionStart.OddPage;
        bool section_real_even = section.Start == SectionStart.EvenPage;

        // With mirrored margins and a given first page number, a page number
        // whose parity differs from the page's position decides which side the
        // section starts on.
        if (!continuesHere && section.MirrorMargins
            && section.PageNumberStart is { } given)
        {
            // With mirrored margins and a given first number, the number's parity wins over the
            // page's position. For example, with three pages laid and a given number of 1, the
            // next position 4 is even and 1 is odd, so the section is made to start on an odd page
            // and startNumber is set to 2. That forces the blank page below, and startNumber is
            // then reset to 1.
            int lNumber = given;
            if (section.Start != SectionStart.Continuous && pages.Count > 0)
            {
                int fNumber = pages.Count + 1;
                if (lNumber % 2 != fNumber % 2)
                {
                    section_realigns = lNumber % 2 == 1;
                    section_real_even = !section_realigns;
                    startNumber = section_realigns ? 2 : 1;
                }
            }
        }

        // A section that must start on an odd (or even) page gets a blank page
        // first when the next number has the wrong parity.
        if (!continuesHere && pages.Count > 0
            && (section_realigns && startNumber % 2 == 0
                || section_real_even && startNumber % 2 == 1))
        {
            // The blank page takes the next number and is counted with the previous section
            // (Math.Max keeps the index at 0 or above). The section's first page moves past it.
            var secPrev = pages[^1].Section;
            PageLayout blank = NewPage(pages.Count, Math.Max(0, sectionIndex - 1),
                secPrev, prevDisplay + 1, true);
            pages.Add(blank);
            bandsPerPage.Add((null, null));
            firstPageOf[^1] = pages.Count;
            prevDisplay++;
            // The blank page used a number, so an unset start number follows it.
            startNumber = section.PageNumberStart ?? (prevDisplay + 1);
        }

        PageLayout page;
        if (continuesHere)
        {
            // The shared page counts as this section's first page, for vertical alignment and for
            // choosing first-page headers.
            page = pages[^1];
            firstPageOf[^1] = page.Index;
        }
        else
        {
            page = NewPage(pages.Count, sectionIndex, section, startNumber, false);
            pages.Add(page);
            bandsPerPage.Add((curHeader, curFooter));
            // The last argument tells whether this page is the section's first.
            ReserveBands(doc, page, curHeader, curFooter, firstPageOf[^1] == page.Index);
            prevDisplay = startNumber;
        }

        double y = continuesHere ? realignedY : page.ContentTop;
        // A fresh page keeps the space before its first paragraph; a continued one does not.
        bool startedByBreak = !continuesHere;
        bool topKeepsSpace = !continuesHere;
        bool pageBreakRequested = false;
        // Carried over so spacing collapse and contextual spacing work across the section
        // boundary.
        double prevSpaceAfter = realigned ? realignedGrew : 0;
        int col = 0;
        double colTop = y, colMaxY = y;

        // Frames are positioned rectangles on the page; the paragraphs flow
        // around them rather than through them.
        var frameLinesOf = new Dictionary<Paragraph, List<LineBox>>(ReferenceEqualityComparer.Instance);
        var frameDecoOf = new Dictionary<Paragraph, List<Decoration>>(ReferenceEqualityComparer.Instance);
        var framePageOf = new Dictionary<Paragraph, PageLayout>(ReferenceEqualityComparer.Instance);

        // A new page first takes the frames the previous pass found anchored to it by page or
        // margin, so the text laid before their anchor already wraps around them.
        void BeginPage(PageLayout pg)
        {
            if (_preplaced == null || !_preplaced.TryGetValue(pg.Index, out var early)) return;
            foreach (var (frame, anchor) in early)
                // Index -1: a rollback of the page's flow leaves these frames standing.
                PlaceFloating(doc, pg, anchor, frame, -1, ColumnBoxes(pg, section)[0], null, pg.ContentTop, null, null);
        }

        BeginPage(page);

        var paras = new List<(Paragraph para, int index)>();
        var genForTable = new Dictionary<Paragraph, (Table table, int owner)>(ReferenceEqualityComparer.Instance);
        for (int i = first; i < last; i++)
        {
            Paragraph p = doc.Paragraphs[i];
            TocFieldSpec? spec = p.TocField;
            // Generated entries carry index -1, which also marks their lines as band lines.
            if (spec != null && spec.Generated.Count > 0)
            {
                // A table of contents is laid out as its generated entries; a
                // table standing before it is laid out before the first entry.
                Table? toAnchor = p.TableBefore;
                if (toAnchor is not null)
                    genForTable[spec.Generated[0]] = (toAnchor, i);
                foreach (Paragraph g in spec.Generated)
                    paras.Add((g, -1));
            }
            else paras.Add((p, i));
        }

        // The previous paragraph's shading, stretched down to meet the next one.
        (PageLayout page, Decoration deco)? bordered = null;

        // The start of the run of paragraphs held together by keep-with-next,
        // and the state to return to when the run has to move to the next page.
        int chainStart = -1;
        PageLayout? chainPage = null;
        int chainLines = 0;
        double chainY = 0;
        bool chainStartedByBreak = false, chainTopKeeps = false;
        double chainPrev = 0;
        int chainCol = 0, chainNotes = 0;
        double chainNoteBlock = 0;
        int retryIndex = -1; // a paragraph taken again whose table is already laid
        double? balanceLimit = null;
        bool balanced = false;
        HashSet<Decoration>? secStartDecos = null;
        HashSet<Decoration>? chainDecos = null;

        // Where the section's text starts on its current page, to return to when
        // its columns are balanced.
        int secStartIndex = 0;
        int secStartLines = 0;
        int secStartCol = 0;
        double secStartY = y;
        double secStartPrev = 0;
        bool secStartedByBreak = true;
        PageLayout? secStartPage = null;
        int secStartNotes = 0;
        double secStartNoteBlock = 0;
        int resumeFrom = 0;

        // Where the body may reach on the current page: above the notes placed there and, while
        // the section's columns are balanced, no lower than the limit in all but the last column.
        double contentBottom()
        {
            double bottom = page.ContentBottom - page.FootnoteBlock;
            if (balanceLimit is { } limit && col < section.ColumnCount - 1)
                bottom = Math.Min(bottom, limit);
            return bottom;
        }

        // The current column's box.
        (double Left, double Width) marker() => ColumnBoxes(page, section)[Math.Min(col, Math.Max(1, section.ColumnCount) - 1)];

        // Moves the flow to the next column, or to a new page of this section when the last column
        // is full or an explicit page break asks for a page. byBreak tells whether a break (not an
        // overflow) began the new column or page, keepSpace whether its first paragraph keeps its
        // space before.
        void BreakPage(bool byBreak = false, bool keepSpace = false)
        {
            if (section.ColumnCount > 1 && col + 1 < section.ColumnCount && !pageBreakRequested)
            {
                colMaxY = Math.Max(colMaxY, y);
                col++;
                y = colTop;
            }
            else
            {
                page = NewPage(pages.Count, sectionIndex, section, prevDisplay + 1, false);
                pages.Add(page);
                bandsPerPage.Add((curHeader, curFooter));
                ReserveBands(doc, page, curHeader, curFooter, false);
                prevDisplay++;
                y = page.ContentTop;
                col = 0;
                colTop = y;
                colMaxY = y;
                // Balancing only limits the columns of the page it measured.
                balanceLimit = null;
                BeginPage(page);
            }
            startedByBreak = byBreak;
            topKeepsSpace = keepSpace;
        }

        // Takes back the frames a paragraph placed, so they can be placed again with it.
        void HoldFor(Paragraph para)
        {
            if (!framePageOf.Remove(para, out var held)) return;
            if (frameLinesOf.Remove(para, out var heldLines))
                held.FrameLines.RemoveAll(l => heldLines.Contains(l));
            if (frameDecoOf.Remove(para, out var heldDecos))
                held.Decorations.RemoveAll(d => heldDecos.Any(h => ReferenceEquals(h, d)));
            bool Mine(PlacedFrame f) => ReferenceEquals(f.Anchor, para) && (f.Frame == null || !_preplacedSet.Contains(f.Frame));
            held.Frames.RemoveAll(Mine);
            held.NoWrapFrames.RemoveAll(Mine);
        }

        // Places the floating pictures and text boxes a paragraph holds, on the page its text
        // starts on; frames placed ahead by page (BeginPage) stay where they are. Their lines carry
        // index -1 so a rollback of the flow leaves them: HoldFor takes them back when the
        // paragraph is laid again.
        void positionFrameText(PageLayout pg, Paragraph para, double top, (double Left, double Width, double FirstLine) geo)
        {
            HoldFor(para);
            var lines = new List<LineBox>();
            var decos = new List<Decoration>();
            foreach (var frame in para.Frames)
                if (!_preplacedSet.Contains(frame))
                    PlaceFloating(doc, pg, para, frame, -1, marker(), (geo.Left, geo.Width), top, lines, decos);
            frameLinesOf[para] = lines;
            frameDecoOf[para] = decos;
            framePageOf[para] = pg;
        }

        // A paragraph in a frame of its own: placed on the page, recorded so it can be held.
        void PlaceFrame(PageLayout pg, Paragraph para, ResolvedParagraphFormat fpf, FrameProps frame,
                        (double Left, double Width, double FirstLine) geo, double top)
        {
            HoldFor(para);
            var lines = new List<LineBox>();
            PlaceParagraphFrame(doc, pg, para, fpf, frame, geo, marker(), top, lines);
            frameLinesOf[para] = lines;
            framePageOf[para] = pg;
        }

        // The section's paragraphs run once, and once more from the snapshot when its columns are
        // balanced.
        while (true)
        {
            for (int pos = resumeFrom; pos < paras.Count; pos++)
            {
                // The first paragraph on each new page takes a snapshot of the page, which is used
                // for balancing.
                if (secStartPage != page)
                {
                    secStartDecos = new HashSet<Decoration>(page.Decorations, ReferenceEqualityComparer.Instance);
                    secStartPage = page;
                    secStartIndex = pos;
                    secStartLines = page.Lines.Count;
                    secStartY = y;
                    secStartCol = col;
                    secStartPrev = prevSpaceAfter;
                    secStartedByBreak = startedByBreak;
                    secStartNotes = page.Footnotes.Count;
                    secStartNoteBlock = page.FootnoteBlock;
                }

                var (para, index) = paras[pos];
                int sealIndex = index;
                // Only a body paragraph carries its own table. A generated entry gets the table
                // from genForTable, and the owning paragraph's index is used for the table.
                Table? table = para.TableBefore is { } before && index >= 0 ? before : null;
                if (table is null && index < 0 && genForTable.TryGetValue(para, out var gt))
                {
                    table = gt.table;
                    sealIndex = gt.owner;
                }
                if (table is not null)
                {
                    Table table0 = table;

                    // On a retry the table was laid before the run's snapshot and was not rolled
                    // back, so it is skipped here.
                    if (pos != retryIndex)
                    {
                        ResolvedParagraphFormat pf1 = doc.ResolvedParagraphFormat(para).Resolve();
                        // The break is made only when the page already has lines, or when an
                        // explicit break came while the page was not begun by one. Either way no
                        // empty page is left.
                        if (pageBreakRequested || pf1.PageBreakBefore && page.Lines.Count > 0)
                        {
                            if (page.Lines.Count > 0 || pageBreakRequested && !startedByBreak)
                                BreakPage(true, !pageBreakRequested);
                            pageBreakRequested = false;
                        }

                        LayTable(doc, table0, sealIndex,
                                 () => page,
                                 () => y, v => y = v, () => BreakPage(), ref prevSpaceAfter);
                    }
                }

                retryIndex = -1;

                if (para.IsColumnBreak)
                {
                    // A column break in a single-column section is ignored.
                    if (section.ColumnCount > 1)
                        BreakPage(true, true);
                    continue;
                }
                if (para.IsPageBreak)
                {
                    // A trailing page break — the one ending a section's body — does
                    // not leave a blank page behind: the section's own end is the
                    // break, unless the next section continues on the same page.
                    bool trailing = true;
                    // The break is trailing when no later paragraph has runs. Moving pos to the
                    // end skips those empty paragraphs.
                    for (int q = pos + 1; q < paras.Count; q++)
                        if (paras[q].para.Runs.Count > 0) { trailing = false; break; }
                    if (trailing && !continuous)
                        pos = paras.Count - 1;
                    else
                        pageBreakRequested = true;
                    continue;
                }

                ResolvedParagraphFormat pf = doc.ResolvedParagraphFormat(para).Resolve();
                if (pageBreakRequested || pf.PageBreakBefore && page.Lines.Count > 0)
                {
                    if (page.Lines.Count > 0 || pageBreakRequested && !startedByBreak)
                        BreakPage(true, !pageBreakRequested);
                    pageBreakRequested = false;
                }

                (double left, double width, double firstIndent) = ParagraphGeometry(marker(), pf, para, doc);
                FrameProps? frame = para.Frame;
                if (frame != null)
                {
                    // A framed paragraph is placed on the page and does not advance y. Its space
                    // before counts only where space before would count for a flowed line.
                    PlaceFrame(page, para, pf, frame, (left, width, firstIndent),
                               y + (page.Lines.Count > 0 || topKeepsSpace ? pf.SpaceBefore : 0));
                    continue;
                }
                if (para.Frames.Count > 0)
                    positionFrameText(page, para, y + pf.SpaceBefore, (left, width, firstIndent));

                LineWidthProvider? writer2 = null;
                List<bool>? hyphen2 = null;
                List<double>? rise2 = null;
                List<bool>? overflows2 = null;
                if (page.Frames.Count > 0)
                    writer2 = WrapAround(doc, page.Frames, (left, width, firstIndent), pf, para,
                                         y + pf.SpaceBefore, out hyphen2, out rise2, out overflows2);

                Cached geo = FormatBody(doc, para, width, pf, firstIndent, index, writer2, null);
                var lines = geo.Lines;
                int count = lines.Count;
                // Each footnote's height is charged to the line holding the start of its
                // reference, so a line moves to the next page together with its notes. Endnotes
                // are left out.
                double[] note = new double[count];
                var noteOf = new List<Footnote>?[count];
                foreach (var seg in geo.Source.Spans)
                    if (seg.Kind == RunKind.FootnoteRef && seg.Note is { IsEndnote: false } note2)
                        for (int ln = 0; ln < count; ln++)
                            if (seg.Start >= lines[ln].Start && seg.Start < lines[ln].End)
                            {
                                note[ln] += NoteHeight(doc, note2, page.ContentWidth);
                                (noteOf[ln] ??= new List<Footnote>()).Add(note2);
                                break;
                            }
                var hyp = new bool[count];
                var rsv = new double[count];
                var ovf = new bool[count];
                // The wrap lists may be shorter than the line list; lines past their end keep
                // false or 0.
                if (hyphen2 != null)
                    for (int ln = 0; ln < count; ln++)
                    {
                        if (ln < hyphen2.Count) hyp[ln] = hyphen2[ln];
                        if (ln < rise2!.Count) rsv[ln] = rise2[ln];
                        if (ln < overflows2!.Count) ovf[ln] = overflows2[ln];
                    }

                bool again = false;

                // The empty last paragraph of a section that the next one continues
                // after takes no room.
                if (pos == paras.Count - 1 && para.Runs.Count == 0 && continuous && count == 1)
                    continue;

                // The empty last paragraph of a section that no longer fits is
                // parked at the foot of the page rather than starting a new one.
                if (pos == paras.Count - 1 && para.Runs.Count == 0
                    && page.Lines.Count > 0 && count == 1)
                {
                    var (h0, _, _) = BoxOf(lines[0], geo.Source);
                    // The paragraph is parked rather than breaking: its line is set so its bottom
                    // meets the content bottom, and with no advance it takes no room.
                    if (y + pf.SpaceBefore + h0 > contentBottom() + 0.01)
                    {
                        page.Lines.Add(new LineBox
                        {
                            Paragraph = para, ParagraphIndex = index, Line = lines[0],
                            X = left, Y = Math.Min(y, contentBottom() - lines[0].Height),
                            Advance = 0, ColumnWidth = width, Top = y,
                        });
                        continue;
                    }
                }

                var advances = new double[count];
                var consumptions = new double[count];
                var advAscents = new double[count];
                var boxSize = new Dictionary<PageLayout, (double fromY, double toY, double left, double width)>();
                (PageLayout page, Decoration deco)? shaded = null;
                var writerH = new double[count];
                var writerAsc = new double[count];
                for (int ln = 0; ln < count; ln++)
                {
                    var (height, ascent, natural) = BoxOf(lines[ln], geo.Source);
                    (writerH[ln], writerAsc[ln]) = WriterLineMetrics(lines[ln], geo.Source);
                    // An image line under multiple spacing gets only the extra share of its
                    // natural height on top of its own height. For example, height 20, natural 12
                    // and spacing 1.5 give 26.
                    advances[ln] = lines[ln] is ImageLine
                        ? (pf.LineSpacingRule == LineSpacingRule.Multiple
                            ? height + natural * Math.Max(0.0, pf.LineSpacing - 1)
                            : Advance(height, pf, -1))
                        : Advance(height, pf, natural);
                    // Outside writer mode, a line with multiple spacing above 1 only needs its own
                    // height to fit, not its full spaced advance. The y position still moves by
                    // the full advance.
                    consumptions[ln] = !_writer && pf.LineSpacingRule == LineSpacingRule.Multiple
                                       && pf.LineSpacing > 1
                        ? Math.Min(height, advances[ln])
                        : advances[ln];
                    // The two lines share one vertical position: the earlier line gets no advance,
                    // and this line claims no room.
                    if (hyp[ln] && ln > 0)
                    {
                        advances[ln - 1] = 0;
                        consumptions[ln] = 0;
                    }

                    // The ascent sets where the baseline sits inside the line's advance. Under an
                    // exact rule it sits at 80% of the advance, so an advance of 15 puts it 12
                    // below the top. With an at-least rule or a multiple below 1, the extra space
                    // (or the loss) goes above the text.
                    double got = ascent;
                    if (pf.LineSpacingRule == LineSpacingRule.Exact) got = advances[ln] * 0.8;
                    else if (pf.LineSpacingRule == LineSpacingRule.AtLeast && advances[ln] > height) got = advances[ln] - (height - ascent);
                    else if (pf.LineSpacingRule == LineSpacingRule.Multiple && pf.LineSpacing < 1) got = advances[ln] - (height - ascent);
                    advAscents[ln] = got - lines[ln].Baseline;
                }

                // A horizontal rule: a picture rule keeps its line tall enough for
                // the picture; a drawn rule is as thick as the paragraph's first
                // line and, beside text, claims the room it needs above it.
                var rules = para.Rule;
                double headHeight = 0, ruleOver = 0;

                if (rules != null && count > 0)
                {
                    if (rules.IsPicture)
                    {
                        if (count == 1 && lines[0] is ImageLine && advances[0] < rules.Need)
                        {
                            // The picture rule's lone image line grows to the height the picture
                            // needs. The 2.5 matches the offset taken off the picture's position
                            // for rules among words.
                            consumptions[0] = advances[0] = rules.Need;
                            advAscents[0] += 2.5;
                        }
                    }
                    else
                    {
                        var (lineHeight, _, _) = BoxOf(lines[0], geo.Source);
                        headHeight = lineHeight;
                        // An empty paragraph's rule stretches its only line. Beside text, the rule
                        // takes its own room above the first line instead.
                        if (para.Runs.Count == 0 && count == 1)
                        {
                            if (advances[0] < rules.Need)
                                consumptions[0] = advances[0] = rules.Need;
                        }
                        else ruleOver = Math.Max(headHeight, rules.Need);
                    }
                }

                // Rules standing above or below single lines among the words make
                // room for themselves on those lines.
                var words = RulesAmongWords(para, lines);
                var (above, below) = words.GetValueOrDefault();
                var ruleWord = words == null ? null : new double[count];
                var wordRow = words == null ? null : new double[count];
                if (words.HasValue)
                    for (int ln = 0; ln < count; ln++)
                        if (above[ln] != null || below[ln] != null)
                        {
                            var (rowHeight, _, _) = BoxOf(lines[ln], geo.Source);
                            wordRow![ln] = rowHeight;
                            HorizontalRule? raised = above[ln];
                            if (raised != null)
                            {
                                if (advances[ln] < raised.Need)
                                    consumptions[ln] = advances[ln] = raised.Need;
                            }
                            else
                            {
                                HorizontalRule? lowered = below[ln];
                                if (lowered != null)
                                {
                                    // Under the text: the line keeps its own advance
                                    // and then makes room for the rule.
                                    ruleWord![ln] = advances[ln];
                                    // A rule below the words adds the larger of the line's own
                                    // advance and the rule's need. For example, advance 14 and
                                    // need 6 add 14, giving 28. ruleWord keeps the 14, so
                                    // RuleUnder is 28 - 14 = 14.
                                    double reportUnit = Math.Max(advances[ln], lowered.Need);
                                    advances[ln] += reportUnit;
                                    consumptions[ln] += reportUnit;
                                }
                            }
                        }

                // State as it was before this paragraph, saved as the start of a new kept run.
                var pageBefore = page;
                int linesBefore = page.Lines.Count;
                double yBefore = y;
                bool startedByBreakBefore = startedByBreak;
                bool topKeepsBefore = topKeepsSpace;
                double prevSpaceAfterBefore = prevSpaceAfter;
                int colBefore = col;
                int fnBefore = page.Footnotes.Count;
                double fnTotalBefore = page.FootnoteBlock;

                // A paragraph not kept with the one before starts a new run.
                bool keptWithPrevious = pos > 0 && !paras[pos - 1].para.IsPageBreak
                                        && para.TableBefore == null
                                        && doc.ResolvedParagraphFormat(paras[pos - 1].para).Resolve().KeepWithNext;
                // A run never spans pages: a paragraph that lands on a new page starts a fresh run
                // there.
                if (!keptWithPrevious || chainPage != page)
                {
                    chainStart = pos;
                    chainPage = page;
                    chainLines = linesBefore;
                    chainDecos = new HashSet<Decoration>(page.Decorations, ReferenceEqualityComparer.Instance);
                    chainY = yBefore;
                    chainStartedByBreak = startedByBreakBefore;
                    chainTopKeeps = topKeepsBefore;
                    chainPrev = prevSpaceAfterBefore;
                    chainCol = colBefore;
                    chainNotes = fnBefore;
                    chainNoteBlock = fnTotalBefore;
                }

                // A paragraph's lines go onto the column one run at a time:
                // `done..done+fit` per pass until the paragraph's end is reached.
                int done = 0;
                bool atStart = true;
                while (done < count)
                {
                    double space = atStart && (page.Lines.Count > 0 || topKeepsSpace)
                                   ? pf.SpaceBefore : 0;
                    // The previous paragraph's space after was already added to y, so it is taken
                    // back here.
                    if (atStart && page.Lines.Count > 0 && pos > 0
                        && string.Equals(paras[pos - 1].para.StyleId, para.StyleId,
                                         StringComparison.OrdinalIgnoreCase)
                        && (pf.ContextualSpacing
                            || doc.ResolvedParagraphFormat(paras[pos - 1].para).Resolve().ContextualSpacing)
                        && !paras[pos - 1].para.IsPageBreak)
                    {
                        // Between two paragraphs of one style with contextual
                        // spacing, the spacing between them is dropped altogether.
                        y -= prevSpaceAfter;
                        prevSpaceAfter = 0;
                        space = 0;
                    }
                    else if (atStart && doc.CollapseParagraphSpacing && (page.Lines.Count > 0 || topKeepsSpace))
                        // The adjoining margins occupy the larger of the two rather
                        // than their sum.
                        space = Math.Max(0, space - prevSpaceAfter);
                    double room = contentBottom() - y - space;
                    ResolvedParagraphFormat? prevBorder = pos > 0 && !paras[pos - 1].para.IsPageBreak && para.TableBefore is null
                        ? doc.ResolvedParagraphFormat(paras[pos - 1].para).Resolve() : null;
                    // Matching top borders and indents mean this paragraph sits inside the
                    // previous one's box, so no top border is drawn between them.
                    bool borderJoins = prevBorder is not null
                        && Math.Abs(prevBorder.Value.TopBorderWidth - pf.TopBorderWidth) < 0.01
                        && Math.Abs(prevBorder.Value.TopBorderSpace - pf.TopBorderSpace) < 0.01
                        && Math.Abs(prevBorder.Value.LeftIndent - pf.LeftIndent) < 0.01
                        && Math.Abs(prevBorder.Value.RightIndent - pf.RightIndent) < 0.01;
                    bool top = pf.TopBorderWidth > 0 && !borderJoins;
                    // The top border and the rule above the text only count for the paragraph's
                    // first run.
                    double overhead = (done == 0 && top
                                       ? pf.TopBorderWidth + pf.TopBorderSpace : 0)
                                      + (done == 0 ? ruleOver : 0);

                    int fit = 0;
                    double used = overhead;
                    double fnHere = 0;
                    for (int ln = done; ln < count; ln++)
                    {
                        // The first note on a page also brings the separator's height. This
                        // applies while neither the page nor this run has any notes yet.
                        double nt = note[ln] > 0 ? note[ln] + (page.FootnoteBlock + fnHere <= 0 ? NoteSeparatorHeight(doc, page.ContentWidth) : 0) : 0;

                        // Once the page carries notes, a line needs its full advance
                        // (and the last one its space after) above the note block.
                        double need = page.FootnoteBlock + fnHere + nt > 0
                                      ? advances[ln] + (ln == count - 1 ? pf.SpaceAfter : 0)
                                      : consumptions[ln];
                        // Notes are kept apart from used: the test adds the notes gathered in this
                        // run (fnHere) and this line's notes (nt) to the room the lines take.
                        if (used + rsv[ln] + need + fnHere + nt
                            > room + 0.01)
                            break;
                        // The fit test may use the smaller consumption, but what follows is placed
                        // after the full advance.
                        used += rsv[ln] + advances[ln];
                        fnHere += nt;
                        fit++;
                    }

                    int rest = count - done;
                    if (fit < rest)
                    {
                        if (pf.KeepLinesTogether) fit = 0;
                        else if (pf.WidowControl)
                        {
                            // Widow control splits only paragraphs of four or more lines, and
                            // keeps at least two lines on each side. For example, rest 5 with fit
                            // 4 gives 3; fit 1 gives 0; rest 3 never splits.
                            fit = rest < 4 ? 0 : Math.Clamp(fit, 0, rest - 2);
                            if (fit < 2) fit = 0; // a single line at the foot would be an orphan
                        }

                        // An empty page takes at least one line, whatever it overruns.
                        if (fit == 0 && page.Lines.Count == 0)
                        {
                            fit = 0;
                            used = overhead;
                            for (int ln = done; ln < count; ln++)
                            {
                                if (used + rsv[ln] + consumptions[ln] + note[ln] > room + 0.01 && fit > 0)
                                    break;
                                used += rsv[ln] + advances[ln];
                                fit++;
                            }
                        }
                    }

                    if (!_writer && fit > 0 && fit < rest)
                    {
                        if (fit > 1 || page.Lines.Count > 0)
                        {
                            // A split is not left on a hyphenated line; that line moves over. If
                            // only one line is then left on a page that already has text, the
                            // whole paragraph moves.
                            if (EndsWithHyphen(lines[done + fit - 1]))
                            {
                                fit--;
                                if (fit == 1 && pf.WidowControl && page.Lines.Count > 0) fit = 0;
                            }
                        }
                    }

                    if (fit == 0)
                    {
                        BreakPage();
                        atStart = true;
                        if (done == 0)
                        {
                            // Frames change the wrap: the paragraph is laid out again.
                            if (para.Frames.Count > 0 || writer2 != null || page.Frames.Count > 0)
                            {
                                // A paragraph that wrapped around frames is held and laid again
                                // from its first line, since the new page has other frames.
                                HoldFor(para);
                                again = true;
                                break;
                            }
                        }

                        (left, width, firstIndent) = ParagraphGeometry(marker(), pf, para, doc);
                        continue;
                    }

                    y += space;

                    // The previous paragraph's shading is stretched down to meet
                    // this one.
                    double boxTop = y;
                    // The gap is only filled when this paragraph is shaded too, lies on the same
                    // page, and has no table before it.
                    if (done == 0 && bordered.HasValue)
                    {
                        var (bPage, bDeco) = bordered.Value;
                        if (pf.Shading.HasValue && bPage == page
                            && para.TableBefore == null
                            && boxTop > bDeco.Y + bDeco.Height)
                            ReplaceDecoration(bPage, bDeco, bDeco with { Height = boxTop - bDeco.Y });
                        bordered = null;
                    }

                    for (int ln = done; ln < done + fit; ln++)
                    {
                        y += rsv[ln];

                        if (ln == 0 && top)
                        {
                            // The stroke reaches out past the text to the side
                            // borders, or by the border spacing where there are none.
                            double rLeft = pf.LeftBorderWidth > 0 ? pf.LeftBorderSpace + BorderSideExtra + pf.LeftBorderWidth : pf.TopBorderSpace + BorderSideExtra;
                            double rRight = pf.RightBorderWidth > 0 ? pf.RightBorderSpace + BorderSideExtra + pf.RightBorderWidth : pf.TopBorderSpace + BorderSideExtra;
                            page.Decorations.Add(new Decoration(left - rLeft, y + pf.TopBorderWidth / 2, width + rLeft + rRight,
                                pf.TopBorderWidth, pf.TopBorderWidth, pf.TopBorderColor ?? Rgb.Black, false, false));
                            y += pf.TopBorderWidth + pf.TopBorderSpace;
                        }

                        if (ln == 0 && rules != null && !rules.IsPicture)
                        {
                            foreach (var seg in rules.Rects(left, width, y, headHeight))
                                page.Decorations.Add(new Decoration(seg.Item1, seg.Item2, seg.Item3, seg.Item4, 0, seg.Item5, false, true));
                            y += ruleOver;
                        }

                        // A rule among the words is drawn above the line, or under
                        // it after the line's own advance.
                        if (words.HasValue)
                        {
                            HorizontalRule? rule = above[ln] ?? below[ln];
                            if (rule != null)
                            {
                                double under = y + (above[ln] == null ? ruleWord![ln] : 0);
                                if (rule.Image is { } picture)
                                {
                                    double wide = picture.WidthPt, high = picture.HeightPt;
                                    double rx = rule.Align == Alignment.Center ? left + (width - wide) / 2
                                                : rule.Align == Alignment.Right ? left + width - wide : left;
                                    double ry = under + Math.Max(wordRow![ln], rule.Need) - 2.5 - high;
                                    var box = new ImageLine(picture, 0, 0, true,
                                                            doc.ResolvedRunFormat(para, para.MarkFormat).Resolve());
                                    page.FrameLines.Add(new LineBox
                                    {
                                        Paragraph = para, ParagraphIndex = -1, Line = box, X = rx, Y = ry,
                                        Top = ry, Advance = high, ColumnWidth = wide, IsBand = true, IsFrame = true,
                                        IsRulePicture = true,
                                    });
                                }
                                else
                                    foreach (var seg2 in rule.Rects(left, width, under, wordRow![ln]))
                                        page.Decorations.Add(new Decoration(seg2.Item1, seg2.Item2, seg2.Item3, seg2.Item4, 0, seg2.Item5, false, true));
                            }
                        }

                        LineBox box2 = new LineBox
                        {
                            Paragraph = para, ParagraphIndex = index, Line = lines[ln],
                            X = left + lines[ln].XOffset, Y = y + advAscents[ln],
                            Advance = advances[ln],
                            WriterHeight = writerH[ln], WriterAscent = writerAsc[ln],
                            ColumnWidth = width, Top = y, IsBand = index < 0, ExactBox = pf.LineSpacingRule == LineSpacingRule.Exact,
                        };
                        if (rules != null && rules.IsPicture && lines[ln] is ImageLine)
                        {
                            if (rules.Align == Alignment.Center) box2.X = left + (width - lines[ln].Width) / 2;
                            else if (rules.Align == Alignment.Right) box2.X = left + width - lines[ln].Width;
                        }
                        else if (ovf[ln] && lines[ln].AvailableWidth > 0)
                        {
                            if (pf.Alignment == Alignment.Center) box2.X = left + lines[ln].XOffset + (lines[ln].AvailableWidth - lines[ln].Width) / 2;
                            else if (pf.Alignment == Alignment.Right) box2.X = left + lines[ln].XOffset + lines[ln].AvailableWidth - lines[ln].Width;
                        }
                        else if (pf.Alignment == Alignment.Center) box2.X = left + (width - lines[ln].Width) / 2;
                        else if (pf.Alignment == Alignment.Right) box2.X = left + width - lines[ln].Width;
                        if (words.HasValue && below[ln] != null)
                            box2.RuleUnder = advances[ln] - ruleWord![ln];
                        page.Lines.Add(box2);
                        y += advances[ln];
                    }

                    if (pf.LeftBorderWidth > 0 || pf.RightBorderWidth > 0)
                        boxSize[page] = (boxTop, y, left, width);

                    if (pf.Shading is { } shade)
                    {
                        double shTop = boxTop + (done == 0 && top ? pf.TopBorderWidth : 0);
                        // A list paragraph's shading reaches left over its hanging marker. A first
                        // indent of -18 moves the band 18 further left.
                        double shLeft = left + (pf.List != default ? Math.Min(0, firstIndent) : 0)
                                        - (pf.LeftBorderWidth > 0 ? pf.LeftBorderSpace : 0) - BorderSideExtra;
                        double shRight = left + width
                                         + (pf.RightBorderWidth > 0 ? pf.RightBorderSpace : 0) + BorderSideExtra;
                        var band = new Decoration(shLeft, shTop, shRight - shLeft, y - shTop, 0,
                                                  shade, false, true);
                        // The shading goes at the front of the list, ahead of the strokes already
                        // on the page.
                        page.Decorations.Insert(0, band);
                        shaded = (page, band);
                    }

                    // The notes of the lines laid in this run belong to the page it
                    // fell on — and to the running total of its note block.
                    for (int ln = done; ln < done + fit; ln++)
                        if (noteOf[ln] is { } ns)
                        {
                            // The separator's height is counted once per page, with the first note
                            // placed on it.
                            if (page.FootnoteBlock <= 0) page.FootnoteBlock += NoteSeparatorHeight(doc, page.ContentWidth);
                            page.FootnoteBlock += note[ln];
                            page.Footnotes.AddRange(ns);
                        }

                    done += fit;
                    atStart = false;
                    if (done < count)
                    {
                        // The lines left over continue on the next page or column, where indents
                        // and width are measured again.
                        BreakPage();
                        (left, width, firstIndent) = ParagraphGeometry(marker(), pf, para, doc);
                    }
                }

                if (again)
                {
                    // With the for loop's pos++, the same paragraph is taken again.
                    retryIndex = pos;
                    pos--;
                    continue;
                }

                // The bottom border is left out where the next paragraph carries on
                // the same one.
                ResolvedParagraphFormat? nextFormat = pos + 1 < paras.Count && !paras[pos + 1].para.IsPageBreak
                                                      && paras[pos + 1].para.TableBefore == null
                    ? doc.ResolvedParagraphFormat(paras[pos + 1].para).Resolve() : null;
                // Unlike the top border, the bottom border also has to match in colour to join.
                bool bottomJoins = nextFormat is not null
                    && Math.Abs(nextFormat.Value.BottomBorderWidth - pf.BottomBorderWidth) < 0.01
                    && Math.Abs(nextFormat.Value.BottomBorderSpace - pf.BottomBorderSpace) < 0.01
                    && (nextFormat.Value.BottomBorderColor ?? Rgb.Black) == (pf.BottomBorderColor ?? Rgb.Black)
                    && Math.Abs(nextFormat.Value.LeftIndent - pf.LeftIndent) < 0.01
                    && Math.Abs(nextFormat.Value.RightIndent - pf.RightIndent) < 0.01;
                if (pf.BottomBorderWidth > 0 && !bottomJoins)
                {
                    y += pf.BottomBorderSpace;
                    double outLeft = pf.LeftBorderWidth > 0 ? pf.LeftBorderSpace + BorderSideExtra + pf.LeftBorderWidth : pf.BottomBorderSpace + BorderSideExtra;
                    double outRight = pf.RightBorderWidth > 0 ? pf.RightBorderSpace + BorderSideExtra + pf.RightBorderWidth : pf.BottomBorderSpace + BorderSideExtra;
                    page.Decorations.Add(new Decoration(left - outLeft, y + pf.BottomBorderWidth / 2,
                        width + outLeft + outRight, pf.BottomBorderWidth, pf.BottomBorderWidth, pf.BottomBorderColor ?? Rgb.Black, false, false));
                    y += pf.BottomBorderWidth;

                    // The shading reaches down to the bottom border.
                    if (shaded.HasValue)
                    {
                        var (sPage, sDeco) = shaded.Value;
                        if (sPage == page)
                        {
                            // The shading stops at the top edge of the bottom border stroke.
                            Decoration tall = sDeco with { Height = y - pf.BottomBorderWidth - sDeco.Y };
                            ReplaceDecoration(page, sDeco, tall);
                            shaded = (page, tall);
                        }
                    }
                }
                // The shaded band is handed on so the next paragraph can stretch it down.
                bordered = shaded;

                // Each page the paragraph fell on gets its own piece of the side
                // borders; where the next paragraph carries them on, the piece
                // runs through the space after.
                if (boxSize.Count > 0)
                {
                    // nextFormat is never null here, because bottomJoins already required it.
                    bool sidesJoin = bottomJoins
                                     && Math.Abs(nextFormat!.Value.LeftBorderWidth - pf.LeftBorderWidth) < 0.01
                                     && Math.Abs(nextFormat.Value.RightBorderWidth - pf.RightBorderWidth) < 0.01;
                    // Only the piece on the current page runs on through the space after; pieces
                    // on earlier pages end at their last line.
                    if (boxSize.TryGetValue(page, out var enc0))
                        boxSize[page] = (enc0.fromY, sidesJoin ? y + pf.SpaceAfter : y, enc0.left, enc0.width);
                    foreach (var (dest, enc) in boxSize)
                    {
                        var (from, to, stLeft, stWidth) = enc;
                        if (pf.LeftBorderWidth > 0)
                        {
                            double strokeX = stLeft - pf.LeftBorderSpace - BorderSideExtra - pf.LeftBorderWidth;
                            dest.Decorations.Add(new Decoration(strokeX, from, pf.LeftBorderWidth, to - from, 0, pf.LeftBorderColor ?? Rgb.Black, false, true));
                        }
                        if (pf.RightBorderWidth > 0)
                        {
                            double strokeX = stLeft + stWidth + pf.RightBorderSpace + BorderSideExtra;
                            dest.Decorations.Add(new Decoration(strokeX, from, pf.RightBorderWidth, to - from, 0, pf.RightBorderColor ?? Rgb.Black, false, true));
                        }
                    }
                }

                y += pf.SpaceAfter;
                prevSpaceAfter = pf.SpaceAfter;

                // A paragraph kept with the next one: if not enough of the next
                // paragraph fits on this page, the whole run of kept paragraphs
                // moves to the next page.
                if (pf.KeepWithNext && pos + 1 < paras.Count && page == pageBefore
                    && linesBefore > 0 && !paras[pos + 1].para.IsPageBreak)
                {
                    Paragraph next = paras[pos + 1].para;
                    ResolvedParagraphFormat pn = doc.ResolvedParagraphFormat(next).Resolve();
                    var (_, width3, indent3) = ParagraphGeometry(marker(), pn, next, doc);
                    Cached geo2 = FormatBody(doc, next, width3, pn, indent3, paras[pos + 1].index, null, null);
                    var nl = geo2.Lines;
                    // The next paragraph is measured as it would stand at the foot of this page,
                    // without frames or notes, using the same widow, keep and hyphen rules as
                    // above.
                    double room3 = contentBottom() - y - pn.SpaceBefore;
                    double fitted = 0;
                    int cnt = 0;
                    for (int ln = 0; ln < nl.Count; ln++)
                    {
                        var (height, _, natural) = BoxOf(nl[ln], geo2.Source);
                        if (fitted + height > room3 + 0.01)
                            break;
                        fitted += Advance(height, pn, natural);
                        cnt++;
                    }
                    if (cnt < nl.Count)
                    {
                        if (pn.KeepLinesTogether) cnt = 0;
                        else if (pn.WidowControl)
                        {
                            cnt = nl.Count < 4 ? 0 : Math.Clamp(cnt, 0, nl.Count - 2);
                            if (cnt < 2) cnt = 0;
                        }
                    }
                    if (!_writer && cnt > 0 && cnt < nl.Count
                        && EndsWithHyphen(nl[cnt - 1]))
                    {
                        cnt--;
                        if (cnt == 1 && pn.WidowControl) cnt = 0;
                    }
                    // Moving the kept run is only done when lines stood on the page before the run
                    // (chainLines > 0). A run that already starts at the top would gain nothing
                    // from a new page and would be moved again and again.
                    if (cnt == 0 && chainLines > 0 && chainPage == page)
                    {
                        // Roll the page back to the run's snapshot: lines, new decorations, body
                        // frame lines and footnotes laid since the run began. Then restore the
                        // flow state, so the run is laid afresh on the next page.
                        page.Lines.RemoveRange(chainLines, page.Lines.Count - chainLines);
                        page.Decorations.RemoveAll(d => !chainDecos!.Contains(d));
                        page.FrameLines.RemoveAll(l => l.ParagraphIndex != -1);
                        if (page.Footnotes.Count > chainNotes)
                            page.Footnotes.RemoveRange(chainNotes, page.Footnotes.Count - chainNotes);
                        page.FootnoteBlock = chainNoteBlock;
                        y = chainY;
                        startedByBreak = chainStartedByBreak;
                        topKeepsSpace = chainTopKeeps;
                        prevSpaceAfter = chainPrev;
                        col = chainCol;
                        BreakPage();
                        retryIndex = chainStart;
                        // The for loop's pos++ brings pos back to chainStart. retryIndex keeps
                        // that paragraph's table from being laid twice, since the table went down
                        // before the run's snapshot was taken and is still on the page.
                        pos = chainStart - 1;
                    }
                }
            }

            // A section with several columns followed by a continuous one is
            // balanced: its text on the last page is laid out once more, the
            // columns limited to the average height they took. A column break on that page
            // already shares the text out: the limit would push the text before it into the next
            // column, and the break would then find none left and open a page.
            if (!(section.ColumnCount > 1 && continuous) || balanced || secStartPage != page
                || page.Lines.Count <= secStartLines || paras.Skip(secStartIndex).Any(x => x.para.IsColumnBreak))
                break;

            (double, double)[] columns = ColumnBoxes(page, section);
            double taken = 0;
            for (int i = 0; i < columns.Length; i++)
            {
                double lowest = secStartY;
                for (int n = secStartLines; n < page.Lines.Count; n++)
                {
                    LineBox box = page.Lines[n];
                    // A line belongs to a column if it starts within the column's box, with half a
                    // point of tolerance on the left.
                    if (box.X >= columns[i].Item1 - 0.5 && box.X < columns[i].Item1 + columns[i].Item2)
                        lowest = Math.Max(lowest, box.Top + box.Advance);
                }
                taken += lowest - secStartY;
            }

            // Undo everything the section laid on this page since the snapshot, so its text can be
            // laid again within the limit.
            page.Lines.RemoveRange(secStartLines, page.Lines.Count - secStartLines);
            page.Decorations.RemoveAll(d => !secStartDecos!.Contains(d));
            page.FrameLines.RemoveAll(l => l.ParagraphIndex != -1);
            if (page.Footnotes.Count > secStartNotes)
                page.Footnotes.RemoveRange(secStartNotes, page.Footnotes.Count - secStartNotes);
            page.FootnoteBlock = secStartNoteBlock;
            y = secStartY;
            col = secStartCol;
            colTop = secStartY;
            colMaxY = secStartY;
            prevSpaceAfter = secStartPrev;
            startedByBreak = secStartedByBreak;
            pageBreakRequested = false;
            // The limit is the average height of the columns. For example, three columns of 300,
            // 300 and 60 give a limit 220 below the section's start.
            balanceLimit = secStartY + taken / columns.Length + 0.01;
            balanced = true;
            resumeFrom = secStartIndex;
            retryIndex = -1;
        }

        // After columns, the flow carries on below the deepest column.
        if (section.ColumnCount > 1) y = Math.Max(y, colMaxY);

        // The endnotes follow the last section's text.
        if (s == sections.Count - 1 && hasNotes)
        {
            double w = page.ContentWidth;
            (double sepH, double sepTop) = NoteSeparator(doc, w);
            if (y + sepH > contentBottom() + 0.01) BreakPage();
            // The separator rule starts at the content's left edge. On pages the endnotes run
            // onto, it spans the full width.
            page.Decorations.Add(new Decoration(page.ContentLeft, y + sepTop * 0.75, NoteRuleLength, 0.75, 0.75, Rgb.Black, false, false));
            y += sepH;

            // Endnotes by chapter are set off by a title per group, otherwise
            // they are one continuous run.
            List<(string title, List<Footnote> notes)> groups;
            if (!doc.EndnotesByChapter)
            {
                groups = new List<(string, List<Footnote>)>();
                groups.Add(("", doc.NotesInOrder(true)));
            }
            else groups = doc.EndnoteGroups();
            foreach ((string title, List<Footnote> ns) in groups)
            {
                if (title.Length > 0)
                {
                    Paragraph heading = new Paragraph(title, "Normal");
                    foreach (Run r in heading.Runs) r.Format.Bold = true;
                    ResolvedParagraphFormat fp = doc.ResolvedParagraphFormat(heading).Resolve();
                    // The width never drops below 10, even on a very narrow page.
                    Cached geo3 = FormatBody(doc, heading, Math.Max(10, w), fp, 0, -1, null, null);
                    y += sepH;
                    foreach (var line in geo3.Lines)
                    {
                        var (height, asc, natural) = BoxOf(line, geo3.Source);
                        double consumed = Advance(height, fp, natural);
                        // A line fits if its height or its advance, whichever is less, fits.
                        if (y + Math.Min(height, consumed) > contentBottom() + 0.01)
                        {
                            BreakPage();
                            page.Decorations.Add(new Decoration(page.ContentLeft, y + sepTop * 0.75,
                                w, 0.75, 0.75, Rgb.Black, false, false));
                            y += sepH;
                        }
                        page.FootnoteLines.Add(new LineBox
                        {
                            Paragraph = heading, ParagraphIndex = -1, Line = line,
                            X = page.ContentLeft + line.XOffset, Y = y + (asc - line.Baseline),
                            Top = y, Advance = consumed, ColumnWidth = w, IsBand = true,
                            IsFootnote = true, Band = null, BandParagraphIndex = 0,
                        });
                        y += consumed;
                    }
                    y += sepH / 2;
                }
                foreach (Footnote n in ns)
                {
                    for (int pI = 0; pI < n.Paragraphs.Count; pI++)
                    {
                        Paragraph np = n.Paragraphs[pI];
                        ResolvedParagraphFormat fp = doc.ResolvedParagraphFormat(np).Resolve();
                        Cached geo4 = FormatBody(doc, np, Math.Max(10, w - fp.LeftIndent - fp.RightIndent), fp, fp.FirstLineIndent, -1, null, n.Mark);
                        y += fp.SpaceBefore;
                        foreach (var line in geo4.Lines)
                        {
                            var (height, asc, natural) = BoxOf(line, geo4.Source);
                            double consumed = Advance(height, fp, natural);
                            if (y + Math.Min(height, consumed) > contentBottom() + 0.01)
                            {
                                BreakPage();
                                page.Decorations.Add(new Decoration(page.ContentLeft, y + sepTop * 0.75,
                                    w, 0.75, 0.75, Rgb.Black, false, false));
                                y += sepH;
                            }
                            page.FootnoteLines.Add(NoteLine(page, n, pI, np, fp, line, y, asc, consumed, w));
                            y += consumed;
                        }
                        y += fp.SpaceAfter;
                    }
                }
            }
        }

        // Handed on to a next section that continues on this page.
        realignedY = y;
        realignedGrew = prevSpaceAfter;
        realigned = true;
        breakPending = pageBreakRequested;

        // A section aligned to the centre or bottom moves the body of each of
        // its pages down by the room left below it.
        if (section.VerticalAlign != VerticalAlignment.Top)
        {
            // Alignment is applied from the section's first page, which may be a page shared with
            // the previous section.
            for (int p = firstPageOf[^1]; p < pages.Count; p++)
            {
                PageLayout self = pages[p];
                if (self.IsBlank || self.Lines.Count == 0) continue;

                // The last line on the page that belongs to a paragraph with text.
                int last2 = self.Lines.Count - 1;
                while (last2 > 0 && self.Lines[last2].Paragraph.Runs.Count == 0) last2--;

                // Where the last line ends, measured from the top of the text area.
                double bottom = self.Lines[last2].Y + self.Lines[last2].Advance - self.ContentTop;

                ResolvedParagraphFormat af = doc.ResolvedParagraphFormat(self.Lines[last2].Paragraph).Resolve();
                double end = bottom + af.SpaceAfter;

                // On the section's last page, a trailing page-break paragraph with
                // text that was not laid out still counts one line.
                if (p == pages.Count - 1)
                {
                    // Scanning back from the section's last paragraph, only the last one with runs
                    // is considered.
                    for (int q2 = Math.Min(last, doc.Paragraphs.Count) - 1; q2 >= first; q2--)
                    {
                        Paragraph lst = doc.Paragraphs[q2];
                        if (lst.Runs.Count == 0) continue;
                        if (!lst.IsPageBreak || self.Lines.Any(l => ReferenceEquals(l.Paragraph, lst))) break;
                        ResolvedParagraphFormat lf = doc.ResolvedParagraphFormat(lst).Resolve();
                        Cached geo5 = FormatBody(doc, lst,
                                                 Math.Max(8, self.ContentWidth - lf.LeftIndent - lf.RightIndent), lf, lf.FirstLineIndent, -1, null, null);
                        if (geo5.Lines.Count <= 0) break;
                        var (height, _, natural) = BoxOf(geo5.Lines[0], geo5.Source);
                        end += Advance(height, lf, natural);
                        break;
                    }
                }

                // For example, a content height of 600 and an end of 400 move the body down 100
                // when centred and 200 when at the bottom. A full page moves 0.
                double spare2 = Math.Max(0, self.ContentHeight - end);
                double offset = section.VerticalAlign == VerticalAlignment.Center
                                ? spare2 / 2 : spare2;

                self.BodyOffset = offset;
                foreach (LineBox body in self.Lines) body.Y += offset;
                for (int d = 0; d < self.Decorations.Count; d++)
                {
                    var dec = self.Decorations[d];
                    // Page borders stay where they are; only what the body laid
                    // down moves with it.
                    if (!dec.IsBorder)
                        self.Decorations[d] = dec with { Y = dec.Y + offset };
                }
            }
        }
    }

    int total = pages.Count;
    // Page counts per section; blank pages count toward the previous section.
    var numbers = pages.GroupBy(p => p.SectionIndex).ToDictionary(g => g.Key, g => g.Count());
    int wiBand = -1;

    for (int p = 0; p < pages.Count; p++)
    {
        PageLayout page = pages[p];
        if (page.IsBlank) continue;

        var (head, foot) = bandsPerPage[p];
        // A page is first when a section begins on it, or when it follows a blank page of another
        // section that is not itself a section's first page.
        bool first = firstPageOf.Contains(p) || p > 0 && pages[p - 1].IsBlank
                     && !firstPageOf.Contains(p - 1)
                     && !(page.SectionIndex == pages[p - 1].SectionIndex);
        var headParas = Pick(head, page, first);
        var footParas = Pick(foot, page, first);

        // The range of body paragraphs on the page; a page without any takes
        // the empty range after the previous page's.
        int lo = int.MaxValue, hi = -1;
        foreach (LineBox l in page.Lines)
            if (!l.IsBand && l.Cell == null && l.ParagraphIndex >= 0)
            {
                lo = Math.Min(lo, l.ParagraphIndex);
                hi = Math.Max(hi, l.ParagraphIndex);
            }

        // For example, if the previous page ended at paragraph 7, an empty page gets lo 8 and hi
        // 7.
        if (hi < 0) { lo = wiBand + 1; hi = wiBand; } else wiBand = hi;
        var fields = new FieldValues(page.DisplayLabel, total, numbers[page.SectionIndex],
                                     BandStyleRefs(doc, headParas, footParas, lo, hi));

        if (headParas != null) LayBand(doc, page, headParas, fields, true);
        if (footParas != null) LayBand(doc, page, footParas, fields, false);

        if (page.Footnotes.Count > 0) LayFootnotes(doc, page);

        // A page border a section asked for: a rectangle 24pt inside the page edge.
        if (page.Section.PageBorder)
        {
            // The 24pt inset is the same on all four sides, so the rectangle is 48pt smaller than
            // the page in each direction.
            double inset = 24;
            page.Decorations.Add(new Decoration(page.TrimLeft + inset, page.TrimTop + inset,
                page.Section.PageWidth - 2 * inset, page.Section.PageHeight - 2 * inset, 0.75, Rgb.Black, true, false));
        }
    }

    MarkChangedLines(layout);
    layout.Index();
    return layout;
}
}
