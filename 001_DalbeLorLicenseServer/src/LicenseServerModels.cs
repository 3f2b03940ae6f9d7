/*
 * Defines the immutable record shapes the license server passes around: a full license view, a
 * license request submitted from a website, and a receipt that carries back only the request id.
 */
namespace DalbeLor.LicenseServer;

using System.Text.Json.Serialization;

/// <summary>
/// The positional parameters form the constructor; the init-only properties below are optional and
/// set through object initializers, and if they are not set Features is LicenseFeatures.All and
/// DeviceProtection is DeviceProtectionPolicy.Legacy.
/// </summary>
public sealed record LicenseSummary(
    Guid Id,
    Guid CustomerId,
    string Customer,
    string CustomerEmail,
    LicenseTerm Term,
    bool AllowVirtualMachine,
    string HardwareId,
    string DeviceKeyHash,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ActivatedUtc,
    DateTimeOffset? ExpiresUtc,
    bool Revoked,
    string Status,
    OfflinePolicy OfflinePolicy)
{
    /// <summary>
    /// Left out of the JSON when null, so a license that has not been archived serializes without
    /// this field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ArchivedUtc { get; init; }

    public string InvoiceNumber { get; init; }
    public string? DeviceLabel { get; init; }
    public LicenseDeliveryStatus Delivery { get; init; }
    public LicenseAgreement Agreement { get; init; }
    public LicenseFeatures Features { get; init; } = LicenseFeatures.All;
    public bool AutomaticTrial { get; init; }
    public DeviceProtectionPolicy DeviceProtection { get; init; } = DeviceProtectionPolicy.Legacy;
    public string TpmKeyId { get; init; }
    public string SoftwareDeviceReason { get; init; }
    public long ManagementRevision { get; init; }
}

public sealed record WebsiteLicenseRequest(Guid Id, string Name, string Email, string Duration)
{
    /// <summary>
    /// Business and DeviceLabel are left out of the JSON when null, but Contact and
    /// PrivacyNoticeVersion are still written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BusinessApplication? Business { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeviceLabel { get; init; }

    public LicenseFeatures Features { get; init; } = LicenseFeatures.All;
    public ContactDetails? Contact { get; init; }
    public bool ContactConsent { get; init; }
    public string? PrivacyNoticeVersion { get; init; }
}

/// <summary>
/// Returns only the request id to the caller.
/// </summary>
public sealed record RequestReceipt(Guid Id);
