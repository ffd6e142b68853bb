using Avalonia.Media.TextFormatting;
using TorsaLio.Model;

namespace TorsaLio.Text;

/// <summary>
/// A laid-out line produced by applying one or more tab stops
/// to a text range.
/// </summary>
/// <param name="Line">The laid-out text line.</param>
/// <param name="X">The X position where the default non-leader line should be drawn.</param>
/// <param name="Start">The starting source character offset.</param>
/// <param name="Length">The number of characters in the range.</param>
/// <param name="Leader">Optional laid-out leader line.</param>
/// <param name="LeaderX">The X position where the leader line should be drawn.</param>
/// <param name="LeaderText">The source text of the leader.</param>
/// <param name="LeaderFormat">The resolved formatting for the leader text.</param>
public sealed record TabPiece(
    TextLine? Line,
    double X,
    int Start,
    int Length,
    TextLine? Leader = null,
    double LeaderX = 0,
    string? LeaderText = null,
    ResolvedRunFormat? LeaderFormat = null);
