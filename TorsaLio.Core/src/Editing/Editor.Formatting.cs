using TorsaLio.Layout;
using TorsaLio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorsaLio.Editing;

/// <summary>
/// The document editor, shared by every view. Owns the model in document mode and exposes
/// the caret/selection plus format commands; both document and form mode are views over this.
/// Callers resolve the deferred layout between commands.
/// </summary>
public sealed partial class Editor
{
    /// <summary>Tracked changes: make a range read as deleted, as a list does.</summary>
    private DocPosition MarkSelectionDeleted(DocPosition s, DocPosition e)
    {
        if (s.Paragraph == e.Paragraph)
        {
            int n = Paragraphs[s.Paragraph].MarkDeleted(s.Offset, e.Offset - s.Offset, Author, Now);
            // MarkDeleted returns how many characters really vanished (such as own tracked
            // inserts), so the end offset shrinks by that count.
            return new DocPosition(s.Paragraph, e.Offset - n);
        }

        var first = Paragraphs[s.Paragraph];
        first.MarkDeleted(s.Offset, first.Length - s.Offset, Author, Now);
        int endP = e.Paragraph, endO = e.Offset, discount = 0;
        for (int i = s.Paragraph; i < endP; i++)
        {
            if (i > s.Paragraph)
                Paragraphs[i].MarkDeleted(0, Paragraphs[i].Length, Author, Now);
            var p = Paragraphs[i];
            // Only merge when no table sits before the next paragraph; a grid can't be folded into
            // the text above it.
            if (p.MarkRevision == RevisionKind.Inserted && IsOwn(p.MarkRevisionAuthor)
                && Paragraphs[i + 1].TableBefore == null)
            {
                // Our own inserted break vanishes outright rather than becoming del+ins.
                int L = p.Length;
                p.MarkRevision = RevisionKind.None;
                p.MarkRevisionAuthor = null;
                p.MarkRevisionDate = null;
                p.Merge(Paragraphs[i + 1]);
                Paragraphs.RemoveAt(i + 1);
                // When the merged-away paragraph was the end one, the end offset now counts from
                // the start of the merged paragraph, which begins with the L characters already
                // marked. So the final MarkDeleted starts at discount (L) to avoid marking them
                // twice.
                if (endP == i + 1)
                {
                    endP = i;
                    discount = L;
                    endO += L;
                }
                else
                {
                    // A middle paragraph was merged in: the end shifts up by one, and the absorbed
                    // text, from L onward, still has to read as deleted.
                    endP--;
                    p.MarkDeleted(L, p.Length - L, Author, Now);
                }
                p.Touch();
                // Re-examine the same index, because its break is now the merged-in paragraph's
                // break and may itself be an own insert.
                i--;
                continue;
            }
            // An insert only some of whose words you delete must still read as yours.
            if (p.MarkRevision == RevisionKind.Inserted)
            {
                // Copy the insertion attribution before the mark is overwritten as deleted below;
                // otherwise the insert's author is lost.
                p.MarkInsertedBy = p.MarkRevisionAuthor;
                p.MarkInsertedDate = p.MarkRevisionDate;
            }
            // A mark that's already a deletion keeps its first author.
            if (p.MarkRevision != RevisionKind.Deleted)
            {
                p.MarkRevision = RevisionKind.Deleted;
                p.MarkRevisionAuthor = Author;
                p.MarkRevisionDate = Now;
            }
            p.Touch();
        }
        var last = Paragraphs[endP];
        // Marks from discount up to endO; discount is 0 unless the last paragraph absorbed an own
        // inserted break. The return value shifts the resulting caret the same way as the
        // single-paragraph case.
        int removed = last.MarkDeleted(discount, endO - discount, Author, Now);
        return new DocPosition(endP, endO - removed);
    }

    /// <summary>Whether a tracked revision belongs to the active author.</summary>
    private bool IsOwn(string? author) => string.Equals(author ?? "", Author ?? "", StringComparison.Ordinal);

