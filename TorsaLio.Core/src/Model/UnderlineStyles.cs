using TorsaLio.L10n;

namespace TorsaLio.Model;

/// <summary>
/// The ways an underline's mark can be drawn, and the words the three storage formats name them by —
/// OOXML's <c>ST_Underline</c> values, which RTF's <c>\ul</c> words and LibreOffice's
/// <c>text-underline-*</c> attributes map onto, straight or wavy.
/// </summary>
public static class UnderlineStyles
{
    /// <summary>Two lines rather than one.</summary>
    public static bool IsDouble(string s) => s is "double" or "wavyDouble";
    /// <summary>A wave rather than a dash.</summary>
    public static bool IsWave(string s) => s is "wave" or "wavyDouble";
    /// <summary>Short marks in a line rather than dashes.</summary>
    public static bool IsDotted(string s) => s == "dotted";
    /// <summary>Dashes rather than one continuous line.</summary>
    public static bool IsDashed(string s) => s is "dash" or "dashLong" or "dotDash" or "dotDotDash";

    /// <summary>The styling line's declarations for a document's underline.</summary>
    public static string Css(string style, Rgb? colour)
    {
        var parts = new List<string>();
        // Double is tested before wave, so "wavyDouble" comes out as a double line without the
        // wave. Every dashed kind collapses to "dashed", while single, thick and words name no
        // style.
        var line = IsDouble(style) ? "double" : IsDotted(style) ? "dotted"
                 : IsDashed(style) ? "dashed" : IsWave(style) ? "wavy" : null;
        if (line != null) parts.Add($"text-decoration-style: {line}");
        // Thick only widens the line, to a fixed 2px.
        if (style == "thick") parts.Add("text-decoration-thickness: 2px");
        if (colour is { } c) parts.Add($"text-decoration-color: #{c.ToHex()}");
        // The result is empty where nothing was added, so a plain single or words underline with
        // no colour gives no declarations at all.
        return parts.Count > 0 ? "text-decoration: underline; " + string.Join("; ", parts) : "";
    }

    /// <summary>The underline attributes an ODT's underlined text carries.</summary>
    public static string OdtAttributes(string style, Rgb? colour)
    {
        // Only the line's pattern goes here. Double, thick and words fall through to "solid" or
        // "wave", and the type, width and mode attributes below carry them.
        var kind = IsDotted(style) ? "dotted" : style switch
        {
            "dash" => "dash", "dashLong" => "long-dash", "dotDash" => "dot-dash",
            "dotDotDash" => "dot-dot-dash", _ => IsWave(style) ? "wave" : "solid",
        };
        // A missing colour is written as "font-color", so the underline follows the ink. FromOdt
        // reads these attributes back, and a plain single line reads there as null rather than
        // "single".
        return $" style:text-underline-style=\"{kind}\"" +
               $" style:text-underline-type=\"{(IsDouble(style) ? "double" : "single")}\"" +
               $" style:text-underline-width=\"{(style == "thick" ? "bold" : "auto")}\"" +
               (style == "words" ? " style:text-underline-mode=\"skip-white-space\"" : "") +
               " style:text-underline-color=\"" + (colour is { } c ? "#" + c.ToHex().ToLowerInvariant() : "font-color") + "\"";
    }

    /// <summary>An ODT's reading with the exporter's own words.</summary>
    public static string? FromOdt(string style, string? type, string? width, string? mode) =>
        style switch
        {
            "dotted" => "dotted",
            "dash" => "dash",
            "long-dash" => "dashLong",
            "dot-dash" => "dotDash",
            "dot-dot-dash" => "dotDotDash",
            "wave" => type == "double" ? "wavyDouble" : "wave",
            _ => type == "double" ? "double" : width == "bold" ? "thick" :
                 mode == "skip-white-space" ? "words" : null,
        };

    /// <summary>The named model style's RTF control word.</summary>
    public static string Rtf(string style) => style switch
    {
        "double" => @"\uldb",
        "dotted" => @"\uld",
        "dash" => @"\uldash",
        "dashLong" => @"\ulldash",
        "dotDash" => @"\uldashd",
        "dotDotDash" => @"\uldashdd",
        "wave" => @"\ulwave",
        "wavyDouble" => @"\ululdbwave",
        "words" => @"\ulw",
        "thick" => @"\ulth",
        _ => @"\ul",
    };

    /// <summary>An RTF control word by the model style it stands for — null where it does not read as one.</summary>
    public static string? FromRtf(string word) => word switch
    {
        "ul" => "single",
        "uldb" => "double",
        "uld" => "dotted",
        "uldash" => "dash",
        "ulldash" => "dashLong",
        "uldashd" => "dotDash",
        "uldashdd" => "dotDotDash",
        "ulwave" => "wave",
        "ululdbwave" => "wavyDouble",
        "ulw" => "words",
        "ulth" => "thick",
        _ => null,
    };

    /// <summary>Label, model style.</summary>
    public static readonly (string Label, string? Style)[] Choices =
    [
        (L.N("None"), null),
        (L.N("Single"), "single"), (L.N("Double"), "double"),
        (L.N("Dotted"), "dotted"), (L.N("Dashed"), "dash"),(L.N("Dash-dot"), "dotDash"),
        (L.N("Wavy"), "wave"), (L.N("Words only"), "words"), (L.N("Thick"), "thick"),
        (L.N("Long dash"), "dashLong"), (L.N("Dash-dot-dot"), "dotDotDash"), (L.N("Double wavy"), "wavyDouble"),
    ];
}
