/*
 * Collects end-to-end checks and the fixtures they run on. RunListParts writes .docx files and
 * reads the numbering part straight from the archive to test definition order and level counts.
 * PublishRoutesWithoutGate walks the IL of every method in an assembly to build a map of direct
 * callers and callees. From that map it reports each method that calls an export or print entry
 * point without passing the licence gate. The remaining members build synthetic documents,
 * paragraphs, notes and fields, or reduce a document to a string or number that a check can
 * compare.
 */
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio;

/// <summary>
/// Built-in end-to-end tests. They exercise the round-trips and the editing operations over a
/// synthesised corpus, because a change that breaks a conversion otherwise surfaces only when
/// somebody opens a file.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// One list numbering leaves Word in a state that nothing else in this test could have
    /// noticed. The definitions sit at the end of the numbering part, where the model order
    /// put them, and Word stops numbering partway through a file set up that way even to
    /// paragraphs that each merely join an earlier list. Only the order of the
    /// definitions matters here, so it is carried by a document that has nothing but
    /// numbered paragraphs in it: the check reads the part rather than the library's word
    /// for it, and names both positions.
    /// </summary>
    private static void RunListParts(Action<string, bool, string> check, string tmp)
    {
        // Six numbered paragraphs share ListId 7, so before any edit they form a single list
        // numbered 1 to 6.
        var numbered = Document.CreateEmpty();
        numbered.Paragraphs.Clear();
        for (var n = 1; n <= 6; n++)
        {
            var p = new Paragraph("Item " + n, "Normal");
            p.Format.List = ListKind.Number;
            p.Format.ListId = 7;
            numbered.Paragraphs.Add(p);
        }
        var nEd = new Editor(numbered);
        // The two restarts with a continue between them split the list. The check below relies on
        // this, because it expects at least three numbering instances and three definitions in the
        // written part.
        nEd.SetCaret(new DocPosition(3, 0));
        nEd.RestartNumbering(1);
        nEd.ContinueNumbering();
        nEd.SetCaret(new DocPosition(4, 0));
        nEd.RestartNumbering(9);

        var renumbered = Path.Combine(tmp, "numbering-order.docx");
        TorsaLio.Io.Docx.DocxWriter.Write(numbered, renumbered);
        var numPart = NumberingPartOf(renumbered);
        // The trailing space in each pattern matters. "<w:num " does not match "<w:numbering" or
        // "<w:numId", and it is not found inside "<w:abstractNum ".
        var lastAbstract = numPart.LastIndexOf("<w:abstractNum ", StringComparison.Ordinal);
        var firstInstance = numPart.IndexOf("<w:num ", StringComparison.Ordinal);
        var instanceCount = System.Text.RegularExpressions.Regex.Matches(numPart, "<w:num ").Count;
        var abstractCount = System.Text.RegularExpressions.Regex.Matches(numPart, "<w:abstractNum ").Count;
        // IndexOf and LastIndexOf return -1 when nothing is found, so the "> 0" tests also fail
        // the check when either element is missing.
        check("the numbering part of a .docx lists every definition before every instance, as Word requires",
            firstInstance > 0 && lastAbstract > 0 && lastAbstract < firstInstance
                               && instanceCount >= 3 && abstractCount >= 3,
            $"last definition at {lastAbstract}, first instance at {firstInstance}");

        // Levels 0 and 1 are mixed, one item carries its own bullet glyph, and the last is a
        // numbered item under bullets. A read-back can then show whether level, kind and glyph
        // each survive.
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(ListItem("Top", ListKind.Bullet, 0, null));
        doc.Paragraphs.Add(ListItem("Under it", ListKind.Bullet, 1, null));
        doc.Paragraphs.Add(ListItem("A box", ListKind.Bullet, 1, "☐"));
        doc.Paragraphs.Add(ListItem("A number", ListKind.Number, 1, null));

        var path = Path.Combine(tmp, "numbering-levels.docx");
        TorsaLio.Io.Docx.DocxWriter.Write(doc, path);

        // Not one level of each definition: all nine levels of every one of them, so that an
        // item at a deeper level still has a label for Word to print.
        var part = NumberingPartOf(path);
        // Each abstractNum must declare exactly nine w:lvl elements. For example, three
        // definitions must give 27 levels in total.
        var abstracts = System.Text.RegularExpressions.Regex.Matches(part, "<w:abstractNum ").Count;
        var levelDeclarations = System.Text.RegularExpressions.Regex.Matches(part, "<w:lvl ").Count;
        var back = TorsaLio.Io.Docx.DocxReader.Read(path);
        // The read-back passes only if all four paragraphs come back and the level-1 bullet, the
        // custom glyph and the level-1 number are intact. The top item is not examined.
        var lostNoLevel = back.Paragraphs.Count == 4;
        if (lostNoLevel)
        {
            var under = back.Paragraphs[1].Format;
            var box = back.Paragraphs[2].Format;
            var number = back.Paragraphs[3].Format;
            lostNoLevel = under.List == ListKind.Bullet && under.ListLevel == 1
                          && box.ListBulletText == "☐"
                          && number.List == ListKind.Number && number.ListLevel == 1;
        }
        // Builds the failure detail, one entry per read-back paragraph, such as "Bullet 1 '☐'". A
        // null glyph appends nothing and shows as "''".
        var detail = new System.Text.StringBuilder();
        foreach (var p in back.Paragraphs)
        {
            if (detail.Length > 0) detail.Append(" | ");
            detail.Append(p.Format.List).Append(' ').Append(p.Format.ListLevel)
                .Append(" '").Append(p.Format.ListBulletText).Append('\'');
        }
        check("every list definition of a .docx has all nine levels, so Word shows the label of an item at a deeper level",
            abstracts >= 3 && levelDeclarations == 9 * abstracts && lostNoLevel,
            $"{abstracts} definitions, {levelDeclarations} levels; read back: {detail}");
    }

    /// <summary>The numbering definitions of a produced .docx, read straight from the archive.</summary>
    private static string NumberingPartOf(string docxPath)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(docxPath);
        // GetEntry returns null when the archive has no numbering part. The null-forgiving
        // operator then fails with an exception rather than returning an empty string.
        using var reader = new StreamReader(zip.GetEntry("word/numbering.xml")!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The nested "Format = { ... }" initializer sets properties on the Format object that the
    /// Paragraph constructor already created. It does not assign a new ParagraphFormat.
    /// </summary>
    private static Paragraph ListItem(string words, ListKind kind, int level, string? glyph) =>
        new(words, "Normal")
        {
            Format =
            {
                List = kind,
                ListLevel = level,
                ListBulletText = glyph,
            },
        };

    /// <summary>
    /// Writes the layout as a PDF using the options of the Accessible preset.
    /// </summary>
    public static void WriteTestPdf(DocumentLayout layout, string path) =>
        TorsaLio.Io.Pdf.PdfWriter.Write(layout, path, TorsaLio.Io.Pdf.PdfExportOptions.For(TorsaLio.Io.Pdf.PdfPreset.Accessible));

    /// <summary>
    /// RejectParagraphs runs on the clone's paragraph list, and the clone is returned. The
    /// rejection is never applied to d's own list.
    /// </summary>
    private static Document Reject(Document d)
    {
        var rejected = d.Clone();
        Document.RejectParagraphs(rejected.Paragraphs);
        return rejected;
    }

    /// <summary>
    /// Answers which methods of an assembly reach an export or print entry point without the
    /// licence check. <paramref name="routes"/> is every method the assembly defines that calls
    /// any of the route entry points directly; the calls are read from the instructions of each
    /// method body (<c>System.Reflection.Metadata</c>).
    /// </summary>
    internal static List<string> PublishRoutesWithoutGate(string assemblyPath, out List<string> routes)
    {
        // The names are compared ordinally with the strings MethodIdentity produces. Each one must
        // match that form exactly, or calls to it go unseen.
        string[] routeEntryPoints =
        {
            "TorsaLio.Io.Pdf.PdfWriter.Write",
            "TorsaLio.Io.Xps.XpsWriter.Write",
            "TorsaLio.Io.Epub.EpubWriter.Write",
            "TorsaLio.Io.Odf.OdtWriter.Write",
            "TorsaLio.Publishing.PublishingRules.ApplyPrintSetup",
            "TorsaLio.Platform.WindowsPrinter.Print",
        };

        // Every opcode the instruction set declares, with the kind of operand it carries: the
        // single-byte table and the 0xFE-prefixed table. A method body is walked instruction by
        // instruction from these, so operand bytes are never mistaken for instructions.
        var oneByte = new System.Reflection.Emit.OperandType?[256];
        // An OpCode's Value is a short. A two-byte opcode such as 0xFE01 is negative as a short,
        // so it is cast to ushort and masked to its second byte. That second byte indexes twoByte,
        // so 0xFE01 lands in twoByte[0x01]. Static fields of OpCodes that are not OpCode values
        // are skipped.
        var twoByte = new System.Reflection.Emit.OperandType?[256];
        foreach (var field in typeof(System.Reflection.Emit.OpCodes)
                     .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            if (field.GetValue(null) is not System.Reflection.Emit.OpCode code) continue;
            var value = (ushort)code.Value;
            if (code.Size == 1) oneByte[value & 0xFF] = code.OperandType;
            else twoByte[value & 0xFF] = code.OperandType;
        }

        using var stream = File.OpenRead(assemblyPath);
        using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
        var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);

        // Maps each method identity to the set of identities it calls. Methods that share an
        // identity, such as overloads if MethodIdentity gives them the same string, share a single
        // set because TryGetValue finds the existing entry.
        var calls = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var handle in md.MethodDefinitions)
        {
            var method = md.GetMethodDefinition(handle);
            // An RVA of zero means the method has no IL body to read, as with abstract or extern
            // methods.
            if (method.RelativeVirtualAddress == 0) continue;
            var il = System.Reflection.Metadata.PEReaderExtensions.GetMethodBody(pe, method.RelativeVirtualAddress).GetILBytes();
            if (il is null) continue;

            var identity = MethodIdentity(md, handle);
            if (!calls.TryGetValue(identity, out var called))
            {
                calls[identity] = called = new HashSet<string>(StringComparer.Ordinal);
            }
            var at = 0;
            while (at < il.Length)
            {
                System.Reflection.Emit.OperandType? operand;
                // A 0xFE byte followed by another byte selects the two-byte table and consumes
                // both bytes. Any other byte is looked up as a one-byte opcode.
                if (il[at] == 0xFE && at + 1 < il.Length) { operand = twoByte[il[at + 1]]; at += 2; }
                else { operand = oneByte[il[at]]; at++; }
                // A byte with no known opcode has a null operand type. The walk then moves on
                // having consumed only the opcode byte or bytes.
                if (operand is null) continue;

                switch (operand.Value)
                {
                    // InlineMethod covers every opcode whose operand is a method token, including
                    // call, callvirt, newobj and ldftn. Each of these counts as a call here.
                    // BitConverter reads the token in the host's byte order, which matches the
                    // little-endian IL on little-endian machines.
                    case System.Reflection.Emit.OperandType.InlineMethod:
                        var token = BitConverter.ToInt32(il, at);
                        var target = MethodIdentity(md, System.Reflection.Metadata.Ecma335.MetadataTokens.EntityHandle(token));
                        // An empty identity from MethodIdentity is not recorded as a callee.
                        if (target.Length > 0) called.Add(target);
                        at += 4;
                        break;
                    case System.Reflection.Emit.OperandType.ShortInlineBrTarget:
                    case System.Reflection.Emit.OperandType.ShortInlineI:
                    case System.Reflection.Emit.OperandType.ShortInlineVar:
                        at += 1;
                        break;
                    case System.Reflection.Emit.OperandType.InlineVar:
                        at += 2;
                        break;
                    case System.Reflection.Emit.OperandType.InlineI8:
                    case System.Reflection.Emit.OperandType.InlineR:
                        at += 8;
                        break;
                    case System.Reflection.Emit.OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count N followed by N 4-byte targets. For
                        // example, three cases skip 4 + 12 = 16 bytes.
                        at += 4 + 4 * BitConverter.ToInt32(il, at);
                        break;
                    case System.Reflection.Emit.OperandType.InlineNone:
                        break;
                    default: // InlineBrTarget, InlineField, InlineI, InlineSig, InlineString,
                             // InlineTok, InlineType: all four bytes, which is all the walk needs
                        at += 4;
                        break;
                }
            }
        }

        // The licence gate is every method that directly calls the CanPublish getter.
        var licenceGate = calls
            .Where(kv => kv.Value.Contains("TorsaLio.Licensing.LicenseStatus.get_CanPublish"))
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.Ordinal);

        // Checkers are the methods that PassesGate accepts, given the set of direct gate callers.
        var checkers = calls.Where(kv => PassesGate(kv, licenceGate)).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        routes = new List<string>();
        var without = new List<string>();
        foreach (var (method, _) in calls)
        {
            var targets = routeEntryPoints.Where(calls[method].Contains).ToList();
            // The entry points themselves are not routes, even when one calls another, such as a
            // writer calling a sibling writer.
            if (targets.Count == 0 || routeEntryPoints.Contains(method)) continue;
            routes.Add(method);
            // A route counts as gated if it is a checker or directly calls one. Only one level is
            // followed, so a checker two calls away does not clear the route.
            if (checkers.Contains(method) || calls[method].Overlaps(checkers)) continue;
            // This keeps the last two dotted parts, so "TorsaLio.Io.Pdf.PdfWriter.Write" becomes
            // "PdfWriter.Write".
            without.Add(method + ": " + string.Join(", ", targets.Select(t => { var name = t[(t.LastIndexOf('.', t.LastIndexOf('.') - 1) + 1)..]; return name; })));
        }
        // Each element reads "caller: PdfWriter.Write, XpsWriter.Write" and lists only the entry
        // points that caller reaches directly.
        return without;
    }

    /// <summary>
    /// The book is the same on every run, because Sentence and Para draw from one Random seeded
    /// with 7. Reordering or adding a draw changes every later paragraph.
    /// </summary>
    public static Document MakeBook()
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Info.Title = "Synthetic Book Title";
        doc.Info.Author = "Self Test";
        var styles = doc.Styles;
        styles.Get("BodyText").Run = new RunFormat { FontFamily = "Times New Roman", FontSize = 10.5 };
        styles.DefaultRun.FontFamily = "Times New Roman";
        styles.DefaultRun.FontSize = 10.5;
        doc.Paragraphs.Add(new Paragraph("Synthetic Book Title", "Title"));
        doc.Paragraphs.Add(new Paragraph("A test of every rule", "Subtitle"));
        var pageBreak = new Paragraph();
        pageBreak.Runs.Add(Run.PageBreakRun());
        doc.Paragraphs.Add(pageBreak);
        doc.Paragraphs.Add(new Paragraph("Copyright © 2026. All rights reserved.", "Normal")
        {
            Format = new ParagraphFormat { Alignment = Alignment.Center },
        });
        var dedication = new Paragraph("Dedicated to the reader.", "Normal")
        {
            Format = new ParagraphFormat { Alignment = Alignment.Center },
        };
        // The dedication's SectionEnd closes the front matter, which starts on a new page and uses
        // lower-roman numbering.
        dedication.SectionEnd = MakeSection(SectionStart.NewPage, NumberFormat.LowerRoman, 1);
        doc.Paragraphs.Add(dedication);

        var rnd = new Random(7);
        var words = "the quick brown fox jumps over a lazy dog while seven wise owls watch from tall oak trees near the quiet river bend under pale morning light".Split(' ');

        // Builds n words drawn from the list, capitalises the first, and ends the last with ". ".
        // For example, n = 2 could give "Fox the. ". Zero words gives an empty string, and a
        // sentence reused at the start of a paragraph keeps its trailing space until Trim.
        string Sentence(int n)
        {
            var sentence = new System.Text.StringBuilder();
            for (var i = 0; i < n; i++)
            {
                var word = words[rnd.Next(words.Length)];
                sentence.Append(i == 0 ? char.ToUpper(word[0]) + word[1..] : word).Append(i == n - 1 ? ". " : " ");
            }
            return sentence.ToString();
        }

        // Builds three to eight sentences of 8 to 19 words each. Trim removes the space after the
        // final full stop.
        string Para()
        {
            var para = new System.Text.StringBuilder();
            for (int count = 3 + rnd.Next(6), i = 0; i < count; i++)
            {
                para.Append(Sentence(8 + rnd.Next(12)));
            }
            return para.ToString().Trim();
        }

        var chapters = new[] { "Chapter One", "Chapter Two", "Chapter Three" };
        for (var c = 0; c < chapters.Length; c++)
        {
            doc.Paragraphs.Add(new Paragraph(chapters[c], "Heading1"));
            // Chapter c gets 24 + 8c body paragraphs, so 24, 32 and 40.
            for (int count = 24 + c * 8, i = 0; i < count; i++)
            {
                doc.Paragraphs.Add(new Paragraph(Para(), "BodyText"));
            }
            if (c == 1)
            {
                doc.Paragraphs.Add(new Paragraph("A Second-Level Heading", "Heading2"));
            }
            // Only the first two chapters end a section, on their last paragraph. For chapter two
            // that paragraph is the Heading2 added just above, not a body paragraph.
            if (c < chapters.Length - 1)
            {
                var last = doc.Paragraphs[^1];
                // Only chapter one passes 1 to MakeSection and gets the footer holding a page
                // field. Chapter two passes null.
                var section = MakeSection(SectionStart.NewPage, NumberFormat.Decimal, c == 0 ? 1 : null);
                if (c == 0)
                {
                    section.Footer.Default = FooterWithNumber();
                }
                last.SectionEnd = section;
            }
        }
        // The last chapter falls into the final section, which starts on an odd page.
        doc.FinalSection = MakeSection(SectionStart.OddPage, NumberFormat.Decimal, null);
        return doc;
    }

    private static TableCell CellOf(string text) =>
        new() { Paragraphs = { new Paragraph(text, "Normal") } };

    /// <summary>
    /// Decodes the inline base64 string on every call, so each caller gets a fresh array it can
    /// change freely.
    /// </summary>
    private static byte[] Png() =>
        Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Tracks brace depth, skipping the character after every backslash so "\{" and "\}" are not
    /// counted. For example, "{\{}" goes to depth 1, skips the escaped brace, and returns to 0, so
    /// it is balanced. A closing brace that takes the depth below zero fails at once.
    /// </summary>
    private static bool Balanced(string rtf)
    {
        var depth = 0;
        for (var i = 0; i < rtf.Length; i++)
        {
            if (rtf[i] == '\\')
            {
                i++;
            }
            else if (rtf[i] == '{')
            {
                depth++;
            }
            else if (rtf[i] == '}')
            {
                depth--;
                if (depth < 0) return false;
            }
        }
        return depth == 0;
    }

    private static List<Paragraph> FooterWithNumber()
    {
        // A single centred paragraph in the Footer style whose only run is a page-number field.
        var footer = new Paragraph
        {
            StyleId = "Footer",
            Format = new ParagraphFormat { Alignment = Alignment.Center },
        };
        footer.Runs.Add(Run.FieldRun(FieldKind.Page, null));
        return new List<Paragraph> { footer };
    }

    /// <summary>
    /// Starts empty, and each entry pairs a check name with a function returning pass and detail.
    /// The element names in the initializer's tuple type differ from the declared type, but tuple
    /// names are not part of the runtime type, so the assignment holds.
    /// </summary>
    public static readonly List<System.ValueTuple<string, System.Func<System.ValueTuple<bool, string>>>> HostChecks =
        new List<(string, Func<(bool Pass, string Detail)>)>();

    /// <summary>
    /// Combines the style's resolved run format with the first run's direct format.
    /// GetValueOrDefault yields 0 when neither sets a size, and the paragraph must have at least
    /// one run.
    /// </summary>
    private static double EffectiveFontSize(Document sd, int para) =>
        sd.Styles.ResolveRun(sd.Paragraphs[para].StyleId).MergedWith(sd.Paragraphs[para].Runs[0].Format).FontSize.GetValueOrDefault();

    /// <summary>
    /// Lists only the first paragraph's runs that carry a character style, each as
    /// "text:style:bold:italic" joined by "|".
    /// </summary>
    internal static string CharStyleSummary(Document d) => string.Join("|", d.Paragraphs[0].Runs.Where(r => r.Format.CharStyle is not null).Select(r => $"{r.Text}:{r.Format.CharStyle}:{r.Format.Bold}:{r.Format.Italic}"));

    /// <summary>
    /// The source sets a bold blue Arial 16 Heading1 and a style, SrcOnly, that the destination
    /// lacks. It also has runs that differ only by direct formatting, an indented bullet item and a
    /// plain last paragraph.
    /// </summary>
    internal static Document StyledSource()
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        var h = d.Styles.Get("Heading1");
        h.Run.FontFamily = "Arial"; h.Run.FontSize = 16; h.Run.Bold = true;
        h.Run.Color = Rgb.FromHex("0000FF"); h.Paragraph.SpaceBefore = 18;
        d.Styles.Add(new Style { Id = "SrcOnly", Name = "Src Only", BasedOn = "Normal",
                         Run = new RunFormat { FontFamily = "Courier New", Italic = true } });
        d.Paragraphs.Add(new Paragraph("Heading text", "Heading1"));
        var r = new Paragraph { StyleId = "Normal" };
        r.Runs.Add(Run.OfText("plain "));
        r.Runs.Add(Run.OfText("BOLD", new RunFormat { Bold = true }));
        r.Runs.Add(Run.OfText(" "));
        r.Runs.Add(Run.OfText("RED", new RunFormat { Color = Rgb.FromHex("FF0000") }));
        r.Runs.Add(Run.OfText(" "));
        r.Runs.Add(Run.OfText("ARIAL", new RunFormat { FontFamily = "Arial", FontSize = 14 }));
        r.Runs.Add(Run.OfText(" "));
        r.Runs.Add(Run.OfText("sup", new RunFormat { Vertical = VerticalPosition.Superscript, Strike = true }));
        d.Paragraphs.Add(r);
        d.Paragraphs.Add(new Paragraph("source only", "SrcOnly"));
        d.Paragraphs.Add(new Paragraph("bullet item", "Normal")
        {
            Format = new ParagraphFormat { List = ListKind.Bullet, ListLevel = 0, LeftIndent = 36, FirstLineIndent = -18 },
        });
        d.Paragraphs.Add(new Paragraph("CCCC DDDD", "Normal"));
        return d;
    }

    /// <summary>
    /// Heading1 differs from the source in font, size, bold and colour. The directly formatted
    /// Verdana run and the empty second paragraph give content a place to land that has formatting
    /// of its own.
    /// </summary>
    internal static Document StyledDestination()
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        var h = d.Styles.Get("Heading1");
        h.Run.FontFamily = "Georgia"; h.Run.FontSize = 20; h.Run.Bold = false;
        h.Run.Color = Rgb.FromHex("008000");
        var p = new Paragraph { StyleId = "Normal" };
        p.Runs.Add(Run.OfText("AAAA BBBB", new RunFormat
        {
            FontFamily = "Verdana", FontSize = 10, Italic = true, Color = Rgb.FromHex("0000FF"),
        }));
        d.Paragraphs.Add(p);
        d.Paragraphs.Add(new Paragraph("", "Normal"));
        return d;
    }

    /// <summary>
    /// Returns the first run whose text contains w, using an ordinal match, or null when none does.
    /// </summary>
    private static Run? RunContaining(IEnumerable<Run> runs, string w) =>
        runs.FirstOrDefault(r => r.Text.Contains(w));

    /// <summary>
    /// Each paragraph is cloned for the clip, but Styles is the fragment's own collection and is
    /// shared, not copied.
    /// </summary>
    private static ClipContent ClipOf(Document fragment) =>
        new ClipContent { Paragraphs = fragment.Paragraphs.Select(q => q.Clone()).ToList(), Styles = fragment.Styles, Origin = null, Text = fragment.PlainText() };

    private static DocPosition GoToFrom(Editor editor, DocumentLayout layout, DocPosition at, GoToTarget t, string? entry, bool back = false)
    {
        // The caret is set in the body context first, so GoTo starts from the given position and
        // not from wherever the editor was left.
        editor.SetCaret(EditContext.Body, at);
        editor.GoTo(t, entry, back, layout);
        return editor.Selection.Active;
    }

    internal static Document AroundTable(string after)
    {
        var d = Document.CreateEmpty();
        d.Paragraphs.Clear();
        d.Paragraphs.Add(new Paragraph("Before the table.", "Normal"));
        d.Paragraphs.Add(new Paragraph(after, "Normal"));
        return d;
    }

    /// <summary>Whether a paragraph is the caption "Table 1" with a table sequence field in it.</summary>
    internal static bool IsTableCaption(Paragraph q) => q.StyleId == "Caption" && q.Text == "Table 1"
                                             && q.Runs.Any(r => r.InField?.Instruction == "SEQ Table \\* ARABIC");

    /// <summary>
    /// The reference run is inserted before the text, which begins with a space, so the note reads
    /// as the marker, a space, then t.
    /// </summary>
    internal static Footnote NoteWith(bool end, string t)
    {
        var n = new Footnote { IsEndnote = end };
        var p = new Paragraph(" " + t, "Normal");
        p.Runs.Insert(0, Run.FootnoteRefRun(null));
        n.Paragraphs.Add(p);
        return n;
    }

    /// <summary>
    /// Every XE field instruction the paragraph holds, each with the text that precedes it.
    /// </summary>
    internal static List<(string instruction, string preceding)> IndexEntries(Paragraph q)
    {
        // The offset advances by each run's plain text, so the preceding text assumes that q.Text
        // is those run texts joined in order. For example, runs "ab" then an XE field give the
        // pair (instruction, "ab"). A field spread over several runs adds one entry per run.
        var all = new List<(string, string)>();
        var at = 0;
        foreach (var r in q.Runs)
        {
            if (r.InField is { Instruction: var i } && i.StartsWith("XE"))
            {
                all.Add((i, q.Text.Substring(0, at)));
            }
            at += r.PlainText.Length;
        }
        return all;
    }

    /// <summary>A run of cached field text that belongs to a field with the given instruction.</summary>
    internal static Run CachedField(string instr, string cached)
    {
        // The run holds only the cached text. Its field span carries the instruction and nothing
        // else.
        var r = Run.OfText(cached);
        r.InField = new FieldSpan { Instruction = instr };
        return r;
    }

    /// <summary>The first generated bibliography entry of a document that starts with "Smith".</summary>
    internal static string BibliographyEntry(Document d) => d.Paragraphs.First(q => q.TocField is { IsBibliography: true })
        .TocField!.Generated.Select(e => e.Text).First(t => t.StartsWith("Smith"));
}
