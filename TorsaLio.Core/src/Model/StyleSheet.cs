using System.Text.RegularExpressions;

namespace TorsaLio.Model;

/// <summary>
/// Word's named styles. Saving Word-compatible .docx means tagging
/// "Heading 2" as <c>&lt;w:pStyle w:val="Heading2"/&gt;</c>; that's exactly what
/// <see cref="Style.Id"/> holds on save. Ids are matched case-insensitively.
/// </summary>
public sealed class StyleSheet
{
    public const string NormalId = "Normal";

    /// <summary>
    /// Ids compare case-insensitively here, so "heading1" and "Heading1" are one entry.
    /// </summary>
    private readonly Dictionary<string, Style> _styles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Document-default run formatting, under every style chain.</summary>
    public RunFormat DefaultRun { get; set; } = new RunFormat
    {
        FontFamily = "Times New Roman", FontSize = 12, Color = Rgb.Black,
    };

    /// <summary>Document-default paragraph formatting, under every style chain.</summary>
    public ParagraphFormat DefaultParagraph { get; set; } = new ParagraphFormat
    {
        LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1.15, SpaceAfter = 8,
    };

    public IEnumerable<Style> Styles => _styles.Values;

    /// <summary>
    /// A null or unknown id gives null, so callers can pass a missing rStyle or pStyle straight
    /// through.
    /// </summary>
    public Style? Get(string? id) =>
        id is not null && _styles.TryGetValue(id, out var s) ? s : null;

    /// <summary>The style of that id, else Normal (made when the sheet has none), for editors
    /// that always need a style in hand.</summary>
    public Style GetOrNormal(string? id) =>
        Get(id) ?? Get(NormalId) ?? new Style { Id = NormalId, Name = NormalId, NextStyle = NormalId };

    /// <summary>
    /// Replaces any style whose id matches case-insensitively rather than throwing, so a later Add
    /// of the same id wins.
    /// </summary>
    public void Add(Style s) => _styles[s.Id] = s;

    public bool Remove(string id) => _styles.Remove(id);

    public bool Contains(string id) => _styles.ContainsKey(id);

    /// <summary>
    /// The formatting a Word character style contributes, resolved to the run
    /// that <c>&lt;w:rStyle&gt;</c> would otherwise carry unvalidated.
    /// <para>
    /// Only when <paramref name="id"/> names a character style is anything
    /// returned; its chain is then walked and only links that are character
    /// styles themselves are folded in, so a paragraph-style base contributes
    /// nothing.
    /// </para>
    /// </summary>
    public RunFormat CharLook(string? id)
    {
        var look = new RunFormat();
        var style = Get(id);
        // A paragraph style, an unknown id or null yields an empty run, not that style's run
        // formatting.
        if (style is null || style.Kind != StyleKind.Character) return look;

        // Chain runs outermost ancestor first, so a nearer character style is merged after its
        // bases.
        foreach (var link in Chain(id))
            if (link.Kind == StyleKind.Character) look = look.MergedWith(link.Run);
        // The result is plain formatting; clearing CharStyle keeps any style reference merged from
        // a link out of the returned look.
        look.CharStyle = null;
        return look;
    }

    /// <summary>
    /// The character styles worth offering for direct, per-run application,
    /// ordered by name. <see cref="Style.Hidden"/> styles stay out of the UI's way.
    /// </summary>
    public List<Style> CharacterChoices() =>
        _styles.Values.Where(s => s.Kind == StyleKind.Character && !s.Hidden)
            .OrderBy(s => s.Name)
            .ToList();

    /// <summary>
    /// The styles worth offering in a paragraph-style control, in the order
    /// Word shows them: Normal, then outline headings, then the rest
    /// by name. <see cref="Style.Hidden"/> styles stay out of the UI's way.
    /// </summary>
    public List<Style> ParagraphChoices() =>
        _styles.Values.Where(s => s.Kind == StyleKind.Paragraph && !s.Hidden)
            .OrderBy(s => s.Id == NormalId ? 0 : IsHeading(s) ? 1 : 2)
            .ThenBy(s => IsHeading(s) ? s.OutlineLevel : 0)
            .ThenBy(s => s.Name)
            .ToList();

    /// <summary>
    /// Formatting a paragraph actually renders with: document defaults, then
    /// <paramref name="tableStyle"/> (a table's conditional look), then the
    /// style chain outermost-ancestor-first.
    /// </summary>
    public ParagraphFormat ResolveParagraph(string? styleId)
        => ResolveParagraph(styleId, tableStyle: null);

