/*
 * Immutable notice for one license that records its delivery state, attempt id, and the optional
 * sent time or error.
 */
namespace DalbeLor.LicenseServer;

public sealed record ContractNotice(
    Guid Id,
    Guid LicenseId,
    string Kind,
    string Recipient,
    string Subject,
    string Body,
    string State,
    Guid AttemptId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? SentUtc = null,
    string? Error = null);
