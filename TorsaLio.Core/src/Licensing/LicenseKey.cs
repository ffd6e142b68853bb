using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaLio.L10n;

namespace TorsaLio.Licensing;

/// <summary>Offline licences: a signed blob, verified against the public key built into each copy.</summary>
/// <remarks>
/// Layout of a long <c>.skyelicense</c> / pasted key:
/// <c>BRAREREX1.&lt;payload&gt;.&lt;signature&gt;</c>, where payload is the JSON as UTF-8 and signature is
/// ECDSA P-256 with SHA-256 over exactly those JSON bytes (IEEE P1363, 64 bytes). Both as unpadded
/// base64url. Verification uses the public key compiled into the app — a changed holder name or
/// expiry breaks the signature and the licence does not evaluate.
///
/// <para>A <b>short</b> licence is one unpadded base64url block of 74 bytes: a fixed 10-byte payload
/// (form and edition, seats, devices, issue day, updates-until day, serial) followed by the raw
/// 64-byte signature over that payload. Decoding tells the two apart by the <c>BRAREREX1.</c> prefix.
/// Licences that need more than the short layout carries (an edition name, an expiry, a holder)
/// use the long form.</para>
/// </remarks>
public static class LicenseKey
{
    public const string Prefix = "BRAREREX1";
    public const string Product = "TorsaLio";
    /// <summary>The licence-issuing public key, PKCS#8 SPKI base64. Whoever holds the private half
    /// can mint licences this file accepts.</summary>
    public const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElVjy4+cLbQ0Bf2nBa0uVSdizpSRpCtOvC5d7TjrjmSznetLeOcw7lQQkwAp6wCRaaJmgI/NCM2PaQukW3nLHzA==";

    /// <summary>The largest serial the short form can carry (24 bits).</summary>
    public const int ShortMaxSerial = (1 << 24) - 1;
    /// <summary>Text longer than this is not tried as a short licence.</summary>
    public const int ShortMaxLength = 100;

