/*
 * Holds mutable counts of paragraphs, headings, tables and pictures, plus text notes.
 */
namespace TorsaLio.Io.Markdown;

public sealed class MarkdownReport
{
    public int Paragraphs { get; set; }
    public int Headings { get; set; }
    public int Tables { get; set; }
    public int Pictures { get; set; }
    /// <summary>
    /// The list cannot be replaced; callers add notes to it, starting from empty.
    /// </summary>
    public List<string> Notes { get; } = [];
}
