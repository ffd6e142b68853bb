using System.Text;
using System.Text.RegularExpressions;
using TorsaLio.Model;

namespace TorsaLio.Io.Markdown;

/// <summary>
/// Writes Markdown.
///
/// Markdown is structure without decoration. Headings are lines that start with `#`, lists are lines that
/// start with `-` or `1.`, and a run can be bold, italic or struck only by wrapping it. There are no styles
/// and no layout, so what this writer cannot hold is said in the report rather than lost in silence.
/// <see cref="AllowHtml"/> lets underline, superscript and subscript through as raw HTML, which most
/// renderers read but some turn off.
/// </summary>
public static class MarkdownWriter
{
    /// <summary>Whether to write `&lt;u&gt;`, `&lt;sup&gt;` and `&lt;sub&gt;` as raw HTML.</summary>
    [ThreadStatic] public static bool AllowHtml;

    [ThreadStatic] private static Dictionary<Footnote, int>? NoteIndex;

    private static void Dropped(MarkdownReport report, string what)
    {
        string note = char.ToUpperInvariant(what[0]) + what[1..] + ".";
        if (!report.Notes.Contains(note)) report.Notes.Add(note);
    }

    /// <summary>Words for a list's counter, so a list numbered in letters is not silently renumbered as
    /// 1, 2, 3 — Markdown has one way to count and the report says what was lost.</summary>
    private static string Words(NumberFormat f) => f switch
    {
        NumberFormat.UpperLetter  => L10n.L.T("capital letters"),
        NumberFormat.LowerLetter  => L10n.L.T("letters"),
        NumberFormat.UpperRoman   => L10n.L.T("Roman numerals"),
        NumberFormat.LowerRoman   => L10n.L.T("small Roman numerals"),
        NumberFormat.None         => L10n.L.T("no counter"),
        NumberFormat.DecimalZero  => L10n.L.T("numbers with a leading zero"),
        NumberFormat.Ordinal      => L10n.L.T("Ordinal"),
        NumberFormat.CardinalText => L10n.L.T("One, Two, Three"),
        NumberFormat.OrdinalText  => L10n.L.T("First, Second, Third"),
        _                         => L10n.L.T("numbers"),
    };

    // -------------------------------------------------------------------------------------------

    public static MarkdownReport Write(Document doc, string path)
    {
        // Drop caps are joined back into their paragraphs and nested tables flattened, since Markdown
        // has neither.
        doc = doc.WithDropCapsJoined().WithNestedTablesFlattened();

        string full = Path.GetFullPath(path);
        string folder = Path.GetFileNameWithoutExtension(full) + "_files";
        var (text, report) = Render(doc, Path.GetDirectoryName(full), folder);
        File.WriteAllText(full, text, new UTF8Encoding(false));
        return report;
    }