    public ParagraphFormat ResolveParagraph(string? styleId, ParagraphFormat? tableStyle)
    {
        // A copy, so the returned format is never the sheet's DefaultParagraph instance itself.
        var eff = DefaultParagraph.Clone();
        if (tableStyle is not null) eff = eff.MergedWith(tableStyle);
        // Merged after the table look, so every style in the chain is layered over it, and both
        // over the document defaults.
        foreach (var s in Chain(styleId)) eff = eff.MergedWith(s.Paragraph);
        return eff;
    }

    /// <summary>Run formatting resolved through the style chain (property inheritance).</summary>
    public RunFormat ResolveRun(string? styleId)
    {
        // A copy, so the returned run is never the sheet's DefaultRun instance itself.
        var eff = DefaultRun.Clone();
        foreach (var s in Chain(styleId)) eff = eff.MergedWith(s.Run);
        return eff;
    }

    /// <summary>
    /// Effective outline level 1..9, or 0 for body text.
    /// </summary>
    public int OutlineLevel(string? styleId)
    {
        var chain = Chain(styleId);
        // The search stops at the first link with a positive level; a level of 10 or more gives 0
        // without looking further up. For example, a style at level 10 based on Heading2 yields 0,
        // not 2.
        for (int i = chain.Count - 1; i >= 0; i--)     // nearest explicit level wins
            if (chain[i].OutlineLevel > 0)
                return chain[i].OutlineLevel < 10 ? chain[i].OutlineLevel : 0;   // 10 = body text
        // Reached when no link sets a positive level, including a null or unknown id, which gives
        // an empty chain.
        return 0;
    }

