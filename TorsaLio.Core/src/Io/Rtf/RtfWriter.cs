/*
 * Turns a Document into one RTF string. Rtf writes the body first (page setup, sections,
 * header/footer bands, paragraphs) into a separate builder. During that pass two local functions
 * record every font family and colour as runs ask for them. Only afterwards are the header, font
 * table, colour table and stylesheet written, because they must list every entry the body used.
 * Paragraphs flow through AppendParagraphs, AppendParagraph and AppendRuns; tables, footnotes and
 * bands re-enter the same path. Character-style numbers live in a thread-static dictionary that
 * Rtf fills before any run is written, so AppendRuns depends on Rtf having run first on the same
 * thread.
 */
using System.Globalization;
using System.Text;
using SkiaSharp;
using TorsaLio.Model;

namespace TorsaLio.Io.Rtf;

/// <summary>
/// Writes a document as .rtf: font and colour tables, stylesheet, section properties, header/footer bands, paragraphs,
/// runs, fields, bookmarks, tables, footnotes, pictures and horizontal rules.
/// </summary>
public static class RtfWriter
{
    public static void Write(Document doc, string path)
    {
        File.WriteAllText(path, Rtf(doc.WithDropCapsJoined().WithNestedTablesFlattened()), Encoding.ASCII);
    }

