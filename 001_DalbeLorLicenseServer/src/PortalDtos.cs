/*
 * Immutable request and view records for portal member, password, account and license operations;
 * they carry values only, with record value equality and no logic of their own.
 */
namespace DalbeLor.LicenseServer;

public sealed record PortalMemberUpdate(bool Administrator, bool Disabled, long ExpectedRevision)
{
    public bool ApproveExternalAdministrator { get; init; }
}
public sealed record PortalPasswordRequest(string Email);
public sealed record PortalPasswordReset(Guid Id, string Token, string Password, string? OneTimeCode = null);
public sealed record PortalPasswordChange(string CurrentPassword, string Password, string? OneTimeCode = null);
public sealed record PortalAccountState(bool Disabled);

/// <summary>
/// ExpectedRevision defaults to 0 when omitted, and DeviceLabel plus both offline policies are
/// optional init-only properties that stay null unless set.
/// </summary>
public sealed record PortalLicenseUpdate(
    LicenseTerm Term,
    bool AllowVirtualMachine,
    DateTimeOffset? ExpiresUtc,
    LicenseFeatures Features,
    bool AllowSoftwareDevice,
    string? SoftwareDeviceReason,
    bool Revoked,
    long ExpectedRevision = 0)
{
    public string? DeviceLabel { get; init; }
    public OfflinePolicy? OfflinePolicy { get; init; }
    public OfflinePolicy? ExpectedOfflinePolicy { get; init; }
}

public sealed record PortalAccountView(Guid Id, string Email, bool GlobalAdministrator, bool Disabled);
