using System.Globalization;
using TorsaLio.L10n;

namespace TorsaLio.Model;

/// <summary>
/// The paper standards (A-series, B-series, envelopes, US sizes): the only place the
/// application names them. Sizes are portrait, in points.
/// </summary>
public sealed class PaperSize
{
    public string Name { get; }
    public double WidthPt { get; }
    public double HeightPt { get; }
    private readonly bool _metric;

    private PaperSize(string name, double widthPt, double heightPt, bool metric)
    {
        Name = name; WidthPt = widthPt; HeightPt = heightPt; _metric = metric;
    }

    private static PaperSize Mm(string name, double w, double h) => new(name, w * 72 / 25.4, h * 72 / 25.4, true);
    private static PaperSize In(string name, double w, double h) => new(name, w * 72, h * 72, false);

    public static readonly PaperSize Letter = In("Letter", 8.5, 11);
    public static readonly PaperSize Legal = In("Legal", 8.5, 14);
    public static readonly PaperSize Executive = In("Executive", 7.25, 10.5);
    public static readonly PaperSize Tabloid = In("Tabloid", 11, 17);
    public static readonly PaperSize A3 = Mm("A3", 297, 420);
    public static readonly PaperSize A4 = Mm("A4", 210, 297);
    public static readonly PaperSize A5 = Mm("A5", 148, 210);
    public static readonly PaperSize A6 = Mm("A6", 105, 148);
    public static readonly PaperSize B5Iso = Mm("B5 (ISO)", 176, 250);
    public static readonly PaperSize B5Jis = Mm("B5 (JIS)", 182, 257);
    public static readonly PaperSize EnvelopeDl = Mm("Envelope DL", 110, 220);
    public static readonly PaperSize EnvelopeC5 = Mm("Envelope C5", 162, 229);
    public static readonly PaperSize Envelope10 = In("Envelope #10", 4.125, 9.5);

    public static readonly IReadOnlyList<PaperSize> All = new[]
    {
        Letter, Legal, Executive, Tabloid, A3, A4, A5, A6, B5Iso, B5Jis, EnvelopeDl, EnvelopeC5, Envelope10,
    };

    /// <summary>The size new documents get (App sets it from the preferences); Letter, as a bare
    /// section, until then.</summary>
    public static PaperSize NewDocument { get; set; } = Letter;

    /// <summary>The name with its size, in the units the standard is defined in.</summary>
    public string DisplayName
    {
        get
        {
            var c = L.Culture;
            return _metric
                ? $"{L.T(Name)} ({Math.Round(WidthPt * 25.4 / 72).ToString(c)} × {Math.Round(HeightPt * 25.4 / 72).ToString(c)} mm)"
                : $"{L.T(Name)} ({(WidthPt / 72).ToString("0.###", c)} × {(HeightPt / 72).ToString("0.###", c)} in)";
        }
    }

    /// <summary>The size of that name (as stored in the preferences); null for blank or unknown.</summary>
    public static PaperSize? Find(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null
        : All.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    // The Americas that print on US sizes; everywhere else uses ISO A4.
    private static readonly HashSet<string> LetterRegions = new(StringComparer.OrdinalIgnoreCase)
    {
        "US", "CA", "MX", "PH", "CL", "CO", "VE", "GT", "CR", "PA", "DO", "PR", "SV", "NI", "BZ",
    };

    /// <summary>The paper a region prints on by default.</summary>
    public static PaperSize DefaultFor(RegionInfo region) =>
        LetterRegions.Contains(region.TwoLetterISORegionName) ? Letter : A4;

    /// <summary>Give every section of the document this page size, keeping its orientation.</summary>
    public void Apply(Document d)
    {
        void Set(SectionProperties? s)
        {
            if (s == null) return;
            bool landscape = s.Landscape;
            s.PageWidth = landscape ? HeightPt : WidthPt;
            s.PageHeight = landscape ? WidthPt : HeightPt;
        }
        Set(d.FinalSection);
        foreach (var p in d.Paragraphs) Set(p.SectionEnd);
    }

    public override string ToString() => Name;
}
