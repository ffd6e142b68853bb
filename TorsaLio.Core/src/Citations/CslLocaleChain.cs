using System.Xml.Linq;

namespace TorsaLio.Citations;

/// <summary>
/// A style's locale plus its <c>default-locale</c> fallback as one lookup chain.
/// Lookups search the locales in chain order; <see cref="Lang"/> is the first
/// non-empty lang, else en-US.
/// </summary>
public sealed class CslLocaleChain
{
    /// <summary>
    /// Order is priority: an earlier locale wins every lookup it can answer.
    /// </summary>
    private readonly List<CslLocale> _chain;
    public CslLocaleChain(List<CslLocale> chain) { _chain = chain; }

    public string Lang => _chain.FirstOrDefault(l => l.Lang.Length > 0)?.Lang ?? "en-US";
    /// <summary>
    /// The first locale that sets the flag decides, even when it sets false; if none sets it, the
    /// result is false.
    /// </summary>
    public bool PunctuationInQuote => _chain.Select(l => l.PunctuationInQuote).FirstOrDefault(x => x.HasValue) == true;
    public bool LimitDayOrdinals => _chain.Select(l => l.LimitDayOrdinalsToDay1).FirstOrDefault(x => x.HasValue) == true;

    /// <summary>
    /// The first locale with a date format of this form wins; null when no locale has one.
    /// </summary>
    public XElement? DateFormat(string form) =>
        _chain.Select(l => l.DateFormats.TryGetValue(form, out var d) ? d : null).FirstOrDefault(d => d != null);

    /// <summary>
    /// Term lookup with form fallback (verb-short → verb → long) and gender
    /// match: exact gender form wins, else the first form without a gender
    /// form. Searches per form level through the whole chain.
    /// </summary>
    public CslTerm? Term(string name, string form = "long", string gender = "")
    {
        // Form level is the outer loop, so a short term in a later locale beats a long term in an
        // earlier one.
        foreach (var f in Fallback(form))
        {
            foreach (var loc in _chain)
            {
                CslTerm? any = null;
                foreach (var t in loc.Terms)
                {
                    if (t.Name != name || t.Form != f) continue;
                    if (gender.Length > 0 && t.GenderForm == gender) return t;
                    if (t.GenderForm.Length == 0 && any == null) any = t;
                }
                // A gender-less form in an earlier locale is returned before a later locale's
                // exact gender match is ever seen.
                if (any != null) return any;
            }
        }
        return null;
    }

    private static IEnumerable<string> Fallback(string form) => form switch
    {
        "verb-short" => new[] { "verb-short", "verb", "long" },
        "symbol" => new[] { "symbol", "short", "long" },
        "short" => new[] { "short", "long" },
        "verb" => new[] { "verb", "long" },
        _ => new[] { "long" },
    };

    public string TermText(string name, string form = "long", bool plural = false, string gender = "")
    {
        var t = Term(name, form, gender);
        // A term found nowhere gives an empty string, not null.
        if (t == null) return "";
        return plural ? t.Multiple : t.Single;
    }

    /// <summary>
    /// Ordinal "st/nd/rd/th". Per locale the single form is selected by match:
    /// whole-number, then last-two-digits, then last-digit (unless an
    /// 11/12/13 term exists for the last two digits), else the plain
    /// "ordinal" term. Each step prefers the requested gender form, then a
    /// form without gender, then any.
    /// </summary>
    public string Ordinal(int n, string gender = "")
    {
        foreach (var loc in _chain)
        {
            var ords = loc.Terms.Where(t => t.Name.StartsWith("ordinal", StringComparison.Ordinal) && t.Form == "long").ToList();
            if (ords.Count == 0) continue;
            CslTerm? Pick(IEnumerable<CslTerm> c) =>
                c.FirstOrDefault(t => gender.Length > 0 && t.GenderForm == gender)
                ?? c.FirstOrDefault(t => t.GenderForm.Length == 0) ?? c.FirstOrDefault();

            // Length 10 selects two-digit names like ordinal-05; the characters from index 8 are
            // the digits.
            var tn = Pick(ords.Where(t => t.Name.Length == 10 && int.TryParse(t.Name[8..], out var k)
                                          && t.Match == "whole-number" && k == n));
            if (tn != null) return tn.Single;
            var two = n % 100;
            // A term without a match attribute also matches the last two digits, but only when its
            // number is 10 or more.
            var t2 = Pick(ords.Where(t => t.Name.Length == 10 && int.TryParse(t.Name[8..], out var k)
                                          && k == two && (t.Match == "last-two-digits" || (t.Match.Length == 0 && k >= 10))));
            if (t2 != null) return t2.Single;
            var one = n % 10;
            // Example: 12 and 112 skip ordinal-02 when an ordinal-12 term exists, but 22 still
            // uses ordinal-02.
            var t1 = Pick(ords.Where(t => t.Name.Length == 10 && int.TryParse(t.Name[8..], out var k) && k == one && k < 10
                                          && (t.Match.Length == 0 || t.Match == "last-digit")
                                          && (two is < 11 or > 13 || !ords.Any(o => o.Name == $"ordinal-{two:00}"))));
            if (t1 != null) return t1.Single;
            var bare = Pick(ords.Where(t => t.Name == "ordinal"));
            if (bare != null) return bare.Single;
        }
        // No locale has a usable ordinal term.
        return "";
    }

    /// <summary>Long-ordinal terms long-ordinal-01..10 ("first", "deuxième"),
    /// else the number with its plain ordinal.</summary>
    public string LongOrdinal(int n, string gender = "")
    {
        // Outside 1..10, or with no such term, the result is digits plus suffix, e.g. 21 followed
        // by the ordinal term.
        if (n is >= 1 and <= 10)
        {
            var t = Term($"long-ordinal-{n:00}", "long", gender);
            if (t != null) return t.Single;
        }
        return n + Ordinal(n, gender);
    }

    public string GenderOf(string name) => Term(name, "long")?.Gender ?? "";
}
