/*
 * Records holding a trial license's quota state, an admin view of it with fixed allowance limits,
 * and reset and enable requests that each carry an expected revision. State uses init-only
 * properties, so changes are made by creating copies.
 */
using System;

namespace DalbeLor.LicenseServer;

/// <summary>Canonical enable/reset-generation state for a trial license.</summary>
public sealed record TrialQuotaState
{
    /// <summary>
    /// Defaults to true, so a state created without setting it counts as enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public int RobotCellOperations { get; init; }
    public int ProcessSimulateOperations { get; init; }
    /// <summary>
    /// Target-typed new() gives every state its own counters instance rather than null.
    /// </summary>
    public TrialQuotaCounters Operations { get; init; } = new();
    public TrialQuotaReservation? Reservation { get; init; }
    public long Revision { get; init; }
    public long ResetGeneration { get; init; }
    public DateTimeOffset? UpdatedUtc { get; init; }
    public Guid? UpdatedBy { get; init; }
    public DateTimeOffset? LastResetUtc { get; init; }
    public Guid? LastResetBy { get; init; }
    public Guid? LastActionId { get; init; }
    public string? LastAction { get; init; }
}

/// <summary>Admin view for one trial license's allowances.</summary>
public sealed record TrialQuotaView(
    Guid LicenseId,
    Guid CustomerId,
    TrialQuotaState State)
{
    public const int LoadSaveLimit = 5;
    public const int PackAndGoLimit = 3;
    /// <summary>
    /// Limits come from constants rather than State, so all licenses get the same values: 5 here
    /// and for ProcessSimulateLimit, 3 for AbbPackAndGoLimit.
    /// </summary>
    public int RobotCellLimit => LoadSaveLimit;
    public int ProcessSimulateLimit => LoadSaveLimit;
    public int AbbPackAndGoLimit => PackAndGoLimit;
    public bool WindowsIntegrationAvailable => true;
}

/// <summary>Optimistic-concurrency guard for a trial-quota reset.</summary>
public sealed record TrialQuotaReset(Guid Id, long ExpectedRevision);

/// <summary>Requested enable state; null means leave it unchanged.</summary>
public sealed record TrialQuotaEnable(Guid Id, long ExpectedRevision, bool? Enabled);
