namespace TorsaLio.Citations;

/// <summary>One locale term in one form, with its singular and plural, and the gender and match
/// attributes ordinal terms carry.</summary>
public sealed class CslTerm
{
    public string Name = "";
    public string Form = "long";
    public string Single = "";
    public string Multiple = "";
    public string Gender = "";     // gender of the term
    public string GenderForm = ""; // gender an ordinal term is for
    public string Match = "";      // which digits an ordinal term matches
    /// <summary>
    /// True only when the term had a single element.
    /// </summary>
    public bool HasPlural;
}
