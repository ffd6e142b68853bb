using UglyToad.PdfPig.Content;
using Word = UglyToad.PdfPig.Content.Word;
using TorsaLio.Model;
using TorsaLio.Spelling;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    private void DominantFormats(List<object> flow)
    {
        var items = _blocks.Where(b => b.Kind == BlockKind.Text && b.Lines.Count > 0).ToList();
        if (items.Count == 0)
        {
            return;
        }
        var sizes = new Dictionary<(string Font, double Size), int>();
        foreach (var l in items.SelectMany(b => b.Lines).SelectMany(ln => ln.Words).SelectMany(w => w.Letters))
        {
            // Sizes round to the nearest half point, e.g. 10.26 gives 10.5, so slight measuring
            // noise counts as one size.
            var key = (Family(l), Math.Round(SizeOf(l) * 2) / 2);
            sizes[key] = sizes.TryGetValue(key, out var v) ? v + 1 : 1;
        }
        var dominant = sizes.OrderByDescending(k => k.Value).First().Key;
        _bodyFont = dominant.Font;
        _bodySize = dominant.Size;
        // The line multiple is measured where there are line gaps, so only paragraphs of two lines or more count.
        var mults = items.Where(b => b.Lines.Count >= 2).Select(b => b.Multiple).Where(m => m > 0).ToList();
        // The most common multiple wins; with no paragraph of two or more lines the default is 1.
        _bodyMultiple = mults.Count > 0 ? mults.GroupBy(m => m).OrderByDescending(g => g.Count()).First().Key : 1;
        var afters = flow.OfType<Block>().Where(b => b.Kind == BlockKind.Text && b.SpaceAfter >= 0).Select(b => b.SpaceAfter).ToList();
        // Ties between gaps go to the larger one; negative gaps are left out.
        _bodyAfter = afters.Count > 0 ? afters.GroupBy(a => a).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key : 0;
    }

    private void SetNormal(Document doc)
    {
        var n = doc.Styles.Get("Normal");
        if (n == null)
        {
            return;
        }
        // Both the Normal style and the document defaults are set, so text under other styles
        // inherits the body format too.
        n.Run.FontFamily = _bodyFont;
        n.Run.FontSize = _bodySize;
        n.Paragraph.LineSpacingRule = LineSpacingRule.Multiple;
        n.Paragraph.LineSpacing = _bodyMultiple;
        n.Paragraph.SpaceAfter = _bodyAfter;
        n.Paragraph.SpaceBefore = 0;
        doc.Styles.DefaultRun.FontFamily = _bodyFont;
        doc.Styles.DefaultRun.FontSize = _bodySize;
        doc.Styles.DefaultParagraph.LineSpacingRule = LineSpacingRule.Multiple;
        doc.Styles.DefaultParagraph.LineSpacing = _bodyMultiple;
        doc.Styles.DefaultParagraph.SpaceAfter = _bodyAfter;
    }

    private Paragraph MakeParagraph(Document doc, Block b, (double Min, double Max) box)
    {
        // Matter outside a grid and a frame lies on the page's own ground.
        _plainGround = b.Grid == null && !b.Boxed;
        // Heading levels 1 to 9 map to Heading1 to Heading9; an absent style falls back to Normal.
        var p = new Paragraph { StyleId = b.HeadingLevel is >= 1 and <= 9 ? "Heading" + b.HeadingLevel : "Normal" };
        if (!doc.Styles.Contains(p.StyleId))
        {
            p.StyleId = "Normal";
        }
        var normal = doc.Styles.ResolveRun(p.StyleId);
        var normalPara = doc.Styles.ResolveParagraph(p.StyleId);
        if (b.Kind == BlockKind.Figure)
        {
            // An area taken from the page is painted from its pixels; any other picture is decoded from its own bytes.
            var image = b.AreaOf != null ? PaintArea(_pages[b.Page], b.AreaOf) : Decode(b.Inline, b.Alt);
            // A picture that cannot be made leaves an empty paragraph and is only counted.
            if (image == null)
            {
                _undecoded++;
                return p;
            }
            if (b.AreaOf != null)
            {
                _areaPictures++;
            }
            p.Runs.Add(Run.ImageRun(image));
            // A picture centred on the column is centred; one set in from the column's left edge keeps that indent.
            var pr = (b.Left + b.Right) / 2;
            var wr = (box.Min + box.Max) / 2;
            if (Math.Abs(pr - wr) <= 3)
            {
                p.Format.Alignment = Alignment.Center;
            }
            else if (b.Left - box.Min > 1.5)
            {
                // Half-point rounding, e.g. an inset of 37.3 gives 37.5.
                p.Format.LeftIndent = Math.Round((b.Left - box.Min) * 2) / 2;
            }
            SetSpacing(p, b, normalPara);
            return p;
        }
        var pg = _pages[b.Page];
        Run? cur = null;
        string? curFmt = null;
        var sb = new System.Text.StringBuilder();
        bool pendingSpace = false, breaking = false;
        for (var li = 0; li < b.Lines.Count; li++)
        {
            var line = b.Lines[li];
            // Lines join with a space; a hyphen at a line's end stays where it belongs to the word and goes
            // where the word was only broken.
            if (li > 0 && breaking)
            {
                pendingSpace = true;
            }
            else if (li > 0)
            {
                var acc = sb.Length > 0 ? sb.ToString() : p.Runs.Count > 0 ? p.Runs[^1].Text : "";
                var first = line.Words.Count > 0 && line.Words[0].Text.Length > 0 ? line.Words[0].Text[0] : ' ';
                var tail = acc.Length > 1 && (acc[^1] == '-' || acc[^1] == '\u2010') && char.IsLetterOrDigit(acc[^2]);
                // A hyphen stays before a digit, or before a letter when HyphenIsTheWords says so;
                // otherwise it is dropped before a letter, and anything else gets a joining space.
                if (!(tail && (char.IsDigit(first) || (char.IsLetter(first) && HyphenIsTheWords(b.Lines[li - 1], line)))))
                {
                    if (tail && char.IsLetter(first)) // the joined word's hyphen goes
                    {
                        if (sb.Length > 0)
                        {
                            // acc was taken from sb whenever sb held text, so its last character
                            // is the hyphen just tested.
                            sb.Length--;
                        }
                        else if (p.Runs.Count > 0)
                        {
                            var r = p.Runs[^1];
                            // With sb empty, acc was the last run's text, so the hyphen is that
                            // run's final character.
                            r.Text = r.Text[..^1];
                        }
                    }
                    else if (acc.Length > 0 && acc[^1] != ' ')
                    {
                        sb.Append(' ');
                    }
                }
            }
            for (var wi = 0; wi < line.Words.Count; wi++)
            {
                var w = line.Words[wi];
                // A note's number set close after the word before it belongs to that word: where the gap from
                // the word's last letter is under a fifth of the line's size, no space goes in.
                var afterRef = b.NoteRefs != null && w.Letters.Count > 0 && b.NoteRefs.ContainsKey(w.Letters[0]) && wi > 0 && line.Words[wi - 1].Letters.Count > 0
                    && w.Letters[0].StartBaseLine.X - line.Words[wi - 1].Letters[^1].EndBaseLine.X < 0.2 * line.Size;
                if (wi > 0 && !afterRef && !Touching(line, line.Words[wi - 1], w))
                {
                    if (breaking)
                    {
                        pendingSpace = true;
                    }
                    else if (sb.Length > 0 && sb[^1] != ' ')
                    {
                        sb.Append(' ', SpacesBetween(line, line.Words[wi - 1], w));
                    }
                }
                for (var i = 0; i < w.Letters.Count; i++)
                {
                    var l = w.Letters[i];
                    if (li == 0 && wi == 0 && i < b.SkipLetters)
                    {
                        continue;
                    }
                    if (b.NoteRefs != null && b.NoteRefs.TryGetValue(l, out var n))
                    {
                        // Flushing first keeps runs in text order; curFmt reset forces a new run
                        // after the reference.
                        Flush();
                        curFmt = null;
                        var refFmt = FormatOf(l, pg, normal, out _);
                        // Left unset rather than taken from the letter's printed size.
                        refFmt.FontSize = null;
                        refFmt.Vertical = VerticalPosition.Superscript;
                        p.Runs.Add(Run.FootnoteRefRun(n.Item2, refFmt));
                        // The mark may span several letters; the loop's own i++ adds one more, so
                        // a two-letter mark skips just the one letter after it.
                        i += n.Item1 - 1; // the note's mark can number more than one letter
                        breaking = true; // there is no space between the reference and the text that follows it
                        continue;
                    }
                    var fmt = FormatOf(l, pg, normal, out var style);
                    // A new run starts only when the style key changes, so words of one style
                    // share a run along with their spaces.
                    if (curFmt != style)
                    {
                        Flush();
                        cur = new Run { Format = fmt };
                        curFmt = style;
                    }
                    // A deferred space is written only once a real letter follows, into the run
                    // current at that point.
                    if (pendingSpace)
                    {
                        sb.Append(' ');
                        pendingSpace = false;
                    }
                    breaking = false;
                    var str = l.Value;
                    for (var c = 0; c < str.Length; c++)
                    {
                        // Soft hyphens and control characters are no matter of the text.
                        if (str[c] != '\u00ad' && !char.IsControl(str[c]))
                        {
                            sb.Append(str[c] == '\t' ? ' ' : str[c]);
                        }
                    }
                }
            }
        }
        void Flush()
        {
            if (sb.Length > 0 && cur != null)
            {
                cur.Text = sb.ToString();
                p.Runs.Add(cur);
                cur = null;
                sb.Clear();
            }
        }
        Flush();
        if (b.NotesAtEnd != null)
        {
            foreach (var n in b.NotesAtEnd)
            {
                p.Runs.Add(Run.FootnoteRefRun(n, new RunFormat { Vertical = VerticalPosition.Superscript }));
            }
        }
        if (p.Runs.Count > 0)
        {
            // A paragraph with no runs keeps the mark's default format.
            p.MarkFormat = p.Runs[^1].Format.Clone(); // the paragraph mark keeps its text's size
        }
        if (b.Lines.Count == 0)
        {
            if (b.ListItem)
            {
                // With no label position the item sits 36 points into the column; otherwise 18
                // points past its label.
                ApplyList(p, b, box, double.IsNaN(b.LabelLeft) ? box.Min + 36 : b.LabelLeft + 18);
            }
            SetSpacing(p, b, normalPara);
            return p;
        }
        // The first line is left out so a first-line indent can be measured against the rest.
        var left = b.Lines.Count > 1 ? b.Lines.Skip(1).Min(l => l.Left) : b.Lines[0].Left;
        var firstLeft = b.Lines[0].Left;
        // Alignment from the page: lines centred on the column are centred, lines starting in from the left
        // at ragged edges are right-aligned, and lines flush with both edges are justified.
        var boxCentre2 = (box.Min + box.Max) / 2;
        // A frame's text turns where its text ends.
        if (b.Boxed && !double.IsNaN(b.BoxTextRight) && box.Max - b.BoxTextRight > 1.5)
        {
            p.Format.RightIndent = Math.Round((box.Max - b.BoxTextRight) * 2) / 2;
        }

        // Lines sharing one left edge, the first line aside, are flush left.
        var filled = b.Lines.All(l => Math.Abs(l.Left - left) <= 1.5) || (b.Lines.Count > 1 && b.Lines.Skip(1).All(l => Math.Abs(l.Left - left) <= 1.5));
        // At least one line must be inset, so full-width lines are never called centred.
        var centred = b.Lines.All(l => Math.Abs((l.Left + l.Right) / 2 - boxCentre2) <= 3) && b.Lines.Any(l => l.Left - box.Min > 1.5);
        // The last line is exempt, being short in justified text; a single line is tested itself.
        var rightEnds = b.Lines.Take(Math.Max(1, b.Lines.Count - 1)).All(l => Math.Abs(l.Right - box.Max) <= 1.5);
        // Every line inset, one by 12 points or more, with no shared left edge.
        var rightStarts = b.Lines.All(l => l.Left - box.Min > 1.5) && b.Lines.Any(l => l.Left - box.Min >= 12) && !filled;
        if (b.Lines.Count == 1)
        {
            var only = b.Lines[0];
            // A single line needs more than 4 points of inset before it is called centred or
            // right-aligned.
            if (centred && Math.Abs(only.Left - box.Min) > 4)
            {
                p.Format.Alignment = Alignment.Center;
            }
            else if (Math.Abs(only.Right - box.Max) <= 1.5 && only.Left - box.Min > 4)
            {
                p.Format.Alignment = Alignment.Right;
            }
            else if (only.Left - box.Min > 1.5 && !b.ListItem) // a list item's indent comes from its label
            {
                p.Format.LeftIndent = Math.Round((only.Left - box.Min) * 2) / 2;
            }
        }
        else if (centred)
        {
            p.Format.Alignment = Alignment.Center;
        }
        else if (rightStarts)
        {
            p.Format.Alignment = Alignment.Right;
        }
        else
        {
            if (rightEnds && filled)
            {
                p.Format.Alignment = Alignment.Justify;
            }

            if (!b.ListItem)
            {
                if (left - box.Min > 1.5)
                {
                    p.Format.LeftIndent = Math.Round((left - box.Min) * 2) / 2;
                }

                if (Math.Abs(firstLeft - left) > 1.5)
                {
                    // Negative where the first line hangs out, e.g. 36 against 54 gives -18.
                    p.Format.FirstLineIndent = Math.Round((firstLeft - left) * 2) / 2;
                }
            }
        }
        if (b.ListItem)
        {
            ApplyList(p, b, box, left);
        }
        else if (b.InList && left - box.Min > 1.5)
        {
            // A paragraph continuing a list item keeps the indent it has on the page.
            p.Format.LeftIndent = Math.Round((left - box.Min) * 2) / 2;
        }
        SetSpacing(p, b, normalPara);
        return p;
    }

    /// <summary>
    /// Lowercases, maps U+2010 to '-', and trims non-letters at both ends, e.g. "(Well-known,"
    /// gives "well-known"; empty when no letter or digit is left.
    /// </summary>
    private static string Bare(string s)
    {
        s = s.Replace('\u2010', '-').ToLowerInvariant();
        int a = 0, e = s.Length;
        while (a < e && !char.IsLetterOrDigit(s[a])) { a++; }
        while (e > a && !char.IsLetterOrDigit(s[e - 1])) { e--; }
        return s[a..e];
    }
    private bool HyphenIsTheWords(Line before, Line after)
    {
        if (before.Words.Count == 0 || after.Words.Count == 0)
        {
            return false;
        }
        // Once any soft hyphen is known, that alone decides, and no word evidence is gathered.
        if (_softHyphens.Count > 0)
        {
            // The page marks its own breaks: a hyphen it set as soft goes, any other stays.
            var hadHyphen = before.Words[^1].Letters.Count > 0 && _softHyphens.Contains(before.Words[^1].Letters[^1]);
            return !hadHyphen;
        }
        if (_hyphenWords == null)
        {
            GatherHyphenEvidence();
        }
        var pair = Bare(before.Words[^1].Text);
        var joinedWith = Bare(after.Words[0].Text);
        if (pair.Length == 0 || joinedWith.Length == 0)
        {
            return false;
        }
        var joined = pair + "-" + joinedWith;
        // A substring test: a joined "self-made" also matches a longer "self-made-man" found
        // elsewhere.
        if (_hyphenWords.Contains(joined)
            || _hyphenWords.Any(w => w.Contains(joined))) // the hyphenated word, or a longer one holding it, elsewhere in the document
        {
            return true;
        }
        if (_plainWords.Contains(pair + joinedWith)) // the whole, without it
        {
            return false;
        }
        if (!_hyphenatedDocument)
        {
            return true;
        }
        // Neither form occurs elsewhere, so spelling decides: a whole word the dictionary knows was only broken,
        // two ends it knows were joined by the hyphen.
        _hyphensByDictionary++;
        // Only the part after the pair's last hyphen is checked, e.g. "well-to" gives "to".
        var lead = pair[(pair.LastIndexOf('-') + 1)..];
        var hunspell = HyphenDictionary();
        if (hunspell != null)
        {
            // An empty result from Check counts as a known word, as in HyphenDictionary's
            // agreement count.
            if (hunspell.Check(lead + joinedWith).Count == 0)
            {
                return false;
            }
            // The hyphen stays only when the whole is unknown and both ends are known.
            var keep = hunspell.Check(lead).Count == 0 && hunspell.Check(joinedWith).Count == 0;
            return keep;
        }
        // Without a dictionary, a pair that already holds a hyphen keeps it, as do two ends of
        // three letters or more that are plain words elsewhere.
        var fallback = pair.Contains('-') || (lead.Length > 2 && joinedWith.Length > 2 && _plainWords.Contains(lead) && _plainWords.Contains(joinedWith));
        return fallback;
    }

    /// <summary>Collects the document's words, hyphenated and plain, leaving out the ends of words broken across
    /// a line, and tells whether the document breaks plain words across lines with a hyphen.</summary>
    private void GatherHyphenEvidence()
    {
        _hyphenWords = new HashSet<string>(StringComparer.Ordinal);
        _plainWords = new HashSet<string>(StringComparer.Ordinal);
        // A word broken across two lines counts as neither kind; its two ends are kept apart as a pair.
        var breaks = new List<(string Pair, string Joined)>();
        foreach (var block in _blocks)
        {
            if (block.Kind != BlockKind.Text)
            {
                continue;
            }
            for (int li = 0; li < block.Lines.Count; li++)
            {
                var l = block.Lines[li];
                var torn = li + 1 < block.Lines.Count && l.Words.Count > 0 && block.Lines[li + 1].Words.Count > 0
                    && l.Words[^1].Text.TrimEnd() is { Length: > 1 } t && (t[^1] == '-' || t[^1] == '\u2010')
                    && char.IsLetter(block.Lines[li + 1].Words[0].Text.FirstOrDefault());
                var head = li > 0 && l.Words.Count > 0 && block.Lines[li - 1].Words.Count > 0
                    && block.Lines[li - 1].Words[^1].Text.TrimEnd() is { Length: > 1 } b2 && (b2[^1] == '-' || b2[^1] == '\u2010')
                    && char.IsLetter(l.Words[0].Text.FirstOrDefault());
                if (torn)
                {
                    breaks.Add((Bare(l.Words[^1].Text), Bare(block.Lines[li + 1].Words[0].Text)));
                }
                for (int wi = 0; wi < l.Words.Count; wi++)
                {
                    // Both ends of a broken word are left out, so they count as neither hyphenated
                    // nor plain.
                    if ((wi == l.Words.Count - 1 && torn) || (wi == 0 && head))
                    {
                        continue;
                    }
                    var b = Bare(l.Words[wi].Text);
                    if (b.Length > 0)
                    {
                        (b.Contains('-') ? _hyphenWords : _plainWords).Add(b);
                    }
                }
            }
        }
        // The document breaks plain words with a hyphen if any broken pair joins, without the
        // hyphen, into a plain word found elsewhere, while its hyphenated form is never seen.
        _hyphenatedDocument = breaks.Any(x => x.Pair.Length > 0 && x.Joined.Length > 0 && _plainWords.Contains(x.Pair + x.Joined) && !_hyphenWords.Contains(x.Pair + "-" + x.Joined));
        // Logging is optional and its failures are swallowed so they never stop the import.
        var log = Environment.GetEnvironmentVariable("TORSALIO_RULES");
        if (!string.IsNullOrEmpty(log))
        {
            try
            {
                System.IO.File.AppendAllText(log, "HYPHEN breaks " + breaks.Count + " sure: " + string.Join(" | ", breaks.Where(x => x.Pair.Length > 0 && x.Joined.Length > 0 && _plainWords.Contains(x.Pair + x.Joined) && !_hyphenWords.Contains(x.Pair + "-" + x.Joined)).Take(12).Select(x => x.Pair + "+" + x.Joined)) + "\n");
            }
            catch
            {
            }
        }
    }

    // The spelling dictionary that agrees best with the document's plain words, found once; none where no
    // available dictionary knows more than six in ten of them.
    private HunspellSpellChecker? HyphenDictionary()
    {
        if (_hyphenDictionaryTried)
        {
            return _hyphenDictionary;
        }
        // Set before the attempt, so a failed or empty search is never repeated.
        _hyphenDictionaryTried = true;
        try
        {
            // Ordinal sorting and taking the first 400 keep the sample the same from run to run;
            // fewer than 8 words gives no dictionary.
            var sample = _plainWords.Where(w => w.Length >= 4 && w.All(char.IsLetter)).OrderBy(w => w, StringComparer.Ordinal).Take(400).ToList();
            if (sample.Count < 8)
            {
                return null;
            }
            // A dictionary must know more than 60% of the sample; with strict comparison, a tie
            // goes to the tag listed earlier.
            var best = 0.6;
            foreach (var tag in new[] { "en-US", "en-GB", "de-DE", "fr-FR", "es-ES" })
            {
                var checker = new HunspellSpellChecker(tag, null, "");
                if (!checker.IsAvailable)
                {
                    continue;
                }
                var agree = (double)sample.Count(w => checker.Check(w).Count == 0) / sample.Count;
                if (agree > best)
                {
                    best = agree;
                    _hyphenDictionary = checker;
                }
            }
        }
        catch
        {
            _hyphenDictionary = null;
        }
        var log = Environment.GetEnvironmentVariable("TORSALIO_RULES");
        if (!string.IsNullOrEmpty(log))
        {
            try
            {
                System.IO.File.AppendAllText(log, "HYPHEN dictionary: " + (_hyphenDictionary?.LanguageTag ?? "none") + " of " + string.Join(",", new[] { "en-US", "en-GB", "de-DE", "fr-FR", "es-ES" }.Select(t => t + "=" + new HunspellSpellChecker(t, null, "").IsAvailable)) + "\n");
            }
            catch
            {
            }
        }
        return _hyphenDictionary;
    }
}
