using System.Globalization;
using System.Text;
using TorsaLio.Citations;
using TorsaLio.Model;

namespace TorsaLio.Layout;

/// <summary>
/// REF, PAGEREF and the other result fields that depend on pagination.
///
/// A cross-reference is two things in Word: a bookmark declaring a place and a REF / PAGEREF
/// elsewhere citing it. The places are found by a walk in document order recording where each
/// <see cref="BookmarkMark"/> start and end stands.
///
/// <see cref="Resolve"/> runs after pagination, whose page breaks are what PAGEREF reports, and
/// the result it writes back is an ordinary literal run so everything downstream reads it exactly
/// as it would any other text.
/// </summary>
public static partial class CrossReferences
{
    /// <summary>
    /// The English texts are also compared against old results, so errors written in English are
    /// still recognised.
    /// </summary>
    public const string RefMissingEnglish = "Error! Reference source not found.";
    public const string BookmarkMissingEnglish = "Error! Bookmark not defined.";
    public const string PropertyMissingEnglish = "Error! Unknown document property name.";

    // SEQ numbering is a whole-document count rather than a property of the field's own text, so
    // like CITATION it is computed for every field before the per-field loop writes results.
    //
    // These are per thread, not shared statics: two layouts running at the same time on different
    // threads must not clear or fill each other's tables.
    [ThreadStatic] private static Dictionary<FieldSpan, string>? _seq;
    [ThreadStatic] private static Dictionary<FieldSpan, string>? _citations;
    [ThreadStatic] private static Dictionary<FieldSpan, List<(string Text, string Styles)>>? _citationPieces;

    /// <summary>
    /// The picture a TIME field without a <c>\@</c> switch is formatted with.
    /// </summary>
    public const string DefaultTimePicture = "h:mm am/pm";

    /// <summary>
    /// Resolves every result field in the laid-out document. Returns true when any field text
    /// changed, which is the fixed point's signal to lay out again.
    /// </summary>
    public static bool Resolve(Document doc, DocumentLayout layout)
    {
        var starts = new Dictionary<string, Place>(StringComparer.OrdinalIgnoreCase);
        // The last END for a name; for starts the first one wins.
        var ends = new Dictionary<string, Place>(StringComparer.OrdinalIgnoreCase);
        // The stories are collected once, so all three walks see the same list in the same order.
        var stories = doc.Stories().ToList();
        foreach (var story in stories)
            for (var i = 0; i < story.Paragraphs.Count; i++)
                foreach (var mark in story.Paragraphs[i].BookmarkMarks)
                {
                    var place = new Place(story.Paragraphs, story.Context, story.Anchor,
                        new DocPosition(i, mark.Offset));
                    // Bookmark names match without regard to case. A later start of a name already
                    // seen is ignored.
                    if (mark.IsStart) { if (!starts.ContainsKey(mark.Name)) starts[mark.Name] = place; }
                    else ends[mark.Name] = place; // the last end wins
                }
        // One clock reading for every date and time field in the pass.
        var now = Clock();
        // Both tables are rebuilt from scratch on every pass, before any field is rewritten, so
        // numbering reflects the whole document as it stands.
        _seq = SeqResults(doc, stories);
        _citations = CitationResults(doc, stories);
        var changed = false;
        foreach (var story in stories)
            for (var i = 0; i < story.Paragraphs.Count; i++)
            {
                var para = story.Paragraphs[i];
                var charOffset = 0;
                // k is advanced inside the loop, because a field's whole extent is consumed at
                // once.
                for (var k = 0; k < para.Runs.Count; )
                {
                    var f = para.Runs[k].InField;
                    if (f is null || !FieldSpan.IsLive(f.Instruction))
                    {
                        charOffset += para.Runs[k].Length;
                        k++;
                        continue;
                    }
                    // The whole of this field's run extent, nested fields included.
                    var first = k;
                    var start = charOffset;
                    // Belongs follows parents, so the runs of fields nested inside this one are
                    // taken into its extent and skipped with it.
                    while (k < para.Runs.Count && Belongs(para.Runs[k], f))
                    {
                        charOffset += para.Runs[k].Length;
                        k++;
                    }

                    // A locked field, or one shown as its code, keeps the text it has.
                    if (f.Locked || para.Runs[first].IsFieldCode)
                        continue;

                    // A styled citation rendering is written piece by piece.
                    if (_citationPieces is not null && _citationPieces.TryGetValue(f, out var pcs))
                    {
                        // Rewritten only when it differs, since an unconditional rewrite would
                        // keep the document permanently dirty and every pagination would be
                        // counted as needing a relayout.
                        if (!SameStyled(para.Runs, first, k, pcs))
                        {
                            var consumed = RewriteStyled(para, first, k, f, pcs, start, charOffset - start);
                            // The run count and length changed, so both cursors move to just past
                            // the new pieces. The runs that follow are then read at their true
                            // offsets.
                            charOffset = start + pcs.Sum(x => x.Text.Length);
                            k = first + consumed;
                            changed = true;
                        }
                        f.LastResultWasError = false;
                        continue;
                    }

                    var oldText = TextOf(para.Runs, first, k);
                    var site = new Place(story.Paragraphs, story.Context, story.Anchor,
                        new DocPosition(i, start));
                    var (text, isError, ok) = Compute(doc, layout, f, para.Runs[first], site, starts, ends, now);
                    // A null text leaves the runs untouched. SEQ and CITATION fields missing from
                    // their tables take this path too.
                    if (text is null)
                    {
                        // Not one of the fields this pass answers
                        f.LastResultWasError = false;
                        continue;
                    }
                    // An error is bolded as the warning. Whether to clear the bold the next time
                    // is remembered on the field rather than read out of the run, because a run
                    // this code wrote and a run the user typed the same characters into look
                    // identical; LastResultWasError is what separates them.
                    var isErrorText = f.LastResultWasError || IsErrorText(oldText);
                    // When the result is an error, a rewrite is needed only if the run is not bold
                    // yet. When it is not an error, a rewrite is needed only if an earlier error
                    // left the run bold. Without this, every pass would rewrite an error that is
                    // already shown, or would never clear an old one.
                    var boldNow = isError
                        ? !para.Runs[first].Format.Bold.GetValueOrDefault()
                        : isErrorText && para.Runs[first].Format.Bold.GetValueOrDefault();
                    // A result flagged as superscript that is not yet superscript needs a rewrite.
                    var horizontalPage = ok
                        && para.Runs[first].Format.Vertical.GetValueOrDefault() != VerticalPosition.Superscript;
                    if (text != oldText || boldNow || horizontalPage)
                    {
                        var consumed = Rewrite(para, first, k, f, text, isError, isErrorText, ok,
                            start, charOffset - start);
                        // The cursors move past the rewritten result, so later fields' starts are
                        // measured in the rewritten paragraph.
                        charOffset = start + text.Length;
                        k = first + consumed;
                        changed = true;
                    }
                    // Remembered only after the comparison above.
                    f.LastResultWasError = isError;
                }
            }
        return changed;
    }

