/*
 * Records a EULA draft awaiting approval and a published EULA version with its text hash, time and
 * publisher.
 */
namespace DalbeLor.LicenseServer;

/// <summary>Freizugebender EULA-Entwurf.</summary>
public sealed record EulaPublication(
    string Version,
    string Text,
    bool MaterialChange,
    bool BusinessApproved,
    bool LegalApproved,
    string? ApprovalReference);

/// <summary>Eine veröffentlichte EULA-Version.</summary>
public sealed record EulaDocument(
    string Version,
    string Text,
    string Sha256,
    DateTimeOffset PublishedUtc,
    bool MaterialChange,
    Guid PublishedBy,
    string? ApprovalReference)
{
    /// <summary>
    /// This is not a constructor parameter, so it stays null unless an initializer sets it.
    /// </summary>
    public bool? LegalReviewCompleted { get; init; }
}
