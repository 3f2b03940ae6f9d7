/*
 * Defines an immutable summary record that carries a stored license request together with its
 * delivery, activation, rejection, consent and mail state, plus a static table of duration codes
 * mapped to German display labels. The positional parameters hold the core request fields, and the
 * init-only properties let callers add the remaining details through object initializers or
 * with-expressions. Any property left unset keeps its default.
 */
using System;
using System.Collections.Generic;

namespace DalbeLor.LicenseServer;

/// <summary>A stored license request, enriched once for the administration dashboard.</summary>
public sealed record LicenseRequestSummary(
    Guid Id, DateTimeOffset CreatedUtc, string? Name, string? Email, string Duration, string Kind,
    Guid? CustomerId, Guid? LicenseId, string DeliveryState, DateTimeOffset? SentUtc,
    string LicenseStatus, DateTimeOffset? ActivatedUtc, DateTimeOffset? ExpiresUtc, string? HardwareId,
    DateTimeOffset? LastRejectedUtc, string? RejectedHardwareId, int RejectedActivations)
{
    /// <summary>
    /// Defaults to an empty array, so a summary built without history can be enumerated without a
    /// null check.
    /// </summary>
    public LicenseRequestSubmission[] SubmissionHistory { get; init; } = System.Array.Empty<LicenseRequestSubmission>();
    public Guid? PreviousRequestId { get; init; }

    /// <summary>The buyer's chosen company domain.</summary>
    public string? CompanyDomain { get; init; }

    /// <summary>
    /// Stays false unless a caller sets it in an initializer.
    /// </summary>
    public bool CanChooseCompany { get; init; }

    public string BusinessStatus { get; init; }
    public string? DeviceLabel { get; init; }

    /// <summary>The resolved product features.</summary>
    public LicenseFeatures Features { get; init; } = LicenseFeatures.All;

    /// <summary>Buyer contact details.</summary>
    public ContactDetails Contact { get; init; } = new();

    /// <summary>
    /// Each nullable timestamp below stays null until set, so null means no time has been recorded
    /// for that event.
    /// </summary>
    public DateTimeOffset? ContactConsentUtc { get; init; }
    public string? PrivacyNoticeVersion { get; init; }
    public DateTimeOffset? EmailVerifiedUtc { get; init; }
    public DateTimeOffset? VerificationExpiresUtc { get; init; }
    public string? MailError { get; init; }
    public string BounceStatus { get; init; }
    public DateTimeOffset? BounceUtc { get; init; }
}

/// <summary>The offered durations.</summary>
public static class RequestDurations
{
    /// <summary>What the checkout offers new buyers.</summary>
    public static readonly IReadOnlyDictionary<string, string> NewSales =
        new Dictionary<string, string> { ["trial"] = "Kostenlose Testlizenz – unbefristet, beidseitig 30 Tage kündbar", ["1y"] = "Jahreslizenz" };

    /// <summary>What the administration dashboard accepts.</summary>
    public static readonly IReadOnlyDictionary<string, string> All =
        new Dictionary<string, string> { ["trial"] = "Kostenlose Testlizenz – unbefristet, 30 Tage kündbar", ["5h"] = "5 Stunden", ["1d"] = "1 Tag", ["7d"] = "7 Tage", ["1m"] = "1 Monat", ["3m"] = "3 Monate", ["6m"] = "6 Monate", ["1y"] = "1 Jahr" };
}
