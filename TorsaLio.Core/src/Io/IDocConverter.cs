namespace TorsaLio.Io;

/// <summary>
/// Converts between .doc and .docx.
/// </summary>
public interface IDocConverter
{
    bool IsAvailable { get; }

    /// <summary>
    /// The converter's name as shown in messages.
    /// </summary>
    string Name => "Microsoft Word";

    /// <summary>
    /// Converts docPath into docxPath, the reverse of DocxToDoc, and returns whether it succeeded.
    /// </summary>
    bool DocToDocx(string docPath, string docxPath);

    /// <summary>Convert <paramref name="docxPath"/> to
    /// <paramref name="docPath"/>; returns whether it succeeded.</summary>
    bool DocxToDoc(string docxPath, string docPath);
}
