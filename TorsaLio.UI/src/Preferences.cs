/*
 * Holds the program-wide settings as one object that System.Text.Json reads from and writes to
 * preferences.json in the settings folder. Load supplies a default instance on any failure, and
 * Save swallows its errors. The Effective properties turn blank or unset values into usable ones,
 * and the recent-file helpers keep RecentFiles and LastDirectory in step through Io.RecentFiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaLio.Io;
using TorsaLio.Model;
using TorsaLio.Platform;

namespace TorsaLio;

/// <summary>
/// Program-wide settings: the user's default language, keyboard set,
/// zoom, dark mode and recent files.
/// </summary>
public sealed class Preferences
{
    /// <summary>
    /// Used by RecoveryDelaySeconds only when RecoverySeconds is unset and the autosave interval is
    /// still at its two-minute default.
    /// </summary>
    public const int DefaultRecoverySeconds = 15;

    public string Language { get; set; } = "";
    public string KeyboardSet { get; set; } = "";
    public double Zoom { get; set; } = 1d;
    public string ViewMode { get; set; } = "Continuous";
    public bool SpellCheck { get; set; } = true;
    public bool PunctuationCheck { get; set; } = true;

    public bool DarkMode { get; set; }
    /// <summary>
    /// Null until a theme is chosen; while null, EffectiveTheme derives the theme from DarkMode, so
    /// true gives Dark and false gives Classic.
    /// </summary>
    public string? Theme { get; set; }

    /// <summary>The chosen theme; before there was one, the dark-mode switch
    /// picks between Dark and Classic.</summary>
    public string EffectiveTheme => Theme ?? (DarkMode ? "Dark" : "Classic");

    public bool TrialEndedShown { get; set; }
    public string TrialReminderShownOn { get; set; } = "";
    public string PasteFromOtherPrograms { get; set; } = "merge";

    public bool AutoCaptionTables { get; set; }
    public string AutoCaptionLabel { get; set; } = "";
    public bool AutoCaptionAbove { get; set; } = true;
    public int AutoCaptionFormat { get; set; }
    public bool AutoCaptionChapter { get; set; }
    public int AutoCaptionLevel { get; set; } = 1;
    public int AutoCaptionSeparator { get; set; }

    public bool ShowSplash { get; set; } = true;
    public bool ShowStartWindow { get; set; } = true;
    public bool PastePreview { get; set; } = true;
    public bool AutoCorrect { get; set; } = true;
    public bool ToolbarLabels { get; set; } = true;
    public string FieldShading { get; set; } = "selected";
    public bool ShowFormattingMarks { get; set; }
    public bool ShowBookmarks { get; set; }
    public bool ShowNavigator { get; set; }
    /// <summary>
    /// Evaluated on each construction, so the ruler starts hidden on Android and iOS; a value
    /// stored in the file overrides it after Load.
    /// </summary>
    public bool ShowRuler { get; set; } =
        !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS();

    public int ReadAloudRate { get; set; }
    public string? ReadAloudVoice { get; set; }
    public bool ShowComments { get; set; }

    public string AuthorName { get; set; } = "";
    public string Units { get; set; } = "";

    public int AutosaveMinutes { get; set; } = 2;

    public Dictionary<string, bool> AutoSaveFiles { get; set; } = [];

    public int? RecoverySeconds { get; set; }

    /// <summary>How long after a change the recovery copy is written. An
    /// explicit setting wins; otherwise the autosave interval, with the
    /// untouched default of two minutes meaning the short default delay.</summary>
    [JsonIgnore]
    public int RecoveryDelaySeconds
    {
        get
        {
            // Worked cases: RecoverySeconds of -5 gives 0; unset with AutosaveMinutes of 0 or less
            // gives 0, with 2 gives 15, and with 5 gives 300.
            if (RecoverySeconds is int seconds) return Math.Max(0, seconds);
            if (AutosaveMinutes <= 0) return 0;
            return AutosaveMinutes == 2
                ? DefaultRecoverySeconds
                : AutosaveMinutes * 60;
        }
    }

    public bool BackupOnSave { get; set; }

    public int ExportPicturesPpi { get; set; } = 150;

    /// <summary>The paper size a new document starts on, by name. Blank means
    /// the region's own paper.</summary>
    public string DefaultPaper { get; set; } = "";

    /// <summary>The language a New document starts out in. Blank means the
    /// system's language.</summary>
    public string NewDocumentLanguage { get; set; } = "";

    public string LastDirectory { get; set; } = "";
    public List<string> RecentFiles { get; set; } = [];
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 860;
    /// <summary>
    /// Named entries with a bookmark, kept newest first by AddRecentBookmark; separate from
    /// RecentFiles, which holds paths.
    /// </summary>
    public List<RecentEntry> Recent { get; set; } = [];

    public string EffectiveNewDocumentLanguage
        => !string.IsNullOrWhiteSpace(NewDocumentLanguage)
            ? NewDocumentLanguage.Trim()
            : DocumentInfo.SystemLanguage();

    /// <summary>
    /// When FromAbbrev returns null, the current region's default unit is used.
    /// </summary>
    public LengthUnit EffectiveUnit
        => Length.FromAbbrev(Units)
            ?? Length.DefaultFor(RegionInfo.CurrentRegion);

    public PaperSize EffectivePaper
        => PaperSize.Find(DefaultPaper)
            ?? PaperSize.DefaultFor(RegionInfo.CurrentRegion);

    public string EffectiveAuthor
        => !string.IsNullOrWhiteSpace(AuthorName)
            ? AuthorName.Trim()
            : Environment.UserName;

    public void AddRecentBookmark(string name, string bookmark)
    {
        // An entry counts as the same when its bookmark matches exactly or its name matches
        // ignoring case, so re-adding moves it to the front rather than duplicating it.
        Recent.RemoveAll(r => r.Bookmark == bookmark
            || string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, new RecentEntry
        {
            Name = name,
            Bookmark = bookmark,
            WhenUtc = DateTime.UtcNow,
        });
        // Caps the list at twelve: with thirteen entries after the insert, the oldest, at index
        // 12, is dropped.
        if (Recent.Count > 12)
            Recent.RemoveRange(12, Recent.Count - 12);
    }

    public static string Folder => AppFolders.Settings;

    private static string FilePath => Path.Combine(Folder, "preferences.json");

    public static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // The serializer starts from the parameterless constructor, so any property
                // missing from the file keeps its initializer default.
                var prefs = JsonSerializer.Deserialize<Preferences>(
                    File.ReadAllText(FilePath));
                if (prefs is not null)
                {
                    // A literal null in the JSON would leave the list null; this restores an empty
                    // one before it is passed to Prune.
                    prefs.RecentFiles ??= [];
                    // The pruned list stays in RecentFiles, and the directory Prune returns
                    // replaces LastDirectory.
                    prefs.LastDirectory = Io.RecentFiles.Prune(
                        prefs.RecentFiles, prefs.LastDirectory, Recovery.Folder);
                    return prefs;
                }
            }
        }
        catch { }
        return new Preferences();
    }

    public void Save()
    {
        try
        {
            // Creates the settings folder on first save so the write has somewhere to go.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void AddRecent(string path)
    {
        // If Add returns null, the previous LastDirectory is kept.
        LastDirectory = Io.RecentFiles.Add(RecentFiles, path, Recovery.Folder)
            ?? LastDirectory;
    }

    public sealed class RecentEntry
    {
        public DateTime WhenUtc { get; set; }
        public string Name { get; set; } = "";
        public string Bookmark { get; set; } = "";
    }
}
