using System.Text;
using System.Text.RegularExpressions;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.Editing;

/// <summary>
/// Style and document-wide changes, find and replace, and the clipboard. Search is plain or
/// by regular expression, optionally whole word, and runs over every story in the document.
/// A replacement is built as an ordinary edit, so track changes and undo both apply. Under
/// track changes a replacement keeps the old text struck through and adds the new, exactly as
/// typing over a selection does.
/// </summary>
public sealed partial class Editor
{
    /// <summary>
    /// Replaces the document's style sheet as one undoable step. Every paragraph is touched so
    /// that it is formatted again.
    /// </summary>
    public void ReplaceStyles(StyleSheet sheet)
    {
        // The region covers no paragraphs, because the undo step holds the style sheets
        // themselves.
        var region = Begin(0, 0, false, true);
        region.StylesBefore = Document.Styles.Clone();
        Document.Styles = sheet;
        Document.TouchFormat();
        foreach (var p in Document.AllParagraphs())
            p.Touch();                          // a style change reaches every paragraph
        region.StylesAfter = sheet.Clone();
        Commit(region, 0);
    }

    /// <summary>
    /// One edit across every story at once. The change runs once, and a single undo step takes
    /// back every story. It also restores the styles, the final section, hyphenation, the
    /// large-print size and the paper.
    /// </summary>
    public void ApplyDocumentWide(Action<Document> change)
    {
        var stories = Document.Stories().Where(st => st.Paragraphs.Count > 0).ToList();
        // The regions are begun before the change runs, so they capture every story as it was.
        var regions = stories.Select(st => BeginIn(st.Context, 0, st.Paragraphs.Count)).ToList();
        var styles = Document.Styles.Clone();
        var final = Document.FinalSection.Clone();
        bool hy = Document.AutoHyphenation;
        double large = Document.LargePrintSize;
        string paper = Document.PrintPaper;
        change(Document);
        for (int i = 0; i < stories.Count; i++)
            CommitChild(regions[i], stories[i].Paragraphs.Count);
        CommitComposite(regions);
        // The composite commit leaves one record on the stack; it carries the document-wide
        // settings as well.
        var m = _undo.Peek();
        m.StylesBefore = styles;
        m.StylesAfter = Document.Styles.Clone();
        m.FinalBefore = final;
        m.FinalAfter = Document.FinalSection.Clone();
        m.HyphenationBefore = hy;
        m.HyphenationAfter = Document.AutoHyphenation;
        m.LargePrintBefore = large;
        m.LargePrintAfter = Document.LargePrintSize;
        m.PaperBefore = paper;
        m.PaperAfter = Document.PrintPaper;
    }

    /// <summary>
    /// The next (or previous) place a string occurs in the body, starting from a position and
    /// wrapping at the end. Returns its span, or null when there is none. The search ignores
    /// case unless <paramref name="matchCase"/> is set. Whole-word needs both ends to be
    /// non-letters/digits. An empty needle finds nothing.
    /// </summary>
    public (DocPosition Start, DocPosition End)? Find(string needle, DocPosition from,
                                                      bool matchCase, bool wholeWord, bool backward = false)
    {
        if (string.IsNullOrEmpty(needle)) return null;
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // n is a divisor below, so Paragraphs must hold at least one paragraph.
        int n = Paragraphs.Count;

        // One un-wrapped pass per paragraph, starting in the paragraph at `from`.
        for (int step = 0; step <= n; step++)
        {
            // The outer "+ n" and second modulo keep the index non-negative going backward. From
            // paragraph 0 with n = 5 at step 1, (0 - 1) % 5 is -1, which becomes 4.
            int p = ((from.Paragraph + (backward ? -step : step)) % n + n) % n;
            string t = Paragraphs[p].Text;
            int offset;
            if (!backward)
                offset = step == 0 ? Math.Min(from.Offset, t.Length) : 0;
            else
                offset = step == 0 ? Math.Max(0, from.Offset - 1) : t.Length;

            int i = IndexOfWord(t, needle, offset, cmp, wholeWord, backward);
            if (i >= 0)
                return (new DocPosition(p, i), new DocPosition(p, i + needle.Length));
        }
        return null;
    }

