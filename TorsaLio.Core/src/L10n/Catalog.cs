/*
 * Turns gettext .po text into lookup tables for one language. Parse reads the text line by line,
 * gathering each keyword's quoted text in a buffer, and Commit files each finished entry under its
 * msgid (or context plus msgid) in either the singular or the plural dictionary. The header entry
 * (empty msgid, no context) picks the plural rule through Rule, and PluralIndex later clamps that
 * rule's result into the catalog's slot count. Quote and Unquote convert between escaped .po
 * strings and plain text, and Placeholders lists the numeric {n} indices found in a string.
 */
using System.Text;

namespace TorsaLio.L10n;

/// <summary>A loaded .po catalog for one language.</summary>
public sealed class Catalog
{
    public string Tag { get; }                     // BCP-47 code this catalog claims to serve
    private readonly Dictionary<string, string> _single = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> _plural = new(StringComparer.Ordinal);
    public int PluralForms { get; private set; } = 2;
    /// <summary>
    /// Default rule used until a header entry replaces it: slot 0 for exactly one, slot 1
    /// otherwise.
    /// </summary>
    private Func<int, int> _pluralIndex = n => n == 1 ? 0 : 1;

    private Catalog(string tag) { Tag = tag; }

    public int Count => _single.Count + _plural.Count;
    public IEnumerable<string> Keys => _single.Keys.Concat(_plural.Keys);

    /// <summary>Returns the translation for msgid, or null if this catalog doesn't have a non-empty
    /// one.</summary>
    public string? Get(string msgid) => _single.TryGetValue(msgid, out var v) && v.Length > 0 ? v : null;
    public string? RawGet(string msgid) => _single.TryGetValue(msgid, out var v) ? v : null;  // includes empty
    public string[]? GetPlural(string msgid) =>
        _plural.TryGetValue(msgid, out var v) ? v : null;
    public bool Has(string msgid) => _single.ContainsKey(msgid) || _plural.ContainsKey(msgid);

    /// <summary>Which plural slot to use for this catalog's language. Always in range.</summary>
    public int PluralIndex(int n) => Math.Clamp(_pluralIndex(Math.Abs(n)), 0, PluralForms - 1);

    private static (int forms, Func<int, int> index) Rule(string tag, string? header)
    {
        // Only the primary subtag decides the fallback table, so "pt-BR" is matched as "pt".
        var lang = tag.Split('-')[0].ToLowerInvariant();
        if (header != null)
        {
            // Spaces are stripped so that "plural = (n != 1)" still matches. Only these three
            // formula shapes are recognised, and nplurals=1 is checked before them.
            var f = header.Replace(" ", "");
            if (f.Contains("nplurals=1;")) return (1, _ => 0);
            if (f.Contains("plural=(n>1)") || f.Contains("plural=n>1")) return (2, n => n > 1 ? 1 : 0);
            if (f.Contains("plural=(n!=1)") || f.Contains("plural=n!=1")) return (2, n => n != 1 ? 1 : 0);
            // anything fancier: fall through to the lang table
        }
        // Worked examples for "pl": 22 gives 1 (22%10 is 2, 22%100 is 22), 12 gives 2 (12%100 is
        // 12), and 1 gives 0. For "ru", 21 gives 0 and 11 gives 2.
        return lang switch
        {
            "fr" => (2, n => n > 1 ? 1 : 0),
            "pl" => (3, n => n == 1 ? 0 : (n % 10 is >= 2 and <= 4) && (n % 100 is < 10 or >= 20) ? 1 : 2),
            "cs" or "sk" => (3, n => n == 1 ? 0 : n >= 2 && n <= 4 ? 1 : 2),
            "ru" or "uk" => (3, n => n % 10 == 1 && n % 100 != 11 ? 0
                                        : n % 10 is >= 2 and <= 4 && (n % 100 is < 10 or >= 20) ? 1 : 2),
            "ja" or "zh" or "ko" or "tr" or "hu" => (1, _ => 0),
            _ => (2, n => n != 1 ? 1 : 0),
        };
    }

