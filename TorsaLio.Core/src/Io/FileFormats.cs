using System.IO.Compression;
using System.Text;
using TorsaLio.Io.Docx;
using TorsaLio.Io.Epub;
using TorsaLio.Io.Html;
using TorsaLio.Io.Markdown;
using TorsaLio.Io.Odf;
using TorsaLio.Io.Pdf;
using TorsaLio.Io.Rtf;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio.Io;

/// <summary>Opens and saves a document by the kind of file it is: the one place the readers and
/// writers are chosen, so every caller (window, verbs, batch) reads and writes alike.</summary>
public static class FileFormats
{
    /// <summary>Converts the legacy Word format; set by the program for the system it runs on, null where none is.</summary>
    public static IDocConverter? DocConverter { get; set; }

    /// <summary>What the reader of the last Load honoured or noticed, to tell the user; null when nothing.</summary>
    public static string? LastImportNote { get; private set; }

    /// <summary>What the last Load found and could not keep (so the file opens as a copy); empty when nothing.</summary>
    public static IReadOnlyList<string> LastImportLost { get; private set; } = Array.Empty<string>();

    /// <summary>Equations the last Load kept as pictures.</summary>
    public static int LastImportEquations { get; private set; }

    /// <summary>What the last Save could not carry into its format; null before any save.</summary>
    public static IReadOnlyList<string>? LastExportNotes { get; private set; }

    /// <summary>The open dialog's patterns: every kind Load reads.</summary>
    public static readonly IReadOnlyList<string> OpenPatterns =
        ["*.docx", "*.doc", "*.odt", "*.rtf", "*.pdf", "*.md", "*.markdown", "*.html", "*.htm", "*.xhtml", "*.txt"];

    /// <summary>Whether writing this file (a path, or an extension with or without its dot) makes a
    /// publication, which the licence governs; saving a working document never does.</summary>
    public static bool IsPublicationOutput(string pathOrExtension)
    {
        string ext = pathOrExtension.Contains('.') ? Path.GetExtension(pathOrExtension) : "." + pathOrExtension;
        return ext.ToLowerInvariant() is ".pdf" or ".epub" or ".odt" or ".xps";
    }

