using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

public sealed partial class DocumentView : Control
{
    /// <summary>
    /// Handled here rather than in the window's accelerators, so a modifier belongs to
    /// the page actually being read rather than to a window-wide shortcut;
    /// ScrollViewer consumes the plain arrow keys, and without this a read window
    /// cannot be scrolled from the keyboard at all.
    /// </summary>
    public bool ReadScrollKey(Key key, KeyModifiers mods)
    {
        // Returning false hands the key back, so outside read mode, and with Alt or Meta held,
        // nothing is taken.
        if (!_readMode || mods.HasFlag(KeyModifiers.Alt) || mods.HasFlag(KeyModifiers.Meta))
        {
            return false;
        }
        bool shift = mods.HasFlag(KeyModifiers.Shift);
        bool control = mods.HasFlag(KeyModifiers.Control);
        // Control with any other key is left unhandled, so window shortcuts still receive it.
        if (control && key is not (Key.End or Key.Home))
        {
            return false;   // Control only goes with Home and End
        }
        switch (key)
        {
            case Key.Down:
                Pan(0, 48);
                break;
            case Key.Up:
                Pan(0, -48);
                break;
            case Key.Right:
                Pan(48, 0);
                break;
            case Key.Left:
                Pan(-48, 0);
                break;
            case Key.PageDown:
                TurnPage(1);
                break;
            case Key.PageUp:
                TurnPage(-1);
                break;
            case Key.Space:
                // With Shift held, Space turns back a page.
                TurnPage(shift ? -1 : 1);
                break;
            case Key.Home:
                // In page view the page changes before the pan, so the pan applies to the new
                // page.
                if (_mode == ViewMode.PageView)
                {
                    CurrentPage = 0;
                }
                Pan(0, double.NegativeInfinity);
                break;
            case Key.End:
                if (_mode == ViewMode.PageView)
                {
                    CurrentPage = Layout.PageCount - 1;
                }
                Pan(0, double.PositiveInfinity);
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the context menu is open at the keyboard rather than asked for by the
    /// right button - which decides where the menu appears, not what it does.
    /// </summary>
    public bool ContextByKeyboard { get; private set; }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var at = e.GetPosition(this);
        var pt = e.GetCurrentPoint(this);
        var b = pt.Properties;
        if (InputTrace.Enabled)
        {
            InputTrace.Log($"page: press   left={b.IsLeftButtonPressed} right={b.IsRightButtonPressed} middle={b.IsMiddleButtonPressed} kind={b.PointerUpdateKind} device={e.Pointer.Type} clicks={e.ClickCount} at {at.X:0},{at.Y:0}");
        }

        if (_readMode)
        {
            // Every press clears the read state first, so a press whose release never arrived
            // leaves nothing behind.
            _pendingContext = null;
            _readDown = null;
            _readDragging = false;
            _readDragged = false;
            _readMulti = false;
            _readMenuAsked = false;
            if (!b.IsLeftButtonPressed)
            {
                return;
            }
            // The press point is measured against the scroll viewer when there is one, so the slop
            // tests compare points in a frame that stays put while the page scrolls. The link is
            // taken at the press, so the release follows the link that was pressed, not whatever
            // lies under the release.
            _readDown = (e.GetPosition(_scroll ?? (Visual)this), LinkUnder(at));
            if (IsFinger(e))
            {
                // A finger's movement is the window's to turn the page with, and the
                // release is left to find the link.
                return;
            }
            var target = HitAt(at);
            // Double and triple clicks are marked as multi so that their release follows no link.
            if (e.ClickCount == 2)
            {
                _readMulti = true;
                ReadSelectWord(target);
            }
            else if (e.ClickCount >= 3)
            {
                _readMulti = true;
                ReadSelectParagraph(target);
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && !Editor.Selection.IsEmpty
                     && target.Cell == Editor.Cell)
            {
                _readMulti = true;
                Editor.ExtendTo(target.Position);
            }
            else
            {
                // A press and a move say nothing of a selection; only a move that goes
                // somewhere creates one, so a click still turns into a link at the
                // release.
                _readAnchor = target;
                _readDragging = true;
                e.Pointer.Capture(this);
            }
            e.Handled = true;
            return;
        }

        // A double click on a band opens it for editing.
        if (e.ClickCount == 2 && Editor.Band is null)
        {
            var band = BandUnder(at);
            if (band is not null)
            {
                _bandPage = ToPage(at).Page;
                Editor.SetCaret(new EditContext(null, band), new DocPosition(0, 0));
                CaretTo(HitAt(at));
                InvalidateVisual();
                e.Handled = true;
                return;
            }
        }

        // A click outside the band in view starts a new story rather than editing it;
        // the band keeps what it holds, the way the body keeps its own text.
        if (Editor.Band is not null && BandUnder(at) is null)
        {
            pt = e.GetCurrentPoint(this);
            var bp = pt.Properties;
            if (bp.IsLeftButtonPressed)
            {
                // Only the left button leaves the band; a right click outside it keeps the band
                // open.
                LeaveBand();
            }
        }

        var hit = HitAt(at);
        var p = hit.Position;
        // Positions in different stories cannot be compared, so the selection tests below need the
        // same cell and the very same band instance.
        bool sameStory = hit.Cell == Editor.Cell
                         && ReferenceEquals(hit.Band, Editor.Band);

        if (b.IsRightButtonPressed)
        {
            var underFloat = FloatingUnder(at);
            if (underFloat is { } fl)
            {
                _float = fl;
                _picture = null;
                _preview = null;
                _movePreview = null;
                Editor.SetCaret(ContextOf(fl.Frame),
                    new DocPosition(fl.Paragraph, 0));
                Editor.SelectedFrame = fl.Frame.Frame;
                Editor.SelectedPicture = null;
                InvalidateVisual();
                // A menu over a frame or picture carries no misspelled word.
                _pendingContext = (Editor.Selection.Start, null, at);
                e.Handled = true;
                return;
            }
            var underPic = PictureUnder(at);
            if (underPic is { } pp)
            {
                _float = null;
                SelectPicture(pp);
                _pendingContext = (Editor.Selection.Start, null, at);
                e.Handled = true;
                return;
            }

            // A right click inside the selection keeps it; elsewhere it moves the
            // caret there, as any menu over the page would.
            if (!sameStory || Editor.Selection.IsEmpty
                || p < Editor.Selection.Start || p > Editor.Selection.End)
            {
                CaretTo(hit);
            }
            _pendingContext = (p, MisspelledWordAt(p), at);
            e.Handled = true;
            return;
        }

        // Middle and other buttons do nothing on the page.
        if (!b.IsLeftButtonPressed)
        {
            return;
        }

        // The layout options button.
        if (LayoutButtonRect() is { } lb && lb.Contains(at))
        {
            LayoutOptionsRequested?.Invoke(new Point(lb.X, lb.Bottom));
            e.Handled = true;
            return;
        }

        // A frame being moved or resized owns the drag rather than the glyph run
        // under it.
        bool finger = IsFinger(e);
        if (finger != _fingerLast)
        {
            _fingerLast = finger;
            InvalidateVisual();
        }
        _pictureNote = null;
        int g = GripAt(at, finger);
        if (g >= 0) {
            var pr = PictureRect();
            if (pr is { } r)
            {
                // A finger's movement is the picture to resize; without this the
                // window's swipe would start turning the page instead.
                if (finger)
                {
                    e.PreventGestureRecognition();
                }
                _grip = g;
                _gripFrom = at;
                // The starting size is kept in document units, for example 300 by 150 pixels at
                // Scale 1.5 gives 200 by 100.
                _gripStart = (r.Width / Scale, r.Height / Scale);
                _preview = _gripStart;
            // The caret goes to the object's anchor, so the resize lands in the story
            // the object sits in.
            if (_float is { } fl)
            {
                Editor.SetCaret(ContextOf(fl.Frame),
                    new DocPosition(fl.Paragraph, 0));
            }
            else if (_picture is { Box.Line: ImageLine im, Box.ParagraphIndex: >= 0 } line)
            {
                var anchor = line.Box.ParagraphIndex;
                Editor.SetCaret(new DocPosition(anchor, im.Start));
            }
            else if (_picture is { Box.ParagraphIndex: >= 0 } ln2 && _pictureSpan is { } sp)
            {
                Editor.SetCaret(new DocPosition(ln2.Box.ParagraphIndex, sp.Start));
            }
            else if (_picture is { Box.Cell: { } c, Box.CellParagraphIndex: >= 0 } bp
                     && (_picture.Value.Box.Line as ImageLine is { } ib ? ib.Start
                         : _pictureSpan?.Start) is { } bi
                     && bi >= 0)
            {
                Editor.SetCaret(new EditContext(c, null),
                    new DocPosition(bp.Box.CellParagraphIndex, bi));
            }
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }

        // A floating frame is alone in the line laid for it - its glyphs are its
        // caption's, under the band's own clip - so the hit has to be the frame's
        // rectangle rather than a line-box test.
        if (FloatingUnder(at) is { } fl2)
        {
            // A finger takes the frame only if it is already the selected one: the same page, the
            // same anchor and the same frame instance. Any other touch only selects.
            bool selectOnly = finger && !(_float is { } was
                && was.Page == fl2.Page && was.Frame.Anchor == fl2.Frame.Anchor
                && ReferenceEquals(was.Frame.Frame, fl2.Frame.Frame));
            _float = fl2;
            _picture = null;
            _preview = null;
            _movePreview = null;
            Editor.SetCaret(ContextOf(fl2.Frame), new DocPosition(fl2.Paragraph, 0));
            Editor.SelectedFrame = fl2.Frame.Frame;
            Editor.SelectedPicture = null;
            // With no frame on the hit, the first picture frame with an image at the anchor is the
            // one moved. The anchor must hold one, or First throws.
            var dragged = fl2.Frame.Frame
                ?? fl2.Frame.Anchor.Frames.First(f => f.Kind == FrameKind.Picture
                                              && f.Image is not null);
            if (selectOnly)
            {
                // A finger's first touch only selects the frame; a touch on the frame
                // already selected takes it.
                _movePreview = null;
            }
            else
            {
                if (finger)
                {
                    e.PreventGestureRecognition();
                }
                _moving = true;
                _moveFrom = at;
                // The offsets are recorded at the press, and the drag adds its delta to them.
                _moveStart = (dragged.HOffset, dragged.VOffset);
                _movePreview = (0, 0);
                e.Pointer.Capture(this);
            }
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Elsewhere on a picture's own run: the picture is selected and a press-drag
        // moves it. Costs the double click inside a picture its word selection, as in
        // Pages.
        if (PictureUnder(at) is { } pic)
        {
            // Pictures are matched by page and box position within half a pixel, and only when no
            // floating frame was selected.
            bool selectOnly = finger && !(_float is null && _picture is { } was
                && was.Page == pic.Page
                && Math.Abs(was.Box.X - pic.Box.X) < 0.5
                && Math.Abs(was.Box.Y - pic.Box.Y) < 0.5);
            _float = null;
            SelectPicture(pic);
            if (selectOnly)
            {
                InvalidateVisual();
                e.Handled = true;
                return;
            }
            if (finger)
            {
                e.PreventGestureRecognition();
            }
            _moving = true;
            _moveFrom = at;
            // An inline picture has no offsets of its own, so only the delta counts.
            _moveStart = (0, 0);
            _movePreview = (0, 0);
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }

        // A click away from any frame lets it go before the text editing below acts
        // on the caret.
        if (_picture is not null || _float is not null)
        {
            _picture = null;
            _float = null;
            _preview = null;
            _movePreview = null;
            Editor.SelectedFrame = null;
            Editor.SelectedPicture = null;
            InvalidateVisual();
        }

        _preferredX = null;
        if (e.ClickCount == 2)
        {
            CaretTo(hit);
            var (a, b2) = Editor.WordAt(p);
            Editor.SetSelection(a, b2);
        }
        else if (e.ClickCount >= 3)
        {
            CaretTo(hit);
            var para = Editor.Paragraphs[p.Paragraph];
            Editor.SetSelection(new DocPosition(p.Paragraph, 0),
                new DocPosition(p.Paragraph, para.Length));
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && sameStory)
        {
            Editor.ExtendTo(p);
        }
        else if (!finger && sameStory && !Editor.Selection.IsEmpty
                 && p >= Editor.Selection.Start && p < Editor.Selection.End)
        {
            // A press on words already selected holds them to be moved; a press-drag
            // that travels takes them there, and a press that never travels places
            // the caret on release.
            _textDrag = true;
            _textDragActive = false;
            _textDragFrom = at;
            _dropHit = null;
            e.Pointer.Capture(this);
            if (InputTrace.Enabled)
            {
                InputTrace.Log($"page: press on the selection {Editor.Selection.Start}-{Editor.Selection.End} at {p}: a text drag is held");
            }
        }
        else
        {
            if (InputTrace.Enabled)
            {
                InputTrace.Log($"page: press places the caret at {p} (selection {Editor.Selection.Start}-{Editor.Selection.End}, empty {Editor.Selection.IsEmpty}, same story {sameStory}, finger {finger})");
            }
            CaretTo(hit);
            _dragging = true;
            e.Pointer.Capture(this);
        }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_readMode)
        {
            if (_readDragging)
            {
                // A slip of the pointer within a few pixels of the press is not a drag.
                if (!_readDragged && _readDown is { } start)
                {
                    var p = e.GetPosition(_scroll ?? (Visual)this);
                    if (Math.Abs(p.X - start.At.X) > 3
                        || Math.Abs(p.Y - start.At.Y) > 3)
                    {
                        _readDragged = true;
                        // The selection starts from where the press was.
                        Editor.SetCaret(_readAnchor.Context, _readAnchor.Position);
                    }
                }
                if (_readDragged)
                {
                    CaretTo(HitAt(e.GetPosition(this)), extend: true);
                }
                return;
            }
            // A finger never gets the hand cursor, since it has no hover.
            bool on = !IsFinger(e) && LinkUnder(e.GetPosition(this)) is not null;
            if (on != _readOverLink)
            {
                _readOverLink = on;
                Cursor = new Cursor(on ? StandardCursorType.Hand : StandardCursorType.Ibeam);
            }
            return;
        }
        // The drag has to keep the gestures the window would otherwise have taken,
        // or a finger on the picture turns the page as it moves.
        if (_grip >= 0 || _moving)
        {
            if (IsFinger(e))
            {
                e.PreventGestureRecognition();
            }
        }
        if (_grip >= 0)
        {
            _preview = SizeFromDrag(e.GetPosition(this), e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            InvalidateVisual();
            return;
        }
        if (_moving)
        {
            var p = e.GetPosition(this);
            // The offset is in document units, so 30 pixels at Scale 1.5 is a move of 20.
            _movePreview = ((p.X - _moveFrom.X) / Scale, (p.Y - _moveFrom.Y) / Scale);
            InvalidateVisual();
            return;
        }
        if (_picture is not null || _float is not null)
        {
            if (!_dragging)
            {
                var g = GripAt(e.GetPosition(this));
                // Grips 0 and 2 share one diagonal cursor, and grips 1 and 3 the other.
                Cursor = new Cursor(g switch
                {
                    0 or 2 => StandardCursorType.TopLeftCorner,
                    1 or 3 => StandardCursorType.TopRightCorner,
                    _ when FloatingUnder(e.GetPosition(this)) is not null
                        || PictureUnder(e.GetPosition(this)) is not null
                        => StandardCursorType.SizeAll,
                    _ => StandardCursorType.Ibeam
                });
            }
        }
        if (_textDrag)
        {
            var p3 = e.GetPosition(this);
            if (InputTrace.Enabled)
            {
                InputTrace.Log($"page: move with a text drag held, at {p3.X:0},{p3.Y:0} (from {_textDragFrom.X:0},{_textDragFrom.Y:0}), pulled {_textDragActive}");
            }
            // Once the drag has travelled more than 4 pixels it stays active for the rest of the
            // drag.
            if (!_textDragActive
                && (Math.Abs(p3.X - _textDragFrom.X) > 4 || Math.Abs(p3.Y - _textDragFrom.Y) > 4))
            {
                _textDragActive = true;
            }
            if (_textDragActive)
            {
                _dropHit = HitAt(p3);
                // The cursor shows copy while Control is held, but the release reads Control
                // again, and that reading decides.
                Cursor = new Cursor(e.KeyModifiers.HasFlag(KeyModifiers.Control)
                    ? StandardCursorType.DragCopy : StandardCursorType.DragMove);
                InvalidateVisual();
            }
            return;
        }
        if (!_dragging)
        {
            return;
        }
        CaretTo(HitAt(e.GetPosition(this)), extend: true);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (InputTrace.Enabled) {
            InputTrace.Log($"page: release button={e.InitialPressMouseButton} handled={e.Handled} source-is-page={ReferenceEquals(e.Source, this)}");
        }
        base.OnPointerReleased(e);
        if (_readMode)
        {
            // The press state is copied out and reset before anything acts on it, so a handler
            // raised by LinkRequested finds no press still pending.
            var down = _readDown;
            bool dragged = _readDragged;
            bool multi = _readMulti;
            bool menu = _readMenuAsked;
            _readDown = null;
            _readDragged = false;
            _readMulti = false;
            _readMenuAsked = false;
            if (_readDragging)
            {
                _readDragging = false;
                e.Pointer.Capture(null);
            }
            // All three flags must be clear: a drag that selected, a double or triple click, or a
            // menu request each forbid following the link. The 10-pixel tolerance is wider than
            // the 3-pixel drag slop, but any move past 3 has already set dragged.
            if (down is { } d && !dragged && !multi && !menu
                && Math.Abs(e.GetPosition(_scroll ?? (Visual)this).X - d.At.X) < 10
                && Math.Abs(e.GetPosition(_scroll ?? (Visual)this).Y - d.At.Y) < 10)
            {
                // A click that did not travel follows the link under it, or otherwise
                // shrinks a selection back to the caret.
                if (d.Link is { } url)
                {
                    LinkRequested?.Invoke(url);
                }
                else if (!Editor.Selection.IsEmpty)
                {
                    Editor.SetCaret(Editor.Selection.Active);
                    InvalidateVisual();
                }
            }
            return;
        }
        // Only one drag kind can be live. Each one returns once it is finished, so only a plain
        // selection or an idle release reaches the event at the end.
        if (_moving)
        {
            _moving = false;
            e.Pointer.Capture(null);
            var dm = _movePreview;
            _movePreview = null;
            // A release within 2 units of the press is not a move, so a click on a picture never
            // shifts it.
            if (dm is { } mp && (Math.Abs(mp.Dx) > 2 || Math.Abs(mp.Dy) > 2))
            {
                DropPicture(mp.Dx, mp.Dy);
            }
            InvalidateVisual();
            return;
        }
        if (_grip >= 0)
        {
            _grip = -1;
            e.Pointer.Capture(null);
            FinishResize();
            return;
        }
        if (_textDrag)
        {
            FinishTextDrag(e.GetPosition(this), e.KeyModifiers.HasFlag(KeyModifiers.Control));
            e.Pointer.Capture(null);
            return;
        }
        if (_dragging)
        {
            _dragging = false;
            e.Pointer.Capture(null);
        }
        PointerSelectionEnded?.Invoke();
    }

    // The release is where held words are let go; a press that never travelled is a
    // plain click that places the caret.
    private void FinishTextDrag(Point at, bool copy)
    {
        // The flag is read before it is reset, since the reset clears it.
        bool active = _textDragActive;
        _textDrag = false;
        _textDragActive = false;
        _dropHit = null;
        // The drag cursors set during the move are put back.
        Cursor = new Cursor(StandardCursorType.Ibeam);
        var hit = HitAt(at);
        if (InputTrace.Enabled)
        {
            InputTrace.Log($"page: text drag let go at {at.X:0},{at.Y:0}, pulled {active}, drop {hit.Position}, selection {Editor.Selection.Start}-{Editor.Selection.End}");
        }
        if (!active)
        {
            // A held press that never travelled places the caret where it was pressed, not where
            // it was let go.
            CaretTo(HitAt(_textDragFrom));
            InvalidateVisual();
            PointerSelectionEnded?.Invoke();
            return;
        }
        // The drop goes to the story under the release point, which may be another cell or band
        // than the source.
        Editor.MoveSelectionTo(new EditContext(hit.Cell, hit.Band),
            hit.Position, copy);
        InvalidateVisual();
        PointerSelectionEnded?.Invoke();
    }
}
