using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorsaLio.Model;
using UglyToad.PdfPig.Content;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    private void FindUnruledGrids()
    {
        if (_tagged) return;
        foreach (var pi in _pages)
        {
            if (pi.Drawn || _forms.ContainsKey(pi.Index)) continue;
            // The page's real text, in this page's frame.
            var words = new List<(double L, double R, double Base, double Size, Word W)>();
            foreach (var g in _blocks)
            {
                if (g.Kind != BlockKind.Text) continue;
                foreach (var line in g.Lines)
                    if (line.Page == pi.Index && line.Baseline <= _pageH - _mT + 2 && line.Baseline >= _mB - 2)
                        foreach (var w in line.Words)
                            words.Add((w.BoundingBox.Left - pi.OX, w.BoundingBox.Right - pi.OX, line.Baseline, line.Size, w));
            }
            if (words.Count < 4) continue;

            // The page's rows of text, top to bottom, each as its words left to right.
            var rows = new List<List<(double L, double R, double Base, double Size, Word W)>>();
            foreach (var w in words.OrderByDescending(w => w.Base))
            {
                // Rows are keyed by their first word, the highest baseline, so a slow drift of
                // baselines down the page cannot chain into one row. With size 10 the tolerance is
                // Descent × 10, never under 0.5.
                if (rows.Count > 0 && Math.Abs(rows[^1][0].Base - w.Base) <= Math.Max(0.5, Descent * w.Size))
                    rows[^1].Add(w);
                else rows.Add(new() { w });
            }
            // Later steps read row[0] as the leftmost word and row[^1] as the rightmost, so this
            // sort must come first.
            foreach (var row in rows) row.Sort((x, y) => x.L.CompareTo(y.L));

            // A run of several rows that make the same cells at the same places is a table,
            // even where no lines are drawn.
            for (int i = 0; i < rows.Count;)
            {
                if (!Strip(pi, rows[i])) { i++; continue; }
                int j = i;
                // A run grows while the next row also passes Strip and sits no more than three
                // sizes lower. At size 10 that allows a 30-point gap. Since i always moves past j,
                // the loop ends.
                while (j + 1 < rows.Count && Strip(pi, rows[j + 1])
                    && rows[j][0].Base - rows[j + 1][0].Base <= 3 * rows[j][0].Size) j++;
                var run = rows.GetRange(i, j - i + 1);
                i = j + 1;
                // A single row is never taken as a table.
                if (run.Count < 2) continue;

                // The columns: where the text's corners sit, pulled out to the rules around the run.
                var cells = run.Select(line => line.Select(w => (L: w.L, R: w.R, Base: w.Base, Size: w.Size)).ToList()).ToList();
                double l = cells.Min(r => r[0].L), r = cells.Max(r => r[^1].R);
                // Baseline plus 0.75 of the size stands for the top of the capitals: a baseline of
                // 700 at size 10 gives 707.5.
                double size = cells[0][0].Size, top0 = cells[0][0].Base + 0.75 * size;
                double bot = cells[^1][0].Base - Descent * cells[^1][0].Size;
                double top = top0, low = bot;
                foreach (var s in pi.Rules)
                {
                    // Only horizontal rules that span at least 80% of the run and reach within 6
                    // points of both ends count. For l = 100 and r = 400, that means at least 240
                    // long, starting at or before 106 and ending at or after 394.
                    if (!s.Horizontal || s.To - s.From < 0.8 * (r - l) || s.From > l + 6 || s.To < r - 6) continue;
                    // Rules from 1 point below the text top up to two sizes above it, or the
                    // mirror of that below, pull the edge out to the farthest one.
                    if (s.Pos >= top0 - 1 && s.Pos <= top0 + 2 * size) top = Math.Max(top, s.Pos);
                    if (s.Pos <= bot + 1 && s.Pos >= bot - 2 * size) low = Math.Min(low, s.Pos);
                }
                var band = new List<(double Top, double Bot, List<List<(double L, double R, double Base, double Size)>> Rows)>
                    { (top, low, cells) };
                // An empty list of segments is passed, so the grid is cut from the text alone.
                var g = RowRuledGrid(pi, l - 2, r + 2, band, new List<Seg>());
                if (g is not null)
                {
                    _grids.Add(g);
                    var sh = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
                    // Tracing is optional, and a failed write is ignored so it cannot stop the
                    // import.
                    if (!string.IsNullOrEmpty(sh))
                        try { File.AppendAllText(sh, $"page {pi.Index + 1}\tUNRULED cols {g.Xs.Count - 1} rows {g.Rows.Count} at {l:0},{low:0} {r - l:0}x{top - low:0}" + "\n"); } catch { }
                }
            }
        }
    }
    /// <summary>Finds text set side by side with figures, formulas or other text and keeps each
    /// such strip as one area of its page, taking its blocks out of the reading flow.</summary>
    private void KeepBeside()
    {
        bool Free(Block b) => b.Grid is null && !b.Dropped;
        foreach (var pi in _pages)
        {
            if (pi.Drawn || _forms.ContainsKey(pi.Index)) continue;
            // Where a clause ends with a little chip of one short line and the next clause
            // starts on the word after it, the two are one line — carry the chip and keep reading.
            foreach (var g in BesideGroups(pi, Free))
                foreach (var n in g)
                {
                    // A chip is one line of at most two words and six characters in all.
                    if (n.Dropped || n.Lines.Count != 1 || n.Lines[0].Words.Count > 2) continue;
                    if (n.Lines[0].Words.Sum(w => w.Text.Length) > 6) continue;
                    var line = n.Lines[0];
                    Block? after = null; Line? next = null;
                    foreach (var m in g)
                        if (m != n && !m.Dropped
                            && (next = m.Lines.FirstOrDefault(x => Math.Abs(x.Baseline - line.Baseline) <= Descent * Math.Min(x.Size, line.Size) + 1
                                && x.Left >= line.Right + 2 && x.Left - line.Right <= 72)) is not null)
                        { after = m; break; }
                    if (after is null || next is null) continue;
                    // at counts the letters of the lines before next, so the chip's glyphs land
                    // where next's own glyphs begin.
                    int at = 0;
                    foreach (var x in after.Lines)
                        if (x == next) break; else at += x.Words.Sum(w => w.Letters.Count);
                    var glyphs = line.Words.SelectMany(w => w.Letters).ToList();
                    next.Words.InsertRange(0, line.Words);
                    after.Letters.InsertRange(at, glyphs);
                    // LetterPages runs parallel to Letters and must grow by the same count at the
                    // same place.
                    after.LetterPages.InsertRange(at, Enumerable.Repeat(n.Page, glyphs.Count));
                    Measure(after);
                    n.Dropped = true;
                }
            // Dropped chips go before BesideGroups runs again, so the groups below see the joined
            // lines.
            _blocks.RemoveAll(b => b.Dropped);
            // Each group of side-by-side blocks, with the box around it.
            var groups = new List<(double L, double B, double R, double T, List<Block> Members)>();
            foreach (var group in BesideGroups(pi, Free))
            {
                var (l, b, r, t) = BoxOfBlocks(group);
                // A figure's ink is part of the strip's span, not only a word a block happens to
                // begin with: a wide variation map or diagram printed beside its prose is held by
                // the same rule as the words, and must not be left standing as a loose picture
                // outside the found sentences.
                foreach (var box in _boxes.Where(x => x.Page == pi.Index &&
                    (x.Kind == Style.TextBox || x.Kind == Style.Plain || x.Kind == Style.Inline) &&
                    !(x.Right < l || x.Left > r || x.Top < b || x.Bottom > t)).ToList())
                {
                    l = Math.Min(l, box.Left - 1); r = Math.Max(r, box.Right + 1);
                    b = Math.Min(b, box.Bottom - 1); t = Math.Max(t, box.Top + 1);
                }
                groups.Add((l, b, r, t, group));
            }
            // A figure drawn in curves leaves no word or separator for the reader above to hold a
            // strip by — clause ends sit in wide blanks on either side of it — but its ink still
            // anchors the strip, on its own or as the third part of a wider one where a block's
            // clause happened to fall beside a diagram in a caption's middle.
            foreach (var (l, b, r, t) in LooseDrawn(pi))
                groups.Add((l, b, r, t, new List<Block>()));
            // A display equation beside a clause is arithmetic typeset as curves and rules, bracket
            // characters and tall operators among them — a row that no reader above would have held
            // by its words, since none are there.
            foreach (var (l, b, r, t) in FormulaPlaces(pi))
                groups.Add((l, b, r, t, new List<Block>()));
            var guard = new List<(double L, double B, double R, double T, List<Block> Members)>();
            foreach (var cell in groups)
            {
                var (l, b, r, t, members) = cell;
                // This is a copy, so growing the strip leaves the group's own list unchanged.
                members = members.ToList();
                // Each round may widen the box and reach more blocks. The cap of 30 bounds the
                // loop.
                for (int rounds = 0; rounds < 30; rounds++)
                {
                    var more = _blocks.Where(n => Free(n) && !members.Contains(n) &&
                        !(n.Right < l || n.Left > r || n.Top < b || n.Bottom > t)).ToList();
                    if (more.Count == 0) break;
                    members.AddRange(more);
                    var (nl, nb, nr, nt) = BoxOfBlocks(more);
                    l = Math.Min(l, nl); b = Math.Min(b, nb); r = Math.Max(r, nr); t = Math.Max(t, nt);
                }
                guard.Add((l, b, r, t, members));
            }
            // Strips whose boxes overlap in both axes unite, else each half would read as its own
            // bit of shape and both would survive.
            for (bool used = true; used;)
            {
                used = false;
                // After a merge the indices shift, so the scan starts over. It ends once no two
                // boxes overlap. Touching edges count as overlap.
                for (int i = 0; i < guard.Count && !used; i++)
                    for (int j = i + 1; j < guard.Count; j++)
                    {
                        var (l, b, r, t, _) = guard[i];
                        var (l2, b2, r2, t2, _) = guard[j];
                        if (l2 > r || r2 < l || b2 > t || t2 < b) continue;
                        guard[i] = (Math.Min(l, l2), Math.Min(b, b2), Math.Max(r, r2), Math.Max(t, t2),
                            guard[i].Members.Union(guard[j].Members).ToList());
                        guard.RemoveAt(j); used = true; break;
                    }
            }
            foreach (var cell in guard)
            {
                var (l, b, r, t, members) = cell;
                // An earlier strip in this loop may already have taken a block, and that block is
                // dropped.
                members = members.Where(m => !m.Dropped).ToList();
                for (int rounds = 0; rounds < 30; rounds++)
                {
                    var more = _blocks.Where(n => Free(n) && !members.Contains(n) &&
                        !(n.Right < l || n.Left > r || n.Top < b || n.Bottom > t)).ToList();
                    if (more.Count == 0) break;
                    members.AddRange(more);
                    var (nl, nb, nr, nt) = BoxOfBlocks(more);
                    l = Math.Min(l, nl); b = Math.Min(b, nb); r = Math.Max(r, nr); t = Math.Max(t, nt);
                }
                // A strip that holds a table found on this page is left as it is.
                int words = members.Sum(g => g.Lines.Sum(x => x.Words.Count));
                bool headed = _grids.Any(g => g.Page == pi.Index
                    && l <= g.Quad[2].X && g.Quad[0].X <= r && b <= g.Quad[0].Y && g.Quad[2].Y <= t);
                var sh = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
                if (!string.IsNullOrEmpty(sh))
                    try { File.AppendAllText(sh, $"page {pi.Index + 1}\tBESIDE blocks {members.Count} words {words} table {headed} at {l:0},{b:0} {r - l:0}x{t - b:0}" + "\n"); } catch { }
                // Strips narrower or lower than 9 points are not kept.
                if (r - l < 9 || t - b < 9) continue;
                if (headed) { _besideLeft++; continue; }
                var area = new Area { L = Math.Max(0, l - 2), B = Math.Max(0, b - 2), R = Math.Min(pi.W, r + 2), T = Math.Min(pi.H, t + 2) };
                // reading order: top down by baseline bands, left to right within a band
                area.Words = string.Join(" ", members.SelectMany(g => g.Lines)
                    .OrderByDescending(x => Math.Round(x.Baseline / 4)).ThenBy(x => x.Left).SelectMany(x => x.Words).Select(w => w.Text));
                if (area.Words.Length > 1000) area.Words = area.Words[..1000] + "…";
                // Rules and fills are removed if they touch the padded area. Images go only if
                // they lie wholly inside it.
                pi.Rules.RemoveAll(s => s.Horizontal
                    ? s.To > l - 2 && s.From < r + 2 && s.Pos > b - 2 && s.Pos < t + 2
                    : s.To > b - 2 && s.From < t + 2 && s.Pos > l - 2 && s.Pos < r + 2);
                pi.Fills.RemoveAll(s => s.Right > l - 2 && s.Left < r + 2 && s.Bottom > b - 2 && s.Top < t + 2);
                pi.Images.RemoveAll(s => s.Bounds.Left > l - 2 && s.Bounds.Right < r + 2
                    && s.Bounds.Bottom > b - 2 && s.Bounds.Top < t + 2);
                // The strip becomes one area of the page; its boxes and blocks go.
                pi.Areas.Add(area);
                _boxes.RemoveAll(x => x.Page == pi.Index && (x.Kind == Style.TextBox || x.Kind == Style.Plain || x.Kind == Style.Inline) &&
                    !(x.Right < area.L || x.Left > area.R || x.Top < area.B || x.Bottom > area.T));
                foreach (var g in members) g.Dropped = true;
            }
            _blocks.RemoveAll(b => b.Dropped);
        }
    }
}
