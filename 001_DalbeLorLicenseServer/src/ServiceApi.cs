/*
 * Declares immutable positional records carrying portal request and receipt data; each gets
 * value-based equality and contains no logic.
 */
using System;
namespace DalbeLor.LicenseServer;
public sealed record PortalConfirmationRequest(Guid Id, string Token, string Password);
/// <summary>
/// OneTimeCode and AdministratorPortal may be omitted and then default to null and false.
/// </summary>
public sealed record PortalLoginRequest(string Email, string Password, string? OneTimeCode = null, bool AdministratorPortal = false);
public sealed record PortalReceipt(Guid Id);
/// <summary>
/// ApproveExternalAdministrator is init-only and outside the constructor, so it stays false unless
/// set in an object initializer.
/// </summary>
public sealed record PortalInvitationRequest(string Email, bool Administrator) { public bool ApproveExternalAdministrator { get; init; } }
public sealed record PortalRevisionRequest(Guid TargetId, long ExpectedRevision) { public bool ApproveExternalAdministrator { get; init; } }
public sealed record PortalEmailAssignmentRequest(Guid AdministratorId, string Email, long ExpectedRevision);
public sealed record PortalAssignmentRequest(Guid AdministratorId, Guid UserId, long ExpectedRevision);
public sealed record PortalBillingRequest(string Email, long ExpectedRevision);
public sealed record PortalDecisionRequest(bool Approve);
