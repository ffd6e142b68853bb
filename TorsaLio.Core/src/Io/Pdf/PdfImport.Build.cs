/*
 * Turns a PDF into an editable Document. Gather first reads each page into a PageInfo (crop box,
 * marked content, images, rules, links) and decides whether the page is a drawing. Pages that are
 * drawings are painted to pictures; if every page ends up painted, BuildDrawn makes a document of
 * one picture per page. Otherwise Build runs a fixed sequence of passes over the shared page,
 * block and grid lists, some of them only for PDFs without structure tags, then walks the
 * assembled flow to emit paragraphs and tables with page breaks and top spacing. Note reads the
 * counters these passes leave behind, so it belongs after Build.
 */
using System.IO.Compression;
using SkiaSharp;
using TorsaLio.L10n;
using TorsaLio.Model;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Tokens;

namespace TorsaLio.Io.Pdf;

/// <summary>Builds an editable Document from a PDF: text with its size, style and
/// position, paragraph breaks where the distance between lines grows, images, lists.</summary>
internal sealed partial class PdfImport : IDisposable
{
    // ---------------------------------------------------------------- building

    private Document BuildDrawn(Document doc)
    {
        // Note checks this flag to describe the result as a copy made of page pictures rather than
        // an editable rebuild.
        _allDrawn = true;
        // Margin is 72 points or one eighth of the shorter page side, whichever is less: a 612 x
        // 792 page gives min(72, 76.5) = 72, and a 300 x 400 page gives 37.5.
        var margin = Math.Min(72, Math.Min(_pageW, _pageH) / 8);
        doc.FinalSection.PageWidth = _pageW; doc.FinalSection.PageHeight = _pageH;
        doc.FinalSection.MarginLeft = margin; doc.FinalSection.MarginRight = margin;
        doc.FinalSection.MarginTop = margin; doc.FinalSection.MarginBottom = margin;

        foreach (var pg in _pages)
        {
            var para = new Paragraph { StyleId = "Normal" };
            // Every page after the first starts on a new printed page, so each picture keeps a
            // page to itself.
            if (doc.Paragraphs.Count > 0) para.Format.PageBreakBefore = true;
            // Build calls this only when every page is still Drawn, and a page whose painting
            // failed has Drawn reset to false, so each page index has a picture here.
            para.Frames.Add(PageFrame(_painted[pg.Index]));
            doc.Paragraphs.Add(para);
        }
        return doc;
    }
    /// <summary>
    /// With show set, Build paints every page instead of converting its text.
    /// </summary>
    public PdfImport(PdfDocument pdf, string? path = null, bool show = false) { _pdf = pdf; _path = path; _show = show; }

    /// <summary>
    /// With mirrored margins, odd page indexes (the second, fourth and later printed pages) swap
    /// the left and right margins; Rm below does the same for the right side.
    /// </summary>
    private double Lm(int page) => _mirror && page % 2 == 1 ? _mR : _mL;
    private double Rm(int page) => _mirror && page % 2 == 1 ? _mL : _mR;

