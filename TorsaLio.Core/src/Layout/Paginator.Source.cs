using TorsaLio.Io.Pdf;
using TorsaLio.Model;
using TorsaLio.Text;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>
    /// The paragraph as the line formatter reads it: the list label (when <paramref name="prefix"/>
    /// holds one) followed by one span per run, each run keeping its own length so that offsets in
    /// the source minus the label are offsets in the paragraph. Page fields, note marks and the
    /// field results <paramref name="fields"/> substitutes keep their place holder in the text and
    /// carry what they show in <see cref="SourceSpan.Shown"/>. <paramref name="obs"/> receives the
    /// inline pictures with their offsets in the source.
    /// </summary>
    public static ParagraphSource BuildSource(Document doc, Paragraph p,
                                              ResolvedParagraphFormat pf,
                                              double firstLine,
                                              FieldValues? fields,
                                              string? prefix,
                                              out List<(ImageData Image, int Offset)> obs,
                                              string? noteMark = null)
    {
        obs = new List<(ImageData, int)>();
        var mark = doc.ResolvedRunFormat(p, p.MarkFormat).Resolve();
        var spans = new List<SourceSpan>();
        var text = new System.Text.StringBuilder();
        prefix ??= "";
        if (prefix.Length > 0)
        {
            // The label is set in the paragraph mark's format, in the list's own colour and size;
            // a bullet from a symbol font already comes as "•", so the font stays the mark's.
            var labelFormat = mark with
            {
                Color = pf.ListBulletColor ?? mark.Color,
                FontSize = pf.ListBulletSize ?? mark.FontSize,
                NominalSize = pf.ListBulletSize ?? mark.NominalSize,
                Underline = false, Strike = false, DoubleStrike = false,
            };
            // The label's closing tab is a tab span of its own, so the formatter can stop it at
            // the label tab.
            string label = prefix.EndsWith('\t') ? prefix[..^1] : prefix;
            if (label.Length > 0)
                spans.Add(new SourceSpan(0, label, labelFormat, RunKind.Text) { IsLabel = true, Label = label });
            if (label.Length < prefix.Length)
                spans.Add(new SourceSpan(label.Length, "\t", labelFormat, RunKind.Tab) { IsLabel = true, Label = "" });
            text.Append(prefix);
        }
        var shownFields = new HashSet<FieldSpan>(ReferenceEqualityComparer.Instance);
        foreach (var r in p.Runs)
        {
            int at = text.Length;
            string own = r.Kind == RunKind.Text ? r.Text : r.PlainText;
            // An empty text run takes no room and makes no span.
            if (own.Length == 0) continue;
            text.Append(own);
            var f = doc.ResolvedRunFormat(p, r.Format).Resolve();
            // A tracked insertion is underlined and a deletion struck through, in its author's colour.
            if (r.Revision is RevisionKind.Inserted or RevisionKind.Deleted)
                f = f with { Color = RevisionColor(r.RevisionAuthor), Underline = f.Underline || r.Revision == RevisionKind.Inserted,
                             Strike = f.Strike || r.Revision == RevisionKind.Deleted };
            var span = new SourceSpan(at, own, f, r.Kind) { Note = r.Note, Image = r.Image, Label = "" };
            string? shown = null;
            switch (r.Kind)
            {
                case RunKind.Image when r.Image != null:
                    obs.Add((r.Image, at));
                    break;
                case RunKind.FootnoteRef:
                    // A note's own text carries a reference run without a note: it shows the mark
                    // of the note it belongs to.
                    shown = r.Note?.Mark is { Length: > 0 } m ? m : noteMark ?? r.Note?.Mark ?? "";
                    break;
                case RunKind.Field when fields is { } fv:
                    shown = r.Field switch
                    {
                        FieldKind.Page => fv.Page,
                        FieldKind.NumPages => fv.NumPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        FieldKind.SectionPages => fv.SectionPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        _ => null,
                    };
                    break;
            }
            // A field the page gives its own result for (STYLEREF in a band): the first of its
            // result runs shows that text, the rest show nothing.
            if (shown == null && fields?.Shown is { } byField && r.InField is { } inField && !r.IsFieldCode
                && byField.TryGetValue(OuterField(inField), out var result))
                shown = shownFields.Add(OuterField(inField)) ? result : "";
            if (shown != null)
                span = span with
                {
                    Shown = shown.Length > 0 ? new List<SourceSpan> { new(0, shown, f, RunKind.Text) } : new List<SourceSpan>(),
                    ShownText = shown,
                };
            spans.Add(span);
        }
        string language = doc.Info.Language;
        SplitForFallbackFonts(spans, language);
        bool hyphenate = doc.AutoHyphenation && !pf.SuppressHyphenation;
        Func<int, Hyphenator?> noHyphens = _ => null;
        return new ParagraphSource
        {
            Text = text.ToString(),
            Spans = spans,
            DefaultFormat = mark,
            Alignment = pf.Alignment,
            FirstLineIndent = firstLine,
            HyphenatorAt = hyphenate ? HyphenatorLookup(doc, spans) : noHyphens,
            Hyphenator = hyphenate ? Hyphenator.For(language) : null,
            HyphenationZone = doc.HyphenationZone,
            HyphenateCaps = doc.HyphenateCaps,
            ConsecutiveHyphenLimit = doc.ConsecutiveHyphenLimit,
            ExactLineHeight = pf.LineSpacingRule == LineSpacingRule.Exact ? pf.LineSpacing : 0,
            DefaultTabStop = pf.DefaultTabStop > 0 ? pf.DefaultTabStop : doc.DefaultTabStop > 0 ? doc.DefaultTabStop : 36,
            Tabs = pf.Tabs ?? Array.Empty<TabStop>(),
            RightTab = pf.RightTabStop,
            RightTabLeader = pf.RightTabLeader,
            // Stops count from the text column's edge; the box starts at the left indent.
            TabOrigin = pf.LeftIndent,
            // A hanging paragraph's first-line tab stops at its left indent.
            HangingStop = firstLine < 0 ? pf.LeftIndent : 0,
            DecimalSeparator = DecimalSeparatorFor(language),
            HangPunctuation = doc.HangingPunctuation,
        };
    }

    /// <summary>Widens the running line scan by one fragment's font: the whole box always, and the
    /// label or the text extent as the fragment is a label or not. A font without metrics adds
    /// nothing.</summary>
    private void Consider(ResolvedRunFormat f, bool fallback, bool eastAsian, bool label, ref LineScan s)
    {
        if (!(eastAsian ? _metrics.TryGetEastAsianMetrics(f.FontFamily, f.Bold, f.Italic, out var m)
                        : _metrics.TryGetMetrics(f.FontFamily, f.Bold, f.Italic, out m)))
            return;
        // Raised and lowered text is measured at 65% of its declared size, as WidenLineBox does.
        double size = f.DeclaredSize * (f.Vertical == VerticalPosition.Normal ? 1.0 : 0.65);
        double ascent = (m.Ascent + m.ExternalLeading) * size;
        double descent = (m.Descent + m.LineGap - m.ExternalLeading) * size;
        s.AMax = Math.Max(s.AMax, ascent);
        s.DMax = Math.Max(s.DMax, descent);
        s.Any = true;
        if (label)
        {
            s.ALabel = Math.Max(s.ALabel, ascent);
            s.DLabel = Math.Max(s.DLabel, descent);
            s.AnyLabel = true;
        }
        else
        {
            s.ANoLabel = Math.Max(s.ANoLabel, ascent);
            s.DNoLabel = Math.Max(s.DNoLabel, descent);
            s.AnyText = true;
        }
        if (!fallback) s.AnyDeclared = true;
    }

    /// <summary>The part <paramref name="from"/>..<paramref name="to"/> of a text span, set in
    /// <paramref name="face"/> where one is given (a fallback face, unless it is the run's own
    /// east-asian font), else in the span's own font.</summary>
    private static SourceSpan Piece(SourceSpan s, int from, int to, string? face) =>
        s with
        {
            Start = s.Start + from,
            Text = s.Text[from..to],
            Format = face == null ? s.Format : s.Format with { FontFamily = face },
            Fallback = face != null && !string.Equals(face, s.Format.EastAsianFont, StringComparison.OrdinalIgnoreCase),
        };
}
