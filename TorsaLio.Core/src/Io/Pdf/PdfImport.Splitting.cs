using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Util;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    /// <summary>Rejoins a title line that was extracted as two blocks on the same baseline.</summary>
    private void JoinSameLine()
    {
        for (var b = 0; b < _blocks.Count; b++)
        {
            var left = _blocks[b];
            if (left.Kind != BlockKind.Text || left.Lines.Count != 1 || left.InCell is not null
                || left.Lines[0].Words.Count == 0) continue;
            for (var c = 0; c < _blocks.Count; c++)
            {
                if (c == b) continue;
                var right = _blocks[c];
                if (right.Kind != BlockKind.Text || right.Lines.Count != 1 || right.InCell is not null
                    || right.Page != left.Page || right.Lines[0].Words.Count == 0) continue;
                var a = left.Lines[0];
                var f = right.Lines[0];
                // Baselines within 0.5, sizes within 0.3, and only at 14 points or more, so body
                // text is never joined here.
                if (Math.Abs(a.Baseline - f.Baseline) > 0.5 || Math.Abs(a.Size - f.Size) > 0.3 || a.Size < 14)
                    continue;
                var gap = f.Left - a.Right;
                // The gap must be positive and at most 0.6 × size. For a 20-point title that is at
                // most 12 units; anything wider is taken as two separate titles.
                if (gap <= 0 || gap > 0.6 * a.Size) continue; // not the same run of letters — two titles
                // and not a change of font family
                var lastL = a.Words[^1].Letters;
                if (Family(lastL[^1]) != Family(f.Words[0].Letters[0])) continue;
                a.Words.AddRange(f.Words);
                left.Letters = a.Words.SelectMany(w => w.Letters).ToList();
                left.LetterPages = a.Words.SelectMany(w => w.Letters.Select(_ => a.Page)).ToList();
                Measure(left);
                _blocks.RemoveAt(c);
                // Removing a block before b moves the left block down one place, so b must follow
                // it.
                if (c < b)
                {
                    b--;
                }
                // Setting c to -1 makes the loop step to 0, so the search starts over. The merged
                // line now ends further right, and a block already passed over may now sit right
                // after it.
                c = -1; // restart this one's search
            }
        }
    }

    /// <summary>Breaks a paragraph at a wide horizontal rule that runs between two of its lines — <em>after</em> the grid.</summary>
    /// <remarks>A rule that lies on one of a table's rows is the table's and breaks nothing.</remarks>
    private void SplitAtRules()
    {
        var clear = _pageW - _mL - _mR;
        for (var b = 0; b < _blocks.Count; b++)
        {
            var block = _blocks[b];
            if (block.Kind != BlockKind.Text || block.Lines.Count < 2 || block.InCell is not null) continue;
            var between = -1;
            for (var i = 0; i + 1 < block.Lines.Count && between < 0; i++)
            {
                var up = block.Lines[i];
                var down = block.Lines[i + 1];
                if (up.Page != down.Page) continue;
                foreach (var r in _pages[up.Page].Rules)
                {
                    if (!r.Horizontal || r.To - r.From < 0.6 * clear) continue;
                    // The rule must lie below the upper baseline and above the lower line's
                    // baseline plus 0.3 × its size. With a baseline of 700 and size 10, the rule
                    // must be above 703.
                    if (r.Pos >= up.Baseline || r.Pos <= down.Baseline + 0.3 * down.Size) continue;
                    // A rule within 1 unit of a table row's band on this page is part of the
                    // table.
                    if (_grids.Any(g => g.Rows.Any(row => row.Page == up.Page && r.Pos <= row.Top + 1
                        && r.Pos >= row.Bottom - 1))) continue; // it belongs to the table
                    between = i + 1;
                    break;
                }
            }
            if (between >= 0)
            {
                var head = PieceOf(block, block.Lines.Take(between).ToList(), null);
                var foot = PieceOf(block, block.Lines.Skip(between).ToList(), null);
                // Only the head keeps the list label; the foot becomes a plain paragraph.
                head.ListItem = block.ListItem; head.Label = block.Label;
                head.LabelLeft = block.LabelLeft; head.ListLevel = block.ListLevel;
                _blocks[b] = head;
                _blocks.Insert(b + 1, foot);
            }
        }
    }

    private Block PieceOf(Block from, List<Line> lines, GridCell? cell)
    {
        foreach (var ln in lines)
        {
            if (ln.Words.Count > 0)
            {
                // Lines may have lost words, so their size is taken again from the largest letter
                // they still hold.
                ln.Size = ln.Words.SelectMany(w => w.Letters).Max(SizeOf);
            }
        }
        // Preset makes Analyse only measure these lines instead of grouping them again. The lines
        // list must not be empty.
        var b = new Block { Page = lines[0].Page, LastPage = lines[^1].Page, Preset = true,
                            HeadingLevel = from.HeadingLevel, InCell = cell };
        b.Lines.AddRange(lines);
        b.Letters = lines.SelectMany(l => l.Words).SelectMany(w => w.Letters).ToList();
        b.LetterPages = lines.SelectMany(l => l.Words.SelectMany(w => w.Letters.Select(_ => l.Page))).ToList();
        Measure(b);
        // A single line has no line spacing to measure, so the pitch comes from its size.
        if (b.Lines.Count < 2) b.Pitch = b.Size * _pitchRatio;
        return b;
    }

    /// <summary>Splits cell text out of its prose paragraph, one piece per grid cell.</summary>
    ///
    /// <remarks>Two words on one line that sit in two cells of a table become two pieces. Settled now, after grids.</remarks>
    private void CutAtCells()
    {
        if (_grids.Count == 0) return;
        for (var b = 0; b < _blocks.Count; b++)
        {
            var block = _blocks[b];
            if (block.Kind != BlockKind.Text || block.Lines.Count == 0) continue;
            var parts = new List<(GridCell? Cell, List<Line> Lines)>();
            var any = false;
            foreach (var ln in block.Lines)
            {
                var page = _pages[ln.Page];
                GridCell? cell = null;
                Line? cur = null;
                foreach (var w in ln.Words)
                {
                    // The word's midpoint, in page coordinates, probed 0.3 × size above the
                    // baseline.
                    var x = (w.BoundingBox.Left + w.BoundingBox.Right) / 2 - page.OX;
                    var c = CellAt(ln.Page, x, ln.Baseline + 0.3 * ln.Size);
                    if (cur is null || c != cell)
                    {
                        cur = new Line { Page = ln.Page, Baseline = ln.Baseline, Size = ln.Size };
                        cell = c;
                        if (c is not null) any = true;
                        // All lines of one cell gather into that cell's part wherever they appear.
                        // Text outside any cell joins the last part only if that part is also
                        // outside a cell.
                        var at = c is not null ? parts.FindIndex(p => p.Cell == c)
                            : parts.Count > 0 && parts[^1].Cell is null ? parts.Count - 1 : -1;
                        if (at < 0) { parts.Add((c, new List<Line>())); at = parts.Count - 1; }
                        parts[at].Lines.Add(cur);
                    }
                    cur.Words.Add(w);
                }
            }
            if (!any) continue;
            if (parts.Count == 1)
            {
                // Exactly one part that lies in a cell means the whole block is in that cell, so
                // it is marked rather than split.
                block.InCell = parts[0].Cell;
                continue;
            }
            var pieces = parts.Select(p => PieceOf(block, p.Lines, p.Cell)).ToList();
            _blocks.RemoveAt(b);
            _blocks.InsertRange(b, pieces);
            // Skip the inserted pieces; each one already holds a single cell or no cell.
            b += pieces.Count - 1;
        }
    }

    /// <summary>The size of the running text on this line — the most common one, weighted by letters.</summary>
    private static double BodySize(Line line) =>
        line.Words.SelectMany(w => w.Letters)
            .GroupBy(l => Math.Round(SizeOf(l) * 2) / 2) // half a point: jitter is not two sizes
            .OrderByDescending(g => g.Count()).First().Key;

    /// <summary>How far a line's words sit apart: the median narrow-enough gap, or 'Descent' × size for a single word.</summary>
    private static double WordSpace(Line line, double size)
    {
        var gaps = new List<double>();
        for (var i = 1; i < line.Words.Count; i++)
            gaps.Add(line.Words[i].BoundingBox.Left - line.Words[i - 1].BoundingBox.Right);
        // Keep gaps between 0.1 and 0.8 × size. At size 10, gaps of 0.5 and 9 drop out and [2.5,
        // 3] gives the upper median of 3.
        gaps.RemoveAll(g => g < 0.1 * size || g > 0.8 * size);
        if (gaps.Count == 0) return Descent * size;
        gaps.Sort();
        return Math.Max(0.2 * size, gaps[gaps.Count / 2]);
    }

    /// <summary>A picture within the line's band, to the line's right.</summary>
    private bool PictureBeside(Line line)
    {
        var page = _pages[line.Page];
        var top = line.Baseline + Ascent * line.Size;
        var bottom = line.Baseline - Descent * line.Size;
        foreach (var im in page.Images)
        {
            // Only pictures that begin right of the line's end and overlap its band vertically
            // count.
            if (im.Bounds.Left - page.OX <= line.Right - 1) continue;
            if (im.Bounds.Bottom - page.OY >= top || im.Bounds.Top - page.OY <= bottom) continue;
            return true;
        }
        return false;
    }

    /// <summary>Whether a vertical rule or another line's text stands in this line's band, between its right end and
    /// <paramref name="reach"/>.</summary>
    private bool StandsBeside(Block block, Line line, double reach)
    {
        var page = _pages[line.Page];
        // The band is the line's ascent to its descent.
        var top = line.Baseline + Ascent * line.Size;
        var bottom = line.Baseline - Descent * line.Size;
        foreach (var r in page.Rules)
        {
            // For a vertical rule, Pos is its x and From–To its vertical extent.
            if (r.Horizontal || r.Pos <= line.Right + 1 || r.Pos >= reach - 1 || r.From >= top
                || r.To <= bottom) continue;
            return true;
        }
        foreach (var other in _blocks)
        {
            if (other.Kind != BlockKind.Text) continue;
            foreach (var o in other.Lines)
            {
                if (o == line || o.Page != line.Page || o.Left <= line.Right || o.Left >= reach) continue;
                if (o.Baseline + Ascent * o.Size <= bottom || o.Baseline - Descent * o.Size >= top) continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>Starts a new text block at every line break the text itself shows.</summary>
    ///
    /// <remarks>A change of running size, a gap wider than the block's tightest line spacing, or a line that stops
    /// short of the block's right edge although the next line's first word would have fitted.</remarks>
    private void SplitParagraphs()
    {
        for (var b = 0; b < _blocks.Count; b++)
        {
            var block = _blocks[b];
            if (block.Kind != BlockKind.Text || block.Lines.Count < 2) continue;
            var clearEdge = block.Lines.Max(l => l.Right);
            var bodySizes = block.Lines.Select(l => l.Words.Count > 0 ? BodySize(l) : l.Size).ToList();
            var cut = -1;
            for (var i = 0; i + 1 < block.Lines.Count && cut < 0; i++)
            {
                var line = block.Lines[i];
                var next = block.Lines[i + 1];
                // Lines that cross a page are not split here; HealPageBreaks deals with them.
                if (line.Page != next.Page || line.Words.Count == 0 || next.Words.Count == 0) continue;
                var lineSize = bodySizes[i];
                var nextSize = bodySizes[i + 1];
                // a change of running size starts a new paragraph
                if (Math.Abs(lineSize - nextSize) > 0.6 && Math.Max(lineSize, nextSize) > 1.1 * Math.Min(lineSize, nextSize))
                {
                    cut = i;
                    break;
                }
                // a gap bigger than the tightest spacing between lines of this size
                var spacings = new List<double>();
                for (var k = 0; k + 1 < block.Lines.Count; k++)
                    if (block.Lines[k].Page == block.Lines[k + 1].Page && Math.Abs(bodySizes[k] - lineSize) < 0.6
                        && Math.Abs(bodySizes[k + 1] - lineSize) < 0.6)
                        spacings.Add(block.Lines[k].Baseline - block.Lines[k + 1].Baseline);
                // Only measure the gap when no larger glyph raised a line's size above its body
                // size.
                if (Math.Abs(line.Size - lineSize) < 0.6 && Math.Abs(next.Size - nextSize) < 0.6 && spacings.Count > 0)
                {
                    var typical = spacings.Min();
                    // The gap must exceed 1.25 × the tightest spacing plus 0.5. With a spacing of
                    // 12, a gap over 15.5 splits.
                    if (typical > 0 && typical < double.MaxValue && line.Baseline - next.Baseline > typical * 1.25 + 0.5)
                    {
                        cut = i;
                        break;
                    }
                }
                // something standing beside the line keeps the paragraph whole
                if (PictureBeside(line)) continue;
                if (StandsBeside(block, line, clearEdge)) continue;
                // There must be room left for a word space, the next line's first word and 1 unit
                // more. If there is, the line ended on purpose.
                if (clearEdge - line.Right >= WordSpace(line, lineSize) + next.Words[0].BoundingBox.Width + 1)
                    cut = i;
            }
            if (cut < 0) continue;
            var first = PieceOf(block, block.Lines.GetRange(0, cut + 1), block.InCell);
            var second = PieceOf(block, block.Lines.GetRange(cut + 1, block.Lines.Count - cut - 1), block.InCell);
            // The second piece is visited next, so any further breaks in it are cut on later
            // passes.
            _blocks[b] = first;
            _blocks.Insert(b + 1, second);
        }
    }

    /// <summary>Splits a paragraph at each later line that starts with a list label set apart from its text.</summary>
    private void SplitAtLabels()
    {
        for (var b = 0; b < _blocks.Count; b++)
        {
            var block = _blocks[b];
            if (block.Kind != BlockKind.Text || block.Lines.Count < 2) continue;
            for (var i = 1; i < block.Lines.Count; i++)
            {
                var line = block.Lines[i];
                if (line.Words.Count == 0) continue;
                var first = line.Words[0];
                var text = first.Text.Trim();
                // A label needs a following word at least 3 units to its right.
                if (line.Words.Count <= 1 || line.Words[1].BoundingBox.Left < first.BoundingBox.Right + 3) continue;
                if (!IsBulletWord(first, text) && !IsNumberLabel(text)) continue;
                var piece = new Block { Page = line.Page, LastPage = line.Page, HeadingLevel = block.HeadingLevel,
                                        InCell = block.InCell };
                piece.Lines.AddRange(block.Lines.GetRange(i, block.Lines.Count - i));
                block.Lines.RemoveRange(i, block.Lines.Count - i);
                foreach (var part in new[] { block, piece })
                {
                    part.Letters = part.Lines.SelectMany(l => l.Words).SelectMany(w => w.Letters).ToList();
                    part.LetterPages = part.Lines.SelectMany(l => l.Words.SelectMany(w => w.Letters.Select(_ => l.Page))).ToList();
                    Measure(part);
                }
                _blocks.Insert(b + 1, piece);
                // The rest is inserted as the next block, so any further labels in it are split on
                // a later pass.
                break;
            }
        }
    }

    /// <summary>Takes a list label out of the words it hung onto so it becomes the item's <see cref="Block.Label"/>.</summary>
    private void DetectLabels()
    {
        foreach (var block in _blocks)
        {
            if (block.Kind != BlockKind.Text || block.Lines.Count == 0) continue;
            var first = block.Lines[0];
            if (first.Words.Count == 0) continue;
            var w = first.Words[0];
            var text = w.Text.Trim();
            var alone = first.Words.Count == 1;
            var apart = first.Words.Count > 1 && first.Words[1].BoundingBox.Left >= w.BoundingBox.Right + 3;
            if (alone || apart)
            {
                var bullet = IsBulletWord(w, text);
                if (bullet || IsNumberLabel(text))
                {
                    // A number alone on its line, or a number inside a grid, is not taken as a
                    // label; a lone bullet is.
                    if ((alone && !bullet) || (!bullet && block.Grid is not null)) continue; // a lone or in-grid number is not a label

                    block.ListItem = true;
                    block.InList = true;
                    block.Label = text;
                    block.LabelLeft = w.BoundingBox.Left;
                    // The level counts 18-unit steps of indent from the left margin, kept to 0–8.
                    // An indent of 40 gives level 2.
                    block.ListLevel = Math.Clamp((int)Math.Round((w.BoundingBox.Left - Lm(block.Page)) / 18), 0, 8);
                    // This compares by reference, so only this word's own letter objects are
                    // dropped, never equal-looking letters elsewhere in the block.
                    var drop = new HashSet<Letter>(w.Letters, ReferenceEqualityComparer.Instance);
                    var kept = new List<Letter>();
                    var keptPages = new List<int>();
                    // Letters and LetterPages are parallel lists and must be filtered at the same
                    // indexes.
                    for (var i = 0; i < block.Letters.Count; i++)
                    {
                        if (!drop.Contains(block.Letters[i]))
                        {
                            kept.Add(block.Letters[i]);
                            keptPages.Add(block.LetterPages[i]);
                        }
                    }
                    block.Letters = kept;
                    block.LetterPages = keptPages;
                    first.Words.RemoveAt(0);
                    // Drop a line the label emptied, so that Lines[0] always has words.
                    if (first.Words.Count == 0) block.Lines.RemoveAt(0);
                    Measure(block);
                }
            }
        }
    }

    /// <summary>A word that reads as a list's symbol: a lone bullet-like glyph, a private-use glyph or a Courier 'o'.</summary>
    private static bool IsBulletWord(Word w, string t) =>
        t.Length == 1 && ("•◦▪▫■□●○‣⁃–—-*·►▶✓✔☐☑".Contains(t[0])
            || t[0] >= '\uE000' && t[0] <= '\uF8FF'
            || t[0] == 'o' && w.FontName.Contains("Courier", StringComparison.OrdinalIgnoreCase));

    /// <summary>A word that reads as a list's numbering: digits, a single letter or roman numerals, optionally opened
    /// by '(' and closed by '.' or ')'.</summary>
    private static bool IsNumberLabel(string t)
    {
        // The text must end in '.' or ')', so "3." and "(a)" count but "(a" does not.
        if (t.Length is > 8 or 0) return false;
        var core = t;
        if (core.StartsWith('(')) core = core[1..];
        if (core.EndsWith('.') || core.EndsWith(')')) core = core[..^1];
        else return false;
        if (core.Length == 0) return false;
        if (core.All(char.IsDigit)) return true;
        if (core.Length == 1 && char.IsLetter(core[0])) return true;
        return core.All(c => "ivxlcdmIVXLCDM".Contains(c));
    }

    private void Analyse(Block b)
    {
        if (b.Kind == BlockKind.Figure)
        {
            if (b.Images.Count == 0) return;
            var page = _pages[b.Page];
            b.LastPage = b.Page;
            b.Left = b.Images.Min(i => i.Bounds.Left) - page.OX;
            b.Right = b.Images.Max(i => i.Bounds.Right) - page.OX;
            b.Bottom = b.Images.Min(i => i.Bounds.Bottom) - page.OY;
            b.Top = b.Images.Max(i => i.Bounds.Top) - page.OY;
            return;
        }
        if (b.Letters.Count == 0) return;
        if (b.Preset) { Measure(b); return; } // cells and list items: the caller fixed the lines

        // Group per page, and within a page by baseline.
        var start = 0;
        while (start < b.Letters.Count)
        {
            var page = b.LetterPages[start];
            var end = start;
            while (end < b.Letters.Count && b.LetterPages[end] == page) end++;
            var info = _pages[page];
            IEnumerable<Word> words;
            try
            {
                words = DefaultWordExtractor.Instance.GetWords(b.Letters.GetRange(start, end - start));
            }
            catch
            {
                start = end; // layout analysis rejects the odd letter: that run of letters drops out
                continue;
            }

            var lines = new List<Line>();
            foreach (var w in words)
            {
                if (w.Letters.Count == 0 || string.IsNullOrWhiteSpace(w.Text)) continue;
                var first = w.Letters[0];
                var size = SizeOf(first);
                var baseline = first.StartBaseLine.Y - info.OY;
                // A word joins the first line whose baseline is within 0.35 × the larger size. At
                // size 10 that is 3.5.
                var line = lines.FirstOrDefault(l => Math.Abs(l.Baseline - baseline) <= 0.35 * Math.Max(size, l.Size));
                if (line is null)
                {
                    line = new Line { Page = page, Baseline = baseline, Size = size };
                    lines.Add(line);
                }
                line.Words.Add(w);
                line.Size = Math.Max(line.Size, size);
            }
            b.Lines.AddRange(lines);
            start = end;
        }
        Measure(b);
    }

    /// <summary>Joins a paragraph that a page break split in two.</summary>
    ///
    /// <remarks>Never between cells, headings or list items: the lower block must start on the next page at the left
    /// margin with a lower-case letter or a digit, and the upper block's last line must have had no room for that word.</remarks>
    private void HealPageBreaks()
    {
        var paging = _blocks.Where(b => b.Kind == BlockKind.Text && b.Lines.Count > 0).ToList();
        for (var i = 0; i + 1 < paging.Count; i++)
        {
            var upper = paging[i];
            var lower = paging[i + 1];
            if (upper.Dropped || lower.Dropped || lower.Page != upper.LastPage + 1 || upper.InCell is not null
                || lower.InCell is not null || upper.HeadingLevel > 0 || lower.HeadingLevel > 0
                || upper.ListItem || lower.ListItem || Math.Abs(upper.Size - lower.Size) > 0.5) continue;
            var end = upper.Lines[^1];
            var first = lower.Lines[0];
            if (first.Words.Count == 0) continue;
            // If the next word would have fitted on the upper block's last line, that line ended
            // on purpose.
            if (_pageW - Rm(end.Page) - end.Right >= WordSpace(end, end.Size) + first.Words[0].BoundingBox.Width + 1)
                continue; // the next word would have fitted — no wrap
            var margin = Lm(first.Page); // the reading margin as measured
            // The lower block must start within 1.5 of the measured left margin.
            if (Math.Abs(first.Left - margin) > 1.5) continue;
            var w = first.Words.Count > 0 ? first.Words[0].Text : "";
            if (w.Length == 0 || (!char.IsLower(w[0]) && !char.IsDigit(w[0]))) continue;
            upper.Letters.AddRange(lower.Letters);
            upper.LetterPages.AddRange(lower.LetterPages);
            upper.Lines.AddRange(lower.Lines);
            Measure(upper);
            lower.Dropped = true;
            // Together with the i-- below, the merged block is tried again against the next block,
            // so a paragraph can run across several page breaks.
            paging.RemoveAt(i + 1);
            i--; // the block may continue over further pages
        }
        _blocks.RemoveAll(bl => bl.Dropped);
    }
}
