using System.Globalization;
using System.Net;
using System.Text;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Io.Html;

/// <summary>
/// Writes the best version of a document for HTML: real headings, lists, tables,
/// emphasis, alignment, hyperlinks and pictures, all carried as inline styles and
/// data: URIs so the file is self-contained. Sections are not page boxes in HTML,
/// so columns and exact margins are the one thing that does not survive.
/// </summary>
public static class HtmlWriter
{
    [ThreadStatic] static PictureSet? Pictures;

    public static void Write(Document doc, string path, PicturePolicy? pictures = null)
    {
        // The picture policy must be in place before Html runs, because every Img call goes
        // through it. When Html is called on its own, Pictures is null and pictures are written as
        // given.
        Pictures = new PictureSet(pictures ?? PicturePolicy.Keep);
        try
        {
            // Nested tables are flattened first because the table code below writes each cell only
            // as inline text. The file is written without a byte order mark, and its charset is
            // declared in the head.
            File.WriteAllText(path, Html(doc.WithNestedTablesFlattened()), new UTF8Encoding(false));
            // Picture notes are collected only after the whole page is built, since every picture
            // has been prepared by then.
            foreach (var c in Pictures.Notes()) ConversionNotes.Add(c);
        }
        finally { Pictures = null; }
    }

    /// <summary>A document as one HTML string - the same conversion <see cref="Write"/> runs.</summary>
    public static string Html(Document doc)
    {
        // Notes are numbered before the index is built, so each mark's text is settled before it
        // is written.
        doc.NumberNotes();
        // Every note gets the number its mark and its body link by, in the order
        // the document gives them.
        NoteIndex = new(ReferenceEqualityComparer.Instance);
        // Gradients must be indexed before Css runs, because the stylesheet's gradient rules are
        // built from this table. Moving this line below the stylesheet append would leave
        // Gradients stale or null there.
        Gradients = GradientCss.Index(doc);
        // Notes from NotesInOrder(false) take the lower numbers. For example, three of those and
        // then two others are numbered 1 to 3, then 4 to 5.
        foreach (var note in doc.NotesInOrder(false).Concat(doc.NotesInOrder(true)))
            NoteIndex[note] = NoteIndex.Count + 1;
        CurrentNote = null;

        var sb = new StringBuilder();
        // A missing or blank document language is written as "en".
        var lang = string.IsNullOrWhiteSpace(doc.Info.Language) ? "en" : doc.Info.Language;
        var title = doc.DisplayTitle();

        sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(Esc(lang)).Append("\">\n<head>\n");
        sb.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<title>").Append(Esc(title)).Append("</title>\n");
        if (doc.Info.Author is { Length: > 0 } a) sb.Append("<meta name=\"author\" content=\"").Append(Esc(a)).Append("\">\n");
        if (doc.Info.Subject is { Length: > 0 } s) sb.Append("<meta name=\"description\" content=\"").Append(Esc(s)).Append("\">\n");
        sb.Append("<meta name=\"generator\" content=\"TorsaLio\">\n");
        // The note styles are added only when at least one note is numbered.
        sb.Append("<style>\n").Append(Css(doc)).Append(CharStyleCss(doc)).Append(NoteIndex.Count > 0 ? NoteCss : "").Append("</style>\n</head>\n<body>\n");

        // The document opens on its first section's header band, as it does on a
        // printed page. Header and footer are folded away after the body.
        var first = doc.Sections().FirstOrDefault().props ?? doc.FinalSection;
        // Only the first section's default header and footer are written. When there are no
        // sections, FinalSection supplies them.
        AppendBand(sb, doc, first.Header.Default, "header");
        AppendBlocks(sb, doc, doc.Paragraphs);
        AppendNotes(sb, doc);
        AppendBand(sb, doc, first.Footer.Default, "footer");

        sb.Append("</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// The notes themselves, gathered where HTML puts them: at the bottom, each with
    /// a link back to the mark that called it. Endnotes and footnotes both land here;
    /// keeping them apart would cost the reader something HTML has no way to show anyway.
    /// </summary>
    static void AppendNotes(StringBuilder sb, Document doc)
    {
        if (NoteIndex is not { Count: > 0 }) return;
        sb.Append("<section class=\"footnotes\" role=\"doc-endnotes\">\n");
        // Notes are written in number order, matching the fnN ids the reference links point to.
        foreach (var (note, n) in NoteIndex.OrderBy(k => k.Value))
        {
            sb.Append("<aside class=\"footnote\" id=\"fn").Append(n)
              .Append("\" role=\"doc-footnote\">\n");
            // While a note's body is written, a reference run with no note of its own is that
            // note's mark and links back up to its caller.
            CurrentNote = note;
            foreach (var p in note.Paragraphs)
                sb.Append("<p>").Append(Inline(doc, p)).Append("</p>\n");
            // Cleared so that marks in later body text are not treated as backlinks.
            CurrentNote = null;
            sb.Append("</aside>\n");
        }
        sb.Append("</section>\n");
    }

    static void AppendBand(StringBuilder sb, Document doc, List<Paragraph>? band, string tag)
    {
        if (band is null || band.Count == 0) return;
        sb.Append('<').Append(tag).Append(" class=\"running\">\n");
        foreach (var p in band) sb.Append("<p>").Append(Inline(doc, p)).Append("</p>\n");
        sb.Append("</").Append(tag).Append(">\n");
    }

    static void AppendBlocks(StringBuilder sb, Document doc, List<Paragraph> paragraphs)
    {
        var stack = new List<(ListKind Kind, int Level)>();
        // A drop cap leads the paragraph it opens: it is emitted with the first
        // text that follows it.
        var cap = "";
        void CloseTo(int depth)
        {
            while (stack.Count > depth)
            {
                sb.Append(stack![^1].Kind == ListKind.Bullet ? "</ul>\n" : "</ol>\n");
                stack.RemoveAt(stack.Count - 1);
            }
        }

        // The paragraph's own text, carrying a pending drop cap with it. Every
        // branch that writes text uses this, so no construct can drop the cap.
        string In(Paragraph q)
        {
            var b = Inline(doc, q);
            // The pending cap is spent by the first text written through In and then cleared, so
            // it leads exactly one paragraph. Table cells, text boxes and contents entries use
            // Inline directly, so the cap passes over them.
            if (cap.Length > 0) { b = cap + b; cap = ""; }
            return b;
        }

        foreach (var p in paragraphs)
        {
            var f = doc.ResolvedParagraphFormat(p).Resolve();
            var level = HeadingLevel(doc, p);
            var style = p.StyleId ?? "";
            var pb = f.PageBreakBefore || p.IsPageBreak;
            var brk = pb ? " class=\"pb\"" : "";

            if (f.List != ListKind.None)
            {
                // A negative list level counts as level 0, so the list depth is at least 1.
                var depth = Math.Max(0, f.ListLevel) + 1;
                // A new kind of list at this depth starts its own stack; numbering restarts where
                // XHTML wants it to. A deeper list of another kind only closes, below.
                if (stack.Count >= depth && stack![depth - 1].Kind != f.List)
                    CloseTo(depth - 1);
                // Closes only lists deeper than this item. For example, with three lists open and
                // an item at level 0 (depth 1), the two inner lists close and the outer one stays,
                // so its numbering continues.
                CloseTo(Math.Min(stack.Count, depth));
                // Each missing level is opened with this paragraph's kind and number format. A
                // jump from depth 1 to depth 3 opens two lists at once.
                while (stack.Count < depth)
                {
                    sb.Append(f.List == ListKind.Bullet ? "<ul>\n" : "<ol" + OlType(f.ListNumberFormat) + ">\n");
                    stack.Add((f.List, stack.Count));
                }
                sb.Append("<li>").Append(In(p)).Append("</li>\n");
                continue;
            }
            // Any paragraph that is not a list item closes every open list. A list broken by one
            // ordinary paragraph therefore starts a new list, and its numbering starts again.
            CloseTo(0);

            // A drop cap is a leading style on the paragraph it belongs to: in a
            // browser the enlarged ascent is the one drawn cap at the top left.
            if (p.Frame is { IsDropCap: true } dc)
            {
                // A cap spanning n lines gets a size in em. With n = 3 the value is (2 × 1.4 +
                // 0.72) / 0.68 = 5.18; with n = 1 it is 1.06. A line count of zero or less is
                // treated as 1.
                var n = Math.Max(1, dc.Lines);
                var em = ((n - 1) * 1.4 + 0.72) / 0.68;
                cap = FormattableString.Invariant($"<span class=\"dropcap\" style=\"font-size:{em:0.00}em\">{Inline(doc, p)}</span>");
                // The drop-cap paragraph writes nothing in its own place; its whole text becomes
                // the cap held for the next paragraph.
                continue;
            }

            // A picture or text box anchored here floats at the head of its
            // paragraph.
            foreach (var fl in p.Frames)
                if (fl.Kind == FrameKind.Picture && fl.Image is { } fimg) sb.Append("<figure class=\"float\">").Append(Img(fimg)).Append("</figure>\n");
                else if (fl.Kind == FrameKind.TextBox)
                {
                    sb.Append("<aside class=\"textbox\">");
                    foreach (var q in fl.Paragraphs) sb.Append("<p>").Append(Inline(doc, q)).Append("</p>");
                    sb.Append("</aside>\n");
                }

            // A table rides on the paragraph that opens it, drawn above that text.
            if (p.TableBefore is { } t)
            {
                sb.Append("<table").Append(brk).Append(">\n");
                // The page break is carried by the table, which comes first. It is cleared here so
                // the paragraph's own text does not break a second time.
                pb = false; brk = "";
                foreach (var row in t.Rows)
                {
                    sb.Append("<tr>");
                    foreach (var c in row.Cells)
                    {
                        var tag = row.IsHeader ? "th" : "td";
                        var cellBg = c.Shading is { } cb ? " style=\"background:#" + cb.ToHex() + "\"" : "";
                        var span = c.GridSpan > 1 ? $" colspan=\"{c.GridSpan}\"" : "";
                        sb.Append('<').Append(tag).Append(span).Append(cellBg).Append('>');
                        for (var k = 0; k < c.Paragraphs.Count; k++)
                        {
                            if (k > 0) sb.Append("<br>");
                            sb.Append(Inline(doc, c.Paragraphs[k]));
                        }
                        sb.Append("</").Append(tag).Append('>');
                    }
                    sb.Append("</tr>\n");
                }
                sb.Append("</table>\n");
            }

            // A contents field opens as an ordinary list of its entries: in HTML they
            // are nothing but blocks with names, so nothing is lost here.
            if (p.TocField is { Generated.Count: > 0 } toc)
            {
                sb.Append("<nav class=\"toc\">\n");
                foreach (var e in toc.Generated)
                    sb.Append("<p class=\"tocentry\">").Append(Inline(doc, e)).Append("</p>\n");
                sb.Append("</nav>\n");
                // A contents field with entries replaces the paragraph's own text. One with no
                // generated entries falls through and is written as an ordinary paragraph.
                continue;
            }

            // A break paragraph holding at most one character, the break itself, becomes an empty
            // marker. A longer one is written as text with the pb class.
            if (p.IsPageBreak && p.Length <= 1)
            {
                sb.Append("<div class=\"pb\"></div>\n");
                continue;
            }

            // An empty paragraph with a picture rule is not drawn as hr; it is written as a blank
            // spacer.
            if (p.Length == 0 && p.Rule is { IsPicture: false })
            {
                sb.Append("<hr/>\n");
                continue;
            }

            // Empty paragraphs are kept as fixed-height spacers. An empty heading keeps its level,
            // so the page's outline still counts it.
            if (p.Length == 0)
            {
                if (level is >= 1 and <= 6)
                    sb.Append("<h").Append(level).Append(" class=\"blank").Append(pb ? " pb" : "").Append("\"></h").Append(level).Append(">\n");
                else if (level >= 7)
                    sb.Append("<p class=\"h").Append(level).Append(" blank").Append(pb ? " pb" : "").Append("\" role=\"heading\" aria-level=\"").Append(level).Append("\"></p>\n");
                else
                    sb.Append("<p class=\"blank").Append(pb ? " pb" : "").Append("\"></p>\n");
                continue;
            }

            var bg = f.Shading is { } pb2 ? " style=\"background:#" + pb2.ToHex() + "\"" : "";
            if (level is >= 1 and <= 6)
                sb.Append("<h").Append(level).Append(brk).Append(bg).Append('>').Append(In(p)).Append("</h").Append(level).Append(">\n");
            else if (level >= 7)
                sb.Append("<p class=\"h").Append(level).Append(pb ? " pb" : "").Append("\" role=\"heading\" aria-level=\"").Append(level).Append("\">").Append(In(p)).Append("</p>\n");
            else if (p.IsSceneBreak)
                sb.Append("<div class=\"scene").Append(pb ? " pb" : "").Append("\" role=\"separator\">").Append(In(p)).Append("</div>\n");
            else if (style.Equals("Title", StringComparison.OrdinalIgnoreCase))
                sb.Append("<p class=\"title").Append(pb ? " pb" : "").Append("\">").Append(In(p)).Append("</p>\n");
            else if (style.Equals("Subtitle", StringComparison.OrdinalIgnoreCase))
                sb.Append("<p class=\"subtitle").Append(pb ? " pb" : "").Append("\">").Append(In(p)).Append("</p>\n");
            else if (style.Equals("Quote", StringComparison.OrdinalIgnoreCase))
                sb.Append("<blockquote").Append(brk).Append(bg).Append("><p>").Append(In(p)).Append("</p></blockquote>\n");
            else if (style.Equals("Code", StringComparison.OrdinalIgnoreCase))
                sb.Append("<pre").Append(brk).Append(bg).Append('>').Append(In(p)).Append("</pre>\n");
            else
            {
                var align = f.Alignment switch
                {
                    Alignment.Center => "center",
                    Alignment.Right => "right",
                    Alignment.Justify => "justify",
                    _ => "",
                };
                // Trim removes the leading space when there is no alignment class, so a bare break
                // gives class="pb".
                if (pb) align = (align + " pb").Trim();
                sb.Append("<p").Append(align.Length > 0 ? " class=\"" + align + "\"" : "").Append(bg).Append('>').Append(In(p)).Append("</p>\n");
            }
        }
        // Lists still open after the last paragraph are closed here.
        CloseTo(0);
    }

    /// <summary>
    /// The line a horizontal rule draws with: a block as wide as the rule asks
    /// (the full width when it names none), its height the rule's, aligned as the
    /// rule is and filled with the rule's colour or a mid grey.
    /// </summary>
    internal static string RuleSpan(HorizontalRule rule)
    {
        var inv = CultureInfo.InvariantCulture;
        var width = rule.Percent switch
        {
            null => "100%",
            0 => rule.Width.ToString("0.##", inv) + "pt",
            { } pc => (pc / 10.0).ToString("0.#", inv) + "%",
        };
        var align = rule.Align switch
        {
            Alignment.Center => "margin:2.5pt auto",
            Alignment.Right => "margin:2.5pt 0 2.5pt auto",
            _ => "margin:2.5pt 0",
        };
        var col = rule.Fill ?? new Rgb(160, 160, 160);
        return $"<span role=\"separator\" style=\"display:block;height:{rule.Height.ToString("0.##", inv)}pt;" +
               $"width:{width};max-width:100%;{align};background:#{col.ToHex().ToLowerInvariant()}\"></span>";
    }

    static string Img(ImageData img)
    {
        // Everything drawn in a document goes through the policy first. With Keep
        // this hands back the bytes it was given; a reduced or removed picture becomes
        // the one every pocket reader can show, and its report line is collected
        // per-thread so two documents being written at once cannot tangle.
        var shown = Pictures?.Prepare(img, img.WidthPt, img.HeightPt) ?? img;
        // The data URI's type and bytes come from the prepared picture, which may differ from the
        // one passed in.
        var src = $"data:{shown.ContentType};base64," + Convert.ToBase64String(shown.Bytes);
        // Width is converted from points to CSS pixels at 96 per 72. For example, 144pt becomes
        // 192px. It is taken from the original picture, so a reduced one is shown at the same
        // size.
        var w = img.WidthPt > 0 ? $" width=\"{Math.Round(img.WidthPt * 96.0 / 72.0)}\"" : "";
        return $"<img src=\"{src}\"{w} alt=\"{Esc(img.Description)}\"{(img.Decorative ? " role=\"presentation\"" : "")}>";
    }

