namespace TorsaLio.Citations;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A name of a cited source, in the parts a style punctuates.
/// </summary>
public sealed class CslName
{
    public string Family = "", Given = "", Suffix = "", DroppingParticle = "", NonDroppingParticle = "", Literal = "";
    public bool CommaSuffix, StaticOrdering;

    /// <summary>A name spelt out whole, such as an institution.</summary>
    public bool IsLiteral => Literal.Length > 0;

    /// <summary>Whether the name holds no CJK characters.</summary>
    public bool IsRomanesque => !ContainsCjk(Family) && !ContainsCjk(Given);

    /// <summary>
    /// Covers CJK symbols, kana and ideographs, Hangul syllables and compatibility ideographs. Only
    /// Family and Given are tested, and empty names count as romanesque.
    /// </summary>
    static bool ContainsCjk(string s) => s.Any(ch =>
        ch is >= '\u3000' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF' or >= '\uF900' and <= '\uFAFF');
}

/// <summary>
/// A date of a cited source; a range is two or more date-parts.
/// </summary>
public sealed class CslDate
{
    public readonly List<int[]> Parts = [];
    public bool Circa;
    public int Season;
    public string Literal = "";

    /// <summary>
    /// A single date-parts entry is one date.
    /// </summary>
    public bool IsRange => Parts.Count > 1;
    /// <summary>
    /// The first element of the first date-parts; 0 when there are no parts.
    /// </summary>
    public int Year => Parts.Count > 0 ? Parts[0][0] : 0;
}
