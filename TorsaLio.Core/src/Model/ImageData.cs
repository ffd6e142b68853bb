#nullable disable warnings
using System;

namespace TorsaLio.Model;

/// <summary>
/// An embedded raster image. Bytes are the encoded file as given; ContentType names its format.
/// WidthPt/HeightPt are the displayed size in points.
/// </summary>
public sealed class ImageData
{
    public required byte[] Bytes { get; init; }
    public required string ContentType { get; init; }
    public double WidthPt { get; set; }
    public double HeightPt { get; set; }
    public string Description { get; set; } = "";
    public bool Decorative { get; set; }
    /// <summary>The image's own pixel width×height, read from the encoded bytes' dimension
    /// header with no decoder. (0, 0) when the format is unrecognised or the header is
    /// truncated; callers then fall back to the declared size.</summary>
    public (int Width, int Height) PixelSize()
    {
        try
        {
            var b = Bytes;
            // PNG: only the first two signature bytes are checked. Width and height are big-endian
            // 32-bit values at bytes 16–19 and 20–23. The length check keeps byte 23 in range.
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 0x50)          // PNG: IHDR at 16
                return (((int)b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19],
                        ((int)b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            // GIF: width and height are little-endian 16-bit values at bytes 6–9. For example,
            // bytes 0x20 0x01 give 288.
            if (b.Length > 10 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46)   // GIF: LSD at 6
                return (b[6] | (b[7] << 8), b[8] | (b[9] << 8));
            // BMP: height is negative for top-down rows, so its absolute value is taken.
            if (b.Length > 26 && b[0] == 0x42 && b[1] == 0x4D)                    // BMP: BITMAPINFOHEADER
                return (BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
            // TIFF (II*\0 little / MM\0* big endian).
            if (b.Length > 8 && ((b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00) ||
                                 (b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A)))
            {
                bool le = b[0] == 0x49;
                uint U32(int at) => le ? BitConverter.ToUInt32(b, at) : ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
                ushort U16(int at) => le ? BitConverter.ToUInt16(b, at) : (ushort)((b[at] << 8) | b[at + 1]);
                // Offset of the first image directory. Only that directory is read.
                int ifd = (int)U32(4);
                if (ifd > 0 && ifd + 2 <= b.Length)
                {
                    int n = U16(ifd), w = 0, h = 0;
                    // Each directory entry is 12 bytes after a 2-byte count. The loop stops at the
                    // first entry that would run past the buffer.
                    for (int i = 0; i < n && ifd + 2 + i * 12 + 12 <= b.Length; i++)
                    {
                        int e = ifd + 2 + i * 12, tag = U16(e), type = U16(e + 2);
                        // SHORT keeps its value in the first two bytes of the field; a LONG is
                        // the whole field.
                        int val = type == 3 ? U16(e + 8) : (int)U32(e + 8);
                        // Tags 256 and 257 are the TIFF ImageWidth and ImageLength.
                        if (tag == 256) w = val; else if (tag == 257) h = val;
                    }
                    // If either tag is missing, the method falls through and returns (0, 0).
                    if (w > 0 && h > 0) return (w, h);
                }
            }
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                // Keeps reads up to i + 8 inside the buffer.
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    int m = b[i + 1];
                    // SOI, TEM and RST0–RST7 markers have no length field, so only their two
                    // marker bytes are skipped.
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                    int ln = (b[i + 2] << 8) | b[i + 3];
                    // SOF markers, excluding C4, C8 and CC. The frame header stores height before
                    // width, so the pair is swapped on return.
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                        return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
                    i += 2 + ln;
                }
            }
        }
        catch { /* truncated bytes — fall back to the declared size */ }
        return (0, 0);
    }

    /// <summary>
    /// Any content type not listed, including an unknown one, maps to "png".
    /// </summary>
    public string Extension => ContentType switch
    {
        "image/jpeg" => "jpg", "image/gif" => "gif", "image/bmp" => "bmp", "image/tiff" => "tif",
        _ => "png",
    };

    /// <summary>The picture as authored (SVG), kept beside the raster Bytes; null when the
    /// picture has no vector original.</summary>
    public byte[] SvgOriginal { get; set; }
    /// <summary>The picture's own markup (such as MathML) it was rendered from, or null.</summary>
    public string EquationXml { get; set; }
}
