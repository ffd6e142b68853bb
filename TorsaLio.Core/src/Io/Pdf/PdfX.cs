using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Internal;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// The PDF/X-1a:2001 record — what a printer's preflight asks of the file — and the CMYK
/// conversion of its pictures. The printing condition is CGATS TR 001 (SWOP), named as
/// registered at color.org; a profile is embedded only when one is given.
/// </summary>
public static class PdfX
{
    /// <summary>The conformance level the record names.</summary>
    public const string Version2001 = "PDF/X-1a:2001";

    /// <summary>
    /// The printing condition the output intent names: SWOP, by its identifier registered
    /// with the ICC.
    /// </summary>
    public const string ConditionIdentifier = "CGATS TR 001";

    /// <summary>
    /// Puts the record on the document: the <c>/GTS_PDFXVersion</c> and
    /// <c>/GTS_PDFXConformance</c> information entries, <c>/Trapped</c>, a title where there is
    /// none, and the output intent naming <c>CGATS TR 001</c> — with the profile at
    /// <paramref name="iccPath"/> embedded when it can be read; a profile that can't is noted,
    /// not thrown. The pages lose their transparency <c>/Group</c>.
    /// </summary>
    public static void Mark(PdfDocument pdf, string? iccPath, List<string> notes)
    {
        pdf.Info.Elements.SetString("/GTS_PDFXVersion", "PDF/X-1:2001");
        pdf.Info.Elements.SetString("/GTS_PDFXConformance", Version2001);
        pdf.Info.Elements.SetName("/Trapped", "/False");
        // Trapped is written as a name, not a string, and a blank title becomes Untitled.
        if (string.IsNullOrWhiteSpace(pdf.Info.Title)) pdf.Info.Title = "Untitled";
        // the output intent names the printing condition, with the profile embedded when one is given
        var intent = new PdfDictionary(pdf);
        intent.Elements.SetName("/Type", "/OutputIntent");
        intent.Elements.SetName("/S", "/GTS_PDFX");
        intent.Elements.SetString("/OutputConditionIdentifier", ConditionIdentifier);
        intent.Elements.SetString("/OutputCondition", "SWOP (publication) printing in the USA, CGATS TR 001");
        intent.Elements.SetString("/RegistryName", "http://www.color.org");
        string info = "CGATS TR 001 (SWOP), registered at color.org";
        // Without a readable profile the intent is still written, with no /DestOutputProfile and
        // naming only the registered condition.
        if (iccPath is { Length: > 0 })
        {
            // the profile's own bytes; the legend then names the profile
            try
            {
                byte[] icc = File.ReadAllBytes(iccPath);
                var prof = new PdfSharp.Pdf.PdfDictionary(pdf);
                prof.Elements.SetInteger("/N", 4); // four components: a CMYK profile
                prof.CreateStream(icc);
                pdf.Internals.AddObject(prof);
                intent.Elements.SetReference("/DestOutputProfile", prof);
                // The legend changes only after the profile is in, so a failed read keeps the
                // registered legend.
                info = Path.GetFileNameWithoutExtension(iccPath);
            }
            catch (Exception ex)
            {
                notes?.Add(L10n.L.T("The profile {0} could not be embedded: {1}", Path.GetFileName(iccPath), ex.Message));
            }
        }
        intent.Elements.SetString("/Info", info);
        // A PDF/X-1a:2001 page carries no transparency group: the format (PDF 1.3) has no
        // transparency model. What PDFsharp adds while writing is scrubbed from the finished
        // file's bytes by ScrubGroups.
        foreach (var page in pdf.Pages)
            page.Elements.Remove("/Group");
        // The intent is added before its reference is listed in the catalog.
        pdf.Internals.AddObject(intent);
        var intents = new PdfArray(pdf);
        intents.Elements.Add(intent.Reference!);
        pdf.Internals.Catalog.Elements["/OutputIntents"] = intents;
    }

