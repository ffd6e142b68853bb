using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Text;

/// <summary>Run properties that carry a text gradient, painted over the run by <see cref="AvaloniaLine"/>.</summary>
public interface IGradientRun
{
    TextGradient? Gradient { get; }
}

/// <summary>Run properties of text raised (positive) or lowered by some points, repainted
/// shifted in its solid colour by <see cref="AvaloniaLine"/>.</summary>
public interface IShiftedRun
{
    double Shift { get; }
    Color Solid { get; }
}

/// <summary>
/// The engine's line formatter over Avalonia's own text formatter: breaks a paragraph into
/// <see cref="AvaloniaLine"/>s set flush left (the paginator places centred and right-aligned
/// lines itself), stretches justified lines, and measures text for the layout.
/// </summary>
public sealed class AvaloniaLineFormatter : ILineFormatter
{
    public IReadOnlyList<FormattedLine> Format(ParagraphSource source, double width) => Format(source, width, null!);

    public IReadOnlyList<FormattedLine> Format(ParagraphSource source, double width, LineWidthProvider perLine)
    {
        var text = source.Text ?? "";
        var runs = new SpanSource(text, source.Spans, source.DefaultFormat, source);
        var lines = new List<FormattedLine>();
        int at = 0;
        TextLineBreak? lastBreak = null;
        AvaloniaLine? previous = null;
        int hyphenRun = 0;
        bool justify = source.Alignment == Alignment.Justify;
        // One pass per line: where the line may start and how wide it may run.
        while (true)
        {
            double x, room;
            if (perLine is not null)
                (x, room) = perLine(lines.Count, previous!);
            else if (lines.Count == 0)
                (x, room) = (source.FirstLineIndent, width - source.FirstLineIndent);
            else
                (x, room) = (0, width);
            room = Math.Max(1, room);
            runs.LineStart = at;
            runs.LineX = x;
            var props = new ParagraphProps(runs.Props(source.DefaultFormat), source.DefaultTabStop > 0 ? source.DefaultTabStop : 36,
                source.ExactLineHeight, lines.Count == 0);
            var tl = TextFormatter.Current.FormatLine(runs, at, room, props, lastBreak);
            int length = tl?.Length ?? 0;
            bool last = tl is null || at + length >= text.Length;
            if (tl is null)
            {
                // An empty paragraph still has one line, the height of its mark's font.
                tl = TextFormatter.Current.FormatLine(new SpanSource("", [], source.DefaultFormat), 0, room, props, null)!;
                length = 0;
            }
            // The paragraph mark itself is not a character of any line.
            if (at + length > text.Length) length = Math.Max(0, text.Length - at);
            int hyphenAt = -1;
            if (!last && !EndsInBreak(text, at + length)
                && (source.ConsecutiveHyphenLimit <= 0 || hyphenRun < source.ConsecutiveHyphenLimit)
                && Hyphenate(source, runs, at, at + length, room, tl.Width, props) is { } split)
            {
                (tl, hyphenAt) = split;
                length = hyphenAt - at;
            }
            hyphenRun = hyphenAt >= 0 ? hyphenRun + 1 : 0;
            if (justify && !last && !EndsInBreak(text, at + length)) Justifier.Justify(tl, room);
            var line = hyphenAt >= 0
                ? new AvaloniaLine(tl, at, length, last, x, source, hyphenAt: hyphenAt) { AvailableWidth = room }
                : new AvaloniaLine(tl, at, length, last, x, source) { AvailableWidth = room };
            lines.Add(line);
            previous = line;
            lastBreak = tl.TextLineBreak;
            if (last || length <= 0) break;
            at += length;
        }
        return lines;
    }

    /// <summary>
    /// The word that did not fit after a line, hyphenated so its first part ends the line: only
    /// where the line leaves more room than the hyphenation zone, and at the last of the
    /// hyphenator's points whose part still fits with its hyphen. Gives the line set again with
    /// the hyphen, and the offset the hyphen stands at; null where no part fits.
    /// </summary>
    private static (TextLine Line, int HyphenAt)? Hyphenate(ParagraphSource source, SpanSource runs, int at, int next,
        double room, double used, TextParagraphProperties props)
    {
        var text = source.Text;
        if (room - used <= source.HyphenationZone) return null;
        int end = next;
        while (end < text.Length && char.IsLetter(text[end])) end++;
        if (end - next < 4 || (end < text.Length && text[end] is not (' ' or '\t' or '\n' or '.' or ',' or ';' or ':' or '!' or '?')))
            return null;
        string word = text[next..end];
        if (!source.HyphenateCaps && word.All(char.IsUpper)) return null;
        var hy = source.HyphenatorAt?.Invoke(next) ?? source.Hyphenator;
        if (hy is null) return null;
        foreach (int k in hy.Points(word).Where(k => k > 0 && k < word.Length).OrderByDescending(k => k))
        {
            var cut = runs.WithHyphen(next + k);
            var tl = TextFormatter.Current.FormatLine(cut, at, room, props, null);
            // It fits when the line takes everything up to the cut and its hyphen.
            if (tl is not null && at + tl.Length >= next + k + 1) return (tl, next + k);
        }
        return null;
    }

