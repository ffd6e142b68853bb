/*
 * Finds tables drawn only with horizontal rules. It picks pages with enough long free-standing
 * level rules, groups those rules into vertical stacks and collects the page's words into bands
 * between consecutive rules. Column edges then come from horizontal gaps wider than a gutter,
 * which is derived from the typical word spacing; each accepted grid is appended to _grids. The
 * file also holds helpers for numbering page objects, taking a rounded mode, emitting spacer
 * paragraphs and reading border widths back from page rules, plus the per-page data holders these
 * use.
 */
using System.Text.RegularExpressions;
using TorsaLio.Model;
using UglyToad.PdfPig.Content;
using T = UglyToad.PdfPig.Tokens;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    /// <summary>
    /// The lookahead demands at least one letter from the numeral set, so an empty word fails; the
    /// rest enforces numeral order up to 3999, so "xiv" matches and "iiii" does not.
    /// </summary>
    private static readonly Regex RomanWord = new Regex("^(?=[ivxlcdm]+$)m{0,3}(cm|cd|d?c{0,3})(xc|xl|l?x{0,3})(ix|iv|v?i{0,3})$", RegexOptions.IgnoreCase);
    private static readonly Dictionary<string, string> _familyCache = new Dictionary<string, string>();

    // Tables ruled only by horizontal lines: stacks of long level rules of like span,
    // with words between them falling into columns.
    private void FindRowRuledGrids()
    {
        if (_tagged) return;
        foreach (var pi in _pages)
        {
            if (pi.Drawn || _forms.ContainsKey(pi.Index)) continue;
            // Only horizontal rules at least 36 units long count, and a page needs three of them
            // to be worth examining.
            var level = pi.Rules.Where(r => r.Horizontal && r.To - r.From >= 36).ToList();
            if (level.Count < 3) continue;
            var upright = pi.Rules.Where(r => !r.Horizontal).ToList();
            // StandsFree filters against the vertical rules; at least three rules must survive.
            var free = level.Where(r => StandsFree(pi, r, upright)).ToList();
            if (free.Count < 3) continue;

            // Word x positions are shifted by the page origin OX, and each word carries its line's
            // baseline and size; only blocks of default Kind on this page contribute.
            var words = new List<(double L, double R, double Base, double Size)>();
            foreach (var block in _blocks)
            {
                if (block.Kind != default) continue;
                foreach (var line in block.Lines)
                {
                    if (line.Page != pi.Index) continue;
                    foreach (Word word in line.Words)
                        words.Add((word.BoundingBox.Left - pi.OX, word.BoundingBox.Right - pi.OX, line.Baseline, line.Size));
                }
            }
            if (words.Count < 4) continue;

            var used = new HashSet<Seg>();
            // Rules are taken in descending Pos, so each stack is seeded from its highest rule;
            // rules InStack accepts are marked used and cannot seed another stack.
            foreach (var first in free.OrderByDescending(r => r.Pos))
            {
                if (used.Contains(first)) continue;
                var stack = free.Where(r => InStack(r, first, used)).OrderByDescending(r => r.Pos).ToList();
                foreach (var r in stack) used.Add(r);

                // When TORSALIO_SHAPES names a file, one line per stack is appended to it, and any
                // write failure is ignored.
                string? trace = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
                if (!string.IsNullOrEmpty(trace))
                {
                    try
                    {
                        File.AppendAllText(trace, $"page {pi.Index + 1}\tSTACK {stack.Count} from {first.From:0.0} to {first.To:0.0} free {free.Count} level {level.Count}" + "\n");
                    }
                    catch
                    {
                    }
                }
                if (stack.Count < 3) continue;

                // Column bounds start from the average rule ends and are widened later to fit the
                // words.
                double left = stack.Average(r => r.From);
                double right = stack.Average(r => r.To);
                int next;
                // Each pass extends a run of bands while the gap between successive rules holds
                // text rows, and an empty gap ends the run; next = max(end, start + 1) guarantees
                // progress, so with an empty gap between rules 2 and 3 the pass from 2 yields no
                // bands and moves on to 3.
                for (int start = 0; start + 1 < stack.Count; start = next)
                {
                    var bands = new List<(double Top, double Bottom, List<List<(double L, double R, double Base, double Size)>> Rows)>();
                    int end = start;
                    for (; end + 1 < stack.Count; end++)
                    {
                        var rows = BandRows(words, left, right, stack[end].Pos, stack[end + 1].Pos);
                        if (rows.Count == 0) break;
                        bands.Add((stack[end].Pos, stack[end + 1].Pos, rows));
                    }
                    next = Math.Max(end, start + 1);

                    Grid? grid = null;
                    // The longest run is tried first, shortening from the end and then dropping
                    // leading bands; with 4 bands the order is
                    // (0,4),(0,3),(0,2),(1,3),(1,2),(2,2). Each try passes take+1 rules, and the
                    // first accepted grid moves next past its last rule.
                    for (int skip = 0; skip + 2 <= bands.Count && grid == null; skip++)
                    {
                        for (int take = bands.Count - skip; take >= 2 && grid == null; take--)
                        {
                            grid = RowRuledGrid(pi, left, right, bands.GetRange(skip, take), stack.GetRange(start + skip, take + 1));
                            if (grid != null) next = start + skip + take;
                        }
                    }
                    if (grid == null) continue;

                    _grids.Add(grid);
                    string? shapes = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
                    if (!string.IsNullOrEmpty(shapes))
                    {
                        try
                        {
                            File.AppendAllText(shapes, $"page {pi.Index + 1}\tROWRULED cols {grid.Xs.Count - 1} rows {grid.Rows.Count} at {grid.Left:0},{grid.Bottom:0} {grid.Right - grid.Left:0}x{grid.Top - grid.Bottom:0}" + "\n");
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }

    private Grid? RowRuledGrid(PageInfo pi, double left, double right,
        List<(double Top, double Bottom, List<List<(double L, double R, double Base, double Size)>> Rows)> bands, List<Seg> rules)
    {
        // Bands are flattened into one row list, and a grid needs at least two rows.
        var rows = bands.SelectMany(b => b.Rows).ToList();
        if (rows.Count < 2) return null;
        var all = rows.SelectMany(r => r).ToList();
        // The bounds widen to enclose every word with a 2-unit margin.
        left = Math.Min(left, all.Min(w => w.L) - 2);
        right = Math.Max(right, all.Max(w => w.R) + 2);

        // word spacing: gaps between neighbours that look like spaces, not gutters
        var gaps = new List<double>();
        foreach (var row in rows)
        {
            for (int m = 1; m < row.Count; m++)
            {
                double gap = row[m].L - row[m - 1].R;
                // A gap counts as word spacing only between 0.1 and 0.8 of the right word's size,
                // so for size 10 only gaps between 1 and 8 count.
                if (gap > 0.1 * row[m].Size && gap < 0.8 * row[m].Size) gaps.Add(gap);
            }
        }
        gaps.Sort();
        // The size is the upper median of the word sizes; the space is the median qualifying gap,
        // or Descent times that size when no gap qualifies.
        double size = all.Select(w => w.Size).OrderBy(s => s).ElementAt(all.Count / 2);
        double space = gaps.Count > 0 ? gaps[gaps.Count / 2] : Descent * size;
        // With a space of 2.5 the gutter is 7; with a space of 4 it is 8.
        double gutter = Math.Max(7, 2 * space);

        // Word spans from all rows are merged into occupied x-intervals, and spans touching within
        // 0.01 join.
        var spans = all.Select(w => (w.L, w.R)).OrderBy(s => s.L).ToList();
        var merged = new List<(double L, double R)> { spans[0] };
        foreach (var s in spans.Skip(1))
        {
            if (s.L <= merged[^1].R + 0.01)
                merged[^1] = (merged[^1].L, Math.Max(merged[^1].R, s.R));
            else
                merged.Add(s);
        }

        // An interval at least a gutter away from the previous one starts a new column; a closer
        // one extends it.
        var cols = new List<(double L, double R)> { merged[0] };
        foreach (var s in merged.Skip(1))
        {
            if (s.L - cols[^1].R >= gutter)
                cols.Add(s);
            else
                cols[^1] = (cols[^1].L, s.R);
        }
        // A grid needs 2 to 40 columns and at least two rows that SpansColumns accepts, and it is
        // rejected when ColumnRejects holds for every column.
        if (cols.Count < 2 || cols.Count > 40) return null;
        if (rows.Count(r => SpansColumns(r, cols)) < 2) return null;
        if (Enumerable.Range(0, cols.Count).All(c => ColumnRejects(rows, cols, c))) return null;

        var g = new Grid
        {
            Page = pi.Index,
            RuleWidth = Math.Round(Median(rules.Select(r => r.Width)) * 4) / 4,
            InsideRules = false,
            RowRuled = true
        };
        // Xs holds cols+1 edges: the left bound, the middle of each gutter, then the right bound.
        g.Xs.Add(left);
        for (int t = 0; t + 1 < cols.Count; t++)
            g.Xs.Add((cols[t].R + cols[t + 1].L) / 2);
        g.Xs.Add(right);

        // With three or more bands each band is one row; a shorter table splits multi-line bands.
        bool whole = bands.Count >= 3;
        foreach (var band in bands)
        {
            if (whole || band.Rows.Count == 1)
            {
                AddGridRow(pi, g, rows, cols, band.Top, band.Bottom);
                continue;
            }
            // a band with several text lines in a short table: one row per line
            double top = band.Top;
            for (int y = 0; y < band.Rows.Count; y++)
            {
                // The split falls midway between baselines, lowered by 0.3 of the next line's
                // size: baselines 700 and 686 at size 10 give 696. Each row's first word stands
                // for its line, and the last line ends at the band bottom.
                double bottom = y + 1 < band.Rows.Count
                    ? (band.Rows[y][0].Base + band.Rows[y + 1][0].Base) / 2 + 0.3 * band.Rows[y + 1][0].Size
                    : band.Bottom;
                AddGridRow(pi, g, rows, cols, top, bottom);
                top = bottom;
            }
        }
        if (g.Rows.Count < 2) return null;
        return g;
    }

    // walks the page tree, numbering each page object in reading order
    private void MapPageObjects(T.IToken t, ref int next)
    {
        // Only indirect references that resolve to dictionaries are visited. A node whose Type is
        // Pages or that has a Kids array is treated as interior and recursed depth-first, so
        // leaves get zero-based indexes in tree order; next is shared by ref across all calls.
        if (t is not T.IndirectReferenceToken reference || Resolve(reference) is not T.DictionaryToken node) return;
        var kids = Resolve(Get(node, "Kids"));
        if (NameOf(Get(node, "Type")) == "Pages" || kids is T.ArrayToken)
        {
            if (kids is T.ArrayToken list)
            {
                foreach (var kid in list.Data) MapPageObjects(kid, ref next);
            }
            return;
        }
        _pageByObject[reference.Data.ObjectNumber] = next++;
    }

    // most common value among those of the most common rounded value, its share, and the count
    internal static (double Value, double Share, int Count) Mode(IEnumerable<double> values)
    {
        var list = values.ToList();
        if (list.Count == 0) return (0, 0, 0);
        // Values are grouped by Math.Round, which uses banker's rounding, and ties keep the first
        // group met. For example, [10.1, 10.1, 10.4, 12] gives (10.1, 0.75, 4).
        var band = list.GroupBy(x => Math.Round(x)).OrderByDescending(x => x.Count()).First();
        return (band.GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key, (double)band.Count() / list.Count, list.Count);
    }

    internal static List<Paragraph>? ContentOrSpacer(List<Paragraph> list, ref bool hadOne)
    {
        // Content is either non-blank text or a run of non-default Kind.
        if (list.Any(q => q.Text.Trim().Length > 0 || q.Runs.Any(x => x.Kind != default)))
        {
            hadOne = true;
            return list;
        }
        // Empty lists before any content are dropped; after content they become a single Normal
        // paragraph with zero spacing and a 1-point exact line height.
        if (!hadOne) return null;
        var spacer = new Paragraph { StyleId = "Normal" };
        spacer.Format.SpaceBefore = 0;
        spacer.Format.SpaceAfter = 0;
        spacer.Format.LineSpacing = 1;
        spacer.Format.LineSpacingRule = LineSpacingRule.Exact;
        spacer.MarkFormat = new RunFormat { FontSize = 1 };
        return new List<Paragraph> { spacer };
    }

    private double RuleWidthAt(PageInfo pi, bool horizontal, double at, double from, double to, Grid g)
    {
        var widths = pi.Rules
            .Where(r => r.Horizontal == horizontal && Math.Abs(r.Pos - at) <= 0.75 && r.To > from && r.From < to)
            .Select(r => r.Width)
            .ToList();
        // The widest rule within 0.75 of at that overlaps from..to is used, rounded to an eighth,
        // so 0.6 becomes 0.625; without such a rule the grid width applies.
        if (widths.Count != 0) return Math.Round(widths.Max() * 8) / 8;
        return g.RuleWidth;
    }

    private BorderRule Border(double w, Grid g, Rgb ruleColor)
    {
        // The negated tests also return None for NaN widths; other widths are clamped between
        // Descent and 6.
        if (!(g.RuleWidth > 0) || !(w > 0)) return BorderRule.None;
        return new BorderRule(Math.Clamp(w, Descent, 6), ruleColor);
    }

    private BorderRule RowRule(GridRow row, double y)
    {
        // A row with an out-of-range page or no cells has no border.
        if (row.Page < 0 || row.Page >= _pages.Count || row.Cells.Count == 0) return BorderRule.None;
        var pi = _pages[row.Page];
        double l = row.Cells[0].Left;
        double r = row.Cells[^1].Right;
        var widths = pi.Rules
            .Where(x => x.Horizontal && Math.Abs(x.Pos - y) <= 0.75 && x.To > l && x.From < r)
            .Select(x => x.Width)
            .ToList();
        if (widths.Count == 0) return BorderRule.None;
        // The colour comes from the first RuleColors entry within 0.75 whose x range overlaps the
        // row, and black otherwise.
        Rgb color = pi.RuleColors
            .Where(c => Math.Abs(c.Item1 - y) <= 0.75 && c.Item3 > l && c.Item2 < r)
            .Select(c => (Rgb?)c.Item4)
            .FirstOrDefault() ?? Rgb.Black;
        return new BorderRule(Math.Clamp(Math.Round(widths.Max() * 8) / 8, Descent, 6), color);
    }

    internal sealed class PageAccount
    {
        public int Page;
        public List<(double, double, double, double)> Drawn = new List<(double, double, double, double)>();
        public List<(double, double, double, double, int)> Beside = new List<(double, double, double, double, int)>();
    }

    internal sealed class Area
    {
        public double L;
        public double B;
        public double R;
        public double T;
        public string Words = "";
    }

    private sealed class PageInfo
    {
        public int Index;
        public Page Page = null!;
        public double W;
        public double H;
        /// <summary>
        /// OX is subtracted from word x positions before they are compared with rule positions.
        /// </summary>
        public double OX;
        public double OY;
        public int Shapes;
        public int Slanted;
        public int CurvePieces;
        public bool Drawn;
        public int AreasLeftOut;
        public List<IPdfImage> Images = new List<IPdfImage>();
        public List<Seg> Rules = new List<Seg>();
        public List<(double Y, double X1, double X2, Rgb Color)> RuleColors = new List<(double, double, double, Rgb)>();
        public List<(double X, double Y0, double Y1, Rgb Color)> BarColors = new List<(double, double, double, Rgb)>();
        public List<(double Left, double Bottom, double Right, double Top, Rgb Color)> Fills = new List<(double, double, double, double, Rgb)>();
        public List<(double, double, double, double)> Blocks = new List<(double, double, double, double)>();
        public List<(double, double, double, double, bool)> Elems = new List<(double, double, double, double, bool)>();
        public List<(double, double, double, double)> Closed = new List<(double, double, double, double)>();
        public List<Area> Areas = new List<Area>();
        public Dictionary<int, MarkedContentElement> Mc = new Dictionary<int, MarkedContentElement>();
        /// <summary>
        /// Keys compare by reference, so separate Letter objects with equal values keep separate
        /// links.
        /// </summary>
        public Dictionary<Letter, string> Links = new Dictionary<Letter, string>(ReferenceEqualityComparer.Instance);
    }

    private readonly partial record struct Seg(bool Horizontal, double Pos, double From, double To, double Width);
}
