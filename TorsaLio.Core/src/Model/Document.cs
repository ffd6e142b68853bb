using System.Xml.Linq;
using TorsaLio.Layout;
using TorsaLio.L10n;

namespace TorsaLio.Model;

/// The whole document: paragraph stories + the final section + the named styles.
public sealed class Document
{
    /// The paragraph style used for scene breaks.
    public const string SceneBreakStyleId = "SceneBreak";

    /// <summary>
    /// Starts with the constructor's placeholder paragraph, so every copy below clears it before
    /// adding the source paragraphs; otherwise the copy would begin with a stray empty paragraph.
    /// </summary>
    public List<Paragraph> Paragraphs { get; } = new();

    /// The section properties that apply to the last section (everything after
    /// the last "section end" paragraph mark).
    public SectionProperties FinalSection { get; set; } = new();

    /// The style gallery. Every Document carries one; a fresh Document gets the default sheet.
    public StyleSheet Styles { get; set; } = StyleSheet.CreateDefault();

    /// Document information (OOXML docProps/core.xml). Empty when the source had none.
    public DocumentInfo Info { get; set; } = new();

    /// Comments, in the order they should appear (by initial / reference order).
    public List<Comment> Comments { get; } = new();

    /// The bibliography sources carried with the document.
    public XElement? Sources { get; set; }

    /// The citation style used for the bibliography.
    public string? CitationStyle { get; set; }

    /// Track-changes mode: while on, every body edit is recorded as a revision
    /// instead of happening silently.
    public bool TrackChanges { get; set; }

    /// The file the document was loaded from or last saved to.
    public string? FilePath { get; set; }

    /// Bumped whenever formatting changes.
    public int FormatVersion { get; private set; }

    public bool HangingPunctuation { get; set; }

    /// OOXML settings carried for faithful round-trip: whether the source collapses
    /// space between paragraphs that share a style (w:noSpaceBetweenParagraphsOfSameStyle),
    /// the document's original Word compatibility mode and its East Asian (w:themeFontLang
    /// w:eastAsia) language.
    public bool CollapseParagraphSpacing { get; set; } = true;
    public int CompatibilityMode { get; set; } = 15;  // Word 2013
    /// Abstract-list numbering restarts by list NUMBER (w:num/w:lvlOverride/w:startOverride)
    /// as well as by abstract ID — a numbering instance that restarts counting at a value.
    public System.Collections.Generic.Dictionary<int, int> ListStarts { get; } = new();
    /// Per-level restarts: (abstractId, level) → value.
    public System.Collections.Generic.Dictionary<(int abstractId, int level), int> ListStartsAtLevel { get; } = new();
    public string EastAsianLanguage { get; set; } = "";

    public string PrintPaper { get; set; } = "";
    public string SourceApplication { get; set; } = "";
    public double DefaultTabStop { get; set; } = 36;
    public double LargePrintSize { get; set; }

    public bool AutoHyphenation { get; set; }
    public double HyphenationZone { get; set; } = 18;
    public int ConsecutiveHyphenLimit { get; set; }
    public bool HyphenateCaps { get; set; } = true;

    public NumberFormat FootnoteNumberFormat { get; set; }
    public int FootnoteStart { get; set; } = 1;
    public NumberFormat EndnoteNumberFormat { get; set; } = NumberFormat.LowerRoman;
    public int EndnoteStart { get; set; } = 1;
    /// Endnotes restart their numbering in each chapter.
    public bool EndnotesByChapter { get; set; }

    /// The layout model the document was laid out with — chooses the paragraph
    /// code path and is saved with the document.
    public LayoutModel LayoutModel { get; set; }

    public Document()
    {
        // Every document needs at least one paragraph to host the insertion point.
        Paragraphs.Add(new Paragraph { StyleId = "Normal" });
    }

    public void TouchFormat() => FormatVersion++;

    /// An empty document with no page setup applied.
    public static Document CreateEmpty() => new();

    /// <summary>
    /// Unlike CreateEmpty, this applies the application's new-document page setup on top of the
    /// bare defaults.
    /// </summary>
    public static Document CreateNew()
    {
        var d = CreateEmpty();
        // A new document gets the application's default page setup.
        PaperSize.NewDocument.Apply(d);
        return d;
    }

    /// <summary>
    /// The fallback order is: a non-blank Title, then the file name without extension, then the
    /// output path's file name, then the localized "Untitled".
    /// </summary>
    public string DisplayTitle(string? outputPath = null)
    {
        if (!string.IsNullOrWhiteSpace(Info.Title)) return Info.Title!;
        if (!string.IsNullOrEmpty(FilePath)) return Path.GetFileNameWithoutExtension(FilePath)!;
        if (!string.IsNullOrEmpty(outputPath)) return Path.GetFileNameWithoutExtension(outputPath)!;
        return L.T("Untitled");
    }

    /// Every footnote or endnote in document order — the order Word numbers them. Walks the
    /// body top to bottom, including table cells and frames.
    public List<Footnote> NotesInOrder(bool endnotes)
    {
        var found = new List<Footnote>();
        // A paragraph's table precedes it in the body, so its cells are scanned first, then its
        // frames, then its own runs. A note referenced twice keeps its first position because of
        // the found.Contains test. Notes inside notes are never reached.
        void Scan(Paragraph p)
        {
            if (p.TableBefore is { } t)
                foreach (var r in t.Rows)
                    foreach (var c in r.Cells)
                        foreach (var cp in c.Paragraphs) Scan(cp);
            foreach (var fr in p.Frames)
                foreach (var fp in fr.Paragraphs) Scan(fp);
            foreach (var run in p.Runs)
                if (run.Kind == RunKind.FootnoteRef
                    && run.Note is { } note && note.IsEndnote == endnotes && !found.Contains(note))
                    found.Add(note);
        }
        foreach (var p in Paragraphs) Scan(p);
        return found;
    }

