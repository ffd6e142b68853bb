using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>Parsed field instruction: name, positional arguments and SWITCHES (\x with or without
/// argument), raw values WITHOUT quotes, e.g. \o "1-3" gives o the value 1-3.</summary>
public sealed class FieldInstruction
{
    /// <summary>Uppercase field type name (e.g. "REF", "TOC"); empty = no field name.
    /// Bare bookmark references without REF (e.g. { bookmark }) count as REF instead.</summary>
    public string Name { get; init; } = "";
    /// <summary>positional arguments in order (e.g. REF target)</summary>
    public List<string> Arguments { get; } = [];
    /// <summary>Switches in order: (character without \, value or null)</summary>
    public List<(char Key, string? Value)> Switches { get; } = [];
    /// <summary>Unmodified source text of the instruction.</summary>
    public string Raw { get; init; } = "";

    /// <summary>
    /// Switch keys match regardless of case, so Has('O') finds \o.
    /// </summary>
    public bool Has(char key) => Switches.Any(s => char.ToLowerInvariant(s.Key) == char.ToLowerInvariant(key));

    public string? Value(char key)
        => Switches.FirstOrDefault(s => char.ToLowerInvariant(s.Key) == char.ToLowerInvariant(key)).Value;

    /// <summary>General formatting switches \* Name (e.g. \* Arabic, \* MERGEFORMAT).</summary>
    public IEnumerable<string> GeneralFormats() =>
        Switches.Where(s => s.Key == '*' && s.Value != null).Select(s => s.Value!);

    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "REF","PAGEREF","NOTEREF","TOC","TC","XE","PAGE","NUMPAGES","SECTIONPAGES","SECTION",
        "DATE","TIME","CREATEDATE","SAVEDATE","PRINTDATE","FILENAME","AUTHOR","TITLE","SUBJECT",
        "KEYWORDS","COMMENTS","DOCPROPERTY","STYLEREF","SEQ","HYPERLINK","MERGEFIELD","IF",
        "INCLUDEPICTURE","INCLUDETEXT","SYMBOL","QUOTE","SET","ASK","FILLIN","INDEX",
        "NUMWORDS","NUMCHARS","LASTSAVEDBY","USERNAME","USERINITIALS","TEMPLATE","EDITTIME","REVNUM",
        "AUTONUM","AUTONUMLGL","AUTONUMOUT","LISTNUM","BIBLIOGRAPHY","CITATION","FORMTEXT",
        "FORMCHECKBOX","FORMDROPDOWN","EQ","ADVANCE","BARCODE","DATABASE","EMBED","LINK",
        "MACROBUTTON","GOTOBUTTON","PRINT","RD","TA","TOA","INFO","COMPARE","SKIPIF","NEXT","NEXTIF",
        "MERGEREC","MERGESEQ","ADDRESSBLOCK","GREETINGLINE","DOCVARIABLE"
    };

    public static FieldInstruction Parse(string instruction)
    {
        // A null instruction is parsed as empty, giving an empty Name, no arguments and no
        // switches.
        var tokens = TocFieldSpec.Tokenize(instruction ?? "");
        var fi = new FieldInstruction { Raw = instruction ?? "", Name = "" };
        int i = 0;
        // When the first token is a switch, Name stays empty and every token goes through the
        // switch loop.
        if (tokens.Count > 0 && !tokens[0].StartsWith('\\'))
        {
            var first = tokens[0];
            if (Known.Contains(first))
            {
                i = 1;
                // A new instance is needed because Name is init-only. Nothing has been added to
                // the lists yet, so nothing is lost.
                fi = new FieldInstruction { Raw = fi.Raw, Name = first.ToUpperInvariant() };
            }
            else if (first.Length > 0 && (first[0] == '_' || char.IsLetter(first[0]))
                     && first.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            {
                // For example, "Chapter1" gives Name REF with argument Chapter1.
                fi = new FieldInstruction { Raw = fi.Raw, Name = "REF" };   // Bookmark ref WITHOUT REF
                fi.Arguments.Add(first);
                i = 1;
            }
            else
            {
                i = 1;    // unknown field name: keep it as the name and skip it
                fi = new FieldInstruction { Raw = fi.Raw, Name = first.ToUpperInvariant() };
            }
        }
        for (; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // A lone backslash is kept as an argument instead of a switch.
            if (!t.StartsWith('\\') || t.Length < 2) { fi.Arguments.Add(t); continue; }
            // Only the character after the backslash is the key; any further characters in the
            // token are dropped.
            char key = t[1];
            string? val = null;
            bool withArg = key is '#' or '*' or '@' or 'b' or 'c' or 'd' or 'e'
                               or 'g' or 'l' or 'o' or 's' or 'z'
                           || (fi.Name == "XE" && key is 'f' or 'r' or 't' or 'y')
                           || (fi.Name == "SEQ" && key == 'r')
                           || (fi.Name == "TOC" && key == 't');
            // XE \b needs this override because 'b' is in the general list above.
            if (fi.Name == "XE" && key == 'b') withArg = false;  // \b = BOLD flag (no argument), otherwise swallows BODY text
            // A value is taken only if a following token exists and is not a switch. For example,
            // TOC \o "1-3" \h gives (o, 1-3) and (h, null).
            if (withArg && i + 1 < tokens.Count && !tokens[i + 1].StartsWith('\\'))
                val = tokens[++i];
            fi.Switches.Add((key, val));
        }
        return fi;
    }
}
