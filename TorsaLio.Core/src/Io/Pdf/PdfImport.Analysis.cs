/*
 * Works out page layout from text blocks and ruling segments read from a PDF with PdfPig, in page
 * coordinates where y grows upward. FindFootnotes looks on each page for a short rule with smaller
 * numbered text under it. It turns that text into footnotes, moves those blocks out of _blocks,
 * and marks the raised digits above the rule that call each note. BuildFootnotes later turns the
 * notes kept in _foundNotes into document paragraphs. SeveralParagraphsIn, PageBorderAt, SideWidth
 * and BoxOf are geometric tests on lines, margins, rules and the boxes in _boxes.
 */
using TorsaLio.L10n;
using TorsaLio.Model;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    /// <summary>Finds footnotes: the blocks below a short horizontal separator rule near the
    /// foot of a page, each starting with its number, and links them to the raised numbers
    /// that call them in the text above the rule.</summary>
    private void FindFootnotes()
    {
        foreach (PageInfo pi in _pages)
        {
            // Candidates are blocks that start or end on this page, have lines, sit below the top
            // margin and have a first baseline more than 36 points above the bottom margin.
            List<Block> onPageBlocks = _blocks.Where(bk => (bk.Page == pi.Index || bk.LastPage == pi.Index) &&
                bk.Lines.Count > 0 && bk.Bottom < pi.H - _mT &&
                bk.Lines[0].Baseline > _mB + 36 &&
                bk.Lines[0].Baseline < pi.H - _mT).ToList();
            if (onPageBlocks.Count == 0)
            {
                continue;
            }
            // The leftmost candidate edge stands for the text's left edge, which a separator rule
            // must start at.
            double noteLeft = onPageBlocks.Min(b => b.Left);
            double textWidth = _pageW - _mL - _mR;
            // A separator is a thin horizontal rule, at least sixty points long and at most half
            // the text width, that starts at the left edge of the text and crosses no vertical
            // rule, as the frame of a table would.
            List<Seg> seps = new List<Seg>();
            foreach (Seg r in pi.Rules)
            {
                // Only horizontal rules up to 1.6 points thick count; a 2-point bar is rejected as
                // too heavy.
                if (!r.Horizontal || r.Width > 1.6)
                {
                    continue;
                }
                double len = r.To - r.From;
                // With a 450-point text width, a rule must be 60 to 225 points long.
                if (len < 60 || len > textWidth * 0.5)
                {
                    continue;
                }
                if (Math.Abs(r.From - noteLeft) > 6)
                {
                    continue;
                }
                // A vertical rule touching this one within 1.5 points, both along the rule and
                // across it, marks it as part of a frame.
                if (pi.Rules.Any(v => !v.Horizontal && v.From <= r.Pos + 1.5 && v.To >= r.Pos - 1.5 &&
                    v.Pos >= r.From - 1.5 && v.Pos <= r.To + 1.5))
                {
                    continue;
                }
                seps.Add(r);
            }
            // Rules are tried from highest to lowest; the break at the end of the loop means at
            // most one separator per page is accepted.
            foreach (Seg sep in seps.OrderByDescending(r => r.Pos))
            {
                // Blocks under the rule on this page, less than 0.6 text widths below it, starting
                // in the left 15% of the text, sorted top-first.
                List<Block> below = onPageBlocks.Where(b => b.Page == pi.Index &&
                    b.Bottom < sep.Pos - 3 && sep.Pos - b.Bottom < 0.6 * textWidth &&
                    b.Left < _mL + textWidth * 0.15).OrderByDescending(b => b.Top).ToList();
                // The top block must lie close under the rule: with size 10, a gap over 30 points
                // rejects this rule and moves on to the next lower one.
                if (below.Count == 0 || sep.Pos - below[0].Top > 3 * below[0].Size)
                {
                    continue;
                }
                // When TORSALIO_NOTES names a file, a trace of the rule and the first three lines
                // of each block under it is appended there; any write error is swallowed so the
                // import goes on.
                string env = Environment.GetEnvironmentVariable("TORSALIO_NOTES");
                if (!string.IsNullOrEmpty(env))
                {
                    try
                    {
                        System.IO.File.AppendAllLines(env,
                            new[] { $"page {pi.Index + 1} rule y={sep.Pos:0.0} x={sep.From:0.0}-{sep.To:0.0}" }
                                .Concat(below.SelectMany(bk => bk.Lines.Take(3).Select(line => FormattableString.Invariant(
                                    $"  y {line.Baseline:0.0} c{line.Left:0}-{line.Right:0} {line.Size:0.0} digits [{string.Join(' ', line.Words.SelectMany(w => w.Letters.Select(x => x.Value)))}] raised [{string.Join(' ', line.Words.SelectMany(w => w.Letters.Where(x => RaisedDigit(x, line, pi)).Select(x => x.Value)))}] nl {(line.Words.Count > 0 && line.Words[0].Letters.Count(x => RaisedDigit(x, line, pi)) > 0 ? LetterBaseX(line.Words[0]) : -1.0):0.0}")))));
                    }
                    catch
                    {
                    }
                }
                List<NoteFound> found = new List<NoteFound>();
                NoteFound? lastNote = null;
                bool take = true;
                var joined = new List<(Block b, NoteFound f, int skip)>();
                // Carries across all blocks under the rule, so numbering must climb by one from
                // block to block as well as within one.
                int nextNumber = -1;
                // A block may hold several footnotes: cut it at each line that begins with the
                // next footnote number.
                var pieces = new List<(Block b, int skip, string mark)>();
                foreach (Block bk in below)
                {
                    int start = 0, skip0 = 0;
                    string mark0 = "";
                    for (int k = 0; k < bk.Lines.Count; k++)
                    {
                        Word? lw = bk.Lines[k].Words.Count > 0 ? bk.Lines[k].Words[0] : null;
                        string lt = lw?.Text ?? "";
                        int dn = 0;
                        while (dn < lt.Length && char.IsAsciiDigit(lt[dn]))
                        {
                            dn++;
                        }
                        // Up to three leading ASCII digits give the candidate number; no digits or
                        // more than three give -1.
                        int lv = dn > 0 && dn <= 3 ? int.Parse(lt.Substring(0, dn)) : -1;
                        // A leading number counts as a footnote mark if the digits make the whole
                        // word, are followed by ')' or '.', or their first letter is set at 85% of
                        // the line size or smaller.
                        bool markIn = lv > 0 && lw != null && dn <= lw.Letters.Count &&
                            (dn == lt.Length || lt[dn] == ')' || lt[dn] == '.' ||
                             SizeOf(lw.Letters[0]) <= 0.85 * bk.Lines[k].Size);
                        // The first mark is taken at any value, then only the next one: after 3, a
                        // line starting "4" opens a note, while one starting "7" stays in the
                        // current piece.
                        if (markIn && (nextNumber < 0 || lv == nextNumber + 1))
                        {
                            if (k > start)
                            {
                                // The lines before this mark close the previous piece, keeping the
                                // previous mark and skip count.
                                pieces.Add((PieceOf(bk,
                                    bk.Lines.GetRange(start, k - start), null), skip0, mark0));
                            }
                            start = k;
                            skip0 = dn;
                            mark0 = lt.Substring(0, dn);
                            nextNumber = lv;
                        }
                    }
                    // The remaining lines form the last piece of the block; if the block has no
                    // mark they form one unmarked piece with skip 0.
                    pieces.Add((PieceOf(bk,
                                        bk.Lines.GetRange(start, bk.Lines.Count - start), null), skip0, mark0));
                }
                foreach ((Block piece, int skip0, string mark0) in pieces)
                {
                    Block bk = piece;
                    int skip = skip0;
                    // A piece with a mark opens a new note; skip holds how many leading letters
                    // are the number itself.
                    if (skip > 0)
                    {
                        string mark = mark0;
                        lastNote = new NoteFound { Page = pi.Index, Mark = mark };
                        found.Add(lastNote);
                        joined.Add((bk, lastNote, skip));
                    }
                    else if (lastNote != null)
                    {
                        // An unmarked piece continues the note opened just before it on this page.
                        joined.Add((bk, lastNote, 0));
                    }
                    else if (_foundNotes.Count > 0 && _foundNotes[_foundNotes.Count - 1].Page == pi.Index - 1)
                    {
                        lastNote = _foundNotes[_foundNotes.Count - 1];
                        joined.Add((bk, lastNote, 0));
                    }
                    else
                    {
                        // Unmarked text that continues nothing means this is not a footnote area,
                        // and the whole rule is dropped.
                        take = false;
                        break;
                    }
                }
                if (!take || joined.Count == 0)
                {
                    continue;
                }
                // The text below the rule must be smaller than what is above it.
                List<Line> bel = below.SelectMany(b => b.Lines).Where(l => l.Words.Count > 0).ToList();
                List<Line> abv = onPageBlocks.Where(b => b.Bottom >= sep.Pos - 3 && b.Page == pi.Index)
                    .SelectMany(b => b.Lines).Where(l => l.Words.Count > 0).ToList();
                // The call check below runs only when there is text on both sides and at least one
                // new note was opened under the rule.
                if (abv.Count > 0 && bel.Count > 0 && found.Count > 0)
                {
                    // Otherwise the number of the first footnote must be found raised in the
                    // text above the rule.
                    double Common(List<Line> hy) => hy.GroupBy(l => Math.Round(l.Size * 2) / 2)
                        .OrderByDescending(id => id.Sum(l => l.Words.Sum(w => w.Letters.Count))).First().Key;
                    // Notes at size 8 under 10-point text pass at once (8 is not above 9.5); at
                    // similar sizes the first note's number must appear as a raised call above the
                    // rule.
                    if (Common(bel) > Common(abv) * 0.95)
                    {
                        bool con = false;
                        foreach (Line l in abv)
                        {
                            foreach (Word w in l.Words)
                            {
                                for (int k = 0; k < w.Letters.Count && !con; k++)
                                {
                                    if (!RaisedDigit(w.Letters[k], l, pi))
                                    {
                                        continue;
                                    }
                                    // Runs of adjacent raised digits are read as one number, so a
                                    // raised "1" and "2" next to each other give "12", not 1 and
                                    // 2.
                                    int n2 = 1;
                                    while (k + n2 < w.Letters.Count && RaisedDigit(w.Letters[k + n2], l, pi))
                                    {
                                        n2++;
                                    }
                                    if (string.Concat(w.Letters.Skip(k).Take(n2).Select(x => x.Value)) == found[0].Mark)
                                    {
                                        con = true;
                                    }
                                    k += n2 - 1;
                                }
                                if (con)
                                {
                                    break;
                                }
                            }
                            if (con)
                            {
                                break;
                            }
                        }
                        if (!con)
                        {
                            continue;
                        }
                    }
                }
                // Only now, with the rule accepted, are the pieces committed to their notes with
                // their skip counts.
                foreach ((Block b, NoteFound f, int skp) in joined)
                {
                    b.SkipLetters = skp;
                    f.Blocks.Add(b);
                }
                foreach (Block bk in below)
                {
                    // The blocks under the rule leave _blocks and the candidate list, so they no
                    // longer count as body text.
                    _blocks.Remove(bk);
                    onPageBlocks.Remove(bk);
                }
                // Calls: raised digits on the lines of the page whose number is that of a
                // footnote found below the rule.
                string envn = Environment.GetEnvironmentVariable("TORSALIO_NOTES");
                if (!string.IsNullOrEmpty(envn))
                {
                    try
                    {
                        System.IO.File.AppendAllLines(envn,
                            _blocks.Where(bk => bk.Page == pi.Index && bk.Bottom >= sep.Pos - 3).Take(3)
                                .SelectMany(bk => bk.Lines.Take(12).Select(line => $"  raised? page {pi.Index + 1} y {line.Baseline:0.0} size {line.Size:0.0} [{string.Join(' ', line.Words.SelectMany(w => w.Letters.Select(x => x.Value)))}] raised [{string.Join(' ', line.Words.SelectMany(w => w.Letters.Where(x => RaisedDigit(x, line, pi)).Select(x => x.Value)))}] {(line.Words.Count > 0 && line.Words[0].Letters.Count(x => RaisedDigit(x, line, pi)) > 0 ? LetterBaseX(line.Words[0]) : -1.0):0.0} nl {(line.Words.Count > 0 && line.Words[0].Letters.Count(x => RaisedDigit(x, line, pi)) > 0 ? LetterBaseX(line.Words[0]) : -1.0):0.0}")));
                    }
                    catch
                    {
                    }
                }
                foreach (Block b in _blocks.Where(b => b.Page == pi.Index && b.Bottom >= sep.Pos - 3).ToList())
                {
                    foreach (Line l in b.Lines.Where(line => line.Words.Count > 0))
                    {
                        foreach (Word w in l.Words)
                        {
                            for (int k = 0; k < w.Letters.Count; k++)
                            {
                                if (!RaisedDigit(w.Letters[k], l, pi))
                                {
                                    continue;
                                }
                                int n = 1;
                                while (k + n < w.Letters.Count && RaisedDigit(w.Letters[k + n], l, pi))
                                {
                                    n++;
                                }
                                string mark = string.Concat(w.Letters.Skip(k).Take(n).Select(x => x.Value));
                                // Each note is called once: a second raised "2" on the page finds
                                // the first note already called and is left as plain text.
                                NoteFound? fd = found.FirstOrDefault(f => !f.Called && f.Mark == mark);
                                if (fd != null)
                                {
                                    (b.NoteRefs ??= new Dictionary<Letter, (int, Footnote)>(
                                        ReferenceEqualityComparer.Instance))[w.Letters[k]] = (n, fd.Note);
                                    fd.Called = true;
                                }
                                k += n - 1;
                            }
                        }
                    }
                }
                // Uncalled footnotes are called at the end of the last paragraph of their page.
                Block? lastBlock = _blocks.Where(b => b.Page == pi.Index)
                    .OrderBy(x => x.Bottom).FirstOrDefault();
                lastBlock ??= _blocks.LastOrDefault(b => b.Page == pi.Index);
                Block? target = lastBlock;
                foreach (NoteFound fd in found.Where(f => !f.Called))
                {
                    // This counter accumulates over every page and sizes the single warning added
                    // after the loop.
                    _uncalledNotes++;
                    if (target != null)
                    {
                        (target.NotesAtEnd ??= new List<Footnote>()).Add(fd.Note);
                    }
                }
                _foundNotes.AddRange(found);
                break;
            }
        }
        if (_uncalledNotes > 0)
        {
            // One localized summary message is added for all uncalled notes rather than one per
            // page.
            _notes.Add(L.T("Footnotes whose number was not found in the text, called at the end of the last paragraph of their page: {0}.", _uncalledNotes));
        }
    }

    /// <summary>Whether the letter is a single digit, set smaller than its line and raised
    /// well above the line's base line.</summary>
    private static bool RaisedDigit(Letter l, Line line, PageInfo pi) =>
        l.Value.Length == 1 && char.IsAsciiDigit(l.Value[0]) && SizeOf(l) <= 0.85 * line.Size &&
        l.StartBaseLine.Y - pi.OY > line.Baseline + 0.12 * line.Size;

    /// <summary>
    /// Builds the body of each collected footnote; a note that already has paragraphs is skipped,
    /// so a repeated call adds nothing twice.
    /// </summary>
    private void BuildFootnotes(Document doc)
    {
        (double L, double R) = (_mL, _pageW - _mR);
        foreach (NoteFound nf in _foundNotes)
        {
            if (nf.Note.Paragraphs.Count > 0)
            {
                continue;
            }
            foreach (Block b in nf.Blocks)
            {
                Paragraph fp = MakeParagraph(doc, b, (L, R));
                // The FootnoteText style is used only if the document defines it; otherwise the
                // paragraph keeps the style MakeParagraph gave it.
                if (doc.Styles.Contains("FootnoteText"))
                {
                    fp.StyleId = "FootnoteText";
                }
                // Indents taken from the PDF geometry are cleared so the paragraph style governs
                // layout.
                fp.Format.LeftIndent = null;
                fp.Format.FirstLineIndent = null;
                // Only the note's first paragraph gets the reference mark: a superscript reference
                // run, with the first text run trimmed and then given a single leading space.
                if (nf.Note.Paragraphs.Count == 0)
                {
                    if (fp.Runs.Count > 0 && fp.Runs[0].Kind == RunKind.Text)
                    {
                        fp.Runs[0].Text = " " + fp.Runs[0].Text.TrimStart();
                    }
                    fp.Runs.Insert(0, Run.FootnoteRefRun(null, new RunFormat { Vertical = VerticalPosition.Superscript }));
                }
                nf.Note.Paragraphs.Add(fp);
            }
            // A note with no blocks still gets a Normal paragraph that holds just the reference
            // mark.
            if (nf.Note.Paragraphs.Count == 0)
            {
                Paragraph fp = new Paragraph { StyleId = "Normal" };
                fp.Runs.Add(Run.FootnoteRefRun(null, new RunFormat { Vertical = VerticalPosition.Superscript }));
                nf.Note.Paragraphs.Add(fp);
            }
        }
    }

    /// <summary>Whether the text lines inside the given edges hold more than one paragraph:
    /// rows of different sizes, a gap wider than the line pitch, or a row other than the last
    /// that ends well short of the right edge.</summary>
    private bool SeveralParagraphsIn(int page, double bl, double br, double bt, double bb)
    {
        // Lines of text blocks on the page whose baseline lies between bb and bt and that overlap
        // the box horizontally, ordered top to bottom.
        List<Line> lines = _blocks.Where(b => b.Kind == BlockKind.Text)
            .SelectMany(b => b.Lines).Where(l => l.Page == page && l.Baseline <= bt && l.Baseline >= bb &&
                l.Right > bl && l.Left < br).OrderByDescending(l => l.Baseline).ToList();
        if (lines.Count == 0)
        {
            return false;
        }
        // When TORSALIO_RULES names a file, a summary of the box and its lines is appended there
        // for tracing.
        string env = Environment.GetEnvironmentVariable("TORSALIO_RULES");
        if (!string.IsNullOrEmpty(env))
        {
            System.IO.File.AppendAllText(env,
                FormattableString.Invariant($"SEVERAL page {page} box {bl:0.0}..{br:0.0} {bb:0.0}..{bt:0.0} lines {lines.Count} minL {lines.Min(l => l.Left):0.0} maxR {lines.Max(l => l.Right):0.0} sizes {string.Join(' ', lines.Select(l => l.Size.ToString("0.0")).Distinct())} bases {string.Join(' ', lines.Take(6).Select(l => l.Baseline.ToString("0")))}") + "\n");
        }
        // A line sticking out of the box by more than a point means the text is not confined to
        // this box, so the answer is no.
        if (lines.Any(l => l.Left < bl - 1 || l.Right > br + 1))
        {
            return false;
        }
        // Lines whose base lines lie within a point of each other make one row.
        List<(double Base, double Left, double Right, double Size)> rows = new();
        foreach (Line l in lines)
        {
            // Lines are sorted top-down, so only the row just before needs checking; baselines
            // 700.0 and 700.8 form one row, 700 and 698 two.
            if (rows.Count > 0 && Math.Abs(rows[^1].Base - l.Baseline) <= 1)
            {
                rows[^1] = (rows[^1].Base, Math.Min(rows[^1].Left, l.Left),
                    Math.Max(rows[^1].Right, l.Right), Math.Max(rows[^1].Size, l.Size));
                continue;
            }
            rows.Add((l.Baseline, l.Left, l.Right, l.Size));
        }
        if (rows.Count < 2)
        {
            return false;
        }
        // Any row more than 0.6 points bigger or smaller than the first one, such as a 12-point
        // heading over 10-point text, means separate paragraphs.
        if (rows.Any(r => Math.Abs(r.Size - rows[0].Size) > 0.6))
        {
            return true;
        }
        List<double> gaps = Enumerable.Range(1, rows.Count - 1).Select(i => rows[i - 1].Base - rows[i].Base).ToList();
        // The smallest gap is taken as the line pitch: with pitch 12, a gap over 15.5 points
        // counts as a paragraph break.
        double pitch = gaps.Min();
        if (gaps.Any(g => g > 1.25 * pitch + 0.5))
        {
            return true;
        }
        // A row before the last that ends well short of the right edge ends a paragraph.
        double descent = rows.Max(r => r.Right) - rows.Min(r => r.Left);
        // The last row is left out, since a paragraph's final line is expected to end short.
        for (int k = 0; k + 1 < rows.Count; k++)
        {
            if (rows.Max(r => r.Right) - rows[k].Right > Descent * descent)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a box with these edges lies outside the margins and spans most of the
    /// page, as a page border does.</summary>
    private bool PageBorderAt(double bl, double br, double bt, double bb)
    {
        // The nearer of the two side margins is used for both sides, so a narrow margin on either
        // side sets the test.
        double m = Math.Min(_mL, _mR);
        // Each edge must lie more than 3 points outside its margin and also reach past 20% from
        // that side of the page, so a frame around a small figure in the margin does not count.
        return bl < m - 3 && br > _pageW - m + 3 && bb < _mB - 3 && bt > _pageH - _mT + 3 &&
            bl < 0.2 * _pageW && br > 0.8 * _pageW && bb < 0.2 * _pageH && bt > 0.8 * _pageH;
    }

    /// <summary>The width of the widest rule of a box side at the given position, rounded to
    /// an eighth of a point; zero if there is none.</summary>
    private static double SideWidth(List<Seg> side, double at)
    {
        // Rules within 0.75 points of the position count as this side; several overlapping strokes
        // give the widest one.
        List<double> w = side.Where(r => Math.Abs(r.Pos - at) <= 0.75).Select(r => r.Width).ToList();
        // Rounding to eighths merges near widths: 0.7 becomes 5.6 eighths, rounded to 6, giving
        // 0.75.
        return w.Count > 0 ? Math.Round(w.Max() * 8) / 8 : 0;
    }

    /// <summary>
    /// Finds the box that holds a block, or null; blocks with no lines or spanning two pages never
    /// belong to a box.
    /// </summary>
    private Box? BoxOf(Block b)
    {
        if (b.Lines.Count == 0 || b.Page != b.LastPage)
        {
            return null;
        }
        // The test uses the block's horizontal centre and its first and last baselines, so a block
        // slightly wider than its box still matches.
        double cx = (b.Left + b.Right) / 2;
        double top = b.Lines[0].Baseline;
        double bot = b.Lines[^1].Baseline;
        // The first matching box in _boxes order wins when boxes nest or overlap.
        foreach (Box box in _boxes)
        {
            if (box.Page == b.Page && cx >= box.Left && cx <= box.Right &&
                top <= box.Top && top >= box.Bottom && bot <= box.Top && bot >= box.Bottom)
            {
                return box;
            }
        }
        return null;
    }
}
