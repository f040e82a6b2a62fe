/*
 * Record of a paired device with its token hash and pairing and last-seen times, plus an optional
 * custom name, favorite flag and last IP address.
 */
using System.Text.Json.Serialization;

namespace CrossScreen.Transport.Pairing;

public sealed record PairedDevice(
    string DeviceId,
    string DeviceName,
    string TokenSha256Hex,
    DateTimeOffset PairedUtc,
    DateTimeOffset LastSeenUtc,
    string? CustomName = null,
    bool IsFavorite = false,
    string? LastIpAddress = null)
{
    /// <summary>
    /// Computed and left out of JSON; a blank custom name falls back to DeviceName.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(CustomName) ? DeviceName : CustomName;
}
