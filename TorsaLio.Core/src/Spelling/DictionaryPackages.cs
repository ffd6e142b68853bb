using System.Net;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using TorsaLio.L10n;

namespace TorsaLio.Spelling;

/// <summary>
/// The offline dictionary library: the catalogue of national-language
/// dictionaries offered for download, the fetching of one package, its
/// unpacking into the user's dictionary folder, its removal, and the list
/// of what is installed, by language tag.
/// </summary>
/// <remarks>
/// A package is unpacked into the user folder, where the dictionary
/// folders are looked up; it holds no code, only words.
/// The catalogue is read once from an embedded resource and kept.
/// </remarks>
public static class DictionaryPackages
{
    static string _base = "https://dictionaries.example/";
    static string _source = "";
    static string _made = "";
    static IReadOnlyList<DictionaryPackage>? _catalogue;

    /// <summary>The address the catalogue's packages are served from.</summary>
    public static string BaseUrl { get { Catalogue(); return _base; } }
    /// <summary>The statement of the source of the dictionaries, as the catalogue gives it.</summary>
    public static string SourceNote { get { Catalogue(); return _source; } }
    /// <summary>The mark of when the catalogue was made, or "".</summary>
    public static string Made { get { Catalogue(); return _made; } }

    /// <summary>The packages the catalogue offers, read once from the embedded catalogue; empty if it cannot be read.</summary>
    public static IReadOnlyList<DictionaryPackage> Catalogue()
    {
        // A result is kept once made, including the empty list after a failure, so a later call
        // does not retry.
        if (_catalogue != null) return _catalogue;
        try
        {
            using var st = typeof(DictionaryPackages).Assembly.GetManifestResourceStream("Spelling/dictionary-catalogue.json");
            if (st == null) return _catalogue = Array.Empty<DictionaryPackage>();
            using var sr = new StreamReader(st, System.Text.Encoding.UTF8);
            return _catalogue = Parse(sr.ReadToEnd());
        }
        catch { return _catalogue = Array.Empty<DictionaryPackage>(); }
    }

