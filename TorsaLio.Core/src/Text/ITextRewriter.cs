namespace TorsaLio.Text;

/// <summary>
/// Author-offered smoothing for a selected passage.
///
/// The rewrite is only ever a *suggestion*: the caller shows it as a tracked
/// change the author accepts or refuses.
/// </summary>
public interface ITextRewriter
{
    /// <summary>
    /// SuggestAsync takes a CancellationToken so a slow suggestion can be abandoned before it
    /// reaches the author.
    /// </summary>
    string Name { get; }

    /// <param name="text">The selected passage, heading excluded.</param>
    /// <param name="instruction">What the author wants (smoother, shorter, a recap).</param>
    Task<string> SuggestAsync(string text, string instruction, CancellationToken ct);
}
