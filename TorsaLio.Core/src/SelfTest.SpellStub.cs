/*
 * An in-memory spell checker for tests: tests fill Words with accepted words per language tag,
 * Check reports each letter run missing from that tag's set and logs every requested tag in Asked,
 * and Suggest echoes the word prefixed by the tag's primary language.
 */
using TorsaLio.Spelling;

namespace TorsaLio;

public static partial class SelfTest
{
}

internal sealed class StubSpellChecker : ISpellChecker
{
    public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> Words = new(StringComparer.OrdinalIgnoreCase);
    public readonly System.Collections.Generic.List<string> Asked = [];

    public bool IsAvailable => true;
    public string LanguageTag => "en-US";

    public System.Collections.Generic.IReadOnlyList<SpellingError> Check(string text) => Check(text, "en-US");

    public System.Collections.Generic.IReadOnlyList<SpellingError> Check(string text, string? languageTag)
    {
        // The raw tag is logged, null included, before the fallback below, so tests can see what
        // callers actually passed.
        Asked.Add(languageTag);
        var errors = new System.Collections.Generic.List<SpellingError>();
        // A tag with no loaded set yields no errors at all; a null tag looks up "en-US".
        if (!Words.TryGetValue(languageTag ?? "en-US", out var set)) return errors;
        int i = 0;
        while (i < text.Length)
        {
            // Only letters form words, so "Teh cat's" with set {cat, s} reports just (0, 3,
            // "Teh"), and the apostrophe splits "cat's" into "cat" and "s".
            if (!char.IsLetter(text[i])) { i++; continue; }
            int j = i;
            while (j < text.Length && char.IsLetter(text[j])) j++;
            string w = text[i..j];
            if (!set.Contains(w)) errors.Add(new SpellingError(i, j - i, w));
            i = j;
        }
        return errors;
    }

    /// <summary>
    /// Without a tag the prefix is always "en:".
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Suggest(string word) => ["en:" + word];

    // Tagged by language, so a test can prove the RIGHT dictionary answered: "en:word" is
    // what an English-tagged paragraph's misspelling gets suggested as.
    public System.Collections.Generic.IReadOnlyList<string> Suggest(string word, string? languageTag)
        => [(languageTag ?? "en-US").Split('-')[0] + ":" + word];

    /// <summary>
    /// These leave Words untouched, so Check results depend only on what a test loads.
    /// </summary>
    public void Add(string word) { }
    public void Ignore(string word) { }
}
