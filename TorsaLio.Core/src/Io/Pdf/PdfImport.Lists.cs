using System.Text;
using PdfSharp.Pdf;
using TorsaLio.Model;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.PdfFonts;
using Rgb = TorsaLio.Model.Rgb;
using UDoc = UglyToad.PdfPig.PdfDocument;

namespace TorsaLio.Io.Pdf;

/// <summary>Pull a PDF's text, tables, images and links into a new story.</summary>
internal sealed partial class PdfImport : IDisposable
{
    // Paragraph spacing that keeps its own line spacing and indents, but sits at the paragraphs own
    // measured pitch and clears the rules above and below it.
    void SetSpacing(Paragraph p, Block b, ParagraphFormat stylePara)
    {
        if (b.HasRuleBelow)
        {
            p.Format.BottomBorderWidth = b.RuleWidth;
            p.Format.BottomBorderSpace = b.RuleSpace;
            if (b.RuleColor is Rgb line)
            {
                p.Format.BottomBorderColor = line;
            }
        }

        if (b.HasRuleAbove)
        {
            p.Format.TopBorderWidth = b.RuleAboveWidth;
            p.Format.TopBorderSpace = b.RuleAboveSpace;
            if (b.RuleAboveColor is Rgb line)
            {
                p.Format.TopBorderColor = line;
            }
        }

        if (b.HasBar)
        {
            p.Format.LeftBorderWidth = b.BarWidth;
            p.Format.LeftBorderSpace = b.BarSpace;
            if (b.BarColor is Rgb line)
            {
                p.Format.LeftBorderColor = line;
            }
        }

        if (b.BoxFill is Rgb fill)
        {
            p.Format.Shading = fill;
        }

        if (b.Boxed && p.Format.FirstLineIndent < -0.5
            && p.Format.ListId == null && b.Lines.Count > 0
            && b.Lines.All(l => Math.Abs(l.Baseline - b.Lines[0].Baseline) <= 1))
        {
            // A box holding one line whose later lines use a wider margin somewhere in the ladder:
            // the margin moves that far, so the text and any margin are not shaped separately.
            double was = p.Format.LeftIndent ?? 0;
            double num = p.Format.FirstLineIndent ?? 0;
            // Worked: left 36 and first line -18 give left 18 with a tab at 36; the margin never
            // goes below 0.
            p.Format.LeftIndent = Math.Max(0, was + num);
            p.Format.FirstLineIndent = null;
            List<TabStop> tabs = p.Format.Tabs ?? [];
            // Tabs within half a point of the old margin count as the same stop.
            if (!tabs.Any(t => Math.Abs(t.Position - was) < 0.5))
            {
                tabs.Add(new TabStop(was, TabKind.Left, TabLeader.None));
            }
            p.Format.Tabs = [.. tabs.OrderBy(t => t.Position)];
        }

        if (b.HasRightBar)
        {
            p.Format.RightBorderWidth = b.RightBarWidth;
            p.Format.RightBorderSpace = b.RightBarSpace;
            if (b.RightBarColor is Rgb line)
            {
                p.Format.RightBorderColor = line;
            }
        }

        // Space after is written only when it differs from the style's by more than Descent.
        if (Math.Abs(b.SpaceAfter - (stylePara.SpaceAfter ?? 0)) > Descent)
        {
            p.Format.SpaceAfter = b.SpaceAfter;
        }

        if (stylePara.SpaceBefore is > Descent)
        {
            // The lines own pitch carries any gap between paragraphs; the measured baseline
            // step already holds it once.
            p.Format.SpaceBefore = 0;
        }

        // One spaced line is widened to the pitch it spans, so the paragraph fits the gap.
        if (b.Kind == BlockKind.Text && b.Lines.Count >= 1 && b.Multiple > 0
            && Math.Abs(b.Multiple - ((stylePara.LineSpacingRule is null || stylePara.LineSpacingRule == LineSpacingRule.Multiple) ? (stylePara.LineSpacing ?? 1) : 0)) > 0.01)
        {
            // Under any rule other than single, the style's spacing counts as 0 here, so every
            // positive measured multiple is written.
            p.Format.LineSpacingRule = LineSpacingRule.Multiple;
            p.Format.LineSpacing = b.Multiple;
        }
    }

