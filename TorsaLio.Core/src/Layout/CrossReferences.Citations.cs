using TorsaLio.Citations;
using TorsaLio.Model;

namespace TorsaLio.Layout;

public static partial class CrossReferences
{
    /// <summary>
    /// Every live <c>CITATION</c> field's text, resolved in one call in story order so the
    /// processor sees repeats; the styled pieces of each go to <see cref="_citationPieces"/>.
    /// A citation inside a footnote carries that note's number, any other carries 0.
    /// </summary>
    private static Dictionary<FieldSpan, string> CitationResults(Document doc, List<Story> stories)
    {
        var fields = new List<(FieldSpan Field, int Note)>();
        var footnotes = doc.NotesInOrder(false);
        foreach (var story in stories)
        {
            int note = 0;
            if (story.Kind == StoryKind.Note)
            {
                int at = footnotes.FindIndex(n => ReferenceEquals(n.Paragraphs, story.Paragraphs));
                // Endnotes are not numbered in the footnote sequence.
                note = at >= 0 ? at + 1 : 0;
            }
            foreach (var paragraph in story.Paragraphs)
            {
                FieldSpan? last = null;
                foreach (var r in paragraph.Runs)
                {
                    // Consecutive runs of one field add it once; runs showing the code never count.
                    if (r.InField is not { } f || ReferenceEquals(f, last) || r.IsFieldCode) continue;
                    last = f;
                    if (!f.Locked && FieldSpan.IsLive(f.Instruction) && CitationFields.IsCitation(f.Instruction))
                        fields.Add((f, note));
                }
            }
        }
        _citationPieces = new Dictionary<FieldSpan, List<(string Text, string Styles)>>(ReferenceEqualityComparer.Instance);
        return CitationFields.Resolve(doc, fields, _citationPieces);
    }
}
