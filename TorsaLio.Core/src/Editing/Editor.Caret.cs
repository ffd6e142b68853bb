using System.Globalization;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>
    /// A word character: a letter or digit, an underscore, a combining mark or half of a
    /// surrogate pair, and an apostrophe standing between two letters ("don't" is one word).
    /// </summary>
    private static bool IsWordChar(string t, int i)
    {
        if (i < 0 || i >= t.Length) return false;
        char c = t[i];
        if (char.IsLetterOrDigit(c) || c == '_' || char.IsSurrogate(c)) return true;
        var cat = char.GetUnicodeCategory(c);
        if (cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark) return true;
        return c is '\'' or '’' && i > 0 && i + 1 < t.Length && char.IsLetter(t[i - 1]) && char.IsLetter(t[i + 1]);
    }

    /// <summary>
    /// The word at a position in the current story: the one the position stands in, or the one
    /// it stands just after. With no word there both ends are the position itself.
    /// </summary>
    public (DocPosition Start, DocPosition End) WordAt(DocPosition at)
    {
        var p = Clamp(at);
        string t = Paragraphs[p.Paragraph].Text;
        int s = p.Offset;
        // The caret right after a word's last letter counts as on that word.
        if (!IsWordChar(t, s) && IsWordChar(t, s - 1)) s--;
        if (!IsWordChar(t, s)) return (p, p);
        int e = s;
        while (IsWordChar(t, s - 1)) s--;
        while (IsWordChar(t, e)) e++;
        return (new DocPosition(p.Paragraph, s), new DocPosition(p.Paragraph, e));
    }

    /// <summary>
    /// Ctrl+Right: to the start of the next word, past the spaces after this one. Ctrl+Left: to
    /// the start of this word, or of the one before. At a paragraph's edge the step crosses into
    /// the next or previous paragraph.
    /// </summary>
    public DocPosition MoveByWord(DocPosition from, int direction)
    {
        var p = Clamp(from);
        string t = Paragraphs[p.Paragraph].Text;
        int i = p.Offset;
        if (direction > 0)
        {
            if (i >= t.Length)
                return p.Paragraph + 1 < Paragraphs.Count ? Clamp(new DocPosition(p.Paragraph + 1, 0)) : p;
            if (IsWordChar(t, i)) while (IsWordChar(t, i)) i++;
            else if (!char.IsWhiteSpace(t[i])) i++;          // a mark of punctuation is a stop of its own
            while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
            return Clamp(new DocPosition(p.Paragraph, i));
        }
        if (i == 0 || (Clamp(new DocPosition(p.Paragraph, 0)) == p))
            return p.Paragraph > 0 ? Clamp(new DocPosition(p.Paragraph - 1, Paragraphs[p.Paragraph - 1].Length)) : p;
        while (i > 0 && char.IsWhiteSpace(t[i - 1])) i--;
        if (IsWordChar(t, i - 1)) while (IsWordChar(t, i - 1)) i--;
        else if (i > 0) i--;
        return Clamp(new DocPosition(p.Paragraph, i));
    }

    /// <summary>
    /// One character left or right, a surrogate pair counting as one; at a paragraph's edge the
    /// caret goes to the next paragraph's start or the previous one's end.
    /// </summary>
    public DocPosition MoveByCharacter(DocPosition from, int direction)
    {
        var p = Clamp(from);
        string t = Paragraphs[p.Paragraph].Text;
        int i = p.Offset;
        if (direction > 0)
        {
            if (i >= t.Length)
                return p.Paragraph + 1 < Paragraphs.Count ? Clamp(new DocPosition(p.Paragraph + 1, 0)) : p;
            int step = i + 1 < t.Length && char.IsHighSurrogate(t[i]) && char.IsLowSurrogate(t[i + 1]) ? 2 : 1;
            return Clamp(new DocPosition(p.Paragraph, i + step));
        }
        if (i == 0 || (Clamp(new DocPosition(p.Paragraph, 0)) == p))
            return p.Paragraph > 0 ? Clamp(new DocPosition(p.Paragraph - 1, Paragraphs[p.Paragraph - 1].Length)) : p;
        int back = i >= 2 && char.IsLowSurrogate(t[i - 1]) && char.IsHighSurrogate(t[i - 2]) ? 2 : 1;
        return Clamp(new DocPosition(p.Paragraph, i - back));
    }
}
