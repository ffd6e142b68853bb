using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>
    /// Every place of one kind, in document order, keyed the way <see cref="CaretOrder"/> keys the
    /// caret: a body place by (paragraph, offset), a table by its carrying paragraph less a half.
    /// Pages and lines come from the layout; everything else from the body's content.
    /// </summary>
    private List<GoToPlace> GoToPlaces(GoToTarget what, DocumentLayout layout)
    {
        var a = new Composed { body = Document.Paragraphs };
        var body = a.body;
        var places = new List<GoToPlace>();
        switch (what)
        {
            case GoToTarget.Page:
            {
                var tables = TableParagraphs();
                // One place per page, so the ordinal is the page's index. A page without text (a
                // blank page before a recto start) takes the place of the page after it.
                int waiting = 0;
                foreach (var page in layout.Pages)
                {
                    var first = page.Lines.FirstOrDefault(l => l.IsCell || (!l.IsBand && !l.IsFrame && l.ParagraphIndex >= 0));
                    if (first == null) { waiting++; continue; }
                    GoToPlace place;
                    if (first.Cell is { } cell && tables.TryGetValue(cell, out var host))
                        place = new GoToPlace(new EditContext(cell, null), new DocPosition(first.CellParagraphIndex, first.Line.Start),
                            host - 0.5, first.CellParagraphIndex * 100000d + first.Line.Start);
                    else if (first.IsCell) continue;
                    else place = PlaceInBody(first.ParagraphIndex, first.Line.Start, ref a);
                    for (; waiting > 0; waiting--) places.Add(place);
                    places.Add(place);
                }
                return places;
            }
            case GoToTarget.Line:
                foreach (var page in layout.Pages)
                    foreach (var l in page.Lines)
                        if (!l.IsCell && !l.IsBand && !l.IsFrame && l.ParagraphIndex >= 0 && l.ParagraphIndex < body.Count)
                            places.Add(PlaceInBody(l.ParagraphIndex, l.Line.Start, ref a));
                break;
            case GoToTarget.Section:
                places.Add(PlaceInBody(0, 0, ref a));
                for (int i = 0; i + 1 < body.Count; i++)
                    if (body[i].SectionEnd != null) places.Add(PlaceInBody(i + 1, 0, ref a));
                break;
            case GoToTarget.Table:
                for (int i = 0; i < body.Count; i++)
                    if (body[i].TableBefore is { Rows.Count: > 0 } t && t.Rows[0].Cells.Count > 0)
                        places.Add(new GoToPlace(new EditContext(t.Rows[0].Cells[0], null), new DocPosition(0, 0), i - 0.5, 0));
                break;
            case GoToTarget.Heading:
                for (int i = 0; i < body.Count; i++)
                    if (Document.Styles.OutlineLevel(body[i].StyleId) > 0) places.Add(PlaceInBody(i, 0, ref a));
                break;
            case GoToTarget.Bookmark:
                for (int i = 0; i < body.Count; i++)
                    foreach (var m in body[i].BookmarkMarks.Where(m => m.IsStart).OrderBy(m => m.Offset))
                        places.Add(PlaceInBody(i, m.Offset, ref a));
                break;
            default:
            {
                // Comments, notes, fields and graphics: each run that begins one.
                var seenComments = new HashSet<int>();
                var seenFields = new HashSet<FieldSpan>(ReferenceEqualityComparer.Instance);
                for (int i = 0; i < body.Count; i++)
                {
                    var p = body[i];
                    if (what == GoToTarget.Field && p.TocField != null) places.Add(PlaceInBody(i, 0, ref a));
                    if (what == GoToTarget.Graphic && p.Frames.Any(f => f.Kind == FrameKind.Picture))
                        places.Add(PlaceInBody(i, 0, ref a));
                    int at = 0;
                    foreach (var r in p.Runs)
                    {
                        bool starts = what switch
                        {
                            GoToTarget.Comment => r.CommentIds is { Count: > 0 } ids && ids.Aggregate(false, (any, id) => seenComments.Add(id) || any),
                            GoToTarget.Footnote => r.Kind == RunKind.FootnoteRef && r.Note is { IsEndnote: false },
                            GoToTarget.Endnote => r.Kind == RunKind.FootnoteRef && r.Note is { IsEndnote: true },
                            GoToTarget.Field => r.Kind == RunKind.Field || (r.InField is { } f && seenFields.Add(Outermost(f))),
                            GoToTarget.Graphic => r.Kind == RunKind.Image,
                            _ => false,
                        };
                        if (starts) places.Add(PlaceInBody(i, at, ref a));
                        at += r.Length;
                    }
                }
                break;
            }
        }
        // A stable sort: places at the same spot keep the order they were found in.
        return places.OrderBy(p => p.Major).ThenBy(p => p.Minor).ToList();
    }

    /// <summary>
    /// Every hit of a plain search in every story, in story order (the body first), for a list
    /// of results. With <paramref name="wrap"/> the list starts at the first hit at or after the
    /// caret and wraps round to the ones before it.
    /// </summary>
    public List<FoundHit> FindAll(string needle, bool caseSensitive, bool matchWhole, bool wrap)
    {
        LastSearchSkipped = 0;
        var hits = new List<FoundHit>();
        if (Compile(needle, caseSensitive, matchWhole, false) is not { } spec) return hits;
        int first = -1;
        foreach (var story in Document.Stories().Where(s => s.Paragraphs.Count > 0))
        {
            bool here = ReferenceEquals(story.Paragraphs, Paragraphs);
            var from = new DocPosition(0, 0);
            while (from.Paragraph < story.Paragraphs.Count && FindIn(story.Paragraphs, spec, from, null, false) is { } hit)
            {
                if (here && first < 0 && hit.Start >= Selection.Start) first = hits.Count;
                hits.Add(new FoundHit(story.Context, hit.Start, hit.End, story.Kind, story.Anchor));
                from = hit.End;
            }
        }
        if (wrap && first > 0) hits = hits.Skip(first).Concat(hits.Take(first)).ToList();
        return hits;
    }

    /// <summary>Brings a style the pasted text names, with the chain it rests on, from the source sheet.</summary>
    private void ImportStyle(string? id, StyleSheet from, ref bool changed)
    {
        var a = new BringInStyles { from = from, changed = changed };
        BringIn(id, ref a);
        changed = a.changed;
    }
}
