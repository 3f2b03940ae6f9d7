using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlriVan.Updates;

/// <summary>Outcome of a prepared update package.</summary>
public sealed record PreparedUpdate(int ReusedFiles, int DownloadedFiles, long ReusedBytes,
                                    long DownloadedBytes, bool FullDownload);

public sealed partial class UpdateClient
{
  /// <summary>Validates a ZIP and prepares a job workspace. Existing install is not modified.</summary>
  public async Task<PreparedUpdate> PrepareAsync(string jobDirectory, byte[] envelope,
    IProgress<string>? progress, CancellationToken token, string? publicKey = null)
  {
    // The plan is disposed after preparation whether it succeeds or fails, releasing the remote
    // stream and archive.
    using var plan = await AnalyzeAsync(jobDirectory, envelope, progress, token, publicKey).ConfigureAwait(false);
    return await PrepareAsync(plan, progress, token).ConfigureAwait(false);
  }

  /// <summary>Compares the signed manifest with the installation and plans which files must be downloaded.</summary>
  internal Task<UpdateDownloadPlan> AnalyzeAsync(string jobDirectory, byte[] envelope,
    IProgress<string>? progress, CancellationToken token, string? publicKey = null)
    => Task.Run(() => AnalyzeCore(jobDirectory, envelope, progress, token, publicKey), token);

  private UpdateDownloadPlan AnalyzeCore(string jobDirectory, byte[] envelope,
    IProgress<string>? progress, CancellationToken token, string? publicKey)
  {
    // Metadata verification is bounded, but its first-time local comparison
    // can legitimately take several minutes on a 100+ MB installation. Keep the
    // 30-minute acquisition limit consistent with the complete package download.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
    timeout.CancelAfter(TimeSpan.FromMinutes(30));
    UpdateDownloadPlan? plan = null;
    try
    {
    var cancellation = timeout.Token;
    var manifest = ReleaseTrust.Verify(envelope, publicKey);
    // Paths.NoLinks runs before the existence test so a linked job path is rejected instead of
    // followed.
    var installRoot = Installation.RootForJob(jobDirectory);
    var payload = Path.Combine(jobDirectory, "payload");
    Paths.NoLinks(payload);
    // An existing payload means an earlier preparation for this job; refusing it keeps files from
    // being mixed across attempts.
    if (Directory.Exists(payload))
      throw new IOException("Updatevorbereitung existiert bereits.");
    Directory.CreateDirectory(payload);
    // The envelope is copied so later changes to the caller's array cannot alter the bytes kept
    // with the plan.
    plan = new UpdateDownloadPlan(this, jobDirectory, envelope.ToArray(), manifest);

    // Preparation must start with one cheap fingerprint inventory, never by
    // opening the remote package. Remote work remains exclusively for files
    // that cannot be found or hashed locally (new or changed files).
    var download = new List<ReleaseFile>();
    // Files with identical size and SHA-256 are interchangeable, so one verified copy can supply
    // duplicates elsewhere in the manifest.
    var verifiedCopies = new Dictionary<(long Size, string Sha), string>();
    var buffer = new byte[128 << 10];
    long reusedBytes = 0; int reused = 0;
    long last = Environment.TickCount64;
    if (progress is not null) progress.Report("Vorhandene Programmdateien prüfen …");

    for (int index = 0; index < manifest.Files.Length; index++)
    {
      cancellation.ThrowIfCancellationRequested();
      var file = manifest.Files[index];
      // Copy only verified local files.
      if (TryReuseFile(Paths.Under(installRoot, file.Path), Paths.Under(payload, file.Path),
        file, buffer, cancellation))
      {
        // Reused bytes count the manifest size, which TryReuseFile has just confirmed equals the
        // bytes read.
        reused++; reusedBytes += file.Size;
        verifiedCopies[ContentKey(file)] = Paths.Under(payload, file.Path);
      }
      else download.Add(file);
      // Inventory is I/O-bound; if a customer machine makes it noticeably slow,
      // let the user understand that something is happening instead of merely
      // sitting on a "sync" button forever.
      if (Environment.TickCount64 - last >= 200)
      {
        if (progress is not null)
            progress.Report($"Programmdateien prüfen: {index + 1}/{manifest.Files.Length}\n" +
                $"{reused} Dateien unverändert ({reusedBytes >> 20} MB). ");
        last = Environment.TickCount64;
      }
    }
    // Second pass: a missing file whose content was found locally under another path is copied
    // from that verified copy instead of downloaded.
    foreach (var file in download.Where(file =>
    {
      if (!verifiedCopies.TryGetValue(ContentKey(file), out var copySource)
          || !TryReuseFile(copySource, Paths.Under(payload, file.Path), file, buffer, cancellation))
        return true;
      reused++; reusedBytes += file.Size;
      return false;
    }).ToList())
    {
      // Among the still-missing files, the first of each content key is downloaded and later
      // duplicates are planned as copies of its payload path, which is filled before copies run.
      if (verifiedCopies.TryGetValue(ContentKey(file), out var copySource)) { plan.Copies.Add((file, copySource)); reused++; reusedBytes += file.Size; }
      else { plan.Downloads.Add(file); verifiedCopies.Add(ContentKey(file), Paths.Under(payload, file.Path)); }
    }

    // Remaining bytes start at zero, the correct total when every file was reused and no remote
    // work is needed.
    plan.ReusedFiles = reused; plan.ReusedBytes = reusedBytes; plan.RemainingDownloadBytes = 0;
    if (plan.Downloads.Count > 0)
    {
      if (progress is not null)
        progress.Report("Downloadumfang ermitteln: Paketinformationen prüfen …");
      try
      { plan.Remote = HttpRangeStream.Open(_http, cancellation); }
      catch (RangeUnavailableException unavailable)
      {
        // Range support is an optimization, not a hard requirement for using a
        // true update server. Without it the transaction has a complete remote
        // size but no cheap per-file data, so charge the verified package size.
        plan.FullDownload = true;
        // Without Range support, the size and ETag reported here are what the full download must
        // later match exactly.
        plan.RemainingDownloadBytes = unavailable.PackageBytes;
        plan.FullDownloadETag = unavailable.ETag;
      }
      var remote = plan.Remote;
      if (remote is not null)
      {
        // leaveOpen keeps the range stream usable for per-entry reads after the archive is opened.
        plan.Archive = new(remote, ZipArchiveMode.Read, true);
        plan.Entries = PackageArchive.VerifyDirectory(plan.Archive, manifest, envelope, cancellation, remote);
        for (int index = 0; index < plan.Downloads.Count; index++)
        {
          cancellation.ThrowIfCancellationRequested();
          var file = plan.Downloads[index];
          // Inspecting each entry records its byte range so preparation fetches only those ranges.
          plan.Ranges.Add(file.Path, remote.InspectEntry(plan.Entries[file.Path]));
          if (Environment.TickCount64 - last >= 200)
          {
            if (progress is not null)
              progress.Report($"Downloadumfang ermitteln: {index + 1}/{plan.Downloads.Count} Dateien …");
            last = Environment.TickCount64;
          }
        }
        // Pinning keeps the inspected data cached and returns the bytes still to fetch, which
        // becomes the confirmed download size.
        plan.RemainingDownloadBytes = remote.PinInspectionCache(plan.Ranges.Values);
        plan.InspectionBytes = remote.ReceivedBytes;
      }
    }
    cancellation.ThrowIfCancellationRequested();
    return plan;
    } catch (OperationCanceledException) when (!token.IsCancellationRequested)
    {
        // The plan holds the payload directory and open remote resources, so it is disposed on any
        // failure before rethrowing.
        plan?.Dispose();
        throw new TimeoutException("Die Updateprüfung wurde wegen einer Zeitüberschreitung beendet. AlriVan bleibt unverändert.");
    }
    catch
    {
        plan?.Dispose();
        throw;
    }
  }

