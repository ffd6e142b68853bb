using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TorsaLio.L10n;
using TorsaLio.Platform;

namespace TorsaLio.UI;

/// <summary>
/// The window that gathers everything <see cref="Recovery"/> has set aside
/// and offers, for each piece, what can now be done with it. The wording
/// of this window never says "bak", "lockfile", "never saved" or "fsync".
/// <see cref="Recovery.Discard"/> sends the file to the Recycle Bin wherever
/// one exists.
/// </summary>
public static class RecoveryDialog
{
    /// <summary>Called the moment the window is ready, with the window and its list.</summary>
    internal static Action<Window, ListBox>? Opened;

    public static async Task<Outcome> Show(Window owner)
    {
        ListBox? list = null;
        TextBlock? status = null;
        // Holds the last status line shown, handed back as Outcome.Said; it stays null if nothing
        // was ever said.
        string? said = null;
        Button? saveAll = null, deleteOne = null, deleteAll = null, recover = null;
        Window? w = null;
        string? picked = null;

        // Each item's Tag holds the full path; null when nothing is selected.
        string? Selected() => (list!.SelectedItem as ListBoxItem)?.Tag as string;

        void Say(string text)
        {
            status!.Text = text;
            said = text;
        }

        void Refresh()
        {
            list!.Items.Clear();
            foreach (var piece in Recovery.Waiting())
                list.Items.Add(new ListBoxItem
                {
                    Content = Recovery.DisplayName(piece) + "  —  "
                            + piece.LastWriteTime.ToString("d MMM HH:mm",
                                                           L.Culture),
                    Tag = piece.FullName,
                });
            bool some = list.Items.Count > 0;
            if (some) list.SelectedIndex = 0;
            // With an empty list every action button is disabled, including Recover; only Close
            // remains.
            saveAll!.IsEnabled = deleteOne!.IsEnabled = deleteAll!.IsEnabled
                = recover!.IsEnabled = some;
        }

        async void SaveAll()
        {
            // The files are listed afresh rather than taken from the list, so pieces that have
            // gone since the last refresh are left out.
            var pieces = Recovery.Waiting();
            if (pieces.Count == 0) { Refresh(); return; }

            // Where the files are saved out through the app's own hook,
            // no folder picker is shown.
            var saveTo = App.SaveFilesOut;
            if (saveTo is not null)
            {
                var done = await Recovery.SaveAllThroughAsync(pieces, saveTo);
                // A null result leaves both the status line and the list as they were.
                if (done is null) return;
                Say(done.FailedName is null
                    ? L.Tn(done.Saved, "Saved {0} document. Nothing is waiting now.",
                                        "Saved {0} documents. Nothing is waiting now.")
                    : L.T("“{0}” could not be saved there ({1}). Nothing was taken off this list.",
                          done.FailedName, done.Why ?? ""));
                Refresh();
                return;
            }

            IReadOnlyList<Avalonia.Platform.Storage.IStorageFolder> chosen;
            try
            {
                chosen = await owner.StorageProvider.OpenFolderPickerAsync(
                    new Avalonia.Platform.Storage.FolderPickerOpenOptions
                    {
                        Title = L.T("Save the unsaved work into this folder"),
                        AllowMultiple = false,
                    });
            }
            catch (Exception ex) { Say(L.T("The folder could not be chosen: {0}", ex.Message)); return; }
            // An empty choice means the picker was dismissed; nothing is said.
            if (chosen.Count == 0) return;
            var folder = chosen[0];

            Recovery.SavedOut done2;
            string? local = folder.TryGetLocalPath();
            if (!string.IsNullOrEmpty(local))
                done2 = await Recovery.SaveAllToFolderAsync(pieces, local);
            else
            {
                // A folder that is not a local path: the created files are
                // opened for writing, and opened again for the reading back.
                var made = new Dictionary<string, Avalonia.Platform.Storage.IStorageFile>(
                               StringComparer.Ordinal);
                done2 = await Recovery.SaveAllAsync(
                    pieces,
                    _ => false,
                    async name =>
                    {
                        var f = await folder.CreateFileAsync(name)
                                  ?? throw new IOException(L.T("the folder did not take the file"));
                        // A second creation under the same name replaces the entry, and the
                        // read-back then opens the later file.
                        made[name] = f;
                        return await f.OpenWriteAsync();
                    },
                    async name => await made[name].OpenReadAsync());
            }

            // The message names the local path where there is one, otherwise only the folder's
            // name.
            var back = folder.TryGetLocalPath();
            string where = !string.IsNullOrEmpty(back) ? back! : folder.Name;
            Say(done2.FailedName is null
                ? L.Tn(done2.Saved, "Saved {0} document into {1}. Nothing is waiting now.",
                                     "Saved {0} documents into {1}. Nothing is waiting now.", where)
                : L.T("“{0}” could not be saved there ({1}). Nothing was taken off this list.",
                      done2.FailedName, done2.Why ?? ""));
            Refresh();
        }

        async void DeleteOne()
        {
            var path = Selected();
            if (path is null) return;
            // The name is taken before deleting, while the file is still there to be named.
            string name = DisplayName(path);
            // The user is always asked first, and told whether the file goes
            // to the Recycle Bin or is gone for real.
            int which = await ChoiceDialog.Show(w!, L.T("Delete unsaved work"),
                            L.T("Delete “{0}”? It was never saved anywhere else.", name) + " "
                            + WhatDeletionMeans(),
                            [L.T("Delete"), L.T("Cancel")]);
            // Any answer but the first button leaves the file alone.
            if (which != 0) return;

            // Recycle Bin use is decided by RecycleBin.Available, the same test WhatDeletionMeans
            // uses, so the warning and the deletion agree; keep the two in step.
            var (ok, _, why) = Recovery.Discard(
                path, RecycleBin.Available ? RecycleBin.Send : null);
            Say(ok ? L.T("Deleted “{0}”.", name)
                   : L.T("“{0}” could not be deleted: {1}", name, why ?? ""));
            Refresh();
        }

        async void DeleteAll()
        {
            var pieces = Recovery.Waiting();
            if (pieces.Count == 0) { Refresh(); return; }
            int which = await ChoiceDialog.Show(w!, L.T("Delete unsaved work"),
                            L.Tn(pieces.Count,
                                 "Delete this {0} piece of unsaved work? It was never saved anywhere else.",
                                 "Delete all {0} pieces of unsaved work? None was ever saved anywhere else.") + " "
                            + WhatDeletionMeans(),
                            [L.T("Delete All"), L.T("Cancel")]);
            if (which != 0) return;
            int done = 0;
            string? why = null;
            foreach (var piece in pieces)
            {
                // Here w is the failure reason from Discard, not the window.
                var (ok, _, w) = Recovery.Discard(
                    piece.FullName, RecycleBin.Available ? RecycleBin.Send : null);
                // Only the first failure's reason is kept for the message.
                if (ok) done++; else why ??= w;
            }
            // The success wording is used only when every piece was deleted; with, say, 3 of 4 the
            // other message gives both counts.
            Say(done == pieces.Count
                ? L.Tn(done, "Deleted {0} piece of unsaved work. Nothing is waiting now.",
                              "Deleted {0} pieces of unsaved work. Nothing is waiting now.")
                : L.T("Deleted {0} of {1}; the others could not be deleted: {2}",
                      done, pieces.Count, why ?? ""));
            Refresh();
        }

        // Closes only when a piece is selected; the path comes back as Outcome.Recover.
        void Pick() { picked = Selected(); if (picked is not null) w!.Close(); }

        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock
            {
                Text = L.T("This is the unsaved work TorsaLio kept for you. Recover one to go on with it, save them all into a folder of your own, or delete what you do not want."),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
            });
        list = new ListBox { MaxHeight = 280, MinHeight = 60 };
        AutomationProperties.SetName(list, L.T("Unsaved work"));
        panel.Children.Add(list);
        status = new TextBlock
            { TextWrapping = TextWrapping.Wrap, MaxWidth = 460, MinHeight = 38,
              Foreground = Brushes.Gray };
        saveAll   = Ui.Button(L.T("Save All to a Folder…"), SaveAll);
        deleteOne = Ui.Button(L.T("Delete This One…"), DeleteOne);
        deleteAll = Ui.Button(L.T("Delete All…"), DeleteAll);
        recover   = Ui.Button(L.T("Recover it"), Pick, isDefault: true);
        // The arrangement, not the pixels: a row that wraps around, so that
        // the window never has to be as wide as its longest line of buttons.
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var b in new[] { saveAll, deleteOne, deleteAll })
        { b.Margin = new Thickness(0, 0, 8, 6); row.Children.Add(b); }
        panel.Children.Add(row);
        panel.Children.Add(status);
        panel.Children.Add(Ui.Buttons(recover, Ui.Button(L.T("Close"), () => w!.Close())));

        // Refresh dereferences the list and all four buttons, so it must run after they are all
        // created.
        Refresh();
        // The list on its own is a narrow column of one line each; the
        // page is meant to be read, so the window is given room.
        w = Ui.Dialog(L.T("Recover Unsaved Work"), 520, panel);
        // Runs before the window is shown, so the window and list can be reached while it is open.
        Opened?.Invoke(w!, list);
        await w.ShowDialog(owner);
        return new Outcome(picked, said);
    }

    /// <summary>
    /// Says what deleting means here, which depends on the platform: a
    /// Recycle Bin, where the file can be taken back, or none at all.
    /// </summary>
    internal static string WhatDeletionMeans() =>
        RecycleBin.Available
            ? L.T("It goes to the Recycle Bin, where it can be taken back.")
            : L.T("This cannot be undone.");

    /// <summary>
    /// The name a piece of recovery work is known by in the list and in the
    /// results.
    /// </summary>
    internal static string DisplayName(string path) => Recovery.DisplayName(new FileInfo(path));

    /// <summary>What the window gives back: the one to recover, or what was done.</summary>
    public sealed record Outcome(string? Recover, string? Said);
}
