/*
 * Gathers the pictures of a document into one numbered list, reports it for people or as JSON, and
 * turns edited JSON back into description changes. Collect walks the stories and numbers each
 * image object the first time it is met, so Report, ToJson and FromJson agree on numbers as long
 * as the document is unchanged between calls. FromJson only reads and returns changes. Apply makes
 * new images from those changes and puts each one in every run and frame that held the old image.
 */
#nullable enable
namespace TorsaLio.Publishing;

using System.Text;
using TorsaLio.L10n;
using System.Text.Json;
using System.Text.Encodings.Web;
using TorsaLio.Model;

/// <summary>The pictures in a document, one list, shared by the describe command and the
/// accessibility check.</summary>
public static class PictureList
{
    public static List<PictureEntry> Collect(Document doc)
    {
        var entries = new List<PictureEntry>();
        // Keyed by reference: one image object used in three paragraphs gives one entry with three
        // places, while two equal but separate objects give two entries.
        var byImage = new Dictionary<ImageData, PictureEntry>(ReferenceEqualityComparer.Instance);
        void Note(string where, ImageData img, bool floating)
        {
            if (!byImage.TryGetValue(img, out var e))
            {
                // The number is taken before the add, so the first picture is 1; Floating comes
                // from the first place found and later uses don't change it.
                e = new PictureEntry { Number = entries.Count + 1, Image = img, Floating = floating };
                byImage[img] = e;
                entries.Add(e);
            }
            e.Where.Add(where);
        }
        string Snippet(Paragraph p)
        {
            // The object replacement character U+FFFC is dropped so a paragraph holding only a
            // picture reads as empty; a 50-character text keeps its first 40 characters plus an
            // ellipsis.
            string t = p.Text.Replace("\uFFFC", "").Trim();
            return t.Length <= 40 ? t : t[..40] + "…";
        }
        foreach (var story in doc.Stories())
            for (int i = 0; i < story.Paragraphs.Count; i++)
            {
                var p = story.Paragraphs[i];
                // Only body paragraphs name a position, and i counts from 1 within its own story.
                string where = story.Kind switch
                {
                    StoryKind.Body => Snippet(p).Length > 0 ? L.T("Paragraph {0}: “{1}”", i + 1, Snippet(p)) : L.T("Paragraph {0}", i + 1),
                    StoryKind.Cell => L.T("In a table cell"),
                    StoryKind.TextBox => L.T("In a text box"),
                    StoryKind.Note => L.T("In a note"),
                    StoryKind.Header => L.T("In a header"),
                    StoryKind.Footer => L.T("In a footer"),
                    _ => story.Kind.ToString(),
                };
                // Runs are scanned before frames, so inline pictures of a paragraph get lower
                // numbers than its floating ones.
                foreach (var r in p.Runs)
                    if (r.Kind == RunKind.Image && r.Image is { } im)
                        Note(where, im, false);
                foreach (var f in p.Frames)
                    if (f.Kind == FrameKind.Picture && f.Image is { } im)
                        Note(where, im, true);
            }
        return entries;
    }

    /// <summary>What the pictures are and where, for a person to write descriptions for.</summary>
    public static string Report(Document doc)
    {
        var sb = new StringBuilder();
        var entries = Collect(doc);
        // A decorative picture never counts as missing, even with a blank description.
        int missing = entries.Count(e => !e.Decorative && string.IsNullOrWhiteSpace(e.Description));
        sb.AppendLine(L.Tn(entries.Count, "{0} picture, {1} without a description.", "{0} pictures, {1} without a description.", missing));
        foreach (var e in entries)
        {
            var (w, h) = e.Pixels;
            // A width of 0 stands for unknown size, and the content type is shown instead.
            sb.Append(e.Number).Append(". ").Append(w > 0 ? $"{w} × {h} px" : e.Image.ContentType)
              .Append(e.Floating ? L.T(", floating") : "").Append(" — ").Append(string.Join("; ", e.Where)).AppendLine();
            sb.Append("   ").AppendLine(e.Decorative ? L.T("decorative (no description needed)") : string.IsNullOrWhiteSpace(e.Description) ? L.T("NO DESCRIPTION") : e.Description);
        }
        return sb.ToString();
    }

