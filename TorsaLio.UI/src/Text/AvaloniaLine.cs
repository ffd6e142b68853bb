using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Text;

/// <summary>
/// A FormattedLine over an Avalonia TextLine (which is single-line — we
/// format per-line ourselves, using TextLine.Length for breaks). Sub-glyph(ish)
/// position via GetDistanceFromCharacterHit.
/// </summary>
public sealed class AvaloniaLine : FormattedLine
{
    public TextLine Line { get; }
    /// <summary>
    /// The two constructors fill different fields: the pieces constructor never sets Right, and the
    /// other never sets Pieces. Whether Pieces is null chooses the tab-row path in Draw, the offset
    /// and distance mapping, and Bounds.
    /// </summary>
    public TextLine? Right { get; }
    public IReadOnlyList<TabPiece>? Pieces { get; }
    /// <summary>
    /// -1 means no hyphen; any value of 0 or more adds the synthetic '-' span.
    /// </summary>
    public int HyphenAt { get; } = -1;

    /// <summary>
    /// Width reaches the right edge of the furthest piece, and Height and Baseline take the largest
    /// piece, so every piece fits one shared baseline.
    /// </summary>
    public AvaloniaLine(TextLine line, int start, int length, bool isLast, double xOffset, ParagraphSource src, IReadOnlyList<TabPiece> pieces)
    {
        Line = line;
        Pieces = pieces;
        Start = start;
        Length = length;
        IsLast = isLast;
        XOffset = xOffset;
        Width = line.Width;
        Height = line.Height;
        Baseline = line.Baseline;
        foreach (var piece in pieces)
        {
            Width = Math.Max(Width, piece.X + piece.Line.Width);
            Height = Math.Max(Height, piece.Line.Height);
            Baseline = Math.Max(Baseline, piece.Line.Baseline);
        }
        var spans = BuildSpans(src);
        foreach (var piece in pieces)
            if (piece.Leader != null && piece.LeaderText is { Length: > 0 } && piece.LeaderFormat is ResolvedRunFormat lf)
                spans.Add(new PositionedSpan(-1, piece.LeaderText, lf, piece.LeaderX, piece.Leader.Width, RunKind.Text, null));
        Spans = spans;
    }

    // Right-tab split: the line's text up to the tab, then the right group
    // painted at RightX (offsets cover both).
    public int RightStart { get; }
    public double RightX { get; }
    // Leader rendered (dotted fill) in the gap before the right group.
    public TextLine? Leader { get; }
    public double LeaderX { get; }

    public TextLine? Label { get; private set; }
    public double LabelX { get; private set; }
    public int LabelLength { get; private set; }

    /// <summary>Attach a numbering label drawn in front of the line and
    /// rebuild the spans so clicks and the caret land in the rendered row.</summary>
    public void AttachLabel(TextLine label, double labelX, int labelLength, ParagraphSource src)
    {
        Label = label;
        LabelX = labelX;
        LabelLength = labelLength;
        var spans = BuildSpans(src);
        // Keep the synthetic spans (leader, hyphen: Start < 0) after the
        // rebuilt source spans.
        spans.AddRange(Spans.Where(sp => sp.Start < 0));
        Spans = spans;
    }

