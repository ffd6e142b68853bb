#nullable disable
using System.Collections.Generic;
using System.Linq;
using TorsaLio.Citations;

namespace TorsaLio.Model;

/// <summary>
/// One TC ("table of contents entry") field occurrence: its text, \f flag, \l level.
/// </summary>
public sealed class TcEntry
{
    public required string Text { get; init; }
    /// <summary>
    /// An entry written without \f belongs to the "C" list.
    /// </summary>
    public string Flag { get; init; } = "C";
    public int Level { get; init; } = 1;
}

/// <summary>
/// A TOC or INDEX field instruction — the authored \f flag, the \o outline range, \t
/// style→level pairs, \p/\n page-number options, a \c caption label, and the INDEX options.
/// </summary>
public sealed class TocFieldSpec
{
    /// <summary>The raw field text as written — preserved so a saved file round-trips.</summary>
    public string Instruction { get; init; } = "TOC";
    /// <summary>The authored \f flag naming a TC-driven list; null for everything else.</summary>
    public string Flag { get; init; }
    public string CaptionLabel { get; init; }
    /// <summary>\a: captions listed without their label and number.</summary>
    public bool OmitLabel { get; init; }
    /// <summary>This is an INDEX field rather than a TOC.</summary>
    public bool IsIndex { get; init; }
    /// <summary>This is a bibliography field.</summary>
    public bool IsBibliography { get; init; }
    /// <summary>The last field result, cached; null until set.</summary>
    public List<Paragraph> Cached { get; set; }
    /// <summary>The result entries last generated, diffed against the next rebuild.</summary>
    public List<Paragraph> Generated { get; set; } = new();
    /// <summary>Signature of the last generated result, so a refresh with no document
    /// change can be recognised as a no-op.</summary>
    public string LastSignature { get; set; } = "";
    /// <summary>\o: the outline levels [OutlineFrom, OutlineTo] that are listed.</summary>
    public int OutlineFrom { get; init; }
    public int OutlineTo { get; init; }
    public int IndexColumns { get; init; } = 1;
    public string IndexHeadings { get; init; }
    public bool IndexRunIn { get; init; }
    public string IndexEntrySeparator { get; init; } = ", ";
    public string IndexPageSeparator { get; init; } = ", ";
    public string IndexRangeSeparator { get; init; } = "–";
    /// <summary>
    /// Style names match regardless of case.
    /// </summary>
    public Dictionary<string, int> StyleLevels { get; init; } = new(System.StringComparer.OrdinalIgnoreCase);
    public bool DotLeader { get; init; } = true;
    /// <summary>\n: suppress the result's page numbers — the levels stay, the page numbers don't.</summary>
    public bool NoPageNumbers { get; init; }

    /// <summary>
    /// Cached and Generated are deep-copied. StyleLevels is rebuilt with the same case-insensitive
    /// comparer.
    /// </summary>
    public TocFieldSpec Clone() => new()
    {
        Instruction = Instruction, Flag = Flag, CaptionLabel = CaptionLabel,
        OmitLabel = OmitLabel, IsIndex = IsIndex, IsBibliography = IsBibliography, IndexHeadings = IndexHeadings,
        IndexRunIn = IndexRunIn, IndexColumns = IndexColumns,
        IndexEntrySeparator = IndexEntrySeparator, IndexPageSeparator = IndexPageSeparator,
        IndexRangeSeparator = IndexRangeSeparator,
        OutlineFrom = OutlineFrom, OutlineTo = OutlineTo,
        StyleLevels = new(StyleLevels, System.StringComparer.OrdinalIgnoreCase),
        DotLeader = DotLeader,
        NoPageNumbers = NoPageNumbers,
        Generated = Generated.Select(p => p.Clone()).ToList(),
        LastSignature = LastSignature,
        Cached = Cached?.Select(p => p.Clone()).ToList()
    };