    /// Every comment id anchored in any story: body, table cells, text boxes, notes, headers and footers.
    /// OOXML comments.xml only carries comments that something anchors, so the
    /// orphan ones are pruned by this set.
    public System.Collections.Generic.HashSet<int> CommentIdsInUse()
    {
        var ids = new System.Collections.Generic.HashSet<int>();
        foreach (var p in Stories().SelectMany(st => st.Paragraphs))
            foreach (var r in p.Runs)
                if (r.CommentIds is { } cs)
                    foreach (var id in cs) ids.Add(id);
        return ids;
    }

    /// Drops the comments nothing anchors any more.
    public void PruneComments()
    {
        var used = CommentIdsInUse();
        Comments.RemoveAll(c => !used.Contains(c.Id));
    }

    /// <summary>
    /// This uses Max + 1 rather than Count + 1, so gaps left by deletions never cause a clash. For
    /// example, ids {1, 4} give 5, and an empty list gives 1.
    /// </summary>
    public int NextCommentId() => Comments.Count == 0 ? 1 : Comments.Max(c => c.Id) + 1;

    /// The comments in THREAD order: a top-level comment, then all its replies
    /// (depth-first) — the margin listing never lists a reply above its thread topics.
    public List<Comment> CommentsInThreadOrder()
    {
        var result = new List<Comment>();
        void Walk(Comment c)
        {
            // This guard stops a reply cycle from recursing forever and keeps a comment from being
            // listed twice.
            if (result.Contains(c)) return;
            result.Add(c);
            foreach (var reply in Comments) if (reply.ParentId == c.Id) Walk(reply);
        }
        // Roots are comments with no parent, plus replies whose parent no longer exists; those are
        // promoted so they are still listed.
        foreach (var c in Comments)
            if (c.ParentId is null || !Comments.Any(x => x.Id == c.ParentId)) Walk(c);
        // Comments reachable from no root, such as two replies that name each other as parent, are
        // appended at the end in list order.
        foreach (var c in Comments) if (!result.Contains(c)) result.Add(c);
        return result;
    }

