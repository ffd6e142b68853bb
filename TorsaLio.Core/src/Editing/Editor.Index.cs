namespace TorsaLio.Editing;

using TorsaLio.Layout;
using TorsaLio.Model;

/// <summary>
/// Editor — model mutation behind an undo stack.
///
/// Every edit is a <see cref="Memento"/> (the paragraphs it may touch, before and after) pushed on
/// <see cref="_undo"/>.
/// </summary>
public sealed partial class Editor
{
    /// <summary>
    /// Go To: <c>Bookmark</c> with a name jumps to that bookmark outright; otherwise the entry is a
    /// 1-based number, a step relative to the caret (<c>+3</c>, <c>-2</c>), or empty for the next or
    /// previous place. Nothing found says so and leaves the caret.
    /// </summary>
    public (GoToOutcome Outcome, int NumberOfItems, int Ordinal) GoTo(
        GoToTarget what, string entry, bool backward, DocumentLayout layout)
    {
        entry = (entry ?? "").Trim();
        if (what == GoToTarget.Bookmark && entry.Length > 0 && entry[0] != '+' && entry[0] != '-'
            && !char.IsDigit(entry[0]))
        {
            return GoToBookmark(entry.TrimStart('#'))
                ? (GoToOutcome.Moved, 0, -1)
                : (GoToOutcome.NotFound, 0, -1);
        }

        var places = GoToPlaces(what, layout);
        // Checked before the entry is parsed, so an unparsable entry also reports NoneThere when
        // there are no places.
        if (places.Count == 0) return (GoToOutcome.NoneThere, 0, -1);

        // For pages, bookmarks and headings the caret counts as being in the place at or before
        // it. Backward steps count from that place. For other kinds they count from the last place
        // strictly before the caret.
        bool relative = what is GoToTarget.Page or GoToTarget.Bookmark or GoToTarget.Heading;
        var (caretOut, caretMinor) = CaretOrder();

        int at = places.Count(p => p.Major < caretOut
                                   || p.Major == caretOut && p.Minor <= caretMinor);

        // The count of places STRICTLY before the caret.
        int strictlyBefore = places.Count(p => p.Major < caretOut
                                               || p.Major == caretOut && p.Minor < caretMinor);

        // A caret inside a table cell is not body coordinates, so its place is taken from the
        // LAST place in the same cell at or before the caret.
        if (Cell is { } inCell)
        {
            var here = Selection.Active;
            int index = places.FindLastIndex(p => p.Context.Cell == inCell && p.Position <= here);
            if (index >= 0)
            {
                at = index + 1;
                // A place exactly at the caret is not strictly before it.
                strictlyBefore = places[index].Position == here ? index : index + 1;
            }
        }

        int ordinal;
        if (entry.Length == 0)
        {
            // Caret on page 3 (at = 3): forward gives index 3, which is page 4; backward gives
            // index 1, which is page 2.
            ordinal = backward
                ? (relative ? at - 2 : strictlyBefore - 1)
                : at;
        }
        else if (entry[0] is '+' or '-')
        {
            if (!int.TryParse(entry[1..], out int steps) || steps < 0)
                return (GoToOutcome.NotFound, places.Count, -1);
            int here = at - 1;
            // Caret on page 4: "+3" gives index 6 (page 7) and "-2" gives index 1 (page 2). An
            // entry of just a sign fails to parse and is NotFound.
            ordinal = entry[0] == '+' ? here + steps
                    : relative ? here - steps
                    : strictlyBefore - steps;   // back from where the caret already IS
        }
        else if (int.TryParse(entry, out int n)) ordinal = n - 1;   // 1-based at the prompt
        else return (GoToOutcome.NotFound, places.Count, -1);

        if (ordinal < 0 || ordinal >= places.Count)
            return (GoToOutcome.OutOfRange, places.Count, -1);

        var place = places[ordinal];
        SetCaret(place.Context, place.Position);
        return (GoToOutcome.Moved, places.Count, ordinal);
    }
    /// <summary>
    /// The whole field, built as one string. A quote mark inside the entry text becomes a single
    /// quote, so the <c>"…"</c> operand does not end early, and a colon in an entry level is escaped
    /// so it does not start a sub-entry.
    /// </summary>
    public static string XeInstruction(string main, string sub,
                                       string crossReference, string bookmark,
                                       bool bold, bool italic)
    {
        // Colons are escaped only inside a level. The level separator is added afterwards, so main
        // "A:B" with sub "c" gives XE "A\:B:c".
        string Clean(string s) => s.Trim().Replace("\"", "'").Replace(":", "\\:");

        string entry = Clean(main) + (string.IsNullOrWhiteSpace(sub) ? "" : ":" + Clean(sub));
        var body = new System.Text.StringBuilder("XE \"").Append(entry).Append('"');

        // A cross-reference REPLACES the page number: `\t` instead of `\r` — the two never combine.
        if (!string.IsNullOrWhiteSpace(crossReference))
            body.Append(" \\t \"").Append(crossReference.Trim().Replace("\"", "'")).Append('"');
        else if (!string.IsNullOrWhiteSpace(bookmark))
            body.Append(" \\r \"").Append(bookmark.Trim()).Append('"');

        if (bold) body.Append(" \\b");
        if (italic) body.Append(" \\i");
        return body.ToString();
    }

