using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// Document editing behaviour on the rich model: caret and selection, text editing,
/// character and paragraph formatting, tables, hyperlinks, comments,
/// track changes, undo and autosave.
/// </summary>
public sealed partial class Editor
{
    /// <summary>Move <see cref="Selection"/> into the next or previous table cell, wrapping to a new row below from the last cell. False outside a table or before the first cell.</summary>
    public bool MoveToAdjacentCell(int delta)
    {
        if (Cell == null || Document.LocateCell(Cell) is not var (table, row, col, _))
            return false;
        // Cells are flattened in row order, so stepping past the end of a row goes to the first
        // cell of the next row.
        var cells = table.Rows.SelectMany(r => r.Cells).ToList();
        var index = cells.IndexOf(Cell) + delta;
        // Only forward movement past the last cell adds a row. Moving back from the first cell
        // returns false.
        if (index >= cells.Count && delta > 0)
            return InsertTableRow(false) && MoveToAdjacentCell(delta);   // tab past the last cell adds a row and goes into it, as in Word
        if (index < 0 || index >= cells.Count)
            return false;
        var target = cells[index];
        // An empty cell gets a paragraph so the selection has somewhere to go.
        if (target.Paragraphs.Count == 0)
            target.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
        Cell = target;
        // The whole content of the cell is selected, from its first paragraph to the end of its
        // last.
        SetSelection(new DocPosition(0, 0), new DocPosition(target.Paragraphs.Count - 1, target.Paragraphs[^1].Length));
        return true;
    }

    // ==================================================================== fields

    /// <summary>The field the caret sits in, or null.</summary>
    public FieldSpan? FieldAtCaret() => FieldAt(Selection.Active);

    /// <summary>The field covering <paramref name="pos"/>, or null.</summary>
    public FieldSpan? FieldAt(DocPosition pos)
    {
        if (pos.Paragraph < 0 || pos.Paragraph >= Paragraphs.Count) return null;
        var at = 0;
        foreach (var run in Paragraphs[pos.Paragraph].Runs)
        {
            var next = at + run.Length;
            // Zero-length runs are skipped. Because both ends are inclusive, a caret just before
            // or just after a field counts as inside it.
            if (run.InField is { } f && next > at && pos.Offset >= at && pos.Offset <= next) return f;
            at = next;
        }
        return null;
    }

    /// <summary>Every field in the body, in document order, with the paragraph and offset where it starts.</summary>
    public List<(FieldSpan Field, int Para, int Offset)> Fields()
    {
        var list = new List<(FieldSpan Field, int Para, int Offset)>();
        for (var i = 0; i < Paragraphs.Count; i++)
        {
            var offset = 0;
            FieldSpan? previous = null;
            foreach (var run in Paragraphs[i].Runs)
            {
                // Adjacent runs of the same field give one entry. A run outside any field resets
                // this, so a field split by plain text is listed again.
                if (run.InField is { } f && !ReferenceEquals(f, previous))
                {
                    list.Add((f, i, offset));
                    previous = f;
                }
                else if (run.InField is null) previous = null;
                offset += run.Length;
            }
        }
        return list;
    }

    /// <summary>True when the run is inside <paramref name="f"/>, directly or through a nested field.</summary>
    private static bool Belongs(Run r, FieldSpan f)
    {
        for (var x = r.InField; x != null; x = x.Parent)
            if (ReferenceEquals(x, f)) return true;
        return false;
    }

    /// <summary>The run indices and character offsets the field covers in the paragraph, or null.</summary>
    private static (int From, int To, int Start, int End)? FieldRunRange(Paragraph p, FieldSpan f)
    {
        var offset = 0;
        for (var i = 0; i < p.Runs.Count; i++)
        {
            if (Belongs(p.Runs[i], f))
            {
                var from = i;
                var start = offset;
                // Only the first contiguous stretch is returned, and To is exclusive. Example:
                // runs of length 3, 5 and 2, with the last two in the field, give (1, 3, 3, 10).
                for (; i < p.Runs.Count && Belongs(p.Runs[i], f); i++)
                    offset += p.Runs[i].Length;
                return (from, i, start, offset);
            }
            offset += p.Runs[i].Length;
        }
        return null;
    }

