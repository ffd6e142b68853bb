namespace TorsaLio.Io;

/// <summary>
/// The recent-files list and the folder the next Open or Save starts in. Copies the recovery
/// keeps are its own business: they never enter the list, and the start folder never points
/// into the recovery folder.
/// </summary>
public static class RecentFiles
{
    /// <summary>How many recent files are kept.</summary>
    public const int Max = 12;

    /// <summary>Puts <paramref name="path"/> first in the list (once, whatever its case) and
    /// returns its folder for the next dialog; a recovery copy changes nothing and gives null.</summary>
    public static string? Add(List<string> list, string path, string recoveryFolder)
    {
        if (string.IsNullOrWhiteSpace(path) || InFolder(path, recoveryFolder)) return null;
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return null; }
        list.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, full);
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        return Path.GetDirectoryName(full);
    }

    /// <summary>Tidies a list read back from the settings: blanks, repeats and recovery copies
    /// go, and it is cut to <see cref="Max"/>. Returns the start folder: the one given when it is
    /// still usable, else the first recent file's, else blank.</summary>
    public static string Prune(List<string> list, string? lastDirectory, string recoveryFolder)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        list.RemoveAll(p => string.IsNullOrWhiteSpace(p) || InFolder(p, recoveryFolder) || !seen.Add(p));
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        if (!string.IsNullOrWhiteSpace(lastDirectory) && !InFolder(lastDirectory, recoveryFolder))
            return lastDirectory;
        return list.Count > 0 ? Path.GetDirectoryName(list[0]) ?? "" : "";
    }

    private static bool InFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var p = Path.GetFullPath(path);
            return string.Equals(p, f, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
