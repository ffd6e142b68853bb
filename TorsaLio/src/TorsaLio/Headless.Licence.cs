/*
 * Helpers for the headless verbs: a licence gate that returns 0 when publishing is allowed, or
 * prints why not and returns exit code 4; a variant that applies the gate only to publication
 * outputs; and small string and date formatters.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio;

/// <summary>
/// Serves the command-line verbs without the editor's window.
/// </summary>
public static partial class Headless
{
    private struct NativeMessage
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    private static string Trunc(string s, int n)
    {
        // Longer strings are cut to n characters plus an ellipsis, so "abcdef" with n = 3 gives
        // "abc…".
        if (s.Length > n)
        {
            return s[..n] + "…";
        }

        return s;
    }

    private static string Show(string s)
    {
        // Drops carriage returns and escapes newlines and tabs so a value prints on one line.
        return s.Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");
    }

    internal static int RequirePublishingLicence(string verb)
    {
        var pub = TorsaLio.Licensing.LicenseStore.Status(Preferences.Folder, DateOnly.FromDateTime(DateTime.Today), 30, true);
        if (pub.CanPublish)
        {
            return 0;
        }

        Console.Error.WriteLine($"TorsaLio: {verb} is a publishing output and needs a licence. {TorsaLio.UI.AboutInfo.LicenceLine(pub)} " +
                                    "Install one with --license install <file.skyelicense> (or Help > About in the app). " +
                                    "Opening, editing and saving documents stay free.");
        return 4;
    }

    internal static int RequirePublishingLicenceForOutput(string verb, string outputPath)
    {
        // Non-publication outputs pass with 0 without a licence check; others name the lowercased
        // extension, as in "export to .pdf".
        return TorsaLio.Io.FileFormats.IsPublicationOutput(outputPath)
            ? RequirePublishingLicence(verb + " to " + Path.GetExtension(outputPath).ToLowerInvariant())
            : 0;
    }

    internal static string Quote(string s)
    {
        // Backslashes are escaped before quotes, so the backslashes added for quotes are not
        // doubled.
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    internal static DateOnly? ParseDate(string v)
    {
        // Null or empty gives null; any other text not exactly yyyy-MM-dd throws.
        return string.IsNullOrEmpty(v) ? (DateOnly?)null : DateOnly.ParseExact(v, "yyyy-MM-dd");
    }
}
