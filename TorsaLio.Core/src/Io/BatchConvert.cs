using TorsaLio.Model;
using Run = TorsaLio.Model.Run;

namespace TorsaLio.Io;


/// <summary>Walks a folder and converts every readable file in it, into one folder and all one format.</summary>
/// <remarks>
///   A whole directory goes to one archivist or one director as a list of titles — and here it is the
///   opposite of that: this produces the archive, so the whole estate of a family or an association need not be opened
///   one file at a time. Nothing in the source folder is written to: the converted files go to a folder of their own
///   and the original files are never read for longer than it takes to load them.
/// </remarks>
public sealed record BatchItem(
	string Source,
	string? Output,
	bool Converted,
	int Pages,
	int Words,
	string? Error,
	IReadOnlyList<string> Notes,
	string? ImportNote = null)
{
	/// <summary>Converted, with nothing to report.</summary>
	public bool Clean => Converted && Notes.Count == 0;

	/// <summary>The notes that are about this file rather than about what the target format cannot hold.</summary>
	public IReadOnlyList<string> OwnNotes(IReadOnlyList<string> formatLimits) => Notes.Except(formatLimits).ToList();
}

/// <summary>What the batch conversion did, in the order it did it.</summary>
public sealed record BatchResult(
	string SourceFolder,
	string OutputFolder,
	string TargetExtension,
	DateTime When,
	IReadOnlyList<BatchItem> Items)
{
	public int Converted => Items.Count(i => i.Converted);
	public int Failed => Items.Count(i => !i.Converted);
	/// <summary>
	/// Same predicate as OwnNotes: a note that every file of this format gets does not count
	/// against any one file.
	/// </summary>
	public int WithNotes => Items.Count(i => i.Converted && i.Notes.Any(n => !FileFormats.FormatLimits(TargetExtension).Contains(n)));

	// How the files IN THESE FOLDERS were read. Nothing here is a loss — it is what the reader instead honoured, so a folder can still
	// be judged by whether every one of its files turned out well and easily.
	public int WithImportNotes => Items.Count(i => i.Converted && !string.IsNullOrEmpty(i.ImportNote));
	public int Pages => Items.Sum(i => i.Pages);
}

public static class BatchConvert
{
	// Everything the document readers understand, so the whole directory gets found and the rest ignored silently.
	public static readonly string[] Readable =
		[".docx", ".doc", ".odt", ".rtf", ".html", ".htm", ".xhtml", ".md", ".markdown", ".txt"];

