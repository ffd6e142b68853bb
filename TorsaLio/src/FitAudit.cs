/*
 * Checks whether the main window, its dialogs, its menus and several toolbar and editor behaviours
 * fit and work on a screen forced to 1366 wide with a 730-high working area. RunVerb points
 * TORSALIO_PREFS at a fresh folder, posts AuditAsync to the UI thread and pumps the dispatcher
 * until the audit cancels the loop. AuditAsync opens a sample document, measures each case, prints
 * one line per check with "— FAILS" on failures, and counts those failures. The static
 * ScreenFit.WorkingAreaOverride and ScreenFit.WidenOff are shared with the checks, and they are
 * reset afterwards along with the environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorsaLio.Licensing;

namespace TorsaLio.UI;
internal static partial class FitAudit
{
    /// <summary>
    /// The forced screen width and working-area height; the summary line prints 768 as the full
    /// screen height beside the usable height.
    /// </summary>
    public const double ScreenWidth = 1366, WorkingHeight = 730;
    private static List<string>? _lastAudit;
    /// <summary>
    /// Returns the process exit code: 0 only when AuditAsync finished with no failures, and 1
    /// otherwise, including when it throws, because rc starts at 1.
    /// </summary>
    public static int RunVerb(string[] args)
    {
        var prefsDir = AuditFolder.Fresh("torsalio-fitaudit");
        var savedPrefs = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        // The previous value, possibly null, is kept so the finally block can put it back; setting
        // null removes the variable.
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", prefsDir);
        int rc = 1;
        CancellationTokenSource cts = new();
        // The audit is posted before MainLoop starts, so it runs once the loop pumps; cancelling
        // in finally ends the loop whether the audit returns or throws.
        Dispatcher.UIThread.Post(async () =>
        {
            try { rc = await AuditAsync(prefsDir); }
            catch (Exception ex) { Console.Error.WriteLine(ex); rc = 1; }
            finally { cts.Cancel(); }
        });
        // Blocks on this thread until the posted audit cancels the token.
        try { Dispatcher.UIThread.MainLoop(cts.Token); }
        finally
        {
            // AuditAsync sets this override, so it is cleared here even when the audit threw part
            // way.
            ScreenFit.WorkingAreaOverride = null;
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", savedPrefs);
            // Errors while deleting the throwaway folder are ignored so they cannot change the
            // exit code.
            try { Directory.Delete(prefsDir, true); } catch { }
        }
        return rc;
    }
    /// <summary>
    /// Returns 1 when bad is above zero, else 0; bad is raised by the local Check function and by
    /// each of the later checks that fails.
    /// </summary>
    private static async Task<int> AuditAsync(string prefsDir)
    {
        ScreenFit.WorkingAreaOverride = new Size(ScreenWidth, WorkingHeight);
        // The height limit for client areas, lower than WorkingHeight; the window check allows 0.5
        // over it, so 690.5 passes and 691 fails.
        double maxH = 690;
        var bad = 0; var windows = 0; var menus = 0; var scrolling = 0;
        var docPath = Path.Combine(prefsDir, "audit.docx");
        Io.Docx.DocxWriter.Write(DialogNames.SampleDocument(), docPath);
        // Comments, navigator, ruler and toolbar labels are switched on, so the window is measured
        // with those parts shown.
        var prefs = new Preferences { Language = "en", ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60,
            ShowComments = true, ShowNavigator = true, ShowRuler = true, ToolbarLabels = true };
        prefs.Save();
        var w = new MainWindow(prefs) { ShowActivated = false, ShowInTaskbar = false };
        w.Show();
        // The short delays let the dispatcher run layout and rendering before sizes are read.
        await Task.Delay(80);
        var contextDetail = "not run";
        try
        {
            w.UpdateLayout(); windows++;
            Check("WINDOW", "MainWindow", w.ClientSize.Height <= maxH + 0.5 && w.ClientSize.Width <= ScreenWidth + 0.5,
                $"{w.ClientSize.Width:0} x {w.ClientSize.Height:0} of {ScreenWidth:0} x {maxH:0}");
            // A document that fails to open is counted as a failure, but the remaining checks
            // still run.
            if (!await w.OpenPathAsync(docPath)) Check("WINDOW", "sample document", false, "did not open");
            await Task.Delay(100);
            var view = w.FindControl<DocumentView>("Surface")!;
            var ed = view.Editor;
            // Puts a picture at paragraph 3, a comment on characters 2–8 of paragraph 2 and the
            // caret in paragraph 1, so the document holds these before the dialogs are opened.
            ed.SetCaret(new Layout.DocPosition(3, 0));
            ed.InsertImage(new Model.ImageData { Bytes = DialogNames.Png(), ContentType = "image/png", WidthPt = 144, HeightPt = 108 });
            ed.SetSelection(new Layout.DocPosition(2, 2), new Layout.DocPosition(2, 8));
            ed.AddComment("A note for the pane.");
            ed.SetCaret(new Layout.DocPosition(1, 3));
            await Task.Delay(100); w.UpdateLayout();
            foreach (var (name, open) in DialogNames.Cases(w, view, ed.Document))
            {
                windows++;
                var (ok, detail) = await FitsAsync(w, open, maxH, name);
                Check("DIALOG", name, ok, detail);
                // Clears any dirty flag a dialog case left, before the next case opens.
                ed.IsDirty = false;
            }
            var main = w.FindControl<Menu>("MainMenu")!;
            // Opens each top-level menu in turn, then each submenu of it that has items, and
            // measures each while it is open.
            foreach (var top in main.Items.OfType<MenuItem>())
            {
                menus++;
                top.Open(); await Task.Delay(80);
                var (ok, detail, scrollbar) = Measure(top); if (scrollbar) scrolling++;
                Check("MENU", Plain(top), ok, detail);
                foreach (var sub in top.Items.OfType<MenuItem>().Where(i => i.Items.Count > 0))
                {
                    menus++;
                    sub.Open(); await Task.Delay(60);
                    var (sOk, sDetail, sScroll) = Measure(sub); if (sScroll) scrolling++;
                    Check("MENU", Plain(top) + " ▸ " + Plain(sub), sOk, sDetail);
                    sub.Close();
                }
                top.Close(); await Task.Delay(30);
            }
            // Each check from here on adds at most one to bad and prints its own line under its
            // own prefix.
            var (contextOk, contextMenu) = await Keyboard(view, w); contextDetail = contextMenu;
            if (!contextOk) bad++;
            Console.WriteLine("CONTEXT " + contextMenu + (contextOk ? "" : "  — FAILS"));
            var (barOk, barDetail) = await MenuClearOfBarAsync(view, w);
            if (!barOk) bad++;
            Console.WriteLine("MINIBAR " + barDetail + (barOk ? "" : "  — FAILS"));
            var (heightsOk, heightsReport) = ToolbarHeights(w);
            if (!heightsOk) bad++;
            Console.WriteLine("TOOLBAR " + heightsReport + (heightsOk ? "" : "  — FAILS"));
            var (widenOk, widenReport) = await WidenProofAsync(w);
            if (!widenOk) bad++;
            Console.WriteLine("WIDEN " + widenReport + (widenOk ? "" : "  — FAILS"));
            var (dragOk, dragReport) = await DragPressToolAsync(w, view);
            if (!dragOk) bad++;
            Console.WriteLine("DRAG " + dragReport + (dragOk ? "" : "  — FAILS"));
            var (pictureOk, pictureReport) = await ClickPictureAsync(w, view);
            if (!pictureOk) bad++;
            Console.WriteLine("PICTURE " + pictureReport + (pictureOk ? "" : "  — FAILS"));
            var (docPasteOk, docPasteReport) = await PasteSameDocumentAsync(w, view);
            if (!docPasteOk) bad++;
            Console.WriteLine("PASTE " + docPasteReport + (docPasteOk ? "" : "  — FAILS"));
            var (menuKeysOk, menuKeysReport) = await MenuPatterns(view, w);
            if (!menuKeysOk) bad++;
            Console.WriteLine("MENUKEYS " + menuKeysReport + (menuKeysOk ? "" : "  — FAILS"));
            var (readModeOk, readModeReport) = await ReadModeAudit(w, view);
            if (!readModeOk) bad++;
            Console.WriteLine("READMODE " + readModeReport + (readModeOk ? "" : "  — FAILS"));
            var (lineOk, lineReport) = await ToolbarLinesAsync(w);
            if (!lineOk) bad++;
            Console.WriteLine("TOOLLINES " + lineReport + (lineOk ? "" : "  — FAILS"));
        }
        finally
        {
            // The dirty flag is cleared before closing, and any error finding the view is
            // swallowed so the windows still close.
            try { w.FindControl<DocumentView>("Surface")!.Editor.IsDirty = false; } catch { }
            // A copy of the owned list is taken first, because closing a window can change that
            // list while it is being walked.
            foreach (var owned in w.OwnedWindows.ToList()) try { owned.Close(); } catch { }
            w.Close();
            await Task.Delay(50);
        }
        Console.WriteLine($"FIT {ScreenWidth:0} x 768 ({maxH:0} usable): {windows} windows and dialogs, {menus} menus of which {scrolling} scroll, {bad} failures");
        return bad != 0 ? 1 : 0;
        // Prints one line as kind, name, a tab and the detail, and adds one to the captured bad
        // count when ok is false.
        void Check(string kind, string name, bool ok, string detail)
        {
            Console.WriteLine(kind + " " + name + "\t" + detail + (ok ? "" : "  — FAILS"));
            if (!ok) bad++;
        }
    }
    /// <summary>
    /// Drops the underscores that mark access keys in a header, and gives "?" for a null header.
    /// </summary>
    private static string Plain(MenuItem m) => m.Header?.ToString()?.Replace("_", "") ?? "?";
    /// <summary>
    /// Passes when the open list has a positive height that fits ScreenFit.MenuRoom within 0.5 and,
    /// if its full contents would not fit, it scrolls. Example: content 600, viewport 560, extent
    /// 900 gives full 940; with a room of 650 the list is cut but scrolls, so it passes.
    /// </summary>
    private static (bool ok, string detail, bool scrollbar) Measure(MenuItem item)
    {
        var room = ScreenFit.MenuRoom(item);
        var body = ScreenFit.SubmenuBody(item);
        if (body == null) return (false, "its list was not found in the theme's template", false);
        body.UpdateLayout();
        var content = body.Bounds.Height;
        var scroller = body.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        // Adds back the hidden part of the scroller: the laid-out height minus what is visible
        // plus the full extent.
        var full = scroller == null ? content : content - scroller.Viewport.Height + scroller.Extent.Height;
        var cut = full > room + 0.5;
        // This third value is also what RunVerb's audit counts as a scrolling menu.
        var scrolls = scroller != null && scroller.Extent.Height > scroller.Viewport.Height + 0.5;
        var ok = content > 0 && content <= room + 0.5 && (!cut || scrolls);
        return (ok, $"{item.Items.Count} items, {content:0} tall in a room of {room:0}"
            + (cut ? $", holds {full:0}" + (scrolls ? " and scrolls" : " and does NOT scroll") : ""), scrolls);
    }
    /// <summary>
    /// Keeps the count, first name and far edge from Ui.CutOff and drops its fourth value.
    /// </summary>
    internal static (int cut, string first, double farEdge) CutOff(Control root, List<string>? detail = null)
    {
        var (all, first, far, _) = Ui.CutOff(root, detail);
        return (all, first, far);
    }
    /// <summary>
    /// Builds the same 200-wide dialog twice with three 90-wide buttons, 6 spacing and a 12 margin,
    /// about 306 wide in all. It passes only if the unwidened copy stays at 200.5 or less with
    /// controls cut off, and the widened copy grows past 200.5 with none cut.
    /// </summary>
    private static async Task<(bool ok, string detail)> WidenProofAsync(MainWindow w)
    {
        Func<bool, Task<(double width, int cut)>> dialogAt200Async = async keep =>
        {
            // The second run clears the override, so ScreenFit.Fit sees the real working area.
            if (!keep) ScreenFit.WorkingAreaOverride = null;
            // The kept copy is not widened, so it shows what the widening takes away.
            ScreenFit.WidenOff = keep;
            var dlg = new Window { Width = 200, Height = 300, ShowInTaskbar = false, ShowActivated = false,
                Content = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12), Children = {
                new Button { Content = "One", Width = 90 }, new Button { Content = "Two", Width = 90 }, new Button { Content = "Three", Width = 90 } } } };
            dlg.Show(); await Task.Delay(50); dlg.UpdateLayout();
            ScreenFit.Fit(dlg);
            await Task.Delay(60); dlg.UpdateLayout();
            var measured = CutOff(dlg);
            var size = dlg.ClientSize;
            dlg.Close();
            await Task.Delay(40);
            // Puts back the forced working area for the checks that follow; WidenOff is reset
            // after both runs.
            if (!keep) ScreenFit.WorkingAreaOverride = new Size(ScreenWidth, WorkingHeight);
            ScreenFit.WidenOff = false;
            return (size.Width, measured.cut);
        };
        try
        {
            var kept = await dialogAt200Async(true);
            var opened = await dialogAt200Async(false);
            return (kept.width <= 200.5 && kept.cut > 0 && opened.width > 200.5 && opened.cut == 0,
                $"a dialog 200 wide with a row of three buttons: kept at {kept.width:0}, {kept.cut} controls cut off; as opened, {opened.width:0} wide, {opened.cut} cut off");
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
    }
    /// <summary>
    /// An instance that is licensed always passes. Otherwise the visible AboutLicenceHelp text must
    /// end at or above the top of AboutRest and above the bottom of the dialog's scroll viewport.
    /// The detail starts with a comma so it can be appended to another line.
    /// </summary>
    private static (bool ok, string detail) AboutOrder(Window dlg)
    {
        if (AboutInfo.Licence().State == LicenseState.Licensed) return (true, "");
        var texts = dlg.GetVisualDescendants().OfType<TextBlock>().ToList();
        var help = texts.FirstOrDefault(t => t.Name == "AboutLicenceHelp" && t.IsVisible);
        var rest = texts.FirstOrDefault(t => t.Name == "AboutRest");
        if (help == null || rest == null) return (false, ", LICENCE HELP: not found by its name");
        // Reads the help text's bottom edge, not its top, in dialog coordinates; -1 when it cannot
        // be translated makes the order test fail.
        var helpTop = help.TranslatePoint(new Point(0, help.Bounds.Height), dlg)?.Y ?? -1;
        var restTop = rest.TranslatePoint(new Point(0, 0), dlg)?.Y ?? -1;
        var below = helpTop >= 0 && helpTop <= restTop + 0.5;
        var scroller = Ui.ScrollerOf(((ContentControl)dlg).Content);
        // Without a scroller there is no fold, so any position counts as in view.
        var fold = scroller == null ? double.MaxValue
            : scroller.TranslatePoint(new Point(0, scroller.Viewport.Height), dlg)?.Y ?? double.MaxValue;
        var visible = helpTop <= fold + 0.5;
        return (below && visible, below && visible ? ", the licence help under the licence line and in view"
            : ", LICENCE HELP" + (below ? "" : " BELOW THE REST") + (visible ? "" : " BELOW THE FOLD"));
    }
    /// <summary>
    /// Tries two pictures: 144 x 108 pt at the start of the first paragraph of at least 12
    /// characters without a TOC field, and 468 x 263 pt left-aligned at the start of paragraph 0.
    /// Both tries must pass.
    /// </summary>
    private static async Task<(bool ok, string detail)> ClickPictureAsync(MainWindow w, DocumentView view)
    {
        var ed = view.Editor;
        int host = -1;
        for (int i = 0; i < ed.Document.Paragraphs.Count; i++)
            if (ed.Document.Paragraphs[i].Text.Length >= 12 && ed.Document.Paragraphs[i].TocField == null) { host = i; break; }
        if (host < 0) return (false, "no paragraph of words");
        // A try passes when a simulated pair of clicks on the picture's centre selects it and the
        // spell-check suggestions window is not shown.
        async Task<(bool ok, string detail)> OneTryAsync(string where, int paragraph, double width, double height, bool aligned)
        {
            ed.SetCaret(new Layout.DocPosition(paragraph, 0));
            ed.InsertImage(new Model.ImageData { Bytes = DialogNames.Png(), ContentType = "image/png", WidthPt = width, HeightPt = height });
            // The caret stands after the new picture, so the format goes to its paragraph.
            if (aligned) ed.ApplyParagraphFormat(new Model.ParagraphFormat { Alignment = Model.Alignment.Left });
            w.UpdateLayout();
            // The picture is looked up on screen at the paragraph's start, where it was inserted.
            if (PictureRectOn(view, new Layout.DocPosition(paragraph, 0)) is not { } r)
                return (false, where + ": the picture's place was not found on the screen");
            view.ForceMouseForAudit(new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
            view.ClearAnchorForAudit();
            var at = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            var (first, second, promptVisible) = SimulateClickPair(w, view, at);
            var sel = ed.Selection;
            // The click counts as selecting the picture only when the editor holds a picture and
            // the outline drawn for it has its horizontal midpoint within 2 units of the picture's centre.
            bool selected = ed.SelectedPicture != null && PictureRectOn(view, new Layout.DocPosition(paragraph, 0)) is { } pictureRect
                && view.SelectedPictureRect() is { } outline && Math.Abs(pictureRect.X + (pictureRect.Width / 2) - (outline.X + outline.Width / 2)) < 2;
            return (selected && !promptVisible, $"{where}: a picture {width:0} x {height:0} pt opened=snapped {selected}, the spell-check suggestions window snapped {promptVisible}, {first} client then {second}");
        }
        var ok = await OneTryAsync("at the start of a paragraph of words", host, 144, 108, false);
        var wide = await OneTryAsync("as wide as the column, at the start of the first paragraph", 0, 468, 263, true);
        return (ok.ok && wide.ok, ok.detail + "; " + wide.detail);
    }
    /// <summary>
    /// Copies two neighbouring paragraphs, pastes them with KeepSource at the end of a later
    /// paragraph of another style, and requires both a status that names TorsaLio and the copied
    /// style on the target paragraph. The paste is then undone, and errors from undo are ignored.
    /// </summary>
    private static async Task<(bool ok, string detail)> PasteSameDocumentAsync(MainWindow w, DocumentView view)
    {
        var ed = view.Editor;
        int from = -1, target = -1;
        // Searches only paragraphs that have a next one, skipping TOC paragraphs, paragraphs after
        // a table and paragraphs under 4 characters. Example: Heading1, Normal, Normal gives from
        // 0 and target 2, since the target must be at least two after from.
        for (int i = 0; i + 1 < ed.Paragraphs.Count && (from < 0 || target < 0); i++)
        {
            var p = ed.Paragraphs[i];
            if (p.TocField != null || p.TableBefore != null || p.Text.Length < 4) continue;
            if (from < 0 && ed.Paragraphs[i + 1].Text.Length >= 4 && ed.Paragraphs[i + 1].TableBefore == null) from = i;
            else if (from >= 0 && i > from + 1 && p.StyleId != ed.Paragraphs[from].StyleId) target = i;
        }
        if (from < 0 || target < 0) return (false, "no paragraphs of two styles to copy and paste between");
        // A paragraph with no style id is treated as Normal on both sides of the comparison.
        var copiedStyle = ed.Paragraphs[from].StyleId ?? "Normal";
        var targetStyle = ed.Paragraphs[target].StyleId ?? "Normal";
        var before = ed.Paragraphs.Count;
        // The flag stays set only for the copy and paste; finally clears it even when they throw.
        MainWindow.AuditWithoutInProcessClip = true;
        try
        {
            // The selection runs from the start of paragraph from to the end of the next one, so
            // two whole paragraphs are copied.
            ed.SetSelection(new Layout.DocPosition(from, 0),
                new Layout.DocPosition(from + 1, ed.Paragraphs[from + 1].Length));
            await w.CopyForAudit();
            await Task.Delay(60);
            ed.SetCaret(new Layout.DocPosition(target, ed.Paragraphs[target].Length));
            await w.PasteForAudit(Editing.PasteOption.KeepSource);
            await Task.Delay(120);
            var status = w.StatusForAudit;
            var now = ed.Paragraphs[target].StyleId ?? "Normal";
            var fromOurs = status.Contains("from TorsaLio");
            var styleKept = now == copiedStyle;
            try { ed.Undo(); } catch { }
            return (fromOurs && styleKept, $"paragraph {from}-{from + 1} ({copiedStyle}) after paragraph {target} ({targetStyle}): \"{status}\"; the joined paragraph is {now}, wanted {copiedStyle}; paragraphs {before} -> {ed.Paragraphs.Count}");
        }
        finally { MainWindow.AuditWithoutInProcessClip = false; }
    }
    /// <summary>
    /// Groups visible buttons by parent, with the bar itself for a button that has none, and fails
    /// a group whose button tops differ by more than 2.5. A hidden or missing toolbar passes.
    /// </summary>
    private static async Task<(bool ok, string detail)> ToolbarLinesAsync(MainWindow w)
    {
        var bar = w.FindControl<WrapPanel>("Toolbar");
        if (bar == null || bar.IsVisible == false) return (true, "no toolbar shown");
        var groups = bar.GetVisualDescendants().OfType<Button>().Where(b => b.IsVisible && b.Bounds.Height > 0)
            .GroupBy(b => (object?)b.Parent ?? bar).ToList();
        var detail = new List<string>(); var heights = new List<double>();
        int count = 0;
        foreach (var g in groups)
        {
            // The top is read in toolbar coordinates, and 0 is used when it cannot be translated;
            // quotes in labels are escaped for the report.
            var items = g.Select(b => (label: (b.Content ?? "").ToString()!, y: b.TranslatePoint(new Point(0, 0), bar)?.Y ?? 0, h: b.Bounds.Height)).ToList();
            count += items.Count; heights.AddRange(items.Select(i => i.h));
            if (items.Max(i => i.y) - items.Min(i => i.y) > 2.5)
                detail.Add("[" + string.Join(", ", items.Select(i => $"{i.label.Replace("\"", "\\\"")} {i.y} (picture {i.h})")) + "]");
        }
        // Tallies the heights, for example "28×10 32×2" for ten buttons of 28 and two of 32.
        var text = string.Join(" ", heights.GroupBy(h => h).OrderBy(g => g.Key).Select(g => $"{g.Key}×{g.Count()}"));
        return (detail.Count == 0, $"{count} buttons in {groups.Count} rows; heights {text}" + (detail.Count == 0 ? "; no row differs by more than 2.5" : "; UNEVEN ROWS: " + string.Join(" ", detail)));
    }
    /// <summary>
    /// Groups the buttons the same way as ToolbarLinesAsync, but fails a group whose button heights
    /// differ by more than 2.5. The report gives the height of the first image in each button.
    /// </summary>
    private static (bool ok, string detail) ToolbarHeights(MainWindow w)
    {
        var bar = w.FindControl<WrapPanel>("Toolbar");
        if (bar == null || !bar.IsVisible) return (true, "no toolbar shown");
        var groups = bar.GetVisualDescendants().OfType<Button>().Where(b => b.IsVisible && b.Bounds.Height > 0)
            .GroupBy(b => (object?)b.Parent ?? bar).ToList();
        var detail = new List<string>(); var heights = new List<double>();
        int count = 0;
        foreach (var g in groups)
        {
            var items = g.Select(b => (label: b.Content?.ToString() ?? "", height: b.Bounds.Height,
                picture: b.GetVisualDescendants().OfType<Image>().FirstOrDefault()?.Bounds.Height ?? 0)).ToList();
            count += items.Count; heights.AddRange(items.Select(i => i.height));
            if (items.Max(i => i.height) - items.Min(i => i.height) > 2.5)
                detail.Add("[" + string.Join(", ", items.Select(i => $"{i.label} {i.height} (picture {i.picture})")) + "]");
        }
        var text = string.Join(" ", heights.GroupBy(h => h).OrderBy(g => g.Key).Select(g => $"{g.Key}×{g.Count()}"));
        return (detail.Count == 0, $"{count} buttons in {groups.Count} rows; heights {text}" + (detail.Count == 0 ? "; no row differs by more than 2.5" : "; UNEVEN ROWS: " + string.Join(" ", detail)));
    }
}
