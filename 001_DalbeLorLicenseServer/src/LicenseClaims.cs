/*
 * Immutable license data shaped for System.Text.Json; the positional parameters carry no ignore
 * condition, unlike the init-only properties below, which are left out of the JSON when null or
 * false.
 */
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record LicenseClaims(
    int Version,
    string Product,
    Guid? LicenseId,
    string KeyHash,
    string HardwareId,
    string DeviceKeyHash,
    string Nonce,
    string Status,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset? OfflineUntilUtc,
    bool AllowVirtualMachine,
    OfflinePolicy OfflinePolicy)
{
    /// <summary>
    /// Falls back to LicenseFeatures.All when no initializer sets it, and unlike its neighbours it
    /// has no ignore condition.
    /// </summary>
    public LicenseFeatures Features { get; init; } = LicenseFeatures.All;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientNonce { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LicenseTerm? Term { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AutomaticTrial { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrialQuotaGrant? TrialQuota { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TpmKeyId { get; init; }
}