	/// <summary>Rejects the two destinations that would mean converting over what you are reading from — the source folder itself,
	/// and, when subfolders are included, a folder inside it — naming the rule. Null is acceptable.</summary>
	public static string? Validate(string sourceFolder, string outputFolder, bool recurse)
	{
		// A path that GetFullPath cannot resolve draws no objection here.
		try
		{
			// Trailing separators are trimmed so "C:\Docs\" and "C:\Docs" compare equal.
			string src = Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string dst = Path.GetFullPath(outputFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
				return L10n.L.T("The destination must be a different folder from the source, so nothing is written over.");
			// The separator is appended so a sibling such as "C:\Docs2" is not taken for a folder
			// inside "C:\Docs". Without subfolders only the top level is read, so a destination
			// inside the source is allowed then.
			if (recurse && dst.StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				return L10n.L.T("With subfolders included, the destination cannot be inside the source folder: its own output would be converted again.");
		}
		catch { }
		return null;
	}

	/// <summary>What the next file on a name collision is called — so a dialog can say so before the folder is touched.
	/// Non-destructive by design: an existing file is never written over, because somebody's 1903 digitisation is a copy of
	/// one, and losing it to a rerun would be the quiet way to lose a copy of a church's records.</summary>
	public static string UniquePath(string path) => Unique(path);

	/// <summary>Converts every file <paramref name="sourceFolder" /> holds, one folder and one format for them all.</summary>
	public static BatchResult Run(string sourceFolder, string outputFolder, string targetExtension,
		Layout.ILineFormatter? formatter = null, bool recurse = false, Action<string>? progress = null)
	{
		string? objected = Validate(sourceFolder, outputFolder, recurse);
		if (objected != null) throw new ArgumentException(objected, nameof(outputFolder));
		// "pdf", ".PDF" and ".pdf" all become ".pdf", the one form used for the output name,
		// FormatLimits and the report.
		string target = targetExtension.StartsWith('.') ? targetExtension.ToLowerInvariant() : "." + targetExtension.ToLowerInvariant();
		Directory.CreateDirectory(outputFolder);
		// The list is built in full before anything is written, so files created during the run
		// are never picked up; sorting by name fixes the order of the report.
		var files = Directory
			.EnumerateFiles(sourceFolder, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
			.Where(f => Readable.Contains(Path.GetExtension(f).ToLowerInvariant()) || Sniffable(f))
			.Where(f => !Path.GetFileName(f).StartsWith('~')) // Word's own lockfiles, which are never a person's document
			.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
			.ToList();
		var items = new List<BatchItem>();
		foreach (string file in files)
		{
			progress?.Invoke(Path.GetFileName(file));
			items.Add(One(file, sourceFolder, outputFolder, target, formatter, recurse));
		}
		return new BatchResult(Path.GetFullPath(sourceFolder), Path.GetFullPath(outputFolder), target, PressTime.Now(), items);
	}

	/// <summary>
	/// Any failure to sniff, such as a locked file, leaves the file out rather than stopping the
	/// batch.
	/// </summary>
	private static bool Sniffable(string path)
	{
		try
		{
			string? ext = FileFormats.Sniff(path);
			return ext != null && Readable.Contains(ext);
		}
		catch { return false; }
	}

	private static BatchItem One(string file, string sourceFolder, string outputFolder, string target,
		Layout.ILineFormatter? formatter, bool recurse)
	{
		string? output = null;
		try
		{
			Document doc = FileFormats.Load(file);
			string? imported = FileFormats.LastImportNote; // what the reader honoured, kept against THIS file before the next one is read

			// A subfolder keeps its place, so firm L's correspondence stays together rather than being converted into one heap.
			string rel = recurse ? Path.GetRelativePath(sourceFolder, Path.GetDirectoryName(file) ?? sourceFolder) : ".";
			// GetRelativePath gives "." for a file directly in the source folder; "a\b.docx" goes
			// to "a\b" plus the target extension under the output folder.
			bool atRoot = rel is "." or "";
			string dir = atRoot ? outputFolder : Path.Combine(outputFolder, rel);
			Directory.CreateDirectory(dir);
			// Sources sharing a stem map to one name: "x.doc" then "x.docx" become "x.pdf" and "x
			// (2).pdf", in name order.
			output = Unique(Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + target));

			int pages = 0;
			// Without a formatter, or when layout throws, pages stays 0 and the report leaves that
			// cell blank.
			if (formatter != null)
				try { pages = new Layout.Paginator(formatter).Layout(doc).PageCount; } catch { }

			FileFormats.Save(doc, output, formatter, null, null, Publishing.EbookStore.Any);
			IReadOnlyList<string>? onExport = FileFormats.LastExportNotes;
			// Copied into a new list here, before the next file's save replaces the last export
			// notes.
			List<string> notes = onExport != null ? [.. onExport] : [];

			// An import note always ends with a full stop, like ConversionNotes sentences; an
			// empty one becomes null.
			return new BatchItem(file, output, true, pages, doc.WordCount(), null, notes, imported is { Length: > 0 } i ? (i.EndsWith('.') ? i : i + ".") : null);
		}
		catch (Exception ex)
		{
			// Output may already hold the chosen path when the failure came later; the report
			// shows "not converted" for it regardless.
			return new BatchItem(file, output, false, 0, 0, ex.Message, Array.Empty<string>());
		}
	}

	private static string Unique(string path)
	{
		if (!File.Exists(path)) return path;
		string dir = Path.GetDirectoryName(path) ?? ".";
		string stem = Path.GetFileNameWithoutExtension(path);
		string ext = Path.GetExtension(path);
		// Numbering starts at 2, so the existing file reads as the first: "Letter (2).pdf",
		// "Letter (3).pdf", and so on.
		for (int n = 2; n < 1000; n++)
		{
			string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
			if (!File.Exists(candidate)) return candidate;
		}
		return path;
	}

	/// <summary>The record of a conversion, as a Document, so it can be saved in the format it describes — which is the whole point of the tool.</summary>
	public static Document Report(BatchResult result)
	{
		var doc = Document.CreateEmpty();
		// Cleared so the title added below is the first paragraph.
		doc.Paragraphs.Clear();
		doc.Info.Title = L10n.L.T("Conversion report");
		doc.Info.Author = "TorsaLio";
		void Add(string text, string style = "Normal") => doc.Paragraphs.Add(new Paragraph(text, style));

		// The same predicate as OwnNotes: a note is not about THIS file when everything in the batch had it, and counting it here would
		// contradict a "clean" the file list in the same window gives it.
		IReadOnlyList<string> limits = FileFormats.FormatLimits(result.TargetExtension);
		IReadOnlyList<string> Own(BatchItem i) => i.Notes.Except(limits).ToList();

		Add(L10n.L.T("Conversion report"), "Title");
		Add(L10n.L.Tn(result.Items.Count, "{0} file found, {1} converted to {2}, {3} could not be read, {4} lost something worth naming.",
			"{0} files found, {1} converted to {2}, {3} could not be read, {4} lost something worth naming.",
			result.Converted, result.TargetExtension, result.Failed, result.WithNotes)
			+ " " + L10n.L.Tn(result.Pages, "{0} page in all. Run {1}.", "{0} pages in all. Run {1}.", PressTime.Display()),
			"Normal");
		Add(L10n.L.T("From: {0}", result.SourceFolder), "Normal");
		Add(L10n.L.T("To: {0}", result.OutputFolder), "Normal");

		// Lifted out of the per-file section: every file converted into the same format, so whatever that format cannot hold
		// is a property of the format alone — yet writing it against each file is what turned a batch that dealt cleanly with
		// 116 of 117 files into a page closer to ten. Stated once, here, it says what the target can and cannot receive at
		// all, and the "Lost" column that remains is then only what is specific to one file.
		if (limits.Count > 0)
		{
			Add(L10n.L.T("What {0} cannot hold", result.TargetExtension), "Heading1");
			Add(L10n.L.T("This is true of every file in this run, whatever was in it."), "Normal");
			foreach (var point in limits)
			{
				var p = new Paragraph(point, "Normal"); p.Format.List = ListKind.Bullet; p.Format.ListLevel = 0;
				doc.Paragraphs.Add(p);
			}
		}

		if (result.Failed > 0)
		{
			Add(L10n.L.T("Could not be converted"), "Heading1");
			Add(L10n.L.T("These files were not written. Nothing was changed in the folder they came from."), "Normal");
			foreach (var i in result.Items.Where(i => !i.Converted))
			{
				Add(Path.GetFileName(i.Source), "Heading2");
				Add(i.Error ?? L10n.L.T("Unknown error."));
			}
		}

		// The same Own predicate decides this section and the Notes column, so a file listed here
		// never shows "clean" in the table.
		if (result.Items.Any(i => i.Converted && Own(i).Count > 0))
		{
			Add(L10n.L.T("Converted, but something did not reach the {0}", result.TargetExtension), "Heading1");
			Add(L10n.L.T("Each of these was written. What is listed under it is what this particular file lost that the others did not — not a fault in the file, and not something the conversion could have avoided."), "Normal");
			foreach (var i in result.Items.Where(i => i.Converted && Own(i).Count > 0))
			{
				Add(Path.GetFileName(i.Source), "Heading2");
				foreach (var n in Own(i))
				{
					var p = new Paragraph(n, "Normal"); p.Format.List = ListKind.Bullet; p.Format.ListLevel = 0;
					doc.Paragraphs.Add(p);
				}
			}
		}

		// How the files were READ. It is noted on the file, not on the conversion, because a different format would have needed
		// the same thing. None of these is a problem with the file.
		if (result.WithImportNotes > 0)
		{
			Add(L10n.L.T("How these were read"), "Heading1");
			Add(L10n.L.T("Nothing here is a loss. It is what the reader made of each file on the way in, so you can tell whether it understood the file the way you would have."), "Normal");
			foreach (var i in result.Items.Where(i => i.Converted && !string.IsNullOrEmpty(i.ImportNote)))
			{
				Add(Path.GetFileName(i.Source), "Heading2");
				var p = new Paragraph(i.ImportNote!, "Normal"); p.Format.List = ListKind.Bullet; p.Format.ListLevel = 0;
				doc.Paragraphs.Add(p);
			}
		}

		Add(L10n.L.T("Every file"), "Heading1");
		var rule = new BorderRule(0.5, Rgb.Black);
		var table = new Table { Top = rule, Bottom = rule, Left = rule, Right = rule, InsideH = rule, InsideV = rule };
		double width = doc.FinalSection.ContentWidth;
		// The fractions sum to 1.00: on a 450 pt content width the columns are 153, 126, 45, 54
		// and 72 pt.
		foreach (double w in new[] { .34, .28, .10, .12, .16 }) table.GridColumns.Add(width * w);
		var head = new TableRow { IsHeader = true };
		string[] headings = [L10n.L.C("report", "File"), L10n.L.C("report", "Result"), L10n.L.C("report", "Pages"), L10n.L.C("report", "Words"), L10n.L.C("report", "Notes")];
		for (int i = 0; i < headings.Length; i++)
		{
			var cell = new TableCell { WidthPt = table.GridColumns[i] };
			var p = new Paragraph(headings[i]); p.Runs[0].Format.Bold = true;
			cell.Paragraphs.Add(p);
			head.Cells.Add(cell);
		}
		table.Rows.Add(head);
		foreach (var i in result.Items)
		{
			var row = new TableRow();
			string[] cells =
			[
				Path.GetFileName(i.Source), i.Converted ? Path.GetFileName(i.Output ?? "") : L10n.L.T("not converted"),
				i.Converted && i.Pages > 0 ? $"{i.Pages}" : "",
				i.Converted ? $"{i.Words:N0}" : "",
				!i.Converted ? L10n.L.T("see above") : Own(i).Count == 0 ? L10n.L.T("clean") : L10n.L.Tn(Own(i).Count, "{0} note", "{0} notes"),
			];
			foreach (string cellText in cells)
			{
				// The count of cells already added is the column index, so the five cells must
				// line up with the five grid columns.
				var cell = new TableCell { WidthPt = table.GridColumns[row.Cells.Count] };
				cell.Paragraphs.Add(new Paragraph(cellText));
				row.Cells.Add(cell);
			}
			table.Rows.Add(row);
		}
		// The table is attached to an empty paragraph, which places it between the "Every file"
		// heading and the closing note.
		doc.Paragraphs.Add(new Paragraph("") { TableBefore = table });

		Add(L10n.L.T("“Clean” means the conversion had nothing to report. It does not mean the file was inspected: open what matters and look at it."), "Normal");
		return doc;
	}
}
