/*
 * Reads a Word package's parts into the document model: the theme's font scheme, the settings, the
 * list definitions, the styles, the comments, and then each paragraph with its runs, fields,
 * pictures, floating frames, tables and section properties. Work is shared through reader fields
 * instead of return values. The theme fonts feed RunFormatFrom, the numbering tables feed
 * ApplyNumbering, the field stack and TOC markers span runs and paragraphs, `_pendingTable` hands
 * a table to the paragraph after it, and `_prevSection` passes header and footer bands to the next
 * section. Values are taken when an element is read, so the theme, settings and numbering must be
 * read before the styles, paragraphs and sections that refer to them. Sections must also be read
 * in document order.
 */
using System.Globalization;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using WP = DocumentFormat.OpenXml.Wordprocessing;
using O = DocumentFormat.OpenXml;
using TorsaLio.Model;

namespace TorsaLio.Io.Docx;

// The package parts, paragraphs, runs, tables and sections, read by element name and attribute
// the way the rest of the reader does, so an element the SDK types differently is still read.
public sealed partial class DocxReader
{
    // num id → its abstract definition.
    private readonly Dictionary<int, int> _numAbstract = new();
    // The previous section, whose headers and footers a section without its own inherits.
    private SectionProperties? _prevSection;

    // -------- theme, settings --------

    private static XElement? Xml(OpenXmlPart? part)
    {
        // A missing part gives null. So does any failure in opening or parsing its stream, which
        // makes ReadTheme and the comments-extension step in ReadComments quietly skip a part they
        // can't load.
        if (part == null) return null;
        try { using var s = part.GetStream(); return XDocument.Load(s).Root; }
        catch { return null; }
    }

    /// <summary>
    /// Fills the major and minor theme fonts that RunFormatFrom and ThemeEastAsianFace later
    /// resolve theme font names against. A document without a theme part or a font scheme leaves
    /// them as they were.
    /// </summary>
    private void ReadTheme()
    {
        var root = Xml(_main.ThemePart);
        if (root == null) return;
        // The font scheme and its font elements are in the DrawingML main namespace, not the
        // WordprocessingML one, so names are built from this namespace.
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        var scheme = root.Descendants(a + "fontScheme").FirstOrDefault();
        if (scheme == null) return;
        // Fills one slot, major or minor. It takes the Latin typeface, the East Asian typeface,
        // and each script-specific face keyed by its script attribute. A missing or empty typeface
        // leaves the earlier value in place, and a later script entry with the same script
        // replaces an earlier one.
        void Slot(XElement? font, bool major)
        {
            if (font == null) return;
            var latin = font.Element(a + "latin")?.Attribute("typeface")?.Value;
            if (!string.IsNullOrEmpty(latin)) { if (major) _majorFont = latin; else _minorFont = latin; }
            var ea = font.Element(a + "ea")?.Attribute("typeface")?.Value;
            if (!string.IsNullOrEmpty(ea)) { if (major) _themeEaMajor = ea; else _themeEaMinor = ea; }
            foreach (var f in font.Elements(a + "font"))
                if (f.Attribute("script")?.Value is { Length: > 0 } script && f.Attribute("typeface")?.Value is { Length: > 0 } face)
                    (major ? _themeScriptsMajor : _themeScriptsMinor)[script] = face;
        }
        // Major fonts go to the major slots and minor fonts to the minor ones. RunFormatFrom picks
        // between them by whether a theme name begins with "major".
        Slot(scheme.Element(a + "majorFont"), true);
        Slot(scheme.Element(a + "minorFont"), false);
    }

    private void ReadSettings()
    {
        // Each settings child is matched by local name and reads its "val" attribute. Children not
        // named below are ignored.
        var settings = _main.DocumentSettingsPart?.Settings;
        if (settings == null) return;
        foreach (var e in settings.ChildElements)
        {
            string? val = Attr(e, "val");
            switch (e.LocalName)
            {
                // Only a positive Twips result replaces the default tab stop. A zero, negative or
                // unreadable value keeps the document's own default.
                case "defaultTabStop": if (Twips(val) is > 0 and var tab) _doc.DefaultTabStop = tab; break;
                // The even-and-odd and mirror flags stay in reader fields. SectionFrom copies them
                // into every section, so settings must be read before any section.
                case "evenAndOddHeaders": _evenOdd = On(val); break;
                case "mirrorMargins": _mirror = On(val); break;
                case "autoHyphenation": _doc.AutoHyphenation = On(val); break;
                case "hyphenationZone": if (Twips(val) is > 0 and var zone) _doc.HyphenationZone = zone; break;
                case "consecutiveHyphenLimit": if (int.TryParse(val, out var lim)) _doc.ConsecutiveHyphenLimit = lim; break;
                // The file's flag is negative, so it is inverted: doNotHyphenateCaps on means
                // HyphenateCaps false.
                case "doNotHyphenateCaps": _doc.HyphenateCaps = !On(val); break;
                case "trackRevisions": _doc.TrackChanges = On(val); break;
                case "themeFontLang": if (Attr(e, "eastAsia") is { Length: > 0 } eal) _doc.EastAsianLanguage = eal; break;
                // Footnote and endnote properties share one block. Their numFmt sets the number
                // format and their numStart sets the first number, for the kind `end` selects.
                case "footnotePr":
                case "endnotePr":
                {
                    bool end = e.LocalName == "endnotePr";
                    foreach (var c in e.ChildElements)
                    {
                        if (c.LocalName == "numFmt" && Attr(c, "val") is { } nf)
                        {
                            var fmt = NoteFormatOf(new WP.NumberFormatValues(nf));
                            if (end) _doc.EndnoteNumberFormat = fmt; else _doc.FootnoteNumberFormat = fmt;
                        }
                        else if (c.LocalName == "numStart" && int.TryParse(Attr(c, "val"), out var st))
                        {
                            // A numStart that doesn't parse as an integer leaves the start
                            // unchanged.
                            if (end) _doc.EndnoteStart = st; else _doc.FootnoteStart = st;
                        }
                    }
                    break;
                }
                case "compat":
                    // The compatibility mode is searched among all descendants of compat. When
                    // several compatibilityMode settings parse, the last one found wins.
                    foreach (var c in e.Descendants())
                        if (c.LocalName == "compatSetting" && Attr(c, "name") == "compatibilityMode" && int.TryParse(Attr(c, "val"), out var mode))
                            _doc.CompatibilityMode = mode;
                    break;
            }
        }
    }

    /// <summary>An on/off attribute: absent is on, as a bare toggle element means true.</summary>
    private static bool On(string? val) => val is null || val is not ("0" or "false" or "off");

    // -------- numbering --------

    private void ReadNumbering()
    {
        var numbering = _main.NumberingDefinitionsPart?.Numbering;
        if (numbering == null) return;
        // Per abstract definition and level: the level element.
        var levels = new Dictionary<(int abs, int lvl), O.OpenXmlElement>();
        // First pass, over the abstract definitions. Each level is recorded by (abstract id,
        // level), together with its list kind, number format and any start other than 1. An
        // abstract definition or level whose id doesn't parse is skipped.
        foreach (var an in numbering.ChildElements.Where(x => x.LocalName == "abstractNum"))
        {
            if (!int.TryParse(Attr(an, "abstractNumId"), out var abs)) continue;
            foreach (var lvl in an.ChildElements.Where(x => x.LocalName == "lvl"))
            {
                if (!int.TryParse(Attr(lvl, "ilvl"), out var il)) continue;
                // The level element is kept so that the second pass can use it for any num
                // instance without a level override.
                levels[(abs, il)] = lvl;
                var fmtVal = Attr(Child(lvl, "numFmt"), "val");
                bool bullet = fmtVal == "bullet";
                // Only numFmt "bullet" makes a bulleted level. "none", any other format and a
                // missing numFmt all count as numbered.
                _numKinds[(abs, il)] = fmtVal == "none" ? ListKind.Number : bullet ? ListKind.Bullet : ListKind.Number;
                // Bullets and levels without a numFmt take Decimal, so every (abstract, level)
                // pair read here has a format for ApplyNumbering.
                _numFormats[(abs, il)] = bullet || fmtVal == null ? NumberFormat.Decimal : NumberFormatOf(new WP.NumberFormatValues(fmtVal));
                // A start of 1 is not stored. For example, start 5 at level 0 of abstract
                // definition 3 becomes ListStartsAtLevel[(3, 0)] = 5.
                if (int.TryParse(Attr(Child(lvl, "start"), "val"), out var start) && start != 1)
                    _doc.ListStartsAtLevel[(abs, il)] = start;
            }
        }
        // Second pass, over the num instances. Each instance maps to its abstract definition, and
        // for each of the nine levels (0–8) it builds the marker, indent, spacing and
        // legal-numbering entries keyed by (num id, level).
        foreach (var num in numbering.ChildElements.Where(x => x.LocalName == "num"))
        {
            // A num without a readable numId, or without a readable abstractNumId, is skipped and
            // gets no entry in `_numAbstract`. ApplyNumbering then treats paragraphs that name it
            // as not in a list.
            if (!int.TryParse(Attr(num, "numId"), out var numId)) continue;
            if (!int.TryParse(Attr(Child(num, "abstractNumId"), "val"), out var abs)) continue;
            _numAbstract[numId] = abs;
            var overrides = num.ChildElements.Where(x => x.LocalName == "lvlOverride").ToList();
            for (int il = 0; il < 9; il++)
            {
                // The override for a level is matched by comparing its ilvl attribute with the
                // level number written in invariant digits.
                var ov = overrides.FirstOrDefault(o => Attr(o, "ilvl") == il.ToString(CultureInfo.InvariantCulture));
                // An override that holds its own lvl replaces the abstract level as a whole.
                // Otherwise the abstract level is used, and a level found in neither place is
                // skipped after the start override check.
                var lvl = (ov != null ? Child(ov, "lvl") : null) ?? levels.GetValueOrDefault((abs, il));
                // Only a level-0 startOverride is kept, stored under the num id. Start overrides
                // for the other levels are not read.
                if (ov != null && int.TryParse(Attr(Child(ov, "startOverride"), "val"), out var so) && il == 0)
                    _doc.ListStarts[numId] = so;
                if (lvl == null) continue;
                var text = Attr(Child(lvl, "lvlText"), "val") ?? "";
                var rPr = Child(lvl, "rPr");
                var rf = RunFormatFrom(rPr);
                // The marker text is lvlText's pattern, or an empty string when there is none. The
                // font, color and size come from the level's rPr.
                _numBullets[(numId, il)] = (text, rf.FontFamily, rf.Color, rf.FontSize);
                var pPr = Child(lvl, "pPr");
                var ind = Child(pPr, "ind");
                // Indents are stored only when the level has an ind element. Left falls back to
                // start, and each of the three values may still be null.
                if (ind != null)
                    _numIndents[(numId, il)] = (Twips(Attr(ind, "left") ?? Attr(ind, "start")), Twips(Attr(ind, "hanging")), Twips(Attr(ind, "firstLine")));
                var sp = Child(pPr, "spacing");
                if (sp != null) _numSpacing[(numId, il)] = (Twips(Attr(sp, "before")), Twips(Attr(sp, "after")));
                // isLgl with no val attribute counts as on, through On(null).
                if (Child(lvl, "isLgl") is { } lgl) _numLegal[(numId, il)] = On(Attr(lgl, "val"));
            }
        }
    }

