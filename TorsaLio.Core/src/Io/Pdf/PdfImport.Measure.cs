/*
 * Measures the geometry of text taken from PDF pages and derives page layout from it. Measure
 * works on one block: it gives each line its edges, baseline and size, rejoins pieces of a printed
 * line, and sets the block's extent, dominant size and line pitch. MeasureBody reads those block
 * values from _blocks, so Measure must have run on them first. It sets the body band, pitch ratio
 * and margins, and may switch on mirrored margins. GatherTaggedBands needs _bodyTop and
 * _bodyBottom from MeasureBody to pick out header and footer lines. Positions are made
 * page-relative by subtracting each page's OX and OY.
 */
using TorsaLio.Io.Scripts;
using TorsaLio.Model;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    /// <summary>A number in <paramref name="w"/>, decimal or, standing alone, roman, if it carries one.</summary>
    private static bool NumberOf(Word w, bool alone, out int value, out NumberFormat format)
    {
        // Decimals are capped at five digits so int.Parse cannot overflow. A roman reading is
        // tried only when the word stands alone; its case picks the format, and a total of zero
        // counts as no number.
        var s = w.Text.Trim();
        value = 0;
        format = NumberFormat.Decimal;
        if (s.Length is > 0 and <= 5 && s.All(char.IsAsciiDigit))
        {
            value = int.Parse(s);
            return true;
        }
        if (alone && s.Length is > 0 and <= 8 && RomanWord.IsMatch(s))
        {
            value = RomanValue(s);
            format = char.IsLower(s[0]) ? NumberFormat.LowerRoman : NumberFormat.UpperRoman;
            return value > 0;
        }
        return false;
    }

    /// <summary>
    /// Reads right to left, subtracting any digit smaller than the largest seen so far. For "xiv":
    /// v gives 5, i gives 5 - 1 = 4, x gives 14. Letters outside the roman set count as zero.
    /// </summary>
    private static int RomanValue(string t)
    {
        int prev = 0, total = 0;
        foreach (var ch in t.ToLowerInvariant().Reverse())
        {
            int v = ch switch
            {
                'i' => 1, 'v' => 5, 'x' => 10, 'l' => 50, 'c' => 100, 'd' => 500, 'm' => 1000,
                _ => 0,
            };
            total += v < prev ? -v : v;
            prev = Math.Max(prev, v);
        }
        return total;
    }

    private void Measure(Block b)
    {
        // Empty lines are dropped first, and a block left with no lines keeps its old
        // measurements.
        b.Lines.RemoveAll(l => l.Words.Count == 0);
        if (b.Lines.Count == 0) return;

        foreach (var line in b.Lines)
        {
            var p = _pages[line.Page];
            // words and the line's edges and size, first — block assembly merges whole
            // lines after them
            line.Words.Sort((x, y) => x.BoundingBox.Left.CompareTo(y.BoundingBox.Left));
            line.Left = line.Words.Min(w => w.BoundingBox.Left) - p.OX;
            line.Right = line.Words.Max(w => w.BoundingBox.Right) - p.OX;
            var letters = line.Words.SelectMany(w => w.Letters).ToList();
            // A line whose words carry no letters keeps whatever Baseline and Size it already had.
            if (letters.Count > 0)
            {
                var big = letters.Max(SizeOf);
                var baselines = letters
                    .Where(l => SizeOf(l) >= Ascent * big)
                    .Select(l => l.StartBaseLine.Y - p.OY).OrderBy(v => v).ToList();
                // The baseline is the median of the letters within Ascent of the largest size, so
                // small superscripts and subscripts do not pull it. With an even count the upper
                // middle value is taken.
                line.Baseline = baselines[baselines.Count / 2];
                line.Size = big;
            }
        }

        // Pieces of one printed line that sit side by side on the same baseline are joined
        // into one line again, unless a vertical rule stands in the gap between them.
        for (int i = 0; i < b.Lines.Count; i++)
        for (int j = b.Lines.Count - 1; j > i; j--)
        {
            var a = b.Lines[i];
            var c = b.Lines[j];
            // Baselines must agree within the larger of 0.5 and 8% of the bigger size; for sizes
            // 10 and 12 that is 0.96.
            if (a.Page != c.Page || Math.Abs(a.Baseline - c.Baseline) > Math.Max(0.5, 0.08 * Math.Max(a.Size, c.Size)))
                continue;
            if (a.Left < c.Right && c.Left < a.Right) continue;          // overlapping, not side by side
            // The gap runs from the inner right edge to the inner left edge of the two pieces.
            var gapL = Math.Min(a.Right, c.Right);
            var gapR = Math.Max(a.Left, c.Left);
            var at = a.Baseline;
            // A blocking rule is vertical, lies strictly inside the gap, and spans from the
            // baseline up to one size above it.
            if (!_pages[a.Page].Rules.Any(r => !r.Horizontal && r.Pos > gapL && r.Pos < gapR
                                          && r.From <= at + a.Size && r.To >= at))
            {
                // j counts down, so RemoveAt(j) never shifts a line still to be visited. The
                // merged line is still tested against the remaining lower j, while its Baseline
                // keeps a's value.
                a.Words.AddRange(c.Words);
                a.Words.Sort((x, y) => x.BoundingBox.Left.CompareTo(y.BoundingBox.Left));
                a.Left = Math.Min(a.Left, c.Left);
                a.Right = Math.Max(a.Right, c.Right);
                a.Size = Math.Max(a.Size, c.Size);
                b.Lines.RemoveAt(j);
            }
        }

        // Lines are sorted by page, then top to bottom, since baselines grow upward. Baselines
        // within 0.01 count as equal and are ordered left to right.
        b.Lines.Sort((x, y) => x.Page != y.Page ? x.Page.CompareTo(y.Page)
            : Math.Abs(x.Baseline - y.Baseline) > 0.01 ? y.Baseline.CompareTo(x.Baseline) : x.Left.CompareTo(y.Left));

        // extremes and dominant size come from the stored lines, after the merge above
        b.Page = b.Lines[0].Page;
        b.LastPage = b.Lines[^1].Page;

        // dominant size off every letter of the block
        b.Size = b.Lines.SelectMany(l => l.Words)
            .SelectMany(w => w.Letters)
            .GroupBy(l => Math.Round(SizeOf(l) * 2) / 2)
            .OrderByDescending(g => g.Count()).First().Key;

        b.Left = b.Lines.Min(l => l.Left);
        b.Right = b.Lines.Max(l => l.Right);
        b.FirstBaseline = b.Lines[0].Baseline;
        b.LastBaseline = b.Lines[^1].Baseline;
        // Top is taken only from the first page's lines and Bottom only from the last page's
        // lines, so a block split across pages gets its extent on each end page.
        b.Top = b.Lines.Where(l => l.Page == b.Page).Max(l => l.Baseline + Ascent * l.Size);
        b.Bottom = b.Lines.Where(l => l.Page == b.LastPage).Min(l => l.Baseline - Descent * l.Size);

        // Pitch is the median baseline gap between neighbouring lines on the same page. It stays 0
        // when no two neighbouring lines share a page.
        var gaps = new List<double>();
        for (int i = 1; i < b.Lines.Count; i++)
            if (b.Lines[i].Page == b.Lines[i - 1].Page)
                gaps.Add(b.Lines[i - 1].Baseline - b.Lines[i].Baseline);
        if (gaps.Count > 0) { gaps.Sort(); b.Pitch = gaps[gaps.Count / 2]; }
        else b.Pitch = 0;
    }

    /// <summary>
    /// PointSize is used unless it is NaN or outside (0.5, 300]. FontSize is tried next, and 11 is
    /// the last fallback.
    /// </summary>
    private static double SizeOf(Letter l)
    {
        double sz = l.PointSize;
        if (double.IsNaN(sz) || sz <= 0.5 || sz > 300) sz = l.FontSize;
        if (!(sz > 0.5 && sz <= 300)) sz = 11;
        return sz;
    }

    // ── margins and pitch, measured from the whole body of text at once ───────

    private void MeasureBody()
    {
        // Only text blocks with lines count toward the body. With none, every body value keeps its
        // previous state.
        List<Block> paras = _blocks.Where(b => b.Kind == BlockKind.Text && b.Lines.Count > 0).ToList();
        if (paras.Count == 0) return;

        // the body column and band are the extremes of the paragraphs
        double left = paras.Min(b => b.Left), right = paras.Max(b => b.Right);
        _bodyTop = paras.Max(b => b.Top);
        _bodyBottom = paras.Min(b => b.Bottom);

        // When TORSALIO_BANDS is set, diagnostics are appended to that path plus ".measure". A
        // failure in this first dump is written to the bare path, while one in the second dump is
        // ignored.
        if (Environment.GetEnvironmentVariable("TORSALIO_BANDS") is { Length: > 0 } extremesLog)
            try
            {
                File.AppendAllLines(extremesLog + ".measure", [$"MEASURE pageH {_pageH:0.0} top {_bodyTop:0.0} bottom {_bodyBottom:0.0} blocks {paras.Count}; pages H: {string.Join(",", _pages.Select(q => q.H.ToString("0")).Distinct())}",
                    .. paras.OrderByDescending(b => b.Top).Take(3).Concat(paras.OrderBy(b => b.Bottom).Take(3)).Select(b => $"EXTREME page {b.Page + 1} Top {b.Top:0.0} Bottom {b.Bottom:0.0} lines {b.Lines.Count}: {(b.Text.Length > ChartMostWords ? b.Text[..ChartMostWords] : b.Text)}")]);
            }
            catch (Exception ex) { File.AppendAllText(extremesLog, $"MEASURE FAILED {ex.Message}\n"); }
        if (Environment.GetEnvironmentVariable("TORSALIO_BANDS") is { Length: > 0 } bandsLog)
            try
            {
                File.AppendAllLines(bandsLog + ".measure", paras.Where(b => b.Top > _pageH - 66 || b.Bottom < 66)
                    .Select(b => $"EDGE page {b.Page + 1} top {_pageH - b.Top:0.0} bottom {b.Bottom:0.0} lines {b.Lines.Count} size {b.Size:0.0} base {b.Lines[0].Baseline:0.0}: {(b.Text.Length > 70 ? b.Text[..70] : b.Text)}"));
            }
            catch { }
        // Only ratios between 0.8 and 4 are kept, and the median is used, so a pitch of 12 at size
        // 10 gives 1.2. If none qualify, _pitchRatio keeps its earlier value. Single-line blocks
        // then take Size times that ratio as their pitch.
        var ratios = paras.Where(b => b.Lines.Count >= 2 && b.Size > 0).Select(b => b.Pitch / b.Size)
            .Where(r => r > 0.8 && r < 4).OrderBy(r => r).ToList();
        if (ratios.Count > 0) _pitchRatio = ratios[ratios.Count / 2];
        foreach (var b in paras) if (b.Lines.Count < 2) b.Pitch = b.Size * _pitchRatio;

        _mL = Snap(left);
        _mT = Snap(_pageH - _bodyTop);
        var r = _pageW - right;
        var bo = _bodyBottom;
        // The right and bottom margins copy the left and top ones unless they are smaller by more
        // than 0.5.
        _mR = r >= _mL - 0.5 ? _mL : Snap(r);
        _mB = bo >= _mT - 0.5 ? _mT : Snap(bo);

        // Every margin is held between 18 and a third of the page dimension.
        _mL = Math.Clamp(_mL, 18, _pageW / 3);
        _mR = Math.Clamp(_mR, 18, _pageW / 3);
        _mT = Math.Clamp(_mT, 18, _pageH / 3);
        _mB = Math.Clamp(_mB, 18, _pageH / 3);

        // Mirror margins: the left edge of each page's full-width lines is measured
        // separately for even and odd pages; where both parities agree within themselves
        // and differ from each other, each side gets its own margin.
        try
        {
            var cols = new List<(int parity, double x)>();
            foreach (var g in paras.SelectMany(b => b.Lines).GroupBy(l => l.Page))
            {
                var ls = g.ToList();
                // A page counts only with at least three lines, a widest line of at least 40% of
                // page width, and two or more lines within 85% of that width. Its leftmost such
                // edge is rounded to 0.05.
                if (ls.Count < 3) continue;
                var widest = ls.Max(l => l.Right - l.Left);
                if (widest < 0.40 * _pageW) continue;
                var wide = ls.Where(l => l.Right - l.Left >= 0.85 * widest).ToList();
                if (wide.Count >= 2) cols.Add((g.Key, Math.Round(wide.Min(l => l.Left) * 20) / 20));
            }

            // Even page indexes supply the left value and odd indexes the right.
            var (pL, sL, nL) = Mode(cols.Where(c => c.parity % 2 == 0).Select(c => c.x));
            var (pR, sR, nR) = Mode(cols.Where(c => c.parity % 2 == 1).Select(c => c.x));
            // Both counts must be at least 3, both shares at least 0.6, and the two edges must
            // differ by more than 3.
            if (nL >= 3 && nR >= 3 && sL >= 0.6 && sR >= 0.6 && Math.Abs(pL - pR) > 3)
            {
                _mirror = true;
                // Near snaps to a multiple of 3.6 when within 0.15, so 72.1 becomes 72. Otherwise
                // it rounds to 0.05.
                double Near(double z) { var g = Math.Round(z / 3.6) * 3.6; return Math.Abs(g - z) <= 0.15 ? g : Math.Round(z * 20) / 20; }
                _mL = Math.Clamp(Near(pL), 18, _pageW / 3);
                _mR = Math.Clamp(Near(pR), 18, _pageW / 3);
            }
        }
        catch { _mirror = false; }
    }

    private static double Snap(double v)
    {
        var g = Math.Round(v / Tenth) * Tenth;
        // The value snaps to the Tenth grid only within SnapTolerance, and otherwise rounds to the
        // nearest half, so 37.3 becomes 37.5.
        return Math.Abs(g - v) <= SnapTolerance ? g : Math.Round(v * 2) / 2;
    }

    /// <summary>
    /// Collects the lines printed at or beyond the body's top and bottom — running heads and
    /// footers — from the letters the reconstruction has not already carried away, so no
    /// text is taken twice.
    /// </summary>
    private void GatherTaggedBands()
    {
        if (double.IsNaN(_bodyTop)) return;
        foreach (var p in _pages)
        {
            List<Letter> letters;
            // Letters already placed in _structured and blank letters are skipped. A page whose
            // letters or words cannot be read is passed over.
            try { letters = p.Page.Letters.Where(l => !_structured.Contains(l) && !string.IsNullOrWhiteSpace(l.Value)).ToList(); }
            catch { continue; }
            if (letters.Count == 0) continue;
            IEnumerable<Word> words;
            try { words = UglyToad.PdfPig.Util.DefaultWordExtractor.Instance.GetWords(letters).ToList(); }
            catch { continue; }
            var lines = new List<Line>();
            foreach (var w in words)
            {
                if (w.Letters.Count == 0 || string.IsNullOrWhiteSpace(w.Text)) continue;
                var size = SizeOf(w.Letters[0]);
                var baseline = w.Letters[0].StartBaseLine.Y - p.OY;
                // A word joins the first line whose baseline is within 35% of the larger size,
                // which is 3.5 at size 10. The line's Baseline stays that of its first word while
                // its Size grows.
                var line = lines.FirstOrDefault(ln => Math.Abs(ln.Baseline - baseline) <= 0.35 * Math.Max(size, ln.Size));
                if (line is null) { line = new Line { Page = p.Index, Baseline = baseline, Size = size }; lines.Add(line); }
                line.Words.Add(w);
                line.Size = Math.Max(line.Size, size);
            }
            foreach (var line in lines)
            {
                line.Words.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
                line.Left = line.Words.Min(w => w.BoundingBox.Left) - p.OX;
                line.Right = line.Words.Max(w => w.BoundingBox.Right) - p.OX;
                // A header sits entirely at or above the body top, allowing 1 unit of slack. A
                // footer's top is at or below the body bottom with the same slack.
                bool header = line.Baseline - Descent * line.Size >= _bodyTop - 1;
                bool footer = line.Baseline + Ascent * line.Size <= _bodyBottom + 1;
                if (header || footer) _bandLines.Add(new BandLine { Page = p.Index, Header = header, Line = line });
            }
        }
    }
}
