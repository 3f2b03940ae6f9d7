/*
 * Immutable sellable offer that holds the edition, term, net price with currency, and label.
 */
namespace DalbeLor.LicenseServer;

public sealed record LicenseOffer(
    string Id,
    string Edition,
    LicenseTerm Term,
    int NetPriceCents,
    string Currency,
    bool ProcessSimulate,
    string Label);
