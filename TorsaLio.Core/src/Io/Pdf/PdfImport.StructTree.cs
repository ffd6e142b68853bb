using System.IO.Compression;
using System.Xml.Linq;
using TorsaLio.Model;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Tables;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.Graphics.Operations.TextShowing;
using UglyToad.PdfPig.Graphics.Operations.TextPositioning;
using UglyToad.PdfPig.Graphics.Operations.TextState;
using UglyToad.PdfPig.Rendering;
using UglyToad.PdfPig.Tokens;

namespace TorsaLio.Io.Pdf;

internal sealed partial class PdfImport : IDisposable
{
    // ---- drawn geometry -------------------------------------------------------------------

    /// <summary>A page's drawn geometry: ruling segments (table borders, underlines), shaded
    /// rectangles, and the counts that tell a drawn picture from a text page.</summary>
    private static void CollectRules(Page page, PageInfo pi)
    {
        static bool IsCurve(PdfSubpath.IPathCommand command)
            => command is PdfSubpath.CubicBezierCurve or PdfSubpath.QuadraticBezierCurve;
        // True when Level accepts the segment as neither horizontal nor vertical.
        static bool IsOblique(PdfSubpath.Line segment)
            => !Level(segment.From.Y - segment.To.Y, segment.From.X - segment.To.X)
               && !Level(segment.From.X - segment.To.X, segment.From.Y - segment.To.Y);
        // Both extents must exceed 1 pt, so a nearly level line with sub-point wobble is not
        // counted as slanted.
        static bool IsSlanted(PdfSubpath.Line segment)
            => Math.Abs(segment.From.X - segment.To.X) > 1 && Math.Abs(segment.From.Y - segment.To.Y) > 1 && IsOblique(segment);

        foreach (var path in page.Paths)
        {
            if (path.IsClipping) continue;
            // Floored at Descent so a zero-width hairline still gets a thickness.
            var width = Math.Max(Descent, path.LineWidth);
            foreach (var sub in path)
            {
                if (path.IsFilled || path.IsStroked)
                {
                    if (sub.GetBoundingRectangle() is { } box)
                    {
                        // A seed is a subpath with a curve or a slanted line. Near-white fill-only
                        // paths are never seeds.
                        var seed = sub.Commands.Any(cmd => IsCurve(cmd) || cmd is PdfSubpath.Line seedLine && IsSlanted(seedLine));
                        // Only fill-only paths can be white; any stroke makes the subpath visible
                        // ink.
                        var white = !path.IsStroked && ColorOf(path.FillColor) is { } fill && fill.R > 250 && fill.G > 250 && fill.B > 250;
                        pi.Elems.Add((box.Left - pi.OX, box.Bottom - pi.OY, box.Right - pi.OX, box.Top - pi.OY, seed && !white));
                        // Only filled or closed seeds outline an area.
                        if (seed && !white && (path.IsFilled || sub.IsClosed()))
                            pi.Closed.Add((box.Left - pi.OX, box.Bottom - pi.OY, box.Right - pi.OX, box.Top - pi.OY));
                    }
                }

                if (sub.IsDrawnAsRectangle && sub.GetBoundingRectangle() is { } rect)
                {
                    double w = rect.Width, h = rect.Height;
                    // A thin filled bar is a rule, horizontal or vertical by its longer side.
                    if (path.IsFilled && ((w <= SnapTolerance || h <= SnapTolerance) && Math.Max(w, h) >= 4
                                          || Math.Min(w, h) <= 6.25 && Math.Max(w, h) >= 4 * Math.Min(w, h)))
                    {
                        // A square bar counts as horizontal. The rule lies on the bar's centre
                        // line: bottom 100 and height 2 give y 101.
                        if (w >= h)
                        {
                            var y = rect.Bottom + h / 2 - pi.OY;
                            pi.Rules.Add(new Seg(true, y, rect.Left - pi.OX, rect.Right - pi.OX, Math.Max(Descent, h)));
                            if (ColorOf(path.FillColor) is { } color)
                                pi.RuleColors.Add((y, rect.Left - pi.OX, rect.Right - pi.OX, color));
                        }
                        else
                        {
                            var x = rect.Left + w / 2 - pi.OX;
                            pi.Rules.Add(new Seg(false, x, rect.Bottom - pi.OY, rect.Top - pi.OY, Math.Max(Descent, w)));
                            if (ColorOf(path.FillColor) is { } color)
                                pi.BarColors.Add((x, rect.Bottom - pi.OY, rect.Top - pi.OY, color));
                        }
                        // A bar taken as a rule is never also counted as a shade or a shape.
                        continue;
                    }

                    // Only fills over 6.25 pt on both sides and not near-white count as shading.
                    // Smaller fills of at least 1 pt count as shapes, and large near-white fills
                    // count as neither.
                    if (path.IsFilled && w > 6.25 && h > 6.25 && ColorOf(path.FillColor) is { } shade
                        && (shade.R <= 250 || shade.G <= 250 || shade.B <= 250))
                        pi.Fills.Add((rect.Left - pi.OX, rect.Bottom - pi.OY, rect.Right - pi.OX, rect.Top - pi.OY, shade));
                    else if (path.IsFilled && !(w > 6.25 && h > 6.25) && w >= 1 && h >= 1)
                        pi.Shapes++;

                    // A stroked box: its four sides are rules.
                    if (path.IsStroked && !path.IsFilled && w >= 4 && h >= 4)
                    {
                        pi.Rules.Add(new Seg(true, rect.Top - pi.OY, rect.Left - pi.OX, rect.Right - pi.OX, width));
                        pi.Rules.Add(new Seg(true, rect.Bottom - pi.OY, rect.Left - pi.OX, rect.Right - pi.OX, width));
                        pi.Rules.Add(new Seg(false, rect.Left - pi.OX, rect.Bottom - pi.OY, rect.Top - pi.OY, width));
                        pi.Rules.Add(new Seg(false, rect.Right - pi.OX, rect.Bottom - pi.OY, rect.Top - pi.OY, width));
                    }
                    // Rectangles stop here. They reach neither the shape count below nor the
                    // per-segment stroke rules.
                    continue;
                }

                // Outside rectangles, any fill or any curve or oblique line adds one shape per
                // subpath. Oblique lines count here even when too short to be slanted.
                if (path.IsFilled || sub.Commands.Any(cmd => IsCurve(cmd) || cmd is PdfSubpath.Line shapeLine && IsOblique(shapeLine)))
                    pi.Shapes++;

                if (path.IsFilled && !sub.IsDrawnAsRectangle && sub.GetBoundingRectangle() is { } area
                    && area.Width > 6.25 && area.Height > 6.25
                    && ColorOf(path.FillColor) is { } ink && (ink.R <= 250 || ink.G <= 250 || ink.B <= 250))
                    pi.Blocks.Add((area.Left - pi.OX, area.Bottom - pi.OY, area.Right - pi.OX, area.Top - pi.OY));

                foreach (var command in sub.Commands)
                {
                    if (IsCurve(command)) pi.CurvePieces++;
                    else if (command is PdfSubpath.Line line && IsSlanted(line)) pi.Slanted++;
                }

                if (path.IsStroked)
                {
                    foreach (var command in sub.Commands)
                    {
                        if (command is not PdfSubpath.Line line) continue;
                        var from = line.From;
                        var to = line.To;
                        // Stroked segments become rules only when level and at least 4 pt long.
                        // The rule sits at the segment's midpoint.
                        if (Level(from.Y - to.Y, from.X - to.X) && Math.Abs(from.X - to.X) >= 4)
                        {
                            var y = (from.Y + to.Y) / 2 - pi.OY;
                            pi.Rules.Add(new Seg(true, y, Math.Min(from.X, to.X) - pi.OX, Math.Max(from.X, to.X) - pi.OX, width));
                            if (ColorOf(path.StrokeColor) is { } color)
                                pi.RuleColors.Add((y, Math.Min(from.X, to.X) - pi.OX, Math.Max(from.X, to.X) - pi.OX, color));
                        }
                        else if (Level(from.X - to.X, from.Y - to.Y) && Math.Abs(from.Y - to.Y) >= 4)
                        {
                            var x = (from.X + to.X) / 2 - pi.OX;
                            pi.Rules.Add(new Seg(false, x, Math.Min(from.Y, to.Y) - pi.OY, Math.Max(from.Y, to.Y) - pi.OY, width));
                            if (ColorOf(path.StrokeColor) is { } color)
                                pi.BarColors.Add((x, Math.Min(from.Y, to.Y) - pi.OY, Math.Max(from.Y, to.Y) - pi.OY, color));
                        }
                    }
                }
            }
        }
        // Merging runs once, after every path is collected, so segments from different paths are
        // seen together.
        pi.Rules = MergeRules(pi.Rules);

        // Diagnostic: one tab-separated line of page statistics per page, appended to the file
        // the environment variable names.
        var dump = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
        if (!string.IsNullOrEmpty(dump))
        {
            // A failed diagnostic write never stops the import.
            try
            {
                var drawn = pi.Shapes >= DrawnPageShapes || IsSimpleChart(page, pi) ? 1 : 0;
                File.AppendAllText(dump,
                    $"page {pi.Index + 1}\tshapes {pi.Shapes}\trules {pi.Rules.Count}\tfills {pi.Fills.Count}" +
                    $"\tletters {page.Letters.Count}\timages {pi.Images.Count}\tslanted {pi.Slanted}" +
                    $"\tcurves {pi.CurvePieces}\tblocks {pi.Blocks.Count}\tdrawn {drawn}" +
                    $"\tseeds {pi.Elems.Count(e => e.Item5)}\tspaces {page.Letters.Count(l => l.Value == " ")}" +
                    $"\tunread {page.Letters.Count(l => string.IsNullOrEmpty(l.Value) || l.Value.Any(ch => ch == '\uFFFD' || ch < ' '))}" +
                    "\n");
            }
            catch { }
        }
    }