    public static string ToJson(Document doc)
    {
        // The keys number, description and decorative are the ones FromJson reads back; where,
        // width and height are only for the reader.
        var list = Collect(doc).Select(e => new { number = e.Number, where = string.Join("; ", e.Where), width = e.Pixels.W, height = e.Pixels.H, description = e.Description, decorative = e.Decorative });
        // Relaxed escaping keeps accented letters and quotes as written, so a person can edit the
        // file directly.
        return JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Change lists of descriptions, as a JSON array of objects each holding a "number",
    /// an optional "description" and an optional boolean "decorative", or as an object mapping
    /// a number to a description.
    /// <para/>An entry that gives no description keeps the picture's current one.</summary>
    public static List<(ImageData Image, string? Description, bool Decorative)> FromJson(Document doc, string json)
    {
        var entries = Collect(doc);
        // Asking for picture 7 of a five-picture document throws with both counts in the message.
        PictureEntry Entry(int number) => entries.FirstOrDefault(v => v.Number == number)
            ?? throw new ArgumentException(L.T("The document has no picture {0}; it has {1}.", number, entries.Count));
        var changes = new List<(ImageData, string?, bool)>();
        using var parsed = JsonDocument.Parse(json);
        if (parsed.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in parsed.RootElement.EnumerateArray())
            {
                if (!item.TryGetProperty("number", out var np)) throw new ArgumentException("Each entry needs a \"number\".");
                var e = Entry(np.GetInt32());
                // Only a JSON true counts: a missing key, false, or the string "true" all give
                // false, so a picture listed without the key is no longer decorative.
                bool decorative = item.TryGetProperty("decorative", out var d) && d.ValueKind == JsonValueKind.True;
                // An entry that does not mention the description leaves it as it is.
                string? description = item.TryGetProperty("description", out var de) && de.ValueKind == JsonValueKind.String
                    ? de.GetString() : e.Description;
                // A number given twice adds two changes; Apply keeps the later one, since it
                // overwrites the map entry.
                changes.Add((e.Image, description, decorative));
            }
        }
        else if (parsed.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in parsed.RootElement.EnumerateObject())
            {
                if (!int.TryParse(prop.Name, out int n)) throw new ArgumentException($"\"{prop.Name}\" is not a picture number.");
                var e = Entry(n);
                // The plain string form always clears the decorative mark.
                if (prop.Value.ValueKind == JsonValueKind.String)
                    changes.Add((e.Image, prop.Value.GetString(), false));
                else if (prop.Value.ValueKind == JsonValueKind.Object)
                {
                    string? description = prop.Value.TryGetProperty("description", out var de) && de.ValueKind == JsonValueKind.String
                        ? de.GetString() : e.Description;
                    bool decorative = prop.Value.TryGetProperty("decorative", out var d) && d.ValueKind == JsonValueKind.True;
                    changes.Add((e.Image, description, decorative));
                }
                else throw new ArgumentException($"Picture {n}: give a description, or an object with \"description\" and \"decorative\".");
            }
        }
        else throw new ArgumentException("The descriptions file must hold a JSON array or object.");
        return changes;
    }

    public static int Apply(Document doc, IEnumerable<(ImageData Image, string? Description, bool Decorative)> changes)
    {
        var map = new Dictionary<ImageData, ImageData>(ReferenceEqualityComparer.Instance);
        foreach (var (img, description, decorative) in changes)
        {
            // A picture marked as decorative has no description; the two never both apply.
            string d = decorative ? "" : (description ?? "").Trim();
            // An image already holding the wanted text and mark is skipped, so it is not counted
            // as changed.
            if (img.Description == d && img.Decorative == decorative) continue;
            // An image is immutable; replace it in the places that refer to it.
            map[img] = new ImageData
            {
                Bytes = img.Bytes, ContentType = img.ContentType, WidthPt = img.WidthPt,
                HeightPt = img.HeightPt, Description = d, Decorative = decorative,
                SvgOriginal = img.SvgOriginal, EquationXml = img.EquationXml,
            };
        }
        // With nothing to replace, the walk over the stories is skipped.
        if (map.Count == 0) return 0;
        foreach (var story in doc.Stories())
            foreach (var p in story.Paragraphs)
            {
                bool touched = false;
                foreach (var r in p.Runs)
                    if (r.Kind == RunKind.Image && r.Image is { } im && map.TryGetValue(im, out var n2)) { r.Image = n2; touched = true; }
                foreach (var f in p.Frames)
                    if (f.Kind == FrameKind.Picture && f.Image is { } im && map.TryGetValue(im, out var n2)) { f.Image = n2; touched = true; }
                // Only paragraphs that actually received a new image are touched.
                if (touched) p.Touch();
            }
        // The count is of images replaced, not of places: one image used in three paragraphs
        // counts as 1.
        return map.Count;
    }

};
