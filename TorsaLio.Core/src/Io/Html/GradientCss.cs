using System.Globalization;
using System.Text;
using TorsaLio.Model;

namespace TorsaLio.Io.Html;

/// <summary>The text gradients a document uses, as CSS classes (swg1, swg2 …) shared by the HTML
/// and EPUB writers: one class per distinct gradient, painted through the text.</summary>
public static class GradientCss
{
    /// <summary>Every distinct gradient in the document's stories, numbered from 1 in the order met.</summary>
    public static Dictionary<TextGradient, int> Index(Document doc)
    {
        var index = new Dictionary<TextGradient, int>();
        void Take(IEnumerable<Paragraph> paras)
        {
            foreach (var p in paras)
                foreach (var r in p.Runs)
                    if (r.Format.Gradient is { } g && !index.ContainsKey(g)) index[g] = index.Count + 1;
        }
        Take(doc.AllParagraphs());
        foreach (var n in doc.NotesInOrder(false).Concat(doc.NotesInOrder(true))) Take(n.Paragraphs);
        foreach (var p in doc.Paragraphs)
            foreach (var f in p.Frames) Take(f.Paragraphs);
        return index;
    }

    /// <summary>One rule per gradient; empty when there are none. CSS angles run clockwise from
    /// "to top", the model's from left-to-right, hence the 90° turn.</summary>
    public static string Rules(Dictionary<TextGradient, int>? gradients)
    {
        if (gradients is null || gradients.Count == 0) return "";
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        foreach (var (g, n) in gradients.OrderBy(k => k.Value))
        {
            sb.Append(".swg").Append(n).Append("{background-image:linear-gradient(")
              .Append(((g.Angle + 90) % 360).ToString("0.##", inv)).Append("deg");
            foreach (var s in g.Stops)
                sb.Append(",#").Append(s.Colour.ToHex().ToLowerInvariant()).Append(' ')
                  .Append((s.Position * 100).ToString("0.##", inv)).Append('%');
            sb.Append(");-webkit-background-clip:text;background-clip:text;-webkit-text-fill-color:transparent;color:transparent}\n");
        }
        return sb.ToString();
    }
}
