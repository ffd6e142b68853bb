/*
 * Turns Markdown text into a Document in two passes over its lines. After the front matter is read
 * into the document's information, every footnote definition is taken out of the lines and kept by
 * name. The main loop then tries each line against the block forms in a fixed order, before
 * treating it as paragraph text that gathers in a buffer until a blank line or another block
 * flushes it. All inline text, from paragraphs, headings, items, cells and notes, goes through
 * Context, which turns marks, links, pictures and note references into runs.
 */
using System.Text;
using System.Text.RegularExpressions;
using TorsaLio.Model;

namespace TorsaLio.Io.Markdown;

/// <summary>
/// Reads Markdown (CommonMark with GitHub's tables, strikethrough and footnotes) into a document,
/// the mirror of <see cref="MarkdownWriter"/>: `#` lines are headings, `-` and `1.` lines list
/// items, `>` a Quote, fenced code a run of Code paragraphs, `---` a rule, the writer's
/// `&lt;!-- pagebreak --&gt;` and `&lt;!-- toc --&gt;` comments a page break and a contents, and
/// the front matter the document's title, author, description, publisher and language.
/// </summary>
public static class MarkdownReader
{
    /// <summary>
    /// One to six '#' at most three spaces in, then optional text after a space or tab; a closing
    /// run of '#' is dropped, so '## Title ##' gives 'Title' in group 2. '#Title' has no space and
    /// is not a heading.
    /// </summary>
    private static readonly Regex Heading = new(@"^ {0,3}(#{1,6})(?:[ \t]+(.*?))?(?:[ \t]+#+)?[ \t]*$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the indent, group 2 the marker ('-', '*', '+', or up to nine digits with '.' or
    /// ')'), group 3 the item text, unmatched when the marker stands alone.
    /// </summary>
    private static readonly Regex ListItem = new(@"^( *)([-*+]|\d{1,9}[.)])(?:[ \t]+(.*))?$", RegexOptions.Compiled);
    /// <summary>
    /// Three or more of the same '-', '*' or '_', with spaces allowed between them: '- - -' and
    /// '***' both match.
    /// </summary>
    private static readonly Regex RuleLine = new(@"^ {0,3}([-*_])(?:[ \t]*\1){2,}[ \t]*$", RegexOptions.Compiled);
    private static readonly Regex Fence = new(@"^ {0,3}(`{3,}|~{3,})", RegexOptions.Compiled);
    /// <summary>
    /// The alignment row under a table's header, such as '| :-- | --: |'.
    /// </summary>
    private static readonly Regex TableSep = new(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// A definition '[^id]: text' at the start of a line; group 1 is the id, group 2 its first
    /// line.
    /// </summary>
    private static readonly Regex NoteDef = new(@"^\[\^([^\]]+)\]:[ \t]?(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// '&lt;!-- toc --&gt;', optionally with a level range such as '&lt;!-- toc 2-4 --&gt;'.
    /// </summary>
    private static readonly Regex Toc = new(@"^<!--\s*toc(?:\s+(\d)-(\d))?\s*-->$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Parses Markdown text; pictures named by a relative path are read from <paramref name="baseDir"/>.</summary>
    public static Document Parse(string markdown, string? baseDir = null)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        // Every kind of line end becomes '\n' before the split, so no '\r' is left inside a line.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        int i = FrontMatter(lines, doc);

        // Footnote definitions are gathered first, so a reference before its definition still finds it.
        var noteText = new Dictionary<string, List<string>>();
        for (int k = i; k < lines.Count; k++)
        {
            var m = NoteDef.Match(lines[k]);
            if (!m.Success) continue;
            var body = new List<string> { m.Groups[2].Value };
            int j = k + 1;
            // A definition continues over lines indented four spaces, which lose that indent; a
            // blank line belongs to it only when the next line is indented too, and it then
            // becomes a paragraph break in the note.
            for (; j < lines.Count && (lines[j].StartsWith("    ") || lines[j].Length == 0 && j + 1 < lines.Count && lines[j + 1].StartsWith("    ")); j++)
                body.Add(lines[j].Length >= 4 ? lines[j][4..] : "");
            noteText[m.Groups[1].Value] = body;
            // The definition's lines are removed so the main loop never sees them; k-- makes the
            // next pass look at the line that moved into place k.
            lines.RemoveRange(k, j - k);
            k--;
        }
        var ctx = new Context(doc, baseDir, noteText);

        // The lines of the paragraph being gathered, joined with '\n' for the inline reader.
        var para = new StringBuilder();
        string? paraStyle = null;
        // nextList hands out list ids; listId is the id of the numbered list in progress; indents
        // holds the indent of each open nesting level, outermost first.
        int nextList = 1, listId = 0;
        bool inList = false;
        var indents = new List<int>();

        // Turns the gathered lines into one paragraph and empties the buffer; nothing is added
        // when the buffer is empty.
        void FlushPara()
        {
            if (para.Length == 0) return;
            var p = new Paragraph { StyleId = paraStyle ?? "Normal" };
            ctx.Inline(p, para.ToString());
            doc.Paragraphs.Add(p);
            para.Clear();
        }

        for (; i < lines.Count; i++)
        {
            string line = lines[i];
            string trimmed = line.Trim();

            if (trimmed.Length == 0)
            {
                // A blank line ends a paragraph but not a list, so the next item still joins the
                // same list.
                FlushPara(); paraStyle = null;
                continue;
            }

            var fence = Fence.Match(line);
            if (fence.Success)
            {
                FlushPara(); inList = false;
                string close = fence.Groups[1].Value;
                // Lines up to one that starts with the opening fence (same character, at least as
                // long) are code, one paragraph each; a fence never closed takes the rest of the
                // text. The loop stops on the closing line, which the outer loop then steps past.
                for (i++; i < lines.Count && !lines[i].TrimStart().StartsWith(close, StringComparison.Ordinal); i++)
                {
                    var p = new Paragraph { StyleId = "Code" };
                    // Tabs become tab runs between the text pieces, so 'a\tb' gives text, tab,
                    // text; an empty line gives a Code paragraph with no runs.
                    var segs = lines[i].Split('\t');
                    for (int s = 0; s < segs.Length; s++)
                    {
                        if (s > 0) p.Runs.Add(Run.TabRun());
                        if (segs[s].Length > 0) p.Runs.Add(Run.OfText(segs[s]));
                    }
                    doc.Paragraphs.Add(p);
                }
                continue;
            }

            // Matched only as the whole trimmed line, in any letter case.
            if (trimmed.Equals("<!-- pagebreak -->", StringComparison.OrdinalIgnoreCase))
            {
                FlushPara(); inList = false;
                doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", Runs = { Run.PageBreakRun() } });
                continue;
            }
            if (Toc.Match(trimmed) is { Success: true } toc)
            {
                FlushPara(); inList = false;
                string from = toc.Groups[1].Success ? toc.Groups[1].Value : "1", to = toc.Groups[2].Success ? toc.Groups[2].Value : "3";
                // Without a range, levels 1 to 3 are used; the range goes into the field code's
                // outline switch.
                doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", TocField = TocFieldSpec.Parse($"TOC \\o \"{from}-{to}\" \\h \\z \\u") });
                continue;
            }

            var h = Heading.Match(line);
            if (h.Success)
            {
                FlushPara(); inList = false;
                // The number of '#' is the level, so '###' gives Heading3; the text may be empty.
                var p = new Paragraph { StyleId = "Heading" + h.Groups[1].Value.Length };
                ctx.Inline(p, h.Groups[2].Value);
                doc.Paragraphs.Add(p);
                continue;
            }

            // A line of dashes under text is that text as a level 2 heading; `===` a level 1.
            if (para.Length > 0 && paraStyle == null && Regex.IsMatch(line, @"^ {0,3}(=+|-+)[ \t]*$"))
            {
                // This test comes before the rule test, so '---' under text makes a heading rather
                // than a rule; with no text above, '---' falls through to the rule test.
                var p = new Paragraph { StyleId = trimmed[0] == '=' ? "Heading1" : "Heading2" };
                ctx.Inline(p, para.ToString());
                para.Clear();
                doc.Paragraphs.Add(p);
                continue;
            }

            // Checked before list items, so '* * *' or '- - -' is a rule, not an item.
            if (RuleLine.IsMatch(line))
            {
                FlushPara(); inList = false;
                doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", Rule = new HorizontalRule() });
                continue;
            }

            // A table needs a line starting with '|' and, under it, a separator row with at least
            // one dash; rows then run on while lines start with '|'.
            if (trimmed.StartsWith('|') && i + 1 < lines.Count && TableSep.IsMatch(lines[i + 1]) && lines[i + 1].Contains('-'))
            {
                FlushPara(); inList = false;
                var rows = new List<string> { line };
                int j = i + 2;
                for (; j < lines.Count && lines[j].Trim().StartsWith('|'); j++) rows.Add(lines[j]);
                var table = ctx.Table(rows, lines[i + 1]);
                // i moves to the last table row, so the loop goes on at the first line after the
                // table.
                i = j - 1;
                // The table stands before the paragraph that follows it, the way the model keeps tables.
                doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", TableBefore = table });
                continue;
            }

            if (trimmed.StartsWith('>'))
            {
                FlushPara(); inList = false;
                // Consecutive quote lines are one paragraph until a `>` line of nothing.
                var q = new StringBuilder();
                for (; i < lines.Count && lines[i].TrimStart().StartsWith('>'); i++)
                {
                    // One '>' and one space after it are removed.
                    string body = lines[i].TrimStart()[1..];
                    if (body.StartsWith(' ')) body = body[1..];
                    if (body.Trim().Length == 0)
                    {
                        if (q.Length > 0) { var qp = new Paragraph { StyleId = "Quote" }; ctx.Inline(qp, q.ToString()); doc.Paragraphs.Add(qp); q.Clear(); }
                        continue;
                    }
                    if (q.Length > 0) q.Append('\n');
                    q.Append(body);
                }
                // The quote loop stopped on the first line without '>', so i steps back for the
                // outer loop's increment.
                i--;
                if (q.Length > 0) { var qp = new Paragraph { StyleId = "Quote" }; ctx.Inline(qp, q.ToString()); doc.Paragraphs.Add(qp); }
                continue;
            }

            // For example, after paragraph text a line '1986. was good' stays part of the
            // paragraph, since it is numbered, not 1, and no list is open.
            var li = ListItem.Match(line);
            // A list item may interrupt a paragraph when it has text and, if numbered, starts at 1.
            if (li.Success && (li.Groups[3].Success || para.Length == 0)
                && (para.Length == 0 || inList || !char.IsDigit(li.Groups[2].Value[0]) || li.Groups[2].Value[..^1] == "1"))
            {
                FlushPara();
                int indent = li.Groups[1].Value.Length;
                bool numbered = char.IsDigit(li.Groups[2].Value[0]);
                // A new list starts its indent levels and numbering afresh.
                if (!inList) { indents.Clear(); listId = 0; }
                while (indents.Count > 0 && indent < indents[^1]) indents.RemoveAt(indents.Count - 1);
                if (indents.Count == 0 || indent > indents[^1]) indents.Add(indent);
                int level = Math.Min(8, indents.Count - 1);
                // A numbered item takes a new id when it starts a list or when no numbered item
                // came before in this list; the next numbered items share it.
                if (numbered && (listId == 0 || !inList)) listId = nextList++;
                var p = new Paragraph { StyleId = "ListParagraph" };
                p.Format.List = numbered ? ListKind.Number : ListKind.Bullet;
                p.Format.ListLevel = level;
                if (numbered)
                {
                    p.Format.ListId = listId;
                    p.Format.ListNumberFormat = NumberFormat.Decimal;
                    // A start other than 1 is kept once per list: a first item '3.' records 3 for
                    // the list's id, and later items' numbers are not read.
                    if (int.TryParse(li.Groups[2].Value[..^1], out int start) && start != 1 && !doc.ListStarts.ContainsKey(listId))
                        doc.ListStarts[listId] = start;
                }
                else p.Format.ListBulletText = "•";
                // Each level indents 36 pt more, with an 18 pt hanging first line, so level 0 sits
                // at 36 pt.
                p.Format.LeftIndent = 36 * (level + 1);
                p.Format.FirstLineIndent = -18;
                // Continuation lines indented under the item belong to it.
                var item = new StringBuilder(li.Groups[3].Value);
                // Each following non-blank line that starts with a space and is not an item itself
                // is trimmed and joins the item; a blank or unindented line ends it.
                while (i + 1 < lines.Count && lines[i + 1].Trim().Length > 0 && lines[i + 1].StartsWith(' ')
                       && !ListItem.IsMatch(lines[i + 1]))
                    item.Append('\n').Append(lines[++i].Trim());
                ctx.Inline(p, item.ToString());
                doc.Paragraphs.Add(p);
                inList = true;
                continue;
            }

            // A plain line with no paragraph open ends any list, so text between items splits the
            // list and the next numbered item takes a new id. Only leading spaces are trimmed, so
            // two trailing spaces reach the inline reader as a hard break.
            if (para.Length == 0) inList = false;
            else para.Append('\n');
            // Two trailing spaces or a backslash are a line break kept inside the paragraph.
            para.Append(line.TrimStart());
        }
        FlushPara();
        // At least one paragraph is always returned, even for empty text.
        if (doc.Paragraphs.Count == 0) doc.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
        // Heading styles the writer relies on are in the default sheet; a code block needs its own.
        EnsureCodeStyle(doc);
        return doc;
    }

