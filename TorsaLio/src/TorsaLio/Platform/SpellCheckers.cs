using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.L10n;
using TorsaLio.Spelling;

namespace TorsaLio.Platform;

/// <summary>
/// The spell checker TorsaLio uses: TorsaLio's own checker first, Windows'
/// when the own one is off or does not start, and always something that answers
/// (see <see cref="Create"/> and <see cref="Describe"/>).
/// </summary>
public static class SpellCheckers
{
    /// <summary>
    /// Puts TorsaLio's own checker aside, so that a test can try the Windows
    /// backup on its own.
    /// </summary>
    internal static bool OwnOffForTest;

    /// <summary>
    /// The checker TorsaLio uses. TorsaLio's own checker comes first; when it
    /// is off or will not start up, Windows' checker takes over; and when that one
    /// is not there either, the result is TorsaLio's own anyway, or a checker
    /// that marks nothing when there is none.
    /// </summary>
    public static ISpellChecker Create(string languageTag)
    {
        // An empty or blank tag means en-US; any other tag is trimmed.
        var wanted = string.IsNullOrWhiteSpace(languageTag) ? "en-US" : languageTag.Trim();
        HunspellSpellChecker? own = null;
        if (!OwnOff)
        {
            // A constructor that throws is treated the same as a checker that is not available.
            try { own = new HunspellSpellChecker(wanted); } catch { own = null; }
            if (own is not null && own.IsAvailable) return own;
        }
        var windows = WindowsBackup(wanted);
        if (windows is not null) return windows;
        // Order of results: a working own checker, then Windows' checker if it answers, then the
        // unavailable own checker. NullSpellChecker only when no own checker was built, because
        // its constructor threw or it is switched off.
        return own ?? (ISpellChecker)new NullSpellChecker();
    }

    /// <summary>
    /// Windows' own checker as the backup: only when it is there, says it is
    /// available and actually answers; otherwise it is disposed and null returned.
    /// </summary>
    private static WindowsSpellChecker? WindowsBackup(string wanted)
    {
        if (!OperatingSystem.IsWindows()) return null;
        WindowsSpellChecker? candidate = null;
        try
        {
            candidate = new WindowsSpellChecker(wanted);
            if (candidate.IsAvailable && candidate.Answers()) return candidate;
        }
        catch { /* Never worse than having no checker at all. */ }
        // Reached when the candidate is unavailable, does not answer or threw. An error from
        // Dispose is ignored.
        try { candidate?.Dispose(); } catch { }
        return null;
    }

    /// <summary>
    /// The language tag a checker was asked for, by whichever kind it is, which
    /// need not be the dictionary in use.
    /// </summary>
    public static string RequestedTag(ISpellChecker c) => c is WindowsSpellChecker w ? w.RequestedTag : (c is HunspellSpellChecker h ? h.RequestedTag : "");

    /// <summary>What to say where people see which checker is in use, including whether it is Windows'.</summary>
    public static string Describe(ISpellChecker? c)
    {
        if (c is null) return L.T("unavailable");
        if (!c.IsAvailable) return L.T("unavailable"); // Never says a language it is not actually using.
        if (c is WindowsSpellChecker w) return w.LanguageTag + " (Windows)";
        return c.LanguageTag;
    }

    /// <summary>
    /// Language tags the person can choose: Windows' language list when Windows
    /// is there, and whatever TorsaLio's own dictionaries cover everywhere.
    /// </summary>
    public static IReadOnlyList<string> SupportedLanguages()
    {
        // Tags are compared without regard to case, so en-US and en-us are kept once, spelled as
        // first added, which is Windows' spelling when both lists have it. The result comes out
        // sorted.
        var seen = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (OperatingSystem.IsWindows())
        {
            try { foreach (var t in WindowsSpellChecker.SupportedLanguages()) seen.Add(t); } catch { }
        }
        try { foreach (var t in HunspellSpellChecker.SupportedLanguages()) seen.Add(t); } catch { }
        return seen.ToList();
    }

    private static bool OwnOff =>
        OwnOffForTest || Environment.GetEnvironmentVariable("TORSALIO_SPELL_NOOWN") == "1";

    internal static (bool Works, string Detail) SelfCheck()
    {
        // Create may already fall back here, so ownWorks is false whenever the result is not an
        // available own checker.
        var own = Create("en-US");
        var ownWorks = own is HunspellSpellChecker h && h.IsAvailable;
        var ownMarks = own.Check("The pages wrotte this line.", "en-US").Any(e => e.Word == "wrotte");
        var detail = $"own first {ownWorks} ({Describe(own)}), marks the wrong word {ownMarks}";
        (own as IDisposable)?.Dispose();
        if (!OperatingSystem.IsWindows()) return (ownWorks && ownMarks, detail + "; not Windows: no backup to try");
        // And the same for the backup, with the own checker put aside.
        var was = OwnOffForTest;
        // Restored in finally, so the switch never outlasts this check even when a check throws.
        OwnOffForTest = true;
        try
        {
            var windows = Create("en-US");
            var windowsWorks = windows is WindowsSpellChecker w && w.IsAvailable;
            var windowsMarks = windowsWorks &&
                windows.Check("The pages wrotte this line.", "en-US").Any(e => e.Word == "wrotte");
            var suggestions = windowsWorks ? windows.Suggest("wrotte", "en-US") : System.Array.Empty<string>();
            // Suggestions count only when there is at least one and none of them is blank.
            var suggestionsWork = suggestions.Count > 0 && suggestions.All(s => !string.IsNullOrWhiteSpace(s));
            detail += $"; own put aside: Windows' checker takes over {windowsWorks} ({Describe(windows)}), marks the wrong word {windowsMarks}, offers words for it {suggestionsWork} ({string.Join(", ", suggestions)})" +
                ((windows as WindowsSpellChecker)?.LastError is { } again ? "; Windows said: " + again : "");
            (windows as IDisposable)?.Dispose();
            // The self-check passes only when all five checks hold.
            return (ownWorks && ownMarks && windowsWorks && windowsMarks && suggestionsWork, detail);
        }
        finally { OwnOffForTest = was; }
    }
}
