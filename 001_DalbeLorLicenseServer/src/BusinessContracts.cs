/*
 * Immutable records describing a business review (its checks, suspected duplicate customers,
 * decision history and revision), plus the payloads for deciding a review or updating an
 * application.
 */
namespace DalbeLor.LicenseServer;

public sealed record BusinessDuplicate(Guid CustomerId, string Name, string[] Reasons, Guid[] TrialLicenseIds);

public sealed record BusinessDecisionEvent(
    string Action,
    Guid AdministratorId,
    DateTimeOffset Utc,
    string Reason,
    Guid? ExistingTrialLicenseId);

/// <summary>
/// Revision is 0 when the caller omits it.
/// </summary>
public sealed record BusinessReview(
    string Status,
    string Assessment,
    BusinessCheck[] Checks,
    BusinessDuplicate[] Duplicates,
    long Revision = 0)
{
    /// <summary>
    /// Defaults to an empty array, so a review built without history has no null to check.
    /// </summary>
    public BusinessDecisionEvent[] History { get; init; } = [];
    public Guid? DecidedBy { get; init; }
    public DateTimeOffset? DecidedUtc { get; init; }
    public string? Reason { get; init; }
}

public sealed record BusinessReviewDecision(
    string Action,
    long ExpectedRevision,
    string Reason)
{
    public Guid? ExistingTrialLicenseId { get; init; }
}

public sealed record BusinessApplicationUpdate(
    ContactDetails Contact,
    string Website,
    string CompanyNumber,
    long ExpectedRevision,
    string Reason);