  internal Task<PreparedUpdate> PrepareAsync(UpdateDownloadPlan plan, IProgress<string>? progress, CancellationToken token)
    => Task.Run(() => PreparePlanCoreAsync(plan, progress, token), token);

  private async Task<PreparedUpdate> PreparePlanCoreAsync(UpdateDownloadPlan plan, IProgress<string>? progress,
                                  CancellationToken token)
  {
    // A plan may run only once and only on the client that created it, since it shares that
    // client's connection and payload directory.
    if (plan.Owner != this || plan.Disposed || plan.Consumed)
      throw new InvalidOperationException("Die Updateprüfung ist nicht mehr verfügbar. Bitte erneut prüfen.");
    plan.Consumed = true; // a confirmed download is a one-shot transaction
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
    timeout.CancelAfter(TimeSpan.FromMinutes(30));
    try
    {
    var cancellation = timeout.Token;
    cancellation.ThrowIfCancellationRequested();
    // The central directories read during inspection count as downloaded bytes too.
    long downloaded = plan.InspectionBytes; var currentFile = ""; long lastProgress = Environment.TickCount64;
    // The progress callback reads currentFile, which the loop below updates as each entry is
    // fetched.
    plan.Remote?.BeginOperation(cancellation, bytes =>
    {
      if (Environment.TickCount64 - lastProgress < 200) return;
      progress?.Report($"Änderungen herunterladen: {bytes / 1_048_576.0:F1} MB\n{currentFile}\n" +
                       $"{plan.ReusedFiles} Dateien werden lokal übernommen.");
      lastProgress = Environment.TickCount64;
    });

    if (plan.FullDownload)
    {
      // No Range support: download the whole package, guarded by the confirmed
      // size and ETag, and still verify it completely afresh.
      if (progress is not null) progress.Report("Vollständiges Paket herunterladen …");
      var zip = Path.Combine(plan.JobDirectory, "update.zip"); Paths.NoLinks(zip);
      await DownloadCoreAsync(zip, progress, cancellation, plan.RemainingDownloadBytes, plan.FullDownloadETag)
            .ConfigureAwait(false);
      // The transferred byte count is the full package size, added to any bytes already counted
      // from inspection.
      downloaded += new FileInfo(zip).Length;
      plan.Archive = ZipFile.OpenRead(zip);
      // The downloaded package is re-verified against the signed manifest, since it may differ
      // from the one whose size was confirmed.
      plan.Entries = PackageArchive.VerifyDirectory(plan.Archive, plan.Manifest, plan.Envelope, cancellation, null);
    }
    for (int index = 0; index < plan.Downloads.Count; index++)
    {
      var file = plan.Downloads[index];
      currentFile = $"Datei {index + 1}/{plan.Downloads.Count}: {file.Path}";
      // Read the planned byte range of this entry before extracting it.
      // Fetching the planned range first means extraction reads only prefetched bytes instead of
      // issuing scattered requests.
      plan.Remote?.ReadPlannedEntry(plan.Ranges[file.Path]);
      PackageArchive.ExtractFileVerified(plan.Entries[file.Path], file, plan.Payload, cancellation);
    }
    var buffer = new byte[128 << 10];
    // Copies run after downloads because some sources are payload files written by the downloads
    // above.
    foreach (var (file, source) in plan.Copies)
    {
      // The inspection phase verified this source; copy and check it again.
      var destination = Paths.Under(plan.Payload, file.Path);
      if (!TryReuseFile(source, destination, file, buffer, cancellation))
        throw new CryptographicException("Geprüfte lokale Kopie wurde verändert: " + file.Path);
    }
    // Use the transport's received byte count.
    if (plan.Remote is not null) downloaded = plan.Remote.ReceivedBytes;
    // A mismatch means the server sent a different amount than the user confirmed, so preparation
    // stops.
    if (plan.TotalDownloadBytes is { } expected && downloaded != expected)
      throw new IOException("Der Downloadumfang stimmt nicht mit der bestätigten Prüfung überein. Bitte erneut prüfen.");
    cancellation.ThrowIfCancellationRequested();
    // Keep the verified trust material with the prepared job so a later commit
    // can verify the exact bytes that were accepted for this payload.
    File.WriteAllBytes(Path.Combine(plan.Payload, "alrivan-release.json"), plan.Envelope);
    progress?.Report($"Update geprüft: {plan.DownloadedFiles} Dateien geladen ({downloaded / 1_048_576.0:F1} MB).\n" +
                     $"{plan.ReusedFiles} Dateien lokal übernommen ({plan.ReusedBytes / 1_048_576.0:F1} MB).");
    return new PreparedUpdate(plan.ReusedFiles, plan.DownloadedFiles, plan.ReusedBytes, downloaded, plan.FullDownload);
    }
    catch (OperationCanceledException) when (!token.IsCancellationRequested)
    {
        throw new TimeoutException("Die Updatevorbereitung wurde wegen einer Zeitüberschreitung beendet. AlriVan bleibt unverändert.");
    }
  }