    // ---- structure (PDF/UA tags) ---------------------------------------------------------

    /// <summary>The indirect objects the structure walk has already entered; each is walked once.</summary>
    private readonly HashSet<IndirectReference> _walkedStructObjects = new();

    private IToken? Get(DictionaryToken d, string key)
        => d.Data.TryGetValue(key, out var value) ? value : null;

    /// <summary>Follows indirect references, at most eight hops; an unreadable object is null.</summary>
    private IToken? Resolve(IToken? t)
    {
        // At most eight hops, so a reference cycle cannot loop. A chain longer than that returns a
        // reference, not an object.
        for (var hops = 0; hops < 8 && t is IndirectReferenceToken r; hops++)
        {
            try { t = _pdf.Structure.GetObject(r.Data)?.Data; }
            catch { return null; }
        }
        return t;
    }

    /// <summary>
    /// A non-name token gives an empty string.
    /// </summary>
    private static string NameOf(IToken? t) => t is NameToken n ? n.Data.TrimStart('/') : "";

    private static string? StringOf(IToken? t) => t switch
    {
        StringToken s => s.Data,
        HexToken h => h.Data,
        _ => null,
    };

    /// <summary>PDF/UA only: a document is tagged when its catalog carries a StructTreeRoot AND at
    /// least one page carries marked content (BDC…EMC). A StructTreeRoot whose tree never reaches
    /// any page's content is stale or dummy tagging and does not make the document structured. On
    /// true, the walk's blocks replace the geometric sequence.</summary>
    private bool WalkStructure()
    {
        DictionaryToken catalog;
        // An unreadable catalog means the document is treated as untagged.
        try { catalog = _pdf.Structure.Catalog.CatalogDictionary; } catch { return false; }
        var root = Resolve(Get(catalog, "StructTreeRoot")) as DictionaryToken;
        if (root is null) return false;

        // RoleMap: a custom struct type's mapping to a standard role, so mapped H1s keep heading
        // levels (TaggedPdf_15_002). Best-effort: a fault in it leaves the tags unmapped.
        _roleMap.Clear();
        try
        {
            if (Resolve(Get(root, "RoleMap")) is DictionaryToken roleMap)
                foreach (var (custom, value) in roleMap.Data)
                {
                    var target = NameOf(Resolve(value));
                    // RoleMap keys are stored without their leading slash, matching NameOf.
                    if (target.Length > 0) _roleMap[custom.TrimStart('/')] = target;
                }
        }
        catch { }

        // No page carries marked content: the tree reaches nothing.
        if (_pages.All(p => p.Mc.Count == 0)) return false;

        // If the page map fails, PageOf finds nothing, and content with no page is dropped in
        // AddContent.
        try { BuildPageMap(catalog); }
        catch { }
        // Blocks from index mark onward belong to this walk. An exception mid-walk keeps what was
        // added so far, and the live check below decides.
        var mark = _blocks.Count;
        // Cleared before and after the walk, so a later call starts fresh.
        _walkedStructObjects.Clear();
        try { WalkKids(Get(root, "K"), null, Ctx.Root); }
        catch { }
        _walkedStructObjects.Clear();

        // A block must carry text or an image — otherwise the tag sequence is not used. Remove
        // ONLY blocks this walk added (index >= mark), never the caller's partially-built sequence.
        bool live = _blocks.Skip(mark).Any(b => b.Letters.Count > 0 || b.Images.Count > 0);
        if (!live) _blocks.RemoveRange(mark, _blocks.Count - mark);
        return live;
    }

