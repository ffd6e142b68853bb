using System.Text;

namespace TorsaLio.Model;

/// <summary>
/// One paragraph — the model's natural block unit and the pagination atom. Holds
/// inline runs (<see cref="Runs"/> run-based, not a string with attribute ranges), the
/// block's style reference and direct formatting, and any floated frames anchored to it.
/// Offsets the controller passes around are paragraph-relative (UTF-16 code unit index).
/// </summary>
public sealed class Paragraph
{
    public Paragraph() { }

    public Paragraph(string text, string? styleId = null)
    {
        // Empty text adds no run, so the paragraph stays run-less and text typed into it takes
        // MarkFormat.
        if (text.Length > 0) Runs.Add(Run.OfText(text));
        StyleId = styleId;
    }

    /// <summary>
    /// Monotonic change stamp. Every model mutation ends with <see cref="Touch"/>, so
    /// incremental pagination can tell a paragraph is unchanged since it was last
    /// measured/laid out. Clone starts fresh (0).
    /// </summary>
    public int Version { get; private set; }

    /// <summary>Mark mutated; called by everything that edits Runs/Format/StyleId.</summary>
    public void Touch() => Version++;

    /// <summary>Style reference, e.g. "Normal", "Heading1", "Quotations", "SceneBreak". Null = Normal.</summary>
    public string? StyleId { get; set; }

