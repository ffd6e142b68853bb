using SkiaSharp;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Io;

/// <summary>How pictures go into an exported file: kept as stored, or downsampled to a number of
/// pixels per inch of the size they stand at on the page, with an optional cap on the pixels of
/// any one picture (a store's upload limit).</summary>
public sealed record PicturePolicy(int Ppi, long MaxPixels = 0)
{
    /// <summary>Whether pictures are downsampled at all; Keep only obeys a cap.</summary>
    public bool Resamples => Ppi > 0;

    public static readonly PicturePolicy Keep = new(0);
    public static readonly PicturePolicy Screen = new(150);
    public static readonly PicturePolicy Print = new(300);

    /// <summary>The preference's number: 0 or less keeps pictures, 150 and 300 are the named policies.</summary>
    public static PicturePolicy FromPpi(int ppi) => ppi <= 0 ? Keep : ppi == 150 ? Screen : ppi == 300 ? Print : new(ppi);

    /// <summary>The command line's word: keep, screen, print or a number from 36 to 1200; null when it is none of them.</summary>
    public static PicturePolicy? Parse(string? s)
    {
        var t = (s ?? "").Trim().ToLowerInvariant();
        if (t == "keep") return Keep;
        if (t == "screen") return Screen;
        if (t == "print") return Print;
        return int.TryParse(t, out int ppi) && ppi is >= 36 and <= 1200 ? FromPpi(ppi) : null;
    }

    /// <summary>This policy with a pixel cap as well; the lower cap wins, 0 adds none.</summary>
    public PicturePolicy WithCap(long maxPixels) =>
        maxPixels <= 0 ? this : this with { MaxPixels = MaxPixels > 0 ? Math.Min(MaxPixels, maxPixels) : maxPixels };
}

/// <summary>Makes one picture fit a policy.</summary>
public static class PictureResampling
{
    /// <summary>The picture as the policy wants it for a place <paramref name="widthPt"/> ×
    /// <paramref name="heightPt"/> points (0 when the place has no size: only the cap applies).
    /// <paramref name="convert"/> turns a TIFF or BMP, which browsers and readers cannot show, into
    /// a PNG. Never enlarges; on any decoding failure the picture comes back as given.</summary>
    public static ImageData Prepare(ImageData img, double widthPt, double heightPt, PicturePolicy policy,
        bool convert, out PictureChange change)
    {
        change = PictureChange.None;
        var (pw, ph) = img.PixelSize();
        bool foreign = img.ContentType is "image/tiff" or "image/bmp";
        if (foreign && !convert) change = PictureChange.TiffKept;
        if (pw <= 0 || ph <= 0) return img;
        double scale = 1;
        if (policy.Resamples && widthPt > 0 && heightPt > 0)
            scale = Math.Min(scale, Math.Min(widthPt / 72.0 * policy.Ppi / pw, heightPt / 72.0 * policy.Ppi / ph));
        if (policy.MaxPixels > 0 && (long)pw * ph > policy.MaxPixels)
            scale = Math.Min(scale, Math.Sqrt((double)policy.MaxPixels / ((long)pw * ph)));
        // A saving under a few percent is not worth a second generation of JPEG loss.
        bool shrink = scale < 0.97;
        if (!shrink && !(foreign && convert)) return img;
        try
        {
            using var bmp = SKBitmap.Decode(img.Bytes);
            if (bmp is null) return img;
            int nw = Math.Max(1, (int)Math.Floor(pw * scale)), nh = Math.Max(1, (int)Math.Floor(ph * scale));
            using var resized = shrink ? bmp.Resize(new SKImageInfo(nw, nh), new SKSamplingOptions(SKCubicResampler.Mitchell)) : null;
            var src = resized ?? bmp;
            bool jpeg = img.ContentType == "image/jpeg";
            using var data = src.Encode(jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, jpeg ? 90 : 100);
            if (data is null) return img;
            change = shrink ? PictureChange.Downsampled : PictureChange.Converted;
            return new ImageData
            {
                Bytes = data.ToArray(), ContentType = jpeg ? "image/jpeg" : "image/png",
                WidthPt = img.WidthPt, HeightPt = img.HeightPt, Description = img.Description,
                Decorative = img.Decorative, SvgOriginal = img.SvgOriginal, EquationXml = img.EquationXml,
            };
        }
        catch { change = foreign && !convert ? PictureChange.TiffKept : PictureChange.None; return img; }
    }
}

/// <summary>The pictures of one export under one policy: each prepared once, and what was done
/// to them told afterwards in one sentence per kind.</summary>
public sealed class PictureSet
{
    private readonly PicturePolicy _policy;
    private readonly Dictionary<object, ImageData> _done;
    private int _downsampled, _converted, _kept;
    private long _before, _after;

    /// <summary><paramref name="keyIds"/>: the same picture object is prepared once (true), or
    /// any picture with the same bytes is (false) — an ebook stores each picture once.</summary>
    public PictureSet(PicturePolicy policy, bool keyIds = true)
    {
        _policy = policy;
        _done = keyIds ? new Dictionary<object, ImageData>(ReferenceEqualityComparer.Instance) : new Dictionary<object, ImageData>();
    }

    public ImageData Prepare(ImageData img, double widthPt, double heightPt)
    {
        object key = _done.Comparer is ReferenceEqualityComparer ? img : Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(img.Bytes));
        if (_done.TryGetValue(key, out var seen)) return seen;
        var shown = PictureResampling.Prepare(img, widthPt, heightPt, _policy, true, out var change);
        switch (change)
        {
            case PictureChange.Downsampled: _downsampled++; _before += img.Bytes.Length; _after += shown.Bytes.Length; break;
            case PictureChange.Converted: _converted++; break;
            case PictureChange.TiffKept: _kept++; break;
        }
        return _done[key] = shown;
    }

    /// <summary>One sentence per kind of change made, for the conversion notes.</summary>
    public IEnumerable<string> Notes()
    {
        if (_downsampled > 0)
            yield return L.Tn(_downsampled, "{0} picture was downsampled to {1} ppi, from {2} to {3}.",
                "{0} pictures were downsampled to {1} ppi, from {2} to {3}.", _policy.Ppi, Size(_before), Size(_after));
        if (_converted > 0)
            yield return L.Tn(_converted, "{0} TIFF or BMP picture was converted to PNG, which every reader shows.",
                "{0} TIFF or BMP pictures were converted to PNG, which every reader shows.");
        if (_kept > 0)
            yield return L.Tn(_kept, "{0} TIFF or BMP picture was kept as it is; some readers cannot show it.",
                "{0} TIFF or BMP pictures were kept as they are; some readers cannot show them.");
    }

    /// <summary>A byte count as people read it: 950 bytes, 12 KB, 3.4 MB.</summary>
    public static string Size(long bytes) =>
        bytes < 1024 ? L.T("{0} bytes", bytes)
        : bytes < 1024 * 1024 ? L.T("{0} KB", Math.Round(bytes / 1024.0))
        : L.T("{0} MB", (bytes / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
}