    private void BuildPageMap(DictionaryToken catalog)
    {
        var next = 0;
        MapPageObjects(Get(catalog, "Pages"), ref next);
    }

    private static bool IsInline(string tag) => tag is "Span" or "Link" or "Code" or "Ruby"
        or "Em" or "RB" or "RT" or "WT" or "RP" or "WP" or "Strong" or "Reference"
        or "Strikeout" or "Underline" or "Subscript" or "Highlight" or "Quote" or "Annot"
        or "Warichu" or "Sub" or "BibEntry" or "Superscript";

    /// <summary>PDF 1.7 (ISO 32000-1) §14.8.4's standard structure types, inline and
    /// block-level. A /S outside this set is custom and MUST be resolved through /RoleMap
    /// (§14.8.5); an unmapped custom name is treated as a block-level grouping and the walk
    /// descends into it rather than dropping its subtree — dropping would lose the only MCIDs
    /// a region-wrapped document's content is reachable through.</summary>
    private static bool IsStandardTag(string tag) => IsInline(tag) || tag is
        "H1" or "H2" or "H3" or "H4" or "H5" or "H6" or "LI" or "TR" or "TD" or "TH"
        or "Lbl" or "Art" or "Div" or "TOC" or "LBody" or "TBody" or "Table" or "THead"
        or "TFoot" or "Index" or "Figure" or "Formula" or "Caption" or "Private" or "Form"
        or "Part" or "Sect" or "TOCI" or "Note" or "Document" or "BlockQuote" or "NonStruct"
        or "H" or "L" or "P";

