using System.Text.Json;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>
/// The pages that make a book read as a book rather than as a stream
/// of text: title, copyright, dedication, epigraphs, acknowledgements,
/// about the author, and the publisher's own back matter.
/// </summary>
public sealed class BookPagesOptions
{
    /// <summary>Print a half-title page.</summary>
    public bool HalfTitle { get; set; }

    /// <summary>Which note on AI assistance the book carries.</summary>
    public AiNoteKind AiNote { get; set; }

    /// <summary>A legal notice on the copyright page.</summary>
    public DisclaimerKind Disclaimer { get; set; }

    /// <summary>Printer's key: bottom of the copyright page.</summary>
    public bool PrintersKey { get; set; }

    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Author { get; set; } = "";
    public string TitlePageLine { get; set; } = "";
    public string Edition { get; set; } = "First edition";

    public bool TitlePage { get; set; } = true;
    /// <summary>The copyright notice, printed on the title page's reverse.</summary>
    public bool CopyrightPage { get; set; } = true;

    /// <summary>
    /// The year is the local clock's year when the options are created. It does not change
    /// afterwards.
    /// </summary>
    public int Year { get; set; } = DateTime.Now.Year;
    public string Holder { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Place { get; set; } = "";
    /// <summary>The publisher's own site, shown where the imprint is.</summary>
    public string Website { get; set; } = "";

    public string IsbnPaperback { get; set; } = "";
    /// <summary>The hardback, where there is one — a different ISBN, not the same one twice.</summary>
    public string IsbnHardcover { get; set; } = "";
    public string IsbnEbook { get; set; } = "";
    public string IsbnLargePrint { get; set; } = "";

    /// <summary>Library of Congress Control Number, for a US library to catalogue with.</summary>
    public string Lccn { get; set; } = "";

    /// <summary>
    /// A rights reservation against the training of models on the book,
    /// printed among the notices the book already carries.
    /// </summary>
    public bool AiTrainingClause { get; set; } = true;

    public string AiAssistant { get; set; } = "Claude";
    public string AiMaker { get; set; } = "Anthropic";
    public string AiMakerLegal { get; set; } = "Anthropic, PBC";

    public string PrintedIn { get; set; } = "Printed in the United States of America";

    /// <summary>A line or two naming the press and what it means by the name, where the book carries one.</summary>
    public string PublisherNote { get; set; } = "";

    public string Credits { get; set; } = "";
    /// <summary>A colophon: how the book was set.</summary>
    public bool Colophon { get; set; } = true;

    public string DedicationHeading { get; set; } = "";
    public string Dedication { get; set; } = "";
    public string DedicationSignature { get; set; } = "";
    public string DedicationDate { get; set; } = "";

    public string Epigraph1 { get; set; } = "";
    public string Epigraph1By { get; set; } = "";
    public string Epigraph2 { get; set; } = "";
    public string Epigraph2By { get; set; } = "";

    /// <summary>
    /// Default headings are fixed English text and are not passed through translation.
    /// </summary>
    public string AcknowledgmentsHeading { get; set; } = "Acknowledgments";
    public string Acknowledgments { get; set; } = "";

    public string AboutAuthorHeading { get; set; } = "About the author";
    public string AboutAuthor { get; set; } = "";

    public string AboutPublisherHeading { get; set; } = "";
    public string AboutPublisher { get; set; } = "";

    public string AlsoByHeading { get; set; } = "";
    public string AlsoBy { get; set; } = "";

    public string ClosingHeading { get; set; } = "";
    public string Closing { get; set; } = "";

    /// <summary>
    /// Prefill from a document: title, author, publisher and an ISBN off
    /// its own fields, and the house press's site and notes when the
    /// publisher is that press.
    /// </summary>
    public static BookPagesOptions FromDocument(Document doc)
    {
        // The document's fields are copied as they are, empty ones included.
        var o = new BookPagesOptions
        {
            Title = doc.Info.Title,
            Author = doc.Info.Author,
            Publisher = doc.Info.Publisher,
        };
        // Only an identifier that passes the ISBN check fills the paperback ISBN. Anything else
        // leaves it empty.
        if (EbookStoreRules.IsIsbn(doc.Info.Identifier))
            o.IsbnPaperback = doc.Info.Identifier.Trim();
        if (HouseForm.IsThePress(o.Publisher))
        {
            o.Website = HouseForm.PressWebsite;
            o.PublisherNote = HouseForm.PressNote;
            // The note is copied into this text here. Later edits to PublisherNote do not reach
            // AboutPublisher.
            o.AboutPublisher = HouseForm.PressAbout + "\n" + o.PublisherNote;
        }
        return o;
    }

    /// <summary>
    /// Overrides the options a JSON object names (property names as here, in any case); what it
    /// does not name stays. A name that is no option, or a value of the wrong kind, throws.
    /// </summary>
    public void ApplyJson(string json)
    {
        using var parsed = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException(L.T("The book pages must be a JSON object."));
        foreach (var item in parsed.RootElement.EnumerateObject())
        {
            var property = typeof(BookPagesOptions).GetProperties()
                .FirstOrDefault(p => p.CanWrite && p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException(L.T("\"{0}\" is not a book pages option.", item.Name));
            var v = item.Value;
            try
            {
                object value = property.PropertyType switch
                {
                    var t when t == typeof(string) => v.ValueKind == JsonValueKind.Null ? "" : v.GetString()!,
                    var t when t == typeof(bool) => v.GetBoolean(),
                    var t when t == typeof(int) => v.GetInt32(),
                    var t when t.IsEnum => v.ValueKind == JsonValueKind.Number ? Enum.ToObject(t, v.GetInt32()) : Enum.Parse(t, v.GetString()!, ignoreCase: true),
                    _ => throw new FormatException(L.T("\"{0}\" cannot be set from JSON.", item.Name)),
                };
                property.SetValue(this, value);
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException)
            {
                throw new FormatException(L.T("\"{0}\" has a value of the wrong kind.", item.Name));
            }
        }
    }
}
