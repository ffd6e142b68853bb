using System.Text;

namespace TorsaLio.Citations;

/// <summary>
/// Flatten the CSL render tree into a neutral token stream — text plus
/// formatting and quote markers — shared by the HTML and run-based
/// serializers, together with the punctuation placement both rely on.
/// <para>
/// The rules: a comma or full stop right after a closing quote moves inside
/// it when the locale says so; a mark repeated across adjacent text collapses
/// (".." → ".", ", " + "," → ", "); a full stop after "!" or "?" is dropped,
/// while "!," keeps both; doubled spaces across text runs collapse.
/// Adjacency looks past markup (suppressed children) but stops at a quote.
/// </para>
/// </summary>
public static class CslFlatten
{
    private const string Punct = ".,;:!?";

    public static List<CslToken> Tokens(CslOut root, CslLocaleChain loc)
    {
        var list = new List<CslToken>();
        Emit(root, 0, new Dictionary<string, string>());
        return list;

        void Emit(CslOut o, int quoteDepth, Dictionary<string, string> active)
        {
            if (o is CslText t) { if (t.Text.Length > 0) list.Add(CslToken.T(t.Text)); return; }
            var s = (CslSpan)o;
            // An empty span emits nothing at all, not even quote glyphs or tags.
            if (s.IsEmpty) return;
            var opened = new List<string>();
            // Each span works on its own copy of the active styles, so a child's changes never
            // reach its siblings.
            var now = new Dictionary<string, string>(active);

            void Apply(string key, string? value)
            {
                if (value == null) return;
                // normal/none/baseline restore what the enclosing context had;
                // applying them statically would clobber outer markup like
                // <i>…’Twas a <span normal><span italic>Nuit</span></span>…</i>.
                if (key == "font-style" && value == "italic" && now.TryGetValue("font-style", out var cur) && cur == "italic") { value = "normal"; }
                else if (key == "font-style" && value == "normal" && !now.ContainsKey("font-style")) return;
                // Bold inside bold toggles to normal, the same way italic inside italic does.
                if (key == "font-weight" && value == "bold" && now.TryGetValue("font-weight", out var cw) && cw == "bold") value = "normal";
                if (key == "font-variant" && value == "small-caps" && now.TryGetValue("font-variant", out var cv) && cv == "small-caps") value = "normal";
                // A reset with nothing to reset emits no tag.
                if (key == "font-variant" && value == "normal" && !now.ContainsKey("font-variant")) return;
                if (key == "font-weight" && value == "normal" && !now.ContainsKey("font-weight")) return;
                if (key == "text-decoration" && value == "none" && !now.ContainsKey("text-decoration")) return;
                if (key == "vertical-align" && value == "baseline" && !now.ContainsKey("vertical-align")) return;
                // The serializers match on this exact "property:value" form.
                var tag = key + ":" + value;
                list.Add(new CslToken('<', tag)); opened.Add(tag);
                // A reset removes the key, so a nested italic opens a fresh tag instead of
                // toggling.
                if (value is "normal" or "none" or "baseline") now.Remove(key);
                else now[key] = value;
            }

            // Display opens first so that it closes last, outside every style tag.
            if (s.Display is { } disp) { list.Add(new CslToken('<', "display:" + disp)); opened.Add("display:" + disp); }
            if (s.NoDecor)
                // no-decor: reset every decoration active in the enclosing
                // context, so the block's delimiters don't inherit it;
                // decoration comes back only through the block's own
                // explicit tags.
                foreach (var key in active.Keys.ToList())
                {
                    var reset = key switch { "font-style" => "normal", "font-variant" => "normal",
                                             "font-weight" => "normal", "text-decoration" => "none",
                                             "vertical-align" => "baseline", _ => "" };
                    // Resets are also recorded in opened, so they close together with this span.
                    if (reset.Length > 0) { list.Add(new CslToken('<', key + ":" + reset)); opened.Add(key + ":" + reset); now.Remove(key); }
                }
            Apply("font-style", s.FontStyle);
            Apply("font-variant", s.FontVariant);
            Apply("font-weight", s.FontWeight);
            Apply("text-decoration", s.TextDecoration);
            Apply("vertical-align", s.VerticalAlign);

            // Even depth uses the outer quote terms and odd depth the inner ones: depth 0 is
            // outer, 1 inner, 2 outer again.
            var depth = quoteDepth;
            if (s.Quotes)
            {
                list.Add(new CslToken('q', depth % 2 == 0 ? loc.TermText("open-quote") : loc.TermText("open-inner-quote")));
                depth++;
            }
            foreach (var c2 in s.Children) Emit(c2, depth, now);
            // The close uses the depth from before the increment, so it pairs with the glyph
            // opened above.
            if (s.Quotes) list.Add(new CslToken('Q', quoteDepth % 2 == 0 ? loc.TermText("close-quote") : loc.TermText("close-inner-quote")));

            // Closing in reverse order keeps the markers properly nested.
            for (int i = opened.Count - 1; i >= 0; i--) list.Add(new CslToken('>', opened[i]));
        }
    }

