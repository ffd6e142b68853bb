/*
 * Reads a Word OOXML package into the program's Document model and reports what could not be
 * carried over. Read opens the file read-only, then runs its passes in a fixed order: theme,
 * numbering, styles, settings, hanging punctuation, notes, comments, body, rule lifting and
 * document info. Later passes read state the earlier ones leave in the reader's fields. Body,
 * notes and header/footer bands all go through Walk for block elements and ReadInlines for inline
 * ones; the inBand flag switches band behaviour such as flattening tables and emitting page-number
 * field runs. Field nesting is tracked on a FieldState stack of frames. Results besides the
 * document are published in static properties, so each Read overwrites the previous call's
 * LastNote, LastLost and LastEquations.
 */
using System.Globalization;
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using WP = DocumentFormat.OpenXml.Wordprocessing;
using O = DocumentFormat.OpenXml;
using TorsaLio.Citations;
using TorsaLio.Model;

namespace TorsaLio.Io.Docx;

/// <summary>Word OOXML -> model.</summary>
public sealed partial class DocxReader
{
    /// <summary>
    /// Tallies of drawings and VML content that could not be kept; Lost turns each non-zero tally
    /// into a line for the user.
    /// </summary>
    private int _lostDrawings;
    private int _lostVml;
    /// <summary>
    /// Number of equations kept as pictures, added to by KeepEquation. Lost subtracts it from the
    /// equations it finds, and Read publishes it as LastEquations.
    /// </summary>
    private int _keptEquations;
    /// <summary>
    /// The model being filled; every pass writes into it and Read returns it.
    /// </summary>
    private readonly Document _doc = new();
    private readonly MainDocumentPart _main;

    /// <summary>
    /// East-Asian font faces consulted by ResolveHangingPunctuation; the bool? pair says which
    /// theme slot to use when no face is named: true means major, false means minor.
    /// </summary>
    private string? _themeEaMinor;
    private string? _themeEaMajor;
    private string? _defaultEa;
    private string? _normalEa;
    private bool? _defaultEaMajor;
    private bool? _normalEaMajor;
    /// <summary>
    /// Link target for runs read inside a w:hyperlink; ReadInlines saves and restores it around
    /// each hyperlink, so an inner link never leaks out.
    /// </summary>
    private string? _hyperlink;
    /// <summary>
    /// Revision context for the runs being read. ReadRevisionRun sets it for one wrapper and
    /// restores all five fields afterwards; _insBy and _insDate record who inserted text that was
    /// later deleted.
    /// </summary>
    private RevisionKind _revKind;
    private string? _revAuthor;
    private DateTime? _revDate;
    private string? _insBy;
    private DateTime? _insDate;
    private bool _mirror;
    private bool _evenOdd;
    /// <summary>
    /// Table-of-contents tracking state; ClearToc resets all four fields together.
    /// </summary>
    private Paragraph? _tocBeginPara;
    private Paragraph? _bibCacheLine;
    private bool _tocStray;
    private bool _tocEndedHere;
    private bool _tocResultTextHere;
    /// <summary>
    /// A body table read but not yet attached to a paragraph. While it is set, Walk flattens
    /// further tables into paragraphs, and ReadBody gives any table still pending at the end its
    /// own paragraph.
    /// </summary>
    private Table? _pendingTable;

    /// <summary>
    /// Distinct notes from the most recent Read joined by spaces, or null when there were none.
    /// </summary>
    public static string? LastNote { get; private set; }
    public static int LastEquations { get; internal set; }

    // Per numbering level: list kind and number format.
    private readonly Dictionary<(int abstractNum, int level), ListKind> _numKinds = new();
    private readonly Dictionary<(int abstractNum, int level), NumberFormat> _numFormats = new();
    private string _majorFont = "Calibri Light";
    private string _minorFont = "Calibri";
    // script → theme East-Asian face.
    private readonly Dictionary<string, string> _themeScriptsMinor = new();
    private readonly Dictionary<string, string> _themeScriptsMajor = new();
    private readonly List<string> _notes = new();
    /// <summary>
    /// Ids of comment ranges opened and not yet closed; a start adds an id and an end removes it,
    /// and ids that do not parse as integers are ignored.
    /// </summary>
    private readonly HashSet<int> _openComments = new();
    /// <summary>
    /// Bookmark id → name, filled at each BookmarkStart so the matching BookmarkEnd, which carries
    /// only the id, can be named.
    /// </summary>
    private readonly Dictionary<string, string> _bookmarkNames = new();
    // footnote/endnote id → text model.
    private readonly Dictionary<int, Footnote> _footnotes = new();
    private readonly Dictionary<int, Footnote> _endnotes = new();
    // Bullet char, font, color and size per numbering level.
    private readonly Dictionary<(int numId, int level), (string ch, string? font, Rgb? color, double? size)>
        _numBullets = new();
    private readonly Dictionary<(int numId, int level), (double? left, double? hanging, double? first)>
        _numIndents = new();
    // Spacing before/after (points) per numbering level.
    private readonly Dictionary<(int numId, int level), (double? before, double? after)>
        _numSpacing = new();
    // Legal numbering per numbering level.
    private readonly Dictionary<(int numId, int level), bool> _numLegal = new();

    // -------- field state machine --------

    private FieldState _fieldState = new();

