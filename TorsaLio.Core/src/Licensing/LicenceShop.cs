namespace TorsaLio.Licensing;

/// <summary>The destinations every licence-facing surface links to (#147): buying and renewing,
/// the version history, the data statement and the user guides, kept in one place.</summary>
public static class LicenceShop
{
    /// <summary>Buying and renewing.</summary>
    public const string BuyUrl = "https://app-vendor.example/buy/";

    /// <summary>The release history per version, linked beside the renewal date.</summary>
    public const string WhatsNewUrl = "https://app-vendor.example/whats-new/";

    /// <summary>The data and translation-privacy statement (#171–#172).</summary>
    public const string PrivacyUrl = "https://app-vendor.example/privacy/";

    /// <summary>The user guides.</summary>
    public const string GuideUrl = "https://guides.app-vendor.example/";

    /// <summary>Whether this build sells on the web at all (#142): not on Android or iOS.</summary>
    public static bool Offered =>
        !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS();
}
