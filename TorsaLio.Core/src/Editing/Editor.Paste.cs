/*
 * Editor operations that splice pasted paragraphs into the document, rewrite typed characters into
 * typographic quotes, dashes and ellipses, change letter case, copy and paint formatting, clear
 * formatting, set tab stops, and add, remove or select hyperlinks. Each editing method opens an
 * undo step with Begin over the paragraph range it may touch, before anything changes. It closes
 * the step with Commit, passing the end index that range has after the edit. With TrackChanges on,
 * edits become Inserted or Deleted revisions stamped with Author and Now instead of plain changes.
 * The formatting and case methods split runs at the range edges with SplitRunAt, work on the runs
 * in between, then call Normalize and Touch on each changed paragraph.
 */
namespace TorsaLio.Editing;

using System.Text.RegularExpressions;
using TorsaLio.Layout;
using TorsaLio.Model;

public sealed partial class Editor
{
    // ------------------------------------------------- paste paragraphs -
    public void PasteParagraphs(IReadOnlyList<Paragraph> paras)
    {
        // When Band is set, tables are flattened into plain paragraphs first, so this check and
        // the ones below see the flattened list.
        if (Band != null) paras = FlatForBand(paras);
        void MarkPasted(Run x) { if (TrackChanges) { x.Revision = RevisionKind.Inserted; x.RevisionAuthor = Author; x.RevisionDate = Now; } }
        // An empty paste returns before Begin, so it leaves no undo step and does not move the
        // selection.
        if (paras.Count == 0) return;
        // A table in front of the first pasted paragraph gets an empty paragraph ahead of it,
        // so the table starts on its own line instead of inside the paragraph pasted into.
        bool tableFirst = paras[0].TableBefore is not null;
        // The added empty paragraph takes the first pasted paragraph's style, and because the list
        // now has at least two entries the multi-paragraph path below always runs.
        if (tableFirst)
            paras = new[] { new Paragraph { StyleId = paras[0].StyleId } }.Concat(paras).ToList();
        var start = Selection.Start;
        var end = Selection.End;
        // Begin must cover the whole selection before it is deleted, because Commit later reports
        // the range's end index after the edit.
        var m = Begin(start.Paragraph, end.Paragraph + 1);
        // This shifts Commit's end index by DeleteRangeCore's result minus one; with tracked
        // changes the text is only marked deleted, and the caret moves to the position
        // MarkSelectionDeleted returns, so the shift stays zero.
        int extraPastes = 0;
        if (!Selection.IsEmpty)
        {
            if (TrackChanges) { start = MarkSelectionDeleted(start, end); end = start; }
            else extraPastes = DeleteRangeCore(start, end) - 1;
        }
        var cur = Paragraphs[start.Paragraph];
        // This is read after the deletion, and only a paragraph that is empty by then takes the
        // pasted paragraph's style and format through Adopt.
        bool emptySpot = cur.Length == 0;

        // A single paragraph goes inline at the caret with no split. For example, with the caret
        // at offset 4 and runs of length 3 and 2, they land at 4 and 7 and the caret ends at 9.
        if (paras.Count == 1)
        {
            int off = start.Offset;
            foreach (var r in paras[0].Runs)
            {
                var run = r.Clone(); MarkPasted(run);
                cur.InsertRun(off, run);
                off += r.Length;
            }
            if (emptySpot) Adopt(cur, paras[0]);
            cur.Normalize(); cur.Touch();
            Selection.Collapse(new DocPosition(start.Paragraph, off));
            PendingFormat = null;
            SeparateNotes();
            // Only the paragraph pasted into is affected, so the end index is that paragraph plus
            // one, adjusted for any deletion.
            Commit(m, start.Paragraph + 1 + extraPastes);
            return;
        }

        // The paragraph is cut at the caret. Its head stays in cur and gets the first pasted
        // paragraph appended, the middle paragraphs go in between, and the last is prepended to
        // tail. Pasting X, Y, Z into "abcd" at offset 2 gives "abX", "Y", "Zcd".
        var tail = SplitParagraph(start, false);
        // The split adds a paragraph break after the head, so under tracking the head's paragraph
        // mark is recorded as inserted.
        if (TrackChanges) { cur.MarkRevision = RevisionKind.Inserted; cur.MarkRevisionAuthor = Author; cur.MarkRevisionDate = Now; }
        foreach (var r in paras[0].Runs)
        {
            var run = r.Clone(); MarkPasted(run);
            cur.Runs.Add(run);
        }
        // After tableFirst, paras[0] is the added empty paragraph, so the paragraph pasted into
        // keeps its own style and format unless it was empty.
        if (!tableFirst || emptySpot)
            Adopt(cur, paras[0]);
        cur.Normalize(); cur.Touch();

        // This counts where the next middle paragraph goes, and after the loop it is tail's index.
        int at = start.Paragraph + 1;
        for (int i = 1; i < paras.Count - 1; i++)
        {
            // Cloning keeps the caller's paragraphs unchanged, and MarkPasted then stamps only the
            // copies.
            var p = paras[i].Clone();
            if (Cell is not null)
                p.SectionEnd = null;   // no section breaks inside a table cell
            if (TrackChanges)
            {
                foreach (var r in p.Runs) MarkPasted(r);
                p.MarkRevision = RevisionKind.Inserted; p.MarkRevisionAuthor = Author; p.MarkRevisionDate = Now;
            }
            Paragraphs.Insert(at++, p);
        }

        var last = paras[^1];
        // The caret lands after the last pasted paragraph's own text inside tail, before the
        // original trailing text.
        int caretOffset = last.Length;
        // Walking backwards and inserting each run at index 0 keeps the pasted runs in their
        // source order ahead of tail's text.
        for (int i = last.Runs.Count - 1; i >= 0; i--)
        {
            var run = last.Runs[i].Clone(); MarkPasted(run);
            tail.Runs.Insert(0, run);
        }
        // The last pasted paragraph's table is cloned onto tail, so it sits before the paragraph
        // now holding that text.
        if (last.TableBefore is not null) tail.TableBefore = last.TableBefore.Clone();
        tail.Normalize(); tail.Touch();
        Selection.Collapse(new DocPosition(at, caretOffset));
        PendingFormat = null;
        SeparateNotes();
        // The end index is the one after tail, adjusted for any deletion.
        Commit(m, at + 1 + extraPastes);
    }

