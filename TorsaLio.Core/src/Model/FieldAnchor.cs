#nullable enable
namespace TorsaLio.Model;

/// <summary>A field's instruction, and whether a separate mark comes before its result.</summary>
public sealed record FieldAnchor(string Instruction, bool HasSeparate);
