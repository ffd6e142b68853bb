using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaLio.Publishing;

public enum Destination
{
    KdpPrint,
    KdpEbook,
    IngramPrint,
    IngramEbook,
    KoboEbook,
    GooglePlayEbook,
    NookEbook,
    AppleBooksEbook,
}

public enum DisclaimerKind
{
    None,
    Information,
    NotAdvice,
    Fiction,
}

/// <summary>
/// How a manuscript declared its generation, and therefore whether the
/// front-of-book disclosure is owed.
/// </summary>
public enum AiNoteKind
{
    /// <summary>
    /// None is the zero value, so an unset AiNoteKind means no generation was declared.
    /// </summary>
    None,
    Collaboration,
}
