namespace TorsaLio.Model;

/// <summary>
/// A named look a paragraph or a piece of text can take.
/// </summary>
public sealed class Style
{
	// Its identifier in the document — what w:styleId and w:rStyle name it by. Immutable: it is a key.
	public required string Id { get; init; }
	// Its display name — what the style gallery says.
	public required string Name { get; set; }
	// The style this one starts from: what is not set here is taken from there. Null for a style that starts
	// from none.
	public string? BasedOn { get; set; }
	// The style a fresh paragraph takes when Enter is pressed in this one. Null means the same style.
	public string? NextStyle { get; set; }
	// The paragraph's outline level — the level the table of contents reads.
	public int OutlineLevel { get; set; }
	// The outline level of body text, which is not a heading.
	public const int BodyTextLevel = 10;
	// Office's "Hide until use": the style is installed but kept out of galleries, and can only be set by name.
	public bool Hidden { get; set; }
	// What kind of style it is.
	public StyleKind Kind { get; set; }
	// Whether it is a character style — another way of reading and setting Kind.
	public bool IsCharacterStyle
	{
		// It is read straight from Kind, so the two cannot disagree.
		get => Kind == StyleKind.Character;
		// Setting false turns only a character style back into a paragraph style. Any other kind
		// is left as it is, so clearing the flag on a non-character style changes nothing.
		set => Kind = value ? StyleKind.Character : Kind == StyleKind.Character ? StyleKind.Paragraph : Kind;
	}
	// What a paragraph carrying this style applies.
	public ParagraphFormat Paragraph { get; set; } = new();
	// What a run carrying this style applies.
	public RunFormat Run { get; set; } = new();

	// An independent copy.
	public Style Clone() => new()
	{
		Id = Id, Name = Name, BasedOn = BasedOn, NextStyle = NextStyle,
		Paragraph = Paragraph.Clone(), Run = Run.Clone(), OutlineLevel = OutlineLevel, Hidden = Hidden,
		Kind = Kind,
	};
}
