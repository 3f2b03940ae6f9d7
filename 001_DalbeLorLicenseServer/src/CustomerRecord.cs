/*
 * Holds one customer as an immutable record. Identity, email, creation time and offline policy
 * come through the constructor. Profile, banking, consent, archiving and retention details are
 * optional init-only properties, set with object initializers or `with` expressions.
 */
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record CustomerRecord(
    Guid Id,
    string Name,
    string Email,
    DateTimeOffset CreatedUtc,
    OfflinePolicy OfflinePolicy)
{
    /// <summary>
    /// When null, this and the next three properties are left out of written JSON, and a document
    /// that lacks them reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ArchivedUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? CompanyDomains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? MergedContactEmails { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InitialPortalOwnerEmail { get; init; }

    public string HouseNumber { get; init; }
    public string BankName { get; init; }
    public string Iban { get; init; }
    public string VatId { get; init; }
    public long ProfileRevision { get; init; }
    /// <summary>
    /// Starts as a new ContactDetails unless an initializer supplies one.
    /// </summary>
    public ContactDetails Contact { get; init; } = new();
    public DateTimeOffset? UpdatedUtc { get; init; }
    public DateTimeOffset? OptionalContactsErasedUtc { get; init; }
    public DateTimeOffset? ContactConsentUtc { get; init; }
    public string? ContactConsentVersion { get; init; }
    public bool Restricted { get; init; }
    public DateTimeOffset? RetainUntilUtc { get; init; }
    public string? RetentionReason { get; init; }
}