    /// <summary>Styles from outermost ancestor to styleId itself, cycle-safe.</summary>
    public List<Style> Chain(string? styleId)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var chain = new List<Style>();
        // A BasedOn id that isn't in the sheet ends the walk there. A cycle ends at the first
        // repeat: with A based on B and B based on A, Chain("A") is [B, A].
        for (Style? s = Get(styleId); s is not null && seen.Add(s.Id); s = Get(s.BasedOn))
            chain.Add(s);
        // Built nearest-first while walking BasedOn, then reversed so callers can merge in order
        // and let the nearest style win.
        chain.Reverse();
        return chain;
    }

    public StyleSheet Clone()
    {
        var c = new StyleSheet
        {
            DefaultRun = DefaultRun.Clone(),
            DefaultParagraph = DefaultParagraph.Clone(),
        };
        // Each style is cloned too, so editing the copy's styles leaves this sheet's styles
        // unchanged.
        foreach (var s in _styles.Values) c.Add(s.Clone());
        return c;
    }

    // ---- built-in vocabulary ---------------------------------------------

    /// <summary>
    /// True for the built-in Word style vocabulary: any id or name from
    /// <see cref="CreateDefault"/>, or a name led by a built-in style's word.
    /// Matched by name rather than <see cref="Style.BuiltIn"/>, which most
    /// editors never set.
    /// </summary>
    public static bool IsBuiltIn(Style s)
    {
        // Both the id ("Heading1") and the display name ("heading 1") are in the set, so either
        // form matches.
        if (BuiltInIds.Value.Contains(s.Id) || BuiltInIds.Value.Contains(s.Name)) return true;
        // Only the trimmed name goes through the lead-word pattern; the id is checked against the
        // set alone.
        var n = s.Name.Trim();
        // A variant of a built-in looks like "Heading 1 Char" or "Normal
        // Table": a built-in lead word, optionally followed by more.
        return Regex.IsMatch(n, @"^(normal|heading \d|toc \d|index \d|index heading|list|body text|table|footnote|endnote|annotation|caption|title|subtitle|quote|intense quote|no spacing|block text|plain text|salutation|signature|closing|date|e-mail signature|envelope|macro text|message header|html|balloon text|bibliography|header|footer|hyperlink|strong|emphasis|book title|subtle|intense)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Built once from a fresh default sheet. Lazy's default mode runs the factory on one thread
    /// only, even under concurrent first use.
    /// </summary>
    private static readonly Lazy<HashSet<string>> BuiltInIds = new(() =>
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in CreateDefault().Styles) { ids.Add(s.Id); ids.Add(s.Name); }
        return ids;
    });

    /// <summary>True for a style with an outline level of 1..9.</summary>
    internal static bool IsHeading(Style s)
    {
        // Same 1..9 range as OutlineLevel(); 0 and 10 or more count as body text.
        int level = s.OutlineLevel;
        return level > 0 && level < 10;
    }

    /// <summary>
    /// Word's default styles. Normal is the base; everything else extends it.
    /// </summary>
    public static StyleSheet CreateDefault()
    {
        // Normal has no BasedOn, so it ends every chain; styles below that name it as a base
        // resolve on top of it.
        var sheet = new StyleSheet();
        // Normal sets no spacing: document defaults carry the look.
        sheet.Add(new Style { Id = NormalId, Name = NormalId, NextStyle = NormalId });

        sheet.Add(new Style
        {
            Id = "Title", Name = "Title", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat { Alignment = Alignment.Center, SpaceAfter = 24,
                SpaceBefore = 48, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontSize = 28, Bold = true },
        });
        sheet.Add(new Style
        {
            Id = "Subtitle", Name = "Subtitle", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat { Alignment = Alignment.Center, SpaceAfter = 18 },
            Run = new RunFormat { FontSize = 16, Italic = true },
        });

        // ---- headings: outline level in Style.OutlineLevel, not the id ----
        sheet.Add(new Style
        {
            Id = "Heading1", Name = "heading 1", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 1,
            Paragraph = new ParagraphFormat { SpaceBefore = 24, SpaceAfter = 12, KeepWithNext = true,
                LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontSize = 20, Bold = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading2", Name = "heading 2", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 2,
            Paragraph = new ParagraphFormat { SpaceBefore = 18, SpaceAfter = 6, KeepWithNext = true },
            Run = new RunFormat { FontSize = 16, Bold = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading3", Name = "heading 3", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 3,
            Paragraph = new ParagraphFormat { SpaceBefore = 12, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 13, Bold = true, Italic = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading4", Name = "heading 4", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 4,
            Paragraph = new ParagraphFormat { SpaceBefore = 10, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 12, Bold = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading5", Name = "heading 5", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 5,
            Paragraph = new ParagraphFormat { SpaceBefore = 8, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 11, Bold = true, Italic = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading6", Name = "heading 6", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 6,
            Paragraph = new ParagraphFormat { SpaceBefore = 8, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 11, Italic = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading7", Name = "heading 7", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 7,
            Paragraph = new ParagraphFormat { SpaceBefore = 8, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 11 },
        });
        sheet.Add(new Style
        {
            Id = "Heading8", Name = "heading 8", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 8,
            Paragraph = new ParagraphFormat { SpaceBefore = 6, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 10, Italic = true },
        });
        sheet.Add(new Style
        {
            Id = "Heading9", Name = "heading 9", BasedOn = NormalId, NextStyle = NormalId, OutlineLevel = 9,
            Paragraph = new ParagraphFormat { SpaceBefore = 6, SpaceAfter = 4, KeepWithNext = true },
            Run = new RunFormat { FontSize = 10 },
        });

        sheet.Add(new Style
        {
            Id = "Quote", Name = "Quote", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat { LeftIndent = 36, RightIndent = 36, SpaceBefore = 6, SpaceAfter = 6 },
            Run = new RunFormat { Italic = true },
        });
        sheet.Add(new Style
        {
            Id = "Code", Name = "Code", BasedOn = NormalId, NextStyle = "Code",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontFamily = "Consolas", FontSize = 10 },
        });

        sheet.Add(new Style
        {
            Id = "Caption", Name = "caption", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat { SpaceAfter = 10, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontSize = 9, Italic = true, Color = Rgb.FromHex("44546A") },
        });
        sheet.Add(new Style
        {
            Id = "ListParagraph", Name = "List Paragraph", BasedOn = NormalId, NextStyle = "ListParagraph",
            Paragraph = new ParagraphFormat { LeftIndent = 36, ContextualSpacing = true },
        });
        sheet.Add(new Style
        {
            Id = "IntenseQuote", Name = "Intense Quote", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat
            {
                Alignment = Alignment.Center, LeftIndent = 43.2, RightIndent = 43.2,
                SpaceBefore = 18, SpaceAfter = 18,
                TopBorderWidth = 0.5, TopBorderSpace = 10, TopBorderColor = Rgb.FromHex("4472C4"),
                BottomBorderWidth = 0.5, BottomBorderSpace = 10, BottomBorderColor = Rgb.FromHex("4472C4"),
            },
            Run = new RunFormat { Italic = true, Color = Rgb.FromHex("4472C4") },
        });
        sheet.Add(new Style
        {
            Id = "NoSpacing", Name = "No Spacing", BasedOn = NormalId, NextStyle = "NoSpacing",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
        });

        // ---- character styles ------------------------------------------
        sheet.Add(new Style
        {
            Id = "Hyperlink", Name = "Hyperlink", IsCharacterStyle = true,
            Run = new RunFormat { Color = Rgb.FromHex("0563C1"), Underline = true },
        });
        sheet.Add(new Style
        {
            Id = "Strong", Name = "Strong", IsCharacterStyle = true,
            Run = new RunFormat { Bold = true },
        });
        sheet.Add(new Style
        {
            Id = "Emphasis", Name = "Emphasis", IsCharacterStyle = true,
            Run = new RunFormat { Italic = true },
        });
        sheet.Add(new Style
        {
            Id = "BookTitle", Name = "Book Title", IsCharacterStyle = true,
            Run = new RunFormat { Bold = true, Italic = true, SmallCaps = true },
        });
        sheet.Add(new Style
        {
            Id = "SubtleEmphasis", Name = "Subtle Emphasis", IsCharacterStyle = true,
            Run = new RunFormat { Italic = true, Color = Rgb.FromHex("404040") },
        });
        sheet.Add(new Style
        {
            Id = "IntenseEmphasis", Name = "Intense Emphasis", IsCharacterStyle = true,
            Run = new RunFormat { Italic = true, Color = Rgb.FromHex("4472C4") },
        });

        // Body text is justified with an 18-point first-line indent and no space after, unlike the
        // document default's 8 points.
        sheet.Add(new Style { Id = "BodyText", Name = "Body Text", BasedOn = NormalId, NextStyle = "BodyText",
            Paragraph = new ParagraphFormat { Alignment = Alignment.Justify, FirstLineIndent = 18, SpaceAfter = 0,
                LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 } });
        sheet.Add(new Style { Id = "Header", Name = "header", BasedOn = NormalId, NextStyle = "Header",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 } });
        sheet.Add(new Style { Id = "Footer", Name = "footer", BasedOn = NormalId, NextStyle = "Footer",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 } });
        sheet.Add(new Style { Id = "FootnoteText", Name = "footnote text", BasedOn = NormalId, NextStyle = "FootnoteText",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontSize = 10 } });
        sheet.Add(new Style { Id = "EndnoteText", Name = "endnote text", BasedOn = NormalId, NextStyle = "EndnoteText",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontSize = 10 } });
        // Reference marks are character styles with no base, so CharLook resolves them to their
        // own superscript run only.
        sheet.Add(new Style { Id = "FootnoteReference", Name = "footnote reference", IsCharacterStyle = true,
            Run = new RunFormat { Vertical = VerticalPosition.Superscript } });
        sheet.Add(new Style { Id = "CommentText", Name = "annotation text", BasedOn = NormalId, NextStyle = "CommentText",
            Paragraph = new ParagraphFormat { SpaceAfter = 0, LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = 1 },
            Run = new RunFormat { FontSize = 10 } });
        sheet.Add(new Style { Id = "EndnoteReference", Name = "endnote reference", IsCharacterStyle = true,
            Run = new RunFormat { Vertical = VerticalPosition.Superscript } });

        // ---- index and tables of contents --------------------------------
        for (int lv = 1; lv <= 9; lv++)
            sheet.Add(new Style { Id = "Index" + lv, Name = "index " + lv, BasedOn = NormalId, NextStyle = NormalId,
                Paragraph = new ParagraphFormat { LeftIndent = 12.0 * lv, FirstLineIndent = -12, SpaceAfter = 0 } });
        // IndexHeading keeps with the next paragraph so a letter heading isn't left alone at a
        // page foot.
        sheet.Add(new Style { Id = "IndexHeading", Name = "index heading", BasedOn = NormalId, NextStyle = "Index1",
            Paragraph = new ParagraphFormat { KeepWithNext = true }, Run = new RunFormat { Bold = true } });
        sheet.Add(new Style { Id = "Bibliography", Name = "Bibliography", BasedOn = NormalId, NextStyle = NormalId });
        // Name is lowercase "table of figures", matching the "table" lead word in IsBuiltIn as
        // well as the default set.
        sheet.Add(new Style { Id = "TableofFigures", Name = "table of figures", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat { SpaceAfter = 0 } });
        // TOC1 is added on its own because it has no indent and 4 points after, unlike the 2
        // points of deeper levels.
        sheet.Add(new Style { Id = "TOC1", Name = "toc 1", BasedOn = NormalId, NextStyle = NormalId,
            Paragraph = new ParagraphFormat { SpaceAfter = 4 } });
        // Each deeper level indents 18 points more than the last: toc 2 sits at 18, toc 9 at 144.
        for (int lv = 2; lv <= 9; lv++)
            sheet.Add(new Style { Id = "TOC" + lv, Name = "toc " + lv, BasedOn = NormalId, NextStyle = NormalId,
                Paragraph = new ParagraphFormat { LeftIndent = 18.0 * (lv - 1), SpaceAfter = 2 } });
        return sheet;
    }
}
