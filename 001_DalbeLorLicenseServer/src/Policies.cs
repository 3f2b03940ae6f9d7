/*
 * Holds fixed settings for the license server: a business-review policy version with automatic
 * approval switched off, web addresses for the portal and downloads, request limits per email, IP
 * and globally, and enums for device protection, offline use and trial-quota operations. The types
 * hold only constants and enum members, with no logic.
 */
using System.Net.Http.Json;
using System.IO.Compression;

namespace DalbeLor.LicenseServer;

public static class BusinessReviewPolicy
{
    public const string Version = "1";
    public const bool AutomaticApprovalEnabled = false;
}

/// <summary>
/// The string-enum converter writes member names to JSON instead of numbers, so renaming a member
/// changes the JSON while reordering members does not.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(
    typeof(System.Text.Json.Serialization.JsonStringEnumConverter<DeviceProtectionPolicy>))]
public enum DeviceProtectionPolicy
{
    RequireTpm,
    AllowSoftware,
    Legacy
}

public static class AlriVanWeb
{
    public const string Home = "https://portal.example/";
    public const string LicenseRequest = "https://portal.example/lizenzanfrage/";
    public const string Privacy = "https://portal.example/datenschutz/";
    public const string Confirmation = "https://portal.example/bestaetigen";
    public const string Download = "https://downloads.example/downloads/AlriVan.zip";
    public const string WindowsSetup = "https://downloads.example/downloads/AlriVan-Setup.exe";
    public const string PortalOrigin = "https://portal.example";
    public const string CustomerPortal = "https://portal.example/portal-ui/";
    public const string Eula = "https://portal.example/portal/eula";
    public const string AdministratorPortal = "https://portal.example/portal-ui/?area=admin";
}

/// <summary>
/// These are plain counts per time window. For IP traffic, 60 per hour over 24 hours would be 1440,
/// so steady traffic reaches the daily cap of 300 first.
/// </summary>
public static class LicenseRequestLimits
{
    public const int EmailPerDay = 15;
    public const int IpPerHour = 60;
    public const int IpPerDay = 300;
    public const int GlobalPerHour = 300;
    public const int GlobalPerDay = 1500;
}

[System.Text.Json.Serialization.JsonConverter(
    typeof(System.Text.Json.Serialization.JsonStringEnumConverter<OfflinePolicy>))]
public enum OfflinePolicy
{
    RequireOnline,
    Grace24Hours,
    UntilExpiry
}

/// <summary>
/// Each vendor has a load and a save member, plus one pack-and-go member. Values are numbered by
/// position, so inserting a member shifts the values of all members after it.
/// </summary>
public enum TrialQuotaOperation
{
    KukaLoad,
    KukaSave,
    AbbLoad,
    AbbSave,
    FanucLoad,
    FanucSave,
    StaubliLoad,
    StaubliSave,
    ProcessSimulateLoad,
    ProcessSimulateSave,
    AbbPackAndGo
}
