namespace TorsaLio.Model;

/// <summary>
/// A floating object anchored to a paragraph: a picture or a text box, placed by reference
/// (<see cref="HRef"/>/<see cref="VRef"/>) either aligned or at an offset, with the text
/// wrapping around it as <see cref="Wrap"/> says. Lengths are in points.
/// </summary>
public sealed class FloatingFrame
{
    public FrameKind Kind { get; set; }

    /// <summary>For a picture: the image.</summary>
    public ImageData? Image { get; set; }

    /// <summary>For a text box: its paragraphs.</summary>
    public List<Paragraph> Paragraphs { get; set; } = new();

    public string Name { get; set; } = "";

    public double Width { get; set; }
    public double Height { get; set; }

    // Position: what it is measured from, an alignment (None = use the offset), and the offset.
    public FrameRef HRef { get; set; } = FrameRef.Column;
    public FrameAlign HAlign { get; set; }
    public double HOffset { get; set; }
    public FrameRef VRef { get; set; } = FrameRef.Paragraph;
    public FrameAlign VAlign { get; set; }
    public double VOffset { get; set; }

    public WrapKind Wrap { get; set; } = WrapKind.Square;

    /// <summary>The sides text wraps on: bothSides | left | right | largest.</summary>
    public string WrapText { get; set; } = "bothSides";

    public bool BehindText { get; set; }

    /// <summary>Tight/through wrap outline in 21600ths of the frame; null = its rectangle.</summary>
    public (long, long)[]? WrapPolygon { get; set; }
    public bool WrapPolygonEdited { get; set; }

    /// <summary>Distance kept between the frame and the text around it.</summary>
    public double DistTop { get; set; }
    public double DistBottom { get; set; }
    public double DistLeft { get; set; }
    public double DistRight { get; set; }

    /// <summary>Extra room the drawing's effects (shadow, outline) take beyond its size.</summary>
    public double EffectTop { get; set; }
    public double EffectBottom { get; set; }
    public double EffectLeft { get; set; }
    public double EffectRight { get; set; }

    /// <summary>A text box's inner padding (Word's defaults: 7.2pt sides, 3.6pt top and bottom).</summary>
    public double InsetTop { get; set; } = 3.6;
    public double InsetBottom { get; set; } = 3.6;
    public double InsetLeft { get; set; } = 7.2;
    public double InsetRight { get; set; } = 7.2;

    /// <summary>Width of the text box's outline; 0 = none.</summary>
    public double LineWidth { get; set; }

    /// <summary>The image stays shared; the text box's paragraphs are copied.</summary>
    public FloatingFrame Clone()
    {
        var f = (FloatingFrame)MemberwiseClone();
        f.Paragraphs = Paragraphs.Select(p => p.Clone()).ToList();
        f.WrapPolygon = (((long, long)[]?)WrapPolygon?.Clone());
        return f;
    }
}
