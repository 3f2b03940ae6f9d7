/*
 * Defines the records for app and business license requests. An AppLicenseRequest becomes a
 * ValidationRequest by prefixing a product-specific tag to a hash of its serialized website
 * request, then copying the device fields, nonces and optional TPM data.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record AppLicenseRequest(
    WebsiteLicenseRequest Request,
    string HardwareId,
    bool IsVirtualMachine,
    string DevicePublicKey,
    string Nonce,
    string ClientNonce,
    string Proof)
{
    public int ProtectionVersion { get; init; }
    public string? TpmKeyId { get; init; }
    public string? TpmProof { get; init; }

    /// <summary>
    /// The parameterless overload always binds the proof to AlriVan.
    /// </summary>
    public ValidationRequest DeviceProofRequest() => DeviceProofRequest("AlriVan");

    public ValidationRequest DeviceProofRequest(string product)
    {
        // Unknown product names throw ArgumentException, and the two prefixes make the payload
        // differ per product for the same request.
        var requestPayload = product switch
        {
            "AlriVan" => "AlriVan.AppRequest.v1:",
            "KineForge Studio" => "KineForge.AppRequest.v1:",
            _ => throw new ArgumentException("Unbekanntes Lizenzprodukt.", nameof(product)),
        };
        // The hash covers the whole Request serialized with the Protocol.Json options, so changing
        // any field or those options changes the payload.
        requestPayload += Protocol.Hash(JsonSerializer.Serialize(Request, Protocol.Json));
        // FeaturesVersion is fixed at 2 whatever the input; the other init-only values are copied
        // from this request.
        return new(requestPayload, HardwareId, IsVirtualMachine, DevicePublicKey, Nonce, Proof) { ClientNonce = ClientNonce, FeaturesVersion = 2, ProtectionVersion = ProtectionVersion, TpmKeyId = TpmKeyId, TpmProof = TpmProof };
    }
}
public sealed record AppLicenseReceipt(Guid RequestId, CreatedLicense License);

public sealed record BusinessRequestView(
    LicenseRequestSummary Request,
    BusinessApplication? Application,
    BusinessReview? Review,
    DateTimeOffset? EulaAcceptedUtc,
    DateTimeOffset? VerificationSentUtc);

public sealed record BusinessApplication
{
    public string Website { get; init; } = "";
    public string CompanyNumber { get; init; } = "";
    public bool BusinessOnly { get; init; }
    public bool EulaAccepted { get; init; }
    public string EulaVersion { get; init; } = "";
    public string EulaSha256 { get; init; } = "";
}

public sealed record BusinessCheck(string Criterion, string Result, string Source, DateTimeOffset CheckedUtc);
