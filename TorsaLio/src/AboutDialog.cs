/*
 * Builds and shows the modal About dialog: a column of texts (heading, licence help, a hidden
 * note, the rest) above a row of licence buttons. Which texts and buttons are visible depends on
 * the store, phone rules and licence state. The copy, unlock, install and paste handlers change
 * the dialog in place, re-reading AboutInfo and resetting visibility, so it stays current without
 * being rebuilt. OpenWebAsync opens a page with the platform's launcher and falls back to a
 * message dialog, and UnlockOffered decides whether the Unlock button appears.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TorsaLio.L10n;
using TorsaLio.Licensing;

namespace TorsaLio.UI;

/// <summary>About TorsaLio: what it is, and what state the licence is in. The dialog offers what is
/// asked for — unlocking through the store on a phone, buying a licence where a shop is offered,
/// copying the key, and installing one from a file or from pasted text.
/// The dialog's parts are named (<see cref="HeadName"/>, <see cref="CopyKeyName"/>, <see cref="UnlockName"/>)
/// so a test can find them; <see cref="Show"/> builds them for real.</summary>
public static class AboutDialog
{
   /// <summary>
   /// These names are set on the controls so a test can find them by name; changing a value breaks
   /// that lookup.
   /// </summary>
   internal const string HeadName = "AboutHead";
   internal const string HelpName = "AboutLicenceHelp";
   internal const string RestName = "AboutRest";
   internal const string CopyKeyName = "AboutCopyKey";
   internal const string UnlockName = "AboutUnlock";

   public static async Task Show(Window owner)
   {
      StackPanel panel = Ui.Column();
      var head = new TextBlock { Name = HeadName, Text = AboutInfo.Head(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 };
      panel.Children.Add(head);
      // When phone rules apply and a store is wired, the help describes the store purchase and
      // adds key entry only if it is offered. Otherwise it describes keys and files, and adds the
      // shop line only when a shop is offered.
      var helpText = new TextBlock
      {
         Name = HelpName,
         Text = StorePurchase.PhoneRules && StorePurchase.Store is { } owned
            ? L.T("Unlock… opens the one-time purchase in {0}; a purchase made before is found again there with Restore Purchases.", owned.StoreName)
              + (StorePurchase.KeyEntryOffered ? " " + L.T("Paste licence… is for a TorsaLio licence key you already have.") : "")
            : L.T("A licence is a key: one long line of letters and digits, shown to you when you buy TorsaLio and sent with the receipt. Copy it, then use Paste licence… below.")
              + " " + L.T("Install licence… is for a licence that came as a file ending .skyelicense.")
              + (LicenceShop.Offered ? " " + L.T("Buy a Licence… opens the page where one is bought, in your browser.") : ""),
         TextWrapping = Avalonia.Media.TextWrapping.Wrap,
         MaxWidth = 520,
         Opacity = 0.8
      };
      var picture = AboutInfo.Licence(null);
      // Help is hidden once the licence is valid, or on a phone whose store already reports the
      // purchase as owned.
      helpText.IsVisible = picture.State != LicenseState.Licensed && !(StorePurchase.PhoneRules && StorePurchase.Owned);
      panel.Children.Add(helpText);
      // This note starts hidden and is filled in later by the copy handler and by
      // ShowInstallResult.
      var note = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8, IsVisible = false };
      panel.Children.Add(note);

      var text = new TextBlock { Name = RestName, Text = AboutInfo.Rest(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 };
      panel.Children.Add(text);

      // The window exists only after Ui.Dialog below, so handlers use w ?? owner and can still run
      // if w is not set.
      Window? w = null;
      var buy = Ui.Button(L.T("Buy a Licence…"), async () => await BuyAsync(owner), isDefault: false);
      // Buy shows only where a shop is offered and the licence is not already valid.
      buy.IsVisible = LicenceShop.Offered && !(AboutInfo.Licence(null).State == LicenseState.Licensed);
      // Declared before its handler so the lambda can capture and change the button's visibility.
      Button? unlock = null;
      var copy = Ui.Button(L.T("Copy Licence Key"), async () =>
      {
         string? key = AboutInfo.CopyableKey();
         if (key == null)
            return;
         // Any clipboard failure, or a top level without a clipboard, leaves copied false. The key
         // is then shown in a text box so it can be copied by hand, and that dialog's result is
         // ignored.
         bool copied = false;
         try
         {
            var clip = TopLevel.GetTopLevel(w ?? owner)?.Clipboard;
            if (clip is not null)
            {
               var data = new Avalonia.Input.DataTransfer();
               data.Add(Avalonia.Input.DataTransferItem.CreateText(key));
               await clip.SetDataAsync(data);
               copied = true;
            }
         }
         catch
         {
            copied = false;
         }
         if (copied)
         {
            note.Text = L.T("Your licence key is copied. On your other computer, phone or tablet, open Help, About TorsaLio and choose Paste licence…");
            note.IsVisible = true;
         }
         else
            await InputDialog.Show(owner, L.T("Copy Licence Key"), L.T("Licence text"), key, boxWidth: OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() ? 300 : 640);
      }, isDefault: false);
      copy.Name = CopyKeyName;
      unlock = Ui.Button(L.T("Unlock…"), async () =>
      {
         if (StorePurchase.Store is not { } store)
            return;
         // After the unlock dialog closes, the heading, rest and buttons are refreshed because the
         // store may now own the purchase.
         await UnlockDialog.Show(w ?? owner, store);
         head.Text = AboutInfo.Head();
         text.Text = AboutInfo.Rest();
         unlock.IsVisible = UnlockOffered();
         // This can only hide the help, never show it again: it stays visible only if it was
         // visible and unlock is still offered.
         helpText.IsVisible = helpText.IsVisible && UnlockOffered();
      }, isDefault: false);
      unlock.Name = UnlockName;
      unlock.IsVisible = UnlockOffered();
      copy.IsVisible = AboutInfo.CopyableKey() != null;
      // Shared by install and paste. A failure shows only the message and changes nothing else; a
      // success refreshes all texts and buttons from the newly installed licence.
      void ShowInstallResult(bool ok, string message)
      {
         note.Text = ok ? L.T("Installed. ") + message : message;
         note.IsVisible = true;
         if (!ok)
            return;
         head.Text = AboutInfo.Head();
         text.Text = AboutInfo.Rest();
         bool valid = AboutInfo.Licence(null).State == LicenseState.Licensed;
         helpText.IsVisible = !valid;
         // &= keeps Buy hidden if it was hidden before; a valid licence hides it too.
         buy.IsVisible &= !valid;
         unlock.IsVisible = UnlockOffered();
         copy.IsVisible = AboutInfo.CopyableKey() != null;
      }
      // "Install licence…" opens a picker for a .skyelicense file; "Paste licence…" takes the text
      // of a licence instead. A store phone without key entry offers neither.
      var install = Ui.Button(L.T("Install licence…"), async () =>
      {
         // Suggesting Downloads is best effort; if the lookup throws, start stays null and the
         // picker uses its own default folder.
         Avalonia.Platform.Storage.IStorageFolder? start = null;
         try
         {
            start = await owner.StorageProvider.TryGetWellKnownFolderAsync(Avalonia.Platform.Storage.WellKnownFolder.Downloads);
         }
         catch
         {
         }
         var files = await owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
         {
            Title = L.T("Install licence — choose your .skyelicense file"),
            AllowMultiple = false,
            SuggestedStartLocation = start,
            FileTypeFilter =
            [
               new Avalonia.Platform.Storage.FilePickerFileType(L.T("TorsaLio licence")) { Patterns = ["*.skyelicense", "*.txt"] },
               new Avalonia.Platform.Storage.FilePickerFileType(L.T("All files")) { Patterns = ["*"] }
            ]
         });
         // A cancelled picker, or a file with no local path, returns with no note shown.
         if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;
         var (ok, message) = AboutInfo.Install(path);
         ShowInstallResult(ok, message);
      }, isDefault: false);
      var paste = Ui.Button(L.T("Paste licence…"), async () =>
      {
         string? pasted = await InputDialog.Show(owner, L.T("Paste licence"), L.T("Licence text"), "", boxWidth: OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() ? 300 : 640);
         // Cancel returns null and OK on a blank box returns whitespace; both install nothing.
         if (string.IsNullOrWhiteSpace(pasted))
            return;
         var (ok, message) = AboutInfo.InstallText(pasted);
         ShowInstallResult(ok, message);
      }, isDefault: false);
      // Close calls w!, which holds because w is assigned before the dialog is shown and a button
      // can be pressed.
      panel.Children.Add(Ui.Buttons([unlock, buy, copy, install, paste, Ui.Button(L.T("Close"), () => w!.Close())]));
      // On a store phone without key entry, neither install nor paste is offered.
      bool storePhoneNoFile = StorePurchase.PhoneRules && !StorePurchase.KeyEntryOffered;
      if (storePhoneNoFile)
         install.IsVisible = paste.IsVisible = false;
      w = Ui.Dialog(L.T("About TorsaLio"), 560, panel);
      await w.ShowDialog(owner);
   }

   /// <summary>Open the page where a licence is bought, in the browser the reader already uses, with a
   /// message to go to rather than nothing when the page cannot be opened.</summary>
   public static Task BuyAsync(Window owner) => OpenWebAsync(owner, "https://shop.example/buy/", L.T("Buy a Licence"),
      L.T("Your browser could not be opened. A licence is bought at {0}", "https://shop.example/buy/"));

   /// <summary>
   /// Opens url and shows whenItCannot in a message dialog if it could not be opened. Android and
   /// iOS use the top level's launcher, and a missing launcher counts as failure. Otherwise, when
   /// SystemOpen.LinuxAsync gives a result, that result decides; when it gives null, the url goes
   /// to the shell. Any exception counts as not opened.
   /// </summary>
   public static async Task OpenWebAsync(Window owner, string url, string title, string whenItCannot)
   {
      bool opened;
      try
      {
         if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
         {
            var launcher = TopLevel.GetTopLevel(owner)?.Launcher;
            opened = launcher is not null && await launcher.LaunchUriAsync(new Uri(url));
         }
         else if (await SystemOpen.LinuxAsync(url) is { } linuxOpened)
            opened = linuxOpened;
         else
         {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            // With shell execution, the call not throwing is the only sign of success; the
            // browser's own outcome is not checked.
            opened = true;
         }
      }
      catch
      {
         opened = false;
      }
      if (!opened)
         await MessageDialog.Show(owner, title, whenItCannot, MessageDialog.Buttons.Ok);
   }

   /// <summary>Unlock is offered where phone rules apply, a store is wired, and the licence in hand
   /// cannot yet be published from what the store owns.</summary>
   internal static bool UnlockOffered()
   {
      // True only with phone rules and a wired store, and only while PhoneUnlock.CanPublish says
      // the current licence cannot yet be published from what the store owns.
      if (!StorePurchase.PhoneRules || StorePurchase.Store is null)
         return false;
      return !PhoneUnlock.CanPublish(AboutInfo.Licence(null), StorePurchase.Owned);
   }
}
