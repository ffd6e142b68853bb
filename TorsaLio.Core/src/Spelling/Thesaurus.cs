using System.Text;

namespace TorsaLio.Spelling;

/// <summary>
/// Reader for the MyThes files a thesaurus package carries, giving
/// synonyms in the package's own language, in full.
/// </summary>
public sealed class Thesaurus
{
    /// <summary>One way the word is used.</summary>
    /// <param name="PartOfSpeech">e.g. "(noun)"; empty when the file gives none.</param>
    /// <param name="Synonyms">Other words with that meaning, in full.</param>
    public sealed record Meaning(string PartOfSpeech, IReadOnlyList<string> Synonyms);

    /// <summary>Path of the .dat that was loaded.</summary>
    public string DataPath { get; }

    /// <summary>Path of the .idx it was read against.</summary>
    public string IndexPath { get; }

    /// <summary>The language tag it was loaded for.</summary>
    public string LanguageTag { get; }

    /// <summary>
    /// The encoding its .idx header declares.
    /// </summary>
    public System.Text.Encoding FileEncoding { get; }

    /// <summary>Number of headwords indexed.</summary>
    public int Entries => _index.Count;

    /// <summary>
    /// Headword to byte offset of its entry in the .dat. Keys compare ordinally (see the
    /// constructor), so case matters, and Lookup has to try a lower-cased second form itself.
    /// </summary>
    private readonly Dictionary<string, long> _index;

    /// <summary>Cached by language tag for the life of the process (<see cref="For"/>).</summary>
    private static readonly Dictionary<string, Thesaurus?> Loaded =
        new(StringComparer.OrdinalIgnoreCase);

    static Thesaurus()
    {
        // Thesaurus packs are mostly Latin-1 or Windows-1252, which
        // .NET keeps behind a provider that only has to be asked for.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch { /* already registered by a host app */ }
    }

    /// <summary>
    /// Throws on an unreadable or missing index. For catches that and reports no thesaurus.
    /// </summary>
    private Thesaurus(string dataPath, string languageTag)
    {
        DataPath = dataPath;
        IndexPath = Path.ChangeExtension(dataPath, ".idx");
        LanguageTag = languageTag;

        // The index is ASCII through the encoding line and may carry
        // its words in the file's own encoding, so read those raw.
        var raw = File.ReadAllBytes(IndexPath);
        int lf = Array.IndexOf(raw, (byte)'\n');
        var head = Encoding.ASCII.GetString(raw, 0, lf < 0 ? raw.Length : lf).Trim().TrimEnd('\r');
        FileEncoding = ResolveEncoding(head);

        _index = new Dictionary<string, long>(StringComparer.Ordinal);
        string text = FileEncoding.GetString(raw, lf + 1, raw.Length - lf - 1);
        int lineNo = 0;
        foreach (var rawLine in text.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            lineNo++;
            // Skip the first line after the encoding.
            if (lineNo == 1) continue;
            // The last bar splits the line, so a headword that itself holds '|' stays whole. A
            // line starting with the bar, which would give an empty headword, is dropped.
            int bar = line.LastIndexOf('|');
            if (bar <= 0) continue;
            if (!long.TryParse(line.AsSpan(bar + 1), out long offset)) continue;
            // For a repeated headword the first offset wins.
            _index.TryAdd(line[..bar], offset);
        }
    }

    /// <summary>Map a MyThes/Hunspell charset declaration to an encoding.</summary>
    public static Encoding ResolveEncoding(string charset)
    {
        string c = charset.Trim().Trim('\uFEFF');
        // An empty declaration counts as UTF-8. This encoder writes no BOM.
        if (c.Length == 0 || c.Equals("UTF-8", StringComparison.OrdinalIgnoreCase)
                          || c.Equals("UTF8", StringComparison.OrdinalIgnoreCase))
            return new UTF8Encoding(false);
        // MyThes files in the wild say ISO8859-1, where .NET wants the hyphen.
        if (c.StartsWith("ISO8859", StringComparison.OrdinalIgnoreCase))
            c = "ISO-8859" + c[7..];
        // "microsoft-cp1252" becomes "windows-1252": the first twelve characters are replaced and
        // the digits are kept.
        if (c.StartsWith("microsoft-cp", StringComparison.OrdinalIgnoreCase))
            c = "windows-" + c[12..];
        // An unknown charset name is read as UTF-8 rather than failing the whole load.
        try { return Encoding.GetEncoding(c); }
        catch { return new UTF8Encoding(false); }
    }

    /// <summary>
    /// Thesaurus for a language, cached when no directories are given.
    /// Null when none is installed or it can't be read.
    /// </summary>
    public static Thesaurus? For(string languageTag, IReadOnlyList<string>? directories = null)
    {
        if (string.IsNullOrWhiteSpace(languageTag)) return null;
        string tag = HunspellSpellChecker.Complete(languageTag.Trim());
        // The search and the load run under the lock, so a tag is only loaded once at a time, and
        // other callers wait meanwhile.
        lock (Loaded)
        {
            // Only default-folder lookups use the cache. A null result is cached too, so a pack
            // installed later is not seen until Forget.
            if (directories == null && Loaded.TryGetValue(tag, out var hit)) return hit;
            Thesaurus? found = null;
            var file = FindFile(tag, directories);
            if (file != null)
                try { found = new Thesaurus(file, tag); }
                catch { found = null; }
            if (directories == null) Loaded[tag] = found;
            return found;
        }
    }