    private static int IndexOfWord(string text, string needle, int startAt, StringComparison cmp,
                                   bool wholeWord, bool backward)
    {
        int i = startAt;
        while (true)
        {
            if (backward)
            {
                if (i < 0) return -1;
                // LastIndexOf's start index is the last character it may read. Adding
                // needle.Length - 1 lets a hit that begins at i be found, and the clamp keeps the
                // index inside the text.
                i = text.LastIndexOf(needle, Math.Min(i + needle.Length - 1, Math.Max(0, text.Length - 1)), cmp);
                if (i < 0 || i + needle.Length > startAt + needle.Length)
                {
                    // A hit that begins after startAt is past the window, so the search steps back
                    // one and tries again.
                    if (i >= 0 && i + needle.Length > startAt + needle.Length)
                    { i--; continue; }
                    return -1;
                }
            }
            else
            {
                // An offset equal to the length is allowed, because IndexOf accepts a start index
                // equal to the string's length.
                if (i > text.Length) return -1;
                i = text.IndexOf(needle, i, cmp);
                if (i < 0) return -1;
            }
            if (!wholeWord || IsWholeWord(text, i, needle.Length)) return i;
            // The search moves by one character, not by the needle's length, so a whole-word hit
            // overlapping a rejected one is still tried.
            i += backward ? -1 : 1;
            if (backward && i < 0) break;
        }
        return -1;
    }

    private static bool IsWholeWord(string t, int i, int len)
    {
        bool left = i == 0 || !char.IsLetterOrDigit(t[i - 1]);
        bool right = i + len >= t.Length || !char.IsLetterOrDigit(t[i + len]);
        return left && right;
    }

