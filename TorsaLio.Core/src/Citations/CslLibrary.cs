using System.Reflection;
using System.Xml.Linq;

namespace TorsaLio.Citations;

/// <summary>
/// The styles and locale overlays the DLL embeds. Styles are keyed by their resource file name, and
/// the labels shown for them are the titles the files themselves declare.
///
/// The Word mapping maps a Word bibliography style to the CSL style it most plausibly means, and says
/// whether the match is exact or a best guess.
/// </summary>
public static class CslLibrary
{
    private static readonly Assembly Asm = typeof(CslLibrary).Assembly;
    private static readonly Dictionary<string, string?> Cache = new(StringComparer.Ordinal);

    private static string? Resource(string name)
    {
        lock (Cache)
        {
            // Misses are cached as null too, so a missing resource is looked up once. The lock
            // guards the shared cache across threads.
            if (Cache.TryGetValue(name, out var hit))
                return hit;
            using var s = Asm.GetManifestResourceStream(name);
            string? text = null;
            if (s is not null)
                using (var r = new StreamReader(s))
                    text = r.ReadToEnd();
            Cache[name] = text;
            return text;
        }
    }

    /// <summary>Id, title and class of every embedded style; the class is read from the file.</summary>
    public sealed record StyleInfo(string Id, string Title, string Class);

