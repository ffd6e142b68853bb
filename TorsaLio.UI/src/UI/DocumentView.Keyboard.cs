/*
 * Routes keyboard, text input, wheel and pointer-capture-loss events for the document view into
 * editor calls, and holds the brushes and pens used when drawing. A key press is checked in a
 * fixed order: read mode, cancelling a text drag, Shift+F10, chords that type a character,
 * Ctrl/Alt shortcuts found through L10n.Shortcuts, and then navigation and editing keys. Up and
 * Down keep a remembered column in _preferredX, and most other edits clear it. Shift+F10 and the
 * menu key are noted on KeyDown and acted on at KeyUp, where a context request is raised if
 * nothing else handled them.
 */
using System.Buffers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input.TextInput;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>The laid-out pages: draws them, clicks into them, types into them, and
/// shows where they sit on the canvas. The whole word-processing screen.</summary>
public sealed partial class DocumentView : Control
{
    /// <summary>
    /// Commits the previewed size through the editor and reports a refusal. It then lays out again
    /// and finds the picture's new line box: a floating picture through its frame, an inline one by
    /// scanning every page for a line in the caret's paragraph whose image starts at the caret
    /// offset.
    /// </summary>
    private void FinishResize()
    {
        // With no preview there is nothing to commit, and the rest still runs to relayout and
        // refresh the selection.
        if (_preview is var d && d is not null)
        {
            // A float is sized through its own frame, an inline picture through its
            // line. When the caret has left the picture, say so rather than let it
            // snap back with no reason given.
            bool resized = _float is not null
                ? Editor.SetFloatingPictureSize(d.Value.W, d.Value.H)
                : Editor.SetPictureSize(d.Value.W, d.Value.H);
            if (!resized)
            {
                _pictureNote = L10n.L.T("The picture could not be resized — the caret is no longer on it.");
                PictureActionFailed?.Invoke(_pictureNote);
            }
        }
        // The preview is cleared before Relayout, so the next paint shows the size the editor
        // accepted rather than the dragged outline.
        _preview = null;
        Relayout();
        // A floating picture is found again through its frame; the scan below is only for inline
        // pictures.
        if (_float is not null) { RefindFloating(); InvalidateVisual(); return; }
        // Re-find the selected picture under the layout the resize produced.
        _picture = null;
        // Select yields (page, index), which the tuple turns into (index, page), so pi is the page
        // number.
        foreach (var (pi, p) in Layout.Pages.Select((p, i) => (i, p)))
            foreach (var l in p.Lines)
                if (l.ParagraphIndex == Editor.Selection.Start.Paragraph)
                {
                    // A whole-line image matches when it begins at the caret offset; a null
                    // _pictureSpan marks the picture as a whole line rather than a span.
                    if (l.Line is ImageLine img && img.Start == Editor.Selection.Start.Offset) { _picture = (pi, l); _pictureSpan = null; break; }
                    // Otherwise the picture may be an image span inside a text line, matched by
                    // the same start offset.
                    var sp = l.Line.Spans.FirstOrDefault(sp => sp.Kind == RunKind.Image && sp.Image is not null
                                                          && sp.Start == Editor.Selection.Start.Offset);
                    if (sp is not null) { _picture = (pi, l); _pictureSpan = sp; break; }
                }
        InvalidateVisual();
    }