    /// <summary>Forget what was loaded, so new packs are noticed.</summary>
    public static void Forget()
    {
        lock (Loaded) Loaded.Clear();
    }

    /// <summary>Best thesaurus .dat for a tag, exact region preferred.</summary>
    public static string? FindFile(string languageTag,
        IReadOnlyList<string>? directories = null)
    {
        // "pt_BR" gives language "pt" and want "BR". With more parts only the last counts as
        // region, e.g. "RS" in "sr-Latn-RS".
        var parts = languageTag.Replace('_', '-').Split('-');
        string language = parts[0].ToLowerInvariant();
        string? want = parts.Length > 1 ? parts[^1].ToUpperInvariant() : null;

        var found = new List<(int Exact, int Folder, string Name, string File)>();
        var folders = directories ?? DictionaryFolders.All();
        for (int f = 0; f < folders.Count; f++)
        {
            if (!Directory.Exists(folders[f])) continue;
            string[] files;
            try { files = Directory.GetFiles(folders[f], "*.dat"); }
            catch { continue; }
            foreach (var file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (!name.StartsWith("th_", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("thes_", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("th-", StringComparison.OrdinalIgnoreCase))
                    continue;
                string? tag = DictionaryFolders.TagOfFileName(name);
                if (tag == null) continue;
                // The index travels with the data; a .dat without one
                // is unreadable, so loading must skip it rather than
                // crash on it.
                if (!File.Exists(Path.ChangeExtension(file, ".idx"))) continue;
                var p = tag.Split('-');
                if (!p[0].Equals(language, StringComparison.OrdinalIgnoreCase)) continue;
                // Exact needs a region on both sides. A tag without one is never exact and still
                // qualifies on language.
                bool exact = want != null && p.Length > 1
                    && p[^1].Equals(want, StringComparison.OrdinalIgnoreCase);
                found.Add((exact ? 0 : 1, f, name, file));
            }
        }
        // Exact region first, then earlier folders, then name ignoring case, so the same files
        // always give the same choice.
        return found.OrderBy(f => f.Exact).ThenBy(f => f.Folder)
                    .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(f => f.File).FirstOrDefault();
    }

    /// <summary>Tags this device has a thesaurus for.</summary>
    public static IReadOnlyList<string> SupportedLanguages(
        IReadOnlyList<string>? directories = null) =>
        DictionaryPackages.Installed(directories)
            .Where(l => l.Thesaurus).Select(l => l.Tag).ToList();

    /// <summary>
    /// Meanings of a word, each with its synonyms. Empty when the word
    /// has no entry. Matching mirrors the hunspell checker: as typed,
    /// then lower-cased, so "Monday" can still find "monday".
    /// </summary>
    public IReadOnlyList<Meaning> Lookup(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return Array.Empty<Meaning>();
        string w = word.Trim();
        // The exact form is tried first, then the invariant lower case.
        if (!_index.TryGetValue(w, out long offset)
            && !_index.TryGetValue(w.ToLowerInvariant(), out offset))
            return Array.Empty<Meaning>();
        try { return ReadEntry(offset); }
        catch { return Array.Empty<Meaning>(); }
    }

    /// <summary>True when the word has an entry.</summary>
    public bool Has(string word) =>
        !string.IsNullOrWhiteSpace(word)
        && (_index.ContainsKey(word.Trim())
            || _index.ContainsKey(word.Trim().ToLowerInvariant()));

    /// <summary>
    /// The entry starts "word|count", followed by count lines of "part|synonym|synonym…".
    /// </summary>
    private IReadOnlyList<Meaning> ReadEntry(long offset)
    {
        // Start with 8192 bytes and read on until all of the entry's
        // lines are in, so a long entry can't truncate the list.
        using var file = new FileStream(DataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An offset past the end of the .dat, from a mismatched index, gives no meanings.
        if (offset < 0 || offset >= file.Length) return Array.Empty<Meaning>();
        file.Seek(offset, SeekOrigin.Begin);
        byte[] buf = new byte[8192];
        int got = 0, read;
        List<string> lines;
        int n;
        do
        {
            // The buffer doubles only when it is full: 8192, 16384, 32768…
            if (got == buf.Length) Array.Resize(ref buf, buf.Length * 2);
            read = file.Read(buf, got, buf.Length - got);
            got += read;
            lines = FileEncoding.GetString(buf, 0, got).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            if (lines.Count == 0) return Array.Empty<Meaning>();
            int bar = lines[0].LastIndexOf('|');
            // A header without a numeric count ends the read with no meanings.
            if (bar < 0 || !int.TryParse(lines[0].AsSpan(bar + 1), out n)) return Array.Empty<Meaning>();
        } while (lines.Count <= n + 1 && read != 0);

        var meanings = new List<Meaning>();
        // i < lines.Count covers an entry cut short at end of file.
        for (int i = 1; i <= n && i < lines.Count; i++)
        {
            var parts = lines[i].Split('|');
            if (parts.Length == 0) continue;
            string pos = parts[0].Trim();
            // MyThes writes that it doesn't know one as "-"; showing
            // the bare dash every time would be noise.
            if (pos == "-") pos = "";
            var synonyms = parts.Skip(1).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            meanings.Add(new Meaning(pos, synonyms));
        }
        return meanings;
    }
}
