namespace TorsaLio.Editing;

using TorsaLio.Layout;
using TorsaLio.Model;

/// <summary>Special runs, breaks, rules and footnotes; review of tracked changes; comments.</summary>
public sealed partial class Editor
{
    /// <summary>Formatting for text a typist at this position would expect to get: the run there
    /// plus any pending format, so typing inside bold stays bold.</summary>
    private RunFormat TypingFormat(Paragraph p, int offset) => p.FormatAt(offset).MergedWith(PendingFormat);

    /// <summary>Insert a special character run (tab, space, cross-reference field, etc.) at the caret, replacing the selection if any.</summary>
    private void InsertSpecial(Run run)
    {
        var from = this.Selection.Start;
        var to = this.Selection.End;
        var m = Begin(from.Paragraph, to.Paragraph + 1, typing: false);
        var shift = 0;
        int anchor = to.Paragraph + 1;
        if (!this.Selection.IsEmpty)
        {
            // With tracking, the deleted text stays in place, so nothing shifts and the insertion
            // goes at the position MarkSelectionDeleted returns.
            if (TrackChanges) { from = MarkSelectionDeleted(from, to); anchor = from.Paragraph + 1; }
            else
            {
                shift = DeleteRangeCore(from, to) - 1;
                anchor = from.Paragraph + 1 + shift;
            }
        }
        else
        {
            anchor = from.Paragraph + 1;
        }
        if (TrackChanges)
        {
            run.Revision = RevisionKind.Inserted;
            run.RevisionAuthor = Author;
            run.RevisionDate = Now;
        }
        Paragraphs[from.Paragraph].InsertRun(from.Offset, run);
        // The special run takes one position, so the caret lands just after it.
        this.Selection.Collapse(new DocPosition(from.Paragraph, from.Offset + 1));
        Commit(m, anchor);
    }

    /// <summary>True while editing the body, not a cell or a band.</summary>
    public bool InBody => Cell == null && Band == null;

    /// <summary>Insert a column break at the caret; inside a cell, split the table instead.</summary>
    public bool InsertColumnBreak()
    {
        if (Cell != null) return SplitTable();
        // Only a band is left at this point, and no column break is inserted there.
        if (!InBody) return false;
        var from = this.Selection.Start;
        var to = this.Selection.End;
        var m = Begin(from.Paragraph, to.Paragraph + 1, typing: false);
        var shift = 0;
        if (!this.Selection.IsEmpty)
        {
            if (TrackChanges) { from = MarkSelectionDeleted(from, to); to = from; }
            else { shift = DeleteRangeCore(from, to) - 1; }
        }
        SplitParagraph(from);
        var p = new Paragraph { StyleId = Paragraphs[from.Paragraph].StyleId };
        p.Runs.Add(Run.ColumnBreakRun());
        Paragraphs.Insert(from.Paragraph + 1, p);
        this.Selection.Collapse(new DocPosition(from.Paragraph + 2, 0));
        // For example, a caret in paragraph 4 splits it into 4 and 5, the break goes in at 5 and
        // the second half moves to 6. The caret lands at (6, 0) and the changed range ends at 7,
        // plus any shift from deleting a selection.
        Commit(m, from.Paragraph + 3 + shift);
        return true;
    }

