/*
 * Request shapes for restricting or retaining customer data and for erasing a customer.
 */
namespace DalbeLor.LicenseServer;

public sealed record CustomerPrivacyRequest(bool Restricted, DateTimeOffset? RetainUntilUtc, string? RetentionReason);

public sealed record EraseCustomerRequest(bool CancelLicenses, bool EraseTrialRestrictions);
