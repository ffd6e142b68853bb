/*
 * Reads CSL-JSON into items. ReadJsonArray parses a JSON array and hands each element to FromJson,
 * which sorts every property into Id, Type, Names, Dates or Strings using the fixed NameVariables
 * and DateVariables sets. Names pass through ReadName, which fills CslName fields and sends names
 * without a literal to ParseParticles. Dates pass through ReadDate, which prefers "date-parts",
 * then falls back to ParseRaw text parsing and finally to a literal. Get reads ordinary variables
 * back and treats empty strings as absent.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TorsaLio.Citations;

/// <summary>
/// One CSL-JSON item. Ordinary variables are kept as strings in a dictionary (underscores in field
/// names become hyphens), name variables as name lists and date variables as dates; the style decides
/// which ones it reads.
///
/// Names that arrive without a literal have their particles and suffix split off by
/// <see cref="ParseParticles(CslName, bool)"/>.
/// </summary>
public sealed partial class CslItem
{
    public string Id = "";
    public string Type = "article";

    /// <summary>
    /// Keys are case-sensitive; Strings keys have underscores turned into hyphens, while Names and
    /// Dates keys are the property names as they appear in the JSON.
    /// </summary>
    public readonly Dictionary<string, string> Strings = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<CslName>> Names = new(StringComparer.Ordinal);
    public readonly Dictionary<string, CslDate> Dates = new(StringComparer.Ordinal);

    public string? Get(string variable) =>
        Strings.TryGetValue(variable, out var v) && v.Length > 0 ? v : null;

    /// <summary>
    /// A property named here goes to Names only when its value is a JSON array; any other kind
    /// falls through to the string handling in FromJson.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> NameVariables = new(StringComparer.Ordinal)
    {
        "author", "chair", "collection-editor", "compiler", "composer", "container-author", "contributor",
        "curator", "director", "editor", "editorial-director", "editor-translator", "executive-producer",
        "guest", "host", "illustrator", "interviewer", "narrator", "organizer", "original-author",
        "performer", "producer", "recipient", "reviewed-author", "script-writer", "series-creator", "translator",
    };

    /// <summary>
    /// A property named here is read as a date only when it is a JSON object or string.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> DateVariables = new(StringComparer.Ordinal)
    {
        "accessed", "available-date", "event-date", "issued", "original-date", "submitted",
    };

    // --------------------------------------------------------------------- json

    public static List<CslItem> ReadJsonArray(string json)
    {
        // A root that is not a JSON array makes EnumerateArray throw; values are copied out as
        // strings, so the document can be disposed afterwards.
        using var doc = JsonDocument.Parse(json);
        var items = new List<CslItem>();
        foreach (var el in doc.RootElement.EnumerateArray())
            items.Add(FromJson(el));
        return items;
    }

    public static CslItem FromJson(JsonElement el)
    {
        var item = new CslItem();
        foreach (var prop in el.EnumerateObject())
        {
            var name = prop.Name;
            var value = prop.Value;

            if (name == "id")
            {
                // A non-string id keeps its raw JSON text, so 42 becomes "42" and null becomes
                // "null".
                item.Id = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
                continue;
            }
            if (name == "type")
            {
                // A JSON null keeps "article"; a number or other non-string kind makes GetString
                // throw.
                item.Type = value.GetString() ?? "article";
                continue;
            }
            if (NameVariables.Contains(name) && value.ValueKind == JsonValueKind.Array)
            {
                item.Names[name] = value.EnumerateArray().Select(ReadName).ToList();
                continue;
            }
            if (DateVariables.Contains(name) && value.ValueKind is JsonValueKind.Object or JsonValueKind.String)
            {
                item.Dates[name] = ReadDate(value);
                continue;
            }
            // Numbers keep their JSON text (12.50 stays "12.50"), true becomes "true", and false,
            // null, arrays and objects are dropped. Only this fallback rewrites underscores, so
            // "container_title" is stored as "container-title"; the name and date sets above are
            // matched against the property name exactly as given.
            var s = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                _ => null,
            };
            if (s is not null)
                item.Strings[name.Replace('_', '-')] = s;
        }
        return item;
    }

    private static CslName ReadName(JsonElement el)
    {
        var n = new CslName();
        // A bare string name becomes a literal and skips all particle splitting.
        if (el.ValueKind == JsonValueKind.String)
        {
            n.Literal = el.GetString() ?? "";
            return n;
        }
        bool parse = false;
        foreach (var p in el.EnumerateObject())
        {
            // Every value is coerced to a string first, so flags may arrive as true, 1, "true" or
            // "1"; false and null read as "" and so as false.
            string v = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? "",
                JsonValueKind.Number => p.Value.GetRawText(),
                JsonValueKind.True => "true",
                _ => "",
            };
            switch (p.Name)
            {
                case "family": n.Family = v; break;
                case "given": n.Given = v; break;
                case "suffix": n.Suffix = v; break;
                case "dropping-particle": n.DroppingParticle = v; break;
                case "non-dropping-particle": n.NonDroppingParticle = v; break;
                case "literal": n.Literal = v; break;
                case "comma-suffix": n.CommaSuffix = v == "true" || v == "1"; break;
                case "static-ordering": n.StaticOrdering = v == "true" || v == "1"; break;
                case "parse-names": parse = v == "true" || v == "1"; break;
                // Family is copied at the moment this property is read, so only a "family" that
                // appears earlier in the object becomes the literal.
                case "isInstitution":
                    if (v == "true" || v == "1") n.Literal = n.Family;
                    break;
            }
        }
        // Literal names, including institutions, keep their text unsplit.
        if (n.Literal.Length == 0)
            ParseParticles(n, parse);
        return n;
    }

    /// <summary>
    /// A CSL-JSON date: a plain string is read as raw text; an object gives its "date-parts"
    /// (numbers or numeric strings, up to two entries for a range), else its "raw" text, else its
    /// "literal", with "circa" and "season" beside them.
    /// </summary>
    private static CslDate ReadDate(JsonElement el)
    {
        var d = new CslDate();
        if (el.ValueKind == JsonValueKind.String)
        {
            ParseRaw(d, el.GetString() ?? "");
            return d;
        }
        // Accepts a JSON number that fits in an int, or a string of integer digits; fractions,
        // words and anything else give 0, which later counts as missing.
        static int Num(JsonElement v) =>
            v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n
            : v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s
            : 0;
        // At most two entries are read, the start and end of a range, each up to year, month and
        // day; missing positions stay 0, so [[2019, 3]] gives {2019, 3, 0}.
        if (el.TryGetProperty("date-parts", out var dp) && dp.ValueKind == JsonValueKind.Array)
            foreach (var entry in dp.EnumerateArray().Take(2))
            {
                if (entry.ValueKind != JsonValueKind.Array) continue;
                var nums = new int[3];
                int i = 0;
                foreach (var v in entry.EnumerateArray().Take(3)) nums[i++] = Num(v);
                // An entry without a year (e.g. [[]]) is no date.
                if (nums[0] != 0) d.Parts.Add(nums);
            }
        // "raw" is used only when date-parts gave nothing usable, and "literal" only when raw
        // neither produced parts nor set a literal.
        if (d.Parts.Count == 0 && el.TryGetProperty("raw", out var raw) && raw.ValueKind == JsonValueKind.String)
            ParseRaw(d, raw.GetString() ?? "");
        if (d.Parts.Count == 0 && d.Literal.Length == 0 && el.TryGetProperty("literal", out var lit) && lit.ValueKind == JsonValueKind.String)
            d.Literal = lit.GetString() ?? "";
        // Circa holds for JSON true, a non-zero number, or any non-empty string other than "0" and
        // "false".
        if (el.TryGetProperty("circa", out var circa))
            d.Circa = circa.ValueKind == JsonValueKind.True
                      || circa.ValueKind == JsonValueKind.Number && Num(circa) != 0
                      || circa.ValueKind == JsonValueKind.String && (circa.GetString() ?? "") is { Length: > 0 } c && c != "0" && c != "false";
        // A non-numeric season such as "Spring" becomes 0.
        if (el.TryGetProperty("season", out var season))
            d.Season = Num(season);
        return d;
    }

    // ------------------------------------------------------------ name particles

    /// <summary>
    /// Splits particles and suffix out of a name: a quoted family name is taken as it stands, without
    /// the quotes; leading lower-case words of the family (or a short lower-case prefix up to an
    /// apostrophe) become the non-dropping particle; trailing lower-case words of the given name become
    /// the dropping particle; a short "Given, Suffix" splits on the comma, a leading "!" marking a
    /// comma suffix.
    /// </summary>
    private static void ParseParticles(CslName n, bool parse)
    {
        // A quoted family such as "\"van Gogh\"" becomes van Gogh and stops all further splitting,
        // including the given-name particle and suffix; the length check keeps a lone quote
        // character from being sliced.
        if (n.Family.StartsWith('"') && n.Family.EndsWith('"') && n.Family.Length > 1)
        {
            n.Family = n.Family[1..^1];
            return;
        }

        if (n.NonDroppingParticle.Length == 0 && n.Family.Length > 0)
        {
            // The last word is never taken as a particle, so the family always keeps a word: "van
            // der Berg" gives particle "van der" and family "Berg".
            var words = n.Family.Split(' ');
            int split = 0;
            while (split < words.Length - 1 && IsParticle(words[split]))
                split++;
            if (split > 0)
            {
                n.NonDroppingParticle = string.Join(" ", words[..split]);
                n.Family = string.Join(" ", words[split..]);
            }
            else
            {
                // This handles a short lower-case prefix closed by an apostrophe: "d'Alembert"
                // gives particle "d'" and family "Alembert". One to three characters must come
                // before the apostrophe, and at least one after it.
                int apos = n.Family.IndexOfAny(new[] { '\'', '’' });
                if (apos is > 0 and < 4 && char.IsLower(n.Family[0]) && apos + 1 < n.Family.Length)
                {
                    n.NonDroppingParticle = n.Family[..(apos + 1)];
                    n.Family = n.Family[(apos + 1)..];
                }
            }
        }

        if (n.DroppingParticle.Length == 0 && n.Given.Length > 0)
        {
            // Trailing particle words are peeled off, but the first word always stays: "Ludwig
            // van" gives given "Ludwig" and dropping particle "van".
            var words = n.Given.Split(' ');
            int split = words.Length;
            while (split > 1 && IsParticle(words[split - 1]))
                split--;
            if (split < words.Length)
            {
                n.DroppingParticle = string.Join(" ", words[split..]);
                n.Given = string.Join(" ", words[..split]);
            }
        }

        // "John, Jr." gives suffix "Jr." and given "John"; "John, !Jr." also sets CommaSuffix. A
        // remainder of six or more characters is left alone. CommaSuffix is set either way,
        // replacing any value from the JSON.
        if (n.Suffix.Length == 0 && n.Given.Contains(", "))
        {
            int comma = n.Given.IndexOf(", ", StringComparison.Ordinal);
            var rest = n.Given[(comma + 2)..];
            if (rest.Length is > 0 and < 6)
            {
                n.Suffix = rest.TrimStart('!', ' ');
                n.CommaSuffix = rest.StartsWith('!');
                n.Given = n.Given[..comma];
            }
        }
    }

    /// <summary>
    /// Accepts "de", "d'" or "van"; "III" and "von1" fail.
    /// </summary>
    private static bool IsParticle(string w) =>
        w.Length > 0 && char.IsLower(w[0]) && w.All(ch => char.IsLetter(ch) || ch is '\'' or '-' or '.' or '’');

    /// <summary>
    /// Up to two "/"-separated parts form a range, each read either as numeric y-m-d or as words.
    /// </summary>
    private static void ParseRaw(CslDate d, string raw)
    {
        raw = raw.Trim();
        foreach (var part in raw.Split('/').Take(2))
        {
            var tokens = part.Split('-');
            // "2019-03-22" gives {2019, 3, 22} and "2019-03" gives {2019, 3, 0}; the first token
            // must be four characters long.
            if (tokens.All(t => int.TryParse(t, out _)) && tokens.Length is >= 1 and <= 3 && part.Length > 0 &&
                tokens[0].Length == 4)
            {
                // y-m-d
                var nums = new int[3];
                for (int i = 0; i < tokens.Length; i++)
                    nums[i] = int.Parse(tokens[i], CultureInfo.InvariantCulture);
                d.Parts.Add(nums);
                continue;
            }
            // "22 March 2019" / "March 2019" / "2019 Mar 22"
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int year = 0, month = 0, day = 0;
            foreach (var w in words)
            {
                var t = w.TrimEnd(',', '.');
                if (int.TryParse(t, out int num))
                {
                    if (num > 31 || t.Length == 4) year = num; else day = num;
                    continue;
                }
                int mi = Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames,
                    mn => mn.Length > 0 && mn.StartsWith(t, StringComparison.OrdinalIgnoreCase) && t.Length >= 3);
                if (mi >= 0) month = mi + 1;
            }
            // A part without a year abandons the whole date: earlier parts are cleared and the
            // whole trimmed input becomes the literal, so "2019/unknown" stays "2019/unknown". An
            // empty raw string leaves an empty literal, which lets ReadDate try "literal".
            if (year > 0)
                d.Parts.Add([year, month, day]);
            else
            {
                // not parseable — keep it displayable as given
                d.Parts.Clear();
                d.Literal = raw;
                return;
            }
        }
    }
}
