/*
 * Nested types and region-edit helpers for Editor. ApplyTheme reads the character looks before the
 * series theme changes the styles, then hands those looks to Reflatten. Flatten copies paragraphs
 * into a Flat list with page and column breaks removed. BringIn copies missing style chains from
 * another style sheet. Small structs carry the state these helpers share by ref.
 */
using TorsaLio.Layout;
using TorsaLio.Model;
using System.Text.RegularExpressions;

namespace TorsaLio.Editing;

public sealed partial class Editor
{
	public void ApplyTheme(Document theme) =>
		ApplyDocumentWide(doc =>
		{
			// This is read before the theme is applied. Read afterwards, it would already show the
			// theme's styles.
			var looks = CharLooks(doc.Styles);
			SeriesTheme.ApplyTo(doc, theme);
			Reflatten(doc, looks);
		});

	public enum CitationPlace
	{
		Refused,
		InText,
		NewFootnote
	}

	public static readonly string[] SceneBreakOrnaments = ["* * *", "⁂", "❦", "♠", "— — —"];

		public static PasteOption FromOtherPrograms { get; set; }
			= PasteOption.MergeFormatting;
		static readonly double[] WordSizes = [8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72];

		// ── Region edits: band tables and footnotes/endnotes ────────────
		// Breaks have no meaning there.
		static void Flatten(Paragraph source, ref Flat a)
		{
			// A paragraph made only of breaks is dropped entirely. A paragraph with no runs is
			// still copied.
			if (source.Runs.Count > 0 && source.Runs.All(r => StripBreak(r)))
				return;
			var p = source.Clone();
			p.TableBefore = null;
			p.SectionEnd = null;
			var gone = new List<(int start, int length)>();
			int at = 0;
			foreach (var r in p.Runs)
			{
				if (StripBreak(r))
					gone.Add((at, r.Length));
				at += r.Length;
			}
			// Ranges are deleted from the last one back so the earlier offsets stay valid. For
			// runs of 3, 1 (break), 2 and 1 (break), the ranges are (3,1) and (6,1), deleted at 6
			// and then at 3.
			for (int i = gone.Count - 1; i >= 0; i--)
				p.DeleteRange(gone[i].start, gone[i].length);
			a.flat.Add(p);
		}
		internal static bool StripBreak(Run r) => r.Kind is RunKind.PageBreak or RunKind.ColumnBreak;
		/// <summary>
		/// Only the position's offset is clamped to the paragraph length. Minor keeps the raw
		/// offset.
		/// </summary>
		static GoToPlace PlaceInBody(int pi, int off, ref Composed a) =>
			new(TorsaLio.Layout.EditContext.Body,
				new TorsaLio.Layout.DocPosition(pi, Math.Min(off, a.body[pi].Length)),
				pi, off);

		void BringIn(string? id, ref BringInStyles a)
		{
			if (id == null || Document.Styles.Contains(id)
					   || a.from.Get(id) == null)
				return;
			// Nothing in the chain is renamed: a style brought in keeps its own
			// name and its own definitions, and a chain that cycles or orphans is
			// the destination's problem to show, not ours to fix during a paste.
			foreach (Style s in a.from.Chain(id))
				if (!Document.Styles.Contains(s.Id))
				{
					// Each chain member missing here is cloned and sets changed, so the caller can
					// tell the sheet grew.
					Document.Styles.Add(s.Clone());
					a.changed = true;
				}
		}
		public enum CaseChange
	{
		Upper,
		Lower,
		Sentence,
		Title,
		Toggle
	}
	public readonly record struct ChangeInfo(TableCell Cell, List<Paragraph> Band, int Index);
	sealed record SearchSpec(string Needle, bool MatchCase, bool WholeWord,
		bool Pattern, Regex? Rx, bool CrossesMarks);
	public sealed class FormatSample
	{
		public required ResolvedRunFormat Run { get; init; }
		public string? StyleId { get; init; }
		public ParagraphFormat? Paragraph { get; init; }
		/// <summary>
		/// A sample carries paragraph formatting only when it has both a style id and a paragraph
		/// format.
		/// </summary>
		public bool HasParagraph => StyleId is not null && Paragraph is not null;
	}
	public readonly record struct GoToPlace(EditContext Context, DocPosition Position,
											double Major, double Minor);

	struct Flat
	{
		public List<Paragraph> flat;
	}

	struct Composed
	{
		public List<Paragraph> body;
	}

	struct BringInStyles
	{
		public StyleSheet from;
		public bool changed;
	}

}