    /// <summary>Delete a document-ordered range (joins paragraph ends). Returns paragraphs spanned.</summary>
    private int DeleteRangeCore(DocPosition s, DocPosition e)
    {
        if (s.Paragraph == e.Paragraph)
        {
            Paragraphs[s.Paragraph].DeleteRange(s.Offset, e.Offset - s.Offset);
            return 1;
        }
        var first = Paragraphs[s.Paragraph];
        var last = Paragraphs[e.Paragraph];
        first.DeleteRange(s.Offset, first.Length - s.Offset);
        for (int i = s.Paragraph + 1; i < e.Paragraph; i++)
        {
            var p = Paragraphs[i];
            p.DeleteRange(0, p.Length);
            // A fully-deleted paragraph takes its anchors with it: TC entries, fields, bookmarks, frames.
            p.TcEntries = new List<TcEntry>();
            p.FieldAnchors = null;
            p.TocField = null;
            p.Bookmarks = null;
            p.Frames.Clear();
            p.Touch();
        }
        last.DeleteRange(0, e.Offset);
        // The last paragraph's frames are dropped only if some of its text was deleted and it
        // isn't about to stay separate behind a table.
        if (e.Offset > 0 && last.TableBefore == null)
            last.Frames.Clear(); // emptied by this edit: its frames go too
        int paragraphs = 1;
        // Merge from the end backwards so the indices of paragraphs not yet merged stay valid
        // after each RemoveAt.
        for (int i = e.Paragraph - 1; i >= s.Paragraph; i--)
        {
            var next = Paragraphs[i + 1];
            if (next.TableBefore != null)
            {
                // A grid row can't merge into a neighbour; the grid stays.
                paragraphs++;
                next.Touch();
                continue;
            }
            Paragraphs[i].Merge(next);
            Paragraphs.RemoveAt(i + 1);
        }
        return paragraphs;
    }

    /// <summary>The selected text as a string (paragraph breaks as LF); empty with no selection.</summary>
    public string SelectedText()
    {
        if (Selection.IsEmpty)
            return "";
        var (s, e) = (Selection.Start, Selection.End);
        var sb = new System.Text.StringBuilder();
        for (int i = s.Paragraph; i <= e.Paragraph; i++)
        {
            string t = Paragraphs[i].Text;
            int from = i == s.Paragraph ? s.Offset : 0;
            int to = i == e.Paragraph ? e.Offset : t.Length;
            // The guard keeps the count from going negative on a position that lies outside the
            // text.
            sb.Append(t, from, Math.Max(0, to - from));
            if (i < e.Paragraph) sb.Append('\n');
        }
        return sb.ToString();
    }

    public void SelectAll() => SetSelection(new DocPosition(0, 0), DocumentEnd);

    public ResolvedRunFormat EffectiveRunFormat()
    {
        var pos = Selection.IsEmpty ? Selection.Active : Selection.Start;
        var p = Paragraphs[pos.Paragraph];
        // With a selection the format is read one past its start, which is the first selected
        // character rather than the text before it.
        int at = Selection.IsEmpty ? pos.Offset : pos.Offset + 1;
        var f = p.FormatAt(at);
        var style = Document.Styles.ResolveRun(p.StyleId);
        // Precedence runs from lowest to highest: paragraph style, then the run's direct format,
        // then any pending format.
        return style.MergedWith(f.MergedWith(PendingFormat)).Resolve();
    }

    public ResolvedParagraphFormat EffectiveParagraphFormat() =>
        Document.ResolvedParagraphFormat(Paragraphs[Selection.Active.Paragraph]).Resolve();

    /// <summary>The current paragraph's style id, to seed the Format ▸ Style… dialog.</summary>
    public string CurrentStyleId => Paragraphs[Selection.Active.Paragraph].StyleId ?? "Normal";

