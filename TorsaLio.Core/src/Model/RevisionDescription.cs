using TorsaLio.L10n;

namespace TorsaLio.Model;

/// <summary>
/// A revision has to read the same wherever marks are listed. It is built here, where there is no display, so
/// every place that lists it says the same thing.
/// </summary>
public static class RevisionDescription
{
	// What changed between a run's formatting before and after — "bold, 14 pt, colour"; "formatting" when what
	// changed could not be put in words.
	//   Parameters:
	//     before:
	//       Its formatting before.
	//     after:
	//       Its formatting after.
	//   Returns:
	//     The words.
	public static string Run(RunFormat before, RunFormat after)
	{
		var Parts = new List<string>();
		if(after.Bold != before.Bold)
			Parts.Add(after.Bold == true ? L.T("bold") : L.T("not bold"));
		if(after.Italic != before.Italic)
			Parts.Add(after.Italic == true ? L.T("italic") : L.T("not italic"));
		// A change of underline style alone also adds a part, worded by whether underline is on.
		if(after.Underline != before.Underline || after.UnderlineStyle != before.UnderlineStyle)
			Parts.Add(after.Underline == true ? L.T("underlined") : L.T("not underlined"));
		if(after.Strike != before.Strike)
			Parts.Add(after.Strike == true ? L.T("struck through") : L.T("not struck through"));
		// A size that is cleared adds nothing. Only a new size is named: 12 to 14 gives "14 pt".
		if(after.FontSize != before.FontSize && after.FontSize is double P) Parts.Add(L.T("{0} pt", P));
		// Compared case-sensitively. An emptied family adds nothing, and a new one is added as
		// typed, untranslated.
		if(!string.Equals(after.FontFamily, before.FontFamily, StringComparison.Ordinal)
			&& after.FontFamily is { Length: > 0 } F)
			Parts.Add(F);
		// The static Equals also handles null on either side.
		if(!Equals(after.Color, before.Color) || after.AutomaticColor != before.AutomaticColor)
			Parts.Add(L.T("colour"));
		if(!Equals(after.Highlight, before.Highlight) || after.NoHighlight != before.NoHighlight)
			Parts.Add(L.T("highlight"));
		if(after.Vertical != before.Vertical)
			Parts.Add(after.Vertical == VerticalPosition.Superscript ? L.T("superscript")
				: after.Vertical == VerticalPosition.Subscript ? L.T("subscript") : L.T("normal position"));
		if(after.SmallCaps != before.SmallCaps)
			Parts.Add(after.SmallCaps == true ? L.T("small capitals") : L.T("no small capitals"));
		// Case is ignored, so "en-us" to "en-US" is not a change.
		if(!string.Equals(after.Language, before.Language, StringComparison.OrdinalIgnoreCase))
			Parts.Add(L.T("language"));
		// The parts keep the order of the checks above. "formatting" also covers changes that add
		// no part, such as a cleared font size.
		return Parts.Count == 0 ? L.T("formatting") : string.Join(", ", Parts);
	}
	// What changed between a paragraph's formatting before and after — "right-aligned, list"; "changed"
	// when nothing in it could be put in words.
	//   Parameters:
	//     before:
	//       Its formatting before.
	//     styleBefore:
	//       Its style before — null means Normal.
	//     after:
	//       Its formatting after.
	//     styleAfter:
	//       Its style after — null means Normal.
	//   Returns:
	//     The words.
	public static string Paragraph(ParagraphFormat before, string? styleBefore,
		ParagraphFormat after, string? styleAfter)
	{
		var Parts = new List<string>();
		// Null counts as Normal and case is ignored, so null to "normal" adds nothing.
		if(!string.Equals(styleBefore ?? "Normal", styleAfter ?? "Normal", StringComparison.OrdinalIgnoreCase))
			Parts.Add(L.T("style {0}", StyleNames.Display(styleAfter ?? "Normal")));
		// A cleared alignment adds nothing. Any value other than the three named falls to
		// "left-aligned".
		if(after.Alignment != before.Alignment && after.Alignment is Alignment A)
			Parts.Add(A switch
			{
				Alignment.Center  => L.T("centred"),
				Alignment.Right   => L.T("right-aligned"),
				Alignment.Justify => L.T("justified"),
				_                 => L.T("left-aligned"),
			});
		if(after.LeftIndent != before.LeftIndent || after.RightIndent != before.RightIndent
			|| after.FirstLineIndent != before.FirstLineIndent)
			Parts.Add(L.T("indent"));
		if(after.SpaceBefore != before.SpaceBefore || after.SpaceAfter != before.SpaceAfter)
			Parts.Add(L.T("spacing"));
		if(after.List != before.List || after.ListLevel != before.ListLevel)
			Parts.Add(L.T("list"));
		// There is always a prefix, and the list after it is never empty.
		return L.T("Paragraph formatting: {0}", Parts.Count == 0 ? L.T("changed") : string.Join(", ", Parts));
	}
}
