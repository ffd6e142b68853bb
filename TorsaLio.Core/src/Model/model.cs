/*
 * Enumerations for the document model: paragraph alignment, page-count field kinds, frame
 * alignment, kind and reference points, Word or Writer layout model, length units, line spacing
 * rules and list kinds.
 */
namespace TorsaLio.Model;

public enum Alignment
{
    Left,
    Center,
    Right,
    Justify,
}

public enum FieldKind
{
    None,
    Page,
    NumPages,
    SectionPages,
}

public enum FrameAlign
{
    None,
    Left,
    Center,
    Right,
    Inside,
    Outside,
    Top,
    Bottom,
}

public enum FrameKind
{
    TextBox,
    Picture,
}

public enum FrameRef
{
    Margin,
    Page,
    Column,
    Paragraph,
    Line,
    Character,
}

public enum LayoutModel
{
    Word,
    Writer,
}

public enum LengthUnit
{
    Inches,
    Centimetres,
    Millimetres,
    Points,
    Picas,
}

public enum LineSpacingRule
{
    Multiple,
    Exact,
    AtLeast,
}

public enum ListKind
{
    None,
    Bullet,
    Number,
}
