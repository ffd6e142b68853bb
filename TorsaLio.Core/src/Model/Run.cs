#nullable disable warnings
using System.Collections.Generic;
using System.Linq;

namespace TorsaLio.Model;

/// <summary>
/// A maximal piece of a paragraph with uniform direct formatting. Characters inside a paragraph
/// are addressed by a flat index across its runs (see Paragraph). Tab/LineBreak/PageBreak/
/// ColumnBreak are one-character structural runs.
/// </summary>
public sealed class Run
{
    public RunKind Kind { get; set; } = RunKind.Text;
    public FieldKind Field { get; set; }
    public FieldSpan InField { get; set; }
    public bool IsFieldCode { get; set; }
    private string _text = "";
    /// <summary>
    /// A null assignment is stored as "", so Length and PlainText never see null.
    /// </summary>
    public string Text { get => _text; set => _text = value ?? ""; }
    /// <summary>Clear attribute of a line-break run: none | left | right | all — where a
    /// pending float below text must move past the break.</summary>
    public string BreakClear { get; set; }
    /// <summary>For a rule line-break run: the horizontal rule it draws.</summary>
    public HorizontalRule Rule { get; set; }
    public RunFormat Format { get; set; } = new RunFormat();

    /// <summary>For Kind == Image: the picture itself. The run is one ￼ placeholder
    /// character, so image positioning rides the text machinery unchanged.</summary>
    public ImageData Image { get; set; }

    /// <summary>For Kind == FootnoteRef: the note this marker points at. The marker is one
    /// character, so placement rides the text machinery unchanged.</summary>
    public Footnote Note { get; set; }

    /// <summary>Character-level revision state. This is stored directly on runs so
    /// undo snapshots, paragraph splits/merges, hit tests, and exports all carry the same
    /// information by construction.</summary>
    public RevisionKind Revision { get; set; } = RevisionKind.None;
    public string RevisionAuthor { get; set; }
    public System.DateTime? RevisionDate { get; set; }

    /// <summary>The author credited with creating this run.</summary>
    public string InsertedBy { get; set; }
    public System.DateTime? InsertedDate { get; set; }

    /// <summary>For a tracked formatting change: the formatting the characters had before
    /// it, so Reject can restore it.</summary>
    public RunFormat FormatBefore { get; set; }
    public string FormatChangeAuthor { get; set; }
    public System.DateTime? FormatChangeDate { get; set; }
    /// <summary>
    /// Adjacent runs may be joined only when this holds. Dates are not compared, so a joined run
    /// keeps one run's dates. InField is compared by identity. Comment ids are compared by count
    /// and membership, ignoring order.
    /// </summary>
    public bool SameMergeContext(Run other) =>
        Format.ValueEquals(other.Format) && Revision == other.Revision &&
        RevisionAuthor == other.RevisionAuthor &&
        InsertedBy == other.InsertedBy &&
        ReferenceEquals(InField, other.InField) && IsFieldCode == other.IsFieldCode &&
        (FormatBefore == null && other.FormatBefore == null ||
         FormatBefore != null && other.FormatBefore != null &&
         FormatBefore.ValueEquals(other.FormatBefore) &&
         FormatChangeAuthor == other.FormatChangeAuthor) &&
        ((CommentIds == null && other.CommentIds == null) ||
         (CommentIds != null && other.CommentIds != null &&
          CommentIds.Count == other.CommentIds.Count &&
          !CommentIds.Except(other.CommentIds).Any()));

    /// <summary>Comment threads this run falls inside. Every anchoring thread is listed, so
    /// undo snapshots and paragraph splits carry the threads by construction.</summary>
    public List<int> CommentIds { get; set; }

    /// <summary>Characters this run occupies in its paragraph's flat text.</summary>
    public int Length => Kind == RunKind.Text ? Text.Length : 1;

    /// <summary>
    /// Each factory clones the given format, so a run never shares a RunFormat instance with its
    /// caller.
    /// </summary>
    public static Run FootnoteRefRun(Footnote note, RunFormat f = null) =>
        new() { Kind = RunKind.FootnoteRef, Text = "\u0002", Note = note, Format = f?.Clone() ?? new RunFormat() };
    public static Run OfText(string text, RunFormat f = null) => new() { Text = text, Format = f?.Clone() ?? new RunFormat() };
    public static Run TabRun(RunFormat f = null) => new() { Kind = RunKind.Tab, Text = "\t", Format = f?.Clone() ?? new RunFormat() };
    public static Run LineBreakRun(RunFormat f = null, string clear = null) => new() { Kind = RunKind.LineBreak, Text = "\n", Format = f?.Clone() ?? new RunFormat(), BreakClear = clear };
    public static Run RuleRun(HorizontalRule rule, RunFormat f = null) => new() { Kind = RunKind.LineBreak, Text = "\n", Format = f?.Clone() ?? new RunFormat(), Rule = rule };
    /// <summary>
    /// Page and column breaks use the same form-feed character. Only Kind tells them apart. Both
    /// get a default format.
    /// </summary>
    public static Run PageBreakRun() => new() { Kind = RunKind.PageBreak, Text = "\u000C" };
    public static Run ColumnBreakRun() => new() { Kind = RunKind.ColumnBreak, Text = "\u000C" };
    public static Run FieldRun(FieldKind k, RunFormat f = null) => new() { Kind = RunKind.Field, Field = k, Text = "#", Format = f?.Clone() ?? new RunFormat() };
    /// <summary>
    /// An image run always starts with a default format.
    /// </summary>
    public static Run ImageRun(ImageData image) => new() { Kind = RunKind.Image, Text = "\uFFFC", Image = image };

    /// <summary>Plain text representation (tab/break/image/field as their canonical control chars).</summary>
    public string PlainText => Kind switch
    {
        RunKind.Text => Text,
        RunKind.Tab => "\t",
        RunKind.LineBreak => "\n",
        RunKind.PageBreak => "\u000C",
        RunKind.ColumnBreak => "\u000C",
        RunKind.Image => "\uFFFC",
        RunKind.FootnoteRef => "\u0002",
        _ => "#",
    };

    /// <summary>
    /// Format, FormatBefore, Rule and CommentIds are copied. Image, Note and InField stay shared
    /// with the source run.
    /// </summary>
    public Run Clone() => new()
    {
        Kind = Kind, Field = Field, InField = InField, IsFieldCode = IsFieldCode, Text = _text,
        BreakClear = BreakClear, Rule = Rule?.Clone(), Format = Format.Clone(), Image = Image, Note = Note,
        Revision = Revision, RevisionAuthor = RevisionAuthor, RevisionDate = RevisionDate,
        InsertedBy = InsertedBy, InsertedDate = InsertedDate,
        FormatBefore = FormatBefore?.Clone(), FormatChangeAuthor = FormatChangeAuthor,
        FormatChangeDate = FormatChangeDate,
        CommentIds = CommentIds == null ? null : new List<int>(CommentIds)
    };
    public Run() { }
}
