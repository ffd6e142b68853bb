/*
 * Holds one section's page geometry, numbering, columns and headers/footers, derives content size
 * from them, and deep-copies itself through Clone.
 */
#nullable disable
namespace TorsaLio.Model;

/// <summary>
/// Section properties: page size, margins, columns, page numbering and headers/footers.
/// </summary>
public sealed class SectionProperties
{
    public double PageWidth { get; set; } = 612;
    public double PageHeight { get; set; } = 792;
    /// <summary>
    /// Derived rather than stored, so swapping width and height is what makes a page landscape.
    /// </summary>
    public bool Landscape => PageWidth > PageHeight;
    public double Gutter { get; set; }
    public bool MirrorMargins { get; set; }
    public double Bleed { get; set; }
    public SectionStart Start { get; set; }
    public int? PageNumberStart { get; set; }
    public NumberFormat PageNumberFormat { get; set; }
    public VerticalAlignment VerticalAlign { get; set; }
    public bool PageBorder { get; set; }
    public double MarginTop { get; set; } = 72;
    public double MarginBottom { get; set; } = 72;
    public double MarginLeft { get; set; } = 72;
    public double MarginRight { get; set; } = 72;
    public double HeaderDistance { get; set; } = 36;
    public double FooterDistance { get; set; } = 36;
    public bool DifferentFirstPage { get; set; }
    public bool DifferentOddEven { get; set; }
    public HeaderFooter Header { get; set; } = new();
    public HeaderFooter Footer { get; set; } = new();
    public int ColumnCount { get; set; } = 1;
    public double ColumnSpace { get; set; } = 36;
    public bool ColumnSeparator { get; set; }
    public System.Collections.Generic.List<(double Width, double Space)> ColumnWidths { get; set; } = new();
    /// <summary>
    /// With the defaults, 612 − 72 − 72 − 0 = 468 wide; the gutter is taken from width only.
    /// </summary>
    public double ContentWidth => PageWidth - MarginLeft - MarginRight - Gutter;
    public double ContentHeight => PageHeight - MarginTop - MarginBottom;

    public SectionProperties Clone()
    {
        // MemberwiseClone shares reference members, so the column list and both header/footer
        // objects are replaced next; otherwise edits to the copy would reach the original.
        var c = (SectionProperties)MemberwiseClone();
        c.ColumnWidths = new(ColumnWidths);
        // CopyFrom clones each paragraph, so header and footer content is deep-copied.
        c.Header = new(); c.Header.CopyFrom(Header);
        c.Footer = new(); c.Footer.CopyFrom(Footer);
        return c;
    }
}
