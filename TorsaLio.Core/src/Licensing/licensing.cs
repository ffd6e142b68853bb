/*
 * Enumerations of license states and trial reminder levels.
 */
namespace TorsaLio.Licensing;

public enum LicenseState
{
    Missing,
    Trial,
    TrialExpired,
    Licensed,
    Expired,
    Invalid,
}

public enum TrialReminder
{
    None,
    LastDays,
    Ended,
}
