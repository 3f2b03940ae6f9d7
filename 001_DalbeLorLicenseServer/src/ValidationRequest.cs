/*
 * Carries a validation request's inputs for System.Text.Json; the nullable Key and Proof have no
 * ignore condition, unlike the init-only extras below, which are omitted when null or zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record ValidationRequest(
    string? Key,
    string HardwareId,
    bool IsVirtualMachine,
    string DevicePublicKey,
    string Nonce,
    string? Proof)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientNonce { get; init; }

    /// <summary>
    /// WhenWritingDefault drops 0, so an unset version is absent from the JSON and reads back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FeaturesVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrialQuotaReport? TrialQuota { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ProtectionVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TpmKeyId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TpmProof { get; init; }
}
