using System.Threading.Tasks;
using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>
/// The answer to "may this document be thrown away for another one?", carrying
/// enough to say whether it still holds.
///
/// Dirty and clean are read together, at the one place that decides. A prompt
/// that awaits a person cannot: time passes inside it, and the authority to
/// throw work away has to be the same instant as the work.
/// </summary>
public sealed class ReplaceConsent
{
	readonly Editor _editor;
	// Clean at the asking is the case that matters.
	readonly bool _wasDirty;
	internal ReplaceConsent(Editor editor)
	{
		_editor = editor;
		_wasDirty = editor.IsDirty;
	}
	/// <summary>
	/// Holds only for the editor it was asked of. If it was dirty at the asking, the person already
	/// chose, so it always holds. If it was clean, an edit made since then would be lost without a
	/// prompt, so it holds only while the editor is still clean.
	/// </summary>
	public bool Covers(Editor editor) =>
		ReferenceEquals(editor, _editor) && (_wasDirty || !editor.IsDirty);
}

/// <summary>
/// The decision of whether one document may be discarded to make way for another.
/// </summary>
public static class DocumentSwap
{
	/// <summary>
	/// The caller awaits this and then replaces the document.
	/// </summary>
	public static async Task<ReplaceConsent?> MayReplace(Editor current,
		Func<Task<SaveAnswer>> ask, Func<Task<bool>> save)
	{
		// Nothing to lose, so nobody is asked.
		if (!current.IsDirty)
			return new ReplaceConsent(current);
		var a = await ask();
		if (a == SaveAnswer.Cancel)
			return null;
		// A save that was abandoned by Save As's own prompt reports false, and the
		// document stays where it was.
		return a == SaveAnswer.Save && !await save() ? null : new ReplaceConsent(current);
	}

	/// <summary>
	/// The document a fresh launch starts from: one empty paragraph and nothing
	/// else — no path to write to, and nothing to lose.
	///
	/// Paragraph length is not the test. A document can be empty and still hold an
	/// anchored frame or a table the reader put an empty paragraph on top of, and
	/// replacing it outright would take their words.
	/// </summary>
	public static bool IsUntouched(Editor e)
	{
		var d = e.Document;
		// The paragraph must also have no table before it and no frames; an empty length alone is
		// not enough.
		return !e.IsDirty && d.FilePath == null && d.Paragraphs.Count == 1
			&& d.Paragraphs[0] is { Length: 0, TableBefore: null } p
			&& p.Frames.Count == 0;
	}
}

/// <summary>
/// The recovery file a document left last, kept until the save that covers it.
///
/// Nothing here touches disk; this owns only the question of whether the file
/// still says what the document holds.
/// </summary>
public sealed class AutosaveRecord
{
	// Reference, not content: the record holds it until the save that comes
	// back is the one that asked.
	Document     _doc;
	string?        _path;

		public void Wrote(Document doc, string path)
	{
		_doc  = doc;
		_path = path;
	}
	public string? TakeFor(Document saved)
	{
		// The path comes back only for the same instance that was written. The record is cleared
		// either way, so a second call returns null.
		string? path = ReferenceEquals(saved, _doc) ? _path : null;
		_doc = null!; _path = null;
		return path;
	}
	public void Forget()
	{
		_doc = null!; _path = null;
	}
}
