using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI
{
    // Navigation: mapping points to the document and rendering the view.
    public sealed partial class DocumentView
    {
        public HitResult HitAt(Avalonia.Point pt)
        {
            var (page, x, y) = ToPage(pt);
            return Editor.Band != null
                ? Layout.HitTestAny(page, x, y)
                : Layout.HitTestCell(page, x, y);
        }

        private List<Paragraph>? BandUnder(Avalonia.Point pt)
        {
            var (page, x, y) = ToPage(pt);
            return Layout.BandAt(page, x, y, 6);
        }

        /// <summary>Puts the caret in the header (or footer) of the page with
        /// the caret, at its start. Creates the band if absent.</summary>
        public bool EnterBand(bool header)
        {
            if (Layout.Pages.Count == 0)
                return false;
            // CaretPage can lie outside the current layout, so it is clamped into the page range.
            int page = Math.Clamp(CaretPage, 0, Layout.Pages.Count - 1);
            var where = Layout.Pages[page];
            List<Paragraph>? band = (header ? where.HeaderLines : where.FooterLines)
                .FirstOrDefault(l => l.Band != null)?.Band;
            // A header or footer repeats on every page, and _bandPage records which page's copy
            // CaretRect places the caret on.
            _bandPage = page;
            if (band == null)
            {
                HeaderFooter bands = header ? where.Section.Header : where.Section.Footer;
                // A missing default band is created; an empty one gets a Normal paragraph, so that
                // position (0, 0) exists.
                band = bands.Default ??= [];
                if (band.Count == 0)
                    band.Add(new Paragraph { StyleId = "Normal" });
                Editor.SetCaret(new EditContext(Band: band), new DocPosition(0, 0));
                // The band is new or has changed, so the layout must run before the caret can be
                // measured.
                Relayout();
                EnsureCaretVisible();
                return true;
            }
            // Already there: go to its start.
            Editor.SetCaret(new EditContext(Band: band), new DocPosition(0, 0));
            EnsureCaretVisible();
            InvalidateVisual();
            return true;
        }

        /// <summary>Leaves the header/footer; the caret goes back to the body.</summary>
        public bool LeaveBand()
        {
            if (Editor.Band == null)
                return false;
            Editor.LeaveBand();
            _bandPage = -1;
            InvalidateVisual();
            return true;
        }

        public DocPosition PositionAt(Avalonia.Point pt)
        {
            var (page, x, y) = ToPage(pt);
            return Layout.HitTest(page, x, y);
        }

        private void CaretTo(HitResult hit, bool extend = false)
        {
            if (extend)
                Editor.ExtendTo(hit.Context, hit.Position);
            else
                Editor.SetCaret(hit.Context, hit.Position);
        }

        // Bookmark marks to draw, with whether each is a start and whether its
        // end sits at the same spot; an end lying on its own start is left out.
        private List<(CaretBox Box, bool Start, bool Paired)> BookmarkBoxes()
        {
            var boxes = new List<(CaretBox Box, bool Start, bool Paired)>();
            Document document = Editor.Document;
            // Names are compared ignoring case, and the last end of a name wins.
            var ends = new Dictionary<string, (int Paragraph, int Offset)>(StringComparer.OrdinalIgnoreCase);
            for (int number = 0; number < document.Paragraphs.Count; number++)
                foreach (BookmarkMark mark in document.Paragraphs[number].BookmarkMarks)
                    if (!mark.IsStart)
                        ends[mark.Name] = (number, mark.Offset);
            for (int number = 0; number < document.Paragraphs.Count; number++)
                foreach (BookmarkMark mark in document.Paragraphs[number].BookmarkMarks)
                {
                    // A start whose end sits at the very same paragraph and offset is drawn as a
                    // single paired mark.
                    bool paired = mark.IsStart && ends.TryGetValue(mark.Name, out var end)
                        && end.Paragraph == number && end.Offset == mark.Offset;
                    // This is that same end, skipped so that only one mark shows at the spot.
                    bool coveredEnd = !mark.IsStart
                        && ends.TryGetValue(mark.Name, out _)
                        && document.Paragraphs[number].BookmarkMarks.Any(
                            x => x.IsStart && x.Offset == mark.Offset
                                 && string.Equals(x.Name, mark.Name, StringComparison.OrdinalIgnoreCase));
                    if (coveredEnd)
                        continue;
                    // The offset is clamped to the paragraph length, because the mark can lie past
                    // the text.
                    CaretBox? box = Layout.CaretAt(EditContext.Body,
                                       new DocPosition(number,
                                           Math.Min(mark.Offset, document.Paragraphs[number].Length)), -1);
                    if (box is { } found)
                        boxes.Add((found, mark.IsStart, paired));
                }
            return boxes;
        }

        private static void DrawBookmarks(DrawingContext ctx, List<(CaretBox Box, bool Start, bool Paired)> boxes, int page, double hair)
        {
            // The pen is never thinner than 0.75, whatever the hairline width.
            var pen = new Pen(BookmarkBrush, Math.Max(hair, 0.75));
            foreach ((CaretBox box, bool start, bool paired) in boxes)
            {
                if (box.Page != page)
                    continue;
                double x = box.X, top = box.Y, bottom = box.Y + box.Height;
                // The caps are at most 3 long and shrink on short lines; a box of height 8 gives
                // caps of 2.
                double cap = Math.Min(3, box.Height / 4);
                ctx.DrawLine(pen, new Avalonia.Point(x, top), new Avalonia.Point(x, bottom));
                // A paired mark has caps on both sides, a start has caps pointing right, and an
                // end has caps pointing left.
                if (paired)
                {
                    ctx.DrawLine(pen, new Avalonia.Point(x - cap, top), new Avalonia.Point(x + cap, top));
                    ctx.DrawLine(pen, new Avalonia.Point(x - cap, bottom), new Avalonia.Point(x + cap, bottom));
                }
                else if (start)
                {
                    ctx.DrawLine(pen, new Avalonia.Point(x, top), new Avalonia.Point(x + cap, top));
                    ctx.DrawLine(pen, new Avalonia.Point(x, bottom), new Avalonia.Point(x + cap, bottom));
                }
                else
                {
                    ctx.DrawLine(pen, new Avalonia.Point(x - cap, top), new Avalonia.Point(x, top));
                    ctx.DrawLine(pen, new Avalonia.Point(x - cap, bottom), new Avalonia.Point(x, bottom));
                }
            }
        }

        /// <summary>The selected picture in screen coordinates, for the host's
        /// adjust panel; null when nothing is selected.</summary>
        public Rect? SelectedPictureRect() => PictureRect();

        public Rect? CaretRect()
        {
            CaretBox? box = Layout.CaretAt(Editor.Context, Editor.Selection.Active, _bandPage);
            // The layout can report a page that has no rectangle yet; no rectangle is given then.
            if (box is null || box.Value.Page >= _pageRects.Length)
                return null;
            Avalonia.Rect page = _pageRects[box.Value.Page];
            double scale = Scale;
            return new Avalonia.Rect(page.X + box.Value.X * scale, page.Y + box.Value.Y * scale,
                                     1, box.Value.Height * scale);
        }

        public void EnsureCaretVisible()
        {
            if (_scroll is null)
                return;
            Avalonia.Rect? caret = CaretRect();
            if (caret is null)
                return;
            Avalonia.Rect rect = caret.Value;
            Avalonia.Vector offset = _scroll.Offset;
            double x = offset.X, y = offset.Y;
            double width = _scroll.Viewport.Width, height = _scroll.Viewport.Height;
            if (width <= 0 || height <= 0)
                return;
            double newX = x, newY = y;
            // A caret out of view is brought back with a margin of 20 vertically and 40
            // horizontally. For example, a caret top at 500 with the offset at 600 scrolls to 480.
            if (rect.Y < y)
                newY = rect.Y - 20;
            else if (rect.Bottom > y + height)
                newY = rect.Bottom - height + 20;
            if (rect.X < x)
                newX = rect.X - 40;
            else if (rect.Right > x + width)
                newX = rect.Right - width + 40;
            // The offset is only written when it changes, and it never goes below zero.
            if (newX != x || newY != y)
                _scroll.Offset = new Avalonia.Vector(Math.Max(0, newX), Math.Max(0, newY));
        }

        public void ScrollToPage(int index)
        {
            // Page mode shows one page at a time, so the page is switched instead of scrolled.
            if (_mode == ViewMode.Page)
            {
                CurrentPage = index;
                return;
            }
            if (_scroll is null || index < 0 || index >= _pageRects.Length)
                return;
            // The horizontal offset is kept, and the page top is placed a Gap below the view's
            // top.
            _scroll.Offset = new Avalonia.Vector(_scroll.Offset.X, Math.Max(0, _pageRects[index].Y - Gap));
        }

        // --- The reader's mode -----------------------------------------------

        /// <summary>The reader's view: no editing, no grips, no picture
        /// dragging; pinching sizes the view. Turning it off returns to
        /// editing.</summary>
        public bool ReadMode
        {
            get => _readMode;
            set
            {
                if (_readMode == value)
                    return;
                if (value)
                {
                    // Entering reading mode drops every editing drag, preview and picture
                    // selection, leaves the header or footer, and collapses the selection to its
                    // active end.
                    _dragging = false; _textDrag = false; _textDragActive = false;
                    _dropHit = null; _moving = false; _grip = -1;
                    _preview = null; _movePreview = null; _pendingContext = null;
                    _pictureNote = null; LeaveBand(); _picture = null; _float = null;
                    Editor.SelectedFrame = null; Editor.SelectedPicture = null;
                    if (!Editor.Selection.IsEmpty)
                        Editor.SetCaret(Editor.Selection.Active);
                }
                // The flag is set only after the cleanup, which runs while the view is still in
                // editing mode.
                _readMode = value;
                // The reader's pointer and pinch state resets in both directions.
                _readDown = null; _readOverLink = false; _pinchFrom = 0;
                _readDragging = false; _readDragged = false; _readMulti = false;
                _readMenuAsked = false; _readMenuHit = null;
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Ibeam);
                // Adding or removing the recognizer twice is tolerated by swallowing the error.
                try
                {
                    if (value)
                        GestureRecognizers.Add(_pinch ??= new Avalonia.Input.PinchGestureRecognizer());
                    else if (_pinch != null)
                        GestureRecognizers.Remove(_pinch);
                }
                catch { /* already added/removed */ }
                InvalidateVisual();
                ReadModeChanged?.Invoke();
            }
        }

        /// <summary>Fired at a flip, so the host mirrors the menu and button.</summary>
        public event Action? ReadModeChanged;

        /// <summary>Followed at a reader's click or tap on a hyperlink; a host
        /// that does not follow simply provides none and nothing responds.</summary>
        public event Action<string>? LinkRequested;
        private void OnReadPinch(object? sender, Avalonia.Input.PinchEventArgs e)
        {
            if (!_readMode)
                return;
            // A _pinchFrom of zero marks that no gesture is under way.
            if (_pinchFrom <= 0)
                _pinchFrom = _zoom; // each gesture measures from where it begins
            // e.Scale is taken as relative to the zoom at the gesture's start; a zoom of 1.5
            // pinched by 1.2 becomes 1.8.
            Zoom = _pinchFrom * e.Scale;
            e.Handled = true;
        }

        /// <summary>The host puts the context menu up; a reader's selection and
        /// its "Copy" stay. The position, when the gesture brought one;
        /// true if that position lies outside the selection.</summary>
        public event Action<Avalonia.Point?, bool>? ReadMenuRequested;
        private void ReadSelectWord(HitResult hit)
        {
            Editor.SetCaret(hit.Context, hit.Position);
            (DocPosition begin, DocPosition end) = Editor.WordAt(hit.Position);
            // An empty word leaves only the caret, with no selection.
            if (begin != end)
                Editor.SetSelection(begin, end);
            InvalidateVisual();
        }

        private void ReadSelectParagraph(HitResult hit)
        {
            Editor.SetCaret(hit.Context, hit.Position);
            // The caret is still moved when the paragraph index is out of range; only the
            // selection is skipped.
            if (hit.Position.Paragraph < 0 || hit.Position.Paragraph >= Editor.Paragraphs.Count)
                return;
            Editor.SetSelection(new DocPosition(hit.Position.Paragraph, 0),
                                 new DocPosition(hit.Position.Paragraph,
                                                     Editor.Paragraphs[hit.Position.Paragraph].Length));
            InvalidateVisual();
        }

        /// <summary>From the menu of a reader right-click: selects the word at
        /// the menu's point.</summary>
        public void ReadSelectWordAtMenuPoint()
        {
            if (_readMode && _readMenuHit is { } hit)
                ReadSelectWord(hit);
        }

        /// <summary>Likewise from the reader's menu: the paragraph whole.</summary>
        public void ReadSelectParagraphAtMenuPoint()
        {
            if (_readMode && _readMenuHit is { } hit)
                ReadSelectParagraph(hit);
        }

        /// <summary>Extends a reader's selection through the word under the menu's
        /// point when that point lies before or after the selection. A no-op
        /// outside the reader's mode, with no menu point, without a selection,
        /// in another cell than the selection's, or in a header/footer.</summary>
        public void ReadSelectToMenuPoint()
        {
            if (!_readMode || _readMenuHit is not { } hit || Editor.Selection.IsEmpty)
                return;
            // The hit must fall in the same cell object as the selection.
            if (!ReferenceEquals(hit.Cell, Editor.Cell) || Editor.Band != null)
                return;
            DocPosition low = Editor.Selection.Start, high = Editor.Selection.End;
            (DocPosition begin, DocPosition end) = Editor.WordAt(hit.Position);
            // Past the end, the start stays fixed and the selection reaches the word's end; before
            // the start, it is anchored at the old end and reaches the word's beginning.
            if (hit.Position > high)
                Editor.SetSelection(low, end > high ? end : hit.Position);
            else if (hit.Position < low)
                Editor.SetSelection(high, begin < low ? begin : hit.Position);
            InvalidateVisual();
        }

        /// <summary>Arrows, page keys, Home/End and the copy command for the
        /// reader's selection; everything else is the editor's keyboard.</summary>
        public bool ReadKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers mods)
        {
            if (!_readMode)
                return false;
            bool shift = mods.HasFlag(Avalonia.Input.KeyModifiers.Shift);
            bool ctrl = mods.HasFlag(Avalonia.Input.KeyModifiers.Control);
            bool alt = mods.HasFlag(Avalonia.Input.KeyModifiers.Alt);
            // Only combinations with Ctrl or Alt are looked up as commands; everything else goes
            // to scrolling.
            if (ctrl || alt)
            {
                // The copy command or Ctrl+Insert copies; the select-all command selects all.
                string command = Shortcuts.CommandFor(
                                  (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "")
                                  + (shift ? "Shift+" : "") + key);
                // Ctrl+Insert copies even when no shortcut is mapped to it.
                if (command == "Copy" || (ctrl && !alt && !shift && key == Avalonia.Input.Key.Insert))
                {
                    CopyRequested?.Invoke();
                    return true;
                }
                if (command == "SelectAll")
                {
                    Editor.SelectAll();
                    InvalidateVisual();
                    return true;
                }
            }
            return ReadScrollKey(key, mods);
        }

        // --- Links -----------------------------------------------------------

        /// <summary>The link under a screen point, if a run there carries one;
        /// the host's Ctrl+click asks the same way.</summary>
        public string? LinkUnder(Avalonia.Point pt)
        {
            if (_pageRects.Length == 0)
                return null;
            var (page, x, y) = ToPage(pt);
            var at = Layout.HitTestCell(page, x, y);
            List<Paragraph> paragraphs = at.Cell?.Paragraphs ?? Editor.Document.Paragraphs;
            if (at.Position.Paragraph < 0 || at.Position.Paragraph >= paragraphs.Count)
                return null;
            Paragraph paragraph = paragraphs[at.Position.Paragraph];
            int offset = Math.Clamp(at.Position.Offset, 0, paragraph.Length);
            CaretBox? caret = Layout.CaretAt(at.Context,
                                new DocPosition(at.Position.Paragraph, offset), -1);
            if (caret is null || caret.Value.Page >= _pageRects.Length)
                return null;
            Avalonia.Rect pageRect = _pageRects[caret.Value.Page];
            double scale = Scale;
            double iconX = pageRect.X + caret.Value.X * scale;
            double iconY = pageRect.Y + caret.Value.Y * scale;
            double iconB = iconY + caret.Value.Height * scale;
            // The point has to lie within 3 of the line's height and within the larger of 10 or
            // the line height across from the caret. At scale 1 and a line of 16, that is 16 to
            // each side.
            if (pt.Y < iconY - 3 || pt.Y > iconB + 3
                || Math.Abs(pt.X - iconX) > Math.Max(10, caret.Value.Height * scale))
                return null;
            // The link at the offset, else the one just after it.
            return paragraph.FormatAt(offset).Hyperlink
                ?? (offset < paragraph.Length
                        ? paragraph.FormatAt(offset + 1).Hyperlink
                        : null);
        }

        /// <summary>The page the reader is looking at, taken near the top
        /// middle of the view.</summary>
        public int PageInView
        {
            get
            {
                // In page mode, or with no scroll or pages, the current page is given, clamped to
                // 0 when the layout has no pages.
                if (_mode == ViewMode.Page || _scroll is null || _pageRects.Length == 0)
                    return Math.Clamp(_currentPage, 0, Math.Max(0, Layout.PageCount - 1));
                // The probe sits below the view's top by a third of the viewport, at most 60; a
                // viewport of 120 probes 40 down.
                return ToPage(new Avalonia.Point(_scroll.Offset.X + _scroll.Viewport.Width / 2,
                                                 _scroll.Offset.Y
                                                 + Math.Min(60, _scroll.Viewport.Height / 3))).Item1;
            }
        }

        /// <summary>Ctrl+Home (readmode): the caret goes to the top of the
        /// view, on the page in view.</summary>
        public void CaretToTopOfView()
        {
            if (_pageRects.Length == 0)
                return;
            Avalonia.Point line;
            if (_scroll is null)
                line = new Avalonia.Point(Bounds.Width / 2, 8);
            else
                line = new Avalonia.Point(_scroll.Offset.X + _scroll.Viewport.Width / 2,
                                          _scroll.Offset.Y + 8);
            int page = PageInView;
            // A probe falling in the gap above the page is moved 1 inside the page's top edge.
            if (page < _pageRects.Length && line.Y < _pageRects[page].Y)
                line = new Avalonia.Point(line.X, _pageRects[page].Y + 1);
            (int picked, double x, double y) = ToPage(line);
            HitResult at = Layout.HitTestCell(picked, x, y);
            Editor.SetCaret(at.Context, at.Position);
        }
    }
}
