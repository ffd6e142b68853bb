namespace TorsaLio.Citations;

/// <summary>
/// Flattened output token: 't' text, 'q'/'Q' open/close quote glyph,
/// '&lt;'/'&gt;' open/close formatting marker.
/// </summary>
public readonly record struct CslToken(char Kind, string Value)
{
    /// <summary>
    /// Value holds either text or a "property:value" marker tag.
    /// </summary>
    public static CslToken T(string s) => new('t', s);
}
