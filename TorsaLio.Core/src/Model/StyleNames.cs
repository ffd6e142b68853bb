using TorsaLio.L10n;

namespace TorsaLio.Model;

/// <summary>
/// A style's name as the writer reads it.
/// </summary>
/// <remarks>
/// The document stores an English identifier — Word's own, because Word matches on it — so that its name means
/// the same thing in any language.
/// The writer is shown the English name translated, or, for a name there is no wording for, the name as it was
/// typed.
/// </remarks>
public static class StyleNames
{
	// A built-in style by the English name it is stored under. Key: the English name, matched without regard to
	// case, so two spellings of a name that Word would treat as one cannot have two readings. Value: the English
	// name, marked for translation.
	private static readonly Dictionary<string, string> English =
		new(System.StringComparer.OrdinalIgnoreCase)
		{
			["Normal"]          = L.NC("style", "Normal"),
			["Title"]           = L.NC("style", "Title"),
			["Subtitle"]        = L.NC("style", "Subtitle"),
			["Quote"]           = L.NC("style", "Quote"),
			["Intense Quote"]   = L.NC("style", "Intense Quote"),
			["caption"]         = L.NC("style", "Caption"),
			["List Paragraph"]  = L.NC("style", "List Paragraph"),
			["No Spacing"]      = L.NC("style", "No Spacing"),
			["Body Text"]       = L.NC("style", "Body Text"),
			["header"]          = L.NC("style", "Header"),
			["footer"]          = L.NC("style", "Footer"),
			["footnote text"]   = L.NC("style", "Footnote Text"),
			["endnote text"]    = L.NC("style", "Endnote Text"),
			["annotation text"] = L.NC("style", "Comment Text"),
			["footnote reference"] = L.NC("style", "Footnote Reference"),
			["endnote reference"]  = L.NC("style", "Endnote Reference"),
			["Hyperlink"]       = L.NC("style", "Hyperlink"),
			["Strong"]          = L.NC("style", "Strong"),
			["Emphasis"]        = L.NC("style", "Emphasis"),
			["Book Title"]      = L.NC("style", "Book Title"),
			["Subtle Emphasis"] = L.NC("style", "Subtle Emphasis"),
			["Intense Emphasis"]= L.NC("style", "Intense Emphasis"),
			["Code"]            = L.NC("style", "Code"),
		};
	// The name a menu shows for a style. A name the library does not know is shown as it is written — a
	// document's own style is named by the document.
	//   Parameters:
	//     storedName:
	//       The name as the document stores it.
	//   Returns:
	//     The name to show.
	public static string Display(string storedName)
	{
		// Null, empty or whitespace gives an empty name.
		if(string.IsNullOrWhiteSpace(storedName)) return "";
		// The trimmed name is used both for the lookup and as the fallback, so " Title " is still
		// found.
		var Name = storedName.Trim();
		// Lookup ignores case, so "CAPTION" reads as Caption. The stored value is translated here,
		// in the same "style" context it was marked with.
		if(English.TryGetValue(Name, out var Translated)) return L.C("style", Translated);
		// "Heading 3" and "TOC 2" are families of numbered names: the same word, a different number.
		if(Name.StartsWith("heading ", System.StringComparison.OrdinalIgnoreCase)
			&& int.TryParse(Name[8..], out var Level) && Level is >= 1 and <= 9)
			return L.C("style", "Heading {0}", Level);
		// Numbers outside 1 to 9, such as "TOC 10" or "heading 0", fall through and are shown as
		// typed.
		if(Name.StartsWith("toc ", System.StringComparison.OrdinalIgnoreCase)
			&& int.TryParse(Name[4..], out var TocLevel) && TocLevel is >= 1 and <= 9)
			return L.C("style", "TOC {0}", TocLevel);
		// The document's own names are shown trimmed but otherwise unchanged and untranslated.
		return Name;
	}
}
