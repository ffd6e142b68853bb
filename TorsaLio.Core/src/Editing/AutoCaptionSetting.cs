using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// Settings for an auto-inserted caption: its label, whether it sits above or below the
/// floatable and how its number is formatted.
/// </summary>
public sealed record AutoCaptionSetting(string Label, bool Above, CaptionNumbering Numbering);

/// <summary>
/// How a caption's running number is rendered: the number format, whether a chapter number is
/// included, with <see cref="ChapterLevel"/> choosing the heading level carrying the chapter number
/// and <see cref="Separator"/> the text joining chapter and sequence.
/// </summary>
public sealed record CaptionNumbering(
    NumberFormat Format = NumberFormat.Decimal,
    bool IncludeChapter = false,
    int ChapterLevel = 1,
    string Separator = "‑");
