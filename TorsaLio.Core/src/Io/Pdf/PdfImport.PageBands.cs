/*
 * Turns each page's header and footer lines into laid-out bands, and then into editable
 * paragraphs. ReadPageBands measures the body edges of each page and splits every band line into
 * word segments classed as left, centre, right or elsewhere. It picks out the running page number
 * and page total by comparing numbers at the same spot on neighbouring pages. It then builds a
 * text-and-layout signature per page, and pages of the same shape whose segments sit at the same
 * places share one signature. BandParagraphs takes one page's header or footer band from that
 * result and writes one paragraph per line, using tab stops or alignment and page and page-count
 * fields.
 */
using System.Text;
using TorsaLio.Model;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Rendering.Skia;
using UglyToad.PdfPig.Writer;
using SK = SkiaSharp;

namespace TorsaLio.Io.Pdf
{
    internal sealed partial class PdfImport : IDisposable
    {
        /// <summary>
        /// Returns one PageBands per page, indexed by page number; every block Page and band line
        /// Page must lie between 0 and the page count minus one, or the indexing below throws.
        /// </summary>
        private List<PageBands> ReadPageBands()
        {
            // Starting edges come from the per-page margins, and pages with no text block keep
            // them.
            var pages = Enumerable.Range(0, _pages.Count)
                .Select(_ => new PageBands { Left = Lm(_), Right = _pageW - Rm(_) }).ToList();
            foreach (var g in _blocks.Where(b => b.Kind == BlockKind.Text && b.Lines.Count > 0).GroupBy(b => b.Page))
            {
                pages[g.Key].Left = g.Min(b => b.Left);             // the body's own margins, for blocks that are centred
                // The right edge keeps the usual body width from the found left edge: with _pageW
                // 612 and both margins 72 the width is 468, so a left edge of 80 gives a right
                // edge of 548.
                pages[g.Key].Right = pages[g.Key].Left + (_pageW - _mL - _mR);
            }
            // Baselines are taken highest first, so rows are stored top to bottom and row indices
            // match across pages.
            foreach (var bl in _bandLines.OrderBy(b => b.Page).ThenByDescending(b => b.Line.Baseline))
            {
                var pb = pages[bl.Page];
                var ln = bl.Line;
                var segs = new List<BandSeg>();
                BandSeg? cur = null;
                foreach (var w in ln.Words.OrderBy(w => w.BoundingBox.Left))
                {
                    // Word edges are shifted into the page's own frame by its OX offset so they
                    // compare with the band edges.
                    var l = w.BoundingBox.Left - _pages[bl.Page].OX;
                    var r = w.BoundingBox.Right - _pages[bl.Page].OX;
                    // A gap wider than 18 or three times the line size starts a new segment: size
                    // 10 gives a limit of 30, while size 5 stays at 18.
                    if (cur == null || l - cur.Right > Math.Max(18, 3 * ln.Size))
                    {
                        cur = new BandSeg { Left = l }; segs.Add(cur);
                    }
                    cur.Words.Add(w); cur.Right = r;
                }
                var c = (pb.Left + pb.Right) / 2;
                // Within a tolerance of 3, C is tested first, so a segment spanning the whole band
                // from its left edge fails C and R and is classed L.
                foreach (var s in segs)
                    s.Where = Math.Abs((s.Left + s.Right) / 2 - c) <= 3 && s.Left - pb.Left > 3 ? 'C' :
                              Math.Abs(s.Right - pb.Right) <= 3 && s.Left - pb.Left > 3 ? 'R' :
                              Math.Abs(s.Left - pb.Left) <= 3 ? 'L' : 'X';
                (bl.Header ? pb.Header : pb.Footer).Add((ln, segs));
            }
            // Each page gets its number words, keyed by band letter, row, segment class, word
            // index and word count, so F0.C.1.2 is the second of two words in a centred segment of
            // the first footer row.
            var keys = pages.Select(_ => new List<(string s, int v, NumberFormat f, Word w)>()).ToList();
            for (int i = 0; i < pages.Count; i++)
                foreach (var (arr, pre) in new[] { (pages[i].Header, "H"), (pages[i].Footer, "F") })
                    for (int r = 0; r < arr.Count; r++)
                        for (int k = 0; k < arr[r].Segs.Count; k++)
                            for (int j = 0; j < arr[r].Segs[k].Words.Count; j++)
                                if (NumberOf(arr[r].Segs[k].Words[j], arr[r].Segs[k].Words.Count == 1, out var v, out var f))
                                    // The same spot on another page always holds
                                    // the number one either side of it (a page counts; a date does not).
                                    keys[i].Add(($"{pre}{r}.{arr[r].Segs[k].Where}.{j}.{arr[r].Segs[k].Words.Count}", v, f, arr[r].Segs[k].Words[j]));
            // Candidates are tried in collection order, header before footer, and the first match
            // wins; the total is then sought among the other decimal numbers whose key shares its
            // first two characters with the chosen number's key.
            for (int i = 0; i < pages.Count; i++)
            {
                foreach (var c in keys[i])
                {
                    // For page 4 holding 5, page 3 must hold 4 at the same key and format, or page
                    // 5 must hold 6.
                    bool Check(int at) => at >= 0 && at < pages.Count &&
                        keys[at].Any(o => o.s == c.s && o.f == c.f && o.v == c.v + (at - i));

                    // Both ways: the previous page holds one less, the next page one more.
                    if (Check(i - 1) || Check(i + 1)) { pages[i].NumberWord = c.w; pages[i].Number = c.v; pages[i].Format = c.f; break; }
                }
                // A single page has no neighbour to check against: a number alone in its segment is taken.
                if (pages[i].NumberWord == null && pages.Count == 1)
                    foreach (var c in keys[i])
                        if (c.s.EndsWith(".0.1")) { pages[i].NumberWord = c.w; pages[i].Number = c.v; pages[i].Format = c.f; break; }
                // Another decimal number in the same band equal to the page count is the total.
                if (pages[i].NumberWord != null)
                    foreach (var c in keys[i])
                        if (!ReferenceEquals(c.w, pages[i].NumberWord) && c.f == NumberFormat.Decimal &&
                            c.v == _pages.Count && c.s[..2] == keys[i].First(o => ReferenceEquals(o.w, pages[i].NumberWord)).s[..2])
                        { pages[i].TotalWord = c.w; break; }
            }
            // sig records size, segment class, X offsets and word text, while shape keeps only
            // size and text; markers replace the page number and total so pages differing only
            // there still match.
            foreach (var pb in pages)
            {
                var sig = new StringBuilder(); var shape = new StringBuilder();
                foreach (var (arr, pre) in new[] { (pb.Header, "H"), (pb.Footer, "F") })
                    foreach (var (ln, segs) in arr)
                    {
                        // Each row opens with its band letter and its size rounded to the nearest
                        // half, so 9.8 and 10.1 both give 10.
                        foreach (var sb in new[] { sig, shape }) sb.Append('\n').Append(pre)
                            .Append(Math.Round(ln.Size * 2) / 2).Append(':');
                        foreach (var s in segs)
                        {
                            sig.Append('[').Append(s.Where);
                            shape.Append('[');
                            if (s.Where == 'X') sig.Append(Math.Round(s.Left - pb.Left));
                            // Places lists every segment's left edge in row order and is compared
                            // below.
                            pb.Places.Add(s.Left);
                            foreach (var w in s.Words)
                                foreach (var sb in new[] { sig, shape }) sb.Append(' ').Append(
                                    ReferenceEquals(w, pb.NumberWord) ? "\u0001P" :
                                    ReferenceEquals(w, pb.TotalWord) ? "\u0001N" : w.Text.Trim());
                            sig.Append(']'); shape.Append(']');
                        }
                    }
                pb.Sig = sig.ToString(); pb.Shape = shape.ToString();
            }
            // Pages of the same shape whose segments sit at the same places share one signature.
            {
                // Page indices form a union-find, and Find halves the path as it walks.
                int n = pages.Count;
                var root = Enumerable.Range(0, n).ToArray();
                int Find(int a) { while (root[a] != a) a = root[a] = root[root[a]]; return a; }
                // Only pages with at least one segment, grouped by an exact shape match, are
                // compared.
                foreach (var grp in Enumerable.Range(0, n).Where(i => pages[i].Places.Count > 0).GroupBy(i => pages[i].Shape))
                {
                    var idx = grp.ToList();
                    for (int a = 0; a < idx.Count; a++)
                        for (int b = a + 1; b < idx.Count; b++)
                        {
                            var pa = pages[idx[a]]; var pb = pages[idx[b]];
                            // Pairs already sharing a signature, or with different segment counts,
                            // are skipped.
                            if (pa.Sig == pb.Sig || pa.Places.Count != pb.Places.Count) continue;
                            bool same = true;
                            // Every left edge must agree within 1.5, so 72 against 73.2 passes but
                            // 72 against 74 does not.
                            for (int k = 0; k < pa.Places.Count && same; k++) same = Math.Abs(pa.Places[k] - pb.Places[k]) <= 1.5;
                            // The lower index becomes the root, so a group takes the signature of
                            // its earliest page.
                            if (same) { var ra = Find(idx[a]); var rb = Find(idx[b]); if (ra != rb) root[Math.Max(ra, rb)] = Math.Min(ra, rb); }
                        }
                }
                // Roots never change their own signature here, so each page copies a fixed value
                // whatever the loop order.
                for (int i = 0; i < n; i++) { int p = Find(i); if (p != i) pages[i].Sig = pages[p].Sig; }
            }
            return pages;
        }

