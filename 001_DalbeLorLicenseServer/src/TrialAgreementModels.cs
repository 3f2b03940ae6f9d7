namespace DalbeLor.LicenseServer;

public sealed record AgreementAcceptanceRequest(
    string Version,
    string Sha256,
    bool Explicit,
    bool AuthorizedRepresentative);

public sealed record AgreementAcceptance(
    Guid UserId,
    Guid CustomerId,
    Guid LicenseId,
    string Version,
    string Sha256,
    DateTimeOffset AcceptedUtc,
    bool Explicit,
    string Signature)
{
    /// <summary>
    /// Not a constructor parameter, so it must be set in an object initializer and otherwise stays
    /// empty, apart from the positional Sha256.
    /// </summary>
    public string TermsSha256 { get; init; } = "";
}

public sealed record TrialTerminationRequest(
    Guid Id,
    string Declaration);

/// <summary>
/// ReceivedUtc and EffectiveEndUtc are nullable, so a termination can be recorded before its
/// receipt or end time is known.
/// </summary>
public sealed record TrialTermination(
    Guid Id,
    Guid RequestedBy,
    DateTimeOffset RequestedUtc,
    string Declaration,
    DateTimeOffset? ReceivedUtc,
    DateTimeOffset? EffectiveEndUtc,
    string ReceiptEvidence)
{
    /// <summary>
    /// Stays "manufacturer" unless an initializer or with-expression sets it.
    /// </summary>
    public string Party { get; init; } = "manufacturer";
}

public sealed record TerminationReceipt(
    DateTimeOffset ReceivedUtc,
    string Evidence);

/// <summary>
/// Unlike TrialTermination, the receipt time here is required.
/// </summary>
public sealed record ExternalCustomerTermination(
    Guid Id,
    string Declaration,
    DateTimeOffset ReceivedUtc,
    string Evidence);