    /// <summary>
    /// Decodes escape codes in find/replace text. They mean the same in plain and pattern
    /// modes:
    /// <list type="bullet">
    /// <item><c>^p</c> (or <c>^13</c>) is the paragraph seam.</item>
    /// <item><c>^l</c> (or <c>^11</c>) is the line seam.</item>
    /// <item><c>^t</c> is the tab.</item>
    /// <item><c>^^</c> is a literal caret.</item>
    /// </list>
    /// A caret that does not start a code is kept as it is.
    /// </summary>
    public static string DecodeCodes(string s)
    {
        // Text with no caret is returned as it came, and null passes through as null.
        if (string.IsNullOrEmpty(s) || s.IndexOf('^') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '^' && i + 1 < s.Length)
            {
                // Codes are read without regard to case, so ^P and ^p both mean the paragraph
                // seam.
                char k = char.ToLowerInvariant(s[i + 1]);
                if (k == 'p') { sb.Append('\r'); i++; continue; }
                if (k == 'l') { sb.Append('\n'); i++; continue; }
                if (k == 't') { sb.Append('\t'); i++; continue; }
                // ^^ is handled before the digit codes, so "^^13" decodes to the literal text
                // "^13".
                if (k == '^') { sb.Append('^'); i++; continue; }
                // "^13" is the paragraph seam, "^11" the line seam
                if (k == '1' && i + 2 < s.Length && s[i + 2] == '3') { sb.Append('\r'); i += 2; continue; }
                if (k == '1' && i + 2 < s.Length && s[i + 2] == '1') { sb.Append('\n'); i += 2; continue; }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// How many times the last search had to give up on a stretch of text because the matcher
    /// could not complete. It is reset by each document-wide search and by replace-all.
    /// </summary>
    public int LastSearchSkipped { get; private set; }

    /// <summary>
    /// The search compiled into a spec. Returns <c>null</c> when there is nothing to look for:
    /// an empty or all-escape needle, or a pattern no regular expression can read.
    /// </summary>
    private static SearchSpec? Compile(string needle, bool matchCase, bool wholeWord, bool pattern)
    {
        if (string.IsNullOrEmpty(needle)) return null;
        // Escapes mean what they say in either mode — ^p for a paragraph seam, ^t for a tab.
        // They are decoded once, here, so that a pattern is checked as the text it will seek.
        var text = DecodeCodes(needle);
        if (text.Length == 0) return null;
        Regex? regex = null;
        if (pattern)
        {
            try
            {
                var options = RegexOptions.CultureInvariant;
                if (!matchCase) options |= RegexOptions.IgnoreCase;
                // The timeout bounds each match. When it is exceeded, Regex throws
                // RegexMatchTimeoutException instead of running on.
                regex = new Regex(text, options, TimeSpan.FromSeconds(2));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
        // Only a decoded needle that holds a CR, from ^p or ^13, searches across seams. Every
        // other needle is searched one paragraph at a time.
        return new SearchSpec(text, matchCase, wholeWord, pattern, regex, text.IndexOf('\r') >= 0);
    }

    /// <summary>
    /// True where the hit at <paramref name="i"/> is a whole word, that is, bounded on both
    /// sides by something that is not a letter or a digit.
    /// </summary>
    private static bool WholeWordAt(string t, int i, int len) =>
        (i == 0 || !char.IsLetterOrDigit(t[i - 1])) && (i + len >= t.Length || !char.IsLetterOrDigit(t[i + len]));

    /// <summary>
    /// The hit starting at or after <paramref name="from"/> (backward: the last one starting at
    /// or before it) as (index, length, regex match); index -1 when there is none. A matcher that
    /// runs out of time sets <paramref name="invalid"/> and reports no hit.
    /// </summary>
    private static (int Index, int Length, Match? Match) NextHit(SearchSpec spec, string text, int from,
                                                                bool backward, ref bool invalid)
    {
        if (spec.Rx is not { } rx)
        {
            var cmp = spec.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int i = IndexOfWord(text, spec.Needle, from, cmp, spec.WholeWord, backward);
            return i < 0 ? (-1, 0, null) : (i, spec.Needle.Length, null);
        }
        if (from < 0 || (!backward && from > text.Length)) return (-1, 0, null);
        try
        {
            // Each try starts one past the last candidate's start, so overlapping hits are seen as
            // in the plain search. An empty match selects nothing and is passed over.
            (int, int, Match?) best = (-1, 0, null);
            for (int at = backward ? 0 : from; at <= text.Length;)
            {
                var m = rx.Match(text, at);
                if (!m.Success || (backward && m.Index > from)) break;
                if (m.Length > 0 && (!spec.WholeWord || WholeWordAt(text, m.Index, m.Length)))
                {
                    best = (m.Index, m.Length, m);
                    if (!backward) break;
                }
                at = m.Index + 1;
            }
            return best;
        }
        catch (RegexMatchTimeoutException)
        {
            invalid = true;
            return (-1, 0, null);
        }
    }

    /// <summary>
    /// Every paragraph's text joined by one <c>CR</c>, with the offset at which each begins.
    /// </summary>
    private static (string Text, int[] Starts) FlatText(List<Paragraph> list)
    {
        var sb = new StringBuilder();
        var starts = new int[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            starts[i] = sb.Length;
            sb.Append(list[i].Text);
            // A CR goes between paragraphs only, never after the last one. "ab" and "cd" give
            // "ab\rcd" with starts [0, 3].
            if (i < list.Count - 1) sb.Append('\r');
        }
        return (sb.ToString(), starts);
    }

    /// <summary>
    /// The position of a flat offset, in the last paragraph that starts at or before it.
    /// </summary>
    private static DocPosition PositionOf(int[] starts, int flat)
    {
        int lo = 0, hi = starts.Length - 1;
        while (lo < hi)
        {
            // Rounding the midpoint up lets lo move forward when hi is lo + 1, so the loop ends.
            // This picks the last paragraph whose start is at or before flat. With starts [0, 3]
            // for "ab" and "cd", flat 2 (the CR) maps to (0, 2) and flat 3 maps to (1, 0).
            int mid = (lo + hi + 1) / 2;
            if (starts[mid] <= flat) lo = mid; else hi = mid - 1;
        }
        return new DocPosition(lo, flat - starts[lo]);
    }

    private static int FlatOf(int[] starts, DocPosition p) =>
        starts[Math.Clamp(p.Paragraph, 0, starts.Length - 1)] + p.Offset;

    /// <summary>
    /// True where any part of the span lies in text struck through by a tracked deletion.
    /// </summary>
    private static bool OverStruck(List<Paragraph> list, DocPosition s, DocPosition e)
    {
        for (int p = s.Paragraph; p <= e.Paragraph && p < list.Count; p++)
        {
            int from = p == s.Paragraph ? s.Offset : 0;
            int upto = p == e.Paragraph ? e.Offset : list[p].Length;
            if (upto <= from) continue;
            if (list[p].OverlapsRevision(from, upto - from, RevisionKind.Deleted)) return true;
        }
        return false;
    }

    /// <summary>
    /// The next or previous hit in one paragraph list, or <c>null</c> when there is none inside
    /// the span. A hit over struck-through text is passed over, and the search goes on.
    /// </summary>
    /// <remarks>
    /// When the matcher gives up, this is counted in <see cref="LastSearchSkipped"/>. A search
    /// across paragraph seams then ends. Otherwise the search moves on to the next paragraph.
    /// </remarks>
    private (DocPosition Start, DocPosition End)? FindIn(List<Paragraph> list, SearchSpec spec,
                                                         DocPosition? from, DocPosition? upTo, bool backward)
    {
        if (list.Count == 0) return null;
        bool invalid = false;
        if (spec.CrossesMarks)
        {
            // A search across paragraph seams runs over the story's text as one string.
            var (text, starts) = FlatText(list);
            int f = from is { } a ? FlatOf(starts, a) : backward ? text.Length : 0;
            // -1 means there is no upper bound.
            int u = upTo is { } b ? FlatOf(starts, b) : -1;
            while (true)
            {
                var (i, len, m) = NextHit(spec, text, f, backward, ref invalid);
                // In the seam-crossing search, a matcher that gives up ends the search for this
                // story. The per-paragraph search below counts the failure, clears the flag and
                // moves on to the next paragraph.
                if (invalid)
                {
                    LastSearchSkipped++;
                    return null;
                }
                if (i < 0) return null;
                if (u >= 0 && (backward ? i < u : i >= u)) return null;
                var s = PositionOf(starts, i);
                var e = PositionOf(starts, i + len);
                if (!OverStruck(list, s, e)) return (s, e);
                // The search restarts one character past the start of the struck hit, so an
                // overlapping hit just beside it can still be found.
                f = backward ? i - 1 : i + 1;
                if (f < 0 || f > text.Length) return null;
            }
        }
        int first = from is { } st ? st.Paragraph : (backward ? list.Count - 1 : 0);
        int last = upTo is { } en ? en.Paragraph : (backward ? 0 : list.Count - 1);
        for (int p = first; backward ? p >= last : p <= last; p += backward ? -1 : 1)
        {
            var t = list[p].Text;
            int offset = p == from?.Paragraph ? (backward ? Math.Max(0, from.Value.Offset - 1) : from.Value.Offset)
                       : (backward ? t.Length : 0);
            while (true)
            {
                var (i, len, m) = NextHit(spec, t, offset, backward, ref invalid);
                if (invalid) { LastSearchSkipped++; invalid = false; break; }
                if (i < 0) break;
                if (upTo is { } stop && p == stop.Paragraph && (backward ? i < stop.Offset : i >= stop.Offset))
                    return null;
                if (!list[p].OverlapsRevision(i, len, RevisionKind.Deleted))
                    return (new DocPosition(p, i), new DocPosition(p, i + len));
                offset = backward ? i - 1 : i + 1;
                if (offset < 0 || offset > t.Length) break;
            }
        }
        return null;
    }

    /// <summary>
    /// A find over every story the document holds. It starts in the current story at
    /// <paramref name="from"/> and goes round until it is back at that position. The story
    /// searched is returned with the hit, so the caller can raise the editor that holds it.
    /// Returns <c>null</c> when nothing is found.
    /// </summary>
    public (EditContext Context, DocPosition Start, DocPosition End)? FindInDocument(
        string needle, DocPosition from, bool matchCase, bool wholeWord, bool pattern = false,
        bool backward = false)
    {
        LastSearchSkipped = 0;
        if (Compile(needle, matchCase, wholeWord, pattern) is not { } spec) return null;
        var stories = Document.Stories().Where(s => s.Paragraphs.Count > 0).ToList();
        int current = stories.FindIndex(s => ReferenceEquals(s.Paragraphs, Paragraphs));
        if (current < 0)                       // a list Stories() does not yield
        {
            // Only the current list is searched. With n = 1, the loop makes one pass from from
            // onward and one pass up to from.
            stories = new List<Story> { new(StoryKind.Body, Paragraphs, new EditContext(Cell, Band), -1) };
            current = 0;
        }
        for (int i = 0, n = stories.Count; i <= n; i++)
        {
            int index = ((current + (backward ? -i : i)) % n + n) % n;
            if (i == n && n > 1 && index != current) break;
            var story = stories[index];
            var hit = FindIn(story.Paragraphs, spec,
                             i == 0 ? from : null,
                             i == n ? from : null, backward);
            if (hit is { } h) return (story.Context, h.Start, h.End);
        }
        return null;
    }

    /// <summary>
    /// The span replaced by new text. Under track changes the old text is marked deleted and
    /// kept; otherwise it is removed. The new text takes the formatting found just inside the
    /// start of the span.
    /// </summary>
    private DocPosition ReplaceRange(DocPosition s, DocPosition e, string text, DateTime stamp)
    {
        // The offset is clamped so that a span starting at the end of a paragraph reads the format
        // of its last character.
        var fmt = Paragraphs[s.Paragraph].FormatAt(Math.Min(s.Offset + 1, Paragraphs[s.Paragraph].Length)).Clone();
        DocPosition pos;
        if (TrackChanges)
            pos = s == e ? s : MarkSelectionDeleted(s, e);
        else
        {
            if (s != e) DeleteRangeCore(s, e);
            pos = s;
        }
        return InsertDecoded(pos, text, fmt, stamp);
    }

    /// <summary>
    /// Text inserted at <paramref name="pos"/> with its control characters decoded. A CR splits
    /// the paragraph. A tab or a line feed becomes a tab run or a line-break run. Returns the
    /// position where writing stopped.
    /// </summary>
    private DocPosition InsertDecoded(DocPosition pos, string text, RunFormat fmt, DateTime stamp)
    {
        var kind = TrackChanges ? RevisionKind.Inserted : RevisionKind.None;
        var author = TrackChanges ? Author : null;
        var when = TrackChanges ? (DateTime?)stamp : null;

        int start = 0;
        while (true)
        {
            int marker = text.IndexOfAny(new[] { '\r', '\n', '\t' }, start);
            string chunk = text.Substring(start, (marker < 0 ? text.Length : marker) - start);
            if (chunk.Length > 0)
            {
                Paragraphs[pos.Paragraph].InsertText(pos.Offset, chunk, fmt, kind, author, when);
                pos = new DocPosition(pos.Paragraph, pos.Offset + chunk.Length);
            }
            if (marker < 0) break;
            if (text[marker] == '\r')
            {
                // A seam splits the paragraph, as Enter does.
                var paragraph = Paragraphs[pos.Paragraph];
                // The paragraph is taken before the split. After the split it is the first half,
                // and its mark is the one this insertion created, so that mark is flagged as
                // inserted.
                SplitParagraph(pos, false);
                if (TrackChanges)
                {
                    paragraph.MarkRevision = RevisionKind.Inserted;
                    paragraph.MarkRevisionAuthor = author;
                    paragraph.MarkRevisionDate = when;
                }
                pos = new DocPosition(pos.Paragraph + 1, 0);
            }
            else
            {
                var run = text[marker] == '\t' ? Run.TabRun(fmt) : Run.LineBreakRun(fmt, null);
                if (TrackChanges) { run.Revision = kind; run.RevisionAuthor = author; run.RevisionDate = when; }
                Paragraphs[pos.Paragraph].InsertRun(pos.Offset, run);
                // A tab or line-break run takes up one offset.
                pos = new DocPosition(pos.Paragraph, pos.Offset + 1);
            }
            start = marker + 1;
        }
        return pos;
    }

    /// <summary>
    /// Replaces the span from <paramref name="s"/> to <paramref name="e"/> with the decoded
    /// replacement. This happens only where the search still finds exactly that span there:
    /// the find dialog's hit is confirmed, not searched for again.
    /// </summary>
    /// <remarks>
    /// For a pattern, group references in the replacement are resolved against that match.
    /// </remarks>
    public bool ReplaceAt(DocPosition s, DocPosition e, string needle, string replacement,
                          bool matchCase, bool wholeWord, bool pattern = false)
    {
        if (Compile(needle, matchCase, wholeWord, pattern) is not { } spec) return false;
        if (s.Paragraph < 0 || e.Paragraph >= Paragraphs.Count || e.CompareTo(s) < 0) return false;
        var (text, starts) = FlatText(Paragraphs);
        int f = FlatOf(starts, s), t = FlatOf(starts, e);
        bool bad = false;
        var (hit, len, m) = NextHit(spec, text, f, false, ref bad);
        // The hit must start at exactly the flat offset of s and have exactly the span's length.
        // Any other hit means the text has changed since it was found.
        if (hit != f || len != t - f) return false;          // no longer what the dialog showed
        if (OverStruck(Paragraphs, s, e)) return false;      // the text there is struck through
        string repl = DecodeCodes(replacement);
        if (m is not null) repl = m.Result(repl);            // a pattern's references on the text seen
        int before = Paragraphs.Count;
        var region = Begin(s.Paragraph, e.Paragraph + 1, false, false);
        var end = ReplaceRange(s, e, repl, Now);
        Selection.Collapse(end);
        // The region ends at the old span's paragraphs plus however many paragraphs the edit added
        // or removed. A span over paragraphs 2 to 3 in a list of 10 that grows to 11 gives 2 + 2 +
        // 1 = 5.
        Commit(region, s.Paragraph + (e.Paragraph - s.Paragraph + 1) + (Paragraphs.Count - before));
        return true;
    }

    /// <summary>
    /// Every match in every story of the document, replaced in one edit so that a single undo
    /// restores everything. Under track changes each match is marked deleted and the
    /// replacement is marked inserted; nothing is removed. Matches that overlap a tracked
    /// deletion are skipped. Returns how many matches were replaced.
    /// </summary>
    public int ReplaceAll(string needle, string replacement, bool matchCase, bool wholeWord,
                          bool pattern = false)
    {
        LastSearchSkipped = 0;
        if (Compile(needle, matchCase, wholeWord, pattern) is not { } spec) return 0;
        var stories = Document.Stories().Where(s => s.Paragraphs.Count > 0).ToList();
        var regions = stories.Select(s => BeginIn(s.Context, 0, s.Paragraphs.Count)).ToList();
        var home = Cell;
        var homeBand = Band;
        var settle = Selection.Clone();
        string repl = DecodeCodes(replacement);              // the escapes read alike in both modes
        // One timestamp is shared by every tracked change in this gesture.
        var stamp = Now;       // one DateTime per gesture: every span it marks shows the same second
        int count = 0;
        foreach (var story in stories)
        {
            // ReplaceAllHere works through Paragraphs, so each story's cell and band are made
            // current first. They are restored after the loop.
            Cell = story.Context.Cell;
            Band = story.Context.Band;
            count += ReplaceAllHere(spec, repl, stamp);
        }
        Cell = home;
        Band = homeBand;
        // The selection is clamped because the replacements may have shortened the text it pointed
        // into.
        Selection.Anchor = Clamp(settle.Anchor);
        Selection.Active = Clamp(settle.Active);
        // When nothing was replaced, no undo step is committed.
        if (count == 0) return 0;
        // One region per story, committed together as a single undo step.
        for (int i = 0; i < stories.Count; i++)
            CommitChild(regions[i], stories[i].Paragraphs.Count);
        CommitComposite(regions);
        return count;
    }

    private int ReplaceAllHere(SearchSpec spec, string repl, DateTime stamp)
    {
        int count = 0;
        // Resume where the last replacement ended; the search runs over what is there now.
        var resume = new DocPosition(0, 0);
        // Each search resumes where the last replacement ended, so the new text is never searched
        // again. Replacing "a" with "aa" therefore ends, and does not keep finding its own output.
        while (resume.Paragraph < Paragraphs.Count && FindIn(Paragraphs, spec, resume, null, false) is { } hit)
        {
            // A pattern's group references are resolved on the match found here, read back
            // from the story's flat text.
            string r = repl;
            if (spec.Pattern)
            {
                // The flat text is built again for each hit because earlier replacements in this
                // story have already changed it.
                var (text, starts) = FlatText(Paragraphs);
                bool bad = false;
                var (i, _, m) = NextHit(spec, text, FlatOf(starts, hit.Start), false, ref bad);
                if (m is not null && i == FlatOf(starts, hit.Start))
                    r = m.Result(repl);
            }
            resume = ReplaceRange(hit.Start, hit.End, r, stamp);
            count++;
        }
        return count;
    }

    /// <summary>The selected text, removed from the document when there is any.</summary>
    public string Cut()
    {
        string text = SelectedText();
        // Nothing is deleted for an empty selection.
        if (text.Length > 0) DeleteSelection();
        return text;
    }

    /// <summary>The selected text.</summary>
    public string Copy() => SelectedText();

    /// <summary>What cleaning the last pasted text changed, when pasted text is cleaned.</summary>
    public SanitizeReport? LastPasteReport { get; private set; }

    /// <summary>Inserts text at the selection, cleaned first when that option is on.</summary>
    public void Paste(string text)
    {
        if (CleanPastedText)
        {
            var (clean, report) = TextSanitizer.Clean(text, null);
            text = clean;
            LastPasteReport = report;
        }
        InsertText(text, false);
    }

    /// <summary>
    /// Copies of the selected paragraphs, trimmed to the selection. A copy that starts partway
    /// into a paragraph drops its table start. The last copy drops its section end.
    /// </summary>
    public List<Paragraph> CopyParagraphs()
    {
        var copies = new List<Paragraph>();
        if (Selection.IsEmpty) return copies;
        var start = Selection.Start;
        var end = Selection.End;
        for (int p = start.Paragraph; p <= end.Paragraph; p++)
        {
            var copy = Paragraphs[p].Clone();
            // A copy that starts partway into a paragraph does not open a table.
            if (p == start.Paragraph && start.Offset > 0) copy.TableBefore = null;
            if (p == end.Paragraph) copy.SectionEnd = null;
            // The end is trimmed before the start so that end.Offset still counts from the
            // paragraph's first character. For "hello world" with a selection from 2 to 7, cutting
            // from 7 leaves "hello w", then cutting 0 to 2 leaves "llo w".
            if (p == end.Paragraph && end.Offset < copy.Length)
                copy.DeleteRange(end.Offset, copy.Length - end.Offset);
            if (p == start.Paragraph && start.Offset > 0)
                copy.DeleteRange(0, start.Offset);
            copies.Add(copy);
        }
        return copies;
    }
}
