namespace TorsaLio.Text;

using System;
using System.Text.RegularExpressions;
using TorsaLio.L10n;	

/// <summary>
/// Makes text safe to spell-check, search, and count, without changing what the author meant.
///
/// Pasted text often carries characters that the spell checker cannot see and that
/// must never reach a document: a zero-width space left in a file from a word processor, a U+00A0
/// inside what the author thinks is a space, a U+00AD soft hyphen the author never typed, the
/// byte-order mark a Windows tool writes at the front of a UTF-8 file. Each of those is normalised
/// here in one place, instead of being an open question for every caller.
/// </summary>
public static class TextSanitizer
{
	/// <summary>Zero-width and bidi-control characters that carry no meaning and should not reach a document.</summary>
	static readonly Regex Invisible = new(
		@"[\u200B-\u200F\u202A-\u202E\u2060-\u2064\u2066-\u2069\uFEFF\u180E\u061C\uFE00-\uFE0F]|\uDB40[\uDD00-\uDDEF]",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Invisible characters that actually decide how Arabic or Indic script joins or splits,
	/// which makes them meaningful there. The joiners and the emoji presentation selector are
	/// left out of this set, so those stay while the rest, bidi overrides included, are removed.
	/// </summary>
	static readonly Regex InvisibleButJoiners = new(
		@"[\u200B\u200E-\u200F\u202A-\u202E\u2061-\u2064\u2066-\u2069\uFEFF\u180E\u061C\uFE00-\uFE0E]|\uDB40[\uDD00-\uDDEF]",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>Space-like characters that are not an ordinary space, NBSP among them.</summary>
	static readonly Regex ExoticSpace = new(
		@"[\u00A0\u1680\u2000-\u200A\u202F\u205F\u3000]",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>A soft hyphen is an invisible hyphenation <i>suggestion</i>.</summary>
	static readonly Regex SoftHyphen = new(@"\u00AD", RegexOptions.Compiled);

	/// <summary>Any other line terminator, folded to LF so a count of lines is a count of <c>
	/// \n</c> and a find-and-replace does not miss the one it was written for.</summary>
	static readonly Regex LineEnding = new(@"\r\n|\r|\u0085|\u2028|\u2029", RegexOptions.Compiled);

	/// <summary>
	/// What to touch. The defaults are right for running prose. Code, a file that has to
	/// round-trip byte-for-byte, or a document where the author typed a real NBSP on purpose
	/// can turn the risky ones off.
	/// </summary>
	public sealed class Options
	{
		/// <summary>
		/// Off by default. When on, the joiner set is used instead, which keeps U+200C, U+200D,
		/// U+2060 and U+FE0F that the full set removes.
		/// </summary>
		public bool KeepJoiners { get; set; }
		public bool NormalizeSpaces { get; set; } = true;
		public bool RemoveSoftHyphens { get; set; } = true;
		public bool NormalizeLineEndings { get; set; } = true;
		public bool ComposeNfc { get; set; } = true;

		/// <summary>
		/// Every call that passes no options shares this one instance, so setting a property on it
		/// changes all of those calls.
		/// </summary>
		public static readonly Options Default = new();

		/// <summary>
		/// What a writing document needs: spaces, soft hyphens and joiners are kept as the
		/// author typed them.
		/// </summary>
		public static readonly Options Document = new() { NormalizeSpaces = false, RemoveSoftHyphens = false, KeepJoiners = true };
	}

	/// <summary>
	/// Clean and say exactly what was cleaned, so a screenreader user and a writer learn what
	/// changed rather than discovering a changed file.
	/// </summary>
	public static (string Text, SanitizeReport Report) Clean(string text, Options options = null)
	{
		options ??= Options.Default;
		// A null text comes back as an empty string, never null, with an all-zero report.
		if (string.IsNullOrEmpty(text)) return (text ?? "", new SanitizeReport(0, 0, 0, 0));

		int invisible = 0, spaces = 0, lines = 0, soft = 0;

		// Each match counts once, so a supplementary variation selector, stored as two UTF-16
		// units, counts as one character.
		string s = (options.KeepJoiners ? InvisibleButJoiners : Invisible).Replace(text, m => { invisible++; return ""; });
		if (options.RemoveSoftHyphens) s = SoftHyphen.Replace(s, m => { soft++; return ""; });
		if (options.NormalizeSpaces) s = ExoticSpace.Replace(s, m => { spaces++; return " "; });
		// CRLF is listed before a lone CR, so a Windows line ending becomes one LF and counts
		// once, not twice.
		if (options.NormalizeLineEndings) s = LineEnding.Replace(s, m => { lines++; return "\n"; });
		// Composition runs last so it sees the text after removals. For example, an e, a
		// zero-width space and U+0301 compose to é only once the space is gone. Composition is not
		// counted in the report.
		if (options.ComposeNfc && !s.IsNormalized(System.Text.NormalizationForm.FormC))
			s = s.Normalize(System.Text.NormalizationForm.FormC);

		return (s, new SanitizeReport(invisible, spaces, lines, soft));
	}

	/// <summary>Whether <see cref="Clean"/> would change anything, without changing it.
	/// Worth checking before warning that a file has changed, since most do not.</summary>
	public static bool NeedsCleaning(string text) =>
		!string.IsNullOrEmpty(text) &&
		(Invisible.IsMatch(text) || ExoticSpace.IsMatch(text) || SoftHyphen.IsMatch(text) || text.Contains('\r'));
}

/// <summary>What <see cref="TextSanitizer.Clean"/> changed.</summary>
public sealed record SanitizeReport(int InvisibleRemoved, int SpacesNormalized, int LineEndingsNormalized, int SoftHyphensRemoved)
{
	/// <summary>
	/// NFC composition is not counted, so text changed only by composition still reports no change.
	/// </summary>
	public bool ChangedAnything => InvisibleRemoved + SpacesNormalized + LineEndingsNormalized + SoftHyphensRemoved > 0;

	/// <summary>A sentence for the status announcement. A report that changed nothing returns a sensible string too.</summary>
	public override string ToString() => ChangedAnything
		? L.T("Cleaned: {0}.", string.Join(", ",
			new[] {
				L.Tn( InvisibleRemoved, "{0} invisible character", "{0} invisible characters"),
				L.Tn( SpacesNormalized, "{0} unusual space", "{0} unusual spaces"),
				L.Tn( SoftHyphensRemoved, "{0} soft hyphen", "{0} soft hyphens"),
				L.Tn( LineEndingsNormalized, "{0} line ending of another kind", "{0} line endings of another kind"),
			}))
		: L.T("Text was already clean.");
}