    /// <summary>
    /// Gives one page its trim box and, when a bleed was asked, a bleed box over the whole
    /// media box.
    /// </summary>
    public static void SetBoxes(PdfPage page, double trimX, double trimY, double trimW, double trimH, bool bleed)
    {
        page.TrimBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(trimX, trimY), new PdfSharp.Drawing.XPoint(trimX + trimW, trimY + trimH));
        // The trim box takes an origin and a size, while the bleed box spans the whole page from
        // 0, 0. A 10pt inset on a 612 by 792 page is 10, 10, 592, 772.
        if (bleed) page.BleedBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(0, 0), new PdfSharp.Drawing.XPoint(page.Width.Point, page.Height.Point));
    }

    /// <summary>
    /// Withdraws from the finished file the transparency <c>/Group</c> PDFsharp writes on its
    /// pages, which PDF/X-1a forbids. Spaces are written over the record: the file's length
    /// and cross-reference never change. Returns how many were withdrawn.
    /// </summary>
    public static int ScrubGroups(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int done = 0;
        // the shapes PDFsharp writes for a page's group, in both the spellings a
        // reader of the syntax takes; a document without one is left as it is.
        foreach (var pat in new[] { "/Group<</CS/DeviceCMYK/S/Transparency>>", "/Group<</CS/DeviceRGB/S/Transparency>>",
            "/Group<</CS/DeviceGray/S/Transparency>>", "/Group<</S/Transparency/CS/DeviceCMYK>>",
            "/Group<</S/Transparency/CS/DeviceRGB>>", "/Group << /CS /DeviceCMYK /S /Transparency >>",
            "/Group << /CS /DeviceRGB /S /Transparency >>" })
        {
            // Latin-1 gives one byte per character, so these ASCII patterns match the file's bytes
            // directly.
            byte[] pb = System.Text.Encoding.Latin1.GetBytes(pat);
            // The search resumes after each blanked match. Only these exact spellings are found,
            // byte for byte.
            for (int i = 0; (i = IndexOf(bytes, pb, i)) >= 0; i += pb.Length)
            {
                // Blanking with spaces keeps every byte offset, so the cross-reference table still
                // points at the same objects, and whitespace between tokens stays valid syntax.
                for (int k = 0; k < pb.Length; k++) bytes[i + k] = 0x20; // spaces
                done++;
            }
        }
        // A file without a match is left unwritten.
        if (done > 0) File.WriteAllBytes(path, bytes);
        return done;
    }

    private static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        // The loop stops where the needle would run past the end. It returns -1 when there is no
        // match, including a start at or beyond the end.
        for (int i = from; i + needle.Length <= hay.Length; i++)
        {
            int k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) k++;
            if (k == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// The line reported for a PDF/X-1a export: how many pictures were converted, how many were
    /// laid on white where a mask made them transparent, and whether a profile was embedded.
    /// </summary>
    public static string Summary(int converted, string? iccPath)
        => L10n.L.T("PDF/X-1a:2001: PDF 1.3, every colour and picture CMYK by a plain separation ({0} converted) — no profile, so a strongly coloured picture may print differently from the screen; the proof copy tells — the output intent CGATS TR 001 (SWOP) by its name registered with the ICC{1}.",
        converted, (Masked > 0 ? L10n.L.T(" — {0} laid on white where a mask made them transparent", Masked) : "") + (iccPath is { Length: > 0 } ? L10n.L.T(", the profile {0} embedded", Path.GetFileNameWithoutExtension(iccPath)) : L10n.L.T("; no profile embedded — give one to embed it")));

    /// <summary>
    /// A colour's CMYK by a plain separation: black takes what the channels share, and the
    /// rest is scaled to the brightest channel.
    /// </summary>
    public static (byte C, byte M, byte Y, byte K) ToCmyk(byte r, byte g, byte b)
    {
        int w = Math.Max(r, Math.Max(g, b));
        // Pure black returns full K before the division by w, which would fail at zero.
        if (w == 0) return (0, 0, 0, 255);
        int k = 255 - w;
        // Worked: r 128, g 64, b 0 gives w 128 and k 127, then C 0, M 127, Y 255. Orange 255, 128,
        // 0 gives 0, 127, 255, 0.
        return ((byte)((255 - r - k) * 255 / w), (byte)((255 - g - k) * 255 / w), (byte)((255 - b - k) * 255 / w), (byte)k);
    }

    /// <summary>
    /// Pictures whose soft mask the last conversion laid over white, counted for the summary.
    /// </summary>
    public static int Masked { get; private set; }

    /// <summary>
    /// Every picture on the document's pages turned to CMYK — DCT JPEGs decoded and
    /// re-written under <c>/FlateDecode</c>, flat pictures' samples regrouped. A picture that
    /// cannot be converted is noted, not thrown. Returns how many were converted.
    /// </summary>
    public static int ConvertImages(PdfDocument pdf, List<string> notes)
    {
        var done = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Masked restarts with each call, so Summary reports only the latest conversion and should
        // be called after it.
        int converted = 0; Masked = 0;
        foreach (var page in pdf.Pages)
        {
            var xo = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
            if (xo is null) continue;
            foreach (string key in xo.Elements.Keys.ToList())
            {
                if (xo.Elements.GetDictionary(key) is not { } img || img.Elements.GetName("/Subtype") != "/Image") continue;
                // Pictures are tracked by object identity, so one shared by several pages or names
                // is converted and counted once.
                if (!done.Add(img)) continue;
                try
                {
                    // A failure adds a note, and the loop goes on with the next picture.
                    if (Convert(img)) converted++;
                }
                catch (Exception ex)
                {
                    notes?.Add(L10n.L.T("A picture could not be converted to CMYK ({0}); the file is not PDF/X-1a until it is.", ex.Message));
                }
            }
        }
        return converted;
    }

    /// <summary>One picture: decoded to its RGB samples, separated to CMYK and put back as
    /// flate; a soft mask is laid over white and dropped. A CMYK picture, or a grey one without
    /// a mask, is left as it was.</summary>
    private static bool Convert(PdfDictionary img)
    {
        string filter = img.Elements.GetName("/Filter");
        int w = img.Elements.GetInteger("/Width"), h = img.Elements.GetInteger("/Height");
        int bpc = img.Elements.GetInteger("/BitsPerComponent");
        string space = img.Elements.GetName("/ColorSpace");
        // A colour space given as an array leaves the name empty; only then is the array read as a
        // possible palette.
        var palette = space.Length == 0 ? img.Elements.GetArray("/ColorSpace") : null;
        // A CMYK picture returns false and is not counted as converted.
        if (space == "/DeviceCMYK") return false; // already the file's own space
        byte[] rgb;
        if (filter == "/DCTDecode")
        {
            // the JPEG is decoded to its pixels
            using var pic = SkiaSharp.SKBitmap.Decode(img.Stream!.Value) ?? throw new InvalidOperationException("the JPEG could not be decoded");
            using var bm = pic.ColorType == SkiaSharp.SKColorType.Rgba8888 ? pic : pic.Copy(SkiaSharp.SKColorType.Rgba8888) ?? throw new InvalidOperationException("the JPEG's pixels could not be read");
            // Width and height come from the decoded JPEG and are written back below, so the
            // dictionary describes the new samples.
            w = bm.Width; h = bm.Height;
            var px = bm.Bytes; // RGBA
            rgb = new byte[w * h * 3];
            // Four bytes a pixel come in and three go out; the alpha byte is dropped.
            for (int i = 0, o = 0; i < px.Length; i += 4, o += 3) { rgb[o] = px[i]; rgb[o + 1] = px[i + 1]; rgb[o + 2] = px[i + 2]; }
            img.Elements.Remove("/DecodeParms");
        }
        else if (filter == "/FlateDecode" || filter.Length == 0)
        {
            if (bpc != 8) throw new InvalidOperationException($"{bpc} bits a sample");
            var vals = img.Stream!.UnfilteredValue;
            if (space == "/DeviceRGB")
            {
                if (vals.Length < w * h * 3) throw new InvalidOperationException("the RGB samples are short");
                rgb = vals;
            }
            else if (space == "/DeviceGray")
            {
                // A grey picture without a mask is left and not counted. With a mask, it is spread
                // to RGB so the mask can be blended.
                if (img.Elements.GetDictionary("/SMask") is null) return false;
                rgb = new byte[w * h * 3];
                for (int i = 0; i < w * h; i++) { rgb[i * 3] = vals[i]; rgb[i * 3 + 1] = vals[i]; rgb[i * 3 + 2] = vals[i]; }
            }
            else if (palette is { Elements.Count: 4 } pa && pa.Elements[0] is PdfName { Value: "/Indexed" })
            {
                string basic = pa.Elements[1] is PdfName bn ? bn.Value : "";
                if (basic != "/DeviceRGB" && basic != "/DeviceGray") throw new InvalidOperationException("an indexed picture on " + basic);
                byte[] pal = pa.Elements[3] switch
                {
                    PdfString s => PdfEncoders.RawEncoding.GetBytes(s.Value),
                    PdfReference r when r.Value is PdfDictionary d && d.Stream is not null => d.Stream.UnfilteredValue,
                    PdfDictionary d when d.Stream is not null => d.Stream.UnfilteredValue,
                    _ => throw new InvalidOperationException("an indexed picture whose palette could not be read"),
                };
                int width = basic == "/DeviceRGB" ? 3 : 1;
                rgb = new byte[w * h * 3];
                for (int i = 0; i < w * h; i++)
                {
                    // Each sample is an 8-bit palette index, scaled by the base space's width:
                    // index 5 on an RGB palette starts at byte 15.
                    int j = vals[i] * width;
                    if (width == 3) { rgb[i * 3] = pal[j]; rgb[i * 3 + 1] = pal[j + 1]; rgb[i * 3 + 2] = pal[j + 2]; }
                    else rgb[i * 3] = rgb[i * 3 + 1] = rgb[i * 3 + 2] = pal[j];
                }
            }
            else throw new InvalidOperationException("a picture in " + (space.Length > 0 ? space : "an unnamed colour space"));
        }
        else throw new InvalidOperationException("a picture filtered by " + filter);
        // the mask's account of transparency, laid over white the way the screen lays it
        var smask = img.Elements.GetDictionary("/SMask") ?? (img.Elements["/SMask"] as PdfReference)?.Value as PdfDictionary ?? img.Elements["/SMask"] as PdfDictionary;
        if (smask is not null)
        {
            // a mask is read from its unfiltered samples; one carried as a JPEG is not, and the
            // picture is refused.
            byte[] sv = smask.Elements.GetName("/Filter") == "/DCTDecode" ? null! : smask.Stream?.UnfilteredValue!;
            // The blend needs one mask byte per pixel. Fewer bytes, or none, refuse the whole
            // picture, and the caller notes it.
            if (sv is null || sv.Length < w * h) throw new InvalidOperationException("the picture's soft mask could not be read (" + (sv is null ? "no samples" : sv.Length + " bytes for " + w * h + " pixels") + ")");
            if (smask.Elements.GetInteger("/BitsPerComponent") == 8)
                for (int i = 0; i < w * h; i++)
                {
                    int a = sv[i];
                    // A mask value a blends the sample toward white. An a of 0 gives 255, 255
                    // keeps the sample, and 128 turns 200 into 227.
                    for (int k = 0; k < 3; k++) rgb[i * 3 + k] = (byte)((rgb[i * 3 + k] * a + 255 * (255 - a)) / 255);
                }
            // After the mask is dropped, the picture is counted in Masked.
            img.Elements.Remove("/SMask");
            Masked++;
        }
        var cmyk = new byte[w * h * 4];
        for (int i = 0, o = 0; i < w * h; i++, o += 4)
        {
            var (c, m, y, k) = ToCmyk(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]);
            cmyk[o] = c; cmyk[o + 1] = m; cmyk[o + 2] = y; cmyk[o + 3] = k;
        }
        using var mem = new MemoryStream();
        // leaveOpen keeps mem readable after the ZLibStream is disposed. The ZLibStream has to be
        // disposed before ToArray so its last block is written, and its zlib format is what
        // /FlateDecode reads.
        using (var z = new System.IO.Compression.ZLibStream(mem, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(cmyk, 0, cmyk.Length);
        // the dictionary is rewritten to describe the new samples
        img.Elements.SetName("/ColorSpace", "/DeviceCMYK");
        img.Elements.SetInteger("/BitsPerComponent", 8);
        img.Elements.SetInteger("/Width", w);
        img.Elements.SetInteger("/Height", h);
        img.Elements.Remove("/Decode"); // a decode array belongs to the old samples
        // Parameters for the old filter, such as a predictor, would misread the new flate samples.
        img.Elements.Remove("/DecodeParms");
        img.Elements.SetName("/Filter", "/FlateDecode");
        img.Stream!.Value = mem.ToArray();
        return true;
    }

}
