using TorsaLio.Platform;

namespace TorsaLio.Spelling;

/// <summary>
/// The author's own words, one a line in a plain text file in the settings folder, shared by every
/// spell checker. The same reader takes word lists from elsewhere: Word's and Windows' .dic files
/// (UTF-16 with a byte order mark, "#" header lines) and Hunspell word lists (a count first, flags
/// after a slash).
/// </summary>
public static class PersonalDictionary
{
    /// <summary>The file the personal words are kept in.</summary>
    public static string DefaultPath() => Path.Combine(AppFolders.Settings, "personal.dic");

    /// <summary>The words kept at <paramref name="path"/>; none when there is no file yet.</summary>
    public static List<string> Read(string path)
    {
        try { return File.Exists(path) ? WordsOfFile(path) : new List<string>(); }
        catch (IOException) { return new List<string>(); }
        catch (UnauthorizedAccessException) { return new List<string>(); }
    }

    /// <summary>The words of any word list, each once (ignoring case), in the file's order.</summary>
    public static List<string> WordsOfFile(string path)
    {
        var words = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool first = true;
        // The reader honours a byte order mark, so UTF-16 lists from Windows read as well as UTF-8.
        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim().TrimStart('\uFEFF');
            bool wasFirst = first;
            first = false;
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // A Hunspell list opens with its word count.
            if (wasFirst && line.All(char.IsDigit)) continue;
            int slash = line.IndexOf('/');
            if (slash > 0) line = line[..slash];
            if (line.Length > 0 && seen.Add(line)) words.Add(line);
        }
        return words;
    }

    /// <summary>Writes the whole list, each word once, replacing what the file held.</summary>
    public static void Write(string path, IEnumerable<string> words)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = words.Select(w => (w ?? "").Trim()).Where(w => w.Length > 0 && seen.Add(w)).ToList();
        EnsureFolder(path);
        File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>Adds one word at the end of the file, unless it is there already.</summary>
    public static void Append(string path, string word)
    {
        word = (word ?? "").Trim();
        if (word.Length == 0) return;
        if (Read(path).Contains(word, StringComparer.OrdinalIgnoreCase)) return;
        EnsureFolder(path);
        File.AppendAllText(path, word + Environment.NewLine, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Adds to <paramref name="words"/> each found word it lacks (ignoring case); blank entries and
    /// entries holding a space are not words and are left out. Returns how many were added.
    /// </summary>
    public static int Merge(List<string> words, IEnumerable<string> found)
    {
        var have = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (string candidate in found)
        {
            string word = (candidate ?? "").Trim();
            if (word.Length == 0 || word.Any(char.IsWhiteSpace) || !have.Add(word)) continue;
            words.Add(word);
            added++;
        }
        return added;
    }

    /// <summary>
    /// The word lists Windows and Word keep under the roaming application data folder: Windows'
    /// Spelling\&lt;language&gt;\default.dic and Word's UProof and Proof custom dictionaries.
    /// </summary>
    public static IReadOnlyList<string> WindowsWordFiles(string? roamingAppData = null)
    {
        string root = roamingAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var files = new List<string>();
        if (string.IsNullOrEmpty(root)) return files;
        try
        {
            string spelling = Path.Combine(root, "Microsoft", "Spelling");
            if (Directory.Exists(spelling))
                foreach (string language in Directory.GetDirectories(spelling).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string dic = Path.Combine(language, "default.dic");
                    if (File.Exists(dic)) files.Add(dic);
                }
            foreach (string folder in new[] { "UProof", "Proof" })
            {
                string office = Path.Combine(root, "Microsoft", folder);
                if (Directory.Exists(office))
                    files.AddRange(Directory.GetFiles(office, "*.dic").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return files;
    }

    private static void EnsureFolder(string path)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    }
}