    // A line ended by a forced line break is not stretched, as Word leaves it.
    private static bool EndsInBreak(string text, int end) => end > 0 && end <= text.Length && text[end - 1] == '\n';

    public double LineHeight(ResolvedRunFormat format)
    {
        var tl = TextFormatter.Current.FormatLine(new SpanSource("X", [], format), 0, double.PositiveInfinity,
            new ParagraphProps(Props(format), 36, 0, true), null);
        return tl?.Height ?? format.FontSize * 1.2;
    }

    public double MeasureWidth(string text, ResolvedRunFormat format)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var tl = TextFormatter.Current.FormatLine(new SpanSource(text, [], format), 0, double.PositiveInfinity,
            new ParagraphProps(Props(format), 36, 0, true), null);
        return tl?.WidthIncludingTrailingWhitespace ?? 0;
    }

    /// <summary>A field's shown result set as one line, for mapping carets into it.</summary>
    public static class ShownFieldRun
    {
        public static TextLine LineOf(IReadOnlyList<SourceSpan> shown, string text, ResolvedRunFormat format)
        {
            var src = new SpanSource(text, shown, format);
            return TextFormatter.Current.FormatLine(src, 0, double.PositiveInfinity,
                new ParagraphProps(Props(format), 36, 0, true), null)
                ?? TextFormatter.Current.FormatLine(new SpanSource(" ", [], format), 0, double.PositiveInfinity,
                    new ParagraphProps(Props(format), 36, 0, true), null)!;
        }
    }

    // ---------------------------------------------------------------- runs

    /// <summary>The Avalonia look of one resolved run format.</summary>
    internal static RunProps Props(ResolvedRunFormat f)
    {
        // Super- and subscript are set at 65% of the size, on the shifted baseline.
        bool shifted = f.Vertical != VerticalPosition.Normal;
        double size = Math.Max(1, f.FontSize * (shifted ? 0.65 : 1));
        var family = FontFamilies.Resolve(f.FontFamily);
        var face = new Typeface(family, f.Italic ? ItalicOf(family) : FontStyle.Normal, f.Bold ? FontWeight.Bold : FontWeight.Normal);
        var ink = f.Gradient?.First ?? f.Color;
        var solid = Color.FromRgb(ink.R, ink.G, ink.B);
        TextDecorationCollection? deco = f.Strike || f.DoubleStrike ? TextDecorations.Strikethrough : null;
        IBrush? back = f.Highlight is { } h ? new ImmutableSolidColorBrush(Color.FromRgb(h.R, h.G, h.B)) : null;
        var baseline = f.Vertical switch
        {
            VerticalPosition.Superscript => BaselineAlignment.Superscript,
            VerticalPosition.Subscript => BaselineAlignment.Subscript,
            _ => BaselineAlignment.Baseline,
        };
        CultureInfo? culture = null;
        if (!string.IsNullOrEmpty(f.Language))
            try { culture = CultureInfo.GetCultureInfo(f.Language); } catch (CultureNotFoundException) { }
        return new RunProps(face, size, deco, solid, back, baseline, culture, f.Gradient, f.Position);
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<FontFamily, FontStyle> Slants = new();

    /// <summary>The slanted style a family holds: a family with oblique faces and no italic one
    /// (DejaVu Sans) is asked for oblique, since asked for italic Avalonia may hand back the face
    /// of the other weight.</summary>
    private static FontStyle ItalicOf(FontFamily family) => Slants.GetOrAdd(family, f =>
        f.FamilyTypefaces.Any(t => t.Style == FontStyle.Oblique) && !f.FamilyTypefaces.Any(t => t.Style == FontStyle.Italic)
            ? FontStyle.Oblique : FontStyle.Italic);

    internal sealed class RunProps : TextRunProperties, IGradientRun, IShiftedRun
    {
        private readonly IBrush _ink;

        public RunProps(Typeface face, double size, TextDecorationCollection? deco, Color solid, IBrush? back,
            BaselineAlignment baseline, CultureInfo? culture, TextGradient? gradient, double shift)
        {
            Typeface = face;
            FontRenderingEmSize = size;
            TextDecorations = deco;
            Solid = solid;
            // A shifted run is painted only where it is shifted to; the gradient pass paints it.
            _ink = shift != 0 ? Brushes.Transparent : new ImmutableSolidColorBrush(solid);
            BackgroundBrush = back;
            BaselineAlignment = baseline;
            CultureInfo = culture;
            Gradient = gradient;
            Shift = shift;
        }

        public override Typeface Typeface { get; }
        public override double FontRenderingEmSize { get; }
        public override TextDecorationCollection? TextDecorations { get; }
        public override IBrush? ForegroundBrush => _ink;
        public override IBrush? BackgroundBrush { get; }
        public override BaselineAlignment BaselineAlignment { get; }
        public override CultureInfo? CultureInfo { get; }
        public TextGradient? Gradient { get; }
        public double Shift { get; }
        public Color Solid { get; }
    }

    /// <summary>
    /// The paragraph's text as runs for Avalonia's formatter, one per source span: a field or a
    /// note mark shows its result in its placeholder's place, an inline picture takes its own
    /// size, and each tab reaches the stop it goes to, measured from the start of the line being
    /// set (<see cref="LineStart"/>, whose origin stands <see cref="LineX"/> into the box).
    /// </summary>
    private sealed class SpanSource : ITextSource
    {
        private readonly string _text;
        private readonly IReadOnlyList<SourceSpan> _spans;
        private readonly RunProps _default;
        private readonly ParagraphSource? _para;
        private readonly int _limit;
        private readonly Dictionary<ResolvedRunFormat, RunProps> _props;

        public SpanSource(string text, IReadOnlyList<SourceSpan> spans, ResolvedRunFormat defaultFormat,
            ParagraphSource? para = null)
            : this(text, spans, AvaloniaLineFormatter.Props(defaultFormat), para, text.Length, new Dictionary<ResolvedRunFormat, RunProps>())
        {
        }

        private SpanSource(string text, IReadOnlyList<SourceSpan> spans, RunProps defaults, ParagraphSource? para,
            int limit, Dictionary<ResolvedRunFormat, RunProps> props)
        {
            _text = text;
            _spans = spans;
            _default = defaults;
            _para = para;
            _limit = limit;
            _props = props;
        }

        private int _hyphen = -1;

        /// <summary>The same text cut at <paramref name="at"/>, where a hyphen stands in.</summary>
        public SpanSource WithHyphen(int at) =>
            new(_text, _spans, _default, _para, at + 1, _props) { LineStart = LineStart, LineX = LineX, _hyphen = at };

        public int LineStart { get; set; }
        public double LineX { get; set; }

        public RunProps Props(ResolvedRunFormat f)
        {
            if (!_props.TryGetValue(f, out var p)) _props[f] = p = AvaloniaLineFormatter.Props(f);
            return p;
        }

        public TextRun? GetTextRun(int index)
        {
            if (index >= _limit) return new TextEndOfParagraph();
            // The span holding the index runs to its end; text no span covers takes the default.
            int end = _limit;
            SourceSpan? span = null;
            foreach (var s in _spans)
            {
                int s0 = s.Start, s1 = s.Start + s.Text.Length;
                if (index >= s0 && index < s1) { span = s; end = Math.Min(end, s1); break; }
                if (s0 > index) end = Math.Min(end, s0);
            }
            var props = span is null ? _default : Props(span.Format);
            // The hyphen takes the format of the letter before it.
            if (index == _hyphen)
            {
                var before = _spans.FirstOrDefault(s => index - 1 >= s.Start && index - 1 < s.Start + s.Text.Length);
                return new TextCharacters("-", before is null ? _default : Props(before.Format));
            }
            if (_hyphen > index) end = Math.Min(end, _hyphen);
            if (span is { Shown: not null } shown && index == shown.Start)
                return new ShownRun(ShownFieldRun.LineOf(shown.Shown, shown.ShownText ?? "", shown.Format), shown.Text.Length, props);
            if (span is { Kind: RunKind.Image, Image: { } image })
                return new PictureRun(image, props);
            if (_text[index] == '\t')
                return new TabRun(TabWidth(index, out var leader), leader, props);
            // Text runs stop at the next tab, which is a run of its own.
            int tab = _text.IndexOf('\t', index, end - index);
            if (tab > index) end = tab;
            string piece = _text.Substring(index, end - index);
            // Capitals are shown one for one, so offsets stay those of the text.
            if (span is { Format.AllCaps: true })
            {
                var upper = piece.ToCharArray();
                for (int i = 0; i < upper.Length; i++) upper[i] = char.ToUpperInvariant(upper[i]);
                piece = new string(upper);
            }
            return new TextCharacters(piece, props);
        }

        /// <summary>How wide the set text from <paramref name="from"/> to <paramref name="to"/> is,
        /// tabs included, on the line being set.</summary>
        private double Width(int from, int to)
        {
            if (to <= from) return 0;
            var part = new SpanSource(_text, _spans, _default, _para, to, _props) { LineStart = LineStart, LineX = LineX };
            var tl = TextFormatter.Current.FormatLine(part, from, double.PositiveInfinity,
                new ParagraphProps(_default, _para?.DefaultTabStop ?? 36, 0, false), null);
            return tl?.WidthIncludingTrailingWhitespace ?? 0;
        }

        /// <summary>The advance of the tab at <paramref name="at"/>: to the next stop past the pen,
        /// the custom stops first, then the label's and the hanging indent's, then the defaults.
        /// A right, centred or decimal stop takes the text after the tab into account.</summary>
        private double TabWidth(int at, out TabLeader leader)
        {
            leader = TabLeader.None;
            var p = _para;
            double pen = Width(LineStart, at);
            if (p is null) return Math.Max(1, (Math.Floor(pen / 36) + 1) * 36 - pen);
            // Stops count from the column edge; the line's origin stands at the left indent plus
            // its own offset (a hanging first line starts left of the indent).
            double leftIndent = p.FirstLineIndent < 0 ? p.HangingStop : p.TabOrigin;
            double origin = leftIndent + LineX;
            double best = double.MaxValue;
            TabKind kind = TabKind.Left;
            foreach (var stop in p.Tabs ?? [])
            {
                if (stop.Kind == TabKind.Clear) continue;
                double x = stop.Position - origin;
                if (x > pen + 0.01 && x < best) { best = x; kind = stop.Kind; leader = stop.Leader; }
            }
            bool firstTab = _text.IndexOf('\t', LineStart) == at;
            // A list label's tab stops at the label tab, measured from the left indent.
            if (p.HasLabel && LineStart == 0 && firstTab && p.LabelTab - LineX > pen + 0.01 && p.LabelTab - LineX < best)
            { best = p.LabelTab - LineX; kind = TabKind.Left; leader = TabLeader.None; }
            // A hanging first line's tab stops at the left indent.
            if (LineStart == 0 && p.FirstLineIndent < 0 && -LineX > pen + 0.01 && -LineX < best)
            { best = -LineX; kind = TabKind.Left; leader = TabLeader.None; }
            // The paragraph's own right stop, with its dot leader where it has one.
            if (p.RightTab > 0 && best == double.MaxValue && p.RightTab - LineX > pen + 0.01)
            { best = p.RightTab - LineX; kind = TabKind.Right; leader = p.RightTabLeader ? TabLeader.Dot : TabLeader.None; }
            if (best == double.MaxValue)
            {
                double step = p.DefaultTabStop > 0 ? p.DefaultTabStop : 36;
                best = (Math.Floor((pen + origin + 0.01) / step) + 1) * step - origin;
                kind = TabKind.Left;
            }
            double width = best - pen;
            if (kind is TabKind.Right or TabKind.Center or TabKind.Decimal)
            {
                // The text after the tab, up to the next tab or break, aligns on the stop.
                int next = at + 1;
                while (next < _limit && _text[next] is not ('\t' or '\n')) next++;
                int upTo = next;
                if (kind == TabKind.Decimal)
                {
                    int sep = _text.IndexOf(p.DecimalSeparator, at + 1, next - at - 1);
                    if (sep >= 0) upTo = sep;
                }
                double after = Width(at + 1, upTo);
                width -= kind == TabKind.Center ? after / 2 : after;
            }
            return Math.Max(0.5, width);
        }
    }

    /// <summary>A tab: blank space to its stop, or the stop's leader dots or rule.</summary>
    internal sealed class TabRun : DrawableTextRun
    {
        private readonly double _width;
        private readonly TabLeader _leader;

        public TabRun(double width, TabLeader leader, TextRunProperties props)
        {
            _width = width;
            _leader = leader;
            Properties = props;
        }

        public override int Length => 1;
        public override TextRunProperties? Properties { get; }
        // No height of its own: the run stands on the baseline, which is its origin.
        public override Size Size => new(_width, 0);
        public override double Baseline => 0;

        public override void Draw(DrawingContext drawingContext, Point origin)
        {
            // Leaders end flush at the stop, as Word sets them.
            if (Leader() is { } all)
                drawingContext.DrawText(all.Set, new Point(origin.X + _width - all.Set.WidthIncludingTrailingWhitespace, origin.Y - all.Set.Baseline));
        }

        /// <summary>The leader's marks, as many as the tab holds; null where it has none.</summary>
        internal (string Text, FormattedText Set)? Leader()
        {
            if (_leader == TabLeader.None || Properties is not { } p) return null;
            string mark = _leader switch
            {
                TabLeader.Hyphen => "-",
                TabLeader.Underscore or TabLeader.Heavy => "_",
                TabLeader.MiddleDot => "\u00B7",
                _ => ".",
            };
            var one = new FormattedText(mark, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, p.Typeface,
                p.FontRenderingEmSize, p.ForegroundBrush);
            double w = Math.Max(0.5, one.WidthIncludingTrailingWhitespace);
            int n = (int)Math.Floor((_width - w / 2) / w);
            if (n <= 0) return null;
            string text = string.Concat(Enumerable.Repeat(mark, n));
            return (text, new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, p.Typeface, p.FontRenderingEmSize, p.ForegroundBrush));
        }
    }

    /// <summary>A field's or a note mark's shown result, standing in its placeholder's place.</summary>
    private sealed class ShownRun : DrawableTextRun
    {
        private readonly TextLine _shown;
        private readonly int _length;

        public ShownRun(TextLine shown, int length, TextRunProperties props)
        {
            _shown = shown;
            _length = Math.Max(1, length);
            Properties = props;
        }

        public override int Length => _length;
        public override TextRunProperties? Properties { get; }
        public override Size Size => new(_shown.WidthIncludingTrailingWhitespace, _shown.Height);
        public override double Baseline => _shown.Baseline;
        public override void Draw(DrawingContext drawingContext, Point origin) => _shown.Draw(drawingContext, origin);
    }

    /// <summary>An inline picture: its own size, standing on the baseline.</summary>
    private sealed class PictureRun : DrawableTextRun
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ImageData, Avalonia.Media.Imaging.Bitmap?> Decoded = new();
        private readonly ImageData _image;

        public PictureRun(ImageData image, TextRunProperties props)
        {
            _image = image;
            Properties = props;
        }

        public override int Length => 1;
        public override TextRunProperties? Properties { get; }
        public override Size Size => new(Math.Max(0, _image.WidthPt), Math.Max(0, _image.HeightPt));
        public override double Baseline => Math.Max(0, _image.HeightPt);

        public override void Draw(DrawingContext drawingContext, Point origin)
        {
            var bmp = Decoded.GetValue(_image, img =>
            {
                // A picture that does not decode is drawn as nothing rather than failing the page.
                try { using var ms = new MemoryStream(img.Bytes); return new Avalonia.Media.Imaging.Bitmap(ms); }
                catch { return null; }
            });
            if (bmp is not null) drawingContext.DrawImage(bmp, new Rect(origin, Size));
        }
    }

    /// <summary>Flush-left, wrapping, with the paragraph's default tab interval and, where the
    /// spacing is exact, its fixed line height.</summary>
    private sealed class ParagraphProps : TextParagraphProperties
    {
        public ParagraphProps(TextRunProperties defaults, double tab, double exactHeight, bool first)
        {
            DefaultTextRunProperties = defaults;
            DefaultIncrementalTab = tab;
            LineHeight = exactHeight > 0 ? exactHeight : double.NaN;
            FirstLineInParagraph = first;
        }

        public override FlowDirection FlowDirection => FlowDirection.LeftToRight;
        public override TextAlignment TextAlignment => TextAlignment.Left;
        public override double LineHeight { get; }
        public override bool FirstLineInParagraph { get; }
        public override TextRunProperties DefaultTextRunProperties { get; }
        public override TextWrapping TextWrapping => TextWrapping.Wrap;
        public override double Indent => 0;
        public override double DefaultIncrementalTab { get; }
    }
}
