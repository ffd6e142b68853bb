namespace TorsaLio.Licensing;

/// <summary>The one-time "Unlock publishing" store purchase on the phone build (#174): it unlocks
/// the printing and publishing outputs when no valid licence does. Saving, print preview and page
/// numbering stay free on every device.</summary>
public static class PhoneUnlock
{
    /// <summary>The purchase's store product id.</summary>
    public const string ProductId = "publishing_unlock";

    /// <summary>Whether the phone may generate documents: a valid licence, or the store unlock is owned.</summary>
    public static bool CanPublish(LicenseStatus licence, bool storeOwned)
        => licence.State == LicenseState.Licensed || storeOwned;
}
