using System.Text;
using System.Text.RegularExpressions;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Spelling;

/// <summary>
/// The punctuation grammar: the small, decidable rules of a sentence, each under
/// its own name. These are the mistakes everyone makes, and they are all
/// defensible — a missing space after a comma is unambiguously wrong, with no
/// taste in it.
///
/// The matching is done over the paragraph's text, so every result selects
/// exactly the characters that form it.
/// </summary>
public static class PunctuationCheck
{
    // What stands in for noProof text and inserted fields: never flagged, and
    // never hidden from the surrounding punctuation of the characters it stands
    // between.
    private const char Barrier = '\uFFFC';

    /// <summary>
    /// Returns a new list on every call. It is empty for table-of-contents and near-empty
    /// paragraphs, and otherwise sorted by start with no two findings overlapping.
    /// </summary>
    public static IReadOnlyList<PunctuationIssue> Issues(
        Document doc, Paragraph p, IReadOnlySet<string>? ignored = null,
        string? fallbackLanguage = null)
    {
        var list = new List<PunctuationIssue>();
        // The table of contents is written in tabs and page numbers; it is not prose.
        if (p.TocField != null) return list;
        if ((p.StyleId ?? "").StartsWith("TOC", StringComparison.OrdinalIgnoreCase)) return list;

        var t = new StringBuilder();
        // Which language stands at which character: the rules that differ between
        // French and English have to ask about the region of the text they are
        // deciding, not about the document as a whole.
        var langs = new List<(int offset, string? lang)>();
        foreach (var r in p.Runs)
        {
            var text = r.PlainText;
            if (r.Kind == RunKind.Text)
            {
                var f = doc.ResolvedRunFormat(p, r.Format).Resolve();
                langs.Add((t.Length, f.Language is { Length: > 0 } l ? l : null));
                // Every run adds exactly as many characters as its text, so offsets in s are
                // offsets into the paragraph. Excluded text is masked with Barrier rather than
                // dropped, which keeps the offsets and keeps the words on either side from reading
                // as neighbours.
                if (f.NoProof || f.Hidden) t.Append(Barrier, text.Length); else t.Append(text);
            }
            else if (r.Kind == RunKind.Tab) t.Append('\t', text.Length);
            else if (r.Kind == RunKind.LineBreak) t.Append('\n', text.Length);
            else t.Append(Barrier, text.Length);
        }
        var s = t.ToString();
        // A paragraph that is blank or has a single character after trimming yields no findings.
        // Masked characters count toward the two.
        if (s.Trim().Length < 2) return list;
        // A run with no language of its own is read in the document's language,
        // else in the fallback, else in English.
        var docLang = (doc.Info.Language is { Length: > 0 } dl ? dl : null) ?? fallbackLanguage ?? "en";

        // The language at a character: that of the last run starting at or
        // before it, or the document's.
        string LangAt(int offset) =>
            (langs.LastOrDefault(x => x.offset <= offset).lang ?? docLang).ToLowerInvariant();
        // A prefix test on the lowercased tag: "en" holds for en-GB and en-US alike, while "en-us"
        // holds only for the American tag.
        bool In(int offset, string two) => LangAt(offset).StartsWith(two, StringComparison.Ordinal);

        // The whole passage the marks stand in, for looking at the shape of it.
        string PassageAt(int from, int to)
        {
            // The passage is the whitespace-delimited token around the match. Masked characters
            // are not whitespace and stay part of it.
            int a = from, b = to;
            while (a > 0 && !char.IsWhiteSpace(s[a - 1])) a--;
            while (b < s.Length && !char.IsWhiteSpace(s[b])) b++;
            return s[a..b];
        }

        // Addresses, paths and the like are not prose.
        static bool NotProse(string token) =>
            token.Contains('@') || token.Contains("://") || token.Contains('/') || token.Contains('\\')
            || token.Contains('_') || token.Contains('=') || token.StartsWith("www", StringComparison.OrdinalIgnoreCase);

        void Add(int start, int length, string rule, string message, string? replacement)
        {
            if (start < 0 || length <= 0 || start + length > s.Length) return;
            // Any match touching masked text is dropped, which is how noProof text, hidden text
            // and fields stay unflagged.
            if (s.AsSpan(start, length).Contains(Barrier)) return;
            // Findings never overlap. The first rule to claim a character keeps it, so the order
            // of the rule loops is their priority, and a later rule on the same characters is
            // dropped without notice.
            foreach (var o in list)
                if (start < o.Start + o.Length && o.Start < start + length) return;
            int from = Math.Max(0, start - 12), to = Math.Min(s.Length, start + length + 12);
            // The ignore key is the rule name plus up to 12 characters on either side, not the
            // offset, so an ignored finding stays ignored when text elsewhere in the paragraph
            // moves. A 2-character match at 20 in a long paragraph keys on s[8..34].
            string context = rule + "|" + s[from..to];
            if (ignored is not null && ignored.Contains(context)) return;
            list.Add(new PunctuationIssue(start, length, rule, message, replacement, context));
        }

        // Two marks standing together. A run of dots is its own job and not one
        // of them; neither is a double space, which the rule below owns.
        foreach (Match m in Doubled.Matches(s))
        {
            // Whitespace is dropped so that `, ,` compares like `,,`.
            string compact = Regex.Replace(m.Value, @"\s", "");
            // Two dots between words are a sentence ended one early, which is
            // the mistake. A path keeps them.
            if (compact == "..")
            {
                // Two dots touching a slash or backslash on either side, as in `../`, are left
                // alone.
                bool spaced = m.Index > 0 && s[m.Index - 1] is '/' or '\\';
                bool dashed = m.Index + m.Length < s.Length
                    && s[m.Index + m.Length] is '/' or '\\';
                if (spaced || dashed) continue;
            }
            // `,.` becomes `.`, and a mark doubled, spaced or not, becomes one (`, ,` gives `,`).
            // A mixed pair such as `,;` gets no replacement.
            string? rep = compact == ",." ? "." : compact[0] == compact[^1] ? compact[..1] : null;
            Add(m.Index, m.Length, "doubled", L.T("Two punctuation marks stand together."), rep);
        }

        // A comma beside a bracket: (, or ,). The comma belongs outside it or gone.
        foreach (Match m in CommaInBracket.Matches(s))
            Add(m.Index, m.Length, "comma-bracket", L.T("A comma does not belong beside this bracket."),
                m.Value.Contains('(') ? "(" : ")");

        // A space standing in front of a punctuation mark. Where the mark is
        // stuck to what follows, only a comma between two words is taken:
        // `3 ,14` may be a number.
        foreach (Match m in SpaceBefore.Matches(s))
        {
            char mark = m.Groups[2].Value[0];
            int after = m.Index + m.Length;
            bool spaced = after >= s.Length || char.IsWhiteSpace(s[after])
                || s[after] is '"' or ')' or ']' or '»' or '’' or '”' or Barrier;
            if (!spaced)
            {
                // A word with a comma stuck to the next one, `tokens ,and`: the
                // space belongs after the comma.
                if (mark == ',' && char.IsLetter(s[after]) && m.Index > 0 && char.IsLetter(s[m.Index - 1]))
                    Add(m.Index, m.Length, "space-before", L.T("A space stands before this punctuation mark."), ", ");
                // Any other mark stuck to what follows is left alone, and so is a comma that does
                // not have a letter on both sides.
                continue;
            }
            // A colon or a semicolon set against a bracket is left alone.
            if ((mark == ':' || mark == ';') && after < s.Length && s[after] is '(' or ')' or '[' or ']') continue;
            // In French a space exists: a semicolon, colon, question or
            // exclamation mark gets a fixed space between it and the words,
            // and a space is correct in front of it.
            if (mark is ';' or ':' or '!' or '?' && In(m.Index, "fr"))
                continue;
            // The match covers the spaces and the mark, so the fix is the mark alone and the
            // spaces go.
            Add(m.Index, m.Length, "space-before", L.T("A space stands before this punctuation mark."), mark.ToString());
        }

        // French setting: a space before ; : ! ? — a non-breaking one, which is
        // what the convention is, but a space.
        foreach (Match m in FrenchNoSpace.Matches(s))
        {
            // In matches by prefix, so fr-ca would pass as fr and has to be excluded here by name.
            // The fix puts a no-break space between the letter and the mark: `mot;` becomes `mot`,
            // U+00A0, `;`.
            if (!In(m.Index, "fr") || In(m.Index, "fr-ca") || NotProse(PassageAt(m.Index, m.Index + m.Length))) continue;
            Add(m.Index, m.Length, "fr-space", L.T("French sets a space before this mark."),
                m.Value[..1] + "\u00A0" + m.Value[1..]);
        }

        // A mark stuck between two letters with no space after it. Addresses,
        // paths and the like are left alone.
        foreach (Match m in NoSpaceAfter.Matches(s))
        {
            // The match is letter, mark, letter, and the space goes after the second character:
            // `a,b` becomes `a, b`.
            string passage = PassageAt(m.Index, m.Index + m.Length);
            if (NotProse(passage)) continue;
            Add(m.Index, m.Length, "space-after", L.T("A space is missing after this punctuation mark."),
                m.Value[..2] + " " + m.Value[2..]);
        }
        // A full stop with no space after it between a lowercase word and a
        // capitalized one. A passage with a second full stop in it is initials
        // or an abbreviation, not a run-on.
        foreach (Match m in NoSpaceAfterPeriod.Matches(s))
        {
            string passage = PassageAt(m.Index, m.Index + m.Length);
            if (passage.Count(c => c == '.') > 1 || NotProse(passage)) continue;
            // In `ab.Cd` the dot is at 2, and the fix gives `ab. Cd`.
            int dot = m.Value.IndexOf('.');
            Add(m.Index, m.Length, "space-after", L.T("A space is missing after this punctuation mark."),
                m.Value[..(dot + 1)] + " " + m.Value[(dot + 1)..]);
        }

        // The same word twice. German is left alone, and so are the short
        // words that legitimately double (had had, that that, nous nous).
        foreach (Match m in RepeatedWord.Matches(s))
        {
            if (In(m.Index, "de")) continue;
            if (m.Groups[1].Value.ToLowerInvariant() is "had" or "bye" or "that" or "very" or "vous" or "nous"
                or "is" or "do" or "so" or "no" or "ha") continue;
            // The fix keeps the first occurrence as written. The match ignores case, so `The the`
            // becomes `The`.
            Add(m.Index, m.Length, "repeated-word", L.T("The same word stands twice."), m.Groups[1].Value);
        }

        // Two spaces where one belongs.
        foreach (Match m in TwoSpaces.Matches(s))
            Add(m.Index, m.Length, "two-spaces", L.T("More than one space stands between these words."), " ");

        // Brackets that do not match.
        var opens = new Stack<(char c, int i)>();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A bracket directly after a hyphen, colon, semicolon or equals
            // sign is a drawn face, not an error.
            if (c is '(' or '[')
            {
                // An open bracket after these marks is never pushed, so it neither needs nor takes
                // a partner.
                if (c == '(' && i > 0 && s[i - 1] is '-' or ':' or ';' or '=') continue;
                opens.Push((c, i));
            }
            else if (c is ')' or ']')
            {
                char want = c == ')' ? '(' : '[';
                // Only the innermost open bracket can close. In `(]` the `]` is flagged here, and
                // the `(` stays on the stack and is flagged below.
                if (opens.Count > 0 && opens.Peek().c == want) { opens.Pop(); continue; }
                // A drawn face, or the close of a list label like `a)` or
                // `iv)`, is not a stray bracket.
                if (c == ')' && i > 0 && s[i - 1] is '-' or ':' or ';' or '=') continue;
                if (c == ')' && ListLabelEndsAt(s, i)) continue;
                Add(i, 1, "unpaired-close", L.T("This bracket has no partner."), null);
            }
        }
        foreach (var (c, i) in opens)
            Add(i, 1, OpenBracket, L.T("This bracket has no partner."), null);

