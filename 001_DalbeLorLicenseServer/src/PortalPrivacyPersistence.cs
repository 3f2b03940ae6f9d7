/*
 * Immutable records describing portal accounts, license device changes, change applications and
 * change codes; as C# records they compare by value, and several share Guid keys such as
 * LicenseId.
 */
using System;

namespace DalbeLor.LicenseServer;

/// <summary>
/// Disabled defaults to false, so callers may omit it.
/// </summary>
public sealed record PortalPrivacyIdentity(
    Guid Id,
    string Email,
    DateTimeOffset CreatedUtc,
    bool Disabled = false);

public sealed record PortalPrivacyDeviceChange(
    Guid OperationId,
    Guid LicenseId,
    Guid ActorId,
    DateTimeOffset Utc,
    int CalendarYear,
    string Kind,
    string OldHardwareId,
    string HardwareId,
    long BindingRevision,
    Guid? CodeId);

/// <summary>
/// DecidedBy and DecidedUtc are nullable, so an application can be created without them.
/// </summary>
public sealed record PortalPrivacyChangeApplication(
    Guid Id,
    Guid LicenseId,
    Guid ApplicantId,
    DateTimeOffset CreatedUtc,
    string State,
    Guid? DecidedBy,
    DateTimeOffset? DecidedUtc);

public sealed record PortalPrivacyChangeCode(
    Guid Id,
    Guid ApplicationId,
    Guid LicenseId,
    Guid IssuerId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    Guid? UsedByOperation);