    /// <summary>/K is a dictionary, an array, an MCID, or an MCR; inline elements are
    /// transparent (their runs accumulate into the enclosing block).</summary>
    private void WalkKids(IToken? k, int? page, Ctx ctx)
    {
        if (k is null) return;
        // Each indirect object is entered at most once per walk, which bounds reference cycles. A
        // kid shared by two parents is therefore walked only under the first parent reached.
        if (k is IndirectReferenceToken r) { if (!_walkedStructObjects.Add(r.Data)) return; var o = Resolve(r);
            // A dictionary with /S is an element; one without it is a content reference.
            if (o is DictionaryToken dd) { if (Get(dd, "S") is not null) WalkElem(dd, r.Data.ObjectNumber, page, ctx); else Content(dd, page, ctx); }
            else if (o is ArrayToken aa) foreach (var kk in aa.Data) WalkKids(kk, page, ctx); return; }
        if (k is ArrayToken a) { foreach (var kk in a.Data) WalkKids(kk, page, ctx); return; }
        if (k is NumericToken n) { AddContent(page, n.Int, ctx); return; }   // a bare MCID belongs to the element's own /Pg (ISO 32000-1 §14.7.4)
        if (k is DictionaryToken d)
        {
            // Direct dictionaries have no object number, so each gets its own key from a
            // decreasing counter.
            if (Get(d, "S") is not null) WalkElem(d, _syntheticKey--, page, ctx);
            else Content(d, page, ctx);
        }
    }

