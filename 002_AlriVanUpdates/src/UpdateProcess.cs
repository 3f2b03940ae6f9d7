/*
 * Performs an update from the job's runner folder. It first checks that it was started from that
 * folder. In recover mode it waits for AlriVan.exe to be free and rolls back. Otherwise it
 * confirms the recorded parent process, waits for it to exit, and needs an "approved" marker with
 * no "cancel" marker before applying or restoring files. Every file change happens under an
 * exclusive lock file. AlriVan is then restarted; if that start fails outside recover mode, the
 * change is rolled back. The job is completed, and the downloaded zip is deleted on a best-effort
 * basis.
 */
using System.Diagnostics;

namespace AlriVan.Updates;

public static class UpdateProcess {
    public static async Task<bool> RunAsync(string jobDirectory, bool recover, string runnerDirectory, IProgress<string>? progress = null, string? publicKey = null) {
        var root = Installation.RootForJob(jobDirectory);
        // The runner path is normalized before the check, but jobDirectory is compared as given,
        // case-insensitively.
        if (!Path.TrimEndingDirectorySeparator(Path.GetFullPath(runnerDirectory)).Equals(Path.Combine(jobDirectory, "runner"), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("Updater wurde nicht aus dem vorbereiteten Arbeitsordner gestartet.");
        }

        if (recover) {
            progress?.Report("Vorherige Programmdateien wiederherstellen …");
            await WaitForStudioClosedAsync(root, progress);
            using var exclusive = Lock(root);
            await Task.Run(() => Installation.Rollback(jobDirectory));
        } else {
            var job = Installation.Read<UpdateJob>(Path.Combine(jobDirectory, "job.json"));
            using var parent = Process.GetProcessById(job.ParentPid);
            // Comparing start ticks as well as the executable path rejects an unrelated process
            // that reuses the recorded PID.
            if (parent.StartTime.ToUniversalTime().Ticks != job.ParentStartTicks ||
                !string.Equals(parent.MainModule?.FileName, Path.Combine(root, "AlriVan.exe"), StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Die gestartete Studio-Instanz stimmt nicht mit dem Updateauftrag überein.");
            }

            File.WriteAllText(Path.Combine(jobDirectory, "ready"), "ready");
            progress?.Report("Warte auf das reguläre Schließen von AlriVan …");
            var deadline = Stopwatch.StartNew();
            // Polls every 200 ms; a "cancel" marker ends the wait with false, and after five
            // minutes it throws before any file is touched.
            while (!parent.HasExited) {
                if (File.Exists(Path.Combine(jobDirectory, "cancel"))) {
                    return false;
                }

                if (deadline.Elapsed > TimeSpan.FromMinutes(5)) {
                    throw new IOException("Studio wurde nicht geschlossen. Es wurden keine Programmdateien geändert.");
                }

                await Task.Delay(200);
            }

            if (File.Exists(Path.Combine(jobDirectory, "cancel")) || !File.Exists(Path.Combine(jobDirectory, "approved"))) {
                return false;
            }

            // This lock lives until the end of the else block, so it is released before AlriVan is
            // started and taken again for Complete.
            using var exclusive = Lock(root);
            // The delegate rechecks the markers on each poll, so a cancellation or withdrawn
            // approval during this wait still aborts.
            if (!await WaitForStudioClosedAsync(
                    root,
                    progress,
                    () => File.Exists(Path.Combine(jobDirectory, "cancel")) || !File.Exists(Path.Combine(jobDirectory, "approved")))) {
                return false;
            }

            if (job.RestoreJobId is not null) {
                await Task.Run(() => Installation.RestorePrevious(jobDirectory, text => progress?.Report(text)));
            } else {
                // Only the apply path receives publicKey.
                await Task.Run(() => Installation.Apply(jobDirectory, text => progress?.Report(text), publicKey));
            }
        }

        progress?.Report("Update abgeschlossen. AlriVan wird gestartet …");
        try {
            Process.Start(new ProcessStartInfo(Path.Combine(root, "AlriVan.exe")) {
                WorkingDirectory = root,
                UseShellExecute = false,
            });
        } catch {
            // Recover mode already rolled back, so no second rollback happens; the start failure
            // is rethrown unchanged.
            if (!recover) {
                using var exclusive = Lock(root);
                await Task.Run(() => Installation.Rollback(jobDirectory));
            }
            throw;
        }

        using (var exclusive = Lock(root)) {
            await Task.Run(() => Installation.Complete(jobDirectory, text => progress?.Report(text)));
        }

        try {
            // Deletion is best-effort; an IOException is swallowed and the update still counts as
            // successful.
            File.Delete(Path.Combine(jobDirectory, "update.zip"));
        } catch (IOException) {
        }

        return true;
    }

    private static FileStream Lock(string root) =>
        new(Path.Combine(root, ".updates", "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    internal static async Task<bool> WaitForStudioClosedAsync(
        string root,
        IProgress<string>? progress = null,
        Func<bool>? cancelled = null,
        TimeSpan? timeout = null) {
        var limit = timeout ?? TimeSpan.FromSeconds(60);
        var elapsed = Stopwatch.StartNew();
        var reported = false;
        while (true) {
            if (cancelled?.Invoke() == true) {
                return false;
            }

            try {
                EnsureStudioClosed(root);
                return true;
            } catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33) {
                // The timeout is checked only after a failed probe, so at least one attempt is
                // always made. With the default 60 s, a file that stays busy throws after about
                // 300 polls.
                if (elapsed.Elapsed >= limit) {
                    throw new IOException(
                        "AlriVan.exe wird weiterhin von einem anderen Prozess verwendet. " +
                        "Bitte weitere AlriVan-Fenster schließen und im Task-Manager prüfen, ob AlriVan noch läuft. " +
                        "Danach das Update erneut starten. Dieser Versuch hat keine Programmdateien geändert.\n\n" +
                        "Belegte Datei: " + Path.Combine(root, "AlriVan.exe"),
                        error);
                }

                // The hint is reported once per wait rather than on every poll.
                if (!reported) {
                    progress?.Report("AlriVan.exe wird noch verwendet. Bitte weitere AlriVan-Fenster schließen. Warte auf die Dateifreigabe …");
                    reported = true;
                }
            }

            await Task.Delay(200).ConfigureAwait(false);
        }
    }

    private static void EnsureStudioClosed(string root) {
        var executable = Path.Combine(root, "AlriVan.exe");
        // A missing executable counts as closed.
        if (File.Exists(executable)) {
            // An exclusive read-write open fails while any process holds the file; the probe
            // stream is released immediately.
            using var probe = new FileStream(executable, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
    }
}