    private const int ShortPayloadBytes = 10;
    private const int SignatureBytes = 64;
    private const int ShortForm = 2;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string Encode(LicensePayload payload, ECDsa privateKey)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var sig = privateKey.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{Prefix}.{Base64Url(body)}.{Base64Url(sig)}";
    }

    /// <summary>Verifies a licence text. True with a parsed payload; false with a plain-language reason.</summary>
    public static bool TryDecode(string text, ECDsa publicKey, out LicensePayload? payload, out string? error)
    {
        payload = null;
        error = null;
        // Whitespace anywhere is dropped, so a key wrapped over several lines or pasted with
        // spaces decodes the same. Null reads as empty and falls to the short path, which rejects
        // it.
        var clean = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Any text without the long prefix is tried as a short licence, so the short path also
        // gives the "not a licence block" reason for arbitrary text.
        if (!clean.StartsWith($"{Prefix}.", StringComparison.Ordinal))
            return TryDecodeShort(clean, publicKey, out payload, out error);
        var parts = clean.Split('.');
        // Base64url never contains '.', so a well-formed long key splits into exactly three parts.
        if (parts.Length != 3 || parts[0] != Prefix) { error = L.T("not a TorsaLio licence block"); return false; }
        byte[] body, sig;
        try { body = FromBase64Url(parts[1]); sig = FromBase64Url(parts[2]); }
        catch (FormatException) { error = L.T("the block is damaged"); return false; }
        // The signature is checked over the raw JSON bytes before anything is parsed, so unsigned
        // text never reaches the deserializer.
        if (!publicKey.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { error = L.T("the signature does not match"); return false; }
        try { payload = JsonSerializer.Deserialize<LicensePayload>(body, Json); }
        catch (JsonException) { error = L.T("the licence text cannot be read"); return false; }
        // A correctly signed payload naming another product is still refused, and payload is reset
        // so callers never see it.
        if (payload == null || payload.Product != Product) { payload = null; error = L.T("not a licence for this product"); return false; }
        return true;
    }

    /// <summary>Short-form days count from 2026-01-01, so 65535 days reach roughly 2205.</summary>
    public static readonly DateOnly ShortEpoch = new(2026, 1, 1);

    /// <summary>The short form. Fields are as on <see cref="LicensePayload"/>; what the short layout
    /// cannot carry is left at its default (no expiry, no edition name, no features).</summary>
    /// <exception cref="ArgumentOutOfRangeException">A value the layout cannot carry; nothing is
    /// written and nothing should be sent to the buyer.</exception>
    public static string EncodeShort(int serial, int seats, int devices, DateOnly issued,
        DateOnly? updatesUntil, ECDsa privateKey)
    {
        if (serial is < 1 or > ShortMaxSerial) throw new ArgumentOutOfRangeException(nameof(serial));
        if (seats is < 1 or > 255) throw new ArgumentOutOfRangeException(nameof(seats));
        if (devices is < 1 or > 255) throw new ArgumentOutOfRangeException(nameof(devices));
        // Days are 16-bit offsets from ShortEpoch. An issue date 400 days after it is stored as
        // 0x01 0x90 in bytes 3–4.
        var issuedDay = issued.DayNumber - ShortEpoch.DayNumber;
        if (issuedDay is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(issued));
        // 0x0000 means "perpetual" on the wire, so a real updatesUntil day of 0 (ShortEpoch) is the
        // one value that cannot be carried.
        var updatesDay = updatesUntil == null ? 0 : updatesUntil.Value.DayNumber - ShortEpoch.DayNumber;
        // The pattern applies to updatesDay alone, so this throws only when a date was given and
        // its offset is outside 1..65535.
        if (updatesUntil != null && updatesDay is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(updatesUntil));
        // One buffer holds the payload followed by the signature. Only the first 10 bytes are
        // signed.
        var payload = new byte[ShortPayloadBytes + SignatureBytes];
        // The high nibble is the form (2). The low nibble is the edition; it is always 0 here,
        // which decodes as "standard".
        payload[0] = ShortForm << 4;
        payload[1] = (byte)seats;
        payload[2] = (byte)devices;
        payload[3] = (byte)(issuedDay >> 8); payload[4] = (byte)issuedDay;
        payload[5] = (byte)(updatesDay >> 8); payload[6] = (byte)updatesDay;
        // The serial is big-endian in 24 bits: 70000 (0x011170) becomes 0x01 0x11 0x70.
        payload[7] = (byte)(serial >> 16); payload[8] = (byte)(serial >> 8); payload[9] = (byte)serial;
        var signature = privateKey.SignData(payload, 0, ShortPayloadBytes, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (signature.Length != SignatureBytes)
            // A key on another curve signs with another length and would produce a licence no build can verify.
            throw new CryptographicException("the issuing key is not a P-256 key");
        signature.CopyTo(payload, ShortPayloadBytes);
        // 74 bytes become 99 base64url characters (24 groups of three bytes give 96, the last two
        // bytes give 3), which is under ShortMaxLength.
        return Base64Url(payload);
    }

    private static bool TryDecodeShort(string clean, ECDsa publicKey, out LicensePayload? payload, out string? error)
    {
        payload = null; error = null;
        // Only up to 100 characters of the base64url alphabet are tried. Anything else is rejected
        // before decoding.
        var wellFormed = clean.Length is > 0 and <= ShortMaxLength
                         && clean.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
                                          or (>= '0' and <= '9') or '-' or '_');
        var raw = Array.Empty<byte>();
        if (wellFormed)
            try { raw = FromBase64Url(clean); }
            catch (FormatException) { wellFormed = false; }
        // Requiring exactly 74 bytes keeps the spans below inside the buffer.
        if (!wellFormed || raw.Length != ShortPayloadBytes + SignatureBytes)
        { error = L.T("not a TorsaLio licence block"); return false; }
        if (!publicKey.VerifyData(raw.AsSpan(0, ShortPayloadBytes), raw.AsSpan(ShortPayloadBytes),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { error = L.T("the signature does not match"); return false; }
        // The form nibble is read only after the signature holds, so an altered byte cannot select
        // another layout.
        if (raw[0] >> 4 != ShortForm)
        { error = L.T("not a licence for this product"); return false; }
        var editionByte = raw[0] & 0x0F;
        // 0 means no end to updates, matching how EncodeShort writes a null updatesUntil.
        var updatesDay = (raw[5] << 8) | raw[6];
        var product = Product;
        var edition = editionByte == 0 ? "standard" : "edition " + editionByte.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var editionName = "";
        var seats = raw[1];
        var devices = raw[2];
        var issued = ShortEpoch.AddDays((raw[3] << 8) | raw[4]);
        DateOnly? expires = null;                                        // the short form never limits time
        var maintenance = updatesDay == 0 ? (DateOnly?)null : ShortEpoch.AddDays(updatesDay);
        payload = new LicensePayload(product, edition, editionName, seats, devices,
            issued, expires, maintenance, Array.Empty<string>(), "") { Serial = (raw[7] << 16) | (raw[8] << 8) | raw[9] };
        return true;
    }

    public static bool TryDecode(string text, out LicensePayload? payload, out string? error)
    {
        if (string.IsNullOrEmpty(PublicKeySpki))
        { payload = null; error = L.T("this build carries no licence public key"); return false; }
        // A new ECDsa is created per call and disposed on return, so the public key is parsed
        // again on every decode.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpki), out _);
        return TryDecode(text, ecdsa, out payload, out error);
    }

    /// <summary>A new key pair: the private half as PEM text and the public half as SPKI base64.</summary>
    public static (string PrivatePem, string PublicSpki) GenerateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    public static ECDsa LoadPrivateKey(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    /// <summary>Evaluates a decoded payload against "today" and the local trial start date.</summary>
    public static LicenseStatus Evaluate(LicensePayload? payload, string? error, DateOnly today,
        DateOnly? trialStarted, int trialDays)
    {
        if (payload != null)
        {
            // Expiry is inclusive: a licence expiring today still evaluates as Licensed, with
            // DaysLeft 0.
            if (payload.Expires is { } exp && exp < today)
                return new LicenseStatus(LicenseState.Expired, payload, 0, false, null);
            var until = payload.MaintenanceUntil is { } m ? m : (DateOnly?)null;
            var maintenance = until == null || until.Value >= today;
            // Licences with no expiry report int.MaxValue days left.
            var daysLeft = payload.Expires is { } e ? e.DayNumber - today.DayNumber : int.MaxValue;
            return new LicenseStatus(LicenseState.Licensed, payload, daysLeft, maintenance, null);
        }
        LicenseStatus trial;
        if (trialStarted is { } start)
        {
            // A start date in the future counts as 0 days elapsed. With 30 trial days, a start 10
            // days ago leaves 20; a start 30 days ago leaves 0, which is TrialExpired.
            var elapsed = Math.Max(0, today.DayNumber - start.DayNumber);
            var left = trialDays - elapsed;
            trial = left > 0
                ? new LicenseStatus(LicenseState.Trial, null, left, true, null)
                : new LicenseStatus(LicenseState.TrialExpired, null, 0, false, null);
        }
        else
            trial = new LicenseStatus(LicenseState.Missing, null, 0, false, null);
        // A rejected licence keeps the trial's standing underneath, so a bad file does not take
        // trial days away.
        return error != null ? Rejected(trial, error) : trial;
    }

    /// <summary>A licence that was present but unusable: the trial's standing is carried over (days
    /// left, whether it had ended) and the reason is kept on the status so the app can show it.
    /// <see cref="LicenseStatus.CanPublish"/> derives the gate.</summary>
    private static LicenseStatus Rejected(LicenseStatus trial, string error)
        => new(LicenseState.Invalid, null, trial.DaysLeft, trial.State == LicenseState.Trial, error)
           { TrialOver = trial.State == LicenseState.TrialExpired };

    /// <summary>As <see cref="Evaluate"/>, but the trial length is counted in distinct days of use
    /// (see <see cref="LicenseStore.RecordUse"/>): <paramref name="usedDays"/> counts today.</summary>
    public static LicenseStatus EvaluateUse(LicensePayload? payload, string? error,
        DateOnly today, int usedDays, int trialDays)
    {
        // A decoded licence ignores use counting; trialStarted null has no effect on the licensed
        // branch.
        if (payload != null)
            return Evaluate(payload, null, today, null, trialDays);
        LicenseStatus trial;
        if (usedDays <= 0)
            trial = new LicenseStatus(LicenseState.Missing, null, 0, false, null);
        else
        {
            // usedDays includes today, so today stays usable. With 30 trial days, day 1 leaves 30,
            // day 30 leaves 1, and day 31 gives TrialExpired.
            var left = trialDays - usedDays + 1;
            trial = left > 0
                ? new LicenseStatus(LicenseState.Trial, null, left, true, null)
                : new LicenseStatus(LicenseState.TrialExpired, null, 0, false, null);
        }
        return error != null ? Rejected(trial, error) : trial;
    }

    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4: a 99-character short key gets one '=', and a length already
        // divisible by 4 gets none. A remainder of 1 gets three, which Convert rejects with the
        // FormatException the callers catch.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
