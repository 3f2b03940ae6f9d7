/*
 * Tests how UpdateClient prepares an update job directory from a signed release manifest against a
 * fake package server. Setup writes an installed tree and builds a next release with a new
 * executable and a copy of an installed file. It signs the manifest and returns the job path, the
 * envelope, the zipped package and a PEM public key. Each test runs PrepareAsync, or AnalyzeAsync
 * followed by PrepareAsync, and checks reuse counts, bytes fetched, If-Match headers and the
 * resulting payload tree.
 */
using System.Security.Cryptography;
using AlriVan.Updates;

namespace AlriVan.Tests;

// U3: a job is prepared from unchanged local files, local copies and ranged or full downloads.
public class PrepareTests
{
    /// <summary>
    /// The 1.5 MB shared asset is most of the package, so a prepare that reuses it must fetch well
    /// under a quarter of the package; the job directory lies under .updates in the installed root.
    /// </summary>
    private static (string Job, byte[] Envelope, byte[] Package, ReleaseManifest Manifest, string PublicKey) Setup()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var big = RandomNumberGenerator.GetBytes(1_500_000);
        var installed = TestPackages.Files("A", ("Assets/big.bin", big));
        var next = TestPackages.Files("A", ("Assets/big.bin", big), ("Assets/copy.bin", installed["AlriVan.dll"]));
        next["AlriVan.exe"] = RandomNumberGenerator.GetBytes(150_000);
        var manifest = TestPackages.Manifest(next, TestPackages.BuildB);
        var envelope = ReleaseTrust.Sign(manifest, key);
        var root = TestPackages.NewDirectory();
        TestPackages.WriteTree(root, installed);
        var job = Path.Combine(root, ".updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        return (job, envelope, TestPackages.Zip(next, envelope), manifest, key.ExportSubjectPublicKeyInfoPem());
    }

    private static void AssertPayload(string job, ReleaseManifest manifest)
    {
        var payload = Path.Combine(job, "payload");
        // The payload holds one file per manifest entry plus one extra file, and each listed file
        // must match its manifest entry.
        Assert.Equal(manifest.Files.Length + 1, Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories).Count());
        Assert.All(manifest.Files, file => Assert.True(ReleaseTrust.Matches(Paths.Under(payload, file.Path), file)));
    }

    [Fact]
    public async Task Ranged_prepare_fetches_only_the_changed_entry()
    {
        var (job, envelope, package, manifest, publicKey) = Setup();
        var server = new PackageServer(envelope, package);
        using var client = new UpdateClient(server);

        var prepared = await client.PrepareAsync(job, envelope, null, CancellationToken.None, publicKey);

        // Seven files are reused from the installed tree or local copies, and only one file is
        // downloaded by range.
        Assert.Equal((7, 1, false), (prepared.ReusedFiles, prepared.DownloadedFiles, prepared.FullDownload));
        Assert.Equal(server.SentBytes, prepared.DownloadedBytes);
        Assert.True(prepared.DownloadedBytes < package.Length / 4, $"{prepared.DownloadedBytes} of {package.Length}");
        // Every request after the first carries If-Match on the package ETag, so ranges cannot
        // come from a different package.
        Assert.All(server.Requests.Skip(1), request => Assert.Equal("\"pkg-1\"", request.Headers.IfMatch.Single().Tag));
        AssertPayload(job, manifest);
    }

    [Fact]
    public async Task Server_without_ranges_gives_one_verified_full_download()
    {
        var (job, envelope, package, manifest, publicKey) = Setup();
        var server = new PackageServer(envelope, package) { Ranges = false };
        using var client = new UpdateClient(server);

        var prepared = await client.PrepareAsync(job, envelope, null, CancellationToken.None, publicKey);

        // Without range support the whole package is fetched once, and that request is still bound
        // to the ETag by If-Match.
        Assert.True(prepared.FullDownload);
        Assert.Equal(package.Length, prepared.DownloadedBytes);
        Assert.Equal("\"pkg-1\"", server.Requests.Last().Headers.IfMatch.Single().Tag);
        AssertPayload(job, manifest);
    }

    [Fact]
    public async Task A_package_changed_after_the_check_stops_the_ranged_prepare()
    {
        var (job, envelope, package, _, publicKey) = Setup();
        var server = new PackageServer(envelope, package);
        using var client = new UpdateClient(server);
        // The plan records the package ETag; changing it before PrepareAsync makes the prepare
        // stop with an IOException whose German message says the package changed.
        var plan = await client.AnalyzeAsync(job, envelope, null, CancellationToken.None, publicKey);
        server.ETag = "\"pkg-2\"";

        var error = await Assert.ThrowsAsync<IOException>(() => client.PrepareAsync(plan, null, CancellationToken.None));
        Assert.Contains("geändert", error.Message);
    }
}