    /// <summary>A marked-content reference: its MCID on its own /Pg (TaggedPdf_15_008), else on
    /// the inherited page. An OBJR (an annotation, TaggedPdf_12_017) is never page content.</summary>
    private void Content(DictionaryToken d, int? page, Ctx ctx)
    {
        if (NameOf(Get(d, "Type")) == "OBJR") return;
        // The reference's own /Pg takes precedence over the inherited page.
        page = PageOf(Get(d, "Pg")) ?? page;
        if (Get(d, "MCID") is NumericToken m) AddContent(page, m.Int, ctx);
    }

    /// <summary>The page index a /Pg reference names, or null.</summary>
    private int? PageOf(IToken? pg)
        => pg is IndirectReferenceToken r && _pageByObject.TryGetValue(r.Data.ObjectNumber, out var i) ? i : null;

    /// <summary>A structure element: its role (through /RoleMap), its page, its Alt, and the
    /// context it opens for its kids. Every non-inline element starts a block.</summary>
    private void WalkElem(DictionaryToken el, long key, int? inheritedPage, Ctx ctx)
    {
        var tag = NameOf(Get(el, "S"));
        // Custom tags follow RoleMap for up to eight hops. The chain stops at a standard tag or at
        // a name that maps to itself, so a mapping cycle cannot loop.
        for (var hops = 0; hops < 8 && !IsStandardTag(tag) && _roleMap.TryGetValue(tag, out var mapped) && mapped != tag; hops++)
            tag = mapped;
        var page = PageOf(Get(el, "Pg")) ?? inheritedPage;
        var alt = StringOf(Get(el, "Alt"));
        // ActualText U+00AD marks the element's hyphens as soft ones.
        if (StringOf(Get(el, "ActualText")) == "\u00AD") ctx = ctx with { SoftHyphen = true };

        switch (tag)
        {
            case "Table": ctx = ctx with { TableKey = key }; break;
            case "TR": ctx = ctx with { RowKey = key }; break;
            case "TD" or "TH": ctx = ctx with { CellKey = key, HeaderCell = tag == "TH" }; break;
            // Only the outermost /L sets ListKey, since long.MinValue means no list. A nested /L
            // only deepens ListDepth.
            case "L": ctx = ctx with { ListDepth = ctx.ListDepth + 1, ListKey = ctx.ListKey == long.MinValue ? key : ctx.ListKey }; break;
            // A fresh LiCtx per LI keeps one item's label and Consumed flag from carrying over to
            // the next item.
            case "LI": ctx = ctx with { Li = new LiCtx() }; break;
            case "Lbl" when ctx.Li is not null: ctx = ctx with { InLabel = true }; break;
            case "H": ctx = ctx with { Heading = 1 }; break;
            // "H3" gives 3; "H" alone gives 1.
            case "H1" or "H2" or "H3" or "H4" or "H5" or "H6": ctx = ctx with { Heading = tag[1] - '0' }; break;
        }

        // A Lbl inside an LI opens no block, because its text becomes the item's label. Outside an
        // LI it is an ordinary block.
        if (!IsInline(tag) && !(tag == "Lbl" && ctx.Li is not null))
        {
            // A figure gets heading level 0 even under a heading. An unknown page defaults to 0.
            var block = new Block
            {
                Kind = tag == "Figure" ? BlockKind.Figure : BlockKind.Text,
                Page = page.GetValueOrDefault(),
                HeadingLevel = tag == "Figure" ? 0 : ctx.Heading,
                Alt = alt ?? "",
                TableKey = ctx.TableKey, RowKey = ctx.RowKey, CellKey = ctx.CellKey, HeaderCell = ctx.HeaderCell,
            };
            _blocks.Add(block);
            ctx = ctx with { Current = block };
        }
        WalkKids(Get(el, "K"), page, ctx);
    }

