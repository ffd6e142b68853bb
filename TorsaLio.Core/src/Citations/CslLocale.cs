/*
 * Parse turns one CSL locale element into a CslLocale. It reads xml:lang, the two style-options
 * flags, each date element keyed by its form, and each term as a CslTerm carrying its name, form,
 * gender and match attributes. Terms are kept in a list in document order, so several terms with
 * the same name and form are all kept.
 */
using System.Xml.Linq;

namespace TorsaLio.Citations;

/// <summary>
/// One xml:lang locale: the terms a style names (and/or/et-al/page…) in their forms, the date formats,
/// and the typography switches from the locale's style-options.
/// </summary>
public sealed class CslLocale
{
    public static readonly XNamespace Ns = "http://purl.org/net/xbiblio/csl";

    public readonly List<CslTerm> Terms = new();
    public readonly Dictionary<string, XElement> DateFormats = new(StringComparer.Ordinal);

    public string Lang = "";

    // style-options: whether punctuation goes inside a closing quote, and whether day ordinals are
    // limited to the first day of the month.
    public bool? PunctuationInQuote;
    public bool? LimitDayOrdinalsToDay1;

    public static CslLocale Parse(XElement locale)
    {
        var res = new CslLocale { Lang = (string?)locale.Attribute(XNamespace.Xml + "lang") ?? "" };

        var opts = locale.Element(Ns + "style-options");
        if (opts is not null)
        {
            // A flag stays null when the locale does not state it; any value other than "true"
            // reads as false.
            if ((string?)opts.Attribute("punctuation-in-quote") is { } piq)
                res.PunctuationInQuote = piq == "true";
            if ((string?)opts.Attribute("limit-day-ordinals-to-day-1") is { } ld)
                res.LimitDayOrdinalsToDay1 = ld == "true";
        }

        foreach (var d in locale.Elements(Ns + "date"))
        {
            // Date elements without a form are skipped, and a later date with the same form
            // replaces an earlier one.
            var form = (string?)d.Attribute("form");
            if (form is not null)
                res.DateFormats[form] = d;
        }

        var terms = locale.Element(Ns + "terms");
        if (terms is not null)
            foreach (var t in terms.Elements(Ns + "term"))
            {
                var term = new CslTerm
                {
                    Name = (string?)t.Attribute("name") ?? "",
                    Form = (string?)t.Attribute("form") ?? "long",
                    Gender = (string?)t.Attribute("gender") ?? "",
                    GenderForm = (string?)t.Attribute("gender-form") ?? "",
                    Match = (string?)t.Attribute("match") ?? "",
                };
                // A term with <single> counts as having a plural, and a missing <multiple> reuses
                // the singular; without <single>, the element's whole text serves as both forms.
                var single = t.Element(Ns + "single");
                if (single is not null)
                {
                    term.Single = single.Value;
                    term.Multiple = (string?)t.Element(Ns + "multiple") ?? single.Value;
                    term.HasPlural = true;
                }
                else
                {
                    term.Single = term.Multiple = t.Value;
                }
                res.Terms.Add(term);
            }
        return res;
    }
}
