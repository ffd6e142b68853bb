namespace TorsaLio.Spelling;

/// <summary>One matched punctuation-rule range in paragraph text, half-open <c>[Start, Start + Length)</c>.</summary>
/// <param name="Rule">Rule id.</param>
/// <param name="Message">Short description.</param>
/// <param name="Replacement">The suggested corrected text over the range, or <c>null</c> if there is no single fix.</param>
/// <param name="IgnoreKey">Exclusion key for the flagged text.</param>
public readonly record struct PunctuationIssue(int Start, int Length, string Rule, string Message, string? Replacement, string IgnoreKey);
