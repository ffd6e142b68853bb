using TorsaLio.Model;


namespace TorsaLio.Layout;

public sealed partial class Paginator
{
	/// <summary>Per-line widths for a paragraph that flows around floating frames: each
	/// line takes the free segments of the column at its height (further segments are
	/// queued as lines on the same height), drops below top-and-bottom frames and below
	/// frames that leave no usable gap, and honours clearing line breaks.
	/// <paramref name="sameY"/>, <paramref name="bump"/> and <paramref name="seg"/> record
	/// per line whether it shares the previous line's height, how far it was pushed
	/// down, and whether it runs in a narrowed segment.</summary>
	private LineWidthProvider? WrapAround(Document doc, List<PlacedFrame> frames,
		(double left, double width, double firstLineIndent) geo,
		ResolvedParagraphFormat wpf, Paragraph wp, double paraTop,
		out List<bool> sameY, out List<double> bump, out List<bool> seg)
	{
		var syTmp = new List<bool>(); var bpTmp = new List<double>(); var sgTmp = new List<bool>();
		sameY = syTmp; bump = bpTmp; seg = sgTmp;
		double est = _fmt.LineHeight(doc.ResolvedRunFormat(wp, wp.Runs.Count > 0 ? wp.Runs[0].Format : wp.MarkFormat).Resolve());
		// Multiple spacing below 1 is raised to single, so a fallback drop is never less than one
		// natural line.
		double adv = wpf.LineSpacingRule == LineSpacingRule.Exact ? wpf.LineSpacing
			: wpf.LineSpacingRule == LineSpacingRule.Multiple ? est * Math.Max(1.0, wpf.LineSpacing)
			: Math.Max(est, wpf.LineSpacing);
		// From here est is the height of the band tested against frames: the fixed height for
		// Exact, at least the minimum for AtLeast, else the natural height. adv stays the step
		// used when no gap opens.
		est = wpf.LineSpacingRule == LineSpacingRule.Exact ? wpf.LineSpacing
			: wpf.LineSpacingRule == LineSpacingRule.AtLeast ? Math.Max(est, wpf.LineSpacing) : est;
		double yy = paraTop;
		var queue = new Queue<(double x, double w)>();
		int prefixLen = 0;
		// Line ends count the list label; a paragraph with a clearing line break needs
		// the label's length to map them back to run offsets.
		if (wp.Runs.Any(r => r.Kind == RunKind.LineBreak && r.BreakClear != null))
		{
			int bIdx = doc.Paragraphs.IndexOf(wp);
			if (bIdx >= 0) prefixLen = ListPrefix(doc, bIdx, wpf).Length;
		}
		// The first argument is unused, and prev is null for the paragraph's first line. Every
		// call appends exactly one entry to each of sameY, bump and seg.
		return (_, prev) =>
		{
			// Further segments of the previous line's band share its height.
			if (queue.Count > 0)
			{
				var next = queue.Dequeue();
				syTmp.Add(true);
				bpTmp.Add(0);
				sgTmp.Add(true);
				// The returned x is relative to the column's left edge.
				return (next.x - geo.left, next.w);
			}
			double b = 0;
			if (prev != null)
			{
				double prevTop = yy;
				// Passing the line's height as both natural and declared height keeps the
				// multiplier form at natural × spacing, because the declared height is never below
				// the natural one here.
				yy += Advance(prev.Height, wpf, prev.Height);
				// A clearing line break drops the next line below the wrapping frames
				// on the requested side that reach past the previous line.
				if (prefixLen >= 0)
				{
					// Line ends count the label's characters, so subtracting the label length
					// gives the run offset; ClearOf then looks at the character just before it.
					string? cl = ClearOf(wp, prev.End - prefixLen);
					if (cl != null)
					{
						double dropTo = yy;
						double midX = geo.left + geo.width / 2;
						foreach (var f in frames)
						{
							if (f.Wrap == WrapKind.TopAndBottom) continue;
							// Only frames overlapping the span from the previous line's top to the
							// new line's top count. The 0.01 pt absorbs rounding.
							if (f.Bottom <= prevTop + 0.01 || f.Top >= yy - 0.01) continue;
							if (f.Right <= geo.left || f.Left >= geo.left + geo.width) continue;
							// `left` counts frames whose centre lies in the column's left
							// half; `right` symmetric.
							double fCtr = (f.Left + f.Right) / 2;
							// Any other clear value counts the frames on both halves.
							if (cl == "left" && fCtr > midX) continue;
							if (cl == "right" && fCtr < midX) continue;
							if (f.Bottom > dropTo) dropTo = f.Bottom;
						}
						if (dropTo > yy) { b += dropTo - yy; yy = dropTo; }
					}
				}
			}
			// Each pass either returns or moves yy down, so 40 passes cap the search when a
			// paragraph lies under frames.
			for (int guard = 0; guard < 40; guard++)
			{
				double b0 = yy, b1 = yy + est;
				var sub = new List<(double Start, double Width)> { (geo.left, geo.width) };
				bool stop = false;
				string segMode = "bothSides";
				// Each obstruction removes its horizontal extent from every segment it
				// crosses; a top-and-bottom frame pushes the line below it.
				foreach (var f in frames)
				{
					if (f.Bottom <= b0 + 0.01 || f.Top >= b1 - 0.01) continue;
					if (f.Wrap == WrapKind.TopAndBottom)
					{
						double gap = f.Bottom - yy;
						if (gap <= 0) break;
						yy += gap; b += gap; stop = true;
						break;
					}
					// The wrap side of the last frame crossing the band decides which segments are
					// used.
					segMode = f.WrapText;
					var next = new List<(double Start, double Width)>();
					foreach (var (s, w) in sub)
					{
						double e = s + w;
						// For example, a column 0–400 and a frame at 150–250 leave (0, 150) and
						// (250, 150). A frame covering a whole segment removes it.
						if (f.Right <= s || f.Left >= e) { next.Add((s, w)); continue; }
						if (f.Left > s) next.Add((s, f.Left - s));
						if (f.Right < e) next.Add((f.Right, e - f.Right));
					}
					sub = next;
				}
				if (stop) continue;
				// A fragment too narrow for a word is dead space.
				double usable = Math.Max(8, Math.Min(72, geo.width * 0.2));
				sub = sub.Where(t => t.Width >= usable).ToList();
				if (sub.Count == 0)
				{
					// No usable gap at this height — drop to the nearest bottom edge of
					// an overlapping frame, else by one line advance.
					double drop = double.MaxValue;
					foreach (var f in frames)
					{
						if (f.Wrap == WrapKind.TopAndBottom) continue;
						if (f.Bottom > b0 + 0.01 && f.Top < b1 - 0.01 && f.Bottom < drop) drop = f.Bottom;
					}
					// With no overlapping frame bottom below yy, step down one line advance so the
					// loop still makes progress.
					double gap = drop < double.MaxValue && drop > yy + 0.01 ? drop - yy : adv;
					yy += gap;
					b += gap;
					continue;
				}
				// The frame's wrap side picks the segments used: `left` / `right` the
				// extreme one, `largest` the widest, otherwise all of them.
				IReadOnlyList<(double Start, double Width)> used = sub;
				if (sub.Count > 1)
				{
					used = segMode switch
					{
						"left" => new List<(double, double)> { sub[0] },
						"right" => new List<(double, double)> { sub[^1] },
						"largest" => new List<(double, double)> { sub.OrderByDescending(t => t.Width).First() },
						_ => sub,
					};
				}
				// A line counts as narrowed when it has several segments, or when its one segment
				// is shorter than the column or starts right of it.
				bool split = used.Count > 1 || used[0].Width < geo.width - 0.01 || used[0].Start > geo.left + 0.01;
				// The remaining segments are handed out, in order, by the next calls without
				// moving yy.
				for (int sg = 1; sg < used.Count; sg++) queue.Enqueue(used[sg]);
				syTmp.Add(false);
				bpTmp.Add(b);
				sgTmp.Add(split);
				return (used[0].Start - geo.left, used[0].Width);
			}
			syTmp.Add(false); bpTmp.Add(b);
			sgTmp.Add(false);
			// Guard exhausted — fall back to the unadjusted column.
			return (0, geo.width);
		};
	}

