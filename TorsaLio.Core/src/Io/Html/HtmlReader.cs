/*
 * Turns HTML text into a Document in one forward pass. Go narrows the input to the body and any
 * clipboard fragment, cuts it into comments, tags and text with the Token pattern, and hands each
 * tag to Open or Close and each text piece to Text. Those methods share the Reader's state: the
 * stack of run formats that inline tags push and pop, the block style and alignment the next
 * paragraph takes, the list stack, and the paragraph list being written into, which switches to a
 * table cell's paragraphs and back. Paragraphs are made lazily by Para, so a block tag only ends
 * the current one.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TorsaLio.Model;

namespace TorsaLio.Io.Html;

/// <summary>
/// Reads HTML (a saved web page or the clipboard's HTML) into a document: headings, paragraphs,
/// lists, quotes, preformatted text, tables, rules, line breaks, pictures given inline as data, links,
/// and the character marks (bold, italic, underline, strike, super- and subscript, colour). Scripts,
/// styles sheets and anything unknown give only their text.
/// </summary>
public static class HtmlReader
{
    /// <summary>
    /// Alternatives are tried left to right: a comment; a tag, with group 1 the slash of a closing
    /// tag, group 2 the name and group 3 the attribute text, where quoted values may hold '&gt;'; a
    /// stretch of text; or a lone '&lt;' that starts no tag, which is then read as text. Singleline
    /// lets comments span lines.
    /// </summary>
    private static readonly Regex Token = new(@"<!--.*?-->|<(/?)([A-Za-z][A-Za-z0-9]*)((?:[^>""']|""[^""]*""|'[^']*')*)>|[^<]+|<",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// One attribute is a name followed by an optional value, given in double quotes (group 2),
    /// single quotes (group 3) or bare (group 4); a name with no value matches with all three value
    /// groups failed.
    /// </summary>
    private static readonly Regex AttrRx = new(@"([A-Za-z_:][-A-Za-z0-9_:.]*)\s*(?:=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+)))?", RegexOptions.Compiled);

    /// <summary>
    /// Each call builds a fresh Reader, so no state carries over from one parse to the next.
    /// </summary>
    public static Document Parse(string html)
    {
        var r = new Reader();
        r.Go(html);
        return r.Doc;
    }

    private sealed class Reader
    {
        /// <summary>
        /// The document being built. The fields below are the reading state that Open, Close and
        /// Text share.
        /// </summary>
        public readonly Document Doc = Document.CreateEmpty();
        /// <summary>
        /// The paragraph being filled, or null when the next text must start a new one.
        /// </summary>
        private Paragraph? _p;
        /// <summary>
        /// Where new paragraphs go: the document body, or the paragraph list of the table cell that
        /// is open.
        /// </summary>
        private List<Paragraph> _into;
        /// <summary>
        /// The top entry is the format new runs take; the bottom entry is the plain format pushed
        /// in the constructor and is never popped.
        /// </summary>
        private readonly Stack<RunFormat> _fmt = new();
        /// <summary>
        /// One entry per open ul or ol, innermost on top; the id gives each ol a count of its own,
        /// while bullet lists use 0.
        /// </summary>
        private readonly Stack<(ListKind kind, int id)> _lists = new();
        private int _nextList = 1;
        /// <summary>
        /// _pre keeps white space and line ends as written; _skip drops text while inside script,
        /// style, head or title.
        /// </summary>
        private bool _pre, _skip;
        private string _blockStyle = "Normal";
        private Alignment? _align;
        /// <summary>
        /// The table and row being built; both are null outside a table.
        /// </summary>
        private Table? _table;
        private TableRow? _row;
        /// <summary>
        /// The table, row and target list that were current when a table opened, restored when it
        /// closes, so a table nested in a cell returns to the outer cell.
        /// </summary>
        private readonly Stack<(Table? t, TableRow? r, List<Paragraph> into)> _outer = new();
        /// <summary>
        /// A finished body-level table waiting for the next body paragraph, since the model keeps a
        /// table before a paragraph.
        /// </summary>
        private Table? _pendingTable;

        public Reader()
        {
            // Removes whatever paragraphs the empty document starts with, so only paragraphs read
            // from the HTML remain.
            Doc.Paragraphs.Clear();
            _into = Doc.Paragraphs;
            _fmt.Push(new RunFormat());
        }

        /// <summary>
        /// Returns the open paragraph, or makes one with the current block style and alignment,
        /// adds it to _into and makes it the open one. In a list the nesting depth sets level and
        /// indent: inside two nested lists the level is 1, the left indent 72 pt, and the first
        /// line hangs back 18 pt. Levels above 8 are capped at 8.
        /// </summary>
        private Paragraph Para()
        {
            if (_p != null) return _p;
            _p = new Paragraph { StyleId = _blockStyle };
            if (_align is { } a) _p.Format.Alignment = a;
            if (_lists.Count > 0 && _blockStyle == "ListParagraph")
            {
                var (kind, id) = _lists.Peek();
                _p.Format.List = kind;
                _p.Format.ListLevel = Math.Min(8, _lists.Count - 1);
                _p.Format.LeftIndent = 36 * _lists.Count;
                _p.Format.FirstLineIndent = -18;
                if (kind == ListKind.Number) { _p.Format.ListId = id; _p.Format.ListNumberFormat = NumberFormat.Decimal; }
                else _p.Format.ListBulletText = "•";
            }
            // A pending table is attached only to a body paragraph, never to one inside a cell.
            if (_into == Doc.Paragraphs && _pendingTable != null) { _p.TableBefore = _pendingTable; _pendingTable = null; }
            _into.Add(_p);
            return _p;
        }

        private void EndPara() { _p = null; }

        /// <summary>
        /// Outside pre, runs of white space collapse to one space, so '  Hello \n  world' becomes '
        /// Hello world', which is trimmed to 'Hello world' at the start of a block. Text left empty
        /// adds nothing and opens no paragraph.
        /// </summary>
        private void Text(string t)
        {
            if (_skip) return;
            // Decoding happens after tokenising, so a '<' produced from '&lt;' is never taken for
            // a tag.
            t = WebUtility.HtmlDecode(t);
            if (!_pre)
            {
                t = Regex.Replace(t, @"[ \t\r\n\f]+", " ");
                // Whitespace at the start of a block is layout of the source, not text.
                if (_p == null || _p.Length == 0 || _p.Runs[^1].Kind == RunKind.LineBreak) t = t.TrimStart();
                if (t.Length == 0) return;
                Para().Runs.Add(Run.OfText(t, _fmt.Peek()));
                return;
            }
            // In pre every line end starts a new paragraph: 'a\n\nb' gives 'a' to the open
            // paragraph, then an empty paragraph, then 'b'. An empty last line only ends the
            // paragraph, so a trailing line end adds no blank paragraph.
            var lines = t.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) { EndPara(); }
                if (lines[i].Length > 0) Para().Runs.Add(Run.OfText(lines[i], _fmt.Peek()));
                else if (i > 0 && i < lines.Length - 1) Para();
            }
        }

        /// <summary>
        /// Pushes a changed copy of the current format, so nested marks add up: bold inside italic
        /// gives both, and closing the inner tag pops back to italic alone.
        /// </summary>
        private void Push(Action<RunFormat> change)
        {
            var f = _fmt.Peek().Clone();
            change(f);
            _fmt.Push(f);
        }

        public void Go(string html)
        {
            // Only the body is read when there is one; the head's title becomes the document's.
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (title.Success) Doc.Info.Title = WebUtility.HtmlDecode(title.Groups[1].Value).Trim();
            var lang = Regex.Match(html, @"<html[^>]*\blang=""([^""]+)""", RegexOptions.IgnoreCase);
            if (lang.Success) Doc.Info.Language = lang.Groups[1].Value;
            var body = Regex.Match(html, @"<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (body.Success) html = body.Groups[1].Value;
            // The clipboard marks the copied part; only that part is the paste.
            int sf = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase), ef = html.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
            // 20 is the length of the start marker, so the slice runs from just after it up to the
            // end marker.
            if (sf >= 0 && ef > sf) html = html[(sf + 20)..ef];

            foreach (Match m in Token.Matches(html))
            {
                // Comments add nothing; a token without a tag name is text, including a '<' that
                // starts no tag.
                if (m.Value.StartsWith("<!--")) continue;
                if (!m.Groups[2].Success) { Text(m.Value); continue; }
                string name = m.Groups[2].Value.ToLowerInvariant();
                bool close = m.Groups[1].Value == "/";
                var attrs = close ? new Dictionary<string, string>() : Attrs(m.Groups[3].Value);
                // A '/' at the end of the attribute text marks a self-closing tag such as <br/>.
                if (close) Close(name); else Open(name, attrs, m.Groups[3].Value.TrimEnd().EndsWith('/'));
            }
            // A table still pending at the end needs a paragraph to stand before, so one empty
            // paragraph follows it.
            if (_pendingTable != null) Doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", TableBefore = _pendingTable });
            // At least one paragraph is always returned, even for empty input.
            if (Doc.Paragraphs.Count == 0) Doc.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
        }

        /// <summary>
        /// Names match in any letter case; a repeated attribute keeps its last value, and a bare
        /// one such as 'disabled' maps to an empty string.
        /// </summary>
        private static Dictionary<string, string> Attrs(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match a in AttrRx.Matches(s))
                d[a.Groups[1].Value] = WebUtility.HtmlDecode(a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value);
            return d;
        }

        private void Open(string name, Dictionary<string, string> a, bool selfClosing)
        {
            // While skipping, every tag is ignored except script and style, which set the flag
            // again.
            if (_skip && name is not ("script" or "style")) return;
            switch (name)
            {
                case "script": case "style": case "head": case "title": _skip = true; break;
                case "p": case "div": case "section": case "article": case "header": case "footer": case "main": case "aside": case "figure": case "figcaption":
                    // A generic block ends the paragraph and takes its alignment; inside a quote
                    // or list item the style stays Quote or ListParagraph, so <li><p>x</p></li>
                    // still gives a list paragraph.
                    EndPara(); _align = AlignOf(a); if (_blockStyle is not ("Quote" or "ListParagraph")) _blockStyle = "Normal"; break;
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    // The style name comes from the tag's digit: h2 gives Heading2.
                    EndPara(); _blockStyle = "Heading" + name[1]; _align = AlignOf(a); break;
                case "blockquote": EndPara(); _blockStyle = "Quote"; break;
                case "pre": EndPara(); _blockStyle = "Code"; _pre = true; break;
                case "ul": case "ol":
                    EndPara();
                    // Each ol takes the next id, so two separate numbered lists do not share one
                    // count.
                    _lists.Push((name == "ol" ? ListKind.Number : ListKind.Bullet, name == "ol" ? _nextList++ : 0));
                    break;
                case "li": EndPara(); _blockStyle = "ListParagraph"; break;
                // A line break goes into the open paragraph, opening one if needed, in the current
                // format.
                case "br": Para().Runs.Add(Model.Run.LineBreakRun(_fmt.Peek())); break;
                case "hr": EndPara(); _into.Add(new Paragraph { StyleId = "Normal", Rule = new HorizontalRule() }); break;
                case "img":
                    if (Image(a) is { } img) Para().Runs.Add(Model.Run.ImageRun(img));
                    break;
                case "b": case "strong": Push(f => f.Bold = true); break;
                case "i": case "em": case "cite": case "dfn": Push(f => f.Italic = true); break;
                case "u": case "ins": Push(f => f.Underline = true); break;
                case "s": case "strike": case "del": Push(f => f.Strike = true); break;
                case "sup": Push(f => f.Vertical = VerticalPosition.Superscript); break;
                case "sub": Push(f => f.Vertical = VerticalPosition.Subscript); break;
                case "code": case "kbd": case "tt": case "samp": Push(f => f.FontFamily = "Courier New"); break;
                // An a tag without a usable href still pushes a format, so its closing tag pops
                // the right entry.
                case "a": Push(f => { if (a.TryGetValue("href", out var h) && h.Length > 0) f.Hyperlink = h; }); break;
                case "span": case "font": Push(f => Style(f, a)); break;
                case "table":
                    EndPara();
                    _outer.Push((_table, _row, _into));
                    _table = new Table();
                    // Any border value other than "0" gives a 0.5 pt black line on every edge and
                    // between all cells.
                    if (a.TryGetValue("border", out var b) && b != "0")
                    {
                        var rule = new BorderRule(0.5, Rgb.Black);
                        _table.Top = _table.Bottom = _table.Left = _table.Right = _table.InsideH = _table.InsideV = rule;
                    }
                    _table.AutoFit = TableAutoFit.Contents;
                    break;
                case "tr": if (_table != null) { _row = new TableRow(); _table.Rows.Add(_row); } break;
                case "td": case "th":
                    if (_row == null) break;
                    EndPara();
                    // colspan sets the span only when it parses to more than 1; a missing or bad
                    // value gives 1.
                    var cell = new TableCell { GridSpan = int.TryParse(a.GetValueOrDefault("colspan"), out int span) && span > 1 ? span : 1 };
                    _row.Cells.Add(cell);
                    // A th marks its row as a header only when that row is the table's first.
                    if (name == "th") _row.IsHeader = _table!.Rows.Count == 1;
                    _into = cell.Paragraphs;
                    // Every cell pushes one format, a plain copy for td, so closing the cell can
                    // pop exactly one.
                    if (name == "th") Push(f => f.Bold = true); else Push(_ => { });
                    break;
            }
            // A self-closing inline tag such as <span/> has no closing tag to pop what it pushed,
            // so the pop happens here.
            if (selfClosing && name is "b" or "strong" or "i" or "em" or "u" or "s" or "sup" or "sub" or "a" or "span" or "font" or "code") _fmt.Pop();
        }

        private void Close(string name)
        {
            switch (name)
            {
                // Any of these closing tags ends skipping.
                case "script": case "style": case "head": case "title": _skip = false; break;
                case "p": case "div": case "section": case "article": case "header": case "footer": case "main": case "aside": case "figure": case "figcaption":
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    // Closing a heading restores the style of its surroundings; a closing p or div
                    // leaves a Quote or ListParagraph style in place.
                    EndPara(); _align = null; if (name.StartsWith('h')) _blockStyle = _lists.Count > 0 ? "ListParagraph" : "Normal"; break;
                case "blockquote": EndPara(); _blockStyle = "Normal"; break;
                case "pre": EndPara(); _pre = false; _blockStyle = "Normal"; break;
                // Leaving a list falls back to the outer list's style, or to Normal at the top.
                case "ul": case "ol": EndPara(); if (_lists.Count > 0) _lists.Pop(); _blockStyle = _lists.Count > 0 ? "ListParagraph" : "Normal"; break;
                case "li": EndPara(); break;
                case "b": case "strong": case "i": case "em": case "cite": case "dfn": case "u": case "ins": case "s": case "strike": case "del":
                case "sup": case "sub": case "code": case "kbd": case "tt": case "samp": case "a": case "span": case "font":
                    // The bottom format is never popped, so a stray closing tag cannot empty the
                    // stack.
                    if (_fmt.Count > 1) _fmt.Pop(); break;
                case "td": case "th":
                    if (_row == null) break;
                    EndPara();
                    if (_fmt.Count > 1) _fmt.Pop();
                    // An empty cell gets one empty paragraph, since every cell holds at least one.
                    if (_row.Cells.Count > 0 && _row.Cells[^1].Paragraphs.Count == 0) _row.Cells[^1].Paragraphs.Add(new Paragraph { StyleId = "Normal" });
                    // After a cell, paragraphs go back to where the table itself is being written:
                    // the enclosing cell's list for a nested table, otherwise the body.
                    _into = _outer.Count > 0 ? _outer.Peek().into : Doc.Paragraphs;
                    break;
                case "tr": _row = null; break;
                case "table":
                    if (_table == null) break;
                    EndPara();
                    var t = _table;
                    // Restores the state saved when the table opened; an unmatched close falls
                    // back to the body.
                    var (ot, orow, ointo) = _outer.Count > 0 ? _outer.Pop() : (null, null, Doc.Paragraphs);
                    _table = ot; _row = orow; _into = ointo;
                    Finish(t);
                    if (_into == Doc.Paragraphs)
                    {
                        // With two tables in a row, the earlier one gets an empty paragraph of its
                        // own, so each table has a paragraph to stand before.
                        if (_pendingTable != null) Doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", TableBefore = _pendingTable });
                        _pendingTable = t;
                    }
                    else
                    {
                        // A table in a cell: the model holds it before a paragraph of that cell.
                        _into.Add(new Paragraph { StyleId = "Normal", TableBefore = t });
                    }
                    break;
            }
        }

        /// <summary>Even columns over the text width; cells take the width of the columns they span.</summary>
        private void Finish(Table t)
        {
            // The grid has as many columns as the widest row's summed spans, at least 1. With 468
            // pt of text width and three plain cells in the widest row, each column is 156 pt and
            // a cell spanning two is 312 pt.
            int cols = Math.Max(1, t.Rows.Count == 0 ? 1 : t.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.GridSpan))));
            double w = Doc.FinalSection.ContentWidth / cols;
            for (int c = 0; c < cols; c++) t.GridColumns.Add(w);
            foreach (var r in t.Rows)
                foreach (var c in r.Cells)
                {
                    c.WidthPt = w * Math.Max(1, c.GridSpan);
                    if (c.Paragraphs.Count == 0) c.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
                }
        }

        private static Alignment? AlignOf(Dictionary<string, string> a)
        {
            // The align attribute wins over a style's text-align. Left, unknown or missing values
            // give null, leaving the default alignment.
            string v = a.GetValueOrDefault("align") ?? Regex.Match(a.GetValueOrDefault("style") ?? "", @"text-align\s*:\s*(\w+)").Groups[1].Value;
            return v.ToLowerInvariant() switch
            {
                "center" => Alignment.Center, "right" => Alignment.Right, "justify" => Alignment.Justify, _ => null,
            };
        }

        /// <summary>The inline style and the old font attributes a span or font carries.</summary>
        private static void Style(RunFormat f, Dictionary<string, string> a)
        {
            // The old font attributes: color, and face, of which only the first family listed is
            // kept, without quotes.
            if (a.TryGetValue("color", out var c) && ColorOf(c) is { } col) f.Color = col;
            if (a.TryGetValue("face", out var face)) f.FontFamily = face.Split(',')[0].Trim().Trim('\'', '"');
            string style = a.GetValueOrDefault("style") ?? "";
            foreach (var decl in style.Split(';'))
            {
                int colon = decl.IndexOf(':');
                // A declaration without a colon, or with nothing before it, is skipped.
                if (colon <= 0) continue;
                string k = decl[..colon].Trim().ToLowerInvariant(), v = decl[(colon + 1)..].Trim();
                switch (k)
                {
                    // Weights from 600 up count as bold; normal or 400 clears a bold inherited
                    // from an outer tag; any other value leaves it.
                    case "font-weight": if (v is "bold" or "bolder" or "600" or "700" or "800" or "900") f.Bold = true; else if (v is "normal" or "400") f.Bold = false; break;
                    // Any font-style value sets italic, on for italic or oblique and off for
                    // everything else.
                    case "font-style": f.Italic = v is "italic" or "oblique"; break;
                    case "text-decoration": case "text-decoration-line":
                        if (v.Contains("underline")) f.Underline = true;
                        if (v.Contains("line-through")) f.Strike = true;
                        break;
                    case "color": if (ColorOf(v) is { } cc) f.Color = cc; break;
                    // A background colour becomes the run's highlight.
                    case "background": case "background-color": if (ColorOf(v) is { } bg) f.Highlight = bg; break;
                    case "font-family": f.FontFamily = v.Split(',')[0].Trim().Trim('\'', '"'); break;
                    case "font-size":
                        // Only pt and px sizes are read, px at 0.75 pt each, so 16px gives 12 pt;
                        // other units leave the size unchanged.
                        var m = Regex.Match(v, @"^([\d.]+)\s*(pt|px)$");
                        if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sz))
                            f.FontSize = m.Groups[2].Value == "px" ? sz * 0.75 : sz;
                        break;
                    case "vertical-align":
                        if (v == "super") f.Vertical = VerticalPosition.Superscript;
                        else if (v == "sub") f.Vertical = VerticalPosition.Subscript;
                        break;
                }
            }
        }

        /// <summary>
        /// '#f80' doubles each digit to 'ff8800'. rgb() and rgba() take the first three numbers,
        /// each capped at 255, and ignore alpha. Only a few colour names are known; anything else
        /// gives null and leaves the colour unchanged.
        /// </summary>
        private static Rgb? ColorOf(string v)
        {
            v = v.Trim();
            if (v.StartsWith('#') && v.Length == 7) return Rgb.FromHex(v[1..]);
            if (v.StartsWith('#') && v.Length == 4) return Rgb.FromHex(new string([v[1], v[1], v[2], v[2], v[3], v[3]]));
            var m = Regex.Match(v, @"rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)");
            if (m.Success) return new Rgb((byte)Math.Min(255, int.Parse(m.Groups[1].Value)), (byte)Math.Min(255, int.Parse(m.Groups[2].Value)), (byte)Math.Min(255, int.Parse(m.Groups[3].Value)));
            return v.ToLowerInvariant() switch
            {
                "black" => Rgb.Black, "red" => new Rgb(255, 0, 0), "green" => new Rgb(0, 128, 0), "blue" => new Rgb(0, 0, 255),
                "white" => new Rgb(255, 255, 255), "gray" or "grey" => new Rgb(128, 128, 128), _ => null,
            };
        }

        /// <summary>A picture given in the page itself (a data URI); one that lives elsewhere is not fetched.</summary>
        private static ImageData? Image(Dictionary<string, string> a)
        {
            // Only a base64 data URI is read; its media type is lowercased and the alt text
            // becomes the description.
            string src = a.GetValueOrDefault("src") ?? "";
            var m = Regex.Match(src, @"^data:(image/[a-z+.-]+);base64,(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return null;
            // Bad base64 or any other failure gives null, so the img tag adds nothing.
            try
            {
                var img = new ImageData { Bytes = Convert.FromBase64String(m.Groups[2].Value.Trim()), ContentType = m.Groups[1].Value.ToLowerInvariant(), Description = a.GetValueOrDefault("alt") ?? "" };
                var (w, h) = img.PixelSize();
                // A width attribute in CSS pixels overrides the picture's own pixel width; a
                // missing or unreadable one leaves 0, and the pixel width is used.
                double.TryParse(a.GetValueOrDefault("width"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var cw);
                if (w > 0 && h > 0)
                {
                    double px = cw > 0 ? cw : w;
                    // Pixels become points at 0.75 each and height keeps the aspect ratio: a 200
                    // by 100 picture with width="100" is 75 by 37.5 pt. A picture whose size
                    // cannot be read gets no size here.
                    img.WidthPt = px * 0.75; img.HeightPt = px * 0.75 * h / w;
                }
                return img;
            }
            catch { return null; }
        }
    }
}