    /// <summary>
    /// Each table's paragraphs are put ahead of the paragraph the table preceded, in AllParagraphs
    /// order, and every result has TableBefore cleared. For example, [A, B with a table holding x
    /// and y] becomes [A, x, y, B].
    /// </summary>
    static List<Paragraph> FlatForBand(IReadOnlyList<Paragraph> paras)
    {
        var flat = new List<Paragraph>();
        void Add(Paragraph p)
        {
            // A copy, so the pasted source (a clipboard, say) keeps its tables.
            p = p.Clone();
            p.TableBefore = null;
            flat.Add(p);
        }
        foreach (var p in paras)
        {
            if (p.TableBefore is { } t)
                foreach (var q in t.AllParagraphs()) Add(q);
            Add(p);
        }
        return flat;
    }

    // A footnote object belongs to one reference only: after a paste, every later
    // reference that shares an object with an earlier one gets its own copy.
    void SeparateNotes()
    {
        // Reference equality is used so only the very same object counts as shared, never two
        // notes that merely compare equal.
        var seen = new HashSet<Footnote>(ReferenceEqualityComparer.Instance);
        // The whole document is scanned, so the first reference in document order keeps the
        // original object and each later sharer gets a clone.
        foreach (var p in Document.AllParagraphs())
            foreach (var r in p.Runs)
                if (r.Kind == RunKind.FootnoteRef && r.Note is { } note && !seen.Add(note))
                {
                    r.Note = note.Clone();
                    seen.Add(r.Note);
                    // The paragraph is touched because one of its runs now points at a different
                    // note object.
                    p.Touch();
                }
    }

    /// <summary>
    /// The formats are cloned so target and source never share a format object that a later edit
    /// could change on both.
    /// </summary>
    static void Adopt(Paragraph target, Paragraph source)
    {
        target.StyleId = source.StyleId;
        target.Format = source.Format.Clone();
        target.MarkFormat = source.MarkFormat.Clone();
    }

