/*
 * Shows a modal dialog for buying or restoring the unlock, and turns the store's answer into
 * localized wording. Show builds a column with an explanation, a price line filled in after the
 * window opens, a hidden result line, and Unlock, Restore and Close buttons. Both purchase buttons
 * run one local routine that calls the store, passes the result to StorePurchase.Remember, and
 * shows Words for it. The returned task ends when the dialog closes and yields whether the last
 * result was Owned.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Layout;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>
/// The one place the Store's words are said: buying or restoring the unlock for printing and the publishing outputs.
/// </summary>
public static class UnlockDialog
{
    /// <summary>The Unlock button, for a test that presses it by name.</summary>
    public const string UnlockName = "UnlockBuy";
    /// <summary>
    /// Names given to the Restore button and the result line, so a test can find them.
    /// </summary>
    public const string RestoreName = "UnlockRestore";
    public const string SaidName = "UnlockSaid";

    /// <summary>The first thing onto the screen when the sheet opens, for a test to then look at.</summary>
    internal static Action<Window>? Opened;

    /// <summary>The Store's answer said in the Workshop's words.</summary>
    internal static string Words(StoreResult r, string storeName, bool restoring)
    {
        // Nothing reads differently for a restore (no purchase on the account) than for a buy (not
        // completed). Any outcome not listed, such as Failed, shows the store's message, or says
        // the store could not be reached if that message is blank.
        return r.Outcome switch
        {
            StoreOutcome.Owned => L.T("Unlocked. Printing and the publishing outputs are open on this device."),
            StoreOutcome.Nothing => restoring
                ? L.T("{0} has no purchase of the unlock on this account.", storeName)
                : L.T("The purchase was not completed."),
            StoreOutcome.Cancelled => L.T("Nothing was bought."),
            StoreOutcome.Pending => L.T("{0} has your order and will confirm it. The unlock opens when it does; choose Restore Purchases then.", storeName),
            _ => string.IsNullOrWhiteSpace(r.Message)
                ? L.T("{0} could not be reached. Nothing was bought.", storeName)
                : L.T("{0} answered: {1}", storeName, r.Message),
        };
    }

    public static async Task<bool> Show(Window owner, IStorePurchase store, string? what = null)
    {
        // owned is set by the button routine and read after the dialog closes. w is assigned
        // later, so the Close lambda reaches it only once it exists.
        bool owned = false; Window? w = null;
        var col = Ui.Column();
        col.Children.Add(new TextBlock { Text = (what is null ? "" : L.T("{0} is a publishing output.", what) + " ")
            + L.T("Opening, writing and saving are free on this device, for good. Printing and the publishing outputs are unlocked once, by one purchase."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        var price = new TextBlock { Text = L.T("Asking {0} for the price…", store.StoreName), TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Opacity = 0.8 };
        col.Children.Add(price);
        var said = new TextBlock { Name = SaidName, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, IsVisible = false };
        col.Children.Add(said);
        Button? buy = null, restore = null;
        // Both buttons are disabled during the call, so a second press cannot start an overlapping
        // request. A thrown exception becomes a Failed result whose message is shown.
        async Task Buy(bool restoring)
        {
            buy!.IsEnabled = restore!.IsEnabled = false;
            StoreResult r;
            try { r = restoring ? await store.RestoreAsync() : await store.BuyAsync(); }
            catch (Exception ex) { r = new StoreResult(StoreOutcome.Failed, ex.Message); }
            StorePurchase.Remember(r);
            said.Text = Words(r, store.StoreName, restoring); said.IsVisible = true;
            owned = r.Outcome == StoreOutcome.Owned;
            // Once owned, both buttons stay disabled and are hidden. After any other outcome they
            // are enabled again for another try.
            buy.IsEnabled = restore.IsEnabled = !owned;
            if (owned) buy.IsVisible = restore.IsVisible = false;
        }
        buy = Ui.Button(L.T("Unlock"), async () => await Buy(false), isDefault: true);
        buy.Name = UnlockName;
        restore = Ui.Button(L.T("Restore Purchases"), async () => await Buy(true));
        restore.Name = RestoreName;
        col.Children.Add(Ui.Buttons(buy, restore,
            Ui.Button(L.T("Close"), () => w!.Close())));
        w = Ui.Dialog(L.T("Unlock Printing and Publishing"), 500, col);
        // The price is asked for only after the window opens, so the dialog appears at once with
        // the asking line. A null or failed answer says no price was given.
        w.Opened += async (_, _) =>
        {
            string? p = null;
            try { p = await store.PriceAsync(); } catch { /* no price is said; the button still reads */ }
            price.Text = p is null
                ? L.T("{0} did not give a price just now.", store.StoreName)
                : L.T("One purchase, {0}, through {1}. No subscription.", p, store.StoreName);
        };
        // The test hook runs before ShowDialog, so it gets the window before it is shown.
        Opened?.Invoke(w);
        // The await holds until the dialog closes, so owned reflects the last store result.
        await w.ShowDialog(owner);
        return owned;
    }
}
