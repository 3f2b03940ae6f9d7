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