    /// <summary>
    /// The body is built before the root because FontIndex and ColorIndex grow their lists while
    /// paragraphs are written; the font and colour tables are emitted only after the body is
    /// complete.
    /// </summary>
    public static string Rtf(Document doc)
    {
        // Called before any paragraph or footnote reference is written.
        doc.NumberNotes();
        var fonts = new List<string>();
        var colors = new List<Rgb>();
        // Finds the family case-insensitively and appends it on a miss, so the list position is
        // its \fN number; for example "Arial" then "arial" both yield 0. Because Normal's family
        // is registered first, it becomes \f0, which \deff0 names as the default.
        int FontIndex(string family)
        {
            int i = fonts.FindIndex(f => f.Equals(family, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
            fonts.Add(family);
            return fonts.Count - 1;
        }
        // The colour table opens with an empty automatic entry, so list position i is written as
        // \cf(i+1); with [red, blue] in the list, blue returns 2, and a new colour gets the next
        // number.
        int ColorIndex(Rgb c)
        {
            int i = colors.IndexOf(c);
            if (i < 0) { colors.Add(c); i = colors.Count - 1; }
            return i + 1;                                    // first entry (the automatic one) is index 0
        }

        var body = new StringBuilder();
        // Normal's resolved run supplies the default font (\f0) and the document-wide \fs written
        // just before the body.
        var styleDefault = doc.Styles.ResolveRun("Normal").Resolve();
        FontIndex(styleDefault.FontFamily);
        // Every style's resolved family enters the font table, even if no run uses it.
        foreach (var s in doc.Styles.Styles) FontIndex(doc.Styles.ResolveRun(s.Id).Resolve().FontFamily);
        // Character styles become \csN entries.
        var charStyles = doc.Styles.Styles.Where(s => s.Kind == StyleKind.Character).OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
        // Character styles, sorted by ordinal id, get slots 100, 101, … in that order; lookups by
        // id then ignore case.
        _csNums = charStyles.Select((s, i) => (s.Id, 100 + i)).ToDictionary(t => t.Id, t => t.Item2, StringComparer.OrdinalIgnoreCase);
        foreach (var s in charStyles)
        {
            // CharLook gives the style's own run properties, used here and again in the
            // stylesheet.
            var rs = doc.Styles.CharLook(s.Id);
            if (rs.FontFamily is { } fam) FontIndex(fam);                    // the styles' fonts join the table
            if (rs.Color is { } col) ColorIndex(col);                        // …and their colours the colour table
        }

        // Each entry pairs a section's properties with its [from, to) paragraph range.
        var sections = doc.Sections().ToList();
        // The document-level page size, margins and header/footer distances come from the first
        // section; each section repeats its own below.
        var first = sections[0].props;
        body.Append("\\paperw").Append(Tw(first.PageWidth)).Append("\\paperh").Append(Tw(first.PageHeight));
        body.Append("\\margl").Append(Tw(first.MarginLeft)).Append("\\margr").Append(Tw(first.MarginRight));
        body.Append("\\margt").Append(Tw(first.MarginTop)).Append("\\margb").Append(Tw(first.MarginBottom));
        body.Append("\\headery").Append(Tw(first.HeaderDistance)).Append("\\footery").Append(Tw(first.FooterDistance));
        if (first.MirrorMargins) body.Append("\\margmirror");
        // \facingp is set once for the whole document when any section uses different odd and even
        // pages.
        if (sections.Any(s => s.props.DifferentOddEven)) body.Append("\\facingp");
        body.Append('\n');

        for (int i = 0; i < sections.Count; i++)
        {
            var (s, from, to) = sections[i];
            // The section break kind: anything other than continuous, odd or even becomes a plain
            // page break.
            body.Append("\\sectd").Append(s.Start switch
            {
                SectionStart.Continuous => "\\sbknone",
                SectionStart.OddPage => "\\sbkodd",
                SectionStart.EvenPage => "\\sbkeven",
                _ => "\\sbkpage"
            });
            // Sizes are points converted to twips by Tw, so a 612 × 792 pt page writes
            // \pgwsxn12240\pghsxn15840.
            body.Append("\\pgwsxn").Append(Tw(s.PageWidth)).Append("\\pghsxn").Append(Tw(s.PageHeight));
            if (s.Landscape) body.Append("\\lndscpsxn");
            body.Append("\\marglsxn").Append(Tw(s.MarginLeft)).Append("\\margrsxn").Append(Tw(s.MarginRight));
            body.Append("\\margtsxn").Append(Tw(s.MarginTop)).Append("\\margbsxn").Append(Tw(s.MarginBottom));
            if (s.Gutter > 0) body.Append("\\guttersxn").Append(Tw(s.Gutter));
            if (s.MirrorMargins) body.Append("\\margmirsxn");
            body.Append("\\headery").Append(Tw(s.HeaderDistance)).Append("\\footery").Append(Tw(s.FooterDistance));
            if (s.ColumnCount > 1)
            {
                // Column spacing only matters with two or more columns, so a single-column section
                // writes no column words.
                body.Append("\\cols").Append(s.ColumnCount).Append("\\colsx").Append(Tw(s.ColumnSpace));
                if (s.ColumnSeparator) body.Append("\\linebetcol");
            }
            if (s.DifferentFirstPage) body.Append("\\titlepg");
            // A start number forces a restart of page numbering in this section.
            if (s.PageNumberStart is { } start) body.Append("\\pgnrestart\\pgnstarts").Append(start);
            body.Append(s.PageNumberFormat switch
            {
                NumberFormat.LowerRoman => "\\pgnlcrm",
                NumberFormat.UpperRoman => "\\pgnucrm",
                NumberFormat.LowerLetter => "\\pgnlcltr",
                NumberFormat.UpperLetter => "\\pgnucltr",
                _ => "\\pgndec"
            });
            body.Append('\n');

            // With odd/even pages the default band is written as the right-hand (odd) band and the
            // Even band as the left-hand one. First-page bands are written whenever they have
            // content; \titlepg decides whether they are shown.
            AppendBand(body, doc, s.Header.Default, s.DifferentOddEven ? "headerr" : "header", FontIndex, ColorIndex);
            if (s.DifferentOddEven) AppendBand(body, doc, s.Header.Even, "headerl", FontIndex, ColorIndex);
            AppendBand(body, doc, s.Header.First, "headerf", FontIndex, ColorIndex);
            AppendBand(body, doc, s.Footer.Default, s.DifferentOddEven ? "footerr" : "footer", FontIndex, ColorIndex);
            if (s.DifferentOddEven) AppendBand(body, doc, s.Footer.Even, "footerl", FontIndex, ColorIndex);
            AppendBand(body, doc, s.Footer.First, "footerf", FontIndex, ColorIndex);

            // Only the final section ends its last paragraph with \par; earlier sections let \sect
            // close it.
            bool lastPar = i == sections.Count - 1;
            // The whole list is passed as is when the section covers every paragraph; otherwise
            // GetRange copies the slice, e.g. from 3 to 7 gives GetRange(3, 4).
            AppendParagraphs(body, doc, from == 0 && to == doc.Paragraphs.Count ? doc.Paragraphs : doc.Paragraphs.GetRange(from, to - from), FontIndex, ColorIndex, false, lastPar);
            if (!lastPar) body.Append("\\sect\n");
        }

        var root = new StringBuilder();
        // ANSI text, code page 1252, default font \f0 and language 1033.
        root.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033");
        // Notes are placed at the end of the document when doc.NotesInOrder(true) returns any
        // note.
        if (doc.NotesInOrder(true).Count > 0) root.Append(@"\fet2\aenddoc");
        // Decimal numbering is the RTF default, so it adds nothing; only roman and letter formats
        // write a word.
        root.Append(doc.FootnoteNumberFormat switch
        {
            NumberFormat.LowerRoman => @"\ftnnrlc",
            NumberFormat.UpperRoman => @"\ftnnruc",
            NumberFormat.LowerLetter => @"\ftnnalc",
            NumberFormat.UpperLetter => @"\ftnnauc",
            _ => ""
        });
        root.Append(doc.EndnoteNumberFormat switch
        {
            NumberFormat.LowerRoman => @"\aftnnrlc",
            NumberFormat.UpperRoman => @"\aftnnruc",
            NumberFormat.LowerLetter => @"\aftnnalc",
            NumberFormat.UpperLetter => @"\aftnnauc",
            _ => ""
        });
        // A start of 1 is the default and is omitted.
        if (doc.FootnoteStart != 1) root.Append(@"\ftnstart").Append(doc.FootnoteStart);
        if (doc.EndnoteStart != 1) root.Append(@"\aftnstart").Append(doc.EndnoteStart);
        root.Append('\n');
        // Document-level hyphenation: \hyphauto turns the hyphenator on, with its zone and consecutive-hyphen limit.
        if (doc.AutoHyphenation)
            root.Append(@"\hyphauto1\hyphhotz").Append((int)Math.Round(doc.HyphenationZone * 20)).Append(@"\hyphconsec").Append(doc.ConsecutiveHyphenLimit).Append(@"\hyphcaps").Append(doc.HyphenateCaps != false ? 1 : 0).Append('\n');

        // Each entry is \fN, a family class from Family, \fcharset0 and the name reduced to ASCII,
        // in the order FontIndex assigned.
        root.Append(@"{\fonttbl");
        for (int i = 0; i < fonts.Count; i++)
            root.Append(@"{\f").Append(i).Append(Family(fonts[i])).Append(@"\fcharset0 ").Append(Ascii(fonts[i])).Append(";}");
        root.Append(@"}");
        root.Append('\n');
        // The bare ';' right after \colortbl is the automatic entry that ColorIndex's +1 skips.
        root.Append(@"{\colortbl;");
        foreach (var c in colors) root.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
        root.Append(@"}");
        root.Append('\n');

        // The paragraph stylesheet is fixed: Normal is s0, headings are s1–s6 and Quote, Code,
        // Title and Subtitle are s10–s13. These match the numbers AppendParagraph picks.
        root.Append(@"{\stylesheet{\s0\snext0 Normal;}");
        for (int i = 1; i <= 6; i++)
            root.Append(@"{\s").Append(i).Append(@"\sbasedon0\snext0 heading ").Append(i).Append(";}");
        root.Append(@"{\s10\sbasedon0\snext0 Quote;}{\s11\sbasedon0\snext0 Code;}{\s12\sbasedon0\snext0 Title;}{\s13\sbasedon0\snext0 Subtitle;}");
        // Character styles follow as additive \cs entries numbered from _csNums.
        foreach (var s in charStyles)
        {
            var rs = doc.Styles.CharLook(s.Id);
            root.Append(@"{\*\cs").Append(_csNums![s.Id]).Append(@"\additive");
            // The font and colour tables are already written at this point; this lookup and the
            // one at \cf return existing entries because the same families and colours were
            // registered before the body was built.
            if (rs.FontFamily is { } fam) root.Append(@"\f").Append(FontIndex(fam));     // the char style's own run properties — most have none
            // Font sizes are half-points: 10.5 pt gives \fs21.
            if (rs.FontSize is { } sz) root.Append(@"\fs").Append((int)Math.Round(sz * 2));
            if (rs.Bold == true) root.Append(@"\b");
            if (rs.Italic == true) root.Append(@"\i");
            if (rs.Underline == true) root.Append(UnderlineStyles.Rtf(rs.UnderlineStyle ?? "single"));
            if (rs.Strike == true) root.Append(@"\strike");
            if (rs.AllCaps == true) root.Append(@"\caps");
            if (rs.SmallCaps == true) root.Append(@"\scaps");
            if (rs.Vertical == VerticalPosition.Superscript) root.Append(@"\super");
            if (rs.Vertical == VerticalPosition.Subscript) root.Append(@"\sub");
            if (rs.Color is { } cc) root.Append(@"\cf").Append(ColorIndex(cc));
            root.Append(' ').Append(Text(s.Name)).Append(";}");
        }
        root.Append(@"}");
        root.Append('\n');

        // Only non-empty title, author and subject are written; an empty info group remains
        // otherwise.
        root.Append(@"{\info");
        if (doc.Info.Title is { Length: > 0 } t) root.Append(@"{\title ").Append(Text(t)).Append('}');
        if (doc.Info.Author is { Length: > 0 } a2) root.Append(@"{\author ").Append(Text(a2)).Append('}');
        if (doc.Info.Subject is { Length: > 0 } subj) root.Append(@"{\subject ").Append(Text(subj)).Append('}');
        root.Append(@"}");
        root.Append('\n');

        // The document default size is Normal's in half-points, e.g. 11 pt gives \fs22.
        root.Append(@"\f0\fs").Append((int)Math.Round(styleDefault.FontSize * 2)).Append('\n');
        root.Append(body);
        root.Append(@"}");
        root.Append('\n');
        return root.ToString();
    }

    /// <summary>
    /// Per thread, so concurrent calls to Rtf on different threads keep separate tables; it is null
    /// on a thread where Rtf has not run, which AppendRuns checks.
    /// </summary>
    [ThreadStatic] private static Dictionary<string, int>? _csNums;          // character-style id → its \csN slot

    /// <summary>
    /// A null or empty band writes nothing. The band's last paragraph gets no \par, because the
    /// group's closing brace ends it.
    /// </summary>
    private static void AppendBand(StringBuilder sb, Document doc, List<Paragraph>? band, string kind, Func<string, int> fontIndex, Func<Rgb, int> colorIndex)
    {
        if (band == null || band.Count == 0) return;
        sb.Append("{\\").Append(kind).Append(' ');
        AppendParagraphs(sb, doc, band, fontIndex, colorIndex, false, false);
        sb.Append("}\n");
    }

    /// <summary>
    /// lastPar decides only the final paragraph of the list: with false, every paragraph but the
    /// last ends with \par. Footnotes, bands and non-final sections use false.
    /// </summary>
    private static void AppendParagraphs(StringBuilder sb, Document doc, List<Paragraph> paragraphs, Func<string, int> fontIndex, Func<Rgb, int> colorIndex, bool inCell, bool lastPar = true)
    {
        for (int i = 0; i < paragraphs.Count; i++)
        {
            var p = paragraphs[i];
            // A table attached to a paragraph is written before it; AppendTable ends with
            // \pard\plain so the paragraph starts outside the table.
            if (p.TableBefore is { } tb) AppendTable(sb, doc, tb, fontIndex, colorIndex);
            // Each generated TOC entry always gets its own \par, independent of lastPar.
            if (p.TocField is { Generated.Count: > 0 } toc)                  // a TOC writes its generated body paragraphs
            {
                foreach (var g in toc.Generated)
                {
                    AppendParagraph(sb, doc, g, fontIndex, colorIndex, inCell);
                    sb.Append("\\par\n");                                    // a generated entry ends with a paragraph mark
                }
                continue;                                                    // the marker paragraph itself writes nothing
            }
            // The list label is computed from this paragraph list and the paragraph's index in it.
            AppendParagraph(sb, doc, p, fontIndex, colorIndex, inCell, Layout.Paginator.LabelOf(doc, paragraphs, i));
            // A non-final section's last paragraph omits its \par — the \sect break mark stands in.
            if (i < paragraphs.Count - 1 || lastPar) sb.Append("\\par\n");
        }
    }

    /// <param name="label">The paragraph's list label as laid out ("3."), shown as the number a
    /// numbered item's \pntext carries; null gives "1.".</param>
    private static void AppendParagraph(StringBuilder sb, Document doc, Paragraph p, Func<string, int> fontIndex, Func<Rgb, int> colorIndex, bool inCell, string? label = null)
    {
        // Writing always starts from \pard\plain, so properties never carry over from the previous
        // paragraph.
        var f = doc.ResolvedParagraphFormat(p).Resolve();
        int outline = doc.Styles.OutlineLevel(p.StyleId);
        var styleId = p.StyleId ?? "";
        sb.Append(@"\pard\plain");
        if (inCell) sb.Append(@"\intbl");
        // An outline level of 1–6 takes precedence over the style name: a level-2 heading writes
        // \s2\outlinelevel1. A style id of "quote" in any case writes \s10, and other styles write
        // no \s at all.
        int styleNum = outline >= 1 && outline <= 6 ? outline
            : styleId.Equals("Quote", StringComparison.OrdinalIgnoreCase) ? 10
            : styleId.Equals("Code", StringComparison.OrdinalIgnoreCase) ? 11
            : styleId.Equals("Title", StringComparison.OrdinalIgnoreCase) ? 12
            : styleId.Equals("Subtitle", StringComparison.OrdinalIgnoreCase) ? 13
            : 0;
        if (styleNum > 0) sb.Append(@"\s").Append(styleNum);
        if (outline >= 1 && outline <= 6) sb.Append(@"\outlinelevel").Append(outline - 1);
        // Any alignment besides center, right and justify is written as left.
        sb.Append(f.Alignment switch { Alignment.Center => @"\qc", Alignment.Right => @"\qr", Alignment.Justify => @"\qj", _ => @"\ql" });
        // Indents are written only when non-zero; space before and after are always written, even
        // when zero.
        if (f.LeftIndent != 0) sb.Append(@"\li").Append(Tw(f.LeftIndent));
        if (f.RightIndent != 0) sb.Append(@"\ri").Append(Tw(f.RightIndent));
        if (f.FirstLineIndent != 0) sb.Append(@"\fi").Append(Tw(f.FirstLineIndent));
        sb.Append(@"\sb").Append(Tw(f.SpaceBefore));
        sb.Append(@"\sa").Append(Tw(f.SpaceAfter));
        // Line spacing rule: `\sl` carries the magnitude and `\slmult` its basis — `\slmult1` reads it as a multiple of a
        // single line (240), `\slmult0` in twips, and a negative `\sl` is an exact height.
        if (f.LineSpacingRule == LineSpacingRule.Multiple && Math.Abs(f.LineSpacing - 1) > 0.001) sb.Append(@"\sl").Append((int)Math.Round(f.LineSpacing * 240)).Append(@"\slmult1");
        else if (f.LineSpacingRule == LineSpacingRule.Exact) sb.Append(@"\sl-").Append(Tw(f.LineSpacing)).Append(@"\slmult0");
        else if (f.LineSpacingRule == LineSpacingRule.AtLeast) sb.Append(@"\sl").Append(Tw(f.LineSpacing)).Append(@"\slmult0");
        if (f.KeepWithNext) sb.Append(@"\keepn");
        if (f.KeepLinesTogether) sb.Append(@"\keep");
        if (f.SuppressHyphenation) sb.Append(@"\hyphpar0");
        if (f.BottomBorderWidth > 0)                                         // a bottom paragraph border
        {
            // Border width is points × 20: 0.5 pt gives \brdrw10. \brsp carries the gap to the
            // text, and the border is always single (\brdrs).
            sb.Append(@"\brdrb\brdrs\brdrw").Append((int)Math.Round(f.BottomBorderWidth * 20)).Append(@"\brsp").Append(Tw(f.BottomBorderSpace));
            if (f.BottomBorderColor is { } bc) sb.Append(@"\brdrcf").Append(colorIndex(bc));
        }
        if (f.TopBorderWidth > 0)                                            // …and a top one
        {
            sb.Append(@"\brdrt\brdrs\brdrw").Append((int)Math.Round(f.TopBorderWidth * 20)).Append(@"\brsp").Append(Tw(f.TopBorderSpace));
            if (f.TopBorderColor is { } tc) sb.Append(@"\brdrcf").Append(colorIndex(tc));
        }
        if (f.Tabs is { Count: > 0 } tabs)
            foreach (var t in tabs)
            {
                // A tab writes its kind, then its leader, then its position; left tabs have no
                // kind word, and bar tabs use \tb instead of \tx. A right tab with dots at 72 pt
                // writes \tqr\tldot\tx1440.
                if (t.Kind == TabKind.Center) sb.Append(@"\tqc");
                else if (t.Kind == TabKind.Right) sb.Append(@"\tqr");
                else if (t.Kind == TabKind.Decimal) sb.Append(@"\tqdec");
                sb.Append(t.Leader switch { TabLeader.Dot => @"\tldot", TabLeader.Hyphen => @"\tlhyph", TabLeader.Underscore => @"\tlul", TabLeader.MiddleDot => @"\tlmdot", TabLeader.Heavy => @"\tlth", _ => "" });
                sb.Append(t.Kind == TabKind.Bar ? @"\tb" : @"\tx").Append(Tw(t.Position));
            }
        // Paragraph shading refers to a colour-table entry through \cbpat.
        if (f.Shading is { } shade) sb.Append(@"\cbpat").Append(colorIndex(shade));
        if (f.PageBreakBefore) sb.Append(@"\page");
        // List paragraphs get their indent from the list level rather than from the style. These
        // \li/\fi words come after the ones above, so they are the values in effect.
        if (f.List != ListKind.None)
        {
            // 360 twips per level plus one, with a 360-twip hanging first line: level 0 gives
            // \li360, level 2 gives \li1080.
            int indent = 360 * (Math.Max(0, f.ListLevel) + 1);
            sb.Append(@"\li").Append(indent).Append(@"\fi-360");
            // Numbered lists always declare decimal numbering starting at 1; the number a reader
            // shows comes from the \pntext label written next.
            sb.Append(f.List == ListKind.Bullet ? @"{\*\pn\pnlvlblt\pnf0\pnindent0{\pntxtb\'b7}}" : @"{\*\pn\pnlvlbody\pndec\pnstart1\pnindent0{\pntxta.}}");
            // A null or empty label falls back to "1."; otherwise the laid-out label, such as
            // "3.", is escaped and followed by a tab.
            sb.Append(f.List == ListKind.Bullet ? @"{\pntext\'b7\tab}" : @"{\pntext " + Text(string.IsNullOrEmpty(label) ? "1." : label) + @"\tab}");
        }
        else sb.Append(' ');

        // A drawn (non-picture) rule opens the paragraph in the paragraph mark's font and size.
        if (p.Rule is { IsPicture: false } rule)
        {
            var noRuleStyle = doc.Styles.ResolveRun(p.StyleId).Resolve();
            // The mark's own font and size win over the paragraph style's; size is in half-points.
            sb.Append(@"\f").Append(fontIndex(p.MarkFormat.FontFamily ?? noRuleStyle.FontFamily)).Append(@"\fs").Append((int)Math.Round((p.MarkFormat.FontSize ?? noRuleStyle.FontSize) * 2)).Append(' ');
            AppendRule(sb, rule);
        }

        // Runs (and field spans); tabs → \tab.
        AppendRuns(sb, doc, p, fontIndex, colorIndex);

        // Otherwise the paragraph mark's font and size close the paragraph.
        if (p.Rule is not { IsPicture: false })
        {
            // Ends the paragraph in the mark's font and size, so the \par that follows carries
            // them.
            var markStyle = doc.Styles.ResolveRun(p.StyleId).Resolve();
            sb.Append(@"\f").Append(fontIndex(p.MarkFormat.FontFamily ?? markStyle.FontFamily)).Append(@"\fs").Append((int)Math.Round((p.MarkFormat.FontSize ?? markStyle.FontSize) * 2)).Append(' ');
        }
    }

    private static void AppendRuns(StringBuilder sb, Document doc, Paragraph p, Func<string, int> fontIndex, Func<Rgb, int> colorIndex)
    {
        // The paragraph style's resolved run is the fallback for a run's bold, italic, size and
        // family, and for its colour.
        var style = doc.Styles.ResolveRun(p.StyleId).Resolve();
        FieldSpan? open = null;
        // Bookmarks ride along as boundary events: {\*\bkmkstart name} / {\*\bkmkend name} split the text at the
        // marks' offsets.
        var marks = p.Bookmarks is { Count: > 0 } b ? b.OrderBy(m => m.Offset).ThenBy(m => m.IsStart ? 1 : 0).ToList() : null;
        // Index of the next bookmark still to write; it only moves forward.
        int markAt = 0;
        void CloseField() { if (open != null) { sb.Append("}}"); open = null; } }   // }} closes {\fldrslt…}{\field…}
        // Writes every pending mark whose offset is at or before upTo, in sorted order.
        void Marks(int upTo)
        {
            while (marks != null && markAt < marks.Count && marks[markAt].Offset <= upTo)
            {
                sb.Append(marks[markAt].IsStart ? @"{\*\bkmkstart " : @"{\*\bkmkend ").Append(Text(marks[markAt].Name)).Append('}');
                markAt++;
            }
        }
        // Character offset of the current run's start, summed from run lengths.
        int position = 0;
        foreach (var r in p.Runs)
        {
            // Marks at the run's start are written before any field group opens or closes for it.
            Marks(position);
            int runStart = position; position += r.Length;
            // Consecutive runs in the same outermost field share one field group. For runs A and B
            // in field F followed by run C outside it, the group opens before A and closes before
            // C.
            var container = r.IsFieldCode ? null : OutermostField(r.InField);  // field-code runs stay literal
            if (!ReferenceEquals(container, open))
            {
                CloseField();
                if (container != null)
                {
                    // A locked field adds \fldlock. The instruction is trimmed and escaped, then
                    // the result group stays open for the runs that follow.
                    sb.Append(@"{\field").Append(container.Locked ? @"\fldlock" : "").Append(@"{\*\fldinst ").Append(Text(container.Instruction.Trim())).Append(@"}{\fldrslt ");
                    open = container;
                }
            }
            switch (r.Kind)
            {
                case RunKind.Tab: sb.Append(@"\tab "); break;
                case RunKind.LineBreak:
                    if (r.Rule is { } rule)                                        // a rule carried by a line break
                    {
                        // The rule sits in its own group carrying the run's font and size. An
                        // image rule is written as a picture with shape type 75; otherwise a drawn
                        // rule is written.
                        sb.Append(@"{\f").Append(fontIndex(r.Format.FontFamily ?? style.FontFamily)).Append(@"\fs")
                            .Append((int)Math.Round((r.Format.FontSize ?? style.FontSize) * 2)).Append(' ');
                        if (rule.Image is { } bar) AppendPicture(sb, bar, RuleProps(rule, 75));
                        else AppendRule(sb, rule);
                        sb.Append('}');
                    }
                    else sb.Append(@"\line ");
                    break;
                case RunKind.PageBreak: sb.Append(@"\page "); break;
                case RunKind.ColumnBreak: sb.Append(@"\column "); break;
                case RunKind.Field:
                    // Page-number fields carry 1 as a placeholder result; field kinds not listed
                    // write nothing.
                    sb.Append(r.Field switch
                    {
                        FieldKind.Page => @"{\field{\*\fldinst PAGE}{\fldrslt 1}}",
                        FieldKind.NumPages => @"{\field{\*\fldinst NUMPAGES}{\fldrslt 1}}",
                        FieldKind.SectionPages => @"{\field{\*\fldinst SECTIONPAGES}{\fldrslt 1}}",
                        _ => ""
                    });
                    break;
                case RunKind.Image:
                    // When the paragraph's picture rule uses this very image object, the picture
                    // also gets the rule's shape properties.
                    if (r.Image is { } img) AppendPicture(sb, img, p.Rule is { IsPicture: true } rule2 && ReferenceEquals(rule2.Image, img) ? RuleProps(rule2, 75) : null);
                    break;
                case RunKind.FootnoteRef:
                    // The superscript reference mark, then the note body.
                    sb.Append(@"{\super\chftn}");
                    if (r.Note is { } note)
                    {
                        // \ftnalt marks an endnote. The note's paragraphs are written through
                        // AppendParagraphs with no \par after the last, and the footnote group's
                        // closing brace ends it.
                        sb.Append(@"{\footnote").Append(note.IsEndnote ? @"\ftnalt" : "").Append(' ');
                        AppendParagraphs(sb, doc, note.Paragraphs, fontIndex, colorIndex, false, false);
                        sb.Append('}');
                    }
                    break;
                default:
                    {
                        var rf = r.Format.MergedWith(null);                      // the run's own + its character style
                        // Bold, italic, size and family fall back to the paragraph style; the
                        // other properties below come only from the merged run format.
                        bool bold = r.Format.Bold ?? style.Bold;
                        bool italic = r.Format.Italic ?? style.Italic;
                        double size = r.Format.FontSize ?? style.FontSize;
                        string family = r.Format.FontFamily ?? style.FontFamily;
                        // sb2 holds the run's opening brace and formatting and is reused for every
                        // text piece written below, each piece closed with '}'.
                        var sb2 = new StringBuilder("{");
                        // A \cs number is written only when Rtf registered this style id in
                        // _csNums.
                        if (rf.CharStyle is { } psid && _csNums != null && _csNums.TryGetValue(psid, out int cs)) sb2.Append(@"\cs").Append(cs);   // a character style (only when the document has one)
                        // Size is in half-points: a 12 pt run writes \fs24.
                        sb2.Append(@"\f").Append(fontIndex(family)).Append(@"\fs").Append((int)Math.Round(size * 2));
                        if (bold) sb2.Append(@"\b");
                        if (italic) sb2.Append(@"\i");
                        if (rf.Underline == true)
                        {
                            sb2.Append(UnderlineStyles.Rtf(rf.UnderlineStyle ?? "single"));
                            if (rf.UnderlineColor is { } uc) sb2.Append(@"\ulc").Append(colorIndex(uc));
                        }
                        if (rf.Strike == true) sb2.Append(@"\strike");
                        if (rf.DoubleStrike == true) sb2.Append(@"\striked1");
                        if (rf.Hidden == true) sb2.Append(@"\v");
                        if (rf.AllCaps == true) sb2.Append(@"\caps");
                        if (rf.SmallCaps == true) sb2.Append(@"\scaps");
                        if (rf.Vertical == VerticalPosition.Superscript) sb2.Append(@"\super");
                        if (rf.Vertical == VerticalPosition.Subscript) sb2.Append(@"\sub");
                        // Pure black is the default colour and gets no \cf; a gradient run writes its first stop.
                        var gradEnd = rf.Gradient;
                        var fillCol = gradEnd != null ? gradEnd.First : rf.Color ?? style.Color;
                        // Rgb.Black is compared by equality here.
                        if (fillCol != Rgb.Black) sb2.Append(@"\cf").Append(colorIndex(fillCol));
                        if (rf.Highlight is { } hi) sb2.Append(@"\highlight").Append(colorIndex(hi));
                        sb2.Append(' ');
                        // A hyperlink becomes its own field only when no field group is open, so
                        // field groups are not nested. Inside an open field, the run is written as
                        // formatted text. The three closing braces end the run group, \fldrslt and
                        // \field.
                        if (rf.Hyperlink is { Length: > 0 } url && open == null)
                        {
                            // A real field: {\field{\*\fldinst HYPERLINK "x"}{\fldrslt …}} loads as a hyperlink.
                            sb.Append(@"{\field{\*\fldinst HYPERLINK """).Append(Text(url)).Append(@"""}{\fldrslt ").Append(sb2).Append(Text(r.Text)).Append(@"}}}");
                        }
                        else if (marks is { } && markAt < marks.Count && marks[markAt].Offset < position)
                        {
                            int i = 0;                                               // text split at the marks' offsets
                            while (markAt < marks.Count && marks[markAt].Offset < position)
                            {
                                // Clamping keeps the cut within [i, text length], so a mark offset
                                // beyond the text never slices past its end.
                                int k = Math.Clamp(marks[markAt].Offset - runStart, i, r.Text.Length);
                                if (k > i) sb.Append(sb2).Append(Text(r.Text[i..k])).Append('}');
                                // Marks writes this mark and any others at the same offset, so the
                                // loop always advances.
                                i = k; Marks(marks[markAt].Offset);
                            }
                            if (i < r.Text.Length) sb.Append(sb2).Append(Text(r.Text[i..])).Append('}');
                        }
                        else sb.Append(sb2).Append(Text(r.Text)).Append('}');
                        break;
                    }
            }
        }
        // Closes a field group still open when the paragraph's runs end.
        CloseField();
        Marks(int.MaxValue);                                                         // paragraph-end bookmarks
    }

    /// <summary>A table as \trowd rows with \cellx positions in twips, single-line cell borders and cell shading.</summary>
    private static void AppendTable(StringBuilder sb, Document doc, Table table, Func<string, int> fontIndex, Func<Rgb, int> colorIndex)
    {
        // Each row is written as its own \trowd definition, so rows can differ in cell count and
        // width.
        foreach (var row in table.Rows)
        {
            // x accumulates cell right edges from the table indent. gridCol advances by each
            // cell's span (at least 1), so cells find their grid columns. Example: indent 0, grid
            // [100, 200, 150], cells spanning 1 and 2 give edges 100 and 450 pt, i.e. \cellx2000
            // and \cellx9000.
            double x = table.Indent;
            var xs = new List<double>();
            int gridCol = 0;
            foreach (var cell in row.Cells) { x += CellWidth(table, cell, gridCol); gridCol += Math.Max(1, cell.GridSpan); xs.Add(x); }
            // The left cell margin becomes \trgaph and the table indent becomes \trleft, both in
            // twips.
            sb.Append(@"\trowd").Append(@"\trgaph").Append(Tw(table.CellMarginLeft)).Append(@"\trleft").Append(Tw(table.Indent));
            // \trhdr — the repeat-as-header flag.
            if (row.IsHeader) sb.Append(@"\trhdr");
            for (int i = 0; i < row.Cells.Count; i++)
            {
                var cell = row.Cells[i];
                // Every cell gets four single borders 10 twips (0.5 pt) wide.
                sb.Append(@"\clbrdrt\brdrs\brdrw10\clbrdrl\brdrs\brdrw10\clbrdrb\brdrs\brdrw10\clbrdrr\brdrs\brdrw10");
                if (cell.Shading is { } shade) sb.Append(@"\clcbpat").Append(colorIndex(shade));
                // \cellx is the cell's right edge, not its width.
                sb.Append(@"\cellx").Append(Tw(xs[i]));
            }
            sb.Append('\n');
            foreach (var cell in row.Cells)
            {
                // A cell's paragraphs are in-cell paragraphs (\intbl).
                for (int i = 0; i < cell.Paragraphs.Count; i++)
                {
                    // Cell paragraphs carry \intbl and get \par between them but not after the
                    // last, which \cell ends; an empty cell writes only \cell.
                    AppendParagraph(sb, doc, cell.Paragraphs[i], fontIndex, colorIndex, true, Layout.Paginator.LabelOf(doc, cell.Paragraphs, i));
                    if (i < cell.Paragraphs.Count - 1) sb.Append("\\par\n");
                }
                sb.Append(@"\cell").Append('\n');
            }
            sb.Append(@"\row").Append('\n');
        }
        // Resets paragraph properties so what follows is outside the table.
        sb.Append(@"\pard\plain ");
    }

    /// <summary>A cell's width: its grid columns when the table has a grid, else its declared width, else an even share of the table's width.</summary>
    private static double CellWidth(Table table, TableCell cell, int index)
    {
        // With a grid, the width is the sum of the spanned grid columns, clipped at the grid's
        // end; if that sum is 0, the declared width is tried next.
        if (table.GridColumns is { Count: > 0 } grid)
        {
            double grided = 0;
            for (int g = index; g < index + Math.Max(1, cell.GridSpan) && g < grid.Count; g++) grided += grid[g];
            if (grided > 0) return grided;
        }
        if (cell.WidthPt is { } w && w > 0) return w;
        // The even share divides the grid total, or 468 pt, by the widest row's cell count. With
        // no grid, four cells and span 1, each cell gets 468 / 4 = 117 pt; a span of 2 doubles it.
        int columns = Math.Max(1, table.Rows.Count > 0 ? table.Rows.Max(r => r.Cells.Count) : 1);
        return (table.GridColumns is { Count: > 0 } g0 ? g0.Sum() : 468) / columns * Math.Max(1, cell.GridSpan);
    }

    /// <summary>A horizontal rule as a 1×1 solid PNG stretched to the rule's size, with its shape properties in
    /// {\*\picprop}; a rule without a fill is grey.</summary>
    private static void AppendRule(StringBuilder sb, HorizontalRule rule)
    {
        // A rule without a fill gets the grey Rgb(160, 160, 160).
        var fill = rule.Fill ?? new Rgb(160, 160, 160);
        byte[] png;
        // One pixel of the fill colour, PNG-encoded, then stretched by the goal size below.
        using var bmp = new SKBitmap(1, 1, false);
        bmp.SetPixel(0, 0, new SKColor(fill.R, fill.G, fill.B));
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        png = data.ToArray();
        // A width of 0 or less falls back to 468 pt, the same default RuleProps uses.
        double width = rule.Width > 0 ? rule.Width : 468;
        // Natural size is 1 × 1; goal size is the rule's size in twips, so 468 pt × 1 pt gives
        // \picwgoal9360\pichgoal20. The shape properties use type 1.
        sb.Append(@"{\pict").Append(RuleProps(rule, 1)).Append(@"\picscalex100\picscaley100\picw1\pich1\picwgoal").Append(Tw(width)).Append(@"\pichgoal").Append(Tw(rule.Height)).Append(@"\pngblip").Append('\n');
        // The PNG bytes are written as one unbroken hex run.
        foreach (var b in png) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        sb.Append('}');
    }

    /// <summary>The {\*\picprop} shape properties of a rule picture: shape type, fill, alignment, percentage width and size.</summary>
    private static string RuleProps(HorizontalRule rule, int shapeType)
    {
        // Each property is written as {\sp{\sn name}{\sv value}}, with values formatted in the
        // invariant culture.
        var sb = new StringBuilder(@"{\*\picprop");
        void Sp(string name, long value) => sb.Append(@"{\sp{\sn ").Append(name).Append(@"}{\sv ").Append(value.ToString(CultureInfo.InvariantCulture)).Append(@"}}");
        Sp("shapeType", shapeType);
        // fillColor packs R | G << 8 | B << 16, so (255, 0, 0) gives 255 and (0, 0, 255) gives
        // 16711680. Fill, fLine and fStandardHR are written only for shape type 1, not for picture
        // rules (75).
        if (shapeType == 1 && rule.Fill is { } fill) Sp("fillColor", fill.R | ((long)fill.G << 8) | ((long)fill.B << 16));
        if (shapeType == 1) Sp("fLine", 0);
        if (rule.Percent is { } pct) Sp("pctHR", pct);
        // Left alignment writes no alignHR.
        if (rule.Align == Alignment.Center) Sp("alignHR", 1);
        else if (rule.Align == Alignment.Right) Sp("alignHR", 2);
        // Height and width are given in twips, again with 468 pt as the width when none is set.
        Sp("dxHeightHR", (long)Math.Round(rule.Height * 20));
        Sp("dxWidthHR", (long)Math.Round((rule.Width > 0 ? rule.Width : 468) * 20));
        if (shapeType == 1) Sp("fStandardHR", 1);
        if (rule.NoShade) Sp("fNoshadeHR", 1);
        Sp("fHorizRule", 1);
        Sp("fLayoutInCell", 1);
        sb.Append('}');
        return sb.ToString();
    }

    private static void AppendPicture(StringBuilder sb, ImageData img, string? shapeProps = null)
    {
        // Any content type other than JPEG is tagged \pngblip.
        string blip = img.ContentType switch
        {
            "image/jpeg" => "\\jpegblip",
            "image/png" => "\\pngblip",
            _ => "\\pngblip"
        };
        var (pw, ph) = img.PixelSize();
        sb.Append(@"{\pict");
        if (shapeProps != null) sb.Append(shapeProps);
        sb.Append(blip);
        // Natural pixel size is written only when PixelSize reports a positive width.
        if (pw > 0) sb.Append(@"\picw").Append(pw).Append(@"\pich").Append(ph);
        // The goal size is the image's point size, or pixels × 0.75 when none is set: 200 px gives
        // 150 pt, i.e. 3000 twips.
        sb.Append(@"\picwgoal").Append(Tw(img.WidthPt > 0 ? img.WidthPt : pw * 0.75)).Append(@"\pichgoal").Append(Tw(img.HeightPt > 0 ? img.HeightPt : ph * 0.75)).Append('\n');
        // Capacity covers two hex digits per byte plus one newline per 64 bytes.
        var hex = new StringBuilder(img.Bytes.Length * 2 + img.Bytes.Length / 64);
        for (int i = 0; i < img.Bytes.Length; i++)
        {
            hex.Append(img.Bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            if ((i + 1) % 64 == 0) hex.Append('\n');                        // 128 hex digits per line
        }
        sb.Append(hex).Append("}\n");
    }

    /// <summary>
    /// Points to twips: 12.5 pt gives 250 and 0.7 pt gives 14.
    /// </summary>
    private static int Tw(double points) => (int)Math.Round(points * 20);

    /// <summary>
    /// Case-insensitive substring checks in a fixed order: a name containing "mono" is \fmodern
    /// even if a later check would also match. Names matching none of the words are \froman.
    /// </summary>
    private static string Family(string name)
    {
        string l = name.ToLowerInvariant();
        if (l.Contains("mono") || l.Contains("courier") || l.Contains("consolas")) return @"\fmodern";
        if (l.Contains("arial") || l.Contains("helvetica") || l.Contains("calibri") || l.Contains("verdana") || l.Contains("gothic")) return @"\fswiss";
        if (l.Contains("script")) return @"\fscript";
        return @"\froman";
    }

    /// <summary>
    /// Used for font-table names; each UTF-16 unit of 128 or above becomes one '?'.
    /// </summary>
    private static string Ascii(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) sb.Append(c < 128 ? c : '?');
        return sb.ToString();
    }

    /// <summary>RTF text escape: backslash, braces, tabs, newlines, and non-ASCII as \uN?.</summary>
    private static string Text(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '{': sb.Append(@"\{"); break;
                case '}': sb.Append(@"\}"); break;
                case '\t': sb.Append(@"\tab "); break;
                case '\n': sb.Append(@"\line "); break;
                default:
                    if (c < 128) sb.Append(c);
                    else sb.Append(@"\u").Append((short)c).Append('?');
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Nested field spans write flat — the outermost container is the one written.</summary>
    internal static FieldSpan? OutermostField(FieldSpan? x) { var p = x?.Parent; while (p != null) { x = p; p = x.Parent; } return x; }
}