    // -------------------------------------------------- autocorrect hook -
    (string text, int backup) SmartTyped(string typed, DocPosition at)
    {
        // Only single-character input is rewritten. The result is the text to insert plus backup,
        // the number of characters before the caret that it replaces.
        if (!SmartTyping || typed.Length != 1) return (typed, 0);
        string before = Paragraphs[at.Paragraph].Text;
        // The offset is clamped to the text length so the lookback never reads past the end.
        int b = Math.Min(at.Offset, before.Length);
        char prev = b > 0 ? before[b - 1] : '\0';
        char prev2 = b > 1 ? before[b - 2] : '\0';
        char prev3 = b > 2 ? before[b - 3] : '\0';
        // A quote counts as opening at paragraph start, after whitespace, an opening bracket,
        // slash, hyphen or dash, or an opening quote. It also counts as opening after a narrow
        // no-break space (U+202F) that follows an opening quote.
        bool open = prev == '\0' || char.IsWhiteSpace(prev) || prev is '(' or '-' or '/' or '[' or '{' or '–' or '—' or '‘' or '“'
            || (prev == '\u202F' && b > 1 && Text.QuotePair.IsOpener(prev2));
        string? lang = EffectiveRunFormat().Language;
        // Quote characters follow the language of the run format in effect, falling back to the
        // document's language when that is blank.
        var q = Text.QuotePair.For(!string.IsNullOrWhiteSpace(lang) ? lang : Document.Info.Language);
        switch (typed[0])
        {
            case '"':
                return ((open ? q.OpenDouble : q.CloseDouble).ToString(), 0);
            case '\'':
                return ((open ? q.OpenSingle : q.CloseSingle).ToString(), 0);
            // A third hyphen stays literal, and because prev3 is then a hyphen, later characters
            // no longer turn that run of hyphens into a dash.
            case '-' when prev == '-' && prev2 == '-':
                return (typed, 0);
            // A space after exactly two hyphens replaces them (backup 2). It gives an en dash and
            // a space when a space came before them, so "a -- " becomes "a – ", and an em dash
            // otherwise, so "a-- " becomes "a— ".
            case ' ' when prev == '-' && prev2 == '-' && prev3 != '-':
                return ((prev3 == ' ' ? "– " : "— "), 2);
            // Any other character after two hyphens replaces them with an em dash followed by that
            // character, so "a--b" becomes "a—b". Quotes are matched by earlier cases, so a quote
            // typed after two hyphens leaves the hyphens alone.
            case var _ when prev == '-' && prev2 == '-' && prev3 != '-':
                return ("—" + typed, 2);
            // A third period replaces the two before it with a single ellipsis character.
            case '.' when prev == '.' && prev2 == '.':
                return ("…", 2);
            default:
                return (typed, 0);
        }
    }

    // ----------------------------------------------------- change case -
    public bool ChangeCase(CaseChange how)
    {
        DocPosition a, b;
        // With no selection the word at the caret is used.
        if (!Selection.IsEmpty) (a, b) = (Selection.Start, Selection.End);
        else (a, b) = WordAt(Selection.Start);
        // An empty range returns false before Begin, so no undo step is recorded.
        if (a.Paragraph == b.Paragraph && a.Offset >= b.Offset) return false;
        var m = Begin(a.Paragraph, b.Paragraph + 1);
        for (int pi = a.Paragraph; pi <= b.Paragraph; pi++)
        {
            var p = Paragraphs[pi];
            int from = pi == a.Paragraph ? a.Offset : 0;
            int to = pi == b.Paragraph ? b.Offset : p.Length;
            if (to <= from) continue;
            string prior = p.Text[..from];
            // A sentence starts at paragraph start or when the text before the range, ignoring
            // trailing whitespace, ends in a period, exclamation mark or question mark.
            bool sentenceStart = from == 0 || Regex.IsMatch(prior.TrimEnd(), @"[.!?]$");
            bool wordStart = from == 0 || !char.IsLetterOrDigit(p.Text[from - 1]);
            // Splitting at both edges makes i0..i1 exactly the runs inside the range.
            int i0 = p.SplitRunAt(from);
            int i1 = p.SplitRunAt(to);
            for (int i = i0; i < i1; i++)
            {
                var r = p.Runs[i];
                // Non-text runs are skipped without touching the flags, so the word and sentence
                // state carries across them.
                if (r.Kind != RunKind.Text) continue;
                string recased = Recase(r.Text, how, ref sentenceStart, ref wordStart);
                if (recased == r.Text) continue;
                // A run already inserted by the current author is rewritten in place. Any other
                // run stays as a deleted revision with the new text inserted right after it.
                if (TrackChanges && (r.Revision != RevisionKind.Inserted || !IsOwn(r.RevisionAuthor)))
                {
                    // a tracked case change is recorded as a deletion plus an insertion
                    var ins = r.Clone();
                    ins.Text = recased; ins.Revision = RevisionKind.Inserted; ins.RevisionAuthor = Author; ins.RevisionDate = Now;
                    r.Revision = RevisionKind.Deleted; r.RevisionAuthor = Author; r.RevisionDate = Now;
                    p.Runs.Insert(i + 1, ins);
                    // Both the index and the bound move past the inserted run so it is neither
                    // recased again nor counted short.
                    i++; i1++;
                }
                else r.Text = recased;
            }
            p.Normalize(); p.Touch();
        }
        Commit(m, b.Paragraph + 1);
        return true;
    }

