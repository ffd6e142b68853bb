namespace TorsaLio.Layout;

/// <summary>
/// A span's text as it reads in its line. A span that does not end in a space is given one
/// where the next text span in its line begins past a gap after it, or where either of the two
/// holds no position in the paragraph's text, so that read alone the two do not run together.
/// </summary>
public static class StreamText
{
    /// <summary>The gap between two spans, in points, past which a space stands between them.</summary>
    private const double Gap = 0.6;

    /// <summary>The start of a span that holds no position in the paragraph's text; such a span
    /// is read as it stands.</summary>
    public const int HyphenSpan = -2;

    /// <summary>The span's text, with a space put back where the next text span in its own line
    /// stands apart from it.</summary>
    public static string Of(System.Collections.Generic.IReadOnlyList<PositionedSpan> spans, int index)
    {
        PositionedSpan span = spans[index];
        // A span that is not text, or that already ends in a space, reads as it stands.
        if (span.Kind != TorsaLio.Model.RunKind.Text
            || span.Text.Length == 0 || char.IsWhiteSpace(span.Text[^1]))
            return span.Text;
        // A span that holds no position in the paragraph's text reads as it stands, whatever
        // follows it.
        if (span.Start == HyphenSpan) return span.Text;

        // The nearest text span that begins at or after this one's end.
        double end = span.X + span.Width;
        // Scans every span in the line rather than only the next index, because spans need not be
        // stored in left-to-right order.
        PositionedSpan? next = null;
        for (int k = 0; k < spans.Count; k++)
        {
            PositionedSpan candidate = spans[k];
            // The 0.01 tolerance still counts a span that starts a rounding error before this
            // one's end as following it.
            if (k == index
                || candidate.Kind != TorsaLio.Model.RunKind.Text
                || candidate.Text.Length == 0
                || candidate.X < end - 0.01) continue;
            if (next is null || candidate.X < next.X) next = candidate;
        }

        if (next is null) return span.Text;
        if (next.Start == HyphenSpan) return span.Text;
        // With the span ending at 100 and the next starting at 100.8, the 0.8 gap exceeds 0.6, so
        // a space is added. Any other negative start also adds one.
        if (next.X - end > Gap || span.Start < 0 || next.Start < 0)
            return span.Text + " ";
        return span.Text;
    }
}