    /// <summary>
    /// Only Read constructs a reader. Clearing the paragraphs means the document holds only
    /// paragraphs read from the package.
    /// </summary>
    private DocxReader(MainDocumentPart main)
    {
        _main = main;
        _doc.Paragraphs.Clear();
    }

    /// <summary>
    /// The call order matters: the hanging-punctuation pass comes after theme, numbering, styles
    /// and settings, and notes are read after styles because they check _doc.Styles for note text
    /// styles.
    /// </summary>
    public static Document Read(string path)
    {
        using var word = WordprocessingDocument.Open(path, false);
        // A package without a main document part is rejected with InvalidDataException.
        var main = word.MainDocumentPart ?? throw new InvalidDataException("Not a Word document (no main part).");
        var reader = new DocxReader(main);
        reader.ReadTheme();
        reader.ReadNumbering();
        reader.ReadStyles();
        reader.ReadSettings();
        reader.ResolveHangingPunctuation();
        reader.ReadNotes();
        reader.ReadComments();
        reader.ReadBody();
        // A paragraph holding only a rule shape is a rule paragraph, as the ODT reader makes it.
        HorizontalRule.LiftLoneRules(reader._doc);
        // The info pass comes last, after the body and rule lifting.
        reader.ReadInfo(word);
        // Distinct drops repeated notes, so a warning raised many times is reported once.
        LastNote = reader._notes.Count > 0 ? string.Join(" ", reader._notes.Distinct()) : null;
        // Computed after the body walk, because the drawing and equation tallies fill up while the
        // body is read.
        LastLost = reader.Lost();
        LastEquations = reader._keptEquations;
        return reader._doc;
    }

    public static IReadOnlyList<string> LastLost { get; internal set; } = Array.Empty<string>();

