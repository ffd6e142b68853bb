/*
 * Builds an alphabetical index from the index-entry instructions found in the document's runs,
 * producing the index paragraphs plus a text signature of what was emitted. A first pass records
 * bookmark start and end positions. A second pass feeds each entry, with its page, into a tree
 * rooted at Root. The tree's top-level nodes are then emitted in ordinal key order, with optional
 * letter headings. The IndexBuild value is passed by ref so the helpers share and update the same
 * state.
 */
using System.Text;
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
        // The build's state travels in one IndexBuild, shared with the index helpers.
        var ix = new IndexBuild { Layout = layout, Doc = doc, Field = field, Spec = spec };
        var paras = doc.Paragraphs;
        // Bookmark positions: begin marks, and the end offset of each bookmark.
        ix.Marks = new(StringComparer.OrdinalIgnoreCase);
        ix.Ends = new(StringComparer.OrdinalIgnoreCase);
        for (int bi = 0; bi < paras.Count; bi++)
            foreach (var m in paras[bi].BookmarkMarks)
                if (m.IsStart) { if (!ix.Marks.ContainsKey(m.Name)) ix.Marks[m.Name] = (bi, m.Offset, true); }
                else ix.Ends[m.Name] = (bi, m.Offset);
        ix.Root = new IndexNode();
        for (int pi = 0; pi < paras.Count; pi++)
        {
            var p = paras[pi];
            // Paragraphs that carry a TOC field add no entries.
            if (p.TocField == null)
            {
                // Entries inside a table placed before this paragraph all take the paragraph's
                // page, not a page found from a character offset.
                if (p.TableBefore is { } tb)
                    foreach (var tp in tb.AllParagraphs())
                        foreach (var r in tp.Runs) { var raw = IndexEntryInstruction(r); if (raw != null) AddIndexEntry(raw, layout.PageOfParagraph(pi), ref ix); }
                // col is the running character offset within the paragraph, used to find the
                // entry's page. lastI makes consecutive runs of one field span add a single entry.
                int col = 0; FieldSpan? lastI = null;
                foreach (var r in p.Runs)
                {
                    var raw = IndexEntryInstruction(r);
                    if (raw != null && !ReferenceEquals(r.InField, lastI)) { lastI = r.InField; AddIndexEntry(raw, PageOfOffset(pi, col, ref ix), ref ix); }
                    col += r.Length;
                }
            }
        }
        ix.Entries = new(); ix.Signature = new StringBuilder();
        if (ix.Root.Children.Count == 0)
        {
            var p = new Paragraph { StyleId = field.StyleId ?? "Normal", Format = field.Format.Clone(), MarkFormat = field.MarkFormat.Clone() };
            p.Runs.Add(Run.OfText(L.T("No index entries found."), null));
            // The fixed signature "(no index)" marks the empty result.
            return (new() { p }, "(no index)");
        }
        ix.RightAlign = spec.IndexEntrySeparator.Contains('\t');
        int nCols = Math.Max(1, section.ColumnCount);
        // Example: content width 6000, 2 columns, spacing 400 gives (6000 - 400) / 2 = 2800.
        ix.ColumnWidth = (section.ContentWidth - (nCols - 1) * section.ColumnSpace) / nCols;
        string? curHeading = null;
        foreach (var (ch, node) in ix.Root.Children.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var first = ch.Length > 0 ? ch.Substring(0, 1) : "";
            var Hp = spec.IndexHeadings;
            if (Hp != null && first != curHeading)
            {
                bool hasChar = Hp.IndexOf('A') >= 0 || Hp.IndexOf('a') >= 0;
                // If the heading spec contains an 'A' or 'a', each group gets a heading that shows
                // its letter. Otherwise an empty heading paragraph is placed between groups only,
                // and never before the first group.
                if (hasChar || curHeading != null)
                {
                    var hdr = new Paragraph { StyleId = doc.Styles.Contains("IndexHeading") ? "IndexHeading" : field.StyleId ?? "Normal" };
                    if (hasChar) hdr.Runs.Add(Run.OfText(first, null));
                    ix.Entries.Add(hdr); ix.Signature.Append('H').Append(first).Append('\n');
                }
                curHeading = first;
            }
            // Emits the node and its subentries at level 1, appending to Entries and Signature.
            EmitIndexNode(node, 1, ref ix);
        }
        return (ix.Entries, ix.Signature.ToString());
    }
}