    private static bool Belongs(Run r, FieldSpan f)
    {
        for (var x = r.InField; x is not null; x = x.Parent)
            if (x == f) return true;
        return false;
    }

    /// <summary>
    /// Only text, tabs and line breaks contribute. Runs of any other kind add nothing to the
    /// compared text.
    /// </summary>
    private static string TextOf(List<Run> runs, int from, int to)
    {
        var sb = new StringBuilder();
        for (var i = from; i < to; i++)
        {
            var r = runs[i];
            switch (r.Kind)
            {
                case RunKind.Text: sb.Append(r.Text); break;
                case RunKind.Tab: sb.Append('\t'); break;
                case RunKind.LineBreak: sb.Append('\n'); break;
            }
        }
        return sb.ToString();
    }

    // Whether a field's present text is one of the error messages, in English or translated.
    private static bool IsErrorText(string s) =>
        s == RefMissingEnglish || s == BookmarkMissingEnglish || s == PropertyMissingEnglish
        || s == RefMissing || s == BookmarkMissing || s == PropertyMissing || s == StyleMissing;

    private static string RefMissing => L10n.L.T(RefMissingEnglish);
    private static string BookmarkMissing => L10n.L.T(BookmarkMissingEnglish);
    private static string PropertyMissing => L10n.L.T(PropertyMissingEnglish);

    private static (string? Text, bool IsError, bool Ok) Compute(Document doc, DocumentLayout layout,
        FieldSpan f, Run first, Place site, Dictionary<string, Place> starts, Dictionary<string, Place> ends, DateTime now)
    {
        var fi = FieldInstruction.Parse(f.Instruction);
        var name = fi.Arguments.Count > 0 ? fi.Arguments[0] : "";
        // The bookmark's end, when it stands in the same story as its start.
        DocPosition? EndOf(Place bm) =>
            ends.TryGetValue(name, out var e) && ReferenceEquals(e.List, bm.List) ? e.Pos : null;
        var lang = LanguageOf(doc, first);
        var tag = LanguageTagOf(doc, first);
        switch (fi.Name)
        {
            case "PAGEREF":
                if (!starts.TryGetValue(name, out var begin))
                    return (BookmarkMissing, true, false);
                var before = begin.CompareTo(site) < 0;
                // Pages are compared by index, not by label, so two pages that share a display
                // label still count as different.
                var samePage = PageAt(layout, begin) == PageAt(layout, site);
                var label = PageLabel(layout, begin);
                // \p: "above" / "below" on the same page, otherwise "on page N" in the
                // reference's language.
                if (fi.Has('p'))
                    return ((samePage ? Relative(lang, before) : string.Format(OnPage(lang), label)), false, false);
                return (label, false, false);

            case "NOTEREF":
                var anchorCallout =
                    starts.TryGetValue(name, out var begin2)
                        ? NoteMarkAt(begin2.List, begin2.Pos, EndOf(begin2) ?? begin2.Pos)
                        : null;
                if (anchorCallout is null)
                    return (BookmarkMissing, true, false);
                var beforeNote = begin2.CompareTo(site) < 0;
                // The third value requests superscript. Only \f sets it.
                return (fi.Has('p') ? anchorCallout + " " + Relative(lang, beforeNote) : anchorCallout, false,
                    fi.Has('f'));

            case "REF":
                if (!starts.TryGetValue(name, out var target))
                    return (RefMissing, true, false);
                var beforeRef = target.CompareTo(site) < 0;

                // \w, \r and \n report the bookmarked paragraph's list number instead of its text.
                if (fi.Has('n') || fi.Has('r') || fi.Has('w'))
                {
                    // Without \d the number parts are joined with nothing between them, so "2" and
                    // "1" read "21".
                    var d = fi.Value('d') ?? "";
                    var path = ListContext(doc, target.List, target.Pos.Paragraph);
                    string key;

                    // \w the whole number: every level the list carries.
                    if (fi.Has('w'))
                        key = string.Join(d, path.Select(t => t.Number));
                    else if (fi.Has('r'))
                    {
                        // \r drops the leading levels the reference shares with the target,
                        // keeping at least the target's own level.
                        var here = ReferenceEquals(site.List, target.List)
                            ? ListContext(doc, site.List, site.Pos.Paragraph)
                            : new List<(string Number, int Index)>();
                        int fork = 0;
                        // The loop stops one short of the path's end, so the target's own level is
                        // always kept. For example, path 2 / 1 / 3 cited from under the same
                        // level-0 paragraph with \d "." reads "1.3".
                        while (fork < path.Count - 1 && fork < here.Count && here[fork].Index == path[fork].Index)
                            fork++;
                        key = string.Join(d, path.Skip(fork).Select(t => t.Number));
                    }
                    else
                        key = path.Count > 0 ? path[^1].Number : "";

                    // No number: the bookmark's own text stands in.
                    if (key.Length == 0)
                        key = BookmarkText(target.List, target.Pos, EndOf(target));

                    return (ApplyCase((fi.Has('p') ? key + " " + Relative(lang, beforeRef) : key)
                        , fi.GeneralFormats()), false, false);

                }
                if (fi.Has('p'))
                    return (ApplyCase(Relative(lang, beforeRef), fi.GeneralFormats()), false, false);
                return (ApplyCase(BookmarkText(target.List, target.Pos, EndOf(target)), fi.GeneralFormats()), false, false);

            case "SEQ":
                if (_seq is null || !_seq.TryGetValue(f, out var seqText))
                    return (null, false, false);
                return (seqText, false, false);
            case "CITATION":
                if (_citations is null || !_citations.TryGetValue(f, out var citationText))
                    return (null, false, false);
                return (citationText, false, false);
            case "PAGE":
                return (ApplyCase(PageLabel(layout, site), fi.GeneralFormats()), false, false);
            case "DATE" or "TIME":
                return (FormatDate(now, fi.Value('@') ?? (fi.Name == "TIME" ? DefaultTimePicture : DefaultDatePicture(tag)), tag), false, false);
            case "STYLEREF":
                return StyleRef(doc, fi, site);
            case "AUTHOR":
                return (ApplyCase(doc.Info.Author, fi.GeneralFormats()), false, false);
            // FILENAME: the file name, or with \p the full path; an unsaved document is untitled.
            case "FILENAME":
            {
                var path = doc.FilePath ?? "";
                return (ApplyCase(path.Length == 0
                    ? L10n.L.T("Untitled")
                    : fi.Has('p') ? FullPath(path) : Path.GetFileName(path), fi.GeneralFormats()), false, false);
            }
            case "SUBJECT":
                return (ApplyCase(doc.Info.Subject, fi.GeneralFormats()), false, false);
            case "TITLE":
                return (ApplyCase(doc.Info.Title, fi.GeneralFormats()), false, false);
            case "COMMENTS":
                return (ApplyCase(doc.Info.Comments, fi.GeneralFormats()), false, false);
            case "KEYWORDS":
                return (ApplyCase(doc.Info.Keywords, fi.GeneralFormats()), false, false);
            case "NUMPAGES":
                return (layout.Pages.Count.ToString(CultureInfo.InvariantCulture), false, false);
            case "SECTIONPAGES":
            {
                var page = PageAt(layout, site);
                // A page outside the layout gives section -1, and the count then includes only
                // pages whose section index is -1.
                var section = page >= 0 && page < layout.Pages.Count ? layout.Pages[page].SectionIndex : -1;
                var inSection = layout.Pages.Count(pg => pg.SectionIndex == section);
                return (inSection.ToString(CultureInfo.InvariantCulture), false, false);
            }
            case "DOCPROPERTY":
            {
                // A property that is not set reads as missing.
                var prop = DocumentProperty(doc, name);
                // An unset built-in property and an unknown custom name both produce the bold
                // error.
                if (prop is null) return (PropertyMissing, true, false);
                return (ApplyCase(prop, fi.GeneralFormats()), false, false);
            }
            default:
                return (null, false, false);
        }
    }

