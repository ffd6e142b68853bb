namespace TorsaLio.Spelling;

/// <summary>
/// A misspelling in a paragraph: its offset and length in the paragraph's text, the word, and
/// the language tag it was checked in (null where the checker's own).
/// </summary>
public readonly record struct ProofError(int Start, int Length, string Word, string? Language = null);
