/*
 * Validates and trims optional customer contact fields and a free-text label for a licence seat.
 * Over-long input or control characters raise an ArgumentException with a German message. Fields
 * repeats the labels and limits that Normalize passes to Clean, so both must change together.
 */
using System.Linq;
namespace DalbeLor.LicenseServer;

/// <summary>Ausfüllbare Kontaktdaten.</summary>
public sealed record ContactDetails
{
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Company { get; init; }
    public string? Phone { get; init; }
    public string? Street { get; init; }
    public string? AddressExtra { get; init; }
    public string? PostalCode { get; init; }
    public string? City { get; init; }
    public string? Country { get; init; }

    /// <summary>
    /// A null argument yields a record whose fields are all null, because every Clean call then
    /// receives null.
    /// </summary>
    public static ContactDetails Normalize(ContactDetails? value) => new() { FirstName = Clean(value?.FirstName, 100, "Vorname"), LastName = Clean(value?.LastName, 100, "Nachname"), Company = Clean(value?.Company, 160, "Firma"), Phone = Clean(value?.Phone, 50, "Telefonnummer"), Street = Clean(value?.Street, 200, "Straße und Hausnummer"), AddressExtra = Clean(value?.AddressExtra, 200, "Adresszusatz"), PostalCode = Clean(value?.PostalCode, 32, "Postleitzahl"), City = Clean(value?.City, 100, "Ort"), Country = Clean(value?.Country, 100, "Land") };
    /// <summary>
    /// Length is checked before trimming, so 101 characters including surrounding spaces fail a 100
    /// limit. Whitespace-only input passes the check and comes back as null.
    /// </summary>
    private static string? Clean(string? value, int maximum, string label) { if (value is null) return null; if (value.Length > maximum || value.Any(char.IsControl)) throw new ArgumentException($"{label}: höchstens {maximum} Zeichen und keine Steuerzeichen erlaubt."); return string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }
    /// <summary>
    /// Prefers Company, then first and last name joined by one space, then fallback. For example,
    /// an empty Company with FirstName "Anna" and LastName null gives "Anna". The result is cut to
    /// 200 characters.
    /// </summary>
    public string DisplayName(string fallback) { var p = string.Join(" ", new[] { FirstName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x))); var n = !string.IsNullOrWhiteSpace(Company) ? Company! : p.Length > 0 ? p : fallback; return n[..Math.Min(n.Length, 200)]; }
    /// <summary>
    /// Yields key, label, limit and HTML autocomplete token for each field, in the fixed order that
    /// DetailsText follows.
    /// </summary>
    public IEnumerable<(string Key,string Label,string? Value,int Max,string AutoComplete)> Fields()
    { yield return("FirstName","Vorname",FirstName,100,"given-name"); yield return("LastName","Nachname",LastName,100,"family-name"); yield return("Company","Firma",Company,160,"organization"); yield return("Phone","Telefonnummer",Phone,50,"tel"); yield return("Street","Straße und Hausnummer",Street,200,"address-line1"); yield return("AddressExtra","Adresszusatz",AddressExtra,200,"address-line2"); yield return("PostalCode","Postleitzahl",PostalCode,32,"postal-code"); yield return("City","Ort",City,100,"address-level2"); yield return("Country","Land",Country,100,"country-name"); }
    /// <summary>
    /// Writes one "Label: value" line per field, joined by CRLF, with a dash for empty values.
    /// </summary>
    public string DetailsText() => string.Join("\r\n", Fields().Select(x => x.Label + ": " + (string.IsNullOrEmpty(x.Value) ? "—" : x.Value)));
}

/// <summary>Optionale frei wählbare Bezeichnung eines Lizenzplatzes/Arbeitsplatzes.</summary>
public static class DeviceLabels
{
    public const int MaximumLength = 120;

    public static string? Normalize(string? value)
    {
        // Trimming happens before the length check here, so only the trimmed text counts against
        // MaximumLength.
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Length > MaximumLength || value.Any(char.IsControl))
            throw new ArgumentException("Die Rechner-/Mitarbeiterbezeichnung darf höchstens 120 Zeichen und keine Steuerzeichen enthalten.");

        return value;
    }

    /// <summary>
    /// Follows the same rules as Normalize, but empty or whitespace-only input is an error instead
    /// of null.
    /// </summary>
    public static string Require(string? value) =>
        Normalize(value) ?? throw new ArgumentException("Bitte eine Bezeichnung für den Rechner oder Mitarbeiter eintragen, z. B. Büro-PC oder Arbeitsplatz Fertigung.");
}
