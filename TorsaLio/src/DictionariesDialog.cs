/*
 * Shows a modal window that lists the languages installed on this computer and a catalogue of
 * dictionary packages to download. It also installs packages from a local file and removes
 * downloaded ones. Show builds the panel, and its local functions capture the two lists and the
 * progress line. Refresh rebuilds both lists after every change, and Selected maps the chosen
 * catalogue row back to its package. ShowFromAnyThread lets a download's progress callback update
 * the window from another thread, and ProgressFromAnotherThreadSelfCheck exercises both of its
 * paths. Show returns true once any install or removal succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using TorsaLio.Io;
using TorsaLio.L10n;
using TorsaLio.Platform;
using TorsaLio.Spelling;
using TorsaLio.Text;

namespace TorsaLio.UI;

public static class DictionariesDialog
{
    // A download reports its progress from the thread it downloads on; the
    // window's lines may only be written from the window's own thread.
    internal static void ShowFromAnyThread(TextBlock line, string text)
    {
        // CheckAccess is true on the window's thread, so the text is written immediately; from any
        // other thread Post queues the write, and the text appears only after the dispatcher runs
        // that job.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            line.Text = text;
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(() => line.Text = text);
    }

    // Writes a line from another thread and lets the window's thread show it,
    // then checks that the window's own thread still writes at once.
    // Reports what the window saw.
    internal static (bool ok, string? fault) ProgressFromAnotherThreadSelfCheck()
    {
        // The TextBlock is never placed in a window; the check only reads its Text back.
        var line = new TextBlock();
        var words = new[] { "from the download's thread", "from the window's thread" };
        System.Exception? thrown = null;
        // Task.Run performs the write on a thread-pool thread so that the Post path is taken, and
        // any exception is kept in thrown rather than lost inside the task.
        var wrote = Task.Run(() =>
        {
            try { ShowFromAnyThread(line, words[0]); }
            catch (System.Exception error) { thrown = error; }
        });
        // The loop waits at most five seconds, running dispatcher jobs so the posted write can
        // land, until the task has finished and either an exception was caught or the first text
        // has arrived.
        var stop = System.DateTime.UtcNow.AddSeconds(5);
        while (System.DateTime.UtcNow < stop && (!wrote.IsCompleted || (thrown is null && line.Text != words[0])))
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            System.Threading.Thread.Sleep(10);
        }
        if (thrown is not null) return (false, "a line written from another thread threw: " + thrown.Message);
        if (line.Text != words[0]) return (false, "a line written from another thread did not arrive");
        ShowFromAnyThread(line, words[1]); // a window's own thread still writes at once.
        return line.Text == words[1] ? (true, null) : (false, "a line written on the window's own thread was not set at once");
    }

    /// <summary>
    /// A null file gives an empty name, so such a row reads for example "spelling ()".
    /// </summary>
    private static string SourceName(string? file)
        => file is null ? "" : DictionaryFolders.Describe(DictionaryFolders.SourceOf(file));

    public static async Task<bool> Show(Window owner, System.Action<string> status)
    {
        // These are assigned later, while the panel is built; the local functions capture the
        // variables, so Refresh must not run before they are set.
        ListBox installed = null!, available = null!;
        // The catalogue is read once, and available's rows are built from it in the same order,
        // which lets Selected turn SelectedIndex straight into a package.
        IReadOnlyList<DictionaryPackage> catalogue = DictionaryPackages.Catalogue();
        TextBlock progress = null!;
        bool changed = false;

        void Refresh()
        {
            var rows = new List<string>();
            IReadOnlyList<InstalledLanguage> langs = DictionaryPackages.Installed();
            IReadOnlyList<string> builtIn = Hyphenator.Shipped.Keys.ToList();
            foreach (InstalledLanguage l in langs)
            {
                var got = new List<string>();
                if (l.Spelling) got.Add(L.T("spelling ({0})", SourceName(l.SpellingFile)));
                // A built-in pattern takes precedence: when PatternFor finds one, the row says
                // built in even if the language also has an installed hyphenation file.
                if (Hyphenator.PatternFor(l.Tag) is not null)
                    got.Add(L.T("hyphenation (built in)"));
                else if (l.Hyphenation)
                    got.Add(L.T("hyphenation ({0})", SourceName(l.HyphenationFile)));
                if (l.Thesaurus) got.Add(L.T("thesaurus ({0})", SourceName(l.ThesaurusFile)));
                rows.Add(l.Tag + " — " + string.Join(" · ", got));
            }
            // languages Hyphenator carries but no installed dictionary covers
            // are hyphenated all the same, so say so once.
            List<string> patternsOnly = builtIn.Where(tag => !langs.Any(
                l => string.Equals(Hyphenator.PatternFor(l.Tag), tag, System.StringComparison.OrdinalIgnoreCase))).ToList();
            // A shipped tag counts as patterns-only when no installed language's tag maps to it
            // through PatternFor, compared ignoring case.
            if (patternsOnly.Count > 0)
                rows.Add(L.T("Hyphenation built in, without a dictionary here: {0}", string.Join(", ", patternsOnly)));
            // On Windows the system's own spelling checker's languages are listed too.
            if (System.OperatingSystem.IsWindows())
            {
                IReadOnlyList<string> system = System.Array.Empty<string>();
                // Any exception from the system query leaves the list empty, so the row is simply
                // left out.
                try { system = WindowsSpellChecker.SupportedLanguages(); } catch { }
                if (system.Count > 0) rows.Add(L.T("Windows' own spelling checker: {0}", string.Join(", ", system)));
            }
            installed.ItemsSource = rows;
            available.ItemsSource = catalogue.Select(p =>
            {
                var languages = p.Locales.ToList();
                // With seven locales the first five are shown followed by ", … (7 in all)"; with
                // five or fewer no suffix is added.
                string names = string.Join(", ", languages.Take(5)) + (languages.Count > 5 ? L.T(", … ({0} in all)", languages.Count) : "");
                return $"{p.Language} ({p.Native}) — {names} — {p.What} — {PictureSet.Size(p.Bytes)}"
                    + (DictionaryPackages.IsInstalled(p) ? "  " + L.T("[installed]") : "");
            }).ToList();
        }

        DictionaryPackage? Selected()
        {
            int i = available.SelectedIndex;
            // Nothing selected gives -1, and both that and an out-of-range index yield null.
            return i >= 0 && i < catalogue.Count ? catalogue[i] : null;
        }

        async Task DownloadAndInstall(DictionaryPackage p)
        {
            string url = DictionaryPackages.Url(p);
            System.IO.Directory.CreateDirectory(DictionaryFolders.User);
            // The download lands in a ".part" file in the user folder; it is deleted after a
            // successful install and after any failure.
            string tmp = System.IO.Path.Combine(DictionaryFolders.User, p.File + ".part");
            try
            {
                // The callback may run on the download's thread, hence ShowFromAnyThread; a total
                // of zero or less is treated as unknown, and the catalogue's p.Bytes is shown
                // instead.
                await DictionaryPackages.DownloadAsync(url, tmp, (got, total) => ShowFromAnyThread(progress,
                    L.T("Downloading {0}: {1} of {2}", p.Language, PictureSet.Size(got), PictureSet.Size(total > 0 ? total : p.Bytes))));
                // The catalogue's expected SHA-256 is handed to Install, and the text Install
                // returns becomes the progress line.
                string note = DictionaryPackages.Install(tmp, DictionaryPackages.InstallFolder(p), p.Sha256);
                try { System.IO.File.Delete(tmp); } catch { }
                progress.Text = note;
                // Setting changed makes Show return true once the window closes.
                changed = true;
                Refresh();
                status(L.T("{0} installed.", p.Language));
            }
            catch (System.Exception e)
            {
                try { System.IO.File.Delete(tmp); } catch { }
                // A failure in either the download or the install ends here, and the message
                // points to the manual route through Install from a File….
                progress.Text = L.T("Could not fetch {0}: {1} You can download that file by hand and use Install from a File….", url, e.Message);
            }
        }

        StackPanel panel = Ui.Column();
        panel.Children.Add(new TextBlock { Text = L.T("The languages TorsaLio can check, hyphenate and look up on this computer, and every other language LibreOffice has, one click away. A dictionary in your own folder comes before the shipped one."), TextWrapping = TextWrapping.Wrap, MaxWidth = 600 });
        panel.Children.Add(new TextBlock { Text = L.T("Installed:"), FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        installed = new ListBox { Height = 140, Width = 600 };
        AutomationProperties.SetName(installed, L.T("Installed languages"));
        panel.Children.Add(installed);
        panel.Children.Add(new TextBlock { Text = L.T("Available by one click from dictionaries.torsalio.tech:"), FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        available = new ListBox { Height = 180, Width = 600 };
        AutomationProperties.SetName(available, L.T("Languages available to download"));
        panel.Children.Add(available);
        progress = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 600, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        panel.Children.Add(progress);
        panel.Children.Add(new TextBlock { Text = L.T("Download fetches one file from dictionaries.torsalio.tech when you click; the request names that file and nothing else — nothing about you, your computer or your document — and nothing else is ever sent. Each package carries its own licence and readme texts and is unpacked into your Dictionaries folder: {0}", DictionaryFolders.User),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 600, Opacity = 0.8, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
        // This is the first Refresh, placed after installed, available and progress all exist.
        Refresh();

        // w is declared before the buttons so their handlers can capture it, and it is assigned
        // before the window is shown; that is why the handlers use w!.
        Window? w = null;
        // The download task is discarded with _ so the click returns at once; DownloadAndInstall
        // catches its own exceptions.
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Download and Install"), () => { var p = Selected(); if (p is null) { progress.Text = L.T("Choose a language in the list of those available first."); return; } _ = DownloadAndInstall(p); }, isDefault: true),
            Ui.Button(L.T("Install from a File…"), async () =>
            {
                System.Collections.Generic.IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files = await owner.StorageProvider.OpenFilePickerAsync(
                    new Avalonia.Platform.Storage.FilePickerOpenOptions
                    {
                        Title = L.T("Install a dictionary package"),
                        AllowMultiple = false,
                        FileTypeFilter = new[]
                        {
                            new Avalonia.Platform.Storage.FilePickerFileType(L.T("Dictionary packages")) { Patterns = new[] { "*.zip", "*.oxt" } },
                            new Avalonia.Platform.Storage.FilePickerFileType(L.T("All files")) { Patterns = new[] { "*" } },
                        },
                    });
                // A cancelled picker yields an empty list, and a file without a local path yields
                // null; both end the handler silently.
                string? path = files.FirstOrDefault()?.TryGetLocalPath();
                if (path is null) return;
                try
                {
                    // A file named like a catalogue entry is installed into that package's folder,
                    // the same one a download would use; any other file goes into a user subfolder
                    // named after it, so "x.oxt" lands in User/x.
                    DictionaryPackage? match = catalogue.FirstOrDefault(c => c.File.Equals(System.IO.Path.GetFileName(path), System.StringComparison.OrdinalIgnoreCase));
                    string folder = match is not null ? DictionaryPackages.InstallFolder(match) : System.IO.Path.Combine(DictionaryFolders.User, System.IO.Path.GetFileNameWithoutExtension(path));
                    // Unlike a download, no hash is passed here.
                    progress.Text = DictionaryPackages.Install(path, folder);
                    changed = true;
                    Refresh();
                    status(L.T("Dictionary package installed."));
                }
                catch (System.Exception e) { progress.Text = e.Message; }
            }),
            Ui.Button(L.T("Remove"), async () =>
            {
                DictionaryPackage? p = Selected();
                // Only catalogue packages that IsInstalled reports can be removed, so the
                // built-in, system and patterns-only rows are never offered.
                if (p is null || !DictionaryPackages.IsInstalled(p)) { progress.Text = L.T("Choose a downloaded language in the list of those available first; the shipped and the system's dictionaries cannot be removed here."); return; }
                if (await MessageDialog.Show(w!, L.T("Dictionaries"), L.T("Remove the {0} package from your Dictionaries folder?", p.Language), MessageDialog.Buttons.YesNo) != MessageDialog.Result.Yes) return;
                // changed and the refresh happen only when Remove returns true; a false result
                // leaves the window unchanged.
                try { if (DictionaryPackages.Remove(p)) { changed = true; Refresh(); progress.Text = L.T("{0} removed.", p.Language); } }
                catch (System.Exception e) { progress.Text = e.Message; }
            }),
            Ui.Button(L.T("Close"), () => w!.Close())));
        w = Ui.Dialog(L.T("Dictionaries and Languages"), 640, panel);
        // This awaits until the window closes, so changed holds every change made while it was
        // open.
        await w.ShowDialog(owner);
        return changed;
    }
}