    // --- punctuation placement on the token stream ---

    public static List<CslToken> Punctuate(List<CslToken> tokens, bool punctuationInQuote)
    {
        // Works on a copy; the input list is left unchanged.
        var t = tokens.ToList();
        // previous non-empty text token, looking past markup (suppressed
        // children) but not past a quote glyph.
        int PrevText(int w)
        {
            for (var k = w - 1; k >= 0; k--)
                if (t[k].Kind == 't' && t[k].Value.Length > 0) return k;
                else if (t[k].Kind is 'Q' or 'q') return -1; // a real quote bounds the clash
            return -1;
        }

        // clash rules: (prev ends X, current starts Y) — see the rule list.
        for (int w = 0; w < t.Count; w++)
        {
            // Dropping a leading mark can leave an empty token; such tokens are skipped here and
            // by PrevText.
            if (t[w].Kind != 't' || t[w].Value.Length == 0) continue;
            var p = PrevText(w);
            if (p < 0) continue;
            var a = t[p].Value; var b = t[w].Value;
            var la = a[^1]; var fb = b[0];
            // text that doesn't start with punctuation: only a doubled space
            // collapses.
            if (Punct.IndexOf(fb) < 0)
            {
                // Example: "a " followed by " b" becomes "a " and "b".
                if (la == ' ' && fb == ' ') t[w] = CslToken.T(b[1..]);
                continue;
            }
            if (Punct.IndexOf(la) < 0)
            {
                // a mark repeated across a space (", " + ",") drops the second
                if (la == ' ' && a.Length > 1 && Punct.IndexOf(a[^2]) >= 0 && fb == a[^2])
                    t[w] = CslToken.T(b[1..]);
                continue;
            }
            // the same mark twice, or a full stop after '!'/'?', collapses
            var clash = fb == la
                || (fb == '.' && (la == '!' || la == '?'))
                || (fb == '.' && la == '!') || (fb == '.' && la == '?')
                || (fb == ',' && (la == '!' || la == '?'));
            // This runs after the clash test, so "!," and "?," always keep both marks.
            if (fb == ',' && (la == '!' || la == '?')) clash = false; // "!," keeps both
            // Example: "ed." followed by ". Paris" leaves "ed." and " Paris".
            if (clash) t[w] = CslToken.T(b[1..]);
        }

        // The clash rules stop at quote glyphs, so a mark after a closing quote reaches this pass
        // untouched.
        if (punctuationInQuote)
        {
            for (int w = 0; w < t.Count; w++)
            {
                if (t[w].Kind != 'Q') continue;
                // find next text; skip over markup
                int nx = w + 1;
                while (nx < t.Count && t[nx].Kind == '>') nx++;
                if (nx >= t.Count || t[nx].Kind != 't' || t[nx].Value.Length == 0) continue;
                var f = t[nx].Value[0];
                // Only commas and full stops move; ; : ! and ? stay outside the quote.
                if (f != ',' && f != '.') continue;
                char move = f;
                t[nx] = CslToken.T(t[nx].Value[1..]);
                // put it inside, before the quote glyph (skipping markup between
                // the preceding text and the glyph)
                int lp = w - 1; while (lp >= 0 && t[lp].Kind == '>') lp--;
                // With no text right before the glyph (an empty quote or an opening marker), the
                // mark is inserted directly before the glyph instead.
                if (lp >= 0 && t[lp].Kind == 't')
                {
                    // If the quoted text already ends in punctuation, the moved mark is dropped:
                    // “Why?”, gives “Why?”.
                    if (!(t[lp].Value.Length > 0 && Punct.IndexOf(t[lp].Value[^1]) >= 0))
                        t[lp] = CslToken.T(t[lp].Value + move);
                }
                else t.Insert(w, CslToken.T(move.ToString()));
            }
        }
        return t;
    }

