using TorsaLio.Layout;
using TorsaLio.Model;
namespace TorsaLio.Editing;
public sealed partial class Editor
{
#region Enhanced Editor Options

#region Table Cell Editing
/// <summary>Merges the caret's cell with the one to its right (grid span). Horizontal only.</summary>
public bool MergeCellRight()
{
    if (Cell == null ||
        Document.LocateCell(Cell) is not (var table, int r, var _, int pIdx)) return false;
    var row = table.Rows[r];
    int ci = row.Cells.IndexOf(Cell);
    if (ci < 0 || ci + 1 >= row.Cells.Count) return false;
    var right = row.Cells[ci + 1];
    // Cells that take part in a vertical merge are refused.
    if (Cell.VMerge != VerticalMerge.None || right.VMerge != VerticalMerge.None) return false;
    var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
    Cell.GridSpan += right.GridSpan;
    // The merged width is the sum only when both widths are set. Otherwise it becomes null.
    Cell.WidthPt = Cell.WidthPt is double w1 && right.WidthPt is double w2 ? w1 + w2 : null;
    // Only paragraphs with runs move over, so the right cell's empty paragraphs are dropped rather
    // than stacking blank lines.
    foreach (var p in right.Paragraphs) if (p.Runs.Count > 0) Cell.Paragraphs.Add(p);
    row.Cells.RemoveAt(ci + 1);
    Document.Paragraphs[pIdx].Touch();
    Commit(m, pIdx + 1);
    SetCaret(new DocPosition(0, 0));
    return true;
}
/// <summary>Splits a horizontally merged cell back into single cells (new ones are empty).</summary>
public bool SplitMergedCell()
{
    if (Cell == null || Document.LocateCell(Cell) is not (var table, int r, var _, int pIdx) || Cell.GridSpan <= 1) return false;
    var row = table.Rows[r];
    int ci = row.Cells.IndexOf(Cell);
    var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
    int span = Cell.GridSpan;
    Cell.GridSpan = 1;
    Cell.WidthPt = null;
    // Splitting span 3 keeps the original cell and inserts two empty cells after it.
    for (int i = 1; i < span; i++) row.Cells.Insert(ci + i, EmptyCellLike(Cell));
    Document.Paragraphs[pIdx].Touch();
    Commit(m, pIdx + 1);
    return true;
}
/// <summary>Toggles the caret's row as a repeating header row (سطر عنوان يتكرر).</summary>
public bool ToggleHeaderRow()
{
    if (Cell == null || Document.LocateCell(Cell) is not (var table, int r, var _, int pIdx)) return false;
    var m = Begin(pIdx, pIdx + 1, typing: false, body: true);
    int leading = table.Rows.TakeWhile(x => x.IsHeader).Count();
    // Inside the leading block, clearing runs from this row to the block's end. With rows 0–3 as
    // headers, toggling row 1 clears rows 1–3 and keeps row 0. Outside it, every row from 0 down
    // to r is set, so headers stay one leading block.
    if (r < leading)
        for (int i = r; i < leading; i++) table.Rows[i].IsHeader = false;   // toggle off from this row down
    else
        for (int i = 0; i <= r; i++) table.Rows[i].IsHeader = true;         // header rows must be a leading block
    Document.Paragraphs[pIdx].Touch();
    Commit(m, pIdx + 1);
    return true;
}
/// <summary>True when the caret's row belongs to the table's leading header rows.</summary>
public bool CaretRowIsHeader =>
    Cell != null && Document.LocateCell(Cell) is (var table, int r, var _, var _)
    && r < table.Rows.TakeWhile(x => x.IsHeader).Count();
#endregion Table Cell Editing

#region Numbering Operations

/// <summary>Restart numbering: the selected list members (≥1) start a brand-new list at
/// <paramref name="start"/> (1 = from 1). LibreOffice's "Restart numbering".</summary>
public bool RestartNumbering(int start = 1)
{
    if (start < 0 || !CanRestartNumbering()) return false;
    int at = Selection.Start.Paragraph;
    var pf = Document.ResolvedParagraphFormat(Paragraphs[at]).Resolve();
    // Members are gathered from the selection down only, so earlier paragraphs keep the old list
    // id and its numbering.
    var members = ListMembersFrom(at, pf.ListId);
    int newId = NewListId();
    var m = Begin(members[0], members[^1] + 1, typing: false, body: false);
    foreach (int p in members) { Paragraphs[p].Format.ListId = newId; Paragraphs[p].Touch(); }
    if (start != 1)
    {
        // A start of 1 is the default and is not stored. Level 0 is keyed by list id alone and
        // deeper levels by (list id, level).
        if (pf.ListLevel == 0) Document.ListStarts[newId] = start;
        else Document.ListStartsAtLevel[(newId, pf.ListLevel)] = start;
    }
    Document.TouchFormat();
    Commit(m, members[^1] + 1);
    return true;
}
public bool CanRestartNumbering()
{
    int at = Selection.Start.Paragraph;
    return at >= 0 && at < Paragraphs.Count
        && Document.ResolvedParagraphFormat(Paragraphs[at]).Resolve().List == ListKind.Number;
}
/// <summary>Continue numbering: the selected list paragraphs join the <b>previous</b> list
/// (skipping the ones in between) and get renumbered. Nothing to do if no previous list.</summary>
public bool ContinueNumbering()
{
    if (!CanRestartNumbering()) return false;
    int at = Selection.Start.Paragraph;
    var pf = Document.ResolvedParagraphFormat(Paragraphs[at]).Resolve();
    // A selection without a list id of its own first reaches up over the numbered
    // paragraphs right above it that have no list id either.
    int top = at;
    if (pf.ListId is null)
        while (top > 0 && Document.ResolvedParagraphFormat(Paragraphs[top - 1]).Resolve() is { List: ListKind.Number, ListId: null }) top--;
    int? previous = null;
    int draftFrom = -1;          // a numbered paragraph above with no list id, if any
    // Walks upward past non-numbered paragraphs. It stops at the first list id found, at a drafted
    // paragraph, or at the selection's own list or the heading list, which leave nothing to join.
    for (int p = top - 1; p >= 0 && previous is null && draftFrom < 0; p--)
    {
        var f = Document.ResolvedParagraphFormat(Paragraphs[p]).Resolve();
        if (f.List != ListKind.Number) continue;
        if (f.ListId is int id)
        {
            if (pf.ListId is int sel && id == sel || id == HeadingListId) break;
            previous = id;
        }
        else draftFrom = p;      // a run of drafted paragraphs with no list id yet
    }
    if (previous is null && draftFrom < 0) return false;

    var members = ListMembersFrom(at, pf.ListId);
    int first = draftFrom >= 0 ? draftFrom : at;
    // Walk further up to the top of the drafted run, so every unlisted numbered paragraph in
    // it gets the fresh id, not just the lowest one found, and the undo range holds them all.
    while (draftFrom >= 0 && first > 0 && Document.ResolvedParagraphFormat(Paragraphs[first - 1]).Resolve() is { List: ListKind.Number, ListId: null })
        first--;
    var m = Begin(Math.Min(first, at), members[^1] + 1, typing: false, body: false);
    if (previous is null)        // drafted paragraphs: give them a brand-new list first
    {
        int fresh = NewListId();
        for (int d = first; d <= draftFrom; d++) { Paragraphs[d].Format.ListId = fresh; Paragraphs[d].Touch(); }
        previous = fresh;
    }
    foreach (int p in members) { Paragraphs[p].Format.ListId = previous; Paragraphs[p].Touch(); }
    Document.TouchFormat();
    Commit(m, members[^1] + 1);
    return true;
}
#endregion Numbering Operations

#region Bullet List Operations
/// <summary>
/// Changes the bullet glyph/font of the selected bulleted characters (bullets and their
/// sub-levels) and resets the sizing rules so it shows at normal size.
/// </summary>
public bool SetBullet(string text, string? font = null)
{
    if (string.IsNullOrEmpty(text)) return false;
    var paras = Paragraphs;
    int anchor = Selection.Start.Paragraph;
    var pf = Document.ResolvedParagraphFormat(paras[anchor]).Resolve();
    bool Same(int i) { var f = Document.ResolvedParagraphFormat(paras[i]).Resolve();
        return f.List == ListKind.Bullet && f.ListId == pf.ListId && f.ListLevel == pf.ListLevel; }
    if (pf.List != ListKind.Bullet) return false;
    int a = anchor, b = anchor;
    if (pf.ListId != null)
    {
        // A list with an id may be scattered, so the whole document is scanned. Without an id,
        // only the contiguous run around the anchor counts.
        for (int i = 0; i < paras.Count; i++) if (Same(i)) { a = Math.Min(a, i); b = Math.Max(b, i); }
    }
    else
    {
        while (a > 0 && Same(a - 1)) a--;
        while (b < paras.Count - 1 && Same(b + 1)) b++;
    }
    var m = Begin(a, b + 1, typing: false, body: false);
    // The range a..b can include other paragraphs, so each one is checked again before it changes.
    for (int i = a; i <= b; i++) if (Same(i))
    {
        var f = paras[i].Format;
        f.ListBulletText = text; f.ListBulletFont = font;
        f.ListBulletColor = null; f.ListBulletSize = null;   // fall back to the auto size/color rules
        paras[i].Touch();
    }
    Document.TouchFormat();
    Commit(m, b + 1);
    return true;
}
#endregion Bullet List Operations

#region TextTable Conversions
/// <summary>
/// Converts the selected paragraphs into a table. With a <paramref name="separator"/>
/// (tab / comma / semicolon) each paragraph becomes a row and the segments its cells;
/// without one the paragraphs are split <paramref name="columns"/> wide. Literal separator
/// characters simply stop being text.
/// </summary>
public bool ConvertTextToTable(char? separator, int columns = 1)
{
    if (Cell != null || Band != null) return false;
    int s = Selection.Start.Paragraph, e = Selection.End.Paragraph;
    // A paragraph carrying a table or a section end is refused, because removing it would drop
    // that table or section end.
    for (int p = s; p <= e; p++)
        if (Paragraphs[p].TableBefore != null || Paragraphs[p].SectionEnd != null) return false;

    var rows = new List<List<Paragraph>>();
    if (separator is char sep)
    {
        for (int p = s; p <= e; p++)
        {
            var src = Paragraphs[p].Text;
            var cells = new List<Paragraph>();
            int from = 0;
            // The loop runs one past the end so the last segment is emitted too, and trailing
            // separators give empty cells: "a,b," with ',' yields "a", "b" and "". Separator
            // characters land in no cell because each segment restarts at i + 1.
            for (int i = 0; i <= src.Length; i++)
                if (i == src.Length || src[i] == sep) { cells.Add(Slice(Paragraphs[p], from, i)); from = i + 1; }
            rows.Add(cells);
        }
    }
    else
    {
        int n = Math.Clamp(columns, 1, 20);
        var row = new List<Paragraph>();
        for (int p = s; p <= e; p++)
        {
            row.Add(Slice(Paragraphs[p], 0, Paragraphs[p].Length));
            if (row.Count == n) { rows.Add(row); row = new List<Paragraph>(); }
        }
        if (row.Count > 0) rows.Add(row);
    }
    // At most 20 columns. Segments past the 20th are dropped, and short rows are padded with empty
    // paragraphs.
    int cols = Math.Min(20, Math.Max(1, rows.Max(r => r.Count)));
    var table = Table.Simple(rows.Count, cols, Document.SectionFor(s).ContentWidth);
    for (int r = 0; r < rows.Count; r++)
        for (int c = 0; c < cols; c++)
        {
            var cell = table.Rows[r].Cells[c];
            cell.Paragraphs.Clear();
            var pp = c < rows[r].Count ? rows[r][c] : new Paragraph();
            // Style and format are reset so cells carry no list or heading formatting from the
            // source paragraphs.
            pp.StyleId = "Normal"; pp.Format = new ParagraphFormat();
            pp.TableBefore = null; pp.SectionEnd = null;
            cell.Paragraphs.Add(pp);
        }

    // The undo range reaches one paragraph past the selection, capped at the paragraph count,
    // because that following paragraph can become the table's host.
    var m = Begin(s, Math.Min(Paragraphs.Count, e + 2), typing: false, body: false);
    // The body paragraphs after the undo range stay as they are; the committed range ends before
    // them, counted in the body, since the caret is in the new table by then.
    int untouched = Document.Paragraphs.Count - (s + m.Before.Count);
    Paragraphs.RemoveRange(s, e - s + 1);
    // An empty selection drained into a paragraph that already opens a table — reusing
    // that one would silently push the existing table down a row. Open a fresh paragraph
    // for the new table instead.
    Paragraph? host = s < Paragraphs.Count && Paragraphs[s].TableBefore == null ? Paragraphs[s] : null;
    if (host == null) { host = new Paragraph { StyleId = "Normal" }; Paragraphs.Insert(s, host); }
    host.TableBefore = table;
    host.Touch();
    // The caret goes into the table before Commit announces the selection: the old one points
    // at the removed paragraphs.
    SetCaret(table.Rows[0].Cells[0], new DocPosition(0, 0));
    Commit(m, Document.Paragraphs.Count - untouched);
    return true;
}
static Paragraph Slice(Paragraph p, int from, int to)
{
    var q = p.Clone();
    // The tail is deleted first so that 'from' still points at the same character. Length 10 with
    // from 3 and to 6 keeps characters 3–5.
    if (to < q.Length) q.DeleteRange(to, q.Length - to);
    if (from > 0) q.DeleteRange(0, from);
    return q;
}
/// <summary>
/// Converts the table the caret is in into ordinary paragraphs, one per row (cells joined
/// by <paramref name="separator"/>) — or one per cell paragraph when there's none. Always
/// converts the whole table.
/// </summary>
public bool ConvertTableToText(char? separator)
{
    if (Cell == null || Document.LocateCell(Cell) is not (var table, int r, var _, int pIdx)) return false;
    var lines = new List<Paragraph>();
    foreach (var row in table.Rows)
    {
        if (separator == null)
        {
            // Without a separator, every cell paragraph becomes its own body paragraph, in row
            // order.
            foreach (var cell in row.Cells) foreach (var p in cell.Paragraphs)
            {
                var l = p.Clone(); l.TableBefore = null; l.SectionEnd = null;
                lines.Add(l);
            }
            continue;
        }
        var line = new Paragraph { StyleId = "Normal" };
        for (int i = 0; i < row.Cells.Count; i++)
        {
            // A tab separator becomes a tab run rather than a literal character.
            if (i > 0) line.Runs.Add(separator == '\t'
                ? Run.TabRun() : Run.OfText(separator.Value.ToString()));
            var cell = row.Cells[i];
            for (int j = 0; j < cell.Paragraphs.Count; j++)
            {
                if (j > 0) line.Runs.Add(Run.LineBreakRun()); // multi-paragraph cell → line breaks
                foreach (var run in cell.Paragraphs[j].Runs) line.Runs.Add(run.Clone());
            }
        }
        lines.Add(line);
    }
    if (lines.Count == 0) return false;
    var marker = Begin(pIdx, pIdx + 1, typing: false, body: true);
    // The table disappears where its first paragraph was; the text takes its place.
    Document.Paragraphs[pIdx].TableBefore = null;
    Document.Paragraphs[pIdx].Touch();
    Document.Paragraphs.InsertRange(pIdx, lines);
    Cell = null;
    Selection.Collapse(new DocPosition(pIdx, 0));
    Commit(marker, pIdx + lines.Count + 1);
    return true;
}
#endregion TextTable Conversions

#region Data Sorting
/// <summary>Sorts the selected plain paragraphs by their own text.</summary>
public bool SortParagraphs(SortKeyKind kind, bool descending)
{
    if (Band != null) return false;
    int s = Selection.Start.Paragraph, e = Selection.End.Paragraph;
    // At least two paragraphs are needed for a sort to change anything.
    if (e - s < 1) return false;
    for (int p = s; p <= e; p++)
        if (Paragraphs[p].TableBefore != null || Paragraphs[p].SectionEnd != null) return false;
    var m = Begin(s, e + 1, false, false);
    var items = Paragraphs.GetRange(s, e - s + 1);
    var cmp = SortComparer(kind);
    // OrderBy and OrderByDescending are stable, so paragraphs with equal keys keep their relative
    // order.
    var sorted = (descending ? items.OrderByDescending(p => p.Text, cmp) : items.OrderBy(p => p.Text, cmp))
        .ToList();
    for (int i = 0; i < sorted.Count; i++)
    { Paragraphs[s + i] = sorted[i]; Paragraphs[s + i].Touch(); }
    Document.TouchFormat();
    Commit(m, e + 1);
    return true;
}
/// <summary>Sorts the caret's table by the given column (header rows stay put).</summary>
public bool SortTable(int column, SortKeyKind kind, bool descending, bool headerRow)
{
    if (Cell == null || Document.LocateCell(Cell) is not (var table, int _, var _, int pIdx)) return false;
    var rows = table.Rows;
    int first = 0;
    while (first < rows.Count && (rows[first].IsHeader || headerRow && first == 0)) first++;
    // At least two sortable rows must remain below the header block.
    if (rows.Count - first < 2) return false;
    var m = Begin(pIdx, pIdx + 1, false, true);
    var keep = rows.GetRange(first, rows.Count - first);
    // Only the first paragraph of the cell in that column is compared. A row too short to have the
    // column sorts by the empty string.
    string Key(TableRow r) => r.Cells.Skip(column).FirstOrDefault()?.Paragraphs[0].Text ?? "";
    var cmp = SortComparer(kind);
    var sorted = (descending ? keep.OrderByDescending(Key, cmp) : keep.OrderBy(Key, cmp)).ToList();
    for (int i = 0; i < sorted.Count; i++) rows[first + i] = sorted[i];
    Document.Paragraphs[pIdx].Touch();
    Commit(m, pIdx + 1);
    return true;
}
static IComparer<string> SortComparer(SortKeyKind kind) => kind switch
{
    SortKeyKind.Number => Comparer<string>.Create((a, b) => LeadingNumber(a).CompareTo(LeadingNumber(b))),
    SortKeyKind.Date => Comparer<string>.Create((a, b) => DateOf(a).CompareTo(DateOf(b))),
    _ => Comparer<string>.Create((a, b) =>
        string.Compare(a.TrimStart(), b.TrimStart(), StringComparison.CurrentCultureIgnoreCase)),
};
static double LeadingNumber(string t)
{
    // The first number anywhere in the text counts, and a comma is read as a decimal point: "Item
    // 3,5" gives 3.5. Text without a number gets double.MaxValue, so it sorts last when ascending.
    var m = System.Text.RegularExpressions.Regex.Match(t, @"-?\d+(?:[.,]\d+)?");
    return m.Success && double.TryParse(m.Value.Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
        out var d) ? d : double.MaxValue;
}
static DateTime DateOf(string t) =>
    DateTime.TryParse(t.Trim(), out var d) ? d : DateTime.MaxValue;
#endregion Data Sorting

#region Floating Objects Editing
/// <summary>
/// Positions the picture the caret is in — anchor + alignment/offset, per axis —
/// and reflows the page. One undo step; rejected for a missing picture.
/// </summary>
public bool SetPicturePlacement(FrameRef hRef, FrameAlign hAlign, double hOffset,
                                FrameRef vRef, FrameAlign vAlign, double vOffset)
{
    if (FloatingPictureAtCaret() is not (var f, var pIdx)) return false;
    var m = Begin(pIdx, pIdx + 1, typing: false, body: false);
    f.HRef = hRef; f.HAlign = hAlign; f.HOffset = hOffset;
    f.VRef = vRef; f.VAlign = vAlign; f.VOffset = vOffset;
    Paragraphs[pIdx].Touch();
    Commit(m, pIdx + 1);
    return true;
}
#endregion Floating Objects Editing

#region Navigation

/// <summary>
/// Hops to a top-level paragraph, leaving any cell or band — the navigator's page hops,
/// which a caret left in a table would otherwise lose.
/// </summary>
public void GoToBodyParagraph(int index)
{
    Cell = null; Band = null;
    // The clamp also keeps an empty document at index 0.
    SetCaret(new DocPosition(Math.Clamp(index, 0, Math.Max(0, Document.Paragraphs.Count - 1)), 0));
}

#endregion Navigation


#region Numbered List Discovery

/// <summary>Members of a list from <paramref name="at"/> down (that one plus every later
/// paragraph with the same list id, or the consecutive numbered ones without an id).</summary>
List<int> ListMembersFrom(int at, int? listId)
{
    // 'at' is always the first member. With an id, later members need not be contiguous. Without
    // one, the run ends at the first paragraph that is not an unlisted numbered one.
    var members = new List<int> { at };
    for (int p = at + 1; p < Paragraphs.Count; p++)
    {
        var f = Document.ResolvedParagraphFormat(Paragraphs[p]).Resolve();
        if (listId != null)
        {
            if (f.List == ListKind.Number && f.ListId == listId) members.Add(p);
        }
        else
        {
            if (f.List != ListKind.Number || f.ListId != null) break;
            members.Add(p);
        }
    }
    return members;
}
/// <summary>A list id above every real list id below the heading id.</summary>
int NewListId()
{
    int max = 0;
    foreach (var q in Document.AllParagraphs())
        if (q.Format.ListId is int id && id < HeadingListId) max = Math.Max(max, id);
    return max + 1;
}
#endregion Numbered List Discovery

#region Bookmark Operations

/// <summary>(name, paragraph index, offset) of every bookmark mark start, in body order.</summary>
public List<(string Name, int Paragraph, int Offset)> Bookmarks()
{
    // Only start marks are listed, so each bookmark appears once.
    var result = new List<(string, int, int)>();
    for (int i = 0; i < Document.Paragraphs.Count; i++)
        foreach (var m in Document.Paragraphs[i].BookmarkMarks)
            if (m.IsStart) result.Add((m.Name, i, m.Offset));
    return result;
}
/// <summary>
/// Bookmarks the selection under <paramref name="name"/> (name must be a letter then
/// letters/digits/underscores; ≤ 40 chars). Starting a name that's
/// already there moves it instead. Not in cells or notes (their marks don't ride there).
/// </summary>
public bool InsertBookmark(string name) => TryInsertBookmark(name) == BookmarkRefusal.None;

public enum BookmarkRefusal { None, EmptyName, BadName, InCell, InBandOrNote }

/// <summary>
/// Like <see cref="InsertBookmark"/> but says <i>why</i> nothing happened — the dialog
/// would otherwise close on refusal with no way of telling.
/// </summary>
public BookmarkRefusal TryInsertBookmark(string name)
{
    // Null is treated as an empty name.
    name = (name ?? "").Trim();
    if (name.Length == 0) return BookmarkRefusal.EmptyName;
    // The first character must be a letter, including non-ASCII letters: "Intro_2" passes, "2nd"
    // and "a-b" do not. A leading underscore makes a hidden bookmark, as Word's _Ref names that
    // Insert ▸ Cross-reference drops on its targets.
    if (name.Length > 40 || !(char.IsLetter(name[0]) || name[0] == '_') || !name.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
        return BookmarkRefusal.BadName;
    if (Cell != null) return BookmarkRefusal.InCell;
    if (Band != null) return BookmarkRefusal.InBandOrNote;
    var a = Selection.Start; var b = Selection.End;
    // Cover the whole old name plus the new selection, so replacing a name elsewhere
    // doesn't leave that older range's marks behind.
    int first = Math.Min(a.Paragraph, FirstParagraphOfBookmark(name) ?? a.Paragraph);
    int last = Math.Max(b.Paragraph, LastParagraphOfBookmark(name) ?? b.Paragraph);
    var m = Begin(first, last + 1, typing: false, body: true);
    // The old marks go first, so the name ends up with exactly one start and one end.
    RemoveBookmarkMarks(name);
    (Paragraphs[a.Paragraph].Bookmarks ??= new()).Add(
        new() { Name = name, Offset = a.Offset, IsStart = true });
    (Paragraphs[b.Paragraph].Bookmarks ??= new()).Add(
        new() { Name = name, Offset = b.Offset, IsStart = false });
    Paragraphs[a.Paragraph].Touch(); Paragraphs[b.Paragraph].Touch();
    Commit(m, last + 1);
    return BookmarkRefusal.None;
}
/// <summary>Removes a bookmark's marks (the text stays). False when it doesn't exist.</summary>
public bool RemoveBookmark(string name)
{
    int? first = FirstParagraphOfBookmark(name), last = LastParagraphOfBookmark(name);
    if (first == null || last == null) return false;
    var m = Begin(first.Value, last.Value + 1, typing: false, body: true);
    RemoveBookmarkMarks(name);
    // Every paragraph between the first and last mark is touched, not just the two ends.
    for (int p = first.Value; p <= last.Value; p++) Paragraphs[p].Touch();
    Commit(m, last.Value + 1);
    return true;
}
/// <summary>Puts the caret at a named bookmark (its start mark). False when there's none.</summary>
public bool GoToBookmark(string name)
{
    for (int i = 0; i < Document.Paragraphs.Count; i++)
        foreach (var m in Document.Paragraphs[i].BookmarkMarks)
            if (m.IsStart && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                Cell = null;
                Band = null;
                // The offset is clamped in case it lies past the paragraph's current length.
                SetCaret(new DocPosition(i, Math.Min(m.Offset, Document.Paragraphs[i].Length)));
                return true;
            }
    return false;
}
int? FirstParagraphOfBookmark(string name)
{
    for (int i = 0; i < Document.Paragraphs.Count; i++)
        if (Document.Paragraphs[i].BookmarkMarks.Any(b => SameBookmark(b.Name, name))) return i;
    return null;
}
int? LastParagraphOfBookmark(string name)
{
    for (int i = Document.Paragraphs.Count - 1; i >= 0; i--)
        if (Document.Paragraphs[i].BookmarkMarks.Any(b => SameBookmark(b.Name, name))) return i;
    return null;
}
// Bookmark names compare without regard to case, as GoToBookmark finds them.
static bool SameBookmark(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
/// <summary>Drops every start and end mark of the name from the body; the text stays.</summary>
void RemoveBookmarkMarks(string name)
{
    foreach (var p in Document.Paragraphs)
        if (p.Bookmarks is { } marks && marks.RemoveAll(b => SameBookmark(b.Name, name)) > 0)
        {
            if (marks.Count == 0) p.Bookmarks = null;
            p.Touch();
        }
}
#endregion Bookmark Operations
#endregion Enhanced Editor Options
}
