/*
 * Runs one command-line verb against the document engine and returns a process exit code instead
 * of opening a window. Run first lifts a "--layout" pair out of the arguments into LayoutOverride,
 * then switches on the first argument. Most verbs load a document through LoadDoc, often lay it
 * out with a Paginator built on the one shared AvaloniaLineFormatter, and then write a file or
 * print a report that scripts can read. Verbs that make publishing outputs call the local Gate or
 * GateOutput licence check before they read anything. The local helpers Value, Option, Json and
 * Date read flag values from the same args array that the verbs use. Exit codes: 0 for success, 1
 * for a failed check or an uncaught exception, 2 for bad arguments or an unknown verb, 3 when
 * keygen refuses to overwrite, 4 for a missing licence and 5 when some batch conversions fail.
 */
using System.Diagnostics;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Threading;
using TorsaLio.Citations;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Epub;
using TorsaLio.Io.Markdown;
using TorsaLio.Io.Odf;
using TorsaLio.Io.Pdf;
using TorsaLio.Io.Xps;
using TorsaLio.Layout;
using TorsaLio.Licensing;
using TorsaLio.L10n;
using TorsaLio.Model;
using Shortcuts = TorsaLio.L10n.Shortcuts;
using TorsaLio.Platform;
using TorsaLio.Publishing;
using TorsaLio.Speech;
using TorsaLio.Spelling;
using TorsaLio.Text;
using TorsaLio.UI;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace TorsaLio;

