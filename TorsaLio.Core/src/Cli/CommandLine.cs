namespace TorsaLio.Cli;

/// <summary>One verb's name, how many operands it takes at least, the usage line <c>help</c> prints for it, and whether it
/// runs on Windows only.</summary>
public sealed record VerbSpec(string Name, int MinOperands, string Usage, bool WindowsOnly = false);

/// <summary>
/// A parsed command line: the verb and its spec, its operands and the arguments past them, the interface language, the
/// layout direction, the splash switch, a named file, and an error to print instead of running.
/// </summary>
public sealed class ParsedCommandLine
{
    public string? Verb { get; init; }
    public VerbSpec? Spec { get; init; }
    public string? Lang { get; init; }
    public string? Layout { get; init; }
    public bool NoSplash { get; init; }
    public string? File { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Both lists default to empty, never null, so a command line that sets neither can be counted
    /// and indexed without a check.
    /// </summary>
    public IReadOnlyList<string> Operands { get; init; } = Array.Empty<string>();
    public string[] VerbArgs { get; init; } = Array.Empty<string>();
}
