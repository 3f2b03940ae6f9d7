using System.Net;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;

namespace AlriVan.Updates;

/// <summary>
/// Envelope keeps the exact verified bytes so later steps can re-verify the same signed manifest
/// instead of a re-serialized copy.
/// </summary>
public sealed record AvailableUpdate(byte[] Envelope, ReleaseManifest Manifest);

/// <summary>Downloads release metadata/packages without redirects and verifies the manifest before payload files are trusted.</summary>
public sealed partial class UpdateClient : IDisposable
{
  public const string FeedUrl   = "https://lizenz.example/updates/alrivan/stable.json";
  public const string ZipUrl    = "https://lizenz.example/downloads/AlriVan.zip";
  private readonly HttpClient _http;
  /// <summary>
  /// Redirects are refused so every byte comes from the fixed feed and package URLs; a zero drain
  /// size stops unread response bodies from being pulled in on dispose.
  /// </summary>
  public UpdateClient() : this(new SocketsHttpHandler {
    AllowAutoRedirect = false,
    MaxResponseDrainSize = 0
  }) { }
  /// <summary>
  /// The client-wide timeout is disabled because each operation sets its own limit through a linked
  /// token (20 s, 30 min, 45 s idle).
  /// </summary>
  public UpdateClient(HttpMessageHandler handler) => _http = new(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

  public async Task<AvailableUpdate?> CheckAsync(CancellationToken token)
  {
    try {
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
      // Undecided end-user connections, including a black VPN endpoint, must
      // be converted into a visible timeout instead of an endless spinner.
      timeout.CancelAfter(TimeSpan.FromSeconds(20));
      using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
      // Caches must not answer the feed request, or a stale manifest could hide a newer release.
      request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
      using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
      // 204 means no release yet and yields null rather than an error.
      if (response.StatusCode == HttpStatusCode.NoContent) return null; // no installable package on this server yet
      response.EnsureSuccessStatusCode();
      using var output = new MemoryStream();
      // The feed is capped at 8 MiB so a huge response cannot exhaust memory before signature
      // verification.
      await CopyBounded(await response.Content.ReadAsStreamAsync(timeout.Token), output,
                        ReleaseTrust.MaxManifestBytes, null, timeout.Token);
      var envelope = output.ToArray();
      return new(envelope, ReleaseTrust.Verify(envelope));
    } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
      // The request's own 20-second limit fired, not a user cancellation.
      // Present an actionable network outcome rather than a bare
      // "The operation was canceled." message.
      throw new TimeoutException("Der Updateserver antwortet nicht rechtzeitig. Bitte später erneut versuchen.");
    }
  }

  /// <summary>Downloads the single full package for offline or explicitly full-package installation.</summary>
  public Task DownloadAsync(string destination, IProgress<string>? progress, CancellationToken token)
    => DownloadCoreAsync(destination, progress, token, null, null);

  private async Task DownloadCoreAsync(string destination, IProgress<string>? progress, CancellationToken token,
                                       long? expectedLength, string? etag)
  {
  try {
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
    timeout.CancelAfter(TimeSpan.FromMinutes(30));
    using var request = new HttpRequestMessage(HttpMethod.Get, ZipUrl);
    request.Headers.AcceptEncoding.ParseAdd("identity"); // bytes must be the signed ZIP bytes, not encoded
    // If-Match ties the full download to the package version that was inspected; a changed package
    // fails with an HTTP error instead of delivering other bytes.
    if (etag is not null) request.Headers.IfMatch.ParseAdd(etag);
    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
    response.EnsureSuccessStatusCode();
    var length = response.Content.Headers.ContentLength;
    // A declared length above 8 GiB is refused before any byte is written; an absent length is
    // checked during copying instead.
    if (length > ReleaseTrust.MaxBytes) throw new InvalidDataException("Download ist zu groß.");
    // Either a declared size differing from the confirmed size or a differing ETag means the
    // package changed since the check.
    if ((expectedLength is not null && length is not null && length != expectedLength)
        || (etag is not null && response.Headers.ETag?.ToString() != etag))
      throw new IOException("Das Updatepaket wurde seit der Prüfung geändert. Bitte erneut prüfen.");
    var created = false;
    try {
      // FileShare.None prevents another process from replacing the ZIP after
      // its digest has been verified. A new job directory makes conflicts rare.
      await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
        FileShare.None, 128 << 10, true);
      created = true;
      long count = await CopyBounded(await response.Content.ReadAsStreamAsync(timeout.Token), output,
        ReleaseTrust.MaxBytes, // absolute protection; an update package must be far smaller
  count => {
    if (progress is null) return;
    // Percent uses integer math, e.g. 52,428,800 of 104,857,600 bytes gives 50% and 50 MB; the
    // length > 0 test avoids division by zero.
    var text = length is > 0 ? $"Update herunterladen: {(count * 100) / length.Value}% ({count >> 20} MB)"
                             : $"Update herunterladen: {count >> 20} MB";
    progress.Report(text);
  }, timeout.Token);
      // A connection closed early can still end the stream cleanly, so the byte count is compared
      // with the declared length.
      if (length is not null && count != length) throw new IOException("Unvollständiger Download.");
      if (expectedLength is not null && count != expectedLength)
        throw new IOException("Der Downloadumfang hat sich seit der Prüfung geändert.");
      await output.FlushAsync(timeout.Token);
    } catch {
      // Only a file that CreateNew created here is deleted, never a file that existed before.
      if (created && File.Exists(destination)) File.Delete(destination); // never promote a partial archive
      throw;
    }
  } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
    throw new TimeoutException("Der Updatedownload wurde wegen einer Zeitüberschreitung beendet. Studio bleibt unverändert.");
  }
  }

  private static async Task<long> CopyBounded(Stream source, Stream target, long limit,
                                              Action<long>? progress, CancellationToken token)
  {
    // The source stream is owned and disposed here, even on failure.
    await using var _ = source;
    var buffer = new byte[128 << 10];
    long count = 0, last = Environment.TickCount64;
    while (true) {
      // A fresh idle limit per read means a stalled connection fails after 45 s without data,
      // while a slow but steady one may run for the full outer limit.
      using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
      idle.CancelAfter(TimeSpan.FromSeconds(45));
      int read = await source.ReadAsync(buffer, idle.Token);
      if (read == 0) break;
      count += read;
      // The limit is checked before writing, so the target never holds more than limit bytes.
      if (count > limit) throw new InvalidDataException("Antwort überschreitet die zulässige Größe.");
      await target.WriteAsync(buffer.AsMemory(0, read), token);
      // Progress is throttled to at most one report per 200 ms.
      if (Environment.TickCount64 - last > 200) { progress?.Invoke(count); last = Environment.TickCount64; }
    }
    return count;
  }
  public void Dispose() => _http.Dispose();
}
