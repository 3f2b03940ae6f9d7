// Stand-in for the maker's update and robot-library server, which is not part of this project.
// It publishes a folder of program files as a signed release (feed and package) and a folder of
// robot models as the robot library, over HTTPS on 127.0.0.1 with a certificate from its own CA.
//
//   --release DIR      program files to publish (without it the feed answers 204)
//   --version V        release version (default 1.0)
//   --build-utc TIME   release build time (default: the newest file time)
//   --no-ranges        serve the package without Range support
//   --robots DIR       one folder per manufacturer with its model files
//   --token T          bearer token for the robot library (default: a new random one)
//   --port N           HTTPS port (default 443)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlriVan.Updates;
using DalbeLor.LicenseServer;
using Microsoft.Net.Http.Headers;

var options = new Dictionary<string, string?>();
for (var i = 0; i < args.Length; i++)
    options[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : null;

byte[]? envelope = null, package = null;
if (options.GetValueOrDefault("release") is { } releaseDir)
    (envelope, package) = Publish(Path.GetFullPath(releaseDir), options.GetValueOrDefault("version") ?? "1.0", options.GetValueOrDefault("build-utc"));
var packageTag = package is null ? null : new EntityTagHeaderValue($"\"{Convert.ToHexString(SHA256.HashData(package))[..32]}\"");
var ranges = !options.ContainsKey("no-ranges");
var robots = options.GetValueOrDefault("robots") is { } robotsDir ? Path.GetFullPath(robotsDir) : null;
var token = options.GetValueOrDefault("token") ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
var port = int.Parse(options.GetValueOrDefault("port") ?? "443");

var builder = WebApplication.CreateBuilder();
var certificate = ServerCertificate(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".ca"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/updates/alrivan/stable.json", () => envelope is null ? Results.NoContent() : Results.Bytes(envelope, "application/json"));
app.MapGet("/downloads/AlriVan.zip", () => package is null ? Results.NotFound()
    : Results.Bytes(package, "application/zip", enableRangeProcessing: ranges, entityTag: packageTag));

app.MapGet("/api/v1/robot-library/catalog", (HttpContext context) =>
{
    if (!Authorized(context)) return Results.Unauthorized();
    var catalog = Catalog();
    var tag = new EntityTagHeaderValue($"\"robots-{catalog.Revision}\"");
    if (context.Request.GetTypedHeaders().IfNoneMatch.Any(t => t.Compare(tag, true)))
        return Results.StatusCode(StatusCodes.Status304NotModified);
    context.Response.Headers.ETag = tag.ToString();
    return Results.Json(catalog, Protocol.Json);
});
app.MapGet("/api/v1/robot-library/models/{id:guid}/{sha256}", (HttpContext context, Guid id, string sha256) =>
{
    if (!Authorized(context)) return Results.Unauthorized();
    var entry = Catalog().Entries.FirstOrDefault(e => e.Id == id && e.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase));
    return entry is null ? Results.NotFound()
        : Results.File(Path.Combine(robots!, entry.Manufacturer, entry.RelativePath), "application/octet-stream",
            enableRangeProcessing: true, entityTag: new EntityTagHeaderValue($"\"{entry.Sha256}\""));
});

Console.WriteLine($"Server-Stand-in: https://lizenz.example:{port}/ (127.0.0.1)");
app.Run();

bool Authorized(HttpContext context) => context.Request.Headers.Authorization.ToString() == "Bearer " + token;

// The catalogue is built from the files on every request, so changed models show up at once.
RobotLibraryCatalog Catalog()
{
    var entries = new List<RobotLibraryEntry>();
    if (robots is not null)
        foreach (var folder in Directory.EnumerateDirectories(robots))
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order())
            {
                var manufacturer = Path.GetFileName(folder);
                var relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
                var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(manufacturer + "/" + relative))[..16]);
                using var stream = File.OpenRead(file);
                entries.Add(new(id, manufacturer, relative, new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds(),
                    stream.Length, Convert.ToHexString(SHA256.HashData(stream))));
            }
    var catalog = new RobotLibraryCatalog(Math.Max(1, entries.Select(e => e.Revision).DefaultIfEmpty().Max()), DateTimeOffset.UtcNow, [.. entries]);
    RobotLibraryCatalog.Validate(catalog);
    return catalog;
}

// Builds the signed manifest of every file in the folder and packs it with its envelope.
static (byte[] Envelope, byte[] Package) Publish(string folder, string version, string? buildUtc)
{
    var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order().ToArray();
    var manifest = new ReleaseManifest(1, "AlriVan", version,
        buildUtc is null ? files.Max(f => new DateTimeOffset(File.GetLastWriteTimeUtc(f))) : DateTimeOffset.Parse(buildUtc),
        ReleaseTrust.EntryPoint,
        files.Select(f =>
        {
            using var stream = File.OpenRead(f);
            return new ReleaseFile(Path.GetRelativePath(folder, f).Replace('\\', '/'), stream.Length, Convert.ToHexString(SHA256.HashData(stream)));
        }).ToArray());
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "publisher-signing-key.pem")));
    var envelope = ReleaseTrust.Sign(manifest, key);
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
    {
        foreach (var file in manifest.Files)
            zip.CreateEntryFromFile(Path.Combine(folder, file.Path), file.Path);
        using var entry = zip.CreateEntry(ReleaseTrust.ManifestName).Open();
        entry.Write(envelope);
    }
    Console.WriteLine($"Release {version} ({manifest.BuildUtc:u}): {manifest.Files.Length} Dateien, {memory.Length} Bytes");
    return (envelope, memory.ToArray());
}

// The stand-in CA is made once and kept in the git-ignored folder .ca; start-server.sh adds it to
// the machine's trust. The server certificate is issued anew at every start.
static X509Certificate2 ServerCertificate(string folder)
{
    Directory.CreateDirectory(folder);
    var caPath = Path.Combine(folder, "ca.crt");
    var keyPath = Path.Combine(folder, "ca.key");
    if (!File.Exists(caPath) || !File.Exists(keyPath))
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=AlriVan Stand-in CA", caKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllText(keyPath, caKey.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(caPath, created.ExportCertificatePem());
    }
    using var ca = X509Certificate2.CreateFromPemFile(caPath, keyPath);
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var leaf = new CertificateRequest("CN=lizenz.example", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("lizenz.example");
    names.AddDnsName("localhost");
    leaf.CertificateExtensions.Add(names.Build());
    leaf.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var issued = leaf.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90), RandomNumberGenerator.GetBytes(16));
    using var withKey = issued.CopyWithPrivateKey(key);
    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
}
