using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    /// <summary>
    /// The room a picture has at the caret, in points: the column's width (the narrowest column
    /// where they differ, or the cell's text width in a table) and the page's text height.
    /// </summary>
    public (double Width, double Height) PictureRoom()
    {
        var section = Document.SectionFor(BodyParagraphIndex);
        double width = section.ContentWidth;
        if (section.ColumnCount > 1)
            width = section.ColumnWidths.Count > 0
                ? section.ColumnWidths.Min(c => c.Width)
                : (width - section.ColumnSpace * (section.ColumnCount - 1)) / section.ColumnCount;
        if (Cell is { WidthPt: double cell } && Document.LocateCell(Cell) is { } where)
            width = cell - (Cell.MarginLeft ?? where.table.CellMarginLeft) - (Cell.MarginRight ?? where.table.CellMarginRight);
        return (Math.Max(1, width), Math.Max(1, section.ContentHeight));
    }

    /// <summary>
    /// Puts a picture in line at the caret (over a selection), one undo step. A picture without a
    /// size takes its pixels at 96 to the inch; one larger than the room is scaled down to fit,
    /// keeping its proportions. The size chosen is written back to <paramref name="image"/>.
    /// </summary>
    public void InsertImage(ImageData image)
    {
        if (image.WidthPt <= 0 || image.HeightPt <= 0)
        {
            var (px, py) = image.PixelSize();
            // An unreadable picture gets a modest 2 × 1.5 inch box.
            image.WidthPt = px > 0 && py > 0 ? px * 0.75 : 144;
            image.HeightPt = px > 0 && py > 0 ? py * 0.75 : 108;
        }
        FitToRoom(image);
        InsertSpecial(Run.ImageRun(image));
    }

    /// <summary>
    /// A pasted picture: its size from its pixels and the resolution the clipboard gave, then as
    /// <see cref="InsertImage"/>. False when the picture's size can't be read, with nothing done.
    /// </summary>
    public bool InsertPastedImage(ImageData image, double dpiX, double dpiY)
    {
        var (px, py) = image.PixelSize();
        if (px <= 0 || py <= 0) return false;
        // A missing resolution is taken as the screen's 96 dpi.
        image.WidthPt = px * 72d / (dpiX > 0 ? dpiX : 96);
        image.HeightPt = py * 72d / (dpiY > 0 ? dpiY : 96);
        InsertImage(image);
        return true;
    }

    private void FitToRoom(ImageData image)
    {
        var (roomW, roomH) = PictureRoom();
        double scale = Math.Min(1, Math.Min(roomW / image.WidthPt, roomH / image.HeightPt));
        if (scale >= 1) return;
        image.WidthPt *= scale;
        image.HeightPt *= scale;
    }
}
