using System.Globalization;
using TorsaLio.L10n;

namespace TorsaLio.Model;

/// <summary>
/// Lengths as the writer sees them: the model keeps points; boxes and labels show them in the
/// chosen unit, and typed text reads back to points (a unit written after the number wins over
/// the box's own).
/// </summary>
public static class Length
{
    /// <summary>Points in one of each unit.</summary>
    public static double PointsPer(LengthUnit unit) => unit switch
    {
        LengthUnit.Inches => 72,
        LengthUnit.Centimetres => 72 / 2.54,
        LengthUnit.Millimetres => 72 / 25.4,
        LengthUnit.Picas => 12,
        _ => 1,
    };

    /// <summary>The number alone (no unit), in the interface's culture.</summary>
    public static string Format(double pt, LengthUnit unit)
    {
        double v = pt / PointsPer(unit);
        // Finer units need fewer decimals to say the same thing.
        string pattern = unit is LengthUnit.Inches or LengthUnit.Centimetres ? "0.##" : "0.#";
        string s = v.ToString(pattern, L.Culture);
        return s == "-0" ? "0" : s;
    }

    /// <summary>Typed text → points, or null when it is not a length. A trailing unit
    /// (in, ", cm, mm, pt, pi) overrides <paramref name="unit"/>.</summary>
    public static double? Parse(string? text, LengthUnit unit)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        foreach (var (suffix, u) in Suffixes)
            if (t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                t = t[..^suffix.Length].TrimEnd();
                unit = u;
                break;
            }
        if (!double.TryParse(t, NumberStyles.Float, L.Culture, out var v)
            && !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            return null;
        if (double.IsNaN(v) || double.IsInfinity(v)) return null;
        return v * PointsPer(unit);
    }

    private static readonly (string, LengthUnit)[] Suffixes =
    {
        ("inches", LengthUnit.Inches), ("inch", LengthUnit.Inches), ("in", LengthUnit.Inches), ("\"", LengthUnit.Inches),
        ("cm", LengthUnit.Centimetres), ("mm", LengthUnit.Millimetres),
        ("pt", LengthUnit.Points), ("pi", LengthUnit.Picas),
    };

    /// <summary>The unit's English name (callers translate it).</summary>
    public static string Name(LengthUnit unit) => unit switch
    {
        LengthUnit.Inches => "inches",
        LengthUnit.Centimetres => "centimetres",
        LengthUnit.Millimetres => "millimetres",
        LengthUnit.Picas => "picas",
        _ => "points",
    };

    /// <summary>The unit's short form, as stored in the preferences.</summary>
    public static string Abbrev(LengthUnit unit) => unit switch
    {
        LengthUnit.Inches => "in",
        LengthUnit.Centimetres => "cm",
        LengthUnit.Millimetres => "mm",
        LengthUnit.Picas => "pi",
        _ => "pt",
    };

    /// <summary>The unit a stored short form names; null for blank or unknown (= the region's).</summary>
    public static LengthUnit? FromAbbrev(string? abbrev) => (abbrev ?? "").Trim().ToLowerInvariant() switch
    {
        "in" => LengthUnit.Inches,
        "cm" => LengthUnit.Centimetres,
        "mm" => LengthUnit.Millimetres,
        "pt" => LengthUnit.Points,
        "pi" => LengthUnit.Picas,
        _ => null,
    };

    /// <summary>The unit a region measures in: centimetres where it is metric, else inches.</summary>
    public static LengthUnit DefaultFor(RegionInfo region) => region.IsMetric ? LengthUnit.Centimetres : LengthUnit.Inches;
}