    /// <summary>
    /// The flags are passed by ref so word and sentence state carries from one run into the next
    /// within a paragraph.
    /// </summary>
    static string Recase(string text, CaseChange how, ref bool sentenceStart, ref bool wordStart)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
        {
            char o = how switch
            {
                CaseChange.Upper => char.ToUpperInvariant(c),
                CaseChange.Lower => char.ToLowerInvariant(c),
                CaseChange.Toggle => char.IsUpper(c) ? char.ToLowerInvariant(c) : char.IsLower(c) ? char.ToUpperInvariant(c) : c,
                CaseChange.Title => char.IsLetter(c) ? (wordStart ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)) : c,
                CaseChange.Sentence => char.IsLetter(c) ? (sentenceStart ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)) : c,
                _ => c,
            };
            sb.Append(o);
            // Apostrophes keep the current state, so "it's a.b" in Title case becomes "It's A.B".
            // Any other non-alphanumeric starts a word, and a period, exclamation mark or question
            // mark also starts a sentence.
            if (char.IsLetterOrDigit(c))
                wordStart = sentenceStart = false;
            else
            {
                if (c is not '\'' and not '’')
                {
                    wordStart = true;
                    if (c is '.' or '!' or '?') sentenceStart = true;
                }
            }
        }
        return sb.ToString();
    }

    // -------------------------------------------------------- formatting -
    public bool ClearCharacterFormatting() => ClearFormatting(false);

    public bool ClearAllFormatting() => ClearFormatting(true);

    public void SetTabStops(IReadOnlyList<TabStop> stops, double? defaultStop = null)
    {
        var start = Selection.Start;
        var end = Selection.End;
        var memento = Begin(start.Paragraph, end.Paragraph + 1);
        // The default stop changes only when it is positive and differs by more than 0.01. Its old
        // and new values go into the memento so undo can restore them.
        if (defaultStop is { } ds && ds > 0 && Math.Abs(ds - Document.DefaultTabStop) > 0.01)
        {
            memento.DefaultTabBefore = Document.DefaultTabStop;
            Document.DefaultTabStop = ds;
            memento.DefaultTabAfter = ds;
            Document.TouchFormat();
        }
        for (int i = start.Paragraph; i <= end.Paragraph; i++)
        {
            var p = Paragraphs[i];
            // Each style tab with no new stop within 0.5 of it gets an explicit Clear, and then
            // the new stops follow in position order. Style tabs at 36 and 72 with stops [72.2,
            // 10] give Clear 36, then 10 and 72.2. No resulting tabs means null.
            var effective = (Document.Styles.ResolveParagraph(p.StyleId).EffectiveTabs() ?? Array.Empty<TabStop>()).ToList();
            var explicitTabs = new List<TabStop>();
            foreach (var t in effective)
                if (!stops.Any(x => Math.Abs(x.Position - t.Position) < .5))
                    explicitTabs.Add(new TabStop(t.Position, TabKind.Clear, TabLeader.None));
            explicitTabs.AddRange(stops.OrderBy(t => t.Position));
            p.Format.Tabs = explicitTabs.Count > 0 ? explicitTabs : null;
            p.Touch();
        }
        Commit(memento, end.Paragraph + 1);
    }

    /// <summary>
    /// Copy Formatting: how the selection's first character looks, and the paragraph's style and
    /// format too when the sample is a click or a whole paragraph, for PaintFormatting.
    /// </summary>
    public FormatSample SampleFormatting()
    {
        var s = Selection.Start;
        var e = Selection.End;
        var p = Paragraphs[s.Paragraph];
        // The sample counts as whole when it is a click, or when the selection starts at paragraph
        // start and reaches the paragraph's end or a later paragraph.
        bool whole = Selection.IsEmpty || (s.Offset == 0 && (e.Paragraph > s.Paragraph || e.Offset >= p.Length));
        return new FormatSample
        {
            Run = EffectiveRunFormat(),
            StyleId = whole ? p.StyleId : null,
            Paragraph = whole ? p.Format.Clone() : null,
        };
    }

    public bool PaintFormatting(FormatSample sample)
    {
        bool empty = Selection.IsEmpty;
        DocPosition a, b;
        if (!empty) (a, b) = (Selection.Start, Selection.End);
        else (a, b) = WordAt(Selection.Start);
        var m = Begin(a.Paragraph, b.Paragraph + 1);
        for (int i = a.Paragraph; i <= b.Paragraph; i++)
        {
            var p = Paragraphs[i];
            int from = i == a.Paragraph ? a.Offset : 0;
            int to = i == b.Paragraph ? b.Offset : p.Length;
            // With no selection the word's paragraph is treated as whole, so a click-taken
            // sample's style and format apply to it.
            bool wholeParagraph = empty || (from == 0 && to >= p.Length);
            if (sample.HasParagraph && wholeParagraph)
            {
                // The style is set only if the document defines it, while the paragraph format is
                // applied either way.
                if (Document.Styles.Contains(sample.StyleId)) p.StyleId = sample.StyleId;
                p.Format = sample.Paragraph.Clone();
            }
            // The difference is taken against the paragraph's style after any style change above,
            // so only what that style lacks becomes direct formatting.
            var diff = Difference(sample.Run, Document.Styles.ResolveRun(p.StyleId).Resolve());
            // Always split, even for an empty diff: that's what removes any direct
            // overrides already on the region, so the paragraph style shows through.
            if (to > from)
            {
                int first = p.SplitRunAt(from);
                int until = p.SplitRunAt(to);
                for (int k = first; k < until; k++)
                {
                    // Page breaks and note references (endnotes too: they are FootnoteRef runs) keep their formatting.
                    if (p.Runs[k].Kind is RunKind.PageBreak or RunKind.FootnoteRef) continue;
                    // Hyperlink, language and the NoProof flag are carried over. Every other
                    // direct property is replaced by the difference.
                    var f = new RunFormat { Hyperlink = p.Runs[k].Format.Hyperlink, Language = p.Runs[k].Format.Language, NoProof = p.Runs[k].Format.NoProof };
                    f.Apply(diff);
                    p.Runs[k].Format = f;
                }
            }
            // The paragraph mark gets the same difference only when the whole paragraph is
            // covered.
            if (wholeParagraph)
            {
                p.MarkFormat = new RunFormat();
                p.MarkFormat.Apply(diff);
            }
            p.Normalize(); p.Touch();
        }
        PendingFormat = null;
        Commit(m, b.Paragraph + 1);
        return true;
    }

    // What a run needs on top of the paragraph's own style so that it
    // comes out looking like the sample.
    static RunFormat Difference(ResolvedRunFormat want, ResolvedRunFormat have)
    {
        // A property is set only where the sample differs from the style, with font sizes within
        // 0.01 counting as equal. Underline style and colour are carried only when the sample is
        // underlined.
        var r = new RunFormat
        {
            FontFamily = want.FontFamily != have.FontFamily ? want.FontFamily : null,
            EastAsianFont = want.EastAsianFont != have.EastAsianFont ? want.EastAsianFont : null,
            FontSize = Math.Abs(want.FontSize - have.FontSize) > 0.01 ? want.FontSize : null,
            Bold = want.Bold != have.Bold ? want.Bold : null,
            Italic = want.Italic != have.Italic ? want.Italic : null,
            Underline = want.Underline != have.Underline ? want.Underline : null,
            Strike = want.Strike != have.Strike ? want.Strike : null,
            SmallCaps = want.SmallCaps != have.SmallCaps ? want.SmallCaps : null,
            AllCaps = want.AllCaps != have.AllCaps ? want.AllCaps : null,
            Color = want.Color != have.Color ? want.Color : null,
            Highlight = want.Highlight != have.Highlight ? want.Highlight : null,
            Vertical = want.Vertical != have.Vertical ? want.Vertical : null,
            DoubleStrike = want.DoubleStrike != have.DoubleStrike ? want.DoubleStrike : null,
            UnderlineStyle = want.Underline && want.UnderlineStyle != have.UnderlineStyle ? want.UnderlineStyle : null,
            UnderlineColor = want.Underline && want.UnderlineColor != have.UnderlineColor ? want.UnderlineColor : null,
            Gradient = !Equals(want.Gradient, have.Gradient) ? want.Gradient : null,
        };
        return r;
    }

    bool ClearFormatting(bool paragraphsToo)
    {
        DocPosition a, b;
        if (!Selection.IsEmpty) (a, b) = (Selection.Start, Selection.End);
        else (a, b) = WordAt(Selection.Start);
        var m = Begin(a.Paragraph, b.Paragraph + 1);
        for (int pi = a.Paragraph; pi <= b.Paragraph; pi++)
        {
            var p = Paragraphs[pi];
            int from = pi == a.Paragraph ? a.Offset : 0;
            int to = pi == b.Paragraph ? b.Offset : p.Length;
            RecordRunFormat(p, from, to);
            int i0 = p.SplitRunAt(from);
            int i1 = p.SplitRunAt(to);
            // Each run in the range keeps only its hyperlink, language and NoProof flag, dropping
            // every other direct property.
            for (int i = i0; i < i1; i++)
                p.Runs[i].Format = new RunFormat
                {
                    Hyperlink = p.Runs[i].Format.Hyperlink,
                    Language = p.Runs[i].Format.Language,
                    NoProof = p.Runs[i].Format.NoProof,
                };
            // The paragraph mark is cleared only when the range covers the whole paragraph.
            if (from == 0 && to >= p.Length)
                p.MarkFormat = new RunFormat();
            if (paragraphsToo)
            {
                RecordParagraphFormat(p);
                // Clearing everything also resets the style to "Normal" and gives the paragraph an
                // empty format.
                p.StyleId = "Normal";
                p.Format = new ParagraphFormat();
            }
            p.Normalize(); p.Touch();
        }
        PendingFormat = null;
        Commit(m, b.Paragraph + 1);
        return true;
    }

    // -------------------------------------------------------- hyperlinks -
    public bool SetHyperlink(string? url, string? text = null)
    {
        // New links get this colour. When clearing, a run's colour is removed only if it equals
        // this value.
        var blue = new Rgb(0x05, 0x63, 0xC1);
        if (Selection.IsEmpty)
        {
            // With no selection both a URL and link text are required, and the text is inserted at
            // the caret in the caret's format.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrEmpty(text)) return false;
            var f = CaretFormat();
            f.Hyperlink = url.Trim(); f.Underline = true; f.Color = blue;
            var at = Selection.Start;
            var m0 = Begin(at.Paragraph, at.Paragraph + 1);
            Paragraphs[at.Paragraph].InsertRun(at.Offset, Run.OfText(text, f));
            Selection.Collapse(new DocPosition(at.Paragraph, at.Offset + text.Length));
            PendingFormat = null;
            Commit(m0, at.Paragraph + 1);
            return true;
        }
        var start = Selection.Start;
        var end = Selection.End;
        var m = Begin(start.Paragraph, end.Paragraph + 1);
        bool clear = string.IsNullOrWhiteSpace(url);
        // Link text that differs from the selected text replaces the selection with one new linked
        // run. Otherwise the selected runs are relinked in place below.
        if (!clear && !string.IsNullOrEmpty(text) && text != SelectedText())
        {
            int extra = 0;
            if (TrackChanges) start = MarkSelectionDeleted(start, end);
            else extra = DeleteRangeCore(start, end) - 1;
            var f = Paragraphs[start.Paragraph].FormatAt(start.Offset).Clone();
            // An existing colour at the insertion point is kept, and the link colour is used only
            // when none is set.
            f.Hyperlink = url!.Trim(); f.Underline = true; f.Color ??= blue;
            var linkRun = Run.OfText(text, f);
            if (TrackChanges) { linkRun.Revision = RevisionKind.Inserted; linkRun.RevisionAuthor = Author; linkRun.RevisionDate = Now; }
            Paragraphs[start.Paragraph].InsertRun(start.Offset, linkRun);
            Paragraphs[start.Paragraph].Normalize(); Paragraphs[start.Paragraph].Touch();
            Selection.Collapse(new DocPosition(start.Paragraph, start.Offset + text.Length));
            PendingFormat = null;
            Commit(m, start.Paragraph + 1 + extra);
            return true;
        }
        for (int pi = start.Paragraph; pi <= end.Paragraph; pi++)
        {
            var p = Paragraphs[pi];
            int from = pi == start.Paragraph ? start.Offset : 0;
            int to = pi == end.Paragraph ? end.Offset : p.Length;
            int i0 = p.SplitRunAt(from);
            int i1 = p.SplitRunAt(to);
            for (int i = i0; i < i1; i++)
            {
                var f = p.Runs[i].Format;
                // Clearing removes the link, the link colour, and an underline with no explicit
                // style, leaving other underlines and colours alone.
                if (clear)
                {
                    f.Hyperlink = null;
                    if (f.Color == blue) f.Color = null;
                    if (f.Underline == true && f.UnderlineStyle == null) f.Underline = null;
                }
                else
                {
                    f.Hyperlink = url!.Trim();
                    // Linking keeps any underline or colour already on the run and fills in only
                    // missing values.
                    f.Underline ??= true;
                    f.Color ??= blue;
                }
            }
            p.Normalize(); p.Touch();
        }
        Commit(m, end.Paragraph + 1);
        return true;
    }

    public string? HyperlinkAtCaret()
    {
        var p = Paragraphs[Selection.Active.Paragraph];
        string? u = p.FormatAt(Selection.Active.Offset).Hyperlink;
        // When the caret's format has no link, the format one offset further on is checked, unless
        // the caret is at the paragraph end.
        if (u == null && Selection.Active.Offset < p.Length) u = p.FormatAt(Selection.Active.Offset + 1).Hyperlink;
        return u;
    }

    /// <summary>Selects the whole hyperlink the caret sits in, if any.</summary>
    public bool SelectHyperlinkAtCaret()
    {
        int pi = Selection.Active.Paragraph;
        var p = Paragraphs[pi];
        int caret = Selection.Active.Offset;
        int off = 0;
        int ri = -1, roff = 0;
        for (int i = 0; i < p.Runs.Count; i++)
        {
            int n = p.Runs[i].Length;
            // Both edges are inclusive, so a caret at either end of a linked run matches, and the
            // first matching run wins.
            if (p.Runs[i].Format.Hyperlink != null && caret >= off && caret <= off + n) { ri = i; roff = off; break; }
            off += n;
        }
        if (ri < 0) return false;
        string url = p.Runs[ri].Format.Hyperlink!;
        int lo = ri, hi = ri;
        int start = roff, end = roff + p.Runs[ri].Length;
        // The selection grows over neighbouring runs with the same URL in both directions, but
        // never beyond this paragraph.
        while (lo > 0 && p.Runs[lo - 1].Format.Hyperlink == url) { lo--; start -= p.Runs[lo].Length; }
        while (hi + 1 < p.Runs.Count && p.Runs[hi + 1].Format.Hyperlink == url) { hi++; end += p.Runs[hi].Length; }
        SetSelection(new DocPosition(pi, start), new DocPosition(pi, end));
        return true;
    }
}