    /// <summary>Everything <see cref="Write(Document, string)"/> writes, in memory — pictures are written to
    /// disk only when a base folder is given.</summary>
    public static (string Text, MarkdownReport Report) Render(Document doc, string? baseDir, string imageFolder)
    {
        var report = new MarkdownReport();
        var sb = new StringBuilder();

        // Writes a block-level element and makes sure there is exactly one empty line on either side of it,
        // which is what tells a Markdown reader that a heading, a list, a quote, an image or a rule is a
        // block and not a continuation of the paragraph above it.
        void Block(string text)
        {
            if (sb.Length > 0 && !EndsWithBlankLine(sb)) sb.Append('\n');
            sb.Append(text).Append('\n');
        }

        // Every footnote is named by the number it is first counted at literally, `[^1]`, `[^2]`, counted
        // over the footnotes before the endnotes.
        doc.NumberNotes();
        NoteIndex = new Dictionary<Footnote, int>(ReferenceEqualityComparer.Instance);
        foreach (Footnote n in doc.NotesInOrder(false).Concat(doc.NotesInOrder(true)))
            NoteIndex[n] = NoteIndex.Count + 1;

        FrontMatter(doc, sb);

        // Counters are kept per level of a list, because a list that goes 1, 2, 3 and is interrupted by a
        // paragraph and then continues at 4, 5 is one list in the model — one ListId — and each number is
        // written as it is counted, as `1.`.
        var counters = new Dictionary<(int id, int level), int>();

        // Each level's marker width as it was written, so a child list is indented under the text of its
        // parent item and not under the parent's marker.
        int[] lastMarker = new int[10];
        int pictureIndex = 0;
        bool inCode = false, quoteOpen = false, pendingHardBreak = false, sectionNoted = false;

        // A section is not a Markdown thing — there is no column count and no page to break — so only a
        // header or footer is reported, because that one changes what the document says and not how it
        // is set out.
        foreach (var (props, _, _) in doc.Sections())
        {
            if (sectionNoted) break;
            if (props.Header.IsDefined || props.Footer.IsDefined)
            {
                report.Notes.Add(L10n.L.T("Headers and footers have no place in Markdown and were left out."));
                sectionNoted = true;
            }
        }

        for (int i = 0; i < doc.Paragraphs.Count; i++)
        {
            Paragraph p = doc.Paragraphs[i];

            if (p.TableBefore is { } t)
            {
                Block(Table(t, doc, baseDir, imageFolder, ref pictureIndex, report));
                report.Tables++;
                quoteOpen = inCode = pendingHardBreak = false;
            }

            // A picture in a floating frame is written as an image of its own. A box of text is a quoted
            // block, the same way a Quote paragraph is written just below.
            foreach (var f in p.Frames)
            {
                if (f.Kind == FrameKind.Picture && f.Image is { } img)
                {
                    Block(Inline(new Paragraph { Runs = { Run.ImageRun(img) } }, doc, "", baseDir, imageFolder, ref pictureIndex, report));
                    quoteOpen = inCode = pendingHardBreak = false;
                }
                else if (f.Kind == FrameKind.TextBox && f.Paragraphs.Count > 0)
                {
                    var quoted = new StringBuilder();
                    foreach (var fp in f.Paragraphs)
                    {
                        if (quoted.Length > 0) quoted.Append(">\n");
                        quoted.Append("> ").Append(Inline(fp, doc, "> ", baseDir, imageFolder, ref pictureIndex, report)).Append('\n');
                    }
                    Block(quoted.ToString().TrimEnd('\n'));
                    quoteOpen = inCode = pendingHardBreak = false;
                }
            }

            var f_ = doc.ResolvedParagraphFormat(p).Resolve();

            bool code = p.StyleId == "Code";
            // The last paragraph of a run of Code paragraphs, blank or not, closes the fence.
            bool codeEnds = i + 1 >= doc.Paragraphs.Count || doc.Paragraphs[i + 1].StyleId != "Code" || doc.Paragraphs[i + 1].TableBefore is not null;
            bool quote = p.StyleId == "Quote";

            if (f_.PageBreakBefore && i > 0)
            {
                Block("<!-- pagebreak -->");
                quoteOpen = inCode = pendingHardBreak = false;
            }

            if (p.IsPageBreak)
            {
                Block("<!-- pagebreak -->");
                quoteOpen = inCode = pendingHardBreak = false;
                continue;
            }

            if (p.TocField is { } toc)
            {
                Block(toc.OutlineFrom <= 1 && toc.OutlineTo == 3
                    ? "<!-- toc -->"
                    : $"<!-- toc {Math.Max(1, toc.OutlineFrom)}-{Math.Max(1, toc.OutlineTo)} -->");
                quoteOpen = inCode = pendingHardBreak = false;
                continue;
            }

            // A rule is a border under no text at all, which Markdown writes as a line on its own. Any other
            // empty paragraph writes nothing of its own.
            if (p.Runs.Count == 0 && p.TcEntries.Count == 0)
            {
                if (f_.BottomBorderWidth > 0 || p.Rule is { IsPicture: false })
                {
                    Block("---");
                    quoteOpen = inCode = pendingHardBreak = false;
                    continue;
                }

                // A blank line belongs to the code block while the code block is open, and the last
                // one closes it.
                if (code && inCode)
                {
                    sb.Append('\n');
                    if (codeEnds)
                    {
                        sb.Append("```\n");
                        inCode = false;
                    }
                }
                continue;
            }

            if (code)
            {
                if (!inCode) { Block("```"); inCode = true; }
                sb.Append(PlainRuns(p)).Append('\n');
                if (codeEnds)
                {
                    sb.Append("```\n");
                    inCode = false;
                }
                report.Paragraphs++;
                quoteOpen = pendingHardBreak = false;
                continue;
            }

            inCode = false;

            // A TC entry, a Title or a Subtitle is written as a heading too; Markdown has six levels, and a
            // deeper one is reported and written as an ordinary paragraph.
            int level = doc.Styles.OutlineLevel(p.StyleId);
            if (level == 0 && p.TcEntries.Count > 0) level = Math.Clamp(p.TcEntries.Min(t => t.Level), 1, 6);
            if (level == 0 && p.StyleId == "Title") level = 1;
            if (level == 0 && p.StyleId == "Subtitle") level = 2;
            if (level > 6) Dropped(report, L10n.L.T("heading level {0} became an ordinary paragraph — Markdown has six heading levels", level));
            if (level is >= 1 and <= 6)
            {
                Block(new string('#', level) + " " + Inline(p, doc, "", baseDir, imageFolder, ref pictureIndex, report).Trim());
                report.Headings++;
                report.Paragraphs++;
                quoteOpen = pendingHardBreak = false;
                continue;
            }

            if (f_.List != ListKind.None)
            {
                int id = f_.ListId ?? -1;
                int lvl = Math.Clamp(f_.ListLevel, 0, 8);
                // Resuming a list at a lower depth starts the deeper levels' counts afresh, so a later child
                // list counts from 1 again.
                foreach (var k in counters.Keys.Where(k => k.id == id && k.level > lvl).ToList()) counters.Remove(k);

                string marker;
                if (f_.List == ListKind.Number)
                {
                    int n = counters.TryGetValue((id, lvl), out var c) ? c + 1 : 1;
                    counters[(id, lvl)] = n;
                    // Markdown has no way to say `c.` or `iii.`, so a list counting in letters or Roman
                    // numerals is reported rather than being renumbered silently.
                    if (f_.ListNumberFormat != NumberFormat.Decimal)
                        Dropped(report, L10n.L.T("a list counting in {0} was written as plain numbers", Words(f_.ListNumberFormat))
                            + (AllowHtml ? L10n.L.T("; keeping it needs an HTML list, which is not written yet") : ""));
                    marker = n + ". ";
                }
                else marker = "- ";

                int indent = 0;
                for (int l = 0; l < lvl; l++) indent += lastMarker[l] > 0 ? lastMarker[l] : 2;
                lastMarker[lvl] = marker.Length;
                string lead = new string(' ', indent), cont = new string(' ', indent + marker.Length);
                string itemText = lead + marker + Inline(p, doc, cont, baseDir, imageFolder, ref pictureIndex, report).Trim();

                // The first item of a list is set off from what came before by a blank line; the items
                // after it follow on directly.
                if (!quoteOpen && sb.Length > 0 && !EndsWithBlankLine(sb)) sb.Append('\n');
                sb.Append(itemText).Append('\n');
                quoteOpen = true;
                pendingHardBreak = false;
                report.Paragraphs++;
            }
            else
            {
                quoteOpen = false;
                string text = Inline(p, doc, quote ? "> " : "", baseDir, imageFolder, ref pictureIndex, report).Trim();
                if (quote)
                {
                    if (pendingHardBreak) sb.Append(">\n");
                    else if (sb.Length > 0 && !EndsWithBlankLine(sb)) sb.Append('\n');
                    sb.Append("> ").Append(text).Append('\n');
                    pendingHardBreak = true;
                }
                else { Block(text); pendingHardBreak = false; }
                report.Paragraphs++;
            }
        }

        if (NoteIndex is { Count: > 0 })
        {
            if (!EndsWithBlankLine(sb)) sb.Append('\n');
            foreach (var (n, index) in NoteIndex.OrderBy(k => k.Value))
            {
                // A footnote that spans paragraphs ends the first line and indents the rest four spaces,
                // which is the one way a Markdown footnote keeps a second paragraph as part of itself.
                for (int pi = 0; pi < n.Paragraphs.Count; pi++)
                {
                    string text = Inline(n.Paragraphs[pi], doc, "    ", baseDir, imageFolder, ref pictureIndex, report).Trim();
                    sb.Append(pi == 0 ? "[^" + index + "]: " : "\n    ").Append(text).Append('\n');
                }
            }
            if (doc.NotesInOrder(true).Count > 0)
                report.Notes.Add(L10n.L.T("endnotes were written as footnotes — Markdown has one kind of note"));
        }

        return (sb.ToString(), report);
    }

