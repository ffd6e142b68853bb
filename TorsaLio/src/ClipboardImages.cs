using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using TorsaLio.Model;
using TorsaLio.Rendering;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TorsaLio.UI;

/// <summary>
/// The clipboard's pictures, read and written as the PNG they are and not
/// only through a decoded bitmap, so a picture's transparency survives.
///
/// The read asks for each PNG format by name first and falls back to the
/// platform's decoded bitmap; it names the route it used.
/// </summary>
internal static class ClipboardImages
{
    /// <summary>
    /// These are platform format names, so the bytes come as the clipboard holds them, with nothing
    /// decoded.
    /// </summary>
    private static readonly DataFormat<byte[]> PngFormat =
        DataFormat.CreateBytesPlatformFormat("PNG");
    private static readonly DataFormat<byte[]> PngMimeFormat =
        DataFormat.CreateBytesPlatformFormat("image/png");

    /// <summary>A picture read off the clipboard: the PNG itself, the size it
    /// stands at, its resolution, and the route that produced it.</summary>
    public sealed record Picture(byte[] Png, int Width, int Height,
        double DpiX, double DpiY, string Route);

    public static async Task<Picture> ReadAsync(IClipboard clipboard)
    {
        // The PNG's own format names first: `image/png`, then `PNG`. Each is
        // asked for directly rather than relying on the order the clipboard
        // lists its formats in.
        foreach (var format in new[] { PngMimeFormat, PngFormat })
        {
            byte[] raw = null;
            // A format that fails to read counts as absent, and the next one is tried.
            try { raw = await clipboard.TryGetValueAsync(format); } catch { }
            var exact = ValidPng(raw);
            if (exact is not null)
            {
                var (width, height) = new ImageData { Bytes = exact, ContentType = "image/png" }
                    .PixelSize();
                // A zero width or height means the size could not be read from the PNG, so the
                // next format is tried.
                if (width > 0 && height > 0)
                    return new Picture(exact, width, height, 96, 96,
                        "PNG from the source (" + format.Identifier + ")");
            }

            raw = null;
        }
        // This is the last resort: a decoded bitmap re-encoded as PNG, which may not keep the
        // source's transparency.
        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null) return null;
        using (bitmap)
        {
            // The decoded bitmap is written back out as a PNG.
            byte[] bytes;
            using (var stream = new MemoryStream())
            { bitmap.Save(stream); bytes = stream.ToArray(); }
            var pixels = bitmap.PixelSize;
            // A resolution of 1 or less is taken as unknown and read as 96.
            return new Picture(bytes, pixels.Width, pixels.Height,
                bitmap.Dpi.X > 1 ? bitmap.Dpi.X : 96,
                bitmap.Dpi.Y > 1 ? bitmap.Dpi.Y : 96,
                "the platform bitmap, decoded");
        }
    }

    /// <summary>What goes on the clipboard for a picture cut or copied in the
    /// document: its PNG under both <see cref="PngFormat"/> and the MIME name,
    /// the original bytes where they are a valid PNG and a re-encode otherwise,
    /// with the decoded bitmap for a program that asks for one.</summary>
    public static DataTransferItem ItemFor(ImageData image)
    {
        var bytes = image.Bytes;
        // Null or empty bytes, or bytes that do not decode as a bitmap, put nothing on the
        // clipboard.
        if (bytes is not { Length: > 0 }) return null;
        Bitmap bitmap;
        try { using var sourceBytes = new MemoryStream(bytes); bitmap = new Bitmap(sourceBytes); }
        catch { return null; }
        byte[] Encode(Bitmap source)
        {
            using var stream = new MemoryStream();
            source.Save(stream);
            return stream.ToArray();
        }
        // Valid PNG bytes go out unchanged so transparency survives. Anything else, such as a
        // JPEG, is re-encoded from the decoded bitmap.
        var png = ValidPng(bytes) ?? Encode(bitmap);
        var item = DataTransferItem.Create(PngFormat, png);
        item.Set(PngMimeFormat, png);
        item.SetBitmap(bitmap);
        return item;
    }

    /// <summary>The bytes back when they really are one whole PNG: an eight
    /// byte signature and chunks up to and through IEND, trimmed after IEND
    /// where anything follows it; null otherwise.</summary>
    public static byte[] ValidPng(byte[] bytes)
    {
        // The minimum is 45 bytes: the 8-byte signature, IHDR as 13 data bytes plus 12, and an
        // empty IEND of 12.
        if (bytes is null || bytes.Length < 8 + 25 + 12)
            return null;
        if (bytes[0] != 0x89 || bytes[1] != (byte)'P' || bytes[2] != (byte)'N' || bytes[3] != (byte)'G'
            || bytes[4] != 0x0D || bytes[5] != 0x0A || bytes[6] != 0x1A || bytes[7] != 0x0A)
            return null;
        var position = 8;
        while (position + 12 <= bytes.Length)
        {
            // This is the big-endian chunk length. A top byte of 0x80 or more makes it negative,
            // and that is turned away below.
            var length = (bytes[position] << 24) | (bytes[position + 1] << 16)
                | (bytes[position + 2] << 8) | bytes[position + 3];
            // Each chunk takes 12 bytes besides its data: 4 for the length, 4 for the type and 4
            // for the CRC.
            if (length < 0 || position + 12 + length > bytes.Length)
                return null;
            var isIend = bytes[position + 4] == (byte)'I' && bytes[position + 5] == (byte)'E'
                && bytes[position + 6] == (byte)'N' && bytes[position + 7] == (byte)'D';
            position += 12 + length;
            if (isIend)
                return position == bytes.Length ? bytes : bytes[..position];
        }
        // Running out of bytes before IEND means the PNG is incomplete.
        return null;
    }
}
