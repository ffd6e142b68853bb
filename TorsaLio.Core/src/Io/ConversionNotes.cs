namespace TorsaLio.Io;

/// <summary>Collects, while a conversion runs, the things the format could not hold.</summary>
/// <remarks>
///   The place that knows WHY lace was dropped is the place that drops it, which is several reader and writer methods
///   away from the batch report that has to say so in the user's language. Threading an out-parameter through all of
///   them would change every signature in the codebase; a scope does not.
/// </remarks>
public static class ConversionNotes
{
	/// <summary>
	/// One sink per thread, so conversions on different threads never mix their notes.
	/// </summary>
	[ThreadStatic] private static List<string>? _sink;

	public static Scope Begin()
	{
		// Scopes nest: each Begin hides the outer list until its End restores it, so scopes must
		// end in reverse order.
		var outer = _sink;
		_sink = [];
		return new Scope(outer);
	}

	/// <summary>Ends the scope and hands back what it collected, outermost-safe.</summary>
	public static IReadOnlyList<string> End(Scope scope)
	{
		var mine = _sink ?? [];
		_sink = scope.Previous;
		return mine;
	}

	/// <summary>Records that something in the source could not be carried across. Repeats are folded: 116 files all losing
	/// the same fancy border need one line, not 116.</summary>
	public static void Add(string what)
	{
		// Outside any scope, notes are dropped.
		if (_sink == null || what.Length == 0) return;
		// Always a whole sentence, whatever the caller passed, so the batch report reads as prose.
		string sentence = char.ToUpperInvariant(what[0]) + what[1..];
		if (!sentence.EndsWith('.')) sentence += ".";
		// Folding compares the normalised sentence, so "lace lost" and "Lace lost." are one note.
		if (!_sink.Contains(sentence)) _sink.Add(sentence);
	}

	public readonly struct Scope
	{
		internal Scope(List<string>? previous) => Previous = previous;
		internal List<string>? Previous { get; }
	}
}
