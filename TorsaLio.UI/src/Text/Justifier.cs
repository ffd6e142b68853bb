using System.Reflection;
using Avalonia.Media.TextFormatting;

namespace TorsaLio.Text;

/// <summary>
/// Justified paragraphs: every line but a paragraph's last is stretched to exactly the
/// column width, spare space put between the <b>words</b>. This uses Avalonia's own
/// <c>InterWordJustification</c> — the same one the framework uses for its justified
/// <c>TextBlock</c>s — so nothing here guesses; but it is <b>internal</b>, so it is reached
/// for once, here, by reflection, and degrades to no justification (ragged right) rather
/// than fail if that seam moves in a later Avalonia.
/// </summary>
internal static class Justifier
{
    /// <summary>
    /// Looked up once per process. It is null when the type or its one-double constructor is gone,
    /// and then Justify does nothing and lines stay ragged.
    /// </summary>
    private static readonly ConstructorInfo? Ctor =
        typeof(TextFormatter).Assembly.GetType("Avalonia.Media.TextFormatting.InterWordJustification")
              ?.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                               new[] { typeof(double) });

    public static bool Available => Ctor is not null;

    /// <summary>Stretch <paramref name="line"/> to <paramref name="width"/>.</summary>
    public static void Justify(TextLine line, double width)
    {
        if (Ctor is null) return;
        try
        {
            // Anything the constructor returns that is not JustificationProperties is ignored, so
            // the line is left unjustified.
            if (Ctor.Invoke(new object[] { width }) is JustificationProperties p) line.Justify(p);
        }
        catch
        {
            // A changed seam leaves the line ragged rather than crashing the editor.
        }
    }
}
