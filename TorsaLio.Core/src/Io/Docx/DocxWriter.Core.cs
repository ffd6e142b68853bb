/*
 * Saves a model Document as a Word package through the Open XML SDK. Write clears the
 * thread-static state, then adds parts in a fixed order: styles, numbering, settings, notes,
 * comments, the body, custom XML sources and package properties. The body is built paragraph by
 * paragraph, with each table placed ahead of the paragraph that carries it and section properties
 * placed on the paragraph that ends a section. Fields and comment ranges may stay open across
 * paragraph marks, so ParagraphOf tracks them per story and CloseStory ends whatever is still open
 * on the last paragraph written. Header and footer bands save and restore that state around
 * themselves, and ShareRelationships copies relationship ids held by the main part into each other
 * part that uses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaLio.Model;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Document = TorsaLio.Model.Document;
using Paragraph = TorsaLio.Model.Paragraph;
using Footnote = TorsaLio.Model.Footnote;
using Comment = TorsaLio.Model.Comment;
using Style = TorsaLio.Model.Style;
using Table = TorsaLio.Model.Table;
using TableRow = TorsaLio.Model.TableRow;
using TableCell = TorsaLio.Model.TableCell;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using MRun = TorsaLio.Model.Run;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using SectionProperties = TorsaLio.Model.SectionProperties;
using VerticalMerge = TorsaLio.Model.VerticalMerge;


namespace TorsaLio.Io.Docx;

// The package: body, styles, numbering, settings, sections, tables, comments and properties.
public static partial class DocxWriter
{
    /// <summary>
    /// Attributes in this namespace are read as relationship ids by ShareRelationships.
    /// </summary>
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// The namespace used for the gradient text fill, the ligatures element and each comment
    /// paragraph's paraId attribute.
    /// </summary>
    private const string W14Ns = "http://schemas.microsoft.com/office/word/2010/wordml";

    // The fields and comments open where the last paragraph of the current story ended: both may
    // run on over paragraph marks, and are closed when the story ends.
    [ThreadStatic] private static List<FieldSpan> _openFields;
    /// <summary>
    /// Ids of comment ranges that have been started but not yet ended, in the order they started;
    /// CloseStory ends them in that same order.
    /// </summary>
    [ThreadStatic] private static List<int> _openComments;
    /// <summary>
    /// Ids of the document's comments, with duplicates collapsed. A run's comment id outside this
    /// set is ignored, so no range is written for a comment that has no entry.
    /// </summary>
    [ThreadStatic] private static HashSet<int> _commentIds;
    /// <summary>
    /// The last paragraph written in the current story. Closing field ends and comment ends that
    /// are deferred to the end of a story are appended here.
    /// </summary>
    [ThreadStatic] private static Wordprocessing.Paragraph _lastWp;
    /// <summary>
    /// The story being written, compared by reference in ParagraphOf. Any change of object closes
    /// everything opened under the old one.
    /// </summary>
    [ThreadStatic] private static object _story;
    /// <summary>
    /// Holds a fresh object for each header or footer band, or the comment being written; it is
    /// null while the body and notes are written.
    /// </summary>
    [ThreadStatic] private static object _bandStory;
    /// <summary>
    /// Keyed by reference, so two hyperlink elements with equal content stay apart. It maps each
    /// element written to its href, which lets the next run with the same href join the element.
    /// </summary>
    [ThreadStatic] private static Dictionary<Hyperlink, string> _linkTargets;

    /// <summary>
    /// All thread-static state is reset first, because a previous call on the same thread leaves
    /// its last paragraph, open lists and link map behind.
    /// </summary>
    public static void Write(Document doc, string path)
    {
        _sheet = doc.Styles;
        _bookmarkIdsStore = new Dictionary<string, string>();
        _openFields = new List<FieldSpan>();
        _openComments = new List<int>();
        // Collected before any paragraph is written, so comment ranges in notes and bands are also
        // checked against it.
        _commentIds = doc.Comments.Select(c => c.Id).ToHashSet();
        _lastWp = null; _story = null; _bandStory = null;
        _linkTargets = new Dictionary<Hyperlink, string>(ReferenceEqualityComparer.Instance);
        // Both run before any part is written, so numbering ids and contents targets are in place
        // when styles, numbering and paragraphs read them.
        CollectBullets(doc);
        PrepareContentsTargets(doc);
        // The package is disposed when the method returns, after the main part has been saved.
        using var pkg = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = pkg.AddMainDocumentPart();
        WriteStyles(main, doc);
        WriteNumbering(main, doc);
        WriteSettings(main, doc);
        WriteNotes(main, doc);
        // Ends the fields and comments left open by the last note paragraph, so they do not carry
        // into the comments or the body.
        CloseStory();
        // Links in notes get their relationships on the main part through AppendRun. Copying those
        // relationships under the same ids lets the notes part resolve them.
        if (main.FootnotesPart is { } fnp) ShareRelationships(fnp, fnp.Footnotes, main);
        if (main.EndnotesPart is { } enp) ShareRelationships(enp, enp.Endnotes, main);
        WriteComments(main, doc);

        var body = new Body();
        // With _bandStory cleared, body paragraphs take DummyDoc as their story unless
        // _writingNote is set.
        _bandStory = null;
        foreach (var p in doc.Paragraphs)
        {
            // A table belonging to a paragraph is written just before it.
            if (p.TableBefore is { } t) body.Append(TableOf(t, doc, main));
            var wp = ParagraphOf(p, doc, main);
            body.Append(wp);
            // Whatever TocTrailers yields follows the paragraph. The section properties below
            // still go on the model paragraph's own element, not on these trailers.
            foreach (var trailer in TocTrailers(p, doc, main)) body.Append(trailer);
            if (p.SectionEnd is { } se)
            {
                // Paragraph properties must be the paragraph's first child. ParagraphOf omits them
                // when they are empty, so they are prepended here when needed.
                var ppr = wp.ParagraphProperties ?? wp.PrependChild(new ParagraphProperties());
                ppr.SectionProperties = SectPrOf(se, doc, main);
            }
        }
        // Ends body fields and comments on the last body paragraph, before the final section
        // properties are appended after it.
        CloseStory();
        // The final section's properties are the body's last child, as the schema requires for the
        // closing section.
        body.Append(SectPrOf(doc.FinalSection, doc, main));
        main.Document = new Wordprocessing.Document(body);
        WriteSources(main, doc);
        WriteInfo(pkg, doc);
        // Writes the main document part. The rest of the package is flushed when the package is
        // disposed at method exit.
        main.Document.Save();
    }

    // -------- stories: fields, comments, bookmarks --------

    /// <summary>Ends every field and comment still open, at the end of the last paragraph written.</summary>
    private static void CloseStory()
    {
        if (_lastWp != null)
        {
            // Writes one end mark per open field. Field ends carry no identity, so N ends close
            // the N nested fields from the innermost out.
            for (int i = _openFields.Count - 1; i >= 0; i--) _lastWp.Append(FieldCharRun(FieldCharValues.End));
            // Comment ends follow the field ends, so a range never ends inside a field result.
            foreach (var id in _openComments) AppendCommentEnd(_lastWp, id);
        }
        // The lists are cleared even when no paragraph was written, so nothing leaks into the next
        // story.
        _openFields.Clear();
        _openComments.Clear();
        _lastWp = null;
    }

    /// <summary>
    /// Writes the range end followed by a run holding the reference mark. The id is
    /// invariant-culture digits, so it matches the CommentRangeStart and the comment's own Id.
    /// </summary>
    private static void AppendCommentEnd(OpenXmlCompositeElement wp, int id)
    {
        var sid = id.ToString(CultureInfo.InvariantCulture);
        wp.Append(new CommentRangeEnd { Id = sid });
        wp.Append(new Run(new RunProperties(new RunStyle { Val = "CommentReference" }), new CommentReference { Id = sid }));
    }

    /// <summary>A custom bullet: any glyph, font, colour or size other than the plain list's.</summary>
    private static bool HasCustomBullet(ParagraphFormat f) =>
        f.List is ListKind.Bullet &&
        (f.ListBulletText is { Length: > 0 } t && t != "•" || f.ListBulletFont != null || f.ListBulletColor != null || f.ListBulletSize != null);

    /// <summary>A note separator paragraph: no space around it, the mark alone.</summary>
    private static Wordprocessing.Paragraph SeparatorOf(OpenXmlElement mark) =>
        new(new ParagraphProperties(new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }),
            new Run(mark));

    /// <summary>One model paragraph. With no main part only the paragraph and its properties are
    /// made; the caller appends the content.</summary>
    private static Wordprocessing.Paragraph ParagraphOf(Paragraph p, Document doc, MainDocumentPart main)
    {
        // Properties are built first, and the method returns early when main is null. Otherwise it
        // switches story if needed, then writes frames, the rule, a TOC field or the runs with
        // their bookmarks, comment ranges and nested fields, then TC entries and field anchors.
        // Last, it records the paragraph as _lastWp.
        var wp = new Wordprocessing.Paragraph();
        var ppr = ParagraphPropsOf(p.Format, p.StyleId, p.Frame);
        var mark = new RunProperties();
        // The mark's run formatting is built in a scratch rPr and copied into the paragraph mark's
        // properties below.
        FillRunProps(mark, p.MarkFormat);
        var markProps = new ParagraphMarkRunProperties();
        // An insertion or deletion of the paragraph mark goes in before the formatting children,
        // since w:ins and w:del lead in the mark's run properties.
        if (p.MarkRevision is RevisionKind.Inserted or RevisionKind.Deleted)
        {
            var date = p.MarkRevisionDate is { } md ? new DateTimeValue(md) : null;
            markProps.Append(p.MarkRevision == RevisionKind.Inserted
                ? new Inserted { Id = NextRevisionId(), Author = p.MarkRevisionAuthor ?? "", Date = date }
                : new Deleted { Id = NextRevisionId(), Author = p.MarkRevisionAuthor ?? "", Date = date });
        }
        // Cloned, because these children already have a parent and an element cannot be appended
        // to a second parent.
        foreach (var c in mark.ChildElements) markProps.Append(c.CloneNode(true));
        // Set only when non-empty, so a plain paragraph gets no empty mark properties.
        if (markProps.HasChildren) ppr.ParagraphMarkRunProperties = markProps;
        // A format change is recorded when either the old format or the old style exists. A
        // missing old format becomes an empty one, so only the old style, or nothing at all, is
        // recorded as before.
        if (p.FormatBefore != null || p.StyleIdBefore != null)
        {
            var before = ParagraphPropsOf(p.FormatBefore ?? new ParagraphFormat(), p.StyleIdBefore, null);
            var ext = new ParagraphPropertiesExtended();
            // The old properties go into the pPr inside pPrChange as copies, since they already
            // belong to the scratch pPr.
            foreach (var c in before.ChildElements) ext.Append(c.CloneNode(true));
            ppr.ParagraphPropertiesChange = new ParagraphPropertiesChange(ext)
            {
                Id = NextRevisionId(), Author = p.FormatChangeAuthor ?? "",
                Date = p.FormatChangeDate is { } fd ? new DateTimeValue(fd) : null,
            };
        }
        // Paragraph properties are written only when something was set.
        if (ppr.HasChildren) wp.Append(ppr);
        // In this mode the story state, open ranges and _lastWp are left untouched.
        if (main == null) return wp;

        // A new story (a note, a band, a comment) starts with nothing open.
        var story = (object)_writingNote ?? _bandStory ?? DummyDoc;
        // On a change of story, CloseStory ends everything still open on the previous story's last
        // paragraph before the new story is recorded.
        if (!ReferenceEquals(story, _story)) { CloseStory(); _story = story; }

        // Anchored frames come first, so their drawings are placed at the paragraph's start.
        foreach (var fr in p.Frames) wp.Append(new Run(AnchorDrawingOf(fr, doc, main)));
        // A picture rule is the paragraph's image run already.
        if (p.Rule is { IsPicture: false } rule) AppendRule(wp, rule, p.MarkFormat, main);

        // A TOC paragraph writes only the field: the begin mark, the instruction trimmed and
        // padded to " TOC ... ", the separator, and the first generated entry as the start of the
        // result. Its runs, bookmarks, TC entries and field anchors are not written.
        if (p.TocField is { } toc)
        {
            wp.Append(FieldCharRun(FieldCharValues.Begin), InstrRun(" " + toc.Instruction.Trim() + " "), FieldCharRun(FieldCharValues.Separate));
            if (toc.Generated.Count > 0) AppendContentsEntry(wp, toc.Generated[0], toc, doc, main);
            // With zero or one entries the field ends here. With two or more entries no end mark
            // is written in this paragraph.
            if (toc.Generated.Count <= 1) wp.Append(FieldCharRun(FieldCharValues.End));
            // Recorded so that a later CloseStory appends to this paragraph.
            _lastWp = wp;
            return wp;
        }

        var marks = p.Bookmarks ?? new List<BookmarkMark>();
        // A stable sort by offset: ties keep the order given. For example, marks A, B, C at
        // offsets 5, 0, 5 come out as B, A, C.
        var orderedMarks = marks.Select((m, i) => (m, i)).OrderBy(x => x.m.Offset).ThenBy(x => x.i).Select(x => x.m).ToList();
        marks = orderedMarks;

        int pos = 0, mi = 0;
        // Writes marks in order, using the shared index mi so that each mark is written once.
        // Normally it writes marks with offset at or before at. In the final call it writes every
        // remaining mark, but it stops at the first negative offset. When there are runs, negative
        // offsets were already written at position 0.
        void EmitMarks(int at, bool rest)
        {
            while (mi < marks.Count && (rest ? marks[mi].Offset >= 0 : marks[mi].Offset <= at))
            {
                var m = marks[mi++];
                if (m.IsStart)
                {
                    // The first start of a name gets the next number as its id, so the third
                    // distinct name gets "3"; later starts of the same name reuse that id. An end
                    // whose name has no id yet is dropped.
                    if (!_bookmarkIds.TryGetValue(m.Name, out var bid)) _bookmarkIds[m.Name] = bid = (_bookmarkIds.Count + 1).ToString(CultureInfo.InvariantCulture);
                    wp.Append(new BookmarkStart { Name = m.Name, Id = bid });
                }
                else if (_bookmarkIds.TryGetValue(m.Name, out var eid)) wp.Append(new BookmarkEnd { Id = eid });
            }
        }

        // Marks are written only where a run starts, so a run with a mark inside it is split there,
        // on copies: the document keeps its runs.
        var runs = p.Runs;
        // The runs are cut at every mark offset, so each mark falls on a run boundary. For
        // example, a run "Hello" with a mark at 2 becomes "He" and "llo", and the mark is written
        // before "llo".
        if (marks.Count > 0)
        {
            var cut = new Paragraph();
            cut.Runs.AddRange(p.Runs.Select(r => r.Clone()));
            foreach (var m in marks) cut.SplitRunAt(m.Offset);
            runs = cut.Runs;
        }

        foreach (var run in runs)
        {
            // Marks at or before this run's start offset are written ahead of it.
            EmitMarks(pos, false);
            // Comments: a range ends where its id stops, and starts where it first appears.
            var ids = run.CommentIds?.Where(_commentIds.Contains).ToList() ?? new List<int>();
            // Copied to a list, because _openComments is changed inside the loop.
            foreach (var open in _openComments.Where(o => !ids.Contains(o)).ToList())
            {
                AppendCommentEnd(wp, open);
                _openComments.Remove(open);
            }
            // New ranges start after the ended ones, so a run that moves from one comment to
            // another ends the first before starting the second.
            foreach (var id in ids.Where(i => !_openComments.Contains(i)))
            {
                wp.Append(new CommentRangeStart { Id = id.ToString(CultureInfo.InvariantCulture) });
                _openComments.Add(id);
            }
            // Fields: close those the run is not in, open those it is newly in.
            var chain = run.InField is { } f ? FieldChain(f) : new List<FieldSpan>();
            int common = 0;
            while (common < chain.Count && common < _openFields.Count && ReferenceEquals(chain[common], _openFields[common])) common++;
            // A field left open by the paragraph before, and not continued by this paragraph's first
            // run, ended with that paragraph: its end goes there, or Word would take this paragraph
            // mark into its result.
            var closeIn = ReferenceEquals(run, runs[0]) && _lastWp != null ? _lastWp : wp;
            for (int i = _openFields.Count - 1; i >= common; i--) closeIn.Append(FieldMark(run.Format, FieldCharValues.End));
            _openFields.RemoveRange(common, _openFields.Count - common);
            for (int i = common; i < chain.Count; i++)
            {
                var begin = FieldMark(run.Format, FieldCharValues.Begin);
                // A locked field keeps its lock on the begin mark.
                if (chain[i].Locked) begin.GetFirstChild<FieldChar>().FieldLock = true;
                // Each newly entered field writes its begin mark, its trimmed and space-padded
                // instruction, and its separator. The run's format is passed to all three.
                wp.Append(begin, FieldInstr(run.Format, " " + chain[i].Instruction.Trim() + " "), FieldMark(run.Format, FieldCharValues.Separate));
                _openFields.Add(chain[i]);
            }
            // The offset advances before the skip below, so skipped runs still count toward
            // bookmark positions.
            pos += run.Length;
            // Code shown in place of a result is the instruction, written above; an empty marker holds only the place.
            if (run.IsFieldCode || run.Kind == RunKind.Text && run.Text.Length == 0) continue;
            AppendRun(wp, run, main);
        }
        // Writes the marks at or after the end of the text.
        EmitMarks(pos, true);
        // Quotes in the entry text are escaped with a backslash. For example, text Say "hi" at
        // flag C, level 2 gives the instruction TC "Say \"hi\"" \f C \l 2. The field has no
        // separator and no result.
        foreach (var tc in p.TcEntries)
        {
            var instr = $" TC \"{tc.Text.Replace("\"", "\\\"")}\" \\f {tc.Flag} \\l {tc.Level} ";
            wp.Append(FieldCharRun(FieldCharValues.Begin), InstrRun(instr), FieldCharRun(FieldCharValues.End));
        }
        // Each anchor is an empty field: a begin mark, its instruction, a separator only when
        // HasSeparate is set, and an end mark.
        foreach (var fa in p.FieldAnchors ?? new List<FieldAnchor>())
        {
            wp.Append(FieldCharRun(FieldCharValues.Begin), InstrRun(" " + fa.Instruction.Trim() + " "));
            if (fa.HasSeparate) wp.Append(FieldCharRun(FieldCharValues.Separate));
            wp.Append(FieldCharRun(FieldCharValues.End));
        }
        // Recorded so that fields or comments still open can be ended here by the next paragraph
        // or by CloseStory.
        _lastWp = wp;
        return wp;
    }

    private static ParagraphProperties ParagraphPropsOf(ParagraphFormat f, string styleId, FrameProps frame)
    {
        // Children are set through typed properties, which the SDK places in schema order whatever
        // the order of assignment here.
        var ppr = new ParagraphProperties();
        // The Normal style is left out, since an unstyled paragraph already takes it.
        if (styleId is { Length: > 0 } && styleId != StyleSheet.NormalId) ppr.ParagraphStyleId = new ParagraphStyleId { Val = styleId };
        if (f.KeepWithNext is { } kn) ppr.KeepNext = new KeepNext { Val = kn };
        if (f.KeepLinesTogether is { } kl) ppr.KeepLines = new KeepLines { Val = kl };
        if (f.PageBreakBefore is { } pb) ppr.PageBreakBefore = new PageBreakBefore { Val = pb };
        if (frame != null) ppr.FrameProperties = FramePropsOf(frame);
        if (f.WidowControl is { } wc) ppr.WidowControl = new WidowControl { Val = wc };
        if (f.List is { } list)
        {
            // Custom bullets use the numId stored for their look, and plain bullets use 1. Numbers
            // use the numId of their list, with 2 as the fallback. These match the two plain
            // instances WriteNumbering creates; any other kind gets 0.
            int numId = list switch
            {
                ListKind.Bullet => HasCustomBullet(f) && _bulletNums != null && _bulletNums.TryGetValue(BulletKey(f), out var bn) ? bn : 1,
                ListKind.Number => f.ListId is { } li && _listNums != null && _listNums.TryGetValue(li, out var ln) ? ln : 2,
                _ => 0,
            };
            // The level is clamped to the nine levels 0 to 8. For example, 12 becomes 8 and -1
            // becomes 0.
            ppr.NumberingProperties = new NumberingProperties(
                new NumberingLevelReference { Val = Math.Clamp(f.ListLevel ?? 0, 0, 8) }, new NumberingId { Val = numId });
        }
        else if (f.ListLevel is { } lvl) ppr.NumberingProperties = new NumberingProperties(new NumberingLevelReference { Val = lvl });
        var borders = new ParagraphBorders();
        // Adds nothing when the width is null. A missing colour is passed as black and then
        // written as "auto" when the width is positive. The space is rounded and floored at 0, so
        // 3.6 becomes 4 and -2 becomes 0.
        void Edge<T>(double? width, double? space, Rgb? color) where T : BorderType, new()
        {
            if (width is not { } w) return;
            var b = BorderOf<T>(new BorderRule(w, color ?? Rgb.Black));
            if (space is { } s) b.Space = (uint)Math.Max(0, Math.Round(s));
            if (color is null && w > 0) b.Color = "auto";
            borders.Append(b);
        }
        // The edges are appended top, left, bottom, right, which is the order the schema wants
        // inside pBdr.
        Edge<TopBorder>(f.TopBorderWidth, f.TopBorderSpace, f.TopBorderColor);
        Edge<LeftBorder>(f.LeftBorderWidth, f.LeftBorderSpace, f.LeftBorderColor);
        Edge<BottomBorder>(f.BottomBorderWidth, f.BottomBorderSpace, f.BottomBorderColor);
        Edge<RightBorder>(f.RightBorderWidth, f.RightBorderSpace, f.RightBorderColor);
        if (borders.HasChildren) ppr.ParagraphBorders = borders;
        // An explicit fill writes its hex value. NoShading writes a fill of "auto", which
        // overrides shading inherited from a style.
        if (f.Shading is { } shade) ppr.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = shade.ToHex() };
        else if (f.NoShading == true) ppr.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "auto" };
        if (f.Tabs is { Count: > 0 } tabs)
        {
            var wt = new Tabs();
            // Tabs are sorted by position, and points times 20 gives the position, so 36pt becomes
            // 720. An unknown kind becomes left, and a leader with no mapping is left unset, so no
            // leader attribute is written.
            foreach (var t in tabs.OrderBy(t => t.Position))
                wt.Append(new Wordprocessing.TabStop
                {
                    Val = t.Kind switch
                    {
                        TabKind.Center => TabStopValues.Center, TabKind.Right => TabStopValues.Right, TabKind.Decimal => TabStopValues.Decimal,
                        TabKind.Bar => TabStopValues.Bar, TabKind.Clear => TabStopValues.Clear, _ => TabStopValues.Left,
                    },
                    Leader = t.Leader switch
                    {
                        TabLeader.Dot => TabStopLeaderCharValues.Dot, TabLeader.Hyphen => TabStopLeaderCharValues.Hyphen,
                        TabLeader.Underscore => TabStopLeaderCharValues.Underscore, TabLeader.MiddleDot => TabStopLeaderCharValues.MiddleDot,
                        TabLeader.Heavy => TabStopLeaderCharValues.Heavy, _ => null,
                    },
                    Position = (int)Math.Round(t.Position * 20),
                });
            ppr.Tabs = wt;
        }
        if (f.SuppressHyphenation is { } sh) ppr.SuppressAutoHyphens = new SuppressAutoHyphens { Val = sh };
        if (SpacingOf(f) is { } sp) ppr.SpacingBetweenLines = sp;
        if (f.LeftIndent is not null || f.RightIndent is not null || f.FirstLineIndent is not null)
        {
            var ind = new Indentation();
            if (f.LeftIndent is { } l) ind.Left = Tw(l);
            if (f.RightIndent is { } r) ind.Right = Tw(r);
            // A negative first-line indent becomes a hanging indent of its size. For example, -18
            // gives a hanging indent of Tw(18).
            if (f.FirstLineIndent is { } fl) { if (fl < 0) ind.Hanging = Tw(-fl); else ind.FirstLine = Tw(fl); }
            ppr.Indentation = ind;
        }
        if (f.ContextualSpacing is { } cs) ppr.ContextualSpacing = new ContextualSpacing { Val = cs };
        // Justify maps to "both", and any alignment not listed maps to left.
        if (f.Alignment is { } a)
            ppr.Justification = new Justification
            {
                Val = a switch { Alignment.Center => JustificationValues.Center, Alignment.Right => JustificationValues.Right, Alignment.Justify => JustificationValues.Both, _ => JustificationValues.Left },
            };
        return ppr;
    }

    /// <summary>
    /// Word's named highlight colours with their RGB values. FillRunProps uses a name only for an
    /// exact colour match.
    /// </summary>
    private static readonly (Rgb Color, HighlightColorValues Name)[] HighlightNames =
    [
        (new(255, 255, 0), HighlightColorValues.Yellow), (new(0, 255, 0), HighlightColorValues.Green), (new(0, 255, 255), HighlightColorValues.Cyan),
        (new(255, 0, 255), HighlightColorValues.Magenta), (new(0, 0, 255), HighlightColorValues.Blue), (new(255, 0, 0), HighlightColorValues.Red),
        (new(0, 0, 128), HighlightColorValues.DarkBlue), (new(0, 128, 128), HighlightColorValues.DarkCyan), (new(0, 128, 0), HighlightColorValues.DarkGreen),
        (new(128, 0, 128), HighlightColorValues.DarkMagenta), (new(128, 0, 0), HighlightColorValues.DarkRed), (new(128, 128, 0), HighlightColorValues.DarkYellow),
        (new(128, 128, 128), HighlightColorValues.DarkGray), (new(192, 192, 192), HighlightColorValues.LightGray), (new(0, 0, 0), HighlightColorValues.Black),
        (new(255, 255, 255), HighlightColorValues.White),
    ];

    /// <summary>Character formatting into an rPr, in the order the schema wants.</summary>
    private static void FillRunProps(RunProperties rp, RunFormat f)
    {
        // A null format adds nothing, so the caller's rPr stays empty.
        if (f == null) return;
        if (f.CharStyle is { Length: > 0 } cs) rp.RunStyle = new RunStyle { Val = cs };
        // One family name covers the ASCII, high-ANSI and complex-script slots. The East Asian
        // slot is set separately.
        if (f.FontFamily != null || f.EastAsianFont != null)
        {
            var fonts = new RunFonts();
            if (f.FontFamily is { } ff) { fonts.Ascii = ff; fonts.HighAnsi = ff; fonts.ComplexScript = ff; }
            if (f.EastAsianFont is { } ea) fonts.EastAsia = ea;
            rp.RunFonts = fonts;
        }
        if (f.Bold is { } b) rp.Bold = new Bold { Val = b };
        if (f.Italic is { } i) rp.Italic = new Italic { Val = i };
        if (f.AllCaps is { } caps) rp.Caps = new Caps { Val = caps };
        if (f.SmallCaps is { } sc) rp.SmallCaps = new SmallCaps { Val = sc };
        if (f.Strike is { } st) rp.Strike = new Strike { Val = st };
        if (f.DoubleStrike is { } ds) rp.DoubleStrike = new DoubleStrike { Val = ds };
        if (f.Hidden is { } h) rp.Vanish = new Vanish { Val = h };
        if (f.NoProof is { } np) rp.NoProof = new NoProof { Val = np };
        if (f.Color is { } c) rp.Color = new Color { Val = c.ToHex() };
        else if (f.AutomaticColor == true) rp.Color = new Color { Val = "auto" };
        // Kerning is in half-points: for example, 10.5 gives 21, and a negative value gives 0.
        // Position is also doubled but may be negative, so -3pt gives "-6".
        if (f.Kerning is { } k) rp.Kern = new Kern { Val = (uint)Math.Max(0, Math.Round(k * 2)) };
        if (f.Position is { } pos) rp.Position = new Position { Val = ((int)Math.Round(pos * 2)).ToString(CultureInfo.InvariantCulture) };
        // Hp sets the plain and the complex-script size to the same value.
        if (f.FontSize is { } size) { rp.FontSize = new FontSize { Val = Hp(size) }; rp.FontSizeComplexScript = new FontSizeComplexScript { Val = Hp(size) }; }
        if (f.Highlight is { } hl)
        {
            // With no match, FirstOrDefault gives the default tuple, whose Name is
            // default(HighlightColorValues).
            var named = HighlightNames.FirstOrDefault(x => x.Color == hl);
            // A match is recognised by a non-default Name. Yellow is also tested by colour, so it
            // is written as a named highlight whichever value the default holds. Any other colour,
            // such as (255, 200, 0), is written as shading filled with its hex.
            if (named.Name != default(HighlightColorValues) || hl == new Rgb(255, 255, 0)) rp.Highlight = new Highlight { Val = named.Name };
            else rp.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = hl.ToHex() };
        }
        else if (f.NoHighlight == true) rp.Highlight = new Highlight { Val = HighlightColorValues.None };
        if (f.Underline is { } u)
        {
            // The style string goes to UnderlineValues as given, with "single" when none is set. A
            // false underline writes "none", which overrides an inherited underline.
            var ul = new Underline { Val = u ? new UnderlineValues(f.UnderlineStyle ?? "single") : UnderlineValues.None };
            if (f.UnderlineColor is { } uc) ul.Color = uc.ToHex();
            rp.Underline = ul;
        }
        if (f.Vertical is { } v)
            rp.VerticalTextAlignment = new VerticalTextAlignment
            {
                Val = v switch { VerticalPosition.Superscript => VerticalPositionValues.Superscript, VerticalPosition.Subscript => VerticalPositionValues.Subscript, _ => VerticalPositionValues.Baseline },
            };
        // The language tag is written as given.
        if (f.Language is { Length: > 0 } lang) rp.Languages = new Languages { Val = lang };
        // A gradient goes as Word's own text fill (positions in thousandths of a percent, the
        // angle in 60000ths of a degree); it comes before ligatures in Word's order.
        if (f.Gradient is { } g)
        {
            OpenXmlUnknownElement W14(string name, params (string, string)[] attrs)
            {
                var el = new OpenXmlUnknownElement("w14", name, W14Ns);
                foreach (var (a, v) in attrs) el.SetAttribute(new OpenXmlAttribute("w14", a, W14Ns, v));
                return el;
            }
            var stops = W14("gsLst");
            foreach (var stop in g.Stops)
            {
                // For example, a stop at 0.5 gives pos 50000. Below, an angle of 90 gives ang
                // 5400000.
                var gs = W14("gs", ("pos", ((int)Math.Round(stop.Position * 100000)).ToString()));
                gs.Append(W14("srgbClr", ("val", stop.Colour.ToHex())));
                stops.Append(gs);
            }
            var fill = W14("gradFill");
            fill.Append(stops);
            fill.Append(W14("lin", ("ang", ((int)Math.Round(g.Angle * 60000)).ToString()), ("scaled", "0")));
            var textFill = W14("textFill");
            textFill.Append(fill);
            // Appended rather than set as a typed property, so it lands after everything above. It
            // must stay after the known elements and before the ligatures.
            rp.Append(textFill);
        }
        if (f.Ligatures is { Length: > 0 } lig)
        {
            var el = new OpenXmlUnknownElement("w14", "ligatures", W14Ns);
            el.SetAttribute(new OpenXmlAttribute("w14", "val", W14Ns, lig));
            rp.Append(el);
        }
    }

    /// <summary>One model run, with its revision and link wrappers, into <paramref name="dest"/>.</summary>
    private static void AppendRun(OpenXmlCompositeElement dest, MRun run, MainDocumentPart main)
    {
        // An equation goes back as the equation it was read from.
        if (run.Kind == RunKind.Image && run.Image?.EquationXml is { Length: > 0 } math && EquationElement(math) is { } eq)
        {
            // The equation element replaces the run entirely. No link, formatting or revision
            // wrapper is applied to it.
            dest.Append(eq);
            return;
        }
        var target = dest;
        if (run.Format.Hyperlink is { Length: > 0 } href)
        {
            // A leading '#' marks a link to a bookmark in the document. The '#' is stripped and no
            // relationship is made.
            bool anchor = href.StartsWith('#');
            // Joins the previous link only when that link is dest's last child and has the same
            // href. For example, a bold "click" followed by a plain "here" with the same href
            // share one hyperlink element.
            if (dest.LastChild is Hyperlink last && _linkTargets.TryGetValue(last, out var lastHref) && lastHref == href)
                target = last;
            else
            {
                var hl = new Hyperlink { History = true };
                if (anchor) hl.Anchor = href[1..];
                else
                {
                    // The relationship is added on the main part; other parts get it later through
                    // ShareRelationships. A string that does not parse as a URI leaves the link
                    // without an id.
                    try { hl.Id = main.AddHyperlinkRelationship(new Uri(href, UriKind.RelativeOrAbsolute), true).Id; }
                    catch (UriFormatException) { }
                }
                // Remembered while writing, so the next run of the same link joins it.
                _linkTargets[hl] = href;
                dest.Append(hl);
                target = hl;
            }
        }
        var wr = new Run();
        var rp = new RunProperties();
        FillRunProps(rp, run.Format);
        // The old run formatting is recorded as a format change, built in a scratch rPr and cloned
        // into the w:rPr inside rPrChange.
        if (run.FormatBefore != null)
        {
            var before = new RunProperties();
            FillRunProps(before, run.FormatBefore);
            var prev = new PreviousRunProperties();
            foreach (var c in before.ChildElements) prev.Append(c.CloneNode(true));
            rp.RunPropertiesChange = new RunPropertiesChange(prev)
            {
                Id = NextRevisionId(), Author = run.FormatChangeAuthor ?? "",
                Date = run.FormatChangeDate is { } fd ? new DateTimeValue(fd) : null,
            };
        }
        if (rp.HasChildren) wr.Append(rp);
        // Deleted text must be written as delText, not t. Spaces are preserved so that leading and
        // trailing blanks survive.
        bool deleted = run.Revision == RevisionKind.Deleted;
        switch (run.Kind)
        {
            case RunKind.Text:
                if (deleted) wr.Append(new DeletedText(run.Text) { Space = SpaceProcessingModeValues.Preserve });
                else wr.Append(new Wordprocessing.Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });
                break;
            case RunKind.Tab: wr.Append(new TabChar()); break;
            case RunKind.LineBreak:
                // A rule standing in a line break is written straight into the target and the
                // method returns, so the run, its formatting and any revision wrapper are dropped.
                if (run.Rule is { } rule) { AppendRule(target, rule, run.Format, main); return; }
                var br = new Break();
                // The clear value is passed through as its string.
                if (run.BreakClear is { Length: > 0 } clear) br.Clear = new BreakTextRestartLocationValues(clear);
                wr.Append(br);
                break;
            case RunKind.PageBreak: wr.Append(new Break { Type = BreakValues.Page }); break;
            case RunKind.ColumnBreak: wr.Append(new Break { Type = BreakValues.Column }); break;
            case RunKind.Image:
                if (run.Image is { } img) wr.Append(DrawingOf(img, main));
                break;
            // A reference to a note without an entry in _noteIds writes nothing at all. A run with
            // no note is the note's own mark, an endnote mark while an endnote is being written.
            case RunKind.FootnoteRef:
                if (run.Note is { } note)
                {
                    if (_noteIds == null || !_noteIds.TryGetValue(note, out var nid)) return;
                    wr.Append(note.IsEndnote ? new EndnoteReference { Id = nid } : new FootnoteReference { Id = nid });
                }
                else wr.Append(_writingNote?.IsEndnote == true ? new EndnoteReferenceMark() : new FootnoteReferenceMark());
                break;
            case RunKind.Field:
            {
                // Page fields are written complete: begin, instruction, separator, a cached result
                // of "1", and end. For example, NumPages gives " NUMPAGES ". This case returns
                // early, so no revision wrapper is applied.
                string instr = run.Field switch { FieldKind.NumPages => " NUMPAGES ", FieldKind.SectionPages => " SECTIONPAGES ", _ => " PAGE " };
                target.Append(FieldMark(run.Format, FieldCharValues.Begin), FieldInstr(run.Format, instr), FieldMark(run.Format, FieldCharValues.Separate));
                wr.Append(new Wordprocessing.Text("1"));
                target.Append(wr, FieldMark(run.Format, FieldCharValues.End));
                return;
            }
        }
        // The run is wrapped for revisions. An insertion gives ins around the run, and a deletion
        // gives del around it.
        OpenXmlElement outer = wr;
        if (run.Revision == RevisionKind.Inserted)
            outer = new InsertedRun(wr) { Id = NextRevisionId(), Author = run.RevisionAuthor ?? "", Date = run.RevisionDate is { } d ? new DateTimeValue(d) : null };
        else if (deleted)
        {
            // A deleted run that someone had inserted first is wrapped again in ins, carrying that
            // author and date.
            outer = new DeletedRun(wr) { Id = NextRevisionId(), Author = run.RevisionAuthor ?? "", Date = run.RevisionDate is { } d ? new DateTimeValue(d) : null };
            // Someone else's insertion that was then deleted keeps who inserted it.
            if (run.InsertedBy is { } by)
                outer = new InsertedRun(outer) { Id = NextRevisionId(), Author = by, Date = run.InsertedDate is { } idt ? new DateTimeValue(idt) : null };
        }
        target.Append(outer);
    }

    /// <summary>A horizontal rule: its picture, or Word's own rule shape.</summary>
    private static void AppendRule(OpenXmlCompositeElement dest, HorizontalRule rule, RunFormat f, MainDocumentPart main)
    {
        // A picture rule is written as a plain run with its drawing.
        if (rule.Image is { } img) { dest.Append(new Run(DrawingOf(img, main))); return; }
        var inv = CultureInfo.InvariantCulture;
        // Without a fill colour the rule is filled grey.
        string fill = rule.Fill is { } c ? " fillcolor=\"#" + c.ToHex() + "\"" : " fillcolor=\"#a0a0a0\"";
        // A width that is not positive is written as "0", which leaves the size to the percentage
        // or alignment attributes.
        string width = rule.Width > 0 ? rule.Width.ToString("0.##", inv) + "pt" : "0";
        // The percent is multiplied by 10, so 50 gives o:hrpct="500". No attribute is written when
        // the percent is unset.
        string pct = rule.Percent is { } p ? $" o:hrpct=\"{p * 10}\"" : "";
        // Left and right are kept, and anything else is centred.
        string align = rule.Align switch { Alignment.Left => "left", Alignment.Right => "right", _ => "center" };
        var pict = new Picture
        {
            InnerXml = $"<v:rect xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" style=\"width:{width};height:{rule.Height.ToString("0.##", inv)}pt\" o:hralign=\"{align}\" o:hrstd=\"t\" o:hr=\"t\"{pct}{(rule.NoShade ? " o:hrnoshade=\"t\"" : "")}{fill} stroked=\"f\"/>",
        };
        dest.Append(new Run(pict));
    }

    // -------- tables --------

    private static Wordprocessing.Table TableOf(Table t, Document doc, MainDocumentPart main)
    {
        // Writes the table properties, grid and rows in the order the schema wants. Each cell's
        // paragraphs go through ParagraphOf, so table text shares the body's story state.
        var tbl = new Wordprocessing.Table();
        var tp = new TableProperties();
        // The table width is always automatic; column widths come from the grid and the cells.
        tp.Append(new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto });
        if (t.Alignment != Alignment.Left)
            tp.Append(new TableJustification { Val = t.Alignment == Alignment.Center ? TableRowAlignmentValues.Center : TableRowAlignmentValues.Right });
        // Points times 20: an indent of 18pt gives 360.
        if (t.Indent != 0) tp.Append(new TableIndentation { Width = (int)Math.Round(t.Indent * 20), Type = TableWidthUnitValues.Dxa });
        // All six borders are always written, even when the model leaves them at their defaults.
        tp.Append(new TableBorders(BorderOf<TopBorder>(t.Top), BorderOf<LeftBorder>(t.Left), BorderOf<BottomBorder>(t.Bottom),
            BorderOf<RightBorder>(t.Right), BorderOf<InsideHorizontalBorder>(t.InsideH), BorderOf<InsideVerticalBorder>(t.InsideV)));
        tp.Append(new TableLayout { Type = t.AutoFit == TableAutoFit.Fixed ? TableLayoutValues.Fixed : TableLayoutValues.Autofit });
        // The left and right margins use the SDK's short-width element types, so they are rounded
        // into a short here rather than passed through Tw.
        tp.Append(new TableCellMarginDefault(
            new TopMargin { Width = Tw(t.CellMarginTop), Type = TableWidthUnitValues.Dxa },
            new TableCellLeftMargin { Width = (short)Math.Round(t.CellMarginLeft * 20), Type = TableWidthValues.Dxa },
            new BottomMargin { Width = Tw(t.CellMarginBottom), Type = TableWidthUnitValues.Dxa },
            new TableCellRightMargin { Width = (short)Math.Round(t.CellMarginRight * 20), Type = TableWidthValues.Dxa }));
        tbl.Append(tp);
        var grid = new TableGrid();
        // One grid column per model width, in order.
        foreach (var w in t.GridColumns) grid.Append(new GridColumn { Width = Tw(w) });
        tbl.Append(grid);
        foreach (var row in t.Rows)
        {
            var tr = new Wordprocessing.TableRow();
            var trPr = new TableRowProperties();
            if (row.CantSplit) trPr.Append(new CantSplit());
            // A height of 15pt gives 300. ExactHeight picks exact; otherwise the height is a
            // minimum.
            if (row.Height is { } h) trPr.Append(new TableRowHeight { Val = (uint)Math.Round(h * 20), HeightType = row.ExactHeight ? HeightRuleValues.Exact : HeightRuleValues.AtLeast });
            if (row.IsHeader) trPr.Append(new TableHeader());
            if (trPr.HasChildren) tr.Append(trPr);
            foreach (var cell in row.Cells)
            {
                var tc = new Wordprocessing.TableCell();
                var tcPr = new TableCellProperties();
                if (cell.WidthPt is { } cw) tcPr.Append(new TableCellWidth { Width = Tw(cw), Type = TableWidthUnitValues.Dxa });
                // A gridSpan is written only for spans above 1.
                if (cell.GridSpan > 1) tcPr.Append(new GridSpan { Val = cell.GridSpan });
                // A restart starts a vertical merge and continue joins the cell above; None writes
                // nothing.
                if (cell.VMerge != VerticalMerge.None) tcPr.Append(new Wordprocessing.VerticalMerge { Val = cell.VMerge == VerticalMerge.Restart ? MergedCellValues.Restart : MergedCellValues.Continue });
                var cb = new TableCellBorders();
                if (cell.BorderTop is { } bt) cb.Append(BorderOf<TopBorder>(bt));
                if (cell.BorderLeft is { } bl) cb.Append(BorderOf<LeftBorder>(bl));
                if (cell.BorderBottom is { } bb) cb.Append(BorderOf<BottomBorder>(bb));
                if (cell.BorderRight is { } br) cb.Append(BorderOf<RightBorder>(br));
                if (cb.HasChildren) tcPr.Append(cb);
                if (cell.Shading is { } sh) tcPr.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = sh.ToHex() });
                if (cell.MarginTop is not null || cell.MarginBottom is not null || cell.MarginLeft is not null || cell.MarginRight is not null)
                {
                    var mar = new TableCellMargin();
                    if (cell.MarginTop is { } mt) mar.Append(new TopMargin { Width = Tw(mt), Type = TableWidthUnitValues.Dxa });
                    if (cell.MarginLeft is { } ml) mar.Append(new LeftMargin { Width = Tw(ml), Type = TableWidthUnitValues.Dxa });
                    if (cell.MarginBottom is { } mb) mar.Append(new BottomMargin { Width = Tw(mb), Type = TableWidthUnitValues.Dxa });
                    if (cell.MarginRight is { } mr) mar.Append(new RightMargin { Width = Tw(mr), Type = TableWidthUnitValues.Dxa });
                    tcPr.Append(mar);
                }
                // Top is the default, so only centre or bottom is written.
                if (cell.VAlign != VerticalAlignment.Top)
                    tcPr.Append(new TableCellVerticalAlignment { Val = cell.VAlign == VerticalAlignment.Center ? TableVerticalAlignmentValues.Center : TableVerticalAlignmentValues.Bottom });
                if (tcPr.HasChildren) tc.Append(tcPr);
                foreach (var cp in cell.Paragraphs)
                {
                    // A nested table is written ahead of its paragraph inside the cell, through
                    // this method recursively.
                    if (cp.TableBefore is { } nested) tc.Append(TableOf(nested, doc, main));
                    tc.Append(ParagraphOf(cp, doc, main));
                }
                // A cell ends with a paragraph, always.
                if (tc.LastChild is not Wordprocessing.Paragraph) tc.Append(new Wordprocessing.Paragraph());
                tr.Append(tc);
            }
            tbl.Append(tr);
        }
        return tbl;
    }

    // -------- sections and bands --------

    private static Wordprocessing.SectionProperties SectPrOf(SectionProperties s, Document doc, MainDocumentPart main)
    {
        // Headers and footers are written as parts of their own, each referenced from these
        // properties. Then come the section type, page size, margins, borders, page numbering,
        // columns, vertical alignment and the title-page flag.
        var sp = new Wordprocessing.SectionProperties();
        void Band(List<Paragraph> paras, bool header, HeaderFooterValues type)
        {
            if (paras == null) return;
            // A band is a story of its own, written in the middle of the body's: the body's open
            // fields and comments wait for it.
            var saved = (_lastWp, _story, _bandStory, _openFields, _openComments);
            (_lastWp, _story, _bandStory, _openFields, _openComments) = (null, null, new object(), new List<FieldSpan>(), new List<int>());
            // ToList forces every paragraph to be written now, while the band's state is in place
            // and before the saved state is restored.
            var content = paras.Select(p => (OpenXmlElement)ParagraphOf(p, doc, main)).ToList();
            // Ends the band's own open fields and comments on its last paragraph.
            CloseStory();
            // A band with no paragraphs still gets one empty paragraph.
            if (content.Count == 0) content.Add(new Wordprocessing.Paragraph());
            (_lastWp, _story, _bandStory, _openFields, _openComments) = saved;
            string id;
            if (header)
            {
                var part = main.AddNewPart<HeaderPart>();
                part.Header = new Header(content);
                // The band's links and pictures get their relationships in this part under the
                // same ids they have on the main part.
                ShareRelationships(part, part.Header, main);
                id = main.GetIdOfPart(part);
                sp.Append(new HeaderReference { Type = type, Id = id });
            }
            else
            {
                var part = main.AddNewPart<FooterPart>();
                part.Footer = new Footer(content);
                ShareRelationships(part, part.Footer, main);
                id = main.GetIdOfPart(part);
                sp.Append(new FooterReference { Type = type, Id = id });
            }
        }
        // References are appended headers first (default, first, even), then footers in the same
        // order.
        Band(s.Header.Default, true, HeaderFooterValues.Default);
        Band(s.Header.First, true, HeaderFooterValues.First);
        Band(s.Header.Even, true, HeaderFooterValues.Even);
        Band(s.Footer.Default, false, HeaderFooterValues.Default);
        Band(s.Footer.First, false, HeaderFooterValues.First);
        Band(s.Footer.Even, false, HeaderFooterValues.Even);
        // A new page is the default start, so no section type is written for it.
        if (s.Start != SectionStart.NewPage)
            sp.Append(new SectionType
            {
                Val = s.Start switch { SectionStart.Continuous => SectionMarkValues.Continuous, SectionStart.OddPage => SectionMarkValues.OddPage, _ => SectionMarkValues.EvenPage },
            });
        // Points times 20: a 612 by 792 page gives 12240 by 15840.
        var size = new PageSize { Width = (uint)Math.Round(s.PageWidth * 20), Height = (uint)Math.Round(s.PageHeight * 20) };
        if (s.Landscape) size.Orient = PageOrientationValues.Landscape;
        sp.Append(size);
        sp.Append(new PageMargin
        {
            Top = (int)Math.Round(s.MarginTop * 20), Bottom = (int)Math.Round(s.MarginBottom * 20),
            Left = (uint)Math.Round(s.MarginLeft * 20), Right = (uint)Math.Round(s.MarginRight * 20),
            Header = (uint)Math.Round(s.HeaderDistance * 20), Footer = (uint)Math.Round(s.FooterDistance * 20),
            Gutter = (uint)Math.Round(s.Gutter * 20),
        });
        // A page border is a fixed single line on all four sides, offset from the page edge.
        if (s.PageBorder)
            sp.Append(new PageBorders(new TopBorder { Val = BorderValues.Single, Size = 4, Space = 24, Color = "auto" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Space = 24, Color = "auto" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Space = 24, Color = "auto" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Space = 24, Color = "auto" }) { OffsetFrom = PageBorderOffsetValues.Page });
        // Page numbering is written only when a start is set or the format is not decimal.
        if (s.PageNumberStart is not null || s.PageNumberFormat != NumberFormat.Decimal)
        {
            var pn = new PageNumberType();
            if (s.PageNumberStart is { } st) pn.Start = st;
            if (s.PageNumberFormat != NumberFormat.Decimal) pn.Format = WordNumberFormat(s.PageNumberFormat);
            sp.Append(pn);
        }
        // The column count is at least 1.
        var cols = new Columns { ColumnCount = (short)Math.Max(1, s.ColumnCount), Space = Tw(s.ColumnSpace) };
        if (s.ColumnSeparator) cols.Separator = true;
        // Explicit widths turn off equal widths, and each column carries its own width and
        // following space.
        if (s.ColumnWidths.Count > 0)
        {
            cols.EqualWidth = false;
            foreach (var (w, space) in s.ColumnWidths) cols.Append(new Column { Width = Tw(w), Space = Tw(space) });
        }
        sp.Append(cols);
        if (s.VerticalAlign != VerticalAlignment.Top)
            sp.Append(new VerticalTextAlignmentOnPage { Val = s.VerticalAlign == VerticalAlignment.Center ? VerticalJustificationValues.Center : VerticalJustificationValues.Bottom });
        if (s.DifferentFirstPage) sp.Append(new TitlePage());
        return sp;
    }

    /// <summary>A part other than the main one, built with pictures and links held by the main
    /// part, gets relationships of its own under the same ids.</summary>
    private static void ShareRelationships(OpenXmlPart target, OpenXmlElement root, MainDocumentPart main)
    {
        // Reads the values of every relationship-namespace attribute under root, without empties
        // or duplicates. Each id already known to the target is skipped. Otherwise the main part's
        // part or hyperlink relationship with that id is added to the target under the same id. An
        // id the main part does not know is skipped.
        if (root == null) return;
        var ids = root.Descendants().SelectMany(e => e.GetAttributes()).Where(a => a.NamespaceUri == RelNs).Select(a => a.Value)
            .Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
        foreach (var id in ids)
        {
            if (target.Parts.Any(p => p.RelationshipId == id) || target.HyperlinkRelationships.Any(h => h.Id == id)) continue;
            if (main.Parts.FirstOrDefault(p => p.RelationshipId == id) is { OpenXmlPart: var part }) target.AddPart(part, id);
            else if (main.HyperlinkRelationships.FirstOrDefault(h => h.Id == id) is { } link) target.AddHyperlinkRelationship(link.Uri, link.IsExternal, id);
        }
    }

    // -------- styles, numbering, settings --------

    private static void WriteStyles(MainDocumentPart main, Document doc)
    {
        // Document defaults come first, then one style element per model style.
        var sheet = doc.Styles;
        var styles = new Styles();
        // The default run and paragraph formats are built as rPr and pPr and cloned into
        // docDefaults, since those children already have parents.
        var defRun = new RunProperties();
        FillRunProps(defRun, sheet.DefaultRun);
        var defPara = ParagraphPropsOf(sheet.DefaultParagraph, null, null);
        styles.Append(new DocDefaults(
            new RunPropertiesDefault(new RunPropertiesBaseStyle(defRun.ChildElements.Select(c => c.CloneNode(true)))),
            new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(defPara.ChildElements.Select(c => c.CloneNode(true))))));
        foreach (var s in sheet.Styles)
        {
            var ws = new Wordprocessing.Style
            {
                Type = s.Kind switch { StyleKind.Character => StyleValues.Character, StyleKind.Table => StyleValues.Table, StyleKind.Numbering => StyleValues.Numbering, _ => StyleValues.Paragraph },
                StyleId = s.Id,
            };
            // The Normal style is marked as the default paragraph style.
            if (s.Id == StyleSheet.NormalId) ws.Default = true;
            ws.Append(new StyleName { Val = s.Name });
            if (s.BasedOn is { Length: > 0 } bo) ws.Append(new BasedOn { Val = bo });
            if (s.NextStyle is { Length: > 0 } nx) ws.Append(new NextParagraphStyle { Val = nx });
            // Hidden styles are marked semi-hidden. Every other style is marked primary, so it
            // shows in Word's gallery.
            if (s.Hidden) ws.Append(new SemiHidden());
            if (!s.Hidden) ws.Append(new PrimaryStyle());
            if (s.Kind != StyleKind.Character)
            {
                // Every style kind except character styles gets paragraph properties, from an
                // empty format when none is set.
                var ppr = ParagraphPropsOf(s.Paragraph ?? new ParagraphFormat(), null, null);
                var spp = new StyleParagraphProperties(ppr.ChildElements.Select(c => c.CloneNode(true)));
                // Only levels 1 to 9 are written, each as the zero-based value. For example, level
                // 1 becomes 0.
                if (s.OutlineLevel is >= 1 and <= 9) spp.OutlineLevel = new OutlineLevel { Val = s.OutlineLevel - 1 };
                if (spp.HasChildren) ws.Append(spp);
            }
            // A character style carries only what it adds to the style it is based on.
            var run = s.Kind == StyleKind.Character && s.BasedOn is { Length: > 0 } ? s.Run.WithoutValuesOf(sheet.CharLook(s.BasedOn)) : s.Run;
            var rp = new RunProperties();
            FillRunProps(rp, run);
            // Run properties are written only when the style sets some.
            if (rp.HasChildren) ws.Append(new StyleRunProperties(rp.ChildElements.Select(c => c.CloneNode(true))));
            styles.Append(ws);
        }
        main.AddNewPart<StyleDefinitionsPart>().Styles = styles;
    }

    private static Level LevelOf(int ilvl, NumberFormatValues fmt, string text, int start, bool legal, string font, Rgb? color, double? size)
    {
        // Each level indents 36pt more than the one before, with an 18pt hanging indent. For
        // example, level 2 has a left indent of 108pt.
        var lvl = new Level(
            new StartNumberingValue { Val = start },
            new NumberingFormat { Val = fmt },
            new LevelText { Val = text },
            new LevelJustification { Val = LevelJustificationValues.Left },
            new PreviousParagraphProperties(new Indentation { Left = Tw(36 * (ilvl + 1)), Hanging = Tw(18) })) { LevelIndex = ilvl };
        // isLgl goes right after numFmt, since the level's children follow a fixed order.
        if (legal) lvl.InsertAfter(new IsLegalNumberingStyle(), lvl.GetFirstChild<NumberingFormat>());
        // The marker's own font, colour and size are written only when at least one is given. The
        // font covers the ASCII and high-ANSI slots.
        if (font != null || color != null || size != null)
        {
            var rp = new NumberingSymbolRunProperties();
            if (font != null) rp.Append(new RunFonts { Ascii = font, HighAnsi = font, Hint = FontTypeHintValues.Default });
            if (color is { } c) rp.Append(new Color { Val = c.ToHex() });
            if (size is { } sz) rp.Append(new FontSize { Val = Hp(sz) });
            lvl.Append(rp);
        }
        return lvl;
    }

    private static void WriteNumbering(MainDocumentPart main, Document doc)
    {
        // Abstract definitions 1 and 2 are always written, with instances of the same ids;
        // ParagraphPropsOf falls back to these two ids.
        var numbering = new Numbering();
        var nums = new List<NumberingInstance>();
        string[] glyphs = ["•", "◦", "▪"];
        var plainBullets = new AbstractNum { AbstractNumberId = 1 };
        plainBullets.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });
        // Plain bullets cycle the three glyphs by level: level 0 gives •, 1 gives ◦, 2 gives ▪, 3
        // gives • again.
        for (int l = 0; l < 9; l++) plainBullets.Append(LevelOf(l, NumberFormatValues.Bullet, glyphs[l % 3], 1, false, null, null, null));
        numbering.Append(plainBullets);
        var plainNumbers = new AbstractNum { AbstractNumberId = 2 };
        plainNumbers.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });
        // Plain numbers show only their own level, so level 2 gives the text "%3.".
        for (int l = 0; l < 9; l++) plainNumbers.Append(LevelOf(l, NumberFormatValues.Decimal, "%" + (l + 1) + ".", 1, false, null, null, null));
        numbering.Append(plainNumbers);
        nums.Add(new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
        nums.Add(new NumberingInstance(new AbstractNumId { Val = 2 }) { NumberID = 2 });
        // Each custom bullet look repeats its glyph, font, colour and size on all nine levels. Its
        // abstract id equals its instance id.
        foreach (var (numId, text, font, color, size) in _bulletDefs)
        {
            var an = new AbstractNum { AbstractNumberId = numId };
            an.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });
            for (int l = 0; l < 9; l++) an.Append(LevelOf(l, NumberFormatValues.Bullet, text, 1, false, font, color, size));
            numbering.Append(an);
            nums.Add(new NumberingInstance(new AbstractNumId { Val = numId }) { NumberID = numId });
        }
        // Each numbered list gets its own definition. Its levels take the format, text and legal
        // flag from _listLevels, or decimal "%n." when missing. Only level 0 uses the list's start
        // from doc.ListStarts; every other level starts at 1.
        foreach (var (listId, numId) in _listNums)
        {
            var an = new AbstractNum { AbstractNumberId = numId };
            an.Append(new MultiLevelType { Val = MultiLevelValues.Multilevel });
            var levels = _listLevels.TryGetValue(listId, out var ll) ? ll : new();
            for (int l = 0; l < 9; l++)
            {
                var (fmt, text, legal) = levels.TryGetValue(l, out var v) ? v : (NumberFormat.Decimal, null, false);
                int start = l == 0 && doc.ListStarts.TryGetValue(listId, out var s0) ? s0 : 1;
                an.Append(LevelOf(l, WordNumberFormat(fmt), text is { Length: > 0 } ? text : "%" + (l + 1) + ".", start, legal, null, null, null));
            }
            numbering.Append(an);
            nums.Add(new NumberingInstance(new AbstractNumId { Val = numId }) { NumberID = numId });
        }
        // Instances are appended after all abstract definitions, as the numbering part's schema
        // requires.
        foreach (var n in nums) numbering.Append(n);
        main.AddNewPart<NumberingDefinitionsPart>().Numbering = numbering;
    }

    private static void WriteSettings(MainDocumentPart main, Document doc)
    {
        var settings = new Settings();
        // Every section end plus the final section. Mirrored margins and odd/even headers are
        // document-wide settings, so one section asking for either turns it on for all.
        var sections = doc.Sections().Select(s => s.props).Append(doc.FinalSection).ToList();
        if (sections.Any(s => s.MirrorMargins)) settings.Append(new MirrorMargins());
        if (doc.TrackChanges) settings.Append(new TrackRevisions());
        // Points times 20: a 36pt default tab stop gives 720.
        settings.Append(new DefaultTabStop { Val = (short)Math.Round(doc.DefaultTabStop * 20) });
        if (doc.AutoHyphenation) settings.Append(new AutoHyphenation());
        // A limit of 0 or less writes no limit.
        if (doc.ConsecutiveHyphenLimit > 0) settings.Append(new ConsecutiveHyphenLimit { Val = (ushort)doc.ConsecutiveHyphenLimit });
        settings.Append(new HyphenationZone { Val = Tw(doc.HyphenationZone) });
        if (!doc.HyphenateCaps) settings.Append(new DoNotHyphenateCaps());
        if (sections.Any(s => s.DifferentOddEven)) settings.Append(new EvenAndOddHeaders());
        // Note numbering starts at 1 or higher; a start of 0 is written as 1.
        settings.Append(new FootnoteDocumentWideProperties(new NumberingFormat { Val = NoteFmt(doc.FootnoteNumberFormat) }, new NumberingStart { Val = (ushort)Math.Max(1, doc.FootnoteStart) }));
        settings.Append(new EndnoteDocumentWideProperties(new NumberingFormat { Val = NoteFmt(doc.EndnoteNumberFormat) }, new NumberingStart { Val = (ushort)Math.Max(1, doc.EndnoteStart) }));
        settings.Append(new Compatibility(new CompatibilitySetting
        {
            Name = CompatSettingNameValues.CompatibilityMode, Uri = "http://schemas.microsoft.com/office/word", Val = doc.CompatibilityMode.ToString(CultureInfo.InvariantCulture),
        }));
        if (doc.EastAsianLanguage is { Length: > 0 } ea) settings.Append(new ThemeFontLanguages { EastAsia = ea });
        main.AddNewPart<DocumentSettingsPart>().Settings = settings;
    }

    // -------- comments, sources, properties --------

    private static void WriteComments(MainDocumentPart main, Document doc)
    {
        // No comments part is added when there are no comments.
        if (doc.Comments.Count == 0) return;
        var comments = new Comments();
        // The extended comment data is built as raw XML text and fed into its part after the loop.
        var ex = new System.Text.StringBuilder("<w15:commentsEx xmlns:w15=\"http://schemas.microsoft.com/office/word/2012/wordml\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" mc:Ignorable=\"w15\">");
        foreach (var c in doc.Comments)
        {
            // Each comment is its own story, so ranges opened in one comment never reach the next.
            _bandStory = c;
            var wc = new Wordprocessing.Comment { Id = c.Id.ToString(CultureInfo.InvariantCulture), Author = c.Author, Initials = c.Initials };
            if (c.Date is { } d) wc.Date = d;
            // A comment with no paragraphs gets one empty CommentText paragraph.
            var paras = c.Paragraphs.Count > 0 ? c.Paragraphs : new List<Paragraph> { new() { StyleId = "CommentText" } };
            for (int i = 0; i < paras.Count; i++)
            {
                var wp = ParagraphOf(paras[i], doc, main);
                // The annotation mark goes right after the first paragraph's properties, ahead of
                // its content.
                if (i == 0) wp.InsertAfter(new Run(new RunProperties(new RunStyle { Val = "CommentReference" }), new AnnotationReferenceMark()), wp.ParagraphProperties);
                // The last paragraph carries the paraId that the commentEx entry below points to.
                if (i == paras.Count - 1) wp.SetAttribute(new OpenXmlAttribute("w14", "paraId", W14Ns, CommentParaId(c.Id)));
                wc.Append(wp);
            }
            // Ends ranges opened inside this comment on its own last paragraph.
            CloseStory();
            comments.Append(wc);
            // Each entry links to its comment's last paragraph by paraId. A reply also names its
            // parent's paraId, and done is written as 1 or 0.
            ex.Append("<w15:commentEx w15:paraId=\"").Append(CommentParaId(c.Id)).Append('"');
            if (c.ParentId is { } parent) ex.Append(" w15:paraIdParent=\"").Append(CommentParaId(parent)).Append('"');
            ex.Append(" w15:done=\"").Append(c.Done ? '1' : '0').Append("\"/>");
        }
        _bandStory = null;
        var part = main.AddNewPart<WordprocessingCommentsPart>();
        part.Comments = comments;
        ShareRelationships(part, comments, main);
        var exPart = main.AddNewPart<WordprocessingCommentsExPart>();
        // The finished XML is written to the part as UTF-8 bytes.
        using (var s = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(ex.Append("</w15:commentsEx>").ToString())))
            exPart.FeedData(s);
    }

    private static void WriteSources(MainDocumentPart main, Document doc)
    {
        // When there are no sources, no custom XML part is added; otherwise the XML is stored
        // unformatted.
        if (doc.Sources is not { } sources) return;
        var part = main.AddCustomXmlPart(CustomXmlPartType.CustomXml);
        using var s = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(sources.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)));
        part.FeedData(s);
    }

    private static void WriteInfo(WordprocessingDocument pkg, Document doc)
    {
        // Core properties come from the document info, and the modified time is set to the current
        // UTC time.
        var i = doc.Info;
        var props = pkg.PackageProperties;
        props.Title = i.Title; props.Creator = i.Author; props.Subject = i.Subject;
        props.Keywords = i.Keywords; props.Description = i.Comments; props.Category = i.Category;
        props.Language = i.Language;
        props.Modified = DateTime.UtcNow;
        // The application name is fixed. A missing company or manager is written as an empty
        // string.
        var ext = pkg.AddExtendedFilePropertiesPart();
        ext.Properties = new DocumentFormat.OpenXml.ExtendedProperties.Properties(
            new DocumentFormat.OpenXml.ExtendedProperties.Application("TorsaLio"),
            new DocumentFormat.OpenXml.ExtendedProperties.Company(i.Company ?? ""),
            new DocumentFormat.OpenXml.ExtendedProperties.Manager(i.Manager ?? ""));
        // Our markers beside the user's own custom properties; the reader keeps the two apart.
        var custom = new List<(string Name, string Value)>();
        // Markers are added only when they differ from the plain case, for example a layout model
        // of Writer or a positive large-print size.
        if (doc.LayoutModel == LayoutModel.Writer) custom.Add(("TorsaLio.LayoutModel", "Writer"));
        if (doc.EndnotesByChapter) custom.Add(("TorsaLio.EndnotesByChapter", "true"));
        if (doc.LargePrintSize > 0) custom.Add(("TorsaLio.LargePrint", doc.LargePrintSize.ToString(CultureInfo.InvariantCulture)));
        if (doc.PrintPaper is { Length: > 0 } paper) custom.Add(("TorsaLio.Paper", paper));
        if (doc.CitationStyle is { Length: > 0 } cs) custom.Add(("TorsaLio.CitationStyle", cs));
        // User properties follow the markers, with a null value written as an empty string.
        foreach (var (k, v) in i.Custom) custom.Add((k, v ?? ""));
        // No custom properties part is added when there is nothing to write.
        if (custom.Count == 0) return;
        var cp = pkg.AddCustomFilePropertiesPart();
        var root = new DocumentFormat.OpenXml.CustomProperties.Properties();
        // Property ids start at 2 and count up one per property. For example, two markers and one
        // user property get 2, 3 and 4.
        int pid = 2;
        foreach (var (name, value) in custom)
            root.Append(new DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty(new DocumentFormat.OpenXml.VariantTypes.VTLPWSTR(value))
            {
                FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = pid++, Name = name,
            });
        cp.Properties = root;
    }
}