    public void ApplyRunFormat(RunFormat overlay)
    {
        if (Selection.IsEmpty)
        {
            // With no selection nothing in the document changes. Formats stack in PendingFormat
            // for the next typed text, and no undo step is taken.
            PendingFormat = PendingFormat == null ? overlay.Clone() : PendingFormat.StackedWith(overlay);
            RaiseSelection();
            return;
        }
        var (s, e) = (Selection.Start, Selection.End);
        var context = Begin(s.Paragraph, e.Paragraph + 1);
        for (int i = s.Paragraph; i <= e.Paragraph; i++)
        {
            var p = Paragraphs[i];
            int from = i == s.Paragraph ? s.Offset : 0;
            int to = i == e.Paragraph ? e.Offset : p.Length;
            RecordRunFormat(p, from, to); // keep the prior run format for the tracked change
            p.ApplyRunFormat(from, to - from, overlay);
            // The paragraph mark takes the overlay only when the whole paragraph is selected.
            if (from == 0 && to >= p.Length)
                p.MarkFormat.Apply(overlay);
        }
        Commit(context, e.Paragraph + 1);
    }

    /// <summary>Tracked formatting: each run records its prior format on first touch,
    /// unless it's your own tracked insert.</summary>
    private void RecordRunFormat(Paragraph p, int from, int to)
    {
        if (!TrackChanges || to <= from) return;
        // Splitting at both edges makes only the selected runs record a prior format.
        int start = p.SplitRunAt(from), end = p.SplitRunAt(to);
        for (int i = start; i < end; i++)
        {
            var r = p.Runs[i];
            // Only the first touch is recorded, so later changes still compare against the
            // original format.
            if (r.FormatBefore != null) continue;
            // Your own tracked insert records no format change; it shows as inserted anyway.
            if (r.Revision == RevisionKind.Inserted && IsOwn(r.RevisionAuthor)) continue;
            r.FormatBefore = r.Format.Clone();
            r.FormatChangeAuthor = Author;
            r.FormatChangeDate = Now;
        }
    }

    /// <summary>Tracked formatting: record the paragraph's prior format and style on first touch.</summary>
    private void RecordParagraphFormat(Paragraph p)
    {
        // First touch only: a second change keeps the original format and style as the baseline.
        if (!TrackChanges || p.FormatBefore != null) return;
        p.FormatBefore = p.Format.Clone();
        p.StyleIdBefore = p.StyleId;
        p.FormatChangeAuthor = Author;
        p.FormatChangeDate = Now;
    }

    public void ToggleBold() => ApplyRunFormat(new RunFormat { Bold = !EffectiveRunFormat().Bold });
    public void ToggleItalic() => ApplyRunFormat(new RunFormat { Italic = !EffectiveRunFormat().Italic });
    public void ToggleUnderline() => ApplyRunFormat(new RunFormat { Underline = !EffectiveRunFormat().Underline });
    public void ToggleStrike() => ApplyRunFormat(new RunFormat { Strike = !EffectiveRunFormat().Strike });
    public void ToggleSuperscript()
    {
        // Toggling an already-raised run off means back to normal, not lowered.
        var f = new RunFormat();
        var effective = EffectiveRunFormat();
        f.Vertical = effective.Vertical == VerticalPosition.Superscript ? VerticalPosition.Normal : VerticalPosition.Superscript;
        ApplyRunFormat(f);
    }
    public void ToggleSubscript()
    {
        var f = new RunFormat();
        var effective = EffectiveRunFormat();
        f.Vertical = effective.Vertical == VerticalPosition.Subscript ? VerticalPosition.Normal : VerticalPosition.Subscript;
        ApplyRunFormat(f);
    }
    public void SetHighlight(Rgb? colour) =>
        ApplyRunFormat(colour != null ? new RunFormat { Highlight = colour } : new RunFormat { NoHighlight = true });
    public void SetColor(Rgb? colour) =>
        ApplyRunFormat(colour != null
            ? new RunFormat { Color = colour, NoGradient = true }
            : new RunFormat { AutomaticColor = true, NoGradient = true });

