/*
 * Holds setup details with optional received and expiry timestamps.
 */
namespace DalbeLor.LicenseServer;
public sealed record LicenseDeliveryReceipt(LicenseSetupDetails Setup,DateTimeOffset? ReceivedUtc,DateTimeOffset? ExpiresUtc);
