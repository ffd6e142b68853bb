/*
 * Packs a Document into an EPUB 3 zip: a mimetype entry, a container, the stylesheet, the pictures
 * and cover, one XHTML page per chapter, an optional notes page, a contents page, a navigation
 * document, a legacy NCX and finally the OPF package that lists them all. Write drives everything
 * in a fixed order. It numbers the notes, splits the paragraphs into chapters with Split, stores
 * the pictures, and then builds each chapter with Xhtml while collecting manifest, spine and
 * contents entries as it goes. The thread-static fields carry per-call state from Write into Xhtml
 * and Css, so Write must fill them before those run. The chosen store's rules decide the picture
 * cap, the cover page and the landmarks, and every mismatch with those rules is reported through
 * ConversionNotes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using TorsaLio.Io.Html;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio.Io.Epub
{
    /// <summary>
    /// Writes an EPUB 3: a zip with mimetype, a container, an OPF package, a
    /// navigation document and one XHTML file per chapter. A chapter starts at
    /// a level-1 heading.
    /// </summary>
    public static partial class EpubWriter
    {
        /// <summary>
        /// Maps each stored picture, by reference, to its path under OEBPS. Write fills it before
        /// any chapter is built, and Xhtml reads it for floating picture frames. A frame picture
        /// missing from the map is not written. ThreadStatic gives each thread its own copy, so one
        /// Write call on a thread sees only its own state.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<ImageData, string> ImageNames;
        /// <summary>
        /// The number behind each note's "fn{k}" anchor, counted from 1 with footnotes first and
        /// endnotes after them. For example, with 3 footnotes and 2 endnotes, the endnotes get 4
        /// and 5. It uses reference equality, so two notes with equal content keep separate
        /// numbers.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<Footnote, int> NoteIndex;

        /// <summary>The note whose body is being written now.</summary>
        [ThreadStatic]
        private static Footnote CurrentNote;

        /// <summary>Endnotes go to one document at the end of the book.</summary>
        [ThreadStatic]
        private static bool NotesAtBack;

        /// <summary>
        /// Records, for each note referenced in a chapter, the chapter file it belongs to. Write
        /// fills each chapter's entries just before that chapter's page is built.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<Footnote, string> NoteFile;

        /// <summary>
        /// The gradient index from GradientCss.Index. It must be set before Css runs, because Css
        /// hands it to GradientCss.Rules.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<TextGradient, int> Gradients;

        /// <summary>
        /// Replaces any file at path and writes the whole book in one pass. Every file goes into
        /// the zip as it is made, and the OPF that lists them comes last. Findings for the chosen
        /// store are added to ConversionNotes, not thrown.
        /// </summary>
        public static void Write(Document doc, string path, ImageData cover = null,
            PicturePolicy picturePolicy = null, EbookStore store = EbookStore.Any)
        {
            // What the chosen retailer's upload accepts: the lower of the store's
            // picture cap and the policy's is the cap.
            var rules = EbookStoreRules.For(store);
            // A null policy falls back to the store's default pictures, and the store's pixel cap
            // is then applied to whichever policy is used.
            var poll = (picturePolicy ?? rules.DefaultPictures).WithCap(rules.MaxImagePixels);
            var pics = new PictureSet(poll, keyIds: false);
            // Every later step reads this render copy, not the caller's document. That covers note
            // numbering, chapter splitting, picture collection and the accessibility checks.
            doc = doc.ForRender().WithNestedTablesFlattened();
            // Notes are numbered first, so the NotesInOrder lists read below are in their final
            // order.
            doc.NumberNotes();
            NoteIndex = new Dictionary<Footnote, int>(ReferenceEqualityComparer.Instance);
            // Each pass appends after the current count, so endnotes continue the footnotes'
            // sequence instead of restarting at 1.
            foreach (var n in doc.NotesInOrder(false)) NoteIndex[n] = NoteIndex.Count + 1;
            foreach (var n in doc.NotesInOrder(true)) NoteIndex[n] = NoteIndex.Count + 1;
            // A separate notes page is written only when the document's flag is set and at least
            // one endnote exists; otherwise every note stays with its chapter.
            NotesAtBack = doc.EndnotesByChapter && doc.NotesInOrder(true).Count > 0;
            NoteFile = new Dictionary<Footnote, string>(ReferenceEqualityComparer.Instance);
            // Cleared so that no note left over from an earlier call on this thread is taken as
            // the one being written.
            CurrentNote = null;
            // Chapters are fixed here. Every index below (file names, ids, nav points) follows
            // this list's order.
            var chapters = Split(doc);
            var title = doc.DisplayTitle(path);
            var author = doc.Info.Author;
            // A missing or blank language is written as "en" everywhere: in xml:lang, in
            // dc:language and in the choice of the contents and notes titles.
            var lang = string.IsNullOrWhiteSpace(doc.Info.Language) ? "en" : doc.Info.Language;
            // When the last chapter is only a titled heading without notes of its
            // own, its title becomes the notes document's title and the chapter
            // is dropped.
            string notesTitle = NotesWord(lang);
            // All four conditions must hold: there is more than one chapter, the last one has a
            // title, it references no notes, and every paragraph after its heading is blank with
            // no table. For example, chapters [Intro, One, "Endnotes"], where the last holds only
            // its heading, give a notes page titled "Endnotes" and two chapter files.
            if (NotesAtBack && chapters.Count > 1 && chapters[^1].NavTitle != null
                && ChapterNotes(chapters[^1]).Count == 0
                && chapters[^1].Paragraphs.Skip(1).All(q => q.Text.Trim().Length == 0 && q.TableBefore == null))
            {
                notesTitle = chapters[^1].NavTitle;
                chapters.RemoveAt(chapters.Count - 1);
            }
            // A document without an identifier gets a fresh random UUID URN on each call, so two
            // exports of it carry different identifiers.
            var identifier = string.IsNullOrWhiteSpace(doc.Info.Identifier)
                ? "urn:uuid:" + Guid.NewGuid() : doc.Info.Identifier;
            // Formatted as UTC with the invariant culture, so the stamp is the same whatever the
            // machine's culture. The OPF uses it for both dc:date and dcterms:modified.
            var modified = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

            // ZipFile.Open in Create mode refuses an existing file, so any old file at the path is
            // removed first.
            if (File.Exists(path)) File.Delete(path);
            // Disposing the archive at the end of the method finishes the zip. Every entry below
            // must be written before then.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);

            // mimetype must be first and stored uncompressed.
            using (var s = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
            {
                // The media type goes in as plain ASCII bytes with no line ending.
                var data = Encoding.ASCII.GetBytes("application/epub+zip");
                s.Write(data, 0, data.Length);
            }

            // This points readers to OEBPS/content.opf, which is the last entry this method
            // writes.
            Add(zip, "META-INF/container.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
                "  <rootfiles>\n" +
                "    <rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/>\n" +
                "  </rootfiles>\n" +
                "</container>\n");

            // The gradient index feeds the stylesheet's rules.
            Gradients = GradientCss.Index(doc);
            // Runs after Gradients is set, because Css reads it. The character-style rules follow
            // the fixed stylesheet.
            Add(zip, "OEBPS/styles.css",
                Css(doc) + HtmlWriter.CharStyleCss(doc));

            // Manifest items and spine references build up as files are written and are placed
            // into the OPF at the end.
            var manifest = new StringBuilder();
            var spine = new StringBuilder();

            // Each picture is stored once, under its own name, so an <img> works.
            var imgIds = new Dictionary<ImageData, string>(ReferenceEqualityComparer.Instance);
            // Only the document's own paragraphs are visited, and in each of them both the image
            // runs and the frame pictures.
            foreach (var p in doc.Paragraphs)
                foreach (var img in p.Runs.Where(r => r.Kind == RunKind.Image).Select(r => r.Image)
                             .Concat(p.Frames.Select(fr => fr.Image)))
                {
                    // Reference equality means the same picture object used twice is stored once,
                    // while two equal-looking objects are stored twice.
                    if (img == null || imgIds.ContainsKey(img)) continue;
                    // The picture is prepared under the capped policy, which may choose a
                    // different format and so a different extension.
                    var picked = pics.Prepare(img, img.WidthPt, img.HeightPt);
                    // Names count from 1 in discovery order. For example, the third new picture
                    // prepared as PNG becomes images/img3.png. The manifest id img3 matches
                    // because the count is read after the insert.
                    string file = "images/img" + (imgIds.Count + 1) + "." + picked.Extension;
                    imgIds[img] = file;
                    // Picture bytes are stored without compression.
                    using var stream = zip.CreateEntry("OEBPS/" + file, CompressionLevel.NoCompression).Open();
                    stream.Write(picked.Bytes, 0, picked.Bytes.Length);
                    manifest.Append($"    <item id=\"img{imgIds.Count}\" href=\"{file}\" media-type=\"{picked.ContentType}\"/>\n");
                }
            // The map is published only after every picture has its name, so each Xhtml call below
            // sees the full set.
            ImageNames = imgIds;
            // A picture policy notes its changes for the conversion notes.
            foreach (var note in pics.Notes()) ConversionNotes.Add(note);

            // An explicit cover wins. Otherwise a lone picture opening the document is used, and
            // with neither there is no cover.
            cover ??= DetectCover(doc);
            string coverMeta = "", coverManifest = "";
            // The cover is checked against the store's own rules: too small or a
            // refused format is noted, too large is downsampled and noted.
            if (cover != null)
            {
                // A width of 0 means the size is unknown, and every size check below is then
                // skipped.
                var (cw, ch) = cover.PixelSize();
                // This fires only when the width is below the minimum and the height is also below
                // one and a half times it. With a minimum of 1000, 900×1400 is reported but
                // 900×1600 is not.
                if (rules.CoverMinWidthOrHeight > 0 && cw > 0
                    && cw < rules.CoverMinWidthOrHeight && ch < rules.CoverMinWidthOrHeight * 3 / 2)
                    ConversionNotes.Add(L.T(
                        "The cover is {0} × {1} pixels; {2} asks for at least {3} pixels wide or {4} tall.",
                        cw, ch, EbookStoreRules.DisplayName(store), rules.CoverMinWidthOrHeight,
                        rules.CoverMinWidthOrHeight * 3 / 2));
                // Checks the shorter of the two sides. With a minimum of 1600, a 2400×1500 cover
                // is reported.
                if (rules.CoverMinShortSide > 0 && cw > 0 && Math.Min(cw, ch) < rules.CoverMinShortSide)
                    ConversionNotes.Add(L.T(
                        "The cover is {0} × {1} pixels; {2} asks for at least {3} pixels on its shortest side.",
                        cw, ch, EbookStoreRules.DisplayName(store), rules.CoverMinShortSide));
                // A GIF cover is only reported. It is still written as given.
                if (rules.GifCoverRefused && cover.ContentType == "image/gif")
                    ConversionNotes.Add(L.T(
                        "{0} does not accept a GIF cover; give a JPEG or a PNG.",
                        EbookStoreRules.DisplayName(store)));
                // The product is taken in long so that large sizes cannot overflow int. For
                // example, 4000×3000 gives 12,000,000, which is compared with the cap.
                if (rules.MaxImagePixels > 0 && cw > 0
                    && (long)cw * ch > rules.MaxImagePixels)
                {
                    // The cover is resampled with a Keep policy capped at the store's limit. It is
                    // replaced only when the result says it was actually downsampled.
                    var smaller = PictureResampling.Prepare(cover, 0, 0,
                        PicturePolicy.Keep.WithCap(rules.MaxImagePixels),
                        false, out var changeBefore);
                    if (changeBefore == PictureChange.Downsampled)
                    {
                        var (nw, nh) = smaller.PixelSize();
                        ConversionNotes.Add(L.T(
                            "The cover was reduced from {0} × {1} to {2} × {3} pixels: {4} allows no picture over {5} pixels.",
                            cw, ch, nw, nh, EbookStoreRules.DisplayName(store),
                            rules.MaxImagePixels.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
                        cover = smaller;
                    }
                }
                // The extension is read after any downsampling, so it matches the bytes actually
                // stored.
                var coverFile = "images/cover." + cover.Extension;
                using (var stream = zip.CreateEntry("OEBPS/" + coverFile, CompressionLevel.NoCompression).Open())
                    stream.Write(cover.Bytes, 0, cover.Bytes.Length);
                // The cover-image item is always listed. A cover.xhtml item is added only when the
                // store wants a cover page.
                coverManifest = $"    <item id=\"cover-image\" href=\"{coverFile}\" media-type=\"{cover.ContentType}\" properties=\"cover-image\"/>\n"
                              + (rules.CoverPage
                                 ? "    <item id=\"cover\" href=\"cover.xhtml\" media-type=\"application/xhtml+xml\"/>\n"
                                 : "");
                // The OPF cover pointer is written in every case.
                coverMeta = "    <meta name=\"cover\" content=\"cover-image\"/>\n";
                // The spine is still empty here, so the cover page is its first entry. The
                // contents insertion further down relies on this.
                if (rules.CoverPage) spine.Append("    <itemref idref=\"cover\"/>\n");
                if (rules.CoverPage)
                    Add(zip, "OEBPS/cover.xhtml",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                        "<!DOCTYPE html>\n" +
                        "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"" + lang + "\">\n" +
                        "<head><title>" + Esc(title) + "</title><style>body{margin:0;text-align:center}img{max-width:100%;max-height:100%}</style></head>\n" +
                        "<body><section epub:type=\"cover\"><img src=\"" + coverFile + "\" alt=\"" + Esc(cover.Description.Length > 0 ? cover.Description : "Cover") + "\"/></section></body>\n</html>\n");
            }

            // The contents list is shared by the contents page and the nav document. The NCX keeps
            // its own flat list.
            var toc = new StringBuilder();        // contents page (and the nav doc)
            var ncxPoints = new StringBuilder();  // legacy NCX
            // One counter runs over the chapters and the notes page. It gives each NCX point a
            // unique id and its playOrder.
            int navId = 1;
            for (int i = 0; i < chapters.Count; i++)
            {
                var ch = chapters[i];
                // Three-digit padding: index 0 gives chapter-001.xhtml, which is the name the
                // landmarks link to.
                string file = $"chapter-{i + 1:000}.xhtml";
                // A footnote referenced in this chapter (body or table cell) is
                // written on this page, after the last paragraph.
                foreach (var n in ChapterNotes(ch)) NoteFile[n] = file;
                // The note-to-file entries for this chapter are recorded before its page is built.
                Add(zip, "OEBPS/" + file, Xhtml(doc, ch, title, lang));
                // Manifest ids are ch1, ch2 and so on, and the spine reference uses the same id.
                manifest.Append($"    <item id=\"ch{i + 1}\" href=\"{file}\" media-type=\"application/xhtml+xml\"/>\n");
                spine.Append($"    <itemref idref=\"ch{i + 1}\"/>\n");
                // An untitled chapter, such as text before the first level-1 heading, is still in
                // the spine but has no contents or NCX entry.
                if (ch.NavTitle != null)
                {
                    toc.Append($"      <li><a href=\"{file}\">{Esc(ch.NavTitle)}</a>");
                    // Sub-headings nest one level deep. Their anchors h1, h2 and so on match the
                    // ids Xhtml gives the chapter's level-2 headings in the same order.
                    if (ch.SubHeadings.Count > 0)
                    {
                        toc.Append("\n        <ol>\n");
                        foreach (var (t, id) in ch.SubHeadings)
                            toc.Append($"          <li><a href=\"{file}#{id}\">{Esc(t)}</a></li>\n");
                        toc.Append("        </ol>\n      ");
                    }
                    toc.Append("</li>\n");
                    // The NCX lists only chapter titles; sub-headings appear only in the nav and
                    // contents documents.
                    ncxPoints.Append($"    <navPoint id=\"np{navId}\" playOrder=\"{navId}\"><navLabel><text>{Esc(ch.NavTitle)}</text></navLabel><content src=\"{file}\"/></navPoint>\n");
                    navId++;
                }
            }
            var notesWord = notesTitle;
            // The notes page follows the last chapter in the spine and carries the endnotes that
            // Xhtml leaves out of the chapters.
            if (NotesAtBack)
            {
                var nsb = new StringBuilder();
                nsb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<!DOCTYPE html>\n" +
                    "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"" + lang + "\">\n" +
                    "<head><title>" + Esc(notesWord) + "</title><link rel=\"stylesheet\" type=\"text/css\" href=\"styles.css\"/></head>\n" +
                    "<body>\n" + "<h1>" + Esc(notesWord) + "</h1>\n" +
                    "<section class=\"footnotes\" epub:type=\"endnotes\" role=\"doc-endnotes\">\n");
                // Grouped by name; a named group gets its own heading.
                foreach (var (name, group) in doc.EndnoteGroups())
                {
                    // An unnamed group is written without a heading.
                    if (name.Length > 0)
                        nsb.Append("<h2>").Append(Esc(name)).Append("</h2>\n");
                    foreach (var n in group)
                        if (NoteIndex.TryGetValue(n, out int k))
                        {
                            nsb.Append($"<aside class=\"footnote\" id=\"fn{k}\" epub:type=\"footnote\" role=\"doc-footnote\">\n");
                            // CurrentNote marks the note being rendered while its paragraphs go
                            // through Inline, and is cleared again afterwards.
                            CurrentNote = n;
                            foreach (var p in n.Paragraphs)
                                nsb.Append("<p>").Append(Inline(doc, p)).Append("</p>\n");
                            CurrentNote = null;
                            nsb.Append("</aside>\n");
                        }
                }
                nsb.Append("</section>\n</body>\n</html>\n");
                Add(zip, "OEBPS/notes.xhtml", nsb.ToString());
                manifest.Append($"    <item id=\"notes\" href=\"notes.xhtml\" media-type=\"application/xhtml+xml\"/>\n");
                spine.Append($"    <itemref idref=\"notes\"/>\n");
                toc.Append($"      <li><a href=\"notes.xhtml\">{Esc(notesWord)}</a></li>\n");
                ncxPoints.Append($"    <navPoint id=\"np{navId}\" playOrder=\"{navId}\"><navLabel><text>{Esc(notesWord)}</text></navLabel><content src=\"notes.xhtml\"/></navPoint>\n");
                navId++;
            }
            // The spine is copied to a string so the contents page can be inserted into it.
            string spineBody = spine.ToString();
            // A contents page is written only when at least one chapter or the notes page has a
            // title.
            if (toc.Length > 0)
            {
                Add(zip, "OEBPS/contents.xhtml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<!DOCTYPE html>\n" +
                    "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"" + lang + "\">\n" +
                    "<head><title>" + Esc(ContentsWord(lang)) + "</title><link rel=\"stylesheet\" type=\"text/css\" href=\"styles.css\"/></head>\n" +
                    "<body>\n  <section epub:type=\"toc\" role=\"doc-toc\">\n    <h1>" + Esc(ContentsWord(lang)) + "</h1>\n    <ol class=\"toc\">\n" +
                    toc + "    </ol>\n  </section>\n</body>\n</html>\n");
                manifest.Append("    <item id=\"contents\" href=\"contents.xhtml\" media-type=\"application/xhtml+xml\"/>\n");
                // The contents page goes right after the cover page if there is one, and otherwise
                // first. For example, "cover, ch1, ch2" becomes "cover, contents, ch1, ch2".
                spineBody = (spineBody.StartsWith("    <itemref idref=\"cover\"/>\n", StringComparison.Ordinal)
                    ? "    <itemref idref=\"cover\"/>\n    <itemref idref=\"contents\"/>\n" + spineBody["    <itemref idref=\"cover\"/>\n".Length..]
                    : "    <itemref idref=\"contents\"/>\n" + spineBody);
            }

            // Landmarks for the reader's menu: the contents and the first chapter.
            string landmarks = rules.Landmarks && chapters.Count > 0
                ? "  <nav epub:type=\"landmarks\" hidden=\"hidden\">\n    <h2>Guide</h2>\n    <ol>\n" +
                  "      <li><a epub:type=\"toc\" href=\"" + (toc.Length > 0 ? "contents.xhtml" : "nav.xhtml") + "\">Contents</a></li>\n" +
                  "      <li><a epub:type=\"bodymatter\" href=\"chapter-001.xhtml\">Start</a></li>\n" +
                  "    </ol>\n  </nav>\n"
                : "";

            // Notes about what the chosen retailer asks of this file, reported in
            // the conversion-notes box at the export beside the others.
            if (rules.WantsIsbn && !EbookStoreRules.IsIsbn(identifier))
                ConversionNotes.Add(L.T(
                    "{0} reads the book's ISBN from the identifier in File ▸ Properties or from the file name; this book's identifier is {1}.",
                    EbookStoreRules.DisplayName(store), identifier));
            // Three more HTML files are counted on top of the chapters. With a limit of 300, a
            // book with 297 chapters is reported, since 297 + 3 ≥ 300.
            if (rules.MaxHtmlFiles > 0 && chapters.Count + 3 >= rules.MaxHtmlFiles)
                ConversionNotes.Add(L.T(
                    "The book has {0} chapter files; {1} allows fewer than {2} HTML files.",
                    chapters.Count, EbookStoreRules.DisplayName(store), rules.MaxHtmlFiles));
            // A missing publisher is only reported. The OPF then has no dc:publisher element.
            if (rules.WantsPublisher && doc.Info.Publisher.Length == 0)
                ConversionNotes.Add(L.T(
                    "{0} requires a publisher name in the book's metadata; set it under File ▸ Properties.",
                    EbookStoreRules.DisplayName(store)));
            // The writer is told once what was written for the chosen store.
            switch (store)
            {
                // Only the stores named here get a summary note; any other store value gets none.
                case EbookStore.Kindle:
                    ConversionNotes.Add(L.T(
                        "Written for Amazon Kindle: the cover image without a cover page (Amazon shows the cover itself), a landmarks list for the Kindle menu, pictures at {0} ppi.",
                        poll.Ppi));
                    break;
                case EbookStore.Kobo:
                    ConversionNotes.Add(L.T(
                        "Written for Kobo: a cover page in its own file, pictures at {0} ppi and no more than {1} pixels each, the ISBN expected as the identifier or in the file name.",
                        poll.Ppi, rules.MaxImagePixels.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
                    break;
                case EbookStore.GooglePlay:
                    ConversionNotes.Add(L.T("Written for Google Play Books: a cover page, pictures at {0} ppi.", poll.Ppi));
                    break;
                case EbookStore.Nook:
                    ConversionNotes.Add(L.T("Written for Barnes & Noble (Nook): a cover page, pictures at {0} ppi.", poll.Ppi));
                    break;
                case EbookStore.AppleBooks:
                    ConversionNotes.Add(L.T(
                        "Written for Apple Books: a cover page, pictures at {0} ppi and no more than {1} pixels each, the cover included.",
                        poll.Ppi, rules.MaxImagePixels.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
                    break;
            }
            // The nav document is always written and is the package's required navigation item.
            // With no titled chapters its list is empty.
            Add(zip, "OEBPS/nav.xhtml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE html>\n" +
                "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"" + lang + "\">\n" +
                "<head><title>" + Esc(ContentsWord(lang)) + "</title><link rel=\"stylesheet\" type=\"text/css\" href=\"styles.css\"/></head>\n" +
                "<body>\n  <nav epub:type=\"toc\" id=\"toc\" role=\"doc-toc\">\n    <h1>" + Esc(ContentsWord(lang)) + "</h1>\n    <ol>\n" +
                toc + "    </ol>\n  </nav>\n" + landmarks + "</body>\n</html>\n");

            // The NCX carries the same identifier as the OPF and declares a depth of 1, matching
            // its flat list of points.
            Add(zip, "OEBPS/toc.ncx",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\">\n" +
                "  <head><meta name=\"dtb:uid\" content=\"" + Esc(identifier) + "\"/><meta name=\"dtb:depth\" content=\"1\"/></head>\n" +
                "  <docTitle><text>" + Esc(title) + "</text></docTitle>\n  <navMap>\n" + ncxPoints + "  </navMap>\n</ncx>\n");

            // Accessibility metadata, for every conversion: access modes, the
            // features the book has, and a summary of its pictures' alternative text.
            var pictures = imgIds.Keys.ToList();
            // Counts stored pictures with no description that are not marked decorative. The cover
            // is not counted unless it is also one of those pictures.
            int noAlt = pictures.Count(i => string.IsNullOrWhiteSpace(i.Description) && !i.Decorative);
            // The book counts as navigable when any paragraph has an outline level of 1 or more or
            // carries a tc entry.
            bool anyToc = doc.Paragraphs.Any(p => (doc.Styles.OutlineLevel(p.StyleId) >= 1
                || (p.TcEntries != null && p.TcEntries.Count > 0)));
            var meta = new StringBuilder();
            meta.Append("    <meta property=\"schema:accessMode\">textual</meta>\n");
            // The visual access mode is claimed when there is any picture or a cover.
            if (pictures.Count > 0 || cover != null)
                meta.Append("    <meta property=\"schema:accessMode\">visual</meta>\n");
            // Text alone is sufficient only when no counted picture lacks alternative text.
            meta.Append("    <meta property=\"schema:accessModeSufficient\">")
                .Append(noAlt == 0 ? "textual" : "textual,visual").Append("</meta>\n");
            if (anyToc)
                meta.Append("    <meta property=\"schema:accessibilityFeature\">tableOfContents</meta>\n")
                    .Append("    <meta property=\"schema:accessibilityFeature\">structuralNavigation</meta>\n");
            meta.Append("    <meta property=\"schema:accessibilityFeature\">readingOrder</meta>\n")
                .Append("    <meta property=\"schema:accessibilityFeature\">displayTransformability</meta>\n");
            // The alternativeText feature is claimed only when there are pictures and every one of
            // them has a description or is decorative.
            if (pictures.Count > 0 && noAlt == 0)
                meta.Append("    <meta property=\"schema:accessibilityFeature\">alternativeText</meta>\n");
            meta.Append("    <meta property=\"schema:accessibilityHazard\">none</meta>\n");
            // Example: 3 pictures with 1 lacking alternative text gives "Reflowable text that can
            // be resized and reflowed. 1 of 3 pictures has no alternative text."
            var summary = "Reflowable text that can be resized and reflowed"
                + (anyToc ? ", with a table of contents and headings for navigation" : "")
                + ". "
                + (pictures.Count == 0 ? "No pictures."
                    : noAlt == 0 ? (pictures.Count == 1 ? "The picture carries" : $"All {pictures.Count} pictures carry") + " alternative text."
                    : $"{noAlt} of {pictures.Count} picture{(pictures.Count == 1 ? "" : "s")} {(noAlt == 1 ? "has" : "have")} no alternative text.");
            meta.Append("    <meta property=\"schema:accessibilitySummary\">").Append(Esc(summary)).Append("</meta>\n");
            // L.Tn uses noAlt to choose the singular or the plural wording.
            if (noAlt > 0)
                // A book with pictures lacking alternative text cannot carry the
                // alternativeText feature, so the writer is told the consequence, once.
                ConversionNotes.Add(L.Tn(noAlt,
                    "{0} of {1} pictures has no alternative text; the EPUB's accessibility metadata says so, and a screen reader will announce it only as a picture",
                    "{0} of {1} pictures have no alternative text; the EPUB's accessibility metadata says so, and a screen reader will announce them only as pictures",
                    pictures.Count));

            // Assembled last, because it needs everything gathered above. The cover items come
            // first in the manifest, then nav, ncx and css, then the pictures, chapters, notes and
            // contents in the order they were written.
            Add(zip, "OEBPS/content.opf",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"bookid\" xml:lang=\"" + lang + "\">\n" +
                "  <metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
                "    <dc:identifier id=\"bookid\">" + Esc(identifier) + "</dc:identifier>\n" +
                "    <dc:title>" + Esc(title) + "</dc:title>\n" +
                "    <dc:language>" + lang + "</dc:language>\n" +
                (author.Length > 0 ? "    <dc:creator id=\"creator\">" + Esc(author) + "</dc:creator>\n" : "") +
                (doc.Info.Publisher.Length > 0 ? "    <dc:publisher>" + Esc(doc.Info.Publisher) + "</dc:publisher>\n" : "") +
                "    <dc:date>" + modified + "</dc:date>\n" +
                "    <meta property=\"dcterms:modified\">" + modified + "</meta>\n" +
                coverMeta + meta + "  </metadata>\n" +
                "  <manifest>\n" + coverManifest +
                "    <item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>\n" +
                "    <item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>\n" +
                "    <item id=\"css\" href=\"styles.css\" media-type=\"text/css\"/>\n" +
                manifest + "  </manifest>\n" +
                "  <spine toc=\"ncx\">\n" + spineBody + "  </spine>\n" +
                "</package>\n");
        }

        /// <summary>Every footnote and endnote a chapter references, in its
        /// paragraphs and in the cells of their tables, in document order.</summary>
        private static List<Footnote> ChapterNotes(Chapter ch)
        {
            // The local Scan walks the tables inside table cells through its own recursion. For
            // each paragraph it scans the cells of its table before the paragraph's own runs.
            var list = new List<Footnote>();
            void Scan(Paragraph p)
            {
                if (p.TableBefore is Table bt)
                    foreach (var r in bt.Rows) foreach (var cl in r.Cells)
                        foreach (var cp in cl.Paragraphs) Scan(cp);
                foreach (var r in p.Runs)
                    if (r.Kind == RunKind.FootnoteRef && r.Note is Footnote n && !list.Contains(n))
                        list.Add(n);
            }
            // The order of this list decides the order in which Xhtml writes the notes at the foot
            // of the chapter.
            foreach (var p in ch.Paragraphs) Scan(p);
            return list;
        }

        /// <summary>A single picture as the first paragraph becomes the cover.</summary>
        private static ImageData DetectCover(Document doc)
        {
            // The first paragraph with an image run or non-blank text decides; page breaks and
            // blank paragraphs before it are skipped.
            foreach (var p in doc.Paragraphs)
            {
                if (p.IsPageBreak) continue;
                var runs = p.Runs.Where(r => r.Kind == RunKind.Image
                                             || !string.IsNullOrWhiteSpace(r.Text)).ToList();
                if (runs.Count == 0) continue;
                // Only a paragraph whose sole meaningful run is an image qualifies. A picture with
                // a caption in the same paragraph gives no cover.
                return runs.Count == 1 && runs[0].Kind == RunKind.Image ? runs[0].Image : null;
            }
            return null;
        }

        public static ImageData CoverFromFile(string path)
        {
            // Picks the media type from the extension, lower-cased. Any unrecognised extension is
            // labelled PNG.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            string ct = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                _ => "image/png"
            };
            // The whole file is read into memory. The description "Cover" becomes the cover page's
            // alt text.
            return new ImageData { Bytes = File.ReadAllBytes(path), ContentType = ct, Description = "Cover" };
        }

        /// <summary>
        /// One output page: its contents-list title (null for untitled text), its paragraphs in
        /// order, its level-2 anchors and the paragraphs that start a new page.
        /// </summary>
        private sealed class Chapter
        {
            public string NavTitle;
            public List<Paragraph> Paragraphs = new List<Paragraph>();
            /// <summary>Sub-headings: (nav title, anchor id).</summary>
            public List<(string, string)> SubHeadings = new List<(string, string)>();
            /// <summary>Paragraphs that open a new page after a page break or a
            /// section end inside the chapter.</summary>
            public HashSet<Paragraph> Breaks = new HashSet<Paragraph>(ReferenceEqualityComparer.Instance);
        }

        /// <summary>A chapter starts at each level-1 heading; page breaks and
        /// section ends inside a chapter open a new page.</summary>
        private static List<Chapter> Split(Document doc)
        {
            // Walks the paragraphs once. It carries a pending break and a flag for being inside a
            // displayed table of contents; skipped paragraphs go into no chapter.
            var result = new List<Chapter>();
            var cur = new Chapter();
            bool breakPending = false, inToc = false;
            var paras = doc.Paragraphs;
            for (int ei = 0; ei < paras.Count; ei++)
            {
                var p = paras[ei];
                // A page break, or an empty paragraph that only ends a section, is never written.
                // It only marks the next kept paragraph.
                if (p.IsPageBreak || (p.SectionEnd != null && p.Length == 0))
                {
                    breakPending = true;   // new page on the next real paragraph
                    inToc = false;         // a break ends a displayed table of contents
                    continue;
                }
                // A caption list or an index field is left out.
                {
                    // Skipped paragraphs leave a pending break in place for the next kept
                    // paragraph.
                    var f = p.TocField;
                    if (f != null && (f.CaptionLabel != null || f.IsIndex))
                        continue;
                }
                // A displayed table of contents is replaced by the navigation
                // document, never written into a chapter; so is a "Contents"
                // title just before one.
                if (p.TocField != null) { inToc = true; continue; }
                // A "Contents" line, compared case-insensitively, counts only if one of the next
                // three paragraphs is a table-of-contents field. Near the end of the list fewer
                // are checked, and none on the last paragraph.
                if (!inToc && p.Text.Trim().Equals("Contents", StringComparison.OrdinalIgnoreCase)
                    && Enumerable.Range(ei + 1, Math.Min(3, paras.Count - ei - 1))
                                 .Any(j => paras[j].TocField != null))
                {
                    inToc = true;
                    continue;
                }
                // Inside the displayed table, short plain lines are still part of
                // it; a heading, an entry, a page break, a tab or a long line ends it.
                if (inToc)
                {
                    // Plain paragraphs stay inside the table: no outline level, no tc entries, no
                    // page break before and no tab.
                    if (doc.Styles.OutlineLevel(p.StyleId) <= 0 && p.TcEntries.Count <= 0
                        && !(p.Format.PageBreakBefore ?? false) && !p.Text.Contains('\t'))
                    {
                        // Under 80 characters after trimming, such a line is taken as a table
                        // entry and skipped. A longer one ends the table and is kept.
                        if (p.Text.Trim().Length < 80) continue;
                    }
                    inToc = false;
                }
                int outline = doc.Styles.OutlineLevel(p.StyleId);
                string text = p.Text.Trim();
                // A w:tc entry is a table-of-contents entry even on a paragraph
                // whose style says otherwise; a level-2 entry on a body paragraph
                // becomes a sub-heading of the chapter.
                var tcLvl1 = p.TcEntries.FirstOrDefault(x => x.Level == 1);
                // A level-1 tc entry makes a chapter heading whatever the style says. A level-2
                // entry makes a sub-heading only when the style gives no outline level.
                var tcLvl2 = p.TcEntries.FirstOrDefault(x => x.Level == 2);
                if (tcLvl1 != null) { outline = 1; text = tcLvl1.Text; }
                else if (tcLvl2 != null && outline == 0) { outline = 2; text = tcLvl2.Text; }
                // A level-1 paragraph with no text does not start a chapter; it stays in the
                // current one.
                bool isHeading = outline == 1 && text.Length > 0;
                if (isHeading)
                {
                    // The previous chapter is kept only if it has paragraphs. A heading as the
                    // very first paragraph therefore creates no empty chapter.
                    if (cur.Paragraphs.Count > 0) result.Add(cur);
                    cur = new Chapter { NavTitle = text };
                    // A new chapter is a new file already, so a pending break is dropped instead
                    // of marking its heading.
                    breakPending = false;
                }
                else if (outline == 2 && text.Length > 0)
                {
                    // A level-2 heading gets its own nav entry and anchor inside
                    // the current chapter.
                    cur.SubHeadings.Add((text, "h" + (cur.SubHeadings.Count + 1)));
                }
                // A break is recorded only inside a chapter that already has paragraphs. A
                // chapter's first paragraph never carries one.
                if (breakPending && cur.Paragraphs.Count > 0) cur.Breaks.Add(p);
                // A section end opens a new page at the next paragraph.
                breakPending = p.SectionEnd != null;
                // The heading paragraph itself is the first paragraph of its new chapter.
                cur.Paragraphs.Add(p);
            }
            // The open chapter is closed. An empty document still yields one chapter, so a spine
            // entry always exists.
            if (cur.Paragraphs.Count > 0 || result.Count == 0) result.Add(cur);
            // A book with a single untitled chapter gets "Text" as its title, so the contents and
            // NCX are not empty.
            if (result.Count == 1 && result[0].NavTitle == null)
                result[0].NavTitle = "Text";
            return result;
        }

        private static string Css(Document doc)
        {
            doc.Styles.ResolveRun("Normal").Resolve();
            // Gradient rules come first, then fixed rules. The class names here are the ones Xhtml
            // writes: first, body, noindent, center, right, blank, pb, h7 to h9, title, subtitle,
            // scene, frame, textbox, float, dropcap and sw.
            return GradientCss.Rules(Gradients)
                + "body { font-family: serif; line-height: 1.4; margin: 0 5%; }\n"
                + "p { margin: 0 0 0.6em 0; text-align: justify; }\n"
                + "p.first, p.noindent { text-indent: 0; }\n"
                + "p.body { text-indent: 1.5em; margin: 0; }\n"
                + "aside.textbox { border: 1px solid #888; padding: 0.5em; margin: 0.6em 0; }\n"
                + "div.frame { border: 1px solid #888; padding: 0.5em; margin: 0.6em auto; width: 80%; }\n"
                + "span.dropcap { float: left; line-height: 0.8; margin: 0.04em 0.08em 0 0; }\n"
                + "div.scene { text-align: center; text-indent: 0; margin: 1em 0; page-break-after: avoid; }\n"
                + "figure.float { margin: 0.6em 0; text-align: center; }\n"
                + "p.center { text-align: center; text-indent: 0; }\n"
                + "p.right { text-align: right; text-indent: 0; }\n"
                + "p.blank { margin: 0; }\n"
                + "h1 { font-size: 1.6em; text-align: center; margin: 2em 0 1em 0; page-break-before: always; }\n"
                + ".pb { page-break-before: always; break-before: page; }\n"
                + "h2 { font-size: 1.3em; margin: 1.5em 0 0.6em 0; }\n"
                + "h3 { font-size: 1.1em; margin: 1.2em 0 0.4em 0; }\n"
                + "h4 { font-size: 1.05em; margin: 1.1em 0 0.4em 0; }\n"
                + "h5 { font-size: 1em; margin: 1em 0 0.3em 0; font-style: italic; }\n"
                + "h6 { font-size: 1em; margin: 1em 0 0.3em 0; }\n"
                + "p.h7, p.h8, p.h9 { text-indent: 0; font-weight: bold; margin: 1em 0 0.3em 0; }\n"
                + "p.h8, p.h9 { font-size: 0.95em; }\n"
                + "p.h9 { font-weight: normal; font-style: italic; }\n"
                + "p.title { font-size: 2em; text-align: center; margin: 3em 0 1em 0; font-weight: bold; }\n"
                + "p.subtitle { font-size: 1.2em; text-align: center; font-style: italic; margin: 0 0 2em 0; }\n"
                + "blockquote { margin: 1em 2em; font-style: italic; }\n"
                + "pre { font-family: monospace; font-size: 0.9em; white-space: pre-wrap; }\n"
                + "ul, ol { margin: 0.6em 0; padding-left: 1.5em; }\n"
                + ".footnotes { margin-top: 2em; padding-top: 0.6em; border-top: 1px solid #999; font-size: 0.88em; }\n"
                + ".footnotes p { margin: 0.2em 0; text-indent: 0; }\n"
                + ".notemark { margin-right: 0.3em; }\n"
                + "ol.toc { list-style: none; padding-left: 0; }\n"
                + "ol.toc li { margin: 0 0 0.55em 0; }\n"
                + "ol.toc ol { list-style: none; padding-left: 1.2em; margin: 0.3em 0; font-size: 0.95em; }\n"
                + "li { margin: 0 0 0.3em 0; }\n"
                + "table.sw { border-collapse: collapse; margin: 0.8em 0; width: 100%; }\n"
                + "table.sw td, table.sw th { border: 1px solid #888; padding: 0.2em 0.4em; vertical-align: top; text-align: left; font-size: 0.9em; }\n";
        }

        /// <summary>
        /// Builds one chapter page. It walks the chapter's paragraphs while keeping a list open
        /// across items, and holds back a drop cap for the next paragraph. It then appends the
        /// chapter's notes.
        /// </summary>
        private static string Xhtml(Document doc, Chapter ch, string bookTitle, string lang)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<!DOCTYPE html>\n" +
                "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"" + lang + "\">\n" +
                "<head>\n  <title>" + Esc(ch.NavTitle ?? bookTitle) + "</title>\n" +
                "  <link rel=\"stylesheet\" type=\"text/css\" href=\"styles.css\"/>\n</head>\n<body>\n");

            // Counts level-2 headings so their ids h1, h2 and so on match the anchors Split put in
            // the contents list.
            int subIndex = 0;
            bool openList = false;
            ListKind openKind = ListKind.None;
            // True at the start and after any heading or scene break. It makes the next indented
            // paragraph unindented.
            bool firstAfterHeading = true;
            // Filled when a drop-cap paragraph is met and emptied by In when it is prefixed to the
            // next written paragraph.
            string dropCap = "";   // pending <span class="dropcap">
            // A dropcap frame contributes its run to the first paragraph written
            // after it, enlarged to span the lines asked for.
            string In(Paragraph p)
            {
                // Every call that goes through In, rather than Inline directly, can take the
                // pending drop cap.
                string s = Inline(doc, p);
                // The drop cap is used once and then cleared.
                if (dropCap.Length > 0) { s = dropCap + s; dropCap = ""; }
                return s;
            }
            foreach (var p in ch.Paragraphs)
            {
                // The direct format resolved against the paragraph's style; the
                // outline level is the style's own.
                var pf = doc.ResolvedParagraphFormat(p).Resolve();
                int level = doc.Styles.OutlineLevel(p.StyleId);
                // A level-2 tc entry on a body paragraph, even an otherwise empty one, makes it a
                // sub-heading, as Split counts it.
                bool tcSub = level == 0 && !p.TcEntries.Any(x => x.Level == 1)
                    && p.TcEntries.FirstOrDefault(x => x.Level == 2) is { } tc2 && tc2.Text.Length > 0;
                // This makes such a paragraph an h2 below, even when empty, because the
                // empty-paragraph branch excludes it.
                if (tcSub) level = 2;
                string styleId = p.StyleId ?? "";
                // A break before this paragraph opens a new page here.
                string bClass = ch.Breaks.Contains(p) ? " pb" : "";
                // bClass is for appending to an existing class attribute; bAttr is a whole
                // attribute for elements that have none.
                string bAttr = bClass.Length > 0 ? " class=\"pb\"" : "";

                // A list paragraph is always an item. The frame, table and heading handling below
                // does not apply to it.
                if (pf.List != ListKind.None)
                {
                    // A new list opens when none is open, when the kind changes, or when this item
                    // starts a new page, which splits a list at the break.
                    if (!openList || openKind != pf.List || bClass.Length > 0)
                    {
                        if (openList) sb.Append(openKind == ListKind.Bullet ? "</ul>\n" : "</ol>\n");
                        sb.Append(pf.List == ListKind.Bullet ? "<ul" : "<ol").Append(bAttr)
                          .Append(OlStyle(pf.ListNumberFormat)).Append(">\n");
                        openList = true; openKind = pf.List;
                    }
                    // An item can carry a pending drop cap through In.
                    sb.Append("  <li>").Append(In(p)).Append("</li>\n");
                    continue;
                }

                // Any non-list paragraph closes the open list before its own markup.
                if (openList)
                {
                    sb.Append(openKind == ListKind.Bullet ? "</ul>\n" : "</ol>\n");
                    openList = false;
                }

                // A floating frame — a picture or a box — is written before the
                // paragraph that carries it.
                foreach (var frame in p.Frames)
                {
                    // A picture frame is written only when its picture was stored in the image
                    // map. A decorative picture is marked presentational.
                    if (frame.Kind == FrameKind.Picture && frame.Image is ImageData fim &&
                        ImageNames != null && ImageNames.TryGetValue(fim, out string fsrc))
                    {
                        sb.Append($"<figure class=\"float\"><img src=\"{fsrc}\" alt=\"{Esc(fim.Description)}\"{(fim.Decorative ? " role=\"presentation\"" : "")} style=\"max-width:100%\"/></figure>\n");
                    }
                    else if (frame.Kind == FrameKind.TextBox)
                    {
                        // Text-box paragraphs go straight through Inline, so they never take a
                        // pending drop cap.
                        sb.Append("<aside class=\"textbox\">");
                        foreach (var bp in frame.Paragraphs)
                            sb.Append("<p>").Append(Inline(doc, bp)).Append("</p>");
                        sb.Append("</aside>\n");
                    }
                }
                var fr0 = p.Frame;
                // The drop-cap paragraph is not written on its own. It becomes a span sized for
                // the requested number of lines.
                if (fr0 != null && fr0.IsDropCap)
                {
                    // The font size grows 1.4em per extra line. For 3 lines, 2×1.4+0.72 = 3.52,
                    // and 3.52/0.68 gives "5.18em"; 0 or 1 line gives "1.06em". The invariant
                    // culture keeps the decimal point a dot.
                    int lines = Math.Max(1, fr0.Lines);
                    double font = (lines - 1) * 1.4 + 0.72;
                    dropCap = FormattableString.Invariant($"<span class=\"dropcap\" style=\"font-size:{font / 0.68:0.00}em\">") + Inline(doc, p) + "</span>";
                    continue;   // merged into the following paragraph
                }
                // A positioned text frame is written as a framed block.
                if (p.Frame != null && p.Length > 0)
                {
                    // A positioned frame with text becomes a bordered block and takes no heading
                    // or paragraph class.
                    sb.Append("<div class=\"frame\"><p>").Append(In(p)).Append("</p></div>\n");
                    continue;
                }

                // The table is written before the paragraph that carries it.
                var t = p.TableBefore;
                if (t != null)
                {
                    // The page break lands on the first thing of the paragraph:
                    // the table, not the paragraph that carried its mark.
                    sb.Append("<table class=\"sw").Append(bClass).Append("\">\n");
                    // The break is used by the table, so the paragraph that follows is not marked
                    // again.
                    bClass = ""; bAttr = "";
                    foreach (var r in t.Rows)
                    {
                        sb.Append("  <tr>");
                        foreach (var c in r.Cells)
                        {
                            string cell = r.IsHeader ? "th" : "td";
                            // Cell shading becomes an inline background colour in hex.
                            string bg = c.Shading is { } bgc ? " style=\"background:#" + bgc.ToHex() + "\"" : "";
                            // Only spans over one column get a colspan.
                            string span = c.GridSpan > 1 ? $" colspan=\"{c.GridSpan}\"" : "";
                            sb.Append($"<{cell}{span}{bg}>");
                            for (int ci = 0; ci < c.Paragraphs.Count; ci++)
                            {
                                // A cell's paragraphs are joined with line breaks inside one cell,
                                // not written as separate paragraphs.
                                if (ci > 0) sb.Append("<br/>");
                                sb.Append(Inline(doc, c.Paragraphs[ci]));
                            }
                            sb.Append($"</{cell}>");
                        }
                        sb.Append("</tr>\n");
                    }
                    sb.Append("</table>\n");
                }

                // An empty paragraph becomes a rule or a blank line. The tc sub-heading case is
                // excluded so it can still become an h2.
                if (p.Length == 0 && !tcSub)
                {
                    // A rule that stood alone on its paragraph renders as the
                    // horizontal rule it was; other empty paragraphs get a blank line.
                    if (p.Rule is HorizontalRule hr && !hr.IsPicture && p.Length == 0)
                    {
                        sb.Append("<hr/>\n");
                        continue;
                    }
                    // A non-breaking space keeps the blank paragraph from collapsing to no height.
                    sb.Append("<p class=\"blank").Append(bClass).Append("\">&#160;</p>\n");
                }
                else if (level == 1)
                {
                    // An h1 never carries the pb class, since a chapter's first paragraph is never
                    // marked. The h1 stylesheet rule breaks the page anyway.
                    sb.Append("<h1>").Append(In(p)).Append("</h1>\n");
                    firstAfterHeading = true;
                }
                else if (level == 2)
                {
                    // Counts every level-2 heading written here to build its id.
                    subIndex++;
                    sb.Append("<h2 id=\"h").Append(subIndex).Append("\"").Append(bAttr).Append(">").Append(In(p)).Append("</h2>\n");
                    firstAfterHeading = true;
                }
                else if (level >= 3 && level <= 6) 
                {
                    // Levels 3 to 6 map straight onto h3 to h6.
                    sb.Append("<h").Append(level).Append(bAttr).Append(">").Append(In(p)).Append("</h").Append(level).Append(">\n");
                    firstAfterHeading = true;
                }
                else if (level >= 7)
                {
                    // HTML has no h7-h9; deeper levels are paragraphs marked as
                    // headings of that level.
                    sb.Append("<p class=\"h").Append(level).Append(bClass.Length > 0 ? " pb" : "")
                      .Append("\" role=\"heading\" aria-level=\"").Append(level).Append("\">")
                      .Append(In(p)).Append("</p>\n");
                    // Level 8 gives class "h8", role heading and aria-level 8.
                    firstAfterHeading = true;
                }
                else if (p.IsSceneBreak)
                {
                    // A scene break is a centred separator, and the next paragraph starts
                    // unindented.
                    sb.Append("<div class=\"scene").Append(bClass).Append("\" role=\"separator\">")
                      .Append(In(p)).Append("</div>\n");
                    firstAfterHeading = true;
                }
                else
                {
                    // Title and Subtitle are matched by style id, case-insensitively. They leave
                    // firstAfterHeading as it was.
                    if (styleId.Equals("Title", StringComparison.OrdinalIgnoreCase))
                        sb.Append("<p class=\"title").Append(bClass).Append("\">").Append(In(p)).Append("</p>\n");
                    else if (styleId.Equals("Subtitle", StringComparison.OrdinalIgnoreCase))
                        sb.Append("<p class=\"subtitle").Append(bClass).Append("\">").Append(In(p)).Append("</p>\n");
                    else
                    {
                        // Paragraph shading applies only to quotes and code blocks.
                        string shade = pf.Shading is Rgb bgc ? " style=\"background:#" + bgc.ToHex() + "\"" : "";
                        if (styleId.Equals("Quote", StringComparison.OrdinalIgnoreCase))
                            sb.Append("<blockquote").Append(bAttr).Append(shade).Append("><p>").Append(In(p)).Append("</p></blockquote>\n");
                        else if (styleId.Equals("Code", StringComparison.OrdinalIgnoreCase))
                            sb.Append("<pre").Append(bAttr).Append(shade).Append(">").Append(In(p)).Append("</pre>\n");
                        else
                        {
                            // Centre and right alignment win. Otherwise a positive first-line
                            // indent gives "first" just after a heading and "body" after other
                            // paragraphs, while no indent gives "noindent". For example, two
                            // indented paragraphs after an h2 get "first" and then "body".
                            string cls = pf.Alignment == Alignment.Center ? "center" :
                                         pf.Alignment == Alignment.Right ? "right" :
                                         pf.FirstLineIndent > 0 ? (firstAfterHeading ? "first" : "body") : "noindent";
                            sb.Append("<p class=\"").Append(cls).Append(bClass).Append("\">").Append(In(p)).Append("</p>\n");
                            // Only a plain body paragraph clears the flag, so a quote or code
                            // block does not use it up.
                            firstAfterHeading = false;
                        }
                    }
                }
            }

            // A list still open at the end of the chapter is closed before the notes.
            if (openList) sb.Append(openKind == ListKind.Bullet ? "</ul>\n" : "</ol>\n");

            // When endnotes have their own page they are left out here. Otherwise every note the
            // chapter references is written at its foot, in reference order.
            var noteHere = ChapterNotes(ch).Where(n => !NotesAtBack || !n.IsEndnote).ToList();
            // Notes are written only once the numbering exists.
            if (noteHere.Count > 0 && NoteIndex != null)
            {
                sb.Append("<section class=\"footnotes\" epub:type=\"endnotes\" role=\"doc-endnotes\">\n");
                foreach (var n in noteHere)
                    if (NoteIndex.TryGetValue(n, out int k))
                    {
                        // The ids use the same numbers as the notes page, so each reference anchor
                        // points to one place.
                        sb.Append($"<aside class=\"footnote\" id=\"fn{k}\" epub:type=\"footnote\" role=\"doc-footnote\">\n");
                        CurrentNote = n;
                        foreach (var p in n.Paragraphs)
                            sb.Append("<p>").Append(Inline(doc, p)).Append("</p>\n");
                        CurrentNote = null;
                        sb.Append("</aside>\n");
                    }
                sb.Append("</section>\n");
            }
            sb.Append("</body>\n</html>\n");
            return sb.ToString();
        }

        /// <summary>The CSS list style for a numbering format. Counts in words or
        /// ordinals have no CSS counter style; such a list is written in digits
        /// and a conversion note says so.</summary>
        private static string OlStyle(NumberFormat f)
        {
            // Plain decimal and any format not listed give no style, which leaves the browser's
            // default counting.
            switch (f)
            {
                case NumberFormat.UpperLetter: return " style=\"list-style-type: upper-alpha\"";
                case NumberFormat.LowerLetter: return " style=\"list-style-type: lower-alpha\"";
                case NumberFormat.UpperRoman: return " style=\"list-style-type: upper-roman\"";
                case NumberFormat.LowerRoman: return " style=\"list-style-type: lower-roman\"";
                case NumberFormat.None: return " style=\"list-style-type: none\"";
                case NumberFormat.DecimalZero: return " style=\"list-style-type: decimal-leading-zero\"";
                // Each list opened in one of these formats adds the note again, once per opening.
                case NumberFormat.Ordinal:
                case NumberFormat.CardinalText:
                case NumberFormat.OrdinalText:
                    return LostCount();
                default: return "";
            }
        }

        /// <summary>Records in the conversion notes that a list counted in words
        /// or ordinals is written in digits.</summary>
        private static string LostCount()
        {
            // The note is added as a side effect, and the empty return leaves the list in the
            // default digits.
            ConversionNotes.Add(L.T("a list counted in words or ordinals came out in plain digits — CSS has no counting style for those"));
            return "";
        }

        // Markup-significant characters; an apostrophe stays as it is.
        private static string Esc(string s) =>
            WebUtility.HtmlEncode(s).Replace("&#39;", "'");

        /// <summary>The contents page's title, in the book's language.</summary>
        internal static string ContentsWord(string lang) => Two(lang) switch
        {
            "de" => "Inhalt",
            "fr" => "Table des matières",
            "es" => "Índice",
            _ => "Contents"
        };

        /// <summary>The notes document's title, in the book's language.</summary>
        internal static string NotesWord(string lang) => Two(lang) switch
        {
            "de" => "Anmerkungen",
            "fr" => "Notes",
            "es" => "Notas",
            _ => "Notes"
        };

        /// <summary>
        /// Uses the first two letters in lower case. "en-GB" gives "en", "DE" gives "de", and
        /// anything shorter than two characters gives "en".
        /// </summary>
        private static string Two(string lang) => lang.Length < 2 ? "en" : lang.Substring(0, 2).ToLowerInvariant();

        /// <summary>
        /// Text files are stored with Optimal compression, unlike the mimetype and pictures.
        /// </summary>
        private static void Add(ZipArchive zip, string name, string content)
        {
            using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            // UTF-8 without a byte-order mark, matching the encoding the XML declarations state.
            var data = new UTF8Encoding(false).GetBytes(content);
            s.Write(data, 0, data.Length);
        }
    }
}
