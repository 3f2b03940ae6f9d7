namespace DalbeLor.LicenseServer;

/// <summary>A short-lived bearer token for the robot-library endpoints.</summary>
public sealed record RobotLibrarySession(string Token, DateTimeOffset ExpiresUtc);

public sealed record RobotLibraryEntry(Guid Id, string Manufacturer, string RelativePath, long Revision, long Size, string Sha256);

/// <summary>
/// The catalogue served by the licence server.  Its values end up in local paths, request URLs
/// and download checks, so everything is validated before use.
/// </summary>
public sealed record RobotLibraryCatalog(long Revision, DateTimeOffset GeneratedUtc, RobotLibraryEntry[] Entries)
{
    public static void Validate(RobotLibraryCatalog catalog)
    {
        if (catalog.Revision < 1 || catalog.Entries is null)
            throw new InvalidDataException("Ungültiger Roboterkatalog.");
        var ids = new HashSet<Guid>();
        foreach (var entry in catalog.Entries)
        {
            // The manufacturer becomes one folder under Models, so it must be a single plain name.
            if (entry is null || entry.Id == Guid.Empty || !ids.Add(entry.Id) || entry.Revision < 1 || entry.Size < 0 ||
                !Protocol.IsHash(entry.Sha256) ||
                string.IsNullOrEmpty(entry.Manufacturer) || entry.Manufacturer.Contains('/'))
                throw new InvalidDataException("Ungültiger Eintrag im Roboterkatalog.");
            ValidatePath(entry.Manufacturer);
            ValidatePath(entry.RelativePath);
        }
    }

    public static void ValidatePath(string path)
    {
        // Only relative paths with '/' separators and plain segments are accepted, so a path can
        // never leave the library folder.
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.StartsWith('/') || path.Contains('\\') ||
            path.Any(c => char.IsControl(c) || ":*?\"<>|".Contains(c)) ||
            path.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new InvalidDataException("Unsicherer Pfad im Roboterkatalog.");
    }
}