    public static string Html(CslOut root, CslLocaleChain loc, bool punctuationInQuote)
    {
        // Punctuation rules run on tokens before escaping, so markup never counts as adjacent
        // text.
        var toks = Punctuate(Tokens(root, loc), punctuationInQuote);
        var sb = new StringBuilder();
        foreach (var (k, v) in toks)
            switch (k)
            {
                // Escape runs before Superscripts so the inserted sup tags stay markup. Straight
                // apostrophes become ’ in text only; quote glyphs pass unchanged.
                case 't': sb.Append(Superscripts(Escape(v.Replace('\'', '’')))); break;
                case 'Q': case 'q': sb.Append(Escape(v)); break;
                case '<': sb.Append(OpenTag(v)); break;
                case '>': sb.Append(CloseTag(v)); break;
            }
        // Only spaces that end up adjacent in the output string collapse; a tag between two spaces
        // keeps both.
        return CloseUpSpaces(sb.ToString());
    }

    // Collapse runs of plain spaces into one.
    private static string CloseUpSpaces(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c == ' ' && sb.Length > 0 && sb[^1] == ' ')
                continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    // Unicode superscript letters become <sup> with the plain letter.
    private static string Superscripts(string s)
    {
        if (!s.Any(ch => "ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻ".IndexOf(ch) >= 0)) return s;
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            // The two strings line up by index; both omit q.
            var i = "ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻ".IndexOf(ch);
            if (i >= 0) sb.Append("<sup>").Append("abcdefghijklmnoprstuvwxyz"[i]).Append("</sup>");
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// &amp; is replaced first so the entities produced for &lt; and &gt; are not escaped a second
    /// time.
    /// </summary>
    public static string Escape(string s)
        => s.Replace("&", "&#38;").Replace("<", "&#60;").Replace(">", "&#62;");

    /// <summary>
    /// An unknown tag opens a plain span, which the span default in CloseTag closes, so the output
    /// stays balanced.
    /// </summary>
    private static string OpenTag(string tag) => tag switch
    {
        "font-style:italic" => "<i>",
        "font-style:oblique" => "<span style=\"font-style:oblique;\">",
        "font-style:normal" => "<span style=\"font-style:normal;\">",
        "font-weight:bold" => "<b>",
        "font-weight:light" => "<span style=\"font-weight:light;\">",
        "font-weight:normal" => "<span style=\"font-weight:normal;\">",
        "font-variant:small-caps" => "<span style=\"font-variant:small-caps;\">",
        "font-variant:normal" => "<span style=\"font-variant:normal;\">",
        "text-decoration:underline" => "<span style=\"text-decoration:underline;\">",
        "text-decoration:none" => "<span style=\"text-decoration:none;\">",
        "vertical-align:sup" => "<sup>",
        "vertical-align:sub" => "<sub>",
        "vertical-align:baseline" => "<span style=\"baseline\">",
        // CSL display values become "csl-*" block divs.
        "display:block" => "<div class=\"csl-block\">",
        "display:left-margin" => "<div class=\"csl-left-margin\">",
        "display:right-inline" => "<div class=\"csl-right-inline\">",
        "display:indent" => "<div class=\"csl-indent\">",
        _ => "<span>",
    };

    /// <summary>
    /// This must mirror OpenTag: every tag without its own element here was opened as a span or,
    /// for display, a div.
    /// </summary>
    private static string CloseTag(string tag) => tag switch
    {
        "font-style:italic" => "</i>",
        "font-weight:bold" => "</b>",
        "vertical-align:sup" => "</sup>",
        "vertical-align:sub" => "</sub>",
        _ when tag.StartsWith("display:", StringComparison.Ordinal) => "</div>",
        _ => "</span>",
    };

    /// <summary>Text of the entry: the concatenated text of its pieces.</summary>
    public static string Text(CslOut root, CslLocaleChain loc, bool punctuationInQuote)
        => string.Concat(Pieces(root, loc, punctuationInQuote).Select(p => p.Text));

    /// <summary>
    /// Walk the token stream and emit (text, formattingStyle) pairs; quote
    /// glyphs count as text. <c>FormattingStyle</c> is the ordered join
    /// of every open formatting tag; when the name of a tag differs only in
    /// value (<c>font-style:italic</c> → <c>font-style:normal</c>)
    /// the older value is replaced. Adjacent text tokens with the same style are
    /// merged.
    /// </summary>
    public static List<(string Text, string FormattingStyle)> Pieces(CslOut root, CslLocaleChain loc, bool punctuationInQuote)
    {
        var toks = Punctuate(Tokens(root, loc), punctuationInQuote);
        var pieces = new List<(string Text, string FormattingStyle)>();
        var openTags = new List<string>();
        foreach (var (k, v) in toks)
        {
            switch (k)
            {
                case '<': openTags.Add(v); continue;
                case '>':
                    {
                        // Removes the most recent matching tag, which matches the nesting that
                        // Tokens emits.
                        var i = openTags.LastIndexOf(v);
                        if (i >= 0) openTags.RemoveAt(i);
                        continue;
                    }
            }
            // Apostrophes are replaced in text only, as in Html.
            var s = k == 't' ? v.Replace('\'', '’') : v;
            if (s.Length == 0) continue;
            var dict = new Dictionary<string, string>();
            foreach (var x in openTags)
            {
                var colon = x.IndexOf(':');
                // An inner tag overwrites an earlier tag for the same property; display tags carry
                // no style.
                if (colon > 0 && !x.StartsWith("display:", StringComparison.Ordinal))
                    dict[x[..colon]] = x;
            }
            // normal/none/baseline markers carry no formatting of their own
            var style = string.Join("|", dict.Values
                .Where(v => !v.EndsWith(":normal") && !v.EndsWith(":none") && !v.EndsWith(":baseline"))
                .OrderBy(v => v, StringComparer.Ordinal));
            // Because merging goes by style string, pieces split only where visible formatting
            // changes.
            if (pieces.Count > 0 && pieces[^1].FormattingStyle == style)
                pieces[^1] = (pieces[^1].Text + s, style);
            else
                pieces.Add((s, style));
        }

        // Collapse unit-boundary spaces and remove empty pieces.
        for (int i = 0; i < pieces.Count; i++)
        {
            var s = pieces[i].Text;
            // Repeats until no double space remains, so four spaces become one.
            for (; s.Contains("  "); s = s.Replace("  ", " ")) {}
            // Compares with the previous piece after its own collapse, so no space is doubled
            // across a style change.
            if (i > 0 && s.StartsWith(' ') && pieces[i - 1].Text.EndsWith(' ')) s = s[1..];
            pieces[i] = (s, pieces[i].FormattingStyle);
        }
        // Trimming a lone space can leave a piece empty.
        return pieces.Where(p => p.Text.Length > 0).ToList();
    }

    /// <summary>
    /// Plain text of the entry: walk the render tree once, discard formatting
    /// and quotes, concatenate text nodes.
    /// </summary>
    public static string Plain(CslOut root)
    {
        var sb = new StringBuilder();

        void Walk(CslOut o)
        {
            if (o is CslText t) sb.Append(t.Text);
            else foreach (var k in ((CslSpan)o).Children) Walk(k);
        }

        // Unlike Html and Pieces, no punctuation rules, quote glyphs or locale terms apply here.
        Walk(root);
        return sb.ToString();
    }
}