    private static bool EndsWithBlankLine(StringBuilder sb)
        => sb.Length >= 2 && sb[^1] == '\n' && sb[^2] == '\n';

    // ---------------------------------------------------------------------------- document parts

    private static void FrontMatter(Document doc, StringBuilder sb)
    {
        var i = doc.Info;
        if (string.IsNullOrWhiteSpace(i.Title) && string.IsNullOrWhiteSpace(i.Author)
            && string.IsNullOrWhiteSpace(i.Subject) && string.IsNullOrWhiteSpace(i.Publisher)) return;

        sb.Append("---\n");
        if (!string.IsNullOrWhiteSpace(i.Title))     sb.Append("title: ").Append(Yaml(i.Title)).Append('\n');
        if (!string.IsNullOrWhiteSpace(i.Author))    sb.Append("author: ").Append(Yaml(i.Author)).Append('\n');
        if (!string.IsNullOrWhiteSpace(i.Subject))   sb.Append("description: ").Append(Yaml(i.Subject)).Append('\n');
        if (!string.IsNullOrWhiteSpace(i.Publisher)) sb.Append("publisher: ").Append(Yaml(i.Publisher)).Append('\n');
        if (!string.IsNullOrWhiteSpace(i.Language))  sb.Append("lang: ").Append(i.Language).Append('\n');
        sb.Append("---\n\n");
    }

