using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TorsaLio.Model;

namespace TorsaLio.Io;

/// <summary>
/// The recovery folder's names and bookkeeping: each open document's copy is
/// "<c>name ~id.recovery.docx</c>" (the id fixed for the document while it is open, so each
/// autosave replaces that document's own copy); a copy is written beside itself as
/// "<c>.writing</c>" and moved into place whole, so a crash mid-write never leaves half a copy
/// under the real name; and a copy a running window still holds is claimed with an
/// "<c>.owner</c>" note naming that process, so only copies nobody holds are offered as waiting.
/// </summary>
public static class RecoveryNames
{
    public const string Suffix = ".recovery.docx";
    private const string Writing = ".writing";
    private const string Owner = ".owner";

    private static readonly ConditionalWeakTable<Document, string> Ids = new();
    private static readonly Regex IdTail = new(@" ~[0-9a-f]{8}$", RegexOptions.CultureInvariant);

    /// <summary>The recovery copy's path for a document: named after <paramref name="name"/> (a
    /// file path or a plain name) or else the document's title.</summary>
    public static string PathFor(string folder, Document doc, string? name)
    {
        string display = string.IsNullOrWhiteSpace(name) ? doc.DisplayTitle() : StemOf(name!);
        foreach (var c in Path.GetInvalidFileNameChars()) display = display.Replace(c, '_');
        display = display.Trim();
        if (display.Length == 0) display = "Untitled";
        var id = Ids.GetValue(doc, _ => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant());
        return Path.Combine(folder, $"{display} ~{id}{Suffix}");
    }

    // "C:\books\Tale.docx" → "Tale"; a plain name keeps any dots that are not an extension.
    private static string StemOf(string name)
    {
        var file = Path.GetFileName(name.TrimEnd('/', '\\'));
        var ext = Path.GetExtension(file);
        return ext.Length is > 1 and <= 6 && ext.Skip(1).All(char.IsLetterOrDigit)
            ? Path.GetFileNameWithoutExtension(file) : file;
    }

    /// <summary>The name a copy stands for: its file name without the recovery suffix and id.</summary>
    public static string DisplayName(string fileName)
    {
        var n = Path.GetFileName(fileName);
        if (n.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) n = n[..^Suffix.Length];
        else if (n.EndsWith(".recovery", StringComparison.OrdinalIgnoreCase)) n = n[..^".recovery".Length];
        return IdTail.Replace(n, "");
    }

    /// <summary>
    /// Write a copy through <paramref name="write"/> (which writes a whole file at the path it is
    /// given) to a ".writing" file, then move it over <paramref name="path"/>. When
    /// <paramref name="abandon"/> says so after the write, the copy is thrown away instead. True
    /// when the copy is in place.
    /// </summary>
    public static bool WriteCopy(string path, Action<string> write, Func<bool>? abandon = null)
    {
        string temp = path + Writing;
        try
        {
            write(temp);
            if (abandon?.Invoke() == true) { File.Delete(temp); return false; }
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            return false;
        }
    }

    /// <summary>Every recovery copy in the folder, newest first. A copy opened where it lies gets
    /// a "~$" lock file beside it that ends in the same suffix; that is no copy.</summary>
    public static IReadOnlyList<FileInfo> Pending(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<FileInfo>();
        return new DirectoryInfo(folder).GetFiles("*" + Suffix)
            .Where(f => f.Name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) && !f.Name.StartsWith("~$", StringComparison.Ordinal))
            .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
    }

    /// <summary>The copies no running window holds, newest first: the work a crash left.</summary>
    public static IReadOnlyList<FileInfo> Waiting(string folder) =>
        Pending(folder).Where(f => !HeldByLiveProcess(f.FullName)).ToList();

    /// <summary>Mark a copy as held by this process.</summary>
    public static void Claim(string path)
    {
        try
        {
            using var me = Process.GetCurrentProcess();
            File.WriteAllText(path + Owner, me.Id.ToString(CultureInfo.InvariantCulture) + "\n"
                + me.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>Let go of a copy this process holds, so it counts as waiting again.</summary>
    public static void Unclaim(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            using var me = Process.GetCurrentProcess();
            if (ReadOwner(path) is (var pid, _) && pid == me.Id) File.Delete(path + Owner);
        }
        catch { }
    }

    /// <summary>Forget who holds a copy (the copy itself is gone or going).</summary>
    public static void DropOwner(string path)
    {
        try { if (File.Exists(path + Owner)) File.Delete(path + Owner); } catch { }
    }

    private static (int Pid, long StartTicks)? ReadOwner(string path)
    {
        try
        {
            if (!File.Exists(path + Owner)) return null;
            var lines = File.ReadAllLines(path + Owner);
            if (lines.Length < 1 || !int.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)) return null;
            long ticks = lines.Length > 1 && long.TryParse(lines[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : 0;
            return (pid, ticks);
        }
        catch { return null; }
    }

    // The recorded process still runs (the start time guards against a reused process id).
    private static bool HeldByLiveProcess(string path)
    {
        if (ReadOwner(path) is not (var pid, var ticks)) return false;
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return false;
            return ticks == 0 || Math.Abs(p.StartTime.ToUniversalTime().Ticks - ticks) < TimeSpan.TicksPerSecond;
        }
        catch { return false; }
    }
}
