// Installs AlriVan into a folder, or updates an installed folder, as the studio uses AlriVan.Updates.
//   UpdateExample <installDir>
using AlriVan.Updates;

// Anything but exactly one argument throws; the folder is made absolute before any path is
// combined with it.
var target = Path.GetFullPath(args.Length == 1 ? args[0] : throw new ArgumentException("Aufruf: UpdateExample <installDir>"));
var progress = new Progress<string>(Console.WriteLine);
using var client = new UpdateClient();
var update = await client.CheckAsync(CancellationToken.None);
if (update is null)
{
    Console.WriteLine("Kein Update verfügbar.");
    return;
}
Console.WriteLine($"Verfügbar: {update.Manifest.Version} vom {update.Manifest.BuildUtc:u}");
var manifestPath = Path.Combine(target, ReleaseTrust.ManifestName);
if (!File.Exists(manifestPath))
{
    // ExtractVerified creates the folder itself, so an empty one is removed first.
    if (Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target);
    // A new GUID gives each run its own temporary archive name. The finally block deletes it even
    // when extraction throws.
    var zip = Path.Combine(Path.GetTempPath(), "AlriVan-" + Guid.NewGuid().ToString("N") + ".zip");
    try
    {
        await client.DownloadAsync(zip, progress, CancellationToken.None);
        PackageArchive.ExtractVerified(zip, target, update.Envelope, CancellationToken.None);
    }
    finally { File.Delete(zip); }
    Console.WriteLine($"Installiert nach {target}.");
    return;
}
var installed = ReleaseTrust.Verify(File.ReadAllBytes(manifestPath));
// An equal BuildUtc counts as current, so the same build is never applied twice.
if (update.Manifest.BuildUtc <= installed.BuildUtc)
{
    Console.WriteLine($"Bereits aktuell: {installed.Version} vom {installed.BuildUtc:u}");
    return;
}
// Each update gets its own job folder under .updates, named by a fresh GUID.
var job = Path.Combine(target, ".updates", Guid.NewGuid().ToString("N"));
var prepared = await client.PrepareAsync(job, update.Envelope, progress, CancellationToken.None);
Console.WriteLine($"Vorbereitet: {prepared.ReusedFiles} Dateien übernommen ({prepared.ReusedBytes} Bytes), " +
    $"{prepared.DownloadedFiles} geladen, {prepared.DownloadedBytes} Bytes übertragen, vollständiger Download: {prepared.FullDownload}");
// The job folder gets release.json and job.json here, as the tests' Job helper does before Apply.
File.WriteAllBytes(Path.Combine(job, "release.json"), update.Envelope);
// In the updater tests the first two fields hold a parent process id and its start ticks; here
// both are zero.
Paths.WriteJson(Path.Combine(job, "job.json"), new UpdateJob(0, 0, InstalledBuildUtc: installed.BuildUtc));
Installation.Apply(job, Console.WriteLine);
var previous = Installation.GetPrevious(target);
Console.WriteLine($"Aktualisiert. Vorgängerversion: {previous?.BuildUtc:u} ({previous?.SavedFiles} gesicherte Dateien, Auftrag {previous?.JobId})");