    /// <summary>Always quoted and escaped, so a title with a colon in it is still one value.</summary>
    private static string Yaml(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Text with no marks and no linebreak handling — what a code block keeps exactly as written.</summary>
    private static string PlainRuns(Paragraph p)
    {
        var sb = new StringBuilder();
        foreach (var r in p.Runs)
            switch (r.Kind)
            {
                case RunKind.Text: sb.Append(r.Text); break;
                case RunKind.Tab:  sb.Append("    "); break;
                case RunKind.LineBreak: sb.Append('\n'); break;
            }
        return sb.ToString();
    }

    // ---------------------------------------------------------------------------- inline

    /// <summary>
    /// Writes a paragraph's runs, putting each in the smallest set of marks that says it.
    ///
    /// A mark is written against the paragraph's own style — a run in a paragraph whose style is already
    /// bold or italic is not wrapped again, and a heading's text is never wrapped in `**`, since a reader
    /// shows it bold either way.
    ///
    /// `continuation` is the string that begins a new line inside the paragraph, so a list item's second
    /// line lines up under its first rather than under nothing.
    /// </summary>
    private static string Inline(Paragraph p, Document doc, string continuation, string? baseDir, string imageFolder,
        ref int pictureIndex, MarkdownReport report)
    {
        var style = doc.Styles.ResolveRun(p.StyleId).Resolve();
        bool heading = doc.Styles.OutlineLevel(p.StyleId) > 0 || p.TcEntries.Count > 0 || p.StyleId is "Title" or "Subtitle";

        var pieces = new List<Piece>();

        foreach (var run in p.Runs)
        {
            var f = run.Format;
            var resolved = doc.ResolvedRunFormat(p, f).Resolve();
            string? link = f.Hyperlink is { Length: > 0 } h && !h.StartsWith('#') ? h : null;

            switch (run.Kind)
            {
                case RunKind.Tab:
                    // A tab is written as four spaces, kept as they are.
                    pieces.Add(new Piece("    ", false, false, false, false, false, false, false, link, Raw: true));
                    break;
                case RunKind.LineBreak:
                    pieces.Add(new Piece("  \n" + continuation, false, false, false, false, false, false, false, null, Raw: true));
                    break;
                case RunKind.FootnoteRef when run.Note is { } n && NoteIndex is not null && NoteIndex.TryGetValue(n, out int num):
                    pieces.Add(new Piece("[^" + num + "]", false, false, false, false, false, false, false, null, Raw: true));
                    break;
                case RunKind.Image when run.Image is { } img:
                {
                    string file = $"picture-{++pictureIndex}.{img.Extension}";
                    // A space or bracket in the folder's name would end the link's destination.
                    string relative = Uri.EscapeDataString(imageFolder) + "/" + file;

                    if (baseDir is not null)
                        try
                        {
                            Directory.CreateDirectory(Path.Combine(baseDir, imageFolder));
                            File.WriteAllBytes(Path.Combine(baseDir, imageFolder, file), img.Bytes);
                        }
                        catch (IOException e) { report.Notes.Add(L10n.L.T("Picture {0} could not be written: {1}", file, e.Message)); }

                    // `]` would close the alt text, so the description goes through the same escaping as
                    // any other text.
                    pieces.Add(new Piece($"![{Esc(img.Description, false)}]({relative})", false, false, false, false, false, false, false, link, Raw: true));
                    report.Pictures++;
                    break;
                }
                case RunKind.PageBreak or RunKind.Field or RunKind.ColumnBreak or RunKind.FootnoteRef or RunKind.Image:
                    break;
                default:
                    string t = run.Text;
                    if (t.Length == 0) break;

                    // Superscript, subscript and underline are not Markdown at all. HTML carries all three,
                    // so when the caller has said raw HTML is wanted the run is wrapped in it — otherwise
                    // the report says what was lost rather than losing it in silence.
                    if (resolved.AllCaps) t = t.ToUpperInvariant();
                    bool mono = IsMonospace(resolved.FontFamily) && p.StyleId != "Code";
                    pieces.Add(new Piece(t,
                        resolved.Bold && !style.Bold && !heading,
                        resolved.Italic && !style.Italic,
                        resolved.Strike && !style.Strike,
                        resolved.Underline && !style.Underline && link is null,
                        resolved.Vertical == VerticalPosition.Superscript,
                        resolved.Vertical == VerticalPosition.Subscript,
                        mono, link, false));
                    break;
            }
        }

        // Runs that wore the same marks are one run — `**a****b**` is what a writer that never merged
        // would produce and `**ab**` is what says the same thing.
        var merged = new List<Piece>();
        foreach (var piece in pieces)
            if (merged.Count > 0 && !piece.Raw && !merged[^1].Raw && SameDress(merged[^1], piece))
                merged[^1] = merged[^1] with { Text = merged[^1].Text + piece.Text };
            else merged.Add(piece);

        var sb = new StringBuilder();
        for (int i = 0; i < merged.Count; i++)
        {
            var piece = merged[i];
            // Whether the text being written starts a line, which is what decides whether `*` could be a
            // bullet or a `#` a heading rather than emphasis — and therefore whether it needs escaping.
            bool firstOfLine = sb.Length == 0 || sb[^1] == '\n';

            if (piece.Raw)
            {
                if (piece.Link is { } raw && piece.Text.StartsWith("![")) sb.Append('[').Append(piece.Text).Append("](").Append(raw).Append(')');
                else sb.Append(piece.Text);
                continue;
            }

            // Spaces at either end stay outside the marks, since `** a**` is not bold in Markdown.
            string lead = piece.Text[..(piece.Text.Length - piece.Text.TrimStart().Length)];
            // A piece of spaces alone is all lead, or its spaces would be written twice.
            string trailing = piece.Text[Math.Max(lead.Length, piece.Text.TrimEnd().Length)..];
            piece = piece with { Text = piece.Text.Trim() };

            sb.Append(lead);

            if (piece.Text.Length > 0)
            {
                string t = piece.Code ? CodeSpan(piece.Text) : Esc(piece.Text, firstOfLine && lead.Length == 0);
                if (piece.Bold) t = "**" + t + "**";
                if (piece.Italic) t = "*" + t + "*";
                if (piece.Strike) t = "~~" + t + "~~";
                if (piece.Underline)
                {
                    if (AllowHtml) t = "<u>" + t + "</u>";
                    else Dropped(report, L10n.L.T("underline was removed"));
                }
                if (piece.Sup)
                {
                    if (AllowHtml) t = "<sup>" + t + "</sup>";
                    else Dropped(report, L10n.L.T("superscript was removed"));
                }
                if (piece.Sub)
                {
                    if (AllowHtml) t = "<sub>" + t + "</sub>";
                    else Dropped(report, L10n.L.T("subscript was removed"));
                }
                if (piece.Link is not null) t = "[" + t + "](" + piece.Link + ")";
                sb.Append(t);
            }

            sb.Append(trailing);
        }
        return sb.ToString();
    }

    private static bool SameDress(Piece a, Piece b)
        => a.Bold == b.Bold && a.Italic == b.Italic && a.Strike == b.Strike && a.Underline == b.Underline
           && a.Sup == b.Sup && a.Sub == b.Sub && a.Code == b.Code && a.Link == b.Link;

    /// <summary>Fixed-pitch families — a run in one of these outside a <c>Code</c> paragraph is a snippet of
    /// something another program said, and Markdown has no way to mark that except with backticks.</summary>
    private static bool IsMonospace(string family)
    {
        string f = family.ToLowerInvariant();
        return f.Contains("consolas") || f.Contains("courier") || f.Contains("mono")
               || f.Contains("menlo") || f.Contains("monaco") || f.Contains("cascadia")
               || f.Contains("lucida console") || f.Contains("fira code") || f.Contains("source code");
    }

    /// <summary>Wraps text in code spans whose run of backticks is longer than any the text already holds,
    /// with a space padding when the text begins or ends with a backtick — the form CommonMark reads the
    /// text back out of.</summary>
    private static string CodeSpan(string text)
    {
        int longest = 0, run = 0;
        foreach (char c in text)
        {
            if (c == '`') run++;
            else run = 0;
            longest = Math.Max(longest, run);
        }

        string ticks = new('`', longest + 1);
        bool pad = text.StartsWith('`') || text.EndsWith('`');
        return ticks + (pad ? " " : "") + text + (pad ? " " : "") + ticks;
    }

    /// <summary>
    /// Escapes characters that would otherwise turn into Markdown when read back.
    ///
    /// Only the characters that can start a construct are escaped — over-escaping makes the output
    /// unreadable. `<` is escaped only when it could open an HTML tag, and a single `~` not at all:
    /// `~~` is the strikethrough marker and one tilde beside a number is plain text.
    /// </summary>
    public static string Esc(string s, bool lineStart)
    {
        var sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '\\': case '`': case '*': case '_': case '[': case ']':
                    sb.Append('\\').Append(c);
                    break;
                case '<' when i + 1 < s.Length && (char.IsLetter(s[i + 1]) || s[i + 1] is '/' or '!' or '?'):
                    sb.Append("\\<");
                    break;
                case '~' when i + 1 < s.Length && s[i + 1] == '~':
                    sb.Append("\\~");
                    break;
                case '&' when EntityLike.IsMatch(s[i..]):
                    sb.Append("\\&");
                    break;
                case '|':
                    sb.Append("\\|");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        string t = sb.ToString();

        if (lineStart)
        {
            var trim = t.TrimStart();
            if (trim.Length > 0 && (trim[0] is '#' or '-' or '+' or '=' or '>' && (trim.Length == 1 || char.IsWhiteSpace(trim[1]) || trim[0] is '#' or '>')))
                t = "\\" + trim;
            else if (LineStartMarker.IsMatch(trim))
                t = LineStartMarker.Match(trim).Groups[1].Value + "\\" + LineStartMarker.Match(trim).Groups[2].Value
                    + trim[LineStartMarker.Match(trim).Length..];
            else t = trim;
        }

        return t;
    }

    /// <summary>An ordered-list marker in its own right — a paragraph that starts with one is not a list.</summary>
    private static readonly Regex LineStartMarker = new(@"^(\d{1,9})([.)])(?=\s|$)", RegexOptions.Compiled);

    /// <summary>An HTML entity or numeric reference, which a reader would turn into a character unless its
    /// `&amp;` is escaped.</summary>
    private static readonly Regex EntityLike =
        new(@"&(#\d+|#[xX][0-9a-fA-F]+|[A-Za-z][A-Za-z0-9]*);", RegexOptions.Compiled);

    // ---------------------------------------------------------------------------- tables

    /// <summary>
    /// A table as GitHub-flavoured Markdown — a header row and a column separator line. A table with no
    /// header row gets a blank one, which is how Markdown draws a table at all.
    ///
    /// A merged cell is written flat. Markdown has no spans, so each cell that covers several columns is
    /// followed by blank cells for the columns it covers. A line break or a second paragraph inside a cell
    /// is written as `&lt;br&gt;`, since a table row is one line.
    /// </summary>
    private static string Table(Table t, Document doc, string? baseDir, string imageFolder, ref int pictureIndex, MarkdownReport report)
    {
        var sb = new StringBuilder();
        int cols = Math.Max(1, t.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.GridSpan))));

        int first = 0;
        List<string> header = new();
        var align = new string[cols];
        Array.Fill(align, "---");

        if (t.Rows.Count > 0 && t.Rows[0].IsHeader)
        {
            header = CellTexts(t.Rows[0], cols, doc, baseDir, imageFolder, ref pictureIndex, report);
            first = 1;
        }
        else for (int i = 0; i < cols; i++) header.Add("");

        // Column alignment comes from the first body row that has a cell in that column.
        if (t.Rows.Count > first)
        {
            int c = 0;
            foreach (var cell in t.Rows[first].Cells)
            {
                if (c >= cols) break;
                var a = cell.Paragraphs.Count > 0 ? doc.ResolvedParagraphFormat(cell.Paragraphs[0]).Resolve().Alignment : Alignment.Left;
                align[c] = a switch { Alignment.Center => ":---:", Alignment.Right => "---:", _ => "---" };
                c += Math.Max(1, cell.GridSpan);
            }
        }

        sb.Append("| ").Append(string.Join(" | ", header.Select(h => h.Length == 0 ? " " : h))).Append(" |\n");
        sb.Append("| ").Append(string.Join(" | ", align)).Append(" |\n");

        for (int r = first; r < t.Rows.Count; r++)
            sb.Append("| ").Append(string.Join(" | ", CellTexts(t.Rows[r], cols, doc, baseDir, imageFolder, ref pictureIndex, report)
                       .Select(h => h.Length == 0 ? " " : h))).Append(" |\n");

        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>A row's cells as one string each, with covered columns filled and anything past the grid dropped.</summary>
    private static List<string> CellTexts(TableRow row, int cols, Document doc, string? baseDir, string imageFolder,
        ref int pictureIndex, MarkdownReport report)
    {
        var texts = new List<string>();

        foreach (var cell in row.Cells)
        {
            var inner = new List<string>();
            foreach (var cp in cell.Paragraphs)
            {
                string s = Inline(cp, doc, "", baseDir, imageFolder, ref pictureIndex, report).Replace("  \n", "<br>").Replace("\n", " ").Trim();
                if (s.Length > 0) inner.Add(s);
            }
            texts.Add(string.Join("<br>", inner));
            for (int i = 1; i < cell.GridSpan; i++) texts.Add("");
        }

        while (texts.Count < cols) texts.Add("");
        if (texts.Count > cols) texts.RemoveRange(cols, texts.Count - cols);
        return texts;
    }

    /// <summary>A run of text and the marks it wears — grouped so marks are written once per run.</summary>
    private sealed record Piece(string Text, bool Bold, bool Italic, bool Strike,
        bool Underline, bool Sup, bool Sub, bool Code, string? Link, bool Raw);
}
