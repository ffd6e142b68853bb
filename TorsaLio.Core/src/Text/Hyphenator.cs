using System.Text;

namespace TorsaLio.Text;

public sealed class Hyphenator
{
	/// <summary>
	/// Maps a tag to a shipped pattern set, or returns null so For looks in the dictionary folders
	/// instead. "en_AU" gives "en-gb", bare "en" gives "en-us", "nb-NO" gives "nn".
	/// </summary>
	public static string? PatternFor(string languageTag)
	{
		if (string.IsNullOrWhiteSpace(languageTag))
			return null;
		var parts = languageTag.Trim().Replace('_', '-').Split('-');
		var language = parts[0].ToLowerInvariant();
		var region = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
		return language switch
		{
			"en" => region switch { "GB" or "AU" or "NZ" or "IE" or "ZA" or "IN" or "SG" => "en-gb", _ => "en-us" },
			"de" => "de-1996",
			"nb" or "no" or "nn" => "nn",
			"el" => "el-monoton",
			_ => Shipped.ContainsKey(language) ? language : null,
		};
	}

	public static Hyphenator? For(string languageTag)
	{
		// A tag with a shipped name never falls back to the folders, even when its resource fails
		// to load.
		return PatternFor(languageTag) is { } name
			? Embedded(name)
			: FromFolders(languageTag);
	}

	static readonly Dictionary<string, Hyphenator?> Loaded = new();
	static Hyphenator? Embedded(string name)
	{
		lock (Loaded)
		{
			// Failures are cached as null too, so a missing resource is looked up once per name.
			if (Loaded.TryGetValue(name, out var cached))
				return cached;
			try
			{
				var assembly = typeof(Hyphenator).Assembly;
				using var patterns = assembly.GetManifestResourceStream($"Hyphenation/hyph-{name}.pat.txt");
				if (patterns is null) { Loaded[name] = null; return null; }
				using var exceptions = assembly.GetManifestResourceStream($"Hyphenation/hyph-{name}.hyp.txt");
				using var observed = assembly.GetManifestResourceStream($"Hyphenation/hyph-{name}.word.hyp.txt");
				// Margins are the fewest letters kept before and after a break; a name missing
				// from Shipped gets (2, 2).
				var (left, right) = Shipped.TryGetValue(name, out var margins) ? margins : (2, 2);
				// The constructor reads every reader to the end, so the streams may be disposed
				// when this block exits.
				Loaded[name] = new Hyphenator(name, new StreamReader(patterns), exceptions is null ? null : new StreamReader(exceptions), left, right, observed is null ? null : new StreamReader(observed));
			}
			catch { Loaded[name] = null; }
			return Loaded[name];
		}
	}

	/// <summary>
	/// Keys are resource names. Only bare language codes reach PatternFor's default arm; the other
	/// keys need a switch arm of their own.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, (int Left, int Right)> Shipped = new Dictionary<string, (int, int)>
	{
		["en-us"] = (2, 3), ["en-gb"] = (2, 3), ["de-1996"] = (2, 2), ["fr"] = (2, 2), ["es"] = (2, 2), ["it"] = (2, 2), ["nl"] = (2, 2), ["pt"] = (2, 3), ["sv"] = (1, 2), ["da"] = (2, 2), ["nn"] = (2, 2), ["fi"] = (2, 2), ["pl"] = (2, 2), ["sk"] = (2, 3), ["hu"] = (2, 2), ["ru"] = (2, 2), ["uk"] = (2, 2), ["ca"] = (2, 2), ["gl"] = (2, 2), ["eu"] = (2, 2), ["hr"] = (2, 2), ["sl"] = (2, 2), ["et"] = (2, 3), ["lt"] = (2, 2), ["is"] = (2, 2), ["cy"] = (2, 3), ["tr"] = (2, 2), ["la"] = (2, 2), ["af"] = (1, 1), ["el-monoton"] = (1, 1),
	};

