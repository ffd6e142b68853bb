using System.Xml.Linq;
using TorsaLio.Model;

namespace TorsaLio.Io.Odf;

public static partial class OdtReader
{
    private sealed partial class Reader
    {
        /// <summary>The document's named paragraph and text styles into the style sheet, each under the
        /// Word id its name maps onto, so paragraphs and runs that name them find them.</summary>
        private void ReadNamedStyles()
        {
            // Ids first, so a parent or next style named later in the file still resolves.
            foreach (var (name, el) in _named)
            {
                var family = A(el, Style + "family");
                if (family is not ("paragraph" or "text")) continue;
                _styleIds[name] = MapStyleId(name, A(el, Style + "display-name"));
            }
            foreach (var (name, el) in _named)
            {
                if (!_styleIds.TryGetValue(name, out var id)) continue;
                bool character = A(el, Style + "family") == "text";
                var pf = character ? new ParagraphFormat() : ParagraphProps(el.Element(Style + "paragraph-properties"), out _, out _);
                var rf = TextProps(el.Element(Style + "text-properties"));
                string? Mapped(string? odf) => odf != null && _styleIds.TryGetValue(odf, out var m) && m != id ? m : null;
                var existing = _doc.Styles.Get(id);
                var style = new Style
                {
                    Id = id,
                    Name = existing?.Name ?? (A(el, Style + "display-name") ?? name).Replace("_20_", " "),
                    BasedOn = Mapped(A(el, Style + "parent-style-name")),
                    NextStyle = Mapped(A(el, Style + "next-style-name")),
                    Kind = character ? StyleKind.Character : StyleKind.Paragraph,
                    // A built-in style keeps its defaults where the file says nothing.
                    Paragraph = existing != null && !character ? existing.Paragraph.MergedWith(pf) : pf,
                    Run = existing != null ? existing.Run.MergedWith(rf) : rf,
                    OutlineLevel = int.TryParse(A(el, Style + "default-outline-level"), out var lvl) && lvl is > 0 and < 10
                        ? lvl : existing?.OutlineLevel ?? 0,
                };
                if (id == "Normal") style.BasedOn = null;
                _doc.Styles.Add(style);
            }
        }
    }
}