    // ------------------------------------------------------------------
    // SEQ numbering
    //
    // A sequence field counts its own occurrences in document order. \r N puts the counter to N,
    // \c repeats the last number without advancing, \h hides the result and \s N restarts the
    // count after a heading of outline level N or above. Two fields of the same name in one
    // document keep one counter between them, which is how a caption list and the table it
    // captions both carry "Table 1".
    //
    // Only body paragraphs with an outline level count as headings.
    // ------------------------------------------------------------------

    /// <summary>The offset just past the result of the first field in <paramref name="p"/> that
    /// carries the SEQ label <paramref name="label"/>, itself or through a live ancestor; null
    /// when there is none.</summary>
    public static int? SeqEnd(Paragraph p, string label)
    {
        // The first field whose label matches is kept. The end grows while later runs belong to
        // it, and the scan stops at the first run after it.
        var start = 0; var match = (FieldSpan?)null; int? end = null;
        foreach (var r in p.Runs)
        {
            if (match is null && r.InField is { } f && SeqLabel(f) is { } l && string.Equals(l, label, StringComparison.OrdinalIgnoreCase))
                match = f;
            start += r.Length;
            if (match is not null && Belongs(r, match)) end = start;
            else if (match is not null && end is not null) break;
        }
        return end;
    }

    /// <summary>A sequence field's label, from itself or a live ancestor.</summary>
    private static string? SeqLabel(FieldSpan f)
    {
        for (var x = f; x is not null; x = x.Parent)
        {
            // The nearest SEQ ancestor with an argument supplies the label.
            var fi = FieldInstruction.Parse(x.Instruction);
            if (fi.Name == "SEQ" && fi.Arguments.Count > 0) return fi.Arguments[0];
        }
        return null;
    }

    /// <summary>
    /// Every <c>SEQ</c> field's result, in document order, with headings interleaved so that a
    /// <c>\s</c> reset sees the boundaries that precede each field.
    /// </summary>
    private static Dictionary<FieldSpan, string> SeqResults(Document doc, List<Story> stories)
    {
        var fields = new List<(Place At, int OutlineLevel, FieldSpan? Field, FieldInstruction? Fi)>();
        foreach (var story in stories)
            for (var i = 0; i < story.Paragraphs.Count; i++)
            {
                var paragraph = story.Paragraphs[i];
                // Only the body's outline drives \s.
                if (story.Context.IsBody)
                {
                    // Headings come only from body paragraphs whose style has an outline level
                    // above 0.
                    var level = doc.Styles.OutlineLevel(paragraph.StyleId);
                    if (level > 0)
                        fields.Add((new Place(story.Paragraphs, story.Context, story.Anchor, new DocPosition(i, -1)),
                            level, null, null));
                }
                var at = 0;
                FieldSpan? last = null;
                foreach (var r in paragraph.Runs)
                {
                    // Consecutive runs of one field add it only once. Runs showing the field code
                    // are never counted.
                    if (r.InField is { } f && !ReferenceEquals(f, last) && !r.IsFieldCode)
                    {
                        last = f;
                        var fi = FieldInstruction.Parse(f.Instruction);
                        if (fi.Name == "SEQ" && fi.Arguments.Count > 0)
                            fields.Add((new Place(story.Paragraphs, story.Context, story.Anchor, new DocPosition(i, at)),
                                0, f, fi));
                    }
                    at += r.Length;
                }
            }

        // The sort is stable, and the original index breaks ties, so entries at the same place
        // keep the order they were collected in.
        var ordered = fields.Select((e, n) => (e, n))
            .OrderBy(t => t.e.At, Comparer<Place>.Create((a, b) => a.CompareTo(b)))
            .ThenBy(t => t.n).Select(t => t.e).ToList();
        var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var lastPage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Slots 1..10 hold heading counts per outline level, with deeper levels clamped into slot
        // 10. Slot 0 stays unused because only levels above 0 are recorded.
        var boundaries = new int[11];
        // Keys are compared by reference, so two fields with equal content keep separate results.
        var result = new Dictionary<FieldSpan, string>(ReferenceEqualityComparer.Instance);
        foreach (var (_, level, f, fi) in ordered)
        {
            if (f is null) { boundaries[Math.Min(level, 10)]++; continue; }
            var label = fi!.Arguments[0];
            var next = counters.TryGetValue(label, out var n) ? n : 0;

            // \s N: the count restarts when the number of headings at level N or above has
            // changed since this label's previous field.
            var reset = fi.Value('s');
            // \s N sums the heading counts at levels 1..N and restarts when that sum differs from
            // the one recorded at this label's previous \s field. A label's first \s field always
            // restarts, because nothing is recorded yet, so it shows 1.
            if (reset is not null && int.TryParse(reset, out var depth) && depth > 0)
            {
                var last = 0;
                for (var at = 1; at <= Math.Min(depth, 10); at++) last += boundaries[at];
                if (!lastPage.TryGetValue(label, out var seen) || seen != last) next = 0;
                lastPage[label] = last;
            }

            // \r takes precedence over \c, and the counter keeps the \r value. For example, \r 5
            // shows 5, and the next plain field of that label shows 6.
            if (fi.Value('r') is { } start && int.TryParse(start, out var newStart)) next = newStart;
            else if (!fi.Has('c')) next++;
            counters[label] = next;

            // The field's own number format switch.
            var nf = NumberFormat.Decimal;
            foreach (var g in fi.GeneralFormats())
                if (g == "ALPHABETIC") nf = NumberFormat.UpperLetter;
                else if (g == "alphabetic") nf = NumberFormat.LowerLetter;
                else if (g == "ROMAN") nf = NumberFormat.UpperRoman;
                else if (g == "roman") nf = NumberFormat.LowerRoman;
            // With \h the result is empty, yet the counter still advances. A negative \r value
            // shows as 0.
            result[f] = fi.Has('h') ? "" : PageNumbers.Format(Math.Max(0, next), nf);
        }
        return result;
    }

