using System.Text;

namespace TorsaLio.Io.Pdf;

/// <summary>
/// A complete version-2 ICC sRGB display profile generated in code: D50 colorants,
/// the IEC 61966-2.1 transfer curve tabulated as a curveType, and a tag table whose
/// offsets are assigned from the serialized size of each tag. A tag body shared by
/// several entries is stored once.
/// </summary>
public static class SrgbProfile
{
    private static byte[] _bytes;
    /// <summary>
    /// Built on first access and cached, so the header timestamp is that of the first use.
    /// </summary>
    public static byte[] Bytes => _bytes ??= Build();

    public const string Description = "sRGB IEC61966-2.1 (TorsaLio)";

    private static byte[] Build()
    {
        byte[] desc = DescTag(Description);
        byte[] cprt = TextTag("No copyright; this profile may be used, embedded and shared without restriction.");
        byte[] wtpt = XyzTag(0.9504559, 1.0, 1.0890578);
        byte[] bkpt = XyzTag(0, 0, 0);
        // sRGB colorants adapted to D50.
        byte[] rXYZ = XyzTag(0.4360747, 0.2225045, 0.0139322);
        byte[] gXYZ = XyzTag(0.3850649, 0.7168786, 0.0971045);
        byte[] bXYZ = XyzTag(0.1430804, 0.0606169, 0.7141733);
        byte[] trc  = CurveTag(1024);

        var entries = new List<(string Sig, byte[] Data)>
            {
                ("desc", desc), ("cprt", cprt), ("wtpt", wtpt), ("bkpt", bkpt),
                ("rXYZ", rXYZ), ("gXYZ", gXYZ), ("bXYZ", bXYZ),
                ("rTRC", trc), ("gTRC", trc), ("bTRC", trc),
            };
        // 128-byte header + 4-byte tag count + 12 bytes per entry: 132 + 12 × 10 = 252. This is
        // 4-aligned, so the first tag body starts there.
        int tagTableStart = 132 + 12 * entries.Count;

        // Assign offsets once, 4-aligned, with each distinct tag BODY stored once
        // and shared by reference. Aliasing is keyed on the byte[] instances
        // themselves, not on value equality.
        var placed = new Dictionary<byte[], int>(ReferenceEqualityComparer.Instance);
        int cursor = tagTableStart;
        foreach (var (_, data) in entries)
        {
            // rTRC, gTRC and bTRC share one array, so the curve is stored once and all three point
            // at it.
            if (placed.ContainsKey(data)) continue;
            placed[data] = cursor;
            cursor += data.Length;
            while (cursor % 4 != 0) cursor++;
        }
        int fileSize = cursor;
        var f = new byte[fileSize];

        U32(f, 0, (uint)fileSize);
        U32(f, 4, 0);                       // preferred CMM
        // Major version in byte 8, minor in the high nibble of byte 9. Inspect reads this back as
        // "2.1".
        U32(f, 8, 0x02100000);              // version 2.1.0
        Sig(f, 12, "mntr");                 // display
        Sig(f, 16, "RGB ");                 // colour space
        Sig(f, 20, "XYZ ");                 // profile connection space
        var now = DateTime.UtcNow;
        // Creation time in UTC, stored as big-endian 16-bit fields.
        U16(f, 24, (ushort)now.Year); U16(f, 26, (ushort)now.Month); U16(f, 28, (ushort)now.Day);
        U16(f, 30, (ushort)now.Hour); U16(f, 32, (ushort)now.Minute); U16(f, 34, (ushort)now.Second);
        Sig(f, 36, "acsp");
        // 40..64: platform, flags, manufacturer, model, attributes — all zero
        U32(f, 64, 0);                      // rendering intent: perceptual
        S15(f, 68, 0.9642); S15(f, 72, 1.0); S15(f, 76, 0.8249); // PCS illuminant D50
        U32(f, 80, 0);                      // creator

        U32(f, 128, (uint)entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            Sig(f, 132 + 12 * i, entries[i].Sig);
            // Shared bodies give several entries the same offset.
            U32(f, 136 + 12 * i, (uint)placed[entries[i].Data]);
            U32(f, 140 + 12 * i, (uint)entries[i].Data.Length);
        }
        foreach (var (data, off) in placed)
            Buffer.BlockCopy(data, 0, f, off, data.Length);
        // padding: already zero
        return f;
    }

