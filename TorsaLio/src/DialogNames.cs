/*
 * Audits the screen-reader names of interactive controls in the application's dialogs, once per
 * interface language, and can also fill in missing names from nearby text. RunVerb isolates
 * preferences in a fresh folder and runs AuditLanguagesAsync on the UI dispatcher loop. For each
 * language, AuditOneLanguageAsync opens a main window on a sample document, then OpenAndWalkAsync
 * opens each entry from Cases, waits for its window and hands it to Walk, which reads each
 * control's automation peer name. NameAll sits apart from the audit: it sets names on controls
 * that lack one, using NameFromContext, Clean and TextOf. SelfCheck runs the audit for all
 * languages in a child process and judges it from the printed NAMES lines, so the printed format
 * and SelfCheck's parsing must stay in step.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorsaLio.L10n;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Io.Pdf;
using TorsaLio.Text;

namespace TorsaLio.UI;

// Every control in every dialog should carry a name a screen reader can
// say, in every language the interface speaks. This audit opens each
// dialog, reads the name the automation peer reports for every
// interactive control, and lists the controls that have none.
// --dialognames [<lang>|all] [--list] audits every dialog.

public static class DialogNames
{
    /// <summary>
    /// The tags audited by "all"; SelfCheck also expects exactly one NAMES summary line for each
    /// entry here, so adding a tag changes both the run and the count it checks.
    /// </summary>
    public static readonly string[] Languages = ["en", "en-US", "de", "fr", "es"];

    /// <summary>
    /// The types that need a name; an `is` pattern also matches derived types, so any control
    /// subclassing one of these counts too. Walk and NameAll filter on this, and NameFromContext
    /// uses it to stop at sibling controls.
    /// </summary>
    public static bool IsInteractive(Control c) =>
        c is Button or TextBox or ComboBox or ListBox or ListBoxItem or Slider
            or NumericUpDown or AutoCompleteBox or TabItem or Expander or DatePicker
            or TreeView or TreeViewItem or MenuItem;

    // What the automation peer reports; the explicit name when the peer
    // cannot be created.
    public static string? PeerName(Control c)
    {
        // If GetName or peer creation throws, the catch falls back to the explicitly set name,
        // which may itself be null; a null peer gives null through the ?. without reaching the
        // catch.
        try { return ControlAutomationPeer.CreatePeerForElement(c)?.GetName(); }
        catch { return AutomationProperties.GetName(c); }
    }

    // A control has a name when it has an explicit one, when another
    // control labels it, or when its own string content has a letter or
    // digit in it.
    public static bool HasName(Control c) =>
        !string.IsNullOrWhiteSpace(AutomationProperties.GetName(c))
        || AutomationProperties.GetLabeledBy(c) != null
        || c is ContentControl { Content: string t } && t.Any(char.IsLetterOrDigit);

    /// <summary>
    /// Returns how many names it set. Controls that already pass HasName keep theirs; the rest get
    /// a name from NameFromContext, and menu items are named separately from their headers.
    /// </summary>
    public static int NameAll(Visual root)
    {
        int named = 0;
        // Only the visual tree is walked, so controls not yet attached to it are not reached.
        foreach (var c in root.GetVisualDescendants().OfType<Control>().ToList())
        {
            // Template parts, where TemplatedParent is set, are skipped so only controls placed in
            // the content are named; MenuItems are left to NameMenu below.
            if (!IsInteractive(c) || c.TemplatedParent != null || c is MenuItem) continue;
            if (HasName(c)) continue;
            // When no context source gives text, the control is left unnamed and not counted.
            string? ctx = NameFromContext(c);
            if (string.IsNullOrWhiteSpace(ctx)) continue;
            AutomationProperties.SetName(c, ctx);
            named++;
        }

        // Menu items are named from their headers, cleaned of the
        // access-key underscores.
        foreach (var m in root.GetVisualDescendants().OfType<Menu>())
            named += NameMenu(m.Items);
        // A menu passed in as the root is walked from itself.
        if (root is Menu topLevel)
            named += NameMenu(topLevel.Items);

        return named;
    }

    /// <summary>
    /// Recurses into submenus, so items at any depth are reached and the returned count covers the
    /// whole subtree. An item that already has an explicit name keeps it, but its children are
    /// still visited.
    /// </summary>
    static int NameMenu(System.Collections.IEnumerable items)
    {
        int named = 0;
        foreach (var item in items.OfType<MenuItem>())
        {
            if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(item)))
            {
                // Example: a header "_Save As…" is cleaned to "Save As" before it becomes the
                // name.
                string? clean = Clean(MenuParity.HeaderText(item.Header));
                if (clean is { Length: > 0 })
                {
                    AutomationProperties.SetName(item, clean);
                    named++;
                }
            }

            named += NameMenu(item.Items);
        }
        return named;
    }

    // The rule, in order of where the words come from:
    //   1. the tooltip, when it is a string;
    //   2. a TextBox's watermark;
    //   3. a HeaderedContentControl's own header;
    //   4. a ContentControl's own text, when its content is not a string;
    //   5. otherwise, walk up (at most four levels, stopping at the
    //      window) to the nearest earlier sibling in a panel whose text
    //      reads back — but not past a control or a container of
    //      controls, which would pair a field with another field's
    //      label, and not a text longer than 120 characters.
    static string? NameFromContext(Control c)
    {
        // Sources are tried in a fixed order and the first non-empty cleaned text wins; a tooltip
        // that is a control rather than a string is passed over.
        if (ToolTip.GetTip(c) is string tip)
        {
            string? fromTip = Clean(tip);
            if (fromTip is { Length: > 0 }) return fromTip;
        }
        if (c is TextBox tb)
        {
            string? fromWatermark = Clean(tb.Watermark);
            if (fromWatermark is { Length: > 0 }) return fromWatermark;
        }
        if (c is HeaderedContentControl hc)
        {
            string? fromHeader = Clean(TextOf(hc.Header));
            if (fromHeader is { Length: > 0 }) return fromHeader;
        }
        // String content is skipped because HasName would already have accepted it if it held a
        // letter or digit; a string of symbols only, such as "…", falls through to the sibling
        // search.
        if (c is ContentControl cc && cc.Content is not string)
        {
            string? fromContent = Clean(TextOf(cc.Content));
            if (fromContent is { Length: > 0 }) return fromContent;
        }

        // Example: a StackPanel holds TextBlock "Spacing:" then a NumericUpDown as child 1; the
        // scan looks at child 0, TextOf gives "Spacing:", and Clean gives "Spacing". If the
        // NumericUpDown sits in a Border inside that panel, level 0 finds no panel and the Border
        // becomes the child for level 1.
        Visual child = c;
        for (int level = 0; level < 4; level++)
        {
            var parent = child.GetVisualParent();
            if (parent is null or Window) break;
            if (parent is Panel panel && child is Control childControl)
            {
                // Scans backwards starting at the nearest earlier sibling; if the child is not in
                // Children, IndexOf gives -1 and nothing is scanned at this level.
                for (int i = panel.Children.IndexOf(childControl) - 1; i >= 0; i--)
                {
                    var sibling = panel.Children[i];
                    // An earlier sibling that is or holds an interactive control ends the search
                    // with no name, instead of reaching past it to a label that belongs to that
                    // other control.
                    if (IsInteractive(sibling) || HasInteractive(sibling)) return null;
                    string? label = Clean(TextOf(sibling));
                    // A label over 120 characters also ends the search with no name rather than
                    // moving on to an earlier sibling; siblings with no text at all are simply
                    // passed over.
                    if (label is { Length: > 0 })
                        return label.Length > 120 ? null : label;
                }
            }
            // When no sibling in this panel gave text, the search repeats one level up; after four
            // levels, at a Window, or at the root it gives up.
            child = parent;
        }
        return null;
    }

    /// <summary>
    /// True when the visual itself or any visual descendant is interactive; a visual that is not a
    /// Control counts as holding none.
    /// </summary>
    static bool HasInteractive(Visual v) =>
        v is Control c
        && (IsInteractive(c) || v.GetVisualDescendants().OfType<Control>().Any(IsInteractive));

    // Strips access-key underscores (a doubled one stays as one),
    // collapses whitespace and drops a trailing colon or ellipsis.
    public static string? Clean(string? s)
    {
        // Null, empty and whitespace-only input all give null, so callers test only for a
        // non-empty result.
        if (string.IsNullOrWhiteSpace(s)) return null;
        string t = s.Replace("__", "\u0001").Replace("_", "").Replace("\u0001", "_");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        // TrimEnd removes any run of these characters, so "Width: …" ends as "Width"; a text made
        // only of them, such as "…", becomes empty and gives null.
        t = t.TrimEnd(':', '…', ' ');
        return t.Length > 0 ? t : null;
    }

    /// <summary>
    /// A Label, ContentPresenter or Decorator is unwrapped recursively, and a Panel yields the
    /// first child with non-blank text, searched depth-first in child order. Any other type,
    /// buttons and other content controls included, gives null.
    /// </summary>
    public static string? TextOf(object? o) => o switch
    {
        string s => s,
        AccessText a => a.Text,
        TextBlock tb => tb.Text,
        Label l => TextOf(l.Content),
        ContentPresenter cp => TextOf(cp.Content),
        Decorator d => TextOf(d.Child),
        Panel p => p.Children.Select(TextOf).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
        _ => null
    };

    // One dialog's result: how many controls were walked, the names they
    // report, the ones without a name, and an error when the dialog could
    // not be walked.
    public sealed record DialogReport(
        string Dialog, int Controls, List<string> Unnamed, List<string> Names, string? Error = null);

    /// <summary>
    /// Counts each interactive control that is not a template part, recording "Type = name" when
    /// its peer reports a name and a Describe line when it does not. The count feeds the Controls
    /// total that the summary prints and SelfCheck checks.
    /// </summary>
    public static DialogReport Walk(string dialog, Visual root)
    {
        var unnamed = new List<string>();
        var names = new List<string>();
        int n = 0;
        foreach (var c in root.GetVisualDescendants().OfType<Control>())
        {
            if (!IsInteractive(c) || c.TemplatedParent != null) continue;
            n++;
            string? peer = PeerName(c);
            if (string.IsNullOrWhiteSpace(peer))
                unnamed.Add(Describe(c));
            else
                names.Add($"{c.GetType().Name} = {peer}");
        }
        // Menu items are also walked by path, so an unnamed entry is reported with where it sits
        // in its menu.
        foreach (var m in root.GetVisualDescendants().OfType<Menu>())
            WalkMenu(m.Items, "", unnamed, names, ref n);
        return new DialogReport(dialog, n, unnamed, names);
    }

    /// <summary>
    /// Depth-first over menu items, building a slash path of cleaned headers. Example: "_File" with
    /// a child "_Open…" gives "/File" and "/File/Open"; a header with no text shows as "?". count
    /// is passed by ref so the caller's total includes every nested item.
    /// </summary>
    static void WalkMenu(
        System.Collections.IEnumerable items, string path,
        List<string> unnamed, List<string> names, ref int count)
    {
        foreach (var item in items.OfType<MenuItem>())
        {
            count++;
            string? peer = PeerName(item);
            string title = Clean(TextOf(item.Header)) ?? "?";
            string p = path + "/" + title;
            if (string.IsNullOrWhiteSpace(peer)) unnamed.Add("MenuItem " + p);
            else names.Add("MenuItem = " + peer);
            WalkMenu(item.Items, p, unnamed, names, ref count);
        }
    }

    // Enough context to find the control: type, name, content, and the
    // nearest preceding text in the same panel.
    static string Describe(Control c)
    {
        // Example result: "TextBox #Width text='12' after 'Width' [child 1 of 2]". The type name
        // always comes first; each other part appears only when it applies.
        var sb = new StringBuilder(c.GetType().Name);
        if (!string.IsNullOrEmpty(c.Name)) sb.Append(" #").Append(c.Name);
        switch (c)
        {
            case TextBox tb: sb.Append(" text='").Append(Trunc(tb.Text, 24)).Append('\''); break;
            case ContentControl cc: sb.Append(" content=").Append(cc.Content?.GetType().Name ?? "null"); break;
            case ComboBox cb: sb.Append(" selected='").Append(Trunc(cb.SelectedItem?.ToString(), 24)).Append('\''); break;
            case ListBox lb: sb.Append(" items=").Append(lb.ItemCount); break;
        }
        var parent = c.GetVisualParent();
        if (parent is Panel pnl)
        {
            int i = pnl.Children.IndexOf(c);
            // Unlike NameFromContext, this takes the nearest earlier text even when a control
            // stands between, since it only helps a reader find the control.
            var prev = Enumerable.Range(0, i)
                .Select(k => Clean(TextOf(pnl.Children[k])))
                .LastOrDefault(x => x != null);
            if (prev != null) sb.Append(" after '").Append(Trunc(prev, 40)).Append('\'');
            sb.Append(" [child ").Append(i).Append(" of ").Append(pnl.Children.Count).Append(']');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Example: Trunc("abcdef", 4) gives "abcd…". Null becomes "", and line breaks become spaces so
    /// each report stays on one output line.
    /// </summary>
    static string Trunc(string? s, int n)
    {
        s ??= "";
        s = s.Replace("\r", " ").Replace("\n", " ");
        return s.Length <= n ? s : s[..n] + "…";
    }

    // ---- the language test -------------------------------------------

    public static int RunVerb(string[] args)
    {
        // Example: arguments "--dialognames de --list" give list = true and pick = "de"; the first
        // argument is the verb and is skipped. With no language the one in force is audited, and
        // "all" audits every entry of Languages.
        bool list = args.Contains("--list");
        string? pick = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
        string[] tags = pick is null ? [L.InForceTag] : pick == "all" ? Languages : [pick];
        // Isolated preferences: the windows read Preferences.Load(), and
        // the user's real file must not leak into the count.
        string prefs = AuditFolder.Fresh("torsalio-dialognames");
        // The earlier value is put back in the finally, and the temporary folder, which also holds
        // the sample document, is deleted there.
        string? prevPrefs = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", prefs);
        // rc starts at 1, so failure is reported if the loop ends before the audit assigns a
        // result.
        int rc = 1;
        var quit = new CancellationTokenSource();
        // The audit creates windows, so it is posted to the UI dispatcher. MainLoop then runs on
        // this thread until the posted work cancels quit in its finally, whether it succeeded or
        // threw.
        Dispatcher.UIThread.Post(async () =>
        {
            try { rc = await AuditLanguagesAsync(tags, list, prefs); }
            catch (Exception ex) { Console.Error.WriteLine(ex); rc = 1; }
            finally { quit.Cancel(); }
        });
        try { Dispatcher.UIThread.MainLoop(quit.Token); }
        finally
        {
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", prevPrefs);
            try { Directory.Delete(prefs, true); } catch { }
        }
        return rc;
    }

    /// <summary>
    /// Returns 0 only when every requested language was set and showed no unnamed control and no
    /// error. A language that cannot be set counts as a failure, and its dialogs are skipped.
    /// </summary>
    static async Task<int> AuditLanguagesAsync(
        string[] tags, bool list, string prefsDir)
    {
        int bad = 0;

        string docPath = Path.Combine(prefsDir, "audit.docx");
        // The sample document is written once into the preferences folder and reopened for every
        // language.
        DocxWriter.Write(SampleDocument(), docPath);

        foreach (var tag in tags)
        {
            try { L.SetLanguage(tag); }
            catch (Exception ex)
            {
                Console.WriteLine($"NAMES {tag}: language not set ({ex.Message})");
                bad++;
                continue;
            }

            var reports = await AuditOneLanguageAsync(tag, docPath);

            // Example: 66 dialogs holding 412 controls, all named and without error, print "NAMES
            // de: 66 dialogs, 412 controls, 0 unnamed, 0 errors", the exact shape SelfCheck
            // parses.
            int dlgs = reports.Count, ctrls = reports.Sum(r => r.Controls),
                noName = reports.Sum(r => r.Unnamed.Count),
                errors = reports.Count(r => r.Error != null);
            foreach (var r in reports)
            {
                Console.WriteLine($"DIALOG {tag} {r.Dialog}: {r.Controls} controls, {r.Unnamed.Count} unnamed{(r.Error == null ? "" : ", ERROR " + r.Error)}");
                foreach (var u in r.Unnamed) Console.WriteLine("  UNNAMED " + u);
                if (list) foreach (var s in r.Names) Console.WriteLine("  " + s);
            }
            Console.WriteLine($"NAMES {tag}: {dlgs} dialogs, {ctrls} controls, {noName} unnamed, {errors} errors");
            if (noName > 0 || errors > 0) bad++;
        }

        return bad == 0 ? 0 : 1;
    }

    // A small document of headed prose; the audit adds a picture and a
    // comment to it once it is open.
    internal static TorsaLio.Model.Document SampleDocument()
    {
        // The default paragraphs are cleared so the sample holds only these four; the Title is
        // reused by the Print Preview and Opening window cases.
        var doc = TorsaLio.Model.Document.CreateEmpty();
        doc.Paragraphs.Clear();
        string title = "Dialog names";
        doc.Info.Title = title;
        doc.Paragraphs.Add(new Paragraph("The dialogs", "Heading1"));
        doc.Paragraphs.Add(new Paragraph("Every control in every dialog carries a name a screen reader can say, in every language the interface speaks.", "Normal"));
        doc.Paragraphs.Add(new Paragraph("A second paragraph for the caret to stand in, with enough words for a selection and a comment.", "Normal"));
        doc.Paragraphs.Add(new Paragraph("A third paragraph closes the sample.", "Normal"));
        return doc;
    }

    /// <summary>
    /// Walks the main window and then each case in turn for one language. Every window it opened is
    /// closed in the finally, even when a step throws.
    /// </summary>
    static async Task<List<DialogReport>> AuditOneLanguageAsync(string tag, string docPath)
    {
        var reports = new List<DialogReport>();

        // The preferences are saved with the language already set, so
        // every window the audit opens reads the same copy.
        var setPrefs = new Preferences { Language = tag, ShowStartWindow = false, ShowSplash = false, AutosaveMinutes = 60, ShowComments = true, ShowNavigator = true, ShowRuler = true, ToolbarLabels = true };
        setPrefs.Save();

        // The short delays after Show and after opening let the dispatcher run layout before any
        // control is read.
        var w = new MainWindow(setPrefs) { ShowActivated = false, ShowInTaskbar = false };
        w.Show();
        await Task.Delay(50);
        try
        {
            // Open the sample document and give it a picture, a
            // selection and a comment, so the dialogs that depend on
            // them have something to show.
            if (!await w.OpenPathAsync(docPath))
                reports.Add(new DialogReport("open", 0, [], [], "the sample document did not open"));
            // A failed open is recorded as an error report, which makes the language fail, but the
            // rest of the audit still runs.
            await Task.Delay(100);
            var view = w.FindControl<DocumentView>("Surface")!;
            var ed = view.Editor;
            // The caret is placed before the picture is inserted, a selection is then made for
            // AddComment to attach to, and the caret is moved afterwards so later dialogs see a
            // caret rather than that selection.
            ed.SetCaret(new TorsaLio.Layout.DocPosition(3, 0));
            // Png() supplies the picture bytes; the size in points is set here, apart from the
            // bytes.
            ed.InsertImage(new ImageData { Bytes = Png(), ContentType = "image/png", WidthPt = 144, HeightPt = 108 });
            ed.SetSelection(new TorsaLio.Layout.DocPosition(2, 2), new TorsaLio.Layout.DocPosition(2, 8));
            ed.AddComment("A note for the pane.");
            ed.SetCaret(new TorsaLio.Layout.DocPosition(1, 3));

            // The window's own panes.
            w.OpenPanesForAudit();
            await Task.Delay(100);
            w.UpdateLayout();

            // The main window is walked before any dialog opens, so its report covers only its own
            // panes and menus.
            reports.Add(Walk("MainWindow", w));

            var doc = ed.Document;
            foreach (var (name, open) in Cases(w, view, doc))
            {
                // Cases run one at a time; each is awaited, including the closing of its window,
                // before the next starts.
                reports.Add(await OpenAndWalkAsync(w, name, open));
                // Nothing a case types or opens may stand between two of them.
                ed.IsDirty = false;
            }
        }
        finally
        {
            // Close everything the audit opened without a prompt.
            try { w.FindControl<DocumentView>("Surface")!.Editor.IsDirty = false; } catch { }
            // The owned windows are copied with ToList before closing, since closing one changes
            // the collection being walked.
            foreach (var o in w.OwnedWindows.ToList()) { try { o.Close(); } catch { } }
            w.Close();
            await Task.Delay(50);
        }
        return reports;
    }

    /// <summary>
    /// A case may return a Window, shown owned by the main window if not yet visible, or a Task, in
    /// which case the new window is found among the main window's owned windows. Any other result,
    /// or any exception, gives a report with zero controls and an Error.
    /// </summary>
    static async Task<DialogReport> OpenAndWalkAsync(
        MainWindow w, string name, Func<object?> open)
    {
        // Owned windows past this count are the ones the case opened.
        int before = w.OwnedWindows.Count;
        Window? dlg = null;
        Task? pending = null;   // kept so the finally can wait it out
        try
        {
            object? r = open();
            if (r is Window win)
            {
                dlg = win;

                if (!win.IsVisible) win.Show(w);
            }
            else if (r is Task t)
            {
                // A case that returns a Task shows its window as an owned
                // window; wait for it to appear.
                pending = t;
                // Polls every 20 ms for up to 8 seconds, stopping early once an owned window
                // appears or the task completes; if several appear, the last one added is taken.
                var deadline = DateTime.UtcNow.AddSeconds(8);
                while (w.OwnedWindows.Count <= before && !t.IsCompleted && DateTime.UtcNow < deadline)
                    await Task.Delay(20);
                dlg = w.OwnedWindows.Skip(before).LastOrDefault();
                if (dlg is null)
                    return new DialogReport(
                        name, 0, [], [],
                        t.IsCompleted ? "returned without a window" : "no window within 8 s");
            }
            else
            {
                return new DialogReport(name, 0, [], [], "the case returned neither a window nor a task");
            }

            // Let the window lay out before its names are read.
            await Task.Delay(60);
            dlg.UpdateLayout();
            await Task.Delay(20);

            // TORSALIO_DIALOGSHOTS=<dir> also saves each dialog as a PNG.
            string? shots = Environment.GetEnvironmentVariable("TORSALIO_DIALOGSHOTS");
            // Shots are taken only when the variable is set, the content is a Control and both
            // sides exceed one unit, so the bitmap is never given an empty size.
            if (!string.IsNullOrEmpty(shots) && dlg.Content is Control
                && dlg.Bounds.Width > 1 && dlg.Bounds.Height > 1)
            {
                try
                {
                    Directory.CreateDirectory(shots);
                    // Example: "Export PDF (online)" becomes "Export_PDF__online_.png".
                    var safe = new string(name.Select(
                        ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
                    // The bitmap is the window's bounds rounded up, at 96 DPI, so one pixel per
                    // unit.
                    using var target = new Avalonia.Media.Imaging.RenderTargetBitmap(
                        new PixelSize((int)Math.Ceiling(dlg.Bounds.Width),
                                      (int)Math.Ceiling(dlg.Bounds.Height)),
                        new Vector(96, 96));
                    target.Render(dlg);
                    target.Save(Path.Combine(shots, safe + ".png"));
                }
                catch { /* a shot never fails the audit */ }
            }

            // The walk runs inside the try, so an exception from it still yields an error report,
            // and the finally still closes the window.
            return Walk(name, dlg);
        }
        catch (Exception ex)
        {
            return new DialogReport(
                name, 0, [], [], $"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Close the dialog, and wait for whatever task the case
            // started so it cannot spill into the next case.
            if (dlg is not null) { try { dlg.Close(); } catch { } }
            // The case's task is then awaited for up to 5 seconds; a timeout or a fault from it is
            // swallowed, since the report is already decided.
            await Task.Delay(20);
            if (pending is not null)
                try { await pending.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }
    }

    /// <summary>
    /// A callback that does nothing, for cases whose dialogs take one.
    /// </summary>
    internal static Action<string> Ignore() => _ => { };

    // Every dialog the audit opens, by name.
    internal static IEnumerable<(string Name, Func<object?> Open)> Cases(
        MainWindow w, DocumentView view, TorsaLio.Model.Document doc)
    {
        // The iterator is lazy: each Open delegate runs only when OpenAndWalkAsync calls it, so it
        // sees the editor as earlier cases left it, apart from the IsDirty flag, which is cleared
        // between cases. Constructors return a Window; the Show helpers are handled whether they
        // give a Window or a Task.
        yield return ("Font", () => new FontDialog(view));
        yield return ("Paragraph", () => new ParagraphDialog(view));
        yield return ("New Style", () => new StyleDialog(view.Editor, null, TorsaLio.Model.StyleKind.Paragraph));
        yield return ("Modify Style", () => new StyleDialog(view.Editor, view.Editor.Document.Styles.GetOrNormal(view.Editor.CurrentStyleId), TorsaLio.Model.StyleKind.Paragraph));
        yield return ("Manage Styles", () => new ManageStylesDialog(view.Editor));
        yield return ("Apply Styles", () => new ApplyStylesDialog(view.Editor));
        yield return ("Reveal Formatting", () => new RevealFormattingDialog(view.Editor));
        yield return ("Go To", () => new GoToDialog(view));
        yield return ("Caption", () => new CaptionDialog(view.Editor, new Preferences()));
        yield return ("AutoCaption", () => new AutoCaptionDialog(new Preferences(), new List<string> { CaptionDialog.Figure, CaptionDialog.TableLabel, CaptionDialog.Equation }));
        yield return ("Table of Figures", () => new TableOfFiguresDialog(view.Editor));
        yield return ("Mark Index Entry", () => new MarkEntryDialog(view, _ => { }));
        yield return ("Index", () => new IndexDialog(view.Editor));
        yield return ("Create Source", () => new SourceDialog(null, Array.Empty<string>()));
        yield return ("Manage Sources", () => new SourcesDialog(view.Editor));
        yield return ("Insert Citation", () => new InsertCitationDialog(view.Editor));
        yield return ("Citation Style", () => new CitationStyleDialog(view.Editor));
        yield return ("Paste Special", () => new PasteSpecialDialog(new List<(string, string)>
        {
            ("html", L.T("HTML Format")), ("text", L.T("Unformatted Text"))
        }));
        yield return ("Page Setup", () => new PageSetupDialog(view));
        yield return ("Header and Footer Text", () => new HeaderFooterDialog(view));
        yield return ("Find and Replace", () => new FindReplaceDialog(view));
        yield return ("Spelling", () => new SpellingDialog(view));
        yield return ("Punctuation", () => new PunctuationDialog(view));
        yield return ("Word List", () => new WordListDialog(view));
        yield return ("Dictation", () => w.BuildDictationHelp());
        yield return ("Publishing Destination", () => new PublishDialog(view, false));
        yield return ("Cover Wrap", () => new CoverWrapDialog(view));
        yield return ("Large Print Edition", () => new LargePrintDialog(view));
        yield return ("Front and Back Matter", () => new BookPagesDialog(view));
        yield return ("Picture Descriptions", () => new PictureListDialog(view));
        // The layout is computed once, and the last delegate returns that same object; the two
        // print callbacks complete at once without doing anything.
        yield return ("Print Preview", () =>
        {
            // The layout is the view's own, as the print preview builds it.
            var layout = Paginator.LayoutForRender(view.Formatter, view.Editor.Document, view.Layout);
            return new PrintPreviewWindow(
                layout, view.RenderPageForPrint, () => Task.CompletedTask, () => Task.CompletedTask,
                () => layout, doc.Info.Title);
        });
        yield return ("Paste Preview", () => PastePreviewDialog.Show(w, new SanitizeReport(2, 1, 1, 1)));
        yield return ("Numbering", () => NumberingDialog.Show(w,
            new List<NumberingDialog.Level> { new(NumberFormat.Decimal, "", ".", false), new(NumberFormat.LowerLetter, "", ")", false) }));
        yield return ("Opening window", () => StartWindow.Show(w,
            new[] { doc.Info.Title + ".docx" }, true, 1, null));
        yield return ("Convert a Folder", () => ConvertFolderDialog.Show(w, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
        yield return ("Picture", () => PictureDialog.Show(w, 144, 108, 400, 144, 108));
        yield return ("Bookmark", () => BookmarkDialog.Show(w, view, Ignore()));
        yield return ("Export PDF (online)", () => PdfExportDialog.Show(w, PdfPreset.Online, 3, true, PicturePolicy.Screen));
        yield return ("Export PDF (print)", () => PdfExportDialog.Show(w, PdfPreset.Print, 3, false, PicturePolicy.Keep, true));
        yield return ("Export EPUB", () => EpubExportDialog.Show(w, PicturePolicy.Screen, EbookStore.Any));
        yield return ("Export EPUB (Kindle)", () => EpubExportDialog.Show(w, PicturePolicy.Screen, EbookStore.Kindle, true));
        yield return ("Symbol", () => SymbolDialog.Show(w));
        yield return ("Hyperlink", () => HyperlinkDialog.Show(w, "the words", null, true));
        yield return ("Properties", () => PropertiesDialog.Show(w, doc.Info, doc));
        yield return ("Columns", () => ColumnsDialog.Show(w, doc.SectionFor(0), true));
        yield return ("Borders and Shading", () => BordersDialog.Show(w, view.Editor));
        yield return ("Table of Contents", () => ContentsDialog.Show(w));
        yield return ("Hyphenation", () => HyphenationDialog.Show(w, true, 18, 2, false, null, "en"));
        yield return ("Footnotes and Endnotes", () => FootnotesDialog.Show(w, NumberFormat.Decimal, 1, NumberFormat.LowerRoman, 1, true));
        yield return ("Scene Break", () => SceneBreakDialog.Show(w));
        yield return ("Drop Cap", () => DropCapDialog.Show(w, null, "A"));
        yield return ("Tabs", () => TabsDialog.Show(w, new List<TabStop> { new(72, TabKind.Left) }, doc));
        yield return ("Colour", () => ColorDialog.Show(w, new Rgb(0, 0, 0)));
        yield return ("Gradient", () => GradientDialog.Show(w, new Rgb(0, 0, 0), null));
        // The lookup key keeps its leading line breaks; only the translated text is trimmed.
        yield return ("Choice", () => ChoiceDialog.Show(w, L.T("Unsaved work is waiting"),
            L.T("\n\nRecover it now? It opens as a copy; Save As then puts it where you will find it.").Trim(),
            new[] { L.T("Recover it"), L.T("Show Them…"), L.T("Not now") }));
        yield return ("Recover Unsaved Work", () => RecoveryDialog.Show(w));
        yield return ("Licence and Notices", () => LegalDialog.Show(w));
        yield return ("Message", () => MessageDialog.Show(w,
            L.T("Delete resolved comments"), L.T("No comment is marked done."),
            MessageDialog.Buttons.YesNoCancel));
        yield return ("About", () => AboutDialog.Show(w));
        yield return ("Input", () => InputDialog.Show(w, L.T("Go To"), L.T("Page number, or a bookmark's name:"), "1", 300));
        // Preferences.Load reads from the folder RunVerb set, so it gets the copy saved for this
        // language; every callback does nothing.
        yield return ("Preferences", () => PreferencesDialog.Show(w, Preferences.Load(),
            ts => { }, _ => { }, _ => { }, l => { }, u => { }, _ => { }, s => { }));
        yield return ("Define New Bullet", () => BulletDialog.Show(w, "•"));
        yield return ("Convert Text to Table", () => ConvertTextDialog.Show(w, true, 3));
        yield return ("Convert Table to Text", () => ConvertTextDialog.Show(w, false, 0));
        yield return ("Sort", () => SortDialog.Show(w, 3));
        yield return ("Picture Position", () => PositionDialog.Show(w, new FloatingFrame { Width = 144, Height = 108 }));
        yield return ("Set Proofing Language", () => LanguageDialog.Show(w, "en", null, false,
            new[] { "en-GB", "en-US", "de-DE", "fr-FR", "es-ES" }));
        yield return ("Check Accessibility", () => AccessibilityDialog.Show(w,
            new[] { new AccessibilityFinding("picture", "A picture has no description.", 3, true) }));
        yield return ("Thesaurus", () => ThesaurusDialog.Show(w, view, Ignore()));
        yield return ("Dictionaries and Languages", () => DictionariesDialog.Show(w, Ignore()));
        // Off Windows the Print case passes a one-entry printer list.
        if (OperatingSystem.IsWindows())
            yield return ("Print", () => PrintDialog.Show(w, 3));
        else
            yield return ("Print", () => PrintDialog.Show(w, 3, new[] { "Printer" }, "Printer", false));
    }

    /// <summary>
    /// Decoded anew on each call; these are the picture bytes inserted into the sample document.
    /// </summary>
    internal static byte[] Png() => Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    // ---------------------------------------------------------------
    // Self-check: runs the audit for every language headless in a child
    // process (TORSALIO_HEADLESS=1), reads its output back, and fails on
    // a non-zero exit, a missing language, any unnamed control or error,
    // or too few dialogs or controls.
    // ---------------------------------------------------------------
    public static (bool ok, string detail) SelfCheck()
    {
        // On Windows a TorsaLio-cli.exe beside the running executable is preferred when present.
        // An empty ProcessPath leaves exe empty and fails the File.Exists check below.
        string exe = Environment.ProcessPath ?? "";
        string dir = Path.GetDirectoryName(exe) ?? "";
        if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(dir, "TorsaLio-cli.exe")))
            exe = Path.Combine(dir, "TorsaLio-cli.exe");
        if (!File.Exists(exe)) return (false, "no executable to run the audit in: " + exe);

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        psi.ArgumentList.Add("--dialognames");
        psi.ArgumentList.Add("all");
        // The child runs headless, and TORSALIO_PREFS is removed so it cannot inherit this
        // process's folder; the child's RunVerb sets its own.
        psi.Environment["TORSALIO_HEADLESS"] = "1";
        psi.Environment.Remove("TORSALIO_PREFS");
        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are read concurrently before waiting, so neither redirected pipe can
            // fill and stall the child.
            var output = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            // 600 000 ms is ten minutes; on timeout the whole process tree is killed.
            if (!p.WaitForExit(600_000))
            {
                try { p.Kill(true); } catch { }
                return (false, "the audit did not finish within ten minutes");
            }
            string stdout = output.Result;
            string stderr = err.Result;
            var output2 = stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            var summary = output2.Where(l => l.StartsWith("NAMES ")).ToList();
            // Up to 12 unnamed or error lines are kept for the detail string.
            var flagged = output2.Where(l =>
                l.StartsWith("  UNNAMED ") || l.Contains(", ERROR ")).Take(12).ToList();
            // The exit code alone is not enough: every language must also
            // have reported, and every report must be clean.
            bool ingestOk = Languages.All(t => summary.Any(s => s.StartsWith("NAMES " + t + ":")));
            // There must be exactly one summary per language, each containing " 0 unnamed, 0
            // errors"; the leading space keeps " 10 unnamed" from matching.
            bool surfaceOk = summary.Count == Languages.Length
                && summary.All(s => s.Contains(" 0 unnamed, 0 errors"));
            // Example: "NAMES de: 66 dialogs, 412 controls, …" split on ':' gives " 66 dialogs,
            // …", whose first word is 66; split on ',' the second part " 412 controls" gives 412
            // below. Unparsable values count as 0, and the smallest value over all languages is
            // kept.
            int minDialogs = summary.Select(s => {
                var t = s.Split(':')[1].Trim().Split(' ')[0];
                return int.TryParse(t, out int v) ? v : 0; }).DefaultIfEmpty(0).Min();
            int minCtrlAllLangs = summary.Select(s => {
                var parts = s.Split(',');
                return parts.Length > 1 && int.TryParse(parts[1].Trim().Split(' ')[0], out int v) ? v : 0; }).DefaultIfEmpty(0).Min();
            // Passing needs exit code 0, every language present and clean, and at least 40 dialogs
            // and 300 controls even in the lowest-scoring language.
            bool ok = p.ExitCode == 0 && ingestOk && surfaceOk
                && minDialogs >= 40 && minCtrlAllLangs >= 300;
            // The summaries and flagged lines are always listed; the exit code and up to 300
            // characters of stderr are added only on failure.
            string detail = string.Join(" | ", summary)
                + (flagged.Count > 0 ? " | " + string.Join(" | ", flagged) : "")
                + (ok ? "" : $" | exit {p.ExitCode}; {Trunc(stderr, 300)}");
            return (ok, detail);
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
    }

}
