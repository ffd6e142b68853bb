using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System;
using Avalonia;
using Avalonia.Platform.Storage;
using TorsaLio.L10n;
using TorsaLio.Licensing;
using TorsaLio.Text;

namespace TorsaLio.UI;

/// <summary>
/// The About dialog's words — the version, the build, the copyright, and the line on the
/// licence — as plain functions, so a test reads them without a window. The date the
/// licence is judged against is passed rather than read where a caller gives one.
/// </summary>
public static class AboutInfo
{
    public const string House = "Example Studio — studio.example";
    public const string Copyright = "© 2026 A. N. Author / Example Publishing Co.";

    /// <summary>The seats and devices the licence allows, with the phone editions' note.</summary>
    private static string SeatsLine(int seats, int devices) =>
        ": " + L.Tn(seats, "{0} seat, on up to {1} computers.", "{0} seats, each on up to {1} computers.", devices)
        + " " + L.T("The phone and tablet editions are free with a paid desktop licence.");

    /// <summary>
    /// The version shown. A set value <b>wins</b>, so a test can pin it.
    /// </summary>
    public static string? VersionOverride { get; set; }

    /// <summary>
    /// The version of the programme: the informational version without its "+" suffix,
    /// else the assembly's own number.
    /// </summary>
    public static string Version
    {
        get
        {
            // An empty override does not win; only a non-empty one pins the version.
            if (VersionOverride is { Length: > 0 } pinned) return pinned;
            // Falls back to this library's assembly where there is no entry assembly.
            var asm = Assembly.GetEntryAssembly() ?? typeof(AboutInfo).Assembly;
            var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                   ?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                int plus = informational.IndexOf('+');
                // "1.4.2+abc" gives "1.4.2". A string that starts with '+' or has none is shown
                // whole.
                return plus <= 0 ? informational : informational[..plus];
            }
            var v = asm.GetName().Version;                      // Major.Minor.Build, no 4th part
            return v is null ? "0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// The build: the "Build:" line of VERSION.txt beside the programme, else a phone's
    /// compiled stamp, else the executable's date.
    /// </summary>
    public static string Build
    {
        get
        {
            try
            {
                var file = Path.Combine(AppContext.BaseDirectory, "VERSION.txt");
                if (File.Exists(file))
                {
                    // Only the first line that begins exactly with "Build:" counts. The match is
                    // case-sensitive and allows no leading space.
                    var line = File.ReadLines(file).FirstOrDefault(l => l.StartsWith("Build:", StringComparison.Ordinal));
                    if (line is not null)
                    {
                        // "Build:  X  " gives "X". A "Build:" line with nothing after it gives an
                        // empty stamp, not the fallback.
                        var stamp = line[("Build:".Length)..].Trim();
                        return stamp;
                    }
                }
                // A phone's programme is delivered as a package with no VERSION.txt beside
                // it; its build stamp is compiled in as assembly metadata.
                if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
                {
                    // A missing or unparseable compiled stamp falls through to the plain
                    // development wording.
                    var phoneBuild = PhoneBuildLine(CompiledUtc,
                        OperatingSystem.IsAndroid() ? "android" : "ios");
                    return phoneBuild ?? L.T("development build");
                }

                var exe = Environment.ProcessPath;
                if (exe is not null && File.Exists(exe))
                    return L.T("development build, {0}", File.GetLastWriteTime(exe).ToString("yyyy-MM-dd HH:mm"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Only IO and access errors reach here; other exceptions from the reads propagate.
            return L.T("development build");
        }
    }

    /// <summary>
    /// The UTC build stamp compiled into the assembly, or null when absent.
    /// </summary>
    public static string? CompiledUtc =>
        typeof(AboutInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildStampUtc")?.Value;

    /// <summary>
    /// The phone About line for a UTC build stamp: converted to Central Time, else labelled
    /// plainly as UTC. Null for an unparseable stamp.
    /// </summary>
    public static string? PhoneBuildLine(string? compiledUtc, string platform)
    {
        // The format must match exactly: no seconds, no zone. AdjustToUniversal gives Kind Utc,
        // which ConvertTimeFromUtc requires, since a Local kind would throw.
        if (!DateTime.TryParseExact(compiledUtc, "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var utc))
            return null;
        try
        {
            // Chicago is six hours behind UTC in winter and five in summer: 18:30 UTC in winter
            // shows as "1230 CT". If the zone cannot be found, the catch labels the time as UTC.
            var ct = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("America/Chicago"));
            return ct.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture) + " CT, " + platform;
        }
        catch
        {
            return utc.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture) + " UTC, " + platform;
        }
    }

    /// <summary>
    /// The licence terms, carried as a resource in the assembly.
    /// </summary>
    public static string LicenceTerms => Legal("TorsaLio.Legal.LICENSE.txt");

    /// <summary>
    /// Undoes hard-wrapping in prose: a newline inside a paragraph shows as a space, while a
    /// blank line, a heading, a list item, a table row or an indented (code) line keeps its own
    /// line. Trailing whitespace and carriage returns are taken off first.
    /// </summary>
    public static string Unwrapped(string text)
    {
        // Empty lines, markdown markers (# * - |) and indented lines never join a neighbour.
        static bool OwnLine(string s) =>
            s.Length == 0 || s[0] is '#' or '*' or '-' or '|' || char.IsWhiteSpace(s[0]);

        var output = new StringBuilder();
        var previous = "";
        // Any lone carriage return left at a line's end is removed by TrimEnd below.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            // A prose line longer than 60 characters was wrapped: the next prose line joins it.
            bool join = previous.Length > 60 && !OwnLine(previous) && !OwnLine(line);
            // No separator before the first piece. Leading empty lines add nothing, so they vanish
            // from the output.
            if (output.Length > 0) output.Append(join ? ' ' : '\n');
            output.Append(line);
            previous = line;
        }
        return output.ToString();
    }

    /// <summary>
    /// The packaged copy of THIRD-PARTY-NOTICES.md, verbatim.
    /// </summary>
    public static string ThirdPartyNoticesSource => Legal("TorsaLio.Legal.THIRD-PARTY-NOTICES.md");

    private static string Legal(string name)
    {
        try
        {
            using var stream = typeof(AboutInfo).Assembly.GetManifestResourceStream(name);
            // A missing resource, or any failure while reading, gives empty text, never an
            // exception.
            if (stream is null) return "";
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd().Replace("\r\n", "\n");
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// THIRD-PARTY-NOTICES.md reshaped for the dialog's plain text: the component rows become
    /// one block each ("Component, version", then licence and use), the markdown markup goes.
    /// The words for "Licence" and "Use" are passed in; the components' own words stay as the
    /// notices wrote them.
    /// </summary>
    public static string ThirdPartyNotices(string licenceWord, string useWord)
    {
        var output = new StringBuilder();
        // Unwrapping first joins hard-wrapped prose. Table rows begin with '|', so they stay on
        // their own lines.
        foreach (var line in Unwrapped(ThirdPartyNoticesSource).Split('\n'))
        {
            var row = line.TrimEnd();
            if (row.StartsWith('|'))
            {
                // "| Foo | 1.2 | MIT | Parsing |" becomes Foo, 1.2, MIT, Parsing, with backticks
                // removed.
                var cells = row.Trim('|').Split('|').Select(c => c.Trim().Replace("`", "")).ToArray();
                // Drops the separator and header rows. A row with fewer than four cells is dropped
                // entirely.
                if (cells.Length >= 4 && !cells[0].StartsWith("---", StringComparison.Ordinal) && cells[0] != "Component")
                {
                    output.Append(cells[0]);
                    // An empty version cell leaves out the ", ".
                    if (cells[1].Length > 0) output.Append(", ").Append(cells[1]);
                    output.Append('\n').Append("    ").Append(licenceWord).Append(' ').Append(cells[2]);
                    output.Append('\n').Append("    ")
                        .Append(useWord).Append(' ').Append(string.Join(" | ", cells.Skip(3)))
                        .Append("\n\n");
                }
            }
            else
                output.Append(row.TrimStart('#', ' ').Replace("`", "").Replace("**", "")).Append('\n');
        }
        // Trimming removes the blank lines left after the last component block.
        return output.ToString().Trim();
    }

    /// <summary>
    /// The licence state, read from the same store the launch gate and the commands read.
    /// </summary>
    public static LicenseStatus Licence(DateOnly? today = null) =>
        LicenseStore.Status(Preferences.Folder, today ?? DateOnly.FromDateTime(DateTime.Today), 30, false);

    /// <summary>
    /// The licence line, worded for the edition that is standing. A phone without an
    /// installed licence reports its store purchase instead (<see cref="StorePurchase"/>).
    /// </summary>
    public static string LicenceLine(LicenseStatus s) =>
        StorePurchase.PhoneRules && s.State != LicenseState.Licensed ? PhoneLine(s) : ComputerLine(s);

    private static string PhoneLine(LicenseStatus s)
    {
        var why = s.State switch
        {
            LicenseState.Invalid => L.T("Licence file not accepted: {0}.", s.Error) + " ",
            LicenseState.Expired  => L.T("Licence expired {0}.", s.Payload!.Expires!.Value.ToString("yyyy-MM-dd")) + " ",
            _ => "",
        };
        // Owned is false whenever Store is null, so Store is set on the owned branch.
        return why + (StorePurchase.Owned
            ? L.T("Unlocked by your purchase in {0}: printing and the publishing outputs are open.", StorePurchase.Store!.StoreName)
            : L.T("Opening, writing and saving are free. Printing and the publishing outputs are locked."));
    }

    private static string ComputerLine(LicenseStatus s)
    {
        return s.State switch
        {
            LicenseState.Missing       => L.T("No licence installed."),
            LicenseState.Trial      => TrialLine(s.DaysLeft),
            LicenseState.TrialExpired => TrialEndedLine(),
            LicenseState.Invalid when s.DaysLeft > 0 => L.T("Licence file not accepted: {0}.", s.Error) + " " + TrialLine(s.DaysLeft),
            LicenseState.Invalid when s.TrialOver => L.T("Licence file not accepted: {0}.", s.Error) + " " + TrialEndedLine(),
            LicenseState.Licensed   => (s.Payload!.Serial is { } n && s.Payload!.Expires is null
                ? L.T("Licensed, key number {0} ({1}, perpetual)", n, s.Payload!.Edition) + SeatsLine(s.Payload!.Seats, s.Payload!.Devices)
                  + (s.UpdatesEntitled ? "" : " " + L.T("The updates entitlement has ended."))
                : s.Payload!.Expires is null
                    ? L.T("Licensed to {0} ({1}, perpetual)", s.Payload!.Licensee, s.Payload!.Edition) + SeatsLine(s.Payload!.Seats, s.Payload!.Devices)
                      + (s.UpdatesEntitled ? "" : " " + L.T("The updates entitlement has ended."))
                    : L.T("Licensed to {0} ({1}, until {2})", s.Payload!.Licensee, s.Payload!.Edition, s.Payload!.Expires.Value.ToString("yyyy-MM-dd")) + SeatsLine(s.Payload!.Seats, s.Payload!.Devices)
                      + (s.UpdatesEntitled ? "" : " " + L.T("The updates entitlement has ended."))),
            LicenseState.Expired    => L.T("Licence expired {0}.", s.Payload!.Expires!.Value.ToString("yyyy-MM-dd")),
            _                       => L.T("Licence file not accepted: {0}.", s.Error),
        };
    }

    /// <summary>
    /// L.Tn chooses the singular or plural wording from daysLeft.
    /// </summary>
    private static string TrialLine(int daysLeft) =>
        L.Tn(daysLeft, "Trial — {0} day of use left; editing and saving stay free afterwards.",
            "Trial — {0} days of use left; editing and saving stay free afterwards.");
    private static string TrialEndedLine() => L.T(
        "Trial ended — printing and the publishing outputs need a licence; editing and saving stay free.");

    /// <summary>
    /// The Privacy block: the network posture, and what the app keeps on disk. Shown
    /// in About — it is the plain answer to "does this phone home".
    /// </summary>
    public static string Privacy
    {
        get
        {
            // Decided by the operating system alone. A test that sets PhoneRulesForTest still gets
            // the desktop block.
            if (!OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS())
            {
                return L.T(
                    "Privacy. TorsaLio has no account and no sign-in. It connects to the internet in " +
                    "one case only: when you click Download in Dictionaries and Languages, it fetches " +
                    "the one dictionary file you chose, and the request names that file and nothing " +
                    "else. It never connects to check a licence, to look for updates or to report a " +
                    "problem. Buy a Licence, What's New, Privacy and User Guide open a web page in your " +
                    "own browser; TorsaLio itself sends nothing. Nothing about you, your machine or " +
                    "your writing is collected, counted or sent anywhere. Your licence is checked on " +
                    "this computer against a key built into the program. What TorsaLio keeps outside " +
                    "your own documents lives in the folder shown below: its preferences, your licence " +
                    "file, the trial's day count, recovery copies of unsaved work and your personal " +
                    "dictionary. Beside a document while it is open it keeps two hidden lock files, " +
                    "carrying your name from Preferences and your login, and removes them when " +
                    "the document is closed; a “Backup of” copy, the document as it was opened, is " +
                    "kept beside it once each time it is opened while AutoSave is on for it, " +
                    "and at every save if you switch that on in Preferences; printing writes a " +
                    "temporary PDF for the system's print service.");
            }
            // A build with no store gets the wording that says it never connects.
            return PhonePrivacy(OperatingSystem.IsIOS(), StorePurchase.Store is not null);
        }
    }

    /// <summary>
    /// The phone editions' Privacy block. <paramref name="apple"/> selects the App Store
    /// wording of the purchase clause and <paramref name="store"/> whether the build has a
    /// store purchase at all; a build without one states that it never connects.
    /// </summary>
    public static string PhonePrivacy(bool apple, bool store) =>
        (!store
            ? L.T("Privacy. TorsaLio has no account and no sign-in, and it never connects to the " +
                  "internet: not to check a licence, not to look for updates, not to report a problem. " +
                  "Privacy and User Guide in the Help menu open a web page in your own browser; " +
                  "TorsaLio itself sends nothing.")
            : apple
                ? L.T("Privacy. TorsaLio has no account and no sign-in, and TorsaLio's own code " +
                      "sends nothing off your device. The one purchase is made through the App Store: " +
                      "Apple handles it under Apple's own privacy policy. TorsaLio learns only whether " +
                      "the unlock is owned. Privacy and User Guide in the Help menu open a web page in " +
                      "your own browser; TorsaLio itself sends nothing.")
                : L.T("Privacy. TorsaLio has no account and no sign-in. TorsaLio's own code never " +
                      "connects to the internet, and the app holds no permission to. The one purchase " +
                      "is made through Google Play: Google's purchase component is inside this app, and " +
                      "Google handles the purchase under Google's own privacy policy. TorsaLio learns " +
                      "only whether the unlock is owned. Privacy and User Guide in the Help menu open a " +
                      "web page in your own browser; TorsaLio itself sends nothing.")) + " " +
        L.T("TorsaLio collects, counts and sends nothing about you, your device or your writing. A " +
            "licence key, if you enter one, is checked on this device against a key built into the " +
            "program. What TorsaLio keeps outside your own documents lives in the folder shown " +
            "below: its preferences, your licence file, recovery copies of unsaved work and your " +
            "personal dictionary. Beside a document while it is open it keeps two hidden lock " +
            "files, carrying your name from Preferences and your login, and removes them when " +
            "the document is closed; a “Backup of” copy, the document as it was opened, is " +
            "kept beside it once each time it is opened while AutoSave is on for it, " +
            "and at every save if you switch that on in Preferences; printing writes a " +
            "temporary PDF for the system's print service.");

    /// <summary>
    /// Where this copy reads its licence from: the file last read, else every place the
    /// last search looked and whether a licence was found there.
    /// </summary>
    public static string LicenceFileLine()
    {
        // Also taken off a phone when PhoneRulesForTest is set.
        if (StorePurchase.PhoneRules)
            // A store purchase is this device's own: no licence file to point at.
            return L.T("TorsaLio's own folder on this device: {0}", Preferences.Folder);
        // Reflects the last LicenseStore read, which is why Rest calls Licence() before this.
        var read = LicenseStore.LastReadFrom;
        if (read is not null) return L.T("Licence file: {0}", read);
        var hunted = LicenseStore.LastSearch;
        // Before any search has run, the default path in the preferences folder is shown.
        if (hunted.Count == 0)
            return L.T("Licence file: {0}", Path.Combine(Preferences.Folder, "license.skyelicense"));
        // One indented line per folder searched, each marked found or not there.
        return L.T("Licence file — looked in:") + "\n" + string.Join("\n", hunted.Select(x =>
            "    " + Path.Combine(x.Item1, "license.skyelicense")
            + (x.Item2 ? L.T("  (found)") : L.T("  (not there)"))));
    }

    /// <summary>The credit for the citation styles and locales.</summary>
    public static string CslCredit =>
        L.T("Citation styles and locales: the Citation Style Language project (citationstyles.org), used under CC BY-SA 3.0.");

    /// <summary>The whole About text.</summary>
    public static string Text() => Head() + "\n\n" + Rest();

    /// <summary>The programme's name and version, the build and the licence line.</summary>
    public static string Head() =>
        "TorsaLio " + Version + "\n" + L.T("Build: {0}", Build) + "\n" + LicenceLine(Licence());

    /// <summary>The description, house, copyright, privacy, credits and licence file line.</summary>
    public static string Rest()
    {
        Licence();                                              // the search LicenceFileLine reports
        return string.Concat(
            L.T("A word processor and publishing engine for authors and publishers."),
            $"\n{House}\n{Copyright}\n\n{Privacy}\n\n",
            CslCredit,
            "\n\n",
            LicenceFileLine(),
            OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() ? "\n\n" + TypefacesLine() : "");
    }

    /// <summary>How Word's usual typefaces are drawn on this device.</summary>
    public static string TypefacesLine() =>
        L.T("How Word's usual typefaces are drawn on this device: {0}.", FontFamilies.TwinReport()) + " "
        + L.T("Where one is drawn as another, the two have the same widths, so lines and pages stay as they are on a computer. A PDF made or printed on this device carries the typefaces named here; for Microsoft's own in a print file, export on a computer that has them.");

    /// <summary>
    /// Whether the licence key may be copied: only a key for a single seat.
    /// </summary>
    public static bool KeyMayBeCopied(LicensePayload? licence) =>
        licence is not null && licence.Seats <= 1;

    /// <summary>
    /// The key text, or null. Copying is offered only for a licensed key of at most one seat.
    /// </summary>
    public static string? CopyableKey()
    {
        try
        {
            var status = Licence();
            // Seats of zero also pass KeyMayBeCopied.
            if (status.State != LicenseState.Licensed || !KeyMayBeCopied(status.Payload)) return null;
            var from = LicenseStore.LastReadFrom;
            if (from is null || !File.Exists(from)) return null;
            var block = File.ReadAllText(from).Trim();
            // The file is decoded again as it is now, so a file changed since the status was read
            // must still decode to a single-seat key.
            return block.Length > 0 && LicenseKey.TryDecode(block, out var payload, out _)
                && KeyMayBeCopied(payload) ? block : null;
        }
        catch
        {
            // Any failure means no copy is offered.
            return null;
        }
    }

    /// <summary>Reads the licence file at <paramref name="path"/> and installs it through
    /// <see cref="InstallText"/>. Returns the outcome in words for the reply line.</summary>
    public static (bool ok, string line) Install(string path)
    {
        string block;
        // Only IO and access errors become a reply line; other exceptions propagate.
        try { block = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return (false, L.T("Could not read the file: {0}", e.Message)); }
        return InstallText(block);
    }

    /// <summary>
    /// Files a licence <i>as text</i> — the same text the file reader delivers, for a paste
    /// box. A block that will not decode is refused before anything is written, and the
    /// writer is told why in words.
    /// </summary>
    public static (bool ok, string line) InstallText(string block)
    {
        // A null block is treated as empty, and whitespace-only counts as nothing pasted.
        block = (block ?? "").Trim();
        if (block.Length == 0) return (false, L.T("Nothing was pasted."));
        // The block is refused before writing, so a bad paste never replaces the installed licence
        // file.
        if (!LicenseKey.TryDecode(block, out _, out var reason))
            return (false, L.T("Licence not accepted: {0}.", reason));
        LicenseStore.WriteBlock(Preferences.Folder, block);
        // The reply is the licence line read back after the write, so it shows what now stands.
        return (true, LicenceLine(Licence()));
    }
}
