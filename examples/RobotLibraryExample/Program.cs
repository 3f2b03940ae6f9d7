// Downloads the robot library into a local store, as the studio uses DalbeLor.LicenseServer.
//   RobotLibraryExample <serverUrl> <token> <storeDir>
using DalbeLor.LicenseServer;

if (args.Length != 3) throw new ArgumentException("Aufruf: RobotLibraryExample <serverUrl> <token> <storeDir>");
using var http = new HttpClient { BaseAddress = new Uri(args[0]) };
// The studio gets its session from the licence server; here the token is given.
var client = new RobotLibraryHttpClient(http, _ => Task.FromResult(new RobotLibrarySession(args[1], DateTimeOffset.UtcNow.AddHours(1))));
var store = new RobotLibraryLocalStore(args[2]);
var catalog = await client.Catalog();
Console.WriteLine($"Katalog {catalog.Revision}: {catalog.Entries.Length} Modelle");
foreach (var entry in catalog.Entries)
{
    var destination = store.Destination(entry);
    if (!File.Exists(destination))
    {
        await client.Download(entry, destination);
        Console.WriteLine("Geladen: " + destination);
    }
    store.Register(entry, destination);
}
store.MarkSeen(catalog.Entries);
foreach (var entry in catalog.Entries)
    Console.WriteLine($"{entry.Manufacturer}/{entry.RelativePath}: {store.Status(entry)}");
