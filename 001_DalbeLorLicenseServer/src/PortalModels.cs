/*
 * Declares read-only portal view records for licenses, applications and invitations, and collects
 * the privacy-policy constants with a check for the accepted policy versions.
 */
namespace DalbeLor.LicenseServer;

/// <summary>Read-only, non-secret state needed to render a license in the portal.</summary>
public sealed record PortalLicenseView(LicenseSummary License, PortalPrivacyAssignment Assignment,
    int RegularRemaining, int RegularUsed, int AdditionalUsed, bool CanManage, bool CanChangeDevice);

/// <summary>Customer-safe application state; account credentials and contact history stay private.</summary>
public sealed record PortalApplicationView(Guid Id, Guid LicenseId, Guid ApplicantId, string? ApplicantEmail,
    DateTimeOffset CreatedUtc, string State, DateTimeOffset? DecidedUtc, DateTimeOffset? CodeExpiresUtc,
    bool CodeAvailable)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so callers set it through an object
    /// initializer; otherwise it stays null.
    /// </summary>
    public string? ProductNumber { get; init; }
}

public sealed record PortalInvitationView(Guid Id, string Email, bool Administrator, DateTimeOffset ExpiresUtc, string MailState)
{
    /// <summary>
    /// Optional like ProductNumber; null unless assigned in an initializer.
    /// </summary>
    public Guid? AssignedLicenseId { get; init; }
}

/// <summary>Central customer-privacy rules.</summary>
public static class PrivacyPolicy
{
    public const string Version = "2026-11-11";
    public const string PreviousVersion = "2026-11-09";
    public const string LegacyVersion = "2026-09-30";
    public const string Url = "https://lizenzportal.example/datenschutz/";
    /// <summary>
    /// As a const, this text is compiled into any assembly that references it.
    /// </summary>
    public const string OptionalContactConsent =
        "Ich möchte diese zusätzlichen Kontaktdaten freiwillig für die persönliche Bearbeitung meiner " +
        "Lizenzanfrage bereitstellen. Die Einwilligung kann ich jederzeit mit Wirkung für die Zukunft über " +
        "datenschutz@lizenzportal.example widerrufen. Ohne diese Angaben und ohne Einwilligung ist die " +
        "Lizenzanfrage ebenfalls möglich.";
    public const int RequestMonths = 6;
    public const int TrialYears = 3;
    public const int AuditMonths = 12;
    public const int BackupDays = 30;

    /// <summary>
    /// Exact, case-sensitive match against the three version constants; null or any other string
    /// returns false.
    /// </summary>
    public static bool SupportsVersion(string? version) =>
        version == Version || version == PreviousVersion || version == LegacyVersion;
}