    public void SetGradient(TextGradient? gradient) =>
        ApplyRunFormat(gradient != null ? new RunFormat { Gradient = gradient } : new RunFormat { NoGradient = true});

    public void StepFontSize(double delta) =>
        ApplyRunFormat(new RunFormat {
            FontSize = Math.Clamp(Math.Round(EffectiveRunFormat().FontSize + delta, 1), 6, 400) });

    public void GrowFont() => StepFontSizeEachRun(1);
    public void ShrinkFont() => StepFontSizeEachRun(-1);

    /// <summary>The next size up/down — 1 pt steps to 8, then the Word ladder.</summary>
    public static double NextWordSize(double size, int direction)
    {
        if (direction > 0)
        {
            // Below 8 the size steps to the next whole point: 5.5 gives 6 and 7.5 gives 8.
            if (size < 8) return Math.Min(8, Math.Floor(size) + 1);
            // The 0.01 tolerance keeps a size that is a hair off a ladder entry from stepping onto
            // that same entry.
            foreach (double w in WordSizes)
                if (w > size + 0.01) return w;
            // Past the ladder it steps to the next multiple of ten: 72 gives 80, 85 gives 90, and
            // the result never exceeds 1638.
            return Math.Min(1638, Math.Floor(size / 10.0) * 10 + 10);   // past 72: 80, 90
        }
        // At or below 8 it steps down a whole point, and never below 1: 7.5 gives 7 and 1 stays 1.
        if (size <= 8) return Math.Max(1, Math.Ceiling(size) - 1);
        // Above 72 it steps to the previous multiple of ten, floored at 72: 90 gives 80, and 75
        // gives 72 rather than 70.
        if (size > 72) return Math.Max(72, Math.Ceiling(size / 10.0) * 10 - 10);   // 90 -> 80 -> 72
        for (int i = WordSizes.Length - 1; i >= 0; i--)
            if (WordSizes[i] < size - 0.01) return WordSizes[i];
        // Reached only when no ladder entry lies below the size.
        return 8;
    }

    /// <summary>Each selected run steps to the ladder's next size from its own size.</summary>
    public void StepFontSizeEachRun(int direction)
    {
        if (Selection.IsEmpty)
        {
            // The pending format steps from the caret run's declared size.
            ApplyRunFormat(new RunFormat { FontSize = NextWordSize(EffectiveRunFormat().DeclaredSize, direction) });
            return;
        }
        var (s, e) = (Selection.Start, Selection.End);
        var context = Begin(s.Paragraph, e.Paragraph + 1);
        for (int i = s.Paragraph; i <= e.Paragraph; i++)
        {
            var p = Paragraphs[i];
            int from = i == s.Paragraph ? s.Offset : 0;
            int to = i == e.Paragraph ? e.Offset : p.Length;
            if (to > from)
            {
                RecordRunFormat(p, from, to); // keep the prior run format for the tracked change
                int start = p.SplitRunAt(from), end = p.SplitRunAt(to);
                for (int r = start; r < end; r++)
                {
                    var run = p.Runs[r];
                    // Break runs keep their size.
                    if (run.Kind is RunKind.PageBreak or RunKind.ColumnBreak)
                        continue;
                    // Each run steps from its own resolved size, so a mixed selection keeps its
                    // relative sizes instead of being set to one value.
                    run.Format.FontSize = Math.Clamp(NextWordSize(
                        Document.ResolvedRunFormat(p, run.Format).Resolve().DeclaredSize, direction), 1, 1638);
                }
            }
            // The paragraph mark only steps when the whole paragraph is covered, as in
            // ApplyRunFormat.
            if (from == 0 && to >= p.Length)
                p.MarkFormat.FontSize = Math.Clamp(NextWordSize(
                    Document.ResolvedRunFormat(p, p.MarkFormat).Resolve().DeclaredSize, direction), 1, 1638);
            // Splitting at the selection edges can leave adjacent runs with equal formats;
            // normalizing rejoins them.
            p.Normalize();
            p.Touch();
        }
        Commit(context, e.Paragraph + 1);
    }

