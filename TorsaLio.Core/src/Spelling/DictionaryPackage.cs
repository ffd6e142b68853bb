namespace TorsaLio.Spelling;

using System;
using System.Collections.Generic;
using System.Linq;
using TorsaLio.L10n;

/// <summary>
/// A dictionary another project already distributes: where the file lives, what it is called,
/// its size and SHA-256, the language tags it serves for each job, and its licences.
/// </summary>
/// <param name="Licences">The licence identifiers that apply to the file.</param>
public sealed record DictionaryPackage(
	string Id, string Language, string Native,
	IReadOnlyList<string> Spelling,      // language tags: the real language and the variety
	IReadOnlyList<string> Hyphenation,
	IReadOnlyList<string> Thesaurus,
	string File, long Bytes, string Sha256,
	IReadOnlyList<string> Licences,
	string Version, string Note)
{
	/// <summary>Every language tag this package serves, for any of the three jobs.</summary>
	public IEnumerable<string> Locales => Spelling.Concat(Hyphenation).Concat(Thesaurus).Distinct(StringComparer.OrdinalIgnoreCase);

	/// <summary>The jobs this one fills, in words.</summary>
	public string What => string.Join(", ", new[]
	{
		Spelling.Count > 0 ? L.T("spelling") : null,
		Hyphenation.Count > 0 ? L.T("hyphenation") : null,
		Thesaurus.Count > 0 ? L.T("thesaurus") : null,
	}.Where(s => s != null));

}
