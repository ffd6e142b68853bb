namespace TorsaLio.Licensing;

public enum LicenseState
{
    Missing,        // no licence file, trial not started
    Trial,          // no licence file, trial running
    TrialExpired,   // no licence file, trial over
    Licensed,       // valid signed licence; may have exceeded its maintenance window
    Expired,        // valid signed licence, past its expiry date
    Invalid,        // a licence file is present but unusable (bad signature, wrong product, damaged);
                    // whether the trial clock is still running is on DaysLeft/TrialOver, which it keeps
}

/// <summary>Outcome of evaluating the local licence file against today's date.</summary>
public sealed record LicenseStatus(
    LicenseState State,
    LicensePayload? Payload,
    int DaysLeft,            // remaining trial days (Trial/Invalid), or days to expiry (Licensed)
    bool UpdatesEntitled,    // MaintenanceUntil >= today, or no maintenance date
    string? Error)           // why a present licence file was rejected (Invalid only), else null
{
    /// <summary>
    /// Editing is never gated by the state; only CanPublish is.
    /// </summary>
    public bool CanEdit => true;

    /// <summary>On an Invalid status: true when the trial behind the rejected file had already ended.</summary>
    public bool TrialOver { get; init; }

    /// <summary>Whether the full feature set is available (preview, PDF, Word, e-book, ZIP, HTML).
    /// Editing and plain-text/Markdown/RTF are always free. An Invalid file keeps the trial's rights
    /// while trial days remain.</summary>
    public bool CanPublish
        => State is LicenseState.Trial or LicenseState.Licensed
        || (State == LicenseState.Invalid && DaysLeft > 0);   // bad file, trial still counting

    /// <summary>
    /// Only the Licensed and Expired arms read Payload, and Evaluate always sets it for those two
    /// states. A Serial (short form) changes the opening from "licensed to" to "licensed,".
    /// </summary>
    public override string ToString() => State switch
    {
        LicenseState.Licensed
            => (Payload.Serial is null ? $"licensed to " : $"licensed, ")
               + $"{Payload.Holder} ({Payload.Edition}, {Payload.Seats} seat(s)"
               + (Payload.Expires is { } e ? $", until {e:yyyy-MM-dd})" : ", perpetual)")
               + (UpdatesEntitled ? "" : " — updates entitlement ended"),
        LicenseState.Trial => $"trial, {DaysLeft} day(s) left",
        LicenseState.TrialExpired => "trial ended",
        LicenseState.Expired => $"expired {Payload.Expires:yyyy-MM-dd} ({Payload.Holder})",
        LicenseState.Invalid => "invalid licence: " + Error
            + (DaysLeft > 0 ? $"; trial, {DaysLeft} day(s) left" : TrialOver ? "; trial ended" : ""),
        _ => "no licence",
    };
}
