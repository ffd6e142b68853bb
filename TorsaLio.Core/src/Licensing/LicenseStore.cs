using System.Security.Cryptography;

namespace TorsaLio.Licensing;

/// <summary>Where the licence file and the local trial clock live.</summary>
public static class LicenseStore
{
    public const string FileName = "license.skyelicense";
    /// <summary>The extension of licence files.</summary>
    public const string Extension = ".skyelicense";
    public const string TrialFileName = "first-run.txt";
    public const int DefaultTrialDays = 30;

    /// <summary>Fixed per-machine slot, shared across every account (#179): a licence placed here
    /// is read whichever account launches the app.</summary>
    public static string MachineFolder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLio");

    /// <summary>The folders searched for a licence (#179): the given folder, then the machine slot —
    /// just the given folder when it is the machine slot itself.</summary>
    public static IReadOnlyList<string> SearchFolders(string folder)
        => string.Equals(folder, MachineFolder, StringComparison.OrdinalIgnoreCase)
            ? new[] { folder }
            : new[] { folder, MachineFolder };

    /// <summary>The path of the licence file last read, or null when nothing was found.</summary>
    public static string? LastReadFrom { get; private set; }

    public static string? ReadBlock(string folder)
    {
        var blocks = ReadBlocks(SearchFolders(folder));
        // Returns the first folder's readable file whether or not it decodes; StatusIn instead
        // tries each file in turn.
        if (blocks.Count == 0) return null;
        LastReadFrom = blocks[0].Path;
        return blocks[0].Text;
    }

    /// <summary>The folders probed for the last read, each with whether the licence file was there.</summary>
    public static IReadOnlyList<(string Path, bool Found)> LastSearch { get; private set; }
        = Array.Empty<(string, bool)>();

    /// <summary>The licence file of each folder that has a readable one, in folder order — the
    /// caller picks the first that decodes.</summary>
    private static List<(string Path, string Text)> ReadBlocks(IReadOnlyList<string> folders)
    {
        var detail = new List<(string Path, bool Found)>();
        var found = new List<(string Path, string Text)>();
        // Cleared first, so a search that finds nothing leaves no stale path from an earlier read.
        LastReadFrom = null;
        foreach (var f in folders)
        {
            string path;
            bool exists;
            // A folder whose path cannot be combined or probed is recorded as not found and
            // skipped. The rest of the search still runs.
            try { path = Path.Combine(f, FileName); exists = File.Exists(path); }
            catch { detail.Add((f, false)); continue; }
            detail.Add((f, exists));
            if (exists)
                try { found.Add((path, File.ReadAllText(path, System.Text.Encoding.UTF8))); }
                catch { /* unreadable file: keep looking in the next folders */ }
        }
        LastSearch = detail;
        return found;
    }

    public static void WriteBlock(string folder, string block)
    {
        Directory.CreateDirectory(folder);
        // Trimmed and given a line end; TryDecode drops whitespace, so the line end does not
        // affect decoding.
        File.WriteAllText(Path.Combine(folder, FileName), block.Trim() + Environment.NewLine, System.Text.Encoding.UTF8);
    }

    /// <summary>Reads the stored trial start date, creating it with today's date on first run.</summary>
    public static DateOnly TrialStart(string folder, DateOnly today)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, TrialFileName);
        // A missing file or a date that does not parse falls through and is overwritten with
        // today, which restarts the clock.
        if (File.Exists(path) && DateOnly.TryParseExact(File.ReadAllText(path).Trim(), "yyyy-MM-dd", out var d))
            return d;
        File.WriteAllText(path, today.ToString("yyyy-MM-dd"));
        return today;
    }

    /// <summary>Records today as a day of use (once per calendar day; see
    /// <see cref="LicenseKey.EvaluateUse"/>) and returns how many distinct days have been used.</summary>
    public static int RecordUse(string folder, DateOnly today)
    {
        // Read before TrialStart, so on a machine with only a start-date file, that start day is
        // in the set before today is added.
        var days = ReadUseDays(folder);
        TrialStart(folder, today);          // creates the folder and the start-date file when missing
        // The file is rewritten only on the first use of each calendar day. Any date not yet in
        // the set counts, including one earlier than the dates already recorded.
        if (days.Add(today))
            File.WriteAllLines(Path.Combine(folder, UseDaysFileName),
                days.Select(d => d.ToString("yyyy-MM-dd")));
        return days.Count;
    }

    /// <summary>Distinct days of use recorded so far.</summary>
    public static int UseDays(string folder) => ReadUseDays(folder).Count;

    private static SortedSet<DateOnly> ReadUseDays(string folder)
    {
        var days = new SortedSet<DateOnly>();
        var path = Path.Combine(folder, UseDaysFileName);
        if (File.Exists(path))
        {
            // Lines that do not parse as yyyy-MM-dd are skipped, and the set drops duplicates.
            foreach (var line in File.ReadAllLines(path))
                if (DateOnly.TryParseExact(line.Trim(), "yyyy-MM-dd", out var d))
                    days.Add(d);
        }
        else if (TrialStartIfAny(folder) is { } started)
            days.Add(started);              // only a start date stored: that first day counts as used
        return days;
    }

    /// <summary>The stored trial start date, or null if no trial clock was ever started.</summary>
    public static DateOnly? TrialStartIfAny(string folder)
    {
        var path = Path.Combine(folder, TrialFileName);
        return File.Exists(path) && DateOnly.TryParseExact(File.ReadAllText(path).Trim(), "yyyy-MM-dd", out var d)
            ? d : null;
    }
    public const string UseDaysFileName = "use-days.txt";

    /// <summary>Loads and evaluates the licence against the local clock. When no licence decodes,
    /// today is recorded as a day of trial use unless <paramref name="startTrial"/> is false.</summary>
    public static LicenseStatus Status(string folder, DateOnly today, int trialDays, bool startTrial = true)
        => StatusIn(SearchFolders(folder), folder, today, trialDays, startTrial, null);

    internal static LicenseStatus StatusIn(IReadOnlyList<string> folders, string useFolder,
        DateOnly today, int trialDays, bool startTrial, ECDsa? key)
    {
        LicensePayload? payload = null;
        string? error = null;
        string? rejectedFrom = null;
        // Files are tried in SearchFolders order. The first one that decodes wins, even after an
        // earlier file was rejected.
        foreach (var (path, text) in ReadBlocks(folders))
        {
            bool ok = key == null
                ? LicenseKey.TryDecode(text, out var p, out var e)
                : LicenseKey.TryDecode(text, key, out p, out e);
            if (ok)
            {
                payload = p;
                error = null;
                LastReadFrom = path;
                break;
            }
            // When every file is rejected, both the reason and LastReadFrom refer to the first
            // rejected file.
            error ??= e;                                     // hold the first reason
            rejectedFrom ??= path;                           // and the file it came from
        }
        if (payload is null)
            LastReadFrom = rejectedFrom;
        // A decoded licence ends trial accounting; without startTrial the days are read, not counted.
        var used = payload is null ? startTrial ? RecordUse(useFolder, today) : UseDays(useFolder) : 0;
        return LicenseKey.EvaluateUse(payload, error, today, used, trialDays);
    }
}
