#nullable enable
namespace TorsaLio.Model;

using System.Linq;

/// <summary>One comment in a document's comment sheet, with its place in a conversation and
/// its resolved state.</summary>
public sealed class Comment
{
    public string Author { get; set; } = "";
    public string Initials { get; set; } = "";
    public DateTime? Date { get; set; }
    public int Id { get; set; }
    public List<Paragraph> Paragraphs { get; } = [];
    public string Text { get => string.Join("\n", Paragraphs.Select(p => p.Text)); set { Paragraphs.Clear(); foreach (string s in value.Replace("\r\n", "\n").Split('\n')) { var p = new Paragraph { StyleId = "CommentText" }; if (s.Length > 0) p.Runs.Add(Run.OfText(s)); Paragraphs.Add(p); } if (Paragraphs.Count == 0) Paragraphs.Add(new Paragraph { StyleId = "CommentText" }); } }

    /// <summary>True when the comment is marked as resolved.</summary>
    public bool Done { get; set; }

    /// <summary>The comment this one replies to; null for a comment that stands on its own.</summary>
    public int? ParentId { get; set; }

    public Comment Clone() { var c = new Comment { Id = Id, Author = Author, Initials = Initials, Date = Date, Done = Done, ParentId = ParentId }; foreach (var p in Paragraphs) c.Paragraphs.Add(p.Clone()); return c; }
}

/// <summary>A field in a story: its instruction, and what is kept of its last result.</summary>
public sealed class FieldSpan
{
    public FieldSpan? Parent { get; init; }
    /// <summary>True for a locked field, which keeps its last result.</summary>
    public bool Locked { get; set; }
    /// <summary>The last result, kept whole.</summary>
    public List<Run>? SavedResult { get; set; }
    public bool LastResultWasError { get; set; }
    /// <summary>True when the field's result was empty.</summary>
    public bool EmptyResult { get; set; }
    /// <summary>True when no separate mark was read.</summary>
    public bool NoSeparate { get; set; }
    public string Instruction { get; set; } = "";

    /// <summary>Whether an instruction is a cross-reference: REF, PAGEREF, NOTEREF, or a name
    /// that begins with an underscore.</summary>
    public static bool IsCrossReference(string instruction)
    {
        var word = FirstWord(instruction);
        return word.Equals("REF", StringComparison.OrdinalIgnoreCase) || word.Equals("PAGEREF", StringComparison.OrdinalIgnoreCase)
            || word.Equals("NOTEREF", StringComparison.OrdinalIgnoreCase) || (word.Length > 1 && word[0] == '_');
    }
    /// <summary>Whether a field's result follows the document: a cross-reference, or one of
    /// the fields listed in <see cref="LiveNames"/>.</summary>
    public static bool IsLive(string instruction)
    {
        if (IsCrossReference(instruction)) return true;
        var word = FirstWord(instruction);
        foreach (var name in LiveNames)
            if (word.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    static readonly string[] LiveNames = ["PAGE", "NUMPAGES", "SECTIONPAGES", "DATE", "TIME", "FILENAME", "AUTHOR", "TITLE",
        "SUBJECT", "KEYWORDS", "COMMENTS", "DOCPROPERTY", "SEQ", "STYLEREF", "CITATION"];

    /// <summary>The first word of an instruction, after any leading spaces, up to the next
    /// space; empty when there is none or the instruction begins with a switch.</summary>
    static ReadOnlySpan<char> FirstWord(string instruction)
    {
        var s = instruction.AsSpan().TrimStart();
        if (s.Length == 0 || s[0] == '\\') return ReadOnlySpan<char>.Empty;
        int end = 0;
        while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
        return s[..end];
    }
}
/// <summary>One bookmark's edge: which it is, and where in the story it holds its place.</summary>
public sealed class BookmarkMark
{
    public string Name { get; set; } = "";
    public int Offset { get; set; }
    /// <summary>Whether it opens or closes its bookmark.</summary>
    public bool IsStart { get; set; }
    public BookmarkMark Clone() => new() { Name = Name, Offset = Offset, IsStart = IsStart };
}
/// <summary>A footnote or an endnote.</summary>
public sealed class Footnote
{
    /// <summary>A custom mark for the note, or empty.</summary>
    public string Mark { get; set; } = "";

    public int Id { get; set; }
    public bool IsEndnote { get; set; }

    /// <summary>A note with its mark and one empty paragraph, the way Word adds one.</summary>
    public static Footnote New(bool endnote)
    {
        var f = new Footnote { IsEndnote = endnote };
        var p = new Paragraph { StyleId = endnote ? "EndnoteText" : "FootnoteText" };
        p.Runs.Add(Run.FootnoteRefRun(null, new RunFormat { Vertical = VerticalPosition.Superscript }));
        p.Runs.Add(Run.OfText(" "));
        f.Paragraphs.Add(p);
        return f;
    }

    public List<Paragraph> Paragraphs { get; } = [];

    public Footnote Clone()
    {
        var f = new Footnote { Id = Id, IsEndnote = IsEndnote, Mark = Mark };
        foreach (var p in Paragraphs) f.Paragraphs.Add(p.Clone());
        return f;
    }
}