    private static void EnsureCodeStyle(Document doc)
    {
        // The Code style is added only when a code paragraph uses it and the sheet lacks it:
        // Courier New at 10 pt with no space above or below.
        if (doc.Styles.Contains("Code") || !doc.Paragraphs.Any(p => p.StyleId == "Code")) return;
        doc.Styles.Add(new Style
        {
            Id = "Code", Name = "Code", BasedOn = "Normal",
            Run = new RunFormat { FontFamily = "Courier New", FontSize = 10 },
            Paragraph = new ParagraphFormat { SpaceAfter = 0, SpaceBefore = 0 },
        });
    }

    /// <summary>The `---` block at the top, read into the document's information; returns the first line after it.</summary>
    private static int FrontMatter(List<string> lines, Document doc)
    {
        if (lines.Count == 0 || lines[0].Trim() != "---") return 0;
        int end = lines.FindIndex(1, l => l.Trim() is "---" or "...");
        if (end < 0) return 0;
        for (int k = 1; k < end; k++)
        {
            int colon = lines[k].IndexOf(':');
            if (colon <= 0) continue;
            // Keys are matched in any letter case and split at the first colon, so a value may
            // hold colons; unknown keys are ignored.
            string key = lines[k][..colon].Trim().ToLowerInvariant(), value = Unquote(lines[k][(colon + 1)..].Trim());
            switch (key)
            {
                case "title": doc.Info.Title = value; break;
                case "author": doc.Info.Author = value; break;
                // description is stored as the document's subject.
                case "description": doc.Info.Subject = value; break;
                case "publisher": doc.Info.Publisher = value; break;
                case "lang": doc.Info.Language = value; break;
            }
        }
        // The body starts at the first non-blank line after the closing line.
        int next = end + 1;
        while (next < lines.Count && lines[next].Trim().Length == 0) next++;
        return next;
    }