    /// <summary>What a target format can never hold, whatever the file: the notes its writer gives
    /// every document, so a batch report can state them once.</summary>
    public static IReadOnlyList<string> FormatLimits(string extension)
    {
        string ext = (extension.StartsWith('.') ? extension : "." + extension).ToLowerInvariant();
        return ext switch
        {
            ".txt" => [Sentence(L.T("Plain text holds no formatting, pictures, tables or notes; only the words were kept"))],
            ".md" or ".markdown" => [Sentence(L.T("Markdown holds no fonts, sizes, colours or page layout; only the structure was kept"))],
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>The same normalisation ConversionNotes gives every note, so limits and notes compare equal.</summary>
    private static string Sentence(string s)
    {
        string t = char.ToUpperInvariant(s[0]) + s[1..];
        return t.EndsWith('.') ? t : t + ".";
    }

    /// <summary>The kind of file by its content (".docx", ".odt", ".epub", ".rtf", ".pdf", ".doc", ".html"),
    /// whatever its name says; null when the content does not tell.</summary>
    public static string? Sniff(string path)
    {
        byte[] head = new byte[512];
        int n;
        using (var fs = File.OpenRead(path)) n = fs.Read(head, 0, head.Length);
        if (n >= 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4)
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                if (zip.GetEntry("word/document.xml") != null) return ".docx";
                if (zip.GetEntry("mimetype") is { } mt)
                {
                    using var r = new StreamReader(mt.Open());
                    string kind = r.ReadToEnd().Trim();
                    if (kind == "application/vnd.oasis.opendocument.text") return ".odt";
                    if (kind == "application/epub+zip") return ".epub";
                }
                // A package whose main part is not at the usual name.
                if (zip.Entries.Any(e => e.FullName.EndsWith("document.xml", StringComparison.OrdinalIgnoreCase))) return ".docx";
            }
            catch (InvalidDataException) { }
            return null;
        }
        if (n >= 8 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0) return ".doc";
        string start = Encoding.ASCII.GetString(head, 0, n).TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\u00EF', '\u00BB', '\u00BF');
        if (start.StartsWith("{\\rtf", StringComparison.Ordinal)) return ".rtf";
        if (start.StartsWith("%PDF-", StringComparison.Ordinal)) return ".pdf";
        if (start.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || start.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            return ".html";
        return null;
    }

    /// <summary>Reads a document of any kind Load knows. The content decides over the name, so a Word
    /// file named .doc opens as the Word file it is.</summary>
    public static Document Load(string path)
    {
        LastImportNote = null;
        LastImportLost = Array.Empty<string>();
        LastImportEquations = 0;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string? content = null;
        try { content = Sniff(path); } catch (IOException) { throw; } catch { }
        // Text formats cannot be told apart by content, so their name stands unless the content is binary.
        string kind = content ?? ext;
        Document doc;
        switch (kind)
        {
            case ".docx":
            case ".docm":
            case ".dotx":
                doc = DocxReader.Read(path);
                LastImportNote = DocxReader.LastNote;
                LastImportLost = DocxReader.LastLost;
                LastImportEquations = DocxReader.LastEquations;
                break;
            case ".doc":
                doc = ReadLegacy(path);
                break;
            case ".odt":
                doc = OdtReader.Read(path);
                LastImportNote = OdtReader.LastNote;
                break;
            case ".rtf":
                doc = RtfReader.Read(path);
                LastImportNote = RtfReader.LastNote;
                break;
            case ".pdf":
                doc = PdfReader.Read(path);
                LastImportNote = PdfReader.LastNote;
                break;
            case ".md":
            case ".markdown":
                doc = MarkdownReader.Parse(ReadText(path), Path.GetDirectoryName(Path.GetFullPath(path)));
                break;
            case ".html":
            case ".htm":
            case ".xhtml":
                doc = HtmlReader.Parse(ReadText(path));
                break;
            // Formats written but never read say so as NotSupportedException, which a caller that
            // reads its own output back (--resave) takes as "cannot read back".
            case ".epub":
                throw new NotSupportedException(L.T("{0} is an EPUB book; TorsaLio writes EPUB but does not open it.", Path.GetFileName(path)));
            case ".xps":
                throw new NotSupportedException(L.T("{0} is an XPS file; TorsaLio writes XPS but does not open it.", Path.GetFileName(path)));
            default:
                doc = PlainText(ReadText(path));
                break;
        }
        doc.FilePath = path;
        return doc;
    }

    /// <summary>A .doc goes through the converter into a temporary .docx, which is read and removed.</summary>
    private static Document ReadLegacy(string path)
    {
        var conv = DocConverter;
        if (conv is null || !conv.IsAvailable)
            throw new InvalidOperationException(L.T("{0} is in the old Word format (.doc), which needs {1} to convert; it is not available here.",
                Path.GetFileName(path), conv?.Name ?? "LibreOffice"));
        string tmp = Path.Combine(Path.GetTempPath(), "torsalio_" + Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            if (!conv.DocToDocx(Path.GetFullPath(path), tmp) || !File.Exists(tmp))
                throw new InvalidDataException(L.T("{0} could not convert {1}.", conv.Name, Path.GetFileName(path)));
            var doc = DocxReader.Read(tmp);
            LastImportNote = DocxReader.LastNote;
            LastImportLost = DocxReader.LastLost;
            LastImportEquations = DocxReader.LastEquations;
            return doc;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Text in UTF-8 (with or without its mark), else in the system's legacy encoding, read as Latin-1.</summary>
    private static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        {
            // A UTF-16 file carries its byte order mark; anything else undecodable is taken as Latin-1.
            if (bytes.Length >= 2 && (bytes[0] == 0xFF && bytes[1] == 0xFE || bytes[0] == 0xFE && bytes[1] == 0xFF))
                return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>One paragraph per line; tabs stay tabs, a form feed is a page break.</summary>
    public static Document PlainText(string text)
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var p = new Paragraph { StyleId = "Normal" };
            var parts = line.Split('\f');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    if (p.Runs.Count > 0) { doc.Paragraphs.Add(p); p = new Paragraph { StyleId = "Normal" }; }
                    doc.Paragraphs.Add(new Paragraph { StyleId = "Normal", Runs = { Run.PageBreakRun() } });
                }
                var segs = parts[i].Split('\t');
                for (int j = 0; j < segs.Length; j++)
                {
                    if (j > 0) p.Runs.Add(Run.TabRun());
                    if (segs[j].Length > 0) p.Runs.Add(Run.OfText(segs[j]));
                }
            }
            doc.Paragraphs.Add(p);
        }
        // A file ending in a line break would otherwise end in an empty paragraph it never had.
        if (doc.Paragraphs.Count > 1 && doc.Paragraphs[^1].Runs.Count == 0) doc.Paragraphs.RemoveAt(doc.Paragraphs.Count - 1);
        return doc;
    }

