namespace TorsaLio.Model;

/// <summary>
/// A paragraph's text-frame properties (OOXML w:framePr): either a drop cap, or a paragraph
/// floated in a frame of its own. Lengths are in points; string values keep the OOXML names.
/// </summary>
public sealed class FrameProps
{
    /// <summary>"drop" or "margin" for a drop cap; null otherwise.</summary>
    public string? DropCap { get; set; }

    /// <summary>Lines a drop cap spans.</summary>
    public int Lines { get; set; }

    public bool IsDropCap => DropCap is { Length: > 0 } d && d != "none";

    public double? Width { get; set; }
    public double? Height { get; set; }

    /// <summary>auto | atLeast | exact.</summary>
    public string HeightRule { get; set; } = "auto";

    public double? X { get; set; }
    public double? Y { get; set; }

    /// <summary>An alignment (left, center, right, inside, outside / top, center, bottom…) that
    /// wins over <see cref="X"/>/<see cref="Y"/>.</summary>
    public string? XAlign { get; set; }
    public string? YAlign { get; set; }

    /// <summary>text | margin | page.</summary>
    public string HAnchor { get; set; } = "text";
    public string VAnchor { get; set; } = "text";

    /// <summary>around | notBeside | none | tight | through | auto.</summary>
    public string Wrap { get; set; } = "around";

    /// <summary>Distance kept from the text beside and above/below.</summary>
    public double HSpace { get; set; }
    public double VSpace { get; set; }

    public FrameProps Clone() => (FrameProps)MemberwiseClone();
}
