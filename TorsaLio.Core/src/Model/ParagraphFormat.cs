/*
 * ParagraphFormat holds paragraph properties where null means unset, so style layers can be
 * stacked. MergedWith starts from a clone of this instance and lets every non-null property of the
 * override win. Apply writes that merged result back into this instance. Tab stop lists are copied
 * on clone and combined per position by MergeTabs. Layers are merged from the base outward, and
 * Resolve then fills each remaining unset value with a fixed default and filters tabs through
 * EffectiveTabs to produce a ResolvedParagraphFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaLio.Model;

/// <summary>
/// Mutable paragraph properties with tri-state overrides (<c>null</c> = unset, inherit the base style).
/// </summary>
public sealed class ParagraphFormat
{
	/// <summary>
	/// Duplicate of this instance.
	/// </summary>
	public ParagraphFormat Clone()
	{
		// shallow copy, but the Tabs collection is also duplicated so a clone's tabs edit stays independent
		ParagraphFormat f = (ParagraphFormat)MemberwiseClone();
		// MemberwiseClone copies only the list reference, so without a new list both instances
		// would edit the same tabs. TabStop is a readonly record struct, so copying the list
		// copies the stops themselves. A null Tabs stays null in the clone.
		if (Tabs != null)
		{
			f.Tabs = new List<TabStop>(Tabs);
		}
		return f;
	}

	/// <summary>
	/// Override this instance with properties from the supplied properties.
	/// </summary>
	public ParagraphFormat MergedWith(ParagraphFormat o)
	{
		// Working on a clone leaves this instance unchanged, which Apply relies on before it
		// copies the result back.
		ParagraphFormat f = Clone();
		// A null override yields a plain copy of this instance.
		if (o is null)
		{
			return f;
		}
		// Each line below follows the same rule: a set value in the override wins, and an unset
		// one keeps the base value. For example, a base SpaceBefore of 6 with an override of null
		// stays 6, while an override of 12 gives 12. An override can therefore never reset a
		// property back to unset.
		f.Alignment = o.Alignment ?? f.Alignment;
		f.SpaceBefore = o.SpaceBefore ?? f.SpaceBefore;
		f.SpaceAfter = o.SpaceAfter ?? f.SpaceAfter;
		f.LineSpacingRule = o.LineSpacingRule ?? f.LineSpacingRule;
		f.LineSpacing = o.LineSpacing ?? f.LineSpacing;
		f.LeftIndent = o.LeftIndent ?? f.LeftIndent;
		f.RightIndent = o.RightIndent ?? f.RightIndent;
		f.FirstLineIndent = o.FirstLineIndent ?? f.FirstLineIndent;
		f.PageBreakBefore = o.PageBreakBefore ?? f.PageBreakBefore;
		f.KeepWithNext = o.KeepWithNext ?? f.KeepWithNext;
		f.KeepLinesTogether = o.KeepLinesTogether ?? f.KeepLinesTogether;
		f.WidowControl = o.WidowControl ?? f.WidowControl;
		f.List = o.List ?? f.List;
		f.ListLevel = o.ListLevel ?? f.ListLevel;
		f.BottomBorderWidth = o.BottomBorderWidth ?? f.BottomBorderWidth;
		f.TopBorderWidth = o.TopBorderWidth ?? f.TopBorderWidth;
		f.BottomBorderSpace = o.BottomBorderSpace ?? f.BottomBorderSpace;
		f.TopBorderSpace = o.TopBorderSpace ?? f.TopBorderSpace;
		f.LeftBorderWidth = o.LeftBorderWidth ?? f.LeftBorderWidth;
		f.RightBorderWidth = o.RightBorderWidth ?? f.RightBorderWidth;
		f.LeftBorderSpace = o.LeftBorderSpace ?? f.LeftBorderSpace;
		f.RightBorderSpace = o.RightBorderSpace ?? f.RightBorderSpace;
		f.TopBorderColor = o.TopBorderColor ?? f.TopBorderColor;
		f.BottomBorderColor = o.BottomBorderColor ?? f.BottomBorderColor;
		f.LeftBorderColor = o.LeftBorderColor ?? f.LeftBorderColor;
		f.RightBorderColor = o.RightBorderColor ?? f.RightBorderColor;
		f.ContextualSpacing = o.ContextualSpacing ?? f.ContextualSpacing;
		f.ListBulletText = o.ListBulletText ?? f.ListBulletText;
		f.ListNumberFormat = o.ListNumberFormat ?? f.ListNumberFormat;
		f.ListBulletFont = o.ListBulletFont ?? f.ListBulletFont;
		f.ListBulletColor = o.ListBulletColor ?? f.ListBulletColor;
		f.ListBulletSize = o.ListBulletSize ?? f.ListBulletSize;
		f.ListId = o.ListId ?? f.ListId;
		f.ListLegal = o.ListLegal ?? f.ListLegal;
		f.ListTabStop = o.ListTabStop ?? f.ListTabStop;
		f.DefaultTabStop = o.DefaultTabStop ?? f.DefaultTabStop;
		f.RightTabStop = o.RightTabStop ?? f.RightTabStop;
		f.RightTabLeader = o.RightTabLeader ?? f.RightTabLeader;
		// Shading and NoShading are merged as a pair, not separately. An override color replaces
		// the base color and clears NoShading. An override NoShading of true drops any inherited
		// color. If the override has no color and NoShading is not true, both base values are
		// kept.
		if (o.Shading != null)
		{
			f.Shading = o.Shading;
			f.NoShading = null;
		}
		else if (o.NoShading == true)
		{
			f.Shading = null;
			f.NoShading = true;
		}
		// Tabs are combined per position instead of being replaced wholesale, so a style's stops
		// survive unless the override names the same position.
		f.Tabs = MergeTabs(f.Tabs, o.Tabs);
		f.SuppressHyphenation = o.SuppressHyphenation ?? f.SuppressHyphenation;
		return f;
	}

	/// <summary>
	/// Explicit tabs: a per-position union of base and overriding stops — an <c>over</c> stop at a
	/// position replaces the base stop there, others union.
	/// </summary>
	public static List<TabStop> MergeTabs(List<TabStop> under, List<TabStop> over)
	{
		// With no override, a null base stays null instead of becoming empty, so EffectiveTabs can
		// still report that there are no explicit tabs.
		if (over is null)
		{
			return under is null ? null : new List<TabStop>(under);
		}
		// An override on a null base starts from an empty list.
		List<TabStop> result = under is null ? new List<TabStop>() : new List<TabStop>(under);
		foreach (TabStop t in over)
		{
			// Positions within half a unit of each other count as the same stop. For example, an
			// override at 72.3 replaces a base stop at 72.0, but an override at 72.6 keeps both.
			// Removal also runs against stops added earlier in this loop, so a later duplicate in
			// over replaces an earlier one. A Clear entry likewise displaces the base stop at its
			// position, and EffectiveTabs later drops the Clear entry itself. The result is left
			// unsorted.
			result.RemoveAll(u => Math.Abs(u.Position - t.Position) < 0.5);
			result.Add(t);
		}
		return result;
	}

	/// <summary>
	/// The effective explicit stops — <c>clear</c> entries (OOXML's way of removing an inherited
	/// stop) are filtered out; sorted by position — or <c>null</c> for automatic defaults.
	/// </summary>
	public IReadOnlyList<TabStop> EffectiveTabs()
	{
		// No explicit list means automatic defaults.
		if (Tabs is null)
		{
			return null;
		}
		// For example, stops [Left 144, Clear 72, Right 36] become [Right 36, Left 144].
		List<TabStop> v = Tabs.Where(t => t.Kind != TabKind.Clear).OrderBy(t => t.Position).ToList();
		// An empty result, such as a list made only of Clear entries, is treated the same as
		// having no list.
		return v.Count != 0 ? v : null;
	}

	/// <summary>
	/// Every property uses null for unset; Resolve supplies the fallback, such as Left alignment,
	/// line spacing 1.0 under the Multiple rule, and widow control on.
	/// </summary>
	public Alignment? Alignment { get; set; }
	public double? SpaceBefore { get; set; }
	public double? SpaceAfter { get; set; }
	public LineSpacingRule? LineSpacingRule { get; set; }
	public double? LineSpacing { get; set; }
	public double? LeftIndent { get; set; }
	public double? RightIndent { get; set; }
	public double? FirstLineIndent { get; set; }
	public bool? PageBreakBefore { get; set; }
	public bool? KeepWithNext { get; set; }
	public bool? KeepLinesTogether { get; set; }
	public bool? WidowControl { get; set; }
	public ListKind? List { get; set; }
	public int? ListLevel { get; set; }

	// The list-number definition that produced this paragraph's marker.
	public int? ListId { get; set; }

	// <w:isLgl>: legal-style (fully decimal) numbering of the list levels.
	public bool? ListLegal { get; set; }
	/// <summary>
	/// Resolves to 0 when unset.
	/// </summary>
	public double? ListTabStop { get; set; }

	// bullet list's own glyph, e.g. "•", "◦", "▪"
	public string ListBulletText { get; set; }

	// numbered list marker style (<w:numFmt>)
	public NumberFormat? ListNumberFormat { get; set; }

	// Explicit list-marker font override.
	public string ListBulletFont { get; set; }

	// List-marker run color (<w:color>); null = inherit the paragraph's own run color.
	public Rgb? ListBulletColor { get; set; }

	// List-marker run size in points; null = inherit the paragraph's own font size.
	public double? ListBulletSize { get; set; }
	/// <summary>
	/// Resolves to 36 when unset.
	/// </summary>
	public double? DefaultTabStop { get; set; }
	/// <summary>
	/// Resolves to 0, with no leader, when unset.
	/// </summary>
	public double? RightTabStop { get; set; }
	public bool? RightTabLeader { get; set; }
	public double? BottomBorderWidth { get; set; }
	public double? TopBorderWidth { get; set; }
	public double? BottomBorderSpace { get; set; }
	public double? TopBorderSpace { get; set; }
	public double? LeftBorderWidth { get; set; }
	public double? RightBorderWidth { get; set; }
	public double? LeftBorderSpace { get; set; }
	public double? RightBorderSpace { get; set; }
	public Rgb? TopBorderColor { get; set; }
	public Rgb? BottomBorderColor { get; set; }
	public Rgb? LeftBorderColor { get; set; }
	public Rgb? RightBorderColor { get; set; }
	public bool? ContextualSpacing { get; set; }
	/// <summary>
	/// Unset Shading stays null after Resolve; only NoShading drives the merge rule that clears an
	/// inherited color.
	/// </summary>
	public Rgb? Shading { get; set; }
	/// <summary>
	/// True means shading was explicitly removed; MergedWith never leaves it set together with a
	/// Shading color taken from the same override.
	/// </summary>
	public bool? NoShading { get; set; }

	/// <summary>
	/// Explicit tab stops (<c>w:tabs</c>); overridden positionally by <see cref="MergeTabs"/>.
	/// </summary>
	public List<TabStop> Tabs { get; set; }
	public bool? SuppressHyphenation { get; set; }

	/// <summary>
	/// Apply properties of the supplied properties to this instance.
	/// </summary>
	public void Apply(ParagraphFormat o)
	{
		// The merge is computed on a copy and then copied back property by property. Any new
		// property must be added to MergedWith, this list and Resolve, or it will be lost when
		// layers are applied.
		ParagraphFormat f = MergedWith(o);
		this.Alignment = f.Alignment;
		this.SpaceBefore = f.SpaceBefore;
		this.SpaceAfter = f.SpaceAfter;
		this.LineSpacingRule = f.LineSpacingRule;
		this.LineSpacing = f.LineSpacing;
		this.LeftIndent = f.LeftIndent;
		this.RightIndent = f.RightIndent;
		this.FirstLineIndent = f.FirstLineIndent;
		this.PageBreakBefore = f.PageBreakBefore;
		this.KeepWithNext = f.KeepWithNext;
		this.KeepLinesTogether = f.KeepLinesTogether;
		this.WidowControl = f.WidowControl;
		this.List = f.List;
		this.ListLevel = f.ListLevel;
		this.BottomBorderWidth = f.BottomBorderWidth;
		this.TopBorderWidth = f.TopBorderWidth;
		this.DefaultTabStop = f.DefaultTabStop;
		this.RightTabStop = f.RightTabStop;
		this.RightTabLeader = f.RightTabLeader;
		this.BottomBorderSpace = f.BottomBorderSpace;
		this.TopBorderSpace = f.TopBorderSpace;
		this.LeftBorderWidth = f.LeftBorderWidth;
		this.RightBorderWidth = f.RightBorderWidth;
		this.LeftBorderSpace = f.LeftBorderSpace;
		this.RightBorderSpace = f.RightBorderSpace;
		this.TopBorderColor = f.TopBorderColor;
		this.BottomBorderColor = f.BottomBorderColor;
		this.LeftBorderColor = f.LeftBorderColor;
		this.RightBorderColor = f.RightBorderColor;
		this.ContextualSpacing = f.ContextualSpacing;
		this.ListBulletText = f.ListBulletText;
		this.ListBulletFont = f.ListBulletFont;
		this.ListTabStop = f.ListTabStop;
		this.ListBulletColor = f.ListBulletColor;
		this.ListBulletSize = f.ListBulletSize;
		this.ListId = f.ListId;
		this.ListLegal = f.ListLegal;
		this.ListNumberFormat = f.ListNumberFormat;
		this.Shading = f.Shading;
		this.NoShading = f.NoShading;
		// This list is the fresh one built by MergeTabs, so this instance shares no tab list with
		// the override.
		this.Tabs = f.Tabs;
		this.SuppressHyphenation = f.SuppressHyphenation;
	}

	/// <summary>Bake defaults in.</summary>
	public ResolvedParagraphFormat Resolve() => new ResolvedParagraphFormat(
		Alignment: Alignment ?? TorsaLio.Model.Alignment.Left,
		SpaceBefore: SpaceBefore ?? 0,
		SpaceAfter: SpaceAfter ?? 0,
		LineSpacingRule: LineSpacingRule ?? TorsaLio.Model.LineSpacingRule.Multiple,
		LineSpacing: LineSpacing ?? 1.0,
		LeftIndent: LeftIndent ?? 0,
		RightIndent: RightIndent ?? 0,
		FirstLineIndent: FirstLineIndent ?? 0,
		PageBreakBefore: PageBreakBefore ?? false,
		KeepWithNext: KeepWithNext ?? false,
		KeepLinesTogether: KeepLinesTogether ?? false,
		WidowControl: WidowControl ?? true,
		List: List ?? ListKind.None,
		ListLevel: ListLevel ?? 0,
		BottomBorderWidth: BottomBorderWidth ?? 0,
		TopBorderWidth: TopBorderWidth ?? 0,
		DefaultTabStop: DefaultTabStop ?? 36,
		RightTabStop: RightTabStop ?? 0,
		RightTabLeader: RightTabLeader ?? false,
		BottomBorderSpace: BottomBorderSpace ?? 0,
		TopBorderSpace: TopBorderSpace ?? 0,
		ContextualSpacing: ContextualSpacing ?? false,
		ListBulletText: ListBulletText,
		ListBulletFont: ListBulletFont,
		ListTabStop: ListTabStop ?? 0,
		ListBulletColor: ListBulletColor,
		ListBulletSize: ListBulletSize,
		ListId: ListId,
		LeftBorderWidth: LeftBorderWidth ?? 0,
		RightBorderWidth: RightBorderWidth ?? 0,
		LeftBorderSpace: LeftBorderSpace ?? 0,
		RightBorderSpace: RightBorderSpace ?? 0,
		ListNumberFormat: ListNumberFormat.GetValueOrDefault(),
		Shading: Shading,
		Tabs: EffectiveTabs(),
		SuppressHyphenation: SuppressHyphenation ?? false,
		TopBorderColor: TopBorderColor,
		BottomBorderColor: BottomBorderColor,
		LeftBorderColor: LeftBorderColor,
		RightBorderColor: RightBorderColor,
		ListLegal: ListLegal ?? false);
}
