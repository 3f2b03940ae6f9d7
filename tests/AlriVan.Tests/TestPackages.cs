/*
 * Builds in-memory release packages for update tests and serves them through a fake HTTP handler.
 * Files produces path-to-content maps whose bytes depend on the version string. Manifest hashes
 * such a map into a release manifest, and Zip packs the map together with a signed envelope.
 * WriteTree and NewDirectory put files on disk under fresh temp folders. PackageServer answers the
 * feed and package URLs from fixed bytes, records every request and the body bytes sent, and can
 * honour or ignore Range and If-Match headers, so download code can be tested against both kinds
 * of server.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using AlriVan.Updates;

namespace AlriVan.Tests;

/// <summary>Builds signed test releases: the six files that ReleaseTrust.Validate requires, plus extras.</summary>
internal static class TestPackages
{
    /// <summary>
    /// Two fixed build timestamps with BuildB later than BuildA, so a test can sign one manifest as
    /// older than another.
    /// </summary>
    public static readonly DateTimeOffset BuildA = new(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset BuildB = new(2026, 4, 1, 0, 0, 0, TimeSpan.Zero);

    public static Dictionary<string, byte[]> Files(string version, params (string Path, byte[] Data)[] extra)
    {
        // Each required file's content is its own path plus the version, e.g. "AlriVan.dll B", so
        // contents differ between paths and between versions.
        var files = new[] { "AlriVan.exe", "AlriVan.dll", "AlriVan.runtimeconfig.json", "Updater/AlriVan.Updater.exe",
                "Updater/AlriVan.Updater.dll", "Updater/AlriVan.Updater.runtimeconfig.json" }
            .ToDictionary(p => p, p => System.Text.Encoding.UTF8.GetBytes(p + " " + version));
        // Extras are added, or replace a required entry with the same path, because the indexer
        // assigns rather than adds.
        foreach (var (path, data) in extra) files[path] = data;
        return files;
    }

    /// <summary>
    /// Every file in the map becomes a ReleaseFile with its byte length and upper-case hex SHA-256,
    /// so the manifest matches the map exactly; altering the map afterwards yields a package that
    /// disagrees with its manifest.
    /// </summary>
    public static ReleaseManifest Manifest(Dictionary<string, byte[]> files, DateTimeOffset build, string version = "1.0")
        => new(1, "AlriVan", version, build, "AlriVan.exe",
            files.Select(f => new ReleaseFile(f.Key, f.Value.Length, Convert.ToHexString(SHA256.HashData(f.Value)))).ToArray());

    public static byte[] Zip(Dictionary<string, byte[]> files, byte[] envelope, Action<ZipArchive>? more = null)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the memory stream stays usable after the archive is disposed; the
        // using block must end before ToArray, because disposal writes the rest of the archive.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            // The envelope is written as one more entry under ReleaseTrust.ManifestName, after all
            // mapped files.
            foreach (var (path, data) in files.Append(new(ReleaseTrust.ManifestName, envelope)))
            {
                using var stream = zip.CreateEntry(path).Open();
                stream.Write(data);
            }
            // The optional callback runs before the archive is closed, so a test can add raw
            // entries, such as odd attributes or unsafe names, that bypass the map.
            more?.Invoke(zip);
        }
        return memory.ToArray();
    }

    public static void WriteTree(string root, Dictionary<string, byte[]> files)
    {
        foreach (var (path, data) in files)
        {
            var full = Path.Combine(root, path);
            // Parent folders such as Updater are created before each write.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, data);
        }
    }

    public static string NewDirectory()
    {
        // A fresh GUID folder under the temp path keeps tests apart; nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "alrivan-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>Serves the feed and the package the way the update server does, with or without ranges.</summary>
internal sealed class PackageServer(byte[]? envelope, byte[] package) : HttpMessageHandler
{
    /// <summary>
    /// When false, the Range header is ignored and the whole package comes back with 200, like a
    /// server without range support.
    /// </summary>
    public bool Ranges { get; set; } = true;
    /// <summary>
    /// Sent on every package response and compared with If-Match; changing it between requests
    /// makes earlier tags stale.
    /// </summary>
    public string ETag { get; set; } = "\"pkg-1\"";
    /// <summary>
    /// Sum of body bytes over all package responses, so a test can see how much was fetched.
    /// </summary>
    public long SentBytes { get; private set; }
    public List<HttpRequestMessage> Requests { get; } = [];
    /// <summary>
    /// When set and it returns a response, that response answers any URL before normal routing;
    /// returning null falls through.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Override { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        => Task.FromResult(Send(request, token));

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request);
        if (Override?.Invoke(request) is { } answer) return answer;
        if (request.RequestUri!.AbsoluteUri == UpdateClient.FeedUrl)
            return envelope is null ? new(HttpStatusCode.NoContent) : new(HttpStatusCode.OK) { Content = new ByteArrayContent(envelope) };
        if (request.RequestUri.AbsoluteUri != UpdateClient.ZipUrl) return new(HttpStatusCode.NotFound);
        // Requests carrying If-Match get 412 unless one of their tags equals the current ETag;
        // requests without it are not refused here.
        if (request.Headers.IfMatch.Count > 0 && request.Headers.IfMatch.All(tag => tag.Tag != ETag))
            return new(HttpStatusCode.PreconditionFailed);
        // Only one range per request is handled; Single throws if the header lists several.
        var range = Ranges ? request.Headers.Range?.Ranges.Single() : null;
        long from = 0, to = package.Length - 1;
        if (range is not null)
        {
            // A suffix range (no From) means the last To bytes: for a 300,000-byte package and
            // bytes=-1000, from = 299,000 and to = 299,999. An open range like bytes=1000- keeps
            // to at the last byte, and a To past the end is clamped.
            from = range.From ?? Math.Max(0, package.Length - range.To!.Value);
            to = range.From is null ? package.Length - 1 : Math.Min(range.To ?? to, package.Length - 1);
        }
        // Range ends are inclusive, hence to + 1 as the exclusive slice end.
        var body = package[(int)from..(int)(to + 1)];
        SentBytes += body.Length;
        // Ranges get 206 with a Content-Range of from-to/total; otherwise 200 with the whole body.
        var response = new HttpResponseMessage(range is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body) };
        response.Headers.ETag = EntityTagHeaderValue.Parse(ETag);
        if (range is not null) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, package.Length);
        return response;
    }
}
