using TorsaLio.L10n;
using TorsaLio.Model;
using UglyToad.PdfPig.Rendering.Skia;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// Brings a PDF's pages into a document: the text in paragraphs, and the charts and pictures
/// as pictures, with the words they carry kept as their descriptions.
/// </summary>
internal sealed partial class PdfImport : IDisposable
{
    /// <summary>Work out which regions of each page are charts and pictures.</summary>
    private static void FindAreas(UglyToad.PdfPig.Content.Page p, PageInfo pi)
    {
        if (pi.Elems.Count == 0) return;
        var words = p.GetWords()
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .ToList();
        // The centre of every word the page carries, in the page's own coordinates.
        var centres = words.Select(w => ((w.BoundingBox.Left + w.BoundingBox.Right) / 2 - pi.OX,
                                         (w.BoundingBox.Bottom + w.BoundingBox.Top) / 2 - pi.OY))
                           .ToList();
        List<(double, double)>? textBlocks = null;
        // The drawn elements that are smaller than the page itself start the areas.
        var seeds = pi.Elems.Where(e => e.Item3 - e.Item1 < pi.W * 252 / 256 && e.Item4 - e.Item2 < pi.H * 253 / 256
            && e.Item5)
            .Select(e => (e.Item1, e.Item2, e.Item3, e.Item4)).ToList();
        // The filled shapes of the page, a shape covering the whole page left out.
        var fills = pi.Fills.Select(f => (f.Item1, f.Item2, f.Item3, f.Item4))
            .Concat(pi.Blocks.Select(f => (f.Item1, f.Item2, f.Item3, f.Item4)))
            .Where(f => !(f.Item1 <= 1 && f.Item2 <= 1 && f.Item3 >= pi.W - 1 && f.Item4 >= pi.H - 1))
            .Distinct().ToList();
        if (fills.Count >= 3 && fills.Count <= 2000)
        {
            // A set of shapes lined up beside one another, of one width or one height, that
            // differ in their other size: a bar chart's bars.
            foreach (var f in fills)
            {
                var row = fills.Where(o => Math.Abs(o.Item2 - f.Item2) <= 1.5 && Math.Abs(o.Item3 - o.Item1 - (f.Item3 - f.Item1)) <= 1.5).ToList();
                if (row.Count >= 3)
                    if (row.Max(o => o.Item4 - o.Item2) - row.Min(o => o.Item4 - o.Item2) > 3)
                        seeds.Add((row.Min(o => o.Item1), row.Min(o => o.Item2), row.Max(o => o.Item3), row.Max(o => o.Item4)));
                var col = fills.Where(o => Math.Abs(o.Item1 - f.Item1) <= 1.5 && Math.Abs(o.Item4 - o.Item2 - (f.Item4 - f.Item2)) <= 1.5).ToList();
                if (col.Count >= 3)
                    if (col.Max(o => o.Item3 - o.Item1) - col.Min(o => o.Item3 - o.Item1) > 3)
                        seeds.Add((col.Min(o => o.Item1), col.Min(o => o.Item2), col.Max(o => o.Item3), col.Max(o => o.Item4)));
            }
        }
        List<(double, double, double, double)> own = new();
        try { seeds.AddRange(JoinedBoxes(pi, own)); }
        catch { own.Clear(); }
        // A shape that covers the whole page is no area of its own.
        own.RemoveAll(s => s.Item1 <= 1 && s.Item2 <= 1 && s.Item3 >= pi.W - 1 && s.Item4 >= pi.H - 1);
        seeds = seeds.Distinct().ToList();
        if (seeds.Count == 0) return;
        var bands = new List<double[]>();      // each picture's box, the PDF's points, y up
        // A page that draws more shapes than fit in an all-pairs walk: one box around them all.
        if (seeds.Count > 4000)
            bands.Add(new[] {
                seeds.Min(s => s.Item1), seeds.Min(s => s.Item2),
                seeds.Max(s => s.Item3), seeds.Max(s => s.Item4) });
        else
        {
            var parent = Enumerable.Range(0, seeds.Count).ToArray();
            int Find(int i) => parent[i] == i ? i : (parent[i] = Find(parent[i]));
            for (int i = 0; i < seeds.Count; i++)
                for (int j = i + 1; j < seeds.Count; j++)
                    if (seeds[i].Item3 + AreaGap >= seeds[j].Item1 && seeds[j].Item3 + AreaGap >= seeds[i].Item1
                        && seeds[i].Item4 + AreaGap >= seeds[j].Item2 && seeds[j].Item4 + AreaGap >= seeds[i].Item2)
                        parent[Find(i)] = Find(j);   // bounding boxes are near one another: one chart
            foreach (var g in Enumerable.Range(0, seeds.Count).GroupBy(Find))
            {
                var g0 = g.Select(i => seeds[i]).ToList();
                var j = g0.OrderByDescending(s => (s.Item3 - s.Item1) * (s.Item4 - s.Item2)).First();
                bool uni = g0.All(s => Math.Abs(s.Item1 - j.Item1) <= 3 && Math.Abs(s.Item3 - j.Item3) <= 3
                    && Math.Abs(s.Item2 - j.Item2) <= 3 && Math.Abs(s.Item4 - j.Item4) <= 3);
                bool fr = pi.Closed.Any(k => Math.Abs(k.Item1 - j.Item1) <= .01
                    && Math.Abs(k.Item3 - j.Item3) <= .01 && Math.Abs(k.Item2 - j.Item2) <= .01
                    && Math.Abs(k.Item4 - j.Item4) <= .01);
                if (!(uni && fr) || Weight(j.Item1, j.Item2, j.Item3, j.Item4) <= 0)
                    bands.Add(new[] { g.Min(i => seeds[i].Item1), g.Min(i => seeds[i].Item2),
                                     g.Max(i => seeds[i].Item3), g.Max(i => seeds[i].Item4) });
            }
        }
        var wordObs = pi.Elems.Where(e => !e.Item5).ToList();
        foreach (var band in bands)
        {
            // A picture's box grows over the words that touch it.
            for (int iter = 0; iter < 40; iter++)
            {
                bool grew = false;
                foreach (var e in wordObs)
                {
                    // words already inside the picture: nothing to do
                    if (e.Item1 >= band[0] - .5 && e.Item3 <= band[2] + .5 && e.Item2 >= band[1] - .5 && e.Item4 <= band[3] + .5)
                        continue;
                    // words away from the picture do not belong to it
                    if (e.Item3 < band[0] - 2 || e.Item1 > band[2] + 2 || e.Item4 < band[1] - 2 || e.Item2 > band[3] + 2)
                        continue;
                    double l = Math.Min(band[0], e.Item1), b = Math.Min(band[1], e.Item2),
                           r = Math.Max(band[2], e.Item3), t2 = Math.Max(band[3], e.Item4);
                    if (Max(l, b, r, t2) <= ChartMostWords && !TakesRunningText(l, b, r, t2))
                    { band[0] = l; band[1] = b; band[2] = r; band[3] = t2; grew = true; }
                }
                if (!grew) break;
            }
        }
        for (bool merged = true; merged;)
        {
            merged = false;
            for (int i = 0; i < bands.Count && !merged; i++)
                for (int j2 = i + 1; j2 < bands.Count; j2++)
                {
                    var a = bands[i]; var b2 = bands[j2];
                    if (a[2] < b2[0] || b2[2] < a[0] || a[3] < b2[1] || b2[3] < a[1]) continue;
                    double l = Math.Min(a[0], b2[0]), bo = Math.Min(a[1], b2[1]), r = Math.Max(a[2], b2[2]), t = Math.Max(a[3], b2[3]);
                    if (Max(l, bo, r, t) > ChartMostWords || TakesRunningText(l, bo, r, t)) continue;
                    bands[i] = new[] { l, bo, r, t }; bands.RemoveAt(j2); merged = true; break;
                }
        }
        foreach (var band in bands)
        {
            if (band[2] - band[0] < 9 || band[3] - band[1] < 9)
                continue;                 // a ruling segment, an underline or a connector stub: no area of its own
            if (Max(band[0], band[1], band[2], band[3]) > ChartMostWords
                || TakesRunningText(band[0], band[1], band[2], band[3]))
            { pi.AreasLeftOut++; continue; }
            var a = new Area
            {
                L = Math.Max(0, band[0] - 2), B = Math.Max(0, band[1] - 2),
                R = Math.Min(pi.W, band[2] + 2), T = Math.Min(pi.H, band[3] + 2)
            };
            // The words inside the area, in reading order.
            var words2 = words.Where(w => a.L <= (w.BoundingBox.Left + w.BoundingBox.Right) / 2 - pi.OX
                && (w.BoundingBox.Left + w.BoundingBox.Right) / 2 - pi.OX <= a.R
                && a.B <= (w.BoundingBox.Bottom + w.BoundingBox.Top) / 2 - pi.OY
                && (w.BoundingBox.Bottom + w.BoundingBox.Top) / 2 - pi.OY <= a.T)
                .OrderByDescending(w => Math.Round(w.BoundingBox.Bottom / 4))   // rows: the reading order, not a sort by letters
                .ThenBy(w => w.BoundingBox.Left)
                .Select(w => w.Text);
            a.Words = string.Join(" ", words2);
            if (a.Words.Length > 1000) a.Words = a.Words[..1000] + "…";
            pi.Areas.Add(a);
        }

        // The words whose middles lie in a box.
        int Max(double l, double b, double r, double t)
            => centres.Count(c => c.Item1 >= l && c.Item1 <= r && c.Item2 >= b && c.Item2 <= t);
        // The letters of those words: what a frame holds by way of text.
        int Weight(double l, double b, double r, double t)
            => words.Where((w, i) => centres[i].Item1 >= l && centres[i].Item1 <= r && centres[i].Item2 >= b && centres[i].Item2 <= t)
                .Sum(w => w.Text.Length);
        // Whether a box would take in running text: two or more lines of prose (five words or
        // more across at least a third of the page) have their middles in it.
        bool TakesRunningText(double l, double b, double r, double t)
        {
            if (textBlocks is null)
            {
                textBlocks = new();
                foreach (var row in words.GroupBy(w => Math.Round((w.BoundingBox.Bottom - pi.OY) / 2)))
                {
                    var ws = row.ToList();
                    double wl = ws.Min(w => w.BoundingBox.Left) - pi.OX, wr = ws.Max(w => w.BoundingBox.Right) - pi.OX;
                    if (ws.Count >= 5 && wr - wl >= pi.W / 3)
                        textBlocks.Add(((wl + wr) / 2, ws.Average(w => (w.BoundingBox.Bottom + w.BoundingBox.Top) / 2) - pi.OY));
                }
            }
            return textBlocks.Count(c => c.Item1 >= l && c.Item1 <= r && c.Item2 >= b && c.Item2 <= t) >= 2;
        }
    }

