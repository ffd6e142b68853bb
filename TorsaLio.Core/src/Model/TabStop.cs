using System.Linq;

namespace TorsaLio.Model;

/// <summary>A custom tab stop within a paragraph (OOXML <c>w:tab</c>), position in points measured
/// from the left margin.</summary>
public readonly record struct TabStop(double Position, TabKind Kind = TabKind.Left, TabLeader Leader = TabLeader.None);