        /// <summary>
        /// Writes one paragraph per band line; page selects the page information that FormatOf
        /// reads for each letter.
        /// </summary>
        private List<Paragraph> BandParagraphs(Document doc, PageBands pb, List<(Line ln, List<BandSeg> segs)> band, int page)
        {
            var paras = new List<Paragraph>();
            var baseFmt = doc.Styles.ResolveRun("Normal");
            var pinfo = _pages[page];
            foreach (var (ln, segs) in band)
            {
                var p = new Paragraph { StyleId = "Normal" };
                p.Format.SpaceBefore = 0; p.Format.SpaceAfter = 0;
                // A line uses tabs when it has several segments or its only segment is X; a single
                // L, C or R segment relies on alignment instead.
                bool tabs = segs.Count > 1 || (segs.Count == 1 && segs[0].Where == 'X');
                var tabStops = new List<TabStop>();
                for (int i = 0; i < segs.Count; i++)
                {
                    var s = segs[i];
                    if (tabs)
                    {
                        if (i == 0 && s.Where == 'L') { }                           // the left block is let to lie at the normal margin
                        else
                        {
                            // The tab run takes the format of the segment's first letter.
                            var f0 = FormatOf(s.Words[0].Letters[0], pinfo, baseFmt, out _);
                            p.Runs.Add(Run.TabRun(f0));
                            // Positions are measured from the band's left edge and rounded to
                            // 0.05: with edges 72 and 540, a centre tab sits at 234, a right tab
                            // at 468, and an X segment starting at 300 gets a left tab at 228.
                            tabStops.Add(s.Where == 'C' ? new TabStop(Math.Round(((pb.Left + pb.Right) / 2 - pb.Left) * 20) / 20, TabKind.Center, TabLeader.None) :
                                         s.Where == 'R' ? new TabStop(Math.Round((pb.Right - pb.Left) * 20) / 20, TabKind.Right, TabLeader.None) :
                                             new TabStop(Math.Round((s.Left - pb.Left) * 20) / 20, TabKind.Left, TabLeader.None));
                        }
                    }
                    Run? cur = null;                                                // the run being written
                    string? curSig = null;                                          // the formatting key the open run was made from
                    for (int j = 0; j < s.Words.Count; j++)
                    {
                        var w = s.Words[j];
                        // Words whose formatting keys are equal are merged into one run.
                        var f = FormatOf(w.Letters[0], pinfo, baseFmt, out var sig);
                        if (j > 0)                                                  // one space between words, in the word's font
                        {
                            if (cur != null && curSig == sig) cur.Text += " ";
                            else { cur = new Run { Text = " ", Format = f }; curSig = sig; p.Runs.Add(cur); }
                        }
                        // A page number or total becomes a field run and closes the open run, so
                        // text after it starts a new run.
                        if (ReferenceEquals(w, pb.NumberWord)) { p.Runs.Add(Run.FieldRun(FieldKind.Page, f)); cur = null; curSig = null; }
                        else if (ReferenceEquals(w, pb.TotalWord)) { p.Runs.Add(Run.FieldRun(FieldKind.NumPages, f)); cur = null; curSig = null; }
                        else if (cur != null && curSig == sig) cur.Text += w.Text.Trim();
                        else { cur = new Run { Text = w.Text.Trim(), Format = f }; curSig = sig; p.Runs.Add(cur); }
                    }
                }
                // A single L segment gets neither tabs nor alignment and keeps the default.
                if (tabStops.Count > 0) p.Format.Tabs = tabStops;
                else if (segs.Count == 1 && segs[0].Where == 'C') p.Format.Alignment = Alignment.Center;
                else if (segs.Count == 1 && segs[0].Where == 'R') p.Format.Alignment = Alignment.Right;
                if (p.Runs.Count > 0) p.MarkFormat = p.Runs[^1].Format.Clone();     // the paragraph mark takes the last run's font
                paras.Add(p);
            }
            // An empty band still yields one empty Normal paragraph.
            if (paras.Count == 0) paras.Add(new Paragraph { StyleId = "Normal" });
            return paras;
        }
    }
}
