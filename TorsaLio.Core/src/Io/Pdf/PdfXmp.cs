/*
 * Rewrites the XMP packet of a PDF that has already been saved, without changing the file's length
 * or any byte offsets. Patch reads the whole file and finds the uncompressed metadata stream by
 * its dictionary. The stream's /Length becomes a fixed capacity. ReadInfo locates the trailer's
 * Info dictionary and returns each entry's value together with its absolute byte range, so entries
 * can be overwritten in place. PacketHead builds the new XMP text, and IsoDate converts PDF dates
 * into XMP form. Patch then fills the rest of the capacity with whitespace before the closing
 * processing instruction.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// Patches the XMP metadata on an ALREADY-WRITTEN document (PDFsharp writes a
/// perfectly good XMP packet — just without the PDF/A + PDF/UA markers). The
/// metadata stream must be uncompressed; the new packet is written in place
/// within the stream's existing length and padded with whitespace.
/// </summary>
internal static class PdfXmp
{
    /// <summary>Extra room reserved in the metadata stream so the patched packet
    /// can grow in place without touching xref.</summary>
    public const int KeywordsPadding = 3072;

    /// <summary>
    /// Every failure returns false with problem set, before File.WriteAllBytes runs, so the file on
    /// disk is left as it was. Edits to the Info dictionary happen only in the in-memory copy until
    /// the final write.
    /// </summary>
    public static bool Patch(string path, string title, string author, string subject,
        string language, PdfAConformance pdfa, bool tagged, out string problem)
    {
        problem = null;
        var bytes = File.ReadAllBytes(path);
        // The metadata stream: the XMP packet is an uncompressed stream whose dict
        // carries /Type /Metadata.
        int mi = IndexOf(bytes, "/Type/Metadata", 0);
        // Only the first match of either spelling is used, with the compact spelling tried first.
        if (mi < 0) mi = IndexOf(bytes, "/Type /Metadata", 0);
        if (mi < 0) { problem = "no metadata stream in the saved file"; return false; }

        // Stream dict: the << that opens what contains /Type at mi
        int dictStart = LastIndexOf(bytes, "<<", mi);      // enclosing dict open
        int dictEnd = IndexOf(bytes, ">>", mi);           // enclosing dict close
        if (dictStart < 0 || dictEnd < 0) { problem = "metadata dictionary not found"; return false; }
        // The +2 keeps the closing ">>" inside the string.
        var dict = Encoding.ASCII.GetString(bytes, dictStart, dictEnd + 2 - dictStart);
        if (dict.Contains("/Filter")) { problem = "metadata stream is compressed"; return false; }
        var len = Regex.Match(dict, @"/Length\s+(\d+)");
        if (!len.Success) { problem = "metadata stream has no direct length"; return false; }
        // capacity is the exact number of data bytes the new packet (head, padding and tail) must
        // fill.
        int capacity = int.Parse(len.Groups[1].Value);

        // 'stream' keyword after the dict, then its own EOL
        int streamKw = IndexOf(bytes, "stream", dictEnd);
        if (streamKw < 0) { problem = "metadata stream keyword not found"; return false; }
        // 6 is the length of "stream". Skipping a CRLF or LF EOL leaves dataStart on the first
        // data byte.
        int dataStart = streamKw + 6;
        if (bytes[dataStart] == '\r' && bytes[dataStart + 1] == '\n') dataStart += 2;
        else if (bytes[dataStart] == '\n') dataStart += 1;

        // The document Info dictionary (object referenced by /Info in the trailer).
        // Producer and the dates go into the XMP as well.
        var info = ReadInfo(bytes);
        string producer = info.TryGetValue("Producer", out var p) ? p.Value : "PDFsharp";
        // Without a CreationDate, the current local time with its offset is used instead.
        string created = info.TryGetValue("CreationDate", out var c) ? IsoDate(c.Value) : DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ssK");
        string modified = info.TryGetValue("ModDate", out var m) ? IsoDate(m.Value) : null;

        // Keywords is rewritten in place (trimmed, as a literal or UTF-16BE hex string)
        // and carried into the XMP so Info and XMP agree; if it can't fit it is dropped
        // from both. Empty Author/Subject/Title entries are blanked out.
        string keywords = "";
        foreach (var name in new[] { "Keywords", "Author", "Subject", "Title" })
        {
            if (!info.TryGetValue(name, out var v)) continue;
            // Author, Subject and Title are left alone when they have content. Only blank ones,
            // and Keywords in every case, go on to be blanked.
            if (name != "Keywords" && !string.IsNullOrWhiteSpace(v.Value)) continue;
            // Spaces are valid whitespace inside a dictionary, so wiping the whole "/Name(value)"
            // range keeps the file length unchanged.
            for (int i = v.Start; i < v.End; i++) bytes[i] = (byte)' ';
            if (name == "Keywords" && v.Value.Trim().Length > 0)
            {
                keywords = v.Value.Trim();
                // The literal form is used when the text is plain ASCII without parentheses or
                // backslashes. For example, "a b" gives "/Keywords(a b)", which is 14 bytes.
                // Anything else becomes UTF-16BE hex after a FEFF marker, so "é" gives
                // "/Keywords<FEFF00E9>", which is 19 bytes.
                var entry = Encoding.ASCII.GetBytes("/Keywords" + (keywords.All(ch => ch < 128 && ch != '(' && ch != ')' && ch != '\\')
                    ? "(" + keywords + ")"
                    : "<FEFF" + string.Concat(Encoding.BigEndianUnicode.GetBytes(keywords).Select(b => b.ToString("X2"))) + ">"));
                // The new entry must fit inside the old entry's byte range. The hex form can be
                // longer than the original literal. When it doesn't fit, the range stays blank and
                // keywords is cleared, so the XMP omits it too.
                if (entry.Length <= v.End - v.Start) Buffer.BlockCopy(entry, 0, bytes, v.Start, entry.Length);
                else keywords = "";
            }
        }

        // Author and subject are normalized to "" because PacketHead tests them with .Length.
        if (string.IsNullOrWhiteSpace(author)) author = "";
        if (string.IsNullOrWhiteSpace(subject)) subject = "";
        var packetHead = PacketHead(title, author, subject, language, producer, created, modified, pdfa, tagged, keywords);
        var tail = Encoding.UTF8.GetBytes("<?xpacket end=\"w\"?>");
        // Example: with capacity 4000 and a 1200-byte head, the 19-byte tail leaves 2781 padding
        // bytes. At least one padding byte is required.
        int padLen = capacity - packetHead.Length - tail.Length;
        if (padLen < 1)
        { problem = $"metadata block too small for the packet ({capacity} bytes, {packetHead.Length + tail.Length} needed)"; return false; }
        Buffer.BlockCopy(packetHead, 0, bytes, dataStart, packetHead.Length);
        // Every 64th padding byte is a newline, at i = 63, 127 and so on, which breaks the padding
        // into lines.
        for (int i = 0; i < padLen; i++) bytes[dataStart + packetHead.Length + i] = (byte)((i + 1) % 64 == 0 ? '\n' : ' ');
        Buffer.BlockCopy(tail, 0, bytes, dataStart + packetHead.Length + padLen, tail.Length);
        File.WriteAllBytes(path, bytes);
        return true;
    }

    /// <summary>Reads Title/Author/etc. from the saved Info dictionary, with the byte
    /// range (start/end) of each entry in the file.</summary>
    private static Dictionary<string, (string Value, int Start, int End)> ReadInfo(byte[] bytes)
    {
        var o = new Dictionary<string, (string, int, int)>();
        // Only the last 4096 bytes, or the whole file if it is smaller, are searched for the /Info
        // reference.
        var trailer = Encoding.Latin1.GetString(bytes, Math.Max(0, bytes.Length - 4096), Math.Min(4096, bytes.Length));
        var info = Regex.Match(trailer, @"/Info\s+(\d+)\s+0\s+R");
        if (!info.Success) return o;
        // The leading "\n" stops "12 0 obj" from matching inside "112 0 obj". The fallback
        // subtracts 1 so obj still points one byte before the number. A miss there gives -2, and a
        // match at offset 0 gives -1; both return an empty result.
        int obj = IndexOf(bytes, "\n" + info.Groups[1].Value + " 0 obj", 0);
        if (obj < 0) obj = IndexOf(bytes, info.Groups[1].Value + " 0 obj", 0) - 1;
        if (obj < 0) return o;
        int end = IndexOf(bytes, "endobj", obj);
        if (end < 0) return o;
        // Latin1 maps bytes one-to-one onto chars, so match indices plus obj are exact file
        // offsets.
        var dict = Encoding.Latin1.GetString(bytes, obj, end - obj);
        // Only these eight keys are read. A literal value ends at its first unescaped ")", and a
        // hex value may contain whitespace.
        foreach (Match m in Regex.Matches(dict, @"/(Title|Author|Subject|Keywords|Creator|Producer|CreationDate|ModDate)\s*(\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>)"))
        {
            var raw = m.Groups[2].Value;
            string v;
            if (raw.StartsWith('('))
            {
                var sb = new StringBuilder();
                for (int i = 1; i < raw.Length - 1; i++)
                {
                    char ch = raw[i];
                    // \n, \r and \t are decoded. Any other escaped character is kept as is, so
                    // "\(" becomes "(". A trailing lone backslash is copied unchanged.
                    if (ch == '\\' && i + 1 < raw.Length - 1) { i++; sb.Append(raw[i] == 'n' ? '\n' : raw[i] == 'r' ? '\r' : raw[i] == 't' ? '\t' : raw[i]); }
                    else sb.Append(ch);
                }
                v = sb.ToString();
            }
            else
            {
                // Whitespace is removed first. With an odd number of hex digits, the last digit is
                // dropped by the division by 2.
                var hex = Regex.Replace(raw.Substring(1, raw.Length - 2), @"\s", "");
                var data = new byte[hex.Length / 2];
                for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                // A leading FE FF marks UTF-16BE text, which is decoded after the marker.
                // Otherwise the bytes are read as Latin1.
                v = data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF
                    ? Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2)
                    : Encoding.Latin1.GetString(data);
            }
            // A repeated key keeps its last occurrence. Start and End span from the "/" of the
            // name through the closing delimiter.
            o[m.Groups[1].Value] = (v, obj + m.Index, obj + m.Index + m.Length);
        }
        return o;
    }

    private static string IsoDate(string pdfDate)
    {
        // Time fields, the zone sign and the zone parts are all optional.
        var m = Regex.Match(pdfDate, @"D:(\d{4})(\d{2})(\d{2})(\d{2})?(\d{2})?(\d{2})?([+\-Z])?(\d{2})?'?(\d{2})?");
        string G(int i, string dflt) => m.Groups[i].Success ? m.Groups[i].Value : dflt;
        // Text that doesn't match the pattern falls back to the current local time.
        if (!m.Success) return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ssK");
        // "Z" stays "Z". A "+" or "-" becomes ±HH:MM with missing parts taken as 00. With no zone
        // marker, no offset is written.
        string tz = G(7, "") switch { "Z" => "Z", "+" or "-" => G(7, "+") + G(8, "00") + ":" + G(9, "00"), _ => "" };
        return $"{G(1, "1970")}-{G(2, "01")}-{G(3, "01")}T{G(4, "00")}:{G(5, "00")}:{G(6, "00")}{tz}";
    }

    private static int IndexOf(byte[] hay, string needle, int from)
    {
        var n = Encoding.ASCII.GetBytes(needle);
        // A plain byte-by-byte comparison that returns the first match at or after from, or -1
        // when there is none.
        for (int i = Math.Max(0, from); i <= hay.Length - n.Length; i++)
        {
            int k = 0;
            while (k < n.Length && hay[i + k] == n[k]) k++;
            if (k == n.Length) return i;
        }
        return -1;
    }

    private static int LastIndexOf(byte[] hay, string needle, int before)
    {
        var n = Encoding.ASCII.GetBytes(needle);
        // The start is capped so the needle always fits, and a match may begin exactly at before.
        for (int i = Math.Min(before, hay.Length - n.Length); i >= 0; i--)
        {
            int k = 0;
            while (k < n.Length && hay[i + k] == n[k]) k++;
            if (k == n.Length) return i;
        }
        return -1;
    }

    private static byte[] PacketHead(string title, string author, string subject, string lang,
        string producer, string created, string modified, PdfAConformance pdfa, bool tagged,
        string keywords = "")
    {
        // Escapes XML special characters. It maps null, such as a null title, to "".
        string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        // XMP schemas must be declared for the whole document or parsers ignore the
        // property ("unknown namespace") — which would silently un-mark conformance.
        var sb = new StringBuilder();
        // The begin attribute carries a U+FEFF character, which is encoded as UTF-8 like the rest
        // of the packet.
        sb.Append("<?xpacket begin=\"\uFEFF").Append("\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>").AppendLine();
        sb.AppendLine("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">");
        sb.AppendLine("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">");
        // The pdfaid part is always 2. A2u maps to U and A2a maps to A. None writes no pdfaid
        // block, and every other value maps to B.
        var part = pdfa switch
        {
            PdfAConformance.A2u => "U",
            PdfAConformance.None => null,
            PdfAConformance.A2a => "A",
            _ => "B",
        };
        if (part is not null)
            sb.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>2</pdfaid:part><pdfaid:conformance>")
              .Append(part).AppendLine("</pdfaid:conformance></rdf:Description>");
        if (tagged)
        {
            sb.AppendLine("<rdf:Description rdf:about=\"\" xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\"><pdfuaid:part>1</pdfuaid:part></rdf:Description>");
            // When PDF/A is also claimed, this extension schema declares the pdfuaid namespace and
            // its part property.
            if (pdfa != PdfAConformance.None)
                sb.AppendLine("<rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\"><pdfaExtension:schemas><rdf:Bag><rdf:li rdf:parseType=\"Resource\"><pdfaSchema:namespaceURI>http://www.aiim.org/pdfua/ns/id/</pdfaSchema:namespaceURI><pdfaSchema:prefix>pdfuaid</pdfaSchema:prefix><pdfaSchema:schema>PDF/UA identification schema</pdfaSchema:schema><pdfaSchema:property><rdf:Seq><rdf:li rdf:parseType=\"Resource\"><pdfaProperty:category>internal</pdfaProperty:category><pdfaProperty:description>PDF/UA version identifier</pdfaProperty:description><pdfaProperty:name>part</pdfaProperty:name><pdfaProperty:valueType>Integer</pdfaProperty:valueType></rdf:li></rdf:Seq></pdfaSchema:property></rdf:li></rdf:Bag></pdfaExtension:schemas></rdf:Description>");
        }
        sb.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">");
        // The title is always written, even when it is empty.
        sb.Append("<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(X(title)).Append("</rdf:li></rdf:Alt></dc:title>");
        if (author.Length > 0) sb.Append("<dc:creator><rdf:Seq><rdf:li>").Append(X(author)).Append("</rdf:li></rdf:Seq></dc:creator>");
        if (subject.Length > 0) sb.Append("<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(X(subject)).Append("</rdf:li></rdf:Alt></dc:description>");
        sb.Append("<dc:language><rdf:Bag><rdf:li>").Append(X(lang)).AppendLine("</rdf:li></rdf:Bag></dc:language></rdf:Description>");
        sb.Append("<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"><xmp:CreatorTool>TorsaLio</xmp:CreatorTool><xmp:CreateDate>").Append(created).Append("</xmp:CreateDate>");
        // ModifyDate is written only when the Info dictionary had a ModDate.
        if (modified != null) sb.Append("<xmp:ModifyDate>").Append(modified).Append("</xmp:ModifyDate>");
        sb.AppendLine("</rdf:Description>");
        sb.Append("<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\"><pdf:Producer>").Append(X(producer)).Append("</pdf:Producer>");
        if (keywords.Length > 0) sb.Append("<pdf:Keywords>").Append(X(keywords)).Append("</pdf:Keywords>");
        sb.AppendLine("</rdf:Description>");
        sb.AppendLine("</rdf:RDF>");
        sb.AppendLine("</x:xmpmeta>");
        // Patch measures the packet in these UTF-8 bytes, so non-ASCII text takes more than one
        // byte per character.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
