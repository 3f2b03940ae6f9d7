/*
 * Immutable records describing a portal session and the companies it can see, with their members,
 * licenses, applications and invitations, shaped for System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record PortalSessionView(Guid UserId, string Email, bool GlobalAdministrator, Guid[] CustomerIds, DateTimeOffset ExpiresUtc, string CsrfToken);
public sealed record PortalWorkspace(PortalSessionView Session, PortalCompanyView[] Companies)
{
    public int OpenLicenseRequests { get; init; }
}
public sealed record PortalCompanyView(
    Guid Id,
    string Name,
    string Role,
    long Revision,
    string BillingEmail,
    Guid SuperadminId,
    PortalMemberView[] Members,
    PortalLicenseView[] Licenses,
    PortalApplicationView[] Applications,
    PortalInvitationView[] Invitations)
{
    /// <summary>
    /// When no archive time is set, the property is omitted from the JSON instead of being written
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ArchivedUtc { get; init; }
    public PortalCompanyProfile Profile { get; init; }
    public string? SuperadminEmail { get; init; }
}
/// <summary>
/// Disabled and Phone have defaults, so callers may leave them out.
/// </summary>
public sealed record PortalMemberView(Guid Id, string Email, bool Administrator, bool Disabled = false, string? Phone = null);
