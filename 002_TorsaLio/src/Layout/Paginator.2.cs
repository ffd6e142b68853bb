using System.Text;
using TorsaLio.Export;
using TorsaLio.Model;
using L = TorsaLio.L10n.L;

namespace TorsaLio.Layout;

/// <summary>
/// Greedy page composition respecting keep-with-next, widow/orphan control,
/// keep-lines-together, page breaks, section breaks and list numbering.
/// Tables are laid out as single units; long tables split at row boundaries
/// with repeating header rows.
/// </summary>
public sealed partial class Paginator
{
    // -------------------------------------------------------------------
    // Generate index.
    // -------------------------------------------------------------------

    private static (List<Paragraph>, string) GenerateIndex(Document doc, TocFieldSpec spec, DocumentLayout layout,
        SectionProperties section, Paragraph field)
    {
        _layout = layout; _doc = doc; _field = field; _spec = spec;
        var paras = doc.Paragraphs;
        // Bookmark positions: begin marks, and the end offset of each bookmark.
        _marks = new(StringComparer.OrdinalIgnoreCase);
        _ends = new(StringComparer.OrdinalIgnoreCase);
        for (int bi = 0; bi < paras.Count; bi++)
            foreach (var m in paras[bi].BookmarkMarks)
                if (m.IsStart) { if (!_marks.ContainsKey(m.Name)) _marks[m.Name] = (bi, m.Offset, true); }
                else _ends[m.Name] = (bi, m.Offset);
        _root = new IndexNode();
        for (int pi = 0; pi < paras.Count; pi++)
        {
            var p = paras[pi];
            if (p.TocField == null)
            {
                if (p.TableBefore is { } tb)
                    foreach (var tp in tb.AllParagraphs())
                        foreach (var r in tp.Runs) { var raw = IndexRawOf(r); if (raw != null) IndexAdd(raw, layout.PageOfParagraph(pi)); }
                int col = 0; FieldSpan? lastI = null;
                foreach (var r in p.Runs)
                {
                    var raw = IndexRawOf(r);
                    // Consecutive runs in the same field add one entry, not one per run.
                    if (raw != null && !ReferenceEquals(r.InField, lastI)) { lastI = r.InField; IndexAdd(raw, IndexPageAt(pi, col)); }
                    col += r.Length;
                }
            }
        }
        _entries = new(); _sig = new StringBuilder();
        if (_root.Children.Count == 0)
        {
            var p = new Paragraph { StyleId = _field.StyleId ?? "Normal", Format = _field.Format.Clone(), MarkFormat = _field.MarkFormat.Clone() };
            p.Runs.Add(Run.OfText(L.T("No index entries found."), null));
            return (new() { p }, "(no index)");
        }
        _rightAlign = _spec.IndexEntrySeparator.Contains('\t');
        // A column count of zero or less counts as one.
        int nCols = Math.Max(1, section.ColumnCount);
        // Example: width 500, two columns, spacing 20 gives (500 - 20) / 2 = 240.
        _colWidth = (section.ContentWidth - (nCols - 1) * section.ColumnSpace) / nCols;
        string? curHeading = null;
        // Ordinal order is case-sensitive, so "Z" sorts before "a".
        foreach (var (ch, node) in _root.Children.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var first = ch.Length > 0 ? ch.Substring(0, 1) : "";
            var Hp = _spec.IndexHeadings;
            if (Hp != null && first != curHeading)
            {
                bool hasChar = Hp.IndexOf('A') >= 0 || Hp.IndexOf('a') >= 0;
                // Without 'A' or 'a' in the heading spec, an empty paragraph separates letter
                // groups, but none goes before the first group.
                if (hasChar || curHeading != null)
                {
                    var hdr = new Paragraph { StyleId = _doc.Styles.Contains("IndexHeading") ? "IndexHeading" : _field.StyleId ?? "Normal" };
                    if (hasChar) hdr.Runs.Add(Run.OfText(first, null));
                    _entries.Add(hdr); _sig.Append('H').Append(first).Append('\n');
                }
                curHeading = first;
            }
            EmitNode(node, 1);
        }
        return (_entries, _sig.ToString());
    }
}
