namespace TorsaLio.Citations;

using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;

/// <summary>
/// Reads the CITATION and BIBLIOGRAPHY fields of a document and sets
/// them through the CSL style the document names, or the one matched
/// from its Word source list.
/// </summary>
public static class CitationFields
{
    /// <summary>
    /// The style the document names, else the one matched from its Word source list.
    /// </summary>
    public static string StyleId(Document doc)
    {
        // A non-empty CitationStyle always takes precedence; the source list is consulted only
        // when it is null or empty.
        return !string.IsNullOrEmpty(doc.CitationStyle)
            ? CslLibrary.Current(doc.CitationStyle)
            : WordMatch(doc).Id;
    }

    /// <summary>
    /// Matches the source list's StyleName, SelectedStyle and Version to a CSL style.
    /// </summary>
    public static CslLibrary.WordMatch WordMatch(Document doc)
    {
        // With no source list, all three values reach the matcher as null; a missing attribute
        // also casts to null.
        return CslLibrary.MatchWordStyle(
            (string?)doc.Sources?.Attribute("StyleName"),
            (string?)doc.Sources?.Attribute("SelectedStyle"),
            (string?)doc.Sources?.Attribute("Version"));
    }

    /// <summary>The title shown for a style id, or the id itself when no style carries it.</summary>
    public static string StyleTitle(string id)
    {
        // Never null; an unknown id is shown as itself.
        return CslLibrary.Styles().FirstOrDefault(s => s.Id == id)?.Title ?? id;
    }

    /// <summary>
    /// The note on which style the citations are shown in and how to change it.
    /// Null when the document has no sources, names its own style, or cites nothing.
    /// </summary>
    public static string? OpeningNote(Document doc)
    {
        // HasCitations walks every paragraph, so it is tested after the cheap checks.
        if (doc.Sources is null || !string.IsNullOrEmpty(doc.CitationStyle) || !HasCitations(doc))
        {
            return null;
        }

        var match = WordMatch(doc);
        string change = L.T("Insert ▸ Contents and References ▸ Citation Style… "
            + "changes the edition and sets every citation and the bibliography again.");
        return match.Exact
            ? L.T("The citations are in {0}, the edition this document names.", StyleTitle(match.Id)) + " " + change
            : L.T("This document names {0}, which TorsaLio does not carry; its citations are shown in {1}, the nearest it has.", match.WordEdition, StyleTitle(match.Id)) + " " + change;
    }

    /// <summary>
    /// Every property is set to true or null, never false, so a piece without a given property
    /// clears it. "font-style:italic;vertical-align:sup" gives Italic true, Vertical Superscript,
    /// the rest null. The match is on exact substrings, so "font-style: italic" with a space sets
    /// nothing.
    /// </summary>
    public static RunFormat ApplyPiece(RunFormat rf, string fmt)
    {
        rf.Italic = fmt.Contains("font-style:italic") ? true : null;
        rf.Bold = fmt.Contains("font-weight:bold") ? true : null;
        rf.SmallCaps = fmt.Contains("font-variant:small-caps") ? true : null;
        rf.Underline = fmt.Contains("text-decoration:underline") ? true : null;
        rf.Vertical = fmt.Contains("vertical-align:sup") ? VerticalPosition.Superscript
            : fmt.Contains("vertical-align:sub") ? VerticalPosition.Subscript : null;
        return rf;
    }

    public static bool HasCitations(Document doc)
    {
        // A bibliography paragraph counts as citing even when no CITATION field is present.
        return doc.AllParagraphs().Any(p =>
            p.TocField is { IsBibliography: true } ||
            p.Runs.Any(r => r.InField is { } f && IsCitation(f.Instruction)));
    }

    public static bool IsCitation(string? instruction) => FirstWord(instruction) == "CITATION";

    public static bool IsBibliography(string? instruction) => FirstWord(instruction) == "BIBLIOGRAPHY";

