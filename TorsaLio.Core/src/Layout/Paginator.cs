/*
 * Lays a document out into pages and supports that layout in three ways: it measures display-line
 * boxes under either the Word or the Writer line model, patches one re-formatted paragraph in
 * place when its placement cannot change, and generates the entries of contents, figure-list,
 * bibliography and index fields. Layout runs a first pass, then repeats passes while
 * cross-references, generated field entries or page-anchored frames change, so field page numbers
 * settle against the final pagination. The _writer flag set at the start of Layout decides which
 * box BoxOf returns. PatchParagraph depends on the per-paragraph cache keyed by paragraph
 * identity. IndexKey and IndexLevels are static helpers for sorting and splitting index entries.
 */
using System.Globalization;
using System.Text;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Citations;
using TorsaLio.Io.Pdf;

namespace TorsaLio.Layout;

/// <summary>
/// Places formatted lines onto pages.
/// </summary>
public sealed partial class Paginator
{
    /// <summary>
    /// Line formatter; Layout sets its WriterModel to match the document before any pass.
    /// </summary>
    readonly ILineFormatter _fmt;
    
    /// <summary>
    /// Font metric source from PdfWriter.EnsureFonts; its MissingScripts list is cleared at the
    /// start of each Layout.
    /// </summary>
    readonly FontFileResolver _metrics;