    // ------------------------------------------------------------------
    // STYLEREF
    //
    // Finds the nearest paragraph of the named style: scanning backwards from the reference,
    // then forwards if there is nothing before it. The argument is either an outline level or a
    // style's name, id or display name.
    // ------------------------------------------------------------------

    private static (string? Text, bool IsError, bool Ok) StyleRef(Document doc, FieldInstruction fi, Place site)
    {
        // Header and footer bands are resolved per page by StyleRefOnPage.
        if (site.Context.Band is not null || fi.Arguments.Count == 0)
            return (null, false, false);
        var paragraphs = doc.Paragraphs;
        // A note or other non-body story searches from its anchor paragraph, and a negative anchor
        // from paragraph 0. The search includes the starting paragraph itself before looking back.
        var at = site.Context.IsBody ? site.Pos.Paragraph : Math.Max(0, site.Anchor);

        var index = -1;
        // The start is clamped, so an index past the end begins the search at the last paragraph.
        for (var i = Math.Min(at, paragraphs.Count - 1); i >= 0; i--)
            if (StyleRefMatches(doc, fi, paragraphs[i])) { index = i; break; }
        if (index < 0)
            for (var i = at + 1; i < paragraphs.Count; i++)
                if (StyleRefMatches(doc, fi, paragraphs[i])) { index = i; break; }

        if (index < 0)
            return (StyleMissing, true, false);
        return (StyleRefResult(doc, fi, index), false, false);
    }

    /// <summary>The <c>STYLEREF</c> result for a page holding paragraphs <paramref name="first"/>..<paramref name="last"/>:
    /// the first matching paragraph on the page, or with <c>\l</c> the last; when the page has
    /// none, the nearest one before it, then after it.</summary>
    public static string? StyleRefOnPage(Document doc, FieldSpan f, int first, int last)
    {
        var fi = FieldInstruction.Parse(f.Instruction);
        if (fi.Name != "STYLEREF" || fi.Arguments.Count == 0) return null;
        var paragraphs = doc.Paragraphs;
        var index = -1;
        var a = Math.Max(0, first);
        var b = Math.Min(last, paragraphs.Count - 1);
        if (fi.Has('l'))
        {
            for (var i = b; i >= a; i--)
                if (StyleRefMatches(doc, fi, paragraphs[i])) { index = i; break; }
        }
        else
        {
            for (var i = a; i <= b; i++)
                if (StyleRefMatches(doc, fi, paragraphs[i])) { index = i; break; }
        }

        // The page holds no paragraph of that style: search backwards from the page, then
        // forwards.
        if (index < 0)
        {
            // The search before the page starts just above its first paragraph, so the page's own
            // paragraphs are not checked twice.
            for (var i = Math.Min(first - 1, paragraphs.Count - 1); i >= 0; i--)
                if (StyleRefMatches(doc, fi, paragraphs[i])) { index = i; break; }
            if (index < 0)
                for (var i = Math.Max(0, last + 1); i < paragraphs.Count; i++)
                    if (StyleRefMatches(doc, fi, paragraphs[i])) { index = i; break; }
        }

        return index < 0 ? StyleMissing : StyleRefResult(doc, fi, index);
    }