    /// <summary>Parse a GNU gettext .po (or .pot, which has the same shape with empty msgstrs — so a
    /// .pot is directly usable as a monolingual catalog).</summary>
    public static Catalog Parse(string text, string tag)
    {
        var cat = new Catalog(tag);
        // These hold the entry being read; current names the field whose text is building up in
        // sbCur, and currentIndex is its msgstr slot.
        string? msgid = null, msgidPlural = null, msgctxt = null;
        var msgstr = new Dictionary<int, string>();                    // index 0 = singular, 1.. = plural[n]
        string? current = null; int currentIndex = -1;
        var sbCur = new StringBuilder();

        void Flush()
        {
            // Text appended while no field is open is thrown away when the buffer is cleared
            // below.
            if (current != null)
            {
                if (current == "msgid") msgid = sbCur.ToString();
                else if (current == "msgid_plural") msgidPlural = sbCur.ToString();
                else if (current == "msgctxt") msgctxt = sbCur.ToString();
                else if (current == "msgstr") msgstr[currentIndex] = sbCur.ToString();
            }
            current = null; sbCur.Clear();
        }
        void Commit()
        {
            Flush();
            if (msgid != null)
            {
                string key = msgctxt == null ? msgid : msgctxt + "\u0004" + msgid;
                if (msgid.Length == 0 && msgctxt == null)
                {
                    // Header entry: Plural-Forms line lives in msgstr[0].
                    var hdr = msgstr.TryGetValue(0, out var h) ? h : "";
                    var pf = hdr.Split('\n').FirstOrDefault(l =>
                        l.StartsWith("Plural-Forms:", StringComparison.OrdinalIgnoreCase));
                    var (fo, pIdx) = Rule(tag, pf);
                    cat.PluralForms = fo; cat._pluralIndex = pIdx;
                }
                else if (msgidPlural != null)
                {
                    // The length is the larger of PluralForms and the highest msgstr index plus
                    // one: with PluralForms 3 and only msgstr[0] and msgstr[1], the array has 3
                    // slots and slot 2 is "". PluralForms is read at this point, so a header entry
                    // after plural entries does not resize them.
                    var forms = new string[Math.Max(cat.PluralForms, msgstr.Count == 0 ? 1 : msgstr.Keys.Max() + 1)];
                    for (int i = 0; i < forms.Length; i++) forms[i] = msgstr.TryGetValue(i, out var v) ? v : "";
                    cat._plural[key] = forms;
                }
                else
                {
                    // An empty translation is still stored, so Has and RawGet see it while Get
                    // returns null.
                    cat._single[key] = msgstr.TryGetValue(0, out var v) ? v : "";
                }
            }
            msgid = null; msgidPlural = null; msgctxt = null; msgstr.Clear();
        }

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // A blank line ends the current entry.
            if (line.Length == 0) { Commit(); continue; }
            if (line[0] == '#') continue;                               // comments, flags, refs
            // A quoted line with no keyword continues whichever field is open.
            if (line[0] == '"') { sbCur.Append(Unquote(line)); continue; }   // continuation of current
            int sp = line.IndexOf(' ');
            var kw = sp < 0 ? line : line[..sp];
            var rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
            if (kw == "msgid" || kw == "msgid_plural" || kw == "msgctxt")
            {
                // A msgid or msgctxt after an entry's msgid starts a new entry even without a blank
                // line; other keywords only close the open field.
                if ((kw == "msgid" || kw == "msgctxt") && msgid != null) Commit(); else Flush();
                current = kw; sbCur.Append(Unquote(rest));
            }
            else if (kw == "msgstr")
            {
                Flush(); current = "msgstr"; currentIndex = 0; sbCur.Append(Unquote(rest));
            }
            else if (kw.StartsWith("msgstr["))
            {
                Flush(); current = "msgstr";
                // Slicing "msgstr[2]" gives "2"; a non-numeric index makes int.Parse throw.
                currentIndex = int.Parse(kw[7..^1]);
                sbCur.Append(Unquote(rest));
            }
        }
        // Commits the last entry when the text doesn't end with a blank line.
        Commit();
        return cat;
    }

    private static string Unquote(string s)
    {
        s = s.Trim();
        // The surrounding quotes are removed only when both are present.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A backslash at the very end has nothing after it and is kept as it is; an unknown
            // escape such as \a yields just the letter.
            if (c == '\\' && i + 1 < s.Length)
            {
                char d = s[++i];
                sb.Append(d switch { 'n' => '\n', 't' => '\t', 'r' => '\r', '"' => '"', '\\' => '\\', _ => d });
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Escape a string as a quoted .po string value.</summary>
    public static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        // \r is dropped rather than escaped, so unquoting the result gives back the text without
        // carriage returns.
        foreach (var c in s) sb.Append(c switch
        {
            '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\t' => "\\t", '\r' => "", _ => c.ToString(),
        });
        return sb.Append('"').ToString();
    }

    /// <summary>The set of placeholder indices used in an English msgid or its translation.</summary>
    public static IReadOnlyList<int> Placeholders(string s)
    {
        var found = new List<int>();
        for (int i = 0; i < s.Length; i++)
        {
            // "{{" is an escaped brace and is skipped, so "{{0}}" yields no placeholder.
            if (s[i] == '{' && i + 1 < s.Length && s[i + 1] == '{') { i++; continue; }
            if (s[i] == '{')
            {
                int j = i + 1, n = 0; bool any = false;
                while (j < s.Length && char.IsDigit(s[j])) { n = n * 10 + (s[j] - '0'); j++; any = true; }
                // The digits must end in '}', ':' or ',', so "{0:N2} of {1}" yields 0 and 1, while
                // "{x}" yields nothing.
                if (any && j < s.Length && (s[j] == '}' || s[j] == ':' || s[j] == ','))
                    found.Add(n);
            }
        }
        // Repeats are kept, so "{1} {1}" gives [1, 1], in ascending order.
        found.Sort();
        return found;
    }
}