    public void ChangeIndent(double deltaPt)
    {
        var pos = Selection.Start;
        var explicitF = Document.ResolvedParagraphFormat(Paragraphs[pos.Paragraph]);
        var r = explicitF.Resolve();
        double left = r.LeftIndent, firstOut = r.FirstLineIndent < 0 ? -r.FirstLineIndent : 0;
        if (r.List != ListKind.None && r.ListId == null)
        {
            // Text Indent drives a literal list's geometry; a styled list keeps its
            // number at the style's indent and the step moves the text.
            if (explicitF.LeftIndent == null) left = 18 * (r.ListLevel + 1);
            if (explicitF.FirstLineIndent == null) firstOut = 18;
        }
        // For a list, the left indent can't go below the hanging first-line amount, so the number
        // never moves past the margin. A literal level-0 list with no explicit indents has left 18
        // and first 18: a step of -18 stays at 18, and +18 gives 36. Other paragraphs floor at 0.
        double first = r.List != ListKind.None ? firstOut : 0;
        ApplyParagraphFormat(new ParagraphFormat { LeftIndent = Math.Max(first, left + deltaPt) });
    }

    /// <summary>
    /// Apply a paragraph overlay to the paragraphs a selection touches; clearShading drops
    /// their shading too. track false keeps the change out of tracked format revisions.
    /// </summary>
    public void ApplyParagraphFormat(ParagraphFormat overlay, bool clearShading = false, bool track = true)
    {
        var (s, e) = (Selection.Start, Selection.End);
        var context = Begin(s.Paragraph, e.Paragraph + 1);
        for (int i = s.Paragraph; i <= e.Paragraph; i++)
        {
            if (track) RecordParagraphFormat(Paragraphs[i]);
            Paragraphs[i].Format.Apply(overlay);
            if (clearShading)
            {
                Paragraphs[i].Format.Shading = null;
                // Shading is nulled and NoShading is set together, so the overlay leaves the
                // paragraph explicitly unshaded.
                Paragraphs[i].Format.NoShading = true;
            }
            Paragraphs[i].Touch();
        }
        Commit(context, e.Paragraph + 1);
    }

    /// <summary>Set each level's number format and bullet on one list's members — or, without an
    /// id, on the id-less numbered run at the caret.</summary>
    /// <returns>Members renumbered (0 if the list is gone).</returns>
    public int ApplyListNumbering(int? listId, IReadOnlyList<(NumberFormat Number, string Bullet)> levels)
    {
        if (levels.Count == 0) return 0;
        var members = listId is int id ? NumberedMembersOf(id) : NumberedRunAround(Selection.Start.Paragraph);
        if (members.Count == 0) return 0;
        int first = members[0], last = members[^1];
        // The undo span covers everything from the first member to the last, including any
        // non-members between them.
        var context = Begin(first, last + 1);
        // An id-less (drafted) run becomes a list of its own, or the saved file would number it
        // with the plain 1, 2, 3 every id-less run shares.
        int? fresh = listId is null ? NewListId() : null;
        foreach (int i in members)
        {
            var p = Paragraphs[i];
            if (fresh is int nid) p.Format.ListId = nid;
            var f = Document.ResolvedParagraphFormat(p).Resolve();
            // A paragraph deeper than the supplied levels reuses the last one, and a negative
            // level uses the first.
            var lvl = levels[Math.Clamp(f.ListLevel, 0, levels.Count - 1)];
            p.Format.ListNumberFormat = lvl.Number;
            p.Format.ListBulletText = lvl.Bullet;
            p.Touch();
        }
        Commit(context, last + 1);
        return members.Count;
    }