        // A closing curly quotation mark with no opening one before it in the
        // paragraph. German closes its quotations with the mark other languages
        // open with, and is left out.
        if (!In(0, "de"))
        {
            // Only the paragraph's first character decides the language here. An opening mark left
            // open is not flagged, only a stray closing one.
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
                if (s[i] == '\u201C') depth++;
                else if (s[i] == '\u201D')
                {
                    if (depth > 0) depth--;
                    else Add(i, 1, "unpaired-quote", L.T("This closing quotation mark has no opening mark."), null);
                }
        }

        static bool ListLabelEndsAt(string t, int i)
        {
            // The short run of letters and figures that is the label: `c`,
            // `12`, `iii`. Anything longer is prose, not a label.
            int a = i;
            while (a > 0 && char.IsLetterOrDigit(t[a - 1]) && i - a < 5) a--;
            // At most 5 characters are walked back, and the label must stand at the paragraph
            // start or after whitespace: `see a)` is a label, `data)` is not.
            if (a == i || (a > 0 && !char.IsWhiteSpace(t[a - 1]))) return false;
            return ListLabel.IsMatch(t[a..i]);
        }

        // Spanish opens a question with ¿ and an exclamation with ¡. A closing
        // mark with no opener before it in its sentence is flagged.
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] is not ('!' or '?')) continue;
            if (!In(i, "es")) continue;
            // Of a cluster like `?!` or `!!` only the last mark is checked, so one sentence gives
            // at most one finding.
            if (i + 1 < s.Length && s[i + 1] is '!' or '?') continue;
            char opener = s[i] == '?' ? '¿' : '¡';
            int j = i - 1;
            bool opened = false;
            while (j >= 0 && s[j] is not '.' and not Barrier and not '\n')
            {
                if (s[j] == opener) { opened = true; break; }
                if (s[j] is '!' or '?' && j < i - 1) break; // a closer belongs to the sentence before this one
                j--;
            }
            if (!opened)
                Add(i, 1, opener == '¿' ? "es-question" : "es-exclamation",
                    opener == '¿' ? L.T("A Spanish question opens with ¿.") : L.T("A Spanish exclamation opens with ¡."), null);
        }

        // In German a subordinate clause is set off by a comma before its
        // conjunction: `Ich glaube, dass`. The word before decides: after und,
        // oder, nicht and the like the comma is not wanted.
        foreach (Match m in GermanComma.Matches(s))
        {
            if (!In(m.Index, "de")) continue;
            // The walk back collects the word in front of the space; the lookbehind guarantees at
            // least one letter there.
            int e = m.Index; while (e > 0 && char.IsLetter(s[e - 1])) e--;
            string before = s[e..m.Index].ToLowerInvariant();
            if (before.Length == 0 || GermanBefore.Contains(before)) continue;
            // The match starts at the space, so the comma goes in front of it: `glaube dass`
            // becomes `glaube, dass`. Only lowercase conjunctions match.
            Add(m.Index, m.Length, "de-comma", L.T("In German a comma comes before this word."), "," + m.Value);
        }

        // American English sets a comma or a period that follows the closing
        // mark within it. Question and exclamation marks are left alone —
        // those belong outside when they close the sentence rather than the
        // quoted words.
        foreach (Match m in QuoteThenMark.Matches(s))
        {
            // The match is the closing mark followed by the comma or period, and the fix swaps
            // them: `”,` becomes `,”`.
            if (!In(m.Index, "en-us")) continue;
            Add(m.Index, m.Length, "us-quote", L.T("In American English a comma or period goes inside the closing quotation mark."),
                m.Value[1..] + "”");
        }

        // A conjunctive adverb opens a clause: `Therefore the argument` is
        // wrong, `Therefore, the argument` is not. Only flagged in front of a
        // lowercase word — in front of a capital it is part of a name or a
        // proper phrase, and asking for a comma after those is noise.
        foreach (Match m in OpeningWord.Matches(s))
        {
            var word = m.Groups[1];
            if (!In(word.Index, "en")) continue;
            // Only the opening word is selected, not the lowercase word after it. `As a result of`
            // and `In addition to` do not match at all.
            Add(word.Index, word.Length, "opening-comma", L.T("A comma usually follows this opening word."),
                word.Value + ",");
        }
        // However sits mid-sentence as often as it opens one; it takes the
        // comma only when it begins the clause, in front of a word capitalized
        // for that reason rather than because it is the pronoun I.
        foreach (Match m in OpeningHowever.Matches(s))
        {
            var word = m.Groups[1];
            if (!In(word.Index, "en")) continue;
            Add(word.Index, word.Length, "opening-comma", L.T("A comma usually follows this opening word."),
                word.Value + ",");
        }

        // A verb of saying is followed by a comma and the quotation: `she
        // said, "Hello"`, not `she said "Hello"`. Listed verbs only.
        foreach (Match m in SaidQuote.Matches(s))
        {
            if (!In(m.Index, "en")) continue;
            Add(m.Index, m.Length, "quote-comma", L.T("A comma usually comes before a quotation."),
                m.Groups[1].Value + ", " + m.Groups[2].Value);
        }

        // A lowercase i standing as the pronoun.
        foreach (Match m in LowerI.Matches(s))
        {
            if (!In(m.Index, "en")) continue;
            Add(m.Index, m.Length, "capital-i", L.T("The word I is written with a capital."),
                "I" + m.Value[1..]);
        }

        // A sentence that begins with a lowercase letter. An abbreviation is no
        // sentence end, and a word with an internal capital (iPhone, eBay) is a
        // proper noun, not a mistake.
        foreach (Match m in SentenceStart.Matches(s))
        {
            var prev = m.Groups[1]; var word = m.Groups[2];
            if (!In(word.Index, "en")) continue;
            // A word right after an apostrophe, hyphen, dot, slash or @ is part of a contraction,
            // compound, host or address, and its dot ends no sentence: `example.com is` is
            // skipped.
            if (prev.Index > 0 && s[prev.Index - 1] is '\'' or '-' or '.' or '/' or '@' or '’') continue;
            // The word is compared in lowercase, so `Etc. and` is skipped too.
            if (Abbreviations.Contains(prev.Value.ToLowerInvariant())) continue;
            if (word.Length > 1 && char.IsUpper(word.Value[1])) continue;
            Add(word.Index, word.Length, "sentence-capital", L.T("A sentence begins with a capital letter."),
                char.ToUpperInvariant(word.Value[0]) + word.Value[1..]);
        }

        // A paragraph of English prose that ends without its closing mark.
        // Headings, captions, item labels, and the like are not prose and are
        // not flagged.
        var trimmed = s.TrimEnd();
        // Only the paragraph's first character decides the language. The text must also be at
        // least 60 characters after trimming, end on a letter, and hold at least one inner
        // sentence break: a lowercase letter, a closing mark, then a capital.
        if (In(0, "en") &&
            trimmed.Length >= 60 && char.IsLetter(trimmed[^1])
            && Regex.IsMatch(trimmed, @"\p{Ll}[.!?][""”’)]?\s+\p{Lu}")
            && !(p.StyleId ?? "").StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
            && !(p.StyleId ?? "").Contains("Title", StringComparison.OrdinalIgnoreCase)
            && !(p.StyleId ?? "").Contains("Caption", StringComparison.OrdinalIgnoreCase)
            && !(p.StyleId ?? "").Contains("List", StringComparison.OrdinalIgnoreCase))
        {
            int end = trimmed.Length, a = end;
            while (a > 0 && char.IsLetter(trimmed[a - 1])) a--;
            // Offsets in trimmed are offsets in s, since TrimEnd only cuts the end. The last word
            // is selected and the fix appends a full stop to it.
            Add(a, end - a, ParagraphEnd, L.T("This paragraph ends without a closing mark."),
                trimmed[a..end] + ".");
        }

        // Rules add in rule order, not text order.
        list.Sort((x, y) => x.Start.CompareTo(y.Start));
        return list;
    }

    public const string OpenBracket = "unpaired-open";
    public const string ParagraphEnd = "paragraph-end";
    private const RegexOptions O = RegexOptions.Compiled | RegexOptions.CultureInvariant;
    // What counts as the start of a sentence: the start of the paragraph
    // (indentation first), or the space after a closing mark, quotation and
    // all. Letters without one of these in front are a clause, not a sentence.
    private const string SentenceOpen =
        @"(?:^|(?<=[.!?][""”’)]?[ \u00A0\t\n]+)|(?<=^[\t ]+))";
    // A list label: a number, a single letter, or a short roman numeral.
    private static readonly Regex ListLabel = new(@"^(?:\d{1,3}|\p{L}|[ivxIVX]{1,4})$", O);
    // ,, and ;; are mistakes in any language; so are two dots that are not part
    // of an ellipsis, and a comma beside a full stop or a semicolon.
    private static readonly Regex Doubled = new(@",[ \u00A0]*,|;[ \u00A0]*;|(?<![.…])\.\.(?![.…])|,\.(?!\.)|,;|;,", O);
    /// <summary>
    /// The fix is the bracket alone, so the comma and any spaces go: `( ,` becomes `(`.
    /// </summary>
    private static readonly Regex CommaInBracket = new(@"\([ \u00A0]*,|,[ \u00A0]*\)", O);
    /// <summary>
    /// The mark must not be followed by another, so a space before `...` or `?!` is not flagged.
    /// </summary>
    private static readonly Regex SpaceBefore = new(@"(?<=[\p{L}\p{N}\)\]""”’»])([ \u00A0]+)([,.;:!?])(?![,.;:!?])", O);
    // A comma, semicolon, question or exclamation mark with a letter on each side.
    private static readonly Regex NoSpaceAfter = new(@"\p{L}[,;!?](?=\p{L})\p{L}", O);
    // Two lowercase letters before the point: single letters are the parts of
    // an abbreviation written without a space between the points (d.h., z.B.).
    private static readonly Regex NoSpaceAfterPeriod = new(@"\p{Ll}{2}\.\p{Lu}\p{Ll}", O);
    // French: a semicolon, colon, question or exclamation mark stuck to the
    // word before it.
    private static readonly Regex FrenchNoSpace = new(@"\p{L}[;:!?](?=$|[ \u00A0\n”»""])", O);
    // A subordinating conjunction after a word, with no comma in between.
    private static readonly Regex GermanComma = new(@"(?<=\p{L})[ \u00A0](?:dass|weil|obwohl|sodass|falls)(?![\p{L}\p{N}])", O);
    // Word forms that do not go with the comma before them: articles,
    // pronouns, auxiliaries, prepositions, conjunctions, adverbs that stand in
    // front of whatever word follows and not after a closing clause.
    static readonly HashSet<string> GermanBefore = new(StringComparer.Ordinal)
    {
        "und", "oder", "aber", "sondern", "denn", "so", "ohne", "außer", "anstatt",
        "statt", "als", "auch", "nur", "gerade", "eben", "schon", "besonders",
        "allem", "insbesondere", "vielleicht", "wohl", "einfach", "allein", "selbst",
        "erst", "nicht", "kurz", "je", "noch", "bloß", "lediglich", "zumal",
        "sowie", "bzw", "beziehungsweise", "nämlich", "also", "doch", "zwar",
        "weder", "entweder", "vor", "gleich", "immer", "wie", "wenn", "ob",
    };
    // ”, and ”. with no more text after them. Left out: ”? ”! — a question or
    // exclamation after the quoted words is often right where it is.
    private static readonly Regex QuoteThenMark = new(@"”[,.](?![.\p{L}\p{N}])", O);
    private static readonly Regex RepeatedWord = new(@"(?<![\p{L}\p{N}'’\-])(\p{L}{2,})[ \u00A0]+\1(?![\p{L}\p{N}'’\-])", O | RegexOptions.IgnoreCase);
    // Two or more spaces after a word, a figure, a comma or a semicolon, in
    // front of a word or a figure.
    private static readonly Regex TwoSpaces = new(@"(?<=[\p{L}\p{N},;])[ \u00A0]{2,}(?=[\p{L}\p{N}])", O);
    private static readonly Regex OpeningWord = new(SentenceOpen +
        @"(Therefore|Moreover|Furthermore|Nevertheless|Nonetheless|Consequently|Meanwhile|For example|For instance|In addition|In conclusion|In other words|On the other hand|As a result)(?! (?:of|to)\b)(?= (?:\p{Ll}|I\b))", O);
    private static readonly Regex OpeningHowever = new(SentenceOpen +
        @"(However)(?= (?:the|a|an|I|we|he|she|they|this|there|my|our|his|her|their|some|many|most)\b)", O);
    private static readonly Regex SaidQuote = new(@"\b(said|says|asked|replied|answered|whispered|shouted|wrote|writes) ([""“])(?=\p{L})", O);
    /// <summary>
    /// Contractions `i'm`, `i'll`, `i've` and `i'd` match too, and the fix capitalizes only the i.
    /// </summary>
    private static readonly Regex LowerI = new(@"(?<=^|[ \u00A0\t\n“""(])i(?:['’](?:m|ll|ve|d))?(?=$|[ \u00A0\t\n,;:!?”""])", O);
    private static readonly Regex SentenceStart = new(@"(?<![\p{L}\p{N}])(\p{L}{2,})[.!?][ \u00A0]+(\p{Ll}\p{L}*)", O);
    private static readonly HashSet<string> Abbreviations = new(StringComparer.Ordinal)
    {
        "etc", "vs", "approx", "inc", "ltd", "co", "corp", "dept", "est", "fig",
        "figs", "no", "nos", "vol", "vols", "pp", "ed", "eds", "al", "ca", "cf", "viz",
        "misc", "min", "max", "avg", "tel", "ext", "st", "mt", "ft", "jr", "sr", "mr",
        "mrs", "ms", "dr", "prof", "gen", "col", "sgt", "capt", "lt", "rev", "hon", "gov",
        "sen", "rep", "jan", "feb", "mar", "apr", "jun", "jul", "aug", "sep", "sept", "oct",
        "nov", "dec", "mon", "tue", "tues", "wed", "thu", "thur", "thurs", "fri", "sat", "sun",
        "ave", "blvd", "rd", "apt", "ste", "oz", "lb", "lbs", "hr", "hrs", "sec", "secs",
        "mins", "yr", "yrs", "ch", "sec", "para", "ref",
        "incl", "excl", "esp", "ie", "eg"
    };
}
