/*
 * Decodes page images into image data, and works out each text block's line-spacing multiple,
 * space after, and any horizontal rule below it or vertical bar beside it. Spacing walks the
 * ordered list of blocks and grids. For each text block it first sets Multiple, then calls
 * FindRuleBelow, which also calls FindBar, and only then measures the gap to the next item. That
 * order matters because the rule search stops on a non-positive Multiple, and the gap subtracts
 * any rule just attached to this block or the next. Rules taken as borders or bars are recorded in
 * _claimed so no other block reuses them. Touching and SpacesBetween share a per-page cache of
 * space glyphs in _spaceLetters.
 */
using System.Xml.Linq;
using PigContent = UglyToad.PdfPig.Content;
using Tok = UglyToad.PdfPig.Tokens;
using TorsaLio.Model;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    // An image PdfPig found on the page: a JPEG is passed on as-is, everything
    // else becomes a PNG, sized in points.
    private TorsaLio.Model.ImageData? Decode(PigContent.IPdfImage image, string alt) {
        // Any exception while reading the dictionary or the bytes gives null, the same result as
        // an image that cannot be converted.
        try {
	        var filters = new List<string>();
	        // Filter may be a single name or an array, and entries may be references, so each one
	        // is resolved before its name is read.
	        if (image.ImageDictionary.TryGet(Tok.NameToken.Create("Filter"), out var fv)) {
		        fv = Resolve(fv);
		        if (fv is Tok.NameToken one) filters.Add(one.Data);
		        else if (fv is Tok.ArrayToken many)
			        foreach (var f in many.Data)
				        if (Resolve(f) is Tok.NameToken n) filters.Add(n.Data);
	        }
	        byte[]? png = null;
	        var mime = "image/png";
	        // Raw bytes are passed through as JPEG only when DCT is the sole filter; any other
	        // filter set goes through the PNG conversion below.
	        if (filters.Count == 1 && filters[0].Contains("DCT", StringComparison.OrdinalIgnoreCase)) {
		        var raw = image.RawBytes;
		        if (raw.Length > 4) { png = raw.ToArray(); mime = "image/jpeg"; }
	        }
	        // The PNG route is tried only when no JPEG was taken; a result of eight bytes or fewer
	        // counts as failure.
	        if (png == null && image.TryGetPng(out var p) && p != null && p.Length > 8) png = p;
	        if (png == null) return null;
	        // Sizes are rounded to the nearest 0.05 pt, e.g. 123.456 becomes 2469.12, then 2469,
	        // then 123.45.
	        return new TorsaLio.Model.ImageData {
		        Bytes = png,
		        ContentType = mime,
		        WidthPt = Math.Round(image.Bounds.Width * 20) / 20,
		        HeightPt = Math.Round(image.Bounds.Height * 20) / 20,
		        Description = alt
	        };
        } catch {
            return null;
        }
    }

    // Line spacing of each block and the space after it, down to the next block or grid on the same page.
    private void Spacing(List<object> items) {
        for (int i = 0; i < items.Count; i++) {
	        // Items that are not blocks are never measured themselves, but a Grid still serves as
	        // the "next" item below.
	        if (items[i] is not PdfImport.Block b) continue;
	        // SpaceAfter is reset so that a block with no usable gap ends at zero rather than
	        // keeping an old value.
	        b.SpaceAfter = 0;
	        // Multiple must be set before FindRuleBelow, which returns early when it is not
	        // positive. A single-line block gets 1 only when its font metrics are known.
	        if (b.Kind == BlockKind.Text && b.Lines.Count >= 2 && b.Size > 0)
		        b.Multiple = MultipleFor(b);
	        else if (b.Kind == BlockKind.Text && b.Lines.Count == 1 && b.Size > 0 && TryLineMetrics(b.Lines[0], out _))
		        b.Multiple = 1;
	        // A following grid is passed as null, so a rule can only be handed to a following
	        // block.
	        FindRuleBelow(b, i + 1 < items.Count ? items[i + 1] as PdfImport.Block : null);
	        if (i + 1 >= items.Count) continue;
	        var next = items[i + 1] as PdfImport.Block;
	        int nextPage;
	        double nextTop;
	        if (next != null) {
		        nextPage = next.Page;
		        nextTop = next.TopEdge;
	        } else if (items[i + 1] is PdfImport.Grid grid) {
		        nextPage = grid.Page;
		        nextTop = grid.Top;
	        } else {
		        continue;
	        }
	        // The comparison is against LastPage, because a block may run onto a later page than
	        // the one it starts on.
	        if (nextPage != b.LastPage) continue;
	        // Edge-based gap, kept for grids and non-text blocks: the bottom of this block minus
	        // the top of the next.
	        var gap = b.BottomEdge - nextTop;
	        if (next != null && b.Kind == BlockKind.Text && next.Kind == BlockKind.Text
	            && b.Lines.Count > 0 && next.Lines.Count > 0) {
		        // Baseline fallback. With baselines 700 and 670 and pitches 14 and 12, the gap is
		        // 30 - (4.2 + 8.4) = 17.4.
		        gap = b.LastBaseline - next.FirstBaseline - (0.3 * b.Pitch + 0.7 * next.Pitch);
		        var last = b.Lines[b.Lines.Count - 1];
		        var first = next.Lines[0];
		        if (b.Multiple > 0 && TryLineMetrics(last, out var lm) && TryLineMetrics(first, out var fm)) {
			        // The part of the last line's box below its baseline. With Multiple 1.15,
			        // Height 1.2, Ascent 0.9, no leading and size 10, this is (1.38 - 0.9) * 10 =
			        // 4.8.
			        var below = (b.Multiple * lm.Height - (lm.Ascent + lm.ExternalLeading)) * last.Size;
			        var above = (fm.Ascent + fm.ExternalLeading) * first.Size;
			        gap = b.LastBaseline - next.FirstBaseline - below - above
				        - (b.HasRuleBelow ? b.RuleSpace + b.RuleWidth : 0)
				        - (next.HasRuleAbove ? next.RuleAboveSpace + next.RuleAboveWidth : 0);
			        // Space taken up by rule borders is subtracted, since those are stored
			        // separately; anything under one point counts as no space.
			        if (gap < 1) gap = 0;
		        }
	        }
	        // The gap is rounded to half a point, e.g. 7.3 becomes 7.5.
	        if (gap >= 1) b.SpaceAfter = Math.Round(gap * 2) / 2;
        }
    }

    /// <summary>
    /// True when the next word starts between -0.25 and 0.08 em from the previous word's end, and
    /// no space glyph sits in that gap at the same height. At size 10 the window is -2.5 to 0.8 pt.
    /// </summary>
    private bool Touching(PdfImport.Line line, PigContent.Word before, PigContent.Word after) {
        try {
	        if (before.Letters.Count == 0 || after.Letters.Count == 0) return false;
	        var al = before.Letters[before.Letters.Count - 1];
	        var az = after.Letters[0];
	        var gap = az.StartBaseLine.X - al.EndBaseLine.X;
	        if (gap < -0.25 * line.Size || gap > 0.08 * line.Size) return false;
	        // Space and no-break space glyphs are collected once per page and cached.
	        if (!_spaceLetters.TryGetValue(line.Page, out var spaces))
		        _spaceLetters[line.Page] = spaces =
			        _pages[line.Page].Page.Letters.Where(l => l.Value == " " || l.Value == "\u00A0").ToList();
	        var y = al.StartBaseLine.Y;
	        // The vertical tolerance is 0.35 em but never less than one point.
	        var tol = Math.Max(1, 0.35 * line.Size);
	        return !spaces.Any(l => l.StartBaseLine.X >= al.EndBaseLine.X - 0.5 &&
	                                l.StartBaseLine.X < az.StartBaseLine.X + 0.5 &&
	                                Math.Abs(l.StartBaseLine.Y - y) <= tol);
        } catch {
	        return false;
        }
    }

    // How many space glyphs lie between two words on a line, from one to twelve.
    int SpacesBetween(PdfImport.Line line, PigContent.Word before, PigContent.Word after) {
        try {
	        // When counting fails, one space is assumed; this includes a page with no space glyphs
	        // at all.
	        if (before.Letters.Count == 0 || after.Letters.Count == 0) return 1;
	        if (!_spaceLetters.TryGetValue(line.Page, out var spaces))
		        _spaceLetters[line.Page] = spaces =
			        _pages[line.Page].Page.Letters.Where(l => l.Value == " " || l.Value == "\u00A0").ToList();
	        if (spaces.Count == 0) return 1;
	        var al = before.Letters[before.Letters.Count - 1];
	        var az = after.Letters[0];
	        var from = al.EndBaseLine.X - 0.5;
	        var to = az.StartBaseLine.X + 0.5;
	        var y = al.StartBaseLine.Y;
	        var tol = Math.Max(1, 0.35 * line.Size);
	        var n = spaces.Count(l => l.StartBaseLine.X >= from && l.StartBaseLine.X < to &&
	                                   Math.Abs(l.StartBaseLine.Y - y) <= tol);
	        // A count of zero still gives one space, and counts above twelve are capped.
	        return Math.Clamp(n, 1, 12);
        } catch {
	        return 1;
        }
    }

    // A horizontal rule under a paragraph's last line, kept as its bottom border
    // (or as the next paragraph's top border when it sits closer to that one).
    void FindRuleBelow(PdfImport.Block b, PdfImport.Block next) {
        try {
	        // When this environment variable is set, it names a file that gets one trace line per
	        // block; write failures are ignored.
	        var trace = Environment.GetEnvironmentVariable("TORSALIO_RULES");
	        if (!string.IsNullOrEmpty(trace)) {
		        try {
			        var lastBase = b.Lines.Count > 0 ? b.Lines[b.Lines.Count - 1].Baseline : 0;
			        var text = b.Text.Length > 40 ? b.Text.Substring(0, 40) : b.Text;
			        File.AppendAllText(trace,
				        $"block p{b.Page + 1} kind {b.Kind} lines {b.Lines.Count} inCell {b.InCell != null} multiple {b.Multiple:0.00} base {lastBase:0.0} rules {_pages[b.LastPage].Rules.Count(x => x.Horizontal)}: {text}" + "\n");
		        } catch {
		        }
	        }
	        // Only text blocks outside table cells can take a rule.
	        if (b.Kind != BlockKind.Text || b.Lines.Count == 0 || b.InCell != null) return;
	        if (b.Boxed) return;            // already in a box border
	        // A detected box is applied first; if it borders this block, no separate rule is
	        // looked for.
	        var box = BoxOf(b);
	        if (box != null) {
		        if (!box.Applied) ApplyBox(box);
		        if (b.Boxed) return;
	        }
	        // FindBar runs even when Multiple is not positive and the bottom rule search is
	        // skipped.
	        FindBar(b);
	        if (b.Multiple <= 0) return;
	        var last = b.Lines[b.Lines.Count - 1];
	        var page = _pages[b.LastPage];
	        if (!TryLineMetrics(last, out var ltm)) return;
	        var cellW = _pageW - _mL - _mR;
	        // The next block's first baseline on the same page bounds the search; with no such
	        // block there is no lower limit.
	        var lineGap = next != null && next.Page == b.LastPage && next.Lines.Count > 0
		        ? next.Lines[0].Baseline : double.NegativeInfinity;

	        Seg? best = null;
	        foreach (var s in page.Rules) {
		        if (!s.Horizontal) continue;
		        if (s.Pos >= last.Baseline) continue;               // on or above the line, not below
		        // The reach is 2.2 em plus 8 points, so 30 points at size 10.
		        if (last.Baseline - s.Pos > 2.2 * last.Size + 8) continue; // too far below
		        if (s.Pos <= lineGap) continue;                     // under the next paragraph's line
		        if (s.To - s.From < 0.6 * cellW) continue;          // a rule spans its cell; not type
		        // The rule may stick out up to 14 points beyond the margins on either side.
		        if (s.From < Lm(b.LastPage) - 14 || s.To > _pageW - Rm(b.LastPage) + 14) continue;
		        if (_grids.Any(g => g.Rows.Any(row => row.Page == b.LastPage
			        && s.Pos <= row.Top + 1 && s.Pos >= row.Bottom - 1))) continue; // table border, not underline
		        if (RuleIsTaken(b.LastPage, s)) continue;           // already claimed
		        // The highest qualifying rule wins, which is the one nearest the line.
		        if (best == null || s.Pos > best.Value.Pos) best = s;
	        }
	        if (best == null) return;
	        var rule = best.GetValueOrDefault();
	        var lineH = (b.Multiple * ltm.Height - (ltm.Ascent + ltm.ExternalLeading)) * last.Size;
	        // The distance from the bottom of the line box to the rule's upper edge. With baseline
	        // 500, Pos 493, lineH 3 and width 1, this is 3.5.
	        var space = last.Baseline - rule.Pos - lineH - rule.Width / 2;

	        // Handing off needs a next block on the same page that is not in a cell, not boxed,
	        // and has no box of its own.
	        if (next != null && next.Page == b.LastPage && next.Lines.Count > 0
	            && next.InCell == null && !next.Boxed && BoxOf(next) == null
	            && TryLineMetrics(next.Lines[0], out var ntm)) {
		        // Only the ascent and leading above the next block's first baseline count on that
		        // side.
		        var nLineH = (ntm.Ascent + ntm.ExternalLeading) * next.Lines[0].Size;
		        var nSpace = rule.Pos - next.Lines[0].Baseline - nLineH - rule.Width / 2;
		        // Closer to the next paragraph: it becomes that one's rule above.
		        if (nSpace >= -1.5 && nSpace <= 31 && nSpace < space) {
			        // Claiming before returning keeps later blocks and bars from taking the same
			        // rule.
			        _claimed.Add((b.LastPage, rule));
			        next.HasRuleAbove = true;
			        // Width is rounded to an eighth of a point.
			        next.RuleAboveWidth = Math.Round(rule.Width * 8) / 8;
			        next.RuleAboveSpace = Math.Max(0, Math.Round(nSpace * 2) / 2);
			        // The colour comes from the first colour record within 0.6 pt vertically that
			        // overlaps the rule horizontally; black or no match leaves the colour unset.
			        var c = page.RuleColors
				        .Where(c => Math.Abs(c.Y - rule.Pos) <= 0.6 && c.X2 > rule.From && c.X1 < rule.To)
				        .Select(c => (TorsaLio.Model.Rgb?) c.Color)
				        .FirstOrDefault();
			        next.RuleAboveColor = c is { } ac && ac != TorsaLio.Model.Rgb.Black ? ac : (TorsaLio.Model.Rgb?) null;
			        return;
		        }
	        }

	        // The same -1.5 to 31 point window applies to a bottom border as to a handed-off top
	        // border.
	        if (space < -1.5 || space > 31) return;
	        _claimed.Add((b.LastPage, rule));
	        b.HasRuleBelow = true;
	        b.RuleWidth = Math.Round(rule.Width * 8) / 8;
	        b.RuleSpace = Math.Max(0, Math.Round(space * 2) / 2);
	        var c2 = page.RuleColors
		        .Where(c => Math.Abs(c.Y - rule.Pos) <= 0.6 && c.X2 > rule.From && c.X1 < rule.To)
		        .Select(c => (TorsaLio.Model.Rgb?) c.Color)
		        .FirstOrDefault();
	        b.RuleColor = c2 is { } ac2 && ac2 != TorsaLio.Model.Rgb.Black ? ac2 : (TorsaLio.Model.Rgb?) null;
        } catch {
        }
    }

    // A vertical rule just left of the block's text, spanning its lines: a side bar.
    void FindBar(PdfImport.Block b) {
        try {
	        // A block that already has a bar is skipped, so a second call does not claim another
	        // rule.
	        if (b.HasBar || b.Lines.Count == 0) return;
	        if (b.Page != b.LastPage) return;       // a block that runs across the page turn
	        var page = _pages[b.Page];
	        // The bar must overlap the span from the first to the last baseline, give or take one
	        // point.
	        var top = b.Lines[0].Baseline;
	        var bot = b.Lines[^1].Baseline;
	        var left = b.Lines.Min(l => l.Left);
	        Seg? best = null;
	        foreach (var s in page.Rules) {
		        if (s.Horizontal) continue;
		        if (s.Pos >= left) continue;            // the rule goes on the left of the text
		        if (left - s.Pos > 30) continue;        // too far from the text
		        if (s.From > bot + 1 || s.To < top - 1) continue; // out of the paragraph
		        if (_grids.Any(g => g.Rows.Any(row => row.Page == b.Page
			        && row.Top + 1 >= s.From && row.Bottom - 1 <= s.To && row.Cells.Count > 0
			        && s.Pos >= row.Cells[0].Left - 1.5 && s.Pos <= row.Cells[^1].Right + 1.5))) continue; // table border
		        if (RuleIsTaken(b.Page, s)) continue;
		        // The rightmost candidate is kept, being closest to the text.
		        if (best == null || s.Pos > best.Value.Pos) best = s;
	        }
	        if (best == null) return;
	        _claimed.Add((b.Page, best.GetValueOrDefault()));
	        b.HasBar = true;
	        b.BarWidth = Math.Round(best.Value.Width * 8) / 8;
	        // The gap from the bar's right edge to the text, less 1.5. With left 72, Pos 66 and
	        // width 2, this is 72 - 66 - 1 - 1.5 = 3.5.
	        b.BarSpace = Math.Max(0, Math.Round((left - best.Value.Pos - best.Value.Width / 2 - 1.5) * 2) / 2);
	        var c = page.BarColors
		        .Where(c => Math.Abs(c.X - best.Value.Pos) <= 0.6 && c.Y1 > best.Value.From && c.Y0 < best.Value.To)
		        .Select(c => (TorsaLio.Model.Rgb?) c.Color)
		        .FirstOrDefault();
	        b.BarColor = c is { } ac && ac != TorsaLio.Model.Rgb.Black ? ac : (TorsaLio.Model.Rgb?) null;
        } catch {
        }
    }

    private bool TryLineMetrics(PdfImport.Line line, out FontFileResolver.LineMetrics m) {
        m = default;
        try {
	        // Metrics come from the first letter within 0.6 pt of the line's size. Bold and italic
	        // are read from substrings of the font name, and a Height of 0.5 or less is rejected.
	        var w = line.Words.SelectMany(w => w.Letters).FirstOrDefault(l => Math.Abs(SizeOf(l) - line.Size) < 0.6);
	        if (w == null) return false;
	        var fn = w.FontName ?? "";
	        var bold = fn.Contains("Bold", StringComparison.OrdinalIgnoreCase) || fn.Contains(",B");
	        var ital = fn.Contains("Italic", StringComparison.OrdinalIgnoreCase)
		        || fn.Contains("Oblique", StringComparison.OrdinalIgnoreCase) || fn.Contains(",I");
	        return _fonts.TryGetMetrics(Family(w), bold, ital, out m) && m.Height > 0.5;
        } catch {
	        return false;
        }
    }

    private double MultipleFor(PdfImport.Block b) {
        // The block's pitch against the metrics of its font; the fixed table when those are unknown.
        var riseRun = b.Pitch / b.Size;
        try {
	        var w = b.Lines.SelectMany(l => l.Words).SelectMany(w => w.Letters)
		        .FirstOrDefault(l => Math.Abs(SizeOf(l) - b.Size) < 0.6);
	        if (w != null) {
		        var fn = w.FontName ?? "";
		        var bold = fn.Contains("Bold", StringComparison.OrdinalIgnoreCase) || fn.Contains(",B");
		        var ital = fn.Contains("Italic", StringComparison.OrdinalIgnoreCase)
			        || fn.Contains("Oblique", StringComparison.OrdinalIgnoreCase) || fn.Contains(",I");
		        if (_fonts.TryGetMetrics(Family(w), bold, ital, out var lm) && lm.Height > 0.5) {
			        // Pitch over size, divided by the font's Height and rounded to 1/240. With
			        // pitch 13.8, size 10 and Height 1.15, this gives 1.38 / 1.15 = 1.2.
			        var k = Math.Round(riseRun / lm.Height * 240) / 240;
			        if (k >= 0.7 && k <= 4) return k;
		        }
	        }
        } catch {
        }
        // Reached when no letter matches the size, the metrics are unknown, or k falls outside 0.7
        // to 4.
        return MultipleOf(riseRun);
    }

    private static double MultipleOf(double ratio) {
	        // Fixed bands of pitch over size: 1.2 gives 1.0, 1.45 gives 1.15, 2.5 gives 2.0, and
	        // anything from 2.8 up gives 3.0.
	        if (ratio < 1.30) return 1.0;
	        if (ratio < 1.60) return 1.15;
	        if (ratio < 2.10) return 1.5;
	        if (ratio < 2.80) return 2.0;
	        return 3.0;
    }
}