    /// <summary>An mc:AlternateContent's first choice (else its fallback); any other element itself.</summary>
    private static O.OpenXmlElement OneChoice(O.OpenXmlElement e) =>
        e.LocalName != "AlternateContent" ? e
        : e.ChildElements.FirstOrDefault(c => c.LocalName == "Choice") ?? e.ChildElements.FirstOrDefault(c => c.LocalName == "Fallback") ?? e;

    /// <summary>
    /// Returns the first direct child with the local name, or null when `e` is null or has no such
    /// child. Calls can therefore chain, as Child(Child(e, "a"), "b"), without null checks.
    /// </summary>
    private static O.OpenXmlElement? Child(O.OpenXmlElement? e, string localName) =>
        e?.ChildElements.FirstOrDefault(c => c.LocalName == localName);

    /// <summary>A paragraph's list membership from a numPr: kind, level, counter and marker.</summary>
    private void ApplyNumbering(ParagraphFormat f, O.OpenXmlElement numPr)
    {
        // The level is clamped into 0–8: ilvl 12 becomes 8 and -3 becomes 0. A missing or
        // unreadable ilvl counts as 0.
        int il = int.TryParse(Attr(Child(numPr, "ilvl"), "val"), out var l) ? Math.Clamp(l, 0, 8) : 0;
        // Without a readable numId, only an explicit ilvl changes the format, and it changes only
        // ListLevel. The list kind and id come from elsewhere or stay unset.
        if (!int.TryParse(Attr(Child(numPr, "numId"), "val"), out var numId)) { if (Child(numPr, "ilvl") != null) f.ListLevel = il; return; }
        // numId 0 takes an inherited list away.
        if (numId == 0 || !_numAbstract.TryGetValue(numId, out var abs)) { f.List = ListKind.None; return; }
        // Kind and number format are looked up by abstract id. The marker, indents, spacing and
        // legal flag are looked up by num id, because overrides can make them differ between
        // instances of one abstract definition.
        var kind = _numKinds.GetValueOrDefault((abs, il), ListKind.Number);
        f.List = kind;
        f.ListLevel = il;
        f.ListId = numId;
        if (kind == ListKind.Number) f.ListNumberFormat = _numFormats.GetValueOrDefault((abs, il), NumberFormat.Decimal);
        // The marker text is set for numbered and bulleted lists alike. Only bullets take the
        // level's font, color and size.
        if (_numBullets.TryGetValue((numId, il), out var b))
        {
            f.ListBulletText = b.ch;
            if (kind == ListKind.Bullet)
            {
                f.ListBulletFont = b.font;
                f.ListBulletColor = b.color;
                f.ListBulletSize = b.size;
            }
        }
        if (_numIndents.TryGetValue((numId, il), out var ind))
        {
            // A hanging indent wins over firstLine and is stored as a negative first-line indent.
            // A hanging value h gives FirstLineIndent -h.
            if (ind.left is { } left) f.LeftIndent = left;
            if (ind.hanging is { } h) f.FirstLineIndent = -h;
            else if (ind.first is { } fl) f.FirstLineIndent = fl;
        }
        if (_numSpacing.TryGetValue((numId, il), out var sp))
        {
            if (sp.before is { } sb) f.SpaceBefore = sb;
            if (sp.after is { } sa) f.SpaceAfter = sa;
        }
        if (_numLegal.TryGetValue((numId, il), out var legal)) f.ListLegal = legal;
    }

    // -------- styles --------

    private void ReadStyles()
    {
        // Reads docDefaults into the sheet's default formats, and each style element into a Style
        // added to the sheet. Theme fonts must already be read for theme font names in style rPr
        // to resolve.
        var styles = _main.StyleDefinitionsPart?.Styles;
        if (styles == null) return;
        var sheet = _doc.Styles;
        foreach (var e in styles.ChildElements)
        {
            // Document defaults: the run defaults are merged into the sheet's DefaultRun. The East
            // Asian face and its theme choice are kept apart, in reader fields.
            if (e.LocalName == "docDefaults")
            {
                var rPr = Child(Child(e, "rPrDefault"), "rPr");
                var pPr = Child(Child(e, "pPrDefault"), "pPr");
                if (rPr != null)
                {
                    sheet.DefaultRun = sheet.DefaultRun.MergedWith(RunFormatFrom(rPr));
                    var fonts = Child(rPr, "rFonts");
                    _defaultEa = Attr(fonts, "eastAsia");
                    // eastAsiaTheme counts as major when its name begins with "major" and as minor
                    // otherwise.
                    if (Attr(fonts, "eastAsiaTheme") is { } t) _defaultEaMajor = t.StartsWith("major", StringComparison.Ordinal);
                }
                // Word's own default when the file gives none is single spacing, no space after.
                sheet.DefaultParagraph = sheet.DefaultParagraph.MergedWith(new ParagraphFormat { SpaceAfter = 0, SpaceBefore = 0, LineSpacing = 1.0, LineSpacingRule = LineSpacingRule.Multiple })
                    .MergedWith(ParagraphFormatFrom(pPr));
                // docDefaults is fully handled, so it is not also read as a style.
                continue;
            }
            // Children other than style elements, such as latentStyles, are ignored.
            if (e.LocalName != "style") continue;
            var id = Attr(e, "styleId");
            // A style without a styleId can't be referred to and is dropped.
            if (string.IsNullOrEmpty(id)) continue;
            // A missing type counts as a paragraph style, and any type not listed below also
            // becomes a paragraph style.
            var type = Attr(e, "type") ?? "paragraph";
            var kind = type switch { "character" => StyleKind.Character, "table" => StyleKind.Table, "numbering" => StyleKind.Numbering, _ => StyleKind.Paragraph };
            var name = Attr(Child(e, "name"), "val") ?? id;
            var sPPr = Child(e, "pPr");
            var sRPr = Child(e, "rPr");
            // A style is hidden when semiHidden or hidden is on. A bare element counts as on. Its
            // outline level is the file's 0-based outlineLvl plus one, so val 0 gives 1. Without
            // one, a name such as "heading 3" gives 3, and "heading 10" gives none.
            var style = new Style
            {
                Id = id,
                Name = name,
                Kind = kind,
                BasedOn = Attr(Child(e, "basedOn"), "val"),
                NextStyle = Attr(Child(e, "next"), "val"),
                Hidden = Child(e, "semiHidden") is { } sh && On(Attr(sh, "val")) || Child(e, "hidden") is { } hd && On(Attr(hd, "val")),
                Paragraph = ParagraphFormatFrom(sPPr),
                Run = RunFormatFrom(sRPr),
            };
            // Outline levels are 0-based in the file; a heading's name gives one when the file does not.
            if (int.TryParse(Attr(Child(sPPr, "outlineLvl"), "val"), out var ol) && ol < 9) style.OutlineLevel = ol + 1;
            else if (name.StartsWith("heading ", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[8..], out var hl) && hl is >= 1 and <= 9)
                style.OutlineLevel = hl;
            // The Normal style's East Asian font and theme choice are kept in their own fields,
            // next to the docDefaults ones read above.
            if (id == StyleSheet.NormalId)
            {
                var fonts = Child(sRPr, "rFonts");
                _normalEa = Attr(fonts, "eastAsia");
                if (Attr(fonts, "eastAsiaTheme") is { } t) _normalEaMajor = t.StartsWith("major", StringComparison.Ordinal);
            }
            sheet.Add(style);
        }
    }

    // -------- comments --------