	/// <summary>Line advance for a natural height: the fixed value for
	/// <see cref="LineSpacingRule.Exact"/>, at least the minimum for
	/// <see cref="LineSpacingRule.AtLeast"/>, else the multiplier form — applied to a
	/// declared height smaller than the natural one, or to the natural height.</summary>
	private static double Advance(double naturalHeight, ResolvedParagraphFormat pf, double declared = -1)
	{
		// For Multiple 1.5 with natural 14 and declared 12, this gives 14 + 0.5 × 12 = 20 instead
		// of 21, so the extra space scales with the declared height.
		return pf.LineSpacingRule switch
		{
			LineSpacingRule.Exact => pf.LineSpacing,
			LineSpacingRule.AtLeast => Math.Max(naturalHeight, pf.LineSpacing),
			_ => declared > 0 && declared < naturalHeight
				? naturalHeight + (pf.LineSpacing - 1) * declared
				: naturalHeight * pf.LineSpacing,
		};
	}

	// ---- columns ----

	public static (double Left, double Width)[] ColumnBoxes(PageLayout pg, SectionProperties section)
	{
		// A column count of zero or less is treated as one.
		int n = Math.Max(1, section.ColumnCount);
		if (n == 1) return new[] { (pg.ContentLeft, pg.ContentWidth) };
		var boxes = new (double, double)[n];
		// Explicit widths are used only when one is given per column. The last column's space
		// never affects a box.
		if (section.ColumnWidths.Count == n)
		{
			double x = pg.ContentLeft;
			for (int i = 0; i < n; i++)
			{
				boxes[i] = (x, section.ColumnWidths[i].Width);
				x += section.ColumnWidths[i].Width + section.ColumnWidths[i].Space;
			}
		}
		else
		{
			// For example, 500 pt of content, 3 columns and 25 pt spacing give (500 − 50) / 3 =
			// 150 pt columns starting 0, 175 and 350 pt past the content left.
			double cw = (pg.ContentWidth - (n - 1) * section.ColumnSpace) / n;
			for (int i = 0; i < n; i++) boxes[i] = (pg.ContentLeft + i * (cw + section.ColumnSpace), cw);
		}
		return boxes;
	}