    /// <summary>The marked content an MCID names on its page: a list label's text, or letters and
    /// images added to the current block.</summary>
    private void AddContent(int? page, int mcid, Ctx ctx)
    {
        // Content with a null or out-of-range page is dropped.
        if (page is null || page < 0 || page >= _pages.Count) return;
        if (!_pages[page.Value].Mc.TryGetValue(mcid, out var me)) return;
        // Label letters are recorded in _structured but join no block's letters.
        if (ctx.InLabel && ctx.Li is { } liCtx)
        {
            liCtx.Label += string.Concat(me.Letters.Select(l => l.Value));
            foreach (var l in me.Letters) _structured.Add(l);
            return;
        }
        var b = ctx.Current;
        // Text arriving in a figure without images gets a new paragraph block, so a figure holds
        // only pictures. Content with no current block also gets one. ctx.Current is not updated,
        // so each such MCID starts its own block.
        if (b is null || (b.Kind == BlockKind.Figure && me.Images.Count == 0 && me.Letters.Count > 0))
            _blocks.Add(b = new() { Page = page.Value, TableKey = ctx.TableKey, RowKey = ctx.RowKey, CellKey = ctx.CellKey, HeaderCell = ctx.HeaderCell });
        // A still-empty block moves to the page of its first content. Without this it would stay
        // on page 0 when no /Pg was known.
        if (b.Page != page.Value && b.Letters.Count == 0 && b.Images.Count == 0) b.Page = page.Value;
        if (ctx.Li is { } li2 && b.Kind == BlockKind.Text)
        {
            b.InList = true;
            // Zero-based: items in one /L get 0, and items in a nested /L get 1.
            b.ListLevel = Math.Max(0, ctx.ListDepth - 1);
            b.ListId = ListIdFor(ctx.ListKey);
            // Only the first block of an item that receives text becomes the list item and takes
            // the label. Later blocks in the same LI stay in the list as continuation paragraphs.
            if (!li2.Consumed && b.Letters.Count == 0)
            {
                b.ListItem = true;
                b.Label = li2.Label.Trim();
                li2.Consumed = true;
            }
        }
        b.Letters.AddRange(me.Letters);
        foreach (var l in me.Letters) _structured.Add(l);
        if (ctx.SoftHyphen) foreach (var l in me.Letters) _softHyphens.Add(l);
        // Each letter's page is this walk's page parameter.
        b.LetterPages.AddRange(Enumerable.Repeat(page.Value, me.Letters.Count));
        foreach (var im in me.Images)
        {
            // Images under 4 pt on a side are specks or hairlines, not pictures.
            if (im.Bounds.Width < 4 || im.Bounds.Height < 4) continue;
            b.Images.Add(im);
            // Carry the structure element's Alt to the image.
            if (b.Alt.Length > 0) { _altByImage[im] = b.Alt; _altByBounds.Add((page.Value, im.Bounds, b.Alt)); }
        }
    }

    /// <summary>Each list (keyed by its outermost /L element) carries its own number; content
    /// outside any list is list 1.</summary>
    private int ListIdFor(long key)
    {
        if (key == long.MinValue) return 1;
        // Ids follow first use: the third distinct list seen gets 3.
        if (!_listIds.TryGetValue(key, out var id)) _listIds[key] = id = _listIds.Count + 1;
        return id;
    }
}