    private static string Unquote(string v)
    {
        // A double-quoted value has its backslash-escaped quotes and backslashes unescaped; a
        // single-quoted one has doubled quotes made single; any other value is returned as given.
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') return v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') return v[1..^1].Replace("''", "'");
        return v;
    }

    /// <summary>
    /// Holds what inline reading needs across blocks: the document for its styles and text width,
    /// the folder for picture paths, and the gathered note definitions.
    /// </summary>
    private sealed class Context(Document doc, string? baseDir, Dictionary<string, List<string>> noteText)
    {
        /// <summary>
        /// One note per id, so repeated references to an id share the same note.
        /// </summary>
        private readonly Dictionary<string, Footnote> _notes = new();

        /// <summary>A GitHub table: the header row, the alignment row, then the body rows; cells split at unescaped bars.</summary>
        public Table Table(List<string> rows, string separator)
        {
            // ':--:' centres, '--:' aligns right, anything else is left.
            var aligns = Cells(separator).Select(c => c.Trim()).Select(c =>
                c.StartsWith(':') && c.EndsWith(':') ? Alignment.Center : c.EndsWith(':') ? Alignment.Right : Alignment.Left).ToList();
            var cellRows = rows.Select(Cells).ToList();
            // The table is as wide as the separator row or the longest row, whichever is wider;
            // short rows get empty cells, and columns share the text width evenly.
            int cols = Math.Max(aligns.Count, cellRows.Max(r => r.Count));
            var t = new Table();
            var rule = new BorderRule(0.5, Rgb.Black);
            t.Top = t.Bottom = t.Left = t.Right = t.InsideH = t.InsideV = rule;
            t.AutoFit = TableAutoFit.Contents;
            double width = doc.FinalSection.ContentWidth / cols;
            for (int c = 0; c < cols; c++) t.GridColumns.Add(width);
            for (int r = 0; r < cellRows.Count; r++)
            {
                var row = new TableRow { IsHeader = r == 0 };
                for (int c = 0; c < cols; c++)
                {
                    var cell = new TableCell { WidthPt = width };
                    string text = c < cellRows[r].Count ? cellRows[r][c].Trim() : "";
                    // A <br> in a cell splits it into several paragraphs, each with the column's
                    // alignment; left alignment is left as the default.
                    foreach (var piece in Regex.Split(text, "<br ?/?>", RegexOptions.IgnoreCase))
                    {
                        var p = new Paragraph { StyleId = "Normal" };
                        if (c < aligns.Count && aligns[c] != Alignment.Left) p.Format.Alignment = aligns[c];
                        Inline(p, piece.Trim());
                        // Runs of the header row are made bold after reading, whatever marks they
                        // had.
                        if (r == 0) foreach (var run in p.Runs) run.Format.Bold = true;
                        cell.Paragraphs.Add(p);
                    }
                    row.Cells.Add(cell);
                }
                t.Rows.Add(row);
            }
            return t;
        }

        /// <summary>
        /// One leading and one trailing bar are dropped, the trailing one only when not escaped. An
        /// escaped bar stays in the cell with its backslash, which the inline reader later turns
        /// into a literal bar: '| a | b\|c |' gives ' a ' and ' b\|c '.
        /// </summary>
        private static List<string> Cells(string line)
        {
            string s = line.Trim();
            if (s.StartsWith('|')) s = s[1..];
            if (s.EndsWith('|') && !s.EndsWith("\\|")) s = s[..^1];
            var cells = new List<string>();
            var cur = new StringBuilder();
            for (int k = 0; k < s.Length; k++)
            {
                if (s[k] == '\\' && k + 1 < s.Length && s[k + 1] == '|') { cur.Append("\\|"); k++; continue; }
                if (s[k] == '|') { cells.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(s[k]);
            }
            cells.Add(cur.ToString());
            return cells;
        }

        /// <summary>
        /// The marks in force while Emit scans; each nested span adds its own flag.
        /// </summary>
        [Flags] private enum Marks { None = 0, Bold = 1, Italic = 2, Strike = 4, Underline = 8, Sup = 16, Sub = 32, Code = 64 }

        /// <summary>The inline marks of one block's text into runs of <paramref name="p"/>.</summary>
        public void Inline(Paragraph p, string text) => Emit(p, text, Marks.None, null);

        /// <summary>
        /// Scans s one character at a time, gathering plain text and flushing it as a run with the
        /// current marks and link whenever a construct begins. A span's inner text goes through a
        /// recursive call with the span's mark added, so '**a `b`**' gives bold 'a ' and bold code
        /// 'b'.
        /// </summary>
        private void Emit(Paragraph p, string s, Marks marks, string? link)
        {
            var plain = new StringBuilder();
            void Flush()
            {
                if (plain.Length == 0) return;
                p.Runs.Add(Run.OfText(plain.ToString(), FormatOf(marks, link)));
                plain.Clear();
            }
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                string rest = s[k..];
                // A backslash before a line end is a hard break; before punctuation or a symbol it
                // makes that character literal; before anything else it stays as text.
                if (c == '\\' && k + 1 < s.Length)
                {
                    if (s[k + 1] == '\n') { Flush(); p.Runs.Add(Run.LineBreakRun(FormatOf(marks, link))); k++; continue; }
                    if (char.IsPunctuation(s[k + 1]) || char.IsSymbol(s[k + 1])) { plain.Append(s[k + 1]); k++; continue; }
                }
                // Trailing spaces before a line end are always removed, so 'a  \nb' gives run 'a',
                // a break and run 'b', while 'a\nb' gives 'a b'.
                if (c == '\n')
                {
                    // Two spaces before the end of a line break it; otherwise the line joins with a space.
                    bool hard = plain.Length >= 2 && plain[^1] == ' ' && plain[^2] == ' ';
                    while (plain.Length > 0 && plain[^1] == ' ') plain.Length--;
                    if (hard) { Flush(); p.Runs.Add(Run.LineBreakRun(FormatOf(marks, link))); }
                    else plain.Append(' ');
                    continue;
                }
                if (c == '`')
                {
                    // The span ends at the next occurrence of the same number of backticks, and
                    // one space padding both ends is removed, so '`` `x` ``' gives '`x`'. Without
                    // a close, the backtick is kept as text.
                    int ticks = 0; while (k + ticks < s.Length && s[k + ticks] == '`') ticks++;
                    string fence = new('`', ticks);
                    int close = s.IndexOf(fence, k + ticks, StringComparison.Ordinal);
                    if (close > 0)
                    {
                        Flush();
                        string code = s[(k + ticks)..close];
                        if (code.Length > 1 && code[0] == ' ' && code[^1] == ' ') code = code[1..^1];
                        p.Runs.Add(Run.OfText(code, FormatOf(marks | Marks.Code, link)));
                        k = close + ticks - 1;
                        continue;
                    }
                }
                // Only an id with a gathered definition is a note reference; any other '[^' is
                // read as a possible link or as text.
                if (rest.StartsWith("[^") && rest.IndexOf(']') is > 2 and var endRef && noteText.TryGetValue(rest[2..endRef], out var body))
                {
                    Flush();
                    string id = rest[2..endRef];
                    if (!_notes.TryGetValue(id, out var note))
                    {
                        note = new Footnote();
                        // The note's text is built on its first reference: parts split at blank
                        // lines become paragraphs, the first opening with a superscript note mark
                        // and a space.
                        foreach (var text in string.Join("\n", body).Split("\n\n"))
                        {
                            var np = new Paragraph { StyleId = doc.Styles.Contains("FootnoteText") ? "FootnoteText" : "Normal" };
                            if (note.Paragraphs.Count == 0)
                            {
                                np.Runs.Add(Run.FootnoteRefRun(null, new RunFormat { Vertical = VerticalPosition.Superscript }));
                                np.Runs.Add(Run.OfText(" "));
                            }
                            Emit(np, text.Trim(), Marks.None, null);
                            note.Paragraphs.Add(np);
                        }
                        _notes[id] = note;
                    }
                    p.Runs.Add(Run.FootnoteRefRun(note, new RunFormat { Vertical = VerticalPosition.Superscript }));
                    // endRef is counted from k, so this lands k on the ']' and the loop steps past
                    // it.
                    k += endRef;
                    continue;
                }
                if (c == '!' && rest.StartsWith("![") && LinkAt(s, k + 1) is { } img)
                {
                    Flush();
                    // A picture that cannot be loaded leaves its alt text as plain text.
                    if (Picture(img.Target, img.Text) is { } data) p.Runs.Add(Run.ImageRun(data));
                    else plain.Append(img.Text);
                    k = img.End - 1;
                    continue;
                }
                if (c == '[' && LinkAt(s, k) is { } ln)
                {
                    Flush();
                    // The link text is read again with the target added, so marks inside the link
                    // keep their formatting.
                    Emit(p, ln.Text, marks, ln.Target);
                    k = ln.End - 1;
                    continue;
                }
                // <u>, <sup> and <sub> are the only HTML tags read inline; the text up to the
                // first matching closing tag takes the mark.
                if (c == '<' && Regex.Match(rest, @"^<(u|sup|sub)>(.*?)</\1>", RegexOptions.IgnoreCase) is { Success: true } tag)
                {
                    Flush();
                    var add = tag.Groups[1].Value.ToLowerInvariant() switch { "u" => Marks.Underline, "sup" => Marks.Sup, _ => Marks.Sub };
                    Emit(p, tag.Groups[2].Value, marks | add, link);
                    k += tag.Length - 1;
                    continue;
                }
                if (c == '<' && Regex.Match(rest, @"^<(https?://[^>\s]+)>") is { Success: true } auto)
                {
                    Flush();
                    p.Runs.Add(Run.OfText(auto.Groups[1].Value, FormatOf(marks, auto.Groups[1].Value)));
                    k += auto.Length - 1;
                    continue;
                }
                if (c is '*' or '_' or '~')
                {
                    int n = 0; while (k + n < s.Length && s[k + n] == c) n++;
                    // An underscore inside a word is a letter of it, not emphasis.
                    bool intraword = c == '_' && k > 0 && char.IsLetterOrDigit(s[k - 1]);
                    // A run opens only when it is not an underscore inside a word, is exactly two
                    // tildes for strike, and has a non-space after it. At most three characters
                    // are used: '*x*' italic, '**x**' bold, '***x***' both. Without a matching
                    // close, the whole run is kept as text.
                    if (!intraword && (c != '~' || n == 2) && k + n < s.Length && !char.IsWhiteSpace(s[k + n]))
                    {
                        int use = c == '~' ? 2 : Math.Min(n, 3);
                        string delim = new(c, use);
                        int close = FindClose(s, k + use, delim);
                        if (close > 0)
                        {
                            Flush();
                            var add = c == '~' ? Marks.Strike : use == 1 ? Marks.Italic : use == 2 ? Marks.Bold : Marks.Bold | Marks.Italic;
                            Emit(p, s[(k + use)..close], marks | add, link);
                            k = close + use - 1;
                            continue;
                        }
                    }
                    plain.Append(c, n);
                    k += n - 1;
                    continue;
                }
                if (c == '&' && Regex.Match(rest, @"^&(#\d+|#[xX][0-9a-fA-F]+|[A-Za-z][A-Za-z0-9]*);") is { Success: true } ent)
                {
                    // Named and numeric entities such as '&amp;' or '&#169;' are decoded; a '&'
                    // that starts none stays as it is.
                    string decoded = System.Net.WebUtility.HtmlDecode(ent.Value);
                    plain.Append(decoded);
                    k += ent.Length - 1;
                    continue;
                }
                plain.Append(c);
            }
            Flush();
        }

        /// <summary>The closing delimiter: not preceded by whitespace, and not part of a longer run of the same character.</summary>
        private static int FindClose(string s, int from, string delim)
        {
            // Escaped characters and code spans are skipped, so a delimiter inside backticks never
            // closes. A one-character delimiter followed by the same character is passed over: in
            // '*a**b*' the close is the final '*'.
            for (int k = from; k <= s.Length - delim.Length; k++)
            {
                if (s[k] == '\\') { k++; continue; }
                if (s[k] == '`') { int e = s.IndexOf('`', k + 1); if (e > 0) { k = e; continue; } }
                if (string.CompareOrdinal(s, k, delim, 0, delim.Length) != 0) continue;
                // from is past the opening run, so k-1 always lies inside the string.
                if (char.IsWhiteSpace(s[k - 1])) continue;
                int after = k + delim.Length;
                if (after < s.Length && s[after] == delim[0]) { if (delim.Length == 1) { k++; continue; } }
                return k;
            }
            return -1;
        }

        private readonly record struct Link(string Text, string Target, int End);

        /// <summary>`[text](target)` starting at <paramref name="at"/> (the `[`), brackets nested, escapes honoured.</summary>
        private static Link? LinkAt(string s, int at)
        {
            // The bracket depth finds the ']' that matches the opening '[', so '[a [b] c](u)'
            // keeps 'a [b] c' as the text. The target must follow at once in parentheses and ends
            // at the first ')'; End is the index just after it.
            int depth = 0, k = at;
            for (; k < s.Length; k++)
            {
                if (s[k] == '\\') { k++; continue; }
                if (s[k] == '[') depth++;
                else if (s[k] == ']' && --depth == 0) break;
            }
            if (k + 1 >= s.Length || s[k + 1] != '(') return null;
            int close = s.IndexOf(')', k + 2);
            if (close < 0) return null;
            string target = s[(k + 2)..close].Trim();
            // A title after the target, as in (url "title"), is not part of it.
            int sp = target.IndexOf(' ');
            if (sp > 0) target = target[..sp];
            // Angle brackets around a target are removed.
            if (target.StartsWith('<') && target.EndsWith('>')) target = target[1..^1];
            return new Link(s[(at + 1)..k], target, close + 1);
        }

        /// <summary>
        /// Bytes come from a base64 data URI, or from a file under baseDir when the target has no
        /// scheme; with no baseDir, a web address or a missing file, the result is null.
        /// </summary>
        private ImageData? Picture(string target, string alt)
        {
            // Any failure, such as bad base64 or an unreadable file, gives null.
            try
            {
                byte[] bytes;
                if (target.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && target.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase) is > 0 and var b64)
                    bytes = Convert.FromBase64String(target[(b64 + 8)..]);
                else if (baseDir is not null && !target.Contains("://"))
                {
                    // The path is URL-unescaped first, so 'my%20pic.png' names 'my pic.png'.
                    string file = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(target)));
                    if (!File.Exists(file)) return null;
                    bytes = File.ReadAllBytes(file);
                }
                else return null;
                // The type follows the extension; without a known one, bytes starting FF D8 are
                // taken as JPEG and all others as PNG.
                string type = Path.GetExtension(target).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp", ".tif" or ".tiff" => "image/tiff",
                    _ => bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" : "image/png",
                };
                var img = new ImageData { Bytes = bytes, ContentType = type, Description = alt };
                // Shown at 96 pixels to the inch, no wider than the text.
                var (w, h) = img.PixelSize();
                if (w > 0 && h > 0)
                {
                    // The scale is 0.75 pt per pixel unless that would pass the text width: with
                    // 468 pt of text, a 400 px picture is 300 pt wide and an 800 px one is scaled
                    // to 468 pt.
                    double scale = Math.Min(0.75, doc.FinalSection.ContentWidth / w);
                    img.WidthPt = w * scale; img.HeightPt = h * scale;
                }
                return img;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a fresh format from the flags alone; with both Sup and Sub set, subscript wins as
        /// it is set last. A link sets the hyperlink on every run inside it.
        /// </summary>
        private static RunFormat FormatOf(Marks m, string? link)
        {
            var f = new RunFormat();
            if (m.HasFlag(Marks.Bold)) f.Bold = true;
            if (m.HasFlag(Marks.Italic)) f.Italic = true;
            if (m.HasFlag(Marks.Strike)) f.Strike = true;
            if (m.HasFlag(Marks.Underline)) f.Underline = true;
            if (m.HasFlag(Marks.Sup)) f.Vertical = VerticalPosition.Superscript;
            if (m.HasFlag(Marks.Sub)) f.Vertical = VerticalPosition.Subscript;
            if (m.HasFlag(Marks.Code)) f.FontFamily = "Courier New";
            if (link is not null) f.Hyperlink = link;
            return f;
        }
    }
}
