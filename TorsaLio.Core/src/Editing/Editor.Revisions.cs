/*
 * Revision navigation and comment management for the editor. Navigation walks stories and
 * paragraphs backwards from the caret, wrapping to the last story, and selects through SetCaret
 * then ExtendTo in the found story's context. Comment edits clone the whole comment list into the
 * undo step before changing anything, then touch every paragraph whose runs carry an affected id
 * so it is laid out again. Lookups read the per-run CommentIds lists and return copies.
 */
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>Shift+Tab: select the nearest marked
    /// revision at or before the caret (insertion/deletion
    /// underlines, line bars and comment anchors).</summary>
    public bool GoToPreviousRevision(bool includeComments = false)
    {
        var stories = Document.Stories().ToList();
        if (stories.Count == 0) return false;
        // A caret in a story not in the list starts the search at the first story.
        int si = stories.FindIndex(st => ReferenceEquals(st.Paragraphs, Paragraphs));
        if (si < 0) si = 0; // caret is in a shape textbox
        int p0 = Math.Clamp(Selection.Start.Paragraph, 0, Math.Max(0, stories[si].Paragraphs.Count - 1));
        int ofs = Selection.Start.Offset;
        int total = stories.Sum(st => st.Paragraphs.Count);
        int i = si, pi = p0;
        // Runs total + 1 steps, so the walk can come back round to the starting paragraph, this
        // time with no offset limit.
        for (int visited = 0; visited <= total; visited++)
        {
            var story = stories[i];
            var paras = story.Paragraphs;
            if (paras.Count > 0)
            {
                var para = paras[pi];
                // Only the first, caret-holding paragraph is cut off at the caret; a range counts
                // if it ends at or before it. With the caret at 10 and ranges (2,5) and (8,12),
                // (2,5) is chosen.
                int limit = visited == 0 ? ofs : int.MaxValue;
                (int, int)? best = null;
                // Keeps the last qualifying range in enumeration order.
                foreach (var r in MarkedRanges(para, includeComments))
                    if (r.Item2 <= limit) best = r;
                if (best is { } b)
                {
                    SetCaret(story.Context, new DocPosition(pi, b.Item1));
                    ExtendTo(story.Context, new DocPosition(pi, Math.Min(b.Item2, para.Length)));
                    return true;
                }
                // Skipped on the first step, so a marked end-mark after the caret in its own
                // paragraph is not taken.
                if (para.MarkRevision != RevisionKind.None && visited > 0)
                {
                    // A marked paragraph-end mark counts as a revision endpoint.
                    SetCaret(story.Context, new DocPosition(pi, para.Length));
                    return true;
                }
            }
            pi--;
            // Steps to the previous story's last paragraph; an empty story gives -1 and the loop
            // keeps going back.
            while (i >= 0 && pi < 0) { i--; if (i >= 0) pi = stories[i].Paragraphs.Count - 1; }
            if (i < 0) { i = stories.Count - 1; pi = stories[i].Paragraphs.Count - 1; }
        }
        return false;
    }

    // ---- comments ------------------------------------------------------------------------------

    private static string Initials(string author)
    {
        var words = author.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        var initials = words.Where(w => w.Length > 0).Select(w => char.ToUpperInvariant(w[0]));
        // Keeps at most three letters, one per word: "alpha beta" gives "AB". Empty or all-space
        // input gives "".
        return string.Concat(initials).Substring(0, Math.Min(3, words.Length));
    }

    // ---- managing comments -------------------------------------------------------------

    /// <summary>Delete a comment and its replies.</summary>
    public void DeleteComment(int id)
    {
        var ids = Document.CommentThreadBelow(id);
        // The undo span is the whole body, since anchors can be removed from any paragraph;
        // comments are restored from the snapshot.
        var m = Begin(0, Document.Paragraphs.Count, false, true);
        m.CommentsBefore = Document.Comments.Select(c => c.Clone()).ToList();
        foreach (var p in Document.AllParagraphs())
            foreach (var r in p.Runs)
            {
                var cids = r.CommentIds;
                if (cids != null && cids.RemoveAll(ids.Contains) > 0)
                {
                    // An emptied list becomes null, as runs without comments carry null.
                    if (cids.Count == 0) r.CommentIds = null;
                    p.Touch();
                }
            }
        Document.Comments.RemoveAll(c => ids.Contains(c.Id));
        Commit(m, Document.Paragraphs.Count);
    }

    /// <summary>Mark a comment done/open (applies to its whole thread).</summary>
    public bool SetCommentDone(int id, bool done)
    {
        var c0 = Document.Comments.FirstOrDefault(x => x.Id == id);
        if (c0 == null) return false;
        // Climbs to the thread root, stopping early at a comment whose parent is missing.
        while (c0.ParentId is { } up)
        {
            var p = Document.Comments.FirstOrDefault(x => x.Id == up);
            if (p == null) break;
            c0 = p;
        }
        var thread = new List<TorsaLio.Model.Comment> { c0 };
        for (int i = 0; i < thread.Count; i++)
            thread.AddRange(Document.Comments.Where(x => x.ParentId == thread[i].Id && !thread.Contains(x)));
        // Nothing changes, so no undo step is pushed and false is returned.
        if (thread.All(x => x.Done == done)) return false;
        var m = Begin(0, 0, false, true);
        m.CommentsBefore = Document.Comments.Select(x => x.Clone()).ToList();
        foreach (var x in thread) x.Done = done;
        var threadIds = thread.Select(x => x.Id).ToHashSet();
        foreach (var p in Document.AllParagraphs())
            if (p.Runs.Any(r => r.CommentIds != null && r.CommentIds.Any(threadIds.Contains))) p.Touch();
        Commit(m, 0);
        return true;
    }

    /// <summary>Edit a comment's text (undoable).</summary>
    public bool SetCommentText(int id, string text)
    {
        var c = Document.Comments.FirstOrDefault(x => x.Id == id);
        if (c == null) return false;
        // An empty paragraph span: only the comment snapshot is restored on undo.
        var m = Begin(0, 0, false, true);
        m.CommentsBefore = Document.Comments.Select(x => x.Clone()).ToList();
        c.Text = text;
        Commit(m, 0);
        return true;
    }

    /// <summary>Select the document range a comment is anchored to (used by going to the next comment).</summary>
    public bool SelectCommentRange(int id)
    {
        foreach (var story in Document.Stories())
            for (int pi = 0; pi < story.Paragraphs.Count; pi++)
            {
                var p = story.Paragraphs[pi];
                int off = 0, start = -1, end = -1;
                foreach (var r in p.Runs)
                {
                    if (r.CommentIds != null && r.CommentIds.Contains(id))
                    {
                        // The selection runs from the first to the last run bearing the id, runs
                        // between them included; only the first paragraph found is selected.
                        if (start < 0) start = off;
                        end = off + r.Length;
                    }
                    off += r.Length;
                }
                if (start >= 0)
                {
                    SetCaret(story.Context, new DocPosition(pi, start));
                    ExtendTo(story.Context, new DocPosition(pi, end));
                    return true;
                }
            }
        return false;
    }

    /// <summary>Ids of comments anchored at the caret — runs covering the position (the
    /// one after the caret wins, matching typed-character formatting), or the nearest run in
    /// a non-empty selection.</summary>
    public List<int> CommentsAtCaret()
    {
        var at = CommentsAt(Selection.Active);
        // An empty selection returns only what the active position gives.
        if (at.Count > 0 || Selection.IsEmpty) return at;
        var a = Selection.Start;
        var b = Selection.End;
        for (int pi = a.Paragraph; pi <= b.Paragraph && pi < Paragraphs.Count; pi++)
        {
            var p = Paragraphs[pi];
            int lo = pi == a.Paragraph ? a.Offset : 0;
            int hi = pi == b.Paragraph ? b.Offset : p.Length;
            int o = 0;
            foreach (var r in p.Runs)
            {
                // The first run overlapping [lo, hi) with a non-empty list wins. With lo = 2, hi =
                // 5, a run at offsets 4 to 6 overlaps.
                if (r.CommentIds is { Count: > 0 } ids && o < hi && o + r.Length > lo) return ids.ToList();
                o += r.Length;
            }
        }
        return new List<int>();
    }

    /// <summary>Comment ids whose anchored range covers a position (or ends at it).</summary>
    public List<int> CommentsAt(DocPosition pos)
    {
        if (pos.Paragraph < 0 || pos.Paragraph >= Paragraphs.Count) return new List<int>();
        var p = Paragraphs[pos.Paragraph];
        int off = 0;
        foreach (var r in p.Runs)
        {
            // First pass: the run containing the offset, i.e. off <= offset < off + length.
            if (pos.Offset >= off && pos.Offset < off + r.Length && r.CommentIds is { } ids) return ids.ToList();
            off += r.Length;
        }
        off = 0;
        foreach (var r in p.Runs)
        {
            // Second pass: a run ending exactly at the offset. With runs of length 3 (comment 7)
            // and 4 (none), offset 3 finds no ids in the first pass, then [7] here.
            if (pos.Offset == off + r.Length && r.CommentIds is { } ids) return ids.ToList();
            off += r.Length;
        }
        return new List<int>();
    }
}