    /// <summary>Parse a TOC, INDEX or bibliography field instruction.</summary>
    public static TocFieldSpec Parse(string instr)
    {
        // INDEX is checked first, then bibliography. Anything else is parsed as a TOC.
        if (IsIndexInstruction(instr)) return ParseIndex(instr);
        if (CitationFields.IsBibliography(instr)) return new() { Instruction = instr.Trim(), IsBibliography = true };
        string flag = null, captionLabel = null;
        int from = 0, to = 0;
        bool dot = true, omit = false, noPn = false;
        var styles = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        var tokens = Tokenize(instr);
        // The index is declared outside the loop because Next advances it to consume a switch's
        // argument.
        int i = 0;
        for (; i < tokens.Count; i++)
        {
            switch (tokens[i].ToLowerInvariant())
            {
                case @"\f":
                { string f = Next(); flag = f.Length > 0 ? f : "C"; break; }
                case @"\o":
                {
                    string o = Next();
                    // A bare \o lists levels 1–9. "2-4" gives 2..4, "3" gives 3..3, and an
                    // unparsable start becomes 1.
                    if (o.Length == 0) { from = 1; to = 9; break; }
                    var parts = o.Split('-');
                    from = int.TryParse(parts[0], out int a) ? a : 1;
                    to = parts.Length > 1 && int.TryParse(parts[1], out int b) ? b : from;
                    break;
                }
                case @"\t":
                {
                    // Arguments come as "Style,level,Style,level". An unpaired trailing name is
                    // dropped, and a pair with a non-numeric level is skipped.
                    var parts = Next().Split(',');
                    for (int j = 0; j + 1 < parts.Length; j += 2)
                        if (int.TryParse(parts[j + 1].Trim(), out int lvl))
                            styles[parts[j].Trim()] = lvl;
                    break;
                }
                case @"\p":
                { string v = Next(); dot = v.Trim().Length > 0 && v.Trim() != " " ? v.Contains('.') : false; if (v.Length == 0) dot = false; break; }
                case @"\n": noPn = true; break;
                case @"\c":
                { string c = Next(); if (c.Length > 0) captionLabel = c; break; }
                // \a with a label sets the caption label and omits label and number. Without a
                // label it does nothing.
                case @"\a":
                { string s = Next(); if (s.Length > 0) { captionLabel = s; omit = true; } break; }
            }
        }
        // When no switch chooses what to list, the TOC falls back to outline levels 1–3.
        if (flag == null && captionLabel == null && from == 0 && styles.Count == 0) { from = 1; to = 3; }
        return new() { Instruction = instr.Trim(), Flag = flag, CaptionLabel = captionLabel, OmitLabel = omit,
            OutlineFrom = from, OutlineTo = to, StyleLevels = styles, DotLeader = dot, NoPageNumbers = noPn };

        // Returns "" without consuming when the next token is a switch or there is none.
        string Next() => i + 1 < tokens.Count && !tokens[i + 1].StartsWith('\\') ? tokens[++i] : "";
    }

    /// <summary>Whether the instruction is an INDEX field.</summary>
    public static bool IsIndexInstruction(string instr)
    {
        // Null is treated as empty, so it is not an index.
        var t = (instr ?? "").TrimStart();
        // "INDEX" must end the text or be followed by whitespace, so "INDEXES" does not match.
        return t.StartsWith("INDEX", System.StringComparison.OrdinalIgnoreCase) &&
               (t.Length == 5 || char.IsWhiteSpace(t[5]));
    }

    static TocFieldSpec ParseIndex(string instr)
    {
        string headings = null;
        bool runIn = false;
        int columns = 1;
        string entrySep = ", ", pageSep = ", ", rangeSep = "–";
        var tokens = Tokenize(instr);
        // Starts at 1 to skip the field name token.
        int i = 1;
        for (; i < tokens.Count; i++)
        {
            switch (tokens[i].ToLowerInvariant())
            {
                case @"\h": headings = Next(); break;
                case @"\r": runIn = true; break;
                // Columns are clamped to 1–4. A non-numeric argument keeps 1.
                case @"\c": if (int.TryParse(Next(), out int c)) columns = System.Math.Clamp(c, 1, 4); break;
                case @"\e": entrySep = Next(); break;
                case @"\l": pageSep = Next(); break;
                case @"\g": rangeSep = Next(); break;
                case @"\z": Next(); break;  // compatibility format id — irrelevant to layout
            }
        }
        return new()
        {
            Instruction = instr.Trim(), IsIndex = true,
            IndexHeadings = headings, IndexRunIn = runIn, IndexColumns = columns,
            IndexEntrySeparator = entrySep, IndexPageSeparator = pageSep, IndexRangeSeparator = rangeSep
        };

        // A separator may itself start with a backslash; only a two-character switch ends the value.
        string Next() => i + 1 < tokens.Count && !(tokens[i + 1].StartsWith('\\') && tokens[i + 1].Length == 2) ? tokens[++i] : "";
    }

    public static List<string> Tokenize(string instr)
    {
        var r = new List<string>();
        // A quoted span becomes one token without its quotes, and may be empty. There is no escape
        // for a quote inside it.
        for (int i = 0; i < instr.Length;)
        {
            if (char.IsWhiteSpace(instr[i])) { i++; continue; }
            if (instr[i] == '"')
            {
                // An unclosed quote takes the rest of the string.
                int end = instr.IndexOf('"', i + 1); if (end < 0) end = instr.Length;
                r.Add(instr.Substring(i + 1, end - i - 1)); i = end + 1;
            }
            else
            {
                int end = i; while (end < instr.Length && !char.IsWhiteSpace(instr[end])) end++;
                r.Add(instr.Substring(i, end - i)); i = end;
            }
        }
        return r;
    }
}
