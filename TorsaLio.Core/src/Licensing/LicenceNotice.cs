using TorsaLio.L10n;

namespace TorsaLio.Licensing;

/// <summary>What the app says about its licence at start (#137). Returned here rather than written
/// in the host so every caller reads one wording, translated through the usual string catalogue.</summary>
public static class LicenceNotice
{
    /// <remarks>The principle (#137): editing, saving and managing documents are always free —
    /// only the generated documents (printing/publishing set) are licence-gated.</remarks>
    public static string? AtStart(LicenseStatus s) => s.State switch
    {
        LicenseState.Trial =>
            L.Tn(s.DaysLeft,
                "Trial: {0} day of use left — Help ▸ About to install a licence",
                "Trial: {0} days of use left — Help ▸ About to install a licence"),
        LicenseState.TrialExpired =>
            L.T("Trial ended: printing and publishing outputs need a licence (Help ▸ About); "
                + "editing and saving stay free"),
        LicenseState.Invalid => s.DaysLeft > 0
            ? L.Tn(s.DaysLeft,
                "Licence file not accepted ({1}); the trial goes on: {0} day of use left — "
                + "Help ▸ About",
                "Licence file not accepted ({1}); the trial goes on: {0} days of use left — "
                + "Help ▸ About",
                s.Error!)
            : L.T("Licence file not accepted ({0}): printing and publishing outputs need a "
                  + "licence (Help ▸ About); editing and saving stay free", s.Error!),
        LicenseState.Expired => L.T(
            "Licence expired {0}: printing and publishing outputs need a renewed licence "
            + "(Help ▸ About); editing and saving stay free",
            s.Payload?.Expires?.ToString("yyyy-MM-dd")!),
        _ => null,
    };
}
