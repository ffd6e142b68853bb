/*
 * Turns RTF text into a Document in one left-to-right pass inside Parse, with every piece of parse
 * state held in locals that the nested local functions share. A brace pushes or pops a cloned Fmt.
 * A control word either changes that Fmt, records the depth of a destination (font, color or style
 * table, info, picture, field, bookmark, header or footer band, footnote, skipped group), or calls
 * a local function. Flush turns buffered text into a run, FinishPara, FinishCell and FinishRow
 * build paragraphs and tables, and EmitField and EndPict handle fields and pictures. Flush must
 * run before any character-format change, so that buffered text keeps the format it was typed in.
 * When the input ends, trailing text, page numbering and the final section are committed,
 * paragraphs are normalized and LastNote is composed.
 */
using System.Globalization;
using System.Text;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Io.Rtf;

/// <summary>The RTF lexer plus the group-state machine in one pass: per-group formatting is
/// pushed and popped with the braces, the font, color and style tables are read into lookups,
/// and text is gathered into runs and paragraphs, with tables, pictures, fields, bookmarks,
/// headers, footers and footnotes placed as they arrive. An unknown destination is skipped
/// and counted; no input throws.</summary>
public static class RtfReader
{
    /// <summary>Set by <see cref="Parse"/>: the compatibility notes gathered while reading — tables
    /// and pictures brought in, unreadable destinations skipped — for the host to surface in its
    /// status line. Null when there is nothing worth a remark.</summary>
    public static string? LastNote { get; private set; }

    /// <summary>
    /// Latin1 maps each byte 0–255 to the same code point, so the RTF's 7-bit markup and any raw
    /// high bytes reach Parse unchanged; \'XX escapes are decoded later through Cp1252.
    /// </summary>
    public static Document Read(string path) => Parse(File.ReadAllText(path, Encoding.Latin1));

