/*
 * Enumerations for the document model: number formats, tabs, alignment, cell merging, wrapping,
 * revisions, styles, stories, sections, table fitting and run kinds.
 */
namespace TorsaLio.Model;

public enum NumberFormat
{
    /// <summary>
    /// Each member has an explicit integer, so reordering or adding members here leaves the
    /// existing values unchanged.
    /// </summary>
    Decimal = 0, LowerRoman = 1, UpperRoman = 2, LowerLetter = 3,
    UpperLetter = 4, None = 5, DecimalZero = 6, Ordinal = 7,
    CardinalText = 8, OrdinalText = 9,
}

/// <summary>
/// These members take implicit values from zero in declaration order, so reordering them changes
/// their integers.
/// </summary>
public enum TabKind { Left, Center, Right, Decimal, Bar, Clear }

public enum TabLeader { None, Dot, Hyphen, Underscore, MiddleDot, Heavy }

public enum VerticalAlignment { Top, Center, Bottom }

public enum VerticalMerge { None, Restart, Continue }

public enum WrapKind
{
    None, Square, TopAndBottom, Tight, Through,
    Behind, InFront,
}

public enum RevisionKind { None, Inserted, Deleted, Formatted }

public enum StyleKind { Paragraph, Character, Table, Numbering }

public enum StoryKind { Body, Cell, TextBox, Note, Header, Footer }

public enum SectionStart { NewPage, OddPage, EvenPage, Continuous }

public enum TableAutoFit { Fixed, Contents, Preferred }

public enum RunKind
{
    Text, Tab, LineBreak, PageBreak, Field, Image,
    ColumnBreak, FootnoteRef,
}

public enum VerticalPosition { Normal, Superscript, Subscript }
