using System.Text;
using PdfSharp.Fonts;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// Maps a font family, bold and italic to a real font file: the bundled folder first, then the
/// system's font folders. It is PDFsharp's font resolver (the writer embeds the files it names),
/// and it reads each face's own tables for line metrics, cap height and which letters it has.
/// </summary>
public sealed class FontFileResolver : IFontResolver
{
    /// <summary>A face's vertical metrics as fractions of the em.</summary>
    /// <param name="Ascent">Above the baseline.</param>
    /// <param name="Descent">Below the baseline, positive.</param>
    /// <param name="LineGap">The gap the face asks for between lines.</param>
    /// <param name="ExternalLeading">The part of the gap a word processor sets above the line.</param>
    public readonly record struct LineMetrics(double Ascent, double Descent, double LineGap, double ExternalLeading)
    {
        public double Height => Ascent + Descent + LineGap;
    }

    /// <summary>The folder of the typefaces brought with the program; set by the app once it has
    /// a readable path for them.</summary>
    public static string? BundledFontDirectory { get; set; }

    /// <summary>Families treated as not installed, whatever the folders hold.</summary>
    public HashSet<string> PretendMissing { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Scripts a layout asked for that no face here can show.</summary>
    public HashSet<string> MissingScripts { get; } = new(StringComparer.Ordinal);

    // Metric-compatible stand-ins: the same widths and heights under another name.
    private static readonly Dictionary<string, string[]> Twins = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Times New Roman"] = ["Liberation Serif", "Tinos"],
        ["Times"] = ["Liberation Serif", "Tinos"],
        ["Arial"] = ["Liberation Sans", "Arimo"],
        ["Helvetica"] = ["Liberation Sans", "Arimo"],
        ["Arial Narrow"] = ["Liberation Sans Narrow"],
        ["Courier New"] = ["Liberation Mono", "Cousine"],
        ["Courier"] = ["Liberation Mono", "Cousine"],
        ["Calibri"] = ["Carlito"],
        ["Cambria"] = ["Caladea"],
        ["Georgia"] = ["Gelasio"],
    };

    // Families tried, in order, when a name has neither a face nor a twin here.
    private static readonly string[] Fallbacks =
        ["Liberation Serif", "Tinos", "DejaVu Serif", "Noto Serif", "Liberation Sans", "DejaVu Sans", "Noto Sans"];

    private sealed class Face
    {
        public string Path = "";
        public string Family = "";
        public bool Bold;
        public bool Italic;
        public bool Bundled;
        public LineMetrics Word;
        public LineMetrics Writer;
        public double CapHeight;
        public List<(int From, int To)>? Cmap;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, List<Face>> _families = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _indexedFiles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _bytes = new(StringComparer.Ordinal);
    private bool _indexed;
    private string? _bundledIndexed;

    public FontFileResolver() { }

    // ---------------------------------------------------------------- the index

    private void EnsureIndexed()
    {
        lock (_gate)
        {
            if (!_indexed)
            {
                _indexed = true;
                // A bundled folder already set goes first, so its faces are the ones kept (and
                // counted as bundled) where the system holds the same families.
                if (BundledFontDirectory is { Length: > 0 }) IndexBundledFolderLocked();
                foreach (var dir in SystemFolders()) IndexFolder(dir, false);
            }
            // The bundled folder can be set after the first look; it is indexed when it appears.
            if (BundledFontDirectory is { Length: > 0 } b && _bundledIndexed != b) IndexBundledFolderLocked();
        }
    }