    static string OlType(NumberFormat f) => f switch
    {
        NumberFormat.UpperLetter => " type=\"A\"",
        NumberFormat.LowerLetter => " type=\"a\"",
        NumberFormat.UpperRoman => " type=\"I\"",
        NumberFormat.LowerRoman => " type=\"i\"",
        NumberFormat.None => " style=\"list-style-type: none\"",
        NumberFormat.DecimalZero => " style=\"list-style-type: decimal-leading-zero\"",
        // Ordinal numbering and the word formats have no counter style, so the
        // running number is drawn instead. That would be read back as a real
        // numbered list, so the loss is said.
        NumberFormat.Ordinal or NumberFormat.CardinalText or NumberFormat.OrdinalText => Lost(),
        _ => "",
    };

    static string Lost()
    {
        // Called once for each list opened with one of these formats.
        ConversionNotes.Add(L.T("a list counted in words or ordinals came out in plain digits — HTML and CSS have no counting style for those"));
        return "";
    }

    static string Inline(Document doc, Paragraph p)
    {
        var sb = new StringBuilder();
        var pf = doc.Styles.ResolveRun(p.StyleId).Resolve();

        foreach (var run in p.Runs)
        {
            switch (run.Kind)
            {
                case RunKind.Tab: sb.Append("<span class=\"tab\"></span>"); continue;
                case RunKind.LineBreak:
                    if (run.Rule is { } br) { sb.Append(br.Image is { } rimg ? "<br>" + Img(rimg) + "<br>" : RuleSpan(br)); continue; }
                    sb.Append(run.BreakClear switch
                    {
                        "all" => "<br style=\"clear:both\">",
                        "left" or "right" => "<br style=\"clear:" + run.BreakClear + "\">",
                        _ => "<br>",
                    });
                    continue;
                case RunKind.Image:
                    if (run.Image is { } img) sb.Append(Img(img));
                    continue;
                case RunKind.FootnoteRef:
                    // This note: a link its own reader can follow. A note this
                    // pass has no number for writes nothing.
                    if (run.Note is { } n && NoteIndex is { } notes && notes.TryGetValue(n, out var k))
                        sb.Append("<a class=\"noteref\" id=\"fnref").Append(k).Append("\" href=\"#fn").Append(k)
                          .Append("\" role=\"doc-noteref\"><sup>").Append(Esc(n.Mark)).Append("</sup></a>");
                    else if (run.Note is not null) { }
                    // A note's own mark links back up to the one that called it.
                    else if (CurrentNote is { } here && NoteIndex is { } index && index.TryGetValue(here, out var h))
                        sb.Append("<a class=\"notemark\" href=\"#fnref").Append(h)
                          .Append("\" role=\"doc-backlink\">").Append(Esc(here.Mark)).Append("</a>");
                    continue;
                case RunKind.PageBreak:
                    // Handled at paragraph level.
                    continue;
                case RunKind.Field:
                    continue;
                case RunKind.ColumnBreak:
                    continue;
            }

            var f = run.Format;
            var text = Esc(run.Text);
            // HTML collapses runs of spaces unless preserved; mark these runs as
            // literal so the source we re-emit keeps them byte for byte.
            var literal = NeedsSpacePreserved(run.Text);

            // Opening tags are appended and closing tags are inserted at the front, so the tags
            // always close in the reverse of the order they opened.
            var pre = new StringBuilder();
            var post = new StringBuilder();
            // Bold and italic already given by the paragraph's style are not wrapped again.
            if (f.Bold == true && !pf.Bold) { pre.Append("<strong>"); post.Insert(0, "</strong>"); }
            if (f.Italic == true && !pf.Italic) { pre.Append("<em>"); post.Insert(0, "</em>"); }
            if (f.Underline == true)
            {
                // The double bar and the wave are drawn with it; a single is the bar.
                var bar = UnderlineStyles.Css(f.UnderlineStyle ?? "single", f.UnderlineColor);
                // A style that UnderlineStyles turns into no CSS falls back to a plain underline.
                if (bar.Length == 0) { pre.Append("<u>"); post.Insert(0, "</u>"); }
                else { pre.Append("<span style=\"" + bar + "\">"); post.Insert(0, "</span>"); }
            }
            if (f.Strike == true) { pre.Append("<s>"); post.Insert(0, "</s>"); }
            // A double strike has no HTML of its own either: two bars through the text.
            if (f.DoubleStrike == true)
            {
                pre.Append("<span style=\"text-decoration:line-through;text-decoration-style:double\">");
                post.Insert(0, "</span>");
            }
            if (f.Vertical == VerticalPosition.Superscript) { pre.Append("<sup>"); post.Insert(0, "</sup>"); }
            if (f.Vertical == VerticalPosition.Subscript) { pre.Append("<sub>"); post.Insert(0, "</sub>"); }

            var extra = new StringBuilder();
            // A gradient is drawn by its class; its first colour stands in as the
            // plain colour, and the run's own colour is not written.
            var clsAttr = "";
            if (f.Gradient is { } grad && Gradients is not null && Gradients.TryGetValue(grad, out var cls))
            {
                // The fallback first, then the class: where the class cannot apply
                // (an editor or extraction that drops <style>) the colour still is.
                clsAttr = $" class=\"swg{cls}\"";
                extra.Append("color:#").Append(grad.First.ToHex()).Append(';');
            }
            else if (f.Color is Rgb color && color != Rgb.Black)
                extra.Append("color:#").Append(color.ToHex()).Append(';');
            if (f.Highlight is Rgb hl) extra.Append("background:#").Append(hl.ToHex()).Append(';');
            // The name is escaped twice: once as a CSS string, then for HTML, because it sits
            // inside a double-quoted style attribute. The stylesheet rule for character styles
            // needs only the CSS escape.
            if (f.FontFamily is { Length: > 0 } ff && !ff.Equals(pf.FontFamily, StringComparison.OrdinalIgnoreCase))
                extra.Append("font-family:'").Append(Esc(CssString(ff))).Append("';");
            if (f.FontSize is { } size && Math.Abs(size - pf.FontSize) > 0.01)
                extra.Append("font-size:").Append(size.ToString("0.##", CultureInfo.InvariantCulture)).Append("pt;");
            // Caps and small caps fall back to the paragraph style's setting, and caps wins when
            // both are set.
            if (f.AllCaps ?? pf.AllCaps) extra.Append("text-transform:uppercase;");
            else if (f.SmallCaps ?? pf.SmallCaps) extra.Append("font-variant:small-caps;");
            // Runs of spaces and tabs are kept as written.
            if (literal) extra.Append("white-space:pre-wrap;");

            // A passage in another language than the document's carries its own
            // lang, so a spell checker reads it as that language.
            var declared = f.Language is { Length: > 0 } lg && !lg.Equals(doc.Info.Language, StringComparison.OrdinalIgnoreCase)
                ? lg : null;
            // A span is written only when there is a class, a style or a language to carry.
            if (extra.Length > 0 || clsAttr.Length > 0 || declared is not null)
            {
                pre.Append("<span").Append(clsAttr);
                if (declared is not null) pre.Append(" lang=\"").Append(Esc(declared)).Append('"');
                if (extra.Length > 0) pre.Append(" style=\"").Append(extra).Append('"');
                pre.Append('>');
                post.Insert(0, "</span>");
            }

            // A character style's whole look is one class, written once in the
            // stylesheet - so the writer's edit to the style is what every run says.
            var cs = CharStyleClass(doc, f);
            // The character-style class wraps the run's own span, and the link wraps both. So a
            // run's own look, written innermost, overrides its style's class.
            if (cs is not null) { pre.Insert(0, "<span class=\"" + cs + "\">"); post.Append("</span>"); }

            // A link whose scheme runs script is left out; its text is still written, without an
            // anchor.
            if (f.Hyperlink is { Length: > 0 } href && !IsScriptLink(href))
            {
                pre.Insert(0, "<a href=\"" + Esc(href) + "\">");
                post.Append("</a>");
            }

            // The run's text, already escaped.
            sb.Append(pre).Append(text).Append(post);
        }
        return sb.ToString();
    }