    /// <summary>Move bookmarks after a stretch of text that changed length, pulling in the ones left inside past its new end.</summary>
    private static void ShiftMarks(Paragraph p, int startOff, int oldLength, int newLength)
    {
        var delta = newLength - oldLength;
        if (delta == 0 || p.Bookmarks == null) return;
        foreach (var mark in p.Bookmarks)
        {
            // Marks at or past the old end move by the change in length. Marks left inside the
            // stretch beyond its new end are pulled back to that end, and marks before the new end
            // stay put. Example: start 4, old 6, new 2: a mark at 12 goes to 8, and a mark at 8
            // goes to 6.
            if (mark.Offset >= startOff + oldLength) mark.Offset += delta;
            else if (mark.Offset > startOff + newLength) mark.Offset = startOff + newLength;
        }
    }

    /// <summary>
    /// Insert a field at the caret: <paramref name="instruction"/> is what it says (<c>DATE</c>,
    /// <c>PAGE</c>, <c>REF forecast</c>), <paramref name="placeholder"/> what is on the page
    /// until it is computed. A non-empty selection is replaced by the field.
    /// </summary>
    public bool InsertField(string instruction, string placeholder = "…")
    {
        instruction = (instruction ?? "").Trim();
        if (instruction.Length == 0) return false;
        var s = Selection.Start;
        var e = Selection.End;
        var m = Begin(s.Paragraph, e.Paragraph + 1, typing: false, body: false);
        var caretParas = 0;
        if (!Selection.IsEmpty)
        {
            // Under track changes the selection is only marked deleted, and the field goes at the
            // position this returns.
            if (TrackChanges) { s = MarkSelectionDeleted(s, e); e = s; }
            else caretParas = DeleteRangeCore(s, e) - 1;
        }
        var p = Paragraphs[s.Paragraph];
        var f = TypingFormat(p, s.Offset);
        // An empty placeholder falls back to "…", because FieldAt cannot find a zero-length field.
        var run = Run.OfText(placeholder.Length > 0 ? placeholder : "…", f);
        run.InField = new FieldSpan { Instruction = instruction };
        p.InsertRun(s.Offset, run);
        p.Touch();
        Selection.Collapse(new DocPosition(s.Paragraph, s.Offset + run.Length));
        PendingFormat = null;
        Commit(m, s.Paragraph + 1 + caretParas);
        return true;
    }

    /// <summary>Change the instruction of the field the caret is in and clear its error mark.</summary>
    public bool SetFieldInstruction(string instruction)
    {
        var f = FieldAtCaret();
        instruction = (instruction ?? "").Trim();
        if (f is null || instruction.Length == 0) return false;
        var p = Selection.Active.Paragraph;
        var m = Begin(p, p + 1, typing: false, body: false);
        // Field state is not text, so the undo step records instruction and lock before and after.
        m.FieldsBefore = StatesOf(f);
        f.Instruction = instruction;
        f.LastResultWasError = false;
        m.FieldsAfter = StatesOf(f);
        Paragraphs[p].Touch();
        Commit(m, p + 1);
        return true;
    }

    private static List<(FieldSpan Field, string Instruction, bool Locked)> StatesOf(params FieldSpan[] fields) =>
        fields.Select(f => (f, f.Instruction, f.Locked)).ToList();

    private static List<(FieldSpan Field, string Instruction, bool Locked)> StatesOf(IEnumerable<FieldSpan> fields) =>
        fields.Select(f => (f, f.Instruction, f.Locked)).ToList();

    /// <summary>
    /// Re-evaluate fields: the ones in the selection, or all of them. A field
    /// that cannot be evaluated keeps what it last showed and is counted as
    /// unsupported, which is Word's behaviour rather than a blanking.
    /// </summary>
    public (int Updated, int Unsupported, int Locked) UpdateFields(bool all = false)
    {
        var chosen = new List<(FieldSpan Field, int Para, int Offset)>();
        var every = Fields();
        if (all) chosen = every;
        else
        {
            var start = Selection.Start;
            var end = Selection.End;
            foreach (var entry in every)
            {
                var pos = new DocPosition(entry.Para, entry.Offset);
                // With no selection only the caret's field counts. With a selection, a field
                // counts when its start lies in the selection, both ends included.
                var inside = Selection.IsEmpty ? entry.Field == FieldAtCaret()
                              : pos.CompareTo(start) >= 0 && pos.CompareTo(end) <= 0;
                if (inside) chosen.Add(entry);
            }
            if (chosen.Count == 0) chosen = every;          // nothing selected: do the whole document, as Word does
        }
        var updated = 0;
        var unsupported = 0;
        var locked = 0;
        foreach (var (f, para, _) in chosen)
        {
            // The lock is checked first, so a locked field that is showing its code is counted as
            // locked.
            if (f.Locked) { locked++; continue; }
            bool showing = Paragraphs[para].Runs.Any(r => r.IsFieldCode && r.InField == f);
            if (showing) { unsupported++; continue; }                   // code cannot be re-run while the code is on screen
            if (!FieldSpan.IsLive(f.Instruction)) { unsupported++; continue; }
            f.LastResultWasError = false;
            Paragraphs[para].Touch();
            updated++;
        }
        return (updated, unsupported, locked);
    }

