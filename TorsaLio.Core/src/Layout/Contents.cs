using TorsaLio.Editing;
using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>One-click table of contents: a self-updating field plus an unnumbered heading (the field is GENERATED, never typed)</summary>
public static class Contents
{
    /// <summary>Localized heading text (category "document")</summary>
    public static string HeadingText => L10n.L.C("document", "Contents");
    public const string HeadingStyle = "TOCHeading";
    public const int MaxLevels = 9;

    /// <summary>Inserts (or refreshes) the contents at the cursor. A second click just renews the field, no second TOC</summary>
    public static void InsertOrUpdate(Editor editor, Func<DocumentLayout> relayout, int levels = 3)
    {
        var doc = editor.Document;
        EnsureStyles(doc);
        // Values outside 1..9 are pulled in rather than rejected, e.g. 0 becomes 1 and 12 becomes
        // 9.
        levels = Math.Clamp(levels, 1, MaxLevels);

        // Only a plain contents field counts; caption lists, indexes and bibliographies also carry
        // a TocField and must not be taken for the contents.
        var existing = doc.Paragraphs.FindIndex(p =>
            p.TocField is { CaptionLabel: null, IsIndex: false, IsBibliography: false });
        // An existing contents is never duplicated. When it is found, the caret stays where it
        // was.
        if (existing >= 0)
        {
            // Level changed in the dialog: build the own field again (imported fields stay untouched)
            if (doc.Paragraphs[existing].TocField is { } ex
                && IsOwnField(ex) && ex.OutlineTo != levels)
            {
                var old = doc.Paragraphs[existing];
                // Style and formats are cloned so the new paragraph shares no format object with
                // the one it replaces.
                var fresh = new Paragraph { StyleId = old.StyleId, Format = old.Format.Clone(), MarkFormat = old.MarkFormat.Clone(), TocField = OwnField(levels) };
                editor.ReplaceParagraphs(existing, 1, [fresh]);
            }
            relayout();
            return;
        }

        // Replace all legacy forms in one go: Heading and entries around the cursor
        var titleIdx = doc.Paragraphs.FindIndex(p => IsTitle(doc, p) || IsEntry(p));
        int start, end;
        if (titleIdx >= 0)
        {
            start = titleIdx;
            end = titleIdx;
            while (end < doc.Paragraphs.Count && (IsTitle(doc, doc.Paragraphs[end]) || IsEntry(doc.Paragraphs[end]))) end++;
        }
        else
        {
            // With no old block, start equals end, so nothing is removed and the block is inserted
            // before the cursor paragraph.
            start = editor.Selection.Start.Paragraph;
            end = start;
        }

        List<Paragraph> block = [new Paragraph(HeadingText, HeadingStyle), new Paragraph { TocField = OwnField(levels) }];
        Replace(editor, start, end, block);
        relayout();
        // The caret goes to the paragraph after the block, e.g. start 4 plus 2 paragraphs gives 6,
        // capped at the last paragraph.
        editor.SetCaret(new DocPosition(Math.Min(start + block.Count, doc.Paragraphs.Count - 1), 0));
    }

    /// <summary>The own field for the given number of levels: DEFINED RANGE (\o 1-n) plus \h (links), \z and \u</summary>
    public static TocFieldSpec OwnField(int levels) => new()
    {
        Instruction = $"TOC \\o \"1-{levels}\" \\h \\z \\u",
        OutlineFrom = 1,
        OutlineTo = Math.Clamp(levels, 1, MaxLevels)
    };

    /// <summary>Own field = only \o (plus optional \h \z \u): not imported switches</summary>
    public static bool IsOwnField(TocFieldSpec spec)
        => spec.Flag == null && spec.StyleLevels.Count == 0 && spec.OutlineFrom == 1;