    /// <summary>Split the body at the caret with a hard page break.</summary>
    public bool InsertPageBreak()
    {
        if (Cell != null) return InsertBreakInCell(pageBreak: true);
        if (!InBody) return false;
        var from = this.Selection.Start; var to = this.Selection.End;
        var m = Begin(from.Paragraph, to.Paragraph + 1, typing: false);
        var shift = 0;
        if (!this.Selection.IsEmpty)
        {
            if (TrackChanges) { from = MarkSelectionDeleted(from, to); to = from; }
            else shift = DeleteRangeCore(from, to) - 1;
        }
        // An empty paragraph does not count as being at its start. It is split, so the break lands
        // between two empty paragraphs.
        var atParagraphStart = from.Offset == 0 && Paragraphs[from.Paragraph].Length > 0;
        if (!atParagraphStart) SplitParagraph(from, extendRevision: true);
        var page = new Paragraph { StyleId = "Normal" };
        page.Runs.Add(Run.PageBreakRun());
        // Both the break run and its paragraph mark are recorded as inserted, so each can be
        // reviewed as a change.
        if (TrackChanges) { page.Runs[0].Revision = RevisionKind.Inserted; page.Runs[0].RevisionAuthor = Author; page.Runs[0].RevisionDate = Now;
            page.MarkRevision = RevisionKind.Inserted; page.MarkRevisionAuthor = Author; page.MarkRevisionDate = Now; }
        // For example, at (4, 0) in a non-empty paragraph the break goes in at 4 and the text
        // moves to 5. At (4, 3) the split gives 4 and 5, the break goes in at 5 and the second
        // half moves to 6.
        int idx = atParagraphStart ? from.Paragraph : from.Paragraph + 1;
        Paragraphs.Insert(idx, page);
        this.Selection.Collapse(new DocPosition(idx + 1, 0));
        Commit(m, idx + 2 + shift);
        return true;
    }

    /// <summary>Insert a horizontal rule as its own paragraph with the caret after it, so typing
    /// resumes in a new paragraph. An empty paragraph at the caret becomes the rule itself.</summary>
    public void InsertHorizontalLine()
    {
        void NotAListItem(ParagraphFormat f)
        {
            // A rule is neither numbered nor indented, so list membership and both indents are
            // cleared.
            f.List = ListKind.None;
            f.ListId = null; f.ListLevel = null;
            f.LeftIndent = null; f.FirstLineIndent = null;
        }
        var from = this.Selection.Start;
        var to = this.Selection.End;
        var m = Begin(from.Paragraph, to.Paragraph + 1, typing: false);
        var shift = 0;
        if (!this.Selection.IsEmpty)
        {
            if (TrackChanges) { from = MarkSelectionDeleted(from, to); to = from; }
            else shift = DeleteRangeCore(from, to) - 1;
        }
        var fromP = Paragraphs[from.Paragraph];
        var rule = new HorizontalRule
        {
            Height = 1.5, Align = Alignment.Center,
            Fill = new Rgb(160, 160, 160),
        };
        int at;
        // A paragraph that already holds a rule is not reused, so a second rule gets a paragraph
        // of its own.
        if (fromP.Length == 0 && fromP.Rule == null)
        {
            // An empty paragraph becomes the rule; a fresh paragraph with its format follows it.
            var after = new Paragraph { StyleId = fromP.StyleId, Format = fromP.Format.Clone() };
            fromP.Rule = rule;
            at = from.Paragraph;
            // NotAListItem runs only after the format has been cloned for the following paragraph,
            // so that paragraph keeps its list and indent settings while the rule drops them.
            NotAListItem(fromP.Format);
            Paragraphs.Insert(at + 1, after);
        }
        else
        {
            var atParagraphStart = from.Offset == 0;
            if (!atParagraphStart) SplitParagraph(from, extendRevision: true);
            at = atParagraphStart ? from.Paragraph : from.Paragraph + 1;
            // In tracked mode the rule's paragraph mark is recorded as an insertion.
            var rulePara = new Paragraph { StyleId = fromP.StyleId, Rule = rule };
            NotAListItem(rulePara.Format);
            if (TrackChanges)
            {
                rulePara.MarkRevision = RevisionKind.Inserted;
                rulePara.MarkRevisionAuthor = Author; rulePara.MarkRevisionDate = Now;
            }
            Paragraphs.Insert(at, rulePara);
        }
        // The caret ends at the start of the paragraph after the rule: the fresh one, the second
        // half of a split, or the original text.
        this.Selection.Collapse(new DocPosition(at + 1, 0));
        Commit(m, at + 2 + shift);
    }

