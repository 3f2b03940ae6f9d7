/*
 * Verifies and unpacks signed update packages. ReleaseTrust.Verify checks an envelope holding a
 * base64 manifest and its ECDSA signature, then yields a manifest that gives each file's path,
 * size and SHA-256. PackageArchive then checks that the ZIP's directory matches that manifest: no
 * extra, duplicate or link-typed entries, and an embedded envelope equal byte for byte to the
 * expected one. Only after that does it extract each listed file into a fresh folder, hashing it
 * as it is written. Paths holds the path rules shared by manifest validation and extraction,
 * including the reparse-point checks on target paths.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlriVan.Updates;

public static class PackageArchive
{
    /// <summary>
    /// The signature is checked before the ZIP is opened, and the destination must not exist yet,
    /// so every output file is newly created. Extraction walks release.Files rather than the ZIP
    /// entries, so only signed files are written, and VerifyDirectory guarantees each
    /// entries[file.Path] lookup succeeds. The envelope is written last; ValidatePackagePath
    /// rejects "alrivan-release.json" as a package file, so it never collides with an extracted
    /// file.
    /// </summary>
    public static void ExtractVerified(string zipPath, string destination, byte[] expectedEnvelope, CancellationToken token, string? publicKey = null)
    {
        var release = ReleaseTrust.Verify(expectedEnvelope, publicKey);
        Paths.NoLinks(destination);
        if (Directory.Exists(destination))
        {
            throw new IOException("Entpackverzeichnis existiert bereits.");
        }

        using var zip = ZipFile.OpenRead(zipPath);
        var entries = VerifyDirectory(zip, release, expectedEnvelope, token);
        Directory.CreateDirectory(destination);
        foreach (var file in release.Files)
        {
            ExtractFileVerified(entries[file.Path], file, destination, token);
        }
        File.WriteAllBytes(Path.Combine(destination, ReleaseTrust.ManifestName), expectedEnvelope);
    }

    /// <summary>
    /// The optional remote stream is given the signature entry's compressed length before that
    /// entry is opened. The returned dictionary maps normalized entry names to entries, without
    /// case sensitivity.
    /// </summary>
    internal static Dictionary<string, ZipArchiveEntry> VerifyDirectory(
        ZipArchive zip,
        ReleaseManifest manifest,
        byte[] expectedEnvelope,
        CancellationToken token,
        HttpRangeStream? remote = null)
    {
        if (zip.Entries.Count > 40_001)
        {
            throw new InvalidDataException("Zu viele ZIP-Einträge.");
        }

        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Trailing slashes are trimmed so that a directory entry such as "Assets/" does not
            // split into an empty last segment, which ValidateRelative would reject.
            var normalized = entry.FullName.TrimEnd('/');
            Paths.ValidateRelative(normalized);
            // The upper 16 bits of the external attributes carry the Unix mode. A file type of 0
            // means no Unix information, 0x4000 is a directory and 0x8000 a regular file; symlinks
            // and devices fail. Bit 0x400 is the DOS reparse-point attribute.
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (mode is not (0 or 0x4000 or 0x8000)
                || (entry.ExternalAttributes & 0x400) != 0)
            {
                throw new InvalidDataException("ZIP enthält Verknüpfungen oder Spezialdateien.");
            }
            // Because the dictionary ignores case, "a.dll" and "A.DLL" count as duplicates. So do
            // "x" and "x/" once the slash is trimmed.
            if (!entries.TryAdd(normalized, entry))
            {
                throw new InvalidDataException("Doppelte ZIP-Einträge.");
            }
        }

        var signature = entries.GetValueOrDefault(ReleaseTrust.ManifestName)
            ?? throw new InvalidDataException("Signatur fehlt im ZIP.");
        // Comparing the declared length first lets the buffer be sized exactly, so ReadExactly
        // reads the whole entry and nothing more.
        if (signature.Length != expectedEnvelope.Length)
        {
            throw new InvalidDataException("Das Paket wurde während des Downloads geändert. Bitte erneut prüfen.");
        }
        remote?.ReadAheadForEntry(signature.CompressedLength);
        using (var stream = signature.Open())
        {
            var bytes = new byte[expectedEnvelope.Length];
            stream.ReadExactly(bytes);
            if (!bytes.AsSpan().SequenceEqual(expectedEnvelope))
            {
                throw new CryptographicException("Download gehört nicht zum bestätigten Update.");
            }
        }

        var expected = manifest.Files.Select(f => f.Path).Append(ReleaseTrust.ManifestName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries ending in '/' are directories and are exempt. Every other entry must be a
        // manifest file or the signature itself.
        if (entries.Values.Any(e => !e.FullName.EndsWith('/') && !expected.Contains(e.FullName)))
        {
            throw new InvalidDataException("ZIP enthält nicht signierte Dateien.");
        }
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            // entry.Length is only the size the ZIP declares. The actual byte count is checked
            // again during extraction.
            if (!entries.TryGetValue(file.Path, out var entry) || entry.Length != file.Size)
            {
                throw new InvalidDataException("Paketdatei fehlt oder ist beschädigt: " + file.Path);
            }
        }
        return entries;
    }

    /// <summary>
    /// The same 128 KiB chunks are both hashed and written. Reading stops with an error as soon as
    /// the running total exceeds the manifest size, before that chunk is written.
    /// FileMode.CreateNew fails if the target already exists.
    /// </summary>
    internal static void ExtractFileVerified(ZipArchiveEntry entry, ReleaseFile file, string destination, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var path = Paths.Under(destination, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var input = entry.Open();
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var read = input.Read(buffer);
            if (read == 0)
            {
                break;
            }
            total += read;
            if (total > file.Size)
            {
                throw new InvalidDataException("Entpackte Datei zu groß.");
            }
            hash.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
        }
        // With Size 10, reads of 10 bytes and then 0 give total 10, so only the hash decides.
        // ToHexString yields upper case, so the comparison ignores case to accept lower-case
        // manifest hashes.
        if (total != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Prüfsumme stimmt nicht: " + file.Path);
        }
    }
}

public sealed record ReleaseManifest(
    int Format,
    string Product,
    string Version,
    DateTimeOffset BuildUtc,
    string EntryPoint,
    ReleaseFile[] Files);

public sealed record ReleaseFile(string Path, long Size, string Sha256);

public sealed record SignedRelease(string Payload, string Signature);

public static class ReleaseTrust
{
    public const string ManifestName = "alrivan-release.json";
    public const string EntryPoint = "AlriVan.exe";
    public const long MaxBytes = 8L * 1024 * 1024 * 1024;
    public const int MaxManifestBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. Sign and Verify
    /// share these options so their JSON shapes agree.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    public static string PublicKey
    {
        get
        {
            // The PEM text is read from the embedded resource again on every access.
            using var reader = new StreamReader(typeof(ReleaseTrust).Assembly.GetManifestResourceStream("AlriVan.UpdatePublicKey")!);
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The signature covers the exact serialized payload bytes. Embedding them as base64 lets
    /// Verify check those bytes instead of a re-serialization.
    /// </summary>
    public static byte[] Sign(ReleaseManifest release, ECDsa key)
    {
        Validate(release);
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, Json);
        var envelope = new SignedRelease(
            Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        return JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
    }

    /// <summary>
    /// The size cap applies before any parsing. The signature is verified over the raw payload
    /// before the manifest is deserialized and validated. A publicKey argument replaces the
    /// embedded key.
    /// </summary>
    public static ReleaseManifest Verify(ReadOnlySpan<byte> envelope, string? publicKey = null)
    {
        if (envelope.Length > MaxManifestBytes)
        {
            throw new InvalidDataException("Updatebeschreibung ist zu groß.");
        }
        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json)
            ?? throw new InvalidDataException("Updatebeschreibung fehlt.");
        var payload = Convert.FromBase64String(signed.Payload);
        using var key = ECDsa.Create();
        key.ImportFromPem((publicKey ?? PublicKey).AsSpan());
        if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new CryptographicException("Die digitale Signatur des Updates ist ungültig.");
        }
        var release = JsonSerializer.Deserialize<ReleaseManifest>(payload, Json)
            ?? throw new InvalidDataException("Updatebeschreibung fehlt.");
        Validate(release);
        return release;
    }

    public static void Validate(ReleaseManifest manifest)
    {
        // The manifest must name this product and entry point, carry a short printable version and
        // list between 1 and 20,000 files.
        if (manifest.Format != 1 || manifest.Product != "AlriVan" || manifest.EntryPoint != EntryPoint
            || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 100
            || manifest.Version.Any(char.IsControl) || manifest.BuildUtc < new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero)
            || manifest.Files is null || manifest.Files.Length is 0 or > 20_000)
        {
            throw new InvalidDataException("Ungeeignetes Updatepaket.");
        }
        long total = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            Paths.ValidatePackagePath(file.Path);
            // Each path must be unique (ignoring case), its size must lie within 0..MaxBytes, and
            // its hash must be exactly 64 hex digits.
            if (!seen.Add(file.Path) || file.Size < 0 || file.Size > MaxBytes
                || !Regex.IsMatch(file.Sha256 ?? "", @"^[A-Fa-f0-9]{64}$"))
            {
                throw new InvalidDataException("Ungültige oder doppelte Paketdatei.");
            }
            // The running total is capped at MaxBytes, 8 GiB, across all files.
            total = checked(total + file.Size);
            if (total > MaxBytes)
            {
                throw new InvalidDataException("Updatepaket ist zu groß.");
            }
        }
        // Each path's ancestors are walked upward. For "a/b/c" the loop checks "a/b" and then "a",
        // so a file named "a" cannot coexist with a folder "a". Since leading slashes are
        // rejected, slash > 0 covers every ancestor.
        foreach (var path in seen)
        {
            var slash = path.LastIndexOf('/');
            while (slash > 0)
            {
                if (seen.Contains(path[..slash]))
                {
                    throw new InvalidDataException("Datei- und Ordnernamen kollidieren.");
                }
                slash = path.LastIndexOf('/', slash - 1);
            }
        }
        // A package missing the main program or the updater, with its runtime files, is refused.
        foreach (var required in new[] { EntryPoint, "AlriVan.dll", "AlriVan.runtimeconfig.json", "Updater/AlriVan.Updater.exe", "Updater/AlriVan.Updater.dll", "Updater/AlriVan.Updater.runtimeconfig.json" })
        {
            if (!seen.Contains(required))
            {
                throw new InvalidDataException("Unvollständiges Updatepaket: " + required);
            }
        }
    }

    public static bool Matches(string path, ReleaseFile file)
    {
        using var stream = File.OpenRead(path);
        // The length is compared first, so the file is only hashed when the sizes agree.
        return stream.Length == file.Size && Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

public static class Paths
{
    /// <summary>
    /// Only forward-slash paths up to 220 characters pass, with no control characters or characters
    /// invalid in Windows file names.
    /// </summary>
    public static void ValidateRelative(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 220 || path.Contains('\\') || path.StartsWith('/')
            || path.Any(c => c < 32 || ":*?\"<>|".Contains(c)))
        {
            throw new InvalidDataException("Unsicherer Dateipfad im Update.");
        }
        foreach (var segment in path.Split('/'))
        {
            // Segments may not be empty, ".", "..", hidden (leading dot) or end in a dot or space.
            // Reserved device names are tested on the part before the first dot, so "nul.txt" and
            // "COM1.dll" fail.
            if (segment is "" or "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') || segment.StartsWith('.')
                || Regex.IsMatch(segment.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase))
            {
                throw new InvalidDataException("Unsicherer Dateiname im Update.");
            }
        }
    }

    /// <summary>
    /// This is an allow-list. Top-level files need one of the listed types, while nested files must
    /// sit under a listed folder or a culture-like folder such as "de" or "zh-Hans".
    /// </summary>
    public static void ValidatePackagePath(string path)
    {
        ValidateRelative(path);
        var segments = path.Split('/');
        if (segments.Length == 1)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is ".exe" or ".dll" or ".pdb" or ".xml" or ".txt" or ".ani"
                || path.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                || path.Equals("CameraRuntime.provenance.json", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }
        else if (new[] { "Assets", "Shaders", "ThirdPartyNotices", "KAREL", "LocalAI", "libvlc", "runtimes", "Updater" }
                     .Contains(segments[0], StringComparer.OrdinalIgnoreCase)
                 || Regex.IsMatch(segments[0], "^[a-z]{2}(-[A-Za-z]{2,4})?$"))
        {
            return;
        }
        throw new InvalidDataException("Keine freigegebene Programmdatei: " + path);
    }

    /// <summary>
    /// For root "C:\App\" and "Assets/x.png", full is "C:\App" and the result is
    /// "C:\App\Assets\x.png". Appending the separator in the prefix test stops a sibling such as
    /// "C:\AppX" from passing.
    /// </summary>
    public static string Under(string root, string relative)
    {
        ValidateRelative(relative);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var combined = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Pfad verlässt den Programmordner.");
        }
        NoLinks(combined);
        return combined;
    }

    public static void NoLinks(string path)
    {
        // The walk runs from the path itself up to the root. Parts that do not exist yet are
        // skipped, and any existing file or folder that is a reparse point is refused.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Verknüpfte Ordner oder Dateien sind beim Update nicht erlaubt: " + current);
            }
        }
    }

    /// <summary>
    /// The JSON goes to path + ".tmp" and is flushed to disk. It then replaces the target in one
    /// move, so the target is only replaced once the full content is written.
    /// </summary>
    public static void WriteJson<T>(string path, T value)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, ReleaseTrust.Json);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
