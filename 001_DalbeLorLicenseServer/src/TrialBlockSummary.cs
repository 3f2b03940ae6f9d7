namespace DalbeLor.LicenseServer;

/// <summary>Device a seller has blocked from getting further free trials, with the customer name the seller gave it.</summary>
public sealed record TrialBlockSummary(
    Guid Id,
    string Kind,
    string Value,
    string Customer,
    string Email,
    Guid? LicenseId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ReleasedUtc)
{
    /// <summary>
    /// Set by init outside the positional constructor, so a record built without it keeps
    /// default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; init; }
}
