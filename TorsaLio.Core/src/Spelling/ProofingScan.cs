using System.Text;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Spelling;

/// <summary>The next misspelling a spelling check stops at: the story and paragraph it is in, and
/// whether the scan had wrapped round to the text before where it began.</summary>
public sealed record ProofHit(StoryKind Kind, EditContext Context, int Paragraph, int Start, int Length,
                              string Word, string? Language, bool Wrapped);

/// <summary>The next punctuation mark a punctuation check stops at.</summary>
public sealed record PunctuationHit(StoryKind Kind, EditContext Context, int Paragraph, PunctuationIssue Issue, bool Wrapped);

/// <summary>
/// Proofing over the whole document: the misspellings of one paragraph (language by language,
/// skipping noProof, hidden, deleted and field-code text), and the walk that finds the next
/// finding after a place through every story, wrapping once round to where the check began.
/// </summary>
public static class ProofingScan
{
    // The product's own names, which no dictionary holds.
    private static readonly string[] HouseNames = { "TorsaLio" };

    /// <summary>Whether a word is one of the product's own names.</summary>
    public static bool IsHouseName(string word) =>
        HouseNames.Any(n => string.Equals(n, word, StringComparison.OrdinalIgnoreCase));

    // Stands in for text that is not checked, so the words either side never join.
    private const char Barrier = '\uFFFC';

    /// <summary>The misspelled words of a paragraph, in order. Each stretch of text is checked in
    /// its own language, where it has one.</summary>
    public static IReadOnlyList<ProofError> Errors(Document doc, Paragraph p, ISpellChecker checker,
                                                   IReadOnlySet<string>? ignored = null)
    {
        var result = new List<ProofError>();
        if (!checker.IsAvailable || p.TocField != null) return result;
        // The table of contents is headings and page numbers already checked where they stand.
        if ((p.StyleId ?? "").StartsWith("TOC", StringComparison.OrdinalIgnoreCase)) return result;

        // The text with excluded characters masked (so offsets stay paragraph offsets), and the
        // language each stretch is in.
        var t = new StringBuilder();
        var segments = new List<(int start, string? lang)>();
        foreach (var r in p.Runs)
        {
            var text = r.PlainText;
            string? lang = null;
            bool skip = r.Kind != RunKind.Text || r.IsFieldCode || r.Revision == RevisionKind.Deleted;
            if (r.Kind == RunKind.Text)
            {
                var f = doc.ResolvedRunFormat(p, r.Format).Resolve();
                lang = f.Language is { Length: > 0 } l ? l : null;
                skip |= f.NoProof || f.Hidden;
            }
            if (segments.Count == 0 || segments[^1].lang != lang) segments.Add((t.Length, lang));
            if (skip) t.Append(r.Kind is RunKind.Tab or RunKind.LineBreak ? ' ' : Barrier, text.Length);
            else t.Append(text);
        }
        var s = t.ToString();
        for (int i = 0; i < segments.Count; i++)
        {
            int from = segments[i].start, to = i + 1 < segments.Count ? segments[i + 1].start : s.Length;
            if (to <= from) continue;
            var piece = s[from..to];
            if (string.IsNullOrWhiteSpace(piece.Replace(Barrier, ' '))) continue;
            var lang = segments[i].lang;
            var found = lang is null ? checker.Check(piece) : checker.Check(piece, lang);
            foreach (var e in found)
            {
                if (e.Word.Contains(Barrier)) continue;
                if (ignored is not null && ignored.Contains(e.Word)) continue;
                if (IsHouseName(e.Word)) continue;
                result.Add(new ProofError(from + e.Start, e.Length, e.Word, lang));
            }
        }
        return result;
    }

    /// <summary>The next misspelling at or after <paramref name="pos"/> in the story
    /// <paramref name="from"/>, through the later stories, then wrapping to the start and stopping
    /// at the origin; null when there is none.</summary>
    public static ProofHit? Next(Document doc, ISpellChecker checker, IReadOnlySet<string>? ignored,
                                 EditContext? from, DocPosition pos, EditContext origin, DocPosition originPos, bool wrapped)
        => Walk<ProofError>(doc, from, pos, origin, originPos, wrapped,
               p => Errors(doc, p, checker, ignored), e => e.Start)
           is var (kind, ctx, pi, e, w) ? new ProofHit(kind, ctx, pi, e.Start, e.Length, e.Word, e.Language, w) : null;

    /// <summary>
    /// The walk behind every proofing check: the first item (by its start offset) at or after
    /// the place given, story by story in document order. Past the last story it wraps once to
    /// the first, marking the finding as wrapped, and ends before the origin. A scan that has
    /// already wrapped (<paramref name="wrapped"/>) does not wrap again.
    /// </summary>
    public static (StoryKind Kind, EditContext Context, int Paragraph, T Item, bool Wrapped)? Walk<T>(
        Document doc, EditContext? from, DocPosition pos, EditContext origin, DocPosition originPos, bool wrapped,
        Func<Paragraph, IEnumerable<T>> items, Func<T, int> start)
    {
        var stories = doc.Stories().Where(st => st.Paragraphs.Count > 0).ToList();
        if (stories.Count == 0) return null;
        int startStory = stories.FindIndex(st => st.Context.Equals(from ?? EditContext.Body));
        if (startStory < 0) { startStory = 0; pos = new DocPosition(0, 0); }
        int originStory = stories.FindIndex(st => st.Context.Equals(origin));

        // Is a place (story, paragraph, offset) at or past the origin? Only asked once wrapped.
        bool AtOrPastOrigin(int si, int pi, int offset) =>
            originStory >= 0 && (si > originStory || si == originStory
                && (pi > originPos.Paragraph || pi == originPos.Paragraph && offset >= originPos.Offset));

        int si0 = startStory, pi0 = pos.Paragraph, off0 = pos.Offset;
        bool isWrapped = wrapped;
        while (true)
        {
            for (int si = si0; si < stories.Count; si++)
            {
                var st = stories[si];
                for (int pi = si == si0 ? Math.Max(0, pi0) : 0; pi < st.Paragraphs.Count; pi++)
                {
                    if (isWrapped && AtOrPastOrigin(si, pi, 0) && !(si == originStory && pi == originPos.Paragraph))
                        return null;
                    int min = si == si0 && pi == pi0 ? off0 : 0;
                    foreach (var item in items(st.Paragraphs[pi]).OrderBy(start))
                    {
                        int at = start(item);
                        if (at < min) continue;
                        if (isWrapped && AtOrPastOrigin(si, pi, at)) return null;
                        return (st.Kind, st.Context, pi, item, isWrapped);
                    }
                }
            }
            // The end of the document: wrap once to the start, unless already round.
            if (isWrapped) return null;
            isWrapped = true;
            si0 = 0; pi0 = 0; off0 = 0;
        }
    }
}
