/*
 * Scrolling, text-input and hit-testing helpers for the document view, all working on the view's
 * scroll viewer, layout pages and editor. Page keys either scroll the viewer by most of a screen
 * or, in page mode, turn to the next or previous page. A nested input-method client reports the
 * editor's current paragraph, selection and caret rectangle to the platform. Small helper objects
 * have their fields filled in by the caller before their methods run: one draws band rules, one
 * finds the picture frame under a point, and one carries out key commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using TorsaLio.Layout;
using TorsaLio.Spelling;

namespace TorsaLio.UI;

/// <summary>Draws the whole document page by page and lets the writer edit it.</summary>
public sealed partial class DocumentView : Control
{
    /// <summary>
    /// Returns without doing anything when there is no scroll viewer. The new offset is clamped to
    /// the range 0 to extent minus viewport on each axis. For example, with an extent height of
    /// 2000, a viewport of 800 and an offset of 1100, scrolling by 300 stops at 1200.
    /// </summary>
    private void ScrollBy(double dx, double dy)
    {
        if (_scroll is null)
            return;
        var maxX = Math.Max(0, _scroll.Extent.Width - _scroll.Viewport.Width);
        var maxY = Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height);
        _scroll.Offset = new Vector(Math.Clamp(_scroll.Offset.X + dx, 0, maxX), Math.Clamp(_scroll.Offset.Y + dy, 0, maxY));
    }

    private void ScrollPage(int delta)
    {
        // Uses the view's own extent field, with one unit of slack, to decide whether the whole
        // content already fits in the viewport.
        var noScroll = _scroll is null || _extent.Height <= _scroll.Viewport.Height + 1;
        // Counts as at the edge when within one unit of the bottom while paging down, or of the
        // top while paging up.
        var atEdge = _scroll is not null && (delta > 0
            ? _scroll.Offset.Y >= _scroll.Extent.Height - _scroll.Viewport.Height - 1
            : _scroll.Offset.Y <= 1);
        // In page mode, paging at an edge, or when nothing can scroll, turns the page instead of
        // scrolling.
        if (_mode == ViewMode.Page && (noScroll || atEdge))
        {
            CurrentPage = CurrentPage + delta;
            return;
        }
        // Otherwise scrolls by 90% of the viewport height, so a viewport of 600 and a delta of -1
        // moves up by 540. The 400 is used only when there is no scroll viewer, and ScrollBy then
        // returns without scrolling.
        ScrollBy(0, delta * (_scroll?.Viewport.Height ?? 400) * 0.9);
    }

    /// <summary>
    /// Tells the platform input method about the text around the caret. It has no preedit support,
    /// so SetPreeditText does nothing.
    /// </summary>
    private sealed class EditorInputClient : TextInputMethodClient
    {
        private readonly DocumentView _view;
        public EditorInputClient(DocumentView view)
        {
            _view = view;
            // Because it subscribes here, every selection or document change raises the
            // surrounding-text, selection and cursor-rectangle notifications together.
            view.Editor.SelectionChanged += Notify;
            view.Editor.DocumentChanged += Notify;
        }
        private void Notify() { RaiseSurroundingTextChanged(); RaiseSelectionChanged(); RaiseCursorRectangleChanged(); }
        public override Visual TextViewVisual => _view;
        public override bool SupportsPreedit => false;
        public override bool SupportsSurroundingText => true;
        public override string SurroundingText
        {
            get
            {
                var p = _view.Editor.Selection.Active.Paragraph;
                // An out-of-range paragraph index yields an empty string instead of throwing.
                return p < _view.Editor.Paragraphs.Count ? _view.Editor.Paragraphs[p].Text : "";
            }
        }
        /// <summary>
        /// Falls back to a 1-by-20 rectangle at the origin when no caret rectangle is available.
        /// </summary>
        public override Rect CursorRectangle => _view.CaretRect() ?? new Rect(0, 0, 1, 20);
        public override Avalonia.Input.TextInput.TextSelection Selection
        {
            get
            {
                var s = _view.Editor.Selection;
                // Offsets only make sense within one paragraph, so a selection that spans
                // paragraphs is reported as a collapsed caret at the active offset.
                if (s.Start.Paragraph != s.End.Paragraph)
                    return new Avalonia.Input.TextInput.TextSelection(s.Active.Offset, s.Active.Offset);
                return new Avalonia.Input.TextInput.TextSelection(s.Start.Offset, s.End.Offset);
            }
            set
            {
                // Applies the incoming offsets to the paragraph of the active end.
                var p = _view.Editor.Selection.Active.Paragraph;
                _view.Editor.SetSelection(new DocPosition(p, value.Start), new DocPosition(p, value.End));
            }
        }
        public override void SetPreeditText(string? preeditText) { }
    }

    /// <summary>
    /// Yields each frame with its page index, listing a page's wrapping frames before its no-wrap
    /// frames.
    /// </summary>
    private IEnumerable<(int, PlacedFrame)> AllFrames()
    {
        for (var i = 0; i < Layout.Pages.Count; i++)
            foreach (var f in Layout.Pages[i].Frames.Concat(Layout.Pages[i].NoWrapFrames))
                yield return (i, f);
    }

    [System.Serializable]
    private sealed class Predicates
    {
        public static readonly Predicates Instance = new Predicates();

        internal bool IsPicture(Model.FloatingFrame fr) => fr.Kind == Model.FrameKind.Picture && fr.Image is not null;

        internal bool HasBand(LineBox l)
        {
            return l.Band is not null;
        }

        internal double TopOf(LineBox l)
        {
            return l.Y;
        }

        internal double BottomOf(LineBox l)
        {
            return l.Y + l.Advance;
        }

        internal bool IsPictureFrame(Model.FloatingFrame f)
        {
            return f.Kind == Model.FrameKind.Picture && f.Image is not null;
        }
    }

    /// <summary>
    /// The caller must set view, ctx, page and face before calling DrawBand.
    /// </summary>
    private sealed class BandMarker
    {
        public DocumentView view=null!;
        public DrawingContext ctx=null!;
        public PageLayout page=null!;
        public Typeface face;

        internal void DrawBand(IReadOnlyList<LineBox> lines, string label, bool below)
        {
            var linesInBand = lines.Where(l => l.Band is not null).ToList();
            if (linesInBand.Count == 0)
                return;
            // Ownership is judged only from the band of the first line in the list.
            var mine = ReferenceEquals(linesInBand[0].Band, view.Editor.Band);
            var top = linesInBand.Min(l => l.Y);
            var bottom = linesInBand.Max(l => l.Y + l.Advance);
            // When below is true, the rule sits 4 units above the band's first line and the label
            // goes under the rule. Otherwise the rule sits 4 units below the band's last line and
            // the label goes above it. The rule reaches 18 units past both margins.
            var y = below ? top - 4 : bottom + 4;
            ctx.DrawLine(BandPen, new Point(page.Section.MarginLeft - 18, y), new Point(page.Section.PageWidth - page.Section.MarginRight + 18, y));
            // Every band gets a rule, but only the editor's own band gets a label.
            if (!mine)
                return;
            var ft = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 7, Brushes.SteelBlue);
            ctx.DrawText(ft, new Point(page.Section.MarginLeft - 18, below ? y + 1 : y - ft.Height - 1));
        }

        internal bool IsOwnBand(LineBox l)
        {
            return l.Band != null && ReferenceEquals(l.Band, view.Editor.Band);
        }
    }

    private sealed class FrameHit
    {
        public double x;
        public double y;
        public PageLayout pg=null!;
        public DocumentView view=null!;
        public int page;
        public Func<LineBox, bool>? overLine;

        internal (int, PlacedFrame, int)? FindFrame(IEnumerable<PlacedFrame> list, bool onlyClear)
        {
            // Frames later in the list are tested first, and the first frame that matches is
            // returned.
            foreach (var f in list.Reverse())
            {
                if (x < f.Left || x > f.Right || y < f.Top || y > f.Bottom)
                    continue;
                var fr = f.Frame;
                // A placed frame with no frame of its own counts as a picture if any frame on its
                // anchor is a picture with an image.
                if (!(fr is not null
                        ? fr.Kind == Model.FrameKind.Picture && fr.Image is not null
                        : f.Anchor.Frames.Any(h => h.Kind == Model.FrameKind.Picture && h.Image is not null)))
                    continue;
                if (onlyClear)
                {
                    // Falls back to IsOverLine and stores it in the field, so later calls reuse
                    // the same test.
                    if (pg.Lines.Any(overLine ?? (overLine = IsOverLine)))
                        continue; // mid-text picture: no special gesture, ordinary editing resumes
                }
                // A negative anchor index means the frame cannot be edited from here, so the
                // search moves on to the next frame.
                var at = view.AnchorIndex(f);
                if (at < 0)
                    continue;
                return (page, f, at);
            }
            return null;
        }

        internal bool IsOverLine(LineBox lb)
        {
            // The vertical extent uses the larger of Advance and Height, so the test still covers
            // a line whose advance is shorter than its height.
            return x >= lb.X && x <= lb.X + lb.Line.Width && y >= lb.Top && y <= lb.Top + Math.Max(lb.Advance, lb.Height);
        }
    }

    private sealed class KeyActions
    {
        public bool shift;
        public Editing.Editor ed=null!;
        public DocumentView view=null!;

        /// <summary>
        /// With shift held the selection grows to p; otherwise the caret moves to p and the
        /// selection collapses.
        /// </summary>
        internal void MoveCaret(DocPosition p)
        {
            if (shift)
                ed.ExtendTo(p);
            else
                ed.SetCaret(p);
        }

        internal void Bold()
        {
            ed.ToggleBold();
        }

        internal void Italic()
        {
            ed.ToggleItalic();
        }

        internal void Underline()
        {
            ed.ToggleUnderline();
        }

        internal void SelectAll()
        {
            ed.SelectAll();
        }

        internal void Undo()
        {
            ed.Undo();
        }

        internal void Redo()
        {
            ed.Redo();
        }

        internal void Cut()
        {
            // Clipboard commands only raise the view's events, and nothing happens when no handler
            // is attached.
            view.CutRequested?.Invoke();
        }

        internal void Copy()
        {
            view.CopyRequested?.Invoke();
        }

        internal void Paste()
        {
            view.PasteRequested?.Invoke();
        }
    }
}
