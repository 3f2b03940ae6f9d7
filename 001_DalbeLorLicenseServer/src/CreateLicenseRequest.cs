namespace DalbeLor.LicenseServer;

/// <summary>
/// Without an explicit Features value, every capability in LicenseFeatures.All is granted.
/// </summary>
public sealed record CreateLicenseRequest(
    Guid CustomerId,
    LicenseTerm Term,
    bool AllowVirtualMachine,
    string? HardwareId = null)
{
    /// <summary>
    /// Reseller invoice or quote number captured at license issuance.
    /// </summary>
    public string? InvoiceNumber { get; init; }

    /// <summary>Optional device notes (Serial / IMEI / Password) captured at issuance.</summary>
    public string? DeviceLabel { get; init; }

    /// <summary>
    /// Capabilities to grant this specific license. Defaults to
    /// <see cref="LicenseFeatures.All"/>.
    /// </summary>
    public LicenseFeatures Features { get; init; } = LicenseFeatures.All;

    /// <summary>
    /// Optional client-minted idempotency token. Null when the caller
    /// supplies none.
    /// </summary>
    public Guid? RequestId { get; init; }

    /// <summary>
    /// Explicit admin/reseller acceptance that this is a software-emulated
    /// device, with the reason given for it.
    /// </summary>
    public bool AllowSoftwareDevice { get; init; }
    /// <summary>
    /// Only the reason for AllowSoftwareDevice; a non-null value here does not by itself grant
    /// acceptance, since the flag is a separate field.
    /// </summary>
    public string? SoftwareDeviceReason { get; init; }
}

/// <summary>
/// Returned when a license is issued, pairing its id with the license key.
/// </summary>
public sealed record CreatedLicense(Guid Id, string Key);

/// <summary>
/// A null OfflinePolicy leaves it unset on the customer.
/// </summary>
public sealed record CustomerRequest(
    string Name,
    string Email,
    OfflinePolicy? OfflinePolicy = null)
{
    /// <summary>Phone / fax / physical address.</summary>
    public ContactDetails? Contact { get; init; }
}