    private static Run XeRun(string instruction, RunFormat format)
    {
        // The field sits in a zero-length run, so inserting it adds no characters to the text.
        var run = Run.OfText("", format);
        run.InField = new FieldSpan { Instruction = instruction, EmptyResult = true, NoSeparate = true };
        return run;
    }

    /// <summary>
    /// Mark Entry: one field, at the end of the selection. The selection is restored afterwards, so
    /// marking changes no visible text. Not available without a main entry or inside a header or
    /// footer band.
    /// </summary>
    public bool MarkIndexEntry(string main, string sub = null, string crossReference = null,
                               string bookmark = null, bool bold = false, bool italic = false)
    {
        if (string.IsNullOrWhiteSpace(main) || Band != null) return false;

        var position = Selection.End;
        var before = Selection.Clone();
        // The memento covers only the one paragraph. The paragraph count does not change, so
        // Commit closes at the same bound.
        var memento = Begin(position.Paragraph, position.Paragraph + 1, false, false);

        var paragraph = Paragraphs[position.Paragraph];
        paragraph.InsertRun(position.Offset,
            XeRun(XeInstruction(main, sub, crossReference, bookmark, bold, italic),
                  paragraph.FormatAt(position.Offset).Clone()));
        paragraph.Touch();

        Selection.Anchor = before.Anchor;
        Selection.Active = before.Active;
        Commit(memento, position.Paragraph + 1);
        return true;
    }

