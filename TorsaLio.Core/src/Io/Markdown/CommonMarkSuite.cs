using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorsaLio.Model;

namespace TorsaLio.Io.Markdown;

/// <summary>One example of the CommonMark specification: its Markdown and the HTML it must give.</summary>
public sealed record CommonMarkExample(int Number, string Section, string Markdown, string Html);

/// <summary>What a run of the examples gave: the count that passed and each failure with the HTML
/// the engine made.</summary>
public sealed record CommonMarkResult(int Passed, int Total, IReadOnlyList<(CommonMarkExample Example, string Got)> Failures);

/// <summary>
/// Runs the CommonMark specification's own examples (its spec.json) through the engine: each
/// example's Markdown is read by <see cref="MarkdownReader"/> into a document, the document is
/// written back as the plain HTML the specification uses, and that is compared with the
/// specification's HTML the way its own test runner normalises both.
/// </summary>
public static class CommonMarkSuite
{
    /// <summary>tools/commonmark/spec.json, looked for from the working folder and from the program's
    /// folder upwards; null when neither has one.</summary>
    public static string? FindSpec()
    {
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "tools", "commonmark", "spec.json");
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>The examples of a spec.json: an array of objects with markdown, html, example and
    /// section.</summary>
    public static List<CommonMarkExample> Load(string specPath)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(specPath));
        var examples = new List<CommonMarkExample>();
        foreach (var e in json.RootElement.EnumerateArray())
            examples.Add(new CommonMarkExample(
                // spec.commonmark.org's spec.json numbers an example "example", the npm package's
                // extraction "number".
                e.TryGetProperty("example", out var n) || e.TryGetProperty("number", out n) ? n.GetInt32() : examples.Count + 1,
                e.TryGetProperty("section", out var s) ? s.GetString() ?? "" : "",
                // The specification's text shows a tab as →; its own runner reads it back as a tab.
                (e.GetProperty("markdown").GetString() ?? "").Replace('→', '\t'),
                (e.GetProperty("html").GetString() ?? "").Replace('→', '\t')));
        return examples;
    }

    public static CommonMarkResult Run(IReadOnlyList<CommonMarkExample> examples)
    {
        var failures = new List<(CommonMarkExample, string)>();
        int passed = 0;
        foreach (var example in examples)
        {
            string got;
            try { got = Html(MarkdownReader.Parse(example.Markdown)); }
            catch (Exception e) { got = "[" + e.GetType().Name + ": " + e.Message + "]"; }
            if (Normalize(got) == Normalize(example.Html)) passed++;
            else failures.Add((example, got));
        }
        return new CommonMarkResult(passed, examples.Count, failures);
    }

    /// <summary>The pass rate overall and by section, the sections in the specification's order.</summary>
    public static string Report(CommonMarkResult result, IReadOnlyList<CommonMarkExample> examples)
    {
        var failed = result.Failures.Select(f => f.Example.Number).ToHashSet();
        var sb = new StringBuilder();
        sb.Append($"CommonMark: {result.Passed} of {result.Total} examples pass ({(result.Total == 0 ? 0 : 100.0 * result.Passed / result.Total):F1}%)");
        foreach (var section in examples.GroupBy(e => e.Section))
            sb.Append('\n').Append($"  {section.Key,-40} {section.Count(e => !failed.Contains(e.Number)),4} of {section.Count(),4}");
        return sb.ToString();
    }

    /// <summary>Like the specification's normaliser: white space between tags and at the ends is
    /// dropped, other runs of white space count as one space, and entities are compared decoded.</summary>
    internal static string Normalize(string html)
    {
        string s = html.Replace("\r\n", "\n").Trim();
        s = Regex.Replace(s, @">\s+<", "><");
        s = Regex.Replace(s, @"\s+", " ");
        s = Regex.Replace(s, @"\s*/>", ">");
        return WebUtility.HtmlDecode(s);
    }

    /// <summary>The document as the specification's HTML: blocks, lists and inline marks, no styling.</summary>
    internal static string Html(Document doc)
    {
        var sb = new StringBuilder();
        var ps = doc.Paragraphs;
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i];
            if (p.TableBefore is { } table) Table(sb, table);
            if (p.Rule is not null) { sb.Append("<hr />\n"); continue; }
            if (p.IsPageBreak || p.TocField is not null) continue;
            string style = p.StyleId ?? "Normal";
            if (style == "Code")
            {
                sb.Append("<pre><code>");
                for (; i < ps.Count && ps[i].StyleId == "Code"; i++) sb.Append(Escape(ps[i].Text)).Append('\n');
                i--;
                sb.Append("</code></pre>\n");
            }
            else if (p.Format.List is ListKind.Bullet or ListKind.Number && style == "ListParagraph")
            {
                var kind = p.Format.List;
                string tag = kind == ListKind.Number ? "ol" : "ul";
                sb.Append('<').Append(tag).Append(">\n");
                for (; i < ps.Count && ps[i].StyleId == "ListParagraph" && ps[i].Format.List == kind; i++)
                    sb.Append("<li>").Append(Inline(ps[i])).Append("</li>\n");
                i--;
                sb.Append("</").Append(tag).Append(">\n");
            }
            else if (style == "Quote")
            {
                sb.Append("<blockquote>\n");
                for (; i < ps.Count && ps[i].StyleId == "Quote"; i++) sb.Append("<p>").Append(Inline(ps[i])).Append("</p>\n");
                i--;
                sb.Append("</blockquote>\n");
            }
            else if (style.StartsWith("Heading", StringComparison.Ordinal) && int.TryParse(style[7..], out int level) && level is >= 1 and <= 6)
                sb.Append("<h").Append(level).Append('>').Append(Inline(p)).Append("</h").Append(level).Append(">\n");
            else if (p.Length > 0 || p.Runs.Any(r => r.Kind == RunKind.Image))
                sb.Append("<p>").Append(Inline(p)).Append("</p>\n");
        }
        return sb.ToString();
    }

    private static void Table(StringBuilder sb, Model.Table table)
    {
        sb.Append("<table>\n");
        foreach (var row in table.Rows)
        {
            sb.Append("<tr>\n");
            string cell = row.IsHeader ? "th" : "td";
            foreach (var c in row.Cells)
                sb.Append('<').Append(cell).Append('>').Append(string.Join(" ", c.Paragraphs.Select(Inline))).Append("</").Append(cell).Append(">\n");
            sb.Append("</tr>\n");
        }
        sb.Append("</table>\n");
    }

    /// <summary>A paragraph's runs with their marks: code, links, strong, emphasis, strike-through.</summary>
    private static string Inline(Paragraph p)
    {
        var sb = new StringBuilder();
        foreach (var run in p.Runs)
        {
            var f = run.Format;
            switch (run.Kind)
            {
                case RunKind.LineBreak: sb.Append("<br />\n"); continue;
                case RunKind.Tab: sb.Append('\t'); continue;
                case RunKind.Image when run.Image is { } image:
                    sb.Append("<img src=\"\" alt=\"").Append(Escape(image.Description)).Append("\" />");
                    continue;
            }
            if (run.Kind != RunKind.Text || run.Text.Length == 0) continue;
            string text = Escape(run.Text);
            if (f.FontFamily == "Courier New") text = "<code>" + text + "</code>";
            if (f.Strike == true) text = "<del>" + text + "</del>";
            if (f.Italic == true) text = "<em>" + text + "</em>";
            if (f.Bold == true) text = "<strong>" + text + "</strong>";
            if (f.Hyperlink is { } link) text = "<a href=\"" + Escape(link) + "\">" + text + "</a>";
            sb.Append(text);
        }
        return sb.ToString();
    }

    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
