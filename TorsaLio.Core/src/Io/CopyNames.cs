namespace TorsaLio.Io;

using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The names a duplicate gets: never the one it came from, never a taken one.
/// </summary>
/// <remarks>
/// Names are compared without the extension: two formats sharing a stem are
/// one document.
/// </remarks>
public static class CopyNames
{
    /// <summary>
    /// Matches a stem already ending in " (n)", so a copy of "Report (3)" is named "Report (4)",
    /// not "Report (3) (2)".
    /// </summary>
    private static readonly Regex Numbered = new(@"^(.*) \((\d+)\)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A space, a tilde and eight lowercase hex digits at the very end; removed from recovery
    /// display names before they are offered.
    /// </summary>
    private static readonly Regex IdTail = new(@" ~[0-9a-f]{8}$", RegexOptions.CultureInvariant);

    public static string Next(string original)
    {
        var dir = Path.GetDirectoryName(original) ?? "";
        return NumberedIn(dir, Path.GetFileNameWithoutExtension(original));
    }

    private static string NumberedIn(string dir, string stem)
    {
        // An unnumbered stem starts at 2, so a copy of "Report" is "Report (2)".
        var n = 2;
        var number = Numbered.Match(stem);
        if (number.Success)
        {
            stem = number.Groups[1].Value;
            n = int.Parse(number.Groups[2].Value) + 1;
        }
        // The ".*" pattern makes a name taken under any extension. A folder that does not exist
        // takes the first candidate unchecked.
        while (Directory.Exists(dir) && Directory.EnumerateFiles(dir, $"{stem} ({n}).*").Any())
            n++;
        return $"{stem} ({n})";
    }

    /// <summary>True for a path inside the folder, or the folder itself.</summary>
    public static bool IsUnder(string folder, string path)
    {
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(path))
            return false;
        try
        {
            var sep = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Trailing separators are trimmed so "C:\A\" and "C:\A" compare equal.
            var f = Path.GetFullPath(folder).TrimEnd(sep);
            var p = Path.GetFullPath(path).TrimEnd(sep);
            // The separator appended to the folder keeps "C:\AB" from counting as under "C:\A".
            return p.Equals(f, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Where Save As opens: the folder the copy was saved in, then
    /// the folder last used, then Documents — never the recovery folder.</summary>
    public static string? StartFolder(string recoveryFolder, string? copyOf,
                                      string? lastDirectory, string? documents)
    {
        if (copyOf is not null)
        {
            var d = Path.GetDirectoryName(copyOf);
            // A bare file name has no folder, so it falls through to the last-used folder.
            if (d is { Length: > 0 } && !IsUnder(recoveryFolder, d) && Directory.Exists(d))
                return d;
        }
        if (!string.IsNullOrEmpty(lastDirectory)
            && !IsUnder(recoveryFolder, lastDirectory)
            && Directory.Exists(lastDirectory))
            return lastDirectory;
        // Null when none of the three candidates exists.
        return string.IsNullOrEmpty(documents) || !Directory.Exists(documents) ? null : documents;
    }

    /// <summary>The Save As name for a document: a copy saved outside the
    /// recovery folder gets the next numbered name beside it; a recovery copy
    /// keeps its display name (without its id tail) or starts from "Untitled",
    /// numbered when taken in the start folder.</summary>
    public static string SaveAsName(string recoveryFolder, string? copyOf, string? startFolder)
    {
        if (copyOf is not null && !IsUnder(recoveryFolder, copyOf))
            return Next(copyOf); // saved before: the same folder, the next

        var name = copyOf is null ? "" : IdTail.Replace(
            RecoveryNames.DisplayName(Path.GetFileNameWithoutExtension(copyOf!)),
            "");
        if (string.IsNullOrWhiteSpace(name))
            name = "Untitled";
        // The plain name is kept unless a file with that stem and any extension is already in the
        // start folder.
        return startFolder is { } dir && Directory.Exists(dir)
            && Directory.EnumerateFiles(dir, name + ".*").Any()
            ? NumberedIn(dir, name)
            : name;
    }
}
