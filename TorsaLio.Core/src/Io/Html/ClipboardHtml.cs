/*
 * Wraps an HTML fragment in a UTF-8 clipboard payload whose header gives the byte offsets of the
 * document and fragment; Unwrap cuts the fragment back out by those offsets or, failing that, by
 * text search.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaLio.Io.Html;

public static class ClipboardHtml
{
    public const string WindowsFormat = "HTML Format";
    public const string MimeFormat = "text/html";

    private const string HeaderShape =
        "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    private const string Pre = "<html><body>\r\n<!--StartFragment-->";
    private const string Post = "<!--EndFragment-->\r\n</body></html>";

    public static byte[] Wrap(string html)
    {
        var enc = new UTF8Encoding(false);
        // Ten-digit zero padding keeps the header length the same whatever the offsets are, so
        // measuring it with zeros matches the final header.
        int hdr = enc.GetByteCount(string.Format(HeaderShape, 0, 0, 0, 0));
        int start = hdr + enc.GetByteCount(Pre);
        int end = start + enc.GetByteCount(html);
        int endAll = end + enc.GetByteCount(Post);
        return enc.GetBytes(string.Format(HeaderShape, hdr, endAll, start, end) + Pre + html + Post);
    }

    public static string Unwrap(byte[] payload)
    {
        var text = Encoding.UTF8.GetString(payload).TrimEnd('\0');
        int Offset(string key)
        {
            var m = Regex.Match(text, key + @":\s*(\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : -1;
        }
        int s = Offset("StartFragment"), e = Offset("EndFragment");
        // Offsets count bytes, so the fragment is cut from payload, not from text.
        if (s >= 0 && e > s && e <= payload.Length)
        {
            try { return Encoding.UTF8.GetString(payload, s, e - s); } catch { }
        }
        // Without usable offsets, return everything from the first html tag or start marker, or
        // else the whole text.
        int i = text.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
        if (i < 0) i = text.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? text[i..] : text;
    }
}
