/*
 * Holds the mutable state of one update download: the job folder and its payload subfolder, the
 * envelope bytes and manifest, counts of reused and downloaded files, the files to download or
 * copy, per-entry ranges, and the remote stream and zip archive opened over it. Dispose releases
 * the archive before the remote stream, and only on its first call.
 */
namespace AlriVan.Updates;

using System.IO.Compression;

internal sealed class UpdateDownloadPlan(UpdateClient owner, string jobDirectory, byte[] envelope, ReleaseManifest manifest) : IDisposable {
    internal UpdateClient Owner { get; } = owner;
    internal string JobDirectory { get; } = jobDirectory;
    internal string Payload => Path.Combine(JobDirectory, "payload");
    internal byte[] Envelope { get; } = envelope;
    internal ReleaseManifest Manifest { get; } = manifest;
    internal int ReusedFiles { get; set; }
    internal long ReusedBytes { get; set; }
    /// <summary>
    /// Derived from the Downloads list, so it cannot drift from the files actually queued.
    /// </summary>
    internal int DownloadedFiles => Downloads.Count;
    internal long InspectionBytes { get; set; }
    internal long? RemainingDownloadBytes { get; set; }
    /// <summary>
    /// Null while the remaining size is unknown; otherwise inspection bytes are added, e.g. 800
    /// remaining plus 200 inspection gives 1000.
    /// </summary>
    internal long? TotalDownloadBytes => RemainingDownloadBytes is { } remaining ? remaining + InspectionBytes : null;
    internal bool FullDownload { get; set; }
    internal string? FullDownloadETag { get; set; }
    internal List<ReleaseFile> Downloads { get; } = [];
    internal List<(ReleaseFile File, string Source)> Copies { get; } = [];
    /// <summary>
    /// Keys compare case-insensitively, so entry names differing only in letter case share one
    /// range.
    /// </summary>
    internal Dictionary<string, EntryRange> Ranges { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, ZipArchiveEntry>? Entries { get; set; }
    internal HttpRangeStream? Remote { get; set; }
    internal ZipArchive? Archive { get; set; }
    internal bool Consumed { get; set; }
    internal bool Disposed { get; private set; }

    public void Dispose() {
        if (Disposed) {
            return;
        }

        // Set before releasing resources, so a repeated call returns early instead of disposing
        // twice.
        Disposed = true;
        Archive?.Dispose();
        Remote?.Dispose();
    }
}
