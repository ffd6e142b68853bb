using TorsaLio.L10n;

namespace TorsaLio.Model;

/// <summary>
/// The wrapping choices the dialog offers, and the rule that tells which one the writer picked.
/// </summary>
public static class PictureWraps
{
	// The choices, in the menu's order: the name the writer reads, the rule it is, and a note under the menu on
	// what the choice means.
	public static readonly IReadOnlyList<(string Name, WrapKind Kind, string Note)> Choices =
		new (string, WrapKind, string)[]
		{
			(L.N("In line with the text"), WrapKind.None,
				L.N("The picture is a character among the words. Move it with the paragraph's alignment — Ctrl+E centres it.")),
			(L.N("Text wraps around it"), WrapKind.Square,
				L.N("The picture floats where you put it and the text runs down both sides.")),
			(L.N("Text wraps close to its outline"), WrapKind.Tight,
				L.N("Word's Tight wrap: in Word the text follows the picture's outline. TorsaLio keeps the outline in the file and lays the text around the picture's rectangle.")),
			(L.N("Text wraps through its open parts"), WrapKind.Through,
				L.N("Word's Through wrap: in Word the text also fills the open parts of the picture's outline. TorsaLio keeps the outline in the file and lays the text around the picture's rectangle.")),
			(L.N("Text above and below"), WrapKind.TopAndBottom,
				L.N("The picture floats where you put it and no text sits beside it.")),
			(L.N("In front of the text"), WrapKind.InFront,
				L.N("The picture sits over the words; nothing moves aside.")),
			(L.N("Behind the text"), WrapKind.Behind,
				L.N("A watermark: the text runs straight over the picture.")),
		};

	// The wrap the writer picked when the menu closes with `selectedAt` showing, given the one it opened with.
	// Nothing at all → null, and the formatting that was already there stands. Opening and shutting an unopened
	// menu reports the item that is already shown, which is exactly the one the picture began with — so that is
	// not a choice either, and it is told apart from a choice of In line with the text, which is index 0.
	//   Parameters:
	//     openedAt:
	//       The wrap in effect when the dialog was opened.
	//     selectedAt:
	//       The menu's selection when it closed.
	//   Returns:
	//     The wrap, or null for “no change”.
	public static WrapKind? Chosen(int openedAt, int selectedAt)
	{
		// Out of range covers -1, an empty selection. An index equal to openedAt means the menu
		// was left as it was: opened at 1 and closed at 1 gives null, closed at 0 gives None. An
		// openedAt of -1 makes every valid selection a change.
		if(selectedAt < 0 || selectedAt >= Choices.Count || selectedAt == openedAt) return null;
		return Choices[selectedAt].Kind;
	}
	// The index of a wrap in the menu.
	//   Parameters:
	//     kind:
	//       The wrap.
	//   Returns:
	//     Its index, or -1 if the menu does not offer it.
	public static int IndexOf(WrapKind kind)
	{
		// The first match in menu order wins. Each kind appears once in Choices.
		for(var I = 0; I < Choices.Count; I++)
			if(Choices[I].Kind == kind) return I;
		// Fed to Chosen as openedAt, this -1 makes any selection count as a choice.
		return -1;
	}
}
