using System.Globalization;

namespace TorsaLio.Editing;

/// <summary>
/// The size and gap a drop cap is given for the paragraph it opens, computed from
/// the paragraph's own metrics.
/// </summary>
public static class DropCaps
{
	/// <summary>Three lines: the classic opening.</summary>
	public const int DefaultLines = 3;

	/// <summary>
	/// Cap height as a fraction of the size of the letters it is set in.
	/// </summary>
	public const double DefaultCapRatio = 0.66;

	/// <summary>
	/// What a paragraph's metrics say a drop cap has to be, given the pitch those lines
	/// are settled at.
	///
	/// `pitch` is the pitch at which those lines are set; `firstBaseline` is where the
	/// first of them lands. The result is the cap's size and the gap under it, both in
	/// half points, and the block the lines span.
	/// </summary>
	public static (double sizePt, double indentPt, double widthPt) Measure(
		double pitch, double firstBaseline, double bodyCapHeightPt,
		double letterCapRatio, int lines)
	{
		// A line count below 1 is treated as 1. A ratio of zero or less falls back to the default,
		// so the division below is never by zero or a negative number.
		lines = Math.Max(1, lines);
		if (letterCapRatio <= 0) letterCapRatio = DefaultCapRatio;
		double block = lines * pitch;
		// Rounded to the nearest half point. With 3 lines, pitch 14, body cap 7 and ratio 0.66:
		// (28 + 7 + 1.25) / 0.66 ≈ 54.92, which becomes 55.
		double size = Math.Round(((lines - 1) * pitch + bodyCapHeightPt + 1.25)
			/ letterCapRatio * 2) / 2;
		double height = 0.8 * block;
		double under = (lines - 1) * pitch + firstBaseline;
		// The gap can come out negative when the last line's baseline sits below 80% of the block.
		double gap = Math.Round((height - under) * 2) / 2;
		return (size, gap, block);
	}

	/// <summary>
	/// The first letter of the text, as the reader sees it; an opening quote mark
	/// is kept together with the letter after it.
	/// </summary>
	public static string LetterOf(string text)
	{
		if (string.IsNullOrEmpty(text))
			return "";
		var e = StringInfo.GetTextElementEnumerator(text);
		if (!e.MoveNext())
			return "";
		string first = e.GetTextElement();
		bool opensQuote = first is "\"" or "'" or "«" or "‘" or "‚" or "“" or "„";
		// A quote with nothing after it is returned on its own.
		return opensQuote && e.MoveNext() ? first + e.GetTextElement() : first;
	}
}
