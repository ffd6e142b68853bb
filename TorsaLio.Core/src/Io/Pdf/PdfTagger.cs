using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Structure;
using PdfSharp.UniversalAccessibility;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// Tags for the generated PDF (PDF/UA). The renderer knows the document: every line is a
/// paragraph or a heading at a known level, every table cell is laid in a known place. The tree
/// is kept as an open path - down to the current paragraph, row or list item - that is
/// reconciled at each line, so tags follow the model rather than being guessed from drawn text.
/// Inline tags cover language changes, links and figures; hyphenation pieces get their own span.
/// </summary>
internal sealed class PdfTagger
{
    /// <summary>
    /// The tags a frame on the open path can stand for; Aside opens as a P and is moved out of its
    /// surroundings at the end of the document.
    /// </summary>
    private enum Kind { Table, TR, TD, TH, L, LI, Lbl, LBody, P, H, TOC, TOCI, Aside }
    private readonly record struct Frame(Kind Kind, object Key, int Level = 0);

    private readonly StructureBuilder _sb;
    private readonly Document _doc;
    private readonly List<string> _warnings;
    private int _lastHeading;
    private Func<int, (PdfLinkAnnotation Link, string Alt)?>? _linkAt;
    private Action<PdfLinkAnnotation>? _ensureOnPage;
    private int _undescribed;
    private readonly List<Frame> _open = new();
    private readonly List<PdfStructureElement> _openElements = new();
    private readonly List<(PdfStructureElement Aside, PdfStructureElement Top)> _asides = new();
    private readonly Dictionary<TableCell, (Table Table, TableRow Row, int Index)> _cells = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<TableCell> _emittedCells = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The key is (enclosing cell, kind, key, level): the same paragraph key met again in the same
    /// cell is a continuation, while in another cell it is a separate element.
    /// </summary>
    private readonly Dictionary<(object, Kind, object, int), PdfStructureElement> _firstInCell = new();
    private readonly List<(PdfStructureElement First, PdfStructureElement Again)> _continuations = new();
    private readonly Dictionary<(int, int), object> _lastItem = new();

    public PdfTagger(StructureBuilder sb, Document doc, List<string> warnings)
    {
        _sb = sb; _doc = doc; _warnings = warnings;
        // Index every cell of every table that precedes a paragraph, with its table, row and row
        // index; the comparer keeps cells distinct even where they compare equal.
        foreach (var p in doc.Paragraphs)
        {
            var t = p.TableBefore;
            if (t is null) continue;
            for (int ri = 0; ri < t.Rows.Count; ri++)
                foreach (var c in t.Rows[ri].Cells) _cells[c] = (t, t.Rows[ri], ri);
        }
    }

    public void BeginArtifact() => _sb.BeginArtifact();
    public void End() => _sb.End();

    /// <summary>Tags one line: the open path is brought to what the line's paragraph stands in
    /// (a table cell, a list item, a heading, a contents entry, an aside, or a paragraph), and its
    /// spans are drawn inside it, links and pictures in elements of their own.</summary>
    public void Line(LineBox lb, Action<int, int> drawSpans,
        Func<int, (string Alt, XRect Rect, bool Decorative)?> imageAt,
        Func<int, (PdfLinkAnnotation Link, string Alt)?>? linkAt = null,
        Action<PdfLinkAnnotation>? ensureOnPage = null)
    {
        _linkAt = linkAt;
        _ensureOnPage = ensureOnPage;
        var path = PathOf(lb);
        // A list item's label (the spans before the line's Lead, on its first line) is its Lbl,
        // beside the LBody, so a reader does not take the bullet or number for the item's text.
        var spans = lb.Line.Spans;
        int label = 0;
        if (path[^1].Kind == Kind.LBody)
            while (label < spans.Count && spans[label].Start >= 0 && spans[label].Start < lb.Line.Lead) label++;
        if (label > 0)
        {
            Reconcile([.. path[..^1], path[^1] with { Kind = Kind.Lbl }]);
            DrawRuns(lb, 0, label, drawSpans);
        }
        Reconcile(path);
        DrawWithFigures(lb, label, spans.Count, drawSpans, imageAt);
    }

