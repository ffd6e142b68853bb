/*
 * Runs citeproc test fixtures through CslProcessor and reports a pass or fail for each. RunFixture
 * splits a fixture file into named sections with Sections, builds the style and items, and then
 * takes one of three branches: bibliography mode, a CITATIONS replay, or plain citation clusters.
 * RunCitations replays a document by keeping a map from cluster id to cluster and rendering it
 * twice through Render, whose inputs are copies made by Fresh. Run feeds every fixture in a
 * directory one shared locale loader, which caches each file it reads.
 */
namespace TorsaLio.Citations;

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The official citeproc test fixtures (github.com/citation-style-language/
/// test-suite): one .txt per case with delimited sections
/// — >>===RESULT===>> expected output markup, >>===MODE===>> citation|
/// bibliography, >>===INPUT===>> CSL-JSON items, >>===CSL===>> the style, and
/// optional >>===CITATIONS===>> (clusters with the citations placed before
/// and after them) or >>===CITATION-ITEMS===>> clusters.
/// </summary>
public static class CslTestSuite
{
    /// <summary>
    /// The opening marker captures the section name, and the body is matched lazily up to a closing
    /// marker with the same name through \1. Multiline lets ^ and $ match at line breaks, and
    /// Singleline lets the body span lines. For example, "&gt;&gt;== MODE
    /// ==&gt;&gt;\ncitation\n&lt;&lt;== MODE ==&lt;&lt;" yields MODE with the body "\ncitation\n".
    /// </summary>
    static readonly Regex Section = new(@"^>>=+\s*([A-Z-]+)\s*=+>>\s*$(.*?)^<<=+\s*\1\s*=+<<\s*$",
                                        RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Error is null only when the fixture ran to the end; after an exception, Expected and Actual
    /// keep whatever had been set before it.
    /// </summary>
    public sealed record Outcome(string Name, bool Passed, string Expected, string Actual, string? Error);

    public static Dictionary<string, string> Sections(string text)
    {
        // CRLF is folded to LF so that $ lines up with the line ends. A leading BOM is stripped
        // because it would stop the first marker from matching at ^.
        text = text.Replace("\r\n", "\n").TrimStart('\uFEFF');
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // If a section name repeats, the later body overwrites the earlier one. Bodies lose only
        // their surrounding newlines here.
        foreach (Match m in Section.Matches(text))
            d[m.Groups[1].Value] = m.Groups[2].Value.Trim('\n');
        return d;
    }

    /// <summary>
    /// A missing CSL or INPUT section throws KeyNotFoundException, which the catch turns into a
    /// failed Outcome. MODE defaults to citation when it is absent.
    /// </summary>
    public static Outcome RunFixture(string path, Func<string, string?> locales)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        string expected = "", actual = "";
        try
        {
            var s = Sections(File.ReadAllText(path));
            expected = s.TryGetValue("RESULT", out var r) ? r.Trim() : "";
            var mode = s.TryGetValue("MODE", out var m) ? m.Trim() : "citation";
            var style = CslStyle.Parse(s["CSL"]);
            var items = CslItem.ReadJsonArray(s["INPUT"]);
            var proc = new CslProcessor(style, locales, items);
            if (mode.StartsWith("bibliography", StringComparison.Ordinal))
            {
                // In bibliography mode, CITATION-ITEMS is optional; when it is absent, null is
                // passed to BibliographyHtml.
                var ci = s.TryGetValue("CITATION-ITEMS", out var c) ? ClustersFromItems(c, proc) : null;
                actual = proc.BibliographyHtml(ci);
            }
            else if (s.TryGetValue("CITATIONS", out var cs))
            {
                actual = RunCitations(cs, proc);
            }
            else
            {
                // Without CITATION-ITEMS, every input item goes into a single cluster with note 0.
                // Each cluster renders to its own output line.
                var clusters = s.TryGetValue("CITATION-ITEMS", out var ci)
                    ? ClustersFromItems(ci, proc)
                    : new List<CslCitation> { Cluster(items.Select(i => new CslCite { Item = i }), 0) };
                actual = string.Join("\n", proc.Citations(clusters).Select(proc.Html));
            }
            // Both sides pass through Normalize, so line-ending style and outer whitespace never
            // decide the result.
            return new Outcome(name, Normalize(actual) == Normalize(expected), expected, actual, null);
        }
        catch (Exception e)
        {
            return new Outcome(name, false, expected, actual, e.GetType().Name + ": " + e.Message);
        }
    }

    static string Normalize(string s) => s.Replace("\r\n", "\n").Trim();

    static CslCitation Cluster(IEnumerable<CslCite> cites, int note)
    {
        var c = new CslCitation { NoteIndex = note };
        c.Cites.AddRange(cites);
        return c;
    }

    /// <summary>
    /// Clusters get note numbers 1, 2, 3 and so on, in array order.
    /// </summary>
    static List<CslCitation> ClustersFromItems(string json, CslProcessor proc)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<CslCitation>();
        int note = 0;
        foreach (var cluster in doc.RootElement.EnumerateArray())
        {
            note++;
            // Cites whose id the processor does not know come back null and are dropped, so a
            // cluster can end up empty.
            list.Add(Cluster(cluster.EnumerateArray().Select(e => CiteOf(e, proc)).Where(c => c is not null)!, note));
        }
        return list;
    }

    /// <summary>
    /// Str returns the raw JSON text for values that are not strings, so a numeric locator 12
    /// becomes "12". Flag is true for JSON true or any nonzero number.
    /// </summary>
    static CslCite? CiteOf(JsonElement e, CslProcessor proc)
    {
        string Str(string k) => e.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()) : "";
        bool Flag(string k) => e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0));
        // A numeric id is looked up by its raw text, so 5 becomes "5".
        var id = e.TryGetProperty("id", out var idv) ? (idv.ValueKind == JsonValueKind.String ? idv.GetString() : idv.GetRawText()) : "";
        var item = proc.Item(id!);
        if (item is null) return null;
        return new CslCite
        {
            Item = item,
            Locator = Str("locator"),
            Label = Str("label"),
            Prefix = Str("prefix"),
            Suffix = Str("suffix"),
            SuppressAuthor = Flag("suppress-author"),
            AuthorOnly = Flag("author-only"),
        };
    }

    /// <summary>Simulate a document: register each test cluster (cluster id =
    /// its citationID, or its position), placing it between the citations
    /// listed before and after it and updating their note numbers. The
    /// document is rendered just before the last cluster is added and again
    /// at the end; each cite is tagged ">>" when its rendering differs from
    /// that earlier version or it is new, ".." when unchanged, per the
    /// fixture convention.</summary>
    private static string RunCitations(string json, CslProcessor proc)
    {
        // Each entry has the form [cluster, pairs, pairs]. Each pair is [citationID, noteIndex],
        // and the id in each pair is read as a string.
        using var doc = JsonDocument.Parse(json);
        var byId = new Dictionary<string, CslCitation>(StringComparer.Ordinal);
        var emitted = new List<string>();
        List<string>? prevOrder = null;
        Dictionary<string, string>? prevOut = null;
        var entries = doc.RootElement.EnumerateArray().ToList();

        for (int k = 0; k < entries.Count; k++)
        {
            var entry = entries[k];
            var cluster = entry[0];
            // A missing or null citationID falls back to "C" plus the entry's index, such as C2.
            var id = cluster.TryGetProperty("citationID", out var cid) ? cid.GetString() ?? $"C{k}" : $"C{k}";
            int note = cluster.TryGetProperty("properties", out var props) &&
                       props.TryGetProperty("noteIndex", out var ni) && ni.ValueKind == JsonValueKind.Number
                ? ni.GetInt32() : 0;
            var c = Cluster(cluster.GetProperty("citationItems").EnumerateArray().Select(e => CiteOf(e, proc)).Where(x => x is not null)!, note);

            // The snapshot is taken only on the last entry, so earlier entries never affect the
            // change markers.
            if (k == entries.Count - 1)
            {
                // Snapshot the document before the last cluster is added.
                prevOrder = emitted.ToList();
                prevOut = Render(proc, emitted, byId);
            }

            // Register & re-render.
            byId[id] = c;
            // Citations placed before and after this cluster.
            List<string> adding = entry.GetArrayLength() > 1
                ? entry[1].EnumerateArray().Select(p => p[0].GetString() ?? "").ToList()
                : new List<string>();
            List<string> before = entry.GetArrayLength() > 2
                ? entry[2].EnumerateArray().Select(p => p[0].GetString() ?? "").ToList()
                : new List<string>();
            // Only ids already registered get their NoteIndex updated.
            if (entry.GetArrayLength() > 1) UpdatePositions(entry[1], byId);
            if (entry.GetArrayLength() > 2) UpdatePositions(entry[2], byId);
            // The order is rebuilt from this entry alone: registered ids from entry[1], then this
            // id, then registered ids from entry[2], with the first occurrence kept. For example,
            // adding ["A"], id "B" and before ["C"] with C unregistered gives A, B. Clusters this
            // entry does not list stay in byId but leave the order.
            emitted = adding.Where(byId.ContainsKey).Append(id).Concat(before.Where(byId.ContainsKey)).Distinct().ToList();
        }
        var finalOrder = emitted;
        var finalOut = Render(proc, finalOrder, byId);
        var fsb = new StringBuilder();
        for (int i = 0; i < finalOrder.Count; i++)
        {
            var oid = finalOrder[i];
            // A line is marked as changed when there is no snapshot (a single entry), when its id
            // is absent from the snapshot, or when its text differs from the snapshot.
            bool changed = prevOut is null || !prevOut.TryGetValue(oid, out var before2) || before2 != finalOut[oid]
                           || (i == finalOrder.Count - 1 && oid == finalOrder[^1] && !(prevOrder?.Contains(oid) ?? false));
            if (fsb.Length > 0) fsb.Append('\n');
            // Lines are written as ">>[0] text" or "..[1] text", joined with LF.
            fsb.Append(changed ? ">>" : "..").Append('[').Append(i).Append("] ").Append(finalOut[oid]);
        }
        return fsb.ToString();
    }

    /// <summary>
    /// Outputs are matched to ids by index, so proc.Citations must return one result per input
    /// cluster, in the same order.
    /// </summary>
    static Dictionary<string, string> Render(CslProcessor proc, List<string> order, Dictionary<string, CslCitation> byId)
    {
        // Each pass renders new CslCitation and CslCite objects from Fresh, so objects from one
        // pass are never handed to the next.
        var cs = order.Select(id => Fresh(byId[id])).ToList();
        var outs = proc.Citations(cs);
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++) dict[order[i]] = proc.Html(outs[i]);
        return dict;
    }

    /// <summary>
    /// Only NoteIndex and the seven listed cite fields carry over into the copy.
    /// </summary>
    static CslCitation Fresh(CslCitation c)
    {
        var n = new CslCitation { NoteIndex = c.NoteIndex };
        n.Cites.AddRange(c.Cites.Select(x => new CslCite
        {
            Item = x.Item, Locator = x.Locator, Label = x.Label, Prefix = x.Prefix,
            Suffix = x.Suffix, SuppressAuthor = x.SuppressAuthor, AuthorOnly = x.AuthorOnly,
        }));
        return n;
    }

    /// <summary>
    /// Pairs with fewer than two elements, unknown ids, or a second element that is not a number
    /// are skipped.
    /// </summary>
    private static void UpdatePositions(JsonElement arr, Dictionary<string, CslCitation> byId)
    {
        foreach (var pair in arr.EnumerateArray())
        {
            if (pair.GetArrayLength() <= 1) continue;
            var refId = pair[0].GetString() ?? "";
            if (!byId.TryGetValue(refId, out var target)) continue;
            if (pair[1].ValueKind == JsonValueKind.Number)
                target.NoteIndex = pair[1].GetInt32();
        }
    }

    /// <summary>
    /// Fixture paths are sorted ordinally and then filtered by a case-insensitive substring of the
    /// file name. The result holds the passed count, the total and every Outcome.
    /// </summary>
    public static (int Passed, int Total, List<Outcome> Outcomes) Run(string humansDir, string localesDir, string? filter = null)
    {
        // Locale XML read once per tag.
        var cache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Null is cached as well, so a missing locales-TAG.xml is checked on disk once. For
        // example, the tag "de-DE" reads locales-de-DE.xml.
        Func<string, string?> locales = tag => cache.TryGetValue(tag, out var v) ? v :
            cache[tag] = File.Exists(Path.Combine(localesDir, "locales-" + tag + ".xml"))
                ? File.ReadAllText(Path.Combine(localesDir, "locales-" + tag + ".xml")) : null;

        var files = Directory.GetFiles(humansDir, "*.txt")
                             .OrderBy(f => f, StringComparer.Ordinal)
                             .Where(f => filter is null || Path.GetFileName(f).Contains(filter, StringComparison.OrdinalIgnoreCase))
                             .ToList();
        var outs = new List<Outcome>();
        foreach (var f in files) outs.Add(RunFixture(f, locales));
        return (outs.Count(o => o.Passed), outs.Count, outs);
    }
}
