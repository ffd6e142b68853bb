namespace TorsaLio.Model;

/// <summary>
/// A packed RGB color (8 bits per channel). Immutable and comparable.
/// Formatting palettes index by this.
/// </summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>The canonical black used when a run carries no explicit color.</summary>
    public static readonly Rgb Black = new(0, 0, 0);

    /// <summary>The canonical white.</summary>
    public static readonly Rgb White = new(255, 255, 255);

    /// <summary>Six-digit hex RRGGBB, no alpha (DOCX's color format).</summary>
    public string ToHex() => $"{R:X2}{G:X2}{B:X2}";

    /// <summary>Whether <paramref name="text"/> is a parseable 6-digit RRGGBB hex
    /// color, WITHOUT throwing.</summary>
    public static bool IsHex(string? text)
    {
        // A null text counts as empty. Whitespace and every leading '#' are dropped, so " ##ff00aa
        // " passes, and hex digits of either case are accepted.
        var t = (text ?? "").Trim().TrimStart('#');
        return t.Length == 6 && t.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Parse "RRGGBB" (a leading "#" tolerated). Anything that isn't a parseable
    /// 6-digit RRGGBB returns <see cref="Black"/> rather than throwing.
    /// </summary>
    public static Rgb FromHex(string hex)
    {
        // Unlike IsHex, a null argument throws here.
        hex = hex.Trim().TrimStart('#');
        // Invalid input and "000000" both yield Black; callers must use IsHex to tell them apart.
        if (!IsHex(hex)) return Black;
        return new Rgb(Convert.ToByte(hex.Substring(0, 2), 16),
                       Convert.ToByte(hex.Substring(2, 2), 16),
                       Convert.ToByte(hex.Substring(4, 2), 16));
    }
}