    public string Note
    {
        get
        {
            // Null when no page was painted; in the all-drawn message below, string.Join treats
            // the null element as an empty string.
            string? pictures = _painted.Count == 0 ? null :
                L.Tn(_painted.Count,
                    "{0} page of the PDF is a drawing (a chart, a poster or the like). It is shown whole, as a picture of the page; the text on it is part of that picture and cannot be edited here.",
                    "{0} pages of the PDF are drawings (charts, posters or the like). Each is shown whole, as a picture of the page; the text on them is part of that picture and cannot be edited here.");
            // Showing a file is not editing one, so it tells its own story.
            if (_show)
            {
                var lines = new[]
                {
                    L.T("The PDF is shown as it is printed: each page is a picture of the page, and nothing on it can be edited here. The PDF file itself has not been changed."),
                    L.T("Pages in the PDF: {0}.", _pages.Count),
                    _painted.Count < _pages.Count
                        ? L.Tn(_pages.Count - _painted.Count,
                            "{0} page could not be shown as it is and was converted instead.",
                            "{0} pages could not be shown as they are and were converted instead.")
                        : "",
                    L.T("To edit its text, choose Convert to an editable document, in the band above the page or in the File menu."),
                };
                // Drops the empty entry that stands in when every page could be shown as it is.
                return string.Join(" ", lines.Where(x => x.Length > 0));
            }

            // A document made only of page pictures gets this shorter message; none of the counts
            // for rebuilt text apply to it.
            if (_allDrawn) return string.Join(" ", new[]
            {
                L.T("This is a copy made from the PDF. The PDF file itself has not been changed."),
                L.T("Pages in the PDF: {0}.", _pages.Count),
                pictures,
                L.T("Use Save As to keep this copy as a .docx, or File ▸ Export to make a PDF of it with TorsaLio.")
            });

            var list = new List<string>
            {
                L.T("This is an editable copy made from the PDF. The PDF file itself has not been changed."),
                L.T("Pages in the PDF: {0}.", _pages.Count),
                L.T("Text, pictures, tables, lists, headers, footers and footnotes were rebuilt from the pages, and the page setup was measured from the text."),
                L.T("Use Save As to keep this copy as a .docx, or File ▸ Export to make a PDF of it with TorsaLio.")
            };
            if (_areaPictures > 0) list.Add(L.Tn(_areaPictures,
                "{0} part of the pages could not be rebuilt as text or tables. It is kept as a picture where it stood; the words in it are part of the picture.",
                "{0} parts of the pages could not be rebuilt as text or tables. Each is kept as a picture where it stood; the words in them are part of the picture."));
            // Sums, over all pages, the drawings FindAreas counted as left out.
            var overdrawn = _pages.Sum(pg => pg.AreasLeftOut);
            if (overdrawn > 0) list.Add(L.Tn(overdrawn,
                "{0} drawing stands among too much text to be kept as a picture and was left out. Show the PDF shows the page as it is.",
                "{0} drawings stand among too much text to be kept as pictures and were left out. Show the PDF shows the pages as they are."));
            if (_besideLeft > 0) list.Add(L.Tn(_besideLeft,
                "In {0} place text that stood side by side could not be set in a table and is too much to keep as a picture: its words follow one another. Show the PDF shows the page as it is.",
                "In {0} places text that stood side by side could not be set in a table and is too much to keep as a picture: its words follow one another. Show the PDF shows the pages as they are."));
            if (_hyphensByDictionary > 0) list.Add(L.Tn(_hyphensByDictionary,
                "{0} hyphen at the end of a line could not be settled from the document itself and was decided with the dictionary.",
                "{0} hyphens at the end of a line could not be settled from the document itself and were decided with the dictionary."));
            if (pictures is not null) list.Add(pictures);
            if (_undecoded > 0) list.Add(L.Tn(_undecoded,
                "{0} picture could not be decoded and was left out.",
                "{0} pictures could not be decoded and were left out."));
            if (_forms.Count > 0) list.Add(L.Tn(_forms.Count,
                "{0} page is laid out as a form. Each printed row of it is one paragraph, with its parts at tab stops, so that every value stays beside its label.",
                "{0} pages are laid out as forms. Each printed row of them is one paragraph, with its parts at tab stops, so that every value stays beside its label."));
            if (!_tagged) list.Add(L.T("This PDF carries no structure tags, so its paragraphs and tables were worked out from where the text stands on the page, and some may have come back joined or divided. A PDF exported with tags (the accessible PDF) opens more exactly."));
            // Distinct keeps a note raised more than once from being repeated.
            list.AddRange(_notes.Distinct());
            return string.Join(" ", list);
        }
    }

