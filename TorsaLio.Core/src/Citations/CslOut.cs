/*
 * Defines the render tree that CslFlatten walks: text leaves, and spans that carry CSL formatting
 * over an ordered child list, with emptiness computed recursively.
 */
namespace TorsaLio.Citations;

/// <summary>Node of the CSL render tree.</summary>
public abstract class CslOut
{
    public abstract bool IsEmpty { get; }
}

/// <summary>Literal text leaf.</summary>
public sealed class CslText : CslOut
{
    public string Text;
    public CslText(string text) { Text = text; }

    public override bool IsEmpty => Text.Length == 0;
}

/// <summary>Formatted group of child nodes.</summary>
public sealed class CslSpan : CslOut
{
    public string? FontStyle;
    public string? FontVariant;
    public string? FontWeight;
    public string? TextDecoration;
    public string? VerticalAlign;
    public string? Display;
    public bool Quotes;
    public bool NoCase;
    public bool NoDecor;

    /// <summary>
    /// A span with no children counts as empty, as does one holding only empty text; Emit then
    /// drops it along with its quotes and markup.
    /// </summary>
    public override bool IsEmpty => Children.All(c => c.IsEmpty);

    public readonly List<CslOut> Children = new();

    public CslSpan() { }
    public CslSpan(IEnumerable<CslOut> kids) { Children.AddRange(kids); }

    /// <summary>
    /// NoCase is left out, so a span that sets only NoCase reports no formatting.
    /// </summary>
    public bool HasFormatting =>
        FontStyle != null || FontVariant != null || FontWeight != null || TextDecoration != null
        || VerticalAlign != null || Display != null || Quotes || NoDecor;
}
