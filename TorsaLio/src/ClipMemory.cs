using TorsaLio.Editing;

namespace TorsaLio.UI;

/// <summary>
/// A one-slot memory for structured clipboard content.
///
/// So: when we COPY, we record { html, clip }. When we PASTE, if the clipboard
/// HTML matches what we copied, we use the rich clip instead of re-parsing.
/// </summary>
public static class ClipMemory
{
    private static string? _html;
    private static ClipContent? _clip;

    /// <summary>
    /// Overwrites any earlier copy; only the latest pair can match.
    /// </summary>
    public static void Remember(string html, ClipContent clip)
    {
        _html = Norm(html);
        _clip = clip;
    }

    /// <summary>Returns the remembered clip if the pasted HTML is the one we copied.</summary>
    public static ClipContent? Match(string html)
    {
        if (html == null || _html == null || _clip == null) return null;
        return Norm(html) == _html ? _clip : null;
    }

    /// <summary>
    /// CRLF versus LF, trailing NUL characters and outer whitespace are ignored, so "a\r\nb\0 "
    /// matches "a\nb".
    /// </summary>
    private static string Norm(string s)
        => s.Replace("\r\n", "\n").TrimEnd('\0').Trim();
}