    public Document Build()
    {
        var doc = new Document();
        // Clearing first means the document ends up holding only the paragraphs added below,
        // whatever a new Document starts with.
        doc.Paragraphs.Clear();
        doc.Info.Title = _pdf.Information?.Title ?? "";
        doc.Info.Author = _pdf.Information?.Author ?? "";
        Gather();
        // A PDF with no readable pages yields a document with one empty paragraph.
        if (_pages.Count == 0)
        {
            doc.Paragraphs.Add(new Paragraph());
            return doc;
        }
        // The first page sets the page size for the whole document.
        _pageW = _pages[0].W; _pageH = _pages[0].H;

        if (_show)
            foreach (var pg in _pages) pg.Drawn = true;
        foreach (var pg in _pages.Where(p => p.Drawn))
        {
            var image = Paint(pg, _show ? DrawnPageShapes : 150);
            // A page that cannot be painted falls back to conversion; in show mode Note counts
            // these pages as converted.
            if (image is not null) _painted[pg.Index] = image;
            else pg.Drawn = false;
        }
        if (_pages.All(p => p.Drawn)) return BuildDrawn(doc);

        // WalkStructure reports whether the PDF carries structure tags; without them, forms and
        // blocks are found from where the text stands instead.
        _tagged = WalkStructure();
        if (!_tagged) FindFormPages();
        ApplyAreas();
        if (!_tagged) UntaggedBlocks();
        foreach (var block in _blocks) Analyse(block);
        // Drops empty blocks: text blocks without lines and other blocks without images.
        _blocks.RemoveAll(b => b.Kind == BlockKind.Text ? b.Lines.Count == 0 : b.Images.Count == 0);
        if (_painted.Count > 0)
        {
            // On a mixed PDF the drawn pages are already pictures, so their blocks, images, rules
            // and fills are cleared to keep later passes from rebuilding them a second time.
            _blocks.RemoveAll(IsOnDrawnPage);
            foreach (var pg in _pages.Where(p => p.Drawn))
            {
                pg.Images.Clear();
                pg.Rules.Clear();
                pg.RuleColors.Clear();
                pg.BarColors.Clear();
                pg.Fills.Clear();
            }
        }
        if (!_tagged)
        {
            RejoinRaisedMarks();
            JoinLabels();
            JoinSameLine();
            DropRunningHeads();
        }
        // Body measurement and margins come before grids, paragraph splitting and the paragraph
        // loop, which read the margins through Lm, Rm, _mT and _mB.
        MeasureBody();
        FormMarginsAndType();
        if (_tagged) GatherTaggedBands();
        FindGrids();
        if (!_tagged)
        {
            CutAtCells();
            SplitParagraphs();
            JoinSplitParagraphs();
            SplitAtRules();
        }
        HealPageBreaks();
        AssignCells();
        // Setting TORSALIO_RULES to a file path appends a description of the grids before and
        // after JoinTaggedTables; any write failure is ignored.
        var rulesLog = Environment.GetEnvironmentVariable("TORSALIO_RULES");
        if (!string.IsNullOrEmpty(rulesLog))
        {
            try
            {
                File.AppendAllText(rulesLog, "GRIDS A: " + string.Join(" | ", _grids.Select(DescribeGrid))
                    + " ; pages' rules: " + string.Join(",", _pages.Select(q => q.Rules.Count)) + "\n");
            }
            catch { }
        }
        JoinTaggedTables();
        var rulesLogAfter = Environment.GetEnvironmentVariable("TORSALIO_RULES");
        if (!string.IsNullOrEmpty(rulesLogAfter))
        {
            try
            {
                File.AppendAllText(rulesLogAfter, "GRIDS B: " + string.Join(" | ", _grids.Select(DescribeGrid))
                    + " ; pages' rules: " + string.Join(",", _pages.Select(q => q.Rules.Count)) + "\n");
            }
            catch { }
        }
        // A failure while finding footnotes becomes a note for the user and the build goes on
        // without them.
        try { FindFootnotes(); }
        catch (Exception ex) { _notes.Add(L.T("The footnotes could not be rebuilt ({0}).", ex.Message)); }
        if (!_tagged)
        {
            SplitAtLabels();
            DetectLabels();
        }
        AssignListIds();
        try { KeepBeside(); } catch { }
        // Assemble gives the document flow in order, as Grid items for tables and Block items for
        // paragraphs.
        var flow = Assemble();
        Spacing(flow);
        // Cells of top-level grids get their own spacing pass; merged or nested grids are skipped.
        foreach (var grid in _grids.Where(g => !g.Merged && !g.Nested))
            foreach (var row in grid.Rows)
                foreach (var cell in row.Cells)
                    Spacing(cell.Blocks.Cast<object>().ToList());
        DominantFormats(flow);
        SetNormal(doc);
        BuildFootnotes(doc);
        doc.FinalSection.PageWidth = _pageW; doc.FinalSection.PageHeight = _pageH;
        doc.FinalSection.MarginLeft = _mL; doc.FinalSection.MarginRight = _mR;
        doc.FinalSection.MarginTop = _mT; doc.FinalSection.MarginBottom = _mB;
        doc.FinalSection.MirrorMargins = _mirror;

        // A table is not added directly: it waits in pendingTable and is attached as TableBefore
        // of the next paragraph, while tableSpan holds its first and last page.
        Table? pendingTable = null;
        (int First, int Last) tableSpan = (0, 0);
        Block? previous = null;
        var lastPage = -1;
        foreach (var item in flow)
        {
            if (item is Grid grid)
            {
                var table = BuildTable(doc, grid);
                if (pendingTable is not null)
                {
                    // Two tables in a row: the earlier one gets an empty paragraph of its own
                    // before the next is taken up.
                    doc.Paragraphs.Add(new Paragraph { TableBefore = pendingTable });
                    _paraPages.Add(tableSpan);
                }
                // Blank pages are inserted only before the first of consecutive tables.
                if (pendingTable is null) AddBlankPages(doc, grid.Page, ref lastPage);
                pendingTable = table;
                var lastRowPage = grid.Rows.Count > 0 ? grid.Rows[^1].Page : grid.Page;
                // The table ends on the later of its last row's page and the last page of any
                // block in a cell: a grid starting on page 3 whose last row is on page 4 and one
                // of whose cell blocks ends on page 5 spans (3, 5).
                tableSpan = (grid.Page, Math.Max(lastRowPage, grid.Rows
                    .SelectMany(r => r.Cells)
                    .SelectMany(c => c.Blocks)
                    .Select(x => x.LastPage)
                    .DefaultIfEmpty(grid.Page)
                    .Max()));
                lastPage = Math.Max(lastPage, tableSpan.Last);
                // Clearing previous keeps the page-break test below from comparing a block with
                // text that stood before the table.
                previous = null;
            }
            else
            {
                var block = (Block)item;
                // The paragraph spans from the left margin to the page width minus the right
                // margin, with mirroring taken into account.
                var span = (Lm(block.Page), _pageW - Rm(block.Page));
                var para = MakeParagraph(doc, block, span);
                var countBefore = doc.Paragraphs.Count;
                if (pendingTable is null) AddBlankPages(doc, block.Page, ref lastPage);
                var blankAdded = doc.Paragraphs.Count > countBefore;
                // True when the waiting table finished on an earlier page than this block starts
                // on.
                var tableEndedEarlier = pendingTable is not null && tableSpan.Last < block.Page;
                if (pendingTable is not null)
                {
                    _tablePages[pendingTable] = tableSpan;
                    para.TableBefore = pendingTable;
                    pendingTable = null;
                }
                // A page break is set when blank pages were just inserted, or when the block
                // starts past the previous block's last page and that block ended more than the
                // Descent share of the body height above the bottom margin, meaning its page was
                // left short.
                if (blankAdded || previous is not null && block.Page > previous.LastPage
                    && previous.BottomEdge - _mB > Descent * (_pageH - _mT - _mB))
                    para.Format.PageBreakBefore = true;
                // For the first paragraph, or one that opens a page not yet reached and does not
                // sit right after a table on the same page, the distance from the top margin down
                // to the top of its first line is measured.
                if ((para.TableBefore is null || tableEndedEarlier)
                    && (doc.Paragraphs.Count == 0 || lastPage < block.Page)
                    && block.Lines.Count > 0)
                {
                    // PDF heights grow upward, so _pageH - _mT is the top of the body and Baseline
                    // + Ascent * Size is the top of the first line; a positive gap means the text
                    // starts lower.
                    var gap = _pageH - _mT - (block.Lines[0].Baseline + Ascent * block.Lines[0].Size);
                    if (gap > 0.5 * block.Lines[0].Size)
                    {
                        // Rounded to the nearest half point: a gap of 20.3 at size 12 exceeds 6
                        // and becomes Math.Round(40.6) / 2 = 20.5; the forced page break then
                        // keeps that space at the top of a new page.
                        para.Format.SpaceBefore = Math.Round(gap * 2) / 2;
                        if (doc.Paragraphs.Count > 0) para.Format.PageBreakBefore = true;
                    }
                    else if (para.Format.PageBreakBefore == true)
                    {
                        // A block that starts at the top of a page gets no space before, so it is
                        // not pushed down below the page break.
                        para.Format.SpaceBefore = 0;
                    }
                }
                lastPage = Math.Max(lastPage, block.LastPage);
                // When a table ended on an earlier page and this paragraph breaks to a new page,
                // the table moves onto a tiny holder paragraph (1 point mark, single spacing, no
                // space around) so it stays on its own page ahead of the break.
                if (tableEndedEarlier && para.TableBefore is { } endedTable && para.Format.PageBreakBefore == true)
                {
                    var holder = new Paragraph { StyleId = "Normal", TableBefore = endedTable };
                    holder.MarkFormat = new RunFormat { FontSize = 1 };
                    holder.Format.LineSpacing = 1;
                    holder.Format.SpaceBefore = 0;
                    holder.Format.SpaceAfter = 0;
                    para.TableBefore = null;
                    doc.Paragraphs.Add(holder);
                    _paraPages.Add(tableSpan);
                }
                doc.Paragraphs.Add(para);
                // Records the page range of the paragraph, widened to cover the table when one is
                // attached.
                _paraPages.Add(para.TableBefore is not null && !tableEndedEarlier
                    ? (Math.Min(tableSpan.First, block.Page), Math.Max(tableSpan.Last, block.LastPage))
                    : (block.Page, block.LastPage));
                // Links the block to its paragraph for the passes that run after the loop, such as
                // PlaceFloating.
                block.Para = para;
                previous = block;
            }
        }
        // A table left waiting at the end of the flow gets a paragraph of its own.
        if (pendingTable is not null)
        {
            doc.Paragraphs.Add(new Paragraph { TableBefore = pendingTable });
            _paraPages.Add(tableSpan);
        }
        AddBlankPages(doc, _pages.Count, ref lastPage);
        // The document never ends up with no paragraphs.
        if (doc.Paragraphs.Count == 0) doc.Paragraphs.Add(new Paragraph());

        if (_listStarts.Count > 0)
        {
            foreach (var listPara in doc.AllParagraphs())
            {
                // Remove makes the first paragraph found for each list id the only one that sets
                // its start value; a missing level counts as level 0.
                if (listPara.Format.ListId is int listId && _listStarts.Remove(listId, out var start))
                {
                    var level = listPara.Format.ListLevel.GetValueOrDefault();
                    if (level == 0) doc.ListStarts[listId] = start;
                    else doc.ListStartsAtLevel[(listId, level)] = start;
                }
            }
        }
        // A failure in Account is ignored; a failure in ApplyBands becomes a note for the user
        // instead.
        try { Account(); } catch { }
        try { ApplyBands(doc); }
        catch (Exception ex) { _notes.Add(L.T("The headers and footers could not be rebuilt ({0}).", ex.Message)); }
        PlaceFloating(doc, flow);
        return doc;
    }

