using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Graphics.Operations.MarkedContent;
using UglyToad.PdfPig.PdfFonts;
using UglyToad.PdfPig.Rendering.Skia;
using UglyToad.PdfPig.Tokens;

namespace TorsaLio.Io.Pdf;

/// <summary>Reverse-engineers the document model from a PDF: typography, paragraphs, headings, lists, tables.</summary>
internal sealed partial class PdfImport : IDisposable
{
    /// <summary>Groups each page's words into blocks in reading order and turns each into a paragraph block. Form pages are skipped.</summary>
    void UntaggedBlocks()
    {
        foreach (var pi in _pages)
        {
            if (_forms.ContainsKey(pi.Index)) continue; // form pages are handled by the field path
            List<Word> words;
            try { words = pi.Page.GetWords().ToList(); } catch { continue; }
            if (pi.Areas.Count > 0) words.RemoveAll(w => InAnArea(pi, w.BoundingBox));
            if (words.Count == 0) continue;
            IReadOnlyList<TextBlock> raw;
            try { raw = DocstrumBoundingBoxes.Instance.GetBlocks(words); } catch { continue; }
            IEnumerable<TextBlock> ordered;
            // ToList runs detection inside the try; the fallback sorts top to bottom, then left to
            // right.
            try { ordered = new UnsupervisedReadingOrderDetector(5, UnsupervisedReadingOrderDetector.SpatialReasoningRules.ColumnWise, true).Get(raw).OrderBy(b => b.ReadingOrder).ToList(); }
            catch { ordered = raw.OrderByDescending(b => b.BoundingBox.Top).ThenBy(b => b.BoundingBox.Left); }
            foreach (var tb in ordered)
            {
                var b = new Block { Page = pi.Index, LastPage = pi.Index, Preset = true };
                foreach (var tl in tb.TextLines)
                {
                    var line = new Line { Page = pi.Index };
                    foreach (var wd in tl.Words)
                    {
                        // Skipping letterless words keeps Letters[0] valid when the baseline is
                        // read below.
                        if (wd.Letters.Count == 0 || string.IsNullOrWhiteSpace(wd.Text)) continue;
                        line.Words.Add(wd);
                        b.Letters.AddRange(wd.Letters);
                    }
                    if (line.Words.Count == 0) continue;
                    // The baseline is the first letter's, made relative to the page origin.
                    line.Baseline = line.Words[0].Letters[0].StartBaseLine.Y - pi.OY;
                    line.Size = line.Words.SelectMany(w => w.Letters).Max(SizeOf);
                    b.Lines.Add(line);
                }
                // One page entry per letter keeps LetterPages parallel to Letters.
                b.LetterPages.AddRange(Enumerable.Repeat(pi.Index, b.Letters.Count));
                _blocks.Add(b);
            }
            try { RejoinInlinePieces(pi.Index); } catch { }
        }
    }

