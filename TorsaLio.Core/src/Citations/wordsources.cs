/*
 * Reads Word bibliography Source elements into CSL items and builds new Source elements, all in
 * namespace B. ToItem sends each child element through the Fields table and each name role through
 * NameRole to fill a CslItem, and turns the Year/Month/Day elements and their Accessed
 * counterparts into CslDate parts via Date. NewSource goes the other way from plain tuples of tag,
 * type, names and field pairs. Sources and Tag are small accessors that return empty results for a
 * missing root or Tag.
 */
using System.Globalization;
using System.Xml.Linq;

namespace TorsaLio.Citations;

// The bibliography.xml part in the DOCX Bibliography schema: one Source per work.
public static class WordSources
{
    public static readonly XNamespace B = "http://schemas.openxmlformats.org/officeDocument/2006/bibliography";

    /// <summary>
    /// Maps Word element local names to CSL variable names. Several Word names share one CSL
    /// variable (container-title, number, publisher), and ToItem keeps whichever of them comes
    /// first in element order.
    /// </summary>
    private static readonly Dictionary<string, string> Fields = new(StringComparer.Ordinal)
    {
        ["Title"] = "title", ["ShortTitle"] = "title-short", ["City"] = "publisher-place", ["Publisher"] = "publisher",
        ["JournalName"] = "container-title", ["PeriodicalTitle"] = "container-title", ["BookTitle"] = "container-title",
        ["InternetSiteTitle"] = "container-title", ["ConferenceName"] = "event-title", ["Volume"] = "volume",
        ["Issue"] = "issue", ["Pages"] = "page", ["Edition"] = "edition", ["URL"] = "URL", ["DOI"] = "DOI",
        ["Medium"] = "medium", ["ThesisType"] = "genre", ["NumberVolumes"] = "number-of-volumes",
        ["ChapterNumber"] = "chapter-number", ["Comments"] = "note", ["StandardNumber"] = "number",
        ["PatentNumber"] = "number", ["CaseNumber"] = "number", ["Reporter"] = "container-title",
        ["Court"] = "authority", ["Department"] = "section", ["Institution"] = "publisher",
        ["ProductionCompany"] = "publisher", ["Version"] = "version", ["Distributor"] = "publisher",
    };

    /// <summary>
    /// Any type not listed falls back to "document". This includes the "Misc" that ToItem passes
    /// when SourceType is absent.
    /// </summary>
    public static string CslType(string wordType) => wordType switch
    {
        "Book" => "book",
        "BookSection" => "chapter",
        "JournalArticle" => "article-journal",
        "ArticleInAPeriodical" => "article-magazine",
        "ConferenceProceedings" => "paper-conference",
        "Report" => "report",
        "SoundRecording" => "song",
        "Performance" => "performance",
        "Art" => "graphic",
        "DocumentFromInternetSite" or "InternetSite" => "webpage",
        "Film" => "motion_picture",
        "Interview" => "interview",
        "Patent" => "patent",
        "ElectronicSource" => "software",
        "Case" => "legal_case",
        _ => "document",
    };

    /// <summary>
    /// Roles mapped to null have no CSL counterpart, and ToItem skips them. Author, Artist, Writer,
    /// Inventor and Interviewee all merge into one author list.
    /// </summary>
    private static string? NameRole(string role) => role switch
    {
        "Author" or "Artist" or "Writer" or "Inventor" or "Interviewee" => "author",
        "Editor" => "editor",
        "Translator" => "translator",
        "Compiler" => "compiler",
        "Director" => "director",
        "Composer" => "composer",
        "Performer" => "performer",
        "Interviewer" => "interviewer",
        "ProducerName" => "producer",
        "BookAuthor" or "Conductor" => role == "BookAuthor" ? "container-author" : "contributor",
        _ => null,
    };

    /// <summary>
    /// A null root yields an empty sequence instead of throwing. Only direct Source children in
    /// namespace B are returned.
    /// </summary>
    public static IEnumerable<XElement> Sources(XElement? sourcesRoot)
        => sourcesRoot?.Elements(B + "Source") ?? Enumerable.Empty<XElement>();

    /// <summary>
    /// A missing Tag gives the empty string, which ToItem then uses as the item id.
    /// </summary>
    public static string Tag(XElement source) => (string?)source.Element(B + "Tag") ?? "";

