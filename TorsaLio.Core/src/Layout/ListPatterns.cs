using System.Globalization;
using System.Text;

namespace TorsaLio.Layout;

public static class ListPatterns
{
    /// <summary>
    /// A bullet label's glyph: a bullet with its own font, an empty or multi-character text,
    /// or a control or private-use character prints as "•". Ordinary typed bullets print
    /// the paragraph text itself.
    /// </summary>
    public static string BulletGlyph(string text, string? font) =>
        font is { Length: > 0 } || string.IsNullOrEmpty(text) || new StringInfo(text).LengthInTextElements != 1
            ? "•"
            : text[0] is var c && c is < '\uE000' or > '\uF8FF' && !char.IsControl(c)
                ? text // an ordinary typed bullet character: printed with the paragraph font
                : "•";

    /// <summary><c>%n.</c> per level from level 0 through the item's own level; <paramref name="full"/> is Legal's (every level 0..own level).</summary>
    public static string Build(int level, string prefix, string suffix, bool full)
    {
        var b = new StringBuilder(prefix);
        if (full)
        {
            // Legal style prefixes every ancestor level: level 2 full gives "%1.%2.%3" before the
            // suffix; without full it is just "%3".
            for (int i = 0; i < level; i++)
            {
                b.Append('%').Append(i + 1).Append('.');
            }
        }

        return b.Append('%').Append(level + 1).Append(suffix).ToString();
    }

    /// <summary>
    /// LVLTEXT decomposition: the literal prefix before the FIRST
    /// <c>%n</c> digit-reference, the literal suffix after the LAST one, and whether more
    /// than one reference sits between them (an inherited multi-level display-number list
    /// like (i) v | (ii) | (iii), whose label needs a sub-draw join the renderer doesn't
    /// have — a single faithful literal text line is the documented concession).
    /// Defaults ("" and ".") for pathological definitions.
    /// </summary>
    public static (string Prefix, string Suffix, bool MultiReference) Split(string? pattern)
    {
        // Null or empty patterns get the same defaults as a pattern without references.
        if (pattern == null || pattern.Length <= 0) return ("", ".", false);
        int first = -1, last = -1, refs = 0;
        // Stops one short of the end because a reference needs a digit after the '%'.
        for (int i = 0; i + 1 < pattern.Length; i++)
        {
            if (pattern[i] == '%' && char.IsDigit(pattern[i + 1]))
            {
                if (first < 0) first = i;
                last = i;
                refs++;
                i++; // two-digit refs are per-level counter changes, not multi-level labels — assumed single-digit
            }
        }

        // The suffix skips the '%' and one digit of the last reference. "(%1)" gives ("(", ")",
        // false) and "%1.%2." gives ("", ".", true).
        return first < 0
            ? ("", ".", false)
            : (pattern[..first], pattern[(last + 2)..], refs > 1);
    }
}
