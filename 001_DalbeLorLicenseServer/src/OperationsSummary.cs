/*
 * Declares immutable data records: an operations summary with counts and events, mailbox
 * monitoring state with per-folder cursors, and portal registration, invitation and administrator
 * setup payloads. The records carry no behavior beyond record equality.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DalbeLor.LicenseServer;
public sealed record OperationsSummary(int RequestsToday,int RequestsSevenDays,int WaitingConfirmation,int MailProblems,DateTimeOffset? MailboxLastSuccess,string MailboxError,OperationEvent[] Events);
public sealed record MailboxCursor(uint Validity,uint LastUid);
public sealed record MailMonitorState{
 public DateTimeOffset? LastSuccess{get;init;}
 public string? Error{get;init;}
 /// <summary>
 /// Folder keys compare ordinally ignoring case, so "Inbox" and "INBOX" share one cursor; each new
 /// state starts with an empty map.
 /// </summary>
 public Dictionary<string,MailboxCursor> Folders{get;init;}=new(StringComparer.OrdinalIgnoreCase);
}
public sealed record PortalRegistrationRequest(string Company,string Email,string? BillingEmail,bool BusinessCustomer);
public sealed record PortalInvitationDetailsRequest(Guid Id,string Token);
public sealed record PortalInvitationDetails(string Email,string Company);
public sealed record PortalAdministratorSetup(Guid Id,string Token,string Password,string OneTimeCode);
public sealed record PortalAdministratorInvitationDetails(string Email,string SetupKey);