    // One Word source → the matching CSL item; ShortTitle and Comments ride along.
    public static CslItem ToItem(XElement source)
    {
        var item = new CslItem { Id = Tag(source), Type = CslType((string?)source.Element(B + "SourceType") ?? "Misc") };
        foreach (var el in source.Elements())
        {
            var n = el.Name.LocalName;
            // Blank values are ignored, and the first element mapped to a variable wins. With
            // BookTitle before JournalName, container-title takes the BookTitle. Elements outside
            // the table, such as Author, Tag and Year, are handled below or not at all.
            if (Fields.TryGetValue(n, out var var) && el.Value.Trim().Length > 0 && !item.Strings.ContainsKey(var))
                item.Strings[var] = el.Value.Trim();
        }
        var author = source.Element(B + "Author");
        if (author is not null)
            foreach (var role in author.Elements())
            {
                var csl = NameRole(role.Name.LocalName);
                if (csl is null) continue;
                var names = new List<CslName>();
                var corporate = role.Element(B + "Corporate");
                // A Corporate element becomes one literal name, placed before any persons listed
                // under the same role.
                if (corporate is not null) names.Add(new CslName { Literal = corporate.Value.Trim() });
                foreach (var p in role.Element(B + "NameList")?.Elements(B + "Person") ?? Enumerable.Empty<XElement>())
                {
                    // First and Middle are joined by one space, skipping empty parts. First "J."
                    // with Middle "R." gives "J. R."; First "Ana" with no Middle gives "Ana".
                    var given = string.Join(" ", new[] { (string?)p.Element(B + "First") ?? "", (string?)p.Element(B + "Middle") ?? "" }.Where(x => x.Length > 0));
                    names.Add(new CslName { Family = ((string?)p.Element(B + "Last") ?? "").Trim(), Given = given.Trim() });
                }
                // Roles that map to the same CSL role append to one list in element order rather
                // than replacing it. For example, Author followed by Artist both land in author.
                if (names.Count > 0) { if (item.Names.TryGetValue(csl, out var prev)) prev.AddRange(names); else item.Names[csl] = names; }
            }
        // A date is stored only when Date returns one, which needs a non-blank year.
        var issued = Date((string?)source.Element(B + "Year"), (string?)source.Element(B + "Month"), (string?)source.Element(B + "Day"));
        if (issued is not null) item.Dates["issued"] = issued;
        var accessed = Date((string?)source.Element(B + "YearAccessed"), (string?)source.Element(B + "MonthAccessed"), (string?)source.Element(B + "DayAccessed"));
        if (accessed is not null) item.Dates["accessed"] = accessed;
        return item;
    }

    /// <summary>
    /// A year that is not an integer becomes a literal date, and month and day are ignored.
    /// Otherwise the month may be a number or a name, and a missing or unparseable day stays 0.
    /// Month is clamped to 0..12 and day to 0..31, so month "14" becomes 12. Zero means absent;
    /// WriteItem later drops trailing zero parts.
    /// </summary>
    private static CslDate? Date(string? year, string? month, string? day)
    {
        if (string.IsNullOrWhiteSpace(year)) return null;
        var d = new CslDate();
        if (!int.TryParse(year.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)) { d.Literal = year.Trim(); return d; }
        int m = 0;
        if (!string.IsNullOrWhiteSpace(month) && !int.TryParse(month.Trim(), out m))
        {
            var t = month.Trim();
            // A month name is matched on its first three letters against the invariant English
            // names, skipping the empty thirteenth entry. "Sept" gives 9. A shorter text matches
            // the first name it starts: "J" gives 1. No match gives -1 + 1 = 0.
            m = Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames,
                                n => n.Length > 0 && n.StartsWith(t.Length >= 3 ? t[..3] : t, StringComparison.OrdinalIgnoreCase)) + 1;
        }
        int.TryParse(day?.Trim(), out var dd);
        d.Parts.Add(new[] { y, Math.Clamp(m, 0, 12), Math.Clamp(dd, 0, 31) });
        return d;
    }

    // One Word source from scratch: tag and type, then name roles, then field pairs. A corporate
    // name takes the place of the person list.
    public static XElement NewSource(string tag, string wordType,
        IEnumerable<(string role, List<(string last, string first, string middle)> people, string corporate)> names,
        IEnumerable<(string name, string value)> fields)
    {
        var source = new XElement(B + "Source",
            new XElement(B + "Tag", tag),
            new XElement(B + "SourceType", wordType));
        var author = new XElement(B + "Author");
        foreach (var (name, people, corporate) in names)
        {
            // The role string is used as given for the element name. Person parts that are empty
            // strings become null, which XElement leaves out.
            var e = new XElement(B + name);
            if (corporate.Length > 0) e.Add(new XElement(B + "Corporate", corporate));
            else if (people.Count > 0)
                e.Add(new XElement(B + "NameList", people.Select(p => new XElement(B + "Person",
                    p.last.Length > 0 ? new XElement(B + "Last", p.last) : null,
                    p.first.Length > 0 ? new XElement(B + "First", p.first) : null,
                    p.middle.Length > 0 ? new XElement(B + "Middle", p.middle) : null))));
            // A role with neither a corporate name nor people adds nothing. Author is attached
            // only if some role survived, so empty names give a Source with no Author.
            if (e.HasElements) author.Add(e);
        }
        if (author.HasElements) source.Add(author);
        // Fields keep the caller's element names and order. Values are trimmed and blank ones
        // skipped.
        foreach (var (name, value) in fields)
            if (value.Trim().Length > 0) source.Add(new XElement(B + name, value.Trim()));
        return source;
    }
}
