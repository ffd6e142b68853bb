using TorsaLio.Publishing;

namespace TorsaLio.Model;

/// <summary>
/// One entry in the page-size menus: a name, an exact width and height in points, the paper standard it answers to.
/// Nothing in the application may name A-series, B-series, C-series or letter sizes — those rules live in
/// <see cref="PaperSize"/> only.
/// </summary>
public sealed record PagePreset(
	// The name the menu shows.
	string    Name,
	// Its width, in points.
	double    WidthPt,
	// Its height, in points.
	double    HeightPt,
	// The paper standard it answers to, or null for a book trim size.
	PaperSize? Paper,
	// The book trim size it answers to, or null for a paper size.
	TrimSize? Trim)
{
	// Whether the preset is a book trim size rather than a paper size.
	public bool IsBookTrim => Trim != null;
	// The width and height of a page of this size.
	//   Parameters:
	//     landscape:
	//       Whether the sheet is fed wide.
	//   Returns:
	//     The two sides — a book's are the same whichever way it is looked at.
	public (double W, double H) SizeFor(bool landscape)
	{
		// A book trim is returned as stored, so a trim wider than tall keeps that shape and the
		// landscape flag has no effect on it.
		if(IsBookTrim) return (WidthPt, HeightPt);
		// Paper sizes are sorted by side first, so the result does not depend on which way round
		// PaperSize stores them: 595 × 842 asked for landscape gives (842, 595).
		var Shorter = Math.Min(WidthPt, HeightPt);
		var Longer  = Math.Max(WidthPt, HeightPt);
		return landscape ? (Longer, Shorter) : (Shorter, Longer);
	}

	// Every preset the menus offer: the paper sizes in the order PaperSize gives them, then the book trim sizes
	// in the order the publishing rules give them.
	public static readonly IReadOnlyList<PagePreset> All =
		PaperSize.All.Select(p => new PagePreset(p.Name, p.WidthPt, p.HeightPt, p, null))
		.Concat(PublishingRules.Trims.Select(t => new PagePreset(t.Name, t.WidthPt, t.HeightPt, null, t)))
		.ToList();

	// The preset whose size matches a page, if one does. A paper size matches either way up, a book trim size
	// only as it stands. When both match, the book trim size wins if preferBookTrim is set, the paper size if not.
	//   Returns:
	//     The matching preset, or null.
	public static PagePreset? Match(double widthPt, double heightPt, bool preferBookTrim, double tolerancePt = 1.5)
	{
		// The bound is inclusive: with the default 1.5, 596.5 matches 595 but 596.6 does not.
		bool Same(double A, double B) => Math.Abs(A - B) <= tolerancePt;
		var Book  = All.FirstOrDefault(p => p.IsBookTrim && Same(p.WidthPt, widthPt)  && Same(p.HeightPt, heightPt));
		// Paper is tried both ways up. Among several matches, the first in All wins.
		var Paper = All.FirstOrDefault(p => !p.IsBookTrim && ((Same(p.WidthPt, widthPt) && Same(p.HeightPt, heightPt))
		                                                   || (Same(p.WidthPt, heightPt) && Same(p.HeightPt, widthPt))));
		// Null only when neither kind matches.
		return preferBookTrim ? (Book ?? Paper) : (Paper ?? Book);
	}
}
