/*
 * Paints the document view: the workspace background, then each page on screen with its shadow,
 * bleed outline, corner marks, decorations, field shading, selection, text lines, bookmarks, caret
 * and drop line, then overlays for a selected picture and a dragged ruler guide. Render reads page
 * rectangles kept in _pageRects alongside the layout's page list, and when their counts differ it
 * schedules a remeasure and draws only the pages both have. Page content is drawn in page units
 * under a pushed scale-and-translate transform, while the picture overlay and guide are drawn
 * afterwards in control coordinates, on top of every page. RenderPageForPrint reuses the
 * decoration and line drawing without any overlays, and DrawLine, shared by both paths, caches
 * decoded bitmaps and mark glyphs. EnterNote finds the page carrying a note's band, relaying out
 * once if needed, and moves the caret to the note's end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using TorsaLio.L10n;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace TorsaLio.UI
{
    public sealed partial class DocumentView : Control
    {
        public override void Render(DrawingContext ctx)
        {
            base.Render(ctx);

            // The theme's workspace brush is used when the resource exists and is an IBrush;
            // otherwise a fixed blue-grey fill covers the whole control.
            var bg = this.FindResource("SwWorkspace") as IBrush
                ?? new SolidColorBrush(Avalonia.Media.Color.FromRgb(60, 70, 100));
            ctx.FillRectangle(bg, new Rect(Bounds.Size));

            // Only pages that have both a rectangle and a layout entry are drawn. When the counts
            // disagree, a remeasure is posted at Background priority so the rectangles are rebuilt
            // after this frame instead of during it; with 5 rectangles and 7 pages, pages 0 to 4
            // draw now.
            int n = Math.Min(_pageRects.Length, Layout.Pages.Count);
            if (_pageRects.Length != Layout.Pages.Count)
                Dispatcher.UIThread.Post(InvalidateMeasure, DispatcherPriority.Background);
            if (n == 0) return;

            var scale = Scale;
            // The culling rectangle is the scroll viewer's offset and viewport when one is
            // attached, else the control's own bounds, both in control coordinates.
            var visible = _scroll is { } sv
                ? new Rect(sv.Offset.X, sv.Offset.Y, sv.Viewport.Width, sv.Viewport.Height)
                : new Rect(0, 0, Bounds.Width, Bounds.Height);

            // Selection rectangles and the caret are computed once for all pages; each carries a
            // page index that the loop below matches against i.
            var sel = Editor.Selection;
            var selectionRects = sel.IsEmpty ? null : Layout.SelectionRects(Editor.Context, sel.Start, sel.End, _bandPage);
            var fields = FieldShadingRects();
            var bookmarks = _bookmarks ? BookmarkBoxes() : null;
            var caret = Layout.CaretAt(Editor.Context, sel.Active, _bandPage);
            bool header = Editor.Band is not null;
            // The caret shows only in the blink's on phase, with focus, an empty selection and
            // read mode off.
            bool showCaret = _caretOn && IsFocused && sel.IsEmpty && !_readMode;
            // System text for the page furniture, built once rather than per page.
            var typeface = new Typeface("Segoe UI");

            for (int i = 0; i < n; i++)
            {
                var pr = _pageRects[i];
                // The 40-pixel margin keeps pages whose shadow or label pokes into view from being
                // culled. Those parts lie outside pr, which is 3 pixels lower for the shadow and 2
                // pixels below the bottom for the label.
                // A page the current view does not place (single-page view) has an empty rectangle.
                if (pr.Width <= 0 || !pr.Intersects(visible.Inflate(40))) continue;

                var page = Layout.Pages[i];
                ctx.FillRectangle(ShadowBrush, new Rect(pr.X + 3, pr.Y + 3, pr.Width, pr.Height));
                ctx.FillRectangle(PageBrush, pr);

                // The scale is applied before the translation, so a page point (x, y) lands at
                // (pr.X + x·scale, pr.Y + y·scale); at scale 1.5 on a page at (40, 900), the point
                // (100, 200) lands at (190, 1200).
                using (ctx.PushTransform(Matrix.CreateScale(scale, scale)
                    * Matrix.CreateTranslation(pr.X, pr.Y)))
                {
                    var sectionPage = page.Section;
                    // The bleed outline sits at the trim offset with the section's page size, and
                    // is drawn only when the section has a positive bleed.
                    if (sectionPage.Bleed > 0)
                        ctx.DrawRectangle(BleedPen,
                            new Rect(page.TrimLeft, page.TrimTop, sectionPage.PageWidth, sectionPage.PageHeight));
                    DrawCornerMarks(ctx, page);

                    // A blank page gets only a centred note; continue leaves the transform scope,
                    // disposing it, and moves on to the next page.
                    if (page.IsBlank)
                    {
                        var blankNote = new FormattedText(L.T("(blank leaf)"),
                            CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9,
                            new SolidColorBrush(Avalonia.Media.Color.FromArgb(120, 0, 0, 0)));
                        ctx.DrawText(blankNote, new Point(page.Width/2 - blankNote.Width/2, page.Height/2));
                        continue;
                    }

                    // Each decoration is a fill, a border rectangle, or a single rule whose
                    // direction follows its longer side: 0.5 wide by 300 high draws vertically,
                    // and a square one draws horizontally.
                    foreach (var d in page.Decorations)
                    {
                        var brush = new SolidColorBrush(Avalonia.Media.Color.FromRgb(d.Color.R, d.Color.G, d.Color.B));
                        if (d.Fill)
                            ctx.FillRectangle(brush, new Rect(d.X, d.Y, d.Width, d.Height));
                        else
                        {
                            var pen = new Pen(brush, d.Thickness);
                            if (d.IsBorder)
                                ctx.DrawRectangle(pen, new Rect(d.X, d.Y, d.Width, d.Height));
                            else if (d.Height > d.Width)
                                ctx.DrawLine(pen, new Point(d.X, d.Y), new Point(d.X, d.Y + d.Height));
                            else
                                ctx.DrawLine(pen, new Point(d.X, d.Y), new Point(d.X + d.Width, d.Y));
                        }
                    }

                    // Field shading and selection are painted before any text so the glyphs stay
                    // on top of them.
                    if (fields is not null)
                        foreach (var f in fields)
                            if (f.Page == i) ctx.FillRectangle(FieldShadingBrush, new Rect(f.X, f.Y, f.Width, f.Height));

                    if (selectionRects is not null)
                        foreach (var seg in selectionRects)
                            if (seg.Page == i) ctx.FillRectangle(SelectionBrush, new Rect(seg.X, seg.Y, seg.Width, seg.Height));

                    // While a header, footer or note band is being edited, the body dims to 35%; otherwise headers and footers draw at 60%.
                    // Frames behind the text draw before the body lines, the others after.
                    if (header)
                    {
                        // Inside the dimmed group the layer order is kept: frames behind the text,
                        // then body lines, then frames in front.
                        using (ctx.PushOpacity(0.35))
                        {
                            foreach (var lb in page.FrameLines) if (lb.Behind) DrawLine(ctx, lb, false, _marks);
                            foreach (var lb in page.Lines) DrawLine(ctx, lb, true, _marks);
                            foreach (var lb in page.FrameLines) if (!lb.Behind) DrawLine(ctx, lb, false, _marks);
                        }
                        foreach (var lb in page.HeaderLines) DrawLine(ctx, lb, false, _marks);
                        foreach (var lb in page.FooterLines) DrawLine(ctx, lb, false, _marks);
                        foreach (var lb in page.FootnoteLines) DrawLine(ctx, lb, false, _marks);
                        // Labels name the header, footer and note bands being edited.
                        DrawBandEdges(ctx, page, typeface);
                    }
                    else
                    {
                        foreach (var lb in page.FrameLines) if (lb.Behind) DrawLine(ctx, lb, false, _marks);
                        foreach (var lb in page.Lines) DrawLine(ctx, lb, true, _marks);
                        using (ctx.PushOpacity(0.6))
                        {
                            foreach (var lb in page.HeaderLines) DrawLine(ctx, lb, false, _marks);
                            foreach (var lb in page.FooterLines) DrawLine(ctx, lb, false, _marks);
                        }
                        foreach (var lb in page.FootnoteLines) DrawLine(ctx, lb, false, _marks);
                        foreach (var lb in page.FrameLines) if (!lb.Behind) DrawLine(ctx, lb, false, _marks);
                    }

                    // Bookmark boxes on this page.
                    if (bookmarks is not null) DrawBookmarks(ctx, bookmarks, i, 1 / scale);

                    // The insertion point as a full-height line, one device pixel wide.
                    if (showCaret && caret is { } cb && cb.Page == i)
                    {
                        // A width of 1/scale becomes one device pixel once the transform scales
                        // it; at scale 2 the pen is 0.5 page units wide.
                        var cp = new Pen(Brushes.Black, 1.0 / scale);
                        ctx.DrawLine(cp, new Point(cb.X, cb.Y), new Point(cb.X, cb.Y + cb.Height));
                    }

                    // While dragging text, a dashed line where the text would drop.
                    if (_textDragActive && _dropHit is { } hit
                        && Layout.CaretAt(new TorsaLio.Layout.EditContext(hit.Cell, hit.Band), hit.Position, _bandPage) is { } db
                        && db.Page == i)
                        ctx.DrawLine(new Pen(Brushes.Black, 1.5 / scale,
                                new DashStyle(new double[] { 1, 1 }, 0)),
                            new Point(db.X, db.Y), new Point(db.X, db.Y + db.Height));
                }

                // Spread view: the spine line on the left edge of each right-hand page.
                if (_mode == ViewMode.Spread && i > 0 && TorsaLio.Layout.SpreadArrangement.IsRight(i))
                    ctx.DrawLine(SpinePen, new Point(pr.X, pr.Y), new Point(pr.X, pr.Bottom));

                // Labels appear at zoom below 0.6 and in grid and spread modes, centred under the
                // page 2 pixels below its bottom, which is why culling uses a 40-pixel margin.
                if (_zoom < 0.6 || _mode == ViewMode.Grid || _mode == ViewMode.Spread)
                {
                    // Page label brush from the theme, white when the theme has none.
                    var labelBrush = this.FindResource("SwPageLabel") as IBrush ?? Brushes.White;
                    var label = new FormattedText(page.IsBlank ? L.T("blank") : page.DisplayLabel,
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 11, labelBrush);
                    ctx.DrawText(label, new Point(pr.X + pr.Width/2 - label.Width/2, pr.Bottom + 2));
                }
            }

            // Selected picture: border, grips, and a hint, the layout button or a size readout.
            if (PictureRect() is { } pictureRect)
            {
                var s = pictureRect;
                // The pen follows whether a floating picture is set; otherwise the inline pen is
                // used.
                ctx.DrawRectangle(_float is not null ? PicturePen : InlinePicturePen, s);
                // Grips ride large when the last press was a finger.
                double g = _fingerLast ? FingerGripShownPx : 7;
                foreach (var p in GripPoints(s))
                {
                    var r = new Rect(p.X - g/2, p.Y - g/2, g, g);
                    ctx.FillRectangle(Brushes.White, r);
                    ctx.DrawRectangle(GripPen, r);
                }
                // The hint is hidden while a grip is held, while moving, and while a resize
                // preview is shown; _pictureNote replaces the default text when set.
                if (_grip < 0 && !_moving && _preview is null)
                {
                    var note = new FormattedText(_pictureNote ?? L.T("Drag to move · drag a corner to resize"),
                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, Brushes.White);
                    var visiblePage = VisibleRect();
                    // A caption inside the picture when it is tall and wide enough, else under it; kept inside the visible area.
                    var sideNote = s.Height >= 3 * (note.Height + 6) && s.Width >= note.Width + Gap;
                    // Horizontally the box starts at the picture's left, indented 6 when inside,
                    // but never less than 4 pixels right of the visible left edge.
                    double nx = Math.Max(s.X + (sideNote ? 6 : 0), visiblePage.X + 4);
                    // Vertically it sits near the picture's bottom, inside or 6 below, and is
                    // pulled up to stay 10 pixels above the visible bottom; with a picture bottom
                    // of 400, note height 16 and visible bottom 300, an inside caption gets
                    // min(372, 274) = 274.
                    double ny = sideNote
                        ? Math.Min(s.Bottom - note.Height - 12, visiblePage.Bottom - note.Height - 10)
                        : Math.Min(s.Bottom + 6, visiblePage.Bottom - note.Height - 10);
                    // This clamp runs last, so for a picture mostly out of view the top-of-picture
                    // rule beats the visible-bottom rule.
                    if (ny < s.Y + 4) ny = s.Y + 4;   // never above the picture's own top
                    // The box pads the text by 6 horizontally and 3 vertically and is drawn with
                    // 4-pixel rounded corners.
                    var box = new Rect(nx, ny, note.Width + 12, note.Height + 6);
                    ctx.FillRectangle(new SolidColorBrush(Avalonia.Media.Color.FromArgb(215, 20, 20, 20)), box, 4);
                    ctx.DrawText(note, new Point(box.X + 6, box.Y + 3));
                }

                // The layout button beside the picture: a small square icon with three text lines.
                if (LayoutButtonRect() is { } layoutButton && _grip < 0 && !_moving)
                {
                    ctx.FillRectangle(Brushes.White, layoutButton, 3);
                    ctx.DrawRectangle(GripPen, layoutButton, 3);
                    double ix = layoutButton.X + 5, iy = layoutButton.Y + 6, icon = 7;
                    ctx.FillRectangle(new SolidColorBrush(Avalonia.Media.Color.FromRgb(40, 70, 140)), new Rect(ix, iy, icon, icon));
                    var textPen = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(90, 110, 150)), 1.0);
                    for (int row = 0; row < 3; row++)
                    {
                        double ly = layoutButton.Y + 6.5 + row * 3.5;
                        ctx.DrawLine(textPen, new Point(ix + icon + 2, ly), new Point(layoutButton.Right - 4, ly));
                    }
                }

                // During a resize the readout shows the previewed width and height in the display
                // unit, followed by the unit label, in a dark box inset 4 pixels from the
                // picture's top-left.
                if (_preview is { } dim)
                {
                    var readout = new FormattedText(
                        $"{TorsaLio.Model.Length.Format(dim.W, DisplayUnit)} × {TorsaLio.Model.Length.Format(dim.H, DisplayUnit)} {UnitLabel}",
                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, Brushes.White);
                    var box = new Rect(s.X + 4, s.Y + 4, readout.Width + 8, readout.Height + 4);
                    ctx.FillRectangle(new SolidColorBrush(Avalonia.Media.Color.FromArgb(190, 20, 20, 20)), box);
                    ctx.DrawText(readout, new Point(box.X + 4, box.Y + 2));
                }
            }

            // The ruler guide being dragged: a vertical line through every visible page.
            if (_guidePt is { } gp)
                for (int i = 0; i < _pageRects.Length; i++)
                {
                    var pr = _pageRects[i];
                    if (!pr.Intersects(visible)) continue;
                    double gx = Math.Round(pr.X + gp * scale) + 0.5;
                    ctx.DrawLine(RulerGuidePen, new Point(gx, pr.Y), new Point(gx, pr.Bottom));
                }
        }

        /// <summary>One page, clean (print time): as the arrangement laid it, no furniture overlays.</summary>
        public void RenderPageForPrint(DrawingContext ctx, TorsaLio.Layout.PageLayout page)
        {
            // No transform is pushed here, so the caller places and scales the page; a blank page
            // gets just the page fill.
            ctx.FillRectangle(PageBrush, new Rect(0, 0, page.Width, page.Height));
            if (page.IsBlank) return;
            foreach (var d in page.Decorations)
            {
                var brush = new SolidColorBrush(Avalonia.Media.Color.FromRgb(d.Color.R, d.Color.G, d.Color.B));
                if (d.Fill) ctx.FillRectangle(brush, new Rect(d.X, d.Y, d.Width, d.Height));
                else
                {
                    var pen = new Pen(brush, d.Thickness);
                    if (d.IsBorder) ctx.DrawRectangle(pen, new Rect(d.X, d.Y, d.Width, d.Height));
                    else if (d.Height > d.Width) ctx.DrawLine(pen, new Point(d.X, d.Y), new Point(d.X, d.Y + d.Height));
                    else ctx.DrawLine(pen, new Point(d.X, d.Y), new Point(d.X + d.Width, d.Y));
                }
            }
            // Lines draw in a fixed order of body, header, footer, footnote, then all frames
            // together regardless of Behind; passing body false skips punctuation marks and
            // spelling squiggles, and marks stay off by default.
            foreach (var lb in page.Lines) DrawLine(ctx, lb, false);
            foreach (var lb in page.HeaderLines) DrawLine(ctx, lb, false);
            foreach (var lb in page.FooterLines) DrawLine(ctx, lb, false);
            foreach (var lb in page.FootnoteLines) DrawLine(ctx, lb, false);
            foreach (var lb in page.FrameLines) DrawLine(ctx, lb, false);
        }

        /// <summary>
        /// Each corner of the content area gets two 12-unit ticks in page units, both pointing away
        /// from the content.
        /// </summary>
        private static void DrawCornerMarks(DrawingContext ctx, TorsaLio.Layout.PageLayout page)
        {
            double left = page.ContentLeft, top = page.ContentTop, right = page.ContentLeft + page.ContentWidth, bottom = page.ContentBottom;
            const double m = 12.0;
            ctx.DrawLine(GuidePen, new Point(left - m, top), new Point(left, top));
            ctx.DrawLine(GuidePen, new Point(left, top - m), new Point(left, top));
            ctx.DrawLine(GuidePen, new Point(right, top), new Point(right + m, top));
            ctx.DrawLine(GuidePen, new Point(right, top - m), new Point(right, top));
            ctx.DrawLine(GuidePen, new Point(left - m, bottom), new Point(left, bottom));
            ctx.DrawLine(GuidePen, new Point(left, bottom), new Point(left, bottom + m));
            ctx.DrawLine(GuidePen, new Point(right, bottom), new Point(right + m, bottom));
            ctx.DrawLine(GuidePen, new Point(right, bottom), new Point(right, bottom + m));
        }

        /// <summary>
        /// The header label sits above the topmost header line and the footer label below the
        /// lowest footer line's bottom (Y plus Advance), both at the leftmost line's X in 7-point
        /// grey; an empty band gets no label.
        /// </summary>
        private void DrawBandEdges(DrawingContext ctx, TorsaLio.Layout.PageLayout page, Typeface face)
        {
            void band(IReadOnlyList<TorsaLio.Layout.LineBox> lines, string name, bool below)
            {
                if (lines.Count == 0) return;
                double x = lines.Min(l => l.X), y = below ? lines.Max(l => l.Y + l.Advance) : lines.Min(l => l.Y);
                var label = new FormattedText(name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    face, 7, Brushes.Gray);
                ctx.DrawText(label, new Point(x, below ? y + 1 : y - label.Height - 1));
            }
            band(page.HeaderLines, L.T("Header"), false);
            band(page.FooterLines, L.T("Footer"), true);
            // Only exact-box note lines whose paragraph is mapped in Editor.BandOfParagraph count;
            // the label reads Endnote when the first such paragraph's style id contains "Endnote"
            // ignoring case, and sits to the left of the notes but at least 2 units from the page
            // edge.
            var notes = page.FootnoteLines.Where(l => l.ExactBox && Editor.BandOfParagraph.ContainsKey(l.Paragraph)).ToList();
            if (notes.Count > 0)
            {
                string style = notes[0].Paragraph.StyleId;
                var label = new FormattedText(style is not null && style.Contains("Endnote", StringComparison.OrdinalIgnoreCase) ? L.T("Endnote") : L.T("Footnote"),
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 7, Brushes.SteelBlue);
                ctx.DrawText(label, new Point(Math.Max(2, notes.Min(l => l.X) - label.Width - 6), notes.Min(l => l.Y)));
            }
        }

        /// <summary>Jump the caret to the end of a footnote or endnote.</summary>
        public bool EnterNote(TorsaLio.Model.Footnote note)
        {
            // The page is the first one with a footnote line whose band equals the note's
            // paragraph list; when none is found the document is relaid out once and searched
            // again, and the method returns false if it is still missing.
            int page = -1;
            for (int i = 0; i < Layout.Pages.Count && page < 0; i++)
                if (Layout.Pages[i].FootnoteLines.Any(l => l.Band == note.Paragraphs)) page = i;
            if (page < 0) { Relayout(); for (int i = 0; i < Layout.Pages.Count && page < 0; i++) if (Layout.Pages[i].FootnoteLines.Any(l => l.Band == note.Paragraphs)) page = i; }
            if (page < 0) return false;
            // Setting _bandPage before moving the caret makes the later caret and selection
            // lookups resolve on this page.
            _bandPage = page;
            // The caret goes to the end of the last paragraph, so the note must have at least one
            // paragraph; an empty list makes the index -1.
            var last = note.Paragraphs[note.Paragraphs.Count - 1];
            Editor.SetCaret(new TorsaLio.Layout.EditContext(null, note.Paragraphs), new(note.Paragraphs.Count - 1, last.Length));
            EnsureCaretVisible();
            InvalidateVisual();
            return true;
        }

        private void DrawLine(DrawingContext ctx, TorsaLio.Layout.LineBox lb, bool body, bool marks = false)
        {
            // A picture line returns early, so it never gets marks, revision marks or squiggles.
            if (lb.Line is TorsaLio.Layout.ImageLine img)
            {
                // Decoded bitmaps are cached per image; a decode failure is stored as null, so the
                // same bytes are not retried every frame and a guide-pen rectangle of the
                // picture's size is drawn instead.
                if (!_bitmaps.TryGetValue(img.Image, out var bmp))
                {
                    try { using var ms = new MemoryStream(img.Image.Bytes); bmp = new Bitmap(ms); }
                    catch { bmp = null; }
                    _bitmaps[img.Image] = bmp;
                }
                var dst = new Rect(lb.X, lb.Y, img.Width, img.Height);
                if (bmp is not null) ctx.DrawImage(bmp, dst);
                else ctx.DrawRectangle(GuidePen, dst);
                return;
            }
            if (lb.Line is TorsaLio.Text.AvaloniaLine line)
            {
                // An exact-height line holding a picture is clipped vertically to its own advance.
                if (lb.ExactBox && line.Spans.Any(sp => sp.Kind == TorsaLio.Model.RunKind.Image))
                {
                    // The clip runs 10000 units each side of lb.X, so only the vertical limit,
                    // from lb.Top over lb.Advance, takes effect.
                    using (ctx.PushClip(new Rect(lb.X - 10000, lb.Top, 20000, lb.Advance)))
                        line.Draw(ctx, new Point(lb.X, lb.Y));
                }
                else line.Draw(ctx, new Point(lb.X, lb.Y));
            }
            if (marks) DrawMarks(ctx, lb);
            DrawRevisionMark(ctx, lb);
            if (body) DrawPunctuationMarks(ctx, lb);

            // Spelling errors are in paragraph offsets and are cut to this line's ParaStart to
            // ParaEnd range; an error at 10 of length 8 on a line spanning 12 to 40 gives s = 12,
            // end = 18, a length of 6. Each segment ParaBounds returns gets its own squiggle 2
            // units below the baseline.
            if (body && _spellEnabled && SpellChecker.IsAvailable)
            {
                var errors = Errors(lb.Paragraph);
                if (errors.Count == 0) return;
                foreach (var e in errors)
                {
                    int s = Math.Max(e.Start, lb.Line.ParaStart);
                    int end = Math.Min(e.Start + e.Length, lb.Line.ParaEnd);
                    if (end <= s) continue;
                    foreach (var (left, width) in lb.Line.ParaBounds(s, end - s))
                        DrawSquiggle(ctx, lb.X + left, lb.Y + lb.Line.Baseline + 2, width);
                }
            }
        }

        /// <summary>
        /// Glyphs are cached by text and size rounded to half points, so 9.2 becomes 18 and size
        /// 9.0, while 9.3 becomes 19 and size 9.5; nearby sizes share one FormattedText.
        /// </summary>
        private FormattedText MarkGlyph(string text, double size)
        {
            var halfPoints = (int)Math.Round(size * 2);
            if (_markGlyphs.TryGetValue((text, halfPoints), out var cached)) return cached;
            var glyph = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                MarkFace, halfPoints / 2.0, MarkBrush);
            _markGlyphs[(text, halfPoints)] = glyph;
            return glyph;
        }

        /// <summary>
        /// The glyph's own baseline is aligned to the given baseline; when centre is set, x is the
        /// glyph's horizontal middle rather than its left edge.
        /// </summary>
        private void DrawMark(DrawingContext ctx, string text, double x, double baseline, double size, bool centre)
        {
            var glyph = MarkGlyph(text, size);
            ctx.DrawText(glyph, new Point(centre ? x - glyph.Width / 2 : x, baseline - glyph.Baseline));
        }
    }
}