    private void Gather()
    {
        foreach (var page in _pdf.GetPages())
        {
            // Index is the page's position in _pages, which later keys _painted and the mirrored
            // margins.
            var info = new PageInfo { Index = _pages.Count, Page = page, W = page.Width, H = page.Height };
            try
            {
                var crop = page.CropBox.Bounds;
                // A crop box of more than 10 points on both sides replaces the page size, and its
                // lower-left corner becomes the page origin; if the crop box cannot be read, the
                // full page size stays.
                if (crop.Width > 10 && crop.Height > 10)
                {
                    info.OX = crop.Left; info.OY = crop.Bottom;
                    info.W = crop.Width; info.H = crop.Height;
                }
            }
            catch { }
            try
            {
                foreach (var mc in page.GetMarkedContents()) Flatten(mc, info);
            }
            catch { }
            try
            {
                // Images narrower or lower than 4 points are ignored.
                info.Images.AddRange(page.GetImages().Where(i => i.Bounds.Width >= 4 && i.Bounds.Height >= 4));
            }
            catch { }
            try { CollectRules(page, info); } catch { }
            // A page counts as a drawing once its shape count reaches DrawnPageShapes, or when
            // IsSimpleChart accepts it.
            info.Drawn = info.Shapes >= DrawnPageShapes;
            if (!info.Drawn)
            {
                try { info.Drawn = IsSimpleChart(page, info); } catch { }
            }
            if (!info.Drawn)
            {
                // If reading letters or finding areas fails, areas are discarded entirely, so
                // later passes and the left-out count in Note never see a partial result.
                try
                {
                    UnreadableLetters(page, info);
                    FindAreas(page, info);
                }
                catch
                {
                    info.Areas.Clear();
                    info.AreasLeftOut = 0;
                }
            }
            // Setting TORSALIO_SHAPES to a file path appends one line per page with its areas,
            // left-out count and word counts.
            var shapesLog = Environment.GetEnvironmentVariable("TORSALIO_SHAPES");
            if (!string.IsNullOrEmpty(shapesLog))
            {
                try
                {
                    File.AppendAllText(shapesLog,
                        $"page {info.Index + 1}\tAREAS {info.Areas.Count}\tleftout {info.AreasLeftOut}\twords {page.GetWords().Count()}\t"
                        + string.Join(" ", info.Areas.Select(a =>
                            $"[{a.L:0},{a.B:0} {a.R - a.L:0}x{a.T - a.B:0} w{a.Words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length}]"))
                        + "\n");
                }
                catch { }
            }
            try
            {
                foreach (var link in page.GetHyperlinks())
                {
                    // Links without a URI are skipped; a letter inside several links keeps the URI
                    // of the last one.
                    if (string.IsNullOrEmpty(link.Uri)) continue;
                    foreach (var letter in link.Letters) info.Links[letter] = link.Uri;
                }
            }
            catch { }
            _pages.Add(info);
        }
    }

