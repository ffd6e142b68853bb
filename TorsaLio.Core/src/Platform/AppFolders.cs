#nullable enable
namespace TorsaLio.Platform;

/// <summary>Where the app's files live, so they can be kept out of the way while the
/// software is being tested: one environment variable points them somewhere else.</summary>
public static class AppFolders
{
    /// <summary>The folder where the settings are kept.</summary>
    public static string Settings
    {
        get
        {
            string? e = Environment.GetEnvironmentVariable("TORSALIO_PREFS");
            return string.IsNullOrEmpty(e) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaLio") : e;
        }
    }
}
