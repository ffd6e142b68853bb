/*
 * Enumerations for editor commands: go-to outcomes and targets, paste formatting choices,
 * save-prompt answers, and sort key kinds.
 */
namespace TorsaLio.Editing;

public enum GoToOutcome
{
    Moved,
    NoneThere,
    OutOfRange,
    NotFound,
}

public enum GoToTarget
{
    Page,
    Section,
    Line,
    Bookmark,
    Comment,
    Footnote,
    Endnote,
    Field,
    Table,
    Graphic,
    Heading,
}

public enum PasteOption
{
    KeepSource,
    MergeFormatting,
    UseDestinationStyles,
    TextOnly,
}

public enum SaveAnswer
{
    Save,
    Discard,
    Cancel,
}

public enum SortKeyKind
{
    Text,
    Number,
    Date,
}