    /// <summary>Reads a catalogue from its JSON text, taking over its base address, source note and mark as well.</summary>
    public static IReadOnlyList<DictionaryPackage> Parse(string json)
    {
        // Besides returning the list, this sets the shared base, source and mark. A missing or
        // non-string "base" keeps the address already held.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var e = doc.RootElement;
        if (e.TryGetProperty("base", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.String)
            _base = b.GetString() ?? _base;
        if (e.TryGetProperty("source", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.String)
            _source = a.GetString() ?? "";
        if (e.TryGetProperty("made", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String)
            _made = m.GetString() ?? "";
        var list = new List<DictionaryPackage>();
        // Without "packages" the list is empty, but the base, source and mark read above have
        // still been taken over.
        if (!e.TryGetProperty("packages", out var arr)) return list;
        foreach (var p in arr.EnumerateArray())
        {
            // A missing or non-integer size becomes 0.
            long bytes = p.TryGetProperty("bytes", out var be) && be.TryGetInt64(out var n) ? n : 0;
            string note = Str(p, "note");
            // An empty note is stored as null, not "".
            list.Add(new DictionaryPackage(Str(p, "id"), Str(p, "language"), Str(p, "native"), Strings(p, "spelling"), Strings(p, "hyphenation"), Strings(p, "thesaurus"), Str(p, "file"), bytes, Str(p, "sha256"), Strings(p, "licences"), Str(p, "version"), note.Length > 0 ? note : null));
        }
        return list;

        static IReadOnlyList<string> Strings(System.Text.Json.JsonElement p, string name) =>
            p.TryGetProperty(name, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Array
                ? e.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : new List<string>();
        static string Str(System.Text.Json.JsonElement p, string name) =>
            p.TryGetProperty(name, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() ?? "" : "";
    }

    /// <summary>The full address of one package, the catalogue's base plus its file name.</summary>
    public static string Url(DictionaryPackage p) => BaseUrl + p.File;

    /// <summary>
    /// Fetches one file to a target path, without cookies and without
    /// automatic decompression; an unsuccessful answer is thrown as an
    /// error. The progress call says how much came and how much was
    /// expected (0 if unknown).
    /// </summary>
    public static async Task DownloadAsync(string url, string target, Action<long, long>? progress = null, CancellationToken ct = default)
    {
        using var handler = new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.None
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
        // No default headers are sent, only what the request itself carries.
        http.DefaultRequestHeaders.Clear();
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Only the headers are awaited here; the body is streamed to disk below rather than
        // buffered in memory.
        using var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException(L.T("The site answered {0} for {1}. Nothing was installed.", (int)resp.StatusCode, url));
        // A response without a length reports 0 as its total, as the progress contract says.
        long total = resp.Content.Headers.ContentLength ?? 0L;
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // An existing file at the target is truncated.
        await using var dst = File.Create(target);
        var buf = new byte[64 * 1024];
        long got = 0L;
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            got += n;
            // Progress is called once per chunk read, with the running count of bytes.
            progress?.Invoke(got, total);
        }
    }

    /// <summary>The folder of a package in the user's dictionary folder, by its identity.</summary>
    public static string InstallFolder(DictionaryPackage p) => Path.Combine(DictionaryFolders.User, p.Id);

    /// <summary>The folder of the package holds a dictionary, hyphenation or thesaurus file.</summary>
    public static bool IsInstalled(DictionaryPackage p) => HoldsLanguageFiles(InstallFolder(p));

    static bool HoldsLanguageFiles(string folder)
    {
        if (!Directory.Exists(folder)) return false;
        // A folder that cannot be listed counts as not installed.
        try { return Directory.EnumerateFiles(folder).Any(f => IsLanguageFile(Path.GetFileName(f))); }
        catch { return false; }
    }

    static bool IsLanguageFile(string name)
    {
        var n = name.ToLowerInvariant();
        // Matching ignores case, so "EN.DIC" counts. A folder holding only other files, such as a
        // readme, does not count as installed.
        return n.EndsWith(".dic") || n.EndsWith(".aff") || n.EndsWith(".dat") || n.EndsWith(".idx");
    }

    /// <summary>The SHA-256 of a file in lower-case hex.</summary>
    public static string Sha256Of(string path)
    {
        using var fs = File.OpenRead(path);
        // The result is 64 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Unpacks a downloaded package into a folder and names what has been
    /// found there. The file is first checked against the expected SHA-256
    /// where one is given. The entries of the zip are only written beneath
    /// that folder (no name steps upwards, none goes rooted), and only if
    /// the zip holds at least one language file; existing files are
    /// overwritten.
    /// </summary>
    public static string Install(string zipPath, string folder, string? expectedSha256 = null)
    {
        if (!File.Exists(zipPath)) throw new InvalidDataException(L.T("There is no file at {0}.", zipPath));
        // The digest is checked before the zip is opened, so a file that fails the check is never
        // read as an archive. With no expected value the check is skipped; the comparison ignores
        // case and surrounding spaces.
        if (!string.IsNullOrWhiteSpace(expectedSha256) && !Sha256Of(zipPath).Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T("The file is not the one the catalogue lists (its SHA-256 differs); nothing was installed."));
        using var zip = ZipFile.OpenRead(zipPath);
        // Trailing separators are cut so that root plus one separator is an exact prefix. Without
        // this, a sibling folder such as "en-GB2" would pass as lying under "en-GB".
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var planned = new List<(ZipArchiveEntry e, string target)>();
        bool languageFiles = false;
        // Every entry is checked and planned before any is written, so one bad entry throws while
        // the folder is still untouched.
        foreach (var e in zip.Entries)
        {
            // Directory entries are skipped; the folders they name are created from the file
            // targets below.
            if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) continue;
            var rel = e.FullName.Replace('\\', '/');
            // This is a textual check on the entry name; the resolved-path check that follows
            // catches anything this one lets through.
            if (rel.StartsWith("/") || rel.Contains("../") || rel.Contains("/..") || rel == ".." || rel.Contains(':') || Path.IsPathRooted(rel))
                throw new InvalidDataException(L.T("The file holds an entry that would be written outside the folder ({0}); nothing was installed.", e.FullName));
            var target = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException(L.T("The file holds an entry that would be written outside the folder ({0}); nothing was installed.", e.FullName));
            // A language file at any depth in the zip counts, matched by its file name alone. It is
            // unpacked into the package folder itself: dictionary folders are read one level below
            // the user folder, so a file in a subfolder of the package would never be found.
            if (IsLanguageFile(Path.GetFileName(rel))) { languageFiles = true; target = Path.Combine(root, Path.GetFileName(target)); }
            planned.Add((e, target));
        }
        if (!languageFiles) throw new InvalidDataException(L.T("The file holds no dictionary, hyphenation file or thesaurus; nothing was installed."));
        Directory.CreateDirectory(root);
        foreach (var (e, target) in planned)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            e.ExtractToFile(target, overwrite: true);
        }
        // Only the package folder is scanned here, so the report leaves out other dictionary
        // folders.
        var found = Installed(new[] { root });
        return L.T("{0} files unpacked into {1}: {2}.", planned.Count, root, Describe(found));
    }

    /// <summary>The installed languages with what each has, for a report.</summary>
    public static string Describe(IEnumerable<InstalledLanguage> langs) =>
        string.Join("; ", langs.Select(l => l.Tag + " (" + string.Join(", ", new[] {
            l.Spelling ? L.T("spelling") : null, l.Hyphenation ? L.T("hyphenation") : null, l.Thesaurus ? L.T("thesaurus") : null
        }.Where(s => s != null)) + ")"));

    /// <summary>
    /// Takes a package away, but only when its folder lies in the user's
    /// own dictionary folder and exists; the folder is deleted with all it holds.
    /// </summary>
    public static bool Remove(DictionaryPackage p)
    {
        var folder = InstallFolder(p);
        // The check is made on a path inside the folder, not on the folder itself. Anything not
        // counted as the user's source is left alone and reported as false.
        if (DictionaryFolders.SourceOf(Path.Combine(folder, "x")) != DictionaryFolders.Source.User) return false;
        if (!Directory.Exists(folder)) return false;
        Directory.Delete(folder, true);
        return true;
    }

    /// <summary>
    /// What is installed in the given folders (by default all dictionary
    /// folders), by language tag: a hunspell spelling dictionary (a .dic with
    /// its .aff beside it), a hyphenation dictionary (a hyph*.dic) and a
    /// thesaurus (a th_*.dat with its .idx beside it); the first file found
    /// for a tag counts.
    /// </summary>
    public static IReadOnlyList<InstalledLanguage> Installed(IReadOnlyList<string>? directories = null)
    {
        // Tags differing only in case share one entry.
        var spelling = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var hyph = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var thes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in directories ?? DictionaryFolders.All())
        {
            if (!Directory.Exists(dir)) continue;
            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { continue; }
            // Sorting makes "first found" fixed within a folder; across folders, one given earlier
            // in the list wins.
            foreach (var f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(f);
                var stem = Path.GetFileNameWithoutExtension(f);
                var ext = Path.GetExtension(f).ToLowerInvariant();
                // This test must come before the plain .dic test, or hyphenation files would be
                // taken as spelling dictionaries.
                if (ext == ".dic" && stem.StartsWith("hyph", StringComparison.OrdinalIgnoreCase))
                {
                    // A hyphenation file whose name yields no tag is ignored.
                    var tag = DictionaryFolders.TagOfFileName(stem);
                    if (tag != null && !hyph.ContainsKey(tag)) hyph[tag] = f;
                    continue;
                }
                if (ext == ".dic")
                {
                    // A .dic without its .aff beside it is not a spelling dictionary.
                    if (!File.Exists(Path.ChangeExtension(f, ".aff"))) continue;
                    var tag = HunspellSpellChecker.TagOfStem(stem);
                    if (!spelling.ContainsKey(tag)) spelling[tag] = f;
                    continue;
                }
                if (ext == ".dat")
                {
                    if (!(stem.StartsWith("th_", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("thes_", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("th-", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // A thesaurus .dat without its .idx beside it is skipped.
                    if (!File.Exists(Path.ChangeExtension(f, ".idx"))) continue;
                    var tag = DictionaryFolders.TagOfFileName(stem);
                    if (tag != null && !thes.ContainsKey(tag)) thes[tag] = f;
                }
            }
        }
        // There is one row per tag, ordered without regard to case, even when only one of the
        // three kinds is present.
        var tags = new SortedSet<string>(spelling.Keys.Concat(hyph.Keys).Concat(thes.Keys), StringComparer.OrdinalIgnoreCase);
        return tags.Select(t => new InstalledLanguage(
            t,
            spelling.GetValueOrDefault(t),
            hyph.GetValueOrDefault(t),
            thes.GetValueOrDefault(t))).ToList();
    }
}

/// <summary>
/// What is installed at a language tag, as the paths of the three files:
/// the hunspell spelling dictionary (.dic, with its .aff beside it), the
/// hyphenation dictionary (a hyph*.dic) and the thesaurus (a th_*.dat with
/// its .idx beside it); null where there is none.
/// </summary>
public sealed record InstalledLanguage(string Tag, string? SpellingFile, string? HyphenationFile, string? ThesaurusFile)
{
    /// <summary>A hunspell .dic with its .aff is installed at this tag.</summary>
    public bool Spelling => SpellingFile != null;
    /// <summary>A hyphenation dictionary is installed at this tag.</summary>
    public bool Hyphenation => HyphenationFile != null;
    /// <summary>A thesaurus is installed at this tag.</summary>
    public bool Thesaurus => ThesaurusFile != null;
}
