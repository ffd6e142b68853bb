namespace TorsaLio.Publishing;

using System.Linq;

/// <summary>Resolved cover dimensions in points. Laid out left-to-right: back | spine | front.</summary>
public sealed record CoverGeometry(
    double WidthPt, double HeightPt,            // full wraparound: back + spine + front (trim dims + bleeds)
    double BleedPt,                             // trim bleed (per edge) — 0 = no bleed
    double TrimWPt, double TrimHPt,             // panel trim width/height
    double SpinePt, double SpineSafePt,         // spine width; safe zone inset from each spine edge
    double SafePt,                              // interior keep-clear margin (front and back)
    bool SpineTextAllowed, int Pages, string SpineSource)
{
    /// <summary>
    /// PDF points are 72 per inch, so 612 pt converts to 8.5 in.
    /// </summary>
    public double WidthIn => WidthPt / 72d; public double HeightIn => HeightPt / 72d;
    public double SpineIn => SpinePt / 72d;
    // Panel origins measured from the full-jacket bounding box:
    public double BackLeft   => BleedPt;
    /// <summary>
    /// Spine starts after the left bleed and back trim: bleed 9 and trim 432 put it at 441.
    /// </summary>
    public double SpineLeft  => BleedPt + TrimWPt;
    public double FrontLeft  => SpineLeft + SpinePt;
    /// <summary>
    /// All three panels share this top offset.
    /// </summary>
    public double Top        => BleedPt;

    public double[]? TemplateBarcodeBoxIn { get; init; }
    public bool TemplateDrawn { get; init; }
}
