using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// What the clipboard holds inside the app: the copied paragraphs with their named styles, the document they came from, and
/// the complete copied text as the fallback for a paste that cannot take the paragraphs and for a copy to outside the app.
/// </summary>
public sealed class ClipContent
{
    /// <summary>The copied paragraphs, in order, as detached clones (their table moves ride along on each paragraph's
    /// <c>TableBefore</c>). Cloned again on every paste, so one copy can be pasted any number of times.</summary>
    public required List<Paragraph> Paragraphs { get; init; }

    /// <summary>The copied paragraphs' named styles clone-deep: a clip may carry a style the destination
    /// has no place for, and <see cref="DocumentStore.Paste"/> merges what's missing in.</summary>
    public required StyleSheet Styles { get; init; }

    /// <summary>The document the copy came from, or <c>null</c> when there is none worth keeping.</summary>
    public Document? Origin { get; init; }

    /// <summary>The copied text in its display form, tabs and all; the system clipboard gets the same string as its plain
    /// text so a paste OUTSIDE the app still sends the text.</summary>
    public required string Text { get; init; }

    /// <summary>A reader-side copy. There is no origin worth keeping.</summary>
    public static ClipContent FromReader(Document read, IEnumerable<Paragraph> paras, string text)
        => new() { Paragraphs = paras.ToList(), Styles = read.Styles, Origin = null, Text = text };
}
