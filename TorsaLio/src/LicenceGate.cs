using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Licensing;

namespace TorsaLio.UI;

public static class LicenceGate
{
    // Every output asks here first. False means no output happens this time.
    public static async Task<bool> AllowedAsync(Window owner, string what)
    {
        // The phone has no trial; it offers a one-off unlock.
        if (StorePurchase.PhoneRules) return await PhoneAllowedAsync(owner, what);
        // The 30 here and the days named in the messages below are separate values. Changing one
        // does not change the other.
        LicenseStatus status = LicenseStore.Status(Preferences.Folder, System.DateOnly.FromDateTime(System.DateTime.Today), 30, true);
        if (status.CanPublish) return true;

        int days = 30; // used for word only; precision is not the point of the explanation
        // An invalid licence names the verification error. Any state other than Invalid or Expired
        // is reported as an ended trial.
        string explanation = status.State == LicenseState.Invalid
            ? L.T("The installed licence file could not be verified ({0}), and the {1}-day trial has ended.", status.Error, days)
            : status.State == LicenseState.Expired
                ? L.T("The installed licence has expired.")
                : L.T("The {0}-day trial has ended.", days);

        await MessageDialog.Show(owner, L.T("Licence needed"),
            L.T("{0} is a publishing output and needs a licence. {1}\n\nOpening, editing and saving your documents stay free.\nThe next window is where a licence is bought or entered.", what, explanation),
            MessageDialog.Buttons.Ok);
        // False is returned even if a licence is entered in this window, so the output waits for
        // the next attempt.
        await AboutDialog.Show(owner);
        return false;
    }

    private static async Task<bool> PhoneAllowedAsync(Window owner, string what)
    {
        if (PhoneUnlock.CanPublish(AboutInfo.Licence(null), StorePurchase.Owned)) return true;
        IStorePurchase? store = StorePurchase.Store;
        // With a store present, the unlock dialog's answer decides.
        if (store is not null) return await UnlockDialog.Show(owner, store, what);
        await MessageDialog.Show(owner, L.T("Licence needed"),
            L.T("{0} is a publishing output and needs a licence.\n\nOpening, editing and saving your documents stay free.\nThe next window is where a licence is entered.", what),
            MessageDialog.Buttons.Ok);
        await AboutDialog.Show(owner);
        // Checked again after the About window closes, so a licence entered there allows this
        // output at once.
        return PhoneUnlock.CanPublish(AboutInfo.Licence(null), StorePurchase.Owned);
    }

    // The muted trial line over a document that can still be opened and saved; the phone shows none.
    public static TextBlock? TrialLine()
    {
        if (System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS()) return null;
        // No text means no line is shown.
        string? text = TrialReminders.OutputLine(AboutInfo.Licence(null));
        return text is null ? null : new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8 };
    }
}