    // A list is the paragraphs that share a number sequence and a real margin ladder; the label is
    // often just text, so the number style is read back from it rather than from the operands.
    void ApplyList(Paragraph p, Block b, (double Left, double Top) box, double textLeft)
    {
        ParseLabel(b.Label, b.ListLevel, out bool bullet, out NumberFormat fmt, out string pattern, out string? glyph);

        p.Format.List = bullet ? ListKind.Bullet : ListKind.Number;
        p.Format.ListLevel = b.ListLevel;
        p.Format.ListId = b.ListId;

        if (bullet)
        {
            if (glyph is not null)
            {
                p.Format.ListBulletText = glyph;
            }
        }
        else
        {
            p.Format.ListNumberFormat = fmt;
            p.Format.ListBulletText = pattern;
        }

        // With no measured label position, the label is taken to sit 18 points left of the text.
        double ladder = double.IsNaN(b.LabelLeft) ? textLeft - 18 : b.LabelLeft;

        // Half-point resolution: a whole point down the ladder is a wider level (Word would change
        // the view shape), a hairline is just the label ink's own bearing (Word renders identical).
        // A step narrower than nine points is not a margin.
        double left = Math.Round((textLeft - box.Left) * 2) / 2;
        if (left < 9)
        {
            // Level 0 falls back to 36 points, level 1 to 54.
            left = 18 * (b.ListLevel + 1) + 18;
        }
        p.Format.LeftIndent = left;

        double hanging = Math.Round((textLeft - ladder) * 2) / 2;
        // The hanging indent is capped at the left indent, so the first line never starts left of
        // the box.
        if (hanging < 6 || hanging > left)
        {
            hanging = Math.Min(18, left);
        }
        p.Format.FirstLineIndent = -hanging;
        // The tab after the label sits at the left indent, so the first line's text lines up with
        // the wrapped lines.
        p.Format.ListTabStop = left;
    }

    static void ParseLabel(string label, int level, out bool bullet, out NumberFormat fmt, out string pattern, out string? glyph)
    {
        bullet = true;
        fmt = NumberFormat.Decimal;
        pattern = $"%{level + 1}.";
        glyph = null;

        string s = label.Trim();
        if (s.Length == 0)
        {
            return;
        }

        string body = s;
        string prefix = "";
        string suffix = "";
        // Only one leading bracket and one trailing dot or bracket are taken off: (a) gives prefix
        // (, body a, suffix ).
        if (body.StartsWith('('))
        {
            prefix = "(";
            body = body[1..];
        }
        if (body.EndsWith('.') || body.EndsWith(')'))
        {
            suffix = body[^1..];
            body = body[..^1];
        }
        if (body.Length == 0)
        {
            return;
        }

        NumberFormat? f =
            body.All(char.IsDigit) ? NumberFormat.Decimal
            // A lone A or B is a list label; I, V and X only number as roman.
            : body.Length == 1 && char.IsLetter(body[0]) && "ivxIVX".IndexOf(body[0]) < 0 ? (char.IsUpper(body[0]) ? NumberFormat.UpperLetter : NumberFormat.LowerLetter)
            : body.All(c => "ivxlcdm".Contains(c)) ? NumberFormat.LowerRoman
            : body.All(c => "IVXLCDM".Contains(c)) ? NumberFormat.UpperRoman
            : null;

        // A bare 1 or a with neither bracket nor dot stays a bullet; iv) at level 0 gives
        // LowerRoman with pattern %1).
        if (f is { } number && (suffix.Length > 0 || prefix.Length > 0))
        {
            bullet = false;
            fmt = number;
            pattern = $"{prefix}%{level + 1}{suffix}";
            return;
        }

        // A lone symbol outside the private-use area, other than the plain bullet, is kept as the bullet text.
        if (s.Length == 1 && s[0] < 0xE000 && !char.IsControl(s[0]) && s[0] != '•')
        {
            glyph = s;
        }
    }

