using System;
using System.Diagnostics;
using System.IO;

namespace TorsaLio.UI;

/// <summary>
/// Optional input trace for debugging "it didn't do what I clicked". Off unless the
/// environment variable TORSALIO_TRACE is set to a file path. It records buttons,
/// positions and the right-click menu — never the text of the document, and no file names.
/// </summary>
public static class InputTrace
{
    private static readonly object Gate = new object();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Open runs once, the first time the class is used. Changing the variable later has no effect,
    /// and the clock counts from that first use.
    /// </summary>
    private static readonly string? PathOrNull = Open();

    private static string? Open()
    {
        // An unset or empty variable is shown as "-".
        static string E(string name) { var v = Environment.GetEnvironmentVariable(name); return v is { Length: > 0 } ? v : "-"; }
        try
        {
            var p = Environment.GetEnvironmentVariable("TORSALIO_TRACE");
            if (string.IsNullOrWhiteSpace(p)) return null;
            // A relative path is fixed against the current directory at this moment.
            p = Path.GetFullPath(p);
            // An existing file is overwritten each run.
            File.WriteAllLines(p, new[]
            {
                "TorsaLio input trace. Buttons, positions and the right-click menu only: no text of the document, no file names.",
                $"program: {AboutInfo.Version}   system: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})",
                $"session: XDG_SESSION_TYPE={E("XDG_SESSION_TYPE")}  XDG_CURRENT_DESKTOP={E("XDG_CURRENT_DESKTOP")}  WAYLAND_DISPLAY={E("WAYLAND_DISPLAY")}  DISPLAY={E("DISPLAY")}",
                "milliseconds  event",
            });
            return p;
        }
        catch { return null; }
    }

    public static bool Enabled => PathOrNull is not null;

    public static void Log(string what)
    {
        if (PathOrNull is null) return;
        try
        {
            // The lock keeps lines from separate threads from interleaving. Write failures are
            // ignored so that tracing never disturbs input.
            lock (Gate)
                File.AppendAllText(PathOrNull, $"{Clock.ElapsedMilliseconds,10}  {what}{Environment.NewLine}");
        }
        catch { }
    }
}
