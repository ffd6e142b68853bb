using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using TorsaLio.L10n;
using TorsaLio.Diagnostics;
using TorsaLio.Editing;
using TorsaLio.Embedded;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Io.Toc;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Orator;
using TorsaLio.Publishing;
using TorsaLio.Security;
using TorsaLio.Tables;
using TorsaLio.Text;
using Brushes = Avalonia.Media.Brushes;
using Run = Avalonia.Controls.Documents.Run;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    // ----- AutoSave -----
    private bool AutoSaveCanWrite(out string path)
    {
        path = View.Editor.Document.FilePath ?? "";
        // Copies and shared documents never AutoSave, and the file must already exist on disk.
        bool ok = path.Length > 0 && _copyOf == null && _sharedWith == null
                  && File.Exists(path);
        if (ok)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            ok = ext is ".docx" or ".txt";
        }
        return ok;
    }
    /// <summary>
    /// A file with no stored preference counts as off. Only an explicit true turns AutoSave on.
    /// </summary>
    private bool AutoSaveIsOn => AutoSaveCanWrite(out var path)
        && _prefs.AutoSaveFiles.TryGetValue(AutoSaveKey(path), out bool val) && val;
    private void AutoSaveSoon()
    {
        // The edit count and the recovery copy advance even when AutoSave is off.
        _editCount++;
        RecoverySoon();
        if (!AutoSaveIsOn) return;
        // Stopping and then starting resets the wait. The save happens only after typing pauses
        // for a full interval.
        _autoFileTimer.Stop();
        _autoFileTimer.Start();
    }
    internal void AutoSaveNow()
    {
        // The pending timer is stopped so it does not start a second save after this one.
        _autoFileTimer.Stop();
        _ = AutoSaveFileAsync();
    }
    private async Task AutoSaveFileAsync()
    {
        if (_autoSaveBusy || !View.Editor.IsDirty || !AutoSaveCanWrite(out var path) || !AutoSaveIsOn) return;
        // A document that cannot be written once will fail the same way on
        // every keystroke. Stop and say so, instead of nagging the screen-
        // reader user forever; turning AutoSave on again resumes it.
        if (string.Equals(_autoSaveFailedFor, path, StringComparison.OrdinalIgnoreCase)) return;
        // Only one save runs at a time. A call that finds one busy returns early, and the edit
        // count check below takes care of what it skipped.
        _autoSaveBusy = true;
        // This count is compared after the write. Any keystroke during the await changes it, and
        // then the file stays marked dirty.
        long edits = _editCount;
        Document doc = View.Editor.Document;
        AvaloniaLineFormatter formatter = View.Formatter;
        try
        {
            // The backup is made before the first AutoSave of each path and overwrites an older
            // one of the same name. Returning to a path after another one makes a fresh backup.
            if (!string.Equals(_autoBackupDone, path, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(path, Path.Combine(Path.GetDirectoryName(path) ?? "",
                    L.T("Backup of {0}", Path.GetFileName(path))), overwrite: true);
                _autoBackupDone = path;
            }
            // The save runs off the UI thread on a clone, so typing cannot change the text while
            // it is being written.
            Document snapshot = doc.Clone();
            snapshot.FilePath = path;
            DocumentLock.Suspend(_lockedPath);
            try
            {
                await Task.Run(() => FileFormats.Save(snapshot, path, formatter));
            }
            finally
            {
                // The lock is resumed in finally, so a save that throws still gets it back.
                DocumentLock.Resume(_lockedPath);
            }
            // Edits that landed while the disk was being written are not in
            // it, and their undo step will not say so either. Take the next
            // lap for them rather than declaring the saved file current.
            if (_editCount == edits)
            {
                View.Editor.IsDirty = false;
                // The crash copy of this text is now this file; keeping it
                // would offer to recover what we just saved.
                Recovery.Clear(_autosavedTo.TakeFor(doc));
            }
            else
            {
                AutoSaveSoon();
            }
            UpdateTitle();
            SetMessage(L.T("AutoSaved {0} at {1:HH:mm}",
                Path.GetFileName(path), DateTime.Now));
        }
        catch (Exception ex)
        {
            // The work is still in memory and still marked dirty, so the
            // ordinary recovery copies and the close prompt still guard it.
            _autoSaveFailedFor = path;
            SetMessage(L.T("AutoSave could not write {0} ({1}). Your work is still here: use Save or Save As.",
                Path.GetFileName(path), ex.Message));
        }
        finally
        {
            _autoSaveBusy = false;
            UpdateAutoSaveUi();
        }
    }
    private async Task SetAutoSaveAsync(bool on)
    {
        if (on && !AutoSaveCanWrite(out _))
        {
            if (await ChoiceDialog.Show(this, L.T("AutoSave"),
                    L.T("AutoSave keeps a Word document (.docx) or a plain text file (.txt) saved as you write. "
                      + "This document is not one of those yet, or has no file of its own. Next, choose where "
                      + "to save it as one; AutoSave is then on for that file."),
                    L.T("Choose Where to Save"), L.T("Cancel")) != 0)
            {
                UpdateAutoSaveUi(); return;
            }
            if (!await SaveAsync(saveAs: true)) { UpdateAutoSaveUi(); return; }
            // Save As can pick another format or location, so the check is repeated.
            if (!AutoSaveCanWrite(out _))
            {
                await MessageDialog.Show(this, L.T("AutoSave"),
                    L.T("AutoSave works on a Word document (.docx) or a plain text file (.txt) on this computer. "
                      + "Save the document as one of those to use it."));
                UpdateAutoSaveUi(); return;
            }
        }
        if (AutoSaveCanWrite(out string path))
        {
            _prefs.AutoSaveFiles[AutoSaveKey(path)] = on;
            _prefs.Save();
            // Clearing the failure lets a path that failed before be tried again.
            _autoSaveFailedFor = null;
            SetMessage(on
                ? L.T("AutoSave is on for {0}: it is saved a few seconds after you stop typing.", Path.GetFileName(path))
                : L.T("AutoSave is off for {0}.", Path.GetFileName(path)));
            // If the text is already dirty, a save is scheduled now. Otherwise nothing would
            // happen until the next keystroke.
            if (on && View.Editor.IsDirty) AutoSaveSoon();
        }
        UpdateAutoSaveUi();
        View.Focus(); // the document, not the button just pressed
    }

    private MenuItem AutoSaveMenuItem()
    {
        _autoSaveItem = new SwMenuItem { Header = L.T("A_utoSave"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = AutoSaveIsOn };
        _autoSaveItem.Click += (_, _) => _ = SetAutoSaveAsync(_autoSaveItem.IsChecked);
        return _autoSaveItem;
    }

    /// <summary>
    /// This is called on every exit of SetAutoSaveAsync, including Cancel, so the toggle and menu
    /// check go back to the real state after a click.
    /// </summary>
    private void UpdateAutoSaveUi()
    {
        bool on = AutoSaveIsOn;
        if (_autoSaveToggle != null)
        {
            _autoSaveToggle.IsChecked = on;
            if (_autoSaveToggle.Content is TextBlock label) label.Text = on ? L.T("AutoSave: On") : L.T("AutoSave: Off");
        }
        if (_autoSaveItem != null) _autoSaveItem.IsChecked = on;
    }

    /// <summary>Start the recovery timer with the pause the preference asks
    /// for, unless it is off or already running.</summary>
    private void RecoverySoon()
    {
        int seconds = _prefs.RecoveryDelaySeconds;
        // A running timer is not restarted. While typing goes on, recovery copies come at most
        // once per interval instead of waiting for a pause. Zero or less turns them off.
        if (seconds <= 0 || _autosave.IsEnabled) return;
        _autosave.Interval = TimeSpan.FromSeconds(seconds);
        _autosave.Start();
    }

    /// <summary>Keep a copy on disk, off the UI thread, so writing it does
    /// not stall typing. Only ever one of these in flight, and it runs again
    /// if anything was typed meanwhile.</summary>
    internal async Task KeepRecoveryCopyAsync()
    {
        if (_prefs.RecoveryDelaySeconds <= 0 || !View.Editor.IsDirty) return;
        // A copy is already being written, so this one is scheduled for later rather than run
        // alongside it.
        if (_recoveryBusy) { RecoverySoon(); return; }    // try again after this one

        _recoveryBusy = true;
        var view = View;
        var editor = view.Editor;
        var doc = editor.Document;
        long edits = _editCount;
        // The generation is read before the write starts. Autosave raises it, so the third
        // argument to WriteCopy reports true once a newer copy exists or another editor has taken
        // over the view.
        long gen = Interlocked.Read(ref _recoveryGen);
        try
        {
            // Clone on the UI thread: once it returns, nothing else holds the
            // copy, so writing it there cannot race a keystroke.
            Directory.CreateDirectory(Recovery.Folder);
            string to = Recovery.PathFor(doc, doc.FilePath ?? _copyOf);
            var snapshot = doc.Clone();
            bool wrote = await Task.Run(() => RecoveryNames.WriteCopy(to,
                p => DocxWriter.Write(snapshot, p),
                () => view.Editor != editor || Interlocked.Read(ref _recoveryGen) != gen));
            if (wrote)
            {
                // If the view moved to another editor, or the text was saved while the copy was
                // written, the copy is not claimed. It is cleared below only if no newer copy has
                // appeared.
                if (View.Editor == editor && editor.IsDirty)
                {
                    RecoveryNames.Claim(to);
                    _autosavedTo.Wrote(doc, to);
                }
                // A copy nobody needs any more goes, unless a newer one was
                // written since.
                else if (Interlocked.Read(ref _recoveryGen) == gen)
                {
                    Recovery.Clear(to);
                }
            }
        }
        catch
        {
            // This is a safety net. A folder that will not write must not
            // become an unhandled fault on the dispatcher: it would close the
            // work the net was put up to protect.
        }
        finally
        {
            _recoveryBusy = false;
        }
        // Edits made during the write are not in the copy, so another lap is scheduled for them.
        if (View.Editor == editor && editor.IsDirty && _editCount != edits) RecoverySoon();
    }

    /// <summary>Write the unsaved text to a recovery copy, so a crash does
    /// not lose it.</summary>
    private void Autosave()
    {
        try
        {
            if (!View.Editor.IsDirty) return;
            // Raising the generation makes the background copy's abandon check see a change, so a
            // copy started before this one stops instead of landing after it and claiming the
            // name.
            Interlocked.Increment(ref _recoveryGen);     // a copy still being written is now stale
            Directory.CreateDirectory(Path.Combine(Preferences.Folder, "recovery"));
            var doc = View.Editor.Document;
            string to = Recovery.PathFor(doc, doc.FilePath ?? _copyOf);
            if (!RecoveryNames.WriteCopy(to, p => DocxWriter.Write(doc, p), null)) return;
            // It is the newest copy of this document too, so it gets the name
            // a crash dialog will look for.
            RecoveryNames.Claim(to);
            _autosavedTo.Wrote(doc, to);
        }
        catch
        {
            // safety net failing must not interrupt typing
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Window settings are stored before the dirty check, so they are kept even when the user
        // cancels the close at the prompt.
        _prefs.WindowWidth = (int)Width;
        _prefs.WindowHeight = (int)Height;
        _prefs.Zoom = View.Zoom;
        _prefs.ViewMode = View.Mode.ToString();
        _prefs.Save();
        if (!View.Editor.IsDirty) return;
        // Closing is cancelled because the prompt has to be awaited. The confirmed path clears
        // IsDirty before calling Close, so this handler lets the second close through without
        // asking again.
        e.Cancel = true;
        _ = CloseAfterPromptAsync();
    }

    private async Task CloseAfterPromptAsync()
    {
        if (await ConfirmDiscardAsync())
        {
            DropDiscardedCopy();
            View.Editor.IsDirty = false;
            Close();
        }
    }

    internal string NavigatorSearch => _navSearch?.Text?.Trim() ?? "";

    /// <summary>A search box above the headings list.</summary>
    private void SetUpNavigatorSearch()
    {
        // If NavEmpty or its DockPanel parent is absent, no search box is added. Insert at 1 puts
        // the box after the panel's first child.
        if ((this.FindControl<TextBlock>("NavEmpty")?.Parent as DockPanel) is not { } panel) return;
        _navSearch = new TextBox { Watermark = L.T("Search the document"), Margin = new Thickness(10, 0, 8, 6) };
        DockPanel.SetDock(_navSearch, Dock.Top);
        AutomationProperties.SetName(_navSearch, L.T("Search the document"));
        ToolTip.SetTip(_navSearch, L.T("Every match is listed below with its page; Enter goes to the next one, Escape gives the headings back."));
        panel.Children.Insert(1, _navSearch);
        // Results refresh 300 ms after the last keystroke. Stepping starts again from none each
        // time.
        _navSearchTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background, (_, _) =>
        {
            _navSearchTimer.Stop();
            _navResultAt = -1;
            RefreshNavigator();
        });
        _navSearch.TextChanged += (_, _) =>
        {
            _navSearchTimer.Stop();
            _navSearchTimer.Start();
        };
        _navSearch.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Emptying the box fires TextChanged. After the debounce the list goes back to
                // headings.
                _navSearch.Text = "";
                e.Handled = true;
                View.Focus();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // If the debounce is still pending, the list is refreshed now, so Enter steps
                // through results for the text as typed.
                if (_navSearchTimer.IsEnabled) { _navSearchTimer.Stop(); _navResultAt = -1; RefreshNavigator(); }
                var navList = this.FindControl<ListBox>("NavList");
                if (navList.ItemsSource is not List<Avalonia.Controls.ListBoxItem> items || items.Count == 0) return;
                // Enter forward, Shift+Enter back; the count starts from "none" so the
                // first press lands on result one and not one past it.
                _navResultAt = (_navResultAt + (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? items.Count - 1 : 1)) % items.Count;
                GoToResult(items[_navResultAt]);
                navList.ScrollIntoView(items[_navResultAt]);
            }
        };
    }

    /// <returns>True when the list now holds search results rather than
    /// headings, so the caller can tell which it was given.</returns>
    private bool FillNavigatorResults(ListBox list, TextBlock head, TextBlock empty)
    {
        string needle = NavigatorSearch;
        // An empty box means the caller shows headings.
        if (needle.Length == 0) { head.Text = L.T("Headings"); return false; }
        Editor editor = View.Editor;
        DocumentLayout layout = View.Layout;
        List<FoundHit> hits = editor.FindAll(needle, caseSensitive: false, matchWhole: false, wrap: false);
        List<ListBoxItem> list1 = new();
        foreach (FoundHit h in hits)
        {
            // Cells are tested first, then header and footer bands, then the
            // story that holds the hit.
            List<Paragraph>? story = h.Context.Cell?.Paragraphs
                ?? h.Context.Band
                ?? StoryOf(h);
            if (story == null) continue;
            (string before, string match, string after) = Editor.Snippet(story, h.Start, h.End);
            // Outside the body a hit is paged by the paragraph it is anchored to.
            int page = h.Story == StoryKind.Body ? h.Start.Paragraph : h.Anchor;
            // PageOfParagraph counts from 0, so a hit on the first page shows 1. A negative anchor
            // gives 0, and the page column is left blank.
            int pageNum = page >= 0 ? layout.PageOfParagraph(page) + 1 : 0;
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 3, 4, 3),
                Inlines =
                {
                    new Run(before),
                    new Run(match) { FontWeight = FontWeight.Bold,
                        Background = new SolidColorBrush(Color.FromArgb(85, 255, 215, 0)) },
                    new Run(after)
                }
            };
            // Headers, footnotes and tables are searched too; say where.
            string where = Document.StoryLabel(h.Story);
            if (where.Length > 0)
                text.Inlines.Add(new Run("  (" + where + ")") { FontStyle = FontStyle.Italic });
            var pageText = new TextBlock
            {
                Text = pageNum > 0 ? pageNum.ToString() : "", Opacity = 0.55,
                Margin = new Thickness(4, 3, 8, 3), VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(pageText, 1);
            list1.Add(new ListBoxItem
            {
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { text, pageText }
                },
                Tag = h,
                Padding = new Thickness(0)
            });
        }
        head.Text = L.Tn(hits.Count, "{0} result", "{0} results");
        empty.Text = L.T("Nothing in the document matches “{0}”.", needle);
        empty.IsVisible = hits.Count == 0;
        _syncingNav = true;
        // The flag is up only while the items are swapped, and it is lowered even if the
        // assignment throws.
        try { list.ItemsSource = list1; } finally { _syncingNav = false; }
        return true;
    }

    private List<Paragraph>? StoryOf(FoundHit h)
        => View.Editor.Document.Stories()
            .FirstOrDefault(st => st.Context == h.Context && st.Kind == h.Story)?.Paragraphs;

    private void GoToResult(ListBoxItem item)
    {
        // Items that carry no hit, such as headings, do nothing.
        if (item.Tag is not FoundHit h) return;
        var editor = View.Editor;
        try
        {
            editor.SetCaret(h.Context, h.Start);
            editor.ExtendTo(h.Context, h.End);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The hit can point past text that has been edited since the search, so the list is
            // rebuilt instead of moving the caret.
            RefreshNavigator();
            return;
        }
        View.EnsureCaretVisible();
        View.InvalidateVisual();
    }

    // ---- the functions survey ----------------------------------------------

    internal static int RunFunctionsVerb(string[] args)
    {
        // The output path is the first argument after the verb that is not a flag. Without one,
        // the exit code is 2.
        string? outPath = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--"));
        if (outPath == null) { Console.Error.WriteLine("usage: --functions <out.json>"); return 2; }
        // A throwaway preferences folder, so the survey cannot touch the user's own.
        string prefsDir = AuditFolder.Fresh("torsalio-functions");
        string? before = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
        Environment.SetEnvironmentVariable("TORSALIO_PREFS", prefsDir);
        // The record is built on the UI thread by posted work, while this
        // thread runs the main loop until that work is done.
        int rc = 1;
        var done = new CancellationTokenSource();
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var record = await FunctionRecordAsync(prefsDir);
                File.WriteAllText(outPath, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                int n = ((Dictionary<string, SortedDictionary<string, string>>)record["menus"]).Values.Sum(m => m.Count);
                Console.WriteLine($"FUNCTIONS {record["surface"]} on {record["os"]}: {n} menu commands, {((SortedDictionary<string, string>)record["dialogs"]).Count} dialogs, {((SortedDictionary<string, string>)record["files"]).Count} file and output checks, {((SortedDictionary<string, string>)record["services"]).Count} services → {outPath}");
                rc = 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); rc = 1; }
            finally { done.Cancel(); }
        });
        // The main loop runs on this thread until the posted work cancels done. That happens in
        // finally, so a failure ends the loop too, with rc 1.
        try { Dispatcher.UIThread.MainLoop(done.Token); }
        finally
        {
            // The variable and the folder are restored and removed even if the survey throws. A
            // folder that will not delete is left behind.
            Environment.SetEnvironmentVariable("TORSALIO_PREFS", before);
            try { Directory.Delete(prefsDir, true); } catch { }
        }
        return rc;
    }

    /// <summary>The plain text of a menu item's header.</summary>
    private static string ItemText(MenuItem mi)
        => (DialogNames.Clean(DialogNames.TextOf(mi.Header)) ?? "").Trim();

    /// <summary>Walk the menu tree depth-first and record every leaf under
    /// its path of headers.</summary>
    private static void WalkMenu(IEnumerable items, string path, SortedDictionary<string, string> into)
    {
        foreach (var obj in items)
        {
            if (obj is not MenuItem mi) continue;
            string text = ItemText(mi);
            // An item with an empty header is skipped together with everything under it.
            if (text.Length == 0) continue;
            string p = path.Length == 0 ? text : path + " ▸ " + text;
            // Submenus are only walked. Only the leaves are recorded.
            if (mi.Items.Count > 0) WalkMenu(mi.Items, p, into);
            else
            {
                string key = p;
                // Duplicates are numbered: a second "File ▸ Open" becomes "File ▸ Open (2)", then
                // "(3)".
                for (int n = 2; into.ContainsKey(key); n++) key = p + " (" + n + ")";  // a path that appears twice gets a number
                into[key] = mi.IsEffectivelyEnabled ? "enabled" : "disabled";
            }
        }
    }
}