    /// <summary>
    /// Toggle between the result and the field code. Word's alt+F9 is per
    /// field; <paramref name="all"/> shows every field's code when any field
    /// shows its result, and hides them all otherwise.
    /// </summary>
    public bool ToggleFieldCodes(bool all = false)
    {
        if (!all)
        {
            var f = FieldAtCaret();
            if (f is null) return false;
            var p = Selection.Active.Paragraph;
            var para = Paragraphs[p];
            var range = FieldRunRange(para, f);
            if (range is null) return false;
            var m = Begin(p, p + 1, typing: false, body: false);
            m.FieldsBefore = StatesOf(f);
            // The caret goes to the field's start because offsets inside mean different things in
            // the code and in the result.
            var offsetAtCaret = range.Value.Start;
            // The direction is decided by the field's first run.
            if (para.Runs[range.Value.From].IsFieldCode) HideCode(para, f);
            else ShowCode(para, f);
            m.FieldsAfter = StatesOf(f);
            Selection.Collapse(new DocPosition(p, offsetAtCaret));
            Commit(m, p + 1);
            return true;
        }
        var every = Fields();
        if (every.Count == 0) return false;
        // Codes are shown everywhere if at least one field is still showing its result.
        var show = every.Any(x => !Paragraphs[x.Para].Runs.Any(r => r.IsFieldCode && r.InField == x.Field));
        var doc = Begin(0, Paragraphs.Count, typing: false, body: false);
        doc.FieldsBefore = StatesOf(every.Select(x => x.Field));
        foreach (var (f, para, _) in every)
        {
            if (show) ShowCode(Paragraphs[para], f);
            else HideCode(Paragraphs[para], f);
        }
        doc.FieldsAfter = StatesOf(every.Select(x => x.Field));
        var s = Selection.Active;
        // Paragraphs may have shrunk, so the caret offset is clamped to the new length.
        Selection.Collapse(new DocPosition(s.Paragraph, Math.Min(s.Offset, Paragraphs[s.Paragraph].Length)));
        Commit(doc, Paragraphs.Count);
        return true;
    }

    /// <summary>True when the caret's field has its code shown rather than its result.</summary>
    public bool FieldCodeShownAtCaret()
    {
        var f = FieldAtCaret();
        return f != null && Paragraphs[Selection.Active.Paragraph].Runs.Any(r => r.IsFieldCode && r.InField == f);
    }

    /// <summary>
    /// Show the instruction in place of the result, remembering the result's
    /// formatting. The caret's offset, which was measured in result characters,
    /// is corrected by the caller rather than here.
    /// </summary>
    private static void ShowCode(Paragraph p, FieldSpan f)
    {
        var r = FieldRunRange(p, f);
        if (r is null || p.Runs[r.Value.From].IsFieldCode) return;
        var (from, to, start, end) = r.Value;
        // The result runs are cloned so that HideCode can put them back unchanged.
        f.SavedResult = p.Runs.Skip(from).Take(to - from).Select(x => x.Clone()).ToList();
        // The code takes the format of the first result run.
        var code = Run.OfText("{ " + f.Instruction.Trim() + " }", p.Runs[from].Format.Clone());
        code.InField = f;
        code.IsFieldCode = true;                            // not part of the result
        p.Runs.RemoveRange(from, to - from);
        p.Runs.Insert(from, code);
        ShiftMarks(p, start, end - start, code.Length);
        p.Touch();
    }

    private static void HideCode(Paragraph p, FieldSpan f)
    {
        var r = FieldRunRange(p, f);
        if (r is null || !p.Runs[r.Value.From].IsFieldCode) return;
        var (from, to, start, end) = r.Value;
        // The code that is on screen is what applies, so pick an edit up before
        // it is put away or it would be silently lost.
        var text = string.Concat(p.Runs.Skip(from).Take(to - from).Select(x => x.PlainText)).Trim();
        // These strip the braces that ShowCode wraps around the instruction.
        if (text.StartsWith('{')) text = text[1..];
        if (text.EndsWith('}')) text = text[..^1];
        text = text.Trim();
        // An empty code leaves the old instruction in place. Only a changed instruction clears the
        // error mark.
        if (text.Length > 0 && text != f.Instruction.Trim()) { f.Instruction = text; f.LastResultWasError = false; }
        var format = p.Runs[from].Format.Clone();
        // The saved runs keep their own field when it lies within this one, are otherwise
        // reattached to this field, and lose their code flag. If there is
        // nothing to restore, a "…" filler keeps the field non-empty so FieldAt can still find it.
        var saved = f.SavedResult is { Count: > 0 } sr ? sr.Select(x => { var y = x.Clone(); y.InField = Belongs(x, f) ? x.InField : f; y.IsFieldCode = false; return y; }).ToList() : new List<Run>();
        if (saved.Count == 0)
        {
            var filler = Run.OfText("…", format);
            filler.InField = f;
            saved.Add(filler);
        }
        p.Runs.RemoveRange(from, to - from);
        p.Runs.InsertRange(from, saved);
        f.SavedResult = null;
        ShiftMarks(p, start, end - start, saved.Sum(x => x.Length));
        p.Touch();
    }

