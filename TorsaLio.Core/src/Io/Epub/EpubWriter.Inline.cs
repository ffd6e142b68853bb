/*
 * Turns one paragraph's runs into an XHTML fragment for an EPUB chapter. It reads lookup tables
 * kept on the class: picture file names, note numbers and files, gradient classes and the note
 * being written. Those tables must be filled before it is called; where one is null, the matching
 * runs drop out or fall back. Each text run is wrapped in tags for marks its paragraph style does
 * not already give, then in a span for colour, case and language, then in a link. ImgTag builds
 * the picture element used both by picture runs and by rules drawn as pictures.
 */
using System.Globalization;
using System.Net;
using System.Text;
using TorsaLio.Io.Html;
using TorsaLio.Model;

namespace TorsaLio.Io.Epub;

public static partial class EpubWriter
{
    /// <summary>A paragraph's runs as XHTML: the marks each run wears beyond its paragraph style's,
    /// pictures by their file in the book, and note references linked to the file that holds the note.</summary>
    private static string Inline(Document doc, Paragraph p)
    {
        var sb = new StringBuilder();
        // The paragraph style's resolved run format: bold and italic already given by the style
        // are not tagged again, and unset caps settings on a run fall back to it.
        var pf = doc.Styles.ResolveRun(p.StyleId).Resolve();
        foreach (var run in p.Runs)
        {
            switch (run.Kind)
            {
                case RunKind.Tab: sb.Append("<span class=\"tab\">\u2003</span>"); continue;
                case RunKind.LineBreak:
                    if (run.Rule is { } rule)
                    {
                        if (rule.Image is { } rimg && ImageNames != null && ImageNames.TryGetValue(rimg, out var rsrc))
                            sb.Append("<br/>").Append(ImgTag(rimg, rsrc)).Append("<br/>");
                        else sb.Append(HtmlWriter.RuleSpan(rule));
                    }
                    else sb.Append("<br/>");
                    continue;
                case RunKind.Image:
                    if (run.Image is { } img && ImageNames != null && ImageNames.TryGetValue(img, out var src)) sb.Append(ImgTag(img, src));
                    continue;
                case RunKind.FootnoteRef:
                    if (run.Note is { } n && NoteIndex != null && NoteIndex.TryGetValue(n, out var k))
                    {
                        // The note is on the chapter's own page, or with the endnotes at the back.
                        string file = NoteFile != null && NoteFile.TryGetValue(n, out var f) ? f : NotesAtBack && n.IsEndnote ? "notes.xhtml" : "";
                        // With note number 3 and no file found, this gives id "fnref3" and href
                        // "#fn3", a link within the same page; the mark shows the note's own Mark,
                        // or "3" when Mark is empty.
                        sb.Append("<a class=\"noteref\" id=\"fnref").Append(k).Append("\" href=\"").Append(file).Append("#fn").Append(k)
                          .Append("\" epub:type=\"noteref\" role=\"doc-noteref\"><sup>").Append(Esc(n.Mark.Length > 0 ? n.Mark : k.ToString(CultureInfo.InvariantCulture))).Append("</sup></a>");
                    }
                    else if (run.Note is null && CurrentNote is { } here && NoteIndex != null && NoteIndex.TryGetValue(here, out var h))
                    {
                        // A run with no note, met while a note's own body is being written, stands
                        // for that note's mark at its start.
                        string mark = Esc(here.Mark.Length > 0 ? here.Mark : h.ToString(CultureInfo.InvariantCulture));
                        // A note on its chapter's page links back up to its reference.
                        if (NoteFile != null && NoteFile.ContainsKey(here))
                            sb.Append("<a class=\"notemark\" href=\"#fnref").Append(h).Append("\" role=\"doc-backlink\">").Append(mark).Append("</a>");
                        else sb.Append("<span class=\"notemark\">").Append(mark).Append("</span>");
                    }
                    continue;
                // These runs write nothing into the fragment.
                case RunKind.PageBreak:
                case RunKind.ColumnBreak:
                case RunKind.Field:
                    continue;
            }
            // Skipping empty text keeps empty tag pairs out of the output.
            if (run.Text.Length == 0) continue;
            var fm = run.Format;
            // Openers go to the end of pre and closers to the front of post, so tags nest in
            // reverse: bold and italic give <strong><em>text</em></strong>.
            var pre = new StringBuilder();
            var post = new StringBuilder();
            if (fm.Bold == true && !pf.Bold) { pre.Append("<strong>"); post.Insert(0, "</strong>"); }
            if (fm.Italic == true && !pf.Italic) { pre.Append("<em>"); post.Insert(0, "</em>"); }
            if (fm.Underline == true) { pre.Append("<span style=\"text-decoration:underline\">"); post.Insert(0, "</span>"); }
            // Single and double strike both become the same del element.
            if (fm.Strike == true || fm.DoubleStrike == true) { pre.Append("<del>"); post.Insert(0, "</del>"); }
            if (fm.Vertical == VerticalPosition.Superscript) { pre.Append("<sup>"); post.Insert(0, "</sup>"); }
            if (fm.Vertical == VerticalPosition.Subscript) { pre.Append("<sub>"); post.Insert(0, "</sub>"); }
            var style = new StringBuilder();
            string cls = "";
            // A gradient with a known class index gets class "swgN" and also its first colour set
            // inline; otherwise a plain colour is written unless it is black.
            if (fm.Gradient is { } grad && Gradients != null && Gradients.TryGetValue(grad, out var gi))
            {
                cls = " class=\"swg" + gi + "\"";
                style.Append("color:#").Append(grad.First.ToHex()).Append(';');
            }
            else if (fm.Color is { } col && col != Rgb.Black) style.Append("color:#").Append(col.ToHex()).Append(';');
            if (fm.Highlight is { } hl) style.Append("background:#").Append(hl.ToHex()).Append(';');
            // A run's own setting wins and null falls back to the style; all caps takes precedence
            // over small caps.
            if (fm.AllCaps ?? pf.AllCaps) style.Append("text-transform:uppercase;");
            else if (fm.SmallCaps ?? pf.SmallCaps) style.Append("font-variant:small-caps;");
            // A language is marked only when it differs from the book's, compared without case, so
            // "en-GB" in an "EN-gb" book adds nothing.
            var lang = fm.Language is { Length: > 0 } lg && !lg.Equals(doc.Info.Language, StringComparison.OrdinalIgnoreCase) ? lg : null;
            if (style.Length > 0 || cls.Length > 0 || lang != null)
            {
                pre.Append("<span").Append(cls);
                if (lang != null) pre.Append(" xml:lang=\"").Append(Esc(lang)).Append("\" lang=\"").Append(Esc(lang)).Append('"');
                if (style.Length > 0) pre.Append(" style=\"").Append(style).Append('"');
                pre.Append('>');
                post.Insert(0, "</span>");
            }
            // A link whose scheme runs script keeps its text without the link.
            if (fm.Hyperlink is { Length: > 0 } href && !href.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                && !href.TrimStart().StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
            {
                // The link goes at the very front of pre and the very end of post, so it encloses
                // every other tag of the run.
                pre.Insert(0, "<a href=\"" + Esc(href) + "\">");
                post.Append("</a>");
            }
            sb.Append(pre).Append(Esc(run.Text)).Append(post);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Width in points becomes CSS pixels at 96/72, so 72pt gives 96px; a width of zero or less
    /// adds no style, and max-width keeps the picture within the page.
    /// </summary>
    private static string ImgTag(ImageData img, string src) =>
        $"<img src=\"{src}\" alt=\"{Esc(img.Description)}\"{(img.Decorative ? " role=\"presentation\"" : "")}" +
        (img.WidthPt > 0 ? $" style=\"width:{Math.Round(img.WidthPt * 96.0 / 72.0).ToString(CultureInfo.InvariantCulture)}px;max-width:100%\"" : "") + "/>";
}
