using TorsaLio.L10n;
using TorsaLio.Publishing;

namespace TorsaLio.Io.Pdf;

/// <summary>Options for the PDF export. The preset is the whole export
/// decision; the fields below it exist so each preset can be established
/// completely on its own.</summary>
public sealed class PdfExportOptions
{
    public PdfPreset Preset { get; set; } = PdfPreset.Print;
    /// <summary>Set when the export shapes the document toward a publishing
    /// destination.</summary>
    public Destination? Destination { get; set; }
    /// <summary>
    /// The PDF version times ten: 14 for the classic PDF 1.4 of the print preset.
    /// </summary>
    public int Version { get; set; } = 14;
    public bool Outline { get; set; } = true;
    public bool Tagged { get; set; }
    /// <summary>Clickable links and a matching outline.</summary>
    public bool Links { get; set; }
    /// <summary>Archive conformance to claim, or null for a plain PDF.</summary>
    public PdfAConformance? PdfA { get; set; }
    /// <summary>Print-ready output with the PDF/X consequences.</summary>
    public bool PdfX { get; set; }
    /// <summary>ICC profile to embed as the output intent; null without an intent
    /// and without the PDF/X claim.</summary>
    public string? IccProfilePath { get; set; }
    /// <summary>The page range taken into the export, 1-based and
    /// inclusive; the default is the whole document.</summary>
    public int? FromPage { get; set; }
    public int? ToPage { get; set; }

    /// <summary>How pictures go into the file. Null means no explicit
    /// policy — Online then behaves as screen, every other preset keeps pictures.</summary>
    public PicturePolicy? Pictures { get; set; }
    /// <summary>
    /// With no explicit policy, Online gives Screen and Print gives Keep.
    /// </summary>
    public PicturePolicy EffectivePictures => Pictures ?? (Preset == PdfPreset.Online
        ? PicturePolicy.Screen : PicturePolicy.Keep);

    /// <summary>Every preset says what it is for.</summary>
    public static string Name(PdfPreset preset) => preset switch
    {
        PdfPreset.Online => L.T("standard (tagged)"),
        PdfPreset.ImageQuality => L.T("highest image quality"),
        PdfPreset.Accessible => L.T("accessible (PDF/UA)"),
        PdfPreset.Archive => L.T("archive (PDF/A-2)"),
        PdfPreset.ArchiveAccessible => L.T("archive and screen readers (PDF/A-2a with PDF/UA)"),
        _ => L.T("print publication")
    };

    /// <summary>The export decisions for a preset. Every preset apart from print
    /// carries links; the print preset is the classic PDF 1.4 without an
    /// outline.</summary>
    public static PdfExportOptions For(PdfPreset preset) => preset switch
    {
        PdfPreset.Online => new PdfExportOptions
        {
            Preset = preset,
            Version = 17,
            Links = true,
            Tagged = true
        },
        PdfPreset.ImageQuality => new PdfExportOptions
        {
            Preset = preset,
            Version = 20,
            Links = true,
            Tagged = true
        },
        PdfPreset.Accessible => new PdfExportOptions
        {
            Preset = preset,
            Version = 17,
            Tagged = true, Links = true
        },
        PdfPreset.Archive => new PdfExportOptions
        {
            Preset = preset,
            Version = 17, Links = true,
            PdfA = PdfAConformance.A2u
        },
        PdfPreset.ArchiveAccessible => new PdfExportOptions
        {
            Preset = preset,
            Version = 17,
            Tagged = true, Links = true,
            PdfA = PdfAConformance.A2a
        },
        _ => new PdfExportOptions
        {
            Preset = PdfPreset.Print, Version = 14, Outline = false
        }
    };

    /// <summary>The shaping export for a publishing destination: the print
    /// preset with the destination attached and the given version.</summary>
    public static PdfExportOptions ForDestination(Destination destination, int version)
    {
        // Built on print, so a destination export has no outline and no links. Only the version
        // differs.
        var o = For(PdfPreset.Print);
        o.Destination = destination;
        o.Version = version;
        return o;
    }
}
