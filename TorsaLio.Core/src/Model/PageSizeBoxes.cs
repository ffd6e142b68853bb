namespace TorsaLio.Model;

/// <summary>
/// What the two "page size" boxes say. They show the numbers in the writer's unit, and they remember the length
/// each was last shown for: a length is not a number of points, so reading a box back through its unit would
/// change a page that has not been touched. Typing in a box changes it; leaving it alone does not.
/// </summary>
public sealed class PageSizeBoxes
{
	/// <summary>
	/// Both start empty, and Read skips empty text, so nothing counts as untouched before the first
	/// Write.
	/// </summary>
	private string _w = "";
	private string _h = "";
	private double _wPt, _hPt;
	// The text for the two boxes, in the writer's unit; the lengths they stand for are remembered.
	//   Parameters:
	//     widthPt:
	//       The width, in points.
	//     heightPt:
	//       The height, in points.
	//     unit:
	//       The unit to show them in.
	//   Returns:
	//     The text for the two boxes.
	public (string W, string H) Write(double widthPt, double heightPt, LengthUnit unit)
	{
		var W	= Length.Format(widthPt, unit);
		var H	= Length.Format(heightPt, unit);
		var WPt	= widthPt;
		var HPt	= heightPt;
		_w = W;
		_h = H;
		_wPt = WPt;
		_hPt = HPt;
		return (W, H);
	}
	// The text in the boxes, in the writer's unit, for a preset either way up.
	//   Parameters:
	//     preset:
	//       The preset.
	//     landscape:
	//       Whether the sheet is fed wide.
	//     unit:
	//       The unit to show them in.
	//   Returns:
	//     The text for the two boxes.
	public (string W, string H) Choose(PagePreset preset, bool landscape, LengthUnit unit)
	{
		// Orientation is applied before formatting, so the boxes show the sides as the sheet is
		// fed.
		var Size = preset.SizeFor(landscape);
		return Write(Size.W, Size.H, unit);
	}
	// The width or height a box says, in points — or the last one written, when nothing in it has changed.
	//   Parameters:
	//     text:
	//       Its text, in the writer's unit.
	//     unit:
	//       The unit.
	//   Returns:
	//     The length in points, or null for a length the box does not say.
	public double? Read(string text, LengthUnit unit)
	{
		var T = (text ?? "").Trim();
		// Text equal to what was last written gives back the stored points exactly, with no trip
		// through the unit. The comparison is on trimmed text, so added spaces still count as
		// untouched.
		if(T.Length > 0 && T == _w) return _wPt;
		if(T.Length > 0 && T == _h) return _hPt;
		// Anything else is typed text, parsed through the unit. It is null when the box does not
		// say a length.
		return Length.Parse(text, unit);
	}
}
