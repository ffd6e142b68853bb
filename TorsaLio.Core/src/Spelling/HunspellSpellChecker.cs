using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace TorsaLio.Spelling;

/// <summary>
/// Spell checking via WeCantSpell.Hunspell: the dictionary found in the dictionary folders,
/// the personal word list and the language's addition lists, run over the words of the text.
/// Dictionaries for other languages are loaded on first use.
/// </summary>
public sealed class HunspellSpellChecker : ISpellChecker, IPersonalWords
{
    static HunspellSpellChecker()
    {
        // Dictionaries in the legacy 8-bit charsets (ISO-8859-2, Windows-125x, KOI8-R...) need
        // .NET's extra encodings registered before anything reads them.
        try { System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    private readonly WordList? _words;
    /// <summary>
    /// Personal and ignored words compare without regard to case.
    /// </summary>
    private readonly HashSet<string> _personal = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ignored = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds null for tags whose dictionary was missing or failed to load.
    /// </summary>
    private readonly Dictionary<string, WordList?> _byTag = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the loaded WordList, so each dictionary sees only its own language's additions.
    /// </summary>
    private readonly Dictionary<WordList, HashSet<string>> _additions = new();
    private readonly string _lang;
    private readonly IReadOnlyList<string> _directories;
    private readonly string _personalPath;

    public HunspellSpellChecker(string languageTag = "en-US", IReadOnlyList<string>? directories = null, string personalDictionary = "")
    {
        RequestedTag = languageTag;
        _lang = languageTag;
        _directories = directories ?? DefaultDirectories();
        _personalPath = personalDictionary == "" ? DefaultPersonalPath() : personalDictionary;
        DictionaryPath = FindDictionary(languageTag, _directories);
        if (DictionaryPath != null)
        {
            // A dictionary that fails to load leaves the checker unavailable rather than throwing.
            try
            {
                _words = WordList.CreateFromFiles(DictionaryPath);
                // The tag comes from the file found: asking for "en" and loading en_GB.dic makes
                // it "en-GB".
                _lang = TagOf(System.IO.Path.GetFileNameWithoutExtension(DictionaryPath), languageTag);
            }
            catch { _words = null; }
            if (_words != null)
            {
                _additions[_words] = LoadAdditions(_lang, _directories);
            }
        }
        foreach (var word in PersonalDictionary.Read(_personalPath)) _personal.Add(word);
    }

    /// <summary>The tag that was asked for, however the dictionary on disk was actually named.</summary>
    public string RequestedTag { get; }

    /// <summary>The .dic on disk the engine loaded, null when none was found.</summary>
    public string? DictionaryPath { get; }


    /// <summary>
    /// A sorted copy: later changes to the words do not show in it.
    /// </summary>
    public IReadOnlyList<string> PersonalWords => _personal.OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToList();

    public void ReplacePersonalWords(IEnumerable<string> words)
    {
        _personal.Clear();
        foreach (var word in words)
        {
            // Blank entries are dropped and the rest trimmed; the set drops duplicates that differ
            // only in case.
            if (!string.IsNullOrWhiteSpace(word)) _personal.Add(word.Trim());
        }
        // The file is rewritten from the whole set, not appended to.
        PersonalDictionary.Write(_personalPath, _personal);
    }

    public bool IsAvailable => _words != null;
    public string LanguageTag => _lang;

    public IReadOnlyList<SpellingError> Check(string text)
    {
        if (_words == null) return Array.Empty<SpellingError>();
        return CheckWith(_words, text);
    }

    public IReadOnlyList<SpellingError> Check(string text, string languageTag)
    {
        // A blank tag, the active tag or the tag first asked for all use the dictionary loaded at
        // construction.
        if (string.IsNullOrWhiteSpace(languageTag) || languageTag.Equals(_lang, StringComparison.OrdinalIgnoreCase)
            || languageTag.Equals(RequestedTag, StringComparison.OrdinalIgnoreCase))
            return Check(text);
        var words = WordsFor(languageTag);
        return words == null ? Array.Empty<SpellingError>() : CheckWith(words, text);
    }

    /// <summary>Where a language's dictionary comes from, loaded on first use.</summary>
    private WordList? WordsFor(string languageTag)
    {
        // A language with no usable dictionary is cached as null, so the folders are not searched
        // again on every check.
        if (_byTag.TryGetValue(languageTag, out var cached)) return cached;
        WordList? words = null;
        string? path = FindDictionary(languageTag, _directories);
        if (path != null)
        {
            try { words = WordList.CreateFromFiles(path); }
            catch { words = null; }
            if (words != null)
                _additions[words] = LoadAdditions(TagOf(System.IO.Path.GetFileNameWithoutExtension(path), languageTag), _directories);
        }
        _byTag[languageTag] = words;
        return words;
    }

    public IReadOnlyList<string> Suggest(string word, string languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag) || languageTag.Equals(_lang, StringComparison.OrdinalIgnoreCase)
            || languageTag.Equals(RequestedTag, StringComparison.OrdinalIgnoreCase))
            return Suggest(word);
        var words = WordsFor(languageTag);
        if (words == null || string.IsNullOrWhiteSpace(word)) return Array.Empty<string>();
        // At most eight suggestions; an engine failure gives none rather than an exception.
        try { return words.Suggest(word.Replace('’', '\'')).Take(8).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private IReadOnlyList<SpellingError> CheckWith(WordList words, string text)
    {
        var errors = new List<SpellingError>();
        if (string.IsNullOrWhiteSpace(text)) return errors;

        foreach (var (start, length) in Words(text))
        {
            var word = text.Substring(start, length);
            // Personal and ignored words match as typed, whatever the case, before any apostrophe
            // is straightened.
            if (_personal.Contains(word) || _ignored.Contains(word)) continue;
            if (IsRight(words, word)) continue;
            // Additions are looked up only in the set loaded with this dictionary.
            if (Added(words, word)) continue;

            // French "l'objet", "d'accord" - the engine knows the bare word, so test the
            // tail: a recognised elision with a right word after it is right.
            if (AfterElision(word) is { } tail && (IsRight(words, tail) || Added(words, tail))) continue;

            // Part of an e-mail address, URL, handle or file name: leave it be.
            if (InAName(text, start, length)) continue;

            // "etc." is a word and a sentence end
            if (start + length < text.Length && text[start + length] == '.'
                && (words.Check(word.Replace('’', '\'') + ".") || Added(words, word + "."))) continue;
            // A hyphenated run of several words.
            if (word.IndexOf('-') > 0 && HyphenPartsRight(words, word)) continue;

            // Only words that every test above turned down are reported, with their place in the
            // text.
            errors.Add(new SpellingError(start, length, word));
        }
        return errors;
    }

    /// <summary>A hyphenated word that is right piecewise: every part is a single letter, a
    /// personal or ignored word, a house name, a dictionary word or an addition.</summary>
    private bool HyphenPartsRight(WordList words, string word)
    {
        // Empty parts from doubled hyphens are dropped: "well--known" is two parts.
        var parts = word.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Unlike the hyphen rule in IsRight, single letters and additions pass here, so "T-shirt"
        // is right when "shirt" is known.
        return parts.Length > 1 && parts.All(p =>
            p.Length == 1 || _personal.Contains(p) || _ignored.Contains(p)
            || ProofingScan.IsHouseName(p)
            || IsRight(words, p) || Added(words, p));
    }

    /// <summary>The words of the dictionary-additions files for a language:
    /// torsalio-additions.txt (any language), torsalio-additions-en.txt (the language's
    /// primary subtag) and torsalio-additions-en_GB.txt (language and region), across the
    /// dictionary folders.</summary>
    public static HashSet<string> LoadAdditions(string languageTag, IReadOnlyList<string> directories)
    {
        var result = new HashSet<string>(StringComparer.Ordinal); // Hunspell lookups are case-sensitive
        // "en_GB" gives "en" and "GB"; for "sr-Latn-RS" the region is the last subtag, "RS".
        var parts = languageTag.Replace('_', '-').Split('-');
        var primary = parts[0].ToLowerInvariant();
        var names = new List<string> { "torsalio-additions.txt", "torsalio-additions-" + primary + ".txt" };
        if (parts.Length > 1) names.Add("torsalio-additions-" + primary + "_" + parts[^1].ToUpperInvariant() + ".txt");
        // Files from every folder are merged into one set, so the same name in two folders adds
        // both lists.
        foreach (var directory in directories)
        {
            foreach (var name in names)
            {
                string path = System.IO.Path.Combine(directory, name);
                try
                {
                    // Curly apostrophes are straightened to match the words looked up; an
                    // unreadable file is skipped.
                    if (System.IO.File.Exists(path))
                        foreach (var word in PersonalDictionary.WordsOfFile(path)) result.Add(word.Replace('’', '\''));
                }
                catch { }
            }
        }
        return result;
    }

    /// <summary>The right part of an elided word - "l'objet" is "objet", "d'accord" "accord" -
    /// or null when this is no elision: one or two letters before the quote, then at least three
    /// characters, or at least two with no lower-case letter among them.</summary>
    internal static string? AfterElision(string word)
    {
        var w = word.Replace('’', '\'').Replace('‘', '\'');
        int quote = w.IndexOf('\'');
        // The quote must come second or third, with only letters before it: "l'objet" has it at 1,
        // "qu'elle" at 2.
        if (quote is 1 or 2 && w[..quote].All(char.IsLetter))
        {
            var after = w[(quote + 1)..];
            // Non-letters pass as capitals here, so a tail of capitals and digits counts as upper.
            var upper = after.Length >= 2 && after.All(c => !char.IsLetter(c) || char.IsUpper(c));
            // A short lower-case tail is no elision: "qu'il" gives null, while "l'UE" gives "UE".
            if (after.Length >= 3 || upper) return after;
        }
        return null;
    }

    private bool Added(WordList words, string word)
    {
        // No set, or an empty one, means there are no additions to accept from.
        if (!_additions.TryGetValue(words, out var set) || set.Count == 0) return false;
        // exactly as given first, then with the first letter downcased
        bool Listed(string x) => set.Contains(x) || (x.Length > 1 && char.IsUpper(x[0])
            && set.Contains(char.ToLowerInvariant(x[0]) + x[1..]));
        // Both curly quotes become straight ones, as in IsRight.
        var word2 = word.Replace('’', '\'').Replace('‘', '\'');
        if (Listed(word2)) return true;
        // the genitive: an addition covers its "'s" form too
        return word2.Length > 3 && word2.EndsWith("'s", StringComparison.Ordinal) && Listed(word2[..^2]);
    }

    /// <summary>True when a word is inside a name - an e-mail address, a URL, a handle or a file
    /// name - judged by the whole run of non-space text around it.</summary>
    internal static bool InAName(string text, int start, int length)
    {
        int begin = start;
        while (begin > 0 && !char.IsWhiteSpace(text[begin - 1])) begin--;
        int end = start + length;
        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        while (end > begin + start - begin + length && !char.IsLetterOrDigit(text[end - 1])) end--; // trailing punctuation
        // A word that starts right after a dot opening the run belongs to a dotted name such as
        // ".gitignore".
        if (start == begin + 1 && text[begin] == '.') return true; // a name with a leading dot
        for (int i = begin; i < end; i++)
        {
            if (text[i] is '@' or '\\' or '_') return true;
            if (text[i] == ':' && i + 2 < end && text[i + 1] == '/' && text[i + 2] == '/') return true; // addresses - URLs and protocols alike
            if (text[i] == '.')
            {
                int before = 0, after = 0;
                for (int j = i - 1; j >= begin && char.IsLetterOrDigit(text[j]); j--) before++;
                for (int j = i + 1; j < end && char.IsLetterOrDigit(text[j]); j++) after++;
                // Two letters or digits are needed on both sides: "example.com" and "notes.txt"
                // count, "e.g." and "etc." do not.
                if (before >= 2 && after >= 2) return true; // host names, e-mail text and file names
            }
        }
        return false;
    }

    // A word is right when the dictionary knows it, or its stem before a genitive "'s", or it
    // holds a digit, or it is all capitals, or it is a hyphenated run of known parts, or it is
    // capitalised and its lower-case form is known.
    private static bool IsRight(WordList words, string word)
    {
        var w = word.Replace('’', '\'').Replace('‘', '\'');
        if (words.Check(w)) return true;
        // The genitive is forgiven when the stem is a word.
        if (w.Length > 3 && w.EndsWith("'s", StringComparison.Ordinal) && IsRight(words, w[..^2])) return true;
        if (w.Any(char.IsDigit)) return true; // 3D, 50s - numbers are not the dictionary's business
        // Non-letters are passed over, so "CD-ROM" is right; a single capital letter is not.
        if (w.Length > 1 && w.All(c => !char.IsLetter(c) || char.IsUpper(c))) return true; // initialisms: IMO, RSVP
        // A hyphenated run: at least two parts, each with a digit or known to the dictionary.
        if (w.Contains('-'))
        {
            var parts = w.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1 && parts.All(p => p.Any(char.IsDigit) || words.Check(p))) return true;
        }
        // Only the first letter may be a capital: "Hello" is looked up as "hello", while "McKay"
        // is not lowered.
        if (w.Length > 1 && char.IsUpper(w[0]) && w.Skip(1).All(c => !char.IsLetter(c) || char.IsLower(c))
            && words.Check(char.ToLowerInvariant(w[0]) + w[1..])) return true;
        return false;
    }

    /// <summary>Runs of letters and digits in the text, at least two characters long.
    /// Apostrophes, hyphens and combining marks stay inside a word - Hunspell wants "don't"
    /// whole - but apostrophes and hyphens at a word's end are trimmed off.</summary>
    public static IEnumerable<(int Start, int Length)> Words(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            if (!char.IsLetter(text[i]) && !char.IsDigit(text[i])) { i++; continue; }
            int start = i++;
            // Non-spacing marks keep decomposed accents, such as an "e" followed by a combining
            // acute, inside one word.
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '\'' or '-' or '‘' or '’'
                || char.GetUnicodeCategory(text[i]) == UnicodeCategory.NonSpacingMark)) i++;
            int end = i;
            while (end > start && text[end - 1] is '\'' or '-' or '‘' or '’') end--;
            // One-character words such as "a" or "I" are never reported.
            if (end - start >= 2) yield return (start, end - start);
        }
    }

    public IReadOnlyList<string> Suggest(string word)
    {
        if (_words == null || string.IsNullOrWhiteSpace(word)) return Array.Empty<string>();
        try
        {
            // As above: curly apostrophes straightened, eight at most, nothing on failure.
            return _words.Suggest(word.Replace('’', '\'')).Take(8).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    public void Add(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return;
        // Kept trimmed in memory, where it takes effect at once.
        _personal.Add(word.Trim());
        PersonalDictionary.Append(_personalPath, word);
    }

    public void Ignore(string word)
    {
        if (!string.IsNullOrWhiteSpace(word)) _ignored.Add(word.Trim());
    }

    /// <summary>All the folders dictionaries are looked for in.</summary>
    public static IReadOnlyList<string> DefaultDirectories() => DictionaryFolders.All();

    /// <summary>The tag embedded in a dictionary file name - de_DE.dic is "de-DE"; a stem that
    /// isn't a tag at all stands as given.</summary>
    public static string TagOfStem(string stem) => TagOf(stem);

    private static string DefaultPersonalPath() => PersonalDictionary.DefaultPath();

    /// <summary>Finds a dictionary by language tag. Exact matches first, in folder order; then
    /// anything else of the language, preferring the requested region, then the earlier
    /// folder, then the name.</summary>
    public static string? FindDictionary(string languageTag, IReadOnlyList<string>? directories = null)
    {
        if (string.IsNullOrWhiteSpace(languageTag)) return null;
        var searchDirs = directories ?? DefaultDirectories();
        // A bare two-letter code ("en", "pt") is completed with its usual region.
        string[] subtags = Complete(languageTag).Replace('_', '-').Split('-');
        var language = subtags[0].ToLowerInvariant();
        // The region is the last subtag: "zh-Hant-TW" gives "TW".
        var region = subtags.Length > 1 ? subtags[^1].ToUpperInvariant() : null;

        var candidates = new List<string>();
        // For "en-GB" the order is en_GB, en-GB, then en.
        if (region != null) { candidates.Add(language + "_" + region); candidates.Add(language + "-" + region); }
        candidates.Add(language);

        // 1. An exact match in any directory, in folder order.
        foreach (var directory in searchDirs)
        {
            if (!System.IO.Directory.Exists(directory)) continue;
            foreach (var candidate in candidates)
            {
                var path = System.IO.Path.Combine(directory, candidate + ".dic");
                // A .dic counts only when its .aff sits beside it.
                if (System.IO.File.Exists(path) && System.IO.File.Exists(System.IO.Path.ChangeExtension(path, ".aff")))
                    return path;
            }
        }

        // 2. Anything the directories offer in the language: "en" also matches en_US, en_AU
        //    dictionaries; among them the requested region first, and earlier folders over
        //    later ones for equal rank.
        var fallback = new List<(int Prefered, int Order, string Name, string Path)>();
        for (var order = 0; order < searchDirs.Count; order++)
        {
            if (!System.IO.Directory.Exists(searchDirs[order])) continue;
            foreach (var path in System.IO.Directory.GetFiles(searchDirs[order], "*.dic"))
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(path);
                // Only names with a region part match here; a bare en.dic could only have been
                // found in step 1.
                if (!name.StartsWith(language + "_", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase)) continue;
                if (!System.IO.File.Exists(System.IO.Path.ChangeExtension(path, ".aff"))) continue;
                // A prefix test, so en_GB-ize.dic still ranks as the requested region.
                bool regional = region != null && (name.StartsWith(language + "_" + region, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(language + "-" + region, StringComparison.OrdinalIgnoreCase));
                fallback.Add((regional ? 0 : 1, order, name, path));
            }
        }
        // Null when the folders hold nothing in the language.
        return fallback.OrderBy(f => f.Prefered).ThenBy(f => f.Order)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => f.Path).FirstOrDefault();
    }

    /// <summary>A bare language subtag (en, pt) completed with the UI culture's region when it
    /// speaks that language, otherwise with that language's usual region; tags that already
    /// carry a region pass through.</summary>
    public static string Complete(string languageTag)
    {
        var tag = languageTag.Trim();
        // A tag that already has any second subtag passes through unchanged.
        if (tag.Contains('-') || tag.Contains('_')) return tag;
        // If the UI culture cannot be read, the table below decides.
        var uiTag = ""; try { uiTag = System.Globalization.CultureInfo.CurrentUICulture.Name; } catch { }
        // "en" under an en-GB UI gives "en-GB".
        if (uiTag.StartsWith(tag + "-", StringComparison.OrdinalIgnoreCase)) return uiTag;
        // A language missing from the table comes back trimmed but without a region.
        return tag.ToLowerInvariant() switch
        {
            "en" => "en-US", "de" => "de-DE", "fr" => "fr-FR", "es" => "es-ES", "it" => "it-IT",
            "nl" => "nl-NL", "pt" => "pt-BR", "sv" => "sv-SE", "da" => "da-DK", "nb" or "no" => "nb-NO",
            "fi" => "fi-FI", "pl" => "pl-PL", "cs" => "cs-CZ", "el" => "el-GR", "hu" => "hu-HU",
            "ro" => "ro-RO", "ru" => "ru-RU", "uk" => "uk-UA", "tr" => "tr-TR", "ca" => "ca-ES",
            "gl" => "gl-ES", "eu" => "eu-ES", "af" => "af-ZA", "et" => "et-EE", "lv" => "lv-LV",
            "lt" => "lt-LT", "sl" => "sl-SI", "sk" => "sk-SK", "hr" => "hr-HR", "bg" => "bg-BG",
            "is" => "is-IS", "ga" => "ga-IE", "cy" => "cy-GB", _ => tag,
        };
    }

    /// <summary>The languages these directories can spell in - one tag per installed
    /// dictionary that has its <c>.aff</c> beside it, sorted.</summary>
    public static IReadOnlyList<string> SupportedLanguages(IReadOnlyList<string>? directories = null)
    {
        var tags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories ?? DefaultDirectories())
        {
            if (!System.IO.Directory.Exists(directory)) continue;
            foreach (var path in System.IO.Directory.GetFiles(directory, "*.dic"))
            {
                if (!System.IO.File.Exists(System.IO.Path.ChangeExtension(path, ".aff"))) continue;
                // No requested tag is passed, so en.dic lists as "en".
                tags.Add(TagOf(System.IO.Path.GetFileNameWithoutExtension(path)));
            }
        }
        return tags.ToList();
    }

    /// <summary>The language a dictionary file name speaks for: en_GB.dic is "en-GB",
    /// de_de.dic "de-DE"; a name with only a language gives the requested tag when that is of
    /// the same language, otherwise the bare language; a name that isn't a tag at all stands
    /// as given.</summary>
    private static string TagOf(string stem, string? requested = null)
    {
        // A two- or three-letter language, a two-letter region and any suffix: "de_DE_frami" gives
        // "de-DE".
        var region = System.Text.RegularExpressions.Regex.Match(stem, @"^([a-zA-Z]{2,3})[_-]([a-zA-Z]{2})(?:[_-].*)?$");
        if (region.Success)
            return region.Groups[1].Value.ToLowerInvariant() + "-" + region.Groups[2].Value.ToUpperInvariant();
        // "sr-Latn" fails the region match and gives "sr".
        var language = System.Text.RegularExpressions.Regex.Match(stem, @"^([a-zA-Z]{2,3})(?:[_-]|$)");
        // Asking for "en-AU" and loading en.dic keeps "en-AU".
        if (requested != null && language.Success && requested.StartsWith(language.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
            return requested;
        return language.Success ? language.Groups[1].Value.ToLowerInvariant() : stem;
    }
}