    /// <summary>
    /// Page-anchored frames from an earlier pass, keyed by page number; each Layout resets it to
    /// null, and the loop replaces it when a pass finds frames on different pages.
    /// </summary>
    Dictionary<int, List<(FloatingFrame Frame, Paragraph Para)>>? _preplaced;
    /// <summary>
    /// Each character here folds to the character at the same position in FoldTo, so the two
    /// strings must keep equal length and the same order.
    /// </summary>
    const string FoldFrom = "ÀÁÂÃÄÅÇÈÉÊËÌÍÎÏÑÒÓÔÕÖÙÚÛÜÝàáâãäåçèéêëìíîïñòóôõöùúûüýÿĀāĂăĄąĆćĈĉĊċČčĎďĒēĔĕĖėĘęĚěĜĝĞğĠġĢģĤĥĨĩĪīĬĭĮįİĴĵĶķĹĺĻļĽľŃńŅņŇňŌōŎŏŐőŔŕŖŗŘřŚśŜŝŞşŠšŢţŤťŨũŪūŬŭŮůŰűŲųŴŵŶŷŸŹźŻżŽžƠơƯưǍǎǏǐǑǒǓǔǕǖǗǘǙǚǛǜǞǟǠǡǦǧǨǩǪǫǬǭǰǴǵǸǹǺǻȀȁȂȃȄȅȆȇȈȉȊȋȌȍȎȏȐȑȒȓȔȕȖȗȘșȚțȞȟȦȧȨȩȪȫȬȭȮȯȰȱȲȳØøĐđŁłĦħŦŧıÐð";
    const string FoldTo   = "AAAAAACEEEEIIIINOOOOOUUUUYaaaaaaceeeeiiiinooooouuuuyyAaAaAaCcCcCcCcDdEeEeEeEeEeGgGgGgGgHhIiIiIiIiIJjKkLlLlLlNnNnNnOoOoOoRrRrRrSsSsSsSsTtTtUuUuUuUuUuUuWwYyYZzZzZzOoUuAaIiOoUuUuUuUuUuAaAaGgKkOoOojGgNnAaAaAaEeEeIiIiOoOoRrRrUuUuSsTtHhAaEeOoOoOoOoYyOoDdLlHhTtiDd";
    public const double NoteRuleLength = 144;
    public const double NoteRuleThickness = 0.75;
    public const double NoteRuleAscentFraction = 0.75;
    public const double BorderSideExtra = 1.5;
    /// <summary>
    /// Formatting per paragraph, keyed by object identity, so two paragraphs with equal content
    /// keep separate entries; PatchParagraph reuses the cached width, format, first-line data and
    /// source.
    /// </summary>
    readonly Dictionary<Paragraph, Cached> _cache =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The same frames as _preplaced, flattened into an identity set; it is rebuilt whenever
    /// _preplaced is replaced.
    /// </summary>
    readonly HashSet<FloatingFrame> _preplacedSet = new HashSet<FloatingFrame>(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// True when the document uses the Writer layout model; set at the start of Layout and read by
    /// BoxOf.
    /// </summary>
    bool _writer;

    readonly Dictionary<(Footnote, int), double> _noteHeights = new();

    readonly Paragraph _sepPara = new() {          // single-spaced, no gap
        StyleId = "Normal",
        Format = new ParagraphFormat {
            LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1.0,
            SpaceBefore = 0, SpaceAfter = 0 }};
    
    readonly Dictionary<int, (double Above, double Height)> _noteSep = new();

    public Paginator(ILineFormatter formatter) {
        _fmt = formatter;
        _metrics = PdfWriter.EnsureFonts();
    }

    /// Layout to render from: the screen layout when the document needs no render copy and the
    /// layout belongs to it, otherwise a fresh layout of the render copy.
    public static DocumentLayout LayoutForRender(ILineFormatter formatter, Document doc, DocumentLayout? screen = null) {
        // The screen layout is reused only when it was made from this very document object, not an
        // equal one, and the document needs no separate render copy.
        if (!doc.NeedsRenderCopy() && screen != null && ReferenceEquals(screen.Document, doc)) {
            return screen;
        }
        // A fresh paginator keeps its cache and frame state apart from the caller's.
        return new Paginator(formatter).Layout(doc.ForRender());
    }

    /// Height and baseline of a display line: Writer's own line box when the Writer model is on
    /// and the line's fonts give one, Word's line box otherwise.
    LineBoxMetrics BoxOf(FormattedLine line, ParagraphSource src) {
        // Image lines always take Word's box, since the Writer metrics give them zero height.
        if (!_writer || line is ImageLine) {
            return WordLineBox(line, src);
        }
        var m = WriterLineMetrics(line, src);
        double a = m.Height, b = m.Ascent;
        // The negated test sends a NaN height to Word's box as well as zero from a line with no
        // usable Writer fonts.
        if (!(a > 0)) {
            return WordLineBox(line, src);
        }
        // Writer's box puts the baseline at leading plus ascent and reports its full height as the
        // third value too.
        return new LineBoxMetrics(a, b, a);
    }

    /// Running font metrics over the fragments of one display line.
    struct LineScan {
        public double AMax, DMax, ANoLabel, DNoLabel, ALabel, DLabel;
        public bool Any, AnyDeclared, AnyLabel, AnyText;
    }

    /// Word's own display-line box for a line: the natural height of the line's own fragments.
    LineBoxMetrics WordLineBox(FormattedLine line, ParagraphSource src) {
        var s = new LineScan();
        // An image line keeps its own height and baseline; the third value is the default font's
        // natural height, e.g. a 10 pt font without metrics gives 10 × 1.2 = 12.
        if (line is ImageLine img) {
            double dh = _metrics.TryGetMetrics(src.DefaultFormat.FontFamily, src.DefaultFormat.Bold,
                src.DefaultFormat.Italic, out var m)
                ? (m.Ascent + m.Descent + m.LineGap) * src.DefaultFormat.FontSize
                : src.DefaultFormat.FontSize * 1.2;
            return new LineBoxMetrics(img.Height, img.Baseline, dh);
        }
        double imgH = 0;
        foreach (var span in src.Spans) {
            // Spans wholly outside [line.Start, line.End) are skipped, so a span ending exactly at
            // line.Start touches no character of the line.
            if (span.Start >= line.End || span.Start + span.Text.Length <= line.Start ||
                span.Kind == RunKind.LineBreak) {
                continue;
            }
            if (span.Kind == RunKind.Image) {
                // The line is at least as tall as the tallest graphic on it.
                var graphic = span.Image;
                if (graphic != null) {
                    imgH = Math.Max(imgH, graphic.HeightPt);
                }
                continue;
            }
            // The East Asian test looks only at the part of the span's text inside this line, with
            // offsets taken relative to the span's start.
            Consider(span.Format, span.Fallback,
                FontFileResolver.HasEastAsian(span.Text, line.Start - span.Start, line.End - span.Start),
                span.IsLabel, ref s);
        }
        if (imgH > 0) {
            // When no text span gave metrics, the default format is tried first, then the
            // formatter's natural height is split around the line's existing descent.
            if (!s.Any) {
                Consider(src.DefaultFormat, false, false, false, ref s);
            }
            if (!s.Any) {
                double natural = _fmt.LineHeight(src.DefaultFormat);
                double below = Math.Max(0, line.Height - line.Baseline);
                // Example: natural height 14, line height 50 and baseline 46 give descent 4 and
                // ascent 10; the ascent is clamped at zero.
                s.AMax = Math.Max(0, natural - below);
                s.DMax = below;
                s.Any = true;
            }
            double text = s.AMax + s.DMax;
            // The line has text of its own only if something other than object-replacement
            // characters, word joiners, spaces and tabs lies in its range; the length is clamped
            // to the text's end.
            bool ownText = line.Length > 0 && src.Text.AsSpan(line.Start,
                Math.Min(line.Length, src.Text.Length - line.Start)).ToString().Trim(
                '\uFFFC', '\u2060', ' ', '\t').Length > 0;
            // The baseline sits at the taller of the text's ascent and the graphic; the line's
            // own text adds its descent beneath it.
            double baseline = Math.Max(s.AMax, imgH);
            double descent = ownText ? s.DMax : 0;
            // Example: ascent 9, descent 3 and a 40 pt graphic give baseline 40 and height 43 with
            // own text, or 40 without; the third value stays the text's 12.
            return new(baseline + descent, baseline, text);
        }
        // An empty line, or one whose spans gave no metrics, takes the paragraph's default format.
        if (!s.Any || line.Length == 0) {
            Consider(src.DefaultFormat, false, false, false, ref s);
        }
        if (!s.Any) {
            // With no metrics at all, the formatter's own height and baseline stand.
            return new(line.Height, line.Baseline, line.Height);
        }
        // When a line mixes a label with text and the label's box is the shorter one, the third
        // value is the label's height rather than the full height.
        if (s.AnyLabel && s.AnyText && s.ALabel + s.DLabel < s.AMax + s.DMax) {
            return new(s.AMax + s.DMax, s.AMax, s.ALabel + s.DLabel);
        }
        return new(s.AMax + s.DMax, s.AMax, s.AMax + s.DMax);
    }

    /// Writer height alone.
    double WriterLineHeight(FormattedLine line, ParagraphSource src) =>
        WriterLineMetrics(line, src).Height;

    /// Writer's own line box for a line: ascent + descent + leading, and the baseline
    /// (leading + ascent), from the Writer metrics of the line's text fonts.
    (double Height, double Ascent) WriterLineMetrics(FormattedLine line, ParagraphSource src) {
        if (line is ImageLine) {
            return (0, 0);
        }
        double asc = 0, desc = 0, gap = 0;
        bool any = false;
        // Fonts without Writer metrics are skipped and leave any false, so such a line falls back
        // to the default format and then to zero.
        void Consider(ResolvedRunFormat f) {
            if (!_metrics.TryGetWriterMetrics(f.FontFamily, f.Bold, f.Italic, out var m)) {
                return;
            }
            // Raised or lowered text is measured at 0.65 of its declared size, e.g. a 12 pt
            // superscript scales the metrics by 7.8.
            double scale = f.DeclaredSize * (f.Vertical != VerticalPosition.Normal ? 0.65 : 1.0);
            asc = Math.Max(asc, m.Ascent * scale);
            desc = Math.Max(desc, m.Descent * scale);
            gap = Math.Max(gap, m.LineGap * scale);
            any = true;
        }
        foreach (var span in src.Spans) {
            if (span.Start >= line.End || span.Start + span.Text.Length <= line.Start ||
                span.Kind == RunKind.LineBreak || span.Kind == RunKind.Image) {
                continue;
            }
            Consider(span.Format);
        }
        if (!any || line.Length == 0) {
            Consider(src.DefaultFormat);
        }
        // Example: ascent 9, descent 3 and gap 1 give height 13 and baseline 10.
        return any ? (asc + desc + gap, gap + asc) : (0, 0);
    }

    /// Drops the cached paragraph formatting.
    public void ClearCache() {
        // PatchParagraph reads this cache, so until it is filled again every patch is declined.
        _cache.Clear();
    }

    /// Re-formats one paragraph whose lines all sit on one page and puts the new lines in
    /// place of the old ones. Returns false when the change needs a full layout.
    public bool PatchParagraph(DocumentLayout layout, Document doc, EditContext ctx, int index) {
        // Each guard below returns false before anything changes, leaving the layout as it was for
        // a full layout.
        var old = layout.LinesOf(ctx, index);
        if (old.Count == 0) {
            return false;
        }
        int page = layout.PageOf(old[0]);
        // ReplaceLines works on one page, so every old line must be on the first line's page and
        // none may be a frame.
        foreach (var box in old) {
            if (layout.PageOf(box) != page || box.IsFrame) {
                return false;
            }
        }
        // The paragraph list comes from the edit context: the band first, then the cell's
        // paragraphs, then the body.
        var paras = ctx.Band ?? ctx.Cell?.Paragraphs ?? doc.Paragraphs;
        if (index < 0 || index >= paras.Count) {
            return false;
        }
        var para = paras[index];
        var first = old[0];
        // A line list whose first line belongs to another paragraph object is refused.
        if (!ReferenceEquals(first.Paragraph, para)) {
            return false;
        }
        if (!_cache.TryGetValue(para, out var cached) || cached.Width <= 0) {
            return false;
        }
        Table? table = null;
        // A paragraph in a cell resolves its format against its table.
        if (ctx.Cell != null && doc.LocateCell(ctx.Cell) is { } loc) {
            table = loc.Item1;
        }
        var format = doc.ResolvedParagraphFormat(para, table).Resolve();
        if (format.Alignment is Alignment.Center or Alignment.Right) {
            return false;
        }
        // What places the paragraph (its indents, its space before and after) needs a full layout.
        if (cached.Format is not { } was || was.RightIndent != format.RightIndent || was.FirstLineIndent != format.FirstLineIndent
            || was.SpaceBefore != format.SpaceBefore || was.SpaceAfter != format.SpaceAfter) {
            return false;
        }
        // A note's paragraph shows the note's mark, as the full layout formats it.
        string? mark = ctx.Band == null ? null : doc.NotesInOrder(false).Concat(doc.NotesInOrder(true))
            .FirstOrDefault(n => ReferenceEquals(n.Paragraphs, ctx.Band))?.Mark;
        // Only body paragraphs pass their index to FormatBody; cell and band paragraphs pass -1.
        var fresh = FormatBody(doc, para, cached.Width, format, cached.FirstLine,
            ctx.Cell == null && ctx.Band == null ? index : -1, null, mark);
        var lines = fresh.Lines;
        // A paragraph whose left indent moved (a list put on or off) needs its box placed anew.
        if (lines.Count == 0 || Math.Abs(fresh.Source.TabOrigin - cached.Source.TabOrigin) > 0.01) {
            return false;
        }
        // Recovers the paragraph's left edge by removing the first old line's own offset, so each
        // new line's offset can be added back.
        double x = first.X - first.Line.XOffset;
        double y = first.Top;
        double oldBottom = old[old.Count - 1].Top + old[old.Count - 1].Advance;
        var boxes = new List<LineBox>(lines.Count);
        for (int i = 0; i < lines.Count; i++) {
            // When the paragraph gains lines, the extras take the last old line as their model;
            // e.g. with three old lines and four new ones, the fourth is modelled on the third.
            var model = old[Math.Min(i, old.Count - 1)];
            // Each new line takes its model's advance, so a line that grew or shrank (a picture
            // put in, a size changed) needs a full layout.
            if (Math.Abs(lines[i].Height - model.Line.Height) > 0.01) {
                return false;
            }
            // Y keeps the model's baseline distance below its top; the other placement fields copy
            // the first old line.
            boxes.Add(new LineBox {
                Paragraph = para, ParagraphIndex = first.ParagraphIndex, Line = lines[i],
                X = x + lines[i].XOffset, Y = y + (model.Y - model.Top), Top = y,
                Advance = model.Advance, WriterHeight = model.WriterHeight,
                WriterAscent = model.WriterAscent, ColumnWidth = first.ColumnWidth,
                IsBand = first.IsBand, IsFootnote = first.IsFootnote, Cell = first.Cell,
                CellParagraphIndex = first.CellParagraphIndex,
                IsRepeatedHeader = first.IsRepeatedHeader, Band = first.Band,
                BandParagraphIndex = first.BandParagraphIndex });
            // y ends at the old bottom unless the line count changed; the difference is the shift
            // passed to ReplaceLines.
            y += model.Advance;
        }
        layout.ReplaceLines(page, old, boxes, y - oldBottom, oldBottom);
        // The new lines carry their change bars as the full layout gives them.
        MarkChangedLines(layout, boxes);
        return true;
    }

    /// Lays the document out, then repeats the layout (at most eight more times) while
    /// cross-references, generated contents or page-anchored frames change.
    public DocumentLayout Layout(Document doc) {
        // All per-layout state is reset here, so one paginator can lay out several documents in
        // turn.
        _writer = doc.LayoutModel == LayoutModel.Writer;
        _fmt.WriterModel = _writer;
        _metrics.MissingScripts.Clear();
        _preplaced = null;
        _preplacedSet.Clear();
        var layout = LayoutOnce(doc);
        var frames = AbsoluteFramePages(layout);
        for (int pass = 0; pass < 8; pass++) {
            bool changed = false;
            if (doc.HasLiveFields && CrossReferences.Resolve(doc, layout)) {
                changed = true;
            }
            if (doc.HasFieldContents) {
                foreach (var para in doc.Paragraphs) {
                    var spec = para.TocField;
                    if (spec == null) {
                        continue;
                    }
                    // Entries are regenerated from this pass's layout and replaced only when their
                    // signature changes, which is what lets the loop stop.
                    var (entries, signature) = GenerateEntries(doc, spec, layout,
                        doc.SectionFor(doc.Paragraphs.IndexOf(para)), para);
                    if (signature != spec.LastSignature) {
                        spec.Generated = entries;
                        spec.LastSignature = signature;
                        changed = true;
                    }
                }
            }
            // Frames are re-seated only in the first three passes, so frames that keep moving
            // between pages cannot prolong the loop past that point.
            if (pass < 3 && frames.Count > 0 && !SamePages(frames, _preplaced)) {
                _preplaced = frames;
                _preplacedSet.Clear();
                foreach (var list in frames.Values) {
                    foreach (var (frame, _) in list) {
                        _preplacedSet.Add(frame);
                    }
                }
                changed = true;
            }
            // A pass with no change means cross-references, entries and frames all agree with the
            // layout.
            if (!changed) {
                break;
            }
            layout = LayoutOnce(doc);
            frames = AbsoluteFramePages(layout);
        }
        // Column rules are added once, to the final layout only.
        AddColumnRules(doc, layout);
        return layout;
    }

    /// Entries of a contents, figure-list, bibliography or index field, with a signature that
    /// changes whenever the entries or their page numbers do.
    static (List<Paragraph> Entries, string Signature) GenerateEntries(Document doc, TocFieldSpec spec,
        DocumentLayout layout, SectionProperties section, Paragraph field) {
        if (spec.IsIndex) {
            return GenerateIndex(doc, spec, layout, section, field);
        }
        if (spec.IsBibliography) {
            var sources = CitationFields.Bibliography(doc, spec.Instruction, field);
            // With no live sources, clones of the cached entries are shown; the "(cached)" prefix
            // keeps their signature apart from a live list with the same text.
            if (sources.Count == 0 && spec.Cached is { Count: > 0 } cachedEntries) {
                var copies = cachedEntries.Select(p => p.Clone()).ToList();
                return (copies, "(cached)\n" + string.Join("\n", copies.Select(p => p.Text)));
            }
            // The placeholder's signature is a fixed string, so an unchanged empty state triggers
            // no further pass.
            if (sources.Count == 0) {
                var empty = new Paragraph {
                    StyleId = field.StyleId ?? "Normal", Format = field.Format.Clone(),
                    MarkFormat = field.MarkFormat.Clone() };
                empty.Runs.Add(Run.OfText(L.T("There are no sources in the current document."), null));
                return (new List<Paragraph> { empty }, "(no sources)");
            }
            return (sources, string.Join("\n", sources.Select(p => p.Text)));
        }
        var found = new List<(int Level, string Text, int Index)>();
        for (int i = 0; i < doc.Paragraphs.Count; i++) {
            var p = doc.Paragraphs[i];
            // Paragraphs that carry a field themselves, this one included, are never listed.
            if (p.TocField != null) {
                continue;
            }
            if (spec.CaptionLabel is { } label) {
                if (CrossReferences.SeqEnd(p, label) is not int end) {
                    continue;
                }
                // Example: for "Figure 3: Map" with end 8, the slice ": Map" trims to "Map"; end
                // is clamped to the text's length.
                string text = spec.OmitLabel
                    ? p.Text[Math.Min(end, p.Text.Length)..].TrimStart(
                        ' ', ':', '.', '-', '\u2013', '\u2014', '\u2011', '\t')
                    : p.Text;
                text = text.Replace('\t', ' ').Trim();
                if (text.Length > 0) {
                    found.Add((1, text, i));
                }
            } else if (spec.Flag is { } flag) {
                // TC entries match the flag regardless of case, and each keeps its own level.
                foreach (var tc in p.TcEntries) {
                    if (string.Equals(tc.Flag, flag, StringComparison.OrdinalIgnoreCase)) {
                        found.Add((tc.Level, tc.Text, i));
                    }
                }
            } else {
                int level = 0;
                int outline = doc.Styles.OutlineLevel(p.StyleId);
                // Outline levels count only within OutlineFrom..OutlineTo; level 0 leaves the
                // paragraph out unless the style map gives it a level.
                if (spec.OutlineFrom > 0 && outline >= spec.OutlineFrom && outline <= spec.OutlineTo) {
                    level = outline;
                }
                if (level == 0 && spec.StyleLevels.Count > 0 && p.StyleId is { } styleId) {
                    var style = doc.Styles.Get(styleId);
                    // The style map is tried by style id first, then by the style's name.
                    if (spec.StyleLevels.TryGetValue(styleId, out int byId)) {
                        level = byId;
                    } else if (style != null && spec.StyleLevels.TryGetValue(style.Name, out int byName)) {
                        level = byName;
                    }
                }
                if (level > 0 && p.Length > 0) {
                    string number = LabelOf(doc, i);
                    // A list number is joined to the heading by a tab, which becomes a tab run
                    // below.
                    found.Add((level, (number.Length > 0 ? number + "\t" : "") + p.Text.Trim(), i));
                }
            }
        }
        if (found.Count == 0) {
            var none = new Paragraph {
                StyleId = field.StyleId ?? "Normal", Format = field.Format.Clone(),
                MarkFormat = field.MarkFormat.Clone() };
            // Figure lists and other contents get different messages, both with the fixed
            // signature "(none)".
            none.Runs.Add(Run.OfText(spec.CaptionLabel != null
                ? L.T("No table of figures entries found.")
                : L.T("(no headings found — apply a Heading style to the titles you want listed)"), null));
            return (new List<Paragraph> { none }, "(none)");
        }
        var entries = new List<Paragraph>();
        var signature = new StringBuilder();
        double width = section.ContentWidth;
        foreach (var (level, text, target) in found) {
            // Contents entries take style TOC plus their level, and figure entries take
            // TableofFigures; each falls back to the field's style, then Normal, when the document
            // lacks that style.
            string styleId = spec.CaptionLabel == null
                ? (doc.Styles.Contains("TOC" + level) ? "TOC" + level : field.StyleId ?? "Normal")
                : (doc.Styles.Contains("TableofFigures") ? "TableofFigures" : field.StyleId ?? "Normal");
            var entry = new Paragraph {
                StyleId = styleId, Format = field.Format.Clone(),
                MarkFormat = field.MarkFormat.Clone(), TocTarget = target };
            var resolved = doc.ResolvedParagraphFormat(entry);
            // A style without a positive right tab gets one at the content width minus its left
            // indent, with the field's dot leader; e.g. width 468 and indent 24 put it at 444.
            if (resolved.RightTabStop is not { } stop || stop <= 0) {
                entry.Format.RightTabStop = width - resolved.LeftIndent.GetValueOrDefault();
                entry.Format.RightTabLeader = spec.DotLeader;
            }
            string pageLabel = "";
            if (!spec.NoPageNumbers) {
                int at = layout.PageOfParagraph(target);
                // A page index past the layout's pages gives an empty label.
                pageLabel = at < layout.Pages.Count ? layout.Pages[at].DisplayLabel : "";
            }
            int tab = text.IndexOf('\t');
            // Only a tab after the first character splits the text into text, tab and text runs.
            if (tab > 0) {
                entry.Runs.Add(Run.OfText(text[..tab], null));
                entry.Runs.Add(Run.TabRun(null));
                entry.Runs.Add(Run.OfText(text[(tab + 1)..], null));
            } else {
                entry.Runs.Add(Run.OfText(text, null));
            }
            if (!spec.NoPageNumbers) {
                entry.Runs.Add(Run.TabRun(null));
                entry.Runs.Add(Run.OfText(pageLabel, null));
            }
            entries.Add(entry);
            // Each entry adds its level, text and page label to the signature, so a moved page
            // number changes it.
            signature.Append(level).Append('|').Append(text).Append('|').Append(pageLabel).Append('\n');
        }
        return (entries, signature.ToString());
    }

    /// Sort key of an index entry: accented letters folded to their base letters, remaining
    /// combining marks dropped, upper-cased.
    public static string IndexKey(string text) {
        var folded = new StringBuilder(text.Length);
        foreach (char ch in text) {
            // Letters in the fold table are mapped first, so they fold even where normalization is
            // unavailable.
            int at = FoldFrom.IndexOf(ch);
            folded.Append(at >= 0 ? FoldTo[at] : ch);
        }
        string decomposed;
        try {
            // Form D splits the remaining precomposed letters into a base letter plus combining
            // marks, which the next loop drops.
            decomposed = folded.ToString().Normalize(NormalizationForm.FormD);
        } catch (PlatformNotSupportedException) {
            decomposed = folded.ToString();
        }
        var key = new StringBuilder(decomposed.Length);
        foreach (char ch in decomposed) {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) {
                key.Append(ch);
            }
        }
        // Example: "Émile" folds to "Emile" and becomes "EMILE".
        return key.ToString().ToUpperInvariant();
    }

    /// Splits an index entry into its levels at unescaped colons (at most nine, empty ones dropped).
    public static List<string> IndexLevels(string entry) {
        var parts = new List<string>();
        var cur = new StringBuilder();
        for (int i = 0; i < entry.Length; i++) {
            // A backslash escapes only a colon; any other backslash is kept as text.
            if (entry[i] == '\\' && i + 1 < entry.Length && entry[i + 1] == ':') {
                cur.Append(':');
                i++;
            } else if (entry[i] == ':') {
                parts.Add(cur.ToString().Trim());
                cur.Clear();
            } else {
                cur.Append(entry[i]);
            }
        }
        parts.Add(cur.ToString().Trim());
        // Example: "Paris\:Seine::Louvre" gives "Paris:Seine" and "Louvre"; levels past the ninth
        // non-empty one are dropped.
        return parts.Where(p => p.Length > 0).Take(9).ToList();
    }
}
