using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>
    /// Each paragraph of an editable band (a note, a header or a footer) with the band's list,
    /// read afresh from the document, so the view can tell which lines it may enter.
    /// </summary>
    public Dictionary<Paragraph, List<Paragraph>> BandOfParagraph
    {
        get
        {
            var map = new Dictionary<Paragraph, List<Paragraph>>(ReferenceEqualityComparer.Instance);
            foreach (var story in Document.Stories())
                if (story.Context.Band is { } band)
                    foreach (var p in band) map[p] = band;
            return map;
        }
    }

    /// <summary>
    /// Tools ▸ Clean Hidden Characters: invisible characters taken out of the text of every story
    /// (spaces, soft hyphens and joiners stay as typed), one undo step. Says what it changed.
    /// </summary>
    public SanitizeReport CleanDocument()
    {
        int invisible = 0, spaces = 0, lines = 0, soft = 0;
        ApplyDocumentWide(doc =>
        {
            foreach (var story in doc.Stories())
                foreach (var p in story.Paragraphs)
                {
                    int at = 0;
                    bool changed = false;
                    foreach (var run in p.Runs)
                    {
                        int length = run.Length;
                        if (run.Kind == RunKind.Text && TextSanitizer.NeedsCleaning(run.Text))
                        {
                            var (clean, report) = TextSanitizer.Clean(run.Text, TextSanitizer.Options.Document);
                            invisible += report.InvisibleRemoved; spaces += report.SpacesNormalized;
                            lines += report.LineEndingsNormalized; soft += report.SoftHyphensRemoved;
                            if (clean != run.Text)
                            {
                                int delta = clean.Length - run.Text.Length;
                                run.Text = clean;
                                changed = true;
                                // Bookmarks after the run move with the text.
                                if (p.Bookmarks != null)
                                    foreach (var b in p.Bookmarks)
                                        if (b.Offset >= at + length) b.Offset = Math.Max(at, b.Offset + delta);
                                length = run.Length;
                            }
                        }
                        at += length;
                    }
                    if (changed)
                    {
                        p.Normalize();
                        p.Touch();
                    }
                }
        });
        var result = new SanitizeReport(invisible, spaces, lines, soft);
        // Nothing cleaned leaves no empty step to undo.
        if (!result.ChangedAnything) Undo();
        else
        {
            Selection.Anchor = Clamp(Selection.Anchor);
            Selection.Active = Clamp(Selection.Active);
        }
        return result;
    }

    /// <summary>
    /// Drag and drop of the selected text: moved (or, with <paramref name="copy"/>, copied) to a
    /// position in a story, which may be another one than the selection's. A drop inside the
    /// selection itself does nothing. False when nothing moved.
    /// </summary>
    public bool MoveSelectionTo(EditContext target, DocPosition at, bool copy)
    {
        if (Selection.IsEmpty) return false;
        var s = Selection.Start;
        var e = Selection.End;
        bool sameStory = target.Cell == Cell && target.Band == Band;
        if (sameStory && at >= s && at <= e) return false;
        var pieces = CopyParagraphs();
        if (pieces.Count == 0) return false;
        if (!copy)
        {
            DeleteSelection();
            // Removed text ahead of the drop point in the same story moves the point back with it;
            // under track changes the text stays (struck through), so nothing moves.
            if (sameStory && !TrackChanges && at > e)
            {
                at = at.Paragraph == e.Paragraph
                    ? new DocPosition(s.Paragraph, s.Offset + (at.Offset - e.Offset))
                    : new DocPosition(at.Paragraph - (e.Paragraph - s.Paragraph), at.Offset);
            }
        }
        SetCaret(target, at);
        PasteParagraphs(pieces);
        // The dropped words stay selected, so they can be dragged on or formatted at once.
        Selection.Anchor = at;
        return true;
    }
}
