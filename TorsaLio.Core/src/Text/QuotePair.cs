/*
 * Maps a language tag to the double and single quotation marks its typography uses, picking one of
 * a few shared pairs by language and, for German and French, by region.
 */
namespace TorsaLio.Text;

/// <summary>A language's typographic quotation marks: “…” ‘…’, „…“ ‚…‘, «…» ‹…›, „…” ‚…’, »…« ›…‹, «…» „…“…</summary>
public readonly record struct QuotePair(string OpenDouble, string CloseDouble, string OpenSingle, string CloseSingle)
{
	public static readonly QuotePair English = new("“", "”", "‘", "’");
	public static readonly QuotePair German = new("„", "“", "‚", "‘");
	public static readonly QuotePair Swiss = new("«", "»", "‹", "›");
	/// <summary>
	/// Each French mark holds a narrow no-break space (U+202F) inside the guillemet, so these
	/// strings are two characters long.
	/// </summary>
	public static readonly QuotePair French = new("«\u202f", "\u202f»", "‹\u202f", "\u202f›");
	public static readonly QuotePair Polish = new("„", "”", "‚", "’");
	public static readonly QuotePair Danish = new("»", "«", "›", "‹");
	public static readonly QuotePair Swedish = new("”", "”", "’", "’");
	public static readonly QuotePair Russian = new("«", "»", "„", "“");
	const string Nnbsp = "\u202f";

	/// <summary>The quotes for a language tag; English where the language is unknown or simply uses “ ”.</summary>
	public static QuotePair For(string? languageTag)
	{
		if (string.IsNullOrWhiteSpace(languageTag))
			return English;
		// Underscores count as hyphens, so "fr_CH" and "fr-CH" both give Swiss.
		var parts = languageTag.Trim().Replace('_', '-').Split('-');
		var language = parts[0].ToLowerInvariant();
		// The last subtag is taken as region, so "de-Latn-CH" yields "CH", while "sr-Latn" yields
		// "LATN", which matches no region case.
		var region = parts.Length > 1 ? parts[^1].ToUpperInvariant() : "";
		return language switch
		{
			"de" => region is "CH" or "LI" ? Swiss : German,
			"fr" => region == "CH" ? Swiss : French,
			"hr" or "sr" or "pl" or "sl" or "hu" or "ro" or "bg" => Polish,
			"cs" or "sk" or "lt" or "et" => German,
			"da" => Danish,
			"sv" or "fi" => Swedish,
			"el" or "no" or "nb" or "nn" => Swiss,
			"be" or "ru" or "uk" => Russian,
			"tr" or "gl" or "nl" or "es" or "it" or "pt" or "ca" or "ga" or "en" or "cy" => English,
			_ => English,
		};
	}

	/// <summary>True for any of the typographic quotation marks used by the pairs above.</summary>
	public static bool IsOpener(char c) => c is '«' or '»' or '‹' or '›' or '“' or '”' or '‘' or '’' or '‚' or '„';
}
