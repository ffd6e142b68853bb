using TorsaLio.Model;
using UglyToad.PdfPig;

namespace TorsaLio.Io.Pdf;

/// <summary>Reads a PDF file into a <see cref="Document"/> through <see cref="PdfImport"/>.</summary>
public static class PdfReader
{
    /// <summary>The note the last import left; null where there was nothing to mention.</summary>
    public static string? LastNote { get; private set; }

    /// <summary>Whether the import is asked to show its pages; handed to <see cref="PdfImport"/> as it stands when a read begins.</summary>
    public static bool ShowPages { get; set; }

    public static Document Read(string path)
    {
        // Cleared first, so a read that throws leaves no note from an earlier one.
        LastNote = null;
        // Taken once, so a change during the read does not reach this import.
        var pages = ShowPages;
        using var document = PdfDocument.Open(path, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        using var import = new PdfImport(document, path, pages);
        var result = import.Build();
        LastNote = import.Note;
        return result;
    }
}
