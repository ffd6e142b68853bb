/*
 * Holds the editor's view of one document: the current edit context (body, table cell or band such
 * as a note), the selection inside it, undo and redo stacks, and change and selection events.
 * Caret moves are clamped against whichever paragraph list the context selects, and the body caret
 * is saved on entering a cell or band so it can be restored. Edits here insert caption paragraphs
 * with SEQ fields, tables of figures, citations and bibliographies, and move citations between
 * inline fields and footnotes when the citation style changes. Each edit calls Begin on the
 * paragraph span it will touch, changes the list, places the caret, then calls Commit with the new
 * end of that span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TorsaLio.Citations;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    public const int HeadingListId = 900001;
    internal const char ParagraphMark = '\r';
    /// <summary>
    /// RaiseChanged moves this into LastChange and clears it, so a pending change description is
    /// reported with exactly the next change notification.
    /// </summary>
    private ChangeInfo? _pending;
    /// <summary>
    /// Load clears both stacks, so undo never reaches into a previously loaded document.
    /// </summary>
    private readonly Stack<Memento> _undo = new();
    private readonly Stack<Memento> _redo = new();
    /// <summary>
    /// The body caret saved when the caret first enters a cell or band; LeaveBand restores it and
    /// BodyParagraphIndex reads it while a band is active.
    /// </summary>
    private DocPosition _lastBody = new DocPosition(0, 0);
    public Document Document { get; private set; }
    public Selection Selection { get; } = new Selection();
    public TableCell? Cell { get; private set; }
    public List<Paragraph>? Band { get; private set; }
    public EditContext Context => new(Cell, Band);
    /// <summary>
    /// A cell wins over a band, and the body list is used only when neither is set; every clamp and
    /// caret position refers to this list.
    /// </summary>
    public List<Paragraph> Paragraphs => Cell?.Paragraphs ?? Band ?? Document.Paragraphs;
    public string Author { get; set; } = "";
    public RunFormat? PendingFormat { get; set; }
    public bool CleanPastedText { get; set; } = true;

    public bool TrackChanges
    {
        get => Document.TrackChanges;
        set => Document.TrackChanges = value;
    }

    public bool SmartTyping { get; set; } = true;
    private DateTime Now => DateTime.Now;
    public bool IsDirty { get; set; }
    public int ChangeCount { get; private set; }
    public event Action? DocumentChanged;
    public event Action? SelectionChanged;
    public Editor(Document doc) => Document = doc;

    /// <summary>
    /// Resets context, selection, history and dirty state for a new document; RaiseChanged also
    /// bumps ChangeCount and takes over any pending change description.
    /// </summary>
    public void Load(Document doc)
    {
        Document = doc;
        _undo.Clear();
        _redo.Clear();
        Cell = null;
        Band = null;
        _lastBody = new DocPosition(0, 0);
        Selection.Collapse(new DocPosition(0, 0));
        PendingFormat = null;
        IsDirty = false;
        RaiseChanged();
        RaiseSelection();
    }

    public bool CanUndo => _undo.Count > 0;
    public int UndoCount => _undo.Count;
    public bool CanRedo => _redo.Count > 0;
    public ChangeInfo? LastChange { get; private set; }

    private void RaiseChanged()
    {
        // Counts every notification, including the one Load raises.
        ChangeCount++;
        LastChange = _pending;
        _pending = null;
        DocumentChanged?.Invoke();
    }

    private void RaiseSelection() => SelectionChanged?.Invoke();

    /// <summary>
    /// Both ends are clamped against the current Paragraphs list, so Cell and Band must already be
    /// set, as SetCaret(EditContext, DocPosition) does. Any caret move drops the format chosen for
    /// the next typed text.
    /// </summary>
    public void SetSelection(DocPosition anchor, DocPosition active)
    {
        Selection.Anchor = Clamp(anchor);
        Selection.Active = Clamp(active);
        PendingFormat = null;
        RaiseSelection();
    }

    public void SetCaret(DocPosition p) => SetSelection(p, p);
    public void ExtendTo(DocPosition p) => SetSelection(Selection.Anchor, p);

    // Puts the caret in a table cell or a band such as a note, remembering where it stood in the body.
    public void SetCaret(EditContext ctx, DocPosition p)
    {
        // The body caret is saved only when leaving the body; moving from one cell or band to
        // another keeps the first saved body position.
        if (Cell == null && Band == null)
        {
            _lastBody = Selection.Active;
        }
        // An empty cell or band gets a Normal paragraph so the caret has a paragraph to stand in.
        if (ctx.Cell != null && ctx.Cell.Paragraphs.Count == 0)
        {
            ctx.Cell.Paragraphs.Add(new Paragraph { StyleId = "Normal" });
        }
        if (ctx.Band is { Count: 0 } b)
        {
            b.Add(new Paragraph { StyleId = "Normal" });
        }
        Cell = ctx.Cell;
        Band = ctx.Band;
        SetSelection(p, p);
    }

    /// <summary>
    /// A selection cannot span contexts: extending into a different cell or band is ignored.
    /// </summary>
    public void ExtendTo(EditContext ctx, DocPosition p)
    {
        if (ctx.Cell != Cell || ctx.Band != Band)
        {
            return;
        }
        ExtendTo(p);
    }

    // Leaves the band and puts the caret back where it was in the body.
    public void LeaveBand()
    {
        // Only a band is left here; with just a cell active nothing happens. The saved body caret
        // is clamped because the body may have shrunk meanwhile.
        if (Band == null)
        {
            return;
        }
        Band = null;
        Cell = null;
        DocPosition p = Clamp(_lastBody);
        SetSelection(p, p);
    }

    // The body paragraph the selection stands in.
    public int BodyParagraphIndex => Band != null ? Math.Min(_lastBody.Paragraph, Math.Max(0, Document.Paragraphs.Count - 1))
        : Cell != null ? Math.Max(0, Document.LocateCell(Cell) is { } where ? where.Item4 : 0)
        : Selection.Active.Paragraph;

    /// <summary>
    /// Pulls a position into the current list, e.g. three paragraphs with the last of length 5 turn
    /// (7, 9) into (2, 5). An empty list is given a Normal paragraph first, so this can change the
    /// document.
    /// </summary>
    public DocPosition Clamp(DocPosition p)
    {
        List<Paragraph> list = Paragraphs;
        if (list.Count == 0)
        {
            list.Add(new Paragraph { StyleId = "Normal" });
        }
        int i = Math.Clamp(p.Paragraph, 0, list.Count - 1);
        int offset = Math.Clamp(p.Offset, 0, list[i].Length);
        if (i == 0 && offset == 0 && InNote)
        {
            // In a note, (0, 0) becomes (0, 1); if the first paragraph is empty it stays (0, 0).
            offset = Math.Min(1, list[0].Length); // after the note's marker, never before it.
        }
        return new DocPosition(i, offset);
    }

    // True when the band is a note's text, which starts with its marker.
    public bool InNote => Band is { Count: > 0 } n && n[0].Runs.Count > 0 && n[0].Runs[0].Kind == RunKind.FootnoteRef && n[0].Runs[0].Note == null;
    /// <summary>
    /// Last() throws on an empty list, so this expects the current list to hold a paragraph.
    /// </summary>
    public DocPosition DocumentEnd => new(Paragraphs.Count - 1, Paragraphs.Last().Length);

    // The paragraph list a change was made in: its cell, its band or the body.
    private static List<Paragraph> ListOf(Document doc, Memento m) => m.Cell?.Paragraphs
        ?? m.Band ?? doc.Paragraphs;

    /// <summary>
    /// Decimal and any format not listed fall back to the arabic switch.
    /// </summary>
    public static string SeqFormatSwitch(NumberFormat f) => f switch
    {
        NumberFormat.UpperLetter => "\\* ALPHABETIC",
        NumberFormat.LowerLetter => "\\* alphabetic",
        NumberFormat.UpperRoman => "\\* ROMAN",
        NumberFormat.LowerRoman => "\\* roman",
        _ => "\\* ARABIC"
    };

    /// <summary>
    /// Trims and joins words with underscores, e.g. "  Table  of Data " gives "Table_of_Data";
    /// CaptionLabelsInUse turns underscores back into spaces.
    /// </summary>
    public static string SeqIdentifier(string label) => string.Join("_", label.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns false for a blank label, inside a band, or for a cell not found in a body table;
    /// otherwise inserts the caption, places the caret at its end and records one undoable edit.
    /// </summary>
    public bool InsertCaption(string label, string text, bool above, CaptionNumbering? numbering = null)
    {
        label = (label ?? "").Trim();
        if (label.Length == 0)
        {
            return false;
        }
        // Without explicit numbering the caption uses decimal numbers and no chapter number.
        CaptionNumbering num = numbering ?? new CaptionNumbering(NumberFormat.Decimal, false, 1, "‑");
        List<Paragraph> list = Document.Paragraphs;
        int index;
        bool insideTable = false;
        TableCell? closedCell = Cell;
        if (closedCell != null)
        {
            // A caption for a table goes by the body paragraph that holds the table.
            int inCell = -1;
            // Only tables attached through TableBefore to a body paragraph are searched, and the
            // first one whose rows hold the cell wins.
            for (int i = 0; i < list.Count && inCell < 0; i++)
            {
                Table? table = list[i].TableBefore;
                if (table != null && table.Rows.Any(r => r.Cells.Contains(closedCell)))
                {
                    inCell = i;
                }
            }
            if (inCell < 0)
            {
                return false;
            }
            index = inCell;
            insideTable = true;
        }
        else
        {
            if (Band != null)
            {
                return false;
            }
            index = Selection.Active.Paragraph;
        }
        Paragraph caption = MakeCaption(label, text, num);
        // The context is cleared before Begin, so the edit and the caret that follows belong to
        // the body list.
        Cell = null;
        Band = null;
        Memento m = Begin(index, index + 1, false, true);
        int count = list.Count;
        int captionIndex;
        if (insideTable)
        {
            // The host paragraph carries the table before it, so inserting the caption at the
            // host's index puts the caption above the table.
            if (above)
            {
                list.Insert(index, caption);
            }
            else
            {
                // Below the table, the caption takes over the table and is placed before the host,
                // so the order becomes table, caption, host paragraph.
                caption.TableBefore = list[index].TableBefore;
                list[index].TableBefore = null;
                list.Insert(index, caption);
            }
            captionIndex = index;
        }
        else if (list[index].Length == 0 && list[index].TableBefore == null && list[index].TocField == null)
        {
            // A caption on a truly empty paragraph takes it over rather than leaving a blank line behind.
            caption.SectionEnd = list[index].SectionEnd;
            list[index] = caption;
            captionIndex = index;
        }
        else if (above)
        {
            list.Insert(index, caption);
            captionIndex = index;
        }
        else
        {
            list.Insert(index + 1, caption);
            captionIndex = index + 1;
        }
        caption.Touch();
        SetCaret(EditContext.Body, new DocPosition(captionIndex, caption.Length));
        // The end grows by the paragraphs added: e.g. index 4 with one inserted gives Commit(m,
        // 6), and a replacement gives Commit(m, 5).
        Commit(m, index + 1 + (list.Count - count));
        return true;
    }

    /// <summary>
    /// Builds label, a space, an optional chapter number field and separator, the SEQ field and the
    /// text; each field shows 1 as its result. For "Figure" with chapter level 2 the SEQ
    /// instruction is "SEQ Figure \* ARABIC \s 2". Text is appended with no space added.
    /// </summary>
    private Paragraph MakeCaption(string label, string? text, CaptionNumbering num)
    {
        Paragraph p = new Paragraph { StyleId = Document.Styles.Contains("Caption") ? "Caption" : "Normal" };
        string idref = SeqIdentifier(label);
        p.Runs.Add(Run.OfText(label + " "));
        if (num.IncludeChapter)
        {
            Run styleRef = Run.OfText("1");
            // The chapter level is kept between 1 and 9 both here and in the SEQ switch.
            styleRef.InField = new FieldSpan { Instruction = $"STYLEREF {Math.Clamp(num.ChapterLevel, 1, 9)} \\s" };
            p.Runs.Add(styleRef);
            p.Runs.Add(Run.OfText(num.Separator));
        }
        Run seq = Run.OfText("1");
        seq.InField = new FieldSpan { Instruction = $"SEQ {idref} {SeqFormatSwitch(num.Format)}" +
            (num.IncludeChapter ? $" \\s {Math.Clamp(num.ChapterLevel, 1, 9)}" : "") };
        p.Runs.Add(seq);
        if ((text ?? "").Length > 0)
        {
            p.Runs.Add(Run.OfText(text!));
        }
        return p;
    }

    /// <summary>
    /// Static, so the setting is shared by every editor.
    /// </summary>
    public static AutoCaptionSetting? AutoCaptionTables { get; set; }

    /// <summary>
    /// Adds a caption for the table carried by the paragraph at host, with no undo step of its own,
    /// and returns how many paragraphs it added: 0 when no label is set or when an empty host is
    /// reused, otherwise 1.
    /// </summary>
    private int AutoCaptionTable(int host)
    {
        AutoCaptionSetting? setting = AutoCaptionTables;
        if (setting == null || setting.Label.Trim().Length == 0)
        {
            return 0;
        }
        List<Paragraph> list = Document.Paragraphs;
        Paragraph caption = MakeCaption(setting.Label.Trim(), null, setting.Numbering);
        if (setting.Above)
        {
            list.Insert(host, caption);
            caption.Touch();
            return 1;
        }
        Paragraph anchor = list[host];
        // Unlike InsertCaption, a host holding a table is not excluded here, since the table stays
        // attached to it; its paragraph format is reset to the defaults.
        if (anchor.Length == 0 && anchor.TocField == null)
        {
            // An empty paragraph after the table becomes the caption rather than leaving a blank line behind.
            anchor.StyleId = caption.StyleId;
            anchor.Runs.Clear();
            anchor.Runs.AddRange(caption.Runs);
            anchor.Format = new ParagraphFormat();
            anchor.Touch();
            return 0;
        }
        // The new caption takes over the table, so the caption sits between the table and the old
        // host.
        caption.TableBefore = anchor.TableBefore;
        anchor.TableBefore = null;
        list.Insert(host, caption);
        caption.Touch();
        anchor.Touch();
        return 1;
    }

    /// <summary>
    /// Refused for a blank label or outside the body; an empty plain paragraph is replaced,
    /// otherwise the field paragraph goes after the caret's paragraph.
    /// </summary>
    public bool InsertTableOfFigures(string label, bool includeLabel)
    {
        label = (label ?? "").Trim();
        if (label.Length == 0 || Cell != null || Band != null)
        {
            return false;
        }
        string seqId = SeqIdentifier(label);
        // The \c switch is chosen when labels are to be included and \a otherwise, and the SEQ
        // identifier is built the same way as in MakeCaption, so the field matches those captions.
        Paragraph toc = new Paragraph { StyleId = "Normal", TocField = TocFieldSpec.Parse($"TOC \\h \\z {(includeLabel?"\\c":"\\a")} \"{seqId}\"")! };
        List<Paragraph> list = Document.Paragraphs;
        int index = Selection.Active.Paragraph;
        Memento m = Begin(index, index + 1, false, true);
        int caretIndex;
        if (list[index].Length == 0 && list[index].TableBefore == null && list[index].TocField == null)
        {
            toc.SectionEnd = list[index].SectionEnd;
            list[index] = toc;
            caretIndex = index;
        }
        else
        {
            list.Insert(index + 1, toc);
            caretIndex = index + 1;
        }
        toc.Touch();
        Document.TouchFormat();
        SetCaret(EditContext.Body, new DocPosition(caretIndex, 0));
        // The end is index + 1 when the paragraph was replaced and index + 2 when one was
        // inserted.
        Commit(m, caretIndex + 1);
        return true;
    }

    /// <summary>
    /// Every run inside a field is parsed, so a multi-run field is seen several times; the
    /// case-insensitive check keeps one entry per label, in the spelling met first.
    /// </summary>
    public List<string> CaptionLabelsInUse()
    {
        List<string> labels = new();
        foreach (Paragraph p in Document.AllParagraphs())
        {
            foreach (Run run in p.Runs)
            {
                FieldSpan? f = run.InField;
                if (f == null)
                {
                    continue;
                }
                FieldInstruction? fi = FieldInstruction.Parse(f.Instruction);
                if (fi != null && fi.Name == "SEQ" && fi.Arguments != null && fi.Arguments.Count > 0 && !labels.Contains(fi.Arguments[0].Replace('_', ' '), StringComparer.OrdinalIgnoreCase))
                {
                    labels.Add(fi.Arguments[0].Replace('_', ' '));
                }
            }
        }
        return labels;
    }

    // The locale id of the document's language, for citation fields.
    public int CitationLcid() => CslLibrary.LcidOf(Document.Info.Language);

    /// <summary>
    /// Replaces sources and style as one undoable edit without moving citations between text and
    /// notes.
    /// </summary>
    public void SetSources(XElement? sources, string? citationStyle)
    {
        SetSources(sources, citationStyle, null);
    }

    private void SetSources(XElement? sources, string? citationStyle, bool? toNotes)
    {
        // The first sources given to a document with no style get "apa".
        if (citationStyle == null && Document.Sources == null && sources != null)
        {
            citationStyle = "apa";
        }
        // toNotes is null for no move, true to move into notes and false to move out; it drops to
        // null when there is nothing to move, so the edit then records no paragraphs.
        if (toNotes is { } n && !CitationsToMove(n))
        {
            toNotes = null;
        }
        int length = toNotes == null ? 0 : Document.Paragraphs.Count;
        Memento m = Begin(0, length, false, true);
        m.HasSources = true;
        // Copies are stored, so later changes to the caller's element or the document's do not
        // alter undo or redo state.
        m.SourcesBefore = Document.Sources == null ? null : new XElement(Document.Sources);
        m.CitationStyleBefore = Document.CitationStyle;
        Document.Sources = sources == null ? null : new XElement(sources);
        Document.CitationStyle = citationStyle;
        m.SourcesAfter = sources == null ? null : new XElement(sources);
        m.CitationStyleAfter = citationStyle;
        if (toNotes == true)
        {
            MoveCitationsIntoNotes();
        }
        else
        {
            if (toNotes == false)
            {
                MoveCitationsOutOfNotes();
            }
        }
        if (toNotes != null)
        {
            // A caret in a note goes to the body start, since the note may no longer be in the
            // body; a body caret is re-clamped because moves change paragraph lengths; a cell
            // caret is left as it is.
            if (Band != null && InNote)
            {
                SetCaret(EditContext.Body, new DocPosition(0, 0));
            }
            else
            {
                if (Cell == null && Band == null)
                {
                    DocPosition caret = Clamp(Selection.Active);
                    Selection.Anchor = Selection.Active = caret;
                }
            }
        }
        Document.TouchFormat();
        foreach (Paragraph t in Document.AllParagraphs())
        {
            t.Touch(); // The order and text of every entry could have changed.
        }
        Commit(m, length);
    }

    /// <summary>
    /// Only a citation that is not nested inside another field counts.
    /// </summary>
    private static bool IsTopCitation(Run r)
    {
        FieldSpan? f = r.InField;
        return f != null && f.Parent == null && CitationFields.IsCitation(f.Instruction);
    }

    /// <summary>
    /// Returns the first top-level citation starting at or after from, with its length summed over
    /// the consecutive runs sharing the same FieldSpan object; e.g. "See " then field runs of 3 and
    /// 5 give (4, 8, field).
    /// </summary>
    private static (int Pos, int Length, FieldSpan Field)? CitationIn(Paragraph p, int from)
    {
        int pos = 0;
        for (int i = 0; i < p.Runs.Count; i++)
        {
            Run run = p.Runs[i];
            if (pos >= from && IsTopCitation(run))
            {
                FieldSpan f = run.InField!;
                int len = 0;
                for (int j = i; j < p.Runs.Count && ReferenceEquals(p.Runs[j].InField, f); j++)
                {
                    len += p.Runs[j].Length;
                }
                return (pos, len, f);
            }
            pos += run.Length;
        }
        return null;
    }

    private static char CharAt(Paragraph p, int offset)
    {
        int pos = 0;
        foreach (Run run in p.Runs)
        {
            if (offset < pos + run.Length)
            {
                // Non-text runs read as U+FFFC, and an offset past the end reads as '\0', so
                // punctuation checks at either edge fail quietly.
                return run.Kind == RunKind.Text ? run.Text[offset - pos] : (char)0xFFFC;
            }
            pos += run.Length;
        }
        return '\0';
    }

    private const string SentenceMarks = ".,;:!?";
    private const string ClosingQuotes = "”\"";
    /// <summary>
    /// The text the field shows, without the runs holding its code.
    /// </summary>
    private static string ResultText(Paragraph p, FieldSpan f) =>
        string.Concat(p.Runs.Where(r => ReferenceEquals(r.InField, f) && r.Kind == RunKind.Text && !r.IsFieldCode).Select(r => r.Text));

    /// <summary>
    /// Gives the citation only when the note has one paragraph holding, besides its own marker, one
    /// top-level citation field plus whitespace-only plain text; a note with nothing but whitespace
    /// returns null.
    /// </summary>
    private static FieldSpan? OnlyCitationOf(Footnote n)
    {
        if (n.Paragraphs.Count != 1)
        {
            return null;
        }
        FieldSpan? field = null;
        foreach (Run run in n.Paragraphs[0].Runs)
        {
            if (run.Kind == RunKind.FootnoteRef && run.Note == null) // The note's own marker.
            {
                continue;
            }
            if (IsTopCitation(run))
            {
                if (field != null && !ReferenceEquals(field, run.InField!))
                {
                    return null;
                }
                field = run.InField;
                continue;
            }
            if (run.Kind != RunKind.Text || run.InField != null || !string.IsNullOrWhiteSpace(run.Text))
            {
                return null;
            }
        }
        return field;
    }

    /// <summary>
    /// Only body paragraphs are scanned, not cells or bands.
    /// </summary>
    private bool CitationsToMove(bool toNotes) => toNotes
        ? Document.Paragraphs.Any(p => p.Runs.Any(IsTopCitation))
        : Document.Paragraphs.Any(p => p.Runs.Any(r => r.Kind == RunKind.FootnoteRef && r.Note is { } n && OnlyCitationOf(n) != null));

    // Each in-text citation becomes a footnote of its own, its marker placed after any punctuation that follows.
    private void MoveCitationsIntoNotes()
    {
        foreach (Paragraph p in Document.Paragraphs)
        {
            bool changed = false;
            // Each pass deletes the citation it found, so the loop ends when none remain.
            while (CitationIn(p, 0) is { } citation)
            {
                changed = true;
                var (pos, len, field) = citation;
                string result = ResultText(p, field);
                // The marker copies the format at the citation's start, with the location piece
                // applied and set to superscript.
                RunFormat format = CitationFields.ApplyPiece(p.Runs[p.Locate(pos).run].Format.Clone(), "location");
                format.Vertical = VerticalPosition.Superscript;
                p.DeleteRange(pos, len);
                // In "text (A)." the citation goes, leaving "text ."; the space after "t" is
                // removed, the position moves past the period, and the marker lands to give
                // "text." plus the marker.
                if (pos >= 2 && CharAt(p, pos - 1) == ' ' && !char.IsWhiteSpace(CharAt(p, pos - 2)))
                {
                    p.DeleteRange(pos - 1, 1);
                    pos--;
                }
                if (pos < p.Length && SentenceMarks.Contains(CharAt(p, pos)))
                {
                    pos++;
                    for (; pos < p.Length && ClosingQuotes.Contains(CharAt(p, pos)); pos++)
                    {
                    }
                }
                Footnote note = Footnote.New(false);
                // An empty result is shown as "(…)" until the field is updated; the new FieldSpan
                // copies instruction and lock state.
                Run inside = Run.OfText(result.Length > 0 ? result : "(…)");
                inside.InField = new FieldSpan { Instruction = field.Instruction, Locked = field.Locked };
                note.Paragraphs[0].Runs.Add(inside);
                p.InsertRun(pos, Run.FootnoteRefRun(note, format));
            }
            if (changed)
            {
                p.Touch();
            }
        }
    }

    private void MoveCitationsOutOfNotes()
    {
        foreach (Paragraph p in Document.Paragraphs)
        {
            bool changed = false;
            // The guard caps the passes per paragraph at 100000.
            for (int guard = 0; guard < 100000; guard++)
            {
                int pos = 0;
                int where = -1;
                Footnote? holder = null;
                FieldSpan? field = null;
                foreach (Run run in p.Runs)
                {
                    if (run.Kind == TorsaLio.Model.RunKind.FootnoteRef && run.Note is { } n && OnlyCitationOf(n) is { } f)
                    {
                        where = pos;
                        holder = n;
                        field = f;
                        break;
                    }
                    pos += run.Length;
                }
                if (holder == null)
                {
                    break;
                }
                changed = true;
                string result = ResultText(holder.Paragraphs[0], field!);
                // Deletes the one-character marker, then walks back over closing quotes; if
                // punctuation precedes them, the citation goes before that punctuation. In
                // 'said."' plus the marker, the position moves from 6 to 4, a space is added after
                // "d" and the citation ends up as 'said (A)."'.
                p.DeleteRange(where, 1);
                int end = where;
                for (; end > 0 && ClosingQuotes.Contains(CharAt(p, end - 1)); end--)
                {
                }
                if (end > 0 && SentenceMarks.Contains(CharAt(p, end - 1)))
                {
                    where = end - 1;
                }
                RunFormat format = p.FormatAt(where).Clone();
                // A space separates the citation from the preceding word unless whitespace is
                // already there.
                if (where > 0 && !char.IsWhiteSpace(CharAt(p, where - 1)))
                {
                    p.InsertText(where, " ", format);
                    where++;
                }
                Run citation = Run.OfText(result.Length > 0 ? result : "(…)", CitationFields.ApplyPiece(format, "location"));
                citation.InField = new FieldSpan { Instruction = field!.Instruction, Locked = field.Locked };
                p.InsertRun(where, citation);
            }
            if (changed)
            {
                p.Touch();
            }
        }
    }

    // Changing the style is an edit of its own; moving citations into or out of notes when the style's class changes is part of it, so it can be undone.
    public void SetCitationStyle(string cslId)
    {
        // Works on a copy; the style name, selection and version attributes are set only when the
        // library returns them for this id.
        XElement? sources = Document.Sources == null ? null : new XElement(Document.Sources);
        if (sources != null && CslLibrary.WordStyleFor(cslId) is (var name, var selected, var version))
        {
            sources.SetAttributeValue("StyleName", name);
            sources.SetAttributeValue("SelectedStyle", selected);
            sources.SetAttributeValue("Version", version);
        }
        bool was = CitationStyleIsNote();
        bool isNow = CslLibrary.Style(CslLibrary.Current(cslId))?.Class == "note";
        // A note style moves citations into notes; leaving a note style for another kind moves
        // them out; otherwise nothing moves.
        SetSources(sources, cslId, isNow ? true : was ? false : null);
    }

    /// <summary>
    /// Always returns a new element the caller may change: a copy of the document's sources, or an
    /// empty Sources root with default attributes and the namespace declared.
    /// </summary>
    public XElement SourcesForEditing() =>
        Document.Sources == null
            ? new XElement(WordSources.B + "Sources",
                new XAttribute("StyleName", "APA"),
                new XAttribute("Version", "6"),
                new XAttribute(XNamespace.Xmlns + "b", WordSources.B.NamespaceName))
            : new XElement(Document.Sources);

    // In-text styles get an ordinary field; note styles get a new footnote holding it, unless the caret is already in a note.
    public bool InsertCitation(string tag, string? page = null) => InsertCitationWhere(tag, page) != CitationPlace.Refused;

    public bool CitationStyleIsNote() => CslLibrary.Style(CitationFields.StyleId(Document))?.Class == "note";

    /// <summary>
    /// Returns InText, NewFootnote or Refused. The instruction reads like "CITATION Smi20 \p 12 \l"
    /// followed by the locale id, and "(Smi20)" is shown until the field is updated.
    /// </summary>
    public CitationPlace InsertCitationWhere(string tag, string? page = null)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return CitationPlace.Refused;
        }
        string instruction = "CITATION " + tag.Trim()
            + (string.IsNullOrWhiteSpace(page) ? "" : " \\p " + page.Trim())
            + $" \\l {CitationLcid()}";
        string shown = "(" + tag.Trim() + ")";
        // In-text styles, and any caret already in a note, get the field at the caret.
        if (!CitationStyleIsNote() || InNote)
        {
            return InsertField(instruction, shown) ? CitationPlace.InText : CitationPlace.Refused;
        }
        // A note style needs a new footnote, which is refused from a cell or band.
        if (Cell != null || Band != null)
        {
            return CitationPlace.Refused;
        }
        Footnote? footnote = InsertFootnote(false);
        if (footnote == null)
        {
            return CitationPlace.Refused;
        }
        // The field run goes after the marker the new footnote's first paragraph already holds.
        Run inside = Run.OfText(shown);
        inside.InField = new FieldSpan { Instruction = instruction };
        footnote.Paragraphs[0].Runs.Add(inside);
        footnote.Paragraphs[0].Touch();
        return CitationPlace.NewFootnote;
    }

    /// <summary>
    /// Follows the same pattern as InsertTableOfFigures: body only, an empty plain paragraph is
    /// replaced, otherwise the field paragraph is inserted after the caret's paragraph, and the
    /// caret goes to its start.
    /// </summary>
    public bool InsertBibliography()
    {
        if (Cell != null || Band != null)
        {
            return false;
        }
        Paragraph paragraph = new Paragraph { StyleId = "Normal",
            TocField = TocFieldSpec.Parse($"BIBLIOGRAPHY \\l {CitationLcid()}") };
        List<Paragraph> list = Document.Paragraphs;
        int index = Selection.Active.Paragraph;
        Memento m = Begin(index, index + 1, false, true);
        int caretIndex;
        if (list[index].Length == 0 && list[index].TableBefore == null && list[index].TocField == null)
        {
            paragraph.SectionEnd = list[index].SectionEnd;
            list[index] = paragraph;
            caretIndex = index;
        }
        else
        {
            list.Insert(index + 1, paragraph);
            caretIndex = index + 1;
        }
        paragraph.Touch();
        Document.TouchFormat();
        SetCaret(EditContext.Body, new DocPosition(caretIndex, 0));
        Commit(m, caretIndex + 1);
        return true;
    }
}
