using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// Header/footer text as ordinary text. A page-number field shows as <c>{PAGE}</c>, the
/// page counters as <c>{NUMPAGES}</c> and <c>{SECTIONPAGES}</c>, and a tab as a literal tab.
/// Typing one of these placeholders inserts the matching field again.
///
/// A hand-rolled diff replaces only the characters that changed in the band's paragraphs.
/// </summary>
public static class HeaderFooterText
{
    /// <summary>One displayed character of a band with its position in the band.</summary>
    private readonly record struct Token(string Display, int Paragraph, int Offset);

    /// <summary>How a run shows in the text.</summary>
    public static string Display(Run r) => r.Kind == RunKind.Field ? r.Field switch
    {
        FieldKind.Page => "{PAGE}",
        FieldKind.NumPages => "{NUMPAGES}",
        FieldKind.SectionPages => "{SECTIONPAGES}",
        _ => r.PlainText,
    } : r.PlainText;

    /// <summary>The band's displayed text, ready to put in an editor.</summary>
    public static string TextOf(List<Paragraph>? band)
        => band is null ? "" : string.Join("\n", band.Select(p => string.Concat(p.Runs.Select(Display))));

    /// <summary>The header or footer a section displays: its own definition, or the nearest
    /// one before it, going back through the sections.</summary>
    public static HeaderFooter? Effective(Document doc, SectionProperties section, bool header)
    {
        HeaderFooter? found = null;
        // Sections are walked in document order. A later definition replaces an earlier one, and
        // the walk stops after the given section, so its own definition counts.
        foreach (var (s, _, _) in doc.Sections())
        {
            var hf = header ? s.Header : s.Footer;
            if (hf.IsDefined) found = hf;
            if (ReferenceEquals(s, section)) break;
        }
        return found;
    }

    /// <summary>The definition before a section's own, or nothing.</summary>
    private static HeaderFooter? Inherited(Document doc, SectionProperties section, bool header)
    {
        HeaderFooter? found = null;
        foreach (var (s, _, _) in doc.Sections())
        {
            // The walk stops before the section itself, so only earlier definitions count.
            if (ReferenceEquals(s, section)) return found;
            var hf = header ? s.Header : s.Footer;
            if (hf.IsDefined) found = hf;
        }
        return found;
    }

    // ----- reading and writing a section ------------------------------------------------

    /// <summary>What is written in a section's header and footer, and the flags that decide
    /// which pages they show on.</summary>
    public sealed record Choices(string Header, string Footer, bool DifferentFirstPage, bool DifferentOddEven);

    /// <summary>The text of a section's header and footer — the definition that applies,
    /// the one it shares with others included.</summary>
    public static Choices Read(Document doc, SectionProperties section) => new(
        TextOf(Effective(doc, section, true)?.Default), TextOf(Effective(doc, section, false)?.Default),
        section.DifferentFirstPage, section.DifferentOddEven);

    /// <summary>Which page shows the page number, and where.</summary>
    public enum PageNumber { Keep, None, FooterCentred, FooterOutside, HeaderOutside }

    /// <summary>
    /// Apply the chosen header and footer text, page number and page flags to the current
    /// section and, when asked, to every other section as well.
    /// </summary>
    public static void Apply(Editor editor, Choices opened, Choices chosen, PageNumber number,
        bool allSections)
    {
        if (editor.Band is not null && !editor.InNote) editor.LeaveBand();
        var doc = editor.Document;
        editor.ApplySection(current =>
        {
            // Line endings are normalized before comparing, so CRLF against LF counts as
            // unchanged, and an unchanged band is never turned into the section's own copy.
            var headerChanged = Lines(chosen.Header) != Lines(opened.Header);
            var footerChanged = Lines(chosen.Footer) != Lines(opened.Footer);
            ApplyText(doc, current, true, headerChanged, chosen.Header);
            ApplyText(doc, current, false, footerChanged, chosen.Footer);
            ApplyNumber(doc, current, number, own: true);
            ApplyFlags(current, chosen, number);
            if (!allSections) return;
            var first = chosen.DifferentFirstPage != opened.DifferentFirstPage;
            var even = chosen.DifferentOddEven != opened.DifferentOddEven;
            // The sections are listed before any of them is changed.
            foreach (var (s, _, _) in doc.Sections().ToList())
            {
                if (ReferenceEquals(s, current)) continue;
                if (headerChanged) CopyText(doc, s, true, current.Header.Default);
                if (footerChanged) CopyText(doc, s, false, current.Footer.Default);
                ApplyNumber(doc, s, number, own: false);
                // Flags on other sections are rewritten only when a flag was changed or an outside
                // number needs odd/even pages. A flag left unchanged keeps each section's own
                // value.
                if (first || even || number is PageNumber.HeaderOutside or PageNumber.FooterOutside)
                    ApplyFlags(s, chosen with
                    {
                        DifferentFirstPage = first ? chosen.DifferentFirstPage : s.DifferentFirstPage,
                        DifferentOddEven = even ? chosen.DifferentOddEven : s.DifferentOddEven,
                    }, number);
            }
        }, allSections: false);
    }

