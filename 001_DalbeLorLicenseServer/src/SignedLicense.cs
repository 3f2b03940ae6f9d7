/*
 * Pairs a payload string with a signature string.
 */
namespace DalbeLor.LicenseServer;

public sealed record SignedLicense(
    string Payload,
    string Signature);
