namespace TorsaLio.Spelling;

/// <summary>A character range with a misspelled word, within the checked text.</summary>
public readonly record struct SpellingError(int Start, int Length, string Word);

/// <summary>
/// Spell checking, kept behind an interface so the engine can be swapped.
/// </summary>
public interface ISpellChecker
{
    /// <summary>True when some dictionary is loaded.</summary>
    bool IsAvailable { get; }

    /// <summary>The language tag of the active dictionary ("" when none).</summary>
    string LanguageTag { get; }

    /// <summary>Misspelled words in the text, in document order.</summary>
    IReadOnlyList<SpellingError> Check(string text);

    /// <summary>Suggestions for a misspelling; empty when the engine has none.</summary>
    IReadOnlyList<string> Suggest(string word);

    /// <summary>Adds a word to the personal dictionary, so it is accepted from now on.</summary>
    void Add(string word);

    /// <summary>Accepts a word for this session only.</summary>
    void Ignore(string word);

    /// <summary>Checks text in the given language. Engines with one dictionary ignore the tag,
    /// the default below.</summary>
    IReadOnlyList<SpellingError> Check(string text, string languageTag) => Check(text);

    /// <summary>Suggestions for a word known to be in the given language.</summary>
    IReadOnlyList<string> Suggest(string word, string languageTag) => Suggest(word);
}

/// <summary>No dictionary: nothing is flagged. The safe default when no dictionary file is found.</summary>
public sealed class NullSpellChecker : ISpellChecker
{
    public bool IsAvailable => false;
    public string LanguageTag => "";
    /// <summary>
    /// Empty rather than null, so callers treat a missing dictionary like text with no
    /// misspellings.
    /// </summary>
    public IReadOnlyList<SpellingError> Check(string text) => Array.Empty<SpellingError>();
    public IReadOnlyList<string> Suggest(string word) => Array.Empty<string>();
    /// <summary>
    /// Nothing keeps these words, so Add and Ignore have no later effect.
    /// </summary>
    public void Add(string word) { }
    public void Ignore(string word) { }
}

/// <summary>Personal-dictionary words an engine can list and replace wholesale.</summary>
public interface IPersonalWords
{
    IReadOnlyList<string> PersonalWords { get; }
    /// <summary>
    /// The given words become the whole list; entries not among them are removed.
    /// </summary>
    void ReplacePersonalWords(IEnumerable<string> words);
}