    /// <summary>Add a footnote or endnote at the caret (replacing a selection): a superscript
    /// reference mark at the caret, with the caret after it. Null inside a cell or band.</summary>
    public Footnote? InsertFootnote(bool endnote = false)
    {
        if (Cell != null || Band != null) return null;
        var from = this.Selection.Start;
        var to = this.Selection.End;
        var m = Begin(from.Paragraph, to.Paragraph + 1, typing: false);
        var shift = 0;
        if (!this.Selection.IsEmpty)
        {
            if (TrackChanges) { from = MarkSelectionDeleted(from, to); to = from; }
            else shift = DeleteRangeCore(from, to) - 1;
        }
        var p = Paragraphs[from.Paragraph];
        // The mark takes the formatting a typist would get here, including any pending format,
        // raised to superscript.
        var format = TypingFormat(p, from.Offset); format.Vertical = VerticalPosition.Superscript;
        var note = Footnote.New(endnote);
        p.InsertRun(from.Offset, Run.FootnoteRefRun(note, format));
        p.Touch();
        this.Selection.Collapse(new DocPosition(from.Paragraph, from.Offset + 1));
        // The pending format has been used by the mark, so it is cleared rather than carried on.
        PendingFormat = null;
        Commit(m, from.Paragraph + 1 + shift);
        return note;
    }

    /// <summary>The footnote or endnote at the caret, where it sits at a reference mark; null otherwise.</summary>
    public Footnote? NoteAtCaret()
    {
        if (Cell != null || Band != null) return null;
        var pos = this.Selection.Active;
        var p = Paragraphs[pos.Paragraph];
        int offset = 0;
        foreach (var run in p.Runs)
        {
            // A reference mark takes one position, so the caret matches just before or just after
            // it. Between two adjacent marks, the first one wins.
            if (run.Kind == RunKind.FootnoteRef && run.Note is { } note
                && (pos.Offset == offset || pos.Offset == offset + 1))
                return note;
            offset += run.Length;
        }
        return null;
    }

    /// <summary>Accept or reject every tracked change in the document.</summary>
    public void ReviewAll(bool accept)
    {
        var marks = Begin(0, Document.Paragraphs.Count, typing: false, true);
        // Review may prune comments, so the comment set is captured as well.
        marks.CommentsBefore = Document.Comments.Select(c => c.Clone()).ToList();
        if (accept) Document.AcceptParagraphs(Document.Paragraphs);
        else Document.RejectParagraphs(Document.Paragraphs);
        Document.PruneComments();
        // Review may remove the cell or band being edited, so editing returns to the body.
        Cell = null;
        Band = null;
        // Review may remove paragraphs, so the caret is clamped back into the document and the
        // selection collapses onto it.
        this.Selection.Anchor = this.Selection.Active = Clamp(this.Selection.Active);
        Commit(marks, Document.Paragraphs.Count);
    }

