namespace TorsaLio.Spelling;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorsaLio.L10n;	
using TorsaLio.Platform;

/// <summary>
/// Where dictionaries can come from. Every folder below is searched for every language, so a
/// dictionary dropped into <see cref="User"/> for one language is found even when the main language is
/// another, and a dictionary the system already installed is used without the author having to
/// re-home it.
///
/// The Hunspell, LibreOffice and system locations mean a dictionary already on the machine is
/// found without a second download.
/// </summary>
public static class DictionaryFolders
{
	/// <summary>Dictionaries TorsaLio ships with itself, on every platform.</summary>
	public static string Shipped => Path.Combine(AppContext.BaseDirectory, "Dictionaries");

	/// <summary>The author's own, on every platform - the one folder they keep things in.</summary>
	public static string User => Path.Combine(AppFolders.Settings, "Dictionaries");

	/// <summary>Every place a dictionary file can come from, most specific first.</summary>
	public static IReadOnlyList<string> All()
	{
		var list = new List<string>();
		// Duplicates are dropped by exact, case-sensitive string comparison. The first occurrence
		// keeps its place, so a folder reached twice keeps its higher rank.
		void Add(string d) { if (!string.IsNullOrWhiteSpace(d) && !list.Contains(d)) list.Add(d); }

		// DICPATH is the variable Hunspell itself reads for its dictionary folders. It comes
		// first because the author's own choice should outrank a dictionary TorsaLio happened
		// to ship or download; those are still found, further down.
		var env = Environment.GetEnvironmentVariable("DICPATH");
		// Split like PATH, on semicolons on Windows and colons elsewhere. Empty entries are
		// skipped.
		if (env != null)
			foreach (string p in env.Split(OperatingSystem.IsWindows() ? ';' : ':', StringSplitOptions.RemoveEmptyEntries)) Add(p);

		// The author's own folder, then the ones TorsaLio ships, each with its subfolders.
		Add(User);
		// User is added on its own first because WithSubfolders yields nothing for a folder that
		// does not exist yet, so it is listed even before it is created.
		foreach (string f in WithSubfolders(User)) Add(f);

		Add(Shipped);
		foreach (string f in WithSubfolders(Shipped)) Add(f);

		string dataHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		// XDG_DATA_HOME is used when set, otherwise ~/.local/share, the XDG base-directory
		// default.
		Add(Path.Combine(string.IsNullOrWhiteSpace(xdg) ? Path.Combine(dataHome, ".local", "share") : xdg, "hunspell"));

		// Where a Nix-based system puts the dictionaries it installs, which is neither
		// /usr/share nor any other path below.
		Add(Path.Combine(dataHome, ".nix-profile", "share", "hunspell"));
		Add("/run/current-system/sw/share/hunspell");

		// These fixed paths are added on every platform without checking that they exist, so the
		// list can name absent folders.
		Add("/usr/share/hunspell");
		Add("/usr/share/hyphen");
		Add("/usr/share/mythes");      // thesauri, where the distribution has them
		Add("/usr/share/myspell/dicts");
		Add("/usr/share/myspell");
		Add("/usr/local/share/hunspell");
		Add(Path.Combine(dataHome, "Library", "Spelling"));
		Add("/Library/Spelling");

		// On Windows, the dictionary extensions of a LibreOffice install under Program Files
		// or D:\Tools. Probed by the dict-* pattern, so every dictionary extension in the
		// folder is found under its own name.
		if (OperatingSystem.IsWindows())
			foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"D:\Tools" })
				foreach (string name in new[] { "LibreOffice", "LibreOffice 26", "LibreOffice 25" })
				{
					string ext = Path.Combine(root, name, "share", "extensions");
					if (Directory.Exists(ext))
						try { foreach (string d in Directory.GetDirectories(ext, "dict-*")) Add(d); }
						catch { }
				}

		// The order of the list is its priority, earliest first.
		return list;
	}

	/// <summary>
	/// <paramref name="dir"/> itself and every folder directly under it, so a language's files
	/// may sit in a subfolder of their own - the shape LibreOffice's extensions use
	/// (<c>dict-<i>xx</i></c>). Nothing is returned for a folder that does not exist.
	/// </summary>
	public static IEnumerable<string> WithSubfolders(string dir)
	{
		// This is an iterator, so the existence check runs when the result is enumerated, not when
		// the method is called.
		if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) yield break;

		yield return dir;
		string[] children;
		try
		{
			// A fixed order rather than the file system's: file systems give no order of their
			// own, and two runs of the same folder must not produce differing results.
			children = Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();
		}
		catch { yield break; }

		foreach (string d in children) yield return d;
	}

	/// <summary>Where a dictionary file came from, so the user knows which one they are using.</summary>
	public enum Source { DicPath, User, Shipped, LibreOffice, System }

	public static Source SourceOf(string path)
	{
		if (string.IsNullOrEmpty(path)) return Source.System;
		string full;
		try { full = Path.GetFullPath(path); } catch { return Source.System; }

		bool Under(string p, string root)
		{
			// The trailing separator stops a root such as /a/Dict from matching /a/Dictionaries/x.
			// Case is ignored only on Windows.
			try { return !string.IsNullOrEmpty(root) && p.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal); }
			catch { return false; }
		}

		if (Under(full, User)) return Source.User;
		if (Under(full, Shipped)) return Source.Shipped;

		// Order matters here. User and Shipped are checked first, and a path containing both
		// LibreOffice and extensions anywhere reports LibreOffice even when it also lies in
		// DICPATH.
		if (full.Contains(Path.DirectorySeparatorChar + "LibreOffice", StringComparison.OrdinalIgnoreCase)
			&& full.Contains("extensions", StringComparison.OrdinalIgnoreCase)) return Source.LibreOffice;

		var env = Environment.GetEnvironmentVariable("DICPATH");
		if (env != null)
		{
			foreach (string p in env.Split(OperatingSystem.IsWindows() ? ';' : ':', StringSplitOptions.RemoveEmptyEntries))
				if (Under(full, p) || string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
					return Source.DicPath;
		}

		// Anything unmatched reports System, including the Hunspell and Nix folders that All
		// lists.
		return Source.System;
	}

	public static string Describe(Source s) => s switch
	{
		Source.User => L.T("your Dictionaries folder"),
		Source.Shipped => L.T("shipped with TorsaLio"),
		Source.LibreOffice => L.T("LibreOffice's dictionaries"),
		Source.DicPath => L.T("the DICPATH folder"),
		_ => L.T("the system's dictionaries"),
	};

	/// <summary>
	/// The language tag a hyphenation or thesaurus file's base name gives, such as
	/// <c>hyph_en_US</c> or <c>th_de_DE_v2</c>: the language code after the <c>hyph_</c>,
	/// <c>th_</c> or <c>thes_</c> prefix, lower-cased, followed by a two-letter region in upper
	/// case or a four-letter script in title case, with anything after that ignored. A stem
	/// without one of those prefixes gives <c>null</c>; a three-letter token after the language
	/// code is dropped and the language alone is returned.
	/// </summary>
	public static string TagOfFileName(string stem)
	{
		// For example, hyph_en_US gives en-US, th_de_DE_v2 gives de-DE, hyph_sr_Latn_RS gives
		// sr-Latn and hyph_de_CHE gives de. A null stem makes Regex.Match throw.
		var m = System.Text.RegularExpressions.Regex.Match(stem, @"^(?:hyph|th|thes)[_-]([a-zA-Z]{2,3})(?:[_-]([A-Za-z]{2,4}))?(?:[_-].*)?$");
		if (!m.Success) return null;
		string lang = m.Groups[1].Value.ToLowerInvariant();
		if (!m.Groups[2].Success) return lang;
		string variety = m.Groups[2].Value;
		if (variety.Length == 2) return lang + "-" + variety.ToUpperInvariant();
		if (variety.Length == 4) return lang + "-" + char.ToUpperInvariant(variety[0]) + variety[1..].ToLowerInvariant();
		return lang;
	}
}
