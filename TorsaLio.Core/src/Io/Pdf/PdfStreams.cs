using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// Adding the missing Adler-32 checksum to the Flate streams of a file whose streams end without one: the four bytes appended to the stream's
/// data, its dictionary's <c>Length</c> raised by them, and the cross-reference table's offsets and the <c>startxref</c> number moved to match,
/// so nothing else in the file changes.
/// </summary>
public static class PdfStreams
{
    /// <summary>Whether streams are to be left raw: set by the <c>TORSALIO_PDF_RAWSTREAMS</c> environment variable being 1, or by <see cref="OffForTest"/>.</summary>
    public static bool Off =>
        Environment.GetEnvironmentVariable("TORSALIO_PDF_RAWSTREAMS") == "1" || OffForTest;

    /// <summary>A switch for a test: turns <see cref="Off"/> on without the environment variable.</summary>
    public static bool OffForTest { get; set; }

    /// <summary>
    /// Latin-1 maps each byte to one char and back, so string indices here are byte offsets.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>A stream object's number, whether its dictionary is Flate, the extent and whereabouts of its length field's digits, and its payload.</summary>
    private sealed record Obj(int Number, bool Flate, int LengthAt, int LengthDigits, int Length, int DataAt);

    /// <summary>How many of the file's Flate streams are not whole; -1 where its cross-reference table is not of the plain form.</summary>
    public static int CountNotWhole(string path)
    {
        // Unlike Complete, a read failure here throws.
        var data = File.ReadAllBytes(path);
        if (Objects(data) is not { } objects)
            return -1;
        var n = 0;
        foreach (var o in objects)
            if (o.Flate && !Whole(data, o.DataAt, o.Length, out _))
                n++;
        return n;
    }

    private static readonly Regex LengthRx = new(@"/Length\s+(\d+)(?!\s+\d+\s+R)", RegexOptions.Compiled);
    private static readonly Regex FlateOnlyRx = new(@"/Filter\s*(/FlateDecode\b|\[\s*/FlateDecode\s*\])", RegexOptions.Compiled);

    /// <summary>
    /// The file at <paramref name="path"/> rewritten in place with the checksum appended to every Flate stream that is not whole but still
    /// inflates; a stream that does not is left as it was found. The result is read back and checked before it is written. Returns how many
    /// streams were written, and in <paramref name="left"/> why nothing was where that was a failure.
    /// </summary>
    public static int Complete(string path, out string? left)
    {
        left = null;
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            left = e.Message;
            return 0;
        }
        if (Objects(data) is not { } objects)
        {
            left = "the cross-reference table is not of the plain form";
            return 0;
        }

