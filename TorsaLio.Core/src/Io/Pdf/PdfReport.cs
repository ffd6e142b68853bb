using System.Collections.Generic;

namespace TorsaLio.Io.Pdf;

/// <summary>What a PDF export reports about the file it wrote.</summary>
public sealed class PdfReport
{
    public int Pages { get; set; }
    public int BlankPages { get; set; }
    /// <summary>
    /// Created with the report, so it is never null and starts empty.
    /// </summary>
    public List<string> Warnings { get; } = [];
}
