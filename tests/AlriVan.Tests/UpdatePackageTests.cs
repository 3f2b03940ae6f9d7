/*
 * Tests the update path from feed check to verified extraction. Releases are signed either with
 * the publisher key read from the repository, which CheckAsync accepts without being given a key,
 * or with throwaway P-256 keys passed as PEM. They are served through PackageServer or written to
 * zip files by TestPackages. Package builds a signed release and lets each case alter the zipped
 * files, add raw entries or zip a differently signed envelope, while the manifest keeps the
 * original files. Release validation, path containment, link refusal and JSON writes that leave no
 * temp file are tested directly.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using AlriVan.Updates;

namespace AlriVan.Tests;

// U1 check, U2 full download, U4 verified extraction, U5 release trust and paths.
public class UpdatePackageTests
{
    /// <summary>The stand-in publisher key from stubs/, which matches the embedded public key.</summary>
    internal static ECDsa StandInPublisherKey()
    {
        // Walks up from the test output folder until it finds the solution file, so it needs to
        // run inside the repository tree.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "AlriVan.sln"))) folder = folder.Parent!;
        var key = ECDsa.Create();
        // The key type comes from the PEM file itself.
        key.ImportFromPem(File.ReadAllText(Path.Combine(folder.FullName, "stubs", "publisher-signing-key.pem")));
        return key;
    }

    [Fact]
    public async Task Check_verifies_the_feed_against_the_embedded_key()
    {
        var files = TestPackages.Files("B");
        using var publisher = StandInPublisherKey();
        // Signed with the publisher key and no key given to the client, so CheckAsync must accept
        // it with its built-in key.
        var envelope = ReleaseTrust.Sign(TestPackages.Manifest(files, TestPackages.BuildB, "2.0"), publisher);
        var server = new PackageServer(envelope, []);
        using var client = new UpdateClient(server);

        var update = await client.CheckAsync(CancellationToken.None);
        Assert.Equal(envelope, update!.Envelope);
        Assert.Equal(("2.0", TestPackages.BuildB), (update.Manifest.Version, update.Manifest.BuildUtc));
        // The check makes exactly one request, and that request asks for no-cache and no-store.
        var cache = server.Requests.Single().Headers.CacheControl!;
        Assert.True(cache.NoCache && cache.NoStore);

        using var none = new UpdateClient(new PackageServer(null, []));
        // A 204 feed means no update, giving null rather than an error.
        Assert.Null(await none.CheckAsync(CancellationToken.None));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The same kind of manifest signed by another key is refused with CryptographicException.
        using var forged = new UpdateClient(new PackageServer(ReleaseTrust.Sign(TestPackages.Manifest(files, TestPackages.BuildB), other), []));
        await Assert.ThrowsAsync<CryptographicException>(() => forged.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Download_lands_the_package_or_leaves_nothing()
    {
        var package = RandomNumberGenerator.GetBytes(300_000);
        var folder = TestPackages.NewDirectory();
        var destination = Path.Combine(folder, "AlriVan.zip");
        var server = new PackageServer(null, package);
        using var client = new UpdateClient(server);
        await client.DownloadAsync(destination, null, CancellationToken.None);
        Assert.Equal(package, File.ReadAllBytes(destination));

        // A second download to an existing file throws IOException and leaves the earlier file
        // unchanged.
        await Assert.ThrowsAsync<IOException>(() => client.DownloadAsync(destination, null, CancellationToken.None));
        Assert.Equal(package, File.ReadAllBytes(destination));

        // Returns 200 with only 1000 bytes while Content-Length claims the full 300,000.
        server.Override = _ =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package[..1000]) };
            response.Content.Headers.ContentLength = package.Length;
            return response;
        };
        var partial = Path.Combine(folder, "short.zip");
        await Assert.ThrowsAsync<IOException>(() => client.DownloadAsync(partial, null, CancellationToken.None));
        // The short download is refused and nothing is left at the destination.
        Assert.False(File.Exists(partial));
    }

    /// <summary>
    /// Signs a manifest of the required files plus a 5000-byte asset, then zips a copy that
    /// changeZipFiles may alter. With otherEnvelope the zip holds a BuildA manifest over the same
    /// files while the returned envelope stays BuildB. Returns the zip path, expected envelope,
    /// public key PEM and unaltered files.
    /// </summary>
    private static (string Zip, byte[] Envelope, string PublicKey, Dictionary<string, byte[]> Files) Package(
        Action<Dictionary<string, byte[]>>? changeZipFiles = null, Action<ZipArchive>? more = null, bool otherEnvelope = false)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var files = TestPackages.Files("B", ("Assets/model.bin", RandomNumberGenerator.GetBytes(5000)));
        var envelope = ReleaseTrust.Sign(TestPackages.Manifest(files, TestPackages.BuildB), key);
        // A copy, so changes to the zipped files leave the manifest and the returned map
        // untouched.
        var zipFiles = new Dictionary<string, byte[]>(files);
        changeZipFiles?.Invoke(zipFiles);
        var zip = Path.Combine(TestPackages.NewDirectory(), "AlriVan.zip");
        File.WriteAllBytes(zip, TestPackages.Zip(zipFiles, otherEnvelope ? ReleaseTrust.Sign(TestPackages.Manifest(files, TestPackages.BuildA), key) : envelope, more));
        return (zip, envelope, key.ExportSubjectPublicKeyInfoPem(), files);
    }

    [Fact]
    public void Extraction_writes_exactly_the_signed_files()
    {
        var (zip, envelope, publicKey, files) = Package();
        var destination = Path.Combine(TestPackages.NewDirectory(), "program");
        PackageArchive.ExtractVerified(zip, destination, envelope, CancellationToken.None, publicKey);

        // One more file than the manifest lists, because the envelope is extracted too under
        // ManifestName.
        Assert.Equal(files.Count + 1, Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories).Count());
        Assert.All(files, file => Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(destination, file.Key))));
        Assert.Equal(envelope, File.ReadAllBytes(Path.Combine(destination, ReleaseTrust.ManifestName)));
        // Extracting again into the now existing folder throws IOException.
        Assert.Throws<IOException>(() => PackageArchive.ExtractVerified(zip, destination, envelope, CancellationToken.None, publicKey));
    }

    [Theory]
    [InlineData("unsigned-entry")]
    [InlineData("missing-entry")]
    [InlineData("resized-entry")]
    [InlineData("symlink-entry")]
    [InlineData("other-manifest-entry")]
    [InlineData("unsafe-entry-name")]
    public void Extraction_refuses_bad_packages_and_leaves_no_folder(string kind)
    {
        // Each case breaks one rule: an unlisted entry, a missing listed entry, a listed entry one
        // byte longer, an extra entry with raw external attributes, a name climbing out with "..",
        // or a zipped manifest differing from the expected envelope.
        var (zip, envelope, publicKey, _) = kind switch
        {
            "unsigned-entry" => Package(files => files["Assets/extra.bin"] = [1]),
            "missing-entry" => Package(files => files.Remove("Assets/model.bin")),
            "resized-entry" => Package(files => files["Assets/model.bin"] = new byte[5001]),
            "symlink-entry" => Package(more: zip => zip.CreateEntry("Assets/link").ExternalAttributes = unchecked((int)0xA1FF0000)),
            "unsafe-entry-name" => Package(more: zip => zip.CreateEntry("Assets/../../x.bin")),
            _ => Package(otherEnvelope: true),
        };
        var destination = Path.Combine(TestPackages.NewDirectory(), "program");
        // Any exception type passes; what matters is that a failure leaves no destination folder.
        Assert.ThrowsAny<Exception>(() => PackageArchive.ExtractVerified(zip, destination, envelope, CancellationToken.None, publicKey));
        Assert.False(Directory.Exists(destination));
    }

    [Theory]
    [InlineData("missing-required", "Unvollständiges Updatepaket")]
    [InlineData("duplicate-in-other-case", "doppelte")]
    [InlineData("file-used-as-folder", "kollidieren")]
    [InlineData("dot-dot", "Unsicher")]
    [InlineData("backslash", "Unsicher")]
    [InlineData("reserved-name", "Unsicher")]
    [InlineData("top-level-type", "Keine freigegebene Programmdatei")]
    [InlineData("unknown-folder", "Keine freigegebene Programmdatei")]
    [InlineData("old-build", "Ungeeignetes")]
    public void Release_validation_refuses_unsafe_manifests(string kind, string message)
    {
        // Validate accepts the same 64-character hash for every file, so only paths and the build
        // time matter here.
        var files = TestPackages.Files("B").Select(f => new ReleaseFile(f.Key, f.Value.Length, new string('a', 64))).ToList();
        var manifest = new ReleaseManifest(1, "AlriVan", "1.0", TestPackages.BuildB, "AlriVan.exe", []);
        // Baseline: the six required files at BuildB pass, so each case below fails for its single
        // change.
        ReleaseTrust.Validate(manifest with { Files = [.. files] });
        switch (kind)
        {
            case "missing-required": files.RemoveAll(f => f.Path == "Updater/AlriVan.Updater.dll"); break;
            // A path differing from an existing one only in letter case counts as a duplicate.
            case "duplicate-in-other-case": files.Add(files[1] with { Path = "alrivan.DLL" }); break;
            // A path that another path uses as a folder collides.
            case "file-used-as-folder": files.Add(files[1] with { Path = "Assets/a" }); files.Add(files[1] with { Path = "Assets/a/b" }); break;
            case "dot-dot": files.Add(files[1] with { Path = "Assets/../x.dll" }); break;
            case "backslash": files.Add(files[1] with { Path = "Assets\\x.dll" }); break;
            // A reserved device name stays unsafe even with an extension.
            case "reserved-name": files.Add(files[1] with { Path = "nul.txt" }); break;
            // Top-level files must be approved program files, and files in unknown folders are
            // refused, while Assets paths pass.
            case "top-level-type": files.Add(files[1] with { Path = "readme.md" }); break;
            case "unknown-folder": files.Add(files[1] with { Path = "Plugins/x.dll" }); break;
            // A build earlier than BuildB is refused.
            default: manifest = manifest with { BuildUtc = new(2025, 12, 31, 0, 0, 0, TimeSpan.Zero) }; break;
        }
        var error = Assert.Throws<InvalidDataException>(() => ReleaseTrust.Validate(manifest with { Files = [.. files] }));
        // Messages are matched by substring, ignoring case.
        Assert.Contains(message, error.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Signing_matching_and_path_rules()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var files = TestPackages.Files("B");
        var manifest = TestPackages.Manifest(files, TestPackages.BuildB);
        var envelope = ReleaseTrust.Sign(manifest, key);
        // Verify with the signer's PEM returns the same file list; without a key it refuses this
        // signature.
        Assert.Equal(manifest.Files, ReleaseTrust.Verify(envelope, key.ExportSubjectPublicKeyInfoPem()).Files);
        Assert.Throws<CryptographicException>(() => ReleaseTrust.Verify(envelope));

        var root = TestPackages.NewDirectory();
        TestPackages.WriteTree(root, files);
        // The entry at index 1 matches AlriVan.dll on disk and not AlriVan.exe, whose content
        // differs.
        Assert.True(ReleaseTrust.Matches(Path.Combine(root, "AlriVan.dll"), manifest.Files[1]));
        Assert.False(ReleaseTrust.Matches(Path.Combine(root, "AlriVan.exe"), manifest.Files[1]));

        // Under maps a slash-separated relative path below root to a native path.
        Assert.Equal(Path.Combine(root, "Assets", "a.bin"), Paths.Under(root, "Assets/a.bin"));
        // A sibling folder whose name merely starts with root's name, root plus "2", is refused.
        Assert.Throws<InvalidDataException>(() => Paths.Under(root, "../" + Path.GetFileName(root) + "2/a.bin"));
        // Once Assets is a symbolic link to another folder, resolving through it throws
        // IOException in both Under and NoLinks.
        Directory.CreateSymbolicLink(Path.Combine(root, "Assets"), TestPackages.NewDirectory());
        Assert.Throws<IOException>(() => Paths.Under(root, "Assets/a.bin"));
        Assert.Throws<IOException>(() => Paths.NoLinks(Path.Combine(root, "Assets", "a.bin")));

        // Writing twice leaves only the second value and no state.json.tmp behind.
        Paths.WriteJson(Path.Combine(root, "state.json"), new[] { "a" });
        Paths.WriteJson(Path.Combine(root, "state.json"), new[] { "b" });
        Assert.Equal("[\"b\"]", File.ReadAllText(Path.Combine(root, "state.json")));
        Assert.False(File.Exists(Path.Combine(root, "state.json.tmp")));
    }
}
