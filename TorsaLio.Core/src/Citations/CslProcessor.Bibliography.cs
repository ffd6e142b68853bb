/*
 * Builds the bibliography as one output tree per item, laid out by the style's bibliography
 * section. Bibliography first runs the citation pass so that citation numbers and year suffixes
 * exist. It then renders each item in bibliography order with the bibliography renderer and wraps
 * the result in the layout's affixes and font settings. When second-field-align is set, the first
 * field is split off into its own margin block. BibliographyHtml turns those trees into a block
 * with one csl-entry div per entry.
 */
using System.Xml.Linq;

namespace TorsaLio.Citations;

public sealed partial class CslProcessor
{
    /// <summary>The bibliography as output trees, one per entry in bibliography order.</summary>
    public List<CslOut> Bibliography(List<CslCitation>? citations = null)
    {
        // With no citations given, each registered item becomes a one-cite citation of its own, in
        // registration order, so numbering and suffixes still cover every item.
        if (citations == null || citations.Count == 0)
            citations = _order.Select(id => new CslCitation { Cites = { new CslCite { Item = _items[id] } } }).ToList();
        // The rendered citations are discarded; only the _numbers and _suffix state this pass
        // leaves behind is read below.
        Citations(citations); // year suffixes from the same numbering pass

        var layout = Style.Bibliography?.Element(Ns + "layout");
        // With no bibliography layout the result is empty, though numbering has already run.
        if (layout == null) return [];
        var items = BibliographyOrder();
        var outs = new List<CslOut>();
        foreach (var item in items)
        {
            var c = new CslCite
            {
                Item = item,
                CitationNumber = _numbers.TryGetValue(item.Id, out var n) ? n : 0,
                YearSuffix = _suffix.TryGetValue(item.Id, out var s) ? s : "",
            };
            // Reset before each entry, as CiteTextAt does before each rendering.
            _bib.ResetYearSuffix();
            var o = _bib.RenderCite(c);
            // second-field-align: the first field goes into its own left-margin
            // block, the rest follows inline
            var align = (string?)Style.Bibliography?.Attribute("second-field-align");
            // Only a span with at least two children is split; any other output falls through to
            // plain decoration.
            if ((align == "flush" || align == "margin") && o is CslSpan gut && gut.Children.Count > 1)
            {
                // The lead is the first non-empty child, so any empty children before it are
                // dropped along with it.
                var first = gut.Children.FindIndex(k => !k.IsEmpty);
                if (first >= 0)
                {
                    var lead = new CslSpan([gut.Children[first]]) { Display = "left-margin" };
                    var rest = new CslSpan(gut.Children.Skip(first + 1));
                    // The layout's affixes and font settings wrap only the inline remainder, never
                    // the margin field.
                    var inline = new CslSpan([DecorateLayout(layout, rest)]) { Display = "right-inline" };
                    outs.Add(new CslSpan([lead, inline]));
                    continue;
                }
            }
            outs.Add(DecorateLayout(layout, o));
        }
        return outs;
    }

    // layout decoration applies to the whole entry, not to each field inside it
    static CslOut DecorateLayout(XElement layout, CslOut content)
    {
        // Empty content gets no decoration, so an entry that renders nothing gains no stray prefix
        // or suffix.
        if (content.IsEmpty) return content;
        var style = new CslSpan
        {
            FontStyle = (string?)layout.Attribute("font-style"),
            FontVariant = (string?)layout.Attribute("font-variant"),
            FontWeight = (string?)layout.Attribute("font-weight"),
            TextDecoration = (string?)layout.Attribute("text-decoration"),
            VerticalAlign = (string?)layout.Attribute("vertical-align"),
        };
        style.Children.Add(content);
        var result = new CslSpan();
        // The prefix and suffix sit outside the styled span, so the layout's fonts do not apply to
        // them; empty attributes are skipped.
        if (layout.Attribute("prefix") is { Value.Length: > 0 } p) result.Children.Add(new CslText(p.Value));
        result.Children.Add(style);
        if (layout.Attribute("suffix") is { Value.Length: > 0 } s) result.Children.Add(new CslText(s.Value));
        return result;
    }

    public string Html(CslOut o) => CslFlatten.Html(o, Locale, Locale.PunctuationInQuote).Trim();

    /// <summary>The whole bibliography as an HTML block, one div per entry,
    /// indented in the source.</summary>
    public string BibliographyHtml(List<CslCitation>? citations = null)
    {
        var sb = new System.Text.StringBuilder("<div class=\"csl-bib-body\">\n");
        foreach (var o in Bibliography(citations))
        {
            var html = Html(o);
            // Entries carrying display divs are laid out over several lines: each "</div><div"
            // boundary is broken and the next div is indented by four spaces.
            if (html.Contains("<div class=\"csl-")) // block/inline layout overrides
                sb.Append("  <div class=\"csl-entry\">\n    ").Append(html.Replace("</div><div", "</div>\n    <div"))
                  .Append("\n  </div>\n");
            else sb.Append("  <div class=\"csl-entry\">").Append(html).Append("</div>\n");
        }
        sb.Append("</div>");
        return sb.ToString();
    }
}