    public AvaloniaLine(TextLine line, int start, int length, bool isLast, double xOffset, ParagraphSource src,
        TextLine? right = null, int rightStart = 0, double rightX = 0, TextLine? leader = null, double leaderX = 0, string? leaderText = null, ResolvedRunFormat? leaderFormat = null, int hyphenAt = -1)
    {
        Line = line;
        Right = right;
        RightStart = rightStart;
        RightX = rightX;
        Leader = leader;
        LeaderX = leaderX;
        HyphenAt = hyphenAt;
        Start = start;
        Length = length;
        IsLast = isLast;
        XOffset = xOffset;
        // With a right group, the line ends where that group ends, at RightX + right.Width.
        Width = right == null ? line.Width : rightX + right.Width;
        Height = Math.Max(line.Height, right?.Height ?? 0);
        Baseline = Math.Max(line.Baseline, right?.Baseline ?? 0);
        var spans = BuildSpans(src);
        if (leader != null && leaderText is { Length: > 0 } && leaderFormat is ResolvedRunFormat lf)
            spans.Add(new PositionedSpan(-1, leaderText, lf, leaderX, leader.Width, RunKind.Text, null));
        // A tab's leader marks, where its stop has them, as a span of their own, so the writers
        // that print a line's spans (PDF, XPS) set them where the screen draws them, and in their
        // reading place, before the text after the tab.
        double pen = line.Start;
        int at = start;
        foreach (var run in line.TextRuns)
        {
            if (run is AvaloniaLineFormatter.TabRun tab && tab.Leader() is { } marks)
            {
                double w = marks.Set.WidthIncludingTrailingWhitespace;
                var tf = src.Spans.FirstOrDefault(ss => at >= ss.Start && at < ss.Start + ss.Text.Length)?.Format ?? src.DefaultFormat;
                int after = spans.FindIndex(sp => sp.X > pen);
                spans.Insert(after < 0 ? spans.Count : after, new PositionedSpan(-1, marks.Text, tf, pen + tab.Size.Width - w, w, RunKind.Text, null));
            }
            if (run is DrawableTextRun drawn) pen += drawn.Size.Width;
            at += run.Length;
        }
        if (hyphenAt >= 0)
        {
            // Hyphenation split the word: the visible '-' belongs to the line
            // so the caret/clicks/hit-test land after it; it takes the format
            // of the character before the break.
            var hx = line.GetDistanceFromCharacterHit(new CharacterHit(hyphenAt, 0));
            var hf = src.DefaultFormat;
            foreach (var ss in src.Spans)
                if (hyphenAt - 1 >= ss.Start && hyphenAt - 1 < ss.Start + ss.Text.Length) { hf = ss.Format; break; }
            spans.Add(new PositionedSpan(-2, "-", hf, hx, Math.Max(0, line.Width - hx), RunKind.Text, null));
        }
        Spans = spans;
    }

    public void Draw(DrawingContext ctx, Point origin)
    {
        if (Pieces != null)
        {
            // Tab-delimited row: each piece alone, on a shared baseline.
            var p0 = new Point(origin.X, origin.Y + (Baseline - Line.Baseline));
            Line.Draw(ctx, p0);
            DrawGradients(ctx, Line, p0);
            foreach (var piece in Pieces)
            {
                // The leader filling the gap in front of this piece.
                if (piece.Leader != null)
                    piece.Leader.Draw(ctx, new Point(origin.X + piece.LeaderX, origin.Y + (Baseline - piece.Leader.Baseline)));
                var p = new Point(origin.X + piece.X, origin.Y + (Baseline - piece.Line.Baseline));
                piece.Line.Draw(ctx, p);
                DrawGradients(ctx, piece.Line, p);
            }
            // Underlines are stroked after all text so they sit on top of the glyphs.
            DrawUnderlines(ctx, origin);
            return;
        }
        Line.Draw(ctx, origin);
        DrawGradients(ctx, Line, origin);
        if (Label != null)
            Label.Draw(ctx, new Point(origin.X + LabelX, origin.Y + (Baseline - Label.Baseline)));
        if (Leader != null)
            Leader.Draw(ctx, new Point(origin.X + LeaderX, origin.Y + (Baseline - Leader.Baseline)));
        if (Right != null)
        {
            var p = new Point(origin.X + RightX, origin.Y + (Baseline - Right.Baseline));
            Right.Draw(ctx, p);
            DrawGradients(ctx, Right, p);
        }
        DrawUnderlines(ctx, origin);
    }

