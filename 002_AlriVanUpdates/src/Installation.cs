/*
 * Installs a verified release into an installation root, undoes that install, and can reinstall
 * the version saved by the last update. Each job lives in root/.updates/<guid>. Apply and
 * RestorePrevious move the current files into the job's backup folder and new files into place,
 * and they write journal.json before each file is touched, so Rollback can replay the entries in
 * reverse after a failure or crash. .updates/active.json names the job whose transaction is in
 * progress and blocks new ones until Rollback finishes it. .updates/previous.json names the job
 * whose backup GetPrevious and RestorePrevious offer.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AlriVan.Updates;

/// <summary>
/// Result of GetPrevious: JobId names the job whose backup would be restored, BuildUtc comes from
/// that journal's PreviousBuildUtc, and SavedFiles counts the entries whose file existed before
/// that update and so has a backup copy.
/// </summary>
public sealed record PreviousInstallation(string JobId, DateTimeOffset BuildUtc, int SavedFiles);

/// <summary>Applies and rolls back one verified installation transaction.</summary>
public static partial class Installation
{
    /// <summary>
    /// Maps a job directory to its installation root and checks the layout. The folder name must be
    /// a GUID in "N" format, and its parent must be named .updates and have a parent of its own;
    /// e.g. root/.updates/&lt;guid&gt; yields root. Any other shape throws InvalidDataException.
    /// Several callers use it only for this check and ignore the result.
    /// </summary>
    public static string RootForJob(string jobDirectory)
    {
        var full = new DirectoryInfo(Path.GetFullPath(jobDirectory));
        if (!Guid.TryParseExact(full.Name, "N", out _) ||
            full.Parent?.Name != ".updates" ||
            full.Parent.Parent is null)
            throw new InvalidDataException("Ungültiges Update-Arbeitsverzeichnis.");
        Paths.NoLinks(full.FullName);
        return full.Parent.Parent.FullName;
    }

    /// <summary>
    /// Deserializes with the shared ReleaseTrust.Json options. A file whose JSON is null throws
    /// InvalidDataException, so callers never receive a null object.
    /// </summary>
    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), ReleaseTrust.Json)
        ?? throw new InvalidDataException("Updatedatei fehlt.");

    /// <summary>
    /// Installs the prepared release from job/payload over the root. The signature, newer-build,
    /// journal, payload-hash and blocking checks all run before anything is written, so a failure
    /// there leaves the root untouched. progress gets one message per affected file, and afterWrite
    /// gets the journal entry count after each file. An exception from either callback triggers
    /// Rollback like any other failure.
    /// </summary>
    public static void Apply(string jobDirectory, Action<string>? progress = null, string? publicKey = null,
        Action<int>? afterWrite = null)
    {
        var root = RootForJob(jobDirectory);
        EnsureNoActiveOperation(root);
        var payload = Path.Combine(jobDirectory, "payload");
        var backup = Path.Combine(jobDirectory, "backup");
        var releaseBytes = File.ReadAllBytes(Path.Combine(jobDirectory, "release.json"));
        var release = ReleaseTrust.Verify(releaseBytes, publicKey);
        var job = Read<UpdateJob>(Path.Combine(jobDirectory, "job.json"));
        // The job records the build that was installed when it was prepared; a release with an
        // equal or older build is refused.
        if (release.BuildUtc <= job.InstalledBuildUtc)
            throw new InvalidDataException("Das Update ist nicht neuer als die installierte Version.");
        // An existing journal means this job already started a transaction, which has to be undone
        // through Rollback rather than applied again.
        if (File.Exists(Path.Combine(jobDirectory, "journal.json")))
            throw new IOException("Dieses Update wurde schon begonnen. Zuerst wiederherstellen.");
        // Every payload file must pass ReleaseTrust.Matches against its manifest entry before any
        // installed file is moved.
        foreach (var file in release.Files)
            if (!ReleaseTrust.Matches(Paths.Under(payload, file.Path), file))
                throw new InvalidDataException("Vorbereitete Updatedatei ist beschädigt: " + file.Path);
        // If the root already has a signed manifest, it must be older. It also decides which old
        // files to delete: paths absent from the new release (compared case-insensitively) that
        // still exist and still match the old manifest. A file changed since install no longer
        // matches and stays. Without a manifest, nothing is removed.
        var embeddedPath = Path.Combine(root, "alrivan-release.json");
        var removed = Array.Empty<string>();
        if (File.Exists(embeddedPath))
        {
            var embedded = ReleaseTrust.Verify(File.ReadAllBytes(embeddedPath), publicKey);
            if (embedded.BuildUtc >= release.BuildUtc) throw new InvalidDataException("Ein gleiches oder neueres Update wurde bereits installiert.");
            var newPaths = release.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            removed = embedded.Files.Where(f => !newPaths.Contains(f.Path) && File.Exists(Paths.Under(root,f.Path)) && ReleaseTrust.Matches(Paths.Under(root,f.Path),f)).Select(f => f.Path).ToArray();
        }
        // Only missing or differing files are moved. For example, with 10 release files of which 3
        // differ from the root, changed holds 3 paths, and the other 7 payload copies are deleted
        // at the end.
        var changed = release.Files.Where(f => !File.Exists(Paths.Under(root, f.Path)) || !ReleaseTrust.Matches(Paths.Under(root, f.Path), f)).Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The manifest is part of every transaction so the root's alrivan-release.json always
        // describes the installed files; removed paths follow, so they are moved out after the new
        // files are in place.
        var affected = changed.Append("alrivan-release.json").Concat(removed).ToArray();
        // Pre-flight over every release path, the manifest and removed paths. A folder at a file's
        // place or a file at a parent folder's place throws. An existing file is opened with
        // FileShare.None and closed again, so a file held open elsewhere fails here rather than
        // halfway through the moves.
        foreach (var path in release.Files.Select(f => f.Path).Append("alrivan-release.json").Concat(removed))
        {
            var target = Paths.Under(root, path);
            if (Directory.Exists(target)) throw new IOException("Ein Ordner blockiert eine Programmdatei: " + path);
            if (File.Exists(target)) using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            for (var parent = Path.GetDirectoryName(target); parent != root && parent is not null; parent = Path.GetDirectoryName(parent))
                if (File.Exists(parent)) throw new IOException("Datei blockiert den Zielordner.");
        }
        Directory.CreateDirectory(backup);
        // Putting the signed manifest bytes into the payload lets the manifest move into the root
        // like any other affected file.
        File.WriteAllBytes(Path.Combine(payload, "alrivan-release.json"), releaseBytes);
        // The journal and active.json are written before the first move, so an interrupted run is
        // seen by EnsureNoActiveOperation and can be undone from the journal.
        var journal = new InstallJournal("installing", [], PreviousId(root), job.InstalledBuildUtc, release.BuildUtc);
        Paths.WriteJson(Path.Combine(jobDirectory, "journal.json"), journal);
        Paths.WriteJson(Path.Combine(root, ".updates", "active.json"), Path.GetFileName(jobDirectory));
        try
        {
            foreach (var path in affected)
            {
                progress?.Invoke("Programmdateien aktualisieren: " + path);
                var old = Paths.Under(root, path);
                var saved = Paths.Under(backup, path);
                var oldExists = File.Exists(old);
                // The entry, with the old file's length and hash, is saved before the file moves.
                // If the process stops between the two, Rollback finds an entry without a backup
                // and checks the untouched root file instead.
                journal.Entries.Add(new(path, oldExists, oldExists ? DescribeSavedFile(old, path) : null));
                Paths.WriteJson(Path.Combine(jobDirectory, "journal.json"), journal);
                Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                if (oldExists) File.Move(old, saved);
                // Removed paths only lose their old file to the backup; every other path gets its
                // payload file moved into place.
                if (!removed.Contains(path, StringComparer.OrdinalIgnoreCase)) File.Move(Paths.Under(payload, path), old);
                afterWrite?.Invoke(journal.Entries.Count);
            }
            // If the process stops after this write but before active.json is deleted, the journal
            // reads installed while active.json still names this job, and Rollback then undoes
            // every entry from its hashed backups.
            Paths.WriteJson(Path.Combine(jobDirectory, "journal.json"), journal with { State = "installed" });
            Paths.WriteJson(Path.Combine(root, ".updates", "previous.json"), Path.GetFileName(jobDirectory));
            File.Delete(Path.Combine(root, ".updates", "active.json"));
        }
        catch
        {
            // The original exception is rethrown after Rollback has undone the entries recorded so
            // far.
            Rollback(jobDirectory);
            throw;
        }
        // Leftover payload copies of unchanged files are deleted best effort; IO and access errors
        // are ignored because the installation is already complete.
        foreach (var file in release.Files.Where(f => !changed.Contains(f.Path)))
            try { File.Delete(Paths.Under(payload, file.Path)); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Undoes the transaction in the job's journal, for Apply and RestorePrevious alike, and also
    /// finishes an interrupted one. Backups and destinations are all checked before active.json is
    /// written or any file is touched. Entries are then undone in reverse, previous.json is reset,
    /// and the journal is marked rolled-back before active.json is deleted.
    /// </summary>
    public static void Rollback(string jobDirectory)
    {
        var root = RootForJob(jobDirectory);
        var path = Path.Combine(jobDirectory, "journal.json");
        var journal = Read<InstallJournal>(path);
        ValidateJournal(journal);
        var activePath = Path.Combine(root, ".updates", "active.json");
        if (File.Exists(activePath) && Read<string>(activePath) != Path.GetFileName(jobDirectory))
            throw new IOException("Ein anderer Updateauftrag muss zuerst wiederhergestellt werden.");
        // A rolled-back journal with active.json still present means the last run stopped between
        // its final steps, so only the pointer and active.json are finished.
        if (journal.State == "rolled-back")
        {
            if (File.Exists(activePath)) { RestorePreviousPointer(root, journal); File.Delete(activePath); }
            return;
        }
        foreach (var entry in journal.Entries)
        {
            var saved = Paths.Under(Path.Combine(jobDirectory, "backup"), entry.Path);
            // A backup copy is verified whenever it exists, and it must exist once the journal
            // says installed. An old file with no backup in an installing journal was never moved,
            // so the file still in the root is checked against the recorded hash.
            if (entry.Existed && (File.Exists(saved) || journal.State == "installed"))
                VerifySavedFile(saved, entry);
            else if (entry.Existed && entry.SavedFile is not null) VerifySavedFile(Paths.Under(root, entry.Path), entry);
            CheckDestination(root, entry.Path);
        }
        // Writing active.json here means a crash during the restore still blocks new operations
        // and points back to this job.
        Paths.WriteJson(Path.Combine(root, ".updates", "active.json"), Path.GetFileName(jobDirectory));
        // Reverse order undoes the latest move first; for an Apply journal, removed files and the
        // manifest are put back before the changed files.
        foreach (var entry in journal.Entries.AsEnumerable().Reverse())
        {
            // The manifest name is exempt from Paths.ValidatePackagePath, as in ValidateJournal.
            if (entry.Path != "alrivan-release.json") Paths.ValidatePackagePath(entry.Path);
            var saved = Paths.Under(Path.Combine(jobDirectory, "backup"), entry.Path);
            var target = Paths.Under(root, entry.Path);
            // A backup always replaces what now sits at the target. Without a backup, a file that
            // did not exist before the transaction is deleted, and a file that existed but was
            // never moved is left alone.
            if (File.Exists(saved))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                ReplaceFromBackup(saved, target, jobDirectory);
            }
            else if (!entry.Existed && File.Exists(target))
                File.Delete(target);
        }
        RestorePreviousPointer(root, journal);
        Paths.WriteJson(path, journal with { State = "rolled-back" });
        File.Delete(Path.Combine(root, ".updates", "active.json"));
        // Backup cleanup errors are ignored, since the journal already records the rollback as
        // complete.
        try { DeleteDataDirectory(jobDirectory, "backup"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the job whose backup can bring back the earlier version, or null if an operation is
    /// active or no job is known. It falls back to AdoptLegacyPrevious and saves journals whose
    /// dates UpgradeLegacyJournal filled in. It throws if the journal is not an installed update or
    /// a backup file is missing; hashes are checked only by VerifyPrevious.
    /// </summary>
    public static PreviousInstallation? GetPrevious(string root, string? publicKey = null)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Paths.NoLinks(root);
        if (File.Exists(Path.Combine(root, ".updates", "active.json"))) return null;
        var jobId = PreviousId(root) ?? AdoptLegacyPrevious(root, publicKey);
        if (jobId is null) return null;
        var job = JobPath(root, jobId);
        var journal = Read<InstallJournal>(Path.Combine(job, "journal.json"));
        // A default InstalledBuildUtc marks a journal without build dates; restore journals are
        // excluded since they are rejected below anyway.
        if (journal.State == "installed" && journal.InstalledBuildUtc == default && !journal.IsRestore)
        {
            journal = UpgradeLegacyJournal(root, job, journal, publicKey);
            Paths.WriteJson(Path.Combine(job, "journal.json"), journal);
        }
        ValidateJournal(journal);
        if (journal.State != "installed" || journal.IsRestore)
            throw new InvalidDataException("Die Sicherung der Vorgängerversion ist nicht verfügbar.");
        foreach (var entry in journal.Entries.Where(e => e.Existed))
            if (!File.Exists(Paths.Under(Path.Combine(job, "backup"), entry.Path)))
                throw new InvalidDataException("Sicherungsdatei fehlt: " + entry.Path);
        return new(jobId, journal.PreviousBuildUtc, journal.Entries.Count(e => e.Existed));
    }

    /// <summary>
    /// Confirms the previous job is still the one the caller chose, then re-hashes every saved
    /// backup file. The token is checked between files, so a long verification can be cancelled.
    /// </summary>
    public static void VerifyPrevious(string root, string expectedId,
        CancellationToken token = default)
    {
        var current = GetPrevious(root);
        if (current?.JobId != expectedId)
            throw new IOException("Die verfügbare Vorgängerversion hat sich geändert. Bitte die Updatefunktion erneut öffnen.");
        // GetPrevious returns only a summary, so the journal is read again for its entries.
        var job = JobPath(root, expectedId);
        var journal = Read<InstallJournal>(Path.Combine(job, "journal.json"));
        foreach (var entry in journal.Entries.Where(e => e.Existed))
        {
            token.ThrowIfCancellationRequested();
            VerifySavedFile(Paths.Under(Path.Combine(job, "backup"), entry.Path), entry);
        }
    }

    /// <summary>
    /// Reinstalls the version saved by the last update, keeping the current files as this job's backup.
    /// </summary>
    public static void RestorePrevious(string jobDirectory, Action<string>? progress = null, Action<int>? afterWrite = null)
    {
        // Mirrors Apply: checks come first, then the journal and active.json, then a journal write
        // and move per entry, with Rollback on failure.
        var root = RootForJob(jobDirectory);
        EnsureNoActiveOperation(root);
        var job = Read<UpdateJob>(Path.Combine(jobDirectory, "job.json"));
        var restoreJobId = job.RestoreJobId ?? throw new InvalidDataException("Wiederherstellungsauftrag fehlt.");
        VerifyPrevious(root, restoreJobId);
        var previousJob = JobPath(root, restoreJobId);
        if (previousJob.Equals(Path.GetFullPath(jobDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ungültiger Wiederherstellungsauftrag.");
        var previous = Read<InstallJournal>(Path.Combine(previousJob, "journal.json"));
        // The installed build must still be the one the previous job installed; otherwise its
        // saved files no longer belong to the current installation.
        if (job.InstalledBuildUtc != previous.InstalledBuildUtc)
            throw new IOException("Die installierte Version stimmt nicht mehr mit der Sicherung überein.");
        var journalPath = Path.Combine(jobDirectory, "journal.json");
        if (File.Exists(journalPath)) throw new IOException("Dieser Auftrag wurde schon begonnen. Zuerst wiederherstellen.");
        foreach (var entry in previous.Entries) CheckDestination(root, entry.Path);
        // PreviousJobId is set to the restored job, so if this restore fails, Rollback points
        // previous.json back at it. IsRestore keeps this journal from being offered as a previous
        // version.
        var journal = new InstallJournal("installing", [], restoreJobId,
            previous.InstalledBuildUtc, previous.PreviousBuildUtc, true);
        Paths.WriteJson(journalPath, journal);
        Paths.WriteJson(Path.Combine(root, ".updates", "active.json"), Path.GetFileName(jobDirectory));
        try
        {
            // Each current file is recorded and moved into this job's backup before the old one
            // returns, so this job's Rollback can restore the current state. An entry that did not
            // exist before the earlier update is only moved out, which removes files that update
            // added.
            foreach (var entry in previous.Entries.AsEnumerable().Reverse())
            {
                progress?.Invoke("Vorgängerversion wiederherstellen: " + entry.Path);
                var target = Paths.Under(root, entry.Path);
                var current = Paths.Under(Path.Combine(jobDirectory, "backup"), entry.Path);
                var currentExisted = File.Exists(target);
                journal.Entries.Add(new(entry.Path, currentExisted, currentExisted ? DescribeSavedFile(target, entry.Path) : null));
                Paths.WriteJson(journalPath, journal);
                Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                if (currentExisted) File.Move(target, current);
                if (entry.Existed)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The earlier backup is copied, not moved, so the previous job's backup stays
                    // complete if this restore is rolled back.
                    ReplaceFromBackup(Paths.Under(Path.Combine(previousJob, "backup"), entry.Path), target, jobDirectory);
                }
                afterWrite?.Invoke(journal.Entries.Count);
            }
            Paths.WriteJson(journalPath, journal with { State = "installed" });
            // After a successful restore no previous version is offered any more.
            File.Delete(Path.Combine(root, ".updates", "previous.json"));
            File.Delete(Path.Combine(root, ".updates", "active.json"));
        }
        catch
        {
            Rollback(jobDirectory);
            throw;
        }
    }

    /// <summary>Deletes only the internal update data directory chosen by the app, never the installation root.</summary>
    private static void DeleteDataDirectory(string job, string name)
    {
        // Validating the job layout first limits deletion to folders inside a job directory.
        // CheckTree then passes every nested entry to Paths.NoLinks before the recursive delete.
        RootForJob(job);
        var path = Paths.Under(job, name);
        if (!Directory.Exists(path)) return;
        CheckTree(path);
        Directory.Delete(path, true);
    }

    /// <summary>
    /// Recursion descends only into entries that are directories, each passed to Paths.NoLinks
    /// first.
    /// </summary>
    private static void CheckTree(string path)
    {
        Paths.NoLinks(path);
        foreach (var child in Directory.EnumerateFileSystemEntries(path))
        {
            Paths.NoLinks(child);
            if (Directory.Exists(child)) CheckTree(child);
        }
    }

    /// <summary>
    /// Only an id in GUID "N" format, hex digits only, is combined into root/.updates/&lt;id&gt;;
    /// anything else throws first.
    /// </summary>
    private static string JobPath(string root, string id)
    {
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidDataException("Ungültige Sicherungskennung.");
        var path = Path.Combine(root, ".updates", id);
        RootForJob(path);
        return path;
    }

    /// <summary>
    /// Returns null when previous.json is absent; an id read from it goes through JobPath, so a
    /// malformed value throws.
    /// </summary>
    private static string? PreviousId(string root)
    {
        var file = Path.Combine(root, ".updates", "previous.json");
        Paths.NoLinks(file);
        if (!File.Exists(file)) return null;
        var id = Read<string>(file);
        JobPath(root, id);
        return id;
    }

    /// <summary>Adopts an older installed job whose saved manifest matches the active one as the missing previous job.</summary>
    private static string? AdoptLegacyPrevious(string root, string? publicKey)
    {
        var updates = Path.Combine(root, ".updates");
        var releasePath = Path.Combine(root, "alrivan-release.json");
        if (!Directory.Exists(updates) || !File.Exists(releasePath)) return null;
        Paths.NoLinks(releasePath);
        var releaseBytes = File.ReadAllBytes(releasePath);
        // install.lock is held with FileShare.None until the method returns, so a concurrent
        // caller fails to open it and cannot adopt a job in parallel.
        using var lockFile = new FileStream(Path.Combine(updates, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Another process might just have adopted the same legacy backup.
        var existing = PreviousId(root);
        if (existing is not null) return existing;
        EnsureNoActiveOperation(root);
        // The first folder whose journal is an installed, non-restore update without build dates
        // and whose release.json is byte-identical to the root manifest is adopted. Enumeration
        // order is not defined. Folders that don't match are skipped, but a matching one with a
        // missing backup file throws.
        foreach (var dir in Directory.EnumerateDirectories(updates))
        {
            if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out _)) continue;
            RootForJob(dir);
            var journalPath = Path.Combine(dir, "journal.json");
            var manifestPath = Path.Combine(dir, "release.json");
            if (!File.Exists(journalPath) || !File.Exists(manifestPath)) continue;
            Paths.NoLinks(journalPath);
            Paths.NoLinks(manifestPath);
            var journal = Read<InstallJournal>(journalPath);
            if (journal.State == "installed" && !journal.IsRestore && journal.InstalledBuildUtc == default &&
                File.ReadAllBytes(manifestPath).AsSpan().SequenceEqual(releaseBytes))
            {
                var upgraded = UpgradeLegacyJournal(root, dir, journal, publicKey);
                foreach (var entry in journal.Entries.Where(e => e.Existed))
                    if (!File.Exists(Paths.Under(Path.Combine(dir, "backup"), entry.Path)))
                        throw new InvalidDataException("Sicherungsdatei fehlt: " + entry.Path);
                var id = Path.GetFileName(dir);
                // previous.json is written before the upgraded journal; if the process stops in
                // between, GetPrevious finds the undated journal and upgrades it itself.
                Paths.WriteJson(Path.Combine(updates, "previous.json"), id);
                Paths.WriteJson(journalPath, upgraded);
                Complete(dir);
                return id;
            }
        }
        return null;
    }

    /// <summary>Fills in the build dates of an older journal from its job file and the active manifest.</summary>
    private static InstallJournal UpgradeLegacyJournal(string root, string job, InstallJournal journal, string? publicKey)
    {
        // The job's release.json must equal the signature-checked root manifest byte for byte, so
        // the dates come only from the version this job installed. The job file's build must be
        // set and strictly older; e.g. a date equal to the manifest's BuildUtc throws.
        ValidateJournal(journal);
        var activePath = Path.Combine(root, "alrivan-release.json");
        Paths.NoLinks(activePath);
        var backupPath = Path.Combine(job, "release.json");
        Paths.NoLinks(backupPath);
        var activeBytes = File.ReadAllBytes(activePath);
        var active = ReleaseTrust.Verify(activeBytes, publicKey);
        if (!File.ReadAllBytes(backupPath).AsSpan().SequenceEqual(activeBytes))
            throw new InvalidDataException("Sicherung gehört nicht zur installierten Version.");
        var jobPath = Path.Combine(job, "job.json");
        Paths.NoLinks(jobPath);
        var oldJob = Read<UpdateJob>(jobPath);
        if (oldJob.InstalledBuildUtc == default || oldJob.InstalledBuildUtc >= active.BuildUtc)
            throw new InvalidDataException("Ungültiges Build-Datum der Vorgängerversion.");
        return journal with { PreviousBuildUtc = oldJob.InstalledBuildUtc, InstalledBuildUtc = active.BuildUtc };
    }

    private static void EnsureNoActiveOperation(string root)
    {
        // Any new transaction is refused while active.json from an interrupted one remains;
        // Rollback is what clears it.
        if (File.Exists(Path.Combine(root, ".updates", "active.json")))
            throw new IOException("Ein Update oder eine Wiederherstellung wurde unterbrochen. Zuerst die Wiederherstellung abschließen.");
    }

    /// <summary>
    /// Points previous.json at the journal's PreviousJobId while that job folder still exists,
    /// otherwise deletes it, so the pointer returns to its state before the transaction.
    /// </summary>
    private static void RestorePreviousPointer(string root, InstallJournal journal)
    {
        var previousPath = Path.Combine(root, ".updates", "previous.json");
        var id = journal.PreviousJobId;
        if (id is not null && Directory.Exists(JobPath(root, id))) Paths.WriteJson(previousPath, id);
        else File.Delete(previousPath);
    }

    /// <summary>
    /// Rejects a missing entry list, more than 40,001 entries, an unknown state, or duplicate paths
    /// (case-insensitive). It also rejects a SavedFile that names another path or sits on an entry
    /// marked as not existing.
    /// </summary>
    private static void ValidateJournal(InstallJournal journal)
    {
        if (journal.Entries is null || journal.Entries.Count > 40_001 ||
            journal.State is not ("installing" or "installed" or "rolled-back"))
            throw new InvalidDataException("Ungültiges Wiederherstellungsprotokoll.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in journal.Entries)
        {
            if (entry.Path != "alrivan-release.json") Paths.ValidatePackagePath(entry.Path);
            if (!paths.Add(entry.Path) || entry.SavedFile is { } saved && (saved.Path != entry.Path || !entry.Existed))
                throw new InvalidDataException("Ungültige Sicherungsdateiliste.");
        }
    }

    /// <summary>
    /// Describes the file by its relative path, byte length and SHA-256 as uppercase hex, in the
    /// ReleaseFile form that ReleaseTrust.Matches compares against later.
    /// </summary>
    private static ReleaseFile DescribeSavedFile(string path, string relative)
    {
        using var stream = File.OpenRead(path);
        return new(relative, stream.Length, Convert.ToHexString(SHA256.HashData(stream)));
    }

    private static void VerifySavedFile(string path, JournalEntry entry)
    {
        // An entry without SavedFile is only checked for existence; with one, the file must also
        // pass ReleaseTrust.Matches.
        if (!File.Exists(path) || entry.SavedFile is { } saved && !ReleaseTrust.Matches(path, saved))
            throw new InvalidDataException("Sicherungsdatei fehlt oder ist beschädigt: " + entry.Path);
    }

    /// <summary>
    /// Same probe as Apply's pre-flight, per entry: a folder at the file's place, a file held open
    /// elsewhere (via the FileShare.None open), or a file where a parent folder is needed all throw
    /// before any move.
    /// </summary>
    private static void CheckDestination(string root, string relative)
    {
        var target = Paths.Under(root, relative);
        if (Directory.Exists(target)) throw new IOException("Ein Ordner blockiert eine Programmdatei: " + relative);
        if (File.Exists(target)) using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        for (var parent = Path.GetDirectoryName(target); parent != root && parent is not null; parent = Path.GetDirectoryName(parent))
            if (File.Exists(parent)) throw new IOException("Datei blockiert den Zielordner: " + relative);
    }

    /// <summary>Avoid deleting the unchanged installation if the final rename fails after the backup was removed.</summary>
    private static void ReplaceFromBackup(string saved, string target, string jobDirectory)
    {
        // The backup is copied to restore.tmp in the job directory and then moved over the target,
        // so the backup itself never moves and stays usable if that last move fails. A leftover
        // restore.tmp is overwritten the next time.
        var temp = Path.Combine(jobDirectory, "restore.tmp");
        Paths.NoLinks(temp);
        File.Copy(saved, temp, overwrite: true);
        File.Move(temp, target, overwrite: true);
    }
}