    /// A comment and its whole reply subtree (transitively) — the ids a "Delete"
    /// removes together so no child is orphaned in the middle of a thread.
    public HashSet<int> CommentThreadBelow(int id)
    {
        var set = new HashSet<int> { id };
        // Repeats until a pass adds nothing, so replies listed before their parent are still
        // collected. set.Add returns false for ids already present, which ends a cycle.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var c in Comments)
                if (c.ParentId is { } pid && set.Contains(pid) && set.Add(c.Id)) grew = true;
        }
        return set;
    }

    /// <summary>A copy with every TRACKED change ACCEPTED, every COMMENT removed and
    /// hidden text stripped: the document a recipient sees once all changes are accepted.
    /// Comment anchors are cleared first so a plain save never carries the comments
    /// it no longer has.</summary>
    public Document AcceptedClone()
    {
        // A plain copy: body + settings only.
        var d = new Document();
        // Drops the placeholder paragraph from the constructor. The clone's Comments list stays
        // empty because nothing is copied into it.
        d.Paragraphs.Clear();
        d.FinalSection = FinalSection.Clone();
        d.Styles = Styles.Clone();
        d.Info = Info.Clone();
        d.CollapseParagraphSpacing = CollapseParagraphSpacing;
        d.CompatibilityMode = CompatibilityMode;
        d.EastAsianLanguage = EastAsianLanguage;
        d.HangingPunctuation = HangingPunctuation;
        foreach (var kv in ListStarts) d.ListStarts[kv.Key] = kv.Value;
        foreach (var kv in ListStartsAtLevel) d.ListStartsAtLevel[kv.Key] = kv.Value;
        d.LayoutModel = LayoutModel;
        d.SourceApplication = SourceApplication;
        d.DefaultTabStop = DefaultTabStop;
        d.LargePrintSize = LargePrintSize;
        d.PrintPaper = PrintPaper;
        d.AutoHyphenation = AutoHyphenation;
        d.HyphenationZone = HyphenationZone;
        d.ConsecutiveHyphenLimit = ConsecutiveHyphenLimit;
        d.HyphenateCaps = HyphenateCaps;
        d.FootnoteNumberFormat = FootnoteNumberFormat;
        d.FootnoteStart = FootnoteStart;
        d.EndnoteNumberFormat = EndnoteNumberFormat;
        d.EndnoteStart = EndnoteStart;
        d.EndnotesByChapter = EndnotesByChapter;
        foreach (var p in Paragraphs) d.Paragraphs.Add(p.Clone());
        // A cloned run shares its note with this document: the copy gets its own, so the
        // stripping and accepting below leave this document's notes alone.
        DetachNotes(d.Paragraphs);
        // Anchors are cleared first so that no run in the clone keeps a comment id; together with
        // the empty Comments list, the copy carries no comments at all.
        StripCommentAnchors(d.Paragraphs);
        // Hidden runs are dropped while revision marks are still on the runs. The accept pass then
        // removes deleted runs and clears the marks on what remains.
        StripHidden(d);
        AcceptParagraphs(d.Paragraphs);
        // Headers and footers (cloned with their sections) are accepted and stripped as well.
        foreach (var st in d.Stories().Where(st => st.Kind is StoryKind.Header or StoryKind.Footer).ToList())
        {
            StripCommentAnchors(st.Paragraphs);
            AcceptParagraphs(st.Paragraphs);
        }
        return d;
    }

    static void DetachNotes(List<Paragraph> paras)
    {
        foreach (var p in paras)
        {
            if (p.TableBefore is { } t)
                foreach (var r in t.Rows) foreach (var c in r.Cells) DetachNotes(c.Paragraphs);
            foreach (var fr in p.Frames) DetachNotes(fr.Paragraphs);
            foreach (var r in p.Runs) if (r.Note is { } n) r.Note = n.Clone();
        }
    }

    /// Clears comment anchors everywhere — body, tables, notes, frames.
    internal static void StripCommentAnchors(List<Paragraph> paras)
    {
        foreach (var p in paras)
        {
            if (p.TableBefore is { } t)
                foreach (var r in t.Rows) foreach (var c in r.Cells) StripCommentAnchors(c.Paragraphs);
            foreach (var fr in p.Frames) StripCommentAnchors(fr.Paragraphs);
            foreach (var r in p.Runs)
            {
                r.CommentIds = null;
                if (r.Note is { } n) StripCommentAnchors(n.Paragraphs);
            }
        }
    }

    /// <summary>
    /// Accepts every change in place, recursing into cells, frames and notes. Deleted runs are
    /// removed, inserted runs stay but lose their marks, and a deleted paragraph mark joins its
    /// paragraph with the next.
    /// </summary>
    internal static void AcceptParagraphs(List<Paragraph> paras)
    {
        for (int i = 0; i < paras.Count; i++)
        {
            var p = paras[i];
            if (p.TableBefore is { } t)
                foreach (var r in t.Rows) foreach (var c in r.Cells) AcceptParagraphs(c.Paragraphs);
            foreach (var fr in p.Frames) AcceptParagraphs(fr.Paragraphs);
            // Accepting a paragraph-format change keeps the current Format and StyleId and only
            // discards the before-state.
            p.FormatBefore = null; p.StyleIdBefore = null;
            p.FormatChangeAuthor = null; p.FormatChangeDate = null;
            // A deleted paragraph that holds nothing but a deleted page/column break goes
            // away whole; its table and frames move on to the next paragraph.
            bool fullyDeleted = p.MarkRevision == RevisionKind.Deleted
                && p.Runs.Count == 1 && p.Runs[0].Revision == RevisionKind.Deleted
                && p.Runs[0].Kind is RunKind.PageBreak or RunKind.ColumnBreak;
            // The last paragraph is never removed this way, because nothing follows it to take its
            // table and frames.
            if (fullyDeleted && i + 1 < paras.Count)
            {
                var next = paras[i + 1];
                if (p.TableBefore != null && next.TableBefore == null) { next.TableBefore = p.TableBefore; next.Touch(); }
                if (p.Frames.Count > 0) { next.Frames.InsertRange(0, p.Frames); next.Touch(); }
                // Stepping back makes the loop look at index i again, which now holds the
                // paragraph that followed.
                paras.RemoveAt(i); i--; continue;
            }

            // Iterates backwards so that RemoveAt never shifts a run that has not been visited
            // yet.
            for (int j = p.Runs.Count - 1; j >= 0; j--)
            {
                var r = p.Runs[j];
                if (r.Revision == RevisionKind.Deleted) { p.Runs.RemoveAt(j); continue; }
                r.Revision = RevisionKind.None; r.RevisionAuthor = null; r.RevisionDate = null;
                r.InsertedBy = null; r.InsertedDate = null;
                r.FormatBefore = null; r.FormatChangeAuthor = null; r.FormatChangeDate = null;
                if (r.Note is { } note) AcceptParagraphs(note.Paragraphs);
            }
            // A deleted paragraph mark joins the paragraph with the next one.
            if (p.MarkRevision == RevisionKind.Deleted && i + 1 < paras.Count
                && paras[i + 1].TableBefore == null)
            {
                p.MarkRevision = RevisionKind.None; p.MarkRevisionAuthor = null;
                p.SectionEnd = null;
                p.Merge(paras[i + 1]);
                // Reprocesses this paragraph, so whatever the join brought in is handled in the
                // same pass.
                paras.RemoveAt(i + 1); p.Touch(); i--; continue;
            }
            p.MarkRevision = RevisionKind.None; p.MarkRevisionAuthor = null;
            p.MarkRevisionDate = null; p.MarkInsertedBy = null; p.MarkInsertedDate = null;
            p.Normalize();
            p.Touch();
        }
    }

    /// Rejects every change in place: insertions dropped, deletions restored,
    /// paragraph breaks that were inserted are merged away again.
    internal static void RejectParagraphs(List<Paragraph> paras)
    {
        for (int i = 0; i < paras.Count; i++)
        {
            var p = paras[i];
            if (p.TableBefore is { } t)
                foreach (var r in t.Rows) foreach (var c in r.Cells) RejectParagraphs(c.Paragraphs);
            foreach (var fr in p.Frames) RejectParagraphs(fr.Paragraphs);
            if (p.FormatBefore is { } rejPB)
            {
                // Rejecting a paragraph-format change: put the attributes back.
                p.Format = rejPB;
                p.StyleId = p.StyleIdBefore;
                p.FormatBefore = null; p.StyleIdBefore = null;
                p.FormatChangeAuthor = null; p.FormatChangeDate = null;
            }
            for (int j = p.Runs.Count - 1; j >= 0; j--)
            {
                var r = p.Runs[j];
                // The run's format is restored before the removal test; for a run removed on the
                // next line this makes no difference.
                if (r.FormatBefore is { } rejRB)
                {
                    r.Format = rejRB;
                    r.FormatBefore = null; r.FormatChangeAuthor = null; r.FormatChangeDate = null;
                }
                // A run inserted and then deleted under tracking has its InsertedBy set. Rejecting
                // takes back the insertion too, so the run goes.
                if (r.Revision == RevisionKind.Inserted
                    || (r.Revision == RevisionKind.Deleted && r.InsertedBy != null)) { p.Runs.RemoveAt(j); continue; }
                r.Revision = RevisionKind.None; r.RevisionAuthor = null; r.RevisionDate = null;
                if (r.Note is { } note) RejectParagraphs(note.Paragraphs);
            }
            // Rejecting a paragraph-mark insertion merges it into the next paragraph; the
            // same for a deleted mark that was itself INSERTED by tracked editing (Accept
            // removes it whole — Reject must not leave the text split).
            if (p.MarkRevision == RevisionKind.Inserted
                || (p.MarkRevision == RevisionKind.Deleted && p.MarkInsertedBy != null))
            {
                // With no next paragraph, or a table in between, the mark only loses its revision
                // below and the paragraphs stay split.
                if (i + 1 < paras.Count && paras[i + 1].TableBefore == null)
                {
                    p.MarkRevision = RevisionKind.None;
                    p.MarkRevisionAuthor = null;
                    p.MarkInsertedBy = null; p.MarkInsertedDate = null;
                    p.Merge(paras[i + 1]);
                    paras.RemoveAt(i + 1);
                    p.Touch();
                    // Reprocesses the merged paragraph so the runs it gained are rejected as well.
                    i--;
                    continue;
                }
            }
            p.MarkRevision = RevisionKind.None;
            p.MarkRevisionAuthor = null;
            p.MarkRevisionDate = null;
            p.MarkInsertedBy = null; p.MarkInsertedDate = null;
            p.Normalize();
            p.Touch();
        }
    }

    /// How many tracked-change entries exist — one per maximal same-age run, the
    /// unit the inspector and the revision navigation both count.
    public int RevisionCount()
    {
        // An entry starts wherever the kind or author changes. For example, runs [Ins A][Ins
        // A][plain][Ins A][Del B] give 3 entries, plus 1 if the paragraph mark is revised.
        int entries = 0;
        foreach (var p in AllParagraphs())
        {
            var state = RevisionKind.None;
            string? author = null;
            foreach (var r in p.Runs)
            {
                // A plain run ends the current entry, so the same author's insertions on either
                // side of it count twice.
                if (r.Revision == RevisionKind.None) { state = RevisionKind.None; author = null; continue; }
                if (r.Revision != state || r.RevisionAuthor != author) entries++;
                state = r.Revision; author = r.RevisionAuthor;
            }
            if (p.MarkRevision != RevisionKind.None) entries++;
        }
        return entries;
    }

    /// <summary>Every tracked-change ENTRY in document order — maximal same-age runs,
    /// identified by paragraph and offset (the shape the dialog lists and the navigation
    /// steps through).</summary>
    public List<RevisionEntry> RevisionsInOrder(int max = 60)
    {
        var list = new List<RevisionEntry>();
        foreach (var st in Stories())
        {
            string where = StoryLabel(st.Kind);
            var paras = st.Paragraphs;
            for (int pi = 0; pi < paras.Count; pi++)
            {
                var p = paras[pi];
                // off is the character offset of run j within the paragraph. For runs "ab"
                // (plain), "cd" (Ins) and "e" (Ins), the entry is start 2, length 3.
                int off = 0;
                for (int j = 0; j < p.Runs.Count; j++)
                {
                    var r = p.Runs[j];
                    if (r.Revision == RevisionKind.None) { off += r.Length; continue; }
                    int start = off, len = r.Length;
                    var sb = new System.Text.StringBuilder(r.Kind == RunKind.Text ? r.Text : "");
                    // Consumes the following runs of the same kind and author, leaving j on the
                    // last one, so the outer loop resumes after the entry.
                    while (j + 1 < p.Runs.Count && p.Runs[j + 1].Revision == r.Revision
                                                && p.Runs[j + 1].RevisionAuthor == r.RevisionAuthor)
                    { j++; len += p.Runs[j].Length; if (p.Runs[j].Kind == RunKind.Text) sb.Append(p.Runs[j].Text); }
                    string txt = sb.ToString().Trim();
                    // The text is trimmed first, then cut to max characters with an ellipsis. With
                    // max 60, a 100-character change shows 60 characters plus "…".
                    if (txt.Length > max) txt = txt[..max].TrimEnd() + "…";
                    list.Add(new RevisionEntry(pi, start, len, r.Revision, r.RevisionAuthor, txt,
                                               false, st.Context, where));
                    off = start + len;
                }

                // Run-format changes, same maximal-run way.
                int foff = 0;
                for (int j = 0; j < p.Runs.Count; j++)
                {
                    var r = p.Runs[j];
                    if (r.FormatBefore is null) { foff += r.Length; continue; }
                    int start = foff, len = r.Length;
                    var sb = new System.Text.StringBuilder(r.Kind == RunKind.Text ? r.Text : "");
                    var from = r.FormatBefore;
                    var to = r.Format;
                    // Format-change runs join one entry only when the author matches and both the
                    // before and after formats are value-equal, so two different changes next to
                    // each other stay separate.
                    while (j + 1 < p.Runs.Count && p.Runs[j + 1].FormatBefore is { } nf
                                                && p.Runs[j + 1].FormatChangeAuthor == r.FormatChangeAuthor
                                                && nf.ValueEquals(from) && p.Runs[j + 1].Format.ValueEquals(to))
                    { j++; len += p.Runs[j].Length; if (p.Runs[j].Kind == RunKind.Text) sb.Append(p.Runs[j].Text); }
                    string txt = sb.ToString().Trim();
                    if (txt.Length > max) txt = txt[..max].TrimEnd() + "…";
                    list.Add(new RevisionEntry(pi, start, len, RevisionKind.Formatted,
                                               r.FormatChangeAuthor, txt + "  —  " + RevisionDescription.Run(from, to),
                                               false, st.Context, where));
                    foff = start + len;
                }

                // Paragraph attributes / style that changed under tracked change.

                if (p.FormatBefore is { } pbf)
                    list.Add(new RevisionEntry(pi, 0, 0, RevisionKind.Formatted,
                                               p.FormatChangeAuthor,
                                               RevisionDescription.Paragraph(pbf, p.StyleIdBefore, p.Format, p.StyleId),
                                               true, st.Context, where));

                // A PARAGRAPH-MARK age is its own entry, anchored at the paragraph's end.
                if (p.MarkRevision != RevisionKind.None)
                    list.Add(new RevisionEntry(pi, p.Length, 0, p.MarkRevision, p.MarkRevisionAuthor,
                                               p.MarkRevision == RevisionKind.Deleted
                                                   ? TorsaLio.L10n.L.T("paragraph joined with the next") : TorsaLio.L10n.L.T("paragraph break"),
                                               IsParagraphMark: true, st.Context, where));
            }
        }
        return list;
    }

    /// <summary>
    /// Body entries get an empty label; only the other stories say where they are.
    /// </summary>
    public static string StoryLabel(StoryKind kind) => kind switch

    {
        StoryKind.Cell => TorsaLio.L10n.L.T("in a table"),
        StoryKind.TextBox => TorsaLio.L10n.L.T("in a text box"),
        StoryKind.Note => TorsaLio.L10n.L.T("in a note"),
        StoryKind.Header => TorsaLio.L10n.L.T("in the header"),
        StoryKind.Footer => TorsaLio.L10n.L.T("in the footer"),
        _ => "",
    };

    /// The text each comment was made on: the concatenated runs between its range markers.
    /// Used by the comments dialog so a thread has context rather than a bare identifier.
    public Dictionary<int, string> CommentAnchorText(int max = 60)
    {
        var acc = new Dictionary<int, string>();
        // Text from every anchored run is concatenated with no separator. A comment spanning
        // "end." and "Next" in two paragraphs reads "end.Next". Only text runs contribute.
        foreach (var p in AllParagraphs())
            foreach (var r in p.Runs)
                if (r.CommentIds is { Count: > 0 } ids && r.Kind == RunKind.Text)
                    foreach (var id in ids)
                        acc[id] = (acc.TryGetValue(id, out var s) ? s : "") + r.Text;
        foreach (var id in acc.Keys.ToList())
        {
            var t = acc[id].Trim();
            acc[id] = t.Length > max ? t[..max].TrimEnd() + "…" : t;
        }
        return acc;
    }

    /// A document to RENDER from: the accepted clone when tracked changes, comments or
    /// hidden text exist, otherwise the document itself.
    public Document ForRender()
        => NeedsRenderCopy() ? AcceptedClone() : this;

    /// Does anything need the render copy: tracked changes, comments, or hidden text.
    /// One test serves the path decision and the clone wrapper, so they can never split.
    public bool NeedsRenderCopy() => HasRevisionsOrComments() || HasHiddenText();

    /// Is any run hidden text, directly or through its style, in any story?
    public bool HasHiddenText()
    {
        // Every story is searched, headers, footers and notes included, so hidden text anywhere
        // forces the render copy.
        foreach (var story in Stories())
            foreach (var p in story.Paragraphs)
                foreach (var r in p.Runs)
                {
                    // Only a run without a direct setting needs its style resolved.
                    if (r.Format.Hidden != true && !(r.Format.Hidden is null && ResolvedRunFormat(p, r.Format).Hidden == true)) continue;
                    return true;
                }
        return false;

    }

    /// Drops the hidden runs from every story of a render clone (before the accept pass).
    private static void StripHidden(Document c)
    {
        foreach (var story in c.Stories())
            foreach (var p in story.Paragraphs)
            {
                int was = p.Runs.Count;
                // Only these run kinds are removed when hidden; runs of any other kind stay even
                // if their resolved format hides them.
                p.Runs.RemoveAll(r => r.Kind is RunKind.Text or RunKind.Tab or RunKind.LineBreak or RunKind.FootnoteRef or RunKind.ColumnBreak
                                        && c.ResolvedRunFormat(p, r.Format).Hidden == true);
                // Normalize and Touch run only when something was actually removed.
                if (p.Runs.Count != was) { p.Normalize(); p.Touch(); }
            }
    }

    /// Are all the given comments done? A comment that no longer exists counts as done.
    public bool AllCommentsDone(IEnumerable<int> ids)
        => ids.All(id => Comments.FirstOrDefault(c => c.Id == id)?.Done ?? true);

    /// Does any paragraph carry a nested table?
    public bool HasNestedTables() => Paragraphs.Any(p => p.TableBefore is { } t && t.HasNested());

    /// Does any paragraph carry a DROP-CAP frame?
    public bool HasDropCaps() => Paragraphs.Any(p => p.Frame is { IsDropCap: true });

    /// The paragraph style scene-break paragraphs use; added to the gallery on first use.
    public Style EnsureSceneBreakStyle()
    {
        var existing = Styles.Get(SceneBreakStyleId);
        if (existing != null) return existing;
        var style = new Style
        {
            Id = SceneBreakStyleId,
            Name = "Scene Break",
            BasedOn = "Normal",
            NextStyle = "Normal",
            Kind = StyleKind.Paragraph,
            Paragraph = new ParagraphFormat
            {
                Alignment = Alignment.Center,
                FirstLineIndent = 0,
                LeftIndent = 0,
                SpaceBefore = 12,
                SpaceAfter = 12,
                KeepWithNext = true,
                List = ListKind.None,
            },
        };
        Styles.Add(style);
        return style;
    }

    /// A FRESH copy with each drop cap JOINED into the first paragraph of its text:
    /// the cap's letters are inserted at the start of the following paragraph in that
    /// paragraph's own run format, and the drop-cap paragraph is removed.
    public Document WithDropCapsJoined()
    {
        // Without drop caps this returns this same instance, not a copy.
        if (!HasDropCaps()) return this;
        var c = Clone();
        // A drop cap in the last paragraph has no following paragraph to join, so it is left in
        // place.
        for (int i = 0; i + 1 < c.Paragraphs.Count; i++)
        {
            var dc = c.Paragraphs[i];
            if (dc.Frame is not { IsDropCap: true }) continue;
            var host = c.Paragraphs[i + 1];
            // Cloned so that the inserted run does not share its format object with the host's
            // run. With no text run, the host's mark format is used.
            var fmt = (host.Runs.FirstOrDefault(r => r.Kind == RunKind.Text)?.Format
                       ?? host.MarkFormat).Clone();
            fmt.Position = null;                        // a stray w:position must not raise it
            if (dc.Text.Length > 0)
                host.Runs.Insert(0, Run.OfText(dc.Text, fmt));
            // The page break moves to the host, so the joined paragraph still starts the page the
            // drop cap began.
            if (dc.Format.PageBreakBefore == true) host.Format.PageBreakBefore = true;
            c.Paragraphs.RemoveAt(i);
            // Stepping back re-examines index i, which now holds the host, so drop caps in a row
            // are each joined.
            i--;
        }
        return c;
    }

    /// A FRESH copy with each nested table FLATTENED: its rows become plain text
    /// paragraphs inside its cell, in place. Runs on a CLONE only — the document
    /// keeps its nested table.
    public Document WithNestedTablesFlattened()
    {
        // Without nested tables this returns this same instance, not a copy.
        if (!HasNestedTables()) return this;
        // The target format cannot nest tables — note the loss.
        Io.ConversionNotes.Add(L.T("a table inside a table cell was written as that cell's rows of text — this format cannot nest tables"));
        var c = Clone();
        foreach (var p in c.Paragraphs)
            if (p.TableBefore is { } t)
                foreach (var r in t.Rows)
                    foreach (var cell in r.Cells)
                        for (int i = 0; i < cell.Paragraphs.Count; i++)
                            if (cell.Paragraphs[i].TableBefore is { } inner)
                            {
                                cell.Paragraphs[i].TableBefore = null;
                                var flat = inner.FlattenedParagraphs();
                                // The flattened rows go in front of the paragraph that carried the
                                // inner table. The index then moves past them onto that paragraph,
                                // so the inserted rows are not scanned again.
                                cell.Paragraphs.InsertRange(i, flat);
                                i += flat.Count;
                            }
        return c;
    }

    /// Does the document hold ANY changes or comments (so a save would lose them)?
    public bool HasRevisionsOrComments()
    {
        if (Comments.Count > 0) return true;
        foreach (var p in Stories().SelectMany(st => st.Paragraphs))
        {
            if (p.MarkRevision != RevisionKind.None || p.FormatBefore is not null) return true;
            foreach (var r in p.Runs)
                if (r.Revision != RevisionKind.None || r.CommentIds is { Count: > 0 } || r.FormatBefore is not null) return true;
        }
        return false;
    }

    /// Assigns each FOOTNOTE its number (in reference order) in its display MARK;
    /// endnotes get their own sequence.

    public void NumberNotes()
    {
        // Per-document starting numbers + number formats; endnotes optionally
        // restart in each chapter.

        int n = FootnoteStart;
        // Footnotes count on through the whole document. With FootnoteStart 1, they get 1, 2, 3…
        // in FootnoteNumberFormat.
        foreach (var fn in NotesInOrder(false))
            fn.Mark = Layout.PageNumbers.Format(n++, FootnoteNumberFormat);
        if (EndnotesByChapter)
        {
            foreach (var (_, group) in EndnoteGroups())
            {
                // Each chapter group starts again at EndnoteStart. A note referenced under two
                // chapters is in both groups, and the later group's number is the one kept.
                n = EndnoteStart;
                foreach (var en in group) en.Mark = Layout.PageNumbers.Format(n++, EndnoteNumberFormat);
            }
        }
        else
        {
            n = EndnoteStart;
            foreach (var en in NotesInOrder(true)) en.Mark = Layout.PageNumbers.Format(n++, EndnoteNumberFormat);
        }
    }

    /// Endnotes GROUPED by the Chapter heading they follow (un-chaptered notes first).

    public List<(string chapter, List<Footnote> notes)> EndnoteGroups()
    {
        var result = new List<(string, List<Footnote>)>();
        string chapter = ""; var current = new List<Footnote>();
        void Scan(Paragraph p)
        {
            if (p.TableBefore is { } t) foreach (var r in t.Rows) foreach (var c in r.Cells) foreach (var cp in c.Paragraphs) Scan(cp);
            foreach (var fr in p.Frames) foreach (var fp in fr.Paragraphs) Scan(fp);
            foreach (var run in p.Runs)
                if (run.Kind == RunKind.FootnoteRef && run.Note is { } note && note.IsEndnote && !current.Contains(note)) current.Add(note);
        }
        foreach (var p in Paragraphs)
        {
            // Only top-level body paragraphs at outline level 1 start a chapter; headings inside
            // cells or frames never do.
            if (Styles.OutlineLevel(p.StyleId) == 1)
            {
                // Chapters with no endnotes produce no group. Notes before the first heading form
                // a group whose chapter name is "".
                if (current.Count > 0) result.Add((chapter, current));
                // U+FFFC object-replacement characters are removed so the chapter name carries
                // only the heading's text.
                chapter = p.Text.Replace("\uFFFC", "").Trim();
                current = new List<Footnote>();
            }
            Scan(p);
        }
        if (current.Count > 0) result.Add((chapter, current));
        return result;
    }

    /// Every body paragraph plus every table-cell paragraph, in document order
    /// (nested-table paragraphs too).
    public IEnumerable<Paragraph> AllParagraphs()
    {
        foreach (var p in Paragraphs)
        {
            // A table belongs before its paragraph, so the cell paragraphs are yielded first.
            // Frames and notes are not included.
            if (p.TableBefore is { } t)
                foreach (var cp in t.AllParagraphs()) yield return cp;
            yield return p;
        }
    }

    /// The (table, row, cell, paragraph-index) coordinates of a cell anywhere in the body.
    public (Table table, int row, int cell, int anchor)? LocateCell(TableCell cell)
    {
        // Only cells of top-level tables are found; a cell in a nested table gives null. anchor is
        // the index of the body paragraph carrying the table.
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            if (Paragraphs[i].TableBefore is not { } t) continue;
            for (int r = 0; r < t.Rows.Count; r++)
            {
                int c = t.Rows[r].Cells.IndexOf(cell);
                if (c >= 0) return (t, r, c, i);
            }
        }
        return null;
    }

    /// The section a paragraph belongs to — the first section whose content ends at or
    /// after it; the final section for the last one.
    public SectionProperties SectionFor(int paragraphIndex)
    {
        // The paragraph ending a section belongs to it. With a section end on paragraph 2,
        // paragraphs 0 to 2 get that section and later ones get the next.
        for (int i = paragraphIndex; i < Paragraphs.Count; i++)
            if (Paragraphs[i].SectionEnd is { } sp) return sp;
        return FinalSection;
    }

    /// Sections as (pSectPr, firstParagraph exclusive upper bound).
    public IEnumerable<(SectionProperties props, int firstPara, int lastParaExclusive)> Sections()
    {
        int start = 0;
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            if (Paragraphs[i].SectionEnd is { } sp)
            {
                // With a section end only on paragraph 2 of 5, this yields (sp, 0, 3) and then
                // (FinalSection, 3, 5).
                yield return (sp, start, i + 1);
                start = i + 1;
            }
        }
        // Always yielded, even when the last paragraph ends a section; in that case the range is
        // empty (start equals Count).
        yield return (FinalSection, start, Paragraphs.Count);
    }

    /// Every paragraph STORY in the document — the main body, the cell paragraphs
    /// (recursively into nested tables), text-box texts, notes and the header/footer
    /// stories — each with a MUTATION CONTEXT.
    /// Anchor = body paragraph index for cells and text boxes (-1 elsewhere).
    public IEnumerable<Story> Stories()
    {
        // Paragraph lists are compared by reference, so a list that is shared, such as one header
        // used by several sections or one note referenced twice, is yielded once.
        var seen = new HashSet<List<Paragraph>>(ReferenceEqualityComparer.Instance);
        // The body list is never added to seen; nothing else in the document is expected to share
        // it.
        yield return new Story(StoryKind.Body, Paragraphs, default, -1);
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            var p = Paragraphs[i];
            if (p.TableBefore is { } table)
                foreach (var cell in CellStories(table, i, seen)) yield return cell;
            foreach (var frame in p.Frames)
                if (frame.Kind == FrameKind.TextBox && seen.Add(frame.Paragraphs))
                    yield return new Story(StoryKind.TextBox, frame.Paragraphs,
                                           new(null, frame.Paragraphs), i);
        }
        // Footnotes come before endnotes, and both follow NotesInOrder, so only notes referenced
        // from the body are reached.
        foreach (var n in NotesInOrder(false).Concat(NotesInOrder(true)))
            if (seen.Add(n.Paragraphs))
                yield return new Story(StoryKind.Note, n.Paragraphs, new(null, n.Paragraphs), -1);
        foreach (var (section, _, _) in Sections())
        {
            IEnumerable<Story> Emit(IEnumerable<List<Paragraph>?> stories, StoryKind kind)
            {
                foreach (var s in stories)
                    if (s is not null && seen.Add(s)) yield return new Story(kind, s, new(null, s), -1);
            }
            // A section's header and footer slots may be null; null slots are skipped.
            foreach (var s in Emit([section.Header.Default, section.Header.First, section.Header.Even], StoryKind.Header)) yield return s;
            foreach (var s in Emit([section.Footer.Default, section.Footer.First, section.Footer.Even], StoryKind.Footer)) yield return s;
        }
    }

    // One story per table cell, recursing into the tables nested in the cell's paragraphs.
    private static IEnumerable<Story> CellStories(Table t, int anchor, HashSet<List<Paragraph>> seen)
    {
        foreach (var row in t.Rows)
            foreach (var cell in row.Cells)
            {
                // Nested cells carry the anchor of the top-level body paragraph whose table holds
                // them.
                if (seen.Add(cell.Paragraphs))
                    yield return new Story(StoryKind.Cell, cell.Paragraphs,
                                           new(cell, null), anchor);
                foreach (var nested in cell.Paragraphs)
                    if (nested.TableBefore is { } nt)
                        foreach (var s in CellStories(nt, anchor, seen)) yield return s;
            }
    }

    /// Text-only projection of the body in document order: paragraphs separated by '\n'.
    public string PlainText()
    {
        // Each drop-cap letter joins its paragraph so the text reads through.
        var src = WithDropCapsJoined();
        var sb = new System.Text.StringBuilder();
        foreach (var p in src.Paragraphs)
            sb.Append(p.Text).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Paragraphs counted for word/character/paragraph statistics, in document
    /// order: the main body, table cells and text-box bodies. Headers, footers,
    /// footnotes and endnotes are not counted.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Paragraph> CountedParagraphs()
        => Stories().Where(st => st.Kind is StoryKind.Body or StoryKind.Cell or StoryKind.TextBox).SelectMany(st => st.Paragraphs);

    public int WordCount()
    {
        int n = 0;
        // Drop caps are joined first, so the cap "T" and the host "he cat" count as "The cat", two
        // words rather than three.
        foreach (var p in WithDropCapsJoined().CountedParagraphs())
            n += p.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return n;
    }

    /// Total code points (UTF-16 length) of all counted paragraphs.
    public int CharacterCount()
    {
        int n = 0;
        foreach (var p in CountedParagraphs()) n += p.Length;
        return n;
    }

    /// Code points excluding whitespace.
    public int CharacterCountNoSpaces()
    {
        int n = 0;
        foreach (var p in CountedParagraphs())
        {
            string t = p.Text;
            for (int i = 0; i < t.Length; i++)
                if (!char.IsWhiteSpace(t[i])) n++;
        }
        return n;
    }

    public int ParagraphCount() => CountedParagraphs().Count();

    /// Total words in all footnotes and endnotes (counted once each, + cell paragraphs).
    public int NoteWordCount()
        => AllParagraphs().SelectMany(p => p.Runs).Where(r => r.Note != null)
                          .Select(r => r.Note!).Distinct()
                          .Sum(f => f.Paragraphs.Sum(p => WordsIn(p.Text)));

    public static int WordsIn(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// Does any paragraph carry a table-of-contents field?
    public bool HasFieldContents => Paragraphs.Any(p => p.TocField is not null);
    /// Does any story hold a REF / PAGEREF cross-reference field?
    public bool HasCrossReferences => Stories().Any(s => s.Paragraphs.Any(
        p => p.Runs.Any(r => r.InField is { } f && FieldSpan.IsCrossReference(f.Instruction))));

    /// Does any story hold a LIVE field (SEQ / PAGE / NUMPAGES…, decided by
    /// FieldSpan.IsLive)?
    public bool HasLiveFields => Stories().Any(s => s.Paragraphs.Any(
        p => p.Runs.Any(r => r.InField is { } f && FieldSpan.IsLive(f.Instruction))));

    /// Does any body paragraph carry TC entries?
    public bool HasTcAnchors => Paragraphs.Any(p => p.TcEntries.Count > 0);

    // Resolved formats: the paragraph style's chain merged with the direct formatting.

    public RunFormat ResolvedRunFormat(Paragraph p, RunFormat direct)
        => Styles.ResolveRun(p.StyleId).MergedWith(direct);

    public ParagraphFormat ResolvedParagraphFormat(Paragraph p)
        => Styles.ResolveParagraph(p.StyleId).MergedWith(p.Format);

    public ParagraphFormat ResolvedParagraphFormat(Paragraph p, Table? table)
        => Styles.ResolveParagraph(p.StyleId, table?.StyleParagraph).MergedWith(p.Format);



    /// <summary>
    /// Only the members assigned below carry over; everything else keeps a fresh Document's
    /// defaults. Unlike AcceptedClone, this copy keeps FilePath.
    /// </summary>
    public Document Clone()
    {
        var d = new Document();
        d.Paragraphs.Clear();
        foreach (var p in Paragraphs) d.Paragraphs.Add(p.Clone());
        d.FinalSection = FinalSection.Clone();
        d.Styles = Styles.Clone(); d.Info = Info.Clone(); d.FilePath = FilePath;
        d.CollapseParagraphSpacing = CollapseParagraphSpacing; d.CompatibilityMode = CompatibilityMode;
        d.HangingPunctuation = HangingPunctuation;
        // Copied entry by entry because the dictionaries are getter-only, so the copy gets its own
        // dictionaries.
        foreach (var kv in ListStarts) d.ListStarts[kv.Key] = kv.Value;
        foreach (var kv in ListStartsAtLevel) d.ListStartsAtLevel[kv.Key] = kv.Value;
        d.LayoutModel = LayoutModel;                      // a clone keeps the layout model
        d.SourceApplication = SourceApplication; d.LargePrintSize = LargePrintSize; d.PrintPaper = PrintPaper;
        d.EndnotesByChapter = EndnotesByChapter;
        d.EastAsianLanguage = EastAsianLanguage;
        d.DefaultTabStop = DefaultTabStop;
        d.AutoHyphenation = AutoHyphenation; d.HyphenationZone = HyphenationZone;
        d.ConsecutiveHyphenLimit = ConsecutiveHyphenLimit; d.HyphenateCaps = HyphenateCaps;
        d.FootnoteNumberFormat = FootnoteNumberFormat; d.FootnoteStart = FootnoteStart;
        d.EndnoteNumberFormat = EndnoteNumberFormat; d.EndnoteStart = EndnoteStart;
        // Saves, AutoSave and recovery copies write a clone, so the comments, citation sources
        // and style, and the track-changes switch go with it.
        foreach (var c in Comments) d.Comments.Add(c.Clone());
        d.Sources = Sources is null ? null : new XElement(Sources);
        d.CitationStyle = CitationStyle; d.TrackChanges = TrackChanges;
        return d;
    }

    /// <summary>One tracked-change entry (a maximal same-age run) — the navigation
    /// identity: paragraph (absolute index in its story), offset+length, kind, author.</summary>
    public readonly record struct RevisionEntry(
        int Paragraph, int Offset, int Length, RevisionKind Kind,
        string? Author, string Text, bool IsParagraphMark,
        EditContext Context = default, string Where = "");

    /// Well-known East-Asian face names, matched as name prefixes.
    static readonly string[] EastAsianFaces =
    {
        "MS Mincho", "MS PMincho", "MS Gothic", "MS PGothic", "MS UI Gothic", "Meiryo", "Yu Gothic",
        "Yu Mincho", "BIZ UD", "UD Digi", "SimSun", "NSimSun", "SimHei", "KaiTi", "FangSong",
        "Microsoft YaHei", "DengXian", "PMingLiU", "MingLiU", "Microsoft JhengHei", "DFKai",
        "Malgun Gothic", "Batang", "Gulim", "Dotum", "Gungsuh",
        "Noto Sans CJK", "Noto Serif CJK", "Noto Sans JP", "Noto Serif JP", "Noto Sans SC",
        "Noto Serif SC", "Noto Sans TC", "Noto Serif TC", "Noto Sans KR", "Noto Serif KR",
        "Source Han", "Hiragino", "Apple SD Gothic", "PingFang", "Heiti", "Songti",
        "STSong", "STHeiti", "STKaiti", "STFangsong", "Arial Unicode MS",
        "WenQuanYi", "IPA", "Takao", "Sazanami", "Kochi", "VL Gothic", "Nanum",
        "UnBatang", "UnDotum", "Baekmuk", "HanaMin",
    };

    /// Is a face name an East-Asian face: the name contains a CJK ideograph/kana/Hangul
    /// (anything from U+2E80 up), or it starts with a well-known East-Asian face name.

    public static bool IsEastAsianFace(string? face)
    {
        if (string.IsNullOrWhiteSpace(face)) return false;
        // Any UTF-16 unit above U+2E7F counts, including surrogate halves, so one such character
        // anywhere in the name is enough.
        foreach (var c in face!)
            if (c > 0x2E7F) return true;
        var f = face.Trim();
        // The names are matched as prefixes, ignoring case, after trimming, so "MS Mincho Bold"
        // matches "MS Mincho".
        foreach (var hit in EastAsianFaces)
            if (f.StartsWith(hit, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Maps a document language tag to the OOXML script facet the synthetic font
    /// map must use.
    /// </summary>
    public static string? EastAsianScript(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return null;

        // "zh-Hant-TW" and "zh-HK" give "Hant"; "zh", "zh-CN" and "zh-Hans" give "Hans". Any other
        // language gives null.
        var tag = language.Trim().ToLowerInvariant();
        if (tag.StartsWith("ja"))
            return "Jpan";
        if (tag.StartsWith("ko"))
            return "Hang";
        if (tag.StartsWith("zh"))
            return tag.Contains("hant")
                || tag.EndsWith("-tw")
                || tag.EndsWith("-hk")
                || tag.EndsWith("-mo")
                    ? "Hant"
                    : "Hans";

        return null;
    }
}
