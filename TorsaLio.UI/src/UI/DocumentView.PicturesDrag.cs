/*
 * Handles the selected picture for the view: a spoken description of it, dropping a dragged
 * picture, re-finding the floating frame after layout, selecting an inline picture, and sizing
 * from a grip drag. They share the view's selection state: _float for a floating picture, _picture
 * with _pictureSpan for one inside a text line, and _grip, _gripFrom and _gripStart for resizing.
 * Layout rebuilds the floating frames, so every change that calls Relayout is followed by
 * RefindFloating before _float is read again.
 */
using System;
using System.Linq;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI
{
    // The picture notes, handle dragging and geometry of DocumentView.
    public sealed partial class DocumentView
    {
        /// <summary>Accessibility text for the selected picture.</summary>
        public string? SelectedPictureDescription
        {
            get
            {
                // A floating picture is described before an inline one, so when both are set the
                // inline one is ignored.
                if (_float is { } floated)
                {
                    // Uses the held frame, else the anchor paragraph's first picture frame; if
                    // neither exists, both sizes read 0 and the wrap reads "floating".
                    var frame = floated.Frame.Frame ?? floated.Frame.Anchor.Frames
                        .FirstOrDefault(f => f.Kind == FrameKind.Picture);
                    // Square, Tight and Through share one phrase; a null or unlisted wrap falls to
                    // "floating".
                    string wrap = frame?.Wrap switch
                    {
                        WrapKind.Square or WrapKind.Tight or WrapKind.Through => L.T("text wraps around it"),
                        WrapKind.TopAndBottom => L.T("text above and below"),
                        WrapKind.Behind => L.T("behind the text"),
                        WrapKind.InFront => L.T("in front of the text"),
                        _ => L.T("floating"),
                    };
                    return L.T("Picture {0} × {1} {2} — {3}; drag the middle to move it",
                                 Length.Format(frame?.Width ?? 0, DisplayUnit),
                                 Length.Format(frame?.Height ?? 0, DisplayUnit),
                                 UnitLabel, wrap);
                }

                if (_picture is { } picture)
                {
                    // A picture inside a run of text is measured by its span; otherwise the line
                    // itself must be an image line.
                    if (_pictureSpan is { } span)
                        return L.T("Picture {0} × {1} {2} — in line with the text; Ctrl+E centres it, right-click for wrapping",
                                     Length.Format(span.Width, DisplayUnit),
                                     Length.Format(span.Height, DisplayUnit), UnitLabel);
                    if (picture.Box?.Line is ImageLine image)
                        return L.T("Picture {0} × {1} {2} — in line with the text; Ctrl+E centres it, right-click for wrapping",
                                     Length.Format(image.Width, DisplayUnit),
                                     Length.Format(image.Height, DisplayUnit), UnitLabel);
                }

                // Null when nothing is selected, or when an inline selection has neither a span
                // nor an image line.
                return null;
            }
        }

        // Dropping a grabbed picture: move it by the drag distance.
        private void DropPicture(double dx, double dy)
        {
            // Both values are in layout units on the page, the picture's current top-left before
            // the drag is added.
            double left, top;
            if (_float is { } selected)
            {
                left = selected.Frame.Left;
                top = selected.Frame.Top;
            }
            else if (_picture is { } picture && (picture.Box.Line is ImageLine || _pictureSpan != null))
            {
                // Becomes floating, keeping the spot and wrapping the text.
                left = picture.Box.X + (_pictureSpan?.X ?? 0);
                // A picture in a span sits on the baseline, so its top is the baseline minus its
                // height: baseline 200 and height 50 give 150.
                top = _pictureSpan is { } whole ? picture.Box.Baseline - whole.Height : picture.Box.Y;
                double width = Editor.PictureRoom().Item1;
                // If the wrap is refused, the layout is refreshed and the picture is not moved.
                if (!Editor.SetPictureWrap(WrapKind.Square, width))
                {
                    Relayout();
                    return;
                }

                // The inline selection is cleared; relayout builds the new floating frame and
                // RefindFloating puts it in _float.
                _picture = null;
                Relayout();
                RefindFloating();
            }
            else return;

            left += dx;
            top += dy;
            // The move is measured again from where the picture landed, up to three times.
            for (int step = 0; step < 3 && _float is { } held; step++)
            {
                var anchor = held.Frame.Frame
                    ?? held.Frame.Anchor.Frames.FirstOrDefault(f => f.Kind == FrameKind.Picture);
                if (anchor == null) break;
                // The delta is what remains between the target and where layout last placed the
                // frame: a target left of 100 with the frame at 90 adds 10 to the offset on the
                // next pass.
                double deltaX = left - held.Frame.Left;
                double deltaY = top - held.Frame.Top;

                // A nudge too small to matter, or a refused move, ends it.
                if (Math.Abs(deltaX) < 0.05 && Math.Abs(deltaY) < 0.05
                    || !Editor.MoveFloatingPicture(anchor.HOffset + deltaX,
                                                      anchor.VOffset + deltaY))
                    break;
                // Frames are rebuilt by layout, so the held tuple must be found again before the
                // next pass.
                Relayout();
                RefindFloating();
            }

            // Repaints even when no step moved the picture.
            InvalidateVisual();
        }

        /// <summary>
        /// Restores _float after layout, first by the editor's selected frame and then by the old
        /// anchor paragraph; if neither matches, _float stays null.
        /// </summary>
        private void RefindFloating()
        {
            var held = _float;
            _float = null;
            // First by the selected frame, under any paragraph.
            if (Editor.SelectedFrame is { } selected)
                foreach (var (index, placed) in FloatingPictures())
                    if (placed.Frame == selected)
                    {
                        _float = (index, placed, AnchorIndex(placed));
                        return;
                    }
            if (held is not { } gone)
                return;
            // Otherwise by the paragraph it was anchored to.
            var paragraphs = gone.Frame.Cell?.Paragraphs ?? Editor.Document.Paragraphs;
            // An anchor index that is no longer in range leaves nothing selected.
            if (gone.Paragraph < 0 || gone.Paragraph >= paragraphs.Count)
                return;
            Paragraph anchored = paragraphs[gone.Paragraph];
            foreach (var (index, placed) in FloatingPictures())
                if (placed.Anchor == anchored)
                {
                    _float = (index, placed, gone.Paragraph);
                    return;
                }
        }

        // A picture inside the text line: selecting it puts the caret before it,
        // so Ctrl+E works on it like on text; the bounding box just shows.
        private void SelectPicture((int Page, LineBox Line) found)
        {
            _picture = found;
            // _hitSpan is kept only when the line is not an image line of its own.
            _pictureSpan = found.Line.Line is ImageLine ? null : _hitSpan;
            _preview = null; _movePreview = null;
            Editor.SelectedFrame = null;
            Editor.SelectedPicture = null;
            // With no span and no image line the offset is -1, and the caret and SelectedPicture
            // stay unchanged.
            int offset = found.Line.Line is ImageLine image
                ? image.Start : _pictureSpan?.Start ?? -1;
            // Inside a table cell the index counts the cell's paragraphs, not the body's.
            int paragraph = found.Line.Cell != null ? found.Line.CellParagraphIndex : found.Line.ParagraphIndex;
            if (offset >= 0 && paragraph >= 0)
            {
                Editor.SetCaret(found.Line.Cell is { } f
                    ? new EditContext(f) : EditContext.Body,
                                  new DocPosition(paragraph, offset));
                // Sums run text lengths until one starts exactly at the offset and is an image;
                // that run becomes SelectedPicture.
                int run = 0;
                foreach (Run candidate in (found.Line.Cell?.Paragraphs ?? Editor.Document.Paragraphs)[paragraph].Runs)
                {
                    if (run == offset && candidate.Kind == RunKind.Image)
                    {
                        Editor.SelectedPicture = candidate;
                        break;
                    }
                    run += candidate.Text.Length;
                }
            }
            InvalidateVisual();
        }

        // The size a grip drag yields from the pointer, the opposite corner fixed;
        // unless free, the proportion at the grab is kept, led by the larger move.
        private (double Width, double Height) SizeFromDrag(Avalonia.Point pt, bool free)
        {
            // Screen movement is divided by Scale to give layout units.
            double dx = (pt.X - _gripFrom.X) / Scale, dy = (pt.Y - _gripFrom.Y) / Scale;
            // For grips 0 and 3 a leftward drag widens, and for grips 0 and 1 an upward drag
            // heightens: grip 0 dragged 20 px left at scale 2 gives dx -10 and width +10.
            double sx = _grip is 0 or 3 ? -1 : 1, sy = _grip is 0 or 1 ? -1 : 1;
            double width = _gripStart.Width + sx * dx;
            double height = _gripStart.Height + sy * dy;
            if (!free && _gripStart.Width > 0 && _gripStart.Height > 0)
            {
                double proportion = _gripStart.Width / _gripStart.Height;
                // The larger move leads: from 200 × 100 (proportion 2), a width of 240 gives a
                // height of 120.
                if (Math.Abs(sx * dx) >= Math.Abs(sy * dy))
                    height = width / proportion;
                else
                    width = height * proportion;
            }
            // Neither side drops below 9 units, even when the drag passes the fixed corner.
            return (Math.Max(9, width), Math.Max(9, height));
        }
    }
}
