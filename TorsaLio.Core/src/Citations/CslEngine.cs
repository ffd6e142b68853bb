namespace TorsaLio.Citations;

/// <summary>
/// One citation of an item, with its locator, affixes, position and
/// disambiguation state.
/// </summary>
public sealed class CslCite
{
    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be set before use.
    /// </summary>
    public CslItem Item = null!;
    /// <summary>
    /// These default to empty strings, not null.
    /// </summary>
    public string Locator = "", Label = "", Prefix = "", Suffix = "";
    public bool SuppressAuthor, AuthorOnly;
    /// <summary>
    /// A new cite stays in the "first" position until set otherwise.
    /// </summary>
    public string Position = "first";
    public bool NearNote;
    public int NoteNumber;
    public int FirstReferenceNoteNumber;
    public int CitationNumber;
    public string YearSuffix = "";
    public bool Disambiguate;                                 // cite.disambiguation
    public Dictionary<int, int> GivenLevel = new();
    public int AddNames;
}

/// <summary>
/// The output of rendering an element, whether a variable was called, and
/// whether that variable had a value.
/// </summary>
public readonly record struct CslResult(CslOut Out, bool CalledVariable, bool HadValue)
{
    /// <summary>An empty result with no value.</summary>
    public static CslResult Empty(bool called = false) => new(new CslText(""), called, false);
}
