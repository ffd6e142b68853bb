#nullable disable
using System.Collections.Generic;
using System.Linq;

namespace TorsaLio.Model;

/// <summary>Paragraphs per recurring page region: the default, first-page and even-page
/// slots.</summary>
public sealed class HeaderFooter
{
    public List<Paragraph> Default { get; set; }
    public List<Paragraph> First { get; set; }
    public List<Paragraph> Even { get; set; }
    /// <summary>
    /// A slot set to an empty list still counts as defined. Only null means absent.
    /// </summary>
    public bool IsDefined => Default != null || First != null || Even != null;

    /// <summary>Deep-copy another HeaderFooter's slots onto this one.</summary>
    public void CopyFrom(HeaderFooter o)
    {
        // Null slots stay null, so IsDefined is the same after the copy.
        Default = o.Default?.Select(p => p.Clone()).ToList();
        First = o.First?.Select(p => p.Clone()).ToList();
        Even = o.Even?.Select(p => p.Clone()).ToList();
    }
}
