using TorsaLio.L10n;

namespace TorsaLio.Licensing;

/// <summary>When to remind a trial user to install the licence they bought (#147), and the
/// wording the corner shows and the countdown band opens with.
///
/// <para>A remind-once rule mutes the one reminder that matters — the last days, when the
/// message "this ends" lands — for someone who saw the friendlier reminder a month earlier.
/// So: at most once per calendar day (a <see cref="DateOnly"/>, like the trial's own counting),
/// and the final days are always announced. The app persists "shown on" and passes it in;
/// this class stays pure.</para>
///
/// <para>Reminders fire while a trial clock is running: Trial, and Invalid with days left.</para></summary>
public enum TrialReminder
{
    /// <summary>
    /// Also the result for Missing, Licensed and Expired, because only a running or just-ended
    /// trial clock triggers anything.
    /// </summary>
    None,
    /// <summary>Few days of use left: the "ends" wording, once every calendar day until it ends.</summary>
    LastDays,
    /// <summary>The trial just ran out: output is now licence-gated and says so. Fires once, on the
    /// first evaluation at no days left.</summary>
    Ended,
}

public static class TrialReminders
{
    /// <summary>"The last days" band (#147: <c>&lt;= 5</c>). A sole constant, so the host's
    /// once-per-day decision and this wording cannot drift apart.</summary>
    public const int LastDays = 5;

    /// <summary>Days of use remaining when the trial is running, or when only a licence file was
    /// rejected with days left (<see cref="LicenseState.Invalid"/> keeps the clock); otherwise 0 —
    /// a sold licence, dated or perpetual, says nothing about a trial count that no longer runs.</summary>
    public static int DaysLeft(LicenseStatus s) =>
        s.State == LicenseState.Trial || (s.State == LicenseState.Invalid && s.DaysLeft > 0)
            ? s.DaysLeft : 0;

    /// <summary>Output is gated by the trial having ended — the deadline passed with no licence, or
    /// the paid file itself did not read. Missing (fresh install) is not over.</summary>
    public static bool Over(LicenseStatus s)
        => s.State == LicenseState.TrialExpired
        || (s.State == LicenseState.Invalid && s.TrialOver);

    public static TrialReminder Due(LicenseStatus s, DateOnly today,
        DateOnly? lastShown, bool endShown)
    {
        // DaysLeft gives 0 for licensed states, so a licence's int.MaxValue never reaches the
        // LastDays test.
        var left = DaysLeft(s);
        // While days remain, Ended is never due, whatever endShown says.
        if (left > 0)
            return left <= LastDays && lastShown != today ? TrialReminder.LastDays : TrialReminder.None;
        // Ended depends only on endShown. It still fires on a day when a LastDays reminder was
        // already shown.
        return Over(s) && !endShown ? TrialReminder.Ended : TrialReminder.None;
    }

    /// <summary>The corner text while a trial clock is running; null when it is not.</summary>
    public static string? StatusText(LicenseStatus s)
    {
        var left = DaysLeft(s);
        return left > 0
            ? L.Tn(left, "Trial: {0} day of use left", "Trial: {0} days of use left")
            : null;
    }

    /// <summary>The output-gate's inline note while a trial clock is running; null when it is not.</summary>
    public static string? OutputLine(LicenseStatus s)
    {
        var left = DaysLeft(s);
        return left > 0
            ? L.Tn(left, "Included in your trial: {0} day of use left",
                  "Included in your trial: {0} days of use left")
            : null;
    }

    /// <summary>The countdown band's opening text; empty for <see cref="TrialReminder.None"/>.
    /// Translators: say "day/days of use left", not "of trial left" (#177).</summary>
    public static string BandText(TrialReminder kind, int daysLeft) => kind switch
    {
        TrialReminder.LastDays => L.Tn(daysLeft,
            "Your trial has {0} day of use left. Afterwards, opening, editing and saving stay free; printing and publishing will need a licence.",
            "Your trial has {0} days of use left. Afterwards, opening, editing and saving stay free; printing and publishing will need a licence."),
        TrialReminder.Ended => L.T(
            "Your trial has ended. Opening, editing and saving stay free; printing and publishing now need a licence."),
        _ => "",
    };
}