    /// <summary>Everything in the source that did not survive translation, as lines
    /// to tell the user: equations, drawn shapes, old-style drawings and embedded objects.</summary>
    private IReadOnlyList<string> Lost()
    {
        // Counts m:oMath elements by namespace and local name, plus w:object elements, over the
        // whole main document. An oMathPara is not counted itself, so an equation inside one is
        // counted once, through its oMath.
        int equations = 0, objects = 0;
        // A failure while enumerating leaves the counts gathered so far and still builds the list.
        try
        {
            var body = _main.Document;
            if (body != null)
                foreach (var e in body.Descendants())
                {
                    if (e.LocalName == "oMath" && e.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/math")
                        equations++;
                    else if (e is WP.EmbeddedObject)
                        objects++;
                }
        }
        catch { /* malformed part: don't let a tally throw */ }
        // An equation kept as its picture isn't lost.
        equations = Math.Max(0, equations - _keptEquations);
        // Example: 3 equations found, 2 kept → "equations (1)"; a category with a zero count adds
        // no line.
        var lost = new List<string>();
        if (equations > 0) lost.Add(L10n.L.T("equations ({0})", equations));
        if (_lostDrawings > 0) lost.Add(L10n.L.T("drawn shapes, charts, SmartArt or WordArt ({0})", _lostDrawings));
        if (_lostVml > 0) lost.Add(L10n.L.T("old-style drawings or pictures ({0})", _lostVml));
        if (objects > 0) lost.Add(L10n.L.T("embedded objects ({0})", objects));
        return lost;
    }

    /// <summary>
    /// The first non-null face wins. For example, if the normal style names none but has
    /// major=false, the theme's minor East-Asian face is used before the document default is looked
    /// at.
    /// </summary>
    private void ResolveHangingPunctuation()
    {
        // The body text's East-Asian face: the normal style's, else the document
        // default's, each either named or taken from the theme.
        string? ea = _normalEa
                     ?? (_normalEaMajor.HasValue ? ThemeEastAsianFace(_normalEaMajor.Value) : null)
                     ?? _defaultEa
                     ?? (_defaultEaMajor.HasValue ? ThemeEastAsianFace(_defaultEaMajor.Value) : null);
        // The document gets hanging punctuation only when the chosen face is East-Asian; a null
        // face goes to IsEastAsianFace as it stands.
        _doc.HangingPunctuation = Document.IsEastAsianFace(ea);
    }

    /// <summary>The theme's East-Asian face for the body (minor) or heading (major)
    /// slot: the slot's own face, else the face for the script of the document's
    /// East-Asian language.</summary>
    private string? ThemeEastAsianFace(bool major)
    {
        // A non-empty slot face is used directly. Otherwise the document's East-Asian language is
        // mapped to a script, and that script is looked up in the slot's script table; either step
        // can give null.
        var baseEa = major ? _themeEaMajor : _themeEaMinor;
        if (!string.IsNullOrEmpty(baseEa)) return baseEa;
        var script = Document.EastAsianScript(_doc.EastAsianLanguage);
        return script != null && (major ? _themeScriptsMajor : _themeScriptsMinor)
            .TryGetValue(script, out var s) ? s : null;
    }

    /// <summary>
    /// Any value not listed, and null, maps to Decimal.
    /// </summary>
    internal static NumberFormat NumberFormatOf(WP.NumberFormatValues? f) =>
        f == WP.NumberFormatValues.UpperLetter ? NumberFormat.UpperLetter
        : f == WP.NumberFormatValues.LowerLetter ? NumberFormat.LowerLetter
        : f == WP.NumberFormatValues.UpperRoman ? NumberFormat.UpperRoman
        : f == WP.NumberFormatValues.LowerRoman ? NumberFormat.LowerRoman
        : f == WP.NumberFormatValues.None ? NumberFormat.None
        : f == WP.NumberFormatValues.DecimalZero ? NumberFormat.DecimalZero
        : f == WP.NumberFormatValues.Ordinal ? NumberFormat.Ordinal
        : f == WP.NumberFormatValues.CardinalText ? NumberFormat.CardinalText
        : f == WP.NumberFormatValues.OrdinalText ? NumberFormat.OrdinalText
        : NumberFormat.Decimal;

    /// <summary>
    /// Same mapping as NumberFormatOf.
    /// </summary>
    internal static NumberFormat LevelFormatOf(WP.NumberFormatValues? f) => NumberFormatOf(f);

    /// <summary>
    /// Notes support only letter and roman formats here; everything else, including DecimalZero and
    /// None, maps to Decimal.
    /// </summary>
    private static NumberFormat NoteFormatOf(WP.NumberFormatValues f) =>
        f == WP.NumberFormatValues.UpperLetter ? NumberFormat.UpperLetter
        : f == WP.NumberFormatValues.LowerLetter ? NumberFormat.LowerLetter
        : f == WP.NumberFormatValues.UpperRoman ? NumberFormat.UpperRoman
        : f == WP.NumberFormatValues.LowerRoman ? NumberFormat.LowerRoman
        : NumberFormat.Decimal;

    /// <summary>
    /// Footnotes and endnotes are read the same way, into separate tables, each note walked as a
    /// band so tables inside it become plain paragraphs.
    /// </summary>
    private void ReadNotes()
    {
        var fp = _main.FootnotesPart?.Footnotes;
        if (fp != null)
            foreach (var fn in fp.Elements<WP.Footnote>())
            {
                // separator / continuationSeparator are the ruled
                // lines above notes -- not content, and not notes at all.
                if (fn.Type?.Value is { } t && t != WP.FootnoteEndnoteValues.Normal) continue;
                // A note without an id is skipped; the long id is narrowed to int for the key.
                if (fn.Id?.Value is not long id) continue;
                var note = new Footnote { Id = (int)id };
                Walk(fn, note.Paragraphs, inBand: true);
                // An empty note still gets one paragraph, using the note text style when the
                // styles hold it and Normal otherwise, so a note is never empty.
                if (note.Paragraphs.Count == 0)
                    note.Paragraphs.Add(new Paragraph { StyleId = _doc.Styles.Contains("FootnoteText") ? "FootnoteText" : "Normal" });
                _footnotes[(int)id] = note;
            }
        var ep = _main.EndnotesPart?.Endnotes;
        if (ep != null)
            foreach (var en in ep.Elements<WP.Endnote>())
            {
                if (en.Type?.Value is { } t && t != WP.FootnoteEndnoteValues.Normal) continue;
                if (en.Id?.Value is not long id) continue;
                var note = new Footnote { Id = (int)id, IsEndnote = true };
                Walk(en, note.Paragraphs, inBand: true);
                if (note.Paragraphs.Count == 0)
                    note.Paragraphs.Add(new Paragraph { StyleId = _doc.Styles.Contains("EndnoteText") ? "EndnoteText" : "Normal" });
                _endnotes[(int)id] = note;
            }
    }

    /// <summary>
    /// Two independent try blocks, so an unreadable sources part does not stop the document
    /// properties from being read.
    /// </summary>
    private void ReadInfo(WordprocessingDocument pkg)
    {
        try
        {
            // Citation sources: the custom XML part whose root is b:Sources.
            foreach (var cp in pkg.MainDocumentPart?.CustomXmlParts ?? Enumerable.Empty<CustomXmlPart>())
                using (var s = cp.GetStream())
                {
                    // Each custom XML part is parsed in turn; the first whose root is b:Sources
                    // becomes the citation sources, and the loop stops there.
                    var root = System.Xml.Linq.XDocument.Load(s).Root;
                    if (root != null && root.Name == WordSources.B + "Sources")
                    {
                        _doc.Sources = root;
                        break;
                    }
                }
        }
        catch { }
        try
        {
            var props = pkg.PackageProperties;
            var custom = pkg.CustomFilePropertiesPart?.Properties;
            if (custom != null)
                foreach (var cp in custom.Elements<O.CustomProperties.CustomDocumentProperty>())
                {
                    // Properties named with the TorsaLio. prefix set document options or are
                    // dropped. Any other property with a name is copied into Info.Custom; a
                    // repeated name keeps the last value.
                    if (cp.Name?.Value == "TorsaLio.LayoutModel" && cp.InnerText.Trim() == "Writer")
                        _doc.LayoutModel = LayoutModel.Writer;
                    else if (cp.Name?.Value == "TorsaLio.EndnotesByChapter" && cp.InnerText.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                        _doc.EndnotesByChapter = true;
                    else if (cp.Name?.Value == "TorsaLio.LargePrint" &&
                             double.TryParse(cp.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lp))
                        _doc.LargePrintSize = lp;
                    else if (cp.Name?.Value == "TorsaLio.Paper")
                        _doc.PrintPaper = cp.InnerText.Trim();
                    else if (cp.Name?.Value == "TorsaLio.CitationStyle")
                        _doc.CitationStyle = cp.InnerText.Trim();
                    else if (cp.Name?.Value is { Length: > 0 } cn && cn.StartsWith("TorsaLio.", StringComparison.Ordinal))
                    {
                        /* our markers -- not the user's metadata to write back */
                    }
                    else if (cp.Name?.Value is { Length: > 0 } cn2)
                        _doc.Info.Custom[cn2] = cp.InnerText;
                }
            // Missing core properties become empty strings.
            _doc.Info.Title = props.Title ?? "";
            _doc.Info.Author = props.Creator ?? "";
            _doc.Info.Subject = props.Subject ?? "";
            _doc.Info.Keywords = props.Keywords ?? "";
            _doc.Info.Comments = props.Description ?? "";
            _doc.Info.Category = props.Category ?? "";
            // A file with no language keeps the new-document language.
            if (!string.IsNullOrEmpty(props.Language)) _doc.Info.Language = props.Language;
            var ext = pkg.ExtendedFilePropertiesPart?.Properties;
            if (ext != null)
            {
                _doc.Info.Company = ext.Company?.Text ?? "";
                _doc.Info.Manager = ext.Manager?.Text ?? "";
            }
        }
        catch { }
    }

    // -------- body --------

    private void ReadBody()
    {
        // A main part with no body is rejected with InvalidDataException.
        var body = _main.Document?.Body ?? throw new InvalidDataException("Document has no body.");
        Walk(body, _doc.Paragraphs, inBand: false);
        // Only a sectPr that is a direct child of the body counts as the final section; without
        // one, a default section is used.
        WP.SectionProperties? final = body.Elements<WP.SectionProperties>().LastOrDefault();
        _doc.FinalSection = final != null ? SectionFrom(final) : new SectionProperties();
        // A table at the very end has no following paragraph, so an empty Normal paragraph is
        // added to carry it.
        if (_pendingTable != null)
        {
            _doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", TableBefore = _pendingTable });
            _pendingTable = null;
        }
        // The document always ends up with at least one paragraph.
        if (_doc.Paragraphs.Count == 0)
            _doc.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
    }

    /// <summary>
    /// Dispatches block-level children into paragraphs appended to into; recursion handles content
    /// controls, wrappers and flattened table cells.
    /// </summary>
    private void Walk(O.OpenXmlElement container, List<Paragraph> into, bool inBand)
    {
        foreach (var child in container.ChildElements)
        {
            switch (child)
            {
                case WP.Paragraph p:
                    ReadParagraph(p, into, inBand);
                    break;
                // This guarded case must stay before the plain table case, which would otherwise
                // catch every table.
                case WP.Table t when inBand || _pendingTable != null:
                    // A table inside a header/footer/note or behind a pending table: contents, not blocks.
                    foreach (var row in t.Elements<WP.TableRow>())
                        foreach (var cell in row.Elements<WP.TableCell>())
                            Walk(cell, into, inBand);
                    break;
                // Only one table can be pending; while it is set, the case above flattens later
                // tables.
                case WP.Table t:
                    _pendingTable = ReadTable(t);
                    break;
                case WP.SdtBlock sdt:
                    if (sdt.SdtContentBlock is { } content) Walk(content, into, inBand);
                    break;
                case WP.SectionProperties:
                    break; // handled with its paragraph or at body end
                default:
                    // AlternateContent, customXml etc.: pass through; of AlternateContent only the
                    // first choice, since its fallback repeats the same content.
                    if (child.HasChildren && child is not WP.Run) Walk(OneChoice(child), into, inBand);
                    break;
            }
        }
    }

    /// <summary>
    /// Null means the element was absent, while None means a border explicitly switched off. A
    /// missing val is not treated as off.
    /// </summary>
    private static BorderRule? Rule(WP.BorderType? b)
    {
        if (b == null) return null;
        var val = b.Val?.Value;
        if (val == WP.BorderValues.None || val == WP.BorderValues.Nil) return BorderRule.None;
        // sz is eighths of a point
        double width = (b.Size?.Value ?? 4) / 8.0;
        var c = b.Color?.Value;
        // Anything but six characters, including "auto" and a missing colour, becomes black.
        var color = c != null && c != "auto" && c.Length == 6 ? Rgb.FromHex(c) : Rgb.Black;
        return new BorderRule(Math.Max(0.25, width), color);
    }

    /// <summary>
    /// Finishes a paragraph piece: a stray TOC loses its field, the piece is normalised, and a
    /// sectPr in its properties becomes the piece's section end.
    /// </summary>
    private void FinishTocPiece(Paragraph para, WP.ParagraphProperties? pPr)
    {
        if (_tocStray) para.TocField = null;
        para.Normalize();
        var sectPr = pPr?.SectionProperties;
        if (sectPr != null) para.SectionEnd = SectionFrom(sectPr);
    }

    private void ClearToc()
    {
        _tocBeginPara = null;
        _tocStray = false;
        _tocEndedHere = false;
        _tocResultTextHere = false;
    }

    // -------- runs --------

    /// <summary>True for an XE (index entry) field instruction.</summary>
    private static bool IsXe(string instr)
    {
        // Example: " XE \"term\"" and a bare "XE" are index entries; "XEROX" is not, because the
        // third character must be whitespace.
        var t = instr.TrimStart();
        return t.StartsWith("XE", StringComparison.OrdinalIgnoreCase)
            && (t.Length == 2 || char.IsWhiteSpace(t[2]));
    }

    /// <summary>The text, \f flag and \l level of a TC field instruction.</summary>
    private static TcEntry? ParseTc(string instr)
    {
        // Token 0 is the TC keyword and token 1 the entry text, so an instruction with fewer than
        // two tokens gives no entry.
        var toks = TocFieldSpec.Tokenize(instr);
        if (toks.Count < 2) return null;
        var text = toks[1];
        string flag = "C";
        int level = 1;
        // Defaults are flag C and level 1. "\l 12" clamps to 9 and "\l 0" to 1. An unparsable
        // level is still consumed as the switch's argument, and a switch with nothing after it is
        // ignored.
        for (int i = 2; i < toks.Count; i++)
        {
            if (toks[i].Equals("\\f", StringComparison.OrdinalIgnoreCase) && i + 1 < toks.Count)
                flag = toks[++i];
            else if (toks[i].Equals("\\l", StringComparison.OrdinalIgnoreCase) && i + 1 < toks.Count &&
                int.TryParse(toks[++i], out var lvl))
                level = Math.Clamp(lvl, 1, 9);
        }
        return new TcEntry { Text = text.Trim(), Flag = flag, Level = level };
    }

    /// <summary>
    /// Inline content always goes into pieces[^1], the current paragraph piece, so the caller must
    /// pass at least one piece.
    /// </summary>
    private void ReadInlines(O.OpenXmlElement container, List<Paragraph> pieces, FieldState fs, bool inBand)
    {
        foreach (var child in container.ChildElements)
        {
            switch (child)
            {
                case WP.Run r:
                    ReadRun(r, pieces, fs, inBand);
                    break;
                case WP.Hyperlink h:
                {
                    // The relationship id wins over an anchor. An unknown id, or neither
                    // attribute, leaves href null, and the outer link is kept.
                    var prev = _hyperlink;
                    string? href = null;
                    // r:id may be absent
                    if (h.Id?.Value is { Length: > 0 } rid)
                    {
                        href = _main.HyperlinkRelationships
                            .FirstOrDefault(x => x.Id == rid)?.Uri.OriginalString;
                    }
                    else if (h.Anchor?.Value is { Length: > 0 } anchor)
                        // bookmark link -- keep it for native targets
                        href = "#" + anchor;
                    _hyperlink = href ?? prev;
                    ReadInlines(h, pieces, fs, inBand);
                    _hyperlink = prev;
                    break;
                }
                // Insertions and move destinations are read as inserted text; deletions and move
                // sources as deleted text.
                case WP.InsertedRun ins:
                    ReadRevisionRun(ins, RevisionKind.Inserted, pieces, fs, inBand);
                    break;
                case WP.DeletedRun del:
                    ReadRevisionRun(del, RevisionKind.Deleted, pieces, fs, inBand);
                    break;
                case WP.MoveToRun mt:           // destination of a move = text that arrived
                    ReadRevisionRun(mt, RevisionKind.Inserted, pieces, fs, inBand);
                    break;
                case WP.MoveFromRun mf:         // source of a move = text that left
                    ReadRevisionRun(mf, RevisionKind.Deleted, pieces, fs, inBand);
                    break;
                case WP.CommentRangeStart crs:
                    if (int.TryParse(crs.Id?.Value, out var cid)) _openComments.Add(cid);
                    break;
                case WP.BookmarkStart bs:
                {
                    var name = bs.Name?.Value;
                    var bid = bs.Id?.Value;
                    // _GoBack is Word's last-edit marker, not a destination.
                    if (name != null && bid != null && name != "_GoBack")
                    {
                        _bookmarkNames[bid] = name;
                        // The offset is the piece's length at this point, so the mark sits just
                        // after the text read so far.
                        var bp = pieces[^1];
                        (bp.Bookmarks ??= new List<BookmarkMark>()).Add(new BookmarkMark { Name = name, Offset = pieces[^1].Length, IsStart = true });
                    }
                    break;
                }
                case WP.BookmarkEnd be:
                {
                    // An end whose id was never recorded, such as the end of _GoBack, is dropped.
                    if (be.Id?.Value is { } beid && _bookmarkNames.TryGetValue(beid, out var bname))
                    {
                        var bp = pieces[^1];
                        (bp.Bookmarks ??= new List<BookmarkMark>()).Add(new BookmarkMark { Name = bname, Offset = pieces[^1].Length, IsStart = false });
                    }
                    break;
                }
                case WP.CommentRangeEnd cre:
                    if (int.TryParse(cre.Id?.Value, out var ceid)) _openComments.Remove(ceid);
                    break;
                case WP.SdtRun sdtRun:
                    if (sdtRun.SdtContentRun is { } c) ReadInlines(c, pieces, fs, inBand);
                    break;
                // A simple field is the same begin/separate/result/end the run tokens
                // carry, in one element.
                case WP.SimpleField sf:
                {
                    // A missing instruction is read as the empty string, which matches none of the
                    // special cases below.
                    string instrS = sf.Instruction?.Value ?? "";
                    // Running-head PAGE fields: don't emit page numbers in body text
                    if (inBand && FieldState.IsPageField(instrS))
                    {
                        var d = sf.Descendants<WP.Run>().FirstOrDefault();
                        pieces[^1].Runs.Add(Run.FieldRun(FieldKindOf(instrS), d == null ? null : RunFormatFromRun(d)));
                        break;
                    }
                    // A TC field gives a TOC entry and no text; one without an entry text is
                    // dropped.
                    if (FieldState.IsTcInstr(instrS))
                    {
                        var tc = ParseTc(instrS);
                        if (tc == null) break;
                        pieces[^1].TcEntries.Add(tc);
                        break;
                    }
                    // a TOC field in a paragraph without text of its own
                    if (!inBand && FieldState.IsTocInstr(instrS))
                    {
                        // Only a body paragraph with no non-blank text becomes a TOC placeholder;
                        // its runs are cleared and the parsed spec takes their place.
                        bool hasText = pieces[^1].Runs.Any(r => r.Kind == RunKind.Text && r.Text.Trim().Length > 0);
                        if (!hasText)
                        {
                            pieces[^1].Runs.Clear();
                            pieces[^1].TocField = TocFieldSpec.Parse(instrS);
                            break;
                        }
                    }
                    // Any other TOC, index or bibliography simple field is skipped along with its
                    // result.
                    if (FieldState.IsTocInstr(instrS)) break;
                    {
                        // A simple field's children are its result, so the frame starts in the
                        // result with a separator already seen; Parent links it to any enclosing
                        // field.
                        var sfFrame = new FieldState.Frame { InResult = true, HadSeparate = true, Code = new() { Instruction = instrS, Parent = fs.CurrentCode, Locked = sf.FieldLock?.Value ?? false } };
                        fs.Stack.Push(sfFrame);
                        ReadInlines(sf, pieces, fs, inBand);
                        fs.Stack.Pop();
                        // A live field with no visible result.
                        bool atE = FieldSpan.IsLive(instrS) && !fs.Suppress;
                        bool anyE = pieces.Any(pp => pp.Runs.Any(rr => rr.InField == sfFrame.Code && (rr.Kind != RunKind.Text || rr.Text.Length > 0)));
                        if (atE && !anyE)
                        {
                            // Word writes no empty result: recalc is what gives one.
                            sfFrame.Code!.EmptyResult = true;
                            // When an empty tagged run already exists, the field is marked and
                            // nothing is added.
                            if (pieces.Any(pp => pp.Runs.Any(rr => rr.InField == sfFrame.Code))) break;
                            const string marker = "";
                            // The placeholder run takes the format of the field's first run when
                            // it has one, and is tagged with the field so it has a place in the
                            // paragraph.
                            var fsR = sf.Descendants<WP.Run>().FirstOrDefault();
                            var fr = Run.OfText(marker, fsR != null ? RunFormatFromRun(fsR) : null);
                            fr.InField = sfFrame.Code;
                            pieces[^1].Runs.Add(fr);
                        }
                        else
                        {
                            // A field that produced result runs needs nothing more; otherwise a
                            // field anchor records the instruction on the current piece.
                            if (sfFrame.ResultRuns > 0) break;
                            (pieces[^1].FieldAnchors ??= new List<FieldAnchor>()).Add(new FieldAnchor(instrS, true));
                        }
                        break;
                    }
                }
                case WP.ParagraphProperties:
                    break;
                default:
                {
                    // Both oMath and oMathPara are turned into a picture of the equation, unless
                    // the current field context suppresses output.
                    bool isMath = child.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/math" && child.LocalName is ("oMath" or "oMathPara");
                    if (isMath)
                    {
                        // Keep a rendered picture of the equation.
                        if (!fs.Suppress)
                            KeepEquation(child, pieces[^1], fs);
                    }
                    else if (child.HasChildren)
                        ReadInlines(OneChoice(child), pieces, fs, inBand);
                    break;
                }
            }
        }
    }

    /// <summary>The kind of a PAGE / NUMPAGES / SECTIONPAGES instruction; PAGE is the catch-all.</summary>
    private static FieldKind FieldKindOf(string instr)
    {
        // Example: " numpages " → NumPages, "SECTIONPAGES \* Arabic" → SectionPages; anything
        // else, PAGE included, maps to Page.
        var u = instr.Trim().ToUpperInvariant();
        if (u.StartsWith("NUMPAGES")) return FieldKind.NumPages;
        if (u.StartsWith("SECTIONPAGES")) return FieldKind.SectionPages;
        return FieldKind.Page;
    }

    /// <summary>
    /// Sets the revision context for one wrapper's content and restores all five fields afterwards,
    /// so nested wrappers unwind correctly.
    /// </summary>
    private void ReadRevisionRun(O.OpenXmlElement wrapper, RevisionKind kind,
        List<Paragraph> pieces, FieldState fs, bool inBand)
    {
        var prevKind = _revKind;
        var prevAuthor = _revAuthor;
        var prevDate = _revDate;
        var prevInsBy = _insBy;
        var prevInsDate = _insDate;
        if (kind == RevisionKind.Deleted && _revKind == RevisionKind.Inserted)
        {
            // Deleting inserted text: remember who inserted it and when.
            _insBy = _revAuthor ?? "";
            _insDate = _revDate;
        }
        _revKind = kind;
        // A missing author or an unparsable date keeps the outer wrapper's value; dates are
        // adjusted to UTC.
        _revAuthor = Attr(wrapper, "author") ?? _revAuthor;
        _revDate = DateTime.TryParse(Attr(wrapper, "date"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal, out var d) ? d : _revDate;
        ReadInlines(wrapper, pieces, fs, inBand);
        _revKind = prevKind;
        _revAuthor = prevAuthor;
        _revDate = prevDate;
        _insBy = prevInsBy;
        _insDate = prevInsDate;
    }

    /// <summary>Attach a rendered picture of an equation; false when none can be made.</summary>
    private bool KeepEquation(O.OpenXmlElement el, Paragraph host, FieldState fs)
    {
        // The font size comes from the equation's own XML. Failing that, it comes from the last
        // text run with a positive size, and failing that it is 0.
        var xml = el.OuterXml;
        var size = EquationStandIn.SizeNamed(xml);
        if (size <= 0) size = host.Runs.LastOrDefault(x => x.Kind == RunKind.Text && x.Format.FontSize is > 0)?.Format.FontSize ?? 0;
        var img = EquationStandIn.Make(xml, size);
        // Returns false when no picture can be made; the call site in ReadInlines ignores the
        // result.
        if (img == null) return false;
        var run = Run.ImageRun(img);
        run.InField = fs.CurrentCode;
        // Inside a field result, the picture counts as one of that field's result runs.
        if (run.InField != null) fs.CountResult();
        host.Runs.Add(run);
        // CountIn may count several equations in one element, which keeps this tally in line with
        // the oMath count in Lost.
        _keptEquations += EquationStandIn.CountIn(xml);
        return true;
    }

    /// <summary>
    /// Matches on local name only, in any namespace, and returns the first match.
    /// </summary>
    private static string? Attr(O.OpenXmlElement? e, string localName)
    {
        if (e == null) return null;
        foreach (var a in e.GetAttributes())
            if (a.LocalName == localName) return a.Value;
        return null;
    }

    /// <summary>
    /// 12700 EMU per point: 914400 EMU → 72 pt; unparsable input gives the fallback.
    /// </summary>
    private static double Emu(string? v, double fallback = 0) =>
        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var e) ? e / 12700.0 : fallback;

    /// <summary>A length in twips (twentieths of a point) → points.</summary>
    private static double? Twips(string? v) =>
        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t / 20.0 : null;

    /// <summary>
    /// Example: w="2880" → 144 pt. Attributes left out take the defaults set below, and a frame
    /// with a drop cap but no positive line count gets 3 lines.
    /// </summary>
    private static FrameProps FrameFrom(WP.FrameProperties fp)
    {
        var props = new FrameProps
        {
            Width = Twips(Attr(fp, "w")),
            Height = Twips(Attr(fp, "h")),
            X = Twips(Attr(fp, "x")),
            Y = Twips(Attr(fp, "y")),
            XAlign = Attr(fp, "xAlign"),
            YAlign = Attr(fp, "yAlign")
        };
        props.HeightRule = Attr(fp, "hRule") ?? "auto";
        props.HAnchor = Attr(fp, "hAnchor") ?? "text";
        props.VAnchor = Attr(fp, "vAnchor") ?? "text";
        props.Wrap = Attr(fp, "wrap") ?? "around";
        props.HSpace = Twips(Attr(fp, "hSpace")) ?? 0;
        props.VSpace = Twips(Attr(fp, "vSpace")) ?? 0;
        var dc = Attr(fp, "dropCap");
        if (dc != null && dc != "none")
        {
            props.DropCap = dc;
            props.Lines = int.TryParse(Attr(fp, "lines"), out var ln) && ln > 0 ? ln : 3;
        }
        return props;
    }

    /// <summary>
    /// Null or any unknown value maps to Margin.
    /// </summary>
    private static FrameRef RefOf(string? v) => v switch
    {
        "page" => FrameRef.Page, "column" => FrameRef.Column, "paragraph" => FrameRef.Paragraph,
        "line" => FrameRef.Line, "character" => FrameRef.Character, _ => FrameRef.Margin,
    };

    /// <summary>
    /// Null or any unknown value maps to None.
    /// </summary>
    private static FrameAlign AlignOf(string? v) => v switch
    {
        "left" => FrameAlign.Left, "center" => FrameAlign.Center, "right" => FrameAlign.Right,
        "inside" => FrameAlign.Inside, "outside" => FrameAlign.Outside,
        "top" => FrameAlign.Top, "bottom" => FrameAlign.Bottom, _ => FrameAlign.None,
    };

    /// <summary>A length property of a CSS-like style string, in points.</summary>
    private static double? CssLength(string style, string name)
    {
        // The property must start the string or follow a semicolon. The name is inserted into the
        // pattern unescaped, and only unsigned numbers match, so "left:-5pt" gives null.
        var m = System.Text.RegularExpressions.Regex.Match(style, "(?:^|;)\\s*" + name + "\\s*:\\s*([0-9.]+)\\s*(pt|in|cm|mm|px|pc)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        // Example: "2in" → 144, "1.5cm" → about 42.52, "10px" → 7.5; a missing unit means points.
        return m.Groups[2].Value.ToLowerInvariant() switch
        {
            "in" => v * 72,
            "cm" => v * 72 / 2.54,
            "mm" => v * 72 / 25.4,
            "px" => v * 0.75,
            "pc" => v * 12,
            _ => v,   // pt
        };
    }

    private ImageData? ReadDrawing(WP.Drawing drawing) => ImageFrom(drawing);


    /// <summary>
    /// True for any of the four major theme slots.
    /// </summary>
    private static bool IsMajorTheme(WP.ThemeFontValues v) =>
        v == WP.ThemeFontValues.MajorAscii || v == WP.ThemeFontValues.MajorHighAnsi ||
        v == WP.ThemeFontValues.MajorBidi || v == WP.ThemeFontValues.MajorEastAsia;

    /// <summary>
    /// A missing value counts as on, as an OOXML on/off element with no val does.
    /// </summary>
    private static bool OnOff(O.OnOffValue? v) => v == null || v.Value;

    /// <summary>A border's colour; null for <c>auto</c> or anything but six hex digits.</summary>
    private static Rgb? BorderColorOf(WP.BorderType b)
    {
        // Unlike Rule, which turns such colours into black, this gives null.
        var c = b.Color?.Value;
        if (c == null || c.Equals("auto", StringComparison.OrdinalIgnoreCase) || c.Length != 6) return null;
        return Rgb.FromHex(c);
    }

    /// <summary>
    /// Example: "240" → 12 pt; null or unparsable → null.
    /// </summary>
    private static double? Tw(O.StringValue? v) =>
        v?.Value != null && double.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t / 20.0 : null;

    /// <summary>
    /// Returns null for a missing or unresolved relationship id, or for a part that is neither a
    /// header nor a footer. Otherwise the band's paragraphs are walked with inBand set.
    /// </summary>
    private List<Paragraph>? ReadBand(string? relId)
    {
        if (relId == null) return null;
        OpenXmlPart part;
        try { part = _main.GetPartById(relId); } catch { return null; }
        O.OpenXmlElement? root = part switch
        {
            HeaderPart h => h.Header,
            FooterPart f => f.Footer,
            _ => null
        };
        if (root == null) return null;
        var paras = new List<Paragraph>();
        Walk(root, paras, inBand: true);
        return paras;
    }

    /// <summary>
    /// Stack of open fields, the innermost on top; enumerating a Stack&lt;T&gt; visits the top
    /// first, which all the lookups below rely on.
    /// </summary>
    private sealed class FieldState
    {
        public readonly Stack<Frame> Stack = new();

        /// <summary>The innermost field whose result is being read, or null inside an instruction.</summary>
        public FieldSpan? CurrentCode
        {
            // Frames without a span are skipped, but a frame still in its instruction ends the
            // search with null.
            get
            {
                foreach (var f in Stack)
                {
                    if (!f.InResult) return null;
                    if (f.Code != null) return f.Code;
                }
                return null;
            }
        }

        /// <summary>As <see cref="CurrentCode"/>, skipping the innermost frame.</summary>
        public FieldSpan? EnclosingCode
        {
            // Example: with the stack [inner, outer], this looks past inner and returns outer's
            // span when outer is in its result.
            get
            {
                bool first = true;
                foreach (var f in Stack)
                {
                    if (first) { first = false; continue; }
                    if (!f.InResult) return null;
                    if (f.Code != null) return f.Code;
                }
                return null;
            }
        }

        /// <summary>
        /// Counts one result run on the innermost field with a span, unless a frame still in its
        /// instruction is met first.
        /// </summary>
        public void CountResult()
        {
            foreach (var f in Stack)
            {
                if (!f.InResult) return;
                if (f.Code != null)
                {
                    f.ResultRuns++;
                    return;
                }
            }
        }

        /// <summary>
        /// Every frame is checked, not just the innermost: any frame in its instruction, any TOC
        /// frame or any band page frame suppresses output. An empty stack does not.
        /// </summary>
        public bool Suppress
        {
            get
            {
                foreach (var f in Stack)
                {
                    if (!f.InResult) return true;
                    if (f.IsToc) return true;
                    if (f.IsBandPage) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Example: "PAGE \* roman" and "NUMPAGES" match; "PAGEREF _Toc1" does not.
        /// </summary>
        public static bool IsPageField(string instr)
        {
            var u = instr.Trim().ToUpperInvariant();
            return (u.StartsWith("PAGE") && !u.StartsWith("PAGEREF"))
                || u.StartsWith("NUMPAGES")
                || u.StartsWith("SECTIONPAGES");
        }

        /// <summary>
        /// Example: "TOC \o" matches but "TOCX" does not; index and bibliography instructions also
        /// count.
        /// </summary>
        public static bool IsTocInstr(string instr)
        {
            var t = instr.TrimStart();
            return (t.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) && (t.Length == 3 || char.IsWhiteSpace(t[3])))
                || TocFieldSpec.IsIndexInstruction(instr)
                || CitationFields.IsBibliography(instr);
        }

        /// <summary>
        /// Unlike IsXe, a bare "TC" with nothing after it does not match.
        /// </summary>
        public static bool IsTcInstr(string instr)
        {
            var t = instr.TrimStart();
            return t.StartsWith("TC", StringComparison.OrdinalIgnoreCase) && t.Length > 2 && char.IsWhiteSpace(t[2]);
        }

        /// <summary>
        /// One open field: whether reading has reached its result, its kind flags, its span, and
        /// how many result runs it has produced so far.
        /// </summary>
        public sealed class Frame
        {
            public bool InResult;
            public bool IsToc;
            public bool IsBandPage;
            public bool Locked;
            public FieldSpan? Code;
            public bool HadSeparate;
            public int ResultRuns;
            public StringBuilder Instr = new();
        }
    }
}
