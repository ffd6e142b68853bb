/*
 * Reads an exported PDF back with PdfSharp and reports what it declares, without writing anything.
 * Inspect collects catalog flags, the PDF/A and PDF/UA identification found in the XMP text, and a
 * count of structure-element types through a local recursive walk. Links resolves each link
 * annotation to 1-based page numbers through a map of page dictionaries keyed by reference
 * identity. Tree renders the structure tree as indented lines through TreeWalk, TreeWalkChildren
 * and Collect, which pass the inherited /Pg page down the tree. Each public method opens and
 * disposes its own read-only document, so the calls do not depend on each other.
 */
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace TorsaLio.Io.Pdf;

/// <summary>Reads back what an exported PDF actually carries — inspection and
/// certification for the tagged output, never part of the writing.</summary>
public static class PdfTagInspector
{
    /// <summary>
    /// PdfAId holds the part digit plus the lower-case conformance letter, such as "2a", or an
    /// empty string when the XMP names no PDF/A part.
    /// </summary>
    public sealed record Inspection(bool Marked, string? Language, bool DisplayDocTitle,
        string Title, bool XmpPdfUa, Dictionary<string, int> Tags, List<string> AltTexts, int Pages,
        string PdfAId = "", bool OutputIntent = false)
    {
        /// <summary>The tag count with a zero fallback.</summary>
        public int Count(string tag) => Tags.TryGetValue(tag, out var n) ? n : 0;

        /// <summary>
        /// Missing values print as "-", tags are sorted by key so the line is stable between runs,
        /// and the alt section appears only when at least one alternative text was found.
        /// </summary>
        public override string ToString() =>
            $"pages={Pages} marked={Marked} lang={Language ?? "-"} displayDocTitle={DisplayDocTitle} " +
            $"title={(string.IsNullOrEmpty(Title) ? "-" : Title)} xmp-pdfua={XmpPdfUa} " +
            $"pdfa={(PdfAId.Length > 0 ? PdfAId : "-")} outputIntent={OutputIntent} tags: " +
            string.Join(" ", Tags.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}")) +
            (AltTexts.Count > 0 ? " alt: " + string.Join(" | ", AltTexts) : "");
    }

