using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>Section break at the selection: the break paragraph gets a sectPr (NextPage /
    /// Continuous / EvenPage) and the final sectPr takes over the text that follows.</summary>
    public bool InsertSectionBreak(SectionStart start)
    {
        if (!InBody) return false;
        var a = Selection.Start;
        // The undo span reaches the paragraph whose sectPr closes the text after the break.
        int spanEnd = a.Paragraph + 1;
        for (int i1 = a.Paragraph; i1 < Paragraphs.Count; i1++)
            if (Paragraphs[i1].SectionEnd != null) { spanEnd = i1 + 1; break; }
        var m = Begin(a.Paragraph, spanEnd, false, false);
        m.FinalBefore = Document.FinalSection.Clone();
        // The section is looked up before the split, because splitting shifts paragraph indices.
        var cur = Document.SectionFor(a.Paragraph);
        // After the split, a.Paragraph holds the text before the caret and a.Paragraph + 1 holds
        // the rest.
        SplitParagraph(a, false);
        var p = Paragraphs[a.Paragraph]; // formerly a; new props are the current section
        var newProps = cur.Clone();
        newProps.Start = start;
        // A page-number restart stays with the section before the break and is not copied into the
        // new one.
        newProps.PageNumberStart = null;
        // The break paragraph closes the current section with a copy of its properties.
        p.SectionEnd = cur.Clone();
        p.SectionEnd.Start = cur.Start;
        // The new properties replace the sectPr that closes the text after the break. That is the
        // final section when no paragraph-level break follows, otherwise the next SectionEnd.
        if (ReferenceEquals(Document.SectionFor(a.Paragraph + 1), Document.FinalSection))
            Document.FinalSection = newProps;
        else
            for (int i2 = a.Paragraph + 1; i2 < Paragraphs.Count; i2++)
                if (Paragraphs[i2].SectionEnd != null) { Paragraphs[i2].SectionEnd = newProps; break; }
        Document.TouchFormat();
        Selection.Collapse(new DocPosition(a.Paragraph + 1, 0));
        m.FinalAfter = Document.FinalSection.Clone();
        // The commit span covers both halves of the split paragraph and the replaced sectPr.
        Commit(m, spanEnd + 1);
        return true;
    }

    /// <summary>Backspace at a paragraph's start — first strips indentation and alignment applied by
    /// tab/shift-tab/centring, then turns a list item back into plain text.</summary>
    public void DeleteBackward()
    {
        if (!Selection.IsEmpty) { DeleteSelection(); return; }
        var pos = Selection.Active;
        if (InNote && pos.Paragraph == 0 && pos.Offset <= 1) return; // never delete the note's leading reference mark
        if (pos.Offset == 0 && Document.ResolvedParagraphFormat(Paragraphs[pos.Paragraph]) is { } pf0 && pf0.List is null or ListKind.None)
        {
            var rpf = pf0.Resolve();
            // The 0.01 tolerance absorbs floating-point residue in indents.
            if (Math.Abs(rpf.LeftIndent) > 0.01 || Math.Abs(rpf.FirstLineIndent) > 0.01)
            {
                // Strip a tab/shift-tab indent applied to a paragraph, as other word processors do.
                // If the preceding paragraph is a list item whose text starts before this indent, the
                // un-indent goes to that position; otherwise the indent is removed.
                double targetPos = 0;
                if (pos.Paragraph > 0 && Document.ResolvedParagraphFormat(Paragraphs[pos.Paragraph - 1]) is { } pfPrev &&
                    pfPrev.List is { } lk1 && lk1 != ListKind.None)
                {
                    var rprev = pfPrev.Resolve();
                    double prevPos = rprev.LeftIndent + rprev.FirstLineIndent;
                    // For example, a previous item with left 36 and first-line -18 gives a text
                    // position of 18. A paragraph indented 72 then un-indents to 18, and one
                    // indented 18 un-indents to 0.
                    if (prevPos > 0.01 && prevPos < rpf.LeftIndent - 0.01) targetPos = prevPos;
                }
                // Un-indenting is never tracked as a revision.
                ApplyParagraphFormat(new ParagraphFormat { LeftIndent = targetPos, FirstLineIndent = 0 }, track: false);
                return;
            }
            // Backspace on a centred paragraph resets it to left alignment.
            if (rpf.Alignment == Alignment.Center)
            {
                ApplyParagraphFormat(new ParagraphFormat { Alignment = Alignment.Left }, track: false);
                return;
            }
        }
        // Don't join across a table that starts this paragraph.
        if (pos.Offset == 0 && pos.Paragraph > 0 && Paragraphs[pos.Paragraph].TableBefore != null) return;
        // A section break (sectPr) is a real mark: backspace at the start of the paragraph
        // after one deletes the break itself, not merges with it.
        if (pos.Offset == 0 && pos.Paragraph > 0 && Paragraphs[pos.Paragraph - 1].SectionEnd != null)
        {
            var previous = Paragraphs[pos.Paragraph - 1];
            if (previous.Length == 0 && pos.Paragraph == 1)
            {   // an empty first paragraph still carries the break — keep it, nothing to join
                Selection.Collapse(new DocPosition(0, 0));
                return;
            }
            // The forward delete records its own undo step with the moved caret. The step is
            // patched with the original selection so undo restores the caret where the user was.
            // The patch applies only when a new step was actually pushed.
            var selBefore = Selection.Clone();
            var undoTop = _undo.Count > 0 ? _undo.Peek() : null;
            Selection.Collapse(new DocPosition(pos.Paragraph - 1, previous.Length));
            DeleteForward();
            if (_undo.Count > 0 && !ReferenceEquals(_undo.Peek(), undoTop)) _undo.Peek().SelBefore = selBefore;
            return;
        }
        if (pos.Offset == 0 && Paragraphs[pos.Paragraph].Length > 0 &&
            Document.ResolvedParagraphFormat(Paragraphs[pos.Paragraph]) is { List: not null and not ListKind.None } bp)
        {
            // Backspace at the start of a (non-empty) bulleted item turns the bullet off
            // (indent +18/level, as Word), keeping the text — like backspace at a plain paragraph.
            var rpf = bp.Resolve();
            var m2 = Begin(pos.Paragraph, pos.Paragraph + 1, typing: false, body: false);
            var pf = Paragraphs[pos.Paragraph].Format;
            // Without an explicit or resolved indent, a level-1 item gets 18 × (1 + 1) = 36.
            double left = rpf.LeftIndent > 0 || bp.LeftIndent != null ? rpf.LeftIndent : 18 * (rpf.ListLevel + 1);
            pf.List = ListKind.None; pf.ListId = null; pf.ListLevel = null;
            pf.LeftIndent = left; pf.FirstLineIndent = 0;
            Paragraphs[pos.Paragraph].Touch();
            Commit(m2, pos.Paragraph + 1);
            return;
        }
        if (pos.Offset > 0)
        {
            int step = 1;
            string t = Paragraphs[pos.Paragraph].Text;
            // A low surrogate before the caret means the character is a surrogate pair, so both
            // code units go together.
            if (pos.Offset >= 2 && char.IsLowSurrogate(t[pos.Offset - 1])) step = 2;
            var m = Begin(pos.Paragraph, pos.Paragraph + 1, typing: true, body: false);
            // With tracking on, the text stays in the paragraph, marked deleted, and the caret
            // still moves left past it.
            if (TrackChanges) Paragraphs[pos.Paragraph].MarkDeleted(pos.Offset - step, step, Author, Now);
            else Paragraphs[pos.Paragraph].DeleteRange(pos.Offset - step, step);
            Selection.Collapse(new DocPosition(pos.Paragraph, pos.Offset - step));
            Commit(m, pos.Paragraph + 1);
        }
        else if (pos.Paragraph > 0 && TrackChanges &&
                 !Paragraphs[pos.Paragraph - 1].IsPageBreak && !Paragraphs[pos.Paragraph - 1].IsColumnBreak &&
                 Paragraphs[pos.Paragraph - 1].SectionEnd == null)
        {
            var prev = Paragraphs[pos.Paragraph - 1];
            if (prev.MarkRevision == RevisionKind.Inserted && IsOwn(prev.MarkRevisionAuthor))
            {
                // Backspace at the start of a paragraph whose end-mark is one of your
                // own inserted paragraphs merges into it without tracking a deletion.
                var m = Begin(pos.Paragraph - 1, pos.Paragraph + 1, typing: false, body: false);
                // The previous paragraph's length is read before the merge because it becomes the
                // caret's join point.
                int prevLen = prev.Length;
                prev.MarkRevision = RevisionKind.None;
                prev.MarkRevisionAuthor = null;
                prev.MarkRevisionDate = null;
                prev.Merge(Paragraphs[pos.Paragraph]);
                Paragraphs.RemoveAt(pos.Paragraph);
                prev.Touch();
                Selection.Collapse(new DocPosition(pos.Paragraph - 1, prevLen));
                Commit(m, pos.Paragraph);
                return;
            }
            {
                // Backspace at the start of a paragraph marks the previous paragraph-end mark
                // as a tracked deletion, remembering its insertion if it had one.
                var m = Begin(pos.Paragraph - 1, pos.Paragraph, typing: false, body: false);
                if (prev.MarkRevision == RevisionKind.Inserted)
                {
                    prev.MarkInsertedBy = prev.MarkRevisionAuthor;
                    prev.MarkInsertedDate = prev.MarkRevisionDate;
                }
                // An existing deletion keeps its original author and date.
                if (prev.MarkRevision != RevisionKind.Deleted)
                {
                    prev.MarkRevision = RevisionKind.Deleted;
                    prev.MarkRevisionAuthor = Author;
                    prev.MarkRevisionDate = Now;
                }
                prev.Touch();
                // The paragraphs stay separate, and the caret moves to the end of the previous
                // one.
                Selection.Collapse(new DocPosition(pos.Paragraph - 1, prev.Length));
                Commit(m, pos.Paragraph);
            }
        }
        else if (pos.Paragraph > 0)
        {
            var m = Begin(pos.Paragraph - 1, pos.Paragraph + 1, typing: false, body: false);
            var prev = Paragraphs[pos.Paragraph - 1];
            var next = Paragraphs[pos.Paragraph];
            // The join offset is captured before the merge changes the previous paragraph's
            // length.
            int joinOffset = prev.Length;
            if (prev.IsPageBreak || prev.IsColumnBreak)
            {
                // A break you inserted yourself is removed outright even when tracking is on.
                if (TrackChanges && !(prev.Runs[0].Revision == RevisionKind.Inserted && IsOwn(prev.Runs[0].RevisionAuthor)))
                {
                    // A tracked-deleted break is a deletion, not a merge.
                    prev.Runs[0].Revision = RevisionKind.Deleted;
                    prev.Runs[0].RevisionAuthor = Author;
                    prev.Runs[0].RevisionDate = Now;
                    prev.MarkRevision = RevisionKind.Deleted;
                    prev.MarkRevisionAuthor = Author;
                    prev.MarkRevisionDate = Now;
                    prev.Touch();
                    Commit(m, pos.Paragraph + 1);
                    return;
                }
                if (prev.TableBefore != null)
                {
                    // Merging across the break keeps the table on the text below it.
                    next.TableBefore = prev.TableBefore;
                    next.Touch();
                }
                if (prev.Frames.Count > 0)
                {
                    // A deleted page break before an anchored frame keeps the frame on this page.
                    next.Frames.InsertRange(0, prev.Frames);
                    next.Touch();
                }
                // After removing the break, the following paragraph shifts into index
                // pos.Paragraph - 1.
                Paragraphs.RemoveAt(pos.Paragraph - 1);
                Selection.Collapse(new DocPosition(pos.Paragraph - 1, 0));
                Commit(m, pos.Paragraph);
                return;
            }
            else
            {
                prev.Merge(next);
                Paragraphs.Remove(next);
            }
            Selection.Collapse(new DocPosition(pos.Paragraph - 1, joinOffset));
            Commit(m, pos.Paragraph);
        }
    }

    /// <summary>Delete (forward): char right of the caret, or join with the next paragraph.</summary>
    public void DeleteForward()
    {
        if (!Selection.IsEmpty) { DeleteSelection(); return; }
        var pos = Selection.Active;
        var p = Paragraphs[pos.Paragraph];
        if (pos.Offset < p.Length && TrackChanges)
        {
            int step = 1;
            string t = p.Text;
            // A high surrogate at the caret with a following unit is deleted as a whole pair.
            if (pos.Offset + 1 < t.Length && char.IsHighSurrogate(t[pos.Offset])) step = 2;
            var m = Begin(pos.Paragraph, pos.Paragraph + 1, typing: true, body: false);
            p.MarkDeleted(pos.Offset, step, Author, Now);
            // The caret stays put, and the marked text remains in the paragraph after it.
            Selection.Collapse(new DocPosition(pos.Paragraph, pos.Offset));
            Commit(m, pos.Paragraph + 1);
        }
        else if (pos.Offset >= p.Length && TrackChanges && pos.Paragraph + 1 < Paragraphs.Count && !p.IsPageBreak && p.SectionEnd == null)
        {
            // A table starts the next paragraph: don't join across it.
            if (Paragraphs[pos.Paragraph + 1].TableBefore != null) return;
            if (p.MarkRevision == RevisionKind.Inserted && IsOwn(p.MarkRevisionAuthor))
            {
                // Pressing Delete at the end of a paragraph whose end-mark is one of
                // your own inserted paragraphs joins the next one without tracking.
                var m = Begin(pos.Paragraph, pos.Paragraph + 2, typing: false, body: false);
                p.MarkRevision = RevisionKind.None;
                p.MarkRevisionAuthor = null;
                p.MarkRevisionDate = null;
                p.Merge(Paragraphs[pos.Paragraph + 1]);
                Paragraphs.RemoveAt(pos.Paragraph + 1);
                p.Touch();
                Commit(m, pos.Paragraph + 1);
                return;
            }
            {
                // Only p changes, so the undo span covers just that paragraph.
                var m = Begin(pos.Paragraph, pos.Paragraph + 1, typing: false, body: false);
                // Forward delete at the end of a paragraph marks its paragraph-end mark deleted,
                // remembering its insertion if it had one.
                if (p.MarkRevision == RevisionKind.Inserted)
                {
                    p.MarkInsertedBy = p.MarkRevisionAuthor;
                    p.MarkInsertedDate = p.MarkRevisionDate;
                }
                if (p.MarkRevision != RevisionKind.Deleted)
                {
                    p.MarkRevision = RevisionKind.Deleted;
                    p.MarkRevisionAuthor = Author;
                    p.MarkRevisionDate = Now;
                }
                p.Touch();
                Commit(m, pos.Paragraph + 1);
            }
        }
        else if (pos.Offset < p.Length)
        {
            var m = Begin(pos.Paragraph, pos.Paragraph + 1, typing: true, body: false);
            int step = 1;
            string t = p.Text;
            if (pos.Offset + 1 < t.Length && char.IsHighSurrogate(t[pos.Offset])) step = 2;
            p.DeleteRange(pos.Offset, step);
            Commit(m, pos.Paragraph + 1);
        }
        else if (pos.Paragraph + 1 < Paragraphs.Count)
        {
            var next = Paragraphs[pos.Paragraph + 1];
            // A table starts the next paragraph: forward delete must not merge across it.
            if (next.TableBefore != null) return;
            var m = Begin(pos.Paragraph, pos.Paragraph + 2, typing: false, body: false);
            if (next.IsPageBreak || next.IsColumnBreak)
            {
                if (TrackChanges && !(next.Runs[0].Revision == RevisionKind.Inserted && IsOwn(next.Runs[0].RevisionAuthor)))
                {
                    // A tracked-deleted break is a deletion, not a merge.
                    next.Runs[0].Revision = RevisionKind.Deleted;
                    next.Runs[0].RevisionAuthor = Author;
                    next.Runs[0].RevisionDate = Now;
                    next.MarkRevision = RevisionKind.Deleted;
                    next.MarkRevisionAuthor = Author;
                    next.MarkRevisionDate = Now;
                    next.Touch();
                    Commit(m, pos.Paragraph + 2);
                    return;
                }
                if (next.Frames.Count > 0)
                {
                    // A deleted page break before an anchored frame keeps the frame on this page.
                    p.Frames.AddRange(next.Frames);
                    p.Touch();
                }
                Paragraphs.RemoveAt(pos.Paragraph + 1);
                Commit(m, pos.Paragraph + 1);
                return;
            }
            if (TrackChanges && p.SectionEnd != null)
            {
                // A section break's mark is the paragraph-end: delete it as a tracked revision.
                p.MarkRevision = RevisionKind.Deleted;
                p.MarkRevisionAuthor = Author;
                p.MarkRevisionDate = Now;
                p.Touch();
                Commit(m, pos.Paragraph + 2);
                return;
            }
            // Untracked, the sectPr is dropped before merging, so the joined paragraph no longer
            // ends a section.
            if (p.SectionEnd != null) p.SectionEnd = null;
            p.Merge(next);
            Paragraphs.RemoveAt(pos.Paragraph + 1);
            Commit(m, pos.Paragraph + 1);
        }
    }

    /// <summary>Delete the selection across paragraphs. With track changes the text
    /// becomes a tracked deletion (paragraphs still joined with it); without, the
    /// range is removed outright.</summary>
    public void DeleteSelection()
    {
        if (Selection.IsEmpty) return;
        var s = Selection.Start;
        var e = Selection.End;
        var m = Begin(s.Paragraph, e.Paragraph + 1, typing: false, body: false);
        if (TrackChanges)
        {
            var end = MarkSelectionDeleted(s, e);
            Selection.Collapse(s);
            Commit(m, end.Paragraph + 1);
            return;
        }
        int removedBodyParas = DeleteRangeAsWordDeletes(s, e);
        Selection.Collapse(s);
        // The commit span comes from the helper's count.
        Commit(m, s.Paragraph + removedBodyParas);
    }

    private int DeleteRangeAsWordDeletes(DocPosition s, DocPosition e)
    {
        if (s.Paragraph == e.Paragraph)
        {
            Paragraphs[s.Paragraph].DeleteRange(s.Offset, e.Offset - s.Offset);
            return 1;
        }
        var lastFragment = Paragraphs[e.Paragraph];
        // The last paragraph is trimmed first, before removals below it shift its index.
        lastFragment.DeleteRange(0, e.Offset);
        // Frames go with the removed text unless a table precedes the fragment.
        if (e.Offset > 0 && lastFragment.TableBefore == null) lastFragment.Frames.Clear();
        // With s.Offset at 0, the first paragraph is removed whole. Otherwise it is kept and cut
        // at s.Offset.
        int keepFrom = s.Offset == 0 ? s.Paragraph : s.Paragraph + 1;
        int removed;
        if (s.Offset > 0)
        {
            var kept = Paragraphs[s.Paragraph];
            kept.DeleteRange(s.Offset, kept.Length - s.Offset);
        }
        removed = 1 + (s.Offset > 0 ? 1 : 0);
        // Walking backwards keeps the indices still to be visited valid.
        for (int i = e.Paragraph - 1; i >= keepFrom; i--)
        {
            var p = Paragraphs[i];
            // Paragraphs carrying a table are emptied but kept, so the table still has its anchor
            // paragraph.
            if (p.TableBefore != null)
            {
                p.DeleteRange(0, p.Length);
                p.TcEntries = new List<TcEntry>();
                p.FieldAnchors = null;
                p.TocField = null;
                p.Bookmarks = null;
                p.Frames.Clear();
                p.Touch();
                removed++;
            }
            else Paragraphs.RemoveAt(i);
        }
        // The paragraph list is never left empty.
        if (Paragraphs.Count == 0) Paragraphs.Add(new Paragraph());
        return removed;
    }
}