        var edits = new List<(int at, int digits, byte[] to)>();
        var written = 0;
        var unable = 0;
        foreach (var o in objects)
        {
            if (o.Flate && !Whole(data, o.DataAt, o.Length, out var plain))
            {
                // The data would not inflate, so no checksum can be computed; the stream is left
                // as found and counted for the check after the rewrite.
                if (plain is null)
                {
                    unable++;
                    continue;
                }
                var adler = Adler32(plain);
                // The new Length may take one more digit than the old, as 9998 to 10002 does,
                // which is why each edit carries how many bytes it replaces.
                edits.Add((o.LengthAt, o.LengthDigits, Latin1.GetBytes((o.Length + 4).ToString(CultureInfo.InvariantCulture))));
                // This edit replaces nothing: the checksum goes in big-endian right after the
                // stream's data, before any end of line and endstream.
                edits.Add((o.DataAt + o.Length, 0, [(byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler]));
                written++;
            }
        }
        // Nothing to add is not a failure: the file is left alone and left stays null.
        if (written == 0)
            return 0;

        if (Xref(data) is not { } x)
        {
            left = "no cross-reference table";
            return 0;
        }
        // The copy below walks the file forward, so the edits must be in place order.
        edits.Sort((a, b) => a.at.CompareTo(b.at));
        // The new startxref value is the table's offset moved by every edit before it. A stream
        // whose Length goes from 99 to 103 gains one digit and four appended bytes, so a table at
        // 8000 moves to 8005.
        var size = x.At + edits.Where(e => e.at < x.At).Sum(e => e.to.Length - e.digits);
        edits.Add((x.StartAt, x.StartDigits, Latin1.GetBytes(size.ToString(CultureInfo.InvariantCulture))));

        // Room for four checksum bytes and one possible extra Length digit per stream.
        using var writing = new MemoryStream(data.Length + (written * 5));
        var at = 0;
        foreach (var (start, digits, to) in edits)
        {
            writing.Write(data, at, start - at);
            writing.Write(to, 0, to.Length);
            at = start + digits;
        }
        writing.Write(data, at, data.Length - at);
        var result = writing.ToArray();

        // Each in-use entry's offset moved by what the edits before it added, written at the entry's own new place.
        int New(int old) => old + edits.Where(e => e.at < old).Sum(e => e.to.Length - e.digits);
        // Entries keep their ten-digit width, so rewriting them in place moves no other byte.
        foreach (var (at2, offset, inUse) in x.Entries)
            if (inUse)
                Array.Copy(Latin1.GetBytes(New(offset).ToString("D10", CultureInfo.InvariantCulture)), 0, result, New(at2), 10);
        var back = Objects(result);
        if (back is null || back.Count != objects.Count)
        {
            left = "the result did not read back";
            return 0;
        }
        // The result must hold the same objects in the same table order, each offset still landing
        // on its object's header.
        for (var i = 0; i < back.Count; i++)
            if (back[i].Number != objects[i].Number)
            {
                left = "the objects of the result are not the objects of the file";
                return 0;
            }
        // Streams that would not inflate were left as found, so exactly that many may stay not
        // whole; any other count is taken as a failure.
        if (back.Count(o => o.Flate && !Whole(result, o.DataAt, o.Length, out _)) != unable)
        {
            left = "a stream is not whole in the result";
            return 0;
        }

        try
        {
            // Written only after every check has passed, so a failed check leaves the file as it
            // was.
            File.WriteAllBytes(path, result);
        }
        catch (Exception e)
        {
            left = e.Message;
            return 0;
        }
        return written;
    }

    /// <summary>A cross-reference table in its plain form at the end, and only one section of it: where the table starts, the place and digit count of the <c>startxref</c> number, and each entry's place, its object's offset and whether it is still in use.</summary>
    private sealed record XrefTable(int At, int StartAt, int StartDigits, List<(int at, int offset, bool inUse)> Entries);

    private static XrefTable? Xref(byte[] b)
    {
        var tail = Math.Max(0, b.Length - 2048);
        var text = Latin1.GetString(b, tail, b.Length - tail);
        var sx = text.LastIndexOf("startxref", StringComparison.Ordinal);
        // Only the last startxref within the last 2048 bytes counts, and its number must be
        // followed by %%EOF.
        if (sx < 0 || Regex.Match(text[(sx + 9)..], @"^\s*(\d+)\s*%%EOF") is not { Success: true } start)
            return null;
        // The offset must point at the xref keyword itself.
        if (!int.TryParse(start.Groups[1].Value, out var at) || at <= 0 || at + 4 > b.Length ||
            b[at] != 'x' || b[at + 1] != 'r' || b[at + 2] != 'e' || b[at + 3] != 'f')
            return null;
        // The absolute place of the startxref digits: the tail's start, the keyword's place in it,
        // the keyword's nine letters, and where the digits begin after it.
        var startAt = tail + sx + 9 + start.Groups[1].Index;

        var entries = new List<(int at, int offset, bool inUse)>();
        var i = at + 4;
        while (true)
        {
            while (i < b.Length && (b[i] is (byte)'\n' or (byte)'\r' or (byte)' '))
                i++;
            if (i + 7 <= b.Length && Latin1.GetString(b, i, 7) == "trailer")
                break;
            // A subsection header gives a first object number and a count; the number is not kept,
            // as entries are used only by their place in the table.
            if (Regex.Match(Latin1.GetString(b, i, Math.Min(40, b.Length - i)), @"^(\d+) (\d+)[ ]?\r?\n") is not { Success: true } head)
                return null;
            var count = int.Parse(head.Groups[2].Value);
            i += head.Length;
            for (var k = 0; k < count; k++)
            {
                if (i + 20 > b.Length)
                    return null;
                var entry = Latin1.GetString(b, i, 20);
                // Each entry is exactly 20 bytes: ten-digit offset, five-digit generation, n or f,
                // and a two-byte end of line.
                if (!Regex.IsMatch(entry, @"^\d{10} \d{5} [nf][ \r][\r\n]$"))
                    return null;
                entries.Add((i, int.Parse(entry[..10]), entry[17] == 'n'));
                i += 20;
            }
        }
        var after = Latin1.GetString(b, i, Math.Min(b.Length - i, 4096));
        // A /Prev or /XRefStm within 4096 bytes after the table means more cross-reference data
        // than this one table, so the file is refused.
        if (after.Contains("/Prev", StringComparison.Ordinal) || after.Contains("/XRefStm", StringComparison.Ordinal))
            return null;
        return new XrefTable(at, startAt, start.Groups[1].Length, entries);
    }

