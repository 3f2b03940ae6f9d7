using System.Diagnostics;
using System.Security.Cryptography;
using AlriVan.Updates;

namespace AlriVan.Tests;

// U6 install transaction, U7 previous version, U8 the updater run.
public class InstallationTests
{
    /// <summary>
    /// One P-256 key per test run signs every manifest. PublicKey is passed to each verify call so
    /// that call accepts this key.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Build B ships this script as AlriVan.exe. Once it runs, the tests wait for a "started" file
    /// in the install root.
    /// </summary>
    private static readonly byte[] Script = "#!/bin/sh\necho started > started\n"u8.ToArray();

    /// <summary>
    /// Assets/old.bin exists only in A, and Assets/same.bin is identical in A and B.
    /// </summary>
    private static Dictionary<string, byte[]> BuildA(byte[]? exe = null)
    {
        var files = TestPackages.Files("A", ("Assets/old.bin", [1, 2]), ("Assets/same.bin", [3]));
        if (exe is not null) files["AlriVan.exe"] = exe;
        return files;
    }

    /// <summary>
    /// Compared with A, B drops old.bin and adds new.bin, the script executable and a dll.
    /// </summary>
    private static Dictionary<string, byte[]> BuildB()
    {
        var files = TestPackages.Files("A", ("Assets/same.bin", [3]), ("Assets/new.bin", [4]));
        files["AlriVan.exe"] = Script;
        files["AlriVan.dll"] = [5, 6, 7];
        return files;
    }

    private static string Installed(Dictionary<string, byte[]> files)
    {
        var root = TestPackages.NewDirectory();
        TestPackages.WriteTree(root, files);
        File.WriteAllBytes(Path.Combine(root, ReleaseTrust.ManifestName), ReleaseTrust.Sign(TestPackages.Manifest(files, TestPackages.BuildA), Key));
        return root;
    }

