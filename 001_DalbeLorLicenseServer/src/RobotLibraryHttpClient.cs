/*
 * Fetches a robot-model catalog and model files over HTTP. The last catalog is cached, and its
 * revision is sent as an entity tag so that a 304 reply reuses the cached copy. Both public calls
 * go through Send, which attaches a bearer token from a shared session, renews that session
 * shortly before it expires, and retries once after a 401. Download appends to a hash-named
 * partial file, checks SHA-256 over the whole file, and only then moves it to the destination. Two
 * records at the end hold installed models and seen revisions keyed by id.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace DalbeLor.LicenseServer;

/// <summary>
/// The network path for downloaded robot models.  Authentication is a short-lived
/// bearer token supplied by the session callback.  Downloads resume from a partial file and
/// the body is SHA-256-checked before it is moved to its destination.
/// </summary>
public sealed class RobotLibraryHttpClient
{
    /// <summary>
    /// A 128 KiB size used for both the file stream buffer and the read buffer.
    /// </summary>
    private const int BufferSize = 128 * 1024;
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<RobotLibrarySession>> _openSession;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shared by both public calls; it is replaced under _gate and set to null after a 401 so the
    /// next attempt opens a new session.
    /// </summary>
    private RobotLibrarySession? _session;
    /// <summary>
    /// Stays null until a catalog has been read and validated; its Revision then becomes the
    /// If-None-Match tag.
    /// </summary>
    private RobotLibraryCatalog? _catalog;

    public RobotLibraryHttpClient(HttpClient http, Func<CancellationToken, Task<RobotLibrarySession>> openSession)
    {
        _http = http;
        _openSession = openSession;
    }

    public async Task<RobotLibraryCatalog> Catalog(CancellationToken token = default)
    {
        using var response = await Send("api/v1/robot-library/catalog", HttpCompletionOption.ResponseHeadersRead, token, request =>
        {
            if (_catalog is not null)
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue($"\"robots-{_catalog.Revision}\""));
        });
        if (response.StatusCode == HttpStatusCode.NotModified && _catalog is not null)
            return _catalog;
        var catalog = await response.Content.ReadFromJsonAsync<RobotLibraryCatalog>(Protocol.Json, token)
            ?? throw new InvalidDataException("Leerer Roboterkatalog.");
        RobotLibraryCatalog.Validate(catalog);
        return _catalog = catalog;
    }

    public async Task Download(RobotLibraryEntry entry, string destination, IProgress<long>? progress = null, CancellationToken token = default)
    {
        // The entry is wrapped in a one-entry catalog so the catalog validation rules are applied
        // to it.
        RobotLibraryCatalog.Validate(new RobotLibraryCatalog(1, DateTimeOffset.UtcNow, [entry]));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The expected hash is part of the name, so a partial file for another model version is
        // never resumed; for example, "arm.bin" with hash "AB12" becomes "arm.bin.AB12.partial".
        var partial = destination + "." + entry.Sha256 + ".partial";
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial file longer than the expected size cannot be a prefix of the model, so it is
        // discarded.
        if (offset > entry.Size) { File.Delete(partial); offset = 0; }

        // When the partial file already has the full size, no request is made and only the hash
        // check runs.
        if (offset < entry.Size)
        {
            using var response = await Send($"api/v1/robot-library/models/{entry.Id:D}/{entry.Sha256}", HttpCompletionOption.ResponseHeadersRead, token, request =>
            {
                if (offset > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(offset, null);
                    // If-Range carries the hash as entity tag, so a server whose tag differs
                    // answers with the full body instead of a range.
                    request.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue($"\"{entry.Sha256}\""));
                }
            });
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                // A 206 reply must start at the local offset and report the expected total; any
                // other success status restarts at zero and FileMode.Create truncates the partial
                // file.
                if (response.Content.Headers.ContentRange?.From != offset
                    || response.Content.Headers.ContentRange?.Length != entry.Size)
                    throw new InvalidDataException("Ungültiger fortgesetzter Download.");
            }
            else
            {
                offset = 0;
            }
            await using var body = await response.Content.ReadAsStreamAsync(token);
            await using var file = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, BufferSize, true);
            var buffer = new byte[BufferSize];
            // Counting starts at the resume offset, so progress reports total bytes: resuming at
            // 40,000 of 100,000 and reading 8,192 reports 48,192.
            long written = offset;
            while (true)
            {
                var read = await body.ReadAsync(buffer, token);
                if (read <= 0) break;
                written += read;
                // Checked before writing, so bytes beyond the expected size never reach the file.
                if (written > entry.Size) throw new InvalidDataException("Download überschreitet die erwartete Größe.");
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                progress?.Report(written);
            }
            // A short body leaves the partial file in place, so a later call resumes from it.
            if (written != entry.Size) throw new IOException("Download unvollständig; kann fortgesetzt werden.");
        }

        await using (var file = File.OpenRead(partial))
        {
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
            if (!actual.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The read handle is released first so that the partial file can be deleted.
                file.Dispose();
                File.Delete(partial);
                throw new InvalidDataException("Download-Prüfsumme stimmt nicht.");
            }
        }
        // An existing destination is not overwritten; the verified partial file stays on disk.
        if (File.Exists(destination))
            throw new IOException("Die Zieldatei existiert bereits. Einen neuen Speicherort wählen.");
        File.Move(partial, destination);
    }

    private async Task<HttpResponseMessage> Send(string uri, HttpCompletionOption completion, CancellationToken token, Action<HttpRequestMessage>? configure = null)
    {
        // The loop allows at most two attempts, and the second runs only after a 401 on the first.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            await _gate.WaitAsync(token);
            RobotLibrarySession session;
            try
            {
                // A token that expires within 20 seconds is renewed before use.
                if (_session is null || _session.ExpiresUtc <= DateTimeOffset.UtcNow.AddSeconds(20))
                    _session = await _openSession(token);
                // The session is copied to a local so that it can be used after the gate is
                // released.
                session = _session;
            }
            finally { _gate.Release(); }
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            configure?.Invoke(request);
            var response = await _http.SendAsync(request, completion, token);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                response.Dispose();
                _session = null;
                continue;
            }
            // 304 is returned like a success; the caller owns and disposes the response.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotModified)
            {
                var status = response.StatusCode;
                response.Dispose();
                throw new HttpRequestException(status == HttpStatusCode.NotFound
                    ? "Dieser Modellstand ist nicht mehr im aktuellen Katalog. Bitte die Liste aktualisieren."
                    : $"Roboterbibliothek: HTTP {(int)status}.", null, status);
            }
            return response;
        }
        throw new HttpRequestException("Roboterbibliothek: Anmeldung fehlgeschlagen.");
    }
}

public sealed record RobotLibraryInstalled(Guid Id, long Revision, string Sha256, string Path);
/// <summary>
/// Installed maps each id to its installed copy; Seen maps each id to a revision number.
/// </summary>
public sealed record RobotLibraryLocalState(Dictionary<Guid, RobotLibraryInstalled> Installed, Dictionary<Guid, long> Seen);