    public static Document Parse(string rtf)
    {
        // LastNote is static and shared between calls, so it is cleared first; a parse that
        // gathers no notes then leaves it null instead of showing the previous file's note.
        LastNote = null;
        var doc = new Document();
        // Whatever paragraphs a new Document starts with are removed so that only paragraphs read
        // from the RTF remain; an empty one is added back after the loop if none were read.
        doc.Paragraphs.Clear();
        var fonts = new Dictionary<int, string>();
        // Color index 0 is null, meaning the automatic color; every lookup into colors requires an
        // index above 0, so entry 0 never becomes a run or paragraph color.
        var colors = new List<Rgb?> { null };
        var styles = new Dictionary<int, string>();
        int tables = 0, pictures = 0, skipped = 0;

        // f is the live formatting of the innermost group; stack holds the copies saved at each
        // '{'.
        var f = new Fmt();
        var stack = new Stack<Fmt>();
        // target receives finished paragraphs and is swapped to a header, footer or footnote list
        // while one is open; targets stays the body list so \sect can test by reference whether it
        // is in the body.
        var target = doc.Paragraphs;
        var targets = doc.Paragraphs;
        var cur = doc.FinalSection;                          // the document's closing section
        // docSetup keeps the page setup from document-level control words, which \sectd copies
        // back into the current section.
        var docSetup = new SectionProperties();
        // Once any \sectd has been read, \headery and \footery change only the current section and
        // no longer the document setup.
        bool afterSectd = false;
        bool pgnRestart = false;
        int? pgnStarts = null;
        // Decided over the whole text before parsing, so it holds even for a \headerl band that
        // comes before the control word itself.
        bool facingButNoGutter = rtf.Contains("\\facingp", StringComparison.Ordinal);
        // fieldLink is the target taken from a HYPERLINK instruction; Flush gives it to every run
        // of that field's result.
        string? fieldLink = null;
        // openNote is the footnote being read, and parked is the body paragraph that holds its
        // reference mark and continues after the note.
        Footnote? openNote = null;
        Paragraph? parked = null;
        // pendingBandTarget is the list to go back to when the open band or footnote group closes;
        // non-null means the body is not the current target.
        List<Paragraph>? pendingBandTarget = null;
        // current is the paragraph being filled, and sb buffers text not yet turned into a run.
        var current = new Paragraph { StyleId = "Normal" };
        var sb = new StringBuilder();
        // table collects rows as they finish; pendingTable is a finished table waiting for the
        // next paragraph, which takes it as TableBefore.
        Table? table = null, pendingTable = null;
        TableRow? row = null;
        TableCell? cell = null;
        // cellParas holds paragraphs ended by \par inside a cell until \cell; cellEdges holds each
        // cell's right edge in points from \cellx; cellShades runs parallel to cellEdges with each
        // cell's shading.
        var cellParas = new List<Paragraph>();
        var cellEdges = new List<double>();
        var cellShades = new List<Rgb?>();
        bool headerRow = false;
        // Set by \page and consumed by the next body paragraph finished.
        bool pageBreak = false;

        // pict collects the hex digits of the picture data; pictProps collects the name/value
        // pairs from a picprop group.
        var pict = new StringBuilder();
        bool inPict = false, pictIsBitmap = false;
        string pictType = "image/png";
        double picW = 0, picH = 0;
        // Ordinal keys, so property names such as fHorizRule match case-sensitively.
        var pictProps = new Dictionary<string, string>(StringComparer.Ordinal);
        var propName = new StringBuilder();
        var propValue = new StringBuilder();
        int propMode = 0;            // 0: neither, 1: name, 2: value

        // List state is set by \pn..., \ilvl and \ls words and cleared by \pard; FinishPara copies
        // it to each paragraph.
        var listKind = ListKind.None;
        // Each depth marker is -1 when unused. skipDepth is the depth of a destination being
        // skipped, picpropSkip the depth of the picprop group, and pictIgnore the depth whose
        // closing brace ends the picture.
        int listLevel = 0, skipDepth = -1, picpropSkip = -1, pictIgnore = -1;
        // fieldInstruction collects the fldinst text; fldStart is that group's depth.
        string fieldInstruction = "";
        bool inFldinst = false;
        int fldStart = -1;
        // fieldDepth is the depth of the \field group; closing it, or any group around it, resets
        // all field state.
        int fieldDepth = -1;
        bool fieldLocked = false;
        // fieldSpan is shared by every run of one field's result. fieldSkipResult drops the result
        // text once a live field run stands in for it. fieldHasRuns records whether any text run
        // was tagged.
        FieldSpan? fieldSpan = null;
        bool fieldSkipResult = false, fieldHasRuns = false;
        // Maps a stylesheet \cs number to the character style id made for it; csIndex is the \cs
        // number of the entry being read.
        var charStyles = new Dictionary<int, string>();
        int csIndex = -1;

        // depth counts open braces; cutDepth is the depth of the band or footnote group whose
        // closing brace restores target.
        int depth = 0, cutDepth = -1;
        // Each holds the depth where its table or \info word appeared; text is routed to that
        // table's collector while it is set.
        int fontDepth = -1, colorDepth = -1, styleDepth = -1, infoDepth = -1;
        // fReading is the \f number of the font entry being read (-1 between entries);
        // styleReading is the \s number of the stylesheet entry being read.
        int fReading = -1, styleReading = 0;
        var fName = new StringBuilder();
        var sName = new StringBuilder();
        // Components for the next color-table entry; pending records whether any was given, so an
        // entry with none becomes null (automatic).
        int pR = 0, pG = 0, pB = 0;
        bool pending = false;
        // infoPart names the \info subfield whose text is being gathered in binfo; it is empty
        // when no subfield is being gathered.
        string infoPart = "";
        var binfo = new StringBuilder();
        // bookmarkEnd is the depth of the bookmark group, bmarkStart tells a start mark from an
        // end mark, and bmark collects the name.
        int bookmarkEnd = -1;
        bool bmarkStart = false;
        var bmark = new StringBuilder();

        // Each pass consumes one brace, one plain character, one control symbol or one control
        // word with its parameter and delimiter.
        int i = 0;
        while (i < rtf.Length)
        {
            char c = rtf[i];
            // A copy of the current Fmt is saved; changes inside the group act on f and are
            // discarded by the pop at the matching '}'.
            if (c == '{')
            {
                depth++;
                stack.Push(f.Clone());
                i++;
                continue;
            }
            // Handlers here run before depth is decremented. Each marker holds the depth at which
            // its control word appeared, so depth == X means that group is closing, and depth == X
            // + 1 means an entry group inside that table is closing.
            if (c == '}')
            {
                // The last property of a picprop group has no following \sp, so it is stored when
                // the group closes.
                if (picpropSkip >= 0 && depth == picpropSkip) { EndProp(); picpropSkip = -1; }
                if (inPict && depth == pictIgnore) EndPict();
                // Font entry closed: for example "Arial;" becomes "Arial", stored under its \f
                // number.
                if (depth == fontDepth + 1 && fReading >= 0) { fonts[fReading] = fName.ToString().Trim().TrimEnd(';'); fReading = -1; fName.Clear(); }
                // A character-style entry (one introduced by \*\cs) is closing. Its resolved
                // format goes through WithoutValuesOf against the enclosing group's resolved
                // format, and the result becomes the style's run format.
                if (depth == styleDepth + 1 && csIndex >= 0)
                {
                    string csName = sName.ToString().Trim().TrimEnd(';').Trim();
                    // Entries with an empty name or named "Default Paragraph Font" are not turned
                    // into styles, and no mapping is recorded for their \cs number.
                    if (csName.Length > 0 && !csName.Equals("Default Paragraph Font", StringComparison.OrdinalIgnoreCase))
                    {
                        var run = Resolve(f).WithoutValuesOf(stack.Count > 0 ? Resolve(stack.Peek()) : null);
                        // A character style that already exists with the same name, or with an id
                        // equal to the name with its spaces removed, lends its id and name.
                        // Otherwise the id is the name without spaces, so "Hyperlink Char" becomes
                        // "HyperlinkChar".
                        var existing = doc.Styles.Styles.FirstOrDefault(s => s.Kind == StyleKind.Character &&
                            (s.Name.Equals(csName, StringComparison.OrdinalIgnoreCase) || s.Id.Equals(csName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)));
                        string id = existing?.Id ?? csName.Replace(" ", "");
                        doc.Styles.Add(new Style { Id = id, Name = existing?.Name ?? csName, Kind = StyleKind.Character, Run = run });
                        // Flush uses this mapping to turn \csN in body text into the style id.
                        charStyles[csIndex] = id;
                    }
                    sName.Clear();
                    csIndex = -1;
                }
                else if (depth == styleDepth + 1 && sName.Length > 0) { styles[styleReading] = MapStyle(sName.ToString().Trim().TrimEnd(';')); sName.Clear(); }
                // An \info subfield is closing: title, author and subject are stored in doc.Info;
                // any other subfield's text is dropped.
                if (depth == infoDepth + 1 && infoPart.Length > 0)
                {
                    string v = binfo.ToString().Trim();
                    if (infoPart == "title") doc.Info.Title = v;
                    else if (infoPart == "author") doc.Info.Author = v;
                    else if (infoPart == "subject") doc.Info.Subject = v;
                    infoPart = "";
                    binfo.Clear();
                }
                // The group that opened a destination is closing, so its marker goes back to -1.
                if (depth == fontDepth) fontDepth = -1;
                if (depth == colorDepth) colorDepth = -1;
                if (depth == styleDepth) styleDepth = -1;
                if (depth == infoDepth) infoDepth = -1;
                if (depth == skipDepth) skipDepth = -1;
                // The instruction ends when its own group closes or when any enclosing group does
                // (<=).
                if (inFldinst && depth <= fldStart) { inFldinst = false; fldStart = -1; }
                // Text before the bookmark is flushed first, so the mark's Offset, taken from
                // current.Length, falls after that text.
                if (bookmarkEnd >= 0 && depth == bookmarkEnd)
                {
                    Flush();
                    string bName = bmark.ToString().Trim();
                    if (bName.Length > 0)
                        (current.Bookmarks ??= new List<BookmarkMark>()).Add(
                            new BookmarkMark { Name = bName, Offset = current.Length, IsStart = bmarkStart });
                    bookmarkEnd = -1;
                    bmark.Clear();
                }
                // Pending text is flushed first so it still carries the field span; then every
                // piece of field state is reset.
                if (fieldDepth >= 0 && depth <= fieldDepth)
                {
                    Flush();
                    if (fieldSpan != null && !fieldHasRuns)
                    {
                        // A field with no plain result still gets an empty run to carry its markup.
                        var marker = Run.OfText("", null); marker.InField = fieldSpan;
                        // EmptyResult tells later consumers that the field's only run is this
                        // empty marker.
                        fieldSpan.EmptyResult = true; current.Runs.Add(marker);
                    }
                    fieldLink = null;
                    fieldDepth = -1; fieldSpan = null;
                    fieldSkipResult = false; fieldHasRuns = false; fieldLocked = false;
                }
                // The band or footnote group is closing: a trailing paragraph with runs goes into
                // the band or note, and target goes back to the list saved when it opened.
                if (pendingBandTarget != null && depth == cutDepth)
                {
                    Flush();
                    if (current.Runs.Count > 0) FinishPara();
                    target = pendingBandTarget; pendingBandTarget = null;
                    if (openNote != null)
                    {
                        // A note always ends with at least one paragraph, and its paragraphs
                        // without a style, or with Normal, take the note-text style that matches
                        // footnote or endnote.
                        string noteStyle = openNote.IsEndnote ? "EndnoteText" : "FootnoteText";
                        if (openNote.Paragraphs.Count == 0) openNote.Paragraphs.Add(new Paragraph { StyleId = noteStyle });
                        foreach (var notePara in openNote.Paragraphs)
                            if (notePara.StyleId == null || notePara.StyleId == "Normal") notePara.StyleId = noteStyle;
                        // The body paragraph that holds the reference mark becomes current again,
                        // so text after the note continues that paragraph.
                        if (parked != null) current = parked;
                        parked = null;
                        openNote = null;
                    }
                }
                // Flush before the pop, so text typed inside the group keeps the group's format; a
                // '}' with an empty stack leaves f unchanged.
                if (stack.Count > 0) { Flush(); f = stack.Pop(); }
                depth--;
                i++;
                continue;
            }
            if (c == '\\')
            {
                i++;
                // A lone backslash at the very end of the input ends parsing.
                if (i >= rtf.Length) break;
                char next = rtf[i];

                // Control symbol: a backslash and one non-letter.
                if (!char.IsLetter(next))
                {
                    i++;
                    if (skipDepth >= 0) continue;          // destination being skipped
                    // Escaped \, { and } inside an instruction are literal parts of it, such as a
                    // path.
                    if (inFldinst && (next == '\\' || next == '{' || next == '}')) { fieldInstruction += next; ScanHyperlink(); continue; }
                    switch (next)
                    {
                        case '-': continue;           // optional hyphen dropped
                        case '\\': case '{': case '}':
                            // Inside a bookmark group the escaped character belongs to the name.
                            if (bookmarkEnd >= 0) { bmark.Append(next); continue; }
                            sb.Append(next);
                            continue;
                        case '\'':
                            // \'XX needs two hex digits; when they are missing, only the quote is
                            // consumed. Inside a picture the decoded character is dropped;
                            // elsewhere it goes to whichever collector is active, in the order
                            // instruction, bookmark, font name, style name, info, body text.
                            if (i + 1 < rtf.Length && Uri.IsHexDigit(rtf[i]) && Uri.IsHexDigit(rtf[i + 1]))
                            {
                                int b = Convert.ToInt32(rtf.Substring(i, 2), 16);
                                i += 2;
                                if (inFldinst) { fieldInstruction += Cp1252(b); ScanHyperlink(); }
                                else if (bookmarkEnd >= 0) bmark.Append(Cp1252(b));
                                else if (!inPict)
                                {
                                    if (fontDepth >= 0 && fReading >= 0) fName.Append(Cp1252(b));
                                    else if (styleDepth >= 0) sName.Append(Cp1252(b));
                                    else if (infoDepth >= 0) { if (infoPart.Length > 0) binfo.Append(Cp1252(b)); }
                                    else sb.Append(Cp1252(b));
                                }
                            }
                            continue;
                        // \~ gives a non-breaking space; \_ gives a non-breaking hyphen.
                        case '~': sb.Append('\u00A0'); continue;
                        case '_': sb.Append('‑'); continue;
                        // Marks only the next control word as an optional destination; the check
                        // after the word is read consumes the mark.
                        case '*': f.Destination = "*"; continue;
                        // A backslash before a raw line break ends the paragraph through
                        // FinishPara, as \par does outside a cell.
                        case '\n': case '\r': FinishPara(); continue;
                        // Any other control symbol is ignored.
                        default: continue;
                    }
                }

                // The word is the run of letters; a parameter is an optional '-' and digits. For
                // "\fs24 Hello" the word is "fs", the parameter is 24 and the delimiting space is
                // consumed. A number too large for int leaves param null, so the word acts as if
                // it had no parameter.
                int start = i;
                while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                string word = rtf[start..i];
                int? param = null;
                if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                {
                    int ns = i;
                    if (rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                    if (int.TryParse(rtf.AsSpan(ns, i - ns), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                        param = p;
                }
                if (i < rtf.Length && rtf[i] == ' ') i++;
                if (word == "u" && param != null)
                {
                    int code = param.Value;
                    if (skipDepth < 0 && !inPict)
                    {
                        char ch = (char)(code < 0 ? code + 65536 : code);
                        if (inFldinst) { fieldInstruction += ch; ScanHyperlink(); }
                        else if (bookmarkEnd >= 0) bmark.Append(ch);
                        else sb.Append(ch);
                    }
                    // Skip the fallback characters the current \uc promises after each \u.
                    int skip = f.Uc;
                    while (skip > 0 && i < rtf.Length)
                    {
                        if (rtf[i] == '\\' && i + 1 < rtf.Length && rtf[i + 1] == '\'') { i += 4; skip--; }
                        else if (rtf[i] is '{' or '}') break;
                        else { i++; skip--; }
                    }
                    continue;
                }

                // \* marks a destination that may be skipped. Picture properties, character style
                // entries and bookmarks are handled here. pn, fldinst and shppict fall through to
                // the switch; every other word is skipped and counted.
                if (f.Destination == "*")
                {
                    // Cleared at once, so the mark applies only to this word.
                    f.Destination = null;
                    if (word == "picprop" && inPict)
                    {
                        // Property name/value text of the picture is collected until this group
                        // closes.
                        picpropSkip = depth;
                        continue;
                    }
                    // A stylesheet entry of a character style: its name is collected into sName
                    // and handled when the entry closes.
                    if (word == "cs" && styleDepth >= 0)
                    {
                        csIndex = param ?? -1;
                        sName.Clear();
                        continue;
                    }
                    // Text before the bookmark is flushed, and the name is gathered until the
                    // bookmark group closes.
                    if (word is "bkmkstart" or "bkmkend")
                    {
                        Flush();
                        bookmarkEnd = depth;
                        bmarkStart = word == "bkmkstart";
                        bmark.Clear();
                        continue;
                    }
                    // pntext and listtable also pass this test, but the switch below skips them
                    // without counting.
                    if (word is not ("pn" or "fldinst" or "pntext" or "listtable" or "shppict"))
                    {
                        skipDepth = depth;
                        skipped++;
                        continue;
                    }
                }

                // While a destination is skipped, every word at its depth or deeper is ignored.
                if (skipDepth >= 0 && depth >= skipDepth) continue;

                switch (word)
                {
                    case "fonttbl":
                        // The depth is kept so that the following text goes to the font-name
                        // collector.
                        fontDepth = depth;
                        break;
                    case "stylesheet":
                        styleDepth = depth;
                        break;
                    case "colortbl":
                        colorDepth = depth;
                        // A color table replaces the default list; each ';' adds one entry, so an
                        // empty first entry puts null back at index 0.
                        colors.Clear();
                        break;
                    case "info":
                        infoDepth = depth;
                        break;
                    // Skipped without being counted as unsupported.
                    case "pntext": case "pntxta": case "pntxtb": case "listtable": case "nonshppict":
                        skipDepth = depth;
                        break;
                    case "author": case "title": case "subject":
                        // These words are only \info subfields here; elsewhere they are ignored.
                        if (infoDepth < 0) break;
                        infoPart = word;
                        binfo.Clear();
                        break;
                    case "f":
                        // Inside the font table \fN starts an entry; in the body it changes the
                        // font, flushing first so earlier text keeps the old one.
                        if (fontDepth >= 0) { fReading = param ?? 0; fName.Clear(); }
                        else { Flush(); f.Font = param ?? 0; }
                        break;
                    case "s":
                        // Inside the stylesheet \sN names the entry number; in the body it picks
                        // the paragraph style, which is read when the paragraph finishes.
                        if (styleDepth >= 0) { styleReading = param ?? 0; sName.Clear(); }
                        else f.Style = param ?? 0;
                        break;
                    case "cs":
                        // A \cs without \* inside the stylesheet is ignored.
                        if (styleDepth >= 0) break;
                        Flush();
                        f.CharStyle = param ?? -1;
                        break;
                    case "red":
                        // Components are kept until the ';' that closes the color entry.
                        pR = param ?? 0;
                        pending = true;
                        break;
                    case "green":
                        pG = param ?? 0;
                        pending = true;
                        break;
                    case "blue":
                        pB = param ?? 0;
                        pending = true;
                        break;
                    case "b":
                        Flush();
                        // param != 0 holds for a missing parameter, so \b turns bold on and \b0
                        // turns it off; the same holds for the other toggles below.
                        f.Bold = param != 0;
                        break;
                    case "i":
                        Flush();
                        f.Italic = param != 0;
                        break;
                    case "v":
                        Flush();
                        f.Hidden = param != 0;
                        break;
                    case "ul":
                        Flush();
                        f.Underline = param != 0;
                        f.UnderlineStyle = null;
                        break;
                    case "ulnone":
                        Flush();
                        f.Underline = false;
                        f.UnderlineStyle = null;
                        break;
                    // Every distinct underline style, so a decorated run is not flattened to plain.
                    case "uld": case "uldb": case "ulth": case "ulw": case "uldash": case "ulwave":
                    case "ulldash": case "uldashd": case "uldashdd": case "ululdbwave":
                        Flush();
                        f.Underline = param != 0;
                        f.UnderlineStyle = f.Underline ? UnderlineStyles.FromRtf(word) : null;
                        break;
                    case "ulc":
                        Flush();
                        // An index into the color table; Resolve uses it only when it is above 0
                        // and in range.
                        f.UnderlineColor = param ?? -1;
                        break;
                    case "strike":
                        Flush();
                        f.Strike = param != 0;
                        break;
                    case "striked":
                        Flush();
                        f.DoubleStrike = param != 0;
                        break;
                    case "caps":
                        Flush();
                        f.Caps = param != 0;
                        break;
                    case "scaps":
                        Flush();
                        f.SmallCaps = param != 0;
                        break;
                    case "super":
                        Flush();
                        f.Vertical = VerticalPosition.Superscript;
                        break;
                    case "sub":
                        Flush();
                        f.Vertical = VerticalPosition.Subscript;
                        break;
                    case "nosupersub":
                        Flush();
                        f.Vertical = VerticalPosition.Normal;
                        break;
                    case "highlight":
                        Flush();
                        f.Highlight = param ?? 0;
                        break;
                    case "cf":
                        Flush();
                        f.Color = param ?? 0;
                        break;
                    case "fs":
                        Flush();
                        // \fs counts half-points: \fs24 gives 12 pt, as does \fs with no number.
                        f.Size = (param ?? 24) / 2.0;
                        break;
                    case "uc":
                        f.Uc = param ?? 1;
                        break;
                    // Character formatting goes back to defaults, except the font and the
                    // underline style and color; those two are ignored while Underline is false.
                    case "plain":
                        Flush();
                        f.CharStyle = -1;                       // back to the paragraph's own character style
                        f.Bold = f.Italic = f.Underline = f.Strike = false;
                        f.Caps = f.SmallCaps = f.Hidden = f.DoubleStrike = false;
                        f.Vertical = VerticalPosition.Normal;
                        f.Color = f.Highlight = 0;
                        f.Size = 12;
                        f.Hyperlink = null;
                        break;
                    // Paragraph properties, list state and the in-table flag go back to defaults;
                    // character formatting is left alone.
                    case "pard":
                        f.Style = 0;
                        f.Align = Alignment.Left;
                        f.Left = f.Right = f.First = 0;
                        f.Before = f.After = 0;
                        f.LineSpacing = 0;                          // no \sl seen: multiple, set by default.
                        f.SpacingRule = LineSpacingRule.Multiple;
                        f.Keep = f.KeepNext = false;
                        f.TopBorder = f.BottomBorder = 0;
                        f.Shade = 0;
                        f.Tabs = null;
                        f.TabKind = TabKind.Left; f.TabLeader = TabLeader.None;
                        f.NoHyphenation = false;
                        f.Outline = -1;
                        f.InCell = false;
                        listKind = ListKind.None; listLevel = 0;
                        break;
                    case "par":
                        // Outside a cell \par ends the paragraph. Inside one, only the style and
                        // alignment are applied and the paragraph waits in cellParas for \cell.
                        if (!f.InCell) { FinishPara(); break; }
                        Flush();
                        current.Format.Alignment = f.Align;
                        current.StyleId = styles.TryGetValue(f.Style, out var parStyle) ? parStyle : "Normal";
                        cellParas.Add(current);
                        current = new Paragraph { StyleId = "Normal" };
                        break;
                    case "line":
                        Flush();
                        current.Runs.Add(Run.LineBreakRun(null, null));
                        break;
                    case "tab":
                        Flush();
                        current.Runs.Add(Run.TabRun(null));
                        break;
                    case "page":
                        Flush();
                        // The break is not a run; it becomes PageBreakBefore on the next body
                        // paragraph.
                        pageBreak = true;
                        break;
                    case "keep":
                        f.Keep = true;
                        break;
                    case "keepn":
                        f.KeepNext = true;
                        break;
                    case "outlinelevel":
                        // 0..5 picks the matching heading style when no style was given.
                        f.Outline = param ?? 0;
                        // For example \outlinelevel1 with no \s becomes \s2, which FinishPara
                        // looks up in the stylesheet.
                        if (f.Style == 0 && f.Outline is >= 0 and <= 5)
                            f.Style = f.Outline + 1;
                        break;
                    case "pnlvlblt": listKind = ListKind.Bullet; break;
                    case "pnlvlbody":
                    case "pndec":
                        listKind = ListKind.Number;
                        break;
                    case "pnlvl":
                        // \pnlvl is counted from 1 and listLevel from 0, so \pnlvl3 gives level 2;
                        // zero, negative or missing values are ignored.
                        if (param is > 0 and int pnl) listLevel = pnl - 1;
                        break;
                    // \ilvl is already counted from 0.
                    case "ilvl": listLevel = param ?? 0; break;
                    case "ls":
                        // A list kind already decided by the paragraph's numbering stays; otherwise a bullet.
                        if (listKind == ListKind.None) listKind = ListKind.Bullet;
                        break;
                    case "paperw":
                        // Twips to points: the fallbacks 12240, 15840 and 1440 give 612, 792 and
                        // 72 pt. Document-level page setup goes both into docSetup and into the
                        // current section.
                        docSetup.PageWidth = cur.PageWidth = (param ?? 12240) / 20.0;
                        break;
                    case "paperh":
                        docSetup.PageHeight = cur.PageHeight = (param ?? 15840) / 20.0;
                        break;
                    case "margl":
                        docSetup.MarginLeft = cur.MarginLeft = (param ?? 1440) / 20.0;
                        break;
                    case "margr":
                        docSetup.MarginRight = cur.MarginRight = (param ?? 1440) / 20.0;
                        break;
                    case "margt":
                        docSetup.MarginTop = cur.MarginTop = (param ?? 1440) / 20.0;
                        break;
                    case "margb":
                        docSetup.MarginBottom = cur.MarginBottom = (param ?? 1440) / 20.0;
                        break;
                    case "gutter":
                        docSetup.Gutter = cur.Gutter = (param ?? 0) / 20.0;
                        break;
                    case "margmirror":
                        docSetup.MirrorMargins = cur.MirrorMargins = true;
                        break;
                    case "headery":
                        // Ignored inside a band or footnote; the document setup is updated only
                        // before the first \sectd.
                        if (param is int hy && pendingBandTarget == null)
                        {
                            cur.HeaderDistance = hy / 20.0;
                            if (!afterSectd) docSetup.HeaderDistance = hy / 20.0;
                        }
                        break;
                    case "footery":
                        if (param is int fy && pendingBandTarget == null)
                        {
                            cur.FooterDistance = fy / 20.0;
                            if (!afterSectd) docSetup.FooterDistance = fy / 20.0;
                        }
                        break;
                    case "header": case "headerl": case "headerr": case "headerf":
                    case "footer": case "footerl": case "footerr": case "footerf":
                    {
                        // Text before the band stays in the body; the band list then takes the
                        // header or footer slot picked by the suffix, and receives paragraphs
                        // until the group at cutDepth closes.
                        Flush();
                        if (current.Runs.Count > 0) { target.Add(current); current = new Paragraph { StyleId = "Normal" }; }
                        var band = new List<Paragraph>();
                        var header = word.StartsWith("header") ? cur.Header : cur.Footer;
                        // "headerl" and "footerf" give "l" and "f"; the plain words and the "r"
                        // forms fill Default.
                        string kind = word.Length > 6 ? word[6..] : "";
                        if (kind == "f") header.First = band;
                        else if (kind == "l" && facingButNoGutter)
                        {
                            header.Even = band;                 // left pages carry their own
                            cur.DifferentOddEven = true;
                        }
                        else if (kind == "l")
                        {
                            // Without \facingp, "headerl" only fills a band "header" has not set.
                            header.Default ??= band;
                        }
                        else header.Default = band;
                        pendingBandTarget = target;
                        cutDepth = depth;
                        target = band;
                        break;
                    }
                    case "footnote":
                    {
                        // The reference mark goes into the body paragraph as a superscript run;
                        // that paragraph is parked, and a FootnoteText paragraph collects the note
                        // until its group closes.
                        Flush();
                        var note = new Footnote();
                        current.Runs.Add(Run.FootnoteRefRun(note, new RunFormat { Vertical = VerticalPosition.Superscript }));
                        pendingBandTarget = target;
                        parked = current;
                        cutDepth = depth;
                        openNote = note;
                        target = note.Paragraphs;
                        current = new Paragraph { StyleId = "FootnoteText" };
                        break;
                    }
                    case "chftn":
                        // Inside a note, \chftn adds the note's own mark as a run with no
                        // footnote; elsewhere it is ignored, since \footnote adds the body's mark.
                        if (openNote == null) break;
                        Flush();
                        current.Runs.Add(Run.FootnoteRefRun(null, new RunFormat { Vertical = VerticalPosition.Superscript }));
                        break;
                    case "ftnalt":
                        // The note-text style is chosen from IsEndnote when the group closes, so
                        // \ftnalt may come anywhere inside the note.
                        if (openNote != null) openNote.IsEndnote = true;
                        break;
                    case "sect":
                        // Ignored inside a band or footnote. A \sect right after another adds
                        // nothing new, since the last paragraph already ends a section.
                        if (!ReferenceEquals(target, targets) || pendingBandTarget != null) break;
                        FinishPara();
                        if (targets.Count > 0 && targets[^1].SectionEnd == null)
                        {
                            // The restart and start page belong to the ending section, so they are
                            // committed before cur is replaced.
                            CommitPageNumbering();
                            targets[^1].SectionEnd = cur;
                            var nextSection = new SectionProperties();
                            // The next section inherits geometry, columns, title-page and odd/even
                            // flags and number format; its start type and page-number start are
                            // left at their defaults.
                            CopyGeometry(cur, nextSection);
                            nextSection.ColumnCount = cur.ColumnCount;
                            nextSection.ColumnSpace = cur.ColumnSpace;
                            nextSection.ColumnSeparator = cur.ColumnSeparator;
                            nextSection.DifferentFirstPage = cur.DifferentFirstPage;
                            nextSection.DifferentOddEven = cur.DifferentOddEven;
                            nextSection.PageNumberFormat = cur.PageNumberFormat;
                            cur = nextSection;
                        }
                        break;
                    case "sectd":
                        // A \sectd inside a band is ignored, so the section being read keeps its
                        // settings.
                        if (pendingBandTarget != null) break;
                        afterSectd = true;
                        ReadSectdDefaults();
                        break;
                    case "sbkcol":
                    case "sbkpage":
                        // A column break is read as a new page.
                        if (pendingBandTarget == null) cur.Start = SectionStart.NewPage;
                        break;
                    case "sbkodd":
                        if (pendingBandTarget == null) cur.Start = SectionStart.OddPage;
                        break;
                    case "sbkeven":
                        if (pendingBandTarget == null) cur.Start = SectionStart.EvenPage;
                        break;
                    case "sbknone":
                        if (pendingBandTarget == null) cur.Start = SectionStart.Continuous;
                        break;
                    case "cols":
                        if (param is int colCount && pendingBandTarget == null)
                            cur.ColumnCount = Math.Clamp(colCount, 1, 12);
                        break;
                    case "pgwsxn":
                        if (param is int pws && pendingBandTarget == null) cur.PageWidth = pws / 20.0;
                        break;
                    case "pghsxn":
                        if (param is int phs && pendingBandTarget == null) cur.PageHeight = phs / 20.0;
                        break;
                    case "marglsxn":
                        if (param is int mls && pendingBandTarget == null) cur.MarginLeft = mls / 20.0;
                        break;
                    case "margrsxn":
                        if (param is int mrs && pendingBandTarget == null) cur.MarginRight = mrs / 20.0;
                        break;
                    case "margtsxn":
                        if (param is int mts && pendingBandTarget == null) cur.MarginTop = mts / 20.0;
                        break;
                    case "margbsxn":
                        if (param is int mbs && pendingBandTarget == null) cur.MarginBottom = mbs / 20.0;
                        break;
                    case "guttersxn":
                        if (param is int gs && pendingBandTarget == null) cur.Gutter = gs / 20.0;
                        break;
                    case "margmirsxn":
                        if (pendingBandTarget == null) cur.MirrorMargins = true;
                        break;
                    case "colsx":
                        if (param is int cx && pendingBandTarget == null) cur.ColumnSpace = cx / 20.0;
                        break;
                    case "linebetcol":
                        if (pendingBandTarget == null) cur.ColumnSeparator = true;
                        break;
                    case "titlepg":
                        if (pendingBandTarget == null) cur.DifferentFirstPage = true;
                        break;
                    case "pgnrestart":
                        // Restart and start are held until the section ends, because \pgnstarts
                        // may come before or after \pgnrestart.
                        if (pendingBandTarget == null) pgnRestart = true;
                        break;
                    case "pgnstarts":
                        if (param is int ps && pendingBandTarget == null) pgnStarts = ps;
                        break;
                    case "pgnlcrm":
                        if (pendingBandTarget == null) cur.PageNumberFormat = NumberFormat.LowerRoman;
                        break;
                    case "pgnucrm":
                        if (pendingBandTarget == null) cur.PageNumberFormat = NumberFormat.UpperRoman;
                        break;
                    case "pgnlcltr":
                        if (pendingBandTarget == null) cur.PageNumberFormat = NumberFormat.LowerLetter;
                        break;
                    case "pgnucltr":
                        if (pendingBandTarget == null) cur.PageNumberFormat = NumberFormat.UpperLetter;
                        break;
                    case "pgndec":
                        if (pendingBandTarget == null) cur.PageNumberFormat = NumberFormat.Decimal;
                        break;
                    case "cellx":
                        // Right edge in points from the row's left, for example \cellx2880 gives
                        // 144; cellShades is padded to the same length.
                        cellEdges.Add((param ?? 0) / 20.0);
                        while (cellShades.Count < cellEdges.Count) cellShades.Add(null);
                        break;
                    case "intbl":
                        // From here \par puts paragraphs into cellParas instead of the body.
                        f.InCell = true;
                        break;
                    case "row":
                        FinishRow();
                        break;
                    case "cell":
                        FinishCell();
                        break;
                    case "trowd":
                        // A new row definition clears the edges and shading. One Table keeps
                        // taking rows until a paragraph claims it, and tables only records that
                        // there was one.
                        cellEdges.Clear();
                        cellShades.Clear();
                        headerRow = false;
                        table ??= new Table();
                        tables = Math.Max(tables, 1);
                        break;
                    case "trhdr":
                        headerRow = true;
                        break;
                    case "clcbpat":
                        while (cellShades.Count < cellEdges.Count + 1) cellShades.Add(null);
                        if (param is int cb && cb < colors.Count) cellShades[cellEdges.Count] = colors[cb];
                        break;
                    case "cbpat":
                        f.Shade = param ?? 0;
                        break;
                    case "sb":
                        f.Before = (param ?? 0) / 20.0;
                        break;
                    case "sa":
                        f.After = (param ?? 0) / 20.0;
                        break;
                    case "sl":
                        {
                            // A positive \sl is a multiple of 240, so \sl360 gives 1.5; a negative
                            // \sl is exact spacing in twips, so \sl-240 gives 12 pt exact; \sl0
                            // changes nothing.
                            int sl = param ?? 0;
                            if (sl >= 0)
                            {
                                if (sl > 0)
                                {
                                    f.SpacingRule = LineSpacingRule.Multiple;
                                    f.LineSpacing = sl / 240.0;
                                }
                            }
                            else
                            {
                                f.SpacingRule = LineSpacingRule.Exact;
                                f.LineSpacing = -sl / 20.0;
                            }
                            break;
                        }
                    case "slmult":
                        // \slmult0 turns a multiple back into at-least points: \sl360 read as 1.5
                        // becomes 18 pt, the same as 360 twips.
                        if (param == 0 && f.SpacingRule == LineSpacingRule.Multiple && f.LineSpacing > 0)
                        {
                            f.SpacingRule = LineSpacingRule.AtLeast;
                            f.LineSpacing *= 12;
                        }
                        break;
                    case "li":
                        f.Left = (param ?? 0) / 20.0;
                        break;
                    case "ri":
                        f.Right = (param ?? 0) / 20.0;
                        break;
                    case "fi":
                        f.First = (param ?? 0) / 20.0;
                        break;
                    case "ql":
                        f.Align = Alignment.Left;
                        break;
                    case "qc":
                        f.Align = Alignment.Center;
                        break;
                    case "qr":
                        f.Align = Alignment.Right;
                        break;
                    case "qj":
                        f.Align = Alignment.Justify;
                        break;
                    case "hyphpar":
                        // \hyphpar0 suppresses hyphenation; \hyphpar or \hyphpar1 allows it.
                        f.NoHyphenation = param == 0;
                        break;
                    case "hyphauto":
                        doc.AutoHyphenation = param != 0;
                        break;
                    case "hyphhotz":
                        // Only a positive value is taken: \hyphhotz360 gives an 18 pt zone.
                        if (param > 0) doc.HyphenationZone = (param ?? 360) / 20.0;
                        break;
                    case "hyphcaps":
                        doc.HyphenateCaps = param != 0;
                        break;
                    case "hyphconsec":
                        doc.ConsecutiveHyphenLimit = param ?? 0;
                        break;
                    // Kind and leader words prepare the next \tx; once that stop is added they go
                    // back to left and no leader.
                    case "tqc":
                        f.TabKind = TabKind.Center;
                        break;
                    case "tqr":
                        f.TabKind = TabKind.Right;
                        break;
                    case "tqdec":
                        f.TabKind = TabKind.Decimal;
                        break;
                    case "tb":
                        (f.Tabs ??= new()).Add(new TabStop(((param ?? 0) / 20.0), TabKind.Bar, TabLeader.None));
                        f.TabKind = TabKind.Left; f.TabLeader = TabLeader.None;
                        break;
                    case "tx":
                        (f.Tabs ??= new()).Add(new TabStop(((param ?? 0) / 20.0), f.TabKind, f.TabLeader));
                        f.TabKind = TabKind.Left; f.TabLeader = TabLeader.None;
                        break;
                    case "brdrw":
                        // Width, spacing and color go to the bottom border when one is set,
                        // otherwise to the top border.
                        if (f.BottomBorder > 0) f.BottomBorder = (param ?? 15) / 20.0;
                        else if (f.TopBorder > 0) f.TopBorder = (param ?? 15) / 20.0;
                        break;
                    // Selecting a border gives it 0.75 pt; a later \brdrw overrides that, so
                    // \brdrw30 gives 1.5 pt.
                    case "brdrb": f.BottomBorder = 0.75; break;
                    case "brdrt": f.TopBorder = 0.75; break;
                    case "brsp":
                        if (f.BottomBorder > 0) f.BottomSpace = (param ?? 0) / 20.0;
                        else if (f.TopBorder > 0) f.TopSpace = (param ?? 0) / 20.0;
                        break;
                    case "brdrcf":
                        if (f.BottomBorder > 0) f.BottomColor = param ?? 0;
                        else if (f.TopBorder > 0) f.TopColor = param ?? 0;
                        break;
                    case "tldot": f.TabLeader = TabLeader.Dot; break;
                    case "tlmdot": f.TabLeader = TabLeader.MiddleDot; break;
                    case "tlhyph": f.TabLeader = TabLeader.Hyphen; break;
                    case "tlul": f.TabLeader = TabLeader.Underscore; break;
                    case "tlth": f.TabLeader = TabLeader.Heavy; break;
                    case "pict":
                        // Every picture starts from clean state; hex data is gathered until the
                        // group at pictIgnore closes.
                        inPict = true;
                        pict.Clear();
                        pictIgnore = depth;
                        pictType = "image/png";
                        picW = picH = 0;
                        pictProps.Clear();
                        pictIsBitmap = false;
                        picpropSkip = -1;
                        break;
                    case "sp":
                        // Each \sp starts a new property, so the previous name/value pair is
                        // stored first.
                        if (picpropSkip >= 0) EndProp();
                        break;
                    case "sn":
                        // \sn and \sv switch whether plain text goes to the property name or to
                        // its value.
                        if (picpropSkip >= 0) propMode = 1;
                        break;
                    case "sv":
                        if (picpropSkip >= 0) propMode = 2;
                        break;
                    case "pngblip":
                        pictType = "image/png";
                        // Only PNG and JPEG are marked as bitmaps; EndPict counts any other format
                        // as skipped.
                        pictIsBitmap = true;
                        break;
                    case "jpegblip":
                        pictType = "image/jpeg";
                        pictIsBitmap = true;
                        break;
                    case "picwgoal":
                        // Goal sizes in twips become points.
                        picW = (param ?? 0) / 20.0;
                        break;
                    case "pichgoal":
                        picH = (param ?? 0) / 20.0;
                        break;
                    case "field":
                        // The field's depth is recorded and all state left from an earlier field
                        // is reset.
                        fieldDepth = depth; fieldLink = null;
                        fieldSpan = null; fieldSkipResult = false; fieldHasRuns = false; fieldLocked = false;
                        break;
                    case "fldinst":
                        inFldinst = true; fieldInstruction = ""; fldStart = depth;
                        break;
                    case "fldlock":
                        fieldLocked = true;
                        break;
                    case "fldrslt":
                        // The instruction ends here, and EmitField decides how the result text is
                        // treated.
                        inFldinst = false;
                        EmitField();
                        break;
                }
            }
            else if (c == '\r' || c == '\n')
            {
                i++;                                  // raw CR/LF carry no meaning at top level
            }
            else
            {
                i++;
                // A plain character inside a skipped destination is dropped.
                if (skipDepth >= 0) continue;          // destination being skipped
                if (inPict && picpropSkip >= 0)
                {
                    if (propMode == 1) propName.Append(c);
                    else if (propMode == 2) propValue.Append(c);
                }
                else if (inPict)
                {
                    // Characters other than hex digits, such as line breaks, are dropped from
                    // picture data.
                    if (Uri.IsHexDigit(c)) pict.Append(c);
                }
                else if (inFldinst) { fieldInstruction += c; ScanHyperlink(); }
                else if (bookmarkEnd >= 0) bmark.Append(c);
                else if (fontDepth >= 0 && fReading >= 0) fName.Append(c);
                else if (styleDepth >= 0) sName.Append(c);
                else if (colorDepth >= 0)
                {
                    // Only ';' matters in the color table: it closes the entry, so
                    // "\red255\green0\blue0;" gives Rgb(255, 0, 0) and a bare ";" gives null.
                    if (c == ';')
                    {
                        colors.Add(pending ? new Rgb((byte)pR, (byte)pG, (byte)pB) : null);
                        pB = pR = pG = 0;
                        pending = false;
                    }
                }
                else if (infoDepth >= 0)
                {
                    // Text outside a recognized subfield, such as in an unhandled \info part, is
                    // dropped.
                    if (infoPart.Length > 0) binfo.Append(c);
                }
                else sb.Append(c);
            }
        }

        // Text left in the buffer when the input ends is flushed into the current paragraph.
        Flush();
        // A last paragraph is added only if it holds runs, if a table still waits for one, or if
        // the document would otherwise have none.
        if (current.Runs.Count > 0 || pendingTable != null || doc.Paragraphs.Count == 0) FinishPara();
        // A page-number restart still pending belongs to the final section.
        CommitPageNumbering();
        doc.FinalSection = cur;
        // Guarantees at least one paragraph even when FinishPara sent its output elsewhere.
        if (doc.Paragraphs.Count == 0) doc.Paragraphs.Add(new Paragraph());
        foreach (var para in doc.Paragraphs) para.Normalize();

        var notes = new List<string>();
        // Tables count only as a yes/no note; pictures and skipped destinations are reported with
        // their counts through the plural helper.
        if (tables > 0) notes.Add(L.T("tables read"));
        if (pictures > 0) notes.Add(L.Tn(pictures, "{0} picture read", "{0} pictures read"));
        if (skipped > 0) notes.Add(L.Tn(skipped, "{0} unsupported destination skipped (revision marks and objects are not read)", "{0} unsupported destinations skipped (revision marks and objects are not read)"));
        LastNote = notes.Count > 0 ? L.T("Opened RTF: {0}.", string.Join("; ", notes)) : null;
        // Runs last, on the fully built document.
        HorizontalRule.LiftLoneRules(doc);
        return doc;

        // Copies page size, margins, gutter, mirroring and band distances only; callers copy
        // columns and numbering separately.
        static void CopyGeometry(SectionProperties from, SectionProperties to)
        {
            to.PageWidth = from.PageWidth;
            to.PageHeight = from.PageHeight;
            to.MarginLeft = from.MarginLeft;
            to.MarginRight = from.MarginRight;
            to.MarginTop = from.MarginTop;
            to.MarginBottom = from.MarginBottom;
            to.Gutter = from.Gutter;
            to.MirrorMargins = from.MirrorMargins;
            to.HeaderDistance = from.HeaderDistance;
            to.FooterDistance = from.FooterDistance;
        }

        // \sectd: the section goes back to the document's page setup and the default layout.
        void ReadSectdDefaults()
        {
            // \sectd returns geometry to the document setup and layout to the defaults, including
            // 36 pt column spacing and a new-page start.
            CopyGeometry(docSetup, cur);
            cur.ColumnCount = 1;
            cur.ColumnSpace = 36;
            cur.ColumnSeparator = false;
            cur.DifferentFirstPage = false;
            cur.PageNumberStart = null;
            cur.PageNumberFormat = NumberFormat.Decimal;
            cur.Start = SectionStart.NewPage;
            pgnRestart = false;
            pgnStarts = null;
        }

        void CommitPageNumbering()
        {
            // A restart with no \pgnstarts starts at 1; both values are then cleared, so they
            // never carry into the next section.
            if (pgnRestart) cur.PageNumberStart = pgnStarts ?? 1;
            pgnRestart = false;
            pgnStarts = null;
        }

        void EndProp()
        {
            // A property with an empty name is dropped; a repeated name overwrites the earlier
            // value.
            if (propName.Length > 0) pictProps[propName.ToString().Trim()] = propValue.ToString().Trim();
            propName.Clear();
            propValue.Clear();
            propMode = 0;
        }

        // A header or footer band is open (a footnote is not a band).
        bool InBand() => pendingBandTarget != null && openNote == null;

        void Flush()
        {
            // Does nothing on an empty buffer; when a live field run stands in for a field's
            // result, that result text is thrown away.
            if (sb.Length == 0) return;
            if (fieldSkipResult) { sb.Clear(); return; }
            var format = Resolve(f);
            // A link set on the group wins over one taken from a HYPERLINK instruction.
            format.Hyperlink = f.Hyperlink ?? fieldLink;
            // A \cs number not in the stylesheet gives no character style.
            format.CharStyle = f.CharStyle >= 0 && charStyles.TryGetValue(f.CharStyle, out var charStyleId) ? charStyleId : null;
            var textRun = Run.OfText(sb.ToString(), format);
            if (fieldSpan != null)
            {
                // Every run of one field's result shares the same FieldSpan instance.
                textRun.InField = fieldSpan;
                fieldHasRuns = true;
            }
            current.Runs.Add(textRun);
            sb.Clear();
        }

        RunFormat Resolve(Fmt fmt)
        {
            // Flags that are off become null, not false, so the run inherits them; a "single"
            // underline style is stored as null. Colors and fonts are used only when their index
            // is in range, and color index 0 is never used.
            var format = new RunFormat();
            format.Bold = fmt.Bold ? true : null;
            format.Italic = fmt.Italic ? true : null;
            format.Underline = fmt.Underline ? true : null;
            format.UnderlineStyle = fmt.Underline && fmt.UnderlineStyle != null && fmt.UnderlineStyle != "single" ? fmt.UnderlineStyle : null;
            format.UnderlineColor = fmt.Underline && fmt.UnderlineColor > 0 && fmt.UnderlineColor < colors.Count ? colors[fmt.UnderlineColor] : null;
            format.Strike = fmt.Strike ? true : null;
            format.AllCaps = fmt.Caps ? true : null;
            format.SmallCaps = fmt.SmallCaps ? true : null;
            format.Hidden = fmt.Hidden ? true : null;
            format.DoubleStrike = fmt.DoubleStrike ? true : null;
            format.Vertical = fmt.Vertical != VerticalPosition.Normal ? fmt.Vertical : null;
            format.FontSize = fmt.Size;
            format.FontFamily = fmt.Font >= 0 && fonts.TryGetValue(fmt.Font, out var family) ? family : null;
            format.Color = fmt.Color > 0 && fmt.Color < colors.Count ? colors[fmt.Color] : null;
            format.Highlight = fmt.Highlight > 0 && fmt.Highlight < colors.Count ? colors[fmt.Highlight] : null;
            return format;
        }

        void FinishPara()
        {
            Flush();
            // The style comes from f.Style as it stands when the paragraph ends, so the last \s
            // before \par wins.
            current.StyleId = styles.TryGetValue(f.Style, out var styleId) ? styleId : "Normal";
            var styleRun = doc.Styles.ResolveRun(current.StyleId).Resolve();
            // Runs that set nothing would inherit the style's bold, italic or color; plain RTF text means plain.
            if (styleRun.Bold || styleRun.Italic || styleRun.Color != Rgb.Black)
            {
                foreach (var run in current.Runs)
                {
                    if (run.Kind != RunKind.Text) continue;
                    if (styleRun.Bold && run.Format.Bold == null) run.Format.Bold = false;
                    if (styleRun.Italic && run.Format.Italic == null) run.Format.Italic = false;
                    if (styleRun.Color != Rgb.Black && run.Format.Color == null && run.Format.Gradient == null)
                        run.Format.Color = Rgb.Black;
                }
            }
            current.Format.Alignment = f.Align;
            if (f.Left != 0) current.Format.LeftIndent = f.Left;
            if (f.Right != 0) current.Format.RightIndent = f.Right;
            if (f.First != 0) current.Format.FirstLineIndent = f.First;
            current.Format.SpaceBefore = f.Before;
            current.Format.SpaceAfter = f.After;
            // LineSpacing 0 means no \sl was read, and the paragraph gets single spacing.
            if (f.LineSpacing != 0)
            {
                current.Format.LineSpacingRule = f.SpacingRule;
                current.Format.LineSpacing = f.LineSpacing;
            }
            else
            {
                current.Format.LineSpacingRule = LineSpacingRule.Multiple;
                current.Format.LineSpacing = 1;
            }
            if (f.Keep) current.Format.KeepLinesTogether = true;
            if (f.KeepNext) current.Format.KeepWithNext = true;
            // The break belongs to the body: a footnote's or band's paragraphs neither take nor clear it.
            if (pageBreak && pendingBandTarget == null) current.Format.PageBreakBefore = true;
            if (f.BottomBorder > 0)
            {
                current.Format.BottomBorderWidth = f.BottomBorder;
                current.Format.BottomBorderSpace = f.BottomSpace;
                // Border and shading colors are used only for indexes above 0 and inside the color
                // table.
                if (f.BottomColor > 0 && f.BottomColor < colors.Count) current.Format.BottomBorderColor = colors[f.BottomColor];
            }
            if (f.TopBorder > 0)
            {
                current.Format.TopBorderWidth = f.TopBorder;
                current.Format.TopBorderSpace = f.TopSpace;
                if (f.TopColor > 0 && f.TopColor < colors.Count) current.Format.TopBorderColor = colors[f.TopColor];
            }
            if (f.Shade > 0 && f.Shade < colors.Count) current.Format.Shading = colors[f.Shade];
            // The list is copied so that later \tx words do not change this paragraph's stops.
            if (f.Tabs != null && f.Tabs.Count > 0) current.Format.Tabs = new List<TabStop>(f.Tabs);
            if (f.NoHyphenation) current.Format.SuppressHyphenation = true;
            if (listKind != ListKind.None)
            {
                current.Format.List = listKind;
                current.Format.ListLevel = listLevel;
                // Bullets get list id 1 and numbered lists id 2; the level is the last \pnlvl or
                // \ilvl read.
                current.Format.ListId = listKind == ListKind.Bullet ? 1 : 2;
            }
            // A finished table is attached before the first paragraph after it; the table state is
            // then cleared, so the next \trowd starts a new table.
            if (pendingTable != null && current.TableBefore == null)
            {
                current.TableBefore = pendingTable;
                pendingTable = null;
                table = null;
                cellEdges.Clear();
                cellShades.Clear();
            }
            target.Add(current);
            current = new Paragraph { StyleId = "Normal" };
            // Inside a band or footnote the break survives, so it reaches the next body paragraph.
            if (pendingBandTarget == null) pageBreak = false;
        }

        void FinishCell()
        {
            Flush();
            // Paragraphs ended by \par inside the cell come first, then the current one.
            cell ??= new TableCell();
            current.StyleId = styles.TryGetValue(f.Style, out var cellStyle) ? cellStyle : "Normal";
            current.Format.Alignment = f.Align;
            foreach (var cellPara in cellParas) cell.Paragraphs.Add(cellPara);
            cellParas.Clear();
            cell.Paragraphs.Add(current);
            current = new Paragraph { StyleId = "Normal" };
            // The column is the number of cells already in the row. With edges 144 and 288, cell 1
            // is 288 - 144 = 144 pt wide, and a negative difference gives 0.
            int col = row?.Cells.Count ?? 0;
            if (col < cellEdges.Count)
            {
                double left = col == 0 ? 0 : cellEdges[col - 1];
                cell.WidthPt = Math.Max(0, cellEdges[col] - left);
            }
            if (col < cellShades.Count && cellShades[col] is Rgb shade) cell.Shading = shade;
            row ??= new TableRow();
            row.Cells.Add(cell);
            cell = null;
        }

        void FinishRow()
        {
            // A cell left open, or text with no \cell after it, is finished first so it is not
            // lost.
            if (cell != null || current.Runs.Count > 0) FinishCell();
            table ??= new Table();
            // Grid columns come from the first row's edges only; later rows do not change them.
            if (table.GridColumns.Count == 0)
                for (int ci = 0; ci < cellEdges.Count; ci++)
                    table.GridColumns.Add(Math.Max(0, cellEdges[ci] - (ci == 0 ? 0 : cellEdges[ci - 1])));
            if (row != null)
            {
                row.IsHeader = headerRow;
                table.Rows.Add(row);
            }
            row = null;
            // The table waits for the next paragraph finished, which takes it as TableBefore.
            if (table.Rows.Count > 0) pendingTable = table;
        }

        // \fldrslt: page fields in a header or footer become live fields; anything else keeps its result text.
        void EmitField()
        {
            // A hyperlink field or an empty instruction keeps its result as plain runs; for
            // hyperlinks Flush adds the link from fieldLink.
            if (fieldDepth < 0 || fieldLink != null) return;
            string instruction = fieldInstruction.Trim();
            if (instruction.Length == 0) return;
            // The field name is the first word upper-cased, so "page \* MERGEFORMAT" gives "PAGE".
            string fieldName = instruction.Split(' ', 2)[0].ToUpperInvariant();
            Flush();
            FieldKind? fieldKind = fieldName switch
            {
                "PAGE" => FieldKind.Page,
                "NUMPAGES" => FieldKind.NumPages,
                "SECTIONPAGES" => FieldKind.SectionPages,
                _ => null,
            };
            // In a header or footer a page field becomes a live field run, and its stored result
            // text is dropped.
            if (fieldKind is FieldKind live && InBand())
            {
                current.Runs.Add(Run.FieldRun(live, Resolve(f)));
                fieldSkipResult = true;
                return;
            }
            // Any other field tags its result runs with this span; the instruction is padded with
            // one space on each side.
            fieldSpan = new FieldSpan { Instruction = " " + instruction + " ", Locked = fieldLocked };
        }

        void ScanHyperlink()
        {
            const string Marker = "HYPERLINK \"";
            // Called after each character added to the instruction; nothing is set until the
            // closing quote arrives. 'HYPERLINK "target"' gives target, and each later call sets
            // the same value again.
            int at = fieldInstruction.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return;
            int end = fieldInstruction.IndexOf('"', at + Marker.Length);
            if (end < 0) return;
            int from = at + Marker.Length;
            fieldLink = fieldInstruction.Substring(from, end - from);
        }

        void EndPict()
        {
            inPict = false;
            // A horizontal-rule shape. Sizes are twips turned into points, with height 30 giving
            // 1.5 pt when missing; a rule with percent 0 and no width gets a null percent.
            if (pictProps.TryGetValue("fHorizRule", out var horizRule) && horizRule == "1")
            {
                var rule = new HorizontalRule { Height = PropLong("dxHeightHR", 30) / 20.0, Width = PropLong("dxWidthHR", 0) / 20.0 };
                if (pictProps.ContainsKey("pctHR")) rule.Percent = (int)PropLong("pctHR", 0);
                if (rule.Percent == 0 && rule.Width <= 0) rule.Percent = null;
                rule.Align = PropLong("alignHR", 0) switch
                {
                    1 => Alignment.Center,
                    2 => Alignment.Right,
                    _ => Alignment.Left,
                };
                rule.NoShade = PropLong("fNoshadeHR", 0) == 1;
                if (pictProps.ContainsKey("fillColor"))
                {
                    long fill = PropLong("fillColor", 0);
                    // fillColor keeps red in its low byte, so 0x0000FF gives Rgb(255, 0, 0).
                    rule.Fill = new Rgb((byte)(fill & 255), (byte)(fill >> 8 & 255), (byte)(fill >> 16 & 255));
                }
                // Any shapeType other than 75 (1 when missing) becomes a plain rule run and ends
                // the picture; 75 goes on to the image path.
                if (PropLong("shapeType", 1) != 75)
                {
                    Flush();
                    current.Runs.Add(Run.RuleRun(rule, null));
                    pict.Clear();
                    pictProps.Clear();
                    return;
                }
                // A picture frame rule: only a bitmap can be drawn.
                if (!pictIsBitmap)
                {
                    pict.Clear();
                    pictProps.Clear();
                    skipped++;
                    return;
                }
                try
                {
                    string ruleHex = pict.ToString();
                    // An odd trailing hex digit is dropped so FromHexString accepts the text. Data
                    // under 8 bytes, or a decoding exception, falls through to the ordinary
                    // picture path below.
                    if (ruleHex.Length % 2 == 1) ruleHex = ruleHex[..^1];
                    byte[] ruleBytes = Convert.FromHexString(ruleHex);
                    if (ruleBytes.Length >= 8)
                    {
                        rule.Image = new ImageData
                        {
                            Bytes = ruleBytes,
                            ContentType = pictType,
                            WidthPt = rule.Width > 0 ? rule.Width : picW,
                            HeightPt = rule.Height > 0 ? rule.Height : picH,
                            Decorative = true,
                        };
                        // A rule drawn from an image keeps none of the drawn rule's percent,
                        // shading or fill.
                        rule.Percent = 0;
                        rule.NoShade = false;
                        rule.Fill = null;
                        Flush();
                        current.Runs.Add(Run.RuleRun(rule, null));
                        pictures++;
                        pict.Clear();
                        pictProps.Clear();
                        return;
                    }
                }
                catch
                {
                }
            }
            pictProps.Clear();
            // With fewer than 2 hex digits there is no picture, and it is not counted.
            if (pict.Length < 2) return;
            if (!pictIsBitmap)
            {
                pict.Clear();
                skipped++;
                return;
            }
            try
            {
                string hex = pict.ToString();
                if (hex.Length % 2 == 1) hex = hex[..^1];
                byte[] bytes = Convert.FromHexString(hex);
                // Data under 8 bytes is dropped without being counted. A missing width becomes the
                // image's pixel width times 0.75, and a missing height is left at 0.
                if (bytes.Length < 8) return;
                var image = new ImageData { Bytes = bytes, ContentType = pictType, WidthPt = picW, HeightPt = picH };
                if (image.WidthPt <= 0) image.WidthPt = image.PixelSize().Item1 * 0.75;
                Flush();
                current.Runs.Add(Run.ImageRun(image));
                pictures++;
            }
            catch
            {
            }
            // On success or after a caught exception the hex buffer is cleared for the next
            // picture.
            pict.Clear();
        }

        // A missing or unparsable property gives the fallback.
        long PropLong(string name, long fallback) =>
            pictProps.TryGetValue(name, out var raw) &&
            long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
                ? value
                : fallback;
    }

    #region Lexer

    /// <summary>Maps a Word style name to a Model paragraph style id. Headings keep their level;
    /// everything else falls back to Normal.</summary>
    static string MapStyle(string name)
    {
        // Digits anywhere in a heading name give its level: "heading 2" gives "Heading2". Other
        // names lose their spaces, so "Body Text" gives "BodyText", and an empty name gives
        // "Normal".
        string n = name.Trim();
        if (n.StartsWith("heading", StringComparison.OrdinalIgnoreCase))
        {
            string digits = new string(n.Where(char.IsDigit).ToArray());
            if (digits.Length > 0) return "Heading" + digits;
        }
        if (n.Equals("Normal", StringComparison.OrdinalIgnoreCase) || n.Length == 0)
            return "Normal";
        return n.Replace(" ", "");
    }

    // \'XX is the Windows-1252 code point; the CP1252 block is mapped in.
    static char Cp1252(int b) => b is >= 0x80 and <= 0x9F
        ? "€?‚ƒ„…†‡ˆ‰Š‹Œ?Ž??‘’“”•–—˜™š›œ?žŸ"[b - 0x80]
        : (char)b;

    #endregion

    /// <summary>The formatting state of one RTF group, copied on '{' and restored on '}'.</summary>
    sealed class Fmt
    {
        /// <summary>
        /// Flags set by character control words; Resolve turns each one that is off into null.
        /// </summary>
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Strike;
        public bool Caps;
        public bool SmallCaps;
        public bool Hidden;
        public bool DoubleStrike;
        public string? UnderlineStyle;
        public VerticalPosition Vertical;
        /// <summary>
        /// Color, Highlight, Shade and the border colors are indexes into the color table, not
        /// colors.
        /// </summary>
        public int Color;
        public int Highlight;
        public Alignment Align;
        public double Left;
        public double Right;
        public double First;
        public double Before;
        public double After;
        public double LineSpacing;
        public LineSpacingRule SpacingRule;
        public bool Keep;
        public bool KeepNext;
        /// <summary>
        /// Border widths and spacings are in points, and a width of 0 means no border.
        /// </summary>
        public double BottomBorder;
        public double BottomSpace;
        public double TopBorder;
        public double TopSpace;
        public int BottomColor;
        public int TopColor;
        public int Shade;
        public List<TabStop>? Tabs;
        public TabKind TabKind;
        public TabLeader TabLeader;
        public bool NoHyphenation;
        public int Style;
        /// <summary>
        /// Holds "*" only between \* and the next control word.
        /// </summary>
        public string? Destination;
        public string? Hyperlink;
        public bool InCell;
        public int Font = -1;
        public double Size = 12;
        public int UnderlineColor = -1;
        public int CharStyle = -1;
        public int Outline = -1;
        public int Uc = 1;

        /// <summary>
        /// MemberwiseClone copies every field; the Tabs list is shared by reference between a copy
        /// and its original.
        /// </summary>
        public Fmt Clone() => (Fmt)MemberwiseClone();
    }
}