	private static (double Left, double Width, double FirstLine)
		ParagraphGeometry((double Left, double Width) box, ResolvedParagraphFormat pf, Paragraph p, Document doc)
	{
		double left = pf.LeftIndent, right = pf.RightIndent, firstLine = pf.FirstLineIndent;
		if (pf.List != ListKind.None && !pf.ListId.HasValue)
		{
			var direct = doc.ResolvedParagraphFormat(p);
			// A list without a numbering definition: unless set on the paragraph,
			// indent 18 pt per level and hang the first line by 18 pt.
			if (direct.LeftIndent == null) left = 18 * (pf.ListLevel + 1);
			if (direct.FirstLineIndent == null) firstLine = -18;
		}
		// Width never drops below 10 pt, even when the indents exceed the box.
		double width = Math.Max(10, box.Width - left - right);
		return (box.Left + left, width, firstLine);
	}

	// ---- pages ----

	private static PageLayout NewPage(int index, int sectionIndex, SectionProperties s, int display, bool isBlank)
	{
		// Mirrored margins: odd display pages have the inside margin on the left;
		// the gutter is added to the inside margin.
		bool odd = display % 2 == 1;
		double bleed = s.Bleed;
		// Bleed widens the page on its outer side and at top and bottom; the content
		// box stays at the text margins.
		double tl = odd ? 0 : bleed;
		double lMargin, rMargin;
		// Without mirroring, the gutter always widens the left margin.
		if (s.MirrorMargins) { lMargin = odd ? s.MarginLeft + s.Gutter : s.MarginRight; rMargin = odd ? s.MarginRight : s.MarginLeft + s.Gutter; }
		else { lMargin = s.MarginLeft + s.Gutter; rMargin = s.MarginRight; }
		// The page grows by one bleed in width and by two in height. The content width and height
		// leave the bleed out.
		return new PageLayout
		{
			Index = index,
			SectionIndex = sectionIndex,
			Section = s,
			DisplayNumber = display,
			DisplayLabel = PageNumbers.Format(display, s.PageNumberFormat),
			IsBlank = isBlank,
			Width = s.PageWidth + bleed,
			Height = s.PageHeight + 2 * bleed,
			TrimLeft = tl,
			TrimTop = bleed,
			ContentLeft = tl + lMargin,
			ContentTop = bleed + s.MarginTop,
			ContentWidth = s.PageWidth - lMargin - rMargin,
			ContentHeight = s.PageHeight - s.MarginTop - s.MarginBottom,
		};
	}

	private static bool EndsWithHyphen(FormattedLine l) => l.Spans.Any(s => s.Start == -2);

