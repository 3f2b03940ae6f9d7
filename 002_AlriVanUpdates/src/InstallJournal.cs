using System;
using System.Collections.Generic;

namespace AlriVan.Updates;

/// <summary>Journal recording an atomic install.</summary>
public sealed record InstallJournal(
    string State,
    List<JournalEntry> Entries,
    string? PreviousJobId = default,
    DateTimeOffset PreviousBuildUtc = default,
    DateTimeOffset InstalledBuildUtc = default,
    bool IsRestore = false);

/// <summary>One file touched by an install; SavedFile describes the moved-out original.</summary>
public sealed record JournalEntry(string Path, bool Existed, ReleaseFile? SavedFile);

/// <summary>The job.json of an update job: the waiting parent, an optional restore target and the installed build.</summary>
public sealed record UpdateJob(
    int ParentPid,
    long ParentStartTicks,
    string? RestoreJobId = default,
    DateTimeOffset InstalledBuildUtc = default);