    /// <summary>The file's uncompressed objects in the table's order, each with the extent of its Flate stream and where its dictionary's Length value is — null if the table is not the plain kind at the end of the file that this is about, or a stream of it cannot be found in the form its dictionary names.</summary>
    private static List<Obj>? Objects(byte[] b)
    {
        if (Xref(b) is not { } x)
            return null;
        var objects = new List<Obj>();
        foreach (var (_, pos, inUse) in x.Entries)
        {
            if (!inUse)
                continue;
            if (pos <= 0 || pos >= b.Length)
                return null;
            var head = Regex.Match(Latin1.GetString(b, pos, Math.Min(32, b.Length - pos)), @"^(\d+) (\d+) obj");
            if (!head.Success)
                return null;
            var number = int.Parse(head.Groups[1].Value);
            var at = pos + head.Length;
            while (at < b.Length && b[at] is (byte)'\n' or (byte)'\r' or (byte)' ')
                at++;
            if (at + 1 >= b.Length || b[at] != (byte)'<' || b[at + 1] != (byte)'<')
            {
                // Objects without a stream are still listed, so the read-back check sees every
                // in-use object.
                objects.Add(new Obj(number, false, 0, 0, 0, 0));
                continue;
            }
            // A dictionary's end, by counting depth and skipping over what inside it would spoil the count — a (...) string, a <...> hex string.
            var end = DictEnd(b, at);
            if (end < 0)
                return null;
            var s = end;
            while (s < b.Length && b[s] is (byte)'\n' or (byte)'\r' or (byte)' ')
                s++;
            if (s + 6 > b.Length || Latin1.GetString(b, s, 6) != "stream")
            {
                objects.Add(new Obj(number, false, 0, 0, 0, 0));
                continue;
            }
            s += 6;
            // The stream keyword must end with CRLF or LF; a lone CR is refused.
            if (s < b.Length && b[s] == (byte)'\r')
                s++;
            if (s >= b.Length || b[s] != (byte)'\n')
                return null;
            s++;
            var dict = Latin1.GetString(b, at, end - at);
            if (LengthRx.Match(dict) is not { Success: true } direct)
                return null;
            var length = int.Parse(direct.Groups[1].Value);
            if (s + length > b.Length)
                return null;
            var after = s + length;
            while (after < b.Length && b[after] is (byte)'\n' or (byte)'\r')
                after++;
            // endstream must follow exactly Length bytes of data and an end of line, so a wrong
            // Length refuses the file.
            if (after + 9 > b.Length || Latin1.GetString(b, after, 9) != "endstream")
                return null;
            // Counted as Flate only where FlateDecode is the sole filter and the data is longer
            // than its two-byte header.
            objects.Add(new Obj(number, FlateOnlyRx.IsMatch(dict) && length > 2, at + direct.Groups[1].Index, direct.Groups[1].Length, length, s));
        }
        return objects;
    }

