using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
    #region Pictures

    /// <summary>Switches the caret picture between inline and floating.
    /// An inline picture is converted to an anchored frame (keeping its
    /// size) at the column's horizontal centre, the paragraph top;
    /// a floating picture gets the new wrap, and wrap none makes an
    /// inline run out of it. Returns whether anything changed.</summary>
    public bool SetPictureWrap(WrapKind wrap, double columnWidth)
    {
        var p = Selection.Start.Paragraph;
        if (p < 0 || p >= Paragraphs.Count) return false;
        if (wrap == WrapKind.None)
        {
            var floating = FloatingPictureAtCaret();
            if (floating == null) return false;
            var undo = Begin(p, p + 1, false, false);
            // Size comes from the frame, not the image, because the frame holds the displayed
            // size.
            var img = floating.Value.Frame.Image!;
            Paragraphs[p].Frames.Remove(floating.Value.Frame);
            Paragraphs[p].Touch();
            // The frame's removal is committed before InsertImage runs, and the frame selection is
            // dropped first so the new run can be selected.
            Commit(undo, p + 1);
            SelectedFrame = null;
            InsertImage(new ImageData
            {
                Bytes = img.Bytes, ContentType = img.ContentType,
                WidthPt = floating.Value.Frame.Width,
                HeightPt = floating.Value.Frame.Height,
                Description = img.Description, Decorative = img.Decorative,
                SvgOriginal = img.SvgOriginal, EquationXml = img.EquationXml
            });
            // Re-read after insertion to select the new inline run.
            var back = PictureAtCaret();
            SelectedPicture = back?.Run;
            return true;
        }
        var existing = FloatingPictureAtCaret();
        if (existing != null)
        {
            var undo2 = Begin(p, p + 1, false, false);
            existing.Value.Frame.Wrap = wrap;
            // Only Behind sets BehindText. Any other wrap clears it.
            existing.Value.Frame.BehindText = wrap == WrapKind.Behind;
            Paragraphs[p].Touch();
            Commit(undo2, p + 1);
            return true;
        }
        var inline = PictureAtCaret();
        if (inline == null || inline.Value.Run.Image == null) return false;
        var undo3 = Begin(p, p + 1, false, false);
        var para = Paragraphs[p];
        para.DeleteRange(inline.Value.At, 1);
        var frame = new FloatingFrame
        {
            Kind = FrameKind.Picture, Image = inline.Value.Run.Image,
            Width = inline.Value.Run.Image!.WidthPt,
            Height = inline.Value.Run.Image.HeightPt,
            HRef = FrameRef.Column,
            HOffset = Math.Max(0, (columnWidth - inline.Value.Run.Image.WidthPt) / 2),
            VRef = FrameRef.Paragraph, VOffset = 0,
            Wrap = wrap, BehindText = wrap == WrapKind.Behind,
            WrapText = "largest", DistLeft = 9, DistRight = 9,
            DistTop = 0, DistBottom = 0
        };
        para.Frames.Add(frame);
        para.Touch();
        Commit(undo3, p + 1);
        SelectedFrame = frame;
        SelectedPicture = null;
        // The caret is clamped because deleting the picture shortened the paragraph.
        SetCaret(new DocPosition(p, Math.Min(inline.Value.At, para.Length)));
        return true;
    }

    /// <summary>Applies a picture dialog edit. The first value is false when
    /// the wrap change failed; the others tell whether the size and the alt
    /// text changed.</summary>
    public (bool wrapChanged, bool sizeRefit, bool descriptionChanged) ApplyPictureSettings(
        WrapKind? wrap, double widthPt, double heightPt,
        string description, bool decorative, double columnWidth)
    {
        // An inline picture, or no picture, reads as wrap None, so passing None for an inline
        // picture changes nothing.
        var wrapNow = FloatingPictureAtCaret()?.Frame.Wrap ?? WrapKind.None;
        // A null wrap, or one equal to the current wrap, counts as success, so the size and alt
        // text still apply.
        var wrapChanged = wrap is { } w && w != wrapNow
            ? SetPictureWrap(w, columnWidth)
            : true;
        if (!wrapChanged) return (false, false, false);
        // The size call is chosen after the wrap change, because that change may have turned the
        // picture inline or floating.
        var sizeRefit = FloatingPictureAtCaret() != null
            ? SetFloatingPictureSize(widthPt, heightPt)
            : SetPictureSize(widthPt, heightPt);
        var descriptionChanged = SetPictureDescription(description, decorative);
        return (true, sizeRefit, descriptionChanged);
    }

    /// <summary>Moves the caret's floating picture to align with the
    /// margins (horizontal and vertical), making an inline picture float
    /// with square wrap first. Returns whether anything changed.</summary>
    public bool SetPicturePosition(FrameAlign horizontal, FrameAlign vertical,
        double columnWidth)
    {
        if (FloatingPictureAtCaret() == null
            && !SetPictureWrap(WrapKind.Square, columnWidth)) return false;
        // Looked up again because an inline picture has just been replaced by a new frame. The
        // conversion commits its own step before this one.
        var floating = FloatingPictureAtCaret();
        if (floating == null) return false;
        var undo = Begin(floating.Value.Paragraph, floating.Value.Paragraph + 1, false, false);
        floating.Value.Frame.HRef = FrameRef.Margin;
        floating.Value.Frame.HAlign = horizontal;
        // Offsets are zeroed so the margin alignment alone decides the position.
        floating.Value.Frame.HOffset = 0;
        floating.Value.Frame.VRef = FrameRef.Margin;
        floating.Value.Frame.VAlign = vertical;
        floating.Value.Frame.VOffset = 0;
        Paragraphs[floating.Value.Paragraph].Touch();
        Commit(undo, floating.Value.Paragraph + 1);
        return true;
    }

    /// <summary>Resizes the caret's floating picture — the frame and the
    /// ImageData scale together, so export agrees. One undo step.</summary>
    public bool SetFloatingPictureSize(double widthPt, double heightPt)
    {
        var floating = FloatingPictureAtCaret();
        // Zero or negative sizes are rejected without an undo step.
        if (floating == null || widthPt <= 0 || heightPt <= 0) return false;
        var undo = Begin(floating.Value.Paragraph, floating.Value.Paragraph + 1, false, false);
        floating.Value.Frame.Width = widthPt;
        floating.Value.Frame.Height = heightPt;
        var img = floating.Value.Frame.Image;
        // A new ImageData replaces the old one instead of changing it, so any other holder of the
        // old instance keeps its size.
        if (img != null)
            floating.Value.Frame.Image = new ImageData
            {
                Bytes = img.Bytes, ContentType = img.ContentType,
                WidthPt = widthPt, HeightPt = heightPt,
                Description = img.Description, Decorative = img.Decorative,
                SvgOriginal = img.SvgOriginal, EquationXml = img.EquationXml
            };
        Paragraphs[floating.Value.Paragraph].Touch();
        Commit(undo, floating.Value.Paragraph + 1);
        return true;
    }

    /// <summary>Moves the caret's floating picture (undo step). Offsets
    /// are points from the column's left edge and the anchor paragraph.
    /// Returns whether there was a picture to move.</summary>
    public bool MoveFloatingPicture(double hOffset, double vOffset)
    {
        var floating = FloatingPictureAtCaret();
        if (floating == null) return false;
        var undo = Begin(floating.Value.Paragraph, floating.Value.Paragraph + 1, false, false);
        // The references move back to column and paragraph and alignment is cleared, so the
        // offsets take effect over any alignment set by SetPicturePosition.
        floating.Value.Frame.HRef = FrameRef.Column;
        floating.Value.Frame.HAlign = FrameAlign.None;
        floating.Value.Frame.HOffset = hOffset;
        floating.Value.Frame.VRef = FrameRef.Paragraph;
        floating.Value.Frame.VAlign = FrameAlign.None;
        floating.Value.Frame.VOffset = vOffset;
        Paragraphs[floating.Value.Paragraph].Touch();
        Commit(undo, floating.Value.Paragraph + 1);
        return true;
    }
    #endregion

    /// <summary>Writes the given levels into the heading list as one undo step.
    /// Returns how many headings the scheme numbers.</summary>
    public int ApplyHeadingNumbering(IReadOnlyList<(NumberFormat Format, string BulletText)>? levels)
    {
        var paras = Document.Paragraphs;
        // With no levels (count 0) the scheme numbers nothing, yet direct carriers
        // of the list must still be cleared by the same step.
        var levelsGiven = levels != null && levels.Count > 0;
        var headings = paras.Where(IsNumberableHeading).ToHashSet();
        // With levels, this is the count of numberable headings. Without, it is the count of
        // paragraphs that carry the numbering now, taken before clearing.
        var numbered = levelsGiven ? headings.Count : paras.Count(CarriesHeadingNumbering);
        var listUsed = Document.Styles.Styles.Any(s => s.Paragraph.ListId == HeadingListId)
            || paras.Any(p => p.Format.ListId == HeadingListId);
        // With nothing to write and nothing to clear, no undo step is made.
        if (!levelsGiven && !listUsed) return 0;
        var undo = Begin(0, paras.Count, false, true);
        // Style sheets are snapshotted before and after, because the step changes styles as well
        // as paragraphs.
        undo.StylesBefore = Document.Styles.Clone();
        foreach (var style in Document.Styles.Styles)
        {
            if (style.IsCharacterStyle) continue;
            var f = style.Paragraph;
            var lvl = Document.Styles.OutlineLevel(style.Id);
            if (levelsGiven && lvl is > 0 and <= 9 && !Contents.IsHeadingStyle(style))
            {
                // The index is clamped to the levels given. For example, with 3 levels, outline
                // level 5 takes the third entry, while ListLevel stays 4.
                var lv = levels![Math.Clamp(lvl - 1, 0, levels.Count - 1)];
                f.List = ListKind.Number;
                f.ListId = HeadingListId;
                f.ListLevel = lvl - 1;
                f.ListNumberFormat = lv.Format;
                f.ListBulletText = lv.BulletText;
                f.ListLegal = null;
            }
            else if (f.ListId == HeadingListId)
            {
                f.List = null; f.ListId = null; f.ListLevel = null;
                f.ListNumberFormat = null; f.ListBulletText = null;
            }
        }
        Contents.KeepHeadingUnnumbered(Document.Styles);
        // Direct list formatting is cleared from numberable headings under a scheme,
        // so the style's list shows, and from any other carrier of the heading list.
        foreach (var para in paras)
        {
            // Under a scheme, numberable headings are always cleared. Any other paragraph is
            // cleared only when it carries the heading list directly.
            if (!levelsGiven || !headings.Contains(para))
            {
                if (para.Format.ListId != HeadingListId) continue;
            }
            para.Format.List = null; para.Format.ListId = null; para.Format.ListLevel = null;
            para.Format.ListNumberFormat = null; para.Format.ListBulletText = null;
        }
        Document.TouchFormat();
        // All paragraphs are touched, not only the body, because style changes reach every story.
        foreach (var para in Document.AllParagraphs()) para.Touch();
        undo.StylesAfter = Document.Styles.Clone();
        Commit(undo, paras.Count);
        return numbered;
    }

    /// <summary>
    /// A style id with no style in the sheet still counts when its outline level is 1 to 9.
    /// </summary>
    public bool IsNumberableHeading(Paragraph p)
        => Document.Styles.OutlineLevel(p.StyleId) is > 0 and <= 9
            && (Document.Styles.Get(p.StyleId) is not { } s || !Contents.IsHeadingStyle(s));

    public bool CarriesHeadingNumbering(Paragraph p)
        => Document.ResolvedParagraphFormat(p) is { List: ListKind.Number, ListId: HeadingListId };

    #region Styles (apply)

    public void SetStyle(string styleId)
    {
        if (!Document.Styles.Contains(styleId)) return;
        var a = Selection.Start;
        var b = Selection.End;
        var undo = Begin(a.Paragraph, b.Paragraph + 1, typing: false, body: false);
        for (var pi = a.Paragraph; pi <= b.Paragraph; pi++)
        {
            var para = Paragraphs[pi];
            RecordParagraphFormat(para);
            // When most of the paragraph carries direct formatting, that formatting goes
            // with the style change — but a hyperlink is content, not formatting (Word
            // keeps the link through "Clear Formatting"), so it survives.
            int total = 0, bare = 0;
            foreach (var r in para.Runs)
            {
                total += r.Text.Length;
                if (IsDirectLook(Own(r.Format))) bare += r.Text.Length;
            }
            // Direct formatting is dropped only when it covers more than half of the text. For
            // example, 6 of 10 characters drops it (12 > 10), while 5 of 10 keeps it. An empty
            // paragraph is never touched.
            if (total > 0 && bare * 2 > total)
            {
                RecordRunFormat(para, 0, para.Text.Length);
                foreach (var r in para.Runs)
                {
                    if (!IsDirectLook(Own(r.Format))) continue;
                    var kept = Document.Styles.CharLook(r.Format.CharStyle);
                    // The link survives only while the id names a character style.
                    kept.CharStyle = Document.Styles.Get(r.Format.CharStyle)?.Kind
                             == StyleKind.Character
                                 ? r.Format.CharStyle : null;
                    kept.Language = r.Format.Language;
                    kept.NoProof = r.Format.NoProof;
                    kept.Hyperlink = r.Format.Hyperlink;
                    r.Format = kept;
                }
            }
            para.StyleId = styleId;
            // Direct paragraph formatting is always reset, whatever the run test decided.
            para.Format = new ParagraphFormat();
            para.Touch();
        }
        Commit(undo, b.Paragraph + 1);

        RunFormat Own(RunFormat f)
        {
            // This leaves only the values that differ from the run's character style.
            var own = f.WithoutValuesOf(Document.Styles.CharLook(f.CharStyle));
            own.CharStyle = null;
            return own;
        }

        bool IsDirectLook(RunFormat f)
        {
            // A hyperlink is content, not formatting.
            var r = f.Clone();
            r.Language = null;
            r.NoProof = null;
            r.Hyperlink = null;
            return !r.IsEmpty;
        }
    }

    /// <summary>Applies a section edit to one section (the caret's) or to all of
    /// them, one undo step.</summary>
    public void ApplySection(Action<SectionProperties> edit, bool allSections)
    {
        // Paragraphs are recorded because section records live on them. The final section lives on
        // no paragraph, so it is snapshotted separately.
        var undo = Begin(0, Document.Paragraphs.Count, typing: false,
            body: true);
        undo.FinalBefore = Document.FinalSection.Clone();
        if (allSections)
        {
            foreach (var para in Document.Paragraphs)
            {
                var s = para.SectionEnd;
                if (s != null) edit(s);
            }
            // The final section belongs to no paragraph and must be edited on its own.
            edit(Document.FinalSection);
        }
        else
            edit(Document.SectionFor(BodyParagraphIndex));
        Document.TouchFormat();
        foreach (var para in Document.AllParagraphs()) para.Touch();
        undo.FinalAfter = Document.FinalSection.Clone();
        Commit(undo, Document.Paragraphs.Count);
    }

    public void ReplaceParagraphs(int start, int count, List<Paragraph> block)
    {
        // A start past the end appends, and the count is cut to what exists.
        start = Math.Clamp(start, 0, Paragraphs.Count);
        count = Math.Clamp(count, 0, Paragraphs.Count - start);
        var undo = Begin(start, start + count, typing: false, body: false);
        // The section record of the replaced span stays section-ending.
        SectionProperties? sect = null;
        // The last section record in the replaced span wins. It is carried only when the block has
        // paragraphs.
        for (var i = start; i < start + count; i++) sect = Paragraphs[i].SectionEnd ?? sect;
        Paragraphs.RemoveRange(start, count);
        // Clones keep the caller's paragraphs out of the document.
        var clone = block.Select(p => p.Clone()).ToList();
        if (sect != null && clone.Count > 0) clone[^1].SectionEnd = sect;
        Paragraphs.InsertRange(start, clone);
        // The document is never left without a paragraph.
        if (Paragraphs.Count == 0) Paragraphs.Add(new Paragraph());
        Selection.Collapse(new(Math.Min(start + clone.Count, Paragraphs.Count - 1), 0));
        Commit(undo, start + clone.Count);
    }

    // ---------------------------------------------------------- Styles task

    /// <summary>Replaces a style's definition as one undo step. Character-styled
    /// runs are rebuilt against the new definition. Returns false for an unknown
    /// style or when the change would close a chain cycle.</summary>
    public bool ModifyStyle(Style updated)
    {
        if (!Document.Styles.Contains(updated.Id)) return false;
        if (CreatesCycle(Document.Styles, updated.Id, updated.BasedOn)) return false;
        var sheet = Document.Styles.Clone();
        sheet.Add(updated.Clone());
        // Character-styled runs hold a flattened look; rebuild them against the
        // new definition — through the character style when one survives, so
        // the run stays linked and a later edit follows it.
        bool charStyled = Document.Styles.Styles.Any(s => s.Kind == StyleKind.Character)
            && AnyCharStyledRun();
        // Without character-styled runs, swapping the sheet is enough.
        if (!charStyled) { ReplaceStyles(sheet); return true; }
        ApplyDocumentWide(doc =>
        {
            // Old looks must be captured before the sheet is replaced, since Reflatten subtracts
            // them.
            var before = CharLooks(doc.Styles);
            doc.Styles = sheet;
            doc.TouchFormat();
            Reflatten(doc, before);
        });
        return true;
    }

    private bool AnyCharStyledRun() => Document.AllParagraphs().Any(
        p => p.Runs.Any(r => r.Format.CharStyle != null));

    private static Dictionary<string, RunFormat> CharLooks(StyleSheet sheet)
        => sheet.Styles.Where(s => s.Kind == StyleKind.Character).ToDictionary(
            s => s.Id, s => sheet.CharLook(s.Id), StringComparer.OrdinalIgnoreCase);

    /// <summary>Rebuilds character-styled runs against the current sheet: what a
    /// run had beyond its former character look is laid over the style's current
    /// look, and the link stays while the style is still a character style.</summary>
    private static void Reflatten(Document doc, Dictionary<string, RunFormat> before)
    {
        foreach (var para in doc.AllParagraphs())
        {
            bool changed = false;
            foreach (var run in para.Runs)
            {
                var id = run.Format.CharStyle;
                if (id == null) continue;
                var keep = run.Format.WithoutValuesOf(
                    before.TryGetValue(id, out var b) ? b : null);
                keep.CharStyle = null;              // rebuilt as the merge's id below
                // If the style is gone or is no longer a character style, the run keeps only its
                // own values and loses the link.
                var eff = (doc.Styles.Get(id)?.Kind == StyleKind.Character
                    ? doc.Styles.CharLook(id) : new RunFormat()).MergedWith(keep);
                eff.CharStyle = doc.Styles.Get(id)?.Kind == StyleKind.Character ? id : null;
                run.Format = eff;
                changed = true;
            }
            if (changed) { para.Normalize(); para.Touch(); }
        }
    }

    /// <summary>Applies a character style to the selection — the styler's
    /// selection mode. Only what the style defines replaces the selection's
    /// direct formatting; the rest stays direct with the style still linked,
    /// so other runs of the style re-identify it. Pass null to clear.
    /// Returns false for no selection, or an unknown or paragraph style.</summary>
    public bool ApplyCharacterStyle(string? styleId)
    {
        if (styleId != null)
        {
            var def = Document.Styles.Get(styleId);
            if (def == null || def.Kind != StyleKind.Character) return false;
        }
        if (Selection.IsEmpty) return false;
        var a = Selection.Start;
        var b = Selection.End;
        var look = Document.Styles.CharLook(styleId);
        var undo = Begin(a.Paragraph, b.Paragraph + 1, false, false);
        for (var pi = a.Paragraph; pi <= b.Paragraph; pi++)
        {
            var para = Paragraphs[pi];
            var start = pi == a.Paragraph ? a.Offset : 0;
            var end = pi == b.Paragraph ? b.Offset : para.Length;
            // An empty span is skipped, for example a selection ending at offset 0 of its last
            // paragraph.
            if (end <= start) continue;
            RecordRunFormat(para, start, end);
            // Splitting at start does not shift offsets, so the two indices bound exactly the
            // selected runs.
            var i = para.SplitRunAt(start);
            var j = para.SplitRunAt(end);
            for (var k = i; k < j; k++)
            {
                var r = para.Runs[k];
                // The old style's look is stripped so its values are not kept as direct formatting
                // under the new style.
                var keep = r.Format.WithoutValuesOf(Document.Styles.CharLook(r.Format.CharStyle));
                keep.CharStyle = null;
                var eff = look.MergedWith(keep);
                eff.CharStyle = styleId;
                r.Format = eff;
            }
            para.Normalize();
            para.Touch();
        }
        Commit(undo, b.Paragraph + 1);
        return true;
    }

    /// <summary>Deletes a style and folds its definition into every style
    /// based on it, so dependents keep the look (Word's behaviour); paragraphs
    /// and runs using it fall back to Normal and their direct formatting.
    /// False for unknown or built-in styles. One undo step.</summary>
    public bool DeleteStyle(string styleId)
    {
        var gone = Document.Styles.Get(styleId);
        if (gone == null) return false;
        // Normal is protected because it is the fallback for orphaned paragraphs and NextStyle.
        if (StyleSheet.IsBuiltIn(gone) || string.Equals(styleId, "Normal", StringComparison.OrdinalIgnoreCase))
            return false;
        ApplyDocumentWide(doc =>
        {
            // Capture the character looks before the sheet changes, so a run
            // noting the deleted character style can be rebuilt against the
            // surviving definitions.
            var before = CharLooks(doc.Styles);
            var sheet = doc.Styles.Clone();
            foreach (var child in sheet.Styles
                .Where(c => string.Equals(c.BasedOn, styleId, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // The deleted style's values fill only what the child leaves unset.
                child.Run = gone.Run.MergedWith(child.Run);
                child.Paragraph = gone.Paragraph.MergedWith(child.Paragraph);
                if (child.OutlineLevel == 0) child.OutlineLevel = gone.OutlineLevel;
                // The child is re-chained to the grandparent, skipping the deleted style.
                child.BasedOn = gone.BasedOn;
            }
            foreach (var child in sheet.Styles
                .Where(c => string.Equals(c.NextStyle, styleId, StringComparison.OrdinalIgnoreCase)).ToList())
                child.NextStyle = "Normal";
            sheet.Remove(styleId);
            doc.Styles = sheet;
            doc.TouchFormat();
            // Runs of a deleted character style are handled by Reflatten, which keeps their own
            // values and drops the link.
            if (gone.Kind == StyleKind.Paragraph)
                foreach (var para in doc.AllParagraphs())
                    if (string.Equals(para.StyleId, styleId, StringComparison.OrdinalIgnoreCase))
                    {
                        para.StyleId = "Normal";
                        para.Touch();
                    }
            Reflatten(doc, before);
        });
        return true;
    }

    /// <summary>Adds a new style and optionally applies it to the paragraph
    /// (or the selection, for a character style) — the Styler's Create
    /// button, one undo step. The caller supplies id and name.</summary>
    public bool CreateStyle(Style style, bool apply)
    {
        if (Document.Styles.Contains(style.Id) || StyleNameTaken(style.Name, null)) return false;
        // The undo depth is captured so that adding and applying merge into one step.
        var beforeCount = _undo.Count;
        var selBefore = Selection.Clone();
        var sheet = Document.Styles.Clone();
        sheet.Add(style.Clone());
        ReplaceStyles(sheet);
        if (apply && style.Kind == StyleKind.Paragraph) SetStyle(style.Id);
        else if (apply && style.Kind == StyleKind.Character && !Selection.IsEmpty)
            ApplyCharacterStyle(style.Id);
        MergeStepsSince(beforeCount, selBefore, Selection.Clone());
        return true;
    }

    public bool StyleNameTaken(string name, string? exceptId = null)
    {
        name = name.Trim();
        // A name also clashes with any style id. The except id skips the style being renamed.
        return Document.Styles.Styles.Any(s =>
            !string.Equals(s.Id, exceptId, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(s.Id, name, StringComparison.OrdinalIgnoreCase)));
    }

    public string NewStyleId(string name)
    {
        var id = new string(name.Where(char.IsLetterOrDigit).ToArray());
        if (id.Length == 0) id = "Style";
        var unique = id;
        // Suffixes start at 2. For example, if "Quote" is taken, "Quote2" is tried next, then
        // "Quote3".
        for (int n = 1; Document.Styles.Contains(unique); n++) unique = id + (n + 1);
        return unique;
    }

    /// <summary>True if making <paramref name="basedOn"/> the base of style
    /// <paramref name="id"/> would create a cycle.</summary>
    public static bool CreatesCycle(StyleSheet sheet, string id, string? basedOn)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var cur = basedOn; cur != null; cur = sheet.Get(cur)?.BasedOn)
        {
            if (string.Equals(cur, id, StringComparison.OrdinalIgnoreCase)) return true;
            // A cycle already present further up the chain also ends the walk, so the loop always
            // stops.
            if (!seen.Add(cur)) return true;
        }
        return false;
    }

    /// <summary>Derives a new style from the effective formatting at the
    /// caret: the run's formatting (minus language, proofing, hyperlink and
    /// character style), plus the paragraph's for a paragraph style.</summary>
    public Style StyleFromSelection(string name, StyleKind kind)
    {
        var para = Paragraphs[Math.Clamp(Selection.Start.Paragraph, 0, Paragraphs.Count - 1)];
        // A caret at the paragraph end takes the last character's run. An empty paragraph with no
        // runs keeps a blank format.
        var off = Math.Clamp(Selection.Start.Offset, 0, Math.Max(0, para.Length - 1));
        var runFmt = new RunFormat();
        int cur = 0;
        foreach (var r in para.Runs)
        {
            if (off < cur + r.Length || r == para.Runs[^1])
            { runFmt = r.Format.Clone(); break; }
            cur += r.Length;
        }
        runFmt.Language = null; runFmt.NoProof = null; runFmt.Hyperlink = null; runFmt.CharStyle = null;
        var id = NewStyleId(name);
        var basedOn = kind == StyleKind.Paragraph
            ? (para.StyleId ?? "Normal")
            : null;
        return new Style
        {
            Id = id, Name = name.Trim(), Kind = kind, BasedOn = basedOn,
            NextStyle = kind == StyleKind.Paragraph ? id : null,
            Paragraph = kind == StyleKind.Paragraph ? para.Format.Clone() : new(),
            Run = runFmt
        };
    }

    private void MergeStepsSince(int before, Selection selBefore, Selection selAfter)
    {
        int n = _undo.Count - before;
        // A single step is already one undo step.
        if (n <= 1) return;
        var steps = new List<Memento>();
        for (int i = 0; i < n; i++) steps.Add(_undo.Pop());
        // Pops come out newest first. Reversing restores the order in which the steps were made.
        steps.Reverse();
        var children = new List<Memento>();
        foreach (var s in steps)
        {
            // Each step's own children come just before it, keeping the steps in their original
            // order.
            children.AddRange(s.Children ?? []);
            children.Add(s);
        }
        var first = steps[0];
        _undo.Push(new Memento
        {
            Start = 0, Before = [], After = [], Children = children,
            SelBefore = selBefore, SelAfter = selAfter,
            Cell = first.Cell, SelCell = first.SelCell,
            SelCellPos = first.SelCellPos, Band = first.Band, SelBand = first.SelBand
        });
        // The merged step is new history, so redo is cleared.
        _redo.Clear();
    }
    #endregion
}