    /// <summary>The numbered members of the caret's list, document order.</summary>
    public IReadOnlyList<Paragraph> CaretListMembers()
    {
        int at = Selection.Start.Paragraph;
        if (at < 0 || at >= Paragraphs.Count) return Array.Empty<Paragraph>();
        var f = Document.ResolvedParagraphFormat(Paragraphs[at]).Resolve();
        if (f.List != ListKind.Number) return Array.Empty<Paragraph>();
        var indices = f.ListId is int id ? NumberedMembersOf(id) : NumberedRunAround(at);
        return indices.Select(i => Paragraphs[i]).ToList();
    }

    private List<int> NumberedMembersOf(int id)
    {
        var result = new List<int>();
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            var f = Document.ResolvedParagraphFormat(Paragraphs[i]).Resolve();
            if (f.List == ListKind.Number && f.ListId == id) result.Add(i);
        }
        return result;
    }

    /// <summary>id-less number paragraphs around <paramref name="at"/> (a literal list).</summary>
    private List<int> NumberedRunAround(int at)
    {
        bool IdLess(int i)
        {
            var f = Document.ResolvedParagraphFormat(Paragraphs[i]).Resolve();
            return f.List == ListKind.Number && f.ListId == null;
        }

        if (at < 0 || at >= Paragraphs.Count || !IdLess(at)) return new List<int>();
        // Grows both ways while neighbours are id-less numbered paragraphs; any other paragraph
        // ends the run.
        int start = at, end = at;
        while (start > 0 && IdLess(start - 1)) start--;
        while (end < Paragraphs.Count - 1 && IdLess(end + 1)) end++;
        return Enumerable.Range(start, end - start + 1).ToList();
    }

    /// <summary>The floating frame whose border is engaged (click/Tab selection; null otherwise).</summary>
    public FloatingFrame? SelectedFrame { get; set; }

    /// <summary>The picture whose frame border is engaged (double-click / Tab selection).</summary>
    public Run? SelectedPicture { get; set; }

    private (FloatingFrame Frame, int Paragraph)? FindFrame(FloatingFrame frame)
    {
        for (int i = 0; i < Paragraphs.Count; i++)
            foreach (var f in Paragraphs[i].Frames)
                if (ReferenceEquals(f, frame)) return (frame, i);
        return null;
    }

    private (Run Run, int Paragraph, int At)? FindRun(Run run)
    {
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            int at = 0;
            foreach (var r in Paragraphs[i].Runs)
            {
                if (ReferenceEquals(r, run)) return (run, i, at);
                // Offsets are the sum of the preceding runs' text lengths.
                at += r.Text.Length;
            }
        }
        return null;
    }

    /// <summary>The inline picture the format bar points at: the one whose frame border is engaged,
    /// else the one right beside the caret, else the only picture in the paragraph.</summary>
    public (Run Run, int Paragraph, int At)? PictureAtCaret()
    {
        if (SelectedPicture is { } picked && FindRun(picked) is { } found) return found;
        int p = Selection.Start.Paragraph;
        if (p < 0 || p >= Paragraphs.Count) return null;
        var paragraph = Paragraphs[p];
        var pictures = new List<(Run Run, int At)>();
        int at = 0;
        foreach (var r in paragraph.Runs)
        {
            if (r.Kind == RunKind.Image && r.Image != null) pictures.Add((r, at));
            at += r.Text.Length;
        }
        if (pictures.Count == 0) return null;
        int caret = Selection.Start.Offset;
        // The caret counts as beside a picture when it sits at the picture's offset or one past
        // it.
        foreach (var (run, pos) in pictures)
            if (caret == pos || caret == pos + 1) return (run, p, pos);
        // With no adjacent picture, fall back only when the paragraph has exactly one picture;
        // several are ambiguous.
        return pictures.Count == 1 ? (pictures[0].Run, p, pictures[0].At) : null;
    }

    /// <summary>Picture sizing. Returns false when there is no picture at the caret or the size
    /// isn't positive.</summary>
    public bool SetPictureSize(double widthPt, double heightPt)
    {
        var hit = PictureAtCaret();
        if (hit is not (var run, var paraIndex, _) || run.Image is not { } img
            || widthPt <= 0 || heightPt <= 0)
            return false;
        var context = Begin(paraIndex, paraIndex + 1);
        // A fresh ImageData is built with every other field carried over, so any field added to
        // ImageData must be copied here too.
        run.Image = new ImageData {
            Bytes = img.Bytes, ContentType = img.ContentType,
            WidthPt = widthPt, HeightPt = heightPt,
            Description = img.Description, Decorative = img.Decorative,
            SvgOriginal = img.SvgOriginal, EquationXml = img.EquationXml };
        Paragraphs[paraIndex].Touch();
        Commit(context, paraIndex + 1);
        return true;
    }

    /// <summary>Apply many picture descriptions in one undoable document-wide step; returns how many changed.</summary>
    public int SetPictureDescriptions(
        IEnumerable<(ImageData Image, string Description, bool Decorative)> changes)
    {
        var list = changes.ToList();
        int applied = 0;
        ApplyDocumentWide(d => applied = Publishing.PictureList.Apply(d, list));
        // When nothing changed, the step just taken is undone so no empty undo entry is left
        // behind.
        if (applied == 0) Undo();
        return applied;
    }

    /// <summary>Picture description + decorative flag.
    /// Returns false when there is no picture at the caret.</summary>
    public bool SetPictureDescription(string? description, bool decorative)
    {
        description = (description ?? "").Trim();
        // A decorative picture carries no description.
        if (decorative) description = "";
        var hit = PictureAtCaret();
        if (hit is var (run, paraIndex, _) && run.Image is { } img)
        {
            // An unchanged value reports success without opening an undo step.
            if (img.Description == description && img.Decorative == decorative)
                return true;
            var context = Begin(paraIndex, paraIndex + 1);
            run.Image = new ImageData {
                Bytes = img.Bytes, ContentType = img.ContentType,
                WidthPt = img.WidthPt, HeightPt = img.HeightPt,
                Description = description, Decorative = decorative,
                SvgOriginal = img.SvgOriginal, EquationXml = img.EquationXml };
            Paragraphs[paraIndex].Touch();
            Commit(context, paraIndex + 1);
            return true;
        }
        // A floating picture's description lives on its ImageData.
        if (FloatingPictureAtCaret() is var (frame, fp) && frame.Image is { } canvasImage)
        {
            if (canvasImage.Description == description && canvasImage.Decorative == decorative)
                return true;
            var context = Begin(fp, fp + 1);
            frame.Image = new ImageData {
                Bytes = canvasImage.Bytes, ContentType = canvasImage.ContentType,
                WidthPt = canvasImage.WidthPt, HeightPt = canvasImage.HeightPt,
                Description = description, Decorative = decorative,
                SvgOriginal = canvasImage.SvgOriginal, EquationXml = canvasImage.EquationXml };
            Paragraphs[fp].Touch();
            Commit(context, fp + 1);
            return true;
        }
        return false;
    }

    public (FloatingFrame Frame, int Paragraph)? FloatingPictureAtCaret()
    {
        // An engaged inline picture takes precedence over any floating frame.
        if (SelectedPicture != null && FindRun(SelectedPicture) != null) return null;
        if (SelectedFrame is { } picked && FindFrame(picked) is { } found) return found;
        int p = Selection.Start.Paragraph;
        if (p < 0 || p >= Paragraphs.Count) return null;
        var pictures = Paragraphs[p].Frames.Where(f => f.Kind == FrameKind.Picture && f.Image != null).ToList();
        // Without an engaged frame, a floating picture is picked only when it is the paragraph's
        // only one.
        return pictures.Count == 1 ? (pictures[0], p) : null;
    }
}