/// <summary>
/// Drives the engine from a command line: <c>TorsaLio --exportpdf in.docx out.pdf</c> and
/// <c>TorsaLio --selftest</c>, among other verbs.
/// </summary>
public static partial class Headless
{
    /// <returns>Process exit code; 2 when the verb is unknown or its arguments are missing.</returns>
    public static int Run(string[] args)
    {
        // Every verb runs inside this try. An exception thrown anywhere in a verb, including a
        // FormatException from int.Parse or Date on a bad flag value, reaches the catch at the
        // bottom, is written to standard error and ends the run with exit code 1.
        try
        {
            // The switch to UTF-8 is best effort. An IOException from the console leaves the
            // default encoding in place and the verb still runs. Several verbs below repeat the
            // switch with a catch-all for their own output.
            try
            {
                Console.OutputEncoding = System.Text.Encoding.UTF8;
            }
            catch(IOException)
            {
            }
            // A single measurer serves the whole run. Every Paginator, PdfWriter and
            // FileFormats.Save call below gets this same instance, so all output from one run is
            // measured with the same text metrics.
            var measurer = new TorsaLio.Text.AvaloniaLineFormatter();
            // "--layout" may appear anywhere in the arguments. Only its first occurrence is looked
            // up, and it is honoured only when a value follows it.
            int layoutAt = Array.IndexOf(args, "--layout");
            if(layoutAt >= 0 && layoutAt + 1 < args.Length)
            {
                // The value goes into the static LayoutOverride before any document is loaded, so
                // every layout this run makes can see it.
                LayoutOverride = args[layoutAt + 1];
                // Both the flag and its value are removed so that the positional indexes used by
                // the verbs still line up. For example, "--exportpdf --layout X in.docx out.pdf"
                // becomes "--exportpdf in.docx out.pdf", and args[1] and args[2] are the input and
                // output again.
                args = args.Where((_, i) => i != layoutAt && i != layoutAt + 1).ToArray();
            }
            // The verb is whatever stands first after the strip. A verb that matches no case drops
            // out of the switch to exit code 2.
            string verb = args[0];
            switch(verb)
            {
                // PDF export: args[1] is the input and args[2] the output. Options are read from
                // index 3 onwards. In each option loop the last occurrence of a flag wins, because
                // none of the loops stop early.
                case "--exportpdf":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --exportpdf <in> <out.pdf> [--pdf 1.4|1.7|2.0] [--tagged] [--links] [--pdfa 2b|2u|2a] [--pages from-to] [--outline|--no-outline] [--pictures keep|screen|print|<ppi>]");
                        return 2;
                    }
                    // The licence is checked before the document is read, so an unlicensed run
                    // costs no load time and writes nothing.
                    int gate = Gate("--exportpdf");
                    if(gate != 0)
                        return gate;
                    // The PDF version is held as an integer code: 14, 17, 20, or 13 under PDF/X.
                    // Any "--pdf" value other than "1.7" or "2.0" falls back to 14 rather than
                    // being rejected.
                    int used = 14;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--pdf")
                            used = args[i + 1] switch { "1.7" => 17, "2.0" => 20, _ => 14 };
                    // The PDF/A level is matched without regard to case. An unknown level quietly
                    // leaves PDF/A off.
                    var mode = PdfAConformance.None;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--pdfa")
                            mode = args[i + 1].ToLowerInvariant() switch { "2b" => PdfAConformance.A2b, "2u" => PdfAConformance.A2u, "2a" => PdfAConformance.A2a, _ => PdfAConformance.None };
                    // Level 2a needs a structure tree, so it turns tagging on even without
                    // "--tagged".
                    bool tagged = args.Contains("--tagged") || mode == PdfAConformance.A2a;
                    // Contains searches the whole array, so "--pdfx" counts wherever it stands,
                    // not only after index 3.
                    bool pdfx = args.Contains("--pdfx");
                    string? icc = null;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--icc")
                            icc = args[i + 1];
                    // PDF/X is refused together with tagging or any PDF/A level. Because 2a sets
                    // tagged above, "--pdfx --pdfa 2a" is caught by the tagged test as well.
                    if(pdfx)
                    {
                        if(tagged || mode != PdfAConformance.None)
                        {
                            Console.Error.WriteLine("--exportpdf: --pdfx cannot be combined with --tagged or --pdfa.");
                            return 2;
                        }
                        // PDF/X overrides any "--pdf" version that was given and pins the code to
                        // 13.
                        used = 13;
                    }
                    // ForRender is applied before export here and in the preview and XPS verbs,
                    // but not in the EPUB or ODT verbs, which save the document as loaded.
                    var model = LoadDoc(args[1]).ForRender();
                    int? fromPage = null, toPage = null;
                    // Both page bounds stay null unless a span parses cleanly. "12-30" gives pages
                    // 12 to 30, while "12" or "a-b" is ignored without a message and the whole
                    // document is exported.
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--pages")
                        {
                            var parts = args[i + 1].Split('-');    // A span ("12-30").
                            if(parts.Length == 2 && int.TryParse(parts[0], out int from) && int.TryParse(parts[1], out int to))
                            {
                                fromPage = from;
                                toPage = to;
                            }
                        }
                    // The PDF verb starts from Keep, whereas the EPUB verb below starts from null
                    // when no "--pictures" flag is given.
                    var pictures = PicturePolicy.Keep;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--pictures")
                        {
                            pictures = PicturePolicy.Parse(args[i + 1]);
                            // Parse returns null for anything it cannot read. That ends the run
                            // with a usage message and exit 2 before anything is written.
                            if(pictures is null)
                            {
                                Console.Error.WriteLine("--pictures takes keep, screen (150), print (300) or a number of pixels per inch from 36 to 1200.");
                                return 2;
                            }
                        }
                    // Links are never written under PDF/X. Otherwise they are on when the file is
                    // tagged, when any PDF/A level is set, or when "--links" is given. For the
                    // outline, "--outline" wins even if "--no-outline" is also present, because &&
                    // binds tighter than ||. For example, "--pdf 1.7" alone gives version 17, so
                    // the outline is on and links are off.
                    var report = PdfWriter.Write(model, measurer, args[2], new PdfExportOptions { Pictures = pictures, Version = used, Tagged = tagged, PdfX = pdfx, IccProfilePath = icc,
                        Links = !pdfx && (tagged || args.Contains("--links") || mode != PdfAConformance.None), PdfA = mode,
                        // The reader index comes with the structure a tool looks at.
                        Outline = args.Contains("--outline") || !args.Contains("--no-outline") && (tagged || mode != PdfAConformance.None || used > 14),
                        FromPage = fromPage, ToPage = toPage });
                    // This is a key=value summary line for scripts. Each warning from the writer
                    // follows on a line of its own.
                    Console.WriteLine($"pages={report.Pages} blanks={report.BlankPages} out={args[2]}");
                    foreach(string w in report.Warnings)
                        Console.WriteLine($"warning: {w}");
                    return 0;
                }
                // Preview arguments: args[1] is the input and args[2] the PNG to write. "--page",
                // "--single" and "--width" are read with Value, so they may stand anywhere.
                case "--preview":
                {
                    // The print preview, rendered off screen: the page and the row around it, at the width asked for.
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --preview <in> <out.png> [--page N] [--single] [--width px]");
                        return 2;
                    }
                    var model = LoadDoc(args[1]).ForRender();
                    var layout = new Paginator(measurer).Layout(model);
                    // The page number is 1-based and at least 1. A missing or non-numeric "--page"
                    // makes Value or TryParse fail, which gives page 1.
                    int page = Math.Max(1, int.TryParse(Value("--page"), out int p) ? p : 1);
                    bool single = args.Contains("--single");
                    // The width is in pixels, defaults to 1400 and is never less than 200.
                    int width = Math.Max(200, int.TryParse(Value("--width"), out int w) ? w : 1400);
                    var doc = new DocumentView();
                    // The preview draws each page through the DocumentView's print rendering. In
                    // spread mode (the default) pages are arranged in rows of facing pages.
                    var preview = new PrintPreviewView(layout, doc.RenderPageForPrint) { Spread = !single };
                    // In single mode each row holds one page, so the row index is the page index.
                    // In spread mode SpreadArrangement decides which row a page falls in.
                    int showRow = single ? page - 1 : SpreadArrangement.RowOf(page - 1);
                    // The row is clamped into range, so a page past the end shows the last row
                    // instead of failing. A 0-page layout still gives row 0.
                    preview.OnlyRow = Math.Clamp(showRow, 0, Math.Max(0, preview.RowCountFor(layout.PageCount) - 1));
                    preview.Zoom = preview.ZoomToFitWidth(width);
                    // The measure pass is given an effectively unlimited height so that the
                    // control reports its natural height for this width. That height then sizes
                    // the bitmap.
                    preview.Measure(new Avalonia.Size(width, 100000));
                    var size = preview.DesiredSize;
                    int height = (int)Math.Ceiling(size.Height);
                    preview.Arrange(new Avalonia.Rect(0, 0, width, height));

                    // At 96 DPI one device-independent unit is one pixel, so the bitmap has
                    // exactly the measured width and height.
                    using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(width, height), new Avalonia.Vector(96, 96));
                    bitmap.Render(preview);
                    bitmap.Save(args[2]);
                    Console.WriteLine($"page={page} row={preview.OnlyRow} rows={preview.RowCountFor(layout.PageCount)} pages={layout.PageCount} spread={!single} width={width} height={height} out={args[2]}");
                    return 0;
                }
                // XPS export is written from the paginated layout alone, after the same licence
                // gate and ForRender step as PDF.
                case "--exportxps":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --exportxps <in> <out.xps>");
                        return 2;
                    }
                    int gate = Gate("--exportxps");
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]).ForRender();
                    var layout = new Paginator(measurer).Layout(model);
                    var report = XpsWriter.Write(layout, args[2]);
                    Console.WriteLine($"pages={report.Pages} fonts={report.Fonts} out={args[2]}");
                    return 0;
                }
                // EPUB export: args[1] is the input and args[2] the output. The cover, picture
                // policy and store are optional and read from index 3 onwards.
                case "--exportepub":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --exportepub <in> <out.epub> [--cover <image>] [--pictures keep|screen|print|<ppi>] [--store kindle|kobo|google|nook|apple]");
                        return 2;
                    }
                    int gate = Gate("--exportepub");
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]);
                    ImageData? cover = null;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--cover")
                            cover = EpubWriter.CoverFromFile(args[i + 1]);
                    // Null here means that no picture policy was asked for, which the save
                    // receives as it is.
                    PicturePolicy pictures = null;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--pictures")
                        {
                            pictures = PicturePolicy.Parse(args[i + 1]);
                            if(pictures is null) // A screen or print policy, or a count of pixels per inch.
                            {
                                Console.Error.WriteLine("--pictures takes keep, screen (150), print (300) or a number of pixels per inch from 36 to 1200.");
                                return 2;
                            }
                        }
                    // Any is used unless "--store" names a known store. An unknown name stops the
                    // run with exit 2 before anything is written.
                    EbookStore store = EbookStore.Any;
                    for(int i = 3; i + 1 < args.Length; i++)
                        if(args[i] == "--store")
                        {
                            var chosen = EbookStoreRules.Parse(args[i + 1]);
                            if(chosen is not null)
                                store = chosen.Value;
                            else
                            {
                                Console.Error.WriteLine("--store takes kindle, kobo, google, nook, apple or any.");
                                return 2;
                            }
                        }
                    // The save receives the measurer, cover, pictures and store together. Each
                    // note it returns is printed as its own "note:" line after the output line.
                    var notes = FileFormats.Save(model, args[2], measurer, cover, pictures, store);
                    Console.WriteLine($"out={args[2]}");
                    foreach(string note in notes)
                        Console.WriteLine($"note: {note}");
                    return 0;
                }
                // ODT export passes both the model and a fresh layout of it to the writer. The
                // report's counts are printed on one line, and the notes are added, joined by " |
                // ", only when there are any.
                case "--exportodt":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --exportodt <in> <out.odt>");
                        return 2;
                    }
                    int gate = Gate("--exportodt");
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]);
                    var layout = new Paginator(measurer).Layout(model);
                    var report = OdtWriter.Write(model, args[2], layout);
                    Console.WriteLine($"out={args[2]} paragraphs={report.Paragraphs} tables={report.Tables} pictures={report.Pictures} sections={report.Sections}" + (report.Notes.Count > 0 ? $" notes={string.Join(" | ", report.Notes)}" : ""));
                    return 0;
                }
                // Speed benchmark: args[1] is the document. "--keystrokes N" (at least 1, default
                // 20) and "--json" are optional.
                case "--speed":
                {
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --speed <in> [--keystrokes N] [--json]");
                        return 2;
                    }
                    int cut = 20;
                    var asJson = args.Contains("--json");
                    for(int i = 2; i < args.Length; i++)
                        if(args[i] == "--keystrokes" && i + 1 < args.Length && int.TryParse(args[i + 1], out int k))
                            cut = Math.Max(1, k);
                    // The cold time covers the first load and full layout in this process, so it
                    // includes any one-time start-up cost of the engine and fonts.
                    var timer = Stopwatch.StartNew();
                    var model = LoadDoc(args[1]);
                    var paginator = new Paginator(measurer);
                    var layout = paginator.Layout(model);
                    long firstMs = timer.ElapsedMilliseconds;
                    timer.Restart();
                    // The warm time repeats the load and layout with a new Paginator, so the
                    // warm-up the cold pass paid for is not counted again.
                    model = LoadDoc(args[1]);
                    paginator = new Paginator(measurer);
                    layout = paginator.Layout(model);
                    long warmMs = timer.ElapsedMilliseconds;
                    timer.Restart();
                    // The layout alone is timed by laying out the same model with the same
                    // Paginator a second time.
                    paginator.Layout(model);
                    long layoutMs = timer.ElapsedMilliseconds;
                    // The keystroke: the editor's own insert, then the paragraph patch the view makes on every change.
                    var editor = new Editor(model);
                    // The test paragraph starts a third of the way in. It walks back until it
                    // finds a paragraph of at least 40 characters with no table before it, or
                    // reaches paragraph 0, which is used whatever it holds.
                    int at = model.Paragraphs.Count / 3;
                    while(at > 0 && (model.Paragraphs[at].Length < 40 || model.Paragraphs[at].TableBefore is not null))
                        at--;
                    // An empty selection at offset 10 puts the caret inside the paragraph rather
                    // than at its start.
                    editor.SetSelection(new DocPosition(at, 10), new DocPosition(at, 10));
                    var samples = new List<long>();
                    for(int i = 0; i < cut; i++)
                    {
                        timer.Restart();
                        // The typed character cycles through a 44-character pangram with a
                        // trailing space. The "i % 44" keeps the index in range: keystroke 44
                        // types 't' again and keystroke 4 types 'q'.
                        editor.InsertText("the quick brown fox jumps over the lazy dog "[i % 44].ToString());
                        // The patch runs only when the editor recorded a change. Its time is
                        // counted in the same sample as the insert.
                        if(editor.LastChange is { } typed)
                            paginator.PatchParagraph(layout, model, editor.Context, typed.Index);
                        samples.Add(timer.ElapsedMilliseconds);
                    }
                    // After sorting, the median is the element at Count / 2 (the upper middle for
                    // even counts), and the worst is the last element. With 20 samples the median
                    // is element 10.
                    samples.Sort();
                    long typeMedian = samples[samples.Count / 2], typeMax = samples[^1];

                    // Enter and then Backspace, each followed by the whole-document pass the view always runs.
                    timer.Restart();
                    // Splitting and joining a paragraph are each timed in two steps: the editor
                    // call alone, then a full layout of the whole document.
                    editor.InsertParagraphBreak();
                    long splitEdit = timer.ElapsedMilliseconds;
                    timer.Restart();
                    layout = paginator.Layout(model);
                    long splitLayout = timer.ElapsedMilliseconds;
                    timer.Restart();
                    editor.DeleteBackward();
                    long joinEdit = timer.ElapsedMilliseconds;
                    timer.Restart();
                    layout = paginator.Layout(model);
                    long joinLayout = timer.ElapsedMilliseconds;

                    // The CPU name comes from the processor registry key on Windows, or from the
                    // text after the colon on the first "model name" line of /proc/cpuinfo
                    // elsewhere. Any failure, or a system with neither source, leaves it empty.
                    string cpu = "";
                    try
                    {
                        if(OperatingSystem.IsWindows())
                            cpu = (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string ?? "").Trim();
                        else if(File.Exists("/proc/cpuinfo"))
                            cpu = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() ?? "";
                    }
                    catch { }
                    // The GC's available-memory figure is divided by 2^30 and rounded to one
                    // decimal, so 17179869184 bytes is reported as 16.
                    double ram = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0, 1);
                    string build = $"TorsaLio {AboutInfo.Version} — Build: {AboutInfo.Build}";
                    // The JSON is assembled by hand. Every string goes through the Json helper,
                    // the numbers are integers, and the RAM figure is formatted with the invariant
                    // culture so a comma-decimal locale cannot break the JSON.
                    string json = $$"""{"file":{{Json(Path.GetFileName(args[1]))}},"pages":{{layout.PageCount}},"paragraphs":{{model.Paragraphs.Count}},"open_cold_ms":{{firstMs}},"open_warm_ms":{{warmMs}},"layout_warm_ms":{{layoutMs}},"keystrokes":{{cut}},"keystroke_median_ms":{{typeMedian}},"keystroke_max_ms":{{typeMax}},"split_edit_ms":{{splitEdit}},"full_layout_after_split_ms":{{splitLayout}},"join_edit_ms":{{joinEdit}},"full_layout_after_join_ms":{{joinLayout}},"machine":{"os":{{Json(System.Runtime.InteropServices.RuntimeInformation.OSDescription)}},"cpu":{{Json(cpu)}},"cores":{{Environment.ProcessorCount}},"ram_gb":{{ram.ToString(System.Globalization.CultureInfo.InvariantCulture)}}},"build":{{Json(build)}},"method":{{Json("Stopwatch, one process: open = read the file and lay out every page, first time in the process (cold) and again (warm); keystroke = the editor's insert plus the paragraph patch the view runs on each change, median and worst of the keystrokes typed a third of the way into the document; full layout = the whole-document pass the view runs on its 150 ms timer, after a paragraph split and after the join")}}}""";
                    // With "--json" only the SPEED line is printed. Without it the human-readable
                    // lines come first, and the same SPEED line still ends the output, so a script
                    // can look for "SPEED " in either mode.
                    if(asJson)
                        Console.WriteLine("SPEED " + json);
                    else
                    {
                        Console.WriteLine($"{Path.GetFileName(args[1])}: {layout.PageCount} pages, {model.Paragraphs.Count} paragraphs");
                        Console.WriteLine($"open (read + lay out every page): cold {firstMs} ms, warm {warmMs} ms; layout alone, warm: {layoutMs} ms");
                        Console.WriteLine($"keystroke (insert + paragraph patch), {cut} keys at paragraph {at}: median {typeMedian} ms, worst {typeMax} ms");
                        Console.WriteLine($"paragraph split: edit {splitEdit} ms, full layout after it {splitLayout} ms; join: edit {joinEdit} ms, full layout after it {joinLayout} ms");
                        Console.WriteLine($"machine: {cpu}, {Environment.ProcessorCount} cores, {ram} GB; {System.Runtime.InteropServices.RuntimeInformation.OSDescription}; {build}");
                        Console.WriteLine("SPEED " + json);
                    }
                    return 0;
                }
                // Typing timing: args[1] is the document. An optional args[2] picks the paragraph
                // index, and the default is the middle paragraph.
                case "--timetyping":
                {
                    var model = LoadDoc(args[1]);
                    var paginator = new Paginator(measurer);
                    var stopwatch = Stopwatch.StartNew();
                    var layout = paginator.Layout(model);
                    Console.WriteLine($"first layout {stopwatch.ElapsedMilliseconds} ms, {layout.PageCount} pages, {model.Paragraphs.Count} paragraphs");
                    stopwatch.Restart();
                    paginator.Layout(model);
                    Console.WriteLine($"layout again, nothing changed: {stopwatch.ElapsedMilliseconds} ms");
                    var editor = new Editor(model);
                    // A given index is used as it stands. The loop then steps back past empty
                    // paragraphs so the insert lands in text.
                    int at = args.Length > 2 && int.TryParse(args[2], out int n) ? n : model.Paragraphs.Count / 2;
                    while(at > 0 && model.Paragraphs[at].Length == 0)
                        at--;
                    // The caret goes at offset 0 of the chosen paragraph.
                    editor.SetSelection(new DocPosition(at, 0), new DocPosition(at, 0));
                    foreach(char ch in "hello")
                    {
                        stopwatch.Restart();
                        editor.InsertText(ch.ToString());
                        long edit = stopwatch.ElapsedMilliseconds;
                        stopwatch.Restart();
                        // "refused" is printed when the editor recorded no change or when
                        // PatchParagraph returned false. In both cases the patch time is not
                        // shown.
                        bool handled = editor.LastChange is { } change && paginator.PatchParagraph(layout, model, editor.Context, change.Index);
                        long patch = stopwatch.ElapsedMilliseconds;
                        stopwatch.Restart();
                        // After each keystroke a full layout is timed as well, so each printed
                        // line compares insert, patch and whole-document pass.
                        paginator.Layout(model);
                        Console.WriteLine($"body paragraph {at}: keystroke insert {edit} ms, patch {(handled ? patch.ToString() : "refused")} ms, full layout {stopwatch.ElapsedMilliseconds} ms");
                    }
                    // The second round follows a 3 by 3 table insert and a fresh layout, and its
                    // lines are labelled as typing in a table cell.
                    editor.InsertTable(3, 3);
                    layout = paginator.Layout(model);
                    foreach(char ch in "hello")
                    {
                        stopwatch.Restart();
                        editor.InsertText(ch.ToString());
                        long edit = stopwatch.ElapsedMilliseconds;
                        stopwatch.Restart();
                        bool handled = editor.LastChange is { } change && paginator.PatchParagraph(layout, model, editor.Context, change.Index);
                        long patch = stopwatch.ElapsedMilliseconds;
                        stopwatch.Restart();
                        paginator.Layout(model);
                        Console.WriteLine($"table cell: keystroke insert {edit} ms, patch {(handled ? patch.ToString() : "refused")} ms, full layout {stopwatch.ElapsedMilliseconds} ms");
                    }
                    return 0;
                }
                // Layout dump: args[1] is the document. An optional args[2] limits the pages
                // listed (default 40), and "--all" lists every paragraph of each section.
                case "--dumplayout":
                {
                    var model = LoadDoc(args[1]);
                    int maxPages = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 40;
                    int number = 0;
                    // Sections yields each section with a half-open paragraph range, which is why
                    // the header prints end - 1 as the last paragraph.
                    foreach(var (section, start, end) in model.Sections())
                    {
                        number++;
                        Console.WriteLine($"S{number}: paras {start}..{end - 1} start={section.Start} numStart={section.PageNumberStart?.ToString() ?? "-"} fmt={section.PageNumberFormat} vAlign={section.VerticalAlign} hdr={section.Header.IsDefined} ftr={section.Footer.IsDefined} pw={section.PageWidth:F1} ph={section.PageHeight:F1} m=({section.MarginTop:F0},{section.MarginBottom:F0},{section.MarginLeft:F0},{section.MarginRight:F0}) mirror={section.MirrorMargins}");
                        // Without "--all" only the last three paragraphs of each section are
                        // listed. Math.Max keeps a section shorter than three paragraphs from
                        // reaching back into the one before it.
                        for(int i = args.Contains("--all") ? start : Math.Max(start, end - 3); i < end; i++)
                        {
                            var paragraph = model.Paragraphs[i];
                            // The paragraph's format is resolved through the model, so the values
                            // printed are the effective ones after styles, not only the direct
                            // settings.
                            var format = model.ResolvedParagraphFormat(paragraph).Resolve();
                            Console.WriteLine($"    p{i}: {(paragraph.IsPageBreak ? "[PAGE BREAK]" : "'" + Trunc(paragraph.Text, 40) + "'")} style={paragraph.StyleId} pbb={format.PageBreakBefore} kwn={format.KeepWithNext} sb={format.SpaceBefore} sa={format.SpaceAfter} ls={format.LineSpacingRule}:{format.LineSpacing} bdr=T{format.TopBorderWidth}/{format.TopBorderSpace} B{format.BottomBorderWidth}/{format.BottomBorderSpace} table={paragraph.TableBefore is not null} runs={paragraph.Runs.Count}");
                        }
                    }
                    var layout = new Paginator(measurer).Layout(model);
                    Console.WriteLine($"pages={layout.PageCount}");
                    // Leaves are printed 1-based, and each shows its section, display label, blank
                    // flag, line count and the paragraph and offset of its first body line.
                    for(int leaf = 0; leaf < Math.Min(maxPages, layout.PageCount); leaf++)
                    {
                        var page = layout.Pages[leaf];
                        var first = page.Lines.FirstOrDefault();
                        Console.WriteLine($"  leaf {leaf + 1}: S{page.SectionIndex + 1} display={page.DisplayLabel} blank={page.IsBlank} lines={page.Lines.Count} first={(first is not null ? $"p{first.ParagraphIndex}@{first.Line.Start} '{Trunc(first.Paragraph.Text.Substring(first.Line.Start), 30)}' y={first.Top:F1}" : "-")} footer={page.FooterLines.Count}");
                    }
                    return 0;
                }
                // Single-leaf dump: args[1] is the document and args[2] a 1-based leaf number. An
                // optional "--warm" must stand exactly at args[3].
                case "--dumpleaf":
                {
                    var model = LoadDoc(args[1]);
                    // A leaf that is not a whole number, or is below 1, is refused before any
                    // layout is done.
                    if(!int.TryParse(args[2], out int leaf) || leaf < 1)
                    {
                        Console.Error.WriteLine($"--dumpleaf: the leaf must be a whole number from 1, not '{args[2]}'.");
                        return 2;
                    }
                    var paginator = new Paginator(measurer);
                    if(args.Length > 3 && args[3] == "--warm")
                    {
                        // The warm mode first lays out an empty document and clears the cache,
                        // then lays out the target twice. The values printed therefore come from a
                        // second pass on a Paginator that has already run.
                        paginator.Layout(Document.CreateEmpty());
                        paginator.ClearCache();
                    }
                    var layout = paginator.Layout(model);
                    if(args.Length > 3 && args[3] == "--warm")
                        layout = paginator.Layout(model);
                    // The upper bound can only be checked after layout, once the number of leaves
                    // is known.
                    if(leaf > layout.Pages.Count)
                    {
                        Console.Error.WriteLine($"--dumpleaf: the document has {layout.Pages.Count} leaves; there is no leaf {leaf}.");
                        return 2;
                    }
                    var page = layout.Pages[leaf - 1];
                    Console.WriteLine($"leaf {leaf}: S{page.SectionIndex + 1} display={page.DisplayLabel} blank={page.IsBlank} contentTop={page.ContentTop:F2} contentBottom={page.ContentBottom:F2} bodyOffset={page.BodyOffset:F2}");
                    // Body lines are printed first and footer lines after them, all in one list.
                    foreach(var line in page.Lines.Concat(page.FooterLines))
                    {
                        var span = line.Line.Spans.FirstOrDefault();
                        var format = model.ResolvedParagraphFormat(line.Paragraph).Resolve();
                        string font = span is not null ? $"{span.Format.FontFamily} {span.Format.FontSize}{(span.Format.Bold ? "B" : "")}{(span.Format.Italic ? "I" : "")}" : "-";
                        // The substring length is clipped to the text that remains after the line
                        // start, so a line whose recorded length runs past the end of the
                        // paragraph text cannot throw.
                        Console.WriteLine($"  x={line.X,6:F1} w={line.Line.Width,6:F1} xoff={line.Line.XOffset,4:F1} top={line.Top,7:F2} drawY={line.Y,7:F2} base={line.Baseline,7:F2} adv={line.Advance,6:F2} h={line.Height,6:F2} bl={line.Line.Baseline,5:F2} {font,-22} sb={format.SpaceBefore} sa={format.SpaceAfter} ls={format.LineSpacingRule}:{format.LineSpacing} kwn={format.KeepWithNext} style={line.Paragraph.StyleId} '{Trunc(line.Paragraph.Text.Substring(line.Line.Start, Math.Min(line.Line.Length, line.Paragraph.Text.Length - line.Line.Start)), 44)}'");
                    }
                    return 0;
                }
                // Caret check over the whole document: it exits 1 when any paragraph has a caret
                // out of place and 0 otherwise.
                case "--carets":
                {
                    // Every caret position of every paragraph, measured through the layout the editor uses: a caret LEFT of the
                    // one before it on the same line, a click on a caret that lands on another offset, or a paragraph end
                    // drawn short of its last line's ink is reported.
                    var model = LoadDoc(args[1]);
                    // The whole document is laid out once, and every caret and hit test below
                    // queries this one layout.
                    var layout = new Paginator(measurer).Layout(model);
                    int checkedPositions = 0, reported = 0;
                    for(int i = 0; i < model.Paragraphs.Count; i++)
                    {
                        var p = model.Paragraphs[i];
                        // Empty paragraphs and page breaks have no caret sequence to compare, so
                        // they are skipped.
                        if(p.Length == 0 || p.IsPageBreak)
                            continue;
                        CaretBox? previous = null;
                        var complaint = "";
                        // Offsets run from 0 up to and including the paragraph length, so the
                        // caret after the last character is tested too. The loop stops at a
                        // paragraph's first complaint.
                        for(int o = 0; o <= p.Length && complaint.Length == 0; o++)
                        {
                            // An offset that points at the low half of a surrogate pair is
                            // skipped, because a caret cannot sit inside one character.
                            if(o < p.Length && char.IsLowSurrogate(p.Text[o]))
                                continue;
                            // An offset with no caret box breaks the chain. Resetting previous
                            // stops the next box from being compared with one further back.
                            if(layout.CaretAt(new DocPosition(i, o)) is not { } box)
                            {
                                previous = null;
                                continue;
                            }
                            checkedPositions++;
                            // "Left of the one before" counts only on the same page and the same
                            // line (Y within 0.01), and only when X falls back by more than 0.01.
                            // A wrap to a new line therefore never counts.
                            if(previous is { } before && before.Page == box.Page && Math.Abs(before.Y - box.Y) < 0.01 && box.X < before.X - 0.01)
                                complaint = $"offset {o} is drawn at {box.X:0.00}, LEFT of offset {o - 1} at {before.X:0.00}";
                            // A click at the caret of an offset should land on that offset; whitespace at a line boundary is the exception.
                            bool onWhitespace = o > 0 && o < p.Length && p.Text[o - 1] is '\t' or '\n' or ' ';
                            // A mismatch is either a different paragraph or any different offset.
                            if(complaint.Length == 0 && !onWhitespace && layout.HitTest(box.Page, box.X + 0.05, box.Y + box.Height / 2) is { Paragraph: var hp, Offset: var ho } hitBox && (hp != i || Math.Abs(ho - o) > 0))
                            {
                                // Two cases excuse the mismatch. One is whitespace right after the
                                // caret. The other is when the hit offset's own caret stands
                                // within 0.6 horizontally on the same line, as two offsets drawn
                                // at one line end do.
                                bool after = o < p.Length && p.Text[o] is '\t' or '\n' or ' ';
                                bool onLineEnd = layout.CaretAt(hitBox) is { } back && hp == i && Math.Abs(back.X - box.X) <= 0.6 && Math.Abs(back.Y - box.Y) <= 0.01;
                                if(!after && !onLineEnd)
                                    complaint = $"a click on the caret of offset {o} (x {box.X:0.00}) lands on paragraph {hp} offset {ho}";
                            }
                            previous = box;
                        }
                        // The end of the paragraph: its caret should stand no more than a point short of where its last line's ink ends.
                        if(complaint.Length == 0 && layout.CaretAt(new DocPosition(i, p.Length)) is { } endBox)
                        {
                            // The last line of the paragraph is looked for on the end caret's
                            // page. The ink reach is that line's X plus the right edge of its last
                            // span.
                            var lastLine = layout.Pages[endBox.Page].Lines.LastOrDefault(l => l.Paragraph == p);
                            if(lastLine is not null && lastLine.Line.Spans.Count > 0)
                            {
                                var sp = lastLine.Line.Spans[^1];
                                double reach = lastLine.X + sp.X + sp.Width;
                                // A paragraph end up to one point short of the ink is accepted.
                                // Anything further left is reported.
                                if(endBox.X < reach - 1)
                                    complaint = $"the paragraph's end is drawn at {endBox.X:0.00}, but its last line's ink ends at {reach:0.00}";
                            }
                        }
                        // Detail lines, showing the line ranges, sample carets and first and last
                        // spans, are printed for the first three faulty paragraphs only.
                        if(complaint.Length > 0 && reported < 3)
                        {
                            var lines = layout.Pages.SelectMany(pg => pg.Lines).Where(l => l.Paragraph == p).ToList();
                            Console.WriteLine($"    lines {lines.Count}: " + string.Join(" ", lines.Select(l => $"[{l.Line.Start}..{l.Line.End} x{l.X:0.0} w{l.Line.Width:0.0}]")) + $"  paragraph length {p.Length}");
                            // The caret samples are offsets 0 to 3 and the last four offsets. An
                            // offset with no caret box prints as "-".
                            Console.WriteLine($"    carets " + string.Join(" ", new[] { 0, 1, 2, 3, p.Length - 3, p.Length - 2, p.Length - 1, p.Length }.Select(o => $"{o}:{CaretSummary(i, o)}")));
                            if(lines.Count > 0)
                                Console.WriteLine("    first spans " + string.Join(" ", lines[0].Line.Spans.Take(3).Select(sp => $"({sp.Start} '{Trunc(sp.Text, 8)}' x{sp.X:0.0})")) + "; last spans " + string.Join(" ", lines[^1].Line.Spans.TakeLast(2).Select(sp => $"({sp.Start} '{Trunc(sp.Text, 10)}' x{sp.X:0.0} w{sp.Width:0.0})")));
                        }
                        // Every faulty paragraph is counted for the exit code and the summary, but
                        // only the first 15 get a line of their own.
                        if(complaint.Length > 0)
                        {
                            reported++;
                            if(reported <= 15)
                                Console.WriteLine($"p{i} (style {p.StyleId}, {p.Runs.Count} runs, length {p.Length}) '{Trunc(p.Text, 50)}': {complaint}");
                        }

            // This local function reads the layout captured from the enclosing verb and gives each
            // sampled caret's X, or "-" when there is no box.
            string CaretSummary(int paragraph, int offset) => layout.CaretAt(new DocPosition(paragraph, offset)) is { } b ? $"{b.X:0.0}" : "-";
                    }
                    Console.WriteLine($"CARETS: {checkedPositions} positions in {model.Paragraphs.Count} paragraphs; {reported} paragraphs with a caret out of place");
                    return reported == 0 ? 0 : 1;
                }
                // Field update: args[1] is the input and args[2] the output. The licence gate
                // applies only when the output extension is a publishing format.
                case "--updatefields":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --updatefields <in> <out.docx>");
                        return 2;
                    }
                    int gate = GateOutput("--updatefields", args[2]);
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]);
                    // FilePath is set to the output's full path before the update, so anything in
                    // UpdateFields that reads the document's path sees where it is being saved.
                    model.FilePath = Path.GetFullPath(args[2]);
                    // Every field is updated. The three counts returned are printed as live, kept
                    // and locked.
                    var (live, kept, locked) = new Editor(model).UpdateFields(all: true);
                    // The layout is made after the update, and its page count goes into the
                    // summary line.
                    var layout = new Paginator(measurer).Layout(model);
                    FileFormats.Save(model, args[2], measurer);
                    var fields = new List<(string Kind, FieldSpan Span, string Shown)>();
                    // Fields are gathered story by story. Runs that belong to the same outermost
                    // field, found by following Parent to its end, are joined into one entry with
                    // their text concatenated.
                    foreach(var story in model.Stories())
                        foreach(var paragraph in story.Paragraphs)
                        {
                            FieldSpan? open = null;
                            foreach(var run in paragraph.Runs)
                                if(run.InField is null)
                                    open = null;
                                else
                                {
                                    var root = run.InField;
                                    while(root.Parent is not null)
                                        root = root.Parent;
                                    // Reference equality tells fields apart, so two separate
                                    // fields with identical instructions still get separate
                                    // entries.
                                    if(!ReferenceEquals(root, open))
                                    {
                                        fields.Add((story.Kind.ToString().ToLowerInvariant(), root, ""));
                                        open = root;
                                    }
                                    int last = fields.Count - 1;
                                    fields[last] = (fields[last].Kind, fields[last].Span, fields[last].Shown + run.PlainText);
                                }
                        }
                    Console.WriteLine($"saved={args[2]} pages={layout.Pages.Count} fields={fields.Count} live={live} kept={kept} locked={locked}");
                    foreach(var (kind, span, shown) in fields)
                        Console.WriteLine($"  {kind,-6} {span.Instruction.Trim(),-36} => {shown.Replace("\n", "\\n")}");
                    return 0;
                }
                // Resave: args[1] is loaded and saved as args[2]. When args[3] and args[4] are
                // both present, every match of the first is replaced with the second before the
                // save.
                case "--resave":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --resave <in> <out.docx> [find replace]");
                        return 2;
                    }
                    int gate = GateOutput("--resave", args[2]);
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]);
                    int edits = 0;
                    if(args.Length >= 5)
                        edits = new Editor(model).ReplaceAll(args[3], args[4], true, false, false);
                    FileFormats.Save(model, args[2], measurer);
                    Document? reloaded;
                    try
                    {
                        // The output is read back to check the round trip. A format the loader
                        // raises NotSupportedException for is reported as "reloaded=n/a" rather
                        // than failing the verb.
                        reloaded = FileFormats.Load(args[2]);
                    }
                    catch(NotSupportedException)
                    {
                        reloaded = null;
                    }
                    // textEqual compares the plain text of the reloaded file with the plain text
                    // of the saved model, so formatting differences do not affect it.
                    string withReload = reloaded is null ? $"saved={args[2]} paragraphs={model.Paragraphs.Count} reloaded=n/a edits={edits}" : $"saved={args[2]} paragraphs={model.Paragraphs.Count} reloaded={reloaded.Paragraphs.Count} edits={edits} textEqual={reloaded.PlainText() == model.PlainText()}";
                    Console.WriteLine(withReload);
                    return 0;
                }
                // Accessibility report: the file is loaded directly through FileFormats.Load.
                case "--a11y":
                {
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --a11y <file>");
                        return 2;
                    }
                    var model = FileFormats.Load(args[1]);
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    // The printed report and the exit code come from separate calls into
                    // AccessibilityCheck, so the check runs twice.
                    Console.WriteLine(AccessibilityCheck.Report(model));
                    return AccessibilityCheck.Run(model).Any(x => x.Blocking) ? 1 : 0; // Exit 1 when an accessibility finding blocks publication.
                }
                // CSL suite: args[1] and args[2] are folders. An optional args[3] that is not a
                // flag narrows which fixtures run, and "--report FILE" writes the failures to a
                // file.
                case "--csltest":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --csltest <humans dir> <locales dir> [filter] [--report <file>]");
                        return 2;
                    }
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    string? work = args.Length > 3 && !args[3].StartsWith("--", StringComparison.Ordinal) ? args[3] : null;
                    int at = Array.IndexOf(args, "--report");
                    var (passed, total, outcomes) = CslTestSuite.Run(args[1], args[2], work);
                    // The pass rate is guarded for an empty suite: 0 of 0 prints 0.0% rather than
                    // dividing by zero.
                    Console.WriteLine($"CSL test suite: {passed} of {total} fixtures pass ({(total == 0 ? 0 : 100.0 * passed / total):F1}%)");
                    // Fixtures are grouped by the part of their name before the first underscore
                    // ("date_x" counts under "date"). The largest groups are listed first.
                    foreach(var area in outcomes.GroupBy(o => o.Name.Split('_')[0]).OrderByDescending(g => g.Count()))
                        Console.WriteLine($"  {area.Key,-14} {area.Count(o => o.Passed),4} of {area.Count(),4}");
                    if(at > 0 && at + 1 < args.Length)
                    {
                        // The mismatched text is the finding, so the report carries what was expected and what came out.
                        var sb = new System.Text.StringBuilder();
                        foreach(var o in outcomes.Where(o => !o.Passed))
                            sb.Append("=== ").Append(o.Name).Append(o.Error is null ? "" : "  [" + o.Error + "]").Append("\n--- expected\n").Append(o.Expected).Append("\n--- actual\n").Append(o.Actual).Append("\n\n");
                        // The report is written as UTF-8 without a byte-order mark.
                        File.WriteAllText(args[at + 1], sb.ToString(), new System.Text.UTF8Encoding(false));
                    }
                    return 0;
                }
                // Spelling check: args[1] is the file. After it, "--dict DIR" names a dictionary
                // folder and the last non-flag argument is taken as the language tag.
                case "--spell":
                {
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --spell <file> [tag] [--dict <dir>]");
                        return 2;
                    }
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8; // Story text and suggestions can carry dashes and accents the console's pre-UTF-8 code page drops.
                    }
                    catch { }
                    string? dir = null;
                    string? explicitTag = null;
                    for(int i = 2; i < args.Length; i++)
                        if(args[i] == "--dict" && i + 1 < args.Length)
                            dir = args[++i];
                        else if(!args[i].StartsWith("--"))
                            explicitTag = args[i];
                    var model = FileFormats.Load(args[1]);
                    // The language is taken from the explicit tag, then from the document's own
                    // language trimmed, and finally falls back to en-US.
                    string language = explicitTag ?? (string.IsNullOrWhiteSpace(model.Info.Language) ? "en-US" : model.Info.Language.Trim());
                    // With "--dict" the Hunspell checker looks in that folder alone. Without it,
                    // SpellCheckers.Create picks the checker for the language.
                    ISpellChecker checker = dir is null ? SpellCheckers.Create(language) : new HunspellSpellChecker(language, new[] { dir });
                    // The header names the checker. It adds the dictionary path for Hunspell and,
                    // on Windows, the thread's COM apartment state.
                    Console.WriteLine($"checker: {SpellCheckers.Describe(checker)} requested={language}" + (checker is HunspellSpellChecker h ? $" dictionary={h.DictionaryPath ?? "none"}" : "") + (OperatingSystem.IsWindows() ? $" apartment={Thread.CurrentThread.GetApartmentState()}" : ""));
                    if(!checker.IsAvailable)
                    {
                        // 2 rather than a quiet 0: a --spell run that could not spell anything is a failed test, not a tidy one.
                        Console.WriteLine($"searched: {string.Join(" | ", HunspellSpellChecker.DefaultDirectories())}");
                        Console.WriteLine($"languages with a dictionary: {string.Join(" ", SpellCheckers.SupportedLanguages())}");
                        return 2;
                    }
                    // Errors are listed story by story, sorted by offset, with paragraph numbers
                    // counted from 1 within each story. Suggestions use the error's own language
                    // when it has one.
                    int faults = 0;
                    foreach(var story in model.Stories())
                        for(int i = 0; i < story.Paragraphs.Count; i++)
                            foreach(var error in ProofingScan.Errors(model, story.Paragraphs[i], checker).OrderBy(e => e.Start))
                            {
                                faults++;
                                Console.WriteLine($"{story.Kind.ToString().ToLowerInvariant()} p{i + 1} @{error.Start}: {error.Word} [{error.Language ?? language}] -> {string.Join(", ", checker.Suggest(error.Word, error.Language))}");
                            }
                    string verdict = $"misspellings={faults} paragraphs={model.Paragraphs.Count}";
                    // A Windows checker that recorded an error has it appended to the verdict
                    // line, so a failed probe shows even when no misspellings are counted.
                    if(checker is WindowsSpellChecker win && win.LastError is { } probeFault)
                        verdict += $" windows-checker-error={probeFault}";
                    Console.WriteLine(verdict);
                    return faults > 0 ? 1 : 0;
                }
                // Punctuation check: args[1] is the file. An optional args[2] that is not a flag
                // is passed as the language, and otherwise null.
                case "--punctuation":
                {
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --punctuation <file> [tag]");
                        return 2;
                    }
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    var model = FileFormats.Load(args[1]);
                    string? language = args.Length > 2 && !args[2].StartsWith("--") ? args[2] : null;
                    int faults = 0;
                    foreach(var (kind, paragraph, issue) in PunctuationScan.All(model, null, language))
                    {
                        faults++;
                        // Each issue prints its story kind, a 1-based paragraph number, its start
                        // and length, the rule and the message, plus a quoted replacement when it
                        // has one. The verb exits 1 when any issue is found.
                        Console.WriteLine($"{kind.ToString().ToLowerInvariant()} p{paragraph + 1} @{issue.Start}+{issue.Length}: {issue.Rule}: {issue.Message}" + (issue.Replacement is { } r ? $" -> \"{r}\"" : ""));
                    }
                    Console.WriteLine($"faults={faults} paragraphs={model.Paragraphs.Count}");
                    return faults > 0 ? 1 : 0;
                }
                // Thesaurus lookup: args[1] is the word. The tag and "--dict" are parsed the same
                // way as for "--spell", and the tag defaults to en-US.
                case "--thesaurus":
                {
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --thesaurus <word> [tag] [--dict <dir>]");
                        return 2;
                    }
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    string? dir = null;
                    string? explicitTag = null;
                    for(int i = 2; i < args.Length; i++)
                        if(args[i] == "--dict" && i + 1 < args.Length)
                            dir = args[++i];
                        else if(!args[i].StartsWith("--"))
                            explicitTag = args[i];
                    string[]? dictDirs = dir is null ? null : new[] { dir };
                    var thesaurus = Thesaurus.For(explicitTag ?? "en-US", dictDirs);
                    // A language with no thesaurus gives exit 2 and lists the languages that have
                    // one in the same folders.
                    if(thesaurus is null)
                    {
                        Console.WriteLine($"no thesaurus for {explicitTag ?? "en-US"}; languages with one: {string.Join(" ", Thesaurus.SupportedLanguages(dictDirs))}");
                        return 2;
                    }
                    Console.WriteLine($"thesaurus: {thesaurus.DataPath} ({thesaurus.Entries} entries, {thesaurus.FileEncoding.WebName}) requested={explicitTag ?? "en-US"}");
                    var meanings = thesaurus.Lookup(args[1]);
                    foreach(var m in meanings)
                        Console.WriteLine($"{(m.PartOfSpeech.Length > 0 ? m.PartOfSpeech + " " : "")}{string.Join(" | ", m.Synonyms)}");
                    Console.WriteLine($"meanings={meanings.Count}");
                    // Found meanings give 0 and none give 1, so a script can tell a missing word
                    // from a missing thesaurus (2).
                    return meanings.Count > 0 ? 0 : 1;
                }
                // Hyphenation: args[1] is the language tag and every argument after it is a word
                // to hyphenate.
                case "--hyphenate":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --hyphenate <tag> <word> [<word>…]");
                        return 2;
                    }
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    var hyphenator = Hyphenator.For(args[1]);
                    if(hyphenator is null)
                    {
                        Console.WriteLine($"no hyphenation for {args[1]}; languages: {string.Join(" ", Hyphenator.Languages())}");
                        return 2;
                    }
                    // The header shows where the patterns came from, "(embedded)" when there is no
                    // file path, along with the minimum left and right fragment lengths. It
                    // mentions two-level patterns and skipped replacement rules only when they
                    // apply.
                    Console.WriteLine($"hyphenation: {hyphenator.Name} {hyphenator.FilePath ?? "(embedded)"} min {hyphenator.LeftMin}/{hyphenator.RightMin}{(hyphenator.TwoLevel ? " two levels" : "")}{(hyphenator.SkippedPatterns > 0 ? $" replacement rules left out {hyphenator.SkippedPatterns}" : "")}");
                    for(int i = 2; i < args.Length; i++)
                        Console.WriteLine($"{args[i]} -> {hyphenator.Show(args[i])}");
                    return 0;
                }
                // These audit verbs parse the full argument array themselves.
                case "--keyaudit":
                    return KeyAudit.RunVerb(args);
                case "--fitaudit":
                    return FitAudit.RunVerb(args);
                case "--functions":
                    return MainWindow.RunFunctionsVerb(args);
                // Print setup: args[1] is the input, args[2] the output, args[3] the destination
                // and args[4] the trim. Everything from index 5 onwards is an option.
                case "--setup":
                {
                    int gate = Gate("--setup");
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]);
                    var destination = PublishingRules.ParseDestination(args[3]);
                    if(destination is null)
                    {
                        Console.Error.WriteLine($"--setup: the destination must be kdp or ingram, not \"{args[3]}\".");
                        return 2;
                    }
                    var trim = PublishingRules.FindTrim(args[4]);
                    if(trim is null)
                    {
                        Console.Error.WriteLine($"--setup: \"{args[4]}\" names no trim. Give one of: {PublishingRules.TrimNames}; or a width and height in inches such as 5.5x8.5.");
                        return 2;
                    }
                    // Large-print switches are parsed from the same options. Any error in them
                    // stops the run before the document is changed.
                    bool bleed = args.Skip(5).Any(a => a == "--bleed");
                    var large = LargePrint.ParseSwitches(args.Skip(5).ToList(), out string? largeError);
                    if(largeError is not null)
                    {
                        Console.Error.WriteLine($"--setup: {largeError}");
                        return 2;
                    }
                    // Large print is applied before the first layout, so the page counts below
                    // already reflect its larger type.
                    if(large is not null)
                        LargePrint.Apply(model, large);
                    var rest = args.Skip(5).ToList();
                    string? paper = null;
                    for(int i = 0; i + 1 < rest.Count; i++)
                        if(rest[i] == "--paper")
                        {
                            // A paper must both parse for this destination and appear in that
                            // destination's list of papers. Otherwise the verb stops with exit 2.
                            if(CoverPapers.Parse(rest[i + 1], destination.Value) is not { } chosen || !CoverPapers.For(destination.Value).Contains(chosen))
                            {
                                Console.Error.WriteLine($"--setup: --paper takes white, cream, premium or standard for KDP; white50, creme50 or white70 for IngramSpark.");
                                return 2;
                            }
                            // The paper is stored as the word form CoverPapers gives for the
                            // parsed value, not as the text that was typed.
                            paper = CoverPapers.Word(CoverPapers.Parse(rest[i + 1], destination.Value)!.Value);
                        }
                        else if(rest[i] == "--endnotes")
                        {
                            // "--endnotes" sets how the model places endnotes, by chapter or in
                            // one sequence. Any other value is refused.
                            if(rest[i + 1] == "bychapter")
                                model.EndnotesByChapter = true;
                            else if(rest[i + 1] == "sequence")
                                model.EndnotesByChapter = false;
                            else
                            {
                                Console.Error.WriteLine("--setup: --endnotes takes bychapter or sequence.");
                                return 2;
                            }
                        }
                    var pag = new Paginator(measurer);
                    // The setup depends on the page count. If the first layout counts 200 pages
                    // and the new margins bring it to 204, the second call sets the margins again
                    // for 204.
                    int pages = pag.Layout(model).PageCount;
                    PublishingRules.ApplyPrintSetup(model, destination.Value, trim, bleed, pages, paper);
                    pages = pag.Layout(model).PageCount;   // The folios now fit the margins, so the count can have moved.
                    PublishingRules.ApplyPrintSetup(model, destination.Value, trim, bleed, pages, paper); // The mirrored margins must fit the page count they were set with.
                    // This final layout feeds both the summary line and the preflight check.
                    var layout = pag.Layout(model);
                    var section = model.FinalSection;
                    FileFormats.Save(model, args[2], measurer);
                    // Margins are stored in points and printed in inches by dividing by 72. The
                    // left margin is labelled inside and the right outside.
                    Console.WriteLine($"saved={args[2]} destination={destination} trim={trim.Name} bleed={bleed} pages={layout.PageCount} blanks={layout.Pages.Count(p => p.IsBlank)} margins(in)=T{section.MarginTop / 72:0.###} B{section.MarginBottom / 72:0.###} inside{section.MarginLeft / 72:0.###} outside{section.MarginRight / 72:0.###}");
                    if(large is not null)
                        Console.WriteLine($"largeprint={LargePrint.Summary(model)}");
                    if(model.PrintPaper.Length > 0)
                        Console.WriteLine($"paper={model.PrintPaper}");
                    // Preflight faults are printed one per line. Because the check runs a second
                    // time for the test, "clean" appears only when it returns nothing.
                    foreach(string fault in Preflight.Check(layout, destination.Value))
                        Console.WriteLine($"preflight: {fault}");
                    if(!Preflight.Check(layout, destination.Value).Any())
                        Console.WriteLine("preflight: clean");
                    return 0;
                }
                // Cover wrap: args[1] is the document and args[2] the output. All other settings
                // are named flags read with Value, so they may come in any order.
                case "--coverwrap":
                {
                    int gate = Gate("--coverwrap");
                    if(gate != 0)
                        return gate;
                    var model = LoadDoc(args[1]);
                    var o = new CoverWrapOptions();
                    // Without "--destination" the first print destination is assumed. A
                    // destination that is not a print destination is refused.
                    var destination = PublishingRules.ParseDestination(Value("--destination") ?? "kdp");
                    if(destination is null || !PublishingRules.IsPrint(destination.Value))
                    {
                        Console.Error.WriteLine("--coverwrap: --destination takes kdp or ingram.");
                        return 2;
                    }
                    o.Destination = destination.Value;
                    var section = model.FinalSection;
                    // Without "--trim" the trim is looked up from the final section's page size in
                    // inches, formatted with the invariant culture: 396 by 612 points gives
                    // "5.5x8.5". If nothing matches, the first trim in the table is used.
                    o.Trim = PublishingRules.FindTrim(Value("--trim") ?? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{section.PageWidth / 72:0.###}x{section.PageHeight / 72:0.###}")) ?? PublishingRules.Trims[0];
                    // A positive "--pages" overrides the count. Otherwise CoverWrap counts the
                    // pages of the document itself with the shared measurer.
                    o.Pages = int.TryParse(Value("--pages"), out int gp) && gp > 0 ? gp : CoverWrap.PageCount(model, measurer);
                    string? paper = Value("--paper");
                    if(paper is not null)
                    {
                        var parsed = CoverPapers.Parse(paper, o.Destination);
                        if(parsed is null || !CoverPapers.For(o.Destination).Contains(parsed.Value))
                        {
                            Console.Error.WriteLine("--coverwrap: --paper takes white, cream, premium or standard for KDP; white50, creme50 or white70 for IngramSpark.");
                            return 2;
                        }
                        o.Paper = parsed.Value;
                    }
                    else
                        // A paper the document keeps from another destination gives way to this one's default.
                        o.Paper = CoverPapers.Parse(model.PrintPaper, o.Destination) is { } kept && CoverPapers.For(o.Destination).Contains(kept) ? kept : CoverPapers.Default(o.Destination);
                    o.TemplatePath = Value("--template");
                    // The PPI is parsed with the invariant culture, so "300.5" reads the same in
                    // every locale. A missing or non-positive value leaves it null.
                    o.Ppi = double.TryParse(Value("--ppi"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ppi) && ppi > 0 ? ppi : null;
                    o.FrontImage = Value("--front");
                    o.BackImage = Value("--back");
                    o.WholeImage = Value("--wrap");
                    // "--blurb" names a text file whose contents become the back-cover text.
                    if(Value("--blurb") is { } blurb)
                        o.BackText = File.ReadAllText(blurb);
                    // A wrap image supplies the whole cover, so the default spine text is empty.
                    // Otherwise it is the title and author joined by a dash, with blank ones left
                    // out.
                    o.SpineText = Value("--spine") ?? (o.WholeImage is null ? string.Join(" — ", new[] { model.Info.Title, model.Info.Author }.Where(s => !string.IsNullOrWhiteSpace(s))) : "");
                    o.Isbn = Value("--isbn") ?? model.Info.Identifier;
                    // With separate front and back images the barcode is on unless "--no-barcode"
                    // is given. With a whole-cover image it is off unless "--barcode" is given.
                    o.Barcode = o.WholeImage is null ? !args.Contains("--no-barcode") : args.Contains("--barcode");  // A whole cover already says what it is.
                    o.Guides = args.Contains("--guides");
                    if(Value("--ink") is { } ink)
                    {
                        if(!Rgb.IsHex(ink))
                        {
                            Console.Error.WriteLine("--coverwrap: --ink takes six hex digits.");
                            return 2;
                        }
                        o.Ink = Rgb.FromHex(ink);
                    }
                    // PDF/X is on when asked for, and is also on for the Ingram print destination
                    // unless "--no-pdfx" is given.
                    o.PdfX = args.Contains("--pdfx") || (o.Destination == Destination.IngramPrint && !args.Contains("--no-pdfx"));
                    o.IccProfilePath = Value("--icc");
                    o.PdfX = args.Contains("--pdfx") || (o.Destination == Destination.IngramPrint && !args.Contains("--no-pdfx"));
                    o.IccProfilePath = Value("--icc");
                    if(Value("--background") is { } bg)
                    {
                        if(!Rgb.IsHex(bg))
                        {
                            Console.Error.WriteLine("--coverwrap: --background takes six hex digits.");
                            return 2;
                        }
                        o.Background = Rgb.FromHex(bg);
                    }
                    // The cover's text uses the document's body face as LargePrint reports it.
                    var report = CoverWrap.Write(o, args[2], LargePrint.BodyFace(model));
                    foreach(string note in report.Notes)
                        Console.WriteLine(note);
                    var g = report.Geometry;
                    // The geometry line is formatted with the invariant culture, so the sizes
                    // always use a decimal point.
                    Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"out={args[2]} width={g.WidthIn:0.####} height={g.HeightIn:0.####} spine={g.SpineIn:0.####} pages={g.Pages} spinetext={report.SpineTextDrawn} barcode={report.BarcodeDrawn} pdfx={o.PdfX}"));
                    return 0;
                }
                // Book pages: args[1] is the input, args[2] the output and args[3] a JSON file of
                // options.
                case "--bookpages":
                {
                    // The book's fixed pages — title page, copyright, dedication, acknowledgements and the rest — from a JSON file.
                    var model = LoadDoc(args[1]);
                    // The options start from what the document already holds, and the JSON then
                    // overrides them.
                    var options = BookPagesOptions.FromDocument(model);
                    try
                    {
                        options.ApplyJson(File.ReadAllText(args[3]));
                    }
                    catch(Exception ex)
                    {
                        Console.Error.WriteLine($"--bookpages: {ex.Message}");
                        return 2;
                    }
                    Console.WriteLine(BookPages.Apply(model, options));
                    FileFormats.Save(model, args[2], measurer);
                    Console.WriteLine($"saved={args[2]}");
                    return 0;
                }
                case "--alttext":
                {
                    // Lists the pictures with their alternative text, or applies a JSON list of them and saves the document.
                    var model = LoadDoc(args[1]);
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    // Positional arguments after the verb that are not flags are collected: the
                    // first is the output path and the second the JSON list. With both present the
                    // list is applied and saved; otherwise the pictures are listed.
                    var rest = args.Skip(2).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
                    if(rest.Count >= 2)
                    {
                        List<(ImageData Image, string Text, bool Decorative)> list;
                        try
                        {
                            // A read or parse failure of the list stops with exit 2, and nothing
                            // is saved.
                            list = PictureList.FromJson(model, File.ReadAllText(rest[1]));
                        }
                        catch(Exception ex)
                        {
                            Console.Error.WriteLine($"--alttext: {ex.Message}");
                            return 2;
                        }
                        int changed = PictureList.Apply(model, list);
                        FileFormats.Save(model, rest[0], measurer);
                        Console.WriteLine($"changed={changed} saved={rest[0]}");
                        return 0;
                    }
                    // "--json" lists the pictures as JSON that the apply path can read back.
                    // Otherwise a readable report is printed.
                    Console.Write(args.Contains("--json") ? PictureList.ToJson(model) + "\n" : PictureList.Report(model));
                    return 0;
                }
                // Theme verb: "apply" takes the input, the theme and the output, and "save" takes
                // the input and the theme file to write. Any other shape prints the usage and
                // exits 2.
                case "--theme":
                {
                    // A theme is the styles of one document, saved as a .dotx and applied to another.
                    if(args.Length >= 5 && args[1] == "apply")
                    {
                        // Only the apply path is gated, on its output's extension. Saving a theme
                        // needs no licence.
                        int gateTheme = GateOutput("--theme", args[4]);
                        if(gateTheme != 0)
                            return gateTheme;
                        var target = LoadDoc(args[2]);
                        new Editor(target).ApplyTheme(SeriesTheme.Load(args[3]));
                        FileFormats.Save(target, args[4], measurer);
                        Console.WriteLine($"saved={args[4]} theme={args[3]}");
                        return 0;
                    }
                    if(args.Length >= 4 && args[1] == "save")
                    {
                        SeriesTheme.Save(LoadDoc(args[2]), args[3]);
                        Console.WriteLine($"theme={args[3]}");
                        return 0;
                    }
                    Console.Error.WriteLine("usage: --theme save <in> <out.dotx> | --theme apply <in> <theme.dotx> <out.docx>");
                    return 2;
                }
                // Translation audit: an optional non-flag args[1] limits the report to one
                // language tag, matched without regard to case. English is skipped because it is
                // the template itself.
                case "--l10n":
                {
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;   // a translator works from this report
                    }
                    catch { }
                    var pot = L.Template();
                    if(pot is null)
                    {
                        Console.WriteLine("no English template embedded (run tools/l10n_tool.py extract and rebuild)");
                        return 2;
                    }
                    Console.WriteLine($"template: {pot.Count} strings");
                    string? only = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : null;
                    int missingTotal = 0;
                    foreach(var (tag, name) in L.Available())
                    {
                        if(tag == "en" || only is not null && !tag.Equals(only, StringComparison.OrdinalIgnoreCase))
                            continue;
                        var cat = L.Load(tag);
                        // A variant tag is checked only for keys the template does not have. Keys
                        // starting with "~msgid:#" or "~unassigned|" are left out of that check,
                        // and each stale key counts toward the exit code.
                        if(L.IsVariantTag(tag))
                        {
                            var extra = cat.Keys.Where(k => !pot.Has(k) && !k.StartsWith("~msgid:#", StringComparison.Ordinal) && !k.StartsWith("~unassigned|", StringComparison.Ordinal)).ToList();
                            Console.WriteLine($"{tag} ({name}): overlay, {cat.Count} entries, {extra.Count} not in the template");
                            foreach(var k in extra.Take(20))
                                Console.WriteLine("  stale:   " + k);
                            missingTotal += extra.Count;
                            continue;
                        }
                        // A key is missing when the catalogue lacks it. It is empty when present
                        // but with neither a singular nor a plural text. Missing and empty keys
                        // are both subtracted from the translated count.
                        var missing = pot.Keys.Where(k => !cat.Has(k)).ToList();
                        var empty = pot.Keys.Where(k => cat.Has(k) && cat.Get(k) is null && cat.GetPlural(k) is null).ToList();
                        // Placeholders are compared as ordered sequences, so a translation that
                        // only reorders its placeholders is also listed as a mismatch.
                        var badPercent = pot.Keys.Where(k => cat.Get(k) is { } t && !Catalog.Placeholders(t).SequenceEqual(Catalog.Placeholders(k))).ToList(); // the key is English, so its own placeholders are the required set
                        // Obsolete keys are counted and printed but do not affect the exit code.
                        int obsolete = cat.Keys.Count(k => !pot.Has(k) && !k.StartsWith("~msgid:#", StringComparison.Ordinal) && !k.StartsWith("~unassigned|", StringComparison.Ordinal));
                        Console.WriteLine($"{tag} ({name}): {cat.Count} entries, {pot.Count - missing.Count - empty.Count} translated, {missing.Count} missing, {empty.Count} empty, {badPercent.Count} placeholder mismatches, {obsolete} obsolete");
                        // Each list is capped at 20 lines per language, while the counts above
                        // stay complete.
                        foreach(var k in missing.Take(20))
                            Console.WriteLine("  missing: " + k);
                        foreach(var k in empty.Take(20))
                            Console.WriteLine("  empty:   " + k);
                        foreach(var k in badPercent.Take(20))
                            Console.WriteLine("  placeholders: " + k + "  ->  " + cat.Get(k));
                        missingTotal += missing.Count + empty.Count + badPercent.Count;
                    }
                    // A single available language means only English is embedded, which is stated
                    // so an empty report is not read as a pass.
                    if(L.Available().Count == 1)
                        Console.WriteLine("no translation is embedded yet: English only");
                    return missingTotal > 0 ? 1 : 0;
                }
                // An optional non-flag args[1] limits the check to one shortcut set. The name
                // "standard" also selects the set whose id is empty.
                case "--keys":
                {
                    // The standard key set and every named variant, each key checked with Avalonia's own parser.
                    // Exit 1 when a key does not parse.
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    string? only = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : null;
                    int problems = 0;
                    foreach(var set in Shortcuts.Sets)
                    {
                        if(only is not null && !set.Id.Equals(only, StringComparison.OrdinalIgnoreCase) && !(only == "standard" && set.Id.Length == 0))
                            continue;
                        Console.WriteLine($"== {(set.Id.Length == 0 ? "standard" : set.Id)}: {set.Name} — {set.Source}");
                        foreach(var (action, standardKeys) in Shortcuts.Standard)
                        {
                            // Every action of the standard set is looked up in the chosen set.
                            // Only the main key is parsed, while the other keys are printed as
                            // they are.
                            var keys = Shortcuts.KeysOf(action, set);
                            string parsed;
                            try
                            {
                                var gesture = KeyGesture.Parse(keys.Main);
                                parsed = $"{gesture.KeyModifiers}+{gesture.Key}";
                            }
                            catch(Exception ex)
                            {
                                parsed = "UNPARSED " + ex.Message;
                                problems++;
                            }
                            // A "*" marks actions whose keys the set changes from the standard
                            // ones.
                            string mark = set.Changes.ContainsKey(action) ? "  *" : "";
                            Console.WriteLine($"  {action,-18} {keys.Main,-18} {string.Join(" ", keys.Also),-18} {parsed}{mark}");
                        }
                        // Problems Shortcuts finds in the set itself are printed and counted in
                        // the same way as parse failures.
                        foreach(string note in Shortcuts.Problems(set))
                        {
                            Console.WriteLine("  PROBLEM " + note);
                            problems++;
                        }
                    }
                    // The menu gestures Ctrl+0 to Ctrl+3 must reach the digit keys they name.
                    string[] probes = { "Ctrl+0", "Ctrl+1", "Ctrl+2", "Ctrl+3" };
                    foreach(string probe in probes)
                    {
                        // Each probe is mapped through Shortcuts.Gesture and then parsed. These
                        // parses are not guarded, so a failure here goes to the outer catch and
                        // exits 1.
                        string gesture = Shortcuts.Gesture(probe);
                        var parsed = KeyGesture.Parse(gesture);
                        // Avalonia's digit keys D0 to D9 follow one another, so the expected key
                        // is D0 plus the probe's last digit: "Ctrl+2" expects D2.
                        bool rightKey = parsed.Key == Key.D0 + (probe[^1] - '0');
                        Console.WriteLine($"menu {probe} -> \"{gesture}\" parses as {parsed.KeyModifiers}+{parsed.Key}, shown as \"{parsed.ToString("p", null)}\"{(rightKey ? "" : "  WRONG KEY")}");
                        if(!rightKey)
                            problems++;
                    }
                    return problems > 0 ? 1 : 0;
                }
                // PDF tag inspection of args[1]: it prints the structure summary, then the links,
                // then the tag tree if "--tree" is given.
                case "--pdftags":
                {
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --pdftags <file.pdf>");
                        return 2;
                    }
                    Console.WriteLine(PdfTagInspector.Inspect(args[1]).ToString());
                    var links = PdfTagInspector.Links(args[1]);
                    if(links.Count > 0)
                        Console.WriteLine($"links: {links.Count} (" + string.Join(" ", links.Take(12).Select(l => l.Item4 is not null ? $"p{l.Item1}->{l.Item4}" : $"p{l.Item1}->p{l.Item2}")) + (links.Count > 12 ? " …" : "") + ") tabs/S on their pages: " + (links.All(l => l.Item3) ? "yes" : "NO"));
                    if(args.Contains("--tree"))
                    {
                        int treeAt = Array.IndexOf(args, "--tree");
                        // The number after "--tree" limits the lines of the tree, and the default
                        // is 200.
                        int limit = treeAt + 1 < args.Length && int.TryParse(args[treeAt + 1], out int t) ? t : 200;
                        foreach(string line in PdfTagInspector.Tree(args[1], 12).Take(limit))
                            Console.WriteLine(line);
                    }
                    return 0;
                }
                case "--clipboard":
                {
                    // Without a display there is no clipboard to reach, so the verb stops with
                    // exit 1.
                    if(!Program.HasDisplay)
                    {
                        Console.WriteLine("no display: the clipboard is not reachable");
                        return 1;
                    }
                    // A one-pixel window that is never shown is enough to obtain the platform
                    // clipboard.
                    var window = new Avalonia.Controls.Window { ShowInTaskbar = false, Width = 1, Height = 1, ShowActivated = false };
                    IClipboard? clipboard = window.Clipboard;
                    if(clipboard is null)
                    {
                        Console.WriteLine("no clipboard on this platform");
                        return 1;
                    }
                    string? text = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : null;
                    // An optional non-flag args[1] is handed to the probe as text.
                    var probe = ClipboardProbe(clipboard, text);
                    var cts = new CancellationTokenSource();
                    // ContinueWith fires however the probe ends, whether by success, fault or
                    // cancellation, so the cancellation always ends the loop below once the probe
                    // is done.
                    probe.ContinueWith(_ => cts.Cancel());
                    try
                    {
                        // The dispatcher loop runs on this thread until the token is cancelled, so
                        // the asynchronous clipboard work has a running loop to finish on. The
                        // cancellation exception that ends the loop is expected and ignored.
                        Dispatcher.UIThread.MainLoop(cts.Token);
                    }
                    catch(OperationCanceledException)
                    {
                    }
                    // The probe's result or its innermost error message is printed. Either way the
                    // verb exits 0.
                    Console.WriteLine(probe.IsCompletedSuccessfully ? probe.Result : "probe failed: " + probe.Exception?.GetBaseException().Message);
                    return 0;
                }
                case "--menuparity":
                    return MenuParity.RunVerb(args);
                case "--dialognames":
                    return DialogNames.RunVerb(args);
                case "--recover":
                {
                    // Recovery listing: it only reports the files waiting, each with name, last
                    // write time and size. Nothing is opened or removed.
                    var pending = Recovery.Pending();
                    if(pending.Count == 0)
                    {
                        Console.WriteLine($"nothing waiting in {Recovery.Folder}");
                        return 0;
                    }
                    Console.WriteLine($"{pending.Count} waiting in {Recovery.Folder}:");
                    foreach(var file in pending)
                        Console.WriteLine($"  {Recovery.DisplayName(file),-44} {file.LastWriteTime:yyyy-MM-dd HH:mm}  {file.Length,10:N0} bytes");
                    return 0;
                }
                case "--about":
                    Console.WriteLine(AboutInfo.Text());
                    return 0;
                case "--unregister":
                    // Removes what --register wrote for the current user.
                    WindowsRegistration.Unregister();
                    Console.WriteLine("unregistered TorsaLio (HKEY_CURRENT_USER)");
                    return 0;
                case "--fontinfo":
                {
                    // The defaults are Times New Roman at 11 points. A size that does not parse in
                    // the current culture also falls back to 11.
                    string family = args.Length > 1 ? args[1] : "Times New Roman";
                    double size = args.Length > 2 && double.TryParse(args[2], out double s) ? s : 11;
                    // The family is resolved through FontFamilies before Avalonia looks it up, so
                    // the output shows both the requested name and the face actually found.
                    var resolved = FontFamilies.Resolve(family);
                    var typeface = new Typeface(resolved);
                    Console.WriteLine($"bundled=[{string.Join(", ", FontFamilies.Bundled)}] fontFamily={typeface.FontFamily} key={typeface.FontFamily.Key}");
                    bool resolvedTypeface = FontManager.Current.TryGetGlyphTypeface(typeface, out var glyphTypeface);
                    var resolvedRun = new RunFormat { FontFamily = family, FontSize = size }.Resolve();
                    // The ratio is line height divided by point size. A 13.2-point line at 11
                    // points prints 1.2000.
                    Console.WriteLine($"family='{family}' resolved={resolvedTypeface} glyphTypeface='{glyphTypeface?.FamilyName}' lineHeight@{size}pt={measurer.LineHeight(resolvedRun):F3} ratio={measurer.LineHeight(resolvedRun) / size:F4}");
                    if(glyphTypeface is not null)
                        Console.WriteLine($"  metrics: ascent={glyphTypeface.Metrics.Ascent} descent={glyphTypeface.Metrics.Descent} lineGap={glyphTypeface.Metrics.LineGap} em={glyphTypeface.Metrics.DesignEmHeight}");
                    // These are the metrics of the font files used for PDF embedding, queried for
                    // all four style combinations. A combination with no metrics prints nothing.
                    var embedded = TorsaLio.Io.Pdf.PdfWriter.EnsureFonts();
                    foreach(var (bold, italic) in (ReadOnlySpan<(bool, bool)>)[(false, false), (true, false), (false, true), (true, true)])
                        if(embedded.TryGetMetrics(family, bold, italic, out var line))
                            Console.WriteLine($"  file metrics {(bold ? "Bold" : "")}{(italic ? "Italic" : "")}{(!bold && !italic ? "Regular" : "")}: winAscent={line.Ascent:F4} winDescent={line.Descent:F4} height@{size}={line.Height * size:F3}");
                    // An optional args[3] is split into Unicode scalar values, so a character
                    // outside the basic plane is checked as one rune. Each is checked against the
                    // regular face and shown with its fallback family.
                    if(args.Length > 3)
                        foreach(var rune in args[3].EnumerateRunes())
                            Console.WriteLine($"  U+{rune.Value:X4} '{rune}' hasGlyph={embedded.HasGlyph(family, false, false, rune.Value)} fallback={embedded.FallbackFor(family, false, false, rune.Value) ?? "-"}");
                    Console.WriteLine($"  system fonts: {FontManager.Current.SystemFonts.Count} families");
                    return 0;
                }
                // Font change: args[1] is the input, args[2] the output and args[3] the new
                // family. The licence gate depends on the output extension.
                case "--setfont":
                {
                    if(args.Length < 4)
                    {
                        Console.Error.WriteLine("usage: --setfont <in> <out.docx> \"Family\"");
                        return 2;
                    }
                    int gateSetfont = GateOutput("--setfont", args[2]);
                    if(gateSetfont != 0)
                        return gateSetfont;
                    var model = LoadDoc(args[1]);
                    string family = args[3];
                    // Styles that name a family of their own get the new one. So does Normal even
                    // when it names none, because other styles can inherit from it.
                    foreach(var style in model.Styles.Styles)
                        if(style.Run.FontFamily is not null || style.Id == "Normal")
                            style.Run.FontFamily = family;
                    // The document default run is changed as well, so text that names no face
                    // anywhere also takes the new family.
                    model.Styles.DefaultRun.FontFamily = family;
                    // Direct formatting that names a face of its own is changed too, or it would keep the old face.
                    foreach(var paragraph in model.AllParagraphs())
                    {
                        foreach(var run in paragraph.Runs)
                            if(run.Format.FontFamily is not null)
                                run.Format.FontFamily = family;
                        // The paragraph mark's formatting is changed like the runs, so the font
                        // recorded for the mark follows the new family too.
                        if(paragraph.MarkFormat.FontFamily is not null)
                            paragraph.MarkFormat.FontFamily = family;
                        // Each paragraph, and then the document format, is marked as changed
                        // before the save.
                        paragraph.Touch();
                    }
                    model.TouchFormat();
                    FileFormats.Save(model, args[2], measurer);
                    Console.WriteLine($"saved={args[2]} family={family}");
                    return 0;
                }
                // Single conversion: args[1] is read and args[2] written in the format the save
                // chooses. The licence gate depends on the output's extension.
                case "--convert":
                {
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --convert <in> <out> [--html-in-markdown]");
                        return 2;
                    }
                    int gateConvert = GateOutput("--convert", args[2]);
                    if(gateConvert != 0)
                        return gateConvert;
                    // AllowHtml is a static setting of the Markdown writer. It is assigned on
                    // every run of this verb, so a flag left over from earlier cannot carry into
                    // this conversion.
                    MarkdownWriter.AllowHtml = args.Contains("--html-in-markdown");
                    var model = LoadDoc(args[1]);
                    // A contents, figure list or index gets its entries from layout (the readers
                    // leave them to it), so formats written without pages would show it empty.
                    if(model.HasFieldContents)
                        new Paginator(measurer).Layout(model);
                    // After the save, the static LastExportNotes and LastImportNote describe this
                    // conversion, and whatever they hold is appended to the summary line.
                    FileFormats.Save(model, args[2], measurer);
                    var notes = FileFormats.LastExportNotes;
                    Console.WriteLine($"converted={args[2]} paragraphs={model.Paragraphs.Count}" + (FileFormats.LastImportNote is { } note ? $" note={note}" : "") + (notes is not null && notes.Count > 0 ? $" not carried: {string.Join(" | ", notes)}" : ""));
                    return 0;
                }
                case "--convertall":
                {
                    // Every file in a folder, written straight in another format, without opening a window over each file.
                    // The format is named before anything is read.
                    if(args.Length < 3)
                    {
                        Console.Error.WriteLine("usage: --convertall <in folder> <out folder> --to <ext> [--recurse] [--report <file.docx|.pdf|.html>]");
                        return 2;
                    }
                    // "--to" is matched without regard to case. Both "pdf" and ".pdf" are accepted
                    // and normalised to a lower-case extension with a leading dot.
                    int toAt = Array.FindIndex(args, a => a.Equals("--to", StringComparison.OrdinalIgnoreCase));
                    if(toAt < 0 || toAt + 1 >= args.Length)
                    {
                        Console.Error.WriteLine("--convertall needs --to <ext>, e.g. --to pdf");
                        return 2;
                    }
                    string toExt = args[toAt + 1].StartsWith('.') ? args[toAt + 1] : "." + args[toAt + 1];
                    toExt = toExt.ToLowerInvariant();
                    // The gate receives the bare extension as the path, and
                    // Path.GetExtension(".pdf") returns ".pdf", so the check sees the target
                    // format before any file is read.
                    int gateAll = GateOutput("--convertall", toExt);
                    if(gateAll != 0)
                        return gateAll;
                    int reportAt = Array.FindIndex(args, a => a.Equals("--report", StringComparison.OrdinalIgnoreCase));
                    // Without "--report" the report goes into the output folder as a .docx named
                    // with a PressTime stamp. The report path is gated by its own extension too.
                    string reportPath = reportAt >= 0 && reportAt + 1 < args.Length ? args[reportAt + 1] : Path.Combine(args[2], "Conversion-report_" + PressTime.Stamp() + ".docx");
                    int gateReport = GateOutput("--convertall --report", reportPath);
                    if(gateReport != 0)
                        return gateReport;
                    if(!Directory.Exists(args[1]))
                    {
                        Console.Error.WriteLine($"no such folder: {args[1]}");
                        return 2;
                    }
                    // Validate checks the two folders before any file is converted. A message it
                    // returns is printed and exits 2.
                    string? bad = BatchConvert.Validate(args[1], args[2], args.Contains("--recurse"));
                    if(bad is not null)
                    {
                        Console.Error.WriteLine(bad);
                        return 2;
                    }
                    // UniquePath turns the report path into one that does not clash, so the report
                    // does not overwrite an existing file.
                    reportPath = BatchConvert.UniquePath(reportPath);
                    // The callback prints each file's name as the batch reaches it.
                    var result = BatchConvert.Run(args[1], args[2], toExt, measurer, args.Contains("--recurse"), name => Console.WriteLine($"  {name}"));
                    // The report is itself a document built from the result and saved through the
                    // same FileFormats path as any other output.
                    FileFormats.Save(BatchConvert.Report(result), reportPath, measurer);
                    Console.WriteLine($"converted={result.Converted} failed={result.Failed} with-notes={result.WithNotes} pages={result.Pages} report={reportPath}");
                    return result.Failed > 0 ? 5 : 0; // 5: some files failed to convert.
                }
                case "--license":
                    // Issues, checks and installs licences without a window.
                    if(args.Length < 2)
                    {
                        Console.Error.WriteLine("usage: --license keygen|make|check ...");
                        return 2;
                    }
                    // Licence subcommands are chosen by args[1]. An unknown subcommand prints the
                    // full list and exits 2.
                    switch(args[1])
                    {
                        case "keygen":
                        {
                            if(args.Length < 3)
                            {
                                Console.Error.WriteLine("usage: --license keygen <private.pem>");
                                return 2;
                            }
                            // An existing key file is never overwritten. The run stops with exit
                            // 3, which is used only here.
                            if(File.Exists(args[2]))
                            {
                                Console.Error.WriteLine($"refusing to overwrite {args[2]}");
                                return 3;
                            }
                            var (privateKey, publicKey) = LicenseKey.GenerateKeyPair();
                            // The folder for the private key is created first, so a path into a
                            // folder that does not exist yet still works.
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2]))!);
                            File.WriteAllText(args[2], privateKey);
                            Console.WriteLine($"private key written: {args[2]}");
                            Console.WriteLine($"public key (paste into LicenseKey.PublicKeySpki): {publicKey}");
                            return 0;
                        }
                        case "make":
                        {
                            if(args.Length < 4)
                            {
                                Console.Error.WriteLine("usage: --license make <private.pem> <out.skyelicense> --licensee \"Name\" [...]");
                                return 2;
                            }
                            using var key = LicenseKey.LoadPrivateKey(File.ReadAllText(args[2]));
                            // The payload is read from named options with their defaults: standard
                            // edition, 1 seat and 3 devices, with today as the issue date. The key
                            // id defaults to the first 12 hex digits of a new GUID. Option returns
                            // "" when "--features" is absent, so the split gives no features.
                            var payload = new LicensePayload("TorsaLio", Option("--edition", "standard"), Option("--licensee", null), int.Parse(Option("--seats", "1")), int.Parse(Option("--devices", "3")), DateOnly.FromDateTime(DateTime.Today), Date(Option("--expires", null)), Date(Option("--maintenance", null)), Option("--features", null).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), Option("--keyid", Guid.NewGuid().ToString("N").Substring(0, 12)));
                            // Option turns a missing "--licensee" into an empty string, which is
                            // what this check catches.
                            if(payload.Licensee.Length == 0)
                            {
                                Console.Error.WriteLine("--licensee is required");
                                return 2;
                            }
                            string encoded = LicenseKey.Encode(payload, key);
                            File.WriteAllText(args[3], encoded + Environment.NewLine);
                            Console.WriteLine($"licence written: {args[3]} ({encoded.Length} chars) for {payload.Licensee}, {payload.Edition}, seats={payload.Seats}, devices={payload.Devices}, expires={payload.Expires?.ToString("yyyy-MM-dd") ?? "never"}");
                            return 0;
                        }
                        case "makekeys":
                        {
                            // Both "--count" and "--first" are required. Option returns "" for an
                            // absent flag, so a length of zero means the flag is missing.
                            if(args.Length < 4 || Option("--count", null).Length == 0 || Option("--first", null).Length == 0)
                            {
                                Console.Error.WriteLine("usage: --license makekeys <private.pem> <out.txt> --count N --first S [--seats n] [--devices n] [--updates-until yyyy-mm-dd]");
                                return 2;
                            }
                            // The key list is never written over, so an existing output file stops
                            // the run before any key is made.
                            if(File.Exists(args[3]))
                            {
                                Console.Error.WriteLine($"refused: {args[3]} exists already; a list of keys is never written over");
                                return 2;
                            }
                            int count = int.Parse(Option("--count", null));
                            int first = int.Parse(Option("--first", null));
                            int seats = int.Parse(Option("--seats", "1"));
                            int devices = int.Parse(Option("--devices", "3"));
                            if(count < 1 || count > 10000)
                            {
                                Console.Error.WriteLine("--count is 1 to 10000 (the store takes 10,000 keys at a time)");
                                return 2;
                            }
                            // The whole run of numbers has to fit between 1 and 16777215. For
                            // example, "--first 16777000 --count 300" ends at 16777299 and is
                            // refused.
                            if(first < 1 || first + count - 1 > 16777215)
                            {
                                Console.Error.WriteLine("--first and the keys after it must lie between 1 and " + 16777215);
                                return 2;
                            }
                            string? untilText = Option("--updates-until", null);
                            // The updates date is optional and must be exactly yyyy-MM-dd. Any
                            // other shape throws and reaches the outer catch.
                            DateOnly? updatesUntil = untilText is null || untilText.Length <= 0 ? null : DateOnly.ParseExact(untilText, "yyyy-MM-dd");
                            var issued = DateOnly.FromDateTime(DateTime.Today);
                            using var key = LicenseKey.LoadPrivateKey(File.ReadAllText(args[2]));
                            var keys = new List<string>(count);
                            for(int n = first; n < first + count; n++)
                                keys.Add(LicenseKey.EncodeShort(n, seats, devices, issued, updatesUntil, key));
                            // Unless "--unchecked" is given, every key is decoded again with the
                            // build's own check. A single refusal means nothing is written and the
                            // run exits 1.
                            if(!args.Contains("--unchecked"))
                            {
                                int refused = keys.Count(k => !LicenseKey.TryDecode(k, out _, out _));
                                if(refused > 0)
                                {
                                    Console.Error.WriteLine($"refused: {refused} of {count} keys are not accepted by this build's public key; is this the build's own issuing key? Nothing was written.");
                                    return 1;
                                }
                            }
                            File.WriteAllLines(args[3], keys);
                            // The summary gives the numbering range, the longest key's length and
                            // the issue and update dates.
                            Console.WriteLine($"keys written: {args[3]}, {count} keys numbered {first} to {first + count - 1}, {keys.Max(k => k.Length)} characters at most, seats={seats}, devices={devices}, issued={issued:yyyy-MM-dd}, updates until={updatesUntil?.ToString("yyyy-MM-dd") ?? "not stated"}");
                            return 0;
                        }
                        case "check":
                        {
                            if(args.Length < 3)
                            {
                                Console.Error.WriteLine("usage: --license check <file.skyelicense> [--today yyyy-mm-dd]");
                                return 2;
                            }
                            string text = File.ReadAllText(args[2]);
                            string? todayText = Option("--today", null);
                            // "--today" lets the check be run as of another date. Without it the
                            // machine's local date is used.
                            var today = todayText is not null && todayText.Length > 0 ? DateOnly.ParseExact(todayText, "yyyy-MM-dd") : DateOnly.FromDateTime(DateTime.Today);
                            // The result of TryDecode is not tested here. Evaluate receives the
                            // payload and the error, and its state alone decides the exit code.
                            LicenseKey.TryDecode(text, out var payload, out var error);
                            var status = LicenseKey.Evaluate(payload, error, today, null, 30);
                            Console.WriteLine(status.ToString());
                            return status.State == LicenseState.Licensed ? 0 : 1;
                        }
                        case "install":
                        {
                            if(args.Length < 3)
                            {
                                Console.Error.WriteLine("usage: --license install <file.skyelicense>");
                                return 2;
                            }
                            string text = File.ReadAllText(args[2]);
                            // The file is installed only after it decodes. A refused file exits 1
                            // and leaves the stored licence as it was.
                            if(!LicenseKey.TryDecode(text, out var payload, out var error))
                            {
                                Console.Error.WriteLine($"licence file not accepted: {error}");
                                return 1;
                            }
                            LicenseStore.WriteBlock(Preferences.Folder, text);
                            Console.WriteLine($"installed for {payload.Holder} ({payload.Edition}) in {Preferences.Folder}: " + AboutInfo.LicenceLine(AboutInfo.Licence()));
                            return 0;
                        }
                        case "status":
                            // Read off the code path the About dialog quotes.
                            Console.WriteLine(AboutInfo.LicenceLine(AboutInfo.Licence()));
                            return 0;
                        default:
                            Console.Error.WriteLine("usage: --license keygen|make|makekeys|check|install|status ...");
                            return 2;
                    }
                case "--selftest":
                {
                    // The main window's own checks run beside the engine's.
                    SelfTest.HostChecks.AddRange(MainWindow.SelfChecks());
                    // The checks run with the shared measurer. The exit code is 0 only when none
                    // fail.
                    var (passed, failed, summary) = SelfTest.RunChecks(measurer);
                    Console.WriteLine(summary);
                    Console.WriteLine($"SELFTEST {passed} passed, {failed} failed");
                    return failed == 0 ? 0 : 1;
                }
                case "--register":
                {
                    // An optional args[1] is passed to the registration as the icon.
                    string? icon = args.Length > 1 ? args[1] : null;
                    string exe = WindowsRegistration.Register(icon);
                    // A stale command replaced during registration is reported before the summary
                    // line.
                    if(WindowsRegistration.LastReplaced is { } stale)
                        Console.WriteLine($"replaced a stale command that pointed at {stale}");
                    Console.WriteLine($"registered {exe} for {string.Join(" ", WindowsRegistration.Extensions)} (HKEY_CURRENT_USER)");
                    return 0;
                }
                case "--voices":
                {
                    // Lists the host's voices and speaks a text through them — headless, so the result is checkable
                    // from a terminal.
                    if(!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
                    {
                        Console.WriteLine("Read Aloud reaches the operating system's voices on Windows, on Linux (Speech Dispatcher) and on macOS (the say command, by the paragraph); not on this system.");
                        return 1;
                    }
                    // "--sapi" forces the Windows speaker. Otherwise the platform factory picks
                    // one. "--silent" is passed to either.
                    var speaker = args.Contains("--sapi") ? (ISpeaker)new WindowsSpeaker(args.Contains("--silent")) : Speakers.Create(args.Contains("--silent"));
                    try
                    {
                        Console.WriteLine($"engine: {speaker.Engine}");
                        Console.WriteLine($"voices: {string.Join(" | ", speaker.Voices)}   current: {speaker.Voice ?? "-"}   rate {speaker.Rate}");
                        int wavAt = Array.IndexOf(args, "--wav");
                        // The text to speak is the first argument that is not a flag and does not
                        // directly follow "--wav" or "--voice". The verb itself starts with "--",
                        // so it is never picked. With no such argument a built-in sentence is
                        // spoken.
                        string text = args.Select((a, i) => (a, i)).Where(x => !x.a.StartsWith("--") && (x.i == 0 || args[x.i - 1] != "--wav" && args[x.i - 1] != "--voice")).Select(x => x.a).FirstOrDefault() ?? "TorsaLio reads aloud with the system's own voices, from the cursor to the end.";
                        // The Finished handler sets this event. Both the pumped and the plain wait
                        // below end when it is set.
                        var done = new ManualResetEventSlim();
                        speaker.WordSpoken += (_, from, len) => Console.WriteLine($"            word {from}..{from + len}");
                        speaker.Finished += r =>
                        {
                            Console.WriteLine($"            finished: {r}");
                            done.Set();
                        };
                        speaker.Failed += (from, msg) => Console.WriteLine($"            failed at {from}: {msg}");
                        int wavPathAt = Array.IndexOf(args, "--wav");
                        // A WAV path takes effect only with the Windows speaker. Other speakers
                        // ignore it and speak aloud.
                        if(wavPathAt >= 0 && wavPathAt + 1 < args.Length)
                        {
                            if(speaker is WindowsSpeaker sapi)
                                sapi.OutputToFile(args[wavPathAt + 1]);
                        }
                        // Sync mode or a WAV path uses a blocking Speak, but only the Windows
                        // speaker has one. Any other speaker falls through to the asynchronous
                        // Speak below.
                        if(args.Contains("--sync") || wavPathAt >= 0)
                        {
                            // The blocking Speak, on a worker with a time limit: a call that never returns shows as TIMED OUT.
                            if(speaker is WindowsSpeaker syncSapi)
                            {
                                var timer = Stopwatch.StartNew();
                                var sync = Task.Run(() => syncSapi.Speak(text));
                                // If the worker does not finish within 20 seconds it is left
                                // running, and TIMED OUT is printed.
                                Console.WriteLine(!sync.Wait(20000) ? "TIMED OUT: blocking Speak did not return in 20 s" : $"{sync.Result} in {timer.ElapsedMilliseconds} ms");
                                // The WAV size is reported only if the file exists after the call.
                                if(wavPathAt >= 0 && File.Exists(args[wavPathAt + 1]))
                                    Console.WriteLine($"wav: {new FileInfo(args[wavPathAt + 1]).Length} bytes");
                                return 0;
                            }
                        }
                        speaker.Speak(text);
                        if(args.Contains("--pump"))
                        {
                            // Pumps the host's messages between waits, the way a window's message loop would.
                            var timer = Stopwatch.StartNew();
                            // The pumped wait gives up after 30 seconds, checking for completion
                            // every 10 milliseconds between pumps.
                            while(!done.IsSet && timer.ElapsedMilliseconds < 30000)
                            {
                                PumpMessages();
                                System.Threading.Thread.Sleep(10);
                            }
                            Console.WriteLine(done.IsSet ? $"finished in {timer.ElapsedMilliseconds} ms (pumped)" : "TIMED OUT while pumping");
                            return 0;
                        }
                        // Without pumping, the thread simply blocks on the completion event for up
                        // to 30 seconds.
                        Console.WriteLine(done.Wait(30000) ? "finished" : "TIMED OUT: no completion event in 30 s");
                        return 0;
                    }
                    finally
                    {
                        // The finally disposes the speaker on every return path inside the try,
                        // including the early sync return.
                        speaker.Dispose();
                    }
                }
                case "--dictionaries":
                {
                    // Spelling, hyphenation and thesaurus files per language: installs a package with --install, and
                    // reports every folder searched and the catalogue of packages.
                    try
                    {
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                    }
                    catch { }
                    string? zip = null;
                    string? intoFolder = null;
                    // "--install ZIP" and "--dir FOLDER" are read from args[1] onwards. A flag
                    // with no value after it is ignored.
                    for(int i = 1; i < args.Length; i++)
                        if(args[i] == "--install" && i + 1 < args.Length)
                            zip = args[++i];
                        else if(args[i] == "--dir" && i + 1 < args.Length)
                            intoFolder = args[++i];
                    if(zip is not null)
                    {
                        try
                        {
                            // The zip is matched to a catalogue entry by file name alone, without
                            // regard to case.
                            var entry = DictionaryPackages.Catalogue().FirstOrDefault(p => Path.GetFileName(p.File).Equals(Path.GetFileName(zip), StringComparison.OrdinalIgnoreCase));
                            // The install folder is the "--dir" folder if given. Otherwise it is
                            // the catalogue entry's own folder, or a user folder named after the
                            // zip without its extension.
                            string folder = intoFolder ?? (entry is not null ? DictionaryPackages.InstallFolder(entry) : Path.Combine(DictionaryFolders.User, Path.GetFileNameWithoutExtension(zip)));
                            // Install receives the entry's SHA-256 value, or null when the zip is
                            // not in the catalogue.
                            Console.WriteLine(DictionaryPackages.Install(zip, folder, entry?.Sha256));
                        }
                        catch(Exception ex)
                        {
                            Console.Error.WriteLine($"--dictionaries: {ex.Message}");
                            return 2;
                        }
                    }
                    // With "--dir" only that folder is listed and scanned. Otherwise every known
                    // dictionary folder is used, and only those that exist are printed.
                    var folders = intoFolder is null ? (IReadOnlyList<string>)DictionaryFolders.All() : new[] { intoFolder };
                    Console.WriteLine($"folders: {string.Join(" | ", folders.Where(Directory.Exists))}");
                    foreach(var lang in DictionaryPackages.Installed(folders))
                        Console.WriteLine($"{lang.Tag}: spelling={lang.SpellingFile ?? "-"} hyphenation={lang.HyphenationFile ?? "-"} thesaurus={lang.ThesaurusFile ?? "-"}");
                    Console.WriteLine($"embedded hyphenation: {string.Join(" ", Hyphenator.Shipped.Keys)}");
                    var catalogue = DictionaryPackages.Catalogue();
                    Console.WriteLine($"catalogue: {catalogue.Count} packages from {DictionaryPackages.BaseUrl} ({DictionaryPackages.Made})");
                    foreach(var p in catalogue)
                        Console.WriteLine($"  {p.Id}: {p.Language} spelling={string.Join(",", p.Spelling)} hyphenation={string.Join(",", p.Hyphenation)} thesaurus={string.Join(",", p.Thesaurus)} {p.Bytes / 1024} KB{(DictionaryPackages.IsInstalled(p) ? " [installed]" : "")}");
                    return 0;
                }
                case "--commonmark":
                {
                    // The CommonMark specification's own examples, run through the engine and compared with the HTML the specification gives.
                    string? specPath = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : CommonMarkSuite.FindSpec();
                    if(specPath is null || !File.Exists(specPath))
                    {
                        Console.Error.WriteLine("The CommonMark specification file was not found. Expected tools/commonmark/spec.json (download it from https://spec.commonmark.org/), or pass its path.");
                        return 2;
                    }
                    var examples = CommonMarkSuite.Load(specPath);
                    var result = CommonMarkSuite.Run(examples);
                    Console.WriteLine(CommonMarkSuite.Report(result, examples));
                    int show = 0;
                    // "--failures N" prints the first N failing examples in detail. Without it
                    // only the report is printed, and the verb exits 0 whatever the pass rate.
                    for(int i = 1; i + 1 < args.Length; i++)
                        if(args[i] == "--failures" && int.TryParse(args[i + 1], out int n))
                            show = n;
                    foreach(var (example, got) in result.Failures.Take(show))
                    {
                        Console.WriteLine($"--- example {example.Number} ({example.Section})");
                        Console.WriteLine("markdown: " + Show(example.Markdown));
                        Console.WriteLine("want:     " + Show(example.Html));
                        Console.WriteLine("got:      " + Show(got));
                    }
                    return 0;
                }
            }
            // Only a verb that matched no case reaches this line, and it is treated as a usage
            // error.
            return 2;
        }
        catch(Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }

        // This is the licence check for publishing outputs. It returns 0 when the stored licence
        // allows publishing, and otherwise prints why and returns 4.
        int Gate(string verb)
        {
            // The status is evaluated for today's local date against the licence stored in the
            // preferences folder.
            var status = LicenseStore.Status(Preferences.Folder, DateOnly.FromDateTime(DateTime.Today), 30, true);
            if(status.CanPublish)
                return 0;
            Console.Error.WriteLine($"TorsaLio: {verb} is a publishing output and needs a licence. {AboutInfo.LicenceLine(status)} Install one with --license install <file.skyelicense> (or Help > About in the app). Opening, editing and saving documents stay free.");
            return 4;   // Distinct from a failure (1): the output needs a licence.
        }

        // The gate applies only when the output path is a publishing format. Saving in other
        // formats passes without a licence. The refusal names the format: a ".pdf" output under
        // "--convert" is reported as "--convert to .pdf".
        int GateOutput(string verb, string outputPath)
        {
            if(!FileFormats.IsPublicationOutput(outputPath))
                return 0;
            return Gate(verb + " to " + Path.GetExtension(outputPath).ToLowerInvariant());
        }

        // Returns the argument after the first occurrence of a flag. It gives null when the flag
        // is absent or is the last argument.
        string? Value(string name)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        // Works like Value but returns a fallback, and turns a null fallback into an empty string,
        // so callers can test Length instead of null.
        string Option(string name, string? fallback)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback ?? "";
        }

        // Quotes a string for the hand-built JSON. Backslashes are escaped before quotes, so the
        // escapes added for quotes are not doubled: a"b becomes "a\"b".
        static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        // An empty or absent date gives null. Any text not in exact yyyy-MM-dd form throws, which
        // the outer catch turns into exit 1.
        static System.DateOnly? Date(string? text) => string.IsNullOrEmpty(text) ? null : System.DateOnly.ParseExact(text, "yyyy-MM-dd");
    }
}
