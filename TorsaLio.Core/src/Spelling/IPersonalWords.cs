namespace TorsaLio.Spelling;

/// <summary>
/// A spell checker's per-document vocabulary.
/// </summary>
public interface IPersonalWords
{
    /// <summary>
    /// This view is read-only; the interface changes the list only by replacing it whole.
    /// </summary>
    IReadOnlyList<string> PersonalWords { get; }

    /// <summary>Replace the whole list.</summary>
    void ReplacePersonalWords(IEnumerable<string> words);
}