    /// <summary>Pieces of one line that landed in different blocks: a short line (at most six words) on the baseline of another block's line, overlapping none of its words and close enough to them, joins that line. Blocks left without lines are removed.</summary>
    void RejoinInlinePieces(int page)
    {
        var pi = _pages[page];
        var blocks = _blocks.Where(b => b.Page == page && !b.Dropped && b.Kind == BlockKind.Text && b.Lines.Count > 0).ToList();
        if (blocks.Count < 2) return;
        var changed = true; var guard = 0;
        // Each pass makes at most one merge and then restarts, because the merge changes the line
        // lists being looped over; the 2000 cap bounds the number of passes.
        while (changed && guard++ < 2000)
        {
            changed = false;
            foreach (var a in blocks)
            {
                if (a.Lines.Count == 0) continue;
                for (var i = 0; i < a.Lines.Count && !changed; i++)
                {
                    var line = a.Lines[i];
                    if (line.Words.Count == 0 || line.Words.Count > 6) continue;
                    double sl = line.Words.Min(Left), sr = line.Words.Max(Right);
                    foreach (var b in blocks)
                    {
                        if (ReferenceEquals(a, b) || b.Lines.Count == 0) continue;
                        foreach (var m in b.Lines)
                        {
                            // The baseline tolerance scales with the smaller size; for sizes 10
                            // and 12 it is 0.08 × 10 + 0.3 = 1.1pt.
                            if (m.Words.Count == 0 || Math.Abs(m.Baseline - line.Baseline) > 0.08 * Math.Min(m.Size, line.Size) + 0.3 || m.Words.Count < line.Words.Count) continue;
                            // equal word counts only merge into the block with more lines
                            if (m.Words.Count == line.Words.Count && b.Lines.Count <= a.Lines.Count) continue;
                            if (m.Words.Any(w => Left(w) < sr && Right(w) > sl)) continue;
                            // For sizes 10 and 12 the piece must come within 9.6pt of a word.
                            double gap = 0.8 * Math.Max(m.Size, line.Size);
                            // A side with no words becomes double.MaxValue, so it never counts as
                            // close.
                            double before = m.Words.Where(w => Right(w) <= sl).Select(w => sl - Right(w)).DefaultIfEmpty(double.MaxValue).Min();
                            double after = m.Words.Where(w => Left(w) >= sr).Select(w => Left(w) - sr).DefaultIfEmpty(double.MaxValue).Min();
                            if (Math.Min(before, after) > gap) continue;
                            m.Words.AddRange(line.Words); m.Words.Sort(CompareWords);
                            // word-split fragments closer than a tenth of the size fuse into one word
                            for (var k = m.Words.Count - 1; k > 0; k--)
                                if (Left(m.Words[k]) - Right(m.Words[k - 1]) < 0.1 * Math.Max(m.Size, line.Size))
                                { m.Words[k - 1] = new Word(m.Words[k - 1].Letters.Concat(m.Words[k].Letters).ToList()); m.Words.RemoveAt(k); }
                            m.Size = Math.Max(m.Size, line.Size);
                            // Removing the line from a shifts its remaining lines, so the break
                            // chain below must leave every loop before index i is used again.
                            a.Lines.RemoveAt(i);
                            foreach (var v in new[] { a, b })
                            {
                                // Letters and LetterPages are rebuilt together, so they stay
                                // parallel and in line order after a line moves.
                                v.Letters = v.Lines.SelectMany(x => x.Words).SelectMany(w => w.Letters).ToList();
                                v.LetterPages = Enumerable.Repeat(page, v.Letters.Count).ToList();
                            }
                            changed = true; break;
                        }
                        if (changed) break;
                    }
                }
                if (changed) break;
            }
        }
        // Only this page's blocks that were emptied by merges are removed.
        _blocks.RemoveAll(b => b.Page == page && b.Lines.Count == 0);
    }

    /// <summary>A one-word paragraph that is a bullet or a list number, on the baseline of another paragraph's line starting just to its right (2 to 72pt), becomes the first word of that line; the label paragraph is dropped.</summary>
    void JoinLabels()
    {
        foreach (var b in _blocks)
        {
            if (b.Kind != BlockKind.Text || b.Lines.Count != 1 || b.Lines[0].Words.Count != 1) continue;
            var ll = b.Lines[0];
            var lw = ll.Words[0];
            var ls = lw.Text.Trim();
            if (!IsBulletWord(lw, ls) && !IsNumberLabel(ls)) continue;
            Block host = null; Line hl = null;
            foreach (var o in _blocks)
            {
                if (ReferenceEquals(o, b) || o.Kind != BlockKind.Text || o.Dropped || o.Page != b.Page) continue;
                // The host line must share the baseline within 2pt and start 2 to 72pt right of
                // the label.
                hl = o.Lines.FirstOrDefault(l => Math.Abs(l.Baseline - ll.Baseline) <= 2 && l.Left >= ll.Right + 2 && l.Left - ll.Right <= 72);
                if (hl != null) { host = o; break; }
            }
            if (host == null) continue;
            hl.Words.Insert(0, lw);
            // li is the letter offset where the host line starts, so the label's letters keep
            // Letters in line order; for earlier lines of 12 and 7 letters, li is 19.
            int li = 0; foreach (var hl2 in host.Lines) { if (ReferenceEquals(hl2, hl)) break; li += hl2.Words.Sum(w => w.Letters.Count); }
            host.Letters.InsertRange(li, lw.Letters);
            host.LetterPages.InsertRange(li, Enumerable.Repeat(b.Page, lw.Letters.Count));
            Measure(host);
            b.Dropped = true;
        }
        // Labels are only flagged inside the loop, because removing from _blocks while enumerating
        // it would throw.
        _blocks.RemoveAll(b => b.Dropped);
    }