	private Cached FormatBody(Document doc, Paragraph p, double width, ResolvedParagraphFormat pf, double firstLine, int index,
		TorsaLio.Layout.LineWidthProvider? perLine = null, string? noteMark = null)
	{
		// A body list without a numbering definition stands where ParagraphGeometry puts it, so its
		// label tab and its stops count from there.
		if (index >= 0 && pf.List != ListKind.None && !pf.ListId.HasValue && doc.ResolvedParagraphFormat(p).LeftIndent == null)
			pf = pf with { LeftIndent = 18 * (pf.ListLevel + 1) };
		// Footnote reference marks join the cache key, so a renumbered note
		// reformats its paragraph.
		var marks = new System.Text.StringBuilder();
		foreach (var r in p.Runs)
			if (r.Kind == RunKind.FootnoteRef)
				marks.Append(r.Note?.Mark ?? noteMark ?? "").Append(',');
		// Everything that changes line breaking must be in the key. Width and indent are rounded
		// to hundredths, so tiny differences still hit the cache.
		var key = $"{marks}|{p.Version}|{doc.FormatVersion}|{width:F2}|{firstLine:F2}|{pf.Alignment}|{pf.LineSpacingRule}|{pf.LineSpacing}|{pf.List}|{ListNumber(doc, index)}|{pf.RightTabStop:F1}|{TabsKey(pf.Tabs)}|{pf.LeftIndent:F1}|{(doc.AutoHyphenation && !pf.SuppressHyphenation ? $"h{doc.HyphenationZone:F0}{doc.ConsecutiveHyphenLimit}{(doc.HyphenateCaps != false ? 1 : 0)}" : "")}";
		Cached? hit = null;
		// Wrapped layouts depend on frame positions that are not in the key, so they neither read
		// nor fill the cache.
		if (perLine == null && _cache.TryGetValue(p, out hit) && hit.Key == key) return hit;
		string prefix = ListPrefix(doc, index, pf);
		var src = BuildSource(doc, p, pf, firstLine, null, prefix, out var obs, noteMark);
		// The prefix always ends in a tab, so a length above 1 means a non-empty label.
		if (prefix.Length > 1 && pf.List != ListKind.None)
		{
			// The label's tab stops at the list tab stop past the label, else at the
			// left indent of a hanging paragraph, else at the next default tab stop.
			var fmt = src.Spans.Count > 0 ? src.Spans[0].Format : src.DefaultFormat;
			double labelW = _fmt.MeasureWidth(prefix.Substring(0, prefix.Length - 1), fmt);
			double hang = pf.LeftIndent + firstLine + labelW;
			// For example, left indent 36, first line −18 and a label 10 wide give hang 28; with
			// no list tab past that, the label tabs to 36. The 0.01 moves a label ending exactly
			// on a default stop to the next stop.
			double target = pf.ListTabStop > hang + 0.01 ? pf.ListTabStop
				: firstLine < 0 && pf.LeftIndent > hang + 0.01 ? pf.LeftIndent
				: Math.Ceiling((hang + 0.01) / doc.DefaultTabStop) * doc.DefaultTabStop;
			// LabelTab is measured from the left indent.
			src.LabelTab = target - pf.LeftIndent;
			src.HasLabel = true;
		}
		// Text beside the images, ignoring object placeholders, joiners and blanks.
		bool textBefore = obs.Count > 0 && src.Text.Trim(new[] { '\uFFFC', '\u2060', ' ', '\t' }).Length > 0;
		// A paragraph holding only images lays out one line per image.
		IReadOnlyList<FormattedLine> lines;
		if (obs.Count == 0 || textBefore)
		{
			lines = _fmt.Format(src, width, perLine);
		}
		else
		{
			var mine = new List<FormattedLine>();
			var runFmt = src.DefaultFormat;
			for (int oi = 0; oi < obs.Count; oi++)
			{
				var ob = obs[oi];
				var img = ob.Item1;
				// An image wider than the wrap width is scaled down to it, aspect kept.
				if (img.WidthPt > width)
				{
					img.HeightPt *= width / img.WidthPt;
					img.WidthPt = width;
				}
				mine.Add(new ImageLine(img, ob.Item2, 1, oi == obs.Count - 1, runFmt));
			}
			lines = mine;
		}
		// Lead holds the label length, the offset WrapAround subtracts to reach run positions.
		foreach (var l in lines) l.Lead = prefix.Length;
		var entry = new Cached(key, src, lines, width, firstLine, pf);
		if (perLine == null) _cache[p] = entry;
		return entry;
	}

