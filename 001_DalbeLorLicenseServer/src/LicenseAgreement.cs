/*
 * Immutable agreement built from an offer's id, edition and net price. Init-only properties add
 * the invoice, EULA version, features, term, recipient, notices and acceptances, and most of them
 * start empty.
 */
namespace DalbeLor.LicenseServer;

public sealed record LicenseAgreement(
    string OfferId,
    string Edition,
    int NetPriceCents,
    string Currency,
    DateTimeOffset CreatedUtc)
{
    public string InvoiceNumber { get; init; }
    public string RequiredEulaVersion { get; init; } = "";
    public LicenseFeatures OfferedFeatures { get; init; } = LicenseFeatures.None;
    /// <summary>
    /// Unless it is set, the offered term is a one-year term, built as ("years", 1).
    /// </summary>
    public LicenseTerm OfferedTerm { get; init; } = new("years", 1);
    public string RecipientEmail { get; init; } = "";
    public ContractNotice[] Notices { get; init; } = [];
    public AgreementAcceptance[] Acceptances { get; init; } = [];
    public TrialTermination Termination { get; init; }
}