    // The numbers of the notes this pass writes, the gradients' classes, and the
    // note whose body is being written. Set while a document is being written;
    // thread-local so documents written at once on different threads do not mix.
    [ThreadStatic] static Dictionary<Footnote, int>? NoteIndex;
    [ThreadStatic] static Dictionary<TextGradient, int>? Gradients;
    [ThreadStatic] static Footnote? CurrentNote;

    const string NoteCss = ".footnotes{margin-top:2em;padding-top:.6em;border-top:1px solid #999;font-size:.88em}\n" +
        ".footnotes p{margin:.2em 0}\n" + ".notemark{margin-right:.3em}\n";

    /// <summary>
    /// The class a character style is written under, or nothing for one with a
    /// look of no kind to write. The name is turned into letters and digits, the
    /// only thing a CSS class may safely be made of.
    /// </summary>
    internal static string? CharStyleClass(Document doc, RunFormat f)
    {
        if (f.CharStyle is not { } cs) return null;
        if (doc.Styles.Get(cs) is not { Kind: StyleKind.Character }) return null;
        // Only letters and digits of the name are kept. For example, "Book Title" becomes
        // "cs-BookTitle".
        return "cs-" + new string(cs.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// One stylesheet rule for each character style the document's runs use,
    /// giving that style's look.
    /// </summary>
    internal static string CharStyleCss(Document doc)
    {
        // Style names are compared without regard to case, so one rule is written per style
        // however its runs spell the name.
        var used = doc.AllParagraphs().SelectMany(p => p.Runs)
            .Select(r => r.Format.CharStyle).Where(c => c is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        foreach (var id in used)
        {
            var style = doc.Styles.Get(id);
            // Only character styles get a rule, matching CharStyleClass, which names no class for
            // any other kind.
            if (style is not { Kind: StyleKind.Character }) continue;
            var look = doc.Styles.CharLook(style.Id);
            var css = new StringBuilder();
            if (look.FontFamily is { Length: > 0 } ff) css.Append("font-family:'").Append(CssString(ff)).Append("';");
            if (look.FontSize is { } size) css.Append("font-size:").Append(size.ToString("0.##", inv)).Append("pt;");
            if (look.Bold is { } b) css.Append("font-weight:").Append(b ? "bold" : "normal").Append(';');
            if (look.Italic is { } i) css.Append("font-style:").Append(i ? "italic" : "normal").Append(';');
            // When both are set this gives "underline line-through".
            if (look.Underline is true || look.Strike is true)
                css.Append("text-decoration:").Append(look.Underline is true ? "underline" : "")
                   .Append(look.Underline is true && look.Strike is true ? " " : "")
                   .Append(look.Strike is true ? "line-through" : "").Append(';');
            if (look.Color is { } c) css.Append("color:#").Append(c.ToHex()).Append(';');
            if (look.AllCaps is true) css.Append("text-transform:uppercase;");
            else if (look.SmallCaps is true) css.Append("font-variant:small-caps;");
            // The class is derived through CharStyleClass, so the stylesheet and the runs always
            // use the same name.
            sb.Append('.').Append(CharStyleClass(doc, new RunFormat { CharStyle = style.Id })).Append('{').Append(css).Append("}\n");
        }
        return sb.ToString();
    }

    static string Css(Document doc)
    {
        var normal = doc.Styles.ResolveRun("Normal").Resolve();
        var pageWidth = doc.FinalSection.ContentWidth;
        var sb = new StringBuilder();
        sb.Append("html{font-size:100%}\n");
        sb.Append("body{font-family:'").Append(CssString(normal.FontFamily ?? "")).Append("',Georgia,serif;font-size:").Append(normal.FontSize.ToString("0.##", CultureInfo.InvariantCulture)).Append("pt;")
          .Append("line-height:1.45;")
          // The column is at most the page's text width times 1.6, in pixels.
          .Append("margin:0 auto;padding:2rem 1.25rem;max-width:").Append(Math.Round(pageWidth * 1.6)).Append("px;color:#111;background:#fff}\n");
        sb.Append("p{margin:0 0 .65em}\n");
        sb.Append("p.blank{margin:0;height:.9em}\n");
        sb.Append("p.center,.title,.subtitle{text-align:center}\np.right{text-align:right}\np.justify{text-align:justify}\n");
        sb.Append(".title{font-size:1.8em;font-weight:700;margin:1.2em 0 .3em}\n.subtitle{font-size:1.15em;font-style:italic;margin:0 0 1.2em}\n");
        sb.Append("h1,h2,h3,h4,h5,h6{line-height:1.25;margin:1.4em 0 .5em}\n");
        // The spec has no level past six, so the rest are written by class.
        sb.Append(".h7,.h8,.h9{line-height:1.25;margin:1.2em 0 .4em;font-weight:700}\n.h8,.h9{font-size:.95em}\n.h9{font-weight:400;font-style:italic}\n");
        sb.Append("blockquote{margin:1em 0 1em 1.5em;font-style:italic}\n");
        sb.Append("pre{font-family:'DejaVu Sans Mono',Consolas,monospace;font-size:.92em;white-space:pre-wrap;background:#f6f6f4;padding:.6em .8em;overflow-x:auto}\n");
        sb.Append("ul,ol{margin:.6em 0;padding-left:1.5em}\n");
        sb.Append("table{border-collapse:collapse;margin:1em 0;max-width:100%}\ntd,th{border:1px solid #999;padding:.3em .5em;vertical-align:top}\nth{font-weight:700}\n");
        sb.Append("img{max-width:100%;height:auto}\n");
        sb.Append("figure.float{margin:.5em 0}\naside.textbox{border:1px solid #999;padding:.6em .8em;margin:1em 0}\n.frame{border:1px solid #999;padding:.6em .8em;margin:1em 0}\n.dropcap{float:left;line-height:.8;margin:.04em .08em 0 0}\n.scene{text-align:center;text-indent:0;margin:1em 0}\n");
        sb.Append("header.running,footer.running{color:#666;font-size:.85em;border-bottom:1px solid #ddd;margin-bottom:1.5em}\n");
        sb.Append("footer.running{border-bottom:0;border-top:1px solid #ddd;margin:1.5em 0 0}\n");
        sb.Append(".tab{display:inline-block;width:2em}\n");
        sb.Append("nav.toc{margin:1.5em 0}\nnav.toc p.tocentry{margin:0 0 .25em}\n");
        // A break is a page boundary in print and far too much whitespace on a
        // screen, so the one place that means "page" is the @media print rule.
        sb.Append("div.pb{height:0}\n@media print{.pb{break-before:page;page-break-before:always}}\n");
        // A dark scheme for readers who ask for one.
        sb.Append("@media (prefers-color-scheme:dark){body{background:#151515;color:#e8e8e8}pre{background:#222}td,th{border-color:#555}}\n");
        // The gradients the document carries, one class each.
        sb.Append(GradientCss.Rules(Gradients));
        return sb.ToString();
    }

    /// <summary>
    /// HtmlEncode writes an apostrophe as &amp;#39;. It is turned back into a plain apostrophe
    /// because every attribute written here is double-quoted, so an apostrophe cannot end one.
    /// </summary>
    static string Esc(string s) => WebUtility.HtmlEncode(s).Replace("&#39;", "'");

    /// <summary>
    /// Text for the inside of a single-quoted CSS string: quotes, backslashes,
    /// angle brackets and control characters are written as CSS escapes.
    /// </summary>
    static string CssString(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (ch is '\'' or '"' or '\\' or '<' or '>' || char.IsControl(ch))
                sb.Append('\\').Append(((int)ch).ToString("x", CultureInfo.InvariantCulture)).Append(' ');
            else sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>Whether a link's scheme would run script in the browser.</summary>
    static bool IsScriptLink(string href)
    {
        var colon = href.IndexOf(':');
        // No colon, or one at the start, means there is no scheme, so the link is kept.
        if (colon <= 0) return false;
        // Whitespace and control characters are removed before comparing the scheme, so
        // "java\tscript:" is matched as javascript.
        var scheme = new string(href[..colon].Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase) ||
               scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a run holds two spaces in a row or a tab, which HTML would
    /// otherwise collapse.
    /// </summary>
    static bool NeedsSpacePreserved(string s) => s.Contains("  ", StringComparison.Ordinal) || s.Contains('\t');

    static int HeadingLevel(Document doc, Paragraph p)
    {
        var lvl = doc.Styles.OutlineLevel(p.StyleId);
        if (lvl > 0) return lvl;
        var s = p.StyleId ?? "";
        // The fallback reads the digits after the seven letters of "Heading". "Heading 2" gives 2;
        // "Heading10" and a bare "Heading" give 0.
        if (s.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(s[7..].Trim(), out var n) && n is >= 1 and <= 9) return n;
        return 0;
    }
}