  /// <summary>
  /// Hex case is normalized so equal hashes written in different case share one key.
  /// </summary>
  private static (long Size, string Sha) ContentKey(ReleaseFile file)
    => (file.Size, file.Sha256.ToUpperInvariant());

  /// <summary>Safely reuses an unchanged file without trusting its installed bytes before checking them.</summary>
  private static bool TryReuseFile(string source, string destination, ReleaseFile file, byte[] buffer,
    CancellationToken token)
  {
    FileStream input;
    // A source that cannot be opened is treated as changed and downloaded rather than failing the
    // update.
    try { input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan); }
    catch (IOException) { return false; }
    catch (UnauthorizedAccessException) { return false; }
    using (input)
    {
      // A size mismatch rejects the file without hashing it.
      if (input.Length != file.Size) return false;
      Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
      bool match;
      // CreateNew fails if the destination exists, so two manifest entries cannot silently
      // overwrite each other in the payload.
      using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long count = 0;
        while (true)
        {
          token.ThrowIfCancellationRequested();
          int read = input.Read(buffer);
          if (read == 0) break;
          count += read;
          // More bytes than the size checked above means the file grew while being read; this
          // aborts instead of returning a mismatch.
          if (count > file.Size) throw new IOException("Programmdatei wurde während der Prüfung verändert: " + file.Path);
          hash.AppendData(buffer, 0, read);
          output.Write(buffer, 0, read);
        }
        match = count == file.Size &&
          Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
      }
      // A copy that failed the hash check is removed so the payload only ever holds verified
      // files.
      if (!match) File.Delete(destination);
      return match;
    }
  }
}