    private static byte[] DescTag(string text)
    {
        // v2 textDescription: count, bytes+NUL, then zeroed ASCII/Unicode/ScriptCode
        // slots (67-byte ScriptCode field) — minimal but fully accounted for.
        byte[] ascii = Encoding.ASCII.GetBytes(text);
        // Signature, reserved and count (12 bytes), ASCII + NUL, Unicode code and count (4 + 4),
        // ScriptCode code and count (2 + 1), and 67 ScriptCode bytes.
        byte[] t = new byte[12 + ascii.Length + 1 + 4 + 4 + 2 + 1 + 67];
        Sig(t, 0, "desc");
        // The count includes the terminating NUL.
        U32(t, 8, (uint)(ascii.Length + 1));
        Buffer.BlockCopy(ascii, 0, t, 12, ascii.Length);
        return t;
    }

    private static byte[] TextTag(string text)
    {
        byte[] ascii = Encoding.ASCII.GetBytes(text);
        // Signature, 4 reserved bytes, the text, and a NUL left zero by allocation.
        byte[] t = new byte[8 + ascii.Length + 1];
        Sig(t, 0, "text");
        Buffer.BlockCopy(ascii, 0, t, 8, ascii.Length);
        return t;
    }

    private static byte[] XyzTag(double x, double y, double z)
    {
        // Signature, 4 reserved bytes, then three s15Fixed16 values.
        byte[] t = new byte[20];
        Sig(t, 0, "XYZ ");
        S15(t, 8, x); S15(t, 12, y); S15(t, 16, z);
        return t;
    }

    /// <summary>The IEC 61966-2.1 TRC, tabulated at <paramref name="n"/> entries.</summary>
    private static byte[] CurveTag(int n)
    {
        // A curve with n = 1024 takes 12 + 2048 = 2060 bytes. n must be at least 2, or (n - 1)
        // divides by zero.
        byte[] t = new byte[12 + 2 * n];
        Sig(t, 0, "curv");
        U32(t, 8, (uint)n);
        for (int i = 0; i < n; i++)
        {
            double v = (double)i / (n - 1);
            // The linear segment runs below 0.04045: 0.04045 / 12.92 ≈ 0.00313. Entry 0 is 0 and
            // entry n-1 is 65535.
            double y = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            U16(t, 12 + 2 * i, (ushort)Math.Round(Math.Clamp(y, 0.0, 1.0) * 65535.0));
        }
        return t;
    }

    private static void Sig(byte[] b, int at, string s) { for (int i = 0; i < 4; i++) b[at + i] = (byte)s[i]; }
    private static void U32(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    private static void U16(byte[] b, int at, ushort v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
    /// <summary>
    /// s15Fixed16: 0.9642 × 65536 rounds to 63190 (0x0000F6D6). Casting through int keeps negatives
    /// as two's complement.
    /// </summary>
    private static void S15(byte[] b, int at, double v) => U32(b, at, (uint)(int)Math.Round(v * 65536.0));

    /// <summary>An independent tag-table READING of a profile: size, version,
    /// class, space, PCS, signature, and every (signature, offset, size) entry in order.
    /// Structural walk only — no correctness is inferred from what it returns.</summary>
    public static (int Size, string Version, string Class, string Space, string Pcs, string Signature, List<(string Sig, int Offset, int Size)> Tags)
        Inspect(byte[] b)
    {
        string Ascii(int at, int n) => Encoding.ASCII.GetString(b, at, n);
        uint U(int at) => ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
        var tags = new List<(string, int, int)>();
        int count = (int)U(128);
        for (int i = 0; i < count; i++)
            tags.Add((Ascii(132 + 12 * i, 4), (int)U(136 + 12 * i), (int)U(140 + 12 * i)));
        // The version string is byte 8, then the high nibble of byte 9.
        return ((int)U(0), $"{b[8]}.{b[9] >> 4}", Ascii(12, 4), Ascii(16, 4), Ascii(20, 4), Ascii(36, 4), tags);
    }
}
