using System.Collections.Generic;
using System.Xml.Linq;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// One undoable edit: a deep snapshot of the paragraph range that was replaced
/// (`Before`), and what it became (`After`), starting at paragraph `Start`,
/// together with the selection before and after the edit.
/// </summary>
internal sealed class Memento
{
    /// <summary>
    /// Before and After may differ in length, and both begin at Start. For example, Start 3 with
    /// two Before paragraphs and one After paragraph means paragraphs 3 and 4 were replaced by one.
    /// </summary>
    public required int Start;
    public required List<Paragraph> Before;   // what the slice looked like BEFORE
    public required List<Paragraph> After;    // what it became AFTER
    public required Selection SelBefore;
    public required Selection SelAfter;

    // Table cell the edit happened in, and the cell holding the selection.
    public TableCell? Cell;
    public TableCell? SelCell;

    // Column band snapshots for column restructures.
    public List<Paragraph>? Band;
    public List<Paragraph>? SelBand;

    // (body paragraph carrying the table, row, cell) of the selected cell, for when the cell
    // object itself is gone.
    public (int body, int ti, int ci)? SelCellPos;

    // Section properties before and after the edit.
    public SectionProperties? FinalBefore;
    public SectionProperties? FinalAfter;

    // Document-level style catalog before and after the edit.
    public StyleSheet? StylesBefore;
    public StyleSheet? StylesAfter;

    // Citation-manager state; HasSources marks whether these are part of the edit.
    public bool HasSources;
    public XElement? SourcesBefore;
    public XElement? SourcesAfter;
    public string? CitationStyleBefore;
    public string? CitationStyleAfter;

    // Comments store snapshots, or null = unchanged.
    public List<Comment>? CommentsBefore;
    public List<Comment>? CommentsAfter;

    // View option globals changed by the edit, or null = unchanged.
    public double? DefaultTabBefore, DefaultTabAfter;
    /// <summary>
    /// These are nullable so that "unchanged" stays distinct from a real false or zero value.
    /// </summary>
    public bool? HyphenationBefore, HyphenationAfter;
    public double? LargePrintBefore, LargePrintAfter;
    public string? PaperBefore, PaperAfter;

    // Fields: each entry is one field's span, its instruction as of the snapshot,
    // and whether it was dirty.
    public List<(FieldSpan At, string Insert, bool Dirty)>? FieldsBefore;
    public List<(FieldSpan At, string Insert, bool Dirty)>? FieldsAfter;

    // Typing absorption — consecutive characters coalesce into one Memento.

    public bool IsTyping;

    // Nested mementos that Undo/Redo treat as one stroke.

    public List<Memento>? Children;
    /// <summary>
    /// This takes no arguments, but Start, Before, After, SelBefore and SelAfter are required, so
    /// every creation must set them in its object initializer or it won't compile.
    /// </summary>
    public Memento()
    {
    }
}
