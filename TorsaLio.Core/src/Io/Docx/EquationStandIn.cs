using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using TorsaLio.Io.Pdf;
using TorsaLio.Model;

namespace TorsaLio.Io.Docx;

/// <summary>The display stand-in for Word equations: a fast LINEARISATION of the OMML that scales
/// to any size and is instantaneous. No OLE — headless-safe.</summary>
public static class EquationStandIn
{
    public const string MathNs = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    /// <summary>
    /// Only the exact value "1" turns equations off.
    /// </summary>
    public static bool Off => Environment.GetEnvironmentVariable("TORSALIO_NOEQUATIONS") == "1";

    /// <summary>Linearise an m:oMath (outer XML). Returns "" if nothing usable.</summary>
    public static string Linear(string ommlOuterXml)
    {
        try { return Tidy(Lin(XElement.Parse(ommlOuterXml))); }
        catch { return ""; }
    }

    static string Tidy(string s)
    {
        var o = new StringBuilder(s.Length);
        var ws = false;
        foreach (var c in s.Trim())
        {
            // Trim has already removed whitespace at the ends, including nbsp, so only inner nbsp
            // survives as content.
            if (char.IsWhiteSpace(c) && c != '\u00A0') ws = true;   // collapse ws runs; nbsp kept
            else
            {
                // A pending space is written only before a later character, so the result never
                // starts or ends with one.
                if (ws && o.Length > 0) o.Append(' ');
                ws = false;
                o.Append(c);
            }
        }
        return o.ToString();
    }

    static bool IsProps(XElement e) => e.Name.LocalName.EndsWith("Pr", StringComparison.Ordinal);
    static string Children(XElement e) => string.Concat(e.Elements().Where(x => !IsProps(x)).Select(Lin));