    /// <summary>
    /// Null gives "". Leading blanks are skipped and case is folded, so "  citation Smi01 \l 1033"
    /// gives "CITATION".
    /// </summary>
    static string FirstWord(string? s)
    {
        string t = (s ?? "").TrimStart();
        int i = 0;
        while (i < t.Length && !char.IsWhiteSpace(t[i]))
        {
            i++;
        }

        return t[..i].ToUpperInvariant();
    }

    /// <summary>
    /// The locale of the LCID an instruction's \l names wins; else the
    /// document's language, a bare language being widened to its primary
    /// dialect; else en-US.
    /// </summary>
    static string LocaleTag(Document doc, string? instruction)
    {
        if (instruction is not null)
        {
            string? bare = FieldInstruction.Parse(instruction).Value('l');
            // A \l value that is not a whole number falls through to the document's language.
            if (bare is not null && int.TryParse(bare, out int lcid))
            {
                return CslLibrary.LocaleOfLcid(lcid);
            }
        }

        string? language = doc.Info.Language;
        if (!string.IsNullOrEmpty(language))
        {
            return language.Contains('-') ? language : CslStyle.PrimaryDialect(language);
        }

        return "en-US";
    }

    public static CslProcessor? Processor(Document doc, string? firstInstruction = null)
    {
        if (doc.Sources is null)
        {
            return null;
        }

        // Falls back to "apa"; null only when neither style is in the library.
        var style = CslLibrary.Style(StyleId(doc)) ?? CslLibrary.Style("apa");
        if (style is null)
        {
            return null;
        }

        var proc = new CslProcessor(
            style,
            CslLibrary.Locale,
            WordSources.Sources(doc.Sources).Select(WordSources.ToItem).Where(i => i.Id.Length > 0).ToList(),
            LocaleTag(doc, firstInstruction));
        return proc;
    }

    /// <summary>
    /// Reads a CITATION instruction: the source tag, further sources
    /// after \m, and the \p, \v, \s, \f, \n and \l switches.
    /// </summary>
    public static CslCitation? CitationOf(CslProcessor proc, string instruction, int note)
    {
        // tokens[0] is the field name itself. A source tag is read only in the first slot and only
        // when it is not a switch.
        var tokens = TocFieldSpec.Tokenize(instruction);
        var c = new CslCitation { NoteIndex = note };
        CslCite? last = null;
        for (int i = 1; i < tokens.Count; i++)
        {
            string t = tokens[i];
            if (i == 1 && !t.StartsWith('\\'))
            {
                if (proc.Item(t) is CslItem item)
                {
                    last = new CslCite { Item = item };
                    c.Cites.Add(last);
                }

                continue;
            }

            // The next token is a value unless it is a two-character switch such as \p. At the end
            // of the tokens it gives null.
            string? ValueAfter(int i) => i + 1 < tokens.Count &&
                !(tokens[i + 1].StartsWith('\\') && tokens[i + 1].Length == 2)
                ? tokens[i + 1] : null;
            // Switches match in either case.
            switch (t.ToLowerInvariant())
            {
                case "\\m":
                    if (ValueAfter(i) is not { } tag)
                    {
                        break;
                    }

                    i++;
                    if (proc.Item(tag) is CslItem item)
                    {
                        last = new CslCite { Item = item };
                        c.Cites.Add(last);
                    }

                    break;
                // Without a cite before it, the guard fails and the value is left in place; on the
                // next pass it matches no case and is skipped.
                case "\\p" when ValueAfter(i) is { } page && last is not null:
                    i++;
                    last.Locator = page;
                    last.Label = "page";
                    break;
                case "\\v" when ValueAfter(i) is { } volume && last is not null:
                    i++;
                    // \p always replaces the locator, while \v fills only an empty one, so a page
                    // given with a volume wins in either order.
                    if (last.Locator.Length == 0)
                    {
                        last.Locator = volume;
                        last.Label = "volume";
                    }

                    break;
                case "\\s" when ValueAfter(i) is { } suffix && last is not null:
                    i++;
                    // The suffix carries a leading space and the prefix a trailing one, so the
                    // style's own text stays separated.
                    last.Suffix = " " + suffix;
                    break;
                case "\\f" when ValueAfter(i) is { } prefix && last is not null:
                    i++;
                    last.Prefix = prefix + " ";
                    break;
                case "\\n" when last is not null:
                    last.SuppressAuthor = true;
                    break;
                case "\\l":
                    // The LCID after \l is skipped here; LocaleTag reads it.
                    i++;
                    break;
            }
        }

        return c.Cites.Count > 0 ? c : null;
    }