    /// <summary>
    /// Ends whichever gesture held the pointer, tested in order: read-mode drag, picture move,
    /// resize grip, text drag, then selection drag. Only the first match is handled.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_readMode)
        {
            _readDown = null; _readDragging = false; _readDragged = false;
            return;
        }
        if (_moving)
        {
            _moving = false;
            var d = _movePreview; _movePreview = null;
            // The picture is dropped only if it moved more than 2 units on either axis. For
            // example, Dx 1.5 with Dy −3 drops, while Dx 2 with Dy 2 is taken as a click and
            // nothing moves.
            if (d is { } v && (Math.Abs(v.Dx) > 2 || Math.Abs(v.Dy) > 2)) DropPicture(v.Dx, v.Dy);
            InvalidateVisual(); return;
        }
        // A _grip of -1 means no resize handle is held; it is reset before FinishResize commits
        // the size.
        if (_grip >= 0) { _grip = -1; FinishResize(); return; }
        // Losing the hold during a text drag cancels it without dropping any text.
        if (_textDrag)
        {
            if (InputTrace.Enabled) InputTrace.Log("page: the hold on a text drag was lost: nothing dropped");
            _textDrag = false; _textDragActive = false; _dropHit = null;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            InvalidateVisual();
            return;
        }
        if (_dragging) { _dragging = false; }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each wheel event changes the zoom by one step, whatever the delta's size. From zoom 1.0,
        // rolling up gives 1.1 and rolling down gives about 0.909.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) { Zoom = _zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1); e.Handled = true; return; }
        // When every page fits, rolling moves between pages.
        if (_mode == ViewMode.PageView && _scroll is not null && _extent.Height <= _scroll.Viewport.Height + 1)
        { CurrentPage += e.Delta.Y < 0 ? 1 : -1; e.Handled = true; return; }
        // Otherwise the event is left to the base class and to the controls that contain this one.
        base.OnPointerWheelChanged(e);
    }

    /// <summary>
    /// Typed text reaches the editor here. Read mode swallows it, and newlines become paragraph
    /// breaks.
    /// </summary>
    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (_readMode)
        {
            e.Handled = true;
            return;
        }
        // Empty text changes nothing and is left unhandled.
        if (string.IsNullOrEmpty(e.Text)) return;
        // All three newline forms give a single paragraph break, so "\r\n" does not produce two
        // paragraphs.
        if (e.Text == "\n" || e.Text == "\r" || e.Text == "\r\n")
        {
            Editor.InsertParagraphBreak();
            _preferredX = null;
            e.Handled = true;
            return;
        }
        // Control characters (Backspace, Escape, Delete) are handled as keys.
        if (e.Text.Length == 1 && char.IsControl(e.Text[0])) return;
        Editor.InsertText(e.Text, true);
        // Clearing the remembered column makes the next Up or Down start from where the new text
        // left the caret.
        _preferredX = null;
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Shift+F10 is recognised either from the flag set on KeyDown or from Shift alone being
        // held at release.
        bool shiftF10 = e.Key == Key.F10 && (_shiftF10Down || ShiftAlone(e.KeyModifiers));
        // The flag is reset on every F10 release, so it cannot carry over to a later press.
        if (e.Key == Key.F10) _shiftF10Down = false;
        if (e.Handled) return;
        // The menu key counts only when pressed with no modifiers.
        bool menu = e.Key == Key.Apps && e.KeyModifiers == KeyModifiers.None;
        if (!menu && !shiftF10) return;
        // The platform promises a context menu on these and has not shown one:
        // this window swallows the key (the flag outlives KeyDown only to be
        // seen here), so the page asks, exactly as a right-click would.
        if (InputTrace.Enabled) InputTrace.Log($"page: {(menu ? "the menu key" : "Shift+F10")} released and the platform had not asked: the page asks");
        // The request is raised on this control as a right-click's would be, and the key counts as
        // handled only if a handler handled the request.
        var request = new ContextRequestedEventArgs();
        RaiseEvent(request);
        e.Handled = request.Handled;
    }

    /// <summary>
    /// Alt is not tested, so Shift+Alt still counts as Shift alone.
    /// </summary>
    private static bool ShiftAlone(KeyModifiers m) => m.HasFlag(KeyModifiers.Shift)
        && !m.HasFlag(KeyModifiers.Control) && !m.HasFlag(KeyModifiers.Meta);

    /// <summary>
    /// Every branch below either handles the key and returns, or leaves it for ancestors through
    /// the default case.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_readMode)
        {
            if (e.Key == Key.F10 && ShiftAlone(e.KeyModifiers))
            {
                // Held so the keyup decides: the keyup is where Avalonia sees it.
                _shiftF10Down = true;
                e.Handled = true;
                return;
            }
            // Other keys in read mode go to ReadKey, which reports whether it used the key.
            if (!e.Handled && ReadKey(e.Key, e.KeyModifiers)) e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _textDrag)
        {
            _textDrag = false; _textDragActive = false; _dropHit = null;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            InvalidateVisual();
            e.Handled = true;  // swallow before the window deselects everything
            return;
        }
        if (e.Key == Key.F10)
        {
            // F10 without Shift alone resets the flag and falls through to the shortcut lookup.
            _shiftF10Down = ShiftAlone(e.KeyModifiers);
            if (_shiftF10Down) { e.Handled = true; return; }
        }
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // The local copy keeps one editor instance for the whole handler, including inside Go.
        var Editor = this.Editor;
        // The active end is read before any change, and every movement case computes from it.
        var active = Editor.Selection.Active;
        // Shift extends the selection to the new position; without Shift the selection collapses
        // there.
        void Go(DocPosition to)
        {
            if (shift) Editor.ExtendTo(to);
            else Editor.SetCaret(to);
        }
        // A chord that L10n.Shortcuts says types a character inserts its KeySymbol before any
        // shortcut lookup, so such chords never reach the command table.
        if (L10n.Shortcuts.TypesACharacter(ctrl, alt, e.Key.ToString(), e.KeySymbol))
        {
            Editor.InsertText(e.KeySymbol!, true);
            _preferredX = null;
            e.Handled = true;
            return;
        }
        if (ctrl || alt)
        {
            // The chord name is always built in the order Ctrl, Alt, Shift, key. For example,
            // Ctrl+Shift with Key.Z gives "Ctrl+Shift+Z". Command names not listed in the switch
            // fall through to the keys below.
            string chord = (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + e.Key;
            string? command = L10n.Shortcuts.CommandFor(chord);
            Action? run = command switch
            {
                "Bold" => () => BoldShortcut(),
                "Italic" => () => ItalicShortcut(),
                "Underline" => () => UnderlineShortcut(),
                "SelectAll" => () => SelectAllShortcut(),
                "Undo" => () => UndoShortcut(),
                "Redo" => () => RedoShortcut(),
                "Cut" => () => CutShortcut(),
                "Copy" => () => CopyShortcut(),
                "Paste" => () => PasteShortcut(),
                _ => null,
            };
            if (run is not null)
            {
                CommandTrace?.Invoke(command!);
                run();
                e.Handled = true;
                return;
            }
        }

        // Any matched case marks the event handled; only the default case clears this.
        bool moved = true;
        switch (e.Key)
        {
            case Key.Left:
                _preferredX = null;
                // Without Ctrl or Shift, a non-empty selection collapses to its start instead of
                // moving one character.
                Go(ctrl ? Editor.MoveByWord(active, -1)
                    : (!shift && !Editor.Selection.IsEmpty ? Editor.Selection.Start : Editor.MoveByCharacter(active, -1)));
                break;
            case Key.Right:
                _preferredX = null;
                Go(ctrl ? Editor.MoveByWord(active, 1)
                    : (!shift && !Editor.Selection.IsEmpty ? Editor.Selection.End : Editor.MoveByCharacter(active, 1)));
                break;
            case Key.Up:
                // Ctrl+Up and Ctrl+Down jump between paragraph starts; plain Up and Down keep the
                // remembered column through MoveLine.
                if (ctrl) Go(ParagraphStart(active, -1));
                else MoveLine(-1, shift);
                break;
            case Key.Down:
                if (ctrl) Go(ParagraphStart(active, 1));
                else MoveLine(1, shift);
                break;
            case Key.Home:
                _preferredX = null;
                // In a table, Ctrl+Home reaches the document's start — the spreadsheet key.
                if (ctrl && Editor.Cell is not null && !shift)
                    Editor.SetCaret(EditContext.Body, new DocPosition(0, 0));
                else
                    Go(ctrl ? new DocPosition(0, 0) : LineEdge(active, start: true));
                break;
            case Key.End:
                _preferredX = null;
                // The body's end is its last paragraph at that paragraph's full length.
                if (ctrl && Editor.Cell is not null && !shift)
                    Editor.SetCaret(EditContext.Body,
                        new DocPosition(Editor.Document.Paragraphs.Count - 1, Editor.Document.Paragraphs[^1].Length));
                else
                    Go(ctrl ? Editor.DocumentEnd : LineEdge(active, start: false));
                break;
            case Key.PageUp:
                PageStep(-1, shift);
                break;
            case Key.PageDown:
                PageStep(1, shift);
                break;
            case Key.Back:
                // On an empty selection, Ctrl+Backspace first selects back to the word boundary,
                // so the delete removes the whole word.
                if (ctrl && Editor.Selection.IsEmpty) Editor.ExtendTo(Editor.MoveByWord(active, -1));
                Editor.DeleteBackward();   // a selection goes whole
                _preferredX = null;
                break;
            case Key.Delete:
                // Shift+Delete is passed on as a cut request instead of deleting.
                if (shift) CutRequested?.Invoke();
                else
                {
                    if (ctrl && Editor.Selection.IsEmpty) Editor.ExtendTo(Editor.MoveByWord(active, 1));
                    Editor.DeleteForward();
                    _preferredX = null;
                }
                break;
            case Key.Enter:
                // Ctrl+Shift+Enter inserts a column break and Ctrl+Enter a page break. If the
                // editor refuses, CommandRefused reports BreakRefusedText.
                if (ctrl) { if (!(shift ? Editor.InsertColumnBreak() : Editor.InsertPageBreak())) CommandRefused?.Invoke(BreakRefusedText); }
                else if (shift) Editor.InsertLineBreak();
                else Editor.InsertParagraphBreak();
                _preferredX = null;
                break;
            case Key.Tab:
                if (Editor.Cell is not null)
                {
                    // Past the last cell, Tab goes into the text rather than
                    // being swallowed.
                    if (!Editor.MoveToAdjacentCell(shift ? -1 : 1) && !shift)
                        Editor.InsertTab();
                }
                else Editor.InsertTab();
                _preferredX = null;
                break;
            case Key.Escape:
                // Escape first tries to leave a band; if LeaveBand returns false, the selection
                // collapses to its active end.
                if (!LeaveBand()) Editor.SetCaret(active);
                break;
            // Shift+Insert and Ctrl+Insert go out as paste and copy requests; a bare Insert
            // reaches the default case and stays unhandled.
            case Key.Insert when shift:
                PasteRequested?.Invoke();
                break;
            case Key.Insert when ctrl:
                CopyRequested?.Invoke();
                break;
            default:
                moved = false;
                break;
        }
        if (moved) e.Handled = true;
    }

    public event Action? CutRequested;
    public event Action? CopyRequested;
    public event Action? PasteRequested;

    /// <summary>
    /// Moving back from mid-paragraph goes to that paragraph's start; from offset 0 it goes to the
    /// previous paragraph, stopping at the first. For example, (3,5) goes to (3,0), (3,0) to (2,0),
    /// and (0,0) stays. Moving forward from the last paragraph goes to the document end.
    /// </summary>
    private DocPosition ParagraphStart(DocPosition p, int delta)
    {
        if (delta < 0) return p.Offset > 0 ? new DocPosition(p.Paragraph, 0)
            : new DocPosition(Math.Max(0, p.Paragraph - 1), 0);
        int last = Editor.Paragraphs.Count;
        return p.Paragraph + 1 >= last ? Editor.DocumentEnd : new DocPosition(p.Paragraph + 1, 0);
    }

    /// <summary>
    /// Returns p unchanged when no laid-out line holds it. The end of a wrapped line is pulled back
    /// over trailing spaces and newlines, but never before the line's start. For example, "foo bar
    /// " ending at 8 gives 7; a paragraph's last line keeps its full end.
    /// </summary>
    private DocPosition LineEdge(DocPosition p, bool start)
    {
        var lb = Layout.LineAt(Editor.Context, p, _bandPage);
        if (lb is null) return p;
        if (start) return new DocPosition(p.Paragraph, lb.Line.ParaStart);
        int end = lb.Line.ParaEnd;
        string text = lb.Paragraph.Text;
        while (end > lb.Line.ParaStart && end <= text.Length && (text[end - 1] == ' ' || text[end - 1] == '\n')
               && !lb.Line.IsLast) end--;
        return new DocPosition(p.Paragraph, end);
    }

    /// <summary>Up or down a line, keeping the column the caret started from.</summary>
    private void MoveLine(int delta, bool extend)
    {
        var p = Editor.Selection.Active;
        var line = Layout.LineAt(Editor.Context, p, _bandPage);
        if (line is null) return;
        var caret = Layout.CaretAt(Editor.Context, p, _bandPage);
        // The column is the remembered one, else the caret's x, else the line's left edge. It is
        // stored at once so that repeated presses reuse it.
        double x = _preferredX ?? caret?.X ?? line.X;
        _preferredX = x;

        var next = Layout.AdjacentLine(line, delta);
        // In a table the adjacent line may sit in another cell: gather the lines
        // of the next row instead, and take the one in this cell, else the one
        // closest to the column.
        if (next is not null && (line.IsCell || next.IsCell) && Layout.OrderedLines.ToList().IndexOf(line) is var at)
        {
            var onLine = new List<LineBox>();
            // Scans at most 399 lines away in the direction of travel. It skips lines on the
            // caret's own row (tops within 0.5 on the same page), gathers the first differing row,
            // and stops at the row after it.
            for (int i = at + delta; i >= 0 && i < Layout.OrderedLines.Count && Math.Abs(i - at) < 400; i += delta)
            {
                var l = Layout.OrderedLines[i];
                if (Math.Abs(l.Top - line.Top) < 0.5 && Layout.PageOf(l) == Layout.PageOf(line)) continue;
                if (onLine.Count > 0 && (Math.Abs(l.Top - onLine[0].Top) > 0.5 || Layout.PageOf(l) != Layout.PageOf(onLine[0]))) break;
                onLine.Add(l);
            }
            if (onLine.Count > 0)
                next = onLine.OrderBy(c => !ReferenceEquals(c.Cell, line.Cell) ? 1 : 0)
                             .ThenBy(c => x < c.X ? c.X - x : (x > c.X + c.ColumnWidth ? x - c.X - c.ColumnWidth : 0)).First();
        }
        // With no line above or below, the caret goes to the document's start or end.
        if (next is null)
        {
            var end = delta < 0 ? new DocPosition(0, 0) : Editor.DocumentEnd;
            if (extend) Editor.ExtendTo(end); else Editor.SetCaret(end);
            return;
        }
        int local = next.Line.ParaFromDistance(x - next.X);
        // Land before a wrapped line's trailing space.
        int landEnd = next.Line.ParaEnd;
        string ptext = next.Paragraph.Text;
        if (!next.Line.IsLast && landEnd > next.Line.ParaStart && landEnd <= ptext.Length
            && (ptext[landEnd - 1] == ' ' || ptext[landEnd - 1] == '\n'))
            landEnd--;
        // Math.Max keeps the clamp bounds ordered, because Math.Clamp throws when its minimum
        // exceeds its maximum.
        var landed = new DocPosition(DocumentLayout.IndexIn(next), Math.Clamp(local, next.Line.ParaStart, Math.Max(next.Line.ParaStart, landEnd)));
        CaretTo(new HitResult(next.Cell, landed, null), extend);
        // Stored again after CaretTo, so the next Up or Down starts from this same column.
        _preferredX = x;
    }

    /// <summary>Page Up/Down: one page, or nine tenths of a screenful.</summary>
    private void PageStep(int delta, bool extend)
    {
        if (_mode == ViewMode.PageView)
        {
            // The target page is clamped, so nothing happens at the first or last page.
            // Hit-testing the page's top-left corner puts the caret at its first position.
            int to = Math.Clamp(_currentPage + delta, 0, Layout.PageCount - 1);
            if (to == _currentPage) return;
            CaretTo(Layout.HitTestCell(to, 0, 0), extend);
            CurrentPage = to;
            return;
        }
        if (_scroll is null) return;
        double h = _scroll.Viewport.Height;
        var r = CaretRect();
        // Scrolls nine tenths of the viewport, never above the top; an 800-high viewport moves
        // 720. The caret is then hit-tested the same distance from its old place, and with no
        // caret rectangle only the view scrolls.
        _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, _scroll.Offset.Y + delta * h * 0.9));
        if (r is { } caret)
            CaretTo(HitAt(new Point(caret.X, caret.Y + delta * h * 0.9)), extend);
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // The blink phase starts visible, so the caret shows at once on focus.
        _caretOn = true;
        InvalidateVisual();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
    }

    /// <summary>
    /// Read mode gives the input method no client, so nothing can be composed. Otherwise a single
    /// client is created on first request and reused.
    /// </summary>
    private void OnInputClientRequested(object? sender, TextInputMethodClientRequestedEventArgs e)
        => e.Client = _readMode ? null : _imClient ??= new EditorInputClient(this);

    // ---------------------------------------------------------------- drawing

    private static readonly IBrush FieldShadingBrush = new SolidColorBrush(Color.FromRgb(192, 192, 192));
    private static readonly IBrush PageBrush = Brushes.White;
    /// <summary>
    /// Alpha 70 of 255 gives a faint page shadow.
    /// </summary>
    private static readonly IBrush ShadowBrush = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0));
    /// <summary>
    /// The selection is translucent so the text under it stays readable.
    /// </summary>
    private static readonly IBrush SelectionBrush = new SolidColorBrush(Color.FromArgb(80, 30, 100, 220));
    private static readonly Pen CaretPen = new(Brushes.Black, 1.2);
    private static readonly Pen GuidePen = new(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), 0.6);
    private static readonly Pen BleedPen = new(new SolidColorBrush(Color.FromArgb(120, 200, 40, 40)), 0.6)
    { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
    private static readonly Pen SquigglePen = new(new SolidColorBrush(Color.FromRgb(220, 30, 30)), 0.9);
    /// <summary>
    /// Public so that other views can draw punctuation marks in the same colour.
    /// </summary>
    public static readonly Color PunctuationMarkColor = Color.FromRgb(0x22, 0x62, 0xE0);
    private static readonly IBrush PunctuationBrush = new SolidColorBrush(PunctuationMarkColor);
    private static readonly Pen RulePen = new(Brushes.Black, 0.75);
    private static readonly Pen SpinePen = new(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), 1.0);
    private static readonly Pen RulerGuidePen = new(new SolidColorBrush(Color.FromArgb(200, 40, 40, 40)), 1.0)
    { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
    private static readonly Pen PicturePen = new(new SolidColorBrush(Color.FromArgb(220, 60, 90, 160)), 1.2);
    private static readonly Pen InlinePicturePen = new(new SolidColorBrush(Color.FromArgb(220, 60, 90, 160)), 1.2)
    { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
    private static readonly Pen GripPen = new(new SolidColorBrush(Color.FromRgb(40, 70, 140)), 1.0);
    private static readonly Pen BandPen = new(new SolidColorBrush(Color.FromArgb(150, 60, 90, 160)), 0.7)
    { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
    private static readonly IBrush MarkBrush = new SolidColorBrush(Color.FromArgb(210, 80, 105, 165));
    private static readonly Pen MarkPen = new(MarkBrush, 0.7)
    { DashStyle = new DashStyle(new double[] { 1, 2 }, 0) };
    private static readonly Typeface MarkFace = new("Segoe UI");

    /// <summary>Ruler units; display-only.</summary>
    public static LengthUnit DisplayUnit { get; set; }
    private static readonly string[] _unitMarks = { L10n.L.NC("unit", "in"), L10n.L.NC("unit", "cm"), L10n.L.NC("unit", "mm"), L10n.L.NC("unit", "pt") };
    private static readonly IBrush BookmarkBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));

    /// <summary>
    /// A frame is drawn behind the text if its wrap is Behind or its frame asks for it; a frame
    /// with no Frame counts as not behind.
    /// </summary>
    internal static bool Behind(PlacedFrame f) => f.Wrap == WrapKind.Behind || f.Frame?.BehindText == true;
}
