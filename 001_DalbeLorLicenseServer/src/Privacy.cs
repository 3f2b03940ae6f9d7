/*
 * Immutable record shapes for privacy handling: the per-category counts returned by an erasure,
 * and a nested export of one customer's data with optional business-request and portal sections.
 */
namespace DalbeLor.LicenseServer;

public sealed record ErasureResult(
    Guid ReceiptId,
    int Customers,
    int Licenses,
    int Requests,
    int RetainedTrialRestrictions);

public sealed record CustomerPrivacyExport(
    DateTimeOffset ExportedUtc,
    string PrivacyNotice,
    CustomerRecord Customer,
    LicenseSummary[] Licenses,
    LicenseRequestSummary[] Requests,
    TrialBlockSummary[] TrialRestrictions,
    PrivacyAuditItem[] Events)
{
    /// <summary>
    /// Defaults to an empty array, so an export built from the positional constructor alone carries
    /// an empty list rather than null.
    /// </summary>
    public BusinessPrivacyRequest[] BusinessRequests { get; init; } = Array.Empty<BusinessPrivacyRequest>();

    /// <summary>
    /// Has no default, so it stays null unless an object initializer sets it.
    /// </summary>
    public PortalPrivacyExport? Portal { get; init; }
}

public sealed record BusinessPrivacyRequest(
    Guid Id,
    BusinessApplication Application,
    string Status,
    string? Assessment,
    BusinessCheck[] Checks,
    DateTimeOffset? EulaAcceptedUtc,
    DateTimeOffset? VerificationSentUtc);

public sealed record PortalPrivacyExport(
    Guid SuperadminId,
    string BillingEmail,
    long Revision,
    PortalPrivacyMember[] Members,
    PortalPrivacyAssignment[] Assignments,
    PortalPrivacyEvent[] History)
{
    /// <summary>
    /// These four init-only arrays default to empty, so callers set only the ones they have.
    /// </summary>
    public PortalPrivacyDeviceChange[] DeviceChanges { get; init; } = Array.Empty<PortalPrivacyDeviceChange>();

    public PortalPrivacyChangeApplication[] ChangeApplications { get; init; } = Array.Empty<PortalPrivacyChangeApplication>();

    public PortalPrivacyChangeCode[] ChangeCodes { get; init; } = Array.Empty<PortalPrivacyChangeCode>();

    public PortalPrivacyIdentity[] Identities { get; init; } = Array.Empty<PortalPrivacyIdentity>();
}