    /// <summary>Accept or reject the tracked change at the caret or in the selection: a run's
    /// change, a paragraph's format change or its paragraph mark. False when there is none.</summary>
    public bool ReviewAt(bool accept)
    {
        var pos = RevisionPosition() ?? this.Selection.Active;
        if (pos.Paragraph >= Paragraphs.Count) return false;
        var p = Paragraphs[pos.Paragraph];
        int offset = 0;
        int run = -1;
        // The end test below is inclusive. A caret on the boundary between two changed runs picks
        // the earlier one, and a caret just after a changed run still finds it.
        for (int i = 0; i < p.Runs.Count; i++)
        {
            var len = p.Runs[i].Length;
            if ((p.Runs[i].Revision != RevisionKind.None || p.Runs[i].FormatBefore != null)
                && pos.Offset >= offset && pos.Offset <= offset + len) { run = i; break; }
            offset += len;
        }
        if (run >= 0)
        {
            var m = Begin(pos.Paragraph, pos.Paragraph + 1, typing: false);
            var state = p.Runs[run];
            // A format-only change is handled here. A run that also has an insertion or deletion
            // goes down the revision path below instead.
            if (state.Revision == RevisionKind.None && state.FormatBefore is { } fb)
            {
                if (!accept) state.Format = fb; // rejecting a format change reverts it
                state.FormatBefore = null; state.FormatChangeAuthor = null; state.FormatChangeDate = null;
                p.Normalize();
                p.Touch();
                this.Selection.Collapse(new DocPosition(pos.Paragraph, Math.Min(pos.Offset, p.Length)));
                Commit(m, pos.Paragraph + 1);
                return true;
            }
            // Accepting a deletion or rejecting an insertion removes the run's text. The other
            // cases keep the text and only change its marks.
            var drop = accept ? state.Revision == RevisionKind.Deleted
                              : state.Revision == RevisionKind.Inserted;
            // Comments are captured only when the removed run carries comment ids, since only then
            // can the comment list change.
            var gone = drop && state.CommentIds is { Count: > 0 } ids ? ids.ToList() : null;
            if (gone != null) m.CommentsBefore = Document.Comments.Select(c => c.Clone()).ToList();
            if (drop) p.Runs.RemoveAt(run);
            else if (state.Revision == RevisionKind.Deleted && state.InsertedBy != null)
            {   // Rejecting the deletion of text that was itself inserted leaves it an insertion again.
                state.Revision = RevisionKind.Inserted;
                state.RevisionAuthor = state.InsertedBy;
                state.RevisionDate = state.InsertedDate;
                state.InsertedBy = null; state.InsertedDate = null;
            }
            else
            {
                state.Revision = RevisionKind.None; state.RevisionAuthor = null; state.RevisionDate = null;
                state.InsertedBy = null; state.InsertedDate = null;
            }
            if (gone != null)
            {
                // Ids in use are read after the run has been removed, so a comment is deleted only
                // when no other run still carries it. Text split across several runs keeps its
                // comment until the last piece goes.
                var used = Document.CommentIdsInUse();
                Document.Comments.RemoveAll(c => gone.Contains(c.Id) && !used.Contains(c.Id));
            }
            p.Normalize();
            p.Touch();
            // Removing a run can shorten the paragraph, so the caret is clamped to its new length.
            this.Selection.Collapse(new DocPosition(pos.Paragraph, Math.Min(pos.Offset, p.Length)));
            Commit(m, pos.Paragraph + 1);
            return true;
        }

        if (p.FormatBefore != null)
        {
            var m = Begin(pos.Paragraph, pos.Paragraph + 1, typing: false);
            if (!accept) { p.Format = p.FormatBefore; p.StyleId = p.StyleIdBefore; } // rejecting reverts it
            p.FormatBefore = null; p.StyleIdBefore = null;
            p.FormatChangeAuthor = null; p.FormatChangeDate = null;
            p.Touch();
            Commit(m, pos.Paragraph + 1);
            return true;
        }
        // Only a caret at or past the paragraph's end reaches its mark. The last paragraph's mark
        // is never reviewed here, because there is nothing after it to join.
        if (p.MarkRevision != RevisionKind.None && pos.Offset >= p.Length && pos.Paragraph + 1 < Paragraphs.Count)
        {
            // Two paragraphs are captured because removing the mark may merge the next one in. For
            // example, paragraphs 4 and 5 are captured, and after a merge paragraph 4 alone
            // remains, so the range ends at 5.
            var m = Begin(pos.Paragraph, pos.Paragraph + 2, typing: false);
            // This is decided before the mark's revision is cleared below, because clearing it
            // resets the value tested here.
            var remove = accept ? p.MarkRevision == RevisionKind.Deleted : p.MarkRevision == RevisionKind.Inserted;
            if (!accept && p.MarkRevision == RevisionKind.Deleted && p.MarkInsertedBy != null)
            {   // Rejecting the deletion of a mark that was itself inserted leaves it an insertion again.
                p.MarkRevision = RevisionKind.Inserted;
                p.MarkRevisionAuthor = p.MarkInsertedBy;
                p.MarkRevisionDate = p.MarkInsertedDate;
                p.MarkInsertedBy = null; p.MarkInsertedDate = null;
                p.Touch();
                Commit(m, pos.Paragraph + 2);
                return true;
            }
            p.MarkRevision = RevisionKind.None; p.MarkRevisionAuthor = null; p.MarkRevisionDate = null;
            p.MarkInsertedBy = null; p.MarkInsertedDate = null;
            // Removing the mark joins this paragraph with the next one, unless a table begins there.
            int end = pos.Paragraph + 2;
            if (remove && Paragraphs[pos.Paragraph + 1].TableBefore == null)
            {
                p.Merge(Paragraphs[pos.Paragraph + 1]);
                Paragraphs.RemoveAt(pos.Paragraph + 1);
                end = pos.Paragraph + 1;
            }
            p.Touch();
            Commit(m, end);
            return true;
        }
        return false;
    }