    /// <summary>
    /// Resolves the whole document's citations at once, in document
    /// order, so the processor knows which are repeated.
    /// </summary>
    /// <param name="pieces">When given, receives each citation's formatted pieces.</param>
    public static Dictionary<FieldSpan, string> Resolve(Document doc,
        List<(FieldSpan Field, int Note)> fieldsInOrder,
        Dictionary<FieldSpan, List<(string Text, string Fmt)>>? pieces = null)
    {
        // Keyed by identity, so two fields with equal content still get their own entries.
        var result = new Dictionary<FieldSpan, string>(ReferenceEqualityComparer.Instance);
        if (fieldsInOrder.Count == 0)
        {
            return result;
        }

        var proc = Processor(doc, fieldsInOrder[0].Field.Instruction);
        if (proc is null)
        {
            return result;
        }

        var cites = new List<(FieldSpan Field, CslCitation C)>();
        // Fields that yield no cite are left out of the result and of the sequence the processor
        // sees for repeats.
        foreach (var (field, note) in fieldsInOrder)
        {
            if (CitationOf(proc, field.Instruction, note) is { } cit)
            {
                cites.Add((field, cit));
            }
        }

        if (cites.Count == 0)
        {
            return result;
        }

        // outs is read by the same index as cites.
        var outs = proc.Citations(cites.Select(x => x.C).ToList());
        for (int i = 0; i < cites.Count; i++)
        {
            var ps = CslFlatten.Pieces(outs[i], proc.Locale, proc.Locale.PunctuationInQuote);
            // The plain text drops the formatting; the pieces keep it.
            result[cites[i].Field] = string.Concat(ps.Select(x => x.Text));
            if (pieces is not null)
            {
                pieces[cites[i].Field] = ps;
            }
        }

        return result;
    }

    /// <summary>
    /// The bibliography's entries as paragraphs, in the Bibliography
    /// style where the document has one, else the field paragraph's own,
    /// with a hanging indent where the style asks for one.
    /// </summary>
    public static List<Paragraph> Bibliography(Document doc, string? instruction, Paragraph field)
    {
        var entries = new List<Paragraph>();
        var proc = Processor(doc, instruction);
        if (proc is null)
        {
            return entries;
        }

        // Only the exact value "true" turns the hanging indent on.
        bool hangs = (string?)proc.Style.Bibliography?.Attribute("hanging-indent") == "true";
        string paragraphStyle = doc.Styles.Contains("Bibliography") ? "Bibliography" : field.StyleId ?? "Normal";
        foreach (var entry in proc.Bibliography(null))
        {
            var p = new Paragraph { StyleId = paragraphStyle };
            if (hangs)
            {
                // The first-line indent equals the left indent with the sign flipped, so the first
                // line starts at the margin and later lines sit 36 in.
                p.Format.LeftIndent = 36;
                p.Format.FirstLineIndent = -36;
            }

            foreach (var (text, fmt) in CslFlatten.Pieces(entry, proc.Locale, proc.Locale.PunctuationInQuote))
            {
                // Each piece gets a fresh RunFormat, since ApplyPiece changes the one it is given.
                p.Runs.Add(Run.OfText(text, ApplyPiece(new RunFormat(), fmt)));
            }

            p.Normalize();
            entries.Add(p);
        }

        return entries;
    }
}