    /// <summary>Underlines: strokes under the line's spans as the underline
    /// geometry groups them, in solid, dotted, dashed, wavy and double
    /// styles.</summary>
    private void DrawUnderlines(DrawingContext ctx, Point origin)
    {
        foreach (var u in UnderlineGeometry.Strokes(Spans, 0, Spans.Count))
        {
            // On screen a stroke never thins below one unit, so anti-aliasing cannot fade it to grey.
            var w = UnderlineGeometry.Weight(u, 1.0);
            var baseline = Baseline;
            // Superscript and subscript strokes follow the shifted baseline.
            if (u.Vertical == VerticalPosition.Superscript) baseline -= u.DeclaredSize * 0.33;
            else if (u.Vertical == VerticalPosition.Subscript) baseline += u.DeclaredSize * 0.15;
            // The stroke sits 0.11 of the declared size below the baseline, or 0.65 of that for
            // shifted text. At size 12: 1.32 below the baseline; a superscript is raised 3.96 and
            // then lowered 0.858.
            var y = origin.Y + baseline + u.DeclaredSize * (u.Vertical != VerticalPosition.Normal ? 0.65 : 1.0) * 0.11;
            // Color.FromRgb drops any alpha, so underlines are always opaque.
            var pen = new Pen(new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromRgb(u.Colour.R, u.Colour.G, u.Colour.B)), w);
            if (UnderlineStyles.IsDotted(u.Style)) pen.DashStyle = new DashStyle([1.0, 1.0], 0);
            else if (u.Style == "dotDash") pen.DashStyle = new DashStyle([3.0, 1.0, 1.0, 1.0], 0);
            else if (u.Style == "dotDotDash") pen.DashStyle = new DashStyle([3.0, 1.0, 1.0, 1.0, 1.0, 1.0], 0);
            else if (UnderlineStyles.IsDashed(u.Style)) pen.DashStyle = new DashStyle([3.0, 1.0], 0);
            var x0 = origin.X + u.X0;
            var x1 = origin.X + u.X1;
            if (UnderlineStyles.IsWave(u.Style))
            {
                // Wavy underline: a polyline through the computed wave points.
                var pts = UnderlineGeometry.WavePoints(x0, x1, y, w);
                // Fewer than two points, for example a zero-width stroke, draws no wave.
                if (pts.Count >= 2)
                {
                    var g = new StreamGeometry();
                    using (var gc = g.Open())
                    {
                        gc.BeginFigure(new Point(pts[0].X, pts[0].Y), false);
                        for (int i = 1; i < pts.Count; i++)
                            gc.LineTo(new Point(pts[i].X, pts[i].Y));
                        gc.EndFigure(false);
                    }
                    ctx.DrawGeometry(null, pen, g);
                    if (u.Double)
                    {
                        // Double wave: a second wave below the first.
                        var g2 = new StreamGeometry();
                        using (var gc = g2.Open())
                        {
                            // The second wave sits 3 pen widths lower. Straight double lines use
                            // 2.2, because a wave needs more room.
                            gc.BeginFigure(new Point(pts[0].X, pts[0].Y + 3 * w), false);
                            for (int i = 1; i < pts.Count; i++)
                                gc.LineTo(new Point(pts[i].X, pts[i].Y + 3 * w));
                            gc.EndFigure(false);
                        }
                        ctx.DrawGeometry(null, pen, g2);
                    }
                }
            }
            else
            {
                ctx.DrawLine(pen, new Point(x0, y), new Point(x1, y));
                if (u.Double) ctx.DrawLine(pen, new Point(x0, y + 2.2 * w), new Point(x1, y + 2.2 * w));
            }
        }
    }

    /// <summary>
    /// Text gradients: paint each gradient-carrying glyph run of
    /// <paramref name="line"/> with a brush fitted to the gradient axis of the
    /// whole neighbourhood of consecutive runs sharing that gradient, so the
    /// stops flow unbroken across them. Runs with a vertical shift are
    /// repainted shifted in their solid colour.
    /// </summary>
    internal static void DrawGradients(DrawingContext ctx, TextLine line, Point origin)
    {
        var runs = line.TextRuns;
        bool any = false;
        foreach (var tr in runs)
            if (tr is ShapedTextRun srp
                && ((srp.Properties is IGradientRun g && g.Gradient != null)
                    || (srp.Properties is IShiftedRun sh && sh.Shift != 0)))
            { any = true; break; }
        // Line.Draw has already painted every run, so this pass only paints over; skip it when no
        // run carries a gradient or a shift.
        if (!any) return;

        // Lay out the shaped spans by advance (glyph runs are non-overlapping)
        // with their x-extents.
        var shaped = new List<(ShapedTextRun run, double x)>();
        // Start from the line's own x start, and let every drawable run advance the pen even when
        // it is not collected, so the glyph runs get their true x.
        double pen = origin.X + line.Start;
        foreach (var tr in runs)
        {
            if (tr is ShapedTextRun srp)
            {
                shaped.Add((srp, pen));
                pen += srp.Size.Width;
            }
            else if (tr is DrawableTextRun dr)
            {
                pen += dr.Size.Width;
            }
        }

        int i = 0;
        while (i < shaped.Count)
        {
            var g = (shaped[i].run.Properties as IGradientRun)?.Gradient;
            if (g == null)
            {
                // Baseline shift: repaint the glyph run shifted vertically
                // (positive = up).
                if (shaped[i].run.Properties is IShiftedRun sh && sh.Shift != 0)
                {
                    var (drs, ddx) = shaped[i];
                    // Align the run's baseline to the line's, then subtract the shift so a
                    // positive value goes up.
                    double shy = origin.Y + (line.Baseline - drs.Baseline) - sh.Shift;
                    using (ctx.PushTransform(Matrix.CreateTranslation(ddx, shy)))
                        ctx.DrawGlyphRun(new Avalonia.Media.Immutable.ImmutableSolidColorBrush(sh.Solid), drs.GlyphRun);
                }
                i++;
                continue;
            }
            int j = i;
            // Extend over consecutive shaped runs whose gradient is equal, so one axis covers the
            // whole group.
            while (j + 1 < shaped.Count && Equals((shaped[j + 1].run.Properties as IGradientRun)?.Gradient, g))
                j++;
            double nx0 = shaped[i].x;
            double nx1 = shaped[j].x + shaped[j].run.Size.Width;
            double cy = origin.Y;
            // Kept at least 1 so the axis has height for an empty line.
            double ch = Math.Max(1, line.Height);
            var (ax0, ay0, ax1, ay1) = g.Axis(nx0, cy, nx1 - nx0, ch);
            for (int k = i; k <= j; k++)
            {
                var (sp, sx) = shaped[k];
                double gy = origin.Y + (line.Baseline - sp.Baseline);
                // The brush points are relative to this run's own box, so the absolute axis is
                // converted per run. With the axis from x=100 to 300 and a run at 200 of width 50,
                // the points become -2 and 2. The 0.01 floor keeps the divisions finite.
                double w2 = Math.Max(0.01, sp.Size.Width);
                double h2 = Math.Max(0.01, sp.Size.Height);
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint((ax0 - sx) / w2, (ay0 - gy) / h2, RelativeUnit.Relative),
                    EndPoint = new RelativePoint((ax1 - sx) / w2, (ay1 - gy) / h2, RelativeUnit.Relative),
                };
                foreach (var gs in g.Stops)
                    brush.GradientStops.Add(new GradientStop(Color.FromRgb(gs.Colour.R, gs.Colour.G, gs.Colour.B), gs.Position));
                using (ctx.PushTransform(Matrix.CreateTranslation(sx, gy)))
                    ctx.DrawGlyphRun(brush, sp.GlyphRun);
            }
            i = j + 1;
        }
    }

    private List<PositionedSpan> BuildSpans(ParagraphSource src)
    {
        var list = new List<PositionedSpan>();
        int lineEnd = Start + Length;
        foreach (var ss in src.Spans)
        {
            // Clip the source span to the offsets this line covers.
            int s = Math.Max(ss.Start, Start), e = Math.Min(ss.Start + ss.Text.Length, lineEnd);
            if (e <= s) continue;
            if (ss.Kind is RunKind.Tab) continue; // single-glyph runs: the hit is the caret hit anyway
            if (ss.Shown != null)
            {
                // A field's rendered result: carets map into it via the
                // result's own cluster map.
                if (s != ss.Start) continue;
                double rx = DistanceFromOffset(s);
                var tl = AvaloniaLineFormatter.ShownFieldRun.LineOf(ss.Shown, ss.ShownText ?? "", ss.Format);
                foreach (var rs in ss.Shown)
                {
                    double a = tl.GetDistanceFromCharacterHit(new CharacterHit(rs.Start, 0));
                    double b = tl.GetDistanceFromCharacterHit(new CharacterHit(rs.Start + rs.Text.Length, 0));
                    list.Add(new PositionedSpan(s, rs.Text, rs.Format, rx + a, Math.Max(0, b - a), RunKind.Text, null));
                }
                continue;
            }
            if (ss.IsLabel)
            {
                // The whole choice is clickable (caret/selection anchor at
                // its measured start).
                double lx = DistanceFromOffset(s);
                // The alternate content occupies a single offset, so its width is the advance from
                // s to s+1.
                double le = DistanceFromOffset(s + 1);
                list.Add(new PositionedSpan(s, ss.Label ?? "", ss.Format, lx, Math.Max(0, le - lx), RunKind.Text, null));
                continue;
            }
            if (ss.Kind == RunKind.Image && ss.Image is ImageData id)
            {
                // An inline image is one object character; its hit box is its
                // advance, or the image width where the line gives it none.
                double px0 = DistanceFromOffset(s);
                double px1 = DistanceFromOffset(s + 1);
                // Example: an advance of 0 with WidthPt 40 gives a 40-wide hit box.
                double iw = px1 - px0 > 0.01 ? px1 - px0 : id.WidthPt;
                list.Add(new PositionedSpan(s, "\uFFFC", ss.Format, px0, iw, RunKind.Image, id, id.HeightPt));
                continue;
            }
            // After a word, i is set to its end and then incremented, which skips the gap that
            // ended it.
            for (int i = s; i < e; i++)
            {
                if (IsGap(src.Text[i])) continue;
                int w = i; while (w < e && !IsGap(src.Text[w])) w++;
                double x0 = DistanceFromOffset(i), x1 = DistanceFromOffset(w);
                // The gap(s) after the word belong to it for hit-testing.
                int we = w; while (we < e && src.Text[we] == ' ') we++;
                list.Add(new PositionedSpan(i, src.Text.Substring(i, we - i), ss.Format, x0, Math.Max(0, x1 - x0), RunKind.Text, null));
                i = w;
            }
        }
        return list;
    }

    // ' ', '\t' and '\n' are gaps for word finding.
    private static bool IsGap(char c) => c is ' ' or '\t' or '\n';

    public override double DistanceFromOffset(int offset)
    {
        if (Pieces != null)
        {
            int mainEnd0 = Start + Line.Length;
            if (offset <= mainEnd0 && (Pieces.Count == 0 || offset < Pieces[0].Start))
                return Line.GetDistanceFromCharacterHit(new CharacterHit(Math.Min(offset, mainEnd0), 0));
            foreach (var p in Pieces)
            {
                // An offset that falls in the gap before a piece maps to the piece's left edge.
                if (offset < p.Start) return p.X;
                if (offset <= p.Start + p.Length) return p.X + p.Line.GetDistanceFromCharacterHit(new CharacterHit(offset, 0));
            }
            var last = Pieces[^1];
            return last.X + last.Line.Width;
        }
        if (Label != null && offset <= LabelLength)
            return LabelX + Label.GetDistanceFromCharacterHit(new CharacterHit(Math.Min(offset, LabelLength - 1), offset >= LabelLength ? 1 : 0));
        if (Right != null && offset >= RightStart)
            return RightX + Right.GetDistanceFromCharacterHit(new CharacterHit(offset, 0));
        // The tab slot just before the right group sits at RightX.
        if (Right != null && offset >= RightStart - 1)
            return RightX;
        return Line.GetDistanceFromCharacterHit(new CharacterHit(offset, 0));
    }

    public override int OffsetFromDistance(double x)
    {
        if (Pieces != null)
        {
            double splitAt = Line.Width;
            // Anything up to the main line's width resolves in the main line, clamped to its last
            // offset.
            if (Pieces.Count == 0 || x <= splitAt)
            {
                var h0 = Line.GetCharacterHitFromDistance(x);
                return Math.Min(h0.FirstCharacterIndex + h0.TrailingLength, Start + Line.Length);
            }
            for (int i = 0; i < Pieces.Count; i++)
            {
                var p = Pieces[i];
                // A caret/click in the leader gap before this piece: snap to
                // whichever side is closer.
                if (x < p.X)
                {
                    double prevEnd = i == 0 ? splitAt : Pieces[i - 1].X + Pieces[i - 1].Line.Width;
                    int prevOff = i == 0 ? Start + Line.Length : Pieces[i - 1].Start + Pieces[i - 1].Length;
                    // In a gap, the nearer edge wins; a tie goes to the piece's start.
                    return x - prevEnd < p.X - x ? prevOff : p.Start;
                }
                // The last piece also takes every x beyond its right edge.
                if (x <= p.X + p.Line.Width || i == Pieces.Count - 1)
                {
                    var h = p.Line.GetCharacterHitFromDistance(x - p.X);
                    return Math.Min(h.FirstCharacterIndex + h.TrailingLength, p.Start + p.Length);
                }
            }
        }
        // Only clicks left of x=0 are sent to the label.
        if (Label != null && x < 0)
        {
            var lh = Label.GetCharacterHitFromDistance(x - LabelX);
            return Math.Min(lh.FirstCharacterIndex + lh.TrailingLength, LabelLength);
        }
        // A click from just before the right group on hits into the group.
        if (Right != null && x >= RightX - 2)
        {
            var rh = Right.GetCharacterHitFromDistance(x - RightX);
            return rh.FirstCharacterIndex + rh.TrailingLength;
        }
        var h2 = Line.GetCharacterHitFromDistance(x);
        return h2.FirstCharacterIndex + h2.TrailingLength;
    }

    public override IReadOnlyList<(double, double)> Bounds(int start, int length)
    {
        var list = new List<(double X, double W)>();
        // Return no rectangles for an empty or negative range.
        if (length <= 0) return list;
        int end = start + length;
        if (Pieces != null)
        {
            // Tab-delimited row: highlight through the leader gaps.
            int me = Start + Line.Length;
            int a0 = Math.Max(start, Start), e0 = Math.Min(end, me);
            if (e0 > a0)
                foreach (var b in Line.GetTextBounds(a0, e0 - a0))
                    list.Add((b.Rectangle.X, b.Rectangle.Width));
            double xs = Line.Width;
            int prevEnd = me;
            foreach (var p in Pieces)
            {
                // Highlight the leader only when the selection crosses the end of the previous
                // text and offsets actually lie between the two runs.
                if (start <= prevEnd && end > prevEnd && p.Start > prevEnd)
                    list.Add((xs, Math.Max(0, p.X - xs))); // the leader
                int a = Math.Max(start, p.Start), b = Math.Min(end, p.Start + p.Length);
                if (b > a)
                    foreach (var r in p.Line.GetTextBounds(a, b - a))
                        list.Add((p.X + r.Rectangle.X, r.Rectangle.Width));
                xs = p.X + p.Line.Width;
                prevEnd = p.Start + p.Length;
            }
            return list;
        }
        if (Label != null && start < LabelLength)
        {
            int be = Math.Min(end, LabelLength);
            foreach (var b in Label.GetTextBounds(start, be - start))
                list.Add((LabelX + b.Rectangle.X, b.Rectangle.Width));
            // Everything up to LabelLength belongs to the label; LabelLength itself is the tab
            // slot and is never highlighted.
            start = LabelLength + 1; // skip the synthetic tab slot
            if (end <= start) return list;
            length = end - start;
        }
        int mainEnd = Right == null ? end : Math.Min(end, RightStart - 1); // -1: the tab slot belongs to the group
        if ((Right == null || start < RightStart - 1) && mainEnd > start)
            foreach (var b in Line.GetTextBounds(start, mainEnd - start))
                list.Add((b.Rectangle.X, b.Rectangle.Width));
        if (Right != null && end > RightStart)
        {
            int a = Math.Max(start, RightStart);
            foreach (var b in Right.GetTextBounds(a, end - a))
                list.Add((RightX + b.Rectangle.X, b.Rectangle.Width));
        }
        return list;
    }
}