    // PDFs carry no list structure: restart at 1 wherever a line resumes level one after a deeper
    // level, wherever the level changes on the same run reads as the holder's starting number
    // (the 4.2 a, b, c inside it), and where the markers are the bullets of a list of their own.
    void AssignListIds()
    {
        if (_tagged)
        {
            return; // a tagged list numbers itself, across the breaks this counter would have to guess
        }

        int id = 0;
        int next = 0;
        bool prevBullet = true;
        bool prevLetter = false;
        Block? prevBlock = null;

        foreach (Block b in _blocks)
        {
            if (!b.ListItem)
            {
                continue;
            }

            ParseLabel(b.Label, b.ListLevel, out bool bullet, out NumberFormat fmt, out _, out _);
            // Blocks outside any grid share the null grid, so they never count as crossing; within
            // one grid, another row or cell does.
            bool crossed = prevBlock != null && (!ReferenceEquals(prevBlock.Grid, b.Grid)
                || b.Grid != null && (prevBlock.Row != b.Row || prevBlock.Cell != b.Cell));

            if (bullet)
            {
                // A bulleted list starts anew after a numbered one or in another cell.
                if (id == 0 || !prevBullet || crossed)
                {
                    id = ++_nextUntaggedList;
                }
            }
            else
            {
                int n = NumberValue(b.Label);
                // A lone i, v or x right after h, u or w of a lettered list is its next letter.
                string t = b.Label.Trim().Trim('(', ')', '.');
                bool letter = fmt is NumberFormat.LowerLetter or NumberFormat.UpperLetter;
                if (!letter && prevLetter && !crossed && t.Length == 1 && char.ToLowerInvariant(t[0]) - 'a' == next)
                {
                    letter = true;
                    n = next + 1;
                }
                // A numbered item opens a new list at the first item, after bullets, in another
                // cell, at 1, or when the number breaks the count: 1, 2, 5 starts a list at 5. A
                // label read as 0 continues the current list.
                if (id == 0 || prevBullet || crossed || n == 1 || (n != next + 1 && n != 0))
                {
                    id = ++_nextUntaggedList;
                    if (n > 1)
                    {
                        _listStarts[id] = n; // the resumed list still starts where it starts on the page
                    }
                }
                next = n;
                prevLetter = letter;
            }

            prevBullet = bullet;
            prevBlock = b;
            b.ListId = id;

            // This trace runs only when the variable names a file; a failed write is swallowed so
            // the import goes on.
            if ((Environment.GetEnvironmentVariable("TORSALIO_SHAPES") is { Length: > 0 } sp))
            {
                try
                {
                    File.AppendAllText(sp, $"LIST id {id} label '{b.Label}' level {b.ListLevel} bullet {bullet} cell {(b.Grid == null ? "-" : $"{b.Row},{b.Cell}")} start {(_listStarts.TryGetValue(id, out int s) ? s : 1)}\n");
                }
                catch { }
            }
        }
    }

    static int NumberValue(string label)
    {
        // Brackets and dots are stripped from both ends, so (12). gives 12; a digit string too
        // long for an int gives 0.
        string t = label.Trim().Trim('(', ')', '.');
        if (t.Length == 0)
        {
            return 0;
        }
        if (t.All(char.IsDigit))
        {
            return int.TryParse(t, out int v) ? v : 0;
        }
        // A single letter other than i, v or x counts from a: c and (C) both give 3.
        if (t.Length == 1 && char.IsLetter(t[0]) && "ivxIVX".IndexOf(t[0]) < 0)
        {
            return char.ToLowerInvariant(t[0]) - 'a' + 1;
        }
        // Roman numerals, as ParseLabel reads them, give their value: iv gives 4.
        return t.All(c => "ivxlcdm".Contains(c)) || t.All(c => "IVXLCDM".Contains(c)) ? RomanValue(t) : 0;
    }

