/*
 * Tracks how many times each trial operation has been used, as an immutable record with one
 * counter per operation, and carries those counters in grant, reservation and report records.
 * Increment never changes the instance it is called on; it returns an updated copy. Valid gives
 * the lower bound (no negative counter) and AtMost gives the upper bound against a limits value,
 * so a counter is within range only when both checks pass.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalbeLor.LicenseServer;

public sealed record TrialQuotaCounters
{
    /// <summary>
    /// Default limits are five for each load and save counter and three for AbbPackAndGo. For
    /// example, counters with AbbPackAndGo = 4 fail AtMost(Maximum) even when every other counter
    /// is zero.
    /// </summary>
    public static TrialQuotaCounters Maximum { get; } = new()
    {
        KukaLoad = 5, KukaSave = 5, AbbLoad = 5, AbbSave = 5,
        FanucLoad = 5, FanucSave = 5, StaubliLoad = 5, StaubliSave = 5,
        ProcessSimulateLoad = 5, ProcessSimulateSave = 5, AbbPackAndGo = 3,
    };

    public int KukaLoad { get; init; }
    public int KukaSave { get; init; }
    public int AbbLoad { get; init; }
    public int AbbSave { get; init; }
    public int FanucLoad { get; init; }
    public int FanucSave { get; init; }
    public int StaubliLoad { get; init; }
    public int StaubliSave { get; init; }
    public int ProcessSimulateLoad { get; init; }
    public int ProcessSimulateSave { get; init; }
    public int AbbPackAndGo { get; init; }

    /// <summary>
    /// An enum value outside the eleven named cases, such as one cast from an arbitrary int, throws
    /// ArgumentOutOfRangeException instead of reading as zero.
    /// </summary>
    public int Get(TrialQuotaOperation operation) => operation switch
    {
        TrialQuotaOperation.KukaLoad => KukaLoad,
        TrialQuotaOperation.KukaSave => KukaSave,
        TrialQuotaOperation.AbbLoad => AbbLoad,
        TrialQuotaOperation.AbbSave => AbbSave,
        TrialQuotaOperation.FanucLoad => FanucLoad,
        TrialQuotaOperation.FanucSave => FanucSave,
        TrialQuotaOperation.StaubliLoad => StaubliLoad,
        TrialQuotaOperation.StaubliSave => StaubliSave,
        TrialQuotaOperation.ProcessSimulateLoad => ProcessSimulateLoad,
        TrialQuotaOperation.ProcessSimulateSave => ProcessSimulateSave,
        TrialQuotaOperation.AbbPackAndGo => AbbPackAndGo,
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    /// <summary>
    /// Builds a copy through `with`, so the caller must keep the returned value. For example,
    /// KukaLoad 4 becomes a new record with KukaLoad 5. `checked` makes a counter at int.MaxValue
    /// throw OverflowException instead of wrapping to a negative value.
    /// </summary>
    public TrialQuotaCounters Increment(TrialQuotaOperation operation) => operation switch
    {
        TrialQuotaOperation.KukaLoad => this with { KukaLoad = checked(KukaLoad + 1) },
        TrialQuotaOperation.KukaSave => this with { KukaSave = checked(KukaSave + 1) },
        TrialQuotaOperation.AbbLoad => this with { AbbLoad = checked(AbbLoad + 1) },
        TrialQuotaOperation.AbbSave => this with { AbbSave = checked(AbbSave + 1) },
        TrialQuotaOperation.FanucLoad => this with { FanucLoad = checked(FanucLoad + 1) },
        TrialQuotaOperation.FanucSave => this with { FanucSave = checked(FanucSave + 1) },
        TrialQuotaOperation.StaubliLoad => this with { StaubliLoad = checked(StaubliLoad + 1) },
        TrialQuotaOperation.StaubliSave => this with { StaubliSave = checked(StaubliSave + 1) },
        TrialQuotaOperation.ProcessSimulateLoad => this with { ProcessSimulateLoad = checked(ProcessSimulateLoad + 1) },
        TrialQuotaOperation.ProcessSimulateSave => this with { ProcessSimulateSave = checked(ProcessSimulateSave + 1) },
        TrialQuotaOperation.AbbPackAndGo => this with { AbbPackAndGo = checked(AbbPackAndGo + 1) },
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    /// <summary>
    /// Returns true only when every counter is less than or equal to its same-named counter in
    /// maximum, so a single counter over its limit fails the whole check. It does not reject
    /// negative counters; Valid covers that.
    /// </summary>
    public bool AtMost(TrialQuotaCounters maximum)
        => KukaLoad <= maximum.KukaLoad
        && KukaSave <= maximum.KukaSave
        && AbbLoad <= maximum.AbbLoad
        && AbbSave <= maximum.AbbSave
        && FanucLoad <= maximum.FanucLoad
        && FanucSave <= maximum.FanucSave
        && StaubliLoad <= maximum.StaubliLoad
        && StaubliSave <= maximum.StaubliSave
        && ProcessSimulateLoad <= maximum.ProcessSimulateLoad
        && ProcessSimulateSave <= maximum.ProcessSimulateSave
        && AbbPackAndGo <= maximum.AbbPackAndGo;

    /// <summary>
    /// JsonIgnore keeps this computed check out of serialized JSON, so only the counters themselves
    /// are written.
    /// </summary>
    [JsonIgnore]
    public bool Valid
        => KukaLoad >= 0
        && KukaSave >= 0
        && AbbLoad >= 0
        && AbbSave >= 0
        && FanucLoad >= 0
        && FanucSave >= 0
        && StaubliLoad >= 0
        && StaubliSave >= 0
        && ProcessSimulateLoad >= 0
        && ProcessSimulateSave >= 0
        && AbbPackAndGo >= 0;
}

/// <summary>
/// Enabled defaults to true when the argument is omitted.
/// </summary>
public sealed record TrialQuotaGrant(
    Guid ReservationId,
    long ResetGeneration,
    TrialQuotaCounters Limits,
    TrialQuotaCounters Reported,
    bool Enabled = true);

public sealed record TrialQuotaReservation(
    Guid Id,
    string DeviceKeyHash,
    TrialQuotaCounters Limits);

/// <summary>
/// ReservationId and ResetGeneration correspond to the fields of the same names on TrialQuotaGrant.
/// </summary>
public sealed record TrialQuotaReport(
    Guid ReservationId,
    long ResetGeneration,
    TrialQuotaCounters Consumed);
