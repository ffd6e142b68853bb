/*
 * Rebuilds document sections from the bands at the top and bottom of PDF pages, and folds small
 * raised digits back into the lines they mark. ApplyBands reads each page's band signature and
 * numbering and groups consecutive pages into runs. It splits runs where a page border starts or
 * stops, then turns each run into a section cloned from the document's final section. Every
 * section but the last ends at a paragraph chosen through _paraPages and _tablePages, and
 * paragraphs are inserted into doc.Paragraphs and _paraPages together so the two lists stay
 * index-aligned. RejoinRaisedMarks moves mark lines between text blocks, rebuilds each block's
 * letters and measurements, and removes blocks left empty.
 */
using TorsaLio.Model;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    // Runs of pages that share their header and footer bands, odd and even apart, and one
    // page numbering become the document's sections; a page border splits a run.
    void ApplyBands(Document doc)
    {
        // && binds tighter than ||, so the method leaves when there are no pages, or when there
        // are neither band lines nor page borders.
        if (_bandLines.Count == 0 && _pageBorders.Count == 0 || _pages.Count == 0)
            return;

        var pages = ReadPageBands();
        // Marking bordered pages in their signature keeps a bordered page from matching an
        // otherwise identical unbordered one when runs are grouped below.
        for (var i = 0; i < pages.Count; i++)
            if (_pageBorders.Contains(i))
                pages[i].Sig += "\u0002page border";

        // Each run keeps its page range and the signatures of its odd and even pages. Title holds
        // the signature of a first page that differs. The run also keeps the last index at which
        // each parity signature was taken, an explicit start number and the number format.
        var runs = new List<(int First, int Last, string? Odd, string? Even, string? Title, int OddAt, int EvenAt, int? Start, NumberFormat Format)>();
        var first = 0;
        // counter holds the number shown on the last accepted page; an unnumbered first page
        // counts as 1.
        var counter = pages[0].Number >= 0 ? pages[0].Number : 1;
        while (first < pages.Count)
        {
            var startCount = counter;
            int? start = null;
            var format = NumberFormat.Decimal;
            var formatSet = false;
            string? odd = null, even = null, title = null;
            int oddAt = -1, evenAt = -1, oddCount = 0, evenCount = 0;
            var last = first;
            for (var i = first; i < pages.Count; i++)
            {
                var page = pages[i];
                // Later pages are assumed to show the next number, so parity follows counting even
                // on pages that print no number.
                var shown = i == first ? (page.Number >= 0 ? page.Number : counter) : counter + 1;
                // A printed number that skips or restarts, or a format change once the run has
                // fixed one, closes the run. On the first page odd and even are still null, so no
                // break can fire there and each run holds at least one page.
                if (i > first && (page.Number >= 0 && page.Number != counter + 1 || page.Number >= 0 && formatSet && page.Format != format))
                    break;

                var isOdd = shown % 2 != 0;
                var sig = isOdd ? odd : even;
                var count = isOdd ? oddCount : evenCount;
                if (sig != null && sig != page.Sig)
                {
                    // Only the run's own first page may differ from the rest of its parity.
                    if (!(title == null && count == 1 &&
                          (first == i - 2 && isOdd == (StartShown(pages[first], startCount) % 2 != 0) ||
                           PageOfParityIsStart(isOdd, first, pages, startCount, i))))
                        break;
                    // The first page's signature moves to Title, and this page's becomes the
                    // parity's signature, counted from 1. For example, pages 1 and 2 with empty
                    // bands and page 3 with a running header: page 3 differs from page 1, the
                    // run's only odd page so far, so page 1 becomes the first-page band and page 3
                    // sets odd.
                    title = sig;
                    if (isOdd)
                    {
                        odd = page.Sig;
                        oddAt = i;
                        oddCount = 1;
                    }
                    else
                    {
                        even = page.Sig;
                        evenAt = i;
                        evenCount = 1;
                    }
                }
                else if (sig == null)
                {
                    var other = isOdd ? even : odd;
                    // The first page of this parity differs from the other parity's signature, so
                    // it is kept only if the next page repeats the other signature and continues
                    // the numbering, which confirms an odd/even alternation.
                    if (other != null && other != page.Sig)
                    {
                        if (!(i + 1 < pages.Count && pages[i + 1].Sig == other &&
                              (pages[i + 1].Number < 0 || pages[i + 1].Number == shown + 1)))
                            break;
                    }
                    if (isOdd)
                    {
                        odd = page.Sig;
                        oddAt = i;
                        oddCount = 1;
                    }
                    else
                    {
                        even = page.Sig;
                        evenAt = i;
                        evenCount = 1;
                    }
                }
                else if (isOdd)
                    oddCount++;
                else
                    evenCount++;

                // The format comes from the run's first page that prints a number.
                if (page.Number >= 0 && !formatSet)
                {
                    format = page.Format;
                    formatSet = true;
                }
                // Start is set only when the run's own first page prints a number; otherwise the
                // section continues the previous numbering.
                if (i == first && page.Number >= 0)
                    start = page.Number;
                counter = shown;
                last = i;
            }
            runs.Add((first, last, odd, even, title, oddAt, evenAt, start, format));
            first = last + 1;
            // The next run's counter restarts from its first page's printed number, or goes one
            // past the last accepted page.
            if (first < pages.Count)
                counter = pages[first].Number >= 0 ? pages[first].Number : counter + 1;
        }

        // A run's first page may keep a signature of its own, so a run can still mix bordered and
        // unbordered pages. It is split at the first page whose border state differs from the
        // first page's. The second half is inserted next and visited next, so it is split again if
        // needed, and it has no start so its numbering continues.
        if (_pageBorders.Count > 0)
        {
            for (var r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                var bordered = _pageBorders.Contains(run.First);
                var split = -1;
                for (var i = run.First + 1; i <= run.Last; i++)
                {
                    if (_pageBorders.Contains(i) != bordered)
                    {
                        split = i;
                        break;
                    }
                }
                if (split >= 0)
                {
                    runs[r] = SplitRun(pages, run, run.First, split - 1, run.Start);
                    runs.Insert(r + 1, SplitRun(pages, run, split, run.Last, null));
                }
            }
        }

        // When TORSALIO_BANDS names a file, each page's number, format, edges and flattened
        // signature are written there, followed by each run's range, start and format.
        var dump = Environment.GetEnvironmentVariable("TORSALIO_BANDS");
        if (dump is { Length: > 0 })
        {
            try
            {
                File.WriteAllLines(dump,
                    pages.Select((p, i) => $"page {i + 1}: number={p.Number} {p.Format} L={p.Left:0.0} R={p.Right:0.0} sig={Flat(p.Sig)}")
                        .Concat(runs.Select(r => $"run {r.First + 1}-{r.Last + 1} start={r.Start} {r.Format} first={(r.Title == null ? "-" : "own")}")));
            }
            catch
            {
                // A diagnostic dump never fails the import.
            }
        }

        // With no band content in any run, no sections are made and the document keeps its single
        // final section.
        if (runs.All(r => string.IsNullOrEmpty(r.Odd) && string.IsNullOrEmpty(r.Even) && string.IsNullOrEmpty(r.Title)))
            return;

        var final = doc.FinalSection;
        var lastPara = -1;
        var nextNumber = 1;
        var nextStart = SectionStart.NewPage;
        bool headerSeen = false, footerSeen = false, evenHeaderSeen = false, evenFooterSeen = false,
            firstHeaderSeen = false, firstFooterSeen = false;
        for (var r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            var section = final.Clone();
            // Later sections use the start type chosen when the previous section was closed.
            section.Start = r == 0 ? final.Start : nextStart;
            var oddEven = run.Odd != null && run.Even != null && run.Odd != run.Even;
            // Default bands come from the last page at which the odd signature was taken, or the
            // even one when the run has no odd page; the seen flags are shared across all runs.
            var at = run.OddAt >= 0 ? run.OddAt : run.EvenAt;
            var bands = pages[at];
            section.Header = new HeaderFooter { Default = ContentOrSpacer(BandParagraphs(doc, bands, bands.Header, at), ref headerSeen) };
            section.Footer = new HeaderFooter { Default = ContentOrSpacer(BandParagraphs(doc, bands, bands.Footer, at), ref footerSeen) };
            section.DifferentOddEven = oddEven;

            var borderPages = Enumerable.Range(run.First, run.Last - run.First + 1)
                .Where(i => CountsForBorder(pages[i]))
                .ToList();
            // The border is set only when at least one page counts for the test and every such
            // page in the run is bordered.
            section.PageBorder = borderPages.Count > 0 && borderPages.All(_pageBorders.Contains);

            if (oddEven)
            {
                var evenBands = pages[run.EvenAt];
                section.Header.Even = ContentOrSpacer(BandParagraphs(doc, evenBands, evenBands.Header, run.EvenAt), ref evenHeaderSeen);
                section.Footer.Even = ContentOrSpacer(BandParagraphs(doc, evenBands, evenBands.Footer, run.EvenAt), ref evenFooterSeen);
            }
            section.DifferentFirstPage = run.Title != null;
            if (run.Title != null)
            {
                var firstBands = pages[run.First];
                section.Header.First = ContentOrSpacer(BandParagraphs(doc, firstBands, firstBands.Header, run.First), ref firstHeaderSeen);
                section.Footer.First = ContentOrSpacer(BandParagraphs(doc, firstBands, firstBands.Footer, run.First), ref firstFooterSeen);
            }

            var runPages = Enumerable.Range(run.First, run.Last - run.First + 1).Select(i => pages[i]).ToList();
            var headerLines = runPages.SelectMany(p => p.Header).Select(h => h.Item1).ToList();
            var footerLines = runPages.SelectMany(p => p.Footer).Select(h => h.Item1).ToList();
            // Distance from the page top to the highest line top, rounded to the nearest half
            // point and never below zero: a top at 769.3 on a 792-point page gives 22.7, doubled
            // 45.4, rounded 45, so 22.5.
            if (headerLines.Count > 0)
                section.HeaderDistance = Math.Max(0d, Math.Round((_pageH - headerLines.Max(l => l.Baseline + Ascent * l.Size)) * 2) / 2);
            // Footer distance runs from the page bottom to the lowest line bottom, with the same
            // rounding.
            if (footerLines.Count > 0)
                section.FooterDistance = Math.Max(0d, Math.Round(footerLines.Min(l => l.Baseline - Descent * l.Size) * 2) / 2);

            section.PageNumberFormat = run.Format;
            var number = run.Start ?? nextNumber;
            // A restart is written only when the run's number differs from the continued one, or
            // when it prints a number in a format different from the previous run's. For example,
            // a five-page run from 1 leaves nextNumber at 6, so a next run printing 1 restarts and
            // one printing 6 continues.
            section.PageNumberStart = number != nextNumber || r > 0 && run.Start.HasValue && runs[r - 1].Format != run.Format
                ? (int?)number
                : null;
            nextNumber = number + (run.Last - run.First) + 1;

            // The last run needs no closing paragraph; it becomes the final section.
            if (r == runs.Count - 1)
            {
                doc.FinalSection = section;
                return;
            }

            var end = -1;
            // end becomes the last paragraph whose first page lies within this run.
            for (var k = 0; k < _paraPages.Count && k < doc.Paragraphs.Count; k++)
                if (_paraPages[k].Item1 <= run.Last)
                    end = k;

            nextStart = SectionStart.NewPage;
            // When that paragraph runs past the run, the section closes one paragraph sooner and
            // the next starts continuous, so the spilling paragraph stays on the same page.
            if (end > lastPara + 1 && _paraPages[end].Item2 > run.Last)
            {
                end--;
                nextStart = SectionStart.Continuous;
            }
            // With no paragraph left after the previous section end, an empty Normal paragraph
            // carries this end, and a matching page entry keeps _paraPages aligned.
            if (end <= lastPara)
            {
                end = lastPara + 1;
                doc.Paragraphs.Insert(end, new Paragraph { StyleId = "Normal" });
                _paraPages.Insert(Math.Min(end, _paraPages.Count), (run.Last, run.Last));
            }
            if (end + 1 < doc.Paragraphs.Count)
            {
                var table = doc.Paragraphs[end + 1].TableBefore;
                if (table != null && _tablePages.TryGetValue(table, out var tablePages) && tablePages.Item2 <= run.Last &&
                    end + 1 < _paraPages.Count && _paraPages[end + 1].Item1 > run.Last)
                {
                    // A table that ends on the run's last page closes the section with it.
                    var carrier = new Paragraph { StyleId = "Normal", TableBefore = table };
                    // The carrier becomes the section end, and the table's page span is inserted
                    // at its index in _paraPages.
                    doc.Paragraphs[end + 1].TableBefore = null;
                    end++;
                    doc.Paragraphs.Insert(end, carrier);
                    _paraPages.Insert(end, tablePages);
                }
            }
            doc.Paragraphs[end].SectionEnd = section;
            // lastPara keeps each later section end after this one.
            lastPara = end;
        }
    }

    static string Flat(string sig) => sig.Replace('\n', ' ').Replace('\u0001', '#');

    /// <summary>
    /// Its printed number, or the counter carried into the run when it prints none.
    /// </summary>
    static int StartShown(PageBands first, int counter) => first.Number < 0 ? counter : first.Number;

    /// <summary>
    /// True when the run's first page shows a number of the parity being tested.
    /// </summary>
    static bool PageOfParityIsStart(bool isOdd, int start, List<PageBands> pages, int startCount, int now) =>
        StartShown(pages[start], startCount) % 2 != 0 == isOdd;

    // A line of one or two short numbers set smaller and a little above a neighbouring line
    // is a raised mark of that line: it joins the nearest such line on its page.
    void RejoinRaisedMarks()
    {
        foreach (var block in _blocks)
        {
            if (block.Kind != BlockKind.Text)
                continue;

            // Walking from the end lets a removed mark leave the indices still to visit unchanged.
            for (var i = block.Lines.Count - 1; i >= 0; i--)
            {
                var mark = block.Lines[i];
                if (mark.Words.Count == 0 || mark.Words.Count > 2)
                    continue;
                // Every word, trimmed, must be one to three ASCII digits.
                if (!mark.Words.All(w =>
                    {
                        var length = w.Text.Trim().Length;
                        return length > 0 && length <= 3 && w.Text.Trim().All(char.IsAsciiDigit);
                    }))
                    continue;

                Block? host = null;
                Line? hostLine = null;
                foreach (var other in _blocks)
                {
                    if (other.Kind != BlockKind.Text || other.Dropped)
                        continue;
                    foreach (var line in other.Lines)
                    {
                        // A host is another line on the same page in any kept text block, this one
                        // included, and the mark must be at most 85 percent of its size.
                        if (ReferenceEquals(line, mark) || line.Page != mark.Page || mark.Size > 0.85 * line.Size)
                            continue;
                        var rise = mark.Baseline - line.Baseline;
                        // Baselines grow upward: the rise must be above 10 and at most 60 percent
                        // of the line's size, and the mark must start within 1.5 sizes of the
                        // line's extent. For a 10-point line, that is a rise above 1 and up to 6
                        // points.
                        if (rise <= 0.1 * line.Size || rise > 0.6 * line.Size ||
                            mark.Left < line.Left - 1.5 * line.Size || mark.Left > line.Right + 1.5 * line.Size)
                            continue;
                        // The candidate whose right edge is nearest the mark's left edge wins.
                        if (hostLine == null || Math.Abs(mark.Left - line.Right) < Math.Abs(mark.Left - hostLine.Right))
                        {
                            host = other;
                            hostLine = line;
                        }
                    }
                }

                if (host != null && hostLine != null)
                {
                    // The host's letters, per-letter pages and measurements are rebuilt to include
                    // the mark's words.
                    hostLine.Words.AddRange(mark.Words);
                    block.Lines.RemoveAt(i);
                    host.Letters = host.Lines.SelectMany(l => l.Words).SelectMany(w => w.Letters).ToList();
                    host.LetterPages = host.Lines.SelectMany(l => l.Words.SelectMany(w => w.Letters.Select(_ => l.Page))).ToList();
                    Measure(host);
                }
            }

            // A block left with no lines is dropped and removed at the end; any other is rebuilt,
            // whether or not a mark left it.
            if (block.Lines.Count == 0)
                block.Dropped = true;
            else
            {
                block.Letters = block.Lines.SelectMany(l => l.Words).SelectMany(w => w.Letters).ToList();
                block.LetterPages = block.Lines.SelectMany(l => l.Words.SelectMany(w => w.Letters.Select(_ => l.Page))).ToList();
                Measure(block);
            }
        }
        _blocks.RemoveAll(b => b.Dropped);
    }
}