    private static IEnumerable<string> SystemFolders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var list = new List<string>
        {
            "/usr/share/fonts", "/usr/local/share/fonts", "/usr/share/texmf/fonts/opentype",
            Path.Combine(home, ".fonts"), Path.Combine(home, ".local", "share", "fonts"),
            "/Library/Fonts", "/System/Library/Fonts", Path.Combine(home, "Library", "Fonts"),
            "/system/fonts",
        };
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrEmpty(win)) list.Insert(0, win);
        return list.Distinct();
    }

    /// <summary>Indexes the bundled folder (again); the count of faces it added.</summary>
    public int IndexBundledFolder()
    {
        lock (_gate)
        {
            if (!_indexed) { _indexed = true; foreach (var dir in SystemFolders()) IndexFolder(dir, false); }
            return IndexBundledFolderLocked();
        }
    }

    private int IndexBundledFolderLocked()
    {
        var dir = BundledFontDirectory;
        if (string.IsNullOrEmpty(dir)) return 0;
        _bundledIndexed = dir;
        return IndexFolder(dir, true);
    }

    private int IndexFolder(string dir, bool bundled)
    {
        int added = 0;
        try
        {
            if (!Directory.Exists(dir)) return 0;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Collections (.ttc) are left out: PDFsharp embeds single faces.
                if (ext is not (".ttf" or ".otf")) continue;
                if (!_indexedFiles.Add(file)) continue;
                var face = ReadFace(file);
                if (face is null) continue;
                face.Bundled = bundled;
                if (!_families.TryGetValue(face.Family, out var faces)) _families[face.Family] = faces = new();
                // The first file found for a style keeps it: the bundled folder is indexed before
                // a same-named system face only where the app set it first.
                if (faces.Any(f => f.Bold == face.Bold && f.Italic == face.Italic)) continue;
                faces.Add(face);
                added++;
            }
        }
        catch { }
        return added;
    }

    private Face? FindFace(string family, bool bold, bool italic)
    {
        EnsureIndexed();
        if (string.IsNullOrWhiteSpace(family) || PretendMissing.Contains(family)) return null;
        lock (_gate)
        {
            if (!_families.TryGetValue(family.Trim(), out var faces) || faces.Count == 0) return null;
            return faces.FirstOrDefault(f => f.Bold == bold && f.Italic == italic)
                ?? faces.FirstOrDefault(f => f.Italic == italic)
                ?? faces.FirstOrDefault(f => !f.Bold && !f.Italic)
                ?? faces[0];
        }
    }

    // ---------------------------------------------------------------- families

    /// <summary>Whether a face of this family is here.</summary>
    public bool HasFamily(string family) => FindFace(family, false, false) is not null;

    /// <summary>The families the bundled folder holds.</summary>
    public IReadOnlyList<string> BundledFamilies
    {
        get
        {
            EnsureIndexed();
            lock (_gate)
                return _families.Where(kv => kv.Value.Any(f => f.Bundled)).Select(kv => kv.Key)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>The metric twin shown for a family that is not here; null where the family is
    /// here or has no twin here.</summary>
    public string? TwinOf(string family)
    {
        if (string.IsNullOrWhiteSpace(family) || HasFamily(family)) return null;
        if (!Twins.TryGetValue(family.Trim(), out var twins)) return null;
        return twins.FirstOrDefault(HasFamily);
    }

    /// <summary>The family used where a name has neither a face nor a twin here.</summary>
    public string FallbackFamily
    {
        get
        {
            var f = Fallbacks.FirstOrDefault(HasFamily);
            if (f is not null) return f;
            lock (_gate) return _families.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "Arial";
        }
    }

    /// <summary>The family a name is drawn in: itself, its twin, or the fallback.</summary>
    public string ResolvedFamily(string family)
    {
        if (HasFamily(family))
        {
            // Spelled the way the face names itself.
            lock (_gate) return _families.Keys.First(k => k.Equals(family.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        return TwinOf(family) ?? FallbackFamily;
    }

    private Face? DrawnFace(string family, bool bold, bool italic)
        => FindFace(family, bold, italic) ?? FindFace(ResolvedFamily(family), bold, italic);

    // ---------------------------------------------------------------- metrics

    /// <summary>Word's line metrics of the face (the family's own or its twin's).</summary>
    public bool TryGetMetrics(string family, bool bold, bool italic, out LineMetrics metrics)
    {
        var face = FindFace(family, bold, italic) ?? (TwinOf(family) is { } t ? FindFace(t, bold, italic) : null);
        metrics = face?.Word ?? default;
        return face is not null;
    }

    /// <summary>The metrics of the face a Writer-model layout uses: the face's own line
    /// spacing (hhea, or typo metrics where the face asks for them).</summary>
    public bool TryGetWriterMetrics(string family, bool bold, bool italic, out LineMetrics metrics)
    {
        var face = FindFace(family, bold, italic) ?? (TwinOf(family) is { } t ? FindFace(t, bold, italic) : null);
        metrics = face?.Writer ?? default;
        return face is not null;
    }

    /// <summary>The metrics of the face East Asian letters of this family are shown in.</summary>
    public bool TryGetEastAsianMetrics(string family, bool bold, bool italic, out LineMetrics metrics)
    {
        // A family with ideographs of its own shows them itself.
        if (HasGlyph(family, bold, italic, 0x4E00)) return TryGetMetrics(family, bold, italic, out metrics);
        if (FallbackFor(family, bold, italic, 0x4E00, null, record: false) is { } fb
            && FindFace(fb, bold, italic) is { } face)
        {
            metrics = face.Word;
            return true;
        }
        return TryGetMetrics(family, bold, italic, out metrics);
    }

    /// <summary>The height of the capitals as a fraction of the em, where the face says.</summary>
    public bool TryGetCapHeight(string family, bool bold, bool italic, out double capHeight)
    {
        var face = DrawnFace(family, bold, italic);
        capHeight = face?.CapHeight ?? 0;
        return capHeight > 0;
    }

    // ---------------------------------------------------------------- letters

    /// <summary>Whether the face the family is drawn in has a letter for the code point.</summary>
    public bool HasGlyph(string family, bool bold, bool italic, int codePoint)
    {
        var face = DrawnFace(family, bold, italic);
        return face is not null && Covers(face, codePoint);
    }

    /// <summary>The family to show a letter in that the named family's face lacks; null where
    /// that face has it, or where no face here has it (the script is then noted missing).</summary>
    public string? FallbackFor(string family, bool bold, bool italic, int codePoint, string? language = null)
        => FallbackFor(family, bold, italic, codePoint, language, record: true);

    private string? FallbackFor(string family, bool bold, bool italic, int codePoint, string? language, bool record)
    {
        var drawn = DrawnFace(family, bold, italic);
        if (drawn is not null && Covers(drawn, codePoint)) return null;
        List<string> names;
        lock (_gate) names = _families.Keys.ToList();
        // Prefer a face of the language's own (a CJK face named for it), then the usual fallbacks,
        // then any family, by name so the choice is stable.
        var ordered = names
            .OrderBy(n => language is { Length: >= 2 } && n.Contains(LanguageHint(language), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(n => Array.FindIndex(Fallbacks, f => f.Equals(n, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : Fallbacks.Length)
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase);
        foreach (var n in ordered)
        {
            if (PretendMissing.Contains(n)) continue;
            var face = FindFace(n, bold, italic);
            if (face is not null && Covers(face, codePoint)) return face.Family;
        }
        if (record) lock (_gate) MissingScripts.Add(ScriptOf(codePoint));
        return null;
    }

    private static string LanguageHint(string language) => language[..2].ToLowerInvariant() switch
    {
        "ja" => "JP",
        "ko" => "KR",
        "zh" => language.Contains("TW", StringComparison.OrdinalIgnoreCase) || language.Contains("Hant", StringComparison.OrdinalIgnoreCase) ? "TC" : "SC",
        _ => "\u0001",
    };

    private static string ScriptOf(int cp) => cp switch
    {
        >= 0x0370 and <= 0x03FF => "Greek",
        >= 0x0400 and <= 0x052F => "Cyrillic",
        >= 0x0590 and <= 0x05FF => "Hebrew",
        >= 0x0600 and <= 0x06FF => "Arabic",
        >= 0x0900 and <= 0x097F => "Devanagari",
        >= 0x0E00 and <= 0x0E7F => "Thai",
        >= 0x3040 and <= 0x30FF => "Japanese",
        >= 0xAC00 and <= 0xD7AF => "Korean",
        _ when IsEastAsian(cp) => "Han",
        >= 0x1F000 => "Emoji",
        _ => $"U+{cp:X4}",
    };

    private bool Covers(Face face, int cp)
    {
        lock (_gate)
        {
            face.Cmap ??= ReadCmap(face.Path) ?? new();
            var ranges = face.Cmap;
            int lo = 0, hi = ranges.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (cp < ranges[mid].From) hi = mid - 1;
                else if (cp > ranges[mid].To) lo = mid + 1;
                else return true;
            }
            return false;
        }
    }

    /// <summary>Whether a code point is Chinese, Japanese or Korean writing.</summary>
    public static bool IsEastAsian(int cp) =>
        cp is >= 0x1100 and <= 0x11FF            // Hangul Jamo
            or >= 0x2E80 and <= 0x2FDF           // radicals
            or >= 0x2FF0 and <= 0x303F           // ideographic description, CJK punctuation
            or >= 0x3040 and <= 0x33FF           // kana, bopomofo, compatibility
            or >= 0x3400 and <= 0x4DBF           // extension A
            or >= 0x4E00 and <= 0x9FFF           // unified ideographs
            or >= 0xA000 and <= 0xA4CF           // Yi
            or >= 0xAC00 and <= 0xD7AF           // Hangul syllables
            or >= 0xF900 and <= 0xFAFF           // compatibility ideographs
            or >= 0xFE30 and <= 0xFE4F           // compatibility forms
            or >= 0xFF00 and <= 0xFFEF           // full and half width forms
            or >= 0x20000 and <= 0x3FFFF;        // supplementary ideographs

    /// <summary>Whether text[start..end) holds any East Asian letter.</summary>
    public static bool HasEastAsian(string text, int start, int end)
    {
        if (string.IsNullOrEmpty(text)) return false;
        start = Math.Max(0, start);
        end = Math.Min(text.Length, end);
        for (int i = start; i < end; i++)
        {
            int cp = text[i];
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            { cp = char.ConvertToUtf32(text[i], text[i + 1]); i++; }
            if (IsEastAsian(cp)) return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- PDFsharp

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // A family neither here nor twinned here is not resolved: the writer then notes it missing
        // and sets its text in a fallback of its own.
        var face = FindFace(familyName, isBold, isItalic) ?? (TwinOf(familyName) is { } t ? FindFace(t, isBold, isItalic) : null);
        if (face is null) return null;
        // A family without the style asked for is slanted or emboldened by PDFsharp.
        return new FontResolverInfo(face.Path, isBold && !face.Bold, isItalic && !face.Italic);
    }

    public byte[]? GetFont(string faceName)
    {
        lock (_gate)
        {
            if (_bytes.TryGetValue(faceName, out var b)) return b;
            try { b = File.ReadAllBytes(faceName); }
            catch { return null; }
            _bytes[faceName] = b;
            return b;
        }
    }

    // ---------------------------------------------------------------- the file's tables

    private static Dictionary<string, (int Offset, int Length)>? Tables(byte[] d)
    {
        if (d.Length < 12) return null;
        uint tag = U32(d, 0);
        // TrueType outlines, OpenType CFF, or the old Apple 'true'.
        if (tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74727565) return null;
        int n = U16(d, 4);
        var t = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            int at = 12 + 16 * i;
            if (at + 16 > d.Length) break;
            var name = Encoding.ASCII.GetString(d, at, 4);
            int off = (int)U32(d, at + 8), len = (int)U32(d, at + 12);
            if (off >= 0 && len >= 0 && off + len <= d.Length) t[name] = (off, len);
        }
        return t;
    }

    private static Face? ReadFace(string path)
    {
        try
        {
            var d = File.ReadAllBytes(path);
            var t = Tables(d);
            if (t is null || !t.TryGetValue("head", out var head) || !t.TryGetValue("name", out var name)) return null;
            double em = U16(d, head.Offset + 18);
            if (em <= 0) return null;
            int macStyle = U16(d, head.Offset + 44);
            string? family = Name(d, name.Offset, 1);
            string sub = Name(d, name.Offset, 2) ?? "";
            if (string.IsNullOrWhiteSpace(family)) return null;
            bool bold = (macStyle & 1) != 0, italic = (macStyle & 2) != 0;
            double hAsc = 0, hDesc = 0, hGap = 0;
            if (t.TryGetValue("hhea", out var hhea))
            {
                hAsc = S16(d, hhea.Offset + 4); hDesc = -S16(d, hhea.Offset + 6); hGap = S16(d, hhea.Offset + 8);
            }
            double wAsc = hAsc, wDesc = hDesc, tAsc = hAsc, tDesc = hDesc, tGap = hGap, cap = 0;
            bool useTypo = false;
            if (t.TryGetValue("OS/2", out var os2) && os2.Length >= 78)
            {
                int o = os2.Offset;
                int fsSel = U16(d, o + 62);
                bold = (fsSel & 0x20) != 0 || U16(d, o + 4) >= 600 && (fsSel & 0x40) == 0;
                italic = (fsSel & 0x01) != 0 || (fsSel & 0x200) != 0;
                useTypo = (fsSel & 0x80) != 0;
                tAsc = S16(d, o + 68); tDesc = -S16(d, o + 70); tGap = S16(d, o + 72);
                wAsc = U16(d, o + 74); wDesc = U16(d, o + 76);
                if (U16(d, o) >= 2 && os2.Length >= 90) cap = S16(d, o + 88);
            }
            else
            {
                bold |= sub.Contains("Bold", StringComparison.OrdinalIgnoreCase);
                italic |= sub.Contains("Italic", StringComparison.OrdinalIgnoreCase) || sub.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
            }
            // The gap GDI sets above a line: what hhea asks for beyond the Windows box.
            double ext = Math.Max(0, hGap - ((wAsc + wDesc) - (hAsc + hDesc)));
            var word = new LineMetrics(wAsc / em, wDesc / em, ext / em, ext / em);
            var writer = useTypo || hAsc + hDesc <= 0
                ? new LineMetrics(tAsc / em, tDesc / em, Math.Max(0, tGap) / em, 0)
                : new LineMetrics(hAsc / em, hDesc / em, Math.Max(0, hGap) / em, 0);
            return new Face
            {
                Path = path, Family = family.Trim(), Bold = bold, Italic = italic,
                Word = word, Writer = writer, CapHeight = cap / em,
            };
        }
        catch { return null; }
    }

    // A name record: Windows Unicode in US English first, then any Windows Unicode, then Mac Roman.
    private static string? Name(byte[] d, int o, int id)
    {
        int count = U16(d, o + 2), strings = o + U16(d, o + 4);
        string? any = null, mac = null;
        for (int i = 0; i < count; i++)
        {
            int r = o + 6 + 12 * i;
            if (r + 12 > d.Length) break;
            int platform = U16(d, r), encoding = U16(d, r + 2), lang = U16(d, r + 4), nameId = U16(d, r + 6);
            int len = U16(d, r + 8), off = U16(d, r + 10);
            if (nameId != id || strings + off + len > d.Length) continue;
            if (platform == 3 && (encoding == 1 || encoding == 0 || encoding == 10))
            {
                var s = Encoding.BigEndianUnicode.GetString(d, strings + off, len);
                if (lang == 0x409) return s;
                any ??= s;
            }
            else if (platform == 0)
                any ??= Encoding.BigEndianUnicode.GetString(d, strings + off, len);
            else if (platform == 1 && encoding == 0)
                mac ??= Encoding.Latin1.GetString(d, strings + off, len);
        }
        return any ?? mac;
    }

    // The code points the face maps to a glyph, as sorted ranges.
    private static List<(int From, int To)>? ReadCmap(string path)
    {
        try
        {
            var d = File.ReadAllBytes(path);
            var t = Tables(d);
            if (t is null || !t.TryGetValue("cmap", out var cmap)) return null;
            int o = cmap.Offset, n = U16(d, o + 2);
            int best = -1, bestRank = -1;
            for (int i = 0; i < n; i++)
            {
                int r = o + 4 + 8 * i;
                int platform = U16(d, r), encoding = U16(d, r + 2);
                int sub = o + (int)U32(d, r + 4);
                if (sub + 2 > d.Length) continue;
                int format = U16(d, sub);
                int rank = format == 12 && (platform == 3 && encoding == 10 || platform == 0) ? 3
                    : format == 4 && (platform == 3 && encoding == 1 || platform == 0) ? 2
                    : format == 4 && platform == 3 && encoding == 0 ? 1 : -1;
                if (rank > bestRank) { bestRank = rank; best = sub; }
            }
            if (best < 0) return null;
            var codes = new List<(int, int)>();
            if (U16(d, best) == 12)
            {
                long groups = U32(d, best + 12);
                for (long g = 0; g < groups; g++)
                {
                    int at = best + 16 + (int)(12 * g);
                    if (at + 12 > d.Length) break;
                    int from = (int)U32(d, at), to = (int)U32(d, at + 4), glyph = (int)U32(d, at + 8);
                    // Glyph 0 is the missing-letter box, not a letter.
                    if (glyph == 0) from++;
                    if (from <= to) codes.Add((from, to));
                }
            }
            else
            {
                int segX2 = U16(d, best + 6), segs = segX2 / 2;
                int ends = best + 14, starts = ends + segX2 + 2, deltas = starts + segX2, offsets = deltas + segX2;
                int runFrom = -1, runTo = -2;
                for (int s = 0; s < segs; s++)
                {
                    int end = U16(d, ends + 2 * s), start = U16(d, starts + 2 * s);
                    int delta = S16(d, deltas + 2 * s), rangeOff = U16(d, offsets + 2 * s);
                    for (int c = start; c <= end && c != 0xFFFF; c++)
                    {
                        int glyph;
                        if (rangeOff == 0) glyph = (c + delta) & 0xFFFF;
                        else
                        {
                            int at = offsets + 2 * s + rangeOff + 2 * (c - start);
                            glyph = at + 2 <= d.Length ? U16(d, at) : 0;
                            if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                        }
                        if (glyph == 0) continue;
                        if (c == runTo + 1) runTo = c;
                        else { if (runFrom >= 0) codes.Add((runFrom, runTo)); runFrom = runTo = c; }
                    }
                }
                if (runFrom >= 0) codes.Add((runFrom, runTo));
            }
            codes.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return codes;
        }
        catch { return null; }
    }

    private static int U16(byte[] d, int at) => at + 2 <= d.Length ? d[at] << 8 | d[at + 1] : 0;
    private static short S16(byte[] d, int at) => (short)U16(d, at);
    private static uint U32(byte[] d, int at) =>
        at + 4 <= d.Length ? (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]) : 0;
}