    /// <summary>
    /// The style is looked up in the sheet, so a paragraph whose style id is not registered never
    /// counts.
    /// </summary>
    private static bool IsTitle(Document doc, Paragraph p) =>
        p.StyleId is { } id && doc.Styles.Get(id) is { } s && IsHeadingStyle(s);

    /// <summary>
    /// The id must be exactly 4 characters, so "toc2" matches, while "TOC10" and "TOCHeading" do
    /// not.
    /// </summary>
    private static bool IsEntry(Paragraph p)
        => p.StyleId is { Length: 4 } id && id.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) && id[3] is >= '1' and <= '9';

    /// <summary>The contents heading style, recognized by id or name; character styles never count</summary>
    public static bool IsHeadingStyle(Style s) =>
        !s.IsCharacterStyle
        && (string.Equals(s.Id, HeadingStyle, StringComparison.OrdinalIgnoreCase)
            || string.Equals(s.Name, "TOC Heading", StringComparison.OrdinalIgnoreCase));

    /// <summary>Marks the own Heading style so it stays unnumbered even under a NUMBERED Heading 1: 'TOCHeading' gets its own "no list" so nothing is inherited</summary>
    public static void KeepHeadingUnnumbered(StyleSheet ss)
    {
        foreach (var s in ss.Styles.Where(IsHeadingStyle))
        {
            var p = s.Paragraph;
            // List inherited only through the base style (no own list on TOCHeading)
            var fromRel = s.BasedOn != null && ss.ResolveParagraph(s.BasedOn).List is ListKind.Number or ListKind.Bullet;
            if (p.List == null && fromRel)
            {
                p.List = ListKind.None;             // own direct list = nothing inherited: it STAYS unnumbered/bulletless
                p.ListId = null;                    // no list reference survives in the style
                p.ListLevel = null;
                p.ListNumberFormat = null;
                p.ListBulletText = null;
            }
            else if (p.List == ListKind.None && p.ListId == null && !fromRel)
            {
                p.List = null;                      // forced None without anything to suppress: drop it again
                p.ListLevel = null;
            }
        }
    }

    private static void EnsureStyles(Document doc)
    {
        if (!doc.Styles.Contains(HeadingStyle))
            doc.Styles.Add(new Style
            {
                Id = HeadingStyle, Name = "TOC Heading", BasedOn = "Heading1", NextStyle = "Normal",
                OutlineLevel = 10,                 // OUTSIDE the navigation range: not an entry in the navigator
                Paragraph = new ParagraphFormat { Alignment = Alignment.Center, PageBreakBefore = false, KeepWithNext = true }
            });
        // Level 0 means no level, and 10 lies outside the 1..9 outline range.
        foreach (var s in doc.Styles.Styles.Where(IsHeadingStyle))
            if (s.OutlineLevel == 0) s.OutlineLevel = 10;         // style without a level -> pull it out of navigation;
                                                                  // a DELIBERATE level 1..9 stays as the author wanted it
        KeepHeadingUnnumbered(doc.Styles);
        for (int level = 1; level <= MaxLevels; level++)
        {
            var id = "TOC" + level;
            if (!doc.Styles.Contains(id))
                doc.Styles.Add(new Style
                {
                    Id = id, Name = "toc " + level, BasedOn = "Normal", NextStyle = "Normal",
                    Paragraph = new ParagraphFormat { LeftIndent = 18 * (level - 1), SpaceAfter = 3, Alignment = Alignment.Left }
                });
        }
        doc.TouchFormat();
    }

    private static void Replace(Editor editor, int start, int end, List<Paragraph> block)
    {
        var doc = editor.Document;
        // When end equals start, the selection collapses to the start of that paragraph. Math.Max
        // keeps end - 1 from falling before start.
        editor.SetSelection(
            new DocPosition(start, 0),
            new DocPosition(Math.Max(start, end - 1),
                end > start ? doc.Paragraphs[end - 1].Length : 0));
        editor.ReplaceParagraphs(start, end - start, block);     // Replace SELECTION = undoable
    }
}
