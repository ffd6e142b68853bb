/*
 * Enumerations for PDF export: PDF/A conformance levels and export presets.
 */
namespace TorsaLio.Io.Pdf;

public enum PdfAConformance
{
    None,
    A2b,
    A2u,
    A2a,
}

public enum PdfPreset
{
    Print,
    Online,
    ImageQuality,
    Archive,
    ArchiveAccessible,
    Accessible,
}