	/// <summary>Patterns from a <c>hyph*.dic</c> file in the dictionary folders, for a language that is not shipped. Cached per tag; pass directories to bypass the cache.</summary>
	static readonly Dictionary<string, Hyphenator?> LoadedFiles = new(StringComparer.OrdinalIgnoreCase);
	public static Hyphenator? FromFolders(string languageTag, IReadOnlyList<string>? directories = null)
	{
		if (string.IsNullOrWhiteSpace(languageTag))
			return null;
		var wanted = languageTag.Trim().Replace('_', '-');
		lock (LoadedFiles)
		{
			// Explicit folders neither read nor fill the cache, so a lookup in other folders
			// cannot shadow the default result.
			if (directories is null && LoadedFiles.TryGetValue(wanted, out var cached))
				return cached;
			Hyphenator? loaded = null;
			if (FileFor(wanted, directories) is { } path)
				try { loaded = FromLibhyphenFile(path); } catch { loaded = null; }
			if (directories is null) LoadedFiles[wanted] = loaded;
			return loaded;
		}
	}

	/// <summary>
	/// Clears only the folder cache; embedded sets stay loaded.
	/// </summary>
	public static void ForgetFiles() { lock (LoadedFiles) LoadedFiles.Clear(); }

	/// <summary>The hyph file that serves a tag: one with the asked script, else the asked region, else the bare language, else another region; earlier folders win ties.</summary>
	public static string? FileFor(string languageTag, IReadOnlyList<string>? directories = null)
	{
		if (string.IsNullOrWhiteSpace(languageTag))
			return null;
		var wanted = languageTag.Trim().Replace('_', '-').Split('-');
		var language = wanted[0].ToLowerInvariant();
		// Four-letter subtags are scripts and two-letter ones regions, so "sr-Latn-RS" asks for
		// script "Latn" and region "RS".
		var asked = wanted.Skip(1).FirstOrDefault(p => p.Length == 4);
		var region = wanted.Skip(1).FirstOrDefault(p => p.Length == 2);
		var found = new List<(int Rank, int Folder, string Name, string Path)>();
		var folders = directories ?? Spelling.DictionaryFolders.All();
		for (var f = 0; f < folders.Count; f++)
		{
			if (!Directory.Exists(folders[f])) continue;
			string[] files;
			try { files = Directory.GetFiles(folders[f], "hyph*.dic"); } catch { continue; }
			foreach (var path in files)
			{
				var fileName = Path.GetFileNameWithoutExtension(path);
				var tag = Spelling.DictionaryFolders.TagOfFileName(fileName);
				if (tag is null) continue;
				var part = tag.Split('-');
				if (!part[0].Equals(language, StringComparison.OrdinalIgnoreCase)) continue;
				var otherScript = part.Skip(1).FirstOrDefault(p => p.Length == 4);
				var otherRegion = part.Skip(1).FirstOrDefault(p => p.Length == 2);
				// Lower rank wins. With a script asked, regions are ignored: same script 0, none
				// 2, another 4. Without one, any script 4, same region 1, none 2, another 3, so
				// "de-CH" prefers de_CH, then de, then de_DE.
				var rank = asked is not null
					? (otherScript is not null && otherScript.Equals(asked, StringComparison.OrdinalIgnoreCase) ? 0 : otherScript is null ? 2 : 4)
					: otherScript is not null ? 4
					: region is not null && otherRegion is not null && otherRegion.Equals(region, StringComparison.OrdinalIgnoreCase) ? 1
					: otherRegion is null ? 2 : 3;
				found.Add((rank, f, fileName, path));
			}
		}
		// Ties go to the earlier folder, then to the name compared ordinally without case, so the
		// pick is stable.
		return found.OrderBy(f => f.Rank).ThenBy(f => f.Folder).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => f.Path).FirstOrDefault();
	}

	/// <summary>The pattern file a tag hyphenates from: <c>en-gb</c>, a shipped <c>hyph-*.pat.txt</c>, or a dictionary folder's <c>hyph&lt;tag&gt;.dic</c>.</summary>
	public static string? NameFor(string languageTag)
	{
		if (PatternFor(languageTag) is { } name)
			return name;
		return languageTag?.Length > 0 && FileFor(languageTag) is { } file ? Path.GetFileNameWithoutExtension(file) : null;
	}

	/// <summary>Which hyphenation the editor offers: every shipped set, plus, once per language, the tag of a hyph file found in the dictionary folders.</summary>
	public static IReadOnlyList<string> Languages(IReadOnlyList<string>? directories = null)
	{
		var result = new List<string>(Shipped.Keys);
		// Languages that PatternFor already sends to a shipped set count as covered, so no folder
		// package is offered for them. Later packages of a language already added are skipped too.
		var covered = new HashSet<string>(Shipped.Keys.Select(k => k.Split('-')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase) { "nb", "no", "el", "de" };
		foreach (var language in Spelling.DictionaryPackages.Installed(directories).Where(l => l.Hyphenation))
			if (covered.Add(language.Tag.Split('-')[0]))
				result.Add(language.Tag);
		return result;
	}

	public string? FilePath { get; private init; }
	public int SkippedPatterns { get; private init; }

	/// <summary>True when this file splits compounds: its clusters get an inner pattern pass.</summary>
	public bool TwoLevel => _next is not null;

	/// <summary>Reads a TeX pattern file belonging to a Hyphen dictionary: the pattern chain, or — when the file holds NEXTLEVEL patterns — the level-1 chain joined to a level-2 chain. Patterns with non-standard hyphenation (those holding a <c>/</c>) are left out and counted in <see cref="SkippedPatterns"/>.</summary>
	public static Hyphenator? FromLibhyphenFile(string path)
	{
		int Num(string line)
		{
			var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			return parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 0;
		}
		var bytes = File.ReadAllBytes(path);
		// The first line names the encoding and is read as ASCII. A file without a newline is all
		// header and yields no patterns.
		var nl = Array.IndexOf(bytes, (byte)'\n');
		if (nl < 0) nl = bytes.Length;
		var encName = Encoding.ASCII.GetString(bytes, 0, nl).Trim().TrimEnd('\r');
		var enc = Spelling.Thesaurus.ResolveEncoding(encName);
		var rest = Math.Min(nl + 1, bytes.Length);
		var text = enc.GetString(bytes, rest, bytes.Length - rest);
		var first = new List<string>(); var second = new List<string>();
		var current = first;
		int l1 = 0, r1 = 0, l2 = 0, r2 = 0, skipped = 0;
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			if (line.Length == 0 || line[0] == '%' || line[0] == '#') continue;
			// Directives are matched before the '/' and pattern arms, so they never become
			// patterns. Num gives 0 when the value is missing, and 0 means the default below.
			if (line.StartsWith("LEFTHYPHENMIN", StringComparison.Ordinal)) l1 = Num(line);
			else if (line.StartsWith("RIGHTHYPHENMIN", StringComparison.Ordinal)) r1 = Num(line);
			else if (line.StartsWith("COMPOUNDLEFTHYPHENMIN", StringComparison.Ordinal)) l2 = Num(line);
			else if (line.StartsWith("COMPOUNDRIGHTHYPHENMIN", StringComparison.Ordinal)) r2 = Num(line);
			else if (line.StartsWith("NEXTLEVEL", StringComparison.Ordinal)) current = second;
			else if (line.Contains('/')) skipped++;
			else
			{
				// `^^ab` denotes the byte 0xAB in the file's encoding.
				if (line.Contains("^^")) line = Unescape(line, enc);
				current.Add(line);
			}
		}
		var name = Path.GetFileNameWithoutExtension(path);
		var (left, right) = (l1 > 0 ? l1 : 2, r1 > 0 ? r1 : 2);
		if (second.Count == 0)
			return new Hyphenator(name, new StringReader(string.Join('\n', first)), null, left, right, null) { FilePath = path, SkippedPatterns = skipped };
		// The inner set keeps the file's plain margins; the compound margins govern the outer pass
		// in Compute.
		var compound = new Hyphenator(name + "/2", new StringReader(string.Join('\n', second)), null, left, right, null);
		return new Hyphenator(name, new StringReader(string.Join('\n', first)), null, left, right, null)
		{
			FilePath = path,
			SkippedPatterns = skipped,
			_compoundLeft = l2 > 0 ? l2 : left,
			_compoundRight = r2 > 0 ? r2 : right,
			_next = compound,
		};
	}

	/// <summary>
	/// "^^" counts only with two hex digits after it, and each pair is decoded on its own, e.g.
	/// "^^e9" gives "é" in ISO-8859-1. Other text passes through unchanged.
	/// </summary>
	static string Unescape(string line, Encoding enc)
	{
		var sb = new StringBuilder();
		for (var i = 0; i < line.Length; i++)
			if (i + 3 < line.Length && line[i] == '^' && line[i + 1] == '^' && Uri.IsHexDigit(line[i + 2]) && Uri.IsHexDigit(line[i + 3]))
				{ sb.Append(enc.GetString(new[] { Convert.ToByte(line.Substring(i + 2, 2), 16) })); i += 3; }
			else
				sb.Append(line[i]);
		return sb.ToString();
	}

	private int _compoundLeft = 2, _compoundRight = 2;
	/// <summary>A second pass, run over the segments between the breaks this one made: how a Hyphen dictionary's NEXTLEVEL patterns split a compound once its clusters are in place. Null for a plain pattern set.</summary>
	private Hyphenator? _next;

	public string Name { get; }
	public int LeftMin { get; }
	public int RightMin { get; }
	readonly Dictionary<string, byte[]> _patterns = new(StringComparer.Ordinal);
	readonly Dictionary<string, int[]> _exceptions = new(StringComparer.Ordinal);
	readonly Dictionary<string, int[]> _cache = new(StringComparer.Ordinal);
	int _longest = 1;

	/// <param name="observed">Optional file of words hyphenated by hand (hyph-*.word.hyp.txt): their prefixes override the patterns.</param>
	public Hyphenator(string name, TextReader patterns, TextReader? exceptions, int leftMin, int rightMin, TextReader? observed = null)
	{
		Name = name;
		// At least one letter always stays on each side of a break.
		LeftMin = Math.Max(1, leftMin);
		RightMin = Math.Max(1, rightMin);
		string? line;
		while ((line = patterns.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0 || line[0] == '%' || line[0] == '#')
				continue;
			AddPattern(line);
		}
		// Observed words are read after exceptions, so for the same word they replace them. A line
		// such as "ta-ble" stores "table" with point 2.
		foreach (var source in new[] { exceptions, observed })
		{
		if (source is null) continue;
		while ((line = source.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0 || line[0] == '%' || line[0] == '#')
				continue;
			var word = line.Replace("-", "");
			var points = new List<int>();
			var n = 0;
			foreach (var ch in line)
			{
				if (ch == '-') points.Add(n);
				else n++;
			}
			_exceptions[word.ToLowerInvariant()] = points.ToArray();
		}
		}
	}

	/// <summary>
	/// A digit sets the gap before the next letter, and a trailing digit the gap after the last
	/// one: "a1b" stores "ab" with levels [0, 1, 0]. A repeated key replaces the earlier levels.
	/// </summary>
	void AddPattern(string p)
	{
		var letters = new StringBuilder();
		var levels = new List<byte>();
		byte pending = 0;
		foreach (var c in p)
		{
			if (c is >= '0' and <= '9')
				pending = (byte)(c - '0');
			else
			{
				levels.Add(pending);
				pending = 0;
				letters.Append(c);
			}
		}
		levels.Add(pending);
		var key = letters.ToString();
		if (key.Length == 0)
			return;
		_patterns[key] = levels.ToArray();
		// _longest bounds the substring lengths Liang looks up.
		if (key.Length > _longest)
			_longest = key.Length;
	}

	/// <summary>Break positions: indices within the word where a hyphen may go (after that many characters).</summary>
	public IReadOnlyList<int> Points(string word)
	{
		// Existing soft hyphens are the author's break points outright.
		if (word.IndexOf('\u00AD') >= 0)
		{
			var points = new List<int>();
			// Points count positions in the word as given, soft hyphens included, and skip a soft
			// hyphen at either end. Such words bypass the cache.
			for (var i = 0; i < word.Length; i++)
				if (word[i] == '\u00AD' && i > 0 && i + 1 < word.Length)
					points.Add(i + 1);
			return points;
		}
		var lower = word.ToLowerInvariant();
		// Shared across threads. Case variants share one entry, and the whole cache is dropped
		// past 20000 words to bound memory.
		lock (_cache)
		{
			if (_cache.TryGetValue(lower, out var hit))
				return hit;
			var result = Compute(lower);
			if (_cache.Count > 20000)
				_cache.Clear();
			_cache[lower] = result;
			return result;
		}
	}

	int[] Compute(string lower)
	{
		// Exceptions are checked first, so listed words ignore both the margins and the compound
		// pass.
		if (_exceptions.TryGetValue(lower, out var fixedPoints))
			return fixedPoints;
		if (lower.Length < LeftMin + RightMin)
			return Array.Empty<int>();
		if (_next is null)
			return Liang(lower, LeftMin, RightMin);
		// Level 1 picks the parts; the second pattern set splits the parts that are themselves compounds.
		var outer = Liang(lower, _compoundLeft, _compoundRight);
		var cuts = new SortedSet<int>(outer);
		var start = 0;
		foreach (var end in outer.Concat(new[] { lower.Length }))
		{
			if (end > start)
			{
				var chunk = lower.Substring(start, end - start);
				if (chunk.Length >= _next.LeftMin + _next.RightMin)
					foreach (var inner in _next.Liang(chunk, _next.LeftMin, _next.RightMin))
						cuts.Add(start + inner);
			}
			start = end;
		}
		// The word's own margins trim the merged points.
		return cuts.Where(p => p >= LeftMin && lower.Length - p >= RightMin).ToArray();
	}

	int[] Liang(string lower, int leftMin, int rightMin)
	{
		if (lower.Length < leftMin + rightMin)
			return Array.Empty<int>();
		// The dots let patterns anchored with '.' match only at the word's edges.
		var w = '.' + lower + '.';
		// levels[k] is the gap before w[k]. Since w[i+1] is lower[i], levels[i+1] is the gap after
		// i letters.
		var levels = new byte[w.Length + 1];
		for (var start = 0; start < w.Length; start++)
		{
			var max = Math.Min(_longest, w.Length - start);
			for (var len = 1; len <= max; len++)
			{
				if (!_patterns.TryGetValue(w.Substring(start, len), out var pat))
					continue;
				for (var i = 0; i < pat.Length && start + i < levels.Length; i++)
					if (pat[i] > levels[start + i])
						levels[start + i] = pat[i];
			}
		}
		// A hyphen may go after the first i letters when levels[i+1] is odd.
		var points = new List<int>();
		// With margins (2, 3) and a 7-letter word, only points 2 to 4 are tested.
		for (var i = leftMin; i <= lower.Length - rightMin; i++)
			if (levels[i + 1] % 2 == 1)
				points.Add(i);
		return points.ToArray();
	}

	/// <summary>The word with a hyphen at each place it may break.</summary>
	public string Show(string word)
	{
		var points = Points(word);
		if (points.Count == 0)
			return word;
		var sb = new StringBuilder();
		var last = 0;
		// Points are ascending on every path, which this walk relies on.
		foreach (var p in points)
		{
			sb.Append(word, last, p - last).Append('-');
			last = p;
		}
		sb.Append(word, last, word.Length - last);
		return sb.ToString();
	}
}
