using System;

namespace DalbeLor.LicenseServer;

/// <param name="KeyAvailable">The encrypted copy of this key still exists, so an
/// operator can re-dispatch it.</param>
public sealed record LicenseDeliveryStatus(
    string State,
    string Recipient,
    DateTimeOffset? QueuedUtc,
    DateTimeOffset? AttemptedUtc,
    DateTimeOffset? SentUtc,
    string Error,
    bool KeyAvailable);

public static class TrialNoticePeriod
{
    public static DateTimeOffset EndExclusive(
        DateTimeOffset receivedUtc)
    {
        // Throws if the host has no "Europe/Berlin" zone entry.
        TimeZoneInfo zone =
            TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        DateTimeOffset local = TimeZoneInfo.ConvertTime(receivedUtc, zone);
        // Counts 31 whole local days from the start of the receipt day, so the time of day is
        // discarded: received 10 March 15:00 Berlin gives an exclusive end at 00:00 on 10 April.
        DateTime deadlineLocal =
            DateTime.SpecifyKind(local.Date.AddDays(31), DateTimeKind.Unspecified);
        // The midnight is local Berlin wall time, so the UTC offset follows daylight saving; a
        // period spanning a DST change ends at 22:00 or 23:00 UTC accordingly.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(deadlineLocal, zone));
    }
}

/// <param name="Key">The signed key in the portal's own copyable wire form.</param>
/// <param name="DownloadUrl">Public download path.</param>
public sealed record PortalLicenseKey(
    string Key,
    string DownloadUrl);

/// <param name="Key">The externally signed portal key.</param>
public sealed record PortalLicenseKeyImport(string Key);

/// <param name="Confirmed">Whether the buyer confirmed receipt.</param>
public sealed record LicenseReceiptRequest(string Token, bool Confirmed);

/// <summary>A registered portal's read-only agreement standing.</summary>
public sealed record AgreementView(
    Guid LicenseId,
    string Customer,
    string DeviceLabel,
    string Status,
    LicenseAgreement Agreement,
    bool Grandfathered,
    EulaDocument[] AcceptedDocuments);

/// <summary>
/// SoftwareDeviceReason defaults to null and is only meaningful alongside AllowSoftwareDevice.
/// </summary>
public sealed record NewAgreementLicense(Guid CustomerId, string OfferId,
    LicenseFeatures Features, bool AllowVirtualMachine, string DeviceLabel,
    bool AllowSoftwareDevice = false, string SoftwareDeviceReason = null)
{
    public string InvoiceNumber { get; init; }
    public Guid? RequestId { get; init; }
}
