/*
 * Holds paragraph-layout helpers, font-fallback splitting, index building and frame placement for
 * the paginator. WidenLineBox grows a running LineBoxExtent from each run's font metrics.
 * SplitForFallbackFonts cuts text spans into pieces that each use one font face. Index XE fields
 * are collected by AddIndexEntry into an IndexNode tree, with page numbers taken from the finished
 * layout. EmitIndexNode then walks that tree depth-first to produce styled index paragraphs and a
 * text signature of the result. All index helpers share one IndexBuild state passed by ref.
 */
using System.Globalization;
using System.Text;
using TorsaLio.Io.Pdf;
using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>
    /// Forwards to the fuller overload and discards its extra out result, for callers that only
    /// need the paragraph source.
    /// </summary>
    public static ParagraphSource BuildSource(Document doc, Paragraph p,
                                              ResolvedParagraphFormat pf,
                                              double firstLine,
                                              FieldValues? fields,
                                              string? prefix)
        => BuildSource(doc, p, pf, firstLine, fields, prefix, out _);

    /// <summary>
    /// Raises the box's running maxima to cover this run's font and leaves the box untouched when
    /// no metrics are found. Three pairs are tracked: every run, non-label runs only, and runs
    /// whose own declared face is used (not a fallback).
    /// </summary>
    private void WidenLineBox(ResolvedRunFormat f, bool fallback,
                              bool eastAsian, bool label,
                              ref LineBoxExtent box)
    {
        // Uses East Asian metrics for East Asian text and regular metrics otherwise, for the same
        // family, bold and italic.
        if (!(eastAsian ? _metrics.TryGetEastAsianMetrics(f.FontFamily, f.Bold, f.Italic, out var m)
                        : _metrics.TryGetMetrics(f.FontFamily, f.Bold, f.Italic, out m)))
            return;
        // Superscript/subscript render at 65% of their declared size, so a
        // run's line box must shrink to match — otherwise superscripted
        // footnote numbers inflate the line height.
        double size = f.DeclaredSize * (f.Vertical == VerticalPosition.Normal ? 1.0 : 0.65);
        // External leading is counted above the baseline and the line gap below it. For example,
        // with ascent 0.9, external leading 0.1, descent 0.2, line gap 0.1 and size 12, ascent is
        // 12 and descent (0.2 + 0.1 − 0.1) × 12 = 2.4.
        box.Ascent = Math.Max(box.Ascent, (m.Ascent + m.ExternalLeading) * size);
        box.Descent = Math.Max(box.Descent, (m.Descent + m.LineGap - m.ExternalLeading) * size);
        box.Any = true;
        // Label runs still widen the overall box but never the text-only extent.
        if (label)
            box.AnyLabel = true;
        else
        {
            box.AscentText = Math.Max(box.AscentText, (m.Ascent + m.ExternalLeading) * size);
            box.DescentText = Math.Max(box.DescentText, (m.Descent + m.LineGap - m.ExternalLeading) * size);
            box.AnyText = true;
        }
        // Fallback faces are left out of the declared extent, so it reflects only the fonts the
        // document names.
        if (!fallback)
        {
            box.AscentDeclared = Math.Max(box.AscentDeclared, (m.Ascent + m.ExternalLeading) * size);
            box.DescentDeclared = Math.Max(box.DescentDeclared, (m.Descent + m.LineGap - m.ExternalLeading) * size);
            box.AnyDeclared = true;
        }
    }

    // ---- structures ---------------------------------------------------

    private sealed record Cached(string Key, ParagraphSource Source,
                                 IReadOnlyList<FormattedLine> Lines,
                                 double Width = 0, double FirstLine = 0, ResolvedParagraphFormat? Format = null);

    /// <summary>A line's measured height, its ascent above the baseline, and the declared-font extent.</summary>
    public readonly record struct LineBoxMetrics(double Height, double Ascent, double Declared)
    {
        /// <summary>
        /// Adds a two-value deconstruction alongside the record's own, so callers can take height
        /// and ascent without the declared extent.
        /// </summary>
        public void Deconstruct(out double height, out double ascent)
        {
            height = Height;
            ascent = Ascent;
        }
    }

    /// <summary>
    /// Running maxima for one line. The Any flags tell an extent that no run touched apart from one
    /// that is really zero.
    /// </summary>
    private struct LineBoxExtent
    {
        public double Ascent, Descent, AscentText, DescentText, AscentDeclared, DescentDeclared;
        public bool Any, AnyLabel, AnyText, AnyDeclared;
    }

    /// <summary>
    /// Mutable state for one index build, passed by ref through the index helpers. Marks and Ends
    /// map bookmark names to start and end positions as (paragraph, offset). Signature accumulates
    /// a text form of every emitted entry. Entries collects the finished paragraphs.
    /// </summary>
    private struct IndexBuild
    {
        public Document Doc;
        public Paragraph Field;
        public TocFieldSpec Spec;
        public DocumentLayout Layout;
        public IndexNode Root;
        public Dictionary<string, (int Para, int Offset, bool)> Marks;
        public Dictionary<string, (int Para, int Offset)> Ends;
        public bool RightAlign;
        public double ColumnWidth;
        public StringBuilder Signature;
        public List<Paragraph> Entries;
    }

    /// <summary>
    /// Pairs a page with a second decoration list, so FrameRule can add each rule to both.
    /// </summary>
    private struct FrameDecorations
    {
        public PageLayout Page;
        public List<Decoration> Decorations;
    }

    /// <summary>
    /// Scans backward from index for the nearest paragraph numbered in the same list at the
    /// requested level, and formats that paragraph's number. Legal numbering forces decimal;
    /// otherwise the ancestor's own number format applies. Returns "" when no such paragraph
    /// exists.
    /// </summary>
    private static string AncestorNumber(Document doc, int index, ResolvedParagraphFormat pf, int level)
    {
        if (level >= 0 && level < pf.ListLevel)
        {
            for (int i = index; i >= 0; i--)
            {
                var a = doc.ResolvedParagraphFormat(doc.Paragraphs[i]).Resolve();
                if (a.List == ListKind.Number && a.ListId == pf.ListId && a.ListLevel == level)
                    return PageNumbers.Format(ListNumber(doc, i),
                        pf.ListLegal ? NumberFormat.Decimal : a.ListNumberFormat);
            }
            return "";
        }
        for (int i = index; i >= 0; i--)
        {
            var a = doc.ResolvedParagraphFormat(doc.Paragraphs[i]).Resolve();
            if (a.List == ListKind.Number && a.ListId == pf.ListId && a.ListLevel == level)
                return PageNumbers.Format(ListNumber(doc, i),
                    pf.ListLegal ? NumberFormat.Decimal : a.ListNumberFormat);
        }
        return "";
    }

    /// <summary>
    /// One index heading. Children are keyed by IndexKey with ordinal comparison, Pages holds
    /// references with optional range ends and labels, and SeeAlso holds cross-references.
    /// </summary>
    private sealed class IndexNode
    {
        public string Text = "";
        public readonly List<(int Page, string Label, bool Bold, bool Italic, int EndPage, string EndLabel)> Pages = new();
        public readonly List<string> SeeAlso = new();
        public readonly Dictionary<string, IndexNode> Children = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a lookup that finds the first span containing an offset and picks its hyphenator. A
    /// span marked NoProof gives null. A span with no language, or a language with no hyphenator,
    /// falls back to the document's language.
    /// </summary>
    private static Func<int, Hyphenator?> HyphenatorLookup(Document doc, List<SourceSpan> spans)
    {
        var docHy = Hyphenator.For(doc.Info.Language);
        return offset =>
        {
            SourceSpan? span = null;
            foreach (var s in spans)
                if (s.Start <= offset && offset < s.Start + s.Text.Length) { span = s; break; }
            if (span == null) return docHy;              // offset outside every span: document language
            if (span.Format.NoProof) return null;        // no proofing: no hyphenation over this text
            var lang = span.Format.Language;
            return string.IsNullOrEmpty(lang) ? docHy : Hyphenator.For(lang) ?? docHy;
        };
    }

    /// <summary>
    /// Looks up the culture's decimal separator, for example ',' for "de-DE". Blank input, an empty
    /// separator or a culture lookup that throws all yield '.'.
    /// </summary>
    private static char DecimalSeparatorFor(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return '.';
        try
        {
            string sep = CultureInfo.GetCultureInfo(language).NumberFormat.NumberDecimalSeparator;
            return sep.Length > 0 ? sep[0] : '.';
        }
        catch
        {
            return '.';
        }
    }

    /// <summary>
    /// Builds a cache key from each tab's position to one decimal plus its kind and leader as
    /// integers, joined by ';'. For example, a tab at 36 with kind 1 and leader 0 becomes "36.010".
    /// Null and an empty list both give "".
    /// </summary>
    private static string TabsKey(IReadOnlyList<TabStop>? tabs)
    {
        if (tabs == null)
            return "";
        return string.Join(";", tabs.Select(t => $"{t.Position:F1}{(int)t.Kind}{(int)t.Leader}"));
    }

    /// <summary>
    /// Case-insensitive match. The prefix test also covers numbered Wingdings variants.
    /// </summary>
    private static bool IsSymbolFont(string family) =>
        family.Equals("Symbol", StringComparison.OrdinalIgnoreCase)
        || family.StartsWith("Wingdings", StringComparison.OrdinalIgnoreCase)
        || family.Equals("Webdings", StringComparison.OrdinalIgnoreCase);

    public static readonly Rgb CommentTint = new(255, 241, 184);
    /// <summary>
    /// Maps an author to one of eight fixed colours through a 31-multiplier string hash, so the
    /// same author always gets the same colour. Unchecked arithmetic lets the hash wrap, and
    /// masking the sign bit keeps the modulo non-negative. For example, "A" hashes to 65, and 65 %
    /// 8 = 1 picks (192, 57, 43). A null author hashes to 0 and gets the first colour.
    /// </summary>
    public static Rgb RevisionColor(string author)
    {
        var palette = new[] { new Rgb(46, 116, 181), new Rgb(192, 57, 43),
            new Rgb(39, 138, 78), new Rgb(142, 68, 173), new Rgb(185, 119, 15),
            new Rgb(22, 160, 133), new Rgb(192, 57, 146), new Rgb(44, 62, 80) };
        unchecked
        {
            int h = 0;
            foreach (char c in author ?? "")
                h = h * 31 + c;
            return palette[(h & 0x7fffffff) % palette.Length];
        }
    }

    /// <summary>
    /// Scales to 80% and rounds to the nearest half unit: 11 gives 17.6 doubled-and-scaled, which
    /// rounds to 18, which halves to 9.
    /// </summary>
    public static double SmallCapsSize(double size)
        => Math.Round(size * 2 * 0.8, MidpointRounding.AwayFromZero) / 2;

    /// <summary>
    /// Replaces each eligible text span in place with consecutive pieces that each share one face.
    /// A null face means the run's named font. Spans keep their position in the list.
    /// </summary>
    private static void SplitForFallbackFonts(List<SourceSpan> spans, string? language = null)
    {
        var f = PdfWriter.EnsureFonts();
        for (int i = 0; i < spans.Count; i++)
        {
            var s = spans[i];
            // Only plain text spans with content and no Shown override are split.
            if (s.Kind != RunKind.Text || s.Text.Length == 0 || s.Shown != null) continue;
            // Symbol fonts use their own encoding; per-character fallback
            // would pick the wrong repertoire, so such runs keep their font.
            if (IsSymbolFont(s.Format.FontFamily)) continue;
            bool allLatin = true;
            foreach (char c in s.Text)
                if (c >= 0x80) { allLatin = false; break; }
            // A run with no character at or above 0x80 never needs a fallback face.
            if (allLatin) continue;
            // Walk per code point, so a surrogate pair stays whole on one face.
            List<SourceSpan>? pieces = null;
            int pieceStart = 0;
            string? pieceFont = null;
            for (int j = 0; j < s.Text.Length;)
            {
                int cp = s.Text[j]; int width = 1;
                if (char.IsHighSurrogate(s.Text[j]) && j + 1 < s.Text.Length && char.IsLowSurrogate(s.Text[j + 1]))
                { cp = char.ConvertToUtf32(s.Text[j], s.Text[j + 1]); width = 2; }
                // ASCII and whitespace keep the named face. East Asian code
                // points prefer the run's east-asian font when it is installed
                // and has the glyph; everything else asks for a fallback face.
                string? face = cp < 0x80 || char.IsWhiteSpace(s.Text, j) ? null
                    : (FontFileResolver.IsEastAsian(cp) && s.Format.EastAsianFont is { Length: > 0 } ea
                       && !string.Equals(ea, s.Format.FontFamily, StringComparison.OrdinalIgnoreCase)
                       && f.HasFamily(ea) && f.HasGlyph(ea, s.Format.Bold, s.Format.Italic, cp))
                        ? ea
                        : f.FallbackFor(s.Format.FontFamily, s.Format.Bold, s.Format.Italic, cp, language);
                // A change of face closes the current piece. For example, in "aé b" where é needs
                // face F, this yields [a] with no face, [é] in F, and [ b] with no face.
                if (!string.Equals(face, pieceFont, StringComparison.OrdinalIgnoreCase))
                {
                    pieces ??= new List<SourceSpan>();
                    if (j > pieceStart) pieces.Add(Piece(s, pieceStart, j, pieceFont));
                    pieceStart = j; pieceFont = face;
                }
                j += width;
            }
            // If every code point kept the named face, no piece was opened and the span stays as
            // it is.
            if (pieces == null) continue;
            pieces.Add(Piece(s, pieceStart, s.Text.Length, pieceFont));
            spans.RemoveAt(i);
            spans.InsertRange(i, pieces);
            // Skips past the inserted pieces so the loop's increment lands on the next original
            // span.
            i += pieces.Count - 1;
        }
    }

    // ---- index --------------------------------------------------------

    private static int PageOfOffset(int para, int offset, ref IndexBuild ix)
    {
        // Takes the last line, in list order, whose start is at or before the offset; if none is,
        // it takes the first line. A paragraph with no lines falls back to the paragraph's page.
        var lines = ix.Layout.LinesOf(para);
        LineBox? hit = null;
        foreach (var line in lines)
            if (line.Line.Start <= offset || hit == null)
                hit = line;
        if (hit == null)
            return ix.Layout.PageOfParagraph(para);
        return ix.Layout.PageOf(hit);
    }

    private static string PageLabel(int pageIndex, ref IndexBuild ix)
    {
        // An out-of-range page index gives an empty label rather than throwing.
        if (pageIndex < 0 || pageIndex >= ix.Layout.Pages.Count)
            return "";
        return ix.Layout.Pages[pageIndex].DisplayLabel;
    }

    private static void AddIndexEntry(string instr, int page, ref IndexBuild ix)
    {
        // Only XE fields with at least one argument add anything. The first argument's levels give
        // the path from the root, and nodes along it are created as needed.
        var fi = FieldInstruction.Parse(instr);
        if (fi.Name != "XE" || fi.Arguments.Count == 0)
            return;
        var levels = IndexLevels(fi.Arguments[0]);
        if (levels.Count == 0)
            return;
        var node = ix.Root;
        foreach (var level in levels)
        {
            // Levels with the same IndexKey share one node, and that node keeps the Text of the
            // first level that created it.
            string key = IndexKey(level);
            if (!node.Children.TryGetValue(key, out var child))
                node.Children[key] = child = new IndexNode { Text = level };
            node = child;
        }
        // A \t entry records only a cross-reference, with no page, and duplicates are dropped.
        var see = fi.Value('t');
        if (see != null)
        {
            if (!node.SeeAlso.Contains(see))
                node.SeeAlso.Add(see);
            return;
        }
        int endPage = page;
        var bookmark = fi.Value('r');
        // With \r and a known bookmark, the reference spans from the bookmark's start page to the
        // page of its last character; without a recorded end it covers a single page.
        if (bookmark != null && ix.Marks.TryGetValue(bookmark, out var start))
        {
            page = PageOfOffset(start.Para, start.Offset, ref ix);
            endPage = ix.Ends.TryGetValue(bookmark, out var end)
                ? PageOfOffset(end.Para, Math.Max(0, end.Offset - 1), ref ix)
                : page;
        }
        bool bold = fi.Has('b');
        bool italic = fi.Has('i');
        // A second reference to the same page range merges its bold and italic flags instead of
        // adding another entry.
        int existing = node.Pages.FindIndex(x => x.Page == page && x.EndPage == endPage);
        if (existing >= 0)
        {
            var e = node.Pages[existing];
            node.Pages[existing] = (e.Page, e.Label, e.Bold | bold, e.Italic | italic, e.EndPage, e.EndLabel);
            return;
        }
        node.Pages.Add((page, PageLabel(page, ref ix), bold, italic, endPage, PageLabel(endPage, ref ix)));
    }

    internal static string? IndexEntryInstruction(Run r)
    {
        var field = r.InField;
        // Matches XE case-insensitively after leading whitespace, and only for runs that are
        // inside a field but are not its code.
        if (field == null || r.IsFieldCode || !field.Instruction.TrimStart().StartsWith("XE", StringComparison.OrdinalIgnoreCase))
            return null;
        return field.Instruction;
    }

    /// <summary>
    /// Uses "Index1", "Index2", and so on when the document defines that style; otherwise the index
    /// field paragraph's style, or "Normal".
    /// </summary>
    private static string IndexStyle(int level, ref IndexBuild ix)
    {
        string style = "Index" + level;
        if (ix.Doc.Styles.Contains(style))
            return style;
        return ix.Field.StyleId ?? "Normal";
    }

    /// <summary>
    /// A right-aligned index puts a tab (drawn with a leader) before the page numbers; otherwise
    /// the spec's entry separator is used. References are written in page order. OrderBy is stable,
    /// so equal pages keep their insertion order. Cross-references follow as ". " plus their text.
    /// </summary>
    private static void AppendPageRefs(Paragraph entry, IndexNode node, ref IndexBuild ix)
    {
        if (node.Pages.Count > 0)
        {
            if (ix.RightAlign)
                entry.Runs.Add(Run.TabRun(null));
            else
                entry.Runs.Add(Run.OfText(ix.Spec.IndexEntrySeparator, null));
            for (int i = 0; i < node.Pages.Count; i++)
            {
                var pg = node.Pages.OrderBy(x => x.Page).ElementAt(i);
                if (i > 0)
                    entry.Runs.Add(Run.OfText(ix.Spec.IndexPageSeparator, null));
                // A range prints start and end labels only when it ends on a later page; a range
                // within one page prints a single label.
                string text = pg.EndPage > pg.Page ? pg.Label + ix.Spec.IndexRangeSeparator + pg.EndLabel : pg.Label;
                var fmt = new RunFormat();
                if (pg.Bold)
                    fmt.Bold = true;
                if (pg.Italic)
                    fmt.Italic = true;
                entry.Runs.Add(Run.OfText(text, fmt));
                // The signature records each label together with its bold and italic flags, so a
                // formatting change alone also changes the signature.
                ix.Signature.Append(text).Append(pg.Bold ? "b" : "").Append(pg.Italic ? "i" : "").Append(',');
            }
        }
        foreach (var see in node.SeeAlso)
        {
            entry.Runs.Add(Run.OfText(". " + see, null));
            ix.Signature.Append("see:").Append(see);
        }
    }

    private static Paragraph NewIndexParagraph(int level, ref IndexBuild ix)
    {
        var p = new Paragraph { StyleId = IndexStyle(level, ref ix) };
        if (ix.RightAlign)
        {
            // The tab stop moves 12 units left per level below 1: with ColumnWidth 200, level 1
            // sits at 200 and level 2 at 188.
            p.Format.RightTabStop = ix.ColumnWidth - 12 * level + 12;
            p.Format.RightTabLeader = true;
        }
        return p;
    }

    /// <summary>
    /// Writes one paragraph per node, then its children in ordinal key order one level deeper. Each
    /// paragraph adds "level|text|", its references and a newline to the signature.
    /// </summary>
    private static void EmitIndexNode(IndexNode node, int level, ref IndexBuild ix)
    {
        var p = NewIndexParagraph(level, ref ix);
        p.Runs.Add(Run.OfText(node.Text, null));
        ix.Signature.Append(level).Append('|').Append(node.Text).Append('|');
        // In run-in mode, a level-1 heading that has children becomes a single paragraph: "heading
        // refs: child refs; child refs". The children's own sub-entries are not visited from this
        // branch.
        if (ix.Spec.IndexRunIn && level == 1 && node.Children.Count > 0)
        {
            AppendPageRefs(p, node, ref ix);
            bool first = true;
            foreach (var child in node.Children.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value))
            {
                p.Runs.Add(Run.OfText(first ? ": " : "; ", null));
                first = false;
                p.Runs.Add(Run.OfText(child.Text, null));
                ix.Signature.Append(child.Text).Append('|');
                AppendPageRefs(p, child, ref ix);
            }
            p.Normalize();
            ix.Entries.Add(p);
            ix.Signature.Append('\n');
            return;
        }
        AppendPageRefs(p, node, ref ix);
        p.Normalize();
        ix.Entries.Add(p);
        ix.Signature.Append('\n');
        foreach (var child in node.Children.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value))
            EmitIndexNode(child, level + 1, ref ix);
    }

    // ---- frames -------------------------------------------------------

    internal static double AcrossWrap(TorsaLio.Model.FrameAlign a, double basePos, double baseSize,
                                      double size, double offset, bool recto)
        => a switch
        {
            TorsaLio.Model.FrameAlign.Left or TorsaLio.Model.FrameAlign.Top => basePos,
            TorsaLio.Model.FrameAlign.Center => basePos + (baseSize - size) / 2,
            TorsaLio.Model.FrameAlign.Right or TorsaLio.Model.FrameAlign.Bottom => basePos + baseSize - size,
            TorsaLio.Model.FrameAlign.Inside => recto ? basePos : basePos + baseSize - size,
            TorsaLio.Model.FrameAlign.Outside => recto ? basePos + baseSize - size : basePos,
            _ => basePos + offset,
        };

    /// <summary>
    /// Maps lowercase names exactly. Any other string, including null or a different case, gives
    /// None, which AcrossWrap places at basePos plus offset.
    /// </summary>
    internal static TorsaLio.Model.FrameAlign FrameAlignOf(string? v) => v switch
    {
        "left" => TorsaLio.Model.FrameAlign.Left,
        "center" => TorsaLio.Model.FrameAlign.Center,
        "right" => TorsaLio.Model.FrameAlign.Right,
        "inside" => TorsaLio.Model.FrameAlign.Inside,
        "outside" => TorsaLio.Model.FrameAlign.Outside,
        "top" => TorsaLio.Model.FrameAlign.Top,
        "bottom" => TorsaLio.Model.FrameAlign.Bottom,
        _ => TorsaLio.Model.FrameAlign.None,
    };

    /// <summary>
    /// Adds one black rule rectangle at the given position and size to both the page's decorations
    /// and the separate list.
    /// </summary>
    private static void FrameRule(double sx, double sy, double sw, double sh,
                                  ref FrameDecorations a)
    {
        var g = new Decoration(sx, sy, sw, sh, 0, Rgb.Black, false, true);
        a.Page.Decorations.Add(g);
        a.Decorations.Add(g);
    }

    /// <summary>
    /// True for a space or a lowercase letter; uppercase letters, digits and punctuation give
    /// false.
    /// </summary>
    internal static bool SentenceUpper(char c) => c == ' ' || char.IsLower(c);
}
