using Avalonia.Media;

namespace TorsaLio.Spelling;

/// <summary>
/// One proofing mark as the page draws it: from <paramref name="X"/> across
/// <paramref name="Width"/> under <paramref name="Baseline"/> (page units), in its colour —
/// spelling red, punctuation blue.
/// </summary>
public readonly record struct UnderlinedRange(double X, double Width, double Baseline, Color Colour);