    /// <summary>Where the dictionary whose bytes begin at <paramref name="at"/> ends — the position just after its closing <c>&gt;&gt;</c> — or -1 where it does not. Strings, with their escapes and nested brackets, and hex strings are skipped so their bytes do not spoil the count.</summary>
    private static int DictEnd(byte[] b, int at)
    {
        var depth = 0;
        // Stops one short of the end so b[i + 1] can be read.
        for (var i = at; i < b.Length - 1; i++)
        {
            switch (b[i])
            {
                case (byte)'(':
                    // A backslash skips the byte after it, so escaped brackets do not change the
                    // nesting count.
                    for (var brackets = 1; brackets > 0 && ++i < b.Length;)
                        switch (b[i])
                        {
                            case (byte)'\\':
                                i++;
                                break;
                            case (byte)'(':
                                brackets++;
                                break;
                            case (byte)')':
                                brackets--;
                                break;
                        }
                    break;
                // These guarded cases must stay ahead of the plain '<' case, which would otherwise
                // take a dictionary opener for a hex string.
                case (byte)'<' when b[i + 1] == (byte)'<':
                    depth++;
                    i++;
                    break;
                case (byte)'>' when b[i + 1] == (byte)'>':
                    depth--;
                    i++;
                    if (depth == 0)
                        return i + 1;
                    break;
                // A lone '<' opens a hex string, skipped up to its '>'.
                case (byte)'<':
                    while (i < b.Length && b[i] != (byte)'>')
                        i++;
                    break;
            }
        }
        return -1;
    }

    /// <summary>
    /// Whether a Flate stream's data already ends with the Adler-32 of what it inflates to: the data less its two-byte header and its last four
    /// bytes inflated, the checksum of that compared with those four bytes, and the whole of the data inflated to the same length. Where it does
    /// not, <paramref name="plain"/> is the whole of the data inflated, or null where that fails.
    /// </summary>
    private static bool Whole(byte[] b, int at, int length, out byte[]? plain)
    {
        plain = null;
        if (length < 2)
            return false;
        // Six bytes at least: the two-byte header and a four-byte checksum. The last four bytes
        // count as a checksum only where inflating without them gives the same length as inflating
        // with them, so deflate data that merely ends in matching bytes is not taken for one.
        if (length >= 6)
            if (Inflate(b, at + 2, length - 6) is { } local && Adler32(local) is var adler && (uint)(b[at + length - 4] << 24 | b[at + length - 3] << 16 | b[at + length - 2] << 8 | b[at + length - 1]) == adler &&
                 Inflate(b, at + 2, length - 2) is { Length: var n } && n == local.Length)
            {
                plain = local;
                return true;
            }
        // Not whole: plain is the data after its header inflated, or null where inflating throws.
        plain = Inflate(b, at + 2, length - 2);
        return false;
    }

    private static byte[]? Inflate(byte[] b, int at, int length)
    {
        if (length <= 0)
            return null;
        try
        {
            using var from = new MemoryStream(b, at, length, false);
            using var inflate = new DeflateStream(from, CompressionMode.Decompress);
            using var back = new MemoryStream();
            inflate.CopyTo(back);
            return back.ToArray();
        }
        catch
        {
            // Data that cannot be inflated counts as not inflating rather than as an error.
            return null;
        }
    }

    private static uint Adler32(byte[] data)
    {
        const uint Prime = 65521;
        uint a = 1, s = 0;
        for (var start = 0; start < data.Length;)
        {
            // 5552 is the largest run for which s cannot overflow 32 bits before it is reduced.
            var n = Math.Min(5552, data.Length - start);
            for (var k = 0; k < n; k++)
            {
                a += data[start + k];
                s += a;
            }
            a %= Prime;
            s %= Prime;
            start += n;
        }
        // s goes in the high half and a in the low; the single byte 0x61 gives a = 0x62 and s =
        // 0x62, so 0x00620062.
        return s << 16 | a;
    }
}