    /// <summary>The tracked change at the caret: its kind and author where it has one - run
    /// level, or the paragraph-mark level at the end of the paragraph - else null.</summary>
    public (RevisionKind Kind, string? Author)? RevisionAtCaret()
        => RevisionPosition() is { } pos ? RevisionAt(pos) : null;

    /// <summary>The tracked change at an explicit document position.</summary>
    public (RevisionKind Kind, string? Author)? RevisionAt(DocPosition pos)
    {
        if (pos.Paragraph < 0 || pos.Paragraph >= Paragraphs.Count) return null;
        var p = Paragraphs[pos.Paragraph];
        int offset = 0;
        foreach (var run in p.Runs)
        {
            var len = run.Length;
            if (run.Revision != RevisionKind.None && pos.Offset >= offset && pos.Offset <= offset + len)
                return (run.Revision, run.RevisionAuthor);
            offset += len;
        }
        if (p.MarkRevision != RevisionKind.None && pos.Offset >= p.Length)
            return (p.MarkRevision, p.MarkRevisionAuthor);
        return null;
    }

    /// <summary>The position of the tracked change to act on: the caret's, else the first one
    /// inside the selection; null when there is none.</summary>
    public DocPosition? RevisionPosition()
    {
        // The caret's own change takes precedence over anything else in the selection.
        if (RevisionAt(this.Selection.Active) != null) return this.Selection.Active;
        if (this.Selection.IsEmpty) return null;
        var a = this.Selection.Start;
        var b = this.Selection.End;
        for (int pi = a.Paragraph; pi <= b.Paragraph && pi < Paragraphs.Count; pi++)
        {
            var p = Paragraphs[pi];
            int s = pi == a.Paragraph ? a.Offset : 0;
            int e = pi == b.Paragraph ? b.Offset : p.Length;
            int o = 0;
            foreach (var r in p.Runs)
            {
                // Only runs that overlap the selection count, not ones that merely touch it. The
                // result is clamped to the selection's start: a run over 2 to 8 with the selection
                // from 5 gives offset 5.
                if (r.Revision != RevisionKind.None && o < e && o + r.Length > s)
                    return new DocPosition(pi, Math.Max(o, s));
                o += r.Length;
            }
            // A changed paragraph mark counts where the selection runs on past it.
            if (p.MarkRevision != RevisionKind.None && e >= p.Length && pi < b.Paragraph)
                return new DocPosition(pi, p.Length);
        }
        return null;
    }