    private static bool StyleRefMatches(Document doc, FieldInstruction fi, Paragraph p)
    {
        var want = fi.Arguments[0];
        // An argument that parses as a number is always taken as an outline level, never as a
        // style name.
        if (int.TryParse(want, out var level))
            return doc.Styles.OutlineLevel(p.StyleId) == level;
        var style = doc.Styles.Get(p.StyleId);
        return style is not null && (
            string.Equals(style.Name, want, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(style.Id, want, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(StyleNames.Display(style.Name), want, StringComparison.OrdinalIgnoreCase));
    }

    private static string StyleRefResult(Document doc, FieldInstruction fi, int hit)
    {
        // The number switches report the paragraph's list label, "0" when it has none
        if (fi.Has('s') || fi.Has('n') || fi.Has('w') || fi.Has('r'))
        {
            // Trailing punctuation of the label is dropped: a paragraph numbered "90." reads "90".
            var number = Paginator.LabelOf(doc, hit).Trim().TrimEnd('.', ')', ':', ' ');
            // A matching paragraph with no list label reads "0" rather than an empty string.
            return number.Length > 0 ? number : "0";
        }
        return ApplyCase(doc.Paragraphs[hit].Text.Trim(), fi.GeneralFormats());
    }

    private static string StyleMissing => L10n.L.T("Error! No text of specified style in document.");

    /// <summary>The full path of <paramref name="path"/>, or the path itself when it cannot be
    /// resolved.</summary>
    private static string FullPath(string path)
    {
        // GetFullPath throws on malformed paths. The stored path is shown instead.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    public static string? DocumentProperty(Document doc, string name)
    {
        // Built-in names match without regard to case. Custom names use the original spelling and
        // the custom table's own comparer.
        switch (name.ToUpperInvariant())
        {
            case "TITLE": return doc.Info.Title;
            case "AUTHOR": return doc.Info.Author;
            case "SUBJECT": return doc.Info.Subject;
            case "KEYWORDS": return doc.Info.Keywords;
            case "COMMENTS": return doc.Info.Comments;
            case "CATEGORY": return doc.Info.Category;
            case "COMPANY": return doc.Info.Company;
            case "MANAGER": return doc.Info.Manager;
            default:
                return doc.Info.Custom.TryGetValue(name, out var v) ? v : null;
        }
    }

    /// <summary>The number path of a numbered paragraph: its own label and those of the nearest
    /// preceding paragraphs at each higher level of the same list, outermost first.</summary>
    public static List<(string Number, int Index)> ListContext(Document doc, int index)
    {
        return ListContext(doc, doc.Paragraphs, index);
    }

    public static List<(string Number, int Index)> ListContext(Document doc, List<Paragraph> paras, int index)
    {
        var path = new List<(string Number, int Index)>();
        if (index < 0 || index >= paras.Count)
            return path;
        var r = doc.ResolvedParagraphFormat(paras[index]).Resolve();
        if (r.List != ListKind.Number)
            return path;

        // Trailing dots and spaces are cut, so "1.2." becomes "1.2".
        var p = Paginator.LabelOf(doc, paras, index).TrimEnd('.', ' ');
        path.Add((p, index));

        for (var level = r.ListLevel - 1; level >= 0; level--)
        {
            var ancestor = -1;
            for (var i = index - 1; i >= 0; i--)
            {
                var ar = doc.ResolvedParagraphFormat(paras[i]).Resolve();
                if (ar.List == ListKind.Number && Equals(ar.ListId, r.ListId) && ar.ListLevel == level)
                {
                    ancestor = i;
                    break;
                }
                // A closer paragraph of the same list at a shallower level ends the search. An
                // ancestor is never taken from an earlier branch of the list.
                if (ar.List == ListKind.Number && Equals(ar.ListId, r.ListId) && ar.ListLevel < level)
                    break;
            }

            if (ancestor < 0)
                break;

            var an = Paginator.LabelOf(doc, paras, ancestor).TrimEnd('.', ' ');
            // A paragraph whose label already begins with the ancestor's (as "1.2" does with
            // "1") carries the whole number itself.
            if (path[0].Number.StartsWith(an, StringComparison.Ordinal)
                && an.Length > 0 && path[0].Number.Length > an.Length
                && !char.IsLetterOrDigit(path[0].Number[an.Length]))
                break;

            path.Insert(0, (an, ancestor));
        }
        return path;
    }

    /// <summary>The page a place falls on: its line's page, falling back to its paragraph's or
    /// its story's anchor's page.</summary>
    private static int PageAt(DocumentLayout layout, Place pl)
    {
        var line = layout.LineAt(pl.Context, pl.Pos);
        if (line is not null) return layout.PageOf(line);
        // An empty paragraph or band has no line, but still displays at an anchor position
        if (pl.Context.IsBody) return layout.PageOfParagraph(pl.Pos.Paragraph);
        // A non-body place with no anchor falls on page 0.
        return pl.Anchor < 0 ? 0 : layout.PageOfParagraph(pl.Anchor);
    }

    private static string PageLabel(DocumentLayout layout, Place pl)
    {
        var page = PageAt(layout, pl);
        // A page index outside the layout gives an empty label.
        return page >= 0 && page < layout.Pages.Count ? layout.Pages[page].DisplayLabel : "";
    }

    /// <summary>The text a REF shows: the bookmark's own text, paragraph breaks as line feeds.
    /// Without a usable end it runs to the end of the start paragraph.</summary>
    private static string BookmarkText(List<Paragraph> paras, DocPosition start, DocPosition? end)
    {
        var sb = new StringBuilder();
        // The end is used only when it lies at or after the start paragraph and inside the list.
        // Otherwise the text runs to the end of the start paragraph.
        var last = end is { } e && e.Paragraph >= start.Paragraph && e.Paragraph < paras.Count
            ? e.Paragraph : start.Paragraph;
        for (var p = start.Paragraph; p <= last && p < paras.Count; p++)
        {
            var para = paras[p];
            var from = p == start.Paragraph ? start.Offset : 0;
            // An end's offset applies only in the end's own paragraph. Every earlier paragraph is
            // taken whole.
            var until = p == last && end is { } x && x.Paragraph == p ? x.Offset : para.Length;
            if (p > start.Paragraph)
                sb.Append('\n');
            var at = 0;
            foreach (var r in para.Runs)
            {
                var from2 = Math.Max(from, at);
                var until2 = Math.Min(until, at + r.Length);
                if (until2 > from2)
                    switch (r.Kind)
                    {
                        case RunKind.Text: sb.Append(r.Text, from2 - at, until2 - from2); break;
                        case RunKind.Tab: sb.Append('\t'); break;
                        case RunKind.LineBreak: sb.Append('\n'); break;
                    }
                at += r.Length;
            }
        }
        return sb.ToString();
    }

    /// <summary>The callout of the first footnote whose reference falls in the bookmark's range.
    /// A reference at the very start of the range still counts.</summary>
    private static string? NoteMarkAt(List<Paragraph> paras, DocPosition start, DocPosition end)
    {
        for (var p = start.Paragraph; p <= Math.Min(end.Paragraph, paras.Count - 1); p++)
        {
            var para = paras[p];
            var from = p == start.Paragraph ? start.Offset : 0;
            var until = p == end.Paragraph ? end.Offset : para.Length;
            var at = 0;
            foreach (var r in para.Runs)
            {
                // The Math.Max widens an empty range (start == end) to one character, so a
                // reference sitting exactly at a collapsed bookmark is still found.
                if (r.Kind == RunKind.FootnoteRef && r.Note is { } fn && at >= from && at < Math.Max(until, from + 1))
                    return fn.Mark.Length > 0 ? fn.Mark : null;
                at += r.Length;
            }
        }
        return null;
    }

    private static string LanguageTagOf(Document doc, Run first)
    {
        var tag = first.Format.Language;
        // An empty language on the run counts as unset.
        return (tag is not null && tag.Length > 0) ? tag : doc.Info.Language;
    }

    /// <summary>The language a field's phrases go into: the primary subtag of the run's own
    /// language, falling back to the document's.</summary>
    private static string LanguageOf(Document doc, Run first)
    {
        var tag = LanguageTagOf(doc, first);
        var cut = tag.IndexOf('-');
        // For example, "en-GB" gives "en".
        return (cut > 0 ? tag[..cut] : tag).ToLowerInvariant();
    }

    /// <summary>The word for a target above or below the reference.</summary>
    public static string Relative(string lang, bool above) => lang switch
    {
        "de" => above ? "oben" : "unten",
        "fr" => above ? "ci-dessus" : "ci-dessous",
        "es" => above ? "más atrás" : "más adelante",
        _ => above ? "above" : "below",
    };

    /// <summary>The phrase a PAGEREF with \p carries when the page differs.</summary>
    public static string OnPage(string lang) => lang switch
    {
        "de" => "Seite {0}",
        "fr" => "en page {0}",
        "es" => "en la página {0}",
        _ => "on page {0}",
    };

    /// <summary>
    /// The general text-case switches, applied in order: <c>Upper</c> turns every character
    /// upper-case, <c>Lower</c> every one lower-case, <c>FirstCap</c> upper-cases the first letter
    /// of the text and <c>Caps</c> the first letter of each word, lower-casing the rest.
    /// </summary>
    public static string ApplyCase(string text, IEnumerable<string> formats)
    {
        foreach (var format in formats)
        {
            // Switch names match without regard to case, and unknown names are ignored. Case
            // changes use the invariant culture, whatever the document's language.
            switch (format.ToUpperInvariant())
            {
                case "UPPER":
                    text = text.ToUpperInvariant();
                    break;
                case "LOWER":
                    text = text.ToLowerInvariant();
                    break;
                case "FIRSTCAP":
                    text = CapFirst(text, false);
                    break;
                case "CAPS":
                {
                    var sb = new StringBuilder(text.Length);
                    var wordStart = 0;
                    // The loop runs one step past the end so the last word is flushed. Each
                    // whitespace character is copied through unchanged.
                    for (var i = 0; i <= text.Length; i++)
                    {
                        if (i == text.Length || char.IsWhiteSpace(text[i]))
                        {
                            sb.Append(CapFirst(text.Substring(wordStart, i - wordStart), true));
                            if (i < text.Length) sb.Append(text[i]);
                            wordStart = i + 1;
                        }
                    }
                    text = sb.ToString();
                    break;
                }
            }
        }
        return text;
    }

    private static string CapFirst(string word, bool lowerRest)
    {
        var i = 0;
        while (i < word.Length && !char.IsLetter(word[i])) i++;
        // A word with no letters is returned as it is. For example, "(abc" becomes "(Abc", because
        // leading non-letters are skipped.
        if (i == word.Length) return word;
        var rest = word[(i + 1)..];
        return string.Concat(word[..i], char.ToUpperInvariant(word[i]).ToString(), lowerRest ? rest.ToLowerInvariant() : rest);
    }

    /// <summary>
    /// The empty AM and PM designators in the German, French and Spanish tables make an am/pm token
    /// print nothing in those languages.
    /// </summary>
    private static readonly Dictionary<string, Names> Tables = new(StringComparer.Ordinal)
    {
        ["en"] = new(
            new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" },
            new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" },
            new[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" },
            new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" }, "AM", "PM"),
        ["de"] = new(
            new[] { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag" },
            new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" },
            new[] { "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" },
            new[] { "Jan", "Feb", "Mrz", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez" }, "", ""),
        ["fr"] = new(
            new[] { "dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi" },
            new[] { "dim.", "lun.", "mar.", "mer.", "jeu.", "ven.", "sam." },
            new[] { "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre" },
            new[] { "janv.", "févr.", "mars", "avr.", "mai", "juin", "juil.", "août", "sept.", "oct.", "nov.", "déc." }, "", ""),
        ["es"] = new(
            new[] { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" },
            new[] { "do.", "lu.", "ma.", "mi.", "ju.", "vi.", "sá." },
            new[] { "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre" },
            new[] { "ene.", "feb.", "mar.", "abr.", "may.", "jun.", "jul.", "ago.", "sep.", "oct.", "nov.", "dic." }, "", ""),
    };

    private sealed record Names(string[] Days, string[] DaysShort, string[] Months, string[] MonthsShort,
        string Am, string Pm);

    /// <summary>The clock date and time fields read; replaceable so results are repeatable.</summary>
    public static Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    /// <summary>
    /// Word's date-format mini-language:
    /// <c>d</c> day of month, <c>M</c> month, <c>y</c> year, <c>H</c>/<c>h</c> hours (23- or
    /// 12-), <c>m</c>/<c>s</c> minutes and seconds, <c>AM/PM</c>, and quoted literals; a token's
    /// own repetition is its width (<c>dddd</c> = long day name). Day and month names follow
    /// <paramref name="langTag"/>. Unrecognised characters are literal.
    /// </summary>
    public static string FormatDate(DateTime dt, string picture, string langTag)
    {
        var names = NamesFor(langTag);
        var lang = Lang(langTag);
        var sb = new StringBuilder();
        var literal = false;

        for (var i = 0; i < picture.Length;)
        {
            var c = picture[i];
            // A quote toggles literal mode and is not itself printed. An unmatched quote makes the
            // rest of the picture literal.
            if (c == '\'')
            {
                literal = !literal;
                i++;
                continue;
            }
            if (literal)
            {
                sb.Append(c);
                i++;
                continue;
            }
            // A backslash prints the next character as it is. A trailing backslash falls through
            // and is printed itself.
            if (c == '\\' && i + 1 < picture.Length)
            {
                sb.Append(picture[i + 1]);
                i += 2;
                continue;
            }

            // Only all-lower "am/pm", all-upper "AM/PM" and "a/p" are recognised. Any other
            // spelling prints letter by letter.
            if (Starts(picture, i, "am/pm") || Starts(picture, i, "AM/PM") || Starts(picture, i, "a/p"))
            {
                // A slash in second place marks the three-character "a/p". That form still prints
                // the full designator.
                var slash = picture[i + 1] == '/';
                sb.Append(dt.Hour < 12 ? names.Am : names.Pm);
                i += slash ? 3 : 5;
                continue;
            }

            if ("dMyhHms".IndexOf(c) >= 0)
            {
                // n counts the repeated letter. Runs longer than four behave as four for d and M.
                var n = 1;
                while (i + n < picture.Length && picture[i + n] == c) n++;
                switch (c)
                {
            case 'd':
                // French writes the first of the month as "1er" before a full month name
                if (n == 1) sb.Append(lang == "fr" && dt.Day == 1 && FollowedByFullMonth(picture, i + n) ? "1er" : dt.Day.ToString(CultureInfo.InvariantCulture));      // "d"
                        else if (n == 2) sb.Append(dt.Day.ToString("00", CultureInfo.InvariantCulture)); // "dd"
                        else if (n == 3) sb.Append(names.DaysShort[(int)dt.DayOfWeek]);           // "ddd"
                        else sb.Append(names.Days[(int)dt.DayOfWeek]);                            // "dddd"
                        break;
                    case 'M':
                        if (n == 1) sb.Append(dt.Month.ToString(CultureInfo.InvariantCulture));
                        else if (n == 2) sb.Append(dt.Month.ToString("00", CultureInfo.InvariantCulture));
                        else if (n == 3) sb.Append(names.MonthsShort[dt.Month - 1]);
                        else sb.Append(names.Months[dt.Month - 1]);
                        break;
                    case 'y':
                        // y and yy give two digits, so a year ending in 05 shows "05". Three or
                        // more y's give the full year.
                        if (n <= 2) sb.Append((dt.Year % 100).ToString("00", CultureInfo.InvariantCulture));
                        else sb.Append(dt.Year.ToString(CultureInfo.InvariantCulture));
                        break;
                    case 'h':
                        {
                            var h = dt.Hour % 12;
                            // Hours 0 and 12 both show as 12.
                            if (h == 0) h = 12;
                            sb.Append(n == 1 ? h.ToString(CultureInfo.InvariantCulture) : h.ToString("00", CultureInfo.InvariantCulture));
                            break;
                        }
                    case 'H':
                        sb.Append(n == 1 ? dt.Hour.ToString(CultureInfo.InvariantCulture) : dt.Hour.ToString("00", CultureInfo.InvariantCulture));
                        break;
                    case 'm':
                        sb.Append(n == 1 ? dt.Minute.ToString(CultureInfo.InvariantCulture) : dt.Minute.ToString("00", CultureInfo.InvariantCulture));
                        break;
                    case 's':
                        sb.Append(n == 1 ? dt.Second.ToString(CultureInfo.InvariantCulture) : dt.Second.ToString("00", CultureInfo.InvariantCulture));
                        break;
                }
                i += n;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    private static bool FollowedByFullMonth(string picture, int at)
    {
        // spaces between the day and the month ("d MMMM")
        while (at < picture.Length && picture[at] == ' ') at++;
        var n = 0;
        while (at + n < picture.Length && picture[at + n] == 'M') n++;
        // Exactly four M's are needed. "d MMMMM" does not produce "1er".
        return n == 4;
    }

    /// <summary>The date picture a DATE field without a <c>\@</c> switch uses for a BCP-47
    /// language tag.</summary>
    public static string DefaultDatePicture(string langTag)
    {
        switch (Lang(langTag))
        {
            case "en":
                // Only "en-US" and bare "en" use month-first order. Every other English tag gets
                // day-first.
                return langTag.Equals("en-US", StringComparison.OrdinalIgnoreCase) || langTag.Equals("en", StringComparison.OrdinalIgnoreCase)
                    ? "M/d/yyyy"
                    : "dd/MM/yyyy";
            case "de":
                return "dd.MM.yyyy";
            case "fr" or "es":
                return "dd/MM/yyyy";
        }
        try
        {
            // An unknown tag throws and falls back to month-first. A .NET short date pattern is
            // read with this formatter's own letters.
            var c = CultureInfo.GetCultureInfo(langTag);
            if (!c.Equals(CultureInfo.InvariantCulture) && c.DateTimeFormat.ShortDatePattern.Length > 0)
                return c.DateTimeFormat.ShortDatePattern;
        }
        catch
        {
        }
        return "M/d/yyyy";
    }

    private static string Lang(string tag)
    {
        var cut = tag.IndexOf('-');
        return (cut > 0 ? tag[..cut] : tag).ToLowerInvariant();
    }

    /// <summary>Day and month names for a BCP-47 language tag.</summary>
    private static Names NamesFor(string langTag)
    {
        if (Tables.TryGetValue(Lang(langTag), out var named))
            return named;
        try
        {
            var ci = CultureInfo.GetCultureInfo(langTag);
            // A culture that reports English day names falls back to the English table.
            if (!ci.Equals(CultureInfo.InvariantCulture) && ci.DateTimeFormat.DayNames[0] != "Sunday")
            {
                var dti = ci.DateTimeFormat;
                return new Names(dti.DayNames, dti.AbbreviatedDayNames,
                    dti.MonthNames.Take(12).ToArray(), dti.AbbreviatedMonthNames.Take(12).ToArray(),
                    dti.AMDesignator, dti.PMDesignator);
            }
        }
        catch
        {
        }
        return Tables["en"];
    }

    private static bool Starts(string s, int at, string what) =>
        at + what.Length <= s.Length && string.CompareOrdinal(s, at, what, 0, what.Length) == 0;

    // ------------------------------------------------------------------
    // Writing the results back
    // ------------------------------------------------------------------

    /// <summary>Whether the runs of one field hold the same styled pieces in the same order — the
    /// fixed point's way of leaving an unchanged rendering alone. Adjacent same-styled fragments
    /// are merged on both sides before they are compared.</summary>
    private static bool SameStyled(List<Run> runs, int from, int to, List<(string Text, string Styles)> pcs)
    {
        (bool Italic, bool Bold, bool Caps, bool Underline, VerticalPosition Vertical) Look(RunFormat rf) =>
            (rf.Italic == true, rf.Bold == true, rf.SmallCaps == true, rf.Underline == true, rf.Vertical.GetValueOrDefault());

        // Empty fragments are dropped and neighbours with the same look are joined, so a rendering
        // split differently into runs still compares equal.
        List<(string Text, (bool, bool, bool, bool, VerticalPosition V) F)> Merge(
            IEnumerable<(string Text, (bool, bool, bool, bool, VerticalPosition) F)> xs)
        {
            var o = new List<(string, (bool, bool, bool, bool, VerticalPosition))>();
            foreach (var (text, f) in xs)
            {
                if (text.Length == 0) continue;
                if (o.Count > 0 && o[^1].Item2 == f) o[^1] = (o[^1].Item1 + text, f);
                else o.Add((text, f));
            }
            return o;
        }

        var asBuilt = Merge(pcs.Select(x => (x.Text,
            Look(Citations.CitationFields.ApplyPiece(new RunFormat(), x.Styles)))));

        var actual = new List<(string, (bool, bool, bool, bool, VerticalPosition))>();
        for (var k = from; k < to; k++)
        {
            // A non-text run inside the extent always counts as a difference, which forces a
            // rewrite.
            if (runs[k].Kind != RunKind.Text) return false;
            actual.Add((runs[k].Text, Look(runs[k].Format)));
        }
        return asBuilt.SequenceEqual(Merge(actual));
    }

    /// <summary>One run per piece, each carrying the field's own character formatting with the
    /// piece's added onto it.</summary>
    private static int RewriteStyled(Paragraph p, int startK, int endK, FieldSpan f,
        List<(string Text, string Styles)> pcs, int startOff, int oldLength)
    {
        // The format is read before the runs are removed. Every piece is applied to its own clone
        // of it.
        var basis = p.Runs[startK].Format;
        p.Runs.RemoveRange(startK, endK - startK);

        var k = startK;
        var newLength = 0;
        foreach (var (text, styles) in pcs)
        {
            if (text.Length == 0) continue;
            var run = Run.OfText(text, Citations.CitationFields.ApplyPiece(basis.Clone(), styles));
            run.InField = f;
            p.Runs.Insert(k++, run);
            newLength += text.Length;
        }
        // Even an empty rendering keeps one empty run tagged with the field, so the field keeps a
        // place in the paragraph.
        if (k == startK)
        {
            var run = Run.OfText("", basis.Clone());
            run.InField = f;
            p.Runs.Insert(k++, run);
        }
        f.EmptyResult = newLength == 0;

        // Offsets past the old result shift by the change in length. Offsets inside the old result
        // but past the new end are clamped to the new end. For example, an old result at 10 of
        // length 5 is replaced by 2 characters: a bookmark at 15 moves to 12, and one at 14 is
        // clamped to 12.
        var diff = newLength - oldLength;
        if (diff != 0 && p.Bookmarks is not null)
            foreach (var bm in p.Bookmarks)
                if (bm.Offset >= startOff + oldLength)
                    bm.Offset += diff;
                else if (bm.Offset > startOff + newLength)
                    bm.Offset = startOff + newLength;
        // Touch follows every rewrite so the paragraph is measured again on the next layout.
        p.Touch();
        return k - startK;
    }

    /// <summary>
    /// Replaces a field's result run(s) with <paramref name="text"/>, in the first run's own
    /// formatting, bolded when an error is being reported and superscripted when asked. A line
    /// feed in the text becomes a line break run.
    /// </summary>
    private static int Rewrite(Paragraph p, int startK, int endK, FieldSpan f, string text, bool isError,
        bool wasError, bool superscript, int startOff, int oldLength)
    {
        // The bold of an earlier error is cleared only when the field was known to be in error.
        var basis = p.Runs[startK].Format.Clone();
        if (isError) basis.Bold = true;
        else if (wasError) basis.Bold = null;
        if (superscript) basis.Vertical = VerticalPosition.Superscript;

        p.Runs.RemoveRange(startK, endK - startK);
        // For example, "a\nb" becomes a run "a", a line break, then a run "b".
        var lines = text.Split('\n');
        var k = startK;
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                var br = Run.LineBreakRun(basis, null);
                br.InField = f;
                p.Runs.Insert(k++, br);
            }
            // Empty lines between breaks get no run. A result that is wholly empty still gets one
            // empty run, so the field keeps a place.
            if (lines[i].Length > 0 || lines.Length == 1)
            {
                var run = Run.OfText(lines[i], basis);
                run.InField = f;
                p.Runs.Insert(k++, run);
            }
        }
        f.EmptyResult = text.Length == 0;

        // Same shift and clamp rule as for styled pieces. For example, a result at 10 of length 5
        // rewritten to length 8 moves a bookmark at 15 to 18.
        var diff = text.Length - oldLength;
        if (diff != 0 && p.Bookmarks is not null)
            foreach (var bm in p.Bookmarks)
                if (bm.Offset >= startOff + oldLength)
                    bm.Offset += diff;
                else if (bm.Offset > startOff + text.Length)
                    bm.Offset = startOff + text.Length;
        p.Touch();
        return k - startK;
    }

    /// <summary>A position in one story, with the body paragraph the story is anchored to.</summary>
    public readonly record struct Place(List<Paragraph> List, EditContext Context, int Anchor, DocPosition Pos)
    {
        /// <summary>Document order: by position within one story; across stories by body
        /// paragraph, an anchored story just before its anchor paragraph and an unanchored one
        /// last.</summary>
        public int CompareTo(Place o)
        {
            // Two places in one story compare by position alone. Across stories they compare by
            // rank, so two places in different stories with the same rank compare as equal.
            if (ReferenceEquals(List, o.List))
                return Pos.CompareTo(o.Pos);
            var a = Rank();
            var b = o.Rank();
            var c = a.Item1.CompareTo(b.Item1);
            return c == 0 ? a.Item2.CompareTo(b.Item2) : c;
        }

        private (int, int) Rank()
        {
            if (!Context.IsBody)
                return Anchor < 0 ? (int.MaxValue, 0) : (Anchor, -1);
            return (Pos.Paragraph, 0);
        }
    }
}
