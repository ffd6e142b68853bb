using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    /// <summary>
    /// Places one floating picture or text box on a page: its position from its references,
    /// alignments and offsets, its wrap rectangle (grown by its effects and distances) among the
    /// page's wrapping or non-wrapping frames, and what it draws in the page's frame lines. The
    /// lines and decorations it adds are also put in <paramref name="lines"/> and
    /// <paramref name="decos"/>, so the caller can take them back. <paramref name="index"/> is
    /// the anchor's body index the frame's lines carry; -1 keeps them when the flow rolls a page
    /// back.
    /// </summary>
    private void PlaceFloating(Document doc, PageLayout pg, Paragraph anchor, FloatingFrame frame, int index,
        (double Left, double Width) column, (double Left, double Width)? para, double paraTop,
        List<LineBox>? lines, List<Decoration>? decos)
    {
        (double Pos, double Size) across = frame.HRef switch
        {
            FrameRef.Page => (pg.TrimLeft, pg.Section.PageWidth),
            FrameRef.Margin => (pg.ContentLeft, pg.ContentWidth),
            FrameRef.Paragraph when para is { } p => (p.Left, p.Width),
            _ => (column.Left, column.Width),
        };
        // Frames held by the paragraph, line or character stand from the paragraph's top.
        (double Pos, double Size) down = frame.VRef switch
        {
            FrameRef.Page => (pg.TrimTop, pg.Section.PageHeight),
            FrameRef.Margin => (pg.ContentTop, pg.ContentHeight),
            _ => (paraTop, 0),
        };
        double w = frame.Width, h = frame.Height;
        double x = AcrossWrap(frame.HAlign, across.Pos, across.Size, w, frame.HOffset, pg.IsRecto);
        double y = AcrossWrap(frame.VAlign, down.Pos, down.Size, h, frame.VOffset, pg.IsRecto);

        var placed = new PlacedFrame(anchor, x - frame.EffectLeft - frame.DistLeft, y - frame.EffectTop - frame.DistTop,
            x + w + frame.EffectRight + frame.DistRight, y + h + frame.EffectBottom + frame.DistBottom,
            frame.Wrap, frame.WrapText) { Frame = frame };
        // Only these wrap kinds push text aside; the rest are drawn over or under it.
        if (frame.Wrap is WrapKind.Square or WrapKind.Tight or WrapKind.Through or WrapKind.TopAndBottom)
            pg.Frames.Add(placed);
        else
            pg.NoWrapFrames.Add(placed);

        bool behind = frame.Wrap == WrapKind.Behind || frame.BehindText;
        var markFormat = doc.ResolvedRunFormat(anchor, anchor.MarkFormat).Resolve();
        if (frame.Kind == FrameKind.Picture)
        {
            if (frame.Image == null) return;
            var box = new LineBox
            {
                Paragraph = anchor, ParagraphIndex = index,
                Line = new ImageLine(frame.Image, 0, 0, true, markFormat, w, h),
                X = x, Y = y, Top = y, Advance = h, ColumnWidth = w, IsFrame = true, Behind = behind,
            };
            pg.FrameLines.Add(box);
            lines?.Add(box);
            return;
        }

        // A text box: its outline, then its paragraphs inside the insets, editable as a band.
        if (frame.LineWidth > 0)
        {
            var outline = new Decoration(x, y, w, h, frame.LineWidth, Rgb.Black, true, false);
            pg.Decorations.Add(outline);
            decos?.Add(outline);
        }
        double inner = Math.Max(10, w - frame.InsetLeft - frame.InsetRight);
        double ty = y + frame.InsetTop;
        for (int i = 0; i < frame.Paragraphs.Count; i++)
        {
            var tp = frame.Paragraphs[i];
            var f = doc.ResolvedParagraphFormat(tp).Resolve();
            double width = Math.Max(10, inner - f.LeftIndent - f.RightIndent);
            var body = FormatBody(doc, tp, width, f, f.FirstLineIndent, -1, null, null);
            ty += f.SpaceBefore;
            foreach (var l in body.Lines)
            {
                var (height, ascent, natural) = BoxOf(l, body.Source);
                double advance = Advance(height, f, natural);
                double lx = x + frame.InsetLeft + f.LeftIndent + l.XOffset;
                if (f.Alignment == Alignment.Center) lx = x + frame.InsetLeft + f.LeftIndent + (width - l.Width) / 2;
                else if (f.Alignment == Alignment.Right) lx = x + frame.InsetLeft + f.LeftIndent + width - l.Width;
                var box = new LineBox
                {
                    Paragraph = tp, ParagraphIndex = index, Line = l, X = lx, Y = ty + (ascent - l.Baseline),
                    Top = ty, Advance = advance, ColumnWidth = width, IsFrame = true, Behind = behind,
                    Band = frame.Paragraphs, BandParagraphIndex = i,
                };
                pg.FrameLines.Add(box);
                lines?.Add(box);
                ty += advance;
            }
            ty += f.SpaceAfter;
        }
    }

    /// <summary>
    /// Places a paragraph that stands in a text frame of its own (w:framePr): a drop cap beside
    /// the start of the next paragraph, or a frame positioned from its anchors. The paragraph does
    /// not take room in the flow; the text around it wraps by the frame's wrap setting.
    /// </summary>
    private void PlaceParagraphFrame(Document doc, PageLayout pg, Paragraph para, ResolvedParagraphFormat pf,
        FrameProps frame, (double Left, double Width, double FirstLine) geo, (double Left, double Width) column,
        double top, List<LineBox> lines)
    {
        int index = doc.Paragraphs.IndexOf(para);
        double width = frame.Width is { } fw && fw > 0 ? fw : geo.Width;
        var body = FormatBody(doc, para, width, pf, geo.FirstLine, index, null, null);
        // A frame without a width of its own is as wide as its widest line.
        if (frame.Width is not > 0 && body.Lines.Count > 0)
            width = Math.Min(geo.Width, body.Lines.Max(l => l.XOffset + l.Width));
        var measured = new List<(FormattedLine Line, double Ascent, double Advance)>();
        double height = 0;
        foreach (var l in body.Lines)
        {
            var (h, ascent, natural) = BoxOf(l, body.Source);
            double advance = Advance(h, pf, natural);
            // Under an exact rule the baseline sits at 80% of the advance, as in the body, so a
            // drop cap set to span its lines stands on the last one's baseline.
            if (pf.LineSpacingRule == LineSpacingRule.Exact) ascent = advance * 0.8;
            measured.Add((l, ascent, advance));
            height += advance;
        }
        if (frame.Height is { } fh && fh > 0)
            height = frame.HeightRule == "exact" ? fh : frame.HeightRule == "atLeast" ? Math.Max(height, fh) : height;

        double x, y;
        Paragraph? capOf = null;
        if (frame.IsDropCap)
        {
            // The letter stands at the column's edge, or in the margin before it, level with the
            // top of the paragraph it opens.
            x = frame.DropCap == "margin" ? column.Left - width - frame.HSpace : column.Left;
            y = top;
            if (index >= 0 && index + 1 < doc.Paragraphs.Count) capOf = doc.Paragraphs[index + 1];
        }
        else
        {
            (double Pos, double Size) across = frame.HAnchor switch
            {
                "page" => (pg.TrimLeft, pg.Section.PageWidth),
                "margin" => (pg.ContentLeft, pg.ContentWidth),
                _ => (column.Left, column.Width),
            };
            (double Pos, double Size) down = frame.VAnchor switch
            {
                "page" => (pg.TrimTop, pg.Section.PageHeight),
                "margin" => (pg.ContentTop, pg.ContentHeight),
                _ => (top, 0),
            };
            x = AcrossWrap(FrameAlignOf(frame.XAlign), across.Pos, across.Size, width, frame.X ?? 0, pg.IsRecto);
            y = AcrossWrap(FrameAlignOf(frame.YAlign), down.Pos, down.Size, height, frame.Y ?? 0, pg.IsRecto);
        }

        double ly = y;
        foreach (var (l, ascent, advance) in measured)
        {
            double lx = x + l.XOffset;
            if (pf.Alignment == Alignment.Center) lx = x + (width - l.Width) / 2;
            else if (pf.Alignment == Alignment.Right) lx = x + width - l.Width;
            var box = new LineBox
            {
                // Index -1, as for floating frames: the caller's HoldFor takes these lines back.
                Paragraph = para, ParagraphIndex = -1, Line = l, X = lx, Y = ly + (ascent - l.Baseline),
                Top = ly, Advance = advance, ColumnWidth = width, IsFrame = true, DropCapOf = capOf,
            };
            pg.FrameLines.Add(box);
            lines.Add(box);
            ly += advance;
        }

        // A drop cap in the margin leaves the text alone; one in the text keeps it to its right.
        if (frame.IsDropCap && frame.DropCap == "margin") return;
        var kind = frame.IsDropCap ? WrapKind.Square
            : frame.Wrap switch { "none" => WrapKind.None, "notBeside" => WrapKind.TopAndBottom, _ => WrapKind.Square };
        var placed = new PlacedFrame(para, x - frame.HSpace, y - frame.VSpace, x + width + frame.HSpace,
            y + height + frame.VSpace, kind, frame.IsDropCap ? "right" : "bothSides");
        if (kind == WrapKind.None) pg.NoWrapFrames.Add(placed);
        else pg.Frames.Add(placed);
    }
}