    /// <summary>True when the block is a scene-break (a centred "* * *" divider).</summary>
    public bool IsSceneBreak => string.Equals(StyleId, "SceneBreak", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the block holds nothing but a page break.</summary>
    public bool IsPageBreak => Runs.Count == 1 && Runs[0].Kind == RunKind.PageBreak;

    /// <summary>True when the block holds nothing but a column break.</summary>
    public bool IsColumnBreak => Runs.Count == 1 && Runs[0].Kind == RunKind.ColumnBreak;

    /// <summary>Total block length in UTF-16 code units (sum of run lengths).</summary>
    public int Length
    {
        get { int n = 0; foreach (var r in Runs) n += r.Length; return n; }
    }

    public List<Run> Runs { get; } = new();

    /// <summary>Direct formatting applied to the block as a whole (overrides the style).</summary>
    public ParagraphFormat Format { get; set; } = new();

    /// <summary>
    /// Direct character formatting on the paragraph mark itself: the format an EMPTY
    /// paragraph's typed text takes, inherited by a new paragraph created by a split.
    /// <see cref="Length"/>/<see cref="Text"/> sum Runs only.
    /// </summary>
    public RunFormat MarkFormat { get; set; } = new RunFormat();

    // --- Track changes: paragraph-MARK revision state --------------------------------
    // A tracked change to the paragraph mark (inserted, deleted, or a format/style change)
    // is recorded here: the revision kind with its author/date, who originally inserted
    // the mark, and for a format/style change the BEFORE Format/StyleId snapshot plus
    // who made the change and when.

    /// <summary>How this paragraph's MARK revision is rendered, or None when the mark is unchanged.</summary>
    public RevisionKind MarkRevision { get; set; } = RevisionKind.None;

    /// <summary>The author of that mark revision.</summary>
    public string? MarkRevisionAuthor { get; set; }

    /// <summary>When that mark revision was made.</summary>
    public DateTime? MarkRevisionDate { get; set; }

    /// <summary>Who INSERTED this paragraph's mark, kept when the mark is later deleted.</summary>
    public string? MarkInsertedBy { get; set; }

    /// <summary>When this paragraph's mark was inserted (carried alongside <see cref="MarkInsertedBy"/>).</summary>
    public DateTime? MarkInsertedDate { get; set; }

    /// <summary>Snapshot of the pre-change <see cref="Format"/> for a format-change mark
    /// revision; null otherwise.</summary>
    public ParagraphFormat? FormatBefore { get; set; }

    /// <summary>Snapshot of the pre-change <see cref="StyleId"/> for that mark revision.</summary>
    public string? StyleIdBefore { get; set; }

    /// <summary>Who made the format/style mark change.</summary>
    public string? FormatChangeAuthor { get; set; }

    /// <summary>When that format/style mark change was made.</summary>
    public DateTime? FormatChangeDate { get; set; }

    /// <summary>Floating frames anchored to this paragraph.</summary>
    public List<FloatingFrame> Frames { get; } = new();

    /// <summary>Text-frame properties of this paragraph, if it sits in a frame.</summary>
    public FrameProps? Frame { get; set; }

    /// <summary>A table placed directly before this paragraph, if any.</summary>
    public Table? TableBefore { get; set; }

    /// <summary>
    /// Section properties ending at this paragraph (a section break). The final section's
    /// properties live on the Document itself.
    /// </summary>
    public SectionProperties? SectionEnd { get; set; }

    /// <summary>If non-null, this paragraph is a horizontal divider — rendered as a line
    /// across the text area, not as text.</summary>
    public HorizontalRule? Rule { get; set; }

    /// <summary>TOC spec when this paragraph begins a TOC field; its
    /// result paragraphs follow.</summary>
    public TocFieldSpec? TocField { get; set; }

    /// <summary>TC (table-of-contents entry) fields held by this paragraph.</summary>
    public List<TcEntry> TcEntries { get; set; } = new();

    /// <summary>Field boundary anchors within this paragraph.</summary>
    public List<FieldAnchor>? FieldAnchors { get; set; }

    /// <summary>Bookmark marks present in this block, with paragraph-relative offsets
    /// (hidden structure; never rendered).</summary>
    public List<BookmarkMark>? Bookmarks { get; set; }

    /// <summary>TOC target reference of this block, if any.</summary>
    public int? TocTarget { get; set; }

    /// <summary>Bookmark marks in this block, for rendering + navigation.</summary>
    public IReadOnlyList<BookmarkMark> BookmarkMarks => Bookmarks ?? (IReadOnlyList<BookmarkMark>)Array.Empty<BookmarkMark>();

    /// <summary>All rendered plain text of the runs.</summary>
    public string Text
    {
        get { var sb = new StringBuilder(); foreach (var r in Runs) sb.Append(r.PlainText); return sb.ToString(); }
    }

    // --- offset resolution ---

    /// <summary>
    /// Resolve paragraph offset → (run index, offset within that run). Returns the last
    /// run and its length when offset is at or past the end ((-1, 0) with no runs).
    /// </summary>
    public (int run, int offset) Locate(int offset)
    {
        int pos = 0;
        for (int i = 0; i < Runs.Count; i++)
        {
            int l = Runs[i].Length;
            // The strict test sends an offset on a run boundary to the start of the next run.
            // Example: with runs of 3 and 4 units, offset 3 gives (1, 0).
            if (offset < pos + l) return (i, offset - pos);
            pos += l;
        }
        return (Runs.Count - 1, Runs.Count > 0 ? Runs[^1].Length : 0);
    }

    /// <summary>Format of the text immediately before an offset (or following, at the
    /// paragraph start) — what typed text inherits.</summary>
    public RunFormat FormatAt(int offset)
    {
        if (Runs.Count == 0) return MarkFormat;
        int run, ro;
        // Looking one unit back lets the character before the caret decide. Example: with bold
        // "ab" then plain "cd", offset 2 resolves to run 0, so typing after "ab" is bold.
        if (offset <= 0) { run = 0; ro = 0; } else (run, ro) = Locate(offset - 1);
        if (Runs[run].Kind == RunKind.FootnoteRef)
        {
            // Typing next to a note-ref belongs to the text around it, not to the
            // reference's footnote formatting. Inherit the nearest text run —
            // before first, else after.
            for (int i = run - 1; i >= 0; i--)
                if (Runs[i].Kind == RunKind.Text) return Runs[i].Format;
            for (int i = run + 1; i < Runs.Count; i++)
                if (Runs[i].Kind == RunKind.Text) return Runs[i].Format;
            return MarkFormat;   // no other content at all: the mark's own format
        }
        // At the end of a non-text run, typed text takes the paragraph mark's format.
        if (Runs[run].Kind != RunKind.Text && ro >= Runs[run].Length) return MarkFormat;
        return Runs[run].Format;
    }

    /// <summary>
    /// Ensure there's a run boundary at paragraph-relative <paramref name="offset"/> and
    /// return the index of the run that starts there. Splits a run in two when the
    /// boundary falls strictly inside it.
    /// </summary>
    public int SplitRunAt(int offset)
    {
        int pos = 0;
        for (int i = 0; i < Runs.Count; i++)
        {
            var r = Runs[i];
            int l = r.Length;
            // This is checked before the containment test, so an existing boundary never produces
            // an empty run.
            if (offset == pos) return i;
            if (offset < pos + l)
            {
                if (r.Kind != RunKind.Text) return i;   // can't split note-refs; caller guards
                // Example: a run "Hello" starting at 10 with offset 12 gives cut 2. This run keeps
                // "He" and the new run at i + 1 holds "llo".
                int cut = offset - pos;
                var right = r.Clone();
                right.Text = r.Text[cut..];
                r.Text = r.Text[..cut];
                Runs.Insert(i + 1, right);
                Touch();
                return i + 1;
            }
            pos += l;
        }
        // An offset at or past the end splits nothing and returns the count, so callers can use it
        // directly as an exclusive end index.
        return Runs.Count;
    }

    // --- mutation primitives ---

    /// <summary>Insert plain text at an offset (formatting resolved internally when
    /// <paramref name="format"/> is null).</summary>
    public void InsertText(int offset, string text, RunFormat? format)
        => InsertText(offset, text, format, RevisionKind.None, null, null);

    /// <summary>Track-changes-aware insert: a non-None <paramref name="rev"/> tags the
    /// inserted run. Flanking runs of a DIFFERENT revision don't merge, keeping the
    /// revision marks accurate.</summary>
    public void InsertText(int offset, string text, RunFormat? format,
                           RevisionKind rev, string? author, DateTime? date)
    {
        // Empty text returns before any bookmark shift or Version change.
        if (text.Length == 0) return;
        ShiftBookmarks(offset, text.Length);
        var run = Run.OfText(text, format ?? (Runs.Count == 0 ? MarkFormat : null));
        run.Revision = rev;
        run.RevisionAuthor = author;
        run.RevisionDate = date;
        // With no runs there is no neighbour to split, merge with or inherit field membership
        // from.
        if (Runs.Count == 0) { Runs.Add(run); Touch(); return; }

        // Capture the field membership of the run holding this offset BEFORE the split.
        // At a run boundary, membership is inherited when both neighbouring runs belong
        // to the same field, so typed text stays inside that field's result.
        FieldSpan? inField = null;
        // Only an offset strictly inside a run matches here. At 0 or on a run boundary nothing is
        // found, and the check after the split decides.
        for (int i = 0, pos = 0; i < Runs.Count && pos < offset; i++)
        {
            int l = Runs[i].Length;
            if (offset < pos + l) { inField = Runs[i].InField; break; }
            pos += l;
        }
        int at = SplitRunAt(offset);
        // Field identity is by reference. At the paragraph start or end there is only one
        // neighbour, so text typed there stays outside the field.
        if (inField == null && at > 0 && at < Runs.Count
            && Runs[at - 1].InField is FieldSpan prev && ReferenceEquals(prev, Runs[at].InField))
            inField = prev;

        run.InField = inField;
        // The format is cloned so the new run never shares an instance with a neighbour or the
        // caller. ApplyRunFormat changes formats in place.
        run.Format = (format ?? FormatAt(offset)).Clone();
        // Joining the preceding run is tried before the following one. When either join happens,
        // the run built above is dropped.
        if (at > 0 && Runs[at - 1].Kind == RunKind.Text && Runs[at - 1].SameMergeContext(run))
            Runs[at - 1].Text += text;
        else if (at < Runs.Count && Runs[at].Kind == RunKind.Text && Runs[at].SameMergeContext(run))
            Runs[at].Text = text + Runs[at].Text;
        else
            Runs.Insert(at, run);
        Touch();
    }

    /// <summary>
    /// Track-changes delete: tag the range <c>Revision = Deleted</c> instead of removing it,
    /// except (Word semantics) an own-author run that was itself an insertion is a true
    /// removal. Foreign-author inserted runs are marked Deleted with inserter data preserved
    /// for a faithful <c>&lt;w:ins>→&lt;w:del></c> nest. Returns the length truly removed.
    /// </summary>
    public int MarkDeleted(int from, int len, string author, DateTime? date)
    {
        if (len <= 0) return 0;
        int i = SplitRunAt(from);
        // The end split only inserts at or after i, so i still indexes the first run of the range.
        int j = SplitRunAt(from + len);
        int removed = 0;
        // Walking backwards keeps RemoveAt from shifting runs still to be visited.
        for (int k = j - 1; k >= i; k--)
        {
            var r = Runs[k];
            // Runs already deleted keep their first deleter and date.
            if (r.Revision == RevisionKind.Deleted) continue;
            // A null author matches an empty RevisionAuthor. Example: deleting 5 units, 2 of them
            // the author's own insertion, returns 2; the other 3 stay as Deleted runs.
            if (r.Revision == RevisionKind.Inserted &&
                string.Equals(r.RevisionAuthor ?? "", author ?? "", StringComparison.Ordinal))
            {
                if (Bookmarks != null)
                {
                    int at = 0;
                    for (int m = 0; m < k; m++) at += Runs[m].Length;
                    foreach (var b in Bookmarks)
                    {
                        if (b.Offset >= at + r.Length) b.Offset -= r.Length;
                        else if (b.Offset > at) b.Offset = at;
                    }
                }
                removed += r.Length; Runs.RemoveAt(k); continue;
            }
            if (r.Revision == RevisionKind.Inserted)
            { r.InsertedBy = r.RevisionAuthor; r.InsertedDate = r.RevisionDate; }
            r.Revision = RevisionKind.Deleted;
            r.RevisionAuthor = author;
            r.RevisionDate = date;
        }
        // This lets the newly tagged runs coalesce with neighbours of the same merge context.
        Normalize();
        Touch();
        return removed;
    }

    /// <summary>Does [from,len) contain any run with this exact revision? (replace-capture test)</summary>
    public bool OverlapsRevision(int from, int len, RevisionKind kind)
    {
        int pos = 0;
        foreach (var r in Runs)
        {
            int l = r.Length;
            // This is a half-open overlap test, and zero-length runs never count. Example: from 3,
            // len 2 covers [3,5), so a run at [4,8) overlaps and one starting at 5 does not.
            if (l > 0 && pos < from + len && pos + l > from && r.Revision == kind) return true;
            pos += l;
            if (pos >= from + len) break;
        }
        return false;
    }

    /// <summary>
    /// Insert a ready-made run at an offset, taken over as-is (not copied) with its
    /// own formatting and kind. Bookmark offsets after the insertion point shift by
    /// the run's length.
    /// </summary>
    public void InsertRun(int offset, Run run)
    {
        ShiftBookmarks(offset, run.Length);
        // There is no Normalize here, so the inserted run stays separate from its neighbours even
        // when both are text.
        int at = Runs.Count == 0 ? 0 : SplitRunAt(offset);
        Runs.Insert(at, run);
        Touch();
    }

    /// <summary>Delete a range within this paragraph (no merging with others).</summary>
    public void DeleteRange(int start, int length)
    {
        if (length <= 0) return;
        // Bookmarks after the deleted span shift left; those starting inside collapse to its start.
        if (Bookmarks != null)
            foreach (var b in Bookmarks)
            {
                // Example: deleting [4,7) moves a mark at 9 to 6 and marks at 5 or 7 to 4. A mark
                // at 4 stays in place.
                if (b.Offset >= start + length) b.Offset -= length;
                else if (b.Offset > start) b.Offset = start;
            }
        int i = SplitRunAt(start);
        int j = SplitRunAt(start + length);
        Runs.RemoveRange(i, j - i);
        Normalize();   // a deleted footnote ref may leave an absorbable empty text run
        Touch();
    }

    /// <summary>
    /// Apply a formatting overlay across a range (splitting at the boundaries). When the
    /// range reaches the end of the paragraph, the paragraph-mark format is overlaid too,
    /// so text typed there afterwards takes the new formatting.
    /// </summary>
    public void ApplyRunFormat(int start, int length, RunFormat overlay)
    {
        if (length <= 0) return;
        int i = SplitRunAt(start);
        int j = SplitRunAt(start + length);
        for (int k = i; k < j; k++)
            Runs[k].Format.Apply(overlay);
        // The test uses >=, so a range running past the end also updates MarkFormat.
        if (start + length >= Length)
            MarkFormat.Apply(overlay);
        Normalize();
        Touch();
    }

    /// <summary>Tag the range with a comment id; merging respects it.</summary>
    public void TagComment(int start, int length, int id)
    {
        if (length <= 0) return;
        int i = SplitRunAt(start), j = SplitRunAt(start + length);
        for (int k = i; k < j; k++)
        {
            var r = Runs[k];
            r.CommentIds ??= new List<int>();
            // Tagging twice with the same id doesn't duplicate it.
            if (!r.CommentIds.Contains(id)) r.CommentIds.Add(id);
        }
        Touch();
    }

    /// <summary>Content inserted exactly at a bookmark mark goes after it.</summary>
    private void ShiftBookmarks(int offset, int by)
    {
        // A zero-length insert moves nothing.
        if (Bookmarks == null || by == 0) return;
        foreach (var b in Bookmarks)
            if (b.Offset > offset) b.Offset += by;
    }

    // --- paragraph merge (delete paragraph boundary) ---

    /// <summary>
    /// Merge the NEXT paragraph's content into this one: the survivor keeps
    /// its own style/direct format. The caller removes <paramref name="other"/> from its
    /// parent list.
    /// </summary>
    public void Merge(Paragraph other)
    {
        if (other.Bookmarks is { Count: > 0 })   // the other block's bookmarks shift past this one's text
        {
            // Length is read before the runs are appended; afterwards it would include the other
            // block's text. Example: if this block has 12 units, a mark at 3 in the other block
            // lands at 15.
            int boundary = Length;
            foreach (var b in other.Bookmarks) b.Offset += boundary;
            (Bookmarks ??= new()).AddRange(other.Bookmarks);
        }
        // Runs and bookmark objects are moved by reference, not copied, so other must not be
        // edited after the merge.
        Runs.AddRange(other.Runs);
        Frames.AddRange(other.Frames);
        // The merged block ends where the other did, so its section break wins. This block's break
        // stays only when the other has none.
        SectionEnd = other.SectionEnd ?? SectionEnd;
        TcEntries.AddRange(other.TcEntries);
        if (other.FieldAnchors is { Count: > 0 })
            (FieldAnchors ??= new()).AddRange(other.FieldAnchors);
        // The merged block takes over the other block's TOC field spec only when it has none.
        TocField ??= other.TocField;
        // Likewise a table before the other block, when this one has none.
        if (other.TableBefore != null && TableBefore == null) TableBefore = other.TableBefore;
        Normalize();   // a merged-away note-ref may leave an empty text run
        Touch();
    }

    public Paragraph Clone()
    {
        var p = new Paragraph
        {
            StyleId = StyleId,
            Format = Format.Clone(),
            MarkFormat = MarkFormat.Clone(),
            SectionEnd = SectionEnd?.Clone(),
            TocField = TocField?.Clone(),
            TableBefore = TableBefore?.Clone(),
            TocTarget = TocTarget,
            MarkRevision = MarkRevision,
            MarkRevisionAuthor = MarkRevisionAuthor,
            MarkRevisionDate = MarkRevisionDate,
            MarkInsertedBy = MarkInsertedBy,
            MarkInsertedDate = MarkInsertedDate,
            FormatBefore = FormatBefore?.Clone(),
            StyleIdBefore = StyleIdBefore,
            FormatChangeAuthor = FormatChangeAuthor,
            FormatChangeDate = FormatChangeDate
        };
        foreach (var r in Runs) p.Runs.Add(r.Clone());
        foreach (var f in Frames) p.Frames.Add(f.Clone());
        p.Frame = Frame?.Clone();
        p.Rule = Rule?.Clone();
        // These lists are new, but TcEntry and FieldAnchor items are shared with the source. Only
        // bookmarks are cloned one by one, so shifting offsets on the copy leaves the source
        // alone.
        p.TcEntries = new List<TcEntry>(TcEntries);
        p.FieldAnchors = FieldAnchors?.ToList();
        p.Bookmarks = Bookmarks?.Select(b => b.Clone()).ToList();
        return p;
    }

    /// <summary>
    /// Drop empty text runs and coalesce adjacent text runs of the same merge context.
    /// </summary>
    public void Normalize()
    {
        // Empty runs go first, so text runs separated only by an empty one can then coalesce.
        for (int i = Runs.Count - 1; i >= 0; i--)
            if (Runs[i].Kind == RunKind.Text && Runs[i].Text.Length == 0)
            {
                // Exception: an EMPTY field-result slot stays the field's representative
                // (remove-then-reinsert must not orphan field membership).
                var f = Runs[i].InField;
                if (f is null || !f.EmptyResult) Runs.RemoveAt(i);
            }

        // Going backwards lets a chain collapse into one run: "a","b","c" become "bc" at i = 1,
        // then "abc" at i = 0.
        for (int i = Runs.Count - 2; i >= 0; i--)
        {
            var a = Runs[i]; var b = Runs[i + 1];
            if (a.Kind == RunKind.Text && b.Kind == RunKind.Text && a.SameMergeContext(b))
            {
                a.Text += b.Text;
                Runs.RemoveAt(i + 1);
            }
        }
    }

    // --- paragraph split ---

    /// <summary>
    /// Split this paragraph at a paragraph-relative offset: this block keeps [0,offset), and
    /// a new block with the tail [offset,Length) is returned (it inherits the style but no
    /// floated frames — frame anchoring stays with the first fragment).
    /// </summary>
    public Paragraph SplitAt(int offset, string? nextStyleId = null)
    {
        // Only StyleId, Format, MarkFormat and the section break carry over. Frames, the TOC
        // field, table-before and mark-revision state stay with this block.
        var tail = new Paragraph
        {
            StyleId = nextStyleId ?? StyleId,
            Format = Format.Clone(),
            MarkFormat = MarkFormat.Clone(),
            SectionEnd = SectionEnd // the section break moves to the tail
        };
        // Only the tail keeps the section break, so no two blocks ever hold it.
        SectionEnd = null;
        if (Bookmarks is { } marks)      // bookmarks at/after the cut move to the tail (re-based)
        {
            // At the cut itself, a start mark moves to the tail and an end mark stays. A bookmark
            // ending at the cut therefore stays whole in the first block.
            var moved = marks.Where(b => b.Offset > offset || (b.Offset == offset && b.IsStart)).ToList();
            if (moved.Count > 0)
            {
                // The same mark objects are rebased: with a cut at 6, a mark at 10 becomes 4.
                tail.Bookmarks = moved.Select(b => { b.Offset -= offset; return b; }).ToList();
                foreach (var b in moved) marks.Remove(b);
            }
            // An emptied list goes back to null.
            if (marks.Count == 0) Bookmarks = null;
        }
        if (Runs.Count > 0)
        {
            // A cut at Length returns Runs.Count and leaves the tail with no runs; a cut at 0
            // moves every run.
            int cut = SplitRunAt(offset);   // a boundary, even at 0 or Length
            for (int i = cut; i < Runs.Count; i++) tail.Runs.Add(Runs[i]);
            Runs.RemoveRange(cut, Runs.Count - cut);
        }
        if (tail.Runs.Count == 0 && Runs.Count > 0)
            // Split at the end: the new empty paragraph's mark takes the last run's format,
            // so typing continues in it.
            tail.MarkFormat = Runs[^1].Format.Clone();
        // A page-break-before stays with the first fragment; the tail doesn't inherit it.
        Format.PageBreakBefore = Format.PageBreakBefore;
        tail.Format.PageBreakBefore = null;
        Touch(); tail.Touch();
        return tail;
    }
}