    /// <summary>Select the next tracked change after the caret, through every story and wrapping
    /// round; with <paramref name="includeComments"/>, commented text too. A changed paragraph
    /// mark puts the caret at the paragraph's end. False when there is nothing there.</summary>
    public bool GoToNextRevision(bool includeComments = false)
    {
        // One paragraph per pass, from the caret's on through every story and back round.
        var stories = Document.Stories().ToList();
        if (stories.Count == 0) return false;
        // Stories are matched by reference to the paragraph list being edited. When none matches,
        // the search starts in the first story.
        int s0 = stories.FindIndex(st => ReferenceEquals(st.Paragraphs, Paragraphs));
        if (s0 < 0) s0 = 0;
        int p0 = Math.Clamp(this.Selection.Active.Paragraph, 0, Math.Max(0, stories[s0].Paragraphs.Count - 1));
        // This is taken from the selection's end, so on the first pass a change that is currently
        // selected starts before it and is skipped.
        int at = this.Selection.End.Offset;
        int total = stories.Sum(st => st.Paragraphs.Count);
        int si = s0, pi = p0;
        // There are total + 1 passes, so after wrapping round the starting paragraph is scanned
        // once more from offset 0. That pass finds changes lying before the caret.
        for (int pass = 0; pass <= total; pass++)
        {
            var story = stories[si];
            var paras = story.Paragraphs;
            if (paras.Count > 0)
            {
                var q = paras[pi];
                var start = pass == 0 ? at : 0;
                foreach (var (a, b) in MarkedRanges(q, includeComments))
                {
                    if (a < start) continue;
                    SetCaret(story.Context, new DocPosition(pi, a));
                    ExtendTo(story.Context, new DocPosition(pi, Math.Min(b, q.Length)));
                    return true;
                }
                // On the first pass a mark counts only if the caret is short of the paragraph's
                // end. A caret already left at the end by an earlier jump moves on instead of
                // finding the same mark again.
                if (q.MarkRevision != RevisionKind.None && (pass > 0 || at < q.Length))
                {
                    SetCaret(story.Context, new DocPosition(pi, q.Length));
                    return true;
                }
            }
            pi++;
            // This skips past the end of the current story and over empty stories; past the last
            // story it wraps to the start of the first.
            while (si < stories.Count && pi >= stories[si].Paragraphs.Count) { si++; pi = 0; }
            if (si >= stories.Count) { si = 0; pi = 0; }
        }
        return false;
    }

    /// <summary>The tracked-marked runs of a paragraph, merged across touching runs that share the
    /// same revision authorship and comments. With <paramref name="comments"/>, runs carrying
    /// comments count as marked even without a revision.</summary>
    private static List<(int A, int B)> MarkedRanges(Paragraph p, bool comments)
    {
        // With comments included, a commented run with no revision is marked too. It never merges
        // with a revised run, since their revision kinds differ.
        bool Marked(Run r, bool f) => r.Revision != RevisionKind.None || (f && r.CommentIds is { Count: > 0 });
        bool Same(Run x, Run y) => x.Revision == y.Revision && x.RevisionAuthor == y.RevisionAuthor
            && (x.CommentIds == null && y.CommentIds == null
                || x.CommentIds != null && y.CommentIds != null && x.CommentIds.SequenceEqual(y.CommentIds));
        var list = new List<(int, int)>();
        int o = 0;
        for (int i = 0; i < p.Runs.Count; i++)
        {
            if (!Marked(p.Runs[i], comments)) { o += p.Runs[i].Length; continue; }
            var s = o; var e = o + p.Runs[i].Length;
            // Touching marked runs merge only when revision, author and comment ids all match, in
            // order. For example, an unmarked run of 3 followed by two runs of 4 and 2 inserted by
            // one author give one range from 3 to 9.
            while (i + 1 < p.Runs.Count && Marked(p.Runs[i + 1], comments) && Same(p.Runs[i], p.Runs[i + 1]))
                e += p.Runs[++i].Length;
            list.Add((s, e));
            o = e;
        }
        return list;
    }

