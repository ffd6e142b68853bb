namespace TorsaLio.Model;

/// <summary>
/// A horizontal rule (HTML's &lt;hr&gt;, Word's "horizontal line"): a drawn bar, or a picture
/// drawn as the line. It stands either as a paragraph's whole content
/// (<see cref="Paragraph.Rule"/>) or among the words as a rule run (<see cref="Run.Rule"/>).
/// Lengths are in points.
/// </summary>
public sealed class HorizontalRule
{
    /// <summary>Thickness of a drawn rule.</summary>
    public double Height { get; set; } = 1.5;

    /// <summary>Width when <see cref="Percent"/> is 0.</summary>
    public double Width { get; set; }

    /// <summary>Width in tenths of a percent of the line (1000 = full); 0 = <see cref="Width"/>
    /// points; null = the full width.</summary>
    public int? Percent { get; set; }

    public Alignment Align { get; set; } = Alignment.Center;

    /// <summary>A solid bar rather than the shaded (engraved) look.</summary>
    public bool NoShade { get; set; }

    /// <summary>Fill colour; null = the default grey.</summary>
    public Rgb? Fill { get; set; }

    /// <summary>For a picture rule: the picture drawn as the line.</summary>
    public ImageData? Image { get; set; }

    public bool IsPicture => Image != null;

    /// <summary>Room kept on the line for the rule: its height with 2.5pt above and below.</summary>
    public double Need => (Image?.HeightPt ?? Height) + 5;

    private static readonly Rgb Grey = new(160, 160, 160);
    private static readonly Rgb Light = new(227, 227, 227);

    /// <summary>
    /// The rectangles that draw the rule on a line of <paramref name="width"/> starting at
    /// <paramref name="left"/>, centred in the taller of <paramref name="lineHeight"/> and
    /// <see cref="Need"/> below <paramref name="top"/>: (x, top, width, height, colour).
    /// </summary>
    public IEnumerable<(double, double, double, double, Rgb)> Rects(double left, double width, double top, double lineHeight)
    {
        double w = Percent switch
        {
            null => width,
            0 => Width > 0 ? Width : width,
            { } pc => width * pc / 1000.0,
        };
        w = Math.Min(w, width);
        double x = Align switch
        {
            Alignment.Center => left + (width - w) / 2,
            Alignment.Right => left + width - w,
            _ => left,
        };
        double h = Math.Max(0.25, Height);
        double y = top + (Math.Max(lineHeight, Need) - h) / 2;
        if (NoShade || Fill != null || h < 1)
        {
            yield return (x, y, w, h, Fill ?? Grey);
            yield break;
        }
        // The shaded look: a grey upper half over a light lower half, like an engraved line.
        yield return (x, y, w, h / 2, Grey);
        yield return (x, y + h / 2, w, h - h / 2, Light);
    }

    /// <summary>
    /// A paragraph holding nothing but one rule run becomes a rule paragraph: a drawn rule
    /// leaves the paragraph empty, a picture rule keeps its picture as the paragraph's one
    /// image run (the same image, so writers can tell it is the rule's).
    /// </summary>
    public static void LiftLoneRules(Document doc)
    {
        foreach (var p in doc.AllParagraphs())
        {
            if (p.Rule != null || p.Runs.Count != 1 || p.Runs[0].Rule is not { } rule) continue;
            var run = p.Runs[0];
            p.Rule = rule;
            p.Runs.Clear();
            if (rule.Image is { } img)
            {
                var pic = Run.ImageRun(img);
                pic.Format = run.Format.Clone();
                p.Runs.Add(pic);
            }
            else p.MarkFormat = run.Format.Clone();
            p.Touch();
        }
    }

    public HorizontalRule Clone() => (HorizontalRule)MemberwiseClone();
}