    RunFormat FormatOf(Letter l, PageInfo pi, RunFormat styleRun, out string key)
    {
        string family = Family(l);
        // Sizes snap to half points: 12.3 becomes 12.5.
        double size = Math.Round(SizeOf(l) * 2) / 2;
        string raw = l.FontName ?? "";
        bool bold = raw.Contains("Bold", StringComparison.OrdinalIgnoreCase) || raw.Contains("Black", StringComparison.OrdinalIgnoreCase)
                    || raw.Contains("Heavy", StringComparison.OrdinalIgnoreCase) || raw.Contains("Semibold", StringComparison.OrdinalIgnoreCase);
        bool italic = raw.Contains("Italic", StringComparison.OrdinalIgnoreCase) || raw.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        try
        {
            FontDetails? fd = l.Font;
            if (fd != null)
            {
                // Either the name or the font's own flags can turn bold or italic on; neither can
                // turn it off.
                bold |= fd.IsBold;
                italic |= fd.IsItalic;
            }
        }
        catch { }

        Rgb? color = null;
        try
        {
            IColor? c = l.Color;
            if (c != null)
            {
                (double cr, double cg, double cb) = c.ToRGBValues();
                // Components are clamped to 0..1 before scaling: 0.5 gives 128.
                var rgb = new Rgb((byte)Math.Round(Math.Clamp(cr, 0, 1) * 255), (byte)Math.Round(Math.Clamp(cg, 0, 1) * 255), (byte)Math.Round(Math.Clamp(cb, 0, 1) * 255));
                // Black is left null, so black text takes the style's colour.
                if (rgb != Rgb.Black)
                {
                    color = rgb;
                }
            }
        }
        catch { }

        // On a plain ground, near-white text drops its colour and falls back to the style's.
        if (_plainGround && color is Rgb c0 && c0.R >= 245 && c0.G >= 245 && c0.B >= 245)
        {
            color = null;
        }

        pi.Links.TryGetValue(l, out string? link);

        // Letters share a run only when every one of these parts matches.
        key = $"{family}|{size}|{bold}|{italic}|{color}|{link}";

        return new RunFormat
        {
            FontFamily = string.Equals(family, styleRun.FontFamily, StringComparison.OrdinalIgnoreCase) ? null : family,
            FontSize = Math.Abs(size - (styleRun.FontSize ?? 0)) > Descent ? size : null,
            Bold = bold == (styleRun.Bold ?? false) ? null : bold,
            Italic = italic == (styleRun.Italic ?? false) ? null : italic,
            Color = color == styleRun.Color ? null : color,
            Hyperlink = link
        };
    }

    static string Family(Letter l)
    {
        string raw = l.FontName ?? "";

        // The cache is static and shared, so it is locked; the key is the raw name, subset tag
        // included, and an empty cleaned name maps to Times New Roman.
        lock (_familyCache)
        {
            if (!_familyCache.TryGetValue(raw, out string? hit))
            {
                hit = CleanFontName(raw);
                if (hit.Length == 0)
                {
                    hit = "Times New Roman";
                }
                _familyCache[raw] = hit;
            }
            return hit;
        }
    }

