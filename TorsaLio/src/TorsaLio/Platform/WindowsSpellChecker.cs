/*
 * Wraps the native Windows spell-checking COM API behind the program's spell-checker and
 * personal-word interfaces. The constructor loads the personal word list and creates the factory.
 * It then keeps the first supported tag from a candidate list as the primary checker; on Windows
 * before 8 or any activation failure that checker stays null, so IsAvailable is false and results
 * are empty. Check and Suggest send a per-block tag either to the primary checker or to one
 * created lazily and cached by Obtain. CheckWith filters engine hits against the session ignore
 * set and the personal dictionary, which is kept in memory and written to a path fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using TorsaLio.Spelling;

namespace TorsaLio.Platform;

/// <summary>Spelling via the native Windows spell-checking COM API, so system dictionaries (German &amp; co.)
/// cost nothing. Its COM interfaces are wrapped directly as classic COM
/// (IUnknown-based), which .NET marshals natively.</summary>
public sealed class WindowsSpellChecker : ISpellChecker, IPersonalWords, IDisposable
{
    // ---- COM definitions ----

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        /// <summary>
        /// IUnknown-based imports bind members by vtable slot, not by name, so members must keep
        /// this declaration order.
        /// </summary>
        IEnumString SupportedLanguages { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Callers treat any nonzero result as meaning the tag is supported.
        /// </summary>
        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
        [return: MarshalAs(UnmanagedType.Interface)]
        ISpellCheckerCom CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerCom
    {
        /// <summary>
        /// Members that are never called here, such as the event add/remove pair, still occupy
        /// slots that keep the later ones, like ComprehensiveCheck, at the right position.
        /// </summary>
        string LanguageTag { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
        void AutoCorrect([MarshalAs(UnmanagedType.LPWStr)] string from, [MarshalAs(UnmanagedType.LPWStr)] string to);
        byte GetOptionValue([MarshalAs(UnmanagedType.LPWStr)] string optionId);
        IEnumString OptionIds { [return: MarshalAs(UnmanagedType.Interface)] get; }
        string Id { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        string LocalizedName { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        uint add_SpellCheckerChanged(nint handler);
        void remove_SpellCheckerChanged(uint cookie);
        nint GetOptionDescription([MarshalAs(UnmanagedType.LPWStr)] string optionId);
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumSpellingError ComprehensiveCheck([MarshalAs(UnmanagedType.LPWStr)] string text);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        uint StartIndex { get; }
        uint Length { get; }
        WindowsSpellChecker.CorrectiveAction CorrectiveAction { get; }
        string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }

    /// <summary>
    /// Next keeps its HRESULT as an int, so the end of the sequence shows up as a nonzero value
    /// that stops the loop instead of an exception.
    /// </summary>
    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError { [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out ISpellingError value); }

    [ComImport, Guid("00000101-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumString
    {
        /// <summary>
        /// Callers fetch one string at a time into a one-element buffer and stop unless the result
        /// is 0 and exactly one item came back.
        /// </summary>
        [PreserveSig]
        int Next(int celt, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] rgelt, out int pceltFetched);
        [PreserveSig] int Skip(int celt);
        void Reset();
        void Clone(out IEnumString ppenum);
    }

    // Classic COM activation of the spell-checker factory.
    [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"), ClassInterface(ClassInterfaceType.None)]
    private class SpellCheckerFactoryClass { }

    // ------------------------------------------------------------------------------------------

    private enum CorrectiveAction { None = 0, GetSuggestions = 1, Replace = 2, Delete = 3 }

    /// <summary>
    /// Assigned only in the constructor; null means no engine, so every check and suggestion comes
    /// back empty.
    /// </summary>
    private readonly ISpellCheckerCom? _checker;
    /// <summary>
    /// The resolved tag, which can differ from RequestedTag: "de" may become "de-DE".
    /// </summary>
    private readonly string _lang;
    public string RequestedTag { get; }
    private readonly HashSet<string> _ignored = new(StringComparer.OrdinalIgnoreCase);   // per-session ignore
    private readonly HashSet<string> _personal = new(StringComparer.OrdinalIgnoreCase);  // persistent personal dictionary
    private readonly string _personalPath = PersonalDictionary.DefaultPath();
    /// <summary>
    /// Holds null entries for tags that could not be created, so a failed tag is not retried.
    /// </summary>
    private readonly Dictionary<string, ISpellCheckerCom?> _byTag = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept for Obtain; null when Windows is older than 8 or activation failed.
    /// </summary>
    private ISpellCheckerFactory? _factory;

    public WindowsSpellChecker(string languageTag = "en-US")
    {
        RequestedTag = languageTag;
        _lang = languageTag;
        foreach (var word in PersonalDictionary.Read(_personalPath))
            _personal.Add(word);
        try
        {
            // Returning here leaves both _factory and _checker null.
            if (!OperatingSystem.IsWindowsVersionAtLeast(8))
                return;
            // Casting the activated coclass queries for the factory interface; any failure lands
            // in the catch below.
            var fac = (ISpellCheckerFactory)new SpellCheckerFactoryClass();
            _factory = fac;
            // Preferred language first (e.g. "en" → en-US), then regional matches, then the UI culture.
            var ui = CultureInfo.CurrentUICulture.Name;               // e.g. "de-DE"
            var candidates = new List<string>();
            // Example: "de" with UI culture "de-AT" gives de-AT, de-DE, de, de-AT, and Distinct
            // reduces that to de-AT, de-DE, de. A tag with a hyphen such as "en-GB" only tries
            // itself, then the UI culture.
            if (!languageTag.Contains('-'))
            {
                if (ui.StartsWith(languageTag + "-", StringComparison.OrdinalIgnoreCase)) candidates.Add(ui);
                candidates.Add(languageTag switch { "en" => "en-US", "de" => "de-DE", "fr" => "fr-FR", "es" => "es-ES",
                    "it" => "it-IT", "nl" => "nl-NL", "pt" => "pt-BR", _ => languageTag });
            }
            candidates.Add(languageTag); candidates.Add(ui);
            foreach (var tag in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Blank tags, such as an empty UI culture name, are never passed to the engine.
                if (string.IsNullOrWhiteSpace(tag)) continue;
                if (fac.IsSupported(tag) != 0)
                {
                    // _lang is set before CreateSpellChecker, so if creation throws, _lang keeps
                    // this tag while _checker ends up null.
                    _lang = tag;
                    _checker = fac.CreateSpellChecker(tag);
                    return;
                }
            }
        }
        catch { _checker = null; }   // engine/language unavailable → no squiggles (typing stays unaffected)
    }

    public bool IsAvailable => _checker != null;
    public string LanguageTag => _lang;

    /// <summary>The engine's last check error (diagnostics for the status message — set while checking).</summary>
    public string? LastError { get; private set; }

    /// <summary>True when the engine demonstrably flags "zxqvjk" as exactly one error — proves the Check(string)
    /// path works (a no-op that returns zero errors must not pass).</summary>
    public bool Answers()
    {
        if (_checker == null) return false;
        LastError = null;
        // LastError is cleared first so a stale error from an earlier check cannot fail the probe;
        // CheckWith records any exception there.
        var probe = CheckWith(_checker, "zxqvjk");
        // The probe also yields zero, and so false, if the probe word is in the ignore set or the
        // personal dictionary.
        return LastError == null && probe.Count == 1;
    }

    public IReadOnlyList<SpellingError> Check(string text) =>
        _checker is { } checker ? CheckWith(checker, text) : new List<SpellingError>();

    /// <summary>Check with a specific per-block language (falls back to the primary for the primary's own tag).</summary>
    public IReadOnlyList<SpellingError> Check(string text, string? languageTag) =>
        !string.IsNullOrWhiteSpace(languageTag) && !languageTag.Equals(_lang, StringComparison.OrdinalIgnoreCase)
            && !languageTag.Equals(RequestedTag, StringComparison.OrdinalIgnoreCase)
            ? (Obtain(languageTag) is { } other ? CheckWith(other, text) : new List<SpellingError>())
            : Check(text);

    /// <summary>
    /// Results are cached by the tag exactly as given, compared case-insensitively, so each tag
    /// costs at most one round of factory calls per instance.
    /// </summary>
    private ISpellCheckerCom? Obtain(string tag)
    {
        if (_byTag.TryGetValue(tag, out var cached)) return cached;
        ISpellCheckerCom? created = null;
        try
        {
            var fac = _factory;
            if (fac != null)
                foreach (var c in Candidates(tag))
                    if (fac.IsSupported(c) != 0) { created = fac.CreateSpellChecker(c); break; }
        }
        catch { created = null; }
        _byTag[tag] = created;   // cache failures too (no repeated attempts in the per-block pass)
        return created;
    }

    /// <summary>"fr" → {"fr","fr-FR"}; "en-US" → {"en-US","en"}.</summary>
    private static IEnumerable<string> Candidates(string tag)
    {
        // Tags are tried in yield order, and Obtain stops at the first one the engine supports.
        yield return tag;
        // The mapping uses the lowercased tag, so "FR" yields "fr-FR"; an unmapped bare tag yields
        // itself again. A hyphenated tag falls back to the text before its first hyphen, for
        // example "pt-PT" to "pt".
        if (!tag.Contains('-'))
            yield return tag.ToLowerInvariant() switch { "en" => "en-US", "de" => "de-DE", "fr" => "fr-FR", "es" => "es-ES",
                "it" => "it-IT", "nl" => "nl-NL", "pt" => "pt-BR", "sv" => "sv-SE", "da" => "da-DK", "nb" or "no" => "nb-NO",
                "fi" => "fi-FI", "pl" => "pl-PL", "cs" => "cs-CZ", "el" => "el-GR", "hu" => "hu-HU", "ro" => "ro-RO",
                _ => tag };
        else yield return tag.Split('-')[0];
    }

    /// <summary>Installed spell-check languages (best effort).</summary>
    public static IReadOnlyList<string> SupportedLanguages()
    {
        var list = new List<string>();
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(8))
                return list;

            // If the activated object does not expose the factory interface, en stays null and the
            // list stays empty.
            IEnumString? en = new SpellCheckerFactoryClass() is ISpellCheckerFactory fac
                ? fac.SupportedLanguages
                : null;
            // With en null, en?.Next yields null, which is not 0, so the loop does not run.
            var buf = new string[1];
            while (en?.Next(1, buf, out var n) == 0 && n == 1) list.Add(buf[0]);
            if (en != null) Marshal.ReleaseComObject(en);
        }
        catch { }
        return list;
    }

    private IReadOnlyList<SpellingError> CheckWith(ISpellCheckerCom checker, string text)
    {
        var list = new List<SpellingError>();
        // Blank text returns before any COM call is made.
        if (string.IsNullOrWhiteSpace(text)) return list;
        IEnumSpellingError? enumErr = null;
        try
        {
            // Plain Check, not ComprehensiveCheck.
            enumErr = checker.Check(text);
            // The loop ends on any nonzero HRESULT or on a null item.
            while (enumErr.Next(out var err) == 0 && err != null)
            {
                try
                {
                    // The continue statements below still run the finally block, so every item's
                    // reference is released, including skipped ones.
                    uint start = err.StartIndex, len = err.Length;
                    if (err.CorrectiveAction == CorrectiveAction.None) continue;   // informational, no fix — not an error
                    // Spans running past the text are dropped: with length 5, start 3 and length 4
                    // give 7, which is more than 5, so that hit is skipped.
                    if (start + len > (uint)text.Length) continue;
                    var word = text.Substring((int)start, (int)len);
                    // Both sets ignore case, so a personal word "Torsa" also hides "torsa".
                    if (_ignored.Contains(word) || _personal.Contains(word)) continue;
                    list.Add(new SpellingError((int)start, (int)len, word));
                }
                finally { Marshal.ReleaseComObject(err); }   // we own the per-item reference
            }
        }
        catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        finally { if (enumErr != null) Marshal.ReleaseComObject(enumErr); }   // and the enumerator
        // Hits collected before an exception are still returned, next to the message stored in
        // LastError.
        return list;
    }

    /// <summary>Suggestions for a word (primary engine).</summary>
    public IReadOnlyList<string> Suggest(string word) => SuggestWith(_checker, word);

    /// <summary>Suggestions for <paramref name="word"/> in another language (per-block languages).</summary>
    public IReadOnlyList<string> Suggest(string word, string? languageTag) =>
        !string.IsNullOrWhiteSpace(languageTag) && !languageTag.Equals(_lang, StringComparison.OrdinalIgnoreCase)
            && !languageTag.Equals(RequestedTag, StringComparison.OrdinalIgnoreCase)
            ? SuggestWith(Obtain(languageTag), word) : Suggest(word);

    /// <summary>
    /// Returns at most eight suggestions, and an empty list when the checker is null or the engine
    /// call throws.
    /// </summary>
    private static IReadOnlyList<string> SuggestWith(ISpellCheckerCom? checker, string word)
    {
        var list = new List<string>();
        if (checker == null) return list;
        try
        {
            var en = checker.Suggest(word);
            var buf = new string[1];
            while (en.Next(1, buf, out var n) == 0 && n == 1 && list.Count < 8) list.Add(buf[0]);
            Marshal.ReleaseComObject(en);
        }
        catch { }
        return list;
    }

    /// <summary>Add a word to the persistent personal dictionary, which is filtered out of check results.</summary>
    public void Add(string word)
    {
        // Blank words are ignored; the set keeps the trimmed form, while Append is passed the word
        // as given.
        if (string.IsNullOrWhiteSpace(word)) return;
        _personal.Add(word.Trim());
        PersonalDictionary.Append(_personalPath, word);
    }

    /// <summary>
    /// Returns a sorted copy; changing it does not alter the set.
    /// </summary>
    public IReadOnlyList<string> PersonalWords => _personal.OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToList();

    public void ReplacePersonalWords(IEnumerable<string> words)
    {
        // Replaces the whole set and rewrites the file, and words differing only by case collapse
        // into one.
        _personal.Clear();
        foreach (var word in words)
            if (!string.IsNullOrWhiteSpace(word)) _personal.Add(word.Trim());
        PersonalDictionary.Write(_personalPath, _personal);
    }

    public void Ignore(string word)
    {
        // The session set is what filters CheckWith results from every checker, including
        // per-block ones the engine call below never reaches; errors from that call are swallowed.
        _ignored.Add(word);
        try { _checker?.Ignore(word); } catch { }
    }

    public void Dispose()
    {
        // Releases only the primary checker's COM reference.
        if (_checker != null) Marshal.ReleaseComObject(_checker);
    }
}
