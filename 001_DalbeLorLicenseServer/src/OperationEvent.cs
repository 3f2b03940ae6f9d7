/*
 * Holds a site event code and a timestamped operation entry with action, code, count, entity id
 * and email.
 */
namespace DalbeLor.LicenseServer;
public sealed record SiteEvent(string Code);
public sealed record OperationEvent(DateTimeOffset Utc,string Action,string Code,int Count,Guid EntityId,string Email);
