using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// The text the spoken-text feature reads, in order: every text paragraph from the cursor to the end of the document. A table
/// is read before the document-level paragraph that follows it, cell by cell, left to right across each row; a table nested
/// in a cell is read the same way before the cell paragraph that follows it.
/// </summary>
public static class ReadingPlan
{
    /// <summary>One spoken piece: the text from <c>Offset</c> on in paragraph <c>Paragraph</c> of <c>Cell</c> (or of the
    /// document when <c>Cell</c> is <c>null</c>).</summary>
    public readonly record struct Item(
        string Text,
        TableCell? Cell,
        int Paragraph,
        int Offset);

    /// <summary>Speak from the cursor (<paramref name="caret"/>, inside <paramref name="cell"/> when it is in a table) to the
    /// end of the document. The table the cursor is in reads only from the cursor's cell onward; every later table reads all
    /// of its cells. The piece under the cursor starts at the beginning of its word.</summary>
    public static List<Item> From(Document doc, TableCell? cell, DocPosition caret)
    {
        var items = new List<Item>();
        // Without this guard an empty document would clamp to the range 0..-1 below, which
        // Math.Clamp rejects with an exception.
        if (doc.Paragraphs.Count == 0) return items;
        int p;
        TableCell? fromCell = null;
        int fromPara = 0, fromOffset = 0;
        // The fourth item of the located cell is taken as the index of the document paragraph
        // whose table holds the cell; a cell that cannot be located is read as a plain document
        // position.
        if (cell != null && doc.LocateCell(cell) is { } loc)
        {
            p = loc.Item4;
            fromCell = cell;
            // Math.Max keeps the clamp range valid when the cell has no paragraphs.
            fromPara = Math.Clamp(caret.Paragraph, 0, Math.Max(0, cell.Paragraphs.Count - 1));
            fromOffset = WordStart(cell.Paragraphs, fromPara, caret.Offset);
        }
        else
        {
            p = Math.Clamp(caret.Paragraph, 0, doc.Paragraphs.Count - 1);
            fromOffset = WordStart(doc.Paragraphs, p, caret.Offset);
        }

        for (int i = p; i < doc.Paragraphs.Count; i++)
        {
            var para = doc.Paragraphs[i];
            // the table before this paragraph: all of its cells, or, when the cursor is in it, its cells from the cursor's on;
            // a table before the cursor's own paragraph is behind the cursor
            if (para.TableBefore is { } table && (i != p || fromCell != null))
            {
                // Cells are matched to the cursor's by reference; every cell of this table before
                // the match is skipped.
                bool partial = fromCell != null && i == p;
                foreach (var row in table.Rows)
                    foreach (var c in row.Cells)
                    {
                        if (!partial)
                            AddCell(items, c, -1, 0);         // a whole table in order
                        else if (ReferenceEquals(c, fromCell))
                        {
                            partial = false;                  // the cursor's own cell, and everything after it
                            AddCell(items, c, fromPara, fromOffset);
                        }
                        // else a cell before the cursor's, behind it
                    }
            }
            // The caret's offset applies to this paragraph only when the caret was not in a cell.
            Add(items, para, null, i, i == p && fromCell == null ? fromOffset : 0);
        }
        return items;
    }

    /// <summary>The cell's own paragraphs in order from <paramref name="fromPara"/> (that one from <paramref name="fromOffset"/>);
    /// a table nested in the cell reads its cells before the paragraph that follows it.</summary>
    private static void AddCell(List<Item> items, TableCell cell, int fromPara, int fromOffset)
    {
        // a negative fromPara reads the whole cell, a nested table before its first paragraph included
        for (int k = Math.Max(0, fromPara); k < cell.Paragraphs.Count; k++)
        {
            var para = cell.Paragraphs[k];
            // a nested table before the starting paragraph is behind the cursor
            if (para.TableBefore is { } table && k != fromPara)
                foreach (var row in table.Rows)
                    foreach (var c in row.Cells)
                        AddCell(items, c, -1, 0);
            Add(items, para, cell, k, k == fromPara ? fromOffset : 0);
        }
    }

    private static void Add(List<Item> items, Paragraph p, TableCell? cell, int index, int offset)
    {
        // anchors, tabs and sentinels are spaced out of the spoken text: the TTS voices cannot pronounce them
        string s = Speakable(p.Text);
        // Speakable keeps the length, so clamping to the spoken text also clamps to the paragraph;
        // the item records the clamped offset.
        offset = Math.Clamp(offset, 0, s.Length);
        string text = (offset == 0 ? s : s[offset..]);
        // A skipped paragraph leaves no item, so Paragraph holds the true index, not a position in
        // the list.
        if (text.Trim().Length == 0) return;                       // markers, spacers and empty paragraphs say nothing
        items.Add(new Item(text, cell, index, offset));
    }

    /// <summary>Previous word boundary at or before <paramref name="offset"/> (whitespace or an object-replacement anchor):
    /// the speech clip starts there, so the word under the caret is read whole rather than from its middle.</summary>
    private static int WordStart(IReadOnlyList<Paragraph> list, int paragraph, int offset)
    {
        if (paragraph < 0 || paragraph >= list.Count) return 0;
        string t = list[paragraph].Text;
        int i = Math.Clamp(offset, 0, t.Length);
        while (i > 0 && !char.IsWhiteSpace(t[i - 1]) && t[i - 1] != '\uFFFC') i--;
        return i;
    }

    /// <summary>A text with every object-replacement anchor (U+FFFC), tab, control character and private-use sentinel
    /// (U+E000..U+F8FF) replaced by a space, so a TTS never meets a character its voices cannot pronounce. The length stays,
    /// so offsets into the spoken text are offsets into the paragraph.</summary>
    public static string Speakable(string text)
    {
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c == '\uFFFC' || c == '\t' || char.IsControl(c) ||
                (c is >= '\uE000' and <= '\uF8FF'))
                chars[i] = ' ';
        }
        return new string(chars);
    }
}
