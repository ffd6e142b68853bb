/*
 * Collects a cover layout's outcome: resolved geometry, free-text notes, and whether and how spine
 * text and barcode were drawn.
 */
namespace TorsaLio.Publishing;

using System.Collections.Generic;

public sealed class CoverReport
{
    /// <summary>
    /// Left null unless set in an initializer.
    /// </summary>
    public CoverGeometry Geometry { get; init; } = null!;
    public List<string> Notes { get; } = new();
    public bool SpineTextDrawn { get; set; }
    public bool BarcodeDrawn   { get; set; }
    public double SpineTextSize { get; set; }
    public double[]? BarcodeBoxIn { get; set; }
    public double BarcodeScale { get; set; } = 1;
}
