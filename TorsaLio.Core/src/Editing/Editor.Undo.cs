/*
 * Records undo and redo steps for the editor and implements the basic text, paragraph, drop-cap
 * and scene-break edits. Each edit calls Begin (or BeginIn) before it changes anything, which
 * clones the paragraphs it will touch from one list: the table cell's paragraphs, then the band,
 * then the body. After the change it calls Commit with the exclusive end of the changed range as
 * it now stands. Commit fills in the after-state, pushes the memento (or merges it into a typing
 * step) and clears redo. Undo and Redo move the same memento objects between the two stacks, and
 * Restore swaps the stored ranges back into the document.
 */
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>
    /// Same as Begin, but the list comes from the given context rather than the caret, while
    /// SelCell and SelBand still record where the caret is, so undo can put the caret back even
    /// when the edit happened elsewhere.
    /// </summary>
    private Memento BeginIn(EditContext ctx, int startPara, int endParaExclusive)
    {
        var list = ctx.Cell?.Paragraphs ?? ctx.Band ?? Document.Paragraphs;
        var before = new List<Paragraph>();
        // Clones keep the snapshot apart from the live paragraphs the edit is about to change;
        // endParaExclusive must not exceed the list's count.
        for (int i = startPara; i < endParaExclusive; i++) before.Add(list[i].Clone());
        return new Memento
        {
            Start = startPara, Before = before, After = new(),
            SelBefore = Selection.Clone(), SelAfter = Selection.Clone(),
            Cell = ctx.Cell, SelCell = Cell, Band = ctx.Band, SelBand = Band,
            SelCellPos = Cell != null && Document.LocateCell(Cell) is var loc && loc != null
                ? (loc.Value.anchor, loc.Value.row, loc.Value.cell) : null,
        };
    }

    /// Snapshot the memento's after-state without pushing it onto the undo stack.
    private void CommitChild(Memento m, int endParaExclusive)
    {
        // Only After is filled; SelAfter, the stacks and events are left to CommitComposite, which
        // wraps the children into one step.
        var list = ListOf(Document, m);
        m.After.Clear();
        for (int i = m.Start; i < endParaExclusive; i++) m.After.Add(list[i].Clone());
    }

    /// <summary>
    /// The parent has Start 0 and empty Before and After, so its own RestoreList removes and
    /// inserts nothing, and the children carry all the content; SelBefore comes from the first
    /// child so undo returns the caret to where the sequence began.
    /// </summary>
    private void CommitComposite(List<Memento> children)
    {
        var ctxPos = Cell != null && Document.LocateCell(Cell) is var loc && loc != null
            ? (loc.Value.anchor, loc.Value.row, loc.Value.cell)
            : ((int, int, int)?)null;
        var parent = new Memento
        {
            Start = 0, Before = new(), After = new(),
            SelBefore = children.Count > 0 ? children[0].SelBefore : Selection.Clone(),
            SelAfter = Selection.Clone(),
            Cell = Cell, SelCell = Cell, Band = Band, SelBand = Band, SelCellPos = ctxPos,
            Children = children,
        };
        // A new step starts a new branch of history, so any redo steps are dropped.
        _undo.Push(parent);
        _redo.Clear();
        IsDirty = true;
        // A composite step is never a single-paragraph change, so no pending change info is kept.
        _pending = null;
        RaiseChanged();
        RaiseSelection();
    }

    /// <summary>
    /// The typing flag marks the step as eligible for merging in Commit; SelCell and SelBand keep
    /// the caret's real location even when body forces the snapshot onto the body list.
    /// </summary>
    private Memento Begin(int startPara, int endParaExclusive, bool typing = false, bool body = false)
    {
        // When `body` is set, force the snapshot to point at Document.Paragraphs no matter
        // where the selection currently sits.
        var cell = body ? null : Cell;
        var band = body ? null : Band;
        var list = cell?.Paragraphs ?? band ?? Document.Paragraphs;
        var before = new List<Paragraph>();
        for (int i = startPara; i < endParaExclusive; i++) before.Add(list[i].Clone());
        return new Memento
        {
            Start = startPara, Before = before, After = new(),
            SelBefore = Selection.Clone(), SelAfter = Selection.Clone(),
            IsTyping = typing,
            Cell = cell, SelCell = Cell,
            SelCellPos = Cell != null && Document.LocateCell(Cell) is var loc && loc != null
                ? (loc.Value.anchor, loc.Value.row, loc.Value.cell) : null,
            Band = band, SelBand = Band,
        };
    }

    /// Map the memento's cell back to the live Document; when the object itself is no longer
    /// there, fall back to its stored coordinates.
    private TableCell? ResolveCell(Memento m)
    {
        // Stored coordinates are (body paragraph index, row, cell): for (4, 1, 2) the cell is
        // Paragraphs[4].TableBefore.Rows[1].Cells[2], with each index bounds-checked and null
        // returned when any is out of range.
        if (m.SelCell == null) return null;
        if (Document.LocateCell(m.SelCell) != null) return m.SelCell;
        if (m.SelCellPos is var p && p.HasValue && p.Value.body < Document.Paragraphs.Count)
        {
            var t = Document.Paragraphs[p.Value.body].TableBefore;
            if (t != null && p.Value.ti < t.Rows.Count && p.Value.ci < t.Rows[p.Value.ti].Cells.Count)
                return t.Rows[p.Value.ti].Cells[p.Value.ci];
        }
        return null;
    }

    private void Commit(Memento m, int endParaExclusive)
    {
        // endParaExclusive is measured in the list after the edit, so the after range may hold
        // more or fewer paragraphs than Before.
        var list = ListOf(Document, m);
        m.After.Clear();
        for (int i = m.Start; i < endParaExclusive; i++) m.After.Add(list[i].Clone());
        m.SelAfter = Selection.Clone();
        // Comments are snapshotted only when the edit opted in by setting CommentsBefore.
        if (m.CommentsBefore != null)
            m.CommentsAfter = Document.Comments.Select(c => c.Clone()).ToList();
        // coalesce consecutive typing into one undo step
        if (m.IsTyping && _undo.Count > 0 && _undo.Peek().IsTyping &&
            _undo.Peek().Start == m.Start && _undo.Peek().After.Count == m.Before.Count &&
            ReferenceEquals(_undo.Peek().Cell, m.Cell) && ReferenceEquals(_undo.Peek().Band, m.Band))
        {
            // Merge case: the previous typing step must start at the same paragraph, its after
            // range must be as long as this step's before range, and both must target the same
            // list object. The previous step keeps its Before and SelBefore and takes the new
            // After and SelAfter, so typing "a" then "b" in paragraph 3 undoes as one step, and m
            // is dropped.
            var prev = _undo.Peek();
            prev.After = m.After;
            prev.SelAfter = m.SelAfter;
        }
        else _undo.Push(m);
        _redo.Clear();
        IsDirty = true;
        // A single-paragraph edit may extend a clean run; anything structural (a table the
        // paragraph carries included) invalidates it.
        _pending = m.Before.Count == 1 && m.After.Count == 1 && m.FinalAfter == null &&
                   m.StylesAfter == null && m.Before[0].TableBefore == null && m.After[0].TableBefore == null
            ? new ChangeInfo(m.Cell, m.Band, m.Start) : null;
        // The change info (list and start paragraph) is set only for a single paragraph to single
        // paragraph edit with no final-section, style or table change; any other edit leaves it
        // null.
        RaiseChanged();
        RaiseSelection();
    }

    private void Restore(Memento m, bool undo)
    {
        // Frame and picture selections are cleared because restoring replaces paragraph objects
        // they may point into.
        SelectedFrame = null;
        SelectedPicture = null;
        // Children are undone last-first and redone first-last, since each child's range was
        // recorded against the document as the earlier children left it.
        if (m.Children != null)
            foreach (var c in (undo ? m.Children.AsEnumerable().Reverse() : m.Children))
                RestoreList(c, undo);
        RestoreList(m, undo);
        // Cell is resolved before RestoreContext, which then restores Band and clamps the
        // selection.
        Cell = ResolveCell(m);
        RestoreContext(m, undo);
    }

    private void RestoreList(Memento m, bool undo)
    {
        // now is the range currently in the document and then the range to put back: undoing an
        // Enter removes the two After paragraphs at Start and inserts the one Before paragraph.
        var now = undo ? m.After : m.Before;
        var then = undo ? m.Before : m.After;
        var list = ListOf(Document, m);
        list.RemoveRange(m.Start, now.Count);
        // Inserting clones keeps the stored snapshot unshared, so the same memento can be applied
        // again after a redo or undo.
        list.InsertRange(m.Start, then.Select(p => p.Clone()));
        foreach (var p in list.Skip(m.Start).Take(then.Count)) p.Touch();
        // A non-null Before value marks which optional settings the step changed; on redo a
        // missing After value falls back to the Before value.
        if (m.FinalBefore != null)
            Document.FinalSection = (undo ? m.FinalBefore : m.FinalAfter)!.Clone();
        if (m.DefaultTabBefore is double dt) { Document.DefaultTabStop = undo ? dt : m.DefaultTabAfter ?? dt; Document.TouchFormat(); }
        if (m.HyphenationBefore is bool hy) { Document.AutoHyphenation = undo ? hy : m.HyphenationAfter ?? hy; Document.TouchFormat(); }
        // Unlike the tab stop and hyphenation settings, the large print size and paper do not call
        // TouchFormat.
        if (m.LargePrintBefore is double lp) { Document.LargePrintSize = undo ? lp : m.LargePrintAfter ?? lp; }
        if (m.PaperBefore != null) { Document.PrintPaper = undo ? m.PaperBefore : m.PaperAfter ?? m.PaperBefore; }
        // Each tuple is a field with its instruction and locked flag; the error flag is reset so
        // the field is evaluated afresh.
        if (m.FieldsBefore != null)
            foreach (var (fs, ins, lk) in undo ? m.FieldsBefore : (m.FieldsAfter ?? m.FieldsBefore))
            { fs.Instruction = ins; fs.Locked = lk; fs.LastResultWasError = false; }
        if (m.StylesBefore != null)
        {
            Document.Styles = (undo ? m.StylesBefore : m.StylesAfter!).Clone();
            Document.TouchFormat();
        }
        // HasSources is a separate flag because a null Sources value is a valid state to restore;
        // the XElement copy constructor keeps the document from sharing the stored element.
        if (m.HasSources)
        {
            var src = undo ? m.SourcesBefore : m.SourcesAfter;
            Document.Sources = src == null ? null : new System.Xml.Linq.XElement(src);
            Document.CitationStyle = undo ? m.CitationStyleBefore : m.CitationStyleAfter;
            Document.TouchFormat();
            // Every paragraph is touched because text that draws on the sources or citation style
            // may change anywhere.
            foreach (var p in Document.AllParagraphs()) p.Touch();
        }
        if (m.CommentsBefore != null)
        {
            Document.Comments.Clear();
            Document.Comments.AddRange((undo ? m.CommentsBefore : m.CommentsAfter!).Select(c => c.Clone()));
            // Only paragraphs whose runs carry comment ids are touched, as only they can show a
            // changed comment.
            foreach (var p in Document.AllParagraphs())
                if (p.Runs.Any(r => r.CommentIds is { Count: > 0 })) p.Touch();
        }
    }

    private void RestoreContext(Memento m, bool undo)
    {
        // The stored band is restored only if that exact list object still belongs to a note or to
        // a section header or footer; otherwise the caret goes back to the body.
        Band = m.SelBand != null && (Document.NotesInOrder(false).Concat(Document.NotesInOrder(true))
                                         .Any(n => ReferenceEquals(n.Paragraphs, m.SelBand))
             || Document.Sections().Any(s => ReferenceEquals(s.Item1.Header.Default, m.SelBand)
                 || ReferenceEquals(s.Item1.Header.First, m.SelBand)
                 || ReferenceEquals(s.Item1.Header.Even, m.SelBand)
                 || ReferenceEquals(s.Item1.Footer.Default, m.SelBand)
                 || ReferenceEquals(s.Item1.Footer.First, m.SelBand)
                 || ReferenceEquals(s.Item1.Footer.Even, m.SelBand)))
            ? m.SelBand : null;
        var s = undo ? m.SelBefore : m.SelAfter;
        // Positions are clamped because the restored paragraphs may be shorter or fewer than when
        // the selection was saved.
        Selection.Anchor = Clamp(s.Anchor);
        Selection.Active = Clamp(s.Active);
        IsDirty = true; RaiseChanged(); RaiseSelection();
    }

    public void Undo()
    {
        // With an empty stack this does nothing; the popped memento moves to redo so the same
        // object replays in the other direction.
        if (_undo.Count == 0) return;
        var m = _undo.Pop();
        Restore(m, true);
        _redo.Push(m);
    }

    public void Redo()
    {
        // Redo pushes back onto the undo stack without clearing it, so undo and redo can alternate
        // over the same steps.
        if (_redo.Count == 0) return;
        var m = _redo.Pop();
        Restore(m, false);
        _undo.Push(m);
    }

    // ── Editing operations ────────────────────────────────────────────

    public void InsertText(string text, bool typing = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Line endings become "\n" so the split below yields one piece per line: "a\r\nb" becomes
        // "a\nb".
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var before = Selection.Start;
        var end = Selection.End;
        int typed = 0;
        if (typing && Selection.IsEmpty)
        {
            // SmartTyped may rewrite the text and reports how many characters before the
            // caret the rewritten text replaces.
            (text, typed) = SmartTyped(text, before);
        }
        // Text with a newline changes the paragraph count and so is not marked as typing, which
        // keeps it out of merging.
        var m = Begin(before.Paragraph, end.Paragraph + 1, typing && !text.Contains('\n'));
        // The replaced characters are deleted after Begin so the snapshot still holds them: with
        // typed 2 at offset 10, offsets 8 and 9 go and the caret moves to 8.
        if (typed > 0)
        {
            // remove the characters the rewritten text replaces
            Paragraphs[before.Paragraph].DeleteRange(before.Offset - typed, typed);
            before = new DocPosition(before.Paragraph, before.Offset - typed);
            end = before;
        }
        // The run format is taken at the caret before any selected text is removed.
        RunFormat runFormat = TypingFormat(Paragraphs[before.Paragraph], before.Offset);
        var rev = TrackChanges ? RevisionKind.Inserted : RevisionKind.None;
        int removedExtra = 0;          // paragraphs merged away by delete
        var cur = before;
        // Under track changes the selection is only marked deleted and stays in the paragraphs;
        // otherwise it is removed before the new text goes in.
        if (!Selection.IsEmpty)
        {
            if (TrackChanges) cur = MarkSelectionDeleted(cur, end);
            else removedExtra = DeleteRangeCore(cur, end) - 1; // collapse selection first
        }
        var lines = text.Split('\n');
        // Each line is inserted and followed by a split, except the last: "ab\ncd" at (2, 5)
        // inserts "ab", splits at (2, 7), then inserts "cd" at (3, 0), leaving the caret at (3,
        // 2).
        for (int i = 0; i < lines.Length; i++)
        {
            var para = Paragraphs[cur.Paragraph];
            if (lines[i].Length > 0)
                para.InsertText(cur.Offset, lines[i], runFormat, rev, TrackChanges ? Author : null,
                    TrackChanges ? Now : null);
            cur = cur with { Offset = cur.Offset + lines[i].Length };
            if (i < lines.Length - 1)
            {
                var src = Paragraphs[cur.Paragraph];
                SplitParagraph(cur);
                // The split paragraph's own mark is what the newline added, so it is marked
                // inserted.
                if (TrackChanges)
                {
                    // the inserted paragraph's mark was also added; records both edits
                    src.MarkRevision = RevisionKind.Inserted;
                    src.MarkRevisionAuthor = Author;
                    src.MarkRevisionDate = Now;
                }
                cur = new DocPosition(cur.Paragraph + 1, 0);
            }
        }
        Selection.Collapse(cur);
        // The pending format is cleared so the next keystroke takes its format from the text
        // again.
        PendingFormat = null;
        Commit(m, cur.Paragraph + 1 + removedExtra);
    }

    /// The settings of the drop cap at the caret, if there is one, to pre-fill the dialog with.
    public (string kind, int lines, double distance)? DropCapHere()
    {
        // Drop caps exist only in the body, where the framed letter is the paragraph just before
        // its body paragraph.
        if (Cell != null || Band != null) return null;
        int b = DropCapBodyIndex();
        if (b > 0 && Paragraphs[b - 1].Frame is { IsDropCap: true } f)
            return (f.DropCap, f.Lines, f.HSpace);
        return null;
    }

    /// Index of the body paragraph the drop cap above/at the caret controls: either the paragraph
    /// after the one carrying the framed letter, or the one the letter would be cut from.
    public int DropCapBodyIndex()
    {
        int at = Selection.Start.Paragraph;
        // With the caret on a drop-cap frame that has a following paragraph, the result is the
        // next index; otherwise it is the caret paragraph.
        return Paragraphs[at].Frame is { IsDropCap: true } && at + 1 < Paragraphs.Count ? at + 1 : at;
    }

    /// The letter (or ligature) a drop cap would carry: for an existing one, its run; otherwise
    /// the first character of the paragraph about to be cut for it.
    public string DropCapLetter()
    {
        int b = DropCapBodyIndex();
        if (b > 0 && Paragraphs[b - 1].Frame is { IsDropCap: true })
            return Paragraphs[b - 1].Text;
        // Deleted runs and empty text runs are skipped; if the first remaining run is not text, no
        // letter is returned.
        var r = Paragraphs[b].Runs.FirstOrDefault(x => x.Revision != RevisionKind.Deleted
            && (x.Kind != RunKind.Text || x.Text.Length > 0));
        return r is { Kind: RunKind.Text } ? DropCaps.LetterOf(r.Text) : "";
    }

    /// Turn the first letter of the paragraph at the caret into a drop cap, change an existing
    /// one, or — given kind null — remove it. The framed paragraph holds only the letter.
    public bool SetDropCap(string? kind, int lines, double distance,
        double letterSize, double letterPosition, double exactLine)
    {
        if (Cell != null || Band != null) return false;
        int body = DropCapBodyIndex();
        bool has = body > 0 && Paragraphs[body - 1].Frame is { IsDropCap: true };

        if (kind == null) // remove
        {
            if (!has) return false;
            // The range spans the frame and its body paragraph; afterwards one paragraph remains,
            // so Commit ends at body.
            var m = Begin(body - 1, body + 1);
            var frame = Paragraphs[body - 1];
            var para = Paragraphs[body];
            // The letter's formatting rides down into the re-absorbed paragraph.
            var letterFmt = (para.Runs.FirstOrDefault(r => r.Kind == RunKind.Text)?.Format
                             ?? para.MarkFormat).Clone();
            // Clearing Position puts the letter back on the baseline of the paragraph it rejoins.
            letterFmt.Position = null;
            if (frame.Text.Length > 0) para.Runs.Insert(0, Run.OfText(frame.Text, letterFmt));
            // A page break the frame carried returns to the paragraph that now starts at that
            // spot.
            if (frame.Format.PageBreakBefore == true) para.Format.PageBreakBefore = true;
            Paragraphs.RemoveAt(body - 1);
            para.Touch();
            Selection.Collapse(new DocPosition(body - 1, 0));
            Commit(m, body);
            return true;
        }

        // Lines are kept within 1 to 10 and the distance is never negative: 15 lines becomes 10.
        lines = Math.Max(1, Math.Min(10, lines));
        distance = Math.Max(0, distance);
        if (has)
        {
            var m = Begin(body - 1, body);
            var p = Paragraphs[body - 1];
            {
                var f = p.Frame!;
                f.DropCap = kind; f.Lines = lines; f.HSpace = distance;
                // A margin drop cap anchors horizontally to the page; the other kinds anchor to
                // the text.
                f.HAnchor = kind == "margin" ? "page" : "text";
                f.VAnchor = "text"; f.Wrap = "around";
            }
            p.Format.LineSpacingRule = LineSpacingRule.Exact;
            p.Format.LineSpacing = exactLine;
            foreach (var r in p.Runs) { r.Format.FontSize = letterSize; r.Format.Position = letterPosition; }
            p.MarkFormat.FontSize = letterSize; p.MarkFormat.Position = letterPosition;
            p.Touch();
            Commit(m, body);
            return true;
        }

        var body0 = Paragraphs[body];
        var letterRun = body0.Runs.FirstOrDefault(x => x.Revision != RevisionKind.Deleted
            && (x.Kind != RunKind.Text || x.Text.Length > 0));
        // A drop cap needs a text run whose letter is not empty; otherwise nothing changes and
        // false is returned.
        if (letterRun is not { Kind: RunKind.Text }) return false;
        string letter = DropCaps.LetterOf(letterRun.Text);
        if (letter.Length == 0) return false;

        // The snapshot covers only the body paragraph; afterwards the frame and the body occupy
        // two slots, hence body + 2 at Commit.
        var mb = Begin(body, body + 1);
        var dropCapPara = new Paragraph { StyleId = body0.StyleId };
        dropCapPara.Format = body0.Format.Clone();
        // The frame paragraph copies the body's format, then drops spacing, indent and list
        // membership, keeps with the next paragraph and uses exact line spacing so the letter
        // spans the set lines.
        dropCapPara.Format.SpaceAfter = 0; dropCapPara.Format.FirstLineIndent = 0;
        dropCapPara.Format.KeepWithNext = true;
        dropCapPara.Format.LineSpacingRule = LineSpacingRule.Exact;
        dropCapPara.Format.LineSpacing = exactLine;
        dropCapPara.Format.List = ListKind.None; dropCapPara.Format.ListId = null; dropCapPara.Format.ListLevel = null;
        var lf = letterRun.Format.Clone();
        lf.FontSize = letterSize; lf.Position = letterPosition;
        dropCapPara.Runs.Add(Run.OfText(letter, lf));
        dropCapPara.MarkFormat = lf.Clone();
        dropCapPara.Frame = new FrameProps { DropCap = kind, Lines = lines, HSpace = distance, Wrap = "around",
                                        VAnchor = "text", HAnchor = kind == "margin" ? "page" : "text" };
        // The letter is cut from its run, and a run left empty is removed.
        letterRun.Text = letterRun.Text.Substring(letter.Length);
        if (letterRun.Text.Length == 0) body0.Runs.Remove(letterRun);
        body0.Format.PageBreakBefore = null; // survives on the frame
        body0.Touch();
        Paragraphs.Insert(body, dropCapPara);
        // The caret goes to the start of the body paragraph, which has moved down by one.
        Selection.Collapse(new DocPosition(body + 1, 0));
        Commit(mb, body + 2);
        return true;
    }

    /// Insert a paragraph in the SceneBreak style holding the ornament. The paragraph under the
    /// caret becomes the break when it is empty and plain; otherwise a fresh paragraph is opened
    /// for it. A plain paragraph follows the break for the caret.
    public bool InsertSceneBreak(string ornament)
    {
        if (Cell != null || Band != null) return false;
        // A blank ornament falls back to the first of SceneBreakOrnaments.
        if (string.IsNullOrWhiteSpace(ornament)) ornament = SceneBreakOrnaments[0];
        Document.EnsureSceneBreakStyle();
        int atP = Selection.Start.Paragraph;
        var cur = Paragraphs[atP];
        // An empty paragraph is reused only if it carries no table, frame, frames or
        // table-of-contents field.
        bool reuse = cur.Length == 0 && cur.TableBefore == null && cur.Frame == null
                     && cur.Frames.Count == 0 && cur.TocField == null;
        int slot = reuse ? atP : atP + 1;
        // The snapshot covers the caret paragraph and the next one when it exists, and Commit adds
        // the number of paragraphs inserted: with no reuse, atP 3 and 10 paragraphs, the range is
        // 3 to 5; inserting the break and a follower makes it 3 to 7.
        int afterEnd = Math.Min(Paragraphs.Count, atP + 2);
        var m = Begin(atP, afterEnd);

        int startCount = Paragraphs.Count;
        Paragraph cell;
        if (reuse)
        {
            cell = cur;
            cell.Runs.Clear();
        }
        else
        {
            cell = new Paragraph();
            Paragraphs.Insert(slot, cell);
        }
        cell.StyleId = "SceneBreak";
        // Direct format and any frame are dropped so the SceneBreak style alone governs the break.
        cell.Format = new ParagraphFormat();
        cell.Frame = null;
        cell.Runs.Add(Run.OfText(ornament, new RunFormat()));
        cell.MarkFormat = new RunFormat();
        cell.Touch();

        int after = slot + 1;
        // A plain follower paragraph is added when the break is last or the next paragraph starts
        // with a table or frame, so the caret has a normal place to land.
        if (after >= Paragraphs.Count || Paragraphs[after].TableBefore != null
            || Paragraphs[after].Frame != null)
            Paragraphs.Insert(after, new Paragraph { StyleId = "Normal" });
        Selection.Collapse(new DocPosition(after, 0));
        Commit(m, afterEnd + (Paragraphs.Count - startCount));
        return true;
    }

    public void InsertParagraphBreak()
    {
        var before = Selection.Start;
        var end = Selection.End;
        // empty list paragraph + Enter -> plain paragraph (toggles the list off)
        if (Selection.IsEmpty && Paragraphs[before.Paragraph].Length == 0)
        {
            // The list settings and indents are cleared, leaving the style's own values to apply.
            var plist = Document.ResolvedParagraphFormat(Paragraphs[before.Paragraph]).Resolve().List;
            if (plist != ListKind.None)
            {
                var t = Begin(before.Paragraph, before.Paragraph + 1);
                var f = Paragraphs[before.Paragraph].Format;
                f.List = ListKind.None; f.ListId = null; f.ListLevel = null;
                f.LeftIndent = null; f.FirstLineIndent = null;
                Paragraphs[before.Paragraph].Touch();
                Commit(t, before.Paragraph + 1);
                return;
            }
        }
        var m = Begin(before.Paragraph, end.Paragraph + 1);
        int removedExtra = 0;
        var cur = before;
        if (!Selection.IsEmpty)
        {
            if (TrackChanges) cur = MarkSelectionDeleted(before, end);
            else removedExtra = DeleteRangeCore(before, end) - 1;
        }
        var src = Paragraphs[before.Paragraph];
        SplitParagraph(before);
        if (TrackChanges)
        {
            src.MarkRevision = RevisionKind.Inserted; // records both edits
            src.MarkRevisionAuthor = Author;
            src.MarkRevisionDate = Now;
        }
        Selection.Collapse(new DocPosition(before.Paragraph + 1, 0));
        Commit(m, Math.Max(before.Paragraph + 2 + removedExtra, cur.Paragraph + 2));
    }

    /// <summary>keepStyle=true forces the new paragraph to inherit the split point's
    /// styling. extendRevision=true records, under track changes, the paragraph mark the split
    /// makes as inserted, as Enter does.</summary>
    private Paragraph SplitParagraph(DocPosition at, bool keepStyle = false, bool extendRevision = false)
    {
        var para = Paragraphs[at.Paragraph];
        // Enter at end-of-paragraph creates a fresh one in the paragraph style's *next* style,
        // not a copy in the same style. A mid-paragraph Enter splits in place and keeps the
        // same style.
        var style = Document.Styles.Get(para.StyleId);
        // Only a split at the end, without keepStyle, switches to the style's next style, and only
        // if that style exists: at the end of a paragraph whose style has NextStyle "Normal", the
        // new paragraph is "Normal"; a split in the middle keeps the same style.
        string? nextStyle = !keepStyle && at.Offset >= para.Length ? style?.NextStyle : null;
        string newStyle = nextStyle != null && Document.Styles.Contains(nextStyle)
                          ? nextStyle : para.StyleId;
        var next = para.SplitAt(at.Offset, newStyle);
        // When the style switches, the new paragraph's direct format is cleared so it does not
        // carry the old paragraph's overrides.
        if (newStyle != para.StyleId) next.Format = new ParagraphFormat();   // switching styles -> clear direct format
        Paragraphs.Insert(at.Paragraph + 1, next);
        // Under track changes the split paragraph's mark is recorded as inserted by the current
        // author.
        if (extendRevision && TrackChanges)
        {
            para.MarkRevision = RevisionKind.Inserted;
            para.MarkRevisionAuthor = Author;
            para.MarkRevisionDate = Now;
        }
        return next;
    }

    public void InsertLineBreak()
    {
        var caret = CaretFormat();
        InsertSpecial(Run.LineBreakRun(caret, null));
    }

    public void InsertTextWrappingBreak()
    {
        // Differs from InsertLineBreak only in the second argument passed to LineBreakRun.
        var caret = CaretFormat();
        InsertSpecial(Run.LineBreakRun(caret, "all"));
    }

    public void InsertTab()
    {
        var caret = CaretFormat();
        InsertSpecial(Run.TabRun(caret));
    }

    private RunFormat CaretFormat()
    {
        // Special runs take the format that typing at the selection start would use.
        var p = Paragraphs[Selection.Start.Paragraph];
        return TypingFormat(p, Selection.Start.Offset);
    }
}
