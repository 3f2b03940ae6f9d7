/*
 * Immutable records for archiving, erasing, merging customers and assigning company domains; the
 * erase and merge previews each carry a Token or Revision field that a later request type also
 * carries.
 */
namespace DalbeLor.LicenseServer;

public sealed record ArchiveStateRequest(bool Archived);

public sealed record ArchiveErasePreparation(bool ConfirmSpam);

public sealed record ArchiveEraseConfirmation(string Token, string Confirmation);

public sealed record ArchiveErasePreview(
    string Token,
    string Customer,
    int Licenses,
    int ActiveLicenses,
    int Requests);

public sealed record CustomerMergeSelection(Guid TargetId);

public sealed record CustomerMergeRequest(Guid TargetId, string Revision, bool Confirmed);

public sealed record CustomerMergePreview(
    string SourceName,
    string TargetName,
    int Licenses,
    int Requests,
    int Members,
    bool TargetKeepsSuperadmin,
    string Revision);

public sealed record CompanyDomainRequest(string Domain)
{
    /// <summary>
    /// Nullable and init-only, so it stays null unless set in an object initializer.
    /// </summary>
    public Guid? ExpectedPreviousCustomerId { get; init; }

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool ConfirmTransfer { get; init; }
}