	/// <summary>Page- and margin-anchored wrapping frames by page index, each with its
	/// anchor paragraph, so that the frame placement of two layout passes can be
	/// compared.</summary>
	private static Dictionary<int, List<(FloatingFrame Frame, Paragraph Anchor)>> AbsoluteFramePages(DocumentLayout layout)
	{
		var d = new Dictionary<int, List<(FloatingFrame Frame, Paragraph Anchor)>>();
		for (int i = 0; i < layout.Pages.Count; i++)
			foreach (var f in layout.Pages[i].Frames)
			{
				var fr = f.Frame;
				// Frames anchored any other way, or not wrapping, are left out of the comparison.
				if (fr != null && fr.VRef is FrameRef.Page or FrameRef.Margin &&
					fr.Wrap is WrapKind.Square or WrapKind.Tight or WrapKind.Through or WrapKind.TopAndBottom)
				{
					if (!d.TryGetValue(i, out var l)) d[i] = l = new List<(FloatingFrame Frame, Paragraph Anchor)>();
					l.Add((fr, f.Anchor));
				}
			}
		return d;
	}

	private static bool SamePages(Dictionary<int, List<(FloatingFrame Frame, Paragraph Anchor)>> a, Dictionary<int, List<(FloatingFrame Frame, Paragraph Anchor)>>? b)
	{
		// A missing map matches only when no page has such frames.
		if (b == null) return a.Count == 0;
		if (a.Count != b.Count) return false;
		foreach (var (pg, list) in a)
		{
			if (!b.TryGetValue(pg, out var o) || o.Count != list.Count) return false;
			// Frames match by reference, so the same frames on the same pages compare equal
			// whatever their order or position.
			foreach (var (fr, _) in list)
				if (!o.Any(pb => ReferenceEquals(pb.Item1, fr))) return false;
		}
		return true;
	}

	/// <summary>Separator rules between the columns of sections that ask for them: one
	/// per gap whose right-hand column holds text, from the section's first line (or
	/// the content top) down to its end (or the content bottom above the footnotes).</summary>
	private static void AddColumnRules(Document doc, DocumentLayout layout)
	{
		foreach (var pg in layout.Pages)
		{
			if (pg.IsBlank)continue;
			var seen = new List<SectionProperties>();
			foreach (var b in pg.Lines)
			{
				var s = b.ParagraphIndex >= 0 ? doc.SectionFor(b.ParagraphIndex) : pg.Section;
				if (!seen.Contains(s)) seen.Add(s);
			}
			// A page without lines still checks its own section.
			if (seen.Count == 0)seen.Add(pg.Section);
			foreach (var s in seen)
			{
				if (s.ColumnCount < 2 || !s.ColumnSeparator) continue;
				var cols = ColumnBoxes(pg, s);
				var used = new bool[cols.Length];
				double yTop = double.MaxValue, yBot = double.MinValue;
				int lastPara = -1;
				Paragraph? lastParagraph = null;
				foreach (var b in pg.Lines)
				{
					// Lines inside table cells do not vote for a column.
					if (b.Cell != null) continue;
					var bs = b.ParagraphIndex >= 0
						? doc.SectionFor(b.ParagraphIndex)
						: pg.Section;
					if (!ReferenceEquals(bs, s)) continue;
					// A line wider than both the first and the last column spans the
					// columns and does not vote.
					if (b.ColumnWidth > cols[0].Width + 0.5 && b.ColumnWidth > cols[^1].Width + 0.5) continue;
					int gi = -1;
					for (int k = 0; k < cols.Length; k++)
					{
						// The column edges allow a 0.5 pt tolerance.
						if (b.X >= cols[k].Left - 0.5 && b.X < cols[k].Left + cols[k].Width + 0.5) { gi = k; break; }
					}
					if (gi < 0) continue;
					used[gi] = true;
					yTop = Math.Min(yTop, b.Top);
					yBot = Math.Max(yBot, b.Top + b.Advance);
					if (b.ParagraphIndex > lastPara) { lastPara = b.ParagraphIndex; lastParagraph = b.Paragraph; }
				}
				// No rules are drawn unless the first column holds text.
				if (!used[0] || yTop == double.MaxValue) continue;
				bool startsHere = lastPara >= 0 && SectionStartsOnPage(doc, s, pg);
				// The rule stops at the section's text only when a continuous section follows;
				// otherwise it runs to the content bottom. The paragraph that holds the break gets no
				// line of its own, so the section ends here when no line follows up to that paragraph.
				int sectionLast = SectionLastParagraph(doc, s);
				bool endsHere = lastPara >= 0 && lastPara <= sectionLast && NextSectionIsContinuous(doc, sectionLast)
					&& Enumerable.Range(lastPara + 1, sectionLast - lastPara).All(i => layout.LinesOf(i).Count == 0);
				double top = startsHere ? yTop : pg.ContentTop;
				double bot = endsHere
					? yBot + (lastParagraph == null ? 0 : doc.ResolvedParagraphFormat(lastParagraph).Resolve().SpaceAfter)
					: pg.ContentBottom - pg.FootnoteBlock;
				if (bot <= top) continue;
				for (int gi = 0; gi + 1 < cols.Length; gi++)
				{
					if (!used[gi + 1]) continue;
					double gx = cols[gi].Left + cols[gi].Width;
					// The rule sits midway in the gap and is 0.75 pt wide.
					double x = (gx + cols[gi + 1].Left) / 2;
					pg.Decorations.Add(new Decoration(x, top, 0, bot - top, 0.75, Rgb.Black, false, false));
				}
			}
		}
	}

