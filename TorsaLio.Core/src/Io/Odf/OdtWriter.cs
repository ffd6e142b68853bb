/*
 * Writes a Document as an OpenDocument Text package: a zip holding content.xml, styles.xml,
 * meta.xml, the pictures and a manifest. Write walks each section's paragraph range in order and
 * hands tables and paragraphs to a single Writer. The Writer builds body elements and, as it goes,
 * collects deduplicated automatic styles, list styles, images to store, one master entry per
 * section and the report's counts and notes. Only after the whole body is built are those
 * collections serialized into the package, so the walk must finish before AutomaticStyles, Styles,
 * Images and the report counts are read. The package is written to a temporary file and then moved
 * onto the target path.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Io.Odf;

/// <summary>What an ODT export wrote, and what of the document it could not carry.</summary>
public sealed class OdtReport
{
    /// <summary>
    /// Raised once per ParagraphOf call, so paragraphs inside table cells count, while page-break
    /// paragraphs, note paragraphs and header or footer paragraphs do not; meta.xml states this
    /// value as the paragraph count.
    /// </summary>
    public int Paragraphs { get; set; }
    /// <summary>
    /// Raised for nested tables too, and also used to name each table Table1, Table2 and so on in
    /// the order they are written.
    /// </summary>
    public int Tables { get; set; }
    /// <summary>
    /// Raised for every placement, so one image object used three times counts three times but is
    /// stored once.
    /// </summary>
    public int Pictures { get; set; }
    /// <summary>
    /// Set from the number of sections Write walks, which equals the number of master pages
    /// styles.xml gets.
    /// </summary>
    public int Sections { get; set; }
    /// <summary>What the file leaves out, each said once.</summary>
    public List<string> Notes { get; } = new();
}

/// <summary>
/// Writes a document as OpenDocument Text (.odt): its paragraphs with their resolved paragraph and
/// character formats as automatic styles, headings as outline headings, tables, inline and floating
/// pictures, foot- and endnotes, and one page layout and master page per section (size, margins,
/// columns, the default header and footer). The layout gives the page count the metadata states.
/// </summary>
public static class OdtWriter
{
    /// <summary>
    /// The prefixed namespaces the XML parts use; Namespaces() declares them on content.xml,
    /// styles.xml and meta.xml, while the manifest declares only its own.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Meta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

    /// <summary>
    /// The layout is read only for meta.xml's page count; without one the count is written as 0.
    /// </summary>
    public static OdtReport Write(Document doc, string path, DocumentLayout? layout = null)
    {
        // One Writer serves the whole export, so style, table, note and picture names stay unique
        // across sections and nested content.
        var w = new Writer(doc);
        var body = new XElement(Office + "text");
        var sections = doc.Sections().ToList();
        w.Report.Sections = sections.Count;
        // The open text:list elements of the body by level, shared across sections; a table or a
        // non-list paragraph empties it so the next list item opens a fresh list.
        var lists = new List<XElement>();
        for (int s = 0; s < sections.Count; s++)
        {
            // Paragraphs first up to but not including end belong to section s.
            var (props, first, end) = sections[s];
            // Master s is later written as page layout PL(s+1) and master page MP(s+1), matching
            // the name passed below.
            w.Masters.Add(props);
            for (int i = first; i < end; i++)
            {
                var p = doc.Paragraphs[i];
                // A table is written ahead of the paragraph it stands before, and any open list is
                // closed first so items after the table do not nest into a list that precedes it.
                if (p.TableBefore is { } table) { lists.Clear(); body.Add(w.TableOf(table)); }
                // A page break paragraph becomes a break before the paragraph after it.
                if (p.IsPageBreak) { w.BreakPending = true; continue; }
                // Only the section's first paragraph names its master page; that name lands in the
                // paragraph's automatic style, which is how ODF starts the section's page layout
                // there.
                w.Place(body, lists, p, w.ParagraphOf(p, i == first ? "MP" + (s + 1) : null));
            }
        }
        // Comments are not written; the report says so once.
        if (doc.Comments.Count > 0) w.Note(L10n.L.T("comments"));

        // GetFullPath makes a relative path absolute; GetDirectoryName gives null or empty for a
        // root, and then no folder is created.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Any exception before the move leaves an existing file at path as it was, since
        // everything is written to the .tmp file first.
        string temp = path + ".tmp";
        using (var zip = new ZipArchive(File.Create(temp), ZipArchiveMode.Create))
        {
            // The mimetype comes first and uncompressed, so a reader can tell the type from the
            // file's first bytes.
            var mime = zip.CreateEntry("mimetype", CompressionLevel.NoCompression);
            // The type string is written as ASCII bytes with no byte order mark and no line end.
            using (var s = mime.Open()) s.Write(Encoding.ASCII.GetBytes("application/vnd.oasis.opendocument.text"));
            // AutomaticStyles is read here, after the walk, because ParagraphOf, TextStyle,
            // ListStyle and TableOf add to it while the body is built.
            Save(zip, "content.xml", new XElement(Office + "document-content", Namespaces(), new XAttribute(Office + "version", "1.3"),
                new XElement(Office + "automatic-styles", w.AutomaticStyles()),
                new XElement(Office + "body", body)));
            // Styles also builds the master pages from the sections collected during the walk, and
            // may add report notes.
            Save(zip, "styles.xml", w.Styles());
            Save(zip, "meta.xml", new XElement(Office + "document-meta", Namespaces(), new XAttribute(Office + "version", "1.3"),
                new XElement(Office + "meta",
                    new XElement(Meta + "generator", "TorsaLio"),
                    new XElement(Dc + "title", doc.Info.Title),
                    new XElement(Dc + "creator", doc.Info.Author),
                    new XElement(Dc + "subject", doc.Info.Subject),
                    new XElement(Meta + "keyword", doc.Info.Keywords),
                    new XElement(Dc + "language", doc.Info.Language ?? ""),
                    new XElement(Meta + "document-statistic",
                        new XAttribute(Meta + "page-count", layout?.PageCount ?? 0),
                        new XAttribute(Meta + "paragraph-count", w.Report.Paragraphs),
                        new XAttribute(Meta + "table-count", w.Report.Tables),
                        new XAttribute(Meta + "image-count", w.Report.Pictures)))));
            // The "/" entry states the package's own media type; each part written into the zip
            // needs an entry here.
            var entries = new List<XElement>
            {
                FileEntry("/", "application/vnd.oasis.opendocument.text"),
                FileEntry("content.xml", "text/xml"), FileEntry("styles.xml", "text/xml"), FileEntry("meta.xml", "text/xml"),
            };
            // Each distinct image object appears once in Images, in first-use order, under the
            // name its frames link to.
            foreach (var (image, name) in w.Images)
            {
                var e = zip.CreateEntry(name, CompressionLevel.NoCompression);
                using (var s = e.Open()) s.Write(image.Bytes);
                entries.Add(FileEntry(name, image.ContentType));
            }
            Save(zip, "META-INF/manifest.xml", new XElement(Manifest + "manifest",
                new XAttribute(XNamespace.Xmlns + "manifest", Manifest), new XAttribute(Manifest + "version", "1.3"), entries));
        }
        // Replaces any file already at path.
        File.Move(temp, path, overwrite: true);
        return w.Report;
    }

    private static XElement FileEntry(string path, string type) =>
        new(Manifest + "file-entry", new XAttribute(Manifest + "full-path", path), new XAttribute(Manifest + "media-type", type));

    /// <summary>
    /// Returned as attributes so each root element declares the prefixes and the serializer writes
    /// them instead of generated ones.
    /// </summary>
    private static IEnumerable<XAttribute> Namespaces() => new[]
    {
        new XAttribute(XNamespace.Xmlns + "office", Office), new XAttribute(XNamespace.Xmlns + "style", Style),
        new XAttribute(XNamespace.Xmlns + "text", Text), new XAttribute(XNamespace.Xmlns + "table", Table),
        new XAttribute(XNamespace.Xmlns + "draw", Draw), new XAttribute(XNamespace.Xmlns + "fo", Fo),
        new XAttribute(XNamespace.Xmlns + "xlink", XLink), new XAttribute(XNamespace.Xmlns + "dc", Dc),
        new XAttribute(XNamespace.Xmlns + "meta", Meta), new XAttribute(XNamespace.Xmlns + "svg", Svg),
    };

    private static void Save(ZipArchive zip, string name, XElement root)
    {
        // Each part gets its own entry, compressed, unlike the mimetype and picture entries.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var s = entry.Open();
        // UTF-8 without a byte order mark, as ODF packages are usually written.
        using var w = System.Xml.XmlWriter.Create(s, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(w);
    }

    /// <summary>
    /// At most three decimals with an invariant decimal point: 36 gives "36pt", 12.5 gives
    /// "12.5pt", 1/3 gives "0.333pt".
    /// </summary>
    private static string Pt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// Prefixes '#' to the colour's hex form, lowercased.
    /// </summary>
    private static string Color(Rgb c) => "#" + c.ToHex().ToLowerInvariant();

    /// <summary>One export's state: the automatic styles met so far (each distinct format once),
    /// the pictures to store, and the report.</summary>
    private sealed class Writer(Document doc)
    {
        public OdtReport Report { get; } = new();
        /// <summary>
        /// One entry per section in section order; the index i becomes PL(i+1) and MP(i+1) in
        /// Styles.
        /// </summary>
        public List<SectionProperties> Masters { get; } = new();
        public List<(ImageData Image, string Name)> Images { get; } = new();
        /// <summary>
        /// Set by a page-break paragraph or by a page or column break run; the next ParagraphOf
        /// gives its paragraph a page break before and clears it, so a column break is written as a
        /// page break.
        /// </summary>
        public bool BreakPending;
        /// <summary>
        /// Key is the serialized paragraph properties plus "|" and the master name; value is the
        /// automatic style name P1, P2, and so on.
        /// </summary>
        private readonly Dictionary<string, string> _paraStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Key is the serialized text properties; value is the automatic style name T1, T2, and so
        /// on.
        /// </summary>
        private readonly Dictionary<string, string> _textStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Every automatic style for content.xml in creation order: paragraph, text, list,
        /// table-column and cell-shading styles.
        /// </summary>
        private readonly List<XElement> _automatic = new();
        /// <summary>
        /// Compared by reference, so the same ImageData object is stored once, while two separate
        /// objects with equal bytes are stored twice.
        /// </summary>
        private readonly Dictionary<ImageData, string> _imageNames = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// List ids already written with xml:id; a later list with the same id continues it
        /// instead.
        /// </summary>
        private readonly HashSet<string> _listIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Running note count across footnotes and endnotes, used for note ids and default
        /// citations.
        /// </summary>
        private int _notes;

        public void Note(string what)
        {
            // Each text is kept once, in the order first met.
            if (!Report.Notes.Contains(what)) Report.Notes.Add(what);
        }

        /// <summary>
        /// Builds the paragraph element from the resolved format; the caller puts it into a
        /// container with Place.
        /// </summary>
        public XElement ParagraphOf(Paragraph p, string? master)
        {
            Report.Paragraphs++;
            var f = doc.ResolvedParagraphFormat(p).Resolve();
            // A pending break and a format's page break before both give break-before page, and
            // the pending flag is consumed here.
            bool breakBefore = BreakPending || f.PageBreakBefore;
            BreakPending = false;
            // Outline levels 1 to 9 from the paragraph's style make it a heading; 0 or anything
            // outside that range gives a plain text:p.
            int level = doc.Styles.OutlineLevel(p.StyleId);
            var e = level is > 0 and < 10
                ? new XElement(Text + "h", new XAttribute(Text + "outline-level", level))
                : new XElement(Text + "p");
            e.Add(new XAttribute(Text + "style-name", ParagraphStyle(f, master, breakBefore)));
            // Frames are written before the runs, anchored to the paragraph; frames without an
            // image are dropped and noted once.
            if (p.Frames.Count > 0)
                foreach (var frame in p.Frames)
                {
                    if (frame.Image is { } image) e.Add(Picture(image, frame.Width, frame.Height, "paragraph"));
                    else Note(L10n.L.T("text boxes"));
                }
            AddRuns(e, p, p.Runs);
            return e;
        }

        /// <summary>Adds a paragraph to its container; a list item goes into a text:list, nested one
        /// list per level. <paramref name="lists"/> holds the container's open lists by level.</summary>
        public void Place(XElement container, List<XElement> lists, Paragraph p, XElement e)
        {
            // A paragraph that is not a list item closes all open lists of this container.
            var f = doc.ResolvedParagraphFormat(p).Resolve();
            if (f.List == ListKind.None) { lists.Clear(); container.Add(e); return; }
            // Clamping to 0..9 fits the ten levels of the list styles, with level 0 written as ODF
            // level 1.
            int level = Math.Clamp(f.ListLevel, 0, 9);
            string style = ListStyle(f.List);
            // A paragraph without a list id shares the id "list0".
            string id = "list" + (f.ListId ?? 0);
            // Another list, or another kind of label, starts a list of its own.
            if (lists.Count > 0 && ((string?)lists[0].Attribute(Text + "style-name") != style || lists[0].Annotation<string>() != id))
                lists.Clear();
            // Going back to a shallower level drops the deeper lists so the item lands at its own
            // level.
            if (lists.Count > level + 1) lists.RemoveRange(level + 1, lists.Count - level - 1);
            // For example, with no open list and level 2, this makes three lists: one added to the
            // container, one inside a new item of the first and one inside a new item of the
            // second; the item then goes into lists[2].
            while (lists.Count <= level)
            {
                var list = new XElement(Text + "list");
                if (lists.Count == 0)
                {
                    list.Add(new XAttribute(Text + "style-name", style));
                    list.AddAnnotation(id);
                    // A list interrupted by another carries its numbering on from where it stopped.
                    list.Add(_listIds.Add(id) ? new XAttribute(XNamespace.Xml + "id", id) : new XAttribute(Text + "continue-list", id));
                    container.Add(list);
                }
                else
                {
                    // A deeper level stands inside the last item of the level above.
                    var parent = lists[^1].Elements(Text + "list-item").LastOrDefault();
                    // A list entered at a deeper level before any item exists gets an empty item
                    // to hold the nested list.
                    if (parent is null) lists[^1].Add(parent = new XElement(Text + "list-item"));
                    parent.Add(list);
                }
                lists.Add(list);
            }
            lists[level].Add(new XElement(Text + "list-item", e));
        }

        /// <summary>The automatic list style for bullets or numbers, made once: ten levels, each
        /// hanging its label 18 pt before text indented 36 pt more than the level above.</summary>
        private string ListStyle(ListKind kind)
        {
            // One bullet style and one number style serve every list; the name says which.
            string name = kind == ListKind.Number ? "LN" : "LB";
            // An already-made style is found by name in _automatic, so each is built at most once.
            if (_automatic.Any(a => (string?)a.Attribute(Style + "name") == name)) return name;
            var style = new XElement(Text + "list-style", new XAttribute(Style + "name", name));
            // Level l puts the text and tab stop at 36·l pt and the label 18 pt before it: level 3
            // gives 108 pt, with its label at 90 pt.
            for (int l = 1; l <= 10; l++)
            {
                var props = new XElement(Style + "list-level-properties",
                    new XAttribute(Text + "list-level-position-and-space-mode", "label-alignment"),
                    new XElement(Style + "list-level-label-alignment", new XAttribute(Text + "label-followed-by", "listtab"),
                        new XAttribute(Text + "list-tab-stop-position", Pt(36 * l)), new XAttribute(Fo + "text-indent", Pt(-18)),
                        new XAttribute(Fo + "margin-left", Pt(36 * l))));
                style.Add(kind == ListKind.Number
                    ? new XElement(Text + "list-level-style-number", new XAttribute(Text + "level", l),
                        new XAttribute(Style + "num-suffix", "."), new XAttribute(Style + "num-format", "1"), props)
                    : new XElement(Text + "list-level-style-bullet", new XAttribute(Text + "level", l),
                        new XAttribute(Text + "bullet-char", "•"), props));
            }
            _automatic.Add(style);
            return name;
        }

        private void AddRuns(XElement e, Paragraph p, IEnumerable<Run> runs)
        {
            foreach (var run in runs)
            {
                // Deleted runs are left out and other revision marks are written as plain text, so
                // the file shows the changes as accepted.
                if (run.Revision == RevisionKind.Deleted) { Note(L10n.L.T("tracked changes (written as accepted)")); continue; }
                if (run.Revision != RevisionKind.None) Note(L10n.L.T("tracked changes (written as accepted)"));
                // Field code runs are skipped, leaving only the field's result runs.
                if (run.IsFieldCode) continue;
                var rf = doc.ResolvedRunFormat(p, run.Format).Resolve();
                if (rf.Hidden) continue;
                switch (run.Kind)
                {
                    case RunKind.Tab: e.Add(new XElement(Text + "tab")); break;
                    case RunKind.LineBreak: e.Add(new XElement(Text + "line-break")); break;
                    // A break run emits nothing here; it sets the flag so the next paragraph
                    // starts on a new page.
                    case RunKind.PageBreak:
                    case RunKind.ColumnBreak: BreakPending = true; break;
                    // An image or footnote run without its data falls to the default branch and is
                    // written as its text, if it has any.
                    case RunKind.Image when run.Image is { } image:
                        e.Add(Picture(image, image.WidthPt, image.HeightPt, "as-char"));
                        break;
                    case RunKind.FootnoteRef when run.Note is { } note:
                        e.Add(NoteOf(note));
                        break;
                    case RunKind.Field:
                        Note(L10n.L.T("fields (written as their shown text)"));
                        break;
                    default:
                        // Empty text runs make no span, so they add no style either.
                        if (run.Text.Length == 0) break;
                        var span = new XElement(Text + "span", new XAttribute(Text + "style-name", TextStyle(rf)));
                        AddText(span, run.Text);
                        // A link to a target inside the document, starting with '#', is written as
                        // plain text; other links wrap the span in text:a.
                        if (rf.Hyperlink is { Length: > 0 } url && !url.StartsWith('#'))
                            e.Add(new XElement(Text + "a", new XAttribute(XLink + "type", "simple"), new XAttribute(XLink + "href", url), span));
                        else e.Add(span);
                        break;
                }
            }
        }

        /// <summary>Text with ODF's white space rules: runs of spaces as text:s, tabs and line breaks
        /// as their elements.</summary>
        private static void AddText(XElement e, string text)
        {
            // Tabs and line breaks in the text become elements, and control characters below space
            // are dropped.
            var sb = new StringBuilder();
            void Flush() { if (sb.Length > 0) { e.Add(new XText(sb.ToString())); sb.Clear(); } }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\t') { Flush(); e.Add(new XElement(Text + "tab")); }
                else if (c == '\n' || c == '\v') { Flush(); e.Add(new XElement(Text + "line-break")); }
                else if (c == ' ' && (i == 0 || text[i - 1] == ' '))
                {
                    int n = 0;
                    // For example, "a  b" gives "a ", then text:s for one space, then "b"; three
                    // leading spaces give one text:s with c=3.
                    while (i < text.Length && text[i] == ' ') { n++; i++; }
                    // Steps back one so the loop's increment lands on the first character after
                    // the spaces.
                    i--;
                    Flush();
                    e.Add(new XElement(Text + "s", n > 1 ? new XAttribute(Text + "c", n) : null));
                }
                else if (c >= ' ' || c == '\u0009') sb.Append(c);
            }
            Flush();
        }

        private XElement NoteOf(Footnote note)
        {
            // Raised before use, so the first note gets id note1 and the default citation 1.
            _notes++;
            var body = new XElement(Text + "note-body");
            foreach (var np in note.Paragraphs)
            {
                var f = doc.ResolvedParagraphFormat(np).Resolve();
                // Note paragraphs get their own automatic style without master page or page break,
                // and are not placed through Place, so a list paragraph in a note is written as a
                // plain text:p.
                var e = new XElement(Text + "p", new XAttribute(Text + "style-name", ParagraphStyle(f, null, false)));
                // The note's own reference mark is the citation ODF draws itself.
                AddRuns(e, np, np.Runs.Where(r => r.Kind != RunKind.FootnoteRef));
                body.Add(e);
            }
            return new XElement(Text + "note",
                new XAttribute(Text + "id", "note" + _notes),
                new XAttribute(Text + "note-class", note.IsEndnote ? "endnote" : "footnote"),
                new XElement(Text + "note-citation", note.Mark.Length > 0 ? note.Mark : _notes.ToString(CultureInfo.InvariantCulture)),
                body);
        }

        private XElement Picture(ImageData image, double widthPt, double heightPt, string anchor)
        {
            Report.Pictures++;
            // The first use of an image object names its package path; later uses link to that
            // same path.
            if (!_imageNames.TryGetValue(image, out var name))
            {
                // Types not listed are stored with a .png name, while the manifest entry still
                // records the image's own content type.
                string ext = image.ContentType.ToLowerInvariant() switch
                {
                    "image/jpeg" or "image/jpg" => ".jpg",
                    "image/gif" => ".gif",
                    "image/svg+xml" => ".svg",
                    _ => ".png",
                };
                // Names run from the number of images already stored, so the first JPEG met
                // becomes Pictures/1.jpg.
                name = $"Pictures/{_imageNames.Count + 1}{ext}";
                _imageNames[image] = name;
                Images.Add((image, name));
            }
            var frame = new XElement(Draw + "frame",
                new XAttribute(Draw + "name", "Picture" + Report.Pictures),
                new XAttribute(Text + "anchor-type", anchor),
                new XAttribute(Svg + "width", Pt(widthPt > 0 ? widthPt : image.WidthPt)),
                new XAttribute(Svg + "height", Pt(heightPt > 0 ? heightPt : image.HeightPt)),
                new XElement(Draw + "image", new XAttribute(XLink + "href", name), new XAttribute(XLink + "type", "simple"),
                    new XAttribute(XLink + "show", "embed"), new XAttribute(XLink + "actuate", "onLoad")));
            // Decorative images and images without a description get no svg:desc.
            if (!image.Decorative && image.Description.Length > 0) frame.Add(new XElement(Svg + "desc", image.Description));
            return frame;
        }

        public XElement TableOf(Model.Table t)
        {
            Report.Tables++;
            string name = "Table" + Report.Tables;
            var e = new XElement(Table + "table", new XAttribute(Table + "name", name));
            // A table always gets at least one column, and a column without a grid width gets 72
            // pt.
            int columns = Math.Max(1, t.ColumnCount);
            for (int c = 0; c < columns; c++)
            {
                // Column styles are named from the table, such as Table2.C1, so columns of
                // different tables never share a style.
                string colStyle = $"{name}.C{c + 1}";
                double width = c < t.GridColumns.Count ? t.GridColumns[c] : 72;
                _automatic.Add(new XElement(Style + "style", new XAttribute(Style + "name", colStyle), new XAttribute(Style + "family", "table-column"),
                    new XElement(Style + "table-column-properties", new XAttribute(Style + "column-width", Pt(width)))));
                e.Add(new XElement(Table + "table-column", new XAttribute(Table + "style-name", colStyle)));
            }
            foreach (var row in t.Rows)
            {
                var r = new XElement(Table + "table-row");
                foreach (var cell in row.Cells)
                {
                    // The cells a vertical merge continues are covered, as ODF marks them.
                    if (cell.VMerge == VerticalMerge.Continue)
                    {
                        r.Add(new XElement(Table + "covered-table-cell"));
                        continue;
                    }
                    var ce = new XElement(Table + "table-cell", new XAttribute(Office + "value-type", "string"));
                    // A cell spanning three grid columns gets number-columns-spanned 3 here and
                    // two covered cells after it.
                    if (cell.GridSpan > 1) ce.Add(new XAttribute(Table + "number-columns-spanned", cell.GridSpan));
                    if (cell.Shading is { } shade)
                    {
                        // The style count makes each shaded cell's name unique; shading styles are
                        // not shared between cells.
                        string cs = $"{name}.S{_automatic.Count}";
                        _automatic.Add(new XElement(Style + "style", new XAttribute(Style + "name", cs), new XAttribute(Style + "family", "table-cell"),
                            new XElement(Style + "table-cell-properties", new XAttribute(Fo + "background-color", Color(shade)))));
                        ce.Add(new XAttribute(Table + "style-name", cs));
                    }
                    // Each cell keeps its own stack of open lists, so lists never nest across
                    // cells, though list ids are still shared through _listIds.
                    var lists = new List<XElement>();
                    foreach (var cp in cell.Paragraphs)
                    {
                        // A nested table goes into the cell ahead of its paragraph and takes the
                        // next table number.
                        if (cp.TableBefore is { } nested) { lists.Clear(); ce.Add(TableOf(nested)); }
                        Place(ce, lists, cp, ParagraphOf(cp, null));
                    }
                    // A cell without paragraphs still gets an empty text:p.
                    if (cell.Paragraphs.Count == 0) ce.Add(new XElement(Text + "p"));
                    r.Add(ce);
                    for (int k = 1; k < cell.GridSpan; k++) r.Add(new XElement(Table + "covered-table-cell"));
                }
                e.Add(r);
            }
            return e;
        }

        private string ParagraphStyle(ResolvedParagraphFormat f, string? master, bool breakBefore)
        {
            // Right alignment is written as "end", and left or any other value as "start".
            var props = new XElement(Style + "paragraph-properties",
                new XAttribute(Fo + "text-align", f.Alignment switch { Alignment.Center => "center", Alignment.Right => "end", Alignment.Justify => "justify", _ => "start" }),
                new XAttribute(Fo + "margin-left", Pt(f.LeftIndent)), new XAttribute(Fo + "margin-right", Pt(f.RightIndent)),
                new XAttribute(Fo + "margin-top", Pt(f.SpaceBefore)), new XAttribute(Fo + "margin-bottom", Pt(f.SpaceAfter)),
                new XAttribute(Fo + "text-indent", Pt(f.FirstLineIndent)));
            // A line spacing of zero or less writes no line height.
            switch (f.LineSpacingRule)
            {
                case LineSpacingRule.Multiple when f.LineSpacing > 0:
                    // Multiple spacing becomes a percentage: 1.15 gives "115%".
                    props.Add(new XAttribute(Fo + "line-height", (f.LineSpacing * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%")); break;
                case LineSpacingRule.Exact when f.LineSpacing > 0:
                    props.Add(new XAttribute(Fo + "line-height", Pt(f.LineSpacing))); break;
                case LineSpacingRule.AtLeast when f.LineSpacing > 0:
                    props.Add(new XAttribute(Style + "line-height-at-least", Pt(f.LineSpacing))); break;
            }
            if (breakBefore) props.Add(new XAttribute(Fo + "break-before", "page"));
            if (f.KeepWithNext) props.Add(new XAttribute(Fo + "keep-with-next", "always"));
            if (f.KeepLinesTogether) props.Add(new XAttribute(Fo + "keep-together", "always"));
            if (f.Shading is { } shade) props.Add(new XAttribute(Fo + "background-color", Color(shade)));
            // The key includes the master name, so the same format at a section's start gets a
            // separate style that carries its master page.
            string key = props.ToString(SaveOptions.DisableFormatting) + "|" + master;
            if (_paraStyles.TryGetValue(key, out var known)) return known;
            // Names follow the number of styles made so far: P1, P2, and so on.
            string name = "P" + (_paraStyles.Count + 1);
            var style = new XElement(Style + "style", new XAttribute(Style + "name", name), new XAttribute(Style + "family", "paragraph"),
                new XAttribute(Style + "parent-style-name", "Standard"));
            if (master is not null) style.Add(new XAttribute(Style + "master-page-name", master));
            style.Add(props);
            _automatic.Add(style);
            _paraStyles[key] = name;
            return name;
        }

        private string TextStyle(ResolvedRunFormat f)
        {
            var props = new XElement(Style + "text-properties");
            // Font and size are written only when set, so unset values come from the default style
            // in styles.xml.
            if (!string.IsNullOrWhiteSpace(f.FontFamily)) props.Add(new XAttribute(Fo + "font-family", f.FontFamily));
            if (f.DeclaredSize > 0) props.Add(new XAttribute(Fo + "font-size", Pt(f.DeclaredSize)));
            if (f.Bold) props.Add(new XAttribute(Fo + "font-weight", "bold"));
            if (f.Italic) props.Add(new XAttribute(Fo + "font-style", "italic"));
            // Without an underline colour the line follows the font colour.
            if (f.Underline) props.Add(new XAttribute(Style + "text-underline-style", "solid"), new XAttribute(Style + "text-underline-width", "auto"),
                new XAttribute(Style + "text-underline-color", f.UnderlineColor is { } uc ? Color(uc) : "font-color"));
            // Double strike writes both the solid style and the double type.
            if (f.Strike || f.DoubleStrike) props.Add(new XAttribute(Style + "text-line-through-style", "solid"));
            if (f.DoubleStrike) props.Add(new XAttribute(Style + "text-line-through-type", "double"));
            if (f.SmallCaps) props.Add(new XAttribute(Fo + "font-variant", "small-caps"));
            if (f.AllCaps) props.Add(new XAttribute(Fo + "text-transform", "uppercase"));
            // The colour is always written, so runs with no explicit colour still differ only by
            // this value.
            props.Add(new XAttribute(Fo + "color", Color(f.Color)));
            if (f.Highlight is { } mark) props.Add(new XAttribute(Fo + "background-color", Color(mark)));
            // Raised and lowered text is written at 58% size.
            if (f.Vertical == VerticalPosition.Superscript) props.Add(new XAttribute(Style + "text-position", "super 58%"));
            else if (f.Vertical == VerticalPosition.Subscript) props.Add(new XAttribute(Style + "text-position", "sub 58%"));
            // The part before the first '-' is the language and the last part the country: "en-US"
            // gives en and US, "sr-Latn-RS" gives sr and RS.
            if (!string.IsNullOrWhiteSpace(f.Language) && f.Language.Split('-') is [var lang, .. var rest])
            {
                props.Add(new XAttribute(Fo + "language", lang));
                if (rest.Length > 0) props.Add(new XAttribute(Fo + "country", rest[^1]));
            }
            // Equal properties give the same serialized string, since attributes are added in a
            // fixed order, so equal formats share one T style.
            string key = props.ToString(SaveOptions.DisableFormatting);
            if (_textStyles.TryGetValue(key, out var known)) return known;
            string name = "T" + (_textStyles.Count + 1);
            _automatic.Add(new XElement(Style + "style", new XAttribute(Style + "name", name), new XAttribute(Style + "family", "text"), props));
            _textStyles[key] = name;
            return name;
        }

        public IEnumerable<XElement> AutomaticStyles() => _automatic;

        /// <summary>styles.xml: the default paragraph style, and a page layout and master page per
        /// section with its default header and footer.</summary>
        public XElement Styles()
        {
            // Page layouts go in styles.xml's own automatic styles, separate from content.xml's,
            // because master pages must name them there.
            var layouts = new XElement(Office + "automatic-styles");
            var masters = new XElement(Office + "master-styles");
            for (int i = 0; i < Masters.Count; i++)
            {
                var s = Masters[i];
                // The body's top and bottom margins are the smaller of the margin and the header
                // or footer distance, and the left margin includes the gutter.
                var pageProps = new XElement(Style + "page-layout-properties",
                    new XAttribute(Fo + "page-width", Pt(s.PageWidth)), new XAttribute(Fo + "page-height", Pt(s.PageHeight)),
                    new XAttribute(Style + "print-orientation", s.Landscape ? "landscape" : "portrait"),
                    new XAttribute(Fo + "margin-top", Pt(Math.Min(s.MarginTop, s.HeaderDistance))),
                    new XAttribute(Fo + "margin-bottom", Pt(Math.Min(s.MarginBottom, s.FooterDistance))),
                    new XAttribute(Fo + "margin-left", Pt(s.MarginLeft + s.Gutter)), new XAttribute(Fo + "margin-right", Pt(s.MarginRight)));
                // Columns are written only for two or more.
                if (s.ColumnCount > 1)
                    pageProps.Add(new XElement(Style + "columns", new XAttribute(Fo + "column-count", s.ColumnCount), new XAttribute(Fo + "column-gap", Pt(s.ColumnSpace))));
                // The header and footer stand between the paper's edge distance and the body margin.
                var header = new XElement(Style + "header-style", new XElement(Style + "header-footer-properties",
                    new XAttribute(Fo + "min-height", "0pt"), new XAttribute(Fo + "margin-bottom", Pt(Math.Max(0, s.MarginTop - s.HeaderDistance - 14)))));
                var footer = new XElement(Style + "footer-style", new XElement(Style + "header-footer-properties",
                    new XAttribute(Fo + "min-height", "0pt"), new XAttribute(Fo + "margin-top", Pt(Math.Max(0, s.MarginBottom - s.FooterDistance - 14)))));
                layouts.Add(new XElement(Style + "page-layout", new XAttribute(Style + "name", "PL" + (i + 1)), pageProps, header, footer));
                var master = new XElement(Style + "master-page", new XAttribute(Style + "name", "MP" + (i + 1)), new XAttribute(Style + "page-layout-name", "PL" + (i + 1)));
                // Only the default header and footer are written, and only when they hold
                // paragraphs.
                if (s.Header.Default is { Count: > 0 } hp) master.Add(new XElement(Style + "header", hp.Select(p => Plain(p))));
                if (s.Footer.Default is { Count: > 0 } fp) master.Add(new XElement(Style + "footer", fp.Select(p => Plain(p))));
                // First-page and even-page headers and footers are not written, and this is noted
                // once.
                if (s.Header.First is not null || s.Header.Even is not null || s.Footer.First is not null || s.Footer.Even is not null)
                    Note(L10n.L.T("first-page and even-page headers and footers"));
                masters.Add(master);
            }
            // The document's default run gives the default font and size; an empty font falls back
            // to Liberation Serif and a size of zero or less to 11 pt.
            var normal = doc.Styles.DefaultRun.Resolve();
            return new XElement(Office + "document-styles", Namespaces(), new XAttribute(Office + "version", "1.3"),
                new XElement(Office + "styles",
                    new XElement(Style + "default-style", new XAttribute(Style + "family", "paragraph"),
                        new XElement(Style + "text-properties",
                            new XAttribute(Fo + "font-family", string.IsNullOrWhiteSpace(normal.FontFamily) ? "Liberation Serif" : normal.FontFamily),
                            new XAttribute(Fo + "font-size", Pt(normal.FontSize > 0 ? normal.FontSize : 11)))),
                    new XElement(Style + "style", new XAttribute(Style + "name", "Standard"), new XAttribute(Style + "family", "paragraph"))),
                layouts, masters);
        }

        /// <summary>A header or footer paragraph: its text with character formatting given directly,
        /// since styles.xml cannot name content.xml's automatic styles.</summary>
        private XElement Plain(Paragraph p)
        {
            // The alignment is read only to note when it is not start; the paragraph is written
            // without it.
            var f = doc.ResolvedParagraphFormat(p).Resolve();
            var e = new XElement(Text + "p");
            string align = f.Alignment switch { Alignment.Center => "center", Alignment.Right => "end", Alignment.Justify => "justify", _ => "start" };
            if (align != "start") Note(L10n.L.T("header and footer alignment"));
            // Only tabs, page-number fields and non-code text runs are written; other run kinds
            // are left out, and no run formatting is applied.
            foreach (var run in p.Runs)
            {
                if (run.Kind == RunKind.Tab) e.Add(new XElement(Text + "tab"));
                else if (run.Kind == RunKind.Field && run.Field == FieldKind.Page) e.Add(new XElement(Text + "page-number", "1"));
                else if (run.Kind == RunKind.Text && !run.IsFieldCode) AddText(e, run.Text);
            }
            return e;
        }
    }
}