    /// <summary>Drops running heads and page numbers. A one-line paragraph in the top or bottom 60pt goes when it is a page number, repeats on three or more pages, or sits where band lines of three or more other pages sit (same side, baseline and size). The first or last line of a longer paragraph is stripped the same way.</summary>
    void DropRunningHeads()
    {
        List<(bool Header, double Baseline, double Size, int Page)> Bands() =>
            _bandLines.Select(x => (x.Header, x.Line.Baseline, x.Line.Size, x.Page)).ToList();
        int OtherPages(List<(bool Header, double Baseline, double Size, int Page)> bands, bool header, Line line, int page) =>
            bands.Where(k => k.Header == header && k.Page != page && Math.Abs(k.Baseline - line.Baseline) <= 1 && Math.Abs(k.Size - line.Size) <= 0.3)
                 .Select(k => k.Page).Distinct().Count();

        // On a page 792pt high, a header candidate has its top above 732.
        var candidates = _blocks.Where(b => b.Kind == BlockKind.Text && b.Lines.Count == 1 && (b.Top > _pages[b.Page].H - 60 || b.Bottom < 60)).ToList();
        // The count is of distinct pages that show exactly the same text.
        var hit = candidates.GroupBy(b => b.Text).ToDictionary(g => g.Key, g => g.Select(c => c.Page).Distinct().Count());
        bool IsPageNumber(Block b) { var s = b.Text.Trim(); return s.Length > 0 && s.Length <= 8 && s.All(c => char.IsDigit(c) || "ivxlcIVXLC-–— ".Contains(c)); }
        // Dropped lines go into _bandLines, so later checks can match other pages by position.
        foreach (var b in candidates) if (IsPageNumber(b) || hit[b.Text] >= 3) { b.Dropped = true; _bandLines.Add(new() { Page = b.Page, Header = b.Top > _pages[b.Page].H - 60, Line = b.Lines[0] }); }

        // This snapshot holds only lines recorded before this pass, so a line dropped here cannot
        // count toward another candidate in the same pass.
        var bands = Bands();
        foreach (var b in candidates)
        {
            if (b.Dropped) continue;
            var header = b.Top > _pages[b.Page].H - 60;
            var line = b.Lines[0];
            if (OtherPages(bands, header, line, b.Page) >= 3)
            {
                b.Dropped = true;
                _bandLines.Add(new() { Page = b.Page, Header = header, Line = line });
            }
        }

        // Refreshed so the lines dropped by position above also count when stripping lines from
        // longer paragraphs.
        bands = Bands();
        // Only paragraphs on one page are taken, because the bands are matched per page.
        foreach (var b in _blocks.Where(x => x.Kind == BlockKind.Text && x.Lines.Count > 1 && x.Page == x.LastPage).ToList())
        {
            foreach (var header in new[] { true, false })
            {
                // Once the header line is gone, a single line may remain, and it is never stripped
                // as a footer.
                if (b.Lines.Count < 2) break;
                var line = header ? b.Lines[0] : b.Lines[^1];
                // The line's own baseline must lie in the 60pt band, not just the paragraph's
                // edge.
                if (header ? line.Baseline < _pages[b.Page].H - 60 : line.Baseline > 60) continue;
                if (OtherPages(bands, header, line, b.Page) < 3) continue;
                b.Lines.Remove(line);
                b.Letters = b.Lines.SelectMany(l => l.Words).SelectMany(x => x.Letters).ToList();
                // LetterPages is built from each line's Page, so it stays parallel to Letters.
                b.LetterPages = b.Lines.SelectMany(l => l.Words.SelectMany(x => x.Letters.Select(_ => l.Page))).ToList();
                Measure(b);
                _bandLines.Add(new() { Page = b.Page, Header = header, Line = line });
            }
        }
        _blocks.RemoveAll(b => b.Dropped);
    }