    public static List<StyleInfo> Styles()
    {
        var res = new List<StyleInfo>();
        var prefix = "Citations/styles/";
        foreach (var name in Asm.GetManifestResourceNames()
                                  .Where(n => n.StartsWith(prefix, StringComparison.Ordinal) && n.EndsWith(".csl", StringComparison.Ordinal)))
        {
            // Strips the prefix and the 4-character ".csl", so "Citations/styles/apa.csl" gives
            // the id "apa".
            var id = name[prefix.Length..^4];
            try
            {
                var root = XDocument.Parse(Resource(name)!).Root!;
                var info = root.Element(CslStyle.Ns + "info");
                // A style without a title is listed under its id, and one without a class
                // attribute as in-text.
                var title = (string?)info?.Element(CslStyle.Ns + "title") ?? id;
                res.Add(new(id, title, (string?)root.Attribute("class") ?? "in-text"));
            }
            catch { /* a malformed embedded style is a build defect, not a user one */ }
        }
        return res.OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The style for an id, or null if no style is embedded under that id.</summary>
    public static CslStyle? Style(string id)
    {
        // Old ids go through Current first, so din-1505-2 loads the German ISO 690 author–date
        // style.
        var xml = Resource($"Citations/styles/{Current(id)}.csl");
        return xml is null ? null : CslStyle.Parse(xml);
    }

    /// <summary>The current id for an id that may be an old name: din-1505-2 resolves to the German
    /// ISO 690 author–date style, so ids already written into documents keep resolving.</summary>
    public static string Current(string id) =>
        id == "din-1505-2" ? "iso690-author-date-de" : id;

    /// <summary>A locale overlay by xml:lang, or null if none is embedded.</summary>
    public static string? Locale(string tag) =>
        Resource($"Citations/locales/locales-{tag}.xml");

    /// <summary>
    /// Empty when no license text is embedded.
    /// </summary>
    public static string License => Resource("Citations/LICENSE-CSL.txt") ?? "";

    // ------------------------------------------------------------------ Word

    public sealed record WordMatch(string Id, bool Exact, string WordEdition);

    /// <summary>
    /// The CSL style a Word bibliography means, judged from its Selected Style, its Name and its
    /// version together. <paramref name="version"/> settles the edition where the names do not, e.g.
    /// "7" for APA 7th edition or "9" for MLA 9th edition.
    /// </summary>
    public static WordMatch MatchWordStyle(string? styleName, string? selectedStyle, string? version)
    {
        var sel = (selectedStyle ?? "").ToLowerInvariant();
        var name = (styleName ?? "").ToLowerInvariant();
        // Selected Style and Name are lower-cased, but the version is appended as given. Has is a
        // case-sensitive substring test on the combined text.
        var all = sel + " " + name + " " + version;
        bool Has(string s) => all.Contains(s);

        // Checks run in order and the first hit wins. APA stays 6th edition unless "7th" or
        // "seventh" appears or the version is "7".
        if (Has("apa"))
            return !Has("7th") && !Has("seventh") && version?.Trim() != "7"
                ? new("apa-6th-edition", true, "APA 6th edition")
                : new("apa", true, "APA 7th edition");
        if (Has("mla"))
            // Ninth edition only when the names say so; a version of 9 alone makes the match exact.
            return new("modern-language-association",
                       Has("9th") || Has("ninth") || version?.Trim() == "9",
                       Has("9th") || Has("ninth") ? "MLA 9th edition" : "MLA 7th edition");
        // Turabian is tested before Chicago so it keeps its own label and its inexact flag.
        if (Has("turabian"))
            return new("chicago-author-date-16th-edition", false, "Turabian 6th edition");
        if (Has("chicago"))
            return new("chicago-author-date-16th-edition", true, "Chicago 16th edition");
        if (Has("ieee"))
            return new("ieee", false, "IEEE 2006");
        if (Has("harvard"))
            return new("harvard-cite-them-right", false, "Harvard – Anglia 2008");
        // Numerical before author–date: the Style Name is "ISO 690 – Numerical Reference" and must
        // not land on the author–date id through a shared prefix.
        if (Has("iso690nmerical") || Has("numerical"))
            return new("iso690-numeric-en", false, "ISO 690 (1987), numerical reference");
        if (Has("iso690") || Has("iso 690"))
            return new("iso690-author-date-en", false, "ISO 690 (1987), first element and date");
        // A Selected Style ending in "\gb.xsl" counts as this style even without the name.
        if (Has("gb7714") || sel.EndsWith("\\gb.xsl", StringComparison.Ordinal))
            return new("iso690-numeric-en", false, "GB/T 7714-2005");
        if (Has("gost"))
            return new("iso690-author-date-en", false, "GOST 7.1-2003");
        if (Has("sist02"))
            return new("iso690-numeric-en", false, "SIST02");

        // Nothing recorded at all: APA 6th edition. Something recorded that names no known style: a
        // best guess in APA, labelled with what the document names.
        if (all.Trim().Length == 0)
            return new("apa-6th-edition", true, "APA 6th edition");
        // The label prefers the Name over the Selected Style.
        return new("apa", false, (styleName ?? selectedStyle ?? "").Trim());
    }

    /// <summary>
    /// The Word style label, .XSL file name and edition Word uses for a CSL style, or null when there
    /// is no Word style for it.
    /// </summary>
    public static (string label, string file, string edition)? WordStyleFor(string cslId)
    {
        switch (cslId)
        {
            // File names begin with a backslash, the same form the Selected Style is matched
            // against.
            case "apa": case "apa-6th-edition":
                return ("APA", @"\APASixthEditionOfficeOnline.xsl", "6");
            case "modern-language-association":
                return ("MLA", @"\MLASeventhEditionOfficeOnline.xsl", "7");
            case "chicago-author-date": case "chicago-author-date-16th-edition":
                return ("Chicago", @"\CHICAGO.XSL", "16");
            case "ieee":
                return ("IEEE", @"\IEEE2006OfficeOnline.xsl", "2006");
            case "harvard-cite-them-right": case "elsevier-harvard":
                return ("Harvard - Anglia", @"\HarvardAnglia2008OfficeOnline.xsl", "2008");
            case "iso690-numeric-en":
                return ("ISO 690 - Numerical Reference", @"\ISO690Nmerical.XSL", "1987");
            case "iso690-author-date-en": case "iso690-author-date-de": case "iso690-author-date-fr":
            case "iso690-author-date-es": case "din-1505-2":
                return ("ISO 690 - First Element and Date", @"\ISO690.XSL", "1987");
        }
        return null;
    }

    /// <summary>The CSL id for a Word bibliography style.</summary>
    public static string FromWordStyle(string? styleName, string? selectedStyle, string? version = null) =>
        MatchWordStyle(styleName, selectedStyle, version).Id;

    /// <summary>The Word LCID for a language tag; 1033 (en-US) when none matches.</summary>
    public static int LcidOf(string? language) => (language ?? "").ToLowerInvariant() switch
    {
        var l when l.StartsWith("en-gb") => 2057,
        var l when l.StartsWith("de") => 1031,
        var l when l.StartsWith("fr") => 1036,
        var l when l.StartsWith("es") => 3082,
        _ => 1033,
    };

    /// <summary>
    /// The locale a Word language LCID renders under; an LCID with no locale here renders under en-US.
    /// </summary>
    public static string LocaleOfLcid(int lcid) => lcid switch
    {
        1033 or 4105 => "en-US",
        2057 or 3081 => "en-GB",
        1031 or 2055 or 3079 => "de-DE",
        1036 or 2060 or 3084 or 4108 => "fr-FR",
        3082 or 1034 or 2058 => "es-ES",
        _ => "en-US",
    };
}
