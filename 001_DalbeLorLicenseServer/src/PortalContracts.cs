namespace DalbeLor.LicenseServer;

/// <summary>
/// Links one email domain to a customer company; CustomerId is nullable, so a domain can be listed
/// with no company assigned.
/// </summary>
public sealed record CompanyDomainAssignment(
    string Domain,
    Guid? CustomerId,
    string CustomerName,
    string CustomerEmail);

public sealed record RequestCompanySelection(Guid CustomerId);

/// <summary>Ownership request carrying the account email and the billing email.</summary>
public sealed record PortalOwnershipRequest(string Email, string BillingEmail);

/// <summary>A license/device request submitted by a signed-in master account.</summary>
public sealed record PortalLicenseApplication(
    Guid Id,
    string? Duration,
    LicenseFeatures Features)
{
    /// <summary>
    /// Business and DeviceLabel are optional init-only extras, so callers can omit them without
    /// changing the positional constructor.
    /// </summary>
    public BusinessApplication? Business { get; init; }

    public string? DeviceLabel { get; init; }
}

/// <summary>The company's legal/billing particulars. <see cref="HouseNumber"/> is separate from the street name.
/// <see cref="Revision"/> is a compare-and-set token used by the portal.</summary>
public sealed record PortalCompanyProfile(
    string? Name,
    ContactDetails? Contact,
    string? HouseNumber = null,
    string? BankName = null,
    string? Iban = null,
    string? VatId = null,
    long Revision = 0)
{
    /// <summary>The contact email.</summary>
    public string? ContactEmail { get; init; }
}

/// <summary>
/// ExpectedRevision is a compare-and-set token: the phone update is meant to apply only if the
/// stored revision still matches.
/// </summary>
public sealed record PortalMemberPhone(string Phone, long ExpectedRevision);

/// <summary>Browser request to change the device bound to an activation.</summary>
public sealed record PortalDeviceChangeRequest(
    Guid OperationId,
    long ExpectedBindingRevision,
    ValidationRequest Device,
    string? Code = null);
