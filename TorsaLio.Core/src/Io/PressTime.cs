namespace TorsaLio.Io;

/// <summary>
/// Local-time stamps with a short zone name.
/// </summary>
/// <remarks>
/// Central time is "CT"; otherwise "UTC" with the offset beside it.
/// </remarks>
public static class PressTime
{
    /// <summary>The current local time.</summary>
    public static DateTime Now() => DateTime.Now;

    public static string Zone()
    {
        var zone = TimeZoneInfo.Local;
        // Both Windows and IANA ids are checked, and the name is "CT" in daylight time too.
        if (zone.Id == "Central Standard Time" || zone.Id == "America/Chicago"
            || zone.Id == "US/Central" || zone.StandardName == "Central Standard Time")
            return "CT";
        // The offset at the present moment, so daylight saving counts: +5:30 gives "UTC+530", and
        // -5:00 gives "UTC-5".
        var offset = zone.GetUtcOffset(DateTime.Now);
        if (offset == TimeSpan.Zero)
            return "UTC";
        return "UTC" + (offset < TimeSpan.Zero ? "-" : "+")
            + (offset.Minutes == 0
                ? Math.Abs(offset.Hours).ToString()
                : $"{Math.Abs(offset.Hours)}{Math.Abs(offset.Minutes):00}");
    }

    /// <summary>The form used in file names.</summary>
    public static string Stamp() => Now().ToString("yyyy-MM-dd_HHmm") + Zone();

    /// <summary>The display form: the same stamp with a space between the
    /// minute and the zone.</summary>
    public static string Display() => Now().ToString("yyyy-MM-dd HH:mm") + " " + Zone();
}