    /// <summary>Narrow an empty caret to its word, then make a comment anchored to the selection. Returns the comment, or null when there was no word under an empty caret.</summary>
    public Comment? AddComment(string text)
    {
        var from = this.Selection.Start;
        var to = this.Selection.End;
        if (from.Paragraph == to.Paragraph && from.Offset == to.Offset)   // no range: narrow to a word
        {
            var t = Paragraphs[from.Paragraph].Text;
            int s = from.Offset, e = from.Offset;
            while (s > 0 && !char.IsWhiteSpace(t[s - 1])) s--;
            while (e < t.Length && !char.IsWhiteSpace(t[e])) e++;
            // Narrowing stops only at whitespace, so punctuation stays in the word. A caret
            // between spaces or in an empty paragraph yields no word, and nothing is recorded.
            if (e == s) return null;
            from = new DocPosition(from.Paragraph, s);
            to = new DocPosition(from.Paragraph, e);
        }

        int id = Document.NextCommentId();
        var m = Begin(from.Paragraph, to.Paragraph + 1, typing: false);
        // The comment set is captured before the new comment is added, so the recorded state
        // leaves it out.
        m.CommentsBefore = Document.Comments.Select(c => c.Clone()).ToList();
        for (int pi = from.Paragraph; pi <= to.Paragraph; pi++)
        {
            var p = Paragraphs[pi];
            int start = pi == from.Paragraph ? from.Offset : 0;
            // Paragraphs strictly inside the range are tagged in full.
            int end = pi == to.Paragraph ? to.Offset : p.Length;
            p.TagComment(start, end - start, id);
        }
        var comment = new Comment
        {
            Id = id, Author = Author, Initials = Initials(Author),
            Date = DateTime.Now, Text = text,
        };
        Document.Comments.Add(comment);
        Commit(m, to.Paragraph + 1);
        return comment;
    }

    /// <summary>Add a thread reply attached to the same document range as <paramref name="parentId"/>.</summary>
    public Comment? ReplyToComment(int parentId, string text)
    {
        if (Document.Comments.All(c => c.Id != parentId)) return null;
        // The parent's range, by the comment reference it carries.
        int first = -1, last = -1;
        for (int pi = 0; pi < Paragraphs.Count; pi++)
            if (Paragraphs[pi].Runs.Any(r => r.CommentIds is { } ids && ids.Contains(parentId)))
            { if (first < 0) first = pi; last = pi; }
        // Null when no paragraph in this story carries the parent's id.
        if (first < 0) return null;
        int id = Document.NextCommentId();
        var m = Begin(first, last + 1, typing: false);
        m.CommentsBefore = Document.Comments.Select(c => c.Clone()).ToList();
        for (int pi = first; pi <= last; pi++)
        {
            // Every run that carries the parent also gets the reply's id, added once, so the reply
            // covers exactly the parent's range.
            foreach (var r in Paragraphs[pi].Runs)
                if (r.CommentIds is { } ids && ids.Contains(parentId) && !ids.Contains(id))
                    ids.Add(id);
            Paragraphs[pi].Touch();   // the runs' comment references changed
        }
        var reply = new Comment
        {
            Id = id, Author = Author, Initials = Initials(Author),
            Date = DateTime.Now, Text = text, ParentId = parentId,
        };
        Document.Comments.Add(reply);
        Commit(m, last + 1);
        return reply;
    }

    /// <summary>Delete resolved comments and the replies to them, with their anchors; returns how many.</summary>
    public int DeleteResolvedComments()
    {
        // Resolved comments go, and so do the direct replies to a resolved comment.
        var done = Document.Comments.Where(c => c.Done)
            .Concat(Document.Comments.Where(c => !c.Done
                && c.ParentId is { } pid && Document.Comments.Any(x => x.Id == pid && x.Done)))
            .Select(c => c.Id).ToHashSet();
        // Only direct replies are included, so a reply to a reply stays unless it is itself
        // resolved. With nothing to delete, no change is recorded.
        if (done.Count == 0) return 0;
        var m = Begin(0, Document.Paragraphs.Count, typing: false, true);
        m.CommentsBefore = Document.Comments.Select(c => c.Clone()).ToList();
        foreach (var p in Document.AllParagraphs())
        {
            foreach (var run in p.Runs)
            {
                if (run.CommentIds is null) continue;
                if (run.CommentIds.RemoveAll(done.Contains) > 0)
                {
                    // An emptied list becomes null, since MarkedRanges treats null and an empty
                    // list as different and would stop merging at such a run.
                    if (run.CommentIds.Count == 0) run.CommentIds = null;
                    p.Touch();
                }
            }
        }
        Document.Comments.RemoveAll(c => done.Contains(c.Id));
        Commit(m, Document.Paragraphs.Count);
        // The count is of distinct comments removed, replies included.
        return done.Count;
    }
}
