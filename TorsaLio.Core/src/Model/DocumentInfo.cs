using System.Globalization;

namespace TorsaLio.Model;

/// <summary>
/// Document metadata — the bibliographic block in Edit ▸ Document Info. Saved into the
/// file's native form: DOCX core properties, ODT meta.xml, TXT/MD a YAML front-matter
/// block. EPUB's publication metadata overlaps Title/Author/Subject/Language/Publisher/
/// Identifier, but the dialog holds one model for all formats.
/// </summary>
public sealed class DocumentInfo
{
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Keywords { get; set; } = "";
    /// <summary>BCP‑47 tag, e.g. "en-GB"; empty = unset (writes fall back). A new
    /// document starts at <see cref="NewDocumentLanguage"/>, read at every
    /// <c>new DocumentInfo()</c>, rather than a hardcoded "en".
    /// Edit ▸ Document Info can still override it per-document.</summary>
    public string Language { get; set; } = NewDocumentLanguage;
    public string Publisher { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string Comments { get; set; } = "";
    public string Category { get; set; } = "";
    public string Company { get; set; } = "";
    public string Manager { get; set; } = "";
    /// <summary>User-defined name → value properties (DOCX custom / ODT user-defined fields).</summary>
    public Dictionary<string, string> Custom { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The UI language from Windows, as a BCP‑47 tag — the fallback a
    /// new document uses instead of a hardcoded "en". Prefers the UI culture, then the
    /// regional-format culture of the same language, then the neutral culture's specific
    /// locale ("fr"→"fr-FR", "de"→"de-DE"); anything odd/unreadable falls back to "en-US".</summary>
    public static string SystemLanguage()
    {
        // Any failed culture lookup, such as CreateSpecificCulture rejecting a name, lands in the
        // catch. Callers always get a tag and never an exception.
        try
        {
            CultureInfo ui = CultureInfo.CurrentUICulture;
            // The invariant culture has an empty Name. It maps to "en-US" rather than an empty
            // tag, which Language treats as unset.
            if (string.IsNullOrEmpty(ui.Name)) return "en-US";
            if (!ui.IsNeutralCulture) return ui.Name;
            // Neutral UI culture (e.g. "fr"): prefer the regional-format list's same-language tag.
            CultureInfo cur = CultureInfo.CurrentCulture;
            // Only a specific regional culture of the same language wins here. UI "fr" with
            // regional "fr-CA" gives "fr-CA" rather than the canonical "fr-FR".
            if (!cur.IsNeutralCulture && cur.TwoLetterISOLanguageName == ui.TwoLetterISOLanguageName)
                return cur.Name;
            // Otherwise the canonical locale for that language (UI "fr" → culture "fr-FR").
            string canon = CultureInfo.CreateSpecificCulture(ui.Name).Name;
            return string.IsNullOrEmpty(canon) ? "en-US" : canon;
        }
        catch { return "en-US"; }
    }

    public DocumentInfo Clone()
    {
        var clone = (DocumentInfo)MemberwiseClone();
        // MemberwiseClone would leave both objects sharing one Custom dictionary. The copy must
        // name the comparer again, or key lookup falls back to case-sensitive.
        clone.Custom = new Dictionary<string, string>(Custom, StringComparer.OrdinalIgnoreCase);
        return clone;
    }

    /// <summary>
    /// Locale a brand-new document's Language starts at; "en" until it is set.
    /// </summary>
    public static string NewDocumentLanguage { get; set; } = "en";
}
