/*
 * Converts between Word CITATION instructions, Word sources and Zotero's field text. MarkName
 * resolves an instruction through CitationFields and a CslProcessor and writes a ZOTERO_ITEM
 * instruction. Its JSON embeds each cited item through WriteItem, and a Tail seeded by the same n
 * closes it. Read goes the other way: it cuts the JSON out with JsonOf, rebuilds the CITATION
 * instruction with \l, \m, \p, \v, \f, \s and \n switches, and passes ids through Tag. Preferences
 * and StyleOf write and read the document-preference XML, and ToWordSource turns a CSL item back
 * into a Source in WordSources.B.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;

namespace TorsaLio.Citations;

// Zotero's field form: the citation instruction with its JSON inline, the bibliography field and
// the document preferences.
public static class ZoteroForm
{
    /// <summary>
    /// Read does not check this prefix. It only looks for the first brace, so any text before the
    /// JSON is tolerated.
    /// </summary>
    public const string CitationPrefix = "ZOTERO_ITEM CSL_CITATION ";

    /// <summary>
    /// Fixed bibliography field text, carrying empty uncited, omitted and custom lists.
    /// </summary>
    public const string BibliographyName = "ZOTERO_BIBL {\"uncited\":[],\"omitted\":[],\"custom\":[]} CSL_BIBLIOGRAPHY";

    /// <summary>
    /// Written as the schema property at the end of the JSON that MarkName builds.
    /// </summary>
    public const string Schema = "https://github.com/citation-style-language/schema/raw/master/csl-citation.json";

    // Ten pseudo-random characters, fixed by n, appended after the citation JSON.
    public static string Tail(int n)
    {
        // The leading space separates the tail from the closing brace of the JSON.
        var sb = new StringBuilder(" RND");
        // The product is taken in long and the cast keeps its low 32 bits in the default unchecked
        // context. Any int n, negative included, therefore seeds without an overflow error, and
        // the same n always gives the same ten characters.
        uint x = (uint)(n * 2654435761L + 24301);
        for (int i = 0; i < 10; i++)
        {
            // Three shift-and-xor steps advance x. Each character is then x modulo 62, used as an
            // index into the 62 upper, lower and digit characters.
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[(int)(x % 62)]);
        }
        return sb.ToString();
    }

    // Instruction for a marked span: citationItems follow the citation's cites in order, and
    // `shown` is the text both forms carry until Zotero's next update.
    public static string? MarkName(CslProcessor proc, string instruction, int noteIndex, string shown, int n)
    {
        var c = CitationFields.CitationOf(proc, instruction, noteIndex);
        // Returns null when the instruction does not resolve to a citation or cites nothing, so no
        // field text is made for an empty citation.
        if (c is null || c.Cites.Count == 0) return null;
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            // The citation id is n padded to seven digits: n = 42 gives skw0000042.
            w.WriteString("citationID", "skw" + n.ToString("D7", CultureInfo.InvariantCulture));
            w.WriteStartObject("properties");
            w.WriteString("formattedCitation", shown);
            w.WriteString("plainCitation", shown);
            w.WriteNumber("noteIndex", noteIndex);
            w.WriteEndObject();
            w.WriteStartArray("citationItems");
            foreach (var a in c.Cites)
            {
                w.WriteStartObject();
                w.WriteString("id", a.Item.Id);
                // A locator without a label is written as page. Read treats a missing label the
                // same way.
                if (a.Locator.Length > 0)
                {
                    w.WriteString("locator", a.Locator);
                    w.WriteString("label", a.Label.Length > 0 ? a.Label : "page");
                }
                // Prefix and suffix are trimmed, and blank ones are left out.
                if (a.Prefix.Trim().Length > 0) w.WriteString("prefix", a.Prefix.Trim());
                if (a.Suffix.Trim().Length > 0) w.WriteString("suffix", a.Suffix.Trim());
                if (a.SuppressAuthor) w.WriteBoolean("suppress-author", true);
                // The uri is UriBase followed by the escaped id, so a space in an id becomes %20.
                w.WriteStartArray("uris"); w.WriteStringValue(UriBase + Uri.EscapeDataString(a.Item.Id)); w.WriteEndArray();
                w.WritePropertyName("itemData");
                WriteItem(w, a.Item);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteString("schema", Schema);
            w.WriteEndObject();
        }
        // Result: prefix, compact JSON, then Tail(n) starting with its space.
        return CitationPrefix + Encoding.UTF8.GetString(ms.ToArray()) + Tail(n);
    }

    /// <summary>
    /// Writes one CSL-JSON item object: id and type, every non-empty string variable, each name
    /// role as an array, and each date. A name with a literal writes only that; otherwise each
    /// non-empty part is written. A date with parts writes date-parts, else its literal, else an
    /// empty object.
    /// </summary>
    public static void WriteItem(Utf8JsonWriter w, CslItem it)
    {
        w.WriteStartObject();
        w.WriteString("id", it.Id);
        w.WriteString("type", it.Type);
        foreach (var (k, v) in it.Strings) if (v.Length > 0) w.WriteString(k, v);
        foreach (var (role, ns) in it.Names)
        {
            w.WriteStartArray(role);
            foreach (var n in ns)
            {
                w.WriteStartObject();
                if (n.Literal.Length > 0) w.WriteString("literal", n.Literal);
                else
                {
                    if (n.Family.Length > 0) w.WriteString("family", n.Family);
                    if (n.Given.Length > 0) w.WriteString("given", n.Given);
                    if (n.NonDroppingParticle.Length > 0) w.WriteString("non-dropping-particle", n.NonDroppingParticle);
                    if (n.DroppingParticle.Length > 0) w.WriteString("dropping-particle", n.DroppingParticle);
                    if (n.Suffix.Length > 0) w.WriteString("suffix", n.Suffix);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        foreach (var (k, d) in it.Dates)
        {
            w.WriteStartObject(k);
            if (d.Parts.Count > 0)
            {
                w.WriteStartArray("date-parts");
                foreach (var part in d.Parts)
                {
                    w.WriteStartArray();
                    // Trailing zeros are dropped from the end only. [2020, 5, 0] writes [2020, 5]
                    // and [2020, 0, 0] writes [2020]. A day with no month keeps all three: [2020,
                    // 0, 7] stays [2020, 0, 7].
                    int len = part[2] > 0 ? 3 : part[1] > 0 ? 2 : 1;
                    for (int i = 0; i < len; i++) w.WriteNumberValue(part[i]);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
            }
            else if (d.Literal.Length > 0) w.WriteString("literal", d.Literal);
            w.WriteEndObject();
        }
        w.WriteEndObject();
    }

    // The JSON inside an instruction: from the first '{' to the brace that closes it. Walks braces
    // and skips those inside strings, so a citation string with a literal '}' won't clip.
    public static string? JsonOf(string name)
    {
        // Example: for X {"a":"}"} Y the result is {"a":"}"}, because the brace inside the quoted
        // string is skipped.
        int start = name.IndexOf('{');
        if (start < 0) return null;
        // Escape state applies only inside strings: a backslash consumes the next character, so \"
        // does not end the string.
        int depth = 0; bool inStr = false, esc = false;
        for (int i = start; i < name.Length; i++)
        {
            char c = name[i];
            if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
            if (c == '"') inStr = true;
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return name[start..(i + 1)];
        }
        // Unbalanced braces, as in truncated text, give null.
        return null;
    }

    // A marked span's name back into a CITATION instruction and the items it cites, the inverse of
    // MarkName: the first item's tag with \l and the LCID, each further one after \m, each with its
    // page or volume, prefix, suffix and author suppression. Items are keyed by their Word tag, so
    // the instruction and the source list name them alike. Null for a name that holds no readable
    // citation.
    public static (string Instruction, List<CslItem> Items)? Read(string name, int lcid)
    {
        if (JsonOf(name) is not { } json) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, or that lacks a citationItems array, yields null.
            // Malformed JSON is caught below as JsonException and also yields null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("citationItems", out var cites) || cites.ValueKind != JsonValueKind.Array)
                return null;
            var sb = new StringBuilder("CITATION");
            var items = new List<CslItem>();
            foreach (var ci in cites.EnumerateArray())
            {
                // Entries without an itemData object are skipped, not treated as fatal.
                if (ci.ValueKind != JsonValueKind.Object
                    || !ci.TryGetProperty("itemData", out var data) || data.ValueKind != JsonValueKind.Object) continue;
                var item = CslItem.FromJson(data);
                // The item's own id, else the citation item's.
                var raw = item.Id.Length > 0 ? item.Id
                    : ci.TryGetProperty("id", out var idEl) ? (idEl.ValueKind == JsonValueKind.String ? idEl.GetString() ?? "" : idEl.GetRawText())
                    : "";
                // Tag strips characters outside letters, digits and - . : _, so id "ab cd/1"
                // becomes "abcd1". An id that strips to empty drops the whole item.
                item.Id = Tag(raw);
                if (item.Id.Length == 0) continue;
                // Accepts string or number values and returns null for any other kind, so a
                // numeric locator 12 reads as "12".
                string? Text(string key) => ci.TryGetProperty(key, out var v)
                    ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null
                    : null;
                // The first kept item opens with \l and the LCID; skipped entries do not count.
                // Ids a and b, with locator 5 on a and lcid 1033, give CITATION a \l 1033 \p 5 \m
                // b.
                if (items.Count == 0) sb.Append(' ').Append(item.Id).Append(" \\l ").Append(lcid.ToString(CultureInfo.InvariantCulture));
                else sb.Append(" \\m ").Append(item.Id);
                items.Add(item);
                // Word's field knows a page and a volume; other locators have no switch.
                if (Text("locator") is { Length: > 0 } locator)
                {
                    // A missing label counts as page, as MarkName writes it.
                    var label = Text("label") ?? "page";
                    if (label == "page") sb.Append(" \\p ").Append(Quote(locator));
                    else if (label == "volume") sb.Append(" \\v ").Append(Quote(locator));
                }
                if (Text("prefix")?.Trim() is { Length: > 0 } prefix) sb.Append(" \\f ").Append(Quote(prefix));
                if (Text("suffix")?.Trim() is { Length: > 0 } suffix) sb.Append(" \\s ").Append(Quote(suffix));
                // Only a JSON true sets \n; the string "true" does not.
                if (ci.TryGetProperty("suppress-author", out var sa) && sa.ValueKind == JsonValueKind.True) sb.Append(" \\n");
            }
            // With no usable items the result is null rather than a bare CITATION.
            return items.Count > 0 ? (sb.ToString(), items) : null;
        }
        catch (JsonException) { return null; }
    }

    // Zotero item id → Word source tag: letters, digits and - . : _ only.
    public static string Tag(string id)
    {
        var sb = new StringBuilder();
        foreach (var c in id)
            if (char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_') sb.Append(c);
        return sb.ToString();
    }

    // Quotes a value holding whitespace or a double quote; inner double quotes become apostrophes.
    private static string Quote(string v) => !v.Any(char.IsWhiteSpace) && !v.Contains('"')
        ? v : "\"" + v.Replace("\"", "'") + "\"";

    /// <summary>
    /// Preferences appends the style id to this base, and StyleOf cuts the id back out after the
    /// last slash.
    /// </summary>
    public const string StyleBase = "http://www.zotero.org/styles/";
    /// <summary>
    /// MarkName appends each cite's escaped id to this base for its uris entry.
    /// </summary>
    public const string UriBase = "http://zotero.org/users/local/torsalio/items/";

    // Document preferences as Zotero's data XML, split into chunks of at most 255 characters.
    public static List<string> Preferences(string styleId, string locale, bool hasBibliography)
    {
        // Disabled formatting keeps the XML on one line, so chunk boundaries depend only on
        // content length.
        var xml = new XElement("data",
            new XAttribute("data-version", "3"),
            new XAttribute("zotero-version", "TorsaLio"),
            new XElement("session", new XAttribute("id", "skyewrtr")),
            new XElement("style",
                new XAttribute("id", StyleBase + styleId),
                new XAttribute("locale", locale),
                new XAttribute("hasBibliography", hasBibliography ? "1" : "0"),
                new XAttribute("bibliographyStyleHasBeenSet", "1")),
            new XElement("prefs",
                new XElement("pref",
                    new XAttribute("name", "fieldType"),
                    new XAttribute("value", "ReferenceMark")))).ToString(SaveOptions.DisableFormatting);
        var chunks = new List<string>();
        // Chunks are cut by character count, possibly in the middle of a tag. A 600-character
        // string gives 255, 255 and 90. Joining the chunks in order restores the XML.
        for (int i = 0; i < xml.Length; i += 255) chunks.Add(xml[i..Math.Min(i + 255, xml.Length)]);
        return chunks;
    }

    /// <summary>
    /// Reads the style element's id from preference XML, keeps the part after the last slash, and
    /// returns it only if CslLibrary has it. Any parse error gives null, as does a missing style or
    /// id attribute, since the empty id fails the length check.
    /// </summary>
    public static string? StyleOf(string preferences)
    {
        try
        {
            var root = XElement.Parse(preferences);
            var url = (string?)root.Element("style")?.Attribute("id") ?? "";
            var slash = url.LastIndexOf('/');
            var id = slash < 0 ? url : url[(slash + 1)..];
            // A style not in the bundled library gives null.
            return id.Length > 0 && CslLibrary.Style(id) is not null ? id : null;
        }
        catch { return null; }
    }

    // CSL item → a Word source, the inverse of ToItem: dates split back into three parts, and types
    // the bibliography schema doesn't have come out as Misc.
    public static XElement ToWordSource(CslItem it)
    {
        // Uses the namespace from WordSources so the result is what ToItem reads.
        XNamespace B = WordSources.B;
        // Several CSL types fold into one Word type, so a round trip through ToItem can change the
        // type. article-newspaper comes back as article-magazine, post as webpage, and broadcast
        // as motion_picture.
        var wtype = it.Type switch
        {
            "book" => "Book",
            "chapter" => "BookSection",
            "article-journal" => "JournalArticle",
            "article" or "article-magazine" or "article-newspaper" => "ArticleInAPeriodical",
            "paper-conference" => "ConferenceProceedings",
            "report" => "Report",
            "song" => "SoundRecording",
            "performance" => "Performance",
            "graphic" => "Art",
            "post" or "webpage" or "post-weblog" => "InternetSite",
            "motion_picture" or "broadcast" => "Film",
            "interview" => "Interview",
            "patent" => "Patent",
            "software" => "ElectronicSource",
            "legal_case" => "Case",
            _ => "Misc",
        };
        var source = new XElement(B + "Source",
            new XElement(B + "Tag", it.Id),
            new XElement(B + "SourceType", wtype));

        var author = new XElement(B + "Author");
        // Only these seven roles are written. Others, such as compiler, performer, producer or
        // contributor, are dropped.
        foreach (var (role, role2) in new[] { ("author", "Author"), ("editor", "Editor"), ("translator", "Translator"),
                                              ("director", "Director"), ("composer", "Composer"), ("interviewer", "Interviewer"),
                                              ("container-author", "BookAuthor") })
        {
            if (!it.Names.TryGetValue(role, out var ns) || ns.Count == 0) continue;
            var e = new XElement(B + role2);
            // A lone literal name becomes Corporate. Literals inside a longer list go into Last
            // instead.
            if (ns.Count == 1 && ns[0].Literal.Length > 0)
                e.Add(new XElement(B + "Corporate", ns[0].Literal));
            else
                e.Add(new XElement(B + "NameList", ns.Select(n =>
                {
                    // Given is split on spaces: the first word becomes First and the rest Middle,
                    // so "Mary Ann" gives First Mary and Middle Ann. A non-dropping particle is
                    // joined before the family name: van and Gogh give Last "van Gogh". Dropping
                    // particles and suffixes are not written, and Last is written even when empty.
                    var given = (n.Given ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var last = n.Literal.Length > 0 ? n.Literal : string.Join(" ", new[] { n.NonDroppingParticle, n.Family }.Where(x => x.Length > 0));
                    return new XElement(B + "Person", new XElement(B + "Last", last),
                        given.Length > 0 ? new XElement(B + "First", given[0]) : null,
                        given.Length > 1 ? new XElement(B + "Middle", string.Join(" ", given.Skip(1))) : null);
                })));
            author.Add(e);
        }
        if (author.HasElements) source.Add(author);

        // pivot string keys chosen by type; flat fields map 1:1
        var bookPivot = wtype switch { "JournalArticle" => "JournalName", "ArticleInAPeriodical" => "PeriodicalTitle",
                                       "BookSection" => "BookTitle", "InternetSite" => "InternetSiteTitle", "Case" => "Reporter", _ => "BookTitle" };
        // The three element names chosen here are the ones ToItem maps back to number.
        var numberEl = wtype == "Patent" ? "PatentNumber" : wtype == "Case" ? "CaseNumber" : "StandardNumber";
        // Variables for which it.Get returns null are skipped. container-title goes to the element
        // that bookPivot picked for this type.
        foreach (var (v, el) in new[] { ("title", "Title"), ("title-short", "ShortTitle"), ("container-title", bookPivot), ("event-title", "ConferenceName"),
                                        ("publisher-place", "City"), ("publisher", "Publisher"), ("volume", "Volume"), ("issue", "Issue"), ("page", "Pages"),
                                        ("edition", "Edition"), ("URL", "URL"), ("DOI", "DOI"), ("medium", "Medium"), ("genre", "ThesisType"),
                                        ("number-of-volumes", "NumberVolumes"), ("chapter-number", "ChapterNumber"), ("note", "Comments"), ("number", numberEl),
                                        ("authority", "Court"), ("section", "Department"), ("version", "Version") })
            if (it.Get(v) is { } val) source.Add(new XElement(B + el, val));
        // Only the first date-parts entry is used, so a range keeps its start. A zero year is
        // skipped, and the day is written only when positive. The month is written as its
        // invariant English name (5 gives May), which Date reads back by its first three letters.
        // A date without parts writes its literal into the year element.
        void AddDate(string variable, string y, string m, string d)
        {
            if (!it.Dates.TryGetValue(variable, out var dt)) return;
            if (dt.Parts.Count > 0)
            {
                var p = dt.Parts[0];
                if (p[0] != 0) source.Add(new XElement(B + y, p[0].ToString(CultureInfo.InvariantCulture)));
                if (p[1] > 0 && p[1] <= 12) source.Add(new XElement(B + m, CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[p[1] - 1]));
                if (p[2] > 0) source.Add(new XElement(B + d, p[2].ToString(CultureInfo.InvariantCulture)));
            }
            else if (dt.Literal.Length > 0) source.Add(new XElement(B + y, dt.Literal));
        }
        AddDate("issued", "Year", "Month", "Day");
        AddDate("accessed", "YearAccessed", "MonthAccessed", "DayAccessed");
        return source;
    }
}