    /// <summary>What an exported PDF declares for accessibility and archiving: /MarkInfo, /Lang,
    /// DisplayDocTitle, the title, the PDF/UA and PDF/A identification in its XMP, an output intent,
    /// and every structure element's type counted with the alternative texts it carries.</summary>
    public static Inspection Inspect(string path)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        var catalog = doc.Internals.Catalog;
        // A missing /MarkInfo dictionary or a missing /Marked entry both count as false.
        bool marked = catalog.Elements.GetDictionary("/MarkInfo")?.Elements.GetBoolean("/Marked") ?? false;
        // Null keeps an absent /Lang apart from a present but empty one.
        string? lang = catalog.Elements.ContainsKey("/Lang") ? catalog.Elements.GetString("/Lang") : null;
        bool displayTitle = catalog.Elements.GetDictionary("/ViewerPreferences")?.Elements.GetBoolean("/DisplayDocTitle") ?? false;
        string xmp = "";
        // The XMP is read only when /Metadata is a dictionary with a stream; otherwise xmp stays
        // empty and both identifications come out negative.
        if (catalog.Elements.GetDictionary("/Metadata") is { Stream: { } meta })
        {
            // The XMP packet is stored unfiltered as PDF/A asks, or inflated where it was not.
            meta.TryUnfilter();
            xmp = System.Text.Encoding.UTF8.GetString(meta.Value);
        }
        string pdfa = "";
        // Accepts both the attribute form pdfaid:part="2" and the element form <pdfaid:part>2,
        // capturing a single digit.
        var part = System.Text.RegularExpressions.Regex.Match(xmp, @"pdfaid:part\s*(?:=\s*""|>)\s*(\d)");
        if (part.Success)
        {
            var conformance = System.Text.RegularExpressions.Regex.Match(xmp, @"pdfaid:conformance\s*(?:=\s*""|>)\s*([A-Za-z])");
            // The conformance letter is looked for only after a part was found; part 2 with
            // conformance A gives "2a", and a part without a conformance gives just "2".
            pdfa = part.Groups[1].Value + (conformance.Success ? conformance.Groups[1].Value.ToLowerInvariant() : "");
        }
        // PDF/UA is reported on the mere presence of the property name in the XMP text, whatever
        // its value.
        bool pdfua = xmp.Contains("pdfuaid:part", StringComparison.Ordinal);
        // True only when /OutputIntents is an array with at least one entry.
        bool intent = catalog.Elements.GetArray("/OutputIntents") is { Elements.Count: > 0 };
        var tags = new Dictionary<string, int>(StringComparer.Ordinal);
        var alts = new List<string>();
        // Matching by reference stops one element from being counted twice and, together with the
        // depth cap of 64, keeps a cyclic /K chain from recursing forever.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        void Walk(PdfItem? item, int depth)
        {
            if (item is null || depth > 64) return;
            if (item is PdfReference r) item = r.Value;
            if (item is PdfArray arr) { foreach (var e in arr.Elements) Walk(e, depth + 1); return; }
            // Dictionaries without /S, such as marked-content or object references, are skipped,
            // and nothing below them is visited.
            if (item is not PdfDictionary d || !d.Elements.ContainsKey("/S") || !seen.Add(d)) return;
            string tag = d.Elements.GetName("/S").TrimStart('/');
            tags[tag] = tags.TryGetValue(tag, out var n) ? n + 1 : 1;
            if (d.Elements.ContainsKey("/Alt")) alts.Add(d.Elements.GetString("/Alt"));
            Walk(d.Elements["/K"], depth + 1);
        }
        // Without a /StructTreeRoot the tag counts and alternative texts stay empty.
        if (catalog.Elements.GetDictionary("/StructTreeRoot") is { } root) Walk(root.Elements["/K"], 0);
        return new Inspection(marked, lang, displayTitle, doc.Info.Title ?? "", pdfua, tags, alts, doc.PageCount, pdfa, intent);
    }

    /// <summary>Every link left on an exported page: 1-based source page, 1-based
    /// target page, whether the page declares /Tabs /S (structure order), and the
    /// URI of an external link — the input of the link audit. A target of 0 is a
    /// link that points nowhere at all.</summary>
    public static List<(int SourcePage, int TargetPage, bool StructureOrder, string? Uri)> Links(string path)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        var index = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        // Pages map to 1-based numbers by object identity, so a destination's page reference can
        // be looked up directly.
        for (var i = 0; i < doc.PageCount; i++) index[doc.Pages[i]] = i + 1;
        var links = new List<(int, int, bool, string?)>();
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            // False both when /Tabs is absent and when it names another order.
            var structureOrder = page.Elements.ContainsKey("/Tabs")
                && page.Elements.GetName("/Tabs") == "/S";
            for (var a = 0; a < page.Annotations.Count; a++)
            {
                PdfAnnotation ann = page.Annotations[a];
                if (ann.Elements.GetName("/Subtype") != "/Link") continue;
                var target = 0;
                var dest = ann.Elements["/Dest"];
                if (dest is PdfReference dref) dest = dref.Value;
                // Only an explicit destination array is resolved; a named destination, or a link
                // that carries only an /A action, keeps target 0, so an external URI link reports
                // 0 with its Uri set.
                if (dest is PdfArray arr && arr.Elements.Count > 0)
                {
                    var first = arr.Elements[0];
                    if (first is PdfReference r && r.Value is PdfDictionary pd && index.TryGetValue(pd, out var page1))
                        target = page1;
                    else if (first is PdfInteger n) target = n.Value + 1;
                }
                string? uri = null;
                var act = ann.Elements.GetDictionary("/A");
                if (act != null && act.Elements.ContainsKey("/URI")) uri = act.Elements.GetString("/URI");
                links.Add((p + 1, target, structureOrder, uri));
            }
        }
        return links;
    }

    /// <summary>The tag tree of an exported PDF as indented lines with their pages
    /// and MCID counts — the structural trace used to check reading order. Structure
    /// elements carrying no content of their own are shown like their content.</summary>
    public static List<string> Tree(string path, int maxDepth = 12)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        var index = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < doc.PageCount; i++) index[doc.Pages[i]] = i + 1;
        var lines = new List<string>();
        var root = doc.Internals.Catalog.Elements.GetDictionary("/StructTreeRoot");
        // A document without a structure tree yields an empty list.
        if (root != null) TreeWalk(root.Elements["/K"], null, 0, maxDepth, index, lines);
        return lines;
    }

    /// <summary>
    /// Arrays are expanded at the same depth, so indentation counts structure elements rather than
    /// array nesting, and maxDepth alone bounds the recursion.
    /// </summary>
    private static void TreeWalk(PdfItem? item, PdfDictionary? inheritedPage, int depth,
        int maxDepth, Dictionary<PdfDictionary, int> pageIndex, List<string> lines)
    {
        if (item == null || depth > maxDepth) return;
        if (item is PdfReference r) item = r.Value;
        if (item is PdfArray arr)
        {
            foreach (var e in arr.Elements) TreeWalk(e, inheritedPage, depth, maxDepth, pageIndex, lines);
            return;
        }
        if (item is not PdfDictionary d || !d.Elements.ContainsKey("/S")) return;
        // The element's own /Pg overrides the page inherited from its ancestors and is then
        // inherited by its children.
        var page = d.Elements.GetDictionary("/Pg") ?? inheritedPage;
        var pages = new SortedSet<int>();
        var mc = 0;
        // Only the element's direct content kids are counted here; child structure elements are
        // left to TreeWalkChildren.
        Collect(d.Elements["/K"], page, pageIndex, pages, ref mc);
        // An element at depth 1 with two MCIDs on page 3 prints as "  P [p3] 2 mc".
        lines.Add(new string(' ', depth * 2) + d.Elements.GetName("/S").TrimStart('/')
            + (pages.Count > 0 ? " [p" + string.Join(",", pages) + "]" : "")
            + (mc > 0 ? $" {mc} mc" : "")
            + (d.Elements.ContainsKey("/Alt") ? " alt=\"" + d.Elements.GetString("/Alt") + "\"" : ""));
        TreeWalkChildren(d.Elements["/K"], page, depth + 1, maxDepth, pageIndex, lines);
    }

    /// <summary>
    /// Forwards only kids that are structure elements, because integers and reference dictionaries
    /// were already counted by Collect.
    /// </summary>
    private static void TreeWalkChildren(PdfItem? item, PdfDictionary? page, int depth, int maxDepth,
        Dictionary<PdfDictionary, int> pageIndex, List<string> lines)
    {
        if (item == null) return;
        if (item is PdfReference r) item = r.Value;
        if (item is PdfArray arr)
        {
            foreach (var e in arr.Elements) TreeWalkChildren(e, page, depth, maxDepth, pageIndex, lines);
            return;
        }
        if (item is PdfDictionary d && d.Elements.ContainsKey("/S"))
            TreeWalk(d, page, depth, maxDepth, pageIndex, lines);
    }

    /// <summary>
    /// Integers are MCIDs placed on the inherited page; dictionaries without /S are marked-content
    /// or object references that may name their own /Pg; nested structure elements add nothing.
    /// </summary>
    private static void Collect(PdfItem? item, PdfDictionary? page, Dictionary<PdfDictionary, int> pageIndex,
        SortedSet<int> pages, ref int mc)
    {
        if (item == null) return;
        if (item is PdfReference r) item = r.Value;
        if (item is PdfArray arr)
        {
            foreach (var e in arr.Elements) Collect(e, page, pageIndex, pages, ref mc);
            return;
        }
        if (item is PdfInteger)
        {
            mc++;
            // A page is added only when it resolves in the page index, so an unknown /Pg still
            // counts its MCID but shows no page.
            if (page != null && pageIndex.TryGetValue(page, out var n)) pages.Add(n);
        }
        else if (item is PdfDictionary k && !k.Elements.ContainsKey("/S"))
        {
            mc++;
            var kp = k.Elements.GetDictionary("/Pg") ?? page;
            if (kp != null && pageIndex.TryGetValue(kp, out var n)) pages.Add(n);
        }
    }

    /// <summary>
    /// Counts tags and alternative texts like the walk in Inspect, but without a seen set, and it
    /// also adds the Table/uneven and TH/Scope counters.
    /// </summary>
    private static void Walk(PdfItem? item, Dictionary<string, int> tags, List<string> alts, int depth)
    {
        if (item == null || depth > 64) return;
        if (item is PdfReference r) item = r.Value;
        if (item is PdfArray arr)
        {
            foreach (var e in arr.Elements) Walk(e, tags, alts, depth + 1);
            return;
        }
        if (item is not PdfDictionary d) return;

        if (d.Elements.ContainsKey("/S"))
        {
            var tag = d.Elements.GetName("/S").TrimStart('/');
            tags[tag] = tags.TryGetValue(tag, out var n) ? n + 1 : 1;
            if (d.Elements.ContainsKey("/Alt")) alts.Add(d.Elements.GetString("/Alt"));
            // Counts cells only in TR elements placed directly under the Table; rows wrapped in
            // another element are not measured.
            if (tag == "Table")
            {
                var rowLengths = new List<int>();
                PdfItem? k = d.Elements["/K"];
                if (k is PdfReference kr) k = kr.Value;
                // A single /K that is not an array is treated as a one-element sequence.
                foreach (var row in k is PdfArray rows ? rows.Elements.Select(e => e is PdfReference re ? re.Value : e) : [k])
                {
                    if (row is not PdfDictionary rd || rd.Elements.GetName("/S") != "/TR") continue;
                    var cells = 0;
                    PdfItem? rk = rd.Elements["/K"];
                    if (rk is PdfReference rkr) rk = rkr.Value;
                    foreach (var cell in rk is PdfArray cellArr
                        ? cellArr.Elements.Select(e => e is PdfReference ce ? ce.Value : e)
                        : [rk])
                    {
                        if (cell is not PdfDictionary cd) continue;
                        var cs = cd.Elements.GetName("/S");
                        if (cs != "/TD" && cs != "/TH") continue;
                        var span = 1;
                        PdfItem? ca = cd.Elements["/A"];
                        if (ca is PdfReference car) ca = car.Value;
                        if (ca is PdfDictionary attr && attr.Elements.ContainsKey("/ColSpan"))
                            span = System.Math.Max(1, attr.Elements.GetInteger("/ColSpan"));
                        cells += span;
                    }
                    rowLengths.Add(cells);
                }
                // Rows of 3 and 2 columns make two distinct lengths and raise the counter by one;
                // a table without direct TR rows adds nothing.
                if (rowLengths.Distinct().Count() > 1)
                    tags["Table/uneven"] = tags.TryGetValue("Table/uneven", out var u) ? u + 1 : 1;
            }
            if (tag == "TH")
            {
                PdfItem? aItem = d.Elements["/A"];
                if (aItem is PdfReference ar) aItem = ar.Value;
                if (aItem is PdfArray aArr && aArr.Elements.Count > 0)
                {
                    // Only the first attribute object of an array is checked for /Scope.
                    aItem = aArr.Elements[0];
                    if (aItem is PdfReference ar2) aItem = ar2.Value;
                }
                if (aItem is PdfDictionary attr && attr.Elements.ContainsKey("/Scope"))
                    tags["TH/Scope"] = tags.TryGetValue("TH/Scope", out var scopes) ? scopes + 1 : 1;
            }
        }

        // Recursion continues into /K for every dictionary, including those without /S, unlike the
        // walk in Inspect.
        Walk(d.Elements["/K"], tags, alts, depth + 1);
    }
}
