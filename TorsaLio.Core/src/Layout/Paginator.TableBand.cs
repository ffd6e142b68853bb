/*
 * Places one horizontal slice of a table row onto the current page. Each entry in parts carries a
 * cell, its x and width, and a precomputed CellLayout whose coordinates are relative to the cell's
 * content origin. PlaceBand turns those into page coordinates using paddings derived from margins,
 * border widths and vertical alignment. It appends shading, rule, side-bar and box Decorations,
 * text LineBoxes and picture LineBoxes to state.page, followed by the cell's borders. It reads
 * state.table, rowIndex, rowTopBorder, rowBottomBorder and isRepeat, and it only writes state.y at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.Model;

namespace TorsaLio.Layout;

public sealed partial class Paginator
{
    private sealed partial class RowBandPlacer
    {
        /// <summary>
        /// Places one band of a table row on the page: each cell's shading, its rules, side
        /// bars, boxes (filled ones first), text lines and pictures, then the cell borders;
        /// the row cursor then advances by the band's height.
        /// </summary>
        internal void PlaceBand(List<(TableCell Cell, double X, double Width, CellLayout Layout)> parts, double partHeight)
        {
            // Every cell in the band starts from this same y. The cursor is moved only once, after
            // all cells are placed.
            double top = state.y;
            for (int i = 0; i < parts.Count; i++)
            {
                (TableCell cell, double x, double width, CellLayout layout) = parts[i];
                // The cell's own border wins. Otherwise the first cell takes the table's outer
                // left rule and later cells take the inside vertical rule. This rule is also the
                // left border drawn below.
                BorderRule leftRule = cell.BorderLeft ?? (i == 0 ? state.table.Left : state.table.InsideV);
                double halfLeft = leftRule.Width / 2;
                // The text inset is half the left rule plus the margin, but never less than the
                // full rule width. A rule of 2 with margin 1 gives max(2, 2) = 2. With margin 5 it
                // gives 6.
                double padLeft = Math.Max(leftRule.Width, halfLeft + (cell.MarginLeft ?? state.table.CellMarginLeft));
                // Half of each row border's thickness is added to the vertical padding, so text
                // clears the horizontal rule.
                double padTop = (cell.MarginTop ?? state.table.CellMarginTop) + rowTopBorder / 2;
                double padBottom = (cell.MarginBottom ?? state.table.CellMarginBottom) + rowBottomBorder / 2;
                if (cell.Shading is Rgb shade)
                {
                    state.page.Decorations.Add(new Decoration(x, top, width, partHeight, 0, shade, false, true));
                }
                // Slack is the height left after paddings and content. Center shifts by half of it
                // and Bottom by all of it. Negative slack clamps to 0, so overflowing content
                // starts at the top. Example: band 100, paddings 5 and 5, content 60 gives slack
                // 30 and a center shift of 15.
                double slack = partHeight - padTop - padBottom - layout.Height;
                double shift = cell.VAlign == VerticalAlignment.Center ? Math.Max(0, slack / 2)
                    : cell.VAlign == VerticalAlignment.Bottom ? Math.Max(0, slack) : 0;
                double padRight = cell.MarginRight ?? state.table.CellMarginRight;
                double contentTop = top + padTop + shift;

                // A null Rules list is treated as empty. Each rule spans the padded content width
                // widened by its overhang on both sides, clamped to 0. Its y is centred on the
                // rule's thickness.
                foreach ((double ruleY, double thickness, Rgb color, double overhang) in layout.Rules ?? new List<(double, double, Rgb, double)>())
                {
                    state.page.Decorations.Add(new Decoration(x + padLeft - overhang, contentTop + ruleY + thickness / 2,
                        Math.Max(0, width - padLeft - padRight + 2 * overhang), thickness, thickness, color, false, false));
                }

                foreach ((double sideX, double sideTop, double sideBottom, double sideWidth, Rgb sideColor) in layout.Sides ?? new List<(double, double, double, double, Rgb)>())
                {
                    // Side bars with zero or negative height are skipped.
                    if (sideBottom > sideTop)
                    {
                        state.page.Decorations.Add(new Decoration(x + padLeft + sideX, contentTop + sideTop, sideWidth, sideBottom - sideTop, 0, sideColor, false, true));
                    }
                }

                // OrderBy is stable, so filled boxes come first and each group keeps its original
                // order.
                foreach ((double boxX, double boxY, double boxWidth, double boxHeight, double boxThickness, Rgb boxColor, bool filled) in
                    (layout.Boxes ?? new List<(double, double, double, double, double, Rgb, bool)>()).OrderBy(b => b.Item7 ? 0 : 1))
                {
                    state.page.Decorations.Add(new Decoration(x + padLeft + boxX, contentTop + boxY, boxWidth, boxHeight, boxThickness, boxColor, false, filled));
                }

                foreach ((Paragraph p, FormattedLine formatted, double lineTop, double advance, double lineX, double columnWidth,
                    ResolvedParagraphFormat fmt, (double baseline, double writerHeight)) in layout.Lines)
                {
                    // ParagraphIndex is -1 for cell text. The line is identified through Cell and
                    // CellParagraphIndex instead. Y is the baseline, while Top is the line's top
                    // edge.
                    state.page.Lines.Add(new LineBox
                    {
                        Paragraph = p,
                        ParagraphIndex = -1,
                        Line = formatted,
                        X = x + padLeft + lineX,
                        Y = contentTop + lineTop + baseline,
                        Top = contentTop + lineTop,
                        Advance = advance,
                        WriterHeight = writerHeight,
                        ColumnWidth = columnWidth,
                        IsBand = true,
                        Cell = cell,
                        CellParagraphIndex = cell.Paragraphs.IndexOf(p),
                        IsRepeatedHeader = isRepeat,
                        ExactBox = fmt.LineSpacingRule == LineSpacingRule.Exact,
                    });
                }

                foreach ((FloatingFrame frame, Paragraph owner, double picX, double picY, double picWidth, double picHeight) in
                    layout.Pictures ?? new List<(FloatingFrame, Paragraph, double, double, double, double)>())
                {
                    ImageData? image = frame.Image;
                    // Frames without an image produce nothing.
                    if (image == null)
                    {
                        continue;
                    }
                    double frameX = x + padLeft + picX;
                    double frameY = contentTop + picY;
                    // The picture takes the owner paragraph's resolved mark format.
                    var imageLine = new ImageLine(image, 0, 0, true, state.doc.ResolvedRunFormat(owner, owner.MarkFormat).Resolve(), picWidth, picHeight);
                    // A picture whose frame is not among its owner's Frames is flagged
                    // IsRulePicture and registers no wrap area. A frame that the owner does hold
                    // gets a Behind flag and a PlacedFrame entry.
                    if (!owner.Frames.Contains(frame))
                    {
                        state.page.FrameLines.Add(new LineBox
                        {
                            Paragraph = owner,
                            ParagraphIndex = -1,
                            Line = imageLine,
                            X = frameX,
                            Y = frameY,
                            Top = frameY,
                            Advance = picHeight,
                            ColumnWidth = picWidth,
                            IsBand = true,
                            IsFrame = true,
                            IsRulePicture = true,
                            Cell = cell,
                            CellParagraphIndex = cell.Paragraphs.IndexOf(owner),
                        });
                    }
                    else
                    {
                        state.page.FrameLines.Add(new LineBox
                        {
                            Paragraph = owner,
                            ParagraphIndex = -1,
                            Line = imageLine,
                            X = frameX,
                            Y = frameY,
                            Top = frameY,
                            Advance = picHeight,
                            ColumnWidth = picWidth,
                            IsBand = true,
                            IsFrame = true,
                            Behind = frame.Wrap == WrapKind.Behind || frame.BehindText,
                            Cell = cell,
                            CellParagraphIndex = cell.Paragraphs.IndexOf(owner),
                        });
                        // The wrap rectangle is the picture grown by the frame's distances. For
                        // example, the left edge is frameX − DistLeft and the right edge is frameX
                        // + picWidth + DistRight.
                        state.page.NoWrapFrames.Add(new PlacedFrame(owner, frameX - frame.DistLeft, frameY - frame.DistTop,
                            frameX + picWidth + frame.DistRight, frameY + picHeight + frame.DistBottom, frame.Wrap, frame.WrapText)
                        {
                            Frame = frame,
                            Cell = cell,
                        });
                    }
                }

                // First and last are judged against the whole table's rows, so a band of a middle
                // row uses InsideH on both edges unless the cell overrides it.
                bool firstRow = rowIndex == 0;
                bool lastRow = rowIndex == state.table.Rows.Count - 1;
                bool lastCell = i == parts.Count - 1;
                BorderRule topRule = cell.BorderTop ?? (firstRow ? state.table.Top : state.table.InsideH);
                BorderRule bottomRule = cell.BorderBottom ?? (lastRow ? state.table.Bottom : state.table.InsideH);
                BorderRule rightRule = cell.BorderRight ?? (lastCell ? state.table.Right : state.table.InsideV);
                if (topRule.IsVisible)
                {
                    // Horizontal borders are zero-height decorations whose thickness is the rule
                    // width. Vertical borders below are zero-width. The bottom border sits at top
                    // + partHeight.
                    state.page.Decorations.Add(new Decoration(x, top, width, 0, topRule.Width, topRule.Color, false, false));
                }
                if (bottomRule.IsVisible)
                {
                    state.page.Decorations.Add(new Decoration(x, top + partHeight, width, 0, bottomRule.Width, bottomRule.Color, false, false));
                }
                if (leftRule.IsVisible)
                {
                    state.page.Decorations.Add(new Decoration(x, top, 0, partHeight, leftRule.Width, leftRule.Color, false, false));
                }
                if (rightRule.IsVisible)
                {
                    state.page.Decorations.Add(new Decoration(x + width, top, 0, partHeight, rightRule.Width, rightRule.Color, false, false));
                }
            }
            // The cursor advances by partHeight alone, whatever height the cell contents reached.
            state.y = top + partHeight;
        }
    }
}