    private void ReadComments()
    {
        // Reads each comment with its paragraphs, then the optional comments-extension part for
        // done marks and reply links.
        var comments = _main.WordprocessingCommentsPart?.Comments;
        if (comments == null) return;
        // The map is keyed by paraId without regard to case, so ids that differ only in letter
        // case between the two parts still match.
        var byParaId = new Dictionary<string, Comment>(StringComparer.OrdinalIgnoreCase);
        foreach (var ce in comments.ChildElements.Where(x => x.LocalName == "comment"))
        {
            // A comment whose id doesn't parse as an integer is skipped entirely.
            if (!int.TryParse(Attr(ce, "id"), out var id)) continue;
            // The date is parsed in the invariant culture and adjusted to universal time. A
            // missing or unparseable date leaves it null.
            var c = new Comment
            {
                Id = id,
                Author = Attr(ce, "author") ?? "",
                Initials = Attr(ce, "initials") ?? "",
                Date = DateTime.TryParse(Attr(ce, "date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d : null,
            };
            // The comment's paragraphs are read with inBand true, so they take no section
            // properties and no pending table.
            Walk(ce, c.Paragraphs, inBand: true);
            // A comment with no paragraphs still gets one empty CommentText paragraph, so it
            // always has a place for its text.
            if (c.Paragraphs.Count == 0) c.Paragraphs.Add(new Paragraph { StyleId = "CommentText" });
            // Replies and the done mark are keyed by the last paragraph's id.
            if (ce.ChildElements.LastOrDefault(x => x.LocalName == "p") is { } lastP && Attr(lastP, "paraId") is { } pid)
                byParaId[pid] = c;
            // Comments are added in file order.
            _doc.Comments.Add(c);
        }
        // The extension part is read only after every comment is in the map, so a reply finds its
        // parent whatever order the comments stand in.
        var ex = Xml(_main.WordprocessingCommentsExPart);
        if (ex == null) return;
        foreach (var x in ex.Elements().Where(x => x.Name.LocalName == "commentEx"))
        {
            // Attributes are matched by local name only, so their namespace prefix doesn't matter.
            string? Get(string n) => x.Attributes().FirstOrDefault(a => a.Name.LocalName == n)?.Value;
            if (Get("paraId") is not { } pid || !byParaId.TryGetValue(pid, out var c)) continue;
            // Only "1" or "true" marks a comment done; any other value clears it.
            c.Done = Get("done") is "1" or "true";
            // A reply's ParentId is the parent comment's Id, found through the parent's paraId. An
            // unknown parent leaves ParentId unset.
            if (Get("paraIdParent") is { } parent && byParaId.TryGetValue(parent, out var pc)) c.ParentId = pc.Id;
        }
    }

    // -------- paragraphs --------

    private void ReadParagraph(WP.Paragraph p, List<Paragraph> into, bool inBand)
    {
        // Builds one or more model paragraphs from a w:p and appends them to `into`. Breaks can
        // split it, a table can attach to it, and inside a contents field's result it can be
        // dropped.
        var pPr = p.ParagraphProperties;
        // A paragraph without a pStyle takes "Normal".
        var para = new Paragraph { StyleId = pPr?.ParagraphStyleId?.Val?.Value ?? "Normal" };
        para.Format = ParagraphFormatFrom(pPr);
        // The paragraph mark's rPr gives the mark's format. An ins or del inside it records the
        // mark's revision, and when several are present the last one wins. An inserted mark also
        // keeps who inserted it and when.
        if (Child(pPr, "rPr") is { } mark)
        {
            para.MarkFormat = RunFormatFrom(mark);
            foreach (var c in mark.ChildElements)
            {
                if (c.LocalName is not ("ins" or "del")) continue;
                para.MarkRevision = c.LocalName == "ins" ? RevisionKind.Inserted : RevisionKind.Deleted;
                para.MarkRevisionAuthor = Attr(c, "author");
                para.MarkRevisionDate = DateTime.TryParse(Attr(c, "date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var md) ? md : null;
                if (para.MarkRevision == RevisionKind.Inserted) { para.MarkInsertedBy = para.MarkRevisionAuthor; para.MarkInsertedDate = para.MarkRevisionDate; }
            }
        }
        // A tracked paragraph format change keeps the earlier format and style; a missing earlier
        // style counts as Normal. When the mark has no insert or delete revision, the paragraph is
        // marked Formatted with the change's author and date.
        if (Child(pPr, "pPrChange") is { } change)
        {
            var before = Child(change, "pPr");
            para.FormatBefore = ParagraphFormatFrom(before);
            para.StyleIdBefore = Attr(Child(before, "pStyle"), "val") ?? "Normal";
            para.FormatChangeAuthor = Attr(change, "author");
            para.FormatChangeDate = DateTime.TryParse(Attr(change, "date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var cd) ? cd : null;
            if (para.MarkRevision == RevisionKind.None)
            {
                para.MarkRevision = RevisionKind.Formatted;
                para.MarkRevisionAuthor = para.FormatChangeAuthor;
                para.MarkRevisionDate = para.FormatChangeDate;
            }
        }
        if (pPr?.FrameProperties is { } fp) para.Frame = FrameFrom(fp);

        // A paragraph that starts inside a contents field's result is that result, which layout
        // generates afresh; only the paragraph holding the field is kept.
        bool inToc = !inBand && _tocBeginPara != null;
        // `pieces` starts with this paragraph. Inline reading may add more pieces when page or
        // column breaks split it, and runs always go into the last piece.
        var pieces = new List<Paragraph> { para };
        ReadInlines(p, pieces, _fieldState, inBand);
        // Section properties are read only in the body. Bands, notes, comments and text boxes
        // never end a section.
        var sectPr = inBand ? null : pPr?.SectionProperties;
        // `inToc` was taken before the inline reading, so the paragraph that opens the contents
        // field isn't dropped. It also carries the TocField set by EndInstruction.
        if (inToc && !pieces.Any(x => x.TocField != null))
        {
            // All on an empty list is true, so a paragraph with no runs at all is dropped as well.
            // Its section end, if any, goes to the last paragraph already read, so the section
            // break isn't lost.
            if (pieces.All(x => x.Runs.All(r => r.Kind == RunKind.Text && r.Text.Length == 0)))
            {
                if (sectPr != null && into.Count > 0) into[^1].SectionEnd = SectionFrom(sectPr);
                // `_tocEndedHere` is set by EndField when the contents field's end falls in this
                // paragraph. Clearing only after the paragraph keeps that paragraph itself in the
                // field's range.
                if (_tocEndedHere) ClearToc();
                return;
            }
        }
        if (_tocEndedHere) ClearToc();
        // A break at the end leaves an empty continuation; the break's own paragraph stands for it,
        // so a page-break paragraph reads back as one paragraph.
        if (pieces.Count > 1 && pieces[^1].Runs.Count == 0 && pieces[^1].Bookmarks == null && pieces[^1].TcEntries.Count == 0
            && pieces[^1].Frames.Count == 0 && pieces[^2].Runs.Count == 1 && pieces[^2].Runs[0].Kind is RunKind.PageBreak or RunKind.ColumnBreak)
        {
            // For example, a w:p holding only a page-break w:br gives [break, empty], because
            // RunContent puts the break in the empty current piece and adds a fresh one. The empty
            // one is removed and its mark format moves to the break paragraph.
            pieces[^2].MarkFormat = pieces[^1].MarkFormat;
            pieces.RemoveAt(pieces.Count - 1);
        }
        // A table read just before this paragraph is carried by the first piece. In bands the
        // field is left for a body paragraph.
        if (!inBand && _pendingTable != null)
        {
            pieces[0].TableBefore = _pendingTable;
            _pendingTable = null;
        }
        // The pieces before the last are normalized. The last goes to FinishTocPiece with the
        // paragraph properties, or null in a band.
        for (int i = 0; i < pieces.Count - 1; i++) pieces[i].Normalize();
        FinishTocPiece(pieces[^1], inBand ? null : pPr);
        into.AddRange(pieces);
    }

    /// <summary>Direct paragraph properties (w:pPr, a style's pPr, a numbering level's pPr).</summary>
    private ParagraphFormat ParagraphFormatFrom(O.OpenXmlElement? pPr)
    {
        // An element without pPr gives an empty format, so callers can merge it without checks.
        var f = new ParagraphFormat();
        if (pPr == null) return f;
        // The list's indents come first, so the paragraph's own indents win over them.
        if (Child(pPr, "numPr") is { } numPr) ApplyNumbering(f, numPr);
        // Each child sets only the properties it names. Later children of the same kind overwrite
        // earlier ones.
        foreach (var e in pPr.ChildElements)
        {
            string? val = Attr(e, "val");
            switch (e.LocalName)
            {
                case "jc":
                    // "start", "left" and unknown values all map to Left; "end" maps to Right. The
                    // justify variants, including the kashida and Thai ones, all map to Justify.
                    f.Alignment = val switch
                    {
                        "center" => Alignment.Center, "right" or "end" => Alignment.Right,
                        "both" or "distribute" or "lowKashida" or "mediumKashida" or "highKashida" or "thaiDistribute" => Alignment.Justify,
                        _ => Alignment.Left,
                    };
                    break;
                case "spacing":
                    if (Twips(Attr(e, "before")) is { } sb) f.SpaceBefore = sb;
                    if (Twips(Attr(e, "after")) is { } sa) f.SpaceAfter = sa;
                    // beforeLines is hundredths of a line, taken here as a 12-point line: 100
                    // gives 12 and 50 gives 6. It is read after "before", so it wins when both are
                    // present.
                    if (Attr(e, "beforeLines") is { } bl && double.TryParse(bl, NumberStyles.Float, CultureInfo.InvariantCulture, out var bln)) f.SpaceBefore = bln / 100.0 * 12;
                    if (Attr(e, "line") is { } line && double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var ln))
                    {
                        var rule = Attr(e, "lineRule");
                        if (rule is null or "auto") { f.LineSpacingRule = LineSpacingRule.Multiple; f.LineSpacing = ln / 240.0; }
                        else { f.LineSpacingRule = rule == "exact" ? LineSpacingRule.Exact : LineSpacingRule.AtLeast; f.LineSpacing = ln / 20.0; }
                    }
                    break;
                case "ind":
                    // "left" and "right" fall back to the writing-direction names "start" and
                    // "end".
                    if (Twips(Attr(e, "left") ?? Attr(e, "start")) is { } left) f.LeftIndent = left;
                    if (Twips(Attr(e, "right") ?? Attr(e, "end")) is { } right) f.RightIndent = right;
                    // A hanging indent wins over firstLine and becomes a negative first-line
                    // indent, as in ApplyNumbering. Because numbering was applied first, these
                    // direct indents replace the list's.
                    if (Twips(Attr(e, "hanging")) is { } hang) f.FirstLineIndent = -hang;
                    else if (Twips(Attr(e, "firstLine")) is { } first) f.FirstLineIndent = first;
                    break;
                // Each toggle reads through On, so a bare element with no val switches the
                // property on.
                case "pageBreakBefore": f.PageBreakBefore = On(val); break;
                case "keepNext": f.KeepWithNext = On(val); break;
                case "keepLines": f.KeepLinesTogether = On(val); break;
                case "widowControl": f.WidowControl = On(val); break;
                case "contextualSpacing": f.ContextualSpacing = On(val); break;
                case "suppressAutoHyphens": f.SuppressHyphenation = On(val); break;
                case "shd":
                {
                    var fill = Attr(e, "fill");
                    // Only a six-character fill other than "auto" sets a shading color. A clear or
                    // nil pattern with no fill, or with an auto fill, sets NoShading.
                    if (fill is { Length: 6 } && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase)) f.Shading = Rgb.FromHex(fill);
                    else if (val is "clear" or "nil" && (fill is null || fill.Equals("auto", StringComparison.OrdinalIgnoreCase))) f.NoShading = true;
                    break;
                }
                case "pBdr":
                    foreach (var b in e.ChildElements)
                    {
                        // Only children the SDK types as borders are read. A border with no rule
                        // gets width 0. The space attribute is read only when it parses as a
                        // number.
                        if (b is not WP.BorderType bt) continue;
                        var r = Rule(bt);
                        double w = r is { } rr ? rr.Width : 0;
                        double? space = double.TryParse(Attr(b, "space"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : null;
                        var color = BorderColorOf(bt);
                        switch (b.LocalName)
                        {
                            case "top": f.TopBorderWidth = w; f.TopBorderSpace = space; f.TopBorderColor = color; break;
                            case "bottom": f.BottomBorderWidth = w; f.BottomBorderSpace = space; f.BottomBorderColor = color; break;
                            case "left": f.LeftBorderWidth = w; f.LeftBorderSpace = space; f.LeftBorderColor = color; break;
                            case "right": f.RightBorderWidth = w; f.RightBorderSpace = space; f.RightBorderColor = color; break;
                        }
                    }
                    break;
                case "tabs":
                    // A tabs element replaces any earlier tab list with a new one. A tab without a
                    // readable position is skipped, and "clear" tabs are kept as Clear entries.
                    f.Tabs = new List<TabStop>();
                    foreach (var t in e.ChildElements.Where(x => x.LocalName == "tab"))
                    {
                        if (Twips(Attr(t, "pos")) is not { } pos) continue;
                        var kind = Attr(t, "val") switch
                        {
                            "center" => TabKind.Center, "right" or "end" => TabKind.Right, "decimal" => TabKind.Decimal,
                            "bar" => TabKind.Bar, "clear" => TabKind.Clear, _ => TabKind.Left,
                        };
                        var leader = Attr(t, "leader") switch
                        {
                            "dot" => TabLeader.Dot, "hyphen" => TabLeader.Hyphen, "underscore" => TabLeader.Underscore,
                            "middleDot" => TabLeader.MiddleDot, "heavy" => TabLeader.Heavy, _ => TabLeader.None,
                        };
                        f.Tabs.Add(new TabStop(pos, kind, leader));
                    }
                    break;
            }
        }
        return f;
    }

    // -------- runs --------

    private RunFormat RunFormatFromRun(WP.Run r)
    {
        // The hyperlink being read at this point, held in `_hyperlink`, is stamped on each run
        // inside it.
        var f = RunFormatFrom(r.RunProperties);
        if (_hyperlink != null) f.Hyperlink = _hyperlink;
        return f;
    }

    /// <summary>
    /// Maps Word's named highlight colors to RGB values. Lookup ignores case, and a name not listed
    /// here sets no highlight in RunFormatFrom.
    /// </summary>
    private static readonly Dictionary<string, Rgb> Highlights = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yellow"] = new(255, 255, 0), ["green"] = new(0, 255, 0), ["cyan"] = new(0, 255, 255), ["magenta"] = new(255, 0, 255),
        ["blue"] = new(0, 0, 255), ["red"] = new(255, 0, 0), ["darkBlue"] = new(0, 0, 128), ["darkCyan"] = new(0, 128, 128),
        ["darkGreen"] = new(0, 128, 0), ["darkMagenta"] = new(128, 0, 128), ["darkRed"] = new(128, 0, 0), ["darkYellow"] = new(128, 128, 0),
        ["darkGray"] = new(128, 128, 128), ["lightGray"] = new(192, 192, 192), ["black"] = new(0, 0, 0), ["white"] = new(255, 255, 255),
    };

    /// <summary>Character properties of any rPr (a run's, a style's, a paragraph mark's, a list level's).</summary>
    private RunFormat RunFormatFrom(O.OpenXmlElement? rPr)
    {
        var f = new RunFormat();
        if (rPr == null) return f;
        // Sizes, kerning and position are stored in half-points, so sz 24 gives 12 and position -6
        // gives -3. A value that doesn't parse gives null.
        double? Half(string? v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h / 2.0 : null;
        foreach (var e in rPr.ChildElements)
        {
            string? val = Attr(e, "val");
            switch (e.LocalName)
            {
                case "rStyle": f.CharStyle = val; break;
                case "rFonts":
                    // The ascii face is preferred, then hAnsi. Without either, a theme name picks
                    // the major or minor theme font, so ReadTheme must run first.
                    if ((Attr(e, "ascii") ?? Attr(e, "hAnsi")) is { Length: > 0 } face) f.FontFamily = face;
                    else if ((Attr(e, "asciiTheme") ?? Attr(e, "hAnsiTheme")) is { } theme)
                        f.FontFamily = theme.StartsWith("major", StringComparison.Ordinal) ? _majorFont : _minorFont;
                    // An explicit East Asian face wins. Otherwise the East Asian theme name
                    // resolves through ThemeEastAsianFace by its major or minor prefix.
                    if (Attr(e, "eastAsia") is { Length: > 0 } ea) f.EastAsianFont = ea;
                    else if (Attr(e, "eastAsiaTheme") is { } eat) f.EastAsianFont = ThemeEastAsianFace(eat.StartsWith("major", StringComparison.Ordinal));
                    break;
                case "b": f.Bold = On(val); break;
                case "i": f.Italic = On(val); break;
                case "strike": f.Strike = On(val); break;
                case "dstrike": f.DoubleStrike = On(val); break;
                case "vanish": f.Hidden = On(val); break;
                case "smallCaps": f.SmallCaps = On(val); break;
                case "caps": f.AllCaps = On(val); break;
                case "noProof": f.NoProof = On(val); break;
                case "u":
                    // Underline is on unless the val is "none", so a bare u element underlines. A
                    // style other than "none" is kept, and a six-character color other than auto
                    // sets the underline's color.
                    f.Underline = val is not ("none" or null) || val is null;
                    if (val is { } us && us != "none") f.UnderlineStyle = us;
                    if (Attr(e, "color") is { Length: 6 } uc && uc != "auto") f.UnderlineColor = Rgb.FromHex(uc);
                    break;
                case "color":
                    // A missing or "auto" color marks the automatic color. Any other value is used
                    // only when it is six characters long.
                    if (val is null || val.Equals("auto", StringComparison.OrdinalIgnoreCase)) f.AutomaticColor = true;
                    else if (val.Length == 6) f.Color = Rgb.FromHex(val);
                    break;
                case "highlight":
                    // "none" clears the highlight explicitly. A name not in the table sets
                    // nothing.
                    if (val == "none") f.NoHighlight = true;
                    else if (val != null && Highlights.TryGetValue(val, out var hl)) f.Highlight = hl;
                    break;
                case "shd":
                    // Run shading stands in as a highlight only when this rPr hasn't set one yet.
                    if (f.Highlight == null && Attr(e, "fill") is { Length: 6 } fill && fill != "auto") f.Highlight = Rgb.FromHex(fill);
                    break;
                case "vertAlign":
                    f.Vertical = val switch { "superscript" => VerticalPosition.Superscript, "subscript" => VerticalPosition.Subscript, _ => VerticalPosition.Normal };
                    break;
                // Only a positive size is kept, so sz 0 or an unreadable sz leaves the size to
                // inheritance.
                case "sz": if (Half(val) is > 0 and var sz) f.FontSize = sz; break;
                case "kern": if (Half(val) is { } kern) f.Kerning = kern; break;
                case "position": if (Half(val) is { } pos) f.Position = pos; break;
                case "ligatures": if (val != null) f.Ligatures = val; break;
                case "textFill":
                    // Word's gradient text fill: its stops (positions in thousandths of a percent)
                    // and its line's angle (60000ths of a degree).
                    if (Child(e, "gradFill") is { } grad)
                    {
                        // Only stops with a six-character sRGB color are kept. Their position is
                        // thousandths of a percent, so pos 50000 gives 0.5 and a missing pos gives
                        // 0.
                        var stops = (Child(grad, "gsLst")?.ChildElements ?? Enumerable.Empty<O.OpenXmlElement>())
                            .Where(gs => gs.LocalName == "gs" && Attr(Child(gs, "srgbClr"), "val") is { Length: 6 })
                            .Select(gs => new TextGradientStop(
                                (double.TryParse(Attr(gs, "pos"), NumberStyles.Float, CultureInfo.InvariantCulture, out var at) ? at : 0) / 100000,
                                Rgb.FromHex(Attr(Child(gs, "srgbClr"), "val")!))).ToList();
                        // The angle is in 60000ths of a degree: ang 5400000 gives 90. A missing or
                        // unreadable angle leaves 0.
                        double.TryParse(Attr(Child(grad, "lin"), "ang"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ang);
                        // Fewer than two usable stops set no gradient.
                        if (stops.Count >= 2) f.Gradient = new TextGradient(stops, ang / 60000);
                    }
                    break;
                case "lang": if (val is { Length: > 0 }) f.Language = val; break;
            }
        }
        return f;
    }

    private void ReadRun(WP.Run r, List<Paragraph> pieces, FieldState fs, bool inBand)
    {
        // The run's own format is read once and shared by every child element of the run.
        var fmt = RunFormatFromRun(r);
        // A tracked format change keeps what the characters looked like before it.
        RunFormat? before = null; string? fAuthor = null; DateTime? fDate = null;
        // A tracked format change keeps the former format with its author and date. Emit attaches
        // them to each run this element produces.
        if (Child(r.RunProperties, "rPrChange") is { } rc)
        {
            before = RunFormatFrom(Child(rc, "rPr"));
            fAuthor = Attr(rc, "author");
            fDate = DateTime.TryParse(Attr(rc, "date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
        }
        // Each child is handled in order, because field characters change the field state the
        // later children are tagged with.
        foreach (var child in r.ChildElements)
            RunContent(child, fmt, before, fAuthor, fDate, pieces, fs, inBand);
    }

    /// <summary>A run made and tagged with the revision, comment and field it stands in.</summary>
    private void Emit(Run run, List<Paragraph> pieces, FieldState fs, RunFormat? before, string? fAuthor, DateTime? fDate)
    {
        // The current revision state, held in reader fields, is copied onto the run. An author is
        // always set for a revision, falling back to an empty string.
        run.Revision = _revKind;
        if (_revKind != RevisionKind.None) { run.RevisionAuthor = _revAuthor ?? ""; run.RevisionDate = _revDate; }
        // A deletion of text that was itself inserted keeps who inserted it and when.
        if (_revKind == RevisionKind.Deleted && _insBy != null) { run.InsertedBy = _insBy; run.InsertedDate = _insDate; }
        if (before != null) { run.FormatBefore = before; run.FormatChangeAuthor = fAuthor ?? ""; run.FormatChangeDate = fDate; }
        // Open comment ids are stored sorted, so runs covered by the same comments compare equal
        // whatever order the comments opened in.
        if (_openComments.Count > 0) run.CommentIds = _openComments.OrderBy(x => x).ToList();
        // The run takes the innermost field code open at this point, and each run inside a field
        // counts toward that field's result. EndField uses that count.
        run.InField = fs.CurrentCode;
        if (run.InField != null) fs.CountResult();
        pieces[^1].Runs.Add(run);
    }

    private void RunContent(O.OpenXmlElement child, RunFormat fmt, RunFormat? before, string? fAuthor, DateTime? fDate,
        List<Paragraph> pieces, FieldState fs, bool inBand)
    {
        // Field characters and instruction text are handled before the Suppress check, so field
        // nesting stays balanced even while content is being dropped.
        switch (child.LocalName)
        {
            case "rPr":
                return;
            case "fldChar":
            {
                var type = Attr(child, "fldCharType");
                // begin opens a frame; the lock attribute counts when it is "1", "true" or "on".
                if (type == "begin")
                    fs.Stack.Push(new FieldState.Frame { Locked = Attr(child, "fldLock") is "1" or "true" or "on" });
                else if (type == "separate" && fs.Stack.Count > 0)
                {
                    // separate ends the instruction, once per frame, and starts the result. A
                    // separate with no field open is ignored.
                    var top = fs.Stack.Peek();
                    if (!top.InResult) EndInstruction(top, fmt, pieces, fs, inBand);
                    top.InResult = true;
                    top.HadSeparate = true;
                }
                else if (type == "end" && fs.Stack.Count > 0)
                {
                    // end also finishes an instruction that never had a separate. The frame is
                    // popped before EndField, while EndInstruction runs with the frame still on
                    // top, which its Skip(1) relies on.
                    var top = fs.Stack.Peek();
                    if (!top.InResult) { EndInstruction(top, fmt, pieces, fs, inBand); top.InResult = true; }
                    fs.Stack.Pop();
                    EndField(top, fmt, pieces, fs);
                }
                return;
            }
            case "instrText":
            case "delInstrText":
                // Instruction text, deleted or not, goes to the innermost field only while that
                // field is still in its instruction. Text after separate is not added to it.
                if (fs.Stack.Count > 0 && !fs.Stack.Peek().InResult) fs.Stack.Peek().Instr.Append(child.InnerText);
                return;
        }
        // While the field state suppresses output, the content elements below produce nothing.
        if (fs.Suppress) return;
        switch (child.LocalName)
        {
            case "t":
            case "delText":
                // An empty text element produces no run.
                if (child.InnerText.Length > 0) Emit(Run.OfText(child.InnerText, fmt), pieces, fs, before, fAuthor, fDate);
                break;
            case "tab":
                Emit(Run.TabRun(fmt), pieces, fs, before, fAuthor, fDate);
                break;
            case "cr":
                Emit(Run.LineBreakRun(fmt), pieces, fs, before, fAuthor, fDate);
                break;
            case "br":
            {
                var type = Attr(child, "type");
                if (type is "page" or "column")
                {
                    // A page or column break is a block of its own; the text around it continues in
                    // paragraphs of the same look.
                    var cur = pieces[^1];
                    var brk = type == "page" ? Run.PageBreakRun() : Run.ColumnBreakRun();
                    Paragraph Like() => new() { StyleId = cur.StyleId, Format = cur.Format.Clone(), MarkFormat = cur.MarkFormat.Clone() };
                    // The break takes the current piece when that piece is still empty and carries
                    // no table or contents field. Otherwise it gets its own piece. In both cases a
                    // fresh piece of the same style and formats follows for the text after the
                    // break.
                    if (cur.Runs.Count == 0 && cur.TableBefore == null && cur.TocField == null) cur.Runs.Add(brk);
                    else { var b = Like(); b.Runs.Add(brk); pieces.Add(b); }
                    pieces.Add(Like());
                }
                else Emit(Run.LineBreakRun(fmt, Attr(child, "clear") is { } clear && clear != "none" ? clear : null), pieces, fs, before, fAuthor, fDate);
                break;
            }
            // A non-breaking hyphen becomes U+2011 and a soft hyphen becomes U+00AD, kept as
            // ordinary text runs.
            case "noBreakHyphen":
                Emit(Run.OfText("\u2011", fmt), pieces, fs, before, fAuthor, fDate);
                break;
            case "softHyphen":
                Emit(Run.OfText("\u00AD", fmt), pieces, fs, before, fAuthor, fDate);
                break;
            case "sym":
            {
                // The symbol's char attribute is hexadecimal. A run of its own format, with the
                // symbol's font when one is given, carries that code point as text.
                if (int.TryParse(Attr(child, "char"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                {
                    // Symbol fonts map their glyphs to F000–F0FF; the font draws them there.
                    var sf = fmt.Clone();
                    if (Attr(child, "font") is { Length: > 0 } font) sf.FontFamily = font;
                    Emit(Run.OfText(char.ConvertFromUtf32(code), sf), pieces, fs, before, fAuthor, fDate);
                }
                break;
            }
            case "footnoteReference":
            case "endnoteReference":
            {
                bool end = child.LocalName == "endnoteReference";
                // A note reference makes a run only when its id is found among the notes already
                // read for its kind; otherwise nothing is emitted.
                if (int.TryParse(Attr(child, "id"), out var id) && (end ? _endnotes : _footnotes).TryGetValue(id, out var note))
                    Emit(Run.FootnoteRefRun(note, fmt), pieces, fs, before, fAuthor, fDate);
                break;
            }
            case "footnoteRef":
            case "endnoteRef":
                // The number mark inside a note's own text carries no note.
                Emit(Run.FootnoteRefRun(null, fmt), pieces, fs, before, fAuthor, fDate);
                break;
            case "drawing":
                // Inline drawings become image runs. Anchored ones become floating frames, added
                // to the paragraph rather than to its runs.
                ReadDrawingElement((WP.Drawing)child, fmt, pieces, fs, before, fAuthor, fDate);
                break;
            case "pict":
            case "object":
                // VML pictures and embedded objects are read the same way.
                ReadVml(child, fmt, pieces, fs, before, fAuthor, fDate);
                break;
            case "AlternateContent":
            {
                // The first choice is the modern form; the fallback repeats it for older readers.
                var choice = child.ChildElements.FirstOrDefault(c => c.LocalName == "Choice") ?? child.ChildElements.FirstOrDefault(c => c.LocalName == "Fallback");
                // The chosen branch's children are fed back through this method, so they are read
                // as if they stood in the run directly.
                if (choice != null)
                    foreach (var c in choice.ChildElements) RunContent(c, fmt, before, fAuthor, fDate, pieces, fs, inBand);
                break;
            }
        }
    }

    /// <summary>The instruction is complete: decide what kind of field this is.</summary>
    private void EndInstruction(FieldState.Frame frame, RunFormat fmt, List<Paragraph> pieces, FieldState fs, bool inBand)
    {
        // Called once per field, when its separate or end arrives. It decides whether the field is
        // suppressed, is a live page number in a band, is a TC entry, is a contents field, or
        // becomes an ordinary FieldSpan.
        string instr = frame.Instr.ToString();
        // Inside another field's instruction, a nested field is part of that text.
        bool outerSuppressed = fs.Stack.Skip(1).Any(f => !f.InResult || f.IsToc || f.IsBandPage);
        // IsBandPage serves as the "not kept" mark here. The frame itself is at the top of the
        // stack, so Skip(1) looks only at enclosing fields.
        if (outerSuppressed) { frame.IsBandPage = true; return; }
        // In a band a page field becomes a single field run at once. Marking the frame makes its
        // cached result count as suppressed, so the digits are not kept.
        if (inBand && FieldState.IsPageField(instr))
        {
            // A running head's page number is live: its cached digits are not kept.
            frame.IsBandPage = true;
            pieces[^1].Runs.Add(Run.FieldRun(FieldKindOf(instr), fmt));
            return;
        }
        // A TC instruction adds a contents entry to the current piece, when ParseTc reads it, and
        // the field's result is not kept.
        if (FieldState.IsTcInstr(instr))
        {
            if (ParseTc(instr) is { } tc) pieces[^1].TcEntries.Add(tc);
            frame.IsBandPage = true;
            return;
        }
        // Only the first contents field, opening in a piece without visible text, becomes the
        // paragraph's TocField and starts the dropped result range. A later or nested contents
        // field is just marked.
        if (FieldState.IsTocInstr(instr))
        {
            frame.IsToc = true;
            if (inBand) return;
            var host = pieces[^1];
            bool hasText = host.Runs.Any(x => x.Kind == RunKind.Text && x.Text.Trim().Length > 0);
            if (!hasText && _tocBeginPara == null)
            {
                host.Runs.Clear();
                host.TocField = TocFieldSpec.Parse(instr);
                _tocBeginPara = host;
                _tocStray = false;
            }
            return;
        }
        // An ordinary field gets a FieldSpan whose Parent is the enclosing field's code, so nested
        // fields keep their nesting.
        frame.Code = new FieldSpan { Instruction = instr, Parent = fs.EnclosingCode, Locked = frame.Locked };
    }

    private void EndField(FieldState.Frame frame, RunFormat fmt, List<Paragraph> pieces, FieldState fs)
    {
        // The end of a contents field flags that it ended in the paragraph being read.
        // ReadParagraph then clears the contents state after that paragraph.
        if (frame.IsToc)
        {
            if (_tocBeginPara != null) _tocEndedHere = true;
            return;
        }
        if (frame.Code is not { } code) return;
        // A field that never had a separate is marked as such.
        code.NoSeparate = !frame.HadSeparate;
        // A field that produced result runs, or whose output is being suppressed, needs nothing
        // more.
        if (frame.ResultRuns > 0 || fs.Suppress) return;
        // A field with no result keeps its place in one of two ways. A live or XE field gets an
        // empty text run tied to its code. Any other field is kept only as an anchor on the
        // paragraph, with its instruction and whether it had a separate.
        if (FieldSpan.IsLive(code.Instruction) || IsXe(code.Instruction))
        {
            // No result to show: an empty run holds the field's place, and recalculation gives it one.
            code.EmptyResult = true;
            var marker = Run.OfText("", fmt);
            marker.InField = code;
            pieces[^1].Runs.Add(marker);
        }
        else (pieces[^1].FieldAnchors ??= new List<FieldAnchor>()).Add(new FieldAnchor(code.Instruction, frame.HadSeparate));
    }

    // -------- pictures and frames --------

    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    /// <summary>
    /// The namespace of extent, docPr, the position elements and the wrap elements.
    /// </summary>
    private static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    /// <summary>
    /// The relationships namespace, for the embed and id attributes that point to image parts.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>The picture a drawing shows (its blip), at the size it stands on the page; null for a drawing with no picture.</summary>
    private ImageData? ImageFrom(WP.Drawing drawing)
    {
        // The drawing is parsed again as plain XML so its elements can be found by name and
        // namespace. Markup that doesn't parse gives no picture.
        XElement x;
        try { x = XElement.Parse(drawing.OuterXml); } catch { return null; }
        var blip = x.Descendants(A + "blip").FirstOrDefault();
        var rid = blip?.Attribute(R + "embed")?.Value;
        var bytes = PartBytes(rid, out var type);
        // No picture data, whether from a missing blip, an empty relationship id or an unreadable
        // part, gives null, and callers count the drawing as lost.
        if (bytes == null) return null;
        var extent = x.Descendants(Wp + "extent").FirstOrDefault();
        var docPr = x.Descendants(Wp + "docPr").FirstOrDefault();
        // The width and height come from the drawing's extent through Emu. The description falls
        // back to an empty string, and the decorative flag is on only for val "1" or "true".
        var img = new ImageData
        {
            Bytes = bytes,
            ContentType = type,
            WidthPt = Emu(extent?.Attribute("cx")?.Value),
            HeightPt = Emu(extent?.Attribute("cy")?.Value),
            Description = docPr?.Attribute("descr")?.Value ?? "",
            Decorative = docPr?.Descendants().Any(d => d.Name.LocalName == "decorative" && d.Attribute("val")?.Value is "1" or "true") == true,
        };
        // The blip can't be null here: PartBytes gave bytes, which it does only for a non-empty
        // relationship id, and that id came from the blip. An SVG version, when linked, is kept
        // next to the raster picture.
        var svg = blip!.Descendants().FirstOrDefault(d => d.Name.LocalName == "svgBlip")?.Attribute(R + "embed")?.Value;
        if (svg != null) img.SvgOriginal = PartBytes(svg, out _);
        return img;
    }

    private byte[]? PartBytes(string? relId, out string contentType)
    {
        // The content type starts as PNG and keeps that value whenever no part is read.
        contentType = "image/png";
        if (string.IsNullOrEmpty(relId)) return null;
        try
        {
            if (_main.GetPartById(relId) is not { } part) return null;
            // Non-standard JPEG and PNG types are mapped to the standard ones; any other type is
            // kept as written.
            contentType = part.ContentType switch
            {
                "image/jpg" or "image/pjpeg" => "image/jpeg",
                "image/x-png" => "image/png",
                var t => t,
            };
            using var s = part.GetStream();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    private void ReadDrawingElement(WP.Drawing drawing, RunFormat fmt, List<Paragraph> pieces, FieldState fs,
        RunFormat? before, string? fAuthor, DateTime? fDate)
    {
        // A drawing without an anchor child is inline and becomes an image run. One with an anchor
        // becomes a floating frame.
        var anchor = drawing.ChildElements.FirstOrDefault(c => c.LocalName == "anchor");
        if (anchor == null)
        {
            if (ReadDrawing(drawing) is { } img) Emit(Run.ImageRun(img), pieces, fs, before, fAuthor, fDate);
            else _lostDrawings++;
            return;
        }
        XElement x;
        // The anchor is read as plain XML by name; markup that doesn't parse counts as a lost
        // drawing.
        try { x = XElement.Parse(anchor.OuterXml); } catch { _lostDrawings++; return; }
        var frame = new FloatingFrame();
        var extent = x.Element(Wp + "extent");
        frame.Width = Emu(extent?.Attribute("cx")?.Value);
        frame.Height = Emu(extent?.Attribute("cy")?.Value);
        frame.Name = x.Element(Wp + "docPr")?.Attribute("name")?.Value ?? "";
        double Dist(string n) => Emu(x.Attribute(n)?.Value);
        // Each distance and effect extent that is missing passes null to Emu.
        frame.DistTop = Dist("distT"); frame.DistBottom = Dist("distB"); frame.DistLeft = Dist("distL"); frame.DistRight = Dist("distR");
        var effect = x.Element(Wp + "effectExtent");
        frame.EffectTop = Emu(effect?.Attribute("t")?.Value); frame.EffectBottom = Emu(effect?.Attribute("b")?.Value);
        frame.EffectLeft = Emu(effect?.Attribute("l")?.Value); frame.EffectRight = Emu(effect?.Attribute("r")?.Value);
        var ph = x.Element(Wp + "positionH");
        frame.HRef = RefOf(ph?.Attribute("relativeFrom")?.Value);
        frame.HAlign = AlignOf(ph?.Element(Wp + "align")?.Value);
        frame.HOffset = Emu(ph?.Element(Wp + "posOffset")?.Value);
        var pv = x.Element(Wp + "positionV");
        frame.VRef = RefOf(pv?.Attribute("relativeFrom")?.Value);
        frame.VAlign = AlignOf(pv?.Element(Wp + "align")?.Value);
        frame.VOffset = Emu(pv?.Element(Wp + "posOffset")?.Value);
        bool behind = x.Attribute("behindDoc")?.Value is "1" or "true";
        frame.BehindText = behind;
        // The wrap mode comes from the first child whose name begins with "wrap". wrapNone and a
        // missing wrap element both fall to the default, which is Behind when behindDoc is on and
        // InFront otherwise.
        var wrapEl = x.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("wrap", StringComparison.Ordinal));
        frame.Wrap = wrapEl?.Name.LocalName switch
        {
            "wrapSquare" => WrapKind.Square, "wrapTight" => WrapKind.Tight, "wrapThrough" => WrapKind.Through,
            "wrapTopAndBottom" => WrapKind.TopAndBottom, _ => behind ? WrapKind.Behind : WrapKind.InFront,
        };
        if (wrapEl?.Attribute("wrapText")?.Value is { } wt) frame.WrapText = wt;
        var poly = wrapEl?.Element(Wp + "wrapPolygon");
        if (poly != null)
        {
            frame.WrapPolygonEdited = poly.Attribute("edited")?.Value is "1" or "true";
            // Each polygon point's x and y are kept as raw integers, with 0 for a value that
            // doesn't parse.
            frame.WrapPolygon = poly.Elements().Select(pt => (long.TryParse(pt.Attribute("x")?.Value, out var px) ? px : 0L,
                long.TryParse(pt.Attribute("y")?.Value, out var py) ? py : 0L)).ToArray();
        }
        // A drawing holding text box content becomes a text box frame even when it also holds a
        // picture.
        var txbx = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "txbxContent");
        if (txbx != null)
        {
            frame.Kind = FrameKind.TextBox;
            // Walk is given the SDK's own element, not the plain-XML copy. Its paragraphs are read
            // with inBand true, so they take no sections or pending table.
            var sdkBox = anchor.Descendants().FirstOrDefault(e => e.LocalName == "txbxContent");
            if (sdkBox != null) Walk(sdkBox, frame.Paragraphs, inBand: true);
            var bodyPr = x.Descendants(A + "bodyPr").FirstOrDefault() ?? x.Descendants().FirstOrDefault(e => e.Name.LocalName == "bodyPr");
            if (bodyPr != null)
            {
                // Each inset is set only when its attribute is present, so missing ones keep the
                // frame's defaults.
                if (bodyPr.Attribute("tIns") is { } ti) frame.InsetTop = Emu(ti.Value);
                if (bodyPr.Attribute("bIns") is { } bi) frame.InsetBottom = Emu(bi.Value);
                if (bodyPr.Attribute("lIns") is { } li) frame.InsetLeft = Emu(li.Value);
                if (bodyPr.Attribute("rIns") is { } ri) frame.InsetRight = Emu(ri.Value);
            }
            var ln = x.Descendants(A + "ln").FirstOrDefault();
            // An outline with noFill gives no line width. Otherwise the width goes to Emu with
            // 0.75 as the fallback when w is missing.
            if (ln != null && ln.Element(A + "noFill") == null) frame.LineWidth = Emu(ln.Attribute("w")?.Value, 0.75);
        }
        else if (ImageFrom(drawing) is { } img)
        {
            frame.Kind = FrameKind.Picture;
            frame.Image = img;
        }
        else { _lostDrawings++; return; }
        // A frame joins the current piece's frames, not its runs.
        pieces[^1].Frames.Add(frame);
    }

    /// <summary>An old-style (VML) picture: its image, a horizontal rule, or a loss to report.</summary>
    private void ReadVml(O.OpenXmlElement pict, RunFormat fmt, List<Paragraph> pieces, FieldState fs,
        RunFormat? before, string? fAuthor, DateTime? fDate)
    {
        XElement x;
        // The VML is parsed as plain XML; markup that doesn't parse is counted as lost.
        try { x = XElement.Parse(pict.OuterXml); } catch { _lostVml++; return; }
        XNamespace o = "urn:schemas-microsoft-com:office:office";
        // A shape flagged as a horizontal rule, by o:hr "t" or "true", becomes a rule run instead
        // of a picture.
        var hr = x.Descendants().FirstOrDefault(e => e.Attribute(o + "hr")?.Value is "t" or "true");
        if (hr != null)
        {
            var rule = new HorizontalRule();
            var style = hr.Attribute("style")?.Value ?? "";
            if (CssLength(style, "height") is > 0 and var h) rule.Height = h;
            if (CssLength(style, "width") is > 0 and var w) rule.Width = w;
            // hrpct is in tenths of a percent, divided as integers: 1000 gives 100 and 995 gives
            // 99. Zero or a missing value leaves the rule's default.
            if (int.TryParse(hr.Attribute(o + "hrpct")?.Value, out var pct) && pct > 0) rule.Percent = pct / 10;
            rule.Align = hr.Attribute(o + "hralign")?.Value switch { "left" => Alignment.Left, "right" => Alignment.Right, _ => Alignment.Center };
            rule.NoShade = hr.Attribute(o + "hrnoshade")?.Value is "t" or "true";
            // The fill color is used only when it is six hex digits once a leading # is removed.
            if (hr.Attribute("fillcolor")?.Value is { } fc && fc.TrimStart('#') is { Length: 6 } hex && Rgb.IsHex(hex)) rule.Fill = Rgb.FromHex(hex);
            Emit(Run.RuleRun(rule, fmt), pieces, fs, before, fAuthor, fDate);
            return;
        }
        var data = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "imagedata");
        // The picture data is found through the imagedata element's relationship id. Without it
        // the picture is counted as lost.
        var bytes = PartBytes(data?.Attribute(R + "id")?.Value, out var type);
        if (bytes == null) { _lostVml++; return; }
        // `data` can't be null here, because bytes were found through its id. Its parent shape
        // holds the CSS size and the alt text.
        var shape = data!.Parent;
        var css = shape?.Attribute("style")?.Value ?? "";
        var img = new ImageData
        {
            Bytes = bytes, ContentType = type,
            WidthPt = CssLength(css, "width") ?? 0, HeightPt = CssLength(css, "height") ?? 0,
            Description = shape?.Attribute("alt")?.Value ?? "",
        };
        // A missing CSS size falls back to the pixel size at 96 to the inch, a factor of 0.75: 200
        // × 100 px gives 150 × 75 points.
        if (img.WidthPt <= 0 || img.HeightPt <= 0)
        {
            var (pw, ph) = img.PixelSize();
            img.WidthPt = pw * 0.75; img.HeightPt = ph * 0.75;
        }
        Emit(Run.ImageRun(img), pieces, fs, before, fAuthor, fDate);
    }

    // -------- tables --------

    private Table ReadTable(WP.Table t)
    {
        // Builds one table from its properties, its grid and its rows. Nested tables in cells are
        // carried by cell paragraphs in the same way tables are carried in the body.
        var table = new Table();
        var tblPr = Child(t, "tblPr");
        foreach (var e in tblPr?.ChildElements ?? Enumerable.Empty<O.OpenXmlElement>())
        {
            switch (e.LocalName)
            {
                case "tblStyle":
                    // A table style contributes only a copy of its paragraph format. An unknown
                    // style id is ignored.
                    if (_doc.Styles.Get(Attr(e, "val")) is { } ts) table.StyleParagraph = ts.Paragraph.Clone();
                    break;
                case "tblBorders":
                    foreach (var b in e.ChildElements.OfType<WP.BorderType>())
                    {
                        // A table border with no rule becomes BorderRule.None. Cell borders keep
                        // null instead, to tell "not set" from "none".
                        var rule = Rule(b) ?? BorderRule.None;
                        switch (b.LocalName)
                        {
                            case "top": table.Top = rule; break;
                            case "bottom": table.Bottom = rule; break;
                            case "left": case "start": table.Left = rule; break;
                            case "right": case "end": table.Right = rule; break;
                            case "insideH": table.InsideH = rule; break;
                            case "insideV": table.InsideV = rule; break;
                        }
                    }
                    break;
                case "tblCellMar":
                    foreach (var m in e.ChildElements)
                    {
                        // Table margins without a width become 0. Cell margins below stay null
                        // when missing, and PictureRoom in the editor falls back from a null cell
                        // margin to the table's.
                        var w = Twips(Attr(m, "w")) ?? 0;
                        switch (m.LocalName)
                        {
                            case "top": table.CellMarginTop = w; break;
                            case "bottom": table.CellMarginBottom = w; break;
                            case "left": case "start": table.CellMarginLeft = w; break;
                            case "right": case "end": table.CellMarginRight = w; break;
                        }
                    }
                    break;
                case "tblInd": table.Indent = Twips(Attr(e, "w")) ?? 0; break;
                case "jc": table.Alignment = Attr(e, "val") switch { "center" => Alignment.Center, "right" or "end" => Alignment.Right, _ => Alignment.Left }; break;
                // "fixed" gives a fixed layout; any other type or a missing one fits to contents.
                case "tblLayout": table.AutoFit = Attr(e, "type") == "fixed" ? TableAutoFit.Fixed : TableAutoFit.Contents; break;
            }
        }
        // A grid column without a readable width is kept as 0.
        foreach (var gc in Child(t, "tblGrid")?.ChildElements.Where(c => c.LocalName == "gridCol") ?? Enumerable.Empty<O.OpenXmlElement>())
            table.GridColumns.Add(Twips(Attr(gc, "w")) ?? 0);

        // Reading cells resets and sets `_pendingTable`, so a table already waiting for the body's
        // next paragraph is saved here.
        var outerPending = _pendingTable;
        // Only rows whose nearest enclosing table is this one are read, so rows of tables nested
        // in cells are not taken as this table's rows. The same filter on cells below keeps nested
        // rows' cells out.
        foreach (var tr in t.Descendants<WP.TableRow>().Where(r => r.Ancestors<WP.Table>().First() == t))
        {
            var row = new TableRow();
            if (Child(tr, "trPr") is { } trPr)
                foreach (var e in trPr.ChildElements)
                    switch (e.LocalName)
                    {
                        case "tblHeader": row.IsHeader = On(Attr(e, "val")); break;
                        case "cantSplit": row.CantSplit = On(Attr(e, "val")); break;
                        case "trHeight":
                            // The row height comes from Twips and may be null. Only hRule "exact"
                            // marks it exact.
                            row.Height = Twips(Attr(e, "val"));
                            row.ExactHeight = Attr(e, "hRule") == "exact";
                            break;
                    }
            foreach (var tc in tr.Descendants<WP.TableCell>().Where(c => c.Ancestors<WP.TableRow>().First() == tr))
            {
                var cell = new TableCell();
                if (Child(tc, "tcPr") is { } tcPr)
                    foreach (var e in tcPr.ChildElements)
                        switch (e.LocalName)
                        {
                            // Only spans above 1 are stored, so a span of 1, 0 or an unreadable
                            // span leaves the cell's default.
                            case "gridSpan": if (int.TryParse(Attr(e, "val"), out var span) && span > 1) cell.GridSpan = span; break;
                            // vMerge with val "restart" starts a merge. Any other value, or none,
                            // continues the merge above.
                            case "vMerge": cell.VMerge = Attr(e, "val") == "restart" ? VerticalMerge.Restart : VerticalMerge.Continue; break;
                            // Only widths in dxa, or with no type, are read. Percent and auto
                            // widths leave WidthPt null.
                            case "tcW": if (Attr(e, "type") is null or "dxa") cell.WidthPt = Twips(Attr(e, "w")); break;
                            case "shd":
                                if (Attr(e, "fill") is { Length: 6 } fill && fill != "auto") cell.Shading = Rgb.FromHex(fill);
                                break;
                            case "vAlign":
                                cell.VAlign = Attr(e, "val") switch { "center" => VerticalAlignment.Center, "bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Top };
                                break;
                            case "tcBorders":
                                foreach (var b in e.ChildElements.OfType<WP.BorderType>())
                                    switch (b.LocalName)
                                    {
                                        case "top": cell.BorderTop = Rule(b); break;
                                        case "bottom": cell.BorderBottom = Rule(b); break;
                                        case "left": case "start": cell.BorderLeft = Rule(b); break;
                                        case "right": case "end": cell.BorderRight = Rule(b); break;
                                    }
                                break;
                            case "tcMar":
                                foreach (var m in e.ChildElements)
                                {
                                    var w = Twips(Attr(m, "w"));
                                    switch (m.LocalName)
                                    {
                                        case "top": cell.MarginTop = w; break;
                                        case "bottom": cell.MarginBottom = w; break;
                                        case "left": case "start": cell.MarginLeft = w; break;
                                        case "right": case "end": cell.MarginRight = w; break;
                                    }
                                }
                                break;
                        }
                // A table inside the cell waits for the cell's next paragraph, as in the body.
                _pendingTable = null;
                // The cell's paragraphs are read as body text (inBand false), so a nested table
                // attaches to the cell's next paragraph.
                Walk(tc, cell.Paragraphs, inBand: false);
                // A nested table at the end of a cell has no following paragraph. An empty Normal
                // paragraph is added to carry it.
                if (_pendingTable != null) { cell.Paragraphs.Add(new Paragraph { StyleId = "Normal", TableBefore = _pendingTable }); _pendingTable = null; }
                // Every cell keeps at least one paragraph, which the editor's caret placement in
                // cells needs.
                if (cell.Paragraphs.Count == 0) cell.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
                row.Cells.Add(cell);
            }
            table.Rows.Add(row);
        }
        // The outer pending table is restored. When the file gave no grid, the widest row's cell
        // widths become the grid, with 72 for a cell without a width: cells of 100, none and 50
        // give 100, 72 and 50.
        _pendingTable = outerPending;
        // A grid the file left out is made from the cells of the widest row.
        if (table.GridColumns.Count == 0 && table.Rows.Count > 0)
            foreach (var c in table.Rows.OrderByDescending(r => r.Cells.Count).First().Cells)
                table.GridColumns.Add(c.WidthPt ?? 72);
        return table;
    }

    // -------- sections --------

    private SectionProperties SectionFrom(WP.SectionProperties s)
    {
        // Mirror margins and odd-even headers come from the settings for every section. The
        // previous section is captured before reading, for band inheritance.
        var sp = new SectionProperties { MirrorMargins = _mirror, DifferentOddEven = _evenOdd };
        var prev = _prevSection;
        foreach (var e in s.ChildElements)
        {
            switch (e.LocalName)
            {
                case "pgSz":
                    // Only positive page sizes replace the defaults.
                    if (Twips(Attr(e, "w")) is > 0 and var w) sp.PageWidth = w;
                    if (Twips(Attr(e, "h")) is > 0 and var h) sp.PageHeight = h;
                    break;
                case "pgMar":
                    // Top and bottom margins are stored as absolute values, so a negative margin
                    // in the file keeps its size. The left and right margins are kept as written.
                    if (Twips(Attr(e, "top")) is { } top) sp.MarginTop = Math.Abs(top);
                    if (Twips(Attr(e, "bottom")) is { } bottom) sp.MarginBottom = Math.Abs(bottom);
                    if (Twips(Attr(e, "left")) is { } left) sp.MarginLeft = left;
                    if (Twips(Attr(e, "right")) is { } right) sp.MarginRight = right;
                    if (Twips(Attr(e, "header")) is { } hd) sp.HeaderDistance = hd;
                    if (Twips(Attr(e, "footer")) is { } fd) sp.FooterDistance = fd;
                    if (Twips(Attr(e, "gutter")) is { } gut) sp.Gutter = gut;
                    break;
                case "cols":
                    // A missing, zero or unreadable column count gives one column. A separator
                    // line is drawn only when sep is present and on.
                    sp.ColumnCount = int.TryParse(Attr(e, "num"), out var n) && n > 0 ? n : 1;
                    if (Twips(Attr(e, "space")) is { } cs) sp.ColumnSpace = cs;
                    sp.ColumnSeparator = Attr(e, "sep") is { } sep && On(sep);
                    // Per-column widths and spacings are read, with 0 for missing values.
                    foreach (var c in e.ChildElements.Where(c => c.LocalName == "col"))
                        sp.ColumnWidths.Add((Twips(Attr(c, "w")) ?? 0, Twips(Attr(c, "space")) ?? 0));
                    // Those widths are kept only when equalWidth is explicitly "0" or "false".
                    // Otherwise the list is cleared, and PictureRoom shares the content width out
                    // evenly.
                    if (sp.ColumnWidths.Count > 0 && Attr(e, "equalWidth") is not ("0" or "false")) sp.ColumnWidths.Clear();
                    break;
                case "type":
                    // Any section start not listed, including none, means a new page.
                    sp.Start = Attr(e, "val") switch
                    {
                        "continuous" => SectionStart.Continuous, "oddPage" => SectionStart.OddPage, "evenPage" => SectionStart.EvenPage,
                        _ => SectionStart.NewPage,
                    };
                    break;
                case "pgNumType":
                    if (int.TryParse(Attr(e, "start"), out var st)) sp.PageNumberStart = st;
                    // The page number format is read only when fmt is present; a start that
                    // doesn't parse leaves the default.
                    if (Attr(e, "fmt") is { } pf) sp.PageNumberFormat = NumberFormatOf(new WP.NumberFormatValues(pf));
                    break;
                case "titlePg": sp.DifferentFirstPage = On(Attr(e, "val")); break;
                case "vAlign":
                    // "both" is read as centered, and any other or missing value as top.
                    sp.VerticalAlign = Attr(e, "val") switch { "center" or "both" => VerticalAlignment.Center, "bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Top };
                    break;
                // Only whether page borders are present is kept, not their look.
                case "pgBorders": sp.PageBorder = e.HasChildren; break;
                case "headerReference":
                case "footerReference":
                {
                    // Each reference reads its band by relationship id. "first" and "even" fill
                    // those slots, and any other type, or none, fills the default slot.
                    var band = ReadBand(Attr(e, "id"));
                    var hf = e.LocalName == "headerReference" ? sp.Header : sp.Footer;
                    switch (Attr(e, "type"))
                    {
                        case "first": hf.First = band; break;
                        case "even": hf.Even = band; break;
                        default: hf.Default = band; break;
                    }
                    break;
                }
            }
        }
        // A section without a band of its own shows the previous section's.
        if (prev != null)
        {
            // Each band this section didn't give is filled from the previous section's, paragraph
            // by paragraph through Clone. The previous section already did the same, so a band
            // carries on through any number of sections that give none.
            sp.Header.Default ??= prev.Header.Default?.Select(p => p.Clone()).ToList();
            sp.Header.First ??= prev.Header.First?.Select(p => p.Clone()).ToList();
            sp.Header.Even ??= prev.Header.Even?.Select(p => p.Clone()).ToList();
            sp.Footer.Default ??= prev.Footer.Default?.Select(p => p.Clone()).ToList();
            sp.Footer.First ??= prev.Footer.First?.Select(p => p.Clone()).ToList();
            sp.Footer.Even ??= prev.Footer.Even?.Select(p => p.Clone()).ToList();
        }
        // The next call inherits from this section, so sections must be read in document order.
        _prevSection = sp;
        return sp;
    }
}
