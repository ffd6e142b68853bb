/*
 * Finds punctuation issues across a document's stories: Next passes a per-paragraph issue source
 * and an offset key to the shared ProofingScan walk and wraps its tuple as a PunctuationHit, while
 * All lists every issue by story and paragraph in start order.
 */
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Spelling;

/// <summary>Walks the document for the next paragraph <see cref="PunctuationIssue"/> after the caret, and flattens them all, over the <see cref="ProofingScan"/> engine.</summary>
public static class PunctuationScan
{
    /// <summary>
    /// When Walk returns null, the deconstruction pattern fails and Next returns null.
    /// </summary>
    public static PunctuationHit? Next(Document doc, IReadOnlySet<string>? ignored, string? fallbackLanguage, EditContext? from, DocPosition pos, EditContext origin, DocPosition originPos, bool wrapped) =>
        ProofingScan.Walk<PunctuationIssue>(doc, from, pos, origin, originPos, wrapped,
            p => PunctuationCheck.Issues(doc, p, ignored, fallbackLanguage), i => i.Start)
        is var (kind, ctx, pi, i, w) ? new PunctuationHit(kind, ctx, pi, i, w) : null;

    /// <summary>
    /// Results are lazy, so checks run only as the caller enumerates; ParaIndex restarts at zero in
    /// each story.
    /// </summary>
    public static IEnumerable<(StoryKind Kind, int ParaIndex, PunctuationIssue Issue)> All(Document doc, IReadOnlySet<string>? ignored = null, string? fallbackLanguage = null)
    {
        foreach (var story in doc.Stories())
            for (int pi = 0; pi < story.Paragraphs.Count; pi++)
                foreach (var c in PunctuationCheck.Issues(doc, story.Paragraphs[pi], ignored, fallbackLanguage).OrderBy(i => i.Start)) yield return (story.Kind, pi, c);
    }
}