    /// <summary>Lock or unlock the field the caret is in. A locked field is left alone by Update All.</summary>
    public bool LockField(bool locked)
    {
        var f = FieldAtCaret();
        // This returns true with no undo step when the field is already in the requested state,
        // and false only when there is no field.
        if (f is null || f.Locked == locked) return f != null;
        var p = Selection.Active.Paragraph;
        var m = Begin(p, p + 1, typing: false, body: false);
        m.FieldsBefore = StatesOf(f);
        f.Locked = locked;
        m.FieldsAfter = StatesOf(f);
        Paragraphs[p].Touch();
        Commit(m, p + 1);
        return true;
    }

    /// <summary>Move the caret to the start of the next or previous field. False when there is none that way.</summary>
    public bool GoToField(bool forward)
    {
        var every = Fields();
        if (every.Count == 0) return false;
        var caret = Selection.Active;
        var current = FieldAtCaret();
        (FieldSpan Field, int Para, int Offset)? target = null;
        if (forward)
        {
            foreach (var entry in every)
            {
                // All entries of the caret's own field are skipped, so the caret never lands back
                // on the start of the field it is in.
                if (entry.Field == current) continue;
                if (new DocPosition(entry.Para, entry.Offset).CompareTo(caret) > 0) { target = entry; break; }
            }
        }
        else
        {
            for (var i = every.Count - 1; i >= 0; i--)
            {
                var entry = every[i];
                if (entry.Field == current) continue;
                if (new DocPosition(entry.Para, entry.Offset).CompareTo(caret) < 0) { target = entry; break; }
            }
        }
        if (target is null) return false;
        Selection.Collapse(new DocPosition(target.Value.Para, target.Value.Offset));
        return true;
    }

    /// <summary>The next caret position, moving a character at a time across paragraph boundaries.</summary>
    private static DocPosition? StepOn(List<Paragraph> list, DocPosition p)
    {
        // Offset equal to Length is the end of the paragraph. From there the next step is the
        // start of the next paragraph, or null at the end of the document.
        if (p.Offset >= list[p.Paragraph].Length)
            return p.Paragraph + 1 < list.Count ? new DocPosition(p.Paragraph + 1, 0) : null;
        return new DocPosition(p.Paragraph, p.Offset + 1);
    }

    /// <summary>Text either side of a match for the Find dialog, clipped to words and flagged with ellipses where cut.</summary>
    public static (string Before, string Hit, string After) Snippet(List<Paragraph> list, DocPosition s, DocPosition e, int around = 34)
    {
        // Tabs and line breaks become spaces so the snippet stays on one line. Each is still one
        // character, so offsets are unchanged.
        var text = list[s.Paragraph].Text.Replace('\t', ' ').Replace('\n', ' ');
        // A match that runs over several paragraphs is cut at the end of its first paragraph.
        var hitEnd = s.Paragraph == e.Paragraph ? e.Offset : text.Length;
        var from = Math.Max(0, s.Offset - around);
        var to = Math.Min(text.Length, hitEnd + around);
        if (from > 0)
        {
            var space = text.IndexOf(' ', from);
            // The start moves to just after the first space, but only when that space comes before
            // the hit, so a word is not shown cut.
            if (space >= 0 && space < s.Offset) from = space + 1;
        }
        if (to < text.Length)
        {
            var space = text.LastIndexOf(' ', to - 1);
            // The end moves back to the last space, but only when that space comes after the hit.
            if (space > hitEnd) to = space;
        }
        var ellipsis = from > 0 ? "…" : "";
        return (ellipsis + text[from..s.Offset], text[s.Offset..hitEnd], text[hitEnd..to] + (to < text.Length ? "…" : ""));
    }