	/// <summary>Index of the paragraph that closes the section, else the document's
	/// last paragraph.</summary>
	private static int SectionLastParagraph(Document doc, SectionProperties section)
	{
		for (int i = 0; i < doc.Paragraphs.Count; i++)
			if (ReferenceEquals(doc.Paragraphs[i].SectionEnd, section)) return i;
		// This is the fallback when no paragraph closes the section.
		return doc.Paragraphs.Count - 1;
	}

	private static bool NextSectionIsContinuous(Document doc, int lastIndex)
	{
		if (lastIndex + 1 >= doc.Paragraphs.Count) return false;
		return doc.SectionFor(lastIndex + 1).Start == SectionStart.Continuous;
	}

	/// <summary>Whether a section begins partway down this page: its first paragraph
	/// owns a line here, and an earlier paragraph has lines on this page too.</summary>
	private static bool SectionStartsOnPage(Document doc, SectionProperties section, PageLayout pg)
	{
		int first = -1;
		for (int i = 0; i < doc.Paragraphs.Count; i++)
			if (ReferenceEquals(doc.SectionFor(i), section)) { first = i; break; }
		if (first < 0) return false;
		bool startsPage = false, earlier = false;
		foreach (var b in pg.Lines)
		{
			if (b.ParagraphIndex == first) startsPage = true;
			else if (b.ParagraphIndex >= 0 && b.ParagraphIndex < first) earlier = true;
		}
		return startsPage && earlier;
	}

	/// <summary>The clear side of the line break run holding the character just before
	/// offset <paramref name="end"/>, or null when that character is not a line
	/// break.</summary>
	private static string? ClearOf(Paragraph p, int end)
	{
		int pos = 0;
		foreach (var r in p.Runs)
		{
			int len = r.Length;
			// end − 1 is the line's last character. An end of zero or less returns null.
			if (end - 1 >= pos && end - 1 < pos + len)
				return r.Kind == RunKind.LineBreak ? r.BreakClear : null;
			pos += len;
		}
		return null;
	}

	/// <summary>Number of a numbered paragraph in its list. With a <c>ListId</c>, it counts
	/// the earlier paragraphs of that list at the same level, from the list's start
	/// value, up to a shallower level; without one, the run of consecutive numbered
	/// paragraphs at its level. Not numbered: 0; out of range: 1.</summary>
	private static int ListNumber(Document doc, int index)
	{
		if (index < 0 || index >= doc.Paragraphs.Count) return 1;
		var p = doc.Paragraphs[index];
		var pf = doc.ResolvedParagraphFormat(p).Resolve();
		if (pf.List != ListKind.Number) return 0;
		int n = 1;
		if (pf.ListId is int id)
		{
			// Counting starts at the list's start value for this level, else 1, and adds one for
			// each earlier item of the same list and level.
			if (pf.ListLevel == 0 && doc.ListStarts.TryGetValue(id, out var start)) n = start;
			else if (pf.ListLevel > 0 && doc.ListStartsAtLevel.TryGetValue((id, pf.ListLevel), out var lvlStart)) n = lvlStart;
			for (int i = index - 1; i >= 0; i--)
			{
				var ppf = doc.ResolvedParagraphFormat(doc.Paragraphs[i]).Resolve();
				if (ppf.List != ListKind.Number) continue;
				if (ppf.ListId == id)
				{
					// A shallower item of the same list ends the count. Other lists and deeper
					// levels are passed over.
					if (ppf.ListLevel < pf.ListLevel) break;
					if (ppf.ListLevel == pf.ListLevel) n++;
				}
			}
			return n;
		}
		for (int i = index - 1; i >= 0; i--)
		{
			var ppf = doc.ResolvedParagraphFormat(doc.Paragraphs[i]).Resolve();
			// Without an id, any unnumbered paragraph or change of level ends the run.
			if (ppf.List != ListKind.Number || ppf.ListLevel != pf.ListLevel) break;
			n++;
		}
		return n;
	}