    private static string Job(string root, Dictionary<string, byte[]>? files, UpdateJob job)
    {
        var directory = Path.Combine(root, ".updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        if (files is not null)
        {
            var envelope = ReleaseTrust.Sign(TestPackages.Manifest(files, TestPackages.BuildB), Key);
            File.WriteAllBytes(Path.Combine(directory, "update.zip"), TestPackages.Zip(files, envelope));
            PackageArchive.ExtractVerified(Path.Combine(directory, "update.zip"), Path.Combine(directory, "payload"), envelope, CancellationToken.None, PublicKey);
            File.WriteAllBytes(Path.Combine(directory, "release.json"), envelope);
        }
        Paths.WriteJson(Path.Combine(directory, "job.json"), job);
        return directory;
    }

    private static void AssertTree(string root, Dictionary<string, byte[]> files)
    {
        Assert.All(files, file => Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(root, file.Key))));
        // The +1 is the signed manifest. Files under .updates are not part of the installed tree.
        Assert.Equal(files.Count + 1, Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Count(f => !f.Contains(".updates")));
    }

    private static string State(string job) => Installation.Read<InstallJournal>(Path.Combine(job, "journal.json")).State;

    [Fact]
    public void Apply_installs_the_newer_build_and_restore_brings_the_old_one_back()
    {
        var root = Installed(BuildA());
        var job = Job(root, BuildB(), new(0, 0, InstalledBuildUtc: TestPackages.BuildA));
        Installation.Apply(job, null, PublicKey);

        AssertTree(root, BuildB());
        Assert.Equal("installed", State(job));
        // previous.json holds the job id whose backup can be restored.
        Assert.Equal(Path.GetFileName(job), Installation.Read<string>(Path.Combine(root, ".updates", "previous.json")));
        Assert.False(File.Exists(Path.Combine(root, ".updates", "active.json")));
        Assert.Equal(TestPackages.BuildB, ReleaseTrust.Verify(File.ReadAllBytes(Path.Combine(root, ReleaseTrust.ManifestName)), PublicKey).BuildUtc);

        // U7: AlriVan.exe, AlriVan.dll, the manifest and Assets/old.bin were saved.
        Assert.Equal(new PreviousInstallation(Path.GetFileName(job), TestPackages.BuildA, 4), Installation.GetPrevious(root, PublicKey));
        Installation.VerifyPrevious(root, Path.GetFileName(job));
        var restore = Job(root, null, new(0, 0, Path.GetFileName(job), TestPackages.BuildB));
        Installation.RestorePrevious(restore);
        AssertTree(root, BuildA());
        Assert.False(File.Exists(Path.Combine(root, ".updates", "previous.json")));
        Assert.Null(Installation.GetPrevious(root, PublicKey));
    }

    [Fact]
    public void A_changed_backup_is_not_offered_for_restore()
    {
        var root = Installed(BuildA());
        var job = Job(root, BuildB(), new(0, 0, InstalledBuildUtc: TestPackages.BuildA));
        Installation.Apply(job, null, PublicKey);
        File.WriteAllBytes(Path.Combine(job, "backup", "Assets", "old.bin"), [9, 9]);
        Assert.Throws<InvalidDataException>(() => Installation.VerifyPrevious(root, Path.GetFileName(job)));
        var restore = Job(root, null, new(0, 0, Path.GetFileName(job), TestPackages.BuildB));
        Assert.Throws<InvalidDataException>(() => Installation.RestorePrevious(restore));
        AssertTree(root, BuildB());
    }

    [Fact]
    public void Apply_refuses_builds_that_are_not_newer_and_rolls_back_a_failure()
    {
        var root = Installed(BuildA());
        var same = Job(root, BuildB(), new(0, 0, InstalledBuildUtc: TestPackages.BuildB));
        Assert.Throws<InvalidDataException>(() => Installation.Apply(same, null, PublicKey));
        File.WriteAllBytes(Path.Combine(root, ReleaseTrust.ManifestName), ReleaseTrust.Sign(TestPackages.Manifest(BuildA(), TestPackages.BuildB), Key));
        var older = Job(root, BuildB(), new(0, 0, InstalledBuildUtc: TestPackages.BuildA));
        Assert.Throws<InvalidDataException>(() => Installation.Apply(older, null, PublicKey));
        Assert.False(File.Exists(Path.Combine(older, "journal.json")));

        root = Installed(BuildA());
        var job = Job(root, BuildB(), new(0, 0, InstalledBuildUtc: TestPackages.BuildA));
        // The callback receives a running count, so the failure is injected at the third step,
        // after some files were already replaced.
        Assert.Throws<IOException>(() => Installation.Apply(job, null, PublicKey, count => { if (count == 3) throw new IOException("Abbruch"); }));
        AssertTree(root, BuildA());
        Assert.Equal("rolled-back", State(job));
        Assert.False(File.Exists(Path.Combine(root, ".updates", "active.json")));
    }

    private static (string Root, string Job, Process Parent) Updater(Dictionary<string, byte[]> installed, Dictionary<string, byte[]> update, bool executable = true)
    {
        var root = Installed(installed);
        // 0b111_101_101 is octal 755: rwx for the owner, r-x for group and others.
        File.SetUnixFileMode(Path.Combine(root, "AlriVan.exe"), (UnixFileMode)0b111_101_101);
        // The installed exe is /bin/sleep, so this parent stays alive for 60 seconds until the
        // test kills it.
        var parent = Process.Start(Path.Combine(root, "AlriVan.exe"), "60");
        // The job names the parent by id and UTC start ticks. Both are needed to identify the same
        // process.
        var job = Job(root, update, new(parent.Id, parent.StartTime.ToUniversalTime().Ticks, null, TestPackages.BuildA));
        // With executable false the new AlriVan.exe keeps no execute bit, so starting the new
        // build fails.
        if (executable) File.SetUnixFileMode(Path.Combine(job, "payload", "AlriVan.exe"), (UnixFileMode)0b111_101_101);
        return (root, job, parent);
    }

    private static async Task<bool> Run(string job, Process parent, string marker, bool recover = false)
    {
        // Run waits for the runner's "ready" file and then writes the marker, "approved" or
        // "cancel". It kills the parent only after that, so the updater sees the marker before the
        // parent ends.
        var run = UpdateProcess.RunAsync(job, recover, Path.Combine(job, "runner"), null, PublicKey);
        while (!File.Exists(Path.Combine(job, "ready")) && !run.IsCompleted) await Task.Delay(50);
        File.WriteAllText(Path.Combine(job, marker), marker);
        parent.Kill();
        return await run;
    }

    private static async Task Started(string root)
    {
        // Polls at most 100 times 50 ms, about 5 seconds.
        for (var wait = 0; wait < 100 && !File.Exists(Path.Combine(root, "started")); wait++) await Task.Delay(50);
    }

    [Fact]
    public async Task The_updater_waits_for_the_parent_then_applies_and_starts_the_new_build()
    {
        // /bin/sleep as the old exe lets the parent process run until it is killed.
        var (root, job, parent) = Updater(BuildA(File.ReadAllBytes("/bin/sleep")), BuildB());
        Assert.True(await Run(job, parent, "approved"));

        await Started(root);
        // The started script adds one file, "started", to the expected tree.
        AssertTree(root, BuildB().Append(new("started", "started\n"u8.ToArray())).ToDictionary());
        Assert.False(Directory.Exists(Path.Combine(job, "payload")));
        Assert.False(File.Exists(Path.Combine(job, "update.zip")));
        Assert.Equal(Path.GetFileName(job), Installation.GetPrevious(root, PublicKey)?.JobId);
    }

    [Fact]
    public async Task Cancel_or_a_new_build_that_cannot_start_leave_the_old_files()
    {
        var (root, job, parent) = Updater(BuildA(File.ReadAllBytes("/bin/sleep")), BuildB());
        Assert.False(await Run(job, parent, "cancel"));
        // A cancelled run writes no journal, so the installed files were never touched.
        Assert.False(File.Exists(Path.Combine(job, "journal.json")));

        var installed = BuildA(File.ReadAllBytes("/bin/sleep"));
        (root, job, parent) = Updater(installed, BuildB(), executable: false);
        await Assert.ThrowsAnyAsync<Exception>(() => Run(job, parent, "approved"));
        AssertTree(root, installed);
        Assert.Equal("rolled-back", State(job));

        // Running the already rolled-back job a second time throws.
        Assert.Throws<IOException>(() => UpdateProcess.RunAsync(job, false, Path.Combine(root, "runner")).GetAwaiter().GetResult());
    }

    [Fact]
    public async Task Recover_mode_rolls_an_interrupted_job_back()
    {
        // The old exe is the script plus a comment line. It can still start, and its bytes differ
        // from build B's exe, so the restore can be checked.
        var installed = BuildA([.. Script, .. "# A\n"u8]);
        var root = Installed(installed);
        File.SetUnixFileMode(Path.Combine(root, "AlriVan.exe"), (UnixFileMode)0b111_101_101);
        var job = Job(root, BuildB(), new(0, 0, InstalledBuildUtc: TestPackages.BuildA));
        // Holding the first replaced file open makes Apply's own rollback fail, as a crash would.
        FileStream? held = null;
        Assert.Throws<IOException>(() => Installation.Apply(job, null, PublicKey, _ =>
        {
            held = new FileStream(Path.Combine(root, "AlriVan.exe"), FileMode.Open, FileAccess.Read, FileShare.None);
            throw new IOException("Abbruch");
        }));
        held!.Dispose();
        // Journal state "installing" and a present active.json are what a crashed Apply leaves
        // behind.
        Assert.Equal("installing", State(job));
        Assert.True(File.Exists(Path.Combine(root, ".updates", "active.json")));

        // Recover mode rolls back, reports true and starts the old build, which writes "started".
        Assert.True(await UpdateProcess.RunAsync(job, true, Path.Combine(job, "runner"), null, PublicKey));
        Assert.Equal("rolled-back", State(job));
        Assert.False(File.Exists(Path.Combine(root, ".updates", "active.json")));
        await Started(root);
        AssertTree(root, installed.Append(new("started", "started\n"u8.ToArray())).ToDictionary());
    }
}