    /// <summary>Find the next match at or after <paramref name="from"/>, not ending past <paramref name="limit"/>.</summary>
    public (DocPosition Start, DocPosition End)? FindWithin(string needle, DocPosition from, DocPosition limit,
                                                            bool matchCase, bool wholeWord, bool pattern = false)
    {
        LastSearchSkipped = 0;
        var spec = Compile(needle, matchCase, wholeWord, pattern);
        if (spec is null) return null;
        var hit = FindIn(Paragraphs, spec, from, limit, false);
        // FindIn can return a hit that runs past the limit, so it is rejected here.
        return hit is { } h && h.End <= limit ? h : null;
    }

    /// <summary>Replace every match between the two positions, working forward from the start and tracking the end from the document's end. One undo step.</summary>
    public int ReplaceAllWithin(string needle, string replacement, bool matchCase, bool wholeWord, bool pattern,
                                DocPosition start, DocPosition end)
    {
        LastSearchSkipped = 0;
        var spec = Compile(needle, matchCase, wholeWord, pattern);
        if (spec is null || end <= start) return 0;
        var mark = Begin(start.Paragraph, end.Paragraph + 1, typing: false, body: false);
        // Remember the end as a distance from the document's end, not an index: a substitution that wraps grows the range.
        var parasAfter = Paragraphs.Count - 1 - end.Paragraph;
        var tailChars = Paragraphs[end.Paragraph].Length - end.Offset;
        DocPosition Limit()
        {
            var p = Math.Clamp(Paragraphs.Count - 1 - parasAfter, 0, Paragraphs.Count - 1);
            return new DocPosition(p, Math.Max(0, Paragraphs[p].Length - tailChars));
        }
        var code = DecodeCodes(replacement);
        var now = Now;
        var cursor = start;
        var changed = 0;
        while (true)
        {
            // The limit is recomputed on every pass because each replacement can move the end of
            // the range.
            var limit = Limit();
            var hit = FindIn(Paragraphs, spec, cursor, limit, false);
            if (hit is null || hit.Value.End > limit) break;
            var repl = code;

            // A regular expression's substitution is expanded against the match found in the flattened text.
            if (spec.Pattern)
            {
                // The flattened text is rebuilt for each hit because earlier replacements have
                // changed it.
                var (flat, offsets) = FlatText(Paragraphs);
                var skipped = false;
                var (h, _, match) = NextHit(spec, flat, FlatOf(offsets, hit.Value.Start), false, ref skipped);
                // The regex substitution is used only when the regex match starts exactly at this
                // hit. Otherwise the decoded replacement goes in as it is.
                if (match is not null && h == FlatOf(offsets, hit.Value.Start))
                    repl = match.Result(code);
            }
            // Searching carries on from the position ReplaceRange returns, not from the old hit.
            cursor = ReplaceRange(hit.Value.Start, hit.Value.End, repl, now);
            changed++;
            if (cursor.Paragraph >= Paragraphs.Count) break;
        }
        // With no matches, the begun undo mark is never committed, so no empty undo step is
        // recorded.
        if (changed == 0) return 0;
        var reached = Limit();
        Commit(mark, reached.Paragraph + 1);
        SetSelection(start, reached);
        return changed;
    }

    // ===================================================================== notes

    /// <summary>The outermost field that wraps <paramref name="f"/>, walking outward through its parents.</summary>
    private static FieldSpan Outermost(FieldSpan f)
    {
        while (f.Parent is { } p) f = p;
        return f;
    }

    /// <summary>Which body paragraph each table cell's table sits before, so the caret can be placed in document order.</summary>
    private Dictionary<TableCell, int> TableParagraphs()
    {
        // Cells are keyed by reference, so cells that compare equal by value still get their own
        // entries.
        var map = new Dictionary<TableCell, int>(ReferenceEqualityComparer.Instance);
        var list = Document.Paragraphs;
        for (var i = 0; i < list.Count; i++)
            if (list[i].TableBefore is { } t)
                foreach (var r in t.Rows)
                    foreach (var c in r.Cells)
                        map[c] = i;
        return map;
    }

    /// <summary>The caret as a sortable key. Page furniture is above the body, and a table cell sits at
    /// its table's paragraph index less a half, so it sorts before that paragraph, with its offset within it.</summary>
    private (double Para, double Offset) CaretOrder()
    {
        var a = Selection.Active;
        if (Cell is { } c && TableParagraphs().TryGetValue(c, out var p))
            return (p - 0.5, a.Paragraph * 100000d + a.Offset);
        if (Band is not null)
            return (-1, 0);
        return (a.Paragraph, a.Offset);
    }
}
