/*
 * Draws the on-page marks for each laid-out line (formatting marks, revision pilcrows, spelling
 * squiggles and punctuation underlines) and maps pointer points to pages, pictures, floating
 * frames and resize grips. Spelling and punctuation results are cached per paragraph in _spell and
 * _punct, tagged with the paragraph's Version. Ignoring a word or issue clears the whole cache and
 * invalidates the visual, so the next render rescans. Hit-testing starts in ToPage, which turns a
 * control point into unscaled page coordinates. PictureRect goes back to control coordinates
 * through Scale and any live preview, and the grip and Layout-button helpers build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Spelling;

namespace TorsaLio.UI;

using Layout;

public sealed partial class DocumentView : Control
{
    /// <summary>
    /// Show formatting marks: paragraph ¶, tab →, non-breaking space °, forced line
    /// break ↵ (Word calls it show non-printing characters; on by default, like Word).
    /// </summary>
    private void DrawMarks(Avalonia.Media.DrawingContext ctx, LineBox lb)
    {
        var line = lb.Line;
        var p = lb.Paragraph;
        // Ends up as the last span's clamped size and is used for the pilcrow and the break-line
        // offset; it stays 10 only when the line has no spans.
        double size = 10;
        foreach (var s in line.Spans)
        {
            // Declared sizes below 6 are raised to 6 so marks stay legible; a 4 pt run draws its
            // marks at 6.
            double fs = Math.Max(6, s.Format.DeclaredSize);
            size = fs;
            double by = lb.Y + line.Baseline;
            switch (s.Kind)
            {
                case RunKind.Tab:
                    // The arrow is centred horizontally within the tab's laid-out width.
                    DrawMark(ctx, "\u2192", lb.X + s.X + s.Width / 2, by, fs * 0.9, true);
                    break;
                case RunKind.LineBreak:
                    // The forced-break mark sits at the break span's left edge, not centred.
                    DrawMark(ctx, "\u21B5", lb.X + s.X, by, fs * 0.9, false);
                    break;
                case RunKind.Text:
                    for (int i = 0; i < s.Text.Length; i++)
                    {
                        char c = s.Text[i];
                        // Only ordinary spaces and no-break spaces get marks: a middle dot for a
                        // space, a degree sign for a no-break space.
                        if (c != ' ' && c != '\u00A0') continue;
                        IReadOnlyList<(double X, double W)> b = line.Bounds(s.Start + i, 1);
                        // Bounds is asked for one character at its line offset; a space with no
                        // bounds or zero width gets no mark.
                        if (b.Count == 0 || b[0].W <= 0) continue;
                        DrawMark(ctx, c == ' ' ? "\u00B7" : "\u00B0", lb.X + b[0].X + b[0].W / 2, by, fs, true);
                    }
                    break;
                // Fields draw no formatting mark.
                case RunKind.Field:
                    break;
            }
        }

        // Falls back to the line's available width when the box carries no column width, so break
        // lines still span something sensible.
        double colW = lb.ColumnWidth > 0 ? lb.ColumnWidth : line.AvailableWidth;

        // Column and page break mark: a line across the column with the label centered on it.
        if (p.IsPageBreak || p.IsColumnBreak)
        {
            double mand = lb.Y + line.Baseline - size * 0.35;
            string lbl = p.IsPageBreak ? L.T("Page Break") : L.T("Column Break");
            var ft = MarkGlyph(lbl, 8);
            // Centres the label in the column but never left of the box; with colW 400 and a label
            // 80 wide, cx is lb.X + 160.
            double cx = lb.X + Math.Max(0, (colW - ft.Width) / 2);
            // The rule stops 6 before the label and resumes 6 after it, leaving a gap around the
            // text.
            ctx.DrawLine(MarkPen, new Avalonia.Point(lb.X, mand), new Avalonia.Point(cx - 6, mand));
            ctx.DrawText(ft, new Avalonia.Point(cx, mand - ft.Baseline + 2));
            ctx.DrawLine(MarkPen, new Avalonia.Point(cx + ft.Width + 6, mand), new Avalonia.Point(lb.X + colW, mand));
            // Break paragraphs end here, so they get neither a pilcrow nor a section-break mark.
            return;
        }

        // The pilcrow and section mark belong to the paragraph end, so only its last line draws
        // them.
        if (!line.IsLast) return;
        double x = lb.X + line.DistanceFromOffset(line.End);
        DrawMark(ctx, "\u00B6", x + 1.5, lb.Y + line.Baseline, size, false);
        // A section-break mark at the END of the section's LAST paragraph (where its section properties apply)
        var sep = p.SectionEnd;
        // Section-break marks are not drawn in band text or table cells.
        if (sep is not null && !lb.IsBandText && !lb.IsCell)
        {
            // Any start kind not listed, Next Page included, gets the Next Page label.
            string slabel = sep.Start switch
            {
                Model.SectionStart.Continuous => L.T("Section Break (Continuous)"),
                Model.SectionStart.OddPage => L.T("Section Break (Odd Page)"),
                Model.SectionStart.EvenPage => L.T("Section Break (Even Page)"),
                _ => L.T("Section Break (Next Page)"),
            };
            var sf = MarkGlyph(slabel, 8);
            double cy = lb.Y + line.Baseline + 3;
            double left = x + 1.5 + MarkGlyph("¶", size).Width + 4;   // after the ¶
            // If the label plus 12 of margin would pass the column's right edge, the mark drops by
            // 0.9 of the run size and starts at the column's left.
            if (left + sf.Width + 12 > lb.X + colW) { cy += size * 0.9; left = lb.X; }
            double endx = left + 8;
            // Both lines are 2 apart, forming a double rule: a 4-long stub before the label, then
            // from just after the label to the column's right edge.
            ctx.DrawLine(MarkPen, new Avalonia.Point(left, cy), new Avalonia.Point(endx - 4, cy));
            ctx.DrawLine(MarkPen, new Avalonia.Point(left, cy + 2), new Avalonia.Point(endx - 4, cy + 2));
            ctx.DrawText(sf, new Avalonia.Point(endx, cy - sf.Baseline + 3));
            ctx.DrawLine(MarkPen, new Avalonia.Point(endx + sf.Width + 4, cy), new Avalonia.Point(lb.X + colW, cy));
            ctx.DrawLine(MarkPen, new Avalonia.Point(endx + sf.Width + 4, cy + 2), new Avalonia.Point(lb.X + colW, cy + 2));
        }
    }

    private void DrawRevisionMark(Avalonia.Media.DrawingContext ctx, LineBox lb)
    {
        var p = lb.Paragraph;
        // Only a revised paragraph mark gets this pilcrow, only on its paragraph's last line, and
        // never in band text.
        if (p.MarkRevision == RevisionKind.None || !lb.Line.IsLast || lb.IsBandText) return;
        var rgb = Paginator.RevisionColor(p.MarkRevisionAuthor);
        var brush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B));
        double size = 11;
        // Uses the last span's clamped size, or 11 when the line has no spans.
        foreach (var s in lb.Line.Spans) size = Math.Max(6, s.Format.DeclaredSize);
        var ft = new Avalonia.Media.FormattedText("\u00B6", System.Globalization.CultureInfo.InvariantCulture,
            Avalonia.Media.FlowDirection.LeftToRight, MarkFace, size, brush);
        double x = lb.X + lb.Line.DistanceFromOffset(lb.Line.End) + 1.5;
        double by = lb.Y + lb.Line.Baseline;
        ctx.DrawText(ft, new Avalonia.Point(x, by - ft.Baseline));
        var pen = new Avalonia.Media.Pen(brush, 1);
        // A deleted mark is struck through at 35% of the glyph's ascent above the baseline; any
        // other revision kind is underlined 1.5 below it.
        double my = p.MarkRevision == RevisionKind.Deleted ? by - ft.Baseline * 0.35 : by + 1.5;
        ctx.DrawLine(pen, new Avalonia.Point(x, my), new Avalonia.Point(x + ft.Width, my));
    }

    /// <summary>
    /// Builds one open zigzag polyline starting at (x, y). Each point is 2.2 further right and
    /// alternates between 1.5 above and 0.5 below y. Points stop at the last step not past x + w,
    /// so w = 10 gives four segments ending at x + 8.8. A null pen uses SquigglePen.
    /// </summary>
    private static void DrawSquiggle(Avalonia.Media.DrawingContext ctx, double x, double y, double w, Avalonia.Media.Pen? pen = null)
    {
        var g = new Avalonia.Media.StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(new Avalonia.Point(x, y), false);
            double step = 2.2;
            bool up = true;
            for (double px = x + step; px <= x + w; px += step)
            {
                gc.LineTo(new Avalonia.Point(px, up ? y - 1.5 : y + 0.5), true);
                up = !up;
            }
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen ?? SquigglePen, g);
    }

    /// <summary>Single squiggle for spelling errors (wavy line below the word baseline).</summary>
    public static void DrawSpellingMark(Avalonia.Media.DrawingContext ctx, double x, double baseline, double w)
    {
        DrawSquiggle(ctx, x, baseline + 2, w);
    }

    public static void DrawPunctuationMark(Avalonia.Media.DrawingContext ctx, double x, double baseline, double w)
    {
        // The underline is 1.1 thick, starting 2 below the baseline.
        double y1 = baseline + 2;
        double y2 = y1 + 1.1;
        // Underline for punctuation errors.
        ctx.FillRectangle(PunctuationBrush, new Avalonia.Rect(x, y1, w, 1.1));
        // Tiny nub at start and end.
        ctx.FillRectangle(PunctuationBrush, new Avalonia.Rect(x, y2 - 4 - 1.1, 1.1, 5.1));
        // Each end nub is 1.1 wide and rises 4 above the underline down to its bottom edge, giving
        // a bracket shape.
        ctx.FillRectangle(PunctuationBrush, new Avalonia.Rect(x + w - 1.1, y2 - 4 - 1.1, 1.1, 5.1));
    }

    /// <summary>
    /// Punctuation error marks for the issues of the line's paragraph that fall on this line.
    /// </summary>
    public void DrawPunctuationMarks(Avalonia.Media.DrawingContext ctx, LineBox lb)
    {
        // With punctuation checking off, nothing is drawn and no check runs.
        if (!_punctEnabled) return;
        foreach (var i in PunctuationIssues(lb.Paragraph))
        {
            // Clips the issue to this line's part of the paragraph. An issue at 10..15 on a line
            // covering 12..40 gives s = 12 and e = 15; issues wholly on other lines give e <= s
            // and are skipped.
            int s = Math.Max(i.Start, lb.Line.ParaStart);
            int e = Math.Min(i.Start + i.Length, lb.Line.ParaEnd);
            if (e <= s) continue;
            foreach ((double X, double W) b in lb.Line.ParaBounds(s, e - s))
            {
                // Marks are at least 8.8 wide and centred on the character; a comma 3 wide gets mw
                // 8.8 and mx = X - 2.9.
                double mw = Math.Max(b.W, 8.8);
                double mx = b.X - (mw - b.W) / 2;
                DrawPunctuationMark(ctx, lb.X + mx, lb.Y + lb.Line.Baseline, mw);
            }
        }
    }

    private IReadOnlyList<PunctuationIssue> PunctuationIssues(Paragraph p)
    {
        IReadOnlyList<PunctuationIssue> issues;
        // The cache is used only while the stored version equals the paragraph's current Version;
        // any edit that bumps it forces a recheck.
        if (_punct.TryGetValue(p, out var c) && c.V == p.Version)
            issues = c.L;
        else
        {
            try
            {
                var tag = SpellChecker.LanguageTag;
                // An empty language tag is passed as null.
                issues = PunctuationCheck.Issues(Editor.Document, p, _punctIgnored, tag is { Length: > 0 } ? tag : null);
            }
            catch (Exception)
            {
                // A failing check yields an empty list. That list is still cached for this
                // version, so the check is not retried until the paragraph changes or the cache is
                // cleared.
                issues = [];
            }
            // Only the full result is cached; the caret filter below is applied on every call, so
            // moving the caret away brings the hidden issues back.
            _punct[p] = (p.Version, issues);
        }

        if (issues.Count == 0) return issues;

        // The caret's paragraph is still being typed: an open quote/bracket or a missing
        // final mark is not flagged there yet.
        int caret = Editor.Selection.Active.Paragraph;
        if (caret >= 0 && caret < Editor.Paragraphs.Count && ReferenceEquals(Editor.Paragraphs[caret], p))
        {
            // Drops only the rules for an unclosed opener and a missing paragraph-end mark; every
            // other issue in the caret's paragraph still shows.
            static bool unfinished(PunctuationIssue i) => i.Rule is "unpaired-open" or "paragraph-end";
            if (issues.Any(unfinished))
                return issues.Where(i => !unfinished(i)).ToList();
        }
        return issues;
    }

    /// <summary>The punctuation error at the position, for the quick-fix menu.</summary>
    public PunctuationIssue? PunctuationIssueAt(Layout.DocPosition pos)
    {
        // The offset test includes both ends, so a caret just after the issue still finds it; the
        // first matching issue wins.
        if (!_punctEnabled || pos.Paragraph < 0 || pos.Paragraph >= Editor.Paragraphs.Count) return null;
        var issues = PunctuationIssues(Editor.Paragraphs[pos.Paragraph]);
        foreach (var i in issues)
            if (pos.Offset >= i.Start && pos.Offset <= i.Start + i.Length)
                return i;
        return null;
    }

    public void IgnorePunctuation(PunctuationIssue issue)
    {
        // The ignore set feeds every paragraph's check, so the whole cache is cleared rather than
        // one entry.
        _punctIgnored.Add(issue.IgnoreKey);
        _punct.Clear();
        InvalidateVisual();
    }
    public IReadOnlySet<string> IgnoredPunctuation => _punctIgnored;
    public string? PunctuationLanguage
    {
        get
        {
            var tag = SpellChecker.LanguageTag;
            // Returns the same tag the checker receives, with empty also turned into null.
            return tag is { Length: > 0 } ? tag : null;
        }
    }

    private IReadOnlyList<ProofError> Errors(Paragraph p)
    {
        // Spelling results use the same version-tagged cache as punctuation.
        if (_spell.TryGetValue(p, out var c) && c.V == p.Version)
            return c.E;
        IReadOnlyList<ProofError> errs;
        try { errs = ProofingScan.Errors(Editor.Document, p, SpellChecker, _ignored); }
        catch { errs = []; }                       // spell engine failed: no underlines
        // An empty result after a failure is cached too, so a broken engine is not called again
        // for this paragraph version.
        _spell[p] = (p.Version, errs);
        return errs;
    }

    /// <summary>Words the user chose to ignore this session (no dictionary learning).</summary>
    public IReadOnlySet<string> IgnoredWords => _ignored;
    /// <summary>
    /// Ignoring a word clears every paragraph's cached errors, because the word may occur anywhere.
    /// </summary>
    public void IgnoreWord(string w) { _ignored.Add(w); _spell.Clear(); InvalidateVisual(); }
    /// <summary>
    /// Forces a rescan of all paragraphs on the next render.
    /// </summary>
    public void ClearSpellingCache() { _spell.Clear(); InvalidateVisual(); }

    public string? MisspelledWordAt(Layout.DocPosition pos)
    {
        if (!_spellEnabled || !SpellChecker.IsAvailable || pos.Paragraph >= Editor.Paragraphs.Count) return null;
        var p = Editor.Paragraphs[pos.Paragraph];
        foreach (var e in Errors(p))
            if (pos.Offset >= e.Start && pos.Offset <= e.Start + e.Length) return e.Word;
        return null;
    }

    public string? MisspelledLanguageAt(Layout.DocPosition pos)
    {
        if (!_spellEnabled || !SpellChecker.IsAvailable || pos.Paragraph >= Editor.Paragraphs.Count) return null;
        var p = Editor.Paragraphs[pos.Paragraph];
        foreach (var e in Errors(p))
            if (pos.Offset >= e.Start && pos.Offset <= e.Start + e.Length) return e.Language;
        return null;
    }

    public (Layout.DocPosition, Layout.DocPosition)? MisspelledRangeAt(Layout.DocPosition pos)
    {
        if (!_spellEnabled || !SpellChecker.IsAvailable || pos.Paragraph >= Editor.Paragraphs.Count) return null;
        var paragraph = Editor.Paragraphs[pos.Paragraph];
        foreach (var e in Errors(paragraph))
            if (pos.Offset >= e.Start && pos.Offset <= e.Start + e.Length) return (new(pos.Paragraph, e.Start), new(pos.Paragraph, e.Start + e.Length));
        return null;
    }

    // --- hit → position ---------------------------------------------------
    private (int Page, double X, double Y) ToPage(Avalonia.Point pt)
    {
        int Page = -1;
        double bestDistSq = double.MaxValue;
        // A point between or beyond pages belongs to the nearest page
        for (int i = 0; i < _pageRects.Length; i++)
        {
            var r = _pageRects[i];
            if (r.Width <= 0) continue;
            // dx and dy are zero when the point is inside the rect on that axis, so a point on a
            // page has distance 0 and wins.
            double dx = pt.X < r.X ? r.X - pt.X : (pt.X > r.Right ? pt.X - r.Right : 0);
            double dy = pt.Y < r.Y ? r.Y - pt.Y : (pt.Y > r.Bottom ? pt.Y - r.Bottom : 0);
            double d = dx * dx + dy * dy;
            if (d < bestDistSq) { bestDistSq = d; Page = i; }
        }
        // With no usable page rect, hits fall back to page 0 at the origin.
        if (Page < 0) return (0, 0, 0);
        var pr = _pageRects[Page];
        // Converts to unscaled page units; at Scale 2 with the page at (100, 50), point (300, 150)
        // becomes (100, 50).
        return (Page, (pt.X - pr.X) / Scale, (pt.Y - pr.Y) / Scale);
    }

    private (int Page, LineBox Box)? PictureUnder(Avalonia.Point pt)
    {
        var (pi, x, y) = ToPage(pt);
        if (pi < 0 || pi >= Layout.Pages.Count) return null;
        var pg = Layout.Pages[pi];
        // Reset first so a miss never leaves the span from an earlier hit; it is set only when an
        // inline image span is hit.
        _hitSpan = null;
        foreach (var lb in pg.Lines)
        {
            if (lb.Line is ImageLine im)
            {
                // A whole-line image is hit-tested as a box from the line box's top-left corner.
                if (x >= lb.X && x <= lb.X + im.Width && y >= lb.Y && y <= lb.Y + im.Height)
                    return (pi, lb);
                continue;
            }
            foreach (var s in lb.Line.Spans)
                if (s.Kind == RunKind.Image && s.Image is not null
                    && x >= lb.X + s.X && x <= lb.X + s.X + s.Width
                    && y >= lb.Baseline - s.Height && y <= lb.Baseline)
                {
                    _hitSpan = s;
                    return (pi, lb);
                }
        }
        return null;
    }

    private (int Page, PlacedFrame Frame, int Paragraph)? FloatingUnder(Avalonia.Point pt)
    {
        var (pi, x, y) = ToPage(pt);
        if (pi < 0 || pi >= Layout.Pages.Count) return null;
        var pg = Layout.Pages[pi];
        // Non-overlay no-wrap frames first, then the wrapping frames, overlays last.
        foreach (var f in pg.NoWrapFrames.Where(f => !IsOverlayFrame(f)))
            if (x >= f.Left && x <= f.Right && y >= f.Top && y <= f.Bottom)
                return (pi, f, AnchorIndex(f));
        // Wrapping frames are tested after non-overlay no-wrap frames, and overlays come last; the
        // first frame containing the point wins.
        foreach (var f in pg.Frames)
            if (x >= f.Left && x <= f.Right && y >= f.Top && y <= f.Bottom)
                return (pi, f, AnchorIndex(f));
        foreach (var f in pg.NoWrapFrames.Where(IsOverlayFrame))
            if (x >= f.Left && x <= f.Right && y >= f.Top && y <= f.Bottom)
                return (pi, f, AnchorIndex(f));
        return null;
    }

    /// <summary>Index of the frame's anchor paragraph in its table cell, else in the body.</summary>
    private int AnchorIndex(PlacedFrame f)
        => f.Cell?.Paragraphs.IndexOf(f.Anchor) ?? Editor.Document.Paragraphs.IndexOf(f.Anchor);

    /// <summary>EditContext for a non-flow frame anchored inside a table cell (else body).</summary>
    private static EditContext ContextOf(PlacedFrame f)
        => f.Cell is { } c ? new EditContext(c, null) : EditContext.Body;

    /// <summary>
    /// Screen rect of the selected picture (floating or inline), with any live resize or
    /// move preview applied.
    /// </summary>
    private Avalonia.Rect? PictureRect()
    {
        // A selected floating picture.
        if (_float is { } fl && fl.Page < _pageRects.Length)
        {
            // Uses the placed frame's own model frame, or else the anchor's first picture frame;
            // it may stay null, and the placed bounds are used instead.
            var fr = fl.Frame.Frame
                     ?? fl.Frame.Anchor.Frames.FirstOrDefault(f => f.Kind == Model.FrameKind.Picture);
            var r = _pageRects[fl.Page];
            // Width is the smaller of the frame's width and the placed width minus the side
            // distances; a live resize preview overrides both.
            var w = _preview?.W ?? Math.Min(fr?.Width ?? double.MaxValue,
                fl.Frame.Right - fl.Frame.Left - (fr?.DistLeft ?? 0) - (fr?.DistRight ?? 0));
            var h = _preview?.H ?? fr?.Height ?? fl.Frame.Bottom - fl.Frame.Top;
            var l = fl.Frame.Left + (fr?.DistLeft ?? 0);
            var t = fl.Frame.Top + (fr?.DistTop ?? 0);
            var ox = _movePreview?.Dx ?? 0;
            var oy = _movePreview?.Dy ?? 0;
            // Adds any move preview offset in page units, then scales the result onto the page's
            // screen rect.
            return new Avalonia.Rect(r.X + (l + ox) * Scale, r.Y + (t + oy) * Scale, w * Scale, h * Scale);
        }
        if (_picture is not { Page: var pi, Box: var lb }
            || pi >= _pageRects.Length) return null;
        var p = _pageRects[pi];
        if (lb.Line is ImageLine img)
            return new Avalonia.Rect(p.X + lb.X * Scale, p.Y + lb.Y * Scale, (_preview?.W ?? img.Width) * Scale, (_preview?.H ?? img.Height) * Scale);
        if (_pictureSpan is not { } s) return null;
        var sw = _preview?.W ?? s.Width;
        var sh = _preview?.H ?? s.Height;
        // An inline picture span's top is its baseline minus its (possibly previewed) height.
        return new Avalonia.Rect(p.X + (lb.X + s.X) * Scale, p.Y + (lb.Baseline - sh) * Scale, sw * Scale, sh * Scale);
    }

    /// <summary>
    /// Small "Layout" button shown to the picture's RIGHT, outside it; moved inside the
    /// picture when there is no room, and below its top when it would leave the view.
    /// </summary>
    private Rect? LayoutButtonRect()
    {
        var r = PictureRect();
        if (r is null) return null;
        double x = r.Value.Right + 6, y = r.Value.Y - 2;
        // The button sits 6 right of the picture; if it would pass the control's right edge it
        // moves inside the picture's right edge, but never left of 2.
        if (x + FingerGripPx > Bounds.Width - 2) x = Math.Max(2, r.Value.Right - FingerGripPx - 4);
        // Near the top it moves to 4 below the picture's top instead of 2 above.
        if (y < 2) y = r.Value.Y + 4;
        return new Avalonia.Rect(x, y, FingerGripPx, FingerGripPx);
    }

    /// <summary>The area the ScrollViewer is showing, in OUR (scaled-page) coordinates.</summary>
    private Avalonia.Rect VisibleRect()
    {
        // not Bounds (the whole surface) — with a ScrollViewer the visible part is the Viewport
        return _scroll is { }
            ? new Avalonia.Rect(_scroll.Offset.X, _scroll.Offset.Y, _scroll.Viewport.Width, _scroll.Viewport.Height)
            : new Avalonia.Rect(0, 0, Bounds.Width, Bounds.Height);
    }

    /// <summary>
    /// The picture's four corners, pulled INSIDE the visible area when the picture sticks
    /// out of it (e.g. very tall). The handles are how the picture is dragged/resized, so
    /// they must stay reachable however long it is — otherwise the picture is unmovable.
    /// </summary>
    private Point[] GripPoints(Rect r)
    {
        var g = new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
        var vis = VisibleRect().Deflate(10);          // keep the handles inside the working view
        // When the view is too small or shows none of the picture, the true corners are returned
        // unclamped.
        if (vis.Width <= 0 || vis.Height <= 0 || !vis.Intersects(r)) return g;
        for (int i = 0; i < g.Length; i++)
            g[i] = new Point(Math.Clamp(g[i].X, vis.X, vis.Right),
                              Math.Clamp(g[i].Y, vis.Y, vis.Bottom));
        return g;
    }

    /// <summary>Which resize CORNER handle (0..3: TL,TR,BR,BL) lies under the point, or -1. <paramref name="finger"/> = touch: a bigger hit area to suit a finger.</summary>
    private int GripAt(Avalonia.Point pt, bool finger = false)
    {
        var r = PictureRect();
        if (r is null) return -1;
        var g = GripPoints(r.Value);
        // Each grip is a square hit area 7 out from its centre, widened to FingerGripPx for touch
        // or pen.
        double hit = finger ? Math.Max(7, FingerGripPx) : 7;
        for (int i = 0; i < g.Length; i++)
            if (Math.Abs(pt.X - g[i].X) <= hit && Math.Abs(pt.Y - g[i].Y) <= hit) return i;
        return -1;
    }

    /// <summary>Touch or pen input.</summary>
    private static bool IsFinger(PointerEventArgs e)
        => e.Pointer.Type is PointerType.Touch or PointerType.Pen;

    /// <summary>
    /// Builds the localized label from the abbreviation of the current display unit.
    /// </summary>
    public static string UnitLabel => L.C("unit", TorsaLio.Model.Length.Abbrev(DisplayUnit));
}