    private static string Lines(string s) => (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>The section's header or footer.</summary>
    private static HeaderFooter BandOf(SectionProperties s, bool header) => header ? s.Header : s.Footer;

    /// <summary>The section's own definition, taking a copy of the one before it when it had
    /// no header or footer of its own.</summary>
    private static HeaderFooter Own(Document doc, SectionProperties s, bool header)
    {
        var h = BandOf(s, header);
        // Copying the earlier definition first keeps edits to this section from changing the
        // section it inherited from.
        if (!h.IsDefined && Inherited(doc, s, header) is { } prev) h.CopyFrom(prev);
        return h;
    }

    private static Paragraph NewParagraph(bool header) =>
        new() { StyleId = header ? "Header" : "Footer", Format = new ParagraphFormat { Alignment = Alignment.Center } };

    private static void ApplyText(Document doc, SectionProperties s, bool header, bool changed, string? text)
    {
        if (!changed) return;
        text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        var h = Own(doc, s, header);
        if (string.IsNullOrWhiteSpace(text))
        {
            if (h.Default is null) return;
            // Blank text drops the default only when nothing else relies on it. When there are
            // first or even bands, or an earlier definition to override, the band is kept and
            // emptied instead.
            if (h.First is null && h.Even is null && Inherited(doc, s, header) is null)
            {
                h.Default = null;
                return;
            }
        }
        h.Default ??= [NewParagraph(header)];
        // Edit would add an unstyled paragraph, whereas this one carries the header or footer
        // style.
        if (h.Default.Count == 0) h.Default.Add(NewParagraph(header));
        Edit(h.Default, text);
    }

    /// <summary>Give a section the same text as another section's band.</summary>
    private static void CopyText(Document doc, SectionProperties s, bool header, List<Paragraph>? from)
    {
        var h = BandOf(s, header);
        // A section still inheriting from an earlier one is left alone and keeps showing the
        // earlier definition.
        if (!h.IsDefined && Inherited(doc, s, header) is not null) return;
        h.Default = from?.Select(p => p.Clone()).ToList();
    }

    // ----- page numbers ------------------------------------------------------------------

    private static bool HasPage(List<Paragraph>? b)
        => b is not null && b.Any(p => p.Runs.Any(r => r.Kind == RunKind.Field && r.Field == FieldKind.Page));

    private static void ApplyNumber(Document doc, SectionProperties s, PageNumber number, bool own)
    {
        if (number == PageNumber.Keep) return;
        if (number == PageNumber.None)
        {
            // The effective header or footer may be inherited from an earlier section; the
            // section takes its own copy and the page-number fields are removed from it.
            foreach (var header in new[] { true, false })
            {
                var owner = Effective(doc, s, header);
                if (owner is null) continue;
                // With no page field in any band, no copy is taken, so the section keeps
                // inheriting.
                if (!HasPage(owner.Default) && !HasPage(owner.First) && !HasPage(owner.Even)) continue;
                var mine = Own(doc, s, header);
                foreach (var band in new[] { mine.Default, mine.First, mine.Even })
                {
                    if (band is null) continue;
                    foreach (var p in band)
                        for (int i = p.Length - 1; i >= 0; i--)
                        {
                            var (ri, _) = p.Locate(i);
                            if (p.Runs[ri].Kind == RunKind.Field && p.Runs[ri].Field == FieldKind.Page) p.DeleteRange(i, 1);
                        }
                }
            }
            return;
        }

        var headerBand = number is PageNumber.FooterCentred or PageNumber.FooterOutside ? false : true;
        // Among the other sections, one that inherits is skipped and shows the number of the
        // section it inherits from.
        if (!own && !BandOf(s, headerBand).IsDefined && Inherited(doc, s, headerBand) is not null) return;
        var h = Own(doc, s, headerBand);
        h.Default ??= [];
        var target = NumberParagraph(h.Default, headerBand);
        if (number == PageNumber.FooterCentred)
        {
            target.Format.Alignment = Alignment.Center;
            // Centre the number on even pages too, so it does not move between sides of
            // the sheet.
            if (h.Even is not null)
            {
                var even = FindNumber(h.Even);
                if (even is not null) even.Format.Alignment = Alignment.Center;
            }
            return;
        }

        target.Format.Alignment = Alignment.Right;
        // A double-sided spread numbers the right-hand page on the right and the left-hand
        // page on the left, so the even band is the same number mirrored to the other edge.
        h.Even ??= h.Default.Select(p => p.Clone()).ToList();
        var evenPara = NumberParagraph(h.Even, headerBand);
        evenPara.Format.Alignment = Alignment.Left;
    }

    private static Paragraph? FindNumber(List<Paragraph> band)
        => band.FirstOrDefault(p => p.Runs.Any(r => r.Kind == RunKind.Field && r.Field == FieldKind.Page));

    private static Paragraph NumberParagraph(List<Paragraph> band, bool header)
    {
        // An existing page field is reused, so applying twice does not add a second number.
        if (FindNumber(band) is { } existing) return existing;
        Paragraph where;
        // A lone empty paragraph takes the number. Otherwise a copy of the last paragraph keeps
        // its style and format but none of its runs, Bookmarks, FieldAnchors, TcEntries or Frames.
        if (band.Count == 1 && band[0].Length == 0) where = band[0];
        else
        {
            where = band.Count > 0 ? band[^1].Clone() : NewParagraph(header);
            where.Runs.Clear();
            where.Bookmarks = null;
            where.FieldAnchors = null;
            where.TcEntries = [];
            where.Frames.Clear();
            band.Add(where);
        }
        where.InsertRun(0, Run.FieldRun(FieldKind.Page, where.MarkFormat.Clone()));
        return where;
    }

    /// <summary>Set the first-page and odd/even flags; an outside page number needs separate
    /// odd and even pages. A defined band that newly differs gets an empty first-page
    /// definition and an even one copied from its default.</summary>
    private static void ApplyFlags(SectionProperties s, Choices chosen, PageNumber number)
    {
        var firstBefore = s.DifferentFirstPage;
        var oddEvenBefore = s.DifferentOddEven;
        s.DifferentFirstPage = chosen.DifferentFirstPage;
        s.DifferentOddEven = number is PageNumber.HeaderOutside or PageNumber.FooterOutside
            || chosen.DifferentOddEven;
        foreach (var hf in new[] { s.Header, s.Footer })
        {
            if (!hf.IsDefined) continue;
            // Bands are added only when a flag turns on, so existing first or even bands are never
            // replaced. Undefined headers and footers are skipped because they inherit.
            if (s.DifferentFirstPage && !firstBefore && hf.First is null)
                hf.First = [];
            if (s.DifferentOddEven && !oddEvenBefore && hf.Even is null && hf.Default is not null)
                hf.Even = hf.Default.Select(p => p.Clone()).ToList();
        }
    }

    private static List<Token> Tokens(List<Paragraph> band)
    {
        var toks = new List<Token>();
        for (int p = 0; p < band.Count; p++)
        {
            int off = 0;
            foreach (var r in band[p].Runs)
            {
                if (r.Kind == RunKind.Text)
                {
                    for (int i = 0; i < r.Text.Length; i++)
                        toks.Add(new Token(r.Text[i].ToString(), p, off++));
                }
                else
                {
                    // A field or tab is one token however long its placeholder is, while the
                    // offset moves by the run's length.
                    toks.Add(new Token(Display(r), p, off));
                    off += r.Length;
                }
            }
            // A newline token sits only between paragraphs, matching the "\n" join in TextOf. Its
            // offset is the end of the paragraph it closes.
            if (p < band.Count - 1) toks.Add(new Token("\n", p, off));
        }
        return toks;
    }

    /// <summary>Replace a band's contents with target, leaving the unchanged start and end
    /// as they are. Placeholders and tabs in the new text become fields and tabs.</summary>
    public static void Edit(List<Paragraph> band, string target)
    {
        if (band.Count == 0) band.Add(new Paragraph());
        target = target.Replace("\r\n", "\n").Replace('\r', '\n');

        var toks = Tokens(band);
        int pre = 0, pos = 0;
        while (pre < toks.Count && pos + toks[pre].Display.Length <= target.Length
               && string.CompareOrdinal(target, pos, toks[pre].Display, 0, toks[pre].Display.Length) == 0)
        {
            pos += toks[pre].Display.Length;
            pre++;
        }
        // Identical text returns here without deleting, normalizing or touching any paragraph.
        if (pre == toks.Count && pos == target.Length) return;
        int suf = toks.Count, end = target.Length;
        // The suffix scan stops at pre and at pos, so the kept start and end never overlap. For
        // example, when "ab{PAGE}" becomes "ab{PAGE}c", all three tokens are kept as prefix (pos
        // 8), the suffix scan matches nothing, and only "c" is inserted at the end of the last
        // paragraph.
        while (suf > pre && end - toks[suf - 1].Display.Length >= pos
               && string.CompareOrdinal(target, end - toks[suf - 1].Display.Length, toks[suf - 1].Display, 0, toks[suf - 1].Display.Length) == 0)
        {
            end -= toks[suf - 1].Display.Length;
            suf--;
        }

        (int p, int o) At(int k)
        {
            // An index past the last token stands for the end of the last paragraph.
            if (k >= toks.Count) return (band.Count - 1, band[^1].Length);
            return (toks[k].Paragraph, toks[k].Offset);
        }
        var (pp, po) = At(pre);
        var (np, no) = At(suf);

        if (pp == np) band[pp].DeleteRange(po, no - po);
        else
        {
            band[pp].DeleteRange(po, band[pp].Length - po);
            band[np].DeleteRange(0, no);
            // After both ends are deleted, the paragraphs strictly between are dropped, so band[pp
            // + 1] is the old last paragraph, whose remaining tail is merged onto the first.
            band.RemoveRange(pp + 1, np - pp - 1);
            band[pp].Merge(band[pp + 1]);
            band.RemoveAt(pp + 1);
        }

        var middle = target[pos..end];
        var pieces = middle.Split('\n');
        int p = pp, o = po;
        for (int i = 0; i < pieces.Length; i++)
        {
            o = InsertInline(band[p], o, pieces[i]);
            if (i < pieces.Length - 1)
            {
                // Each newline in the new text splits the paragraph at the insertion point, and
                // the kept suffix moves into the new paragraph.
                band.Insert(p + 1, band[p].SplitAt(o));
                p++;
                o = 0;
            }
        }
        foreach (var q in band) { q.Normalize(); q.Touch(); }
    }

    /// <summary>
    /// Placeholders match case-insensitively and may have spaces inside the braces, so "{ page }"
    /// also becomes a page-number field.
    /// </summary>
    private static readonly Regex Special = new(@"\{\s*(PAGE|NUMPAGES|SECTIONPAGES)\s*\}|\t", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static int InsertInline(Paragraph p, int at, string text)
    {
        int pos = 0;
        foreach (Match m in Special.Matches(text))
        {
            if (m.Index > pos)
            {
                var run = text[pos..m.Index];
                p.InsertText(at, run, p.FormatAt(at).Clone());
                at += run.Length;
            }
            // Inserted runs copy the format at the insertion point, so new text looks like its
            // neighbours.
            var fmt = p.FormatAt(at).Clone();
            Run r;
            if (m.Value == "\t") r = Run.TabRun(fmt);
            else
            {
                // The group only captures the three names, so any other value here is PAGE.
                var kind = m.Groups[1].Value.ToUpperInvariant() switch
                {
                    "NUMPAGES" => FieldKind.NumPages,
                    "SECTIONPAGES" => FieldKind.SectionPages,
                    _ => FieldKind.Page,
                };
                r = Run.FieldRun(kind, fmt);
            }
            p.InsertRun(at, r);
            at++;
            pos = m.Index + m.Length;
        }
        if (pos < text.Length)
        {
            var run = text[pos..];
            p.InsertText(at, run, p.FormatAt(at).Clone());
            at += run.Length;
        }
        return at;
    }
}
