using System.Text;
using TorsaLio.Model;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    // ── forms ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Pages that are a form's artwork. Their rows, horizontal rules, rule
    /// colours and images are kept apart as a form page and stay out of the
    /// body.
    /// </summary>
    private void FindFormPages()
    {
        string? probe = Environment.GetEnvironmentVariable("TORSALIO_FORMS");
        foreach (PageInfo pi in _pages)
        {
            if (pi.Drawn) continue;
            List<FormRow> rows = FormRowsOf(pi);
            bool form = IsForm(pi, rows, out string why);
            // A failure to write the trace is swallowed so that it never stops the import.
            if (probe is { Length: > 0 })
                try
                {
                    File.AppendAllText(probe,
                        $"page {pi.Index + 1}\t{(form ? "FORM" : "text")}\t{why}\n");
                }
                catch { }
            if (!form) continue;

            // The lists are copied, so clearing the page's own lists afterwards leaves the form
            // page's intact.
            _forms[pi.Index] = new FormPage
            {
                Rows = rows,
                // The rules of the page as drawn are the lines to fill in.
                Rules = pi.Rules.Where(r => r.Horizontal).ToList(),
                RuleColors = pi.RuleColors.ToList(),
                Images = pi.Images.ToList(),
                Left = rows.SelectMany(r => r.Segs).Min(s => s.Left),
                Right = rows.SelectMany(r => r.Segs).Max(s => s.Right),
                Top = rows.Max(r => r.Baseline + Ascent * r.Size),
                Bottom = rows.Min(r => r.Baseline - Descent * r.Size),
            };
            // The form page has taken these over; left on the page they
            // would be extracted a second time.
            pi.Images.Clear();
            pi.Rules.Clear();
            pi.RuleColors.Clear();
            pi.BarColors.Clear();
            pi.Fills.Clear();
        }
    }

    /// <summary>
    /// When there are form pages and the body has no lines of its own, the
    /// margins are measured on the forms' ink and rules, and the body face and
    /// size are the ones most of the forms' letters are in.
    /// </summary>
    private void FormMarginsAndType()
    {
        // Body text of any length keeps the margins and type already found; forms set them only
        // when there is none.
        if (_forms.Count == 0
            || _blocks.Any(b => b.Kind == BlockKind.Text && b.Lines.Count > 0))
            return;
        double ink = _forms.Values.Min(f => f.Left), far = _forms.Values.Max(f => f.Right);
        double top = _forms.Values.Max(f => f.Top), low = _forms.Values.Min(f => f.Bottom);
        // The lowest ink is taken down to the bottom edge of the thickest rules as well.
        foreach (FormPage f in _forms.Values)
            foreach (Seg r in f.Rules)
                low = Math.Min(low, r.Pos - r.Width);
        // The ink's extent, floored to a twentieth of a point and held
        // between nine points and a third of the page.
        _mL = Math.Clamp(Math.Floor(ink * 20) / 20, 9, _pageW / 3);
        // With a 612-point page and ink ending at 590.37, the right margin is floor(432.6)/20 =
        // 21.6.
        _mR = Math.Clamp(Math.Floor((_pageW - far) * 20) / 20, 9, _pageW / 3);
        // Two points clear of the top of the first row.
        _mT = Math.Clamp(Math.Floor((_pageH - top) * 20) / 20 - 2, 9, _pageH / 3);
        // The bottom margin sits six points under the lowest ink and, unlike the others, is capped
        // at an inch.
        _mB = Math.Clamp(Math.Floor(low * 20) / 20 - 6, 9, 72);
        _mirror = false;

        var tally = new Dictionary<(string, double), int>();
        foreach (Letter l in _forms.Values.SelectMany(f => f.Rows)
                                             .SelectMany(r => r.Segs).SelectMany(s => s.Words)
                                             .SelectMany(w => w.Letters))
        {
            // Sizes are rounded to half points, so letters measured at 9.96 and 10.02 are both
            // counted as 10.
            var key = (Family(l), Math.Round(SizeOf(l) * 2) / 2);
            tally[key] = tally.TryGetValue(key, out int n) ? n + 1 : 1;
        }
        if (tally.Count > 0)
        {
            var best = tally.OrderByDescending(k => k.Value).First().Key;
            _bodyFont = best.Item1;
            _bodySize = best.Item2;
        }
        // Form rows are placed at exact heights, so the body type gets single spacing and nothing
        // after.
        _bodyMultiple = 1.0;
        _bodyAfter = 0;
    }

    /// <summary>Whether a segment's text reads as an amount or a number.</summary>
    private static bool LooksLikeAFigure(string t)
    {
        t = t.Trim();
        if (t.Length == 0 || !t.Any(char.IsDigit)) return false;
        char c = t[0];
        if (!char.IsDigit(c) &&
            c is not ('$' or '(' or '+' or ',' or '-' or '.' or '£' or '€')) return false;
        int d = t.Count(char.IsDigit), l = t.Count(char.IsLetter);
        // "$1,234.50" counts: it starts with '$', has digits, no letters and no slash.
        return d > 0 && l <= 3 && !t.Contains('/') &&
               (t.Count(ch => ch == '-') < 1 || d < 6); // 555-1234010 is a telephone number, not an amount
    }

    /// <summary>One form page, with its blanks as real positions to tab to.</summary>
    private List<Paragraph> BuildFormPage(Document doc, int page)
    {
        FormPage fp = _forms[page];
        PageInfo pi = _pages[page];
        RunFormat normal = doc.Styles.ResolveRun("Normal");
        double l = Lm(page), r = _pageW - Rm(page);
        var paras = new List<Paragraph>();

        // Every row of the form and every rule on it, from the top of the
        // page down. Each becomes a paragraph of its own, of exact height, so
        // that it lands where the form put it.
        var slots = new List<(double top, FormRow? row, Seg? rule)>();
        foreach (FormRow row in fp.Rows) slots.Add((row.Baseline, row, null));
        foreach (Seg rule in fp.Rules) slots.Add((rule.Pos, null, rule));
        // Rows are keyed by baseline and rules by position, and the page's y grows upward, so the
        // largest value is the topmost slot.
        slots.Sort((a, b) => b.top.CompareTo(a.top));

        // The space above each paragraph is what is left between the last
        // one and the place the form put this one.
        var cursor = _mT;
        foreach ((double top, FormRow? row, Seg? rule) in slots)
        {
            var p = new Paragraph { StyleId = "Normal" };
            var fop = _pageH - top; // top of this line, from the top of the page
            p.Format.SpaceAfter = 0;
            p.Format.LineSpacingRule = LineSpacingRule.Exact;
            p.Format.WidowControl = false;

            double above, after;
            if (rule.HasValue)
            {
                // Exactly as the rule is drawn: its weight, its indents and
                // its colour, as the top border of a one-point paragraph.
                Seg rl = rule.Value;
                // The weight is held between Descent and six points and rounded to a quarter
                // point, so a 3.4-point rule becomes a 3.5-point border.
                double w = Math.Round(Math.Clamp(rl.Width, Descent, 6) * 4) / 4;
                // A one-point line and a one-point mark leave the paragraph no taller than its
                // border needs.
                p.Format.LineSpacing = 1;
                p.MarkFormat = new RunFormat { FontSize = 1 };
                p.Format.TopBorderWidth = w;
                p.Format.TopBorderSpace = 0;
                // A colour belongs to the rule when its start and its midpoint both lie within a
                // point of the rule's; the first match wins, and black leaves the default border
                // colour.
                Rgb? inked = fp.RuleColors
                    .Where(c => Math.Abs(c.Item1 - rl.From) <= 1 &&
                                Math.Abs((c.Item2 + c.Item3) / 2 - (rl.From + rl.To) / 2) <= 1)
                    .Select(c => (Rgb?)c.Item4).FirstOrDefault();
                if (inked is { } ink && ink != Rgb.Black) p.Format.TopBorderColor = ink;
                p.Format.LeftIndent = Math.Round((rl.From - l) * 20) / 20;
                p.Format.RightIndent = Math.Round((r - rl.To) * 20) / 20;
                // The rule's centre is where the line is drawn, and the next
                // paragraph starts a rule's breadth after it.
                above = w / 2;
                after = w + 1;
            }
            else
            {
                FormRow formRow = row!;
                // The row's leading, to a twentieth of a point, cut to what
                // the space above it will bear, but never below 0.85 of its
                // size.
                double drawn = Math.Round(formRow.Size * 1.15 * 20) / 20,
                       room = fop - cursor;
                // A size-10 row asks for 11.5 points of leading, 9.2 of them above the baseline;
                // with only 8 points of room it gets max(10, 8.5) = 10.
                if (0.8 * drawn > room)
                    drawn = Math.Max(Math.Round(room / 0.8 * 20) / 20,
                                     Math.Round(formRow.Size * 0.85 * 20) / 20);
                p.Format.LineSpacing = drawn;
                // Four fifths of the leading is taken to stand above the baseline, which is what
                // puts the baseline on the form's.
                above = 0.8 * drawn;
                after = drawn;

                var tabs = new List<TabStop>();
                Run? last = null;
                // The text gathered so far becomes a run of the paragraph and the last one; a run
                // already placed whose format carries on starts a fresh run of the same format.
                void FlushRun(ref Run? last, ref Run? cur, ref StringBuilder sb)
                {
                    if (cur is not null && sb.Length > 0)
                    {
                        if (p.Runs.Contains(cur)) cur = new Run { Format = cur.Format.Clone() };
                        cur.Text = sb.ToString();
                        p.Runs.Add(cur);
                        last = cur;
                    }
                    sb.Clear();
                }
                for (int i = 0; i < formRow.Segs.Count; i++)
                {
                    FormSeg s = formRow.Segs[i];
                    bool figure = LooksLikeAFigure(s.Text);
                    // Only a first segment that is not a figure and starts between half a point
                    // left of the margin and a point right of it goes without a tab.
                    if (!(i == 0 && !figure && s.Left - l <= 1 && s.Left - l >= -0.5))
                    {
                        // An amount gets a right tab at its right edge, so the
                        // amounts line up; anything else a left tab at its
                        // left. A first segment at the margin needs none.
                        double at = Math.Round(((figure ? s.Right : s.Left) - l) * 20) / 20;
                        // Only the first segment can become a negative indent; later ones always
                        // get a tab stop.
                        if (i == 0 && !figure && at < 0) // the odd hanging indent
                            p.Format.LeftIndent = at;
                        else
                        {
                            // Each stop sits at least half a point past the one before, so
                            // segments that overlap on the sheet still keep their order.
                            if (tabs.Count > 0)
                                at = Math.Max(at, tabs[^1].Position + 0.5);
                            tabs.Add(new TabStop(at, figure ? TabKind.Right : TabKind.Left,
                                                 TabLeader.None));
                            // The tab takes the previous run's format so the gap is measured in
                            // the same type.
                            p.Runs.Add(Run.TabRun(last?.Format));
                        }
                    }
                    // This line exists only to give SpacesBetween the segment's baseline, size and
                    // words.
                    var wd = new Line { Page = page, Baseline = s.Baseline,
                                        Size = s.Size, Words = s.Words };
                    // Between words, as many spaces as the gap on the sheet
                    // holds; a new run wherever the letters' format changes.
                    Run? cur = null; string? key = null;
                    var sb = new StringBuilder();
                    for (int k = 0; k < s.Words.Count; k++)
                    {
                        Word wd2 = s.Words[k];
                        if (k > 0) sb.Append(' ', SpacesBetween(wd, s.Words[k - 1], wd2));
                        foreach (Letter let in wd2.Letters)
                        {
                            RunFormat fmt = FormatOf(let, pi, normal, out string fkey);
                            // The text gathered so far goes to FlushRun before a run with a new format
                            // starts.
                            if (key != fkey)
                            {
                                FlushRun(ref last, ref cur, ref sb);
                                cur = new Run { Format = fmt };
                                key = fkey;
                            }
                            foreach (char c in let.Value)
                                if (c != '\u00AD' && !char.IsControl(c)) sb.Append(c);
                        }
                    }
                    FlushRun(ref last, ref cur, ref sb);
                }
                if (tabs.Count > 0) p.Format.Tabs = tabs;
                // The paragraph mark takes the last run's format, so the line
                // is measured in the row's own type.
                if (p.Runs.Count > 0)
                    p.MarkFormat = p.Runs[^1].Format.Clone();
            }
            // The space before is never negative, so a row that the form set closer than the
            // leading allows is pushed down rather than up, and the cursor always advances by the
            // space before plus the line's own depth. With the cursor at 72, a line top at 100 and
            // 9.2 above it, 18.8 goes before and the cursor moves to 102.3.
            double before = Math.Max(0, Math.Round((fop - above - cursor) * 20) / 20);
            p.Format.SpaceBefore = before;
            cursor += before + after;
            paras.Add(p);
        }
        // A form page with no rows or rules still yields one paragraph, which the images are
        // anchored to.
        if (paras.Count == 0)
            paras.Add(new Paragraph { StyleId = "Normal" });

        // The form's own images, behind the text, where the page put them.
        foreach (IPdfImage im in fp.Images)
        {
            ImageData? data = Decode(im, AltOf(pi, im));
            if (data is null) { _undecoded++; continue; }
            // Images hang from the first paragraph but are placed against the page, so the text
            // flow does not move them.
            paras[0].Frames.Add(new FloatingFrame
            {
                Kind = FrameKind.Picture, Image = data,
                Width = data.WidthPt, Height = data.HeightPt,
                HRef = FrameRef.Page, HOffset = Math.Round((im.Bounds.Left - pi.OX) * 20) / 20,
                VRef = FrameRef.Page, VOffset = Math.Round((_pageH - (im.Bounds.Top - pi.OY)) * 20) / 20,
                Wrap = WrapKind.Behind, BehindText = true, Name = data.Description,
            });
        }
        return paras;
    }

    /// <summary>
    /// Whether a face is one of mathematics: a name with "Math" in it not
    /// followed by a lower-case letter, or one of the TeX maths families, past
    /// any six-letter subset prefix.
    /// </summary>
    internal static bool MathsFont(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return false;
        string name = raw;
        // A subset prefix is six characters and a '+', as in "ABCDEF+Name".
        if (name.IndexOf('+') == 6) name = name[7..];
        for (int i = name.IndexOf("Math", StringComparison.Ordinal); i >= 0;
             i = name.IndexOf("Math", i + 4, StringComparison.Ordinal))
            if (i + 4 >= name.Length || !char.IsLower(name[i + 4])) return true;
        foreach (string p in new[] { "CMMI", "CMSY", "CMEX", "CMBSY", "MSAM", "MSBM" })
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase) &&
                (name.Length == p.Length || !char.IsLetter(name[p.Length]) ||
                 name[p.Length] == 'B'))
                return true; // CMMIB.. is CMMI bold
        return false;
    }

    /// <summary>
    /// Boxes round the formulas among a page's glyphs: maths glyphs that
    /// overlap vertically and stand close side by side are joined, each group
    /// is widened to the glyphs around it, and it is kept only where those
    /// stand on baselines close together, as in a fraction or a script.
    /// </summary>
    internal static List<(double L, double B, double R, double T)> FormulaBoxes(
        IReadOnlyList<Glyph> glyphs)
    {
        var boxes = new List<(double, double, double, double)>();
        var seeds = Enumerable.Range(0, glyphs.Count).Where(i => glyphs[i].Maths)
                              .OrderBy(i => glyphs[i].L).ToList();
        if (seeds.Count == 0) return boxes;
        var parent = Enumerable.Range(0, seeds.Count).ToArray();
        int find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        // No seed further than two and a half times the largest maths size is looked at.
        double far = seeds.Max(i => glyphs[i].Size * 2.5);
        for (int i = 0; i < seeds.Count; i++)
        {
            Glyph a = glyphs[seeds[i]];
            for (int j = i + 1; j < seeds.Count; j++)
            {
                Glyph c = glyphs[seeds[j]];
                if (c.L > a.R + far) break;
                // Within a letter's width of each other and overlapping
                // vertically: one formula.
                bool inSeam = c.L <= a.R + Math.Max(a.Size, c.Size)
                           && Math.Min(a.T, c.T) - Math.Max(a.B, c.B) > 0;
                if (inSeam) parent[find(i)] = find(j);
            }
        }
        foreach (IGrouping<int, int> g in Enumerable.Range(0, seeds.Count).GroupBy(find))
        {
            List<Glyph> ink = g.Select(i => glyphs[seeds[i]]).ToList();
            double s = ink.Max(q => q.Size), l = ink.Min(q => q.L),
                   b = ink.Min(q => q.B), r = ink.Max(q => q.R), t = ink.Max(q => q.T);
            // Every glyph whose centre lies in or just round the group, so
            // that a fraction's numerator, bar and denominator come with it.
            List<Glyph> whole = glyphs.Where(q =>
            {
                double cx = (q.L + q.R) / 2, cy = (q.B + q.T) / 2;
                // The group is widened by 0.6 of its largest size across and 0.3 up and down when
                // gathering glyphs.
                return cx >= l - .6 * s && cx <= r + .6 * s &&
                       cy >= b - .3 * s && cy <= t + .3 * s;
            }).ToList();
            List<double> rows = whole.Select(q => q.Base).OrderBy(v => v).ToList();
            bool stack = false;
            for (int i = 1; i < rows.Count && !stack; i++)
            {
                double d = rows[i] - rows[i - 1];
                // With a size of 10, baselines 0.8 to 8.5 points apart make a stack; maths glyphs
                // all on one baseline give no box.
                stack = d > .08 * s && d < .85 * s;
            }
            if (!stack) continue;
            boxes.Add((Math.Min(l, whole.Min(q => q.L)), Math.Min(b, whole.Min(q => q.B)),
                       Math.Max(r, whole.Max(q => q.R)), Math.Max(t, whole.Max(q => q.T))));
        }
        return boxes;
    }

    /// <summary>
    /// Where the formulas on a page are, in the page's own coordinates: none
    /// unless a maths face is used on the page, and only those whose middle
    /// lies between the top and bottom margins, give or take two points.
    /// </summary>
    private List<(double l, double b, double r, double t)> FormulaPlaces(PageInfo pi)
    {
        if (Environment.GetEnvironmentVariable("TORSALIO_PDF_NOFORMULA") == "1")
            return new();
        IReadOnlyList<Letter> drawn;
        // When the page's letters cannot be read, the page simply has no formulas.
        try { drawn = pi.Page.Letters; } catch { return new(); }
        var glyphs = new List<Glyph>(drawn.Count);
        bool any = false;
        foreach (Letter let in drawn)
        {
            if (string.IsNullOrWhiteSpace(let.Value)) continue;
            double sz = SizeOf(let), baseY = let.StartBaseLine.Y - pi.OY;
            PdfRectangle g = let.GlyphRectangle;
            double gl = g.Left - pi.OX, gr = g.Right - pi.OX,
                   gb = g.Bottom - pi.OY, gt = g.Top - pi.OY;
            // A glyph box under half a point tall is replaced by one from 0.2 of the size below
            // the baseline to 0.7 above it.
            if (gt - gb < .5) { gb = baseY - .2 * sz; gt = baseY + .7 * sz; }
            if (gr - gl < .1) gr = gl + .3 * sz; // a zero-width combining mark
            string fn = let.FontName ?? "";
            any |= MathsFont(fn);
            glyphs.Add(new Glyph(fn, gl, gb, gr, gt, baseY, sz));
        }
        if (!any) return new();
        var places = FormulaBoxes(glyphs).Where(f =>
            (f.T + f.B) / 2 <= _pageH - _mT + 2 && (f.T + f.B) / 2 >= _mB - 2).ToList();
        if (places.Count > 0 &&
            Environment.GetEnvironmentVariable("TORSALIO_SHAPES") is { Length: > 0 } s)
            try
            {
                File.AppendAllText(s,
                    $"page {pi.Index + 1}\tFORMULA {places.Count}\t" +
                    string.Join(" ", places.Select(d =>
                        $"F[{d.L:0},{d.B:0} {d.R - d.L:0}x{d.T - d.B:0}]")) + "\n");
            }
            catch { }
        return places;
    }
}