    /// <summary>Rules drawn into one figure: straight segments that meet end to end or cross,
    /// with no word among them, as in a diagram of lines and arrows. Each group of three or
    /// more is a seed of its own; a group that closes on itself is also listed in own.</summary>
    private static List<(double, double, double, double)> JoinedBoxes(PageInfo pi, List<(double, double, double, double)> own)
    {
        var result = new List<(double, double, double, double)>();
        var rules = pi.Rules;
        if (rules.Count < 3 || rules.Count > 2000) return result;
        var parent = Enumerable.Range(0, rules.Count).ToArray();
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        (double L, double B, double R, double T) BoxOf(Seg s) => s.Horizontal ? (s.From, s.Pos, s.To, s.Pos) : (s.Pos, s.From, s.Pos, s.To);
        for (int i = 0; i < rules.Count; i++)
            for (int j = i + 1; j < rules.Count; j++)
            {
                var a = BoxOf(rules[i]); var c = BoxOf(rules[j]);
                if (a.L <= c.R + 1.5 && c.L <= a.R + 1.5 && a.B <= c.T + 1.5 && c.B <= a.T + 1.5)
                    parent[Find(i)] = Find(j);
            }
        var letters = pi.Page.Letters.Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => ((x.GlyphRectangle.Left + x.GlyphRectangle.Right) / 2 - pi.OX, (x.GlyphRectangle.Bottom + x.GlyphRectangle.Top) / 2 - pi.OY))
            .ToList();
        foreach (var g in Enumerable.Range(0, rules.Count).GroupBy(Find))
        {
            var segs = g.Select(i => rules[i]).ToList();
            if (segs.Count < 3) continue;
            double l = segs.Min(s => BoxOf(s).L), b = segs.Min(s => BoxOf(s).B),
                   r = segs.Max(s => BoxOf(s).R), t = segs.Max(s => BoxOf(s).T);
            if (r - l < AreaLeastSide || t - b < AreaLeastSide) continue;
            // Rules around or between words are a table's or a box's, not a drawing.
            if (letters.Any(c => c.Item1 >= l && c.Item1 <= r && c.Item2 >= b && c.Item2 <= t)) continue;
            result.Add((l, b, r, t));
            if (segs.Any(s => s.Horizontal) && segs.Any(s => !s.Horizontal)) own.Add((l, b, r, t));
        }
        return result;
    }

    /// <summary>Whether the box l..r, b..t lies wholly inside the area.</summary>
    private static bool Inside(Area a, double l, double b, double r, double t)
        => l >= a.L && r <= a.R && b >= a.B && t <= a.T;

    /// <summary>Put each page's areas in place: the rules, fills, pictures and letters that lie
    /// inside an area are dropped, since the area comes out as a picture of its own.</summary>
    private void ApplyAreas()
    {
        foreach (var pi in _pages)
        {
            if (pi.Drawn || _forms.ContainsKey(pi.Index))
            {   // A page whose writing is one picture keeps it whole.
                pi.Areas.Clear();
                pi.AreasLeftOut = 0;
                continue;
            }
            if (pi.Areas.Count == 0) continue;
            pi.Rules.RemoveAll(s => pi.Areas.Any(ar => Inside(ar, s.X, s.Y, s.X, s.Y)));
            pi.RuleColors.RemoveAll(r => pi.Areas.Any(ar => Inside(ar, r.Item1, r.Item2, r.Item1, r.Item2)));
            pi.BarColors.RemoveAll(b => pi.Areas.Any(ar => Inside(ar, b.Item1, b.Item2, b.Item1, b.Item2)));
            pi.Fills.RemoveAll(f => pi.Areas.Any(ar => Inside(ar, f.Item1, f.Item2, f.Item3, f.Item4)));
            pi.Images.RemoveAll(im => pi.Areas.Any(ar => Inside(ar, im.Bounds.Left, im.Bounds.Bottom,
                                                  im.Bounds.Right, im.Bounds.Top)));
            // The letters of a paragraph on this page alone that lie in an area are the area's.
            foreach (var p in _blocks)
                if (p.Page == pi.Index && p.LastPage == pi.Index && p.Letters.Count > 0)
                    for (int k = p.Letters.Count - 1; k >= 0; k--)
                    {
                        var g = p.Letters[k].GlyphRectangle;   // the PDF's own coordinates, y up
                        if (!pi.Areas.Any(a => a.L <= (g.Left + g.Right) / 2 - pi.OX && (g.Left + g.Right) / 2 - pi.OX <= a.R
                            && a.B <= (g.Bottom + g.Top) / 2 - pi.OY && (g.Bottom + g.Top) / 2 - pi.OY <= a.T)) continue;
                        p.Letters.RemoveAt(k);
                        if (k < p.LetterPages.Count) p.LetterPages.RemoveAt(k);
                    }
        }
    }

    /// <summary>Paint a region of a page as a picture.</summary>
    private ImageData? PaintArea(PageInfo pi, Area a)
    {
        if (_path == null) return null;
        try
        {
            if (_bitmapPage != pi.Index || _bitmap == null)
            {
                try { _bitmap?.Dispose(); } catch { }
                _bitmap = null; _bitmapPage = -1;
                if (_painter == null)
                {
                    _painter = UglyToad.PdfPig.PdfDocument.Open(_path!,
                        UglyToad.PdfPig.Rendering.Skia.SkiaRenderingParsingOptions.Instance);
                    _painter.AddSkiaPageFactory();
                }
                float scale = (float)Math.Min(150.0 / 72.0,
                    5400.0 / Math.Max(1.0, Math.Max(pi.W, pi.H)));
                _bitmap = _painter.GetPageAsSKBitmap(pi.Index + 1, scale, SkiaSharp.SKColors.White);
                if (_bitmap == null) return null;
                _bitmapPage = pi.Index;
            }
            double kx = _bitmap.Width / pi.W, ky = _bitmap.Height / pi.H;
            int l = (int)Math.Clamp(Math.Floor(a.L * kx), 0, _bitmap.Width);
            int r = (int)Math.Clamp(Math.Ceiling(a.R * kx), 0, _bitmap.Width);
            int t = (int)Math.Clamp(Math.Floor((pi.H - a.T) * ky), 0, _bitmap.Height);
            int b = (int)Math.Clamp(Math.Ceiling((pi.H - a.B) * ky), 0, _bitmap.Height);
            if (r - l < 8 || b - t < 8) return null;
            using var sub = new SkiaSharp.SKBitmap();
            if (!_bitmap.ExtractSubset(sub, new SkiaSharp.SKRectI(l, t, r, b))) return null;
            using var image = SkiaSharp.SKImage.FromBitmap(sub);
            using var png = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            if (png == null || png.Size < 64) return null;
            return new ImageData
            {
                Bytes = png.ToArray(), ContentType = "image/png",
                // Rounded to a twentieth of a point.
                WidthPt = Math.Round((a.R - a.L) * 20) / 20,
                HeightPt = Math.Round((a.T - a.B) * 20) / 20,
                Description = a.Words.Length > 0
                    ? L.T("A part of page {0} of the PDF, kept as a picture. The words in it: {1}", pi.Index + 1, a.Words)
                    : L.T("A part of page {0} of the PDF, kept as a picture.", pi.Index + 1)
            };
        }
        catch { return null; }
    }

    /// <summary>Let go of the loaded pages and the paint of one.</summary>
    public void Dispose()
    {
        try { _painter?.Dispose(); } catch { }
        _painter = null;
        try { _bitmap?.Dispose(); } catch { }
        _bitmap = null; _bitmapPage = -1;
    }

    /// <summary>Paint a whole page as a picture, for the pages the writing could not be worked
    /// out from: a scanned page, a page drawn by a program the flows are not understood from,
    /// a printout with no text writing in it. A JPEG where the picture is very large.</summary>
    private ImageData? Paint(PageInfo pi, double ppi = 150)
    {
        if (_path == null) return null;
        try
        {
            if (_painter == null)
            {
                _painter = UglyToad.PdfPig.PdfDocument.Open(_path,
                    UglyToad.PdfPig.Rendering.Skia.SkiaRenderingParsingOptions.Instance);
                _painter.AddSkiaPageFactory();
            }
            double big = Math.Max(pi.W, pi.H);   // points; cap the longest side
            float scale = (float)Math.Min(ppi / 72.0, 5400.0 / Math.Max(1.0, big));
            using var bmp = _painter.GetPageAsSKBitmap(pi.Index + 1, scale, SkiaSharp.SKColors.White);
            if (bmp == null || bmp.Width < 8 || bmp.Height < 8) return null;
            bool jpg = (long)bmp.Width * bmp.Height > 6_000_000;
            using var image = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = jpg ? image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 92)
                                 : image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            if (data == null || data.Size < 64) return null;
            string words = "";
            try { words = string.Join(" ", pi.Page.GetWords().Select(w => w.Text)); } catch { }
            if (words.Length > 2000) words = words[..2000] + "…";
            return new ImageData
            {
                Bytes = data.ToArray(),
                ContentType = jpg ? "image/jpeg" : "image/png",
                WidthPt = Math.Round(pi.W * 20) / 20, HeightPt = Math.Round(pi.H * 20) / 20,
                Description = words.Length > 0 ? L.T("Page {0} of the PDF, shown as a picture. The text on it: {1}", pi.Index + 1, words)
                                               : L.T("Page {0} of the PDF, shown as a picture.", pi.Index + 1)
            };
        }
        catch { return null; }
    }

    private static TorsaLio.Model.FloatingFrame PageFrame(ImageData img) => new()
    {
        Kind = TorsaLio.Model.FrameKind.Picture, Image = img,
        Width = img.WidthPt, Height = img.HeightPt,
        HRef = TorsaLio.Model.FrameRef.Page, HOffset = 0,
        VRef = TorsaLio.Model.FrameRef.Page, VOffset = 0,
        Wrap = TorsaLio.Model.WrapKind.Behind, BehindText = true, Name = img.Description
    };
}
