/*
 * Tests the robot-library HTTP client and its local store against an in-memory HttpMessageHandler.
 * The Server handler records each request and answers through a test delegate. The Client helper
 * attaches it to a client whose session callback hands out tokens t0, t1 and so on, so tests can
 * see when a new session was requested. A random 1000-byte model and its catalogue entry act as
 * the file that is downloaded, resumed, checked and registered. Store tests use a temporary root
 * and reopen it to prove that state was saved.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using DalbeLor.LicenseServer;

namespace AlriVan.Tests;

// L8 the robot-library download client, L9 its local store.
public class RobotLibraryTests
{
    /// <summary>
    /// Records requests in order so tests can inspect paths and headers, then returns the
    /// delegate's response as a completed task.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(request);
            return Task.FromResult(respond(request));
        }
    }

    private static readonly byte[] Model = RandomNumberGenerator.GetBytes(1000);
    private static readonly RobotLibraryEntry Entry = new(Guid.NewGuid(), "KUKA", "KR16/kr16.wrl", 3, Model.Length, Convert.ToHexString(SHA256.HashData(Model)));

    private static (RobotLibraryHttpClient Client, Server Server, List<string> Sessions) Client(Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        var server = new Server(respond);
        var sessions = new List<string>();
        // Each call to the session callback appends a token named by its position, so the list
        // shows how many sessions the client asked for.
        var client = new RobotLibraryHttpClient(new HttpClient(server) { BaseAddress = new Uri("https://lizenz.example/") }, _ =>
        {
            sessions.Add("t" + sessions.Count);
            return Task.FromResult(new RobotLibrarySession(sessions[^1], DateTimeOffset.UtcNow.AddHours(1)));
        });
        return (client, server, sessions);
    }

    /// <summary>
    /// Without a start offset the reply is 200 with the whole body; with one it is 206 with a
    /// Content-Range, e.g. 600 bytes from 400 give 400-999/1000 when the total defaults to the
    /// model length.
    /// </summary>
    private static HttpResponseMessage Body(byte[] data, long? from = null, long? total = null)
    {
        var response = new HttpResponseMessage(from is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent) { Content = new ByteArrayContent(data) };
        if (from is not null) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from.Value, from.Value + data.Length - 1, total ?? Model.Length);
        return response;
    }

    /// <summary>
    /// Serves the whole model, or its tail from the requested range start, like a server that
    /// honours Range.
    /// </summary>
    private static HttpResponseMessage Models(HttpRequestMessage request)
        => request.Headers.Range?.Ranges.Single().From is { } from ? Body(Model[(int)from..], from) : Body(Model);

    [Fact]
    public async Task The_catalogue_is_fetched_with_the_token_and_reused_on_304()
    {
        var catalog = new RobotLibraryCatalog(7, DateTimeOffset.UtcNow, [Entry]);
        // Answers 304 only when If-None-Match carries the catalogue revision tag.
        var (client, server, _) = Client(request => request.Headers.IfNoneMatch.Any(tag => tag.Tag == "\"robots-7\"")
            ? new(HttpStatusCode.NotModified)
            : Body(JsonSerializer.SerializeToUtf8Bytes(catalog, Protocol.Json)));

        var first = await client.Catalog();
        Assert.Equal(Entry, first.Entries.Single());
        Assert.Equal("Bearer t0", server.Requests[0].Headers.Authorization!.ToString());
        Assert.Equal("/api/v1/robot-library/catalog", server.Requests[0].RequestUri!.AbsolutePath);
        // The second call returns the same cached instance after the 304, while the first request
        // sent no If-None-Match.
        Assert.Same(first, await client.Catalog());
        Assert.Empty(server.Requests[0].Headers.IfNoneMatch);

        // A catalogue entry whose path climbs out with .. is rejected when fetched, not only when
        // validated directly.
        var (invalid, _, _) = Client(_ => Body(JsonSerializer.SerializeToUtf8Bytes(catalog with { Entries = [Entry with { RelativePath = "../x.wrl" }] }, Protocol.Json)));
        await Assert.ThrowsAsync<InvalidDataException>(() => invalid.Catalog());
    }

    [Theory]
    [InlineData("no-entries")]
    [InlineData("null-entry")]
    [InlineData("empty-id")]
    [InlineData("repeated-id")]
    [InlineData("manufacturer-with-folder")]
    [InlineData("manufacturer-dot-dot")]
    [InlineData("revision-0")]
    [InlineData("negative-size")]
    [InlineData("short-hash")]
    [InlineData("rooted-path")]
    [InlineData("backslash-path")]
    [InlineData("empty-segment")]
    [InlineData("dot-segment")]
    [InlineData("reserved-character")]
    public void Unsafe_catalogues_are_refused(string kind)
    {
        // Each case breaks one rule: missing or null entries, empty or repeated ids, manufacturers
        // that are not one plain folder name, revision 0, negative size, a short hash, or a
        // rooted, backslashed, empty-segment, dot-segment or reserved-character path.
        RobotLibraryEntry?[] entries = kind switch
        {
            "no-entries" => null!,
            "null-entry" => [Entry, null],
            "empty-id" => [Entry with { Id = Guid.Empty }],
            "repeated-id" => [Entry, Entry with { RelativePath = "other.wrl" }],
            "manufacturer-with-folder" => [Entry with { Manufacturer = "KUKA/KR" }],
            "manufacturer-dot-dot" => [Entry with { Manufacturer = ".." }],
            "revision-0" => [Entry with { Revision = 0 }],
            "negative-size" => [Entry with { Size = -1 }],
            "short-hash" => [Entry with { Sha256 = Entry.Sha256[1..] }],
            "rooted-path" => [Entry with { RelativePath = "/etc/kr16.wrl" }],
            "backslash-path" => [Entry with { RelativePath = "KR16\\kr16.wrl" }],
            "empty-segment" => [Entry with { RelativePath = "KR16//kr16.wrl" }],
            "dot-segment" => [Entry with { RelativePath = "KR16/./kr16.wrl" }],
            _ => [Entry with { RelativePath = "KR16/kr16?.wrl" }],
        };
        // The unchanged single-entry catalogue must pass first, so each refusal comes from the
        // altered field.
        RobotLibraryCatalog.Validate(new(1, DateTimeOffset.UtcNow, [Entry]));
        Assert.Throws<InvalidDataException>(() => RobotLibraryCatalog.Validate(new(1, DateTimeOffset.UtcNow, entries!)));
    }

    [Fact]
    public async Task A_model_is_downloaded_and_a_partial_file_resumed()
    {
        var target = TestPackages.NewDirectory();
        var (client, server, _) = Client(Models);
        await client.Download(Entry, Path.Combine(target, "a.wrl"));
        Assert.Equal(Model, File.ReadAllBytes(Path.Combine(target, "a.wrl")));
        // The model URL carries the entry id and its expected hash.
        Assert.Equal($"/api/v1/robot-library/models/{Entry.Id:D}/{Entry.Sha256}", server.Requests[0].RequestUri!.AbsolutePath);

        var destination = Path.Combine(target, "b.wrl");
        // The partial file name is the destination plus the expected hash, so a resume only
        // continues bytes of the same model version.
        File.WriteAllBytes(destination + "." + Entry.Sha256 + ".partial", Model[..400]);
        await client.Download(Entry, destination);
        Assert.Equal(Model, File.ReadAllBytes(destination));
        // The resume asks for bytes from the partial file's length, with If-Range on the hash used
        // as ETag.
        Assert.Equal(400, server.Requests[1].Headers.Range!.Ranges.Single().From);
        Assert.Equal($"\"{Entry.Sha256}\"", server.Requests[1].Headers.IfRange!.EntityTag!.Tag);
        // Downloading again onto the now existing destination throws IOException.
        await Assert.ThrowsAsync<IOException>(() => client.Download(Entry, destination));
    }

    [Fact]
    public async Task Download_errors_keep_or_drop_the_partial_file_as_they_should()
    {
        var target = TestPackages.NewDirectory();
        var destination = Path.Combine(target, "a.wrl");
        var partial = destination + "." + Entry.Sha256 + ".partial";

        File.WriteAllBytes(partial, Model[..400]);
        // A 206 that starts at 300 instead of at the partial file's 400 bytes is refused as
        // invalid data.
        var (shifted, _, _) = Client(_ => Body(Model[300..], 300));
        await Assert.ThrowsAsync<InvalidDataException>(() => shifted.Download(Entry, destination));

        // A body of all zero bytes fails the hash check, and the partial file is then gone, so the
        // next attempt starts from scratch.
        var (wrong, _, _) = Client(_ => Body(new byte[Model.Length]));
        await Assert.ThrowsAsync<InvalidDataException>(() => wrong.Download(Entry, destination));
        Assert.False(File.Exists(partial));

        // A 404 is reported with a German message saying this model version is no longer in the
        // catalogue.
        var (gone, _, _) = Client(_ => new(HttpStatusCode.NotFound));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => gone.Download(Entry, destination));
        Assert.StartsWith("Dieser Modellstand ist nicht mehr im aktuellen Katalog.", error.Message);

        var unauthorized = 1;
        // After one 401 the client requests a new session and succeeds with token t1; a server
        // that always answers 401 makes the download fail.
        var (renewing, server, sessions) = Client(request => unauthorized-- > 0 ? new(HttpStatusCode.Unauthorized) : Models(request));
        await renewing.Download(Entry, destination);
        Assert.Equal(["t0", "t1"], sessions);
        Assert.Equal("Bearer t1", server.Requests[1].Headers.Authorization!.ToString());
        var (refusing, _, _) = Client(_ => new(HttpStatusCode.Unauthorized));
        await Assert.ThrowsAsync<HttpRequestException>(() => refusing.Download(Entry, Path.Combine(target, "b.wrl")));
    }

    [Fact]
    public void The_local_store_tracks_status_and_keeps_its_state()
    {
        var root = TestPackages.NewDirectory();
        var store = new RobotLibraryLocalStore(root);
        var destination = store.Destination(Entry);
        // Models are stored under manufacturer, the id without dashes, and the revision plus the
        // first 12 hash digits, keeping only the file name from the relative path.
        Assert.Equal(Path.Combine(root, "Models", "KUKA", Entry.Id.ToString("N"), "3-" + Entry.Sha256[..12], "kr16.wrl"), destination);
        Assert.Throws<InvalidDataException>(() => store.Destination(Entry with { RelativePath = "../kr16.wrl" }));

        // An unseen entry counts as new; after MarkSeen it is not downloaded, and a higher
        // revision of a seen entry counts as updated.
        Assert.Equal("Neu", store.Status(Entry));
        store.MarkSeen([Entry]);
        Assert.Equal("Nicht heruntergeladen", store.Status(Entry));
        Assert.Equal("Aktualisiert", store.Status(Entry with { Revision = 4 }));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, Model);
        store.Register(Entry, destination);

        // Reopening from the same root shows that seen revisions and the registered file were
        // saved on disk.
        var reopened = new RobotLibraryLocalStore(root);
        Assert.Equal(3, reopened.State.Seen[Entry.Id]);
        Assert.Equal("Aktuell", reopened.Status(Entry));
        // A newer revision with a different hash offers an update, and appending a byte to the
        // registered file is reported as locally changed.
        Assert.Equal("Update verfügbar", reopened.Status(Entry with { Revision = 4, Sha256 = new string('A', 64) }));
        File.AppendAllText(destination, "x");
        Assert.Equal("Lokal verändert", reopened.Status(Entry));
    }
}
