using System.Xml.Linq;

namespace TorsaLio.Citations;

/// <summary>
/// Parsed CSL style: macro table plus citation/bibliography layouts, with the
/// style's own locale terms inline. Read-only model.
/// </summary>
public sealed class CslStyle
{
    public readonly Dictionary<string, XElement> Macros = new(StringComparer.Ordinal);
    public readonly List<CslLocale> InlineLocales = new();

    public XElement Root { get; }
    public XElement? Citation { get; }
    public XElement? Bibliography { get; }

    /// <summary>"in-text" or "note".</summary>
    public string Class => (string?)Root.Attribute("class") ?? "in-text";
    public string DefaultLocale => (string?)Root.Attribute("default-locale") ?? "";
    public string Title => (string?)Root.Element(Ns + "info")?.Element(Ns + "title") ?? "";

    public CslStyle(XElement root)
    {
        Root = root;
        foreach (var m in root.Elements(Ns + "macro"))
        {
            var name = (string?)m.Attribute("name");
            // Macros without a name are skipped; when two share a name, the later one replaces the
            // earlier.
            if (name is not null) Macros[name] = m;
        }
        Citation = root.Element(Ns + "citation");
        Bibliography = root.Element(Ns + "bibliography");
        foreach (var loc in root.Elements(Ns + "locale")) InlineLocales.Add(CslLocale.Parse(loc));
    }

    /// <summary>
    /// Whitespace text nodes are kept as they appear in the style XML.
    /// </summary>
    public static CslStyle Parse(string xml) =>
        new(XDocument.Parse(xml, LoadOptions.PreserveWhitespace).Root!);

    /// <summary>Build the merged locale chain for a requested language
    /// (falling back to the style default, then en-US): inline locales for the
    /// exact dialect → inline locales for the primary language → language-less
    /// inline locales → locale file for the dialect → locale file for the
    /// primary dialect → inline English locales (non-English requests only) →
    /// en-US locale file, in that priority.</summary>
    public CslLocaleChain Locales(string? lang, Func<string, string?> files)
    {
        // A null or empty request falls back to the style's default-locale, then to en-US.
        lang = string.IsNullOrEmpty(lang) ? (DefaultLocale.Length > 0 ? DefaultLocale : "en-US") : lang!;
        // The primary subtag is the text before the first hyphen, e.g. "de-AT" gives "de" and "fr"
        // stays "fr".
        var primary = lang.Split('-')[0];
        var chain = new List<CslLocale>();
        // Exact-dialect inline locales first.
        chain.AddRange(InlineLocales.Where(l => string.Equals(l.Lang, lang, StringComparison.OrdinalIgnoreCase)));
        // Excluding the exact tag keeps a bare request such as "fr" from adding the same inline
        // locale twice.
        chain.AddRange(InlineLocales.Where(l => string.Equals(l.Lang, primary, StringComparison.OrdinalIgnoreCase)
                                                && !string.Equals(l.Lang, lang, StringComparison.OrdinalIgnoreCase)));
        chain.AddRange(InlineLocales.Where(l => l.Lang.Length == 0)); // locale-independent inline terms
        void Add(string tag)
        {
            var xml = files(tag);
            if (xml is null) return;
            // A locale file that fails to parse is silently left out of the chain.
            try { chain.Add(CslLocale.Parse(XDocument.Parse(xml).Root!)); } catch { }
        }
        // Only tags with a region are fetched as given; a bare "de" reaches a file only through
        // PrimaryDialect, as "de-DE".
        if (lang.Contains('-')) Add(lang);
        // For "de-AT" the files come in the order de-AT, de-DE, then en-US.
        Add(PrimaryDialect(primary));
        // English inline locales sit just above the bundled en-US.
        if (!lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            chain.AddRange(InlineLocales.Where(l => l.Lang.StartsWith("en", StringComparison.OrdinalIgnoreCase)));
        Add("en-US");
        return new CslLocaleChain(chain);
    }

    /// <summary>Primary subtag → the conventional default dialect.</summary>
    public static string PrimaryDialect(string primary) => primary switch
    {
        "af" => "af-ZA", "ar" => "ar", "bg" => "bg-BG", "ca" => "ca-AD", "cs" => "cs-CZ",
        "cy" => "cy-GB", "da" => "da-DK", "de" => "de-DE", "el" => "el-GR", "en" => "en-US",
        "es" => "es-ES", "et" => "et-EE", "eu" => "eu", "fa" => "fa-IR", "fi" => "fi-FI",
        "fr" => "fr-FR", "he" => "he-IL", "hr" => "hr-HR", "hu" => "hu-HU", "id" => "id-ID",
        "is" => "is-IS", "it" => "it-IT", "ja" => "ja-JP", "km" => "km-KH", "ko" => "ko-KR",
        "la" => "la", "lt" => "lt-LT", "lv" => "lv-LV", "mn" => "mn-MN", "nb" => "nb-NO",
        "nl" => "nl-NL", "nn" => "nn-NO", "pl" => "pl-PL", "pt" => "pt-PT", "ro" => "ro-RO",
        "ru" => "ru-RU", "sk" => "sk-SK", "sl" => "sl-SI", "sr" => "sr-RS", "sv" => "sv-SE",
        "th" => "th-TH", "tr" => "tr-TR", "uk" => "uk-UA", "vi" => "vi-VN", "zh" => "zh-CN",
        _ => primary,
    };

    /// <summary>
    /// Shares the namespace with CslLocale so element lookups in both classes match.
    /// </summary>
    public static readonly XNamespace Ns = CslLocale.Ns;
}