    /// <summary>Writes the document in the format its name asks for and returns what that format
    /// could not hold (also kept in <see cref="LastExportNotes"/>). Formats laid out in pages need
    /// <paramref name="formatter"/>; the others ignore it.</summary>
    public static IReadOnlyList<string> Save(Document doc, string path, ILineFormatter? formatter = null,
        ImageData? cover = null, PicturePolicy? pictures = null, EbookStore store = default)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var scope = ConversionNotes.Begin();
        var extra = new List<string>();
        // Formats that cannot hold tracked changes, comments or hidden text get the document as it reads.
        var shown = ext is ".rtf" or ".html" or ".htm" or ".xhtml" or ".md" or ".markdown" or ".txt" ? doc.ForRender() : doc;
        try
        {
            switch (ext)
            {
                case ".docx":
                    DocxWriter.Write(doc, path);
                    break;
                case ".doc":
                    SaveLegacy(doc, path);
                    break;
                case ".rtf":
                    RtfWriter.Write(shown, path);
                    break;
                case ".html":
                case ".htm":
                case ".xhtml":
                    HtmlWriter.Write(shown, path, pictures);
                    break;
                case ".md":
                case ".markdown":
                    extra.AddRange(MarkdownWriter.Write(shown, path).Notes);
                    ConversionNotes.Add(FormatLimits(ext)[0]);
                    break;
                case ".epub":
                    EpubWriter.Write(doc, path, cover, pictures, store);
                    break;
                case ".pdf":
                {
                    var report = PdfWriter.Write(doc, formatter ?? throw new InvalidOperationException(L.T("A PDF is laid out in pages, which needs a formatter.")),
                        path, new PdfExportOptions { Pictures = pictures });
                    extra.AddRange(report.Warnings);
                    break;
                }
                case ".odt":
                    extra.AddRange(OdtWriter.Write(doc, path, formatter is null ? null : new Paginator(formatter).Layout(doc.ForRender())).Notes);
                    break;
                case ".xps":
                    Xps.XpsWriter.Write(new Paginator(formatter ?? throw new InvalidOperationException(L.T("An XPS file is laid out in pages, which needs a formatter.")))
                        .Layout(doc.ForRender()), path);
                    break;
                case ".txt":
                    File.WriteAllText(path, TextOf(shown), new UTF8Encoding(false));
                    if (HasMoreThanText(shown)) ConversionNotes.Add(FormatLimits(ext)[0]);
                    break;
                default:
                    throw new NotSupportedException(L.T("TorsaLio cannot write {0} files.", ext.Length > 0 ? ext : Path.GetFileName(path)));
            }
        }
        finally
        {
            var notes = ConversionNotes.End(scope);
            var all = notes.ToList();
            foreach (var e in extra)
            {
                if (e.Length == 0) continue;
                var s = Sentence(e);
                if (!all.Contains(s)) all.Add(s);
            }
            LastExportNotes = all;
        }
        return LastExportNotes;
    }

    /// <summary>A .doc is written as a .docx first and handed to the converter.</summary>
    private static void SaveLegacy(Document doc, string path)
    {
        var conv = DocConverter;
        if (conv is null || !conv.IsAvailable)
            throw new InvalidOperationException(L.T("Saving in the old Word format (.doc) needs {0}; it is not available here. Save as .docx instead.",
                conv?.Name ?? "LibreOffice"));
        string tmp = Path.Combine(Path.GetTempPath(), "torsalio_" + Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            DocxWriter.Write(doc, tmp);
            if (!conv.DocxToDoc(tmp, Path.GetFullPath(path)))
                throw new IOException(L.T("{0} could not write {1}.", conv.Name, Path.GetFileName(path)));
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>The words as plain text: one line per paragraph, table cells included, a page break
    /// as a form feed (the way <see cref="PlainText(string)"/> reads it back); pictures and note marks leave nothing.</summary>
    private static string TextOf(Document doc)
    {
        var sb = new StringBuilder();
        foreach (var p in doc.WithDropCapsJoined().AllParagraphs())
        {
            foreach (var r in p.Runs)
                switch (r.Kind)
                {
                    case RunKind.Text: sb.Append(r.Text); break;
                    case RunKind.Tab: sb.Append('\t'); break;
                    case RunKind.LineBreak: sb.Append('\n'); break;
                    case RunKind.PageBreak: sb.Append('\f'); break;
                }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Whether plain text loses anything: a picture, a table, a note or any formatting.</summary>
    private static bool HasMoreThanText(Document doc) =>
        doc.Paragraphs.Any(p => p.TableBefore != null || p.Frames.Count > 0
            || p.Runs.Any(r => r.Kind is RunKind.Image or RunKind.FootnoteRef || !r.Format.IsEmpty));
}
