using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>An image in the manuscript, for Insert &gt; Picture to list.</summary>
public sealed class PictureEntry
{
    public required int Number { get; init; }
    public required ImageData Image { get; init; }
    public bool Floating { get; set; }   // a movable picture: outside the text flow, layered over it

    public List<string> Where { get; } = new();
    /// <summary>
    /// These read Image on every access rather than holding copies of its values.
    /// </summary>
    public string Description => Image.Description;
    public bool Decorative => Image.Decorative;
    public (int W, int H) Pixels => Image.PixelSize();
}