    /// <summary>
    /// Indexes marked content by identifier; negative identifiers are skipped, and since an element
    /// is recorded before its children, the first element met with a given identifier is the one
    /// kept.
    /// </summary>
    private static void Flatten(MarkedContentElement mc, PageInfo pi)
    {
        if (mc.MarkedContentIdentifier >= 0 && !pi.Mc.ContainsKey(mc.MarkedContentIdentifier))
            pi.Mc[mc.MarkedContentIdentifier] = mc;
        foreach (var child in mc.Children) Flatten(child, pi);
    }

    /// <summary>
    /// Each channel is clamped to 0..1 and scaled to a byte with Math.Round, so 0.5 becomes 127.5
    /// and rounds to even, giving 128; a color that cannot be converted gives null.
    /// </summary>
    private static Rgb? ColorOf(IColor? c)
    {
        if (c is null) return null;
        try
        {
            var (r, g, b) = c.ToRGBValues();
            return new Rgb(
                (byte)Math.Round(Math.Clamp(r, 0, 1) * 255),
                (byte)Math.Round(Math.Clamp(g, 0, 1) * 255),
                (byte)Math.Round(Math.Clamp(b, 0, 1) * 255));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A segment is level when its rise is within 0.5 points or 0.4 percent of its run, whichever
    /// is larger: a 300-point run allows 1.2, a 50-point run allows 0.5.
    /// </summary>
    private static bool Level(double rise, double run) =>
        Math.Abs(rise) <= Math.Max(0.5, 0.004 * Math.Abs(run));

    // ---------------------------------------------------------------- what the pages hold

    private readonly List<PageInfo> _pages = new();
    /// <summary>
    /// Page index to the picture painted for that page.
    /// </summary>
    private readonly Dictionary<int, ImageData> _painted = new();
    private readonly List<Block> _blocks = new();
    private readonly List<Grid> _grids = new();
    private readonly Dictionary<long, int> _pageByObject = new();
    /// <summary>
    /// Keyed by object identity, so two images with equal contents keep their own alt text.
    /// </summary>
    private readonly Dictionary<IPdfImage, string> _altByImage = new(ReferenceEqualityComparer.Instance);
    private readonly List<(int Page, PdfRectangle Bounds, string Alt)> _altByBounds = new();
    private readonly Dictionary<long, int> _listIds = new();
    private readonly List<string> _notes = new();
    internal List<PageAccount> Accounts { get; } = new();
    private int _syntheticKey = -1;
    private int _bitmapPage = -1;
    private readonly HashSet<(int, Seg)> _claimed = new();
    /// <summary>
    /// Letter size in points until Build takes the size of the first page.
    /// </summary>
    private double _pageW = 612, _pageH = 792;
    private double _mL = 72, _mR = 72, _mT = 72, _mB = 72;
    private readonly List<Paragraph> _blankPageParas = new();
    private readonly HashSet<Letter> _structured = new(ReferenceEqualityComparer.Instance);

    private readonly List<BandLine> _bandLines = new();
    private double _bodyTop = double.NaN, _bodyBottom = double.NaN;
    /// <summary>
    /// First and last PDF page for each paragraph added in the loop, including holder and table
    /// paragraphs.
    /// </summary>
    private readonly List<(int First, int Last)> _paraPages = new();
    /// <summary>
    /// Page span of each table attached to a paragraph, keyed by table identity.
    /// </summary>
    private readonly Dictionary<Table, (int First, int Last)> _tablePages = new(ReferenceEqualityComparer.Instance);
    private double _pitchRatio = 1.17;
    private string _bodyFont = "Calibri";
    private double _bodySize = 11d, _bodyMultiple = 1d;
    private readonly Dictionary<string, string> _roleMap = new(StringComparer.Ordinal);
    private readonly List<NoteFound> _foundNotes = new();

    private readonly List<Box> _boxes = new();
    private readonly HashSet<int> _pageBorders = new();
    private readonly List<(int Page, double Left, double Right, double Top, double Bottom)> _tableAreas = new();

    private readonly FontFileResolver _fonts = new();
    private readonly Dictionary<int, List<Letter>> _spaceLetters = new();
    private readonly HashSet<Letter> _softHyphens = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// List id to start value, taken up by the first paragraph of that list at the end of Build.
    /// </summary>
    private readonly Dictionary<int, int> _listStarts = new();
    private readonly Dictionary<int, FormPage> _forms = new();
}
