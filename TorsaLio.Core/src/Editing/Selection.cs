/*
 * A selection is an anchor that stays put and an active end that moves. Start and End order the
 * two whatever the direction, and equal ends mean a caret.
 */
using TorsaLio.Layout;

namespace TorsaLio.Editing;

public sealed class Selection
{
	public DocPosition Anchor { get; set; }
	public DocPosition Active { get; set; }

	public DocPosition Start => DocPosition.Min(Anchor, Active);
	public DocPosition End => DocPosition.Max(Anchor, Active);
	public bool IsEmpty => Anchor == Active;

	public Selection Clone() => new() { Anchor = Anchor, Active = Active };

	public void Collapse(DocPosition p)
	{
		Anchor = p;
		Active = p;
	}
}
