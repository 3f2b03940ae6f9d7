/*
 * Declares immutable positional records that carry member, assignment, event, audit, lookup and
 * license request data between other code; they hold no logic, and record equality compares each
 * field in turn.
 */
namespace DalbeLor.LicenseServer;

/// <summary>
/// Disabled and Phone default to false and null, so callers constructing a member may omit them.
/// </summary>
public sealed record PortalPrivacyMember(Guid Id, string Email, bool Administrator, bool Disabled = false, string? Phone = null);

public sealed record PortalPrivacyAssignment(Guid LicenseId, Guid AdministratorId, Guid UserId, long Revision);

public sealed record PortalPrivacyEvent(Guid Id, DateTimeOffset Utc, Guid ActorId, string Action, Guid EntityId, Guid? PreviousId, Guid? NextId);

public sealed record PrivacyAuditItem(DateTimeOffset Utc, string Action, Guid EntityId);

public sealed record TrialPrivacyLookup(string Value);

public sealed record LicenseRequestSubmission(Guid Id, DateTimeOffset ReceivedUtc, DateTimeOffset? ConfirmedUtc, string Name, string DeviceLabel, ContactDetails Contact, LicenseFeatures Features, string EulaVersion, string MailState);