	/// <summary>The paragraph's list label without its trailing tab.</summary>
	public static string LabelOf(Document doc, int index)
	{
		var pf = doc.ResolvedParagraphFormat(doc.Paragraphs[index]).Resolve();
		return ListPrefix(doc, index, pf).TrimEnd('\t');
	}

	public static string LabelOf(Document doc, List<Paragraph> paras, int index)
	{
		// The document's own paragraph list numbers across the whole document.
		if (ReferenceEquals(paras, doc.Paragraphs)) return LabelOf(doc, index);
		var pf = doc.ResolvedParagraphFormat(paras[index]).Resolve();
		return BandListPrefix(doc, paras, index, pf).TrimEnd('\t');
	}

	/// <summary>List label numbered within a separate paragraph list rather than across
	/// the document.</summary>
	private static string BandListPrefix(Document doc, List<Paragraph> paras, int bi, ResolvedParagraphFormat pf)
	{
		// Bullet labels do not depend on position, so no index is needed.
		if (pf.List == ListKind.Bullet) return ListPrefix(doc, -1, pf);
		if (pf.List != ListKind.Number) return "";
		int n = 0;
		for (int i = 0; i <= bi; i++)
		{
			var ppf = doc.ResolvedParagraphFormat(paras[i]).Resolve();
			if (ppf.List == ListKind.Number && ppf.ListId == pf.ListId && ppf.ListLevel == pf.ListLevel) n++;
		}
		// n includes the paragraph itself. The floor of 1 covers a paragraph whose own format is
		// not counted.
		string num = PageNumbers.Format(Math.Max(1, n), pf.ListLegal ? NumberFormat.Decimal : pf.ListNumberFormat);
		string text = pf.ListBulletText;
		if (string.IsNullOrEmpty(text) || !text.Contains('%')) return num + ".\t";
		var sb = new System.Text.StringBuilder();
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '%' || i + 1 >= text.Length || !char.IsDigit(text[i + 1])) { sb.Append(text[i]); continue; }
			// %1 names level 0. A %N for any other level is dropped here, whereas NumberLabel
			// fills it in.
			int lv = text[i + 1] - '1'; i++;
			if (lv == pf.ListLevel) sb.Append(num);
		}
		return sb.ToString() + "\t";
	}

	private static string ListPrefix(Document doc, int index, ResolvedParagraphFormat pf)
		=> pf.List switch
		{
			ListKind.Bullet => ListPatterns.BulletGlyph(pf.ListBulletText, pf.ListBulletFont) + "\t",
			ListKind.Number => NumberLabel(doc, index, pf) + "\t",
			_ => "",
		};

	private static string NumberLabel(Document doc, int index, ResolvedParagraphFormat pf)
	{
		string num = PageNumbers.Format(ListNumber(doc, index), pf.ListLegal ? NumberFormat.Decimal : pf.ListNumberFormat);
		string text = pf.ListBulletText;
		// Without a %N level text, the label is the number followed by a period.
		if (string.IsNullOrEmpty(text) || !text.Contains('%')) return num + ".";
		// Level text: %N stands for level N's counter (%1 in a level-2 text is the
		// enclosing item's number).
		var sb = new System.Text.StringBuilder();
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '%' || i + 1 >= text.Length || !char.IsDigit(text[i + 1])) { sb.Append(text[i]); continue; }
			int lv = text[i + 1] - '1'; i++;
			if (lv == pf.ListLevel) sb.Append(num);
			else sb.Append(AncestorNumber(doc, index, pf, lv));
		}
		return sb.ToString();
	}
}