    internal static string CleanFontName(string raw)
    {
        static bool Style(string part)
        {
            foreach (string t in new[] { "PSMT", "MT", "PS" })
            {
                if (part.EndsWith(t, StringComparison.Ordinal) && part.Length > t.Length)
                {
                    part = part[..^t.Length];
                }
            }
            foreach (string s in new[] { "Bold", "Italic", "Oblique", "Regular", "Roman", "Semibold", "SemiBold", "Demi", "Light", "Medium", "Black", "Heavy", "Book", "Thin", "Extra", "Ultra", "Condensed", "Narrow", "It", "Bd", "Identity" })
            {
                if (part.StartsWith(s, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            // Once a maker's tail is stripped, a segment of one letter or none counts as a style
            // tail.
            return part.Length <= 1;
        }

        string name = raw;
        int plus = name.IndexOf('+');
        // PDF subset fonts carry a six-letter tag and a plus, as in ABCDEF+Arial; only a plus at
        // index 6 is cut, so a plus anywhere else stays in the name.
        if (plus == 6)
        {
            name = name[(plus + 1)..];
        }

        int comma = name.IndexOf(',', StringComparison.Ordinal);
        // A comma at index 0 is ignored so the name is not emptied; Arial,Bold becomes Arial.
        if (comma > 0)
        {
            name = name[..comma];
        }

        // Ghostscript re-subset names keep the source family behind a style tail: TimesNewRomanPS-BoldMT.
        string[] segs = name.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length > 1)
        {
            // The first segment is always kept; segments after it are kept until the first style
            // tail. Worked: TimesNewRomanPS-BoldMT keeps TimesNewRomanPS, loses PS at the marker
            // pass, then spaces into Times New Roman.
            int used = 1;
            while (used < segs.Length && !Style(segs[used]))
            {
                used++;
            }
            name = string.Concat(segs.Take(used));
        }

        // Compound suffixes come first: checking Italic before BoldItalic would leave ArialBold
        // with its Bold never removed. The length guard keeps at least three letters of family.
        foreach (string suffix in new[] { "BoldItalic", "BoldOblique", "Bold", "Italic", "Oblique", "Regular", "Semibold", "Light", "Medium", "Black" })
        {
            if (name.EndsWith(suffix, StringComparison.Ordinal) && name.Length > suffix.Length + 2)
            {
                name = name[..^suffix.Length];
            }
        }

        foreach (string marker in new[] { "PSMT", "MT", "PS" })
        {
            if (name.EndsWith(marker, StringComparison.Ordinal) && name.Length > marker.Length + 3)
            {
                name = name[..^marker.Length];
            }
        }

        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1]))
            {
                sb.Append(' ');
            }
            sb.Append(name[i]);
        }

        return sb.ToString().Replace("Deja Vu", "DejaVu").Trim();
    }

    // A page's horizontal words grouped into rows of gap-separated segments, top to bottom,
    // for the test whether the page is a form.
    List<FormRow> FormRowsOf(PageInfo pi)
    {
        List<Word> words;
        try
        {
            // A page whose words cannot be read gives no rows, which IsForm treats as not a form.
            words = pi.Page.GetWords().Where(w => w.Letters.Count > 0 && !string.IsNullOrWhiteSpace(w.Text)
                && w.TextOrientation == TextOrientation.Horizontal).ToList();
        }
        catch
        {
            return [];
        }

        // Lines by baseline (drifting labels stay with their response), then segments by gap.
        var lines = new List<(double Base, double Size, List<Word> Words)>();
        // PDF Y grows upward, so descending Y runs top to bottom.
        foreach (Word w in words.OrderByDescending(w => w.Letters[0].StartBaseLine.Y))
        {
            double y = w.Letters[0].StartBaseLine.Y - pi.OY;
            double size = w.Letters.Max(SizeOf);
            // A word joins the first line within 20% of the smaller size: 10 pt words within 2 pt.
            // The line keeps its first baseline and its largest size.
            int at = lines.FindIndex(l => Math.Abs(l.Base - y) <= 0.2 * Math.Min(size, l.Size));
            if (at < 0)
            {
                lines.Add((y, size, [w]));
            }
            else
            {
                (double b, double s, List<Word> ws) = lines[at];
                ws.Add(w);
                lines[at] = (b, (Math.Max(s, size)), ws);
            }
        }

        var segs = new List<FormSeg>();
        foreach ((double b, double _, List<Word> ws) in lines)
        {
            FormSeg? cur = null;
            foreach (Word w in ws.OrderBy(w => w.BoundingBox.Left))
            {
                double l = w.BoundingBox.Left - pi.OX;
                double r = w.BoundingBox.Right - pi.OX;
                double size = w.Letters.Max(SizeOf);
                // A gap wider than 1.15 times the larger size starts a segment: more than 11.5 pt
                // for 10 pt text.
                if (cur == null || l - cur.Right > 1.15 * Math.Max(size, cur.Size))
                {
                    cur = new FormSeg { Left = l, Right = r, Baseline = b, Size = size };
                    segs.Add(cur);
                }
                cur.Words.Add(w);
                cur.Right = Math.Max(cur.Right, r);
                cur.Size = Math.Max(cur.Size, size);
            }
        }

        var rows = new List<FormRow>();
        foreach (FormSeg s in segs.OrderByDescending(s => s.Baseline).ThenBy(s => s.Left))
        {
            // A segment joins the latest row it sits at most 0.7 of the smaller size below and
            // overlaps nowhere, allowing 2 pt.
            FormRow? row = rows.LastOrDefault(r => r.Baseline - s.Baseline >= -0.01
                && r.Baseline - s.Baseline <= 0.7 * Math.Min(r.Size, s.Size)
                && !r.Segs.Any(o => o.Left < s.Right + 2 && s.Left < o.Right + 2));
            if (row == null)
            {
                row = new FormRow { Baseline = s.Baseline, Size = s.Size };
                rows.Add(row);
            }
            row.Segs.Add(s);
            row.Size = Math.Max(row.Size, s.Size);
        }

        foreach (FormRow row in rows)
        {
            row.Segs.Sort((a, b) => a.Left.CompareTo(b.Left));
            // The row's baseline becomes that of its segment with the most letters; rows are then
            // re-sorted top down.
            row.Baseline = row.Segs.OrderByDescending(s => s.Words.Sum(w => w.Letters.Count)).First().Baseline;
        }
        rows.Sort((a, b) => b.Baseline.CompareTo(a.Baseline));
        return rows;
    }

    // Rows told apart by whether they share a place, and a printed line of prose never repeats a
    // start: a page of sentences is five to ten segmented lines, every one with start of its own.
    bool IsForm(PageInfo pi, List<FormRow> rows, out string why)
    {
        why = "";
        if (rows.Count < 8)
        {
            why = $"rows {rows.Count}";
            return false;
        }

        var segs = rows.SelectMany(r => r.Segs).ToList();
        double multi = (double)rows.Count(r => r.Segs.Count >= 2) / rows.Count;
        List<double> widths = segs.Select(s => s.Right - s.Left).OrderBy(x => x).ToList();
        // Eight rows or more always give segments, so the median can be read; an even count takes
        // the upper one.
        double typical = widths[widths.Count / 2];
        double wide = (double)rows.Count(r => r.Segs.Max(s => s.Right - s.Left) > 0.55 * pi.W) / rows.Count;

        var colsX = new List<(double X, HashSet<FormRow> Rows)>();
        foreach (FormRow r in rows)
        {
            foreach (FormSeg s in r.Segs)
            {
                // Starts within 6 points share a place, which keeps the first left it saw.
                int at = colsX.FindIndex(c => Math.Abs(c.X - s.Left) <= 6);
                if (at < 0)
                {
                    colsX.Add((s.Left, [r]));
                }
                else
                {
                    colsX[at].Rows.Add(r);
                }
            }
        }
        int places = colsX.Count(c => c.Rows.Count >= 2);
        int columns = colsX.Count(c => c.Rows.Count >= 0.5 * rows.Count);

        why = $"rows {rows.Count} multi {multi:0.00} medianWidth {typical / pi.W:0.00} wide {wide:0.00} places {places} columns {columns}";
        // Worked: 20 rows, 10 of them with two segments, give multi 0.5. It must also have four
        // shared starts and none shared by half the rows.
        return multi >= 0.4 && typical <= Descent * pi.W && wide < 0.2 && places >= 4 && columns < 2;
    }
}
