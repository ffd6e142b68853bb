/*
 * Measures, for each page whose fencing is kept, two kinds of layout: clusters of leftover rules
 * and fills that form a drawn area, and text blocks that stand side by side on shared baselines.
 * Account rebuilds Accounts from the page list, the text blocks and what is already kept as
 * tables, boxes, table areas and picture areas, so those collections must be filled before it
 * runs. Both groupings use a small union-find over index arrays with path halving. BesideGroups
 * repeats the side-by-side test for a subset of blocks that the caller chooses, and BoxOfBlocks
 * gives the bounding box of such a group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using TorsaLio.Spelling;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    private int _besideLeft;
    private readonly string _path;
    private UglyToad.PdfPig.PdfDocument _painter;
    private bool _allDrawn;

    internal const int DrawnPageShapes = 200;
    internal const int ChartMostWords = 60;
    internal const int ChartWordlessBlocks = 3;
    internal const int ChartSlantedLines = 3;
    internal const int ChartCurvePieces = 8;
    /// <summary>
    /// Largest distance, on each axis, at which two leftover shapes still join one drawn area;
    /// rectangles 10 apart horizontally that overlap vertically merge.
    /// </summary>
    internal const double AreaGap = 12;
    /// <summary>
    /// A merged area is kept only if both its width and height reach this; a lone horizontal rule
    /// has zero height and is dropped.
    /// </summary>
    internal const double AreaLeastSide = 9;

    /// <summary>
    /// Used as a fraction of the smaller font size to set the horizontal gap that must separate
    /// side-by-side blocks.
    /// </summary>
    private const double Ascent = 0.9;
    /// <summary>
    /// Fraction of font size within which two baselines count as the same line, and how far a
    /// group's box reaches below a baseline.
    /// </summary>
    private const double Descent = 0.25;
    private const double Tenth = 7.2;
    private const double SnapTolerance = 2.5;

    private readonly UglyToad.PdfPig.PdfDocument _pdf;

    // The document's own words for itself, when it has any.
    private bool _tagged;

    private int _undecoded;
    private int _areaPictures;

    private SKBitmap _bitmap;
    private bool _mirror;
    private double _bodyAfter;
    private readonly bool _show;
    private int _uncalledNotes;

    private HashSet<string> _hyphenWords;
    private HashSet<string> _plainWords;
    private bool _hyphenatedDocument;
    private int _hyphensByDictionary;
    private HunspellSpellChecker _hyphenDictionary;
    private bool _hyphenDictionaryTried;

    private int _nextUntaggedList;

    private bool _plainGround;

    /// <summary>Marks which drawing fencing holds text, as the model sees it and as the recovery keeps it.</summary>
    private void Account()
    {
        // Cleared first so each call rebuilds the accounts from the current state instead of
        // adding to earlier ones.
        Accounts.Clear();
        foreach (var pi in _pages)
        {
            // Only the pages the recovery drew its fencing onto. The rest become drawings, so any accounting
            // of theirs is for a fence they do not keep.
            if (pi.Drawn || _forms.ContainsKey(pi.Index)) continue;
            var acc = new PageAccount { Page = pi.Index };
            // Only this page's lines with words; these decide which thin rules are underlines and
            // which fills are text shading.
            var lines = _blocks.Where(b => b.Kind == BlockKind.Text).SelectMany(b => b.Lines)
                .Where(l => l.Page == pi.Index && l.Words.Count > 0).ToList();
            var loose = new List<(double, double, double, double)>();
            foreach (var r in pi.Rules)
            {
                if (_claimed.Contains((pi.Index, r)) || RuleIsTaken(pi.Index, r)) continue;
                // A page's own frame.
                if (_pageBorders.Contains(pi.Index) && PageSizedRule(pi, r)) continue;
                // Midpoint of the rule: the centre of its span along its direction, and its fixed
                // position across it.
                double mx = r.Horizontal ? (r.From + r.To) / 2 : r.Pos, my = r.Horizontal ? r.Pos : (r.From + r.To) / 2;
                // Skips rules whose midpoint falls in kept structure or lies more than 2 units
                // outside the band between _mB and _pageH - _mT.
                if (Covers(mx, my) || my > _pageH - _mT + 2 || my < _mB - 2) continue;
                // A thin rule across a line's own letters is that line's underline.
                if (r.Horizontal && r.Width <= 2 && lines.Any(l =>
                    r.Pos <= l.Baseline + 0.5 * l.Size && r.Pos >= l.Baseline - 0.3 * l.Size
                    && r.From >= l.Left - 2 && r.To <= l.Right + 2)) continue;
                // Stored as a rectangle (x1, y1, x2, y2) so rules and fills join on equal terms; a
                // rule has zero extent across its direction.
                loose.Add(r.Horizontal ? (r.From, r.Pos, r.To, r.Pos) : (r.Pos, r.From, r.Pos, r.To));
            }
            foreach (var f in pi.Fills)
            {
                // A fill over 95% of the page in both directions is the page background.
                if (f.Item3 - f.Item1 > pi.W * 0.95 && f.Item4 - f.Item2 > pi.H * 0.95) continue;
                if (Covers((f.Item1 + f.Item3) / 2, (f.Item2 + f.Item4) / 2)) continue;
                if (_boxes.Any(bx => bx.Page == pi.Index && Region(pi, bx.Left, bx.Bottom, bx.Right, bx.Top).Covers(f))) continue;
                // A fill that encloses a whole text line, with 2 units of slack, is that line's
                // shading rather than a drawing.
                if (lines.Any(l => f.Item1 - 2 <= l.Left && f.Item3 + 2 >= l.Right && f.Item2 - 2 <= l.Baseline + l.Size && f.Item4 + 2 >= l.Baseline - l.Size)) continue;
                loose.Add((f.Item1, f.Item2, f.Item3, f.Item4));
            }
            // Union-find: rectangles whose extents, widened by AreaGap, overlap on both axes end
            // in one set; joining is transitive, so a chain of nearby shapes becomes a single
            // area.
            var parent = Enumerable.Range(0, loose.Count).ToArray();
            for (int i = 0; i < loose.Count; i++)
                for (int j = i + 1; j < loose.Count; j++)
                    if (loose[i].Item3 + AreaGap >= loose[j].Item1 && loose[j].Item3 + AreaGap >= loose[i].Item1
                        && loose[i].Item4 + AreaGap >= loose[j].Item2 && loose[j].Item4 + AreaGap >= loose[i].Item2)
                        parent[root(i)] = root(j);
            foreach (var g in Enumerable.Range(0, loose.Count).GroupBy(root))
            {
                double x1 = g.Min(i => loose[i].Item1), y1 = g.Min(i => loose[i].Item2),
                       x2 = g.Max(i => loose[i].Item3), y2 = g.Max(i => loose[i].Item4);
                // Each set's bounding box becomes a drawn area only if both of its sides reach
                // AreaLeastSide.
                if (x2 - x1 >= AreaLeastSide && y2 - y1 >= AreaLeastSide) acc.Drawn.Add((x1, y1, x2, y2));
            }
            // Body blocks that sit side by side on the page.
            var body = _blocks.Where(b => b.Page == pi.Index && b.Kind == BlockKind.Text
                && !(b.ListItem && (b.Lines.Count < 3 || b.Kind == BlockKind.Text
                && pi.Fills.Any(f => f.Item1 - 1.5 <= b.Lines.Min(l => l.Left) && f.Item3 + 1.5 >= b.Lines.Max(l => l.Right)
                    && f.Item2 - 1.5 <= b.Lines.Max(l => l.Baseline + l.Size) && f.Item4 + 1.5 >= b.Lines.Min(l => l.Baseline - l.Size))))).ToList();
            var pbeside = Enumerable.Range(0, body.Count).ToArray();
            // Marks blocks that found at least one partner; blocks without one are never reported.
            var ing = new bool[body.Count];
            for (int i = 0; i < body.Count; i++)
                for (int j = i + 1; j < body.Count; j++)
                {
                    // Two full prose blocks are not paired, and neither are two list items.
                    if (Prose(body[i]) && Prose(body[j])) continue;
                    if (body[i].ListItem && body[j].ListItem) continue;
                    // Required horizontal clearance is 0.9 of the smaller size, but at least 9:
                    // sizes 12 and 10 give 9, sizes 14 and 12 give 10.8.
                    var gap = Math.Max(9, Ascent * Math.Min(body[i].Size, body[j].Size));
                    bool beside = body[i].Lines.Max(l => l.Right) + gap <= body[j].Lines.Min(l => l.Left)
                        || body[j].Lines.Max(l => l.Right) + gap <= body[i].Lines.Min(l => l.Left);
                    // The blocks share a line if any pair of baselines is within a quarter of the
                    // smaller size, for example 2.5 for 10-point lines.
                    bool same = body[i].Lines.Any(x => body[j].Lines.Any(y =>
                        Math.Abs(x.Baseline - y.Baseline) <= Descent * Math.Min(x.Size, y.Size)));
                    if (beside && same) { pbeside[pRoot(i)] = pRoot(j); ing[i] = ing[j] = true; }
                }
            foreach (var g in Enumerable.Range(0, body.Count).Where(i => ing[i]).GroupBy(pRoot))
            {
                var bs = g.Select(i => body[i]).ToList();
                // The box runs from the lowest last baseline less a quarter of the block size up
                // to the highest first baseline plus 0.75 of it; the fifth value counts the
                // group's words.
                acc.Beside.Add((bs.Min(b => b.Lines.Min(l => l.Left)), bs.Min(b => b.Lines[^1].Baseline - Descent * b.Size),
                    bs.Max(b => b.Lines.Max(l => l.Right)), bs.Max(b => b.Lines[0].Baseline + 0.75 * b.Size),
                    bs.Sum(b => b.Lines.Sum(l => l.Words.Count))));
            }
            // Prose means at least three lines, two of which have five or more words and span at
            // least 80% of the block's width.
            bool Prose(Block b)
            {
                if (b.Lines.Count < 3) return false;
                // Two lines within reach of the block's own width.
                double w = b.Lines.Max(l => l.Right) - b.Lines.Min(l => l.Left);
                return b.Lines.Count(l => l.Words.Count >= 5 && l.Right - l.Left >= 0.8 * w) >= 2;
            }
            Accounts.Add(acc);
            // When TORSALIO_SHAPES names a file, a summary line for the page is appended to it;
            // any failure while writing is ignored.
            var shapesTracePath = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
            if (shapesTracePath is not null && shapesTracePath.Length > 0)
                try { File.AppendAllText(shapesTracePath, $"page {pi.Index + 1}\tACCOUNT drawn {acc.Drawn.Count} beside {acc.Beside.Count} besidewords {acc.Beside.Sum(x => x.Item5)}\t" +
                    string.Join(" ", acc.Drawn.Select(d => $"D[{d.Item1:0},{d.Item2:0} {d.Item3 - d.Item1:0}x{d.Item4 - d.Item2:0}]")) +
                    $" {string.Join(" ", acc.Beside.Select(d => $"S[{d.Item1:0},{d.Item2:0} {d.Item3 - d.Item1:0}x{d.Item4 - d.Item2:0} w{d.Item5}]"))}\n"); } catch { }
            // A point inside something the recovery already keeps: a table, a box, a table's area
            // or a part of the page kept as a picture.
            bool Covers(double x, double y) =>
                _grids.Any(g => g.Rows.Any(row => row.Page == pi.Index && row.Cells.Count > 0
                    && y <= row.Top + 1 && y >= row.Bottom - 1 && x >= row.Cells[0].Left - 1 && x <= row.Cells[^1].Right + 1))
                || _boxes.Any(bx => bx.Page == pi.Index && x >= bx.Left - 1 && x <= bx.Right + 1 && y >= bx.Bottom - 1 && y <= bx.Top + 1)
                || _tableAreas.Any(ta => ta.Page == pi.Index && x >= ta.Left - 1.5 && x <= ta.Right + 1.5 && y >= ta.Bottom - 1 && y <= ta.Top + 1)
                || pi.Areas.Any(a => x >= a.L && x <= a.R && y >= a.B && y <= a.T);
            // Path halving: each step points a node at its grandparent, which shortens later
            // lookups.
            int root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            int pRoot(int i) { while (pbeside[i] != i) i = pbeside[i] = pbeside[pbeside[i]]; return i; }
        }
    }

    /// <summary>
    /// True for a rule longer than 70% of the page's width when horizontal, or of its height when
    /// vertical.
    /// </summary>
    private static bool PageSizedRule(PageInfo pi, Seg r) => r.To - r.From > 0.7 * (r.Horizontal ? pi.W : pi.H);

    /// <summary>
    /// Same test as Prose inside Account: at least three lines, two of them with five or more words
    /// spanning 80% of the block's width.
    /// </summary>
    private static bool RunsOn(Block b)
    {
        if (b.Lines.Count < 3) return false;
        double w = b.Lines.Max(l => l.Right) - b.Lines.Min(l => l.Left);
        return b.Lines.Count(l => l.Words.Count >= 5 && l.Right - l.Left >= 0.8 * w) >= 2;
    }

    /// <summary>
    /// Sets of body blocks side by side over runs of their lines.
    /// </summary>
    private List<List<Block>> BesideGroups(PageInfo pi, Func<Block, bool> free)
    {
        // Only text blocks on this page that the caller's predicate accepts; unlike Account, no
        // list items are excluded here.
        var body = _blocks.Where(b => free(b) && b.Page == pi.Index && b.Kind == BlockKind.Text).ToList();
        var parent = Enumerable.Range(0, body.Count).ToArray();
        var inGroup = new bool[body.Count];
        for (int i = 0; i < body.Count; i++)
            for (int j = i + 1; j < body.Count; j++)
            {
                var a = body[i]; var b = body[j];
                if (RunsOn(a) && RunsOn(b)) continue;
                if (a.ListItem && b.ListItem) continue;
                var gap = Math.Max(9, Ascent * Math.Min(a.Size, b.Size));
                bool beside = a.Lines.Max(l => l.Right) + gap <= b.Lines.Min(l => l.Left)
                    || b.Lines.Max(l => l.Right) + gap <= a.Lines.Min(l => l.Left);
                bool same = a.Lines.Any(x => b.Lines.Any(y => Math.Abs(x.Baseline - y.Baseline)
                    <= Descent * Math.Min(x.Size, y.Size)));
                if (beside && same)
                {
                    parent[Root(i)] = Root(j);
                    inGroup[i] = inGroup[j] = true;
                }
            }
        // Only paired blocks are grouped; each list holds the blocks joined directly or through a
        // chain of pairs.
        return Enumerable.Range(0, body.Count).Where(i => inGroup[i]).GroupBy(Root)
            .Select(g => g.Select(i => body[i]).ToList()).ToList();
        int Root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
    }

    /// <summary>
    /// Bottom is the lowest baseline less a quarter of that line's size, and top is the highest
    /// baseline plus 0.75 of it; every line counts, each with its own size.
    /// </summary>
    private static (double Left, double Bottom, double Right, double Top) BoxOfBlocks(List<Block> bs)
        => (bs.Min(b => b.Lines.Min(l => l.Left)), bs.Min(b => b.Lines.Min(l => l.Baseline - Descent * l.Size)),
            bs.Max(b => b.Lines.Max(l => l.Right)), bs.Max(b => b.Lines.Max(l => l.Baseline + 0.75 * l.Size)));
}
