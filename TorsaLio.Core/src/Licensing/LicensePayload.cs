using System.Text.Json.Serialization;

namespace TorsaLio.Licensing;

/// <summary>
/// The signed statement of what a key permits.
/// </summary>
public sealed record LicensePayload(
    string Product,
    string Edition,
    string Licensee,
    int Seats,
    int Devices,
    DateOnly Issued,
    DateOnly? Expires,
    DateOnly? MaintenanceUntil,
    string[] Features,
    string KeyId)
{
    /// <summary>Set for keys that carry their own serial; <see cref="Holder"/> then shows it.</summary>
    public int? Serial { get; init; }

    /// <summary>
    /// Derived from Serial and Licensee, so it stays out of the JSON and only the fields themselves
    /// are stored.
    /// </summary>
    [JsonIgnore]
    public string Holder =>
        Serial is int n ? $"key {n.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : Licensee;
}
