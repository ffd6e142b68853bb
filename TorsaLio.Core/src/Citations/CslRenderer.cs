/*
 * Renders one section of a CSL style (citation or bibliography) for a single cite into a tree of
 * CslText leaves and CslSpan nodes. An entry point stores the cite and clears the per-cite state.
 * It then walks the layout through RenderChildren and Render, which dispatch on element name to
 * the text, number, label, date, names, group and choose renderers. Each renderer returns a
 * CslResult that carries its output and whether it called a variable and whether that variable had
 * a value, and groups and macros use these flags to decide whether to vanish. The renderers share
 * the current cite, a set of suppressed variables and the first-names and year-suffix flags, so
 * one instance renders one cite at a time. Decorate wraps results in formatting, affixes and
 * display, and Rich turns inline markup in values into spans.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TorsaLio.Citations;

/// <summary>
/// Evaluates a CSL style section (citation or bibliography) against a cite,
/// producing the rich output tree. Semantics follow the CSL 1.0.1 specification.
/// </summary>
public sealed class CslRenderer
{
    /// <summary>
    /// Source of macros and of root-level attributes that the name, page-range and particle rules
    /// fall back to, such as names-delimiter, initialize-with and page-range-format.
    /// </summary>
    CslStyle _style;
    /// <summary>
    /// Locale lookups: terms, localized date formats, ordinals, term genders and the locale
    /// language.
    /// </summary>
    CslLocaleChain _loc;
    /// <summary>
    /// The section's own attributes are the middle level of attribute inheritance, between the
    /// rendering element and the style root.
    /// </summary>
    XElement _section;           // bibliography or citation
    /// <summary>
    /// Set by every public entry point before rendering starts; the renderers dereference it
    /// without checks.
    /// </summary>
    CslCite _cite = null!;

    /// <summary>Sort-key mode: names inverted, no labels, display or position tests, no year-suffix.</summary>
    public bool SortMode;
    public bool PlainNames;

    /// <summary>CSL 1.0.1 "suppress-author": the FIRST names element that renders
    /// in a citation (in document order) is hidden, and its variables are
    /// suppressed for the rest of the cite.</summary>
    bool _firstNamesDone;

    /// <summary>year-suffix is appended once, to the FIRST year that renders.</summary>
    bool _yearSuffixRendered;
    /// <summary>
    /// Caches whether the style contains any text element that renders year-suffix. It stays null
    /// until StyleCallsYearSuffix first computes it.
    /// </summary>
    bool? _callsYearSuffix;

    /// <summary>
    /// Variables that later lookups treat as absent for the rest of the cite. Substitution and
    /// suppress-author fill it, and each entry point clears it. Matching is ordinal, so variable
    /// names are case-sensitive.
    /// </summary>
    readonly HashSet<string> _suppressed = new(StringComparer.Ordinal);

    /// <summary>
    /// Only stores its arguments; nothing is parsed or validated here.
    /// </summary>
    public CslRenderer(CslStyle style, CslLocaleChain loc, XElement section)
    {
        _style = style;
        _loc = loc;
        _section = section;
    }

    static readonly XNamespace Ns = CslStyle.Ns;

    /// <summary>
    /// Renders the section layout for one cite. The CalledVariable and HadValue flags of the
    /// top-level results are dropped, and the outputs are put side by side in one span.
    /// </summary>
    public CslOut RenderCite(CslCite cite)
    {
        // The state is reset before evaluation so that suppressed variables, the suppress-author
        // flag and the year-suffix flag from a previous cite cannot affect this one.
        _cite = cite;
        _suppressed.Clear();
        _firstNamesDone = false;
        _yearSuffixRendered = false;
        var layout = _section.Element(Ns + "layout");
        // A section with no layout element renders as empty text.
        if (layout == null) return new CslText("");
        return new CslSpan(RenderChildren(layout).Select(k => k.Out));
    }

    /// <summary>
    /// Sort key: the plain text of the first names element the layout reaches
    /// (through macros, groups and choose branches, in document order), rendered
    /// with author suppression off. Empty when the layout has none.
    /// </summary>
    public string FirstNamesKey(CslCite cite)
    {
        // Resets the same per-cite state as RenderCite, except the year-suffix flag.
        _cite = cite;
        _suppressed.Clear();
        _firstNamesDone = false;
        var layout = _section.Element(Ns + "layout");
        if (layout == null) return "";
        var el = FirstNamesElement(layout);
        if (el == null) return "";
        // The cite's flag is restored in finally, so it returns to its old value even when
        // rendering throws.
        bool savedSuppress = _cite.SuppressAuthor;
        _cite.SuppressAuthor = false; // the key is the names, not the hidden author
        try
        {
            var r = Render(el);
            // Only the plain text of the rendered names is kept; formatting is discarded by
            // CslFlatten.Plain.
            return CslFlatten.Plain(r.Out);
        }
        finally { _cite.SuppressAuthor = savedSuppress; }
    }

    /// <summary>
    /// Depth-first search in document order. It follows text elements into their macro bodies and
    /// descends into groups and into every branch of a choose without evaluating the tests, so a
    /// names element in a branch that would not be taken can still be found.
    /// </summary>
    XElement? FirstNamesElement(XElement e)
    {
        foreach (var child in e.Elements())
        {
            var name = child.Name.LocalName;
            if (name == "names") return child;
            if (name == "text" && (string?)child.Attribute("macro") is { } macro
                && _style.Macros.TryGetValue(macro, out var macroEl)
                && FirstNamesElement(macroEl) is { } inMacro)
                return inMacro;
            if ((name is "group" or "choose" or "if" or "else-if" or "else")
                && FirstNamesElement(child) is { } inner)
                return inner;
        }
        return null;
    }

    /// <summary>Single-element render with formatter-supplied cite (for name-as-sort-order sort key).</summary>
    public CslOut RenderElement(XElement el, CslCite cite)
    {
        // Only the cite and the suppressed set are reset here. The first-names and year-suffix
        // flags keep whatever values earlier calls left.
        _cite = cite;
        _suppressed.Clear();
        return Render(el).Out;
    }

    // ---------- evaluation ----------

    List<CslResult> RenderChildren(XElement parent)
    {
        // A choose is flattened: the children of its chosen branch go straight into the parent's
        // list. An enclosing group therefore sees each child's flags separately and puts its
        // delimiter between them.
        var res = new List<CslResult>();
        foreach (var el in parent.Elements())
        {
            if (el.Name.LocalName == "choose")
            {
                var branch = ChosenBranch(el);
                if (branch != null)
                    res.AddRange(RenderChildren(branch));
            }
            else res.Add(Render(el));
        }
        return res;
    }

    /// <summary>
    /// The branch a choose takes: the first if/else-if whose test passes, or the
    /// else; null when none applies.
    /// </summary>
    XElement? ChosenBranch(XElement choose)
    {
        // Branches are tried in order. An else is taken as soon as it is reached, so anything
        // after it is never tested.
        foreach (var c in choose.Elements())
            if (c.Name.LocalName == "else" || Test(c))
                return c;
        return null;
    }

    /// <summary>
    /// Unknown element names give an empty result that called no variable, so they never make an
    /// enclosing group vanish. A choose only reaches this switch when rendered directly, for
    /// example as a substitute child.
    /// </summary>
    CslResult Render(XElement el) => el.Name.LocalName switch
    {
        "text" => RenderText(el),
        "number" => RenderNumber(el),
        "label" => RenderLabel(el, null, 0),
        "date" => RenderDate(el),
        "names" => RenderNames(el),
        "group" => RenderGroup(el),
        "choose" => RenderChoose(el),
        _ => CslResult.Empty(false),
    };

    /// <summary>
    /// Wraps content as text-case, then a formatting span with quotes, then the prefix and suffix,
    /// then display. Empty content is returned unchanged, so no affix or display block appears
    /// around nothing.
    /// </summary>
    CslOut Decorate(XElement el, CslOut content, bool allowQuotes = true, bool affixes = true, bool display = true)
    {
        if (content.IsEmpty) return content;
        // text-case applies over all descendant leaves, skipping spans marked NoCase
        var tc = (string?)el.Attribute("text-case");
        // ApplyCase rewrites leaf text in place, so the case change happens before any wrapper or
        // affix is added and never touches the affixes.
        if (tc != null) ApplyCase(content, tc);
        var span = new CslSpan
        {
            FontStyle = (string?)el.Attribute("font-style"),
            FontVariant = (string?)el.Attribute("font-variant"),
            FontWeight = (string?)el.Attribute("font-weight"),
            TextDecoration = (string?)el.Attribute("text-decoration"),
            VerticalAlign = (string?)el.Attribute("vertical-align"),
            Quotes = allowQuotes && (string?)el.Attribute("quotes") == "true",
            Children = { content },
        };
        // prefix/suffix wrap the formatted element, so they stay outside its
        // formatting and quotes.
        string prefix = affixes ? (string?)el.Attribute("prefix") ?? "" : "", suffix = affixes ? (string?)el.Attribute("suffix") ?? "" : "";
        // Example: prefix "(" and suffix ")" on an italic element give a span of "(", the italic
        // span and ")", so the parentheses stay upright.
        if (prefix.Length > 0 || suffix.Length > 0)
        {
            var full = new CslSpan();
            if (prefix.Length > 0) full.Children.Add(new CslText(prefix));
            full.Children.Add(span);
            if (suffix.Length > 0) full.Children.Add(new CslText(suffix));
            span = full;
        }
        // display wraps everything, except in sort keys and where the caller turns it off
        if (display && !SortMode)
            if ((string?)el.Attribute("display") is { } disp)
                span = new CslSpan(new CslOut[] { span }) { Display = disp };
        return span;
    }

    /// <summary>
    /// Empty parts are skipped completely, so the delimiter only goes between non-empty parts. For
    /// example, "A", "" and "B" joined with ", " give "A, B".
    /// </summary>
    CslOut Join(IEnumerable<CslOut> parts, string delimiter)
    {
        var span = new CslSpan();
        bool first = true;
        foreach (var p in parts)
        {
            if (p.IsEmpty) continue;
            if (!first && delimiter.Length > 0) span.Children.Add(new CslText(delimiter));
            span.Children.Add(p);
            first = false;
        }
        return span;
    }

    // ---------- text ----------

    CslResult RenderText(XElement el)
    {
        string? macro, variable;
        // Macro call: the macro body is rendered as children of this element, and their flags are
        // passed upward.
        if ((macro = (string?)el.Attribute("macro")) != null)
        {
            // An undefined macro renders as nothing and does not count as a variable call.
            if (!_style.Macros.TryGetValue(macro, out var macroEl)) return CslResult.Empty(false);
            var res = RenderChildren(macroEl);
            bool calls = res.Any(k => k.CalledVariable), had = res.Any(k => k.HadValue);
            var content = Join(res.Select(k => k.Out), "");
            // A macro that called variables, none of which had a value, renders empty but reports
            // a call, so an enclosing group can vanish too.
            if (calls && !had) return CslResult.Empty(true);
            return new CslResult(Decorate(el, content), calls, had);
        }
        // Variable branch. The long form is the default, and a missing or suppressed variable
        // gives an empty result that counts as called.
        if ((variable = (string?)el.Attribute("variable")) != null)
        {
            string form = (string?)el.Attribute("form") ?? "long";
            var text = Variable(variable, form);
            if (text == null) return CslResult.Empty(true);
            CslOut co;
            // page, and a locator whose label is (or defaults to) page, get
            // page-range formatting.
            if (variable == "page" || (variable == "locator" &&
                (_cite.Label.Length == 0 || _cite.Label == "page")))
                co = new CslText(PageRange(text, variable == "page" || variable == "locator"));
            else if (variable == "citation-number" || variable == "year-suffix" || variable == "locator")
                co = new CslText(text);
            // identifiers stay literal: no markup parsing
            else if (variable == "URL" || variable == "DOI" || variable == "PMID" || variable == "PMCID" || variable == "ISBN" || variable == "ISSN") co = new CslText(text);
            else co = Rich(text);
            // Periods are stripped from the content before Decorate, so periods in prefixes and
            // suffixes survive.
            if ((string?)el.Attribute("strip-periods") == "true") StripPeriods(co);
            return new CslResult(Decorate(el, co), true, true);
        }
        if ((string?)el.Attribute("term") is { } term)
        {
            string form = (string?)el.Attribute("form") ?? "long";
            bool pl = (string?)el.Attribute("plural") == "true";
            // Terms report no variable call, so a group made only of terms and empty variables
            // still vanishes. A term with no locale text renders as nothing.
            var text = _loc.TermText(term, form, pl);
            if (text.Length == 0) return CslResult.Empty(false);
            CslOut co = new CslText(text);
            if ((string?)el.Attribute("strip-periods") == "true") StripPeriods(co);
            return new CslResult(Decorate(el, co), false, false);
        }
        if ((string?)el.Attribute("value") is { } value)
        {
            // A literal value is parsed as rich text. An empty value renders as nothing and counts
            // as no call.
            if (value.Length == 0) return CslResult.Empty(false);
            CslOut co = Rich(value);
            if ((string?)el.Attribute("strip-periods") == "true") StripPeriods(co);
            return new CslResult(Decorate(el, co), false, false);
        }
        return CslResult.Empty(false);
    }

    /// <summary>
    /// Looks up a variable as a string, or returns null when it is absent. Suppressed variables
    /// always come back as null, and the cite-level variables return null when empty or zero rather
    /// than an empty string.
    /// </summary>
    string? Variable(string v, string form = "long")
    {
        if (_suppressed.Contains(v)) return null;
        var item = _cite.Item;
        switch (v)
        {
        case "locator":
            return _cite.Locator.Length > 0 ? _cite.Locator : null;
        case "citation-number":
            return _cite.CitationNumber > 0 ? _cite.CitationNumber.ToString(CultureInfo.InvariantCulture) : null;
        case "year-suffix":
            return _cite.YearSuffix.Length > 0 ? _cite.YearSuffix : null;
        case "first-reference-note-number":
            return _cite.FirstReferenceNoteNumber > 0 ? _cite.FirstReferenceNoteNumber.ToString(CultureInfo.InvariantCulture) : null;
        case "page-first":
        {
            var page = item.Get("page-first") ?? item.Get("page");
            // page-first takes the leading run up to the first whitespace, hyphen, en dash, comma
            // or ampersand: "123-130" gives "123" and "S12–S20" gives "S12". A page that begins
            // with one of those characters gives an empty string, not null.
            return page != null ? Regex.Match(page, @"^[^\s\-–,&]+").Value : null;
        }
        case "citation-label":
        {
            var label = item.Get("citation-label");
            if (label == null)
            {
                // When the item has no stored label, one is generated. The year-suffix is appended
                // in both cases, so "SmJo19" with suffix "a" becomes "SmJo19a".
                label = CitationLabel(item);
                if (label == null || label.Length == 0) return null;
            }
            return label + _cite.YearSuffix;
        }
        default:
            // Fallbacks for the short form: first the "-short" variable, then journalAbbreviation
            // for container-title or shortTitle for title, and finally the long value.
            if (form == "short")
            {
                var shortValue = item.Get(v + "-short");
                if (shortValue != null) return shortValue;
                if (v == "container-title" && item.Get("journalAbbreviation") is { } abbreviation) return abbreviation;
                if (v == "title" && item.Get("shortTitle") is { } shortTitle) return shortTitle;
            }
            return item.Get(v);
        }
    }

    // Generated label: leading letters of up to four names (or of the title) plus a two-digit year.
    static string CitationLabel(CslItem it)
    {
        // Uses the first non-empty list among author, editor and translator, in that order.
        var names = new[] { "author", "editor", "translator" }
            .Select(v => it.Names.TryGetValue(v, out var l) ? l : null)
            .FirstOrDefault(l => l != null && l.Count > 0);
        var sb = new StringBuilder();
        if (names != null)
        {
            // Letters taken per name: four for one name, two for two or three names, one for four
            // or more. At most four names are used. For example, Smith and Jones issued in 2019
            // give "SmJo19".
            int len = names.Count == 1 ? 4 : names.Count <= 3 ? 2 : 1;
            foreach (var n in names.Take(4))
            {
                string s = n.Literal.Length > 0 ? n.Literal : n.Family;
                sb.Append(s.Length > len ? s[..len] : s);
            }
        }
        else if (it.Get("title") is { } title)
            sb.Append(new string(title.Where(char.IsLetter).Take(4).ToArray()));
        if (it.Dates.TryGetValue("issued", out var date) && date.Year > 0)
            sb.Append((date.Year % 100).ToString("00", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Presence test used by choose. A name variable counts only when its list is non-empty. A date
    /// counts whenever its key exists, even with no parts. Anything else counts when Variable's
    /// long form returns non-null.
    /// </summary>
    bool HasVariable(string v)
    {
        if (_suppressed.Contains(v)) return false;
        if (CslItem.NameVariables.Contains(v))
            return _cite.Item.Names.TryGetValue(v, out var l) && l.Count > 0;
        if (CslItem.DateVariables.Contains(v))
            return _cite.Item.Dates.ContainsKey(v);
        return Variable(v, "long") != null;
    }

    // ---------- rich text ----------

    static readonly Regex Tag = new(@"<(/?)(i|b|sup|sub|sc|span)(\s+[^>]*)?>", RegexOptions.Compiled);

    /// <summary>
    /// Parses inline markup (i, b, sup, sub, sc, span with nocase/nodecor/small-caps),
    /// paired straight quotes and no-case marks into an output tree.
    /// </summary>
    public static CslOut Rich(string s)
    {
        // Straight quotes become marks first, so that AddText can open and close quote spans in
        // the same pass as the tags.
        if (s.IndexOf('"') >= 0) s = QuotesToMarks(s);
        // Fast path: with no tags and no opening marks, the whole string is a single leaf.
        if (s.IndexOf('<') < 0 && s.IndexOf('\u0001') < 0 && s.IndexOf('\u0003') < 0)
            return new CslText(s);
        var root = new CslSpan();
        var stack = new Stack<CslSpan>();
        stack.Push(root);
        int pos = 0;
        // Text between tags goes through AddText, which also handles quote and no-case marks. Each
        // opening tag pushes a new span that receives the text that follows it.
        foreach (Match m in Tag.Matches(s))
        {
            if (m.Index > pos) AddText(stack.Peek(), s[pos..m.Index], stack);
            pos = m.Index + m.Length;
            if (m.Groups[1].Value == "/")
            {
                // Closing tags are not matched by name; any closing tag pops the innermost open
                // span. A closing tag seen at the root is ignored.
                if (stack.Count > 1) stack.Pop();
                continue;
            }
            var span = new CslSpan();
            string attrs = m.Groups[3].Value;
            switch (m.Groups[2].Value)
            {
            case "i": span.FontStyle = "italic"; break;
            case "b": span.FontWeight = "bold"; break;
            // Superscript, subscript and small caps are marked NoCase, so text-case leaves them
            // alone.
            case "sup": span.VerticalAlign = "sup"; span.NoCase = true; break;
            case "sub": span.VerticalAlign = "sub"; span.NoCase = true; break;
            case "sc": span.FontVariant = "small-caps"; span.NoCase = true; break;
            case "span":
                // Span attributes are checked as substrings, so class="nocase" or
                // style="font-variant:small-caps" both work.
                if (attrs.Contains("nocase")) span.NoCase = true;
                if (attrs.Contains("nodecor")) span.NoDecor = true;
                if (attrs.Contains("small-caps")) { span.FontVariant = "small-caps"; span.NoCase = true; }
                break;
            }
            stack.Peek().Children.Add(span);
            stack.Push(span);
        }
        // Text after the last tag goes to whatever span is still open; tags that are never closed
        // simply stay open to the end.
        if (pos < s.Length) AddText(stack.Peek(), s[pos..], stack);
        return root;
    }

    // Paired straight quotes become open/close marks; an odd count is left alone.
    static string QuotesToMarks(string s)
    {
        // With an odd number of quotes nothing is converted, so an input like 12" record stays as
        // it is.
        if (s.Count(ch => ch == '"') % 2 != 0) return s;
        var sb = new StringBuilder(s.Length);
        bool open = false;
        foreach (char ch in s)
        {
            if (ch == '"')
            {
                // Quotes alternate: the first one opens, the second closes, and so on.
                sb.Append(open ? '\u0002' : '\u0001');
                open = !open;
            }
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    // \u0001/\u0002 open and close a quoted span, \u0003/\u0004 a no-case span.
    static void AddText(CslSpan into, string text, Stack<CslSpan> stack)
    {
        // Splits text at the marks. Plain runs become leaves of the current top span, opening
        // marks push a new span, and closing marks pop one.
        int from = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is not ('\u0001' or '\u0002' or '\u0003' or '\u0004')) continue;
            if (i > from) stack.Peek().Children.Add(new CslText(text[from..i]));
            if (c == '\u0001' || c == '\u0003')
            {
                var span = c == '\u0003' ? new CslSpan { NoCase = true } : new CslSpan { Quotes = true };
                stack.Peek().Children.Add(span);
                stack.Push(span);
            }
            else if (stack.Count > 1) stack.Pop();
            from = i + 1;
        }
        if (from < text.Length) stack.Peek().Children.Add(new CslText(text[from..]));
    }

    /// <summary>
    /// Removes every "." from each leaf in the subtree, including nested spans. Any node that is
    /// not a CslText is cast to a CslSpan.
    /// </summary>
    static void StripPeriods(CslOut o)
    {
        if (o is CslText t)
        {
            t.Text = t.Text.Replace(".", "");
            return;
        }
        foreach (var child in ((CslSpan)o).Children) StripPeriods(child);
    }

    // CSL 1.0.1 text-case over a tree: word starts and the first letter are found
    // in the joined text of all leaves, so one rule applies across leaf boundaries.
    bool EnglishItem()
    {
        // The item's own language decides when it is set. Otherwise the item counts as English if
        // the locale language or the style's default locale starts with "en", or if the style has
        // no default locale.
        var lang = _cite.Item.Get("language") ?? "";
        if (lang.Length == 0) return _loc.Lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) || _style.DefaultLocale.Length == 0 || _style.DefaultLocale.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        return lang.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercase words that title case leaves lowercase in mid-title. They are compared after
    /// trailing punctuation is trimmed.
    /// </summary>
    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "as", "at", "but", "by", "down", "for", "from", "in", "into", "nor", "of",
        "on", "onto", "or", "over", "so", "the", "till", "to", "up", "via", "with", "yet", "vs", "v",
        "about", "per",
    };

    void ApplyCase(CslOut o, string tc)
    {
        if (tc == "title" && !EnglishItem()) return; // title case applies to English items only
        // Collects every leaf in tree order together with a lock flag. A leaf is locked when any
        // ancestor span, including the root passed in, is NoCase.
        var leaves = new List<(CslText Leaf, bool Locked)>();
        void Walk(CslOut n, bool locked)
        {
            if (n is CslText t) { leaves.Add((t, locked)); return; }
            var s = (CslSpan)n;
            foreach (var child in s.Children) Walk(child, locked || s.NoCase);
        }
        Walk(o, false);
        // Joining the leaves gives offsets across the whole tree. For example, leaves "the " and
        // "cat" in different spans give word starts at 0 and 4, and "cat" sees its start offset 4.
        string all = string.Concat(leaves.Select(l => l.Leaf.Text));
        string Transform(string text, int start)
        {
            return tc switch
            {
                "lowercase" => text.ToLowerInvariant(),
                "uppercase" => text.ToUpperInvariant(),
                "capitalize-first" => FirstLetter(all) is var i && i >= start && i < start + text.Length
                    ? text[..(i - start)] + char.ToUpperInvariant(text[i - start]) + text[(i - start + 1)..]
                    : text,
                "capitalize-all" => WordStarts(text, start, all, (w, _, _) => char.IsLower(w[0]) ? char.ToUpperInvariant(w[0]) + w[1..] : w),
                "sentence" => Sentence(text, start),
                "title" => WordStarts(text, start, all, (w, first, last) =>
                {
                    var lw = w.ToLowerInvariant();
                    // A stop word stays lowercase only when it is neither first nor last and was
                    // written all-lowercase. "of" in mid-title stays, but "Of" falls through and
                    // keeps its capital.
                    if (!first && !last && StopWords.Contains(lw.TrimEnd('.', ',', ':', ';')) && w == lw) return w;
                    if (w.Skip(1).Any(char.IsUpper)) return w; // MiXeD-case word
                    // only lowercase Latin letters below U+0250 are capitalised
                    return char.IsLower(w[0]) && w[0] <= 591 ? char.ToUpperInvariant(w[0]) + w[1..] : w;
                }),
                _ => text,
            };
        }
        // sentence case: all-caps text is lowered first, then the first letter is capitalised
        string Sentence(string text, int start)
        {
            // The all-caps test looks at every letter of the joined text. "THE CAT" is lowered to
            // "the cat" and then becomes "The cat". Mixed-case text only gets its first letter
            // raised.
            var s = all.Any(char.IsLetter) && all.Where(char.IsLetter).All(char.IsUpper)
                ? text.ToLowerInvariant() : text;
            int i = FirstLetter(all);
            if (i >= start && i < start + s.Length)
                s = s[..(i - start)] + char.ToUpperInvariant(s[i - start]) + s[(i - start + 1)..];
            return s;
        }

        // No text means nothing to transform.
        if (all.Length == 0) return;
        int pos = 0;
        foreach (var (leaf, locked) in leaves)
        {
            // Locked leaves are skipped but still advance the offset, so each unlocked leaf's
            // start stays aligned with the joined text.
            if (!locked && leaf.Text.Length > 0) leaf.Text = Transform(leaf.Text, pos);
            pos += leaf.Text.Length;
        }
    }

    /// <summary>
    /// Returns -1 when there is no letter. Callers compare it against a start offset of 0 or more,
    /// so that case never matches.
    /// </summary>
    static int FirstLetter(string s) { for (int i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) return i; return -1; }

    static string WordStarts(string text, int start, string all, Func<string, bool, bool, string> change)
    {
        var sb = new StringBuilder(text.Length);
        int i = 0;
        var starts = new List<int>();
        // Word starts are found in the joined text. A letter starts a word at offset 0, after
        // whitespace, an opening bracket, quote or slash, or after a hyphen or dash that follows a
        // letter. In "well-known", both w and k start words.
        for (int a = 0; a < all.Length; a++)
            if (char.IsLetter(all[a]) && (a == 0 || char.IsWhiteSpace(all[a - 1]) || all[a - 1] is '(' or '[' or '"' or '‘' or '“' or '/' || ((a >= 2 && char.IsLetter(all[a - 2])) && all[a - 1] is '-' or '–' or '—')))
                starts.Add(a);
        while (i < text.Length)
        {
            int g = start + i;
            // A word runs over letters, digits, apostrophes and periods, so "U.S.A." is one word.
            // It is cut at the end of this leaf, so change only sees the part of the word in this
            // leaf.
            if (char.IsLetter(text[i]) && starts.Contains(g))
            {
                int j = i;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] is '\'' or '’' or '.')) j++;
                var word = text[i..j];
                // First and last refer to the whole joined text, so in a title spread over several
                // leaves only the final word overall counts as last.
                bool first = starts.Count > 0 && g == starts[0], last = starts.Count > 0 && g == starts[^1];
                int p = g - 1;
                while (p >= 0 && all[p] == ' ') p--; // a word after '!', '?' or ':' counts as first
                // Spaces are skipped backwards before the check. A stop word right after "!", "?"
                // or ":" is therefore capitalized, as in "Fear: a Study" becoming "Fear: A Study".
                if (p >= 0 && all[p] is '!' or '?' or ':') first = true;
                sb.Append(change(word, first, last));
                i = j;
            }
            else { sb.Append(text[i]); i++; }
        }
        return sb.ToString();
    }

    // ---------- numbers ----------

    public static bool IsNumeric(string? s) => s != null && NumericRx.IsMatch(s);
    /// <summary>
    /// Accepts numbers with up to three letters before or after, joined by hyphen, en dash, comma,
    /// ampersand or "and". "12", "S12", "2a-3b" and "1, 3 &amp; 5" match; "12-" and "IV" do not.
    /// </summary>
    static readonly Regex NumericRx = new(@"^\s*[A-Za-z]{0,3}\d+[A-Za-z]{0,3}(\s*([-–,&]|and)\s*[A-Za-z]{0,3}\d+[A-Za-z]{0,3})*\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Renders a number variable. A missing value gives an empty called result, and a non-numeric
    /// value is rendered as rich text.
    /// </summary>
    CslResult RenderNumber(XElement el)
    {
        var variable = (string?)el.Attribute("variable") ?? "";
        var value = Variable(variable, "long");
        if (value == null) return CslResult.Empty(true);
        var form = (string?)el.Attribute("form") ?? "numeric";
        CslOut co;
        if (!IsNumeric(value))
        {
            co = Rich(value); // non-numeric values render unchanged (CSL 1.0.1)
        }
        else
        {
            // Ordinal gender comes from the locator's label term, defaulting to page, or else from
            // the variable's own term.
            var gender = _loc.GenderOf(variable == "locator"
                ? (_cite.Label.Length > 0 ? _cite.Label : "page") : variable);
            var sb = new StringBuilder();
            // Tokens are digits, dashes, comma lists, ampersands, "and" and letter runs.
            // Characters that match no token are dropped, so "2 - 5" becomes "2–5" because the
            // spaces around a bare dash match nothing.
            foreach (Match m in Regex.Matches(value, @"(\d+)|([-–])|(\s*,\s*)|(\s*&\s*)|(\s*and\s*)|([A-Za-z]+)"))
            {
                if (m.Groups[1].Success)
                {
                    // Digit runs that do not fit in an int are kept verbatim. Otherwise the form
                    // decides: ordinal appends the locale suffix, long-ordinal uses the locale
                    // word, and roman converts, so 4 becomes "iv".
                    if (!int.TryParse(m.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) { sb.Append(m.Value); continue; }
                    sb.Append(form switch
                    {
                        "ordinal" => n + _loc.Ordinal(n, gender),
                        "long-ordinal" => _loc.LongOrdinal(n, gender),
                        "roman" => Roman(n),
                        _ => m.Value,
                    });
                }
                else if (m.Groups[2].Success) sb.Append('–');
                else if (m.Groups[3].Success) sb.Append(", ");
                else if (m.Groups[4].Success) sb.Append(" & ");
                else if (m.Groups[5].Success) sb.Append(" " + _loc.TermText("and", "long") + " ");
                else sb.Append(m.Value);
            }
            co = new CslText(sb.ToString());
        }
        return new CslResult(Decorate(el, co), true, true);
    }

    /// <summary>
    /// Lowercase Roman numerals for 1 to 3999, using the subtractive pairs in the table; for
    /// example 1994 gives "mcmxciv". Any other value comes back as plain decimal.
    /// </summary>
    public static string Roman(int n)
    {
        if (n <= 0 || n >= 4000) return n.ToString(CultureInfo.InvariantCulture);
        var tbl = new (int, string)[]
        {
            (1000,"m"),(900,"cm"),(500,"d"),(400,"cd"),(100,"c"),(90,"xc"),(50,"l"),(40,"xl"),
            (10,"x"),(9,"ix"),(5,"v"),(4,"iv"),(1,"i"),
        };
        var sb = new StringBuilder();
        foreach (var (v, s) in tbl) while (n >= v) { sb.Append(s); n -= v; }
        return sb.ToString();
    }

    /// <summary>
    /// Rewrites every range of the form letters, digits, separator, letters, digits, where the
    /// separator is a hyphen, en dash or double hyphen, to use the locale's page-range-delimiter
    /// (an en dash when that term is empty). A backslash before a hyphen stops the match, and the
    /// final Replace turns "\-" back into "-", so "12\-15" comes out as "12-15".
    /// </summary>
    string PageRange(string value, bool isPage)
    {
        string fmt = (string?)_style.Root.Attribute("page-range-format") ?? "";
        string delim = _loc.TermText("page-range-delimiter");
        if (delim.Length == 0) delim = "–";
        return Regex.Replace(value, @"([A-Za-z]*)(\d+)\s*(?:[-–]|--)\s*([A-Za-z]*)(\d+)",
            m =>
            {
                string pre1 = m.Groups[1].Value, n1 = m.Groups[2].Value, pre2 = m.Groups[3].Value, n2 = m.Groups[4].Value;
                // When the letter prefixes differ, for example "S12-T15", or no page-range-format
                // is set, only the delimiter is normalized.
                if (pre1 != pre2 || fmt.Length == 0 || !isPage)
                    return pre1 + n1 + delim + pre2 + n2;
                return pre1 + n1 + delim + pre2 + FormatRange(n1, n2, fmt);
            }).Replace("\\-", "-");
    }

    /// <summary>
    /// Returns the text of the second number, shortened or expanded according to the format.
    /// </summary>
    static string FormatRange(string a, string b, string fmt)
    {
        string Minimal(int keep)
        {
            // Minimal drops the leading digits shared with the first number but keeps at least
            // keep digits when b has that many. With minimal-two, "321" to "325" gives "25".
            // Numbers of different lengths are returned in full.
            if (a.Length != b.Length) return b;
            int i = 0;
            while (i < a.Length - 1 && a[i] == b[i]) i++;
            var rest = b[i..];
            if (rest.Length < keep && b.Length >= keep) rest = b[^keep..];
            return rest;
        }
        // an abbreviated second number takes its missing leading digits from the first;
        // a range that does not increase is left as it is
        if (b.Length < a.Length)
            b = a[..(a.Length - b.Length)] + b;
        // An unparsable or non-increasing range returns b unchanged: "42-12" stays "42–12".
        if (!int.TryParse(a, out var from) || !int.TryParse(b, out var to) || to <= from)
            return b;
        switch (fmt)
        {
        case "expanded": return b;
        case "minimal": return Minimal(1);
        case "minimal-two": return Minimal(2);
        // Chicago rules. Below 100 or at an exact multiple of 100, the number is shown in full.
        // With a last-two-digit value under 10, as in 101 to 108, minimal gives "8". Otherwise two
        // digits are kept, so 321 to 328 gives "28".
        case "chicago": case "chicago-15": case "chicago-16":
            bool explicitIncludes = fmt == "chicago-16" || fmt == "chicago";
            if (from < 100 || from % 100 == 0) return b;
            if (from % 100 < 10) return Minimal(1);
            // Only chicago-15 keeps a four-digit range in full when three or more digits change:
            // 1496 to 1504 stays "1504".
            if (!explicitIncludes && a.Length == 4 && Minimal(1).Length >= 3) return b;
            return Minimal(2);
        default: return b;
        }
    }

    // ---------- labels ----------

    CslResult RenderLabel(XElement el, string? namesVariable, int count = 0)
    {
        var variable = namesVariable ?? (string?)el.Attribute("variable") ?? "";
        var form = (string?)el.Attribute("form") ?? "long";
        var plural = (string?)el.Attribute("plural") ?? "contextual";

        string term;
        string? value;
        if (namesVariable != null) { term = variable; value = null; }
        else if (variable == "locator")
        {
            // A locator label needs a locator. The term is the cite's label, defaulting to page.
            if (_cite.Locator.Length == 0) return CslResult.Empty(true);
            term = _cite.Label.Length > 0 ? _cite.Label : "page";
            value = _cite.Locator;
        }
        else
        {
            value = Variable(variable, "long");
            if (value == null) return CslResult.Empty(true);
            term = variable;
        }

        // The contextual plural depends on the source: for names, more than one name; for
        // number-of-pages and number-of-volumes, a parsed value above 1; otherwise a range or list
        // between digits, so "12-15" and "3a & 4" are plural and "12" is singular.
        bool pl = plural switch
        {
            "always" => true,
            "never" => false,
            _ => namesVariable != null ? count > 1
                : (variable == "number-of-pages" || variable == "number-of-volumes")
                    ? (int.TryParse(value, out int n) && n > 1)
                    : Regex.IsMatch(value ?? "", @"\d[A-Za-z]*\s*([-–,&]|and)\s*[A-Za-z]*\d"),
        };

        var text = _loc.TermText(term, form, pl);
        // A missing term renders nothing. It counts as a call only for standalone labels.
        if (text.Length == 0) return CslResult.Empty(namesVariable == null);
        CslOut co = new CslText(text);
        if ((string?)el.Attribute("strip-periods") == "true") StripPeriods(co);
        return new CslResult(Decorate(el, co), namesVariable == null,
                             namesVariable == null);
    }
    // ---------- dates ----------

    CslResult RenderDate(XElement el)
    {
        // A missing or suppressed date gives an empty called result.
        var variable = (string?)el.Attribute("variable") ?? "";
        if (_suppressed.Contains(variable) || !_cite.Item.Dates.TryGetValue(variable, out var date))
            return CslResult.Empty(true);
        // A date with no parts renders its literal as rich text. An empty literal renders as
        // nothing.
        if (date.Parts.Count == 0)
        {
            // raw/literal date: rendered as rich text
            if (date.Literal.Length == 0) return CslResult.Empty(true);
            return new CslResult(Decorate(el, Rich(date.Literal)), true, true);
        }

        string? form = (string?)el.Attribute("form");
        var parts = new List<XElement>();
        string delimiter = (string?)el.Attribute("delimiter") ?? "";

        if (form != null)
        {
            // A localized form supplies its date-parts and delimiter; the element's own
            // date-parts override their attributes, but not prefix/suffix.
            var fmt = _loc.DateFormat(form);
            // An unknown localized form renders nothing.
            if (fmt == null) return CslResult.Empty(true);
            delimiter = (string?)fmt.Attribute("delimiter") ?? "";
            var datePartsAttr = (string?)el.Attribute("date-parts") ?? "year-month-day";
            foreach (var fp in fmt.Elements(Ns + "date-part"))
            {
                string pname = (string?)fp.Attribute("name") ?? "";
                // date-parts filters the locale's parts: "year-month" drops day, and "year" drops
                // month and day. Any value other than "year-month-day" drops day.
                if (pname == "day" && datePartsAttr != "year-month-day") continue;
                if (pname == "month" && datePartsAttr == "year") continue;
                // The locale part is copied so the overrides below never change the locale's
                // element.
                var p = new XElement(fp);
                var own = el.Elements(Ns + "date-part").FirstOrDefault(x => (string?)x.Attribute("name") == pname);
                if (own != null)
                    foreach (var a in own.Attributes())
                        if (a.Name.LocalName is not ("prefix" or "suffix" or "name"))
                            p.SetAttributeValue(a.Name, a.Value);
                parts.Add(p);
            }
        }
        else parts.AddRange(el.Elements(Ns + "date-part"));

        // Parts[0] holds the start as year, month and day, and Parts[1] the end when the date is a
        // range.
        var start = date.Parts[0];
        var end = date.Parts.Count > 1 ? date.Parts[1] : null;
        CslOut co;
        if (end == null || start.SequenceEqual(end))
        {
            co = Join(parts.Select(p => DatePart(p, start)).Where(o => !o.IsEmpty), delimiter);
        }
        else
        {
            string[] names = { "year", "month", "day" };
            // diff is the index of the first differing component: 0 for year, 1 for month, 2 for
            // day.
            int diff = start[0] != end[0] ? 0 : start[1] != end[1] ? 1 : 2;
            // A part takes part in the range when it is at or below the first differing component.
            // For example, when months differ, the month and day parts are printed twice.
            bool InRange(XElement p) { int i = Array.IndexOf(names, (string?)p.Attribute("name") ?? ""); return i >= 0 && i >= diff; }
            int lo = parts.FindIndex(InRange);
            int hi = parts.FindLastIndex(InRange);
            // When no shown part is in the range, for example when only the year is displayed but
            // months differ, the start date alone is rendered.
            if (lo < 0) { co = Join(parts.Select(p => DatePart(p, start)), delimiter); }
            else
            {
                // When years differ, every part is repeated on both sides of the range.
                if (diff == 0) { lo = 0; hi = parts.Count - 1; }
                // The range delimiter comes from the range-delimiter attribute of the date-part
                // for the first differing component, defaulting to an en dash.
                string range = (string?)parts.FirstOrDefault(p => (string?)p.Attribute("name") == names[diff])?.Attribute("range-delimiter") ?? "–";
                // the differing parts print twice: the first half drops its last
                // suffix, the second half its first prefix
                var outParts = new List<CslOut>();
                for (int i = 0; i < lo; i++) outParts.Add(DatePart(parts[i], start));
                var range1 = new List<CslOut>(); var range2 = new List<CslOut>();
                for (int i = lo; i <= hi; i++)
                {
                    range1.Add(DatePart(parts[i], start, dropPrefix: false, dropSuffix: i == hi));
                    range2.Add(DatePart(parts[i], end, dropPrefix: i == lo, dropSuffix: i == hi));
                }
                var sp = new CslSpan();
                sp.Children.Add(Join(range1, delimiter));
                sp.Children.Add(new CslText(range));
                sp.Children.Add(Join(range2, delimiter));
                // The last ranged part's suffix, dropped from both halves, is added once after the
                // whole range. For example, "May 3" plus "–" plus "7" gets ", " before the year.
                if (diff == 0) { var s = (string?)parts[hi].Attribute("suffix"); if (s != null && s.Length > 0) sp.Children.Add(new CslText(s)); }
                else { var s = (string?)parts[hi].Attribute("suffix"); if (s != null && s.Length > 0) sp.Children.Add(new CslText(s)); }
                outParts.Add(sp);
                for (int i = hi + 1; i < parts.Count; i++) outParts.Add(DatePart(parts[i], start));
                co = Join(outParts, delimiter);
            }
        }
        if (co.IsEmpty) return CslResult.Empty(true);
        return new CslResult(Decorate(el, co), true, true);
    }

    /// <summary>
    /// Renders one date component from a year, month, day array. Year and month default to the long
    /// form and day to numeric. A zero component renders empty, so Join skips it.
    /// </summary>
    CslOut DatePart(XElement p, int[] ymd, bool dropPrefix = false, bool dropSuffix = false)
    {
        string name = (string?)p.Attribute("name") ?? "";
        string form = (string?)p.Attribute("form") ?? (name == "month" ? "long" : name == "year" ? "long" : "numeric");
        string text;
        switch (name)
        {
        case "year":
        {
            int y = ymd[0];
            if (y == 0) return new CslText("");
            // Negative years use the "bc" term and years 1 to 999 the "ad" term, so 44 becomes
            // "44" followed by the locale's "ad" text. A short year keeps two digits: 1999 gives
            // "99".
            if (y < 0)
                text = (-y).ToString(CultureInfo.InvariantCulture) + _loc.TermText("bc");
            else if (y < 1000)
                text = y.ToString(CultureInfo.InvariantCulture) + _loc.TermText("ad");
            else if (form == "short")
                text = (y % 100).ToString("00", CultureInfo.InvariantCulture);
            else text = y.ToString(CultureInfo.InvariantCulture);
            // The year-suffix is added to the first year rendered in a cite and never again. It is
            // skipped in sort mode and when the style prints year-suffix with its own text
            // element.
            if (_cite.YearSuffix.Length > 0 && !SortMode && !_yearSuffixRendered && !StyleCallsYearSuffix())
            {
                text += _cite.YearSuffix;
                _yearSuffixRendered = true;
            }
            break;
        }
        case "month":
        {
            int m = ymd[1];
            if (m == 0) return new CslText("");
            // Months 13 to 16 are seasons: 14 looks up "season-02".
            if (m >= 13 && m <= 16)
            {
                text = _loc.TermText($"season-{m - 12:00}");
            }
            else
            text = form switch
            {
                "numeric" => m.ToString(CultureInfo.InvariantCulture),
                "numeric-leading-zeros" => m.ToString("00", CultureInfo.InvariantCulture),
                "short" => _loc.TermText($"month-{m:00}", "short"),
                _ => _loc.TermText($"month-{m:00}"),
            };
            break;
        }
        case "day":
        {
            int d = ymd[2];
            if (d == 0) return new CslText("");
            text = form switch
            {
                "numeric-leading-zeros" => d.ToString("00", CultureInfo.InvariantCulture),
                "ordinal" => _loc.LimitDayOrdinals && d != 1
                    ? d.ToString(CultureInfo.InvariantCulture)
                    : d + _loc.Ordinal(d, _loc.GenderOf("month-" + Math.Max(1, ymd[1]).ToString("00"))),
                _ => d.ToString(CultureInfo.InvariantCulture),
            };
            break;
        }
        default: return new CslText("");
        }
        if (text.Length == 0) return new CslText("");
        CslOut co = new CslText(text);
        if ((string?)p.Attribute("strip-periods") == "true") StripPeriods(co);
        // The part is copied so that dropping affixes for a range never changes the style's
        // element.
        var el = new XElement(p);
        if (dropPrefix) el.SetAttributeValue("prefix", null);
        if (dropSuffix) el.SetAttributeValue("suffix", null);
        return Decorate(el, co, affixes: true, display: false);
    }

    /// <summary>
    /// True if the style renders year-suffix itself through a text element; then
    /// the date does not append it. Cached per renderer.
    /// </summary>
    bool StyleCallsYearSuffix()
    {
        // Scans the whole style, both sections and macros, once per renderer instance.
        _callsYearSuffix ??= _style.Root.Descendants(Ns + "text")
            .Any(t => (string?)t.Attribute("variable") == "year-suffix");
        return _callsYearSuffix.Value;
    }
    /// <summary>
    /// Clears only the once-per-cite year-suffix flag, so the next year rendered can take the
    /// suffix again without the rest of the cite state being reset.
    /// </summary>
    public void ResetYearSuffix() => _yearSuffixRendered = false;

    // ---------- names ----------

    // Name attributes: set on the element, else inherited from the section,
    // else from the style.
    string Inherit(XElement? el, string attr, string? sectionAttr = null)
    {
        // Looks the attribute up on the element, then on the section, then on the style root,
        // falling back to "". sectionAttr lets the outer levels use another name, such as
        // "name-form" for a name's "form".
        string? v = (string?)el?.Attribute(attr);
        if (v == null)
            v = (string?)_section.Attribute(sectionAttr ?? attr)
             ?? (string?)_style.Root.Attribute(sectionAttr ?? attr) ?? "";
        return v;
    }

    CslResult RenderNames(XElement el, XElement? inheritFrom = null)
    {
        CslResult res = RenderNamesCore(el, inheritFrom);
        // In a suppress-author cite, the first non-empty names output is replaced by empty text
        // that counts as called with no value. A group holding nothing else then vanishes.
        if (_cite.SuppressAuthor && !SortMode && !_firstNamesDone && !res.Out.IsEmpty)
        {
            _firstNamesDone = true;
            // Only the variables listed on this names element are suppressed, not any picked up
            // through substitute.
            foreach (var v in ((string?)el.Attribute("variable") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                _suppressed.Add(v);
            return new CslResult(new CslText(""), true, false);
        }
        // The first non-empty names output also marks names as done when nothing is suppressed, so
        // a later names element is never hidden.
        if (!res.Out.IsEmpty) _firstNamesDone = true;
        return res;
    }

    /// <summary>
    /// name, et-al and label children come from this element, or else from inheritFrom, which is
    /// the outer names element when an empty substitute names is rendered.
    /// </summary>
    CslResult RenderNamesCore(XElement el, XElement? inheritFrom = null)
    {
        var variables = ((string?)el.Attribute("variable") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var nameEl = el.Element(Ns + "name") ?? inheritFrom?.Element(Ns + "name");
        var etAl = el.Element(Ns + "et-al") ?? inheritFrom?.Element(Ns + "et-al");
        var label = el.Element(Ns + "label") ?? inheritFrom?.Element(Ns + "label");
        // The label goes first only when both label and name are this element's own children and
        // the label comes first. Inherited children keep the label after the names.
        bool labelFirst = label != null && nameEl != null && el.Element(Ns + "label") is { } lbl
                          && el.Element(Ns + "name") is { } nm && lbl.IsBefore(nm);
        string nameDelim = (string?)el.Attribute("delimiter") ?? (string?)_section.Attribute("names-delimiter") ?? (string?)_style.Root.Attribute("names-delimiter") ?? "";

        // Only variables that are not suppressed and have at least one name take part.
        var present = variables.Where(v => !_suppressed.Contains(v)
            && _cite.Item.Names.TryGetValue(v, out var l) && l.Count > 0).ToList();
        if (present.Count > 0)
        {
            // When editor and translator hold the same names in the same order, they render once
            // with the "editortranslator" label term.
            bool isEditorTranslator = present.Contains("editor") && present.Contains("translator")
                && SameNames(_cite.Item.Names["editor"], _cite.Item.Names["translator"]);
            var outs = new List<CslOut>();
            int total = 0;
            foreach (var v in present)
            {
                if (isEditorTranslator && v == "translator") continue;
                var (name, used) = RenderNameList(_cite.Item.Names[v], nameEl, etAl, v);
                total += used;
                // In count form, no per-variable output is built; only the shown totals are
                // summed.
                if (nameEl == null || Inherit(nameEl, "form", "name-form") != "count")
                {
                    CslOut co = name;
                    if (label != null && !SortMode)
                    {
                        var lab = RenderLabel(label, isEditorTranslator && v == "editor" ? "editortranslator" : v, _cite.Item.Names[v].Count);
                        var sp = new CslSpan();
                        if (labelFirst) { sp.Children.Add(lab.Out); sp.Children.Add(name); }
                        else { sp.Children.Add(name); sp.Children.Add(lab.Out); }
                        co = sp;
                    }
                    outs.Add(co);
                }
            }
            // Count form shows how many names would be displayed after et-al truncation: seven
            // authors with et-al-min 4 and et-al-use-first 1 give "1". A zero total renders
            // nothing.
            if (nameEl != null && Inherit(nameEl, "form", "name-form") == "count")
                return total > 0 ? new CslResult(Decorate(el, new CslText(total.ToString(CultureInfo.InvariantCulture))), true, true) : CslResult.Empty(true);
            return new CslResult(Decorate(el, Join(outs, nameDelim)), true, true);
        }

        // The first substitute child with non-empty output wins. Its variables are suppressed so
        // they are not printed again later, and its output takes this element's formatting and
        // affixes.
        var sub = el.Element(Ns + "substitute");
        if (sub != null)
        {
            foreach (var child in sub.Elements())
            {
                CslResult r;
                if (child.Name.LocalName == "names" && !child.HasElements)
                    r = RenderNamesCore(child, el);
                else r = Render(child);
                if (!r.Out.IsEmpty)
                {
                    foreach (var v in VariablesIn(child)) _suppressed.Add(v);
                    return new CslResult(Decorate(el, r.Out), true, true);
                }
            }
        }
        return CslResult.Empty(true);
    }

    /// <summary>
    /// Yields every variable named in the subtree, following text macro calls into their bodies.
    /// </summary>
    IEnumerable<string> VariablesIn(XElement e)
    {
        foreach (var d in e.DescendantsAndSelf())
        {
            if ((string?)d.Attribute("variable") is { } v)
                foreach (var p in v.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    yield return p;
            if (d.Name.LocalName == "text" && (string?)d.Attribute("macro") is { } m && _style.Macros.TryGetValue(m, out var macroEl))
                foreach (var p in VariablesIn(macroEl)) yield return p;
        }
    }

    static bool SameNames(List<CslName> a, List<CslName> b) =>
        a.Count == b.Count && a.Zip(b).All(z => z.First.Family == z.Second.Family && z.First.Given == z.Second.Given && z.First.Literal == z.Second.Literal);

    (CslOut, int) RenderNameList(List<CslName> names, XElement? nameEl, XElement? etAlEl, string variable)
    {
        // The delimiter between names comes from the name element, then the section, then the
        // root, with ", " as the default.
        string delimiter = (string?)nameEl?.Attribute("delimiter")
            ?? (string?)_section.Attribute("name-delimiter")
            ?? (string?)_style.Root.Attribute("name-delimiter") ?? ", ";
        // An "and" value of "text" uses the locale term, "symbol" uses "&", and anything else
        // means no connector.
        string and = Inherit(nameEl, "and");
        string precedesLast = Inherit(nameEl, "delimiter-precedes-last");
        if (precedesLast.Length == 0) precedesLast = "contextual";
        string precedesEtAl = Inherit(nameEl, "delimiter-precedes-et-al");
        if (precedesEtAl.Length == 0) precedesEtAl = "contextual";

        bool subsequent = _cite.Position != "first";
        // Any position other than "first" uses the subsequent et-al attributes when they are set.
        // A missing or unparsable value leaves 0, which turns et-al off.
        int.TryParse(Inherit(nameEl, subsequent && Inherit(nameEl, "et-al-subsequent-min").Length > 0 ? "et-al-subsequent-min" : "et-al-min"), out int etAlMin);
        int.TryParse(Inherit(nameEl, subsequent && Inherit(nameEl, "et-al-subsequent-use-first").Length > 0 ? "et-al-subsequent-use-first" : "et-al-use-first"), out int etAlUseFirst);
        bool etAlUseLast = Inherit(nameEl, "et-al-use-last") == "true";

        // In sort mode a positive override from SortNames replaces the style's et-al values.
        if (SortMode && _sortNamesMin > 0) { etAlMin = _sortNamesMin; etAlUseFirst = _sortNamesUseFirst; }

        string sortOrder = Inherit(nameEl, "name-as-sort-order");
        // Whether the name at index i is shown inverted, used by the "after-inverted-name" rules;
        // literal names are never inverted.
        bool lastInverted(int i) => i < names.Count && names[i].Literal.Length == 0
            && (SortMode || sortOrder == "all" || (sortOrder == "first" && i == 0));

        string form = Inherit(nameEl, "form", "name-form");
        if (form.Length == 0) form = "long";

        int total = names.Count;
        // Example: five names with et-al-min 3 and use-first 1 show one name. An AddNames of 2 on
        // the cite raises this to two. If every name ends up shown, et-al is dropped.
        bool etAl = etAlMin > 0 && etAlUseFirst > 0 && total >= etAlMin;
        int shown = etAl ? Math.Min(etAlUseFirst, total) : total;
        if (_cite.AddNames > shown) shown = Math.Min(total, _cite.AddNames);
        if (shown >= total) etAl = false;

        if (form == "count") return (new CslText(""), shown);

        var pieces = new List<CslOut>();
        for (int i = 0; i < shown; i++)
        {
            // Names are inverted in sort mode, for "all", or for the first name only when the
            // value is "first".
            bool inv = SortMode || sortOrder == "all" || (sortOrder == "first" && i == 0);
            pieces.Add(RenderName(names[i], nameEl, inv, form, i));
        }

        var span = new CslSpan();
        string andText = and == "symbol" ? "&" : and == "text" ? _loc.TermText("and") : "";
        for (int i = 0; i < pieces.Count; i++)
        {
            if (i > 0)
            {
                // The connector goes only before the last name and only without et-al.
                // Contextually, the delimiter precedes it only with three or more names: "A and B"
                // but "A, B, and C".
                if (i == pieces.Count - 1 && !etAl && andText.Length > 0)
                {
                    bool usePre = precedesLast switch
                    {
                        "always" => true,
                        "never" => false,
                        "after-inverted-name" => lastInverted(i - 1),
                        _ => names.Count > 2,
                    };
                    span.Children.Add(new CslText(usePre ? delimiter + andText + " " : " " + andText + " "));
                }
                else span.Children.Add(new CslText(delimiter));
            }
            span.Children.Add(pieces[i]);
        }

        if (etAl && !SortMode)
        {
            // With et-al-use-last and at least two names hidden, an ellipsis and the last name
            // follow: eight names with use-first 3 give "A, B, C, … H".
            if (etAlUseLast && shown < total - 1)
            {
                span.Children.Add(new CslText(delimiter + "… "));
                span.Children.Add(RenderName(names[^1], nameEl, sortOrder == "all", form, total - 1));
            }
            else
            {
                // Otherwise the et-al element's term, or "et-al", is appended. An empty term adds
                // nothing at all.
                string term = (string?)etAlEl?.Attribute("term") ?? "et-al";
                string text = _loc.TermText(term);
                if (text.Length > 0)
                {
                    // Contextually, the delimiter precedes et al. only when more than one name is
                    // shown: "A et al." versus "A, B, et al.".
                    bool usePre = precedesEtAl switch
                    {
                        "always" => true,
                        "never" => false,
                        "after-inverted-name" => lastInverted(shown - 1),
                        _ => shown > 1,
                    };
                    span.Children.Add(new CslText(usePre ? delimiter : " "));
                    CslOut etal = new CslText(text);
                    if (etAlEl != null) etal = Decorate(etAlEl, etal);
                    span.Children.Add(etal);
                }
            }
        }

        // The name element's formatting and affixes wrap the whole list, including the connector
        // and et al.
        return (nameEl != null ? Decorate(nameEl, span) : span, shown);
    }

    /// <summary>
    /// Sort-mode override of et-al-min and et-al-use-first; a min of 0 keeps the
    /// style's own values.
    /// </summary>
    public void SortNames(int min, int useFirst)
    {
        _sortNamesMin = min;
        _sortNamesUseFirst = useFirst;
    }

    /// <summary>
    /// Sort-mode et-al overrides; a min of 0 means no override.
    /// </summary>
    int _sortNamesMin, _sortNamesUseFirst;

    CslOut RenderName(CslName n, XElement? nameEl, bool inverted, string form, int index)
    {
        // Literal names are rendered as rich text, with no parts, initials or particles.
        if (n.Literal.Length > 0) return Rich(n.Literal);
        var family = nameEl?.Elements(Ns + "name-part").FirstOrDefault(p => (string?)p.Attribute("name") == "family");
        var givenPart = nameEl?.Elements(Ns + "name-part").FirstOrDefault(p => (string?)p.Attribute("name") == "given");

        // CSL 1.0.1 name-part formatting; not applied to sort keys.
        CslOut Part(XElement? partEl, string text)
        {
            if (text.Length == 0) return new CslText("");
            var co = Rich(text);
            if (partEl == null || SortMode) return co;
            return Decorate(partEl, co, display: false);
        }

        // A particle ending in an apostrophe or hyphen attaches with no space.
        string GlueS(string p, string s) => p.Length == 0 ? s : ProtectParticle(p) + (p.EndsWith('\'') || p.EndsWith('’') || p.EndsWith('-') ? "" : " ") + s;
        string ProtectParticle(string p) => p.Length > 0 && char.IsLower(p[0]) ? "\u0003" + p + "\u0004" : p; // lowercase particle is protected from text-case
        // The separator between inverted family and given names comes from the name element, then
        // the section, then the root, with ", " as the default.
        string sortSep = (string?)nameEl?.Attribute("sort-separator") ?? (string?)_section.Attribute("sort-separator") ?? (string?)_style.Root.Attribute("sort-separator") ?? ", ";
        // Any initialize-with at any level turns initialization on, and initW is the nearest
        // value.
        bool maskGiven = nameEl?.Attribute("initialize-with") != null || _section.Attribute("initialize-with") != null || _style.Root.Attribute("initialize-with") != null;
        string initW = (string?)nameEl?.Attribute("initialize-with") ?? (string?)_section.Attribute("initialize-with") ?? (string?)_style.Root.Attribute("initialize-with") ?? "";
        bool initOn = Inherit(nameEl, "initialize") != "false";
        // A per-name level kept on the cite. Level 2 keeps the full given name, and level 1 forces
        // initials even when initialize is "false".
        _cite.GivenLevel.TryGetValue(index, out int glv);
        string given = n.Given;
        // The short form drops the given name unless the level is positive.
        if (form == "short" && glv <= 0) given = "";
        else if (maskGiven && glv != 2)
            given = Initials(given, initW, (string?) _style.Root.Attribute("initialize-with-hyphen") != "false", initOn || glv == 1);
        string demote = (string?)_style.Root.Attribute("demote-non-dropping-particle") ?? "display-and-sort";
        bool roman = n.IsRomanesque; // non-Latin scripts carry no particle demotion
        string fam = n.Family, ndp = n.NonDroppingParticle, dp = n.DroppingParticle;

        // The glue check uses the raw particle, before protection wraps it in marks.
        bool dpGlue = dp.EndsWith('\'') || dp.EndsWith('’');
        dp = ProtectParticle(dp);

        // For names that are not romanesque, family and given are joined with no space, and the
        // short form shows the family only.
        if (!roman)
        {
            // non-Latin names: family directly followed by given, no separator
            string s = form == "short" ? fam : fam + given;
            return Part(family, s);
        }

        if (form == "short" && glv <= 0)
        {
            // the non-dropping particle is dropped only from sort keys when the style demotes it
            string s = demote == "never" || demote == "sort-only" || !SortMode ? GlueS(ndp, fam) : fam;
            return Part(family, s);
        }

        var span = new CslSpan();
        // Display order is given name, dropping particle, non-dropping particle with family, then
        // suffix: "Jean de La Fontaine".
        if (!inverted)
        {
            string disp = string.Join(" ", new[] { given, dp }.Where(s => s.Length > 0));
            if (disp.Length > 0)
            { span.Children.Add(Part(givenPart, disp)); span.Children.Add(new CslText(dpGlue ? "" : " ")); }
            span.Children.Add(Part(family, GlueS(ndp, fam)));
            // A comma suffix gives "King, Jr."; otherwise a space is used.
            if (n.Suffix.Length > 0) span.Children.Add(new CslText((n.CommaSuffix ? ", " : " ") + n.Suffix));
        }
        else
        {
            // A demoted particle moves after the given name, "Gogh, Vincent van"; without demotion
            // it stays, "van Gogh, Vincent".
            bool dropFromFamily = demote == "display-and-sort" || (demote == "sort-only" && SortMode);
            string famText = dropFromFamily ? fam : GlueS(ndp, fam);
            span.Children.Add(Part(family, famText));
            string rest = string.Join(" ", new[] { given, dp, dropFromFamily ? ProtectParticle(ndp) : "" }.Where(s => s.Length > 0));
            if (rest.Length > 0 || n.Suffix.Length > 0)
            {
                if (rest.Length > 0) { span.Children.Add(new CslText(sortSep)); span.Children.Add(Part(givenPart, rest)); }
                // The suffix follows another sort separator: "Smith, John, Jr.".
                if (n.Suffix.Length > 0) span.Children.Add(new CslText(sortSep + n.Suffix));
            }
        }
        return span;
    }

    /// <summary>
    /// Initializes given names: each word becomes its initial followed by
    /// initialize-with, hyphenated parts joined by a hyphen (when enabled);
    /// lowercase words are kept whole. The result is trimmed at the end.
    /// </summary>
    public static string Initials(string given, string with, bool hyphen = true, bool initializeAll = true)
    {
        if (given.Length == 0) return "";
        var sb = new StringBuilder();
        // tight is initialize-with without trailing whitespace and goes between hyphenated
        // initials, so "Jean-Paul" with ". " gives "J.-P.".
        string tight = with.TrimEnd();
        // keeps a word whole, separated by spaces
        void Word(string word)
        {
            // A whole word always gets a space in front when the output does not already end with
            // one, so "J." followed by "van" gives "J. van".
            if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            sb.Append(word).Append(' ');
        }
        // Tokens are runs of characters other than spaces and dots, each with at most one trailing
        // dot.
        foreach (Match m in Regex.Matches(given.Trim(), @"[^\s.]+\.?"))
        {
            string w = m.Value;
            bool dotted = w.EndsWith('.');
            string core = w.TrimEnd('.');
            if (core.Length == 0) continue;
            // Lowercase words without a hyphen, such as particles, are kept whole.
            if (char.IsLower(core[0]) && !core.Contains('-')) { Word(core); continue; }
            // Already-dotted words and single letters keep their own letter plus initialize-with:
            // "J." gives "J. ".
            if (dotted || core.Length == 1) sb.Append(core).Append(with);
            else if (!initializeAll) Word(core);
            else
            {
                // "John Ronald" with ". " gives "J. R." once the end is trimmed. Without hyphens
                // enabled, "Jean-Paul" gives "J.P.".
                sb.Append(string.Join(hyphen ? "-" : "",
                    core.Split('-').Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0]) + tight)));
                // Whatever initialize-with has after its trimmed part, usually a space, is added
                // once after the whole hyphenated group.
                if (with.Length > tight.Length) sb.Append(with[tight.Length..]);
            }
        }
        return sb.ToString().TrimEnd();
    }

    // ---------- group / choose ----------

    CslResult RenderGroup(XElement el)
    {
        // A group vanishes when it called at least one variable and none had a value. A group
        // holding only terms and values called nothing and still renders.
        var res = RenderChildren(el);
        bool calls = res.Any(k => k.CalledVariable), had = res.Any(k => k.HadValue);
        if (calls && !had) return CslResult.Empty(true);
        var content = Join(res.Select(k => k.Out), (string?)el.Attribute("delimiter") ?? "");
        // An empty join keeps the call flag, so an enclosing group can vanish as well.
        if (content.IsEmpty) return CslResult.Empty(calls);
        return new CslResult(Decorate(el, content), calls, had);
    }

    /// <summary>
    /// Used when a choose is rendered directly rather than flattened by RenderChildren. Its
    /// branch's children are joined with no delimiter and their flags combined.
    /// </summary>
    CslResult RenderChoose(XElement el)
    {
        if (ChosenBranch(el) is { } branch)
        {
            var r = RenderChildren(branch);
            return new CslResult(Join(r.Select(k => k.Out), ""),
                r.Any(k => k.CalledVariable), r.Any(k => k.HadValue));
        }
        return CslResult.Empty(false);
    }

    /// <summary>
    /// Each space-separated value of each test attribute is a separate check, so variable="editor
    /// translator" makes two checks. match combines them as "any", "none" or, by default, all.
    /// Unknown attributes add a failing check.
    /// </summary>
    bool Test(XElement cond)
    {
        string match = (string?)cond.Attribute("match") ?? "all";
        var checks = new List<bool>();
        foreach (var attr in cond.Attributes())
        {
            if (attr.Name.LocalName == "match") continue;
            foreach (var v in attr.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                bool r = attr.Name.LocalName switch
                {
                    "type" => _cite.Item.Type == v,
                    "variable" => HasVariable(v),
                    "is-numeric" => IsNumeric(Variable(v, "long")),
                    "is-uncertain-date" => _cite.Item.Dates.TryGetValue(v, out var d) && d.Circa,
                    // an absent label counts as page; "sub verbo" also matches sub-verbo
                    "locator" => _cite.Locator.Length > 0
                        && ((_cite.Label.Length > 0 ? _cite.Label : "page") == v
                            || (v == "sub-verbo" && _cite.Label == "sub verbo")),
                    "position" => PositionIs(v),
                    "disambiguate" => _cite.Disambiguate == (v == "true"),
                    _ => false,
                };
                checks.Add(r);
            }
        }
        // A condition with no tests never passes, even with match="none".
        if (checks.Count == 0) return false;
        return match switch
        {
            "any" => checks.Any(x => x),
            "none" => checks.All(x => !x),
            _ => checks.All(x => x),
        };
    }

    /// <summary>
    /// "subsequent" covers every position other than first, including ibid. "ibid" also covers
    /// ibid-with-locator, and "near-note" also needs the cite's NearNote flag.
    /// </summary>
    bool PositionIs(string v)
    {
        if (SortMode) return false; // ibid/near-note positioning must not affect sort keys
        string p = _cite.Position;
        return v switch
        {
            "first" => p == "first",
            "subsequent" => p != "first",
            "ibid" => p is "ibid" or "ibid-with-locator",
            "ibid-with-locator" => p == "ibid-with-locator",
            "near-note" => p != "first" && _cite.NearNote,
            _ => false,
        };
    }
}
