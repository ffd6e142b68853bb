/*
 * Reads an OpenDocument text package into the program's Document model: Read opens the zip, loads
 * content.xml, styles.xml, meta.xml and settings.xml, and hands them to a Reader that builds the
 * document in one pass. The Reader first gathers metadata, settings, font faces and the style,
 * list-style, page-layout and master-page tables by name, then walks the body, turning each
 * paragraph's style chain, runs, lists, tables, frames, tracked changes, comments and citation
 * marks into the model. State that spans elements, such as a table waiting for its host paragraph,
 * an open insertion, open comments and open citation marks, lives on the Reader and is closed as
 * the matching end elements arrive; whatever is left is settled after the body. Anything that
 * cannot be represented is counted or added to Notes, which Read joins into LastNote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Io.Odf;

/// <summary>
/// OpenDocument text (.odt) reader.  What cannot be shown faithfully is noted, never dropped silently.
/// </summary>
public static partial class OdtReader
{
    /// <summary>
    /// XML namespaces of the vocabularies read here; every XName the reader looks up is built from
    /// one of these.
    /// </summary>
    static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    static readonly XNamespace TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
    static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    static readonly XNamespace Meta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    static readonly XNamespace Loext = "urn:org:documentfoundation:names:experimental:office:xmlns:loext:1.0";
    static readonly XNamespace Config = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";
    /// <summary>
    /// Attributes in this namespace are the program's own. Where a file carries one, it wins over
    /// the matching ODF attribute. Build also looks for the namespace's 'brarerex' prefix on the
    /// content or styles root to tell whether the program wrote the file.
    /// </summary>
    static readonly XNamespace Brarerex = "urn:velrabexsoftware:odf:1.0";

    /// <summary>What could not be shown faithfully, so the caller can say what was left out.</summary>
    public static string? LastNote { get; private set; }

    /// <summary>
    /// Loads the four package parts and builds the document from them. A part missing from the zip
    /// becomes an empty XDocument, whose null Root makes every later lookup on it yield nothing, so
    /// a package without meta.xml or settings.xml still reads.
    /// </summary>
    public static Document Read(string path)
    {
        // Cleared first, so a read that records nothing does not leave the previous file's note
        // behind. Being static, it only ever holds the note of the latest Read.
        LastNote = null;
        using var zip = ZipFile.OpenRead(path);
        XDocument Part(string name)
        {
            var entry = zip.GetEntry(name);
            if (entry == null) return new XDocument();
            using var s = entry.Open();
            // Whitespace is preserved because a space-only text node between two inline elements,
            // such as a word followed by a span, is what separates the words. ReadInlines
            // collapses runs of whitespace itself.
            return XDocument.Load(s, LoadOptions.PreserveWhitespace);
        }

        var content = Part("content.xml");
        var styles = Part("styles.xml");
        var meta = Part("meta.xml");
        var settings = Part("settings.xml");

        // The Reader keeps the open archive for the pictures that ImageRuns reads lazily. The
        // archive is disposed when Read returns, so every image has to be pulled out while Build
        // runs.
        var reader = new Reader(zip, content, styles);
        var doc = reader.Build(meta, settings);
        doc.FilePath = path;
        HorizontalRule.LiftLoneRules(doc);
        // Distinct drops repeats, such as the note added once for each picture that failed to
        // load, so each message appears a single time.
        if (reader.Notes.Count > 0) LastNote = string.Join(" ", reader.Notes.Distinct());
        return doc;
    }

    private sealed partial class Reader
    {
        private readonly ZipArchive _zip;
        private readonly XDocument _content, _styles;
        /// <summary>
        /// Starts from the model's empty document so that its default style sheet exists. The
        /// constructor clears the paragraphs it comes with, so only paragraphs read from the file
        /// remain.
        /// </summary>
        private readonly Document _doc = Document.CreateEmpty();

        private readonly Dictionary<string, string> _fonts = new();             // face name -> family
        /// <summary>
        /// Automatic styles from styles.xml and content.xml share this table. content.xml is read
        /// second, so its style replaces one of the same name from styles.xml.
        /// </summary>
        private readonly Dictionary<string, XElement> _auto = new();            // automatic styles
        private readonly Dictionary<string, XElement> _named = new();           // named styles
        private readonly Dictionary<string, XElement> _listStyles = new();
        private readonly Dictionary<string, XElement> _pageLayouts = new();
        private readonly Dictionary<string, XElement> _masters = new();

        /// <summary>
        /// Holds the model id given to each named ODF style. ResolveParagraphStyle and
        /// ResolveTextStyle look here before deriving an id with MapStyleId.
        /// </summary>
        private readonly Dictionary<string, string> _styleIds = new();          // ODF name -> Word id
        /// <summary>
        /// These map a list's xml:id, and its list style name, to the model list id it was given,
        /// so that text:continue-list and text:continue-numbering can reuse that id. _nextListId
        /// hands out fresh ids starting at 1.
        /// </summary>
        private readonly Dictionary<string, int> _listIdByXmlId = new();
        private readonly Dictionary<string, int> _lastListIdByStyle = new();
        private int _nextListId = 1;

        /// <summary>
        /// Both flags are set from settings.xml. _wordCompat turns true when either setting asks
        /// for Word's layout rules, which keeps Build from switching to Writer rules.
        /// _justifyShrink also keeps the compatibility mode unchanged there.
        /// </summary>
        private bool _justifyShrink;
        private bool _wordCompat;
        /// <summary>
        /// Comes from the torsalio:hang user-defined property and is added to every section's
        /// bottom margin in ApplyPageLayout, unless the private margin-bottom is written.
        /// </summary>
        private double _hang;
        public List<string> Notes { get; } = new();
        private bool _footnoteNoted;
        /// <summary>
        /// True unless settings.xml says false. While it holds, ParagraphProps moves each tab stop
        /// right by the paragraph's left indent.
        /// </summary>
        private bool _tabsRelativeToIndent = true;
        /// <summary>
        /// Tracked changes by change id, read before the body. Each entry holds the kind, the
        /// author, the date when it parses, and for a deletion the text of each deleted paragraph.
        /// </summary>
        private readonly Dictionary<string, (RevisionKind kind, string au, DateTime? date, List<string> text)>
            _changes = new();
        /// <summary>
        /// Comment bookkeeping. The first table gives the model id for each annotation name, the
        /// second where each still-open annotation started (paragraph and run index), and the list
        /// holds replies whose parent is matched by name once the body is read.
        /// </summary>
        private readonly Dictionary<string, int> _annotIds = new();
        private readonly Dictionary<string, (Paragraph p, int from)> _openAnnots = new();
        private readonly List<(Comment c, string parent)> _pendingParents = new();
        /// <summary>
        /// Every paragraph ReadParagraph creates, including header, note and frame paragraphs, in
        /// creation order. CloseInsertion and CloseAnnotation find the paragraphs between a start
        /// mark and an end mark by their index here.
        /// </summary>
        private readonly List<Paragraph> _seq = new();                          // every paragraph, in reading order
        /// <summary>
        /// Framed paragraphs built by AttachFrame wait here until ReadBody emits them ahead of the
        /// paragraph being read.
        /// </summary>
        private readonly List<Paragraph> _framedBefore = new();                 // framed paragraphs waiting for their place
        /// <summary>
        /// Only one insertion is open at a time. A second change-start before a change-end replaces
        /// the first, and a change-end with nothing open is ignored.
        /// </summary>
        private (string id, Paragraph p, int from)? _openIns;
        /// <summary>
        /// Counts of placeholder fields and text-only frames that were skipped; each count becomes
        /// one note at the end of Build.
        /// </summary>
        private int _placeholders;
        private int _textFrames;

        // The ZOTERO_PREF_ pieces, keyed by their number, joined in order; this is the document's own.
        private readonly SortedDictionary<int, string> _zoteroPrefs = new();
        // Everything a reference mark said about a source, by its tag; joined over the file, since LibreOffice
        // writes different parts of the record on different fields and throughout the document's life.
        private readonly Dictionary<string, Citations.CslItem> _citeItems = new(StringComparer.Ordinal);
        /// <summary>
        /// Citation marks opened but not yet closed, keyed by mark name: the paragraph and run
        /// index where they opened, and the field span to attach.
        /// </summary>
        private readonly Dictionary<string, (Paragraph p, int from, FieldSpan span)> _openCites = new(StringComparer.Ordinal);
        // A record the document carried in our own round trip, and how full the citations have left it.
        private XElement?  _storedSources;
        /// <summary>
        /// Set from the TorsaLio.CitationStyle user-defined property. _sawCitations turns true once
        /// any ZOTERO_ITEM mark or ZOTERO_BIBL section is read, and that is what makes
        /// FinishCitations run for a file that has no stored sources.
        /// </summary>
        private string?    _storedCitationStyle;
        private bool       _sawCitations;

        public Reader(ZipArchive zip, XDocument content, XDocument styles)
        {
            // Only captures the parts; Build fills every table and must be called once.
            _zip = zip; _content = content; _styles = styles;
            _doc.Paragraphs.Clear();
        }

        public Document Build(XDocument meta, XDocument settings)
        {
            // Order matters here. Metadata and settings come first: ReadSettings fixes
            // _tabsRelativeToIndent before any paragraph properties are parsed, and later steps
            // read _doc.Info.Language and _hang. Font faces are read before any style so that
            // TextProps can turn a style:font-name into its family.
            ReadMeta(meta);
            _doc.SourceApplication = meta.Root?.Element(Office + "meta")?.Element(Meta + "generator")?.Value.Trim() ?? "";
            ReadSettings(settings);
            ReadFontDecls(_styles);
            ReadFontDecls(_content);

            // Automatic styles, list styles and page layouts from both parts go into the same
            // tables. content.xml comes second in the array, so it wins on a shared name.
            foreach (var part in new[] { _styles, _content })
            {
                var auto = part.Root?.Element(Office + "automatic-styles");
                if (auto == null) continue;
                foreach (var st in auto.Elements())
                {
                    if (st.Name == Style + "style" && A(st, Style + "name") is { } n) _auto[n] = st;
                    else if (st.Name == Text + "list-style" && A(st, Style + "name") is { } ln) _listStyles[ln] = st;
                    else if (st.Name == Style + "page-layout" && A(st, Style + "name") is { } pl) _pageLayouts[pl] = st;
                }
            }

            var officeStyles = _styles.Root?.Element(Office + "styles");
            if (officeStyles != null)
            {
                foreach (var st in officeStyles.Elements())
                {
                    // Named styles come only from styles.xml. A named list style is added with
                    // TryAdd, so an automatic list style of the same name, read above, keeps its
                    // place.
                    if (st.Name == Style + "style" && A(st, Style + "name") is { } nm)
                        _named[nm] = st;
                    else if (st.Name == Text + "list-style" && A(st, Style + "name") is { } ln)
                        _listStyles.TryAdd(ln, st);
                }
                // The default style is merged before percentage sizes are resolved, so a style
                // with no parent can fall back on the default run size.
                ReadDefaultStyle(officeStyles);
                ReadNamedStyles();
                ResolvePercentSizes();
            }

            var masters = _styles.Root?.Element(Office + "master-styles");
            if (masters != null)
                foreach (var m in masters.Elements(Style + "master-page"))
                    if (A(m, Style + "name") is { } n) _masters[n] = m;

            // The body's office:text. Without content.xml it is null, the body read is skipped,
            // and only the fallback empty paragraph added below remains.
            var textEl = _content.Root?.Element(Office + "body")?.Element(Office + "text");
            var state = new BodyState();

            // Tracked changes are read before the body because the text:change and
            // text:change-start elements inside paragraphs look up their id in _changes as they
            // are met.
            var trackedEl = textEl?.Element(Text + "tracked-changes");
            if (trackedEl != null) ReadTrackedChanges(trackedEl);
            if (textEl != null) ReadBody(textEl, _doc.Paragraphs, state, null);
            // Both run after the whole body. A reply may name a parent annotation that appears
            // later, and citation items are gathered from every mark before the source list is
            // built.
            ResolveAnnotations();
            FinishCitations();

            // A table with no paragraph after it is still in PendingTable when the body ends.
            // Tables only enter the model attached to a paragraph's TableBefore, so without a host
            // it would be lost.
            if (state.PendingTable is { } dangling)
            {
                // A table with nothing after it still has to be represented: give it a host paragraph.
                var host = new Paragraph();
                host.TableBefore = dangling;
                _doc.Paragraphs.Add(host);
                state.PendingTable = null;
            }

            // The last section takes the master page of the last section change, or DefaultMaster
            // when no paragraph named one.
            _doc.FinalSection = SectionFrom(state.Master ?? DefaultMaster(), state.Start, state.PageNumber);
            // The document always ends with at least one paragraph. Every paragraph, in the body,
            // the bands and the notes, is normalised before it is returned.
            if (_doc.Paragraphs.Count == 0) _doc.Paragraphs.Add(new Paragraph());
            foreach (var p in _doc.AllParagraphs()) p.Normalize();
            if (_placeholders > 0)
                Notes.Add(L.Tn(_placeholders, "{0} placeholder field was left empty, as LibreOffice prints it; "
                    + "TorsaLio has no placeholder field yet.", "{0} placeholder fields were left empty, "
                    + "as LibreOffice prints them; TorsaLio has no placeholder field yet."));
            if (_textFrames > 0)
                Notes.Add(L.Tn(_textFrames, "{0} text frame was left out: TorsaLio has no floating frames yet.",
                    "{0} text frames were left out: TorsaLio has no floating frames yet."));

            // A file TorsaLio did not write, and that does not ask for Word's rules in its settings, is laid out
            // by the rules of LibreOffice or OpenOffice when one of them wrote it.
            if (_content.Root?.GetNamespaceOfPrefix("brarerex") is null && _styles.Root?.GetNamespaceOfPrefix("brarerex") is null
             && !_wordCompat)
            {
                // Reached only when the namespace prefix is absent from both roots and no setting
                // asked for Word's rules. The generator string then decides, matched
                // case-insensitively.
                if (_doc.SourceApplication.Contains("LibreOffice", StringComparison.OrdinalIgnoreCase)
                 || _doc.SourceApplication.Contains("OpenOffice", StringComparison.OrdinalIgnoreCase))
                {
                    _doc.LayoutModel = LayoutModel.Writer;
                    // The compatibility mode is lowered only when justified lines are not shrunk.
                    // Widow control is turned off on the default paragraph only if no style has
                    // set it.
                    if (!_justifyShrink) _doc.CompatibilityMode = 14;
                    var dp = _doc.Styles.DefaultParagraph;
                    if (dp.WidowControl is null) dp.WidowControl = false;
                    // The application named in the note is the generator text up to its first '$'.
                    Notes.Add(L.T("Laid out by LibreOffice Writer's rules (the file says {0} wrote it); "
                        + "View ▸ Layout by LibreOffice Writer's rules switches to Word's.",
                        _doc.SourceApplication.Split('$')[0]));
                }
            }
            return _doc;
        }

        // -- meta / settings ------------------------------------------------------------

        private void ReadMeta(XDocument meta)
        {
            // A meta.xml with no office:meta leaves the document info untouched. Each field is set
            // only from a non-empty value.
            var m = meta.Root?.Element(Office + "meta");
            if (m == null) return;
            var info = _doc.Info;
            if ((m.Element(Dc + "title")?.Value) is { Length: > 0 } t) info.Title = t;
            // dc:creator is used only when meta:initial-creator is absent, and dc:subject only
            // when dc:description is absent. A preferred element that is present but empty still
            // wins the ??, and then nothing is set.
            if ((m.Element(Meta + "initial-creator")?.Value ?? m.Element(Dc + "creator")?.Value) is { Length: > 0 } a) info.Author = a;
            if ((m.Element(Dc + "description")?.Value ?? m.Element(Dc + "subject")?.Value) is { Length: > 0 } d) info.Subject = d;
            if ((m.Element(Dc + "language")?.Value) is { Length: > 0 } l) info.Language = l;
            foreach (var ud in m.Elements(Meta + "user-defined"))
            {
                // User-defined properties are told apart by their meta:name. ZOTERO_PREF_ pieces
                // are keyed by the number after the prefix, so ZOTERO_PREF_2 is stored under 2,
                // and a suffix that is not an integer is ignored.
                var name = A(ud, Meta + "name") ?? "";
                if (name == "torsalio:hang" && double.TryParse(ud.Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var hv))
                    _hang = hv;
                else if (name.StartsWith("ZOTERO_PREF_", StringComparison.Ordinal)
                    && int.TryParse(name["ZOTERO_PREF_".Length..], out var n))
                    _zoteroPrefs[n] = ud.Value;
                else if (name == "TorsaLio.Sources")
                {
                    // A stored source list that is not well-formed XML is dropped; FinishCitations
                    // then builds one from the citation marks instead.
                    try { _storedSources = XElement.Parse(ud.Value); }
                    catch { /* one we cannot read; the citations will be looked for instead */ }
                }
                else if (name == "TorsaLio.CitationStyle" && ud.Value.Trim().Length > 0)
                    _storedCitationStyle = ud.Value.Trim();
            }
        }

        private void FinishCitations()
        {
            // Nothing is set on the document when it has no citation marks, no ZOTERO_BIBL section
            // and no stored source list.
            if (!_sawCitations && _storedSources == null) return;

            // What the file carries, which is what it carried when it was opened.
            var sources = _storedSources
                ?? new XElement(Citations.WordSources.B + "Sources", new XAttribute(XNamespace.Xmlns + "b",
                    Citations.WordSources.B.NamespaceName));
            // Tags already in the list are collected so that each cited item is added once.
            // HashSet.Add returns false for a tag that is already present, so a stored record is
            // never replaced by one rebuilt from a mark.
            var have = new HashSet<string>(Citations.WordSources.Sources(sources).Select(Citations.WordSources.Tag),
                StringComparer.Ordinal);
            // Nothing a marked passage names is dropped, whatever the record did or did not say.
            foreach (var (tag, item) in _citeItems)
                if (have.Add(tag)) sources.Add(Citations.ZoteroForm.ToWordSource(item));

            // The stored style wins. Otherwise the ZOTERO_PREF_ pieces are joined in ascending
            // number order, as the sorted dictionary yields them, and the style is read from the
            // joined text.
            var style = _storedCitationStyle
                ?? (_zoteroPrefs.Count > 0 ? Citations.ZoteroForm.StyleOf(string.Concat(_zoteroPrefs.Values)) : null);
            // The style attributes are written only onto a list built here; a stored list keeps
            // the attributes it already has.
            if (_storedSources == null && style is not null)
                if (Citations.CslLibrary.WordStyleFor(style) is (var name, var guid, var ver))
                {
                    sources.SetAttributeValue("StyleName", name);
                    sources.SetAttributeValue("SelectedStyle", guid);
                    sources.SetAttributeValue("Version", ver);
                }

            _doc.Sources = sources;
            // When no style is found, a freshly built list defaults to apa, while a stored list
            // leaves the style null.
            _doc.CitationStyle = style ?? (_storedSources == null ? "apa" : null);
        }

        private void ReadSettings(XDocument settings)
        {
            // Defaults to true when the setting is absent. Any value other than false, compared
            // case-insensitively after trimming, keeps it true.
            bool addParaSpacing = true;
            foreach (var ci in settings.Descendants(Config + "config-item"))
            {
                string name = A(ci, Config + "name") ?? "";
                if (name == "AddParaTableSpacing")
                {
                    // A value of 'False', for example, turns spacing off, marks the file as asking
                    // for Word's rules and, below, makes CollapseParagraphSpacing true.
                    addParaSpacing = !string.Equals(ci.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
                    // A file that turns this off asks for Word's rules.
                    if (!addParaSpacing) _wordCompat = true;
                }
                // When set, a tab-stop's offset is measured from the paragraph's left indent.
                if (name == "TabsRelativeToIndent")
                    _tabsRelativeToIndent = !string.Equals(ci.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
                // Shrinking the gaps of a justified line is Word's rule.
                else if (name == "JustifyLinesWithShrinking")
                {
                    // Only an explicit true turns shrinking on. The last JustifyLinesWithShrinking
                    // item decides the flag, but _wordCompat stays set once any item has set it.
                    _justifyShrink = string.Equals(ci.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                    if (_justifyShrink) _wordCompat = true;
                }
            }
            _doc.CollapseParagraphSpacing = !addParaSpacing;
        }

        private void ReadFontDecls(XDocument part)
        {
            // Each style:font-face maps its style:name to its svg:font-family, or to the name
            // itself when no family is written, with surrounding quotes stripped: a family written
            // as 'My Font' in quotes becomes My Font. content.xml is read second and overrides a
            // shared name.
            var decls = part.Root?.Element(Office + "font-face-decls");
            if (decls == null) return;
            foreach (var f in decls.Elements(Style + "font-face"))
                if (A(f, Style + "name") is { } n)
                    _fonts[n] = (A(f, Svg + "font-family") ?? n).Trim('\'', '"');
        }

        /// <summary>A named style whose size is a percentage takes it of its parent's size, so a parent is
        /// settled before its children.</summary>
        private void ResolvePercentSizes()
        {
            // Collects each named style in styles.xml that was given a model style and whose
            // fo:font-size is a positive percentage. All other styles are skipped.
            var pending = new List<(Style style, double percent)>();
            foreach (var el in _styles.Root?.Element(Office + "styles")?.Elements(Style + "style") ?? Enumerable.Empty<XElement>())
            {
                if (A(el, Style + "name") is not { } name || !_styleIds.TryGetValue(name, out var id)) continue;
                if (_doc.Styles.Get(id) is not { } style) continue;
                if (A(el.Element(Style + "text-properties"), Fo + "font-size") is { } fs && fs.EndsWith('%')
                    && double.TryParse(fs[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) && percent > 0)
                    pending.Add((style, percent));
            }

            // A style waits while its parent is still in the list, so each pass settles one more
            // generation. A chain deeper than ten passes, or a cycle, leaves the remaining styles
            // without a size from here.
            for (int pass = 0; pass < 10 && pending.Count > 0; pass++)
            {
                var waiting = new List<(Style style, double percent)>();
                foreach (var (style, percent) in pending)
                {
                    // The test checks this pass's whole list, so a child whose parent is settled
                    // in the same pass still waits until the next one.
                    if (style.BasedOn is { } basedOn && pending.Any(x => x.style.Id == basedOn))
                    {
                        waiting.Add((style, percent));
                        continue;
                    }
                    // Uses the parent's resolved size, falling back to the default run size and
                    // then to 12 points. A 120% child of a 12-point parent becomes 14.4, rounded
                    // to two places.
                    double parentSize = (style.BasedOn is { } parent ? _doc.Styles.ResolveRun(parent).FontSize : null)
                        ?? _doc.Styles.DefaultRun.FontSize ?? 12;
                    style.Run.FontSize = Math.Round(parentSize * percent / 100, 2);
                }
                pending = waiting;
            }
        }

        /// <summary>The paragraph default style: the document's default paragraph and run formats, its default
        /// tab distance and its hyphenation.</summary>
        private void ReadDefaultStyle(XElement officeStyles)
        {
            // Only the style:default-style of the paragraph family is read. Without one, the style
            // sheet keeps the model's own defaults.
            var def = officeStyles.Elements(Style + "default-style")
                .FirstOrDefault(e => A(e, Style + "family") == "paragraph");
            if (def == null) return;
            var sheet = _doc.Styles;
            var pp = def.Element(Style + "paragraph-properties");
            var tp = def.Element(Style + "text-properties");
            var pf = ParagraphProps(pp, out _, out _);
            var rf = TextProps(tp);
            // Properties are merged onto the existing defaults, so only what the file writes
            // changes them.
            sheet.DefaultParagraph = sheet.DefaultParagraph.MergedWith(pf);
            sheet.DefaultRun = sheet.DefaultRun.MergedWith(rf);
            // A file that sets no line spacing gets single spacing, and one without
            // fo:margin-bottom gets no space after, in place of the model's own defaults.
            if (pf.LineSpacing is null && pf.LineSpacingRule is null)
            {
                sheet.DefaultParagraph.LineSpacingRule = LineSpacingRule.Multiple;
                sheet.DefaultParagraph.LineSpacing = 1.0;
            }
            if (pf.SpaceAfter is null) sheet.DefaultParagraph.SpaceAfter = 0;
            // The default tab distance and the consecutive hyphen limit are taken only when
            // positive. Hyphenation is switched on only by an explicit true and is never switched
            // off here.
            if (Pt(A(pp, Style + "tab-stop-distance")) is { } tabDistance && tabDistance > 0)
                _doc.DefaultTabStop = tabDistance;
            if (A(tp, Fo + "hyphenate") == "true") _doc.AutoHyphenation = true;
            if (A(pp, Fo + "hyphenation-ladder-count") is { } ladder && int.TryParse(ladder, out var limit) && limit > 0)
                _doc.ConsecutiveHyphenLimit = limit;
        }

        /// <summary>Picks a style id LibreOffice's name maps onto, falling back to a sanitised name.</summary>
        private string MapStyleId(string name, string? displayName)
        {
            // ODF encodes a space in a style name as _20_.
            var disp = (displayName ?? name).Replace("_20_", " ");
            // The display name, or the internal name when there is none, with _20_ turned into
            // spaces, is matched case-insensitively against known names. Heading_20_2 becomes
            // 'heading 2' and maps to Heading2.
            var key = disp.Trim().ToLowerInvariant();
            if (key is "standard" or "default paragraph style" or "normal" or "default style") return "Normal";
            // Only a single digit matches, so 'heading 10' falls through to the sanitised name
            // below.
            var hm = Regex.Match(key, @"^heading (\d)$");
            if (hm.Success) return "Heading" + hm.Groups[1].Value;
            if (key is "text body" or "body text") return "BodyText";
            if (key is "quotations" or "quote" or "block quotation") return "Quote";
            if (key is "preformatted text" or "code") return "Code";
            if (key == "title") return "Title";
            if (key == "subtitle") return "Subtitle";
            if (key is "list paragraph" or "list") return "ListParagraph";
            if (key == "header") return "Header";
            if (key == "footer") return "Footer";
            if (key is "footnote" or "footnote text") return "FootnoteText";
            if (key is "endnote" or "endnote text") return "EndnoteText";
            // 'Contents 3' and 'toc 3' both give TOC3; the digit comes from whichever alternative
            // matched.
            var toc = Regex.Match(key, @"^contents (\d)$|^toc (\d)$");
            if (toc.Success) return "TOC" + (toc.Groups[1].Success ? toc.Groups[1].Value : toc.Groups[2].Value);
            // Any other name keeps only its ASCII letters and digits, so 'My Style!' becomes
            // MyStyle. A name with none of them is returned unchanged as the internal name.
            var cleaned = Regex.Replace(disp, @"[^A-Za-z0-9]", "");
            return cleaned.Length > 0 ? cleaned : name;
        }

        private (string id, ParagraphFormat pf, RunFormat rf, string? master, int? pageNumber) ResolveParagraphStyle(string? styleName)
        {
            // Returns Normal with empty formats when the paragraph names no style.
            var pf = new ParagraphFormat();
            var rf = new RunFormat();
            string? master = null;
            int? pageNum = null;
            string id = "Normal";
            if (styleName == null) return (id, pf, rf, master, pageNum);

            // Walk the chain to the root, then apply from the root down so children override parents.
            var chain = new List<XElement>();
            string? cur = styleName;
            int guard = 0;
            // Follows style:parent-style-name through automatic styles only, at most ten steps,
            // and stops at the first named style. That style's id becomes the paragraph's style
            // id, and its own properties stay on the model style rather than being merged here. A
            // name found in neither table leaves Normal.
            while (cur != null && guard++ < 10)
            {
                if (_auto.TryGetValue(cur, out var auto)) { chain.Add(auto); cur = A(auto, Style + "parent-style-name"); continue; }
                if (_styleIds.TryGetValue(cur, out var known)) { id = known; break; }
                if (_named.ContainsKey(cur)) { id = MapStyleId(cur, null); break; }
                break;
            }

            // Merged from the outermost automatic style inward, so a child's value overrides its
            // parent's. The last non-empty master-page name and page number met in that order win.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                var el = chain[i];
                var pp = el.Element(Style + "paragraph-properties");
                var tp = el.Element(Style + "text-properties");
                pf = pf.MergedWith(ParagraphProps(pp, out _, out var pn));
                rf = rf.MergedWith(TextProps(tp));
                if (A(el, Style + "master-page-name") is { Length: > 0 } mp) master = mp;
                if (pn != null) pageNum = pn;
            }

            return (id, pf, rf, master, pageNum);
        }

        /// <summary>
        /// Unlike the paragraph walk, this one merges named styles too: the chain runs through
        /// automatic and named styles for up to ten steps. The first named style met, the one
        /// nearest the span, becomes the run's character style when it has a model id.
        /// </summary>
        private RunFormat ResolveTextStyle(string? styleName)
        {
            var rf = new RunFormat();
            if (styleName == null) return rf;
            var chain = new List<XElement>();
            string? cur = styleName;
            int guard = 0;
            string? topNamed = null;
            while (cur != null && guard++ < 10)
            {
                if (_auto.TryGetValue(cur, out var a)) { chain.Add(a); cur = A(a, Style + "parent-style-name"); continue; }
                if (!_named.TryGetValue(cur, out var ns)) break;
                topNamed ??= cur;
                chain.Add(ns);
                cur = A(ns, Style + "parent-style-name");
            }
            for (int i = chain.Count - 1; i >= 0; i--) rf = rf.MergedWith(TextProps(chain[i].Element(Style + "text-properties")));
            if (topNamed != null && _styleIds.TryGetValue(topNamed, out var ch)) rf.CharStyle = ch;
            return rf;
        }

        private ParagraphFormat ParagraphProps(XElement? pp, out string? masterPage, out int? pageNumber)
        {
            // Reads one style:paragraph-properties into a fresh format that holds only the
            // properties it writes, so callers can merge it over inherited values. pageNumber
            // comes from style:page-number.
            masterPage = null;
            pageNumber = null;
            var pf = new ParagraphFormat();
            if (pp == null) return pf;

            // An unknown fo:text-align value sets Alignment to null instead of leaving it out.
            if (A(pp, Fo + "text-align") is { } ta)
                pf.Alignment = ta switch
                {
                    "center" => Alignment.Center,
                    "end" or "right" => Alignment.Right,
                    "justify" => Alignment.Justify,
                    "start" or "left" => Alignment.Left,
                    _ => null,
                };
            // The private extra-top is subtracted from fo:margin-top, and the result is kept at
            // zero or above: a 12pt margin with a 4pt extra gives 8pt before.
            if (Pt(A(pp, Fo + "margin-top")) is { } mt)
                pf.SpaceBefore = Math.Max(0, mt - (Pt(A(pp, Brarerex + "extra-top")) ?? 0));
            if (Pt(A(pp, Fo + "margin-bottom")) is { } mb) pf.SpaceAfter = mb;
            // Our own spacing, where the file carries it, is the one meant.
            if (Pt(A(pp, Brarerex + "space-before")) is { } sbw) pf.SpaceBefore = sbw;
            if (Pt(A(pp, Brarerex + "space-after")) is { } saw) pf.SpaceAfter = saw;
            // What a proportional Word rule (auto/multiple) would have been, kept across the rule set LibreOffice
            // speaks: a file it wrote carries the rule as geometry plus this, so a reopen keeps the ratio exactly.
            double? lineMultiple = A(pp, Brarerex + "line-multiple") is { } lm
                && double.TryParse(lm, NumberStyles.Float, CultureInfo.InvariantCulture, out var lmv) && lmv > 0
                ? lmv : null;
            // A percentage becomes a multiple, so 150% is 1.5. A fixed length becomes exact
            // spacing unless the private line-multiple records the proportion it came from, and
            // 'normal' is single spacing. fo:line-height wins over line-height-at-least, which is
            // read as at-least spacing with the same private override.
            if (A(pp, Fo + "line-height") is { } lh)
            {
                if (lh.EndsWith('%') && double.TryParse(lh[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
                { pf.LineSpacingRule = LineSpacingRule.Multiple; pf.LineSpacing = p / 100; }
                else if (lh != "normal" && Pt(lh) is { } v)
                {
                    if (lineMultiple is { } proportion) { pf.LineSpacingRule = LineSpacingRule.Multiple; pf.LineSpacing = proportion; }
                    else { pf.LineSpacingRule = LineSpacingRule.Exact; pf.LineSpacing = v; }
                }
                else if (lh == "normal") { pf.LineSpacingRule = LineSpacingRule.Multiple; pf.LineSpacing = 1.0; }
            }
            else if (Pt(A(pp, Style + "line-height-at-least")) is { } la)
            {
                if (lineMultiple is { } proportion) { pf.LineSpacingRule = LineSpacingRule.Multiple; pf.LineSpacing = proportion; }
                else { pf.LineSpacingRule = LineSpacingRule.AtLeast; pf.LineSpacing = la; }
            }
            // A proportional rule written as added line spacing; the geometry above made it, this is what it meant.
            else if (A(pp, Style + "line-spacing") != null && lineMultiple is { } proportionally)
            { pf.LineSpacingRule = LineSpacingRule.Multiple; pf.LineSpacing = proportionally; }
            // The left indent must be set before the tab stops below, because they add it to each
            // stop's position.
            if (Pt(A(pp, Fo + "margin-left")) is { } ml) pf.LeftIndent = ml;
            // Right indent: our own value where the file carries it, LibreOffice's fo:margin-right otherwise.
            if (Pt(A(pp, Brarerex + "margin-right")) is { } mrw) pf.RightIndent = mrw;
            else if (Pt(A(pp, Fo + "margin-right")) is { } mro) pf.RightIndent = mro;
            if (Pt(A(pp, Fo + "text-indent")) is { } ti) pf.FirstLineIndent = ti;
            if (A(pp, Fo + "keep-with-next") is { } k) pf.KeepWithNext = k == "always";
            if (A(pp, Fo + "keep-together") is { } kt) pf.KeepLinesTogether = kt == "always";
            // fo:widows decides widow control when present, and fo:orphans is read only without
            // it. A count of zero turns control off.
            if (A(pp, Fo + "widows") is { } wi && int.TryParse(wi, out var wv)) pf.WidowControl = wv > 0;
            else if (A(pp, Fo + "orphans") is { } or2 && int.TryParse(or2, out var ov)) pf.WidowControl = ov > 0;
            if (A(pp, Fo + "break-before") == "page") pf.PageBreakBefore = true;

            // A border is written in fo:border (all sides) or fo:border-top/bottom/left/right (one side) as
            // "0.74pt solid #000000"; "none" is the absence.
            if (Border(A(pp, Fo + "border-top") ?? A(pp, Fo + "border")) is { } bt)
            {
                // Each side takes its own fo:border-<side> or else the shared fo:border. The width
                // comes from Border (0 for none), the colour from BorderColor, and the spacing
                // from the matching padding, or 1 point when none is written.
                pf.TopBorderWidth = bt;
                pf.TopBorderColor = BorderColor(A(pp, Fo + "border-top") ?? A(pp, Fo + "border"));
                pf.TopBorderSpace = Pt(A(pp, Fo + "padding-top") ?? A(pp, Fo + "padding")) ?? 1;
            }
            if (Border(A(pp, Fo + "border-bottom") ?? A(pp, Fo + "border")) is { } bbw)
            {
                pf.BottomBorderWidth = bbw;
                pf.BottomBorderColor = BorderColor(A(pp, Fo + "border-bottom") ?? A(pp, Fo + "border"));
                pf.BottomBorderSpace = Pt(A(pp, Fo + "padding-bottom") ?? A(pp, Fo + "padding")) ?? 1;
            }
            if (Border(A(pp, Fo + "border-left") ?? A(pp, Fo + "border")) is { } bl)
            {
                pf.LeftBorderWidth = bl;
                pf.LeftBorderColor = BorderColor(A(pp, Fo + "border-left") ?? A(pp, Fo + "border"));
                pf.LeftBorderSpace = Pt(A(pp, Fo + "padding-left") ?? A(pp, Fo + "padding")) ?? 1;
            }
            if (Border(A(pp, Fo + "border-right") ?? A(pp, Fo + "border")) is { } br)
            {
                pf.RightBorderWidth = br;
                pf.RightBorderColor = BorderColor(A(pp, Fo + "border-right") ?? A(pp, Fo + "border"));
                pf.RightBorderSpace = Pt(A(pp, Fo + "padding-right") ?? A(pp, Fo + "padding")) ?? 1;
            }
            // "transparent" removes a background the paragraph would otherwise inherit.
            if (A(pp, Fo + "background-color") is { } bg && bg.StartsWith('#') && bg.Length == 7)
                pf.Shading = Rgb.FromHex(bg);
            else if (A(pp, Fo + "background-color") == "transparent")
                pf.NoShading = true;

            if (A(pp, Style + "contextual-spacing") is { } cs) pf.ContextualSpacing = cs == "true";
            // The page number is handed back to the caller, which uses it to start a new section.
            if (A(pp, Style + "page-number") is { } pn && int.TryParse(pn, out var pnn)) pageNumber = pnn;

            // Stops without a parseable style:position are skipped. With TabsRelativeToIndent, a
            // stop at 72pt in a paragraph indented 36pt is stored at 108pt.
            if (pp.Element(Style + "tab-stops") is { } ts)
            {
                var list = new List<TabStop>();
                foreach (var t in ts.Elements(Style + "tab-stop"))
                {
                    if (Pt(A(t, Style + "position")) is not { } pos) continue;
                    // A stop measured from the paragraph's indent is moved to the margin the model measures from.
                    if (_tabsRelativeToIndent) pos += pf.LeftIndent ?? 0;
                    string ty = A(t, Style + "type") ?? "left";
                    // char stops become decimal stops; any other type becomes a left stop.
                    var kind = ty switch
                    {
                        "center" => TabKind.Center,
                        "right" => TabKind.Right,
                        "char" => TabKind.Decimal,
                        _ => TabKind.Left,
                    };
                    // A known leader character maps to its leader. Otherwise any leader-style
                    // other than none gives dots, so a solid or dashed leader with no leader text
                    // reads as dots.
                    string lt = A(t, Style + "leader-text") ?? "";
                    TabLeader leader;
                    if (lt == ".") leader = TabLeader.Dot;
                    else if (lt == "-") leader = TabLeader.Hyphen;
                    else if (lt == "_") leader = TabLeader.Underscore;
                    else if (lt == "·") leader = TabLeader.MiddleDot;
                    else if (A(t, Style + "leader-style") is { } ls && ls != "none") leader = TabLeader.Dot;
                    else leader = TabLeader.None;
                    list.Add(new TabStop(pos, kind, leader));
                    // The first right-aligned stop is also recorded as the paragraph's right tab,
                    // together with whether it has a leader.
                    if (kind == TabKind.Right && pf.RightTabStop is null) { pf.RightTabStop = pos; pf.RightTabLeader = leader != TabLeader.None; }
                }
                if (list.Count > 0) pf.Tabs = list;
            }
            return pf;
        }

        private RunFormat TextProps(XElement? tp)
        {
            var rf = new RunFormat();
            if (tp == null) return rf;
            // style:font-name is looked up in the font-face table, falling back to the name
            // itself. fo:font-family is used only when there is no font-name.
            if (A(tp, Style + "font-name") is { } fn)
                rf.FontFamily = _fonts.TryGetValue(fn, out var fam) ? fam : fn;
            else if (A(tp, Fo + "font-family") is { } af)
                rf.FontFamily = af.Trim('\'', '"');
            // fo:font-size carries its unit; a percentage is settled against the parent style elsewhere.
            if (A(tp, Fo + "font-size") is { } fs && !fs.EndsWith('%') && Pt(fs) is { } pts)
                rf.FontSize = pts;
            // Bold for 'bold' or for a numeric weight of 600 or more: 700 is bold, 500 is not.
            if (A(tp, Fo + "font-weight") is { } fw)
                rf.Bold = fw == "bold" || (int.TryParse(fw, out var wt) && wt >= 600);
            if (A(tp, Fo + "font-style") is { } fi)
                rf.Italic = fi == "italic" || fi == "oblique";
            // The 'zxx' language marks text that is not to be proofed. Otherwise a two-letter
            // country is appended in upper case, so en with gb gives en-GB; 'none' or a country of
            // another length is left off.
            if (A(tp, Fo + "language") is { Length: > 0 } lang)
            {
                if (lang == "zxx") rf.NoProof = true;
                else
                {
                    var country = A(tp, Fo + "country");
                    rf.Language = country is { Length: 2 } && country != "none"
                        ? $"{lang}-{country.ToUpperInvariant()}" : lang;
                }
            }
            // Underline: the style name, with its type, width and mode, makes up the line's look.
            if (A(tp, Style + "text-underline-style") is { } us)
            {
                // Any style other than none turns the underline on. Its look is derived from
                // style, type, width and mode together, and a colour is kept only when it is a '#'
                // followed by six characters.
                rf.Underline = us != "none";
                if (rf.Underline == true)
                {
                    rf.UnderlineStyle = UnderlineStyles.FromOdt(
                        us,
                        A(tp, Style + "text-underline-type"),
                        A(tp, Style + "text-underline-width"),
                        A(tp, Style + "text-underline-mode"));
                    if (A(tp, Style + "text-underline-color") is { } ucol && ucol.StartsWith('#') && ucol.Length == 7)
                        rf.UnderlineColor = Rgb.FromHex(ucol[1..]);
                }
            }
            // Kerning on becomes 0.5 and off becomes 0.
            if (A(tp, Style + "letter-kerning") is { } kr)
                rf.Kerning = kr == "true" ? 0.5 : 0;
            if (A(tp, Style + "text-line-through-style") is { } sk) rf.Strike = sk != "none";
            // A double line-through replaces single strike: Strike is reset to null so that only
            // DoubleStrike remains set.
            if (A(tp, Style + "text-line-through-type") is { } sktype && sktype == "double")
            { rf.DoubleStrike = true; rf.Strike = null; }
            if (A(tp, Text + "display") is { } disp) rf.Hidden = disp == "none";
            if (A(tp, Fo + "font-variant") is { } fv) rf.SmallCaps = fv == "small-caps";
            if (A(tp, Fo + "text-transform") is { } tt) rf.AllCaps = tt == "uppercase";
            if (A(tp, Fo + "color") is { } c && c.StartsWith('#') && c.Length == 7) rf.Color = Rgb.FromHex(c[1..]);
            if (A(tp, Fo + "background-color") is { } bg && bg.StartsWith('#') && bg.Length == 7)
                rf.Highlight = Rgb.FromHex(bg[1..]);
            // Only the first token, the offset, is read. 'super' or a positive percentage such as
            // '33% 58%' gives superscript, 'sub' or a negative percentage gives subscript, and
            // anything else, including 0%, gives normal.
            if (A(tp, Style + "text-position") is { } tpos)
            {
                string first = tpos.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                if (first == "super" || (first.EndsWith('%')
                    && double.TryParse(first[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var tsp) && tsp > 0))
                    rf.Vertical = VerticalPosition.Superscript;
                else if (first == "sub" || (first.EndsWith('%')
                    && double.TryParse(first[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var bsp) && bsp < 0))
                    rf.Vertical = VerticalPosition.Subscript;
                else rf.Vertical = VerticalPosition.Normal;
            }
            return rf;
        }

        /// <summary>The colour of a ruled line, from its whole fo:border ("0.74pt solid #000000") or one side of it;
        /// null when there is none or it is black.</summary>
        private static Rgb? BorderColor(string? spec)
        {
            // Takes the six characters after the first '#'; in '0.5pt solid #ff0000' that is
            // ff0000. Black, and a spec without six characters after the '#', give null.
            if (spec is null) return null;
            int hash = spec.IndexOf('#');
            return hash >= 0 && spec.Length >= hash + 7 && spec.Substring(hash + 1, 6) is var hex
                   && !hex.Equals("000000", StringComparison.OrdinalIgnoreCase)
                ? Rgb.FromHex(hex)
                : null;
        }

        /// <summary>The weight of a border spec in points; zero for "none", null when there is no spec.</summary>
        private static double? Border(string? spec)
        {
            // The first space-separated token is the width, so '0.74pt solid #000000' gives 0.74.
            // A first token that is not a length gives null.
            if (spec == null) return null;
            if (spec.Trim() == "none") return 0;
            return Pt(spec.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
        }

        private SectionProperties SectionFrom(string? masterName, SectionStart start, int? pageNumber)
        {
            // The start and the page number are set even when the master cannot be found; in that
            // case the section keeps the model's other defaults.
            var s = new SectionProperties { Start = start, PageNumberStart = pageNumber };
            if (masterName == null || !_masters.TryGetValue(masterName, out var master)) return s;

            // A master page with a different following page is a first-page master: the following one holds
            // the page layout and the running header and footer.
            var newMaster = master;
            string? next = A(master, Style + "next-style-name");
            // A master whose style:next-style-name names another existing master is read as a
            // first-page master. The following master then supplies the layout, the default and
            // even bands, and the fallback vertical alignment.
            bool hasFollowing = next != null && next != masterName && _masters.ContainsKey(next);
            if (hasFollowing) newMaster = _masters[next!];

            string? layoutName = A(newMaster, Style + "page-layout-name");
            if (layoutName != null && _pageLayouts.TryGetValue(layoutName, out var layout))
                ApplyPageLayout(layout, s);

            // Vertical alignment of the text on the page, as TorsaLio wrote it on the master page.
            string? va = A(master, Brarerex + "vertical-align") ?? A(newMaster, Brarerex + "vertical-align");
            // The first master's private vertical-align wins over the following master's. Any
            // value other than center or bottom means top.
            s.VerticalAlign = va switch
            {
                "center" => VerticalAlignment.Center,
                "bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top,
            };

            // Header and footer come from the following master's style:header and style:footer;
            // Band returns null for one that is missing.
            var headerEl = newMaster.Element(Style + "header");
            var footerEl = newMaster.Element(Style + "footer");
            s.Header.Default = Band(headerEl);
            s.Footer.Default = Band(footerEl);

            var headerLeftEl = newMaster.Element(Style + "header-left");
            var footerLeftEl = newMaster.Element(Style + "footer-left");
            var headerLeft = Band(headerLeftEl);
            var footerLeft = Band(footerLeftEl);
            // Different even-page bands are turned on only when a header-left or footer-left
            // exists.
            if (headerLeft != null || footerLeft != null)
            {
                s.DifferentOddEven = true;
                s.Header.Even = headerLeft;
                s.Footer.Even = footerLeft;
            }

            if (hasFollowing)
            {
                s.DifferentFirstPage = true;
                // The first page takes the first master's own bands, or an empty list when it has
                // none, so the first page prints no running header instead of showing the
                // following one.
                s.Header.First = Band(master.Element(Style + "header")) ?? new List<Paragraph>();
                s.Footer.First = Band(master.Element(Style + "footer")) ?? new List<Paragraph>();
                string usage = A(PageLayoutOf(master), Style + "page-usage") ?? "";
                // The first master's page layout decides where the section starts: page-usage
                // right gives an odd page, left gives an even page, and anything else keeps the
                // start passed in.
                s.Start = usage == "right" ? SectionStart.OddPage : usage == "left" ? SectionStart.EvenPage : start;
            }
            return s;
        }

        /// <summary>The usable text width of the section a table sits in, from its master page; used when
        /// the table's width is left for the layout to decide.</summary>
        private double TextWidthOf(string? master)
        {
            // Falls back to the default master when the name is missing or unknown. With no layout
            // at all, the width is 612pt minus two default margins, which is 498.62pt, and the
            // result is never less than 72pt.
            if (master is null || !_masters.TryGetValue(master, out var m)) master = DefaultMaster();
            var layout = master is not null && _masters.TryGetValue(master, out var mm) ? PageLayoutOf(mm) : null;
            var p = layout?.Element(Style + "page-layout-properties");
            double width = Pt(A(p, Fo + "page-width")) ?? 612;
            double left = Pt(A(p, Fo + "margin-left")) ?? LoDefaultMargin, right = Pt(A(p, Fo + "margin-right")) ?? LoDefaultMargin;
            return Math.Max(72, width - left - right);
        }

        /// <summary>LibreOffice's factory page margin (0.79"), for a page that writes none.</summary>
        private const double LoDefaultMargin = 56.69;

        /// <summary>What a page border moves the text in by on each side.</summary>
        private const double LibreOfficeHangMargin = 24.75;

        /// <summary>Default line weight when a shape's stroke width is missing: 1.0 pixel at 96 dpi.</summary>
        private const double DefaultLineWidth = 0.75;

        /// <summary>Default distance between header and body text when LibreOffice must choose one.</summary>
        private const double DefaultBandDistance = 14.4;

        /// <summary>The master used when a section names none, as LibreOffice names new sections.</summary>
        private string? DefaultMaster()
            => _masters.ContainsKey("Standard") ? "Standard" : _masters.Keys.FirstOrDefault();

        private XElement? PageLayoutOf(XElement master)
            => A(master, Style + "page-layout-name") is { } n && _pageLayouts.TryGetValue(n, out var l) ? l : null;

        private void ApplyPageLayout(XElement layout, SectionProperties s)
        {
            // Without page-layout-properties the section keeps its defaults.
            var pp = layout.Element(Style + "page-layout-properties");
            if (pp != null)
            {
                if (Pt(A(pp, Fo + "page-width")) is { } pw) s.PageWidth = pw;
                if (Pt(A(pp, Fo + "page-height")) is { } ph) s.PageHeight = ph;
                // Only a margin that is not written falls back to LibreOffice's default.
                double top = Pt(A(pp, Fo + "margin-top")) ?? LoDefaultMargin;
                // top and bottom are locals: the page border and the header and footer bands below
                // still add to them before they become margins.
                double bottom = Pt(A(pp, Fo + "margin-bottom")) ?? LoDefaultMargin;
                s.MarginLeft = Pt(A(pp, Fo + "margin-left")) ?? LoDefaultMargin;
                s.MarginRight = Pt(A(pp, Fo + "margin-right")) ?? LoDefaultMargin;
                if ((A(layout, Style + "page-usage") ?? A(pp, Style + "page-usage")) == "mirrored")
                    s.MirrorMargins = true;
                // Page numbers are roman or letters only for i, I, a and A; any other format, or
                // none, is decimal.
                s.PageNumberFormat = (A(pp, Style + "num-format") ?? "1") switch
                {
                    "i" => NumberFormat.LowerRoman,
                    "I" => NumberFormat.UpperRoman,
                    "a" => NumberFormat.LowerLetter,
                    "A" => NumberFormat.UpperLetter,
                    _ => NumberFormat.Decimal,
                };

                if (pp.Element(Style + "columns") is { } cols)
                {
                    // The column count is at least 1 when it parses and 1 otherwise. The gap
                    // defaults to 0, and a column-sep element turns the separator on.
                    int count = int.TryParse(A(cols, Fo + "column-count"), out var c) ? Math.Max(1, c) : 1;
                    s.ColumnCount = count;
                    s.ColumnSpace = Pt(A(cols, Fo + "column-gap")) ?? 0;
                    s.ColumnSeparator = cols.Element(Style + "column-sep") != null;
                    var columns = cols.Elements(Style + "column").ToList();
                    // Per-column widths are set only when every column has its own element. The
                    // text width is divided by each style:rel-width, which defaults to 1*.
                    if (count > 1 && columns.Count == count)
                    {
                        // fo:start-indent and fo:end-indent are per-column gaps, not outer margins.
                        double total = 0;
                        double[] rel = new double[count], start = new double[count], end = new double[count];
                        for (int i = 0; i < count; i++)
                        {
                            string r = A(columns[i], Style + "rel-width") ?? "1*";
                            rel[i] = double.TryParse(r.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rv)
                                ? rv : 1;
                            total += rel[i];
                            start[i] = Pt(A(columns[i], Fo + "start-indent")) ?? 0;
                            end[i] = Pt(A(columns[i], Fo + "end-indent")) ?? 0;
                        }
                        double textWidth = s.PageWidth - s.MarginLeft - s.MarginRight;
                        s.ColumnWidths.Clear();
                        for (int i = 0; i < count; i++)
                        {
                            // With 468pt of text, two 1* columns, a 9pt end indent on the first
                            // and a 9pt start indent on the second, each gets 234pt. The first is
                            // 225pt wide with an 18pt gap; the second is 225pt with no gap.
                            double w = textWidth * rel[i] / total;
                            // The next column's fo:start-indent is this one's gap to the right.
                            s.ColumnWidths.Add((w - start[i] - end[i], end[i] + (i + 1 < count ? start[i + 1] : 0)));
                        }
                    }
                }

                // A page border moves the text in from every margin.
                string? border = A(pp, Fo + "border");
                // A bordered page adds the fixed hang margin to top and bottom. It adds it to left
                // and right only where the file writes those margins itself; an unwritten side
                // keeps the plain default.
                if (border != null && Border(border) is { } bw && bw > 0)
                {
                    s.PageBorder = true;
                    top += LibreOfficeHangMargin;
                    bottom += LibreOfficeHangMargin;
                    if (Pt(A(pp, Fo + "margin-left")) is { } ml)
                        s.MarginLeft = ml + LibreOfficeHangMargin;
                    if (Pt(A(pp, Fo + "margin-right")) is { } mr)
                        s.MarginRight = mr + LibreOfficeHangMargin;
                }

                var headerStyle = layout.Element(Style + "header-style")?.Element(Style + "header-footer-properties");
                var footerStyle = layout.Element(Style + "footer-style")?.Element(Style + "header-footer-properties");
                // The private margins store Word's own distances where TorsaLio wrote them.
                double? wordTop = Pt(A(pp, Brarerex + "margin-top")), wordBottom = Pt(A(pp, Brarerex + "margin-bottom"));
                // With a header, the header distance is the private header-distance or else the
                // top margin. The body starts below the header: by its min-height if set,
                // otherwise by its bottom margin plus the default band distance. A 56.69pt top
                // with a 20pt min-height gives a 76.69pt margin, unless the private margin-top
                // overrides it.
                if (headerStyle != null)
                {
                    double headerMarginBottom = Pt(A(headerStyle, Fo + "margin-bottom")) ?? 0;
                    double headerMinHeight = Pt(A(headerStyle, Fo + "min-height")) ?? 0;
                    s.HeaderDistance = Pt(A(pp, Brarerex + "header-distance")) ?? top;
                    s.MarginTop = wordTop ?? (top + (headerMinHeight > 0
                        ? headerMinHeight : headerMarginBottom + DefaultBandDistance));
                }
                else s.MarginTop = wordTop ?? top;
                if (footerStyle != null)
                {
                    double footerMarginTop = Pt(A(footerStyle, Fo + "margin-top")) ?? 0;
                    double footerMinHeight = Pt(A(footerStyle, Fo + "min-height")) ?? 0;
                    s.FooterDistance = Pt(A(pp, Brarerex + "footer-distance")) ?? bottom;
                    // The footer side mirrors the header side. _hang from meta.xml is added to the
                    // bottom margin in both branches, except when the private margin-bottom is
                    // used.
                    s.MarginBottom = wordBottom ?? (bottom + (footerMinHeight > 0
                        ? footerMinHeight : footerMarginTop + DefaultBandDistance) + _hang);
                }
                else s.MarginBottom = wordBottom ?? bottom + _hang;
            }
        }

        private List<Paragraph>? Band(XElement? band)
        {
            // Reads a header or footer into its own list with a fresh BodyState and in band mode,
            // so it neither starts sections nor touches the body's pending table. Null means there
            // is no band at all; an empty list means a band with no text.
            if (band == null) return null;
            var list = new List<Paragraph>();
            var st = new BodyState();
            ReadBody(band, list, st, null, band: true);
            foreach (var p in list) p.Normalize();
            return list;
        }

        // -- body -------------------------------------------------------------------

        private void ReadBody(XElement container, List<Paragraph> target, BodyState state, ListContext? list, bool band = false)
        {
            // Dispatches on each child element and skips elements it does not name. Content goes
            // through Emit, so a pending table attaches to the next paragraph in the same target.
            foreach (var e in container.Elements())
            {
                if (e.Name == Text + "p" || e.Name == Text + "h")
                {
                    // A column break before the paragraph is a paragraph of its own holding the break.
                    if (!band && ColumnBreakBefore(A(e, Text + "style-name")))
                    {
                        // In the body, a column break-before found on the paragraph's style chain
                        // becomes a separate paragraph holding only a column break, emitted ahead
                        // of it.
                        var before = new Paragraph();
                        before.Runs.Add(Run.ColumnBreakRun());
                        Emit(before, target, state);
                    }
                    var p = ReadParagraph(e, state, band, list);
                    // Frames anchored inside the paragraph produced framed paragraphs while it was
                    // read; they are emitted first so that they sit before it.
                    foreach (var framed in TakeFramedBefore()) Emit(framed, target, state);
                    Emit(p, target, state);
                    // Only an item's first paragraph carries the list label; later paragraphs in
                    // the same item are indented as continuation text.
                    if (list != null) list.FirstInItem = false;
                }
                else if (e.Name == Text + "list")
                {
                    ReadList(e, target, state, list, band);
                }
                else if (e.Name == TableNs + "table")
                {
                    // A table stays pending until the next emitted paragraph hosts it. A second
                    // table in a row gets a bare host paragraph for the first one.
                    var table = ReadTable(e, state, band);
                    if (state.PendingTable is { } prev)
                    {
                        var host = new Paragraph();
                        host.TableBefore = prev;
                        target.Add(host);
                    }
                    state.PendingTable = table;
                }
                else if (e.Name == Text + "section")
                {
                    // A section whose name starts with ZOTERO_BIBL becomes a single bibliography
                    // field paragraph, and its printed entries are not read. The field's language
                    // code comes from the document language. Any other section is read through as
                    // plain body.
                    if (A(e, Text + "name")?.StartsWith("ZOTERO_BIBL", StringComparison.Ordinal) == true)
                    {
                        // The printed bibliography, turned into the field the program that owned it wrote; its
                        // entries are the section's own, and are replaced on every refresh.
                        _sawCitations = true;
                        Emit(new Paragraph { StyleId = "Normal",
                            TocField = TocFieldSpec.Parse(
                                $"BIBLIOGRAPHY \\l {Citations.CslLibrary.LcidOf(_doc.Info.Language)}") }, target, state);
                    }
                    else ReadBody(e, target, state, list, band);
                }
                else if (e.Name == Text + "table-of-content")
                {
                    // A table of contents that can be a field becomes one; any other is read as the paragraphs
                    // it shows.
                    var toc = ReadToc(e, state);
                    // When ReadToc returns null, the paragraphs of the index body are read as
                    // ordinary content.
                    if (toc != null) Emit(toc, target, state);
                    else if (e.Element(Text + "index-body") is { } entries) ReadBody(entries, target, state, list, band);
                }
                else if (e.Name == Draw + "frame" || e.Name == Draw + "custom-shape" || e.Name == Draw + "rect")
                {
                    // A floating frame or a drawn shape is attached to a paragraph of its own; a frame in the text
                    // flow is read as the picture it holds, and one holding only text is noted.
                    var host = new Paragraph();
                    // Drawn shapes and floating frames go onto a new host paragraph, which is
                    // emitted only when it ends up holding frames; framed paragraphs from a text
                    // box go ahead of it.
                    if (IsFloating(e) || e.Name != Draw + "frame")
                    {
                        AttachFrame(e, host, band);
                        foreach (var framed in TakeFramedBefore()) Emit(framed, target, state);
                        if (host.Frames.Count > 0) Emit(host, target, state);
                    }
                    else
                    {
                        // An in-flow frame contributes its picture runs. A frame without a picture
                        // is emitted nowhere, and one holding a text box is counted for the
                        // closing note.
                        foreach (var r in ImageRuns(e)) host.Runs.Add(r);
                        if (host.Runs.Count > 0) Emit(host, target, state);
                        else NoteFrame(e);
                    }
                }
                else if (e.Name == Text + "soft-page-break" || e.Name == Text + "sequence-decls"
                         || e.Name == Text + "variable-decls" || e.Name == Text + "user-field-decls"
                         || e.Name == Office + "forms")
                {
                    // Not document content; ignored.
                }
                else if (e.Name == Text + "tracked-changes")
                {
                    // Handled once, before the body, since every later piece refers to it by id.
                }
                else if (e.Name == Text + "alphabetical-index" || e.Name == Text + "illustration-index"
                         || e.Name == Text + "bibliography" || e.Name == Text + "index-title")
                {
                    // Other indexes and index titles are read for the paragraphs they show, taken
                    // from their index-body when they have one.
                    ReadBody(e.Element(Text + "index-body") ?? e, target, state, list, band);
                }
            }
        }

        // -- paragraphs -------------------------------------------------------------

        private bool ColumnBreakBefore(string? styleName)
        {
            // Looks for a column break-before through the style and at most two parents. An
            // unknown style name ends the search with false.
            for (int i = 0; i < 3 && styleName is not null; i++)
            {
                if (!_auto.TryGetValue(styleName, out var s) && !_named.TryGetValue(styleName, out s)) return false;
                if (A(s.Element(Style + "paragraph-properties"), Fo + "break-before") == "column") return true;
                styleName = A(s, Style + "parent-style-name");
            }
            return false;
        }

        private void Emit(Paragraph p, List<Paragraph> target, BodyState state)
        {
            // The pending table rides on the paragraph that follows it. Each emitted paragraph
            // becomes the state's last paragraph, which a later section change ends.
            if (state.PendingTable is { } table)
            {
                p.TableBefore = table;
                state.PendingTable = null;
            }
            target.Add(p);
            state.LastBodyParagraph = p;
        }

        private Paragraph ReadParagraph(XElement e, BodyState state, bool band, ListContext? list)
        {
            // Style id, formats and master page come from the resolved automatic style chain. The
            // run format is the base format for every run of the paragraph.
            var (styleId, pf, rf, master, pageNum) = ResolveParagraphStyle(A(e, Text + "style-name"));

            var p = new Paragraph { StyleId = styleId, Format = pf };
            // Every paragraph is recorded in reading order, including header, note and frame
            // paragraphs, so that marks spanning paragraphs can be matched.
            _seq.Add(p);
            // A text:h whose style has no outline level either gets a HeadingN style or has the
            // level written onto its model style. It gets HeadingN when its style is Normal or
            // unknown; that style is created on first use and capped at Heading9.
            if (e.Name == Text + "h" && A(e, Text + "outline-level") is { } lv && int.TryParse(lv, out var level) && level > 0)
            {
                var style = _doc.Styles.Get(styleId);
                if (style == null || style.OutlineLevel == 0)
                {
                    if (styleId == "Normal" || style == null)
                    {
                        var hid = "Heading" + Math.Min(level, 9);
                        if (!_doc.Styles.Contains(hid))
                            _doc.Styles.Add(new Style { Id = hid, Name = "heading " + level, BasedOn = "Normal",
                                OutlineLevel = level, Run = new RunFormat { Bold = true } });
                        p.StyleId = hid;
                    }
                    else style.OutlineLevel = level;
                }
            }

            // A paragraph whose page style changes starts a new section.
            if (!band && master != null)
            {
                // A master page on any body paragraph but the first ends the previous section at
                // the previous paragraph. The ending section uses the state's old master, and the
                // new section starts on a new page. On the first paragraph, the master only sets
                // the state.
                if (!state.First)
                {
                    var previous = state.LastBodyParagraph;
                    if (previous != null && previous.SectionEnd == null)
                    {
                        previous.SectionEnd = SectionFrom(state.Master ?? DefaultMaster(), state.Start, state.PageNumber);
                        state.Master = master;
                        state.Start = SectionStart.NewPage;
                        state.PageNumber = pageNum;
                    }
                }
                else if (state.First) { state.Master = master; state.PageNumber = pageNum; }
            }
            // Only body paragraphs clear First; paragraphs read in band mode leave it as it was.
            if (!band) state.First = false;

            // Hanging indent and list membership.
            if (list != null && list.FirstInItem)
            {
                // An item's own indents, where TorsaLio wrote them on the paragraph's automatic style, win over
                // the list level's.
                if (A(e, Text + "style-name") is { } pname && _auto.TryGetValue(pname, out var ast)
                    && ast.Element(Style + "paragraph-properties") is { } ipp)
                {
                    // The private indents are read only from the paragraph's automatic style. They
                    // stay on this item's context for ApplyList.
                    list.OwnLeft = Pt(A(ipp, Brarerex + "margin-left"));
                    list.OwnFirst = Pt(A(ipp, Brarerex + "text-indent"));
                }
                ApplyList(p, list);
            }
            else if (list != null)
            {
                // An item's further paragraphs line up with its text; a left indent already on the paragraph is its own.
                if (p.Format.LeftIndent is null) p.Format.LeftIndent = ListLeft(list);
            }

            // Runs.
            var runFormat = rf;
            // The style's run format is also kept as the paragraph mark's format whenever it sets
            // anything.
            if (!rf.IsEmpty) p.MarkFormat = rf.Clone();
            ReadInlines(e, p, runFormat, null);
            // Trailing text runs that are all whitespace are removed. A tab, break, field or
            // picture run at the end stops the trim.
            while (p.Runs.Count > 0 && p.Runs[^1].Kind == RunKind.Text && p.Runs[^1].Text.Trim().Length == 0)
                p.Runs.RemoveAt(p.Runs.Count - 1);   // trailing whitespace at the paragraph end

            return p;
        }

        /// <summary>True when a frame is anchored anywhere but in the text as a character.</summary>
        private static bool IsFloating(XElement frame)
            => A(frame, Text + "anchor-type") is { } anchor && anchor != "as-char";

        /// <summary>The framed paragraphs read so far, to be placed before the paragraph that held them.</summary>
        private List<Paragraph> TakeFramedBefore()
        {
            // Returns a copy and empties the list, so each framed paragraph is emitted exactly
            // once.
            var taken = _framedBefore.ToList();
            _framedBefore.Clear();
            return taken;
        }

        /// <summary>Reads a frame or drawn shape onto the paragraph it is anchored to.  A frame TorsaLio wrote for
        /// a framed paragraph carries its properties in one attribute and becomes that paragraph again.</summary>
        private void AttachFrame(XElement frame, Paragraph p, bool band)
        {
            // A frame with the private framepr attribute and a text box becomes a framed
            // paragraph. Only its first inner paragraph is kept, and nothing happens when the box
            // is empty.
            var gp = GraphicProps(A(frame, Draw + "style-name"));
            if (A(frame, Brarerex + "framepr") is { } framePr && frame.Element(Draw + "text-box") is { } box)
            {
                var inner = new List<Paragraph>();
                ReadBody(box, inner, new BodyState(), null, band: true);
                if (inner.Count == 0) return;
                var framed = inner[0];
                var props = new FrameProps();
                // framepr is a list of key=value pairs separated by semicolons.
                // 'w=2in;h=0;xalign=center' gives a 144pt width, no height (only positive sizes
                // count) and center alignment. Pairs without '=' and unknown keys are ignored.
                foreach (var pair in framePr.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq < 0) continue;
                    string key = pair[..eq], value = pair[(eq + 1)..];
                    double? pts = Pt(value);
                    switch (key)
                    {
                        case "w": props.Width = pts > 0 ? pts : null; break;
                        case "h": props.Height = pts > 0 ? pts : null; break;
                        case "hrule": props.HeightRule = value; break;
                        case "x": props.X = pts; break;
                        case "y": props.Y = pts; break;
                        case "xalign": props.XAlign = value.Length > 0 ? value : null; break;
                        case "yalign": props.YAlign = value.Length > 0 ? value : null; break;
                        case "hanchor": props.HAnchor = value; break;
                        case "vanchor": props.VAnchor = value; break;
                        case "wrap": props.Wrap = value; break;
                        case "hspace": props.HSpace = pts ?? 0; break;
                        case "vspace": props.VSpace = pts ?? 0; break;
                        case "dropcap": props.DropCap = value.Length > 0 ? value : null; break;
                        case "lines": props.Lines = int.TryParse(value, out var lines) ? lines : 0; break;
                    }
                }
                // A named horizontal alignment replaces the numeric x position.
                if (props.XAlign != null) props.X = null;
                framed.Frame = props;
                if (gp != null)
                {
                    if (Border(A(gp, Fo + "border-top") ?? A(gp, Fo + "border")) is { } top)
                    {
                        framed.Format.TopBorderWidth = top;
                        framed.Format.TopBorderSpace = Pt(A(gp, Fo + "padding-top") ?? A(gp, Fo + "padding")) ?? 0;
                    }
                    if (Border(A(gp, Fo + "border-bottom") ?? A(gp, Fo + "border")) is { } bottom)
                    {
                        framed.Format.BottomBorderWidth = bottom;
                        framed.Format.BottomBorderSpace = Pt(A(gp, Fo + "padding-bottom") ?? A(gp, Fo + "padding")) ?? 0;
                    }
                    if (Border(A(gp, Fo + "border-left") ?? A(gp, Fo + "border")) is { } left)
                    {
                        framed.Format.LeftBorderWidth = left;
                        // Left and right spacing take 1.5 points off the padding and never go
                        // below zero, so 3pt of padding gives 1.5pt. Top and bottom keep the
                        // padding as written, with 0 when there is none.
                        framed.Format.LeftBorderSpace = Math.Max(0, (Pt(A(gp, Fo + "padding-left") ?? A(gp, Fo + "padding")) ?? 0) - 1.5);
                    }
                    if (Border(A(gp, Fo + "border-right") ?? A(gp, Fo + "border")) is { } right)
                    {
                        framed.Format.RightBorderWidth = right;
                        framed.Format.RightBorderSpace = Math.Max(0, (Pt(A(gp, Fo + "padding-right") ?? A(gp, Fo + "padding")) ?? 0) - 1.5);
                    }
                }
                // Queued for ReadBody to emit ahead of the paragraph the frame sat in.
                _framedBefore.Add(framed);
                return;
            }

            // Any other frame or shape becomes a floating frame, sized and placed from its svg
            // attributes, with 0 where they are missing.
            var f = new FloatingFrame
            {
                Width = Pt(A(frame, Svg + "width")) ?? 0,
                Height = Pt(A(frame, Svg + "height")) ?? 0,
                HOffset = Pt(A(frame, Svg + "x")) ?? 0,
                VOffset = Pt(A(frame, Svg + "y")) ?? 0,
                Name = A(frame, Draw + "name") ?? "",
            };
            if (gp != null)
            {
                // Without graphic properties the frame keeps its default references, alignment and
                // wrap. Unknown horizontal references read as column, and unknown vertical ones as
                // paragraph.
                f.HRef = A(gp, Style + "horizontal-rel") switch
                {
                    "page" => FrameRef.Page,
                    "page-content" => FrameRef.Margin,
                    "char" => FrameRef.Character,
                    _ => FrameRef.Column,
                };
                f.HAlign = A(gp, Style + "horizontal-pos") switch
                {
                    "center" => FrameAlign.Center,
                    "left" => FrameAlign.Left,
                    "right" => FrameAlign.Right,
                    "inside" => FrameAlign.Inside,
                    "outside" => FrameAlign.Outside,
                    _ => FrameAlign.None,
                };
                f.VRef = A(gp, Style + "vertical-rel") switch
                {
                    "page" => FrameRef.Page,
                    "page-content" => FrameRef.Margin,
                    "line" or "char" or "baseline" or "text" => FrameRef.Line,
                    _ => FrameRef.Paragraph,
                };
                f.VAlign = A(gp, Style + "vertical-pos") switch
                {
                    "top" => FrameAlign.Top,
                    "middle" => FrameAlign.Center,
                    "bottom" => FrameAlign.Bottom,
                    _ => FrameAlign.None,
                };
                string wrap = A(gp, Style + "wrap") ?? "none";
                // No wrap means text above and below only. run-through goes behind the text only
                // when style:run-through is background. The private wrap-text wins over the side
                // derived from the wrap value.
                f.Wrap = wrap switch
                {
                    "none" => WrapKind.TopAndBottom,
                    "run-through" => A(gp, Style + "run-through") == "background" ? WrapKind.Behind : WrapKind.InFront,
                    _ => WrapKind.Square,
                };
                f.WrapText = A(gp, Brarerex + "wrap-text") ?? wrap switch
                {
                    "left" => "left",
                    "right" => "right",
                    "dynamic" => "largest",
                    _ => "bothSides",
                };
                f.DistLeft = Pt(A(gp, Fo + "margin-left") ?? A(gp, Fo + "margin")) ?? 0;
                f.DistRight = Pt(A(gp, Fo + "margin-right") ?? A(gp, Fo + "margin")) ?? 0;
                // The private dist-top wins over the top margin. Every distance and inset falls
                // back to the shared margin or padding, and then to 0.
                f.DistTop = Pt(A(gp, Brarerex + "dist-top") ?? A(gp, Fo + "margin-top") ?? A(gp, Fo + "margin")) ?? 0;
                f.DistBottom = Pt(A(gp, Fo + "margin-bottom") ?? A(gp, Fo + "margin")) ?? 0;
                f.InsetLeft = Pt(A(gp, Fo + "padding-left") ?? A(gp, Fo + "padding")) ?? 0;
                f.InsetRight = Pt(A(gp, Fo + "padding-right") ?? A(gp, Fo + "padding")) ?? 0;
                f.InsetTop = Pt(A(gp, Fo + "padding-top") ?? A(gp, Fo + "padding")) ?? 0;
                f.InsetBottom = Pt(A(gp, Fo + "padding-bottom") ?? A(gp, Fo + "padding")) ?? 0;
                // A frame's line weight is its border. A drawn shape's comes from its stroke: 0
                // without a stroke, and DefaultLineWidth when the stroke has no width.
                f.LineWidth = Border(A(gp, Fo + "border") ?? A(gp, Fo + "border-left")) ?? 0;
                if (frame.Name == Draw + "custom-shape" || frame.Name == Draw + "rect")
                {
                    string? stroke = A(gp, Draw + "stroke");
                    f.LineWidth = stroke is null or "none" ? 0 : Pt(A(gp, Svg + "stroke-width")) ?? DefaultLineWidth;
                }
                // The private effect attribute must hold exactly four space-separated lengths, in
                // the order left, top, right, bottom.
                if (A(gp, Brarerex + "effect") is { } effect && effect.Split(' ') is { Length: 4 } extents)
                {
                    f.EffectLeft = Pt(extents[0]) ?? 0;
                    f.EffectTop = Pt(extents[1]) ?? 0;
                    f.EffectRight = Pt(extents[2]) ?? 0;
                    f.EffectBottom = Pt(extents[3]) ?? 0;
                }
            }

            if (frame.Element(Draw + "text-box") is { } textBox)
            {
                f.Kind = FrameKind.TextBox;
                ReadBody(textBox, f.Paragraphs, new BodyState(), null, band: true);
                // The frame's size and position include its border line; the box's own are inside it.
                f.Width -= f.LineWidth;
                if (f.Height > 0) f.Height -= f.LineWidth;
                f.HOffset += f.LineWidth / 2;
                f.VOffset += f.LineWidth / 2;
            }
            else if (frame.Name == Draw + "custom-shape" || frame.Name == Draw + "rect")
            {
                f.Kind = FrameKind.TextBox;
                // A drawn shape's own text paragraphs are read directly, in band mode and with a
                // fresh state.
                foreach (var para in frame.Elements(Text + "p"))
                    f.Paragraphs.Add(ReadParagraph(para, new BodyState(), true, null));
            }
            else
            {
                // A picture frame needs a readable image; without one nothing is attached. A
                // missing frame size takes the picture's own size.
                if (ImageRuns(frame).FirstOrDefault()?.Image is not { } image) return;
                f.Kind = FrameKind.Picture;
                f.Image = image;
                if (f.Width <= 0) f.Width = image.WidthPt;
                if (f.Height <= 0) f.Height = image.HeightPt;
            }
            p.Frames.Add(f);
        }

        /// <summary>True when a shape is a horizontal rule: a drawn line anchored as a character, or a frame in
        /// the text flow named as one and holding its picture.</summary>
        private bool IsRule(XElement e)
        {
            // A drawn shape counts when RuleOf accepts it. A frame counts when it sits in the text
            // flow, its draw:name begins with 'Horizontal Line' and it holds a draw:image.
            if (RuleOf(e) != null) return true;
            return e.Name == Draw + "frame" && !IsFloating(e)
                && (A(e, Draw + "name") ?? "").StartsWith("Horizontal Line", StringComparison.Ordinal)
                && e.Element(Draw + "image") != null;
        }

        private HorizontalRule? RuleOf(XElement shape)
        {
            // Only an as-char custom shape or rectangle named 'Horizontal Line…', with no text and
            // a positive width and height, is a rule.
            if (shape.Name != Draw + "custom-shape" && shape.Name != Draw + "rect") return null;
            if (A(shape, Text + "anchor-type") != "as-char") return null;
            if (!(A(shape, Draw + "name") ?? "").StartsWith("Horizontal Line", StringComparison.Ordinal)) return null;
            if (shape.Value.Trim().Length > 0) return null;
            double h = Pt(A(shape, Svg + "height")) ?? 0, w = Pt(A(shape, Svg + "width")) ?? 0;
            if (h <= 0 || w <= 0) return null;
            var gp = GraphicProps(A(shape, Draw + "style-name"));
            // NoShade is true when the shape has no stroke. The fill colour is kept only when the
            // fill is not none and the colour is valid hex. ReadRuleAttributes can then overwrite
            // these from the private attributes.
            var rule = new HorizontalRule { Height = h, Width = w, Percent = 0, NoShade = A(gp, Draw + "stroke") == null || A(gp, Draw + "stroke") == "none" };
            if (A(gp, Draw + "fill") != "none" && (A(gp, Draw + "fill-color") ?? "").TrimStart('#') is { } fc
                && Rgb.IsHex(fc)) rule.Fill = Rgb.FromHex(fc);
            ReadRuleAttributes(shape, rule);
            return rule;
        }

        /// <summary>Restores the attributes TorsaLio wrote into its own namespace.</summary>
        private static void ReadRuleAttributes(XElement e, HorizontalRule rule)
        {
            // Without the private hr attribute, the rule stays as read from the shape. With it,
            // shading, percent, alignment, width and fill are all reset from the private
            // attributes; missing ones give null, left alignment or 0.
            if (A(e, Brarerex + "hr") is not { } hr) return;
            rule.NoShade = hr == "solid";
            rule.Percent = int.TryParse(A(e, Brarerex + "hr-percent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null;
            rule.Align = A(e, Brarerex + "hr-align") switch { "center" => Alignment.Center, "right" => Alignment.Right, _ => Alignment.Left };
            rule.Width = Pt(A(e, Brarerex + "hr-width")) ?? 0;
            string fill = (A(e, Brarerex + "hr-fill") ?? "").TrimStart('#');
            rule.Fill = fill is { Length: 6 } && Rgb.IsHex(fill) ? Rgb.FromHex(fill) : null;
        }

        /// <summary>The graphic-properties of a shape's style, by its draw:style-name, looked for up to two
        /// parents up.</summary>
        private XElement? GraphicProps(string? styleName)
        {
            // Looks at the style itself and at most two parents, in automatic styles first and
            // then named styles. An unknown name gives null.
            for (int guard = 0; guard < 3 && styleName is not null; guard++)
            {
                if (!_auto.TryGetValue(styleName, out var st) && !_named.TryGetValue(styleName, out st)) return null;
                var gp = st.Element(Style + "graphic-properties");
                if (gp is not null) return gp;
                styleName = A(st, Style + "parent-style-name");
            }
            return null;
        }

        private void NoteFrame(XElement frame)
        {
            // Only frames holding a text box are counted; a frame with neither a picture nor a
            // text box is dropped without a note.
            if (frame.Element(Draw + "text-box") is null) return;
            _textFrames++;
        }

        /// <summary>
        /// Walks the element's child nodes in order and appends runs to p. Spans and links recurse
        /// with a merged format, and any element not listed is read for the text inside it. fmt is
        /// passed down rather than changed, so a span's formatting ends where the span ends.
        /// </summary>
        private void ReadInlines(XElement e, Paragraph p, RunFormat fmt, string? link)
        {
            foreach (var node in e.Nodes())
            {
                switch (node)
                {
                    case XText t:
                    {
                        // Runs of spaces, tabs and line ends collapse to one space, so 'a', a
                        // newline and three spaces, then 'b' gives 'a b'. Leading space is dropped
                        // only at the start of the paragraph; spaces that must survive come from
                        // text:s.
                        string s = Regex.Replace(t.Value, @"[ \t\r\n]+", " ");
                        if (p.Runs.Count == 0 && s.StartsWith(' ')) s = s.TrimStart();
                        if (s.Length > 0) p.Runs.Add(Run.OfText(s, WithLink(fmt, link)));
                        break;
                    }
                    case XElement el when el.Name == Text + "span":
                        ReadInlines(el, p, fmt.MergedWith(ResolveTextStyle(A(el, Text + "style-name"))), link);
                        break;
                    case XElement el when el.Name == Text + "s":
                    {
                        // text:c gives the count: c='3' gives three spaces, while a missing,
                        // unparseable or zero count gives one.
                        int count = int.TryParse(A(el, Text + "c"), out var c) ? c : 1;
                        p.Runs.Add(Run.OfText(new string(' ', Math.Max(1, count)), WithLink(fmt, link)));
                        break;
                    }
                    case XElement el when el.Name == Text + "tab":
                        p.Runs.Add(Run.TabRun(WithLink(fmt, link)));
                        break;
                    // A break directly after a rule, or after a span holding nothing but a rule,
                    // is dropped because the rule already ends its line.
                    case XElement el when el.Name == Text + "line-break":
                    {
                        // A line break right after a horizontal rule is the rule's own line end.
                        if (el.PreviousNode is XElement prev
                            && (IsRule(prev) || (prev.Name == Text + "span" && prev.Elements().Count() == 1
                                                 && prev.Nodes().Count() == 1 && IsRule(prev.Elements().First()))))
                        { /* the rule is the break; no break of its own */ }
                        else p.Runs.Add(Run.LineBreakRun(WithLink(fmt, link), null));
                        break;
                    }
                    case XElement el when el.Name == Text + "change-start":
                        // Records where the insertion starts in this paragraph; CloseInsertion
                        // marks the runs from here on.
                        _openIns = (A(el, Text + "change-id") ?? "", p, p.Runs.Count);
                        break;
                    case XElement el when el.Name == Text + "change-end":
                        CloseInsertion(p);
                        break;
                    case XElement el when el.Name == Text + "change":
                        // A deletion change is replaced either by the deleted text as one run or
                        // by a mark on the paragraph.
                        ApplyDeletion(A(el, Text + "change-id"), p, WithLink(fmt, link));
                        break;
                    case XElement el when el.Name == Office + "annotation":
                        OpenAnnotation(el, p);
                        break;
                    case XElement el when el.Name == Office + "annotation-end":
                        CloseAnnotation(A(el, Office + "name"), p);
                        break;
                    case XElement el when el.Name == Text + "a":
                    {
                        string? href = A(el, Xlink + "href");
                        // An empty href keeps the enclosing link.
                        ReadInlines(el, p, fmt.MergedWith(ResolveTextStyle(A(el, Text + "style-name"))), href is { Length: > 0 } ? href : link);
                        break;
                    }
                    // A shape that RuleOf accepts becomes a rule run. A plain line break just
                    // before it is removed so that it does not print a blank row.
                    case XElement el when (el.Name == Draw + "custom-shape" || el.Name == Draw + "rect") && RuleOf(el) is { } rule:
                    {
                        // LibreOffice closes a picture line with an empty line break; that
                        // break is the rule's, and would otherwise print as a blank row.
                        if (p.Runs.Count > 0 && p.Runs[^1] is { Kind: RunKind.LineBreak, Rule: null })
                            p.Runs.RemoveAt(p.Runs.Count - 1);
                        p.Runs.Add(Run.RuleRun(rule, fmt));
                        break;
                    }
                    case XElement el when el.Name == Draw + "custom-shape" || el.Name == Draw + "rect":
                        AttachFrame(el, p, band: false);
                        break;
                    case XElement el when el.Name == Draw + "frame":
                        // A floating frame is attached to this paragraph. An in-flow frame named
                        // as a horizontal line and holding exactly one picture becomes a bitmap
                        // rule. That rule keeps the picture's size and resets shading, percent and
                        // fill after the private attributes are read.
                        if (IsFloating(el)) AttachFrame(el, p, band: false);
                        else if ((A(el, Draw + "name") ?? "").StartsWith("Horizontal Line", StringComparison.Ordinal)
                                 && ImageRuns(el).ToList() is [{ Image: { } ri }])
                        {
                            var bitmapRule = new HorizontalRule { Image = ri, Height = ri.HeightPt, Width = ri.WidthPt, Percent = 0 };
                            ReadRuleAttributes(el, bitmapRule);
                            bitmapRule.Percent = 0; bitmapRule.Width = ri.WidthPt; bitmapRule.NoShade = false; bitmapRule.Fill = null;
                            ri.Decorative = true;
                            if (p.Runs.Count > 0 && p.Runs[^1] is { Kind: RunKind.LineBreak, Rule: null })
                                p.Runs.RemoveAt(p.Runs.Count - 1);
                            p.Runs.Add(Run.RuleRun(bitmapRule, fmt));
                        }
                        else
                        {
                            // A box anchored like a character takes the place of one.
                            int before = p.Runs.Count;
                            foreach (var r in ImageRuns(el)) p.Runs.Add(r);
                            if (p.Runs.Count == before) NoteFrame(el);
                        }
                        break;
                    case XElement el when el.Name == Text + "placeholder":
                        // A placeholder adds no text; it is only counted for the closing note.
                        _placeholders++;
                        break;
                    // A running date or time: the last value it was shown with, which is what a stored file holds;
                    // one that has none is today's, in the invariant pattern.
                    case XElement el when el.Name == Text + "date" || el.Name == Text + "time":
                        // The shown value is used when there is one. An empty date or time element
                        // prints the current day or time in the invariant culture, so its text can
                        // differ from one read to the next.
                        p.Runs.Add(Run.OfText(el.Value.Trim() is { Length: > 0 } shown ? shown
                            : (el.Name == Text + "date"
                                ? DateTime.Today.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture)
                                : DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture)),
                            WithLink(fmt, link)));
                        break;
                    // A text field is taken as it was shown.
                    case XElement el when el.Name.Namespace == Text && CachedTextFields.Contains(el.Name.LocalName)
                                          && el.Value.Length > 0:
                        p.Runs.Add(Run.OfText(el.Value, WithLink(fmt, link)));
                        break;
                    case XElement el when el.Name == Text + "page-number":
                        p.Runs.Add(Run.FieldRun(FieldKind.Page, fmt));
                        break;
                    case XElement el when el.Name == Text + "page-count":
                        p.Runs.Add(Run.FieldRun(FieldKind.NumPages, fmt));
                        break;
                    case XElement el when el.Name == Text + "toc-mark" || el.Name == Text + "toc-mark-start":
                    {
                        string? s = A(el, Text + "string-value");
                        if (s is { Length: > 0 })
                        {
                            // A mark needs a non-empty string-value. Its level defaults to 1, and
                            // its flag to C unless the private flag is written.
                            int lv = int.TryParse(A(el, Text + "outline-level"), out var l0) ? l0 : 1;
                            p.TcEntries.Add(new TcEntry { Text = s, Level = lv,
                                Flag = A(el, Brarerex + "flag") ?? "C" });
                        }
                        break;
                    }
                    case XElement el when el.Name == Text + "note":
                    {
                        // A footnote or endnote body is read in band mode. An empty note gets one
                        // paragraph, and paragraphs that are unstyled or Normal take the note text
                        // style.
                        var nd = new Footnote { IsEndnote = A(el, Text + "note-class") == "endnote" };
                        var body = el.Element(Text + "note-body");
                        if (body != null) ReadBody(body, nd.Paragraphs, new BodyState(), null, band: true);
                        string fnstyle = nd.IsEndnote ? "EndnoteText" : "FootnoteText";
                        if (nd.Paragraphs.Count == 0) nd.Paragraphs.Add(new Paragraph { StyleId = fnstyle });
                        foreach (var fp in nd.Paragraphs)
                            if (fp.StyleId == null || fp.StyleId == "Normal") fp.StyleId = fnstyle;
                        var first = nd.Paragraphs[0];
                        // The note's first paragraph starts with a superscript reference mark and
                        // one space, unless its text already starts with a space. The body gets a
                        // reference run in the surrounding format, raised to superscript.
                        if (!first.Text.StartsWith(' ')) first.Runs.Insert(0, Run.OfText(" ", null));
                        first.Runs.Insert(0, Run.FootnoteRefRun(null, new RunFormat { Vertical = VerticalPosition.Superscript }));
                        var refFmt = fmt.Clone();
                        refFmt.Vertical = VerticalPosition.Superscript;
                        p.Runs.Add(Run.FootnoteRefRun(nd, refFmt));
                        break;
                    }
                    case XElement el when el.Name == Text + "bookmark-start" || el.Name == Text + "bookmark":
                    {
                        if (A(el, Text + "name") is { } bm)
                        {
                            (p.Bookmarks ??= new()).Add(new BookmarkMark { Name = bm, Offset = p.Length, IsStart = true });
                            // A collapsed text:bookmark yields a start and an end at the same
                            // offset, the paragraph's length at the point where it is met.
                            if (el.Name == Text + "bookmark")
                                p.Bookmarks!.Add(new BookmarkMark { Name = bm, Offset = p.Length, IsStart = false });
                        }
                        break;
                    }
                    case XElement el when el.Name == Text + "bookmark-end":
                    {
                        if (A(el, Text + "name") is { } bm)
                            (p.Bookmarks ??= new()).Add(new BookmarkMark { Name = bm, Offset = p.Length, IsStart = false });
                        break;
                    }
                    // The cited passage is LibreOffice's mark, which has no pairing across paragraphs: the tag's
                    // record is noted when the mark opens, and the field covers what the pair encloses.
                    case XElement el when el.Name == Text + "reference-mark-start"
                                       && A(el, Text + "name") is { } rn && rn.StartsWith("ZOTERO_ITEM", StringComparison.Ordinal):
                        if (Citations.ZoteroForm.Read(rn, Citations.CslLibrary.LcidOf(_doc.Info.Language)) is
                                (var instruction, var refs))
                        {
                            // The mark's name is parsed for the field instruction and the cited
                            // items, and the first record for each item id is kept. A name that
                            // does not parse leaves the mark ignored.
                            foreach (var r in refs) _citeItems.TryAdd(r.Id, r);
                            _openCites[rn] = (p, p.Runs.Count,
                                new FieldSpan { Instruction = instruction });
                            _sawCitations = true;
                        }
                        break;
                    case XElement el when el.Name == Text + "reference-mark-end"
                                       && A(el, Text + "name") is { } rn2 && _openCites.Remove(rn2, out var cite):
                    {
                        // An end whose start was in another paragraph is dropped from the open set
                        // but adds no field, because a field here does not cross paragraphs.
                        if (!ReferenceEquals(cite.p, p)) break;        // never opened on this paragraph
                        // Runs since the start join the field unless an inner field has already
                        // claimed them.
                        for (int i = cite.from; i < p.Runs.Count; i++)
                            p.Runs[i].InField ??= cite.span;
                        // With no runs between the marks, an empty text run carries the field and
                        // the span is flagged as having an empty result.
                        if (p.Runs.Count == cite.from)                 // a passage that printed nothing
                        {
                            var stand = Run.OfText("", null);
                            stand.InField = cite.span;
                            cite.span.EmptyResult = true;
                            p.Runs.Add(stand);
                        }
                        break;
                    }
                    // Marks with no text of their own.
                    case XElement el when el.Name == Text + "bookmark" || el.Name == Text + "bookmark-start"
                        || el.Name == Text + "bookmark-end" || el.Name == Text + "reference-mark"
                        || el.Name == Text + "reference-mark-start" || el.Name == Text + "reference-mark-end"
                        || el.Name == Text + "soft-page-break":
                        break;
                    // Anything else is read for the text inside it.
                    case XElement el:
                        ReadInlines(el, p, fmt, link);
                        break;
                }
            }
        }

        /// <summary>Records a tracked change by its id, done once before the body is read; what each kind means is
        /// settled when the runs it covers are seen.</summary>
        private void ReadTrackedChanges(XElement tc)
        {
            // Sets whether tracking is on from the track-changes attribute, then records each
            // changed region. A region's id is its text:id or, failing that, its xml:id.
            _doc.TrackChanges = A(tc, Text + "track-changes") == "true";
            foreach (var cr in tc.Elements(Text + "changed-region"))
            {
                string id = A(cr, Text + "id") ?? A(cr, "{http://www.w3.org/XML/1998/namespace}id") ?? "";
                var ins = cr.Element(Text + "insertion");
                var del = cr.Element(Text + "deletion");
                var shown = ins ?? del;
                // A region with neither an insertion nor a deletion is skipped.
                if (shown is null) continue;                       // a format change
                var info = (shown).Element(Office + "change-info");
                string au = info?.Element(Dc + "creator")?.Value ?? "";
                // The date is parsed in the invariant culture as local time; a missing or
                // unparseable date gives null.
                DateTime? date = DateTime.TryParse(info?.Element(Dc + "date")?.Value,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) ? d : null;
                var text = del is null ? new List<string>()
                    : del.Elements().Where(x => x.Name == Text + "p" || x.Name == Text + "h")
                         .Select(x => Regex.Replace(x.Value, @"\s+", " ")).ToList();
                // A region holding both kinds is recorded as an insertion.
                _changes[id] = (ins != null ? RevisionKind.Inserted : RevisionKind.Deleted, au, date, text);
            }
        }

        /// <summary>A run inserted between the start and end marks takes its author, and a paragraph mark
        /// inserted before the mark's close gets it.</summary>
        private void CloseInsertion(Paragraph p)
        {
            // Marks the runs from the change-start up to here as inserted, with the change's
            // author and date. An unknown id gives an empty author and no date.
            if (_openIns is not { } open) return;
            var (id, opened, from) = open;
            _openIns = null;
            var info = _changes.TryGetValue(id, out var c) ? c : default;
            var au = info.au ?? "";
            DateTime? date = info.date;

            void Mark(Paragraph q, int a, int z)
            {
                for (int i = a; i < z && i < q.Runs.Count; i++)
                { q.Runs[i].Revision = RevisionKind.Inserted; q.Runs[i].RevisionAuthor = au; q.Runs[i].RevisionDate = date; }
            }
            if (ReferenceEquals(opened, p)) Mark(p, from, p.Runs.Count);
            else
            {
                Mark(opened, from, opened.Runs.Count);
                // Every paragraph until this one is part of the insertion, named by its mark.
                int first = _seq.IndexOf(opened), last = _seq.IndexOf(p);
                // When the insertion spans paragraphs, these are marked: the opening paragraph's
                // mark, the runs and marks of every paragraph between in reading order, and all
                // runs of the closing paragraph. The closing paragraph's own mark is not marked.
                if (first >= 0) { opened.MarkRevision = RevisionKind.Inserted; opened.MarkRevisionAuthor = au; opened.MarkRevisionDate = date; }
                for (int i = first + 1; first >= 0 && i < last; i++)
                { Mark(_seq[i], 0, _seq[i].Runs.Count); _seq[i].MarkRevision = RevisionKind.Inserted; _seq[i].MarkRevisionAuthor = au; _seq[i].MarkRevisionDate = date; }
                Mark(p, 0, p.Runs.Count);
            }
        }

        /// <summary>A deleted passage is kept as a deleted run when there are words in it, and as a
        /// mark on the paragraph when it is all blank.</summary>
        private void ApplyDeletion(string? id, Paragraph p, RunFormat fmt)
        {
            if (id is null || !_changes.TryGetValue(id, out var c)) return;
            // A deletion whose recorded paragraphs are all blank, such as a removed empty line,
            // marks this paragraph's mark as deleted instead of adding a run. An unknown id does
            // nothing.
            if (c.text is { Count: > 0 } ps && ps.All(t => t.Trim().Length == 0))
            {
                p.MarkRevision = RevisionKind.Deleted; p.MarkRevisionAuthor = c.au; p.MarkRevisionDate = c.date;
                return;
            }
            // Deleted paragraphs run together into one passage.
            var text = string.Join(" ", c.text!.Where(t => t.Length > 0));
            // Deleted paragraphs are joined with single spaces and empty ones are skipped:
            // 'Hello', '' and 'world' give 'Hello world'.
            if (text.Length == 0) return;
            var run = Run.OfText(text, fmt);
            run.Revision = RevisionKind.Deleted; run.RevisionAuthor = c.au; run.RevisionDate = c.date;
            p.Runs.Add(run);
        }

        /// <summary>A review note covers the runs from where it opens to where it closes, which may be in a
        /// later paragraph.</summary>
        private void OpenAnnotation(XElement el, Paragraph p)
        {
            // An annotation without a name gets 'anon' plus the next comment count. No end mark
            // names it, so ResolveAnnotations later attaches it to a single run.
            string name = A(el, Office + "name") ?? $"anon{_doc.Comments.Count + 1}";
            var c = new Comment
            {
                Id = _doc.NextCommentId(),
                Author = el.Element(Dc + "creator")?.Value ?? "",
                Initials = el.Element(Meta + "creator-initials")?.Value ?? "",
                Date = DateTime.TryParse(el.Element(Dc + "date")?.Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var d) ? d : null,
                Done = A(el, Loext + "resolved") == "true",
            };
            // ODF allows the note's text to be split across paragraphs of its own; it belongs in one box here.
            c.Text = string.Join("\n", el.Elements(Text + "p").Select(x => Regex.Replace(x.Value, @"\s+", " ").Trim()));
            _doc.Comments.Add(c);
            _annotIds[name] = c.Id;
            // A reply names its parent by annotation name; the link is made after the body, when
            // every name is known.
            if (A(el, Loext + "parent-name") is { } parent) _pendingParents.Add((c, parent));
            _openAnnots[name] = (p, p.Runs.Count);
        }

        private void CloseAnnotation(string? name, Paragraph p)
        {
            // Names that were never opened, or were already closed, are ignored.
            if (name is null || !_openAnnots.TryGetValue(name, out var open) || !_annotIds.TryGetValue(name, out var id)) return;
            _openAnnots.Remove(name);

            void Mark(Paragraph q, int a, int z)
            {
                for (int i = a; i < z && i < q.Runs.Count; i++)
                {
                    var run = q.Runs[i];
                    var ids = run.CommentIds ??= new List<int>();
                    if (!ids.Contains(id)) ids.Add(id);
                }
            }

            if (ReferenceEquals(open.p, p)) { Mark(p, open.from, p.Runs.Count); return; }

            // The note stayed open into later paragraphs; every one of them it runs over is the note's.
            Mark(open.p, open.from, open.p.Runs.Count);
            // Otherwise the comment id goes on the tail of the opening paragraph, on every
            // paragraph between in reading order, and on all of the closing paragraph's runs.
            int first = _seq.IndexOf(open.p), last = _seq.IndexOf(p);
            for (int i = first + 1; first >= 0 && i < last; i++) Mark(_seq[i], 0, _seq[i].Runs.Count);
            Mark(p, 0, p.Runs.Count);
        }

        /// <summary>Once the body is read, every note's parent is settled by name.</summary>
        private void ResolveAnnotations()
        {
            // Parents are linked only when the named annotation exists. A note never closed is
            // attached to the single run where it opened, or to the last run if it opened at the
            // end; a note in an empty paragraph gets no run.
            foreach (var (c, parent) in _pendingParents)
                if (_annotIds.TryGetValue(parent, out var pid)) c.ParentId = pid;
            foreach (var (name, (p, from)) in _openAnnots)   // a note that was never closed
                if (_annotIds.TryGetValue(name, out var id) && p.Runs.Count > 0)
                {
                    int i = Math.Min(from, p.Runs.Count - 1);
                    var run = p.Runs[i];
                    var ids = run.CommentIds ??= new List<int>();
                    if (!ids.Contains(id)) ids.Add(id);
                }
            _openAnnots.Clear();
        }

        /// <summary>
        /// Clones the format only when a link applies, so runs outside links share the caller's
        /// format.
        /// </summary>
        private static RunFormat WithLink(RunFormat f, string? link)
        {
            if (link == null) return f;
            var c = f.Clone();
            c.Hyperlink = link;
            return c;
        }

        /// <summary>The images inside a draw:frame.</summary>
        private IEnumerable<Run> ImageRuns(XElement frame)
        {
            // An iterator: the image is read from the archive only when the result is enumerated.
            // An href is a path in the package with leading dots and slashes trimmed, and its
            // extension picks the content type, PNG for anything unknown. Otherwise embedded
            // base64 is decoded.
            var image = frame.Element(Draw + "image");
            if (image == null) yield break;

            byte[]? bytes = null;
            string contentType = "image/png";
            if (A(image, Xlink + "href") is { } href)
            {
                var entry = _zip.GetEntry(href.TrimStart('.', '/'));
                if (entry != null) { using var s = entry.Open(); using var ms = new MemoryStream(); s.CopyTo(ms); bytes = ms.ToArray(); }
                contentType = Path.GetExtension(href).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp",
                    ".tif" or ".tiff" => "image/tiff", _ => "image/png",
                };
            }
            else if (image.Element(Office + "binary-data") is { } b)
            {
                // Whitespace is removed before decoding; invalid base64 leaves no bytes.
                try { bytes = Convert.FromBase64String(Regex.Replace(b.Value, @"\s+", "")); } catch (FormatException) { }
            }
            // An image with no bytes adds a note and yields nothing.
            if (bytes == null) { Notes.Add(L.T("A picture in the file could not be read.")); yield break; }

            var img = new ImageData { Bytes = bytes, ContentType = contentType,
                Description = frame.Element(Svg + "desc")?.Value ?? frame.Element(Svg + "title")?.Value ?? "" };
            img.WidthPt = Pt(A(frame, Svg + "width")) ?? 0;
            img.HeightPt = Pt(A(frame, Svg + "height")) ?? 0;
            // Without a positive size on the frame, the pixel size is scaled at 0.75 points per
            // pixel, so 400 pixels give 300pt. When even that is unknown, the size is 240 by 180
            // points.
            if (img.WidthPt <= 0 || img.HeightPt <= 0)
            {
                var (pw, ph) = img.PixelSize();
                img.WidthPt = pw > 0 ? pw * 0.75 : 240;
                img.HeightPt = ph > 0 ? ph * 0.75 : 180;
            }
            yield return Run.ImageRun(img);
        }

        // -- lists ------------------------------------------------------------------

        private void ReadList(XElement list, List<Paragraph> target, BodyState state, ListContext? parent, bool band)
        {
            // A nested list without its own style name inherits its parent's list style element.
            string? styleName = A(list, Text + "style-name") ?? parent?.Style?.Attribute(Style + "name")?.Value;
            XElement? ls = styleName != null && _listStyles.TryGetValue(styleName, out var found) ? found : parent?.Style;

            // A list keeps its identity across its own nesting, and a following list LibreOffice marks with
            // text:continue-list carries the earlier one's counters on from where they stopped.
            int id;
            // Nested lists share the outer list's id. A top-level list reuses the id of the list
            // named by text:continue-list, or with continue-numbering the last id given to its
            // style; otherwise it takes a new id. A second list whose continue-list names the
            // first list's xml:id thus continues its counters.
            if (parent != null) id = parent.Id;
            else if (A(list, Text + "continue-list") is { } prev && _listIdByXmlId.TryGetValue(prev, out var pid)) id = pid;
            else if (A(list, Text + "continue-numbering") == "true" && styleName != null
                     && _lastListIdByStyle.TryGetValue(styleName, out var lid)) id = lid;
            else id = _nextListId++;
            // Only top-level lists are registered for later continuation, and the latest list of a
            // style replaces the earlier entry.
            if (parent == null)
            {
                if (A(list, "{http://www.w3.org/XML/1998/namespace}id") is { } xmlId) _listIdByXmlId[xmlId] = id;
                if (styleName != null) _lastListIdByStyle[styleName] = id;
            }
            int level = parent == null ? 0 : parent.Level + 1;

            // Each item or header gets its own context at this list's level. A header never gets a
            // label, and other children of the list are skipped.
            foreach (var item in list.Elements())
            {
                // An empty text:list-item is a real item: LibreOffice inserts one for each blank
                // line inside a list and keeps it, so it is an instance at that level.
                if (item.Name != Text + "list-item" && item.Name != Text + "list-header") continue;
                var ctx = new ListContext { Id = id, Level = level, Style = ls,
                    FirstInItem = item.Name == Text + "list-item" };
                ReadBody(item, target, state, ctx, band);
            }
        }

        private void ApplyList(Paragraph p, ListContext list)
        {
            // A level's label is held in text:list-level-style-number or -bullet.
            var def = LevelStyle(list.Style, list.Level + 1);
            // Level L+1 of the list style describes nesting level L. With no matching level, or no
            // list style, the paragraph is a bullet.
            bool isNumber = def?.Name == Text + "list-level-style-number";
            p.Format.List = isNumber ? ListKind.Number : ListKind.Bullet;
            p.Format.ListLevel = list.Level;
            p.Format.ListId = list.Id;
            if (isNumber)
            {
                // An empty num-format means no number; any unknown format is decimal.
                p.Format.ListNumberFormat = A(def!, Style + "num-format") switch
                {
                    "i" => NumberFormat.LowerRoman,
                    "I" => NumberFormat.UpperRoman,
                    "a" => NumberFormat.LowerLetter,
                    "A" => NumberFormat.UpperLetter,
                    "" => NumberFormat.None,
                    _ => NumberFormat.Decimal,
                };
                // The prefix defaults to empty and the suffix to '.', so level 0 gives '%1.', and
                // a '(' prefix with a ')' suffix at level 1 gives '(%2)'.
                string pre = A(def!, Style + "num-prefix") ?? "";
                string suf = A(def!, Style + "num-suffix") ?? ".";
                // The label: prefix, this level's text, suffix.
                p.Format.ListBulletText = $"{pre}%{list.Level + 1}{suf}";
            }
            else
            {
                // Bullet text defaults to '•'. The bullet's character style gives its size and
                // colour, and gives its font only for a glyph other than '•'.
                p.Format.ListBulletText = A(def!, Text + "bullet-char") ?? "•";
                if (A(def!, Text + "style-name") is { } bulletStyle)
                {
                    var run = ResolveTextStyle(bulletStyle);
                    if (run.FontSize is { } bulletSize) p.Format.ListBulletSize = bulletSize;
                    if (run.Color is { } bulletColor) p.Format.ListBulletColor = bulletColor;
                    // A symbol glyph carries its own typeface; a plain bullet keeps the paragraph's.
                    if (run.FontFamily is { Length: > 0 } fam && p.Format.ListBulletText != "•")
                        p.Format.ListBulletFont = fam;
                }
                // The level's own text properties, where it carries them, win over its character style.
                if (def?.Element(Style + "text-properties") is { } bbt)
                {
                    // The level's font-name sets the bullet font unless the private label-face
                    // attribute is present.
                    if (A(bbt, Style + "font-name") is { } bfn && A(bbt, Brarerex + "label-face") is null)
                        p.Format.ListBulletFont = _fonts.TryGetValue(bfn, out var bf) ? bf : bfn;
                    if (A(bbt, Fo + "color") is { } bcol && bcol.StartsWith('#') && bcol.Length == 7)
                        p.Format.ListBulletColor = Rgb.FromHex(bcol[1..]);
                    if (Pt(A(bbt, Fo + "font-size")) is { } bsz)
                        p.Format.ListBulletSize = bsz;
                }
            }
            var lp = def?.Element(Style + "list-level-properties")?.Element(Style + "list-level-label-alignment");
            var props = def?.Element(Style + "list-level-properties");
            // The left indent is the label-alignment margin-left, else space-before plus
            // min-label-width, else 36pt plus 18 per level. The first-line indent is text-indent,
            // else minus min-label-width, else -18. Level 1 with nothing written gives 54 and -18.
            double left = Pt(A(lp, Fo + "margin-left")) ?? (Pt(A(props, Text + "space-before")) is { } sb
                && Pt(A(props, Text + "min-label-width")) is { } lw ? sb + lw : 36 + 18 * list.Level);
            double first = Pt(A(lp, Fo + "text-indent")) ?? -(Pt(A(props, Text + "min-label-width")) ?? 18);
            // The item's own private indents, when ReadParagraph found them, override the level's.
            p.Format.LeftIndent = list.OwnLeft ?? left;
            p.Format.FirstLineIndent = list.OwnFirst ?? first;
            // The tab after the label goes to a stop of its own; with none given it is at the left indent.
            p.Format.ListTabStop = Pt(A(lp, Text + "list-tab-stop-position")) ?? left;
        }

        /// <summary>The text indent an item's own paragraphs fall back to when the list's level sets none.</summary>
        private double ListLeft(ListContext list)
            => Pt(A(LevelStyle(list.Style, list.Level + 1)?.Element(Style + "list-level-properties")?.Element(Style + "list-level-label-alignment"), Fo + "margin-left")) ?? 36 + 18 * list.Level;

        /// <summary>
        /// Finds the level by its text:level value; with no list style, or no such level, it
        /// returns null.
        /// </summary>
        private static XElement? LevelStyle(XElement? listStyle, int level)
        {
            if (listStyle == null) return null;
            return listStyle.Elements().FirstOrDefault(l =>
                A(l, Text + "level") == level.ToString(CultureInfo.InvariantCulture));
        }

        // -- tables -----------------------------------------------------------------

        private Table ReadTable(XElement te, BodyState state, bool band)
        {
            // Alignment and indent come only from the table's automatic style; an unknown
            // alignment is read as left.
            var table = new Table();
            if (A(te, TableNs + "style-name") is { } tsName && _auto.TryGetValue(tsName, out var ts))
            {
                var tp = ts.Element(Style + "table-properties");
                if (tp != null)
                {
                    table.Alignment = A(tp, TableNs + "align") switch
                    {
                        "center" => Alignment.Center, "right" => Alignment.Right, _ => Alignment.Left,
                    };
                    if (Pt(A(tp, Fo + "margin-left")) is { } ml) table.Indent = ml;
                }
            }

            var grid = new List<double?>();
            var grelative = new List<double?>();
            foreach (var gc in te.Descendants(TableNs + "table-column"))
            {
                // Each column element counts number-columns-repeated times, at least once. Its
                // width is the absolute column-width, and its relative width is rel-column-width
                // when positive.
                int repeated = int.TryParse(A(gc, TableNs + "number-columns-repeated"), out var rep) ? Math.Max(1, rep) : 1;
                double? w = null, rel = null;
                if (A(gc, TableNs + "style-name") is { } cn && _auto.TryGetValue(cn, out var cs)
                    && cs.Element(Style + "table-column-properties") is { } cp)
                {
                    w = Pt(A(cp, Style + "column-width"));
                    if (A(cp, Style + "rel-column-width") is { } rc
                        && double.TryParse(rc.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && r > 0)
                        rel = r;
                }
                for (int i = 0; i < repeated; i++) { grid.Add(w); grelative.Add(rel); }
            }
            // A column with no width of its own shares what the others leave over of the table's width, in
            // proportion to its relative width; a table with no width of its own takes its text area's.
            if (grid.Any(w => w == null))
            {
                // When any column lacks a width, the total is the table's style:width, unless the
                // table is aligned to margins, and otherwise the section's text width. A 468pt
                // total with one 100pt column and two unsized ones of rel 1 and 3 gives 92pt and
                // 276pt. Each unsized column gets at least 8pt.
                var tableProps = A(te, TableNs + "style-name") is { } tn && _auto.TryGetValue(tn, out var tst)
                    ? tst.Element(Style + "table-properties") : null;
                double total = (A(tableProps, TableNs + "align") == "margins" ? null : Pt(A(tableProps, Style + "width")))
                    ?? TextWidthOf(state.Master);
                double assigned = grid.Sum(w => w ?? 0);
                double rels = grelative.Where((rl, i) => grid[i] == null).Sum(rl => rl ?? 1);
                for (int i = 0; i < grid.Count; i++)
                    grid[i] ??= Math.Max(8, (total - assigned) * (grelative[i] ?? 1) / Math.Max(1, rels));
            }
            foreach (var w in grid) table.GridColumns.Add(w ?? 72);

            // Rows, counting the columns each row spans so covered cells can be matched to where they are.
            var rows = new List<(XElement el, bool header)>();
            foreach (var child in te.Elements())
            {
                if (child.Name == TableNs + "table-header-rows")
                    foreach (var r in child.Elements(TableNs + "table-row")) rows.Add((r, true));
                else if (child.Name == TableNs + "table-row") rows.Add((child, false));
                else if (child.Name == TableNs + "table-rows" || child.Name == TableNs + "table-row-group")
                    foreach (var r in child.Elements(TableNs + "table-row")) rows.Add((r, false));
            }

            // Counts, per grid column, how many rows below still belong to a cell that spans
            // downwards.
            var restart = new Dictionary<int, int>();      // grid column -> rows still covered
            foreach (var (rowEl, header) in rows)
            {
                var row = new TableRow { IsHeader = header };
                if (A(rowEl, TableNs + "style-name") is { } rs && _auto.TryGetValue(rs, out var rst) && rst.Element(Style + "table-row-properties") is { } trp)
                {
                    if (Pt(A(trp, Style + "min-row-height")) is { } mh) { row.Height = mh; row.ExactHeight = false; }
                    else if (Pt(A(trp, Style + "row-height")) is { } eh) { row.Height = eh; row.ExactHeight = true; }
                    if (A(trp, Fo + "keep-together") == "always") row.CantSplit = true;
                }
                int col = 0;
                foreach (var ce in rowEl.Elements())
                {
                    if (ce.Name == TableNs + "covered-table-cell")
                    {
                        // A covered cell is the grid space of a spanned cell.
                        int repeated = int.TryParse(A(ce, TableNs + "number-columns-repeated"), out var cr0) ? Math.Max(1, cr0) : 1;
                        for (int i = 0; i < repeated; i++)
                        {
                            // A covered cell in a column that a row span still holds becomes a
                            // continuing merged cell. Covered cells left by a horizontal span only
                            // advance the column.
                            if (restart.TryGetValue(col, out int left) && left > 0)
                            {
                                // The column is taken up by a merged cell from above; this row
                                // must still carry a cell there or the rows stop lining up.
                                var filled = new TableCell { VMerge = VerticalMerge.Continue };
                                filled.Paragraphs.Add(new Paragraph());
                                row.Cells.Add(filled);
                                restart[col] = left - 1;
                            }
                            col++;
                        }
                        continue;
                    }
                    if (ce.Name != TableNs + "table-cell") continue;
                    var cell = new TableCell();
                    cell.GridSpan = int.TryParse(A(ce, TableNs + "number-columns-spanned"), out var gs) ? Math.Max(1, gs) : 1;
                    // A row span over 1 starts a vertical merge and reserves the next rsp-1 rows
                    // of this column.
                    int rsp = int.TryParse(A(ce, TableNs + "number-rows-spanned"), out var r) ? r : 1;
                    if (rsp > 1) { cell.VMerge = VerticalMerge.Restart; restart[col] = rsp - 1; }

                    if (A(ce, TableNs + "style-name") is { } cs && _auto.TryGetValue(cs, out var cst))
                        ApplyCellStyle(cst.Element(Style + "table-cell-properties"), cell);

                    // Cell content is read with its own state. A table at the end of the cell gets
                    // a host paragraph, and an empty cell gets one empty paragraph.
                    var inner = new BodyState();
                    ReadBody(ce, cell.Paragraphs, inner, null, band);
                    if (inner.PendingTable is { } innerTable)
                    {
                        var host = new Paragraph();
                        host.TableBefore = innerTable;
                        cell.Paragraphs.Add(host);
                    }
                    if (cell.Paragraphs.Count == 0) cell.Paragraphs.Add(new Paragraph());
                    row.Cells.Add(cell);
                    // The columns it spans past its first are counted by the covered cells that follow it.
                    col++;
                }
                table.Rows.Add(row);
            }

            // A table without column elements gets equal columns sharing 468pt across its widest
            // row, spans included.
            if (table.GridColumns.Count == 0)
            {
                int cols = table.Rows.Count > 0 ? table.Rows.Max(r => r.Cells.Sum(c => c.GridSpan)) : 1;
                for (int i = 0; i < cols; i++) table.GridColumns.Add(468.0 / Math.Max(1, cols));
            }
            return table;
        }

        private static void ApplyCellStyle(XElement? cp, TableCell cell)
        {
            // Sets shading, padding, vertical alignment and borders from the cell's
            // table-cell-properties; a cell without them keeps its defaults.
            if (cp == null) return;
            if (A(cp, Fo + "background-color") is { } bg && bg.StartsWith('#') && bg.Length == 7)
                cell.Shading = Rgb.FromHex(bg[1..]);
            // Each side's padding falls back to the shared padding, and then to null.
            var padding = Pt(A(cp, Fo + "padding"));
            cell.MarginTop = Pt(A(cp, Fo + "padding-top")) ?? padding;
            cell.MarginBottom = Pt(A(cp, Fo + "padding-bottom")) ?? padding;
            cell.MarginLeft = Pt(A(cp, Fo + "padding-left")) ?? padding;
            cell.MarginRight = Pt(A(cp, Fo + "padding-right")) ?? padding;
            cell.VAlign = A(cp, Style + "vertical-align") switch
            {
                "middle" => VerticalAlignment.Center, "bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Top,
            };
            // Each side's own border, or the one for all sides.
            string? allAround = A(cp, Fo + "border");
            cell.BorderTop = CellBorder(A(cp, Fo + "border-top") ?? allAround);
            cell.BorderBottom = CellBorder(A(cp, Fo + "border-bottom") ?? allAround);
            cell.BorderLeft = CellBorder(A(cp, Fo + "border-left") ?? allAround);
            cell.BorderRight = CellBorder(A(cp, Fo + "border-right") ?? allAround);
        }

        /// <summary>Text fields whose shown value is read as text.</summary>
        private static readonly HashSet<string> CachedTextFields = new(StringComparer.Ordinal)
        {
            "title", "subject", "description", "keywords", "author-name", "author-initials", "creator",
            "initial-creator", "file-name", "chapter", "sender-firstname", "sender-lastname", "sender-initials",
            "sender-company", "sender-phone-private", "sender-phone-work", "sender-fax", "sender-email",
            "sender-street", "sender-city", "sender-postal-code", "sender-country", "sender-state-or-province",
            "sender-position", "sender-title", "user-field-get", "user-field-input", "variable-get", "variable-set",
            "variable-input", "sequence", "sequence-ref", "bookmark-ref", "reference-ref", "note-ref",
            "conditional-text", "hidden-text", "text-input", "expression", "page-variable-get", "database-display",
            "sheet-name", "template-name", "print-date", "print-time", "creation-date", "creation-time",
            "modification-date", "modification-time", "editing-cycles", "editing-duration", "word-count",
            "character-count", "paragraph-count", "table-count", "image-count", "object-count", "page-continuation",
            "measure",
        };

        // -- tables of contents ------------------------------------------------------

        /// <summary>Reads a LibreOffice table-of-content as a TOC field on a paragraph of its own; null when it
        /// cannot be one.</summary>
        private Paragraph? ReadToc(XElement toc, BodyState state)
        {
            // The entry-template levels give the lowest level collected. The source's own
            // outline-level, when it parses, gives the highest; otherwise the highest template
            // level, or 3.
            var src = toc.Element(Text + "table-of-content-source");
            var levels = src?.Elements(Text + "table-of-content-entry-template")
                .Select(t => int.TryParse(A(t, Text + "outline-level"), out var l) ? l : 0)
                .Where(l => l > 0).ToList() ?? new List<int>();
            // outline-level itself is how many heading levels the TOC collects; the entry templates are its layout.
            int maxLevel = int.TryParse(A(src, Text + "outline-level"), out var lv) ? lv
                : levels.Count > 0 ? levels.Max() : 3;
            int minLevel = levels.Count > 0 ? levels.Min() : 1;

            bool fromMarks = A(src, Text + "use-index-marks") == "true";
            bool fromOutline = A(src, Text + "use-outline-level") != "false";
            bool marked = fromMarks && !fromOutline;
            string? flag = A(src, Brarerex + "flag");
            // Only an outline TOC, or a marks-only TOC carrying the private flag, can become a
            // field. Otherwise null lets ReadBody read the paragraphs it shows.
            if ((marked && flag == null) || (!marked && !fromOutline)) return null;

            var spec = new TocFieldSpec
            {
                OutlineFrom = Math.Clamp(minLevel, 1, 9),
                OutlineTo = Math.Clamp(maxLevel, 1, 9),
                Flag = marked ? flag : null,
                Instruction = marked ? $"TOC \\f {flag}" : "TOC \\o",
            };
            var host = new Paragraph { TocField = spec };
            // Keep the paragraph the template borrowed its look from.
            if (toc.Element(Text + "index-body")?.Elements(Text + "p").FirstOrDefault() is { } p0
                && A(p0, Text + "style-name") is { } name)
            {
                // The host takes the style and the format of the first shown entry paragraph.
                var (sid, fmt, _, _, _) = ResolveParagraphStyle(name);
                host.StyleId = sid;
                host.Format = fmt;
            }
            return host;
        }

        // -- helpers ---------------------------------------------------------------

        private static string? A(XElement? e, XName name) => e?.Attribute(name)?.Value;

        /// <summary>An ODF length -> points.</summary>
        public static double? Pt(string? v)
        {
            // Trailing letters and '%' are split off as the unit: '1in' gives 72, '2.54cm' 72 and
            // '10px' 7.5, a bare number is taken as points, and a percentage or unknown unit gives
            // null.
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            int i = v.Length;
            while (i > 0 && (char.IsLetter(v[i - 1]) || v[i - 1] == '%')) i--;
            string unit = v[i..].ToLowerInvariant();
            if (!double.TryParse(v[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return null;
            return unit switch
            {
                "pt" or "" => n, "in" => n * 72, "cm" => n * 72 / 2.54, "mm" => n * 72 / 25.4,
                "px" => n * 0.75, "pc" => n * 12, "%" => null,
                _ => null,
            };
        }

        /// <summary>An ODF border spec ("0.74pt solid #000000") as a cell border rule; none for "none", and null
        /// when there is no spec.</summary>
        internal static BorderRule? CellBorder(string? spec)
        {
            // A missing width means 0.5pt, and a missing colour means black, so '1pt solid
            // #ff0000' gives a 1pt red line.
            if (spec == null) return null;
            if (spec.Trim() == "none") return BorderRule.None;
            var parts = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double width = Pt(parts.FirstOrDefault()) ?? 0.5;
            string? color = parts.FirstOrDefault(x => x.StartsWith('#') && x.Length == 7);
            return new BorderRule(width, color == null ? Rgb.Black : Rgb.FromHex(color[1..]));
        }

        /// <summary>Where the body reading stands: the section being read and a table waiting for its host.</summary>
        private sealed class BodyState
        {
            /// <summary>
            /// Master, Start and PageNumber describe the section being read. PendingTable waits for
            /// its host, LastBodyParagraph is where a section change closes the previous section,
            /// and First stays true until a body paragraph is read.
            /// </summary>
            public string? Master;
            public SectionStart Start;
            public int? PageNumber;
            public Table? PendingTable;
            public Paragraph? LastBodyParagraph;
            public bool First = true;
        }

        /// <summary>The list an item is read in.</summary>
        private sealed class ListContext
        {
            /// <summary>
            /// Id and Level place the item, and Style is its list-style element. FirstInItem marks
            /// an item's first paragraph, and OwnLeft and OwnFirst are the item's private indents.
            /// </summary>
            public int Id;
            public int Level;
            public XElement? Style;
            public bool FirstInItem;
            public double? OwnLeft;
            public double? OwnFirst;
        }
    }
}