    /// <summary>
    /// Mark All: one field at the end of the first occurrence of <paramref name="text"/> in each
    /// paragraph of the main text. One undo step for the whole run, so one Ctrl+Z takes them all
    /// back. A caret inside a table cell or a band is swapped out to the body here and restored.
    /// </summary>
    public int MarkAllIndexEntries(string text, string main, string sub = null,
                                   bool bold = false, bool italic = false)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(main)) return 0;

        var savedCell = Cell;
        var savedBand = Band;
        var savedSelection = Selection.Clone();
        // Cleared before Begin, so the memento and the edits address the body rather than the cell
        // or band holding the caret.
        Cell = null;
        Band = null;

        var paragraphs = Document.Paragraphs;
        var memento = Begin(0, paragraphs.Count, false, true);
        string instruction = XeInstruction(main, sub, null, null, bold, italic);
        int marked = 0;

        foreach (var paragraph in paragraphs)
        {
            // This search is ordinal and case-sensitive, with no whole-word check, and only the
            // first occurrence per paragraph is marked.
            int found = paragraph.Text.IndexOf(text, StringComparison.Ordinal);
            if (found < 0) continue;

            int end = found + text.Length;
            paragraph.InsertRun(end, XeRun(instruction, paragraph.FormatAt(end).Clone()));
            paragraph.Touch();
            marked++;
        }

        // Nothing marked: the context is restored and no undo step is committed.
        if (marked == 0)
        {
            Cell = savedCell;
            Band = savedBand;
            return 0;
        }

        Commit(memento, paragraphs.Count);
        Cell = savedCell;
        Band = savedBand;
        Selection.Anchor = Clamp(savedSelection.Anchor);
        Selection.Active = Clamp(savedSelection.Active);
        return marked;
    }

    /// <summary>
    /// AutoMark from a concordance: every row is (text to find, index entry); an empty entry marks
    /// the found text itself. A hit counts only as a whole WORD (a letter or a digit on either side
    /// of it fails), and each row marks at most its first hit per paragraph. All stories touched
    /// are committed as one undo step.
    /// </summary>
    public int AutoMarkIndexEntries(IReadOnlyList<(string Find, string Entry)> rows)
    {
        // Rows whose text to find is blank are dropped. A blank entry falls back to the text to
        // find itself.
        var entries = rows.Where(r => r.Find.Trim().Length > 0)
                          .Select(r => (Find: r.Find.Trim(),
                                        Instruction: XeEntryInstruction(r.Entry.Trim().Length > 0
                                                                        ? r.Entry : r.Find)))
                          .ToList();
        if (entries.Count == 0) return 0;

        // Only body, header and note stories are searched, and empty ones are skipped.
        var stories = Document.Stories()
            .Where(st => st.Kind is StoryKind.Body or StoryKind.Header or StoryKind.Note
                         && st.Paragraphs.Count > 0)
            .ToList();
        // One memento per story is taken before any change. Index k pairs each memento with its
        // story.
        var mementos = stories.Select(st => BeginIn(st.Context, 0, st.Paragraphs.Count)).ToList();

        var savedSelection = Selection.Clone();
        int marked = 0;
        foreach (var story in stories)
            foreach (var paragraph in story.Paragraphs)
            {
                // Taken once, before any insertion. The field runs carry no text, so later rows'
                // offsets measured on this snapshot still line up.
                string text = paragraph.Text;
                bool touched = false;
                foreach (var (find, instruction) in entries)
                {
                    int at = FirstWholeWord(text, find);
                    if (at < 0) continue;

                    int end = at + find.Length;
                    paragraph.InsertRun(end, XeRun(instruction, paragraph.FormatAt(end).Clone()));
                    touched = true;
                    marked++;
                }
                // One touch however many rows marked here.
                if (touched) paragraph.Touch();
            }

        Selection.Anchor = Clamp(savedSelection.Anchor);
        Selection.Active = Clamp(savedSelection.Active);
        // With no marks, the mementos begun above are never committed.
        if (marked == 0) return 0;

        // Each story is committed as a child, then all of them as one composite, which makes a
        // single undo step.
        for (int k = 0; k < stories.Count; k++)
            CommitChild(mementos[k], stories[k].Paragraphs.Count);
        CommitComposite(mementos);
        return marked;
    }

    /// <summary>The first place <paramref name="find"/> occurs in <paramref name="text"/> as a whole word, -1 if none.</summary>
    private static int FirstWholeWord(string text, string find)
    {
        // Searching resumes one character on, so a rejected hit can still be followed by an
        // overlapping one. With "cat" in "concat cat", 3 is rejected and 7 is returned.
        for (int found = text.IndexOf(find, StringComparison.Ordinal); found >= 0;
             found = text.IndexOf(find, found + 1, StringComparison.Ordinal))
        {
            int end = found + find.Length;
            // Only letters and digits join words, so "cat" matches in "cat-like" and "cat_x".
            bool startWord = found == 0 || !char.IsLetterOrDigit(text[found - 1]);
            bool endWord = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (startWord && endWord) return found;
        }
        return -1;
    }

    /// <summary>
    /// A bare <c>XE</c> field for a concordance entry: its levels split on <c>:</c>, each trimmed,
    /// empty levels dropped, and a literal <c>"</c> written as a single quote.
    /// </summary>
    public static string XeEntryInstruction(string entry)
    {
        // Unlike XeInstruction, colons here separate levels and are never escaped. "Cats :
        // Siamese" gives XE "Cats:Siamese", and "A: :B" gives XE "A:B".
        var levels = entry.Split(':')
                          .Select(l => l.Trim().Replace("\"", "'"))
                          .Where(l => l.Length > 0);
        return "XE \"" + string.Join(":", levels) + "\"";
    }

    /// <summary>
    /// The concordance file, read ONE ROW PER TABLE ROW from its first table: cell 0 is the text to
    /// find, cell 1 (if any) the index entry. Rows whose first cell is empty are skipped.
    /// </summary>
    public static List<(string Find, string Entry)> ConcordanceRows(Document concordance)
    {
        var result = new List<(string, string)>();
        var table = concordance.Paragraphs.Select(p => p.TableBefore).FirstOrDefault(t => t != null);

        static string Words(TableCell g) =>
            string.Join(" ", g.Paragraphs.Select(p => p.Text)).Trim();

        if (table == null) return result;
        foreach (var row in table.Rows)
        {
            if (row.Cells.Count == 0) continue;
            string word = Words(row.Cells[0]);
            string entry = row.Cells.Count > 1 ? Words(row.Cells[1]) : "";
            if (word.Length > 0) result.Add((word, entry));
        }
        return result;
    }

    /// <summary>
    /// Insert Index: an <c>INDEX</c> field paragraph after the caret's paragraph (or in place of an
    /// empty one). More than one column puts the index in a continuous section of its own.
    /// </summary>
    public bool InsertIndex(int columns = 2, bool runIn = false, bool rightAlign = false, bool headings = true)
    {
        if (Cell != null || Band != null) return false;

        columns = Math.Clamp(columns, 1, 4);
        string instruction = "INDEX"
            + (headings ? " \\h \"A\"" : "")
            + (runIn ? " \\r" : "")
            + (columns > 1 ? $" \\c \"{columns}\"" : "")
            + (rightAlign ? " \\e \"\t\"" : "");

        var paragraphs = Document.Paragraphs;
        int caret = Selection.Active.Paragraph;
        var memento = Begin(0, paragraphs.Count, false, true);
        // The final section is saved because the section changed below may be the final one.
        memento.FinalBefore = Document.FinalSection.Clone();

        var index = new Paragraph { StyleId = "Normal", TocField = TocFieldSpec.Parse(instruction) };
        var current = paragraphs[caret];
        int at;
        // An empty paragraph is reused only when it carries no table, field or section end, since
        // replacing it would drop them.
        if (current.Length == 0 && current.TableBefore == null && current.TocField == null
            && current.SectionEnd == null)
        {
            paragraphs[caret] = index;
            at = caret;
        }
        else
        {
            paragraphs.Insert(caret + 1, index);
            at = caret + 1;
        }

        // The index never ends the document. A Normal paragraph follows it to hold the text and
        // section after it.
        if (at == paragraphs.Count - 1) paragraphs.Add(new Paragraph { StyleId = "Normal" });

        if (columns > 1)
        {
            var section = Document.SectionFor(at);
            // The paragraph before closes the original section with a copy of its properties, so
            // text before the index keeps its layout.
            if (at > 0 && paragraphs[at - 1].SectionEnd == null)
                paragraphs[at - 1].SectionEnd = section.Clone();

            var indexSection = section.Clone();
            indexSection.ColumnCount = columns;
            indexSection.Start = SectionStart.Continuous;
            // Emptied so column widths from the original section are not carried into the index.
            indexSection.ColumnWidths = new();
            index.SectionEnd = indexSection;
            // The section after the index also starts continuously, so returning from the columns
            // breaks no page.
            section.Start = SectionStart.Continuous;
        }

        index.Touch();
        Document.TouchFormat();
        SetCaret(EditContext.Body, new DocPosition(at, 0));
        Commit(memento, paragraphs.Count);
        memento.FinalAfter = Document.FinalSection.Clone();
        return true;
    }

    /// <summary>
    /// Copy: the selected paragraphs plus the document's styles, and a plain-text form in which
    /// each whole paragraph carries its list label, tab-separated.
    /// </summary>
    public ClipContent CopyClip()
    {
        var paragraphs = CopyParagraphs();
        var start = Selection.Start;
        var lines = new List<string>(paragraphs.Count);
        for (int k = 0; k < paragraphs.Count; k++)
        {
            string label = "";
            // A first paragraph that is only partly selected gets no list label.
            bool wholeParagraph = k > 0 || start.Offset == 0;
            // A trailing empty paragraph, where the selection ends at the start of the next one,
            // gets no label.
            bool trailingEmpty = k == paragraphs.Count - 1 && k > 0 && paragraphs[k].Length == 0;
            if (wholeParagraph && !trailingEmpty)
            {
                try
                {
                    label = Paginator.LabelOf(Document, Paragraphs, start.Paragraph + k);
                }
                catch
                {
                    label = "";
                }
            }
            lines.Add(label.Length > 0 ? label + "\t" + paragraphs[k].Text : paragraphs[k].Text);
        }

        string text = string.Join("\n", lines);
        // Two paragraphs "abc" and "" give "abc\n", which is trimmed to "abc".
        if (paragraphs.Count > 1 && text.EndsWith('\n')) text = text[..^1];

        return new ClipContent
        {
            Paragraphs = paragraphs,
            Styles = Document.Styles.Clone(),
            Origin = Document,
            Text = text,
        };
    }

    /// <summary>
    /// The paste option used without asking: source formatting within the same document,
    /// destination styles between documents, and the user's setting for other programs.
    /// </summary>
    public PasteOption? DefaultPasteOption(ClipContent clip)
    {
        if (clip.Origin == null)
            return FromOtherPrograms == PasteOption.UseDestinationStyles
                ? PasteOption.MergeFormatting
                : FromOtherPrograms;
        // Reference identity: another open copy of the same file counts as a different document.
        return ReferenceEquals(clip.Origin, Document)
            ? PasteOption.KeepSource
            : PasteOption.UseDestinationStyles;
    }

    public void PasteClip(ClipContent clip, PasteOption option)
    {
        if (option == PasteOption.TextOnly)
        {
            Paste(clip.Text);
            return;
        }

        // Cloned so the same clip can be pasted again unchanged.
        var paragraphs = clip.Paragraphs.Select(p => p.Clone()).ToList();
        bool sameDocument = ReferenceEquals(clip.Origin, Document);
        StyleSheet stylesBefore = null;
        switch (option)
        {
            case PasteOption.MergeFormatting:
                Merge(paragraphs, clip.Styles);
                break;
            case PasteOption.KeepSource:
                if (!sameDocument) Flatten(paragraphs, clip.Styles);
                break;
            case PasteOption.UseDestinationStyles:
                if (!sameDocument)
                {
                    stylesBefore = Document.Styles.Clone();
                    // An import that changed nothing records no style state.
                    if (!ImportStyles(paragraphs, clip.Styles)) stylesBefore = null;
                }
                break;
        }

        // Style snapshots are attached only when PasteParagraphs pushed a memento, never to an
        // earlier edit already on the stack.
        int depth = _undo.Count;
        PasteParagraphs(paragraphs);
        if (stylesBefore != null && _undo.Count > depth)
        {
            var memento = _undo.Peek();
            memento.StylesBefore = stylesBefore;
            memento.StylesAfter = Document.Styles.Clone();
            Document.TouchFormat();
        }
    }

    public PasteOption? PasteClip(ClipContent clip)
    {
        var option = DefaultPasteOption(clip);
        // Pasted untouched here. PasteClip would see a null origin as another document and flatten
        // the paragraphs against clip.Styles.
        if (option == PasteOption.KeepSource && clip.Origin == null)
            PasteParagraphs(clip.Paragraphs.Select(p => p.Clone()).ToList());
        else if (option is { } chosen)
            PasteClip(clip, chosen);
        return option;
    }

    /// <summary>Every paragraph, the ones inside a table before it first.</summary>
    private static IEnumerable<Paragraph> Every(List<Paragraph> paras)
        => paras.SelectMany(p => (p.TableBefore?.AllParagraphs() ?? Enumerable.Empty<Paragraph>()).Append(p));

    /// <summary>
    /// Keep Source Formatting from another document: each paragraph's style is resolved into direct
    /// formatting, and the paragraph then takes the Normal style.
    /// </summary>
    private void Flatten(List<Paragraph> paras, StyleSheet from)
    {
        foreach (var paragraph in Every(paras).ToList())
        {
            var format = from.ResolveParagraph(paragraph.StyleId).MergedWith(paragraph.Format);
            var resolved = format.Resolve();
            // Unset properties are filled from the resolved values, so Normal's values do not show
            // through once the style becomes Normal.
            format.Alignment ??= resolved.Alignment;
            format.SpaceBefore ??= resolved.SpaceBefore;
            format.SpaceAfter ??= resolved.SpaceAfter;
            format.LineSpacingRule ??= resolved.LineSpacingRule;
            format.LineSpacing ??= resolved.LineSpacing;
            format.LeftIndent ??= resolved.LeftIndent;
            format.RightIndent ??= resolved.RightIndent;
            format.FirstLineIndent ??= resolved.FirstLineIndent;

            var look = from.ResolveRun(paragraph.StyleId);
            RunFormat Whole(RunFormat own)
            {
                var whole = look.MergedWith(own);
                // The source's character style is dropped. Unset flags become false so the
                // destination's Normal cannot switch them on.
                whole.CharStyle = null;
                whole.Bold ??= false;
                whole.Italic ??= false;
                whole.Underline ??= false;
                whole.Strike ??= false;
                whole.SmallCaps ??= false;
                whole.AllCaps ??= false;
                return whole;
            }

            foreach (var run in paragraph.Runs)
                run.Format = Whole(run.Format);
            paragraph.MarkFormat = Whole(paragraph.MarkFormat);
            paragraph.StyleId = "Normal";
            paragraph.Format = format;
            paragraph.Normalize();
            paragraph.Touch();
        }
    }

    /// <summary>
    /// Merge Formatting: the pasted text takes the formatting at the destination, keeping only
    /// bold, italic, underline, super- and subscript, hyperlinks and list settings of its own.
    /// </summary>
    private void Merge(List<Paragraph> paras, StyleSheet from)
    {
        var target = Paragraphs[Selection.Start.Paragraph];
        var look = target.FormatAt(Selection.Start.Offset).Clone();
        foreach (var paragraph in Every(paras).ToList())
        {
            var source = from.ResolveParagraph(paragraph.StyleId).MergedWith(paragraph.Format);
            var sourceRun = from.ResolveRun(paragraph.StyleId);
            var format = target.Format.Clone();
            // List settings are taken only from bullet or numbered source paragraphs. Missing
            // indents become 0, not the target's.
            if (source.List is ListKind.Bullet or ListKind.Number)
            {
                format.List = source.List;
                format.ListLevel = source.ListLevel;
                format.ListBulletText = source.ListBulletText;
                format.ListNumberFormat = source.ListNumberFormat;
                format.ListBulletFont = source.ListBulletFont;
                format.ListBulletColor = source.ListBulletColor;
                format.ListBulletSize = source.ListBulletSize;
                format.ListId = source.ListId;
                format.ListLegal = source.ListLegal;
                format.ListTabStop = source.ListTabStop;
                format.LeftIndent = source.LeftIndent ?? 0;
                format.FirstLineIndent = source.FirstLineIndent ?? 0;
            }

            foreach (var run in paragraph.Runs)
            {
                var merged = sourceRun.MergedWith(run.Format);
                var kept = look.Clone();
                // Only a true value carries over. A source that is not bold never turns bold off
                // at the destination.
                if (merged.Bold == true) kept.Bold = true;
                if (merged.Italic == true) kept.Italic = true;
                if (merged.Underline == true)
                {
                    kept.Underline = true;
                    kept.UnderlineStyle = merged.UnderlineStyle;
                }
                if (merged.Vertical is VerticalPosition.Superscript or VerticalPosition.Subscript)
                    kept.Vertical = merged.Vertical;
                // The hyperlink comes from the run itself, not from its style.
                if (run.Format.Hyperlink is { } link) kept.Hyperlink = link;
                run.Format = kept;
            }

            paragraph.MarkFormat = look.Clone();
            paragraph.StyleId = target.StyleId;
            paragraph.Format = format;
            paragraph.Normalize();
            paragraph.Touch();
        }
    }

    /// <summary>
    /// Use Destination Styles: styles missing here are imported from the source; a character style
    /// both have keeps this document's look, with the run's own overrides laid on top.
    /// Returns whether the style sheet changed.
    /// </summary>
    private bool ImportStyles(List<Paragraph> paras, StyleSheet from)
    {
        bool changed = false;
        var all = Every(paras).ToList();
        // Character style names are matched without regard to case.
        var sourceLooks = new Dictionary<string, RunFormat>(StringComparer.OrdinalIgnoreCase);

        foreach (var paragraph in all)
        {
            ImportStyle(paragraph.StyleId, from, ref changed);
            foreach (var run in paragraph.Runs)
            {
                string charStyle = run.Format.CharStyle;
                if (charStyle == null) continue;
                if (!Document.Styles.Contains(charStyle))
                    ImportStyle(charStyle, from, ref changed);
                else if (!sourceLooks.ContainsKey(charStyle))
                    sourceLooks[charStyle] = from.CharLook(charStyle);
            }
        }

        foreach (var paragraph in all)
        {
            bool touched = false;
            foreach (var run in paragraph.Runs)
            {
                string charStyle = run.Format.CharStyle;
                if (charStyle == null || !sourceLooks.TryGetValue(charStyle, out var sourceLook)) continue;

                // Values equal to the source style's look are stripped, leaving the run's own
                // overrides. A source style of bold red and a run of bold red italic leaves
                // italic, laid on this document's look.
                var own = run.Format.WithoutValuesOf(sourceLook);
                own.CharStyle = null;
                var format = Document.Styles.CharLook(charStyle).MergedWith(own);
                format.CharStyle = charStyle;
                run.Format = format;
                touched = true;
            }
            if (touched)
            {
                paragraph.Normalize();
                paragraph.Touch();
            }
        }
        return changed;
    }
}
