/*
 * Turns a parsed style, a locale chain and a set of items into rendered citations. The constructor
 * keys items by id in registration order and builds separate renderers for the citation and
 * bibliography sections. Citations runs Number, Positions and Disambiguate in that order, writing
 * results onto the caller's CslCite objects and into _numbers and _suffix. It then sorts each
 * citation's cites and collapses them in Cluster. Sorting through Compare and Key serves both the
 * bibliography order and the cite order. Disambiguation works by rendering cites to plain text and
 * comparing the strings.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace TorsaLio.Citations;

/// <summary>The citeproc processor: given a parsed style and a locale chain, handles
/// numbering, positions, disambiguation, collapsing and rendering.</summary>
public sealed partial class CslProcessor
{
    static readonly XNamespace Ns = CslStyle.Ns;

    public CslStyle Style { get; }
    public CslLocaleChain Locale { get; }
    /// <summary>
    /// Renders cites for citations and for the disambiguation comparisons.
    /// </summary>
    readonly CslRenderer _cite;
    /// <summary>
    /// Renders bibliography entries and the sort keys of the bibliography order.
    /// </summary>
    readonly CslRenderer _bib;
    readonly Dictionary<string, CslItem> _items = new(StringComparer.Ordinal);
    readonly List<string> _order = [];
    readonly Dictionary<string, int> _numbers = new(StringComparer.Ordinal); // item id -> citation-number
    readonly Dictionary<string, string> _suffix = new(StringComparer.Ordinal); // item id -> year-suffix

    public CslProcessor(CslStyle style, Func<string, string?> localeFiles, IEnumerable<CslItem> items, string? lang = null)
    {
        Style = style;
        Locale = style.Locales(lang, localeFiles);
        // When ids repeat, only the first item with that id is kept and registered in the order.
        foreach (var it in items) if (_items.TryAdd(it.Id, it)) _order.Add(it.Id);
        // A style without a citation or bibliography section gets an empty layout, so both
        // renderers always have a section to work from.
        _cite = new CslRenderer(style, Locale,
            style.Citation ?? new XElement(Ns + "citation", new XElement(Ns + "layout")));
        _bib = new CslRenderer(style, Locale,
            style.Bibliography ?? new XElement(Ns + "bibliography", new XElement(Ns + "layout")));
    }

    public CslItem? Item(string id) => _items.TryGetValue(id, out var i) ? i : null;

    // ---- sorting ----

    static string Opt(XElement? section, string name) => (string?)section?.Attribute(name) ?? "";

    /// <summary>
    /// Sort keys are compared in order, and the first key that differs decides. An empty key sorts
    /// after a non-empty one, but the descending sign is applied afterwards, so for a descending
    /// key the empty values come first.
    /// </summary>
    int Compare(XElement? sortEl, CslRenderer r, CslCite a, CslCite b)
    {
        if (sortEl == null) return 0;
        foreach (var key in sortEl.Elements(Ns + "key"))
        {
            int d = (string?)key.Attribute("sort") == "descending" ? -1 : 1;
            var ka = Key(key, r, a);
            var kb = Key(key, r, b);
            int c = (ka.Length == 0 && kb.Length == 0) ? 0
                : ka.Length == 0 ? 1
                : kb.Length == 0 ? -1
                : string.CompareOrdinal(Fold(ka), Fold(kb));
            if (c != 0) return d * c;
        }
        return 0;
    }

    // Diacritics, square brackets and double quotes are ignored; case is folded.
    static string Fold(string s)
    {
        // FormD splits an accented letter into its base and a combining mark, and the marks are
        // dropped: "É" becomes "E" and then "e". Comparison afterwards is ordinal.
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString().ToLowerInvariant().Replace("[", "").Replace("]", "").Replace("“", "").Replace("”", "").Replace("\"", "");
    }

    string Key(XElement key, CslRenderer r, CslCite c)
    {
        var variable = (string?)key.Attribute("variable");
        if (variable != null)
        {
            if (CslItem.DateVariables.Contains(variable))
            {
                // A missing date or one with no parts gives an empty key, which sorts last under
                // an ascending key.
                if (!c.Item.Dates.TryGetValue(variable, out var d) || d.Parts.Count == 0) return "";
                // At most two date parts (a range start and end) are encoded, each as a five-digit
                // year offset by 10000 plus a two-digit month and day. For example, 2020-03-05
                // becomes "120200305" and year -50 becomes "09950...", so years before the common
                // era sort first.
                return string.Join("", d.Parts.Take(2).Select(p =>
                    (p[0] + 10000).ToString("00000") + p[1].ToString("00") + p[2].ToString("00")));
            }
            if (CslItem.NameVariables.Contains(variable))
            {
                // sort key for a names variable is its rendering
                var names = new XElement(Ns + "names",
                    new XAttribute("variable", variable),
                    new XElement(Ns + "name"));
                // The names element gets a bare name child, so the names render with the key's
                // et-al overrides applied by NamesKey.
                return NamesKey(key, r, c, names);
            }
            if (variable == "citation-number")
            {
                var n = _numbers.TryGetValue(c.Item.Id, out var cn) ? cn : 0;
                // Padding to eight digits makes string order match numeric order, and an item with
                // no number sorts as 00000000.
                return n.ToString("00000000");
            }
            var v = c.Item.Get(variable) ?? "";
            // The leading digits are padded and the full value is then appended. "9" gives
            // "000000099" and "12" gives "0000001212", so 9 sorts before 12. A value with no
            // leading digits falls through to its raw text.
            if (CslRenderer.IsNumeric(v) && int.TryParse(new string(v.TakeWhile(char.IsDigit).ToArray()), out var num))
                return num.ToString("00000000") + v;
            return v;
        }
        var macro = (string?)key.Attribute("macro");
        if (macro != null && Style.Macros.TryGetValue(macro, out var body))
        {
            // A missing or invalid names-min or names-use-first leaves the value 0.
            int.TryParse((string?)key.Attribute("names-min"), out var min);
            int.TryParse((string?)key.Attribute("names-use-first"), out var first);
            // Sort mode and the name limits are set on the shared renderer and are always restored
            // in the finally block, even when rendering throws.
            r.SortMode = true;
            r.SortNames(min, first);
            try
            {
                var el = new XElement(Ns + "text", new XAttribute("macro", macro));
                var o = r.RenderElement(el, c);
                // a macro that renders a date and no names sorts on that date,
                // not on its rendered text
                var date = body.Descendants(Ns + "date").FirstOrDefault();
                // Only the macro's first date descendant is considered, and only when the macro
                // contains no names element.
                if ((string?)date?.Attribute("variable") is { } dv && !body.Descendants(Ns + "names").Any() &&
                    c.Item.Dates.TryGetValue(dv, out var pd) && pd.Parts.Count > 0)
                    return string.Join("", pd.Parts.Take(2).Select(p =>
                        (p[0] + 10000).ToString("00000") + p[1].ToString("00") + p[2].ToString("00")));
                return CslFlatten.Plain(o);
            }
            finally { r.SortMode = false; r.SortNames(0, 0); }
        }
        // A key with neither a variable nor a known macro yields an empty key.
        return "";
    }

    // A names block used as a sort key yields its rendered text, with the key's
    // et-al overrides applied.
    static string NamesKey(XElement key, CslRenderer r, CslCite c, XElement names)
    {
        int.TryParse((string?)key.Attribute("names-min"), out var min);
        int.TryParse((string?)key.Attribute("names-use-first"), out var first);
        r.SortMode = true;
        r.SortNames(min, first);
        try { return CslFlatten.Plain(r.RenderElement(names, c)); }
        finally { r.SortMode = false; r.SortNames(0, 0); }
    }

    /// <summary>
    /// Sorts by the bibliography keys with the original index as a tiebreak, so the sort is stable
    /// and ties keep registration order. Citation-number keys read _numbers as left by the last
    /// Number call.
    /// </summary>
    public List<CslItem> BibliographyOrder()
    {
        var items = _order.Select(id => _items[id]).ToList();
        var sort = Style.Bibliography?.Element(Ns + "sort");
        if (sort == null) return items;
        var keyed = items.Select(i => new CslCite { Item = i, CitationNumber = _numbers.TryGetValue(i.Id, out var n) ? n : 0 })
            .Select((c, k) => (c, k)).ToList();
        keyed.Sort((x, y) =>
        {
            int cmp = Compare(sort, _bib, x.c, y.c);
            return cmp != 0 ? cmp : x.k.CompareTo(y.k);
        });
        return keyed.Select(t => t.c.Item).ToList();
    }

    // ---- numbering ----

    void Number(List<CslCitation> citations)
    {
        // Items are numbered by first appearance across the citations, then uncited items follow
        // in registration order. For example, with items A, B, C cited as [C] then [A], the
        // numbers are C=1, A=2, B=3.
        _numbers.Clear();
        var seen = new List<string>();
        foreach (var z in citations) foreach (var c in z.Cites)
            if (!seen.Contains(c.Item.Id)) seen.Add(c.Item.Id);
        foreach (var id in _order) if (!seen.Contains(id)) seen.Add(id);
        for (int i = 0; i < seen.Count; i++) _numbers[seen[i]] = i + 1;
        var bibSort = Style.Bibliography?.Element(Ns + "sort");
        // When the bibliography is sorted by anything other than citation-number, numbers are
        // reassigned to follow that bibliography order.
        if (bibSort != null && !bibSort.Elements(Ns + "key").Any(k => (string?)k.Attribute("variable") == "citation-number"))
        {
            var ordered = BibliographyOrder();
            for (int i = 0; i < ordered.Count; i++) _numbers[ordered[i].Id] = i + 1;
        }
    }

    // ---- positions ----

    void Positions(List<CslCitation> citations)
    {
        // citeproc-js default.
        int distance = Opt(Style.Citation, "near-note-distance") is { Length: > 0 } d && int.TryParse(d, out var nd) ? nd : 5;
        // lastIndex holds the note of each item's latest cite and firstIndex the note of its first
        // cite. lastCite is the cite just before the current one across citations, and prevCite is
        // the previous citation.
        var lastIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var lastCite = (CslCite?)null;
        var prevCite = (CslCitation?)null;

        foreach (var cite in citations)
        {
            for (int ci = 0; ci < cite.Cites.Count; ci++)
            {
                var c = cite.Cites[ci];
                c.NoteNumber = cite.NoteIndex;
                var id = c.Item.Id;
                if (!lastIndex.ContainsKey(id))
                {
                    c.Position = "first";
                    firstIndex[id] = cite.NoteIndex;
                }
                else
                {
                    // ibid only when the previous cite is the same item, either in
                    // the same citation or alone in the immediately preceding note
                    bool adjacent = lastCite != null && lastCite.Item.Id == id
                        && (ci > 0 || (prevCite != null && prevCite.Cites.Count == 1));
                    // Across citations, ibid is dropped when both notes are numbered and more than
                    // one apart, as with notes 3 and 5.
                    if (adjacent && ci == 0 && prevCite != null && cite.NoteIndex > 0 && prevCite.NoteIndex > 0
                        && cite.NoteIndex - prevCite.NoteIndex > 1)
                        adjacent = false;
                    if (adjacent)
                    {
                        var prev = lastCite!;
                        // The result is ibid when neither cite has a locator, or when both share
                        // locator and label. It is ibid-with-locator when the current locator
                        // differs, and subsequent when only the earlier cite had a locator.
                        if ((prev.Locator.Length == 0 && c.Locator.Length == 0)
                            || (prev.Locator == c.Locator && prev.Label == c.Label))
                            c.Position = "ibid";
                        else if (c.Locator.Length > 0)
                            c.Position = "ibid-with-locator";
                        else
                            c.Position = "subsequent";
                    }
                    else
                        c.Position = "subsequent";
                    // A numbered note is near when it lies within the distance of the item's last
                    // note: with distance 5 and a last note of 2, note 7 is near and note 8 is
                    // not. Two cites without notes (index 0) also count as near.
                    c.NearNote = cite.NoteIndex > 0 && cite.NoteIndex - lastIndex[id] <= distance
                        || (cite.NoteIndex == 0 && lastIndex[id] == 0);
                    c.FirstReferenceNoteNumber = firstIndex[id];
                }
                lastIndex[id] = cite.NoteIndex;
                lastCite = c;
            }
            prevCite = cite;
        }
    }

    // ---- disambiguation ----

    void Disambiguate(List<CslCitation> citations)
    {
        // Without a citation section, every option reads as empty, so all disambiguation steps are
        // off.
        var s = Style.Citation;
        bool addNames = Opt(s, "disambiguate-add-names") == "true";
        bool addGiven = Opt(s, "disambiguate-add-givenname") == "true";
        bool addSuffix = Opt(s, "disambiguate-add-year-suffix") == "true";
        var rule = Opt(s, "givenname-disambiguation-rule");
        if (rule.Length == 0) rule = "by-cite"; // CSL default

        // one representative cite per distinct item; any subsequent et-al option
        // means later cites may render in a shorter form
        var all = citations.SelectMany(c => c.Cites).ToList();
        if (all.Count == 0) return;
        var hasShort = s?.Attribute("et-al-subsequent-min") != null
                    || s?.Attribute("et-al-subsequent-use-first") != null
                    || Style.Root.Attribute("et-al-subsequent-min") != null;
        // Resolution works on the first cite of each item in document order; Spread later copies
        // the results onto the item's other cites.
        var reps = all.GroupBy(c => c.Item.Id).Select(g => g.First()).ToList();
        bool subsequentForm = hasShort;

        // Global given-name rules run once over all representatives before any group is handled;
        // by-cite is handled inside the group loop.
        if (addGiven && rule != "by-cite") GlobalGivenNames(reps, rule);

        // The groups are recomputed for each stage because earlier stages change how cites render.
        foreach (var group in CollisionGroups())
        {
            // The group is resolved when the number of distinct reference strings equals the
            // number of cites in it.
            int Unresolved() => group.Select(c => ReferenceString(c, subsequentForm))
                .Distinct().Count();

            if (addNames)
            {
                int maxNames = group.Max(c => c.Item.Names.Values.Select(l => l.Count).DefaultIfEmpty(0).Max());
                var before = Unresolved();
                int chosen = 0;
                // Names are added one at a time up to the longest name list. The last count that
                // raised the number of distinct strings is kept, and the loop stops once all are
                // distinct. For example, with two cites that differ only in their second author,
                // k=1 changes nothing, k=2 gives two strings, and chosen becomes 2; if nothing
                // helps, chosen stays 0.
                for (int k = 1; k <= maxNames && before < group.Count; k++)
                {
                    foreach (var c in group) c.AddNames = k;
                    var after = Unresolved();
                    if (after > before) { before = after; chosen = k; }
                }
                foreach (var c in group) c.AddNames = chosen;
            }

            if (addGiven && Unresolved() < group.Count)
            {
                bool withInitials = rule.EndsWith("with-initials", StringComparison.Ordinal);
                int maxNames = group.Max(c => c.Item.Names.Values.DefaultIfEmpty([]).Max(l => l.Count));
                // Each pass k handles one name position. The primary rules pass only over the
                // first name, and the other rules pass over as many positions as the longest name
                // list.
                int passes = rule.StartsWith("primary", StringComparison.Ordinal) ? 1 : maxNames;
                for (int k = 0; k < passes && Unresolved() < group.Count; k++)
                {
                    var before = Unresolved();
                    // The levels before this pass are saved so that an attempt that separates
                    // nothing can be undone.
                    var prev = group.ToDictionary(c => c, c => c.GivenLevel.TryGetValue(k, out var l) ? l : 0);
                    bool resolved = false;
                    // Initials (level 1) are tried first, and then the full given name (level 2)
                    // unless the rule limits this to initials.
                    foreach (int want in withInitials ? new[] { 1 } : new[] { 1, 2 })
                    {
                        foreach (var c in group) c.GivenLevel[k] = Math.Max(prev[c], want);
                        if (Unresolved() > before) { resolved = true; break; }
                    }
                    // On failure, positions that had no level lose their entry, and the rest get
                    // their earlier level back.
                    if (!resolved) foreach (var c in group)
                        if (prev[c] == 0) c.GivenLevel.Remove(k);
                        else c.GivenLevel[k] = prev[c];
                }
            }
        }

        // spread: cites of the same item share the representative's resolutions
        Spread(all);

        if (addSuffix)
        {
            // suffixes are assigned in bibliography order
            var bibOrder = BibliographyOrder().Select(i => i.Id).ToList();
            foreach (var group in CollisionGroups())
            {
                // The colliding items receive letters in bibliography order: the earliest item
                // gets "a", the next "b", and so on.
                var ids = group.Select(c => c.Item.Id).Distinct().OrderBy(id => bibOrder.IndexOf(id)).ToList();
                for (int k = 0; k < ids.Count; k++)
                    _suffix[ids[k]] = Letters(k);
            }
            // The suffix is written onto every cite of each suffixed item, not only onto the
            // representatives.
            foreach (var c in all) if (_suffix.TryGetValue(c.Item.Id, out var sfx)) c.YearSuffix = sfx;
        }

        // Groups are found again with suffixes ignored, so cites that still read alike apart from
        // their suffix get the Disambiguate flag.
        foreach (var group in CollisionGroups())
            foreach (var c in group) c.Disambiguate = true;
        Spread(all);

        // Groups are built greedily: each representative not yet placed collects the unplaced
        // representatives that read like it. Groups of one are dropped. Each comparison renders
        // both cites in two positions.
        List<List<CslCite>> CollisionGroups()
        {
            var seen = new HashSet<CslCite>();
            var groups = new List<List<CslCite>>();
            foreach (var c in reps)
            {
                if (seen.Contains(c)) continue;
                var g = reps.Where(o => ReferenceEquals(o, c) || (!seen.Contains(o)
                    && o.Item.Id != c.Item.Id && LooksLike(c, o))).ToList();
                if (g.Count > 1)
                {
                    groups.Add(g);
                    foreach (var o in g) seen.Add(o);
                }
            }
            return groups;
        }
    }

    /// <summary>
    /// What tells a cite apart from the others: its text in the first position and, where later
    /// cites take a shorter form, in that form too. A year suffix does not count; it is the last
    /// resort that separates what the rest cannot.
    /// </summary>
    string ReferenceString(CslCite c, bool subsequentForm)
    {
        var first = TextWithoutSuffix(c, "first");
        return subsequentForm ? first + "\u0001" + TextWithoutSuffix(c, "subsequent") : first;
    }

    /// <summary>Two cites collide when they read the same, in the first form or in the
    /// subsequent one.</summary>
    bool LooksLike(CslCite a, CslCite b) =>
        TextWithoutSuffix(a, "first") == TextWithoutSuffix(b, "first")
        || TextWithoutSuffix(a, "subsequent") == TextWithoutSuffix(b, "subsequent");

    string TextWithoutSuffix(CslCite c, string position)
    {
        // The year suffix is cleared only for this rendering and restored in the finally block,
        // even if rendering throws.
        var suffix = c.YearSuffix;
        c.YearSuffix = "";
        try { return CiteTextAt(c, position); }
        finally { c.YearSuffix = suffix; }
    }

    string CiteTextAt(CslCite c, string position)
    {
        // The position is forced only for this rendering and restored afterwards, so the cite's
        // real position survives the comparisons.
        var saved = c.Position;
        c.Position = position;
        try
        {
            _cite.ResetYearSuffix();
            return CslFlatten.Plain(_cite.RenderCite(c));
        }
        finally { c.Position = saved; }
    }

    /// <summary>
    /// Counts the names a cite shows before et-al, using author or else the item's first name list.
    /// The et-al-min and et-al-use-first options are read from the citation section, falling back
    /// to the style root. With min 3 and use-first 1, four authors show 1 and two authors show 2. A
    /// missing or zero option shows all names.
    /// </summary>
    int ShownNames(CslCite c)
    {
        if (!c.Item.Names.TryGetValue("author", out var a)) a = c.Item.Names.Values.FirstOrDefault();
        if (a == null) return 0;
        int.TryParse(Opt(Style.Citation, "et-al-min").Length > 0
            ? Opt(Style.Citation, "et-al-min") : (string?)Style.Root.Attribute("et-al-min") ?? "", out var min);
        int.TryParse(Opt(Style.Citation, "et-al-use-first").Length > 0
            ? Opt(Style.Citation, "et-al-use-first") : (string?)Style.Root.Attribute("et-al-use-first") ?? "", out var first);
        return min > 0 && first > 0 && a.Count >= min ? first : a.Count;
    }

    // Global given-name disambiguation: shown names that share a family name but
    // differ in given name raise the cite's level for that name (1 = initials,
    // 2 = full given name when the initials collide too).
    void GlobalGivenNames(List<CslCite> reps, string rule)
    {
        // The primary rules consider only each cite's first shown name.
        bool primaryOnly = rule.StartsWith("primary", StringComparison.Ordinal);
        bool inc = rule.EndsWith("with-initials", StringComparison.Ordinal);
        var pool = new List<(CslCite cite, int index, CslName name)>();
        foreach (var c in reps)
        {
            // When there is no author key, the first non-empty editor or translator list is used
            // instead; an author key with an empty list stays empty.
            var names = c.Item.Names.TryGetValue("author", out var a) ? a
                : new[] { "editor", "translator" }.Select(v => c.Item.Names.TryGetValue(v, out var l) ? l : null).FirstOrDefault(l => l is { Count: > 0 });
            if (names == null) continue;
            // The shown count is the larger of the et-al count and any names added for
            // disambiguation.
            int shown = primaryOnly ? 1 : Math.Max(ShownNames(c), c.AddNames);
            for (int i = 0; i < Math.Min(shown, names.Count); i++)
                if (names[i].Literal.Length == 0) // literal names are not disambiguated
                    pool.Add((c, i, names[i]));
        }
        // Names are grouped by particle plus family name, and a group counts only when it holds at
        // least two given names that are not equivalent.
        foreach (var g in pool.GroupBy(o => (o.name.NonDroppingParticle + " " + o.name.Family).Trim()))
        {
            var givens = new List<string>();
            foreach (var given in g.Select(o => o.name.Given))
                if (!givens.Any(q => GivenEquivalent(q, given))) givens.Add(given);
            if (givens.Count < 2) continue;
            foreach (var o in g)
            {
                var given = o.name.Given;
                string mine = CslRenderer.Initials(given, ".", true, true);
                // names of the same family whose given names differ from this one
                var peers = g.Where(x => !GivenEquivalent(x.name.Given, given)).ToList();
                if (peers.Count == 0) continue;
                bool any = peers.Any(x => CslRenderer.Initials(x.name.Given, ".", true, true) == mine);
                // The with-initials rules skip names whose initials collide, leaving their level
                // as it was.
                if (inc && any) continue;
                // A name whose initials match a differing peer's needs the full given name (level
                // 2), otherwise initials suffice (level 1). "John" beside "Jane" gets 2, and
                // "John" beside "Ann" gets 1. Levels are only ever raised.
                int cap = any ? 2 : 1;
                int cur = o.cite.GivenLevel.TryGetValue(o.index, out var l) ? l : 0;
                o.cite.GivenLevel[o.index] = Math.Max(cur, cap);
            }
        }
    }

    // "J.P." and "J.-P." initialize to the same letter: not distinguishing
    internal static bool GivenEquivalent(string a, string b) =>
        a == b || (CslRenderer.Initials(a, ".", true, true) == CslRenderer.Initials(b, ".", true, true))
            && (Monolithic(a) || Monolithic(b));

    /// <summary>
    /// A given name made only of single letters once dots become spaces, such as "J. P.", counts as
    /// monolithic. Combined with equal initials this makes "J." equivalent to "John".
    /// </summary>
    internal static bool Monolithic(string g) => g.Replace(".", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .All(w => w.Length <= 1);

    // give every cite of the same item the same disambiguation data
    static void Spread(List<CslCite> all)
    {
        // The first cite of each item in list order is the source. GivenLevel is copied into a new
        // dictionary so that later changes to one cite do not reach the others.
        foreach (var group in all.GroupBy(c => c.Item.Id))
        {
            var rep = group.First();
            foreach (var c in group.Skip(1))
            {
                c.AddNames = rep.AddNames;
                c.GivenLevel = new Dictionary<int, int>(rep.GivenLevel);
                c.Disambiguate = rep.Disambiguate;
                c.YearSuffix = rep.YearSuffix;
            }
        }
    }

    /// <summary>
    /// Letters count in bijective base 26: 0 is "a", 25 is "z", 26 is "aa", 27 is "ab" and 52 is
    /// "ba".
    /// </summary>
    static string Letters(int k) => k >= 26
        ? Letters(k / 26 - 1) + (char)('a' + k % 26)
        : ((char)('a' + k)).ToString();

    // ---- citation layout ----

    /// <summary>Numbers, positions and disambiguates the citations, then renders
    /// one output tree per citation.</summary>
    public List<CslOut> Citations(List<CslCitation> citations)
    {
        // Numbering runs first, because the cites need their numbers before positions and
        // disambiguation render them.
        Number(citations);
        foreach (var z in citations)
            foreach (var c in z.Cites)
                c.CitationNumber = _numbers.TryGetValue(c.Item.Id, out var n) ? n : 0;
        Positions(citations);
        // Disambiguation must follow positions, since it reads and restores each cite's position
        // while rendering.
        Disambiguate(citations);

        var sort = Style.Citation?.Element(Ns + "sort");
        var layout = Style.Citation?.Element(Ns + "layout");
        var delim = (string?)layout?.Attribute("delimiter") ?? "";

        var result = new List<CslOut>();
        foreach (var z in citations)
        {
            var cites = z.Cites.ToList();
            if (sort != null)
            {
                // Pairing each cite with its original index makes the sort stable: cites with
                // equal keys keep the caller's order.
                var keyed = cites.Select((c, k) => (c, k)).ToList();
                keyed.Sort((x, y) =>
                {
                    int cmp = Compare(sort, _cite, x.c, y.c);
                    return cmp != 0 ? cmp : x.k.CompareTo(y.k);
                });
                cites = keyed.Select(t => t.c).ToList();
            }

            // Layout decoration wraps the whole cluster once, not each cite.
            result.Add(layout == null ? Cluster(cites, delim)
                : DecorateLayout(layout, Cluster(cites, delim)));
        }
        return result;
    }

    CslOut Cluster(List<CslCite> cites, string delim)
    {
        var code = Style.Citation;
        var collapse = Opt(code, "collapse");
        // Grouping by name is on when collapse starts with "year" or when a cite-group-delimiter
        // is given. Without that delimiter, group members are joined with ", ".
        bool grouped = collapse.StartsWith("year", StringComparison.Ordinal)
            || code?.Attribute("cite-group-delimiter") != null;
        var groupDelim = code?.Attribute("cite-group-delimiter")?.Value ?? ", ";
        // The year-suffix delimiter falls back to the cite-group-delimiter and then to the layout
        // delimiter; the after-collapse delimiter falls back to the layout delimiter.
        var yearDelim = code?.Attribute("year-suffix-delimiter")?.Value ?? code?.Attribute("cite-group-delimiter")?.Value ?? delim;
        var afterCollapse = code?.Attribute("after-collapse-delimiter")?.Value ?? delim;

        // grouping keys from the first names
        var keys = cites.ToDictionary(c => c, c => _cite.FirstNamesKey(c));

        // group by name key
        if (grouped)
        {
            var ordered = new List<CslCite>();
            foreach (var c in cites)
            {
                if (ordered.Contains(c)) continue;
                if (string.IsNullOrEmpty(keys[c])) { ordered.Add(c); continue; }
                ordered.Add(c);
                // Cites sharing a non-empty name key are pulled next to the first of them, and the
                // rest keep their order: keys A, B, A become A, A, B.
                ordered.AddRange(cites.Where(o => !ordered.Contains(o) && keys[o] == keys[c]));
            }
            cites = ordered;
        }

        var span = new CslSpan();
        if (collapse == "citation-number")
        {
            // runs of three or more consecutive numbers without affixes: first–last
            int i = 0;
            bool first = true, ranged = false;
            while (i < cites.Count)
            {
                int j = i;
                // A run continues only while numbers rise by one, neither cite has a locator, the
                // next cite has no prefix and the current one has no suffix.
                while (j + 1 < cites.Count && cites[j + 1].CitationNumber == cites[j].CitationNumber + 1
                       && cites[j + 1].Locator.Length == 0 && cites[j].Locator.Length == 0
                       && cites[j + 1].Prefix.Length == 0 && cites[j].Suffix.Length == 0) j++;
                if (!first) span.Children.Add(new CslText(ranged ? afterCollapse : delim));
                // Runs of three or more collapse to first–last, while runs of two render one by
                // one. For example, 1, 2, 3, 5 gives "1–3", then the after-collapse delimiter,
                // then "5".
                if (j - i >= 2)
                {
                    span.Children.Add(Authorless(cites[i], false));
                    span.Children.Add(new CslText("–"));
                    span.Children.Add(Authorless(cites[j], false));
                    ranged = true;
                }
                else
                {
                    for (int k = i; k <= j; k++)
                    {
                        if (k > i) span.Children.Add(new CslText(delim));
                        span.Children.Add(Authorless(cites[k], false));
                    }
                    ranged = false;
                }
                first = false;
                i = j + 1;
            }
            return span;
        }

        bool pieceDelim = false;   // a piece has already been written
        bool punctAfter = false;   // ...and it was a collapsed year group
        for (int i = 0; i < cites.Count; i++)
        {
            var cite = cites[i];
            int j = i;
            // cites sharing the name key form one group
            if (grouped && !string.IsNullOrEmpty(keys[cite]))
                while (j + 1 < cites.Count && keys[cites[j + 1]] == keys[cite]) j++;
            var rendered = Authorless(cite, false);
            // When the group's first cite renders empty, the whole group is skipped and adds no
            // delimiter.
            if (rendered.IsEmpty) { i = j; continue; }
            if (pieceDelim) span.Children.Add(new CslText(punctAfter ? afterCollapse : delim));
            span.Children.Add(rendered);
            bool punct = false;
            if (collapse.StartsWith("year", StringComparison.Ordinal) && j > i)
            {
                punct = true;
                for (int k = i + 1; k <= j; k++)
                {
                    // same-year cites with suffixes collapse to their suffixes;
                    // year-suffix-ranged joins runs of consecutive letters with a dash
                    var p = cites[k - 1];
                    var cur = cites[k];
                    // A run means both cites carry suffixes, share an issued year and have no
                    // locator. Such a cite is reduced to its suffix, while any other group member
                    // is rendered without its author.
                    var run = collapse.StartsWith("year-suffix", StringComparison.Ordinal)
                           && cur.YearSuffix.Length > 0 && p.YearSuffix.Length > 0
                           && cur.Item.Dates.TryGetValue("issued", out var d1)
                           && p.Item.Dates.TryGetValue("issued", out var d2) && d1!.Year == d2!.Year
                           && cur.Locator.Length == 0 && p.Locator.Length == 0;
                    if (run && collapse == "year-suffix-ranged")
                    {
                        int m = k;
                        while (m + 1 <= j && cites[m + 1].YearSuffix.Length == 1 && cites[m].YearSuffix.Length == 1
                               && cites[m + 1].YearSuffix[0] == cites[m].YearSuffix[0] + 1
                               && cites[m + 1].Item.Dates.TryGetValue("issued", out var dm) && dm!.Year == cur.Item.Dates["issued"].Year) m++;
                        // A dash range needs at least three consecutive single letters. With a, b,
                        // c, "–c" follows the first cite; with only a and b, m equals k, and "b"
                        // is added after the year-suffix delimiter.
                        if (m - k >= 1 && cur.YearSuffix.Length == 1 && p.YearSuffix.Length == 1
                            && cur.YearSuffix[0] == p.YearSuffix[0] + 1)
                        {
                            span.Children.Add(new CslText("–" + cites[m].YearSuffix));
                            k = m; continue;
                        }
                    }
                    if (run)
                    {
                        span.Children.Add(new CslText(yearDelim));
                        span.Children.Add(new CslText(cites[k].YearSuffix));
                    }
                    else
                    {
                        span.Children.Add(new CslText(groupDelim));
                        span.Children.Add(Authorless(cites[k], true));
                    }
                }
            }
            else if (grouped && j > i) for (int k = i + 1; k <= j; k++)
            {
                // Without year collapsing, group members are rendered in full with their authors.
                punct = false;
                span.Children.Add(new CslText(groupDelim));
                span.Children.Add(Authorless(cites[k], false));
            }
            punctAfter = punct;
            pieceDelim = true;
            i = j;
        }
        return span;

        // renders a cite with its own prefix and suffix, optionally without author
        CslOut Authorless(CslCite c, bool suppress)
        {
            // SuppressAuthor is changed only for this rendering and is restored in the finally
            // block.
            var saved = c.SuppressAuthor;
            if (suppress) c.SuppressAuthor = true;
            try
            {
                var o = _cite.RenderCite(c);
                if (o.IsEmpty) return o;
                // An empty rendering is returned without its affixes. Otherwise the prefix and
                // suffix are parsed as rich text and placed around the rendered cite.
                if (c.Prefix.Length == 0 && c.Suffix.Length == 0) return o;
                var wrapped = new CslSpan();
                if (c.Prefix.Length > 0) wrapped.Children.Add(CslRenderer.Rich(c.Prefix));
                wrapped.Children.Add(o);
                if (c.Suffix.Length > 0) wrapped.Children.Add(CslRenderer.Rich(c.Suffix));
                return wrapped;
            }
            finally { c.SuppressAuthor = saved; }
        }
    }
}