    /// <summary>Joins a paragraph to the next one when the next starts one line pitch below at the same indent, level and size, the first line ran to the wrap edge, and the break doesn't look like a sentence end followed by a capital.</summary>
    void JoinSplitParagraphs()
    {
        for (var i = 0; i + 1 < _blocks.Count; i++)
        {
            var a = _blocks[i];
            var b = _blocks[i + 1];
            if (a.Kind != BlockKind.Text || b.Kind != BlockKind.Text || a.Lines.Count == 0 || b.Lines.Count == 0 || a.LastPage != b.Page || !ReferenceEquals(a.InCell, b.InCell)) continue;
            var last = a.Lines[^1];
            var first = b.Lines[0];
            if (last.Words.Count == 0 || first.Words.Count == 0) continue;
            // The line pitch comes from a, then b, and only then is estimated from a's size.
            double pitch = a.Pitch > 0 ? a.Pitch : b.Pitch > 0 ? b.Pitch : a.Size * _pitchRatio;
            // PDF y grows upward, so the step is positive when b starts below a; with a pitch of
            // 14 it must be 11.2 to 17.5.
            double step = last.Baseline - first.Baseline;
            if (step < pitch * 0.8 || step > pitch * 1.25 || Math.Abs(first.Left - a.Left) > a.Size * 0.6 || b.HeadingLevel != a.HeadingLevel || Math.Abs(b.Size - a.Size) > 0.6) continue;
            var fw = first.Words[0];
            var ft = fw.Text.Trim();
            if (IsBulletWord(fw, ft) || IsNumberLabel(ft)) continue;

            // the wrap edge: right margin, pulled in by a figure or a vertical rule beside the line
            double wrap = _pageW - Rm(last.Page);
            double top = last.Baseline + Ascent * last.Size;
            double bottom = last.Baseline - Descent * last.Size;
            foreach (var q in _blocks)
                if (q.Kind == BlockKind.Figure && q.Page == a.LastPage && q.Left > last.Left && q.Left < wrap && q.Top >= bottom && q.Bottom <= top)
                    wrap = Math.Min(wrap, q.Left);
            foreach (var s in _pages[last.Page].Rules)
                if (!s.Horizontal && s.Pos > last.Left + last.Size && s.Pos < wrap && s.From < top && s.To > bottom)
                    wrap = Math.Min(wrap, s.Pos);
            // The last line must reach within SnapTolerance sizes of the wrap edge; a shorter line
            // ends its paragraph on purpose.
            if (last.Right < wrap - last.Size * SnapTolerance) continue;

            var lt = last.Words[^1].Text.TrimEnd();
            bool sentenceEnd = lt.Length > 0 && ".!?:;".Contains(lt[^1]);
            bool capital = ft.Length > 0 && char.IsUpper(ft[0]);
            // Only both signs together keep the break; either one alone still joins.
            if (sentenceEnd && capital) continue;

            a.Lines.AddRange(b.Lines);
            a.Letters = a.Lines.SelectMany(l => l.Words).SelectMany(x => x.Letters).ToList();
            a.LetterPages = a.Lines.SelectMany(l => l.Words.SelectMany(x => x.Letters.Select(_ => l.Page))).ToList();
            Measure(a);
            _blocks.RemoveAt(i + 1);
            // Stepping back re-tests the merged block against its new neighbour, so a paragraph
            // split over several blocks joins up in one sweep.
            i--;
        }
    }

    /// <summary>The cell of a top-level grid that holds the point on the page, or null.</summary>
    GridCell CellAt(int page, double x, double y)
    {
        foreach (var g in _grids)
        {
            if (g.Nested) continue;
            foreach (var row in g.Rows)
            {
                // Row bounds are inclusive, and Top is above Bottom because y grows upward.
                if (row.Page != page || y > row.Top || y < row.Bottom) continue;
                foreach (var cell in row.Cells)
                    if (x >= cell.Left && x <= cell.Right) return cell;
            }
        }
        return null;
    }
}