    /// <summary>The first positive w:sz in an OMML fragment, points (w:sz is half-points; 0 when absent/unusable).</summary>
    public static double SizeNamed(string ommlOuterXml)
    {
        try
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            // Returns at the first positive size only. A value of 24 half-points gives 12 points.
            foreach (var szv in XElement.Parse(ommlOuterXml).Descendants(w + "sz")) if (double.TryParse(szv.Attribute(w + "val")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var half) && half > 0) return half / 2d; // half-pt → pt
        }
        catch { }
        return 0;
    }

    static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    static string Arg(XElement e, string name)
    {
        var a = e.Element(M + name);
        return a == null ? "" : Children(a);
    }

    static string? Prop(XElement e, string props, string name)
        => e.Element(M + props)?.Element(M + name)?.Attribute(M + "val")?.Value;

    /// <summary>True when the OOXML toggle is present and does not read "0"/"off"/"false".</summary>
    static bool On(string? v) => v != null && v is not ("0" or "off" or "false");

    static string Lin(XElement e)
    {
        // Elements outside the math namespace are walked through for their math children; leaf
        // elements there give nothing.
        if (e.Name.Namespace != M) return e.HasElements ? Children(e) : "";
        switch (e.Name.LocalName)
        {
            case "t": return e.Value;
            case "r": return string.Concat(e.Elements(M + "t").Select(t => t.Value));
            case "f":
                var n = Arg(e, "num"); var d = Arg(e, "den");
                // A no-bar fraction skips grouping because ¦ already separates the parts; a barred
                // one gives "(a+b)/c".
                return Prop(e, "fPr", "type") == "noBar" ? $"{n} ¦ {d}" : $"{Group(n)}/{Group(d)}";
            case "sSup": return Group(Arg(e, "e")) + Raised(Arg(e, "sup"));
            case "sSub": return Group(Arg(e, "e")) + Lowered(Arg(e, "sub"));
            case "sSubSup": return Group(Arg(e, "e")) + Lowered(Arg(e, "sub")) + Raised(Arg(e, "sup"));
            case "sPre": return Lowered(Arg(e, "sub")) + Raised(Arg(e, "sup")) + Group(Arg(e, "e"));
            case "rad":
                var deg = Arg(e, "deg");
                var hide = e.Element(M + "radPr")?.Element(M + "degHide");
                // A degHide with no val attribute counts as on. An empty degree is also hidden, so
                // a plain square root gets no raised index.
                var lead = (hide != null && On(hide.Attribute(M + "val")?.Value ?? "1") || deg.Trim().Length == 0) ? "" : Raised(deg);
                return lead + "√" + Bracketed(Arg(e, "e"));
            case "nary":
                var op = Prop(e, "naryPr", "chr") ?? "∫";
                return $"{op}{Lowered(Arg(e, "sub"))}{Raised(Arg(e, "sup"))} {Arg(e, "e")}";
            case "d":
                var beg = Prop(e, "dPr", "begChr") ?? "("; var end = Prop(e, "dPr", "endChr") ?? ")";
                var sep = Prop(e, "dPr", "sepChr") ?? "|";
                return beg + string.Join(sep, e.Elements(M + "e").Select(Children)) + end;
            case "func":
                var fn = Arg(e, "fName"); var body = Arg(e, "e");
                // A body that is already one group follows the name directly, as in "sin(x)"; any
                // other body is set off by a space, as in "sin x".
                return fn + (IsWrapped(body) ? body : " " + body);
            case "limLow": return Arg(e, "e") + Lowered(Arg(e, "lim"));
            case "limUpp": return Arg(e, "e") + Raised(Arg(e, "lim"));
            case "acc":
                var mark = Prop(e, "accPr", "chr") ?? "̂"; var core = Arg(e, "e");
                return Group(core) + mark;
            case "bar": return "¯" + Bracketed(Arg(e, "e"));
            case "m": return "[" + string.Join("; ", e.Elements(M + "mr").Select(row => string.Join(", ", row.Elements(M + "e").Select(Children)))) + "]";
            case "eqArr": return string.Join("; ", e.Elements(M + "e").Select(Children));
            case "oMathPara": return string.Join("   ", e.Elements(M + "oMath").Select(Children));
            default:
                return IsProps(e) ? "" : Children(e);   // props dropped; unknown → walk kids
        }
    }

    /// <summary>An operand in flat form: wrapped only when it holds anything other than letters,
    /// digits, '.' and ',' and is not already one balanced group.</summary>
    static string Group(string s)
    {
        var t = s.Trim();
        if (t.Length <= 1 || IsWrapped(t)) return t;
        foreach (var ch in t) if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != ',') return "(" + t + ")";
        return t;
    }

    /// <summary>A whole base's operand (a radical contents): parenthesised only when not already wrapped.</summary>
    static string Bracketed(string s) { var t = s.Trim(); return IsWrapped(t) ? t : "(" + t + ")"; }

    /// <summary>True when the text is one balanced group exactly. "|...|" is its OWN opening
    /// and closing, so it counts only when no other '|' sits inside.</summary>
    static bool IsWrapped(string t)
    {
        t = t.Trim();
        if (t.Length < 2) return false;
        var o = t[0]; var c = t[^1];
        // Returns false unless the ends form one of the pairs (), [], {} or ||; any other pair
        // means the text is not a single group.
        if (o != '(' || c != ')') if (o != '[' || c != ']') if (o != '{' || c != '}') if (!(o == '|' && c == '|')) return false;
        var depth = 0;
        for (var i = 0; i < t.Length; i++)
        {
            if (t[i] == o && o != c) depth++;
            else if (t[i] == c && o != c)
            {
                depth--;
                // Depth returning to zero before the end means several groups side by side, as in
                // "(a)(b)", which must still be wrapped as a whole.
                if (depth == 0 && i < t.Length - 1) return false;
            }
        }
        // '|' opens and closes alike, so depth is not tracked for it. The text counts as wrapped
        // only when the next '|' after the first is the last character: "|x|" is wrapped,
        // "|a|+|b|" is not.
        return o == c ? t.IndexOf(o, 1) == t.Length - 1 : depth == 0;
    }

    /// <summary>
    /// From and To strings must keep the same length and order, because a character's index in one
    /// picks its replacement in the other.
    /// </summary>
    const string SupFrom = "0123456789+-−=()ni";                // ni read as ⁿ ⁱ (n-th power, i-th)
    const string SupTo = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁻⁼⁽⁾ⁿⁱ";
    const string SubFrom = "0123456789+-−=()";
    const string SubTo = "₀₁₂₃₄₅₆₇₈₉₊₋₋₌₍₎";

    static string Raised(string s) => Shifted(s, SupFrom, SupTo, '^');
    static string Lowered(string s) => Shifted(s, SubFrom, SubTo, '_');

    static string Shifted(string s, string from, string to, char mark)
    {
        var t = s.Trim();
        if (t.Length == 0) return "";
        var o = new StringBuilder(t.Length);
        foreach (var c in t)
        {
            var i = from.IndexOf(c);
            // One unmappable character sends the whole operand to the marked form: "n+1" becomes
            // "ⁿ⁺¹", but "2k" becomes "^(2k)" and "x" becomes "^x".
            if (i < 0) return mark + (t.Length == 1 ? t : Bracketed(t));
            o.Append(to[i]);
        }
        return o.ToString();
    }

    const float Scale = 6f;

    static SKTypeface? Face(string file)
    {
        try { var p = Path.Combine(FontFileResolver.BundledFontDirectory, file); return File.Exists(p) ? SKTypeface.FromFile(p, 0) : null; } catch { return null; }
    }

    /// <summary>A picture of the equation in its one-line form, drawn at <paramref name="sizePt"/>
    /// (11 pt when 0) and kept with its OMML so a Word file gets the equation itself back; null when
    /// equations are turned off or the markup gives no text.</summary>
    public static ImageData? Make(string ommlOuterXml, double sizePt)
    {
        if (Off) return null;
        var text = Linear(ommlOuterXml);
        if (text.Length == 0) return null;
        float px = (float)((sizePt > 0 ? sizePt : 11) * Scale);
        // A math face draws the operators; a general face with wide coverage stands in for it.
        var face = Face("STIXTwoMath-Regular.otf") ?? Face("NotoSansMath-Regular.ttf") ?? Face("DejaVuSans.ttf");
        try
        {
            using var font = new SKFont(face ?? SKTypeface.FromFamilyName("DejaVu Sans") ?? SKTypeface.Default, px);
            float width = font.MeasureText(text);
            var m = font.Metrics;
            float pad = px * 0.1f;
            int w = Math.Max(1, (int)Math.Ceiling(width + 2 * pad)), h = Math.Max(1, (int)Math.Ceiling(m.Descent - m.Ascent));
            using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
            if (surface == null) return null;
            surface.Canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            surface.Canvas.DrawText(text, pad, -m.Ascent, font, paint);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return new ImageData
            {
                Bytes = data.ToArray(), ContentType = "image/png",
                WidthPt = w / Scale, HeightPt = h / Scale,
                Description = text, EquationXml = ommlOuterXml,
            };
        }
        catch { return null; }
        finally { face?.Dispose(); }
    }

    /// <summary>The number of standalone m:oMath equations in an OMML fragment (for the count audit).</summary>
    public static int CountIn(string ommlOuterXml)
    {
        try
        {
            var root = XElement.Parse(ommlOuterXml);
            // Never below 1, so a fragment with no m:oMath, or one that fails to parse, still
            // counts as one equation.
            return root.Name == M + "oMath" ? 1 : System.Math.Max(1, root.Descendants(M + "oMath").Count());
        }
        catch { return 1; }
    }
}
