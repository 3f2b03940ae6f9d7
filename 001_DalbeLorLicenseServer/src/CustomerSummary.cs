/*
 * Carries a customer's listing data and per-status license counts, plus profile fields also found
 * on CustomerRecord, as an immutable record.
 */
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record CustomerSummary(
    Guid Id,
    string Name,
    string Email,
    DateTimeOffset CreatedUtc,
    int LicenseCount,
    int ActiveLicenses,
    int PendingLicenses,
    int ExpiredLicenses,
    int RevokedLicenses,
    OfflinePolicy OfflinePolicy)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ArchivedUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array. Unlike ArchivedUtc, it is always written to JSON, even when
    /// empty.
    /// </summary>
    public string[] CompanyDomains { get; init; } = Array.Empty<string>();
    public string? InitialPortalOwnerEmail { get; init; }
    public ContactDetails Contact { get; init; } = new();
    public bool Restricted { get; init; }
    public DateTimeOffset? RetainUntilUtc { get; init; }
    public string? RetentionReason { get; init; }
}