    /// <summary>A picture placed on the page by itself: a figure with its description, or an
    /// artifact where it is decorative (a null description).</summary>
    public void Figure(string? alt, XRect rect, Action draw)
    {
        if (alt is null) { _sb.BeginArtifact(); draw(); _sb.End(); return; }
        if (string.IsNullOrWhiteSpace(alt)) { alt = "Picture"; _undescribed++; }
        _sb.BeginElement(PdfIllustrationElementTag.Figure, alt, rect);
        draw();
        _sb.End();
    }

    private List<Frame> PathOf(LineBox lb)
    {
        var path = new List<Frame>();
        var p = lb.Paragraph;
        // Footnotes and text boxes interrupt what they stand in; they are moved out at the end.
        if (lb.IsFootnote || lb.IsFrame) { path.Add(new Frame(Kind.Aside, p)); return path; }
        object inCell = _doc;
        if (lb.Cell is { } cell && _cells.TryGetValue(cell, out var at))
        {
            path.Add(new Frame(Kind.Table, at.Table));
            path.Add(new Frame(Kind.TR, at.Row));
            path.Add(new Frame(at.Row.IsHeader ? Kind.TH : Kind.TD, cell));
            inCell = cell;
        }
        int level = _doc.Styles.OutlineLevel(p.StyleId);
        if (level is >= 1 and <= 9)
        {
            // A heading never skips a level below the one before it: a 3 after a 1 reads as a 2.
            level = Math.Min(level, _lastHeading + 1);
            _lastHeading = level;
            path.Add(new Frame(Kind.H, p, level));
            return path;
        }
        if (p.StyleId is { } sid && System.Text.RegularExpressions.Regex.IsMatch(sid, @"^toc\s?\d$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            path.Add(new Frame(Kind.TOC, inCell));
            path.Add(new Frame(Kind.TOCI, p));
            return path;
        }
        var pf = _doc.ResolvedParagraphFormat(p);
        if (pf.List is { } kind && kind != ListKind.None)
        {
            int listLevel = Math.Max(0, pf.ListLevel ?? 0);
            int id = pf.ListId ?? 0;
            // Each level is a list inside the item of the level above it that came last.
            for (int k = 0; k < listLevel; k++)
            {
                if (!_lastItem.TryGetValue((id, k), out var item)) break;
                path.Add(new Frame(Kind.L, (id, inCell), k));
                path.Add(new Frame(Kind.LI, item, k));
                path.Add(new Frame(Kind.LBody, item, k));
            }
            _lastItem[(id, listLevel)] = p;
            path.Add(new Frame(Kind.L, (id, inCell), listLevel));
            path.Add(new Frame(Kind.LI, p, listLevel));
            path.Add(new Frame(Kind.LBody, p, listLevel));
            return path;
        }
        path.Add(new Frame(Kind.P, p));
        return path;
    }

    /// <summary>
    /// Drawing the spans of a line: a span that carries a link is drawn inside the link
    /// annotation's element; a picture is tagged as a figure with its description and placed
    /// rectangle, or as an artifact when it is decorative; everything else goes through DrawRuns.
    /// </summary>
    private void DrawWithFigures(LineBox lb, int from, int to,
        Action<int, int> drawSpans,
        Func<int, (string Alt, XRect Rect, bool Decorative)?> imageAt)
    {
        int run = from;
        for (int i = from; i < to; i++)
        {
            // Links are checked before pictures, so a span that has both is drawn as a link only.
            if (_linkAt?.Invoke(i) is { } sub)
            {
                if (i > run) DrawRuns(lb, run, i, drawSpans);
                _sb.BeginElement(sub.Link, sub.Alt);
                _ensureOnPage?.Invoke(sub.Link);
                drawSpans(i, i + 1);
                _sb.End();
                run = i + 1;
            }
            else if (imageAt(i) is { } img)
            {
                if (i > run) DrawRuns(lb, run, i, drawSpans);
                if (img.Decorative)
                {
                    _sb.BeginArtifact();
                    drawSpans(i, i + 1);
                    _sb.End();
                    run = i + 1;
                    continue;
                }
                string alt = img.Alt;
                if (string.IsNullOrWhiteSpace(alt))
                {
                    // An absent description is a gap in the author's work: the figure gets a
                    // placeholder and the author a warning at the end.
                    alt = "Picture"; _undescribed++;
                }
                _sb.BeginElement(PdfIllustrationElementTag.Figure, alt, img.Rect);       // a Figure structure element, BBox = the painted rectangle
                drawSpans(i, i + 1);
                _sb.End();
                run = i + 1;
            }
        }
        // The stretch after the last link or picture, if any, is still drawn.
        if (run < to) DrawRuns(lb, run, to, drawSpans);
    }

    /// <summary>Drawing one stretch of a line: hyphenation pieces get their own span, and runs in
    /// a language other than the document's are tagged with that language.</summary>
    private void DrawRuns(LineBox lb, int from, int to, Action<int, int> drawSpans)
    {
        var spans = lb.Line.Spans;
        int i = from;
        while (i < to)
        {
            if (spans[i].Start == -2)
            {
                // A hyphen added by line breaking: the graphic keeps it, the tagged layer reads
                // it as a soft hyphen.
                _sb.BeginElement(PdfInlineLevelElementTag.Span);
                // If the current element cannot be read, the span keeps no ActualText and drawing
                // goes on.
                try { ((PdfDictionary)_sb.CurrentStructureElement).Elements["/ActualText"] = new PdfString("\u00AD", PdfStringEncoding.Unicode); }
                catch { }
                drawSpans(i, i + 1);
                _sb.End();
                i++;
                continue;
            }
            string? lang = LangOf(spans[i].Format);
            int j = i + 1;
            while (j < to && spans[j].Start != -2 && string.Equals(LangOf(spans[j].Format), lang, StringComparison.OrdinalIgnoreCase)) j++;
            if (lang is null) { drawSpans(i, j); }
            else
            {
                _sb.BeginElement(PdfInlineLevelElementTag.Span);
                _sb.SetLanguage(lang);
                drawSpans(i, j);
                _sb.End();
            }
            i = j;
        }
    }

    private string? LangOf(ResolvedRunFormat f)
    {
        string? l = f.Language;
        // Null means "no span needed": an empty language, or the document's own in any casing
        // (document "en-GB", run "EN-gb"), draws untagged.
        return l is { Length: > 0 } && !l.Equals(_doc.Info.Language, StringComparison.OrdinalIgnoreCase) ? l : null;
    }

    /// <summary>Makes the open path match what should be open: the longest shared branch stays,
    /// whatever differs closes and reopens - a new line is a new paragraph, a new row or item.</summary>
    private void Reconcile(List<Frame> path)
    {
        // keep is the length of the shared prefix: with [Table, TR r1, TD c1, P] open and [Table,
        // TR r1, TD c2, P] wanted, keep = 2, so P and TD c1 close and TD c2 and P open.
        int keep = 0;
        while (keep < _open.Count && keep < path.Count
            && _open[keep].Kind == path[keep].Kind && Equals(_open[keep].Key, path[keep].Key)
            && _open[keep].Level == path[keep].Level) keep++;
        // Close from the innermost outward so every End matches the most recent Begin.
        for (int k = _open.Count - 1; k >= keep; k--)
        {
            if (_open[k].Kind == Kind.TR && _open[k].Key is TableRow closing)
                EmitMissingCells(closing, null);            // cells of the row not reached: empty, in place
            _sb.End();
            _open.RemoveAt(k);
            _openElements.RemoveAt(k);
        }
        for (int k = keep; k < path.Count; k++)
        {
            // The outermost element open before this frame begins; it becomes the anchor for an
            // aside. With nothing open there is none, and the aside is not recorded for moving.
            var parent = _openElements.Count > 0 ? _openElements[0] : null;
            // Only a cell directly under its row fills in the cells before it.
            if ((path[k].Kind == Kind.TD || path[k].Kind == Kind.TH) && k > 0
                && path[k - 1].Key is TableRow row && path[k].Key is TableCell cell)
                EmitMissingCells(row, cell);                // earlier cells not yet emitted: empty, in place
            Begin(path[k]);
            _open.Add(path[k]);
            PdfStructureElement? el = null;
            // Null is stored even when the element cannot be read, so _openElements stays
            // index-aligned with _open.
            try { el = _sb.CurrentStructureElement; } catch { }
            _openElements.Add(el);
            if (path[k].Kind == Kind.Aside && el is not null && parent is not null)
                _asides.Add((el, parent));
            // A cell that continues on the next page reopens as a sibling of its first part, with
            // the same key: joined back up at the end, where the first part is known for good.
            if (el is not null && CellOf(path, k) is { } simple)
            {
                var key = (simple, path[k].Kind, path[k].Key, path[k].Level);
                // The first element opened for a key stays the first for good; every later
                // reopening is queued to join it.
                if (_firstInCell.TryGetValue(key, out var first)) _continuations.Add((first, el));
                else _firstInCell[key] = el;
            }
        }
    }

    /// <summary>Emits, empty and in their order, the cells of the row before <paramref name="upTo"/>
    /// (or all of them) that have not been emitted yet.</summary>
    private void EmitMissingCells(TableRow row, TableCell? upTo)
    {
        foreach (var cell in row.Cells)
        {
            // Cells from upTo onward are left alone; they are emitted when reached or when the row
            // closes.
            if (ReferenceEquals(cell, upTo)) break;
            if (_emittedCells.Contains(cell)) continue;
            BeginCell(row.IsHeader, cell); _sb.End();
        }
    }

    private void BeginCell(bool header, TableCell cell)
    {
        _sb.BeginElement(header ? PdfBlockLevelElementTag.TH : PdfBlockLevelElementTag.TD);
        _emittedCells.Add(cell);
        // Plain data cells spanning one column need no attribute dictionary; headers and spanning
        // cells get one owned by /Table.
        if (!header && cell.GridSpan <= 1) return;
        // Header scope and column span go in the element's attribute dictionary.
        try
        {
            var se = _sb.CurrentStructureElement;
            var a = new PdfDictionary(se.Owner);
            a.Elements.SetName("/O", "/Table");
            // Every header cell is scoped to its column.
            if (header) a.Elements.SetName("/Scope", "/Column");
            if (cell.GridSpan > 1) a.Elements.SetInteger("/ColSpan", cell.GridSpan);
            se.Elements["/A"] = a;
        }
        catch { }
    }

    private void Begin(Frame f)
    {
        switch (f.Kind)
        {
            // Levels above 5, and 0 or below, all become H6.
            case Kind.H: _sb.BeginElement(f.Level switch { 1 => PdfBlockLevelElementTag.H1, 2 => PdfBlockLevelElementTag.H2, 3 => PdfBlockLevelElementTag.H3, 4 => PdfBlockLevelElementTag.H4, 5 => PdfBlockLevelElementTag.H5, _ => PdfBlockLevelElementTag.H6 }); break;
            case Kind.Table: _sb.BeginElement(PdfBlockLevelElementTag.Table); break;
            case Kind.TR: _sb.BeginElement(PdfBlockLevelElementTag.TR); break;
            case Kind.TD: BeginCell(false, (TableCell)f.Key); break;
            case Kind.TH: BeginCell(true, (TableCell)f.Key); break;
            case Kind.L: _sb.BeginElement(PdfBlockLevelElementTag.L); break;
            case Kind.LI: _sb.BeginElement(PdfBlockLevelElementTag.LI); break;
            case Kind.Lbl: _sb.BeginElement(PdfBlockLevelElementTag.Lbl); break;
            case Kind.LBody: _sb.BeginElement(PdfBlockLevelElementTag.LBody); break;
            case Kind.P: _sb.BeginElement(PdfBlockLevelElementTag.P); break;
            case Kind.TOC: _sb.BeginElement(PdfGroupingElementTag.TableOfContents); break;
            case Kind.TOCI: _sb.BeginElement(PdfGroupingElementTag.TableOfContentsItem); break;
            case Kind.Aside: _sb.BeginElement(PdfBlockLevelElementTag.P); break;
        }
    }

    /// <summary>Ends the marked content still open on the page.</summary>
    public void EndPage() => _sb.EndMarkedContentsWithId();

    /// <summary>End of document: warns about undescribed pictures, closes the open path, joins
    /// continued cells and moves asides into place.</summary>
    public void EndDocument()
    {
        if (_undescribed > 0)
            _warnings.Add(L.Tn(_undescribed,
                "{0} picture has no description; the tagged PDF carries the placeholder alternative text \"Picture\" for it. Give the picture a description (select it, then Format ▸ Picture…), or mark it decorative there if it says nothing.",
                "{0} pictures have no description; the tagged PDF carries the placeholder alternative text \"Picture\" for each. Give each a description (Review ▸ Picture Descriptions… lists them all), or mark it decorative if it says nothing."));

        // Same closing as in Reconcile: innermost first, and an open row is completed with empty
        // cells before it ends.
        for (int i = _open.Count - 1; i >= 0; i--)
        {
            if (_open[i].Kind == Kind.TR && _open[i].Key is TableRow row) EmitMissingCells(row, null);
            _sb.End();
        }
        _open.Clear(); _openElements.Clear();
        // Both steps rewrite /K and /P of finished elements, so they run only after everything is
        // closed.
        MergeContinuations();
        LiftAsides();
    }

    /// <summary>Footnotes and text boxes are opened inside the element that was open when they
    /// were met. Each moves out to sit right after the outermost element open at that time, in the
    /// order they were met.</summary>
    private void LiftAsides()
    {
        // Counts asides already placed after each anchor, so the second goes after the first: ti +
        // 1, then ti + 2.
        var already = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        foreach (var (aside, top) in _asides)
        {
            try
            {
                // When the aside's parent and the anchor's parent are the same dictionary, it is
                // left where it is.
                if (aside.Elements.GetDictionary("/P") is not { } from || top.Elements.GetDictionary("/P") is not { } to || ReferenceEquals(from, to)) continue;
                var wkids = KidsOf(from);
                int wi = wkids.FindIndex(k => ReferenceEquals(Resolve(k), aside));
                if (wi < 0) continue;
                wkids.RemoveAt(wi); SetKids(from, wkids);
                var tkids = KidsOf(to);
                int ti = tkids.FindIndex(k => ReferenceEquals(Resolve(k), top));
                if (ti < 0) continue;
                already.TryGetValue((PdfDictionary)top, out int n);
                // Clamped to the end of the kids; the aside goes in by reference when it is
                // indirect.
                tkids.Insert(Math.Min(tkids.Count, ti + 1 + n), aside.Reference ?? (PdfItem)aside);
                already[(PdfDictionary)top] = n + 1;
                SetKids(to, tkids);
                // The aside's /P follows it to its new parent.
                if (to.Reference is { } tr) aside.Elements.SetReference("/P", tr); else aside.Elements["/P"] = to;
            }
            catch (Exception ex) { _warnings.Add(L.T("A footnote or text box could not be placed beside the paragraph it interrupted in the tagged structure: {0}", ex.Message)); }
        }
        _asides.Clear();
    }

    private static object? CellOf(List<Frame> path, int i)
    {
        // The search starts at frame i itself, so a TD or TH frame is its own cell.
        for (int k = i; k >= 0; k--) if (path[k].Kind is Kind.TD or Kind.TH) return path[k].Key;
        return null;
    }

    /// <summary>Joins each cell continuation to its first part, now the page order is final:
    /// the continuation leaves its parent, its children move to the first part (marked-content
    /// ids as references with their page), and the parent tree points at the first part.</summary>
    private void MergeContinuations()
    {
        foreach (var (first, again) in _continuations)
        {
            try
            {
                // An element that is its own first part needs no joining.
                if (ReferenceEquals(first, again)) continue;
                // Out of its own parent.
                if (Resolve(again.Elements["/P"]) is PdfDictionary parent)
                {
                    var pkids = KidsOf(parent);
                    int oi = pkids.FindIndex(k => ReferenceEquals(Resolve(k), again));
                    if (oi >= 0) { pkids.RemoveAt(oi); SetKids(parent, pkids); }
                }
                var kids = KidsOf(first);
                var pg = again.Elements["/Pg"];
                foreach (var k in KidsOf(again))
                {
                    var item = k;
                    // A bare marked-content id is read against the continuation's page; under the
                    // first part, which may lie on another page, it needs an MCR dictionary that
                    // names that page.
                    if (Resolve(k) is PdfInteger mcid)
                    {
                        // Without a page the id cannot be resolved and is dropped.
                        if (pg is null) continue;
                        var d = new PdfDictionary(first.Owner);
                        d.Elements.SetName("/Type", "/MCR");
                        d.Elements["/Pg"] = pg;
                        d.Elements.SetInteger("/MCID", mcid.Value);
                        item = d;
                    }
                    else if (Resolve(k) is PdfDictionary child && child.Elements.ContainsKey("/S"))
                    {
                        if (first.Reference is { } fr) child.Elements.SetReference("/P", fr); else child.Elements["/P"] = first;
                    }
                    kids.Add(item);
                }
                SetKids(first, kids);
                // The continuation, already out of its parent, is left with no kids.
                again.Elements.Remove("/K");
                // Without this the parent tree would still map the moved content to the detached
                // continuation.
                RepointParentTree(again, first);
            }
            catch (Exception ex) { _warnings.Add(L.T("A table cell continued on a later page could not be joined to its first part in the tagged structure: {0}", ex.Message)); }
        }
        _continuations.Clear();
    }

    /// <summary>Every leaf of the parent tree that points at <paramref name="from"/> points at
    /// <paramref name="to"/> instead - by reference where the target is indirect, directly where
    /// it is not.</summary>
    private static void RepointParentTree(PdfDictionary from, PdfDictionary to)
    {
        if (from.Owner.Internals.Catalog.Elements.GetDictionary("/StructTreeRoot") is not { } root) return;
        if (Resolve(root.Elements["/ParentTree"]) is not PdfDictionary tree) return;
        PdfItem toRef = (PdfItem?)to.Reference ?? to;

        void Visit(PdfDictionary node, int depth)
        {
            // Stops recursion on a cyclic or unusually deep tree.
            if (depth > 32) return;
            if (Resolve(node.Elements["/Nums"]) is PdfArray nums)
                for (int i = 1; i < nums.Elements.Count; i += 2)
                {
                    var val = Resolve(nums.Elements[i]);
                    if (val is PdfArray many)                          // one entry per content item of a page
                    {
                        for (int j = 0; j < many.Elements.Count; j++)
                            if (ReferenceEquals(Resolve(many.Elements[j]), from)) many.Elements[j] = toRef;
                    }
                    else if (ReferenceEquals(val, from)) nums.Elements[i] = toRef;
                }
            if (Resolve(node.Elements["/Kids"]) is PdfArray kids)
                foreach (var k in kids.Elements) if (Resolve(k) is PdfDictionary kid) Visit(kid, depth + 1);
        }
        Visit(tree, 0);
    }

    /// <summary>
    /// Unwraps one level of indirection; direct items pass through.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    private static List<PdfItem> KidsOf(PdfDictionary d)
    {
        var list = new List<PdfItem>();
        var kids = d.Elements["/K"];
        if (kids is null) return list;
        var arr = Resolve(kids) as PdfArray;
        if (arr is not null) foreach (var k in arr.Elements) list.Add(k);
        else list.Add(kids);
        return list;
    }

    /// <summary>One kid stays direct; several collapse into an array (PDF/UA allows either).</summary>
    private static void SetKids(PdfDictionary d, List<PdfItem> kids)
    {
        // An empty list becomes an empty array.
        if (kids.Count == 1) { d.Elements["/K"] = kids[0]; return; }
        var arr = new PdfArray(d.Owner);
        foreach (var k in kids) arr.Elements.Add(k);
        d.Elements["/K"] = arr;
    }
}
